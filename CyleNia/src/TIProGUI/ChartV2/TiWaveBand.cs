using System.Collections.Generic;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// One computed cloud: its fast and slow averages and position per bar.
    /// </summary>
    public sealed class TiWaveBand
    {
        /// <summary>
        /// Blue, Position, Fast and Slow are all indexed by bar.
        /// </summary>
        public bool Blue;
        public List<double> Position = new List<double>();
        public List<double> Fast = new List<double>();
        public List<double> Slow = new List<double>();
    }
}
