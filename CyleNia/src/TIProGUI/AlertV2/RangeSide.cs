namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Which part of the day's range a price is in.
    /// </summary>
    public enum RangeSide
    {
        None,
        Low,
        Middle,
        High
    }
}
