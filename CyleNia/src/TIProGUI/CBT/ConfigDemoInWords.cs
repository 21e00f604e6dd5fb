/*
 * Turns a filter's min and max values into plain-English sentences and shows them as rich text.
 * Phrasing rules for each filter are parsed from the RULES node of the configuration XML into a
 * static cache keyed by code, so InitInWordsRulesCache has to run before a control or summary
 * looks rules up. The control reads min, max and description from its container, asks the cached
 * rules for an InWords result, turns that into WPF flow blocks, and writes them as RTF into a
 * WinForms RichTextBox, redoing this whenever either bound's text box changes. DescribeInWords
 * does the same for every filter a strategy sets, returning raw sentences when it has no
 * destination.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using CyleNia.XML;
using System.IO;
using System.Windows.Documents;
using System.Windows.Media;
using CyleNia.ZenbeLio.Configuration;
using System.Globalization;

namespace CyleNia.TIProGUI.CBT
{
    [ToolboxItem(false)]
    public partial class ConfigDemoInWords : UserControl, IChild
    {

        /// <summary>
        /// Shared by every instance and by the static helpers; filled only by
        /// InitInWordsRulesCache, where a later rule with the same code replaces an earlier one.
        /// </summary>
        static Dictionary<String, InWordsRules> _inWordsRulesCache = new Dictionary<string, InWordsRules>();

        public ConfigDemoInWords(IContainer container)
        {
            _container = container;
            // Must run before UpdateWords, because it creates the RichTextBox that Fill writes
            // into.
            InitializeComponent();
            // When the container's code is not in the cache, TryGetValue leaves _inWordsRules
            // null.
            _inWordsRulesCache.TryGetValue(_container.InternalCode, out _inWordsRules);
            container.MinTextBox.TextChanged += MinTextBox_TextChanged;
            container.MaxTextBox.TextChanged += MaxTextBox_TextChanged;
            // Renders once right away so the box reflects the starting values before any edit.
            UpdateWords();
        }

        /// <summary>
        /// Phrasing templates for one filter code. _p takes a direction word at **D** and a value
        /// at **V**; _pp takes a range at **V1** and **V2**; _m and _mm are the negative
        /// counterparts, filled with magnitudes via Negate; _z, _gt and _lt are used verbatim.
        /// </summary>
        private class InWordsRules
        {
            public string Code { get; private set; }

            /// <summary>
            /// Used only to build DEFAULT, which DescribeInWords falls back to for filters without
            /// XML rules; it is in only-plus mode and never warns on negatives.
            /// </summary>
            private InWordsRules()
            {
                _onlyPlus = true;
                _warnOnNegative = false;
                _noDecimal = false;
                _x = "the value";
                _p = "The value is **D** **V**";
                _pp = "The value is between **V1** and **V2**";
            }

            public static readonly InWordsRules DEFAULT = new InWordsRules();

            public InWordsRules(XmlNode description)
            {
                Code = XmlHelper.Property(description, "code", "");
                // Only the exact type text "only +" selects only-plus mode; any other or missing
                // type gives signed mode.
                _onlyPlus = XmlHelper.Property(description, "type", "") == "only +";
                // An only-plus filter still lets negatives through, so it always asks for a
                // warning when one is entered.
                _warnOnNegative = _onlyPlus;
                _noDecimal = XmlHelper.Property(description, "no_decimal", false);
                _x = XmlHelper.Property(description, "x", "");
                _p = XmlHelper.Property(description, "p", "");
                _pp = XmlHelper.Property(description, "pp", "");
                // The zero and negative templates are read only for signed filters; in only-plus
                // mode they stay null, and only the only-plus branch of GetText runs then.
                if (!_onlyPlus)
                {
                    _z = XmlHelper.Property(description, "z", "");
                    _m = XmlHelper.Property(description, "m", "");
                    _mm = XmlHelper.Property(description, "mm", "");
                    _gt = XmlHelper.Property(description, "gt", "");
                    _lt = XmlHelper.Property(description, "lt", "");
                }
            }
            private bool _onlyPlus;
            /// <summary>
            /// A "hard" type filter will not allow negitive numbers to be entered, so
            /// there is never a warning that we need to show the user.  A "soft"
            /// filter will allow the user to enter negitive numbers, even if they are
            /// meaningless.  When they do that, we should issue a warning.  This
            /// flag records if we want to show such a warning if they actually use it.
            /// </summary>
            private bool _warnOnNegative;
            private bool _noDecimal;
            private string _x, _p, _pp;
            private string _z, _m, _mm, _gt, _lt;

            /// <summary>
            /// Replace "123" with "-123" and "-123" with "123".
            /// </summary>
            /// <param name="input"></param>
            /// <returns></returns>
            private static string Negate(string input)
            {
                // Works on already formatted text, not numbers: "-1,500" becomes "1,500" and "3"
                // becomes "-3". An empty string gives "-".
                if (input.Length > 0 && input[0] == '-')
                    return input.Substring(1);
                else
                    return "-" + input;
            }

            private static bool HasFraction(double? d)
            {
                if (!d.HasValue)
                    return false;
                // Example: 2.5 floors to 2, which differs, so it has a fraction; 4.0 does not, and
                // a missing value never counts.
                return Math.Floor(d.Value) != d.Value;
            }

            /// <summary>
            /// Shape of the min/max pair. Outside means min is greater than max, so the two bounds
            /// are described as separate alternatives.
            /// </summary>
            enum Type
            {
                None,
                MinOnly,
                MaxOnly,
                Equal,
                Inside,
                Outside
            }

            /// <summary>
            /// Builds the sentences and warnings for one pair of bounds, either of which may be
            /// missing.
            /// </summary>
            public InWords GetText(double? min, double? max)
            {
                // Numbers are formatted once up front; a missing bound leaves its text null, and
                // that text is used only in cases where the bound is present.
                String minText = min.HasValue ? formatNumbers(min.Value) : null;
                String maxText = max.HasValue ? formatNumbers(max.Value) : null;
                Type type;
                // Example: min 5 and max 2 fall through every earlier test to Outside; min 2 and
                // max 5 give Inside. The equality test compares values because both are present by
                // then.
                if (!min.HasValue && !max.HasValue)
                    type = Type.None;
                else if (min.HasValue && !max.HasValue)
                    type = Type.MinOnly;
                else if (max.HasValue && !min.HasValue)
                    type = Type.MaxOnly;
                else if (min == max)
                    type = Type.Equal;
                else if (min < max)
                    type = Type.Inside;
                else
                    type = Type.Outside;
                InWords information = new InWords();
                if (_onlyPlus)
                {
                    switch (type)
                    {
                        case Type.None:
                            information.EmptyTextBoxes = true;
                            information.Results.Add("All stocks.");
                            break;
                        case Type.MinOnly:
                            information.Results.Add(_p.Replace("**D**", "at least").Replace("**V**", minText) + ".");
                            break;
                        case Type.MaxOnly:
                            information.Results.Add(_p.Replace("**D**", "no more than").Replace("**V**", maxText) + ".");
                            break;
                        case Type.Equal:
                            // minText and maxText are equal here, so either one would do.
                            information.Results.Add(_p.Replace("**D**", "exactly").Replace("**V**", maxText) + ".");
                            break;
                        case Type.Inside:
                            information.Results.Add(_pp.Replace("**V1**", minText).Replace("**V2**", maxText) + ".");
                            break;
                        // Two separate sentences, which GetBlocks shows as "Show me" followed by
                        // "Also show me".
                        case Type.Outside:
                            information.Results.Add(_p.Replace("**D**", "at least").Replace("**V**", minText) + ".");
                            information.Results.Add(_p.Replace("**D**", "no more than").Replace("**V**", maxText) + ".");
                            break;
                    }
                    // A negative bound on either side triggers the warning, whatever the case
                    // above.
                    if (_warnOnNegative && ((min.HasValue && min.Value < 0) || (max.HasValue && max.Value < 0)))
                    {
                        information.Warnings.Add("Negative numbers do not apply to this filter.");
                    }
                }
                else
                {
                    switch (type)
                    {
                        case Type.None:
                            information.EmptyTextBoxes = true;
                            information.Results.Add("All stocks.");
                            break;
                        // Chooses the template by sign; for example min and max of -3 use _m with
                        // "exactly" and "3".
                        case Type.Equal:
                            if (min.Value == 0)
                                information.Results.Add(_z + ".");
                            else if (min.Value > 0)
                                information.Results.Add(_p.Replace("**D**", "exactly").Replace("**V**", minText) + ".");
                            else
                                information.Results.Add(_m.Replace("**D**", "exactly").Replace("**V**", Negate(minText)) + ".");
                            break;
                        case Type.Inside:
                            // Both bounds positive use _pp directly.
                            if (min.Value > 0)
                            {
                                information.Results.Add(_pp.Replace("**V1**", minText).Replace("**V2**", maxText) + ".");
                            }
                            else if (max.Value < 0)
                            {
                                // Both bounds negative: V1 gets the magnitude of max and V2 that
                                // of min, so min -10 and max -2 read as 2 then 10.
                                information.Results.Add(_mm.Replace("**V1**", Negate(maxText)).Replace("**V2**", Negate(minText)) + ".");
                            }
                            else
                            {
                                // The range includes zero.
                                if (max.Value > 0)
                                    information.Results.Add(_p.Replace("**D**", "no more than").Replace("**V**", maxText) + ".");
                                // Example: min -5 and max 3 give "no more than 3" from _p, "no
                                // more than 5" from _m, then the zero sentence. A zero bound skips
                                // its own side.
                                if (min.Value < 0)
                                    information.Results.Add(_m.Replace("**D**", "no more than").Replace("**V**", Negate(minText)) + ".");
                                information.Results.Add(_z + ".");
                            }
                            break;
                        // Handles MinOnly, MaxOnly and Outside; Outside runs both halves below.
                        default:
                            if (type != Type.MaxOnly)
                            {
                                if (min.Value > 0)
                                    information.Results.Add(_p.Replace("**D**", "at least").Replace("**V**", minText) + ".");
                                // A minimum of zero or less admits every positive value and zero,
                                // so those are stated through _gt and _z; for min -4 the _m
                                // sentence adds "no more than 4".
                                if (min.Value <= 0)
                                {
                                    information.Results.Add(_gt + ".");
                                    information.Results.Add(_z + ".");
                                }
                                if (min.Value < 0)
                                    information.Results.Add(_m.Replace("**D**", "no more than").Replace("**V**", Negate(minText)) + ".");
                            }
                            if (type != Type.MinOnly)
                            {
                                // Mirror of the minimum half: max -1 gives _m with "at least 1",
                                // while max 0 or more admits all negatives and zero.
                                if (max.Value < 0)
                                    information.Results.Add(_m.Replace("**D**", "at least").Replace("**V**", Negate(maxText)) + ".");
                                if (max.Value >= 0)
                                {
                                    information.Results.Add(_lt + ".");
                                    information.Results.Add(_z + ".");
                                }
                                if (max.Value > 0)
                                    information.Results.Add(_p.Replace("**D**", "no more than").Replace("**V**", maxText) + ".");
                            }
                            break;
                    }
                }
                // Checked in both modes, after the sentences are built.
                if (_noDecimal)
                {
                    if (HasFraction(min) || HasFraction(max))
                    {
                        information.Warnings.Add("Fractions do not apply to this filter.");
                    }
                }
                return information;
            }

            /// <summary>
            /// Decide when we want a decimal point, and emit a reasonable string.
            /// </summary>
            /// <param name="number"></param>
            /// <returns></returns>
            private string formatNumbers(double number)
            {
                // Values below 1 in magnitude keep a leading zero and up to four decimals: 0.12345
                // becomes "0.1235". Larger values get group separators and up to two decimals:
                // 1234.567 becomes "1,234.57" and 5 becomes "5". Both use the current culture.
                if (Math.Abs(number) < 1)
                    return number.ToString("0.####");
                return number.ToString("#,##.##"); // # means optional, 0 means must have.
            }

        }

        /// <summary>
        /// Output of GetText: sentences to show, warnings to show after them, and whether no bound
        /// was set.
        /// </summary>
        private class InWords
        {
            public System.Collections.Generic.List<String> Results { get; set; }
            public System.Collections.Generic.List<String> Warnings { get; set; }
            public InWords()
            {
                Results = new List<string>();
                Warnings = new List<string>();
            }
            /// <summary>
            /// Set by GetText only when both bounds are missing; it drops the introduction in front
            /// of the sentence.
            /// </summary>
            public bool EmptyTextBoxes;
            /// <summary>
            /// Returns a header paragraph holding the description, followed by one list whose items
            /// are the sentences and then the warnings, with text at 1.5 times the configured font
            /// size.
            /// </summary>
            public System.Collections.Generic.List<Block> GetBlocks(string filterDescription)
            {
                System.Collections.Generic.List<Block> blocks = new System.Collections.Generic.List<Block>();
                Run run = new Run(filterDescription);
                var header = new Paragraph(run);
                header.FontFamily = new System.Windows.Media.FontFamily(GuiEnvironment.FontSettings.FontFamily.Name);
                header.FontSize = GuiEnvironment.FontSettings.Size * 1.5;
                blocks.Add(header);
                List list = new List();
                blocks.Add(list);
                // Despite its name, notFirst starts true and is cleared after the first sentence,
                // so the first item gets "Show me..." and each later item gets "Also show me...".
                bool notFirst = true;
                foreach (String text in Results)
                {
                    var p = new Paragraph();
                    p.FontFamily = new System.Windows.Media.FontFamily(GuiEnvironment.FontSettings.FontFamily.Name);
                    p.FontSize = GuiEnvironment.FontSettings.Size * 1.5;
                    String prefix = "";
                    if (notFirst)
                    {
                        if (!EmptyTextBoxes) // If they have not set any filters, there is no need to introduce the paragraph.
                        {
                            prefix = "Show me stocks where:  ";
                        }
                        notFirst = false;
                    }
                    else
                    {
                        prefix = "Also show me stocks where:  ";
                    }
                    p.Inlines.Add(new Italic(new Run(prefix)));
                    p.Inlines.Add(new Run(text));
                    list.ListItems.Add(new ListItem(p));
                }
                // A single warning is one item with an inline label; several are nested under one
                // "Warning:" item as a sub-list.
                if (Warnings.Count == 1)
                {
                    var p = new Paragraph(new Run("Warning:  " + Warnings[0]));
                    p.FontFamily = new System.Windows.Media.FontFamily(GuiEnvironment.FontSettings.FontFamily.Name);
                    p.FontSize = GuiEnvironment.FontSettings.Size * 1.5;
                    p.Foreground = WARNING_BRUSH;
                    list.ListItems.Add(new ListItem(p));
                }
                else if (Warnings.Count > 1)
                {
                    ListItem listItem = new ListItem();
                    listItem.Blocks.Add(new Paragraph(new Run("Warning:")));
                    List subList = new List();
                    listItem.Blocks.Add(subList);
                    foreach (String text in Warnings)
                    {
                        var p = new Paragraph(new Run(text));
                        p.FontFamily = new System.Windows.Media.FontFamily(GuiEnvironment.FontSettings.FontFamily.Name);
                        p.FontSize = GuiEnvironment.FontSettings.Size * 1.5;
                        p.Foreground = WARNING_BRUSH;
                        subList.ListItems.Add(new ListItem(p));
                    }
                    list.ListItems.Add(listItem);
                }
                return blocks;
            }
            /// <summary>
            /// One brush shared by every warning paragraph.
            /// </summary>
            private static readonly Brush WARNING_BRUSH = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xff, 0x00, 0x00));
        }
        void MaxTextBox_TextChanged(object sender, EventArgs e)
        {
            UpdateSoon();
        }
        void MinTextBox_TextChanged(object sender, EventArgs e)
        {
            UpdateSoon();
        }

        /// <summary>
        /// Redraws synchronously, so each keystroke in either box re-renders the text.
        /// </summary>
        void UpdateSoon()
        {
            UpdateWords();
        }

        string IChild.Name
        {
            get
            {
                return "In Words";
            }
        }
        Control IChild.Body
        {
            get
            {
                return this;
            }

        }
        /// <summary>
        /// The In Words tab has no example to show.
        /// </summary>
        bool IChild.CanShowExample
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// Nothing to do on show, because the text is already kept current by the text-change
        /// handlers.
        /// </summary>
        void IChild.OnShow()
        {
        }

        private readonly IContainer _container;
        private readonly InWordsRules _inWordsRules;

        /// <summary>
        /// True only if InitInWordsRulesCache loaded a rule with exactly this code.
        /// </summary>
        public static bool WordsAvailable(string code)
        {
            return _inWordsRulesCache.ContainsKey(code);
        }

        /// <summary>
        /// Reads the container's current bounds each time, so it picks up values the text boxes
        /// have just changed.
        /// </summary>
        private void UpdateWords()
        {
            Fill(_inWordsRules.GetText(
                _container.MinValue,
                _container.MaxValue).GetBlocks(_container.Description), inWordsResultRichTextBox);
        }

        /// <summary>
        /// Reads each child element of RULES in the shared configuration XML. A rule with no code
        /// attribute is stored under the empty key. The cache is not cleared first, so a second
        /// call adds and replaces entries but keeps the others.
        /// </summary>
        public static void InitInWordsRulesCache()
        {
            var rules = XmlHelper.Node(ConfigDemoUserControl.ConfigDemoXml, "RULES");
            foreach (XmlElement rule in XmlHelper.Enum(rules))
            {
                var parsed = new InWordsRules(rule);
                _inWordsRulesCache[parsed.Code] = parsed;
            }
        }

        /// <summary>
        /// Parses with the invariant culture, allowing a sign, thousands separators, an exponent
        /// and surrounding spaces, so " 1,500 " gives 1500 and asText becomes "1500". Null or
        /// unparsable text gives null for both, which GetText treats as an unset bound.
        /// </summary>
        private static void SummaryTabParse(ref string asText, out double? asDouble)
        {
            double d;
            if (double.TryParse(
                    asText,
                    NumberStyles.AllowDecimalPoint |
                    NumberStyles.AllowLeadingSign |
                    NumberStyles.AllowLeadingWhite |
                    NumberStyles.AllowThousands |
                    NumberStyles.AllowTrailingWhite |
                    NumberStyles.AllowExponent,
                    CultureInfo.InvariantCulture,
                    out d))
            {
                asText = d.ToString();
                asDouble = d;
            }
            else
            {
                asText = null;
                asDouble = null;
            }
        }

        /// <summary>
        /// Describes every filter the strategy sets. With a destination it writes one rich-text
        /// list there and returns an empty dictionary; without one it returns each filter's
        /// sentences.
        /// </summary>
        public static Dictionary<CyleNia.ZenbeLio.Configuration.Filter, List<String>> DescribeInWords(CyleNia.ZenbeLio.Configuration.ConfigurationWindowManager manager, CyleNia.ZenbeLio.Configuration.PrepairedStrategy strategy,
            System.Windows.Forms.RichTextBox destination)
        {
            var results = new Dictionary<CyleNia.ZenbeLio.Configuration.Filter, List<String>>();
            List<CyleNia.ZenbeLio.Configuration.Filter> filterToUse = new List<CyleNia.ZenbeLio.Configuration.Filter>();
            List<CyleNia.ZenbeLio.Configuration.Filter> filterMightWork = new List<CyleNia.ZenbeLio.Configuration.Filter>();
            // With no filter order there is nothing to describe, and the destination is left
            // unchanged.
            if (manager.FiltersInOrder == null)
                return results;
            foreach (CyleNia.ZenbeLio.Configuration.Filter filter in manager.FiltersInOrder)
            {
                // Only filters with a min or max entry in the strategy are described.
                if (strategy.MinFilters.ContainsKey(filter) || strategy.MaxFilters.ContainsKey(filter))
                {
                    if (WordsAvailable(filter.InternalCode))
                        filterToUse.Add(filter);
                    else
                        filterMightWork.Add(filter);
                }
            }
            // Filters with their own rules come first, then those that will use DEFAULT; each
            // group keeps the manager's order.
            filterToUse.AddRange(filterMightWork);
            List list = new List();
            foreach (CyleNia.ZenbeLio.Configuration.Filter filter in filterToUse)
            {
                ListItem listitem = new ListItem();
                InWordsRules rules;
                _inWordsRulesCache.TryGetValue(filter.InternalCode, out rules);
                // A filter with no cached rules still gets generic wording from DEFAULT.
                if (rules == null)
                    rules = InWordsRules.DEFAULT;
                string minText, maxText;
                // A side the strategy does not set leaves its text null, and SummaryTabParse turns
                // that into a missing bound.
                strategy.MinFilters.TryGetValue(filter, out minText);
                strategy.MaxFilters.TryGetValue(filter, out maxText);
                double? minValue, maxValue;
                SummaryTabParse(ref minText, out minValue);
                SummaryTabParse(ref maxText, out maxValue);
                // The header adds the filter's units in parentheses after its description.
                listitem.Blocks.AddRange(rules.GetText(
                    minValue,
                    maxValue).GetBlocks(
                        filter.Description + " (" + filter.Units + ")"));
                list.ListItems.Add(listitem);

                if(destination == null)
                {
                    // GetText is run again for the sentences alone, since the result above was
                    // used only to build blocks.
                    results.Add(filter, rules.GetText( minValue, maxValue).Results);
                }
            }

            if(destination == null) { return results; }
            // We have generated this large object, which represents the description
            // of what all of these filters do.  Now we need to convert it into text
            // we can display to the user.
            var doc = new FlowDocument();
            // All filters share one list, so each filter's header and its sentence list sit inside
            // its own list item.
            doc.Blocks.Add(list);
            TextRange tr = new TextRange(doc.ContentStart, doc.ContentEnd);
            MemoryStream ms = new MemoryStream();
            tr.Save(ms, System.Windows.Forms.DataFormats.Rtf);
            // The stream has to be rewound after saving, or LoadFile would start reading at its
            // end.
            ms.Position = 0;
            destination.LoadFile(ms, System.Windows.Forms.RichTextBoxStreamType.RichText);
            return results;
        }

        /// <summary>
        /// Replaces the whole content of the destination with the given blocks, converted to RTF
        /// the same way DescribeInWords does.
        /// </summary>
        private static void Fill(List<Block> blocks, System.Windows.Forms.RichTextBox destination)
        {
            var doc = new FlowDocument();
            doc.Blocks.AddRange(blocks);
            TextRange tr = new TextRange(doc.ContentStart, doc.ContentEnd);
            MemoryStream ms = new MemoryStream();
            tr.Save(ms, System.Windows.Forms.DataFormats.Rtf);
            ms.Position = 0;
            destination.LoadFile(ms, System.Windows.Forms.RichTextBoxStreamType.RichText);
        }
    }
}
