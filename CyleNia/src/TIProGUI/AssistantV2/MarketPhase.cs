namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>Where the market is in its day.</summary>
    public enum MarketPhase
    {
        Closed,
        PreMarket,
        Open,
        AfterHours,
    }
}
