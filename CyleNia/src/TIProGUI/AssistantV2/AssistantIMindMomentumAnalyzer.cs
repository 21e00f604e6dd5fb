using System.Linq;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// Market momentum read from snapshots: a baseline period against a recent one, the
    /// session's state, and the words that describe it.
    /// </summary>
    public sealed class SnapshotMomentum
    {
        public SnapshotPeriod Baseline;
        public SnapshotPeriod Recent;
        public string BaselineLabel;
        public string RecentLabel;
        public MarketState SessionState;
        public MarketState RecentState;
        public string Qualifier;
        public double Score;
        public string Headline;
        public string StatusLabel;
        public string Summary;
        /// <summary>Whether the reading includes post-market trading.</summary>
        public bool IncludesPostMarket;
    }

    /// <summary>
    /// One period of a momentum reading: the share of new highs, and the gap slope per bar.
    /// </summary>
    public sealed class SnapshotPeriod
    {
        public string Name;
        /// <summary>
        /// 50 is the neutral point and counts as bullish. With 30% new highs the reading is bearish
        /// and DominantPercent is 70.
        /// </summary>
        public double NewHighsPercent = 50;
        public double GapSlopePerBar;
        public bool IsBullish => NewHighsPercent >= 50;
        public double DominantPercent => IsBullish ? NewHighsPercent : 100 - NewHighsPercent;
    }
}
