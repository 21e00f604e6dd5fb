using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen
{
    /// <summary>
    /// The latest smart stop (c_SmartStopD) the race's rows carried for each symbol, so the race
    /// keeps a symbol's stop after it leaves the list. A row without a positive stop leaves the
    /// last one in place.
    /// </summary>
    public static class SmartStopCache
    {
        private static readonly Dictionary<string, double> _stops = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);

        public static void Note(string symbol, RowData row)
        {
            if (string.IsNullOrEmpty(symbol) || null == row)
                return;
            double stop = row.GetAsDouble("c_SmartStopD", -1);
            if (stop <= 0)
                return;
            lock (_stops)
                _stops[symbol] = stop;
        }
    }
}
