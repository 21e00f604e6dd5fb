using System;
using System.Collections.Generic;
using System.Linq;
using TimeZoneConverter;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Finds the prior trading day's close of a symbol from the chart's own bars and remembers it
    /// per symbol and day, so the line stays when the bars of that day scroll out of memory.
    /// Bar times are in Eastern (server) time.
    /// </summary>
    public class PriorDayCloseCacheManager
    {
        private readonly Dictionary<string, PriorDayCloseInfo> _cache = new Dictionary<string, PriorDayCloseInfo>();

        /// <summary>The close of the last regular-session bar before today.</summary>
        public class PriorDayCloseInfo
        {
            public double PriorDayClose { get; set; }
            public DateTime Date { get; set; }
        }

        /// <summary>Tag of the chart strip lines that draw the prior-day close.</summary>
        public string PriorDayCloseStripTagName { get; } = "PriorDayCloseStripTag";

        public TimeZoneInfo EasternTimeZoneInfo { get; } = TZConvert.GetTimeZoneInfo("Eastern Standard Time");

        /// <summary>
        /// The prior day's close for now (Eastern), or null when the bars do not reach back to it.
        /// Intraday bars after the regular close (post market) do not count; on daily, weekly and
        /// monthly charts the last bar that starts before today is used.
        /// </summary>
        public PriorDayCloseInfo GetPriorDayClose(string symbol, DateTimeOffset now, ChartTimeframe timeframe, List<Charts.TIDataPoint> bars)
        {
            if (string.IsNullOrEmpty(symbol))
                return null;
            DateTime today = now.Date;
            string key = symbol.ToUpperInvariant() + "|" + today.ToString("yyyyMMdd");
            lock (_cache)
            {
                PriorDayCloseInfo cached;
                if (_cache.TryGetValue(key, out cached))
                    return cached;
            }
            if (bars == null || bars.Count == 0)
                return null;

            bool intraday = timeframe.Minutes() > 0;
            TimeSpan close = GuiEnvironment.MarketCloseTime;
            Charts.TIDataPoint last = bars
                .Where(x => x.Start.Date < today && (!intraday || x.Start.TimeOfDay < close))
                .OrderBy(x => x.Start)
                .LastOrDefault();
            if (last == null)
                return null;
            var result = new PriorDayCloseInfo { PriorDayClose = last.Close, Date = last.Start.Date };
            lock (_cache)
                _cache[key] = result;
            return result;
        }
    }
}
