namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The mark a %R cell draws (PositionInRange.Mark). Without a value nothing is drawn.
    /// </summary>
    public sealed class RangeMark
    {
        public bool HasValue { get; set; }

        /// <summary>
        /// Where the mark sits, 0 at the low end to 1 at the high end.
        /// </summary>
        public double Position { get; set; }

        /// <summary>
        /// The value is below 0; the mark is pinned to the low end.
        /// </summary>
        public bool BeyondLow { get; set; }

        /// <summary>
        /// The value is above 100; the mark is pinned to the high end.
        /// </summary>
        public bool BeyondHigh { get; set; }

        public RangeZone Zone { get; set; }
    }
}
