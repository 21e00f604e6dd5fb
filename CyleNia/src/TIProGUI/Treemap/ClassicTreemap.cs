using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.Treemap
{
	/// <summary>One symbol's input row for the treemap.</summary>
	public struct ClassicTreemapRow
	{
		public string Symbol;
		/// <summary>$ or % value. Its sign decides the group.</summary>
		public double Value;
		public double Change;
		public ClassicTreemapRow(string symbol, double value, double change) { Symbol = symbol; Value = value; Change = change; }
	}
	public struct ClassicTreemapPosition { public double Shares; public bool Open; public ClassicTreemapPosition(double shares, bool open) { Shares = shares; Open = open; } }
	/// <summary>Turns rows and positions into treemap entries and their display strings, independent of any renderer.</summary>
	public static class ClassicTreemap
	{
		public const int Gainers = 0;
		public const int Losers = 1;
		/// <summary>The change relative to the largest move on its own side; 1 when that side has no usable bound, NaN for no change.</summary>
		public static double Strength(double change, double lowest, double highest)
		{
			// Zero, NaN and infinity all mean no move, which callers can render as neutral.
			if (double.IsNaN(change) || double.IsInfinity(change) || change == 0) return double.NaN;
			double bound = change > 0 ? highest : lowest;
			// A side with no moves has a bound of 0 and gets full strength; for example a change
			// of 2 against highest 8 gives 0.25.
			if (double.IsNaN(bound) || bound == 0 || Math.Sign(bound) != Math.Sign(change)) return 1;
			return Math.Max(0, Math.Min(1, change / bound));
		}
		/// <summary>Formats a $, % or share value. Shares and a % of 1000 or more take no decimals.</summary>
		public static string FormatValue(double value, string units, CultureInfo culture = null)
		{
			culture = culture ?? CultureInfo.CurrentCulture;
			if (double.IsNaN(value) || double.IsInfinity(value)) return "";
			double magnitude = Math.Abs(value);
			// For example 1234.5 % formats as "1,235%" and -3.2 $ as "-$3.20" in en-US.
			int decimals = units == "Shares" || (units == "%" && magnitude >= 1000) ? 0 : 2;
			string digits = magnitude.ToString("N" + decimals, culture);
			return (value < 0 ? "-" : "") + (units == "$" ? "$" : "") + digits + (units == "%" ? "%" : "");
		}
		/// <summary>The open or closed state and the unsigned share count.</summary>
		public static string Badge(ClassicTreemapPosition position, CultureInfo culture = null)
		{
			string state = position.Open ? "Open" : "Closed";
			string separator = " · ";
			double magnitude = Math.Abs(position.Shares);
			return state + separator + magnitude.ToString("N0", culture ?? CultureInfo.CurrentCulture) + " shr";
		}
		/// <summary>Builds the entries for up to max rows that have a symbol.</summary>
		public static List<TreemapEntry> Entries(IEnumerable<ClassicTreemapRow> rows, string units, IReadOnlyDictionary<string, ClassicTreemapPosition> positions = null, int max = int.MaxValue, CultureInfo culture = null)
		{
			// Rows without a symbol are dropped before max applies, so max counts only usable
			// rows.
			List<ClassicTreemapRow> accepted = (rows ?? Enumerable.Empty<ClassicTreemapRow>()).Where(r => !string.IsNullOrEmpty(r.Symbol)).Take(Math.Max(0, max)).ToList();
			// Both bounds start at 0, so highest stays 0 when nothing rose and lowest stays 0 when
			// nothing fell.
			double lowest = 0, highest = 0;
			foreach (ClassicTreemapRow row in accepted)
				if (!double.IsNaN(row.Change) && !double.IsInfinity(row.Change)) { highest = Math.Max(highest, row.Change); lowest = Math.Min(lowest, row.Change); }
			List<TreemapEntry> result = new List<TreemapEntry>(accepted.Count);
			foreach (ClassicTreemapRow row in accepted)
			{
				bool held = false; string badge = null;
				if (positions != null && positions.TryGetValue(row.Symbol, out ClassicTreemapPosition position)) { held = position.Open; badge = Badge(position, culture); }
				// A NaN or infinite value becomes 0, which gives size 0 and the Losers group,
				// since only a positive value counts as a gain.
				double value = double.IsNaN(row.Value) || double.IsInfinity(row.Value) ? 0 : row.Value;
				// Grouping follows Value while Up and Strength follow Change, so the two can
				// disagree for one tile.
				result.Add(new TreemapEntry { Symbol = row.Symbol, Size = Math.Abs(value), Group = value > 0 ? Gainers : Losers, Change = row.Change, Strength = Strength(row.Change, lowest, highest), Up = row.Change > 0, Value = FormatValue(value, units, culture), HeatValue = double.IsNaN(row.Change) ? "" : row.Change.ToString("+0.00;-0.00;0.00", culture ?? CultureInfo.CurrentCulture) + "%", Badge = badge, Held = held });
			}
			return result;
		}
		/// <summary>The accessible description of one entry.</summary>
		public static string Describe(TreemapEntry entry, bool valueIsChange)
		{
			if (entry == null) return "";
			List<string> facts = new List<string> { entry.Symbol };
			if (!string.IsNullOrEmpty(entry.Value)) facts.Add(entry.Value);
			// When the value is already the change, the heat value is left out so it is not read
			// twice.
			if (!valueIsChange && !string.IsNullOrEmpty(entry.HeatValue)) facts.Add(entry.HeatValue + " today");
			if (!string.IsNullOrEmpty(entry.Badge)) facts.Add(entry.Badge);
			return string.Join("  ·  ", facts);
		}
	}
}
