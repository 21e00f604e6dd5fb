using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// The money: the equity curve, the day-by-day profits, and the run-level statistics of a set of trades.
    /// </summary>
    public static class OmEquity
    {
        /// <summary>How many trading days OddsMaker assumes in a year, for the annualized figures.</summary>
        public const int TradingDaysInAYear = 255;

        /// <summary>
        /// The equity curve, computed in the order the trades are walked.
        /// </summary>
        /// <param name="trades">The trades, gross as scanned.</param>
        /// <param name="sizing">How they were sized.</param>
        /// <param name="isClosed">
        /// Whether the market was closed on a weekday, so such a day gets no row in the series unless a trade falls on
        /// it. Optional: without it, every weekday counts.
        /// </param>
        /// <returns>The curve, the per-day numbers, and the run summary.</returns>
        public static OmEquityResult Compute(IReadOnlyList<OmTrade> trades, OmSizing sizing, Func<DateTime, bool> isClosed = null)
        {
            // The sizing is cloned so that the result keeps the settings it was computed with,
            // even if the caller changes the sizing afterwards.
            var result = new OmEquityResult { Sizing = sizing.Clone() };
            if (trades == null || trades.Count == 0)
            {
                // With no trades there are no days, and the code below indexes the first and last
                // day, so this early return is required.
                return result;
            }

            foreach (OmTrade t in trades)
            {
                // Shares are written back onto the caller's trades before anything else runs,
                // because the buying-power figures and the slippage both read t.Shares.
                t.Shares = sizing.SharesFor(t.EntryPrice);
            }

            List<OmTrade> ordered = sizing.UseExitDay
                ? trades.OrderBy(t => t.ExitTime).ToList()
                : trades.ToList();

            // Buying power is worked out from the trades in entry order, not in the order the
            // curve walks them, so every trade gets its figure whichever ordering is used.
            Dictionary<OmTrade, double> buyingPower = BuyingPowerOf(trades);

            double cumulative = sizing.StartingEquity;
            double cumulativeNet = sizing.StartingEquity;
            double cumulativeAdjusted = sizing.StartingEquity;
            double cumulativePercent = 0;
            // The peak starts at the starting equity, so drawdown is measured against that figure
            // until the equity rises above it. If the starting equity is 0, the drawdown divides
            // by zero.
            double peak = sizing.StartingEquity;
            double commission = sizing.RoundTripCommission;
            int trade = 0;

            OmSummary s = result.Summary;

            foreach (OmTrade t in ordered)
            {
                double gross = t.Gross;
                double net = gross - commission;
                // Slippage is charged per share and the commission per round trip. For example,
                // 100 shares at 0.01 slippage with a 2.00 commission on a 50.00 gross gives 47.00.
                double adjusted = net - sizing.SlippagePerShare * t.Shares;

                cumulative += gross;
                cumulativeNet += net;
                cumulativeAdjusted += adjusted;
                cumulativePercent += t.MovePercent;

                // The peak follows the after-costs equity only, so the drawdown reflects the curve
                // after commission and slippage.
                if (cumulativeAdjusted > peak)
                {
                    peak = cumulativeAdjusted;
                }

                result.Curve.Add(new OmCurvePoint
                {
                    Trade = t,
                    Index = ++trade,
                    Gross = cumulative,
                    AfterCommission = cumulativeNet,
                    AfterCosts = cumulativeAdjusted,
                    Percent = cumulativePercent,
                    DrawdownPercent = (cumulativeAdjusted - peak) / peak * 100,
                    BuyingPower = buyingPower[t],
                });

                if (gross > 0)
                {
                    s.Winners++;
                    s.WinningProfit += gross;
                }
                else
                {
                    // A trade that breaks even at exactly 0 counts as a loser here but adds
                    // nothing to LosingProfit.
                    s.Losers++;
                }

                if (gross < 0)
                {
                    s.LosingProfit += -gross;
                }
            }

            s.Trades = ordered.Count;
            s.GrossProfit = cumulative - sizing.StartingEquity;
            s.ProfitAfterCosts = cumulativeAdjusted - sizing.StartingEquity;
            s.EndingEquity = cumulativeAdjusted;
            // Trades is at least 1 at this point, so this division cannot be by zero.
            s.WinRatePercent = Math.Round(s.Winners / (double)s.Trades * 100, 1);
            s.AverageWinner = s.Winners > 0 ? s.WinningProfit / s.Winners : 0;
            // The average loser divides by the trades strictly below zero, not by Losers, so
            // break-even trades do not dilute it. It comes out negative.
            int losingTrades = ordered.Count(t => t.Gross < 0);
            s.AverageLoser = losingTrades > 0 ? -s.LosingProfit / losingTrades : 0;
            result.Best = ordered.Max(t => t.Gross);
            result.Worst = ordered.Min(t => t.Gross);

            foreach (OmCurvePoint p in result.Curve)
            {
                if (p.BuyingPower > s.MaxBuyingPower)
                {
                    s.MaxBuyingPower = p.BuyingPower;
                    // A strict greater-than keeps the first trade to reach the maximum.
                    s.WhenMaxBuyingPower = p.Trade.EntryTime;
                }
            }

            SimultaneousPositions(trades, s);

            // Days are keyed the same way the curve is ordered, by exit day or by entry day.
            Func<OmTrade, DateTime> dayOf = t => sizing.UseExitDay ? t.ExitDay : t.EntryDay;
            result.Days = trades
                .GroupBy(dayOf)
                .OrderBy(g => g.Key)
                .Select(g =>
                {
                    var day = new OmDay { Day = g.Key };
                    foreach (OmTrade t in g.OrderBy(x => x.EntryTime))
                    {
                        day.Trades.Add(t);
                        double gross = t.Gross;
                        day.Profit += gross;
                        if (gross > 0)
                        {
                            day.Winners++;
                            day.WinningProfit += gross;
                        }
                        else if (gross < 0)
                        {
                            day.LosingProfit += -gross;
                        }
                    }

                    return day;
                })
                .ToList();

            // The days are ordered by key, so the first and last entries give the run's span.
            s.FirstDay = result.Days[0].Day;
            s.LastDay = result.Days[result.Days.Count - 1].Day;
            result.Series = WeekdaySeries(result.Days, s.FirstDay.Value, s.LastDay.Value, isClosed);

            s.WeekdaysInRun = result.Series.Count;
            s.ReturnPercent = sizing.StartingEquity > 0
                ? (cumulativeAdjusted - sizing.StartingEquity) / sizing.StartingEquity * 100
                : double.NaN;
            // CAGR needs more than one weekday and positive values at both ends. Otherwise Pow
            // would be raised to a huge exponent or given a non-positive base. Cagr is left unset
            // in those cases.
            if (s.WeekdaysInRun > 1 && sizing.StartingEquity > 0 && cumulativeAdjusted > 0)
            {
                // For example, 510 weekdays divided by 255 gives 2 years, so doubling the equity
                // yields about 41.4%.
                double years = s.WeekdaysInRun / (double)TradingDaysInAYear;
                s.Cagr = (Math.Pow(cumulativeAdjusted / sizing.StartingEquity, 1 / years) - 1) * 100;
            }

            return result;
        }

        /// <summary>
        /// Every weekday between the first trade's day and the last, with a zero row wherever no trade closed.
        /// </summary>
        /// <param name="days">The days that did close trades.</param>
        /// <param name="first">The first day charted, inclusive.</param>
        /// <param name="last">The last day charted, inclusive.</param>
        /// <param name="isClosed">Whether the market was closed on a weekday; such days with no trades carry no row at all.</param>
        public static List<OmDayPoint> WeekdaySeries(IReadOnlyList<OmDay> days, DateTime first, DateTime last, Func<DateTime, bool> isClosed = null)
        {
            // ToDictionary throws if two days share a date, so each Day must be unique. Days are
            // compared with their time part, so they are expected to be dates only.
            Dictionary<DateTime, OmDay> byDay = days.ToDictionary(d => d.Day);
            var points = new List<OmDayPoint>();
            for (DateTime day = first.Date; day <= last.Date; day = day.AddDays(1))
            {
                if (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday)
                {
                    continue;
                }

                // A day with trades is always charted, even if isClosed says the market was
                // closed.
                bool traded = byDay.TryGetValue(day, out OmDay d);
                if (!traded && isClosed != null && isClosed(day))
                {
                    continue; // a weekday the market was closed
                }

                points.Add(new OmDayPoint { Day = day, Profit = traded ? d.Profit : 0, Trades = traded ? d.Count : 0 });
            }

            return points;
        }

        /// <summary>How much buying power each trade, as written, needed the moment it was taken.</summary>
        private static Dictionary<OmTrade, double> BuyingPowerOf(IReadOnlyList<OmTrade> trades)
        {
            var result = new Dictionary<OmTrade, double>(trades.Count);
            var open = new List<OmTrade>();
            // Trades that enter at the same moment are handled as one batch, so they do not count
            // each other as already open.
            foreach (var sameMoment in trades.OrderBy(t => t.EntryTime).GroupBy(t => t.EntryTime))
            {
                // A position that exits exactly when another enters is treated as closed, so that
                // capital is not counted twice.
                open.RemoveAll(x => x.ExitTime <= sameMoment.Key);
                double overLap = 0;
                foreach (OmTrade t in open)
                {
                    overLap += t.EntryPrice * t.Shares;
                }
                foreach (OmTrade t in sameMoment)
                {
                    result[t] = overLap + t.EntryPrice * t.Shares;
                }

                open.AddRange(sameMoment);
            }

            return result;
        }

        /// <summary>
        /// The most positions held at once, and the first moment that many were open.
        /// </summary>
        private static void SimultaneousPositions(IReadOnlyList<OmTrade> trades, OmSummary s)
        {
            var open = new List<OmTrade>();
            foreach (var sameMoment in trades.OrderBy(t => t.EntryTime).GroupBy(t => t.EntryTime))
            {
                open.RemoveAll(x => x.ExitTime <= sameMoment.Key);
                // Every trade entering at this moment is counted, however many share it.
                int n = open.Count + sameMoment.Count();
                if (n > s.MaxSimultaneousPositions)
                {
                    s.MaxSimultaneousPositions = n;
                    s.WhenMaxSimultaneousPositions = sameMoment.Key;
                }

                open.AddRange(sameMoment);
            }
        }
    }
}
