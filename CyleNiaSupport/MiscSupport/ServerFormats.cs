using System;
using System.Globalization;

namespace CyleNia.MiscSupport
{
    /// <summary>
    /// The server's wire formats for numbers, booleans and times, and the program's clock.
    ///
    /// Numbers travel in the invariant culture ("1234.5"), whatever the user's culture. Times
    /// travel as time_t: whole seconds since 1970-01-01 UTC. Every DateTime this class gives
    /// out is in CurrentTimeZone (the user's zone), with Kind Unspecified, and every DateTime
    /// it takes is read the same way.
    /// </summary>
    public static class ServerFormats
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static TimeZoneInfo _currentTimeZone = TimeZoneInfo.Local;

        /// <summary>
        /// The zone of every DateTime that goes through this class. The machine's zone unless
        /// the program sets another.
        /// </summary>
        public static TimeZoneInfo CurrentTimeZone
        {
            get { return _currentTimeZone; }
            set { _currentTimeZone = value ?? TimeZoneInfo.Local; }
        }

        /// <summary>
        /// The time now, in CurrentTimeZone.
        /// </summary>
        public static DateTime Now
        {
            get { return FromUtc(DateTime.UtcNow); }
        }

        /// <summary>
        /// Today's date, in CurrentTimeZone.
        /// </summary>
        public static DateTime Today
        {
            get { return Now.Date; }
        }

        /// <summary>
        /// A UTC time in CurrentTimeZone. The Kind of the argument is ignored: it is always read
        /// as UTC.
        /// </summary>
        public static DateTime FromUtc(this DateTime utc)
        {
            DateTime result = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), CurrentTimeZone);
            return DateTime.SpecifyKind(result, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// As FromUtc; null stays null.
        /// </summary>
        public static DateTime? FromUtc(this DateTime? utc)
        {
            return utc.HasValue ? FromUtc(utc.Value) : (DateTime?)null;
        }

        /// <summary>
        /// A CurrentTimeZone time in UTC. A time already marked UTC is returned as it is.
        /// </summary>
        public static DateTime ToUtc(this DateTime time)
        {
            if (time.Kind == DateTimeKind.Utc)
                return time;
            DateTime unspecified = DateTime.SpecifyKind(time, DateTimeKind.Unspecified);
            // A time that falls in the hour skipped when the clocks go forward does not exist in
            // the zone; it is taken as the hour before the change.
            if (CurrentTimeZone.IsInvalidTime(unspecified))
                unspecified = unspecified.AddHours(-1);
            return TimeZoneInfo.ConvertTimeToUtc(unspecified, CurrentTimeZone);
        }

        /// <summary>
        /// As above; null stays null.
        /// </summary>
        public static DateTime? ToUtc(this DateTime? time)
        {
            if (!time.HasValue)
                return null;
            return ToUtc(time.Value);
        }

        /// <summary>
        /// The time_t for a CurrentTimeZone time.
        /// </summary>
        public static long ToTimeT(this DateTime time)
        {
            return (long)Math.Floor((ToUtc(time) - Epoch).TotalSeconds);
        }

        /// <summary>
        /// The time_t for a CurrentTimeZone time; null gives 0, the server's "no time".
        /// </summary>
        public static long ToTimeT(this DateTime? time)
        {
            if (!time.HasValue)
                return 0;
            return ToTimeT(time.Value);
        }

        /// <summary>
        /// A time_t in CurrentTimeZone. 0 and negative values are the server's "no time" and
        /// give null.
        /// </summary>
        public static DateTime? FromTimeT(long timeT)
        {
            if (timeT <= 0)
                return null;
            return FromUtc(Epoch.AddSeconds(timeT));
        }

        /// <summary>
        /// A time as the server sends it in a field: a time_t, or a written date and time
        /// ("2024-01-31 09:30:00"), which is already in the user's zone. Null when the text is
        /// empty or neither.
        /// </summary>
        public static DateTime? DecodeServerTime(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return null;
            text = text.Trim();
            long timeT;
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out timeT))
                return FromTimeT(timeT);
            double fractional;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out fractional))
                return FromTimeT((long)fractional);
            DateTime written;
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out written))
                return DateTime.SpecifyKind(written, DateTimeKind.Unspecified);
            return null;
        }

        /// <summary>
        /// A number in the server's format. Null, empty and anything else give false.
        /// </summary>
        public static bool TryParse(string text, out double result)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
        }

        public static bool TryParse(string text, out int result)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// The value is left as it was when the text does not parse.
        /// </summary>
        public static bool TryParse(string text, ref decimal result)
        {
            decimal parsed;
            if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                return false;
            result = parsed;
            return true;
        }

        /// <summary>
        /// A number typed by the user, which may end in K (thousand), M (million) or B (billion),
        /// in either case: "1.5M" is 1500000.
        /// </summary>
        public static bool TryParseWithAbbreviations(string text, out double result)
        {
            result = 0;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            text = text.Trim();
            double multiplier = 1;
            switch (char.ToUpperInvariant(text[text.Length - 1]))
            {
                case 'K': multiplier = 1e3; break;
                case 'M': multiplier = 1e6; break;
                case 'B': multiplier = 1e9; break;
            }
            if (multiplier != 1)
                text = text.Substring(0, text.Length - 1).TrimEnd();
            if (!TryParse(text, out result))
                return false;
            result *= multiplier;
            return true;
        }

        /// <summary>
        /// A number in the server's format.
        /// </summary>
        public static string ToString(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToString(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A number as a JavaScript literal. NaN and the infinities are written as JavaScript
        /// spells them.
        /// </summary>
        public static string ToJavascriptString(this double value)
        {
            if (double.IsNaN(value))
                return "NaN";
            if (double.IsPositiveInfinity(value))
                return "Infinity";
            if (double.IsNegativeInfinity(value))
                return "-Infinity";
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// As above; a missing number is written as null.
        /// </summary>
        public static string ToJavascriptString(this double? value)
        {
            return value.HasValue ? ToJavascriptString(value.Value) : "null";
        }
    }
}
