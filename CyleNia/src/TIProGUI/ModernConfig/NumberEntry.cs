using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernConfig;

/// <summary>
/// Reading and grouped writing of the number text typed into a filter field.
/// </summary>
public static class NumberEntry
{
    private const string DecimalFormat = "0.############################";

    /// <summary>
    /// The multiplier a recognized abbreviation denotes.
    /// </summary>
    public static decimal Factor(string abbreviation)
    {
        switch ((abbreviation ?? "").Trim().ToUpperInvariant())
        {
            case "K": return 1000m;
            case "M": return 1000000m;
            case "B": return 1000000000m;
            default: return 1m;
        }
    }

    /// <summary>
    /// Reads one number: the decimal form first, and the double only for what decimal
    /// cannot contain.
    /// </summary>
    public static bool TryParse(string text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;
        if (TryShape(text, out _, out double approximate, out _))
        {
            value = approximate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// What the filter string should keep when this number is what the field holds.
    /// </summary>
    /// <remarks>
    /// A plain number without an abbreviation, comma or space is kept as typed, only losing a
    /// leading plus sign. One written with an abbreviation or separators is converted to its
    /// exact decimal writing, or to the double's round-trip writing where it is too large for
    /// decimal. Text that is not a number is returned trimmed.
    /// </remarks>
    public static string ToServerText(string text)
    {
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return "";
        // Text that is no number at all, a word for one, is handed back trimmed rather than
        // emptied.
        if (!TryShape(trimmed, out decimal exact, out double approximate, out bool fromDecimal))
            return trimmed;
        Match match = Shape.Match(trimmed);
        // A plain number keeps the user's own writing, trailing zeros and all, so "1.50" stays
        // "1.50"; only its leading plus is dropped.
        if (match.Success && match.Groups["abbr"].Value.Length == 0
            && !trimmed.Contains(",") && trimmed.IndexOf(' ') < 0)
            return trimmed.StartsWith("+", StringComparison.Ordinal) ? trimmed.Substring(1) : trimmed;
        // Text without the shape that still parsed, "1e5" for one, is kept as typed.
        if (!match.Success)
            return trimmed;
        // Past decimal's range the double's round-trip writing is used, so parsing the result
        // gives back the same double.
        if (!fromDecimal)
            return approximate.ToString("R", Invariant);
        // The format writes at most 28 fraction digits and never an exponent, so 2.5K gives
        // "2500".
        return exact.ToString(DecimalFormat, Invariant);
    }

    /// <summary>
    /// The grouped writing of the number, with any abbreviation expanded.
    /// </summary>
    public static string Display(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text ?? "";
        return Format(text, 0, out int caret);
    }

    /// <summary>
    /// Puts one number into the grouped writing, keeping the caret with the digits it was between.
    /// </summary>
    /// <remarks>
    /// Returned unchanged where the text is not a number. A number with an abbreviation is
    /// expanded and the caret goes to the end; otherwise leading zeros are dropped and the
    /// whole part is regrouped by threes.
    /// </remarks>
    public static string Format(string text, int caret, out int newCaret)
    {
        text = text ?? "";
        // The caret is clamped into the text first, so an out-of-range caret from the caller
        // cannot push the later caret counting past either end.
        newCaret = Math.Max(0, Math.Min(caret, text.Length));
        if (text.Length == 0)
            return text;
        Match match = Shape.Match(text);
        if (!match.Success)
            return text;
        string sign = match.Groups["sign"].Value == "-" ? "-" : "";
        string wholeRaw = match.Groups["whole"].Value.Replace(",", "");
        string fraction = match.Groups["fraction"].Value;
        bool hasPoint = match.Groups["point"].Value.Length > 0;
        string abbreviation = match.Groups["abbr"].Value;
        if (abbreviation.Length > 0)
        {
            // A bare sign with an abbreviation, such as "-K", has no digits to multiply and is
            // left as typed.
            if (wholeRaw.Length == 0 && fraction.Length == 0)
                return text;
            decimal whole;
            try
            {
                // A missing whole part reads as zero, so ".5K" becomes 0.5 × 1000 = 500.
                whole = decimal.Parse(
                    sign + (wholeRaw.Length == 0 ? "0" : wholeRaw)
                    + (fraction.Length > 0 ? "." + fraction : ""),
                    NumberStyles.Float, Invariant) * Factor(abbreviation);
            }
            catch (OverflowException) { return text; }
            catch (FormatException) { return text; }
            // The expanded value is written without exponent or trailing zeros and then regrouped,
            // e.g. "1.5m" becomes "1,500,000".
            string converted = Grouped(whole.ToString(DecimalFormat, Invariant));
            // After an expansion the caret goes to the end, since the typed digits no longer line
            // up with the written ones.
            newCaret = converted.Length;
            return converted;
        }
        // At least one digit is kept, so "000" becomes "0" and not empty, while an empty whole
        // part stays empty.
        wholeRaw = StripLeadingZeros(wholeRaw);
        // The point is kept even without a fraction, so a user part-way through typing "12." does
        // not lose it.
        string result = sign + GroupDigits(wholeRaw) + (hasPoint ? "." : "") + fraction;
        // Only a rewrite without an abbreviation maps the caret by counting significant
        // characters, because grouping adds or removes commas only.
        newCaret = CaretAfter(text, caret, result);
        return result;
    }

    // ----- the shape -----------------------------------------------------------------

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// One number: an optional sign, whole digits with commas allowed among them, an optional
    /// point and fraction, and an optional K, M or B multiplier, with spaces allowed around them.
    /// </summary>
    private static readonly Regex Shape = new Regex(
        @"^\s*(?<sign>[+-]?)\s*(?<whole>[\d,]*)(?<point>\.?)(?<fraction>\d*)\s*(?<abbr>[kKmMbB]?)\s*$",
        RegexOptions.Compiled);

    /// <summary>
    /// Tries one number as the text holds it, which is the number to calculate.
    /// </summary>
    /// <remarks>
    /// The decimal reading first, since it is exact; the double where decimal cannot hold the
    /// value. Text that does not have the shape, a scientific exponent for one, is read as a
    /// plain double.
    /// </remarks>
    private static bool TryShape(string text, out decimal exact, out double approximate, out bool fromDecimal)
    {
        exact = 0;
        approximate = 0;
        fromDecimal = false;
        Match match = Shape.Match(text);
        if (match.Success)
        {
            string wholeDigits = match.Groups["whole"].Value.Replace(",", "");
            string fraction = match.Groups["fraction"].Value;
            // A sign or a point alone is not a number.
            if (wholeDigits.Length == 0 && fraction.Length == 0)
                return false;
            string plain = (match.Groups["sign"].Value == "-" ? "-" : "")
                + (wholeDigits.Length == 0 ? "0" : wholeDigits)
                + (fraction.Length > 0 ? "." + fraction : "");
            decimal factor = Factor(match.Groups["abbr"].Value);
            try
            {
                // A number past decimal's range fails here and falls through to the double reading
                // below.
                if (decimal.TryParse(plain, NumberStyles.Float, Invariant, out exact))
                {
                    // The multiplication can overflow decimal, e.g. a 27-digit number times
                    // 1,000,000,000, which the catch sends on to the double path.
                    exact *= factor;
                    approximate = (double)exact;
                    fromDecimal = true;
                    return true;
                }
            }
            catch (OverflowException) { }
            if (double.TryParse(plain, NumberStyles.Float, Invariant, out double read)
                && !double.IsNaN(read) && !double.IsInfinity(read))
            {
                // The double path multiplies too, and a product past double's range is refused
                // rather than returned as infinity.
                approximate = read * (double)factor;
                return !double.IsInfinity(approximate);
            }
            return false;
        }
        // Without the shape the whole text is tried as a double, so exponents and similar forms
        // still read; NaN and infinity are refused.
        if (double.TryParse(text.Trim(), NumberStyles.Float, Invariant, out double whole)
            && !double.IsNaN(whole) && !double.IsInfinity(whole))
        {
            approximate = whole;
            return true;
        }
        return false;
    }

    private static string StripLeadingZeros(string digits)
    {
        int start = 0;
        // The loop stops one short of the end so a run of zeros keeps its last digit.
        while (start < digits.Length - 1 && digits[start] == '0')
            start++;
        return digits.Substring(start);
    }

    private static string GroupDigits(string digits)
    {
        if (digits.Length <= 3)
            return digits;
        StringBuilder result = new StringBuilder(digits.Length + digits.Length / 3);
        // The leading group takes the one or two digits that do not make a full three, e.g. 7
        // digits give "1" then two groups of three.
        int firstGroup = digits.Length % 3;
        if (firstGroup > 0)
            result.Append(digits, 0, firstGroup);
        for (int i = firstGroup; i < digits.Length; i += 3)
        {
            // No comma goes before the first group, which is the case when the length is a
            // multiple of three.
            if (result.Length > 0)
                result.Append(',');
            result.Append(digits, i, 3);
        }
        return result.ToString();
    }

    private static string Grouped(string plain)
    {
        string sign = plain.StartsWith("-", StringComparison.Ordinal) ? "-" : "";
        string number = sign.Length > 0 ? plain.Substring(1) : plain;
        int point = number.IndexOf('.');
        string whole = point < 0 ? number : number.Substring(0, point);
        string fraction = point < 0 ? "" : number.Substring(point);
        return sign + GroupDigits(whole) + fraction;
    }

    // ----- caret preservation --------------------------------------------------------

    /// <summary>
    /// One character that changes the number rather than only how it is written: a digit, the
    /// decimal point and the minus sign. The grouping comma does not count.
    /// </summary>
    private static bool IsSignificant(char c) => char.IsDigit(c) || c == '.' || c == '-';

    /// <summary>
    /// Where the caret belongs in the newly written text.
    /// </summary>
    /// <remarks>
    /// Counts the significant characters ahead of it now and finds that many in the result.
    /// A count of zero puts the caret at the front.
    /// </remarks>
    private static int CaretAfter(string original, int caret, string result)
    {
        int before = 0;
        // Commas and spaces ahead of the caret are not counted, so regrouping cannot move the
        // caret across a digit.
        for (int i = 0; i < Math.Min(caret, original.Length); i++)
            if (IsSignificant(original[i]))
                before++;
        if (before == 0)
            return 0;
        int seen = 0;
        for (int i = 0; i < result.Length; i++)
        {
            if (IsSignificant(result[i]))
                seen++;
            // The caret goes right after the matching significant character, e.g. after the "4" in
            // "1234" it lands after the "4" in "1,234".
            if (seen == before)
                return i + 1;
        }
        return result.Length;
    }
}

/// <summary>
/// The grouped display on one number field, abbreviations and separators both.
/// </summary>
public static class McNumberBox
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(McNumberBox),
            new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);
    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

    private static readonly DependencyProperty RewritingProperty =
        DependencyProperty.RegisterAttached("Rewriting", typeof(bool), typeof(McNumberBox), new PropertyMetadata(false));

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box)
            return;
        // Removing the handlers first means turning the property on twice never attaches them
        // twice.
        box.TextChanged -= OnTextChanged;
        box.PreviewKeyDown -= OnPreviewKeyDown;
        bool enabled = (bool)e.NewValue;
        if (enabled)
        {
            box.TextChanged += OnTextChanged;
            box.PreviewKeyDown += OnPreviewKeyDown;
        }
        // The grouping rewrites the text on every keystroke, so undo is off while it is on.
        box.IsUndoEnabled = !enabled;
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        TextBox box = (TextBox)sender;
        // Setting Text below raises TextChanged again; this flag stops that nested call from
        // formatting a second time.
        if ((bool)box.GetValue(RewritingProperty))
            return;
        string before = box.Text;
        int caret = box.CaretIndex;
        string after = NumberEntry.Format(before, caret, out int newCaret);
        // When nothing changes the text is left alone, so the caret and selection stay where the
        // user put them.
        if (after == before)
            return;
        box.SetValue(RewritingProperty, true);
        try
        {
            box.Text = after;
            box.CaretIndex = newCaret;
        }
        finally
        {
            box.SetValue(RewritingProperty, false);
        }
    }

    /// <summary>
    /// Lets Delete and Backspace cross a grouping comma rather than stopping on it.
    /// </summary>
    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        TextBox box = (TextBox)sender;
        // With a selection the key deletes the selection itself, so the caret is not moved.
        if (box.SelectionLength != 0)
            return;
        string text = box.Text ?? "";
        int caret = box.CaretIndex;
        // Stepping over the comma makes the key delete the digit beyond it; deleting the comma
        // alone would be undone at once by the regrouping.
        if (e.Key == Key.Delete && caret < text.Length && text[caret] == ',')
            box.CaretIndex = caret + 1;
        else if (e.Key == Key.Back && caret > 0 && text[caret - 1] == ',')
            box.CaretIndex = caret - 1;
    }
}

/// <summary>
/// A name shown in full where it fits its width and in a shorter form where not.
/// </summary>
public class McNameText : TextBlock
{
    public static readonly DependencyProperty FullProperty =
        DependencyProperty.Register(
            "Full", typeof(string), typeof(McNameText),
            new FrameworkPropertyMetadata("", (d, e) => ((McNameText)d).Choose()));

    /// <summary>
    /// Whether the shorter form may be shown when the full name does not fit.
    /// </summary>
    public static readonly DependencyProperty AbbreviateProperty =
        DependencyProperty.Register(
            "Abbreviate", typeof(bool), typeof(McNameText),
            new FrameworkPropertyMetadata(true, (d, e) => ((McNameText)d).Choose()));

    public string Full
    {
        get => (string)GetValue(FullProperty);
        set => SetValue(FullProperty, value);
    }

    public bool Abbreviate
    {
        get => (bool)GetValue(AbbreviateProperty);
        set => SetValue(AbbreviateProperty, value);
    }

    /// <summary>
    /// Where the shortening rules come from; the alert window's header rules by default.
    /// </summary>
    public static Func<CyleNia.TIProGUI.AlertV2.HeaderAbbreviation> Rules =
        () => CyleNia.TIProGUI.AlertV2.AlertWindowV2View.HeaderRules;

    private string _memoFull;
    private string _memoKey;
    private string _memoShorter;
    private CyleNia.TIProGUI.AlertV2.HeaderAbbreviation _memoRules;
    private double _memoWide;
    private double _memoShorterWide;

    public McNameText()
    {
        // Width changes only.
        SizeChanged += (s, e) =>
        {
            if (e.WidthChanged)
                Choose();
        };
    }

    /// <summary>
    /// The text to show for a name in the given width: the full name where it fits or where
    /// no narrower shorter form exists, the shorter form otherwise.
    /// </summary>
    public string ChooseFor(string full, double width)
    {
        full = full ?? "";
        if (!Abbreviate || full.Length == 0
            || double.IsInfinity(width) || double.IsNaN(width) || width <= 0)
            return full;
        Work(full);
        // Padding is taken off the width before comparing, since the text only has the inner
        // space.
        if (_memoWide <= width - Padding.Left - Padding.Right)
            return full;
        // The shorter form is used only when it really differs and is narrower; otherwise the full
        // name is kept and clipped.
        if (!string.Equals(_memoShorter, full, StringComparison.Ordinal) && _memoShorterWide < _memoWide)
            return _memoShorter;
        return full;
    }

    private void Choose()
    {
        string full = Full ?? "";
        double width = ActualWidth;
        string chosen = ChooseFor(full, width);
        if (!string.Equals(Text, chosen, StringComparison.Ordinal))
            Text = chosen;
        // A tooltip with the full name is shown whenever the name is shortened or still overflows,
        // and cleared otherwise.
        bool more = !string.Equals(chosen, full, StringComparison.Ordinal);
        if (!more && width > 0 && full.Length > 0)
        {
            Work(full);
            more = _memoWide > width - Padding.Left - Padding.Right;
        }
        object tip = more && full.Length > 0 ? full : null;
        if (!Equals(ToolTip, tip))
            ToolTip = tip;
    }

    /// <summary>
    /// Measures the full name and its shorter form, remembering both until the name, the font
    /// or the rules change.
    /// </summary>
    private void Work(string full)
    {
        CyleNia.TIProGUI.AlertV2.HeaderAbbreviation rules = null;
        // A failing rules source counts as no rules, so the name is shown in full.
        try { rules = Rules?.Invoke(); } catch (Exception) { }
        // The key holds everything that changes a measured width, the DPI scale included, so a
        // font or monitor change measures again.
        string key = FontFamily?.Source + "|" + FontSize + "|" + FontWeight + "|" + FontStyle + "|" + FontStretch
            + "|" + VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // The rules are compared by reference, so only a new rules object measures again.
        if (_memoFull == full && _memoKey == key && ReferenceEquals(_memoRules, rules))
            return;
        _memoFull = full;
        _memoKey = key;
        _memoRules = rules;
        _memoWide = WidthOf(full);
        string shorter;
        try
        {
            shorter = rules?.Shorten(full) ?? full;
        }
        catch (Exception)
        {
            // A broken rule falls back to the full name.
            shorter = full;
        }
        _memoShorter = shorter;
        _memoShorterWide = string.Equals(shorter, full, StringComparison.Ordinal)
            ? _memoWide
            : WidthOf(shorter);
    }

    private double WidthOf(string text)
    {
        if (text.Length == 0)
            return 0;
        var formatted = new FormattedText(
            text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection,
            new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize,
            System.Windows.Media.Brushes.Black, new NumberSubstitution(),
            TextOptions.GetTextFormattingMode(this), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Trailing spaces are counted, since they take up room in the block too.
        return formatted.WidthIncludingTrailingWhitespace;
    }
}

/// <summary>
/// Matching of a typed search against names, word by word.
/// </summary>
/// <remarks>
/// Prefix matching: every word of what is typed has to start one of the words of the names.
/// </remarks>
public static class ClassicSearch
{
    private const char NoBreakSpace = '\u00a0';
    private const char OpenCategory = '«';
    private const char CloseCategory = '»';
    private const char Euro = '€';

    /// <summary>
    /// The words of these texts, uppercased.
    /// </summary>
    /// <remarks>
    /// Letters, digits, the point, no-break spaces and the category brackets make up words;
    /// every other character is a break, a hyphen included. `$`, `%`, `/` and `€` are also
    /// words of their own.
    /// </remarks>
    public static HashSet<string> Words(params string[] texts)
    {
        // Compared ordinally, like the prefix test in Matches.
        var words = new HashSet<string>(StringComparer.Ordinal);
        if (texts == null)
            return words;
        foreach (string text in texts)
            if (text != null)
                Cut(text, words);
        return words;
    }

    private static void Cut(string text, HashSet<string> words)
    {
        var current = new StringBuilder();
        foreach (char c in text)
        {
            if (char.IsLetterOrDigit(c) || c == '.' || c == OpenCategory || c == CloseCategory
                || c == NoBreakSpace)
            {
                // Uppercasing here with the ordinal set and compare makes matching independent of
                // case and culture.
                current.Append(char.ToUpperInvariant(c));
            }
            else
            {
                if (current.Length > 0)
                {
                    words.Add(current.ToString());
                    current.Length = 0;
                }
                // These symbols count as words of their own, so a query such as "%" can match.
                if (c == '$' || c == '%' || c == '/' || c == Euro)
                    words.Add(c.ToString());
            }
        }
        if (current.Length > 0)
            words.Add(current.ToString());
    }

    /// <summary>
    /// Whether the query is to find these texts: every word of the query starts one of the
    /// texts' words, an empty query matching everything.
    /// </summary>
    public static bool Matches(string query, params string[] texts)
    {
        HashSet<string> wanted = Words(query);
        // A query with no word characters, spaces or hyphens only, matches everything.
        if (wanted.Count == 0)
            return true;
        HashSet<string> found = Words(texts);
        foreach (string word in wanted)
        {
            bool matched = false;
            foreach (string candidate in found)
            {
                // Each query word needs only to start some word of the texts, so "TOP GAIN"
                // matches "Top Gainers".
                if (candidate.StartsWith(word, StringComparison.Ordinal))
                {
                    matched = true;
                    break;
                }
            }
            if (!matched)
                return false;
        }
        return true;
    }

    /// <summary>
    /// `Matches` by words, or the whole query found inside one of the texts, ignoring case.
    /// </summary>
    public static bool MatchesOrContains(string query, params string[] texts)
    {
        if (Matches(query, texts))
            return true;
        // The plain containment test is reached only after the word test fails, and it uses the
        // current culture's case rules.
        string wanted = (query ?? "").Trim();
        if (wanted.Length == 0)
            return true;
        if (texts == null)
            return false;
        foreach (string text in texts)
            if (text != null && text.IndexOf(wanted, StringComparison.CurrentCultureIgnoreCase) >= 0)
                return true;
        return false;
    }
}

/// <summary>
/// One field of the loaded search catalog: its code, full name and unit of measure.
/// </summary>
public sealed class CatalogField
{
    public CatalogField(string code, string description, string units)
    {
        Code = code ?? "";
        Description = description ?? "";
        Units = units ?? "";
    }

    public string Code { get; }
    public string Description { get; }
    public string Units { get; }

    /// <summary>
    /// What the dialog shows a field by, the full name with the unit alongside it.
    /// </summary>
    public string Title =>
        Units.Trim().Length > 0 ? Description + " (" + Units.Trim() + ")" : Description;
}

/// <summary>
/// One named list of the loaded search catalog: its code, name and the section it is kept under.
/// </summary>
public sealed class CatalogList
{
    public CatalogList(string code, string name, string folder = null)
    {
        Code = code ?? "";
        Name = name ?? "";
        Folder = folder ?? "";
    }

    public string Code { get; }
    public string Name { get; }

    /// <summary>
    /// The section the list is kept under.
    /// </summary>
    public string Folder { get; }
}

/// <summary>
/// One stock exchange of the loaded search catalog, a code and its description.
/// </summary>
public sealed class CatalogExchange
{
    public CatalogExchange(string code, string description)
    {
        Code = code ?? "";
        Description = description ?? "";
    }

    public string Code { get; }
    public string Description { get; }
}

/// <summary>
/// One list a typed search names and how: included, or `Exclude` for a list the scan should drop.
/// </summary>
public sealed class SearchList
{
    public string Code { get; internal set; }
    public string Name { get; internal set; }
    public string Phrase { get; internal set; }
    public bool Exclude { get; internal set; }
}

/// <summary>
/// One field the person compares by: the field code, the two bounds and the phrase saying it.
/// </summary>
public sealed class SearchBound
{
    public string Code { get; internal set; }
    public string Min { get; internal set; }
    public string Max { get; internal set; }
    public string Phrase { get; internal set; }

    /// <summary>
    /// The same comparison in the short form a suggested name uses.
    /// </summary>
    public string Short { get; internal set; }
}

/// <summary>
/// The parts a parsed search names, which a name can take words from.
/// </summary>
public sealed class SearchSetup
{
    /// <summary>
    /// The field code the scan is sorted by.
    /// </summary>
    public string SortCode { get; internal set; }
    public bool? BiggestOnTop { get; internal set; }
    public string SortPhrase { get; internal set; }

    /// <summary>
    /// The order in the short form a suggested name uses.
    /// </summary>
    public string SortShort { get; internal set; }
    public int? Count { get; internal set; }
    public bool OutsideMarketHours { get; internal set; }
    internal string ExchangePhrase;
    internal string ExchangeShort;

    /// <returns>
    /// The exchanges a scan of these reads over, given the ones it watches now and the
    /// catalog's exchanges, in the catalog's order.
    /// </returns>
    public List<string> ExchangesAfter(IEnumerable<string> watchedNow, IEnumerable<CatalogExchange> catalog)
    {
        // Watched and catalog codes are compared ordinally, so case differences count.
        var result = new HashSet<string>(watchedNow ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
        // Only replaces the watched set before Add and Remove apply, so a setup can say "only X,
        // plus Y, minus Z".
        if (Exchanges.TryGetValue(ExchangeChange.Only, out var replacement))
            result = new HashSet<string>(replacement, StringComparer.Ordinal);
        if (Exchanges.TryGetValue(ExchangeChange.Add, out var adding))
            result.UnionWith(adding);
        if (Exchanges.TryGetValue(ExchangeChange.Remove, out var removing))
            result.ExceptWith(removing);
        // The result follows the catalog's order, and codes the catalog lacks are dropped.
        return (catalog ?? Enumerable.Empty<CatalogExchange>()).Select(x => x.Code)
            .Where(result.Contains).ToList();
    }

    public List<SearchBound> Bounds { get; } = new List<SearchBound>();
    public List<SearchList> Lists { get; } = new List<SearchList>();

    public Dictionary<ExchangeChange, List<string>> Exchanges { get; } = new Dictionary<ExchangeChange, List<string>>();

    /// <returns>Each phrase the search says.</returns>
    public IEnumerable<string> Phrases()
    {
        if (SortPhrase != null) yield return SortPhrase;
        foreach (var list in Lists) yield return list.Phrase;
        if (ExchangePhrase != null) yield return ExchangePhrase;
        foreach (var bound in Bounds) yield return bound.Phrase;
        if (Count.HasValue) yield return "Show the top " + Count.Value.ToString("N0", CultureInfo.InvariantCulture);
        if (OutsideMarketHours) yield return "Include pre- and post-market";
    }

    /// <summary>
    /// A name for the setup: its lists, order, exchanges, bounds and count joined by dots,
    /// dropping trailing phrases to stay within `maxLength` and cutting the last one if needed.
    /// </summary>
    public string SuggestedName(int maxLength = 60)
    {
        var phrases = new List<string>();
        phrases.AddRange(Lists.Select(l => (l.Exclude ? "No " : "") + l.Name));
        if (SortShort != null)
            phrases.Add(SortShort);
        if (ExchangeShort != null)
            phrases.Add(ExchangeShort);
        phrases.AddRange(Bounds.Select(b => b.Short).Where(s => !string.IsNullOrEmpty(s)));
        if (Count.HasValue)
            phrases.Add("Top " + Count.Value.ToString(CultureInfo.InvariantCulture));
        if (OutsideMarketHours) phrases.Add("Pre/post");
        string name = string.Join(" · ", phrases);
        // Phrases are dropped from the end, so the lists and order at the front survive longest;
        // the first phrase is never dropped.
        while (name.Length > maxLength && phrases.Count > 1)
        {
            phrases.RemoveAt(phrases.Count - 1);
            name = string.Join(" · ", phrases);
        }
        // A single phrase that is still too long is cut to the length and its trailing spaces
        // trimmed.
        return name.Length <= maxLength ? name : name.Substring(0, maxLength).TrimEnd();
    }

    /// <summary>
    /// Whether anything of a setup was found at all.
    /// </summary>
    public bool Understood =>
        Bounds.Count > 0 || Lists.Count > 0 || Exchanges.Count > 0 || SortCode != null
        || Count.HasValue || OutsideMarketHours;

    public List<string> Unknown { get; } = new List<string>();
    public List<string> Missing { get; } = new List<string>();
}
