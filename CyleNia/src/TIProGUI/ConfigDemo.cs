/*
 * Lets the user type a minimum and a maximum bound for one filter and shows English sentences and
 * warnings for the values those bounds select. Sentence templates for each filter code are read
 * once from the XML configuration into a static dictionary. InWordsRules sorts a pair of bounds
 * into a case and fills its templates. InWords turns the sentences and warnings into WPF flow
 * blocks, and these are saved as RTF and loaded into a WinForms RichTextBox. The static
 * DescribeInWords does the same for every filter a strategy sets, building one nested list. Text
 * changes recolour the box and, when rules exist, rebuild the sentences.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Media;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.XML;

namespace CyleNia.TIProGUI {
    /// <summary>
    /// The OK and Cancel buttons set DialogResult, and Escape maps to Cancel, so a caller shows the
    /// dialog modally and then reads the bounds through MinText and MaxText.
    /// </summary>
    public class ConfigDemo : Form {
        private IContainer components;
        private Button okButton;
        private Button cancelButton;
        private TabControl viewsTabControl;
        private TabPage inWordsTabPage;
        private Label label1;
        private TextBox minTextBox;
        private PictureBox minPictureBox;
        private Label label2;
        private TextBox maxTextBox;
        private PictureBox maxPictureBox;
        private RichTextBox inWordsResultRichTextBox;
        /// <summary>
        /// The filter code is the key into the rules cache and also the suffix of the image keys
        /// "Min" + code and "Max" + code.
        /// </summary>
        private readonly string _code;
        private readonly string _description;
        /// <summary>
        /// This stays null when the code has no rules. In that case the In Words tab is removed and
        /// UpdateWords is never attached, so the null never reaches GetText.
        /// </summary>
        private readonly InWordsRules _inWordsRules;
        private readonly ImageCacheManager _imageCacheManager;
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Designer layout. It wires only the colour handlers; the sentence handlers are added
        /// later by the constructor.
        /// </summary>
        private void InitializeComponent() {
            this.okButton = new Button();
            this.cancelButton = new Button();
            this.viewsTabControl = new TabControl();
            this.inWordsTabPage = new TabPage();
            this.label1 = new Label();
            this.minTextBox = new TextBox();
            this.minPictureBox = new PictureBox();
            this.label2 = new Label();
            this.maxTextBox = new TextBox();
            this.maxPictureBox = new PictureBox();
            this.inWordsResultRichTextBox = new RichTextBox();
            this.viewsTabControl.SuspendLayout();
            this.inWordsTabPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.minPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // okButton
            // 
            this.okButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(12, 266);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((AnchorStyles)((AnchorStyles.Bottom | AnchorStyles.Left)));
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(93, 266);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // viewsTabControl
            // 
            this.viewsTabControl.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.viewsTabControl.Controls.Add(this.inWordsTabPage);
            this.viewsTabControl.Location = new Point(12, 38);
            this.viewsTabControl.Name = "viewsTabControl";
            this.viewsTabControl.SelectedIndex = 0;
            this.viewsTabControl.Size = new Size(548, 222);
            this.viewsTabControl.TabIndex = 2;
            // 
            // inWordsTabPage
            // 
            this.inWordsTabPage.Controls.Add(this.inWordsResultRichTextBox);
            this.inWordsTabPage.Location = new Point(4, 22);
            this.inWordsTabPage.Name = "inWordsTabPage";
            this.inWordsTabPage.Padding = new Padding(3);
            this.inWordsTabPage.Size = new Size(540, 196);
            this.inWordsTabPage.TabIndex = 0;
            this.inWordsTabPage.Text = "In Words";
            this.inWordsTabPage.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(14, 15);
            this.label1.Name = "label1";
            this.label1.Size = new Size(24, 13);
            this.label1.TabIndex = 5;
            this.label1.Text = "Min";
            // 
            // minTextBox
            // 
            this.minTextBox.Location = new Point(90, 12);
            this.minTextBox.Name = "minTextBox";
            this.minTextBox.Size = new Size(100, 20);
            this.minTextBox.TabIndex = 4;
            this.minTextBox.TextChanged += new EventHandler(this.minTextBox_TextChanged);
            // 
            // minPictureBox
            // 
            this.minPictureBox.Location = new Point(44, 12);
            this.minPictureBox.Name = "minPictureBox";
            this.minPictureBox.Size = new Size(40, 20);
            this.minPictureBox.TabIndex = 3;
            this.minPictureBox.TabStop = false;
            // 
            // label2
            // 
            this.label2.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.label2.AutoSize = true;
            this.label2.Location = new Point(381, 15);
            this.label2.Name = "label2";
            this.label2.Size = new Size(27, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = "Max";
            // 
            // maxTextBox
            // 
            this.maxTextBox.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.maxTextBox.Location = new Point(460, 12);
            this.maxTextBox.Name = "maxTextBox";
            this.maxTextBox.Size = new Size(100, 20);
            this.maxTextBox.TabIndex = 7;
            this.maxTextBox.TextChanged += new EventHandler(this.maxTextBox_TextChanged);
            // 
            // maxPictureBox
            // 
            this.maxPictureBox.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.maxPictureBox.Location = new Point(414, 12);
            this.maxPictureBox.Name = "maxPictureBox";
            this.maxPictureBox.Size = new Size(40, 20);
            this.maxPictureBox.TabIndex = 6;
            this.maxPictureBox.TabStop = false;
            // 
            // inWordsResultRichTextBox
            // 
            this.inWordsResultRichTextBox.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom)
                        | AnchorStyles.Left)
                        | AnchorStyles.Right)));
            this.inWordsResultRichTextBox.Location = new Point(6, 6);
            this.inWordsResultRichTextBox.Name = "inWordsResultRichTextBox";
            this.inWordsResultRichTextBox.Size = new Size(528, 184);
            this.inWordsResultRichTextBox.TabIndex = 0;
            this.inWordsResultRichTextBox.Text = "";
            // 
            // ConfigDemo
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(572, 301);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.maxTextBox);
            this.Controls.Add(this.maxPictureBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.minTextBox);
            this.Controls.Add(this.minPictureBox);
            this.Controls.Add(this.viewsTabControl);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Name = "ConfigDemo";
            this.Text = "ConfigDemo";
            this.viewsTabControl.ResumeLayout(false);
            this.inWordsTabPage.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.minPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        /// <summary>
        /// InitializeComponent must run first so the controls exist. The first TryGetValue on
        /// InWordsRulesCache also loads the whole cache from the XML configuration.
        /// </summary>
        public ConfigDemo(string code, string description, ImageCacheManager imageCacheManager) {
            InitializeComponent();
            Icon = GuiEnvironment.DefaultIcon.Icon;
            _imageCacheManager = imageCacheManager;
            Text = description;
            _description = description;
            _code = code;
            // TryGetValue leaves _inWordsRules null when the code has no entry, and that null
            // picks the branch below.
            InWordsRulesCache.TryGetValue(code, out _inWordsRules);
            if (null == _inWordsRules) {
                viewsTabControl.TabPages.Remove(inWordsTabPage);
            } else {
                // These handlers are attached after the designer's colour handlers, so each
                // keystroke recolours the box before the sentences are rebuilt. The call below
                // renders the sentences once for the initial empty bounds.
                minTextBox.TextChanged += new EventHandler(UpdateWords);
                maxTextBox.TextChanged += new EventHandler(UpdateWords);
                UpdateWords(null, null);
            }
            // With AutoScaleMode.Font, assigning the form's font lets WinForms rescale the
            // designer layout to it.
            Font = GuiEnvironment.FontSettings;
            UpdateImages();
        }
        private void UpdateImages() {
            // Each image is fetched only while its box is still empty.
            if (null == minPictureBox.Image) {
                // The result is cast to Image. For a code "X" the key is "MinX".
                minPictureBox.Image = (Image)_imageCacheManager.GetFilter("Min" + _code, false);
            }
            if (null == maxPictureBox.Image) {
                maxPictureBox.Image = (Image)_imageCacheManager.GetFilter("Max" + _code, false);
            }
        }
        /// <summary>
        /// The getter trims, but the setter stores the value unchanged.
        /// </summary>
        public string MinText {
            get {
                return minTextBox.Text.Trim();
            }
            set {
                minTextBox.Text = value;
            }
        }
        /// <summary>
        /// Like MinText, the value is read trimmed, and that trimmed text is what GetText puts into
        /// the sentences.
        /// </summary>
        public string MaxText {
            get {
                return maxTextBox.Text.Trim();
            }
            set {
                maxTextBox.Text = value;
            }
        }
        /// <summary>
        /// Holds the sentence templates for one filter. Placeholders **D** (a direction phrase such
        /// as "at least"), **V**, **V1** and **V2** are replaced by plain string substitution. _x
        /// names the quantity in the "don't care" sentence, and _z, _gt and _lt are whole sentences
        /// with no placeholder.
        /// </summary>
        private class InWordsRules {
            /// <summary>
            /// Rules for a filter with no configured description. Values are treated as unsigned,
            /// with generic sentences.
            /// </summary>
            private InWordsRules() {
                _onlyPlus = true;
                _warnOnNegative = false;
                _noDecimal = false;
                _x = "the value";
                _p = "The value is **D** **V**";
                _pp = "The value is between **V1** and **V2**";
            }
            /// <summary>
            /// A shared fallback used by DescribeInWords for filters that have no cache entry. It
            /// is never stored in the cache.
            /// </summary>
            public static readonly InWordsRules DEFAULT = new InWordsRules();
            public InWordsRules(XmlNode description) {
                // Code becomes the cache key. Each property read returns the supplied default when
                // the node lacks it.
                Code = XmlHelper.Property(description, "code", "");
                // A filter is unsigned only when its type is exactly "only +"; any other type is
                // worded with signs.
                _onlyPlus = ("only +" == XmlHelper.Property(description, "type", ""));
                _warnOnNegative = _onlyPlus;
                // no_decimal defaults to false, so fraction warnings appear only where the
                // configuration asks for them.
                _noDecimal = XmlHelper.Property(description, "no_decimal", false);
                _x = XmlHelper.Property(description, "x", "");
                _p = XmlHelper.Property(description, "p", "");
                _pp = XmlHelper.Property(description, "pp", "");
                // The zero, negative and sign templates are read only for signed filters. They
                // stay null otherwise and are used only in the signed branch of GetText.
                if (!_onlyPlus) {
                    _z = XmlHelper.Property(description, "z", "");
                    _m = XmlHelper.Property(description, "m", "");
                    _mm = XmlHelper.Property(description, "mm", "");
                    _gt = XmlHelper.Property(description, "gt", "");
                    _lt = XmlHelper.Property(description, "lt", "");
                }
            }
            public string Code { get; private set; }
            /// <summary>
            /// _onlyPlus picks the unsigned or the signed sentence branch in GetText.
            /// </summary>
            private bool _onlyPlus;
            /// <summary>
            /// For parsed rules this equals _onlyPlus. It is false only for DEFAULT, which is
            /// unsigned but gives no warning.
            /// </summary>
            private bool _warnOnNegative;
            private bool _noDecimal;
            private string _x;
            private string _p;
            private string _pp;
            private string _z;
            private string _m;
            private string _mm;
            private string _gt;
            private string _lt;
            /// <summary>
            /// Flips the sign on the text itself so negative bounds are worded by magnitude. For
            /// example, "-2.5" becomes "2.5" and "7" becomes "-7".
            /// </summary>
            private static string Negate(string input) {
                // An empty input gives "-". Callers pass only text whose parsed value is negative
                // or otherwise non-empty.
                if (input.Length > 0 && input[0] == '-') return input.Substring(1);
                return "-" + input;
            }
            /// <summary>
            /// Null counts as no fraction. For example, 2.5 returns true and -3 returns false.
            /// </summary>
            private static bool HasFraction(double? d) {
                if (!d.HasValue) return false;
                // For -2.5, Floor gives -3, which differs from -2.5, so the result is true.
                return Math.Floor(d.Value) != d.Value;
            }
            /// <summary>
            /// Sentences reuse the text as typed, not the parsed number, so the user's own
            /// formatting appears in the output. Each added result is a separate set of stocks that
            /// is also shown.
            /// </summary>
            public InWords GetText(string minText, string maxText) {
                // Text that does not parse counts as an absent bound, so "abc" is treated the same
                // as an empty box.
                double? min = TryParse(minText);
                double? max = TryParse(maxText);
                Type type;
                if (!min.HasValue && !max.HasValue) {
                    type = Type.None;
                } else if (min.HasValue && !max.HasValue) {
                    type = Type.MinOnly;
                } else if (max.HasValue && !min.HasValue) {
                    type = Type.MaxOnly;
                } else if (min == max) {
                    type = Type.Equal;
                } else if (min.Value<max.Value) {
                    type = Type.Inside;
                } else {
                    // Min above max describes the two tails outside the range. For example, min 10
                    // and max 5 means at least 10, or no more than 5.
                    type = Type.Outside;
                }
                var inWords = new InWords();
                if (_onlyPlus) {
                    switch (type) {
                        case Type.None:
                            inWords.Results.Add("We don't care about " + _x + ".");
                            break;
                        case Type.MinOnly:
                            inWords.Results.Add(_p.Replace("**D**", "at least").Replace("**V**", minText) + ".");
                            break;
                        case Type.MaxOnly:
                            inWords.Results.Add(_p.Replace("**D**", "no more than").Replace("**V**", maxText) + ".");
                            break;
                        case Type.Equal:
                            // The unsigned Equal sentence uses maxText. With min "5" and max "5.0"
                            // it reads "exactly 5.0".
                            inWords.Results.Add(_p.Replace("**D**", "exactly").Replace("**V**", maxText) + ".");
                            break;
                        case Type.Inside:
                            inWords.Results.Add(_pp.Replace("**V1**", minText).Replace("**V2**", maxText) + ".");
                            break;
                        case Type.Outside:
                            // Outside yields two results. Each one becomes its own "Show me" or
                            // "Also show me" item.
                            inWords.Results.Add(_p.Replace("**D**", "at least").Replace("**V**", minText) + ".");
                            inWords.Results.Add(_p.Replace("**D**", "no more than").Replace("**V**", maxText) + ".");
                            break;
                    }
                    // The negative warning applies only to "only +" filters. The fraction warning
                    // below applies to any filter with no_decimal.
                    if (_warnOnNegative && ((min.HasValue && 0 > min.Value) || (max.HasValue && 0 > max.Value))) {
                        inWords.Warnings.Add("Negative numbers are meaningless for this filter.");
                    }
                } else {
                    switch (type) {
                        case Type.None:
                            inWords.Results.Add("We don't care about " + _x + ".");
                            break;
                        case Type.Equal:
                            // min has a value here, so the lifted comparisons against 0 act on the
                            // parsed number.
                            if (0 == min) {
                                inWords.Results.Add(_z + ".");
                            } else if (0 < min) {
                                inWords.Results.Add(_p.Replace("**D**", "exactly").Replace("**V**", minText) + ".");
                            } else {
                                inWords.Results.Add(_m.Replace("**D**", "exactly").Replace("**V**", Negate(minText)) + ".");
                            }
                            break;
                        // Min below max. If both are positive, the plain template is used. If both
                        // are negative, the negative template lists the smaller magnitude first:
                        // min -10, max -2 gives "between 2 and 10".
                        case Type.Inside:
                            // Example: min -3 and max 5 reach the last branch. That adds "no more
                            // than 5" from _p, "no more than 3" from _m, then the zero sentence
                            // _z.
                            if (0 < min) {
                                inWords.Results.Add(_pp.Replace("**V1**", minText).Replace("**V2**", maxText) + ".");
                            } else if (0 > max) {
                                inWords.Results.Add(_mm.Replace("**V1**", Negate(maxText)).Replace("**V2**", Negate(minText)) + ".");
                            } else {
                                if (0 < max) inWords.Results.Add(_p.Replace("**D**", "no more than").Replace("**V**", maxText) + ".");
                                if (0 > min) inWords.Results.Add(_m.Replace("**D**", "no more than").Replace("**V**", Negate(minText)) + ".");
                                inWords.Results.Add(_z + ".");
                            }
                            break;
                        // Covers MinOnly, MaxOnly and Outside. Lifted comparisons against a
                        // missing bound are false, so only the present side adds sentences.
                        default:
                            // Example: MinOnly with min 3 adds only "at least 3". With min -4 it
                            // adds _gt, _z and "no more than 4" from _m. Outside with min 10 and
                            // max -5 adds "at least 10", then "at least 5" from _m.
                            if (Type.MaxOnly != type) {
                                if (0 < min) inWords.Results.Add(_p.Replace("**D**", "at least").Replace("**V**", minText) + ".");
                                // A min at or below zero admits every positive value and zero.
                                if ((0 == min) || (0 > min)) {
                                    inWords.Results.Add(_gt + ".");
                                    inWords.Results.Add(_z + ".");
                                }
                                if (0 > min) inWords.Results.Add(_m.Replace("**D**", "no more than").Replace("**V**", Negate(minText)) + ".");
                            }
                            if (Type.MinOnly != type) {
                                if (0 > max) inWords.Results.Add(_m.Replace("**D**", "at least").Replace("**V**", Negate(maxText)) + ".");
                                // In Outside, min > max means min <= 0 and max >= 0 cannot both
                                // hold, so zero is never described twice.
                                if ((0 == max) || (0 < max)) {
                                    inWords.Results.Add(_lt + ".");
                                    inWords.Results.Add(_z + ".");
                                }
                                if (0 < max) inWords.Results.Add(_p.Replace("**D**", "no more than").Replace("**V**", maxText) + ".");
                            }
                            break;
                    }
                }
                // This reads the parsed values, so it applies in both branches. A bound with no
                // value counts as having no fraction.
                if (_noDecimal && (HasFraction(min) || HasFraction(max))) {
                    inWords.Warnings.Add("Fractions are meaningless for this filter.");
                }
                return inWords;
            }
            /// <summary>
            /// Inside InWordsRules the name Type refers to this enum, not to System.Type.
            /// </summary>
            private enum Type {
                None,
                MinOnly,
                MaxOnly,
                Equal,
                Inside,
                Outside
            }
        }
        /// <summary>
        /// Shared by every dialog and by the static methods. It stays null until the first read.
        /// </summary>
        private static Dictionary<string, InWordsRules> _inWordsRulesCache;
        /// <summary>
        /// Every read goes through InitInWordsRulesCache, so the first access loads the rules from
        /// the XML configuration.
        /// </summary>
        private static Dictionary<string, InWordsRules> InWordsRulesCache {
            get {
                InitInWordsRulesCache();
                return _inWordsRulesCache;
            }
        }
        /// <summary>
        /// Built once from the CONFIG_DEMO/RULES nodes. A later node with the same code replaces an
        /// earlier one.
        /// </summary>
        private static void InitInWordsRulesCache() {
            if (_inWordsRulesCache == null) {
                _inWordsRulesCache = new Dictionary<string, InWordsRules>();
                InWordsRules irs;
                foreach (XmlNode n in GuiEnvironment.XmlConfig.Node("CONFIG_DEMO").Node("RULES").Enum()) {
                    irs = new InWordsRules(n);
                    // Each node's Code property, not its position, decides the key.
                    _inWordsRulesCache[irs.Code] = irs;
                }
            }
        }
        /// <summary>
        /// Results are alternative sentences and Warnings are separate notes. GetBlocks renders
        /// both under one header.
        /// </summary>
        private class InWords {
            public List<string> Results { get; set; }
            public List<string> Warnings { get; set; }
            public InWords() {
                Results = new List<string>();
                Warnings = new List<string>();
            }
            /// <summary>
            /// The header is the filter description. The first result reads "Show me", and each
            /// later one reads "Also show me", because the results are alternatives.
            /// </summary>
            public List<Block> GetBlocks(string filterDescription) {
                var result = new List<Block>();
                // The header and each sentence paragraph use the configured font family at 1.5
                // times the configured size.
                var header = new Paragraph(new Run(filterDescription));
                header.FontFamily = new System.Windows.Media.FontFamily(GuiEnvironment.FontSettings.FontFamily.Name);
                header.FontSize = 1.5*GuiEnvironment.FontSettings.Size;
                result.Add(header);
                // Every sentence item and the warning item go into this one list, which follows
                // the header.
                var items = new System.Windows.Documents.List();
                result.Add(items);
                bool first = true;
                foreach (var s in Results) {
                    var paragraph = new Paragraph();
                    paragraph.FontFamily = new System.Windows.Media.FontFamily(GuiEnvironment.FontSettings.FontFamily.Name);
                    paragraph.FontSize = 1.5 * GuiEnvironment.FontSettings.Size;
                    string prefix;
                    if (first) {
                        prefix = "Show me stocks where:  ";
                        first = false;
                    } else {
                        prefix = "Also show me stocks where:  ";
                    }
                    paragraph.Inlines.Add(new Italic(new Run(prefix)));
                    paragraph.Inlines.Add(new Run(s));
                    items.ListItems.Add(new ListItem(paragraph));
                }
                // A single warning sits inline as one red item. Several are nested under one
                // "Warning:" item.
                if (Warnings.Count == 1) {
                    var paragraph = new Paragraph(new Run("Warning:  " + Warnings[0]));
                    paragraph.FontFamily = new System.Windows.Media.FontFamily(GuiEnvironment.FontSettings.FontFamily.Name);
                    paragraph.FontSize = 1.5 * GuiEnvironment.FontSettings.Size;
                    paragraph.Foreground = WARNING_BRUSH;
                    items.ListItems.Add(new ListItem(paragraph));
                } else if (Warnings.Count > 1) {
                    // With several warnings, the "Warning:" label keeps the default font and
                    // colour. Only the nested items are enlarged and red.
                    var wrap = new ListItem();
                    wrap.Blocks.Add(new Paragraph(new Run("Warning:")));
                    var warningItems = new System.Windows.Documents.List();
                    wrap.Blocks.Add(warningItems);
                    foreach (var s in Warnings) {
                        var paragraph = new Paragraph(new Run(s));
                        paragraph.FontFamily = new System.Windows.Media.FontFamily(GuiEnvironment.FontSettings.FontFamily.Name);
                        paragraph.FontSize = 1.5 * GuiEnvironment.FontSettings.Size;
                        paragraph.Foreground = WARNING_BRUSH;
                        warningItems.ListItems.Add(new ListItem(paragraph));
                    }
                    items.ListItems.Add(wrap);
                }
                return result;
            }
            /// <summary>
            /// One static brush serves every warning paragraph.
            /// </summary>
            private static readonly System.Windows.Media.Brush WARNING_BRUSH = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 0));
        }
        /// <summary>
        /// Bridges WPF and Windows Forms: the FlowDocument is saved as RTF and loaded into the
        /// WinForms RichTextBox.
        /// </summary>
        private static void Fill(List<Block> blocks, RichTextBox destination) {
            // GetBlocks builds new blocks on each call. That matters here because a WPF block can
            // belong to only one document.
            var doc = new FlowDocument();
            doc.Blocks.AddRange(blocks);
            var textRange = new TextRange(doc.ContentStart, doc.ContentEnd);
            var memoryStream = new MemoryStream();
            textRange.Save(memoryStream, DataFormats.Rtf);
            // Save leaves the stream at its end and LoadFile reads from the current position, so
            // without the rewind nothing would load.
            memoryStream.Position = 0;
            destination.LoadFile(memoryStream, RichTextBoxStreamType.RichText);
        }
        /// <summary>
        /// Public entry point. It returns true only when the code has a rules entry, so a caller
        /// can tell whether the In Words tab will appear.
        /// </summary>
        public static bool Available(string code) {
            return WordsAvailable(code);
        }
        private static bool WordsAvailable(string code) {
            return InWordsRulesCache.ContainsKey(code);
        }
        /// <summary>
        /// Writes one list item per filter set in the strategy. Filters with in-words rules come
        /// first and the rest after, each group keeping the manager's order. A filter with only one
        /// bound gets "" for the other, which parses as no bound.
        /// </summary>
        public static void DescribeInWords(ConfigurationWindowManager manager, PrepairedStrategy strategy, RichTextBox destination) {
            // filters and filters2 form a stable split, and AddRange below joins them with the
            // rule-bearing group first.
            var filters = new List<Filter>();
            var filters2 = new List<Filter>();
            foreach (var filter in manager.FiltersInOrder) {
                // A filter is kept when it has a minimum, a maximum or both in the strategy.
                bool keep = strategy.MinFilters.ContainsKey(filter) || strategy.MaxFilters.ContainsKey(filter);
                if (keep) {
                    if (WordsAvailable(filter.InternalCode)) {
                        filters.Add(filter);
                    } else {
                        filters2.Add(filter);
                    }
                }
            }
            filters.AddRange(filters2);
            // Outer list: each filter's item holds its own header block and inner list of
            // sentences.
            var tik = new System.Windows.Documents.List();
            // Needed because the loop reads _inWordsRulesCache directly, not through the lazy
            // property.
            InitInWordsRulesCache();
            foreach (var filter in filters) {
                var tok = new ListItem();
                InWordsRules irs;
                _inWordsRulesCache.TryGetValue(filter.InternalCode, out irs);
                // A filter without its own rules falls back to DEFAULT's generic sentences, which
                // give no negative-number warning.
                if (null == irs) irs = InWordsRules.DEFAULT;
                string min;
                if (!strategy.MinFilters.TryGetValue(filter, out min)) min = "";
                string max;
                if (!strategy.MaxFilters.TryGetValue(filter, out max)) max = "";
                // The header adds the units in parentheses. For example, description "Price" with
                // units "$" gives "Price ($)".
                tok.Blocks.AddRange(irs.GetText(min, max).GetBlocks(filter.Description + " (" + filter.Units + ")"));
                tik.ListItems.Add(tok);
            }
            // This is the same RTF round trip as Fill, including the rewind before loading.
            var result = new FlowDocument();
            result.Blocks.Add(tik);
            var textRange = new TextRange(result.ContentStart, result.ContentEnd);
            var memoryStream = new MemoryStream();
            textRange.Save(memoryStream, DataFormats.Rtf);
            memoryStream.Position = 0;
            destination.LoadFile(memoryStream, RichTextBoxStreamType.RichText);
        }

        #region EventHandlers
        /// <summary>
        /// Runs on every text change. sender and e are unused, which is why the constructor can
        /// call it with nulls.
        /// </summary>
        private void UpdateWords(object sender, EventArgs e) {
            Fill(_inWordsRules.GetText(MinText, MaxText).GetBlocks(_description), inWordsResultRichTextBox);
        }
        private void minTextBox_TextChanged(object sender, EventArgs e)
        {
            setTextBoxColor(minTextBox);
        }
        private void maxTextBox_TextChanged(object sender, EventArgs e)
        {
            setTextBoxColor(maxTextBox);
        }
        private void setTextBoxColor(TextBox textBox)
        {
            // The text is trimmed, so a box holding only spaces counts as empty and stays valid.
            var asText = textBox.Text.Trim();
            // An empty box is valid because it means no bound. Text that double.TryParse rejects
            // in the current culture is marked pink.
            if ((asText == "") || TryParse(asText) != null) { 
                textBox.BackColor = SystemColors.Window;
            }
            else
            {
                textBox.BackColor = System.Drawing.Color.LightPink;
            }
        }
        private static double? TryParse(string asText)
        {
            double result;
            // double.TryParse uses the current culture. A null result means the text is absent or
            // invalid, and GetText treats both as no bound.
            if (double.TryParse(asText, out result)) return result;
            return null;
        }
        #endregion
    }
}
