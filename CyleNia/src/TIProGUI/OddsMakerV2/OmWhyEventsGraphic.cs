using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Hand-drawn teaching diagrams for the Why page. All static geometry
    /// with fixed random seeds, so each panel looks the same every time.
    /// </summary>
    public sealed class OmWhyEventsGraphic : FrameworkElement
    {
        public OmWhyEventsKind Kind { get; set; }

        // ---------------------------------------------------------------
        // Sizing - the full available width (400px when unbounded), and
        // 200px high unless a height is set.
        // ---------------------------------------------------------------

        protected override Size MeasureOverride(Size availableSize)
        {
            // An unbounded width (inside a horizontal StackPanel or ScrollViewer) would otherwise
            // return infinity, which WPF rejects as a desired size.
            double width = double.IsInfinity(availableSize.Width)
                ? 400.0
                : availableSize.Width;
            // Height is NaN unless set explicitly, so an explicit Height always wins over the
            // 200px default.
            double height = double.IsNaN(Height) ? 200.0 : Height;
            return new Size(width, height);
        }

        // ---------------------------------------------------------------
        // Colors, from the theme rather than fixed hues - these read as
        // part of the app, and they flip with it.
        // ---------------------------------------------------------------

        private Color C(string key, Color fallback)
        {
            // Looked up on each render, so a theme swap followed by a redraw picks up the new
            // colour; a missing key or a non-solid brush falls back.
            SolidColorBrush brush = TryFindResource(key) as SolidColorBrush;
            return brush == null ? fallback : brush.Color;
        }

        private static Color A(Color c, byte a)
        {
            return Color.FromArgb(a, c.R, c.G, c.B);
        }

        /// <summary>
        /// Frozen so the brush is read-only and cheaper to hold in the render data.
        /// </summary>
        private static SolidColorBrush B(Color c)
        {
            SolidColorBrush brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        private FormattedText T(string s, double size, Color c, bool bold = false)
        {
            Typeface face = new Typeface(
                TryFindResource("AppFontFamily") as FontFamily
                    ?? new FontFamily("Segoe UI"),
                FontStyles.Normal,
                bold ? FontWeights.SemiBold : FontWeights.Normal,
                FontStretches.Normal);
            // PixelsPerDip comes from this element's DPI so text keeps its size on high-DPI and
            // per-monitor screens.
            return new FormattedText(
                s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                face, size, B(c), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        /// <summary>
        /// A caption, wrapped to at most two lines and trimmed with an
        /// ellipsis at the given width.
        /// </summary>
        private FormattedText Caption(string s, Color c, double width)
        {
            FormattedText f = T(s, 11.0, c);
            // The 20px floor keeps MaxTextWidth positive on very narrow panels.
            f.MaxTextWidth = Math.Max(20.0, width);
            f.MaxLineCount = 2;
            f.Trimming = TextTrimming.CharacterEllipsis;
            return f;
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth;
            double h = ActualHeight;
            // Below 60px in either direction the fixed margins (26px top, caption below) leave no
            // room to plot, so nothing is drawn.
            if (w < 60 || h < 60)
                return;
            // A transparent fill makes the whole rectangle hit-testable, not just the strokes.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

            switch (Kind)
            {
                case OmWhyEventsKind.OnePath: DrawOnePath(dc, w, h); break;
                case OmWhyEventsKind.Events: DrawEvents(dc, w, h); break;
                case OmWhyEventsKind.Edge: DrawEdge(dc, w, h); break;
                // Any value that is not one of the first three draws the card-count panel.
                default: DrawCardCount(dc, w, h); break;
            }
        }

        private void DrawEdge(DrawingContext dc, double w, double h)
        {
            Color accent = C("WorkingBrush", Colors.Orange);
            Color muted = C("TextMutedBrush", Colors.Gray);
            Color good = C("GainBrush", Colors.SeaGreen);
            Color line = C("LineBrush", Colors.DimGray);

            // A radar sweep centred under its two title lines.
            double rx = Math.Max(10, Math.Min(w * 0.42, (h - 46 - 10 - 10) / 2));
            Point centre = new Point(w / 2.0, 56 + rx);
            // Set during render, so it reads 0 until the first OnRender has run.
            EdgeRingTop = centre.Y - rx - 10;
            // A fixed seed, so the stars and blips land in the same places on every redraw.
            Random rng = new Random(5);

            // The stars it started from: the whole universe of
            // opportunities, scattered everywhere.
            for (int i = 0; i < 420; i++)
            {
                double x = rng.NextDouble() * w;
                double y = 14 + rng.NextDouble() * (h - 14);
                dc.DrawEllipse(B(A(line, 140)), null, new Point(x, y), 1.4, 1.4);
            }

            // Rings and crosshairs: the sweep, so it reads as a radar beam
            // rather than a starfield that happens to cluster.
            for (int i = 1; i <= 4; i++)
                dc.DrawEllipse(null,
                    new Pen(B(A(accent, (byte)(60 + 35 * i))), i == 1 ? 2 : 1),
                    centre, rx * i / 4.0, rx * i / 4.0);
            Pen cross = new Pen(B(A(accent, 150)), 1);
            dc.DrawLine(cross, new Point(centre.X - rx - 14, centre.Y),
                new Point(centre.X + rx + 14, centre.Y));
            dc.DrawLine(cross, new Point(centre.X, centre.Y - rx - 10),
                new Point(centre.X, centre.Y + rx + 10));

            // What passed, brighter toward the centre.
            for (int i = 0; i < 70; i++)
            {
                double a = rng.NextDouble() * Math.PI * 2;
                // Raising to the power 2.2 crowds the blips toward the centre; the 0.9 keeps them
                // inside the outer ring.
                double r = Math.Pow(rng.NextDouble(), 2.2) * rx * 0.9;
                Point at = new Point(centre.X + Math.Cos(a) * r,
                    centre.Y + Math.Sin(a) * r);
                // Opacity falls linearly from 255 at the centre to about 105 at the ring's edge; r
                // stays below rx, so the byte never goes below zero.
                dc.DrawEllipse(B(A(good, (byte)(255 - 150 * (r / rx)))), null,
                    at, 2.4, 2.4);
            }

            // The centre dot.
            dc.DrawEllipse(B(A(accent, 90)), null, centre, 9, 9);
            dc.DrawEllipse(B(accent), null, centre, 4, 4);

            FormattedText sub = T("CRUNCHING THE TAPE", 10, A(accent, 220), true);
            FormattedText title = T("THE EDGE", 18, accent, true);
            dc.DrawText(sub, new Point(centre.X - sub.Width / 2.0, 2));
            // Title drawn at y = 16, so its bottom is 16 plus its measured height.
            EdgeTitleBottom = 16 + title.Height;
            dc.DrawText(title, new Point(centre.X - title.Width / 2.0, 16));
        }

        /// <summary>
        /// Bottom of the two title lines drawn at the top of the radar panel.
        /// </summary>
        public double EdgeTitleBottom { get; private set; }

        /// <summary>
        /// Where the radar's rings start, just above the outermost ring's
        /// vertical crosshair.
        /// </summary>
        public double EdgeRingTop { get; private set; }

        // ---------------------------------------------------------------
        // Panel 1 - one random walk, with a smoothed rule fitted over it
        // and its local peaks and troughs marked.
        // ---------------------------------------------------------------

        /// <summary>
        /// Where this panel's caption sits, so the owning page can keep
        /// other drawn content clear of it.
        /// </summary>
        public Rect CaptionAt { get; private set; } = Rect.Empty;

        private void DrawOnePath(DrawingContext dc, double w, double h)
        {
            Color muted = C("TextMutedBrush", Colors.Gray);
            Color ink = C("TextBrush", Colors.White);
            Color orange = C("WorkingBrush", Colors.Orange);
            Color line = C("LineBrush", Colors.DimGray);

            // The walk is seeded so it draws the same path every time; subtracting 0.47 rather
            // than 0.5 gives it a slight upward drift.
            Random rng = new Random(7);
            const int n = 260;
            double[] values = new double[n];
            values[0] = 0;
            for (int i = 1; i < n; i++)
                values[i] = values[i - 1] + (rng.NextDouble() - 0.47) * 1.6;
            double min = values.Min();
            double max = values.Max();

            // Measured and wrapped before the plot, so the plot takes
            // whatever height the caption leaves.
            FormattedText caption = Caption(
                "It fits the past perfectly. It has seen each pattern only a handful of times.",
                muted, w - 16);
            // For example h = 200 with a two-line caption of about 30px leaves 200 - 26 - 16 - 30
            // = 128px of plot; the floor of 10 stops a negative height.
            Rect plot = new Rect(8, 26, w - 16,
                Math.Max(10, h - 26 - 16 - caption.Height));
            // Maps index to x and value to y, with min at the bottom; max - min is nonzero here
            // because the seeded walk is not flat.
            Func<int, double, Point> P = (i, y) => new Point(
                plot.Left + plot.Width * i / (n - 1),
                plot.Bottom - plot.Height * (y - min) / (max - min));

            dc.DrawLine(new Pen(B(A(line, 120)), 1), new Point(plot.Left, plot.Bottom),
                new Point(plot.Right, plot.Bottom));
            StreamGeometry raw = Path(Enumerable.Range(0, n).Select(i => P(i, values[i])));
            dc.DrawGeometry(null, new Pen(B(A(ink, 200)), 1.6)
            {
                LineJoin = PenLineJoin.Round
            }, raw);

            // A moving average over seven points, shifted up slightly and
            // drawn dashed over the walk.
            double[] fit = new double[n];
            for (int i = 0; i < n; i++)
            {
                // The window is clamped at both ends, so the first and last three points average
                // fewer than seven values.
                int lo = Math.Max(0, i - 3), hi = Math.Min(n - 1, i + 3);
                double s = 0;
                for (int j = lo; j <= hi; j++)
                    s += values[j];
                // The 0.25 shift keeps the dashed fit from sitting exactly on the walk.
                fit[i] = s / (hi - lo + 1) + 0.25;
            }
            dc.DrawGeometry(null, new Pen(B(A(orange, 230)), 2)
            {
                DashStyle = new DashStyle(new double[] { 3, 2 }, 0),
                LineJoin = PenLineJoin.Round
            }, Path(Enumerable.Range(0, n).Select(i => P(i, fit[i]))));

            // Local peaks and troughs, marked with dots.
            for (int i = 6; i < n - 6; i++)
            {
                bool peak = Enumerable.Range(i - 6, 13).All(k => values[k] <= values[i]);
                bool trough = Enumerable.Range(i - 6, 13).All(k => values[k] >= values[i]);
                if (peak || trough)
                {
                    Point p = P(i, values[i]);
                    dc.DrawEllipse(B(A(orange, 230)), null, p, 3, 3);
                }
            }

            dc.DrawText(T("SPY · 50 years · ONE path", 11, muted, true), new Point(plot.Left, 4));
            FormattedText note = T("a rule fitted to it", 11, orange, true);
            dc.DrawText(note, new Point(plot.Right - note.Width, 4));

            // Stored so the owning page can keep its own drawing clear of the caption.
            CaptionAt = new Rect(plot.Left, plot.Bottom + 8, caption.Width, caption.Height);
            dc.DrawText(caption, CaptionAt.TopLeft);
        }

        // ---------------------------------------------------------------
        // Panel 2 - one event's every past: the grid on the left is every
        // instance of one recurring event, coloured by how its forward
        // return came out; on wide panels the histogram on the right shows
        // the spread of those returns and their mean.
        // ---------------------------------------------------------------

        private void DrawEvents(DrawingContext dc, double w, double h)
        {
            Color muted = C("TextMutedBrush", Colors.Gray);
            Color good = C("GainBrush", Colors.SeaGreen);
            Color bad = C("LossBrush", Colors.IndianRed);
            Color line = C("LineBrush", Colors.DimGray);
            Color accent = C("AccentBrush", Colors.Teal);

            Random rng = new Random(11);
            // Below 300px there is no room for the histogram, so the grid takes the full width.
            bool wide = w >= 300;
            // In the narrow case w + 16 makes plotRight - 24 equal w - 8, so the grid spans the
            // panel.
            double plotRight = wide ? Math.Max(140, w * 0.58) : w + 16;

            // Measured ahead of the plot for the same reason as the one
            // above - the plot's height is everything that is left over.
            FormattedText width = Caption(
                "8,888 repeats of one event, across the market. A pattern has to repeat to show up here.",
                muted, w - 16);
            double captionH = 16 + width.Height;
            Rect grid = new Rect(8, 26, Math.Max(10, plotRight - 24),
                Math.Max(10, h - 26 - captionH));
            int cols = 65;
            // Rows fill the height with cells at least 3.2px tall, with a minimum of 8 rows.
            int rows = Math.Max(8, (int)(grid.Height / Math.Max(3.2, grid.Width / cols)));
            double cw = grid.Width / cols;
            double ch = grid.Height / rows;
            List<double> all = new List<double>();
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    Rect cell = new Rect(grid.Left + c * cw + 0.6, grid.Top + r * ch + 0.6,
                        Math.Max(1, cw - 1.2), Math.Max(1, ch - 1.2));
                    // Roughly 1 in 6 cells holds a firing - the rest are
                    // drawn as flat background.
                    if (rng.NextDouble() > 0.16)
                    {
                        dc.DrawRectangle(B(A(line, 55)), null, cell);
                        continue;
                    }
                    double move = 0.35 + Gauss(rng) * 1.0;
                    all.Add(move);
                    // Alpha rises 60 per unit of |move|, from 120 up to 255 at about 2.25 units.
                    byte a = (byte)Math.Min(255.0, 120 + Math.Abs(move) * 60);
                    dc.DrawRectangle(B(A(move >= 0 ? good : bad, a)), null, cell);
                }
            }
            FormattedText title = T("EVERY STOCK × " + cols + " DAYS · each square: one time the event fired",
                11, muted, true);
            title.MaxTextWidth = Math.Max(20, grid.Width);
            title.MaxLineCount = 1;
            title.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(title, new Point(grid.Left, 4));
            // Rebuilt with the real firing count; it uses the same width, so its height matches
            // the one reserved above.
            width = Caption(
                all.Count.ToString("N0", CultureInfo.CurrentCulture)
                    + " repeats of one event, across the market. A pattern has to repeat to show up here.",
                muted, w - 16);
            CaptionAt = new Rect(grid.Left, grid.Bottom + 8, width.Width, width.Height);
            dc.DrawText(width, CaptionAt.TopLeft);

            if (!wide)
                return;
            // The histogram shares the grid's top and height so both plots line up.
            Rect histo = new Rect(plotRight, 26, w - plotRight - 8, grid.Height);

            const int bins = 15;
            double lo = -2.6, hi = 3.2;
            double bw = (hi - lo) / bins;
            int[] count = new int[bins];
            foreach (double m in all)
                count[Math.Max(0, Math.Min(bins - 1, (int)((m - lo) / bw)))]++;
            // Stays at least 1, so an empty list gives zero-height bars rather than a division by
            // zero.
            int tallest = Math.Max(1, count.Max());
            double each = histo.Width / bins;
            for (int i = 0; i < bins; i++)
            {
                double centre = lo + (i + 0.5) * bw;
                double barH = histo.Height * count[i] / tallest;
                dc.DrawRoundedRectangle(B(A(centre >= 0 ? good : bad, 210)), null,
                    new Rect(histo.Left + i * each + 1, histo.Bottom - barH, Math.Max(1, each - 2), barH),
                    2, 2);
            }
            double zeroX = histo.Left + histo.Width * (0 - lo) / (hi - lo);
            dc.DrawLine(new Pen(B(A(muted, 200)), 1)
            {
                DashStyle = new DashStyle(new double[] { 3, 3 }, 0)
            }, new Point(zeroX, histo.Top), new Point(zeroX, histo.Bottom));
            // Returns mean 0 when nothing fired, since Average throws on an empty list.
            double mean = all.Count == 0 ? 0 : all.Average();
            double meanX = histo.Left + histo.Width * (mean - lo) / (hi - lo);
            dc.DrawLine(new Pen(B(accent), 2), new Point(meanX, histo.Top + 4),
                new Point(meanX, histo.Bottom));
            FormattedText note = T("the edge", 11, accent, true);
            // The label sits right of the mean line but is pulled left so it stays inside the
            // histogram.
            dc.DrawText(note, new Point(Math.Min(histo.Right - note.Width, meanX + 4),
                histo.Top + 2));
            dc.DrawText(T("WHAT THEY MADE", 11, muted, true), new Point(histo.Left, 4));
        }

        private static double Gauss(Random r)
        {
            // 1 - NextDouble lies in (0, 1], so Log never receives zero; this is the Box-Muller
            // transform and gives a standard normal value.
            double u1 = 1.0 - r.NextDouble();
            double u2 = r.NextDouble();
            return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        }

        // ---------------------------------------------------------------
        // Panel 3 - a row of cards with the running count under each, and
        // the count drawn as a line beneath them. All hard-coded geometry.
        // ---------------------------------------------------------------

        private void DrawCardCount(DrawingContext dc, double w, double h)
        {
            Color muted = C("TextMutedBrush", Colors.Gray);
            Color ink = C("TextBrush", Colors.White);
            Color paper = C("SurfaceBrush", Colors.Black);
            Color edge = C("LineHoverBrush", Colors.DimGray);
            Color good = C("GainBrush", Colors.SeaGreen);
            Color bad = C("LossBrush", Colors.IndianRed);
            Color accent = C("AccentBrush", Colors.Teal);

            string[] faces = { "9", "4", "K", "3", "6", "2", "5", "A", "4", "3", "6", "2" };
            string[] suits = { "♠", "♥", "♣", "♦" };
            int n = faces.Length;
            double gap = 6;
            // Cards shrink to fit the width and are capped at 54px; left0 then centres the whole
            // row.
            double cw = Math.Min(54, (w - 16 - gap * (n - 1)) / n);
            double ch = cw * 1.4;
            double left0 = (w - (cw * n + gap * (n - 1))) / 2.0;
            double cardTop = 22;

            int running = 0;
            var anchors = new List<Point>();
            for (int i = 0; i < n; i++)
            {
                string face = faces[i];
                // Hi-Lo style counting: 2 to 6 score +1 and K or A score -1; others score 0.
                int numeric = face.Length == 1 && "23456".Contains(face) ? 1
                    : face == "K" || face == "A" || face == "10" ? -1 : 0;
                running += numeric;
                Rect r = new Rect(left0 + i * (cw + gap), cardTop, cw, ch);
                // The card border is highlighted once the running count has reached +4.
                bool lead = running >= 4;
                dc.DrawRoundedRectangle(B(paper),
                    new Pen(B(lead ? accent : edge), lead ? 2 : 1), r, 5, 5);
                Color suitCol = i % 4 == 1 || i % 4 == 3 ? bad : ink;
                FormattedText fText = T(face, Math.Max(10, cw * 0.36), suitCol, true);
                dc.DrawText(fText, new Point(r.Left + 5, r.Top + 3));
                FormattedText sText = T(suits[i % 4], Math.Max(10, cw * 0.42),
                    A(suitCol, 200), false);
                dc.DrawText(sText, new Point(r.Left + (cw - sText.Width) / 2, r.Top + (ch - sText.Height) / 2 + 4));
                FormattedText cText = T((running > 0 ? "+" : "") + running,
                    11, running > 0 ? good : (running < 0 ? bad : muted), true);
                dc.DrawText(cText, new Point(r.Left + (cw - cText.Width) / 2, r.Bottom + 6));
                // Only the x of each anchor is used; the count line reuses these centres.
                anchors.Add(new Point(r.Left + cw / 2, 0));
            }

            // Count line beneath the cards, plotted against the same x.
            double lineTop = h - 14;
            double lineH = Math.Max(10, h - (cardTop + ch + 30) - 14);
            int running2 = 0;
            int maxAbs = 0;
            var pts = new List<Point>();
            for (int i = 0; i < n; i++)
            {
                string face = faces[i];
                running2 += "23456".Contains(face) && face.Length == 1 ? 1
                    : face == "K" || face == "A" ? -1 : 0;
                maxAbs = Math.Max(maxAbs, running2);
                pts.Add(new Point(anchors[i].X, 0));
            }
            running2 = 0;
            for (int i = 0; i < n; i++)
            {
                string face = faces[i];
                running2 += "23456".Contains(face) && face.Length == 1 ? 1
                    : face == "K" || face == "A" ? -1 : 0;
                // Counts below zero are drawn at the baseline; Max(1, ...) keeps the divisor
                // nonzero.
                double frac = Math.Max(0, running2) / (double) Math.Max(1, maxAbs);
                pts[i] = new Point(pts[i].X, lineTop - lineH * frac);
            }
            dc.DrawGeometry(null, new Pen(B(accent), 2.2)
            {
                LineJoin = PenLineJoin.Round
            }, Path(pts));
            dc.DrawEllipse(B(accent), null, pts[n - 1], 4, 4);

            FormattedText sum = T("the count is high: the deck leans your way", 11, accent, true);
            sum.MaxTextWidth = Math.Max(20, w - 16);
            sum.MaxLineCount = 1;
            sum.Trimming = TextTrimming.CharacterEllipsis;
            // Tried in order: under the cards, beside the line's last point, then at the bottom.
            Rect[] candidates = {
                new Rect(8, cardTop + ch + 24, sum.Width, sum.Height),
                new Rect(Math.Max(8, pts[n - 1].X - sum.Width - 10),
                    Math.Min(h - sum.Height, pts[n - 1].Y + 8), sum.Width, sum.Height),
                new Rect(8, h - sum.Height - 2, sum.Width, sum.Height),
            };
            LeanAt = candidates.Where(r => !Crosses(pts, r)).DefaultIfEmpty(Rect.Empty).First();
            // When every spot crosses the line, the first one is used anyway.
            if (LeanAt.IsEmpty)
                LeanAt = candidates[0];
            CountLine = pts;
            dc.DrawText(sum, LeanAt.TopLeft);
            dc.DrawText(T("THE RUNNING COUNT", 11, muted, true), new Point(8, 2));
        }

        /// <summary>Where the count panel's caption was placed, clear of
        /// the count line where one of the candidate spots allows it.</summary>
        public Rect LeanAt { get; private set; } = Rect.Empty;

        /// <summary>The count line's points, so the owning page can test
        /// other drawn content against it.</summary>
        public IReadOnlyList<Point> CountLine { get; private set; } = new Point[0];

        /// <summary>
        /// True when the polyline through the given points passes through
        /// the rectangle, grown by two pixels on each side.
        /// </summary>
        public static bool Crosses(IList<Point> pts, Rect box)
        {
            Rect area = box;
            area.Inflate(2, 2);
            for (int i = 1; i < pts.Count; i++)
            {
                Point a = pts[i - 1];
                Point b = pts[i];

                // Sampled rather than end-tested: a segment can run through
                // the box with both of its ends outside it.
                double span = (b - a).Length;
                // Steps of about 2px match the 2px growth of the box, so a segment cannot skip
                // past it.
                int steps = Math.Max(1, (int) Math.Ceiling(span / 2.0));
                for (int s = 0; s <= steps; s++)
                {
                    if (area.Contains(a + (b - a) * ((double) s / steps)))
                        return true;
                }
            }
            return false;
        }

        private static StreamGeometry Path(IEnumerable<Point> points)
        {
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                bool first = true;
                foreach (Point p in points)
                {
                    if (first)
                    {
                        // Open and unfilled, so the path is drawn as a line only.
                        context.BeginFigure(p, false, false);
                        first = false;
                    }
                    else
                    {
                        context.LineTo(p, true, true);
                    }
                }
            }
            geometry.Freeze();
            return geometry;
        }
    }
}
