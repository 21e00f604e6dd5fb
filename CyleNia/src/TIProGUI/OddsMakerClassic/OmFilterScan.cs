using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    // The filter scan.
    //
    // Looks for ONE condition (a column in a band) that separates the winners from the losers,
    // without training anything. A trade's result is compared with the average of the trades on
    // its day, so a day where everything went well does not find a condition by itself. Columns
    // that hardly move within a day are tested on whole days instead. How often a condition this
    // strong turns up by chance is worked out by shuffling the results within each day and taking
    // the best of all conditions every time.
    public static class OmFilterScan
    {
        public static OmScanResult Scan(
            IReadOnlyList<OmTrade> trades, double[] outcome, double[] dollars, IReadOnlyList<OmAddedColumn> columns,
            OmScanSettings settings, System.Threading.CancellationToken cancel, Action<double> progress = null)
        {
            // A null settings falls back to the defaults, so the caller may pass null.
            if (settings == null)
                settings = new OmScanSettings();
            OmScanResult result = new OmScanResult();
            int n = trades == null ? 0 : trades.Count;
            result.Trades = n;
            result.TimeBucketMinutes = settings.TimeBucketMinutes;

            // Sixty trades is the floor for any scan; below it, or with no columns, the result
            // carries only the counts and a message.
            if (n < 60 || columns == null || columns.Count == 0)
            {
                result.Message = n < 60
                    ? "There are too few trades (" + n + ") to compare groups of them."
                    : "The results carry no filter columns.";
                return result;
            }

            // ---- the units every number comes from: the days ---------------------------------
            DateTime[] entryDay = trades.Select(t => t.EntryDay).ToArray();
            // Day numbers follow calendar order, so a lower dayId is always an earlier day; the
            // split into halves and the trade order rely on this.
            var dayList = entryDay.Distinct().OrderBy(d => d).ToList();
            var dayIndex = new Dictionary<DateTime, int>();
            for (int i = 0; i < dayList.Count; i++)
                dayIndex[dayList[i]] = i;
            int D = dayList.Count;
            int[] dayId = entryDay.Select(d => dayIndex[d]).ToArray();

            // Symbols are numbered in the order they first appear; the numbers are only used to
            // count distinct names in a group.
            var symIndex = new Dictionary<string, int>();
            int[] symId = new int[n];
            for (int i = 0; i < n; i++)
            {
                int at;
                if (!symIndex.TryGetValue(trades[i].Symbol, out at))
                {
                    at = symIndex.Count;
                    symIndex[trades[i].Symbol] = at;
                }

                symId[i] = at;
            }

            result.Days = D;
            result.Symbols = symIndex.Count;
            // The two halves are split by time: the earlier days, then the later ones.
            int halfAt = Math.Max(1, D / 2);
            // The Min keeps the index inside the list when D is 1.
            result.SplitDay = dayList[Math.Min(D - 1, halfAt)];

            // ---- winsorise: a few trades far out do not decide the tests ---------------------
            double[] sortedOutcome = outcome.OrderBy(v => v).ToArray();
            // Percentile takes the floor index, so with 1000 trades and WinsorLow 0.01 the low cap
            // is the 10th smallest outcome (index 9).
            double capLow = Percentile(sortedOutcome, settings.WinsorLow);
            double capHigh = Percentile(sortedOutcome, settings.WinsorHigh);
            result.CapLow = capLow;
            result.CapHigh = capHigh;
            // y is the capped outcome that every test statistic uses; profit factors and averages
            // further down use the raw outcome instead.
            double[] y = outcome.Select(v => Math.Max(capLow, Math.Min(capHigh, v))).ToArray();

            result.WholePf = ProfitFactor(outcome);
            result.WholeAvg = outcome.Average();

            // The bar is a count or a share, whichever is larger: with MinShare 0.02 and 5000
            // trades, a group needs at least 100 trades even if MinTrades is lower.
            int minTrades = Math.Max(settings.MinTrades, (int)Math.Ceiling(settings.MinShare * n));
            // The same rule for days: with MinShare 0.02 and 300 days, at least 6 days.
            int minDays = Math.Max(settings.MinDays, (int)Math.Ceiling(settings.MinShare * D));
            result.MinTradesUsed = minTrades;
            result.MinDaysUsed = minDays;
            result.MinSymbolsUsed = settings.MinSymbols;
            result.MinShareUsed = settings.MinShare;

            // ---- day means: every day counts once, however many trades it has ---------------
            double[] dayMean = new double[D];
            int[] dayCount = new int[D];
            for (int i = 0; i < n; i++)
            {
                dayMean[dayId[i]] += y[i];
                dayCount[dayId[i]]++;
            }

            for (int day = 0; day < D; day++)
                dayMean[day] = dayCount[day] > 0 ? dayMean[day] / dayCount[day] : 0;
            // dayS and dayQ do not change when the day means are permuted, so they are computed
            // once and reused for every shuffle of the day test.
            double dayS = dayMean.Sum();
            double dayQ = dayMean.Sum(v => v * v);

            // ---- trades held alone on their day do not take part in the trade test ----------
            // A one-trade day is its own mean, so its residual is always 0. The day test still
            // counts them.
            bool[] used = new bool[n];
            int nUsed = 0;
            for (int i = 0; i < n; i++)
            {
                // The trade test uses only trades on days with two or more trades; nUsed is the
                // total its groups are measured against.
                used[i] = dayCount[dayId[i]] >= 2;
                if (used[i])
                    nUsed++;
            }

            result.SingleTradeDayTrades = n - nUsed;

            // ---- same-day-same-time runs: comparable groups of the day remainder ------------
            int bucket = Math.Max(5, settings.TimeBucketMinutes);
            double[] minute = trades.Select(t => t.EntryTime.TimeOfDay.TotalMinutes).ToArray();
            int[] cellId = new int[n];
            for (int i = 0; i < n; i++)
                cellId[i] = dayId[i] * 512 + Math.Min(511, (int)(minute[i] / bucket));

            var cellCount = new Dictionary<int, int>();
            var cellSum = new Dictionary<int, double>();
            for (int i = 0; i < n; i++)
            {
                int c = cellId[i];
                int k;
                cellCount.TryGetValue(c, out k);
                cellCount[c] = k + 1;
                double s;
                cellSum.TryGetValue(c, out s);
                cellSum[c] = s + y[i];
            }

            // The run a trade's residual is measured against includes the trade itself, so a run
            // of one is dropped as well: its residual is always 0.
            bool[] used2 = new bool[n];
            int nUsed2 = 0;
            for (int i = 0; i < n; i++)
            {
                // A trade in the run test must also pass the day test's filter. A cell of two or
                // more trades always lies on a day with two or more trades, so in practice this is
                // the cell count alone.
                used2[i] = used[i] && cellCount[cellId[i]] >= 2;
                if (used2[i])
                    nUsed2++;
            }

            // ---- the orders: trades by day, and by day and time run ------------------------
            // The order lists every trade exactly once, in the two forms the two collected
            // values are summed in: ascending day, and ascending day+run.
            int[] order = Enumerable.Range(0, n).OrderBy(i => dayId[i]).ThenBy(i => i).ToArray();
            int[] order2 = Enumerable.Range(0, n).OrderBy(i => cellId[i]).ThenBy(i => i).ToArray();
            // stratStart has one entry per day plus the end n, so segment s covers
            // order[stratStart[s]] up to, but not including, order[stratStart[s+1]].
            int[] stratStart = Segments(order, i => dayId[i], n);
            // The same for cells. Its length is the number of cells plus one, which is why the
            // shuffle below passes cellStart.Length - 1.
            int[] cellStart = Segments(order2, i => cellId[i], n);

            // The trade residual and the run residual, each in its own order, with their sums
            // and sums of squares.
            double[] tradeYms = new double[n];
            for (int k = 0; k < n; k++)
            {
                int i = order[k];
                // tradeYms is laid out in trade order, not trade index, and BinOfSorted is aligned
                // with it. Unused trades hold 0 and sit alone on their one-trade days, so
                // shuffling within a day never moves a 0 into a used day.
                tradeYms[k] = used[i] ? y[i] - dayMean[dayId[i]] : 0;
            }

            // Shuffling only reorders values, so tradeS and tradeQ stay the same under every
            // permutation and are computed once.
            double tradeS = tradeYms.Sum();
            double tradeQ = tradeYms.Sum(v => v * v);
            double[] cellYms = new double[n];
            for (int k = 0; k < n; k++)
            {
                int i = order2[k];
                // The run residual is the capped outcome minus the mean of its cell. The cell mean
                // includes the trade itself.
                cellYms[k] = used2[i] ? y[i] - cellSum[cellId[i]] / cellCount[cellId[i]] : 0;
            }

            // cellS and cellQ likewise stay the same under the within-cell shuffles.
            double cellS = cellYms.Sum();
            double cellQ = cellYms.Sum(v => v * v);

            // ---- the candidates: one plan per column -----------------------------------------
            var plans = new List<Plan>();
            int skipped = 0;
            foreach (OmAddedColumn added in columns)
            {
                // Reading a column touches every trade, so cancellation is checked once per
                // column.
                cancel.ThrowIfCancellationRequested();
                Plan plan = MakePlan(added, trades, n, D, dayId, symId, used, used2, minute, order, order2, minTrades, minDays, nUsed, settings);
                if (plan == null)
                {
                    skipped++;
                    continue;
                }

                plans.Add(plan);
            }

            result.FiltersScanned = plans.Count;
            result.FiltersSkipped = skipped;
            result.WithinDayFilters = plans.Count(p => !p.DayLevel);
            result.DayLevelFilters = plans.Count(p => p.DayLevel);
            if (plans.Count == 0)
            {
                result.Message = "No filter has a group of at least " + minTrades + " trades from at least " + minDays + " days and " + settings.MinSymbols + " names.";
                return result;
            }

            // S and Q are shared scratch arrays sized for the plan with the most eligible groups.
            // Each statistic overwrites the first E entries before reading them, so a value left
            // from one call must be read before the next call.
            int maxE = plans.Max(p => p.E);
            double[] S = new double[maxE];
            double[] Q = new double[maxE];

            // ---- observed: the strongest group of each plan -----------------------------------
            foreach (Plan plan in plans)
            {
                if (plan.DayLevel)
                    plan.Observed = DayStat(plan, dayMean, dayS, dayQ, D, S, Q, out plan.ObservedBin);
                else
                {
                    // The trade statistic is measured on residuals in trade order against nUsed;
                    // ObservedBin picks the group that is reported.
                    plan.Observed = TradeStat(plan, plan.BinOfSorted, plan.BinTrades, tradeYms, tradeS, tradeQ, nUsed, S, Q, out plan.ObservedBin);
                    // The run residual is measured against the run's mean, which already contains
                    // the trade itself, so a trade sitting alone in its run has residual 0 and is
                    // left out of THIS one.
                    TradeSums(plan.BinOfSorted2, cellYms, n, plan.E, S, Q);
                    // The run test reads the group the trade test chose; it does not pick its own
                    // best group.
                    plan.ObservedCell = TAt(plan.BinTrades2[plan.ObservedBin], S[plan.ObservedBin], Q[plan.ObservedBin], nUsed2, cellS, cellQ);
                }
            }

            // ---- shuffles ---------------------------------------------------------------------
            // As many as the work allows, at least 300.
            int shuffles = Math.Max(300, Math.Min(settings.Shuffles, (int)Math.Min(int.MaxValue, 1000000000L / Math.Max(1, n * plans.Count))));
            result.Shuffles = shuffles;
            // The seed depends only on the data and the plan count, so rerunning the same file
            // gives the same chances.
            int seed = SeedOf(n, D, outcome, trades, plans.Count);
            result.Seed = seed;
            Random rng = new Random(seed);
            double[] barTrade = new double[shuffles];
            double[] barCell = new double[shuffles];
            double[] barDay = new double[shuffles];
            double[] shuffledDayMean = new double[D];
            var withinPlans = plans.Where(p => !p.DayLevel).ToList();
            var dayPlans = plans.Where(p => p.DayLevel).ToList();
            for (int shuffle = 0; shuffle < shuffles; shuffle++)
            {
                // Cancellation is checked on every 16th shuffle to keep the check cheap.
                if ((shuffle & 15) == 0)
                    cancel.ThrowIfCancellationRequested();

                // Trade test: everything is permuted WITHIN ITS DAY and the winners are scored
                // the same way on the result. Shuffling the day remainders once serves every
                // filter, and shuffling the run residuals once serves every filter too, since
                // both cut the sorted arrays the way a trade filter is cut.
                if (withinPlans.Count > 0)
                {
                    // The residuals are permuted in place, one day at a time, against the fixed
                    // group labels in BinOfSorted. After one shuffle tradeYms no longer holds the
                    // observed layout, which is why the observed statistics are taken before this
                    // loop.
                    ShuffleWithin(tradeYms, stratStart, D, rng);
                    // max starts at 0, and every |t| is at least 0, so a shuffle in which every
                    // statistic is 0 records 0.
                    double max = 0;
                    foreach (Plan plan in withinPlans)
                    {
                        int unused;
                        double stat = Math.Abs(TradeStat(plan, plan.BinOfSorted, plan.BinTrades, tradeYms, tradeS, tradeQ, nUsed, S, Q, out unused));
                        if (stat > max)
                            max = stat;
                    }

                    // barTrade records the best |t| of all within-day plans in this shuffle, so
                    // the chance worked out later already allows for the number of columns and
                    // groups tried.
                    barTrade[shuffle] = max;

                    // This is a separate permutation with its own draws from the same generator;
                    // the order of these two shuffles changes the random stream and so the exact
                    // bars.
                    ShuffleWithin(cellYms, cellStart, cellStart.Length - 1, rng);
                    double maxCell = 0;
                    foreach (Plan plan in withinPlans)
                    {
                        int unused;
                        double stat = Math.Abs(TradeStat(plan, plan.BinOfSorted2, plan.BinTrades2, cellYms, cellS, cellQ, nUsed2, S, Q, out unused));
                        if (stat > maxCell)
                            maxCell = stat;
                    }

                    barCell[shuffle] = maxCell;
                }

                // Day test: the day means change PLACES ONLY, and nothing inside a day ever
                // meets another day, so the day differences cannot change either and are left
                // as they are.
                if (dayPlans.Count > 0)
                {
                    Array.Copy(dayMean, shuffledDayMean, D);
                    // A Fisher-Yates shuffle of the day means across all days; the day groups stay
                    // fixed, so this moves day results between groups.
                    for (int i = D - 1; i > 0; i--)
                    {
                        int other = rng.Next(i + 1);
                        double hold = shuffledDayMean[i];
                        shuffledDayMean[i] = shuffledDayMean[other];
                        shuffledDayMean[other] = hold;
                    }

                    double max = 0;
                    foreach (Plan plan in dayPlans)
                    {
                        int unused;
                        double stat = Math.Abs(DayStat(plan, shuffledDayMean, dayS, dayQ, D, S, Q, out unused));
                        if (stat > max)
                            max = stat;
                    }

                    barDay[shuffle] = max;
                }

                // Progress is reported every 25 shuffles as a share from 0 to just under 1.
                if (progress != null && shuffle % 25 == 0)
                    progress((double)shuffle / shuffles);
            }

            // The bars are the 95th percentile of the per-shuffle maxima; with no plans in a
            // family the bar is NaN.
            result.BarWithinDay = Percentile(barTrade, 0.95, withinPlans.Count > 0);
            result.BarDayLevel = Percentile(barDay, 0.95, dayPlans.Count > 0);
            result.BarWithinDayCell = Percentile(barCell, 0.95, withinPlans.Count > 0);

            bool[] secondHalf = new bool[n];
            for (int i = 0; i < n; i++)
                secondHalf[i] = dayId[i] >= halfAt;
            // The price at the tenth percentile of the file: the floor of the readings that
            // leave the cheapest trades out.
            double[] sortedPrice = trades.Select(t => t.EntryPrice).OrderBy(v => v).ToArray();
            // With 1000 trades, the floor index makes priceTenth the price at index 99 of the
            // sorted prices.
            double priceTenth = Percentile(sortedPrice, 0.1);
            result.RunMedianPrice = Percentile(sortedPrice, 0.5);
            // Both shares are counted over all n trades of the file.
            result.RunShareUnder1 = (double)sortedPrice.Count(v => v < 1) / n;
            result.RunShareUnder2 = (double)sortedPrice.Count(v => v < 2) / n;

            // ---- results ----------------------------------------------------------------------
            foreach (Plan plan in plans)
            {
                cancel.ThrowIfCancellationRequested();

                // The chance of a value this big: how often the best of all conditions of the
                // same family reached it in the shuffles.
                double[] bar = plan.DayLevel ? barDay : barTrade;
                double observed = Math.Abs(plan.Observed);
                int beat = 0;
                for (int shuffle = 0; shuffle < shuffles; shuffle++)
                    if (bar[shuffle] >= observed - 1e-12)
                        beat++;
                OmScanFinding finding = Describe(plan, trades, outcome, dollars, dayId, symId, secondHalf, n, D, capLow, capHigh, priceTenth);
                finding.T = plan.Observed;
                // A finding whose uncapped profit factor or average points against the statistic
                // it was chosen on is shown, marked.
                bool fromWinners = finding.T < 0;
                // Disagreement counts only when the two readings differ. A NaN profit factor,
                // where there are neither gains nor losses, is left out of the profit-factor
                // check.
                bool disagree =
                    (!double.IsNaN(finding.PfIn) && !double.IsNaN(finding.PfOut) && finding.PfIn != finding.PfOut
                        && ((finding.PfIn < finding.PfOut) != fromWinners))
                    || (finding.AvgIn != finding.AvgOut && ((finding.AvgIn < finding.AvgOut) != fromWinners));
                finding.ReadingsDisagree = disagree;
                // Adding one to both sides keeps the chance above 0: with 300 shuffles and none
                // reaching the observed value it is 1/301, about 0.0033.
                finding.Chance = (1.0 + beat) / (shuffles + 1.0);
                // Units is a trade count for within-day findings and a day count for day-level
                // ones.
                finding.Units = plan.UnitsOf[plan.ObservedBin];
                // Trade test: the same chance on the time-run residuals, and the correlation of
                // the column with the time of day.
                if (!plan.DayLevel)
                {
                    finding.TCell = plan.ObservedCell;
                    double observedCell = Math.Abs(plan.ObservedCell);
                    int beatCell = 0;
                    for (int shuffle = 0; shuffle < shuffles; shuffle++)
                        if (barCell[shuffle] >= observedCell - 1e-12)
                            beatCell++;
                    finding.ChanceCell = (1.0 + beatCell) / (shuffles + 1.0);
                    finding.TimeCorr = plan.TimeCorr;
                    // TimeProxy is set when the rank correlation with the entry minute reaches the
                    // setting in either direction; a NaN correlation never sets it.
                    finding.TimeProxy = !double.IsNaN(plan.TimeCorr) && Math.Abs(plan.TimeCorr) >= settings.TimeProxyCorrelation;
                }
                (plan.DayLevel ? result.DayLevel : result.WithinDay).Add(finding);
            }

            // Each family is ranked on its own; SameAs indexes point into the ranked list of the
            // same family.
            Rank(result.WithinDay, settings);
            Rank(result.DayLevel, settings);
            return result;
        }

        // Segments of a sorted order: the start of each run of equal keys, plus the end.
        private static int[] Segments(int[] order, Func<int, int> key, int n)
        {
            var starts = new List<int>();
            for (int k = 0; k < n; k++)
                if (k == 0 || key(order[k]) != key(order[k - 1]))
                    starts.Add(k);
            // The closing entry n lets segment s end at starts[s+1] without a special case for the
            // last one.
            starts.Add(n);
            return starts.ToArray();
        }

        // A permutation within each piece of the sorted value array: a trade only meets a trade
        // of its own day or its own run.
        private static void ShuffleWithin(double[] values, int[] segStart, int segments, Random rng)
        {
            for (int s = 0; s < segments; s++)
                for (int start = segStart[s], k = segStart[s + 1] - 1; k > start; k--)
                {
                    // other is drawn from start to k inclusive, so this is Fisher-Yates within the
                    // segment; a segment of one element is left as it is.
                    int other = start + rng.Next(k - start + 1);
                    double hold = values[k];
                    values[k] = values[other];
                    values[other] = hold;
                }
        }

        // One candidate column, cut into quantile groups, with the groups that are big enough
        // to be tested.
        private static Plan MakePlan(
            OmAddedColumn column, IReadOnlyList<OmTrade> trades, int n, int D, int[] dayId, int[] symId,
            bool[] used, bool[] used2, double[] minute, int[] order, int[] order2,
            int minTrades, int minDays, int nUsed, OmScanSettings settings)
        {
            double?[] value = new double?[n];
            int valued = 0;
            double min = double.MaxValue;
            double max = double.MinValue;
            for (int i = 0; i < n; i++)
            {
                // Missing, NaN and infinite values are all treated as no value and take no part in
                // the groups.
                double? raw = trades[i].Record.GetFilterValueAsDouble(column.Header);
                if (raw.HasValue && !double.IsNaN(raw.Value) && !double.IsInfinity(raw.Value))
                {
                    value[i] = raw;
                    valued++;
                    if (raw.Value < min)
                        min = raw.Value;
                    if (raw.Value > max)
                        max = raw.Value;
                }
            }

            // A column needs at least twice the minimum group, and at least 60 valued trades, and
            // at least two different values.
            if (valued < Math.Max(minTrades * 2, 60) || !(max > min))
                return null;

            // ---- day-level: a column that hardly moves within a day on enough of the days ----
            double flat = 1e-9 + 0.0001 * (max - min);
            int multiDays = 0;
            int flatDays = 0;
            double[] dayLow = new double[D];
            double[] dayHigh = new double[D];
            int[] dayValued = new int[D];
            double[] daySum = new double[D];
            for (int day = 0; day < D; day++)
            {
                dayLow[day] = double.MaxValue;
                dayHigh[day] = double.MinValue;
            }

            for (int i = 0; i < n; i++)
            {
                if (!value[i].HasValue)
                    continue;
                int day = dayId[i];
                double v = value[i].Value;
                dayValued[day]++;
                daySum[day] += v;
                if (v < dayLow[day])
                    dayLow[day] = v;
                if (v > dayHigh[day])
                    dayHigh[day] = v;
            }

            for (int day = 0; day < D; day++)
            {
                if (dayValued[day] >= 2)
                {
                    multiDays++;
                    // Only days with two or more valued trades can show movement, so only they are
                    // counted.
                    if (dayHigh[day] - dayLow[day] <= flat)
                        flatDays++;
                }
            }

            // A column is tested on days only when at least five days have two or more values and
            // the flat share of those days reaches DayConstantShare.
            bool dayLevel = multiDays >= 5 && flatDays >= settings.DayConstantShare * multiDays;
            Plan plan = new Plan { Column = column, DayLevel = dayLevel };

            // ---- the values the groups are cut on: one per day, or one per used trade -------
            var values = new List<double>();
            double[] dayValue = new double[D];
            if (dayLevel)
            {
                for (int day = 0; day < D; day++)
                {
                    if (dayValued[day] > 0)
                    {
                        // A day's value is the mean of the column over that day's valued trades.
                        dayValue[day] = daySum[day] / dayValued[day];
                        values.Add(dayValue[day]);
                    }
                }
            }
            else
            {
                for (int i = 0; i < n; i++)
                    if (value[i].HasValue && used[i])
                        values.Add(value[i].Value);
            }

            // Fewer than 20 values, whether days or trades, give no plan.
            if (values.Count < 20)
                return null;

            int unit = dayLevel ? minDays : minTrades;
            // The count of groups is capped so that each group could still reach the minimum. For
            // example, 600 values with a unit of 100 allow at most 6 groups; there are always at
            // least 2.
            int wanted = Math.Max(2, Math.Min(settings.Groups, values.Count / Math.Max(1, unit)));
            List<double> cuts = Cuts(values, wanted);
            if (cuts.Count == 0)
                return null;

            int B = cuts.Count + 1;
            plan.GroupCount = B;
            // groupOf returns the number of cuts at or below v, so a value equal to a cut falls
            // into the group above it. It matches how Cuts places a cut at the first value of the
            // next group.
            Func<double, int> groupOf = v =>
            {
                int low = 0;
                int high = cuts.Count;
                while (low < high)
                {
                    int mid = (low + high) / 2;
                    if (cuts[mid] <= v)
                        low = mid + 1;
                    else
                        high = mid;
                }

                return low;
            };

            double[] gMin = new double[B];
            double[] gMax = new double[B];
            for (int g = 0; g < B; g++)
            {
                gMin[g] = double.MaxValue;
                gMax[g] = double.MinValue;
            }

            foreach (double v in values)
            {
                int g = groupOf(v);
                if (v < gMin[g])
                    gMin[g] = v;
                if (v > gMax[g])
                    gMax[g] = v;
            }

            // ---- the group of each trade and each day ----------------------------------------
            int[] groupOfTrade = new int[n];
            int[] groupOfDay = new int[D];
            for (int day = 0; day < D; day++)
                groupOfDay[day] = dayLevel && dayValued[day] > 0 ? groupOf(dayValue[day]) : -1;
            for (int i = 0; i < n; i++)
            {
                if (dayLevel)
                    groupOfTrade[i] = groupOfDay[dayId[i]];
                else
                    groupOfTrade[i] = value[i].HasValue && used[i] ? groupOf(value[i].Value) : -1;
            }

            int[] bTrades = new int[B];
            int[] bTrades2 = new int[B];
            var bDays = new HashSet<int>[B];
            var bSyms = new HashSet<int>[B];
            for (int g = 0; g < B; g++)
            {
                bDays[g] = new HashSet<int>();
                bSyms[g] = new HashSet<int>();
            }

            for (int i = 0; i < n; i++)
            {
                int g = groupOfTrade[i];
                if (g < 0)
                    continue;
                bTrades[g]++;
                if (used2[i])
                    bTrades2[g]++;
                bDays[g].Add(dayId[i]);
                bSyms[g].Add(symId[i]);
            }

            // ---- the eligible groups: big enough inside, and with enough left outside ---------
            int total = dayLevel ? D : nUsed;
            var eligible = new List<int>();
            for (int g = 0; g < B; g++)
            {
                int units = dayLevel ? bDays[g].Count : bTrades[g];
                if (bTrades[g] >= minTrades && bDays[g].Count >= minDays && bSyms[g].Count >= settings.MinSymbols
                    && units >= 2 && total - units >= unit)
                    eligible.Add(g);
            }

            if (eligible.Count == 0)
                return null;

            plan.E = eligible.Count;
            plan.GroupIndex = eligible.ToArray();
            plan.BinTrades = eligible.Select(g => bTrades[g]).ToArray();
            plan.BinTrades2 = eligible.Select(g => bTrades2[g]).ToArray();
            plan.BinDays = eligible.Select(g => bDays[g].Count).ToArray();
            plan.BinSymbols = eligible.Select(g => bSyms[g].Count).ToArray();
            plan.UnitsOf = eligible.Select(g => dayLevel ? bDays[g].Count : bTrades[g]).ToArray();
            plan.GroupMin = eligible.Select(g => gMin[g]).ToArray();
            plan.GroupMax = eligible.Select(g => gMax[g]).ToArray();
            // PrevMax and NextMin are the nearest values of the neighbouring groups, NaN at either
            // end, so a reported band can be placed between its neighbours.
            plan.PrevMax = eligible.Select(g => g > 0 ? gMax[g - 1] : double.NaN).ToArray();
            plan.NextMin = eligible.Select(g => g < B - 1 ? gMin[g + 1] : double.NaN).ToArray();
            plan.Lowest = eligible.Select(g => g == 0).ToArray();
            plan.Highest = eligible.Select(g => g == B - 1).ToArray();

            int[] remap = new int[B];
            for (int g = 0; g < B; g++)
                remap[g] = -1;
            for (int k = 0; k < eligible.Count; k++)
                remap[eligible[k]] = k;

            // Only the eligible groups are numbered from 0. A trade in an ineligible group, or
            // with no group, gets -1 and is skipped by the sums and counted outside in Describe.
            plan.BinOfTrade = groupOfTrade.Select(g => g < 0 ? -1 : remap[g]).ToArray();
            if (dayLevel)
                plan.DayBin = groupOfDay.Select(g => g < 0 ? -1 : remap[g]).ToArray();
            else
            {
                plan.BinOfSorted = order.Select(i => plan.BinOfTrade[i]).ToArray();
                // Positions of trades the run test does not use get -1, so they add nothing to the
                // run sums.
                plan.BinOfSorted2 = order2.Select(i => used2[i] ? plan.BinOfTrade[i] : -1).ToArray();

                // How closely the column follows the time of day.
                var columnValues = new List<double>();
                var minutes = new List<double>();
                for (int i = 0; i < n; i++)
                {
                    if (value[i].HasValue && used[i])
                    {
                        columnValues.Add(value[i].Value);
                        minutes.Add(minute[i]);
                    }
                }

                // The correlation uses the same trades the groups are cut on: valued trades on
                // days with two or more trades.
                plan.TimeCorr = Spearman(columnValues.ToArray(), minutes.ToArray());
            }

            return plan;
        }

        // One candidate condition, with its groups worked out in advance.
        private sealed class Plan
        {
            public OmAddedColumn Column;
            public bool DayLevel;
            public int E;
            public int GroupCount;
            public int[] GroupIndex;         // quantile group of each e-bin
            public int[] BinTrades;          // whole trades in each e-bin
            public int[] BinTrades2;         // ... that the run test can use
            public int[] UnitsOf;            // units in each eligible e-bin
            public int[] BinDays;
            public int[] BinSymbols;
            public double[] GroupMin, GroupMax;
            public double[] PrevMax, NextMin;
            public bool[] Lowest, Highest;
            public int[] BinOfSorted;        // e-bin of each position of the trade order; -1 unused
            public int[] BinOfSorted2;       // the same for the run order, using the run test's trades
            public int[] DayBin;             // e-bin of each day (day test), -1 none
            public int[] BinOfTrade;
            public double Observed, ObservedCell;
            public int ObservedBin;
            public double TimeCorr = double.NaN;
        }

        // The quantile cut points: the distinct values, taken in order, a cut after each run
        // once it holds its fair share, with the last group taking the rest.
        public static List<double> Cuts(IReadOnlyList<double> values, int wanted)
        {
            var cuts = new List<double>();
            // Empty input, or fewer than two groups wanted, gives no cuts, which MakePlan treats
            // as no plan.
            if (values.Count == 0 || wanted < 2)
                return cuts;
            double[] sorted = values.OrderBy(v => v).ToArray();
            var distinct = new List<double>();
            var counts = new List<int>();
            foreach (double v in sorted)
            {
                // Runs of equal values are collected so that a cut never splits equal values
                // between two groups.
                if (distinct.Count > 0 && distinct[distinct.Count - 1] == v)
                    counts[counts.Count - 1]++;
                else
                {
                    distinct.Add(v);
                    counts.Add(1);
                }
            }

            // fair is the share of values each group should hold. As an example, take
            // [1,1,1,1,2,3,4,5] with wanted 4, so fair is 2. The four 1s fill a group, so there is
            // a cut at 2. Then 2 and 3 fill the next, with a cut at 4. Then 4 and 5 remain, and no
            // cut follows the last value. The cuts are [2,4], giving three groups.
            double fair = (double)sorted.Length / wanted;
            int held = 0;
            for (int i = 0; i < distinct.Count; i++)
            {
                // A run that fills a whole share by itself starts a new group when values are
                // already waiting, so a large run of one value gets a group of its own.
                if (counts[i] >= fair && held > 0)
                {
                    cuts.Add(distinct[i]); // the boundary is the value that stops a group
                    held = 0;
                }

                held += counts[i];
                // No cut follows the last distinct value, because the group above it would be
                // empty.
                if (held >= fair && i + 1 < distinct.Count)
                {
                    cuts.Add(distinct[i + 1]);
                    held = 0;
                }
            }
            return cuts;
        }

        // ================================================================================================
        //  THE TWO TESTS.
        //
        //  The collected values are summed per e-bin in a fixed order, so the result is the same
        //  on every run.
        // ================================================================================================

        // The sums and the sums of squares, per e-bin.
        private static void TradeSums(int[] bins, double[] ys, int n, int E, double[] S, double[] Q)
        {
            for (int k = 0; k < E; k++)
            {
                S[k] = 0;
                Q[k] = 0;
            }

            for (int i = 0; i < n; i++)
            {
                int b = bins[i];
                if (b < 0)
                    continue;
                double v = ys[i];
                S[b] += v;
                Q[b] += v * v;
            }
        }

        private static double TradeStat(
            Plan p, int[] bins, int[] counts, double[] ys, double sAll, double qAll, int total,
            double[] S, double[] Q, out int bestBin)
        {
            // ys.Length is n, so bins must be aligned with ys position by position.
            TradeSums(bins, ys, ys.Length, p.E, S, Q);
            return Best(counts, S, Q, p.E, total, sAll, qAll, out bestBin);
        }

        private static double DayStat(
            Plan p, double[] dayValues, double sAll, double qAll, int D, double[] S, double[] Q, out int bestBin)
        {
            int E = p.E;
            for (int k = 0; k < E; k++)
            {
                S[k] = 0;
                Q[k] = 0;
            }

            int[] bin = p.DayBin;
            for (int day = 0; day < D; day++)
            {
                int b = bin[day];
                if (b < 0)
                    continue;
                double v = dayValues[day];
                S[b] += v;
                Q[b] += v * v;
            }

            // The size of a group is a DAY COUNT here.
            return Best(p.UnitsOf, S, Q, E, D, sAll, qAll, out bestBin);
        }

        // Welch's t-statistic for a group of nIn units with the collected sum and sum of squares,
        // against the rest of the total as the other sample. 0 where it is undefined.
        private static double TAt(int nIn, double s, double q, int total, double sAll, double qAll)
        {
            int nOut = total - nIn;
            if (nIn < 2 || nOut < 2)
                return 0;
            double sIn = s / nIn;
            double sOut = (sAll - s) / nOut;
            // The Max with 0 keeps a variance that rounding pushes slightly below zero from giving
            // the square root a negative number.
            double vIn = Math.Max(0.0, (q - s * s / nIn) / (nIn - 1));
            double vOut = Math.Max(0.0, (qAll - q - (sAll - s) * (sAll - s) / nOut) / (nOut - 1));
            double denom = Math.Sqrt(vIn / nIn + vOut / nOut);
            // A group and a rest with no spread at all give 0 instead of an infinite t.
            return denom > 1e-12 ? (sIn - sOut) / denom : 0;
        }

        // The group with the largest |t|, a near tie going to the larger t.
        private static double Best(int[] counts, double[] S, double[] Q, int E, int total, double sAll, double qAll, out int bestBin)
        {
            double best = 0;
            bestBin = 0;
            for (int k = 0; k < E; k++)
            {
                double t = TAt(counts[k], S[k], Q[k], total, sAll, qAll);
                double a = Math.Abs(t);
                // A new group wins only when its |t| is larger by a relative margin of 1e-9.
                // Within that margin, the positive t is kept over the negative one, so near ties
                // resolve the same way every time.
                if (a > Math.Abs(best) * 1.000000001 + 1e-12 || (Math.Abs(a - Math.Abs(best)) <= 1e-9 * Math.Max(1.0, Math.Abs(best)) && t > best))
                {
                    best = t;
                    bestBin = k;
                }
            }

            return best;
        }

        // ================================================================================================
        //  THE RESULT AROUND A CONDITION, BOTH WAYS.
        // ================================================================================================

        private static OmScanFinding Describe(
            Plan p, IReadOnlyList<OmTrade> trades, double[] outcome, double[] dollars, int[] dayId, int[] symId,
            bool[] secondHalf, int n, int D, double lo, double hi, double priceTenth)
        {
            int bin = p.ObservedBin;
            var inside = new List<int>();
            var outside = new List<int>();
            for (int i = 0; i < n; i++)
                (p.BinOfTrade[i] == bin ? inside : outside).Add(i);

            var f = new OmScanFinding
            {
                Column = p.Column,
                Family = p.DayLevel ? OmScanFamily.DayLevel : OmScanFamily.WithinDay,
                Fidelity = OmFilterFidelity.Of(p.Column.InternalCode, p.Column.Description),
                GroupMin = p.GroupMin[bin],
                GroupMax = p.GroupMax[bin],
                PrevMax = p.PrevMax[bin],
                NextMin = p.NextMin[bin],
                LowestObserved = p.Lowest[bin],
                HighestObserved = p.Highest[bin],
                GroupNumber = p.GroupIndex[bin] + 1,
                GroupCount = p.GroupCount,
                Trades = inside.Count,
                Days = p.BinDays[bin],
                Symbols = p.BinSymbols[bin],
                KeptShare = (double)inside.Count / n
            };
            f.RangeText = Value(f.GroupMin) + " to " + Value(f.GroupMax);

            double[] yi = inside.Select(i => outcome[i]).ToArray();
            double[] yo = outside.Select(i => outcome[i]).ToArray();
            f.AvgIn = yi.Length > 0 ? yi.Average() : 0;
            f.AvgOut = yo.Length > 0 ? yo.Average() : 0;
            f.TotalIn = inside.Sum(i => dollars[i]);
            f.TotalOut = outside.Sum(i => dollars[i]);
            // The profit factors and averages use the raw outcome, not the capped one.
            f.PfIn = ProfitFactor(yi);
            f.PfOut = ProfitFactor(yo);

            // ---- the same reading with the best trade of the group taken out ----------------
            if (yi.Length > 1)
            {
                int best = 0;
                for (int k = 1; k < yi.Length; k++)
                    if (yi[k] > yi[best])
                        best = k;
                // Only one best trade is removed, the first one when several are tied.
                f.PfInWithoutBest = ProfitFactor(yi.Where((v, k) => k != best).ToArray());
            }

            // ---- the same reading with the outcome cut at its own capping levels ------------
            f.PfInCapped = ProfitFactor(inside.Select(i => Math.Max(lo, Math.Min(hi, outcome[i]))).ToArray());

            // ---- concentration: the most profitable day's share of the profitable days ------
            var dayResult = inside.GroupBy(i => dayId[i]).Select(g => g.Sum(i => outcome[i])).ToList();
            double dayPlus = dayResult.Where(v => v > 0).Sum();
            // The share is the best day's total over the sum of the positive day totals. It is 1
            // when only one day gained, and NaN when no day gained.
            f.TopDayShare = dayPlus > 0 ? dayResult.Max() / dayPlus : double.NaN;

            // ---- the same reading in each half of the days ------------------------------------
            foreach (int half in new[] { 0, 1 })
            {
                double[] part = inside.Where(i => secondHalf[i] == (half == 1)).Select(i => outcome[i]).ToArray();
                if (half == 0)
                {
                    f.TradesFirstHalf = part.Length;
                    // Fewer than five trades in a half give NaN instead of a profit factor.
                    f.PfFirstHalf = part.Length >= 5 ? ProfitFactor(part) : double.NaN;
                }
                else
                {
                    f.TradesSecondHalf = part.Length;
                    f.PfSecondHalf = part.Length >= 5 ? ProfitFactor(part) : double.NaN;
                }
            }

            // ---- the prices of the group, and the same reading without the cheapest trades ---
            // The floor is the tenth percentile of the file's prices, not a fixed price.
            if (inside.Count > 0)
            {
                double[] sortedIn = inside.Select(i => trades[i].EntryPrice).OrderBy(v => v).ToArray();
                // With an even count this takes the upper of the two middle prices.
                f.MedianPrice = sortedIn[sortedIn.Length / 2];
                f.ShareUnder1 = (double)sortedIn.Count(v => v < 1) / sortedIn.Length;
                f.ShareUnder2 = (double)sortedIn.Count(v => v < 2) / sortedIn.Length;
            }

            f.PriceTenth = priceTenth;
            var bigIn = new List<double>();
            var bigOut = new List<double>();
            foreach (int i in inside)
                if (trades[i].EntryPrice >= priceTenth)
                    bigIn.Add(outcome[i]);
            foreach (int i in outside)
                if (trades[i].EntryPrice >= priceTenth)
                    bigOut.Add(outcome[i]);
            f.TradesInDropped = bigIn.Count;
            f.TradesOutDropped = bigOut.Count;
            f.PfInDropped = bigIn.Count > 0 ? ProfitFactor(bigIn.ToArray()) : double.NaN;
            f.PfOutDropped = bigOut.Count > 0 ? ProfitFactor(bigOut.ToArray()) : double.NaN;
            f.AvgInDropped = bigIn.Count > 0 ? bigIn.Average() : 0;
            f.AvgOutDropped = bigOut.Count > 0 ? bigOut.Average() : 0;

            // ---- which trades of the file are in the group ------------------------------------
            f.Members = new ulong[(n + 63) / 64];
            foreach (int i in inside)
                f.Members[i >> 6] |= 1UL << (i & 63);
            return f;
        }

        // ================================================================================================
        //  RANKING.
        // ================================================================================================

        private static void Rank(List<OmScanFinding> findings, OmScanSettings settings)
        {
            // ---- the order ---------------------------------------------------------------------
            // 1. the chance, least likely first.
            // 2. ties broken by the bigger spread, which tells the strongest of otherwise
            //    identical conditions apart.
            var sorted = findings.OrderBy(f => f.Chance).ThenByDescending(f => Math.Abs(f.AvgIn - f.AvgOut)).ToList();
            findings.Clear();
            findings.AddRange(sorted);

            // ---- "same trades" links ------------------------------------------------------------
            // A finding whose trades overlap enough with an earlier finding that is not itself a
            // link is marked as the same trades as that one.
            for (int i = 0; i < findings.Count; i++)
                for (int j = 0; j < i; j++)
                    if (findings[j].SameAs < 0 && Overlap(findings[i].Members, findings[j].Members) >= settings.SameTradesOverlap)
                    {
                        findings[i].SameAs = j;
                        break;
                    }
        }

        // The share of the trades that are in both, i.e. |A and B| over |A or B| - Jaccard.
        private static double Overlap(ulong[] a, ulong[] b)
        {
            long both = 0, either = 0;
            for (int i = 0; i < a.Length; i++)
            {
                both += PopCount(a[i] & b[i]);
                either += PopCount(a[i] | b[i]);
            }

            // Two empty sets give an overlap of 0.
            return either == 0 ? 0 : (double)both / either;
        }

        private static int PopCount(ulong v)
        {
            // This counts the set bits by adding them in pairs, then in nibbles, then in bytes;
            // the multiplication gathers the byte sums into the top byte.
            v -= (v >> 1) & 0x5555555555555555UL;
            v = (v & 0x3333333333333333UL) + ((v >> 2) & 0x3333333333333333UL);
            v = ((v + (v >> 4)) & 0x0f0f0f0f0f0f0f0fUL) * 0x0101010101010101UL;
            return (int)(v >> 56);
        }

        // ================================================================================================
        //  WHAT THE FILTERS FILE SHOWS - the same cut, read back.
        // ================================================================================================

        public static OmReplication Replicate(
            IReadOnlyList<OmTrade> trades, double[] outcome, IReadOnlyList<OmAddedColumn> columns,
            OmScanFinding finding, OmScanSettings settings = null)
        {
            if (settings == null)
                settings = new OmScanSettings();
            OmReplication result = new OmReplication();
            int n = trades == null ? 0 : trades.Count;
            result.Trades = n;

            OmAddedColumn column = columns == null ? null : columns.FirstOrDefault(
                c => string.Equals(c.InternalCode, finding.Column.InternalCode, StringComparison.OrdinalIgnoreCase));
            if (column == null)
            {
                result.Message = "That file has no column [" + finding.Column.InternalCode + "]: it was made without this filter.";
                return result;
            }

            result.ColumnFound = true;
            // This file needs only 30 trades, fewer than the 60 the scan needs.
            if (n < 30)
            {
                result.Message = "That file has only " + n + " trades.";
                return result;
            }

            // ---- the day-remainder residuals, in the way the scan makes them ----------------
            DateTime[] day = trades.Select(t => t.EntryDay).ToArray();
            var dayIndex = new Dictionary<DateTime, int>();
            int[] dayId = new int[n];
            // Day numbers here follow first appearance, not the calendar; they are only used to
            // group trades by day.
            for (int i = 0; i < n; i++)
            {
                int at;
                if (!dayIndex.TryGetValue(day[i], out at))
                {
                    at = dayIndex.Count;
                    dayIndex[day[i]] = at;
                }

                dayId[i] = at;
            }

            result.Days = dayIndex.Count;
            double[] sorted = outcome.OrderBy(v => v).ToArray();
            // The caps are taken from this file's own outcomes, as the scan did for its file.
            double lo = Percentile(sorted, settings.WinsorLow);
            double hi = Percentile(sorted, settings.WinsorHigh);
            double[] y = outcome.Select(v => Math.Max(lo, Math.Min(hi, v))).ToArray();
            double[] dayMean = new double[dayIndex.Count];
            int[] dayTrades = new int[dayIndex.Count];
            for (int i = 0; i < n; i++)
            {
                dayMean[dayId[i]] += y[i];
                dayTrades[dayId[i]]++;
            }

            for (int i = 0; i < dayMean.Length; i++)
                dayMean[i] /= Math.Max(1, dayTrades[i]);

            var inside = new List<double>();
            var outside = new List<double>();
            var pfInList = new List<double>();
            var pfOutList = new List<double>();
            for (int i = 0; i < n; i++)
            {
                // Trades on one-trade days are skipped, as in the scan's trade test.
                if (dayTrades[dayId[i]] < 2)
                    continue;
                double? raw = trades[i].Record.GetFilterValueAsDouble(column.Header);
                // Here inRange means the value is present and finite; the two checks below narrow
                // it to the band.
                bool inRange = raw.HasValue && !double.IsNaN(raw.Value) && !double.IsInfinity(raw.Value);
                // A group at the lowest or the highest end of the column is open on that side,
                // so a trade beyond the scan's range there is still in the group.
                if (inRange && !finding.LowestObserved && raw.Value < finding.GroupMin)
                    inRange = false;
                if (inRange && !finding.HighestObserved && raw.Value > finding.GroupMax)
                    inRange = false;
                double residual = y[i] - dayMean[dayId[i]];
                if (inRange)
                {
                    inside.Add(residual);
                    pfInList.Add(outcome[i]);
                }
                else
                {
                    outside.Add(residual);
                    pfOutList.Add(outcome[i]);
                }
            }

            result.TradesIn = inside.Count;
            result.TradesOut = outside.Count;
            // Welch's t needs two trades on each side.
            if (inside.Count < 2 || outside.Count < 2)
            {
                result.Message = inside.Count < 2 ? "No trade of that file has a value in that range." : "Every trade of that file is in that range.";
                return result;
            }

            result.PfIn = ProfitFactor(pfInList.ToArray());
            result.PfOut = ProfitFactor(pfOutList.ToArray());
            result.AvgIn = pfInList.Average();
            result.AvgOut = pfOutList.Average();
            // The t is computed on capped day residuals, the trade test's measure, even when the
            // finding was a day-level one.
            result.T = Welch(inside, outside);

            // ---- the verdict: the same number, compared on the same side --------------------
            bool sameSign = result.T != 0 && Math.Sign(result.T) == Math.Sign(finding.T);
            // The uncapped profit factor and the average the result is measured on must point
            // the same way, or the capped number is hiding a few huge moves.
            bool othersPoint = !double.IsNaN(result.PfIn) && !double.IsNaN(result.PfOut)
                && (result.PfIn < result.PfOut) == (finding.PfIn < finding.PfOut) && result.PfIn != result.PfOut;
            // Math.Sign makes two equal averages agree only with two equal averages.
            bool avgPoint = Math.Sign(result.AvgIn - result.AvgOut) == Math.Sign(finding.AvgIn - finding.AvgOut);
            result.SameDirection = sameSign && othersPoint && avgPoint;
            // Right sign but one of the others the other way is the case worth saying, since a
            // few huge moves are deciding the capped result: it is called out in the sentence
            // rather than discarded.
            result.Conflicting = sameSign && !(othersPoint && avgPoint);
            // A result holds when every reading points the same way, |t| is at least 2, and at
            // least 30 trades are inside.
            result.Holds = result.SameDirection && Math.Abs(result.T) >= 2.0 && result.TradesIn >= 30;
            if (result.Conflicting)
                result.Message = "The capped result points the same way but the uncapped profit factor or average does not: a few huge moves decide it there.";
            return result;
        }

        private static double Welch(List<double> a, List<double> b)
        {
            double ma = a.Average(), mb = b.Average();
            double varA = 0, varB = 0;
            foreach (double v in a)
                varA += (v - ma) * (v - ma);
            foreach (double v in b)
                varB += (v - mb) * (v - mb);
            // Both samples have at least two values here, so neither divisor can be 0.
            double denom = Math.Sqrt(varA / (a.Count - 1) / a.Count + varB / (b.Count - 1) / b.Count);
            return denom > 1e-12 ? (ma - mb) / denom : 0;
        }

        // A number written short. A FIXED two decimals turn a range on a small unit into a run
        // of equal values ("0.00 to 0.00"); the count of decimals grows as the value gets small
        // instead.
        public static string Value(double v)
        {
            if (v == 0)
                return "0";
            double a = Math.Abs(v);
            // Smaller values get more decimals, up to 6. For 0.00123, -log10 is about 2.91, so 3 +
            // 3 = 6 decimals and the text is "0.00123"; 0.05 gets 5.
            int digits = a >= 1000 ? 0 : a >= 100 ? 1 : a >= 10 ? 2 : a >= 1 ? 3 : (int)Math.Min(6, Math.Ceiling(-Math.Log10(a)) + 3);
            // The current culture sets the separators, so the same value reads differently on
            // different machines.
            return Math.Round(v, digits).ToString("#,0." + new string('#', digits), System.Globalization.CultureInfo.CurrentCulture);
        }

        // The gains over the losses; infinity where there are gains and no losses, NaN where
        // there are neither.
        public static double ProfitFactor(double[] results)
        {
            double win = 0, lose = 0;
            foreach (double v in results)
            {
                if (v > 0)
                    win += v;
                else if (v < 0)
                    lose -= v;
            }

            return lose > 0 ? win / lose : (win > 0 ? double.PositiveInfinity : double.NaN);
        }

        // The value below which the given share of a sorted array falls (0 to 1).
        private static double Percentile(double[] sorted, double share)
        {
            if (sorted.Length == 0)
                return 0;
            // Floor index with no interpolation: the 95th percentile of 300 values is index
            // floor(0.95*299) = 284.
            int k = (int)Math.Floor(share * (sorted.Length - 1));
            return sorted[Math.Max(0, Math.Min(sorted.Length - 1, k))];
        }

        private static double Percentile(double[] unsorted, double share, bool any)
        {
            if (!any)
                return double.NaN;
            // The copy leaves the bar array in shuffle order.
            double[] v = (double[])unsorted.Clone();
            Array.Sort(v);
            return Percentile(v, share);
        }

        // Spearman's correlation: the Pearson correlation of the RANKS. 1 is the same order,
        // -1 the other way round, 0 no order at all. With fewer than three pairs, or arrays of
        // different lengths, it is NaN; with a constant side it is 0.
        public static double Spearman(double[] a, double[] b)
        {
            int n = a.Length;
            if (n < 3 || b.Length != n)
                return double.NaN;
            double[] ra = Ranks(a), rb = Ranks(b);
            double meanA = ra.Average(), meanB = rb.Average();
            double sumAB = 0, sumAA = 0, sumBB = 0;
            for (int i = 0; i < n; i++)
            {
                double da = ra[i] - meanA, db = rb[i] - meanB;
                sumAB += da * db;
                sumAA += da * da;
                sumBB += db * db;
            }
            return sumAA > 0 && sumBB > 0 ? sumAB / Math.Sqrt(sumAA * sumBB) : 0;
        }

        // Values replaced by their ranks, ties given the average of the places they cover.
        private static double[] Ranks(double[] v)
        {
            int n = v.Length;
            int[] order = Enumerable.Range(0, n).OrderBy(i => v[i]).ToArray();
            double[] rank = new double[n];
            int start = 0;
            while (start < n)
            {
                int end = start;
                while (end + 1 < n && v[order[end + 1]] == v[order[start]])
                    end++;
                // Ranks start at 1. Three values tied at places 2, 3 and 4 (positions 1 to 3) all
                // get rank 3.
                double mid = (start + end) / 2.0 + 1.0;
                for (int k = start; k <= end; k++)
                    rank[order[k]] = mid;
                start = end + 1;
            }
            return rank;
        }

        // The seed is worked out from the data and the settings, so the same file gives the
        // same answer wherever it is loaded.
        private static int SeedOf(int n, int days, double[] outcome, IReadOnlyList<OmTrade> trades, int filters)
        {
            unchecked
            {
                // These are the 64-bit FNV-1a prime and offset basis; unchecked lets the
                // multiplications wrap.
                const long FnvPrime = 1099511628211L;
                long h = 1469598103934665603L;
                Action<long> mix = v => {
                    h = (h ^ v) * FnvPrime;
                };
                mix(n);
                mix(days);
                mix(filters);
                // n is at least 60 whenever this runs, so the first and last trades exist.
                mix(trades[0].EntryTime.Ticks);
                mix(trades[n - 1].EntryTime.Ticks);
                // About 97 evenly spaced outcomes, rounded to hundredths, go into the seed, so a
                // change well below 0.01 leaves it the same.
                for (int i = 0; i < n; i += Math.Max(1, n / 97))
                    mix((long)Math.Round(outcome[i] * 100));
                // Folding the high half into the low keeps bits of the whole hash in the 32-bit
                // seed.
                return (int)(h ^ (h >> 32));
            }
        }
    }
}
