using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Finds the last entry day of a run on the trading calendar.
    /// </summary>
    public static class OmRunCalendar
    {
        /// Trading days that must pass AFTER the newest data day (0 = exit on the entry day).
        /// A future-open exit adds one day beyond N; a future-close exit adds N trading days (at least one).
        public static int DaysToHold(OmExitKind kind, int daysAhead)
        {
            // For example, FutureOpen with daysAhead 2 holds 3 days and FutureClose with daysAhead
            // 0 holds 1. A negative daysAhead counts as 0 for an open exit and 1 for a close exit.
            switch (kind)
            {
                case OmExitKind.FutureOpen:
                    return Math.Max(0, daysAhead) + 1;
                case OmExitKind.FutureClose:
                    return Math.Max(1, daysAhead);
                default:
                    return 0;
            }
        }

        /// The trading day that lies daysToHold trading days before the newest data day.
        public static DateTime LastEntryDay(DateTime newestDataDay, int daysToHold,
            Func<DateTime, bool> isClosed = null)
        {
            // Asks for daysToHold + 1 trading days so that the first of them lies daysToHold days
            // back; with 0 it is the newest day itself. With an empty list the newest day's date
            // is used.
            List<DateTime> trading = OmQuant.TradingDaysBack(newestDataDay, Math.Max(0, daysToHold) + 1, isClosed);
            return trading.Count == 0 ? newestDataDay.Date : trading[0];
        }

        /// The newest day the data can hold: never today, and only a weekday that is not a closed day.
        public static DateTime NewestDataDay(DateTime nowAtExchange, Func<DateTime, bool> isClosed = null)
        {
            DateTime day = nowAtExchange.Date.AddDays(-1);
            // Looks back at most 14 days; if every one of them is a weekend or a closed day, it
            // falls back to yesterday even though that is not a trading day.
            for (int guard = 0; guard < 14; guard++)
            {
                bool weekend = day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday;
                bool holiday = isClosed != null && isClosed(day);
                if (!weekend && !holiday)
                    return day;
                day = day.AddDays(-1);
            }
            return nowAtExchange.Date.AddDays(-1);
        }

        /// The last entry day of a run made at the given exchange time.
        public static DateTime LastEntryDayOfRunAt(DateTime nowAtExchange,
            OmExitKind kind, int daysAhead, Func<DateTime, bool> isClosed = null)
        {
            DateTime newest = NewestDataDay(nowAtExchange, isClosed);
            return LastEntryDay(newest, DaysToHold(kind, daysAhead), isClosed);
        }
    }
}
