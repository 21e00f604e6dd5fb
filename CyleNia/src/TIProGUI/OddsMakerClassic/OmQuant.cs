/*
 * Scores a set of trades for how dependable their profit is and returns per-window statistics plus
 * a Pass, Warn or Fail verdict with reasons. Analyze first overwrites each trade's Shares, because
 * every money figure in Fill comes from them. It then fixes an anchor day and builds one window
 * per trading-day length. Each window holds the trades that entered in its range, and Fill
 * computes its statistics. BuildSplit cuts the window held in result.Longest into earlier and
 * later trading days, and Judge runs last because it reads Windows, Longest and Split together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// Quantitative health analysis of a card run, done in-process over the trades the run
    /// returned.
    /// </summary>
    public static class OmQuant
    {
        /// <summary>
        /// Mutates the caller's trades by setting Shares. A runDays of zero or less makes every
        /// window length available. When it is positive, lengths longer than runDays are still
        /// listed but left unavailable and empty.
        /// </summary>
        public static OmQuantResult Analyze(IReadOnlyList<OmTrade> trades, OmSizing sizing, OmQuantThresholds thresholds, int runDays,
            Func<DateTime, bool> isClosed = null, DateTime? lastEntryDay = null)
        {
            // Judge reads thresholds only from result.Thresholds, so the values set here are the
            // ones the verdict uses.
            if (thresholds == null) thresholds = new OmQuantThresholds();

            OmQuantResult result = new OmQuantResult
            {
                Thresholds = thresholds.Clone(),
                RunDays = runDays,
                ByExitDay = sizing.UseExitDay
            };

            // With no trades the method returns before any window or split is built, and NoTrades
            // is the only reason.
            if (trades == null || trades.Count == 0)
            {
                result.Verdict.Level = OmVerdictLevel.Fail;
                result.Verdict.Reasons.Add(new OmReason { Severity = OmVerdictLevel.Fail, Code = "NoTrades", Text = "The run returned no trades." });
                return result;
            }

            // This must run before BuildWindow, since net, capped and per-trade sizes in Fill all
            // multiply by Shares.
            foreach (OmTrade t in trades) t.Shares = sizing.SharesFor(t.EntryPrice);

            // The last entry day in the data, or the given last entry day when it is not earlier.
            DateTime dataLast = trades.Max(t => t.EntryDay);
            // If the trades end on a Friday and the given day is the following Monday, the anchor
            // is that Monday. If the given day is earlier than the data, the data's own last entry
            // day wins.
            DateTime last = lastEntryDay.HasValue && lastEntryDay.Value.Date >= dataLast
                ? lastEntryDay.Value.Date
                : dataLast;
            // True both when no day was given and when the given day was overruled by later data.
            result.AnchorInferred = !lastEntryDay.HasValue || lastEntryDay.Value.Date < dataLast;
            result.AnchorDay = last;

            // The requested window is always included, even when it is not on the menu.
            List<int> days = thresholds.WindowDays.Where(d => d > 0).ToList();
            // With a menu of 5, 20 and 60 and runDays of 30, the lengths become 5, 20, 30 and 60
            // after sorting. Only the 60 window is marked unavailable.
            if (runDays > 0 && !days.Contains(runDays)) days.Add(runDays);

            foreach (int d in days.Distinct().OrderBy(d => d))
                result.Windows.Add(BuildWindow(trades, sizing, thresholds, d, runDays <= 0 || d <= runDays, last, isClosed));

            // The split and the verdict both hang on this window, so a null or unavailable one
            // yields an empty split and a NoTrades verdict.
            OmWindow whole = result.Longest;
            result.Split = BuildSplit(whole, sizing, thresholds, isClosed);
            result.Verdict = Judge(result);
            return result;
        }

        /// <summary>
        /// The last <paramref name="count"/> trading days at or before <paramref name="last"/>,
        /// in date order. Weekends are always skipped; days <paramref name="isClosed"/> reports
        /// as closed are skipped too.
        /// </summary>
        public static List<DateTime> TradingDaysBack(DateTime last, int count, Func<DateTime, bool> isClosed = null)
        {
            // A count of zero or less returns an empty list.
            List<DateTime> days = new List<DateTime>();
            DateTime cursor = last.Date;
            // Caps the walk at count*3+30 calendar days, so a calendar where isClosed marks many
            // days closed can yield fewer than count days.
            int guard = 0;
            while (days.Count < count && guard++ < count * 3 + 30)
            {
                bool weekend = cursor.DayOfWeek == DayOfWeek.Saturday || cursor.DayOfWeek == DayOfWeek.Sunday;
                // The anchor day itself is never dropped as closed, only as a weekend. For
                // example, a Saturday anchor is skipped.
                bool closed = cursor != last.Date && isClosed != null && isClosed(cursor);
                if (!weekend && !closed) days.Add(cursor);
                cursor = cursor.AddDays(-1);
            }
            // Days were gathered newest first; reversing gives ascending order. For example, a
            // Wednesday anchor with count 3 gives Monday, Tuesday, Wednesday.
            days.Reverse();
            return days;
        }

        /// <summary>
        /// Windows are anchored on the same day and differ only in how many trading days they reach
        /// back.
        /// </summary>
        private static OmWindow BuildWindow(IReadOnlyList<OmTrade> all, OmSizing sizing, OmQuantThresholds th,
            int days, bool available, DateTime anchor, Func<DateTime, bool> isClosed)
        {
            OmWindow w = new OmWindow { Days = days, Available = available };
            // An unavailable window keeps only Days and Available; Judge and BuildSplit check
            // Available before reading anything else.
            if (!available) return w;

            List<DateTime> tradingDays = TradingDaysBack(anchor, days, isClosed);
            w.TradingDays = tradingDays.Count;
            // Reached only when count is non-positive or the guard ran out, leaving From, To and
            // Trades at their defaults.
            if (tradingDays.Count == 0) return w;

            w.From = tradingDays[0];
            w.To = tradingDays[tradingDays.Count - 1];

            // Selection is by EntryDay even when sizing groups by exit day, and the range is
            // inclusive of calendar days. An entry on a weekend or closed day inside From..To is
            // therefore counted even though that day is not in tradingDays.
            w.Trades = all.Where(t => t.EntryDay >= w.From && t.EntryDay <= w.To).OrderBy(t => t.EntryTime).ToList();
            Fill(w, tradingDays, sizing, th);
            return w;
        }

        private static OmSplit BuildSplit(OmWindow whole, OmSizing sizing, OmQuantThresholds th, Func<DateTime, bool> isClosed)
        {
            OmSplit split = new OmSplit();
            // Fewer than six trading days, or no trades, leaves the split unavailable.
            if (whole == null || !whole.Available || whole.TradingDays < 6 || whole.Trades.Count == 0) return split;

            List<DateTime> days = TradingDaysBack(whole.To, whole.TradingDays, isClosed);
            // Clamped so each half keeps at least one day. For example, 20 days at a share of 0.7
            // gives cut 14, so 14 earlier and 6 later days. A share of 1 would give 20 and is
            // clamped to 19.
            int cut = Math.Max(1, Math.Min(days.Count - 1, (int)Math.Floor(days.Count * th.InSampleShare)));

            List<DateTime> early = days.Take(cut).ToList();
            List<DateTime> late = days.Skip(cut).ToList();
            // The first later day marks where the out-of-sample part begins.
            split.SplitDay = late[0];

            split.InSample = new OmWindow { Available = true, Days = early.Count, TradingDays = early.Count, From = early[0], To = early[early.Count - 1] };
            split.OutOfSample = new OmWindow { Available = true, Days = late.Count, TradingDays = late.Count, From = late[0], To = late[late.Count - 1] };

            // Both halves draw from the window's trades rather than the full list, by EntryDay,
            // inclusive at both ends.
            split.InSample.Trades = whole.Trades.Where(t => t.EntryDay >= split.InSample.From && t.EntryDay <= split.InSample.To).ToList();
            split.OutOfSample.Trades = whole.Trades.Where(t => t.EntryDay >= split.OutOfSample.From && t.EntryDay <= split.OutOfSample.To).ToList();

            Fill(split.InSample, early, sizing, th);
            Fill(split.OutOfSample, late, sizing, th);
            split.Available = true;

            // Ratio is set only when both factors are numbers and the earlier one is finite and
            // positive. A later factor of infinity yields an infinite ratio.
            if (!double.IsNaN(split.InSample.ProfitFactor) && !double.IsNaN(split.OutOfSample.ProfitFactor)
                && !double.IsInfinity(split.InSample.ProfitFactor) && split.InSample.ProfitFactor > 0)
                split.Ratio = split.OutOfSample.ProfitFactor / split.InSample.ProfitFactor;
            return split;
        }

        /// <summary>
        /// Fills a window's statistics from its Trades over the given trading days. Callers must
        /// set Trades first.
        /// </summary>
        private static void Fill(OmWindow w, List<DateTime> tradingDays, OmSizing sizing, OmQuantThresholds th)
        {
            double commission = sizing.RoundTripCommission;
            double slip = sizing.SlippagePerShare;
            // Per-trade result after round-trip commission and per-share slippage. Every dollar
            // statistic below uses it, except the winsorized one, which rebuilds costs itself.
            Func<OmTrade, double> net = t => t.Net(commission, slip);
            // Daily grouping follows exit day or entry day as sizing says; the entry counts
            // further down always use EntryDay.
            Func<OmTrade, DateTime> dayOf = t => sizing.UseExitDay ? t.ExitDay : t.EntryDay;

            w.N = w.Trades.Count;
            // Every later step calls First or Max on the trades, which would throw on an empty
            // list. An empty window therefore keeps all its statistics at their defaults.
            if (w.N == 0) return;

            // ---------------------------------------------- the headline profit factor -----
            w.Winners = w.Trades.Count(t => net(t) > 0);
            w.WinRatePercent = w.N > 0 ? w.Winners * 100.0 / w.N : 0;
            double winProfit = w.Trades.Where(t => net(t) > 0).Sum(net);
            // Negated so it is a positive magnitude. Trades netting exactly zero count as neither
            // winners nor losers. For example, nets of +300, +100 and -200 give 400 against 200, a
            // profit factor of 2 and a net of 200.
            double loseProfit = -w.Trades.Where(t => net(t) < 0).Sum(net);
            w.ProfitFactor = Ratio(winProfit, loseProfit);
            w.Net = winProfit - loseProfit;
            // NaN when no starting equity is set, rather than dividing by zero.
            w.ReturnPercent = sizing.StartingEquity > 0 ? w.Net / sizing.StartingEquity * 100 : double.NaN;
            // Averaged from MovePercent, not from the net after costs.
            w.ExpectancyPercent = w.Trades.Average(t => t.MovePercent);

            int losers = w.Trades.Count(t => net(t) < 0);
            w.AverageWinner = w.Winners > 0 ? winProfit / w.Winners : 0;
            // Kept negative, the mean of the losing nets.
            w.AverageLoser = losers > 0 ? -loseProfit / losers : 0;

            // ---------------------------------------------- how much the big moves carry ----
            w.MaxWinPerShare = w.Trades.Max(t => t.MovePerShare);
            double cap = th.WinsorCapPerShare;
            // Clamps the per-share move to plus or minus the cap, then applies shares and costs.
            // With a cap of 1, a 3.50 move on 100 shares, a commission of 2 and slippage of 0.01
            // gives 100 - 2 - 1 = 97.
            Func<OmTrade, double> capped = t => Math.Max(-cap, Math.Min(cap, t.MovePerShare)) * t.Shares - commission - slip * t.Shares;
            double cappedWin = w.Trades.Where(t => capped(t) > 0).Sum(capped);
            double cappedLose = -w.Trades.Where(t => capped(t) < 0).Sum(capped);
            w.WinsorizedProfitFactor = Ratio(cappedWin, cappedLose);

            // The same two numbers on a PERCENT basis, which removes the share price's effect on
            // the size of a $-move.
            double pctWin = w.Trades.Where(t => t.MovePercent > 0).Sum(t => t.MovePercent);
            // Percent moves carry no share count or costs, so this factor is gross.
            double pctLose = -w.Trades.Where(t => t.MovePercent < 0).Sum(t => t.MovePercent);
            w.PercentProfitFactor = Ratio(pctWin, pctLose);
            double pctCap = th.WinsorCapPercent;
            // Clamped to plus or minus WinsorCapPercent with no costs, mirroring the dollar cap.
            Func<OmTrade, double> pctCapped = t => Math.Max(-pctCap, Math.Min(pctCap, t.MovePercent));
            w.WinsorizedPercentProfitFactor = Ratio(w.Trades.Where(t => pctCapped(t) > 0).Sum(pctCapped),
                                                    -w.Trades.Where(t => pctCapped(t) < 0).Sum(pctCapped));

            // Share of the winning TRADES.
            double profitFromWinners = w.Trades.Where(t => net(t) > 0).Sum(net);
            // Highest net trade. Ties keep the earlier EntryTime because the ordering is stable
            // and Trades are sorted by entry time.
            OmTrade topTrade = w.Trades.OrderByDescending(net).First();
            w.TopTrade = new OmShare
            {
                Amount = net(topTrade),
                Share = profitFromWinners > 0 ? Math.Max(0, net(topTrade)) / profitFromWinners : double.NaN,
                Of = w.Winners,
                Total = profitFromWinners,
                Label = topTrade.Symbol + " " + topTrade.EntryDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Day = dayOf(topTrade),
                Symbol = topTrade.Symbol
            };

            // ---------------------------------------------- share of the days ---------------
            var byDay = w.Trades.GroupBy(dayOf).Select(g => new { Day = g.Key, Profit = g.Sum(net), Count = g.Count(), Trades = g.ToList() }).ToList();
            // The sum over winning days only. Losing days do not dilute any share, so a single big
            // day among many small losers can still read near 100%.
            double positiveDays = byDay.Where(d => d.Profit > 0).Sum(d => d.Profit);
            w.ActiveDays = byDay.Count;
            w.PositiveDays = byDay.Count(d => d.Profit > 0);
            // Counted by entry day regardless of UseExitDay; Judge's Quiet check compares it with
            // trading days.
            w.EntryDays = w.Trades.Select(t => t.EntryDay).Distinct().Count();
            var biggest = byDay.OrderByDescending(d => d.Profit).First();
            w.TopDay = new OmShare
            {
                Amount = biggest.Profit,
                Share = positiveDays > 0 ? Math.Max(0, biggest.Profit) / positiveDays : double.NaN,
                Of = w.PositiveDays,
                Total = positiveDays,
                Label = biggest.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Day = biggest.Day
            };

            // EqualDayShare, OutlierThreshold, OutlierDays and TopTwoDayShare are set only when
            // some day made money.
            if (positiveDays > 0)
            {
                w.EqualDayShare = 1 / (double)w.PositiveDays;
                // With 10 winning days and a multiple of 3, the equal share is 0.1 and the
                // threshold 0.3. A day holding 35% of the winning days' profit is then an outlier.
                // The cap at 1 keeps the rule reachable when there are few winning days.
                w.OutlierThreshold = Math.Min(1.0, th.OutlierDayMultiple * w.EqualDayShare);
                foreach (var d in byDay.Where(x => x.Profit > 0 && x.Profit / positiveDays >= w.OutlierThreshold).OrderByDescending(x => x.Profit))
                {
                    // The symbol with the highest net on that day, which can be a loser if every
                    // name lost.
                    var topSymbol = d.Trades.GroupBy(t => t.Symbol).Select(g => new { Symbol = g.Key, Profit = g.Sum(net) }).OrderByDescending(s => s.Profit).First();
                    w.OutlierDays.Add(new OmOutlierDay { Day = d.Day, Profit = d.Profit, Share = d.Profit / positiveDays, Trades = d.Count, TopSymbol = topSymbol.Symbol, TopSymbolProfit = topSymbol.Profit });
                }

                double top2 = byDay.Where(d => d.Profit > 0).OrderByDescending(d => d.Profit).Take(2).Sum(d => d.Profit);
                // The two best winning days as a fraction of all winning days' profit.
                w.TopTwoDayShare = top2 / positiveDays;
            }

            // Share of the winning NAME-DAYS (one name on one day).
            var byNameDay = w.Trades.GroupBy(t => new { t.Symbol, Day = dayOf(t) }).Select(g => new { g.Key.Symbol, g.Key.Day, Profit = g.Sum(net) }).ToList();
            // Each pairing of a symbol with a day is one unit, keyed by the same day choice as
            // byDay.
            double positiveNameDays = byNameDay.Where(s => s.Profit > 0).Sum(s => s.Profit);
            var biggestNameDay = byNameDay.OrderByDescending(s => s.Profit).First();
            w.TopSymbolDay = new OmShare
            {
                Amount = biggestNameDay.Profit,
                Share = positiveNameDays > 0 ? Math.Max(0, biggestNameDay.Profit) / positiveNameDays : double.NaN,
                Of = byNameDay.Count(s => s.Profit > 0),
                Total = positiveNameDays,
                Label = biggestNameDay.Symbol + "|" + biggestNameDay.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Day = biggestNameDay.Day,
                Symbol = biggestNameDay.Symbol
            };

            // ---------------------------------------------- share of the NAMES ---------------
            var bySymbol = w.Trades.GroupBy(t => t.Symbol).Select(g => new { Symbol = g.Key, Profit = g.Sum(net) }).ToList();
            // A symbol counts as positive by its summed net across the window, not by any single
            // trade.
            double positiveSymbols = bySymbol.Where(s => s.Profit > 0).Sum(s => s.Profit);
            var biggestSymbol = bySymbol.OrderByDescending(s => s.Profit).First();
            w.Symbols = bySymbol.Count;
            w.PositiveSymbols = bySymbol.Count(s => s.Profit > 0);
            w.TopSymbol = new OmShare { Amount = biggestSymbol.Profit, Share = positiveSymbols > 0 ? Math.Max(0, biggestSymbol.Profit) / positiveSymbols : double.NaN, Of = w.PositiveSymbols, Total = positiveSymbols, Label = biggestSymbol.Symbol, Symbol = biggestSymbol.Symbol };

            // ---------------------------------------------- the shape of the equity curve ----
            Dictionary<DateTime, double> dailyProfit = byDay.ToDictionary(d => d.Day, d => d.Profit);
            // Daily profit is keyed by dayOf; exit days may fall outside tradingDays, and
            // BuildShape handles those.
            w.Shape = BuildShape(tradingDays, dailyProfit, th);

            // How steady the number of entries is from day to day.
            if (tradingDays.Count > 0)
            {
                // Days with no entries count as zero, so the coefficient of variation reflects
                // silent days. Counts 2, 0 and 4 give a mean of 2, a population variance of 8/3
                // and a CV of about 0.82.
                Dictionary<DateTime, int> counts = w.Trades.GroupBy(t => t.EntryDay).ToDictionary(g => g.Key, g => g.Count());
                List<double> perDay = tradingDays.Select(d => counts.ContainsKey(d) ? counts[d] : 0.0).ToList();
                double mean = perDay.Average();
                double variance = perDay.Sum(v => (v - mean) * (v - mean)) / perDay.Count;
                w.DailyCountCv = mean > 0 ? Math.Sqrt(variance) / mean : 0;
            }
        }

        /// <summary>
        /// Walks trading days in order, building a cumulative profit curve with its peak, worst
        /// drop and how the total splits across thirds.
        /// </summary>
        private static OmEquityShape BuildShape(List<DateTime> tradingDays, Dictionary<DateTime, double> dailyProfit, OmQuantThresholds th)
        {
            OmEquityShape s = new OmEquityShape();
            // peak starts at 0 but is overwritten on the first day, so a curve that opens negative
            // takes its first value as the peak.
            double running = 0, peak = 0, maxDown = 0;
            int peakDay = -1;

            foreach (DateTime d in tradingDays)
            {
                double p;
                if (dailyProfit.TryGetValue(d, out p)) running += p;
                s.Days.Add(d);
                s.Cumulative.Add(running);
                if (peakDay < 0 || running > peak) { peak = running; peakDay = s.Cumulative.Count - 1; }
                // Daily profits of +100, -50 and +30 give a curve of 100, 50 and 80, a peak of 100
                // at index 0 and a drawdown of 50.
                if (peak - running > maxDown) maxDown = peak - running;
            }

            // Profit on a day that is not in the trading-day list is added to the last point,
            // so the curve ends on the full total.
            HashSet<DateTime> inList = new HashSet<DateTime>(s.Days);
            // The folded-in amount can raise the peak, but MaxDrawdown is not recomputed for it.
            double unlinked = dailyProfit.Where(kv => !inList.Contains(kv.Key)).Sum(kv => kv.Value);
            if (Math.Abs(unlinked) > 0 && s.Cumulative.Count > 0)
            {
                s.Cumulative[s.Cumulative.Count - 1] += unlinked;
                running += unlinked;
                if (running > peak) { peak = running; peakDay = s.Cumulative.Count - 1; }
            }

            s.Final = running;
            s.Peak = peak;
            s.PeakIndex = peakDay;
            s.MaxDrawdown = maxDown;
            // The fraction of the peak given back by the end, floored at 0. A peak of 100 ending
            // at 80 gives 0.2.
            s.GivebackShare = peak > 0 ? Math.Max(0, (peak - running) / peak) : 0;

            int n = s.Cumulative.Count;
            if (s.Final > 0 && n >= 3)
            {
                // With 10 points, firstCut is 4, so the first third ends at index 3. secondCut is
                // 6, so the last third starts after index 5. The shares are only computed when the
                // final total is positive.
                int firstCut = (int)Math.Ceiling(n / 3.0);
                int secondCut = (int)Math.Floor(n * 2 / 3.0);
                s.FirstThirdShare = s.Cumulative[firstCut - 1] / s.Final;
                s.LastThirdShare = (s.Final - s.Cumulative[secondCut - 1]) / s.Final;
                s.FrontLoaded = s.FirstThirdShare >= th.FrontLoadedFirstThird && s.LastThirdShare <= th.FrontLoadedLastThird;
            }
            return s;
        }

        private static double Ratio(double win, double lose)
        {
            // Only wins gives infinity; neither wins nor losses gives NaN; losses with no wins
            // give 0.
            if (lose > 0) return win / lose;
            return win > 0 ? double.PositiveInfinity : double.NaN;
        }

        // ============================================================ the verdict =============

        private static OmVerdict Judge(OmQuantResult r)
        {
            // Each check adds reasons independently, so one window can collect several; the level
            // is decided only at the end.
            OmVerdict v = new OmVerdict();
            OmQuantThresholds th = r.Thresholds;
            // All headline checks use this single window; other windows enter only in the collapse
            // and quiet checks.
            OmWindow w = r.Longest;

            Action<OmVerdictLevel, string, string> add = (sev, code, text) =>
            {
                v.Reasons.Add(new OmReason { Severity = sev, Code = code, Text = text });
            };

            // Also covers a longest window that is unavailable or holds no trades.
            if (w == null || !w.Available || w.N == 0)
            {
                add(OmVerdictLevel.Fail, "NoTrades", "The run returned no trades.");
                v.Level = OmVerdictLevel.Fail;
                return v;
            }

            string period = w.Days + " days";

            if (w.N < th.MinTrades)
                add(OmVerdictLevel.Fail, "FewTrades", "Only " + w.N + " trades in " + period + ": too few to say anything (at least " + th.MinTrades + ").");

            // NaN or at most 1 fails; an infinite factor, meaning no losses, passes.
            if (double.IsNaN(w.ProfitFactor) || w.ProfitFactor <= 1)
                add(OmVerdictLevel.Fail, "NotProfitable", "It does not make money after costs: profit factor " + Pf(w.ProfitFactor) + " over " + period + ".");

            // Share checks against fail before warn, so each measure adds at most one reason.
            Share(add, w.TopTrade, th.TopTradeShareWarn, th.TopTradeShareFail, "TopTrade",
                "One trade (" + w.TopTrade.Label + ") made " + Pct(w.TopTrade.Share) + " of everything the " + w.TopTrade.Of + " winning trades made.");
            Share(add, w.TopDay, th.TopDayShareWarn, th.TopDayShareFail, "TopDay",
                "One day (" + w.TopDay.Label + ") made " + Pct(w.TopDay.Share) + " of everything the " + w.TopDay.Of + " winning days made.");
            Share(add, w.TopSymbolDay, th.TopSymbolDayShareWarn, th.TopSymbolDayShareFail, "TopSymbolDay",
                "One name on one day (" + w.TopSymbolDay.Label + ") made " + Pct(w.TopSymbolDay.Share) + " of what the " + w.TopSymbolDay.Of + " winning name-days made.");

            // Built from values Fill sets only when some day made money.
            string outlierRule = "at least " + Pct(w.OutlierThreshold) + " of the winning days' profit (" + th.OutlierDayMultiple.ToString("0.#", CultureInfo.InvariantCulture) + " times the equal share of " + Pct(w.EqualDayShare) + ")";
            // Fail is tested first, so the warn branch applies only to counts between the two
            // thresholds.
            if (w.OutlierDays.Count >= th.OutlierDaysFail)
                add(OmVerdictLevel.Fail, "OutlierDays", w.OutlierDays.Count + " days each made " + outlierRule + ": the result is a few big days.");
            else if (w.OutlierDays.Count >= th.OutlierDaysWarn)
                add(OmVerdictLevel.Warn, "OutlierDays", w.OutlierDays.Count + " days each made " + outlierRule + ". Finding one big day is not the end of it.");

            if (w.PositiveDays < th.MinPositiveDays)
                add(OmVerdictLevel.Fail, "FewDays", "The profit came from only " + w.PositiveDays + " winning days (at least " + th.MinPositiveDays + ").");

            // Too few profitable names only warns, unlike too few winning days.
            if (w.PositiveSymbols < th.MinSymbols)
                add(OmVerdictLevel.Warn, "FewSymbols", "Only " + w.PositiveSymbols + " names made money (at least " + th.MinSymbols + ").");

            // ---------------------------------------------- winsorization

            string capAbsolute = "$" + th.WinsorCapPerShare.ToString("0.##", CultureInfo.InvariantCulture) + " a share";
            string capPercent = th.WinsorCapPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%";
            // The dollar cap and the percent cap are judged separately and can each add a reason.
            CheckCap(add, w.ProfitFactor, w.WinsorizedProfitFactor, "cap every move at " + capAbsolute, th.WinsorGapWarn);
            CheckCap(add, w.PercentProfitFactor, w.WinsorizedPercentProfitFactor, "cap every move at " + capPercent + " of its price", th.WinsorGapWarn);

            // ---------------------------------------------- the shorter windows

            foreach (OmWindow shorter in r.Windows.Where(x => x != w && x.Available && x.Days < w.Days))
            {
                if (shorter.N == 0) continue;
                // Skipped when the longest window already failed on profit, or the shorter factor
                // is NaN.
                if (!(w.ProfitFactor > 1) || double.IsNaN(shorter.ProfitFactor)) continue;

                // An infinite longest factor turns into NaN here, so only the absolute below-1
                // test can fire.
                double wPf = double.IsInfinity(w.ProfitFactor) ? double.NaN : w.ProfitFactor;
                string what = "Over the last " + shorter.Days + " days the profit factor is " + Pf(shorter.ProfitFactor) + " against "
                            + Pf(w.ProfitFactor) + " over " + w.Days + ": the longer result may be old outliers or an old regime.";

                // With a longest factor of 2, a fail ratio of 0.5 and a warn ratio of 0.75: 0.9
                // fails as losing money, 0.95 would not be reached, 1.2 is under 1.5 and warns,
                // and 1.6 passes.
                if (shorter.ProfitFactor < 1)
                    add(OmVerdictLevel.Fail, "Collapse", "Over the last " + shorter.Days + " days it loses money (profit factor " + Pf(shorter.ProfitFactor) + ") against " + Pf(w.ProfitFactor) + " over " + w.Days + ".");
                else if (!double.IsNaN(wPf) && shorter.ProfitFactor < th.CollapseFailRatio * wPf)
                    add(OmVerdictLevel.Fail, "Collapse", what);
                else if (!double.IsNaN(wPf) && shorter.ProfitFactor < th.CollapseWarnRatio * wPf)
                    add(OmVerdictLevel.Warn, "Collapse", what);
            }

            // ---------------------------------------------- the shape

            if (w.Shape.FrontLoaded)
                add(OmVerdictLevel.Warn, "FrontLoaded", "Most of the profit (" + Pct(w.Shape.FirstThirdShare) + ") came in the first third of the period and the last third added almost nothing.");

            // ---------------------------------------------- the later trading days

            if (r.Split.Available && r.Split.OutOfSample.N > 0)
            {
                double pfEarly = r.Split.InSample.ProfitFactor;
                double pfLate = r.Split.OutOfSample.ProfitFactor;
                // Comparisons with NaN are false, so an undefined factor on either side adds
                // nothing here.
                if (pfEarly > 1 && pfLate < 1)
                    add(OmVerdictLevel.Fail, "OutOfSample", "The later " + r.Split.OutOfSample.TradingDays + " days lose money (profit factor " + Pf(pfLate) + ") where the earlier " + r.Split.InSample.TradingDays + " made it (" + Pf(pfEarly) + ").");
                else if (!double.IsNaN(r.Split.Ratio) && r.Split.Ratio < th.OutOfSampleWarnRatio)
                    add(OmVerdictLevel.Warn, "OutOfSample", "The later " + r.Split.OutOfSample.TradingDays + " days have a profit factor of " + Pf(pfLate) + " against " + Pf(pfEarly) + " for the earlier " + r.Split.InSample.TradingDays + ".");
            }

            // ---------------------------------------------- the activity

            if (w.TradingDays > 0 && w.ActiveDayFraction < th.MinActiveDayFraction)
                add(OmVerdictLevel.Warn, "Sparse", "It traded on only " + w.ActiveDays + " of " + w.TradingDays + " days.");

            // The shortest recent window of at least five trading days: a rule that entered on
            // most days over the whole period but on few of the recent ones may have stopped firing.
            OmWindow recent = r.Windows.Where(x => x.Available && x.Days < w.Days && x.TradingDays >= 5)
                                       .OrderBy(x => x.Days).FirstOrDefault();
            // Measures whether recent silence contrasts with a history of near-daily entries.
            if (recent != null && w.TradingDays > 0)
            {
                double entriesPerDay = (double)w.EntryDays / w.TradingDays;
                double recentQuiet = (double)recent.DaysWithNoEntries / recent.TradingDays;
                // The 0.75 bar means entries on at least three of every four trading days over the
                // longest window.
                if (entriesPerDay >= 0.75 && recentQuiet >= th.QuietShareWarn)
                    add(OmVerdictLevel.Warn, "Quiet", "In the last " + recent.TradingDays + " days it entered nothing on " + recent.DaysWithNoEntries + " of them, where over " + w.TradingDays + " days it entered on " + w.EntryDays + ": it may have stopped firing.");
            }

            // Pass only with no reasons; any Fail reason makes Fail; otherwise Warn.
            v.Level = v.Reasons.Count == 0 ? OmVerdictLevel.Pass
                    : v.Reasons.Any(x => x.Severity == OmVerdictLevel.Fail) ? OmVerdictLevel.Fail : OmVerdictLevel.Warn;
            return v;
        }

        private static void CheckCap(Action<OmVerdictLevel, string, string> add, double raw, double capped, string what, double gapWarn)
        {
            // Nothing is said when either factor is undefined.
            if (double.IsNaN(raw) || double.IsNaN(capped)) return;
            // Fails when capping alone turns a profitable result unprofitable.
            if (capped <= 1 && raw > 1)
                add(OmVerdictLevel.Fail, "Winsorized", "If you " + what + " the profit factor falls from " + Pf(raw) + " to " + Pf(capped) + ": it is the big moves, and nothing else.");
            else if (!double.IsInfinity(raw) && capped > 0 && raw / capped >= gapWarn)
                add(OmVerdictLevel.Warn, "Winsorized", "If you " + what + " the profit factor falls from " + Pf(raw) + " to " + Pf(capped) + ": the result leans on a few big moves.");
        }

        private static void Share(Action<OmVerdictLevel, string, string> add, OmShare share, double warn, double fail, string code, string text)
        {
            // A NaN share means nothing positive to divide by, so no reason is added.
            if (double.IsNaN(share.Share)) return;
            if (share.Share >= fail) add(OmVerdictLevel.Fail, code, text);
            else if (share.Share >= warn) add(OmVerdictLevel.Warn, code, text);
        }

        // ============================================================ reporting ===============

        public static string Pf(double value)
        {
            if (double.IsNaN(value)) return "n/a";
            // Infinity comes from Ratio when there were wins and no losses.
            if (double.IsPositiveInfinity(value)) return "no losses";
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string Pct(double fraction)
        {
            // Shows a fraction as a whole percent, so 0.347 becomes "35%".
            return double.IsNaN(fraction) ? "n/a" : (fraction * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
        }
    }
}
