namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>A column of the strategies list.</summary>
    public enum StrategyColumn
    {
        Name,
        WinRate,
        ProfitFactor,
        TradesToday,
        WinRateToday,
        AveragePerTrade,
        LastSignal,
        ExitRules,
        ProfitToday,
    }
}
