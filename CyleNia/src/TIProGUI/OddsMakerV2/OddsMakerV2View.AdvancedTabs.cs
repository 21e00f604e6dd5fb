/*
 * Builds two settings tabs of the odds-maker view in code: one for an extra early exit and the
 * results-file columns, one for the quantitative-validation thresholds. Input controls write into
 * the shared settings object _s (its Setup or Thresholds) from their event handlers, then call
 * SetupChanged, or AnalyzeQuant and RaiseSettingsChanged. A closure added to _syncers writes the
 * model back into the controls. The _syncing flag keeps the two directions apart: Setup handlers
 * that see it set do nothing, so refreshing controls from the model does not feed back into it.
 * TryNumber is the shared parser for typed numbers, and FitChoicesToWidth, SliderRow and NewSlider
 * are layout helpers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View : UserControl, IDisposable
    {
        /// <summary>
        /// Builds the tab once and returns its root. Nothing is data-bound, so the controls show
        /// the model only after the syncer registered at the end runs. All exit radios share the
        /// "OmAdvanced" group, so checking one unchecks the others.
        /// </summary>
        private UIElement BuildAdvancedTab()
        {
            StackPanel root = new StackPanel();
            StackPanel exitCard = new StackPanel();
            exitCard.Children.Add(Label("ALSO CLOSE THE TRADE EARLY"));
            RadioButton none = AdvancedRadio("No other exit", OmAdvancedExit.None);
            exitCard.Children.Add(none);

            // Each exit row uses LabelColumn as a fixed first column, so the input boxes of all
            // rows line up under each other.
            Grid barsRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            barsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelColumn) });
            barsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            RadioButton barsRadio = AdvancedRadio("Trailing stop, in bars", OmAdvancedExit.TrailingBars);
            // Holds the bar count. It is read back only through commitBars below, and the syncer
            // enables it only while the trailing-bars exit is the chosen one.
            TextBox barsBox = new TextBox { Style = S("Mc.SmallInput"), Width = 80 };
            Grid.SetColumn(barsBox, 1);
            barsRow.Children.Add(barsRadio);
            barsRow.Children.Add(barsBox);
            exitCard.Children.Add(barsRow);

            Grid pctRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            pctRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelColumn) });
            pctRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pctRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            RadioButton pctRadio = AdvancedRadio("Trailing stop, in percent", OmAdvancedExit.TrailingPercent);
            TextBox pctBox = new TextBox { Style = S("Mc.SmallInput"), Width = 80 };
            TextBlock pctUnit = Muted("%", 12);
            pctUnit.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(pctBox, 1);
            Grid.SetColumn(pctUnit, 2);
            pctRow.Children.Add(pctRadio);
            pctRow.Children.Add(pctBox);
            pctRow.Children.Add(pctUnit);
            exitCard.Children.Add(pctRow);

            Grid alertRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            alertRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(LabelColumn) });
            alertRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            alertRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            RadioButton alertRadio = AdvancedRadio("When another strategy alerts", OmAdvancedExit.ExitAlert);
            // Shows which exit alert is picked; it is empty at build time and filled in by the
            // syncer. Its column is star-sized, so CharacterEllipsis cuts a long name instead of
            // pushing the Configure button out of its Auto column.
            TextBlock alertName = Muted("", 12);
            alertName.Margin = new Thickness(0, 0, 10, 0);
            alertName.TextTrimming = TextTrimming.CharacterEllipsis;
            // Always available: Configure is how the exit alert is chosen.
            Button configure = new Button { Content = "Configure…", Style = S("Mc.Button"), Padding = new Thickness(12, 4, 12, 4), Focusable = false };
            // The view only raises ChangeExitAlertRequested; choosing the alert and setting
            // ExitAlertConfig are left to whoever handles the event.
            configure.Click += (s, e) => ChangeExitAlertRequested?.Invoke();
            // Gives UI automation a stable id to find this button by.
            AutomationProperties.SetAutomationId(configure, "ConfigureExitAlert");
            Grid.SetColumn(alertName, 1);
            Grid.SetColumn(configure, 2);
            alertRow.Children.Add(alertRadio);
            alertRow.Children.Add(alertName);
            alertRow.Children.Add(configure);
            exitCard.Children.Add(alertRow);
            root.Children.Add(Card(exitCard, null));

            StackPanel colsCard = new StackPanel();
            colsCard.Children.Add(Label("COLUMNS IN THE RESULTS FILE"));
            // The two column choices share their own group, "OmColumns", so they exclude each
            // other but stay independent of the exit radios.
            RadioButton own = new RadioButton
            {
                Style = S("Mc.Radio"),
                Content = "The strategy's own columns",
                GroupName = "OmColumns", Focusable = false,
                Margin = new Thickness(0, 0, 0, 8)
            };
            RadioButton all = new RadioButton
            {
                Style = S("Mc.Radio"),
                Content = "All of the columns (so any of them can be broken down)",
                GroupName = "OmColumns", Focusable = false
            };
            // The _syncing check keeps the syncer's own IsChecked writes from being taken as a
            // user choice that would call SetupChanged again.
            own.Checked += (s, e) => { if (!_syncing) { _s.Setup.Columns = OddsMakerColumnConfiguration.StrategyColumns; SetupChanged(); } };
            all.Checked += (s, e) => { if (!_syncing) { _s.Setup.Columns = OddsMakerColumnConfiguration.AllColumns; SetupChanged(); } };
            colsCard.Children.Add(own);
            colsCard.Children.Add(all);
            colsCard.Children.Add(new TextBlock
            {
                Style = S("Om.Note"),
                Margin = new Thickness(26, 8, 0, 0),
                Text = "More columns make a larger file and a longer wait, and let the breakdown tab group results by any of them."
            });
            root.Children.Add(Card(colsCard, null));

            // number fields: committed on lose-focus / Enter; only a positive number is taken
            Action commitBars = () =>
            {
                // Text that fails to parse, or a value of zero or less, leaves TrailingBars as it
                // was, but SetupChanged still runs. For example, "abc" or "-3" keeps the old
                // value, while "2.5" stores 2.5.
                if (TryNumber(barsBox.Text, out double v) && v > 0) _s.Setup.TrailingBars = v;
                SetupChanged();
            };
            Action commitPct = () =>
            {
                if (TryNumber(pctBox.Text, out double v) && v > 0) _s.Setup.TrailingPercent = v;
                SetupChanged();
            };
            barsBox.LostFocus += (s, e) => commitBars();
            // Enter commits without leaving the box, and a later lose-focus commits the same text
            // a second time.
            barsBox.KeyDown += (s, e) => { if (e.Key == Key.Return) commitBars(); };
            pctBox.LostFocus += (s, e) => commitPct();
            pctBox.KeyDown += (s, e) => { if (e.Key == Key.Return) commitPct(); };

            // Refreshes every control of this tab from _s.Setup. Writing IsChecked here fires the
            // Checked handlers, which return early while _syncing is set. The "0.####" format
            // shows up to four decimals with no trailing zeros, so 2.50 appears as "2.5".
            _syncers.Add(() =>
            {
                OmSetup m = _s.Setup;
                none.IsChecked = m.Advanced == OmAdvancedExit.None;
                barsRadio.IsChecked = m.Advanced == OmAdvancedExit.TrailingBars;
                pctRadio.IsChecked = m.Advanced == OmAdvancedExit.TrailingPercent;
                alertRadio.IsChecked = m.Advanced == OmAdvancedExit.ExitAlert;
                barsBox.Text = m.TrailingBars.ToString("0.####", CultureInfo.CurrentCulture);
                pctBox.Text = m.TrailingPercent.ToString("0.####", CultureInfo.CurrentCulture);
                barsBox.IsEnabled = m.Advanced == OmAdvancedExit.TrailingBars;
                pctBox.IsEnabled = m.Advanced == OmAdvancedExit.TrailingPercent;
                // There are three cases. With no ExitAlertConfig it shows "No strategy chosen
                // yet"; with a config but no _exitAlertName it shows "A strategy is chosen";
                // otherwise it shows the name itself.
                alertName.Text = string.IsNullOrWhiteSpace(m.ExitAlertConfig) ? "No strategy chosen yet"
                    : string.IsNullOrWhiteSpace(_exitAlertName) ? "A strategy is chosen" : _exitAlertName;
                configure.IsEnabled = true;
                own.IsChecked = m.Columns == OddsMakerColumnConfiguration.StrategyColumns;
                all.IsChecked = m.Columns == OddsMakerColumnConfiguration.AllColumns;
            });
            return root;
        }

        // lets the text of every radio button and check box wrap to the width it is given,
        // and lets every filter picker stretch across its card
        private static void FitChoicesToWidth(DependencyObject root)
        {
            // Walks the logical tree depth-first, so it also reaches controls nested inside panels
            // and cards. It only sees what already exists, so it must run after the tree is built.
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                if (child is RadioButton || child is CheckBox)
                {
                    // Only string content is wrapped. After the first pass the content is a
                    // TextBlock, so running this again over the same tree does not wrap anything a
                    // second time.
                    if (((ContentControl)child).Content is string text)
                    {
                        ContentControl choice = (ContentControl)child;
                        TextBlock label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
                        choice.Content = label;
                        // Keeps the label 28 units narrower than its control, leaving room for the
                        // glyph. For example, a 200-wide check box gives a MaxWidth of 172, and
                        // any control narrower than 68 is floored at 40.
                        choice.SizeChanged += (s, e) => label.MaxWidth = Math.Max(40, choice.ActualWidth - 28);
                    }
                }
                if (child is OmFilterPicker picker)
                {
                    // Clearing MinWidth lets a picker shrink with a narrow card instead of holding
                    // its own minimum width.
                    picker.MinWidth = 0;
                    picker.HorizontalAlignment = HorizontalAlignment.Stretch;
                }
                // Descends into every child that is a DependencyObject; strings and other plain
                // content in the logical tree are skipped.
                if (child is DependencyObject d) FitChoicesToWidth(d);
            }
        }

        /// <summary>
        /// Creates one radio of the "OmAdvanced" group for the given exit kind. Its automation id
        /// is "Advanced" plus the enum name, for example "AdvancedTrailingBars".
        /// </summary>
        private RadioButton AdvancedRadio(string caption, OmAdvancedExit kind)
        {
            RadioButton b = new RadioButton
            {
                Style = S("Mc.Radio"), Content = caption, GroupName = "OmAdvanced",
                Focusable = false, VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(b, "Advanced" + kind);
            b.Checked += (s, e) =>
            {
                if (_syncing) return;
                // Picking the exit-alert option while ExitAlertConfig is empty does not change
                // Advanced. Instead the model is synced back into the controls under _syncing, so
                // the earlier radio is checked again, and only then is the configure request
                // raised.
                if (kind == OmAdvancedExit.ExitAlert && string.IsNullOrWhiteSpace(_s.Setup.ExitAlertConfig))
                {
                    // nothing chosen yet: the radio goes back to the way it was and the
                    // dialog opens instead
                    _syncing = true; SyncSetupFromModel(); _syncing = false;
                    ChangeExitAlertRequested?.Invoke();
                    return;
                }
                // In every other case the kind is stored and SetupChanged is called.
                _s.Setup.Advanced = kind;
                SetupChanged();
            };
            return b;
        }

        // ---- the quantitative-validation layer's thresholds ---------------------------
        //
        // The numbers start as placeholders; each edit is committed into the settings
        // and the verdicts are recomputed.
        private UIElement BuildQuantTab()
        {
            StackPanel root = new StackPanel();
            // The threshold getters and setters below all close over this one object, read once
            // when the tab is built.
            OmQuantThresholds t = _s.Thresholds;
            Border banner = new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 12)
            };
            // Uses a resource reference rather than a fixed brush, so the banner follows any
            // change to the AccentBrushSoft resource.
            banner.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
            TextBlock bannerText = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, FontSize = 12,
                Text = "PLACEHOLDER thresholds. The method (what is measured, and why) is " +
                    "Sam Porter's; these numbers are a conservative starting point to be " +
                    "signed by him. Until they are, every verdict says so."
            };
            banner.Child = bannerText;
            root.Children.Add(banner);

            StackPanel concentrationCard = new StackPanel();
            concentrationCard.Children.Add(Label("HOW MUCH OF THE PROFIT MAY COME FROM ONE THING"));
            // The final true makes both boxes percent boxes: the settings hold fractions, while
            // the boxes show and take percent.
            concentrationCard.Children.Add(ThresholdRow(
                "One trade: warn at, fail at",
                () => t.TopTradeShareWarn, v => t.TopTradeShareWarn = v,
                () => t.TopTradeShareFail, v => t.TopTradeShareFail = v, true));
            concentrationCard.Children.Add(ThresholdRow(
                "One day: warn at, fail at",
                () => t.TopDayShareWarn, v => t.TopDayShareWarn = v,
                () => t.TopDayShareFail, v => t.TopDayShareFail = v, true));
            concentrationCard.Children.Add(ThresholdRow(
                "One name on one day: warn at, fail at",
                () => t.TopSymbolDayShareWarn, v => t.TopSymbolDayShareWarn = v,
                () => t.TopSymbolDayShareFail, v => t.TopSymbolDayShareFail = v, true));
            concentrationCard.Children.Add(SingleThreshold("An outlier day holds at least this many times the equal share",
                () => t.OutlierDayMultiple, v => t.OutlierDayMultiple = v, "×"));
            root.Children.Add(Card(concentrationCard, null));

            StackPanel winsorCard = new StackPanel();
            winsorCard.Children.Add(Label("CAPPING THE BIG MOVES (WINSORIZING)"));
            winsorCard.Children.Add(SingleThreshold("Cap each move at this many dollars a share",
                () => t.WinsorCapPerShare, v => t.WinsorCapPerShare = v, "$"));
            winsorCard.Children.Add(SingleThreshold("Cap each move at this percent of its price",
                () => t.WinsorCapPercent, v => t.WinsorCapPercent = v, "%"));
            winsorCard.Children.Add(new TextBlock
            {
                Style = S("Om.Note"), Margin = new Thickness(0, 4, 0, 0),
                Text = "The dollar cap comes from the lab's own CSV workflow, not from Sam's " +
                    "method, and it does not see the price of the stock: the percent cap is shown beside it."
            });
            root.Children.Add(Card(winsorCard, null));

            StackPanel healthCard = new StackPanel();
            healthCard.Children.Add(Label("SURVIVING A SHORTER LOOK-BACK AND ENOUGH OF EVERYTHING"));
            // Passing false means these two ratios are typed and shown as plain fractions, not as
            // percent.
            healthCard.Children.Add(ThresholdRow(
                "A shorter window's profit factor under this share of the long one: warn, fail",
                () => t.CollapseWarnRatio, v => t.CollapseWarnRatio = v,
                () => t.CollapseFailRatio, v => t.CollapseFailRatio = v, false));
            // The cast truncates toward zero, so typing 12.7 stores 12. The box then shows 12
            // because it is redrawn from the stored value.
            healthCard.Children.Add(SingleThreshold("At least this many trades",
                () => t.MinTrades,
                v => t.MinTrades = (int)v, ""));
            Button startingNumbers = new Button
            {
                Content = "Back to the starting numbers", Style = S("Mc.Button"),
                Padding = new Thickness(12, 5, 12, 5),
                HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0),
                Focusable = false
            };
            // The order is reset the numbers, refresh every box from them, recompute the verdicts,
            // then notify listeners. This way the boxes already show the reset values before
            // AnalyzeQuant runs.
            startingNumbers.Click += (s, e) =>
            {
                t.ResetToPlaceholders();
                SyncSetupFromModel();
                AnalyzeQuant();
                RaiseSettingsChanged();
            };
            healthCard.Children.Add(startingNumbers);
            root.Children.Add(Card(healthCard, null));
            return root;
        }

        // one two-box threshold row: the warn line, then the fail line
        private Grid ThresholdRow(string caption, Func<double> getA, Action<double> setA,
            Func<double> getB, Action<double> setB, bool percent)
        {
            // The star-sized first column lets the caption wrap while the two boxes keep their
            // natural width.
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock label = new TextBlock
            {
                Text = caption, VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0)
            };
            TextBox a = ThresholdBox(getA, setA, percent);
            TextBox b = ThresholdBox(getB, setB, percent);
            b.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(a, 1); Grid.SetColumn(b, 2);
            row.Children.Add(label); row.Children.Add(a); row.Children.Add(b);
            return row;
        }

        // one-box threshold row with a unit, for the single-number thresholds
        private Grid SingleThreshold(string caption, Func<double> get, Action<double> set, string unit)
        {
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A fixed 34-wide unit column keeps single boxes aligned whether the unit is "$", "%",
            // "×" or empty.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            TextBlock label = new TextBlock
            {
                Text = caption, VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0)
            };
            // Always a plain-number box, even for the "%" row, so that percent cap is stored
            // exactly as typed and not divided by 100.
            TextBox box = ThresholdBox(get, set, false);
            TextBlock unitBlock = Muted(unit, 12);
            unitBlock.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(box, 1); Grid.SetColumn(unitBlock, 2);
            row.Children.Add(label); row.Children.Add(box); row.Children.Add(unitBlock);
            return row;
        }

        // a percent box shows and takes percent ("70" and "70%" mean 0.70 in the settings);
        // after each commit the box shows the value as stored, and an edited set stays
        // marked as placeholders
        private TextBox ThresholdBox(Func<double> get, Action<double> set, bool asPercent)
        {
            TextBox box = new TextBox { Style = S("Mc.SmallInput"), Width = 70 };
            // In a percent box 0.7 shows as "70%". Because "0.##" rounds to two decimals, 0.12345
            // shows as "12.35%".
            Func<double, string> show = v => (asPercent ? v * 100 : v).ToString("0.##", CultureInfo.CurrentCulture) + (asPercent ? "%" : "");
            box.Text = show(get());
            // Registers a refresh so that a model sync also rewrites this box from its getter.
            _syncers.Add(() => box.Text = show(get()));
            Action commit = () =>
            {
                // A trailing "%" is dropped, so "70" and "70%" both parse to 70. Negative values
                // and unparsable text are refused, and nothing is stored.
                if (TryNumber(box.Text.Trim().TrimEnd('%'), out double v) && v >= 0)
                {
                    set(asPercent ? v / 100 : v);
                    // Any accepted edit marks the whole threshold set as placeholders again,
                    // whatever its flag was before.
                    _s.Thresholds.IsPlaceholder = true;
                    AnalyzeQuant();
                    RaiseSettingsChanged();
                }
                // Runs on success and on failure alike: a refused entry is replaced by the stored
                // value, and an accepted one by its formatted form.
                box.Text = show(get());
            };
            box.LostFocus += (s, e) => commit();
            box.KeyDown += (s, e) => { if (e.Key == Key.Return) commit(); };
            return box;
        }

        // IsMoveToPointEnabled lets a click on the track move the slider there
        private Slider NewSlider(double min, double max)
        {
            // Maximum is always at least one above Minimum, so a min and max of 5 give a 5-to-6
            // range and the slider's range is never empty.
            return new Slider
            {
                Style = S("Om.Slider"), Minimum = min, Maximum = Math.Max(min + 1, max),
                SmallChange = 1, LargeChange = 10, IsMoveToPointEnabled = true, Focusable = true
            };
        }

        // caption above and value to its right, the slider beneath
        internal static Grid SliderRow(string caption, Slider slider, out TextBlock value)
        {
            // Has two rows: the caption and value on top, and the slider spanning both columns
            // below.
            Grid row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            TextBlock label = new TextBlock { Text = caption };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            // Handed out through the out parameter so the caller can write the slider's current
            // value into it.
            value = new TextBlock { FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(value, 1);
            Grid.SetRow(slider, 1); Grid.SetColumnSpan(slider, 2);
            row.Children.Add(label); row.Children.Add(value); row.Children.Add(slider);
            return row;
        }

        // a number a person would type: any "$" is dropped and the user's culture is
        // tried first, then the invariant one
        internal static bool TryNumber(string text, out double value)
        {
            // First pass uses the user's culture, with "$" removed and no thousands separators.
            if (double.TryParse((text ?? "").Trim().Replace("$", ""), NumberStyles.Float, CultureInfo.CurrentCulture, out value)) return true;
            // The second pass keeps any "$" and uses invariant rules, so "1.5" is still read as
            // one and a half where the user's culture uses a comma as the decimal separator.
            if (double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
            // Last pass uses the user's culture again, with "$" removed and thousands separators
            // allowed.
            return double.TryParse((text ?? "").Trim().Replace("$", ""), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value);
        }

        // hands every picker the current filter choices, then puts the committed setup
        // back into the controls
        private void SyncFilterPickers()
        {
            // The pickers get the list before SyncSetupFromModel runs, so each one already holds
            // the current filter choices when the controls are refreshed from the committed setup.
            foreach (OmFilterPicker picker in _pickers) picker.SetFilters(_filters);
            SyncSetupFromModel();
        }

        /// <summary>
        /// Exposes the same list the pickers receive, typed as read-only.
        /// </summary>
        internal IReadOnlyList<OmFilterChoice> FilterChoices => _filters;

    }
}
