/*
 * Shows a candlestick chart of a sample stock next to a vertical slider, so the user can see what
 * a percent-from-the-open filter means as a price. The slider and the container's Min or Max text
 * box mirror each other. Moving the slider writes its value into the text box chosen by the radio
 * buttons, and editing that box moves the slider; _internalTrackBarChange stops the two from
 * feeding each other. Each change rebuilds the series from _stock, converts percents to prices
 * against the last point's fourth Y value, refreshes the min/max summary and rescales the Y axis.
 * A two-second timer swaps in a random sample stock and repeats the update.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Linq;
using System.Drawing;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.CBT
{
    /// <summary>
    /// <para>Show what the config dialog will do for the user.</para>
    /// <para>The user may also use this to make sure that their input was correctly interpreted.</para>
    /// </summary>
    [ToolboxItem(false)] // Don't allow it to be added to another document by accident.
    public class ConfigDemoUpFromTheOpenPercent : UserControl, IChild
    {

        /// <summary>
        /// One tab-separated row per trading day, newest first; Instrument turns the rows into the
        /// Bars that updateSeries plots.
        /// </summary>
        private static readonly Instrument DELL = new Instrument("DELL", "DELL Inc.",
@"Jul 31, 2012	11.86	11.97	11.85	11.89	1,397,000	11.85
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
        /// Same row layout as DELL, with one extra day at the top.
        /// </summary>
        private static readonly Instrument MSFT = new Instrument("MSFT", "Microsoft Corporation",
@"Aug 1, 2012	29.58	29.64	29.21	29.41	31,254,700	29.41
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
        /// <summary>
        /// Same row layout as DELL and MSFT.
        /// </summary>
        private static readonly Instrument AMZN = new Instrument("AMZN", "Amazon Inc.",
@"Aug 1, 2012	234.05	234.05	230.72	232.09	2,517,800	232.09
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
        /// <para>We start with DELL.  Afterwards the timer keeps switching to one of these
        /// samples.</para>
        /// </summary>
        private readonly Instrument[] STOCK_SAMPLES = new Instrument[] { DELL, MSFT, AMZN };

        /// <summary>
        /// Used only by RANDOM_SAMPLE, so repeated ticks can pick the same stock twice in a row.
        /// </summary>
        private readonly Random _random = new Random();
        /// <summary>
        /// Owner of the filter being configured: supplies MinValue, MaxValue, the two text boxes
        /// the slider writes into, and the image cache key.
        /// </summary>
        private readonly IContainer _container;
        /// <summary>
        /// Built on chart2 in the constructor; UpdateChart gives it prices converted from the
        /// container's bounds, and X is set to the number of points.
        /// </summary>
        private readonly MinMaxSummary _minMaxSummary;
        /// <summary>
        /// Stays false until UpdateTrackBar or a slider scroll runs. While false, UpdateChart draws
        /// the stock unchanged; afterwards it also moves the last candle to the slider's price.
        /// </summary>
        private bool _userHasMadeChange = false;
        /// <summary>
        /// Pick one of DELL, MSFT, and AMZN at random.
        /// </summary>
        private Instrument RANDOM_SAMPLE
        {
            get
            {
                // Next() is never negative, so the remainder is 0, 1 or 2 and always a valid
                // index.
                return STOCK_SAMPLES[_random.Next() % STOCK_SAMPLES.Length];
            }
        }
        /// <summary>
        /// The stock whose bars updateSeries plots; starts as DELL and is replaced on each timer
        /// tick.
        /// </summary>
        private Instrument _stock;

        #region IChild Members

        string IChild.Name
        {
            // Fixed caption under which the host lists this panel.
            get { return "Chart"; }
        }

        Control IChild.Body
        {
            // The control itself is what the host places on screen.
            get { return this; }
        }

        bool IChild.CanShowExample
        {
            get
            {
                // This panel never offers an example.
                return false;
            }
        }

        /// <summary>
        /// Checks the radio button of the only bound that is set. When both or neither are set, the
        /// current choice stays. Setting Checked raises the CheckedChanged handlers, which redraw
        /// everything.
        /// </summary>
        void IChild.OnShow()
        {
            // Decide which of the buttons will be pressed to start with.
            if (_container.MinValue != null)
            {
                if (_container.MaxValue == null)
                {
                    minRadioButton.Checked = true;
                    return;
                }
            }
            if (_container.MaxValue != null)
            {
                if (_container.MinValue == null)
                {
                    maxRadioButton.Checked = true;
                }
            }
        }

        #endregion

        #region Stuff the designer might own.

        private System.ComponentModel.IContainer components;
        private Chart chart2;
        private TrackBar trackBar1;
        private Label stockDescriptionLabel;
        private Label stockSymbolLabel;
        private PictureBox maxPictureBox;
        private PictureBox minPictureBox;
        private RadioButton maxRadioButton;
        private RadioButton minRadioButton;
        private System.Windows.Forms.Timer timer1;

        #endregion

        /// <summary>
        /// Builds the designer controls, enlarges the symbol label, then draws DELL once before
        /// listening to the text boxes.
        /// </summary>
        public ConfigDemoUpFromTheOpenPercent(IContainer container)
        {
            _container = container;
            _stock = DELL;
            InitializeComponent();
            // Measured before the font doubles, so the growth can be pushed onto the description
            // label below it.
            int originalHeight = stockSymbolLabel.Height;
            stockSymbolLabel.Font = new Font(stockSymbolLabel.Font.FontFamily, stockSymbolLabel.Font.SizeInPoints * 2, stockSymbolLabel.Font.Style);
            // The label height is determined by the font size.  However
            // AutoSize is not getting calculated correctly.
            // Adjust the height manually instead.
            stockDescriptionLabel.Top += stockSymbolLabel.Height - originalHeight;
            // Needs chart2, so it must follow InitializeComponent, and it must exist before
            // UpdateChart uses it.
            _minMaxSummary = new MinMaxSummary(chart2, null);
            // Runs while _userHasMadeChange is false, so the first drawing shows DELL unchanged.
            UpdateChart();
            _container.MinTextBox.TextChanged += MinTextBox_TextChanged;
            _container.MaxTextBox.TextChanged += MaxTextBox_TextChanged;
            // Icons are looked up by "Min" or "Max" plus the container's InternalCode.
            minPictureBox.Image = (Image)(container.ConnectionMaster.ImageCacheManager.GetFilter("Min" + _container.InternalCode, false));
            maxPictureBox.Image = (Image)(container.ConnectionMaster.ImageCacheManager.GetFilter("Max" + _container.InternalCode, false));
        }

        /// <summary>
        /// Only the bound whose radio button is checked moves the slider, but either box redraws,
        /// because the summary shows both bounds. When trackBar1_Scroll wrote the text,
        /// UpdateTrackBar returns at once because the flag is still set, and only the redraw
        /// happens.
        /// </summary>
        void MaxTextBox_TextChanged(object sender, EventArgs e)
        {
            if (maxRadioButton.Checked)
            {
                UpdateTrackBar();
            }
            UpdateChart();
            ScaleChart();
        }

        /// <summary>
        /// Same as MaxTextBox_TextChanged, for the Min box.
        /// </summary>
        void MinTextBox_TextChanged(object sender, EventArgs e)
        {
            if (minRadioButton.Checked)
            {
                UpdateTrackBar();
            }
            UpdateChart();
            ScaleChart();
        }

        /// <summary>
        /// <para>True if this class is manipulating trackBar1.
        /// False if the user is doing so.</para>
        /// </summary>
        private bool _internalTrackBarChange;

        /// <summary>
        /// There are two radio buttons.  One of them is chekced.  Update the track bar to match the
        /// values in the corresponding edit box.
        ///
        /// Call this in the following cases.
        /// #  The user changed the value or units in one of the edit boxed.
        /// #  The user changed which radio button is checked.
        /// </summary>
        private void UpdateTrackBar() {
            // Already inside a change made by this class, for instance when trackBar1_Scroll is
            // writing a text box.
            if (_internalTrackBarChange)
            {
                return;
            }
            _internalTrackBarChange = true;
            // Set even when the call comes from the timer, so after the first tick the chart
            // always shows the slider's price on the last candle.
            _userHasMadeChange = true;
            double? value = GetRelevantValue();
            // A null bound leaves the slider where it was.
            if (value.HasValue)
            {
                // Math.Round sends halves to the even number, so 2.5 becomes 2 and 4.6 becomes 5.
                // The result is then clamped to the slider's -20 to 20 range, so 35 shows as 20
                // and -100000 as -20.
                double savedValue = Math.Round(value.Value);
                if (savedValue > trackBar1.Maximum)
                {
                    trackBar1.Value = trackBar1.Maximum;
                }
                else if (savedValue < trackBar1.Minimum)
                {
                    trackBar1.Value = trackBar1.Minimum;
                }
                else
                {
                    trackBar1.Value = (int)savedValue;
                }
            }
            _internalTrackBarChange = false;
        }

        /// <summary>
        /// <para>Update the candlestick chart and the min and max summary to match the
        /// current input.</para>
        /// <para>Call this in the following cases.
        /// #  The user changed the value or units in one of the edit boxes.
        /// #  The user changed which radio button is checked.
        /// #  The user changed the value of trackBar1.</para>
        /// </summary>
        private void UpdateChart() {
            // Every point is rebuilt first, so any earlier change DrawChart made to the last point
            // is thrown away before the new one.
            Bar lastBar = updateSeries();
            double value = trackBar1.Value;
            // Read before DrawChart touches the last point, so it is the fourth Y value from the
            // bar's own Values.
            double? todaysOpen = getTodaysOpen();
            if (todaysOpen == null) {
                return;
            }
            // Slider percent to price: an open of 11.86 with the slider at -2 gives 11.86 * 0.98 =
            // 11.6228.
            double fromFilter = todaysOpen.Value * (1 + value/100);
            if (_userHasMadeChange)
            {
                DrawChart(fromFilter, lastBar);
            }
            else
            {
                DrawChart();
            }

            // Update the Min and Max in the pale yellow background.
            _minMaxSummary.MinValue = FilterToSummary(_container.MinValue);
            _minMaxSummary.MaxValue = FilterToSummary(_container.MaxValue);
            _minMaxSummary.Update();

            ScaleChart();
        }

        /// <summary>
        /// Find the open for today.  Strictly speaking we should probably grab the
        /// open for the current bar, whether that is a daily or intraday bar.
        /// </summary>
        /// <returns></returns>
        private double? getTodaysOpen() {
            // Needs at least one point, so updateSeries must have filled the series first.
            int count = chart2.Series[0].Points.Count;
            double todaysOpen = chart2.Series[0].Points[count - 1].YValues[3];
            return todaysOpen;
        }

        /// <summary>
        /// With the default arguments it only refreshes the labels, X and the legend, and leaves
        /// the last candle as updateSeries built it.
        /// </summary>
        private void DrawChart(double value = 0, Bar lastBar = null)
        {
            stockSymbolLabel.Text = _stock.Symbol;
            stockDescriptionLabel.Text = _stock.Description;
            int count = chart2.Series[0].Points.Count;
            DataPoint lastDataPoint = chart2.Series[0].Points[count - 1];
            // A target price of zero or below, or no bar, leaves the last candle untouched.
            if (value > 0 && lastBar != null && lastDataPoint != null)
            {
                // Adding the offset back gives exactly value in the third slot; for example, a
                // close of 11.89 and a value of 11.62 give an offset of -0.27 and 11.62. High and
                // low come from the bar and its close only, so the target can fall outside the
                // wick; ScaleChart still widens the axis to include it.
                double offsetFromLast = value - lastBar.Close;
                double high = Math.Max(lastBar.High, lastBar.Close);
                double low = Math.Min(lastBar.Low, lastBar.Close);
                lastDataPoint.YValues = new double[] { high,
                        low,
                        lastBar.Close + offsetFromLast, lastBar.Open };
            }
            // Places the summary at the position just past the last point.
            _minMaxSummary.X = chart2.Series[0].Points.Count;
            // The second series is kept out of the legend.
            if (chart2.Series[1] != null)
            {
                chart2.Series[1].IsVisibleInLegend = false;
            }
        }

        /// <summary>
        /// Erase whatever is displayed.  Fill in the current chart with the current stock.
        /// </summary>
        /// <returns>The most recent bar we plotted or null if we could not plot anything.</returns>
        private Bar updateSeries()
        {
            // Returns null when _stock has no bars; the points then stay cleared.
            Series primarySeries = chart2.Series[0];
            primarySeries.Points.Clear();
            Bar lastBar = null;
            foreach (Bar bar in _stock.Bars)
            {
                DataPoint onePoint = new DataPoint();
                onePoint.AxisLabel = bar.DisplayDate;
                onePoint.YValues = bar.Values;
                primarySeries.Points.Add(onePoint);
                // Each point takes its colour from its own bar.
                onePoint.Color = bar.Color();
                lastBar = bar;
            }
            return lastBar;
        }

        /// <summary>
        /// <para>Let's say we want the GUI to say "If 4" for 4% going up.
        /// This routine will convert the 4% into a price, relative to today's open.</para>
        /// </summary>
        /// <param name="fromFilter">The value that appears in the GUI.  A criteria.</param>
        /// <returns>A value to feed to the chart.</returns>
        private double FilterToChartPosition(double fromFilter)
        {
            double? todaysOpen = getTodaysOpen();
            if (todaysOpen != null)
            {
                // Percent to price relative to the open: 4 with an open of 11.86 gives 11.86 +
                // 0.4744 = 12.3344.
                return todaysOpen.Value + todaysOpen.Value * fromFilter / 100;
            }
            else
            {
                // With no open, 0 is returned.
                return 0;
            }
        }

        /// <summary>
        /// Convert a possible null value.  Use our normal function when we can.
        /// </summary>
        /// <param name="fromFilter"></param>
        /// <returns></returns>
        private double? FilterToSummary(double? fromFilter)
        {
            // An unset bound stays null, so the summary leaves it out.
            if (fromFilter == null)
            {
                return null;
            }
            else
            {
                return FilterToChartPosition(fromFilter.Value);
            }
        }

        private void ScaleChart()
        {
            Axis Ytimeperiod = chart2.ChartAreas[0].AxisY;
            double? todaysOpen = getTodaysOpen();
            if (todaysOpen != null)
            {
                // Pads the full data range by 10% on each side: a high of 12.73 and a low of 11.43
                // give a range of 1.30, a pad of 0.13, and an axis from 11.30 to 12.86.
                double graphMax = MaxValueOnChart();
                double graphMin = MinValueOnChart();
                double range = graphMax - graphMin;
                double diff = 0.10 * range;
                graphMax = graphMax + diff;
                graphMin = graphMin - diff;
                // Each bound is assigned only when it differs from the current one.
                if (graphMax != Ytimeperiod.Maximum)
                {
                    Ytimeperiod.Maximum = graphMax;
                }
                if (graphMin != Ytimeperiod.Minimum)
                {
                    Ytimeperiod.Minimum = graphMin;
                }
            }
        }

        private double MaxValueOnChart()
        {
            // Returns negative infinity when no series has points.
            double at = Double.NegativeInfinity;
            foreach (Series series in chart2.Series)
            {
                if (series.Points.Count > 0)
                {
                    double mostPoints = series.Points.Max(x => x.YValues.Max());
                    if (mostPoints > at)
                    {
                        at = mostPoints;
                    }
                }
            }
            return at;
        }

        private double MinValueOnChart()
        {
            // Returns positive infinity when no series has points.
            double at = Double.PositiveInfinity;
            foreach (Series series in chart2.Series)
            {
                if (series.Points.Count > 0)
                {
                    double mostPoints = series.Points.Min(x => x.YValues.Min());
                    // A series whose lowest Y value is exactly 0 is skipped entirely, so it cannot
                    // pull the axis down to zero.
                    if (mostPoints != 0 && mostPoints < at)
                    {
                        at = mostPoints;
                    }
                }
            }
            return at;
        }

        /// <summary>
        /// <para>The value of the filter that goes with the checked radio button.
        /// Values beyond LARGE in either direction are clipped to LARGE.</para>
        /// </summary>
        /// <returns>Null if that value is not set.
        /// Otherwise the minimum or maximum of the filter.</returns>
        private double? GetRelevantValue()
        {
            // The radio button chooses the bound. A value beyond LARGE keeps its sign and takes
            // LARGE as its size, so -250000 becomes -100000; 0 and anything within range are
            // returned unchanged.
            double acceptableMax = LARGE;
            double? retVal = null;
            if (minRadioButton.Checked)
            {
                retVal = _container.MinValue;
            }
            else
            {
                retVal = _container.MaxValue;
            }
            if (retVal == null)
            {
                return retVal;
            }
            acceptableMax *= Math.Sign(retVal.Value);
            if (Math.Abs((double)retVal) > LARGE)
            {
                return acceptableMax;
            }
            else
            {
                return retVal;
            }
        }

        /// <summary>
        /// Used as the slider's Maximum; together with its Minimum of -20 the slider covers -20 to
        /// 20 percent.
        /// </summary>
        private const int MAX_DISPLAY_BARS = 20;
        /// <summary>
        /// Yes this is sort of arbitrary.  Need a maximum nonetheless.
        /// </summary>
        private const double LARGE = 100000;
        /// <summary>
        /// Slider to text box: moving to 4 with Min checked writes "4" into MinTextBox. Its
        /// TextChanged handler then redraws, while the flag set here makes UpdateTrackBar return
        /// without touching the slider.
        /// </summary>
        private void trackBar1_Scroll(object sender, EventArgs e)
        {
            _userHasMadeChange = true;
            if (_internalTrackBarChange)
            {
                return;
            }
            _internalTrackBarChange = true;
            if (minRadioButton.Checked)
            {
                _container.MinTextBox.Text = trackBar1.Value.ToString();
            }
            else
            {
                _container.MaxTextBox.Text = trackBar1.Value.ToString();
            }
            _internalTrackBarChange = false;
        }
        /// <summary>
        /// CheckedChanged is raised on both buttons when the choice switches, so one switch runs
        /// this update twice. Each run moves the slider to the newly chosen bound and redraws.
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
        /// Runs every 2000 ms, as the designer sets it.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            _stock = RANDOM_SAMPLE;
            // Moves the slider to the chosen bound again before drawing the new stock.
            UpdateTrackBar();
            UpdateChart();
            ScaleChart();
            _minMaxSummary.Update();
        }

        #region Boilderplate
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components owns timer1, so disposing it also stops the ticks.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea4 = new System.Windows.Forms.DataVisualization.Charting.ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend4 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            System.Windows.Forms.DataVisualization.Charting.Series series4 = new System.Windows.Forms.DataVisualization.Charting.Series();
            System.Windows.Forms.DataVisualization.Charting.DataPoint dataPoint1 = new System.Windows.Forms.DataVisualization.Charting.DataPoint(0D, "6.83,6.23,6.35,6.8");
            System.Windows.Forms.DataVisualization.Charting.DataPoint dataPoint2 = new System.Windows.Forms.DataVisualization.Charting.DataPoint(0D, "6.83,6.23,6.8,6.35");
            System.Windows.Forms.DataVisualization.Charting.DataPoint dataPoint3 = new System.Windows.Forms.DataVisualization.Charting.DataPoint(0D, "6.95,7.44,6.52,7.29");
            this.chart2 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.trackBar1 = new System.Windows.Forms.TrackBar();
            this.stockDescriptionLabel = new System.Windows.Forms.Label();
            this.stockSymbolLabel = new System.Windows.Forms.Label();
            this.maxPictureBox = new System.Windows.Forms.PictureBox();
            this.minPictureBox = new System.Windows.Forms.PictureBox();
            this.maxRadioButton = new System.Windows.Forms.RadioButton();
            this.minRadioButton = new System.Windows.Forms.RadioButton();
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
            chartArea4.AxisX.Interval = 1D;
            chartArea4.AxisX.IsLabelAutoFit = false;
            chartArea4.AxisX.LabelStyle.Angle = -60;
            chartArea4.AxisX.LabelStyle.Interval = 0D;
            chartArea4.AxisX.MajorGrid.Enabled = false;
            chartArea4.AxisX.MajorGrid.Interval = 0D;
            chartArea4.AxisX.Minimum = 0D;
            chartArea4.AxisY.IsStartedFromZero = false;
            chartArea4.AxisY.LabelStyle.Format = "N2";
            chartArea4.Name = "ChartArea1";
            this.chart2.ChartAreas.Add(chartArea4);
            legend4.Alignment = System.Drawing.StringAlignment.Far;
            legend4.Docking = System.Windows.Forms.DataVisualization.Charting.Docking.Bottom;
            legend4.Name = "Legend1";
            this.chart2.Legends.Add(legend4);
            this.chart2.Location = new System.Drawing.Point(3, 3);
            this.chart2.Name = "chart2";
            series4.BorderWidth = 3;
            series4.ChartArea = "ChartArea1";
            series4.ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Candlestick;
            series4.Color = System.Drawing.Color.Black;
            series4.IsVisibleInLegend = false;
            series4.Legend = "Legend1";
            series4.MarkerBorderColor = System.Drawing.Color.Black;
            series4.Name = "Series1";
            series4.Points.Add(dataPoint1);
            series4.Points.Add(dataPoint2);
            series4.Points.Add(dataPoint3);
            series4.YValuesPerPoint = 4;
            this.chart2.Series.Add(series4);
            this.chart2.Size = new System.Drawing.Size(358, 370);
            this.chart2.TabIndex = 25;
            this.chart2.Text = "chart2";
            // 
            // trackBar1
            // 
            this.trackBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.trackBar1.Location = new System.Drawing.Point(367, 5);
            this.trackBar1.Maximum = MAX_DISPLAY_BARS;
            this.trackBar1.Minimum = -20;
            this.trackBar1.Name = "trackBar1";
            this.trackBar1.Orientation = System.Windows.Forms.Orientation.Vertical;
            this.trackBar1.Size = new System.Drawing.Size(45, 370);
            this.trackBar1.TabIndex = 32;
            this.trackBar1.TickStyle = System.Windows.Forms.TickStyle.None;
            this.trackBar1.Value = -2;
            this.trackBar1.Scroll += new System.EventHandler(this.trackBar1_Scroll);
            // 
            // stockDescriptionLabel
            // 
            this.stockDescriptionLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.stockDescriptionLabel.Location = new System.Drawing.Point(415, 80);
            this.stockDescriptionLabel.Name = "stockDescriptionLabel";
            this.stockDescriptionLabel.Size = new System.Drawing.Size(101, 96);
            this.stockDescriptionLabel.TabIndex = 31;
            this.stockDescriptionLabel.Text = "Description of stock";
            // 
            // stockSymbolLabel
            // 
            this.stockSymbolLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.stockSymbolLabel.AutoSize = true;
            this.stockSymbolLabel.Location = new System.Drawing.Point(415, 67);
            this.stockSymbolLabel.Name = "stockSymbolLabel";
            this.stockSymbolLabel.Size = new System.Drawing.Size(69, 13);
            this.stockSymbolLabel.TabIndex = 30;
            this.stockSymbolLabel.Text = "StockSymbol";
            // 
            // maxPictureBox
            // 
            this.maxPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.maxPictureBox.Location = new System.Drawing.Point(418, 29);
            this.maxPictureBox.Name = "maxPictureBox";
            this.maxPictureBox.Size = new System.Drawing.Size(40, 20);
            this.maxPictureBox.TabIndex = 29;
            this.maxPictureBox.TabStop = false;
            // 
            // minPictureBox
            // 
            this.minPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.minPictureBox.Location = new System.Drawing.Point(418, 3);
            this.minPictureBox.Name = "minPictureBox";
            this.minPictureBox.Size = new System.Drawing.Size(40, 20);
            this.minPictureBox.TabIndex = 28;
            this.minPictureBox.TabStop = false;
            // 
            // maxRadioButton
            // 
            this.maxRadioButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.maxRadioButton.AutoSize = true;
            this.maxRadioButton.Location = new System.Drawing.Point(464, 28);
            this.maxRadioButton.Name = "maxRadioButton";
            this.maxRadioButton.Size = new System.Drawing.Size(45, 17);
            this.maxRadioButton.TabIndex = 27;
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
            this.minRadioButton.TabIndex = 26;
            this.minRadioButton.TabStop = true;
            this.minRadioButton.Text = "Min";
            this.minRadioButton.UseVisualStyleBackColor = true;
            this.minRadioButton.CheckedChanged += new System.EventHandler(this.minRadioButton_CheckedChanged);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 2000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // ConfigDemoUpFromTheOpenPercent
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.trackBar1);
            this.Controls.Add(this.stockDescriptionLabel);
            this.Controls.Add(this.stockSymbolLabel);
            this.Controls.Add(this.maxPictureBox);
            this.Controls.Add(this.minPictureBox);
            this.Controls.Add(this.maxRadioButton);
            this.Controls.Add(this.minRadioButton);
            this.Controls.Add(this.chart2);
            this.Name = "ConfigDemoUpFromTheOpenPercent";
            this.Size = new System.Drawing.Size(519, 379);
            ((System.ComponentModel.ISupportInitialize)(this.chart2)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBar1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.minPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        #endregion
    }
}
