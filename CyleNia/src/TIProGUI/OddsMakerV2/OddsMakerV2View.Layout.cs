using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View : UserControl, IDisposable
    {
        /// <summary>The two-step live-money confirmation.</summary>
        private UIElement LiveConfirm(OmMmAccount account, bool asTested)
        {
            // Builds the live-money confirmation panel: the LIVE warning, what the Money Machine
            // will do, an optional warning about exits that keep the day running, then Yes and
            // Cancel. asTested only changes the wording here and is passed on to Send unchanged.
            var panel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
            var warning = new TextBlock
            {
                Text = "⚠ " + account.Shown + " is a LIVE account.",
                FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
            };
            warning.SetResourceReference(TextBlock.ForegroundProperty, "LossBrush");
            panel.Children.Add(warning);
            var detail = Muted("The Money Machine will place real orders with real money, on its own, " +
                "with no further confirmation"
                + (asTested ? ", using the exits it was tested with." : ", using your Money Machine defaults."), 12);
            detail.Margin = new Thickness(0, 4, 0, 10);
            panel.Children.Add(detail);

            // When the exits in force keep a real day running on, say so here,
            // before they press Yes (the exits in force may be other than the
            // ones the strategy tested with).
            string noStop = LiveNoStopWarning(_run?.Setup, asTested, SessionMinutes);
            // LiveNoStopWarning returns null when there is nothing to warn about, and then the
            // panel carries no extra line.
            if (noStop != null)
            {
                var warn = new TextBlock
                {
                    Text = noStop, FontSize = 13, FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, -4, 0, 10)
                };
                warn.SetResourceReference(TextBlock.ForegroundProperty, "LossBrush");
                AutomationProperties.SetAutomationId(warn, "MoneyMachineLiveNoStop");
                panel.Children.Add(warn);
            }
            var buttons = new StackPanel { Orientation = Orientation.Horizontal };
            // While a send is in flight both buttons are disabled and Yes reads "Sending…", so a
            // second click cannot place a second request before the card is refreshed.
            var yes = new Button
            {
                Content = _mmSending ? "Sending…" : "Yes, trade real money",
                Style = S("Mc.Button"), Padding = new Thickness(16, 6, 16, 6),
                Focusable = false, IsEnabled = !_mmSending
            };
            yes.SetResourceReference(BackgroundProperty, "LossSoftBrush");
            AutomationProperties.SetAutomationId(yes, "MoneyMachineLiveYes");
            yes.Click += (s, e) => Send(account, asTested);
            buttons.Children.Add(yes);
            var no = new Button
            {
                Content = "Cancel", Style = S("Mc.Button"), Padding = new Thickness(16, 6, 16, 6),
                Margin = new Thickness(8, 0, 0, 0), Focusable = false, IsEnabled = !_mmSending
            };
            AutomationProperties.SetAutomationId(no, "MoneyMachineLiveCancel");
            // Cancel only clears the pending live confirmation and redraws the card; nothing is
            // sent.
            no.Click += (s, e) => { _mmConfirmLive = null; RefreshMoneyMachineCard(); };
            buttons.Children.Add(no);
            panel.Children.Add(buttons);
            return panel;
        }

        /// <summary>Hand the confirmed setup to the rest of the app.</summary>
        private void Send(OmMmAccount account, bool asTested)
        {
            // Sending is guarded twice: a send already in flight, or no listener on
            // MoneyMachineSendRequested, makes this a no-op, so the event is raised at most once
            // per confirmation.
            if (_mmSending || MoneyMachineSendRequested == null) return;
            // _mmSending is set and the card is redrawn before the event is raised, so a handler
            // that runs synchronously already sees the card in its "Sending…" state.
            _mmSending = true;
            _mmLastAccount = account.Name;
            _mmLastAsTested = asTested;
            RefreshMoneyMachineCard();
            MoneyMachineSendRequested(account.Name, asTested);
        }

        // The mode color is the card's border, the one cue that these
        // numbers are the Money Machine's own.
        private Border MoneyMachineBorder(UIElement child, string brush)
        {
            var card = Card(child);
            card.BorderThickness = new Thickness(2);
            card.SetResourceReference(Border.BorderBrushProperty, brush);
            AutomationProperties.SetAutomationId(card, "MoneyMachineCard");
            // Remembers the most recently built card, so whatever reads _mmCard always sees the
            // last build.
            _mmCard = card;
            return card;
        }

        // ---------------------------------------------------------------
        //  Layout modes
        // ---------------------------------------------------------------

        /// <summary>
        /// Today's fit-break, or the measured three-level layout. Chosen by the window's own
        /// measured width: it changes the instant the user resizes, no second
        /// trigger.
        /// </summary>
        public OmLayout Layout { get; private set; }

        /// <summary>
        /// The window is too short to show a Results overview whole, so Auto
        /// trims the chart.
        /// </summary>
        public bool IsShort { get; private set; }

        /// <summary>Raised when the user switches between today's layout and Auto's.</summary>
        public event Action LayoutModeChanged;

        private void BuildLayout()
        {
            var pill = (Style)FindResource("Mc.PillSmall");
            _layoutToday = new RadioButton
            {
                Style = pill, Content = "Today's", GroupName = "OmLayoutMode", Focusable = false,
                Margin = new Thickness(0, 0, 4, 0),
                ToolTip = "The layout the OddsMaker has always had"
            };
            _layoutAuto = new RadioButton
            {
                Style = pill, Content = "Fit the window", GroupName = "OmLayoutMode", Focusable = false,
                ToolTip = "Compact, Medium or Wide, chosen by this window's size: it fits a laptop corner"
            };
            AutomationProperties.SetAutomationId(_layoutToday, "LayoutToday");
            AutomationProperties.SetAutomationId(_layoutAuto, "LayoutAuto");
            // The _syncing guard stops SyncLayoutBar's own IsChecked change from setting the mode
            // again and raising the change events a second time.
            _layoutToday.Checked += (s, e) => { if (!_syncing) SetLayoutMode(OmLayoutMode.Today); };
            _layoutAuto.Checked += (s, e) => { if (!_syncing) SetLayoutMode(OmLayoutMode.Auto); };
            LayoutBar.Children.Add(_layoutToday);
            LayoutBar.Children.Add(_layoutAuto);
            // A window resize may change the layout mode, the overview ladder and the events
            // panel. UpdateLayout runs first so that RefitOverview compares against the newly
            // resolved Layout.
            SizeChanged += (s, e) => { UpdateLayout(false); RefitOverview(); RefitWhyEvents(); };
            // The header can outgrow its bar without the window changing
            // layout, so it refits off its own bar too.
            HeaderBar.SizeChanged += (s, e) => { if (e.WidthChanged) FitHeader(); };
            SyncLayoutBar();
            ApplyChrome();
        }

        private void SetLayoutMode(OmLayoutMode mode)
        {
            // Re-checking the mode already in force does nothing, so no settings-changed event is
            // raised for it.
            if (_s.LayoutMode == mode) return;
            _s.LayoutMode = mode;
            SyncLayoutBar();
            // The layout is forced to rebuild even when the width rule returns the same layout,
            // because the chrome and setup differ between Today and Auto at the same width.
            UpdateLayout(true);
            LayoutModeChanged?.Invoke();
            RaiseSettingsChanged();
        }

        private void SyncLayoutBar()
        {
            if (_layoutToday == null) return;
            // Saves and restores the previous _syncing value rather than clearing it, so a nested
            // call inside another sync does not end the outer one early.
            bool was = _syncing; _syncing = true;
            (_s.LayoutMode == OmLayoutMode.Auto ? _layoutAuto : _layoutToday).IsChecked = true;
            LayoutHint.Text = _s.LayoutMode == OmLayoutMode.Auto
                ? "Now " + Layout.ToString().ToLowerInvariant() + ". It changes as you resize the window, down to a laptop corner."
                : "The layout the OddsMaker has always had.";
            _syncing = was;
        }

        private void UpdateLayout(bool force)
        {
            // Before the first measure ActualWidth is 0, so the width rule cannot apply: Today
            // falls back to Wide and Auto keeps its current layout. The previous Layout and
            // IsShort are passed to the rules, which lets them compare against the current state.
            OmLayout mode = ActualWidth > 0
                ? OmLayoutRules.For(ActualWidth, Layout, _s.LayoutMode)
                : (_s.LayoutMode == OmLayoutMode.Today ? OmLayout.Wide : Layout);
            // Only Auto reacts to height, so today's layout never moves.
            bool short_ = _s.LayoutMode == OmLayoutMode.Auto
                && OmLayoutRules.IsShort(ActualHeight, IsShort);
            // Without force, nothing is redrawn unless the layout or the short flag actually
            // changed, so a resize inside the same band costs nothing.
            if (!force && mode == Layout && short_ == IsShort) return;
            Layout = mode;
            IsShort = short_;
            SyncLayoutBar();
            OnLayoutChanged();
        }

        private void OnLayoutChanged()
        {
            // The bottom sheet belongs only to Auto's Compact layout; leaving Compact closes any
            // sheet that is open.
            if (!UseBottomBar) HideMoneyMachineSheet();
            ApplyChrome();
            ApplySetupLayout();
            RefreshActionBar();
            // Only a Results page on show is rebuilt now. Otherwise the results are marked stale
            // and rebuilt when next drawn.
            if (_run != null && _page == OmPage.Results) RebuildResults();
            else if (_run != null) _resultsStale = true;
        }

        /// <summary>
        /// A resize past the Results body's last drawn rule (the overview's
        /// ladder or the body's width mode) refits the page, so the body in
        /// place always matches its rule. Tabs
        /// not on show are rebuilt when they are next drawn.
        /// </summary>
        private void RefitOverview()
        {
            if (_run == null) return;
            // The HasValue checks mean that a body never drawn does not count as mismatched.
            bool ladder = _overviewDrawnFor.HasValue && OverviewLayout != _overviewDrawnFor.Value;
            bool mode = _bodyDrawnNarrow.HasValue && NarrowBody != _bodyDrawnNarrow.Value;
            if (!ladder && !mode) return;
            // Only the tab on show is rebuilt, and only when the change concerns it: the ladder
            // drives the overview and coach tabs, the width mode drives the summary tab. Any other
            // mismatch just marks the results stale.
            if (_page == OmPage.Results
                && ((((ladder && (_resultTab == "overview" || _resultTab == "coach")) || (mode && _resultTab == "summary"))))) BuildResultBody();
            else if (ladder || mode) _resultsStale = true;
        }

        // ---- resolved chrome and layout, per step ------------------------

        /// <summary>True in Auto's layouts, false in today's.</summary>
        private bool NewLayouts { get { return _s.LayoutMode == OmLayoutMode.Auto; } }

        /// <summary>Auto's Compact: the setup collapses to its health row and the bottom bar carries the levers.</summary>
        private bool UseBottomBar { get { return NewLayouts && Layout == OmLayout.Compact; } }

        /// <summary>
        /// Auto's Compact uses ExploreTop as its gutter; every other layout uses 20.
        /// </summary>
        private double Gutter { get { return NewLayouts && Layout == OmLayout.Compact ? ExploreTop : 20; } }

        // ---- header ------------------------------------------------------

        /// <summary>
        /// The header chrome, resolved from the layout: today's keeps the
        /// pills, Auto's shows the seamless segmented group.
        /// Idempotent, and called after every resize and before every
        /// header fit.
        /// </summary>
        private void ApplyChrome()
        {
            if (HeaderBar == null) return;
            bool shallow = NewLayouts;
            // The chrome's look tracks the layout, not the lens.
            if (shallow || !_chromeToday)
            {
                HeaderBar.Height = shallow ? 36 : double.NaN;
                HeaderBar.Padding = shallow ? new Thickness(10, 0, 8, 0) : new Thickness(14, 7, 14, 7);
                var grp = shallow ? S("Om.SegmentGroup") : null;
                PageGroup.Style = grp;
                ModeGroup.Style = grp;
                var seg = S(shallow ? "Om.Segment" : "Om.PillBar");
                foreach (var b in _pageButtons) b.Style = seg;
                foreach (var b in _modeButtons) b.Style = seg;
                _chromeToday = !shallow;
            }
            // In Today the mode group is always shown; in Auto it is shown only in Wide. The lens
            // bar takes its place whenever it is hidden.
            bool wide = !shallow || Layout == OmLayout.Wide;
            ModeGroup.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
            HeaderDivider.Visibility = !shallow && wide ? Visibility.Visible : Visibility.Collapsed;
            if (shallow && wide) ModeGroup.Margin = new Thickness(8, 0, 0, 0);
            // The title's lead-in yields in Auto's Compact, so the strategy
            // gets the width.
            TitleWord.Visibility = shallow && Layout == OmLayout.Compact ? Visibility.Collapsed : Visibility.Visible;
            TitleStrategy.Visibility = Visibility.Visible;
            // Strategy title caps: Today 260; Auto Compact 150, Medium 280, Wide 420.
            TitleStrategy.MaxWidth = !shallow ? 260
                : Layout == OmLayout.Compact ? 150
                : Layout == OmLayout.Medium ? 280 : 420;
            TitleStrategy.Margin = shallow && Layout == OmLayout.Compact
                ? new Thickness(0, 0, 10, 0) : new Thickness(8, 0, 16, 0);
            StatusText.Visibility = shallow && Layout == OmLayout.Compact ? Visibility.Collapsed : Visibility.Visible;

            // The header's own lens, shown exactly when the mode group is not.
            if (_lensClassic == null)
            {
                _lensClassic = new RadioButton { Style = S("Om.Segment"), Content = "Classic", GroupName = "OmLens", Focusable = false };
                _lensQuant = new RadioButton { Style = S("Om.Segment"), Content = "Quant", GroupName = "OmLens", Focusable = false };
                AutomationProperties.SetAutomationId(_lensClassic, "LensClassic");
                AutomationProperties.SetAutomationId(_lensQuant, "LensQuant");
                _lensClassic.Checked += (s, e) => { if (!_syncing) Mode = OmMode.Classic; };
                _lensQuant.Checked += (s, e) => { if (!_syncing) Mode = OmMode.Quant; };
                var inner = new StackPanel { Orientation = Orientation.Horizontal };
                inner.Children.Add(_lensClassic); inner.Children.Add(_lensQuant);
                LensBar.Children.Add(new Border { Style = S("Om.SegmentGroup"), Child = inner });
            }
            // Checking a lens button here must not set Mode back, so _syncing is raised for the
            // assignment.
            bool was = _syncing; _syncing = true;
            (_s.Mode == OmMode.Quant ? _lensQuant : _lensClassic).IsChecked = true;
            _syncing = was;
            LensLabel.Visibility = LensBar.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Restores the header whole, then drops its items step by step until
        /// what's left fits its own bar.
        /// </summary>
        private void FitHeader()
        {
            if (_fittingHeader || HeaderBar == null || HeaderLeft == null || HeaderRight == null) return;
            // Guards against re-entry: the measuring and restyling below can resize HeaderBar,
            // which calls FitHeader again through its SizeChanged handler.
            _fittingHeader = true;
            try
            {
                // The header is first restored whole: the chrome is reapplied, then every action
                // button is shown with its full words from Tag. Shrinking then starts from full
                // size, so a wider window gets items back.
                ApplyChrome();
                foreach (var b in ActionBar.Children.OfType<Button>())
                {
                    b.Visibility = Visibility.Visible;
                    var words = b.Tag as string;
                    if (words != null) b.Content = words;
                }
                double room = HeaderBar.ActualWidth - HeaderBar.Padding.Left - HeaderBar.Padding.Right
                    - HeaderBar.BorderThickness.Left - HeaderBar.BorderThickness.Right;
                // A bar that has not been laid out yet, or is narrower than its padding, is left
                // restored rather than stripped bare.
                if (room <= 0) return;
                foreach (var step in HeaderSteps())
                {
                    // The fit is checked before each step, so steps run only while the header
                    // still overflows and stop at the first one that fits.
                    if (HeaderNeeds() <= room) return;
                    step();
                }
            }
            finally
            {
                _fittingHeader = false;
            }
        }

        /// <summary>The width the header's items want as they stand now.</summary>
        private double HeaderNeeds()
        {
            // Measures are invalidated first, since the steps just changed visibility and content
            // and a cached DesiredSize would be stale.
            foreach (UIElement item in new UIElement[] { ActionBar, PageGroup, ModeGroup, HeaderLeft, HeaderRight, StatusText })
                item.InvalidateMeasure();
            // Desired width of an element, margins included; 0 if collapsed.
            Func<FrameworkElement, double> width = el =>
            {
                if (el.Visibility == Visibility.Collapsed) return 0;
                el.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                return el.DesiredSize.Width;
            };
            // ActionBar, PageGroup and ModeGroup are invalidated but not summed here; the total
            // counts HeaderLeft, HeaderRight and StatusText.
            return width(HeaderLeft) + width(HeaderRight) + width(StatusText);
        }

        /// <summary>
        /// The header's adaptive steps, in the order they are tried: each
        /// runs only while the header still doesn't fit its bar.
        /// </summary>
        private IEnumerable<Action> HeaderSteps()
        {
            // The order matters: the cheapest cuts come first, and the round-trip buttons, Money
            // Machine and AutoTrade, go last.
            yield return () => TitleWord.Visibility = Visibility.Collapsed;   // the title's lead-in
            // Math.Min only ever narrows, so a cap that ApplyChrome already set lower (150 in
            // Compact) is kept.
            yield return () => TitleStrategy.MaxWidth = Math.Min(TitleStrategy.MaxWidth, 150);
            yield return () => HideHeaderAction("HeaderAnother");
            yield return () => HideHeaderAction("HeaderCloud");
            yield return () => StatusText.Visibility = Visibility.Collapsed;
            yield return () => TitleStrategy.MaxWidth = Math.Min(TitleStrategy.MaxWidth, 80);
            // The mode group and its divider give way to the smaller lens.
            yield return () =>
            {
                ModeGroup.Visibility = Visibility.Collapsed;
                HeaderDivider.Visibility = Visibility.Collapsed;
                LensLabel.Visibility = LensBar.Visibility = Visibility.Visible;
            };
            yield return () =>
            {
                ShortenHeaderAction("HeaderMoneyMachine", "Money Machine");
                ShortenHeaderAction("HeaderSim", "AutoTrade");
                ShortenHeaderAction("HeaderOptimize", "Optimize");
                ShortenHeaderAction("HeaderOpenAlert", "Alert window");
                ShortenHeaderAction("HeaderRunAgain", "Run");
                ShortenHeaderAction("HeaderRun", "Run");
            };
            yield return () => HideHeaderAction("HeaderOptimize");
            yield return () => HideHeaderAction("HeaderOpenAlert");
            yield return () => TitleStrategy.Visibility = Visibility.Collapsed;    // the strategy, before what completes the round trip
            yield return () =>                                                      // ... and then finally what completes the round trip
            {
                HideHeaderAction("HeaderMoneyMachine");
                HideHeaderAction("HeaderSim");
            };
        }

        /// <summary>The header button bearing an automation id, if it's shown at all.</summary>
        private Button HeaderAction(string id)
        {
            return ActionBar.Children.OfType<Button>()
                .FirstOrDefault(b => AutomationProperties.GetAutomationId(b) == id);
        }

        private void HideHeaderAction(string id)
        {
            var b = HeaderAction(id);
            if (b != null) b.Visibility = Visibility.Collapsed;
        }

        /// <summary>Puts shorter words on a header button, if it's there.</summary>
        private void ShortenHeaderAction(string id, string words)
        {
            var b = HeaderAction(id);
            if (b != null) b.Content = words;
        }

        // ---- the Results body's layouts ----

        private double ChartHeight
        {
            get
            {
                if (!NewLayouts) return StockChartHeight;
                // Short windows trim the chart rather than push the rest of
                // the page out of view.
                return Layout == OmLayout.Compact
                    ? (IsShort ? 160 : 190)
                    : (IsShort ? 220 : 280);
            }
        }

        private OmLayout OverviewLayout
        {
            get
            {
                // Today's overview keeps its own width ladder; Auto uses its three layouts
                // directly.
                if (!NewLayouts) return OmLayoutRules.TodayOverview(ActualWidth);
                // Auto's own three layouts are the overview's ladder.
                return Layout;
            }
        }

        private void AddFittedOverview(StackPanel panel, OmEquityResult eq, double pf, OmLayout layout)
        {
            var streaks = OmStreaks.Of(eq.Series);
            // Compact stacks the chart over a 2 x 2 tile grid in one column. Wider layouts put the
            // chart and calendar left and the stats right.
            if (layout == OmLayout.Compact)
            {
                panel.Children.Add(ChartColumn(eq));
                panel.Children.Add(CompactTiles(eq, pf, streaks));
                if (PhD) AddTryNext(panel, 1);
                return;
            }
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The stat column's width reuses StockChartHeight.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(StockChartHeight) });
            var left = new StackPanel();
            left.Children.Add(ChartColumn(eq));
            left.Children.Add(CalendarColumn(eq, streaks));
            grid.Children.Add(left);
            var right = StatColumn(eq, pf);
            ((FrameworkElement)right).Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);
            panel.Children.Add(grid);
            if (PhD) AddTryNext(panel, 2);
        }

        /// <summary>Compact's fixed 2 x 2 tile grid, in today's narrow Overview's order.</summary>
        private UIElement CompactTiles(OmEquityResult eq, double pf, OmStreaks streaks)
        {
            var summary = eq.Summary;
            var grid = new UniformGrid { Columns = 2 };
            // Profit-factor bands: under 1 Losing, under 1.5 Profitable, under 2 Good, otherwise
            // Strong. A NaN factor gets no note and no brush.
            string pfNote = double.IsNaN(pf) ? "" : pf < 1 ? "Losing" : pf < 1.5 ? "Profitable" : pf < 2 ? "Good" : "Strong";
            string pfBrush = double.IsNaN(pf) ? null : pf < 1 ? "LossBrush" : pf < 1.5 ? "WorkingBrush" : "GainBrush";
            grid.Children.Add(StatTile("PROFIT FACTOR", OmCoach.Pf(pf), pfNote + " · after costs", pfBrush,
                double.IsNaN(pf) || double.IsInfinity(pf) ? -1 : Math.Min(1, pf / 3)));
            grid.Children.Add(StatTile("WIN RATE", summary.WinRatePercent.ToString("0.0", CultureInfo.CurrentCulture) + "%",
                summary.Winners.ToString("N0", CultureInfo.CurrentCulture) + " of " + summary.Trades.ToString("N0", CultureInfo.CurrentCulture),
                summary.WinRatePercent >= 50 ? "GainBrush" : "LossBrush", summary.WinRatePercent / 100.0, true));
            grid.Children.Add(StatTile("RETURN",
                double.IsNaN(summary.ReturnPercent) ? "" : Signed(summary.ReturnPercent, "0.0") + "%",
                Money(_s.Sizing.StartingEquity, 0, false) + " → " + Money(summary.EndingEquity, 0, false),
                summary.ProfitAfterCosts >= 0 ? "GainBrush" : "LossBrush", -1));
            // A non-negative worst day means the run had no losing day.
            grid.Children.Add(StatTile("WORST DAY", Money(streaks.WorstDay, 0, true),
                streaks.WorstDay >= 0 ? "no losing day" : "the biggest losing day",
                streaks.WorstDay < 0 ? "LossBrush" : "GainBrush", -1));
            return grid;
        }

        /// <summary>PhD only: the coach's fixes as cards, warnings last.</summary>
        private void AddTryNext(StackPanel panel, int columns)
        {
            if (_coach == null || _coach.Fixes.Count == 0) return;
            panel.Children.Add(new TextBlock { Text = "WHAT TO TRY NEXT", Style = S("Om.Label"), Margin = new Thickness(0, 14, 0, 8) });
            var grid = new UniformGrid { Columns = columns };
            // The fixes come first, then the warnings.
            foreach (var f in _coach.Fixes.Where(f => !f.IsWarning).Concat(_coach.Fixes.Where(f => f.IsWarning)))
            {
                var item = FixCard(f);
                // The right margin is added only when there are several columns, so a single
                // column sits flush.
                item.Margin = new Thickness(0, 0, columns > 1 ? 10 : 0, 10);
                grid.Children.Add(item);
            }
            panel.Children.Add(grid);
        }

        // ---------------------------------------------------------------
        //  The Money Machine bottom sheet (measured verdict G, Option B)
        // ---------------------------------------------------------------

        private bool MoneyMachineSheetOpen { get { return _mmSheetLayer != null && _mmSheetLayer.Visibility == Visibility.Visible; } }

        /// <summary>
        /// Builds the scrim and sheet once, spanning every row of the root
        /// Grid, then swaps the Money Machine card in as its content on each
        /// open: the same single card build the setup panel uses.
        /// </summary>
        private void ShowMoneyMachineSheet()
        {
            if (_mmSheetLayer == null)
            {
                // The layer is built once and reused. It is focusable so that it can take focus on
                // open and receive the Escape key.
                _mmSheetLayer = new Grid { Visibility = Visibility.Collapsed, Focusable = true };
                // Span all three rows of the root Grid.
                Grid.SetRowSpan(_mmSheetLayer, 3);
                AutomationProperties.SetAutomationId(_mmSheetLayer, "MoneyMachineSheet");
                // A 0x99 alpha gives a semi-transparent black scrim. Clicking it closes the sheet.
                var scrim = new Border { Background = new SolidColorBrush(Color.FromArgb(0x99, 0, 0, 0)) };
                scrim.MouseLeftButtonDown += (s, e) => HideMoneyMachineSheet();
                _mmSheetLayer.Children.Add(scrim);
                _mmSheet = new Border
                {
                    VerticalAlignment = VerticalAlignment.Bottom,
                    CornerRadius = new CornerRadius(14, 14, 0, 0),
                    BorderThickness = new Thickness(0, 1, 0, 0),
                    Padding = new Thickness(12, 8, 12, 12)
                };
                _mmSheet.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                _mmSheet.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
                var stack = new StackPanel();
                var handle = new Border
                {
                    Width = 36, Height = 4, CornerRadius = new CornerRadius(2),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 0, 0, 8), Cursor = Cursors.Hand
                };
                handle.SetResourceReference(Border.BackgroundProperty, "LineHoverBrush");
                handle.MouseLeftButtonUp += (s, e) => HideMoneyMachineSheet();
                stack.Children.Add(handle);
                _mmSheetScroll = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Focusable = false
                };
                stack.Children.Add(_mmSheetScroll);
                _mmSheet.Child = stack;
                _mmSheetLayer.Children.Add(_mmSheet);
                _mmSheetLayer.KeyDown += (s, e) =>
                {
                    if (e.Key == Key.Escape)
                    {
                        HideMoneyMachineSheet();
                        e.Handled = true;
                    }
                };
                ((Grid)Content).Children.Add(_mmSheetLayer);
            }
            // Most of the window, less the sheet's own padding and handle
            // (range 47).
            _mmSheetScroll.MaxHeight = Math.Max(200, ActualHeight * 0.85 - 40);
            _mmSheetLayer.Visibility = Visibility.Visible;
            // The card is refilled on every open, so the sheet always shows the current card
            // state.
            FillMoneyMachineSheet();
            // A fresh transform for each open starts the slide 60 units lower, so a reopen replays
            // the animation.
            var slide = new TranslateTransform(0, 60);
            _mmSheet.RenderTransform = slide;
            slide.BeginAnimation(TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(
                    60, 0, TimeSpan.FromMilliseconds(240))
                {
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                    }
                });
            _mmSheetLayer.BeginAnimation(OpacityProperty,
                new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            // Focus moves to the layer so that Escape works at once.
            _mmSheetLayer.Focus();
        }

        /// <summary>Swaps the live card in as the scroll view's content: same card, same automation id, single definition.</summary>
        private void FillMoneyMachineSheet()
        {
            // With no run there is no card to show, and the sheet keeps whatever it held before.
            if (_mmSheetScroll == null || _run == null) return;
            var card = MoneyMachineCard();
            // The card's own frame is stripped so it reads as the sheet's content rather than a
            // card within a card.
            card.BorderThickness = new Thickness(0);
            card.Background = Brushes.Transparent;
            card.Padding = new Thickness(2, 0, 2, 0);
            card.Margin = new Thickness(0);
            _mmSheetScroll.Content = card;
            ScaleFonts(card);
        }

        private void HideMoneyMachineSheet()
        {
            // A sheet that is already hidden or was never built needs no fade.
            if (!MoneyMachineSheetOpen) return;
            var fade = new System.Windows.Media.Animation.DoubleAnimation(
                1, 0, TimeSpan.FromMilliseconds(160));
            fade.Completed += (s, e) =>
            {
                _mmSheetLayer.Visibility = Visibility.Collapsed;
                // Clearing the animation clock is needed; otherwise the held end value of 0 would
                // override the local Opacity of 1 and the next open would start from a stale
                // value.
                _mmSheetLayer.BeginAnimation(OpacityProperty, null);
                _mmSheetLayer.Opacity = 1;
            };
            _mmSheetLayer.BeginAnimation(OpacityProperty, fade);
        }
    }
}
