using System;
using System.Globalization;

namespace CyleNia.TIProGUI.ChartV2 {
    /// <summary>
    /// The wording behind the alert dot on the chart: how far the stock has moved since the
    /// alert and how long ago it came.
    /// </summary>
    public static class ChartLinkedAlertRules {
        /// <summary>
        /// Null when there is no alert price or no last price above zero, so the caller words it
        /// without a percent. For example, an alert at 50 and a last of 55 gives (55 / 50 - 1) *
        /// 100 = 10.
        /// </summary>
        public static double? PercentSince(ChartLinkedAlert alert, double? last) {
            if (alert == null || alert.Price <= 0 || last == null || last.Value <= 0) {
                return null;
            }
            return (last.Value / alert.Price - 1) * 100;
        }

        /// <summary>
        /// How long ago this was. Minutes below an hour, hours and minutes below two days, days after that.
        /// </summary>
        public static string Ago(double seconds) {
            if (seconds < 60) {
                return "just now";
            }
            // Whole minutes, rounded down by the cast: 3725 seconds is 62 minutes, 1 hour, shown
            // as "1h 2m ago".
            long minutes = (long)(seconds / 60);
            long hours = minutes / 60;
            if (minutes < 60) {
                return minutes.ToString(CultureInfo.InvariantCulture) + "m ago";
            }
            if (hours < 48) {
                return hours.ToString(CultureInfo.InvariantCulture) + "h " + (minutes % 60).ToString(CultureInfo.InvariantCulture) + "m ago";
            }
            // From 48 hours on, whole days only, rounded down: 50 hours shows "2d ago".
            return (hours / 24).ToString(CultureInfo.InvariantCulture) + "d ago";
        }

        /// <summary>
        /// alert must not be null here, since its time is read before PercentSince checks it.
        /// </summary>
        public static string SinceText(ChartLinkedAlert alert, double? last, double nowTimeT) {
            string ago = Ago(nowTimeT - alert.TimeT);
            double? percent = PercentSince(alert, last);
            if (percent == null) {
                return "Alert " + ago;
            }
            // Rounding first means the sign follows the shown value. A move of 0.04 shows "0.0%"
            // with no plus, and a rounded minus zero is written as plain zero.
            double rounded = Math.Round(percent.Value, 1);
            return (rounded > 0 ? "+" : "") + (rounded == 0 ? 0 : rounded).ToString("0.0", CultureInfo.InvariantCulture) + "% since alert, " + ago;
        }

        /// <summary>
        /// The alert's name, its price when there is one, and how the stock has done since.
        /// </summary>
        public static string Tooltip(ChartLinkedAlert alert, string sinceText) {
            string name = string.IsNullOrEmpty(alert.Name) ? "Alert" : alert.Name;
            string price = alert.Price > 0 ? "\nAt " + alert.Price.ToString("0.00####", CultureInfo.InvariantCulture) : "";
            return name + price + "\n" + sinceText;
        }

        /// <summary>
        /// Can be swapped so a test can fix the time.
        /// </summary>
        public static Func<DateTime> Clock = delegate() { return DateTime.UtcNow; };
    }
}
