/*
 * Turns an alert's status text into a state and marker colour, and works out from the latest quote
 * and the alert's direction whether it would fire at once and how far the price must still move.
 * It also picks a default expiry and formats prices, times and the alert's description sentence.
 * None of the methods keeps state; Sentence builds its text from Price and Moment.
 */
using System;
using System.Globalization;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Pure decisions and wording for price alert markers.
    /// </summary>
    public static class ChartPriceAlertRules
    {
        public static ChartPriceAlertState StateOf(string status)
        {
            // A null status becomes empty, and case and surrounding spaces are ignored, so an
            // unknown or empty status falls to Working.
            switch ((status ?? "").Trim().ToUpperInvariant())
            {
                case "TRIGGERED": return ChartPriceAlertState.Triggered;
                case "EXPIRED": return ChartPriceAlertState.Expired;
                case "INVALIDATED": return ChartPriceAlertState.Invalidated;
                default: return ChartPriceAlertState.Working;
            }
        }

        public static string ColorFor(ChartPriceAlertState state)
        {
            switch (state)
            {
                case ChartPriceAlertState.Triggered: return "#00FF00";
                case ChartPriceAlertState.Invalidated: return "#FF0000";
                case ChartPriceAlertState.Expired: return "#B040BE";
                default: return "#4072E8";
            }
        }

        /// <summary>
        /// A price exactly at the level counts as approaching from above.
        /// </summary>
        public static bool FromBelow(double level, double last) { return last < level; }

        /// <summary>
        /// Whether an alert would fire on the quote we already have, because the price is already
        /// at or past the level. No usable quote means it would not.
        /// </summary>
        public static bool WouldFireAtOnce(double? last, double level, bool fromBelow)
        {
            // A zero or negative quote is treated the same as no quote.
            if (!last.HasValue || last.Value <= 0) { return false; }
            return fromBelow ? last.Value >= level : last.Value <= level;
        }

        /// <summary>Price still to move before firing; null with no quote.</summary>
        public static double? ToGo(double? last, double level, bool fromBelow)
        {
            // Positive while the price still has to travel: from below with level 10 and last 9.5
            // gives 0.5, and a negative value means the price is already past the level.
            return last.HasValue ? (fromBelow ? level - last.Value : last.Value - level) : (double?)null;
        }

        public static DateTime DefaultExpiry(DateTime now, DateTime marketCloseToday)
        {
            DateTime expiry = marketCloseToday.AddMinutes(-5);
            // Once past today's cutoff, the expiry moves to the next weekday: Friday adds 3 days
            // and Saturday adds 2, both landing on Monday.
            if (now > expiry) { expiry = expiry.AddDays(now.DayOfWeek == DayOfWeek.Friday ? 3 : now.DayOfWeek == DayOfWeek.Saturday ? 2 : 1); }
            while (expiry.DayOfWeek == DayOfWeek.Saturday || expiry.DayOfWeek == DayOfWeek.Sunday) { expiry = expiry.AddDays(1); }
            return expiry;
        }

        public static string Price(double value)
        {
            // Prices between 0 and 1 get four decimals, so 0.5 shows as 0.5000.
            return value.ToString(value > 0 && value < 1 ? "N4" : "N2", CultureInfo.CurrentCulture);
        }

        public static string Moment(DateTime when, DateTime now)
        {
            if (when.Date == now.Date) { return when.ToString("h:mm tt", CultureInfo.CurrentCulture); }
            // The year is shown only when it differs from now's year.
            return when.ToString(when.Year == now.Year ? "MMM d, h:mm tt" : "MMM d yyyy, h:mm tt", CultureInfo.CurrentCulture);
        }

        public static string Sentence(string symbol, double level, bool fromBelow, DateTime? expires, double? cancelAt, DateTime now)
        {
            string text = "Alert when " + symbol + (fromBelow ? " rises to $" : " falls to $") + Price(level);
            if (expires.HasValue) { text += " before " + Moment(expires.Value, now); }
            if (cancelAt.HasValue) { text += ", unless it " + (fromBelow ? "falls to $" : "rises to $") + Price(cancelAt.Value) + " first"; }
            return text + ".";
        }

        /// <summary>
        /// Prices under 1 are rounded to four places: last 50 and percent 2 give 51.00.
        /// </summary>
        public static double Preset(double last, double percent) { return Math.Round(last * (1 + percent / 100), last < 1 ? 4 : 2); }
    }
}
