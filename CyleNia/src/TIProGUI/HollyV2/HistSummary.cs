namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Counts over the listed historical signals, with the best one.</summary>
    public sealed class HistSummary
    {
        public int Signals;
        public int Winners;
        public int Losers;
        public double AveragePercent;
        public bool HasTop;
        public string TopSymbol;
        public double TopPercent;
    }
}
