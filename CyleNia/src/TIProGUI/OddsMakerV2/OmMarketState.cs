namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>Where the market is in its day.</summary>
    public enum OmMarketState
    {
        Closed,
        PreMarket,
        Open,
    }
}
