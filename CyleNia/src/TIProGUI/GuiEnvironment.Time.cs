using System;
using System.Collections.Generic;
using TimeZoneConverter;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The market clock: US equities trade on New York time, 9:30 to 16:00, with a pre-market
    /// from 4:00 and a post-market until 20:00 (the hours MarketHoursSettingsModel holds).
    /// Weekends and the exchange holidays are closed, and three days a year close early at 13:00.
    /// </summary>
    public static partial class GuiEnvironment
    {
        // The session's bounds in market time, from MarketHoursSettingsModel (the market-data
        // service's market hours, 9:30 to 16:00 with 330 minutes before and 240 after until it
        // answers).
        public static TimeSpan MarketOpenTime { get { return TimeSpan.FromMinutes(MarketHoursSettingsModel.MINUTES_UNTIL_MARKET_OPEN); } }
        public static TimeSpan MarketCloseTime { get { return MarketOpenTime + TimeSpan.FromMinutes(MarketHoursSettingsModel.MARKET_OPEN_MINUTES_FULL_DAY); } }
        public static TimeSpan HalfDayCloseTime { get { return MarketOpenTime + TimeSpan.FromMinutes(MarketHoursSettingsModel.MARKET_OPEN_MINUTES_HALF_DAY); } }
        public static TimeSpan PreMarketStartTime { get { return MarketOpenTime - TimeSpan.FromMinutes(MarketHoursSettingsModel.PRE_MARKET_MINUTES); } }
        public static TimeSpan PostMarketEndTime { get { return MarketCloseTime + TimeSpan.FromMinutes(MarketHoursSettingsModel.POST_MARKET_MINUTES); } }

        private static TimeZoneInfo _marketTimeZone;

        /// <summary>
        /// Lets a test stand in for the wall clock. Always UTC.
        /// </summary>
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;

        public static TimeZoneInfo GetMarketTimeZone()
        {
            if (null == _marketTimeZone)
                _marketTimeZone = TZConvert.GetTimeZoneInfo("America/New_York");
            return _marketTimeZone;
        }

        public static DateTime GetNowInMarketTimeZone()
        {
            return TimeZoneInfo.ConvertTimeFromUtc(UtcNow(), GetMarketTimeZone());
        }

        public static DateTime GetNowInLocalTimeZone()
        {
            return UtcNow().ToLocalTime();
        }

        /// <summary>
        /// Converts from the source zone to the destination, except that a time marked UTC or
        /// Local is taken as what its Kind says, whatever the source zone.
        /// </summary>
        public static DateTime ConvertTimeCheckingKindProperty(DateTime time, TimeZoneInfo source, TimeZoneInfo destination)
        {
            if (time.Kind == DateTimeKind.Utc)
                return TimeZoneInfo.ConvertTimeFromUtc(time, destination);
            if (time.Kind == DateTimeKind.Local)
                source = TimeZoneInfo.Local;
            DateTime result = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), source, destination);
            if (destination.Equals(TimeZoneInfo.Local))
                result = DateTime.SpecifyKind(result, DateTimeKind.Local);
            return result;
        }

        /// <summary>
        /// A time marked UTC or Local is moved to market time; an unmarked time is already
        /// market time.
        /// </summary>
        private static DateTime AsMarketTime(DateTime time)
        {
            if (time.Kind == DateTimeKind.Unspecified)
                return time;
            return ConvertTimeCheckingKindProperty(time, TimeZoneInfo.Local, GetMarketTimeZone());
        }

        /// <summary>
        /// Local (or UTC) time to market time. An unmarked time is taken as local time.
        /// </summary>
        public static DateTime ToMarketTimeZone(DateTime time)
        {
            return ConvertTimeCheckingKindProperty(time, TimeZoneInfo.Local, GetMarketTimeZone());
        }

        private static DateTime MarketToLocal(DateTime marketTime)
        {
            return ConvertTimeCheckingKindProperty(DateTime.SpecifyKind(marketTime, DateTimeKind.Unspecified), GetMarketTimeZone(), TimeZoneInfo.Local);
        }

        #region Holidays
        private static readonly Dictionary<int, HashSet<DateTime>> _closedDays = new Dictionary<int, HashSet<DateTime>>();
        private static readonly Dictionary<int, HashSet<DateTime>> _halfDays = new Dictionary<int, HashSet<DateTime>>();

        private static DateTime NthWeekday(int year, int month, DayOfWeek day, int n)
        {
            DateTime first = new DateTime(year, month, 1);
            int offset = ((int)day - (int)first.DayOfWeek + 7) % 7;
            return first.AddDays(offset + 7 * (n - 1));
        }

        private static DateTime LastWeekday(int year, int month, DayOfWeek day)
        {
            DateTime last = new DateTime(year, month, DateTime.DaysInMonth(year, month));
            return last.AddDays(-(((int)last.DayOfWeek - (int)day + 7) % 7));
        }

        /// <summary>
        /// A fixed-date holiday on Saturday is kept on Friday, on Sunday on Monday.
        /// </summary>
        private static DateTime Observed(DateTime day)
        {
            if (day.DayOfWeek == DayOfWeek.Saturday)
                return day.AddDays(-1);
            if (day.DayOfWeek == DayOfWeek.Sunday)
                return day.AddDays(1);
            return day;
        }

        private static DateTime EasterSunday(int year)
        {
            // Anonymous Gregorian algorithm.
            int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4;
            int f = (b + 8) / 25, g = (b - f + 1) / 3, h = (19 * a + b - d - g + 15) % 30;
            int i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7;
            int m = (a + 11 * h + 22 * l) / 451;
            int month = (h + l - 7 * m + 114) / 31, day = ((h + l - 7 * m + 114) % 31) + 1;
            return new DateTime(year, month, day);
        }

        private static void MakeCalendar(int year)
        {
            if (_closedDays.ContainsKey(year))
                return;
            var closed = new HashSet<DateTime>();
            // New Year's Day is not moved back into the old year when it falls on a Saturday.
            DateTime newYear = new DateTime(year, 1, 1);
            if (newYear.DayOfWeek != DayOfWeek.Saturday)
                closed.Add(Observed(newYear));
            closed.Add(NthWeekday(year, 1, DayOfWeek.Monday, 3));      // Martin Luther King Jr. Day
            closed.Add(NthWeekday(year, 2, DayOfWeek.Monday, 3));      // Washington's Birthday
            closed.Add(EasterSunday(year).AddDays(-2));                // Good Friday
            closed.Add(LastWeekday(year, 5, DayOfWeek.Monday));        // Memorial Day
            if (year >= 2022)
                closed.Add(Observed(new DateTime(year, 6, 19)));       // Juneteenth
            DateTime independence = new DateTime(year, 7, 4);
            closed.Add(Observed(independence));
            closed.Add(NthWeekday(year, 9, DayOfWeek.Monday, 1));      // Labor Day
            DateTime thanksgiving = NthWeekday(year, 11, DayOfWeek.Thursday, 4);
            closed.Add(thanksgiving);
            DateTime christmas = new DateTime(year, 12, 25);
            closed.Add(Observed(christmas));

            var half = new HashSet<DateTime>();
            DateTime beforeIndependence = independence.AddDays(-1);
            if (beforeIndependence.DayOfWeek >= DayOfWeek.Monday && beforeIndependence.DayOfWeek <= DayOfWeek.Thursday)
                half.Add(beforeIndependence);
            half.Add(thanksgiving.AddDays(1));
            DateTime christmasEve = christmas.AddDays(-1);
            if (christmasEve.DayOfWeek >= DayOfWeek.Monday && christmasEve.DayOfWeek <= DayOfWeek.Thursday)
                half.Add(christmasEve);
            half.ExceptWith(closed);

            _closedDays[year] = closed;
            _halfDays[year] = half;
        }

        public static bool IsMarketHoliday(DateTime day)
        {
            lock (_closedDays)
            {
                MakeCalendar(day.Year);
                return _closedDays[day.Year].Contains(day.Date);
            }
        }

        public static bool IsHalfDay(DateTime day)
        {
            lock (_closedDays)
            {
                MakeCalendar(day.Year);
                return _halfDays[day.Year].Contains(day.Date);
            }
        }
        #endregion

        /// <summary>
        /// Whether the market does not trade at all on this day: a weekend or an exchange holiday.
        /// A time marked UTC or Local is first moved to market time.
        /// </summary>
        public static bool IsMarketClosed(DateTime day)
        {
            day = AsMarketTime(day).Date;
            return day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday || IsMarketHoliday(day);
        }

        private static TimeSpan CloseTimeOn(DateTime marketDay)
        {
            return IsHalfDay(marketDay) ? HalfDayCloseTime : MarketCloseTime;
        }

        public static bool IsMarketOpenToday()
        {
            return !IsMarketClosed(GetNowInMarketTimeZone());
        }

        public static bool IsMarketOpenNow()
        {
            DateTime now = GetNowInMarketTimeZone();
            return !IsMarketClosed(now) && now.TimeOfDay >= MarketOpenTime && now.TimeOfDay < CloseTimeOn(now);
        }

        public static DateTime GetMarketOpenInMarketTimeZone()
        {
            return GetNowInMarketTimeZone().Date + MarketOpenTime;
        }

        public static DateTime GetMarketCloseInMarketTimeZone()
        {
            DateTime today = GetNowInMarketTimeZone().Date;
            return today + CloseTimeOn(today);
        }

        public static DateTime GetMarketOpenLocalTime()
        {
            return MarketToLocal(GetMarketOpenInMarketTimeZone());
        }

        public static DateTime GetMarketCloseLocalTime()
        {
            return MarketToLocal(GetMarketCloseInMarketTimeZone());
        }

        /// <summary>
        /// Minutes since today's close; negative before it.
        /// </summary>
        public static double MinutesPostMarket()
        {
            return (GetNowInMarketTimeZone() - GetMarketCloseInMarketTimeZone()).TotalMinutes;
        }

        /// <summary>Before the pre-market starts (4:00 market time).</summary>
        public static bool IsPriorToPremarket(DateTime time)
        {
            return AsMarketTime(time).TimeOfDay < PreMarketStartTime;
        }

        /// <summary>Before the opening bell.</summary>
        public static bool IsPreMarket(DateTime time)
        {
            return AsMarketTime(time).TimeOfDay < MarketOpenTime;
        }

        /// <summary>At or after the closing bell (13:00 on a half day).</summary>
        public static bool IsPostMarket(DateTime time)
        {
            time = AsMarketTime(time);
            return time.TimeOfDay >= CloseTimeOn(time.Date);
        }

        /// <summary>Inside the pre-market session, 4:00 to the open.</summary>
        public static bool IsPreMarketWithTimeCheck(DateTime time)
        {
            TimeSpan t = AsMarketTime(time).TimeOfDay;
            return t >= PreMarketStartTime && t < MarketOpenTime;
        }

        /// <summary>Inside the post-market session, the close to 20:00.</summary>
        public static bool IsPostMarketWithTimeCheck(DateTime time)
        {
            time = AsMarketTime(time);
            return time.TimeOfDay >= CloseTimeOn(time.Date) && time.TimeOfDay < PostMarketEndTime;
        }

        public static double MinutesBetweenDates(DateTime from, DateTime to)
        {
            return (to - from).TotalMinutes;
        }

        /// <summary>
        /// Moves by whole trading days, skipping weekends and exchange holidays.
        /// </summary>
        public static DateTime AddBusinessDays(DateTime start, int days)
        {
            int step = days < 0 ? -1 : 1;
            DateTime result = start;
            for (int left = Math.Abs(days); left > 0;)
            {
                result = result.AddDays(step);
                if (!IsMarketClosed(DateTime.SpecifyKind(result, DateTimeKind.Unspecified)))
                    left--;
            }
            return result;
        }

        /// <summary>
        /// Moves by weekdays, skipping Saturdays and Sundays only.
        /// </summary>
        public static DateTime AddWeekDays(DateTime start, int days)
        {
            int step = days < 0 ? -1 : 1;
            DateTime result = start;
            for (int left = Math.Abs(days); left > 0;)
            {
                result = result.AddDays(step);
                if (result.DayOfWeek != DayOfWeek.Saturday && result.DayOfWeek != DayOfWeek.Sunday)
                    left--;
            }
            return result;
        }

        /// <summary>
        /// The weekdays after <paramref name="from"/>'s day up to and including <paramref name="to"/>'s;
        /// negative when <paramref name="to"/> is earlier.
        /// </summary>
        public static int GetWeekDays(DateTime from, DateTime to)
        {
            DateTime a = from.Date, b = to.Date;
            int sign = 1;
            if (b < a)
            {
                DateTime swap = a; a = b; b = swap;
                sign = -1;
            }
            int count = 0;
            for (DateTime d = a.AddDays(1); d <= b; d = d.AddDays(1))
                if (d.DayOfWeek != DayOfWeek.Saturday && d.DayOfWeek != DayOfWeek.Sunday)
                    count++;
            return sign * count;
        }

        public static DateTime Truncate(DateTime time, long ticks)
        {
            if (ticks <= 0)
                return time;
            return new DateTime(time.Ticks - (time.Ticks % ticks), time.Kind);
        }
    }
}
