using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// How the trades split into groups, and how each group did: one row per group, with the same numbers for each.
    /// </summary>
    public static class OmBreakdown
    {
        /// <summary>Value price groups can be a multiple of -- from 10 cents to 10 million dollars.</summary>
        public static readonly double[] PriceIntervals =
        {
            .10, .20, .30, .40, .50, 1, 2, 3, 5,
            10, 20, 25, 30, 50, 100, 500, 1000, 5000, 10000, 50000,
            100000, 500000, 1000000, 5000000, 10000000,
        };

        /// <summary>The intervals, in minutes, that time-of-day groups can have.</summary>
        public static readonly double[] MinuteIntervals = { 1, 2, 3, 5, 10, 15, 30, 60 };

        /// <summary>The value the profit-factor ratio is capped at when a row's metric is read.</summary>
        public const double ProfitFactorCeiling = 10;

        /// <summary>
        /// The smallest of the possible intervals that leaves no more than 12 groups, else the largest.
        /// </summary>
        public static double AutoInterval(IReadOnlyList<double> values, double[] possible)
        {
            // With no values the finest interval is returned. The possible array must hold at
            // least one entry.
            if (values == null || values.Count == 0)
            {
                return possible[0];
            }

            double range = values.Max() - values.Min();
            double choice = possible[0];
            // The loop steps up through possible, which is expected to be ascending, until the
            // range fits in 12 groups. For example, a range of 37 with price intervals stops at 5,
            // since 37 / 3 is still above 12.
            for (int i = 1; i < possible.Length && range / choice > 12; i++)
            {
                choice = possible[i];
            }

            return choice;
        }

        /// <summary>Groups by the entry price of each trade.</summary>
        public static List<PerformanceResult> ByPrice(IReadOnlyList<OmTrade> trades, double interval, int havingAtLeast, string currency = "$")
        {
            // The key is the floor of price over interval. For example, 23.40 with an interval of
            // 5 gives group 4, labelled 20.00 - 24.99.
            return Grouped(
                trades,
                t => Math.Floor(Math.Round(t.EntryPrice / interval, 9)),
                havingAtLeast,
                (floor, r) =>
                {
                    // The upper label subtracts a cent, because the next group starts at the
                    // interval boundary.
                    r.Main = currency + Math.Round(floor * interval, 2).ToString("N2") + " - " + currency + Math.Round(floor * interval + interval - .01, 2).ToString("N2");
                    r.InternalCode = "Price";
                    r.ReportVariable = OddsMakerResultsConstants.VFieldPrice;
                    r.ReportMin = floor * interval;
                    r.ReportMax = r.ReportMin + interval;
                });
        }

        /// <summary>
        /// Groups by the part of the day a trade was taken in -- not the date, just the time.
        /// </summary>
        /// <param name="format">How the group's times are written.</param>
        public static List<PerformanceResult> ByTimeOfDay(IReadOnlyList<OmTrade> trades, double interval, int havingAtLeast, Func<OmTrade, double> minutesOf = null, string format = "h:mm")
        {
            if (minutesOf == null)
            {
                minutesOf = t => t.EntryTime.TimeOfDay.TotalMinutes;
            }

            return Grouped(
                trades,
                t => Math.Floor(minutesOf(t) / interval),
                havingAtLeast,
                (floor, r) =>
                {
                    double first = floor * interval;
                    // The last minute is inclusive, so a 15-minute group starting at 570 is
                    // labelled through 584. This is 9:30 - 9:44 with the default minutesOf.
                    double last = first + interval - 1;
                    r.Main = DateTime.Today.AddMinutes((int)first).ToString(format) + " - " + DateTime.Today.AddMinutes((int)last).ToString(format);
                    r.ReportVariable = OddsMakerResultsConstants.VFieldTimeOfDay;
                    r.ReportMin = first;
                    r.ReportMax = first + interval;
                });
        }

        /// <summary>
        /// Every symbol whose trades met the minimum, ranked by the gain or the percent gain of all of them, and the
        /// top <paramref name="top"/> taken.
        /// </summary>
        /// <remarks>
        /// Ranks by the <b>sum</b> of the group's dollar profit or percent move.
        /// </remarks>
        public static List<PerformanceResult> BySymbol(IReadOnlyList<OmTrade> trades, int top, int havingAtLeast, bool byPercent)
        {
            var grouped = trades
                .GroupBy(t => t.Symbol)
                .Where(g => g.Count() >= havingAtLeast)
                .Select(g => new { g.Key, Items = g.ToList() });

            var ranked = byPercent
                ? grouped.OrderByDescending(g => g.Items.Sum(t => t.MovePercent))
                : grouped.OrderByDescending(g => g.Items.Sum(t => t.Gross));

            var rows = new List<PerformanceResult>();
            int group = 0;
            foreach (var g in ranked.Take(top))
            {
                // PercentOfTotal is measured against all trades passed in, not only the symbols
                // that were kept.
                PerformanceResult r = Fill(new PerformanceResult(), g.Items, trades.Count);
                r.GroupNumber = ++group;
                r.Main = g.Key;
                r.ReportVariable = OddsMakerResultsConstants.FieldSymbol;
                r.ReportValue = g.Key;
                rows.Add(r);
            }

            return rows;
        }

        /// <summary>
        /// Groups by a numeric column of each trade's record. Trades with no value under the header are gathered into
        /// one last row, labelled as blanks.
        /// </summary>
        public static List<PerformanceResult> ByColumn(IReadOnlyList<OmTrade> trades, string header, double interval, int havingAtLeast)
        {
            // Only trades with a value are grouped, but the total passed on is every trade, so the
            // percentages of all rows, blanks included, share one base.
            var rows = Grouped(
                trades.Where(t => t.Record.GetFilterValueAsDouble(header).HasValue).ToList(),
                t => Math.Floor(Math.Round(t.Record.GetFilterValueAsDouble(header).Value / interval, 9)),
                havingAtLeast,
                (floor, r) =>
                {
                    double first = floor * interval;
                    r.Main = GroupLabel(first, interval);
                    r.InternalCode = OmCsv.CodeOf(header);
                    r.ReportVariable = OddsMakerResultsConstants.VFieldPrice;
                    r.ReportMin = first;
                    r.ReportMax = first + interval;
                },
                trades.Count);

            List<OmTrade> unvalued = trades.Where(t => !t.Record.GetFilterValueAsDouble(header).HasValue).ToList();
            if (unvalued.Count > 0)
            {
                PerformanceResult blank = Fill(new PerformanceResult(), unvalued, trades.Count);
                // The blanks row is always last, numbered after the valued groups. It gets no
                // ReportMin or ReportMax.
                blank.GroupNumber = rows.Count + 1;
                blank.Main = "(blanks)";
                blank.ReportVariable = OddsMakerResultsConstants.VFieldPrice;
                rows.Add(blank);
            }

            return rows;
        }

        /// <summary>How a bucket with this lower bound is labelled, to the hundredth unless the interval is wider than ten.</summary>
        public static string GroupLabel(double start, double interval)
        {
            // This reuses the ceiling constant as the width at which decimals are dropped.
            // Changing the profit-factor cap also changes labelling.
            int decimals = interval > ProfitFactorCeiling ? 0 : 2;
            return Math.Round(start, 2).ToString("N" + decimals) + " - " + Math.Round(start + interval - .01, 2).ToString("N" + decimals);
        }

        /// <summary>The number a row shows for the given metric; the profit factor is capped at <see cref="ProfitFactorCeiling"/>.</summary>
        public static double MetricValue(PerformanceResult row, PerformanceMetric metric, bool percent)
        {
            switch (metric)
            {
                case PerformanceMetric.AvgGain:
                    return percent ? row.AvgGainPercent : row.AvgGainDollars;
                case PerformanceMetric.TotalGain:
                    return percent ? row.TotalPercent : row.TotalDollars;
                case PerformanceMetric.NumTrades:
                    return row.NumTrades;
                case PerformanceMetric.WinPercent:
                    return row.WinRate;
                case PerformanceMetric.PercentOfTotal:
                    return row.PercentOfTotal;
                default:
                    // PerformanceMetric values not listed above fall through to the profit factor.
                    // A null profit factor gives NaN so that callers can skip it.
                    return row.ProfitFactor.HasValue ? Math.Min(row.ProfitFactor.Value, ProfitFactorCeiling) : double.NaN;
            }
        }

        /// <summary>
        /// Groups the trades by a number and builds the row for each group, in the numbers' order.
        /// </summary>
        private static List<PerformanceResult> Grouped(IReadOnlyList<OmTrade> trades, Func<OmTrade, double> key, int havingAtLeast, Action<double, PerformanceResult> label, int? totalCount = null)
        {
            int totalTrades = totalCount ?? trades.Count;
            var rows = new List<PerformanceResult>();
            int group = 0;
            foreach (IGrouping<double, OmTrade> bucket in trades
                .GroupBy(key)
                .Where(g => g.Count() >= havingAtLeast)
                .OrderBy(g => g.Key))
            {
                PerformanceResult r = Fill(new PerformanceResult(), bucket.ToList(), totalTrades);
                r.GroupNumber = ++group;
                label(bucket.Key, r);
                rows.Add(r);
            }

            return rows;
        }

        /// <summary>Fills in the numbers of a performance row from its trades.</summary>
        private static PerformanceResult Fill(PerformanceResult r, IReadOnlyList<OmTrade> items, int totalTrades)
        {
            r.WinningProfit = items.Where(t => t.Gross > 0).Sum(t => t.Gross);
            r.LosingProfit = Math.Abs(items.Where(t => t.Gross < 0).Sum(t => t.Gross));
            r.NumTrades = items.Count;
            // Items is never empty here, because every group has at least one trade. An empty list
            // would make Average throw.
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
