/*
 * Draws a candlestick price chart as a WPF element and paints everything directly in OnRender from
 * state held in fields. SetData supplies the candles, levels, fills, placeholder text and window
 * size, and the toggle properties turn overlays on or off. Changing any of these only records the
 * value and calls InvalidateVisual, so all geometry is worked out again on the next render.
 * OnRender picks the visible slice from the scroll anchor and fits the price range, widening it
 * for a value-area POC. It then paints in a fixed order: grid, session shading, day and open/close
 * lines, value area, regression, VWAP, candles, time marks, levels, POC pill, fills, last-price
 * tag and crosshair. Mouse panning uses the slot width and plot width stored by the last render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.HollyV2
{
    /// Professional candlestick chart: OHLC candles with wicks and green/red semantic
    /// color, right-edge last-price tag, dotted crosshair with value + time readouts,
    /// time-boundary drop lines, trading-session shading separating pre-market and
    /// regular hours on a 24-hour timeline, and horizontal price levels (from alert
    /// triggers) with labels.
    public sealed class HollyCandleChart : FrameworkElement
    {
        /// <summary>
        /// Full series. Time lookups (FindLastIndex on Time) and the right-aligned slice treat it
        /// as ordered oldest first.
        /// </summary>
        private List<HollyCandle> _candles = new List<HollyCandle>();
        private List<HollyLevel> _levels = new List<HollyLevel>();
        private List<HollyFill> _fills = new List<HollyFill>();
        private string _emptyText = "Click a signal for chart";
        /// <summary>
        /// Number of candle slots across the plot, at least 2 after SetData. Slot width is plotW
        /// divided by this even when fewer candles exist, so a short series sits against the right
        /// edge.
        /// </summary>
        private int _window = 64;
        private bool _daily;
        /// <summary>
        /// Last mouse position in element coordinates; null after the mouse leaves. The crosshair
        /// is drawn only while it falls inside the plot.
        /// </summary>
        private Point? _hover;
        /// <summary>
        /// Theme scale factor, refreshed at the start of each render. Font sizes and axis sizes are
        /// multiplied by it.
        /// </summary>
        private double _scale = 1d;
        private bool _showValueArea;
        private List<HollyCandle> _profileCandles = new List<HollyCandle>();
        /// <summary>
        /// Slot width in pixels from the last render, used as the divisor when a drag is turned
        /// into candles. Starting at MaxSlot gives a drag before the first render a divisor.
        /// </summary>
        private double _scaleSlot = MaxSlot;
        // Volume-at-price profile. Default is the visible window — it sizes the box to
        // the candles on screen. Opt-in: the selected trading session or pure
        // time-weighted.
        public bool ShowValueArea
        {
            get { return _showValueArea; }
            set
            {
                // An unchanged value returns early, so repeated sets don't trigger redraws.
                if (_showValueArea == value) return;
                _showValueArea = value;
                InvalidateVisual();
            }
        }
        /// <summary>
        /// When true the profile counts each candle as weight 1 instead of its volume; passed to
        /// ValueArea as byTime.
        /// </summary>
        private bool _valueAreaByTime;
        public bool ValueAreaByTime
        {
            get { return _valueAreaByTime; }
            set
            {
                if (_valueAreaByTime == value) return;
                _valueAreaByTime = value;
                InvalidateVisual();
            }
        }
        /// <summary>
        /// Limits the profile to candles at or after SessionStart. OnRender applies it only on
        /// intraday charts that have SessionStart set.
        /// </summary>
        private bool _valueAreaSession;
        public bool ValueAreaSession
        {
            get { return _valueAreaSession; }
            set
            {
                if (_valueAreaSession == value) return;
                _valueAreaSession = value;
                InvalidateVisual();
            }
        }
        /// <summary>
        /// Cutoff for the session profile: candles whose Time is at or after it are measured.
        /// </summary>
        private DateTime? _sessionStart;
        public DateTime? SessionStart
        {
            get { return _sessionStart; }
            set
            {
                if (_sessionStart == value) return;
                _sessionStart = value;
                InvalidateVisual();
            }
        }
        // Candles for the session profile and VWAP; when empty the chart's own
        // candles are used.
        public List<HollyCandle> ProfileCandles
        {
            get { return _profileCandles; }
            set
            {
                // Null is stored as an empty list, so renders can test Count without a null check.
                _profileCandles = value ?? new List<HollyCandle>();
                InvalidateVisual();
            }
        }
        private bool _showRegression;
        public bool ShowRegression
        {
            get { return _showRegression; }
            set
            {
                if (_showRegression == value) return;
                _showRegression = value;
                InvalidateVisual();
            }
        }
        private bool _showVwap;
        public bool ShowVwap
        {
            get { return _showVwap; }
            set
            {
                if (_showVwap == value) return;
                _showVwap = value;
                InvalidateVisual();
            }
        }
        /// <summary>
        /// The profile splits the min-to-max price range into this many equal-height buckets.
        /// </summary>
        private const int ValueAreaBuckets = 64;
        /// <summary>
        /// The value area grows around the POC until it holds this fraction of the total weight.
        /// </summary>
        private const double ValueAreaShare = 0.7;
        /// <summary>
        /// The other 75% is spread over the open-close body only, so body prices collect more
        /// weight than wick-only prices.
        /// </summary>
        private const double WickShare = 0.25; // wicks get a minority of a candle's weight

        /// VP, POC, and VAH/VAL: the value area is where price <i>spent time or
        /// traded</i>, and the POC the bucket that carried the most. Weighted by volume,
        /// or by candle count when byTime is set; each candle's weight is spread over its
        /// wick range and, for the larger share, its body.
        public static Tuple<double, double, double> ValueArea(List<HollyCandle> candles, bool byTime)
        {
            // Returns null for no candles, a flat range or no positive total weight. Otherwise
            // Item1 is the value-area low, Item2 the high and Item3 the POC bucket's midpoint.
            if (candles == null || candles.Count == 0) return null;
            double min = candles.Min(c => c.Low), max = candles.Max(c => c.High);
            if (max <= min) return null;
            // The 70% target is measured against this total: the candle count in time mode, the
            // summed volume otherwise.
            double total = byTime ? candles.Count : candles.Sum(c => c.Volume);
            if (total <= 0d) return null;
            // Bucket height; for example a range of 100 to 116 gives 16 / 64 = 0.25 per bucket.
            double height = (max - min) / ValueAreaBuckets;
            double[] buckets = new double[ValueAreaBuckets];
            foreach (HollyCandle c in candles)
            {
                double weight = byTime ? 1d : c.Volume;
                if (weight <= 0d) continue;
                // The wick share covers the whole low-high range, body included. Example with min
                // 100, height 0.25 and volume 1000, low 100, high 102, open 100.5, close 101.5:
                // 250 is spread over buckets 0 to 8 (27.8 each) and 750 over buckets 2 to 6 (150
                // each).
                Spread(buckets, min, height, c.Low, c.High, weight * WickShare);
                Spread(buckets, min, height, Math.Min(c.Open, c.Close), Math.Max(c.Open, c.Close), weight * (1d - WickShare));
            }
            int poc = 0;
            // Only a strictly larger bucket replaces the POC, so on a tie the lowest-priced bucket
            // wins.
            for (int i = 1; i < ValueAreaBuckets; i++) if (buckets[i] > buckets[poc]) poc = i;
            // No bucket received weight, so there is no POC to report.
            if (buckets[poc] <= 0d) return null;
            double target = total * ValueAreaShare, acquired = buckets[poc];
            int lo = poc, hi = poc;
            // Grows the area one bucket at a time toward the heavier neighbour. It stops at the
            // target or once both ends of the bucket array are reached.
            while (acquired < target && (lo > 0 || hi < ValueAreaBuckets - 1))
            {
                // A side that has run out reads -1. Real buckets are at least 0, so the exhausted
                // side never wins; when both neighbours are equal the area grows downward.
                double down = lo > 0 ? buckets[lo - 1] : -1d, up = hi < ValueAreaBuckets - 1 ? buckets[hi + 1] : -1d;
                if (up > down) acquired += buckets[++hi];
                else acquired += buckets[--lo];
            }
            // The low edge is the bottom of bucket lo, the high edge the top of bucket hi, and the
            // POC the bucket centre. With min 100, height 0.25, lo 2, hi 6 and poc 4 this gives
            // 100.5, 101.75 and 101.125.
            return Tuple.Create(min + lo * height, min + (hi + 1) * height, min + (poc + 0.5d) * height);
        }
        // Spreads a weight evenly over the buckets a price range touches; prices outside
        // the bucket range are clamped to the first or last bucket.
        private static void Spread(double[] buckets, double min, double height, double low, double high, double weight)
        {
            if (weight <= 0d) return;
            // The cast truncates. The range maximum maps to index 64 and is clamped to 63; a price
            // below min gives a negative index that is clamped to 0.
            int first = Clamp((int)((low - min) / height)), last = Clamp((int)((high - min) / height));
            // The weight is split equally across every bucket from first to last inclusive; a
            // range inside one bucket puts all of it there.
            double share = weight / (last - first + 1);
            for (int b = first; b <= last; b++) buckets[b] += share;
        }

        private static int Clamp(int bucket) => Math.Max(0, Math.Min(ValueAreaBuckets - 1, bucket));
        /// <summary>
        /// True while the view is pinned to a past candle time rather than following the newest
        /// candle.
        /// </summary>
        public bool ScrolledBack => _scrollAnchor != null;
        /// <summary>
        /// ResetScroll and SetEnd raise this when ScrolledBack changes between live and history.
        /// </summary>
        public event Action ScrolledBackChanged;
        public void ResetScroll()
        {
            // Already live: no redraw and no event.
            if (_scrollAnchor == null) return;
            _scrollAnchor = null;
            ScrolledBackChanged?.Invoke();
            InvalidateVisual();
        }

        // Scrolls by whole candles, clamped between the current window and the newest
        // bar. Snaps to live when it reaches the right edge.
        public void Scroll(int candles)
        {
            // Positive counts move toward newer candles. The step is relative to _shownEnd, the
            // end index resolved by the last render.
            if (candles == 0 || _candles.Count == 0) return;
            SetEnd(_shownEnd + candles);
        }

        // Left-button drag pans the visible window into history; double click snaps
        // back to live. The window anchors to the time of its last candle so live
        // updates don't drag the view along.
        private int _shownEnd;
        /// <summary>
        /// Set between a left-button press on the plot and its release or loss of capture; while
        /// set, mouse moves pan.
        /// </summary>
        private bool _panning;
        /// <summary>
        /// Drag start position. Each move's offset is computed from this start rather than step by
        /// step, so rounding doesn't pile up over a long drag.
        /// </summary>
        private double _panFromX;
        /// <summary>
        /// The end index that was shown when the drag began.
        /// </summary>
        private int _panFromEnd;
        private const double MaxSlot = 14d;
        /// <summary>
        /// Time of the last visible candle while scrolled back; null means live at the newest
        /// candle.
        /// </summary>
        private DateTime? _scrollAnchor;
        /// <summary>
        /// Plot width from the last render. It is zero when there are no candles, which makes every
        /// click fall outside it.
        /// </summary>
        private double _scalePlotW;
        /// <summary>
        /// Clamps the requested end index so a full window of candles stays visible. Example: 500
        /// candles and window 64 clamp end to 63 through 499; reaching 499 clears the anchor and
        /// returns to live.
        /// </summary>
        private void SetEnd(int end)
        {
            int total = _candles.Count, last = total - 1;
            end = Math.Max(Math.Min(_window, total) - 1, Math.Min(last, end));
            bool was = _scrollAnchor != null;
            // The anchor stores a time, not an index, so candles appended later don't shift the
            // view. OnRender maps it back to an index with FindLastIndex.
            _scrollAnchor = end < last ? (DateTime?)_candles[end].Time : null;
            // The event fires only on a change between live and scrolled back, not on every step.
            if (was != (_scrollAnchor != null)) ScrolledBackChanged?.Invoke();
            InvalidateVisual();
        }

        public int CandleCount => _candles.Count;
        public IReadOnlyList<HollyLevel> Levels => _levels;

        // Buy/sell executions overlaid on the chart.
        public IReadOnlyList<HollyFill> Fills => _fills;
        public int Window => _window;
        public string EmptyText => _emptyText;
        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point position = e.GetPosition(this);
            _hover = position;
            // Dragging right gives a positive delta, which is subtracted and so moves toward older
            // candles, one candle per slot width. Example: slot 10 and a 35 px drag round 3.5 to
            // 4, so the end moves 4 candles back. Max(1, …) keeps a tiny slot from inflating the
            // step.
            if (_panning) SetEnd(_panFromEnd - (int)Math.Round((position.X - _panFromX) / Math.Max(1d, _scaleSlot)));
            InvalidateVisual();
        }
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point position = e.GetPosition(this);
            // Only presses over the plot area start a pan; the price axis on the right and an
            // empty chart are ignored.
            if (position.X < 0d || position.X > _scalePlotW || _candles.Count == 0) return;
            if (e.ClickCount == 2) { ResetScroll(); e.Handled = true; return; }
            _panning = true; _panFromX = position.X; _panFromEnd = _shownEnd;
            Cursor = Cursors.ScrollWE;
            // Capture keeps move and button-up events arriving while the pointer is outside the
            // element, so the drag can finish.
            CaptureMouse();
            e.Handled = true;
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!_panning) return;
            _panning = false;
            Cursor = null;
            ReleaseMouseCapture();
            e.Handled = true;
        }
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Capture taken away by something else ends the pan; ReleaseMouseCapture is not needed
            // because capture is already gone.
            if (!_panning) return;
            _panning = false;
            Cursor = null;
        }
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = null;
            InvalidateVisual();
        }
        /// <summary>
        /// Replaces every data set at once, with null lists stored as empty. The scroll anchor is
        /// kept and resolved again by time at the next render.
        /// </summary>
        public void SetData(List<HollyCandle> candles, List<HollyLevel> levels, string emptyText, int window, bool daily, List<HollyFill> fills = null)
        {
            _fills = fills ?? new List<HollyFill>();
            _daily = daily;
            _candles = candles ?? new List<HollyCandle>();
            _levels = levels ?? new List<HollyLevel>();
            _emptyText = emptyText;
            // The window is at least 2 slots.
            _window = Math.Max(2, window);
            InvalidateVisual();
        }

        /// <summary>
        /// Right-hand price axis width and bottom time axis height, both scaled with the theme.
        /// </summary>
        private double AxisWidth => 58d * _scale;
        private double TimeAxisHeight => 18d * _scale;

        /// <summary>
        /// Looks up a brush resource by key and falls back to a new solid brush of the given colour
        /// when the lookup yields no Brush.
        /// </summary>
        private Brush Token(string key, Color fallback) { return TryFindResource(key) as Brush ?? new SolidColorBrush(fallback); }

        /// "#RRGGBB" for custom lines, otherwise a Brush resource key. The format
        /// tells them apart.
        private Brush LevelBrush(string color)
        {
            if (string.IsNullOrEmpty(color)) return Token("TextMutedBrush", Colors.Gray);
            // If a "#" string fails to parse, it falls through and is tried as a resource key,
            // which ends in gray unless such a key exists.
            if (color.StartsWith("#"))
                try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)); }
                catch (FormatException) { }
            return Token(color, Colors.Gray);
        }

        /// <summary>
        /// Uses the resource only if it is a boxed double; any other type or a missing key gives
        /// the fallback.
        /// </summary>
        private double Number(string key, double fallback)
        {
            object value = TryFindResource(key);
            return value is double ? (double)value : fallback;
        }

        /// <summary>
        /// Paints the whole chart on each pass and stores the values the mouse handlers need
        /// (_shownEnd, _scalePlotW, _scaleSlot).
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth, height = ActualHeight;
            // Refreshed first because AxisWidth, TimeAxisHeight and every font size below depend
            // on it.
            _scale = HollyTheme.Scale(this);
            // A transparent fill over the whole area makes the element hit-testable everywhere, so
            // mouse events arrive over blank space too.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
            double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            Brush muted = Token("TextDimBrush", Colors.Gray);
            FontFamily family = (FontFamily)GetValue(System.Windows.Documents.TextElement.FontFamilyProperty);
            Typeface face = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            Typeface boldFace = new Typeface(family, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            // Text factory shared with DrawReadout and DrawTag. The size is given unscaled and
            // multiplied by _scale here, with the DPI factor passed for crisp glyphs.
            System.Func<string, double, Brush, bool, System.Windows.Media.FormattedText> make = delegate (string s, double size, Brush brush, bool bold) {
                return new System.Windows.Media.FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, bold ? boldFace : face, size * _scale, brush, dip);
            };
            if (_candles.Count == 0)
            {
                // A zero plot width turns off pan clicks while the placeholder text is shown.
                _scalePlotW = 0d;
                System.Windows.Media.FormattedText emptyText = make(_emptyText, 12, Token("TextMutedBrush", Colors.Gray), false);
                dc.DrawText(emptyText, new Point((width - emptyText.Width) / 2d, (height - emptyText.Height) / 2d));
                return;
            }

            // The plot keeps at least 10 px in each direction even when the element is tiny.
            double plotW = Math.Max(10d, width - AxisWidth), plotH = Math.Max(10d, height - TimeAxisHeight);
            // The visible window ends at the scroll anchor when scrolled back, otherwise
            // at the newest candle. An anchor that no longer points into history is dropped.
            int end = _candles.Count - 1;
            if (_scrollAnchor != null)
            {
                int found = _candles.FindLastIndex(c => c.Time <= _scrollAnchor.Value);
                // An anchor at or after the newest candle, or before the first one (found is -1),
                // no longer points into history. It is cleared and the view is live.
                if (found >= 0 && found < end) end = found; else _scrollAnchor = null;
            }
            // Saved for Scroll and panning, which move relative to what is on screen.
            _shownEnd = end;
            _scalePlotW = plotW;
            // Near the start of history the slice can be shorter than the window; for example end
            // 30 with window 64 takes candles 0 to 30.
            int take = Math.Min(_window, end + 1);
            List<HollyCandle> slice = _candles.Skip(end + 1 - take).Take(take).ToList();

            // Slot width is capped at 14 px, and each body takes 65% of it but at least 1 px.
            // Example: plotW 600 and window 64 give a 9.375 px slot and a 6.1 px body.
            double slot = Math.Min(MaxSlot, plotW / _window), candleW = Math.Max(1d, slot * 0.65d);
            // Below 2.5 px per slot only wicks are drawn.
            bool showBodies = slot >= 2.5;
            _scaleSlot = slot;
            // Session mode applies only to intraday charts that have a session start.
            bool sessional = _valueAreaSession && !_daily && _sessionStart != null;
            List<HollyCandle> coverScope = slice;
            if (_showValueArea && sessional)
            {
                // The profile only measures what happened in the session, so earlier
                // candles don't smear yesterday's prices across the box.
                List<HollyCandle> sessionScope = (_profileCandles.Count > 0 ? _profileCandles : _candles)
                    .Where(c => c.Time >= _sessionStart.Value).ToList();
                // No candles since the session start: the profile falls back to the visible window
                // and its label drops SESSION.
                if (sessionScope.Count > 0) coverScope = sessionScope; else sessional = false;
            }
            Tuple<double, double, double> zone = _showValueArea ? ValueArea(coverScope, _valueAreaByTime) : null; // VAL, VAH, POC, time or volume weighted
            // Padding is 6% of the range, or 0.05% of the top price when the range is tiny or
            // flat. Example: 99.5 to 100.5 pads by max(0.06, 0.05025) = 0.06, and a flat 100 pads
            // by 0.05.
            double min = slice.Min(c => c.Low), max = slice.Max(c => c.High), pad = Math.Max((max - min) * 0.06d, max * 0.0005d);
            min -= pad;
            max += pad;
            // A POC close to the top or bottom edge gets extra headroom so it doesn't
            // sit on the edge of the chart.
            if (zone != null)
            {
                // Example: padded range 100 to 110 makes near 0.8 and extra 1.5. A POC at 109.5
                // lies above 109.2, so max becomes min(111.5, 110.3) = 110.3. A POC far outside
                // the slice's range moves the edge by at most extra.
                double leg = max - min, near = leg * 0.08d, extra = leg * 0.15d;
                if (zone.Item3 > max - near) max = Math.Min(max + extra, zone.Item3 + near);
                if (zone.Item3 < min + near) min = Math.Max(min - extra, zone.Item3 - near);
            }
            // Final bounds fixed for the scaleY delegate: capMax maps to y 0 and capMin to y
            // plotH.
            double capMin = min, capMax = max;
            Func<double, double> scaleY = delegate (double price) { return (capMax - price) / (capMax - capMin) * plotH; };
            // Horizontal grid + price scale.
            Pen gridPen = new Pen(Token("LineBrush", Colors.DimGray), 1d);
            gridPen.DashStyle = DashStyles.Dot;
            gridPen.Freeze();
            // Aims for about five grid intervals, rounded to a NiceStep value.
            double step = NiceStep((max - min) / 5d);
            // Steps under one cent show four decimals; the same format is used for the POC, tag
            // and readouts.
            string format = step >= 0.01d ? "N2" : "N4";
            // The first grid line sits at the lowest multiple of step at or above min.
            double price = Math.Ceiling(min / step) * step;
            while (price <= max)
            {
                double y = scaleY(price);
                dc.DrawLine(gridPen, new System.Windows.Point(0d, y), new System.Windows.Point(plotW, y));
                System.Windows.Media.FormattedText label = make(price.ToString(format), 10, muted, false);
                dc.DrawText(label, new Point(plotW + 6d, y - label.Height / 2d));
                price += step;
            }

            // Trading-session shading on the 24-hour timeline: pre-market and
            // post-market tint separately from the regular-hours background, with
            // day boundaries marked. Intraday charts only.
            Func<HollyCandle, int> session = delegate (HollyCandle c) {
                HollySessionTimes s = HollySessions.For(c.Time);
                return c.Time < s.Open ? -1 : (c.Time >= s.Close ? 1 : 0);
            };
            // Cloned so the opacity change applies to a private copy rather than to the shared
            // resource brush, which may be frozen.
            Brush preBrush = Token("HollyPremarketBrush", Color.FromRgb(224, 145, 58)).CloneCurrentValue();
            Brush postBrush = Token("HollyPostmarketBrush", Color.FromRgb(155, 139, 214)).CloneCurrentValue();
            preBrush.Opacity = 0.13d;
            postBrush.Opacity = 0.13d;
            preBrush.Freeze(); postBrush.Freeze();
            // Left edge of the first visible candle; the slice is right-aligned to plotW. Example:
            // 40 candles at 14 px on an 800 px plot start at x 240.
            double x0 = plotW - slice.Count * slot;
            // Each run of neighbouring candles in the same off-hours band is drawn as one
            // rectangle, and i jumps to the run's end.
            for (int i = 0; i < slice.Count && !_daily; i++)
            {
                int band = session(slice[i]);
                if (band == 0) continue;
                int j = i;
                while (j + 1 < slice.Count && session(slice[j + 1]) == band) j++;
                dc.DrawRectangle(band < 0 ? preBrush : postBrush, null,
                    new Rect(x0 + i * slot, 0, (j - i + 1) * slot, plotH));
                i = j;
            }
            Brush accent = Token("AccentBrush", Color.FromRgb(78, 201, 176));
            Pen dayPen = new Pen(Token("TextMutedBrush", Colors.Gray), 1.4);
            Brush dateLine = Token("TextDimBrush", Colors.Gray).CloneCurrentValue();
            // More than ten dates in view makes the day lines fainter so they don't crowd the
            // plot.
            dateLine.Opacity = slice.Select(c => c.Time.Date).Distinct().Count() > 10 ? 0.07d : 0.16d;
            Pen dateLinePen = new Pen(dateLine, 1d);
            Pen openPen = new Pen(accent, 1.2);
            Pen closePen = new Pen(accent, 1d) { DashStyle = DashStyles.Dash };
            // More than two distinct dates counts as a multi-day view, which marks only day
            // changes and hides the Open/Close markers.
            bool multiday = slice.Select(c => c.Time.Date).Distinct().Count() > 2;
            for (int i = 1; i < slice.Count && !_daily; i++)
            {
                HollyCandle c = slice[i], prev = slice[i - 1];
                // Rounding plus 0.5 centres a 1 px line on a pixel so it stays sharp.
                double x = Math.Round(x0 + i * slot) + 0.5d;
                HollySessionTimes sessions = HollySessions.For(c.Time);
                // A date change outranks the Open and Close markers for the same candle.
                if (c.Time.Date != prev.Time.Date)
                {
                    dc.DrawLine(multiday ? dateLinePen : dayPen, new System.Windows.Point(x, 0d), new System.Windows.Point(x, plotH));
                    if (!multiday) dc.DrawText(make(c.Time.ToString("ddd M/d", CultureInfo.CurrentCulture), 10, Token("TextMutedBrush", Colors.Gray), true), new Point(x + 3d, 2d));
                }
                else if (!multiday && prev.Time < sessions.Open && c.Time >= sessions.Open && c.Time.Date == prev.Time.Date)
                {
                    dc.DrawLine(openPen, new System.Windows.Point(x, 0d), new System.Windows.Point(x, plotH));
                    dc.DrawText(make("Open", 10, accent, true), new Point(x + 3d, 2d));
                }
                else if (!multiday && prev.Time < sessions.Close && c.Time >= sessions.Close && c.Time.Date == prev.Time.Date)
                {
                    dc.DrawLine(closePen, new System.Windows.Point(x, 0d), new System.Windows.Point(x, plotH));
                    dc.DrawText(make("Close", 10, accent, true), new Point(x + 3d, 2d));
                }
            }

            // Candles: wick, then body.
            Brush gain = Token("GainBrush", Color.FromRgb(63, 185, 80)), loss = Token("LossBrush", Color.FromRgb(229, 83, 75));
            // Wick pens take the candle's direction colour: gain when close is at least open.
            Pen gainWick = new Pen(gain, 1d), lossWick = new Pen(loss, 1d);
            System.Windows.Media.FormattedText pocLabel = null;
            Rect pocRect = default(Rect);
            Point pocPoint = default(Point);
            Brush pocFill = null;
            Pen pocStroke = null;
            // Drawn only if the area overlaps the plot: VAL below the top edge and VAH above the
            // bottom edge. A session profile can reach outside the visible range.
            if (_showValueArea && zone != null && scaleY(zone.Item1) > 0 && scaleY(zone.Item2) < plotH)
            {
                Brush zoneFill = Token("TextBrush", Colors.Gainsboro).Clone();
                zoneFill.Opacity = 0.11d;
                zoneFill.Freeze();
                // Band edges are clamped to the plot, and the band is at least 1 px tall.
                double top = Math.Max(0d, scaleY(zone.Item2)), bottom = Math.Min(plotH, scaleY(zone.Item1));
                dc.DrawRectangle(zoneFill, null, new Rect(0d, top, plotW, Math.Max(1d, bottom - top)));
                Brush boundary = Token("TextBrush", Colors.Gainsboro).Clone();
                boundary.Opacity = 0.3d;
                boundary.Freeze();
                Pen boundaryPen = new Pen(boundary, 1d);
                boundaryPen.Freeze();
                // Each boundary line is drawn only when that edge actually lies inside the plot.
                if (scaleY(zone.Item2) >= 0) dc.DrawLine(boundaryPen, new System.Windows.Point(0, Math.Round(top) + 0.5), new System.Windows.Point(plotW, Math.Round(top) + 0.5));
                if (scaleY(zone.Item1) <= plotH) dc.DrawLine(boundaryPen, new System.Windows.Point(0, Math.Round(bottom) + 0.5), new System.Windows.Point(plotW, Math.Round(bottom) + 0.5));
                System.Windows.Media.FormattedText zoneLabel = make("VALUE AREA · " + (sessional ? "SESSION · " : "") + (_valueAreaByTime ? "TIME" : "VOLUME"), 9, boundary, false);
                // The caption is drawn only when the band is taller than the text plus 4 px.
                if (bottom - top > zoneLabel.Height + 4d) dc.DrawText(zoneLabel, new Point(6, top + 2));
                Brush pocLine = Token("TextBrush", Colors.Gainsboro).Clone();
                pocLine.Opacity = 0.8d;
                pocLine.Freeze();
                Pen pocPen = new Pen(pocLine, 1d);
                pocPen.Freeze();
                double pocY = Math.Round(scaleY(zone.Item3)) + 0.5;
                // Only the POC line is drawn here; the pill is measured now and painted after the
                // levels.
                if (pocY >= 0 && pocY <= plotH)
                {
                    dc.DrawLine(pocPen, new System.Windows.Point(0, pocY), new System.Windows.Point(plotW, pocY));
                    Brush pocText = Token("TextBrush", Colors.Gainsboro).Clone();
                    pocText.Opacity = 0.95d;
                    pocText.Freeze();
                    pocFill = Token("ChromeBrush", Colors.Black);
                    pocStroke = new Pen(Token("LineBrush", Colors.DimGray), 1d);
                    pocStroke.Freeze();
                    System.Windows.Media.FormattedText pocText2 = make("POC " + zone.Item3.ToString(format), 9, pocText, true);
                    pocLabel = pocText2;
                    // The pill is centred horizontally. Its top is set from the text baseline plus
                    // half of pocClear, then clamped to stay 1 px inside the plot.
                    double pocX = (plotW - pocText2.Width) / 2d, pocClear = 9 * _scale * ValueAreaShare, pocEdge = pocY - pocText2.Baseline + pocClear / 2d;
                    pocEdge = Math.Max(1d, Math.Min(plotH - pocText2.Height - 1d, pocEdge));
                    pocRect = new Rect(pocX - 5d, pocEdge - 1d, pocText2.Width + 10d, pocText2.Height + 2d);
                    pocPoint = new Point(pocX, pocEdge);
                }
            }
            Brush hiLow = Token("TextBrush", Colors.Gainsboro).Clone();
            hiLow.Opacity = 0.8d;
            hiLow.Freeze();
            Pen hiLowPen = new Pen(hiLow, 1d);
            hiLowPen.Freeze();
            // Horizontal centre of slice candle i.
            Func<int, double> centerX = i => x0 + i * slot + slot / 2d;
            // The fit needs at least three closes.
            if (_showRegression && slice.Count >= 3)
            {
                // Ordinary least squares of the closes over the shown window, with x
                // counted from 0 at the left, so the line is window local.
                double n = slice.Count, sx = 0, sy = 0, sxx = 0, sxy = 0;
                for (int i = 0; i < slice.Count; i++) { sx += i; sy += slice[i].Close; sxx += (double)i * i; sxy += i * slice[i].Close; }
                // Example with closes 10, 11, 13: n 3, sx 3, sy 34, sxx 5, sxy 37, det 6, slope
                // 1.5 and intercept 9.83, so the line runs from 9.83 to 12.83.
                double det = n * sxx - sx * sx;
                if (Math.Abs(det) > 1e-9)
                {
                    double slope = (n * sxy - sx * sy) / det, intercept = (sy - slope * sx) / n;
                    Brush trend = Token("HollyTrendBrush", Colors.Goldenrod).Clone();
                    // Opacity can come from a numeric resource, with 0.55 as the fallback.
                    trend.Opacity = Number("HollyTrendOpacity", 0.55);
                    trend.Freeze();
                    Pen trendPen = new Pen(trend, 1d);
                    trendPen.DashStyle = DashStyles.Dash;
                    trendPen.Freeze();
                    dc.DrawLine(trendPen, new System.Windows.Point(centerX(0), scaleY(intercept)), new System.Windows.Point(centerX(slice.Count - 1), scaleY(intercept + slope * (slice.Count - 1))));
                }
            }
            if (_showVwap && slice.Count > 0)
            {
                // Running typical-price VWAP, anchored at the start of the SHOWN window.
                // Candles without volume are skipped.
                DateTime anchor = slice[0].Time;
                // ProfileCandles are used only when they reach back to the first visible candle;
                // otherwise the chart's own candles feed the VWAP.
                List<HollyCandle> weighted = (_profileCandles.Count > 0 && _profileCandles[0].Time <= anchor ? _profileCandles : _candles)
                    .Where(c => c.Time >= anchor && c.Volume > 0).OrderBy(c => c.Time).ToList();
                if (weighted.Count > 0)
                {
                    List<KeyValuePair<DateTime, double>> points = new List<KeyValuePair<DateTime, double>>();
                    double totalVwap = 0, totalVolume = 0;
                    foreach (HollyCandle c in weighted)
                    {
                        // Typical price (H+L+C)/3 times volume. Example: H 11, L 9, C 10, volume
                        // 100 adds 1000; then H 12, L 10, C 11, volume 300 adds 3300, so VWAP is
                        // 4300 / 400 = 10.75.
                        totalVwap += ((c.High + c.Low + c.Close) / 3d) * c.Volume;
                        totalVolume += c.Volume;
                        if (totalVolume > 0) points.Add(new KeyValuePair<DateTime, double>(c.Time, totalVwap / totalVolume));
                    }
                    // Fixed colour, not taken from a theme resource.
                    SolidColorBrush vwapBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xA8, 0x38)) { Opacity = 0.75d };
                    vwapBrush.Freeze();
                    Pen vwapPen = new Pen(vwapBrush, 1d);
                    vwapPen.Freeze();
                    System.Windows.Point? previous = null;
                    for (int i = 0; i < slice.Count; i++)
                    {
                        DateTime when = slice[i].Time;
                        // Each visible candle takes the latest VWAP point at or before its time.
                        // Before the first point there is none, which breaks the line.
                        int k = points.FindLastIndex(p => p.Key <= when);
                        if (k < 0) { previous = null; continue; }
                        double x = centerX(i);
                        System.Windows.Point point = new System.Windows.Point(x, scaleY(points[k].Value));
                        if (previous != null) dc.DrawLine(vwapPen, previous.Value, point);
                        previous = point;
                    }
                }
            }
            for (int i = 0; i < slice.Count; i++)
            {
                HollyCandle c = slice[i];
                // A flat candle (close equal to open) counts as up and uses the gain colour.
                bool up = c.Close >= c.Open;
                double x = x0 + i * slot + slot / 2d;
                dc.DrawLine(up ? gainWick : lossWick, new System.Windows.Point(x, scaleY(c.High)), new System.Windows.Point(x, scaleY(c.Low)));
                if (!showBodies) continue;
                double top = scaleY(Math.Max(c.Open, c.Close)), bottom = scaleY(Math.Min(c.Open, c.Close));
                // Doji/flat: keep a 1px body.
                dc.DrawRectangle(up ? gain : loss, null, new Rect(x - candleW / 2d, top, candleW, Math.Max(1d, bottom - top)));
            }

            // Time boundary lines: vertical drop lines at day and/or hour changes
            // through the plot, with time labels on the axis. Multi-day intraday
            // windows only mark days; day labels win over hour labels where they
            // would overlap. Daily charts mark months, plus the year at year starts.
            bool multiDay = slice.Select(c => c.Time.Date).Distinct().Count() > 2;
            bool halfHours = slice.Count <= 40; // half hour labels fit — thinner windows
            // Each mark holds its x, its text, and true for a day or month change or false for an
            // hour mark.
            List<Tuple<double, string, bool>> marks = new List<Tuple<double, string, bool>>();
            for (int i = 1; i < slice.Count; i++)
            {
                DateTime time = slice[i].Time, prev = slice[i - 1].Time;
                double x = x0 + i * slot;
                if (_daily)
                {
                    // Daily charts mark month changes with the month name, or with the year when
                    // the year also changed.
                    if (time.Month != prev.Month) marks.Add(Tuple.Create(x, time.Year != prev.Year ? time.ToString("yyyy", CultureInfo.CurrentCulture) : time.ToString("MMM", CultureInfo.CurrentCulture), true));
                    continue;
                }
                // Hour marks appear only in views of two dates or fewer. Example with halfHours:
                // 9:29 to 9:30 gives 29/30 = 0 against 30/30 = 1, so a mark is added.
                if (time.Date != prev.Date) marks.Add(Tuple.Create(x, HollyTimeDisplay.User(time).ToString("M/d", CultureInfo.CurrentCulture), true));
                else if (!multiDay && (time.Hour != prev.Hour || (halfHours && time.Minute / 30 != prev.Minute / 30))) marks.Add(Tuple.Create(x, HollyTimeDisplay.User(time).ToString("H:mm", CultureInfo.CurrentCulture), false));
            }
            List<Tuple<double, double>> placed = new List<Tuple<double, double>>();
            // true sorts first in descending order, so day marks claim space before hour marks.
            foreach (Tuple<double, string, bool> m in marks.OrderByDescending(m => m.Item3))
            {
                System.Windows.Media.FormattedText label = make(m.Item2, 10, muted, false);
                // The label is centred on its line but clamped to stay inside the plot width.
                double left = Math.Max(0, Math.Min(plotW - label.Width, m.Item1 - label.Width / 2d));
                double right = left + label.Width;
                // A label within 6 px of one already placed is skipped together with its drop
                // line.
                if (placed.Any(r => left < r.Item2 + 6 && right > r.Item1 - 6)) continue;
                placed.Add(Tuple.Create(left, right));
                dc.DrawLine(gridPen, new System.Windows.Point(m.Item1, 0d), new System.Windows.Point(m.Item1, plotH));
                dc.DrawText(label, new Point(left, plotH + 3d));
            }

            // Levels drawn after the candles so a level that ties an extreme stays
            // visible: each one gets a line and, if it has one, a label.
            foreach (HollyLevel level in _levels.Where(l => l.Price > capMin && l.Price < capMax))
            {
                Brush stroke = LevelBrush(level.Color);
                Pen pen = new Pen(stroke, 1d) { DashStyle = level.Dashed ? DashStyles.Dash : DashStyles.Solid };
                // Rounded and offset by half a pixel so the 1 px line stays sharp.
                double y = Math.Round(scaleY(level.Price)) + 0.5d;
                dc.DrawLine(pen, new System.Windows.Point(0d, y), new System.Windows.Point(plotW, y));
                if (!string.IsNullOrEmpty(level.Label))
                {
                    System.Windows.Media.FormattedText text = make(level.Label, 10, stroke, true);
                    // The label sits just above its line at the left edge, in the line's colour.
                    dc.DrawText(text, new Point(6d, y - text.Height - 1d));
                }
            }

            // The POC prints above the levels — a trigger line at that price would
            // otherwise bury it. Solid pill so it stays readable over the price lines.
            if (pocLabel != null)
            {
                dc.DrawRoundedRectangle(pocFill, pocStroke, pocRect, 3d, 3d);
                dc.DrawText(pocLabel, pocPoint);
            }

            // Executions after the lines, so a line under a fill still shows the fill
            // at its exact price. Buys use the gain color, sells the loss color.
            if (_fills.Count > 0)
            {
                // Outlining each dot in the background colour separates it from the candles behind
                // it.
                Pen fillPen = new Pen(Token("BgBrush", Colors.Black), 1d);
                DateTime first = slice[0].Time;
                // Fills count only if they fall between the first shown candle and the candle
                // after the shown end. When live there is no next candle, so later fills land on
                // the last bar.
                DateTime? next = end + 1 < _candles.Count ? (DateTime?)_candles[end + 1].Time : null;
                foreach (HollyFill fill in _fills)
                {
                    if (fill.Price <= capMin || fill.Price >= capMax || fill.Time < first || (next != null && fill.Time >= next.Value)) continue;
                    DateTime time = fill.Time;
                    // A fill is drawn on the latest candle at or before its time.
                    int i = slice.FindLastIndex(c => c.Time <= time);
                    if (i < 0) continue;
                    double x = x0 + i * slot + slot / 2d, y = scaleY(fill.Price);
                    dc.DrawEllipse(fill.Buy ? gain : loss, fillPen, new System.Windows.Point(x, y), 3.5d, 3.5d);
                }
            }

            // Right-edge price tag on the last close; dotted crosshair + readouts on hover.
            HollyCandle lastCandle = slice[slice.Count - 1];
            // Drawn only when live; a scrolled-back view has no current price.
            if (_scrollAnchor == null)
            {
                // The colour compares the last close with the first open of the visible window, so
                // it shows the window's direction, not the last candle's.
                Brush tagBrush = lastCandle.Close >= slice[0].Open ? gain : loss;
                double tickY = Math.Round(scaleY(lastCandle.Close)) + 0.5;
                System.Windows.Media.Pen tickPen = new System.Windows.Media.Pen(tagBrush, 1d);
                tickPen.DashStyle = new DashStyle(new double[] { 1d, 2d }, 0d);
                dc.DrawLine(tickPen, new System.Windows.Point(0d, tickY), new System.Windows.Point(plotW, tickY));
                DrawTag(dc, lastCandle.Close.ToString(format), tickY, tagBrush, make);
            }
            if (_hover.HasValue && _hover.Value.X >= 0 && _hover.Value.X <= plotW && _hover.Value.Y >= 0 && _hover.Value.Y <= plotH)
            {
                Point h = _hover.Value;
                Brush crossBrush = Token("TextDimBrush", Colors.Gray);
                Pen crossPen = new Pen(crossBrush, 1d);
                crossPen.DashStyle = DashStyles.Dot;
                // Index of the slot under the pointer. Left of x0 it is negative, and the vertical
                // line then follows the pointer instead of snapping to a candle.
                int hovered = (int)Math.Floor((h.X - x0) / slot);
                double snapX = hovered >= 0 && hovered < slice.Count ? x0 + hovered * slot + slot / 2d : h.X;
                dc.DrawLine(crossPen, new System.Windows.Point(0d, h.Y), new System.Windows.Point(plotW, h.Y));
                dc.DrawLine(crossPen, new System.Windows.Point(snapX, 0d), new System.Windows.Point(snapX, plotH));
                // Reverses scaleY (max and min equal capMax and capMin here) to turn the pointer's
                // y into a price.
                double hoverPrice = max - (h.Y / plotH) * (max - min);
                System.Windows.Media.FormattedText priceLabel = make(hoverPrice.ToString(format), 10, Brushes.White, true);
                // The tag width is capped to the axis width less 4 px.
                Rect priceTag = new Rect(plotW + 2, h.Y - priceLabel.Height / 2d - 1, Math.Min(AxisWidth - 4, priceLabel.Width + 8), priceLabel.Height + 2);
                dc.DrawRoundedRectangle(crossBrush, null, priceTag, 2d, 2d);
                dc.DrawText(priceLabel, new Point(priceTag.X + 4, priceTag.Y + 1));
                if (hovered >= 0 && hovered < slice.Count)
                {
                    // Daily charts show the raw date only; intraday times go through
                    // HollyTimeDisplay.User before formatting.
                    System.Windows.Media.FormattedText timeLabel = make((_daily ? slice[hovered].Time : HollyTimeDisplay.User(slice[hovered].Time)).ToString(_daily ? "MM-dd-yy" : "MM-dd-yy H:mm", CultureInfo.CurrentCulture), 10, Brushes.White, true);
                    double timeX = Math.Max(0, Math.Min(plotW - timeLabel.Width - 8, snapX - (timeLabel.Width + 8) / 2d));
                    Rect timeTag = new Rect(timeX, plotH + 1, timeLabel.Width + 8, timeLabel.Height + 2);
                    dc.DrawRoundedRectangle(crossBrush, null, timeTag, 2d, 2d);
                    dc.DrawText(timeLabel, new Point(timeTag.X + 4, timeTag.Y + 1));
                    DrawReadout(dc, slice[hovered], format, plotW, gain, loss, make);
                }
            }
        }

        /// <summary>
        /// Draws a panel in the top-left corner: O, H, L, C pairs on one row and the change after
        /// them, moved to a second row when the full row doesn't fit the plot.
        /// </summary>
        private void DrawReadout(DrawingContext dc, HollyCandle candle, string format, double plotW, Brush gain, Brush loss, Func<string, double, Brush, bool, System.Windows.Media.FormattedText> make)
        {
            double change = candle.Close - candle.Open;
            // Colour follows the change: gain if up, loss if down, muted if flat.
            Brush changeBrush = change > 0 ? gain : (change < 0 ? loss : Token("TextMutedBrush", Colors.Gray)), dim = Token("TextMutedBrush", Colors.Gray), value = Token("TextBrush", Colors.White);
            System.Collections.Generic.List<Tuple<System.Windows.Media.FormattedText, System.Windows.Media.FormattedText>> pairs = new System.Collections.Generic.List<Tuple<System.Windows.Media.FormattedText, System.Windows.Media.FormattedText>>() {
                Tuple.Create(make("O", 10, dim, false), make(candle.Open.ToString(format), 10, value, true)),
                Tuple.Create(make("H", 10, dim, false), make(candle.High.ToString(format), 10, value, true)),
                Tuple.Create(make("L", 10, dim, false), make(candle.Low.ToString(format), 10, value, true)),
                Tuple.Create(make("C", 10, dim, false), make(candle.Close.ToString(format), 10, value, true))
            };
            // Only positive values get a "+"; negatives carry their own minus. The percentage
            // appears only when open is above zero. Example: open 50, close 51 gives "+1.00
            // (+2.00%)".
            System.Windows.Media.FormattedText change_ = make((change > 0 ? "+" : "") + change.ToString(format) + (candle.Open > 0 ? " (" + (change > 0 ? "+" : "") + (change / candle.Open * 100d).ToString("N2") + "%)" : ""), 10, changeBrush, true);
            // Each pair is label plus a 3 px gap plus value, with 7 px between pairs; fullWidth
            // adds the change text after another 7 px.
            double singleWidth = pairs.Sum(p => p.Item1.Width + 3d + p.Item2.Width) + 7d * (pairs.Count - 1), fullWidth = singleWidth + 7d + change_.Width;
            // Wraps when the full row plus 10 px of padding would exceed the plot width less 4.
            bool wrap = fullWidth + 10 > plotW - 4;
            double rowHeight = pairs[0].Item2.Height;
            // The panel is never wider than the plot less 4 px.
            Size size = new Size(Math.Min(plotW - 4, (wrap ? Math.Max(singleWidth, change_.Width) : fullWidth) + 10), (wrap ? rowHeight * 2d + 1d : rowHeight) + 4d);
            Rect backing = new Rect(2, 2, size.Width, size.Height);
            // Cloned before its opacity is set, so the shared resource brush keeps its own
            // opacity.
            Brush fill = Token("BgBrush", Colors.Black).Clone();
            fill.Opacity = 0.85d;
            dc.DrawRoundedRectangle(fill, new Pen(Token("LineBrush", Colors.DimGray), 1d), backing, 3d, 3d);
            double x = backing.X + 5, y = backing.Y + 2;
            foreach (Tuple<System.Windows.Media.FormattedText, System.Windows.Media.FormattedText> pair in pairs)
            {
                dc.DrawText(pair.Item1, new Point(x, y));
                x += pair.Item1.Width + 3;
                dc.DrawText(pair.Item2, new Point(x, y));
                x += pair.Item2.Width + 7;
            }
            // When wrapping, the change text starts a second row at the left padding.
            if (wrap) { x = backing.X + 5; y += rowHeight + 1; }
            dc.DrawText(change_, new Point(x, y));
        }

        /// <summary>
        /// Paints a filled tag on the price axis centred on y. plotW is worked out the same way as
        /// in OnRender, so the tag lines up with the axis.
        /// </summary>
        private void DrawTag(DrawingContext dc, string text, double y, Brush background, Func<string, double, Brush, bool, System.Windows.Media.FormattedText> make)
        {
            System.Windows.Media.FormattedText label = make(text, 10, Brushes.White, true);
            double plotW = Math.Max(10d, ActualWidth - AxisWidth);
            Rect tag = new Rect(plotW + 2, y - label.Height / 2d - 1, Math.Min(AxisWidth - 4, label.Width + 8), label.Height + 2);
            dc.DrawRoundedRectangle(background, null, tag, 2d, 2d);
            dc.DrawText(label, new Point(tag.X + 4, tag.Y + 1));
        }

        /// <summary>
        /// Rounds raw up to 1, 2, 2.5, 5 or 10 times a power of ten; a non-positive input gives 1.
        /// Example: 0.37 has magnitude 0.1 and normal 3.7, so the step is 0.5.
        /// </summary>
        private static double NiceStep(double raw)
        {
            if (raw <= 0) return 1d;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw))), normal = raw / magnitude;
            return (normal <= 1 ? 1 : normal <= 2 ? 2 : normal <= 2.5 ? 2.5 : normal <= 5 ? 5 : 10) * magnitude;
        }
    }
}
