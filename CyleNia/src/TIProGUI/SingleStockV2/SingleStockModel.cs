/*
 * View-model types for a single-stock screen: a change-notifying base, metric tiles, column-choice
 * rows with their sort order, plain fact/news/peer rows, and the earnings banner text. Every
 * notifying property goes through Set, which raises PropertyChanged only when the stored value
 * actually changes. The comparer sorts choices by selection first, then by a natural compare of
 * Name, Detail and Code in turn. The banner helpers build on ChartEarnings.From, and TipOf repeats
 * TextOf's checks before it reads the tooltip.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.SingleStockV2
{
    // ----- INotifyPropertyChanged base -----
    public abstract class SsBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Compares with object.Equals, so assigning an equal value raises nothing and returns
        /// false. Callers use a true return to raise dependent properties as well.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
        protected void Raise([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    // A headline metric tile row
    public sealed class SsMetric : SsBase
    {
        private string _label = "";
        private string _value = "—";
        private string _shortLabel = "";
        private bool _useShortLabel;
        private int _sign;     // 1 up, -1 down, 0 flat
        public string Label      { get => _label;      set { if (Set(ref _label, value)) Raise("DisplayLabel"); } }
        public string ShortLabel { get => _shortLabel; set { if (Set(ref _shortLabel, value)) Raise("DisplayLabel"); } }
        public bool   UseShortLabel { get => _useShortLabel; set { if (Set(ref _useShortLabel, value)) Raise("DisplayLabel"); } }
        /// <summary>
        /// Has no setter of its own, so the Label, ShortLabel and UseShortLabel setters raise it by
        /// name. It falls back to Label when ShortLabel is empty, even while UseShortLabel is true.
        /// </summary>
        public string DisplayLabel => _useShortLabel && !string.IsNullOrEmpty(_shortLabel) ? _shortLabel : _label;
        public string Value      { get => _value;      set => Set(ref _value, value); }
        public int    Sign       { get => _sign;       set => Set(ref _sign, value); }
    }

    // A row in the column-selection popup list
    public sealed class SsColumnChoice : SsBase
    {
        private bool   _selected;
        private bool   _isActiveTile;
        private string _position = "";
        public string Code   { get; set; }
        public string Name   { get; set; }
        public string Detail { get; set; }
        public bool   Selected { get => _selected; set => Set(ref _selected, value); }
        public bool   IsActiveTile { get => _isActiveTile; set => Set(ref _isActiveTile, value); }
        public string Position { get => _position; set => Set(ref _position, value); }
    }

    // Orders the popup list: checked columns first, then the un-selected ones, a–z within
    // each group. Names often lead with a number ("20 Minute High", "5 Day %"), and a plain
    // ordinal compare puts those ahead of letters. So runs of digits compare by value
    // ("2" < "10", "20" before "100") and other runs compare case-insensitively.
    public sealed class SsColumnChoiceComparer : IComparer
    {
        public static readonly SsColumnChoiceComparer Instance = new SsColumnChoiceComparer();

        public int Compare(object x, object y)
        {
            var a = x as SsColumnChoice;
            var b = y as SsColumnChoice;
            // Non-SsColumnChoice or null arguments sort ahead of real choices, and two such
            // arguments compare equal.
            if (a == null || b == null)
                return a == null ? (b == null ? 0 : -1) : 1;
            // Checked rows come first whatever their names are.
            if (a.Selected != b.Selected)
                return a.Selected ? -1 : 1;
            int n = NaturalCompare(a.Name, b.Name);
            if (n != 0) return n;
            int d = NaturalCompare(a.Detail, b.Detail);
            return d != 0 ? d : NaturalCompare(a.Code, b.Code);
        }

        public static int NaturalCompare(string a, string b)
        {
            a = a ?? ""; b = b ?? "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                // Each side takes its own maximal run of digits or non-digits. A digit run can
                // meet a text run, and that pair falls through to the culture compare below.
                bool aDigit = char.IsDigit(a[i]), bDigit = char.IsDigit(b[j]);
                int ie = i, je = j;
                while (ie < a.Length && char.IsDigit(a[ie]) == aDigit) ie++;
                while (je < b.Length && char.IsDigit(b[je]) == bDigit) je++;
                string sa = a.Substring(i, ie - i), sb = b.Substring(j, je - j);
                int c;
                if (aDigit && bDigit)
                {
                    // Leading zeros are stripped, then a longer digit string is the larger number.
                    // For "20" vs "100", lengths 2 < 3 gives -1. "007" vs "7" compares equal, so
                    // the loop moves on to the next run.
                    string ta = sa.TrimStart('0'), tb = sb.TrimStart('0');
                    c = ta.Length != tb.Length ? ta.Length.CompareTo(tb.Length) : string.CompareOrdinal(ta, tb);
                }
                else
                {
                    c = string.Compare(sa, sb, CultureInfo.CurrentCulture, CompareOptions.IgnoreCase);
                }
                // The result is clamped to -1 or 1 so callers see a consistent sign.
                if (c != 0) return c > 0 ? 1 : -1;
                i = ie; j = je;
            }
            // Once one string runs out, the one with less left over sorts first. For "Day" vs "Day
            // 5", the remainders are 0 and 2, so the result is -1.
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }

    // A raw label/value fact in the left-hand grid
    public sealed class SsFact
    {
        public string Label { get; set; }
        public string Value { get; set; }
    }

    // A news headline
    public sealed class SsNews
    {
        public string Meta { get; set; }
        public string Title { get; set; }
        public string Link { get; set; }
    }

    // A peer / S&P row in the right column
    public sealed class SsPeer
    {
        public string Symbol { get; set; }
        public string Price { get; set; }
        public string ChgClose { get; set; }
        public int ChgCloseSign { get; set; }
        public string ChgOpen { get; set; }
        public int ChgOpenSign { get; set; }
        public double ChgOpenValue { get; set; }
        public string RelVol { get; set; }
        public string Volume { get; set; }
    }

    // The single-stock earnings tile label and its tooltip
    public static class SingleStockEarningsBanner
    {
        // Empty when no announcement falls within a day of the data date.
        public static string TextOf(double days, DateTime dataDate, CultureInfo culture)
        {
            ChartEarnings e = ChartEarnings.From(days, dataDate, culture);
            if (e == null) return "";

            // Floors rather than truncates for negative values. For example, days = -0.5 gives 0 -
            // 1 = -1, and days = 1.9 gives 1.
            int day = (int)Math.Truncate(days) - (days < 0 ? 1 : 0);
            if (day < -1 || day > 1) return "";
            // A report from the previous day is shown only if it came after the close.
            if (day == -1 && e.When != EarningsWhen.After) return "";

            culture = culture ?? CultureInfo.CurrentCulture;
            // Formats in the given culture, then uppercases, giving text such as "EARNINGS TODAY
            // PRE-MARKET".
            return string.Format(culture, "Earnings {0} {1}", DayWord(e.Date, dataDate, culture), SessionWord(e.When)).ToUpper(culture);
        }

        public static string TipOf(double days, DateTime dataDate, CultureInfo culture)
        {
            // A non-empty TextOf means From returned non-null for these same arguments, so the
            // second call here has a Tooltip to read.
            return TextOf(days, dataDate, culture).Length == 0
                ? "" : ChartEarnings.From(days, dataDate, culture).Tooltip;
        }

        private static string DayWord(DateTime report, DateTime dataDate, CultureInfo culture)
        {
            if (report.Date == dataDate.Date) return "Today";
            if (report.Date == dataDate.Date.AddDays(1)) return "Tomorrow";
            if (report.Date == dataDate.Date.AddDays(-1)) return "Yesterday";
            // Any other date falls back to the weekday name in the given culture.
            return report.ToString("dddd", culture);
        }

        private static string SessionWord(EarningsWhen when)
        {
            switch (when)
            {
                case EarningsWhen.After: return "Post-Market";
                case EarningsWhen.Before: return "Pre-Market";
                // Every value other than After and Before maps to the during-session wording.
                default: return "During Market";
            }
        }
    }
}
