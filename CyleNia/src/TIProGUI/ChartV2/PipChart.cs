/*
 * Hosts a small floating chart (a PIP) over a bigger chart and keeps its view, size and place in
 * step with a shared PipState. The constructor builds a header with range pills and glyph buttons,
 * a body holding a compact ChartCanvas, and transparent grips for resizing. ShowState and
 * Reposition decide whether the PIP fits and is shown; Fit sizes it, and PipMath turns stored
 * fractions into a margin. Load fetches bars through IChartDataSource, using a shared cache and a
 * generation counter so that late replies are dropped. ApplyRange then frames the view, and trades
 * and Refresh keep the last bars current. Drags and resizes write fractions back into the state
 * and raise StateChanged.
 */
namespace CyleNia.TIProGUI.ChartV2
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Effects;
    using System.Windows.Shapes;
    using CyleNia.TIProGUI.ChartV2.Drawings;

    public sealed class PipChart : Border, IDisposable
    {
        /// <summary>
        /// Gap is added to the header height in the folded fit test, so at zero it takes no room.
        /// </summary>
        private const double Gap = 0;
        private const double SnapDistance = 14;
        private const double FoldedWidth = 270;
        private const double WidthFraction = 0.38;
        private const double HeightFraction = 0.44;
        private const double LargestWidth = 640;
        private const double LargestBody = 340;
        /// <summary>
        /// MaxCover is the largest share of the host, in either direction, the expanded PIP may
        /// take before it is hidden as too small to fit.
        /// </summary>
        private const double MaxCover = 0.72;
        /// <summary>
        /// Hysteresis widens the too-small test by 16 px once the PIP is hidden, so a host hovering
        /// near the limit does not make it flicker on and off.
        /// </summary>
        private const double Hysteresis = 16;
        private const double UserSmallestWidth = 200;
        private const double UserSmallestBody = 70;
        private const double PillsWidth = 490;
        private const double DefaultWidth = 420;
        private const double DefaultBody = 170;
        private const int RefreshSeconds = 45;

        /// <summary>
        /// These ranges give both the order of the pills in the header and the order of the range
        /// items in the menu.
        /// </summary>
        private static readonly PipRange[] PipRanges = new[]
        {
            PipRange.ThreeDays, PipRange.OneMonth, PipRange.SixMonths, PipRange.YearToDate,
            PipRange.OneYear, PipRange.ThreeYears, PipRange.FiveYears
        };

        private readonly IChartDataSource _source;
        private readonly FrameworkElement _styles;
        private readonly PipState _state;
        private readonly ChartCanvas _canvas;
        private readonly Border _header;
        private readonly Border _body;
        private RowDefinition _headerRow;
        /// <summary>
        /// The range pills, the intraday pill, the menu pill and the custom pill all live in this
        /// bar; it shares a cell with the title and only one of the two is visible.
        /// </summary>
        private readonly StackPanel _rangeBar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        private readonly System.Collections.Generic.Dictionary<PipRange, RadioButton> _rangeButtons = new System.Collections.Generic.Dictionary<PipRange, RadioButton>();
        private readonly TextBlock _title = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly TextBlock _foldGlyph = new TextBlock { Text = "▾", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        private readonly System.Collections.Generic.List<ChartBar> _bars = new System.Collections.Generic.List<ChartBar>();
        private readonly TimeZoneInfo _zone;
        /// <summary>
        /// The custom pill shares its group with the range pills, so checking it while a borrowed
        /// timeframe is shown unchecks them all.
        /// </summary>
        private readonly RadioButton _customPill = new RadioButton { GroupName = "ChartV2PipRange", Focusable = false, Margin = new Thickness(0, 0, 3, 0), Visibility = Visibility.Collapsed };
        private SessionCalendar _calendar;
        private SlotAxis _axis;
        private CustomView _custom;
        /// <summary>
        /// _loadedCustom holds the CustomView the bars were last loaded for; ApplyShowing compares
        /// it by reference, so any new ShowTimeframe call forces a reload.
        /// </summary>
        private CustomView _loadedCustom;
        private long _firstShownTimeT;
        /// <summary>
        /// Each Load, hide and Dispose bumps _generation; replies carry the value they started with
        /// and are ignored once it has moved on.
        /// </summary>
        private int _generation;
        /// <summary>
        /// _barsKey names the cache entry that matches _bars; it is null until a load succeeds, so
        /// a failed load is never written back to the cache.
        /// </summary>
        private string _barsKey;
        private bool _disposed;
        /// <summary>
        /// While _suppress is true, pill Checked events do not call ChooseRange, so code can set
        /// IsChecked without looping back into a load.
        /// </summary>
        private bool _suppress;
        private bool _loaded;
        private bool _refreshing;
        private bool _tooSmall;
        /// <summary>
        /// _host is the last host size with both sides at least 1 px; it stays (0,0) until the
        /// first Reposition, and Fit then uses default sizes.
        /// </summary>
        private Size _host;
        private bool _pre;
        private bool _post;
        /// <summary>
        /// _loadedSignature is LoadSignature taken when Load ran; when it no longer matches, the
        /// minute width or sessions have changed and the bars must be fetched again.
        /// </summary>
        private string _loadedSignature;
        /// <summary>
        /// _fitSlot is the whole slot at the first bar ApplyRange picked; Load resets it to null.
        /// </summary>
        private double? _fitSlot;
        private CandleStyle _style = new CandleStyle();
        private readonly Path _kindIcon = new Path
        {
            Width = 16, Height = 16, StrokeThickness = 1.4,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            StrokeLineJoin = PenLineJoin.Round
        };
        private string _symbol = "";
        /// <summary>
        /// _loadedMinutes is the minute width of the last Load, and Refresh asks for that width
        /// even if the state has since changed.
        /// </summary>
        private int _loadedMinutes = -1;
        private IDisposable _trades;
        private readonly RadioButton _rangeMenuPill = new RadioButton
        {
            Focusable = false, Margin = new Thickness(0, 0, 3, 0), Visibility = Visibility.Collapsed,
            ToolTip = "Choose how far back the PIP looks, or an intraday timeframe"
        };
        private readonly RadioButton _intradayPill = new RadioButton
        {
            Focusable = false, Margin = new Thickness(0, 0, 3, 0),
            ToolTip = "An intraday timeframe of the PIP's own, beside the big chart's"
        };
        private DateTime _lastRefresh = DateTime.MinValue;

        /// <summary>
        /// The order matters: the canvas must exist before the header and body wrap it, and
        /// ApplyKind and ShowState run last, once every part they touch has been built.
        /// </summary>
        public PipChart(IChartDataSource source, PipState state, CandleStyle style, FrameworkElement styles)
        {
            _source = source;
            _state = state;
            _styles = styles;
            // The PIP starts on a regular-hours calendar with its range's minute width; Load swaps
            // in another calendar and axis when it needs one.
            _calendar = SessionCalendar.UsEquities(false);
            _zone = _calendar.Zone;
            _axis = new SlotAxis(_calendar, PipMath.MinutesFor(state.Range));
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Top;
            BorderThickness = new Thickness(1);
            CornerRadius = new CornerRadius(8);
            SetResourceReference(BorderBrushProperty, "LineHoverBrush");
            Effect = new DropShadowEffect { BlurRadius = 12, ShadowDepth = 3, Opacity = 0.4 };
            _style = style ?? new CandleStyle();
            // The canvas gets a drawing store backed by NoDrawings, so the PIP loads no drawings
            // and saves none.
            _canvas = new ChartCanvas(_axis, new DrawingStore(new NoDrawings())) { Compact = true };
            _canvas.ViewChanged += OnViewChanged;
            // Wheel, left-button drags and keys over the canvas stamp _userTouched; OnViewChanged
            // uses that stamp to tell user moves from moves made in code.
            _canvas.PreviewMouseWheel += delegate { _userTouched = DateTime.Now; };
            _canvas.PreviewMouseMove += delegate(object s, System.Windows.Input.MouseEventArgs e)
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) _userTouched = DateTime.Now;
            };
            _canvas.PreviewKeyDown += delegate { _userTouched = DateTime.Now; };
            _canvas.ContextMenuRequested += delegate(ChartContextMenuArgs a)
            {
                var handler = MenuRequested;
                if (handler != null) handler(a, _canvas);
            };
            _canvas.MarkerMoved += delegate(PriceMarker m, double p)
            {
                var handler = MarkerMoved;
                if (handler != null) handler(m, p);
            };
            _canvas.PreviewMouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                // Only a double click swaps views; single clicks fall through to the canvas for
                // panning.
                if (e.ClickCount != 2) return;
                RequestSwap();
                e.Handled = true;
            };
            _body = new Border { Height = DefaultBody, Child = _canvas };
            _header = BuildHeader();
            var stack = new Grid();
            // Row 0 is the header at a height that follows the font scale; row 1 sizes to the
            // body, which SizeTo and the fold toggle control.
            _headerRow = new RowDefinition { Height = new GridLength(HeaderHeight) };
            stack.RowDefinitions.Add(_headerRow);
            stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            stack.Children.Add(_header);
            Grid.SetRow(_body, 1);
            stack.Children.Add(_body);
            // The grips are added after the header and body, into the same grid, so their z-index
            // puts them above both.
            AddGrips(stack);
            Child = stack;
            SnapsToDevicePixels = true;
            ApplyKind();
            // At this point _host is (0,0) and the symbol is empty, so ShowState only applies the
            // default size and visibility and starts no load.
            ShowState();
        }

        private const double GripWidth = 5;
        private const double GripCorner = 9;

        /// <summary>Where the PIP may sit when the fractions are resolved and it is dragged: the space
        /// over the big chart, under its toolbar rather than under the whole panel (§7.22).  Null means
        /// the whole host, which is what a PIP placed anywhere else has always been measured against.</summary>
        public Func<Size> PlaceArea { get; set; }

        /// <summary>How far the PIP may sit past the foot of the big chart's own pane when it is dragged
        /// (§7.23).  Zero — no second chart, a floating window, or a small screen — keeps it inside.</summary>
        public Func<double> Overhang { get; set; }

        private Size AreaOf(Size host)
        {
            // A missing PlaceArea, or one that reports a side under 1 px, falls back to the whole
            // host size.
            var area = PlaceArea == null ? host : PlaceArea();
            return area.Width < 1 || area.Height < 1 ? host : area;
        }

        private double OverhangOf()
        {
            // Overhang only counts when both delegates are set and the place area is real; a
            // negative overhang is clamped to zero.
            if (Overhang == null || PlaceArea == null) return 0;
            var area = PlaceArea();
            return area.Width < 1 || area.Height < 1 ? 0 : Math.Max(0, Overhang());
        }

        private double Scale
        {
            get
            {
                // AppFontScale is used only when it is a double strictly between 0.4 and 6; any
                // other value or a missing resource gives a scale of 1.
                var s = TryFindResource("AppFontScale");
                return s is double && (double)s > 0.4 && (double)s < 6 ? (double)s : 1;
            }
        }

        private double HeaderHeight
        {
            // For example, a scale of 1.25 gives 37.5, which Math.Round rounds to the even 38.
            get { return Math.Round(30 * Scale); }
        }

        public PipState State { get { return _state; } }
        public ChartCanvas Canvas { get { return _canvas; } }
        public System.Collections.Generic.IList<ChartBar> Bars { get { return _bars; } }

        public double LastPrice(double fallback)
        {
            // Returns the close of the newest bar, or the caller's fallback while no bars are
            // loaded.
            return _bars.Count > 0 ? _bars[_bars.Count - 1].Close : fallback;
        }

        public event Action StateChanged;
        public event Action<ChartContextMenuArgs, ChartCanvas> MenuRequested;

        public event Action<PriceMarker, double> MarkerMoved;

        public CandleStyle CandleStyle
        {
            set
            {
                _style = value ?? new CandleStyle();
                ApplyKind();
            }
        }

        /// <summary>
        /// The PIP draws with the shared candle style, except that its own kind from the state is
        /// set and 3D is turned off, on the result of Clone.
        /// </summary>
        private void ApplyKind()
        {
            var style = _style.Clone();
            style.Kind = _state.Kind;
            style.Chart3D = false;
            _canvas.CandleStyle = style;
            UpdateKindIcon();
        }

        private void UpdateKindIcon()
        {
            string data;
            bool fill = false;
            // Each kind has its own 16×16 glyph path; any kind not listed, candles included, gets
            // the candle glyph. Only Area is filled.
            switch (_state.Kind)
            {
                case ChartKind.Bars: data = "M4,2 V14 M1.5,5 H4 M4,11 H6.5 M12,3 V13 M9.5,6 H12 M12,10 H14.5"; break;
                case ChartKind.Line: data = "M1.5,12 L5.5,6 L9,10 L14.5,3"; break;
                case ChartKind.Area: data = "M1.5,12 L5.5,6 L9,10 L14.5,3 L14.5,14 L1.5,14 Z"; fill = true; break;
                default: data = "M4,2 V14 M2,5 H6 V11 H2 Z M12,4 V13 M10,6 H14 V10 H10 Z"; break;
            }
            _kindIcon.Data = Geometry.Parse(data);
            _kindIcon.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
            // Clearing Fill matters because the same Path object is reused; without it, the area
            // fill would stay after switching to another kind.
            if (fill) _kindIcon.SetResourceReference(Shape.FillProperty, "LineBrush");
            else _kindIcon.Fill = null;
        }

        public void SetKind(ChartKind kind)
        {
            // Choosing the kind already in use changes nothing and raises no StateChanged.
            if (_state.Kind == kind) return;
            _state.Kind = kind;
            ApplyKind();
            if (StateChanged != null) StateChanged();
        }

        private void ShowKindMenu(FrameworkElement anchor)
        {
            var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            var menuStyle = _styles.TryFindResource("Cv.Menu") as Style;
            var itemStyle = _styles.TryFindResource("Cv.MenuItem") as Style;
            if (menuStyle != null) menu.Style = menuStyle;
            foreach (var kind in ChartKinds.All)
            {
                var captured = kind;
                // The tick or the five spaces before each label keep the labels lined up, with a
                // tick on the current kind.
                var item = new MenuItem { Header = (kind == _state.Kind ? "✓  " : "     ") + ChartKinds.Label(kind), ToolTip = ChartKinds.Tip(kind) };
                if (itemStyle != null) item.Style = itemStyle;
                item.Click += delegate { SetKind(captured); };
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        public void RefreshTheme()
        {
            _canvas.RefreshTheme();
            // Themes can change the chrome colour, so the translucent header brush is rebuilt
            // here, and the header row is resized in case the font scale changed.
            _header.Background = TranslucentChrome();
            _headerRow.Height = new GridLength(HeaderHeight);
            UpdateTitle();
        }

        private Brush TranslucentChrome()
        {
            var chrome = _styles.TryFindResource("ChromeBrush") as SolidColorBrush;
            // With no ChromeBrush resource, the header falls back to a transparent background.
            if (chrome == null) return Brushes.Transparent;
            // Alpha 240 of 255 lets a little of the chart show through the header; the brush is
            // frozen because it never changes after this.
            var brush = new SolidColorBrush(Color.FromArgb(240, chrome.Color.R, chrome.Color.G, chrome.Color.B));
            brush.Freeze();
            return brush;
        }

        public void SetMarkers(System.Collections.Generic.IList<PriceMarker> markers)
        {
            _canvas.SetMarkers(markers);
        }

        /// <summary>
        /// A borrowed view uses its own session flags; otherwise extended hours apply only to an
        /// intraday view whose flags are on, and a range view always uses regular hours.
        /// </summary>
        private bool UsePre { get { return _custom != null ? _custom.Pre : IsIntraday && _pre; } }
        private bool UsePost { get { return _custom != null ? _custom.Post : IsIntraday && _post; } }
        /// <summary>
        /// For example, 5-minute bars with pre-market on and post-market off give "5|True|False";
        /// any change to one of the three parts forces a reload.
        /// </summary>
        private string LoadSignature { get { return CurrentMinutes + "|" + UsePre + "|" + UsePost; } }

        private sealed class CustomView
        {
            public int Minutes;
            public bool Pre;
            public bool Post;
            public long FromTimeT;
            public int Rows;
            public bool Extended { get { return Pre || Post; } }
        }

        /// <summary>Show whatever the big chart is showing, until the PIP's own pills are used again.
        /// Nothing about `Range` changes, so putting the two back the way they were is a single
        /// assignment.</summary>
        public void ShowTimeframe(int minutes, bool pre, bool post, long fromTimeT, int rows)
        {
            // Setting _custom leaves Range and Minutes in the state untouched; ShowState then
            // reaches ApplyShowing, which reloads because _loadedCustom no longer matches by
            // reference.
            _custom = new CustomView { Minutes = minutes, Pre = pre, Post = post, FromTimeT = fromTimeT, Rows = rows };
            ShowState();
        }

        public void ClearCustom()
        {
            // When no borrowed view is shown there is nothing to undo, so no redraw or reload
            // happens.
            if (_custom == null) return;
            _custom = null;
            ShowState();
        }

        public bool IsCustom { get { return _custom != null; } }

        /// <summary>The minute width being drawn, whichever path asked for it.</summary>
        public int CurrentMinutes
        {
            // Order of precedence: the borrowed view's width, then an intraday width set on the
            // state, then the default width for the range.
            get { return _custom != null ? _custom.Minutes : _state.Minutes ?? PipMath.MinutesFor(_state.Range); }
        }

        public bool IsIntraday { get { return _custom == null && _state.IsIntraday; } }

        public void SetSessions(bool pre, bool post)
        {
            // A call with the same flags does nothing. Otherwise the flags are stored and a reload
            // happens only if the PIP is showing, has a symbol and has loaded before, and the
            // signature really changed. For example, in a range view UsePre stays false, so
            // toggling pre-market there does not reload.
            if (pre == _pre && post == _post) return;
            _pre = pre;
            _post = post;
            if (Showing && _symbol.Length > 0 && _loadedSignature != null && _loadedSignature != LoadSignature) Load();
        }

        public long FirstShownTimeT { get { return _firstShownTimeT; } }

        /// <summary>The border tells you which side is being worked on once the two views can differ.</summary>
        public void SetSwapped(bool swapped)
        {
            // The border brush is a resource reference, so it follows theme changes while swapped.
            SetResourceReference(BorderBrushProperty, swapped ? "AccentBrush" : "LineHoverBrush");
        }

        private void RequestSwap()
        {
            var handler = SwapRequested;
            if (handler != null) handler();
        }

        public void DoubleClicked()
        {
            RequestSwap();
        }

        public void SetSymbol(string symbol)
        {
            // Symbols are trimmed and upper-cased, and null becomes empty, so " aapl" and "AAPL"
            // count as the same symbol.
            symbol = (symbol ?? "").Trim().ToUpperInvariant();
            // The same symbol returns early only when it is already loaded or the PIP is hidden,
            // so a visible PIP whose earlier load never landed tries again.
            if (symbol == _symbol && (_loaded || !Showing)) return;
            _symbol = symbol;
            Load();
        }

        /// <summary>
        /// A PIP is shown only when the state wants it visible and the last Fit found room for it.
        /// </summary>
        public bool Showing { get { return _state.Visible && !_tooSmall; } }
        public bool TooSmall { get { return _tooSmall; } }
        public event Action FitChanged;

        // --- show and hide ------------------------------------------------

        public void ShowState()
        {
            // Suppressing first keeps the IsChecked changes below, in SyncPills and the custom
            // pill, from firing ChooseRange while the state is being shown.
            _suppress = true;
            _body.Visibility = _state.Expanded ? Visibility.Visible : Visibility.Collapsed;
            _rangeBar.Visibility = _state.Expanded ? Visibility.Visible : Visibility.Collapsed;
            _title.Visibility = _state.Expanded ? Visibility.Collapsed : Visibility.Visible;
            // The fold glyph points down when expanded and up when folded to the title bar.
            _foldGlyph.Text = _state.Expanded ? "▾" : "▴";
            SyncPills();
            _customPill.Visibility = _custom == null ? Visibility.Collapsed : Visibility.Visible;
            if (_custom != null)
            {
                _customPill.Content = ChartV2View.TimeframeText(_custom.Minutes);
                _customPill.ToolTip = "What the big chart showed before the swap (press the swap button on the big chart, or double-click the PIP, to put them back)";
                _customPill.IsChecked = true;
            }
            _suppress = false;
            // Fit runs before ApplyShowing because Fit decides _tooSmall, and Showing depends on
            // it.
            Fit(_host);
            ApplyShowing();
        }

        /// <summary>Put the range and the intraday timeframe that are actually drawn back on the pills.</summary>
        private void SyncPills()
        {
            // The previous suppress flag is saved and put back, because SyncPills runs both inside
            // ShowState, already suppressed, and on its own when a menu closes.
            var wasSuppressed = _suppress;
            _suppress = true;
            foreach (var pair in _rangeButtons)
                pair.Value.IsChecked = _custom == null && !_state.IsIntraday && pair.Key == _state.Range;
            // _state.Minutes.Value is read only when the state reports intraday, so the label is
            // the intraday width or the range name, followed by the dropdown arrow.
            _rangeMenuPill.Content = (_state.IsIntraday ? PipMath.IntradayLabel(_state.Minutes.Value) : PipMath.LabelOf(_state.Range)) + "  ▾";
            _rangeMenuPill.IsChecked = _custom == null;
            _intradayPill.Content = (_state.IsIntraday ? PipMath.IntradayLabel(_state.Minutes.Value) : "Intraday") + "  ▾";
            _intradayPill.IsChecked = IsIntraday;
            _suppress = wasSuppressed;
        }

        private void ApplyShowing()
        {
            // The PIP collapses whenever it is not showing, whether it was closed or is too small
            // to fit.
            Visibility = Showing ? Visibility.Visible : Visibility.Collapsed;
            if (!Showing)
            {
                // Hiding bumps the generation so that replies still in flight are dropped, stops
                // live trades and marks the PIP unloaded, so showing it again fetches fresh bars.
                _generation++;
                StopTrades();
                _loaded = false;
                _refreshing = false;
                return;
            }
            // When shown, a reload happens only with a symbol and when nothing is loaded, the
            // borrowed view has changed, or the timeframe signature has changed.
            if (_symbol.Length > 0 && (!_loaded || !ReferenceEquals(_loadedCustom, _custom) || _loadedSignature != LoadSignature))
                Load();
        }

        /// <summary>Called by the host on each layout pass.  The fractions survive a resize of the chart.</summary>
        public void Reposition(Size host)
        {
            // A host with a side under 1 px is ignored, so layout passes before measuring cannot
            // hide or move the PIP.
            if (host.Width < 1 || host.Height < 1)
                return;
            var before = Showing;
            _host = host;
            Fit(host);
            // FitChanged and ApplyShowing run only when Fit flips Showing, not on every layout
            // pass.
            if (before != Showing)
            {
                ApplyShowing();
                if (FitChanged != null) FitChanged();
            }
        }

        private void Fit(Size host)
        {
            var expanded = _state.Expanded;
            double width, height;
            // With no host measured yet, the default sizes are used: 420 wide with a 170 body when
            // expanded, or 270 wide when folded, with the header on top.
            if (host.Width < 1 || host.Height < 1)
            {
                width = expanded ? DefaultWidth : FoldedWidth;
                height = HeaderHeight + (expanded ? DefaultBody : 0);
                _tooSmall = false;
            }
            else
            {
                // Once hidden as too small, the limits below are 16 px stricter, so the host has
                // to grow past them before the PIP comes back.
                var cover = _tooSmall ? Hysteresis : 0;
                if (expanded && _state.HasOwnSize)
                {
                    var area = AreaOf(host);
                    // The stored shares scale with the whole host. For example, a 1000×600 host
                    // with shares of 0.5 gives 500 wide and a 270 body under a 30 px header, so
                    // 300 tall.
                    var wanted = host.Width * _state.WidthShare.Value;
                    var wantedBody = host.Height * _state.HeightShare.Value - HeaderHeight;
                    width = Math.Max(wanted, UserSmallestWidth);
                    height = HeaderHeight + Math.Max(wantedBody, UserSmallestBody);
                    // The too-small test uses the wanted size against the host before clamping, so
                    // a user size that would cover more than 72% hides the PIP rather than
                    // shrinking it.
                    _tooSmall = width > host.Width * MaxCover - cover || height > host.Height * MaxCover - cover;
                    width = Math.Min(area.Width, width);
                    // After the test the size is clipped to the place area; the height may also
                    // extend by the overhang past the foot of the area.
                    height = Math.Min(area.Height + OverhangOf(), height);
                }
                else if (expanded)
                {
                    // For example, a 1000×600 host gives a width of 380 (within 200 to 640) and a
                    // body of 0.44×600−30 = 234 (within 70 to 340), so the PIP is 380×264.
                    width = Math.Max(UserSmallestWidth, Math.Min(LargestWidth, host.Width * WidthFraction));
                    var wantedBody = Math.Max(UserSmallestBody, Math.Min(LargestBody, host.Height * HeightFraction - HeaderHeight));
                    height = HeaderHeight + wantedBody;
                    _tooSmall = width > host.Width * MaxCover - cover || height > host.Height * MaxCover - cover;
                }
                else
                {
                    // Folded, the PIP takes up to 270 px or 60% of the host width. It is too small
                    // below 160 px or when the host is shorter than the header; it is still sized
                    // to at least 160 in case it shows again.
                    width = Math.Min(FoldedWidth, host.Width * 0.6);
                    height = HeaderHeight;
                    _tooSmall = width < 160 + cover || host.Height < HeaderHeight + Gap + cover;
                    width = Math.Max(width, 160);
                }
            }
            SizeTo(width, height);
            // Placement needs a real host, so before the first measurement the margin keeps
            // whatever it had.
            if (host.Width >= 1 && host.Height >= 1)
            {
                double left, top;
                var area = AreaOf(host);
                // The PIP is aligned top-left, so the margin PlaceOver derives from the stored
                // fractions is its position in the area.
                PipMath.PlaceOver(_state.X, _state.Y, _state.Over, area.Width, area.Height, Width, Height, 0, OverhangOf(), out left, out top);
                Margin = new Thickness(left, top, 0, 0);
            }
        }

        private void SizeTo(double width, double height)
        {
            Width = width;
            Height = height;
            // The body always gets at least 40 px, even when the height passed in leaves less
            // under the header.
            _body.Height = Math.Max(40, height - HeaderHeight);
            // Below 490 px times the font scale, an expanded PIP swaps the row of range pills and
            // the intraday pill for the single menu pill, so the header still fits.
            var compact = _state.Expanded && width < PillsWidth * Scale;
            foreach (var pair in _rangeButtons)
                pair.Value.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _intradayPill.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            _rangeMenuPill.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            // Resize grips only work on an expanded PIP, since a folded one has no body to size.
            foreach (var grip in _grips)
                grip.Visibility = _state.Expanded ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowRangeMenu()
        {
            BuildRangeMenu().IsOpen = true;
        }

        public ContextMenu BuildRangeMenu()
        {
            // The menu holds the intraday choices, a separator, a RANGE heading and then one item
            // per range, with a tick on the one drawn now.
            var menu = NewMenu(_rangeMenuPill);
            AddIntradayItems(menu);
            var sep = new Separator();
            var sepStyle = _styles.TryFindResource("Cv.MenuSeparator") as Style;
            if (sepStyle != null) sep.Style = sepStyle;
            menu.Items.Add(sep);
            menu.Items.Add(Heading("RANGE"));
            var itemStyle = _styles.TryFindResource("Cv.MenuItem") as Style;
            foreach (var range in PipRanges)
            {
                var captured = range;
                var item = new MenuItem { Header = (_custom == null && !_state.IsIntraday && range == _state.Range ? "✓  " : "     ") + PipMath.LabelOf(range) + "    " + PipMath.TipOf(range) };
                if (itemStyle != null) item.Style = itemStyle;
                item.Click += delegate { ChooseRange(captured); };
                menu.Items.Add(item);
            }
            return menu;
        }

        public ContextMenu BuildIntradayMenu()
        {
            var menu = NewMenu(_intradayPill);
            AddIntradayItems(menu);
            return menu;
        }

        private ContextMenu NewMenu(UIElement anchor)
        {
            var menu = new ContextMenu { PlacementTarget = anchor, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            var style = _styles.TryFindResource("Cv.Menu") as Style;
            if (style != null) menu.Style = style;
            // Clicking a radio pill checks it before the menu opens; SyncPills on close sets the
            // pills back to what is drawn if nothing was picked.
            menu.Closed += delegate { SyncPills(); };
            return menu;
        }

        private void AddIntradayItems(ContextMenu menu)
        {
            menu.Items.Add(Heading("INTRADAY"));
            var itemStyle = _styles.TryFindResource("Cv.MenuItem") as Style;
            foreach (var choice in PipMath.IntradayChoices)
            {
                var captured = choice;
                // The tick shows only when the PIP is in its own intraday mode at this width,
                // never while a borrowed view is shown.
                var item = new MenuItem { Header = (IsIntraday && _state.Minutes == choice ? "✓  " : "     ") + PipMath.IntradayLabel(choice) + "    " + PipMath.IntradayTip(choice) };
                if (itemStyle != null) item.Style = itemStyle;
                item.Click += delegate { ChooseMinutes(captured); };
                menu.Items.Add(item);
            }
        }

        private MenuItem Heading(string text)
        {
            var label = new TextBlock { Text = text };
            var style = _styles.TryFindResource("Mc.SectionLabel") as Style;
            if (style != null) label.Style = style;
            // Headings cannot be hit or focused, so they act as labels and cannot be picked.
            var item = new MenuItem { Header = label, IsHitTestVisible = false, Focusable = false };
            var itemStyle = _styles.TryFindResource("Cv.MenuItem") as Style;
            if (itemStyle != null) item.Style = itemStyle;
            return item;
        }

        public RadioButton IntradayPill { get { return _intradayPill; } }
        public RadioButton RangeMenuPill { get { return _rangeMenuPill; } }

        public System.Collections.Generic.IList<RadioButton> RangePills
        {
            // A new list is built on each read, so callers cannot change the pill table through
            // it.
            get { return new System.Collections.Generic.List<RadioButton>(_rangeButtons.Values); }
        }

        public Brush TitleBarBackground { get { return _header.Background; } }

        private Border BuildHeader()
        {
            var row = new DockPanel { LastChildFill = true, Margin = new Thickness(6, 0, 4, 0) };
            var x = new Path { Data = Geometry.Parse("M4.5,4.5 L11.5,11.5 M11.5,4.5 L4.5,11.5"), Width = 16, Height = 16,
                StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            x.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
            // Closing only hides the PIP through the state and raises StateChanged.
            var close = Glyph(x, "Close the PIP chart (the PIP checkbox brings it back)", delegate
            {
                _state.Visible = false;
                ShowState();
                if (StateChanged != null) StateChanged();
            });
            var fold = Glyph(_foldGlyph, "Fold the PIP chart to its title bar, or open it again", Fold);
            // kind starts as null so the click handler can capture the variable and pass the
            // finished border as the menu anchor.
            Border kind = null;
            kind = Glyph(_kindIcon, "How the PIP draws the price: candles, bars, line or area", delegate { ShowKindMenu(kind); });
            // Right-docked children stack from the right edge in the order they are added: close
            // at the far right, then fold, then the kind button; the centre grid fills what is
            // left.
            DockPanel.SetDock(close, Dock.Right);
            DockPanel.SetDock(fold, Dock.Right);
            DockPanel.SetDock(kind, Dock.Right);
            row.Children.Add(close);
            row.Children.Add(fold);
            row.Children.Add(kind);
            var pillStyle = _styles.TryFindResource("Mc.PillSmall") as Style;
            foreach (var range in PipRanges)
            {
                var captured = range;
                var pill = new RadioButton { Content = PipMath.LabelOf(range), GroupName = "ChartV2PipRange", Focusable = false,
                    ToolTip = PipMath.TipOf(range), Margin = new Thickness(0, 0, 3, 0) };
                if (pillStyle != null) pill.Style = pillStyle;
                pill.SetResourceReference(Control.FontSizeProperty, "Cv.Font11");
                // Code that sets IsChecked runs with _suppress on, so only a user's click on a
                // pill reaches ChooseRange.
                pill.Checked += delegate { if (!_suppress) ChooseRange(captured); };
                _rangeButtons[range] = pill;
                _rangeBar.Children.Add(pill);
            }
            if (pillStyle != null) _rangeMenuPill.Style = pillStyle;
            _rangeMenuPill.SetResourceReference(Control.FontSizeProperty, "Cv.Font11");
            _rangeMenuPill.Click += delegate { ShowRangeMenu(); };
            _rangeBar.Children.Add(_rangeMenuPill);
            if (pillStyle != null) _intradayPill.Style = pillStyle;
            _intradayPill.SetResourceReference(Control.FontSizeProperty, "Cv.Font11");
            _intradayPill.Click += delegate { BuildIntradayMenu().IsOpen = true; };
            // The intraday pill is put just before the menu pill, so the order is ranges,
            // intraday, menu, then the custom pill added next.
            _rangeBar.Children.Insert(_rangeBar.Children.IndexOf(_rangeMenuPill), _intradayPill);
            if (pillStyle != null) _customPill.Style = pillStyle;
            _customPill.SetResourceReference(Control.FontSizeProperty, "Cv.Font11");
            _rangeBar.Children.Add(_customPill);
            var center = new Grid();
            center.Children.Add(_rangeBar);
            center.Children.Add(_title);
            row.Children.Add(center);
            var header = new Border
            {
                Child = row,
                Cursor = System.Windows.Input.Cursors.SizeAll,
                CornerRadius = new CornerRadius(7, 7, 0, 0),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = TranslucentChrome()
            };
            header.SetResourceReference(BorderBrushProperty, "LineBrush");
            _title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            _title.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font12");
            _foldGlyph.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font13");
            header.MouseLeftButtonDown += OnHeaderDown;
            header.MouseMove += OnHeaderMove;
            header.MouseLeftButtonUp += OnHeaderUp;
            return header;
        }

        private Border Glyph(UIElement content, string tip, Action click)
        {
            var text = content as TextBlock;
            if (text != null)
                text.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var border = new Border
            {
                Width = 24, Height = 22, CornerRadius = new CornerRadius(4), Background = Brushes.Transparent,
                Child = content, ToolTip = tip, Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new Thickness(2, 0, 0, 0)
            };
            border.MouseEnter += delegate { border.SetResourceReference(BackgroundProperty, "LineBrush"); };
            border.MouseLeave += delegate { border.Background = Brushes.Transparent; };
            // The glyph handles both button events, so a click on a header button never starts a
            // header drag; the action runs on release.
            border.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; };
            border.MouseLeftButtonUp += delegate(object s, System.Windows.Input.MouseButtonEventArgs e) { e.Handled = true; click(); };
            return border;
        }

        private void Fold()
        {
            // After folding, ShowState applies the new layout and Reposition refits against the
            // parent's current size, because Fit's result depends on Expanded.
            _state.Expanded = !_state.Expanded;
            ShowState();
            var parent = Parent as FrameworkElement;
            if (parent != null) Reposition(new Size(parent.ActualWidth, parent.ActualHeight));
            if (StateChanged != null) StateChanged();
        }

        // --- dragging -----------------------------------------------------

        private FrameworkElement _dragHost;
        private Point _dragStart;
        private double _dragLeft;
        private double _dragTop;
        private bool _dragging;

        private void OnHeaderDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double click on the header swaps views instead of starting a drag.
            if (e.ClickCount == 2)
            {
                RequestSwap();
                e.Handled = true;
                return;
            }
            _dragHost = Parent as FrameworkElement;
            if (_dragHost == null) return;
            // The start point is taken relative to the parent, and the margin at that moment is
            // the base that each move's offset is added to.
            _dragStart = e.GetPosition(_dragHost);
            _dragLeft = Margin.Left;
            _dragTop = Margin.Top;
            _dragging = true;
            // Capturing on the header keeps move and up events arriving even when the pointer
            // leaves it mid-drag.
            _header.CaptureMouse();
            e.Handled = true;
        }

        private void OnHeaderMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_dragging || _dragHost == null) return;
            var p = e.GetPosition(_dragHost);
            ApplyMove(p.X - _dragStart.X, p.Y - _dragStart.Y);
        }

        private void ApplyMove(double dx, double dy)
        {
            var area = AreaOf(new Size(_dragHost.ActualWidth, _dragHost.ActualHeight));
            double left, top;
            // DragOver works from the starting margin plus the total offset, within the place
            // area, snapping within 14 px and allowing the overhang.
            PipMath.DragOver(_dragLeft + dx, _dragTop + dy, area.Width, area.Height, Width, Height, SnapDistance, OverhangOf(), out left, out top);
            Margin = new Thickness(left, top, 0, 0);
        }

        private void OnHeaderUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            // Capture is released before the null check, so a drag that lost its host still lets
            // go of the mouse.
            _header.ReleaseMouseCapture();
            if (_dragHost == null) return;
            EndMove();
        }

        private void EndMove()
        {
            double x, y, over;
            var area = AreaOf(new Size(_dragHost.ActualWidth, _dragHost.ActualHeight));
            // The final margin is turned back into fractions and an over value, so the place
            // survives resizes of the host.
            PipMath.FractionsForOver(Margin.Left, Margin.Top, area.Width, area.Height, Width, Height, 0, OverhangOf(), out x, out y, out over);
            _state.X = x;
            _state.Y = y;
            _state.Over = over;
            if (StateChanged != null) StateChanged();
        }

        /// <summary>Move the PIP by the same route as a mouse drag (§7.14b).</summary>
        public void MoveBy(double dx, double dy)
        {
            // Keyboard moves need a measured parent and then follow the same steps as a finished
            // mouse drag, saving the state at once.
            var host = Parent as FrameworkElement;
            if (host == null || host.ActualWidth < 1 || host.ActualHeight < 1) return;
            _dragHost = host;
            _dragLeft = Margin.Left;
            _dragTop = Margin.Top;
            ApplyMove(dx, dy);
            EndMove();
        }

        // --- resizing -----------------------------------------------------

        private PipEdges _resizeEdges;
        private Rect _resizeStart;
        private Point _resizeFrom;
        private bool _resizing;

        private void AddGrips(Grid grid)
        {
            // Edges first, corners above them (§7.19d's rule).
            Grip(grid, PipEdges.Left, HorizontalAlignment.Left, VerticalAlignment.Stretch, GripWidth, double.NaN, System.Windows.Input.Cursors.SizeWE, 20);
            Grip(grid, PipEdges.Right, HorizontalAlignment.Right, VerticalAlignment.Stretch, GripWidth, double.NaN, System.Windows.Input.Cursors.SizeWE, 20);
            Grip(grid, PipEdges.Top, HorizontalAlignment.Stretch, VerticalAlignment.Top, double.NaN, GripWidth, System.Windows.Input.Cursors.SizeNS, 20);
            Grip(grid, PipEdges.Bottom, HorizontalAlignment.Stretch, VerticalAlignment.Bottom, double.NaN, GripWidth, System.Windows.Input.Cursors.SizeNS, 20);
            // Corners sit at z-index 21, above the edges at 20, so where a corner and an edge
            // overlap the corner gets the press.
            Grip(grid, PipEdges.Left | PipEdges.Top, HorizontalAlignment.Left, VerticalAlignment.Top, GripCorner, GripCorner, System.Windows.Input.Cursors.SizeNWSE, 21);
            Grip(grid, PipEdges.Top | PipEdges.Right, HorizontalAlignment.Right, VerticalAlignment.Top, GripCorner, GripCorner, System.Windows.Input.Cursors.SizeNESW, 21);
            Grip(grid, PipEdges.Left | PipEdges.Bottom, HorizontalAlignment.Left, VerticalAlignment.Bottom, GripCorner, GripCorner, System.Windows.Input.Cursors.SizeNESW, 21);
            Grip(grid, PipEdges.Right | PipEdges.Bottom, HorizontalAlignment.Right, VerticalAlignment.Bottom, GripCorner, GripCorner, System.Windows.Input.Cursors.SizeNWSE, 21);
        }

        private void Grip(Grid grid, PipEdges edges, HorizontalAlignment horizontal, VerticalAlignment vertical, double width, double height, System.Windows.Input.Cursor cursor, int z)
        {
            var grip = new Border
            {
                Background = Brushes.Transparent,
                HorizontalAlignment = horizontal, VerticalAlignment = vertical, Cursor = cursor, Tag = edges
            };
            if (!double.IsNaN(width)) grip.Width = width;
            if (!double.IsNaN(height)) grip.Height = height;
            // Each grip spans both rows, so side grips run the full height over the header and the
            // body.
            Grid.SetRowSpan(grip, 2);
            Panel.SetZIndex(grip, z);
            grip.MouseLeftButtonDown += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                var host = Parent as FrameworkElement;
                if (host == null) return;
                _resizeEdges = edges;
                _resizeFrom = e.GetPosition(host);
                // The resize keeps the starting rectangle and pointer point; every move applies
                // the total offset to that start rather than stepping from the last move.
                _resizeStart = new Rect(Margin.Left, Margin.Top, Width, Height);
                _resizing = true;
                grip.CaptureMouse();
                e.Handled = true;
            };
            grip.MouseMove += delegate(object s, System.Windows.Input.MouseEventArgs e)
            {
                var host = Parent as FrameworkElement;
                if (!_resizing || host == null) return;
                var p = e.GetPosition(host);
                ApplyResize(p.X - _resizeFrom.X, p.Y - _resizeFrom.Y);
            };
            grip.MouseLeftButtonUp += delegate(object s, System.Windows.Input.MouseButtonEventArgs e)
            {
                if (!_resizing) return;
                grip.ReleaseMouseCapture();
                EndResize();
                e.Handled = true;
            };
            _grips.Add(grip);
            grid.Children.Add(grip);
        }

        private void ApplyResize(double dx, double dy)
        {
            var host = Parent as FrameworkElement;
            if (host == null) return;
            var area = AreaOf(new Size(host.ActualWidth, host.ActualHeight));
            double left, top, width, height;
            // The smallest size is 200 wide and the header plus a 70 px body tall; the height
            // limit includes the overhang, and edges snap within 14 px.
            PipMath.Resize(_resizeEdges, _resizeStart.Left, _resizeStart.Top, _resizeStart.Width, _resizeStart.Height, dx, dy,
                area.Width, area.Height + OverhangOf(), UserSmallestWidth, HeaderHeight + UserSmallestBody, SnapDistance,
                out left, out top, out width, out height);
            Margin = new Thickness(left, top, 0, 0);
            // SizeTo also updates the body height and the compact header during the drag, before
            // anything is saved.
            SizeTo(width, height);
        }

        private void EndResize()
        {
            _resizing = false;
            var host = Parent as FrameworkElement;
            if (host == null || host.ActualWidth < 1 || host.ActualHeight < 1) return;
            var area = AreaOf(new Size(host.ActualWidth, host.ActualHeight));
            double x, y, over;
            PipMath.FractionsForOver(Margin.Left, Margin.Top, area.Width, area.Height, Width, Height, 0, OverhangOf(), out x, out y, out over);
            _state.X = x;
            _state.Y = y;
            _state.Over = over;
            // The shares are stored against the whole host, not the place area, which matches how
            // Fit scales them back up.
            _state.WidthShare = Width / host.ActualWidth;
            _state.HeightShare = Height / host.ActualHeight;
            if (StateChanged != null) StateChanged();
        }

        /// <summary>Resize by whole pixels, exactly as a grip drag does; for the keyboard (§7.14b).</summary>
        public void ResizeBy(PipEdges edges, double dx, double dy)
        {
            // ResizeBy takes the current margin and size as the start, so each keyboard step
            // builds on the last one, then saves as a finished grip drag does.
            _resizeEdges = edges;
            _resizeStart = new Rect(Margin.Left, Margin.Top, Width, Height);
            ApplyResize(dx, dy);
            EndResize();
        }

        public void ResetSize()
        {
            // Clearing both shares sends Fit back to the default fraction path on the refit below.
            _state.WidthShare = _state.HeightShare = null;
            var host = Parent as FrameworkElement;
            if (host != null) Reposition(new Size(host.ActualWidth, host.ActualHeight));
            if (StateChanged != null) StateChanged();
        }

        public System.Collections.Generic.IList<Border> Grips { get { return _grips; } }
        private readonly System.Collections.Generic.List<Border> _grips = new System.Collections.Generic.List<Border>();

        // --- loading ------------------------------------------------------

        private DateTime _userTouched = DateTime.MinValue;

        private void ChooseRange(PipRange range)
        {
            // Picking a range while a borrowed view is shown always leaves it, even for the same
            // range, and EndCustom's ShowState handles the reload.
            if (_custom != null)
            {
                _custom = null;
                _state.Range = range;
                _state.Minutes = null;
                EndCustom();
                return;
            }
            // Picking the range already drawn and loaded does nothing; picking it again while
            // intraday switches back from intraday.
            if (_state.Range == range && !_state.IsIntraday && _loaded) return;
            _state.Range = range;
            _state.Minutes = null;
            Show();
        }

        /// <summary>Switch the PIP to an intraday timeframe of its own (§7.23), beside the swap.</summary>
        public void ChooseMinutes(int minutes)
        {
            // Widths that PipMath does not count as intraday are ignored.
            if (!PipMath.IsIntraday(minutes)) return;
            if (_custom != null)
            {
                _custom = null;
                _state.Minutes = minutes;
                EndCustom();
                return;
            }
            // Picking the intraday width already loaded does nothing.
            if (_state.Minutes == minutes && _loaded) return;
            _state.Minutes = minutes;
            Show();
        }

        private void Show()
        {
            SyncPills();
            // A new minute width or session set needs a fetch; when only the range changes over
            // bars already loaded, ApplyRange reframes them without fetching.
            if (!_loaded || _loadedSignature != LoadSignature) Load(); else ApplyRange();
            if (StateChanged != null) StateChanged();
        }

        /// <summary>Leaving the borrowed timeframe goes back to the PIP's own chart, whose view was the
        /// range's to begin with — `ApplyRange` puts that view back when it next runs.</summary>
        private void EndCustom()
        {
            // CustomCleared tells the host the borrowed view is gone before ShowState reloads the
            // PIP's own timeframe.
            var cleared = CustomCleared;
            if (cleared != null) cleared();
            ShowState();
            if (StateChanged != null) StateChanged();
        }

        public event Action SwapRequested;
        public event Action CustomCleared;

        private void Load()
        {
            // Loading while disposed, hidden or with no symbol only marks the PIP unloaded, so a
            // later show or symbol tries again.
            if (_disposed || !Showing || _symbol.Length == 0)
            {
                _loaded = false;
                return;
            }
            // The view, width and session flags are read once here, so the reply works with the
            // values the request was made for.
            var custom = _custom;
            var minutes = CurrentMinutes;
            var intraday = IsIntraday;
            var extended = UsePre || UsePost;
            var pre = UsePre ? MarketHoursSettingsModel.PRE_MARKET_MINUTES : 0;
            var post = UsePost ? MarketHoursSettingsModel.POST_MARKET_MINUTES : 0;
            // The new generation is stamped before trades stop and the reply is sent, so anything
            // from an earlier load is dropped from here on.
            var generation = ++_generation;
            StopTrades();
            _loaded = false;
            _loadedMinutes = minutes;
            _loadedSignature = LoadSignature;
            _loadedCustom = custom;
            // Borrowed and intraday views use a calendar with the chosen pre- and post-market
            // minutes; range views always use regular hours.
            _calendar = custom != null || intraday
                ? SessionCalendar.UsEquities(extended, MarketHoursSettingsModel.MINUTES_UNTIL_MARKET_OPEN, MarketHoursSettingsModel.MARKET_OPEN_MINUTES_FULL_DAY, pre, post)
                : SessionCalendar.UsEquities(false);
            _axis = new SlotAxis(_calendar, minutes);
            // Bars on screen are saved under their own key before being cleared, so coming back to
            // them later can be served from the cache.
            if (_barsKey != null && _bars.Count > 0)
            {
                // Keep what is on screen now, as the big chart does, so coming back is immediate.
                ChartV2Environment.BarCache.Put(_barsKey, _bars);
            }
            _barsKey = null;
            _bars.Clear();
            _fitSlot = null;
            _firstShownTimeT = 0;
            var pillText = custom != null || intraday ? ChartV2View.TimeframeText(minutes) : PipMath.LabelOf(_state.Range);
            _canvas.SetAxis(_axis, pillText);
            _canvas.SetSymbol(_symbol, pillText);
            // The canvas is given the cleared list at once, so the old bars disappear before the
            // reply arrives.
            _canvas.SetBars(_bars);
            _title.Text = _symbol + "  …";
            // Rows come from the borrowed view, are 400 for intraday, or depend on the range.
            var rows = custom != null ? custom.Rows : intraday ? 400 : PipMath.RowsFor(_state.Range);
            var barsKey = ChartBarCache.KeyOf(_symbol, minutes, extended, pre, post, rows);
            var cached = ChartV2Environment.BarCache.Get(barsKey, ChartBarCache.MaxAgeFor(minutes));
            var fromCache = cached != null && cached.Count > 0;
            // A cache hit is drawn and framed at once; the request below still runs to bring it up
            // to date.
            if (fromCache)
            {
                _bars.AddRange(cached);
                _canvas.SetBars(_bars);
                ApplyRange();
            }
            _source.RequestBars(new BarsRequest { Symbol = _symbol, Minutes = minutes, Extended = extended, RowCount = rows, Tag = "pip", PreMinutes = pre, PostMinutes = post },
                delegate(BarsResult result)
                {
                    // A reply from a superseded load, or after Dispose, is ignored.
                    if (generation != _generation || _disposed) return;
                    if (result.Failed || result.Bars.Count == 0)
                    {
                        // On failure or an empty reply, bars from the cache stay on screen; only
                        // with nothing shown does the title say there is no data.
                        if (!fromCache) _title.Text = _symbol + "  no data";
                        return;
                    }
                    // Fresh bars are merged into cached ones when the two overlap; otherwise they
                    // replace them, so a gap never joins two series.
                    if (fromCache && ChartBarCache.Overlaps(_bars, result.Bars))
                        LiveBars.Merge(_bars, _axis, result.Bars);
                    else
                    {
                        _bars.Clear();
                        _bars.AddRange(result.Bars);
                    }
                    // _loaded becomes true only here, after a good reply, and only then does the
                    // bar list go into the cache and trades start.
                    _loaded = true;
                    _barsKey = barsKey;
                    ChartV2Environment.BarCache.Put(barsKey, _bars);
                    _canvas.SetBars(_bars);
                    ApplyRange();
                    _trades = _source.SubscribeTrades(_symbol, OnTrade);
                });
        }

        private void ApplyRange()
        {
            // With no bars there is nothing to frame, and the view stays as it is.
            if (_bars.Count == 0) return;
            var first = _custom != null
                ? 0
                : IsIntraday ? PipMath.FirstShownIntradayIndex(_bars, _state.Minutes.Value, _zone) : PipMath.FirstShownIndex(_bars, _state.Range, _zone);
            if (_custom != null)
            {
                while (first < _bars.Count && _bars[first].TimeT < _custom.FromTimeT) first++;
                // The start is clamped so that at least two bars show. For example, with ten bars
                // and a FromTimeT past all of them, first becomes 10 and is clamped to 8.
                first = Math.Max(0, Math.Min(first, _bars.Count - 2));
            }
            _firstShownTimeT = _bars[first].TimeT;
            _fitSlot = Math.Floor(_axis.SlotOf(_bars[first].TimeT));
            // When the host gives a window of two or more slots, the PIP shows that many slots
            // back from the live right edge, ignoring the range's start.
            if (KeepSlots != null && KeepSlots.Value >= 2)
                _canvas.ShowFrom(_canvas.LiveRightSlot - KeepSlots.Value);
            else
                _canvas.ShowFrom(_fitSlot.Value);
            UpdateTitle();
        }

        /// <summary>Put the view back to the chosen range.  For the Reset button.</summary>
        public void ResetView()
        {
            // ResetView just runs ApplyRange again, which puts back the start slot for the range
            // or the borrowed view.
            ApplyRange();
        }

        /// <summary>How many slots the big chart's window holds, so the PIP shows the same bars as that
        /// chart rather than the same calendar range (§7.23).  Null keeps the old behaviour.</summary>
        public double? KeepSlots { get; set; }

        /// <summary>How wide the host actually showed the range once the right pad and bar spacing held
        /// their own share of the width.  Nothing has to read this — it is recorded so the decision of
        /// which end to keep can be tested without rendering twenty charts.</summary>
        public double VisibleSlots
        {
            // Measured in slots on the canvas's current view.
            get { return _canvas.View.LastVisibleSlot - _canvas.View.FirstVisibleSlot; }
        }

        /// <summary>The user moved or resized this PIP's own chart.  The host mirrors what the big chart
        /// shows unless it is the one being used, in which case its own navigation wins (§7.18).</summary>
        public event Action UserViewChanged;

        private void OnViewChanged()
        {
            UpdateTitle();
            // A view change counts as the user's only within one second of a wheel, drag or key
            // over the canvas; changes made in code raise no UserViewChanged.
            if ((DateTime.Now - _userTouched).TotalSeconds <= 1)
            {
                var handler = UserViewChanged;
                if (handler != null) handler();
            }
        }

        private void UpdateTitle()
        {
            // The change text needs a symbol and at least two bars; with fewer, the title keeps
            // whatever it shows.
            if (_symbol.Length == 0 || _bars.Count < 2) return;
            // The change is computed over the visible slots; the last argument is true for
            // borrowed and intraday views.
            var change = ChartChangeCalculator.Compute(_bars, _canvas.BarSlots,
                _canvas.View.FirstVisibleSlot, _canvas.View.LastVisibleSlot, _axis, _custom != null || IsIntraday);
            if (change == null)
            {
                _title.Text = _symbol;
                return;
            }
            _title.Text = _symbol + "   " + change.PercentText + "   " + change.SpanText;
            var theme = ChartTheme.From(_canvas);
            // The title takes the theme's up or down colour, depending on the sign of the change.
            _title.Foreground = change.Positive ? theme.Up : theme.Down;
        }

        private void OnTrade(ChartTrade trade)
        {
            if (_disposed || _bars.Count == 0) return;
            // A trade updates the bars list, and the canvas redraws only the last bar, only when
            // ApplyTrade reports a change.
            if (LiveBars.ApplyTrade(_bars, _axis, trade))
                _canvas.UpdateLastBar(_bars[_bars.Count - 1]);
        }

        public void Refresh()
        {
            // Refresh does nothing unless a load has landed, no refresh is pending and the PIP is
            // showing.
            if (_disposed || !_loaded || _refreshing || !Showing) return;
            // Calls less than 45 seconds after the last refresh are skipped; the stamp uses UTC so
            // clock changes for daylight saving do not upset it.
            if ((DateTime.UtcNow - _lastRefresh).TotalSeconds < RefreshSeconds) return;
            _lastRefresh = DateTime.UtcNow;
            _refreshing = true;
            var generation = _generation;
            // Only the last five rows are fetched, at the width of the last load, and merged into
            // the bars already there.
            _source.RequestBars(new BarsRequest { Symbol = _symbol, Minutes = _loadedMinutes, Extended = UsePre || UsePost, RowCount = 5, Tag = "pip",
                PreMinutes = UsePre ? MarketHoursSettingsModel.PRE_MARKET_MINUTES : 0,
                PostMinutes = UsePost ? MarketHoursSettingsModel.POST_MARKET_MINUTES : 0 },
                delegate(BarsResult result)
                {
                    // The pending flag is cleared before the generation check, so a stale reply
                    // still frees the next refresh.
                    _refreshing = false;
                    if (generation != _generation || _disposed || result.Failed) return;
                    // The canvas gets the bars again only when the merge reports a change.
                    if (LiveBars.Merge(_bars, _axis, result.Bars))
                        _canvas.SetBars(_bars);
                });
        }

        private void StopTrades()
        {
            // The field is cleared before Dispose is called, so a second StopTrades cannot dispose
            // the same subscription twice.
            var trades = _trades;
            _trades = null;
            if (trades != null) trades.Dispose();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // Bumping the generation makes any reply still in flight return at its first check.
            _generation++;
            StopTrades();
        }

        /// <summary>
        /// Drawing store for the PIP: every load returns an empty list with no error, and Save
        /// keeps nothing.
        /// </summary>
        private sealed class NoDrawings : IDrawingPersistence
        {
            public System.Collections.Generic.List<ChartDrawing> Load(string symbol, out string error)
            {
                error = null;
                return new System.Collections.Generic.List<ChartDrawing>();
            }

            public void Save(string symbol, System.Collections.Generic.IList<ChartDrawing> drawings)
            {
            }
        }
    }
}
