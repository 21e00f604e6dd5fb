/*
 * Sizes and frames a chart around a saved AI trade signal. Timeframe picks a bar size from how
 * many sessions back the entry lies, which SessionsBack counts. FirstIndex places the left edge so
 * the bars before the entry scale with the bars after it. MustShow gathers the trade's price
 * levels. PriceRange widens the bar range over those levels, through Include, so every level fits
 * vertically.
 */
namespace CyleNia.TIProGUI.ChartV2
{
    public static class AiSignalFrame
    {
        public const int MaxTradeBars = 200;
        public const int MaxIntradaySessions = 5;
        public const int MinLeadBars = 5;
        public const int MaxLeadBars = 30;
        public const double LeadShare = 0.35;
        public const int MinBarsOnScreen = 40;
        public const int DefaultIntraday = 5; // minutes

        /// <summary>
        /// Must stay ascending: Timeframe returns the first step that fits, so that is the smallest
        /// one.
        /// </summary>
        static readonly int[] IntradaySteps = new int[] { 1, 2, 3, 5, 10, 15, 30, 60 };

        // True if a minute count is a real intraday bar size.
        public static bool IsIntraday(int minutes)
        {
            return minutes > 0 && minutes < 1440 && !BarPeriods.IsPeriod(minutes);
        }

        // How many trading days lie between the entry day and today.
        public static int SessionsBack(System.DateTime entryDay, System.DateTime today)
        {
            // Counts each weekday after the entry day up to and including today, with no holiday
            // check. Entry Friday and today Monday gives 1; an entry on or after today gives 0.
            System.DateTime day = entryDay.Date;
            System.DateTime end = today.Date;
            int sessions = 0;
            while (day < end)
            {
                day = day.AddDays(1);
                if (day.DayOfWeek != System.DayOfWeek.Saturday &&
                    day.DayOfWeek != System.DayOfWeek.Sunday)
                    sessions++;
            }
            return sessions;
        }

        // Chart size for a signal. Within MaxIntradaySessions sessions an
        // intraday size is used, stepped up until the entry day through today
        // fits in MaxTradeBars bars. A period chart more than 300 sessions
        // back keeps its period. Otherwise returns 0.
        public static int Timeframe(int current, int sessionsBack, int returnMinutes,
                                    double sessionMinutes)
        {
            // Prefers the current size, then the return size, then DefaultIntraday.
            int intraday = IsIntraday(current) ? current
                         : (IsIntraday(returnMinutes) ? returnMinutes : DefaultIntraday);

            if (sessionsBack <= 0)
                return intraday;

            if (sessionsBack <= MaxIntradaySessions)
            {
                // Max guards against a zero or negative session length.
                double session = System.Math.Max(1, sessionMinutes); // one RTH day
                double span = (sessionsBack + 1) * session;          // entry day and today
                // With intraday 5, sessionsBack 2 and 390-minute sessions: span is 1170, 1170/5 is
                // 234 and over 200, so the loop returns 10, since 1170/10 is 117.
                if (span / intraday <= MaxTradeBars)
                    return intraday;

                foreach (int step in IntradaySteps)
                    if (step > intraday && span / step <= MaxTradeBars)
                        return step;
            }

            // Reached when the entry is too far back or no step fits.
            if (BarPeriods.IsPeriod(current) && sessionsBack > 300)
                return current;

            return 0;
        }

        public static int FirstIndex(int entryIndex, int lastIndex)
        {
            int barsAfter = System.Math.Max(0, lastIndex - entryIndex);
            int lead = System.Math.Max(MinLeadBars,
                       System.Math.Min(MaxLeadBars,
                       (int)System.Math.Round(barsAfter * LeadShare)));
            lead = System.Math.Max(lead, MinBarsOnScreen - barsAfter - 1);
            return System.Math.Max(0, entryIndex - lead);
        }

        // Every price the saved trade and its outcome say happened.
        public static System.Collections.Generic.List<double> MustShow(
            ChartLinkedTrade trade, AiSignalOutcome outcome)
        {
            var prices = new System.Collections.Generic.List<double>();
            if (trade == null)
                return prices;

            // Passes a null current price on to RewardPrice when there is no outcome.
            double? now = outcome == null ? (double?)null : outcome.Now;

            prices.Add(trade.EntryPrice);
            prices.Add(trade.StopPrice);
            if (trade.HasProfitZone)
                prices.Add(trade.TargetPrice);
            if (!trade.IsOpen)
                prices.Add(trade.ExitPrice.Value);
            if (trade.ReenterPrice.HasValue)
                prices.Add(trade.ReenterPrice.Value);
            prices.Add(ChartLinkedTradeRules.RewardPrice(trade, now));
            if (outcome != null)
            {
                prices.Add(outcome.Peak);
                prices.Add(outcome.Now);
            }
            // Drops zero, negative, NaN and infinite prices. The test is !(p > 0) so that NaN also
            // fails.
            prices.RemoveAll(p => !(p > 0) || double.IsInfinity(p));
            return prices;
        }

        /// <summary>
        /// Widens low and high in place. Only positive finite prices count; a null sequence leaves
        /// both unchanged.
        /// </summary>
        public static void Include(ref double low, ref double high,
                                   System.Collections.Generic.IEnumerable<double> prices)
        {
            if (prices == null)
                return;
            foreach (double price in prices)
            {
                if (price > 0 && !double.IsInfinity(price))
                {
                    low = System.Math.Min(low, price);
                    high = System.Math.Max(high, price);
                }
            }
        }

        // Bar highs and lows on the chart, then every level that must fit.
        public static void PriceRange(System.Collections.Generic.IList<ChartBar> bars,
                                      int firstIndex,
                                      System.Collections.Generic.IEnumerable<double> mustShow,
                                      out double low, out double high)
        {
            // With no bars and no valid levels, low stays MaxValue and high stays MinValue, so low
            // exceeds high.
            low = double.MaxValue;
            high = double.MinValue;
            for (int i = System.Math.Max(0, firstIndex); i < bars.Count; i++)
            {
                low = System.Math.Min(low, bars[i].Low);
                high = System.Math.Max(high, bars[i].High);
            }
            Include(ref low, ref high, mustShow);
        }
    }
}
