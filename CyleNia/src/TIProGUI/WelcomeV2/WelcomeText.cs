using System;
using System.Globalization;
using CyleNia.TIProGUI.AssistantV2;

namespace CyleNia.TIProGUI.WelcomeV2
{
	/// <summary>
	/// Pure text for the Welcome window, kept apart from the controls so it can be tested.
	/// </summary>
	public static class WelcomeText
	{
		/// <summary>"Good afternoon, Sam", with no stray comma when the name is unknown.</summary>
		public static string Greeting(DateTime localNow, string firstName)
		{
			// Hours 0 to 11 are morning, 12 to 16 afternoon, 17 onward evening; 17:00 is evening.
			string part = localNow.Hour < 12 ? "Good morning" : localNow.Hour < 17 ? "Good afternoon" : "Good evening";
			// Blank or all-space names count as unknown, so "Good evening" carries no trailing
			// comma.
			string name = (firstName ?? "").Trim();
			return name == "" ? part : part + ", " + name;
		}

		/// <summary>"The market is open." and so on. Empty without a server clock.</summary>
		public static string MarketLine(MarketMoment moment)
		{
			// No moment means no server clock, and the page then shows nothing rather than
			// guessing.
			if (moment == null) return "";
			switch (moment.Phase)
			{
				case MarketPhase.Open:
					return "The market is open.";
				case MarketPhase.PreMarket:
					// The countdown is added only when the time to the open is known; otherwise
					// only the first sentence is shown.
					return "Pre-market is trading." + (moment.UntilOpen.HasValue ? " The market opens in " + Span(moment.UntilOpen.Value) + "." : "");
				case MarketPhase.AfterHours:
					return "After-hours trading" + (moment.PostMarketEndsLocal.HasValue ? " until " + Clock(moment.PostMarketEndsLocal.Value) : "") + ".";
				default:
					// Any phase not listed above, closed included, falls here.
					return moment.NextOpenLocal.HasValue
						? "The market is closed. It opens " + When(moment.NextOpenLocal.Value, moment.LocalNow) + "."
						: "The market is closed.";
			}
		}

		/// <summary>A rough length of time: "2 minutes", "3 hours 10 minutes".</summary>
		public static string Span(TimeSpan span)
		{
			// A time already passed is shown as "less than a minute" instead of a negative count.
			if (span < TimeSpan.Zero) span = TimeSpan.Zero;
			// TotalHours is truncated, so 1 h 59 min gives hours 1 and minutes 59, not 2 hours.
			int hours = (int)span.TotalHours;
			int minutes = span.Minutes;
			if (hours <= 0 && minutes <= 0) return "less than a minute";
			if (hours <= 0) return minutes + (minutes == 1 ? " minute" : " minutes");
			// From a day up, minutes and leftover hours are dropped: 50 hours gives "2 days".
			if (hours >= 24) return (hours / 24) + (hours / 24 == 1 ? " day" : " days");
			return hours + (hours == 1 ? " hour" : " hours") + (minutes > 0 ? " " + minutes + (minutes == 1 ? " minute" : " minutes") : "");
		}

		/// <summary>"9:30 AM".</summary>
		public static string Clock(DateTime local)
		{
			// Invariant culture keeps "AM"/"PM" in English whatever the user's regional setting.
			return local.ToString("h:mm tt", CultureInfo.InvariantCulture);
		}

		/// <summary>"today at 4:00 PM" or "tomorrow at 9:30 AM".</summary>
		public static string When(DateTime local, DateTime now)
		{
			// Counts calendar days, not 24-hour periods: 23:00 to 01:00 the next day is 1, so
			// "tomorrow".
			int days = (int)(local.Date - now.Date).TotalDays;
			// A date already past still reads "today"; two or more days ahead gives the weekday
			// name.
			string day = days <= 0 ? "today" : days == 1 ? "tomorrow" : local.DayOfWeek.ToString();
			return day + " at " + Clock(local);
		}
	}
}
