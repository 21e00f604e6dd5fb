namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>How the market reads in a snapshot.</summary>
    public enum MarketState
    {
        Sideways,
        Bullish,
        StronglyBullish,
        Bearish,
        StronglyBearish,
    }
}
