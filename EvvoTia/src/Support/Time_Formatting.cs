using System;

namespace Time_Conversion
{
    /// <summary>
    /// Times as the market data gives them: seconds since 1970 (UTC), shown in a time zone.
    /// </summary>
    public static class Time_Formatting
    {
        /// <summary>
        /// The moment that many seconds after 1970-01-01 UTC, as the wall-clock time of the zone
        /// ("America/New_York"; the Windows name "Eastern Standard Time" is tried when the system
        /// knows only those).
        /// </summary>
        public static DateTime ConvertSecondsFromEpochTimeToDateTime(long seconds, string timeZoneId)
        {
            DateTime utc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
            TimeZoneInfo zone;
            try
            {
                zone = TimeZoneInfo.FindSystemTimeZoneById(timeZoneId);
            }
            catch (Exception)
            {
                zone = timeZoneId == "America/New_York" ? TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time") : TimeZoneInfo.Utc;
            }
            return TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
        }
    }
}
