namespace CyleNia.TIProGUI.PriceAlertsV2
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Documents;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;

    /// <summary>
    /// The alert grid: distance to the alert price against time.
    /// </summary>
    /// <remarks>
    /// <para>The picture is re-projected every 50 ms.  Positions are easing
    /// targets, and tags fade in and out rather than snapping.
    /// </para>
    /// <para>Labels are tiers, not pixels.  <see cref="PriceAlertMatrix.Arrange"/>
    /// owns the policy; this element only supplies text widths from the device's
    /// own typeface so the two agree to the pixel.
    /// </para>
    /// </remarks>
    public sealed class PriceAlertMatrixChart : FrameworkElement
    {
        /// <summary>Space kept to the right of the plot.</summary>
        private const double RightPad = 14.0;

        /// <summary>The plot's inset from the element's own top.</summary>
        private const double TopPad = 4.0;

        /// <summary>The caption row above the plot.</summary>
        private const double CaptionHeight = 24.0;

        /// <summary>The row of "now" and the time labels, under the plot.</summary>
        private const double AxisHeight = 22.0;

        /// <summary>The caption's left inset.</summary>
        private const double CaptionLeft = 12.0;

        /// <summary>The length of one pulse of the near and just-fired rings.</summary>
        private static readonly TimeSpan PhaseLength = TimeSpan.FromMilliseconds(1600.0);

        /// <summary>One tag's animation state: its position, target and the dot it shows.</summary>
        private sealed class Item
        {
            /// <summary>The subject's identity.</summary>
            public string Key;

            /// <summary>What the dot is right now.</summary>
            public PriceAlertMatrix.Dot Dot;

            /// <summary>True where the dot sits; the anchor for the line.</summary>
            public double TrueX, TrueY;

            /// <summary>Where the tag is headed.</summary>
            public double TX, TY, TW, TH;

            /// <summary>Where the tag is now; eases toward its target.</summary>
            public double X, Y, W, H;

            /// <summary>Opaqueness, 0 to 1.</summary>
            public double Alpha;

            /// <summary>The level the matrix chose for this tag.</summary>
            public int Level;

            /// <summary>True once the dot is no longer picked; it fades out.</summary>
            public bool Leaving;

            /// <summary>True once <see cref="X"/> and kin have been set at least once; a new dot appears in place.</summary>
            public bool Placed;
        }

        private readonly Dictionary<string, Item> _items = new Dictionary<string, Item>();
        private List<Item> _drawn = new List<Item>();

        private IEnumerable<PriceAlertRow> _rows = Enumerable.Empty<PriceAlertRow>();
        private Func<PriceAlertRow, bool> _include;
        private int _closest = PriceAlertMatrix.DefaultClosest;
        private double _within = PriceAlertMatrix.DefaultWithin;

        /// <summary>
        /// The view lends the rows and its filter; this element never fetches.
        /// </summary>
        public void SetSource(IEnumerable<PriceAlertRow> rows, Func<PriceAlertRow, bool> include)
        {
            _rows = rows ?? Enumerable.Empty<PriceAlertRow>();
            _include = include;
            // A hidden element does no step now; its IsVisibleChanged handler steps as it becomes
            // visible.
            if (IsVisible)
            {
                Step(false);
            }
        }

        /// <summary>The current time.  Tests swap this for a counter.</summary>
        public Func<DateTime> Clock = () => { return PriceAlertRow.Clock(); };

        /// <summary>How many dots, at most.</summary>
        public int Closest
        {
            get
            {
                return _closest;
            }

            set
            {
                // An unchanged value returns early, so setting the same count does not re-pick.
                if (_closest == value)
                {
                    return;
                }

                _closest = value;
                if (IsVisible)
                {
                    Step(false);
                }
            }
        }

        /// <summary>The percent window handed to the pick.</summary>
        public double Within
        {
            get
            {
                return _within;
            }

            set
            {
                if (_within == value)
                {
                    return;
                }

                _within = value;
                if (IsVisible)
                {
                    Step(false);
                }
            }
        }

        private PriceAlertState[] _states = PriceAlertMatrix.DefaultStates;

        /// <summary>
        /// Which states the projection keeps.
        /// </summary>
        public IReadOnlyCollection<PriceAlertState> States
        {
            get
            {
                return _states;
            }

            set
            {
                // Duplicates are dropped; null restores the defaults. The comparison is
                // order-sensitive, so the same states in a new order still count as a change and
                // trigger a step.
                PriceAlertState[] next = (value ?? PriceAlertMatrix.DefaultStates).Distinct().ToArray();
                if (_states.SequenceEqual(next))
                {
                    return;
                }

                _states = next;
                if (IsVisible)
                {
                    Step(false);
                }
            }
        }

        /// <summary>Stops the animation timer.</summary>
        public void Stop()
        {
            _timer.Stop();
        }

        /// <summary>
        /// The tags currently shown, in draw order, leaving ones excluded.
        /// </summary>
        public IReadOnlyList<TagInfo> Tags
        {
            get
            {
                // Tags follow draw order, nearest dot last, and leave out leaving tags.
                return _drawn.Where((i) => { return !i.Leaving; }).Select((i) =>
                {
                    return new TagInfo
                    {
                        Key = i.Key,
                        Symbol = i.Dot.Symbol,
                        Level = i.Level,
                        X = i.X,
                        Y = i.Y,
                        Width = i.W,
                        Height = i.H,
                        TrueX = i.TrueX,
                        Near = i.Dot.Near,
                        JustFired = i.Dot.JustFired,
                        Selected = _selected.Contains(i.Key),
                        Passed = i.Dot.Passed,
                        Percent = i.Dot.Percent,
                        Settled = i.Dot.Settled,
                        State = i.Dot.State,
                    };
                }).ToList();
            }
        }

        private PriceAlertMatrix.Picked _picked = new PriceAlertMatrix.Picked();

        /// <summary>
        /// The last pick's result.
        /// </summary>
        public PriceAlertMatrix.Picked LastPick
        {
            get
            {
                return _picked;
            }
        }

        /// <summary>
        /// Where a click landed: the subject's key, or null between dots or
        /// over a tag that is leaving.
        /// </summary>
        public string KeyAt(Point point)
        {
            Item item = HitTest(point);
            return item == null ? null : item.Key;
        }

        /// <summary>
        /// The level the matrix handed out on the last step.
        /// </summary>
        public int TagLevel
        {
            get
            {
                return _level;
            }
        }

        /// <summary>The percent at the plot's top and bottom edges.</summary>
        public double PercentEdge
        {
            get
            {
                return _scale;
            }
        }

        /// <summary>The time span the plot covers.</summary>
        public TimeSpan TimeEdge
        {
            get
            {
                return _window;
            }
        }

        /// <summary>The plot itself.</summary>
        public Rect Plot
        {
            get
            {
                return _plot;
            }
        }

        /// <summary>Why the picture is empty, or null when it is not.</summary>
        public string EmptyText
        {
            get
            {
                // A picture holding only leaving tags counts as empty, so the note can appear
                // while the last tags are still fading.
                if (_drawn.Any((i) => { return !i.Leaving; }))
                {
                    return null;
                }

                return PriceAlertMatrix.EmptyNote(_picked, _within);
            }
        }

        /// <summary>
        /// Sets the keys of the selected dots.
        /// </summary>
        public void SetSelected(IEnumerable<string> ids)
        {
            // Null clears the selection.
            _selected = new HashSet<string>(ids ?? Enumerable.Empty<string>());
            InvalidateVisual();
        }

        private double _scale;  // 0 means not set yet.
        private int _level;
        private TimeSpan _window = TimeSpan.Zero;
        private Rect _plot;
        private string _hoverKey;
        private Point _mouse;
        private bool _mouseIn;
        private HashSet<string> _selected = new HashSet<string>();
        private DateTime _lastRender = DateTime.MinValue;
        private readonly DispatcherTimer _timer;

        /// <summary>A click on a dot.</summary>
        public event Action<PriceAlertRow, ModifierKeys> DotClicked;

        /// <summary>A second click on a dot; the view opens the subject.</summary>
        public event Action<PriceAlertRow> DotDoubleClicked;

        /// <summary>A right click on a dot; the view opens its menu, at the cursor.</summary>
        public event Action<PriceAlertRow> DotRightClicked;

        /// <summary>A click that hit no dot.</summary>
        public event Action<ModifierKeys> BackgroundClicked;

        public PriceAlertMatrixChart()
        {
            ClipToBounds = true;
            Focusable = true;
            FocusVisualStyle = null;
            MinHeight = 120.0;
            // The timer runs at Background priority, so its ticks wait behind input and layout
            // work.
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50.0) };
            _timer.Tick += (s, e) => { Step(false); };

            // A hidden element should not keep a 50 ms timer running.
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible)
                {
                    Step(false);
                    _timer.Start();
                }
                else
                {
                    _timer.Stop();
                    // Hover is cleared so no card is left showing when the element becomes visible
                    // again.
                    _hoverKey = null;
                }
            };
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            UpdatePlot();
            if (IsVisible)
            {
                Step(false);
            }

            InvalidateVisual();
        }

        /// <summary>The column of percent labels left of the plot; wider on a wide pane.</summary>
        private double Gutter
        {
            get
            {
                // The gutter is 36 px below a 300 px width and 44 px otherwise.
                return ActualWidth < 300.0 ? 36 : 44;
            }
        }

        private void UpdatePlot()
        {
            // Width and height are clamped at zero, so a tiny pane gives an empty plot rather than
            // a negative one.
            _plot = new Rect(x: Gutter, y: CaptionHeight + TopPad, width: Math.Max(0.0, ActualWidth - Gutter - RightPad), height: Math.Max(0.0, ActualHeight - CaptionHeight - TopPad - AxisHeight));
        }

        private Typeface _face;
        private Typeface _bold;

        private string _metricsKey = "";
        private double _dip = 1.0;
        private double _fontScale = 1.0;

        /// <summary>
        /// Every measuring input is read here; a change throws the text cache away.
        /// </summary>
        private void UpdateMetrics()
        {
            FontFamily family = TextElement.GetFontFamily(this);
            object key = TryFindResource("Pa.GridFontSize");
            double size = key is double ? (double)key : 13.0;
            // The font size resource is read relative to 13, defaulting to 13, and the ratio is
            // clamped to 0.7–2.2. A size of 16 gives 1.231.
            _fontScale = Math.Max(0.7, Math.Min(2.2, size / 13.0));

            _dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // The key rounds to three decimals, so tiny float noise does not clear the cache.
            string metrics = family.Source + "|" + _fontScale.ToString("0.###", CultureInfo.InvariantCulture) + "|" + _dip.ToString("0.###", CultureInfo.InvariantCulture);
            if (metrics == _metricsKey)
            {
                return;
            }

            _metricsKey = metrics;
            _face = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            _bold = new Typeface(family, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
            _widths.Clear();
        }

        /// <summary>A tag's font size: smaller from level 2 on.</summary>
        private double TagFontSize(int level)
        {
            return level >= 2 ? 9.5 * _fontScale : 11.5 * _fontScale;
        }

        /// <summary>Measures against the device's real typeface, so the elision decision and the draw agree.</summary>
        private FormattedText Format(string text, double size, Brush brush, bool bold = false)
        {
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, bold ? _bold : _face, size, brush, _dip);
        }

        /// <summary>A tag's real width.  The fit-decision and the draw must measure the same string or one will clip.</summary>
        private double TextWidth(string text, int level)
        {
            // The level is part of the key because it decides the font size.
            string key = level + "|" + text;
            double width;
            if (!_widths.TryGetValue(key, out width))
            {
                width = Format(text, TagFontSize(level), Brushes.Black, bold: true).WidthIncludingTrailingWhitespace;
                _widths[key] = width;
            }

            return width;
        }

        private readonly Dictionary<string, double> _widths = new Dictionary<string, double>();

        /// <summary>
        /// Asks the projection where everything should be, and lets the dots
        /// find it.
        /// </summary>
        public void Step(bool snap)
        {
            // Metrics come first: a font, font-size or DPI change must clear the width cache
            // before Arrange measures any text through it.
            UpdateMetrics();
            UpdatePlot();

            DateTime now = Clock();
            IEnumerable<PriceAlertRow> source = _include == null ? _rows : _rows.Where(_include);
            // The pick runs even when the plot is too small to draw, so LastPick and EmptyText
            // stay current for a pane that has been squeezed.
            _picked = PriceAlertMatrix.Pick(source, now, _closest, _within, _states);

            // Returning here leaves _scale, _window and every item untouched, so the dots resume
            // from where they were once the pane grows again.
            if (_plot.Width < 40.0 || _plot.Height < 40.0)
            {
                InvalidateVisual();
                return;
            }

            var extremes = _picked.Dots.Select(d => { return Math.Abs(d.Percent); }).DefaultIfEmpty(0.0);
            double widest = extremes.Max();
            // PercentScale is handed the previous scale, which is 0 before the first step, so the
            // new edge can depend on the old one.
            _scale = PriceAlertMatrix.PercentScale(_scale, widest);

            TimeSpan oldest = _picked.Dots.Select(d => { return d.Age; }).DefaultIfEmpty(TimeSpan.Zero).Max();
            // TimeWindow likewise receives the window from the last step, TimeSpan.Zero at first.
            _window = PriceAlertMatrix.TimeWindow(_window, oldest);

            double mid = _plot.Top + (_plot.Height / 2.0);
            double half = (_plot.Height / 2.0);

            var spots = _picked.Dots.Select(d => { return new PriceAlertMatrix.Spot
            {
                Key = d.Key,
                Symbol = d.Symbol,
                Percent = d.Percent,
                Settled = d.Settled,
                X = PriceAlertMatrix.TimeX(d.Age, _window, _plot.Left, _plot.Right),
                Y = PriceAlertMatrix.Y(d.Percent, _scale, mid, half),
            }; }).ToList();

            _level = PriceAlertMatrix.Arrange(spots, TextWidth, new PriceAlertMatrix.Area(_plot.Left, _plot.Top, _plot.Right, _plot.Bottom), _fontScale);

            // Arrange fills each spot's tag position, size and level; those are
            // the easing targets.
            var byKey = _picked.Dots.ToDictionary(d => { return d.Key; });
            var seen = new HashSet<string>();
            bool moving = false;

            foreach (PriceAlertMatrix.Spot spot in spots)
            {
                Item item;
                if (!_items.TryGetValue(spot.Key, out item))
                {
                    item = new Item { Key = spot.Key };
                    _items[spot.Key] = item;
                }

                seen.Add(spot.Key);
                // Every spot came from a picked dot, so this lookup always finds its key.
                item.Dot = byKey[spot.Key];
                item.Leaving = false;
                item.TrueX = spot.X;
                item.TrueY = spot.Y;
                item.TX = spot.TagX;
                item.TY = spot.TagY;
                item.TW = spot.Width;
                item.TH = spot.Height;
                item.Level = spot.Level;
            }

            // A key missing from this step is marked leaving rather than removed, so it can fade
            // out at its last position.
            foreach (Item item in _items.Values)
            {
                if (!seen.Contains(item.Key))
                {
                    item.Leaving = true;
                }
            }

            // The list is copied because fully faded items are removed from _items inside the
            // loop.
            foreach (Item item in _items.Values.ToList())
            {
                // A new item takes its target at once, with no slide in from the origin, and fades
                // in from zero unless snapping; a snap puts every item straight at its target and
                // final opacity.
                if (!item.Placed || snap)
                {
                    item.X = item.TX;
                    item.Y = item.TY;
                    item.W = item.TW;
                    item.H = item.TH;
                    item.Alpha = item.Leaving ? 0.0 : 1.0;
                    if (!item.Placed && !snap)
                    {
                        item.Alpha = 0.0;
                    }

                    item.Placed = true;
                    moving = true;
                }
                else if (!item.Leaving)
                {
                    moving |= Ease(ref item.X, item.TX);
                    moving |= Ease(ref item.Y, item.TY);
                    moving |= Ease(ref item.W, item.TW);
                    moving |= Ease(ref item.H, item.TH);
                }

                double target = item.Leaving ? 0.0 : 1.0;
                if (item.Alpha != target)
                {
                    double delta = target - item.Alpha;
                    // Opacity covers 30% of the remaining gap each frame and snaps once the gap is
                    // under 0.04: from 0 it goes 0.3, 0.51, 0.657, and so on.
                    item.Alpha = (Math.Abs(delta) < 0.04 || snap) ? target : item.Alpha + (delta * 0.3);
                    moving = true;
                }

                // An item is dropped only after its fade has reached zero, so a key that comes
                // back before then reuses its item and position.
                if (item.Leaving && item.Alpha <= 0.0)
                {
                    _items.Remove(item.Key);
                }
            }

            // Sorted by descending distance, so the dots closest to their price are drawn last and
            // end up on top; ordinal key order keeps ties stable from frame to frame.
            List<Item> drawn = _items.Values.OrderByDescending(i => { return Math.Abs(i.Dot.Percent); }).ThenBy(i => { return i.Key; }, StringComparer.Ordinal).ToList();
            // A change in the item count forces a repaint even when nothing eased.
            bool refit = moving || drawn.Count != _drawn.Count;
            _drawn = drawn;
            // Hover is recomputed against the new positions, because a tag can move under a mouse
            // that is standing still.
            UpdateHover();

            // While a near ring pulses, repaint ten times a second; otherwise
            // once a second unless something moved.
            bool near = _drawn.Any((i) => { return !i.Leaving && i.Dot.Near; });
            // The throttle compares wall-clock UTC time, not Clock, so a test clock does not
            // change how often the element repaints.
            if (refit || (near ? (DateTime.UtcNow - _lastRender) >= TimeSpan.FromMilliseconds(100.0) : (DateTime.UtcNow - _lastRender) >= TimeSpan.FromSeconds(1.0)))
            {
                _lastRender = DateTime.UtcNow;
                InvalidateVisual();
            }
        }

        /// <summary>One frame of easing toward <paramref name="target"/>.</summary>
        /// <returns>True while anything moved.</returns>
        private static bool Ease(ref double value, double target)
        {
            // Each frame covers 30% of the remaining distance, and the value lands exactly on the
            // target once it is within 0.15 px. A 10 px gap becomes 7, 4.9, 3.43 and so on.
            double delta = target - value;
            if (Math.Abs(delta) < 0.15)
            {
                value = target;
                // A value that is already on target reports no motion, so a still picture stops
                // forcing repaints.
                return delta != 0.0;
            }

            value = value + (delta * 0.3);
            return true;
        }

        /// <summary>The topmost dot whose marker is under <paramref name="point"/>.</summary>
        private Item HitTest(Point point)
        {
            // Later dots were drawn on top, so they win the overlap.
            for (int i = _drawn.Count - 1; i >= 0; i--)
            {
                // Items in _drawn run from farthest to nearest, so walking backwards tests the
                // nearest dot, the one drawn on top, first.
                Item item = _drawn[i];
                if (item.Leaving)
                {
                    continue;
                }

                // The hit box is at least RightPad (14 px) wide and tall, plus 1 px each side, so
                // a small level-3 dot stays easy to hit. A 9 px dot gets halfW = 8.
                double halfW = Math.Max(item.W, RightPad) / 2.0 + 1.0;
                double halfH = Math.Max(item.H, RightPad) / 2.0 + 1.0;
                if (Math.Abs(point.X - item.X) <= halfW && Math.Abs(point.Y - item.Y) <= halfH)
                {
                    return item;
                }
            }

            return null;
        }

        private void UpdateHover()
        {
            if (!_mouseIn)
            {
                return;
            }

            Item item = HitTest(_mouse);
            string next = item == null ? null : item.Key;
            // The cursor is set on every call, even when the hovered key has not changed.
            Cursor = item == null ? null : Cursors.Hand;
            if (next == _hoverKey)
            {
                return;
            }

            _hoverKey = next;
            InvalidateVisual();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            _mouse = e.GetPosition(this);
            _mouseIn = true;
            UpdateHover();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _mouseIn = false;
            Cursor = null;
            if (_hoverKey != null)
            {
                _hoverKey = null;
                InvalidateVisual();
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            // The dot gets its double-click on the second press. The releases still go through
            // OnMouseLeftButtonUp, so the host also sees the single clicks.
            if (e.ClickCount == 2 && DoubleClickAt(e.GetPosition(this)))
            {
                e.Handled = true;
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Clicks are reported on release and always marked handled, whether they hit a dot or
            // the background.
            e.Handled = true;
            ClickAt(e.GetPosition(this), Keyboard.Modifiers);
        }

        protected override void OnPreviewMouseRightButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseRightButtonDown(e);
            // The preview event is used, and left unhandled, so the view learns which dot was
            // pressed before its own right-click handling runs.
            RightClickAt(e.GetPosition(this));
        }

        /// <summary>Reports a click at <paramref name="point"/> on a dot or on the background.</summary>
        public void ClickAt(Point point, ModifierKeys keys)
        {
            Item item = HitTest(point);
            if (item == null)
            {
                BackgroundClicked?.Invoke(keys);
                return;
            }

            DotClicked?.Invoke(item.Dot.Row, keys);
        }

        /// <summary>Reports a double click; true if a dot was under the point.</summary>
        public bool DoubleClickAt(Point point)
        {
            Item item = HitTest(point);
            if (item == null)
            {
                return false;
            }

            DotDoubleClicked?.Invoke(item.Dot.Row);
            return true;
        }

        /// <summary>Reports a dot pressed with the secondary button.</summary>
        public void RightClickAt(Point point)
        {
            Item item = HitTest(point);
            if (item == null)
            {
                return;
            }

            DotRightClicked?.Invoke(item.Dot.Row);
        }

        /// <summary>
        /// Theme brushes come from resources, with a fixed colour used when a key is missing or not
        /// a brush.
        /// </summary>
        private Brush Token(string key, Color fallback)
        {
            return TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
        }

        /// <summary>A solid brush's colour, or the fallback for any other brush.</summary>
        private static Color ColorOf(Brush brush, Color fallback)
        {
            var solid = brush as SolidColorBrush;
            if (solid != null)
            {
                return solid.Color;
            }

            return fallback;
        }

        /// <summary>A frozen copy of a brush at the given opacity.</summary>
        private static Brush Faded(Brush brush, double opacity)
        {
            // The copy keeps the shared resource brush unchanged, and freezing the copy lets pens
            // built on it be frozen as well.
            Brush copy = brush.CloneCurrentValue();
            copy.Opacity = opacity;
            copy.Freeze();
            return copy;
        }

        /// <summary>A pen over a brush, frozen as the brush is.</summary>
        private static Pen PenOf(Brush brush, double thickness, double[] dashes = null)
        {
            var pen = new Pen(brush, thickness);
            if (dashes != null)
            {
                pen.DashStyle = new DashStyle(dashes, 0.0);
            }

            // A pen can only be frozen when its brush is frozen; a pen over a live brush stays
            // unfrozen.
            if (brush.IsFrozen)
            {
                pen.Freeze();
            }

            return pen;
        }

        protected override void OnRender(DrawingContext dc)
        {
            UpdateMetrics();
            UpdatePlot();
            double width = ActualWidth;
            double height = ActualHeight;

            Brush surface = Token("SurfaceBrush", Colors.Black);
            Brush text = Token("TextBrush", Colors.White);
            Brush muted = Token("TextMutedBrush", Colors.Gray);
            Brush dim = Token("TextDimBrush", Colors.Gray);
            Brush line = Token("LineBrush", Colors.Gray);
            Brush lineHover = Token("LineHoverBrush", Colors.Gray);
            Brush chrome = Token("ChromeBrush", Colors.Black);
            Brush inset = Token("InsetBrush", Colors.Black);
            Brush accent = Token("AccentBrush", Color.FromRgb(0x4e, 0xc9, 0xb0));
            Brush accentFg = Token("AccentFgBrush", Colors.Black);
            Brush gain = Token("GainBrush", Colors.Green);
            Brush loss = Token("LossBrush", Colors.Red);
            Brush grid = Token("GridLineBrush", Color.FromArgb(42, 255, 255, 255));

            // The host paints nothing behind this element.
            dc.DrawRectangle(surface, null, new Rect(0, 0, width, height));

            if (_plot.Width < 40.0 || _plot.Height < 40.0)
            {
                return;
            }

            // Rounding and then adding 0.5 puts the 1 px zero guide on a pixel centre, so it draws
            // crisp. Step's mid is the unrounded middle, so the two can differ by up to half a
            // pixel.
            double zero = Math.Round(_plot.Top + (_plot.Height / 2.0)) + 0.5;
            double half = _plot.Height / 2.0;

            // Caption
            string[] captions = PriceAlertMatrix.Summaries(_picked, _closest, _within);
            double captionWidth = Math.Max(40.0, width - CaptionLeft - 12.0);
            FormattedText caption = null;
            foreach (string candidate in captions)
            {
                // The captions are tried in order and the first that fits is kept. If none fits,
                // the last is drawn, cut with an ellipsis.
                caption = Format(candidate, 11.0 * _fontScale, muted);
                if (caption.Width <= captionWidth)
                {
                    break;
                }
            }

            if (caption != null)
            {
                caption.MaxTextWidth = captionWidth;
                caption.MaxLineCount = 1;
                caption.Trimming = TextTrimming.CharacterEllipsis;
                dc.DrawText(caption, new Point(CaptionLeft, TopPad + (CaptionHeight - caption.Height) / 2.0));
            }

            // The plot's frame, its percent colours, and its guides.
            Rect frame = _plot;
            Pen frameLine = PenOf(line, 1.0);
            dc.DrawRoundedRectangle(inset, frameLine, frame, 6.0, 6.0);
            // The clip keeps the hazes, guides, rings and tags inside the rounded frame. It is
            // popped only after the tags have been drawn.
            dc.PushClip(new RectangleGeometry(frame, 6.0, 6.0));

            Color gainHaze = ColorOf(gain, Colors.Green);
            Color lossHaze = ColorOf(loss, Colors.Red);
            // The gain haze starts at alpha 56 on the zero line and fades to clear at the top
            // edge; the loss haze mirrors it below.
            var above = new LinearGradientBrush { StartPoint = new Point(0.0, 1.0), EndPoint = new Point(0.0, 0.0) };
            above.GradientStops.Add(new GradientStop(Color.FromArgb(56, gainHaze.R, gainHaze.G, gainHaze.B), 0.0));
            above.GradientStops.Add(new GradientStop(Color.FromArgb(0, gainHaze.R, gainHaze.G, gainHaze.B), 1.0));
            above.Freeze();
            var below = new LinearGradientBrush { StartPoint = new Point(0.0, 0.0), EndPoint = new Point(0.0, 1.0) };
            below.GradientStops.Add(new GradientStop(Color.FromArgb(56, lossHaze.R, lossHaze.G, lossHaze.B), 0.0));
            below.GradientStops.Add(new GradientStop(Color.FromArgb(0, lossHaze.R, lossHaze.G, lossHaze.B), 1.0));
            below.Freeze();
            dc.DrawRectangle(above, null, new Rect(frame.Left, frame.Top, frame.Width, Math.Max(0.0, zero - frame.Top)));
            dc.DrawRectangle(below, null, new Rect(frame.Left, zero, frame.Width, Math.Max(0.0, frame.Bottom - zero)));
            // The band appears only when the scale exceeds half a percent; otherwise it would
            // cover the whole plot.
            if (_scale > 0.5)
            {
                // The band within half a percent of the current price.
                double falls = ((0.5 / _scale) * half);
                dc.DrawRectangle(Faded(accent, 0.13), null, new Rect(frame.Left, zero - falls, frame.Width, falls * 2.0));
                string signed = "within " + 0.5.ToString("0.#", CultureInfo.InvariantCulture) + "%";
                FormattedText axis = Format(signed, 9.0 * _fontScale, dim);
                // The band's label is drawn only when the band is taller than the text and the
                // plot is wider than 220 px.
                if ((falls * 2.0) >= axis.Height + 2.0 && frame.Width > 220.0)
                {
                    dc.DrawText(axis, new Point(frame.Right - axis.Width - 8.0, zero - falls + 1.0));
                }
            }

            // Axis labels are collected now and drawn after the clip.
            var axisText = new List<KeyValuePair<FormattedText, Point>>();
            bool fullAxis = (frame.Height >= 150.0);

            foreach (KeyValuePair<double, string> mark in PriceAlertMatrix.PercentLabels(_scale, fullAxis))
            {
                double yCoord = Math.Round(zero - (mark.Key * half)) + 0.5;
                // Dotted guides are drawn only for marks strictly between the zero line and the
                // edges; the zero line and frame edges get their own strokes.
                if (mark.Key != 0.0 && Math.Abs(mark.Key) < 1.0)
                {
                    dc.DrawLine(PenOf(grid, 1.0, dashes: new double[] { 1.0, 3.0 }), new Point(frame.Left, yCoord), new Point(frame.Right, yCoord));
                }

                FormattedText label = Format(mark.Value, 9.5 * _fontScale, mark.Key == 0.0 ? text : dim, bold: mark.Key == 0.0);
                // The label is clamped so it stays inside the frame vertically even for a mark on
                // an edge.
                double top = Math.Max(frame.Top, Math.Min(frame.Bottom - label.Height, yCoord - (label.Height / 2.0)));
                axisText.Add(new KeyValuePair<FormattedText, Point>(label, new Point(frame.Left - 6.0 - label.Width, top)));
            }

            // Now is placed first: it sits at the right end and claims its
            // space before any time label.
            double swept = double.MaxValue;
            FormattedText now = Format("now", 9.5 * _fontScale, text, bold: true);
            // "now" is centred on the plot's right edge, and its left side becomes the first limit
            // the time labels must stay clear of.
            axisText.Add(new KeyValuePair<FormattedText, Point>(now, new Point(frame.Right - now.Width / 2.0, frame.Bottom + 4.0)));
            swept = frame.Right - now.Width / 2.0;

            double mark_width = 38.0 * _fontScale;
            var ticks = PriceAlertMatrix.Ticks(_window, frame.Width, mark_width);
            int last = ticks.Count - 1;
            // With two or more ticks, " ago" goes on the last label only when the gap between the
            // last two ticks exceeds 66 px × font scale. With fewer ticks, it needs a plot wider
            // than 120 px.
            bool oldestAgo = ticks.Count < 2
                ? (frame.Width > 120.0)
                : ((frame.Width * (PriceAlertMatrix.TimeShare(ticks[last], _window) - PriceAlertMatrix.TimeShare(ticks[last - 1], _window)))) > (66.0 * _fontScale);
            for (int i = 0; i < ticks.Count; i++)
            {
                double xCoord = Math.Round(PriceAlertMatrix.TimeX(ticks[i], _window, frame.Left, frame.Right)) + 0.5;
                dc.DrawLine(PenOf(grid, 1.0, dashes: new double[] { 1.0, 3.0 }), new Point(xCoord, frame.Top), new Point(xCoord, frame.Bottom));
                FormattedText stamp = Format(PriceAlertMatrix.ShortSpan(ticks[i]) + ((oldestAgo && i == ticks.Count - 1) ? " ago" : ""), 9.5 * _fontScale, dim);
                // A label may start at most 8 px left of the frame.
                double left = Math.Max(frame.Left - 8.0, xCoord - (stamp.Width / 2.0));
                // A label is kept only when it ends 6 px or more before the left side of the last
                // label kept, and then it becomes the new limit. Labels that would collide are
                // dropped, never moved.
                if (left + stamp.Width + 6.0 <= swept)
                {
                    axisText.Add(new KeyValuePair<FormattedText, Point>(stamp, new Point(left, frame.Bottom + 4.0)));
                    swept = left;
                }
            }

            // The guides under the dots: the frame edge, the zero line, now.
            dc.DrawLine(PenOf(grid, 1.0), new Point(Math.Round(frame.Right) - 0.5, frame.Top), new Point(Math.Round(frame.Right) - 0.5, frame.Bottom));
            dc.DrawLine(PenOf(Faded(text, 0.6), 1.5), new Point(frame.Left, zero), new Point(frame.Right, zero));
            FormattedText priceNow = Format("price now", 9.0 * _fontScale, dim);
            dc.DrawText(priceNow, new Point(frame.Left + 6.0, zero - priceNow.Height - 1.0));

            // The direction legends, on a wide enough plot, each drawn only
            // where no visible tag covers it.
            if (frame.Width > 150.0)
            {
                FormattedText above_legend = Format("▲ price has to rise to", 9.5 * _fontScale, dim);
                FormattedText below_legend = Format("▼ price has to fall to", 9.5 * _fontScale, dim);
                var legendAt = new Point(frame.Left + 8.0, frame.Top + 5.0);
                var legendBelow = new Point(frame.Left + 8.0, frame.Bottom - below_legend.Height - 5.0);

                var aboveRegion = new Rect(legendAt, new Size(above_legend.Width, above_legend.Height));
                var belowRegion = new Rect(legendBelow, new Size(below_legend.Width, below_legend.Height));
                aboveRegion.Inflate(3.0, 2.0);
                belowRegion.Inflate(3.0, 2.0);
                bool aboveFree = true;
                bool belowFree = true;
                foreach (Item item in _drawn)
                {
                    // Only tags more than 30% opaque hide a legend, so a tag that is fading in or
                    // out does not make it flicker.
                    if (item.Alpha <= 0.3)
                    {
                        continue;
                    }

                    var dot = new Rect(item.X - (item.W / 2.0), item.Y - (item.H / 2.0), item.W, item.H);
                    if (dot.IntersectsWith(aboveRegion))
                    {
                        aboveFree = false;
                    }

                    if (dot.IntersectsWith(belowRegion))
                    {
                        belowFree = false;
                    }
                }

                if (aboveFree)
                {
                    dc.DrawText(above_legend, legendAt);
                }

                if (belowFree)
                {
                    dc.DrawText(below_legend, legendBelow);
                }
            }

            // Each tag's connector to its anchor on the zero line.
            Pen connector = PenOf(Faded(muted, 0.45), 1.0);
            Brush anchor = Faded(muted, 0.8);
            foreach (Item item in _drawn)
            {
                // Tags 2% opaque or less are skipped; a leaving item stays in _drawn until its
                // alpha reaches zero.
                if (item.Alpha <= 0.02)
                {
                    continue;
                }

                dc.PushOpacity(item.Alpha);
                // The connector runs from the dot's true time position on the zero line to the
                // tag's current eased position.
                dc.DrawLine(connector, new Point(item.TrueX, zero), new Point(item.X, item.Y));
                dc.DrawEllipse(anchor, null, new Point(item.TrueX, zero), 2.5, 2.5);
                dc.Pop();
            }

            // phase runs from 0 to 1 over each 1600 ms; pulse follows a sine wave between 0 and 1
            // over the same period. Both come from wall-clock UTC, not Clock.
            double phase = (DateTime.UtcNow.Ticks % PhaseLength.Ticks) / (double)PhaseLength.Ticks;
            double pulse = 0.5 + (0.5 * Math.Sin(phase * 2.0 * Math.PI));
            // Painting order: plain tags, then selected ones, then the hovered one, so the hovered
            // tag is never covered.
            foreach (Item item in _drawn.Where(i => { return !_selected.Contains(i.Key) && i.Key != _hoverKey; })
                 .Concat(_drawn.Where(i => { return _selected.Contains(i.Key) && i.Key != _hoverKey; }))
                 .Concat(_drawn.Where(i => { return i.Key == _hoverKey; })))
            {
                if (item.Alpha <= 0.02)
                {
                    continue;
                }

                dc.PushOpacity(item.Alpha);
                DrawTag(dc, item, phase, pulse, text, muted, line, lineHover, chrome, accent, accentFg, gain, loss);
                dc.Pop();
            }

            // This pops the plot clip pushed after the frame was drawn.
            dc.Pop();

            // Axis text is drawn after the clip is popped.
            foreach (KeyValuePair<FormattedText, Point> label in axisText)
            {
                // These labels sit in the gutter and the axis row, outside the clipped frame.
                dc.DrawText(label.Key, label.Value);
            }

            // Why nothing is shown, centred a little above the plot's middle.
            string empty = EmptyText;
            if (empty != null)
            {
                double noteWidth = Math.Max(40.0, Math.Min(420.0, frame.Width - 40.0));
                FormattedText note = Format(empty, CaptionLeft * _fontScale, muted);
                note.MaxTextWidth = noteWidth;
                note.TextAlignment = TextAlignment.Center;
                double noteX = frame.Left + ((frame.Width - noteWidth) / 2.0);
                double noteY = frame.Top + ((frame.Height - note.Height) / 2.0) - (frame.Height * 0.18);
                Brush wellBrush = Faded(chrome, 0.92);
                dc.DrawRoundedRectangle(wellBrush, PenOf(line, 1.0), new Rect(noteX - 14.0, noteY - 10.0, noteWidth + 28.0, note.Height + 20.0), 8.0, 8.0);
                dc.DrawText(note, new Point(noteX, noteY));
            }

            // The hovered tag's card, drawn last, over everything.
            Item open = _hoverKey == null ? null : _drawn.FirstOrDefault(i => { return i.Key == _hoverKey && !i.Leaving; });
            if (open != null)
            {
                DrawCard(dc, open, chrome, lineHover, text, muted);
            }
        }

        private void DrawTag(DrawingContext dc, Item item, double phase, double pulse, Brush text, Brush muted, Brush line, Brush lineHover, Brush chrome, Brush accent, Brush accentFg, Brush gain, Brush loss)
        {
            PriceAlertMatrix.Dot dot = item.Dot;
            bool selected = _selected.Contains(item.Key);
            bool hot = (item.Key == _hoverKey);
            bool near = dot.Near;
            bool newlyFired = dot.JustFired;
            bool settled = dot.Settled;
            // Settled dots are coloured by state: gain for triggered, loss for invalidated, muted
            // for anything else.
            bool expired = settled && (dot.State == PriceAlertState.Expired);
            Brush stateColour = !settled ? null : ((dot.State == PriceAlertState.Triggered) ? gain : (dot.State == PriceAlertState.Invalidated) ? loss : muted);

            Point at = new Point(item.X, item.Y);
            double width = item.W;
            double height = item.H;
            Rect body = new Rect(at.X - (width / 2.0), at.Y - (height / 2.0), width, height);

            // Level 2 tags get small fixed corners; the others are pills.
            double corner = (item.Level >= 3) ? height / 2.0 : (item.Level == 2 ? 4.0 : height / 2.0);

            // Rings behind the tag: a widening one when just fired, a pulsing
            // one when near.
            if (newlyFired)
            {
                // The just-fired ring widens from 2 to 14 px over each phase while its opacity
                // falls from 1 to 0.
                double grow = 2.0 + (phase * 12.0);
                Rect ring = new Rect(body.X - grow, body.Y - grow, body.Width + (grow * 2.0), body.Height + (grow * 2.0));
                dc.DrawRoundedRectangle(null, PenOf(Faded(gain, 1.0 - phase), 2.0), ring, corner + grow, corner + grow);
            }
            else if (near)
            {
                // The near ring swings between 2 and 5 px out, and is most opaque, 0.5, when it is
                // tightest.
                double grow = 2.0 + (pulse * 3.0);
                Rect ring = new Rect(body.X - grow, body.Y - grow, body.Width + (grow * 2.0), body.Height + (grow * 2.0));
                dc.DrawRoundedRectangle(null, PenOf(Faded(accent, 0.15 + (0.35 * (1.0 - pulse))), 2.0), ring, corner + grow, corner + grow);
            }

            if (dot.Row.Surfed)
            {
                // A gold outline marks a surfed row.
                Brush goldBrush = Token("SurfGoldBrush", Color.FromRgb(0xe0, 0xa8, 0x20));
                dc.DrawRoundedRectangle(null, PenOf(goldBrush, 2.0), new Rect(body.X - 3, body.Y - 3, body.Width + 6, body.Height + 6), corner + 3, corner + 3);
            }

            // The tag itself.
            Brush fill = (selected ? accent : (newlyFired ? Faded(gain, 0.28) : (settled && !expired ? Faded(stateColour, 0.20) : chrome)));
            Brush edge = selected ? accent : (newlyFired ? gain : settled ? (hot ? text : stateColour) : near ? accent : hot ? text : lineHover);
            double[] dash = dot.Passed ? new[] { 2.0, 1.5 } : null;
            Pen pen = PenOf(edge, (near || newlyFired || selected || hot) ? 1.5 : 1.0, dash);

            // At level 3 and above only a dot is drawn, with no text and no surrounding body. The
            // rings and the gold outline above are still drawn.
            if (item.Level >= 3)
            {
                Brush dotFill = selected ? accent : newlyFired ? gain : settled ? stateColour : near ? accent : muted;
                dc.DrawEllipse(dotFill, hot ? PenOf(text, 1.5) : null, at, hot ? 5.5 : 4.5, hot ? 5.5 : 4.5);
                return;
            }

            dc.DrawRoundedRectangle(fill, pen, body, corner, corner);

            string label = PriceAlertMatrix.TagText(dot.Symbol, dot.Percent, item.Level, settled);
            Brush labelBrush = selected ? accentFg : expired ? muted : text;
            FormattedText caption = Format(label, TagFontSize(item.Level), labelBrush, bold: true);
            // At level 0 the label starts with the symbol; only what follows is restyled, so the
            // symbol stands out.
            if (item.Level == 0 && label.Length > dot.Symbol.Length)
            {
                // At level 0 the text after the symbol is muted and not bold.
                int split = dot.Symbol.Length;
                caption.SetForegroundBrush(selected ? accentFg : muted, split, label.Length - split);
                caption.SetFontWeight(FontWeights.Normal, split, label.Length - split);
            }

            dc.DrawText(caption, new Point(at.X - (caption.Width / 2.0), at.Y - (caption.Height / 2.0)));
        }

        /// <summary>The hover card: the lines describing the dot under the cursor.</summary>
        private void DrawCard(DrawingContext dc, Item item, Brush chrome, Brush lineHover, Brush text, Brush muted)
        {
            var lines = PriceAlertMatrix.CardLines(item.Dot, Clock());

            // The same ellipsis the captions get: a long description or a full
            // result line must not run off a card that clamps at the pane's own
            // width.
            double cardWidth = Math.Max(120.0, Math.Min(340.0, ActualWidth - 16.0));
            var measured = new List<FormattedText>();
            for (int i = 0; i < lines.Count; i++)
            {
                double size = ((i == 0) ? 12.5 : 11.0) * _fontScale;
                Brush brush = (i == 0) ? text : (i == 1 ? text : muted);
                FormattedText one = Format(lines[i], size, brush, bold: (i == 0));
                one.MaxTextWidth = cardWidth - 20.0;
                one.MaxLineCount = 1;
                one.Trimming = TextTrimming.CharacterEllipsis;
                measured.Add(one);
            }

            // The card shrinks to its widest line plus padding; with no lines Max would throw, so
            // CardLines has to return at least one.
            double width = Math.Min(cardWidth, measured.Max(r => { return r.Width; }) + 20.0);
            double height = measured.Sum(r => { return r.Height; }) + 16.0 + ((measured.Count - 1) * 2);

            // Beside the dot, inside the pane: to the right unless that would
            // run off the element, in which case to the left.
            double left = item.X + (item.W / 2.0) + 10.0;
            // The card flips to the left of the tag when the right side would cross the 6 px
            // margin, then is clamped so it stays inside the element.
            if (left + width > ActualWidth - 6.0)
            {
                left = item.X - (item.W / 2.0) - 10.0 - width;
            }

            left = Math.Max(6.0, Math.Min(ActualWidth - width - 6.0, left));
            double top = Math.Max(6.0, Math.Min(ActualHeight - height - 6.0, item.Y - (height / 2.0)));
            Rect card = new Rect(left, top, width, height);

            // A shadow offset 2 px right and 3 px down is drawn before the card.
            dc.DrawRoundedRectangle(Faded(Token("BgBrush", Colors.Black), 0.5), null, new Rect(card.X + 2, card.Y + 3, card.Width, card.Height), 8.0, 8.0);
            dc.DrawRoundedRectangle(chrome, PenOf(lineHover, 1.0), card, 8.0, 8.0);

            double y = card.Y + 8.0;
            foreach (FormattedText one in measured)
            {
                dc.DrawText(one, new Point(card.X + 10.0, y));
                y += one.Height + 2.0;
            }
        }

        public sealed class TagInfo
        {
            public string Key;
            public string Symbol;
            public int Level;
            public double X;
            public double Y;
            public double Width;
            public double Height;
            public double TrueX;
            public bool Near;
            public bool JustFired;
            public bool Selected;
            public bool Passed;
            public bool Settled;
            public PriceAlertState State;
            public double Percent;
        }
    }
}
