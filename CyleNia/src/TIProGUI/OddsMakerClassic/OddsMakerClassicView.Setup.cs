/*
 * Builds the OddsMaker setup area in code: a strategy card, a row of tabs that depends on the
 * mode, a body for the chosen tab, and a footer with the Buy and Sell run buttons. Each tab
 * builder adds actions to _syncers that copy the shared model _s.Setup into its controls. Each
 * control writes back into _s.Setup and calls SetupChanged, which normalizes the model, re-runs
 * the syncers, refreshes the summary sentence and raises the settings change. The _syncing flag
 * keeps handlers from writing back while syncers move controls. BuildSetup must run first, because
 * the tab and refresh methods return early while their host fields are still null.
 */
using System;
using CyleNia.TIProGUI.OddsMakerV2;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    public partial class OddsMakerClassicView : UserControl, IDisposable
    {
        /// <summary>
        /// Walks the visual tree depth first, yielding each matching parent before anything below
        /// it. A null root yields nothing. Each level nests another iterator, so the cost grows
        /// with the depth of the tree.
        /// </summary>
        private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) yield break;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T match) yield return match;
                foreach (T below in Descendants<T>(child)) yield return below;
            }
        }

        /// <summary>
        /// Only the first call has any effect, because _disposed is set at once. The handlers are
        /// removed from static events, since a static event keeps its subscribers reachable for as
        /// long as it holds them.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _toastTimer.Stop();
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.Unregister(Resources);
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Unregister(Resources);
        }

        //---------------------------------------------------------------- chrome

        private Style S(string key) => (Style)FindResource(key);

        /// <summary>
        /// The foreground is set by resource reference rather than by value, so the text follows
        /// the muted brush when the theme changes it.
        /// </summary>
        private TextBlock Muted(string text, double size = 12)
        {
            TextBlock t = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            return t;
        }

        /// <summary>
        /// The label style comes from S, whose FindResource throws if the key cannot be found.
        /// </summary>
        private TextBlock Label(string text) => new TextBlock { Text = text, Style = S("Om.Label"), Margin = new Thickness(0, 0, 0, 4) };

        /// <summary>
        /// With no margin given, the card gets a 12-unit bottom margin to space it from the next
        /// card.
        /// </summary>
        private Border Card(UIElement child, Thickness? margin = null)
        {
            return new Border { Style = S("Om.Card"), Margin = margin ?? new Thickness(0, 0, 0, 12), Child = child };
        }

        //---------------------------------------------------------------- the setup

        private void BuildSetup()
        {
            // Clearing first lets BuildSetup run again without duplicating the chrome.
            SetupHost.Children.Clear();

            // The star column takes the strategy name and note and trims them. The auto column
            // keeps the Change button at its natural width on the right.
            Grid strategy = new Grid();
            strategy.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            strategy.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel lefts = new StackPanel();
            lefts.Children.Add(Label("STRATEGY"));
            _strategyNameText = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            lefts.Children.Add(_strategyNameText);
            _strategyNoteText = new TextBlock { Style = S("Om.Note"), Margin = new Thickness(0, 2, 0, 0) };
            lefts.Children.Add(_strategyNoteText);
            strategy.Children.Add(lefts);

            _changeStrategyButton = new Button
            {
                Content = "Change…",
                Style = S("Mc.Button"),
                Padding = new Thickness(14, 6, 14, 6),
                VerticalAlignment = VerticalAlignment.Center,
                Focusable = false
            };
            // Only raises ChangeStrategyRequested; with no subscriber nothing happens.
            _changeStrategyButton.Click += delegate { ChangeStrategyRequested?.Invoke(); };
            AutomationProperties.SetAutomationId(_changeStrategyButton, "ChangeStrategy");
            Grid.SetColumn(_changeStrategyButton, 1);
            strategy.Children.Add(_changeStrategyButton);

            StackPanel strategyCard = new StackPanel();
            strategyCard.Children.Add(strategy);
            _sentenceText = new TextBlock { Margin = new Thickness(0, 12, 0, 0), TextWrapping = TextWrapping.Wrap, FontSize = 13 };
            strategyCard.Children.Add(_sentenceText);
            SetupHost.Children.Add(Card(strategyCard));

            // A border with only a bottom edge, drawn under the tab row as its underline.
            Border tabRule = new Border { BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 0, 0, 12) };
            tabRule.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            _tabBar = new StackPanel { Orientation = Orientation.Horizontal };
            tabRule.Child = _tabBar;
            SetupHost.Children.Add(tabRule);
            // BuildSetupBody swaps this border's Child each time the tab changes.
            _tabBody = new Border();
            SetupHost.Children.Add(_tabBody);

            Grid foot = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            foot.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _modeNote = new TextBlock { Style = S("Om.Note"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
            foot.Children.Add(_modeNote);

            StackPanel runs = new StackPanel { Orientation = Orientation.Horizontal };
            _buyButton = new Button { Style = S("Mc.PrimaryButton"), Padding = new Thickness(22, 8, 22, 8), Margin = new Thickness(0, 0, 8, 0), Focusable = false };
            _sellButton = new Button { Style = S("Mc.PrimaryButton"), Padding = new Thickness(22, 8, 22, 8), Focusable = false };
            AutomationProperties.SetAutomationId(_buyButton, "RunBuy");
            AutomationProperties.SetAutomationId(_sellButton, "RunSell");
            // The same StartTest path serves both buttons; only the direction differs.
            _buyButton.Click += delegate { StartTest(true); };
            _sellButton.Click += delegate { StartTest(false); };
            runs.Children.Add(_buyButton);
            runs.Children.Add(_sellButton);
            Grid.SetColumn(runs, 1);
            foot.Children.Add(runs);
            SetupHost.Children.Add(foot);

            // These calls come last because they write to _tabBar, _tabBody, _modeNote, the run
            // buttons and the strategy texts, all created above.
            BuildSetupTabs();
            RefreshStrategyCard();
            RefreshSentence();
        }

        // Which tabs the setup offers depends on the mode.
        private void BuildSetupTabs()
        {
            // Nothing to build into before BuildSetup has run.
            if (_tabBar == null) return;

            bool quant = _s.Mode == OmMode.Quant;
            // Leaving quant mode while the Quant checks tab is open falls back to Entry, so the
            // stored key always matches a tab that exists.
            if (!quant && _tab == "quant") _tab = "entry";

            // Each inner array is a pair: tab key, then caption.
            string[][] tabs = quant
                ? new[] { new[] { "entry", "Entry" }, new[] { "exit", "Timed exit" }, new[] { "risk", "Risk" }, new[] { "advanced", "Advanced exit" }, new[] { "quant", "Quant checks" } }
                : new[] { new[] { "entry", "Entry" }, new[] { "exit", "Timed exit" }, new[] { "risk", "Risk management" }, new[] { "advanced", "Advanced exit" } };

            _tabBar.Children.Clear();
            foreach (string[] tab in tabs)
            {
                string key = tab[0];
                // IsChecked is set in the initializer before the Checked handler is attached, so
                // building the tabs does not trigger a rebuild for each tab.
                RadioButton t = new RadioButton
                {
                    Style = S("Mc.Tab"),
                    Content = tab[1],
                    GroupName = "OmSetupTab",
                    Focusable = false,
                    IsChecked = key == _tab
                };
                AutomationProperties.SetAutomationId(t, "Tab" + key);
                // key is a fresh local for each pass, so each handler keeps its own tab's key.
                t.Checked += delegate { _tab = key; BuildSetupBody(); };
                _tabBar.Children.Add(t);
            }
            // The body is built once, after the bar is filled, for whichever tab is current.
            BuildSetupBody();

            string note = quant
                ? "Runs once over the longest period (" + MaxTestDays + " days), then cuts 14- and 30-day windows out of it by date and judges the result."
                : "Runs the strategy once over the test days and shows the OddsMaker's numbers, curves, calendar and breakdowns.";
            if (_modeNote != null) _modeNote.Text = note;
            // Both run buttons are created together in BuildSetup, so checking only the Buy button
            // is enough.
            if (_buyButton != null) { _buyButton.Content = quant ? "Quant test · Buy" : "Simulate Buy"; _sellButton.Content = quant ? "Quant test · Sell" : "Simulate Sell"; }
        }

        /// <summary>
        /// The old tab's controls are thrown away, so their syncers and pickers are cleared before
        /// the new builder registers its own. The new controls are then scaled, their pickers
        /// synced, and filled from the model.
        /// </summary>
        private void BuildSetupBody()
        {
            if (_tabBody == null) return;
            _syncers.Clear();
            _pickers.Clear();
            UIElement body;
            // An unknown key builds the Entry tab.
            switch (_tab)
            {
                case "exit": body = BuildExitTab(); break;
                case "risk": body = BuildRiskTab(); break;
                case "advanced": body = BuildAdvancedTab(); break;
                case "quant": body = BuildQuantTab(); break;
                default: body = BuildEntryTab(); break;
            }
            _tabBody.Child = body;
            ScaleFonts(body);
            SyncFilterPickers();
            SyncSetupFromModel();
        }

        private void SyncSetupFromModel()
        {
            // The previous value is restored rather than set to false, so a nested sync inside an
            // outer one leaves the outer guard in place.
            bool was = _syncing;
            _syncing = true;
            // Setting slider values here raises ValueChanged. The handlers see _syncing and return
            // instead of writing back.
            foreach (Action sync in _syncers) sync();
            _syncing = was;
        }

        private void SetupChanged()
        {
            // Ignores changes that a syncer caused.
            if (_syncing) return;
            // Normalized brings the setup back within the test-day limit and the session length.
            // The resync that follows shows any corrected values in the controls.
            _s.Setup = _s.Setup.Normalized(MaxTestDays, SessionMinutes);
            SyncSetupFromModel();
            RefreshSentence();
            UpdateStatus();
            RaiseSettingsChanged();
        }

        private void RefreshStrategyCard()
        {
            if (_strategyNameText == null) return;
            // Whether a strategy is chosen depends only on _config. A chosen strategy without a
            // name shows as "Unnamed strategy".
            bool chosen = !string.IsNullOrWhiteSpace(_config);
            _strategyNameText.Text = chosen ? (string.IsNullOrWhiteSpace(_name) ? "Unnamed strategy" : _name) : "No strategy chosen";
            _strategyNoteText.Text = chosen ? "The alerts of this strategy are the entries that are tested." : "Choose the strategy whose alerts are to be tested.";
            _changeStrategyButton.Content = chosen ? "Change…" : "Choose…";
            // With no strategy chosen the run buttons are disabled. StartTest repeats the check
            // for callers of RunNow.
            _buyButton.IsEnabled = chosen;
            _sellButton.IsEnabled = chosen;
        }

        /// <summary>What this test will run, after this OddsMaker applies its fixed answers to the shared setup.</summary>
        public OmSetup EffectiveSetup(OmMode mode)
        {
            // Works on a clone, so the quant overrides never reach the shared setup. For example,
            // with MaxTestDays 60 and QuantLongest on, the run uses 60 days whatever the slider
            // holds.
            OmSetup s = _s.Setup.Clone();
            if (mode == OmMode.Quant)
            {
                if (_s.QuantLongest) s.TestDays = MaxTestDays;
                // Zero minutes after the open and zero before the close opens the entry window to
                // the whole session.
                if (_s.QuantWideOpen) { s.EntryStartMinutes = 0; s.EntryEndMinutes = 0; }
            }
            return s.Normalized(MaxTestDays, SessionMinutes);
        }

        private void RefreshSentence()
        {
            if (_sentenceText == null) return;
            // The sentence describes the effective setup, so in quant mode it shows the overridden
            // days and window.
            _sentenceText.Text = EffectiveSetup(_s.Mode).Sentence(_name, MarketOpen, MarketClose);
        }

        private void StartTest(bool isLong)
        {
            if (string.IsNullOrWhiteSpace(_config))
            {
                ShowToast("Choose a strategy first.");
                return;
            }
            // The direction is stored on the shared setup so it is kept with the settings. It is
            // also set on the copy handed to the run.
            _s.Setup.Long = isLong;
            OmSetup setup = EffectiveSetup(_s.Mode);
            setup.Long = isLong;
            RaiseSettingsChanged();
            // The run itself is left to RunRequested's handler, which receives the effective setup
            // and the mode.
            RunRequested?.Invoke(setup, _s.Mode);
        }

        /// <summary>
        /// A way to start a run from outside the view, going through the same strategy check.
        /// </summary>
        public void RunNow(bool isLong) => StartTest(isLong);

        /// <summary>
        /// An unknown key leaves no tab radio checked, and the body falls back to Entry.
        /// </summary>
        public void SelectSetupTab(string key)
        {
            _tab = key;
            BuildSetupTabs();
        }

        //---------------------------------------------------------------- entry

        private UIElement BuildEntryTab()
        {
            StackPanel page = new StackPanel();

            StackPanel when = new StackPanel();
            when.Children.Add(Label("WHEN THE STRATEGY MAY ENTER"));
            TextBlock windowText = new TextBlock { FontSize = 13, Margin = new Thickness(0, 0, 0, 10) };
            when.Children.Add(windowText);

            // The start slider holds minutes after the open and stops one minute short of the
            // close. Math.Max keeps its maximum at least 1 for an empty session.
            Slider startSlider = NewSlider(0, Math.Max(1, SessionMinutes - 1));
            // The end slider is mirrored: its value is SessionMinutes minus EntryEndMinutes, so
            // the slider reads as clock time. With a 390-minute session and 30 minutes before
            // close, it sits at 360.
            Slider endSlider = NewSlider(0, SessionMinutes);
            when.Children.Add(SliderRow("Start", startSlider, out TextBlock startValue));
            when.Children.Add(SliderRow("End", endSlider, out TextBlock endValue));

            // The window within the session, drawn in proportion.
            Grid bar = new Grid { Height = 6, Margin = new Thickness(0, 10, 0, 0) };
            Border track = new Border { CornerRadius = new CornerRadius(3) };
            track.SetResourceReference(Border.BackgroundProperty, "LineHoverBrush");
            bar.Children.Add(track);
            Grid marks = new Grid();
            ColumnDefinition before = new ColumnDefinition();
            ColumnDefinition inside = new ColumnDefinition();
            ColumnDefinition after = new ColumnDefinition();
            marks.ColumnDefinitions.Add(before);
            marks.ColumnDefinitions.Add(inside);
            marks.ColumnDefinitions.Add(after);
            Border window = new Border { CornerRadius = new CornerRadius(3) };
            window.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            Grid.SetColumn(window, 1);
            marks.Children.Add(window);
            bar.Children.Add(marks);
            when.Children.Add(bar);

            Grid hours = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            // Both labels sit in one grid cell; the close label is pushed to the right edge.
            TextBlock open = Muted(MarketOpen.ToString("h:mm tt", CultureInfo.CurrentCulture), 10);
            TextBlock close = Muted(MarketClose.ToString("h:mm tt", CultureInfo.CurrentCulture), 10);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            hours.Children.Add(open);
            hours.Children.Add(close);
            when.Children.Add(hours);

            TextBlock wideNote = new TextBlock { Style = S("Om.Note"), Margin = new Thickness(0, 8, 0, 0) };
            when.Children.Add(wideNote);

            page.Children.Add(Card(when));

            // How far back
            StackPanel history = new StackPanel();
            history.Children.Add(Label("HOW FAR BACK"));
            // The mode is captured when the tab is built. The syncer below uses this value, not
            // the current mode.
            bool quant = _s.Mode == OmMode.Quant;
            CheckBox longest = null;
            CheckBox wideOpen = null;
            // Test days run from 1 to MaxTestDays, with at least 1 as the maximum.
            Slider days = NewSlider(1, Math.Max(1, MaxTestDays));
            Grid daysRow = SliderRow("Test days", days, out TextBlock daysValue);
            if (quant)
            {
                longest = new CheckBox { Style = S("Mc.Check"), Content = "The longest period the server has (" + MaxTestDays + " days)", Margin = new Thickness(0, 0, 0, 8), Focusable = false };
                // Click is raised by user action, not when a syncer sets IsChecked, so these
                // handlers need no _syncing check. They write the quant flags on _s rather than on
                // the setup.
                longest.Click += delegate { _s.QuantLongest = longest.IsChecked == true; SetupChanged(); };
                history.Children.Add(longest);
                wideOpen = new CheckBox { Style = S("Mc.Check"), Content = "The whole session open for entries, so the time-of-day bins are honest", Margin = new Thickness(0, 0, 0, 8), Focusable = false };
                wideOpen.Click += delegate { _s.QuantWideOpen = wideOpen.IsChecked == true; SetupChanged(); };
                history.Children.Add(wideOpen);
            }
            history.Children.Add(daysRow);
            page.Children.Add(Card(history));

            // The cast truncates any fractional slider value.
            startSlider.ValueChanged += delegate { if (_syncing) return; _s.Setup.EntryStartMinutes = (int)startSlider.Value; SetupChanged(); };
            // Converts the mirrored slider back to minutes before close: a value of 360 in a
            // 390-minute session stores 30.
            endSlider.ValueChanged += delegate { if (_syncing) return; _s.Setup.EntryEndMinutes = (int)(SessionMinutes - endSlider.Value); SetupChanged(); };
            days.ValueChanged += delegate { if (_syncing) return; _s.Setup.TestDays = (int)days.Value; SetupChanged(); };

            // Runs on every sync and shows the stored setup. In quant mode the overrides are shown
            // by disabling controls and by the texts, not by changing the stored values.
            _syncers.Add(() =>
            {
                OmSetup s = _s.Setup;
                startSlider.Value = s.EntryStartMinutes;
                endSlider.Value = SessionMinutes - s.EntryEndMinutes;
                startValue.Text = OmSetup.ClockAfterOpen(MarketOpen, s.EntryStartMinutes);
                endValue.Text = MarketClose.AddMinutes(-s.EntryEndMinutes).ToString("h:mm tt", CultureInfo.CurrentCulture);
                windowText.Text = startValue.Text + "  to  " + endValue.Text;

                // With the whole session open, the window sliders are locked and the note explains
                // why.
                bool wide = quant && _s.QuantWideOpen;
                startSlider.IsEnabled = !wide;
                endSlider.IsEnabled = !wide;
                wideNote.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
                wideNote.Text = !wide ? "" : "Quant mode opens the whole session (" + MarketOpen.ToString("h:mm tt", CultureInfo.CurrentCulture) + " to " + MarketClose.ToString("h:mm tt", CultureInfo.CurrentCulture) + "). Turn that off under Test period to choose a window.";

                double total = Math.Max(1, SessionMinutes);
                // Weights for 390 minutes, start 30 and end 60 come out as 0.077, 0.769 and 0.154.
                // Math.Max keeps each weight positive, since GridLength throws on a negative value
                // when start plus end exceed the session.
                before.Width = new GridLength(Math.Max(0.0001, s.EntryStartMinutes / total), GridUnitType.Star);
                inside.Width = new GridLength(Math.Max(0.0001, (total - s.EntryStartMinutes - s.EntryEndMinutes) / total), GridUnitType.Star);
                after.Width = new GridLength(Math.Max(0.0001, s.EntryEndMinutes / total), GridUnitType.Star);

                // longest and wideOpen exist only when quant was true at build time.
                if (quant)
                {
                    longest.IsChecked = _s.QuantLongest;
                    wideOpen.IsChecked = _s.QuantWideOpen;
                }
                days.Value = s.TestDays;
                days.IsEnabled = !quant || !_s.QuantLongest;
                // With the longest period on, the days label shows MaxTestDays while the disabled
                // slider still shows the stored TestDays.
                daysValue.Text = (quant && _s.QuantLongest ? MaxTestDays : s.TestDays) + " days";
            });

            return page;
        }

        //---------------------------------------------------------------- exit

        private UIElement BuildExitTab()
        {
            StackPanel page = new StackPanel();
            StackPanel exit = new StackPanel();
            exit.Children.Add(Label("CLOSE THE TRADE"));

            // Builds one exit choice: a radio with its value on the first row and its slider
            // across the second. It also registers a syncer that checks the radio and enables the
            // slider only for the selected kind.
            Func<OmExitKind, string, Slider, TextBlock, Grid> row = (kind, caption, slider, value) =>
            {
                RadioButton radio = new RadioButton
                {
                    Style = S("Mc.Radio"),
                    Content = caption,
                    GroupName = "OmExitKind",
                    Focusable = false,
                    Margin = new Thickness(0, 0, 0, 4)
                };
                AutomationProperties.SetAutomationId(radio, "Exit" + kind);
                // Checked also fires when a syncer sets IsChecked to true, so the _syncing guard
                // is needed here.
                radio.Checked += delegate { if (_syncing) return; _s.Setup.ExitKind = kind; SetupChanged(); };

                Grid line = new Grid { Margin = new Thickness(0, 0, 0, 14) };
                line.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                line.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.Children.Add(radio);
                value.HorizontalAlignment = HorizontalAlignment.Right;
                Grid.SetColumn(value, 1);
                line.Children.Add(value);
                Grid.SetRow(slider, 1);
                Grid.SetColumnSpan(slider, 2);
                line.Children.Add(slider);

                _syncers.Add(() =>
                {
                    radio.IsChecked = _s.Setup.ExitKind == kind;
                    slider.IsEnabled = _s.Setup.ExitKind == kind;
                    // Unselected kinds show their value at half opacity.
                    value.Opacity = _s.Setup.ExitKind == kind ? 1 : 0.5;
                });
                return line;
            };

            // Minutes after entry start at 1. Math.Max keeps the slider's range at least 1 to 2
            // for a very short session.
            Slider afterSlider = NewSlider(1, Math.Max(2, SessionMinutes));
            // Mirrored like the entry end slider: the value is SessionMinutes minus
            // MinutesBeforeClose, read as a clock time.
            Slider todSlider = NewSlider(0, SessionMinutes);
            Slider daysAheadSlider = NewSlider(0, Math.Max(1, MaxTestDays));

            TextBlock afterValue = new TextBlock { FontWeight = FontWeights.SemiBold };
            exit.Children.Add(row(OmExitKind.MinutesAfterEntry, "A number of minutes after the entry", afterSlider, afterValue));
            TextBlock todValue = new TextBlock { FontWeight = FontWeights.SemiBold };
            exit.Children.Add(row(OmExitKind.TimeOfDay, "A time of day", todSlider, todValue));
            TextBlock aheadValue = new TextBlock { FontWeight = FontWeights.SemiBold };
            TextBlock aheadCloseValue = new TextBlock { FontWeight = FontWeights.SemiBold };
            exit.Children.Add(row(OmExitKind.FutureOpen, "The open of a later day", daysAheadSlider, aheadValue));
            // The later-open and later-close rows edit the same DaysAhead field, so both sliders
            // move together when a sync runs.
            Slider daysAheadCloseSlider = NewSlider(0, Math.Max(1, MaxTestDays));
            exit.Children.Add(row(OmExitKind.FutureClose, "The close of a later day", daysAheadCloseSlider, aheadCloseValue));

            afterSlider.ValueChanged += delegate { if (_syncing) return; _s.Setup.MinutesAfterEntry = (int)afterSlider.Value; SetupChanged(); };
            todSlider.ValueChanged += delegate { if (_syncing) return; _s.Setup.MinutesBeforeClose = (int)(SessionMinutes - todSlider.Value); SetupChanged(); };
            daysAheadSlider.ValueChanged += delegate { if (_syncing) return; _s.Setup.DaysAhead = (int)daysAheadSlider.Value; SetupChanged(); };
            daysAheadCloseSlider.ValueChanged += delegate { if (_syncing) return; _s.Setup.DaysAhead = (int)daysAheadCloseSlider.Value; SetupChanged(); };

            // Maps 0 to "Tomorrow", 1 to "The day after tomorrow", and 3 to "Tomorrow + 3 days".
            Func<int, string> daysText = d => d == 0 ? "Tomorrow" : d == 1 ? "The day after tomorrow" : "Tomorrow + " + d + " days";
            _syncers.Add(() =>
            {
                OmSetup s = _s.Setup;
                afterSlider.Value = s.MinutesAfterEntry;
                // Singular only for exactly 1 minute.
                afterValue.Text = s.MinutesAfterEntry + (s.MinutesAfterEntry == 1 ? " minute" : " minutes");
                todSlider.Value = SessionMinutes - s.MinutesBeforeClose;
                todValue.Text = MarketClose.AddMinutes(-s.MinutesBeforeClose).ToString("h:mm tt", CultureInfo.CurrentCulture);
                daysAheadSlider.Value = s.DaysAhead;
                daysAheadCloseSlider.Value = s.DaysAhead;
                aheadValue.Text = daysText(s.DaysAhead);
                aheadCloseValue.Text = daysText(s.DaysAhead);
            });

            page.Children.Add(Card(exit));
            return page;
        }
    }
}
