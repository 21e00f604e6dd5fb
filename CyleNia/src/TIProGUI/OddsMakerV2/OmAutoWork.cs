using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Tries to make a strategy's setup better on its own, one test run at a time.
    ///
    /// The caller asks Next() for the candidate to run, runs it, and gives its
    /// trades back with Report().  A candidate is kept as the best only when it
    /// beats the best so far (see Better), and the list of what to try next is
    /// then worked out again from the setup that came out best.
    /// </summary>
    public sealed class OmAutoWork
    {
        /// <summary>How many test runs are made unless the caller asks for another number.</summary>
        public const int DefaultMaxRuns = 30;

        /// <summary>How many single filter cuts are asked for each time the list is worked out.</summary>
        public const int CutsPerRound = 5;

        // Inputs, kept aside so a candidate's trades can be read the same way.
        private readonly OmSizing _sizing;
        private readonly DateTime _marketOpen;
        private readonly int _sessionMinutes;
        private readonly OmCoachThresholds _thresholds;

        // The candidate being tested.  Fed in with Next(), given back with Report().
        private OmAutoCandidate _running;

        /// <param name="start">The setup being tested.</param>
        /// <param name="sizing">The sizing every run's trades are read with.</param>
        /// <param name="marketOpen">When the market opens, for reading the trading days.</param>
        public OmAutoWork(OmSetup start, IReadOnlyList<OmTrade> trades, object startTag,
                          OmSizing sizing, DateTime marketOpen,
                          int sessionMinutes = OmSetup.RegularSessionMinutes,
                          int maxRuns = DefaultMaxRuns, OmCoachThresholds thresholds = null,
                          IReadOnlyList<OmAddedColumn> columns = null,
                          IEnumerable<OmStrategyFilter> strategyFilters = null,
                          int targetTrades = 0,
                          ISet<string> turnedDown = null,
                          ISet<string> filtersChanged = null,
                          IDictionary<string, OmAutoStep> ladder = null)
        {
            // One target for the whole run, and the changes turned down, which stay
            // turned down (see _turnedDown).
            TargetTrades = Math.Max(0, targetTrades);
            Ladder = ladder ?? new Dictionary<string, OmAutoStep>();
            _turnedDown = turnedDown ?? new HashSet<string>();
            // Which strategy filters an earlier step has changed.  Once a filter has
            // been changed it settles there, and a later step does not move it on again.
            _filtersChanged = filtersChanged ?? new HashSet<string>();
            // Columns of filters that are left out are not cut on.
            _columns = (columns ?? new List<OmAddedColumn>()).Where(c => c != null && !OmCsv.IsLeftOut(c.InternalCode)).ToList();
            var filters = (strategyFilters ?? Enumerable.Empty<OmStrategyFilter>()).Where(f => f != null).ToList();
            // A filter that is left out is not tried, but a value set in it still
            // counts as the user's own below.
            _strategyFilters = filters.Where(f => !OmCsv.IsLeftOut(f.Code)).ToList();
            // A filter the user has set a value in. The coach will not send its own candidates at those.
            _ownSides = new HashSet<string>(KeepStrategyFilters
                                                ? filters.SelectMany(f => OwnSides(f))
                                                : Enumerable.Empty<string>());
            // The sizing is cloned, so changes the caller makes later do not move the money every
            // run is read with.
            _sizing = sizing.Clone();
            _marketOpen = marketOpen;
            _sessionMinutes = sessionMinutes;
            _thresholds = thresholds ?? new OmCoachThresholds();
            MaxRuns = maxRuns;

            BestSetup = start.Clone();
            BestTrades = trades.ToList();
            BestTag = startTag;
            BestCoach = OmCoach.Analyze(BestTrades, _sizing, BestSetup, _marketOpen, _sessionMinutes, _thresholds);
            BestCap = Cap(BestTrades, BestSetup);
            StartNet = BestCoach.Net;
            StartPf = BestCoach.Pf;
            StartWord = BestCoach.Word;
            StartTrades = BestCoach.Trades;
            // The setup as it was tested. Its hold already has an answer, so it is
            // not run again to find out.
            Ladder[HoldLabel(BestSetup)] = new OmAutoStep
            {
                Title = "as tested",
                NetBefore = StartNet, NetAfter = StartNet, PfBefore = StartPf, PfAfter = StartPf,
                TradesAfter = BestCoach.Trades, Kept = true, Why = "the hold tested",
            };
            // The starting point is marked as tried, so a candidate that comes back to it is
            // dropped rather than run again.
            _tried.Add(Key(BestSetup, BestRanges, BestRemovals));

            Refill();
        }

        // ------------------------------------------------------------------
        //  The outcome
        // ------------------------------------------------------------------

        /// <summary>
        /// True when the best setup was tested with the strategy's filters changed:
        /// a range set on a filter, or a filter taken off.
        /// </summary>
        public bool ChangedFilters
        {
            get { return BestRanges.Count > 0 || BestRemovals.Count > 0; }
        }

        /// <summary>The filter changes the run kept, for the end-of-run summary.</summary>
        public List<string> FilterChangeWords
        {
            get
            {
                var words = BestRanges.Select(r =>
                {
                    var f = _strategyFilters.FirstOrDefault(x => x.Code == r.Code);
                    string now = (r.Min.HasValue ? "Min " : "Max ")
                               + r.Description + " " + OmOptimize.Format(r.Min ?? r.Max.Value);
                    double? was = f == null ? (double?)null : (r.Min.HasValue ? f.Min : f.Max);
                    return was.HasValue ? now + " (was " + OmOptimize.Format(was.Value) + ")" : now;
                }).ToList();
                words.AddRange(BestRemovals.Select(x => "removed " + x.Words));
                return words;
            }
        }

        /// <summary>How many of the filter columns are in play.</summary>
        public int FilterColumns { get { return _columns.Count; } }

        // ------------------------------------------------------------------
        //  Progress
        // ------------------------------------------------------------------

        public int MaxRuns { get; private set; }

        /// <summary>How many test runs have been made so far.</summary>
        public int Runs { get; private set; }

        /// <summary>
        /// The best setup found so far.  Until a candidate beats the start it is
        /// the setup the user started from.
        /// </summary>
        public OmSetup BestSetup { get; private set; }
        public List<OmTrade> BestTrades { get; private set; }
        public object BestTag { get; private set; }
        public OmCoachResult BestCoach { get; private set; }

        /// <summary>How the strategy read before the tester ran at all, for the end-of-run summary.</summary>
        public double StartNet { get; private set; }
        public double StartPf { get; private set; }
        public string StartWord { get; private set; }
        public int StartTrades { get; private set; }

        /// <summary>The run being made now, if there is one.</summary>
        public OmAutoCandidate Running { get { return _running; } }

        /// <summary>Nothing else is left to try.</summary>
        public bool Done { get { return _running == null && NextCandidate(false) == null; } }

        /// <summary>How many more runs the run is allowed to make.</summary>
        public int RunsLeft
        {
            // A candidate that would repeat a change turned down before, or touch a
            // filter that has already been changed, is not a run still to be made.
            get
            {
                // Candidates already tried are not removed by this count, so it can be higher than
                // the runs actually left.
                return Math.Max(0, Math.Min(MaxRuns - Runs, _queue.Count(c =>
                    (c.ChangeId.Length == 0 || !_turnedDown.Contains(c.ChangeId))
                    && !c.FilterSides.Any(_filtersChanged.Contains))));
            }
        }

        /// <summary>Why the run stopped at Done.  "" until it has.</summary>
        public string EndReason
        {
            get
            {
                if (!Done)
                    return "";
                if (Runs >= MaxRuns)
                    return "Stopped after " + MaxRuns + " test runs.";
                // Out of things to try is nothing to show off about when the best
                // setup still makes too many trades in a day.
                if (OverTarget && BestCap.MostlyCapped)
                    return "It still hits CyleNia' cap of " + 100
                         + " trades a day on " + BestCap.CappedDays.ToString("N0", CultureInfo.CurrentCulture)
                         + " of " + BestCap.Days.ToString("N0", CultureInfo.CurrentCulture)
                         + " days, so it really takes more trades than it shows."
                         + " Narrow the strategy first.";
                return "Nothing else to try made it better.";
            }
        }

        // ------------------------------------------------------------------
        //  Step
        // ------------------------------------------------------------------

        /// <summary>
        /// The next filter or hold to try.
        /// Repeats the candidate in hand until Report() gives back a result.
        /// </summary>
        public OmAutoCandidate Next()
        {
            if (_running != null)
                return _running;

            // The candidate is taken off the queue and its key added to _tried, so it is never
            // handed out twice even if Report never comes.
            _running = NextCandidate(true);
            return _running;
        }

        /// <summary>The run being made has finished with this result.</summary>
        public void Report(IReadOnlyList<OmTrade> trades, object tag)
        {
            // A Report with no run in hand is ignored, and Runs is not counted.
            if (_running == null)
                return;
            var candidate = _running;
            _running = null;
            Runs++;

            var tried = (trades ?? new List<OmTrade>()).ToList();
            var coach = OmCoach.Analyze(tried, _sizing, candidate.Setup, _marketOpen, _sessionMinutes, _thresholds);
            var cap = Cap(tried, candidate.Setup);
            var step = new OmAutoStep
            {
                Title = candidate.Title,
                NetBefore = BestCoach.Net, PfBefore = BestCoach.Pf,
                NetAfter = coach.Net, PfAfter = coach.Pf, TradesAfter = coach.Trades,
            };
            step.Kept = Better(tried, coach, cap, out string why);
            // A change turned down is remembered, and the same change is not tried
            // again on whatever the run settles on next.  See _turnedDown for why.
            if (!step.Kept && candidate.ChangeId.Length > 0)
                _turnedDown.Add(candidate.ChangeId);
            // A strategy filter a run changed settles there.  See _filtersChanged.
            if (step.Kept)
                foreach (var side in candidate.FilterSides)
                    _filtersChanged.Add(side);
            // A hold's result is kept under its label, whether it was kept or not.
            if (candidate.HoldLabel.Length > 0)
                Ladder[candidate.HoldLabel] = step;
            step.Why = why;
            Steps.Add(step);
            if (step.Kept)
            {
                BestRanges = candidate.Ranges.ToList();
                BestRemovals = candidate.Removals.ToList();
                BestSetup = candidate.Setup.Clone();
                BestTrades = tried;
                BestTag = tag;
                BestCoach = coach;
                BestCap = cap;
                // The list is rebuilt only on a kept change. After a run that was turned down, the
                // rest of the old queue carries on.
                Refill();
            }
        }

        /// <summary>Work has gone quiet; finish with what there is, as if the run were over.</summary>
        public void Abandon()
        {
            _running = null;
            _queue.Clear();
            // MaxRuns is set to Runs, so NextCandidate returns null and Done and EndReason read as
            // stopped after the runs made.
            MaxRuns = Runs;
        }

        /// <summary>The next point worth trying, taking it off the list only when asked to.</summary>
        private OmAutoCandidate NextCandidate(bool take)
        {
            if (Runs >= MaxRuns)
                return null;
            while (_queue.Count > 0)
            {
                var c = _queue[0];
                // A change already turned down is not worth making again on top of a
                // setup that has moved on, and a filter that has already been changed
                // is passed over for the same reason.
                if ((c.ChangeId.Length > 0 && _turnedDown.Contains(c.ChangeId))
                    || c.FilterSides.Any(_filtersChanged.Contains))
                {
                    _queue.RemoveAt(0);
                    continue;
                }
                string key = Key(c.Setup, c.Ranges, c.Removals);
                if (_tried.Contains(key))
                {
                    _queue.RemoveAt(0);
                    continue;
                }
                if (take)
                {
                    _queue.RemoveAt(0);
                    _tried.Add(key);
                }
                return c;
            }
            return null;
        }

        // ------------------------------------------------------------------
        //  What comes next, and when it is good enough
        // ------------------------------------------------------------------

        /// <summary>
        /// How many trades to aim for, if there is somewhere to get to.
        /// 0 means there is not.
        /// </summary>
        public int TargetTrades { get; private set; }

        /// <summary>The fewest trades a candidate may make and still be kept.</summary>
        private int Floor { get { return Math.Max(_thresholds.MinTrades, TargetTrades / 2); } }

        /// <summary>The strategy is still making more than the band allows.</summary>
        public bool OverTarget { get { return TargetTrades > 0 && BestCount > TargetTrades * TargetBand; } }

        /// <summary>How close the best setup's days are to CyleNia' cap.</summary>
        public OmDayCap BestCap { get; private set; }

        /// <summary>
        /// How many trades the best setup makes.
        /// Where its days are capped this is the estimate of what it would have
        /// made, not what it shows.
        /// </summary>
        private double BestCount
        {
            get
            {
                // A capped day hides trades the setup would have taken, so the estimate stands in
                // for the count. Without it, a capped strategy could look as if it were under the
                // target.
                return BestCap.Capped ? BestCap.Estimated : (double)BestCoach.Trades;
            }
        }

        /// <summary>How many trades a setup made a day, its days measured against the cap.</summary>
        private OmDayCap Cap(IEnumerable<OmTrade> trades, OmSetup setup)
        {
            return OmDayCap.Read(trades, _marketOpen, setup, _sessionMinutes);
        }

        /// <summary>Is the candidate better than the best so far?  out why, either way.</summary>
        private bool Better(List<OmTrade> trades, OmCoachResult coach, OmDayCap cap, out string why)
        {
            // Floor comes first, so nothing with too few trades gets through, over the target or
            // not.
            if (coach.Trades < Floor)
            {
                why = "too few trades (" + coach.Trades + ")";
                return false;
            }
            // While under the target, a candidate may not go over it.
            bool overTarget = OverTarget;
            bool moreCost;
            // Example: with a target of 100 and a band of 1.2, a candidate making 121 trades is
            // turned down while the best is still at or under 120.
            if (TargetTrades > 0 && !overTarget && coach.Trades > TargetTrades * TargetBand)
            {
                why = "more trades than the " + TargetTrades + "-trade target";
                return false;
            }
            moreCost = false;
            if (overTarget)
            {
                // already more than the target.  A candidate has to make fewer trades,
                // or, where both setups hit the cap, come out at least a tenth lower
                // on the estimate of what the days would have made.
                bool same = coach.Trades >= BestCoach.Trades;
                // Example: the best shows 500 trades with an estimate of 800 from capped days. A
                // candidate that also shows 500 or more passes this step only if both are capped
                // and its own estimate is 720 or less.
                moreCost = same
                         && BestCap.Capped && cap.Capped
                         && cap.Estimated <= BestCount * 0.9;
                if (same && !moreCost)
                {
                    why = !BestCap.Capped || !cap.Capped
                        ? "not closer to " + TargetTrades + " trades"
                        : "still at CyleNia' cap of " + 100
                          + " trades a day on " + cap.CappedDays.ToString("N0", CultureInfo.CurrentCulture)
                          + " days, and they did not fill up later";
                    return false;
                }
                // Fewer trades must not cost profit factor.
                if (coach.Pf < BestCoach.Pf - 1e-9)
                {
                    why = "fewer trades, but a lower profit factor";
                    return false;
                }
                // profit factor is a ratio, so it cannot say whether the trades left
                // are worth as much each
                if (coach.Net / coach.Trades < BestCoach.Net / Math.Max(1, BestCoach.Trades) - 1e-6)
                {
                    why = "fewer trades, but less a trade";
                    return false;
                }
            }
            else if (coach.Net <= BestCoach.Net)
            {
                why = "not better";
                return false;
            }

            double roundTrip = _sizing.RoundTripCommission;
            double slippage = _sizing.SlippagePerShare;

            // Both sides' shares are set from the same sizing, so both are read
            // with the same money.
            foreach (var t in trades) t.Shares = _sizing.SharesFor(t.EntryPrice);
            foreach (var t in BestTrades) t.Shares = _sizing.SharesFor(t.EntryPrice);

            // Both setups are checked on the same days, and the last share of them
            // is held back to check on.
            var days = trades.Select(t => t.EntryDay)
                             .Concat(BestTrades.Select(t => t.EntryDay))
                             .Distinct().OrderBy(d => d).ToList();
            // Example: with 40 distinct days and a HoldoutShare of 0.25, 10 days are held back.
            // The last 10 days in date order are those from days[30] on. The value is rounded up,
            // so any share above zero holds back at least one day once there are days at all.
            int holdoutCount = (int)Math.Ceiling(days.Count * _thresholds.HoldoutShare);
            if (holdoutCount < _thresholds.MinDaysPerPart || days.Count - holdoutCount < _thresholds.MinDaysPerPart)
            {
                // Too few days to hold any back.  The spread over the days still has
                // to hold, so one lucky day cannot pass itself off as the change.
                if (!SpreadHolds(trades, overTarget, roundTrip, slippage, out why))
                    return false;
                why = "better (too few days to check the last ones)";
                return true;
            }

            // Both lists of trades are cut at the same first held day, so the candidate and the
            // best are compared over the same stretch of calendar. This holds even where one of
            // them has no trades on that day.
            var firstHeldDay = days[days.Count - holdoutCount];
            var tail = trades.Where(t => t.EntryDay >= firstHeldDay).ToList();
            var bestTail = BestTrades.Where(t => t.EntryDay >= firstHeldDay).ToList();
            double tailNet = tail.Sum(t => t.Net(roundTrip, slippage));
            double bestTailNet = bestTail.Sum(t => t.Net(roundTrip, slippage));

            if (overTarget)
            {
                // the cost is in trades, so the last days are compared per trade
                double tailPer = tail.Count == 0 ? 0 : tailNet / tail.Count;
                double bestTailPer = bestTail.Count == 0 ? 0 : bestTailNet / bestTail.Count;
                if (tailPer < bestTailPer - 1e-6)
                {
                    why = "fewer trades, but less a trade on the last " + holdoutCount + " days";
                    return false;
                }
                // fewer trades has to be as good a trade in every part of the data, not
                // just the days held back
                if (!SpreadHolds(trades, true, roundTrip, slippage, out why))
                    return false;
                why = (!moreCost ? coach.Trades.ToString("N0", CultureInfo.CurrentCulture) + " trades"
                                 : "the days at the cap of " + 100
                                   + " trades a day filled up later, so fewer trades in all")
                    + " (target " + TargetTrades + "), as good a trade, on the last " + holdoutCount + " days too";
                return true;
            }

            // This is a plain net comparison on the held-back days. An equal tail passes, while
            // the overall figure above had to be strictly higher.
            if (tailNet < bestTailNet)
            {
                why = "better overall, but worse on the last " + holdoutCount + " days";
                return false;
            }
            if (!SpreadHolds(trades, false, roundTrip, slippage, out why))
                return false;
            why = "better, and on the last " + holdoutCount + " days too";
            return true;
        }

        /// <summary>
        /// A change has to hold up across the days, not just in the overall figure.
        /// out why, where it does not.
        /// </summary>
        private bool SpreadHolds(List<OmTrade> trades, bool perTrade, double roundTrip, double slippage, out string why)
        {
            var set = OmDaySpread.Read(trades, t => t.Net(roundTrip, slippage));
            var kept = OmDaySpread.Read(BestTrades, t => t.Net(roundTrip, slippage));
            string reason = OmDaySpread.Fails(set, kept, perTrade, _thresholds.ClusteredTopTwoTradeShare);
            why = reason.Length == 0 ? "" : (perTrade ? "fewer trades, but " : "better, but ") + reason;
            return reason.Length == 0;
        }

        // ------------------------------------------------------------------
        //  The list
        // ------------------------------------------------------------------

        /// <summary>
        /// Works out the list of runs to try from the best setup.
        /// While the strategy makes too many trades, only filter cuts and the
        /// coach's narrower windows are tried; otherwise filters that barely work
        /// are offered for removal or loosening, and other holds, a stop, a target
        /// and the other direction are tried as well.
        /// </summary>
        private void Refill()
        {
            _queue.Clear();
            bool overTarget = OverTarget;

            // Pairs of filters first, by FindCombination's own estimate of the two
            // together.  Filters already changed, the user's own and those taken off
            // are left out of it.  The run as a whole still has to prove it - see Better.
            if (_columns.Count > 0)
            {
                var pair = OmFilterCuts.FindCombination(BestTrades, _columns, _sizing, _thresholds,
                                                        TargetTrades, int.MaxValue,
                                                        new HashSet<string>(_filtersChanged.Concat(_ownSides)
                                                                .Concat(BestRemovals.Select(r => r.Code + (r.Min ? ":min" : ":max")))));
                if (pair.Cuts.Count >= 2)
                {
                    var c = Candidate("Filters together: " + pair.Words
                                      + " (" + OmEquityCurve.Short(pair.NetBefore) + " → " + OmEquityCurve.Short(pair.NetAfter)
                                      + ", " + pair.TradesAfter.ToString("N0", CultureInfo.CurrentCulture) + " trades in the file)",
                                      BestSetup.Clone());
                    foreach (var cut in pair.Cuts)
                    {
                        // Only the range on the same side is replaced. A range already set on the
                        // other side of that filter stays.
                        c.Ranges.RemoveAll(r => r.Code == cut.Code && r.Min.HasValue == cut.IsMin);
                        c.Ranges.Add(cut.Range);
                        c.FilterSides.Add(cut.Code + (cut.IsMin ? ":min" : ":max"));
                    }
                    c.IsFilter = true;
                    // Both filters together, as the thing that was tried, so turning the
                    // combination down is remembered apart from turning either filter down.
                    c.ChangeId = "combo:" + string.Join(",", pair.Cuts.Select(cut => cut.Code + (cut.IsMin ? ":min" : ":max")).OrderBy(x => x));
                    _queue.Add(c);
                }
            }

            foreach (var fix in BestCoach.Fixes)
            {
                if (fix.Setup == null)
                    continue;
                if (overTarget && fix.Kind != OmCoachFixKind.NarrowWindow)
                    continue;
                var c = Candidate(fix.Title, fix.Setup.Clone());
                // Stop and flip fixes share their ids with the stop and flip candidates queued
                // below. Turning one down also turns down the other.
                c.ChangeId = fix.Kind == OmCoachFixKind.AddStop ? "stop"
                           : fix.Kind == OmCoachFixKind.FlipDirection ? "flip"
                           : "fix:" + fix.Kind;
                _queue.Add(c);
            }

            // While over the target, this follows how far the count has to come down,
            // between 0.3 and 0.6.
            double loosenFloor = overTarget ? Math.Max(0.3, Math.Min(0.6, TargetTrades / Math.Max(1.0, BestCount))) : 0.6;
            // With a pair already in the list, fewer single cuts are asked for.
            bool pairLeads = _queue.Any(c => c.ChangeId.StartsWith("combo:"));
            if (_columns.Count > 0)
                foreach (var cut in OmFilterCuts.Find(BestTrades, _columns, _sizing, _thresholds,
                                                      pairLeads ? 2 : CutsPerRound, loosenFloor, overTarget, _ownSides))
                {
                    // The cut is skipped if that side of the filter has been taken off, so it is
                    // not put back on.
                    if (BestRemovals.Any(r => r.Code == cut.Code && r.Min == cut.IsMin))
                        continue;     // this filter has already been taken off
                    var was = CurrentValue(cut.Code, cut.IsMin);
                    var c = Candidate(was.HasValue ? "Tighten filter: " + cut.Title
                                           + " (was " + OmOptimize.Format(was.Value) + ")"
                                         : "Add filter: " + cut.Title,
                                      BestSetup.Clone());
                    c.Ranges.RemoveAll(r => r.Code == cut.Code && r.Min.HasValue == cut.IsMin);
                    c.Ranges.Add(cut.Range);
                    c.IsFilter = true;
                    c.ChangeId = "cut:" + cut.Code + (cut.IsMin ? ":min" : ":max");
                    c.FilterSides.Add(cut.Code + (cut.IsMin ? ":min" : ":max"));
                    _queue.Add(c);
                }

            // The loosened candidates are collected apart from the queue, so they can be added
            // after everything else.
            var loosened = new List<OmAutoCandidate>();
            // While there are too many trades a day, nothing else is tried.
            if (overTarget)
                return;

            // A strategy filter whose limit the data barely presses against may not be
            // doing any work at all.  Sides the user set are left alone.
            var tightFilters = new List<Tuple<OmStrategyFilter, bool, double>>();
            foreach (var f in _strategyFilters)
                foreach (bool min in new[] { true, false })
                {
                    var current = CurrentValue(f.Code, min);
                    if (!current.HasValue
                        || _ownSides.Contains(f.Code + (min ? ":min" : ":max")))
                        continue;
                    // A result of -1 means the column could not be counted. Such a filter is still
                    // offered, ranked at 0.5. A result of 0 means every value was the same, so the
                    // filter falls under MinNearLimitShare and is skipped.
                    double share = NearLimitShare(f.Code, min, current.Value);
                    // Not measured at all: it is given 0.5.
                    if (share >= 0 && share < MinNearLimitShare)
                        continue;
                    tightFilters.Add(Tuple.Create(f, min, share < 0 ? 0.5 : share));
                }
            // The filters most pressed against their limit first, up to MaxLoosenTries of them.
            foreach (var b in tightFilters.OrderByDescending(b => b.Item3).Take(MaxLoosenTries))
            {
                // Each is tried taken off, and then loosened.
                var f = b.Item1;
                bool min = b.Item2;
                // This cannot be null here, since only sides with a current value were added to
                // tightFilters.
                var now = CurrentValue(f.Code, min);
                var removal = new OmFilterRemoval
                {
                    Code = f.Code, Description = f.Description, Min = min, Value = now.Value,
                };
                var c = Candidate("Remove filter: " + removal.Words,
                                  BestSetup.Clone());
                c.Ranges.RemoveAll(r => r.Code == f.Code && r.Min.HasValue == min);
                c.Removals.Add(removal);
                c.IsFilter = true;
                c.ChangeId = "off:" + f.Code + (min ? ":min" : ":max");
                c.FilterSides.Add(f.Code + (min ? ":min" : ":max"));
                _queue.Add(c);

                // A limit of 0 gives no loosened value, so only the removal is queued for it.
                var loose = Loosened(now.Value, min);
                if (!loose.HasValue)
                    continue;
                string how = OmOptimize.Format(loose.Value);
                var change = Candidate("Loosen filter: " + removal.Words + " → " + how, BestSetup.Clone());
                change.Ranges.RemoveAll(r => r.Code == f.Code && r.Min.HasValue == min);
                change.Ranges.Add(new OmRangeChoice { Code = f.Code, Description = f.Description,
                                                      Min = min ? loose : null, Max = min ? null : loose });
                change.IsFilter = true;
                change.ChangeId = "loose:" + f.Code + (min ? ":min" : ":max");
                change.FilterSides.Add(f.Code + (min ? ":min" : ":max"));
                loosened.Add(change);
            }

            // The nearest hold on the ladder either side of the current one.  A rung
            // that already has an answer in Ladder is not tested again.
            var setup = BestSetup;
            var gapList = HoldLadder(setup).ToList();
            double holdMinutes = HoldMinutes(setup);
            // The rungs are ordered by HoldMinutes rather than by label, so minute holds and
            // close-based holds fall into one scale.
            var below = gapList.Where(h => HoldMinutes(h.Setup) < holdMinutes).OrderByDescending(h => HoldMinutes(h.Setup)).FirstOrDefault();
            var above = gapList.Where(h => HoldMinutes(h.Setup) > holdMinutes).OrderBy(h => HoldMinutes(h.Setup)).FirstOrDefault();
            foreach (var rung in new[] { below, above })
                if (rung != null && !Ladder.ContainsKey(rung.HoldLabel))
                    _queue.Add(rung);

            if (!setup.UseStop)
            {
                var c = setup.Clone();
                c.UseStop = true;
                c.StopMode = OmLevelMode.Filter;
                c.StopFilter = "SmartStopD";
                var cand = Candidate("Add a Smart Stop", c);
                cand.ChangeId = "stop";
                _queue.Add(cand);
            }
            if (!setup.UseTarget)
            {
                var c = setup.Clone();
                c.UseTarget = true;
                c.TargetMode = OmLevelMode.Filter;
                c.TargetFilter = "SmartStopD";
                var cand = Candidate("Add a Smart Target", c);
                cand.ChangeId = "target";
                _queue.Add(cand);
            }
            if (BestCoach.Grade != OmCoachGrade.Good)
            {
                var c = setup.Clone();
                c.Long = !setup.Long;
                var cand = Candidate((setup.Long ? "Short" : "Buy") + " it instead", c);
                cand.ChangeId = "flip";
                _queue.Add(cand);
            }

            // The loosened filters come last.
            _queue.AddRange(loosened);
        }

        /// <summary>The strategy's own setting for a limit, or null where there is none.</summary>
        private double? CurrentValue(string code, bool min)
        {
            if (BestRemovals.Any(r => r.Code == code && r.Min == min))
                return null;
            var a = BestRanges.LastOrDefault(r => r.Code == code && r.Min.HasValue == min);
            if (a != null)
                return min ? a.Min : a.Max;
            var strategy = _strategyFilters.FirstOrDefault(f => f.Code == code);
            return strategy == null ? (double?)null : (min ? strategy.Min : strategy.Max);
        }

        /// <summary>Filters the user has set a value in - min, or max, or both.</summary>
        private static IEnumerable<string> OwnSides(OmStrategyFilter f)
        {
            if (f.Min.HasValue) yield return f.Code + ":min";
            if (f.Max.HasValue) yield return f.Code + ":max";
        }

        /// <summary>
        /// The share of the best trades whose value sits within CapStep of the
        /// column's span from the filter's limit.  0 where every value is the same,
        /// -1 where the column or its values are not there to be counted.
        /// </summary>
        private double NearLimitShare(string code, bool min, double limit)
        {
            var column = _columns.FirstOrDefault(c => c.InternalCode == code);
            if (column == null || BestTrades.Count == 0)
                return -1;
            var values = BestTrades.Select(t => t.Record.GetFilterValueAsDouble(column.Header))
                                   .Where(v => v.HasValue).Select(v => v.Value).ToList();
            if (values.Count == 0)
                return -1;
            double span = values.Max() - values.Min();
            if (span <= 0)
                return 0;
            double band = span * CapStep;
            // For a min limit, values at or under limit plus the band count as near it. For a max
            // limit, values at or over limit minus the band count. Values past the limit are
            // counted too.
            int within = values.Count(v => min ? v <= limit + band : v >= limit - band);
            return (double)within / values.Count;
        }

        /// <summary>Every hold on the ladder other than the current one.</summary>
        private IEnumerable<OmAutoCandidate> HoldLadder(OmSetup s)
        {
            string now = HoldLabel(s);
            foreach (var minutes in LadderMinutes)
            {
                var c = s.Clone();
                c.ExitKind = OmExitKind.MinutesAfterEntry;
                c.MinutesAfterEntry = minutes;
                // If the current hold is already a minute hold on the list, it is skipped.
                if (HoldLabel(c) == now) continue;
                yield return Rung(c);
            }
            var close = s.Clone();
            close.ExitKind = OmExitKind.TimeOfDay;
            close.MinutesBeforeClose = 0;
            var nextOpen = s.Clone();
            nextOpen.ExitKind = OmExitKind.FutureOpen;
            nextOpen.DaysAhead = 0;
            var tomorrow = s.Clone();
            tomorrow.ExitKind = OmExitKind.FutureClose;
            tomorrow.DaysAhead = 0;
            var twoDays = s.Clone();
            twoDays.ExitKind = OmExitKind.FutureClose;
            twoDays.DaysAhead = 1;
            foreach (var c in new[] { close, nextOpen, tomorrow, twoDays })
                if (HoldLabel(c) != now) yield return Rung(c);
        }

        private OmAutoCandidate Rung(OmSetup c)
        {
            var candidate = Candidate("Hold: " + HoldLabel(c) + " instead of " + HoldLabel(BestSetup), c);
            candidate.ChangeId = "hold:" + HoldLabel(c);
            candidate.HoldLabel = HoldLabel(c);
            return candidate;
        }

        /// <summary>A hold's name for the user.</summary>
        public static string HoldLabel(OmSetup s)
        {
            switch (s.ExitKind)
            {
                case OmExitKind.MinutesAfterEntry: return s.MinutesAfterEntry + " min";
                case OmExitKind.TimeOfDay:
                    return s.MinutesBeforeClose == 0 ? "until the close"
                                                     : "until " + s.MinutesBeforeClose + " min before the close";
                case OmExitKind.FutureOpen:
                    // The count is DaysAhead + 1, so "open in N days" always has N of at least 2.
                    return s.DaysAhead == 0 ? "next open" : "open in " + (s.DaysAhead + 1) + " days";
                default:
                    return s.DaysAhead == 0 ? "close tomorrow" : "close in " + (s.DaysAhead + 1) + " days";
            }
        }

        /// <summary>How long a hold is, in minutes, for putting holds in order.</summary>
        public static double HoldMinutes(OmSetup s)
        {
            switch (s.ExitKind)
            {
                case OmExitKind.MinutesAfterEntry: return s.MinutesAfterEntry;
                // These numbers only give an order. They sit above the largest LadderMinutes value
                // of 180, and each extra day ahead adds 1440.
                case OmExitKind.TimeOfDay: return 300 - s.MinutesBeforeClose;
                case OmExitKind.FutureOpen: return 1350 + s.DaysAhead * 1440;
                default: return 1740 + s.DaysAhead * 1440;
            }
        }

        /// <summary>Every run tested, with the change it made, for the step-by-step list.</summary>
        public List<OmAutoStep> Steps { get; } = new List<OmAutoStep>();

        /// <summary>Every hold tested, by label.</summary>
        public IDictionary<string, OmAutoStep> Ladder { get; private set; }

        /// <summary>The ladder, in the order the holds go up in.</summary>
        public List<KeyValuePair<string, OmAutoStep>> LadderInOrder
        {
            get
            {
                var order = new Dictionary<string, double>();
                foreach (int m in LadderMinutes) order[m + " min"] = m;
                order["until the close"] = 300;
                order["next open"] = 1350;
                order["close tomorrow"] = 1740;
                order["close in 2 days"] = 3180;
                // Labels not in this table sort last, after every known hold. An example is a
                // minute hold outside LadderMinutes, or "open in 2 days".
                return Ladder.OrderBy(p => order.ContainsKey(p.Key) ? order[p.Key] : 9999).ToList();
            }
        }

        private OmAutoCandidate Candidate(string title, OmSetup setup)
        {
            return new OmAutoCandidate { Title = title, Setup = setup, Ranges = BestRanges.ToList(), Removals = BestRemovals.ToList() };
        }

        /// <summary>
        /// The setup and the filters it was tested with, as one string, so the same
        /// answer is not measured twice.
        /// </summary>
        public static string Key(OmSetup s, IEnumerable<OmRangeChoice> ranges, IEnumerable<OmFilterRemoval> removals = null)
        {
            var ranged = (ranges ?? Enumerable.Empty<OmRangeChoice>()).Select(x =>
                x.Code + ":" + (x.Min.HasValue ? OmOptimize.Format(x.Min.Value) : "")
                       + ":" + (x.Max.HasValue ? OmOptimize.Format(x.Max.Value) : ""))
                .OrderBy(x => x);
            var taken = (removals ?? Enumerable.Empty<OmFilterRemoval>()).Select(x => "-" + x.Code + (x.Min ? ":min" : ":max"))
                .OrderBy(x => x);
            // Ranges and removals are sorted before joining, so the same filters in a different
            // order give the same key.
            return Key(s) + "|" + string.Join(";", ranged.Concat(taken));
        }

        /// <summary>A limit moved half its size further out, or null where it is 0.</summary>
        public static double? Loosened(double value, bool min)
        {
            if (value == 0)
                return null;
            // Example: a min of 10 becomes 5, and a max of 10 becomes 15. A min of -10 becomes
            // -15. Both are then passed through Nice.
            return OmFilterCuts.Nice(min ? value - Math.Abs(value) / 2 : value + Math.Abs(value) / 2);
        }

        public static string Key(OmSetup s)
        {
            return string.Join("|", new object[]
            {
                s.Long, s.EntryStartMinutes, s.EntryEndMinutes, s.ExitKind, s.MinutesAfterEntry,
                s.MinutesBeforeClose, s.DaysAhead, s.UseStop,
                s.UseStop ? (object)s.StopMode : "", s.UseStop ? (object)(s.StopMode == OmLevelMode.Filter ? s.StopFilter : s.StopValue.ToString(CultureInfo.InvariantCulture)) : "",
                s.Wiggle, s.UseTarget,
                s.UseTarget ? (object)s.TargetMode : "", s.UseTarget ? (object)(s.TargetMode == OmLevelMode.Filter ? s.TargetFilter : s.TargetValue.ToString(CultureInfo.InvariantCulture)) : "",
                s.Percent, s.Advanced, s.TrailingBars, s.TrailingPercent,
            }.Select(o => Convert.ToString(o, CultureInfo.InvariantCulture)));
        }

        // ------------------------------------------------------------------
        //  The knobs
        // ------------------------------------------------------------------

        /// <summary>
        /// How close to the target is good enough - how much more than the target a
        /// run might still make.
        /// </summary>
        public const double TargetBand = 1.2;

        /// <summary>
        /// How close to a limit a value has to be to count as pressed against it, as
        /// a share of the span of the column's values.
        /// </summary>
        public const double CapStep = 0.1;
        /// <summary>
        /// At most this many strategy filters are offered for removal and loosening
        /// each time the list is worked out.
        /// </summary>
        public const int MaxLoosenTries = 4;

        /// <summary>
        /// A strategy filter is only offered for removal or loosening when at least
        /// this share of the data sits within CapStep of its limit, per filter per side.
        /// </summary>
        public const double MinNearLimitShare = 0.05;

        private readonly HashSet<string> _tried = new HashSet<string>();
        private readonly List<OmAutoCandidate> _queue = new List<OmAutoCandidate>();

        /// <summary>
        /// Changes that were tried and not kept.  Making the same change again on top
        /// of a setup that has moved on would only be the tester making it twice.
        /// </summary>
        private readonly ISet<string> _turnedDown;

        /// <summary>
        /// Strategy filters a run of this has already changed.  Once a filter has been
        /// changed the run settles there.  Shared with the caller, so the same filter
        /// is not settled again in a later run.
        /// </summary>
        private readonly ISet<string> _filtersChanged;

        /// <summary>The filter ranges the best setup was tested with.</summary>
        public System.Collections.Generic.List<OmRangeChoice> BestRanges { get; private set; } = new System.Collections.Generic.List<OmRangeChoice>();

        /// <summary>The filters taken off for the best setup.</summary>
        public System.Collections.Generic.List<OmFilterRemoval> BestRemovals { get; private set; } = new System.Collections.Generic.List<OmFilterRemoval>();

        // The columns filter cuts are worked out from.
        private readonly IReadOnlyList<OmAddedColumn> _columns;
        private readonly List<OmStrategyFilter> _strategyFilters;      // the strategy's own filters
        private readonly HashSet<string> _ownSides;      // filters the user has set a value in already

        /// <summary>
        /// On, the sides of the strategy's filters that already have a value are
        /// left alone by the cuts, removals and loosenings tried.
        /// </summary>
        public static bool KeepStrategyFilters = true;

        /// <summary>The holds, in whole minutes after entry, that the ladder tries.</summary>
        public static readonly int[] LadderMinutes = { 15, 20, 30, 45, 60, 90, 120, 180 };

    }
}
