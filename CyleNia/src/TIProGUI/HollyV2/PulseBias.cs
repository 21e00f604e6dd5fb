namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Which way the market pulse leans.</summary>
    public enum PulseBias
    {
        Unknown,
        Neutral,
        Positive,
        Negative,
    }
}
