using System;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>One step of an equity curve: a signal's result and the running total after it.</summary>
    public sealed class EquityPoint
    {
        public DateTime Time;
        public string Id;
        public string Symbol;
        public bool IsLong;

        /// <summary>This signal's result.</summary>
        public double Pnl;

        /// <summary>The curve's value after this point.</summary>
        public double Total;
    }
}
