using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View
    {
        // ---------------- alerts strip ----------------

        /// <summary>Load the saved display mode and list height and apply them. Called from the constructor.</summary>
        private void InitAlerts(string saved)
        {
            _alertState = AlertStripState.Load(saved);
            // The same minutes go to the list that filters the signals and to the strip that shows
            // the choice, so the two agree from the start.
            _alertList.RepeatMinutes = _alertState.RepeatMinutes;
            _alertStrip = new AlertStrip((Style)FindResource("Mc.Button"), (Style)FindResource("Cv.Menu"), (Style)FindResource("Cv.MenuItem"), (Style)FindResource("Cv.MenuSeparator"));
            _alertStrip.RepeatMinutes = _alertState.RepeatMinutes;
            AlertHost.Child = _alertStrip;
            _marquee = new AlertMarquee();
            TickerHost.Child = _marquee;
            // A click on an alert in either display centers the chart on its time.
            Action<ChartAlert> focus = alert => { if (alert.TimeT > 0) _canvas.CenterOnTime(alert.TimeT); };
            _alertStrip.AlertClicked += focus;
            _marquee.AlertClicked += focus;
            _marquee.MenuRequested += point =>
            {
                ContextMenu menu = BuildTickerMenu();
                menu.PlacementTarget = _marquee;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
                menu.IsOpen = true;
            };
            // The strip's own repeat choice and its close button.
            _alertStrip.RepeatChanged += ChooseRepeat;
            _alertStrip.CloseRequested += () => SetAlertMode(AlertDisplay.Off);

            AlertsBox.IsChecked = _alertState.On;
            // One handler serves both events so checking and unchecking both go through
            // SetAlertsVisible.
            RoutedEventHandler toggled = (s, e) => SetAlertsVisible(AlertsBox.IsChecked == true);
            AlertsBox.Checked += toggled;
            AlertsBox.Unchecked += toggled;

            // Dragging the splitter tunes the height.
            AlertSplitter.DragCompleted += (s, e) =>
            {
                // A zero height means the list is collapsed, so the last real height is kept;
                // otherwise it is kept within 60..600 pixels.
                if (AlertHost.ActualHeight > 0) _alertState.Height = Math.Max(60, Math.Min(600, AlertHost.ActualHeight));
                StateChanged?.Invoke();
            };
            // The list's cap depends on the window height, so it is worked out again on every
            // resize.
            SizeChanged += (s, e) => ApplyAlertLayout();

            ApplyAlertLayout();
        }

        /// <summary>Change how long a fired signal stays listed (the minutes choice) and show the result.</summary>
        private void ChooseRepeat(int minutes)
        {
            _alertState.RepeatMinutes = minutes;
            _alertList.RepeatMinutes = minutes;
            _alertStrip.RepeatMinutes = minutes;
            // Passing null redraws the list with the new time window and no highlighted rows.
            ShowAlerts(null);
            StateChanged?.Invoke();
        }

        /// <summary>The current display mode: off, in the ticker, or as a list.</summary>
        public AlertDisplay AlertMode { get { return _alertState.Mode; } }

        /// <summary>Show the signals in the ticker, as a list, or not at all, and remember it.</summary>
        public void SetAlertMode(AlertDisplay mode)
        {
            // Before the strip is built, or when the mode does not change, nothing happens, so no
            // extra feed restart or state save takes place.
            if (_alertStrip == null || mode == _alertState.Mode) return;
            _alertState.Mode = mode;
            if (mode != AlertDisplay.Off) _alertState.LastOn = mode; // what the checkbox brings back
            AlertsBox.IsChecked = _alertState.On;
            ApplyAlertLayout();
            FollowAlerts(_symbol); // starts the feed when on, stops it when off
            ShowAlerts(null);
            StateChanged?.Invoke();
        }

        /// <summary>Show the signals the way they were last on, or hide them.</summary>
        public void SetAlertsVisible(bool visible)
        {
            // Turning the alerts on brings back the last mode that was on, ticker or list, not a
            // fixed one.
            SetAlertMode(visible ? _alertState.LastOn : AlertDisplay.Off);
        }

        /// <summary>The display mode and the list height, as JSON.</summary>
        public string AlertsJson { get { return _alertState.Save(); } }

        /// <summary>The strip at the bottom of the chart, once there is one.</summary>
        public AlertStrip Alerts { get { return _alertStrip; } }

        /// <summary>The ticker above the chart, once there is one.</summary>
        public AlertMarquee Marquee { get { return _marquee; }  }

        /// <summary>Whether the alerts are showing at all, in any mode.</summary>
        public bool AlertsVisible { get { return _alertState.On; } }

        /// <summary>How many signals are listed now.</summary>
        public int AlertCount { get { return _alertList.Visible().Count; } }

        /// <summary>The ticker's right-click menu: show the alerts as a list, or hide them.</summary>
        public ContextMenu BuildTickerMenu()
        {
            var menu = new ContextMenu { Style = (Style)FindResource("Cv.Menu") };
            menu.Items.Add(Item("Show as a list under the chart", true, () => SetAlertMode(AlertDisplay.List)));
            menu.Items.Add(Item("Hide the alerts", true, () => SetAlertMode(AlertDisplay.Off)));
            return menu;
        }

        /// <summary>Show the ticker and the list as the mode says. With the list the chart keeps at least
        /// <see cref="ChartMinHeight"/>, and the list never takes more than half the window.</summary>
        private void ApplyAlertLayout()
        {
            // The ticker and the list are set separately; the mode decides which one shows.
            bool list = _alertState.ListVisible;

            TickerHost.Visibility = _alertState.TickerVisible ? Visibility.Visible : Visibility.Collapsed;
            AlertSplitter.Visibility = AlertHost.Visibility = list ? Visibility.Visible : Visibility.Collapsed;
            ApplyBottomBand();

            // With no list the rows go back to no minimum, so the chart takes all the room.
            if (!list)
            {
                ChartRow.MinHeight = 0;
                AlertRow.MinHeight = 0;
                AlertRow.Height = new GridLength(0);
                return;
            }

            ChartRow.MinHeight = ChartMinHeight;
            AlertRow.MinHeight = 60;

            // Never more than half the window, so there is always room for the chart.
            double cap = ActualHeight > 0 ? Math.Max(60, ActualHeight * 0.5) : 600;
            AlertRow.Height = new GridLength(Math.Min(_alertState.Height, cap));
        }

        /// <summary>Follow the symbol's signals: its history first, then the live ones.</summary>
        private void FollowAlerts(string symbol)
        {
            // Runs only after InitAlerts and never after dispose.
            if (_alertStrip == null || _disposed) return;
            if (!_alertState.On)
            {
                StopAlerts();
                // The symbol is cleared so that turning alerts back on for the same symbol starts
                // a new feed instead of returning early below.
                _alertSymbol = "";
                _marquee.Reset("");
                return;
            }
            // Same symbol with a live feed: nothing to do, so the list is not cleared and
            // reloaded.
            if (_alerts != null && symbol == _alertSymbol) return;

            StopAlerts();
            // Old signals are cleared before the new feed starts so the list never mixes two
            // symbols.
            _alertList.Clear();
            _alertSymbol = symbol;
            // The generation invalidates any results still in flight from the previous symbol.
            int generation = ++_alertGeneration;
            _alertStrip.Symbol = symbol;
            _marquee.Reset(symbol);
            ShowAlerts(null);
            // The history and live callbacks capture generation by value; the check drops anything
            // that arrives after a symbol change or StopAlerts.
            _alerts = _source.SubscribeAlerts(symbol, history =>
            {
                if (generation != _alertGeneration || _disposed) return;
                AddAlerts(history, false);
            }, live =>
            {
                if (generation != _alertGeneration || _disposed) return;
                AddAlerts(live, true);
            });
        }

        private void AddAlerts(IList<ChartAlert> alerts, bool live)
        {
            // Add returns only the signals actually kept, so repeats and ones outside the time
            // window are neither shown nor highlighted.
            List<ChartAlert> kept = _alertList.Add(alerts);
            if (kept.Count == 0) return;

            // Live ones cross the ticker once each, oldest first so a batch reads in the order it fired.
            if (live)
                for (int i = kept.Count - 1; i >= 0; i--) _marquee.AddAlert(kept[i]);

            // The just-kept live ones are highlighted.
            ShowAlerts(live ? new HashSet<string>(kept.Select(a => a.Id)) : null);
        }

        private void ShowAlerts(ICollection<string> fresh)
        {
            if (_alertStrip == null) return;
            // The empty string means no extra text for the strip.
            _alertStrip.Show(_alertList.Visible(), fresh, "");
        }

        private void StopAlerts()
        {
            // The field is cleared and the generation moved on before Dispose, so a callback
            // raised while disposing is already stale.
            IDisposable subscription = _alerts;
            _alerts = null;
            _alertGeneration++; // anything still in flight for the old symbol is now stale
            if (subscription != null) subscription.Dispose();
        }

        private void DisposeAlerts() { StopAlerts(); }

        // ---------------- "More" card - alerts / PIP / sessions ----------------

        /// <summary>Build the toolbar "more" button and its popup card: the session and alert-mode radios,
        /// the PIP and display toggles, symbol linking and the theme. Called once from the constructor.
        /// </summary>
        private void InitMore()
        {
            // The "more" glyph: three dots.
            var ringGeometry = Geometry.Parse(
                "M3.2,12 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 "
                + "M10.3,12 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0 "
                + "M17.4,12 a1.7,1.7 0 1 0 3.4,0 a1.7,1.7 0 1 0 -3.4,0");
            var ringPath = new System.Windows.Shapes.Path
            {
                Data = ringGeometry,
                Width = 18,
                Height = 18,
                Stretch = Stretch.Uniform,
                VerticalAlignment = VerticalAlignment.Center
            };
            ringPath.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "TextBrush");

            _moreButton = new Button
            {
                Content = ringPath,
                Style = (Style)FindResource("Mc.Button"),
                Padding = new Thickness(9, 2, 9, 2),
                Focusable = false,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Settings for this chart: the chart style and colors, alerts, the PIP, the sessions, symbol linking, the stock panel and the theme"
            };
            AutomationProperties.SetAutomationId(_moreButton, "MoreButton");
            AutomationProperties.SetName(_moreButton, "More: alerts, PIP and sessions");
            ToolbarEnd.Children.Add(_moreButton);

            Style radioStyle = (Style)FindResource("Mc.PillSmall");
            // The radio index is also the session code: 1 adds pre-market, 2 after-hours, 3 both,
            // matching SessionChoice.
            for (int i = 0; i < SessionNames.Length; i++)
            {
                // A copy per iteration, so each handler keeps its own index and not the last value
                // of i.
                int index = i;
                var r = new RadioButton
                {
                    Style = radioStyle,
                    Content = SessionNames[i],
                    GroupName = "ChartV2Sessions",
                    Focusable = false,
                    Margin = new Thickness(0, 0, 4, 0),
                    ToolTip = SessionHints[i]
                };
                FollowFont(r, 11);
                r.Checked += (s, e) =>
                {
                    // SyncMore sets IsChecked in code, which raises Checked; this guard keeps that
                    // from applying the setting again.
                    if (_syncingMore) return;
                    SetSessions(index == 1 || index == 3, index == 2 || index == 3);
                    SyncMore();
                };
                _sessionButtons.Add(r);
                SessionBar.Children.Add(r);
            }

            // The three ways of showing the signals.
            AlertDisplay[] modes = { AlertDisplay.Off, AlertDisplay.Ticker, AlertDisplay.List };
            // The order of modes must match the AlertDisplay values, since SyncMore picks the
            // radio by (int)Mode.
            for (int i = 0; i < modes.Length; i++)
            {
                AlertDisplay mode = modes[i];
                var r = new RadioButton
                {
                    Style = radioStyle,
                    Content = mode.ToString(),
                    GroupName = "ChartV2AlertMode",
                    Focusable = false,
                    Margin = new Thickness(0, 0, 4, 0),
                    ToolTip = AlertModeHints[i]
                };
                FollowFont(r, 11);
                r.Checked += (s, e) =>
                {
                    if (_syncingMore) return;
                    SetAlertMode(mode);
                    SyncMore();
                };
                _alertModeButtons.Add(r);
                AlertModeBar.Children.Add(r);
            }

            MorePipBox.Click += (s, e) =>
            {
                SetPipVisible(MorePipBox.IsChecked == true);
                SyncMore();
            };
            MoreToolsBox.Click += (s, e) => { ShowDrawingTools = MoreToolsBox.IsChecked == true; SyncMore(); };
            MoreChangeLabelBox.Click += (s, e) => { ShowChangeLabel = MoreChangeLabelBox.IsChecked == true; SyncMore(); };
            MoreCrosshairBox.Click += (s, e) => { ShowCrosshair = MoreCrosshairBox.IsChecked == true; SyncMore(); };
            MoreZoomPadBox.Click += (s, e) => { ShowZoomPad = MoreZoomPadBox.IsChecked == true; SyncMore(); };
            MoreSymbolLookupBox.Click += (s, e) => { SymbolLookupOn = MoreSymbolLookupBox.IsChecked == true; SyncMore(); };
            MoreEarningsBox.Click += (s, e) => { ShowEarnings = MoreEarningsBox.IsChecked == true; SyncMore(); };
            MoreFillsBox.Click += (s, e) => { SetTradeFlags(MoreFillsBox.IsChecked == true, _tradeState.Ai); SyncMore(); };
            MoreAiBox.Click += (s, e) => { SetTradeFlags(_tradeState.Fills, MoreAiBox.IsChecked == true); SyncMore(); };
            MoreAiSignalOnlyBox.Click += (s, e) => { SetAiSignalOnly(MoreAiSignalOnlyBox.IsChecked == true); SyncMore(); };
            MoreChipsOffBox.Click += (s, e) => { SetChipsOffCandles(MoreChipsOffBox.IsChecked == true); SyncMore(); };
            MorePositionsBox.Click += (s, e) => { SetShowPositions(MorePositionsBox.IsChecked == true); SyncMore(); };
            MoreAiOnlyBox.Click += (s, e) => { SetAiTradesOnly(MoreAiOnlyBox.IsChecked == true); SyncMore(); };
            MoreLinkBox.Click += (s, e) =>
            {
                ChartWindowServices services = Services;
                // Linking is optional: without a setter the checkbox change is not sent anywhere,
                // and SyncMore puts it back.
                if (services != null && services.SetLinkEnabled != null)
                    services.SetLinkEnabled(MoreLinkBox.IsChecked == true);
                SyncMore();
            };
            InitTheme();
            _moreButton.Click += (s, e) =>
            {
                SyncMore();
                MorePopup.PlacementTarget = _moreButton;
                // The card's right edge lines up with the button's right edge, rounded to whole
                // pixels.
                MorePopup.HorizontalOffset = _moreButton.ActualWidth - WholePx(MoreCardWidth);
                // The card can scroll and is kept at least 240 pixels high even in a short window.
                MoreScroll.MaxHeight = Math.Max(240, ActualHeight - 70);
                MorePopup.IsOpen = true;
            };
        }

        /// <summary>The toolbar's "more" button, once built.</summary>
        public Button MoreButton { get { return _moreButton; } }

        /// <summary>The button strip's right end, in the toolbar.</summary>
        public Panel ToolbarEndPanel { get { return ToolbarEnd; } }

        /// <summary>0 = regular hours only, 1 = with the pre-market, 2 = with after-hours, 3 = with both.</summary>
        public int SessionChoice { get { return (_pre ? 1 : 0) + (_post ? 2 : 0); } }

        /// <summary>Refresh the card from the current settings: the session choice, the alert-mode choice,
        /// the toggles, the linking and the theme.</summary>
        private void SyncMore()
        {
            _syncingMore = true;
            // Used as an index into the radios and into AlertModeHints, which must have one entry
            // per AlertDisplay value in order.
            int mode = (int)_alertState.Mode;
            for (int i = 0; i < _alertModeButtons.Count; i++) _alertModeButtons[i].IsChecked = i == mode;
            AlertModeHint.Text = AlertModeHints[mode];
            MoreCompactBox.IsChecked = _compact;
            MorePipBox.IsChecked = _pipState.Visible;
            MoreToolsBox.IsChecked = _showDrawingTools;
            MoreChangeLabelBox.IsChecked = _showChangeLabel;
            MoreCrosshairBox.IsChecked = _showCrosshair;
            MoreZoomPadBox.IsChecked = _showZoomPad;
            MoreSymbolLookupBox.IsChecked = _symbolLookupOn;
            MoreEarningsBox.IsChecked = _showEarnings;
            SyncStudyBoxes();
            MoreFillsBox.IsChecked = _tradeState.Fills;
            MoreAiBox.IsChecked = _tradeState.Ai;
            // The box means signals only, so it shows the opposite of AiVerbose; it only applies
            // while AI trades are shown.
            MoreAiSignalOnlyBox.IsChecked = !_tradeState.AiVerbose;
            MoreAiSignalOnlyBox.IsEnabled = _tradeState.Ai;
            MoreChipsOffBox.IsChecked = _tradeState.ChipsOffCandles;
            MorePositionsBox.IsChecked = _tradeState.Positions;
            MoreAiOnlyBox.IsChecked = _aiOnly;
            int session = SessionChoice;
            for (int i = 0; i < _sessionButtons.Count; i++) _sessionButtons[i].IsChecked = i == session;
            SessionHint.Text = SessionHints[session];
            SyncCandlePopup();
            SyncLinking();
            SyncStockPanel();
            SyncTheme();
            // The guard is cleared before the folds are synced, so fold changes made there are
            // handled and kept as usual.
            _syncingMore = false;
            SyncMoreFolds();
        }

        /// <summary>The card's link section (<see cref="SyncMore"/>): whether this chart is linked and to
        /// which channel, with each channel's colour dot. Hidden when the window offers no link.</summary>
        private void SyncLinking()
        {
            ChartWindowServices services = Services;
            // A null link means this window has no linking, and the whole section is hidden.
            ChartLinkState link = services != null && services.LinkState != null ? services.LinkState() : null;
            LinkSection.Visibility = link == null ? Visibility.Collapsed : Visibility.Visible;
            _linkSummary = link == null ? "" : link.Enabled ? link.Channel : "Off";
            if (link == null) return;

            MoreLinkBox.IsChecked = link.Enabled;
            MoreLinkBox.IsEnabled = services.SetLinkEnabled != null;

            // The channel radios are rebuilt on every sync so the list follows the current
            // channels and their colours.
            LinkChannelBar.Children.Clear();
            Style radioStyle = (Style)FindResource("Mc.PillSmall");
            foreach (ChartLinkChoice choice in link.Choices)
            {
                string name = choice.Name; // captured per iteration, for the handler
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(new System.Windows.Shapes.Ellipse
                {
                    Width = 10,
                    Height = 10,
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Fill = new SolidColorBrush(choice.Color),
                    Stroke = new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)),
                    StrokeThickness = 0.5
                });
                var label = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center };
                label.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
                content.Children.Add(label);
                var radio = new RadioButton
                {
                    Style = radioStyle,
                    Content = content,
                    GroupName = "ChartV2LinkChannel",
                    Focusable = false,
                    Margin = new Thickness(0, 0, 4, 4),
                    IsChecked = link.Channel == name,
                    IsEnabled = services.SetLinkChannel != null,
                    ToolTip = name == link.Channel ? name + " (in force)" : "Link on the " + name + " channel"
                };
                radio.Checked += (s, e) =>
                {
                    if (_syncingMore) return;
                    // Radios are disabled when there is no channel setter, so this runs only when
                    // SetLinkChannel is set.
                    services.SetLinkChannel(name);
                    SyncMore();
                };
                LinkChannelBar.Children.Add(radio);
            }
            LinkHint.Text = link.Enabled
                ? "On the " + link.Channel + " channel: this chart follows the symbols that windows on it send."
                : "Not linked: this chart keeps its own symbol, and the window's icon is grey.";
        }

        /// <summary>The card's remembered fold states, comma separated: "key=1" means open, "key=0" folded;
        /// a key never touched is absent.</summary>
        public string MoreFoldsText
        {
            get
            {
                var parts = new List<string>();
                foreach (MoreFold fold in _moreFolds)
                    if (_moreFoldsKept.ContainsKey(fold.Key)) parts.Add(fold.Key + "=" + (_moreFoldsKept[fold.Key] ? "1" : "0"));
                return string.Join(",", parts);
            }
        }

        /// <summary>The card's fold keys, in the order they appear.</summary>
        public IList<string> MoreSectionKeys
        {
            get
            {
                var keys = new List<string>();
                foreach (MoreFold fold in _moreFolds) keys.Add(fold.Key);
                return keys;
            }
        }

        /// <summary>Whether one of the card's folds shows its rows.</summary>
        public bool MoreSectionOpen(string key)
        {
            MoreFold fold = _moreFolds.Find(f => f.Key == key);
            // An unknown key counts as folded.
            return fold != null && fold.Open;
        }

        /// <summary>Open or fold one of the card's folds, and remember it.</summary>
        public void SetMoreSectionOpen(string key, bool open)
        {
            SetMoreFold(key, open, true);
        }
    }
}
