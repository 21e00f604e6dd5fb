using System;
using System.Globalization;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// Pure date-and-time arithmetic for the calendar picker, kept free of any
    /// WPF type so the rules can be reasoned about on their own.
    ///
    /// A reading point is always a calendar day paired with a clock time.
    public static class McDateTimeMath
    {
        /// The first day a calendar month shows.
        public static DateTime FirstOfMonth(DateTime day) =>
            new DateTime(day.Year, day.Month, 1);

        /// Where the US equity market opens and closes, on the market's own clock.
        public static readonly TimeSpan MarketOpenEastern  = new TimeSpan(9, 30, 0);
        public static readonly TimeSpan MarketCloseEastern = new TimeSpan(16, 0, 0);

        /// The 42 days the month's grid shows, starting on firstDay. Six rows
        /// keeps the popup the same height from month to month.
        public static DateTime[] MonthGrid(DateTime month, DayOfWeek firstDay)
        {
            DateTime start  = FirstOfMonth(month);
            // The +7 keeps the difference from going negative before the modulo. With a Sunday
            // first and a week starting Monday, (0 - 1 + 7) % 7 = 6, so the grid opens six days
            // before the 1st.
            int      offset = ((int)start.DayOfWeek - (int)firstDay + 7) % 7;
            DateTime first  = start.AddDays(-offset);
            // Six weeks of seven days always reach past the month's last day, whatever weekday it
            // starts on.
            DateTime[] days = new DateTime[42];
            for (int i = 0; i < days.Length; i++)
                days[i] = first.AddDays(i);
            return days;
        }

        /// Reads a clock time out of free text, in any format the OS accepts.
        public static bool TryParseTime(string text, CultureInfo culture, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            if (!DateTime.TryParse(
                    text.Trim(),
                    culture,
                    DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.NoCurrentDateDefault,
                    out DateTime parsed))
                return false;
            // A text that carried a date of its own is refused, so only a bare clock time is
            // accepted.
            if (parsed.Date != DateTime.MinValue.Date)
                return false;
            // Seconds are dropped; every time the picker holds is a whole minute.
            time = new TimeSpan(parsed.Hour, parsed.Minute, 0);
            return true;
        }

        /// The clock time spelled the way it is showed and echoed back.
        public static string TimeText(TimeSpan time, CultureInfo culture) =>
            (DateTime.MinValue + time).ToString("t", culture);

        /// The date spelled the way it is showed.
        public static string DateText(DateTime day, CultureInfo culture) =>
            day.ToString("ddd, MMM d, yyyy", culture);

        /// The reading moment: the chosen day at the chosen clock time.
        public static DateTime Combine(DateTime day, TimeSpan time) =>
            day.Date + new TimeSpan(time.Hours, time.Minutes, 0);

        /// The 12-hour reading of the hour, 1 through 12.
        public static int Hour12(TimeSpan time) =>
            time.Hours % 12 == 0 ? 12 : time.Hours % 12;

        public static bool IsPm(TimeSpan time) => time.Hours >= 12;

        /// <summary>
        /// The AM/PM half is kept. 12 maps to 0 or 12: with 14:05 and hour12 12, the result is
        /// 12:05.
        /// </summary>
        public static TimeSpan WithHour12(TimeSpan time, int hour12) =>
            new TimeSpan(hour12 % 12 + (IsPm(time) ? 12 : 0), time.Minutes, 0);

        public static TimeSpan WithMinute(TimeSpan time, int minute) =>
            new TimeSpan(time.Hours, minute, 0);

        /// <summary>
        /// With 15:00 and pm false the result is 03:00.
        /// </summary>
        public static TimeSpan WithPm(TimeSpan time, bool pm) =>
            new TimeSpan(time.Hours % 12 + (pm ? 12 : 0), time.Minutes, 0);

        /// <summary>
        /// Only the dates are compared, so any time on the latest day passes.
        /// </summary>
        public static bool Allowed(DateTime day, DateTime latest) => day.Date <= latest.Date;

        /// marketClock is a wall time in the market's time zone. The result is
        /// the same moment as a wall time in the user's time zone on the chosen day.
        public static TimeSpan MarketClockIn(DateTime day, TimeSpan marketClock, TimeZoneInfo market, TimeZoneInfo user)
        {
            DateTime onTheMarket = new DateTime(day.Year, day.Month, day.Day, marketClock.Hours, marketClock.Minutes, 0);
            // ConvertTime reads an Unspecified-kind value as a wall time in market.
            DateTime local = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(onTheMarket, DateTimeKind.Unspecified), market, user);
            // The converted date is dropped. If the user's zone carries the moment past midnight,
            // only the clock reading is kept.
            return new TimeSpan(local.Hour, local.Minute, 0);
        }

        /// The market clock in the user's time zone on the chosen day.
        public static TimeSpan MarketClockHere(DateTime day, TimeSpan marketClock)
        {
            try
            {
                // Anything thrown here, from the zone lookups or from ConvertTime, falls to the
                // catch below.
                return MarketClockIn(day, marketClock, GuiEnvironment.GetMarketTimeZone(), CyleNia.MiscSupport.ServerFormats.CurrentTimeZone);
            }
            catch (Exception)
            {
                return marketClock;   // The conversion failed; keep the market's own time.
            }
        }

        /// The present, as ServerFormats gives it.
        public static DateTime UserNow() => CyleNia.MiscSupport.ServerFormats.Now;
    }
}
