/*
 * Draws one signal's price path as a custom WPF element. It shows an entry line and a price line
 * whose fill is coloured one way above the entry price and the other way below. It also draws
 * marker glyphs with labels that do not overlap, right-edge price tags, start and end time labels,
 * and a hover readout. Setting Item or Path recomputes the markers with SnapshotRules.Points from
 * both values and requests a redraw, so either can be set first. Mouse moves only store the cursor
 * position. OnRender does all layout and sets HoverIndex and HoverPoint, so those are only current
 * after a render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.HollyV2
{
    // One signal on a time axis: the price path from entry, with its markers and levels.
    public sealed class SnapshotChart : FrameworkElement
    {
        private SnapshotItem _item;
        private IReadOnlyList<SnapshotBar> _path = new List<SnapshotBar>();
        private List<SnapshotPoint> _points = new List<SnapshotPoint>();
        /// <summary>
        /// Last cursor position in element coordinates, or null after the mouse leaves, which turns
        /// off the hover readout.
        /// </summary>
        private Point? _hover;
        /// <summary>
        /// Index into Path of the bar under the cursor, or -1. It is set only in OnRender, and only
        /// when no marker is close to the cursor.
        /// </summary>
        public int HoverIndex { get; private set; } = -1;

        /// <summary>
        /// Sizes in unscaled units. OnRender multiplies TagWidth and TimeHeight by the theme scale,
        /// while the two pads are used as they are.
        /// </summary>
        private const double TagWidth = 50;
        private const double TimeHeight = 14;
        private const double TopPad = 8;
        private const double LeftPad = 4;

        public SnapshotItem Item
        {
            get { return _item; }
            set
            {
                _item = value;
                // Markers depend on both Item and Path, so each setter recomputes them from the
                // current pair.
                _points = value == null ? new List<SnapshotPoint>() : SnapshotRules.Points(value, _path);
                InvalidateVisual();
            }
        }

        public IReadOnlyList<SnapshotBar> Path
        {
            get { return _path; }
            set
            {
                // A null path becomes an empty list, so OnRender can read Count and index without
                // checking for null.
                _path = value ?? new List<SnapshotBar>();
                _points = _item == null ? new List<SnapshotPoint>() : SnapshotRules.Points(_item, _path);
                InvalidateVisual();
            }
        }
        public IReadOnlyList<SnapshotPoint> Points { get { return _points; } }
        public SnapshotPoint HoverPoint { get; private set; }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            _hover = e.GetPosition(this);
            InvalidateVisual();
        }
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // Clears the hover results at once instead of waiting for the next render.
            _hover = null; HoverIndex = -1; HoverPoint = null;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            double scale = HollyTheme.Scale(this);
            // A transparent fill, unlike a null one, is hit-tested in WPF, so mouse moves arrive
            // over empty parts of the chart too.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));
            // Reset on every render and set again only if the cursor lands on a marker or a bar.
            HoverIndex = -1; HoverPoint = null;
            SnapshotItem item = _item;
            // Below this size nothing is drawn beyond the transparent fill.
            if (item == null || w < 90 || h < 56) return;

            Brush gain = Res("GainBrush", Brushes.SeaGreen), loss = Res("LossBrush", Brushes.IndianRed);
            Brush line = Res("LineBrush", Brushes.DimGray), muted = Res("TextDimBrush", Brushes.Gray);
            Brush textMuted = Res("TextMutedBrush", Brushes.Gray), ink = Res("TextBrush", Brushes.White);
            Brush bg = Res("BgBrush", Brushes.Black), amber = Res("HollyAmberBrush", Brushes.Goldenrod);
            Brush blue = Res("HollyBlueBrush", Brushes.SteelBlue);
            FontFamily family = (FontFamily)GetValue(TextElement.FontFamilyProperty);
            Typeface face = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            Typeface bold = new Typeface(family, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
            DpiScale dpi = VisualTreeHelper.GetDpi(this);
            Func<string, double, Brush, bool, FormattedText> Text = (s, size, brush, isBold) =>
                new FormattedText(s ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    isBold ? bold : face, size * scale, brush, dpi.PixelsPerDip);

            double tagW = TagWidth * scale, timeH = TimeHeight * scale;
            // Leaves room for the tag column on the right and the time row below, with each side
            // at least 20. Example: w 300 at scale 1 gives a plot width of 300 - 50 - 4 - 2 = 244.
            Rect plot = new Rect(LeftPad, TopPad, Math.Max(20, w - tagW - LeftPad - 2), Math.Max(20, h - timeH - TopPad));

            // The vertical range covers the entry, every marker price and every bar close, and
            // SnapshotRules.Range derives lo and hi from all of them.
            List<double> prices = new List<double> { item.Entry };
            foreach (SnapshotPoint ev in _points) prices.Add(ev.Price);
            IReadOnlyList<SnapshotBar> path = _path;
            int last = path.Count;
            foreach (SnapshotBar bar in path) prices.Add(bar.Close);
            double lo, hi; SnapshotRules.Range(prices, out lo, out hi);
            Func<double, double> yOf = v => plot.Bottom - plot.Height * (v - lo) / (hi - lo);
            DateTime t0 = item.EntryTime, t1 = item.EndTime;
            // The span ends at the later of EndTime and the latest marker. A zero or negative span
            // is widened to one minute, so the linear mapping below never divides by zero.
            foreach (SnapshotPoint ev in _points) if (ev.Time > t1) t1 = ev.Time;
            if (t1 <= t0) t1 = t0.AddMinutes(1);
            // With two or more bars, bars are spaced evenly by index rather than by clock time,
            // and a time between two bars is placed by elapsed seconds within that leg. The scan
            // stops at the first later bar, so it relies on bars being in time order. Example:
            // bars at 10:00, 10:05 and 10:30 with t 10:15 give before 1 and frac 1 + 600/1500 =
            // 1.4, which is 70% across.
            Func<DateTime, double> xOf = t =>
            {
                if (last >= 2)
                {
                    int before = -1;
                    for (int i = 0; i < last; i++)
                    {
                        if (path[i].Time > t) break;
                        before = i;
                    }
                    double frac;
                    if (before < 0) frac = 0;
                    else if (before >= last - 1) frac = last - 1;
                    else
                    {
                        double leg = (path[before + 1].Time - path[before].Time).TotalSeconds;
                        frac = before + (leg <= 0 ? 0 : Math.Max(0, Math.Min(1, (t - path[before].Time).TotalSeconds / leg)));
                    }
                    return plot.Left + plot.Width * frac / (last - 1);
                }
                // With fewer than two bars, x is linear in time from t0 to t1 and clamped to the
                // plot.
                return plot.Left + plot.Width * Math.Max(0, Math.Min(1, (t - t0).TotalSeconds / (t1 - t0).TotalSeconds));
            };

            // Rounding and adding half a pixel puts the one-pixel line on a pixel centre, so it
            // draws sharp.
            double entryY = Math.Round(yOf(item.Entry)) + .5;
            Pen dotted = new Pen(muted, 1) { DashStyle = DashStyles.Dot };
            dotted.Freeze();
            dc.DrawLine(dotted, new Point(plot.Left, entryY), new Point(plot.Right, entryY));

            // The line starts at the entry and follows each bar close. It then ends at the exit if
            // that falls within EndTime, or else at the latest price pinned to the right edge.
            List<Point> pts = new List<Point> { new Point(xOf(item.EntryTime), yOf(item.Entry)) };
            for (int i = 0; i < last; i++) pts.Add(new Point(xOf(path[i].Time), yOf(path[i].Close)));
            SnapshotPoint latest = _points.FirstOrDefault(p => p.Kind == SnapshotKind.Last);
            SnapshotPoint exit = _points.FirstOrDefault(p => p.Kind == SnapshotKind.Exit);
            if (exit != null && exit.Time <= item.EndTime) pts.Add(new Point(xOf(exit.Time), yOf(exit.Price)));
            else if (latest != null) pts.Add(new Point(plot.Left + plot.Width, yOf(latest.Price)));
            // A point left of its predecessor is moved right to match, so the line never runs
            // backwards.
            for (int i = 1; i < pts.Count; i++) if (pts[i].X < pts[i - 1].X) pts[i] = new Point(pts[i - 1].X, pts[i].Y);

            if (pts.Count >= 2)
            {
                StreamGeometry mountain = new StreamGeometry();
                StreamGeometry area = new StreamGeometry();
                // mountain is the open price line. area is the same outline closed down to the
                // entry level, used as the fill.
                using (StreamGeometryContext gc = mountain.Open())
                using (StreamGeometryContext ac = area.Open())
                {
                    gc.BeginFigure(pts[0], false, false);
                    ac.BeginFigure(new Point(pts[0].X, entryY), true, true);
                    ac.LineTo(pts[0], false, false);
                    for (int i = 1; i < pts.Count; i++) { gc.LineTo(pts[i], true, false); ac.LineTo(pts[i], false, false); }
                    ac.LineTo(new Point(pts[pts.Count - 1].X, entryY), false, false);
                }
                mountain.Freeze(); area.Freeze();
                Brush side = item.IsLong ? gain : loss, other = item.IsLong ? loss : gain;
                Pen keep = new Pen(side, 1.6) { LineJoin = PenLineJoin.Round }, off = new Pen(other, 1.6) { LineJoin = PenLineJoin.Round };
                // Both shapes are drawn twice, clipped at entryY. Above the entry they use the
                // trade side's colour (gain for a long, loss for a short) and below it the other
                // colour, so a short shows falling prices as gain.
                dc.PushClip(new RectangleGeometry(new Rect(0, 0, w, Math.Max(0, entryY))));
                dc.DrawGeometry(Faded(side, 0.16), null, area); dc.DrawGeometry(null, keep, mountain); dc.Pop();
                dc.PushClip(new RectangleGeometry(new Rect(0, entryY, w, Math.Max(0, h - entryY))));
                dc.DrawGeometry(Faded(other, 0.16), null, area); dc.DrawGeometry(null, off, mountain); dc.Pop();
            }

            // The stop is drawn as a dashed level and a right-edge tag, so the marker loop skips
            // it.
            SnapshotPoint stopPoint = _points.FirstOrDefault(p => p.Kind == SnapshotKind.Stop);
            if (stopPoint != null)
            {
                double y = Math.Round(yOf(stopPoint.Price)) + .5;
                dc.DrawLine(new Pen(amber, 1) { DashStyle = new DashStyle(new double[] { 4, 3 }, 0) }, new Point(plot.Left, y), new Point(plot.Right, y));
            }
            Pen ring = new Pen(bg, 1); ring.Freeze();
            List<Tuple<SnapshotPoint, Point>> dots = new List<Tuple<SnapshotPoint, Point>>();
            foreach (SnapshotPoint marker in _points)
            {
                if (marker.Kind == SnapshotKind.Stop) continue;
                // Markers are kept 3 pixels inside the plot so edge glyphs stay visible. dots
                // keeps these drawn positions for labels and hover hit-testing.
                double cx = Math.Max(plot.Left + 3, Math.Min(plot.Right - 3, xOf(marker.Time)));
                double cy = Math.Max(plot.Top + 3, Math.Min(plot.Bottom - 3, yOf(marker.Price)));
                Point at = new Point(cx, cy);
                dots.Add(Tuple.Create(marker, at));
                Brush brush = ToneBrush(marker.Tone, gain, loss, amber, blue, muted);
                switch (marker.Kind)
                {
                    case SnapshotKind.Entry: dc.DrawEllipse(bg, new Pen(ink, 1.5), at, 3.5, 3.5); break;
                    case SnapshotKind.Peak:
                        // The peak wedge's tip is 5 above the point for a long and 5 below for a
                        // short. The trough wedge mirrors it.
                        double w0 = item.IsLong ? -5 : 5, w1 = item.IsLong ? 1 : -1;
                        StreamGeometry wedge = new StreamGeometry();
                        using (StreamGeometryContext gc = wedge.Open()) { gc.BeginFigure(new Point(cx, cy + w0), true, true); gc.LineTo(new Point(cx - 4, cy + w1), false, false); gc.LineTo(new Point(cx + 4, cy + w1), false, false); }
                        wedge.Freeze(); dc.DrawGeometry(gain, ring, wedge); break;
                    case SnapshotKind.Trough:
                        double t0w = item.IsLong ? 5 : -5, t1w = item.IsLong ? -1 : 1;
                        StreamGeometry trough = new StreamGeometry();
                        using (StreamGeometryContext gc = trough.Open()) { gc.BeginFigure(new Point(cx, cy + t0w), true, true); gc.LineTo(new Point(cx - 4, cy + t1w), false, false); gc.LineTo(new Point(cx + 4, cy + t1w), false, false); }
                        trough.Freeze(); dc.DrawGeometry(loss, ring, trough); break;
                    case SnapshotKind.DayOneClose:
                    case SnapshotKind.NextOpen:
                        StreamGeometry diamond = new StreamGeometry();
                        using (StreamGeometryContext gc = diamond.Open()) { gc.BeginFigure(new Point(cx, cy - 4.5), true, true); gc.LineTo(new Point(cx + 4.5, cy), false, false); gc.LineTo(new Point(cx, cy + 4.5), false, false); gc.LineTo(new Point(cx - 4.5, cy), false, false); }
                        diamond.Freeze(); dc.DrawGeometry(brush, ring, diamond); break;
                    case SnapshotKind.Exit:
                        Pen cross = new Pen(loss, 2); dc.DrawLine(cross, new Point(cx - 4, cy - 4), new Point(cx + 4, cy + 4)); dc.DrawLine(cross, new Point(cx - 4, cy + 4), new Point(cx + 4, cy - 4)); break;
                    case SnapshotKind.Last:
                        dc.DrawEllipse(null, new Pen(Faded(brush, 0.5), 1.5), at, 7, 7);
                        dc.DrawEllipse(brush, ring, at, 4, 4);
                        break;
                }
            }
            List<Rect> taken = new List<Rect>();
            // Centres the label on its marker and clamps it into the plot. It returns false
            // without drawing if the label would overlap one already placed, so earlier markers
            // win.
            Func<SnapshotPoint, Point, bool> placeLabel = (p, at) =>
            {
                FormattedText label = Text(p.Label, 9.5, ToneBrush(p.Tone, gain, loss, amber, blue, textMuted),
                    p.Kind == SnapshotKind.Peak || p.Kind == SnapshotKind.Trough);
                double lx = Math.Max(plot.Left, Math.Min(plot.Right - label.Width, at.X - label.Width / 2));
                // A peak or trough label that would crowd the right edge moves to the left of its
                // marker.
                if (p.Kind == SnapshotKind.Peak || p.Kind == SnapshotKind.Trough)
                    if (at.X + label.Width / 2 > plot.Right - 18 * scale)
                        lx = Math.Max(plot.Left, at.X - label.Width - 7 * scale);
                double mid = plot.Top + plot.Height / 2;
                // Peaks go above for longs and troughs go above for shorts. Other labels go above
                // when their marker is in the lower half. A label that would leave the plot flips
                // to the other side.
                bool above = p.Kind == SnapshotKind.Peak ? item.IsLong : p.Kind == SnapshotKind.Trough ? !item.IsLong : at.Y > mid;
                double ly = above ? at.Y - 8 * scale - label.Height : at.Y + 7 * scale;
                if (ly < plot.Top - 2) ly = at.Y + 7 * scale;
                if (ly + label.Height > plot.Bottom + 2) ly = at.Y - 8 * scale - label.Height;
                Rect r = new Rect(lx, ly, label.Width, label.Height);
                if (taken.Any(q => q.IntersectsWith(r))) return false;
                taken.Add(r);
                dc.DrawText(label, new Point(lx, ly));
                return true;
            };
            // The Last marker gets no inline label because its label is shown as a right-edge tag.
            foreach (Tuple<SnapshotPoint, Point> d in dots.Where(q => q.Item1.Kind != SnapshotKind.Last)) placeLabel(d.Item1, d.Item2);

            // Axis tags at the right edge.
            List<AxisTag> tags = new List<AxisTag>();
            if (latest != null)
                tags.Add(new AxisTag { Y = yOf(latest.Price), Text = latest.Label, Fill = ToneBrush(latest.Tone, gain, loss, amber, blue, textMuted), Ink = Brushes.White });
            if (stopPoint != null)
                tags.Add(new AxisTag { Y = yOf(stopPoint.Price), Text = HollyMath.Level(stopPoint.Price), Fill = Faded(bg, 0.9), Ink = amber, Outline = true });
            // Tags are stacked from top to bottom. A tag closer than one tag height plus a pixel
            // to the one before is pushed down, which can place it past the plot bottom.
            tags.Sort((a, b) => a.Y.CompareTo(b.Y));
            double tagH = 13 * scale, edge = double.MinValue;
            foreach (AxisTag tag in tags)
            {
                double ay = Math.Max(plot.Top + tagH / 2, Math.Min(plot.Bottom - tagH / 2, tag.Y));
                if (ay - edge < tagH + 1) ay = edge + tagH + 1;   // push a crowded tag down
                edge = ay;
                FormattedText f = Text(tag.Text, 9.5, tag.Ink, true);
                Rect r = new Rect(plot.Right + 3, ay - tagH / 2, Math.Min(tagW - 2, f.Width + 8), tagH);
                dc.DrawRoundedRectangle(tag.Fill, tag.Outline ? new Pen(amber, 1) : null, r, 2, 2);
                dc.DrawText(f, new Point(r.X + 4, r.Y + (tagH - f.Height) / 2));
            }

            // The time edges: entry on the left, the exit time or "now" on the right.
            Func<DateTime, DateTime> display = HollyTimeDisplay.User;
            // Bar times pass through the user display conversion only when Minutes is positive;
            // otherwise they are shown as stored.
            Func<SnapshotBar, DateTime> mark = bar => item.Minutes > 0 ? display(bar.Time) : bar.Time;
            string stamp = item.IsToday ? "H:mm" : "M/d";
            Func<string, double, Brush, bool, FormattedText> Words = Text;
            FormattedText startLabel = Words(display(item.EntryTime).ToString(stamp, CultureInfo.CurrentCulture), 9, muted, false);
            dc.DrawText(startLabel, new Point(plot.Left, plot.Bottom + 2));
            // Shows the exit time only for a signal that is today and has an exit; otherwise the
            // label reads "now".
            string finishWords = exit == null || !item.IsToday ? "now" : display(exit.Time).ToString("H:mm", CultureInfo.CurrentCulture);
            FormattedText finishLabel = Words(finishWords, 9, muted, false);
            dc.DrawText(finishLabel, new Point(plot.Right - finishLabel.Width, plot.Bottom + 2));

            if (_hover.HasValue)
            {
                Point m = _hover.Value;
                if (m.X >= plot.Left - 2 && m.X <= plot.Right + 2 && m.Y >= plot.Top - 2 && m.Y <= plot.Bottom + 2)
                {
                    string words = null;
                    // The nearest marker within 9 pixels takes priority. Only when none is that
                    // close does the readout fall back to the bar under the cursor.
                    Tuple<SnapshotPoint, Point> dot = dots.OrderBy(q => (q.Item2 - m).Length).FirstOrDefault(q => (q.Item2 - m).Length <= 9);
                    if (dot != null)
                    {
                        HoverPoint = dot.Item1;
                        string when = display(dot.Item1.Time).ToString(item.IsToday ? "H:mm" : "M/d H:mm", CultureInfo.CurrentCulture);
                        words = dot.Item1.Label + " · " + when;
                        dc.DrawEllipse(null, new Pen(ink, 1), dot.Item2, 8, 8);
                    }
                    else if (last >= 1)
                    {
                        // The index follows the even spacing used by xOf. Example: 5 bars and the
                        // cursor 60% across give round(2.4) = 2.
                        int index = last == 1 ? 0 : (int)Math.Round((m.X - plot.Left) / plot.Width * (last - 1));
                        index = Math.Max(0, Math.Min(last - 1, index));
                        HoverIndex = index;
                        SnapshotBar bar = path[index];
                        double bx = last == 1 ? plot.Left : plot.Left + plot.Width * index / (last - 1);
                        dc.DrawLine(new Pen(muted, 1) { DashStyle = DashStyles.Dot }, new Point(bx, plot.Top), new Point(bx, plot.Bottom));
                        dc.DrawEllipse(ink, ring, new Point(bx, yOf(bar.Close)), 2.5, 2.5);
                        double pct = HollyMath.DirectionalPercent(item.Entry, bar.Close, item.IsLong);
                        // When the first and last bars share a date, the readout leaves the date
                        // out.
                        bool oneDay = path.Count > 0 && mark(path[0]).Date == mark(path[last - 1]).Date;
                        words = mark(bar).ToString(item.IsToday ? "H:mm" : oneDay ? "H:mm" : "M/d H:mm", CultureInfo.CurrentCulture)
                            + "  " + HollyMath.Price(bar.Close) + "  " + HollyMath.SignedPercent(pct);
                    }
                    if (words != null)
                    {
                        FormattedText box = Words(words, 9.5, ink, true);
                        Rect r = new Rect(plot.Left + 2, plot.Top, Math.Min(plot.Width - 4, box.Width + 10), box.Height + 4);
                        dc.DrawRoundedRectangle(Faded(bg, .9), new Pen(line, 1), r, 3, 3);
                        dc.DrawText(box, new Point(r.X + 5, r.Y + 2));
                    }
                }
            }
        }

        /// <summary>
        /// Looks up a theme brush and uses the fixed fallback when the key is missing or is not a
        /// brush.
        /// </summary>
        private Brush Res(string key, Brush fallback) { return TryFindResource(key) as Brush ?? fallback; }
        private static Brush ToneBrush(Tone tone, Brush gain, Brush loss, Brush amber, Brush blue, Brush flat)
        {
            // Any tone not listed gets the flat brush the caller passes, which differs between
            // glyphs and labels.
            switch (tone) { case Tone.Gain: return gain; case Tone.Loss: return loss; case Tone.Amber: return amber; case Tone.Blue: return blue; default: return flat; }
        }
        private static Brush Faded(Brush brush, double opacity)
        {
            SolidColorBrush solid = brush as SolidColorBrush;
            if (solid == null) return brush;
            // Scales the existing alpha rather than replacing it: A 128 faded by 0.5 gives
            // round(255 × 0.5 × 128 / 255) = 64. Brushes that are not solid are returned
            // unchanged.
            SolidColorBrush faded = new SolidColorBrush(Color.FromArgb((byte)Math.Round(255 * opacity * solid.Color.A / 255), solid.Color.R, solid.Color.G, solid.Color.B));
            faded.Freeze();
            return faded;
        }

        /// <summary>
        /// One right-edge tag. Y is the target height, which placement clamps and may push down,
        /// and Outline adds an amber border.
        /// </summary>
        private sealed class AxisTag
        {
            public double Y;
            public Brush Fill;
            public Brush Ink;
            public bool Outline;
            public string Text = "";
        }
    }
}
