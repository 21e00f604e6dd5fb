using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.TIProGUI.TopListV2;
using TimeZoneConverter;

namespace CyleNia.TIProGUI.EndOfDayV2
{
	/// <summary>
	/// When the end-of-day card is offered, who gets it, and what there is to say about the
	/// move. Pure functions, so it is testable.
	/// </summary>
	public static class EodRules
	{
		/// <summary>Days since the first started GUI before a customer counts as established.</summary>
		public const int NewCustomerDays = 30;

		/// <summary>
		/// The stocks that belong on this list. Price under $100 keeps the decimals plain.
		/// </summary>
		public const string Universe = "MinPrice=1&MaxPrice=100&MinTV=500000&MinRV=1.5&XN=on&X_NYSE=on&X_AMEX=on&X_ARCA=on";

		/// <summary>
		/// The Biggest Mover - the biggest move off the open in the session (MaxFOP), from
		/// the same universe.
		/// </summary>
		public const string BiggestMoverConfig = "form=1&sort=MaxFOP"
			+ "&MinPrice=1&MaxPrice=100&MinTV=500000&MinRV=1.5&XN=on&X_NYSE=on&X_AMEX=on&X_ARCA=on"
			+ "&WN=Up+Most+From+The+Open"
			+ "&show0=D_Symbol&show1=D_Name&show2=Price&show3=FOP&show4=FCP&show5=TV&show6=RV&col_ver=1";

		/// <summary>Whether the customer is subscribed to the odds maker.</summary>
		public static bool IsPremium(bool oddsMakerAvailable, int oddsMakerTrials)
		{
			// Premium only when the odds maker is available and the trial count equals the
			// subscribed marker; any other trial count means a trial, not a subscription.
			return oddsMakerAvailable
				&& oddsMakerTrials == GuiEnvironment.SUBSCRIBED_ODDSMAKER_TRIALS;
		}

		/// <summary>
		/// Whether the first run was less than <see cref="NewCustomerDays"/> days before today.
		/// </summary>
		public static bool IsNewCustomer(DateTime? firstSeen, DateTime today)
		{
			// Dates only, so the time of day is ignored; a customer first seen 29 days ago is new,
			// one seen 30 days ago is not, and no stamp at all never counts as new.
			return firstSeen.HasValue && (today.Date - firstSeen.Value.Date).TotalDays < NewCustomerDays;
		}

		/// <summary>
		/// Whether the recap opens itself at the close: once a trading day, when the option is
		/// on or the customer is new.
		/// </summary>
		public static bool ShouldOffer(DateTime nowMarket, TopListLastClose.Calendar calendar,
			bool optionOn, DateTime? firstSeen, DateTime? lastShownDay)
		{
			// Holidays and weekends never offer the card, even after their nominal close.
			if (calendar.IsClosedDay(nowMarket.Date))
			{
				return false;
			}
			if (nowMarket < calendar.Close(nowMarket))
			{
				return false;
			}
			// The once-a-day rule: a card already shown on this market date blocks a second one,
			// whatever the option says.
			if (lastShownDay.HasValue && lastShownDay.Value.Date == nowMarket.Date)
			{
				return false;
			}
			// The option only matters once the calendar and the once-a-day checks pass; new
			// customers get the card even with the option off.
			return optionOn || IsNewCustomer(firstSeen, nowMarket.Date);
		}

		/// <summary>
		/// Whether the card opens on its own: on a trading day, once <see cref="AfterClose"/>
		/// has passed since the close.
		/// </summary>
		public static bool TimeForOpenCard(DateTime nowMarket, TopListLastClose.Calendar calendar)
		{
			// The close plus AfterClose, so with a 16:00 close the card opens itself from 16:05.
			return !calendar.IsClosedDay(nowMarket.Date)
				&& nowMarket >= calendar.Close(nowMarket) + AfterClose;
		}

		/// <summary>
		/// How long past the close before the card opens on its own.
		/// </summary>
		public static readonly TimeSpan AfterClose = TimeSpan.FromMinutes(5);

		/// <summary>
		/// Whether the morning list for an earlier session is due yet. It opens thirty minutes
		/// before the open, on a trading day after the day it was tagged.
		/// </summary>
		public static bool MorningListDue(DateTime taggedDay, DateTime nowMarket, TopListLastClose.Calendar calendar)
		{
			// A list tagged today, or dated later than today, is never due; it waits for a later
			// session.
			if (nowMarket.Date <= taggedDay.Date)
			{
				return false;
			}
			if (calendar.IsClosedDay(nowMarket.Date))
			{
				return false;
			}
			// With a 09:30 open the list becomes due at 09:00.
			return nowMarket >= calendar.Open(nowMarket).AddMinutes(-30);
		}

		/// <summary>
		/// Where the move began: the lowest low between the open and the top of the run.
		/// Null with no bars.
		/// </summary>
		public static MoveStart FindMoveStart(IList<SessionBar> bars, DateTime open, TimeSpan barLength)
		{
			if (bars == null || bars.Count == 0)
			{
				return null;
			}
			// Bars before the open are dropped and the rest ordered by start, so both index scans
			// below walk forward in time.
			List<SessionBar> window = bars.Where(b => b.Start >= open).OrderBy(b => b.Start).ToList();
			if (window.Count == 0)
			{
				return null;
			}
			// Strict comparison keeps the earliest bar when several share the highest high.
			int high = 0;
			for (int i = 1; i < window.Count; i++)
			{
				if (window[i].High > window[high].High)
				{
					high = i;
				}
			}
			int low = 0;
			// The low is searched only up to the high's bar, so a sell-off after the top never
			// becomes the start of the run.
			for (int i = 1; i <= high; i++)
			{
				if (window[i].Low < window[low].Low)
				{
					low = i;
				}
			}
			// The run starts once the lowest bar is over.
			DateTime at = window[low].Start + barLength;
			// Never start the line inside the first five minutes.
			if (at < open.AddMinutes(5))
			{
				// The run begins no earlier than five minutes after the open, even when the low
				// was the first bar.
				at = open.AddMinutes(5);
			}
			// On the five-minute candle it belongs to.
			at = RoundDown(at, 5);
			// Price is the low of the lowest bar, while At is the end of that bar, clamped and
			// rounded.
			return new MoveStart { At = at, Price = window[low].Low, HighAt = window[high].Start, High = window[high].High };
		}

		/// <summary>Round down to a whole multiple of the given minutes, dropping the seconds.</summary>
		public static DateTime RoundDown(DateTime t, int minutes)
		{
			DateTime floor = new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0, t.Kind);
			// E.g. 10:37:42 with 5 gives 10:35:00; the Kind is kept so a market-time value stays
			// one.
			return floor.AddMinutes(-(floor.Minute % minutes));
		}

		/// <summary>
		/// The same-stock screen: bands around the mover's own values, sorted by relative
		/// volume. Null when fewer than three values could be banded.
		/// </summary>
		public static string BuildProfileConfig(string symbol, IDictionary<string, double> values)
		{
			List<string> bands = new List<string>();
			double v;

			if (Has(values, "Price", out v) && v > 0)
			{
				// A third to four times the price, capped at 100 to stay inside the universe: $12
				// gives 4 to 48, $40 gives 13.33 to 100.
				bands.Add("MinPrice=" + Num(Math.Max(0.1, v / 3)));
				bands.Add("MaxPrice=" + Num(Math.Min(100, v * 4)));
			}
			if (Has(values, "RV", out v) && v > 0)
			{
				// Half the relative volume, held between 1 and 20 but never above the value
				// itself: 6 gives 3, 1.5 gives 1, 0.8 gives 0.8, 50 gives 20.
				bands.Add("MinRV=" + Num(Math.Min(v, Math.Max(1, Math.Min(20, v * 0.5)))));
			}
			if (Has(values, "FCP", out v)) Band(bands, "FCP", v, 5);
			if (Has(values, "GUP", out v)) Band(bands, "GUP", v, 3);
			if (Has(values, "Float", out v) && v > 0)
			{
				// A quarter to four times the float, rounded to whole shares.
				bands.Add("MinFloat=" + Num(Math.Round(v / 4)));
				bands.Add("MaxFloat=" + Num(Math.Round(v * 4)));
			}

			// Fewer than three distinct bands say too little about the stock.
			if (bands.Select(p => p.Substring(3, p.IndexOf('=') - 3)).Distinct().Count() < 3)
			{
				return null;
			}

			return "form=1&sort=MaxRV"
				+ "&XN=on&X_NYSE=on&X_AMEX=on&X_ARCA=on"
				+ "&" + string.Join("&", bands)
				+ "&WN=" + Uri.EscapeDataString(ProfileName(symbol)).Replace("%20", "+")
				+ "&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=Vol5&show5=GUP&col_ver=1";
		}

		public static string ProfileName(string symbol)
		{
			return "Stocks Like " + (symbol ?? "").Trim().ToUpperInvariant();
		}

		// Three quarters of the mover's own value either way, and at least the given least.
		private static void Band(List<string> parts, string code, double v, double least)
		{
			// E.g. FCP 20 gives a half-width of 15, so 5 to 35; FCP 2 uses the floor of 5, so -3
			// to 7.
			double half = Math.Max(least, Math.Abs(v) * 0.75);
			parts.Add("Min" + code + "=" + Num(v - half));
			parts.Add("Max" + code + "=" + Num(v + half));
		}

		private static bool Has(IDictionary<string, double> values, string code, out double v)
		{
			v = 0;
			// A missing code, NaN or infinity counts as absent, so no band is built from it.
			return values != null && values.TryGetValue(code, out v) && !double.IsNaN(v) && !double.IsInfinity(v);
		}

		private static string Num(double v)
		{
			return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The other symbols found: trimmed, upper-cased, without duplicates and without the mover.
		/// </summary>
		public static List<string> Others(IEnumerable<string> found, string symbol)
		{
			return (found ?? Enumerable.Empty<string>())
				.Where(s => !string.IsNullOrWhiteSpace(s) && !string.Equals(s.Trim(), symbol, StringComparison.OrdinalIgnoreCase))
				.Select(s => s.Trim().ToUpperInvariant())
				.Distinct().ToList();
		}

		public static string Percent(double percent)
		{
			// Zero shows as +0.0%; negative values keep one minus sign because the magnitude is
			// formatted alone.
			return (percent >= 0 ? "+" : "-") + Math.Abs(percent).ToString("0.0", CultureInfo.InvariantCulture) + "%";
		}

		/// <summary>The card's headline.</summary>
		public static string Headline(string symbol, DateTime sessionDay, DateTime today)
		{
			// Any other day is named only by weekday, so the headline assumes a session within the
			// past week.
			string when = sessionDay.Date == today.Date ? "Today" : sessionDay.ToString("dddd", CultureInfo.InvariantCulture);
			return when + " " + symbol + " was up the most from the open";
		}

		/// <summary>
		/// The bands of a profile config, in plain words.
		/// </summary>
		public static List<string> BandLines(string config)
		{
			List<string> lines = new List<string>();
			if (string.IsNullOrEmpty(config))
			{
				return lines;
			}

			Dictionary<string, double> p = new Dictionary<string, double>();
			foreach (string part in config.Split('&'))
			{
				int eq = part.IndexOf('=');
				double v;
				// Parts without a numeric value, such as form, sort, WN or the show columns, are
				// skipped; a later duplicate key replaces an earlier one.
				if (eq > 0 && double.TryParse(part.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
				{
					p[part.Substring(0, eq)] = v;
				}
			}

			BandLine(lines, p, "Price", "Price", d => "$" + Plain(d));
			BandLine(lines, p, "Relative volume", "RV", d => Plain(d));
			BandLine(lines, p, "Change from yesterday's close", "FCP", d => Signed(d));
			BandLine(lines, p, "Gap at the open", "GUP", d => Signed(d));
			BandLine(lines, p, "5-minute volume", "Vol5", d => Plain(d));
			BandLine(lines, p, "Position in the day's range", "RD", d => Plain(d) + "%");
			BandLine(lines, p, "Float", "Float", Shares);

			return lines;
		}

		private static void BandLine(List<string> lines, IDictionary<string, double> p, string label, string code, Func<double, string> format)
		{
			double lo, hi;
			bool a = p.TryGetValue("Min" + code, out lo);
			bool b = p.TryGetValue("Max" + code, out hi);
			if (a && b)
			{
				lines.Add(label + " " + format(lo) + " to " + format(hi));
			}
			else if (a)
			{
				lines.Add(label + " at least " + format(lo));
			}
			else if (b)
			{
				lines.Add(label + " at most " + format(hi));
			}
		}

		private static string Plain(double v)
		{
			return v.ToString("#,##0.##", CultureInfo.InvariantCulture);
		}

		private static string Signed(double v)
		{
			return (v >= 0 ? "+" : "-") + Math.Abs(v).ToString("0.##", CultureInfo.InvariantCulture) + "%";
		}

		private static string Shares(double v)
		{
			// E.g. 2,450,000 gives 2.5M and 8,400 gives 8.4K.
			if (v >= 1000000) return (v / 1000000).ToString("0.#", CultureInfo.InvariantCulture) + "M";
			if (v >= 1000) return (v / 1000).ToString("0.#", CultureInfo.InvariantCulture) + "K";
			return Plain(v);
		}

		/// <summary>
		/// The morning line: how many stocks look like the mover did before it ran, naming
		/// yesterday when the tagged day was the previous session, otherwise its weekday.
		/// </summary>
		public static string MorningLine(int count, string symbol, DateTime taggedDay, DateTime today, TopListLastClose.Calendar calendar)
		{
			string when = IsPreviousSession(taggedDay, today, calendar)
				? "yesterday's"
				: taggedDay.ToString("dddd", CultureInfo.InvariantCulture) + "'s";
			return count <= 0
				? "Watching for stocks that look like " + when + " " + symbol + " did before it ran"
				: count + (count == 1 ? " stock looks" : " stocks look") + " like " + when + " " + symbol + " did before it ran";
		}

		/// <summary>
		/// Whether the day is the session just before today - yesterday, or the last session
		/// before the closed days in between.
		/// </summary>
		public static bool IsPreviousSession(DateTime day, DateTime today, TopListLastClose.Calendar calendar)
		{
			DateTime probe = today.Date.AddDays(-1);
			// The calendar day just before today is always the previous session, even when it is
			// marked closed.
			if (probe == day.Date)
			{
				return true;
			}
			// Walks back over at most ten closed days, so a longer gap is never matched.
			for (int back = 0; back < 10 && calendar.IsClosedDay(probe); back++)
			{
				probe = probe.AddDays(-1);
			}
			return probe == day.Date;
		}

		/// <summary>
		/// The count line with the time the bands were measured at. With no time it falls back
		/// to the plain count line.
		/// </summary>
		public static string LikeLine(int count, string symbol, string clock)
		{
			if (string.IsNullOrWhiteSpace(clock))
			{
				return LikeLine(count, symbol);
			}
			if (count <= 0)
			{
				return "No other stock looked like " + symbol + " at " + clock + ", before it ran. The list keeps looking from tomorrow's open.";
			}
			return count + (count == 1 ? " stock looked" : " stocks looked") + " like " + symbol + " at " + clock + ", before it ran";
		}

		/// <summary>Says when the count was taken.</summary>
		public static string CountedLine(string clock)
		{
			return "Counted at " + (string.IsNullOrWhiteSpace(clock) ? "the start of the run" : clock)
				+ ", before the run. At the close the stock has already moved, so the same bands would not catch it.";
		}

		public static string LikeLine(int count, string symbol)
		{
			return count <= 0
				? "No stock looks like " + symbol + " did before it ran - yet. The list keeps looking."
				: count + (count == 1 ? " stock looks" : " stocks look") + " like " + symbol + " did before it ran";
		}

		public static readonly string[] FingerprintCodes = new string[] { "Price", "RV", "FCP", "GUP", "Vol5", "RD", "Float" };
	}
}
