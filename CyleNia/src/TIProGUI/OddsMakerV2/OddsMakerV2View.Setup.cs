/*
 * Builds the OddsMaker's setup panel and handles the view's dock and link overlays, theme and font
 * changes, and disposal. BuildSetup lays out the strategy card, the setup picture, a tab bar with
 * an empty body, and the run buttons, then BuildSetupTabs fills the bar for the current mode and
 * BuildSetupBody builds the chosen tab and pushes the model's values into it. SetupChanged
 * normalizes the model and re-syncs the controls, with the _syncing flag stopping the sync from
 * feeding back into itself. Theme and font events from the process-wide services are posted to the
 * dispatcher and ignored once Dispose has run. StartTest works out the effective setup and hands
 * it out through RunRequested.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Drawing.Printing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The OddsMaker as one window: the strategy, every setting of the test and the results below,
    /// drawn on the <c>Mc.*</c> resources, with the fonts and colours following the shell's settings.
    /// </summary>
    public partial class OddsMakerV2View : UserControl, IDisposable
    {
        /// <summary>
        /// The dock picker, shown over this window: the status first, then the choices grouped —
        /// choices that move the window, then the ones that copy it.
        /// </summary>
        public void ShowDockPicker(string status, IReadOnlyList<DockMenuItem> items)
        {
            // A null status shows as empty text.
            DockStatus.Text = status ?? "";
            // Cleared first so each call shows only the new choices, not those of an earlier call.
            DockChoices.Children.Clear();
            // Holds the group of the previous item, and a heading is added whenever it changes.
            // Items are expected grouped: Move, Move, Copy gives two headings, but Move, Copy,
            // Move gives three.
            DockGroup? group = null;
            foreach (DockMenuItem item in items)
            {
                if (group != item.Group)
                {
                    // Move gets the move heading and any other group the copy heading. The first
                    // heading has no top margin; later ones are pushed down by ExploreTop.
                    DockChoices.Children.Add(new TextBlock
                    {
                        Text = item.Group == DockGroup.Move ? "MOVE THIS WINDOW" : "COPY THIS WINDOW",
                        Style = (Style)FindResource("Mc.SectionLabel"),
                        Margin = new Thickness(0, group == null ? 0 : ExploreTop, 0, 6),
                    });
                    group = item.Group;
                }
                // Each click handler captures its own item, so a button reports the choice it
                // shows.
                DockMenuItem chosen = item;
                Button button = new Button
                {
                    Content = item.Label,
                    Style = (Style)FindResource("Mc.Button"),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 4),
                    Padding = new Thickness(12, 8, 12, 8),
                };
                // The layer is hidden before DockChosen is raised, so the picker closes even with
                // no subscriber.
                button.Click += (s, e) =>
                {
                    DockLayer.Visibility = Visibility.Collapsed;
                    DockChosen?.Invoke(chosen);
                };
                DockChoices.Children.Add(button);
            }
            // Shown only after the whole list is built.
            DockLayer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Cancelling just hides the layer and raises no event.
        /// </summary>
        private void DockCancel_Click(object sender, RoutedEventArgs e)
        {
            DockLayer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Clicking the scrim closes the picker the same way as Cancel, without a choice.
        /// </summary>
        private void DockScrim_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DockLayer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The link-channel picker, shown over this window.
        /// </summary>
        public void ShowLinkPicker(string status, IReadOnlyList<LinkChannelChoice> items)
        {
            // The link overlay does its own layout and closing; this view only forwards its
            // events.
            linkOverlay.Show(status, items);
        }

        public void HideLinkPicker()
        {
            linkOverlay.Close();
        }

        /// <summary>
        /// Passes the overlay's choice on to whoever listens on LinkChosen.
        /// </summary>
        private void LinkOverlay_Chosen(LinkChannelChoice choice)
        {
            LinkChosen?.Invoke(choice);
        }

        private void LinkOverlay_ManageRequested()
        {
            LinkManageRequested?.Invoke();
        }

        // ---- Theme (the shared theme, or this window's own choice if it has one) ----

        public ModernPalette ThemePalette => ModernThemeService.PaletteFor(Resources);

        public bool HasOwnTheme => ModernThemeService.HasOwn(Resources);

        public string OwnThemeName => ModernThemeService.OwnPalette(Resources)?.Name;

        /// <summary>
        /// Null when there is no own accent, or when ModernAccent.Of finds no named accent for the
        /// colour.
        /// </summary>
        public string OwnAccentName => ModernThemeService.OwnAccent(Resources) is Color a
            ? ModernAccent.Of(a)?.Name
            : null;

        /// <summary>
        /// Converts the WPF brush colour channel by channel, alpha included. If BgBrush is missing
        /// or not a solid brush, a fixed opaque colour is returned instead.
        /// </summary>
        public System.Drawing.Color BackgroundColor => TryFindResource("BgBrush") is SolidColorBrush b
            ? System.Drawing.Color.FromArgb(b.Color.A, b.Color.R, b.Color.G, b.Color.B)
            : System.Drawing.Color.FromArgb(5, 8, 11);

        /// <summary>
        /// Own either because a copy exists or because "this window" was chosen before any copy was
        /// made.
        /// </summary>
        public bool ThemeScopeIsOwn => HasOwnTheme || _scopeOwnChoice;

        /// <summary>Picked in this window's own Themes menu: into its own copy when it has one,
        /// otherwise — when the switch said "this window" — into a copy, else the shared theme.</summary>
        public void ChooseTheme(ModernPalette palette)
        {
            // A null palette or the one already in use changes nothing and raises no event.
            if (palette == null || palette == ThemePalette) return;
            // An existing own copy keeps its accent; a pending "this window" choice starts a copy
            // with the accent now in force; otherwise the shared theme changes for every window.
            if (HasOwnTheme)
                ModernThemeService.SetOwn(Resources, palette, ModernThemeService.OwnAccent(Resources));
            else if (_scopeOwnChoice)
                ModernThemeService.SetOwn(Resources, palette, ModernThemeService.AccentFor(Resources));
            else
                ModernThemeService.Set(palette);
            // Repaints and reports the settings as changed after any of the three branches.
            ThemeApplied();
        }

        /// <summary>The "Set this window's own theme?" choice: the own copy is made now (current
        /// theme and accent) or thrown away now.</summary>
        public void SetThemeScope(bool own)
        {
            // Stored before the early return, so ThemeScopeIsOwn follows the choice even when
            // nothing else changes.
            _scopeOwnChoice = own;
            // Already in the wanted state: no copy is made or thrown away and no event is raised.
            if (own == HasOwnTheme) return;
            // The copy starts from the current palette and accent, so the window's look does not
            // jump.
            if (own) ModernThemeService.SetOwn(Resources, ThemePalette, ModernThemeService.AccentFor(Resources));
            else ModernThemeService.ClearOwn(Resources);
            ThemeApplied();
        }

        /// <summary>Put this window's own colour copy on exactly what the layout's own-theme record
        /// says; unknown names mean no own theme.</summary>
        public void SetOwnTheme(string paletteName, string accentName)
        {
            // Matched on the trimmed name, ignoring case, either as it stands or against the
            // palette name with spaces removed: a palette named "A B" is found by "a b" or "AB".
            ModernPalette palette = string.IsNullOrWhiteSpace(paletteName)
                ? null
                : ModernPalette.All.FirstOrDefault(p =>
                      string.Equals(p.Name, paletteName.Trim(), StringComparison.OrdinalIgnoreCase)
                      || string.Equals(p.Name.Replace(" ", ""), paletteName.Trim(), StringComparison.OrdinalIgnoreCase));
            // Accents only match on the trimmed name ignoring case; spaces are not stripped.
            ModernAccent accent = string.IsNullOrWhiteSpace(accentName)
                ? null
                : ModernAccent.All.FirstOrDefault(a => string.Equals(a.Name, accentName.Trim(), StringComparison.OrdinalIgnoreCase));
            // Names that match nothing pass null, or an empty Color?, on to SetOwn.
            ModernThemeService.SetOwn(Resources, palette, accent is null ? new Color?() : accent.Color);
            // Unlike ThemeApplied, no settings-changed event is raised here.
            RefreshColors();
        }

        private void ThemeApplied()
        {
            RefreshColors();
            RaiseSettingsChanged();
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // The service is process-wide, so the work is posted to this view's dispatcher, and
            // _disposed is checked when it runs because Dispose may come between posting and
            // running.
            Dispatcher.BeginInvoke((Action)(() => { if (!_disposed) RefreshColors(); }));
        }

        private void OnFontChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (_disposed) return;
                // Fonts are applied before colours are refreshed.
                ApplyFont();
                RefreshColors();
            }));
        }

        private void RefreshColors()
        {
            // A disposed view is not repainted.
            if (_disposed) return;
            // Each control type is found by its own walk of the visual tree; charts, calendar
            // months and equity curves all repaint from the current resources.
            foreach (OmChart chart in Descendants<OmChart>(this))
                chart.RefreshTheme();
            foreach (OmCalendarMonth month in Descendants<OmCalendarMonth>(this))
                month.InvalidateVisual();
            if (_picture != null)
                _picture.RefreshTheme();
            foreach (OmEquityCurve curve in Descendants<OmEquityCurve>(this))
                curve.RefreshTheme();
            // The breakdown tables are rebuilt so they pick up the new colours.
            if (!_buildingBody && _resultTab == "breakdown" && _run != null && _equity != null
                && _resultScroll != null && _resultScroll.Content != null)
                BuildResultBody();
            // Raised last, after this view's own controls have been refreshed.
            ColorsChanged?.Invoke();
        }

        // ---- Fonts ----

        private void ScaleFonts(DependencyObject root)
        {
            // Drops scalers whose tree is gone and any earlier scaler for the same root, so a
            // rebuilt tab body is not scaled twice.
            _scalers.RemoveAll(s => !s.Alive || s.IsFor(root));
            OmFontScaler scaler = new OmFontScaler(root);
            _scalers.Add(scaler);
            // Applied at once so the new body starts at the current font size.
            scaler.Apply(Resources);
        }

        private void ApplyFont()
        {
            // Dead scalers are pruned before each pass, keeping the list from growing with rebuilt
            // tabs.
            _scalers.RemoveAll(s => !s.Alive);
            foreach (OmFontScaler scaler in _scalers)
                scaler.Apply(Resources);
        }

        /// <summary>Scalers still aiming at a live tree.</summary>
        internal int LiveFontScalers => _scalers.Count(s => s.Alive);

        // ---- Small builders ----

        private static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
        {
            // A null root yields nothing.
            if (root == null) yield break;
            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                // Depth-first, parent before its children; the root itself is never yielded, and a
                // match nested inside another match is yielded too.
                if (child is T typed) yield return typed;
                foreach (T deeper in Descendants<T>(child)) yield return deeper;
            }
        }


        // ---- Lifecycle ----

        public void Dispose()
        {
            // Safe to call twice; only the first call does the teardown.
            if (_disposed) return;
            // Set first so callbacks already queued on the dispatcher see it and do nothing.
            _disposed = true;
            // Stop listening to the process-wide stores, and stop the clocks: left running they
            // keep the whole view alive through their ticks.
            OmRecentStore.Changed -= OnRecentChanged;
            // The toast and progress timers are always stopped; the market timer only if one was
            // made.
            _toastTimer.Stop();
            _progressTimer.Stop();
            _marketTimer?.Stop();
            DetachColorLock();
            DisposeStockChart();
            // Unsubscribing and unregistering Resources lets the theme and font services drop this
            // view.
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.Unregister(Resources);
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Unregister(Resources);
        }

        // ---- Setup (strategy card, then the settings tabs, then the run buttons) ----

        private Style S(string key) => (Style)FindResource(key);

        /// <summary>
        /// Default size 12. The foreground is a resource reference so it follows theme changes.
        /// </summary>
        private TextBlock Muted(string text, double size = 12)
        {
            TextBlock block = new TextBlock
            {
                Text = text,
                FontSize = size,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center
            };
            block.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            return block;
        }

        private TextBlock Label(string text) => new TextBlock
        {
            Text = text,
            Style = S("Om.Label"),
            Margin = new Thickness(0, 0, 0, 4),
            TextWrapping = TextWrapping.Wrap
        };

        /// <summary>
        /// Without a margin the card gets 12 below it.
        /// </summary>
        private Border Card(UIElement child, Thickness? margin = null) => new Border
        {
            Style = S("Om.Card"),
            Margin = margin ?? new Thickness(0, 0, 0, 12),
            Child = child
        };

        /// <summary>
        /// Rebuilds the whole panel from scratch, replacing every stored control reference.
        /// </summary>
        private void BuildSetup()
        {
            // Clearing avoids a second copy of the panel when this runs again.
            SetupHost.Children.Clear();

            // Strategy card: name, note, the Change… button + the phrase naming the whole test.
            Grid strategyRow = new Grid();
            // The name column takes the spare width and the button only what it needs.
            strategyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            strategyRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel nameCol = new StackPanel();
            nameCol.Children.Add(Label("STRATEGY"));
            // Long strategy names are cut with an ellipsis instead of pushing the button away.
            _strategyNameText = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            nameCol.Children.Add(_strategyNameText);
            _strategyNoteText = new TextBlock { Style = S("Om.Note"), Margin = new Thickness(0, 2, 0, 0) };
            nameCol.Children.Add(_strategyNoteText);
            strategyRow.Children.Add(nameCol);

            // Not focusable, so clicking it leaves keyboard focus where it was.
            _changeStrategyButton = new Button
            {
                Content = "Change…",
                Style = S("Mc.Button"),
                Padding = new Thickness(14, 6, 14, 6),
                VerticalAlignment = VerticalAlignment.Center,
                Focusable = false
            };
            _changeStrategyButton.Click += (s, e) => ChangeStrategyRequested?.Invoke();
            // Automation ids give UI tests a fixed handle on the buttons and tabs.
            System.Windows.Automation.AutomationProperties.SetAutomationId(_changeStrategyButton, "ChangeStrategy");
            Grid.SetColumn(_changeStrategyButton, 1);
            strategyRow.Children.Add(_changeStrategyButton);

            StackPanel strategyCard = new StackPanel();
            strategyCard.Children.Add(strategyRow);
            // Starts collapsed; RefreshSentence fills in its text.
            _sentenceText = new TextBlock
            {
                Margin = new Thickness(0, 12, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                Visibility = Visibility.Collapsed
            };
            strategyCard.Children.Add(_sentenceText);
            SetupHost.Children.Add(Card(strategyCard));

            // The picture of the setup, under the strategy card.
            SetupHost.Children.Add(BuildVisualSetup());

            // Settings box.
            TextBlock tabHeading = new TextBlock
            {
                Text = "ALL SETTINGS",
                Style = S("Om.Label"),
                Margin = new Thickness(0, 6, 0, 6)
            };
            SetupHost.Children.Add(tabHeading);

            Border tabLine = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Margin = new Thickness(0, 0, 0, 12)
            };
            tabLine.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            _tabBar = new StackPanel { Orientation = Orientation.Horizontal };
            tabLine.Child = _tabBar;
            SetupHost.Children.Add(tabLine);
            // Kept so StyleSetupTabLine can restyle the line when the tabs are rebuilt.
            _setupTabLine = tabLine;

            // Left empty here; BuildSetupBody puts the chosen tab's controls into it.
            _tabBody = new Border();
            SetupHost.Children.Add(_tabBody);

            // Run buttons + the Practical/Quant note.
            Grid actionRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actionRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _modeNote = new TextBlock
            {
                Style = S("Om.Note"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };
            actionRow.Children.Add(_modeNote);

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // The buy and sell labels are set by BuildSetupTabs, since they depend on the mode.
            _buyButton = new Button
            {
                Style = S("Mc.PrimaryButton"),
                Padding = new Thickness(22, 8, 22, 8),
                Margin = new Thickness(0, 0, 8, 0),
                Focusable = false
            };
            _sellButton = new Button
            {
                Style = S("Mc.PrimaryButton"),
                Padding = new Thickness(22, 8, 22, 8),
                Focusable = false
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(_buyButton, "RunBuy");
            System.Windows.Automation.AutomationProperties.SetAutomationId(_sellButton, "RunSell");
            // Buy runs long and sell runs short.
            _buyButton.Click += (s, e) => StartTest(true);
            _sellButton.Click += (s, e) => StartTest(false);
            buttons.Children.Add(_buyButton);
            buttons.Children.Add(_sellButton);
            Grid.SetColumn(buttons, 1);
            actionRow.Children.Add(buttons);
            SetupHost.Children.Add(actionRow);

            // Runs after the note and buttons exist, since it writes their text;
            // RefreshStrategyCard then enables the buttons only when a strategy is set.
            BuildSetupTabs();
            RefreshStrategyCard();
            RefreshSentence();
        }

        private void BuildSetupTabs()
        {
            // Does nothing until BuildSetup has made the tab bar.
            if (_tabBar == null) return;
            bool quant = (_s.Mode == OmMode.Quant);
            // The quant tab only exists in Quant mode, so a stored "quant" tab falls back to Entry
            // in Practical mode.
            if (!quant && _tab == "quant") _tab = "entry";
            (string key, string label)[] items = quant
                ? new[] { ("entry", "Entry"), ("exit", "Timed exit"), ("risk", "Risk"), ("advanced", "Advanced exit"), ("quant", "Quant checks") }
                : new[] { ("entry", "Entry"), ("exit", "Timed exit"), ("risk", "Risk management"), ("advanced", "Advanced exit") };

            _tabBar.Children.Clear();
            StyleSetupTabLine();
            foreach ((string key, string label) in items)
            {
                // IsChecked is set before the Checked handler is attached, so building the tabs
                // does not rebuild the body once per tab; the body is built once after the loop.
                RadioButton tab = new RadioButton
                {
                    Style = S(NewLayouts ? "Om.Segment" : "Mc.Tab"),
                    Content = SetupTabLabel(key, label),
                    GroupName = "OmSetupTab",
                    Focusable = false,
                    IsChecked = (key == _tab)
                };
                System.Windows.Automation.AutomationProperties.SetAutomationId(tab, "Tab" + key);
                // Picking a tab remembers its key and rebuilds only the body, not the bar.
                tab.Checked += (s, e) =>
                {
                    _tab = key;
                    BuildSetupBody();
                };
                _tabBar.Children.Add(tab);
            }
            BuildSetupBody();

            // The quant note quotes MaxTestDays as the length of the single run.
            string note = quant
                ? "Runs once over the longest period (" + MaxTestDays + " days), then cuts 14- and 30-day windows out of it by date and judges the result."
                : "Runs the strategy once over the test days and shows the OddsMaker's numbers, curves, calendar and breakdowns.";
            if (_modeNote != null)
                _modeNote.Text = note;
            // Both run buttons are made together in BuildSetup, so checking the buy button covers
            // the sell one.
            if (_buyButton != null)
            {
                _buyButton.Content = quant ? "Quant test · Buy" : "Simulate Buy";
                _sellButton.Content = quant ? "Quant test · Sell" : "Simulate Sell";
            }
        }

        private void BuildSetupBody()
        {
            if (_tabBody == null) return;
            // The tab builders register syncers and pickers for the controls they create, so those
            // for the old tab are dropped first.
            _syncers.Clear();
            _pickers.Clear();

            UIElement body;
            // Any unknown key builds the Entry tab.
            switch (_tab)
            {
                case "exit": body = BuildExitTab(); break;
                case "risk": body = BuildRiskTab(); break;
                case "advanced": body = BuildAdvancedTab(); break;
                case "quant": body = BuildQuantTab(); break;
                default: body = BuildEntryTab(); break;
            }

            _tabBody.Child = body;
            if (UseBottomBar) FitChoicesToWidth(body);
            ScaleFonts(body);
            SyncFilterPickers();
            // Syncing comes last, once the new controls and their syncers exist.
            SyncSetupFromModel();
        }

        // ---- Setup state ----

        private void SyncSetupFromModel()
        {
            // The previous flag is saved and restored so nested syncs do not switch it off early.
            bool was = _syncing;
            _syncing = true;
            // While syncing, control updates that call SetupChanged are ignored, so pushing values
            // in does not loop back into the model.
            foreach (var sync in _syncers) sync();
            _syncing = was;
        }

        private void SetupChanged()
        {
            // Ignored while the controls are being filled from the model.
            if (_syncing) return;
            // Normalized against the longest test period and the session length, then pushed back
            // so the controls show any corrected values.
            _s.Setup = _s.Setup.Normalized(MaxTestDays, SessionMinutes);
            SyncSetupFromModel();
            RefreshSentence();
            UpdateStatus();
            RaiseSettingsChanged();
        }

        private void RefreshStrategyCard()
        {
            if (_strategyNameText == null) return;
            // A strategy counts as chosen when _config is not blank; a chosen strategy with a
            // blank name shows as "Unnamed strategy".
            bool has = !string.IsNullOrWhiteSpace(_config);
            _strategyNameText.Text = has ? (string.IsNullOrWhiteSpace(_name) ? "Unnamed strategy" : _name) : "No strategy chosen";
            _strategyNoteText.Text = has
                ? "The alerts of this strategy are the entries that are tested."
                : "Choose the strategy whose alerts are to be tested.";
            _changeStrategyButton.Content = has ? "Change…" : "Choose…";
            // Runs cannot start without a strategy.
            _buyButton.IsEnabled = has;
            _sellButton.IsEnabled = has;
        }

        /// <summary>The settings the coming run judges with: normally exactly what the tabs say, but a
        /// quant test takes the longest period and wide-open entry hours when asked to.</summary>
        public OmSetup EffectiveSetup(OmMode mode)
        {
            // Worked on a clone so the quant overrides never change the settings the tabs show.
            OmSetup setup = _s.Setup.Clone();
            if (mode == OmMode.Quant)
            {
                // Each override applies only in Quant mode and only when its option is on.
                if (_s.QuantLongest) setup.TestDays = MaxTestDays;
                if (_s.QuantWideOpen) { setup.EntryStartMinutes = 0; setup.EntryEndMinutes = 0; }
            }
            // Normalized like the model, so the run sees the same corrections the tabs would.
            return setup.Normalized(MaxTestDays, SessionMinutes);
        }

        private void RefreshSentence()
        {
            if (_sentenceText == null) return;
            // Built from the effective setup, so in Quant mode the sentence already shows the
            // longest period and open entry hours.
            _sentenceText.Text = EffectiveSetup(_s.Mode).Sentence(_name, MarketOpen, MarketClose);
            RefreshVisual();
        }

        // ---- Running ----

        private void StartTest(bool isLong, bool allColumns = false)
        {
            // Without a strategy a toast is shown and nothing is raised.
            if (string.IsNullOrWhiteSpace(_config))
            {
                ShowToast("Choose a strategy first.");
                return;
            }
            // The direction is saved in the model and set again on the copy after normalization.
            _s.Setup.Long = isLong;
            OmSetup setup = EffectiveSetup(_s.Mode);
            setup.Long = isLong;
            // All columns go only to this run's copy, never to the saved settings.
            if (allColumns) setup.Columns = CyleNia.ZenbeLio.OddsMakerColumnConfiguration.All;
            RaiseSettingsChanged();
            // Settings are reported first, then the run is handed out with the mode it was built
            // for.
            RunRequested?.Invoke(setup, _s.Mode);
        }

        /// <summary>Starts a run from outside the window, the way the Buy and Sell buttons do.</summary>
        public void RunNow(bool isLong) => StartTest(isLong);

        public void SelectSetupTab(string key)
        {
            _tab = key;
            // Rebuilds the bar and body; a quant key outside Quant mode falls back to Entry, and
            // any other unknown key leaves no tab checked while the Entry body is shown.
            BuildSetupTabs();
        }
    }
}
