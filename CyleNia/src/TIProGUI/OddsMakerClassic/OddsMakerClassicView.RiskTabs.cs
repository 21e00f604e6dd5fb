/*
 * Builds the risk, advanced and breakdown-quality tabs of the classic odds-maker setup view in
 * code, as stacks of cards holding radios, check boxes, pickers and small text boxes. Control
 * handlers write single fields of the shared _s.Setup or _s.Thresholds object. Setup edits then
 * call SetupChanged; threshold edits call AnalyzeQuant and RaiseSettingsChanged. The reverse
 * direction is a set of sync actions added to _syncers, each copying model values back into its
 * own controls and enabling or dimming them by the chosen mode. Radio Checked handlers return at
 * once while _syncing is set, because setting IsChecked from a sync action raises Checked and
 * would otherwise write back into the model in the middle of a sync.
 */
using System;
using CyleNia.TIProGUI.OddsMakerV2;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.OddsMaker;
using CyleNia.TIProSpeechManager;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    public partial class OddsMakerClassicView : UserControl, IDisposable
    {
        #region RISK TAB

        /// <summary>
        /// Returns a stack of three cards in order: the units choice, then a LevelEditor for the
        /// stop, then one for the target. The caller decides where the stack is placed.
        /// </summary>
        private UIElement BuildRiskTab()
        {
            var stack = new StackPanel();

            // --- Units -----------------------------------------------------
            var units = new StackPanel();
            units.Children.Add(Label("STOP AND TARGET ARE IN"));
            var unitsRow = new StackPanel { Orientation = Orientation.Horizontal };
            // Both unit pills share the group name "OmUnits", so WPF keeps at most one of them
            // checked at a time.
            var dollars = new RadioButton
            {
                Style = S("Mc.Pill"), Content = "Dollars a share", GroupName = "OmUnits",
                Focusable = false
            };
            var percent = new RadioButton
            {
                Style = S("Mc.Pill"), Content = "Percent of the price", GroupName = "OmUnits",
                Focusable = false
            };
            // Percent is a single bool. The dollars pill clears it and the percent pill sets it,
            // and both skip the write while a sync is setting IsChecked.
            dollars.Checked += (s, e) =>
            {
                if (_syncing) return;
                _s.Setup.Percent = false;
                SetupChanged();
            };
            percent.Checked += (s, e) =>
            {
                if (_syncing) return;
                _s.Setup.Percent = true;
                SetupChanged();
            };
            unitsRow.Children.Add(dollars);
            unitsRow.Children.Add(percent);
            units.Children.Add(unitsRow);
            stack.Children.Add(Card(units));
            // Shows the bool on exactly one pill. For example, Percent true checks the percent
            // pill and unchecks the dollars pill.
            _syncers.Add(() =>
            {
                dollars.IsChecked = !_s.Setup.Percent;
                percent.IsChecked = _s.Setup.Percent;
            });

            // --- Stop and target ---------------------------------------------
            stack.Children.Add(Card(LevelEditor("STOP LOSS",
                "Stop the trade when it goes against the entry by", stop: true)));
            stack.Children.Add(Card(LevelEditor("PROFIT TARGET",
                "Take the profit when it goes in favor by", stop: false)));

            return stack;
        }

        /// <summary>
        /// Builds one level card. The stop flag picks which setup fields, captions, automation IDs
        /// and radio group names are used, and only the stop card gets the wiggle box. Every
        /// handler and the sync action capture this call's local controls, so the stop and target
        /// editors work independently even though they share the same code.
        /// </summary>
        private UIElement LevelEditor(string title, string caption, bool stop)
        {
            var stack = new StackPanel { Children = { Label(title) } };

            var use = new CheckBox
            {
                Style = S("Mc.Check"),
                Content = stop ? "Use a stop loss" : "Use a profit target",
                Margin = new Thickness(0, 0, 0, 10),
                Focusable = false
            };
            // Gives the check box a different automation ID per editor (UseStop or UseTarget), so
            // UI automation can tell the two cards apart.
            AutomationProperties.SetAutomationId(use, stop ? "UseStop" : "UseTarget");
            stack.Children.Add(use);

            // The indented body holds every control that depends on the check box. The sync action
            // disables and dims the whole body as one unit when the level is not in use.
            var body = new StackPanel { Margin = new Thickness(26, 0, 0, 0) };
            stack.Children.Add(body);

            body.Children.Add(Muted(caption, 12));

            var amountRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            amountRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            amountRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            amountRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The stop and target radios use different group names. Sharing a name would make the
            // stop's mode radios uncheck the target's, because same-named groups are exclusive
            // across their common scope.
            var fixedRadio = new RadioButton
            {
                Style = S("Mc.Radio"), Content = "A fixed amount",
                GroupName = stop ? "OmStopMode" : "OmTargetMode", Focusable = false,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center
            };
            var number = new TextBox { Style = S("Mc.SmallInput"), Width = 80 };
            AutomationProperties.SetAutomationId(number, stop ? "StopValue" : "TargetValue");
            // Starts as "$", but the first sync replaces it with "%" or "$ a share" depending on
            // the Percent setting.
            var unit = Muted("$", 12);
            unit.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(number, 1);
            Grid.SetColumn(unit, 2);
            amountRow.Children.Add(fixedRadio);
            amountRow.Children.Add(number);
            amountRow.Children.Add(unit);
            body.Children.Add(amountRow);

            var filterRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
            filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var filterRadio = new RadioButton
            {
                Style = S("Mc.Radio"), Content = "Set by a filter",
                GroupName = stop ? "OmStopMode" : "OmTargetMode", Focusable = false,
                Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center
            };
            // Each picker is built with this view and also kept in _pickers, alongside the sync
            // action registered further down.
            var picker = new OmFilterPicker(this)
            {
                HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 220
            };
            Grid.SetColumn(picker, 1);
            filterRow.Children.Add(filterRadio);
            filterRow.Children.Add(picker);
            body.Children.Add(filterRow);
            _pickers.Add(picker);

            CheckBox wiggle = null;
            if (stop)
            {
                // Room left for a move back against a good trade, so a healthy entry is not
                // stopped out by noise.
                wiggle = new CheckBox
                {
                    Style = S("Mc.Check"),
                    Content = "Plus the wiggle (a little room under the stop)",
                    Margin = new Thickness(0, 12, 0, 0), Focusable = false
                };
                body.Children.Add(wiggle);
            }

            // Uses Click rather than Checked. Click fires on user clicks but not when the sync
            // action sets IsChecked, so this handler needs no _syncing guard.
            use.Click += (s, e) =>
            {
                if (stop) _s.Setup.UseStop = use.IsChecked == true;
                else _s.Setup.UseTarget = use.IsChecked == true;
                SetupChanged();
            };
            // Checked does fire when a sync sets IsChecked, which is why this handler and the next
            // one return early during a sync.
            fixedRadio.Checked += (s, e) =>
            {
                if (_syncing) return;
                if (stop) _s.Setup.StopMode = OmLevelMode.Constant;
                else _s.Setup.TargetMode = OmLevelMode.Constant;
                SetupChanged();
            };
            filterRadio.Checked += (s, e) =>
            {
                if (_syncing) return;
                if (stop) _s.Setup.StopMode = OmLevelMode.Filter;
                else _s.Setup.TargetMode = OmLevelMode.Filter;
                SetupChanged();
            };
            // wiggle is null for the target editor, so only the stop editor wires this handler,
            // and it writes the single Wiggle flag.
            if (wiggle != null)
                wiggle.Click += (s, e) =>
                {
                    _s.Setup.Wiggle = wiggle.IsChecked == true;
                    SetupChanged();
                };
            // Chosen hands over the picked filter code. The code is stored as StopFilter or
            // TargetFilter depending on which editor raised it.
            picker.Chosen += code =>
            {
                if (stop) _s.Setup.StopFilter = code;
                else _s.Setup.TargetFilter = code;
                _s.Setup.UseStop = _s.Setup.UseStop;
                SetupChanged();
            };
            // LostFocus and the Enter key share this commit. Only a parsed value above zero is
            // stored, so "0", "-2" or "abc" leave StopValue or TargetValue as they were, though
            // SetupChanged still runs either way.
            Action commit = () =>
            {
                if (TryNumber(number.Text, out var v) && v > 0)
                {
                    if (stop) _s.Setup.StopValue = v; else _s.Setup.TargetValue = v;
                }
                SetupChanged();
            };
            number.LostFocus += (s, e) => commit();
            number.KeyDown += (s, e) => { if (e.Key == Key.Return) commit(); };

            // Copies both the use flag and the mode for this editor out of the model. Controls
            // belonging to the mode that is not chosen are disabled.
            _syncers.Add(() =>
            {
                var o = _s.Setup;
                var used = stop ? o.UseStop : o.UseTarget;
                var mode = stop ? o.StopMode : o.TargetMode;
                use.IsChecked = used;
                body.IsEnabled = used;
                // Besides disabling the body, halves its opacity so an unused level reads as
                // inactive.
                body.Opacity = used ? 1 : 0.5;
                fixedRadio.IsChecked = mode == OmLevelMode.Constant;
                filterRadio.IsChecked = mode == OmLevelMode.Filter;
                // The number box and the wiggle box follow Constant mode, while the picker follows
                // Filter mode, so only one way of setting the level is editable at a time.
                number.IsEnabled = mode == OmLevelMode.Constant;
                // "0.####" shows up to four decimals with no trailing zeros, using the current
                // culture's separator. For example, 1.5 shows as "1.5" and 2 as "2".
                number.Text = (stop ? o.StopValue : o.TargetValue).ToString("0.####", CultureInfo.CurrentCulture);
                unit.Text = o.Percent ? "%" : "$ a share";
                picker.IsEnabled = mode == OmLevelMode.Filter;
                picker.SetSelected(stop ? o.StopFilter : o.TargetFilter);
                if (wiggle != null)
                {
                    wiggle.IsChecked = o.Wiggle;
                    // The wiggle box always shows the stored flag, but it can only be changed in
                    // fixed-amount mode.
                    wiggle.IsEnabled = mode == OmLevelMode.Constant;
                }
            });
            return stack;
        }

        #endregion

        #region ADVANCED TAB

        /// <summary>
        /// Builds two cards. The first offers a single exclusive choice of early exit (none,
        /// trailing bars, trailing percent, or another strategy's alert); the second offers the
        /// results-file column choice. Both feed one sync action at the end.
        /// </summary>
        private UIElement BuildAdvancedTab()
        {
            var stack = new StackPanel();

            // --- Close the trade early ---------------------------------------
            var where = new StackPanel();
            where.Children.Add(Label("ALSO CLOSE THE TRADE EARLY"));

            // All four exit radios come from AdvancedRadio, so they share the group "OmAdvanced"
            // and the same Checked handling.
            var none = AdvancedRadio("No other exit", OmAdvancedExit.None);
            where.Children.Add(none);

            var barsRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            // The same fixed 230-wide first column in each row lines up the boxes and the
            // Configure button under one another.
            barsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            barsRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var barsRadio = AdvancedRadio("Trailing stop, in bars", OmAdvancedExit.TrailingBars);
            var barsBox = new TextBox { Style = S("Mc.SmallInput"), Width = 80 };
            Grid.SetColumn(barsBox, 1);
            barsRow.Children.Add(barsRadio);
            barsRow.Children.Add(barsBox);
            where.Children.Add(barsRow);

            var pctRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            pctRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            pctRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            pctRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var pctRadio = AdvancedRadio("Trailing stop, in percent", OmAdvancedExit.TrailingPercent);
            var pctBox = new TextBox { Style = S("Mc.SmallInput"), Width = 80 };
            var pctUnit = Muted("%", 12);
            pctUnit.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(pctBox, 1);
            Grid.SetColumn(pctUnit, 2);
            pctRow.Children.Add(pctRadio);
            pctRow.Children.Add(pctBox);
            pctRow.Children.Add(pctUnit);
            where.Children.Add(pctRow);

            var altRow = new Grid { Margin = new Thickness(0, 10, 0, 0) };
            altRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(230) });
            altRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            altRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var alertRadio = AdvancedRadio("When another strategy alerts", OmAdvancedExit.ExitAlert);
            // Starts empty; the sync action fills in the chosen strategy's name or a fallback
            // text.
            var alertName = Muted("", 12);
            alertName.Margin = new Thickness(0, 0, 10, 0);
            alertName.TextTrimming = TextTrimming.CharacterEllipsis;
            var configure = new Button
            {
                Content = "Configure…", Style = S("Mc.Button"),
                Padding = new Thickness(12, 4, 12, 4), Focusable = false
            };
            // Only raises ChangeExitAlertRequested and does not touch the setup. With no
            // subscriber, the null-conditional call does nothing.
            configure.Click += (s, e) =>
            {
                ChangeExitAlertRequested?.Invoke();
            };
            AutomationProperties.SetAutomationId(configure, "ConfigureExitAlert");
            Grid.SetColumn(alertName, 1);
            Grid.SetColumn(configure, 2);
            altRow.Children.Add(alertRadio);
            altRow.Children.Add(alertName);
            altRow.Children.Add(configure);
            where.Children.Add(altRow);

            stack.Children.Add(Card(where));

            // --- Columns -------------------------------------------------------
            var cols = new StackPanel();
            cols.Children.Add(Label("COLUMNS IN THE RESULTS FILE"));
            var narrow = new RadioButton
            {
                Style = S("Mc.Radio"), Content = "The strategy's own columns",
                GroupName = "OmColumns", Focusable = false, Margin = new Thickness(0, 0, 0, 8)
            };
            var all = new RadioButton
            {
                Style = S("Mc.Radio"),
                Content = "All of the columns (so any of them can be broken down)",
                GroupName = "OmColumns", Focusable = false
            };
            // Each column radio writes its own OddsMakerColumnConfiguration value, guarded against
            // writes during a sync like the other radios.
            narrow.Checked += (s, e) =>
            {
                if (_syncing) return;
                _s.Setup.Columns = OddsMakerColumnConfiguration.StrategyOnly;
                SetupChanged();
            };
            all.Checked += (s, e) =>
            {
                if (_syncing) return;
                _s.Setup.Columns = OddsMakerColumnConfiguration.AllColumns;
                SetupChanged();
            };
            cols.Children.Add(narrow);
            cols.Children.Add(all);
            cols.Children.Add(new TextBlock
            {
                Style = S("Om.Note"), Margin = new Thickness(26, 8, 0, 0),
                Text = "More columns make a larger file and a longer wait, and let the "
                    + "breakdown tab group results by any of them."
            });
            stack.Children.Add(Card(cols));

            // --- Wiring ------------------------------------------------------
            Action commitBars = () =>
            {
                // The bar count is parsed as a double and stored only when above zero. For
                // example, "0" is ignored, but SetupChanged still runs.
                if (TryNumber(barsBox.Text, out double v) && v > 0) _s.Setup.TrailingBars = v;
                SetupChanged();
            };
            Action commitPct = () =>
            {
                // Same rule for the trailing percent: "2.5" stores 2.5, while "-1" leaves the old
                // value in place.
                if (TryNumber(pctBox.Text, out double v) && v > 0) _s.Setup.TrailingPercent = v;
                SetupChanged();
            };
            // Each box commits when it loses focus or when Enter is pressed in it.
            barsBox.LostFocus += (s, e) => commitBars();
            barsBox.KeyDown += (s, e) => { if (e.Key == Key.Return) commitBars(); };
            pctBox.LostFocus += (s, e) => commitPct();
            pctBox.KeyDown += (s, e) => { if (e.Key == Key.Return) commitPct(); };

            // Checks the one radio matching Advanced and enables only the box that belongs to the
            // chosen trailing mode. Both boxes still show their stored values when disabled.
            _syncers.Add(() =>
            {
                var o = _s.Setup;
                none.IsChecked = o.Advanced == OmAdvancedExit.None;
                barsRadio.IsChecked = o.Advanced == OmAdvancedExit.TrailingBars;
                pctRadio.IsChecked = o.Advanced == OmAdvancedExit.TrailingPercent;
                alertRadio.IsChecked = o.Advanced == OmAdvancedExit.ExitAlert;
                barsBox.Text = o.TrailingBars.ToString("0.####", CultureInfo.CurrentCulture);
                pctBox.Text = o.TrailingPercent.ToString("0.####", CultureInfo.CurrentCulture);
                barsBox.IsEnabled = o.Advanced == OmAdvancedExit.TrailingBars;
                pctBox.IsEnabled = o.Advanced == OmAdvancedExit.TrailingPercent;
                // Three cases. A blank ExitAlertConfig shows "No strategy chosen yet". A config
                // with a blank _exitAlertName shows a generic text. Otherwise the stored name is
                // shown.
                alertName.Text = string.IsNullOrWhiteSpace(o.ExitAlertConfig)
                    ? "No strategy chosen yet"
                    : (string.IsNullOrWhiteSpace(_exitAlertName) ? "A strategy is chosen" : _exitAlertName);
                configure.IsEnabled = true;
                narrow.IsChecked = o.Columns == OddsMakerColumnConfiguration.StrategyOnly;
                all.IsChecked = o.Columns == OddsMakerColumnConfiguration.AllColumns;
            });
            return stack;
        }

        /// <summary>
        /// Creates one exit radio. Its automation ID is "Advanced" plus the enum name, for example
        /// "AdvancedTrailingBars".
        /// </summary>
        private RadioButton AdvancedRadio(string caption, OmAdvancedExit kind)
        {
            var r = new RadioButton
            {
                Style = S("Mc.Radio"), Content = caption, GroupName = "OmAdvanced",
                Focusable = false, VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetAutomationId(r, "Advanced" + kind.ToString());
            r.Checked += (s, e) =>
            {
                if (_syncing) return;
                // Choosing the alert exit before any alert is configured does not change Advanced.
                // Instead the view is re-synced from the model with _syncing set, so the resulting
                // IsChecked changes do not re-enter this handler, and then configuration is
                // requested.
                if (kind == OmAdvancedExit.ExitAlert && string.IsNullOrWhiteSpace(_s.Setup.ExitAlertConfig))
                {
                    // Nothing configured: do not switch away from the working rule.
                    _syncing = true; SyncSetupFromModel(); _syncing = false;
                    ChangeExitAlertRequested?.Invoke();
                    return;
                }
                // Every other choice, and the alert choice once a config exists, is written
                // straight to Advanced.
                _s.Setup.Advanced = kind;
                SetupChanged();
            };
            return r;
        }

        #endregion

        #region BREAKDOWN QUALITY TAB

        /// <summary>
        /// Builds the threshold editor cards for concentration, capping and robustness, plus a
        /// reset button. Edits go straight into the thresholds object and re-run the quant
        /// analysis, not SetupChanged.
        /// </summary>
        private UIElement BuildQuantTab()
        {
            var stack = new StackPanel();
            // Every row's getter and setter closes over this one instance, captured when the tab
            // is built, rather than reading _s.Thresholds each time.
            var t = _s.Thresholds;

            // Honest framing: the user must know the numbers below are not yet signed.
            var notice = new Border
            {
                CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8),
                Margin = new Thickness(0, 0, 0, 12)
            };
            // SetResourceReference looks up "AccentBrushSoft" dynamically, so the notice
            // background follows later changes to that resource.
            notice.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
            var note = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, FontSize = 12,
                Text = "PLACEHOLDER thresholds. The method (what is measured, and why) is "
                     + "Jordan Reyes's; these numbers are a conservative starting point to be "
                     + "signed by him. Until they are, every verdict says so."
            };
            notice.Child = note;
            stack.Children.Add(notice);

            // Concentration.
            var conc = new StackPanel();
            conc.Children.Add(Label("HOW MUCH OF THE PROFIT MAY COME FROM ONE THING"));
            // Rows with percent true show the stored fractions multiplied by 100. The first box is
            // the warn level and the second is the fail level.
            conc.Children.Add(ThresholdRow("One trade: warn at, fail at",
                () => t.TopTradeShareWarn,
                v => t.TopTradeShareWarn = v,
                () => t.TopTradeShareFail,
                v => t.TopTradeShareFail = v, percent: true));
            conc.Children.Add(ThresholdRow("One day: warn at, fail at",
                () => t.TopDayShareWarn,
                v => t.TopDayShareWarn = v,
                () => t.TopDayShareFail,
                v => t.TopDayShareFail = v, percent: true));
            conc.Children.Add(ThresholdRow("One name on one day: warn at, fail at",
                () => t.TopSymbolDayShareWarn,
                v => t.TopSymbolDayShareWarn = v,
                () => t.TopSymbolDayShareFail,
                v => t.TopSymbolDayShareFail = v, percent: true));
            // SingleThreshold shows its value exactly as stored; the "×" is only a label beside
            // the box.
            conc.Children.Add(SingleThreshold("An outlier day holds at least this many times the equal share",
                () => t.OutlierDayMultiple,
                v => t.OutlierDayMultiple = v, unit: "×"));
            stack.Children.Add(Card(conc));

            // Capping.
            var cap = new StackPanel();
            cap.Children.Add(Label("CAPPING THE BIG MOVES (WINSORIZING)"));
            cap.Children.Add(SingleThreshold("Cap each move at this many dollars a share",
                () => t.WinsorCapPerShare,
                v => t.WinsorCapPerShare = v, unit: "$"));
            // Although its unit reads "%", this value is shown and typed unscaled, so typing 5
            // stores 5, not 0.05.
            cap.Children.Add(SingleThreshold("Cap each move at this percent of its price",
                () => t.WinsorCapPercent,
                v => t.WinsorCapPercent = v, unit: "%"));
            cap.Children.Add(new TextBlock
            {
                Style = S("Om.Note"), Margin = new Thickness(0, 4, 0, 0),
                Text = "The dollar cap comes from the lab's own CSV workflow, not from Jordan's "
                     + "method, and it does not see the price of the stock: the percent cap is "
                     + "shown beside it."
            });
            stack.Children.Add(Card(cap));

            // Robustness.
            var robust = new StackPanel();
            robust.Children.Add(Label("SURVIVING A SHORTER LOOK-BACK AND ENOUGH OF EVERYTHING"));
            // percent false here, so both ratios are shown and typed as plain numbers.
            robust.Children.Add(ThresholdRow(
                "A shorter window's profit factor under this share of the long one: warn, fail",
                () => t.CollapseWarnRatio,
                v => t.CollapseWarnRatio = v,
                () => t.CollapseFailRatio,
                v => t.CollapseFailRatio = v, percent: false));
            // The cast truncates, so typing 12.9 stores 12 trades, and the box then redisplays 12.
            robust.Children.Add(SingleThreshold("At least this many trades",
                () => t.MinTrades,
                v => t.MinTrades = (int)v, unit: ""));
            var reset = new Button
            {
                Content = "Back to the starting numbers", Style = S("Mc.Button"),
                Padding = new Thickness(12, 5, 12, 5), HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 12, 0, 0), Focusable = false
            };
            // The rebuild runs before the analysis, so later box edits go to the fresh defaults
            // object.
            reset.Click += (s, e) =>
            {
                // Replaces the whole thresholds object with its defaults, rebuilds the tab so the
                // boxes show and edit the new object, then re-runs the analysis and reports the
                // change.
                _s.Thresholds = new OmQuantThresholds();
                BuildSetupBody();
                AnalyzeQuant();
                RaiseSettingsChanged();
            };
            robust.Children.Add(reset);
            stack.Children.Add(Card(robust));

            return stack;
        }

        /// <summary>
        /// Lays out a caption with two threshold boxes, each bound to its own getter and setter. A
        /// caption's star column takes the remaining width and wraps, while the boxes size to
        /// content.
        /// </summary>
        private Grid ThresholdRow(string caption, Func<double> getA, Action<double> setA,
            Func<double> getB, Action<double> setB, bool percent)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new TextBlock
            {
                Text = caption, VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0)
            };
            var a = ThresholdBox(getA, setA, percent);
            var b = ThresholdBox(getB, setB, percent);
            // The margin separates the second box from the first. Each box commits on its own,
            // independently of the other.
            b.Margin = new Thickness(8, 0, 0, 0);
            Grid.SetColumn(a, 1);
            Grid.SetColumn(b, 2);
            row.Children.Add(text);
            row.Children.Add(a);
            row.Children.Add(b);
            return row;
        }

        /// <summary>
        /// The unit column is fixed at 34 wide, so the boxes line up across rows whether the unit
        /// is "$", "%", "×" or empty.
        /// </summary>
        private Grid SingleThreshold(string caption, Func<double> get, Action<double> set, string unit)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            var text = new TextBlock
            {
                Text = caption, VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0)
            };
            var box = ThresholdBox(get, set, false);
            var u = Muted(unit, 12);
            u.Margin = new Thickness(6, 0, 0, 0);
            Grid.SetColumn(box, 1);
            Grid.SetColumn(u, 2);
            row.Children.Add(text);
            row.Children.Add(box);
            row.Children.Add(u);
            return row;
        }

        /// <summary>
        /// One threshold box. With <paramref name="asPercent"/> the stored fraction is shown and
        /// typed as a percent; otherwise the value is shown as stored.
        /// </summary>
        private TextBox ThresholdBox(Func<double> get, Action<double> set, bool asPercent)
        {
            // show formats the value for display. With asPercent, a stored 0.25 shows as "25%";
            // without it, 0.25 shows as "0.25". "0.##" rounds to two decimals, so 0.12345 as a
            // percent shows "12.35%".
            var box = new TextBox { Style = S("Mc.SmallInput"), Width = 70 };
            Func<double, string> show = v => (asPercent ? v * 100.0 : v).ToString("0.##", CultureInfo.CurrentCulture)
                                            + (asPercent ? "%" : "");
            // The text is read once at build time and then refreshed after every commit.
            box.Text = show(get());
            // Trims spaces and a trailing percent sign before parsing, so "30%" and "30" both give
            // 30, stored as 0.3 when asPercent. Zero is accepted here, unlike the level and
            // trailing boxes, which need values above zero. Only an accepted value triggers the
            // analysis and the settings notice.
            Action commit = () =>
            {
                // Strip a typed percent sign before parsing.
                if (TryNumber(box.Text.Trim().TrimEnd('%'), out double v) && v >= 0)
                {
                    set(asPercent ? v / 100.0 : v);
                    _s.Thresholds.IsPlaceholder = true;
                    AnalyzeQuant();
                    RaiseSettingsChanged();
                }
                // Redisplays from the getter whether or not parsing succeeded, so rejected input
                // such as "-5" or "abc" snaps back to the stored value.
                box.Text = show(get());
            };
            box.LostFocus += (s, e) => commit();
            box.KeyDown += (s, e) => { if (e.Key == Key.Return) commit(); };
            return box;
        }

        /// <summary>A slider carrying the shared slider style.</summary>
        private Slider NewSlider(double min, double max)
        {
            // Keeps the range at least 1 wide. For example, min 5 with max 3 gives a maximum of 6,
            // and min 0 with max 100 keeps 100.
            return new Slider
            {
                Style = S("Om.Slider"), Minimum = min,
                Maximum = Math.Max(min + 1, max), SmallChange = 1, LargeChange = 10,
                IsMoveToPointEnabled = true, Focusable = true
            };
        }

        #endregion
    }
}
