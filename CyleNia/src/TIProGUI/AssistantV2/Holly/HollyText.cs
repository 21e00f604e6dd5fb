/*
 * Composes the assistant home-screen strings from a profile, the current time and a MarketMoment.
 * Headline joins a time-of-day salutation with either a market-phase sentence or a setup prompt.
 * MarketSubtitle combines a snapshot verdict with the phase into a longer line that ends with an
 * invitation to build a scan or top list. Clock times, weekdays and month names are formatted with
 * the invariant culture, so they read in English under any locale. Configuration profiles switch
 * the title, welcome, placeholder, ask and reassurance to setup wording, split by whether Kind is
 * TopList.
 */
using System;
using System.Globalization;

namespace CyleNia.TIProGUI.AssistantV2.Holly
{
    // Pure text for the home screen - the greeting and the market line under
    // it - kept free of WPF so the logic is testable on its own.
    public static class HollyText
    {
        /// <summary>
        /// Hours 0 to 11 give morning, 12 to 16 give afternoon, and 17 to 23 give evening.
        /// </summary>
        public static string GreetingWord(DateTime now)
        {
            if (now.Hour < 12) return "Good morning";
            if (now.Hour >= 17) return "Good evening";
            return "Good afternoon";
        }

        /// <summary>
        /// A null, empty or whitespace name becomes "Trader"; any other name is trimmed before use.
        /// </summary>
        public static string Salutation(string firstName, DateTime now)
        {
            string name = string.IsNullOrWhiteSpace(firstName) ? "Trader" : firstName.Trim();
            return GreetingWord(now) + ", " + name + ".";
        }

        // The market line leads for ordinary conversations but not for
        // setup ones, which ask for the setup instead.
        public static string Headline(AssistantProfile profile, string firstName, DateTime now,
            MarketMoment market = null)
        {
            // The market sentence is used only for non-configuration profiles that have a market
            // moment; every other case gets the Ask prompt.
            if (!profile.IsConfiguration && market != null)
                return Salutation(firstName, now) + " " + MarketLine(market);
            return Salutation(firstName, now) + " " + Ask(profile);
        }

        public static string MarketLine(MarketMoment m)
        {
            switch (m.Phase)
            {
                case MarketPhase.Open: return "The market is open.";
                case MarketPhase.PreMarket:
                    // Without an UntilOpen duration, the sentence falls back to a generic "soon".
                    return m.UntilOpen.HasValue
                        ? "The market opens in " + Duration(m.UntilOpen.Value) + "."
                        : "The market opens soon.";
                case MarketPhase.AfterHours:
                    return m.LastCloseLocal.HasValue
                        ? "The market closed at " + Clock(m.LastCloseLocal.Value) + "."
                        : "The market has closed.";
                default:
                    return "The market is closed right now.";
            }
        }

        // States the snapshot's verdict in plain words, whether the snapshot
        // stands alone or is introducing a scan or a top list.
        public static string MarketSubtitle(MarketMoment m, string verdict,
            DateTime? asOfLocal = null)
        {
            // Verdict is null for a blank headline, and the tail wording changes to match.
            string v = Verdict(verdict);
            string tail = v != null
                ? "Ask me to build a scan or a top list from it."
                : "Ask me for a scan or a top list and I'll build it.";
            string closeDay = CloseDay(m);
            switch (m.Phase)
            {
                // With no verdict, the open-market subtitle is just the tail.
                case MarketPhase.Open:
                    // The snapshot's own timestamp, not the clock at render:
                    // the text is built once.
                    return v != null
                        ? (asOfLocal.HasValue ? "As of " + Clock(asOfLocal.Value) + " the market is " : "Here's the market right now: ")
                            + v + ". " + tail
                        : tail;
                case MarketPhase.PreMarket:
                    // The prior close is mentioned only when both a verdict and a close day exist.
                    return "Pre-market is trading." + (v != null && closeDay != null
                        ? " As of " + closeDay + " close it was " + v + "." : "") + " " + tail;
                case MarketPhase.AfterHours:
                    return (m.PostMarketEndsLocal.HasValue
                        ? "After-hours trading runs until " + Clock(m.PostMarketEndsLocal.Value) + "."
                        : "After-hours trading is on.")
                        + (v != null ? " At the close it was " + v + "." : "") + " " + tail;
                default:
                    // The closed-market subtitle joins an optional close sentence and an optional
                    // next-open sentence before the tail; either can be empty.
                    string close = v != null && closeDay != null ? "As of " + closeDay + " close it was " + v + ". " : "";
                    string open = m.NextOpenLocal.HasValue
                        ? "It opens " + When(m.NextOpenLocal.Value, m.LocalNow)
                            + (m.UntilOpen.HasValue
                                ? " (in " + Duration(m.UntilOpen.Value) + ")" : "") + ". "
                        : "";
                    return close + open + tail;
            }
        }

        /// <summary>
        /// Lowercases the headline and turns comma lists into "and": "Bullish, Strengthening"
        /// becomes "bullish and strengthening".
        /// </summary>
        public static string Verdict(string headline)
        {
            if (string.IsNullOrWhiteSpace(headline)) return null;
            return headline.Trim().ToLowerInvariant().Replace(", ", " and ");
        }

        /// <summary>
        /// Returns "today's" for the current market day, a weekday name such as "Monday's" within
        /// six days, and otherwise an abbreviated month and day. It returns null when there is no
        /// last close.
        /// </summary>
        public static string CloseDay(MarketMoment m)
        {
            if (!m.LastCloseMarketDay.HasValue) return null;
            var day = m.LastCloseMarketDay.Value.Date;
            if (day == m.MarketToday.Date) return "today's";
            if ((m.MarketToday.Date - day).TotalDays < 7)
                return day.DayOfWeek + "'s";
            return day.ToString("MMM d", CultureInfo.InvariantCulture) + "'s";
        }

        public static string When(DateTime local, DateTime localNow)
        {
            // The day difference is computed on dates only, so any time later today counts as
            // "today".
            int days = (int)(local.Date - localNow.Date).TotalDays;
            string d = days == 0 ? "today" : days == 1 ? "tomorrow"
                : days < 7 ? local.DayOfWeek.ToString()
                : local.ToString("MMM d", CultureInfo.InvariantCulture);
            return d + " at " + Clock(local);
        }

        /// <summary>
        /// Picks the largest whole unit: 1 day 3 hours gives "1 d 3 h", and 2 hours 5 minutes gives
        /// "2 h 5 min". Anything under two minutes, including zero, gives "a minute".
        /// </summary>
        public static string Duration(TimeSpan span)
        {
            if (span.TotalDays >= 1) return (int)span.TotalDays + " d " + span.Hours + " h";
            if (span.TotalHours >= 1) return (int)span.TotalHours + " h " + span.Minutes + " min";
            if (span.TotalMinutes >= 2) return (int)span.TotalMinutes + " min";
            return "a minute";
        }

        private static string Clock(DateTime t)
            => t.ToString("h:mm tt", CultureInfo.InvariantCulture);

        /// <summary>
        /// Any Kind other than TopList gets the alert-window wording.
        /// </summary>
        private static string Ask(AssistantProfile profile)
        {
            if (!profile.IsConfiguration) return "What would you like to know?";
            return profile.Kind.GetValueOrDefault() != CyleNia.ZenbeLio.Configuration.ConfigurationType.TopList
                ? "Describe the alert window strategy you want."
                : "Describe the top list you want.";
        }

        /// <summary>
        /// Configuration profiles get the setup notice, and the flag only selects between the two
        /// conversation lines.
        /// </summary>
        public static string Reassurance(AssistantProfile profile, bool snapshotShown = false)
        {
            if (profile.IsConfiguration) return "Nothing changes until you choose a setup.";
            return snapshotShown
                ? "Here's the market right now. Ask me to build a scan or a top list from it."
                : "Ask me for a scan or a top list and I'll build it.";
        }

        public static string Title(AssistantProfile profile)
        {
            if (!profile.IsConfiguration) return "AI Assistant";
            return profile.Kind.GetValueOrDefault() != CyleNia.ZenbeLio.Configuration.ConfigurationType.TopList
                ? "Configure Alert window" : "Configure Top List window";
        }

        /// <summary>
        /// Non-configuration profiles get an empty welcome.
        /// </summary>
        public static string Welcome(AssistantProfile profile)
        {
            if (!profile.IsConfiguration) return "";
            string product = profile.Kind.GetValueOrDefault() == CyleNia.ZenbeLio.Configuration.ConfigurationType.TopList
                ? "top list" : "alert window";
            return "I'm ready to help you configure your " + product + ". "
                 + "Below are some examples to help you get started.";
        }

        /// <summary>
        /// Non-configuration profiles keep their own placeholder text.
        /// </summary>
        public static string Placeholder(AssistantProfile profile)
        {
            if (!profile.IsConfiguration) return profile.Placeholder;
            return profile.Kind.GetValueOrDefault() != CyleNia.ZenbeLio.Configuration.ConfigurationType.TopList
                ? "Describe the alert strategy you want."
                : "Describe the top list you want.";
        }
    }
}
