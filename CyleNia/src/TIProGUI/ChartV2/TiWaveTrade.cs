namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// One leg of the TiWave strategy: an entry and, unless the leg is still open
    /// at the last bar, an exit.
    /// </summary>
    public sealed class TiWaveTrade
    {
        public TiWaveSide Side;
        public int EntryIndex;
        public double EntryPrice;
        public int ExitIndex = -1;        // -1 while still open
        public double ExitPrice;
        /// Signed profit in points.
        public double Profit;

        public bool IsOpen { get { return ExitIndex < 0; } }
    }
}
