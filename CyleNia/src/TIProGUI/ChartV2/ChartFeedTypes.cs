namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>One live trade print.</summary>
    public sealed class ChartTrade
    {
        public double TimeT;
        public double Price;
        public int Size;
    }

    /// <summary>The latest quote of a symbol as the header shows it.</summary>
    public sealed class ChartQuote
    {
        public double Last;
        public double TimeT;
        public double PreviousClose;
        public double Change;
        public double PercentChange;
    }

    /// <summary>Running volume figures of a symbol; null where the server gave no value.</summary>
    public sealed class ChartStats
    {
        public double? RelativeVolume;
        public double? TotalVolume;
    }
}
