using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Finds single-column cuts ("keep only trades at or above / at or below X") that improve a set
    /// of trades. The trades are split by entry day: the earlier days choose a cut and the later,
    /// held-out days have to confirm it, so a cut is never judged only on the data it was tuned on.
    /// Besides raising the result, a cut also has to pass the day-spread tests.
    /// </summary>
    public static class OmFilterCuts
    {
        public const double MinKeep = 0.6;      // a cut keeps at least this share of the trades
        public const double MinLift = 0.08;     // the profit factor has to rise by at least this share
        public const double MinCoverage = 0.9;  // a column has to have a value on nearly every trade

        /// <param name="perTrade">Judge cuts by the mean per trade and rank them by profit factor.
        /// Default false: judge and rank them by total net profit.</param>
        public static List<OmFilterCut> Find(IReadOnlyList<OmTrade> trades, IReadOnlyList<OmAddedColumn> columns,
            OmSizing sizing, OmCoachThresholds thresholds = null, int max = 3,
            double minKeep = MinKeep, bool perTrade = false, ISet<string> skip = null)
        {
            var cuts = new List<OmFilterCut>();
            var t = thresholds ?? new OmCoachThresholds();
            if (trades == null || columns == null || sizing == null || trades.Count < t.MinTrades) return cuts;
            // Share counts are set on the trades themselves, so Net below reflects this sizing,
            // and the trades keep these shares after the call returns.
            foreach (var trade in trades) trade.Shares = sizing.SharesFor(trade.EntryPrice);

            var commission = sizing.RoundTripCommission;
            var slippage = sizing.SlippagePerShare;
            var net = trades.ToDictionary(x => x, x => x.Net(commission, slippage));
            var days = trades.Select(x => x.EntryDay).Distinct().OrderBy(d => d).ToList();
            // The held-out part is the last share of distinct days, rounded up; with 10 days and a
            // share of 0.3 the last 3 days are held.
            var holdout = (int)Math.Ceiling(days.Count * t.HoldoutShare);
            // Both parts must have enough days, or no cut can be chosen and confirmed.
            if (holdout < t.MinDaysPerPart || days.Count - holdout < t.MinDaysPerPart) return cuts;
            var firstHeld = days[days.Count - holdout];
            var found = trades.Where(x => x.EntryDay < firstHeld).ToList();
            var held = trades.Where(x => x.EntryDay >= firstHeld).ToList();
            if (found.Count < t.MinTrades) return cuts;
            cuts = BestCuts(found, held, holdout, net, columns, minKeep, perTrade, skip, t.ClusteredTopTwoTradeShare);
            // Ordering here uses the found trades only; the held check has already filtered out
            // cuts that fail there.
            return (perTrade ? cuts.OrderByDescending(c => c.PfAfter) : cuts.OrderByDescending(c => c.NetAfter - c.NetBefore)).Take(max).ToList();
        }

        /// <summary>The best cut on each usable column: chosen on the found trades by trying the 10%
        /// to 90% points of the column's values as minimum and as maximum, then checked on the held
        /// trades.</summary>
        static List<OmFilterCut> BestCuts(List<OmTrade> found, List<OmTrade> held, int holdout, Dictionary<OmTrade, double> net,
            IReadOnlyList<OmAddedColumn> columns, double minKeep, bool perTrade, ISet<string> skip,
            double maxBusiestShare)
        {
            var cuts = new List<OmFilterCut>();
            if (found.Count == 0) return cuts;
            var before = found.Sum(x => net[x]);
            var heldAll = held.Sum(x => net[x]);
            var pfBefore = Pf(found.Select(x => net[x]));
            // The day spread of all found trades is the baseline that each candidate's kept trades
            // are compared against.
            var days = OmDaySpread.Read(found, x => net[x]);
            foreach (var column in columns)
            {
                // Skip columns without a code and columns whose value may differ from what the user sees.
                if (string.IsNullOrEmpty(column.InternalCode)) continue;
                if (OmFilterFidelity.Of(column.InternalCode, column.Description) == OmFidelity.MayDiffer) continue;
                var values = found.Select(x => new KeyValuePair<OmTrade, double?>(x, x.Record.GetFilterValueAsDouble(column.Header)))
                    .Where(p => p.Value != null && !double.IsNaN(p.Value.Value) && !double.IsInfinity(p.Value.Value))
                    .Select(p => new KeyValuePair<OmTrade, double>(p.Key, p.Value.Value)).ToList();
                // Trades without a usable value (null, NaN, infinite) are left out of values, so a
                // column must cover at least 90% of the found trades to be tried.
                if (values.Count < found.Count * MinCoverage) continue;
                var numbers = values.Select(p => p.Value).OrderBy(v => v).ToList();
                // All values equal: every threshold would keep everything, so no cut is possible.
                if (numbers[0] == numbers[numbers.Count - 1]) continue;
                OmFilterCut best = null;
                for (int step = 1; step <= 9; step++)
                {
                    // The index floors step/10 of the last index, so with 21 values step 3 reads
                    // numbers[6]. Rounding by Nice means the threshold may not equal any actual
                    // value.
                    var threshold = Nice(numbers[(int)Math.Floor(step / 10.0 * (numbers.Count - 1))]);
                    foreach (var isMin in new[] { true, false })
                    {
                        if (skip != null && skip.Contains(column.InternalCode + (isMin ? ":min" : ":max"))) continue;
                        Func<double, bool> keeps = v => isMin ? v >= threshold : v <= threshold;
                        var kept = values.Where(p => keeps(p.Value)).Select(p => p.Key).ToList();
                        var keptResults = kept.Select(x => net[x]).ToList();
                        if (keptResults.Count < found.Count * minKeep) continue;
                        // A cut that keeps every trade with a value is no cut. Trades with no
                        // value are already outside values and are dropped by any cut, as Passes
                        // also rejects them.
                        if (keptResults.Count == values.Count) continue;
                        var pf = Pf(keptResults);
                        // The cut has to improve the result over the same trades, not only the profit factor.
                        if (perTrade ? keptResults.Sum() / keptResults.Count < before / found.Count : keptResults.Sum() <= before) continue;
                        // Passes when the kept profit factor is infinite (no losing trades left),
                        // rises by at least MinLift (e.g. before 1.5 needs at least 1.62), or the
                        // base profit factor is zero or below. NaN from Pf fails every comparison,
                        // so it falls through to continue unless pfBefore is not above zero.
                        if (double.IsPositiveInfinity(pf) || pf >= pfBefore * (1 + MinLift) || pfBefore <= 0) { }
                        else continue;
                        // Only a cut that beats the current best on this column runs the costlier
                        // day-spread test.
                        if (best != null && (perTrade ? pf <= best.PfAfter : keptResults.Sum() <= best.NetAfter)) continue;
                        // The kept trades also have to pass the day-spread tests.
                        if (OmDaySpread.Fails(OmDaySpread.Read(kept, x => net[x]), days, perTrade, maxBusiestShare).Length > 0) continue;
                        best = new OmFilterCut { Code = column.InternalCode, Description = column.Description ?? column.InternalCode,
                            Header = column.Header, IsMin = isMin, Threshold = threshold, NetBefore = before,
                            NetAfter = keptResults.Sum(), PfBefore = pfBefore, PfAfter = pf, Total = found.Count, Kept = keptResults.Count };
                    }
                }
                if (best == null) continue;
                // Held trades are filtered by Passes, so held trades without a value for the
                // column are dropped too.
                var keptHeld = held.Where(t => Passes(t, best)).Sum(t => net[t]);
                best.HeldNetAll = heldAll;
                best.HeldNetKept = keptHeld;
                best.HeldDays = holdout;
                var heldCount = held.Count(t => Passes(t, best));
                // A cut that does worse on the held-out trades is refused.
                if (perTrade ? (heldCount == 0 || keptHeld / heldCount < (heldAll / Math.Max(held.Count, 1))) : keptHeld < heldAll) continue;
                best.Range = new OmRangeChoice { Code = best.Code, Description = best.Description,
                    Min = best.IsMin ? (double?)best.Threshold : null,
                    Max = best.IsMin ? (double?)null : best.Threshold };
                best.Title = (best.IsMin ? "Min " : "Max ") + best.Description + " " + OmOptimize.Format(best.Threshold);
                cuts.Add(best);
            }
            return cuts;
        }

        /// <summary>True if the trade lives through the cut.</summary>
        public static bool Passes(OmTrade t, OmFilterCut cut)
        {
            var v = t.Record.GetFilterValueAsDouble(cut.Header);
            return v != null && (cut.IsMin ? v.Value >= cut.Threshold : v.Value <= cut.Threshold);
        }

        /// <summary>
        /// Rounds thresholds to readable values: 1234.5 becomes 1230, 123.45 becomes 123, 12.345
        /// becomes 12.3, 1.2345 becomes 1.23.
        /// </summary>
        public static double Nice(double v)
        {
            var magnitude = Math.Abs(v);
            if (magnitude >= 1000) return Math.Round(v / 10) * 10;
            if (magnitude >= 100) return Math.Round(v);
            if (magnitude >= 10) return Math.Round(v, 1);
            return Math.Round(v, 2);
        }

        /// <summary>Stacks cuts greedily, one column at a time, keeping only the trades that survive
        /// all of them. Stops when the target trade count is near, when no further cut is found, when
        /// too few trades would remain, or when maxFilters cuts are in place.</summary>
        public static OmFilterCombo FindCombination(IReadOnlyList<OmTrade> trades, IReadOnlyList<OmAddedColumn> columns,
            OmSizing sizing, OmCoachThresholds thresholds = null, int targetTrades = 0,
            int maxFilters = int.MaxValue, ISet<string> skip = null)
        {
            var combo = new OmFilterCombo();
            var t = thresholds ?? new OmCoachThresholds();
            if (trades == null || columns == null || columns.Count == 0 || sizing == null || trades.Count < t.MinTrades) return combo;
            foreach (var trade in trades) trade.Shares = sizing.SharesFor(trade.EntryPrice);
            var commission = sizing.RoundTripCommission;
            var slippage = sizing.SlippagePerShare;
            var net = trades.ToDictionary(x => x, x => x.Net(commission, slippage));
            var days = trades.Select(x => x.EntryDay).Distinct().OrderBy(d => d).ToList();
            var holdout = (int)Math.Ceiling(days.Count * t.HoldoutShare);
            if (holdout < t.MinDaysPerPart || days.Count - holdout < t.MinDaysPerPart) return combo;
            var firstHeld = days[days.Count - holdout];
            var foundAll = trades.Where(x => x.EntryDay < firstHeld).ToList();
            var heldAll = trades.Where(x => x.EntryDay >= firstHeld).ToList();
            combo.TradesBefore = trades.Count;
            combo.NetBefore = trades.Sum(x => net[x]);
            combo.PfBefore = Pf(trades.Select(x => net[x]));
            // The fewest trades a combination may leave.
            var floor = Math.Max(t.MinTrades, targetTrades / 2);
            var skipped = new HashSet<string>(skip ?? Enumerable.Empty<string>());
            while (combo.Cuts.Count < maxFilters)
            {
                var alive = foundAll.Count + heldAll.Count;
                // Still more than 20% above the target means further cutting is needed; with no
                // target set, cutting goes on until no cut qualifies.
                var overshoot = targetTrades > 0 && alive > targetTrades * 1.2;
                if (targetTrades > 0 && !overshoot) break; // close enough to the target: stop cutting
                // Far above the target, allow deeper cuts
                var keep = overshoot ? Math.Max(0.3, Math.Min(MinKeep, (double)targetTrades / Math.Max(1, alive))) : MinKeep;
                // Overshoot also switches to per-trade judging, ranking by profit factor instead
                // of net gain.
                var cuts = BestCuts(foundAll, heldAll, holdout, net, columns, keep, overshoot, skipped, t.ClusteredTopTwoTradeShare);
                var next = (overshoot ? cuts.OrderByDescending(c => c.PfAfter) : cuts.OrderByDescending(c => c.NetAfter - c.NetBefore)).FirstOrDefault();
                if (next == null) break;
                var found = foundAll.Where(x => Passes(x, next)).ToList();
                var held = heldAll.Where(x => Passes(x, next)).ToList();
                if (found.Count + held.Count < floor) break;
                combo.Cuts.Add(next);
                // Both directions of a used column are skipped, so each column is cut at most once
                // in a combination.
                skipped.Add(next.Code + ":min"); skipped.Add(next.Code + ":max");
                // Later rounds search only the survivors, so each cut's before figures are
                // relative to the trades left by earlier cuts.
                foundAll = found; heldAll = held;
            }
            var all = foundAll.Concat(heldAll).ToList();
            combo.TradesAfter = all.Count;
            combo.NetAfter = all.Sum(x => net[x]);
            combo.PfAfter = Pf(all.Select(x => net[x]));
            combo.HeldDays = holdout;
            return combo;
        }

        /// <summary>Profit factor: gross gain over gross loss.</summary>
        static double Pf(IEnumerable<double> results)
        {
            double gain = 0, loss = 0;
            foreach (var r in results) { if (r > 0) gain += r; else if (r < 0) loss -= r; }
            // No losing trades gives infinity when there is any gain, and NaN when there is
            // neither gain nor loss, including an empty list.
            return loss > 0 ? gain / loss : (gain > 0 ? double.PositiveInfinity : double.NaN);
        }
    }
}
