namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// How much of a row shows its strategy's color.
    /// </summary>
    public enum MsRowStyle
    {
        None,
        BarOnly,
        WholeRow
    }
}
