using System.Collections.Generic;
using CyleNia.TIProGUI.CompareCountV2;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>One reading of the pulse feed: the three splits, the chart points and the recent symbols.</summary>
    public sealed class PulseSnapshot
    {
        public PulseState Day;
        public PulseState Last15;
        public PulseState Last5;
        public bool Delayed;
        /// <summary>
        /// Empty lists by default, so readers never get null before the first reading.
        /// </summary>
        public IReadOnlyList<ComparePoint> Points = new List<ComparePoint>();
        public IReadOnlyList<PulseSymbol> Recent = new List<PulseSymbol>();
        public string Status = "";
    }
}
