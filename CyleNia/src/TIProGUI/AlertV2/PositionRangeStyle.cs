namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// How position-in-range columns are drawn.
    /// </summary>
    public enum PositionRangeStyle
    {
        NumbersOnly,
        Classic,
        Modern
    }
}
