/*
 * Turns a drawing's time/price anchors into plot-local pixel outlines and answers hit tests
 * against them. Build converts each anchor through the slot axis and viewport, then, per kind,
 * fills a fresh DrawingShape with line segments, an optional fill rectangle and drag handles.
 * Lines that can reach past their anchors are trimmed to the plot box by Clip, which can extend
 * them backward, forward or both. Distance then measures a pointer against the segments and fill
 * of that shape. Each handle names, through XAnchor and YAnchor, which anchor's time and price it
 * is tied to, with -1 on an axis where it has no anchor.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace CyleNia.TIProGUI.ChartV2.Drawings
{
    /// <summary>Plot-local outline of one drawing, recomputed every paint from anchors.</summary>
    public sealed class DrawingShape
    {
        /// <summary>
        /// Each entry is a two-point segment in plot pixels; Distance reads only seg[0] and seg[1].
        /// </summary>
        public List<Point[]> Lines = new List<Point[]>();
        /// <summary>
        /// Set only for rectangles; Distance counts any point inside it as distance 0 when
        /// insideCounts is true.
        /// </summary>
        public Rect? Fill;
        public List<DrawingHandle> Handles = new List<DrawingHandle>();
    }

    /// <summary>
    /// Pure pixel math for drawing tools: anchor↔pixel conversion, line clipping to the
    /// viewport, hit testing. Kept free of WPF UIElements so tests can assert on plain
    /// points and <see cref="Rect"/>s.
    /// </summary>
    public static class DrawingGeometry
    {
        /// <summary>
        /// Time goes to a slot through the axis and then to X through the viewport, while price
        /// goes straight to Y; FromPixel walks the same path backward.
        /// </summary>
        public static Point ToPixel(DrawingAnchor a, ChartViewport v, SlotAxis axis)
        {
            return new Point(v.SlotToX(axis.SlotOf(a.TimeT)), v.PriceToY(a.Price));
        }

        public static DrawingAnchor FromPixel(Point p, ChartViewport v, SlotAxis axis)
        {
            return new DrawingAnchor(axis.TimeOf(v.XToSlot(p.X)), v.YToPrice(p.Y));
        }

        public static DrawingShape Build(ChartDrawing d, ChartViewport v, SlotAxis axis)
        {
            var s = new DrawingShape();
            // The plot box starts at the origin, so every coordinate here is plot-local and Clip
            // trims against this box.
            var plot = new Rect(0, 0, v.PlotWidth, v.PlotHeight);
            var p = new Point[d.Anchors.Length];
            for (int i = 0; i < p.Length; i++)
                p[i] = ToPixel(d.Anchors[i], v, axis);
            // A kind/anchor-count mismatch returns an empty shape with no lines, fill or handles,
            // so nothing paints and Distance returns double.MaxValue; the p[0] and p[1] indexing
            // below is only reached after this check.
            if (p.Length != ChartDrawing.AnchorCountOf(d.Kind))
                return s;
            switch (d.Kind)
            {
                case DrawingKind.TrendLine:
                    AddLine(s, plot, p[0], p[1], extendBack: false, extendForward: false);
                    AddAnchorHandles(s, p);
                    break;
                case DrawingKind.Ray:
                    AddLine(s, plot, p[0], p[1], extendBack: false, extendForward: true);
                    AddAnchorHandles(s, p);
                    break;
                case DrawingKind.ExtendedLine:
                    AddLine(s, plot, p[0], p[1], extendBack: true, extendForward: true);
                    AddAnchorHandles(s, p);
                    break;
                case DrawingKind.HorizontalLine:
                    // Only the anchor's Y matters: the line spans the full plot width wherever its
                    // time falls.
                    s.Lines.Add(new[] { new Point(0, p[0].Y), new Point(plot.Width, p[0].Y) });
                    s.Handles.Add(new DrawingHandle
                    {
                        P = new Point(Clamp(p[0].X, 12, plot.Width - 12), p[0].Y),
                        XAnchor = -1,
                        YAnchor = 0,
                    });
                    break;
                case DrawingKind.HorizontalRay:
                    // The ray runs rightward from the anchor, starting at 0 when the anchor is
                    // left of the plot; an anchor past the right edge draws no line but still gets
                    // its handle at the raw, off-screen point.
                    if (p[0].X < plot.Width)
                        s.Lines.Add(new[] { new Point(Math.Max(0, p[0].X), p[0].Y), new Point(plot.Width, p[0].Y) });
                    s.Handles.Add(new DrawingHandle { P = p[0], XAnchor = 0, YAnchor = 0 });
                    break;
                case DrawingKind.VerticalLine:
                    s.Lines.Add(new[] { new Point(p[0].X, 0), new Point(p[0].X, plot.Height) });
                    s.Handles.Add(new DrawingHandle
                    {
                        P = new Point(p[0].X, Clamp(plot.Height / 2, 12, plot.Height - 12)),
                        XAnchor = 0,
                        YAnchor = -1,
                    });
                    break;
                case DrawingKind.Rectangle:
                    BuildRectangle(s, d, p);
                    break;
            }
            return s;
        }

        private static void AddAnchorHandles(DrawingShape shape, Point[] p)
        {
            // Handle i moves both the time and the price of anchor i.
            for (int i = 0; i < p.Length; i++)
                shape.Handles.Add(new DrawingHandle { P = p[i], XAnchor = i, YAnchor = i });
        }

        private static void BuildRectangle(DrawingShape shape, ChartDrawing d, Point[] p)
        {
            // The Rect constructor orders the corners, so r is the same whichever anchor was
            // placed first.
            var r = new Rect(p[0], p[1]);
            shape.Fill = r;
            shape.Lines.Add(new[] { r.TopLeft, r.TopRight });
            shape.Lines.Add(new[] { r.TopRight, r.BottomRight });
            shape.Lines.Add(new[] { r.BottomRight, r.BottomLeft });
            shape.Lines.Add(new[] { r.BottomLeft, r.TopLeft });
            // These pick which anchor owns each side; for p[0]=(300,50) and p[1]=(100,200), xl=1,
            // xr=0, yt=0, yb=1, so the top-left handle moves anchor 1's time and anchor 0's price.
            int xl = p[0].X <= p[1].X ? 0 : 1, xr = 1 - xl;
            int yt = p[0].Y <= p[1].Y ? 0 : 1, yb = 1 - yt;
            // mid is the horizontal centre, used by the top and bottom edge handles; middle is the
            // vertical centre, used by the left and right ones.
            double mid = (r.Left + r.Right) / 2, middle = (r.Top + r.Bottom) / 2;
            shape.Handles.Add(new DrawingHandle { P = r.TopLeft, XAnchor = xl, YAnchor = yt });
            shape.Handles.Add(new DrawingHandle { P = r.TopRight, XAnchor = xr, YAnchor = yt });
            shape.Handles.Add(new DrawingHandle { P = r.BottomLeft, XAnchor = xl, YAnchor = yb });
            shape.Handles.Add(new DrawingHandle { P = r.BottomRight, XAnchor = xr, YAnchor = yb });
            // Edge handles resize on one axis only.
            shape.Handles.Add(new DrawingHandle { P = new Point(r.Left, middle), XAnchor = xl, YAnchor = -1, IsEdge = true });
            shape.Handles.Add(new DrawingHandle { P = new Point(r.Right, middle), XAnchor = xr, YAnchor = -1, IsEdge = true });
            shape.Handles.Add(new DrawingHandle { P = new Point(mid, r.Top), XAnchor = -1, YAnchor = yt, IsEdge = true });
            shape.Handles.Add(new DrawingHandle { P = new Point(mid, r.Bottom), XAnchor = -1, YAnchor = yb, IsEdge = true });
        }

        private static void AddLine(DrawingShape shape, Rect plot, Point a, Point b, bool extendBack, bool extendForward)
        {
            // Clip returns null for a zero-length or fully off-plot line, and then only the
            // handles remain.
            var segment = Clip(plot, a, b, extendBack, extendForward);
            if (segment != null)
                shape.Lines.Add(segment);
        }

        /// <summary>
        /// Liang-Barsky clip of the line through <paramref name="a"/>/<paramref name="b"/>
        /// to the plot rectangle, with per-direction extension. Returns null when the line
        /// misses the viewport entirely.
        /// </summary>
        public static Point[] Clip(Rect plot, Point a, Point b, bool extendBack, bool extendForward)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            // Coincident points give no direction to extend or clip along.
            if (Math.Abs(dx) < 1e-9 && Math.Abs(dy) < 1e-9)
                return null;
            // Points are a + t·(b − a), where t=0 is a and t=1 is b; infinite bounds leave the
            // plot edges alone to limit that side.
            double tMin = extendBack ? double.NegativeInfinity : 0;
            double tMax = extendForward ? double.PositiveInfinity : 1;
            // The pairs cover the left, right, top and bottom edges; a point is inside when t·p[i]
            // ≤ q[i].
            double[] p = { -dx, dx, -dy, dy };
            double[] q = { a.X - plot.Left, plot.Right - a.X, a.Y - plot.Top, plot.Bottom - a.Y };
            for (int i = 0; i < 4; i++)
            {
                // The line runs parallel to this edge, so it lies wholly inside or wholly outside
                // it.
                if (Math.Abs(p[i]) < 1e-12)
                {
                    if (q[i] < 0)
                        return null; // parallel and outside
                    continue;
                }
                double t = q[i] / p[i];
                // A negative p enters through this edge and raises tMin; a positive p leaves
                // through it and lowers tMax. With a nonzero dx or dy, one bound of each pair is
                // finite, so the result has no infinities.
                if (p[i] < 0)
                {
                    if (t > tMin)
                        tMin = t;
                }
                else if (t < tMax)
                    tMax = t;
            }
            // For a plot from 0 to 100 with a=(50,50), b=(60,50) and only forward extension, tMin
            // stays 0 and tMax becomes 5, giving (50,50)–(100,50).
            if (tMin > tMax)
                return null;
            return new[] { new Point(a.X + tMin * dx, a.Y + tMin * dy), new Point(a.X + tMax * dx, a.Y + tMax * dy) };
        }

        /// <summary>
        /// Minimum distance from <paramref name="p"/> to the drawing's visible geometry;
        /// rectangles also count as hit anywhere inside the fill.
        /// </summary>
        public static double Distance(DrawingShape shape, Point p, bool insideCounts)
        {
            double best = double.MaxValue;
            // The fill test comes first and short-circuits, so a point inside a rectangle scores 0
            // even far from its border.
            if (insideCounts && shape.Fill.HasValue && shape.Fill.Value.Contains(p))
                return 0;
            foreach (var seg in shape.Lines)
                best = Math.Min(best, DistanceToSegment(p, seg[0], seg[1]));
            return best;
        }

        /// <summary>
        /// Projects p onto the segment, clamps t to [0,1] and measures to that point; for p=(5,5)
        /// on (0,0)–(10,0), t=0.5 and the result is 5. A zero-length segment measures to a.
        /// </summary>
        public static double DistanceToSegment(Point p, Point a, Point b)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y;
            double len2 = dx * dx + dy * dy;
            double t = len2 < 1e-12 ? 0 : Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2));
            dx = a.X + t * dx - p.X;
            dy = a.Y + t * dy - p.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// When the range is inverted (a plot narrower than 24 px), lo wins.
        /// </summary>
        private static double Clamp(double v, double lo, double hi) => hi < lo ? lo : Math.Max(lo, Math.Min(hi, v));
    }

    public struct PointerState
    {
        public Point P;
        public bool Shift;
        public bool Ctrl;

        public PointerState(Point p, bool shift = false, bool ctrl = false)
        {
            P = p;
            Shift = shift;
            Ctrl = ctrl;
        }
    }
}
