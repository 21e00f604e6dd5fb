/*
 * Draws a running profit-and-loss chart as a WPF element, with a dollar scale in a column on the
 * right and a time axis along the bottom. OnRender fits the vertical range to the series it will
 * draw and lays down the grid and zero line. It then draws either stairs with one column per entry
 * in Points, or, when IsTimelineFor accepts Curve and Points, hands off to RenderTimeline.
 * RenderTimeline plots Curve against real time and seats each Points entry on that line. Both
 * paths colour fill and stroke above and below zero separately, tag the final total, ring the
 * entry whose Id equals HighlightId and show a crosshair readout. The mouse handlers only store
 * the pointer; HoverIndex is then set during rendering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;

namespace CyleNia.TIProGUI.HollyV2
{
    public sealed class EquityChart : FrameworkElement
    {
        /// <summary>
        /// Each of the four properties is registered with AffectsRender, so assigning a new value
        /// schedules another OnRender. Changing items inside a list that is already assigned does
        /// not call SetValue, so it does not redraw by itself.
        /// </summary>
        public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(nameof(Points), typeof(IReadOnlyList<EquityPoint>), typeof(EquityChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty CurveProperty = DependencyProperty.Register(nameof(Curve), typeof(IReadOnlyList<EquityPoint>), typeof(EquityChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty HighlightIdProperty = DependencyProperty.Register(nameof(HighlightId), typeof(string), typeof(EquityChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty TimeFormatProperty = DependencyProperty.Register(nameof(TimeFormat), typeof(string), typeof(EquityChart), new FrameworkPropertyMetadata("H:mm", FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// Holds -1 when the pointer is outside the plot or there is no data. In step mode it is
        /// the column under the pointer; in timeline mode it is the Points index of the nearest
        /// marker within 11 scaled pixels.
        /// </summary>
        public int HoverIndex { get; private set; } = -1;
        /// <summary>
        /// Pointer position in this element's coordinates, or null after the pointer leaves; only
        /// the render passes read it.
        /// </summary>
        Point? _hover;
        /// <summary>
        /// AxisWidth and TimeAxisHeight are multiplied by the theme scale before use, while TopPad
        /// is used as a fixed gap.
        /// </summary>
        const double AxisWidth = 58, TimeAxisHeight = 18, TopPad = 8;
        /// <summary>
        /// Ascending candidates for the timeline tick interval; the first one whose on-screen width
        /// reaches a label's width is chosen, and the last one, 480, serves when none does.
        /// </summary>
        static readonly int[] TickMinutes = { 1, 2, 5, 10, 15, 30, 60, 120, 180, 240, 360, 480 };
        public IReadOnlyList<EquityPoint> Points { get => (IReadOnlyList<EquityPoint>)GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
        public IReadOnlyList<EquityPoint> Curve { get => (IReadOnlyList<EquityPoint>)GetValue(CurveProperty); set => SetValue(CurveProperty, value); }
        /// True when a real-time record exists to draw the line as: that gives the horizontal
        /// axis real time, which is what makes intermittence legible. Without it the line falls
        /// back to one step per event.
        public bool IsTimeline => IsTimelineFor(Curve, Points);
        /// <summary>
        /// Two curve samples are the fewest that give a time span with two ends, and at least one
        /// event must exist to place on it. Static so the same test can be made without an
        /// instance.
        /// </summary>
        public static bool IsTimelineFor(IReadOnlyList<EquityPoint> curve, IReadOnlyList<EquityPoint> steps)
            => curve != null && curve.Count >= 2 && steps != null && steps.Count > 0;
        public string HighlightId { get => (string)GetValue(HighlightIdProperty); set => SetValue(HighlightIdProperty, value); }
        public string TimeFormat { get => (string)GetValue(TimeFormatProperty); set => SetValue(TimeFormatProperty, value); }
        /// <summary>
        /// Pointer moves are caught anywhere on the element because OnRender first fills the whole
        /// area with a transparent rectangle.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        { base.OnMouseMove(e); _hover = e.GetPosition(this); InvalidateVisual(); }
        protected override void OnMouseLeave(MouseEventArgs e)
        { base.OnMouseLeave(e); _hover = null; HoverIndex = -1; InvalidateVisual(); }

        /// <summary>
        /// Rounds a raw interval up to 1, 2, 2.5, 5 or 10 times a power of ten. For example, 37
        /// gives magnitude 10 and residual 3.7, so the result is 50; 0.8 gives magnitude 0.1 and
        /// residual 8, so the result is 1.
        /// </summary>
        static double NiceStep(double raw)
        {
            // Log10 of zero or a negative number has no usable result, so such input falls back to
            // a step of 1.
            if (raw <= 0) return 1;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double residual = raw / magnitude;
            double nice = residual <= 1 ? 1 : residual <= 2 ? 2 : residual <= 2.5 ? 2.5 : residual <= 5 ? 5 : 10;
            return nice * magnitude;
        }

        /// <summary>
        /// Amounts under half a dollar in magnitude print as plain "$0" instead of going through
        /// HollyMath.SignedWholeDollars.
        /// </summary>
        static string Money(double v) => Math.Abs(v) < 0.5 ? "$0" : HollyMath.SignedWholeDollars(v);

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth, height = ActualHeight;
            double scale = HollyTheme.Scale(this);
            // Hit-testable even over the empty area, so hover info works wherever the pointer is.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));
            // Below this size only the transparent hit area is drawn and HoverIndex keeps its last
            // value.
            if (width < 60 || height < 40) return;

            // Theme brushes are looked up by key on every render, each with a fixed fallback when
            // the resource is missing or is not a Brush.
            Brush gain = (TryFindResource("GainBrush") as Brush) ?? Brushes.SeaGreen;
            Brush loss = (TryFindResource("LossBrush") as Brush) ?? Brushes.IndianRed;
            Brush line = (TryFindResource("LineBrush") as Brush) ?? Brushes.DimGray;
            Brush dim = (TryFindResource("TextDimBrush") as Brush) ?? Brushes.Gray;
            Brush muted = (TryFindResource("TextMutedBrush") as Brush) ?? Brushes.Gray;
            Brush text = (TryFindResource("TextBrush") as Brush) ?? Brushes.White;
            Brush back = (TryFindResource("BgBrush") as Brush) ?? Brushes.Black;
            Brush chrome = (TryFindResource("ChromeBrush") as Brush) ?? Brushes.Black;
            Brush accent = (TryFindResource("AccentBrush") as Brush) ?? Brushes.Teal;

            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var family = (FontFamily)GetValue(TextElement.FontFamilyProperty);
            var face = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var bold = new Typeface(family, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            // Font sizes are given unscaled and multiplied by the theme scale here, so every label
            // grows with the rest of the layout.
            Func<string, double, Brush, bool, FormattedText> Text = (s, size, brush, isBold) =>
                new FormattedText(s, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    isBold ? bold : face, size * scale, brush, dpi);

            double axisW = AxisWidth * scale, timeH = TimeAxisHeight * scale;
            // The plot starts at x = 0, so plot.Left is zero throughout. The 10-unit minimum keeps
            // the rectangle positive when a large scale makes the axis column wider than the
            // element.
            var plot = new Rect(0, TopPad, Math.Max(10, width - axisW), Math.Max(10, height - timeH - TopPad));
            var pts = Points;
            // With no events, a dotted midline and a centred message are shown, and HoverIndex is
            // cleared, since no column exists to hover.
            if (pts == null || pts.Count == 0)
            {
                dc.DrawLine(new Pen(line, 1) { DashStyle = DashStyles.Dot }, new Point(plot.Left, plot.Top + plot.Height / 2), new Point(plot.Right, plot.Top + plot.Height / 2));
                var none = Text("No signals yet", 10.5, dim, false);
                dc.DrawText(none, new Point((plot.Width - none.Width) / 2, plot.Top + (plot.Height - none.Height) / 2 - 8));
                HoverIndex = -1;
                return;
            }

            bool timeline = IsTimeline;
            // The scale covers the drawn series only. The standing contract: the curve never
            // leaves its plot, and zero stays on screen.
            double low = 0, high = 0;
            // Starting low and high at zero keeps zero inside the range. For totals 120, 340 and
            // -50 the range is -50 to 340; the 12% pad of 46.8 widens it to -96.8 to 386.8.
            foreach (var p in timeline ? Curve : pts)
            { low = Math.Min(low, p.Total); high = Math.Max(high, p.Total); }
            // An all-zero series would give a zero denominator in Y, so it is opened to -1 to 1
            // before padding.
            if (high - low < 1e-9) { high += 1; low -= 1; }
            double pad = (high - low) * 0.12;
            high += pad; low -= pad;
            double top = high, bottom = low;
            // Maps a dollar value to a pixel row: top lands on plot.Top and bottom on plot.Bottom.
            Func<double, double> Y = v => plot.Bottom - plot.Height * (v - bottom) / (top - bottom);
            // Rounding and adding half a pixel centres the one-pixel line on a device pixel row,
            // which keeps it sharp.
            double zeroY = Math.Round(Y(0)) + 0.5;
            var gridPen = new Pen(line, 1) { DashStyle = DashStyles.Dot };
            gridPen.Freeze();

            // Aims at about four grid intervals. For the range -96.8 to 386.8, the raw step 120.9
            // becomes 200; the loop starts at the ceiling of -96.8 / 200 times 200, which is 0,
            // and so draws only the 200 line.
            double step = NiceStep((top - bottom) / 4);
            for (double v = Math.Ceiling(bottom / step) * step; v <= top; v += step)
            {
                // Zero gets its own solid line below, so a grid value that is zero within
                // floating-point drift is skipped.
                if (Math.Abs(v) < step * 1e-6) continue;
                double y = Math.Round(Y(v)) + 0.5;
                dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
                var label = Text(Money(v), 10, dim, false);
                dc.DrawText(label, new Point(plot.Right + 6, y - label.Height / 2));
            }
            dc.DrawLine(new Pen(muted, 1), new Point(plot.Left, zeroY), new Point(plot.Right, zeroY));
            var zero = Text("$0", 10, muted, true);
            dc.DrawText(zero, new Point(plot.Right + 6, zeroY - zero.Height / 2));

            if (timeline)
            {
                RenderTimeline(dc, width, height, scale, plot, axisW, Y, zeroY, top, bottom,
                    gain, loss, dim, muted, text, back, line, accent, gridPen, Text, pts,
                    Curve);
                return;
            }

            // One segment per event: the running total holds between events and changes on
            // them, so the line reads as stairs.
            int stepCount = pts.Count;
            double stepW = stepCount == 1 ? plot.Width : plot.Width / stepCount;
            Func<int, double> X0 = i => plot.Left + stepW * i;

            // area is the open stroked line; border traces the same points but is closed and
            // filled, so the shading reaches down to zero.
            var area = new StreamGeometry();
            var border = new StreamGeometry();
            using (var a = area.Open()) using (var b = border.Open())
            {
                double prev = 0;
                // Both figures start at zero on the left edge, because the first step rises from a
                // previous total of 0.
                a.BeginFigure(new Point(plot.Left, Y(0)), false, false);
                b.BeginFigure(new Point(plot.Left, Y(0)), true, true);
                for (int i = 0; i < stepCount; i++)
                {
                    double right = Math.Min(plot.Right, X0(i + 1));
                    // Per event, the path rises or falls at the column's left edge and then runs
                    // flat to its right edge. With stepW 50 and totals 100 then 60, it goes
                    // (0,Y0), (0,Y100), (50,Y100), (50,Y60) and on to (100,Y60).
                    foreach (var pt in new[] { new Point(X0(i), Y(prev)), new Point(X0(i), Y(pts[i].Total)), new Point(right, Y(pts[i].Total)) })
                    { a.LineTo(pt, true, false); b.LineTo(pt, false, false); }
                    prev = pts[i].Total;
                }
                // Closing the fill back down to zero at the right end makes the shaded region the
                // area between the line and zero.
                b.LineTo(new Point(Math.Min(plot.Right, X0(stepCount)), Y(0)), false, false);
            }
            area.Freeze(); border.Freeze();
            // Fill and line are drawn twice, clipped apart at zero, so the part above it reads
            // as gain and the part below it as loss.
            Brush gainFill = Faded(gain, 0.16), lossFill = Faded(loss, 0.16);
            // The first clip keeps everything above the zero row and the second everything below
            // it; Max(0) keeps the clip heights non-negative.
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, width, Math.Max(0, zeroY))));
            dc.DrawGeometry(gainFill, null, border);
            dc.DrawGeometry(null, new Pen(gain, 2) { LineJoin = PenLineJoin.Round }, area);
            dc.Pop();
            dc.PushClip(new RectangleGeometry(new Rect(0, zeroY, width, Math.Max(0, height - zeroY))));
            dc.DrawGeometry(lossFill, null, border);
            dc.DrawGeometry(null, new Pen(loss, 2) { LineJoin = PenLineJoin.Round }, area);
            dc.Pop();

            // Each label keeps a six pixel clear gap from every label already placed.
            string fmt = TimeFormat ?? "H:mm";
            // Horizontal extents (left, right) of the time labels drawn so far.
            var placed = new List<Tuple<double, double>>();
            int every = 1;
            for (int i = 0; i < stepCount; i += every)
            {
                // Entries with a default timestamp produce an empty string and get no label; other
                // times pass through HollyTimeDisplay.User before formatting.
                string day = pts[i].Time == default(DateTime) ? "" : HollyTimeDisplay.User(pts[i].Time).ToString(fmt, System.Globalization.CultureInfo.CurrentCulture);
                if (day.Length == 0) continue;
                var label = Text(day, 10, dim, false);
                // The label is centred under its column and clamped so it stays within 0 to
                // plot.Width.
                double left = Math.Max(0, Math.Min(plot.Width - label.Width, X0(i) + stepW / 2 - label.Width / 2));
                double right = left + label.Width;
                // For example, with a label already at 10 to 40, a new one at 44 to 74 is skipped,
                // because 44 is less than 40 + 6 and 74 is more than 10 - 6.
                if (placed.Any(r => left < r.Item2 + 6 && right > r.Item1 - 6)) continue;
                placed.Add(Tuple.Create(left, right));
                dc.DrawLine(gridPen, new Point(Math.Round(X0(i) + stepW / 2) + 0.5, plot.Bottom), new Point(Math.Round(X0(i) + stepW / 2) + 0.5, plot.Bottom + 3));
                dc.DrawText(label, new Point(left, plot.Bottom + 3));
            }

            var dotPen = new Pen(back, 1); dotPen.Freeze();
            // The highlighted entry is skipped in this pass and drawn afterwards, so its ring sits
            // on top of neighbouring dots.
            int highlight = -1;
            for (int i = 0; i < stepCount; i++)
            {
                double prevTotal = i == 0 ? 0 : pts[i - 1].Total;
                // A dot is coloured by the change from the previous total, taken as 0 for the
                // first entry, rather than by the sign of the total.
                bool positive = pts[i].Total >= prevTotal;
                // Dots sit at the column centre, held 2 pixels inside the right edge so they are
                // not cut off.
                double px = Math.Min(plot.Right - 2, X0(i) + stepW / 2), py = Y(pts[i].Total);
                // If several entries share the Id, the last one becomes the highlight.
                if (HighlightId != null && pts[i].Id == HighlightId) { highlight = i; continue; }
                // Beyond 30 events the dots shrink from radius 3 to 2.
                dc.DrawEllipse(positive ? gain : loss, dotPen, new Point(px, py), stepCount > 30 ? 2 : 3, stepCount > 30 ? 2 : 3);
            }

            if (highlight >= 0)
            {
                double prevTotal = highlight == 0 ? 0 : pts[highlight - 1].Total;
                bool positive = pts[highlight].Total >= prevTotal;
                double px = Math.Min(plot.Right - 2, X0(highlight) + stepW / 2), py = Y(pts[highlight].Total);
                dc.DrawEllipse(null, new Pen(accent, 1.5), new Point(px, py), 7, 7);
                dc.DrawEllipse(positive ? gain : loss, dotPen, new Point(px, py), 4, 4);
                var label = Text(pts[highlight].Symbol ?? "", 10, text, true);
                double lx = Math.Max(2, Math.Min(plot.Width - label.Width - 2, px - label.Width / 2));
                // The symbol goes above the dot unless that would cross the plot top, in which
                // case it goes below.
                double ly = py - 10 * scale - label.Height < plot.Top ? py + 10 * scale : py - 10 * scale - label.Height;
                dc.DrawText(label, new Point(lx, ly));
            }

            // The final total is marked by a dashed line across the plot and a coloured tag in the
            // axis column.
            double today = pts[stepCount - 1].Total;
            Brush lineColor = today >= 0 ? gain : loss;
            double todayY = Math.Round(Y(today)) + 0.5;
            dc.DrawLine(new Pen(lineColor, 1) { DashStyle = new DashStyle(new double[] { 1, 2 }, 0) }, new Point(plot.Left, todayY), new Point(plot.Right, todayY));
            DrawTag(dc, Text, HollyMath.SignedWholeDollars(today), todayY, lineColor, plot.Right, axisW);

            // Hover: a full crosshair, with every value on the line spelled out.
            HoverIndex = -1;
            if (_hover is Point m && m.X >= 0 && m.X <= plot.Right && m.Y >= plot.Top && m.Y <= plot.Bottom)
            {
                var p = m;
                // Picks the column under the pointer, clamped to valid indices. With stepW 50, x =
                // 120 gives floor(2.4) = 2.
                int hover = Math.Max(0, Math.Min(stepCount - 1, (int)Math.Floor((p.X - plot.Left) / stepW)));
                HoverIndex = hover;
                var crosshair = new Pen(dim, 1) { DashStyle = DashStyles.Dot };
                double hx = Math.Min(plot.Right - 2, X0(hover) + stepW / 2);
                dc.DrawLine(crosshair, new Point(plot.Left, p.Y), new Point(plot.Right, p.Y));
                dc.DrawLine(crosshair, new Point(hx, plot.Top), new Point(hx, plot.Bottom));
                // Inverts Y, giving the dollar value at the pointer's height for the axis tag.
                double hoverVal = top - (p.Y - plot.Top) / plot.Height * (top - bottom);
                DrawTag(dc, Text, Money(hoverVal), p.Y, dim, plot.Right, axisW);
                var pt = pts[hover];
                double prevTotal = hover == 0 ? 0 : pts[hover - 1].Total;
                double change = pt.Total - prevTotal;
                Brush changeBrush = change > 0 ? gain : change < 0 ? loss : muted;
                // Direction is added only when a symbol exists; the time is appended only for a
                // non-default timestamp.
                string tip = pt.Symbol + (pt.Symbol == null ? "" : pt.IsLong ? " LONG" : " SHORT")
                             + (pt.Time == default(DateTime) ? "" : "  " + HollyTimeDisplay.User(pt.Time).ToString(fmt, System.Globalization.CultureInfo.CurrentCulture));
                var s1 = Text(tip, 10, text, true);
                var s2 = Text(HollyMath.SignedWholeDollars(change), 10, changeBrush, true);
                var s3 = Text("total " + HollyMath.SignedWholeDollars(pt.Total), 10, pt.Total >= 0 ? gain : loss, true);
                // Width is the three texts plus two 8-pixel gaps and 6 pixels of padding on each
                // side, capped to the plot width.
                double tw = Math.Min(plot.Width - 4, s1.Width + s2.Width + s3.Width + 16 + 12);
                double th = s1.Height + 4;
                var shade = new Rect(2, plot.Top, tw, th);
                dc.DrawRoundedRectangle(Faded(back, 0.88), new Pen(line, 1), shade, 3, 3);
                double sx = shade.X + 6, sy = shade.Y + 2;
                dc.DrawText(s1, new Point(sx, sy)); sx += s1.Width + 8;
                dc.DrawText(s2, new Point(sx, sy)); sx += s2.Width + 8;
                dc.DrawText(s3, new Point(sx, sy));
            }
        }

        void RenderTimeline(DrawingContext dc, double w, double h, double scale, Rect plot, double axisW,
            Func<double, double> Y, double zeroY, double top, double bottom,
            Brush gain, Brush loss, Brush dim, Brush muted, Brush text, Brush back, Brush grid, Brush accent,
            Pen gridPen, Func<string, double, Brush, bool, FormattedText> Text, IReadOnlyList<EquityPoint> pts, IReadOnlyList<EquityPoint> curve)
        {
            string fmt = TimeFormat ?? "H:mm";

            // The record runs exactly from its first second to its last; the margin is added
            // only around drawing, so positions stay true to real time.
            int last = curve.Count - 1;
            // t0 and t1 are the first and last samples in display time, in ticks; the span is
            // floored at one minute so the mapping never divides by zero.
            double t0 = HollyTimeDisplay.User(curve[0].Time).Ticks, t1 = HollyTimeDisplay.User(curve[last].Time).Ticks;
            double span = Math.Max(t1 - t0, TimeSpan.FromMinutes(1).Ticks);
            // Xt adds 3% of the span as a margin on the left only: t1 lands exactly on the right
            // edge. With a 60-minute span, air is 1.8 minutes, so t0 sits 1.8 / 61.8, about 2.9%,
            // of the way across.
            double air = span * 0.03;
            Func<DateTime, double> Xt = t => plot.Left + plot.Width * ((HollyTimeDisplay.User(t).Ticks - t0 + air) / (span + air));

            // Profit and loss of the same line, measured from the same zero.
            var area = new StreamGeometry();
            var border = new StreamGeometry();
            using (var a = area.Open()) using (var b = border.Open())
            {
                var first = new Point(Xt(curve[0].Time), Y(curve[0].Total));
                a.BeginFigure(first, false, false);
                // The fill figure starts at zero below the first sample, rises to it, follows the
                // line, then drops to zero under the last sample.
                b.BeginFigure(new Point(first.X, Y(0)), true, true);
                b.LineTo(first, false, false);
                for (int i = 1; i <= last; i++)
                {
                    var p = new Point(Xt(curve[i].Time), Y(curve[i].Total));
                    a.LineTo(p, true, false);
                    b.LineTo(p, false, false);
                }
                b.LineTo(new Point(Xt(curve[last].Time), Y(0)), false, false);
            }
            area.Freeze(); border.Freeze();
            Brush gainFill = Faded(gain, 0.16), lossFill = Faded(loss, 0.16);
            dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, Math.Max(0, zeroY))));
            dc.DrawGeometry(gainFill, null, border);
            dc.DrawGeometry(null, new Pen(gain, 2) { LineJoin = PenLineJoin.Round }, area);
            dc.Pop();
            dc.PushClip(new RectangleGeometry(new Rect(0, zeroY, w, Math.Max(0, h - zeroY))));
            dc.DrawGeometry(lossFill, null, border);
            dc.DrawGeometry(null, new Pen(loss, 2) { LineJoin = PenLineJoin.Round }, area);
            dc.Pop();

            // Intraday ticks: the smallest round interval that leaves labels breathing room.
            double pxPerMinute = plot.Width / ((span + air) / TimeSpan.TicksPerMinute);
            double labelW = 64 * scale;
            int pick = TickMinutes[TickMinutes.Length - 1];
            // For example, 600 pixels over 370.8 minutes is about 1.62 pixels per minute; a
            // 64-pixel label needs at least 39.6 minutes, so 60 is picked.
            foreach (int minutes in TickMinutes) if (pxPerMinute * minutes >= labelW) { pick = minutes; break; }
            // t0 and t1 are already display-time ticks, so these DateTimes need no further
            // conversion.
            var dayStart = new DateTime((long)t0);
            var dayEnd = new DateTime((long)t1);
            // The first tick is the start time rounded up to a multiple of the interval within the
            // day; a start at 9:37 with a 15-minute pick gives 9:45.
            var tick = dayStart.Date.AddMinutes(Math.Ceiling(dayStart.TimeOfDay.TotalMinutes / pick) * pick);
            // At most 48 ticks are drawn, whatever the span.
            for (int ticks = 0; tick <= dayEnd && ticks < 48; ticks++)
            {
                // Same mapping as Xt, applied directly because tick is already in display time.
                double tx = plot.Left + plot.Width * ((tick.Ticks - t0 + air) / (span + air));
                var label = Text(tick.ToString(fmt, System.Globalization.CultureInfo.CurrentCulture), 10, dim, false);
                double lx = Math.Max(0, Math.Min(plot.Width - label.Width, tx - label.Width / 2));
                dc.DrawLine(gridPen, new Point(Math.Round(tx) + 0.5, plot.Bottom), new Point(Math.Round(tx) + 0.5, plot.Bottom + 3));
                dc.DrawText(label, new Point(lx, plot.Bottom + 3));
                tick = tick.AddMinutes(pick);
            }

            var dotPen = new Pen(back, 1); dotPen.Freeze();
            // Dots shrink once there are more than 30 events, as in the step layout.
            double dotR = pts.Count > 30 ? 2 : 3;

            var markers = new Point[pts.Count];
            int highlight = -1;
            var end = curve[last].Time;
            for (int i = 0; i < pts.Count; i++)
            {
                // The marker must sit on the drawn line: clamp its x into the data span only.
                var tm = pts[i].Time;
                // An open trade can carry a timestamp past the saved record. Clamping moves the
                // marker inside the data while the curve below reads the value at that same
                // instant, so the event still lands on the line. Left raw, the marker settles
                // at the right edge while the curve is still descending toward its last level,
                // and the event sits above the line.
                var when = tm == default(DateTime) || pts[i].Time > end ? end : pts[i].Time;
                // The marker's height is read from the curve at the marker's own instant, not
                // taken from its Total, so the marker lands on the drawn line; x is held 2 pixels
                // inside the plot.
                var pt = markers[i] = new Point(Math.Max(plot.Left + 2, Math.Min(plot.Right - 2, Xt(when))), Y(HollyEquityCurve.ValueAt(curve, when)));
                if (HighlightId != null && pts[i].Id == HighlightId) { highlight = i; continue; }
                // In this layout a marker is coloured by the sign of its own Pnl.
                dc.DrawEllipse(pts[i].Pnl >= 0 ? gain : loss, dotPen, pt, dotR, dotR);
            }
            if (highlight >= 0)
            {
                var pt = markers[highlight];
                dc.DrawEllipse(null, new Pen(accent, 1.5), pt, 7, 7);
                dc.DrawEllipse(pts[highlight].Pnl >= 0 ? gain : loss, dotPen, pt, 4, 4);
                var label = Text(pts[highlight].Symbol ?? "", 10, text, true);
                double lx = Math.Max(2, Math.Min(plot.Width - label.Width - 2, pt.X - label.Width / 2));
                double ly = pt.Y - 10 * scale - label.Height < plot.Top ? pt.Y + 10 * scale : pt.Y - 10 * scale - label.Height;
                dc.DrawText(label, new Point(lx, ly));
            }

            double today = curve[last].Total;
            Brush lineColor = today >= 0 ? gain : loss;
            double todayY = Math.Round(Y(today)) + 0.5;
            dc.DrawLine(new Pen(lineColor, 1) { DashStyle = new DashStyle(new double[] { 1, 2 }, 0) }, new Point(plot.Left, todayY), new Point(plot.Right, todayY));
            // A dot at the right edge marks where the line ends, at the final total.
            dc.DrawEllipse(lineColor, dotPen, new Point(plot.Right - 2, Y(today)), 3.5, 3.5);
            DrawTag(dc, Text, HollyMath.SignedWholeDollars(today), todayY, lineColor, plot.Right, axisW);

            HoverIndex = -1;
            if (_hover is Point m && m.X >= 0 && m.X <= plot.Right && m.Y >= plot.Top && m.Y <= plot.Bottom)
            {
                var p = m;
                // Inverse of Xt: turns the pointer's x back into display-time ticks.
                double t = t0 - air + (p.X - plot.Left) / plot.Width * (span + air);
                // The tick count is clamped into the range a DateTime accepts, so pointer
                // positions far outside the data cannot throw.
                DateTime when = new DateTime((long)Math.Max(1, Math.Min(DateTime.MaxValue.Ticks - 1, t)));
                // The time axis comes off the screen inside a real DateTime, so hold it in the
                // saved record's zone before looking it up in Curve's own.
                var at = when - (HollyTimeDisplay.User(curve[0].Time) - curve[0].Time);
                double value = HollyEquityCurve.ValueAt(curve, at);
                int hover = -1;
                // reach shrinks to each closer distance, so the nearest marker within 11 scaled
                // pixels wins; on an exact tie the later index wins.
                double reach = 11 * scale;
                for (int i = 0; i < markers.Length; i++)
                {
                    double d = Math.Sqrt((markers[i].X - p.X) * (markers[i].X - p.X) + (markers[i].Y - p.Y) * (markers[i].Y - p.Y));
                    if (d <= reach) { reach = d; hover = i; }
                }
                HoverIndex = hover;

                var crosshair = new Pen(dim, 1) { DashStyle = DashStyles.Dot };
                dc.DrawLine(crosshair, new Point(plot.Left, p.Y), new Point(plot.Right, p.Y));
                dc.DrawLine(crosshair, new Point(p.X, plot.Top), new Point(p.X, plot.Bottom));
                double hoverVal = top - (p.Y - plot.Top) / plot.Height * (top - bottom);
                DrawTag(dc, Text, Money(hoverVal), p.Y, dim, plot.Right, axisW);
                // A dot on the curve at the pointer's time shows the value the readout reports.
                dc.DrawEllipse(value >= 0 ? gain : loss, dotPen, new Point(p.X, Y(value)), 3, 3);

                var segs = new List<FormattedText>();
                // Over a marker, the readout shows that event and its Pnl; otherwise it shows the
                // pointer's time. The curve total is always added last.
                if (hover >= 0)
                {
                    var pt = pts[hover];
                    segs.Add(Text(pt.Symbol + (pt.Symbol == null ? "" : pt.IsLong ? " LONG" : " SHORT")
                        + (pt.Time == default(DateTime) ? "" : "  " + HollyTimeDisplay.User(pt.Time).ToString(fmt, System.Globalization.CultureInfo.CurrentCulture)), 10, text, true));
                    segs.Add(Text(HollyMath.SignedWholeDollars(pt.Pnl), 10, pt.Pnl > 0 ? gain : pt.Pnl < 0 ? loss : muted, true));
                }
                else
                    segs.Add(Text(when.ToString(fmt, System.Globalization.CultureInfo.CurrentCulture), 10, text, true));
                segs.Add(Text("total " + HollyMath.SignedWholeDollars(value), 10, value >= 0 ? gain : loss, true));
                // Sum of the segment widths, 8 pixels between segments and 6 on each side, capped
                // to the plot width.
                double tw = Math.Min(plot.Width - 4, segs.Sum(x => x.Width) + 8 * (segs.Count - 1) + 12);
                double th = segs[0].Height + 4;
                var shade = new Rect(2, plot.Top, tw, th);
                dc.DrawRoundedRectangle(Faded(back, 0.88), new Pen(grid, 1), shade, 3, 3);
                double sx = shade.X + 6;
                foreach (var s in segs) { dc.DrawText(s, new Point(sx, shade.Y + 2)); sx += s.Width + 8; }
            }
        }

        /// <summary>
        /// Draws a bold white label on a rounded rectangle in the axis column, vertically centred
        /// on y. Its width is capped at the column width minus 4.
        /// </summary>
        static void DrawTag(DrawingContext dc, Func<string, double, Brush, bool, FormattedText> make, string text, double y, Brush background, double plotRight, double axisW)
        {
            var label = make(text, 10, Brushes.White, true);
            var tag = new Rect(plotRight + 2, y - label.Height / 2 - 1, Math.Min(axisW - 4, label.Width + 8), label.Height + 2);
            dc.DrawRoundedRectangle(background, null, tag, 2, 2);
            dc.DrawText(label, new Point(tag.X + 4, tag.Y + 1));
        }

        // Translucent copy of a solid brush, left untouched for anything that is not one.
        static Brush Faded(Brush brush, double opacity)
        {
            // The new alpha is opacity times the original alpha; an opaque colour at 0.16 gives
            // 255 × 0.16 = 40.8, stored as 41. The result is frozen before it is returned.
            var solid = brush as SolidColorBrush;
            if (solid == null) return brush;
            var faded = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * opacity * solid.Color.A / 255d),
                solid.Color.R, solid.Color.G, solid.Color.B));
            faded.Freeze();
            return faded;
        }
    }
}
