using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.XML;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The whole gradient editor in one window. Named defaults and recents are offered
    /// as presets.
    ///
    /// OK returns one GradientInfo. Cancel leaves what the caller passed untouched.
    /// "Classic..." hands the same gradient to the old window, and what it returns
    /// comes back here.
    /// </summary>
    public sealed class GradientEditorWindow : Form
    {
        private readonly GradientEditorView _view;
        private readonly IConnectionMaster _connectionMaster;
        private readonly ColumnInfo _column;
        private readonly bool _wholeWindow;

        /// <summary>
        /// What OK was pressed with. Null until OK is pressed.
        /// </summary>
        public GradientInfo Result { get; private set; }

        /// <summary>On the whole window: which column to color by, or null for none.</summary>
        public string ResultField { get; private set; }

        public GradientEditorWindow(IConnectionMaster connectionMaster, ColumnInfo column, GradientInfo current, IEnumerable<GradientSample> samples, IList<ColumnInfo> all = null)
            : this(connectionMaster, column, current, samples, null, all)
        {
        }

        /// <summary>
        /// Both public entry points pass null fields, so _wholeWindow is false through them and
        /// ResultField stays null unless the classic window sets it.
        /// </summary>
        private GradientEditorWindow(IConnectionMaster connectionMaster, ColumnInfo column, GradientInfo current, IEnumerable<GradientSample> samples, IList<ColumnInfo> fields, IList<ColumnInfo> all)
        {
            _connectionMaster = connectionMaster;
            _column = column;
            _wholeWindow = fields != null;

            var title = ColumnNames.Shown(column, all);
            Text = "Colors" + (column == null ? "" : " - " + title);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = true;
            GuiEnvironment.DefaultIcon.SetIcon(this, false);
            MinimizeBox = false;
            ClientSize = new Size(940, 600);
            MinimumSize = new Size(760, 520);
            BackColor = Color.FromArgb(5, 8, 11);

            // The samples are listed once here, because the subtitle, the sign test and the view
            // all read them.
            var rows = (samples ?? Enumerable.Empty<GradientSample>()).ToList();
            _view = new GradientEditorView(
                column == null ? "Colors" : title,
                Subtitle(rows, fields != null),
                current,
                rows,
                IsSigned(column, rows),
                PresetsFor(column, title),
                fields == null ? null : fields.Select(f => new KeyValuePair<string, string>(f.InternalCode, ColumnNames.Shown(f, all))).ToList(),
                column?.InternalCode);
            // The view reports OK or Cancel once. Result is set only on OK, so a cancelled editor
            // leaves the caller's gradient as it was.
            _view.Closing += accepted =>
            {
                if (accepted)
                {
                    var gradient = _view.Gradient;
                    Result = gradient;
                    // A gradient goes into the recents only once. An empty one is never kept, so
                    // it can never come back as a "Used lately" preset.
                    if (gradient != null && !gradient.Empty() && !GuiEnvironment.RecentColors.Contains(gradient))
                        GuiEnvironment.RecentColors.Add(gradient);
                }
                // DialogResult has to be set before Close, so that ShowDialog returns OK or Cancel
                // and Edit can read it afterwards.
                DialogResult = accepted ? DialogResult.OK : DialogResult.Cancel;
                Close();
            };
            _view.ClassicRequested += OpenClassic;

            Controls.Add(new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _view
            });

            // The title bar follows whichever theme is current, so the current theme is read each
            // time rather than once here.
            ModernTitleBar.Follow(this, () => ModernThemeService.Current);
        }

        /// <summary>
        /// Every value a row has for the column, for the bar's ticks. The bar reads them in
        /// row order.
        /// </summary>
        public static List<GradientSample> SamplesOf(IEnumerable<RowData> rows, ColumnInfo column)
        {
            var results = new List<GradientSample>();
            if (rows == null || column == null)
                return results;
            foreach (var row in rows)
            {
                if (row == null)
                    continue;
                // A value that does not parse or is NaN gives no tick, so a column with blank
                // cells simply has fewer dots.
                if (ServerFormats.TryParse(row.GetAsString(column.WireName, ""), out double value) && !double.IsNaN(value))
                {
                    results.Add(new GradientSample
                    {
                        Symbol = CommonAlertFields.GetSymbol(row, ""),
                        Value = value
                    });
                }
            }
            return results;
        }

        /// <summary>
        /// Opens the editor modal and returns what was chosen, or null on Cancel.
        /// </summary>
        public static GradientInfo Edit(IWin32Window owner, IConnectionMaster connectionMaster, ColumnInfo column, GradientInfo current, IEnumerable<RowData> rows, IList<ColumnInfo> all = null)
        {
            using (var editor = new GradientEditorWindow(connectionMaster, column, current, SamplesOf(rows, column), all))
            {
                editor.ShowDialog(owner);
                // A window closed any other way than OK also gives null, even if Result had been
                // set.
                return editor.DialogResult == DialogResult.OK ? editor.Result : null;
            }
        }

        // +-- The classic window behind Classic... ---------------------------------+
        // The current gradient is carried across. When the classic window is left with OK,
        // its gradient becomes this window's, and on the whole window its field too.

        private void OpenClassic()
        {
            var classic = new GradientColorChooser();
            // The view's current gradient is carried across, including edits not yet confirmed, so
            // the classic window opens on what is on screen.
            classic.GradientInfo = _view.Gradient;

            using (var classicWindow = new TopListColorChooser(_connectionMaster, false))
            {
                if (_wholeWindow)
                {
                    // On the whole window the field chosen so far is passed on, with an empty code
                    // when none has been chosen yet.
                    classic.FieldInternalCode = ResultField ?? "";
                }
                else if (_column != null)
                {
                    classicWindow.LimitToColumn(_column);
                }

                classicWindow.GradientColorChooser = classic;
                classicWindow.ShowDialog(this);
                // Cancel, or an OK with no gradient, leaves this window exactly as it was.
                if (classicWindow.DialogResult != DialogResult.OK || classic.GradientInfo == null)
                    return;

                _view.SetGradient(classic.GradientInfo);
                // An empty field code from the classic window does not clear a field chosen
                // earlier.
                if (_wholeWindow && !string.IsNullOrEmpty(classic.FieldInternalCode))
                    ResultField = classic.FieldInternalCode;
            }
        }

        /// <summary>
        /// The presets are ordered: the suggestion first, then the named ones, then the classic
        /// sets, then the recents.
        /// </summary>
        private static List<GradientPreset> PresetsFor(ColumnInfo column, string name)
        {
            var presets = new List<GradientPreset>();

            // What the configuration suggests for this column.
            try
            {
                if (column != null)
                {
                    foreach (System.Xml.XmlElement node in GuiEnvironment.XmlConfig.Node("FILTER_DEFAULT_COLORS").Enum())
                    {
                        // Every matching node adds its own suggestion, so a column listed twice is
                        // offered twice.
                        if (node.Property("COLUMN", "") != column.InternalCode)
                            continue;
                        if (node.FirstChild == null)
                            continue;
                        var suggestion = new GradientInfo(node.FirstChild);
                        if (!suggestion.Empty())
                            presets.Add(new GradientPreset { Name = "Suggested for " + name, Exact = suggestion });
                    }
                }
            }
            catch (Exception)
            {
                // A missing or odd FILTER_DEFAULT_COLORS simply leaves the suggestion out.
            }

            presets.AddRange(GradientPresets.Named);

            // The classic window's own sets of five colors.
            try
            {
                int number = 0;
                foreach (System.Xml.XmlElement node in GuiEnvironment.XmlConfig.Node("FILTER_COLOR_SETS").Enum())
                {
                    var colors = new System.Collections.Generic.List<Color>();
                    foreach (System.Xml.XmlElement value in XmlHelper.Enum(node))
                    {
                        Color color = value.Property("VALUE", XmlHelper.InvalidColor);
                        if (color != XmlHelper.InvalidColor) colors.Add(color);
                    }
                    // Only sets with exactly five readable colors count. Numbering counts accepted
                    // sets only, so skipped ones leave no gaps.
                    if (colors.Count == 5)
                        presets.Add(new GradientPreset { Name = "Classic " + (++number), Colors = colors.ToArray() });
                }
            }
            catch (Exception)
            {
                // A malformed FILTER_COLOR_SETS just leaves those sets out.
            }

            // The last few, most recent first.
            foreach (var recent in GuiEnvironment.RecentColors.AsEnumerable().Reverse().Where(r => r != null && !r.Empty()).Take(4))
                presets.Add(new GradientPreset { Name = "Used lately", Exact = recent.DeepCopy() });

            return presets;
        }

        private static bool IsSigned(ColumnInfo column, IList<GradientSample> rows)
        {
            // What the column says about itself decides first. Only otherwise do values on both
            // sides of zero make it signed, and an all-zero or one-sided column does not.
            if (GradientModel.IsSigned(column?.Description, column?.Units)) return true;
            // Failing that, by the data itself.
            return rows.Any(r => r.Value < 0) && rows.Any(r => r.Value > 0);
        }

        private static string Subtitle(IList<GradientSample> rows, bool wholeWindow)
        {
            return (wholeWindow ? "Every row is colored by this field's value." : "Each cell is colored by its value.") +
                (rows.Count > 0 ? "  The dots on the bar are the " + rows.Count + " stocks in the window now." : "");
        }
    }
}
