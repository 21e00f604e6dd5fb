namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// How strongly a strategy's color is toned down.
    /// </summary>
    public enum MsMute
    {
        Off,
        Slight,
        Medium,
        Strong
    }
}
