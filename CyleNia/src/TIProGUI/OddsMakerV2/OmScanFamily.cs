namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>The level a filter scan works at.</summary>
    public enum OmScanFamily
    {
        TradeLevel,
        DayLevel,
        WithinDay,
    }
}
