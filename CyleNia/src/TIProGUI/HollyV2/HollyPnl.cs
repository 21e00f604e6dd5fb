using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.HollyV2
{
	/// <summary>
	/// The day's money, worked out the same way for either list, with what is
	/// still open and what has been taken counted apart.
	/// </summary>
	public sealed class PnlSummary
	{
		/// <summary>The whole day, realized and unrealized together.</summary>
		public double Total, Open, Realized;

		/// <summary>How many of the signals won and how many lost.</summary>
		public int Winners, Losers, Count;

		/// <summary>How many were stopped out before now.</summary>
		public int Stopped;

		/// <summary>Win rate as a percentage, or null if no signal has closed yet.</summary>
		public double? WinRate
		{
			get
			{
				int n = Winners + Losers;
				// Rows with zero P&L count as neither, so 3 winners, 1 loser and 2 flat rows give
				// 75.
				return n > 0 ? 100.0 * Winners / n : (double?)null;
			}
		}

		/// <summary>What is made on the open signals and what has been taken off the closed ones apart.</summary>
		public double Combined => Open + Realized;

		/// <summary>The average signal's P&amp;L.</summary>
		public double Average => Count > 0 ? Total / Count : 0;

		/// <summary>The largest gain on any one signal, or nothing when there were none.</summary>
		public double Best => Equity.Select(e => e.Pnl).Where(v => v > 0).DefaultIfEmpty(0).Max();

		/// <summary>The cumulative curve, which is not what the contributors list shows.</summary>
		public List<EquityPoint> Equity = new List<EquityPoint>();

		public List<EquityPoint> Curve = new List<EquityPoint>();

		/// <summary>The signals that moved the day's total the furthest.</summary>
		public List<Contributor> Top = new List<Contributor>();
	}

	/// <summary>
	/// How Today and History count, each signal entering at the position size.
	/// </summary>
	public static class HollyPnl
	{
		/// <summary>How many signals the day's largest moves are named from.</summary>
		public const int TopCount = 4;

		/// <summary>Today's numbers, with the stopped legs of signals that re-entered included.</summary>
		public static PnlSummary Today(IEnumerable<TodaySignal> rows, HollySize size)
		{
			var p = new PnlSummary();
			// Kept for the whole pass, because the equity curve is not in the
			// order signals arrive in and the contributors come out of it.
			var scored = new List<KeyValuePair<TodaySignal, double>>();
			foreach (var s in rows)
			{
				// A row with no mark is left out of every count and sum here, not taken as zero.
				if (!s.HasMark) continue;
				double pnl = s.Pnl(size), leg = s.StoppedLegPnl(size);
				scored.Add(new KeyValuePair<TodaySignal, double>(s, pnl + leg));
				// The total includes the stopped leg, so Total equals Open plus Realized.
				p.Count++; p.Total += pnl + leg;
				// Winner or loser is judged on the current leg only, without the stopped leg.
				if (pnl > 0) p.Winners++; else if (pnl < 0) p.Losers++;
				if (s.Status == TodayStatus.Stopped) p.Stopped++;
				// Carried rows count as open alongside those still on, and everything else is
				// realized.
				if (s.IsOn || s.Status == TodayStatus.Carried) p.Open += pnl; else p.Realized += pnl;
				// A stopped-out signal that re-entered reversed its position,
				// so its second leg is unambiguously closed.
				p.Realized += leg;
			}
			// Identity breaks ties on entry time, so signals entered in the same moment always
			// plot in the same order.
			Equity(scored.OrderBy(k => k.Key.EntryTime).ThenBy(k => k.Key.Id, StringComparer.Ordinal)
				.Select(k => new EquityPoint { Time = k.Key.EntryTime, Symbol = k.Key.Symbol, Pnl = k.Value, Id = k.Key.Id, IsLong = k.Key.IsLong }), p);
			// Today ranks by size of move either way, so a large loss can be a top contributor.
			// Ties go to symbol order, and at most TopCount are kept.
			p.Top = scored.OrderByDescending(k => Math.Abs(k.Value)).ThenBy(k => k.Key.Symbol, StringComparer.OrdinalIgnoreCase).Take(TopCount)
				.Select(k => new Contributor { Symbol = k.Key.Symbol, Pnl = k.Value, IsLong = k.Key.IsLong })
				.ToList();
			return p;
		}

		/// <summary>
		/// The same from the files, which have no per-signal bars: the change
		/// is the last price over the entry, with its sign the signal's, which
		/// is what Holly's History tab does.
		/// </summary>
		public static PnlSummary Historical(IEnumerable<HistoricalSignal> rows, HollySize size)
		{
			var p = new PnlSummary();
			var scored = new List<KeyValuePair<HistoricalSignal, double>>();
			foreach (var s in rows)
			{
				// A row with no last price is left out of the day's number
				// rather than taken as zero.
				if (!s.HasLast) continue;
				// Change already carries the signal's sign, so a short that fell gives a positive
				// P&L.
				double pnl = size.Pnl(s.Entry, s.Change);
				scored.Add(new KeyValuePair<HistoricalSignal, double>(s, pnl));
				p.Count++; p.Total += pnl;
				if (pnl > 0) p.Winners++; else if (pnl < 0) p.Losers++;
			}
			Equity(scored.OrderBy(k => k.Key.EntryTime).ThenBy(k => k.Key.Id, StringComparer.Ordinal)
				.Select(k => new EquityPoint { Time = k.Key.EntryTime, Symbol = k.Key.Symbol, Pnl = k.Value, Id = k.Key.Id, IsLong = k.Key.IsLong }), p);
			// History ranks by signed value, so the list holds the largest gains and a loss
			// appears only when fewer gains exist.
			p.Top = scored.OrderByDescending(k => k.Value).ThenBy(k => k.Key.Symbol, StringComparer.OrdinalIgnoreCase).Take(TopCount)
				.Select(k => new Contributor { Symbol = k.Key.Symbol, Pnl = k.Value, IsLong = k.Key.IsLong })
				.ToList();
			return p;
		}

		/// <summary>
		/// The running total starts at zero on every call and appends to p.Equity; the caller gives
		/// each summary its own pass.
		/// </summary>
		private static void Equity(IEnumerable<EquityPoint> byTime, PnlSummary p)
		{
			double total = 0;
			foreach (var e in byTime)
			{
				// P&L of +50, -20 and +10 in time order give totals of 50, 30 and 40.
				total += e.Pnl;
				// Struct, so the running total is set on a copy, which is
				// what goes into the list.
				var point = e;
				point.Total = total;
				p.Equity.Add(point);
			}
		}
	}
}
