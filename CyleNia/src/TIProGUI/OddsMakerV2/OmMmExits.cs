using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The exits a Money Machine axis uses, in the form the machine takes. Lengths are in
    /// minutes. The stop is a percent of the entry price, or the name of a saved filter.
    /// What the strategy did that the machine cannot follow is listed in NotCarried.
    /// </summary>
    public sealed class OmMmExits
    {
        /// <summary>The first minute of the entry window, as the machine counts it - 0 is the open.</summary>
        public int EntryStartMinutes;

        /// <summary>Minutes from the open to the end of the entry window - the length the machine takes.</summary>
        public int EntryEndMinutes;

        /// <summary>Whether these exits are the strategy as tested, rather than the machine's defaults.</summary>
        public bool AsTested;

        /// <summary>Exit once held this many minutes; 0 means not set.</summary>
        public int ExitAfterMinutes;

        /// <summary>Exit this many minutes before the close; 0 means not set.</summary>
        public int ExitMinutesBeforeClose;

        /// <summary>The stop as a percent of the entry price; null means not set.</summary>
        public double? StopPercent;

        /// <summary>The name of the saved filter the stop comes from, when it comes from one.</summary>
        public string StopFilter;

        /// <summary>No stop at all was specified, as tested or not.</summary>
        public bool NoStop;

        /// <summary>The profit target as a percent of the entry price; null means not set.</summary>
        public double? TargetPercent;

        /// <summary>True when the strategy is long.</summary>
        public bool Long = true;

        /// <summary>What the strategy did that the machine cannot follow.</summary>
        public System.Collections.Generic.List<string> NotCarried = new System.Collections.Generic.List<string>();

        /// <summary>When the entry window opens, counted from the given open.</summary>
        public DateTime EntryStart(DateTime open)
        {
            return open.AddMinutes(EntryStartMinutes);
        }

        /// <summary>
        /// When the entry window closes, counted from the given open; EntryEndMinutes runs from the
        /// open, not back from the close.
        /// </summary>
        public DateTime EntryEnd(DateTime open)
        {
            return open.AddMinutes(EntryEndMinutes);
        }

        /// <summary>The window in the words the box holds: "10:30 AM to 12:00 PM".</summary>
        public string EntryWords(DateTime open)
        {
            var culture = CultureInfo.CurrentCulture;
            return EntryStart(open).ToString("h:mm tt", culture)
                 + " to "
                 + EntryEnd(open).ToString("h:mm tt", culture);
        }

        /// <summary>
        /// The entry window in minutes from the open, kept inside the session. A session of
        /// unknown length is taken as 390 minutes.
        /// </summary>
        public static void EntryWindow(OmSetup setup, int sessionMinutes, out int start, out int end)
        {
            // A zero or negative session length falls back to 390, so a missing length still gives
            // a usable window.
            int span = sessionMinutes > 0 ? sessionMinutes : OmSetup.RegularSessionMinutes;
            // Start is clamped to 0 through span - 1, which leaves room for a window of at least
            // one minute.
            start = Math.Max(0, Math.Min(span - 1, setup.EntryStartMinutes));
            // The end is taken back from the session's close, so setup.EntryEndMinutes counts
            // minutes before the close. With 390 and 30, end is 360. It is kept at least one past
            // start, so the window is never empty.
            end = Math.Max(start + 1, Math.Min(span, span - Math.Max(0, setup.EntryEndMinutes)));
        }

        /// <summary>The exits in words, for showing; empty when they are not as tested.</summary>
        /// <param name="filterName">Turns the stop filter into the name it was saved under.</param>
        public string Words(Func<string, string> filterName = null)
        {
            if (!AsTested)
            {
                return "";
            }

            var parts = new List<string>();
            // An exit after a hold wins over one before the close, and with neither set the words
            // say the close. This follows From, which sets at most one of the two.
            if (ExitAfterMinutes > 0)
            {
                parts.Add("Exit after " + Minutes(ExitAfterMinutes));
            }
            else if (ExitMinutesBeforeClose > 0)
            {
                parts.Add("Exit " + ExitMinutesBeforeClose + " min before the close");
            }
            else
            {
                parts.Add("Exit at the close");
            }

            // NoStop is checked first, so a stop percent or filter left on these exits is not
            // shown alongside it.
            if (NoStop)
            {
                parts.Add("no stop");
            }
            else if (StopPercent.HasValue)
            {
                parts.Add(StopPercent.Value.ToString("0.##", CultureInfo.CurrentCulture) + "% stop");
            }
            else if (!string.IsNullOrEmpty(StopFilter))
            {
                // A filter, by its saved name where one is given.
                parts.Add((filterName == null ? StopFilter : filterName(StopFilter)) + " stop");
            }

            if (TargetPercent.HasValue)
            {
                parts.Add("+" + TargetPercent.Value.ToString("0.##", CultureInfo.CurrentCulture) + "% target");
            }

            return string.Join(" · ", parts);
        }

        private static string Minutes(int m)
        {
            return OmPlain.Hold(m);
        }

        /// <summary>
        /// The exits the machine should carry, from the strategy that was tested. What it
        /// cannot do stays behind, and is listed in NotCarried.
        /// </summary>
        public static OmMmExits From(OmSetup setup, bool asTested, int sessionMinutes)
        {
            // A null setup is read as a default OmSetup, so a result is always returned.
            OmSetup s = setup ?? new OmSetup();
            int start, end;
            EntryWindow(s, sessionMinutes, out start, out end);
            var exits = new OmMmExits
            {
                Long = s.Long,
                EntryStartMinutes = start,
                EntryEndMinutes = end,
                AsTested = asTested,
            };

            if (!asTested)
            {
                // Only the window is carried for exits that were not tested.
                return exits;
            }

            switch (s.ExitKind)
            {
                case OmExitKind.MinutesAfterEntry:
                    // At least one minute, so a hold of zero still counts as set and is not taken
                    // for "not set".
                    exits.ExitAfterMinutes = Math.Max(1, s.MinutesAfterEntry); break;
                case OmExitKind.TimeOfDay:
                    exits.ExitMinutesBeforeClose = s.MinutesBeforeClose; break;
                // Any other exit kind falls through here, and only holding overnight is named as
                // not carried.
                default:
                    // The Money Machine closes every position before the close; a strategy that
                    // held across the night cannot be followed.
                    exits.NotCarried.Add("holding overnight (the Money Machine closes every position before the close)");
                    break;
            }

            if (!s.UseStop)
            {
                exits.NoStop = true;
            }
            else
            {
                if (s.StopMode == OmLevelMode.Filter)
                {
                    exits.StopFilter = s.StopFilter;
                }
                else if (s.Percent)
                {
                    exits.StopPercent = s.StopValue;
                }
                else
                {
                    // Only a percent stop carries; a dollar stop leaves both StopPercent and
                    // StopFilter null.
                    exits.NotCarried.Add("a stop in dollars a share (your default stop is used)");
                }
            }
            // The wiggle is noted separately, so it is listed even when the stop itself did carry.
            if (s.UseStop && s.Wiggle)
            {
                exits.NotCarried.Add("the wiggle on the stop");
            }

            if (s.UseTarget)
            {
                // A target carries only as a percentage, and only when the setup is in percent
                // too. A percentage mode with Percent off is listed as a dollar target.
                if (s.TargetMode == OmLevelMode.Percentage && s.Percent)
                {
                    exits.TargetPercent = s.TargetValue;
                }
                else
                {
                    exits.NotCarried.Add(s.TargetMode == OmLevelMode.Filter
                        ? "a target from a filter" : "a target in dollars a share");
                }
            }

            if (s.Advanced == OmAdvancedExit.TrailingPercent)
            {
                exits.NotCarried.Add("the trailing stop in percent");
            }
            if (s.Advanced == OmAdvancedExit.TrailingBars)
            {
                exits.NotCarried.Add("the trailing stop in bars");
            }
            if (s.Advanced == OmAdvancedExit.ExitAlert)
            {
                exits.NotCarried.Add("the exit alert");
            }

            return exits;
        }
    }
}
