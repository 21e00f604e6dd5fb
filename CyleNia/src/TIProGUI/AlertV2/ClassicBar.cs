namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The CLASSIC bar a %R cell paints (PositionInRange.Classic). Without a value nothing is
    /// painted.
    /// </summary>
    public sealed class ClassicBar
    {
        public bool HasValue { get; set; }

        /// <summary>
        /// The end the bar grows toward from the middle.
        /// </summary>
        public RangeSide Side { get; set; }

        /// <summary>
        /// The value is beyond an end: the bar fills the cell at that end.
        /// </summary>
        public bool Solid { get; set; }

        /// <summary>
        /// How much of half the cell the bar covers, 0 to 1.
        /// </summary>
        public double Fraction { get; set; }

        public byte Alpha { get; set; }
    }
}
