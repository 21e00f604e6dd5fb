/*
 * Shows a candlestick chart of sample stocks in which a price filter is a dollar offset from the
 * day's open. The host container holds the min and max text boxes. The Min and Max radio buttons
 * choose which of them the vertical slider edits. The slider and text boxes keep each other in
 * step through Scroll and TextChanged handlers, guarded by _internalTrackBarChange. Each redraw
 * rebuilds the series from the current stock and reads the open from its last point. Once a change
 * is recorded, the last candle is stretched to open plus slider offset, then the summary and
 * y-axis bounds are recomputed. A two-second timer swaps in a random sample stock and runs the
 * same redraw path.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.CBT
{
    /// <summary>
    /// ToolboxItem(false) keeps the control out of the designer toolbox; the constructor also needs
    /// a container argument.
    /// </summary>
    [ToolboxItem(false)]
    public class ConfigDemoUpFromTheOpenDollar : UserControl, IChild
    {
        /// <summary>
        /// The three sample instruments are built from tab-separated text tables, one row per bar,
        /// with the newest row first; the chart takes its points from Instrument.Bars.
        /// </summary>
        private static readonly Instrument DELL =
new Instrument("DELL", "DELL Inc.", @"Jul 31, 2012	11.86	11.97	11.85	11.89	1,397,000	11.85
Jul 30, 2012	12.03	12.05	11.81	11.85	14,086,700	11.85
Jul 27, 2012	11.96	12.12	11.88	12.03	17,802,200	12.03
Jul 26, 2012	11.69	11.91	11.66	11.83	21,524,400	11.83
Jul 25, 2012	11.57	11.73	11.43	11.49	23,542,300	11.49
Jul 24, 2012	11.85	11.89	11.47	11.57	21,406,300	11.57
Jul 23, 2012	11.78	11.87	11.52	11.80	24,638,300	11.80
Jul 20, 2012	12.22	12.28	12.00	12.01	14,004,300	12.01
Jul 19, 2012	12.15	12.30	12.11	12.23	13,252,300	12.23
Jul 18, 2012	12.07	12.29	12.02	12.07	25,957,000	12.07
Jul 17, 2012	12.24	12.30	12.02	12.12	19,459,000	12.12
Jul 16, 2012	12.27	12.42	12.17	12.19	12,668,000	12.19
Jul 13, 2012	12.11	12.36	12.07	12.32	12,399,300	12.32
Jul 12, 2012	12.16	12.22	12.00	12.13	12,314,100	12.13
Jul 11, 2012	12.32	12.41	12.16	12.28	18,566,300	12.28
Jul 10, 2012	12.27	12.49	12.15	12.30	20,876,900	12.30
Jul 9, 2012	12.51	12.60	12.16	12.27	17,265,700	12.27
Jul 6, 2012	12.58	12.63	12.35	12.56	15,414,700	12.56
Jul 5, 2012	12.67	12.73	12.55	12.63	11,150,400	12.63
Jul 3, 2012	12.42	12.69	12.35	12.68	10,696,800	12.68");

        /// <summary>
        /// MSFT is internal, unlike the other two samples, so other code in the assembly can read
        /// it.
        /// </summary>
        internal static readonly Instrument MSFT =
new Instrument("MSFT", "Microsoft Corporation", @"Aug 1, 2012	29.58	29.64	29.21	29.41	31,254,700	29.41
Jul 31, 2012	29.48	29.71	29.33	29.47	37,620,900	29.47
Jul 30, 2012	29.75	29.82	29.46	29.64	28,905,000	29.64
Jul 27, 2012	29.48	29.85	29.18	29.76	44,242,600	29.76
Jul 26, 2012	29.23	29.50	29.09	29.16	45,301,400	29.16
Jul 25, 2012	29.24	29.33	28.78	28.83	45,579,500	28.83
Jul 24, 2012	29.24	29.36	28.90	29.15	47,723,300	29.15
Jul 23, 2012	29.57	29.58	29.01	29.28	55,151,900	29.28
Jul 20, 2012	31.00	31.05	30.05	30.12	64,021,700	30.12
Jul 19, 2012	30.51	30.80	30.38	30.67	46,663,200	30.67
Jul 18, 2012	29.60	30.45	29.46	30.45	41,090,400	30.45
Jul 17, 2012	29.64	29.86	29.20	29.66	33,771,300	29.66
Jul 16, 2012	29.48	29.53	29.04	29.44	27,900,600	29.44
Jul 13, 2012	28.76	29.48	28.72	29.39	39,085,000	29.39
Jul 12, 2012	29.15	29.18	28.54	28.63	63,523,600	28.63
Jul 11, 2012	29.71	29.74	29.11	29.30	39,184,900	29.30
Jul 10, 2012	30.08	30.22	29.51	29.74	37,534,100	29.74
Jul 9, 2012	30.12	30.23	29.78	30.00	30,680,800	30.00
Jul 6, 2012	30.61	30.70	29.95	30.19	38,294,800	30.19
Jul 5, 2012	30.59	30.78	30.38	30.70	28,801,900	30.70");

        private static readonly Instrument AMZN =
new Instrument("AMZN", "Amazon Inc.", @"Aug 1, 2012	234.05	234.05	230.72	232.09	2,517,800	232.09
Jul 31, 2012	235.10	236.30	231.61	233.30	3,453,600	233.30
Jul 30, 2012	237.00	240.74	234.07	236.09	3,736,400	236.09
Jul 27, 2012	225.25	238.34	224.50	237.32	11,313,900	237.32
Jul 26, 2012	220.00	221.45	214.95	220.01	6,906,900	220.01
Jul 25, 2012	222.00	222.50	215.91	217.05	3,646,700	217.05
Jul 24, 2012	226.27	226.61	221.23	223.04	5,008,700	223.04
Jul 23, 2012	224.72	226.58	221.54	226.01	5,515,100	226.01
Jul 20, 2012	225.36	229.39	225.29	228.29	4,170,000	228.29
Jul 19, 2012	220.73	227.50	220.69	226.17	5,449,400	226.17
Jul 18, 2012	216.15	218.67	215.71	217.47	2,093,000	217.47
Jul 17, 2012	217.45	217.94	213.96	216.93	1,987,000	216.93
Jul 16, 2012	216.60	218.31	214.46	216.01	2,004,200	216.01
Jul 13, 2012	215.63	219.31	213.88	218.39	2,221,900	218.39
Jul 12, 2012	216.61	217.30	212.61	215.36	2,616,200	215.36
Jul 11, 2012	218.95	221.74	215.34	218.37	2,734,700	218.37
Jul 10, 2012	226.25	227.14	218.28	219.50	2,982,100	219.50
Jul 9, 2012	225.00	226.00	223.45	225.05	1,922,000	225.05
Jul 6, 2012	226.35	228.90	224.18	225.05	3,203,200	225.05
Jul 5, 2012	228.62	230.50	226.53	227.06	2,682,300	227.06");

        /// <summary>
        /// Host of the filter being edited: it supplies MinValue and MaxValue as dollar offsets,
        /// the two text boxes the slider writes to, and the InternalCode and image cache used for
        /// the icons.
        /// </summary>
        private readonly IContainer _container;
        /// <summary>
        /// Draws the min and max prices on chart2; it is built once in the constructor and kept for
        /// the control's lifetime.
        /// </summary>
        private readonly MinMaxSummary _minMaxSummary;
        /// <summary>
        /// Starts false and is never cleared; while it is false, redraws leave the last candle as
        /// loaded.
        /// </summary>
        private bool _userHasMadeChange;
        /// <summary>
        /// Stock currently charted; it starts as DELL and is replaced on every timer tick.
        /// </summary>
        private Instrument _stock;
        /// <summary>
        /// Largest size GetRelevantValue lets a filter value have.
        /// </summary>
        private const double LARGE = 100000;

        /// <summary>
        /// Implemented explicitly, so it does not hide Control.Name; only callers going through
        /// IChild see "Chart".
        /// </summary>
        string IChild.Name
        {
            get
            {
                return "Chart";
            }
        }
        Control IChild.Body
        {
            get
            {
                return this;
            }
        }
        bool IChild.CanShowExample
        {
            get
            {
                return false;
            }
        }
        void IChild.OnShow()
        {
            // Selects the radio button for the only bound that is set. If both bounds or neither
            // are set, the current choice is kept.
            if (_container.MinValue != null && _container.MaxValue == null) { minRadioButton.Checked = true; }
            else if (_container.MaxValue != null && _container.MinValue == null) { maxRadioButton.Checked = true; }
        }

        /// <summary>
        /// Pool for RANDOM_SAMPLE. The static samples are initialized before any instance field, so
        /// no entry here is null.
        /// </summary>
        private readonly Instrument[] STOCK_SAMPLES = {DELL, MSFT, AMZN };
        /// <summary>
        /// One generator per control, created with the default seed.
        /// </summary>
        private readonly Random _random = new Random();
        /// <summary>
        /// Random.Next() is never negative, so the modulo is always a valid index. The same stock
        /// can be picked twice in a row.
        /// </summary>
        private Instrument RANDOM_SAMPLE { get { return STOCK_SAMPLES[_random.Next() % STOCK_SAMPLES.Length];  } }
        
        /// <summary>
        /// container must not be null, because its text boxes, its values and its image cache are
        /// all used before the constructor returns.
        /// </summary>
        public ConfigDemoUpFromTheOpenDollar(IContainer container)
        {
            _container = container;
            _stock = DELL;
            InitializeComponent();
            // The height is taken before the font is doubled. The description label is then moved
            // down by however much the auto-sized symbol label grew.
            var symbolLabelHeight = stockSymbolLabel.Height;
            stockSymbolLabel.Font = new System.Drawing.Font(stockSymbolLabel.Font.FontFamily, stockSymbolLabel.Font.SizeInPoints * 2, stockSymbolLabel.Font.Style);
            stockDescriptionLabel.Top += stockSymbolLabel.Height - symbolLabelHeight;
            // This must exist before the first UpdateChart, which writes to it.
            _minMaxSummary = new MinMaxSummary(chart2, null);
            // This first draw runs before the text-box handlers are attached and while
            // _userHasMadeChange is false, so it shows DELL's bars unaltered and writes nothing to
            // the text boxes.
            UpdateChart();
            // From here on, typing in either host box redraws the chart, and typing in the box
            // that matches the checked button also moves the slider.
            _container.MinTextBox.TextChanged += MinTextBox_TextChanged;
            _container.MaxTextBox.TextChanged += MaxTextBox_TextChanged;
            // The icons are looked up by "Min" or "Max" followed by the container's InternalCode.
            minPictureBox.Image = (Image)container.ConnectionMaster.ImageCacheManager.GetFilter("Min" + _container.InternalCode, false);
            maxPictureBox.Image = (Image)container.ConnectionMaster.ImageCacheManager.GetFilter("Max" + _container.InternalCode, false);
        }

        /// <summary>
        /// This fires both for typed edits and for text written by trackBar1_Scroll. In the second
        /// case the guard makes UpdateTrackBar return at once, so only the redraw happens.
        /// </summary>
        private void MaxTextBox_TextChanged(object sender, EventArgs e)
        {
            if (maxRadioButton.Checked) UpdateTrackBar();
            UpdateChart();
            ScaleChart();
        }

        /// <summary>
        /// Same as MaxTextBox_TextChanged, but for the min bound.
        /// </summary>
        private void MinTextBox_TextChanged(object sender, EventArgs e)
        {
            if (minRadioButton.Checked) UpdateTrackBar();
            UpdateChart();
            ScaleChart();
        }

        /// <summary>
        /// Set while the slider and a text box are being synced. Writing the text box fires
        /// TextChanged, which calls back into UpdateTrackBar. The flag stops that call from moving
        /// the slider a second time.
        /// </summary>
        private bool _internalTrackBarChange;
        /// <summary>
        /// Moves the slider to the checked bound's stored offset. Setting trackBar1.Value raises
        /// ValueChanged, not Scroll, so this never runs trackBar1_Scroll.
        /// </summary>
        private void UpdateTrackBar()
        {
            if (_internalTrackBarChange)
                return;
            _internalTrackBarChange = true;
            // Any text edit, radio switch or timer tick sets this, so about two seconds after
            // opening, the last bar follows the slider even if the user has done nothing.
            _userHasMadeChange = true;
            double? relevantValue = GetRelevantValue();
            if (relevantValue != null)
            {
                // Math.Round uses banker's rounding, so 2.5 becomes 2 and 3.5 becomes 4. The
                // result is then clamped to the slider's whole-dollar range.
                double v = Math.Round((double)relevantValue);
                // A MinValue of 25 gives v = 25, which is above the maximum of 20, so the slider
                // sits at 20; -30 lands at -20; a null bound leaves the slider where it is.
                if (v > trackBar1.Maximum)
                {
                    trackBar1.Value = trackBar1.Maximum;
                }
                else if (v < trackBar1.Minimum)
                {
                    trackBar1.Value = trackBar1.Minimum;
                }
                else
                {
                    trackBar1.Value = (int)v;
                }
            }
            _internalTrackBarChange = false;
        }

        /// <summary>
        /// Redraws in a fixed order: reload the series, read the open, stretch the last candle,
        /// push both bounds to the summary, then rescale the y axis so it also covers the stretched
        /// candle.
        /// </summary>
        private void UpdateChart()
        {
            // The series must be rebuilt before the open is read, because getTodaysOpen reads the
            // last point of the freshly loaded stock.
            Bar lastBar = updateSeries();
            // This reads the slider, not the stored filter value, so a filter outside the slider's
            // range is drawn at the clamped -20 or +20.
            double value = trackBar1.Value;
            var open = getTodaysOpen();
            if (open == null) return;

            // This is the slider's dollar offset added to the open. An open of 11.86 with the
            // slider at -2 gives 9.86.
            double position = (double)(open + value);
            
            // Until a change is recorded, the sample bars are shown unaltered.
            if (_userHasMadeChange)
                DrawChart(position, lastBar);
            else
                DrawChart();

            // Both bounds go to the summary whichever button is checked. A MinValue of -1 with an
            // open of 12 gives a line at 11.
            _minMaxSummary.MinValue = FilterToSummary(_container.MinValue);
            _minMaxSummary.MaxValue = FilterToSummary(_container.MaxValue);
            _minMaxSummary.Update();

            ScaleChart();
        }

        /// <summary>
        /// Depends on updateSeries having run for the current stock, since the last point changes
        /// when the stock changes.
        /// </summary>
        private double? getTodaysOpen()
        {
            // Reads the fourth Y value of the last point, the slot DrawChart fills with the bar's
            // open.
            int lastbar = chart2.Series[0].Points.Count;
            return (chart2.Series[0].Points[lastbar - 1]).YValues[3];
        }

        /// <summary>
        /// When called with no arguments, the defaults fail the check below, so only the labels,
        /// the summary X and the legend flag are refreshed.
        /// </summary>
        private void DrawChart(double value = 0, Bar lastBar = null)
        {
            stockSymbolLabel.Text = _stock.Symbol;
            stockDescriptionLabel.Text = _stock.Description;

            int lastBarIndex = chart2.Series[0].Points.Count;
            DataPoint lastDataPoint = chart2.Series[0].Points[lastBarIndex - 1];

            // In the chart's candlestick order (high, low, open, close), the open slot gets the
            // filter position and the close slot gets the bar's open, so the body spans from the
            // open to the slider's price. The wicks come only from the bar's own high, low and
            // close, so the body can reach past them.
            if (value > 0 && lastBar != null && lastDataPoint != null)
            {
                // lastBar.Close + difference comes back to value. With a close of 11.89 and a
                // value of 9.86, the difference is -2.03, and the third slot gets 9.86.
                double difference = value - lastBar.Close;
                var p0_high = Math.Max(lastBar.High, lastBar.Close);
                var p1_low = Math.Min(lastBar.Low, lastBar.Close);
                lastDataPoint.YValues = new double[] { p0_high, p1_low, lastBar.Close + difference, lastBar.Open };
            }

            _minMaxSummary.X = chart2.Series[0].Points.Count;

            if (chart2.Series[1] != null)
                chart2.Series[1].IsVisibleInLegend = false;
        }

        /// <summary>
        /// Returns the last bar added, or null when the stock has no bars; in that case DrawChart
        /// makes no edit.
        /// </summary>
        private Bar updateSeries()
        {
            Series series = chart2.Series[0];
            // Clearing also drops the three design-time points and the candle DrawChart stretched
            // last time, so every redraw starts from the stock's own values.
            series.Points.Clear();
            Bar result = null;

            foreach (Bar bar in _stock.Bars)
            {
                DataPoint pt = new DataPoint();
                pt.AxisLabel = bar.DisplayDate;
                pt.YValues = bar.Values;
                series.Points.Add(pt);
                pt.Color = bar.Color();
                result = bar;
            }
            return result;
        }

        private double FilterToChartPosition(double fromFilter)
        {
            var open = getTodaysOpen();
            if (open == null)
            {
                return 0;
            }
            // The filter stores a dollar offset from the open. An open of 29.58 with a filter of 1
            // gives a line at 30.58.
            return (double)(open + fromFilter);
        }

        private double? FilterToSummary(double? fromFilter)
        {
            // An unset bound stays null, so the summary gets no value for it.
            if (fromFilter == null) return null;
            return FilterToChartPosition((double)fromFilter);
        }

        /// <summary>
        /// The bounds come from every Y value of every series in chart2, whatever added it, so a
        /// stretched last candle widens the axis.
        /// </summary>
        private void ScaleChart()
        {
            Axis yAxis = chart2.ChartAreas[0].AxisY;
            if (getTodaysOpen() == null) return;
            double maxValue = MaxValueOnChart();
            double minValue = MinValueOnChart();
            double minMaxDelta = maxValue - minValue;
            // Pads the axis by 10% of the visible span on each side. With a high of 12.73 and a
            // low of 11.81, the span is 0.92, so the axis runs from 11.718 to 12.822.
            double tenPercent = .1 * minMaxDelta;

            maxValue += tenPercent;
            minValue -= tenPercent;

            if (maxValue != yAxis.Maximum)
            {
                yAxis.Maximum = maxValue;
            }
            if (minValue != yAxis.Minimum)
            {
                yAxis.Minimum = minValue;
            }
        }

        /// <summary>
        /// Scans all four Y values of every point in each non-empty series; returns negative
        /// infinity when no series has points.
        /// </summary>
        private double MaxValueOnChart()
        {
            double maxValue = Double.NegativeInfinity;
            foreach (Series s in chart2.Series)
            {
                if (s.Points.Count > 0)
                {
                    double seriesMaxValue = s.Points.Max(x => x.YValues.Max());
                    if (seriesMaxValue > maxValue)
                    {
                        maxValue = seriesMaxValue;
                    }
                }
            }
            return maxValue;
        }

        /// <summary>
        /// Works like MaxValueOnChart, but starts from positive infinity and keeps the smallest
        /// value.
        /// </summary>
        private double MinValueOnChart()
        {
            double minValue = Double.PositiveInfinity;
            foreach (Series s in chart2.Series)
            {
                if (s.Points.Count > 0)
                {
                    double seriesMinValue = s.Points.Min(x => x.YValues.Min());
                    // A series whose lowest value is exactly 0 is skipped so it cannot drag the
                    // axis down to zero. If every series is skipped, this returns positive
                    // infinity.
                    if (seriesMinValue != 0)
                    {
                        if (seriesMinValue < minValue)
                        {
                            minValue = seriesMinValue;
                        }
                    }
                }
            }
            return minValue;
        }

        /// <summary>
        /// Picks the stored offset for whichever button is checked and caps its size at LARGE while
        /// keeping its sign; null means that bound is unset.
        /// </summary>
        private double? GetRelevantValue()
        {
            var absoluteValue = LARGE;
            double? value = null;
            if (minRadioButton.Checked)
            {
                value = _container.MinValue;
            }
            else
            {
                value = _container.MaxValue;
            }
            if (value == null)
            {
                return value;
            }
            // Keeps the sign but caps the size at LARGE: -250000 becomes -100000, and 0 is
            // returned unchanged.
            absoluteValue *= Math.Sign((double)value);
            if (Math.Abs((double)value) > LARGE)
            {
                return absoluteValue;
            }
            return value;
        }

        /// <summary>
        /// Writes the slider value as plain integer text, so a slider at -3 puts "-3" in the
        /// checked bound's box.
        /// </summary>
        private void trackBar1_Scroll(object sender, EventArgs e)
        {
            // This is set before the guard, so even a scroll that arrives during an internal sync
            // counts as a user change.
            _userHasMadeChange = true;
            if (_internalTrackBarChange) return;
            _internalTrackBarChange = true;
            var activeRadioButton = (minRadioButton.Checked) ? _container.MinTextBox : _container.MaxTextBox;
            // Writing the text box fires its TextChanged handler, and that handler redraws the
            // chart. The guard keeps the slider from being set back from the text.
            activeRadioButton.Text = trackBar1.Value.ToString();
            _internalTrackBarChange = false;
        }

        /// <summary>
        /// Switching buttons raises CheckedChanged on both of them, so this resync and redraw run
        /// once for each button.
        /// </summary>
        private void minRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            UpdateTrackBar();
            UpdateChart();
            ScaleChart();
        }

        private void maxRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            UpdateTrackBar();
            UpdateChart();
            ScaleChart();
        }

        /// <summary>
        /// Runs every two seconds. It swaps in a random sample stock and redraws everything against
        /// the current slider value.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            // Each tick picks from all three samples, so the stock on screen may stay the same.
            _stock = RANDOM_SAMPLE;
            UpdateTrackBar();
            UpdateChart();
            ScaleChart();
            _minMaxSummary.Update();
        }

        /// <summary>
        /// timer1 is registered with this container, so disposing it also disposes the timer.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Disposing components stops the timer; base.Dispose then disposes the child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a candlestick chart whose series has four Y values per point, a vertical slider
        /// from -20 to 20 starting at -2, and a timer enabled at 2000 ms. minRadioButton is checked
        /// before its handler is attached, so no redraw runs during setup. The three design-time
        /// points are cleared by the first updateSeries.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series1 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.DataPoint dataPoint1 = new System.Windows.Forms.DataVisualization.Charting.DataPoint(0D, "6.83,6.23,6.35,6.8");
            System.Windows.Forms.DataVisualization.Charting.DataPoint dataPoint2 = new System.Windows.Forms.DataVisualization.Charting.DataPoint(0D, "6.83,6.23,6.8,6.35");
            System.Windows.Forms.DataVisualization.Charting.DataPoint dataPoint3 = new System.Windows.Forms.DataVisualization.Charting.DataPoint(0D, "6.95,7.44,6.52,7.29");
            this.chart2 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.trackBar1 = new System.Windows.Forms.TrackBar();
            this.maxRadioButton = new System.Windows.Forms.RadioButton();
            this.minRadioButton = new System.Windows.Forms.RadioButton();
            this.maxPictureBox = new System.Windows.Forms.PictureBox();
            this.minPictureBox = new System.Windows.Forms.PictureBox();
            this.stockSymbolLabel = new System.Windows.Forms.Label();
            this.stockDescriptionLabel = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.chart2)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.minPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // chart2
            // 
            this.chart2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            chartArea1.AxisX.Interval = 1D;
            chartArea1.AxisX.IsLabelAutoFit = false;
            chartArea1.AxisX.LabelStyle.Angle = -60;
            chartArea1.AxisX.LabelStyle.Interval = 0D;
            chartArea1.AxisX.MajorGrid.Enabled = false;
            chartArea1.AxisX.MajorGrid.Interval = 0D;
            chartArea1.AxisX.Minimum = 0D;
            chartArea1.AxisY.IsStartedFromZero = false;
            chartArea1.AxisY.LabelStyle.Format = "N2";
            chartArea1.Name = "ChartArea1";
            this.chart2.ChartAreas.Add(chartArea1);
            legend1.Alignment = System.Drawing.StringAlignment.Far;
            legend1.Docking = System.Windows.Forms.DataVisualization.Charting.Docking.Bottom;
            legend1.Name = "Legend1";
            this.chart2.Legends.Add(legend1);
            this.chart2.Location = new System.Drawing.Point(3, 3);
            this.chart2.Name = "chart2";
            series1.BorderWidth = 3;
            series1.ChartArea = "ChartArea1";
            series1.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Candlestick;
            series1.Color = System.Drawing.Color.Black;
            series1.IsVisibleInLegend = false;
            series1.Legend = "Legend1";
            series1.MarkerBorderColor = System.Drawing.Color.Black;
            series1.Name = "Series1";
            series1.Points.Add(dataPoint1);
            series1.Points.Add(dataPoint2);
            series1.Points.Add(dataPoint3);
            series1.YValuesPerPoint = 4;
            this.chart2.Series.Add(series1);
            this.chart2.Size = new System.Drawing.Size(358, 370);
            this.chart2.TabIndex = 26;
            this.chart2.Text = "chart2";
            // 
            // trackBar1
            // 
            this.trackBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.trackBar1.Location = new System.Drawing.Point(367, 3);
            this.trackBar1.Maximum = 20;
            this.trackBar1.Minimum = -20;
            this.trackBar1.Name = "trackBar1";
            this.trackBar1.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.trackBar1.Size = new System.Drawing.Size(45, 370);
            this.trackBar1.TabIndex = 27;
            this.trackBar1.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBar1.Value = -2;
            this.trackBar1.Scroll += new System.EventHandler(this.trackBar1_Scroll);
            // 
            // maxRadioButton
            // 
            this.maxRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.maxRadioButton.AutoSize = true;
            this.maxRadioButton.Location = new System.Drawing.Point(464, 28);
            this.maxRadioButton.Name = "maxRadioButton";
            this.maxRadioButton.Size = new System.Drawing.Size(45, 17);
            this.maxRadioButton.TabIndex = 29;
            this.maxRadioButton.Text = "Max";
            this.maxRadioButton.UseVisualStyleBackColor = true;
            this.maxRadioButton.CheckedChanged += new System.EventHandler(this.maxRadioButton_CheckedChanged);
            // 
            // minRadioButton
            // 
            this.minRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.minRadioButton.AutoSize = true;
            this.minRadioButton.Checked = true;
            this.minRadioButton.Location = new System.Drawing.Point(464, 2);
            this.minRadioButton.Name = "minRadioButton";
            this.minRadioButton.Size = new System.Drawing.Size(42, 17);
            this.minRadioButton.TabIndex = 28;
            this.minRadioButton.TabStop = true;
            this.minRadioButton.Text = "Min";
            this.minRadioButton.UseVisualStyleBackColor = true;
            this.minRadioButton.CheckedChanged += new System.EventHandler(this.minRadioButton_CheckedChanged);
            // 
            // maxPictureBox
            // 
            this.maxPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.maxPictureBox.Location = new System.Drawing.Point(418, 29);
            this.maxPictureBox.Name = "maxPictureBox";
            this.maxPictureBox.Size = new System.Drawing.Size(40, 20);
            this.maxPictureBox.TabIndex = 31;
            this.maxPictureBox.TabStop = false;
            // 
            // minPictureBox
            // 
            this.minPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.minPictureBox.Location = new System.Drawing.Point(418, 3);
            this.minPictureBox.Name = "minPictureBox";
            this.minPictureBox.Size = new System.Drawing.Size(40, 20);
            this.minPictureBox.TabIndex = 30;
            this.minPictureBox.TabStop = false;
            // 
            // stockSymbolLabel
            // 
            this.stockSymbolLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.stockSymbolLabel.AutoSize = true;
            this.stockSymbolLabel.Location = new System.Drawing.Point(415, 67);
            this.stockSymbolLabel.Name = "stockSymbolLabel";
            this.stockSymbolLabel.Size = new System.Drawing.Size(69, 13);
            this.stockSymbolLabel.TabIndex = 32;
            this.stockSymbolLabel.Text = "StockSymbol";
            // 
            // stockDescriptionLabel
            // 
            this.stockDescriptionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.stockDescriptionLabel.Location = new System.Drawing.Point(415, 80);
            this.stockDescriptionLabel.Name = "stockDescriptionLabel";
            this.stockDescriptionLabel.Size = new System.Drawing.Size(101, 96);
            this.stockDescriptionLabel.TabIndex = 33;
            this.stockDescriptionLabel.Text = "Description of stock";
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 2000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // ConfigDemoUpFromTheOpenDollar
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.stockDescriptionLabel);
            this.Controls.Add(this.stockSymbolLabel);
            this.Controls.Add(this.maxPictureBox);
            this.Controls.Add(this.minPictureBox);
            this.Controls.Add(this.maxRadioButton);
            this.Controls.Add(this.minRadioButton);
            this.Controls.Add(this.trackBar1);
            this.Controls.Add(this.chart2);
            this.Name = "ConfigDemoUpFromTheOpenDollar";
            this.Size = new System.Drawing.Size(519, 379);
            ((System.ComponentModel.ISupportInitialize)(this.chart2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.minPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.DataVisualization.Charting.Chart chart2;
        /// <summary>
        /// Holds a whole-dollar offset from the open, from -20 to 20; the stretched candle uses
        /// this value.
        /// </summary>
        private System.Windows.Forms.TrackBar trackBar1;
        private System.Windows.Forms.RadioButton maxRadioButton;
        private System.Windows.Forms.RadioButton minRadioButton;
        private System.Windows.Forms.PictureBox maxPictureBox;
        private System.Windows.Forms.PictureBox minPictureBox;
        private System.Windows.Forms.Label stockSymbolLabel;
        private System.Windows.Forms.Label stockDescriptionLabel;
        /// <summary>
        /// Enabled in InitializeComponent, so the stock rotation starts without any call from the
        /// constructor.
        /// </summary>
        private System.Windows.Forms.Timer timer1;
    }
}
