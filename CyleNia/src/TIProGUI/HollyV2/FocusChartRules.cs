using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// The focus chart's rules: the candle sizes it offers ("1", "5", "15", "30", "60" minutes and
    /// "D" daily), which of them carry the pre- and post-market, the zoom steps, turning server
    /// bars into candles on the market's clock, and bringing the last candle up to the live price.
    /// </summary>
    public static class FocusChartRules
    {
        public const string Daily = "D";

        /// <summary>The size buttons, left to right.</summary>
        public static readonly string[] Sizes = { "1", "5", "15", "30", "60", Daily };

        /// <summary>Candles on screen per zoom step, most zoomed in first; the chart asks for 302 bars, the last step's worth.</summary>
        public static readonly int[] ZoomSteps = { 40, 60, 90, 120, 180, 240, 300 };

        /// <summary>The size with none chosen: five minute candles for a signal of today, fifteen for an older one.</summary>
        public static string AutoSize(bool today)
        {
            return today ? "5" : "15";
        }

        public static bool IsDaily(string size)
        {
            return size == Daily;
        }

        /// <summary>The candle width in minutes; 0 for daily (or a size that is not a number).</summary>
        public static int Minutes(string size)
        {
            int minutes;
            return !IsDaily(size) && int.TryParse(size, NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes) && minutes > 0 ? minutes : 0;
        }

        /// <summary>Only the 1, 5 and 15 minute candles carry the pre- and post-market; 30, 60 and daily are regular hours.</summary>
        public static bool ExtendedHours(string size)
        {
            int minutes = Minutes(size);
            return minutes > 0 && minutes <= 15;
        }

        public static string SizeTip(string size)
        {
            if (IsDaily(size))
                return "Daily candles";
            int minutes = Minutes(size);
            return minutes == 1 ? "1 minute candles" : minutes + " minute candles";
        }

        /// <summary>Server bars as candles on the given clock, oldest first.</summary>
        public static List<HollyCandle> FromBars(IReadOnlyList<ChartBar> bars, TimeZoneInfo zone)
        {
            List<HollyCandle> candles = new List<HollyCandle>();
            if (null == bars)
                return candles;
            foreach (ChartBar bar in bars.OrderBy(b => b.TimeT))
            {
                candles.Add(new HollyCandle
                {
                    Time = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(bar.TimeT), zone),
                    Open = bar.Open,
                    High = bar.High,
                    Low = bar.Low,
                    Close = bar.Close,
                    Volume = bar.Volume,
                });
            }
            return candles;
        }

        /// <summary>
        /// Brings the candles up to the live price: the last candle takes it when now falls in its
        /// span (its day, for daily candles); when now is past it, within the hours the size shows,
        /// a new candle opens at the price. True when anything changed.
        /// </summary>
        public static bool ApplyLivePrice(List<HollyCandle> candles, double price, DateTime nowEt, string size)
        {
            if (null == candles || candles.Count == 0 || price <= 0 || double.IsNaN(price))
                return false;
            HollyCandle last = candles[candles.Count - 1];
            int minutes = Minutes(size);
            DateTime start;
            DateTime end;
            if (minutes == 0)
            {
                start = nowEt.Date;
                end = start.AddDays(1);
            }
            else
            {
                start = last.Time;
                end = last.Time.AddMinutes(minutes);
            }
            if (minutes == 0 ? last.Time.Date == nowEt.Date : nowEt >= start && nowEt < end)
            {
                if (last.Close == price && last.High >= price && last.Low <= price)
                    return false;
                last.Close = price;
                last.High = Math.Max(last.High, price);
                last.Low = Math.Min(last.Low, price);
                return true;
            }
            if (nowEt < end || !InHours(nowEt, size))
                return false;
            DateTime open;
            if (minutes == 0)
                open = nowEt.Date;
            else
            {
                // The new candle starts on the size's grid counted from midnight, e.g. 10:07 in
                // five minute candles starts at 10:05.
                int sinceMidnight = (int)nowEt.TimeOfDay.TotalMinutes;
                open = nowEt.Date.AddMinutes(sinceMidnight - sinceMidnight % minutes);
            }
            candles.Add(new HollyCandle { Time = open, Open = price, High = price, Low = price, Close = price, Volume = 0 });
            return true;
        }

        /// <summary>
        /// The candles to draw: daily and regular-hours sizes as they are; the extended sizes
        /// without the pre-market (4:00 to 9:30) or post-market (from the close) unless asked for.
        /// </summary>
        public static List<HollyCandle> Visible(List<HollyCandle> candles, string size, bool showPremarket, bool showPostmarket)
        {
            if (null == candles)
                return new List<HollyCandle>();
            if (!ExtendedHours(size) || (showPremarket && showPostmarket))
                return candles;
            return candles.Where(candle =>
            {
                HollySessionTimes sessions = HollySessions.For(candle.Time);
                if (candle.Time < sessions.Open)
                    return showPremarket;
                if (candle.Time >= sessions.Close)
                    return showPostmarket;
                return true;
            }).ToList();
        }

        /// <summary>Whether the size shows candles at this time: the whole extended day for 1 to 15 minutes, else regular hours, on trading days.</summary>
        private static bool InHours(DateTime nowEt, string size)
        {
            if (GuiEnvironment.IsMarketClosed(DateTime.SpecifyKind(nowEt, DateTimeKind.Unspecified)))
                return false;
            HollySessionTimes sessions = HollySessions.For(nowEt);
            if (IsDaily(size))
                return nowEt >= sessions.Open;
            if (ExtendedHours(size))
                return nowEt >= sessions.PremarketStart && nowEt < sessions.PostmarketEnd;
            return nowEt >= sessions.Open && nowEt < sessions.Close;
        }
    }
}
