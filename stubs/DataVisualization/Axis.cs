// Stand-in for Axis and its parts (AxisScaleView, AxisScrollBar, Grid, TickMark, LabelStyle, StripLine,
// CustomLabel and their collections, Cursor) of System.Windows.Forms.DataVisualization.Charting (not served
// under Mono). An unset Minimum/Maximum (NaN) is worked out from the points when the chart area is scaled;
// value and pixel positions convert linearly over that range and the area's plot rectangle.
using System;
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class Axis : ChartNamedElement
    {
        private readonly ChartArea _area;
        private double _minimum = double.NaN;
        private double _maximum = double.NaN;

        /// <summary>The range found when the chart area was last scaled (NaN before).</summary>
        internal double AutoMinimum = double.NaN;
        internal double AutoMaximum = double.NaN;

        internal Axis(ChartArea area, AxisName name)
        {
            _area = area;
            AxisName = name;
            Name = name.ToString();
            ScaleView = new AxisScaleView(this);
            ScrollBar = new AxisScrollBar(this);
        }

        public AxisName AxisName { get; }

        internal bool IsHorizontal
        {
            get { return AxisName == AxisName.X || AxisName == AxisName.X2; }
        }

        /// <summary>The set minimum, or while it is unset (NaN) the one found by the last scaling.</summary>
        public double Minimum
        {
            get { return double.IsNaN(_minimum) ? AutoMinimum : _minimum; }
            set { _minimum = value; }
        }

        public double Maximum
        {
            get { return double.IsNaN(_maximum) ? AutoMaximum : _maximum; }
            set { _maximum = value; }
        }

        public AxisEnabled Enabled { get; set; }
        public double Interval { get; set; }
        public IntervalAutoMode IntervalAutoMode { get; set; }
        public double IntervalOffset { get; set; }
        public bool IsLabelAutoFit { get; set; } = true;
        public bool IsMarginVisible { get; set; } = true;
        public bool IsStartedFromZero { get; set; } = true;
        public LabelAutoFitStyles LabelAutoFitStyle { get; set; }
        public Color LineColor { get; set; } = Color.Black;
        public string Title { get; set; } = "";
        public Color TitleForeColor { get; set; } = Color.Black;

        public CustomLabelsCollection CustomLabels { get; } = new CustomLabelsCollection();
        public LabelStyle LabelStyle { get; set; } = new LabelStyle();
        public Grid MajorGrid { get; set; } = new Grid();
        public Grid MinorGrid { get; set; } = new Grid { Enabled = false };
        public TickMark MajorTickMark { get; set; } = new TickMark();
        public TickMark MinorTickMark { get; set; } = new TickMark { Enabled = false };
        public AxisScaleView ScaleView { get; }
        public AxisScrollBar ScrollBar { get; }
        public StripLinesCollection StripLines { get; } = new StripLinesCollection();

        /// <summary>The pixel (X for a horizontal axis, Y for a vertical one) of a value on this axis.</summary>
        public double ValueToPixelPosition(double axisValue)
        {
            RectangleF plot;
            double min, max;
            Frame(out plot, out min, out max);
            double fraction = (axisValue - min) / (max - min);
            return IsHorizontal ? plot.Left + fraction * plot.Width : plot.Bottom - fraction * plot.Height;
        }

        /// <summary>The value on this axis at a pixel (X for a horizontal axis, Y for a vertical one).</summary>
        public double PixelPositionToValue(double position)
        {
            RectangleF plot;
            double min, max;
            Frame(out plot, out min, out max);
            double fraction = IsHorizontal ? (position - plot.Left) / plot.Width : (plot.Bottom - position) / plot.Height;
            return min + fraction * (max - min);
        }

        /// <summary>ValueToPixelPosition for many values at once (the frame is taken once), kept inside drawable pixels.</summary>
        internal Func<double, float> Mapper()
        {
            RectangleF plot;
            double min, max;
            Frame(out plot, out min, out max);
            bool horizontal = IsHorizontal;
            return v =>
            {
                double fraction = (v - min) / (max - min);
                double pixel = horizontal ? plot.Left + fraction * plot.Width : plot.Bottom - fraction * plot.Height;
                return (float)Math.Max(-100000, Math.Min(100000, pixel));
            };
        }

        /// <summary>The plot rectangle and the visible range; a range never scaled is scaled first.</summary>
        private void Frame(out RectangleF plot, out double min, out double max)
        {
            if (double.IsNaN(Minimum) || double.IsNaN(Maximum))
                _area.RecalculateAxesScale();
            plot = _area.PlotRectangle();
            min = ScaleView.ViewMinimum;
            max = ScaleView.ViewMaximum;
            if (max == min)
                max = min + 1;
        }
    }

    public class AxisScaleView
    {
        private readonly Axis _axis;

        internal AxisScaleView(Axis axis)
        {
            _axis = axis;
        }

        public double Position { get; set; } = double.NaN;

        /// <summary>The width of the zoomed view; NaN while not zoomed (the stand-in has no user zooming).</summary>
        public double Size { get; private set; } = double.NaN;

        public bool IsZoomed
        {
            get { return !double.IsNaN(Size); }
        }

        public double ViewMinimum
        {
            get { return IsZoomed && !double.IsNaN(Position) ? Position : _axis.Minimum; }
        }

        public double ViewMaximum
        {
            get { return IsZoomed ? ViewMinimum + Size : _axis.Maximum; }
        }

        public void ZoomReset()
        {
            Position = double.NaN;
            Size = double.NaN;
        }
    }

    public class AxisScrollBar
    {
        private readonly Axis _axis;

        internal AxisScrollBar(Axis axis)
        {
            _axis = axis;
        }

        /// <summary>A scroll bar shows only on a zoomed axis.</summary>
        public bool IsVisible
        {
            get { return _axis.ScaleView.IsZoomed; }
        }

        public Color BackColor { get; set; }
        public Color ButtonColor { get; set; }
        public bool IsPositionedInside { get; set; } = true;
        public Color LineColor { get; set; }
    }

    public class Grid
    {
        public bool Enabled { get; set; } = true;
        public double Interval { get; set; } = double.NaN;
        public Color LineColor { get; set; } = Color.Black;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
    }

    public class TickMark : Grid
    {
    }

    public class LabelStyle
    {
        public Font Font { get; set; } = new Font("Microsoft Sans Serif", 8f);
        public int Angle { get; set; }
        public bool Enabled { get; set; } = true;
        public Color ForeColor { get; set; } = Color.Black;
        public string Format { get; set; } = "";
        public double Interval { get; set; } = double.NaN;
        public bool IsEndLabelVisible { get; set; } = true;
        public bool IsStaggered { get; set; }
    }

    public class StripLine : ChartElement
    {
        public Color BackColor { get; set; } = Color.Empty;
        public Color BorderColor { get; set; } = Color.Empty;
        public int BorderWidth { get; set; } = 1;
        public double Interval { get; set; }
        public double IntervalOffset { get; set; }
        public double StripWidth { get; set; }
    }

    public class StripLinesCollection : Collection<StripLine>
    {
    }

    public class CustomLabel : ChartNamedElement
    {
        public CustomLabel(double fromPosition, double toPosition, string text, int labelRow, LabelMarkStyle markStyle)
        {
            FromPosition = fromPosition;
            ToPosition = toPosition;
            Text = text;
            RowIndex = labelRow;
            LabelMark = markStyle;
        }

        internal double FromPosition { get; }
        internal double ToPosition { get; }
        internal string Text { get; }
        internal int RowIndex { get; }
        internal LabelMarkStyle LabelMark { get; }
        public Color ForeColor { get; set; } = Color.Empty;
    }

    public class CustomLabelsCollection : Collection<CustomLabel>
    {
        public CustomLabel Add(double fromPosition, double toPosition, string text)
        {
            CustomLabel label = new CustomLabel(fromPosition, toPosition, text, 0, LabelMarkStyle.None);
            Add(label);
            return label;
        }
    }

    public class Cursor
    {
        public bool AutoScroll { get; set; } = true;
        public bool IsUserEnabled { get; set; }
        public bool IsUserSelectionEnabled { get; set; }
        public Color LineColor { get; set; } = Color.Red;
    }
}
