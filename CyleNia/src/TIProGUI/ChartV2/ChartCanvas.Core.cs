/*
 * A WPF element that draws a price chart into four stacked DrawingVisual layers and moves a
 * viewport over bars placed on slots of a SlotAxis. Bars arrive in full through SetBars or one at
 * a time through UpdateLastBar, and each bar's slot is kept in a parallel ascending array that the
 * visible-range search depends on. Pan, zoom, fit and scroll calls change the viewport and the
 * _followLive flag, which decides whether the right edge snaps to the latest bar. RenderAll then
 * lays out again in a fixed order: plot size, padding, price fit, indicator scales and a
 * re-measured axis width. After that it paints the chart, axis, drawings and overlay.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CyleNia.TIProGUI.ChartV2.Drawings;
using CyleNia.TIProGUI.ChartV2.Indicators;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed partial class ChartCanvas : FrameworkElement, IChartContext
    {
        /// <summary>
        /// List fields default to empty arrays or lists rather than null, so code that loops over
        /// them needs no null check before data is set.
        /// </summary>
        IList<AiTrade> _aiSignals = new AiTrade[0];
        readonly List<AiSignalHit> _aiSignalHits = new List<AiSignalHit>();
        readonly List<Rect> _aiPlaced = new List<Rect>();
        readonly List<AiCallKey> _aiExpanded = new List<AiCallKey>();
        bool _chipsOffCandles = true;
        readonly List<KeyValuePair<Point, Point>> _chipLeaders = new List<KeyValuePair<Point, Point>>();
        readonly List<Rect> _aiReserved = new List<Rect>();
        Rect _overlayReserve = Rect.Empty;
        IList<TradeLine> _tradeLines = new TradeLine[0];
        readonly List<TradeChipHit> _tradeChips = new List<TradeChipHit>();
        string _chipMarginKey = "";
        IList<MoveGhost> _moveGhosts = new MoveGhost[0];
        /// <summary>
        /// Rect.Empty contains no point, so a rectangle left unset here matches no point in a
        /// Contains test.
        /// </summary>
        public Rect ResistanceLabel = Rect.Empty;
        public Rect SupportLabel = Rect.Empty;
        public string ResistanceText = "";
        public string SupportText = "";
        public IList<Rect> LevelPlates { get; private set; } = new List<Rect>();
        List<string> _levelTexts = new List<string>();
        string _plateText = "";
        public IList<LevelGhost> LevelGhosts { get; private set; } = new List<LevelGhost>();
        public IList<Rect> GhostPlates { get; private set; } = new List<Rect>();
        List<PlannedTick> _plannedTicks = new List<PlannedTick>();
        string _earningsSymbol = "";
        Rect _earningsBeam = Rect.Empty;
        Rect _earningsTag = Rect.Empty;
        Rect _earningsBubble = Rect.Empty;
        Rect _bubblePlan = Rect.Empty;
        string _bubbleWords = "";
        public Rect LinkedAlertChip = Rect.Empty;
        public Rect LinkedAlertDot = Rect.Empty;
        public Rect LinkedAlertTimeTag = Rect.Empty;
        public Rect ExitTargetButton = Rect.Empty;
        public Rect ExitStopButton = Rect.Empty;
        public Rect LinkedRiskChip = Rect.Empty;
        public Rect LinkedRewardChip = Rect.Empty;
        public Rect LinkedProfitChip = Rect.Empty;
        public Rect LinkedSignalChip = Rect.Empty;
        public Rect LinkedReentryDot = Rect.Empty;
        public Rect LinkedExitDot = Rect.Empty;
        readonly List<KeyValuePair<Rect, string>> _linkedHits = new List<KeyValuePair<Rect, string>>();
        IndicatorValues _indicatorValues = new IndicatorValues();
        List<IndicatorSeries> _overlaySeries = new List<IndicatorSeries>();
        readonly List<SubPane> _subPanes = new List<SubPane>();
        /// <summary>
        /// Keys compare ordinal and ignore case, so two keys that differ only in letter case share
        /// one entry.
        /// </summary>
        readonly Dictionary<string, double> _paneFractions = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, SolidColorBrush> _brushes = new Dictionary<string, SolidColorBrush>(StringComparer.OrdinalIgnoreCase);
        PaneRects _rects = new PaneRects();
        /// <summary>
        /// Height of the background strip drawn behind the value axis in RenderPriceAxis. A
        /// negative value is clamped to zero there.
        /// </summary>
        double _totalHeight = 100;
        readonly List<string> _legendTexts = new List<string>();
        IList<TradeFlag> _flags = new TradeFlag[0];
        IList<TradeLink> _links = new TradeLink[0];
        readonly List<KeyValuePair<Rect, string>> _flagHits = new List<KeyValuePair<Rect, string>>();
        int _tiWaveDataVersion = -1;
        readonly Dictionary<string, Brush> _tiWaveBrushes = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
        int _vhDragRange = -1;
        readonly Dictionary<string, Brush> _vhBrushes = new Dictionary<string, Brush>(StringComparer.OrdinalIgnoreCase);
        readonly List<KeyValuePair<string, Point>> _vhLabels = new List<KeyValuePair<string, Point>>();
        readonly List<SessionLabelDrawn> _sessionLabels = new List<SessionLabelDrawn>();
        readonly List<Rect> _boundaryWordBoxes = new List<Rect>();
        Plane3D _plane = Plane3D.Flat;
        readonly ChartViewport _view = new ChartViewport();

        /// <summary>
        /// The four layers are added as children in this order and GetVisualChild returns them by
        /// the same index, so each later layer paints over the earlier ones.
        /// </summary>
        readonly DrawingVisual _chartLayer = new DrawingVisual();
        readonly DrawingVisual _axisLayer = new DrawingVisual();   // axes; outside the plot
        readonly DrawingVisual _drawingLayer = new DrawingVisual();
        readonly DrawingVisual _overlayLayer = new DrawingVisual(); // crosshair and tags, on top

        /// <summary>
        /// The controller is created with this canvas as its context, and both it and the store
        /// raise events that this canvas listens to. The theme is rebuilt on Loaded, once the
        /// element is in the visual tree.
        /// </summary>
        public ChartCanvas(SlotAxis axis, DrawingStore store)
        {
            _axis = axis;
            _store = store;
            _controller = new DrawingController(this);
            _controller.Invalidated += OnControllerInvalidated;
            _store.Changed += OnStoreChanged;

            // Focusable lets the element take keyboard input. A null FocusVisualStyle removes the
            // dashed focus box, and ClipToBounds keeps anything drawn past the edges from showing.
            Focusable = true;
            ClipToBounds = true;
            FocusVisualStyle = null;
            SnapsToDevicePixels = true;

            // Each layer must be registered as a visual child for WPF to render it.
            // VisualChildrenCount returns the fixed count of four, which has to match this set.
            foreach (var layer in new DrawingVisual[] { _chartLayer, _axisLayer, _drawingLayer, _overlayLayer })
            {
                AddVisualChild(layer);
                AddLogicalChild(layer);
            }

            _view.SlotWidth = DefaultSlotWidth;
            Loaded += (s, e) => RefreshTheme();
        }

        string _symbol = "";
        string _timeframeLabel = "";
        List<ChartBar> _bars = new List<ChartBar>();
        long[] _barSlots = new long[0];
        bool _followLive = true;
        IList<PriceMarker> _markers = new List<PriceMarker>();
        readonly Dictionary<string, double> _movedMarkers = new Dictionary<string, double>();
        bool _showChangeLabel = true;
        bool _showGrid = true;
        bool _showCrosshair = true;
        Rect _changeBox = Rect.Empty;
        Rect _changePlanBox = Rect.Empty;
        bool _showVolume = true;
        CandleStyle _candleStyle = new CandleStyle();
        int _dividerIndex = -1;
        public Rect PocBadge = Rect.Empty;
        bool _panMain = true;

        public string Symbol { get { return _symbol; } }
        public ChartViewport View { get { return _view; } }
        public SlotAxis Axis { get { return _axis; } }
        public IList<ChartBar> Bars { get { return _bars; } }
        public long[] BarSlots { get { return _barSlots; } }
        public DrawingStore Store { get { return _store; } }
        public DrawingController Controller { get { return _controller; } }

        public void SetSymbol(string symbol, string timeframeLabel)
        {
            // A null symbol is stored as an empty string, so later comparisons never see null.
            if (!string.Equals(_symbol, symbol ?? "", StringComparison.Ordinal)) _lastRoom = 0;   // new symbol: re-measure the last label
            _symbol = symbol ?? "";
            _timeframeLabel = timeframeLabel ?? "";
            // The selection is cleared before RenderAll, so the render that follows already
            // reflects the deselection.
            _controller.Deselect();
            RenderAll();
        }

        public void SetAxis(SlotAxis axis, string timeframeLabel)
        {
            // The time at the current right edge is read through the old axis and mapped back
            // through the new one below. If the edge sat at time T, the new RightSlot is wherever
            // T falls on the new axis.
            double rightTime = _axis.TimeOf(_view.RightSlot);   // where it is now
            // A slot width fitted to a frame is dropped along with the frame and replaced by the
            // start width. Otherwise the current zoom width carries over to the new axis.
            if (_fitFirstSlot != null) _view.SlotWidth = StartSlotWidth;
            _fitFirstSlot = null;
            _axis = axis;
            _timeframeLabel = timeframeLabel ?? "";
            _view.AutoPrice = true;
            // The bars are cleared and nothing is rendered here, so the chart stays empty until
            // SetBars supplies bars for the new axis.
            _bars = new List<ChartBar>();
            _barSlots = new long[0];
            // _tiWaveVersion is bumped on every bar change: here, in SetBars and in UpdateLastBar.
            _tiWaveVersion++;

            _view.RightSlot = axis.SlotOf(rightTime);

            _controller.SetTool(DrawingTool.Cursor);
        }
        public void SetBars(IList<ChartBar> bars)
        {
            _tiWaveVersion++;
            // The caller's list is copied, so later changes to it do not reach the chart.
            _bars = new List<ChartBar>(bars);
            _barSlots = new long[_bars.Count];
            for (int i = 0; i < _bars.Count; i++)
            {
                // On a sequence axis a bar's slot is its index. Otherwise it is the floor of the
                // axis slot for its time, so SlotOf of 12.7 gives slot 12. LowerBound in
                // VisibleRange needs these slots in ascending order, so bars must come oldest
                // first.
                _barSlots[i] = _axis.IsSequence ? i : (long)Math.Floor(_axis.SlotOf(_bars[i].TimeT));
            }
            // A RightSlot of 0 marks a view that was never positioned, so it jumps to the live
            // edge even when not following live.
            if (_followLive || _view.RightSlot == 0) ScrollToLive();
            RenderAll();
            TiWaveDataChanged();
        }

        public void UpdateLastBar(ChartBar bar)
        {
            _tiWaveVersion++;
            // A tick is matched to a bar by its floored slot. If the last slot is 41, a tick in
            // slot 41 replaces the last bar, slot 42 appends a new one, and slot 40 falls through
            // both branches and is dropped.
            long slot = (long)Math.Floor(_axis.SlotOf(bar.TimeT));
            if (_bars.Count > 0 && _barSlots[_barSlots.Length - 1] == slot)
                _bars[_bars.Count - 1] = bar;
            else if (_bars.Count == 0 || slot > _barSlots[_barSlots.Length - 1])
            {
                _bars.Add(bar);
                // Array.Resize copies the slots into a new array one longer, which keeps _barSlots
                // the same length as _bars.
                Array.Resize(ref _barSlots, _barSlots.Length + 1);
                _barSlots[_barSlots.Length - 1] = slot;
                if (_followLive) ScrollToLive();
            }
            Ticks.Request(RenderAll);                   // coalesce tick storms
        }

        TickPacer Ticks
        {
            get
            {
                // The pacer is built on first use. It gets a millisecond clock and a scheduler:
                // with no wait, the draw is queued on the dispatcher at Render priority; otherwise
                // a one-shot DispatcherTimer runs it after wait milliseconds.
                return _ticks ?? (_ticks = new TickPacer(delegate { return TickClock.ElapsedMilliseconds; },
                    delegate(Action draw, long wait)
                    {
                        if (wait <= 0) Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, draw);
                        else
                        {
                            // Delay on the dispatcher thread.
                            var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render, Dispatcher);
                            timer.Interval = TimeSpan.FromMilliseconds(wait);
                            // The timer stops itself before drawing, so each scheduled draw runs
                            // exactly once.
                            timer.Tick += delegate { timer.Stop(); draw(); };
                            timer.Start();
                        }
                    }));
            }
        }

        public bool FollowingLive { get { return _followLive; } }

        public bool Compact
        {
            get { return _compact; }
            set
            {
                // Setting the same value returns early and skips a full render.
                if (_compact == value) return;
                _compact = value;

                // Compact mode uses a different right padding, so LiveRightSlot changes with it. A
                // view that follows live is snapped to the new live edge before rendering.
                if (_followLive && _barSlots.Length > 0)
                    _view.RightSlot = LiveRightSlot;
                RenderAll();
            }
        }

        /// <summary>
        /// This is the target pixel spacing between price ticks that AxisTicks.PriceStep receives.
        /// It is tighter in compact mode and grows with the theme's font scale.
        /// </summary>
        double PriceTickPixels { get { return (_compact ? 30 : 46) * Scale; } }
        /// <summary>
        /// The scale is 1 until a theme exists.
        /// </summary>
        double Scale { get { return _theme == null ? 1 : _theme.FontScale; } }

        /// <summary>
        /// The measured width is used once UpdateAxisWidth has set it. Before that, or after
        /// ResetAxisWidth, the default width is scaled and rounded.
        /// </summary>
        public double PriceAxisPx { get { return _axisPx > 0 ? _axisPx : Math.Round(PriceAxisWidth * Scale); } }
        public event Action AxisWidthChanged;

        // Value axis width measured from the labels actually shown.
        bool UpdateAxisWidth()
        {
            // It returns true only when the width changed, and RenderAll relies on that signal to
            // lay out again.
            if (_theme == null || _bars.Count == 0 || ActualWidth < 20 || _view.PriceHigh <= _view.PriceLow)
                return false;
            double dpi = Dpi;
            // The decimals come from the same price step the axis ticks use, so the measured
            // labels match what is drawn.
            int dec = AxisTicks.DecimalsFor(AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh,
                _view.PlotHeight, PriceTickPixels));
            double widest = 0;
            Action<string> measure = delegate(string text)
            { widest = Math.Max(widest, _theme.Format(text, Brushes.White, true, dpi, 0).Width); };
            measure(AxisTicks.FormatPrice(_view.PriceHigh, dec));
            measure(AxisTicks.FormatPrice(_view.PriceLow, dec));
            double lastW = new System.Windows.Media.FormattedText(AxisTicks.FormatLast(_bars[_bars.Count - 1].Close, dec),
                CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, _theme.BoldFace,
                LastMarkerFontSize, Brushes.White, dpi).Width;
            // _lastRoom only grows, so the room kept for the last-price label does not narrow as
            // its digits change. It is cleared on a new symbol and by ResetAxisWidth.
            _lastRoom = lastW = Math.Max(_lastRoom, lastW);
            foreach (var m in _markers)
                if (MarkerShown(m)) measure(AxisTicks.FormatPrice(m.Price, dec));
            foreach (var pane in _subPanes)
                if (pane.HasData)
                {
                    // Sub-pane labels are measured with a step computed for a 60 px pane and 34 px
                    // spacing.
                    double step = AxisTicks.PriceStep(pane.Low, pane.High, 60, 34 * Scale);
                    measure(ShortNumber(pane.High, step));
                    measure(ShortNumber(pane.Low, step));
                }
            // For example, at scale 1 with widest 48.3 and lastW 52, the inner terms are 63.3 and
            // 69, so need is 69, unless the scaled LeastAxisWidth is larger.
            double need = Math.Max(Math.Round(LeastAxisWidth * Scale),
                Math.Ceiling(Math.Max(15 * Scale + widest, 16 + lastW + 1)));
            // Growth is always applied, but shrinking waits for real slack. At a width of 70, a
            // need of 66 keeps 70 because the slack is 4; a need of 62 shrinks to 62.
            if (_axisPx > 0 && need <= _axisPx && _axisPx - need < 6) return false;   // shrink only with 6px or more of slack
            if (Math.Abs(need - _axisPx) < 0.5) return false;
            _axisPx = need;
            return true;
        }

        void ResetAxisWidth()
        {
            // Zero makes PriceAxisPx fall back to the default width until the next measurement.
            _axisPx = 0;
            _lastRoom = 0;
        }
        public double TimeAxisPx { get { return Math.Round(TimeAxisHeight * Scale); } }
        double TagHeight { get { return Math.Round(18 * Scale); } }
        Brush PlotBackground
        {
            get
            {
                // In compact mode the background blends toward black on light themes by 8% and
                // toward white on dark ones by 12%. For a dark background of 30,30,30 that gives
                // 30 + 225 × 0.12 = 57 per channel. The result is cached until the theme's
                // background colour changes.
                if (!_compact) return _theme.Bg;
                Color bg = ChartTheme.ColorOf(_theme.Bg);
                if (_compactBg == null || _compactBgOf != bg)
                {
                    Color ink = _theme.IsLight ? Colors.Black : Colors.White;
                    double amt = _theme.IsLight ? 0.08 : 0.12;
                    _compactBg = ChartTheme.Frozen(System.Windows.Media.Color.FromArgb(CompactBackgroundAlpha, (byte)Math.Round(bg.R + (ink.R - bg.R) * amt),
                        (byte)Math.Round(bg.G + (ink.G - bg.G) * amt), (byte)Math.Round(bg.B + (ink.B - bg.B) * amt)));
                    _compactBgOf = bg;
                }
                return _compactBg;
            }
        }

        /// <summary>Right slot that shows the latest bar plus the right padding.</summary>
        public double LiveRightSlot
        {
            // With the last bar in slot 120 and a padding of 5, the live right slot is 126. With
            // no bars it returns the current RightSlot, so snapping to live leaves an empty view
            // where it is.
            get { return _barSlots.Length > 0 ? _barSlots[_barSlots.Length - 1] + 1 + RightPadding : _view.RightSlot; }
        }
        double RightPadding
        {
            // Compact mode uses a fixed 1.5 slots. Otherwise the larger of the default padding and
            // _levelPadSlots is used.
            get { return _compact ? 1.5 : Math.Max(RightPaddingSlots, _levelPadSlots); }
        }

        /// <summary>Fits the view from the given slot to the latest bar.</summary>
        public void ShowFrom(double firstSlot) { ShowFrame(firstSlot, null); }

        /// <summary>Scrolls so that the given slot is at the left edge, keeping the zoom.</summary>
        public void ScrollKeepingZoom(double firstSlot)
        {
            // The left edge never goes before the first bar. With an 800 px plot and an 8 px slot
            // width, 100 slots fit, so a firstSlot of 50 gives a right edge of 150.
            if (_view.PlotWidth < 20 || ActualWidth < 20 || _barSlots.Length == 0) return;
            _fitFirstSlot = null;
            _framePrices = null;
            double right = Math.Max(firstSlot, _barSlots[0]) + _view.PlotWidth / _view.SlotWidth;
            // If that right edge would reach past the latest bar, the view follows live instead.
            if (right >= LiveRightSlot) { ScrollToLive(); return; }
            _view.RightSlot = right;
            _followLive = false;
            // The right edge is remembered so ReturnFromAutoScroll can tell whether the view has
            // been moved since.
            _autoScrolledRight = right;
            _view.AutoPrice = true;
            RenderAll();
        }

        /// <summary>Returns to the latest bar if the view still rests where it was auto-scrolled to.</summary>
        public void ReturnFromAutoScroll()
        {
            // Any pan or zoom moves RightSlot by more than 0.01 and cancels the return. The mark
            // is cleared either way, so at most one return happens.
            bool rested = _autoScrolledRight != null
                && !_followLive && Math.Abs(_view.RightSlot - _autoScrolledRight.Value) < 0.01;
            _autoScrolledRight = null;
            if (rested) ScrollToLive();
        }

        /// <param name="prices">Prices the value axis must include while the frame is fitted.</param>
        public void ShowFrame(double firstSlot, IList<double> prices)
        {
            // The prices and first slot stay in effect while _fitFirstSlot is set.
            // FitPriceToVisible keeps the prices on the value axis, and UpdatePlotSize refits the
            // width on resize. Any pan, zoom or centring clears them.
            _framePrices = prices;
            _fitFirstSlot = firstSlot;
            FitSlots(firstSlot);
            ScrollToLive();
        }

        void FitSlots(double firstSlot)
        {
            if (_view.PlotWidth < 20 || ActualWidth < 20) return;
            double lastGap = _compact ? 1.5 : RightPaddingSlots;
            // LiveRightSlot minus RightPadding is one past the last bar's slot, so span counts the
            // slots from firstSlot through the last bar.
            double span = Math.Max(0.5, LiveRightSlot - RightPadding - firstSlot);
            // Example in compact mode: an 800 px plot with a span of 50 and a gap of 1.5 gives 800
            // / 51.5 ≈ 15.53 px per slot.
            double minWidth = _view.PlotWidth / Math.Max(2, span + lastGap);
            double rightSpare = Math.Min(RightMarginPx, 0.45 * _view.PlotWidth);
            // If the pixel margin is wider than the slot gap, the width is recomputed to leave
            // that margin. A 60 px spare beats 1.5 × 15.53 ≈ 23.3, so the width becomes 740 / 50 =
            // 14.8.
            if (rightSpare > lastGap * minWidth)
                minWidth = (_view.PlotWidth - rightSpare) / Math.Max(1, span);
            // The width is clamped between the viewport minimum and 90 px per slot.
            _view.SlotWidth = Math.Max(_view.MinSlotWidth, Math.Min(90, minWidth));
            _view.AutoPrice = true;
        }

        /// <summary>Scrolls to the latest bar and follows live data.</summary>
        public void ScrollToLive()
        {
            _followLive = true;
            _view.RightSlot = LiveRightSlot;
            RenderAll();
        }
        public void ScrollPixels(double dx)
        {
            _fitFirstSlot = null;
            _view.PanPixels(dx);
            // Following live resumes when the right edge ends within half a slot of the live
            // position.
            _followLive = _view.RightSlot >= LiveRightSlot - 0.5;
            RenderAll();
        }
        public void ZoomBy(double factor)
        {
            if (_view.PlotWidth < 20 || factor <= 0) return;
            _fitFirstSlot = null;
            // While following live the zoom is anchored at the right edge, so the latest bar stays
            // in place. Otherwise it is anchored at the plot centre.
            _view.ZoomAt(_followLive ? _view.PlotWidth : _view.PlotWidth / 2, factor);
            _followLive = _barSlots.Length > 0 && _view.RightSlot >= LiveRightSlot - 0.5;
            RenderAll();
        }
        /// <summary>Pans by a fraction of the plot width, not beyond the latest bar.</summary>
        public void PanBy(double plotFraction)
        {
            if (_view.PlotWidth < 20) return;
            _fitFirstSlot = null;
            _view.PanPixels(plotFraction * _view.PlotWidth);
            // Only a negative fraction is clamped at the live edge.
            if (plotFraction < 0 && _barSlots.Length > 0 && _view.RightSlot > LiveRightSlot)
                _view.RightSlot = LiveRightSlot;
            _followLive = _barSlots.Length > 0 && _view.RightSlot >= LiveRightSlot - 0.5;
            RenderAll();
        }
        public void CenterOnTime(double timeT)
        {
            if (_view.PlotWidth < 20 || _view.SlotWidth <= 0 || timeT <= 0) return;
            _fitFirstSlot = null;
            // Adding half the visible slot count puts the time mid-plot. For a time at slot 300,
            // with 100 visible slots, the right edge goes to 350, capped at the live edge.
            double target = _axis.SlotOf(timeT) + _view.PlotWidth / _view.SlotWidth / 2;
            _view.RightSlot = _barSlots.Length == 0 ? target : Math.Min(target, LiveRightSlot);
            _followLive = _barSlots.Length > 0 && _view.RightSlot >= LiveRightSlot - 0.5;
            RenderAll();
        }

        /// <summary>Restores the default zoom and follows the latest bar.</summary>
        public void ResetView()
        {
            _view.SlotWidth = StartSlotWidth;
            _view.AutoPrice = true;
            ScrollToLive();
        }

        public void SimulatePointer(Point? p)
        {
            _pointer = p;
            // A null pointer probes with a point far outside the plot. Only the overlay layer is
            // redrawn, not the whole chart.
            UpdateFlagTip(p.HasValue ? FlatOf(p.Value, false) : new Point(-1000, -1000));
            RenderOverlay();
        }
        /// <summary>
        /// The brush cache is cleared so brushes built under the previous theme are not reused.
        /// </summary>
        void BuildTheme() { _theme = ChartTheme.From(this).WithChartColors(_candleStyle); _brushes.Clear(); }

        public void RefreshTheme()
        {
            BuildTheme();
            // Font scale may change with the theme, so the measured axis width and last-label room
            // start over.
            ResetAxisWidth();
            if (ActualWidth >= 20 && ActualHeight >= 20) UpdatePlotSize();
            RenderAll();
        }

        protected override int VisualChildrenCount { get { return 4; } }
        protected override Visual GetVisualChild(int index)
        {
            switch (index) { case 0: return _chartLayer; case 1: return _axisLayer; case 2: return _drawingLayer; default: return _overlayLayer; }
        }
        /// <summary>
        /// The element takes all offered space. Unbounded space, as in a scroll viewer, falls back
        /// to 640 by 400.
        /// </summary>
        protected override Size MeasureOverride(Size available)
        {
            return new Size(double.IsInfinity(available.Width) ? 640 : available.Width,
                            double.IsInfinity(available.Height) ? 400 : available.Height);
        }
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            UpdatePlotSize();
            RenderAll();
        }

        void UpdatePlotSize()
        {
            // The plot width must be set before FitSlots, which reads it to choose the slot width.
            // It never drops below BubbleLeastSize.
            _view.PlotWidth = Math.Max(BubbleLeastSize, ActualWidth - PriceAxisPx);
            ComputeLayout();
            if (_fitFirstSlot != null && _barSlots.Length > 0) FitSlots(_fitFirstSlot.Value);
            if (_followLive && _barSlots.Length > 0) _view.RightSlot = LiveRightSlot;
        }

        Rect PlotRect { get { return new Rect(0, 0, _view.PlotWidth, _view.PlotHeight); } }
        double Dpi { get { return VisualTreeHelper.GetDpi(this).PixelsPerDip; } }
        // Layers render in order: chart, axes, drawings, overlay.
        public void RenderAll()
        {
            // The pacer, if built, is told about every full render, whether it came through the
            // pacer or was called directly.
            if (_ticks != null) _ticks.Drawn();
            if (_theme == null) BuildTheme();
            if (ActualWidth < 20 || ActualHeight < 20) return;
            // A plot width under 11 means layout has not run yet at this size.
            if (_view.PlotWidth < 11) UpdatePlotSize();
            UpdateRightPadding();
            FitPriceToVisible();
            FitIndicatorScales();
            // The axis width depends on the fitted price range, and the plot width depends on the
            // axis width. A changed width therefore triggers one more pass of sizing and fitting,
            // never a loop.
            if (UpdateAxisWidth()) { UpdatePlotSize(); FitPriceToVisible(); FitIndicatorScales(); AxisWidthChanged?.Invoke(); }  // axis width changed: lay out again
            UpdatePlane();
            RenderChart();
            RenderPriceAxis();
            RenderDrawings();
            RenderOverlay();
            ViewChanged?.Invoke();
        }
        /// <summary>Raised after every full render.</summary>
        public event Action ViewChanged;

        void RenderPriceAxis()
        {
            if (_theme == null || ActualWidth < 20 || ActualHeight < 20) return;
            using (var dc = _axisLayer.RenderOpen())
            {
                // The background strip right of the plot spans the full height, sub-panes
                // included. The price labels are clipped to the main plot's height, and the
                // sub-pane axes are drawn after the clip is popped.
                dc.DrawRectangle(PlotBackground, null,
                    new Rect(_view.PlotWidth + 1, 0, Math.Max(0, ActualWidth - _view.PlotWidth - 1), Math.Max(0, _totalHeight)));
                dc.PushClip(new RectangleGeometry(new Rect(_view.PlotWidth, 0, PriceAxisPx, _view.PlotHeight)));
                DrawPriceAxis(dc, Dpi);
                dc.Pop();
                DrawSubPaneAxes(dc, Dpi);
            }
        }

        void FitPriceToVisible()
        {
            // Nothing changes while the price range is set by hand or there are no bars.
            if (!_view.AutoPrice || _bars.Count == 0) return;
            int first, last;
            VisibleRange(out first, out last);
            if (last < first) return;
            double lo = double.MaxValue, hi = double.MinValue;
            // Close-following chart kinds fit to closes only. Other kinds fit to lows and highs.
            bool closeLine = ChartKinds.FollowsCloses(_candleStyle.Kind);
            for (int i = first; i <= last; i++)
            {
                lo = Math.Min(lo, closeLine ? _bars[i].Close : _bars[i].Low);
                hi = Math.Max(hi, closeLine ? _bars[i].Close : _bars[i].High);
            }
            double markerLo, markerHi;
            if (OverlayRange(out markerLo, out markerHi))   // overlays widen the range by at most 10%
            {
                // With lo 100, hi 110 and a reach of 10%, an overlay at 95 only pulls lo to 99.
                double reach = (hi - lo) * OverlayReach;
                lo = Math.Min(lo, Math.Max(markerLo, lo - reach));
                hi = Math.Max(hi, Math.Min(markerHi, hi + reach));
            }
            if (LinkedDrawable)
            {
                double pad = (hi - lo) * 0.25;
                double vlo = lo - pad, vhi = hi + pad;
                // An open trade passes 0 for the exit, which the level > 0 test drops.
                double[] levels = { _linked.EntryPrice, _linked.StopPrice, _linked.IsOpen ? 0 : _linked.ExitPrice.Value };
                foreach (double level in levels)
                {
                    // Levels are included only near the view. With lo 100 and hi 110 the pad is
                    // 2.5, so a level at 97 is left out and one at 101 is kept.
                    if (level > 0 && level >= vlo && level <= vhi)
                    {
                        lo = Math.Min(lo, level);
                        hi = Math.Max(hi, level);
                    }
                }
                if (_linked.HasProfitZone)
                {
                    double target = _linked.TargetPrice;
                    double farPad = pad * 2;
                    // The target is allowed twice the pad, measured from the range as already
                    // widened by the levels.
                    if (target > 0 && target >= lo - farPad && target <= hi + farPad)
                    {
                        lo = Math.Min(lo, target);
                        hi = Math.Max(hi, target);
                    }
                }
            }
            if (_fitFirstSlot != null) AiSignalFrame.Include(ref lo, ref hi, _framePrices);
            _view.FitPriceWithHeadroom(lo, hi, 0.08, ChangeBand);   // 8% headroom
        }

        void VisibleRange(out int first, out int last)
        {
            // One extra slot is taken on the left.
            long a = (long)Math.Floor(_view.FirstVisibleSlot) - 1, b = (long)Math.Ceiling(_view.LastVisibleSlot);
            first = LowerBound(_barSlots, a);
            // Example: slots [10, 11, 12, 15] with a visible span of 11.4 to 13.2 give a = 10 and
            // b = 14, so first is 0, and last is LowerBound(15) − 1 = 2. When no bar falls inside,
            // last ends below first.
            last = LowerBound(_barSlots, b + 1) - 1;
        }

        /// <summary>
        /// This returns the first index whose value is not below the given value, or the array
        /// length if every value is below it. For [10, 12, 15] and 13 it returns 2.
        /// </summary>
        static int LowerBound(long[] sorted, long value)
        {
            int lo = 0, hi = sorted.Length;
            while (lo < hi) { int mid = (lo + hi) / 2; if (sorted[mid] < value) lo = mid + 1; else hi = mid; }
            return lo;
        }

        /// <summary>
        /// For example, 10.3 and 10.9 both map to 10.5.
        /// </summary>
        static double Crisp(double v) { return Math.Floor(v) + 0.5; }   // pixel centre for crisp 1px lines
    }
}
