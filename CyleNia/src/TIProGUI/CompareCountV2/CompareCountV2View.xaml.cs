/*
 * Shows a live chart that compares how fast two strategies fire alerts, one bullish and one
 * bearish. Around it are rate and share cards, a ticker of incoming alerts, footer display pills,
 * a More popup, a configure panel, a dock picker and a link picker. The host feeds the view
 * through AddAlerts, ClosePoint, SetStatus and SetStrategyName, and each of these ends in
 * RefreshReadout, which rewrites every card, label and status text from the current
 * CompareCountModel and _settings. Settings reach the model through ApplySettings, which rebuilds
 * the model only when the new settings need a new chart, while display-only changes go through
 * ChangeDisplayOptions and raise DisplayChanged. ArrangeForSize picks the layout from the actual
 * size and sets the flags the readout methods read. BeginHistory fills in older columns from an
 * ICompareHistorySource, and every history callback carries a generation number that CancelHistory
 * bumps, so answers from an abandoned load are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.CompareCountV2
{
    /// <summary>
    /// CompareCount v2 on the AlertV2 skin.
    ///
    /// The level of detail is chosen from the window's size: a row of status
    /// cards with the chart under it; shorter cards without their detail
    /// lines once the window gets short; the share card wrapped under the
    /// bull and bear cards when it is narrow; and a mini layout of two
    /// current-rate cards above the bullish/bearish share bar when it gets
    /// very small.
    ///
    /// The strategy and speed configuration lives in a pending panel and the
    /// display options in a "More" popup. Pressing Configure copies the
    /// current <see cref="CompareCountSettings"/> into one pending copy that
    /// its controls edit together; only Apply promotes it, and only when it
    /// needs a new chart (<see cref="CompareCountSettings.NeedsNewChartFrom"/>).
    /// Cancel abandons it.
    ///
    /// The scrim behind the configure card consumes clicks, so the chart
    /// beneath it never responds to a click meant for the card.
    /// </summary>
    public partial class CompareCountV2View : UserControl, IDisposable
    {
        public const int MinimumWidth = 240;
        /// <summary>
        /// Below this width ArrangeForSize hides the three cards and shows the mini card instead.
        /// </summary>
        public const int MiniWidth = 400;

        /// <summary>
        /// Replaced by NewModel and by ApplySettings whenever the chart must start over, while
        /// Clear empties the same object in place. It stays null only until the constructor's
        /// ApplySettings call builds the first one.
        /// </summary>
        private CompareCountModel _model;
        /// <summary>
        /// Starts with both strategy configs blank. The constructor passes it to ApplySettings,
        /// which clamps a copy and builds the first model from that copy.
        /// </summary>
        private CompareCountSettings _settings = CompareCountSettings.WithStrategies("", "");
        /// <summary>
        /// Display names supplied by the host. When a name is empty, StrategyDisplayName falls back
        /// to "Bullish" or "Bearish", and ApplySettings blanks a side's name whenever that side's
        /// config string changes.
        /// </summary>
        private string _bullishName = "";
        private string _bearishName = "";
        /// <summary>
        /// The last text given to SetStatus, never null. A value starting with "Connecting" or
        /// "Reconnecting" becomes the chart's empty-state text while there are no points and no
        /// history is loading.
        /// </summary>
        private string _status = "";
        private bool _disposed;
        /// <summary>
        /// Layout flags written by ArrangeForSize and read by the readout methods. _compact is set
        /// when height is under 400, _narrow when width is under 620 and the window is not short,
        /// _mini when width is under 400, and _tiny when the layout is mini and height is under
        /// 300.
        /// </summary>
        private bool _compact;
        private bool _narrow;
        private bool _mini;
        private bool _tiny;
        /// <summary>
        /// False when the footer is under 560 wide, and RefreshReadout then keeps the status chip
        /// hidden even when there is a status.
        /// </summary>
        private bool _chipFits = true;
        /// <summary>
        /// Works as a one-shot: its Tick handler stops it and hides the toast, so a toast stays up
        /// four seconds after the last ShowToast call.
        /// </summary>
        private readonly DispatcherTimer _toastTimer =
            new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Set while code writes IsChecked on the radio buttons and toggles, so their Checked
        /// handlers and ChangeDisplayOptions do not take the echo as a user's choice.
        /// </summary>
        private bool _syncing;
        // The chart holds at most this many points; MaxPoints raises a
        // lower value to two.
        private int _maxPoints = 720;

        /// <summary>
        /// How many points the chart can hold. Changing the value starts a
        /// fresh chart with room for that many columns.
        /// </summary>
        public int MaxPoints
        {
            get { return _maxPoints; }
            set
            {
                // Zero or a negative value becomes 2, so setting 1 stores 2. An unchanged value
                // returns early, which keeps the chart and its data.
                int clamped = Math.Max(2, value);
                if (clamped == _maxPoints) return;
                _maxPoints = clamped;
                // Before the constructor's ApplySettings runs there is no model to replace, and
                // that call builds the model with the stored size.
                if (_model != null) NewModel();
            }
        }

        /// <summary>
        /// Discards the chart and starts a fresh model at the current settings and size. Pending
        /// history is cancelled first, so its callbacks, which carry the old generation, cannot
        /// prepend into the new model. Strategy names and settings are kept, and the ticker is
        /// reset.
        /// </summary>
        private void NewModel()
        {
            CancelHistory();
            _model = new CompareCountModel(
                _settings.SecondsPerPoint,
                _settings.FastWeight,
                _settings.SlowWeight,
                _maxPoints);
            Chart.Model = _model;
            Ticker.Reset();
            RefreshReadout();
        }
        /// <summary>
        /// Order matters at the end of the constructor. The three Build methods create the pills
        /// and theme controls before FontScaler walks the tree, so those pills are in the tree it
        /// walks. _fonts must exist before ArrangeForSize runs, because that method scales sizes by
        /// _fonts.Scale.
        /// </summary>
        public CompareCountV2View()
        {
            InitializeComponent();
            // Only the configure layer also receives HideConfigure; the dock layer is attached
            // with its name alone.
            OverlayCard.AttachScrimmed(
                "CompareConfigure", ConfigLayer,
                "Configure", HideConfigure);
            OverlayCard.AttachScrimmed("Dock", DockLayer, "Dock");
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            Loaded += delegate
            {
                // Take part in the shared theme, and pick up a theme chosen
                // while this window was closed. Unregister first: a second
                // call finds the dictionary already there and does nothing,
                // so a window that left and came back would not pick the
                // shared theme up.
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                // The font is read from the shared instance like the theme.
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                // Colours are refreshed first, then the font. ApplyFont reruns ArrangeForSize and
                // RefreshReadout with the scaled sizes. The lock toggle is wired last.
                RefreshColors();
                ApplyFont();
                AttachColorLock();
            };
            Unloaded += delegate
            {
                // Unloaded undoes what Loaded added, but the Changed subscriptions stay until
                // Dispose, so a view that is unloaded still hears theme and font changes.
                ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources);
                DetachColorLock();
            };
            // Both handlers defer their work through the dispatcher and check _disposed when it
            // runs.
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;

            _toastTimer.Tick += delegate
            {
                _toastTimer.Stop();
                ToastBorder.Visibility = Visibility.Collapsed;
            };

            // Panning or zooming the chart shows or hides the Live and Show all buttons.
            Chart.ViewChanged +=
                delegate { ShowViewButtons(); };
            Ticker.ItemActivated +=
                delegate(CompareTickerItem item, bool doubleClick)
                {
                    if (SymbolActivated != null)
                        SymbolActivated(item, doubleClick);
                };

            // The Clear button only raises ClearRequested. The public Clear method is separate and
            // is not called here.
            ClearButton.Click +=
                delegate
                {
                    if (ClearRequested != null) ClearRequested();
                };
            ConfigureButton.Click += delegate { ShowConfigure(); };
            LiveButton.Click += delegate { Chart.GoLive(); };
            ShowAllButton.Click +=
                delegate { Chart.ResetView(); };
            // The footer legend toggle is a display option. It goes through ChangeDisplayOptions,
            // which raises DisplayChanged, and does nothing while the controls are being synced.
            LegendToggle.Click += delegate
            {
                ChangeDisplayOptions(delegate(CompareCountSettings next)
                {
                    next.ShowLegend =
                        LegendToggle.IsChecked == true;
                });
            };

            SizeChanged +=
                delegate { ArrangeForSize(); };
            // ShowShareLabels picks its wording from the share card's width, so a width change
            // rewrites the readout.
            ShareCard.SizeChanged +=
                delegate { RefreshReadout(); };
            // In the tiny layout the chart reaches up under the button row,
            // so its plot starts where that row ends.
            ChartRow.SizeChanged +=
                delegate
                {
                    // ArrangeForSize sets an estimate of 24 scaled pixels when the tiny layout
                    // starts. This handler replaces it with the row's measured height each time
                    // the row resizes.
                    if (_tiny)
                        Chart.TopInset = ChartRow.ActualHeight;
                };

            BuildDisplayPills();
            BuildConfigure();
            BuildMore();
            _fonts = new FontScaler(this,
                BullRate, BearRate, ShareNow, ShareBearNow,
                MiniBullRate, MiniBearRate);
            // With _model still null, this call builds the first model and then pushes the
            // settings to the chart and controls.
            ApplySettings(_settings);
            ArrangeForSize();
        }

        public event Action ClearRequested;
        /// <summary>
        /// Forwarded unchanged from the ticker; the bool is the ticker's double-click flag.
        /// </summary>
        public event Action<CompareTickerItem, bool> SymbolActivated;
        /// <summary>
        /// Carries one of "link", "dock", "duplicate", "saveas" or "savedefault" from the More
        /// popup, and the popup is closed before it fires.
        /// </summary>
        public event Action<string> ActionRequested;
        /// <summary>
        /// Raised after any display option or theme choice changes, so the host can keep the
        /// choice.
        /// </summary>
        public event Action DisplayChanged;
        /// <summary>Fires when the pending panel is applied: the strategies or
        /// the speed it carries are new, so the host must start a fresh chart
        /// from this snapshot rather than from its own live settings.</summary>
        public event Action<CompareCountSettings> ConfigureApplied;
        /// <summary>Fires when Change is pressed in the pending panel, for the
        /// host to open the existing strategy searcher.</summary>
        public event Action<CompareSide, string> ChangeStrategyRequested;

        /// <summary>A copy of the chart's current settings. Applying one
        /// changes what the chart counts and how it looks; see
        /// <see cref="CompareCountSettings.NeedsNewChartFrom"/>.</summary>
        public CompareCountSettings Settings => _settings.Clone();

        /// <summary>The chart data, for the host's recording and restoration.</summary>
        public CompareCountModel Model => _model;

        public CompareChart ChartControl => Chart;

        public CompareTicker TickerControl => Ticker;

        /// <summary>
        /// Returns the host-supplied name, which may be empty. StrategyDisplayName is the method
        /// that adds the fallback.
        /// </summary>
        public string StrategyName(CompareSide side)
        {
            return side == CompareSide.Bullish ? _bullishName : _bearishName;
        }

        /// <summary>Apply settings. The model starts over only when
        /// <see cref="CompareCountSettings.NeedsNewChartFrom"/> says so.</summary>
        public void ApplySettings(CompareCountSettings settings)
        {
            // The caller's object is copied so that later edits to it cannot reach _settings, and
            // the copy is clamped before it is compared.
            CompareCountSettings next = settings.Clone();
            next.Clamp();
            // The comparison runs against the old settings before _settings is replaced. With no
            // model yet, a new chart is always built.
            bool needsNewChart = _model == null || next.NeedsNewChartFrom(_settings);
            if (_model != null)
            {
                // A changed config means a different strategy, so the old name would mislabel it.
                // The host supplies the new one through SetStrategyName, and ApplyConfigure fills
                // in any name that is still empty from the configure panel.
                if (next.BullishConfig != _settings.BullishConfig) _bullishName = "";
                if (next.BearishConfig != _settings.BearishConfig) _bearishName = "";
            }
            _settings = next;

            if (needsNewChart)
            {
                // These are the same steps as NewModel. The new model is sized by _maxPoints, not
                // by anything in the settings.
                CancelHistory();
                _model = new CompareCountModel(
                    _settings.SecondsPerPoint,
                    _settings.FastWeight,
                    _settings.SlowWeight,
                    _maxPoints);
                Chart.Model = _model;
                Ticker.Reset();
            }

            ShowSettings();
            RefreshReadout();
        }

        public void SetStrategyName(CompareSide side, string name)
        {
            // Null becomes empty and surrounding whitespace is trimmed, so a blank name falls back
            // to the side's default label.
            name = (name ?? "").Trim();
            if (side == CompareSide.Bullish) _bullishName = name; else _bearishName = name;
            RefreshReadout();
        }

        public void SetStatus(string status)
        {
            _status = status ?? "";
            RefreshReadout();
        }

        public void ShowToast(string text)
        {
            // Empty or null text leaves any current toast alone. Stopping before starting restarts
            // the count, so a second toast shown two seconds into the first stays up a full four
            // seconds.
            if (string.IsNullOrEmpty(text)) return;
            ToastText.Text = text;
            ToastBorder.Visibility = Visibility.Visible;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>Add alerts from the live feed: counted ones go to the
        /// chart model, and each one goes to the ticker while it is shown.</summary>
        public void AddAlerts(CompareSide side, IEnumerable<CompareAlert> alerts, DateTime now)
        {
            // For example, three alerts, one of them historical and the last two carrying times,
            // add 2 to the model at the last alert's time. If no alert carries a time, the count
            // lands at now.
            int counted = 0;
            DateTime time = now;
            bool received = false;
            string strategy = StrategyDisplayName(side);
            foreach (CompareAlert alert in alerts)
            {
                received = true;
                // Historical alerts are not counted in the model, but they still reach the ticker
                // below.
                if (!alert.Historical) counted++;
                if (alert.Time.HasValue) time = alert.Time.Value;
                // While the ticker is hidden, nothing is added to it. ChangeDisplayOptions resets
                // the ticker when it is turned back on.
                if (_settings.ShowTicker)
                {
                    Ticker.Add(new CompareTickerItem
                    {
                        Side = side,
                        Symbol = alert.Symbol,
                        Exchange = alert.Exchange,
                        Historical = alert.Historical,
                        Tag = alert.Tag,
                        Description = string.IsNullOrEmpty(alert.Description)
                            ? strategy
                            : alert.Description + "\n" + strategy
                    });
                }
            }

            // An empty batch changes nothing, so there is no refresh. A batch of only historical
            // alerts still refreshes, because the ticker may have grown.
            if (!received) return;
            if (counted > 0) _model.Add(side, counted, time);
            RefreshReadout();
        }

        /// <summary>Close the current data point now, whether or not it has
        /// alerts yet.</summary>
        public void ClosePoint(DateTime now)
        {
            // Unlike AddAlerts, this refreshes the readout even when no alert arrived.
            _model.ClosePoint(now);
            RefreshReadout();
        }

        public void Clear()
        {
            // History is cancelled first, so a running preload cannot prepend into the cleared
            // model. The same model object is kept and handed to the chart again.
            CancelHistory();
            _model.Clear();
            Chart.Model = _model;
            Ticker.Reset();
            RefreshReadout();
        }

        public void Dispose()
        {
            // A second call returns at once. CancelHistory runs before _disposed is set, so its
            // state change still reaches RefreshReadout. After that, the deferred theme and font
            // handlers and RefreshReadout return without doing anything.
            if (_disposed) return;
            CancelHistory();
            _disposed = true;
            _toastTimer.Stop();
            DetachColorLock();
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.Unregister(Resources);
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Unregister(Resources);
            Ticker.Reset();
        }

        private string StrategyDisplayName(CompareSide side)
        {
            string name = StrategyName(side);
            if (!string.IsNullOrWhiteSpace(name)) return name;
            return side == CompareSide.Bullish ? "Bullish" : "Bearish";
        }

        private void ShowSettings()
        {
            // Pushes _settings to the chart, the ticker and every option control. The _syncing
            // guard keeps the footer pills' Checked handlers from writing the same value back as a
            // change.
            Chart.Display = _settings.Display;
            Chart.Unit = _settings.Unit;
            Chart.ShowLegend = _settings.ShowLegend;
            Ticker.Visibility = _settings.ShowTicker ? Visibility.Visible : Visibility.Collapsed;
            _syncing = true;
            LegendToggle.IsChecked = _settings.ShowLegend;
            // Pill index i stands for CompareDisplay value i, the order in which BuildDisplayPills
            // created them.
            for (int index = 0; index < _displayButtons.Count; index++)
                _displayButtons[index].IsChecked = index == (int)_settings.Display;
            _syncing = false;
            SyncMore();
        }

        private void RefreshReadout()
        {
            // Returns before the first model exists and after Dispose, so calls that arrive late
            // do nothing.
            if (_disposed || _model == null) return;
            Chart.BullishName = StrategyDisplayName(CompareSide.Bullish);
            Chart.BearishName = StrategyDisplayName(CompareSide.Bearish);
            bool connecting = _status.StartsWith("Connecting", StringComparison.Ordinal)
                              || _status.StartsWith("Reconnecting", StringComparison.Ordinal);
            // The text is chosen in this order: any point clears it; otherwise a history load wins
            // over a connecting status, which wins over the waiting message. At five seconds per
            // point the waiting message reads "…(one every 5 seconds)…".
            Chart.EmptyText = _model.Points.Count > 0
                ? ""
                : HistoryState == CompareHistoryState.Loading
                    ? "Loading history…"
                    : connecting
                        ? _status
                        : "Waiting for the first data point (one every " +
                          _settings.SecondsPerPoint + " seconds)…";
            Chart.Sync();

            BullLabel.Text = CardLabel("BULLISH", CompareSide.Bullish);
            BearLabel.Text = CardLabel("BEARISH", CompareSide.Bearish);
            BullLabel.ToolTip = StrategyDisplayName(CompareSide.Bullish);
            BearLabel.ToolTip = StrategyDisplayName(CompareSide.Bearish);
            RateUnit unit = _settings.Unit;
            string suffix = CompareText.UnitSuffix(unit);
            ComparePoint? latest = _model.Latest;
            // The headline rates are the latest point's fast values, and both show zero until a
            // point exists.
            double bullRate = latest.HasValue ? latest.Value.BullFast : 0;
            double bearRate = latest.HasValue ? latest.Value.BearFast : 0;
            BullRate.Text = CompareText.Rate(bullRate, unit);
            BearRate.Text = CompareText.Rate(bearRate, unit);
            BullUnit.Text = suffix;
            BearUnit.Text = suffix;

            BullSub.Text = SubLine(CompareSide.Bullish, latest, unit);
            BearSub.Text = SubLine(CompareSide.Bearish, latest, unit);

            // The percentage split is shown only when something is firing. With both rates at
            // zero, or with no point yet, each side shows a dash in the dim brush.
            if (latest.HasValue && (bullRate > 0 || bearRate > 0))
            {
                int bull, bear;
                CompareText.ShareSplit(latest.Value.Share, out bull, out bear);
                ShareNow.Text = bull.ToString(CultureInfo.CurrentCulture) + "%";
                ShareBearNow.Text = bear.ToString(CultureInfo.CurrentCulture) + "%";
                ShareNow.SetResourceReference(TextBlock.ForegroundProperty, "GainBrush");
                ShareBearNow.SetResourceReference(TextBlock.ForegroundProperty, "LossBrush");
                ShareNowUnit.Text = ShareBearNowUnit.Text = "now";
                // Called after the "now" units are set, because on a narrow card it blanks them
                // again.
                ShowShareLabels();
            }
            else
            {
                ShareNow.Text = ShareBearNow.Text = "—";
                ShareNow.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                ShareBearNow.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                ShareNowUnit.Text = ShareBearNowUnit.Text = "";
                ShowShareLabels();
            }
            ShowShareBar();
            ShowMini(bullRate, bearRate, latest, unit);

            StatusText.Text = _status;
            // This is the same rule ArrangeForSize applies. It is repeated here because the status
            // text can change without a resize.
            StatusChip.Visibility =
                string.IsNullOrEmpty(_status) || !_chipFits ? Visibility.Collapsed : Visibility.Visible;
            string historyDetail = HistoryDetail();
            // For example, "a data point every 5 seconds  ·  loading history…" while a preload is
            // running.
            StatusDetail.Text = "a data point every " + _settings.SecondsPerPoint + " seconds" +
                                (historyDetail.Length == 0 ? "" : "  ·  " + historyDetail);
            ShowViewButtons();
        }

        /// <summary>Shorten the share card's labels when the card is narrow,
        /// and drop the "now" units when it is narrower still.</summary>
        private void ShowShareLabels()
        {
            // A width of 0 means the card has not been measured yet, so the full labels stay. A
            // card 260 wide gets the short labels and keeps "now"; a card 220 wide also drops
            // "now".
            double cardWidth = ShareCard.ActualWidth;
            bool narrow = cardWidth > 0 && cardWidth < 300;
            ShareBullLabel.Text = narrow ? "BULLISH" : "BULLISH SHARE";
            ShareBearLabel.Text = narrow ? "BEARISH" : "BEARISH SHARE";
            if (cardWidth > 0 && cardWidth < 235)
                ShareNowUnit.Text = ShareBearNowUnit.Text = "";
        }

        private string CardLabel(string side, CompareSide which)
        {
            string strategy = StrategyName(which);
            // For example, the side word "BULLISH" with the name "Momentum" gives "BULLISH  ·
            // MOMENTUM", while a blank name leaves just the side word.
            return string.IsNullOrWhiteSpace(strategy)
                ? side
                : side + "  ·  " + strategy.ToUpperInvariant();
        }

        private string SubLine(CompareSide side, ComparePoint? latest, RateUnit unit)
        {
            // The sub lines are collapsed in the compact layout, so they are left empty there.
            if (_compact) return "";
            long total = _model.Total(side);
            // Exactly one alert reads "1 alert counted"; any other total reads "N alerts counted".
            string line = CompareText.Number(total) + (total == 1 ? " alert counted" : " alerts counted");
            // The slow rate is added only when the model draws two lines and a point exists.
            if (!_model.OneLine && latest.HasValue)
                line += "  ·  slow " + CompareText.Rate(latest.Value.Slow(side), unit) +
                        CompareText.UnitSuffix(unit);
            return line;
        }

        /// <summary>The share bar reads the same way the chart's share display
        /// does: the bullish part on the left, green; the bearish part on the
        /// right, red. Before any alert is counted both parts are equal and
        /// dim.</summary>
        private void ShowShareBar()
        {
            // OverallShare is read as the bullish percentage of everything counted so far, and is
            // null before anything is counted.
            double? share = _model.OverallShare;
            if (share == null)
            {
                ShareBullColumn.Width = new GridLength(1, GridUnitType.Star);
                ShareBearColumn.Width = new GridLength(1, GridUnitType.Star);
                ShareBullBar.SetResourceReference(Border.BackgroundProperty, "LineHoverBrush");
                ShareBearBar.SetResourceReference(Border.BackgroundProperty, "LineBrush");
                ShareBullBar.CornerRadius = new CornerRadius(4, 0, 0, 4);
                ShareBearBar.CornerRadius = new CornerRadius(0, 4, 4, 0);
                ShareSub.Text = _compact ? "" : "No alerts counted yet";
                return;
            }

            double bull = share.Value;
            ShareBullBar.SetResourceReference(Border.BackgroundProperty, "GainBrush");
            ShareBearBar.SetResourceReference(Border.BackgroundProperty, "LossBrush");
            // Star widths split the bar in proportion, so a share of 72.4 gives 72.4 to 27.6. The
            // 0.0001 floor keeps each weight above zero at 0% or 100%.
            ShareBullColumn.Width = new GridLength(Math.Max(bull, 0.0001), GridUnitType.Star);
            ShareBearColumn.Width = new GridLength(Math.Max(100 - bull, 0.0001), GridUnitType.Star);
            // When one side holds 99.5% or more, the other part is too thin to see, so the large
            // part takes all four rounded corners.
            ShareBullBar.CornerRadius = bull >= 99.5 ? new CornerRadius(4) : new CornerRadius(4, 0, 0, 4);
            ShareBearBar.CornerRadius = bull <= 0.5 ? new CornerRadius(4) : new CornerRadius(0, 4, 4, 0);
            long counted = _model.BullishTotal + _model.BearishTotal;
            string since = _model.CountingSince.HasValue
                ? " since " + _model.CountingSince.Value.ToString("t", CultureInfo.CurrentCulture)
                : "";
            // For example, a share of 72.4 with 50 alerts counted reads "72% of 50 alerts since",
            // followed by the counting start in short time format. The line is left empty in the
            // compact layout.
            ShareSub.Text = _compact
                ? ""
                : bull.ToString("0", CultureInfo.CurrentCulture) + "% of " + CompareText.Number(counted) +
                  (counted == 1 ? " alert" : " alerts") + since;
        }

        /// <summary>The mini layout's two current-rate cards and its two-tone
        /// bar, in the same colours as the full-size cards.</summary>
        private void ShowMini(double bull, double bear, ComparePoint? latest, RateUnit unit)
        {
            // Skipped outside the mini layout. ArrangeForSize refreshes the readout when the mini
            // state flips, so the mini card is filled as soon as it appears.
            if (!_mini) return;
            string suffix = CompareText.UnitSuffix(unit);
            MiniBullRate.Text = CompareText.Rate(bull, unit);
            MiniBearRate.Text = CompareText.Rate(bear, unit);
            MiniBullUnit.Text = MiniBearUnit.Text = suffix;
            if (latest.HasValue && (bull > 0 || bear > 0))
            {
                int bullPct, bearPct;
                // Unlike the large share bar, which uses the overall share, the mini bar uses the
                // rounded whole-number split of the latest point.
                CompareText.ShareSplit(latest.Value.Share, out bullPct, out bearPct);
                MiniBullShare.Text = bullPct.ToString(CultureInfo.CurrentCulture) + "%";
                MiniBearShare.Text = bearPct.ToString(CultureInfo.CurrentCulture) + "%";
                MiniBullShare.SetResourceReference(TextBlock.ForegroundProperty, "GainBrush");
                MiniBearShare.SetResourceReference(TextBlock.ForegroundProperty, "LossBrush");
                MiniBullColumn.Width = new GridLength(Math.Max(bullPct, 0.0001), GridUnitType.Star);
                MiniBearColumn.Width = new GridLength(Math.Max(bearPct, 0.0001), GridUnitType.Star);
                MiniBullBar.SetResourceReference(Border.BackgroundProperty, "GainBrush");
                MiniBearBar.SetResourceReference(Border.BackgroundProperty, "LossBrush");
                // A side at 0% gives the other bar all four rounded corners.
                MiniBullBar.CornerRadius = bearPct <= 0 ? new CornerRadius(3) : new CornerRadius(3, 0, 0, 3);
                MiniBearBar.CornerRadius = bullPct <= 0 ? new CornerRadius(3) : new CornerRadius(0, 3, 3, 0);
            }
            else
            {
                MiniBullShare.Text = MiniBearShare.Text = "—";
                MiniBullShare.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                MiniBearShare.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                MiniBullColumn.Width = new GridLength(1, GridUnitType.Star);
                MiniBearColumn.Width = new GridLength(1, GridUnitType.Star);
                MiniBullBar.SetResourceReference(Border.BackgroundProperty, "LineHoverBrush");
                MiniBearBar.SetResourceReference(Border.BackgroundProperty, "LineBrush");
                MiniBullBar.CornerRadius = new CornerRadius(3, 0, 0, 3);
                MiniBearBar.CornerRadius = new CornerRadius(0, 3, 3, 0);
            }
            MiniCard.ToolTip = MiniTip();
        }

        /// <summary>The mini card's tooltip: each side's running count, then
        /// the overall bullish share.</summary>
        private string MiniTip()
        {
            // For example, with a named bullish strategy the tip reads "Bullish: Momentum  ·  12
            // alerts counted", then "Bearish  ·  1 alert counted", then "92% bullish of 13 alerts
            // since…".
            StringBuilder tip = new StringBuilder();
            foreach (CompareSide side in new[] { CompareSide.Bullish, CompareSide.Bearish })
            {
                long total = _model.Total(side);
                if (tip.Length > 0) tip.Append('\n');
                tip.Append(side == CompareSide.Bullish ? "Bullish" : "Bearish");
                if (!string.IsNullOrWhiteSpace(StrategyName(side)))
                    tip.Append(": ").Append(StrategyName(side));
                tip.Append("  ·  ").Append(CompareText.Number(total))
                    .Append(total == 1 ? " alert counted" : " alerts counted");
            }

            double? share = _model.OverallShare;
            if (share != null)
            {
                long counted = _model.BullishTotal + _model.BearishTotal;
                string since = _model.CountingSince.HasValue
                    ? " since " + _model.CountingSince.Value.ToString("t", CultureInfo.CurrentCulture)
                    : "";
                tip.Append('\n')
                    .Append(share.Value.ToString("0", CultureInfo.CurrentCulture)).Append("% bullish of ")
                    .Append(CompareText.Number(counted)).Append(counted == 1 ? " alert" : " alerts")
                    .Append(since);
            }
            return tip.ToString();
        }

        private void ShowViewButtons()
        {
            if (_disposed) return;
            // Live is offered whenever the view has left the live edge, and Show all only while
            // the chart is zoomed.
            LiveButton.Visibility = Chart.Viewport.IsLive
                ? Visibility.Collapsed : Visibility.Visible;
            ShowAllButton.Visibility = Chart.Viewport.IsZoomed
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Pick the layout from the window's size, reusing the same
        /// labels and controls rather than rebuilding them.</summary>
        private void ArrangeForSize()
        {
            double width = ActualWidth;
            double height = ActualHeight;
            // Before the first layout the size is zero, so nothing is arranged. SizeChanged calls
            // this again once the size is known.
            if (width <= 0 || height <= 0) return;

            // For example, 500 × 350 is short and compact but neither narrow nor mini, because a
            // short window keeps the share card in the row. 350 × 250 is both mini and tiny.
            bool shorter = height < 400;
            bool narrower = width < 620 && !shorter;
            bool compact = width < 560;
            bool miniWindow = width < 400;
            // Compared against the old flags before they are overwritten. A change in shortness or
            // in mini-ness changes what SubLine, ShowShareBar and ShowMini write, so the readout
            // is redone at the end.
            bool miniChanged = shorter != _compact || miniWindow != _mini;
            _compact = shorter;
            _narrow = narrower;
            _mini = miniWindow;
            BullCard.Visibility = BearCard.Visibility = ShareCard.Visibility =
                miniWindow ? Visibility.Collapsed : Visibility.Visible;
            MiniCard.Visibility = miniWindow ? Visibility.Visible : Visibility.Collapsed;
            // At a font scale of 1.25, the mini rates are 22.5 when the window is under 300 high
            // or under 260 wide, and 27.5 otherwise.
            MiniBullRate.FontSize = MiniBearRate.FontSize =
                (height < 300 || width < 260 ? 18 : 22) * _fonts.Scale;
            bool tiny = miniWindow && height < 300;
            _tiny = tiny;
            // In the tiny layout the chart takes the button row's band too,
            // with the button row drawn over its top edge.
            Grid.SetRow(Chart, tiny ? 0 : 1);
            Grid.SetRowSpan(Chart, tiny ? 2 : 1);
            Panel.SetZIndex(ChartRow, tiny ? 1 : 0);
            ChartRow.VerticalAlignment = tiny ? VerticalAlignment.Top : VerticalAlignment.Stretch;
            ChartRow.Padding = tiny ? new Thickness(6, 2, 6, 2) : new Thickness(10, 5, 10, 5);
            ChartRow.BorderThickness = tiny ? new Thickness(0) : new Thickness(0, 0, 0, 1);
            // This is an estimate until the ChartRow SizeChanged handler sets the row's measured
            // height.
            Chart.TopInset = tiny ? 24 * _fonts.Scale : 0;
            BullSub.Visibility = BearSub.Visibility = ShareSub.Visibility =
                shorter ? Visibility.Collapsed : Visibility.Visible;
            // These sizes are set and scaled here by hand, which is why FontScaler is told to skip
            // these text blocks and the two mini rates.
            double valueSize = (shorter ? 20 : 26) * _fonts.Scale;
            BullRate.FontSize = BearRate.FontSize = ShareNow.FontSize = ShareBearNow.FontSize = valueSize;
            // There are three paddings: one at full height, one when short and under 560 wide, and
            // one when short but wider.
            Thickness cardPadding = !shorter
                ? new Thickness(14, 10, 14, 10)
                : compact
                    ? new Thickness(10, 6, 10, 6)
                    : new Thickness(14, 7, 14, 7);
            BullCard.Padding = BearCard.Padding = ShareCard.Padding = cardPadding;
            ShareBarGrid.Margin = new Thickness(0, shorter ? 3 : 5, 0, 0);
            // The share bar disappears only when the window is both short and under 560 wide.
            ShareBarGrid.Visibility = shorter && compact
                ? Visibility.Collapsed : Visibility.Visible;

            if (narrower)
            {
                // Row 1, spanning all five ScoreGrid columns, places the share card under the bull
                // and bear cards.
                Grid.SetRow(ShareCard, 1);
                Grid.SetColumn(ShareCard, 0);
                Grid.SetColumnSpan(ShareCard, 5);
                ShareCard.Margin = new Thickness(0, 8, 0, 0);
                // The share card sits under the other two, so its columns
                // give their width back to the bull and bear cards.
                ScoreGrid.ColumnDefinitions[3].Width = new GridLength(0);
                ScoreGrid.ColumnDefinitions[4].Width = new GridLength(0);
            }
            else
            {
                Grid.SetRow(ShareCard, 0);
                Grid.SetColumn(ShareCard, 4);
                Grid.SetColumnSpan(ShareCard, 1);
                ShareCard.Margin = new Thickness(0);
                ScoreGrid.ColumnDefinitions[3].Width = new GridLength(10);
                // Restores the 10-pixel gap column and the share card's 1.35 star share of the
                // row.
                ScoreGrid.ColumnDefinitions[4].Width = new GridLength(1.35, GridUnitType.Star);
            }
            ScoreGrid.Margin = new Thickness(12, shorter ? 8 : 10, 12, 0);

            // Footer items drop out one at a time as the width falls: the detail text below 820,
            // the display pills below 660, the status chip below 560, and the Configure label
            // below 480.
            bool footerWide = width >= 820;
            bool footerStatus = width >= 660;
            bool footerDisplay = width >= 560;
            bool footerLabels = width >= 480;
            StatusDetail.Visibility = footerWide ? Visibility.Visible : Visibility.Collapsed;
            DisplayBar.Visibility = footerStatus ? Visibility.Visible : Visibility.Collapsed;
            ConfigureText.Visibility = footerLabels ? Visibility.Visible : Visibility.Collapsed;
            _chipFits = footerDisplay;
            StatusChip.Visibility = string.IsNullOrEmpty(_status) || !footerDisplay
                ? Visibility.Collapsed : Visibility.Visible;
            if (miniChanged) RefreshReadout();
        }

        /// <summary>True while the mini layout is shown.</summary>
        public bool IsMini => _mini;

        /// <summary>True in the mini layout's shortest height, where the
        /// chart reaches up under the button row.</summary>
        public bool IsTiny => _tiny;

        /// <summary>True when the window is short and the cards drop their
        /// detail lines.</summary>
        public bool IsCompact => _compact;

        /// <summary>True when the share card wraps under the bull and bear
        /// cards.</summary>
        public bool IsNarrow => _narrow;

        // The font sizes set in the layout, scaled by the shared app font
        // percentage.
        private readonly FontScaler _fonts;

        /// <summary>The size multiplier currently applied (1.0 at the default).</summary>
        public double FontScale => _fonts.Scale;

        private void OnFontChanged(object sender, EventArgs e)
        {
            // The work is deferred through the dispatcher so it runs on the UI thread after the
            // current handler, and it is skipped if the view was disposed while it waited.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (!_disposed) ApplyFont();
            }));
        }

        private void ApplyFont()
        {
            // The order is: scale the recorded sizes, then the ticker and chart, then
            // ArrangeForSize, so the sizes it sets by hand pick up the new scale.
            _fonts.Apply(Resources);
            Ticker.SetFontScale(_fonts.Scale);
            Chart.RefreshTheme();
            ArrangeForSize();
            RefreshReadout();
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (!_disposed) RefreshColors();
            }));
        }

        private void RefreshColors()
        {
            // Every colour this window draws is a shared resource read at
            // use; the chart repaints everything it draws from the theme.
            Chart.RefreshTheme();
            RefreshReadout();
            // The delegate is copied first, so the null check and the call both use the same list
            // of handlers.
            Action handler = ColorsChanged;
            if (handler != null) handler();
        }

        /// <summary>Fires when the colours this window uses change, so the
        /// page around it can take the same background.</summary>
        public event Action ColorsChanged;

        /// <summary>The colour the window sits on: the theme's background
        /// brush.</summary>
        public System.Drawing.Color BackgroundColor
        {
            get
            {
                // Only the RGB of a solid background brush is returned, with alpha dropped. Any
                // other brush gives a fixed fallback colour.
                SolidColorBrush brush = ThemePalette["BgBrush"] as SolidColorBrush;
                return brush == null
                    ? System.Drawing.Color.FromArgb(5, 8, 11)
                    : System.Drawing.Color.FromArgb(
                        brush.Color.R, brush.Color.G, brush.Color.B);
            }
        }

        private void RaiseDisplayChanged()
        {
            Action changed = DisplayChanged;
            if (changed != null) changed();
        }

        /// <summary>
        /// Every display-only change comes through here. The change is made on a copy so _settings
        /// is swapped in whole, no new chart is started, and DisplayChanged is raised. Calls are
        /// ignored while the controls are being synced.
        /// </summary>
        private void ChangeDisplayOptions(Action<CompareCountSettings> change)
        {
            if (_syncing) return;
            CompareCountSettings next = _settings.Clone();
            change(next);
            // Captured before the swap, so the ticker is reset only when it goes from hidden to
            // shown, since AddAlerts skipped it while it was hidden.
            bool enablesTicker = !_settings.ShowTicker;
            _settings = next;
            if (enablesTicker && _settings.ShowTicker) Ticker.Reset();
            ShowSettings();
            RefreshReadout();
            RaiseDisplayChanged();
        }

        // --- Configure panel -------------------------------------------------

        /// <summary>True while the configure panel is open.</summary>
        public bool IsConfigureOpen => ConfigLayer.Visibility == Visibility.Visible;

        /// <summary>The pending copy, or null while the panel is closed.</summary>
        public CompareCountSettings PendingSettings
        {
            // Returns a copy, so the caller cannot edit the panel's pending state.
            get { return _pending == null ? null : _pending.Clone(); }
        }

        /// <summary>
        /// The panel's working copy. It is non-null only between ShowConfigure and HideConfigure.
        /// </summary>
        private CompareCountSettings _pending;
        /// <summary>
        /// Set while ShowPending writes the sliders and the box, so their change handlers do not
        /// write the same values back into _pending.
        /// </summary>
        private bool _loadingCard;
        // Set while the one-line box is unchecked but the pending weights are still equal.
        private bool _pendingTwoLines;
        /// <summary>
        /// Names the searcher supplied for the pending configs. ApplyConfigure uses them only for a
        /// side whose current name is empty.
        /// </summary>
        private string _pendingBullishName = "";
        private string _pendingBearishName = "";

        private void BuildConfigure()
        {
            SpeedSlider.ValueChanged += delegate
            {
                if (_loadingCard) return;
                // Snaps to the nearest multiple of 5, so 23 becomes 25. Math.Round rounds a half
                // to even, so 12.5 gives 2 × 5 = 10.
                _pending.SecondsPerPoint =
                    (int)Math.Round(SpeedSlider.Value / 5) * 5;
                ShowPending();
            };
            FastSlider.ValueChanged += delegate
            {
                if (_loadingCard) return;
                // Converts the slider's percent to a weight, so 40 becomes 0.4. With the one-line
                // box checked, the slow weight follows so that the two stay equal.
                _pending.FastWeight = FastSlider.Value / 100;
                if (OneLineBox.IsChecked == true) _pending.SlowWeight = _pending.FastWeight;
                ShowPending();
            };
            SlowSlider.ValueChanged += delegate
            {
                if (_loadingCard) return;
                _pending.SlowWeight = SlowSlider.Value / 100;
                ShowPending();
            };
            OneLineBox.Click += delegate
            {
                if (_loadingCard) return;
                // Unchecking only sets the flag. ShowPending then treats the pending settings as
                // two lines and enables the slow slider, even while the weights are still equal.
                _pendingTwoLines = OneLineBox.IsChecked != true;
                if (OneLineBox.IsChecked == true)
                    _pending.SlowWeight = _pending.FastWeight;
                ShowPending();
            };
            ChangeBullButton.Click += delegate
            {
                // Passes the pending config, not the applied one, so the searcher opens on what
                // the panel shows. SetPendingStrategy records any result.
                if (ChangeStrategyRequested != null)
                    ChangeStrategyRequested(CompareSide.Bullish, _pending.BullishConfig);
            };
            ChangeBearButton.Click += delegate
            {
                if (ChangeStrategyRequested != null)
                    ChangeStrategyRequested(CompareSide.Bearish, _pending.BearishConfig);
            };
            ConfigCancel.Click += delegate { HideConfigure(); };
            ConfigApply.Click += delegate { ApplyConfigure(); };
            // ShowConfigure focuses ConfigLayer so this handler receives Escape, and marking the
            // key handled stops it going further.
            ConfigLayer.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (e.Key != Key.Escape) return;
                HideConfigure();
                e.Handled = true;
            };
        }

        /// <summary>Open the panel, copying the chart's current settings so
        /// Cancel truly does nothing.</summary>
        public void ShowConfigure()
        {
            // Both the settings and the current names are copied, so the panel shows the names
            // even when nothing is changed. The two-line flag starts cleared for each opening.
            _pending = _settings.Clone();
            _pendingTwoLines = false;
            _pendingBullishName = StrategyName(CompareSide.Bullish);
            _pendingBearishName = StrategyName(CompareSide.Bearish);
            ShowPending();
            ConfigLayer.Visibility = Visibility.Visible;
            ConfigLayer.Focus();
        }

        public void HideConfigure()
        {
            // Cancel, Escape and ApplyConfigure all end here. Dropping _pending makes
            // SetPendingStrategy ignore late results and makes PendingSettings return null.
            ConfigLayer.Visibility = Visibility.Collapsed;
            _pending = null;
        }

        /// <summary>Record a strategy the searcher found.</summary>
        public void SetPendingStrategy(CompareSide side, string config, string name)
        {
            // A result that arrives after the panel has closed is dropped.
            if (_pending == null) return;
            _pending.SetConfig(side, config);
            if (side == CompareSide.Bullish) _pendingBullishName = name ?? "";
            else _pendingBearishName = name ?? "";
            ShowPending();
        }

        private void ApplyConfigure()
        {
            if (_pending == null) return;
            // The pending copy and names are taken before HideConfigure clears them.
            CompareCountSettings next = _pending.Clone();
            string bullishName = _pendingBullishName;
            string bearishName = _pendingBearishName;
            HideConfigure();
            // The check is repeated even though Apply is disabled unless a new chart is needed;
            // when nothing is new, the panel just closes.
            if (!next.NeedsNewChartFrom(_settings)) return;
            // The host starts the new chart from this snapshot. If it calls ApplySettings with a
            // new config, that blanks the name, and the next two lines fill it from the panel. A
            // name the host has already set is kept.
            if (ConfigureApplied != null) ConfigureApplied(next);
            if (string.IsNullOrEmpty(_bullishName)) _bullishName = bullishName;
            if (string.IsNullOrEmpty(_bearishName)) _bearishName = bearishName;
            RefreshReadout();
        }

        private void ShowPending()
        {
            if (_pending == null) return;
            _loadingCard = true;
            // Clamp runs first so that every control shows the clamped values, and Apply is judged
            // on them.
            _pending.Clamp();
            ConfigBullName.Text = NameOrNotSet(_pendingBullishName, _pending.BullishConfig);
            ConfigBearName.Text = NameOrNotSet(_pendingBearishName, _pending.BearishConfig);
            SpeedSlider.Value = _pending.SecondsPerPoint;
            // For example, "One data point every 10 seconds. The chart reaches back about…",
            // followed by CompareText.History for 10 seconds and the current MaxPoints.
            SpeedText.Text = "One data point every " + _pending.SecondsPerPoint +
                             " seconds. The chart reaches back about " +
                             CompareText.History(_pending.SecondsPerPoint, MaxPoints) + ".";
            // Weights are shown as whole percents, so 0.375 shows as 38.
            FastSlider.Value = Math.Round(_pending.FastWeight * 100);
            FastText.Text = Math.Round(_pending.FastWeight * 100) + "%  ·  " +
                            CompareText.Smoothing(_pending.FastWeight, _pending.SecondsPerPoint);
            // With one line, the slow slider is disabled and its text reads "not drawn".
            bool oneLine = _pending.OneLine && !_pendingTwoLines;
            OneLineBox.IsChecked = oneLine;
            SlowSlider.Value = Math.Round(_pending.SlowWeight * 100);
            SlowSlider.IsEnabled = !oneLine;
            SlowText.Text = oneLine
                ? "not drawn"
                : Math.Round(_pending.SlowWeight * 100) + "%  ·  " +
                  CompareText.Smoothing(_pending.SlowWeight, _pending.SecondsPerPoint);
            // Apply is enabled only when the pending settings would need a new chart, so a
            // display-only edit cannot be applied from here.
            ConfigApply.IsEnabled = _pending.NeedsNewChartFrom(_settings);
            _loadingCard = false;
        }

        private static string NameOrNotSet(string name, string config)
        {
            // A blank config wins, so "Not set" shows even when a name is present. A config with
            // no name shows "Custom strategy".
            if (string.IsNullOrWhiteSpace(config)) return "Not set";
            if (!string.IsNullOrWhiteSpace(name)) return name;
            return "Custom strategy";
        }

        private void ConfigScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true; // the chart underneath must not respond
        }

        public bool ColorsLocked => ColorLock.IsLocked(Resources);

        private System.Windows.Controls.Primitives.ToggleButton _lockToggle;
        private IDisposable _colorLock;

        private void AttachColorLock()
        {
            // Detaches first, so a second Loaded does not attach twice. _lockToggle is created in
            // BuildThemeControls during construction, and SetThemeScope and SyncMore are handed to
            // ColorLock.AttachCard.
            DetachColorLock();
            if (_lockToggle != null)
                _colorLock = ColorLock.AttachCard(_lockToggle, Resources,
                    SetThemeScope, SyncMore);
        }

        private void DetachColorLock()
        {
            // Releasing the handle and nulling it lets Unloaded, Dispose and AttachColorLock call
            // this more than once.
            if (_colorLock != null) _colorLock.Dispose();
            _colorLock = null;
        }

        // --- Footer -----------------------------------------------------------

        private readonly List<RadioButton> _displayButtons = new List<RadioButton>();
        /// <summary>
        /// A second set of display pills inside the More popup; SyncMore keeps them matching the
        /// footer set.
        /// </summary>
        private readonly List<RadioButton> _moreDisplayButtons = new List<RadioButton>();
        /// <summary>
        /// Index i stands for RateUnit value i: per second first, then per minute.
        /// </summary>
        private readonly List<RadioButton> _unitButtons = new List<RadioButton>();

        public IReadOnlyList<RadioButton> DisplayButtons
        {
            get { return _displayButtons; }
        }
        public Button MoreButtonControl
        {
            get { return MoreButton; }
        }
        public Button ConfigureButtonControl
        {
            get { return ConfigureButton; }
        }

        /// <summary>
        /// Sets the order of the theme pills; SyncTheme reads _themeButtons[i] as ThemesInOrder[i].
        /// </summary>
        private static readonly CyleNia.TIProGUI.ModernTheme.ModernPalette[] ThemesInOrder =
            CyleNia.TIProGUI.ModernTheme.ModernPalette.PickerOrder;

        private void BuildDisplayPills()
        {
            Style pill = (Style)FindResource("Cc.PillBar");
            string[] names = DisplayNames;
            string[] hints = DisplayHints;
            for (int index = 0; index < names.Length; index++)
            {
                // The index is copied into display because a for loop shares one index variable
                // across its iterations; without the copy, every pill's handler would see the
                // final value. The names, the hints and CompareDisplay are all read by the same
                // index, so their orders must match.
                CompareDisplay display = (CompareDisplay)index;
                RadioButton button = new RadioButton
                {
                    Style = pill,
                    Content = names[index],
                    GroupName = "CompareDisplayHeader",
                    Focusable = false,
                    ToolTip = hints[index]
                };
                // Automation ids follow the display name, for example "DisplayShare".
                AutomationProperties.SetAutomationId(button, "Display" + names[index]);
                button.Checked += delegate
                {
                    if (!_syncing)
                        ChangeDisplayOptions(delegate(CompareCountSettings next)
                        {
                            next.Display = display;
                        });
                };
                _displayButtons.Add(button);
                DisplayBar.Children.Add(button);
            }
        }

        private void BuildMore()
        {
            Style pill = (Style)FindResource("Mc.PillSmall");
            string[] names = DisplayNames;
            string[] hints = DisplayHints;
            for (int index = 0; index < names.Length; index++)
            {
                // These pills are in their own group, so checking one set does not uncheck the
                // other; SyncMore keeps the two sets matching.
                CompareDisplay display = (CompareDisplay)index;
                RadioButton button = new RadioButton
                {
                    Style = pill,
                    Content = names[index],
                    GroupName = "CompareDisplayMore",
                    Focusable = false,
                    ToolTip = hints[index]
                };
                AutomationProperties.SetAutomationId(button, "MoreDisplay" + names[index]);
                button.Checked += delegate
                {
                    if (!_syncing)
                        ChangeDisplayOptions(delegate(CompareCountSettings next)
                        {
                            next.Display = display;
                        });
                };
                _moreDisplayButtons.Add(button);
                MoreDisplayBar.Children.Add(button);
            }

            string[] units = { "Per second", "Per minute" };
            for (int index = 0; index < units.Length; index++)
            {
                // The unit is copied per iteration for the same reason as display above.
                RateUnit unit = (RateUnit)index;
                RadioButton button = new RadioButton
                {
                    Style = pill,
                    Content = units[index],
                    GroupName = "CompareUnit",
                    Focusable = false
                };
                // The id is built from the enum name, not the label.
                AutomationProperties.SetAutomationId(button, "Unit" + unit);
                button.Checked += delegate
                {
                    if (!_syncing)
                        ChangeDisplayOptions(delegate(CompareCountSettings next)
                        {
                            next.Unit = unit;
                        });
                };
                _unitButtons.Add(button);
                MoreUnitBar.Children.Add(button);
            }

            // The legend box and the footer LegendToggle write the same setting; ShowSettings
            // updates the toggle and SyncMore updates the box.
            MoreLegendBox.Click += delegate
            {
                ChangeDisplayOptions(delegate(CompareCountSettings next)
                {
                    next.ShowLegend = MoreLegendBox.IsChecked == true;
                });
            };
            // Turning the ticker on resets it, in ChangeDisplayOptions.
            MoreTickerBox.Click += delegate
            {
                ChangeDisplayOptions(delegate(CompareCountSettings next)
                {
                    next.ShowTicker = MoreTickerBox.IsChecked == true;
                });
            };

            BuildThemeControls(pill);

            MoreButton.Click += delegate
            {
                // Synced on every opening, so the popup shows settings that were changed
                // elsewhere.
                SyncMore();
                MorePopup.PlacementTarget = MoreButton;
                // For example, a button 90 wide gives −260, which shifts the popup left so that a
                // popup 350 wide ends at the button's right edge.
                MorePopup.HorizontalOffset = MoreButton.ActualWidth - 350;
                MorePopup.IsOpen = true;
            };
            MoreLinkButton.Click += delegate
            {
                // Each action closes the popup before its event fires.
                MorePopup.IsOpen = false;
                if (ActionRequested != null) ActionRequested("link");
            };
            MoreDockButton.Click += delegate
            {
                MorePopup.IsOpen = false;
                if (ActionRequested != null) ActionRequested("dock");
            };
            MoreDuplicateButton.Click += delegate
            {
                MorePopup.IsOpen = false;
                if (ActionRequested != null) ActionRequested("duplicate");
            };
            MoreSaveAsButton.Click += delegate
            {
                MorePopup.IsOpen = false;
                if (ActionRequested != null) ActionRequested("saveas");
            };
            MoreSaveDefaultButton.Click += delegate
            {
                MorePopup.IsOpen = false;
                if (ActionRequested != null) ActionRequested("savedefault");
            };
        }

        private void SyncMore()
        {
            // The old flag is saved and restored, so a call made while a sync is already running
            // leaves the guard on.
            bool syncing = _syncing;
            _syncing = true;
            for (int index = 0; index < _moreDisplayButtons.Count; index++)
                _moreDisplayButtons[index].IsChecked = index == (int)_settings.Display;
            // The hint is looked up by the same display index as the pills.
            MoreDisplayHint.Text = DisplayHints[(int)_settings.Display];
            for (int index = 0; index < _unitButtons.Count; index++)
                _unitButtons[index].IsChecked = index == (int)_settings.Unit;
            MoreLegendBox.IsChecked = _settings.ShowLegend;
            MoreTickerBox.IsChecked = _settings.ShowTicker;
            SyncTheme();
            _syncing = syncing;
        }

        // --- Dock picker ------------------------------------------------------

        /// <summary>Fires when a dock destination is chosen.</summary>
        public event Action<DockMenuItem> DockChosen;

        /// <summary>
        /// The list is rebuilt on each call. A header is inserted whenever an item's group differs
        /// from the previous item's, so items should arrive grouped; a group that appears twice,
        /// apart, gets two headers. Every group other than Move is headed as a copy.
        /// </summary>
        public void ShowDockPicker(string status, IReadOnlyList<DockMenuItem> items)
        {
            DockStatus.Text = status ?? "";
            DockChoices.Children.Clear();
            DockGroup? lastGroup = null;
            foreach (DockMenuItem item in items)
            {
                if (lastGroup != item.Group)
                {
                    // The first header has no top margin, and each later one has 12 above it.
                    DockChoices.Children.Add(new TextBlock
                    {
                        Text = item.Group == DockGroup.Move
                            ? "MOVE THIS WINDOW"
                            : "COPY THIS WINDOW",
                        Style = (Style)FindResource("Mc.SectionLabel"),
                        Margin = new Thickness(0, lastGroup == null ? 0 : 12, 0, 6)
                    });
                    lastGroup = item.Group;
                }
                // Each row's handler closes the picker before raising DockChosen with that row's
                // item.
                DockMenuItem chosen = item;
                Button row = new Button
                {
                    Content = item.Label,
                    Style = (Style)FindResource("Cc.Row")
                };
                row.Click += delegate
                {
                    CloseDockPicker();
                    if (DockChosen != null) DockChosen(chosen);
                };
                DockChoices.Children.Add(row);
            }
            DockLayer.Visibility = Visibility.Visible;
        }

        private void CloseDockPicker()
        {
            DockLayer.Visibility = Visibility.Collapsed;
        }

        private void DockCancel_Click(object sender, RoutedEventArgs e)
        {
            CloseDockPicker();
        }

        private void DockScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Unlike the configure scrim, a click on the dock scrim closes the picker without
            // making a choice.
            CloseDockPicker();
        }

        /// <summary>
        /// Listed in CompareDisplay order; the names also serve as automation-id suffixes.
        /// </summary>
        private static readonly string[] DisplayNames =
        {
            "Rate", "Share", "Both"
        };

        private static readonly string[] DisplayHints =
        {
            "How fast each side is firing, in alerts per second.",
            "Bullish alerts as a share of the two sides: green below the line, red above it.",
            "The two rates, with the bullish share as a line on the right-hand scale."
        };

        public bool HasOwnTheme
        {
            get { return ModernThemeService.HasOwn(Resources); }
        }

        public string OwnThemeName
        {
            get
            {
                // Null while the window wears the shared theme.
                ModernPalette own = ModernThemeService.OwnPalette(Resources);
                return own == null ? null : own.Name;
            }
        }

        public string OwnAccentName
        {
            get
            {
                // Null when there is no own accent, or when it matches no named ModernAccent.
                System.Windows.Media.Color? accent = ModernThemeService.OwnAccent(Resources);
                ModernAccent a = accent.HasValue ? ModernAccent.Of(accent.Value) : null;
                return a == null ? null : a.Name;
            }
        }


        private void BuildThemeControls(Style pill)
        {
            foreach (ModernPalette palette in ThemesInOrder)
            {
                // Each swatch is painted with its own palette's brushes, not the current theme's,
                // so it previews that palette.
                ModernPalette chosen = palette;
                Border swatch = new Border
                {
                    Width = 11, Height = 11,
                    CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = palette["SurfaceBrush"],
                    BorderBrush = palette["LineHoverBrush"],
                    BorderThickness = new Thickness(1)
                };
                StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(swatch);
                content.Children.Add(new TextBlock { Text = palette.Name, VerticalAlignment = VerticalAlignment.Center });
                RadioButton button = new RadioButton
                {
                    Style = pill,
                    Content = content,
                    GroupName = "CompareTheme",
                    Focusable = false,
                    Margin = new Thickness(0, 0, 4, 0)
                };
                AutomationProperties.SetName(button, palette.Name);
                // Spaces are removed for the id, so a palette named "Deep Sea" gets
                // "ThemeDeepSea".
                AutomationProperties.SetAutomationId(button, "Theme" + palette.Name.Replace(" ", ""));
                button.Checked += delegate
                {
                    if (_syncing) return;
                    // Afterwards, SyncMore sets the pills, the scope and the hint from what
                    // ChooseTheme actually left in place.
                    ChooseTheme(chosen);
                    SyncMore();
                };
                _themeButtons.Add(button);
                ThemeBar.Children.Add(button);
            }

            // Whether the pick above is shared by every modern window or worn
            // by this one alone.
            _scopeAll = new RadioButton
            {
                Style = pill, Content = "All windows",
                GroupName = "CompareThemeScope", Focusable = false,
                Margin = new Thickness(0, 0, 4, 0),
                ToolTip = "The theme is shared: every modern window follows it"
            };
            // Checking either scope radio calls SetThemeScope and then resyncs the popup.
            _scopeOwn = new RadioButton
            {
                Style = pill, Content = "This window only",
                GroupName = "CompareThemeScope", Focusable = false,
                ToolTip = "This window keeps a theme of its own, saved with it"
            };
            _scopeAll.Checked += delegate
            {
                if (_syncing) return;
                SetThemeScope(false);
                SyncMore();
            };
            _scopeOwn.Checked += delegate
            {
                if (_syncing) return;
                SetThemeScope(true);
                SyncMore();
            };
            ThemeScopeBar.Children.Add(_scopeAll);
            ThemeScopeBar.Children.Add(_scopeOwn);

            // The lock button is connected to the resources in AttachColorLock on Loaded.
            _lockToggle = new ColorLockButton
            {
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            ThemeScopeBar.Children.Add(_lockToggle);
        }

        private RadioButton _scopeAll, _scopeOwn;

        /// <summary>True while new themes are chosen from this window only.</summary>
        public bool ThemeScopeIsOwn
        {
            // An own theme forces the own scope, whatever was picked last.
            get { return HasOwnTheme || _scopeOwnChoice; }
        }

        private readonly List<RadioButton> _themeButtons = new List<RadioButton>();
        /// <summary>
        /// The scope picked last. It starts on own, so ChooseTheme gives this window a theme of its
        /// own unless All windows is picked.
        /// </summary>
        private bool _scopeOwnChoice = true;

        /// <summary>The palette currently shown: this window's own theme if it wears
        /// one, otherwise the shared one.</summary>
        public ModernPalette ThemePalette
        {
            get { return ModernThemeService.PaletteFor(Resources); }
        }

        private void SyncTheme()
        {
            // The checked scope radio follows ThemeScopeIsOwn. The hint has three wordings: an own
            // theme being worn, the own scope without one yet, or the shared theme.
            ModernPalette now = ThemePalette;
            for (int i = 0; i < _themeButtons.Count; i++)
                _themeButtons[i].IsChecked = ThemesInOrder[i] == now;
            (ThemeScopeIsOwn ? _scopeOwn : _scopeAll).IsChecked = true;
            ThemeHint.Text = HasOwnTheme
                ? "Worn by this window alone, and kept with it. The other windows keep the shared theme."
                : ThemeScopeIsOwn
                    ? "A theme picked here is worn by this window alone, and kept with it."
                    : "Shared by every modern window: Alert, Top List, chart and this one.";
        }

        /// <summary>Apply a picked theme: to this window alone when it already
        /// wears its own theme or the scope is "This window", otherwise to
        /// every window.</summary>
        public void ChooseTheme(ModernPalette palette)
        {
            // Choosing the palette already shown does nothing and raises no DisplayChanged.
            if (palette == null || palette == ThemePalette) return;
            // An own theme keeps its own accent override. A first own theme takes the accent
            // currently in effect. Otherwise the shared theme changes for every window.
            if (HasOwnTheme)
                ModernThemeService.SetOwn(Resources, palette,
                    ModernThemeService.OwnAccent(Resources));
            else if (_scopeOwnChoice)
                ModernThemeService.SetOwn(Resources, palette,
                    ModernThemeService.AccentFor(Resources));
            else ModernThemeService.Set(palette);
            ThemeApplied();
        }

        /// <summary>Change scope: "This window" gives the window its own theme,
        /// made out of what it is wearing now; "All windows" clears it.</summary>
        public void SetThemeScope(bool own)
        {
            // The choice is stored even when nothing else changes, so the next ChooseTheme follows
            // it. Going own turns the current palette and accent into this window's own.
            _scopeOwnChoice = own;
            if (own == HasOwnTheme) return;
            if (own) ModernThemeService.SetOwn(Resources, ThemePalette,
                ModernThemeService.AccentFor(Resources));
            else ModernThemeService.ClearOwn(Resources);
            ThemeApplied();
        }

        /// <summary>From the saved preference, so the window opens looking the
        /// way it was left: the name it wore, and its accent override (empty or
        /// null follows the palette).</summary>
        public void SetOwnTheme(string paletteName, string accentName)
        {
            // Match the display name, or the same name without its spaces.
            ModernPalette palette = string.IsNullOrWhiteSpace(paletteName) ? null
                : System.Linq.Enumerable.FirstOrDefault(ModernPalette.All,
                    p => string.Equals(p.Name, paletteName.Trim(), StringComparison.OrdinalIgnoreCase)
                         || string.Equals(p.Name.Replace(" ", ""), paletteName.Trim(), StringComparison.OrdinalIgnoreCase));
            // Accent names must match exactly apart from case, while palette names also match with
            // spaces removed, so "deepsea" finds "Deep Sea".
            ModernAccent accent = string.IsNullOrWhiteSpace(accentName) ? null
                : System.Linq.Enumerable.FirstOrDefault(ModernAccent.All,
                    a => string.Equals(a.Name, accentName.Trim(), StringComparison.OrdinalIgnoreCase));
            // Unlike ChooseTheme, this raises no DisplayChanged; it only repaints.
            ModernThemeService.SetOwn(Resources, palette,
                accent == null ? (System.Windows.Media.Color?)null : accent.Color);
            RefreshColors();
        }

        private void ThemeApplied()
        {
            // Repaint, and let the host know the display changed so the
            // choice is kept.
            RefreshColors();
            RaiseDisplayChanged();
        }

        // --- Link picker ------------------------------------------------------

        public event Action<LinkChannelChoice> LinkChosen;
        public event Action LinkManageRequested;

        public void ShowLinkPicker(string status,
            IReadOnlyList<LinkChannelChoice> items)
        {
            linkOverlay.Show(status, items);
        }

        public void HideLinkPicker()
        {
            linkOverlay.Close();
        }

        public bool LinkPickerIsUp
        {
            get { return linkOverlay.Visibility == Visibility.Visible; }
        }

        /// <summary>
        /// Forwards the overlay's choice to the host unchanged.
        /// </summary>
        private void LinkOverlay_Chosen(LinkChannelChoice choice)
        {
            if (LinkChosen != null) LinkChosen(choice);
        }

        private void LinkOverlay_ManageRequested()
        {
            if (LinkManageRequested != null) LinkManageRequested();
        }

        // --- History -----------------------------------------------------

        /// <summary>Where this chart's preload stands; see
        /// <see cref="CompareHistoryState"/>.</summary>
        public CompareHistoryState HistoryState { get; private set; }

        /// <summary>How much history the chart holds before the live feed.
        /// Zero before it is loaded.</summary>
        public TimeSpan HistorySpan { get; private set; }

        /// <summary>Why the preload stopped short. Null unless the history
        /// failed.</summary>
        public string HistoryProblem { get; private set; }

        /// <summary>The per-side numbers the preload ended with: alerts,
        /// pages, seconds taken and retries. Null until a chart has
        /// loaded.</summary>
        public string HistorySummary { get; private set; }

        public event Action<CompareHistoryState, string> HistoryStateChanged;

        /// <summary>
        /// Alert times gathered so far, one list per side, indexed by (int)CompareSide. The lists
        /// are cleared when a load ends, fails or is cancelled.
        /// </summary>
        private readonly List<DateTime>[] _historyTimes =
            { new List<DateTime>(), new List<DateTime>() };
        /// <summary>
        /// Per-side flags. Finished means the source has reported the end of the current request;
        /// reached means the side got back to the lookback bound; asked means a request was made,
        /// which never happens for a side with no config.
        /// </summary>
        private readonly bool[] _historyFinished = new bool[2];
        private readonly bool[] _historyReached = new bool[2];
        private readonly bool[] _historyAsked = new bool[2];
        /// <summary>
        /// Counts re-asks after an empty answer, up to 2. The page counts and the three per-side
        /// time fields feed SideSummary.
        /// </summary>
        private readonly int[] _historyRetries = new int[2];
        private readonly int[] _historyPages = new int[2];
        private readonly double[] _historyFirstSeconds = new double[2];
        private readonly double[] _historyLastSeconds = new double[2];
        private readonly double[] _historyFirstPageSeconds = new double[2];
        private readonly System.Diagnostics.Stopwatch _historyClock =
            new System.Diagnostics.Stopwatch();
        /// <summary>
        /// Bumped by CancelHistory. Each request's callbacks carry the value it had when the
        /// request was made, and anything carrying an older value is dropped.
        /// </summary>
        private int _historyGeneration;
        private ICompareHistorySource _historySource;
        private DateTime _historyGridStart;
        /// <summary>
        /// The bound from CompareHistory.LookbackBound, marking how far before _historyGridStart
        /// the preload reaches.
        /// </summary>
        private DateTime _historyOldest;
        private DispatcherTimer _historyTimer;
        private DispatcherTimer _historyPaintTimer;
        private const int MaxRetries = 2;

        /// <summary>How far back the preload reaches, in chart columns.</summary>
        public int HistoryLookbackPoints { get; set; } = 180;

        /// <summary>The most rows each side is asked for.</summary>
        public int HistoryMaxRowsPerSide { get; set; } = 8000;

        /// <summary>How long the preload may take before it gives up.</summary>
        public TimeSpan HistoryTimeout { get; set; } = TimeSpan.FromSeconds(45);

        /// <summary>Fill the columns in while they arrive, at most this often.</summary>
        public TimeSpan HistoryPaintInterval { get; set; } =
            TimeSpan.FromMilliseconds(250);

        /// <summary>Ask the server for each side's history and prepend it to the
        /// chart's model, one column per chart period, filled in as pages
        /// arrive. A side that answers empty is asked again.</summary>
        public void BeginHistory(ICompareHistorySource source, DateTime gridStart)
        {
            // Cancels first, which bumps the generation, so the value captured next belongs to
            // this load alone.
            CancelHistory();
            if (source == null || _model == null) return;
            _historySource = source;
            int generation = _historyGeneration;
            _historyGridStart = gridStart;
            _historyOldest = CompareHistory.LookbackBound(
                gridStart, _settings.SecondsPerPoint, HistoryLookbackPoints);
            for (int side = 0; side < 2; side++)
            {
                _historyTimes[side].Clear();
                _historyFinished[side] = false;
                _historyReached[side] = false;
                _historyAsked[side] = false;
                _historyRetries[side] = 0;
                _historyPages[side] = 0;
                _historyFirstSeconds[side] = _historyLastSeconds[side] =
                    _historyFirstPageSeconds[side] = 0;
            }
            HistorySummary = null;
            HistorySpan = TimeSpan.Zero;
            _historyClock.Restart();
            SetHistoryState(CompareHistoryState.Loading, null);
            // The timeout timer is created once and reused, and its tick fails whatever load is
            // current.
            if (_historyTimer == null)
            {
                _historyTimer = new DispatcherTimer();
                _historyTimer.Tick += delegate
                {
                    _historyTimer.Stop();
                    FailHistory(_historyGeneration,
                        "the server did not answer in time");
                };
            }
            // HistoryTimeout is read at each start, so a changed value applies to the next load.
            _historyTimer.Interval = HistoryTimeout;
            _historyTimer.Start();
            for (int which = 0; which < 2; which++)
            {
                CompareSide side = (CompareSide)which;
                // A side with no config, or a bound that is not before gridStart, is marked
                // finished and reached without a request, so it never waits and is never retried.
                if (string.IsNullOrWhiteSpace(_settings.Config(side))
                    || _historyOldest >= gridStart)
                {
                    _historyFinished[which] = true;
                    _historyReached[which] = true;
                    continue;
                }
                AskHistory(source, generation, side);
            }
            // A source that answered synchronously has already finished the
            // pass.
            if (generation == _historyGeneration) FinishHistoryIfDone(generation);
        }

        private void AskHistory(ICompareHistorySource source, int generation, CompareSide side)
        {
            // Marks the side as asked and routes both callbacks back with this load's generation
            // and the side's index.
            int index = (int)side;
            _historyAsked[index] = true;
            source.Request(side, _settings.Config(side), _historyGridStart,
                _historyOldest, HistoryMaxRowsPerSide,
                delegate(IReadOnlyList<DateTime> times)
                {
                    OnHistoryPage(generation, index, times);
                },
                delegate(bool reachedOldest, string problem)
                {
                    OnHistoryFinished(generation, index, reachedOldest, problem);
                });
        }

        public void CancelHistory()
        {
            // Bumping first makes any callback still in flight stale before anything else is torn
            // down.
            _historyGeneration++;
            if (_historyTimer != null) _historyTimer.Stop();
            StopHistoryPaint();
            ICompareHistorySource source = _historySource;
            _historySource = null;
            if (source != null)
            {
                try { source.Cancel(); }
                catch (Exception) { /* the connection may already be gone */ }
            }
            for (int side = 0; side < 2; side++) _historyTimes[side].Clear();
            // HistoryStateChanged is raised only when there was a load to end, so repeated cancels
            // from NewModel, Clear or ApplySettings stay quiet.
            if (HistoryState != CompareHistoryState.None)
            {
                HistorySpan = TimeSpan.Zero;
                HistorySummary = null;
                SetHistoryState(CompareHistoryState.None, null);
            }
        }

        private void OnHistoryPage(int generation, int index, IReadOnlyList<DateTime> times)
        {
            // Pages from an older load, or pages that arrive after the load has finished or
            // failed, are dropped.
            if (generation != _historyGeneration
                || HistoryState != CompareHistoryState.Loading
                || times == null) return;
            // Because this is a post-increment, the test is true only on the side's first page,
            // which records when that page arrived.
            if (_historyPages[index]++ == 0)
                _historyFirstPageSeconds[index] = _historyClock.Elapsed.TotalSeconds;
            _historyTimes[index].AddRange(times);
            ScheduleHistoryPaint();
        }

        private void ScheduleHistoryPaint()
        {
            if (_historyPaintTimer == null)
            {
                _historyPaintTimer = new DispatcherTimer();
                _historyPaintTimer.Tick += delegate
                {
                    _historyPaintTimer.Stop();
                    ShowHistorySoFar();
                };
            }
            // While the timer runs, further pages only add times. A single paint covers them all,
            // at most once per HistoryPaintInterval.
            if (_historyPaintTimer.IsEnabled) return;
            _historyPaintTimer.Interval = HistoryPaintInterval;
            _historyPaintTimer.Start();
        }

        private void ShowHistorySoFar()
        {
            if (HistoryState != CompareHistoryState.Loading || _model == null) return;
            // Only as far back as every side has covered.
            DateTime covered = DateTime.MinValue;
            for (int side = 0; side < 2; side++)
            {
                List<DateTime> times = _historyTimes[side];
                DateTime coveredBack;
                if (times.Count == 0)
                {
                    // A side with nothing yet waits until it has finished
                    // and, if it was asked, has had its retries.
                    if (!_historyFinished[side]
                        || (_historyAsked[side] && _historyRetries[side] < 2)) return;
                    coveredBack = _historyOldest;
                }
                else
                {
                    coveredBack = CompareHistory.CoveredFrom(
                        _historyFinished[side] && _historyReached[side],
                        _historyOldest, times);
                }
                // The later of the two covered-from times wins. For example, if the bullish side
                // reaches back to 10:00 and the bearish side only to 10:20, columns are built from
                // 10:20 on.
                if (coveredBack > covered) covered = coveredBack;
            }
            int seconds = _settings.SecondsPerPoint;
            // Buckets are rebuilt from every time gathered so far on each paint, with _maxPoints
            // passed as the limit.
            List<HistoryInterval> buckets = CompareHistory.Bucket(
                _historyTimes[0], _historyTimes[1], _historyGridStart, seconds,
                covered, _maxPoints);
            if (buckets.Count == 0) return;
            // The new columns go before what the live feed already put there.
            _model.PrependHistory(buckets, buckets[0].End - TimeSpan.FromSeconds(seconds));
            // For example, 5 seconds per point and 120 columns give a span of 600 seconds.
            HistorySpan = TimeSpan.FromSeconds(seconds * buckets.Count);
            RefreshReadout();
        }

        private void StopHistoryPaint()
        {
            if (_historyPaintTimer != null) _historyPaintTimer.Stop();
        }

        private void OnHistoryFinished(int generation, int index, bool reachedOldest, string problem)
        {
            if (generation != _historyGeneration
                || HistoryState != CompareHistoryState.Loading) return;
            // A reported problem fails the whole load, whichever side it came from.
            if (problem != null) { FailHistory(generation, problem); return; }
            _historyFinished[index] = true;
            _historyReached[index] = reachedOldest;
            double now = _historyClock.Elapsed.TotalSeconds;
            // The time of the first answer is kept only before any retry, for SideSummary's note
            // about an empty first answer.
            if (_historyRetries[index] == 0) _historyFirstSeconds[index] = now;
            _historyLastSeconds[index] = now;
            // A side that came back empty the first time is asked once more
            // before its answer is taken.
            ICompareHistorySource source = _historySource;
            if (source != null && _historyAsked[index]
                && _historyTimes[index].Count == 0 && _historyRetries[index] == 0)
            {
                _historyRetries[index] = 1;
                _historyFinished[index] = false;
                AskHistory(source, generation, (CompareSide)index);
                return;
            }
            // After the first retry, further empty answers are handled by RetryAnEmptySide, which
            // asks once more after both sides have finished. A side is therefore asked at most
            // three times in all.
            FinishHistoryIfDone(generation);
        }

        /// <summary>Another ask of any side that came back empty and has not had
        /// two; true when there was one, so the page is not built yet.</summary>
        private bool RetryAnEmptySide()
        {
            // Retries one side per call. Each retry finishes through OnHistoryFinished and comes
            // back here.
            ICompareHistorySource source = _historySource;
            if (source == null) return false;
            for (int side = 0; side < 2; side++)
            {
                if (_historyAsked[side] && _historyRetries[side] < 2
                    && _historyTimes[side].Count <= 0)
                {
                    _historyRetries[side]++;
                    _historyFinished[side] = false;
                    AskHistory(source, _historyGeneration, (CompareSide)side);
                    return true;
                }
            }
            return false;
        }

        private void FinishHistoryIfDone(int generation)
        {
            if (generation != _historyGeneration
                || HistoryState != CompareHistoryState.Loading) return;
            // Waits for both sides; a side that was never asked was already marked finished in
            // BeginHistory.
            if (!_historyFinished[0] || !_historyFinished[1]) return;
            if (RetryAnEmptySide()) return;
            if (_historyTimer != null) _historyTimer.Stop();
            StopHistoryPaint();
            // The final pass uses each side's covered-from time with its reached flag and takes
            // the later of the two, as ShowHistorySoFar does.
            DateTime covered = CompareHistory.CoveredFrom(
                _historyReached[0], _historyOldest, _historyTimes[0]);
            DateTime coveredB = CompareHistory.CoveredFrom(
                _historyReached[1], _historyOldest, _historyTimes[1]);
            DateTime later = covered > coveredB ? covered : coveredB;
            int seconds = _settings.SecondsPerPoint;
            List<HistoryInterval> buckets = CompareHistory.Bucket(
                _historyTimes[0], _historyTimes[1], _historyGridStart, seconds,
                later, _maxPoints);
            if (buckets.Count > 0)
                _model.PrependHistory(buckets, buckets[0].End - TimeSpan.FromSeconds(seconds));
            HistorySpan = TimeSpan.FromSeconds(seconds * buckets.Count);
            // Built before the times are cleared below, because SideSummary counts them. For
            // example: "bullish 1200 alerts (3 pages, the first after 0.8 s, 2.1 s in all, all of
            // the stretch), bearish …, 2.4 s".
            HistorySummary = "bullish " + SideSummary(0)
                             + ", bearish " + SideSummary(1) + ", "
                             + _historyClock.Elapsed.TotalSeconds.ToString(
                                   "0.0", System.Globalization.CultureInfo.InvariantCulture)
                             + " s";
            for (int side = 0; side < 2; side++) _historyTimes[side].Clear();
            _historySource = null;
            SetHistoryState(CompareHistoryState.Loaded, null);
            Chart.Sync();
        }

        private string SideSummary(int index)
        {
            // The wording of the stretch comes from the reached flag. Retries add a note, with a
            // count when there were two.
            int pages = _historyPages[index];
            string text = _historyTimes[index].Count.ToString(
                      System.Globalization.CultureInfo.InvariantCulture)
                  + " alerts (" + pages.ToString(
                      System.Globalization.CultureInfo.InvariantCulture)
                  + (pages == 1 ? " page, " : " pages, ")
                  + (pages > 0 ? "the first after "
                                  + SecondsText(_historyFirstPageSeconds[index]) + ", " : "")
                  + SecondsText(_historyLastSeconds[index])
                  + " in all, " + (_historyReached[index]
                      ? "all of the stretch" : "stopped at the limit");
            if (_historyRetries[index] > 0)
                text += "; the first answer, after "
                    + SecondsText(_historyFirstSeconds[index])
                    + ", was empty, so it was asked again"
                    + (_historyRetries[index] > 1
                        ? " (" + _historyRetries[index].ToString(
                            System.Globalization.CultureInfo.InvariantCulture) + " times)"
                        : "");
            return text + ")";
        }

        private static string SecondsText(double seconds)
        {
            // Formatted with the invariant culture, so the decimal separator is always a point.
            return seconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " s";
        }

        // Stops with what was already shown but says so, rather than leaving a
        // short chart that reads as "the active period is just that long".
        private void FailHistory(int generation, string problem)
        {
            // Columns already prepended stay, and HistorySpan is left as it was, so HistoryDetail
            // can report "history incomplete" along with the span already shown.
            if (generation != _historyGeneration
                || HistoryState != CompareHistoryState.Loading) return;
            if (_historyTimer != null) _historyTimer.Stop();
            StopHistoryPaint();
            ICompareHistorySource source = _historySource;
            _historySource = null;
            if (source != null)
            {
                try { source.Cancel(); }
                catch (Exception) { /* the connection may already be gone */ }
            }
            for (int side = 0; side < 2; side++) _historyTimes[side].Clear();
            SetHistoryState(CompareHistoryState.Failed, problem);
        }

        private void SetHistoryState(CompareHistoryState state, string problem)
        {
            // The readout is refreshed before HistoryStateChanged fires, so handlers see the new
            // empty text and status line.
            HistoryState = state;
            HistoryProblem = problem;
            RefreshReadout();
            Action<CompareHistoryState, string> changed = HistoryStateChanged;
            if (changed != null) changed(state, problem);
        }

        // What the history adds to the status line.
        private string HistoryDetail()
        {
            // For example, a failure after 600 seconds had been shown reads "history incomplete:
            // started with" followed by CompareText.Duration(600). A failure with nothing shown
            // reads "history not available".
            switch (HistoryState)
            {
                case CompareHistoryState.Loading:
                    return HistorySpan > TimeSpan.Zero
                        ? "loading history… " + CompareText.Duration(HistorySpan.TotalSeconds) + " so far"
                        : "loading history…";
                case CompareHistoryState.Loaded:
                    return HistorySpan > TimeSpan.Zero
                        ? "started with " + CompareText.Duration(HistorySpan.TotalSeconds) + " of history"
                        : "";
                case CompareHistoryState.Failed:
                    return HistorySpan > TimeSpan.Zero
                        ? "history incomplete: started with " +
                          CompareText.Duration(HistorySpan.TotalSeconds)
                        : "history not available";
                default:
                    return "";
            }
        }

        /// <summary>Remembers the font sizes the layout sets and scales them
        /// by the shared AppFontScale resource. The sizes this file sets
        /// itself are left out.</summary>
        private sealed class FontScaler
        {
            private readonly List<KeyValuePair<DependencyObject, double>> _bases =
                new List<KeyValuePair<DependencyObject, double>>();

            public FontScaler(DependencyObject root, params DependencyObject[] setInCode)
            {
                // Elements whose sizes ArrangeForSize sets by hand are skipped, so Apply does not
                // overwrite them.
                HashSet<DependencyObject> skip = new HashSet<DependencyObject>(setInCode);
                Collect(root, skip);
            }

            public double Scale { get; private set; }

            private void Collect(DependencyObject node, HashSet<DependencyObject> skip)
            {
                // Scale stays at 1 until Apply reads the resource.
                Scale = 1;
                Walk(node, skip);
            }

            private void Walk(DependencyObject node, HashSet<DependencyObject> skip)
            {
                ValueSource source = DependencyPropertyHelper.GetValueSource(node, TextElement.FontSizeProperty);
                // Only sizes set directly or by a style are recorded. Inherited sizes, and bound
                // or resource-referenced ones, which are expressions, follow their source instead.
                if (!source.IsExpression
                    && (source.BaseValueSource == BaseValueSource.Local
                        || source.BaseValueSource == BaseValueSource.Style
                        || source.BaseValueSource == BaseValueSource.ImplicitStyleReference)
                    && !skip.Contains(node))
                {
                    object size = node.GetValue(TextElement.FontSizeProperty);
                    if (size is double)
                        _bases.Add(new KeyValuePair<DependencyObject, double>(node, (double)size));
                }
                // Walks the logical tree, so elements that exist only inside templates are not
                // visited.
                foreach (object child in LogicalTreeHelper.GetChildren(node))
                {
                    DependencyObject element = child as DependencyObject;
                    if (element != null) Walk(element, skip);
                }
            }

            public void Apply(ResourceDictionary resources)
            {
                object scale = resources["AppFontScale"];
                // A missing, non-numeric or non-positive AppFontScale counts as 1. For example, a
                // base size of 12 at a scale of 1.25 becomes 15.
                Scale = scale is double && (double)scale > 0 ? (double)scale : 1;
                // Always scales from the recorded base, so repeated Apply calls do not compound.
                foreach (KeyValuePair<DependencyObject, double> entry in _bases)
                    entry.Key.SetValue(TextElement.FontSizeProperty, entry.Value * Scale);
            }
        }
    }
}
