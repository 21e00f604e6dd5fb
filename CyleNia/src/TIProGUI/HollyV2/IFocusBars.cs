using System;
using System.Collections.Generic;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Price bars for the focus chart. done always gets a list, empty on failure.</summary>
    public interface IFocusBars : IDisposable
    {
        /// <summary>Daily bars, or fifteen-minute bars, regular hours only.</summary>
        void Request(string symbol, bool daily, int rows, Action<IReadOnlyList<ChartBar>> done);

        /// <summary>Bars of any width (minutes 0 = daily).</summary>
        void RequestCandles(string symbol, int minutes, bool extended, int rows, Action<IReadOnlyList<ChartBar>> done);
    }
}
