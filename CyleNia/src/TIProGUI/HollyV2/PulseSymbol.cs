using System;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>One symbol on the pulse ribbon: a new high or a new low, and when.</summary>
    public sealed class PulseSymbol
    {
        public bool IsHigh { get; set; }
        public DateTime Time { get; set; }
        /// <summary>
        /// Starts empty, never null.
        /// </summary>
        public string Symbol { get; set; } = "";
    }
}
