namespace CyleNia.TIProGUI.CompareCountV2
{
    /// <summary>
    /// One of the two strategies being compared. The value is the index of the side (0 bullish, 1 bearish).
    /// </summary>
    public enum CompareSide
    {
        Bullish,
        Bearish
    }
}
