/*
 * Parses raw metric text with the invariant culture and shows it in the current culture. Values
 * from a thousand up are abbreviated with K, M, B or T, and a dollar or percent sign is added
 * according to the format and units fields.
 */
using System;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    public static class StockPanelNumbers
    {
        /// <summary>
        /// Returns an empty string below 1000 in magnitude, which Smart takes as the cue to print
        /// the full number; 1234567 gives 1.23M.
        /// </summary>
        public static string Abbreviate(double value)
        {
            double v = Math.Abs(value);
            CultureInfo c = CultureInfo.CurrentCulture;
            if (v >= 1e12) return (value / 1e12).ToString("N2", c) + "T";
            if (v >= 1e9) return (value / 1e9).ToString("N2", c) + "B";
            if (v >= 1e6) return (value / 1e6).ToString("N2", c) + "M";
            if (v >= 1000) return (value / 1000).ToString("N2", c) + "K";
            return "";
        }

        public static string Smart(double value, int places)
        {
            string abbr = Abbreviate(value);
            return abbr.Length > 0
                ? abbr
                : value.ToString("N" + Math.Max(0, places).ToString(), CultureInfo.CurrentCulture);
        }

        public static int PricePlaces(double? price)
        {
            // Positive prices under 1 get five decimals; null, zero, negative prices and prices of
            // 1 or more get two.
            return price.HasValue && price.Value > 0 && price.Value < 1 ? 5 : 2;
        }

        public static string Format(string raw, string format, string units, double? price)
        {
            // Null, blank or "***" text shows as empty; text that does not parse as a finite
            // number is shown as given, trimmed.
            if (raw == null || raw.Contains("***") || raw.Trim().Length == 0)
                return "";
            double v;
            if (!TryNumber(raw, out v)) return raw.Trim();

            format = (format ?? "").Trim();
            units = (units ?? "").Trim();

            if (format == "p")
            {
                if (units == "%") return Smart(v, 2) + "%";
                return "$" + Smart(v, PricePlaces(price));
            }

            // A numeric format gives the decimal places, except that "$" units ignore it and use
            // the price-based places.
            int places;
            if (int.TryParse(format, NumberStyles.Integer, CultureInfo.InvariantCulture, out places))
            {
                if (units == "$") return "$" + Smart(v, PricePlaces(price));
                if (units == "%") return Smart(v, places) + "%";
                return Smart(v, places);
            }
            // Any other format shows up to two decimals, with no abbreviation.
            string d = v.ToString("0.##", CultureInfo.CurrentCulture);
            return units == "$" ? "$" + d : units == "%" ? d + "%" : d;
        }

        public static int SignOf(string text)
        {
            if (string.IsNullOrEmpty(text)) return 0;                       // empty text is no sign at all, never an exception
            // Skips one leading dollar sign, so "$-3" counts as negative; the Unicode minus sign
            // is accepted as well as the hyphen.
            char first = text[0] == '$' && text.Length > 1 ? text[1] : text[0];
            if (first == '-' || first == '−') return -1;
            return first == '+' ? 1 : 0;
        }

        static bool TryNumber(string raw, out double value)
        {
            return double.TryParse(raw.Trim(),
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign |
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture, out value) && !double.IsNaN(value) && !double.IsInfinity(value);
        }
    }
}
