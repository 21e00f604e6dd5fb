using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.HollyV2
{
	/// <summary>
	/// The kept copy of Holly's historical signals, found by identity and by
	/// symbol, with how they are filtered, sorted, summed up and described.
	/// </summary>
	public sealed class HistoricalBook
	{
		/// <summary>The size used to express profit and loss.</summary>
		public HollySize Size { get; set; } = new HollySize();

		/// <summary>What the current-price columns hold.</summary>
		private HistResultBasis _basis;

		/// <summary>Every kept row, in the order it came.</summary>
		public IReadOnlyList<HistoricalSignal> All => _order;

		/// <summary>Looks up a kept row by its identity.</summary>
		public HistoricalSignal Find(string id) =>
			id != null && _byId.TryGetValue(id, out var s) ? s : null;

		/// <summary>What the current-price columns hold, handed on to every kept row when it changes.</summary>
		public HistResultBasis Basis
		{
			get => _basis;
			set
			{
				// Unchanged basis returns early so setting the same value does not walk every kept
				// row again.
				if (_basis == value) return;
				_basis = value;
				foreach (var s in _order) s.Basis = value;
			}
		}

		/// <summary>
		/// The last trading price Holly has, and what it counts the signals at,
		/// properly. The original entry, the change from that, and the P&L are
		/// left exactly as they were: what the signal was worth at the time is
		/// the record, and it does not move because today's price does.
		///
		/// Every kept row on the symbol takes it, so the short and the long on
		/// S.MI move together rather than one of them being left showing the
		/// last minute bar. Returns how many rows it changed.
		/// </summary>
		public int SetCurrentLast(string symbol, double price)
		{
			// A missing symbol, NaN, zero or negative price changes nothing and reports zero rows.
			if (string.IsNullOrEmpty(symbol) || double.IsNaN(price) || price <= 0) return 0;
			// Symbol lookup ignores case, so "abc" and "ABC" reach the same rows.
			if (!_bySymbol.TryGetValue(symbol, out var rows)) return 0;
			foreach (var s in rows) s.CurrentLast = price;
			return rows.Count;
		}

		/// <summary>Every symbol Holly has anything kept on, for asking about.</summary>
		public List<string> Symbols() =>
			_order.Select(s => s.Symbol).Where(s => !string.IsNullOrEmpty(s))
				.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

		public void Replace(IEnumerable<HistoricalSignal> signals)
		{
			// Before the rows are thrown away, so a row that outlived its
			// place in the feed can be recognized instead of re-asked for.
			var previous = new Dictionary<string, HistoricalSignal>(_byId, StringComparer.Ordinal);
			_byId.Clear();
			_order.Clear();
			_bySymbol.Clear();
			foreach (var s in signals)
			{
				// Rows with no identity are dropped, and for a repeated identity the first one in
				// the feed wins and later ones are skipped.
				if (s == null || string.IsNullOrEmpty(s.Id) || _byId.ContainsKey(s.Id)) continue;
				// Carrying happens before the basis is set and before the row is indexed, so the
				// carried values are in place when the row first takes the book's basis.
				if (previous.TryGetValue(s.Id, out var old)) Carry(old, s);
				// New rows take the book's current basis, so a refresh keeps what the
				// current-price columns are showing.
				s.Basis = _basis;
				_byId[s.Id] = s;
				_order.Add(s);
				// A row without a symbol is still found by identity and kept in order, but
				// SetCurrentLast never reaches it.
				if (!string.IsNullOrEmpty(s.Symbol))
				{
					var list = _bySymbol.TryGetValue(s.Symbol, out var l) ? l
						: _bySymbol[s.Symbol] = new List<HistoricalSignal>();
					list.Add(s);
				}
			}
		}

		/// <summary>
		/// What a row had worked out for itself, carried onto the one that now
		/// takes its place. These are computed from minute bars that are
		/// re-fetched each session, so without this a morning refresh throws
		/// them away and the day starts over unanswered, even though the rows
		/// themselves kept their last price and stop across the restart.
		/// </summary>
		private static void Carry(HistoricalSignal from, HistoricalSignal to)
		{
			// Carried only ever turns on across a refresh; a new row never clears it.
			to.Carried = to.Carried || from.Carried;
			// Each value is filled from the old row only where the new row has none, so anything
			// the feed now supplies wins.
			if (to.CurrentLast == null) to.CurrentLast = from.CurrentLast;
			if (to.Day1Close == null) to.Day1Close = from.Day1Close;
			if (to.NextOpen == null) to.NextOpen = from.NextOpen;
			// The stop fields move only together with the gap decision, so a row never ends up
			// with one row's decision and another row's stops.
			if (to.Gap == GapDecision.None)
			{
				to.Gap = from.Gap;
				to.GapDecisionAt = from.GapDecisionAt;
				to.StopOriginal = from.StopOriginal;
				to.StopNow = from.StopNow;
				to.StopHistory = from.StopHistory;
			}
		}

		/// <summary>Drops everything, and what it had worked out with it.</summary>
		public void Clear()
		{
			_byId.Clear();
			_order.Clear();
			_bySymbol.Clear();
		}

		/// <summary>Whether a row belongs in the pool being shown.</summary>
		public static bool InMode(HistoricalSignal s, HistMode mode)
		{
			switch (mode)
			{
				case HistMode.Winners: return s.IsWinner;
				case HistMode.Losers: return s.IsLoser;
				case HistMode.Near: return s.Guide != HistGuide.None;
				default: return true;
			}
		}

		/// <summary>
		/// The pool as it should be shown: the mode, then the filter, then the
		/// sort. Ties fall back to symbol and then identity, so going from one
		/// pool to the other puts the same row first in both.
		/// </summary>
		public List<HistoricalSignal> View(HistMode mode, SignalFilter filter, HistColumn sort, bool descending)
		{
			// Mode and filter narrow the rows before sorting, so the sort only sees what will be
			// shown.
			var rows = _order.Where(s => InMode(s, mode)
				&& filter.Matches(s.IsLong, s.Symbol, s.Company, s.StrategyName)).ToList();
			var compare = Comparer(sort, Size);
			rows.Sort((a, b) =>
			{
				int r = compare(a, b);
				// Only the column's own order is reversed; the symbol and identity tie-breaks stay
				// ascending in both directions.
				if (descending) r = -r;
				if (r != 0) return r;
				r = string.Compare(a.Symbol, b.Symbol, StringComparison.OrdinalIgnoreCase);
				// Identity is compared ordinally as the last key, so two rows never compare equal
				// and the order is the same on every call.
				return r != 0 ? r : string.CompareOrdinal(a.Id, b.Id);
			});
			return rows;
		}

		/// <summary>What clicking a column means, ascending.</summary>
		private static Comparison<HistoricalSignal> Comparer(HistColumn column, HollySize size)
		{
			switch (column)
			{
				case HistColumn.Symbol:
					return (a, b) => string.Compare(a.Symbol, b.Symbol, StringComparison.OrdinalIgnoreCase);
				case HistColumn.EntryTime:
					return (a, b) => a.EntryTime.CompareTo(b.EntryTime);
				case HistColumn.TimeInTrade:
					return (a, b) => a.Days.CompareTo(b.Days);
				case HistColumn.Entry:
					return (a, b) => a.Entry.CompareTo(b.Entry);
				case HistColumn.Last:
					// Key turns a missing value into double.MinValue, so such rows compare below
					// every real value.
					return (a, b) => Key(a.Standing).CompareTo(Key(b.Standing));
				case HistColumn.Pnl:
					// P&L is worked out only for rows with a last price, and the rest go through
					// Key as missing.
					return (a, b) => Key(a.HasLast ? (double?)size.Pnl(a.Entry, a.Change) : null)
						.CompareTo(Key(b.HasLast ? (double?)size.Pnl(b.Entry, b.Change) : null));
				default:
					// Every column not listed above, Percent included, sorts by the percent in the
					// signal's direction.
					return (a, b) => a.DirPercent.CompareTo(b.DirPercent);
			}
		}

		/// <summary>A row with no last price sorts to the worst end either way.</summary>
		private static double Key(double? v) => v ?? double.MinValue;

		/// <summary>Percent, entry time and time in trade favor the large end first.</summary>
		public static bool StartsDescending(HistColumn column) => column != HistColumn.Symbol;

		/// <summary>The headline, over what is showing.</summary>
		public HistSummary Summarize(IEnumerable<HistoricalSignal> rows)
		{
			var s = new HistSummary();
			// The average divides by counted, not by Signals, because rows without a last price
			// are left out of it.
			double sum = 0; int counted = 0;
			foreach (var r in rows)
			{
				s.Signals++;
				if (r.IsWinner) s.Winners++;
				if (r.IsLoser) s.Losers++;
				// A row with no last price still counts in Signals, Winners and Losers, but not in
				// the average or the top row.
				if (!r.HasLast) continue;
				sum += r.DirPercent; counted++;
				// The comparison is strict, so on a tie the first row keeps the top place.
				if (!s.HasTop || r.DirPercent > s.TopPercent)
				{
					s.HasTop = true; s.TopSymbol = r.Symbol; s.TopPercent = r.DirPercent;
				}
			}
			// With nothing counted the average is zero rather than a division by zero.
			s.AveragePercent = counted > 0 ? sum / counted : 0;
			return s;
		}

		/// <summary>What the guide means, for the Guide column's cells.</summary>
		public static string GuideLabel(HistGuide guide)
		{
			switch (guide)
			{
				case HistGuide.Round2: return "Round 2";
				case HistGuide.Pivot: return "Pivot";
				case HistGuide.Near: return "Near signal";
				default: return "";
			}
		}

		/// <summary>
		/// What a kept row said about how it left, worded the way Holly V1 put
		/// it. <c>exited</c> decides between "Still on" and what it actually
		/// was, so the empty reason a never-exited row carries is never shown
		/// as a blank.
		/// </summary>
		public static string ExitLabel(string reason, bool exited)
		{
			if (!exited) return "Still on";
			// A null reason is read as empty, and matching ignores case and surrounding spaces, so
			// " STOP_HIT " reads as Stopped.
			switch ((reason ?? "").Trim().ToLowerInvariant())
			{
				case "": return "Closed";
				case "stop_hit": return "Stopped";
				case "target_hit": return "Target";
				case "time_stop": return "Time stop";
				case "reduce risk": return "Reduce risk";
				case "profit save": return "Profit save";
				case "re-entered": return "Re-entered";
				// An unknown reason keeps its own casing with underscores as spaces, so
				// "trail_stop" shows as "trail stop". The empty case above catches null, so reason
				// is not null here.
				default: return reason.Trim().Replace('_', ' ');
			}
		}

		/// <summary>Gains are green, losses red, and staying on is just blue.</summary>
		public static Tone ExitTone(string reason, bool exited)
		{
			if (!exited) return Tone.Blue;
			switch ((reason ?? "").Trim().ToLowerInvariant())
			{
				case "stop_hit": return Tone.Loss;
				case "target_hit": return Tone.Gain;
				default: return Tone.Flat;
			}
		}

		/// <summary>The tooltip for a kept row: how it entered, how it left, and its best and worst.</summary>
		public static string HistoryToolTip(HistoricalSignal s)
		{
			var b = new System.Text.StringBuilder();
			if (!string.IsNullOrEmpty(s.StrategyName)) b.Append(s.StrategyName);
			if (!string.IsNullOrEmpty(s.SegmentName)) b.Append(b.Length > 0 ? " · " : "").Append(s.SegmentName);
			if (b.Length > 0) b.Append("\n");
			// The invariant culture keeps the month name and time layout the same whatever the
			// machine's locale.
			b.Append("Entered ").Append(HollyTimeDisplay.User(s.EntryTime).ToString("MMM d H:mm", System.Globalization.CultureInfo.InvariantCulture))
				.Append(" at ").Append(HollyMath.Price(s.Entry));
			if (s.ExitTime.HasValue && s.ExitPrice.HasValue)
				b.Append("\nExited ").Append(HollyTimeDisplay.User(s.ExitTime.Value).ToString("MMM d H:mm", System.Globalization.CultureInfo.InvariantCulture))
					.Append(" at ").Append(HollyMath.Price(s.ExitPrice))
					.Append(" (").Append(ExitLabel(s.ExitReason, exited: true)).Append(")");
			else
				b.Append("\nNot exited: ").Append(HollyMath.Price(s.Last)).Append(" last");
			// A row counted at today's last price says so, and whether that
			// price went through its stop.
			if (s.FromHistory && s.Basis == HistResultBasis.AtLast)
			{
				if (s.CurrentLast.HasValue)
					b.Append("\nCounted at the last price ").Append(HollyMath.Price(s.CurrentLast))
						.Append(s.StoppedOut ? ", through its stop: held at " + HollyMath.Level(s.StopLevel) : "");
				else
					b.Append("\nThe last price is not known yet.");
			}
			// Entry must be positive because best and worst are amounts divided by it: a best of
			// 1.5 on an entry of 30 shows as +5%.
			if (s.Entry > 0 && (s.MaxProfit.HasValue || s.MinProfit.HasValue))
			{
				b.Append("\n");
				if (s.MaxProfit.HasValue) b.Append("Best ").Append(HollyMath.SignedPercent(s.MaxProfit.Value / s.Entry * 100));
				if (s.MaxProfit.HasValue && s.MinProfit.HasValue) b.Append(" · ");
				if (s.MinProfit.HasValue) b.Append("Worst ").Append(HollyMath.SignedPercent(s.MinProfit.Value / s.Entry * 100));
			}
			return b.ToString();
		}

		/// <summary>What the Guide column's cell carries.</summary>
		public static string GuideToolTip(HistoricalSignal s)
		{
			// Formats to "4.5%"; the same band is quoted in all three guide texts.
			string band = 4.5.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "%";
			string now = s.HasLast ? " (now " + HollyMath.SignedPercent(s.DirPercent) + " from its entry, in its direction)" : "";
			switch (s.Guide)
			{
				case HistGuide.Round2:
					// Without a recorded peak the text falls back to a fixed wording instead of a
					// number.
					string peak = s.PeakPercent.HasValue
						? HollyMath.SignedPercent(s.PeakPercent.Value)
						: "25% or more";
					return "Round 2: it ran " + peak + " at best and has come back to within " + band
						+ " of its entry" + now + ". A pullback worth a second look for another entry.";
				case HistGuide.Pivot:
					return "Pivot: back within " + band + " of its entry and just under it" + now
						+ ". The decision point: it either turns and works, or it fails and is done.";
				case HistGuide.Near:
					return "Near signal: within " + band + " of its entry" + now
						+ ", neither run hard nor broken. Close enough to its signal to be worth watching.";
				default: return null;
			}
		}

		/// <summary>
		/// What a kept row said about how it moved, shown next to Last rather
		/// than left to be inferred. A row that ran 60 and is now at 0 is not
		/// the same as one that ran 0.5.
		/// </summary>
		public static string PathNote(HistoricalSignal s)
		{
			if (s.FromHistory)
			{
				var h = s.StrategyName ?? "";
				// Best is only shown when it was a gain, so a row that never went its way shows
				// just its strategy.
				if (s.MaxProfit.HasValue && s.MaxProfit.Value > 0 && s.Entry > 0)
					h += (h.Length > 0 ? " · " : "") + "best " + HollyMath.SignedPercent(s.MaxProfit.Value / s.Entry * 100);
				return h;
			}
			// The gap checks come first, so a row that both gapped and ran hard is described by
			// its gap.
			if (s.Gap == GapDecision.Exit) return "Exited at the open after a gap";
			if (s.Gap == GapDecision.AutoStop || s.Gap == GapDecision.ManualStop)
				return "Stop moved after a gap";
			if (s.IsAutoLoser) return "Gapped through its entry" + (s.NetAtOpenPercent is double na ? " (" + HollyMath.SignedPercent(na) + " at the open)" : "");
			if (s.RanHard && s.PeakPercent is double p) return "Ran " + p.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "% first";
			return "";
		}

		private readonly Dictionary<string, HistoricalSignal> _byId =
			new Dictionary<string, HistoricalSignal>(StringComparer.Ordinal);
		private readonly List<HistoricalSignal> _order = new List<HistoricalSignal>();
		private readonly Dictionary<string, List<HistoricalSignal>> _bySymbol =
			new Dictionary<string, List<HistoricalSignal>>(StringComparer.OrdinalIgnoreCase);
	}
}
