using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CyleNia.TIProGUI.ChartV2
{
	/// <summary>
	/// The briefing the Holly chat gets about the chart the trader is looking at: the chart itself (prices, shape, levels,
	/// indicators), CyleNia' own data on the same stock, and what CyleNia' own alerts and AI signals have called on the
	/// symbol today.
	/// </summary>
	public static class ChartBriefing
	{
		/// <summary>Upper bound on the length of a briefing.</summary>
		public const int MaxChars = 6000;
		/// <summary>The recent-bars window the shape line reads.</summary>
		public const int RecentBars = 20;
		/// <summary>The rules the answer is held to, stated to the model in the message itself.</summary>
		public const string AnswerRules = "How to answer: start with the answer in plain words, in 3 or 4 short lines a new trader understands. Tell both sides together: the bigger reason (the daily and weekly trend, the levels, what CyleNia' data says) and the intraday risk (where it fails, how far the Smart Stop swing is). Use only the CyleNia data below; if something is not in it, do not guess it. Name a few key prices at most. No tables, no lists of numbers, no raw data.";
		/// <summary>CyleNia' stock volatility code, the "Smart Stop" swing in price.</summary>
		public const string SmartStopCode = "SmartStopD";
		/// <summary>How far behind now a look-alike span ends, in minutes.</summary>
		public const int LookalikeDelayMinutes = 15;

		/// <summary>The message a chart-briefing chat opens with before the trader has typed a question.</summary>
		public static string DefaultQuestion(string symbol)
		{
			return "Read this " + (symbol ?? "").Trim().ToUpperInvariant() + " chart for me.";
		}

		/// <summary>The message the chat sends: the trader's question plus the briefing, with the briefing trimmed
		/// so the whole thing stays within the limit.</summary>
		public static string Message(string question, string briefing, int limit = 10000)
		{
			string head = (string.IsNullOrWhiteSpace(question) ? "Read this chart for me." : question.Trim())
					+ "\n\n" + AnswerRules + "\n\nTrade Ideas chart briefing (from CyleNia' own servers, as of now):\n";
			string text = briefing ?? "";
			// The head is never cut. Only the briefing shrinks, and when the head alone is over
			// the limit the briefing becomes empty while the head is still returned whole.
			if (head.Length + text.Length > limit)
				text = text.Substring(0, Math.Max(0, limit - head.Length));
			return head + text;
		}

		/// <summary>The briefing for one chart, or the empty string when there is nothing on the chart to talk about.</summary>
		public static string Build(ChartBriefingInput input)
		{
			if (input == null || string.IsNullOrWhiteSpace(input.Symbol))
				return "";
			var lines = new List<KeyValuePair<int, string>>();
			Action<int, string> add = delegate(int rank, string text) { if (!string.IsNullOrWhiteSpace(text)) lines.Add(new KeyValuePair<int, string>(rank, text)); };
			// Bars with a non-positive price or with high below low are removed before anything
			// reads them. This keeps the divisions by open, close and range away from zero and
			// negative values.
			ChartBar[] bars = (input.Bars ?? new ChartBar[0]).Where(Valid).ToArray();
			ChartBar[] days = (input.DailyBars ?? new ChartBar[0]).Where(Valid).ToArray();
			// Last price falls back in order: the given last, then the last valid chart bar's
			// close, then the last valid daily close, then 0. A 0 here makes the price line blank
			// and leaves out every percent-from-last figure.
			double last = input.Last > 0 ? input.Last : bars.Length > 0 ? bars[bars.Length - 1].Close : (days.Length > 0 ? days[days.Length - 1].Close : 0);

			add(1, Header(input));
			add(1, PriceLine(input, bars, days, last));
			add(2, Rv(input));
			add(1, RecentLine("Last " + RecentBars + " " + BarWord(input.Minutes) + " bars", bars, RecentBars));
			add(1, LevelsLine(input, bars, last));
			add(1, SmartStopLine(input, last));
			if (input.PipBars != null && input.PipBars.Count > 0)
				add(3, RecentLine("PIP (" + (string.IsNullOrWhiteSpace(input.PipLabel) ? "second chart" : input.PipLabel.Trim()) + ")", input.PipBars.Where(Valid).ToArray(), Math.Min(60, input.PipBars.Count)));
			foreach (string text in BigPicture(days, last))
				add(2, text);
			foreach (string text in MetricLines(input))
				add(4, text);
			foreach (KeyValuePair<int, string> line in AlertLines(input))
				add(line.Key, line.Value);
			foreach (KeyValuePair<int, string> line in AiLines(input, last))
				add(line.Key, line.Value);
			foreach (KeyValuePair<int, string> line in LookalikeLines(input.Lookalike, input.UserZone))
				add(line.Key, line.Value);
			return Fit(lines, MaxChars);
		}

		/// <summary>Drops whole lines, least important first, until the briefing fits; the first line always stays, cut to the limit if need be.</summary>
		public static string Fit(List<KeyValuePair<int, string>> lines, int max)
		{
			var current = new List<KeyValuePair<int, string>>(lines);
			// The loop stops at one line, so the first line is never dropped. With an empty list,
			// Join gives the empty string and the result is empty.
			while (current.Count > 1 && Join(current).Length > max)
			{
				// Rank 1 is the most important and larger ranks are dropped first. Among lines of
				// the worst rank the last one added goes first, so detail lines under a summary
				// are dropped before the summary itself.
				int worst = current.Max(l => l.Key);
				int at = current.FindLastIndex(l => l.Key == worst);
				current.RemoveAt(at);
			}
			string head = Join(current);
			// A single line that is still over the limit is cut at the limit. Nothing is added to
			// mark the cut.
			return head.Length <= max ? head : head.Substring(0, max);
		}

		private static string Join(List<KeyValuePair<int, string>> lines) { return string.Join("\n", lines.Select(l => l.Value)); }

		// --- The chart itself.

		private static bool Valid(ChartBar b) { return b.High > 0 && b.Low > 0 && b.Close > 0 && b.High >= b.Low; }

		private static string Header(ChartBriefingInput input)
		{
			string name = string.IsNullOrWhiteSpace(input.CompanyName) ? "" : " (" + input.CompanyName.Trim() + ")";
			string asOf = input.NowTimeT > 0 ? ", as of " + Clock(input.NowTimeT, input.UserZone, true) : "";
			return "Symbol: " + Ticker(input) + name + ". Chart: " + ChartTimeframes.LongName(input.Minutes) + " bars" + asOf + (input.Delayed ? " (delayed data)" : "") + ".";
		}

		private static string PriceLine(ChartBriefingInput input, ChartBar[] bars, ChartBar[] daily, double last)
		{
			if (last <= 0)
				return "";
			var text = new StringBuilder("Last " + Price(last));
			if (input.PreviousClose > 0)
				text.Append(", " + Signed((last - input.PreviousClose) / input.PreviousClose * 100) + "% vs the prior close " + Price(input.PreviousClose));
			if (TodayRange(input, bars, daily, last, out double high, out double low) && high > low)
				text.Append("; today's range " + Price(low) + "-" + Price(high) + ", at " + Whole((last - low) / (high - low) * 100) + "% of it");
			double? vwap = input.Vwap ?? Vwap(bars, input.Minutes, input.MarketZone, input.NowTimeT);
			if (vwap != null && vwap.Value > 0)
				text.Append("; " + Signed((last - vwap.Value) / vwap.Value * 100) + "% from VWAP " + Price(vwap.Value));
			return text.Append(".").ToString();
		}

		/// <summary>The session's volume figures, in CyleNia' own words (the relative volume is CyleNia' own value, not the chart's).</summary>
		private static string Rv(ChartBriefingInput input)
		{
			if (input.RelativeVolume == null && input.TodayVolume == null)
				return "";
			List<string> parts = new List<string>();
			if (input.RelativeVolume != null)
				parts.Add("relative volume " + input.RelativeVolume.Value.ToString("0.0", CultureInfo.InvariantCulture) + "x (CyleNia, vs normal for the time of day)");
			if (input.TodayVolume != null && input.TodayVolume.Value > 0)
				parts.Add("volume today " + QuoteText.Volume(input.TodayVolume.Value));
			return "Volume: " + string.Join(", ", parts) + ".";
		}

		/// <summary>The session's high and low through the most recent bar (the last price counts on both sides).</summary>
		public static bool TodayRange(ChartBriefingInput input, IList<ChartBar> bars, IList<ChartBar> daily, double last, out double high, out double low)
		{
			high = double.MinValue;
			low = double.MaxValue;
			DateTime today = Day(input.NowTimeT > 0 ? input.NowTimeT : (bars.Count > 0 ? bars[bars.Count - 1].TimeT : 0), input.MarketZone);
			// The daily history's last bar is today's once it exists; otherwise, on intraday charts, today's range is the intraday bars.
			if (daily.Count > 0 && Day(daily[daily.Count - 1].TimeT, input.MarketZone) == today)
			{
				high = daily[daily.Count - 1].High;
				low = daily[daily.Count - 1].Low;
			}
			else if (IsIntraday(input.Minutes))
				foreach (ChartBar bar in bars.Where(b => Day(b.TimeT, input.MarketZone) == today))
				{
					high = Math.Max(high, bar.High);
					low = Math.Min(low, bar.Low);
				}
			// MinValue still here means no bar counted toward today, either because none was from
			// today or because the chart is not intraday. In that case no range is reported.
			if (high == double.MinValue)
				return false;
			// The last price widens the range so the position within it stays between 0 and 100%.
			// For example, a range of 10-12 with last 12.5 becomes 10-12.5, and last sits at 100%.
			if (last > 0)
			{
				high = Math.Max(high, last);
				low = Math.Min(low, last);
			}
			return true;
		}

		/// <summary>VWAP since the current session's open, from what the chart has drawn (intraday charts only).</summary>
		public static double? Vwap(IList<ChartBar> bars, int minutes, TimeZoneInfo zone, double nowTimeT)
		{
			if (!IsIntraday(minutes) || bars == null || bars.Count == 0)
				return null;
			DateTime today = Day(nowTimeT > 0 ? nowTimeT : bars[bars.Count - 1].TimeT, zone);
			double cost = 0, volume = 0;
			foreach (ChartBar bar in bars)
				if (Day(bar.TimeT, zone) == today && bar.Volume > 0)
				{
					// Each bar is weighted by its typical price, (H+L+C)/3. For example, H 11, L
					// 9, C 10 with 1000 shares adds 10000 to cost.
					cost += (bar.High + bar.Low + bar.Close) / 3 * bar.Volume;
					volume += bar.Volume;
				}
			return volume > 0 ? cost / volume : (double?)null;
		}

		/// <summary>One timeframe as plain English: the move across it, the shape, where it closed in its range, and how the volume moved.</summary>
		public static string RecentLine(string label, IList<ChartBar> bars, int count = RecentBars)
		{
			// At least 4 bars are needed so that both the volume halves and the Shape halves hold
			// bars. Take, Skip and Average on an empty set would throw.
			if (bars == null || bars.Count < 4)
				return "";
			int n = Math.Min(count, bars.Count);
			List<ChartBar> recent = bars.Skip(bars.Count - n).ToList();
			double start = recent[0].Open > 0 ? recent[0].Open : recent[0].Close;
			double close = recent[n - 1].Close;
			double move = (close - start) / start * 100;
			string shape = Shape(recent);
			double high = recent.Max(b => b.High), low = recent.Min(b => b.Low);
			string range = high > low ? ", closing at " + Whole((close - low) / (high - low) * 100) + "% of their range " + Price(low) + "-" + Price(high) : "";
			string volume = "";
			// The late group is at most 5 bars and at most half the window. With 20 bars, 15 early
			// bars are compared with 5 late ones; with 4 bars it is 2 against 2.
			int half = Math.Min(5, n / 2);
			double early = recent.Take(n - half).Average(b => b.Volume), late = recent.Skip(n - half).Average(b => b.Volume);
			if (early > 0 && late > 0)
				volume = "; volume of the last " + half + " is " + (late / early).ToString("0.0", CultureInfo.InvariantCulture) + "x the bars before";
			return label + ": " + Signed(move) + "%, " + shape + range + volume + ".";
		}

		/// <summary>Higher highs/lower lows in plain language, from an even split of the window (descriptive, never a prediction).</summary>
		public static string Shape(IList<ChartBar> bars)
		{
			// An odd count puts the extra bar in the second half. Callers pass at least 4 bars (6
			// weeks in BigPicture), so neither half is empty.
			int half = bars.Count / 2;
			double firstHigh = bars.Take(half).Max(b => b.High), secondHigh = bars.Skip(half).Max(b => b.High);
			double firstLow = bars.Take(half).Min(b => b.Low), secondLow = bars.Skip(half).Min(b => b.Low);
			bool up = secondHigh > firstHigh, up2 = secondLow > firstLow;
			if (up && up2)
				return "higher highs and higher lows (up trend)";
			if (!up && !up2)
				return "lower highs and lower lows (down trend)";
			// Equal highs count as not higher, so flat stretches fall into the lower or tightening
			// wording.
			return up ? "higher highs but lower lows (widening, no clear trend)" : "lower highs and higher lows (tightening range)";
		}

		private static string LevelsLine(ChartBriefingInput input, ChartBar[] bars, double last)
		{
			SupportResistanceResult? levels = input.Levels ?? (bars.Length > 0 ? SupportResistance.Find(bars, 0, bars.Length - 1) : (SupportResistanceResult?)null);
			if (levels == null)
				return "";
			var text = new StringBuilder("CyleNia RS levels on this chart: support " + Level(levels.Value.Support, last) + ", resistance " + Level(levels.Value.Resistance, last));
			if (input.InnerLevels != null)
				text.Append("; inner (where price keeps coming back) " + Price(input.InnerLevels.Value.Support.Price) + " and " + Price(input.InnerLevels.Value.Resistance.Price));
			return text.Append(".").ToString();
		}

		private static string Level(PriceLevel level, double last)
		{
			var parts = new List<string>();
			if (level.Touches > 1)
				parts.Add(level.Touches + " touches");
			if (last > 0)
				parts.Add(Signed((level.Price - last) / last * 100) + "% from last");
			return Price(level.Price) + (parts.Count > 0 ? " (" + string.Join(", ", parts) + ")" : "");
		}

		/// <summary>CyleNia' Smart Stop swing for the symbol (the stock's normal distance for a stop), from the metrics.</summary>
		private static string SmartStopLine(ChartBriefingInput input, double last)
		{
			BriefingMetric stop = Find(input, SmartStopCode);
			if (stop == null || stop.Value == null || stop.Value.Value <= 0)
				return "";
			double value = stop.Value.Value;
			string pct = last > 0 ? " (" + (value / last * 100).ToString("0.0", CultureInfo.InvariantCulture) + "% of the price)" : "";
			// Stop prices are shown only when the last price is above the swing, so the long's
			// stop can never be zero or below.
			string ends = last > value ? ": a long's stop near " + Price(last - value) + ", a short's near " + Price(last + value) : "";
			return "CyleNia Smart Stop (the stock's normal swing): " + Price(value) + pct + ends + ".";
		}

		// --- The big picture from the daily bars.

		public static IEnumerable<string> BigPicture(IList<ChartBar> daily, double last)
		{
			if (daily == null || daily.Count < 10)
				yield break;
			double price = last > 0 ? last : daily[daily.Count - 1].Close;
			var positions = new List<string>();
			foreach (int period in new[] { 20, 50, 200 })
				if (daily.Count >= period)
				{
					double average = daily.Skip(daily.Count - period).Average(b => b.Close);
					positions.Add((price >= average ? "above" : "below") + " the " + period + "-day average " + Price(average));
				}
			string slope = "";
			if (daily.Count >= 25)
			{
				double now = daily.Skip(daily.Count - RecentBars).Average(b => b.Close);
				// This is the 20-day average as it stood 5 days ago. A gap of more than 0.2%
				// either way counts as rising or falling. For example, 100 before and 100.3 now
				// reads as rising.
				double before = daily.Skip(daily.Count - 25).Take(RecentBars).Average(b => b.Close);
				slope = now > before * 1.002 ? ", the 20-day rising" : now < before * 0.998 ? ", the 20-day falling" : ", the 20-day flat";
			}
			if (positions.Count > 0)
				yield return "Daily trend: " + string.Join(", ", positions) + slope + ".";
			var weeks = Weeks(daily);
			if (weeks.Count >= 6)
			{
				List<ChartBar> window = weeks.Skip(Math.Max(0, weeks.Count - 8)).ToList();
				double first = window[0].Open, close = window[window.Count - 1].Close;
				yield return "Weekly (last " + window.Count + " weeks): " + Signed((close - first) / first * 100) + "%, " + Shape(window) + ".";
			}
			List<ChartBar> year = daily.Skip(Math.Max(0, daily.Count - 252)).ToList();
			// The current price is folded into the yearly high and low, so a new high reads as
			// 100% of the range and 0.0% from the high.
			double high = Math.Max(year.Max(b => b.High), price), low = Math.Min(year.Min(b => b.Low), price);
			if (high > low)
			{
				// Roughly 252 trading days make a year. Under 240 days, the real day count is
				// named instead of claiming 52 weeks.
				string window = year.Count < 240 ? year.Count + "-day" : "52-week";
				yield return window + " range " + Price(low) + "-" + Price(high) + ": at " + Whole((price - low) / (high - low) * 100) + "% of it, " + Signed((price - high) / high * 100) + "% from the high.";
			}
		}

		public static List<ChartBar> Weeks(IList<ChartBar> daily)
		{
			var weeks = new List<ChartBar>();
			DateTime key = DateTime.MinValue;
			foreach (ChartBar bar in daily)
			{
				DateTime date = ChartBar.ToUtc(bar.TimeT).Date;
				// This steps back to Monday: Sunday (0) goes back 6 days, Monday (1) goes back 0.
				// Weeks are keyed by UTC date, not by the market zone.
				DateTime monday = date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
				if (weeks.Count == 0 || monday != key)
				{
					// A week starts as its first daily bar, so the week's open and time are that
					// day's. Later days in the week widen the high and low, replace the close and
					// add to the volume.
					weeks.Add(bar);
					key = monday;
				}
				else
				{
					ChartBar week = weeks[weeks.Count - 1];
					weeks[weeks.Count - 1] = new ChartBar(week.TimeT, week.Open, Math.Max(week.High, bar.High), Math.Min(week.Low, bar.Low), bar.Close, week.Volume + bar.Volume);
				}
			}
			return weeks;
		}

		// --- CyleNia' own data on this stock.

		private static IEnumerable<string> MetricLines(ChartBriefingInput input)
		{
			// Smart Stop is left out here because it has its own line. Duplicate description and
			// value pairs are collapsed by Distinct.
			List<string> lines = (input.Metrics ?? new BriefingMetric[0]).Where(m => m != null && !string.Equals(m.Code, SmartStopCode, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(m.Text))
					.Select(m => (string.IsNullOrWhiteSpace(m.Description) ? m.Code : m.Description.Trim()) + " " + m.Text.Trim()).Distinct().ToList();
			if (lines.Count > 0)
				yield return "CyleNia data on the company: " + string.Join("; ", lines) + ".";
		}

		private static IEnumerable<KeyValuePair<int, string>> AlertLines(ChartBriefingInput input)
		{
			// Today's alerts only (a stale alert from an earlier day does not speak to this chart), newest first.
			DateTime today = Day(input.NowTimeT, input.MarketZone);
			// Alerts with no time are kept, and every alert is kept when the current time is
			// unknown, because "today" cannot be judged in either case.
			List<ChartAlert> alerts = (input.Alerts ?? new ChartAlert[0]).Where(a => a != null && (a.TimeT <= 0 || input.NowTimeT <= 0 || Day(a.TimeT, input.MarketZone) == today))
					.OrderByDescending(a => a.TimeT).ToList();
			if (alerts.Count == 0)
			{
				// A non-null empty list means alerts were looked up and none came today, which is
				// different from not having the data at all.
				if (input.Alerts != null)
					yield return new KeyValuePair<int, string>(3, "CyleNia alerts on " + Ticker(input) + " today: none so far.");
				yield break;
			}
			string summary = string.Join(", ", alerts.GroupBy(a => string.IsNullOrWhiteSpace(a.Name) ? a.Code : a.Name.Trim()).OrderByDescending(g => g.Count()).Take(8)
					.Select(g => g.Key + " x" + g.Count()));
			yield return new KeyValuePair<int, string>(2, "CyleNia alerts on " + Ticker(input) + " today: " + alerts.Count + " (" + summary + ").");
			foreach (ChartAlert alert in alerts.Take(5))
			{
				string when = alert.TimeT > 0 ? Clock(alert.TimeT, input.UserZone, false) + " " : "";
				string what = string.IsNullOrWhiteSpace(alert.Description) ? alert.Name : alert.Description.Trim();
				yield return new KeyValuePair<int, string>(3, "  " + when + Trim(what, 140));
			}
		}

		private static IEnumerable<KeyValuePair<int, string>> AiLines(ChartBriefingInput input, double last)
		{
			if (!input.AiAllowed || input.AiTrades == null)
				yield break;
			if (input.AiTrades.Count == 0)
				yield break;
			List<AiTrade> trades = input.AiTrades.Where(t => t != null && t.EntryPrice > 0).OrderByDescending(t => t.EntryTimeT).Take(4).ToList();
			if (trades.Count == 0)
				yield break;
			yield return new KeyValuePair<int, string>(2, "Holly AI signals on " + Ticker(input) + " (latest " + trades.Count + "):");
			foreach (AiTrade trade in trades)
			{
				string side = trade.IsLong ? "long" : "short";
				string when = trade.EntryTimeT > 0 ? Clock(trade.EntryTimeT, input.UserZone, true) : "";
				string state;
				if (trade.IsOpen)
				{
					double now = trade.Last > 0 ? trade.Last : last;
					state = now > 0 ? "open, " + Signed((trade.IsLong ? now - trade.EntryPrice : trade.EntryPrice - now) / trade.EntryPrice * 100) + "% now" : "open";
				}
				else
					state = "closed at " + Price(trade.ExitPrice) + ", " + Signed((trade.IsLong ? trade.ExitPrice - trade.EntryPrice : trade.EntryPrice - trade.ExitPrice) / trade.EntryPrice * 100) + "%";
				string name = string.IsNullOrWhiteSpace(trade.Strategy) ? "" : " \"" + Trim(trade.Strategy.Trim(), 50) + "\"";
				// A win rate at or below 1 is taken as a fraction and scaled to a percent, so 0.62
				// and 62 both show as 62%.
				string win = trade.WinRate > 0 ? ", strategy win rate " + Whole(trade.WinRate <= 1 ? trade.WinRate * 100 : trade.WinRate) + "%" : "";
				yield return new KeyValuePair<int, string>(3, "  " + side + name + " " + when + " at " + Price(trade.EntryPrice) + ", " + state + win + ".");
			}
		}

		// --- Stocks Like This, the look-alike watchlist.

		private static IEnumerable<KeyValuePair<int, string>> LookalikeLines(BriefingLookalike look, TimeZoneInfo zone)
		{
			if (look == null || (look.AlertsFired.Count == 0 && look.Filters.Count == 0))
				yield break;
			// The span, with its end in the user's own clock when it is known.
			string span = look.Minutes <= 0 ? "lately"
					: look.EndTimeT > 0 ? "the " + look.Minutes + " minutes to " + Clock(look.EndTimeT, zone, false)
					: "the last " + look.Minutes + " minutes";
			if (look.AlertsFired.Count > 0)
				yield return new KeyValuePair<int, string>(3, "Stocks Like This, " + span + ", alerts fired: " + string.Join(", ",
						look.AlertsFired.OrderByDescending(a => a.Value).Take(6).Select(a => a.Key + " x" + a.Value)) + ".");
			if (look.Filters.Count > 0)
				yield return new KeyValuePair<int, string>(4, "Stocks Like This fingerprint (CyleNia filters, " + span + "): " + string.Join("; ",
						look.Filters.Take(12).Select(f => f.Key + " " + f.Value)) + ".");
		}

		/// <summary>Fingerprints a Stocks Like This profile: the alert conditions that fired, and the filters that define it.
		/// Null when the profile holds neither.</summary>
		public static BriefingLookalike FromStocksLikeThis(OddsMakerV2.OmSlProfile profile, int minutes, double endTimeT = 0)
		{
			if (profile == null || (profile.Alerts.Count == 0 && profile.Filters.Count == 0))
				return null;
			var look = new BriefingLookalike { Minutes = minutes, EndTimeT = endTimeT };
			foreach (OddsMakerV2.OmSlAlert alert in profile.Alerts.Where(a => a.Count > 0))
				look.AlertsFired.Add(new KeyValuePair<string, int>(string.IsNullOrWhiteSpace(alert.Name) ? alert.Code : alert.Name.Trim(), alert.Count));
			// Pick the filters that say what kind of move the stocks around this one are making.
			foreach (string word in LookalikeWords)
				foreach (OddsMakerV2.OmSlFilter f in profile.Filters.Where(f => (f.Name ?? "").IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 && (f.Min.HasValue || f.Max.HasValue)))
				{
					// Filters are taken in LookalikeWords order and each name only once, even when
					// it matches several words. The list stops at 12 filters.
					if (look.Filters.Any(x => x.Key == f.Name.Trim()) || look.Filters.Count >= 12)
						continue;
					// A single value is shown when only one bound is set or when both bounds are
					// equal.
					string range = f.Min.HasValue && f.Max.HasValue && Math.Abs(f.Max.Value - f.Min.Value) > 1e-9 ? Number(f.Min.Value) + " to " + Number(f.Max.Value) : Number((f.Min ?? f.Max).Value);
					look.Filters.Add(new KeyValuePair<string, string>(f.Name.Trim(), range + (string.IsNullOrWhiteSpace(f.Unit) ? "" : " " + f.Unit.Trim())));
				}
			return look.AlertsFired.Count > 0 || look.Filters.Count > 0 ? look : null;
		}

		/// <summary>Where a look-alike span starts: its end, held to at least 15 minutes before now, less its length.</summary>
		public static double LookalikeStart(double endTimeT, double nowTimeT, int minutes)
		{
			// The end is held at least 15 minutes before now. For example, with now 10:00, end
			// 9:55 and 30 minutes, the span starts at 9:15.
			return Math.Min(endTimeT, nowTimeT - LookalikeDelayMinutes * 60) - minutes * 60;
		}

		/// <summary>True when the page text is the Stock Profile page's own Stocks Like This widget.</summary>
		public static bool IsStocksLikeThisProfile(string html)
		{
			return !string.IsNullOrEmpty(html) && (html ?? "").IndexOf("_StocksLikeThisConfig", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>The filter words worth fingerprinting, in order: what kind of move, how big the range, and where it sits.</summary>
		public static readonly string[] LookalikeWords = new[] { "Relative Volume", "Gap", "Change from", "Up from", "Down from", "Position in", "Range", "Float", "Short", "Volatility", "Consolidation", "Volume Today" };

		/// <summary>True when a page that should be the Stock Profile is neither the Stocks Like This widget nor a stock description (the login page instead).</summary>
		public static bool IsLoginPage(string html)
		{
			return !IsStocksLikeThisProfile(html) && (html ?? "").IndexOf("This page describes a stock", StringComparison.OrdinalIgnoreCase) < 0;
		}

		/// <summary>A volume, float, or shares figure the way the filter box shows it (K/M/B).</summary>
		private static string Number(double value)
		{
			double v = Math.Abs(value);
			if (v >= 1e9) return (value / 1e9).ToString("0.##", CultureInfo.InvariantCulture) + "B";
			if (v >= 1e6) return (value / 1e6).ToString("0.##", CultureInfo.InvariantCulture) + "M";
			// Figures from 10,000 up to 1M use K with one decimal, so 12,345 shows as 12.3K. Below
			// 10,000 the number is written in full.
			if (v >= 1e4) return (value / 1e3).ToString("0.#", CultureInfo.InvariantCulture) + "K";
			return value.ToString(v >= 100 ? "0" : "0.##", CultureInfo.InvariantCulture);
		}

		// --- Small helpers.

		private static string Ticker(ChartBriefingInput input) { return (input.Symbol ?? "").Trim().ToUpperInvariant(); }
		private static BriefingMetric Find(ChartBriefingInput input, string code) { return (input.Metrics ?? new BriefingMetric[0]).FirstOrDefault(m => m != null && string.Equals(m.Code, code, StringComparison.OrdinalIgnoreCase)); }

		private static string BarWord(int minutes)
		{
			switch (minutes)
			{
				case 0: return "daily";
				case 7 * 24 * 60: return "weekly";
				case 30 * 24 * 60: return "monthly";
				default: return ChartTimeframes.LongName(minutes).Replace(" minutes", "-minute").Replace(" minute", "-minute").Replace(" hours", "-hour").Replace(" hour", "-hour");
			}
		}

		public static bool IsIntraday(int minutes) { return minutes > 0 && minutes < 24 * 60 && !BarPeriods.IsPeriod(minutes); }

		private static DateTime Day(double timeT, TimeZoneInfo zone) { return TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(timeT), zone ?? TimeZoneInfo.Utc).Date; }

		private static string Clock(double timeT, TimeZoneInfo zone, bool withDate)
		{
			zone = zone ?? TimeZoneInfo.Local;
			DateTime local = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(timeT), zone);
			string abbreviation = zone.IsDaylightSavingTime(local) ? zone.DaylightName : zone.StandardName;
			// The zone's long name is shortened to the first letters of its words. The acronym is
			// dropped when it is empty or longer than 5 letters.
			string acronym = new string((abbreviation ?? "").Split(' ').Where(w => w.Length > 0 && char.IsLetter(w[0])).Select(w => w[0]).ToArray()).ToUpperInvariant();
			return local.ToString(withDate ? "MMM d h:mm tt" : "h:mm tt", CultureInfo.InvariantCulture) + (acronym.Length > 0 && acronym.Length <= 5 ? " " + acronym : "");
		}

		/// <summary>
		/// Prices under 1 get four decimals so sub-dollar moves still show.
		/// </summary>
		public static string Price(double price) { return price.ToString(price < 1 ? "0.0000" : "0.00", CultureInfo.InvariantCulture); }
		private static string Signed(double value) { return (value >= 0 ? "+" : "") + value.ToString("0.0", CultureInfo.InvariantCulture); }
		private static string Whole(double value) { return Math.Round(value).ToString("0", CultureInfo.InvariantCulture); }
		/// <summary>
		/// When text is cut, the ellipsis takes the last slot, so the result is exactly max
		/// characters long.
		/// </summary>
		private static string Trim(string text, int max) { text = text ?? ""; return text.Length <= max ? text : text.Substring(0, max - 1) + "…"; }
	}
}
