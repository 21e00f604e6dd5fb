using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.AlertV2
{
	/// <summary>
	/// Holds back a symbol's repeat alerts for a span of minutes, measured
	/// against each alert's own time rather than the clock, so the same alerts
	/// replayed come out alike.
	/// </summary>
	public sealed class AlertNoRepeat
	{
		public int Minutes { get; }
		readonly Dictionary<string, DateTime> _lastShown = new Dictionary<string, DateTime>();

		/// <summary>
		/// Negative spans are clamped to zero, which means each symbol only once.
		/// </summary>
		public AlertNoRepeat(int minutes) { Minutes = Math.Max(0, minutes); }

		/// <summary>
		/// Whether this alert earns its place. The FIRST alert of a symbol always
		/// earns it; a repeat earns it only once the span has passed, and taking it
		/// restarts the span.
		/// </summary>
		public bool Accept(string symbol, DateTime? time)
		{
			if (string.IsNullOrEmpty(symbol) || !time.HasValue)
				// Nothing to judge: let it through rather than hide it.
				return true;
			DateTime last;
			if (!_lastShown.TryGetValue(symbol, out last))
			{
				_lastShown[symbol] = time.Value;
				return true;
			}
			// Zero: each symbol only once.
			if (Minutes == 0)
				return false;
			// The absolute difference holds back alerts timed earlier than the last shown one too,
			// so out-of-order alerts inside the span are still held back.
			if (Math.Abs((time.Value - last).TotalMinutes) < Minutes)
				return false;
			_lastShown[symbol] = time.Value;
			return true;
		}

		/// <summary>
		/// Records an already-shown alert's time without deciding anything about
		/// it, keeping the later of the two times so the span never moves backward.
		/// </summary>
		public void Seed(string symbol, DateTime? time)
		{
			if (string.IsNullOrEmpty(symbol) || !time.HasValue)
				return;
			DateTime last;
			// The stored time is kept when the seeded time is earlier or equal.
			if (!_lastShown.TryGetValue(symbol, out last) || time.Value > last)
				_lastShown[symbol] = time.Value;
		}

		/// <summary>Forgets every symbol: the next alert of each starts its own span.</summary>
		public void Clear() { _lastShown.Clear(); }

		/// <summary>What the setting says, for the status line.</summary>
		public static string Describe(int minutes)
		{
			if (minutes == 0) return "Each symbol once";
			// 12 * 60 minutes is labeled a day here and in Label, so the two texts agree for the
			// same choice.
			if (minutes == 12 * 60) return "Not repeating a symbol for a day";
			if (minutes == 60) return "Not repeating a symbol for 1 hour";
			return "Not repeating a symbol for " + minutes + " min";
		}

		/// <summary>The short label a drop-down item wears.</summary>
		public static string Label(int minutes)
		{
			if (minutes == 0) return "Ever";
			if (minutes == 12 * 60) return "A day";
			if (minutes == 60) return "1 hour";
			return minutes + " min";
		}

		/// <summary>The spans the menu offers.</summary>
		public static readonly int[] Choices = { 1, 5, 15, 30, 60, 12 * 60, 0 };
	}
}
