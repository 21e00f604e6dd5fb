/*
 * Draws an equity series as a WPF element that paints itself. Setting Values records timing for
 * the draw-in animation and, while live, for new-high bursts. It then clears the geometry cache so
 * that OnRender's call to Build recomputes the padded Y range, a thinned point list, the smoothed
 * line and fill, the drawdown band and the spark points. A CompositionTarget.Rendering handler
 * redraws about every 25 ms while anything is animating and unhooks itself when nothing is. Mouse
 * movement picks the nearest index for a tooltip, and a left click reports that index through
 * PointClicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>The equity curve: a line that is teal above the start line and rose below it, with a teal fill above and a rose fill below.
    /// Drawdowns from the running high are shaded, and new highs get a spark. The line builds itself left to right over
    /// <see cref="DrawInSeconds"/>, eased; its tip trails a soft ring, and a new high seen while live gets a short burst. The start line's
    /// label sits at the plot's right edge unless that would overlap the value pill, then it moves to the left edge. Y is fitted to all
    /// values with the baseline included.</summary>
    public sealed class OmEquityCurve : FrameworkElement
    {
        public OmEquityCurve()
        {
            Height = 300;
            ClipToBounds = true;
            Focusable = false;
            // StartTicking does nothing before IsLoaded, so this handler starts the frame loop for
            // values that were set before the control was loaded.
            Loaded += (s, e) => StartTicking();
            Unloaded += (s, e) => StopTicking();
            // OnFrame stops ticking while the control is hidden, so becoming visible again has to
            // restart it.
            IsVisibleChanged += (s, e) => { if (IsVisible) { InvalidateVisual(); StartTicking(); } };
        }

        /// <summary>Times <see cref="OnRender"/> ran.</summary>
        public int Renders { get; private set; }

        /// <summary>
        /// _shown is when non-live values last arrived; MinValue means no draw-in has started, and
        /// Reveal then returns 1. _lastHigh is when a live update last set a new high; it drives
        /// the burst.
        /// </summary>
        private double[] _values = new double[0];
        private double _baseline = 50000;
        private bool _live;
        private bool _ticking;
        private DateTime _shown = DateTime.MinValue;
        private DateTime _lastHigh = DateTime.MinValue;
        private double _highSoFar = double.NegativeInfinity;

        /// <summary>
        /// Cache key for Build: size, value count and reveal fraction. A count of -1 never matches
        /// a real length, so setting _builtCount to -1 forces a rebuild.
        /// </summary>
        private Size _builtFor;
        private int _builtCount = -1;
        private double _builtReveal = -1;
        /// <summary>
        /// _fillDown ends up as the same geometry as _fillUp; OnRender splits the two by clipping
        /// at the baseline.
        /// </summary>
        private System.Windows.Media.Geometry _line, _fillUp, _fillDown, _dip;
        private List<Point> _sparks = new List<Point>();
        private Point _head;
        /// <summary>
        /// Padded value range set by Build; Y depends on it, so Y is only meaningful after Build
        /// has run.
        /// </summary>
        private double _min, _max;

        private int _hover = -1;

        private System.Collections.Generic.IList<double> _ghost;
        private const double DrawInSeconds = 1.5;
        private const double BurstSeconds = 0.7;
        private DateTime _lastFrame;

        private const double PadLeft = 58, PadRight = 18, PadTop = 16, PadBottom = 30;

        /// <summary>Where the Start line's label sits, kept clear of the value pill.</summary>
        public Point StartLabelAt { get; private set; }

        /// <summary>Where the hover box sits, kept inside the control.</summary>
        public Rect HoverBoxAt { get; private set; } = Rect.Empty;

        /// <summary>Where the Start line's label goes: at the plot's right edge just under the Start line, or at the left edge when the
        /// right-hand spot would overlap <paramref name="tag"/>.</summary>
        public static Point StartLabelPlace(Rect tag, Rect plot, double baseY, double width, double height)
        {
            // Right-aligned with a 2 px margin and 3 px below the dashed line. For example, with
            // plot.Right 500 and a label 80 wide, the label starts at x 418 unless that box
            // intersects the pill.
            Point p = new Point(plot.Right - width - 2, baseY + 3);
            if (!new Rect(p, new Size(width, height)).IntersectsWith(tag)) return p;
            return new Point(plot.Left + 2, baseY + 3);
        }

        public int HoverIndex
        {
            get { return _hover; }
            set { _hover = value; InvalidateVisual(); }
        }

        public double[] Values
        {
            get { return _values; }
            set
            {
                double[] next = value ?? new double[0];
                // A burst needs the series to grow while live, an appended value above the
                // previous maximum, earlier data, and that value above the baseline. For example,
                // with [50000, 51000] growing by [50500, 51200] and a baseline of 50000, the top
                // is 51200, which is above 51000, so a burst fires.
                if (_live && next.Length > _values.Length)
                {
                    double top = next.Skip(_values.Length).DefaultIfEmpty(double.NegativeInfinity).Max();
                    if (top > _highSoFar && _values.Length > 0 && top > _baseline) _lastHigh = DateTime.Now;
                }
                _values = next;
                // The running maximum is recomputed from the whole new array only after the
                // comparison above has used the old one.
                _highSoFar = _values.Length == 0 ? double.NegativeInfinity : _values.Max();
                // Outside live mode every assignment restarts the 1.5 s draw-in from the left
                // edge.
                if (!_live) _shown = DateTime.Now;
                _builtCount = -1;
                InvalidateVisual();
                StartTicking();
            }
        }

        /// <summary>
        /// The baseline is part of the Y range and the fill closure, so changing it forces a
        /// rebuild. While Live is true, Reveal is pinned at 1, so there is no draw-in.
        /// </summary>
        public double Baseline { get { return _baseline; } set { _baseline = value; _builtCount = -1; InvalidateVisual(); } }
        public bool Live { get { return _live; } set { _live = value; InvalidateVisual(); StartTicking(); } }
        public IList<string> Labels { get; set; }
        /// <summary>
        /// Supplies the tooltip text for an index; a null delegate or an empty result falls back to
        /// the label plus "Account" and the amount.
        /// </summary>
        public Func<int, string> Describe { get; set; }

        public IList<double> Ghost { get { return _ghost; } set { _ghost = value; InvalidateVisual(); } }
        public string GhostLabel { get; set; } = "Last run";

        public string EmptyText { get; set; } = "";

        public event Action<int> PointClicked;

        public void RefreshTheme() { _builtCount = -1; InvalidateVisual(); }

        private void StartTicking()
        {
            // The _ticking flag keeps OnFrame from being subscribed twice.
            if (_ticking || !IsLoaded) return;
            _ticking = true;
            System.Windows.Media.CompositionTarget.Rendering += OnFrame;
        }

        private void StopTicking()
        {
            if (!_ticking) return;
            _ticking = false;
            System.Windows.Media.CompositionTarget.Rendering -= OnFrame;
        }

        private void OnFrame(object sender, EventArgs e)
        {
            // Rendering fires once per composition frame; this caps redraws at roughly 40 per
            // second.
            if ((DateTime.Now - _lastFrame).TotalMilliseconds < 25) return;
            _lastFrame = DateTime.Now;
            if (!IsVisible || _values.Length == 0) { StopTicking(); return; }
            InvalidateVisual();
            // The frame that finds nothing moving still invalidates first, so the final state
            // (reveal 1, burst gone) gets painted before the loop unhooks.
            if (!Moving) StopTicking();
        }

        private bool Moving
        {
            get
            {
                // Live mode keeps ticking without end so the ring around the tip keeps pulsing;
                // otherwise ticking lasts through the draw-in window or a burst window.
                if (_live || (_shown != DateTime.MinValue && (DateTime.Now - _shown).TotalSeconds < DrawInSeconds)) return true;
                return (DateTime.Now - _lastHigh).TotalSeconds < BurstSeconds;
            }
        }

        private double Reveal
        {
            get
            {
                if (_live || _shown == DateTime.MinValue) return 1;
                double t = (DateTime.Now - _shown).TotalSeconds / DrawInSeconds;
                if (t >= 1) return 1;
                // Cubic ease-out: t 0.5 gives 1 - 0.5³ = 0.875, so most of the line appears early
                // and the last stretch slows down.
                return 1 - Math.Pow(1 - t, 3);
            }
        }

        /// <summary>
        /// Each side of the plot is at least 10 px, so mapping still works when the control is
        /// smaller than its padding.
        /// </summary>
        private Rect Plot { get { return new Rect(PadLeft, PadTop, Math.Max(10, ActualWidth - PadLeft - PadRight), Math.Max(10, ActualHeight - PadTop - PadBottom)); } }

        private double Y(double v)
        {
            Rect p = Plot;
            // _min maps to the bottom and _max to the top; the 1e-9 floor guards against division
            // by zero.
            return p.Bottom - (v - _min) / Math.Max(1e-9, _max - _min) * p.Height;
        }

        private double X(int i)
        {
            Rect p = Plot;
            // A single value sits at the left edge; otherwise the indices are spread evenly across
            // the full plot width.
            if (_values.Length <= 1) return p.Left;
            return p.Left + (double)i / (_values.Length - 1) * p.Width;
        }

        private void Build(double reveal)
        {
            Size size = new Size(ActualWidth, ActualHeight);
            // Rebuilding only when size, count or reveal changes lets repaints for hover or the
            // pulse reuse the frozen geometry.
            if (size == _builtFor && _builtCount == _values.Length && Math.Abs(reveal - _builtReveal) < 1e-6) return;
            _builtFor = size;
            _builtCount = _values.Length;
            _builtReveal = reveal;

            Rect p = Plot;
            double floor = Math.Min(_baseline, _values.Min());
            double ceiling = Math.Max(_baseline, _values.Max());
            // The range always includes the baseline. The spread is at least 1 or 2 % of
            // |baseline|, so a flat series still gets height. For example, with a baseline of
            // 50000 and values from 49000 to 52000, the spread is 3000, giving _min 48760 and _max
            // 52360. With all values at 50000, the spread is 1000, giving 49920 to 50120.
            double spread = Math.Max(ceiling - floor, Math.Max(1, Math.Abs(_baseline) * 0.02));
            _min = floor - spread * 0.08;
            _max = ceiling + spread * 0.12;

            // The last revealed index: 101 values at reveal 0.5 give index 50. At least index 0 is
            // always kept.
            int visible = Math.Max(0, (int)Math.Floor((_values.Length - 1) * reveal));
            // There is about one bucket per horizontal pixel, with 60 at minimum.
            int buckets = (int)Math.Max(60, p.Width);
            List<int> keep = Thin(visible, buckets);
            List<Point> pts = keep.Select(i => new Point(X(i), Y(_values[i]))).ToList();
            // A lone point is duplicated half a pixel to the right, so Smooth has one segment to
            // draw and the fill gets a width.
            if (pts.Count == 1) pts.Add(new Point(pts[0].X + 0.5, pts[0].Y));
            // The tip of the revealed line; the ring, the burst, the value pill and the spark
            // cutoff are all placed from it.
            _head = pts[pts.Count - 1];

            double baseY = Y(_baseline);
            _line = Smooth(pts, false, baseY);
            _fillUp = Smooth(pts, true, baseY);
            _fillDown = _fillUp;

            StreamGeometry dip = new StreamGeometry();
            using (StreamGeometryContext dc = dip.Open())
            {
                // The band lies between the running high (top edge, traced forward) and the value
                // (bottom edge, traced back); where the value sits at its high, the band has zero
                // height.
                double run = double.NegativeInfinity;
                List<Point> top = new List<Point>(), bottom = new List<Point>();
                foreach (int i in keep)
                {
                    run = Math.Max(run, _values[i]);
                    top.Add(new Point(X(i), Y(run)));
                    bottom.Add(new Point(X(i), Y(_values[i])));
                }
                if (top.Count > 1)
                {
                    dc.BeginFigure(top[0], true, true);
                    dc.PolyLineTo(top.Skip(1).ToList(), true, false);
                    bottom.Reverse();
                    dc.PolyLineTo(bottom, true, false);
                }
            }
            dip.Freeze();
            _dip = dip;

            _sparks = new List<Point>();
            // The running max starts at the baseline, so only highs above the start get sparks. It
            // advances even for highs that are skipped for being within 34 px of the last spark
            // shown.
            double runMax = _baseline;
            double lastShown = double.NegativeInfinity;
            foreach (int i in keep)
            {
                if (_values[i] <= runMax) continue;
                runMax = _values[i];
                double sx = X(i);
                if (sx - lastShown < 34) continue;
                _sparks.Add(new Point(sx, Y(_values[i])));
                lastShown = sx;
            }
            // The list is thinned to every ceil(n/12)th spark; for example, 20 sparks give a step
            // of 2, which keeps 10.
            if (_sparks.Count > 12) _sparks = _sparks.Where((point, k) => k % (int)Math.Ceiling(_sparks.Count / 12.0) == 0).ToList();
        }

        /// <summary>
        /// Min-max decimation over indices 0..last. Up to twice the bucket count, every index is
        /// kept. Beyond that, each bucket contributes its lowest and highest index in order, so
        /// spikes survive. For example, 1000 points in 100 buckets give a span of 10, and bucket 3
        /// scans indices 30 to 39.
        /// </summary>
        private List<int> Thin(int last, int buckets)
        {
            List<int> keep = new List<int>();
            int total = last + 1;
            if (total <= buckets * 2)
            {
                for (int i = 0; i < total; i++) keep.Add(i);
                return keep;
            }
            double span = (double)total / buckets;
            for (int b = 0; b < buckets; b++)
            {
                int from = (int)(b * span);
                int to = Math.Min(total, (int)((b + 1) * span));
                if (to <= from) continue;
                int lo = from, hi = from;
                for (int i = from; i < to; i++)
                {
                    if (_values[i] < _values[lo]) lo = i;
                    if (_values[i] > _values[hi]) hi = i;
                }
                keep.Add(Math.Min(lo, hi));
                if (lo != hi) keep.Add(Math.Max(lo, hi));
            }
            // The revealed end point is always included, so the line reaches exactly the tip.
            if (keep[keep.Count - 1] != last) keep.Add(last);
            return keep;
        }

        /// <summary>
        /// Builds a Catmull-Rom-style Bezier path with tension 0.18, clamping neighbours at the
        /// ends. For example, with p0 (0,0), p1 (10,10) and p2 (20,0), c1 is (13.6, 10). Above 600
        /// points it uses straight segments. In closed mode the figure starts on the baseline under
        /// the first point and returns to it under the last point.
        /// </summary>
        private static Geometry Smooth(List<Point> pts, bool closedToBaseline, double baseY)
        {
            StreamGeometry g = new StreamGeometry();
            using (StreamGeometryContext c = g.Open())
            {
                if (closedToBaseline)
                {
                    c.BeginFigure(new Point(pts[0].X, baseY), true, true);
                    // The vertical edges up from the baseline are unstroked; only the curve itself
                    // is stroked.
                    c.LineTo(pts[0], false, false);
                }
                else c.BeginFigure(pts[0], false, false);
                bool dense = pts.Count > 600;
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    if (dense)
                    {
                        c.LineTo(pts[i + 1], true, true);
                        continue;
                    }
                    Point p0 = pts[Math.Max(0, i - 1)], p1 = pts[i], p2 = pts[i + 1], p3 = pts[Math.Min(pts.Count - 1, i + 2)];
                    Point c1 = new Point(p1.X + (p2.X - p0.X) * 0.18, p1.Y + (p2.Y - p0.Y) * 0.18);
                    Point c2 = new Point(p2.X - (p3.X - p1.X) * 0.18, p2.Y - (p3.Y - p1.Y) * 0.18);
                    c.BezierTo(c1, c2, p2, true, true);
                }
                if (closedToBaseline) c.LineTo(new Point(pts[pts.Count - 1].X, baseY), false, false);
            }
            g.Freeze();
            return g;
        }

        private Color C(string key, Color fallback)
        {
            // Uses the themed colour when the resource resolves to a SolidColorBrush, and the
            // built-in fallback otherwise.
            if (TryFindResource(key) is SolidColorBrush brush) return brush.Color;
            return fallback;
        }

        private static Color A(Color c, byte a) { return Color.FromArgb(a, c.R, c.G, c.B); }
        /// <summary>
        /// Blends each channel toward 255; for example, R 100 with an amount of 0.5 gives 177 after
        /// the byte cast truncates 177.5.
        /// </summary>
        private static Color Lighter(Color c, double amount) { return Color.FromRgb((byte)(c.R + (255 - c.R) * amount), (byte)(c.G + (255 - c.G) * amount), (byte)(c.B + (255 - c.B) * amount)); }

        private static SolidColorBrush B(Color c) { SolidColorBrush b = new SolidColorBrush(c); b.Freeze(); return b; }

        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            Renders++;
            // The transparent fill makes the whole rectangle hit-testable, so mouse moves register
            // even over blank areas.
            dc.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            double dip = System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip;
            FontFamily family = (TryFindResource("AppFontFamily") as FontFamily) ?? new FontFamily("Segoe UI");
            Typeface face = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            Typeface bold = new Typeface(family, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);

            Color teal = C("GainBrush", Color.FromRgb(16, 185, 129));
            Color rose = C("LossBrush", Color.FromRgb(244, 63, 94));
            Color muted = C("TextMutedBrush", Colors.Gray);
            Color rule = C("LineBrush", Colors.DimGray);
            Color ink = C("TextBrush", Colors.White);
            Color surface = C("SurfaceBrush", Colors.Black);

            Func<string, double, Color, bool, FormattedText> text = (s, size, c, strong) =>
                new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, strong ? bold : face, size, B(c), dip);

            // With no data, a faint sketch of Ghost is drawn, scaled to its own min and max, under
            // the EmptyText message.
            if (_values.Length == 0)
            {
                if (_ghost != null && _ghost.Count > 1 && ActualWidth > 40 && ActualHeight > 40)
                {
                    double gmin = _ghost.Min(), gmax = _ghost.Max();
                    // A flat ghost gets a unit range to avoid dividing by zero.
                    if (gmax - gmin < 1e-9) gmax = gmin + 1;
                    Rect region = new Rect(PadTop, 22, ActualWidth - 32, ActualHeight - 44);
                    StreamGeometry g = new StreamGeometry();
                    using (StreamGeometryContext c = g.Open())
                    {
                        for (int i = 0; i < _ghost.Count; i++)
                        {
                            Point pt = new Point(region.Left + region.Width * i / (_ghost.Count - 1), region.Bottom - region.Height * (_ghost[i] - gmin) / (gmax - gmin));
                            if (i == 0) c.BeginFigure(pt, false, false);
                            else c.LineTo(pt, true, true);
                        }
                    }
                    g.Freeze();
                    dc.DrawGeometry(null, new System.Windows.Media.Pen(B(A(muted, 90)), 2) { LineJoin = PenLineJoin.Round }, g);
                    FormattedText tag = text(GhostLabel ?? "", 11, muted, false);
                    dc.DrawText(tag, new Point(region.Left, 4));
                }
                FormattedText empty = text(EmptyText ?? "", 13, muted, false);
                dc.DrawText(empty, new Point((ActualWidth - empty.Width) / 2, (ActualHeight - empty.Height) / 2));
                return;
            }

            // Reveal is read once, so Build and the final-value lookup below use the same index.
            double reveal = Reveal;
            Build(reveal);
            Rect plot = Plot;
            double baseY = Y(_baseline);

            System.Windows.Media.Pen gridPen = new System.Windows.Media.Pen(B(A(rule, 70)), 1);
            foreach (double tick in Ticks(_min, _max, 4))
            {
                double y = Y(tick);
                if (y < plot.Top - 1 || y > plot.Bottom + 1) continue;
                dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
                FormattedText label = text(Short(tick), 11, muted, false);
                dc.DrawText(label, new Point(plot.Left - label.Width - 8, y - label.Height / 2));
            }

            // The five X labels sit at indices 0, 25, 50, 75 and 100 %; for example, 9 values give
            // indices 0, 2, 4, 6 and 8. Each label is clamped inside the plot.
            if (Labels != null && Labels.Count == _values.Length && _values.Length > 1)
            {
                for (int s = 0; s <= 4; s++)
                {
                    int idx = (int)Math.Round(s / 4.0 * (_values.Length - 1));
                    FormattedText label = text(Labels[idx], 11, muted, false);
                    double x = Math.Max(plot.Left, Math.Min(plot.Right - label.Width, X(idx) - label.Width / 2));
                    dc.DrawText(label, new Point(x, plot.Bottom + 8));
                }
            }

            Color teal2 = Lighter(teal, 0.15), teal3 = Lighter(teal, 0.35);
            // The clips extend far past the plot vertically, so everything above the baseline
            // draws through clipUp and everything below through clipDown.
            Rect clipUp = new Rect(plot.Left - 20, -1000, plot.Width + 40, Math.Max(0, baseY + 1000));
            Rect clipDown = new Rect(plot.Left - 20, baseY, plot.Width + 40, Math.Max(0, ActualHeight + 1000 - baseY));
            // The gradients use absolute coordinates: the gain fill fades from the plot top down
            // to the baseline, and the loss fill fades from the baseline down to the bottom.
            LinearGradientBrush fillUp = new LinearGradientBrush(A(teal2, 105), A(teal, 0), new Point(0, 0), new Point(0, 1)) { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, plot.Top), EndPoint = new Point(0, baseY) };
            fillUp.Freeze();
            LinearGradientBrush fillDown = new LinearGradientBrush(A(rose, 0), A(rose, 110), new Point(0, 0), new Point(0, 1)) { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, baseY), EndPoint = new Point(0, plot.Bottom) };
            fillDown.Freeze();
            dc.PushClip(new RectangleGeometry(clipUp)); dc.DrawGeometry(fillUp, null, _fillUp); dc.Pop();
            dc.PushClip(new RectangleGeometry(clipDown)); dc.DrawGeometry(fillDown, null, _fillDown); dc.Pop();

            dc.DrawGeometry(B(A(rose, 34)), null, _dip);

            System.Windows.Media.Pen dash = new System.Windows.Media.Pen(B(A(muted, 170)), 1) { DashStyle = new DashStyle(new double[] { 4, 4 }, 0) };
            dc.DrawLine(dash, new Point(plot.Left, baseY), new Point(plot.Right, baseY));
            FormattedText baseLabel = text("Start " + Money(_baseline), 11, muted, false);

            // Per side, the line is stroked three times (a 10 px faint halo, a 5 px glow, then a
            // 2.4 px gradient edge), each clipped to that side of the baseline.
            foreach (bool up in new[] { true, false })
            {
                Color band = up ? teal3 : Lighter(rose, 0.15);
                dc.PushClip(new RectangleGeometry(up ? clipUp : clipDown));
                dc.DrawGeometry(null, new System.Windows.Media.Pen(B(A(band, 28)), 10) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, _line);
                dc.DrawGeometry(null, new System.Windows.Media.Pen(B(A(band, 70)), 5) { LineJoin = PenLineJoin.Round }, _line);
                LinearGradientBrush edge = up
                    ? new LinearGradientBrush(teal, teal3, new Point(0, 0), new Point(1, 0))
                    : new LinearGradientBrush(rose, Lighter(rose, 0.25), new Point(0, 0), new Point(1, 0));
                edge.Freeze();
                dc.DrawGeometry(null, new System.Windows.Media.Pen(edge, 2.4) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, _line);
                dc.Pop();
            }

            foreach (Point m in _sparks)
            {
                if (m.X > _head.X + 0.5) continue;
                dc.DrawEllipse(B(A(teal3, 60)), null, m, 5.5, 5.5);
                dc.DrawEllipse(B(Lighter(teal, 0.55)), null, m, 2.6, 2.6);
            }

            // Seconds since midnight give the pulse a 1.4 s phase: the ring grows from radius 5 to
            // 18 while its alpha falls from 150 to 0.
            double age = (DateTime.Now - DateTime.Today).TotalSeconds;
            // The same index as the tip, so the pill and accent colour match the revealed end.
            double finalValue = _values[Math.Max(0, (int)Math.Floor((_values.Length - 1) * reveal))];
            Color accent = finalValue >= _baseline ? teal3 : Lighter(rose, 0.2);

            double trail = (age % 1.4) / 1.4;
            dc.DrawEllipse(null, new System.Windows.Media.Pen(B(A(accent, (byte)(150 * (1 - trail)))), 2), _head, 5 + 13 * trail, 5 + 13 * trail);
            // When _lastHigh is MinValue, flash is huge and no rays are drawn. During a burst, 8
            // rays at 45° move out from 8 to 26 px and fade.
            double flash = (DateTime.Now - _lastHigh).TotalSeconds / BurstSeconds;
            if (flash >= 0 && flash < 1)
            {
                for (int k = 0; k < 8; k++)
                {
                    double angle = k * Math.PI / 4, near = 8 + PadRight * flash, far = near + 7;
                    dc.DrawLine(new System.Windows.Media.Pen(B(A(Lighter(teal, 0.5), (byte)(230 * (1 - flash)))), 2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, new Point(_head.X + Math.Cos(angle) * near, _head.Y + Math.Sin(angle) * near), new Point(_head.X + Math.Cos(angle) * far, _head.Y + Math.Sin(angle) * far));
                }
            }
            dc.DrawEllipse(B(accent), new System.Windows.Media.Pen(B(surface), 2), _head, 5.5, 5.5);

            // The change is measured against |baseline|; for example, a baseline of 50000 and a
            // final value of 51250 give " +2.5%". The percentage is omitted when the baseline is
            // 0.
            string delta = _baseline != 0 ? " " + ((((finalValue - _baseline) / Math.Abs(_baseline)) * 100) >= 0 ? "+" : "") + ((((finalValue - _baseline) / Math.Abs(_baseline)) * 100)).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture) + "%" : "";
            FormattedText mark = text(Money(finalValue) + delta, 13, Lighter(accent, 0.3), true);
            double boxW = mark.Width + 16, boxH = mark.Height + 6;
            // The pill sits up and to the left of the tip, clamped inside the plot.
            double boxX = Math.Min(plot.Right - boxW, Math.Max(plot.Left, _head.X - boxW - 10));
            double boxY = Math.Max(plot.Top, Math.Min(plot.Bottom - boxH, _head.Y - boxH - 10));
            dc.DrawRoundedRectangle(B(A(surface, 230)), new System.Windows.Media.Pen(B(A(accent, 200)), 1.2), new Rect(boxX, boxY, boxW, boxH), boxH / 2, boxH / 2);
            dc.DrawText(mark, new Point(boxX + 8, boxY + 3));

            // The start label is placed only after the pill's rectangle is known, so it can avoid
            // the pill.
            StartLabelAt = StartLabelPlace(new Rect(boxX, boxY, boxW, boxH), plot, baseY, baseLabel.Width, baseLabel.Height);
            dc.DrawText(baseLabel, StartLabelAt);

            // Hover is ignored until the draw-in finishes, so the pin never lands on a part of the
            // line not yet drawn.
            if (_hover >= 0 && _hover < _values.Length && reveal >= 1)
            {
                Point pin = new Point(X(_hover), Y(_values[_hover]));
                dc.DrawLine(new System.Windows.Media.Pen(B(A(muted, 120)), 1), new Point(pin.X, plot.Top), new Point(pin.X, plot.Bottom));
                dc.DrawEllipse(B(_values[_hover] >= _baseline ? teal3 : rose), new System.Windows.Media.Pen(B(surface), 2), pin, 5, 5);
                string lines = Describe != null ? Describe(_hover) : null;
                if (string.IsNullOrEmpty(lines)) lines = (Labels != null && _hover < Labels.Count ? Labels[_hover] + "\n" : "") + "Account " + Money(_values[_hover]);
                FormattedText tip = text(lines, 12, ink, false);
                double tipW = tip.Width + 18, tipH = tip.Height + 12;
                // The tip box goes to the right of the pin unless it would pass the plot's right
                // edge, then it goes to the left; it is then clamped to the control.
                double tipX = pin.X + 14 + tipW > plot.Right ? pin.X - 14 - tipW : pin.X + 14;
                double tipY = Math.Max(plot.Top, Math.Min(plot.Bottom - tipH, pin.Y - tipH / 2));
                tipX = Math.Max(0, Math.Min(ActualWidth - tipW, tipX));
                tipY = Math.Max(0, Math.Min(ActualHeight - tipH, tipY));
                HoverBoxAt = new Rect(tipX, tipY, tipW, tipH);
                dc.DrawRoundedRectangle(B(A(surface, 240)), new System.Windows.Media.Pen(B(A(rule, 220)), 1), new Rect(tipX, tipY, tipW, tipH), 6, 6);
                dc.DrawText(tip, new Point(tipX + 9, tipY + 6));
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_values.Length == 0) return;
            Rect plot = Plot;
            double x = e.GetPosition(this).X;
            // Snaps to the nearest index; for example, with plot left 58, width 400 and 5 values,
            // x 158 maps to round(0.25 × 4) = 1.
            int idx = _values.Length <= 1 ? 0 : (int)Math.Round((x - plot.Left) / plot.Width * (_values.Length - 1));
            idx = Math.Max(0, Math.Min(_values.Length - 1, idx));
            if (idx != _hover) { _hover = idx; InvalidateVisual(); }
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hover != -1) { _hover = -1; InvalidateVisual(); }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // _hover is -1 after the mouse leaves, so clicks only report while a point is
            // highlighted.
            if (_hover >= 0) PointClicked?.Invoke(_hover);
        }

        public static List<double> Ticks(double min, double max, int count)
        {
            List<double> ticks = new List<double>();
            double span = max - min;
            if (span <= 0 || count < 1) return ticks;
            double raw = span / count;
            double power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            // Picks the smallest step from 1, 2, 2.5, 5 or 10 times a power of ten that is at
            // least span/count. For example, 48760 to 52360 over 4 gives a raw step of 900, so the
            // step is 1000, with ticks at 49000 to 52000.
            double nice = new[] { 1, 2, 2.5, 5, 10 }.Select(m => m * power).First(s => s >= raw);
            // The tolerance keeps a tick at max despite float drift, and rounding to 6 places
            // drops accumulated error.
            for (double t = Math.Ceiling(min / nice) * nice; t <= max + nice * 1e-9; t += nice) ticks.Add(Math.Round(t, 6));
            return ticks;
        }

        public static string Short(double v)
        {
            double a = Math.Abs(v);
            string sign = v < 0 ? "-" : "";
            // Compact axis text: 1,500,000 gives "$1.5M", 12,345 gives "$12.3K", 150,000 gives
            // "$150K", and -2,500 gives "-$2.5K"; at 100K and 10M and above, decimals are dropped.
            if (a >= 1000000) return sign + "$" + (a / 1000000).ToString(a >= 10000000 ? "0" : "0.#", System.Globalization.CultureInfo.CurrentCulture) + "M";
            if (a >= 1000) return sign + "$" + (a / 1000).ToString(a >= 100000 ? "0" : "0.#", System.Globalization.CultureInfo.CurrentCulture) + "K";
            return sign + "$" + a.ToString("0", System.Globalization.CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Whole dollars with current-culture grouping, with the minus placed before the dollar
        /// sign.
        /// </summary>
        private static string Money(double v) { return (v < 0 ? "-$" : "$") + Math.Abs(v).ToString("N0", System.Globalization.CultureInfo.CurrentCulture); }
    }
}
