using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Where the plan's 100 trades a day ran out. Once a day reaches that many trades no
    /// more are taken that day, so every count the run reports is a floor. This counter
    /// exists so the OddsMaker can say so instead of printing one.
    /// </summary>
    public sealed class OmDayCap
    {
        public const int TradesPerDay = 100;
        public const double MinFillMinutes = 1d;

        public int Days { get; private set; }

        /// <summary>How many days reached the limit.</summary>
        public int CappedDays { get; private set; }

        /// <summary>Trades actually written down.</summary>
        public int Trades { get; private set; }

        /// <summary>When the first of the capped days filled. Null when nothing ran out.</summary>
        public DateTime? EarliestFull { get; private set; }

        /// <summary>
        /// Roughly how many trades the run would have taken without the limit: each capped
        /// day's trades scaled up by how much of the entry window was left when it filled.
        /// </summary>
        public double Estimated { get; private set; }

        public bool Capped { get { return CappedDays > 0; } }

        /// <summary>At least half of the days ran out, so the whole run is a clipped one.</summary>
        public bool MostlyCapped { get { return CappedDays > 0 && CappedDays * 2 >= Days; } }

        /// <summary>
        /// Counts the days that ran out. A day counts as full once it holds
        /// <see cref="TradesPerDay"/> trades; it filled at its last entry.
        /// </summary>
        public static OmDayCap Read(IEnumerable<OmTrade> trades, DateTime marketOpen, OmSetup setup = null, int sessionMinutes = OmSetup.RegularSessionMinutes)
        {
            OmDayCap cap = new OmDayCap();
            List<OmTrade> all = (trades ?? Enumerable.Empty<OmTrade>()).Where(t => t != null).ToList();

            // Below two minutes the session is taken as the full 390-minute day.
            if (sessionMinutes < 2)
                sessionMinutes = OmSetup.RegularSessionMinutes;
            double entryStart = setup == null ? 0 : Math.Max(0, setup.EntryStartMinutes);
            // EntryEndMinutes counts back from the close, so the window ends at sessionMinutes
            // minus it.
            double entryEnd = setup == null ? sessionMinutes : sessionMinutes - Math.Max(0, setup.EntryEndMinutes);
            // A window that is empty or inverted falls back to the whole session, so the division
            // below never sees a zero or negative width.
            if (entryEnd <= entryStart)
            {
                entryStart = 0;
                entryEnd = sessionMinutes;
            }
            double window = entryEnd - entryStart;

            double estimated = 0;
            cap.Trades = all.Count;
            foreach (IGrouping<DateTime, OmTrade> day in all.GroupBy(t => t.EntryDay))
            {
                cap.Days++;
                int filled = day.Count();
                // Days under the limit add their own count unscaled.
                if (filled < TradesPerDay)
                {
                    estimated += filled;
                    continue;
                }
                cap.CappedDays++;
                DateTime full = day.Max(t => t.EntryTime);
                // Only the time of day is compared, so the earliest fill can come from any date.
                if (cap.EarliestFull == null || full.TimeOfDay < cap.EarliestFull.Value.TimeOfDay)
                    cap.EarliestFull = full;

                // Minutes from the open to the filling trade, less the window's own start, so the
                // fraction is measured within the entry window.
                double minutes = (full.TimeOfDay - marketOpen.TimeOfDay).TotalMinutes - entryStart;
                // The fraction is held between 1/window and 1, so a day that fills at or before
                // the window opens scales by the window in minutes rather than dividing by zero. A
                // day that fills 195 minutes into a 390-minute window gives 0.5, so its 100 trades
                // count as 200.
                double fraction = Math.Min(1, Math.Max(1, minutes) / window);
                estimated += filled / fraction;
            }

            cap.Estimated = estimated;
            return cap;
        }

        /// <summary>The sentences that say so. Empty when nothing was clipped.</summary>
        public string Words()
        {
            return Words(CappedDays, Days, EarliestFull);
        }

        public static string Words(int cappedDays, int days, DateTime? earliestFull)
        {
            if (cappedDays <= 0)
                return "";

            // Keeps the phrasing sane when fewer days are passed than capped days.
            days = Math.Max(days, cappedDays);
            string day = cappedDays == days
                ? (days == 1 ? "its only day" : "all " + days.ToString("N0", CultureInfo.CurrentCulture) + " of its days")
                : cappedDays.ToString("N0", CultureInfo.CurrentCulture) + " of its " + days.ToString("N0", CultureInfo.CurrentCulture) + " days";
            string when = earliestFull == null
                ? ""
                : (cappedDays > 1 ? ", once as early as " : ", by ") + earliestFull.Value.ToString("h:mm tt", CultureInfo.CurrentCulture);

            string text = "CyleNia stops at " + TradesPerDay + " trades a day. This strategy hit that on " + day + when
                        + ", so it really took more trades than this shows.";
            // The same half-or-more rule as MostlyCapped, reapplied to the passed counts.
            if (cappedDays * 2 >= days)
                text += " To bring the trades down, narrow it first: a higher Min, a price range or a shorter time to enter.";
            return text;
        }
    }
}
