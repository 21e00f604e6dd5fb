using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The latest new highs and lows, newest first, at most Capacity of them; a
    /// symbol is on it once per side.</summary>
    public sealed class PulseRibbon
    {
        private readonly List<PulseSymbol> _items = new List<PulseSymbol>();

        public PulseRibbon(int capacity = 24)
        {
            // A capacity below one is raised to one, so the ribbon always keeps the newest symbol.
            Capacity = Math.Max(1, capacity);
        }

        public int Capacity { get; }

        public IReadOnlyList<PulseSymbol> Items => _items;

        public void Add(string symbol, bool isHigh, DateTime time)
        {
            if (string.IsNullOrEmpty(symbol))
                return;
            // Only the same symbol on the same side, in any case, is replaced; a symbol can be on
            // it once as a high and once as a low.
            _items.RemoveAll(i => i.IsHigh == isHigh
                && string.Equals(i.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
            _items.Insert(0, new PulseSymbol { Symbol = symbol, IsHigh = isHigh, Time = time });
            // The oldest entries beyond Capacity are dropped from the end.
            if (_items.Count > Capacity)
                _items.RemoveRange(Capacity, _items.Count - Capacity);
        }

        public void Clear()
        {
            _items.Clear();
        }
    }
}
