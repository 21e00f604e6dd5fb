using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.CBT
{
    /// <summary>
    /// The Chart tab of a filter that sets a price level: a sample stock's daily candles with the
    /// filter's min and max drawn as the prices they stand for today (the last candle). Each
    /// filter says how a value becomes a price; the line follows the boxes as they are typed in.
    /// </summary>
    [ToolboxItem(false)]
    public abstract class ConfigDemoPriceLevels : UserControl, IChild
    {
        private readonly IContainer _container;
        private readonly Chart _chart;
        private readonly Series _bars;
        private readonly MinMaxSummary _minMaxSummary;
        private readonly Label _symbolLabel;
        private readonly Label _noteLabel;

        protected ConfigDemoPriceLevels(IContainer container)
        {
            _container = container;
            // The sample stock is the Microsoft one the dollar up-from-the-open chart also draws.
            Stock = ConfigDemoUpFromTheOpenDollar.MSFT;

            _chart = new Chart { Dock = DockStyle.Fill, BackColor = Color.White };
            ChartArea area = new ChartArea("Bars");
            area.AxisX.MajorGrid.Enabled = false;
            area.AxisY.MajorGrid.LineColor = Color.Gainsboro;
            area.AxisY.LabelStyle.Format = "0.00";
            _chart.ChartAreas.Add(area);
            _bars = new Series("Bars") { ChartType = SeriesChartType.Candlestick, YValuesPerPoint = 4, ChartArea = "Bars" };
            _bars["PriceUpColor"] = "Green";
            _bars["PriceDownColor"] = "Red";
            _chart.Series.Add(_bars);
            foreach (Bar bar in Stock.Bars)
            {
                DataPoint point = new DataPoint { AxisLabel = bar.DisplayDate };
                // The candlestick's order is high, low, open, close.
                point.YValues = new[] { bar.High, bar.Low, bar.Open, bar.Close };
                point.Color = bar.Color();
                _bars.Points.Add(point);
            }
            _minMaxSummary = new MinMaxSummary(_chart, area);

            _symbolLabel = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 22, Font = new Font(Font.FontFamily, Font.SizeInPoints * 1.5f, FontStyle.Bold),
                Text = Stock.Symbol + "  " + Stock.Description };
            _noteLabel = new Label { Dock = DockStyle.Bottom, AutoSize = false, Height = 36 };
            Controls.Add(_chart);
            Controls.Add(_symbolLabel);
            Controls.Add(_noteLabel);

            container.MinTextBox.TextChanged += delegate { UpdateLevels(); };
            container.MaxTextBox.TextChanged += delegate { UpdateLevels(); };
            // Drawn once the control is built, when the filter's own settings are in place.
            Load += delegate { UpdateLevels(); };
        }

        /// <summary>The stock drawn.</summary>
        protected Instrument Stock { get; private set; }

        /// <summary>Today: the last day of the sample.</summary>
        protected Bar Today { get { return Stock.Bars[Stock.Bars.Count - 1]; } }

        /// <summary>The day before today.</summary>
        protected Bar Yesterday { get { return Stock.Bars[Math.Max(0, Stock.Bars.Count - 2)]; } }

        /// <summary>The days before today, newest last, at most count of them.</summary>
        protected IList<Bar> DaysBefore(int count)
        {
            int before = Stock.Bars.Count - 1;
            int first = Math.Max(0, before - count);
            return Stock.Bars.Skip(first).Take(before - first).ToList();
        }

        /// <summary>
        /// The stock's typical move in one 15 minute bar, the unit of the "bars" filters: the
        /// average daily range of the days before today, spread over the 26 bars of a day (a range
        /// grows with the square root of time).
        /// </summary>
        protected double Volatility
        {
            get
            {
                IList<Bar> days = DaysBefore(Stock.Bars.Count);
                if (days.Count == 0) return 0;
                return days.Average(b => b.High - b.Low) / Math.Sqrt(26);
            }
        }

        /// <summary>The average true range of the days before today, at most 14 of them.</summary>
        protected double AverageTrueRange
        {
            get
            {
                List<Bar> days = Stock.Bars.Take(Stock.Bars.Count - 1).ToList();
                List<double> ranges = new List<double>();
                for (int i = Math.Max(1, days.Count - 14); i < days.Count; i++)
                {
                    double previousClose = days[i - 1].Close;
                    ranges.Add(Math.Max(days[i].High, previousClose) - Math.Min(days[i].Low, previousClose));
                }
                return ranges.Count == 0 ? 0 : ranges.Average();
            }
        }

        /// <summary>The simple moving average of the closes before today over days days.</summary>
        protected double Sma(int days)
        {
            IList<Bar> before = DaysBefore(Math.Max(1, days));
            return before.Count == 0 ? Today.Open : before.Average(b => b.Close);
        }

        /// <summary>The price a filter value stands for today.</summary>
        protected abstract double ToPrice(double value);

        /// <summary>One sentence saying what the lines are measured from.</summary>
        protected abstract string Note { get; }

        private double? Level(double? value)
        {
            return value.HasValue ? ToPrice(value.Value) : (double?)null;
        }

        private void UpdateLevels()
        {
            double? min = Level(_container.MinValue), max = Level(_container.MaxValue);
            // The axis takes in the candles and both levels, with a tenth of the span to spare.
            double low = Stock.Bars.Min(b => b.Low), high = Stock.Bars.Max(b => b.High);
            foreach (double? level in new[] { min, max })
                if (level.HasValue && !double.IsNaN(level.Value) && !double.IsInfinity(level.Value))
                {
                    low = Math.Min(low, level.Value);
                    high = Math.Max(high, level.Value);
                }
            double pad = Math.Max(0.01, (high - low) * 0.1);
            Axis yAxis = _chart.ChartAreas[0].AxisY;
            yAxis.Minimum = Math.Round(low - pad, 2);
            yAxis.Maximum = Math.Round(high + pad, 2);
            _minMaxSummary.X = _bars.Points.Count;
            _minMaxSummary.MinValue = min;
            _minMaxSummary.MaxValue = max;
            _minMaxSummary.Update();
            _noteLabel.Text = Note
                + (min.HasValue ? "  Min: " + min.Value.ToString("0.00") + "." : "")
                + (max.HasValue ? "  Max: " + max.Value.ToString("0.00") + "." : "");
        }

        string IChild.Name { get { return "Chart"; } }
        Control IChild.Body { get { return this; } }
        bool IChild.CanShowExample { get { return false; } }
        void IChild.OnShow() { UpdateLevels(); }
    }

    /// <summary>Up from the close, in percent (FCP).</summary>
    public class ConfigDemoUpFromTheClosePercent : ConfigDemoPriceLevels
    {
        public ConfigDemoUpFromTheClosePercent(IContainer container) : base(container) { }
        protected override double ToPrice(double value) { return Yesterday.Close * (1 + value / 100); }
        protected override string Note { get { return "Percent up from yesterday's close of " + Yesterday.Close.ToString("0.00") + "."; } }
    }

    /// <summary>Up from the close, in dollars (FCD).</summary>
    public class ConfigDemoUpFromTheCloseDollar : ConfigDemoPriceLevels
    {
        public ConfigDemoUpFromTheCloseDollar(IContainer container) : base(container) { }
        protected override double ToPrice(double value) { return Yesterday.Close + value; }
        protected override string Note { get { return "Dollars up from yesterday's close of " + Yesterday.Close.ToString("0.00") + "."; } }
    }

    /// <summary>Up from the close, in 15 minute bars of volatility (FCR).</summary>
    public class ConfigDemoUpFromTheCloseBars : ConfigDemoPriceLevels
    {
        public ConfigDemoUpFromTheCloseBars(IContainer container) : base(container) { }
        protected override double ToPrice(double value) { return Yesterday.Close + value * Volatility; }
        protected override string Note { get { return "Bars up from yesterday's close; one bar is this stock's typical 15 minute move, " + Volatility.ToString("0.000") + "."; } }
    }

    /// <summary>Up from the open, in 15 minute bars of volatility (FOR).</summary>
    public class ConfigDemoUpFromTheOpenBars : ConfigDemoPriceLevels
    {
        public ConfigDemoUpFromTheOpenBars(IContainer container) : base(container) { }
        protected override double ToPrice(double value) { return Today.Open + value * Volatility; }
        protected override string Note { get { return "Bars up from today's open; one bar is this stock's typical 15 minute move, " + Volatility.ToString("0.000") + "."; } }
    }

    /// <summary>Up from the open, in average true ranges (FOW).</summary>
    public class ConfigDemoUpFromTheOpenATR : ConfigDemoPriceLevels
    {
        public ConfigDemoUpFromTheOpenATR(IContainer container) : base(container) { }
        protected override double ToPrice(double value) { return Today.Open + value * AverageTrueRange; }
        protected override string Note { get { return "Average true ranges up from today's open; one is " + AverageTrueRange.ToString("0.00") + "."; } }
    }

    /// <summary>The gap, in percent: where today's open is against yesterday's close (GUP).</summary>
    public class PerCentGap : ConfigDemoPriceLevels
    {
        public PerCentGap(IContainer container) : base(container) { }
        protected override double ToPrice(double value) { return Yesterday.Close * (1 + value / 100); }
        protected override string Note { get { return "The open that gaps this many percent from yesterday's close of " + Yesterday.Close.ToString("0.00") + "."; } }
    }

    /// <summary>The gap, in dollars (GUD).</summary>
    public class DollarGap : ConfigDemoPriceLevels
    {
        public DollarGap(IContainer container) : base(container) { }
        protected override double ToPrice(double value) { return Yesterday.Close + value; }
        protected override string Note { get { return "The open that gaps this many dollars from yesterday's close of " + Yesterday.Close.ToString("0.00") + "."; } }
    }

    /// <summary>The gap, in 15 minute bars of volatility (GUR).</summary>
    public class BarGap : ConfigDemoPriceLevels
    {
        public BarGap(IContainer container) : base(container) { }
        protected override double ToPrice(double value) { return Yesterday.Close + value * Volatility; }
        protected override string Note { get { return "The open that gaps this many bars from yesterday's close; one bar is " + Volatility.ToString("0.000") + "."; } }
    }

    /// <summary>Position in today's range, 0 at the low and 100 at the high (RD).</summary>
    public class PositionInTodaysRange : ConfigDemoPriceLevels
    {
        public PositionInTodaysRange(IContainer container) : base(container) { }
        protected override double ToPrice(double value) { return Today.Low + value / 100 * (Today.High - Today.Low); }
        protected override string Note { get { return "0 is today's low, 100 today's high."; } }
    }

    /// <summary>Position in yesterday's range, 0 at its low and 100 at its high (RPD).</summary>
    public class PositionInYesterdaysRange : ConfigDemoPriceLevels
    {
        public PositionInYesterdaysRange(IContainer container) : base(container) { }
        protected override double ToPrice(double value) { return Yesterday.Low + value / 100 * (Yesterday.High - Yesterday.Low); }
        protected override string Note { get { return "0 is yesterday's low, 100 yesterday's high."; } }
    }

    /// <summary>
    /// Position in the range of the last days, 0 at their low and 100 at their high. The config
    /// demo file names the filters and their days:
    /// &lt;CONFIG_DEMO_DAILY_RANGES DAYS="5"&gt;&lt;FILTER CODE="..."/&gt;&lt;/CONFIG_DEMO_DAILY_RANGES&gt;.
    /// </summary>
    public class ConfigDemoDailyRanges : ConfigDemoPriceLevels
    {
        private readonly int _days;

        public static void SaveAll()
        {
            foreach (XmlNode record in XmlHelper.Enum(XmlHelper.Node(ConfigDemoUserControl.ConfigDemoXml, "CONFIG_DEMO_DAILY_RANGES")))
            {
                int days = XmlHelper.Property(record, "DAYS", 0);
                if (days <= 0) continue;
                foreach (XmlNode filter in record)
                    if (XmlHelper.SafeName(filter, "") == "FILTER")
                        ConfigDemoUserControl.Add(XmlHelper.Property(filter, "CODE", ""), container => new ConfigDemoDailyRanges(container, days));
            }
        }

        public ConfigDemoDailyRanges(IContainer container, int days) : base(container) { _days = days; }

        private IList<Bar> Days { get { IList<Bar> days = DaysBefore(_days); return days.Count > 0 ? days : new List<Bar> { Today }; } }
        protected override double ToPrice(double value)
        {
            double low = Days.Min(b => b.Low), high = Days.Max(b => b.High);
            return low + value / 100 * (high - low);
        }
        protected override string Note { get { return "0 is the low and 100 the high of the last " + _days + " days."; } }
    }

    /// <summary>
    /// Percent above a simple moving average of the daily closes. The config demo file names the
    /// filters and the average's days:
    /// &lt;CONFIG_DEMO_PERCENT_ABOVE_SMA DAYS="20"&gt;&lt;FILTER CODE="..."/&gt;&lt;/CONFIG_DEMO_PERCENT_ABOVE_SMA&gt;.
    /// </summary>
    public class ConfigDemoPercentAboveSMA : ConfigDemoPriceLevels
    {
        private readonly int _days;

        public static void SaveAll()
        {
            foreach (XmlNode record in XmlHelper.Enum(XmlHelper.Node(ConfigDemoUserControl.ConfigDemoXml, "CONFIG_DEMO_PERCENT_ABOVE_SMA")))
            {
                int days = XmlHelper.Property(record, "DAYS", 0);
                if (days <= 0) continue;
                foreach (XmlNode filter in record)
                    if (XmlHelper.SafeName(filter, "") == "FILTER")
                        ConfigDemoUserControl.Add(XmlHelper.Property(filter, "CODE", ""), container => new ConfigDemoPercentAboveSMA(container, days));
            }
        }

        public ConfigDemoPercentAboveSMA(IContainer container, int days) : base(container) { _days = days; }

        protected override double ToPrice(double value) { return Sma(_days) * (1 + value / 100); }
        protected override string Note { get { return "Percent above the " + _days + " day average of the closes, " + Sma(_days).ToString("0.00") + "."; } }
    }

    /// <summary>
    /// 15 minute bars of volatility above a simple moving average of the daily closes:
    /// &lt;CONFIG_DEMO_BARS_ABOVE_SMA DAYS="20"&gt;&lt;FILTER CODE="..."/&gt;&lt;/CONFIG_DEMO_BARS_ABOVE_SMA&gt;.
    /// </summary>
    public class ConfigDemoBarsAboveSMA : ConfigDemoPriceLevels
    {
        private readonly int _days;

        public static void SaveAll()
        {
            foreach (XmlNode record in XmlHelper.Enum(XmlHelper.Node(ConfigDemoUserControl.ConfigDemoXml, "CONFIG_DEMO_BARS_ABOVE_SMA")))
            {
                int days = XmlHelper.Property(record, "DAYS", 0);
                if (days <= 0) continue;
                foreach (XmlNode filter in record)
                    if (XmlHelper.SafeName(filter, "") == "FILTER")
                        ConfigDemoUserControl.Add(XmlHelper.Property(filter, "CODE", ""), container => new ConfigDemoBarsAboveSMA(container, days));
            }
        }

        public ConfigDemoBarsAboveSMA(IContainer container, int days) : base(container) { _days = days; }

        protected override double ToPrice(double value) { return Sma(_days) + value * Volatility; }
        protected override string Note { get { return "Bars above the " + _days + " day average of the closes, " + Sma(_days).ToString("0.00") + "; one bar is " + Volatility.ToString("0.000") + "."; } }
    }
}
