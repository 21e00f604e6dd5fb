namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// A support or resistance level: its price, the band of the touches around it, and where on
    /// the chart it was first and last seen.
    /// </summary>
    public sealed class PriceLevel
    {
        public double Price;
        public double High;
        public double Low;
        public long StartTimeT;
        public long EndTimeT;
        public int FirstIndex;
        public int Touches;
        /// <summary>The share of bars that reached the level.</summary>
        public double ReachShare;
    }

    /// <summary>The support and resistance found for a range of bars. A value type, so "none" is null.</summary>
    public struct SupportResistanceResult
    {
        public PriceLevel Support;
        public PriceLevel Resistance;
    }

    /// <summary>The value area of a volume profile and its point of control. A value type, so "none" is null.</summary>
    public struct ValueAreaResult
    {
        public double High;
        public double Low;
        public double Poc;
    }

    /// <summary>An earlier level, drawn faded; Age counts the steps back it was found.</summary>
    public sealed class LevelGhost
    {
        public PriceLevel Level;
        public int Age;
        public bool IsResistance;
    }
}
