using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The by-price, by-time-of-day, by-symbol and by-column tables.
    /// The breakdowns are computed in the program from the trades, so each row is built
    /// from the same trades as every other number and keeps what each group gave back.
    /// </summary>
    public static class OmBreakdown
    {
        /// <summary>Group sizes, in dollars, the program picks from for prices.</summary>
        public static readonly double[] PriceIntervals =
        {
            0.10, 0.20, 0.30, 0.40, 0.50,
            1, 2, 3, 5, 10, 20, 25, 30, 50, 100, 500,
            1000, 5000, 10000, 50000, 100000, 500000,
            1000000, 5000000, 10000000 };

        /// <summary>Group sizes, in minutes, the program picks from for the time of day.</summary>
        public static readonly double[] MinuteIntervals = { 1, 2, 3, 5, 10, 15, 30, 60 };

        /// <summary>
        /// Used both as the cap on a charted profit factor and as the interval width past which
        /// group labels drop to whole numbers.
        /// </summary>
        public const double ProfitFactorCeiling = 10.0;

        /// <summary>
        /// Walks up the sorted list until the range fits in twelve groups or fewer; with no values
        /// it returns the smallest size. Example: prices from 4 to 40 give a range of 36, and 3 is
        /// the first size with 36 / 3 &lt;= 12. If nothing fits, the largest size is returned.
        /// </summary>
        public static double AutoInterval(IReadOnlyList<double> values, double[] possible)
        {
            if (values == null || values.Count == 0)
                return possible[0];
            // A single value, or all values equal, gives a range of zero, so the first size is
            // kept.
            double range = values.Max() - values.Min();
            double interval = possible[0];
            for (int i = 1; i < possible.Length; i++)
            {
                // More groups than this stops reading as a breakdown and reads as the
                // underlying distribution.
                if (range / interval <= 12) break;
                interval = possible[i];
            }
            return interval;
        }

        /// <summary>Group trades into intervals of `interval` dollars by entry price.</summary>
        public static List<PerformanceResult> ByPrice(IReadOnlyList<OmTrade> trades, double interval, int havingAtLeast,
            string currency = "$")
        {
            // The key is the group index, not the price: an entry at 12.34 with a 5-dollar
            // interval floors to 2 and lands in the 10.00 - 14.99 row. The quotient is rounded
            // first, so 0.30 over a 0.10 interval is group 3, not 2.999... floored to 2.
            return Grouped(trades, t => Math.Floor(Math.Round(t.EntryPrice / interval, 9)), havingAtLeast,
                (floor, r) =>
                {
                    // The label's upper end is one cent short of the next group's start so that
                    // neighbouring rows don't print the same boundary. ReportMax keeps the
                    // exclusive upper bound.
                    r.Main = currency + (Math.Round(floor * interval, 2)).ToString("N2", CultureInfo.CurrentCulture)
                        + " - " + currency + (Math.Round(floor * interval + interval - 0.01, 2)).ToString("N2", CultureInfo.CurrentCulture);
                    r.InternalCode = "Price";
                    r.ReportVariable = OddsMakerResultsConstants.VFieldPrice;
                    r.ReportMin = floor * interval;
                    r.ReportMax = floor * interval + interval;
                });
        }

        /// <summary>
        /// Groups by minutes since midnight of the entry time, unless the caller supplies another
        /// minute count (for example minutes from the open).
        /// </summary>
        public static List<PerformanceResult> ByTimeOfDay(IReadOnlyList<OmTrade> trades, double interval,
            int havingAtLeast, Func<OmTrade, double> minutesOf = null, string format = "h:mm")
        {
            minutesOf = minutesOf ?? (t => t.EntryTime.TimeOfDay.TotalMinutes);
            return Grouped(trades, t => Math.Floor(minutesOf(t) / interval), havingAtLeast,
                (floor, r) =>
                {
                    double start = floor * interval;
                    // One minute short of the next group, so 15-minute groups read 9:30 - 9:44,
                    // then 9:45 - 9:59.
                    double end = start + interval - 1;
                    // The label is built from today's date only to format a clock time. Minutes
                    // past 1440 roll over into the next day's clock.
                    r.Main = DateTime.Today.AddMinutes((int)start).ToString(format, CultureInfo.CurrentCulture)
                        + " - " + DateTime.Today.AddMinutes((int)end).ToString(format, CultureInfo.CurrentCulture);
                    r.ReportVariable = OddsMakerResultsConstants.VFieldTimeOfDay;
                    r.ReportMin = start;
                    r.ReportMax = start + interval;
                });
        }

        /// <summary>
        /// Only symbols with at least havingAtLeast trades are ranked. They are ranked by total
        /// move percent or by total gross dollars, highest first, and the best `top` are kept.
        /// </summary>
        public static List<PerformanceResult> BySymbol(IReadOnlyList<OmTrade> trades, int top,
            int havingAtLeast, bool byPercent)
        {
            var groups = trades.GroupBy(t => t.Symbol).Where(g => g.Count() >= havingAtLeast)
                .Select(g => new { g.Key, Items = g.ToList() });
            var ranked = byPercent
                ? groups.OrderByDescending(g => g.Items.Sum(t => t.MovePercent))
                : groups.OrderByDescending(g => g.Items.Sum(t => t.Gross));
            var list = new List<PerformanceResult>();
            int n = 0;
            foreach (var g in ranked.Take(top))
            {
                // PercentOfTotal is measured against all trades, including those in symbols that
                // were filtered out or ranked too low.
                var r = Fill(new PerformanceResult(), g.Items, trades.Count);
                r.GroupNumber = ++n;
                r.Main = g.Key;
                r.ReportVariable = OddsMakerResultsConstants.FieldSymbol;
                r.ReportValue = g.Key;
                list.Add(r);
            }
            return list;
        }

        public static List<PerformanceResult> ByColumn(IReadOnlyList<OmTrade> trades, string header,
            double interval, int havingAtLeast)
        {
            // Trades with no value in this column can't be floored into a group, so they are
            // grouped separately below.
            var present = trades.Where(t => t.Record.GetFilterValueAsDouble(header) != null).ToList();
            var list = Grouped(present,
                t => Math.Floor(Math.Round(t.Record.GetFilterValueAsDouble(header).Value / interval, 9)), havingAtLeast,
                (floor, r) =>
                {
                    double start = floor * interval;
                    r.Main = GroupLabel(start, interval);
                    r.InternalCode = OmCsv.CodeOf(header);
                    r.ReportVariable = OddsMakerResultsConstants.VFieldPrice;
                    r.ReportMin = start;
                    r.ReportMax = start + interval;
                }, trades.Count);
            var empty = trades.Where(t => t.Record.GetFilterValueAsDouble(header) == null).ToList();
            // The blanks row is never held to havingAtLeast and always comes last, numbered after
            // the value groups.
            if (empty.Count > 0)
            {
                var r = Fill(new PerformanceResult(), empty, trades.Count);
                r.GroupNumber = list.Count + 1;
                r.Main = "(blanks)";
                r.ReportVariable = OddsMakerResultsConstants.VFieldPrice;
                list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// One label per group: its start and its last cent, to two places, or to whole
        /// numbers once the interval is wider than ten.
        /// </summary>
        public static string GroupLabel(double start, double interval)
        {
            // Compares against the profit-factor cap only because both are ten.
            int places = interval > ProfitFactorCeiling ? 0 : 2;
            return Math.Round(start, 2).ToString("N" + places, CultureInfo.CurrentCulture) + " - "
                + Math.Round(start + interval - 0.01, 2).ToString("N" + places, CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The number a row is ranked and charted by. Profit factor is capped so one
        /// no-loss group cannot put an infinity on the axis.
        /// </summary>
        public static double MetricValue(PerformanceResult row, PerformanceMetric metric, bool percent)
        {
            switch (metric)
            {
                case PerformanceMetric.AvgGain:    return percent ? row.AvgGainPercent : row.AvgGainDollars;
                case PerformanceMetric.TotalGain:  return percent ? row.TotalPercent : row.TotalDollars;
                case PerformanceMetric.NumTrades:  return row.NumTrades;
                case PerformanceMetric.WinPercent: return row.WinRate;
                case PerformanceMetric.PercentOfTotal: return row.PercentOfTotal;
                default: // ProfitFactor
                    // A missing profit factor becomes NaN rather than zero, so it is not drawn as
                    // a real value.
                    return row.ProfitFactor == null ? Double.NaN : Math.Min(row.ProfitFactor.Value, ProfitFactorCeiling);
            }
        }

        private static List<PerformanceResult> Grouped(IReadOnlyList<OmTrade> trades,
            Func<OmTrade, double> key, int havingAtLeast, Action<double, PerformanceResult> label,
            int? totalCount = null)
        {
            int total = totalCount ?? trades.Count;
            var list = new List<PerformanceResult>();
            int n = 0;
            // Groups with fewer than havingAtLeast trades are dropped. The rest come in ascending
            // key order and are numbered from 1 in that order.
            foreach (var g in trades.GroupBy(key).Where(g => g.Count() >= havingAtLeast).OrderBy(g => g.Key))
            {
                var r = Fill(new PerformanceResult(), g.ToList(), total);
                r.GroupNumber = ++n;
                label(g.Key, r);
                list.Add(r);
            }
            return list;
        }

        /// <summary>
        /// Expects at least one trade: Average throws on an empty list. Every caller passes a
        /// non-empty group.
        /// </summary>
        private static PerformanceResult Fill(PerformanceResult r, IReadOnlyList<OmTrade> items, int totalTrades)
        {
            r.WinningProfit = items.Where(t => t.Gross > 0).Sum(t => t.Gross);
            // Stored as a positive amount, so losses read as a size and not a sign.
            r.LosingProfit = Math.Abs(items.Where(t => t.Gross < 0).Sum(t => t.Gross));
            r.NumTrades = items.Count;
            // Trades with zero gross count as neither winners nor losers, but they still count in
            // the divisor.
            r.WinRate = Math.Round(items.Count(t => t.Gross > 0) / (double)items.Count * 100, 1);
            r.AvgGainDollars = items.Average(t => t.Gross);
            r.AvgGainPercent = items.Average(t => t.MovePercent);
            r.TotalDollars = items.Sum(t => t.Gross);
            r.TotalPercent = items.Sum(t => t.MovePercent);
            r.PercentOfTotal = totalTrades == 0 ? 0 : items.Count / (double)totalTrades * 100;
            return r;
        }

    }
}
