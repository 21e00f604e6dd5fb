// Stand-in for Series, DataPoint, DataPointCollection and DataPointCustomProperties of
// System.Windows.Forms.DataVisualization.Charting (not served under Mono): the points keep their X and Y values,
// the properties keep what they are given.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public class DataPointCustomProperties : ChartNamedElement
    {
        private readonly List<KeyValuePair<string, string>> _customProperties = new List<KeyValuePair<string, string>>();

        public string AxisLabel { get; set; } = "";
        public Color Color { get; set; } = Color.Empty;
        public string LegendText { get; set; } = "";
        public GradientStyle BackGradientStyle { get; set; }
        public Color BackSecondaryColor { get; set; } = Color.Empty;
        public Color BorderColor { get; set; } = Color.Empty;
        public int BorderWidth { get; set; } = 1;
        public bool IsValueShownAsLabel { get; set; }
        public bool IsVisibleInLegend { get; set; } = true;
        public string Label { get; set; } = "";
        public Color LabelBackColor { get; set; } = Color.Empty;
        public Color LabelForeColor { get; set; } = Color.Black;
        public string LabelFormat { get; set; } = "";
        public Color MarkerBorderColor { get; set; } = Color.Empty;
        public string ToolTip { get; set; } = "";

        /// <summary>The custom properties as "Name=Value, Name=Value".</summary>
        public string CustomProperties
        {
            get { return string.Join(", ", _customProperties.Select(p => p.Key + "=" + p.Value)); }
            set
            {
                _customProperties.Clear();
                foreach (string part in (value ?? "").Split(','))
                {
                    int eq = part.IndexOf('=');
                    if (eq > 0)
                        SetCustomProperty(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim());
                }
            }
        }

        /// <summary>A custom property by name; "" when it is not set.</summary>
        public string this[string name]
        {
            get
            {
                foreach (KeyValuePair<string, string> p in _customProperties)
                    if (p.Key == name)
                        return p.Value;
                return "";
            }
            set { SetCustomProperty(name, value); }
        }

        public void SetCustomProperty(string name, string propertyValue)
        {
            int i = _customProperties.FindIndex(p => p.Key == name);
            KeyValuePair<string, string> entry = new KeyValuePair<string, string>(name, propertyValue);
            if (i >= 0)
                _customProperties[i] = entry;
            else
                _customProperties.Add(entry);
        }
    }

    public class DataPoint : DataPointCustomProperties
    {
        private double[] _yValues = new double[1];

        public DataPoint()
        {
        }

        public DataPoint(double xValue, double yValue)
        {
            XValue = xValue;
            _yValues = new[] { yValue };
        }

        public DataPoint(double xValue, double[] yValues)
        {
            XValue = xValue;
            YValues = yValues;
        }

        /// <summary>The Y values given as text, separated by commas ("12.5,11,12,11.5").</summary>
        public DataPoint(double xValue, string yValues)
        {
            XValue = xValue;
            YValues = yValues.Split(',').Select(v => double.Parse(v.Trim(), CultureInfo.InvariantCulture)).ToArray();
        }

        public double XValue { get; set; }

        public double[] YValues
        {
            get { return _yValues; }
            set { _yValues = value ?? new double[1]; }
        }

        public bool IsEmpty { get; set; }
    }

    public class DataPointCollection : Collection<DataPoint>
    {
        private readonly Series _series;

        internal DataPointCollection(Series series)
        {
            _series = series;
        }

        /// <summary>Adds a point of these Y values at X 0 (the series is then drawn by point index).</summary>
        public DataPoint Add(params double[] y)
        {
            DataPoint point = new DataPoint(0, y);
            Add(point);
            return point;
        }

        public int AddY(double yValue)
        {
            Add(new DataPoint(0, yValue));
            return Count - 1;
        }

        /// <summary>Adds a point; a date X is kept as an OLE automation date, a text X becomes the point's axis label.</summary>
        public int AddXY(object xValue, params object[] yValue)
        {
            DataPoint point = new DataPoint();
            if (xValue is string)
                point.AxisLabel = (string)xValue;
            else
                point.XValue = ToDouble(xValue);
            point.YValues = yValue.Select(ToDouble).ToArray();
            Add(point);
            return Count - 1;
        }

        /// <summary>The point with the largest "X", "Y", "Y2", ... value from startIndex on, or null.</summary>
        public DataPoint FindMaxByValue(string valueName, int startIndex)
        {
            DataPoint best = null;
            double bestValue = double.NegativeInfinity;
            for (int i = startIndex; i < Count; i++)
            {
                double v = ValueOf(this[i], valueName);
                if (best == null || v > bestValue)
                {
                    best = this[i];
                    bestValue = v;
                }
            }
            return best;
        }

        private static double ValueOf(DataPoint point, string valueName)
        {
            if (valueName == "X")
                return point.XValue;
            int index = valueName == "Y" ? 0 : int.Parse(valueName.Substring(1), CultureInfo.InvariantCulture) - 1;
            return index < point.YValues.Length ? point.YValues[index] : double.NaN;
        }

        private static double ToDouble(object value)
        {
            if (value is DateTime)
                return ((DateTime)value).ToOADate();
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        protected override void InsertItem(int index, DataPoint item)
        {
            base.InsertItem(index, item);
            _series.Changed();
        }

        protected override void SetItem(int index, DataPoint item)
        {
            base.SetItem(index, item);
            _series.Changed();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            _series.Changed();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            _series.Changed();
        }
    }

    public class Series : DataPointCustomProperties
    {
        public Series()
        {
            Points = new DataPointCollection(this);
        }

        public Series(string name) : this()
        {
            Name = name;
        }

        public DataPointCollection Points { get; }

        /// <summary>The name of the chart area that shows the series; empty means the first one.</summary>
        public string ChartArea { get; set; } = "";

        public SeriesChartType ChartType { get; set; } = SeriesChartType.Column;
        public bool Enabled { get; set; } = true;
        public string Legend { get; set; } = "";
        public AxisType XAxisType { get; set; }
        public AxisType YAxisType { get; set; }
        public ChartValueType XValueType { get; set; }
        public ChartValueType YValueType { get; set; }
        public int YValuesPerPoint { get; set; } = 1;

        /// <summary>True when every point has X 0: the points are then placed by index (1, 2, 3, ...).</summary>
        internal bool IsIndexed
        {
            get { return Points.All(p => p.XValue == 0); }
        }

        internal void Changed()
        {
            OwnerChart?.Changed();
        }
    }
}
