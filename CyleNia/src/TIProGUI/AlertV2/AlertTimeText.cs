using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
namespace CyleNia.TIProGUI.AlertV2
{
    // How a time cell's text shrinks to fit: the full text, the time with its period, or the
    // time alone. The date is always the first part to drop.
    public static class AlertTimeText
    {
        // A cell's text split into whole words: the time ("4:18"), its period ("AM"), and the
        // date.
        public struct Parts
        {
            public string Time;
            public string Period;
            public string Date;

            public bool HasTime
            {
                get { return !string.IsNullOrEmpty(Time); }
            }
        }

        public static Parts Split(string text)
        {
            Parts parts = new Parts { Time = "", Period = "", Date = "" };
            List<string> datePending = new List<string>();
            List<string> periodPending = new List<string>();
            // Non-breaking spaces split words too, since formatted dates and times can use them
            // between parts.
            foreach (string word in (text ?? "").Split(new[] { ' ', '\t', '\u00A0' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A word counts as the time only if it has both a colon and a digit, so "Note:" is
                // not taken for one.
                if (!parts.HasTime && word.IndexOf(':') >= 0 && HasDigit(word))
                    parts.Time = word;   // the first clock in the cell, at any position
                else if (HasDigit(word) || !IsPeriod(word))
                    datePending.Add(word);
                else
                    periodPending.Add(word);
            }
            // With no time found, period and date stay empty even if words were collected; "4:18
            // AM 3/5" gives time "4:18", period "AM", date "3/5".
            parts.Period = parts.HasTime ? string.Join(" ", periodPending) : "";
            parts.Date = parts.HasTime ? string.Join(" ", datePending) : "";
            return parts;
        }

        public static string For(string text, AlertTimeMode mode)
        {
            if (mode == AlertTimeMode.Full)
                return text;   // the server's string as sent, verbatim
            Parts parts = Split(text);
            if (!parts.HasTime)
                return text;   // no time in the cell: the text as it is
            // With no period, TimeAndPeriod falls back to the time alone rather than adding a
            // trailing space.
            if (mode == AlertTimeMode.TimeOnly || parts.Period.Length == 0)
                return parts.Time;
            return parts.Time + " " + parts.Period;
        }

        // The most complete form that fits in room, given the widths of the full text and of
        // the time with its period, at a little slack.
        public static AlertTimeMode ModeFor(double room, double full, double timeAndPeriod)
        {
            // The 0.01 slack absorbs rounding in measured widths, so text measured at exactly the
            // room still counts as fitting.
            if (room + 0.01 >= full)
                return AlertTimeMode.Full;
            if (room + 0.01 >= timeAndPeriod)
                return AlertTimeMode.TimeAndPeriod;
            return AlertTimeMode.TimeOnly;
        }

        // A date in the given format with every digit turned into a zero, for measuring the
        // width a date in that format takes.
        public static string Sample(DateTime when, string format)
        {
            // Uses the current culture, so month and day names match what the cells show; only
            // digits become zeros, leaving names and separators at their real width.
            char[] letters = when.ToString(format ?? "", CultureInfo.CurrentCulture).ToCharArray();
            for (int i = 0; i < letters.Length; i++)
            {
                if (Char.IsDigit(letters[i]))
                    letters[i] = '0';
            }
            return new string(letters);
        }

        // A word is the period only if it is an AM or PM designator of the current culture or
        // the invariant one, so month and day names stay with the date.
        private static bool IsPeriod(string word)
        {
            foreach (DateTimeFormatInfo info in new[] { CultureInfo.CurrentCulture.DateTimeFormat, DateTimeFormatInfo.InvariantInfo })
            {
                if ((info.AMDesignator.Length > 0 && string.Equals(word, info.AMDesignator, StringComparison.CurrentCultureIgnoreCase))
                    || (info.PMDesignator.Length > 0 && string.Equals(word, info.PMDesignator, StringComparison.CurrentCultureIgnoreCase)))
                    return true;
            }
            return false;
        }

        private static bool HasDigit(string word)
        {
            foreach (char c in word)
            {
                // Only ASCII digits count here, unlike Char.IsDigit in Sample.
                if (c >= '0' && c <= '9')
                    return true;
            }
            return false;
        }
    }

    // The converter the time cells bind through.
    public sealed class AlertTimeConverter : IValueConverter
    {
        // The AlertTimeMode the cell text is shown with.
        public AlertTimeMode Mode { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return AlertTimeText.For(value as string, Mode);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Binding.DoNothing;
        }
    }
}
