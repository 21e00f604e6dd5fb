/*
 * Keeps the chart's study switches in one ChartStudyState, applies them to the main canvas and the
 * PIP canvas, and then sets every toolbar box, fold box and radio button to match under guard
 * flags, so that those changes are not taken as user picks. A user change goes through
 * ApplyStudyState(true), which also refreshes the More card and raises StateChanged; loading saved
 * text does neither. The same partial class builds the Trade RS card and its two one-second
 * timers, the TiWave report bar and panel, and the Read Chart button. It also gathers an AI
 * briefing that waits for daily bars and company figures or for a timeout, whichever comes first.
 * The last helpers build themed texts, buttons and cards through resource references, so they
 * follow theme changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.ChartV2.Host;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The studies (POC, VWAP, trend, support and resistance), the Trade RS card, the TiWave
    /// report, Read Chart and the small card helpers the other pieces share.
    /// </summary>
    public partial class ChartV2View
    {
        // The STUDIES fold's own boxes; the toolbar has its four boxes in the XAML.
        private CheckBox _studyPocBox, _studyByTimeBox, _studySessionBox, _studyVwapBox, _studyTrendBox, _studyRsBox, _studyRsBandBox;
        /// <summary>
        /// True only while SyncStudyBoxes is writing IsChecked and IsEnabled. The click handlers
        /// made by StudyBox skip their action while it is set.
        /// </summary>
        private bool _syncingStudies;
        /// <summary>
        /// Ticks once a second while the view is loaded and calls ConsiderRsPop. A tick after
        /// disposal stops the timer instead.
        /// </summary>
        private DispatcherTimer _rsNudgeTimer;

        #region Studies

        /// <summary>The studies as the short digit string the window saves.</summary>
        public string StudiesText { get { return _studies.Encode(); } }

        /// <summary>
        /// The setters of ShowPoc, ShowVwap and ShowTrend return early on an unchanged value, so
        /// setting the same value again raises no StateChanged. A real change goes through
        /// ApplyStudyState(true), which also re-checks the toolbar and fold boxes.
        /// </summary>
        public bool ShowPoc
        {
            get { return _studies.Poc; }
            set { if (_studies.Poc == value) return; _studies.Poc = value; ApplyStudyState(true); }
        }

        public bool ShowVwap
        {
            get { return _studies.Vwap; }
            set { if (_studies.Vwap == value) return; _studies.Vwap = value; ApplyStudyState(true); }
        }

        public bool ShowTrend
        {
            get { return _studies.Trend; }
            set { if (_studies.Trend == value) return; _studies.Trend = value; ApplyStudyState(true); }
        }

        /// <summary>Support and resistance. Turning it off is remembered as the user's own off,
        /// so a new chart made from this one does not turn it on again.</summary>
        public bool ShowRs
        {
            get { return _studies.Rs; }
            set
            {
                if (_studies.Rs == value) return;
                _studies.Rs = value;
                // RsOff always holds the opposite of the latest explicit set. Turning RS on again
                // clears the remembered off, and turning it off sets it.
                _studies.RsOff = !value;
                ApplyStudyState(true);
            }
        }

        /// <summary>Wires the toolbar's study boxes and builds the STUDIES fold of the More card.</summary>
        private void InitStudies()
        {
            // Click has already toggled the box, so IsChecked is the new wanted state. Each
            // handler goes through the property, so the matching fold box is re-checked by
            // SyncStudyBoxes.
            PocBox.Click += (s, e) => ShowPoc = PocBox.IsChecked == true;
            VwapBox.Click += (s, e) => ShowVwap = VwapBox.IsChecked == true;
            TrendBox.Click += (s, e) => ShowTrend = TrendBox.IsChecked == true;
            RsBox.Click += (s, e) => ShowRs = RsBox.IsChecked == true;

            // The lambda reads _studyPocBox only when clicked, which is after this assignment has
            // finished, so the field is set by then. The same holds for every box below.
            _studyPocBox = StudyBox("Show POC (Value Area)", "StudyPocBox", () => ShowPoc = _studyPocBox.IsChecked == true);
            _studyByTimeBox = StudyBox("POC by time", "StudyPocByTimeBox", () =>
            {
                // By-time and session have no public property. They write the state directly and
                // still announce the change.
                _studies.ByTime = _studyByTimeBox.IsChecked == true;
                ApplyStudyState(true);
            });
            _studySessionBox = StudyBox("POC of this session only", "StudyPocSessionBox", () =>
            {
                _studies.Session = _studySessionBox.IsChecked == true;
                ApplyStudyState(true);
            });
            _studyVwapBox = StudyBox("Show VWAP", "StudyVwapBox", () => ShowVwap = _studyVwapBox.IsChecked == true);
            _studyTrendBox = StudyBox("Show Trend Line", "StudyTrendBox", () => ShowTrend = _studyTrendBox.IsChecked == true);
            _studyRsBox = StudyBox("Show Resistance and Support", "StudyRsBox", () => ShowRs = _studyRsBox.IsChecked == true);
            _studyRsBandBox = StudyBox("Bands around the levels", "StudyRsBandBox", () =>
            {
                _studies.RsBand = _studyRsBandBox.IsChecked == true;
                ApplyStudyState(true);
            });
            // The order of this array is the order in which the boxes appear in the STUDIES fold.
            foreach (CheckBox box in new[] { _studyPocBox, _studyByTimeBox, _studySessionBox, _studyVwapBox, _studyTrendBox, _studyRsBox, _studyRsBandBox })
                BodyStudies.Children.Add(box);

            // Which RS lines are drawn: the outer pair, the inner pair (RS 2) or both.
            var lines = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // RsLineChoices, RsLineNames and RsLineHints are read with the same index, so they
            // must keep the same length and order.
            for (int i = 0; i < RsLineChoices.Length; i++)
            {
                // The choice is copied into a local for each pass. The Checked lambda captures
                // this copy, not the shared loop variable i, so each button keeps its own set.
                RsLineSet choice = RsLineChoices[i];
                var r = new RadioButton
                {
                    Content = RsLineNames[i],
                    Style = (Style)FindResource("Cv.Tab"),
                    GroupName = "RsLines" + GetHashCode(),
                    ToolTip = RsLineHints[i],
                    Tag = choice,
                };
                AutomationProperties.SetAutomationId(r, "RsLines" + choice);
                FollowFont(r, 11);
                // Checked also fires when SyncStudyBoxes sets IsChecked in code. The
                // _syncingRsLines guard keeps those changes from being saved back as picks.
                r.Checked += (s, e) =>
                {
                    if (_syncingRsLines) return;
                    _studies.RsLines = choice;
                    ApplyStudyState(true);
                };
                _rsLineButtons.Add(r);
                lines.Children.Add(r);
            }
            BodyStudies.Children.Add(lines);
        }

        /// <summary>
        /// Builds one themed fold check box with an automation id. Its action runs on a user click
        /// unless a sync is under way.
        /// </summary>
        private CheckBox StudyBox(string text, string automationId, Action clicked)
        {
            var box = new CheckBox { Content = text, Style = (Style)FindResource("Mc.Check"), Margin = new Thickness(0, 2, 0, 2) };
            AutomationProperties.SetAutomationId(box, automationId);
            box.Click += (s, e) => { if (!_syncingStudies) clicked(); };
            return box;
        }

        /// <summary>Takes the saved digit string, as made by <see cref="StudiesText"/>.</summary>
        private void ApplyStudies(string text)
        {
            // Replaces the whole state with the parsed one. Passing false applies it to the
            // canvases and boxes without announcing it as a user change.
            _studies = ChartStudyState.Parse(text);
            ApplyStudyState(false);
        }

        /// <summary>Hands the studies to the canvas and the PIP chart and brings every box in line.</summary>
        private void ApplyStudyState(bool announce)
        {
            // Each study flag is copied to the main canvas one by one. A new flag in
            // ChartStudyState has no effect on the chart until it is added here.
            _canvas.ShowPoc = _studies.Poc;
            _canvas.PocByTime = _studies.ByTime;
            _canvas.PocSession = _studies.Session;
            _canvas.ShowVwap = _studies.Vwap;
            _canvas.ShowTrend = _studies.Trend;
            _canvas.ShowLevels = _studies.Rs;
            _canvas.LevelBands = _studies.RsBand;
            _canvas.LevelLines = _studies.RsLines;
            // The PIP chart gets only the support and resistance settings. POC, VWAP and trend
            // stay on the main chart.
            PushLevelsToPip();
            SyncStudyBoxes();
            // Only user changes refresh the More card and raise StateChanged. A state loaded by
            // ApplyStudies is applied silently.
            if (announce)
            {
                SyncMore();
                StateChanged?.Invoke();
            }
        }

        /// <summary>The PIP chart draws the same support and resistance as the main chart.</summary>
        private void PushLevelsToPip()
        {
            // With no PIP chart open there is nothing to update.
            if (_pip == null) return;
            _pip.Canvas.ShowLevels = _studies.Rs;
            _pip.Canvas.LevelBands = _studies.RsBand;
            _pip.Canvas.LevelLines = _studies.RsLines;
        }

        private void SyncStudyBoxes()
        {
            // The guard is set before any box is touched and cleared in finally, so a throwing
            // setter cannot leave clicks ignored for good.
            _syncingStudies = true;
            try
            {
                PocBox.IsChecked = _studies.Poc;
                VwapBox.IsChecked = _studies.Vwap;
                TrendBox.IsChecked = _studies.Trend;
                RsBox.IsChecked = _studies.Rs;
                // The fold boxes exist only after InitStudies. All seven are made together, so one
                // null check stands for the rest, and before that only the toolbar boxes are set.
                if (_studyPocBox != null)
                {
                    _studyPocBox.IsChecked = _studies.Poc;
                    _studyByTimeBox.IsChecked = _studies.ByTime;
                    _studySessionBox.IsChecked = _studies.Session;
                    // The by-time and session options can be changed only while POC is on, and the
                    // band box only while support and resistance is on.
                    _studyByTimeBox.IsEnabled = _studySessionBox.IsEnabled = _studies.Poc;
                    _studyVwapBox.IsChecked = _studies.Vwap;
                    _studyTrendBox.IsChecked = _studies.Trend;
                    _studyRsBox.IsChecked = _studies.Rs;
                    _studyRsBandBox.IsChecked = _studies.RsBand;
                    _studyRsBandBox.IsEnabled = _studies.Rs;
                }
                // A line set not among the choices (an older saved state) shows as both.
                RsLineSet shown = RsLineChoices.Contains(_studies.RsLines) ? _studies.RsLines : RsLineSet.Both;
                _syncingRsLines = true;
                foreach (RadioButton r in _rsLineButtons)
                {
                    // Tag holds the RsLineSet set in InitStudies, so it unboxes to compare. One
                    // button is checked when the shown set is among the choices, and none
                    // otherwise.
                    r.IsChecked = (RsLineSet)r.Tag == shown;
                    // The line buttons can be used only while support and resistance is on, the
                    // same as the band box.
                    r.IsEnabled = _studies.Rs;
                }
            }
            finally { _syncingStudies = _syncingRsLines = false; }
        }
        #endregion

        #region Trade RS

        /// <summary>
        /// Builds the RS card and the hint, follows the levels the canvas prints, and wires the
        /// Trade RS and auto-trade buttons.
        /// </summary>
        private void InitRsTrade()
        {
            // Calls RefreshRsStatus once a second; it is created here but not started here.
            _rsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _rsTimer.Tick += (s, e) => RefreshRsStatus();
            BuildRsCard();
            BuildRsPop();
            // The hint starts hidden; ConsiderRsPop decides when to show it.
            _rsPop.Visibility = Visibility.Collapsed;
            // The RS code follows every change of the levels the canvas works out.
            _canvas.LevelsChanged += OnLevelsChangedForRs;

            // The toolbar box toggles the card: a visible card is closed, otherwise a trade is
            // tried from the hint. The box's own checked state is set again by SyncTradeRsBox, not
            // by this click.
            TradeRsBox.Click += (s, e) =>
            {
                if (_rsCard.Visibility == Visibility.Visible) CloseRsCard();
                else TryRsFromHint();
            };
            AutoTradeButton.Click += (s, e) => AutoTradeThis();

            // The hint counts the seconds the chart has levels, so it asks once a second.
            _rsNudgeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // A tick after disposal stops the timer, so a disposed view does no more hint work.
            _rsNudgeTimer.Tick += (s, e) =>
            {
                if (_disposed) { _rsNudgeTimer.Stop(); return; }
                ConsiderRsPop();
            };
            // The nudge timer runs only while the view is in the visual tree. A Loaded event after
            // disposal does not start it again.
            Loaded += (s, e) => { if (!_disposed) _rsNudgeTimer.Start(); };
            Unloaded += (s, e) => _rsNudgeTimer.Stop();
            // Sets the box's first visibility, checked state and tooltip before any card or group
            // exists.
            SyncTradeRsBox();
        }

        /// <summary>The planning card: title, entry modes, the two sides, the defaults, a footer and the buttons.</summary>
        private void BuildRsCard()
        {
            // The title starts empty and does not wrap; its text is set when a plan is shown.
            _rsTitle = Text("", "TextBrush", "Cv.Font12", false);
            _rsTitle.FontWeight = FontWeights.SemiBold;
            _rsClose = new Button { Content = "✕", Style = (Style)FindResource("Cv.TextButton"), Focusable = false, ToolTip = "Close the card" };
            AutomationProperties.SetAutomationId(_rsClose, "RsCardClose");
            _rsClose.Click += (s, e) => CloseRsCard();
            var head = new DockPanel();
            DockPanel.SetDock(_rsClose, Dock.Right);
            head.Children.Add(_rsClose);
            head.Children.Add(_rsTitle);

            _rsBuyText = Text("", "TextBrush", "Cv.Font12", true);
            _rsBuyBox = new CheckBox { Content = _rsBuyText, Style = (Style)FindResource("Mc.Check"), Margin = new Thickness(0, 4, 0, 0) };
            AutomationProperties.SetAutomationId(_rsBuyBox, "RsBuyBox");
            // Unticking a side marks that leg Off in the current plan and redraws the card. With
            // no plan the click changes nothing but the box.
            _rsBuyBox.Click += (s, e) => { if (_rsPlan != null) { _rsPlan.Buy.Off = _rsBuyBox.IsChecked != true; ShowRsPlan(); } };
            _rsShortText = Text("", "TextBrush", "Cv.Font12", true);
            _rsShortBox = new CheckBox { Content = _rsShortText, Style = (Style)FindResource("Mc.Check"), Margin = new Thickness(0, 4, 0, 0) };
            AutomationProperties.SetAutomationId(_rsShortBox, "RsShortBox");
            _rsShortBox.Click += (s, e) => { if (_rsPlan != null) { _rsPlan.Short.Off = _rsShortBox.IsChecked != true; ShowRsPlan(); } };

            _rsDefaultsText = Text("", "TextMutedBrush", "Cv.Font11", true);
            _rsDefaultsText.Margin = new Thickness(0, 6, 0, 0);
            _rsFooter = Text("", "TextBrush", "Cv.Font11", true);
            _rsFooter.Margin = new Thickness(0, 6, 0, 0);
            // The footer starts collapsed, so a fresh card shows no footer line.
            _rsFooter.Visibility = Visibility.Collapsed;

            _rsPlace = CardButton("Place", "RsPlace", "Send both orders to SIM as one group: the side that fills first cancels the other", PlaceRsTrade, true);
            _rsCancel = CardButton("Cancel orders", "RsCancel", "Cancel the group's working orders", CancelRsTrade, false);
            _rsReplace = CardButton("Replace", "RsReplace", "Cancel the group and plan again from the levels on screen", ReplaceRsTrade, false);
            // A fresh card offers only Place. Cancel and Replace start collapsed.
            _rsCancel.Visibility = _rsReplace.Visibility = Visibility.Collapsed;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 9, 0, 0) };
            buttons.Children.Add(_rsPlace);
            buttons.Children.Add(_rsCancel);
            buttons.Children.Add(_rsReplace);

            // MaxWidth bounds the card so its wrapped texts break at 380 units instead of
            // stretching across the chart.
            var stack = new StackPanel { MaxWidth = 380 };
            stack.Children.Add(head);
            stack.Children.Add(BuildRsModeRow());
            stack.Children.Add(_rsBuyBox);
            stack.Children.Add(_rsShortBox);
            stack.Children.Add(_rsDefaultsText);
            stack.Children.Add(_rsFooter);
            stack.Children.Add(buttons);

            _rsCard = Card(stack, "RsTradeCard");
            _rsCard.Padding = new Thickness(12, 10, 12, 10);
            _rsCard.HorizontalAlignment = HorizontalAlignment.Right;
            _rsCard.VerticalAlignment = VerticalAlignment.Top;
            _rsCard.Margin = new Thickness(0, 12, 76, 0);
            _rsCard.Visibility = Visibility.Collapsed;
            // A ZIndex of 60 draws the card over any ChartHost child with a lower index.
            Panel.SetZIndex(_rsCard, 60);
            ChartHost.Children.Add(_rsCard);
        }

        /// <summary>The Trade RS box and the auto-trade button state what is true: the card is
        /// open or a group is working; each shows only where the toolbar has room for it.</summary>
        private void SyncTradeRsBox()
        {
            // TradeRsBox is a XAML field and can be null before the toolbar exists; then nothing
            // is set.
            if (TradeRsBox == null) return;
            bool open = _rsCard != null && _rsCard.Visibility == Visibility.Visible;
            // A group counts as working while _rsGroup holds at least one entry.
            bool working = _rsGroup.Length > 0;
            TradeRsBox.Visibility = _tradeRsOnBar ? Visibility.Visible : Visibility.Collapsed;
            // The box stays checked while orders work even with the card closed. The tooltip then
            // says a click shows them, and says hide when the card is open.
            TradeRsBox.IsChecked = open || working;
            TradeRsBox.ToolTip = working
                ? "RS orders are working in SIM: click to " + (open ? "hide" : "show") + " them"
                : "Trade the support and resistance levels in SIM";
            // The auto-trade button shows only when the toolbar has room for it and
            // CalrarelChart.Available is true.
            AutoTradeButton.Visibility = _autoTradeOnBar && CalrarelChart.Available ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        #region TiWave report

        /// <summary>The strip over the chart that opens the report; shown while TiWave is on.</summary>
        private Border BuildTiWaveBar()
        {
            // The bar is a themed card holding the label and an arrow. UpdateTiWaveBar flips the
            // arrow between ▾ and ▴.
            var label = Text("TiWave report", "TextBrush", "Cv.Font11", false);
            _tiWaveBarArrow = Text("▾", "TextMutedBrush", "Cv.Font11", false);
            _tiWaveBarArrow.Margin = new Thickness(6, 0, 0, 0);
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(label);
            row.Children.Add(_tiWaveBarArrow);
            var bar = Card(row, "TiWaveBar");
            bar.Padding = new Thickness(8, 3, 8, 3);
            bar.HorizontalAlignment = HorizontalAlignment.Left;
            bar.VerticalAlignment = VerticalAlignment.Top;
            bar.Margin = new Thickness(8, 8, 0, 0);
            bar.Cursor = Cursors.Hand;
            bar.ToolTip = "The trades the TiWave flags would have made on the candles loaded";
            bar.Visibility = Visibility.Collapsed;
            // A left click on the bar toggles the report open or closed.
            bar.MouseLeftButtonUp += (s, e) =>
            {
                if (TiWaveReportOpen) CloseTiWaveReport();
                else OpenTiWaveReport();
            };
            return bar;
        }

        /// <summary>The report: the side shown, the sortable trade list and the total.</summary>
        private Border BuildTiWavePanel()
        {
            _tiWaveDirection = new ComboBox { Width = 90, Margin = new Thickness(8, 0, 0, 0) };
            _tiWaveDirection.Items.Add("Long");
            _tiWaveDirection.Items.Add("Short");
            AutomationProperties.SetAutomationId(_tiWaveDirection, "TiWaveDirection");
            _tiWaveDirection.SelectionChanged += (s, e) =>
            {
                // A change made by FillTiWaveReport itself is not a pick.
                if (_tiWaveSyncing || _tiWaveDirection.SelectedItem == null) return;
                // The combo holds exactly the two strings added above, so anything other than
                // "Long" is taken as Short.
                _canvas.TiWaveChosenSide = (string)_tiWaveDirection.SelectedItem == "Long" ? TiWaveSide.Long : TiWaveSide.Short;
            };
            var close = new Button { Content = "✕", Style = (Style)FindResource("Cv.TextButton"), Focusable = false, ToolTip = "Close the report" };
            AutomationProperties.SetAutomationId(close, "TiWaveReportClose");
            close.Click += (s, e) => CloseTiWaveReport();

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(close, Dock.Right);
            head.Children.Add(close);
            var title = Text("TiWave report", "TextBrush", "Cv.Font13", false);
            title.FontWeight = FontWeights.SemiBold;
            title.VerticalAlignment = VerticalAlignment.Center;
            var left = new StackPanel { Orientation = Orientation.Horizontal };
            left.Children.Add(title);
            left.Children.Add(_tiWaveDirection);
            head.Children.Add(left);

            _tiWaveHeadHost = new Border();
            _tiWaveRows = new StackPanel();
            var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _tiWaveRows };
            _tiWaveTotal = new TextBlock { Margin = new Thickness(4, 6, 4, 0) };
            _tiWaveTotal.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            // The head and the head host are docked top in that order, and the total is pinned to
            // the bottom. The scroll viewer, added last, fills the space left, because
            // LastChildFill is on by default.
            var dock = new DockPanel();
            DockPanel.SetDock(head, Dock.Top);
            DockPanel.SetDock(_tiWaveHeadHost, Dock.Top);
            DockPanel.SetDock(_tiWaveTotal, Dock.Bottom);
            dock.Children.Add(head);
            dock.Children.Add(_tiWaveHeadHost);
            dock.Children.Add(_tiWaveTotal);
            dock.Children.Add(scroll);

            var panel = Card(dock, "TiWaveReport");
            panel.Padding = new Thickness(10);
            panel.HorizontalAlignment = HorizontalAlignment.Left;
            panel.VerticalAlignment = VerticalAlignment.Top;
            panel.Margin = new Thickness(8, 36, 0, 0);
            // The panel starts collapsed; OpenTiWaveReport sizes it and shows it.
            panel.Visibility = Visibility.Collapsed;
            return panel;
        }

        /// <summary>Keeps the report inside the chart as the chart is resized.</summary>
        private void PositionTiWave()
        {
            if (_tiWavePanel == null || _canvas == null) return;
            // Sizing uses the canvas's rendered size, not the panel's own.
            double width = _canvas.ActualWidth, height = _canvas.ActualHeight;
            // Before layout the size is zero, so the previous width and height are kept.
            if (width <= 0 || height <= 0) return;
            // The width is clamped to 200–640 units and 24 units less than the chart. For example,
            // an 800-wide chart gives min(640, 776) = 640, and a 180-wide chart gives max(200,
            // 156) = 200.
            _tiWavePanel.Width = Math.Max(200, Math.Min(640, width - 24));
            // The height is capped at 56 units less than the chart, but never under 120. For
            // example, a 300-high chart gives 244, and a 150-high chart gives 120.
            _tiWavePanel.MaxHeight = Math.Max(120, height - 56);
        }

        /// <summary>Shows the bar while TiWave is on, with the arrow saying whether the report is open.</summary>
        private void UpdateTiWaveBar()
        {
            if (_tiWaveBar == null) return;
            // The bar is visible exactly while TiWave settings exist, which means while TiWave is
            // on.
            _tiWaveBar.Visibility = _tiWaveSettings != null ? Visibility.Visible : Visibility.Collapsed;
            _tiWaveBarArrow.Text = TiWaveReportOpen ? "▴" : "▾";
            // An open report is filled again on every update, so it follows new bars and settings.
            if (TiWaveReportOpen) FillTiWaveReport();
        }

        private void OpenTiWaveReport()
        {
            // The report needs TiWave to be on; without settings the call does nothing.
            if (_tiWavePanel == null || _tiWaveSettings == null) return;
            PositionTiWave();
            _tiWavePanel.Visibility = Visibility.Visible;
            FillTiWaveReport();
            // Runs after the panel is made visible, so TiWaveReportOpen is true and the arrow
            // turns to ▴.
            UpdateTiWaveBar();
        }

        private void CloseTiWaveReport()
        {
            if (_tiWavePanel == null) return;
            _tiWavePanel.Visibility = Visibility.Collapsed;
            UpdateTiWaveBar();
        }

        /// <summary>The canvas worked the waves out again, or the chosen side changed.</summary>
        private void OnTiWaveChanged()
        {
            // A change after disposal is ignored. A closed report is not filled until it opens.
            if (_disposed) return;
            if (TiWaveReportOpen) FillTiWaveReport();
        }

        /// <summary>TiWave's card in the indicators list: its flags, the report, and its own ✕.</summary>
        private UIElement BuildTiWaveCard()
        {
            var stack = new StackPanel();
            var head = new DockPanel { LastChildFill = true };
            var remove = new Button
            {
                Content = "✕",
                Style = (Style)FindResource("Mc.RowButton"),
                Padding = new Thickness(8, 1, 8, 1),
                Focusable = false,
                ToolTip = "Remove from the chart",
            };
            FollowFont(remove, 11);
            DockPanel.SetDock(remove, Dock.Right);
            // Removing sets the settings to null, which turns TiWave off.
            remove.Click += (_, __) => SetTiWave(null);
            head.Children.Add(remove);
            var name = Text("TiWave", "TextBrush", "Cv.Font12", false);
            name.FontWeight = FontWeights.SemiBold;
            name.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(name);
            stack.Children.Add(head);

            // The card reads _tiWaveSettings directly, so it must only be built while TiWave is
            // on.
            var flags = new CheckBox
            {
                Style = (Style)FindResource("Mc.Check"),
                Content = "Buy and sell flags",
                IsChecked = _tiWaveSettings.DisplayBuySellFlags,
            };
            AutomationProperties.SetAutomationId(flags, "TiWaveFlagsBox");
            // Each box writes its setting and then calls ApplyTiWave(true), so the chart redraws
            // with it.
            flags.Click += (_, __) => { _tiWaveSettings.DisplayBuySellFlags = flags.IsChecked == true; ApplyTiWave(true); };
            stack.Children.Add(flags);

            var lastTwo = new CheckBox
            {
                Style = (Style)FindResource("Mc.Check"),
                Content = "Only the last two trades",
                IsChecked = _tiWaveSettings.DisplayOnlyLastTwoTrades,
            };
            AutomationProperties.SetAutomationId(lastTwo, "TiWaveLastTwoBox");
            lastTwo.Click += (_, __) => { _tiWaveSettings.DisplayOnlyLastTwoTrades = lastTwo.IsChecked == true; ApplyTiWave(true); };
            stack.Children.Add(lastTwo);

            var report = new Button { Content = "Report…", Style = (Style)FindResource("Cv.TextButton"), HorizontalAlignment = HorizontalAlignment.Left };
            AutomationProperties.SetAutomationId(report, "TiWaveReportButton");
            // The indicator popup closes before the report opens over the chart.
            report.Click += (_, __) => { IndicatorPopup.IsOpen = false; OpenTiWaveReport(); };
            stack.Children.Add(report);

            return new Border
            {
                BorderBrush = (Brush)FindResource("LineBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Child = stack,
            };
        }

        /// <summary>The local choices ahead of the server's list: TiWave needs no endpoint of its own.</summary>
        private void AddLocalChoices()
        {
            // A null search box counts as empty, and the text is compared in lower case after
            // trimming.
            string typed = (IndicatorSearch.Text ?? "").Trim().ToLowerInvariant();
            // The TiWave choice stays listed when the search is empty, is a part of "tiwave", or
            // contains "wave" or "cloud". For example, "wa" and "Cloud band" keep it, and "rsi"
            // hides it.
            if (typed.Length > 0 && !"tiwave".Contains(typed) && !typed.Contains("wave") && !typed.Contains("cloud")) return;
            var name = new TextBlock { Text = "TiWave", TextTrimming = TextTrimming.CharacterEllipsis };
            var choice = new Button
            {
                Content = name,
                Style = (Style)FindResource("Mc.RowButton"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(2, 1, 2, 1),
                Padding = new Thickness(8, 4, 8, 4),
                ToolTip = "Moving-average clouds that flag a buy when the wave turns blue and a sell when it turns orange",
            };
            AutomationProperties.SetAutomationId(choice, "TiWaveChoice");
            FollowFont(choice, 11);
            // The first click turns TiWave on with default settings; later clicks only show its
            // card in the active list.
            choice.Click += delegate
            {
                // The first click turns it on with defaults; later clicks only show its card.
                if (_tiWaveSettings == null) SetTiWave(TiWaveSettings.Defaults());
                else FillActive();
            };
            IndicatorChoices.Children.Add(choice);
        }

        /// <summary>The bar's time in the market's zone; an index off the bars gives no text.</summary>
        private string TiWaveDate(int index)
        {
            // An index outside the loaded bars, or no bars at all, gives an empty string.
            IList<ChartBar> bars = _canvas.Bars;
            if (bars == null || index < 0 || index >= bars.Count) return "";
            DateTime utc = ChartBar.ToUtc(bars[index].TimeT);
            // The bar's Unix time is turned into UTC and then into the market calendar's zone.
            DateTime market = TimeZoneInfo.ConvertTimeFromUtc(utc, _calendar.Zone);
            // Intraday charts show the date and the time, while daily charts show the date only.
            // Both use the invariant culture, so the format does not depend on the user's
            // settings.
            return market.ToString(ChartBriefing.IsIntraday(_minutes) ? "M/d/yy h:mm tt" : "M/d/yy", CultureInfo.InvariantCulture);
        }

        private static string TiWavePrice(double price)
        {
            // Prices under 1 are given four decimals and others two. For example, 0.5 asks for
            // four places and 12.3 for two.
            return AxisTicks.FormatPrice(price, price < 1 ? 4 : 2);
        }

        private static string TiWavePercent(double percent)
        {
            // The three sections give "+1.50%" for 1.5 and "-0.25%" for -0.25. A value that rounds
            // to zero at two places, such as 0.001, takes the third section and shows "0.00%".
            return percent.ToString("+0.00;-0.00;0.00", CultureInfo.InvariantCulture) + "%";
        }
        #endregion

        #region Read chart

        /// <summary>Reading is offered when the window's services can hand a briefing to the AI Assistant.</summary>
        private bool ReadChartOffered { get { return _services != null && _services.ReadChart != null; } }

        /// <summary>The button spins (and cannot be pressed again) while a read is running.</summary>
        public bool ReadingChart
        {
            get { return _readingChart; }
            set
            {
                // While a read runs, both Read buttons are disabled. The label and the glyph
                // change only once SyncReadChartButton has built them.
                _readingChart = value;
                ReadChartButton.IsEnabled = MoreReadButton.IsEnabled = !value;
                if (_readChartText != null) _readChartText.Text = value ? "Reading…" : "Read chart";
                if (_readChartGlyph != null) _readChartGlyph.Opacity = value ? 0.45 : 1;
            }
        }

        private void SyncReadChartButton()
        {
            // The content and the Click handler are built once only. This method runs again on
            // later syncs, and a second handler would start two reads per click.
            if (!_readChartWired)
            {
                _readChartWired = true;
                // A glyph and a label, so the label can say the chart is being read.
                _readChartGlyph = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M1,3 L11,3 M1,7 L11,7 M1,11 L7,11"),
                    StrokeThickness = 1.5,
                    Width = 12, Height = 12,
                    Margin = new Thickness(0, 0, 5, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                // The stroke follows the theme's text brush through a resource reference.
                _readChartGlyph.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TextBrush");
                _readChartText = new TextBlock { Text = "Read chart", VerticalAlignment = VerticalAlignment.Center };
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(_readChartGlyph);
                content.Children.Add(_readChartText);
                ReadChartButton.Content = content;
                AutomationProperties.SetAutomationId(ReadChartButton, "ReadChartButton");
                ReadChartButton.Click += (s, e) =>
                {
                    // The service is read at click time, so the current ReadChart action is used.
                    // A click while a read runs does nothing.
                    Action read = _services == null ? null : _services.ReadChart;
                    if (read != null && !_readingChart) read();
                };
            }
            ReadChartButton.ToolTip = "Hand this chart to the AI Assistant to read";
            // The tooltip is set on every sync, and the responsive layout then decides where the
            // button fits.
            ApplyResponsiveLayout();
        }

        /// <summary>
        /// Gathers what the chart shows for the AI Assistant's briefing: the quote, the bars, the
        /// PIP bars, the levels, VWAP, the signals, and the AI trades when the user's plan allows
        /// them. The daily bars and the company figures are asked for, and the briefing goes out
        /// when both are in or after <see cref="BriefingWaitSeconds"/>, whichever is first. A
        /// symbol changed or a view closed meanwhile hands over null.
        /// </summary>
        public void GatherBriefing(bool premium, Action<ChartBriefingInput> done)
        {
            // With no callback, nothing is gathered or requested.
            if (done == null) return;
            // A disposed view or an empty symbol hands over null at once, with no requests made.
            if (_disposed || string.IsNullOrEmpty(_symbol)) { done(null); return; }
            // The symbol is captured so that finish can tell whether the chart moved to another
            // symbol meanwhile.
            string symbol = _symbol;
            // The quote's previous close is used when positive; otherwise the fallback value is
            // used.
            double previousClose = _quotePreviousClose > 0 ? _quotePreviousClose : _fallbackPreviousClose;
            var input = new ChartBriefingInput
            {
                Symbol = symbol,
                CompanyName = NameText.Text ?? "",
                Last = LastPriceNow() ?? 0,
                PreviousClose = previousClose,
                RelativeVolume = _relVol,
                Minutes = _minutes,
                Bars = _bars.ToArray(),
                PipBars = _pip != null && _pip.Bars != null ? _pip.Bars.ToArray() : new ChartBar[0],
                Levels = _canvas.OuterLevelsShown ?? _canvas.LevelsShown ?? _canvas.MeasureLevels(),
                InnerLevels = _canvas.InnerLevelsShown,
                Vwap = _canvas.VwapShown,
                Alerts = _alertList.Visible(),
                AiTrades = premium ? _aiTrades.Where(t => t != null).ToArray() : new AiTrade[0],
                AiAllowed = premium,
                MarketZone = _calendar.Zone,
                Delayed = _source.IsDelayed,
                NowTimeT = ChartBar.ToTimeT(DateTime.UtcNow),
            };

            // A daily chart already holds the daily bars.
            bool haveDaily = _minutes == 0, haveMetrics = false, finished = false;
            // On a daily chart the daily bars are the same array as Bars, so no request is made.
            if (haveDaily) input.DailyBars = input.Bars;
            IDisposable metrics = null;
            // The timeout starts before either request, so a source that never answers still ends
            // the wait after BriefingWaitSeconds.
            var wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(BriefingWaitSeconds) };
            // finish runs its body once only, whichever of the timer, the daily bars or the
            // metrics calls it first. It stops the timer and disposes the metrics subscription.
            // For example, metrics at 1 s and daily bars at 2 s finish at 2 s; if the bars never
            // come, the timer finishes with DailyBars unset.
            Action finish = () =>
            {
                if (finished) return;
                finished = true;
                wait.Stop();
                if (metrics != null) metrics.Dispose();
                // A view disposed or a symbol changed during the wait hands null instead of the
                // input.
                done(_disposed || symbol != _symbol ? null : input);
            };
            wait.Tick += (s, e) => finish();
            wait.Start();

            // The request asks for up to 260 daily rows. Its answer is queued to the dispatcher,
            // so the flags are read and written on the UI thread.
            if (!haveDaily)
                _source.RequestBars(new BarsRequest { Symbol = symbol, Minutes = 0, RowCount = 260 }, result =>
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A failed or null result leaves DailyBars unset but still counts as done,
                        // so the briefing need not wait for the timeout.
                        if (result != null && !result.Failed) input.DailyBars = result.Bars.ToArray();
                        haveDaily = true;
                        if (haveMetrics) finish();
                    })));
            // Updates are queued through BeginInvoke, so finish runs only after metrics has been
            // assigned here and can dispose the subscription.
            metrics = _source.SubscribeMetrics(symbol, BriefingCodes, update =>
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // A null update is ignored, and only the first update is used.
                    if (update == null || haveMetrics) return;
                    input.Metrics = update.Metrics.Select(m => new BriefingMetric
                    {
                        Code = m.Code,
                        Description = m.Description,
                        Value = BriefingNumber(m.Raw),
                        Text = StockPanelNumbers.Format(m.Raw, m.Format, m.Units, update.Price),
                    }).ToArray();
                    haveMetrics = true;
                    if (haveDaily) finish();
                })));
        }

        // A figure's number, or null when its raw text is not one.
        private static double? BriefingNumber(string raw)
        {
            // The parse uses NumberStyles.Float in the invariant culture. "12.5" gives 12.5 and
            // "1.2E3" gives 1200, while "1,200" and "N/A" give null, because thousands separators
            // are not allowed.
            double value;
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
        }
        #endregion

        #region Card helpers

        /// <summary>A text in the chart's vocabulary: its brush and size follow the theme tokens.</summary>
        private TextBlock Text(string text, string brushKey, string fontKey, bool wrap)
        {
            // Wrapping is chosen by the caller, and the text is always centered vertically.
            var block = new TextBlock
            {
                Text = text,
                TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Foreground and size are resource references, not copied values, so a theme switch
            // restyles every such text at once.
            block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            block.SetResourceReference(TextBlock.FontSizeProperty, fontKey);
            return block;
        }

        /// <summary>A card button: the primary one is the accent button, the others are text buttons.</summary>
        private Button CardButton(string text, string automationId, string tip, Action click, bool primary)
        {
            // Card buttons take no focus, so clicking them leaves keyboard focus where it was.
            var button = new Button
            {
                Content = text,
                Style = (Style)FindResource(primary ? "Mc.Button" : "Cv.TextButton"),
                Focusable = false,
                ToolTip = tip,
                Margin = new Thickness(0, 0, 8, 0),
                Padding = new Thickness(10, 3, 10, 3),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Only the primary button gets the accent background, on top of the Mc.Button style.
            if (primary) button.SetResourceReference(Control.BackgroundProperty, "AccentBrush");
            FollowFont(button, 12);
            AutomationProperties.SetAutomationId(button, automationId);
            // The Click event is wrapped so callers pass a plain Action.
            button.Click += (s, e) => click();
            return button;
        }

        /// <summary>A floating card on the chart, in the theme's card colors.</summary>
        private Border Card(UIElement inner, string automationId)
        {
            // A card is a one-pixel bordered box with rounded corners. Its background and border
            // brush are theme resource references, and its automation id is set here.
            var card = new Border
            {
                Child = inner,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
            };
            card.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            AutomationProperties.SetAutomationId(card, automationId);
            return card;
        }
        #endregion
    }
}
