/*
 * Shows a candle chart for one chosen signal and draws its entry, stop and fills on it. Show
 * stores the subject and checks whether the held candles still match its symbol|size key. If they
 * don't, Fetch asks the IFocusBars source for new bars. Each answer is accepted only if its
 * request number is still the latest and the symbol and size have not moved; it then replaces the
 * candles, folds in the last price and redraws. Size, overlay, zoom and menu choices all change
 * the shared FocusChartState in place, refresh the buttons, redraw and raise StateChanged. No
 * fetch happens until Bars is set and Active is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// The evaluation chart: a real chart of the focused (or pinned) signal, with what the
    /// evaluator needs to judge the trade drawn on it: the signal price, the stop and the fills.
    /// While the market is open it is brought down to date with the live price.
    /// </summary>
    public sealed class FocusChartPanel : Border
    {
        readonly IHollyClock _clock;
        readonly HollyCandleChart _chart = new HollyCandleChart();
        readonly TextBlock _caption = new TextBlock();
        readonly TextBlock _meta = new TextBlock();
        readonly TextBlock _line = new TextBlock();
        /// <summary>
        /// The thin strip down the left side, coloured by AccentFor: amber for today's subject,
        /// blue otherwise.
        /// </summary>
        readonly Border _edge = new Border();
        readonly Grid _chartArea = new Grid();
        /// <summary>
        /// Visible only while the pointer is in the lower part of the chart area (see the MouseMove
        /// handler in Build).
        /// </summary>
        readonly Border _zoomOverlay = new Border();
        readonly Button _zoomIn = new Button();
        readonly Button _zoomOut = new Button();
        readonly Button _now = new Button();
        readonly Button _more = new Button();
        readonly Button _hide = new Button();
        /// <summary>
        /// Keyed by the size strings from FocusChartRules.Sizes; UpdateControls lights the button
        /// whose key equals EffectiveSize.
        /// </summary>
        readonly Dictionary<string, Button> _sizeButtons = new Dictionary<string, Button>();
        /// <summary>
        /// Keyed "area", "trend" and "vwap"; UpdateControls maps these keys to state flags, and any
        /// other key reads ShowVwap.
        /// </summary>
        readonly Dictionary<string, Button> _overlayButtons = new Dictionary<string, Button>();
        /// <summary>
        /// StaysOpen false lets a click outside close the menu; BuildMenu places it under the dots
        /// button.
        /// </summary>
        readonly Popup _menu = new Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            Placement = PlacementMode.Bottom,
            PopupAnimation = PopupAnimation.None,
        };
        /// <summary>
        /// The menu rows, cleared and rebuilt on every OpenMenu so the check marks reflect the
        /// state at that moment.
        /// </summary>
        readonly StackPanel _menuList = new StackPanel();

        /// <summary>
        /// Replaced only by ApplyState; everything else changes this object in place, and the host
        /// is told through StateChanged.
        /// </summary>
        FocusChartState _state = new FocusChartState();
        ChartSubject _subject;
        /// <summary>
        /// Candles for _candlesFor; set to a new empty list whenever the symbol|size key is
        /// dropped, so nothing stale is drawn.
        /// </summary>
        List<HollyCandle> _candles = new List<HollyCandle>();
        IFocusBars _bars;
        string _candlesFor = "";           // the request the held candles answer
        string _requestedKey = "";         // what was actually asked for, complete or not
        int _request;                      // bumped per request so an old answer cannot land late
        /// <summary>
        /// UTC time of the last candle request; DateTime.MinValue makes the 60 second age test in
        /// Fetch pass, so the next Fetch asks again.
        /// </summary>
        DateTime _fetchedAt = DateTime.MinValue;
        // The 1 minute bars the session value area and the VWAP are worked out from.
        List<HollyCandle> _profile = new List<HollyCandle>();
        /// <summary>
        /// Draw passes _profile to the chart only while this equals the current subject's symbol.
        /// </summary>
        string _profileFor = "";
        DateTime _profileFetchedAt = DateTime.MinValue;
        /// <summary>
        /// Kept apart from _request so a profile answer and a candle answer never discard each
        /// other.
        /// </summary>
        int _profileRequest;
        /// <summary>
        /// Shown in place of the loading text; cleared on a new symbol, a new size or a good
        /// answer.
        /// </summary>
        string _problem;
        /// <summary>
        /// While false, Fetch returns at once and held candles stay as they are.
        /// </summary>
        bool _active = true;
        /// <summary>
        /// Eastern time used to place the session start and to fold the live price in; Show updates
        /// it.
        /// </summary>
        DateTime _nowEt;

        /// <summary>Fires when the view itself changes (size, zoom, an overlay), so it is saved.</summary>
        public event Action StateChanged;
        /// <summary>The pin was turned off or on, so the menu can follow.</summary>
        public event Action FollowChanged;
        /// <summary>The evaluator asked to hide the chart.</summary>
        public event Action HideRequested;

        //---------------------------------------------------------------------
        // Reading off it
        //---------------------------------------------------------------------
        public HollyCandleChart Chart { get { return _chart; } }
        public TextBlock Caption { get { return _caption; } }
        public TextBlock Meta { get { return _meta; } }
        public TextBlock Line { get { return _line; } }
        public Button ZoomInButton { get { return _zoomIn; } }
        public Button ZoomOutButton { get { return _zoomOut; } }
        public Button NowButton { get { return _now; } }
        public Button MoreButton { get { return _more; } }
        public Button HideButton { get { return _hide; } }
        public Popup Menu { get { return _menu; } }
        public IReadOnlyDictionary<string, Button> SizeButtons { get { return _sizeButtons; } }
        public IReadOnlyDictionary<string, Button> OverlayButtons { get { return _overlayButtons; } }
        public ChartSubject Subject { get { return _subject; } }
        public IReadOnlyList<HollyCandle> Candles { get { return _candles; } }
        public FocusChartState State { get { return _state; } }
        public IEnumerable<Button> MenuButtons { get { return _menuList.Children.OfType<Button>(); } }
        /// <summary>
        /// A saved size wins; otherwise the automatic size is picked by whether the subject is
        /// today, counting no subject as today.
        /// </summary>
        public string EffectiveSize
        {
            get
            {
                return _state.Size ?? FocusChartRules.AutoSize(_subject == null || _subject.IsToday);
            }
        }
        /// <summary>
        /// ZoomIndex clamped into the array: with five steps, index 7 reads the last step and -1
        /// reads the first.
        /// </summary>
        public int Zoom
        {
            get { return FocusChartRules.ZoomSteps[Math.Max(0, Math.Min(FocusChartRules.ZoomSteps.Length - 1, _state.ZoomIndex))]; }
        }
        /// <summary>
        /// Each row's text includes its check-mark or blank prefix from Row.
        /// </summary>
        public IEnumerable<string> MenuRows
        {
            get
            {
                return _menuList.Children.OfType<Button>()
                    .Select(b => b.Content as string ?? "");
            }
        }

        /// <summary>Resizable: the host sets this to what the splitter left it.</summary>
        public double ChartHeight { get { return _chartArea.Height; } set { _chartArea.Height = value; } }

        /// <summary>
        /// Build must run before AccentFor and UpdateControls, since it places _edge and fills the
        /// size and overlay dictionaries that they use. With no subject, Draw shows the "Click a
        /// signal" message.
        /// </summary>
        public FocusChartPanel(IHollyClock clock)
        {
            _clock = clock;
            _nowEt = clock.NowEt;
            Resources.MergedDictionaries.Add(new HollyStyles());

            CornerRadius = new CornerRadius(10);
            BorderThickness = new Thickness(1);
            SetResourceReference(BackgroundProperty, "SurfaceBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            AutomationProperties.SetAutomationId(this, "FocusChartPanel");
            Child = Build();
            AccentFor(true);
            UpdateControls();
            Draw();
        }

        /// <summary>What the chart inherits when nothing is remembered: where the evaluator had already put it.</summary>
        public void ApplyState(FocusChartState state)
        {
            // A null state means defaults. The held key and requested key are cleared but nothing
            // is fetched here, so the next Show sees no match and asks again.
            _state = state ?? new FocusChartState();
            _candles = new List<HollyCandle>();
            _candlesFor = "";
            _requestedKey = "";
            _chart.ResetScroll();
            // Copies the new state's overlay flags into the chart, which does not read _state
            // itself.
            ApplyOverlays();
            UpdateControls();
            Draw();
        }

        public IFocusBars Bars
        {
            get { return _bars; }
            // A new source makes the held candles meaningless; clearing both keys and the fetch
            // time forces the next Fetch to ask the new source.
            set { _bars = value; _candles = new List<HollyCandle>(); _candlesFor = ""; _requestedKey = ""; _fetchedAt = DateTime.MinValue; }
        }

        /// <summary>Live data ends with the market day; turning this on asks again.</summary>
        public bool Active
        {
            get { return _active; }
            // Turning on resets the fetch time so Fetch's age test passes, then asks and redraws;
            // turning off only stops later requests.
            set { if (_active == value) return; _active = value; if (value) { _fetchedAt = DateTime.MinValue; Fetch(false); Draw(); } }
        }

        public void AccentFor(bool today)
        {
            // A resource reference rather than a fixed brush, so the strip follows theme changes.
            _edge.SetResourceReference(Border.BackgroundProperty, today ? "HollyAmberBrush" : "HollyBlueBrush");
        }

        /// <summary>Show this subject (or none). Cheap: the candle set is only re-read when the symbol or size changes.</summary>
        public void Show(ChartSubject subject, DateTime nowEt)
        {
            // The old symbol and size are read before _subject changes, so both comparisons below
            // are old against new.
            _nowEt = nowEt;
            var before = _subject == null ? null : _subject.Symbol;
            var beforeSize = _subject == null ? null : EffectiveSize;
            _subject = subject;
            if ((subject == null ? null : subject.Symbol) != before)
            {
                _chart.ResetScroll();             // a new symbol starts on the newest candles, at the zoom they had
                _problem = null;
            }
            if (subject != null) AccentFor(subject.IsToday);
            // Candles are dropped when neither the held candles nor the pending request match the
            // new key, or when the size moved. For example, with AAPL|5 held, moving to MSFT|5
            // drops them, but returning to AAPL while its request is pending keeps things. An
            // automatic size can change with IsToday on the same symbol.
            if (_subject != null && ((_candlesFor != KeyOf() && _requestedKey != KeyOf()) || beforeSize != EffectiveSize))
            {
                _candles = new List<HollyCandle>();
                _candlesFor = "";
                _requestedKey = "";
                _fetchedAt = DateTime.MinValue;
                _problem = null;
            }
            UpdateControls();
            if (_active && _subject != null)
            {
                // Fetch may answer later through its callback; ApplyLive meanwhile folds the
                // subject's last price into whatever candles are held now.
                Fetch(false);
                ApplyLive();
            }
            Draw();
        }

        /// <summary>
        /// Pinning with no symbol given falls back to the subject's symbol; with neither, Pinned
        /// stays false. Unpinning keeps _state.Symbol for a later pin.
        /// </summary>
        public void SetPinned(bool pinned, string symbol = null)
        {
            if (pinned)
            {
                _state.Symbol = symbol ?? (_subject == null ? null : _subject.Symbol);
                _state.Pinned = _state.Symbol != null;
            }
            else _state.Pinned = false;
            UpdateControls();
            StateChanged?.Invoke();
            FollowChanged?.Invoke();
        }

        /// <summary>
        /// A lower index is a zoom in (the + button passes -1). At either end the clamp leaves the
        /// index unchanged, so nothing is redrawn or saved.
        /// </summary>
        public void ZoomBy(int direction)
        {
            var index = Math.Max(0, Math.Min(FocusChartRules.ZoomSteps.Length - 1, _state.ZoomIndex + direction));
            if (index == _state.ZoomIndex) return;
            _state.ZoomIndex = index;
            UpdateControls();
            Draw();
            StateChanged?.Invoke();
        }

        //---------------------------------------------------------------------
        // Data
        //---------------------------------------------------------------------
        string KeyOf()
        {
            // For example "AAPL|5"; empty without a subject, so it never matches a real key.
            return _subject == null ? "" : _subject.Symbol + "|" + EffectiveSize;
        }

        /// <summary>
        /// Returns what FocusChartRules.ApplyLivePrice returns; false without a subject or a last
        /// price.
        /// </summary>
        bool ApplyLive()
        {
            if (_subject == null || !_subject.Last.HasValue) return false;
            return FocusChartRules.ApplyLivePrice(_candles, _subject.Last.Value, _nowEt, EffectiveSize);
        }

        void Fetch(bool force)
        {
            if (_bars == null || _subject == null || !_active) return;
            var key = KeyOf();
            // Candles are asked for when forced, when the key changed, or when more than 60
            // seconds have passed since the last request.
            if (force || _requestedKey != key || (DateTime.UtcNow - _fetchedAt).TotalSeconds > 60)
                FetchCandles(key);
            // The 1 minute profile is fetched only when the session value area or VWAP is on, the
            // size is intraday and not "1", and the profile is for another symbol, empty, or over
            // 60 seconds old.
            if ((_state.ValueAreaSession || _state.ShowVwap) && !FocusChartRules.IsDaily(EffectiveSize) && EffectiveSize != "1"
                && (_profileFor != _subject.Symbol || _profile.Count == 0 || (DateTime.UtcNow - _profileFetchedAt).TotalSeconds > 60))
            {
                FetchProfile();
            }
        }

        void FetchCandles(string key)
        {
            // The time and key are stamped before the request, so further Fetch calls while it is
            // pending do not ask again.
            _fetchedAt = DateTime.UtcNow;
            _requestedKey = key;
            // Captured by the callback; any later request makes this answer stale.
            var request = ++_request;
            var symbol = _subject.Symbol;
            var size = EffectiveSize;
            // Daily sizes pass 0 minutes; the extended hours flag also comes from the size.
            _bars.RequestCandles(symbol, FocusChartRules.IsDaily(size) ? 0 : FocusChartRules.Minutes(size),
                FocusChartRules.ExtendedHours(size), 302,
                bars =>
                {
                    // A stale answer, a cleared subject, another symbol or another size all mean
                    // the reply is thrown away untouched.
                    if (request != _request || _subject == null || _subject.Symbol != symbol || EffectiveSize != size)
                        return;
                    var candles = FocusChartRules.FromBars(bars, EasternZone());
                    // An empty answer still records the key, so Show does not discard it and
                    // re-ask, and "No bars for" the symbol is shown instead.
                    if (candles.Count > 0)
                    {
                        _candles = candles;
                        _candlesFor = key;
                        _problem = null;
                    }
                    else
                    {
                        _candles = new List<HollyCandle>();
                        _candlesFor = key;
                        _problem = "No bars for " + symbol;
                    }
                    // The live price goes onto the fresh candles before drawing, so the newest
                    // candle reflects the last price.
                    ApplyLive();
                    Draw();
                });
        }

        void FetchProfile()
        {
            _profileFetchedAt = DateTime.UtcNow;
            var request = ++_profileRequest;
            var symbol = _subject.Symbol;
            // One minute bars with extended hours; unlike the candles, the profile depends only on
            // the symbol.
            _bars.RequestCandles(symbol, 1, true, 960, bars =>
            {
                // No size check, because the profile does not change with the chart size.
                if (request != _profileRequest || _subject == null || _subject.Symbol != symbol) return;
                _profile = FocusChartRules.FromBars(bars, EasternZone());
                _profileFor = symbol;
                Draw();
            });
        }

        /// <summary>
        /// Looks up the Windows Eastern zone id; on systems where the lookup throws, the local zone
        /// is used instead.
        /// </summary>
        static TimeZoneInfo EasternZone()
        {
            try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
            catch (Exception) { return TimeZoneInfo.Local; }
        }

        //---------------------------------------------------------------------
        // Drawing
        //---------------------------------------------------------------------
        void Draw()
        {
            // Levels and fills are rebuilt from the subject on every draw, so a moved stop or a
            // new exit shows at the next Draw.
            var levels = new List<HollyLevel>();
            var fills = new List<HollyFill>();
            if (_subject != null)
            {
                // Zero or negative prices mean "not set" here, so no line is drawn for them.
                if (_subject.Entry > 0) levels.Add(new HollyLevel { Label = "ENTRY", Price = _subject.Entry, Color = "TextDimBrush" });
                if (_subject.Stop.HasValue && _subject.Stop.Value > 0)
                    levels.Add(new HollyLevel { Label = _subject.StopMoved ? "STOP (moved)" : "STOP", Price = _subject.Stop.Value, Color = "LossBrush" });
                // A fill needs a time; the exit is drawn as the opposite side, so a long trade's
                // exit shows as a sell.
                if (_subject.Entry > 0 && _subject.EntryTime != default(DateTime))
                    fills.Add(new HollyFill { Time = _subject.EntryTime, Price = _subject.Entry, Buy = _subject.IsLong });
                if (_subject.ExitTime.HasValue && _subject.ExitPrice.HasValue && _subject.ExitPrice.Value > 0)
                    fills.Add(new HollyFill { Time = _subject.ExitTime.Value, Price = _subject.ExitPrice.Value, Buy = !_subject.IsLong });
            }
            var size = EffectiveSize;
            // A recorded problem outranks the loading text; with no subject the chart asks for a
            // click.
            var message = _subject != null
                ? (_problem ?? "Loading " + _subject.Symbol + "…")
                : "Click a signal for chart";
            // The sessions are placed in ET, whatever the local clock says.
            _chart.SessionStart = HollySessions.For(_nowEt).PremarketStart;
            // Profile bars for another symbol are never handed over; an empty list goes instead.
            _chart.ProfileCandles = _subject != null && _profileFor == _subject.Symbol ? _profile : new List<HollyCandle>();
            // The pre and post market flags filter the held candles here, so toggling them needs
            // no new request.
            _chart.SetData(
                FocusChartRules.Visible(_candles, size, _state.ShowPremarket, _state.ShowPostmarket),
                levels,
                message,
                Zoom, FocusChartRules.IsDaily(size), fills);
        }

        /// <summary>
        /// The chart keeps its own copies of these flags, so this must run after any change to
        /// _state or after it is replaced.
        /// </summary>
        void ApplyOverlays()
        {
            _chart.ShowValueArea = _state.ShowValueArea;
            _chart.ValueAreaByTime = _state.ValueAreaByTime;
            _chart.ValueAreaSession = _state.ValueAreaSession;
            _chart.ShowRegression = _state.ShowRegression;
            _chart.ShowVwap = _state.ShowVwap;
        }

        //---------------------------------------------------------------------
        // Layout
        //---------------------------------------------------------------------
        UIElement Build()
        {
            // Three rows: header, chart area and footer.
            var root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            _edge.Width = 3;
            _edge.HorizontalAlignment = HorizontalAlignment.Left;
            _edge.CornerRadius = new CornerRadius(10, 0, 0, 10);
            // Spans all three rows so the accent runs the full height of the panel.
            Grid.SetRowSpan(_edge, 3);
            root.Children.Add(_edge);

            // Header: caption, long/short, the menu and the hide button
            var header = new DockPanel { Margin = new Thickness(14, 6, 6, 2) };
            StyleGlyph(_hide, false, "Hide the chart (the Chart button in the row above shows it again)", "FocusChartHide");
            StyleGlyph(_more, true, "What the chart follows, and what it draws", "FocusChartMore");
            // Docked right in the order they are added, so hide sits rightmost, then the dots,
            // then the long/short text; the caption, added last, fills what remains.
            DockPanel.SetDock(_hide, Dock.Right);
            DockPanel.SetDock(_more, Dock.Right);
            _meta.VerticalAlignment = VerticalAlignment.Center;
            _meta.Margin = new Thickness(8, 0, 4, 0);
            HollyTheme.Size(_meta, TextBlock.FontSizeProperty, "Small");
            _meta.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
            DockPanel.SetDock(_meta, Dock.Right);
            _caption.VerticalAlignment = VerticalAlignment.Center;
            _caption.TextTrimming = TextTrimming.CharacterEllipsis;
            _caption.FontWeight = FontWeights.ExtraBold;
            HollyTheme.Size(_caption, TextBlock.FontSizeProperty, "Small");
            _caption.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            header.Children.Add(_hide);
            header.Children.Add(_more);
            header.Children.Add(_meta);
            header.Children.Add(_caption);
            Grid.SetRow(header, 0);
            root.Children.Add(header);
            _more.Click += (s, e) => OpenMenu();
            _hide.Click += (s, e) => HideRequested?.Invoke();

            // The chart itself, with the zoom buttons floating over its lower part
            _chartArea.Height = 300;
            _chartArea.Margin = new Thickness(10, 0, 8, 0);
            _chartArea.Background = Brushes.Transparent;
            _chart.Margin = new Thickness(0);
            ApplyOverlays();
            _chartArea.Children.Add(_chart);
            // Shift+wheel scrolls by a quarter of the zoom, at least one candle (zoom 60 moves 15,
            // zoom 3 moves 1). A plain wheel zooms, and wheeling up zooms in.
            _chartArea.MouseWheel += (s, e) =>
            {
                // Marked handled so the wheel does not also scroll a parent.
                e.Handled = true;
                if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                {
                    _chart.Scroll((e.Delta > 0 ? -1 : 1) * Math.Max(1, Zoom / 4));
                    return;
                }
                ZoomBy(e.Delta > 0 ? -1 : 1);
            };
            // The » button appears only while the chart is scrolled away from the newest candles.
            _chart.ScrolledBackChanged += () =>
                _now.Visibility = _chart.ScrolledBack ? Visibility.Visible : Visibility.Collapsed;

            var zoomRow = new StackPanel { Orientation = Orientation.Horizontal };
            ZoomGlyph(_zoomIn, "+", "Zoom in: fewer candles");
            ZoomGlyph(_zoomOut, "−", "Zoom out: more candles");
            ZoomGlyph(_now, "»", "Back to the newest candles (or double-click the chart)");
            _zoomOut.Margin = new Thickness(5, 0, 0, 0);
            _now.Margin = new Thickness(5, 0, 0, 0);
            _now.Visibility = Visibility.Collapsed;
            _zoomIn.Click += (s, e) => ZoomBy(-1);
            _zoomOut.Click += (s, e) => ZoomBy(1);
            _now.Click += (s, e) => _chart.ResetScroll();
            zoomRow.Children.Add(_zoomIn);
            zoomRow.Children.Add(_zoomOut);
            zoomRow.Children.Add(_now);
            _zoomOverlay.Child = zoomRow;
            _zoomOverlay.Padding = new Thickness(5, 4, 5, 4);
            _zoomOverlay.CornerRadius = new CornerRadius(6);
            _zoomOverlay.HorizontalAlignment = HorizontalAlignment.Center;
            _zoomOverlay.VerticalAlignment = VerticalAlignment.Bottom;
            _zoomOverlay.Margin = new Thickness(0, 0, 0, 26);
            _zoomOverlay.Visibility = Visibility.Hidden;
            _zoomOverlay.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            _chartArea.Children.Add(_zoomOverlay);
            // The zoom buttons appear when the pointer is below 55% of the height: at 300 px, any
            // Y above 165.
            _chartArea.MouseMove += (s, e) =>
                _zoomOverlay.Visibility = e.GetPosition(_chartArea).Y > _chartArea.ActualHeight * 0.55 ? Visibility.Visible : Visibility.Hidden;
            _chartArea.MouseLeave += (s, e) => _zoomOverlay.Visibility = Visibility.Hidden;
            Grid.SetRow(_chartArea, 1);
            root.Children.Add(_chartArea);

            // Footer: the sizes, the overlays, and a line of text
            var footer = new Grid { Margin = new Thickness(12, 3, 10, 6) };
            footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            footer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var strip = new WrapPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
            // One button per size; each click handler keeps its own size string through choice.
            foreach (var size in FocusChartRules.Sizes)
            {
                var choice = size;
                var button = new Button { Content = choice, Margin = new Thickness(0, 0, 3, 3), ToolTip = FocusChartRules.SizeTip(choice) };
                button.SetResourceReference(StyleProperty, "Hy.ChartTf");
                AutomationProperties.SetAutomationId(button, "ChartSize" + choice);
                button.Click += (s, e) => SetSize(choice);
                _sizeButtons[choice] = button;
                strip.Children.Add(button);
            }
            // A 9 px gap between the size buttons and the overlay buttons.
            strip.Children.Add(new Border { Width = 9, Height = 1 });
            AddOverlay(strip, "area", "POC", "Value area: where trading concentrated, with the point of control on it",
                () => _state.ShowValueArea, v => _state.ShowValueArea = v);
            AddOverlay(strip, "trend", "TREND", "Trend line: least squares through the closes on screen",
                () => _state.ShowRegression, v => _state.ShowRegression = v);
            AddOverlay(strip, "vwap", "VWAP", "VWAP: the average price paid since the first candle on screen. Scroll or zoom to re-anchor it",
                () => _state.ShowVwap, v => _state.ShowVwap = v);
            Grid.SetRow(strip, 0);
            footer.Children.Add(strip);
            HollyTheme.Size(_line, TextBlock.FontSizeProperty, "Small");
            _line.TextTrimming = TextTrimming.CharacterEllipsis;
            _line.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            Grid.SetRow(_line, 1);
            footer.Children.Add(_line);
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);

            BuildMenu();
            root.Children.Add(_menu);
            return root;
        }

        /// <summary>
        /// Each button flips one state flag through get and set, then Changed refreshes, fetches if
        /// needed, redraws and saves.
        /// </summary>
        void AddOverlay(Panel strip, string key, string word, string tip, Func<bool> get, Action<bool> set)
        {
            var button = new Button { Content = word, Margin = new Thickness(0, 0, 3, 3), ToolTip = tip };
            button.SetResourceReference(StyleProperty, "Hy.ChartTf");
            AutomationProperties.SetAutomationId(button, "ChartOverlay" + key);
            button.Click += (s, e) =>
            {
                set(!get());
                Changed();
            };
            _overlayButtons[key] = button;
            strip.Children.Add(button);
        }

        void ZoomGlyph(Button button, string glyph, string tip)
        {
            button.Content = glyph;
            button.ToolTip = tip;
            button.SetResourceReference(StyleProperty, "Hy.ChartZoom");
            // The tooltip doubles as the automation name, since the content is only a glyph.
            AutomationProperties.SetName(button, tip);
        }

        /// <summary>
        /// The icon is picked through Tag from a style resource: dots for the menu, a cross for
        /// hide.
        /// </summary>
        void StyleGlyph(Button button, bool dots, string tip, string id)
        {
            button.Width = 24;
            button.Height = 22;
            button.ToolTip = tip;
            button.Focusable = false;
            button.Cursor = Cursors.Hand;
            AutomationProperties.SetAutomationId(button, id);
            AutomationProperties.SetName(button, tip);
            button.SetResourceReference(StyleProperty, "Hy.IconButton");
            button.SetResourceReference(TagProperty, dots ? "Hy.Icon.Dots" : "Hy.Icon.Cross");
        }

        //---------------------------------------------------------------------
        // Choices
        //---------------------------------------------------------------------
        void SetSize(string size)
        {
            // Clicking the size already saved does nothing. Clicking the automatic size saves it
            // without reloading; for example, with an automatic "5" and nothing saved, clicking 5
            // stores "5" so it no longer follows IsToday.
            if (size == EffectiveSize && _state.Size == size) return;
            var same = size == EffectiveSize;
            _state.Size = size;
            // A real change drops the candles and scroll position so the old size is never drawn
            // under the new one.
            if (!same)
            {
                _chart.ResetScroll();
                _candles = new List<HollyCandle>();
                _candlesFor = "";
                _requestedKey = "";
                _fetchedAt = DateTime.MinValue;
                _problem = null;
            }
            UpdateControls();
            Draw();
            // Draw first shows the empty "Loading" chart, then the forced request asks for the new
            // size.
            if (!same) Fetch(true);
            StateChanged?.Invoke();
        }

        void Changed()
        {
            ApplyOverlays();
            UpdateControls();
            // Turning on the session value area or VWAP may now need profile bars, so Fetch checks
            // again.
            Fetch(false);
            Draw();
            StateChanged?.Invoke();
        }

        void UpdateControls()
        {
            var size = EffectiveSize;
            // Daily sizes read "daily"; others get an "m", for example "5m".
            var sizeText = FocusChartRules.IsDaily(size) ? "daily" : size + "m";
            // Without a subject, a pinned symbol still names the chart.
            var symbol = _subject != null ? _subject.Symbol : (_state.Pinned ? _state.Symbol : null);
            _caption.Text = string.IsNullOrEmpty(symbol)
                ? "Chart · no focus  ·  " + sizeText
                : "Chart · " + symbol + (_state.Pinned ? " (pinned)" : " (focus)") + "  ·  " + sizeText;
            _meta.Text = _subject == null ? "" : (_subject.IsLong ? "long" : "short");
            foreach (var pair in _sizeButtons)
                Light(pair.Value, pair.Key == size);
            foreach (var pair in _overlayButtons)
                Light(pair.Value, pair.Key == "area" ? _state.ShowValueArea : pair.Key == "trend" ? _state.ShowRegression : _state.ShowVwap);
            // Each zoom button is disabled at its end of the zoom steps, matching the clamp in
            // ZoomBy.
            _zoomIn.IsEnabled = _state.ZoomIndex > 0;
            _zoomOut.IsEnabled = _state.ZoomIndex < FocusChartRules.ZoomSteps.Length - 1;
        }

        static void Light(Button button, bool on)
        {
            // Resource references, so the lit and unlit looks follow the theme.
            button.SetResourceReference(Control.BackgroundProperty, on ? "AccentBrushSelect" : "ChromeBrush");
            button.SetResourceReference(Control.BorderBrushProperty, on ? "AccentBrushBorder" : "LineBrush");
            button.SetResourceReference(Control.ForegroundProperty, on ? "TextBrush" : "TextMutedBrush");
        }

        //---------------------------------------------------------------------
        // Menu
        //---------------------------------------------------------------------
        void BuildMenu()
        {
            // The 300 width must match the offset OpenMenu uses to right-align the menu.
            var frame = new Border
            {
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(6),
                Width = 300,
                Margin = new Thickness(0, 0, 10, 10),
                Child = _menuList,
            };
            frame.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            frame.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            frame.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.5 };
            _menu.Child = frame;
            // Placed relative to the dots button, combined with PlacementMode.Bottom on the popup.
            _menu.PlacementTarget = _more;
        }

        void OpenMenu()
        {
            RebuildMenu();
            // Moves the 300 px menu left so its right edge lines up with the button's: a 24 px
            // button gives -276.
            _menu.HorizontalOffset = _more.ActualWidth - 300;
            _menu.IsOpen = true;
        }

        void RebuildMenu()
        {
            _menuList.Children.Clear();
            // The subject's symbol first, otherwise the remembered pinned one.
            var symbol = _subject == null ? _state.Symbol : _subject.Symbol;
            Row("Follow the selection", !_state.Pinned, () => SetPinned(false),
                "The chart moves to whichever signal you choose.");
            // The same row pins when unpinned and unpins when pinned, passing the symbol it names.
            Row(string.IsNullOrEmpty(symbol) ? "Pin this chart" : "Pin to " + symbol, _state.Pinned, () => SetPinned(!_state.Pinned, symbol),
                "The chart stays on its symbol whatever you choose. Click again to let it follow the selection.");
            _menuList.Children.Add(new Separator());
            // Each toggle reads the flag as it is now, which holds because the menu is rebuilt on
            // every open.
            Toggle("Show Value Area", _state.ShowValueArea, v => _state.ShowValueArea = v,
                "Shades where 70% of the volume traded, across the candles on screen, with a line at the busiest price. It follows the view: zoom or scroll and it is worked out again for what you are looking at.");
            Toggle("Value Area by Time at Price", _state.ValueAreaByTime, v => _state.ValueAreaByTime = v,
                "Off: where the most shares traded. On: where price spent the most time (every candle counts once, so no single print can move it).");
            Toggle("Value Area for the Session", _state.ValueAreaSession, v => _state.ValueAreaSession = v,
                "Off: the candles on screen. On: today's session, whatever the view is showing. Not used on daily candles.");
            Toggle("Show Trend Line", _state.ShowRegression, v => _state.ShowRegression = v,
                "Least squares through the closes on screen: which way this stretch leans. It follows the view.");
            Toggle("Show VWAP", _state.ShowVwap, v => _state.ShowVwap = v,
                "The average price paid since the leftmost candle on screen. Scroll or zoom to move the anchor. Needs volume.");
            Toggle("Show Premarket", _state.ShowPremarket, v => _state.ShowPremarket = v,
                "Candles from 4:00 to 9:30 AM ET (1, 5 and 15 minute candles; 30, 60 and daily are regular hours)");
            Toggle("Show Post-Market", _state.ShowPostmarket, v => _state.ShowPostmarket = v,
                "Candles from 4:00 to 8:00 PM ET (1, 5 and 15 minute candles; 30, 60 and daily are regular hours)");
            _menuList.Children.Add(new Separator());
            Row("Hide the chart", false, () => HideRequested?.Invoke(),
                "The Chart button in the row above brings it back.");
        }

        void Row(string label, bool on, Action act, string tip)
        {
            // The blank prefix keeps unchecked labels lined up with the checked ones.
            var button = new Button { Content = (on ? "✓  " : "     ") + label, ToolTip = tip };
            button.SetResourceReference(StyleProperty, "Hy.MenuRow");
            button.Click += (s, e) =>
            {
                // The popup closes before the action runs, so the action sees the menu already
                // gone.
                _menu.IsOpen = false;
                act();
            };
            _menuList.Children.Add(button);
        }

        void Toggle(string label, bool on, Action<bool> set, string tip)
        {
            // Flips the value captured when the menu was built; the menu closes on the click and
            // is rebuilt on the next open, so that value is still current.
            Row(label, on, () =>
            {
                set(!on);
                Changed();
            }, tip);
        }
    }
}
