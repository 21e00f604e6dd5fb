using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The OddsMaker's small chart: lines or bars over numbered categories (days, groups), with a
    /// baseline, shaded bands, labelled marks and a tooltip per category from Describe. A click on
    /// a category raises CategoryClicked. Colours come from the theme's brushes.
    /// </summary>
    public sealed class OmChart : FrameworkElement
    {
        /// <summary>
        /// The left pad holds the axis values drawn at x = 2, the top pad holds the title, and the
        /// bottom pad holds the category labels.
        /// </summary>
        private const double PadLeft = 52, PadRight = 8, PadTop = 22, PadBottom = 18;
        /// <summary>
        /// This is -1 when the pointer is over no category. It is compared on every move so the
        /// control redraws only when the category changes.
        /// </summary>
        private int _hover = -1;

        public OmChart()
        {
            Height = 200;
            ClipToBounds = true;
            Focusable = false;
            Cursor = Cursors.Hand;
            // With no delay, the tooltip follows the pointer from one category to the next at
            // once.
            ToolTipService.SetInitialShowDelay(this, 0);
        }

        public OmChartKind Kind { get; set; }
        public string Title { get; set; }
        public List<OmSeries> Series { get; set; } = new List<OmSeries>();
        public List<string> Labels { get; set; } = new List<string>();
        public List<OmBand> Bands { get; set; } = new List<OmBand>();
        public List<OmMark> Marks { get; set; } = new List<OmMark>();

        /// <summary>A value drawn as a line across the chart, or null for none.</summary>
        public double? Baseline { get; set; }

        /// <summary>The baseline's brush key; null for the muted line.</summary>
        public string BaselineBrushKey { get; set; }

        /// <summary>The format of the axis values.</summary>
        public string ValueFormat { get; set; } = "N0";

        /// <summary>The tooltip text of a category, or null for none.</summary>
        public Func<int, string> Describe { get; set; }

        /// <summary>The background of the selected category; Transparent when nothing is selected.</summary>
        public Brush SelectionBackground { get; set; } = Brushes.Transparent;

        /// <summary>The selected category, or -1.</summary>
        public int SelectedIndex { get; set; } = -1;

        public event Action<int> CategoryClicked;

        /// <summary>Redraws with the theme's current brushes.</summary>
        public void RefreshTheme() { InvalidateVisual(); }

        /// <summary>
        /// The category count is the longest series. Shorter series end early, and a null Values
        /// counts as empty.
        /// </summary>
        private int Count { get { return Series.Count == 0 ? 0 : Series.Max(s => s.Values == null ? 0 : s.Values.Length); } }

        /// <summary>
        /// Categories split the plot width evenly. For example, with a width of 400 and 8
        /// categories, each is 50 wide, so x = PadLeft + 120 gives category 2. The result is -1
        /// left of the plot, past its right edge, or when there is nothing to draw.
        /// </summary>
        private int CategoryAt(double x)
        {
            int n = Count;
            double width = ActualWidth - PadLeft - PadRight;
            if (n == 0 || width <= 0 || x < PadLeft) return -1;
            int i = (int)((x - PadLeft) / (width / n));
            return i >= 0 && i < n ? i : -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int i = CategoryAt(e.GetPosition(this).X);
            // A move within the same category changes neither the tooltip nor the drawing.
            if (i == _hover) return;
            _hover = i;
            ToolTip = i >= 0 && Describe != null ? Describe(i) : null;
            InvalidateVisual();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = -1;
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            int i = CategoryAt(e.GetPosition(this).X);
            // The handler is copied first, so one removed after the test is still called once
            // rather than raising null.
            Action<int> clicked = CategoryClicked;
            if (i >= 0 && clicked != null) clicked(i);
        }

        private Brush Res(string key, Brush fallback)
        {
            // A null key, a missing resource, or a resource that is not a Brush all give the
            // fallback.
            return key == null ? fallback : TryFindResource(key) as Brush ?? fallback;
        }

        private FormattedText Text(string s, double size, Brush brush)
        {
            return new FormattedText(s ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size, brush, 1.0);
        }

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent fill makes the whole control hit-testable, so mouse events arrive
            // over empty areas too.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            Brush ink = Res("TextMutedBrush", Brushes.Gray);
            if (!string.IsNullOrEmpty(Title)) dc.DrawText(Text(Title, 12, Res("TextBrush", Brushes.Black)), new Point(PadLeft, 2));
            int n = Count;
            double w = ActualWidth - PadLeft - PadRight, h = ActualHeight - PadTop - PadBottom;
            // Only the title is drawn when there are no categories or no room.
            if (n == 0 || w <= 0 || h <= 0) return;

            // The value range covers every series and the baseline, so the baseline is always in view.
            IEnumerable<double> all = Series.SelectMany(s => s.Values ?? new double[0]).Where(v => !double.IsNaN(v) && !double.IsInfinity(v));
            if (Baseline.HasValue) all = all.Concat(new[] { Baseline.Value });
            List<double> values = all.ToList();
            // With no finite values, the range is 0 to 1.
            double min = values.Count == 0 ? 0 : values.Min(), max = values.Count == 0 ? 1 : values.Max();
            // A flat range is widened by one each way so Y never divides by zero. For example, all
            // values 5 gives 4 to 6.
            if (max - min < 1e-9) { max += 1; min -= 1; }
            double step = w / n;
            // The centre of category i.
            Func<int, double> X = i => PadLeft + step * i + step / 2;
            // min maps to the bottom of the plot and max to its top.
            Func<double, double> Y = v => PadTop + h - (v - min) / (max - min) * h;

            foreach (OmBand band in Bands ?? new List<OmBand>())
            {
                // From and To are inclusive category indices, clamped to the chart. A band that
                // ends up empty is skipped.
                double left = PadLeft + step * Math.Max(0, band.From), right = PadLeft + step * (Math.Min(n - 1, band.To) + 1);
                if (right <= left) continue;
                dc.DrawRectangle(Res("HoverBrush", new SolidColorBrush(Color.FromArgb(24, 128, 128, 128))), null, new Rect(left, PadTop, right - left, h));
                if (!string.IsNullOrEmpty(band.Label)) dc.DrawText(Text(band.Label, 10, ink), new Point(left + 3, PadTop + 2));
            }
            // Selection is drawn after the bands and before the hover, so the hover shade lies on
            // top.
            if (SelectedIndex >= 0 && SelectedIndex < n)
                dc.DrawRectangle(SelectionBackground, null, new Rect(PadLeft + step * SelectedIndex, PadTop, step, h));
            if (_hover >= 0 && _hover < n)
                dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(20, 128, 128, 128)), null, new Rect(PadLeft + step * _hover, PadTop, step, h));

            dc.DrawText(Text(max.ToString(ValueFormat, CultureInfo.CurrentCulture), 10, ink), new Point(2, PadTop - 6));
            dc.DrawText(Text(min.ToString(ValueFormat, CultureInfo.CurrentCulture), 10, ink), new Point(2, PadTop + h - 8));
            if (Baseline.HasValue)
                dc.DrawLine(new Pen(Res(BaselineBrushKey, ink), 1) { DashStyle = DashStyles.Dash }, new Point(PadLeft, Y(Baseline.Value)), new Point(PadLeft + w, Y(Baseline.Value)));

            Brush gain = Res("GainBrush", Brushes.SeaGreen), loss = Res("LossBrush", Brushes.IndianRed);
            // Bars grow from the baseline. Without one, they grow from zero clamped into the
            // range; for example, a range of 3 to 9 uses 3.
            double zero = Baseline ?? Math.Max(min, Math.Min(max, 0));
            foreach (OmSeries s in Series)
            {
                double[] v = s.Values ?? new double[0];
                if (Kind == OmChartKind.Bars)
                {
                    // The series share 70% of a category, one slot each, at least 1 pixel wide.
                    // The 15% offset centres the group.
                    double bar = Math.Max(1, step * 0.7 / Math.Max(1, Series.Count));
                    // The slot is the series' first position in the list.
                    int k = Series.IndexOf(s);
                    for (int i = 0; i < v.Length; i++)
                    {
                        if (double.IsNaN(v[i]) || double.IsInfinity(v[i])) continue;
                        // A series brush key colours all of its bars. Without one, bars are
                        // coloured by which side of zero they fall.
                        Brush fill = s.BrushKey != null ? Res(s.BrushKey, gain) : v[i] >= zero ? gain : loss;
                        // The height is at least 1 pixel, so a value equal to zero still shows.
                        double top = Math.Min(Y(v[i]), Y(zero)), height = Math.Max(1, Math.Abs(Y(v[i]) - Y(zero)));
                        dc.DrawRectangle(fill, null, new Rect(PadLeft + step * i + step * 0.15 + bar * k, top, bar, height));
                    }
                }
                else
                {
                    // NaN and infinite values are dropped, so the line joins their neighbours
                    // across the gap.
                    var points = Enumerable.Range(0, v.Length).Where(i => !double.IsNaN(v[i]) && !double.IsInfinity(v[i]))
                        .Select(i => new Point(X(i), Y(v[i]))).ToList();
                    if (points.Count == 0) continue;
                    Brush stroke = Res(s.BrushKey, gain);
                    var geometry = new StreamGeometry();
                    using (StreamGeometryContext g = geometry.Open())
                    {
                        g.BeginFigure(points[0], false, false);
                        g.PolyLineTo(points.Skip(1).ToList(), true, true);
                    }
                    if (s.Fill && points.Count > 1)
                    {
                        var area = new StreamGeometry();
                        using (StreamGeometryContext g = area.Open())
                        {
                            // The area is closed down to the zero line at both ends.
                            g.BeginFigure(new Point(points[0].X, Y(zero)), true, true);
                            g.PolyLineTo(points.Concat(new[] { new Point(points[points.Count - 1].X, Y(zero)) }).ToList(), false, false);
                        }
                        // The brush is copied so the opacity change never touches the theme's
                        // shared, possibly frozen, brush.
                        Brush soft = stroke.CloneCurrentValue();
                        soft.Opacity = 0.15;
                        dc.DrawGeometry(soft, null, area);
                    }
                    dc.DrawGeometry(null, new Pen(stroke, s.Thickness), geometry);
                }
            }

            foreach (OmMark mark in Marks ?? new List<OmMark>())
            {
                if (mark.Index < 0 || mark.Index >= n) continue;
                Brush brush = Res(mark.BrushKey, ink);
                dc.DrawLine(new Pen(brush, 1), new Point(X(mark.Index), PadTop), new Point(X(mark.Index), PadTop + h));
                if (!string.IsNullOrEmpty(mark.Label)) dc.DrawText(Text(mark.Label, 10, brush), new Point(X(mark.Index) + 3, PadTop + 12));
            }

            // The first and last labels, and a few between, so they do not overlap.
            List<string> labels = Labels ?? new List<string>();
            // Each label keeps about 48 pixels. For example, 30 labels over a width of 480 draws
            // every 3rd label.
            int every = Math.Max(1, (int)Math.Ceiling(labels.Count * 48 / w));
            for (int i = 0; i < labels.Count && i < n; i += every)
                dc.DrawText(Text(labels[i], 9, ink), new Point(X(i) - 14, PadTop + h + 3));
        }
    }
}
