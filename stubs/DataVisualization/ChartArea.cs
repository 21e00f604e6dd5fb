// Stand-in for ChartArea and ElementPosition of System.Windows.Forms.DataVisualization.Charting (not served
// under Mono): an area keeps its four axes and its position (percent of the chart, the inner plot in percent of
// the area); scaling finds each unset axis range from the points of the area's series.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class ElementPosition
    {
        private float _x;
        private float _y;
        private float _width;
        private float _height;

        public ElementPosition()
        {
        }

        public ElementPosition(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>True while the chart places the element itself; setting a coordinate turns it off.</summary>
        public bool Auto { get; set; } = true;

        public float X
        {
            get { return _x; }
            set { _x = value; Auto = false; }
        }

        public float Y
        {
            get { return _y; }
            set { _y = value; Auto = false; }
        }

        public float Width
        {
            get { return _width; }
            set { _width = value; Auto = false; }
        }

        public float Height
        {
            get { return _height; }
            set { _height = value; Auto = false; }
        }

        public float Bottom
        {
            get { return _y + _height; }
        }

        public RectangleF ToRectangleF()
        {
            return new RectangleF(_x, _y, _width, _height);
        }

        /// <summary>Keeps the place the chart worked out for an automatic element, leaving it automatic.</summary>
        internal void SetAuto(float x, float y, float width, float height)
        {
            _x = x;
            _y = y;
            _width = width;
            _height = height;
        }
    }

    public class ChartArea : ChartNamedElement
    {
        public ChartArea()
        {
            AxisX = new Axis(this, AxisName.X);
            AxisY = new Axis(this, AxisName.Y);
            AxisX2 = new Axis(this, AxisName.X2);
            AxisY2 = new Axis(this, AxisName.Y2);
        }

        public ChartArea(string name) : this()
        {
            Name = name;
        }

        public Axis AxisX { get; }
        public Axis AxisY { get; }
        public Axis AxisX2 { get; }
        public Axis AxisY2 { get; }
        public Color BackColor { get; set; } = Color.White;
        public Color BorderColor { get; set; } = Color.Black;
        public Cursor CursorX { get; } = new Cursor();
        public ElementPosition Position { get; set; } = new ElementPosition();
        public ElementPosition InnerPlotPosition { get; } = new ElementPosition();
        public string AlignWithChartArea { get; set; } = "NotSet";
        public AreaAlignmentOrientations AlignmentOrientation { get; set; } = AreaAlignmentOrientations.None;

        /// <summary>The enabled series this area shows (a series naming no area goes to the first one).</summary>
        internal List<Series> ShownSeries()
        {
            List<Series> shown = new List<Series>();
            if (OwnerChart == null)
                return shown;
            bool first = OwnerChart.ChartAreas.Count > 0 && OwnerChart.ChartAreas[0] == this;
            foreach (Series series in OwnerChart.Series)
                if (series.Enabled && (series.ChartArea == Name || (first && string.IsNullOrEmpty(series.ChartArea))))
                    shown.Add(series);
            return shown;
        }

        /// <summary>Works out the range of every axis whose Minimum or Maximum is unset, from its series' points.</summary>
        public void RecalculateAxesScale()
        {
            List<Series> shown = ShownSeries();
            Scale(AxisX, shown.Where(s => s.XAxisType == AxisType.Primary), true);
            Scale(AxisX2, shown.Where(s => s.XAxisType == AxisType.Secondary), true);
            Scale(AxisY, shown.Where(s => s.YAxisType == AxisType.Primary), false);
            Scale(AxisY2, shown.Where(s => s.YAxisType == AxisType.Secondary), false);
        }

        private static void Scale(Axis axis, IEnumerable<Series> seriesOnAxis, bool horizontal)
        {
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            double step = double.PositiveInfinity;
            bool columns = false;
            foreach (Series series in seriesOnAxis)
            {
                bool indexed = series.IsIndexed;
                double previous = double.NaN;
                columns |= IsColumnType(series.ChartType);
                for (int i = 0; i < series.Points.Count; i++)
                {
                    DataPoint point = series.Points[i];
                    if (point.IsEmpty)
                        continue;
                    if (horizontal)
                    {
                        double x = indexed ? i + 1 : point.XValue;
                        Include(x, ref min, ref max);
                        if (!double.IsNaN(previous) && x != previous)
                            step = Math.Min(step, Math.Abs(x - previous));
                        previous = x;
                    }
                    else
                    {
                        // 100% stacked columns fill 0 to 100.
                        int used = series.ChartType == SeriesChartType.StackedColumn100 ? 2 : Math.Min(point.YValues.Length, ValuesDrawn(series.ChartType));
                        for (int k = 0; k < used; k++)
                            Include(series.ChartType == SeriesChartType.StackedColumn100 ? 100 * k : point.YValues[k], ref min, ref max);
                    }
                }
            }
            if (double.IsInfinity(min))
            {
                min = 0;
                max = 1;
            }
            else if (horizontal && axis.IsMarginVisible)
            {
                double margin = double.IsInfinity(step) ? 0.5 : step / 2;
                min -= margin;
                max += margin;
            }
            else if (!horizontal && columns && axis.IsStartedFromZero)
            {
                min = Math.Min(min, 0);
                max = Math.Max(max, 0);
            }
            if (min == max)
            {
                min -= 1;
                max += 1;
            }
            axis.AutoMinimum = min;
            axis.AutoMaximum = max;
        }

        private static void Include(double value, ref double min, ref double max)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return;
            min = Math.Min(min, value);
            max = Math.Max(max, value);
        }

        internal static bool IsColumnType(SeriesChartType type)
        {
            return type == SeriesChartType.Column || type == SeriesChartType.StackedColumn100 || type == SeriesChartType.StackedBar100 || type == SeriesChartType.RangeColumn;
        }

        /// <summary>How many of a point's Y values the chart type draws (high, low, open, close for candles).</summary>
        internal static int ValuesDrawn(SeriesChartType type)
        {
            if (type == SeriesChartType.Candlestick || type == SeriesChartType.Stock)
                return 4;
            if (type == SeriesChartType.RangeColumn)
                return 2;
            return 1;
        }

        /// <summary>Whether the axis is drawn and gets room: on when enabled, by its series when automatic.</summary>
        internal bool IsShown(Axis axis)
        {
            if (axis.Enabled != AxisEnabled.Auto)
                return axis.Enabled == AxisEnabled.True;
            List<Series> shown = ShownSeries();
            bool secondary = axis.AxisName == AxisName.X2 || axis.AxisName == AxisName.Y2;
            if (shown.Count == 0)
                return !secondary;
            AxisType wanted = secondary ? AxisType.Secondary : AxisType.Primary;
            return shown.Any(s => (axis.IsHorizontal ? s.XAxisType : s.YAxisType) == wanted);
        }

        /// <summary>The area in pixels of the chart; automatic areas share the chart's height, one under the other.</summary>
        internal RectangleF AreaRectangle()
        {
            if (OwnerChart == null)
                return RectangleF.Empty;
            if (Position.Auto)
            {
                List<ChartArea> auto = OwnerChart.ChartAreas.Where(a => a.Position.Auto).ToList();
                float share = 100f / auto.Count;
                Position.SetAuto(0, share * auto.IndexOf(this), 100, share);
            }
            Size size = OwnerChart.ClientSize;
            return new RectangleF(Position.X * size.Width / 100f, Position.Y * size.Height / 100f,
                Position.Width * size.Width / 100f, Position.Height * size.Height / 100f);
        }

        /// <summary>The inner plot in pixels: the set inner position, or the area less room for its shown axes.</summary>
        internal RectangleF PlotRectangle()
        {
            RectangleF area = AreaRectangle();
            if (!InnerPlotPosition.Auto)
                return new RectangleF(area.X + InnerPlotPosition.X * area.Width / 100f, area.Y + InnerPlotPosition.Y * area.Height / 100f,
                    InnerPlotPosition.Width * area.Width / 100f, InnerPlotPosition.Height * area.Height / 100f);
            // Room for the labels, and for a title beside them.
            float left = IsShown(AxisY) ? 45 + (AxisY.Title == "" ? 0 : 14) : 5;
            float right = IsShown(AxisY2) ? 55 + (AxisY2.Title == "" ? 0 : 14) : 5;
            float top = IsShown(AxisX2) ? 20 + (AxisX2.Title == "" ? 0 : 14) : 5;
            float bottom = IsShown(AxisX) ? 20 + (AxisX.Title == "" ? 0 : 14) : 5;
            RectangleF plot = new RectangleF(area.X + left, area.Y + top, Math.Max(1, area.Width - left - right), Math.Max(1, area.Height - top - bottom));
            if (area.Width > 0 && area.Height > 0)
                InnerPlotPosition.SetAuto(left * 100f / area.Width, top * 100f / area.Height, plot.Width * 100f / area.Width, plot.Height * 100f / area.Height);
            return plot;
        }
    }
}
