using System;
using System.Collections.Generic;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Bar sources that can page back: candles that closed before a time.</summary>
    public interface IFocusBarsBefore
    {
        void RequestCandlesBefore(string symbol, int minutes, bool extended, int rows, long beforeTimeT,
            Action<IReadOnlyList<ChartBar>> done);
    }
}
