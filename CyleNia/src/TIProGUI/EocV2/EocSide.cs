namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>
    /// The kind of end-of-candle signal: RBI or GBI.
    /// </summary>
    public enum EocSide
    {
        Rbi,
        Gbi
    }
}
