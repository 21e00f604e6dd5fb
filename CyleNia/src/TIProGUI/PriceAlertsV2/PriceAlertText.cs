using System;
using System.Collections.Generic;
using System.Globalization;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    // Every formatting and every sentence the price alert grid offers, as pure
    // functions.
    public static class PriceAlertText
    {
        // WORKING / TRIGGERED / EXPIRED / INVALIDATED.  Anything else reads as working.
        public static PriceAlertState StateOf(string status)
        {
            // Null reads as empty and so as working; case and surrounding spaces are ignored, so "
            // triggered " is triggered.
            switch ((status ?? "").Trim().ToUpperInvariant())
            {
                case "TRIGGERED": return PriceAlertState.Triggered;
                case "EXPIRED": return PriceAlertState.Expired;
                case "INVALIDATED": return PriceAlertState.Invalidated;
                default: return PriceAlertState.Working;
            }
        }

        public static string StateName(PriceAlertState state) => state.ToString();

        public static string Price(double value)
            => value.ToString(PriceDecimals(value), CultureInfo.CurrentCulture);

        public static string Signed(double value)
        {
            // The sign is added only after rounding, so -0.004 shows as "0.00" rather than "-0.00"
            // or "+0.00".
            string magnitude = Math.Abs(value).ToString("N2", CultureInfo.CurrentCulture);
            // Compared as text in the current culture so the zero test matches what is displayed,
            // whatever the decimal separator.
            return magnitude == 0d.ToString("N2", CultureInfo.CurrentCulture) ? magnitude : (value < 0 ? "-" : "+") + magnitude;
        }

        public static string SignedPercent(double value) => Signed(value) + "%";

        public static string Number(double value, string format = "N2")
            => value.ToString(format, CultureInfo.CurrentCulture);

        // A clock time when the day is today, a date without a year plus the time
        // when it is this year, and the full date and time otherwise.
        public static string Moment(DateTime when, DateTime now)
        {
            // A date in another year but on today's month and day still fails the Date test and
            // gets its year.
            if (when.Date == now.Date) return when.ToString("h:mm tt", CultureInfo.CurrentCulture);
            if (when.Year == now.Year) return when.ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture);
            return when.ToString("MMM d yyyy, h:mm tt", CultureInfo.CurrentCulture);
        }

        // A date without the time.  The year only appears when it is not this year.
        public static string DayOf(DateTime when, DateTime now)
        {
            if (when.Year != now.Year) return when.ToString("MMM d yyyy", CultureInfo.CurrentCulture);
            return when.ToString("MMM d", CultureInfo.CurrentCulture);
        }

        // The date and the clock time joined.  The year only appears when it is not
        // this year.
        public static string DateAndTime(DateTime when, DateTime now)
        {
            if (when.Year != now.Year) return when.ToString("MMM d yyyy, h:mm tt", CultureInfo.CurrentCulture);
            return when.ToString("MMM d, h:mm tt", CultureInfo.CurrentCulture);
        }

        // The clock time alone.
        public static string TimeOfDay(DateTime when) => when.ToString("h:mm tt", CultureInfo.CurrentCulture);

        // A span in its largest units, with the sign dropped.
        public static string Span(TimeSpan span)
        {
            // Duration drops the sign, so a span already past reads the same as one still ahead.
            span = span.Duration();
            // Truncated, not rounded: 1 day 23 hours 59 minutes reads "1d 23h", and 59.9 seconds
            // reads "59s".
            if (span.TotalDays >= 1) return ((int)span.TotalDays) + "d " + span.Hours + "h";
            if (span.TotalHours >= 1) return ((int)span.TotalHours) + "h " + span.Minutes + "m";
            if (span.TotalMinutes >= 1) return ((int)span.TotalMinutes) + "m";
            return ((int)span.TotalSeconds) + "s";
        }

        // Which way the price crosses, in two wordings.
        public static string Direction(bool fromBelow) => fromBelow ? "Rises to" : "Falls to";
        public static string DirectionClassic(bool fromBelow) => fromBelow ? "From below" : "From above";

        public static string Side(bool longAfter) => longAfter ? "Long" : "Short";

        // How far the market still has to go before it crosses.  Signed by
        // direction, so negative means already through rather than merely near.
        public static double? ToGo(double? current, double alertPrice, bool fromBelow)
        {
            if (!current.HasValue) return null;
            // Example, from below with the alert at 510 and the market at 505: 5 to go; at 512 it
            // is -2, already through.
            return fromBelow ? alertPrice - current.Value : current.Value - alertPrice;
        }

        // The market is already on the far side of the alert price.  Missing or
        // non-positive quotes are not evidence.
        public static bool WouldTriggerAtOnce(double? current, double alertPrice, bool fromBelow)
        {
            // A quote of zero or below is treated as a feed with no price, so it never flags an
            // instant trigger.
            if (!current.HasValue || current.Value <= 0) return false;
            return fromBelow ? current.Value >= alertPrice : current.Value <= alertPrice;
        }

        // The single sentence that explains the row.  "Alert when the price of SPY
        // rises to $510.00 before 3:30 PM, unless it falls to $500.00 first."
        public static string Sentence(string symbol, double price, bool fromBelow, DateTime? expires, double? invalidPrice, DateTime now)
        {
            string result = "Alert when the price of " + symbol + (fromBelow ? " rises to $" : " falls to $") + Price(price);
            if (expires.HasValue) result += " before " + Moment(expires.Value, now);
            // The invalidating price is the opposite crossing, so the wording flips direction.
            if (invalidPrice.HasValue) result += ", unless it " + (fromBelow ? "falls to $" : "rises to $") + Price(invalidPrice.Value) + " first";
            return result + ".";
        }

        private static string PriceDecimals(double value)
        {
            // Prices below a dollar get four places, everything else two.
            return value > 0 && value < 1 ? "N4" : "N2";
        }
    }

    // A live quote for one symbol.
    public sealed class PriceQuote
    {
        public double? Price;
        public string Company;
        public double? ChangeDollars;
        public double? ChangePercent;
        public double? RelativeVolume;
        public double? Volatility;
        public int? TodayVolume;
    }

    // The strategies a price alert may carry: none, the trading rules that use
    // price alerts for entry, and only long or only short.
    //
    // NONE is "".
    public static class PriceAlertStrategies
    {
        public const string OnlyLong = "ONLY_LONG";
        public const string OnlyShort = "ONLY_SHORT";

        // Kept behind a delegate so the list can be supplied without the globals.
        public static Func<IEnumerable<KeyValuePair<string, string>>> Rules = () =>
            CyleNia.ZenbeLio.GlobalDataSettings.MoneyMachineTradingRules != null
                ? (IEnumerable<KeyValuePair<string, string>>)System.Linq.Enumerable.ToList(
                    System.Linq.Enumerable.Select(
                        System.Linq.Enumerable.Where(
                            CyleNia.ZenbeLio.GlobalDataSettings.MoneyMachineTradingRules,
                            r => r.UsePriceAlertsForEntry),
                        r => new KeyValuePair<string, string>(r.RuleName, r.RuleTitle)))
                : System.Linq.Enumerable.Empty<KeyValuePair<string, string>>();

        // A saved name with no matching rule reads as empty.
        public static Func<string, string> TitleLookup = name =>
        {
            if (CyleNia.ZenbeLio.GlobalDataSettings.MoneyMachineTradingRules == null) return "";
            CyleNia.ZenbeLio.MoneyMachineTradingRule rule = CyleNia.ZenbeLio.GlobalDataSettings.MoneyMachineTradingRules.Find(r => r.RuleName == name);
            return rule != null ? rule.RuleTitle : "";
        };

        public static string TitleOf(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            if (name == OnlyLong) return "Only Long";
            if (name == OnlyShort) return "Only Short";
            // A lookup that returns null still reads as empty.
            return TitleLookup(name) ?? "";
        }

        public static List<KeyValuePair<string, string>> Choices()
        {
            List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>();
            // The none choice always comes first and the two fixed sides last, with the rules
            // between them.
            result.Add(new KeyValuePair<string, string>("", "None"));
            result.AddRange(Rules());
            result.Add(new KeyValuePair<string, string>(OnlyLong, "Only Long"));
            result.Add(new KeyValuePair<string, string>(OnlyShort, "Only Short"));
            return result;
        }
    }
}
