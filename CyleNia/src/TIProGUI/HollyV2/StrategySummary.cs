namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Totals over the listed strategies, for the header.</summary>
    public sealed class StrategySummary
    {
        public int Strategies;
        public int Active;
        public int TradesToday;
        public double ProfitToday;
    }
}
