using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>One answer to the "how many days" question of an alert's number.</summary>
    public sealed class DayChoice
    {
        public DayChoice(string label, double days)
        {
            Label = label;
            Days = days;
            Text = days.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>What the segment shows.</summary>
        public string Label { get; private set; }
        /// <summary>The number of days it stands for.</summary>
        public double Days { get; private set; }
        /// <summary>The number as it is written into the alert's box.</summary>
        public string Text { get; private set; }
    }

    /// <summary>
    /// The words around an alert's own number (its quality filter): a short label, the days
    /// question for alerts counted in days, and a sentence saying what the number means.
    /// </summary>
    public static class AlertNumberWords
    {
        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>The usual answers for an alert counted in days.</summary>
        public static readonly IList<DayChoice> DayChoices = new[]
        {
            new DayChoice("Today", 0), new DayChoice("1 day", 1), new DayChoice("5 days", 5),
            new DayChoice("20 days", 20), new DayChoice("1 year", 250)
        };

        /// <summary>
        /// The filter description without its "Minimum" / "Min" lead and units in brackets,
        /// with a capital first letter: "Minimum total volume (shares)" gives "Total volume".
        /// </summary>
        public static string Label(string filterDescription)
        {
            string text = Regex.Replace(filterDescription ?? "", @"^\s*(?:minimum|min\.?)\s+", "", Opts);
            text = Regex.Replace(text, @"\s*\([^)]*\)\s*$", "").Trim();
            if (text.Length == 0) return "Quality";
            return char.ToUpper(text[0], CultureInfo.CurrentCulture) + text.Substring(1);
        }

        /// <summary>True when the alert's number counts days.</summary>
        public static bool IsDays(string filterDescription)
        {
            return Regex.IsMatch(filterDescription ?? "", @"\bdays?\b", Opts);
        }

        /// <summary>What the number does to the alert, in one sentence.</summary>
        public static string Say(string filterDescription, string alertDescription, double? value)
        {
            string alert = string.IsNullOrWhiteSpace(alertDescription) ? "this alert" : "\"" + alertDescription.Trim() + "\"";
            if (!value.HasValue)
                return "With no number, every " + alert + " is shown.";
            string number = value.Value.ToString("0.##", CultureInfo.CurrentCulture);
            if (IsDays(filterDescription))
                return value.Value == 0
                    ? "Shows " + alert + " for today's move alone."
                    : "Shows " + alert + " only when it is the first in at least " + number + (value.Value == 1 ? " day." : " days.");
            return "Shows " + alert + " only when its " + Label(filterDescription).ToLower(CultureInfo.CurrentCulture)
                + " is at least " + number + ". A bigger number shows fewer, stronger alerts.";
        }
    }
}
