using System;
using System.Globalization;

namespace CyleNia.TIProGUI.HollyV2
{
	/// <summary>
	/// The arithmetic behind the calculator. Kept free of the window so every number it can
	/// show is testable. The default stop is 3% from the entry.
	/// </summary>
	public static class HollyMath
	{
		public const double DefaultStopFraction = 0.03;

		public const double RanHardPercent = 25.0;

		public const double NearSignalPercent = 4.5;

		/// <summary>The default stop: 3% from the entry, on the losing side.</summary>
		public static double DefaultStop(double entry, bool isLong)
		{
			// E.g. an entry of 50 gives 48.50 for a long and 51.50 for a short.
			return isLong ? entry * (1.0 - DefaultStopFraction) : entry * (1.0 + DefaultStopFraction);
		}

		public static double StopFor(double entry, bool isLong, double? engineStop)
		{
			// A stop of zero or below counts as absent and falls back to the 3% default.
			return (engineStop.HasValue && engineStop.Value > 0) ? engineStop.Value : DefaultStop(entry, isLong);
		}

		/// <summary>The stop's directional distance as a percentage of the entry.</summary>
		public static double StopPercent(double entry, bool isLong, double stop)
		{
			if (entry <= 0) return 0;
			// For the default stop this is -3, negative because the stop lies on the losing side.
			return Directional(entry, stop, isLong) / entry * 100.0;
		}

		/// <summary>
		/// Per-share move that counts as a win. Positive for a long being above its entry, or for
		/// a short being below it.
		/// </summary>
		public static double Directional(double entry, double price, bool isLong)
		{
			return isLong ? price - entry : entry - price;
		}

		public static double DirectionalPercent(double entry, double price, bool isLong)
		{
			return entry > 0 ? Directional(entry, price, isLong) / entry * 100.0 : 0;
		}

		/// <summary>Whether the stop itself has been reached, against which side we are on.</summary>
		public static bool StopReached(double price, double stop, bool isLong)
		{
			// Touching the stop counts as reaching it on both sides.
			return isLong ? price <= stop : price >= stop;
		}

		/// <summary>Minutes from one time to another, never negative.</summary>
		public static double MinutesBetween(DateTime from, DateTime to)
		{
			double m = (to - from).TotalMinutes;
			return m < 0 ? 0 : m;
		}

		/// <summary>
		/// A duration as <c>3m</c>, <c>2h 5m</c> or <c>2d 5h</c>.
		/// </summary>
		public static string FormatMinutes(double minutes)
		{
			if (double.IsNaN(minutes) || double.IsInfinity(minutes) || minutes < 0) minutes = 0;
			long whole = (long)Math.Floor(minutes);
			if (whole < 60) return whole.ToString(CultureInfo.InvariantCulture) + "m";
			long hours = whole / 60, mins = whole % 60;
			// E.g. 125 minutes gives 2h 5m, 1500 gives 1d 1h; below a day, minutes are dropped
			// only when zero.
			if (hours < 24) return mins == 0 ? hours + "h" : hours + "h " + mins + "m";
			long days = hours / 24, hrs = hours % 24;
			// Leftover minutes are dropped once the span reaches a day.
			return hrs == 0 ? days + "d" : days + "d " + hrs + "h";
		}

		/// <summary>
		/// A number of calendar days in words: days, then weeks, months and years.
		/// </summary>
		public static string FormatDays(int days)
		{
			if (days < 0) days = 0;
			if (days < 14) return Plural(days, "day");
			if (days < 60) return Plural(days / 7, "week");
			// At least 2 months, so 60 days shows as 2 months rather than 1; 700 gives 23 months.
			if (days < 730) return Plural(Math.Max(2, (int)Math.Round(days / 30.4)), "month");
			// Whole years, truncated: 1000 days gives 2 years.
			return Plural(days / 365, "year");
		}

		public static string Percent(double value)
		{
			return Math.Round(value).ToString("0", CultureInfo.InvariantCulture) + "%";
		}

		private static string Plural(int n, string unit)
		{
			return n.ToString(CultureInfo.InvariantCulture) + " " + unit + (n == 1 ? "" : "s");
		}

		/// <summary>A share price - two decimals, thousands grouped.</summary>
		public static string Price(double? value)
		{
			return value.HasValue && !double.IsNaN(value.Value) ? value.Value.ToString("N2", CultureInfo.InvariantCulture) : "—";
		}

		/// <summary>
		/// The same two decimals, but three once the level is under ten.
		/// </summary>
		public static string Level(double? value)
		{
			if (!value.HasValue || double.IsNaN(value.Value)) return "—";
			return value.Value < 10 ? value.Value.ToString("N3", CultureInfo.InvariantCulture) : value.Value.ToString("N2", CultureInfo.InvariantCulture);
		}

		public static string SignedDollars(double value)
		{
			// Values that would round to zero cents show unsigned; others use a true minus sign.
			if (Math.Abs(value) < 0.005) return "$0.00";
			return (value < 0 ? "−" : "+") + "$" + Math.Abs(value).ToString("N2", CultureInfo.InvariantCulture);
		}

		/// <summary>A signed P&amp;L in whole dollars.</summary>
		public static string SignedWholeDollars(double value)
		{
			if (Math.Abs(value) < 0.5) return "$0";
			return (value < 0 ? "−" : "+") + "$" + Math.Abs(Math.Round(value)).ToString("N0", CultureInfo.InvariantCulture);
		}

		/// <summary>A percentage with sign, in the same vocabulary as <see cref="SignedDollars"/>.</summary>
		public static string SignedPercent(double value)
		{
			// Values that would round to 0.0 show unsigned, matching SignedDollars.
			if (Math.Abs(value) < 0.05) return "0.0%";
			return (value < 0 ? "−" : "+") + Math.Abs(value).ToString("0.0", CultureInfo.InvariantCulture) + "%";
		}
	}
}
