using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Looks at every column the trade screen added to the results and asks two things of it:
    /// can it pick out a good set of trades from the rest, and is that better than handing the trades out in a different order?
    ///
    ///
    /// In one setting - every value of the column belongs to just one day - the comparison runs over whole days,
    /// because a trade taken one morning must not stand in for one taken another day at the same minute.
    /// In the other - several days have more than one value - the order handed out is the observed order within each day.
    /// The second setting also measures what is left of the winner once the day it was traded on has been stood in for,
    /// and what is left of it once its time of day has been stood in for too.
    ///
    ///
    /// Nothing here names one of those groups in advance; they are all of them compared with one another.
    /// </summary>
    public static class OmFilterScan
    {
        /// <returns>Only a cancellation throws; everything else the caller needs comes back inside the result.</returns>
        public static OmScanResult Scan(IReadOnlyList<OmTrade> trades, double[] outcome, double[] dollars,
            IReadOnlyList<OmAddedColumn> columns, OmScanSettings settings, CancellationToken cancel,
            Action<double> progress = null)
        {
            if (settings == null) settings = new OmScanSettings();
            var result = new OmScanResult();
            int n = trades == null ? 0 : trades.Count;
            result.Trades = n;
            result.TimeBucketMinutes = settings.TimeBucketMinutes;

            // Fewer than 60 trades, or no filter column, ends the scan with a message and no
            // findings.
            if (n < 60 || columns == null || columns.Count == 0)
            {
                result.Message = n < 60
                    ? "There are too few trades (" + n + ") to compare groups of them."
                    : "The results carry no filter columns.";
                return result;
            }

            // Days and symbols are numbered once, so that nothing below has to compare dates or names again.
            var days = trades.Select(t => t.EntryDay).ToArray();
            var dayList = days.Distinct().OrderBy(d => d).ToList();
            var dayIndex = new Dictionary<DateTime, int>();
            for (int i = 0; i < dayList.Count; i++)
                dayIndex[dayList[i]] = i;
            int D = dayList.Count;
            var dayId = days.Select(d => dayIndex[d]).ToArray();
            var symIndex = new Dictionary<string, int>();
            var symId = new int[n];
            for (int i = 0; i < n; i++)
            {
                if (!symIndex.TryGetValue(trades[i].Symbol, out int s))
                {
                    s = symIndex.Count;
                    symIndex[trades[i].Symbol] = s;
                }
                symId[i] = s;
            }

            result.Days = D;
            result.Symbols = symIndex.Count;
            // Days from this index onward form the second half for the first-half and second-half
            // profit factors. The split day reported is the first day of that half.
            int half = Math.Max(1, D / 2);
            result.SplitDay = dayList[Math.Min(D - 1, half)];

            // The outcome, capped at the settings' low and high percentiles, so that a few huge moves cannot decide the tests.
            double[] sortedOutcome = outcome.OrderBy(v => v).ToArray();
            double lo = Percentile(sortedOutcome, settings.WinsorLow);
            double hi = Percentile(sortedOutcome, settings.WinsorHigh);
            result.CapLow = lo;
            result.CapHigh = hi;
            var capped = outcome.Select(v => Math.Max(lo, Math.Min(hi, v))).ToArray();
            result.WholePf = ProfitFactor(outcome);
            result.WholeAvg = outcome.Average();

            // How many are needed before a group or a day counts for anything.
            int minTrades = Math.Max(settings.MinTrades, (int)Math.Ceiling(settings.MinShare * n));
            int minDays = Math.Max(settings.MinDays, (int)Math.Ceiling(settings.MinShare * D));
            result.MinTradesUsed = minTrades;
            result.MinDaysUsed = minDays;
            result.MinSymbolsUsed = settings.MinSymbols;
            result.MinShareUsed = settings.MinShare;

            // Each day's mean capped result, and the sums the day-level tests need once per run rather than once per filter.
            var dayMean = new double[D];
            var dayN = new int[D];
            for (int i = 0; i < n; i++) { dayMean[dayId[i]] += capped[i]; dayN[dayId[i]]++; }
            for (int d = 0; d < D; d++) dayMean[d] = dayN[d] > 0 ? dayMean[d] / dayN[d] : 0;
            // Every day has at least one trade, so each day mean is a real average, and these sums
            // cover all D days.
            double allSum = dayMean.Sum();
            double allSqr = dayMean.Sum(v => v * v);

            // A trade that is the only one on its day cannot be compared with another trade of that day,
            // so the within-day test leaves it out.
            var usedWn = new bool[n];
            int onWn = 0;
            for (int i = 0; i < n; i++) { usedWn[i] = dayN[dayId[i]] >= 2; if (usedWn[i]) onWn++; }
            result.SingleTradeDayTrades = n - onWn;

            // Each trade's difference from its day's mean, in day order; this is what is shuffled within each day.
            var byDayOrder = Enumerable.Range(0, n).OrderBy(i => dayId[i]).ThenBy(i => i).ToArray();
            var daySegments = Segments(byDayOrder, i => dayId[i], n);
            var cs = new double[n];
            for (int idx = 0; idx < n; idx++)
            {
                int k = byDayOrder[idx];
                // A trade on a one-trade day adds 0 to the sums. Its group number is -1 in the
                // within-day plans, so it never enters a group sum either.
                cs[idx] = usedWn[k] ? capped[k] - dayMean[dayId[k]] : 0;
            }
            double cSum = cs.Sum();
            double cSqr = cs.Sum(v => v * v);

            // The third setting: each day cut into slots of the time of day, so that a shuffle only
            // swaps trades taken on the same day in the same slot.
            double minute(OmTrade t) { return t.EntryTime.TimeOfDay.TotalMinutes; }
            int time = Math.Max(5, settings.TimeBucketMinutes);
            var minuteOf = trades.Select(minute).ToArray();
            var cell = new int[n];
            for (int i = 0; i < n; i++)
                cell[i] = dayId[i] * 512 + Math.Min(511, (int)(minuteOf[i] / time));

            // Each slot's mean capped result, taken away in the same way as the day's.
            var cellCount = new Dictionary<int, int>();
            var cellSum = new Dictionary<int, double>();
            for (int i = 0; i < n; i++)
            {
                int c = cell[i];
                cellCount.TryGetValue(c, out int k); cellCount[c] = k + 1;
                cellSum.TryGetValue(c, out double s); cellSum[c] = s + capped[i];
            }
            var usedCell = new bool[n];
            int onCell = 0;
            for (int i = 0; i < n; i++)
            {
                usedCell[i] = usedWn[i] && cellCount[cell[i]] >= 2;
                if (usedCell[i]) onCell++;
            }
            var byCellOrder = Enumerable.Range(0, n).OrderBy(i => cell[i]).ThenBy(i => i).ToArray();
            var cellSegments = Segments(byCellOrder, i => cell[i], n);
            var cs2 = new double[n];
            for (int idx = 0; idx < n; idx++)
            {
                int k = byCellOrder[idx];
                // The time-slot mean is removed in place of the day mean. Trades left alone in
                // their slot add 0 and are not counted in onCell.
                cs2[idx] = usedCell[k] ? capped[k] - cellSum[cell[k]] / cellCount[cell[k]] : 0;
            }
            double cSum2 = cs2.Sum();
            double cSqr2 = cs2.Sum(v => v * v);

            var plans = new List<Plan>();
            int skipped = 0;
            foreach (var column in columns)
            {
                cancel.ThrowIfCancellationRequested();
                var plan = MakePlan(column, trades, n, D, dayId, symId, usedWn, usedCell, minuteOf, byDayOrder, byCellOrder,
                    minTrades, minDays, onWn, settings);
                if (plan == null) { skipped++; continue; }
                plans.Add(plan);
            }
            result.FiltersScanned = plans.Count;
            result.FiltersSkipped = skipped;
            result.WithinDayFilters = plans.Count(p => !p.DayLevel);
            result.DayLevelFilters = plans.Count(p => p.DayLevel);
            if (plans.Count == 0)
            {
                result.Message = "No filter has a group of at least " + minTrades + " trades from at least " + minDays
                    + " days and " + settings.MinSymbols + " names.";
                return result;
            }

            int maxBins = plans.Max(p => p.E);
            var tmpS = new double[maxBins];
            var tmpQ = new double[maxBins];
            foreach (var plan in plans)
            {
                if (plan.DayLevel)
                    plan.Observed = DayStat(plan, dayMean, allSum, allSqr, D, tmpS, tmpQ, out plan.ObservedBin);
                else
                {
                    plan.Observed = TradeStat(plan, plan.BinOfSorted, plan.BinTrades, cs, cSum, cSqr, onWn, tmpS, tmpQ, out plan.ObservedBin);
                    TradeSums(plan.BinOfSorted2, cs2, n, plan.E, tmpS, tmpQ);
                    // The time-slot value is taken at the group the within-day test chose, not at
                    // its own best group, so the two numbers describe the same range.
                    plan.ObservedCell = TAt(plan.BinTrades2[plan.ObservedBin], tmpS[plan.ObservedBin], tmpQ[plan.ObservedBin], onCell, cSum2, cSqr2);
                }
            }

            // The number of shuffles that is still affordable on this amount of work, up to the settings' number
            // and not a number less than 300.
            long work = (long)n * plans.Count;
            // The shuffle count is set by the total work. For example, 5000 trades and 40 filters
            // give 200000, and 1e9/200000 allows 5000 shuffles, capped by settings.Shuffles. Three
            // hundred is the floor even when the work is larger.
            int shuffles = Math.Max(300, Math.Min(settings.Shuffles, (int)Math.Min(int.MaxValue, 1000000000L / Math.Max(1, work))));
            result.Shuffles = shuffles;

            int seed = SeedOf(n, D, outcome, trades, plans.Count);
            result.Seed = seed;
            var rng = new Random(seed);
            var maxWithinDay = new double[shuffles];        // shuffled within the day
            var maxDayLevel = new double[shuffles];
            var maxWithinDayCell = new double[shuffles];    // shuffled within the day and the time slot

            var withinDayPlans = plans.Where(p => !p.DayLevel).ToList();
            var dayLevelPlans = plans.Where(p => p.DayLevel).ToList();
            var shuffledDays = new double[D];
            for (int s = 0; s < shuffles; s++)
            {
                // Cancellation is checked only every 16th shuffle to keep the loop cheap.
                if ((s & 15) == 0) cancel.ThrowIfCancellationRequested();

                if (withinDayPlans.Count > 0)
                {
                    ShuffleWithin(cs, daySegments, D, rng);
                    double best = 0;
                    foreach (var plan in withinDayPlans)
                    {
                        int bin;
                        double t = Math.Abs(TradeStat(plan, plan.BinOfSorted, plan.BinTrades, cs, cSum, cSqr, onWn, tmpS, tmpQ, out bin));
                        if (t > best) best = t;
                    }
                    maxWithinDay[s] = best;

                    // The last entry of cellSegments is the closing sentinel n, so the number of
                    // cells is one less than its length.
                    ShuffleWithin(cs2, cellSegments, cellSegments.Length - 1, rng);
                    double best2 = 0;
                    foreach (var plan in withinDayPlans)
                    {
                        int bin;
                        double t = Math.Abs(TradeStat(plan, plan.BinOfSorted2, plan.BinTrades2, cs2, cSum2, cSqr2, onCell, tmpS, tmpQ, out bin));
                        if (t > best2) best2 = t;
                    }
                    maxWithinDayCell[s] = best2;
                }

                if (dayLevelPlans.Count > 0)
                {
                    Array.Copy(dayMean, shuffledDays, D);
                    // This is a Fisher-Yates shuffle of whole-day means. It starts each time from
                    // the observed order, so shuffles do not build on one another.
                    for (int i = D - 1; i > 0; i--)
                    {
                        int j = rng.Next(i + 1);
                        (shuffledDays[i], shuffledDays[j]) = (shuffledDays[j], shuffledDays[i]);
                    }
                    double best = 0;
                    foreach (var plan in dayLevelPlans)
                    {
                        int bin;
                        double t = Math.Abs(DayStat(plan, shuffledDays, allSum, allSqr, D, tmpS, tmpQ, out bin));
                        if (t > best) best = t;
                    }
                    maxDayLevel[s] = best;
                }

                // The reported progress runs from 0 up to just below 1. The final value is never
                // reported from this loop.
                if (progress != null && (s % 25) == 0) progress(s / (double)shuffles);
            }

            result.BarWithinDay = Percentile(maxWithinDay, 0.95, withinDayPlans.Count > 0);
            result.BarDayLevel = Percentile(maxDayLevel, 0.95, dayLevelPlans.Count > 0);
            result.BarWithinDayCell = Percentile(maxWithinDayCell, 0.95, withinDayPlans.Count > 0);

            var half2 = new int[n];
            for (int i = 0; i < n; i++) half2[i] = dayId[i] >= half ? 1 : 0;
            double[] runPrices = trades.Select(t => t.EntryPrice).OrderBy(v => v).ToArray();
            double tenth = Percentile(runPrices, 0.1);
            result.RunMedianPrice = Percentile(runPrices, 0.5);
            result.RunShareUnder1 = runPrices.Count(v => v < 1) / (double)n;
            result.RunShareUnder2 = runPrices.Count(v => v < 2) / (double)n;

            foreach (var plan in plans)
            {
                cancel.ThrowIfCancellationRequested();

                double[] bar = plan.DayLevel ? maxDayLevel : maxWithinDay;
                double winner = Math.Abs(plan.Observed);
                int beats = 0;
                for (int s = 0; s < shuffles; s++)
                    if (bar[s] >= winner - 1e-12) beats++;

                var f = Describe(plan, trades, outcome, dollars, dayId, symId, half2, n, D, lo, hi, tenth);
                f.T = plan.Observed;
                bool negative = f.T < 0;
                // A finding is marked when the profit factor or the average points the other way
                // from the sign of the capped t.
                bool readingBid = !double.IsNaN(f.PfIn) && !double.IsNaN(f.PfOut) && f.PfIn != f.PfOut
                    && ((f.PfIn < f.PfOut) != negative);
                bool readingBox = f.AvgIn != f.AvgOut && ((f.AvgIn < f.AvgOut) != negative);
                f.ReadingsDisagree = readingBid || readingBox;
                // The share of shuffles whose best filter, out of every filter of the same kind,
                // did at least as well as this one.
                f.Chance = (1 + beats) / (shuffles + 1.0);
                f.Units = plan.UnitsOf[plan.ObservedBin];
                if (!plan.DayLevel)
                {
                    f.TCell = plan.ObservedCell;
                    // The time-adjusted number is held to its own bar, from the shuffles within day and time slot.
                    double v = Math.Abs(plan.ObservedCell);
                    int beatsCell = 0;
                    for (int s = 0; s < shuffles; s++)
                        if (maxWithinDayCell[s] >= v - 1e-12) beatsCell++;
                    f.ChanceCell = (1 + beatsCell) / (shuffles + 1.0);
                    f.TimeCorr = plan.TimeCorr;
                    f.TimeProxy = !double.IsNaN(plan.TimeCorr) && Math.Abs(plan.TimeCorr) >= settings.TimeProxyCorrelation;
                }
                (plan.DayLevel ? result.DayLevel : result.WithinDay).Add(f);
            }

            Rank(result.WithinDay, settings);
            // Each list is ranked on its own, so "same as" links never cross between within-day
            // and day-level findings.
            Rank(result.DayLevel, settings);
            return result;
        }

        /// <summary>Where each group starts, of a sequence already sorted so that its members follow one another.</summary>
        private static int[] Segments(int[] order, Func<int, int> key, int n)
        {
            var starts = new List<int>();
            for (int i = 0; i < n; i++)
                if (i == 0 || key(order[i]) != key(order[i - 1])) starts.Add(i);
            // A final start at n closes the last group, so group s always runs from starts[s] up
            // to but not including starts[s+1].
            starts.Add(n);
            return starts.ToArray();
        }

        /// <summary>
        /// Shuffles each group's positions among themselves. <paramref name="segStart"/> marks where each one starts.
        /// </summary>
        private static void ShuffleWithin(double[] values, int[] segStart, int segments, Random rng)
        {
            for (int s = 0; s < segments; s++)
            {
                // This is a Fisher-Yates shuffle limited to positions segStart[s] through
                // segStart[s+1]-1, so a value never leaves its own day or cell.
                for (int i = segStart[s], k = segStart[s + 1] - 1; k > i; k--)
                {
                    int j = i + rng.Next(k - i + 1);
                    (values[k], values[j]) = (values[j], values[k]);
                }
            }
        }

        private static Plan MakePlan(OmAddedColumn column, IReadOnlyList<OmTrade> trades, int n, int D,
            int[] dayId, int[] symId, bool[] used, bool[] used2, double[] minute, int[] order, int[] order2,
            int minTrades, int minDays, int nUsed, OmScanSettings settings)
        {
            // Read once. A value that is not a number cannot sit inside or outside a group, so it leaves the column.
            var values = new double?[n];
            int filled = 0;
            double lo = double.MaxValue, hi = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                double? v = trades[i].Record.GetFilterValueAsDouble(column.Header);
                if (v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value))
                {
                    values[i] = v;
                    filled++;
                    if (v.Value < lo) lo = v.Value;
                    if (v.Value > hi) hi = v.Value;
                }
            }
            // At least max(2*minTrades, 60) readable values are needed, enough for a group and the
            // rest of the trades each to reach the minimum.
            if (filled < Math.Max(minTrades * 2, 60)) return null;
            if (!(hi > lo)) return null;          // a filter that never changes says nothing

            // Values that differ by less than this count as equal within a day. For example, a
            // column ranging from 0 to 50 gets a tolerance of about 0.005.
            double tolerance = 1e-9 + 0.0001 * (hi - lo);

            // Whether the column is one number over the whole of a day.
            int daysWithMany = 0, daysConstant = 0;
            var dayLow = new double[D]; var dayHigh = new double[D]; var dayCount = new int[D]; var daySum = new double[D];
            for (int d = 0; d < D; d++) { dayLow[d] = double.MaxValue; dayHigh[d] = double.MinValue; }
            for (int i = 0; i < n; i++)
            {
                if (!values[i].HasValue) continue;
                int d = dayId[i]; double v = values[i].Value;
                dayCount[d]++; daySum[d] += v;
                if (v < dayLow[d]) dayLow[d] = v;
                if (v > dayHigh[d]) dayHigh[d] = v;
            }
            for (int d = 0; d < D; d++)
            {
                if (dayCount[d] < 2) continue;
                daysWithMany++;
                if (dayHigh[d] - dayLow[d] <= tolerance) daysConstant++;
            }
            // Day-level when at least five days hold two or more values, and enough of those days hold just one value.
            bool dayLevel = daysWithMany >= 5 && daysConstant >= settings.DayConstantShare * daysWithMany;

            var p = new Plan { Column = column, DayLevel = dayLevel };

            // What is divided into groups: every trade, or every day's own number of it.
            var forGroups = new List<double>();
            var dayValue = new double[D];
            if (dayLevel)
            {
                for (int d = 0; d < D; d++)
                    if (dayCount[d] > 0) { dayValue[d] = daySum[d] / dayCount[d]; forGroups.Add(dayValue[d]); }
            }
            else
            {
                for (int i = 0; i < n; i++)
                    if (values[i].HasValue && used[i]) forGroups.Add(values[i].Value);
            }
            if (forGroups.Count < 20) return null;   // too few values to split

            // Each group should be able to hold the minimum number of days or trades.
            int minimumOfThis = dayLevel ? minDays : minTrades;
            // For example, 400 values with a minimum of 50 per group and settings.Groups of 10 ask
            // for min(10, 400/50) = 8 groups. Never fewer than 2 are asked for.
            int wanted = Math.Max(2, Math.Min(settings.Groups, forGroups.Count / Math.Max(1, minimumOfThis)));
            var cuts = Cuts(forGroups, wanted);
            if (cuts.Count == 0) return null;        // the values cannot be split

            int B = cuts.Count + 1;
            p.GroupCount = B;
            Func<double, int> groupOf = v =>
            {
                int lo2 = 0, hi2 = cuts.Count;
                // This binary search returns the number of cuts at or below v, which is the group
                // index from 0 to cuts.Count.
                while (lo2 < hi2) { int mid = (lo2 + hi2) / 2; if (cuts[mid] <= v) lo2 = mid + 1; else hi2 = mid; }
                return lo2;
            };

            // The smallest and largest value each group holds, for the report.
            var gMin = new double[B]; var gMax = new double[B];
            for (int b = 0; b < B; b++) { gMin[b] = double.MaxValue; gMax[b] = double.MinValue; }
            foreach (var v in forGroups)
            {
                int b = groupOf(v);
                if (v < gMin[b]) gMin[b] = v;
                if (v > gMax[b]) gMax[b] = v;
            }

            var binOf = new int[n];
            var dayBinOf = new int[D];
            for (int d = 0; d < D; d++) dayBinOf[d] = dayLevel && dayCount[d] > 0 ? groupOf(dayValue[d]) : -1;
            for (int i = 0; i < n; i++)
                binOf[i] = dayLevel ? dayBinOf[dayId[i]] : (values[i].HasValue && used[i] ? groupOf(values[i].Value) : -1);

            // Trades, days and names of every group.
            var bTrades = new int[B]; var bTrades2 = new int[B];
            var bDays = new HashSet<int>[B]; var bSyms = new HashSet<int>[B];
            for (int b = 0; b < B; b++) { bDays[b] = new HashSet<int>(); bSyms[b] = new HashSet<int>(); }
            for (int i = 0; i < n; i++)
            {
                int b = binOf[i];
                if (b < 0) continue;
                bTrades[b]++;
                if (used2[i]) bTrades2[b]++;
                bDays[b].Add(dayId[i]);
                bSyms[b].Add(symId[i]);
            }

            // A group counts only if it has enough trades, days and names, and leaves enough days or trades outside it.
            int levelDays = dayLevel ? D : nUsed;
            int minimumLeft = dayLevel ? minDays : minTrades;
            var eligible = new List<int>();
            for (int b = 0; b < B; b++)
            {
                int units = dayLevel ? bDays[b].Count : bTrades[b];
                if (bTrades[b] < minTrades || bDays[b].Count < minDays || bSyms[b].Count < settings.MinSymbols
                    || units < 2 || levelDays - units < minimumLeft)
                    continue;
                eligible.Add(b);
            }
            if (eligible.Count == 0) return null;

            int E = eligible.Count;
            p.E = E;
            p.GroupIndex = eligible.ToArray();
            p.BinTrades = eligible.Select(b => bTrades[b]).ToArray();
            p.BinTrades2 = eligible.Select(b => bTrades2[b]).ToArray();
            p.BinDays = eligible.Select(b => bDays[b].Count).ToArray();
            p.BinSymbols = eligible.Select(b => bSyms[b].Count).ToArray();
            p.UnitsOf = eligible.Select(b => dayLevel ? bDays[b].Count : bTrades[b]).ToArray();
            p.GroupMin = eligible.Select(b => gMin[b]).ToArray();
            p.GroupMax = eligible.Select(b => gMax[b]).ToArray();
            // The lowest group has no group below it and the highest none above it, so NaN marks
            // each missing neighbour.
            p.PrevMax = eligible.Select(b => b > 0 ? gMax[b - 1] : double.NaN).ToArray();
            p.NextMin = eligible.Select(b => b < B - 1 ? gMin[b + 1] : double.NaN).ToArray();
            p.Lowest = eligible.Select(b => b == 0).ToArray();      // no group below it
            p.Highest = eligible.Select(b => b == B - 1).ToArray(); // no group above it
            var remap = new int[B];
            for (int b = 0; b < B; b++) remap[b] = -1;
            for (int i = 0; i < E; i++) remap[eligible[i]] = i;
            // Only eligible groups keep a number, from 0 to E-1. Trades in ineligible groups get
            // -1 and are skipped by every sum.
            p.BinOfTrade = binOf.Select(b => b < 0 ? -1 : remap[b]).ToArray();

            if (dayLevel)
            {
                p.DayBin = dayBinOf.Select(b => b < 0 ? -1 : remap[b]).ToArray();
            }
            else
            {
                p.BinOfSorted = order.Select(i => p.BinOfTrade[i]).ToArray();
                // Trades that are left out of the time-slot test get -1 here, so they never enter
                // its group sums.
                p.BinOfSorted2 = order2.Select(i => used2[i] ? p.BinOfTrade[i] : -1).ToArray();

                // How closely the column follows the time of day.
                var v = new List<double>(); var tod = new List<double>();
                for (int i = 0; i < n; i++)
                    if (values[i].HasValue && used[i]) { v.Add(values[i].Value); tod.Add(minute[i]); }
                p.TimeCorr = Spearman(v.ToArray(), tod.ToArray());
            }
            return p;
        }

        /// <summary>
        /// Up to this many points that split the values into groups of near enough equal size.
        /// Equal values are never split between two groups.
        /// </summary>
        public static List<double> Cuts(IReadOnlyList<double> values, int wanted)
        {
            var cuts = new List<double>();
            if (values.Count == 0 || wanted < 2) return cuts;
            var sorted = values.OrderBy(v => v).ToArray();

            // The distinct values and how often each one occurs.
            var distinct = new List<double>();
            var dupCount = new List<int>();
            foreach (var v in sorted)
            {
                // Because the values are sorted, equal values sit next to each other, so one
                // comparison with the last distinct value is enough to count them.
                if (distinct.Count > 0 && distinct[distinct.Count - 1] == v) dupCount[dupCount.Count - 1]++;
                else { distinct.Add(v); dupCount.Add(1); }
            }

            double target = (double)sorted.Length / wanted;
            int filled = 0;
            for (int i = 0; i < distinct.Count; i++)
            {
                // A value that occurs at least a full group's worth of times is given a group of
                // its own: a cut is placed before it, and the next line places one after it. For
                // example, with values 1,1,1,1,2,3 and wanted 2 (target 3), the cut goes at 2,
                // giving the groups {1,1,1,1} and {2,3}.
                if (dupCount[i] >= target && filled > 0) { cuts.Add(distinct[i]); filled = 0; }
                filled += dupCount[i];
                // Each cut is the first value of the next group. groupOf counts the cuts that are
                // at or below a value, so a value equal to a cut belongs to the upper group.
                if (filled >= target && i + 1 < distinct.Count) { cuts.Add(distinct[i + 1]); filled = 0; }
            }
            return cuts;
        }

        private static void TradeSums(int[] bins, double[] ys, int n, int E, double[] S, double[] Q)
        {
            for (int b = 0; b < E; b++) { S[b] = 0; Q[b] = 0; }
            for (int i = 0; i < n; i++)
            {
                int b = bins[i];
                if (b < 0) continue;
                double v = ys[i];
                S[b] += v; Q[b] += v * v;
            }
        }

        private static double TradeStat(Plan p, int[] bins, int[] counts, double[] ys,
            double sAll, double qAll, int total, double[] S, double[] Q, out int bestBin)
        {
            TradeSums(bins, ys, ys.Length, p.E, S, Q);
            return Best(counts, S, Q, p.E, total, sAll, qAll, out bestBin);
        }

        private static double DayStat(Plan p, double[] dayValues, double sAll, double qAll, int D,
            double[] S, double[] Q, out int bestBin)
        {
            int E = p.E;
            for (int b = 0; b < E; b++) { S[b] = 0; Q[b] = 0; }
            int[] dayBin = p.DayBin;
            for (int d = 0; d < D; d++)
            {
                int b = dayBin[d];
                if (b < 0) continue;
                double v = dayValues[d];
                S[b] += v; Q[b] += v * v;
            }
            return Best(p.UnitsOf, S, Q, E, D, sAll, qAll, out bestBin);
        }

        private static double TAt(int nIn, double s, double q, int total, double sAll, double qAll)
        {
            int nOut = total - nIn;
            // With fewer than two on either side, no variance exists, so the value is 0. Otherwise
            // the result is Welch's t computed from sums, with the outside group taken as the
            // whole minus the group.
            if (nIn < 2 || nOut < 2) return 0;
            double mIn = s / nIn;
            double sumOut = sAll - s;
            double mOut = sumOut / nOut;
            // Math.Max(0, ...) keeps a rounding error in q - s²/n from giving a negative variance.
            double vIn = Math.Max(0, (q - s * s / nIn) / (nIn - 1));
            double sqrOut = qAll - q;
            double vOut = Math.Max(0, (sqrOut - sumOut * sumOut / nOut) / (nOut - 1));
            double se = Math.Sqrt(vIn / nIn + vOut / nOut);
            if (!(se > 1e-12)) return 0;
            return (mIn - mOut) / se;
        }

        /// <param name="bestBin">Within the eligible groups, which one carried the value this was taken from.</param>
        private static double Best(int[] counts, double[] S, double[] Q, int E, int total,
            double sAll, double qAll, out int bestBin)
        {
            double best = 0;
            bestBin = 0;
            for (int b = 0; b < E; b++)
            {
                double t = TAt(counts[b], S[b], Q[b], total, sAll, qAll);
                // The largest size wins; when two sizes tie, the larger signed value wins.
                double dist = Math.Abs(t), bestDist = Math.Abs(best);
                // The relative tolerance keeps rounding noise between equal values from changing
                // the winner. On a tie in size, the positive value is preferred.
                if (dist > bestDist * (1 + 1e-9) + 1e-12
                    || (Math.Abs(dist - bestDist) <= 1e-9 * Math.Max(1, bestDist) && t > best))
                {
                    best = t;
                    bestBin = b;
                }
            }
            return best;
        }

        private static OmScanFinding Describe(Plan p, IReadOnlyList<OmTrade> trades, double[] outcome,
            double[] dollars, int[] dayId, int[] symId, int[] halfOf, int n, int D, double lo, double hi, double priceTenth)
        {
            int b = p.ObservedBin;
            var inGroup = new List<int>();
            var others = new List<int>();
            for (int i = 0; i < n; i++)
                (p.BinOfTrade[i] == b ? inGroup : others).Add(i);

            var f = new OmScanFinding
            {
                Column = p.Column,
                Family = p.DayLevel ? OmScanFamily.DayLevel : OmScanFamily.WithinDay,
                Fidelity = OmFilterFidelity.Of(p.Column.InternalCode, p.Column.Description),
                GroupMin = p.GroupMin[b],
                GroupMax = p.GroupMax[b],
                PrevMax = p.PrevMax[b],
                NextMin = p.NextMin[b],
                LowestObserved = p.Lowest[b],
                HighestObserved = p.Highest[b],
                GroupNumber = p.GroupIndex[b] + 1,
                GroupCount = p.GroupCount,
                Trades = inGroup.Count,
                Days = p.BinDays[b],
                Symbols = p.BinSymbols[b],
                KeptShare = inGroup.Count / (double)n
            };
            f.RangeText = Value(f.GroupMin) + " to " + Value(f.GroupMax);

            var inWays = inGroup.Select(i => outcome[i]).ToArray();
            var outWays = others.Select(i => outcome[i]).ToArray();
            f.AvgIn = inWays.Length > 0 ? inWays.Average() : 0;
            f.AvgOut = outWays.Length > 0 ? outWays.Average() : 0;
            f.TotalIn = inGroup.Sum(i => dollars[i]);
            f.TotalOut = others.Sum(i => dollars[i]);
            f.PfIn = ProfitFactor(inWays);
            f.PfOut = ProfitFactor(outWays);

            if (inWays.Length > 1)
            {
                int bestAt = 0;
                for (int k = 1; k < inWays.Length; k++) if (inWays[k] > inWays[bestAt]) bestAt = k;
                f.PfInWithoutBest = ProfitFactor(inWays.Where((v, k) => k != bestAt).ToArray());
            }
            f.PfInCapped = ProfitFactor(inGroup.Select(i => Math.Max(lo, Math.Min(hi, outcome[i]))).ToArray());

            var perDay = inGroup.GroupBy(i => dayId[i]).Select(g => g.Sum(i => outcome[i])).ToList();
            double dayProfit = perDay.Where(v => v > 0).Sum();
            // The share of the group's positive daily profit made on its single best day. It is
            // NaN when no day made a profit.
            f.TopDayShare = dayProfit > 0 ? perDay.Max() / dayProfit : double.NaN;

            for (int half = 0; half < 2; half++)
            {
                var r = inGroup.Where(i => halfOf[i] == half).Select(i => outcome[i]).ToArray();
                if (half == 0) { f.TradesFirstHalf = r.Length; f.PfFirstHalf = r.Length >= 5 ? ProfitFactor(r) : double.NaN; }
                else { f.TradesSecondHalf = r.Length; f.PfSecondHalf = r.Length >= 5 ? ProfitFactor(r) : double.NaN; }
            }

            if (inGroup.Count > 0)
            {
                var prices = inGroup.Select(i => trades[i].EntryPrice).OrderBy(v => v).ToArray();
                f.MedianPrice = prices[prices.Length / 2];
                f.ShareUnder1 = prices.Count(v => v < 1) / (double)prices.Length;
                f.ShareUnder2 = prices.Count(v => v < 2) / (double)prices.Length;
            }

            f.PriceTenth = priceTenth;
            var nw = new List<double>(); var not = new List<double>();
            // Only trades priced at or above the run's tenth percentile are kept, so the "Dropped"
            // figures leave out the cheapest tenth of trades.
            foreach (var i in inGroup) if (trades[i].EntryPrice >= priceTenth) nw.Add(outcome[i]);
            foreach (var i in others) if (trades[i].EntryPrice >= priceTenth) not.Add(outcome[i]);
            f.TradesInDropped = nw.Count;
            f.TradesOutDropped = not.Count;
            f.PfInDropped = nw.Count > 0 ? ProfitFactor(nw.ToArray()) : double.NaN;
            f.PfOutDropped = not.Count > 0 ? ProfitFactor(not.ToArray()) : double.NaN;
            f.AvgInDropped = nw.Count > 0 ? nw.Average() : 0;
            f.AvgOutDropped = not.Count > 0 ? not.Average() : 0;

            f.Members = new ulong[(n + 63) / 64];
            // Bit i of word i/64 marks trade i, so overlaps between findings can be counted word
            // by word.
            foreach (var i in inGroup) f.Members[i >> 6] |= 1UL << (i & 63);
            return f;
        }

        private static void Rank(List<OmScanFinding> findings, OmScanSettings settings)
        {
            var ordered = findings.OrderBy(f => f.Chance).ThenByDescending(f => Math.Abs(f.AvgIn - f.AvgOut)).ToList();
            findings.Clear();
            findings.AddRange(ordered);

            // A finding whose trades overlap enough with a stronger finding that leads its own run is marked
            // as the same as that one.
            for (int i = 0; i < findings.Count; i++)
                for (int best = 0; best < i; best++)
                {
                    // A finding that points at another is never pointed at in turn, so every "same
                    // as" leads directly to the head of a run.
                    if (findings[best].SameAs >= 0) continue;   // only the strongest of each run says so
                    if (Overlap(findings[i].Members, findings[best].Members) >= settings.SameTradesOverlap)
                    {
                        findings[i].SameAs = best;
                        break;
                    }
                }
        }

        /// <summary>Proportion of the trades two groups both hold, over all the trades either one of them holds.</summary>
        private static double Overlap(ulong[] a, ulong[] b)
        {
            long both = 0, either = 0;
            for (int w = 0; w < a.Length; w++)
            {
                both += PopCount(a[w] & b[w]);
                either += PopCount(a[w] | b[w]);
            }
            return either > 0 ? both / (double)either : 0;
        }

        private static int PopCount(ulong v)
        {
            // This counts the bits set in v by adding neighbouring bits, then pairs of them, then
            // nibbles, and finally summing the bytes with the multiply.
            v -= (v >> 1) & 0x5555555555555555UL;
            v = (v & 0x3333333333333333UL) + ((v >> 2) & 0x3333333333333333UL);
            v = (v + (v >> 4)) & 0x0F0F0F0F0F0F0F0FUL;
            return (int)((v * 0x0101010101010101UL) >> 56);
        }

        /// <summary>
        /// Applies a finding's range to another set of results and asks whether the trades inside it
        /// differ from the rest in the same direction, compared within each day.
        /// </summary>
        public static OmReplication Replicate(IReadOnlyList<OmTrade> trades, double[] outcome,
            IReadOnlyList<OmAddedColumn> columns, OmScanFinding finding, OmScanSettings settings = null)
        {
            if (settings == null) settings = new OmScanSettings();
            var r = new OmReplication();
            int n = trades == null ? 0 : trades.Count;
            r.Trades = n;

            var column = columns == null ? null
                : columns.FirstOrDefault(c => string.Equals(c.InternalCode, finding.Column.InternalCode, StringComparison.OrdinalIgnoreCase));
            if (column == null)
            {
                r.Message = "That file has no column [" + finding.Column.InternalCode + "]: it was made without this filter.";
                return r;
            }
            r.ColumnFound = true;
            if (n < 30) { r.Message = "That file has only " + n + " trades."; return r; }

            var days = trades.Select(t => t.EntryDay).ToArray();
            var dayList = days.Distinct().OrderBy(d => d).ToList();
            var dayIndex = new Dictionary<DateTime, int>();
            for (int i = 0; i < dayList.Count; i++) dayIndex[dayList[i]] = i;
            var dayId = new int[n];
            for (int i = 0; i < n; i++) dayId[i] = dayIndex[days[i]];
            r.Days = dayList.Count;

            double[] sorted = outcome.OrderBy(v => v).ToArray();
            double lo = Percentile(sorted, settings.WinsorLow);
            double hi = Percentile(sorted, settings.WinsorHigh);
            var capped = outcome.Select(v => Math.Max(lo, Math.Min(hi, v))).ToArray();
            var dayMean = new double[dayList.Count];
            var dayN = new int[dayList.Count];
            for (int i = 0; i < n; i++) { dayMean[dayId[i]] += capped[i]; dayN[dayId[i]]++; }
            for (int d = 0; d < dayMean.Length; d++) dayMean[d] /= Math.Max(1, dayN[d]);

            var inVals = new List<double>(); var outVals = new List<double>();
            var inRes = new List<double>(); var outRes = new List<double>();
            for (int i = 0; i < n; i++)
            {
                // Trades alone on their day are skipped, as in the within-day test of the scan.
                if (dayN[dayId[i]] < 2) continue;
                double? v = trades[i].Record.GetFilterValueAsDouble(column.Header);
                // An open-ended range does not stop at the observed extreme, so a value beyond it
                // in the other file still counts as inside.
                bool inside = v.HasValue && !double.IsNaN(v.Value) && !double.IsInfinity(v.Value)
                    && (finding.LowestObserved || v.Value >= finding.GroupMin)
                    && (finding.HighestObserved || v.Value <= finding.GroupMax);
                double value = capped[i] - dayMean[dayId[i]];
                if (inside) { inVals.Add(value); inRes.Add(outcome[i]); }
                else { outVals.Add(value); outRes.Add(outcome[i]); }
            }
            r.TradesIn = inVals.Count; r.TradesOut = outVals.Count;
            if (inVals.Count < 2 || outVals.Count < 2)
            {
                r.Message = inVals.Count < 2 ? "No trade of that file has a value in that range." : "Every trade of that file is in that range.";
                return r;
            }

            r.PfIn = ProfitFactor(inRes.ToArray());
            r.PfOut = ProfitFactor(outRes.ToArray());
            r.AvgIn = inRes.Average();
            r.AvgOut = outRes.Average();
            r.T = Welch(inVals, outVals);

            bool sameWay = r.T != 0 && Math.Sign(r.T) == Math.Sign(finding.T);
            bool pfSame = !double.IsNaN(r.PfIn) && !double.IsNaN(r.PfOut) && (r.PfIn < r.PfOut) == (finding.PfIn < finding.PfOut) && r.PfIn != r.PfOut;
            bool avgSame = Math.Sign(r.AvgIn - r.AvgOut) == Math.Sign(finding.AvgIn - finding.AvgOut);
            // The capped t, the uncapped profit factor and the average must all agree; when the t agrees
            // but one of the others does not, the result is marked as conflicting.
            r.SameDirection = sameWay && pfSame && avgSame;
            r.Conflicting = sameWay && !(pfSame && avgSame);
            // A result holds only when all three readings agree, |t| is at least 2, and at least
            // 30 trades fall inside the range.
            r.Holds = r.SameDirection && Math.Abs(r.T) >= 2 && r.TradesIn >= 30;
            if (r.Conflicting)
                r.Message = "The capped result points the same way but the uncapped profit factor or average does not: a few huge moves decide it there.";
            return r;
        }

        /// <summary>Welch's t: (mean of first - mean of second) / their standard error.</summary>
        private static double Welch(List<double> a, List<double> b)
        {
            double ma = a.Average(), mb = b.Average();
            double va = 0, vb = 0;
            foreach (var v in a) va += (v - ma) * (v - ma);
            foreach (var v in b) vb += (v - mb) * (v - mb);
            double se = Math.Sqrt(va / (a.Count - 1) / a.Count + vb / (b.Count - 1) / b.Count);
            return se > 1e-12 ? (ma - mb) / se : 0;
        }

        /// <summary>Three digits, in the way the trade screen writes its own numbers.</summary>
        public static string Value(double v)
        {
            if (v == 0) return "0";
            double a = Math.Abs(v);
            // This keeps about three significant digits. For example, 12.3456 is shown as 12.35,
            // while 0.0042 gets 6 decimal places and shows as 0.0042.
            int distance = a >= 1000 ? 0 : a >= 100 ? 1 : a >= 10 ? 2 : a >= 1 ? 3 : (int)Math.Min(6, Math.Ceiling(-Math.Log10(a)) + 3);
            return Math.Round(v, distance).ToString("#,0." + new string('#', distance), CultureInfo.CurrentCulture);
        }

        public static double ProfitFactor(double[] results)
        {
            double gains = 0, losses = 0;
            foreach (var v in results)
            {
                if (v > 0) gains += v;
                else if (v < 0) losses -= v;
            }
            // With no losses the result is +infinity if there were gains and NaN if every result
            // was zero.
            if (losses > 0) return gains / losses;
            return gains > 0 ? double.PositiveInfinity : double.NaN;
        }

        private static double Percentile(double[] sorted, double share)
        {
            if (sorted.Length == 0) return 0;
            // The value is taken at the floored index, without interpolation. For example, with 11
            // sorted values a share of 0.95 gives index 9.
            int i = (int)Math.Floor(share * (sorted.Length - 1));
            return sorted[Math.Max(0, Math.Min(sorted.Length - 1, i))];
        }

        private static double Percentile(double[] unsorted, double share, bool any)
        {
            if (!any) return double.NaN;
            // The shuffle maxima are sorted on a copy, so the arrays stay in shuffle order for the
            // counting below.
            var a = (double[])unsorted.Clone();
            Array.Sort(a);
            return Percentile(a, share);
        }

        /// <summary>
        /// The Spearman correlation of two series, or NaN when there is not enough of either to compare.
        /// </summary>
        public static double Spearman(double[] a, double[] b)
        {
            int n = a.Length;
            if (n < 3 || b.Length != n) return double.NaN;

            double[] ra = Ranks(a), rb = Ranks(b);
            double meanA = ra.Average(), meanB = rb.Average();
            double cov = 0, va = 0, vb = 0;
            for (int i = 0; i < n; i++)
            {
                double da = ra[i] - meanA, db = rb[i] - meanB;
                cov += da * db; va += da * da; vb += db * db;
            }
            return va > 0 && vb > 0 ? cov / Math.Sqrt(va * vb) : 0;
        }

        private static double[] Ranks(double[] v)
        {
            int n = v.Length;
            var order = Enumerable.Range(0, n).OrderBy(i => v[i]).ToArray();
            var ranks = new double[n];
            int i2 = 0;
            while (i2 < n)
            {
                int j = i2;
                while (j + 1 < n && v[order[j + 1]] == v[order[i2]]) j++;
                // Ranks start at 1. For example, two values tied at positions 2 and 3 both get
                // 2.5.
                double mid = (i2 + j) / 2.0 + 1;            // ties share their average rank
                for (int k = i2; k <= j; k++) ranks[order[k]] = mid;
                i2 = j + 1;
            }
            return ranks;
        }

        /// <summary>Taken from the run itself, so that the same results and settings give the same shuffles.</summary>
        private static int SeedOf(int n, int days, double[] outcome, IReadOnlyList<OmTrade> trades, int filters)
        {
            unchecked
            {
                // These are the 64-bit FNV-1a offset basis and prime. The same inputs always give
                // the same seed.
                long h = 1469598103934665603L;
                void mix(long v) { h ^= v; h *= 1099511628211L; }
                mix(n); mix(days); mix(filters);
                // The first and last trade are read here. This is reached only after the check
                // that n is at least 60.
                mix(trades[0].EntryTime.Ticks);
                mix(trades[n - 1].EntryTime.Ticks);
                // About 97 evenly spaced outcomes, rounded to hundredths, enter the seed.
                for (int i = 0; i < n; i += Math.Max(1, n / 97))
                    mix((long)Math.Round(outcome[i] * 100));
                return (int)(h ^ (h >> 32));
            }
        }

        /// <summary>Everything about how one column was divided, once, so that a shuffle never has to sort it again.</summary>
        private sealed class Plan
        {
            public OmAddedColumn Column;
            public bool DayLevel;
            public int E, GroupCount;
            public int[] GroupIndex, BinTrades, BinTrades2, UnitsOf, BinDays, BinSymbols;
            public double[] GroupMin, GroupMax, PrevMax, NextMin;
            public bool[] Lowest, Highest;
            public int[] BinOfSorted, BinOfSorted2;        // the sorted order, for the within-day test
            public int[] DayBin;                            // the same group, one number per day
            public int[] BinOfTrade;
            public double Observed, ObservedCell;
            public int ObservedBin;
            public double TimeCorr = double.NaN;
        }
    }
}
