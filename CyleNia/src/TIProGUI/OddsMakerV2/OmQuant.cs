/*
 * Turns a list of trades into a pass, warn or fail verdict on whether their edge holds up. Analyze
 * sizes each trade, picks an anchor day and builds one window per requested length by walking back
 * that many trading days from the anchor. Fill gives each window its profit factors, concentration
 * shares and equity curve. The window the result reports as longest is then cut into an earlier
 * and a later part. Judge runs last, because it reads the windows, the split and the thresholds
 * copy stored on the result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
	/// <summary>
	/// The quantitative verdict the UI shows under an equity curve: is this edge
	/// real or is it a couple of lucky days in a round number?
	/// </summary>
	public static class OmQuant
	{
		// ------------------------------------------------------------------ entry

		public static OmQuantResult Analyze(IReadOnlyList<OmTrade> trades, OmSizing sizing, OmQuantThresholds thresholds, int runDays, Func<DateTime, bool>isClosed = null, DateTime? lastEntryDay = null)
		{
			// A null thresholds object falls back to the defaults, so every later step can read
			// thresholds without a null check.
			if (thresholds == null)     thresholds = new OmQuantThresholds();
			// The result keeps what thresholds.Clone() returns rather than the caller's instance,
			// and Judge reads its thresholds from there.
			var result = new OmQuantResult() {Thresholds = thresholds.Clone(), RunDays = runDays, ByExitDay = sizing.UseExitDay};
			// No trades skips every window and Judge, returning Fail with the single NoTrades
			// reason.
			if (trades == null || trades.Count == 0)
			{
				result.Verdict.Level = OmVerdictLevel.Fail;
				result.Verdict.Reasons.Add(new OmReason() {Severity = OmVerdictLevel.Fail, Code = "NoTrades", Text = "The run returned no trades."});
				return result;
			}

			// This writes into the caller's trade objects, so after the call they carry the share
			// counts of this sizing. Fill reads Shares for its capped profits.
			foreach (var trade in trades)
				trade.Shares = sizing.SharesFor(trade.EntryPrice);

			// The anchor is the last day the run could have entered. It has to be the
			// run's own end, because the newest trading day may not be in the file at
			// all and the windows must not silently start a day early.
			var latest = trades.Max(t => t.EntryDay);
			// A supplied last entry day wins only when it is on or after the newest entry.
			// Example: newest entry on a Friday and lastEntryDay the next Monday gives a Monday
			// anchor, so the windows end on a day with no trades instead of dropping it.
			var anchor = lastEntryDay != null && lastEntryDay.Value.Date >= latest ? lastEntryDay.Value.Date : latest;
			// Marks the fallback to the newest entry, which happens when no day was given or the
			// given day is earlier than that entry.
			result.AnchorInferred = lastEntryDay == null || lastEntryDay.Value.Date < latest;
			result.AnchorDay      = anchor;

			// Non-positive window lengths are dropped. The run length is added as a window of its
			// own, so the whole run is always measured when runDays is positive.
			var sizes = thresholds.WindowDays.Where(d => d > 0).ToList();
			if (runDays > 0 && !sizes.Contains(runDays)) sizes.Add(runDays);

			// Example: WindowDays {5, 20, 60} with runDays 40 gives windows 5, 20, 40 and 60 in
			// that order. The 60 window is longer than the run, so it is built as unavailable and
			// left empty.
			foreach (var days in sizes.Distinct().OrderBy(d => d))
				result.Windows.Add(BuildWindow(trades, sizing, thresholds, days, available: runDays <= 0 || days <= runDays, anchor: anchor, isClosed: isClosed));

			var whole = result.Longest;
			result.Split   = BuildSplit(whole, sizing, thresholds, isClosed);
			// Judge has to come after the windows and the split are stored, because it reads both
			// from the result.
			result.Verdict = Judge(result);
			return result;
		}

		// ------------------------------------------------------------------ the calendar

		/// <summary>
		/// The trading days ending at <paramref name="last"/>, walking back. This
		/// counts trading days and not calendar days. The weekend is always skipped;
		/// a day the closed calendar holds is skipped too, except
		/// <paramref name="last"/> itself. With no calendar only the weekend is
		/// skipped.
		/// </summary>
		public static List<DateTime> TradingDaysBack(DateTime last, int count, Func<DateTime, bool>isClosed = null)
		{
			var result = new List<DateTime>();
			var day    = last.Date;
			var guard  = 0;
			// The guard caps the walk at count*3+30 calendar days, so a calendar that reports
			// every day closed cannot loop forever. In that case fewer than count days come back,
			// and a count of zero or less returns an empty list.
			while (result.Count < count && guard++ < count * 3 + 30)
			{
				var weekend = day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday;
				// The last day is exempt from the closed calendar but not from the weekend check.
				// Example: last on a Saturday with count 3 gives Wednesday, Thursday and Friday.
				var holiday = day != last.Date && isClosed != null && isClosed(day);
				if (!weekend && !holiday)
					result.Add(day);
				day = day.AddDays(-1);
			}
			// Days are collected newest first, and the reversal hands callers oldest-first order,
			// which the equity curve and the split rely on.
			result.Reverse();
			return result;
		}

		// ------------------------------------------------------------------ the windows

		static OmWindow BuildWindow(IReadOnlyList<OmTrade> all, OmSizing sizing, OmQuantThresholds th, int days, bool available, DateTime anchor, Func<DateTime, bool>isClosed)
		{
			var window = new OmWindow() {Days = days, Available = available};
			// An unavailable window keeps zero trades and no From or To, which Judge and
			// BuildSplit test through Available.
			if (!available)
				return window;

			// Take the last <days> trading days first and then their trades, so the
			// window is exactly that many days even when some of them made no trade.
			var tradingDays = TradingDaysBack(anchor, days, isClosed);
			window.TradingDays = tradingDays.Count;
			if (tradingDays.Count == 0)
				return window;

			window.From = tradingDays[0];
			window.To   = tradingDays[tradingDays.Count - 1];
			// Trades are chosen by entry day even when the sizing books profit on exit days. A
			// weekend entry between From and To is still included.
			window.Trades = all.Where(t => t.EntryDay >= window.From && t.EntryDay <= window.To).OrderBy(t => t.EntryTime).ToList();

			Fill(window, tradingDays, sizing, th);
			return window;
		}

		static OmSplit BuildSplit(OmWindow whole, OmSizing sizing, OmQuantThresholds th, Func<DateTime, bool>isClosed)
		{
			var split = new OmSplit();
			// Fewer than six trading days, or no trades, leaves the split unavailable, and Judge
			// then skips the out-of-sample check.
			if (whole == null || !whole.Available || whole.TradingDays < 6 || whole.Trades.Count == 0)
				return split;

			// Split the actual trading days, not the calendar days between the ends.
			var tradingDays = TradingDaysBack(whole.To, whole.TradingDays, isClosed);
			// The cut is clamped to between 1 and count-1, so both parts always get at least one
			// day. Example: 20 days with an in-sample share of 0.7 gives floor(14) = 14 earlier
			// days and 6 later ones.
			var cut    = Math.Max(1, Math.Min(tradingDays.Count - 1, (int) Math.Floor(tradingDays.Count * th.InSampleShare)));
			var early  = tradingDays.Take(cut).ToList();
			var late   = tradingDays.Skip(cut).ToList();
			split.SplitDay = late[0];

			split.InSample    = new OmWindow() {Available = true, Days = early.Count, TradingDays = early.Count, From = early[0], To = early[early.Count - 1]};
			split.OutOfSample = new OmWindow() {Available = true, Days = late.Count,  TradingDays = late.Count,  From = late[0],  To = late[late.Count - 1]};
			split.InSample.Trades    = whole.Trades.Where(t => t.EntryDay >= split.InSample.From    && t.EntryDay <= split.InSample.To).ToList();
			split.OutOfSample.Trades = whole.Trades.Where(t => t.EntryDay >= split.OutOfSample.From && t.EntryDay <= split.OutOfSample.To).ToList();

			Fill(split.InSample,    early, sizing, th);
			Fill(split.OutOfSample, late,  sizing, th);
			split.Available = true;

			// A ratio is taken only when the earlier profit factor is finite and positive and
			// neither factor is NaN. A later part with no losses gives an infinite ratio.
			if (!double.IsNaN(split.InSample.ProfitFactor) && !double.IsNaN(split.OutOfSample.ProfitFactor) && !double.IsInfinity(split.InSample.ProfitFactor) && split.InSample.ProfitFactor > 0)
				split.Ratio = split.OutOfSample.ProfitFactor / split.InSample.ProfitFactor;
			return split;
		}

		/// <summary>
		/// Fills one window's statistics from its already chosen trades. tradingDays sets the
		/// equity curve's x-axis, with days that have no trades counted as zero.
		/// </summary>
		static void Fill(OmWindow w, List<DateTime> tradingDays, OmSizing sizing, OmQuantThresholds th)
		{
			var commission = sizing.RoundTripCommission;
			var slip       = sizing.SlippagePerShare;
			Func<OmTrade, double> net   = t => t.Net(commission, slip);
			Func<OmTrade, DateTime> dayOf = t => sizing.UseExitDay ? t.ExitDay : t.EntryDay;

			w.N = w.Trades.Count;
			// An empty window keeps its defaults. Every First and Max below needs at least one
			// trade.
			if (w.N == 0)
				return;

			w.Winners       = w.Trades.Count(t => net(t) > 0);
			w.WinRatePercent = w.N > 0 ? w.Winners * 100.0 / w.N : 0;

			// A trade that nets exactly zero counts as neither win nor loss, so it adds nothing to
			// the profit factor or to Net.
			var win  = w.Trades.Where(t => net(t) > 0).Sum(net);
			var lose = -w.Trades.Where(t => net(t) < 0).Sum(net);
			w.ProfitFactor = Ratio(win, lose);
			w.Net          = win - lose;
			// Without a positive starting equity the return is NaN rather than a division by zero.
			w.ReturnPercent = sizing.StartingEquity > 0 ? w.Net / sizing.StartingEquity * 100.0 : double.NaN;

			// Expectancy averages the raw MovePercent, not the cost-adjusted net used by the
			// profit factor.
			w.ExpectancyPercent = w.Trades.Average(t => t.MovePercent);
			var winners = w.Winners;
			var losers  = w.Trades.Count(t => net(t) < 0);
			w.AverageWinner = winners > 0 ? win / winners : 0;
			// AverageLoser comes out negative, since lose was made positive above.
			w.AverageLoser  = losers  > 0 ? -lose / losers : 0;

			w.MaxWinPerShare = w.Trades.Max(t => t.MovePerShare);

			var cap = th.WinsorCapPerShare;
			Func<OmTrade, double> capped = t =>
			{
				// Each per-share move is clamped to plus or minus the cap before costs. Example:
				// cap 1.00, move 3.50, 100 shares, commission 2 and slippage 0.01 give 100 - 2 - 1
				// = 97 instead of 347.
				var perShare = Math.Max(-cap, Math.Min(cap, t.MovePerShare));
				return perShare * t.Shares - commission - slip * t.Shares;
			};
			var cappedWin  = w.Trades.Where(t => capped(t) > 0).Sum(capped);
			var cappedLose = -w.Trades.Where(t => capped(t) < 0).Sum(capped);
			w.WinsorizedProfitFactor = Ratio(cappedWin, cappedLose);

			// The percent profit factor works on MovePercent with no costs at all, so it is
			// comparable across prices but not with the dollar figures.
			var pctWin  = w.Trades.Where(t => t.MovePercent > 0).Sum(t => t.MovePercent);
			var pctLose = -w.Trades.Where(t => t.MovePercent < 0).Sum(t => t.MovePercent);
			w.PercentProfitFactor = Ratio(pctWin, pctLose);
			var pctCap = th.WinsorCapPercent;
			Func<OmTrade, double> pctCapped = t => Math.Max(-pctCap, Math.Min(pctCap, t.MovePercent));
			w.WinsorizedPercentProfitFactor = Ratio(
				w.Trades.Where(t => pctCapped(t) > 0).Sum(pctCapped),
				-w.Trades.Where(t => pctCapped(t) < 0).Sum(pctCapped));

			// Concentration. Which single trade was the result: its net over the winners.
			var winTotal   = win;
			// The highest net trade is taken even when it lost. Math.Max then gives it a share of
			// zero, and no winners at all gives NaN, which Share in Judge skips.
			var topTrade   = w.Trades.OrderByDescending(net).First();
			w.TopTrade     = new OmShare()
			{
				Amount = net(topTrade),
				Share  = winTotal > 0 ? Math.Max(0, net(topTrade)) / winTotal : double.NaN,
				Of     = w.Winners,
				Total  = winTotal,
				Label  = topTrade.Symbol + " " + topTrade.EntryDay.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
				Day    = dayOf(topTrade),
				Symbol = topTrade.Symbol,
			};

			// Days are keyed by entry or exit day according to sizing.UseExitDay, the same key the
			// equity curve below uses.
			var byDay = w.Trades.GroupBy(dayOf).ToList().Select(g => new {Day = g.Key, Profit = g.Sum(net), Count = g.Count(), Items = g.ToList()}).ToList();
			var positiveDays = byDay.Where(d => d.Profit > 0).Sum(d => d.Profit);
			w.ActiveDays      = byDay.Count;
			w.PositiveDays    = byDay.Count(d => d.Profit > 0);
			// EntryDays always counts entry days, whatever UseExitDay says. Judge's Quiet check
			// compares it with TradingDays.
			w.EntryDays       = w.Trades.Select(t => t.EntryDay).Distinct().Count();

			var topDay = byDay.OrderByDescending(d => d.Profit).First();
			w.TopDay = new OmShare()
			{
				Amount = topDay.Profit,
				Share  = positiveDays > 0 ? Math.Max(0, topDay.Profit) / positiveDays : double.NaN,
				Of     = w.PositiveDays,
				Total  = positiveDays,
				Label  = topDay.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
				Day    = topDay.Day,
			};

			if (positiveDays > 0)
			{
				w.EqualDayShare   = 1.0 / w.PositiveDays;
				// A day is an outlier when its share of the winning days' profit reaches a
				// multiple of the equal share, capped at the whole. Example: 10 winning days and a
				// multiple of 3 give 0.1 × 3 = 0.3, so a day making 35% is listed.
				w.OutlierThreshold = Math.Min(1.0, th.OutlierDayMultiple * w.EqualDayShare);
				foreach (var d in byDay.Where(d => d.Profit > 0 && d.Profit / positiveDays >= w.OutlierThreshold).OrderByDescending(d => d.Profit))
				{
					// For each outlier day the symbol with the largest net that day is recorded as
					// its driver.
					var leader = d.Items.GroupBy(t => t.Symbol).Select(g => new {Symbol = g.Key, Profit = g.Sum(net)}).OrderByDescending(s => s.Profit).First();
					w.OutlierDays.Add(new OmOutlierDay() {Day = d.Day, Profit = d.Profit, Share = d.Profit / positiveDays, Trades = d.Count, TopSymbol = leader.Symbol, TopSymbolProfit = leader.Profit});
				}
				var topTwo = byDay.Where(d => d.Profit > 0).OrderByDescending(d => d.Profit).Take(2).Sum(d => d.Profit);
				w.TopTwoDayShare = topTwo / positiveDays;
			}

			// Symbol-days, for the same concentration question on a finer cut.
			var bySymbolDay = w.Trades.GroupBy(t => new {t.Symbol, Day = dayOf(t)}).Select(g => new {g.Key.Symbol, g.Key.Day, Profit = g.Sum(net)}).ToList();
			var positiveSymbolDays = bySymbolDay.Where(s => s.Profit > 0).Sum(s => s.Profit);
			// Symbol-days repeat the same largest-share test at the level of one name on one day.
			var topSymbolDay = bySymbolDay.OrderByDescending(s => s.Profit).First();
			w.TopSymbolDay = new OmShare()
			{
				Amount = topSymbolDay.Profit,
				Share  = positiveSymbolDays > 0 ? Math.Max(0, topSymbolDay.Profit) / positiveSymbolDays : double.NaN,
				Of     = bySymbolDay.Count(s => s.Profit > 0),
				Total  = positiveSymbolDays,
				Label  = topSymbolDay.Symbol + "|" + topSymbolDay.Day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
				Day    = topSymbolDay.Day,
				Symbol = topSymbolDay.Symbol,
			};

			var bySymbol = w.Trades.GroupBy(t => t.Symbol).Select(g => new {Symbol = g.Key, Profit = g.Sum(net)}).ToList();
			var positiveSymbols = bySymbol.Where(s => s.Profit > 0).Sum(s => s.Profit);
			w.Symbols         = bySymbol.Count;
			w.PositiveSymbols = bySymbol.Count(s => s.Profit > 0);
			var topSymbol      = bySymbol.OrderByDescending(s => s.Profit).First();
			w.TopSymbol = new OmShare()
			{
				Amount = topSymbol.Profit,
				Share  = positiveSymbols > 0 ? Math.Max(0, topSymbol.Profit) / positiveSymbols : double.NaN,
				Of     = w.PositiveSymbols,
				Total  = positiveSymbols,
				Label  = topSymbol.Symbol,
				Symbol = topSymbol.Symbol,
			};

			// Day by day over the requested range, counting a no-trade day as zero.
			// A trade is charged on its entry day, or on its exit day when the sizing
			// says so.
			var dayProfit = byDay.ToDictionary(d => d.Day, d => (double) d.Profit);
			w.Shape = new OmEquityShape();
			var cumulative = 0.0;
			var peak       = 0.0;
			var drawdown   = 0.0;
			// peakIndex starting at -1 makes the first day the initial peak even when it is
			// negative. Drawdown is then measured from there.
			var peakIndex  = -1;
			foreach (var day in tradingDays)
			{
				if (dayProfit.TryGetValue(day, out var p)) cumulative += p;
				w.Shape.Days.Add(day);
				w.Shape.Cumulative.Add(cumulative);
				if (peakIndex < 0 || cumulative > peak) { peak = cumulative; peakIndex = w.Shape.Cumulative.Count - 1; }
				if (peak - cumulative > drawdown)        drawdown = peak - cumulative;
			}

			// A trade booked on a day that is not on the run's calendar is still real
			// profit on this book, so fold it into the last analysed day and let the
			// end state catch up.
			var onCurve = new HashSet<DateTime>(w.Shape.Days);
			// Profit keyed to a day that is not in tradingDays, such as an exit after the window's
			// end or on a weekend, sits in dayProfit but never reaches the curve.
			var rest     = dayProfit.Where(kv => !onCurve.Contains(kv.Key)).Sum(kv => kv.Value);
			if (Math.Abs(rest) > 0 && w.Shape.Cumulative.Count > 0)
			{
				// The fold moves the final point and can raise the peak, but drawdown is not
				// recomputed for it.
				w.Shape.Cumulative[w.Shape.Cumulative.Count - 1] += rest;
				cumulative += rest;
				if (cumulative > peak) { peak = cumulative; peakIndex = w.Shape.Cumulative.Count - 1; }
			}

			w.Shape.Final          = cumulative;
			w.Shape.Peak           = peak;
			w.Shape.PeakIndex      = peakIndex;
			w.Shape.MaxDrawdown    = drawdown;
			// Giveback is the fraction of the peak lost by the end. Example: peak 1000 and final
			// 600 give 0.4. A peak of zero or less gives 0.
			w.Shape.GivebackShare  = peak > 0 ? Math.Max(0, (peak - cumulative) / peak) : 0;

			var n = w.Shape.Cumulative.Count;
			if (w.Shape.Final > 0 && n >= 3)
			{
				// Example: n = 10 gives third = ceil(3.33) = 4 and upTo = floor(6.67) = 6. The
				// first-third share reads Cumulative[3] and the last third is Final minus
				// Cumulative[5]. Both need a positive Final to be meaningful.
				var third = (int) Math.Ceiling(n / 3.0);
				var upTo  = (int) Math.Floor(n * 2 / 3.0);
				w.Shape.FirstThirdShare = w.Shape.Cumulative[third - 1] / w.Shape.Final;
				w.Shape.LastThirdShare  = (w.Shape.Final - w.Shape.Cumulative[upTo - 1]) / w.Shape.Final;
				w.Shape.FrontLoaded     = w.Shape.FirstThirdShare >= th.FrontLoadedFirstThird && w.Shape.LastThirdShare <= th.FrontLoadedLastThird;
			}

			if (tradingDays.Count > 0)
			{
				var counts   = w.Trades.GroupBy(t => t.EntryDay).ToDictionary(g => g.Key, g => g.Count());
				// Every trading day gets an entry count, with zero on days without trades, so
				// quiet days raise the spread.
				var series   = tradingDays.Select(d => counts.ContainsKey(d) ? (double) counts[d] : 0).ToList();
				var mean     = series.Average();
				var variance = series.Sum(v => (v - mean) * (v - mean)) / series.Count;
				// Population standard deviation over the mean. Example: counts 0, 2 and 4 give
				// mean 2, variance 8/3, deviation about 1.63 and a coefficient of about 0.82.
				w.DailyCountCv = mean > 0 ? Math.Sqrt(variance) / mean : 0;
			}
		}

		/// <summary>
		/// Losses give a plain ratio. Wins with no losses give positive infinity, and neither wins
		/// nor losses gives NaN, which Pf prints as "n/a".
		/// </summary>
		static double Ratio(double win, double lose) =>
			lose > 0 ? win / lose : (win > 0 ? double.PositiveInfinity : double.NaN);

		// ------------------------------------------------------------------ the verdict

		static OmVerdict Judge(OmQuantResult r)
		{
			// Every check appends a reason, and the final level is derived from them all at the
			// end, so the checks can run in any order.
			var verdict = new OmVerdict();
			var th      = r.Thresholds;
			var longest = r.Longest;
			Action<OmVerdictLevel, string, string> add = (sev, code, text) => verdict.Reasons.Add(new OmReason() {Severity = sev, Code = code, Text = text});

			// Checked again here because the longest window can be empty even when Analyze
			// received trades, for example when no trade falls inside its trading days.
			if (longest == null || !longest.Available || longest.N == 0)
			{
				add(OmVerdictLevel.Fail, "NoTrades", "The run returned no trades.");
				verdict.Level = OmVerdictLevel.Fail;
				return verdict;
			}

			var span = longest.Days + " days";

			if (longest.N < th.MinTrades)
				add(OmVerdictLevel.Fail, "FewTrades", "Only " + longest.N + " trades in " + span + ": too few to say anything (at least " + th.MinTrades + ").");

			// NaN fails as not profitable, while an infinite factor, from wins with no losses,
			// passes.
			if (double.IsNaN(longest.ProfitFactor) || longest.ProfitFactor <= 1)
				add(OmVerdictLevel.Fail, "NotProfitable", "It does not make money after costs: profit factor " + Pf(longest.ProfitFactor) + " over " + span + ".");

			Share(add, longest.TopTrade, th.TopTradeShareWarn, th.TopTradeShareFail, "TopTrade",
				"One trade (" + longest.TopTrade.Label + ") made " + Pct(longest.TopTrade.Share) + " of everything the " + longest.TopTrade.Of + " winning trades made.");
			Share(add, longest.TopDay, th.TopDayShareWarn, th.TopDayShareFail, "TopDay",
				"One day (" + longest.TopDay.Label + ") made " + Pct(longest.TopDay.Share) + " of everything the " + longest.TopDay.Of + " winning days made.");
			Share(add, longest.TopSymbolDay, th.TopSymbolDayShareWarn, th.TopSymbolDayShareFail, "TopSymbolDay",
				"One name on one day (" + longest.TopSymbolDay.Label + ") made " + Pct(longest.TopSymbolDay.Share) + " of what the " + longest.TopSymbolDay.Of + " winning name-days made.");

			var outlierWhat = "at least " + Pct(longest.OutlierThreshold) + " of the winning days' profit (" + th.OutlierDayMultiple.ToString("0.#", CultureInfo.InvariantCulture) + " times the equal share of " + Pct(longest.EqualDayShare) + ")";
			// The fail count is tested before the warn count, so a fail hides the matching
			// warning.
			if (longest.OutlierDays.Count >= th.OutlierDaysFail)
				add(OmVerdictLevel.Fail, "OutlierDays", longest.OutlierDays.Count + " days each made " + outlierWhat + ": the result is a few big days.");
			else if (longest.OutlierDays.Count >= th.OutlierDaysWarn)
				add(OmVerdictLevel.Warn, "OutlierDays", longest.OutlierDays.Count + " days each made " + outlierWhat + ". Finding one big day is not the end of it.");

			if (longest.PositiveDays < th.MinPositiveDays)
				add(OmVerdictLevel.Fail, "FewDays", "The profit came from only " + longest.PositiveDays + " winning days (at least " + th.MinPositiveDays + ").");
			if (longest.PositiveSymbols < th.MinSymbols)
				add(OmVerdictLevel.Warn, "FewSymbols", "Only " + longest.PositiveSymbols + " names made money (at least " + th.MinSymbols + ").");

			// How much of it is the big moves. The cap is stated in the reason so a
			// number that could be read either way is never quoted without one.
			var capDollars = "$" + th.WinsorCapPerShare.ToString("0.##", CultureInfo.InvariantCulture) + " a share";
			var capPercent = th.WinsorCapPercent.ToString("0.##", CultureInfo.InvariantCulture) + "%";
			CheckCap(add, longest.ProfitFactor, longest.WinsorizedProfitFactor, "cap every move at " + capDollars, th.WinsorGapWarn);
			CheckCap(add, longest.PercentProfitFactor, longest.WinsorizedPercentProfitFactor, "cap every move at " + capPercent + " of its price", th.WinsorGapWarn);

			// Is it holding. A shorter window with a weaker edge is normal; a shorter
			// window that flips below breakeven is the strategy going stale.
			foreach (var window in r.Windows.Where(x => x != longest && x.Available && x.Days < longest.Days))
			{
				// Windows are skipped when the longest window is not itself profitable, because a
				// collapse compares against a positive baseline. A NaN longest factor also fails
				// the > 1 test.
				if (window.N == 0 || !(longest.ProfitFactor > 1) || double.IsNaN(window.ProfitFactor)) continue;
				// An infinite longest factor cannot be scaled by a ratio, so only the outright
				// losing test below applies to it.
				var full = double.IsInfinity(longest.ProfitFactor) ? double.NaN : longest.ProfitFactor;
				var text = "Over the last " + window.Days + " days the profit factor is " + Pf(window.ProfitFactor) + " against " + Pf(longest.ProfitFactor) + " over " + longest.Days + ": the longer result may be old outliers or an old regime.";
				if (window.ProfitFactor < 1)
					add(OmVerdictLevel.Fail, "Collapse", "Over the last " + window.Days + " days it loses money (profit factor " + Pf(window.ProfitFactor) + ") against " + Pf(longest.ProfitFactor) + " over " + longest.Days + ".");
				else if (!double.IsNaN(full) && window.ProfitFactor < th.CollapseFailRatio * full)
					add(OmVerdictLevel.Fail, "Collapse", text);
				else if (!double.IsNaN(full) && window.ProfitFactor < th.CollapseWarnRatio * full)
					add(OmVerdictLevel.Warn, "Collapse", text);
			}

			if (longest.Shape.FrontLoaded)
				add(OmVerdictLevel.Warn, "FrontLoaded", "Most of the profit (" + Pct(longest.Shape.FirstThirdShare) + ") came in the first third of the period and the last third added almost nothing.");

			if (r.Split.Available && r.Split.OutOfSample.N > 0)
			{
				var inProfit  = r.Split.InSample.ProfitFactor;
				var outProfit = r.Split.OutOfSample.ProfitFactor;
				// A NaN on either side makes both comparisons false, so this Fail cannot fire on
				// an undefined factor.
				if (inProfit > 1 && outProfit < 1)
					add(OmVerdictLevel.Fail, "OutOfSample", "The later " + r.Split.OutOfSample.TradingDays + " days lose money (profit factor " + Pf(outProfit) + ") where the earlier " + r.Split.InSample.TradingDays + " made it (" + Pf(inProfit) + ").");
				else if (!double.IsNaN(r.Split.Ratio) && r.Split.Ratio < th.OutOfSampleWarnRatio)
					add(OmVerdictLevel.Warn, "OutOfSample", "The later " + r.Split.OutOfSample.TradingDays + " days have a profit factor of " + Pf(outProfit) + " against " + Pf(inProfit) + " for the earlier " + r.Split.InSample.TradingDays + ".");
			}

			if (longest.TradingDays > 0 && longest.ActiveDayFraction < th.MinActiveDayFraction)
				add(OmVerdictLevel.Warn, "Sparse", "It traded on only " + longest.ActiveDays + " of " + longest.TradingDays + " days.");

			// "Did it stop trading": a recent window this quiet, after entering on
			// most days of the whole span, usually means it stopped firing.
			var shorter = r.Windows.Where(x => x.Available && x.Days < longest.Days && x.TradingDays >= 5).OrderBy(x => x.Days).FirstOrDefault();
			// The quiet warning needs the whole span to have entered on at least 75% of its days.
			// Example: entries on 50 of 60 days qualify.
			if (shorter != null && longest.TradingDays > 0 && (double) longest.EntryDays / longest.TradingDays >= 0.75
				&& (double) shorter.DaysWithNoEntries / shorter.TradingDays >= th.QuietShareWarn)
				add(OmVerdictLevel.Warn, "Quiet", "In the last " + shorter.TradingDays + " days it entered nothing on " + shorter.DaysWithNoEntries + " of them, where over " + longest.TradingDays + " days it entered on " + longest.EntryDays + ": it may have stopped firing.");

			// No reasons gives Pass, any Fail reason gives Fail, and warnings alone give Warn.
			verdict.Level = verdict.Reasons.Count == 0 ? OmVerdictLevel.Pass : (verdict.Reasons.Any(a => a.Severity == OmVerdictLevel.Fail) ? OmVerdictLevel.Fail : OmVerdictLevel.Warn);
			return verdict;
		}

		static void CheckCap(Action<OmVerdictLevel, string, string>add, double raw, double capped, string what, double gapWarn)
		{
			if (double.IsNaN(raw) || double.IsNaN(capped)) return;
			// Fail when capping turns a profitable factor into one at or below breakeven.
			// Otherwise Warn when the raw factor divided by the capped one reaches gapWarn; an
			// infinite raw factor skips that ratio.
			if (capped <= 1 && raw > 1)
				add(OmVerdictLevel.Fail, "Winsorized", "If you " + what + " the profit factor falls from " + Pf(raw) + " to " + Pf(capped) + ": it is the big moves, and nothing else.");
			else if (!double.IsInfinity(raw) && capped > 0 && raw / capped >= gapWarn)
				add(OmVerdictLevel.Warn, "Winsorized", "If you " + what + " the profit factor falls from " + Pf(raw) + " to " + Pf(capped) + ": the result leans on a few big moves.");
		}

		static void Share(Action<OmVerdictLevel, string, string>add, OmShare share, double warn, double fail, string code, string text)
		{
			if (double.IsNaN(share.Share)) return;
			// The fail threshold is tested first, so a share past both limits yields one Fail
			// reason and no warning.
			if (share.Share >= fail) add(OmVerdictLevel.Fail, code, text);
			else if (share.Share >= warn) add(OmVerdictLevel.Warn, code, text);
		}

		/// <summary>
		/// Two decimals in invariant culture. Negative infinity gets no special text.
		/// </summary>
		public static string Pf(double value) =>
			double.IsNaN(value) ? "n/a" : double.IsPositiveInfinity(value) ? "no losses" : value.ToString("0.00", CultureInfo.InvariantCulture);
		/// <summary>
		/// Takes a fraction and prints a whole percent. Example: 0.456 gives "46%".
		/// </summary>
		public static string Pct(double fraction) =>
			double.IsNaN(fraction) ? "n/a" : (fraction * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
	}
}
