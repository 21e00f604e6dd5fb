using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// Work out which days a run covers, so a window can be cut when the
    /// file carries no day dates.
    /// </summary>
    public static class OmRunCalendar
    {
        /// <summary>
        /// Trading days a close runs after its entry day. Zero for the
        /// intraday exits.
        /// </summary>
        public static int DaysToHold(OmExitKind kind, int daysAhead)
        {
            // FutureOpen exits at the open after daysAhead sessions, so it spans one more day than
            // the count. For example, daysAhead 0 gives 1 and daysAhead 2 gives 3.
            switch (kind)
            {
                case OmExitKind.FutureOpen:
                    return Math.Max(0, daysAhead) + 1;
                case OmExitKind.FutureClose:
                    // A future close is at least one session after entry, even when daysAhead is 0
                    // or negative.
                    return Math.Max(1, daysAhead);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// The last session a study's entries could fall on, given the
        /// newest day it has data for.
        /// </summary>
        public static DateTime LastEntryDay(DateTime newestDataDay, int daysToHold,
            Func<DateTime, bool> isClosed = null)
        {
            // Takes daysToHold+1 sessions ending on the newest day. The first of them, assumed
            // here to be the oldest, is the last day an entry could still have closed. For
            // example, holding 1 day gives 2 sessions, and the earlier one is used.
            List<DateTime> back = OmQuant.TradingDaysBack(newestDataDay,
                Math.Max(0, daysToHold) + 1, isClosed);
            // Falls back to the newest day itself if no sessions came back.
            return back.Count > 0 ? back[0] : newestDataDay.Date;
        }

        /// <summary>
        /// The newest session before today: the day before, skipping
        /// weekends and closed days.
        /// </summary>
        public static DateTime NewestDataDay(DateTime nowAtExchange,
            Func<DateTime, bool> isClosed = null)
        {
            DateTime day = nowAtExchange.Date.AddDays(-1);
            // The guard stops an endless loop if isClosed marks every day closed. After 14 tries
            // it returns yesterday regardless.
            for (int guard = 0; guard < 14; guard++)
            {
                if (day.DayOfWeek != DayOfWeek.Saturday
                    && day.DayOfWeek != DayOfWeek.Sunday
                    && (isClosed == null || !isClosed(day))) return day;
                day = day.AddDays(-1);
            }
            return nowAtExchange.Date.AddDays(-1);
        }

        /// <summary>
        /// The last entry day a run written now would have.
        /// </summary>
        public static DateTime LastEntryDayOfRunAt(DateTime nowAtExchange,
            OmExitKind kind, int daysAhead, Func<DateTime, bool> isClosed = null)
        {
            return LastEntryDay(NewestDataDay(nowAtExchange, isClosed),
                DaysToHold(kind, daysAhead), isClosed);
        }
    }
}
