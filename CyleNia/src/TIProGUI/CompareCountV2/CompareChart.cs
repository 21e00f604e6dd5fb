/*
 * Draws a model's points as lines in WPF and turns the wheel and mouse drags into viewport
 * changes. Sync compares the model's PointsAdded counter with the count it last saw and tells the
 * viewport how many points arrived. The viewport's Range gives the first and last visible indexes
 * and Slots the width the view spans. OnRender places the last visible point at the plot's right
 * edge and spaces older points one slot apart to the left. Rates are scaled to the largest visible
 * rate, and the share is drawn on a fixed 0 to 100 scale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.CompareCountV2
{
    /// <summary>
    /// The Compare Count chart: the bullish and bearish rates (fast line solid, slow line dashed
    /// when they differ) and bullish's share, over the points of the model that the viewport
    /// shows. The wheel zooms around the pointer, dragging pans, and both raise ViewChanged.
    /// Nothing is drawn from a timer: the view calls Sync when the model changed.
    /// </summary>
    public sealed class CompareChart : FrameworkElement
    {
        private readonly CompareViewport _viewport = new CompareViewport();
        private CompareCountModel _model;
        /// <summary>
        /// The model's PointsAdded value at the last Sync or model change; only the growth beyond
        /// it counts as new points.
        /// </summary>
        private long _seenAdded;
        /// <summary>
        /// Where the current drag began; null while no drag is running.
        /// </summary>
        private Point? _dragFrom;
        /// <summary>
        /// How many slots the current drag has already panned, so each move passes the viewport
        /// only the difference.
        /// </summary>
        private int _dragBack;

        public CompareChart()
        {
            ClipToBounds = true;
            Focusable = false;
        }

        /// <summary>Raised when the operator zooms or pans, or the view is reset.</summary>
        public event Action ViewChanged;

        /// <summary>The points drawn; a new model starts from the fit-all view.</summary>
        public CompareCountModel Model
        {
            get { return _model; }
            set
            {
                // Setting the same model again keeps the current zoom and pan.
                if (ReferenceEquals(_model, value)) return;
                _model = value;
                // Points already in a new model are not reported to the viewport as newly added.
                _seenAdded = value == null ? 0 : value.PointsAdded;
                _viewport.Cleared();
                InvalidateVisual();
                ViewChanged?.Invoke();
            }
        }

        public CompareViewport Viewport { get { return _viewport; } }

        /// <summary>Space kept clear above the plot, for controls laid over it.</summary>
        public double TopInset
        {
            get { return _topInset; }
            set
            {
                if (_topInset == value) return;
                _topInset = value;
                InvalidateVisual();
            }
        }
        private double _topInset;

        public CompareDisplay Display { get; set; }
        public RateUnit Unit { get; set; }
        public bool ShowLegend { get; set; }
        public string BullishName { get; set; }
        public string BearishName { get; set; }

        /// <summary>Said in the middle while there are no points.</summary>
        public string EmptyText { get; set; }

        /// <summary>Takes in what changed in the model and the settings, and redraws.</summary>
        public void Sync()
        {
            if (_model != null)
            {
                // For example, 100 seen and 103 now gives 3 new points. The count is capped to fit
                // an int.
                long added = _model.PointsAdded - _seenAdded;
                _seenAdded = _model.PointsAdded;
                if (added > 0) _viewport.PointsAdded(_model.Points.Count, (int)Math.Min(int.MaxValue, added));
            }
            InvalidateVisual();
        }

        public void RefreshTheme()
        {
            InvalidateVisual();
        }

        public void GoLive()
        {
            _viewport.GoLive();
            InvalidateVisual();
            ViewChanged?.Invoke();
        }

        public void ResetView()
        {
            _viewport.Reset();
            InvalidateVisual();
            ViewChanged?.Invoke();
        }

        private int Count { get { return _model == null ? 0 : _model.Points.Count; } }

        private Rect Plot
        {
            get
            {
                // For example, a height of 200 with an inset of 30 puts the top at 36 and leaves a
                // plot 160 high, 4 pixels in from each side.
                double top = Math.Min(ActualHeight, TopInset + 6);
                return new Rect(4, top, Math.Max(0, ActualWidth - 8), Math.Max(0, ActualHeight - top - 4));
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            int count = Count;
            // With fewer than two points there is no span to zoom.
            if (count < 2) return;
            Rect plot = Plot;
            int first, last;
            _viewport.Range(count, out first, out last);
            int slots = _viewport.Slots(count);
            // The pointer's place across the plot, from 0 at the left edge to 1 at the right,
            // clamped for pointers in the margins.
            double fraction = plot.Width <= 0 ? 1 : (e.GetPosition(this).X - plot.Left) / plot.Width;
            fraction = Math.Max(0, Math.Min(1, fraction));
            // The slots end at the newest visible point, so the pointer's slot counts back from it.
            double anchor = last - (1 - fraction) * (slots - 1);
            // For example, with last 99, 50 slots and the pointer mid-plot, the anchor is 99 − 0.5
            // × 49 = 74.5. Its floor is first. The two factors are reciprocals, one for each wheel
            // direction.
            _viewport.Zoom(count, e.Delta > 0 ? 0.8 : 1.25, Math.Max(first, anchor), fraction);
            InvalidateVisual();
            ViewChanged?.Invoke();
            e.Handled = true;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A drag starts only when the viewport reports a zoomed view.
            if (!_viewport.IsZoomed) return;
            _dragFrom = e.GetPosition(this);
            _dragBack = 0;
            // Capturing the mouse keeps the moves and the release coming when the pointer leaves
            // the chart during a drag.
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_dragFrom == null) return;
            int count = Count;
            int slots = _viewport.Slots(count);
            double slotWidth = Plot.Width / Math.Max(1, slots - 1);
            if (slotWidth <= 0) return;
            // Dragging right brings older points in.
            int back = (int)Math.Round((e.GetPosition(this).X - _dragFrom.Value.X) / slotWidth);
            if (back == _dragBack) return;
            _viewport.Pan(count, back - _dragBack);
            _dragBack = back;
            InvalidateVisual();
            ViewChanged?.Invoke();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (_dragFrom == null) return;
            _dragFrom = null;
            ReleaseMouseCapture();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Capture can also end without a button release, and the drag must stop then too.
            _dragFrom = null;
        }

        private Brush Find(string key, Brush fallback)
        {
            // Theme brushes come from resources; a missing key falls back to the fixed colour
            // given.
            return TryFindResource(key) as Brush ?? fallback;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // An element that draws nothing is not hit-tested, so the transparent fill lets the
            // wheel and mouse events arrive over empty parts of the plot.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            Rect plot = Plot;
            if (plot.Width <= 0 || plot.Height <= 0) return;
            Brush gain = Find("GainBrush", Brushes.SeaGreen);
            Brush loss = Find("LossBrush", Brushes.IndianRed);
            Brush dim = Find("TextDimBrush", Brushes.Gray);
            Brush line = Find("LineBrush", Brushes.LightGray);

            int count = Count;
            if (count == 0)
            {
                if (!string.IsNullOrEmpty(EmptyText))
                {
                    FormattedText empty = Text(EmptyText, dim, 13);
                    empty.MaxTextWidth = Math.Max(1, plot.Width - 16);
                    empty.TextAlignment = TextAlignment.Center;
                    dc.DrawText(empty, new Point(plot.Left + 8, plot.Top + (plot.Height - empty.Height) / 2));
                }
                return;
            }

            int first, last;
            _viewport.Range(count, out first, out last);
            int slots = _viewport.Slots(count);
            // With one slot the divisor is kept at 1, so the step stays finite.
            double step = plot.Width / Math.Max(1, slots - 1);
            IReadOnlyList<ComparePoint> points = _model.Points;
            // For example, with the right edge at 500, a step of 10 and last 99, point 97 lands at
            // 480.
            Func<int, double> x = i => plot.Right - (last - i) * step;

            // Rate shows only the rates, Percent only the share, and RateAndPercent both.
            bool rates = Display != CompareDisplay.Percent;
            bool share = Display != CompareDisplay.Rate;
            double scale = Unit == RateUnit.PerMinute ? 60 : 1;

            // The middle line: 50% when the share is drawn.
            if (share)
            {
                double mid = plot.Top + plot.Height / 2;
                dc.DrawLine(new Pen(line, 1) { DashStyle = DashStyles.Dot }, new Point(plot.Left, mid), new Point(plot.Right, mid));
            }

            if (rates)
            {
                double max = 0;
                for (int i = first; i <= last; i++)
                {
                    ComparePoint p = points[i];
                    max = Math.Max(max, Math.Max(Math.Max(p.BullFast, p.BearFast), Math.Max(p.BullSlow, p.BearSlow)));
                }
                // Ten percent headroom keeps the highest line off the top edge; with all rates
                // zero the scale is 1, so nothing is divided by zero. For example, a peak of 4
                // gives a scale of 4.4, and a rate of 2.2 then lands mid-height.
                max = max <= 0 ? 1 : max * 1.1;
                Func<double, double> y = v => plot.Bottom - Math.Max(0, v) / max * plot.Height;
                Pen bullFast = new Pen(gain, 2), bearFast = new Pen(loss, 2);
                DrawSeries(dc, bullFast, first, last, x, i => y(points[i].BullFast));
                DrawSeries(dc, bearFast, first, last, x, i => y(points[i].BearFast));
                if (!_model.OneLine)
                {
                    DrawSeries(dc, new Pen(gain, 1) { DashStyle = DashStyles.Dash }, first, last, x, i => y(points[i].BullSlow));
                    DrawSeries(dc, new Pen(loss, 1) { DashStyle = DashStyles.Dash }, first, last, x, i => y(points[i].BearSlow));
                }
                // The label shows the scale's top value in the chosen unit: a top of 2.2 per
                // second reads "2.2 / sec" and "132 / min" per minute. One decimal is kept below
                // 10.
                FormattedText top = Text((max * scale).ToString(max * scale < 10 ? "0.0" : "0", CultureInfo.CurrentCulture)
                    + (Unit == RateUnit.PerMinute ? " / min" : " / sec"), dim, 10);
                dc.DrawText(top, new Point(plot.Right - top.Width - 2, plot.Top));
            }

            if (share)
            {
                // Share is a percentage clamped to 0–100, so 50 lands on the dotted middle line.
                Func<double, double> y = v => plot.Bottom - Math.Max(0, Math.Min(100, v)) / 100 * plot.Height;
                Brush shareBrush = Find("AccentBrush", Brushes.SteelBlue);
                DrawSeries(dc, new Pen(shareBrush, rates ? 1.5 : 2), first, last, x, i => y(points[i].Share));
            }

            if (ShowLegend)
            {
                FormattedText bull = Text("— " + (BullishName ?? "Bullish"), gain, 11);
                FormattedText bear = Text("— " + (BearishName ?? "Bearish"), loss, 11);
                dc.DrawText(bull, new Point(plot.Left + 4, plot.Top));
                dc.DrawText(bear, new Point(plot.Left + 4, plot.Top + bull.Height));
            }
        }

        private static void DrawSeries(DrawingContext dc, Pen pen, int first, int last, Func<int, double> x, Func<int, double> y)
        {
            // A single visible point starts a figure with no segments, so nothing shows for it.
            if (last < first) return;
            StreamGeometry geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                context.BeginFigure(new Point(x(first), y(first)), false, false);
                for (int i = first + 1; i <= last; i++)
                    context.LineTo(new Point(x(i), y(i)), true, false);
            }
            // A frozen geometry can no longer change, so WPF renders it without watching for
            // changes.
            geometry.Freeze();
            dc.DrawGeometry(null, pen, geometry);
        }

        private FormattedText Text(string text, Brush brush, double size)
        {
            // The DPI's PixelsPerDip keeps text sized right on scaled displays.
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }
    }
}
