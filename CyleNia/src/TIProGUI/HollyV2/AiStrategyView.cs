using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// The Holly strategy window: pulses up top, the strategy grid, and a rail
    /// with the selected strategy's card and today's P&amp;L.
    /// </summary>
    public sealed class AiStrategyView : UserControl, IDisposable
    {
        /// <summary>
        /// The rail is 28% of the window width, clamped to 300..400. At 1000 wide that gives 280,
        /// raised to 300; at 1200 it gives 336; at 1500 it gives 420, capped at 400.
        /// </summary>
        public const double RailMin = 300;
        public const double RailMax = 400;
        public const double RailPercent = 0.28;

        /// <summary>
        /// Below this width the grid and the rail are stacked in one scrolling
        /// column; at or above it they sit side by side.
        /// </summary>
        public const double SingleColumnWidth = 1100;

        private readonly IHollyClock _clock;
        private readonly HollyShell _shell = new HollyShell();
        private readonly StrategyPanel _panel = new StrategyPanel();
        private readonly PnlCard _pnl = new PnlCard();

        // The selected strategy's card: title, total, day line, equity, rules
        // and the Open trades button.
        private readonly Border _card = new Border();
        private readonly TextBlock _cardTitle = new TextBlock();
        private readonly TextBlock _cardTotal = new TextBlock();
        private readonly TextBlock _cardLine = new TextBlock();
        private readonly TextBlock _cardRules = new TextBlock();
        private readonly EquityChart _cardEquity = new EquityChart { Height = 70 };
        private readonly Button _openTrades = new Button();

        // Wide layout: grid on the left, rail on the right. Narrow layout:
        // grid stacked over the rail in one scroll viewer.
        private readonly Grid _wide = new Grid();
        private readonly StackPanel _rail = new StackPanel();
        private readonly ScrollViewer _railScroll = new ScrollViewer();
        private readonly ScrollViewer _narrowScroll = new ScrollViewer();
        private readonly StackPanel _narrowStack = new StackPanel();

        private IArmSink _armSink;
        private ArmStrip _arm;

        private StrategyBook _book = new StrategyBook();
        private SignalFilter _text = new SignalFilter();
        private IHollyTodayFeed _feed;
        private IPulseFeed _pulse;
        private HollyStrategySettings _settings = new HollyStrategySettings();

        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        private bool _dirty = true;
        private bool _pulseDirty = true;
        private int _lastSecond = -1;
        private bool _narrow;
        private bool _disposed;
        private bool _applying;
        private string _selected;

        /// <summary>
        /// Set by the host to say whether the view is currently hidden from the
        /// user. When it is not set, UnseenHold answers instead.
        /// </summary>
        public Func<bool> UnseenProbe;

        public AiStrategyView(IHollyClock clock, IArmSink armSink)
        {
            _clock = clock;
            // A null sink is replaced with a UI-only sink, so the arm strip and footer never have
            // to handle a missing sink.
            _armSink = armSink ?? new UiOnlyArmSink();

            Content = _shell;
            BuildContent();
            Wire();

            _timer.Tick += (s, e) => Tick();
            // Loaded can fire again after Unloaded has stopped the timer, so the timer restarts
            // here unless the view has been disposed.
            Loaded += (s, e) => { if (!_disposed) _timer.Start(); ArrangeForSize(); };
            Unloaded += (s, e) => _timer.Stop();
            SizeChanged += (s, e) => ArrangeForSize();
            // This builds the arm strip for the first time. RefreshFooter does nothing until _arm
            // exists.
            ApplySettings(_settings);
        }

        // ---------- the column ----------

        private void BuildContent()
        {
            // The card: title and total on top, the day line, the equity chart,
            // the rules and the Open trades button.
            _card.CornerRadius = new CornerRadius(10);
            _card.BorderThickness = new Thickness(1);
            _card.Padding = new Thickness(14, 10, 12, 10);
            _card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            _card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            StackPanel cardStack = new StackPanel();
            DockPanel head = new DockPanel();
            HollyTheme.Size(_cardTotal, TextBlock.FontSizeProperty, "Hero");
            _cardTotal.FontWeight = FontWeights.Bold;
            DockPanel.SetDock(_cardTotal, Dock.Right);
            HollyTheme.Size(_cardTitle, TextBlock.FontSizeProperty, "Small");
            _cardTitle.FontWeight = FontWeights.ExtraBold;
            _cardTitle.TextTrimming = TextTrimming.CharacterEllipsis;
            _cardTitle.VerticalAlignment = VerticalAlignment.Center;
            _cardTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            head.Children.Add(_cardTotal);
            head.Children.Add(_cardTitle);
            cardStack.Children.Add(head);

            HollyTheme.Size(_cardLine, TextBlock.FontSizeProperty, "Small");
            _cardLine.Margin = new Thickness(0, 2, 0, 6);
            _cardLine.TextWrapping = TextWrapping.Wrap;
            _cardLine.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            cardStack.Children.Add(_cardLine);

            _cardEquity.Margin = new Thickness(0, 0, 0, 6);
            cardStack.Children.Add(_cardEquity);

            HollyTheme.Size(_cardRules, TextBlock.FontSizeProperty, "Small");
            _cardRules.TextWrapping = TextWrapping.Wrap;
            _cardRules.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            cardStack.Children.Add(_cardRules);

            // Open trades: hidden until a row is selected.
            _openTrades.Content = "Open trades";
            _openTrades.Margin = new Thickness(0, 10, 0, 0);
            _openTrades.HorizontalAlignment = HorizontalAlignment.Left;
            _openTrades.Padding = new Thickness(14, 5, 14, 5);
            _openTrades.Resources.MergedDictionaries.Add(new ModernControlStyles());
            _openTrades.Style = (Style)_openTrades.FindResource("Mc.Button");
            _openTrades.Visibility = Visibility.Collapsed;
            cardStack.Children.Add(_openTrades);
            _card.Child = cardStack;

            _pnl.Margin = new Thickness(0, 8, 0, 0);

            _rail.Children.Add(_card);
            _rail.Children.Add(_pnl);

            _railScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _railScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            _railScroll.Content = _rail;
            _railScroll.Focusable = false;
            _railScroll.Margin = new Thickness(8);

            _wide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 420 });
            _wide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(RailMin) });
            Grid.SetColumn(_panel, 0);
            Grid.SetColumn(_railScroll, 1);
            _wide.Children.Add(_panel);
            _wide.Children.Add(_railScroll);

            _shell.SetContent(_wide);

            // Narrow: the grid stacked over the rail, in one scroll.
            _narrowScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _narrowScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            _narrowScroll.Content = _narrowStack;
            _narrowScroll.Focusable = false;

            _panel.SetEmptyText("Waiting for Holly’s strategies…");
            ShowSelection();
        }

        private void BuildArm()
        {
            _settings.Arm.Title = "Holly · Strategies";
            _arm = new ArmStrip(_settings.Arm, _armSink)
            {
                SignalsInScope = () => View().Count
            };

            // Changes pushed into the strip while settings are being applied are not user edits,
            // so they do not raise Edited. A disarm always raises Edited.
            _arm.Edited += () => { if (!_applying) Edited?.Invoke(); };

            _arm.Disarmed += () =>
            {
                RefreshFooter();
                Edited?.Invoke();
            };

            // Start asks for confirmation on an overlay first; if arming is
            // refused, the reason is shown as a toast.
            _arm.StartRequested += () =>
            {
                // The scope is read once when Start is clicked. The confirmation card and the Arm
                // call both use that same count, even if the view changes while the overlay is
                // open.
                int scope = _arm.SignalsInScope();
                ArmConfirmCard card = new ArmConfirmCard(_arm.Model, _armSink, scope,
                    () =>
                    {
                        _shell.HideOverlay();
                        // A null refusal means arming went through. Any other value is shown as
                        // the reason in a toast.
                        var refusal = _arm.Model.Arm(_armSink, scope);
                        _arm.Refresh();
                        if (refusal != null)
                        {
                            _shell.ShowToast("Could not arm: " + refusal);
                        }
                        RefreshFooter();
                        Edited?.Invoke();
                    },
                    () => _shell.HideOverlay());
                _shell.ShowOverlay(card);
            };

            // The strip is replaced on every build, so the panel is handed the new instance and
            // its saved visibility.
            _panel.SetArmStrip(_arm, _settings.Arm.Visible);
        }

        private void Wire()
        {
            _shell.SideChanged += side =>
            {
                // SetSide during ApplySettings raises SideChanged. Without this guard, loading
                // settings would be echoed back as an edit.
                if (_applying) return;
                _settings.Side = side; _text.Side = side;
                Recompute(); Edited?.Invoke();
            };
            // Search text is not saved with the settings, so it changes the view without raising
            // Edited.
            _shell.SearchChanged += text => { _text.Text = text; Recompute(); };
            // The pulse splitter's height is saved with the settings.
            _shell.PulseHeightCommitted += h => { _settings.PulseHeight = h; Edited?.Invoke(); };

            // Top-right actions are forwarded to the app by key.
            _shell.ActionRequested += key => ActionRequested?.Invoke(key);

            // The pulse window button goes out as the "pulsewindow" action.
            _shell.OpenPulseWindowRequested += () => ActionRequested?.Invoke("pulsewindow");

            // Clicking a pulse row opens its chart.
            _shell.PulseSymbolActivated += (symbol, isHigh) => SymbolActivated?.Invoke(symbol, false);

            // Window controls, same forwarding: the app decides what a dock
            // move and a link switch mean.
            _shell.DockChosen += c => DockChosen?.Invoke(c);
            _shell.LinkChosen += c => LinkChosen?.Invoke(c);
            _shell.LinkManageRequested += () => LinkManageRequested?.Invoke();
            _shell.LockedLinkClicked += () => LockedLinkClicked?.Invoke();

            // A display change is a settings edit.
            _shell.DisplayChanged += () => Edited?.Invoke();
            // After a font change the columns are re-fitted once layout has run.
            _shell.FontChanged += () => Dispatcher.BeginInvoke(new Action(_panel.FitColumns),
                DispatcherPriority.Loaded);

            _panel.SortChanged += (c, d) => { _settings.Sort = c; _settings.SortDescending = d; Recompute(); Edited?.Invoke(); };
            _panel.FilterChanged += f => { _settings.Filter = f; Recompute(); Edited?.Invoke(); };
            _panel.SegmentChosen += s => { _settings.Segment = s; Recompute(); Edited?.Invoke(); };
            _panel.OpenTradesRequested += key => OpenSelectedTrades(key);
            // Only the card changes here. The selection is not part of the saved settings.
            _panel.SignalSelected += key => { _selected = key; ShowSelection(); };
            _panel.SymbolClicked += (key, dbl) =>
            {
                StrategyRow row = _book.Find(key);
                // A row with no last symbol does nothing, as does a key that no longer matches a
                // row.
                if (row != null && !string.IsNullOrEmpty(row.LastSymbol))
                    SymbolActivated?.Invoke(row.LastSymbol, dbl);
            };
            _panel.SizeEdited += size =>
            {
                if (_applying) return;
                _settings.Size = size; Recompute(); Edited?.Invoke();
            };
            // The strip is re-attached with the new visibility, and the choice is saved.
            _panel.ArmToggled += shown => { _settings.Arm.Visible = shown; _panel.SetArmStrip(_arm, shown); Edited?.Invoke(); };

            // The card's button opens the trades of the selected row.
            _openTrades.Click += (s, e) => OpenSelectedTrades(_selected);
        }

        /// <summary>
        /// Asks the app to open the trades of the strategy under the key,
        /// by the strategy's name. Nothing if the row is gone.
        /// </summary>
        private void OpenSelectedTrades(string key)
        {
            StrategyRow row = _book.Find(key);
            if (row != null) OpenTradesRequested?.Invoke(row.Name);
        }

        // ---------- settings ----------

        /// <summary>Apply without echoing through Edited: these are loads, not user edits.</summary>
        public void ApplySettings(HollyStrategySettings settings)
        {
            // The flag stops the panel and shell events raised by the setters below from being
            // treated as user edits. The finally block clears it even if one of the setters
            // throws.
            _applying = true;
            try
            {
                // A null argument loads defaults, so _settings is never null after this.
                _settings = settings ?? new HollyStrategySettings();
                _shell.SetPulseHeight(_settings.PulseHeight);
                _panel.SetSize(_settings.Size);
                _shell.SetSide(_settings.Side);
                _text.Side = _settings.Side;
                _panel.SetFilter(_settings.Filter);
                _panel.SetSort(_settings.Sort, _settings.SortDescending);
                // The arm strip is rebuilt over the newly loaded _settings.Arm.
                BuildArm();
                _dirty = true;
            }
            finally { _applying = false; }
            // Refresh runs after the flag is cleared, once every setting is in place.
            Refresh();
        }

        // ---------- feed + pulse ----------

        public void Attach(IHollyTodayFeed feed, IPulseFeed pulse)
        {
            // The old feeds are detached first, so they stop and no longer call back into this
            // view.
            Detach();
            _feed = feed;
            _pulse = pulse;
            // The handler is subscribed before Start, so a change raised at start is not missed.
            if (_feed != null) { _feed.Changed += OnFeed; _feed.Start(); }
            if (_pulse != null) { _pulse.Changed += OnPulse; _pulse.Start(); }
            _dirty = _pulseDirty = true;
            Refresh();
        }

        private void Detach()
        {
            if (_feed != null) { _feed.Changed -= OnFeed; _feed.Stop(); }
            if (_pulse != null) { _pulse.Changed -= OnPulse; _pulse.Stop(); }
            _feed = null; _pulse = null;
        }

        /// <summary>
        /// Feed callbacks only set flags. The actual repaint waits for the timer tick on the UI
        /// thread.
        /// </summary>
        private void OnFeed() => _dirty = true;      // picked up on the next tick
        private void OnPulse() => _pulseDirty = true;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _timer.Stop();
            Detach();
            _shell.Dispose();
        }

        // ---------- refresh ----------

        /// <summary>
        /// True while the user can't see the view; the timer skips its work then.
        /// The host's probe answers when set, UnseenHold otherwise.
        /// </summary>
        private bool IsUnseenNow() => UnseenProbe != null
            ? UnseenProbe()
            : AlertV2.UnseenHold.IsUnseen(this);

        private void Tick()
        {
            // While the view is hidden the tick does nothing. The dirty flags stay set, so the
            // next visible tick catches up.
            if (_disposed || IsUnseenNow()) return;
            DateTime now = _clock.NowEt;
            // The timer runs every 500 ms. Comparing seconds makes the repaint happen once per new
            // wall-clock second, not on every tick.
            bool secondTick = now.Second != _lastSecond;
            _lastSecond = now.Second;
            // Repaint on new data and once a second, so the clock and the
            // relative ages keep moving.
            if (_dirty || _pulseDirty || secondTick) Refresh();
        }

        public void Refresh()
        {
            // Without a feed, _dirty stays true, so every visible tick keeps calling Refresh.
            if (_dirty && _feed != null)
            {
                _dirty = false;
                _book.Replace(_feed.Strategies);
            }
            Recompute();
        }

        private List<StrategyRow> View() =>
            _book.View(_settings.Filter, _settings.Segment, _text, _settings.Sort, _settings.SortDescending, _settings.Size);

        /// <summary>
        /// Repaints pulses, clock, rows, summary, P&amp;L, footer and card from
        /// the current data.
        /// </summary>
        public void Recompute()
        {
            if (_disposed) return;
            DateTime now = _clock.NowEt;
            DateTime close = _clock.CloseEt;

            // Without a pulse feed, a snapshot showing only a status line is painted instead.
            PulseSnapshot pulse = _pulse != null ? _pulse.Snapshot : new PulseSnapshot { Status = "No pulse feed" };
            _shell.ShowPulse(pulse);
            _pulseDirty = false;
            _shell.SetClock(EodClock.ClockText(now, close), EodClock.IsApproachingClose(now, close));

            // Rows, summary and P&L all read the same view.
            List<StrategyRow> view = View();

            List<StrategyRowText> rows = view
                .Select(r => StrategyRowText.From(r, _settings.Size, now, _clock.ToEt))
                .ToList();
            _panel.SetRows(rows);
            // The summary and P&L below are taken from the same filtered list as the rows, so
            // their totals match what the table shows.
            _panel.SetSummary(_book.Summarize(view, _settings.Size));
            _panel.SetSegments(_book.Segments(), _settings.Segment);
            _panel.SetStatus(_feed != null ? _feed.Status : "");
            _panel.SetSize(_settings.Size);
            // "No match" is shown only when strategies exist but the filter hides all of them.
            // Otherwise the feed's status wins, with a default text when there is none.
            _panel.SetEmptyText(_book.All.Count > 0 && view.Count == 0
                ? "No strategy matches the filter."
                : (_feed != null && !string.IsNullOrEmpty(_feed.Status) ? _feed.Status : "No strategies yet."));

            _pnl.ShowToday(StrategyBook.Pnl(view, _settings.Size));

            RefreshFooter();
            ShowSelection();

            // Re-fit the columns once the new text has been measured.
            Dispatcher.BeginInvoke(new Action(_panel.FitColumns), DispatcherPriority.Loaded);
        }

        private void RefreshFooter()
        {
            if (_arm == null) return;
            // The arm scope is recounted from the current view before the strip refreshes, so the
            // armed count follows the filter.
            _arm.Model.Recount(View().Count);   // scope rides with the table
            _arm.Refresh();
            // How many strategies the current view shows, and the arm state.
            int shown = View().Count;
            _panel.SetFoot(
                shown.ToString(CultureInfo.InvariantCulture) + (shown == 1 ? " strategy" : " strategies"),
                _arm.Model.FooterText(_armSink).Replace("signals", "strategies"));
        }

        private void ShowSelection()
        {
            StrategyRow row = _book.Find(_selected);
            // Nothing is selected, or the selected key no longer matches a row after a reload. The
            // card goes back to its prompt and hides the button.
            if (row == null)
            {
                _cardTitle.Text = "STRATEGY";
                _cardTotal.Text = "";
                _cardLine.Text = "Click a strategy to see its day.";
                _cardRules.Text = "";
                _cardEquity.Points = null;
                _openTrades.Visibility = Visibility.Collapsed;
                return;
            }
            double total = row.ProfitToday(_settings.Size);
            _cardTitle.Text = row.Name.ToUpperInvariant();
            // With no trades today, the total is a dash in the flat tone rather than a signed
            // zero.
            _cardTotal.Text = row.TradesToday == 0 ? "—" : HollyMath.SignedWholeDollars(total);
            _cardTotal.SetResourceReference(TextBlock.ForegroundProperty,
                ToneBehavior.InkKey(row.TradesToday == 0 ? Tone.Flat : StrategyRowText.ToneOf(total)));
            _cardLine.Text = (row.IsLong ? "Long" : "Short")
                + (string.IsNullOrEmpty(row.Segment) ? "" : " · " + row.Segment)
                + " · " + row.TradesToday.ToString(CultureInfo.InvariantCulture)
                + (row.TradesToday == 1 ? " trade today" : " trades today")
                + (row.WinRateToday.HasValue ? " · " + Math.Round(row.WinRateToday.Value).ToString("0", CultureInfo.InvariantCulture) + "% win" : "");
            _cardEquity.Points = HollyPnl.Today(row.Today, _settings.Size).Equity;

            // Only the rules the row actually has are listed. The record line needs a win rate,
            // and it adds profit factor and trade count only when they are present.
            List<string> ruleLines = new List<string>();
            if (!string.IsNullOrEmpty(row.StopLoss)) ruleLines.Add("Stop loss  " + row.StopLoss);
            if (!string.IsNullOrEmpty(row.TimeStop)) ruleLines.Add("Time stop  " + row.TimeStop);
            if (!string.IsNullOrEmpty(row.ProfitTarget)) ruleLines.Add("Profit target  " + row.ProfitTarget);
            if (!string.IsNullOrEmpty(row.TimeFrame)) ruleLines.Add("Timeframe  " + row.TimeFrame);
            if (row.WinRate.HasValue) ruleLines.Add("Record  " + row.WinRate.Value.ToString("0.0", CultureInfo.InvariantCulture) + "% win"
                + (row.ProfitFactor.HasValue ? ", profit factor " + row.ProfitFactor.Value.ToString("0.00", CultureInfo.InvariantCulture) : "")
                + (row.TotalTrades > 0 ? ", " + row.TotalTrades.ToString("N0", CultureInfo.InvariantCulture) + " trades" : ""));
            _cardRules.Text = string.Join("\n", ruleLines);
            _openTrades.Visibility = Visibility.Visible;
        }

        /// <summary>Fires when the user changes a setting worth saving.</summary>
        public event Action Edited;

        /// <summary>The window control bar's actions, by key; the pulse window
        /// button sends "pulsewindow".</summary>
        public event Action<string> ActionRequested;

        /// <summary>A symbol was clicked in the grid or the pulses — the app opens the charts.</summary>
        public event Action<string, bool> SymbolActivated;

        /// <summary>The app opens the trades of the strategy with this name.</summary>
        public event Action<string> OpenTradesRequested;

        /// <summary>The shell's dock control: the app moves this window.</summary>
        public event Action<DockMenuItem> DockChosen;

        /// <summary>The shell's link button: the app joins or manages.</summary>
        public event Action<LinkChannelChoice> LinkChosen;

        public event Action LinkManageRequested;

        public event Action LockedLinkClicked;

        public HollyShell Shell => _shell;
        public StrategyPanel List => _panel;
        public PnlCard Card => _pnl;
        public StrategyBook Book => _book;
        public ArmStrip Arm => _arm;
        public string SelectedKey => _selected;
        public bool IsSingleColumn => _narrow;          // the layout the window is in
        public TextBlock CardTitle => _cardTitle;       // the card: title, total
        public TextBlock CardTotal => _cardTotal;
        public TextBlock CardLine => _cardLine;         // side, segment, trades today, win rate
        public TextBlock CardRules => _cardRules;       // stop loss, time stop, target, timeframe, record
        public Button OpenTradesButton => _openTrades;  // the card's Open trades button

        public HollyStrategySettings Settings
        {
            // The splitter height is read from the shell whenever settings are fetched, so a drag
            // that was never committed is still saved.
            get { _settings.PulseHeight = _shell.PulseHeight; return _settings; }
        }

        /// <summary>
        /// Swapping the sink rebuilds the arm strip around it. Null falls back to a UI-only sink,
        /// as in the constructor.
        /// </summary>
        public IArmSink ArmSink { get { return _armSink; } set { _armSink = value ?? new UiOnlyArmSink(); BuildArm(); } }

        public void Select(string key) => _panel.SelectedKey = key;

        public void SetAccess(bool allowed, string message, string linkText)
        {
            if (allowed)
            {
                _shell.HideLocked();
                _shell.SetPremiumBadge(true);
                return;
            }
            _shell.ShowLocked("Holly AI Strategies", message, linkText);
            _shell.SetPremiumBadge(false);
        }

        // ---------- narrow layout: one column ----------

        private void ArrangeForSize()
        {
            double width = ActualWidth;
            // Before the first layout the width is 0, and arranging would always choose the narrow
            // layout.
            if (width <= 0) return;

            // The rail is 28% of the window, floor 300 and ceiling 400.
            double rail = Math.Max(RailMin, Math.Min(RailMax, width * RailPercent));
            // The 0.5 tolerance avoids resetting the column width, and forcing a relayout, on
            // sub-pixel changes.
            if (_wide.ColumnDefinitions.Count > 1 && Math.Abs(_wide.ColumnDefinitions[1].Width.Value - rail) > 0.5)
                _wide.ColumnDefinitions[1].Width = new GridLength(rail);
            // The pulse splitter only shows in the wide layout.
            _shell.PulseSplitter.Visibility = width < SingleColumnWidth ? Visibility.Collapsed : Visibility.Visible;

            bool narrow = width < SingleColumnWidth;
            // The shell's child count lets the very first call go through, even when the computed
            // layout equals the default _narrow value.
            if (narrow == _narrow && _shell.Content_.Children.Count > 0) return;
            _narrow = narrow;

            if (narrow)
            {
                // One column: the grid at a fixed height over the rail, and
                // the page scrolls.
                _wide.Children.Remove(_panel);
                _wide.Children.Remove(_railScroll);
                // An element can have only one parent, so the rail is taken out of its scroll
                // viewer before it goes into the stack.
                _railScroll.Content = null;
                _narrowStack.Children.Clear();

                // Inside a vertical scroll viewer the panel would get unlimited height, so it is
                // given a fixed height.
                _panel.Height = 520;
                _rail.Margin = new Thickness(8);
                _narrowStack.Children.Add(_panel);
                _narrowStack.Children.Add(_rail);
                _shell.SetContent(_narrowScroll);
            }
            else
            {
                _narrowStack.Children.Clear();
                // ClearValue removes the fixed height, so the panel fills its grid cell again.
                _panel.ClearValue(FrameworkElement.HeightProperty);
                _rail.Margin = new Thickness(0);
                _railScroll.Content = _rail;

                // The children are cleared before being re-added, so each is added only once and
                // the first call to this method does not fail.
                _wide.Children.Clear();
                Grid.SetColumn(_panel, 0);
                Grid.SetColumn(_railScroll, 1);
                _wide.Children.Add(_panel);
                _wide.Children.Add(_railScroll);

                _shell.SetContent(_wide);
            }

            // Re-fit the columns for the new arrangement once layout has run.
            Dispatcher.BeginInvoke(new Action(_panel.FitColumns), DispatcherPriority.Loaded);
        }
    }
}
