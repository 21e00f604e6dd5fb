using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The market calendar: which days trade and which minutes of a day get
    /// bars.
    ///
    /// Trading days are numbered so that consecutive trading days are one
    /// apart.  Weekends and holidays take no number.
    /// </summary>
    public sealed class SessionCalendar
    {
        public SessionCalendar(TimeZoneInfo zone, int sessionStartMinute, int sessionEndMinute,
            int openMinute, int closeMinute, IEnumerable<DateTime> holidays)
        {
            Zone = zone;
            SessionStartMinute = sessionStartMinute;
            SessionEndMinute = sessionEndMinute;
            OpenMinute = openMinute;
            CloseMinute = closeMinute;

            _holidaySet = new HashSet<DateTime>();
            _weekdayHolidays = new List<DateTime>();
            foreach (DateTime day in holidays)
            {
                DateTime date = day.Date;
                // Days before the epoch and weekend days are dropped, since Ordinal already skips
                // weekends and counts nothing before the epoch; a holiday there would be
                // subtracted twice or wrongly.
                if (date < Epoch || date.DayOfWeek == DayOfWeek.Saturday || date.DayOfWeek == DayOfWeek.Sunday)
                    continue;
                // A duplicate date is kept once, so the sorted list has no repeats and
                // HolidaysBefore counts each day once.
                if (!_holidaySet.Add(date))
                    continue;
                _weekdayHolidays.Add(date);
            }
            // HolidaysBefore searches this list by halves, so it must stay in ascending order.
            _weekdayHolidays.Sort();
        }

        public TimeZoneInfo Zone { get; private set; }
        /// <summary>Start of the minutes that get bars, in Zone's minutes past midnight.</summary>
        public int SessionStartMinute { get; private set; }
        public int SessionEndMinute { get; private set; }
        /// <summary>The regular session's own start and end.</summary>
        public int OpenMinute { get; private set; }
        public int CloseMinute { get; private set; }
        /// <summary>
        /// True when some minutes that get bars lie outside the regular session.
        /// </summary>
        public bool HasExtendedHours { get { return SessionStartMinute < OpenMinute || SessionEndMinute > CloseMinute; } }

        /// <summary>
        /// The New York equity session.  With <paramref name="extendedHours"/>
        /// set the window is 4:00-20:00; without it, only the regular
        /// 9:30-16:00 session.
        /// </summary>
        public static SessionCalendar UsEquities(bool extendedHours)
        {
            TimeZoneInfo zone;
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time");
            }
            catch (TimeZoneNotFoundException)
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById("America/New_York");
            }
            var holidays = new List<DateTime>();
            // Holidays are listed only for these years; a day outside them is counted as a trading
            // day.
            for (int year = 2000; year <= 2070; ++year)
                holidays.AddRange(UsMarketHolidays(year));
            // Minutes past midnight in the zone: 240 is 4:00, 570 is 9:30, 960 is 16:00 and 1200
            // is 20:00.
            return new SessionCalendar(zone, extendedHours ? 240 : 570, extendedHours ? 1200 : 960, 570, 960, holidays);
        }

        /// <summary>
        /// The same calendar with the window moved: the regular session starts
        /// at openMinute and lasts regularMinutes, and the extended windows are
        /// measured from its start and end.
        /// </summary>
        public static SessionCalendar UsEquities(bool extendedHours, int openMinute, int regularMinutes, int preMinutes, int postMinutes)
        {
            SessionCalendar calendar = UsEquities(extendedHours);
            int closeMinute = openMinute + regularMinutes;
            // The extended window is clamped to the day, 0 to 1440 minutes, so a long pre or post
            // window never reaches into another date.
            int start = extendedHours ? Math.Max(0, openMinute - preMinutes) : openMinute;
            int end = extendedHours ? Math.Min(1440, closeMinute + postMinutes) : closeMinute;
            var holidays = new List<DateTime>();
            for (int year = 2000; year <= 2070; ++year)
                holidays.AddRange(UsMarketHolidays(year));
            return new SessionCalendar(calendar.Zone, start, end, openMinute, closeMinute, holidays);
        }

        public bool IsTradingDay(DateTime date)
        {
            date = date.Date;
            return date.DayOfWeek != DayOfWeek.Saturday && date.DayOfWeek != DayOfWeek.Sunday
                && !_holidaySet.Contains(date);
        }

        /// <summary>
        /// Position along the trading days: consecutive trading days one
        /// apart, a holiday none.  Monday follows Friday by one.
        /// </summary>
        public int Ordinal(DateTime date)
        {
            // Whole days from the Monday epoch; a date before it gives a negative count, which
            // FloorDiv keeps on the right week.
            int days = (int)(date.Date - Epoch).TotalDays;
            int weeks = FloorDiv(days, 7);
            int dayOfWeek = days - weeks * 7;
            // Saturday and Sunday are dayOfWeek 5 and 6 and both count as five weekdays, so a
            // weekend day shares the ordinal of the Monday after it.
            int weekdays = weeks * 5 + Math.Min(dayOfWeek, 5);
            // Each weekday holiday before the date lowers the count by one; a holiday itself
            // shares the ordinal of the next trading day.
            return weekdays - HolidaysBefore(date.Date);
        }

        /// <summary>
        /// The trading day an ordinal names.  The holidays before the day
        /// are counted again until the count settles.
        /// </summary>
        public DateTime DateOf(int ordinal)
        {
            int holidays = 0;
            // Each pass moves forward past the holidays found so far, which can bring more
            // holidays into the count; sixteen passes bound the loop.
            for (int pass = 0; pass < 16; ++pass)
            {
                DateTime date = DateOfWeekday(ordinal + holidays);
                int onOrBefore = HolidaysBefore(date);
                // When the count stops changing the date sits after exactly that many holidays; it
                // may itself be a holiday, and the loop below steps on to the trading day with
                // that ordinal.
                if (onOrBefore == holidays)
                {
                    while (!IsTradingDay(date))
                        date = date.AddDays(1);
                    return date;
                }
                holidays = onOrBefore;
            }
            throw new InvalidOperationException("Calendar did not converge for ordinal " + ordinal);
        }

        private static DateTime DateOfWeekday(int weekdayIndex)
        {
            // Five weekdays make a week: index 7 is week 1, day 2, so the epoch plus 9 days, a
            // Wednesday.
            int weeks = FloorDiv(weekdayIndex, 5);
            return Epoch.AddDays(weeks * 7 + (weekdayIndex - weeks * 5));
        }

        /// <summary>Holidays before a day, with a binary search over them.</summary>
        private int HolidaysBefore(DateTime date)
        {
            int lo = 0;
            int hi = _weekdayHolidays.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                // Lower bound: lo ends at the first holiday not before the date, so a holiday on
                // the date itself is not counted.
                if (_weekdayHolidays[mid] < date) lo = mid + 1; else hi = mid;
            }
            return lo;
        }

        internal static int FloorDiv(int a, int b)
        {
            int q = a / b;
            // C# division truncates toward zero; this rounds toward negative infinity instead, so
            // FloorDiv(-1, 7) is -1 rather than 0.
            if (a % b != 0 && (a < 0) != (b < 0)) --q;
            return q;
        }

        /// <summary>
        /// The NYSE/Nasdaq holidays, with the Saturday-to-Friday, Sunday-to-Monday 
        /// rule. Early closes (day after Thanksgiving, Christmas Eve, July 3) are left open: 
        /// the market is open then and no bar is missing.
        /// </summary>
        public static IEnumerable<DateTime> UsMarketHolidays(int year)
        {
            var days = new List<DateTime>();
            DateTime newYears = new DateTime(year, 1, 1);
            // A New Year's Day on Saturday is not moved back to the previous Friday, so only the
            // Sunday case is shifted and Saturday adds nothing.
            if (newYears.DayOfWeek == DayOfWeek.Sunday) newYears = newYears.AddDays(1);
            if (newYears.DayOfWeek != DayOfWeek.Saturday) days.Add(newYears);
            days.Add(NthWeekday(year, 1, DayOfWeek.Monday, 3));     // Martin Luther King
            days.Add(NthWeekday(year, 2, DayOfWeek.Monday, 3));     // Presidents
            days.Add(EasterSunday(year).AddDays(-2));               // Good Friday
            days.Add(LastWeekday(year, 5, DayOfWeek.Monday));       // Memorial
            if (year >= 2022) days.Add(Observed(new DateTime(year, 6, 19)));   // Juneteenth
            days.Add(Observed(new DateTime(year, 7, 4)));            // Independence
            days.Add(NthWeekday(year, 9, DayOfWeek.Monday, 1));     // Labor
            days.Add(NthWeekday(year, 11, DayOfWeek.Thursday, 4));  // Thanksgiving
            days.Add(Observed(new DateTime(year, 12, 25)));          // Christmas
            if (year == 2025) days.Add(new DateTime(2025, 1, 9));    // President Carter's day of mourning
            if (year == 2018) days.Add(new DateTime(2018, 12, 5));   // President Bush's day of mourning
            return days;
        }

        private static DateTime Observed(DateTime day)
        {
            if (day.DayOfWeek == DayOfWeek.Saturday) return day.AddDays(-1);
            if (day.DayOfWeek == DayOfWeek.Sunday) return day.AddDays(1);
            return day;
        }

        private static DateTime NthWeekday(int year, int month, DayOfWeek weekday, int n)
        {
            DateTime first = new DateTime(year, month, 1);
            // Days forward from the first of the month to the first such weekday; the +7 keeps the
            // remainder non-negative.
            int offset = ((int)weekday - (int)first.DayOfWeek + 7) % 7;
            return first.AddDays(offset + 7 * (n - 1));
        }

        private static DateTime LastWeekday(int year, int month, DayOfWeek weekday)
        {
            DateTime last = new DateTime(year, month, DateTime.DaysInMonth(year, month));
            // Days back from the last of the month to the last such weekday.
            int offset = ((int)last.DayOfWeek - (int)weekday + 7) % 7;
            return last.AddDays(-offset);
        }

        /// <summary>Gregorian Easter Sunday.</summary>
        private static DateTime EasterSunday(int year)
        {
            // Gregorian computus; month comes out as 3 or 4 and day as its date.
            int a = year % 19, b = year / 100, c = year % 100;
            int d = b / 4, e = b % 4, f = (b + 8) / 25, g = (b - f + 1) / 3;
            int h = (19 * a + b - d - g + 15) % 30, i = c / 4, k = c % 4;
            int l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m = (a + 11 * h + 22 * l) / 451;
            int month = (h + l - 7 * m + 114) / 31;
            int day = (h + l - 7 * m + 114) % 31 + 1;
            return new DateTime(year, month, day);
        }

        /// <summary>Monday 3 January 2000, the arithmetic anchor; weekdays only are counted.</summary>
        private static readonly DateTime Epoch = new DateTime(2000, 1, 3);
        private readonly List<DateTime> _weekdayHolidays;
        private readonly HashSet<DateTime> _holidaySet;
    }
}
