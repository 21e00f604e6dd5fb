using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The pure decisions behind the Alert Window's past-alert rows.
    /// </summary>
    public static class AlertPastRows
    {
        /// <summary>
        /// The most past rows the window keeps and asks for while the market
        /// is closed.
        /// </summary>
        public const int Wanted = 50;

        /// <summary>How many calendar days of first-page alerts a seeding fetch looks back.</summary>
        public static readonly int[] LookbackDays = { 0, 7, 30 };

        /// <summary>How long a fresh row waits before looking at the clock.</summary>
        public static readonly TimeSpan Wait = TimeSpan.FromSeconds(1);

        /// <summary>Whether the market is open right now; false when that cannot be told.</summary>
        public static Func<bool> MarketOpenNow { get; set; } = new Func<bool>(() =>
        {
            // Any failure to tell counts as closed, so the window asks for Wanted past rows
            // instead of one.
            try { return GuiEnvironment.IsMarketOpenNow(); }
            catch (Exception) { return false; }
        });

        /// <summary>
        /// Whether nothing live is going to arrive soon: in the quiet Pacific
        /// hours, or when the known schedule puts a closed day in the
        /// extended stretch ahead.
        /// </summary>
        public static Func<bool> NothingLiveIsComing { get; set; } = new Func<bool>(() =>
            QuietNow() ||
            TopListLastClose.IsKnownClosed(() =>
                TopListLastClose.ExtendedStretchHasClosedDay(GuiEnvironment.GetNowInMarketTimeZone(),
                    TopListLastClose.Calendar.Application())));

        /// <summary>
        /// Whether the past rows are to be shown: the wait is over, history
        /// is on, the screen has no rows, there are past rows, and the
        /// columns are known.
        /// </summary>
        public static bool ShouldShow(bool waitOver, bool historyOff, int rowsOnScreen, int pastRows, bool columnsKnown)
        {
            // All five must hold at once; a single live row on screen keeps the past rows hidden.
            return waitOver && !historyOff && rowsOnScreen == 0 && pastRows > 0 && columnsKnown;
        }

        /// <summary>How many past rows to ask for: one while the market is open, Wanted otherwise.</summary>
        public static int AskFor(bool marketOpen)
        {
            // While open, one past row is enough to fill the screen until live alerts arrive.
            return marketOpen ? 1 : Wanted;
        }

        /// <summary>
        /// Whether the Pacific wall clock is between 17:00 and 01:00.
        /// Pure; pacificNow is the Pacific wall-clock time.
        /// </summary>
        public static bool QuietHours(DateTime pacificNow)
        {
            // The range wraps midnight, so it is an "or": 17:00 through 23:59, then 00:00 through
            // 00:59.
            return pacificNow.Hour >= 17 || pacificNow.Hour < 1;
        }

        /// <summary>QuietHours for Pacific wall time now, or false when the zone does not resolve.</summary>
        private static bool QuietNow()
        {
            try
            {
                // Converting from UtcNow follows daylight saving; a missing zone id throws and
                // lands in the catch.
                return QuietHours(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,
                    TimeZoneInfo.FindSystemTimeZoneById("Pacific Standard Time")));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the newest Wanted rows of rows given oldest first.
        /// </summary>
        public static List<T> Pick<T>(IEnumerable<T> rows, Func<T, DateTime> timeOf)
        {
            // The index breaks ties, so rows with equal times keep their given order, which a
            // plain OrderBy also would but this states it outright.
            List<T> sorted = rows.Select((T row, int index) => new { row, index, time = timeOf(row) })
                .OrderBy(x => x.time).ThenBy(x => x.index).Select(x => x.row).ToList();
            // From 60 rows this keeps the last 50, the newest; 50 or fewer come back whole.
            return sorted.Count > Wanted ? sorted.GetRange(sorted.Count - Wanted, Wanted) : sorted;
        }

        /// <summary>A row's time — the CurrentCulture clock time, or day and clock for another day.</summary>
        public static string AsOf(DateTime time, DateTime today)
        {
            // Only the date parts are compared, so any time earlier today still counts as today.
            return time.Date == today.Date
                ? time.ToString("h:mm tt", CultureInfo.CurrentCulture)
                : time.ToString("ddd M/d h:mm tt", CultureInfo.CurrentCulture);
        }

        /// <summary>"History · as of [time] · waiting for a live signal".</summary>
        public static string WaitingNote(string asOf)
        {
            return "History · as of " + asOf + " · waiting for a live signal";
        }

        /// <summary>"Live from [time] · history below", with ([day]) when a history day is given.</summary>
        public static string LiveNote(DateTime liveFrom, string historyDay = null)
        {
            return "Live from " + liveFrom.ToString("h:mm tt", CultureInfo.CurrentCulture) + " · history below"
                + (string.IsNullOrEmpty(historyDay) ? "" : " (" + historyDay + ")");
        }

        /// <summary>The day prefix for an alert on another day — "ddd M/d", or null on today's.</summary>
        public static string DayOf(DateTime time, DateTime today)
        {
            // Same format as the day part of AsOf, so the prefix and the as-of text agree.
            return time.Date == today.Date ? null : time.ToString("ddd M/d", CultureInfo.CurrentCulture);
        }
    }
}
