/*
 * Builds the display strings for a quote header and finds the day's open and the previous close in
 * daily bars. The formatting methods use invariant culture and return an empty string for missing
 * or invalid values. The two lookups convert bar times into a given time zone, scan from the
 * newest bar backward, and return 0 when nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Text for the quote header: symbol tip, price, volume and change.
    /// </summary>
    public static class QuoteText
    {
        public const string SymbolHint = "Symbol: type one and press Enter";

        /// <summary>
        /// The trimmed company name comes first, with the hint on the next line.
        /// </summary>
        public static string SymbolTip(string companyName)
        {
            if (!string.IsNullOrWhiteSpace(companyName))
                return companyName.Trim() + "\n" + SymbolHint;
            return SymbolHint;
        }

        public static string Price(double last)
        {
            // Prices under 1 get four decimals and others two, with group separators, e.g. 0.5
            // gives "0.5000" and 1234.5 gives "1,234.50".
            if (last > 0 && !double.IsNaN(last))
                return last.ToString(last < 1 ? "N4" : "N2", CultureInfo.InvariantCulture);
            return "";
        }

        public static string Volume(double volume)
        {
            if (double.IsNaN(volume) || volume < 0) return "";
            // Scaled values show one or two decimals, e.g. 1234567 gives "1.23M" and 999 gives
            // "999".
            if (volume >= 1e9)
                return (volume / 1e9).ToString("0.0#", CultureInfo.InvariantCulture) + "B";
            if (volume >= 1e6)
                return (volume / 1e6).ToString("0.0#", CultureInfo.InvariantCulture) + "M";
            if (volume >= 1000)
                return (volume / 1000).ToString("0.0#", CultureInfo.InvariantCulture) + "K";
            return volume.ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Signed change text. When both the change and the percent round to zero,
        /// plain zeros are shown and the direction is 0.
        /// </summary>
        public static string Change(double change, double percent, bool fourDigits,
            out string percentText, out int direction)
        {
            string changeText = Signed(change, fourDigits ? "N4" : "N2");
            string percentSigned = Signed(percent, "N2") + "%";
            // Stripping the sign and every leading or trailing zero, point and comma leaves
            // nothing only for a rounded zero, e.g. a change of 0.001 gives "+0.00", which counts
            // as zero, while "+10.00" leaves "1".
            bool zero = changeText.TrimStart('+', '-').Trim('0', '.', ',').Length == 0
                && percentSigned.TrimStart('+', '-').TrimEnd('%').Trim('0', '.', ',').Length == 0;
            percentText = zero ? "0.00%" : percentSigned;
            // The sign of the change decides the direction; only when the change is exactly 0 does
            // the percent's sign decide.
            direction = zero ? 0 : change != 0 ? (change > 0 ? 1 : -1) : (percent > 0 ? 1 : -1);
            if (!zero) return changeText;
            return fourDigits ? "0.0000" : "0.00";
        }

        private static string Signed(double v, string format)
        {
            string text = Math.Abs(v).ToString(format, CultureInfo.InvariantCulture);
            // Zero and positive values both get "+".
            return (v < 0 ? "-" : "+") + text;
        }

        /// <summary>Open of the daily bar on the reference time's local date, 0 if none.</summary>
        public static double TodayOpen(IList<ChartBar> dailyBars, double referenceTimeT, TimeZoneInfo zone)
        {
            // Compares calendar dates in the given zone, so the newest bar dated that local day
            // wins; an open that is not positive gives 0.
            DateTime today = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(referenceTimeT), zone).Date;
            for (int i = dailyBars.Count - 1; i >= 0; i--)
            {
                if (TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(dailyBars[i].TimeT), zone).Date != today)
                    continue;
                return dailyBars[i].Open > 0 ? dailyBars[i].Open : 0;
            }
            return 0;
        }

        /// <summary>Close of the last daily bar before the reference time's local day, 0 if none.</summary>
        public static double PreviousClose(IList<ChartBar> dailyBars, double referenceTimeT, TimeZoneInfo zone)
        {
            DateTime localDay = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(referenceTimeT), zone).Date;
            // Local midnight of the reference day, converted back to unix seconds; the first bar
            // found from the newest end that starts earlier supplies the close.
            double dayStart = ChartBar.ToTimeT(TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(localDay, DateTimeKind.Unspecified), zone));
            for (int i = dailyBars.Count - 1; i >= 0; i--)
                if (dailyBars[i].TimeT < dayStart) return dailyBars[i].Close;
            return 0;
        }
    }
}
