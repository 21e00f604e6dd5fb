/*
 * A Windows Forms control that draws a histogram of how many items fall at each value of one
 * filter and lets the user choose min and max bounds with two track bars that are kept in step
 * with the container's min and max text boxes. Choosing an entry in the combo box builds a server
 * request for the histogram against a background population, and its response is marshalled to the
 * UI thread. The response then replaces the bins, rescales the track bars, picks a drawing style,
 * recounts the total and repaints. The _histogramUpdateInProgress flag stops track bar and text
 * box updates from feeding back into each other. A static set of codes shared by all instances,
 * filled from a top-list configuration, decides which filter codes report a histogram as
 * available.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.CBT
{
    [ToolboxItem(false)]
    public class ConfigDemoHistogram : UserControl, IChild
    {
        /// <summary>
        /// Supplies the connection, the filter's internal code, the current min and max values, and
        /// the two text boxes this control mirrors.
        /// </summary>
        private readonly IContainer _container;
        private readonly ConfigurationWindowManager _configurationWindowManager;
        private readonly PrepairedStrategy _currentStrategy;
        private List<HistogramSelection> _histogramSelections = new List<HistogramSelection>();
        /// <summary>
        /// Shared by every instance and replaced as a whole set rather than changed in place; while
        /// it is null, Available treats every code as available.
        /// </summary>
        private static volatile HashSet<string> _histogramAvailable;
        /// <summary>
        /// Set inside the lock by the first caller that finds no availability set, so that later
        /// callers do not start another server load.
        /// </summary>
        private static bool _histogramInitRequestSent;
        /// <summary>
        /// Only a response for the request held here is applied, so a newer request makes any older
        /// one in flight irrelevant.
        /// </summary>
        private HistogramRequestBuilder _pendingHistogramRequest;

        /// <summary>
        /// Count for the whole population, shown when neither bound is set; it can exceed the last
        /// bin's cumulativeMoreCount.
        /// </summary>
        private int _histogramTotalCount;
        private bool _histogramUpdateInProgress;
        /// <summary>
        /// Tells the paint handler whether the bar at an index is inside the selected range; it
        /// starts by excluding every bar until HistogramUpdateTotals replaces it.
        /// </summary>
        private BarIsIncluded _barIsIncluded = (int a) => false;
        private HistogramStyle _histogramStyle;

        /// <summary>
        /// These indexes must match the order of the combo box items added in InitializeComponent.
        /// </summary>
        private const int HISTOGRAM_FILTER_TYPE_MARKET_IN_GENERAL = 0;
        private const int HISTOGRAM_FILTER_TYPE_MY_EXCHANGES = 1;
        private const int HISTOGRAM_FILTER_TYPE_ALL_MY_FILTERS = 2;

        private System.ComponentModel.IContainer components;
        private ComboBox histogramBackgroundFiltersComboBox;
        private PictureBox mainHistogramPictureBox;
        private Label histogramTotalLabel;
        private TrackBar histogramMaxTrackBar;
        private TrackBar histogramMinTrackBar;
        private Label label4;
        private PictureBox histogramMaxPictureBox;
        private Label label3;
        private PictureBox histogramMinPictureBox;

        private delegate bool BarIsIncluded(int index);

        /// <summary>
        /// Sets up the control, ensures the availability set is loaded, sends the first histogram
        /// request and hooks the container's text boxes to the track bars.
        /// </summary>
        public ConfigDemoHistogram(IContainer container, ConfigurationWindowManager configurationWindowManager, PrepairedStrategy currentStrategy)
            : base()
        {
            _container = container;
            _configurationWindowManager = configurationWindowManager;
            _currentStrategy = currentStrategy;
            InitializeComponent();
            HistogramInit(configurationWindowManager, _container.ConnectionMaster);
            // Changing the index from its initial -1 raises SelectedIndexChanged, which sends the
            // first histogram request for the market in general; this needs the handler wired in
            // InitializeComponent.
            histogramBackgroundFiltersComboBox.SelectedIndex = HISTOGRAM_FILTER_TYPE_MARKET_IN_GENERAL;
            // Typing into the container's min or max box moves the matching track bar to the
            // nearest bin.
            container.MinTextBox.TextChanged += (sender, e) => HistogramUpdateMinFromTextBox();
            container.MaxTextBox.TextChanged += (sender, e) => HistogramUpdateMaxFromTextBox();
            UpdateImages();
        }

        void UpdateImages()
        {
            // The icons are looked up by "Min" or "Max" joined to the filter's internal code.
            histogramMinPictureBox.Image = (Image)_container.ConnectionMaster.ImageCacheManager.GetFilter("Min" + _container.InternalCode);
            histogramMaxPictureBox.Image = (Image)_container.ConnectionMaster.ImageCacheManager.GetFilter("Max" + _container.InternalCode);
        }

        /// <summary>
        /// Returns true while the set is still unknown, so a histogram counts as available before
        /// the configuration arrives.
        /// </summary>
        public static bool Available(string code)
        {
            return _histogramAvailable == null || _histogramAvailable.Contains(code);
        }

        /// <summary>
        /// Fills the shared availability set when given a loaded top-list configuration; otherwise,
        /// if nothing is known yet, it asks the server once for that configuration.
        /// </summary>
        public static void HistogramInit(ConfigurationWindowManager configurationWindowManager, IConnectionMaster connectionMaster)
        {
            if (configurationWindowManager != null &&
                configurationWindowManager.Loaded &&
                configurationWindowManager.ConfigurationType == ConfigurationType.TopList)
            {
                // Built into a local set and assigned in one step, so readers of
                // _histogramAvailable never see a half-filled set.
                var codes = new HashSet<string>();
                foreach (Filter filter in configurationWindowManager.FiltersInOrder)
                {
                    codes.Add(filter.InternalCode);
                }
                _histogramAvailable = codes;
            }
            else if (connectionMaster != null &&
                _histogramAvailable == null)
            {
                // The check and the set happen under one lock, so concurrent callers send at most
                // one load.
                bool sendRequest = false;
                lock (_lockObject)
                {
                    if (!_histogramInitRequestSent)
                    {
                        sendRequest = true;
                        _histogramInitRequestSent = true;
                    }
                }
                if (sendRequest)
                {
                    // The callback calls back into this method with the loaded manager and a null
                    // connection. This takes the first branch if the manager is a loaded top list
                    // and otherwise does nothing.
                    configurationWindowManager = new ConfigurationWindowManager();
                    configurationWindowManager.LoadFromServer(
                        connectionMaster,
                        ConfigurationType.TopList,
                        (configurationWindowManager1) => HistogramInit(configurationWindowManager1, null));
                }
            }
        }

        /// <summary>
        /// Runs on whatever thread raised the response and re-invokes itself on the UI thread
        /// before touching any state.
        /// </summary>
        private void OnHistogramResponse(HistogramRequest request)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new MethodInvoker(() => OnHistogramResponse(request)));
            }
            else if (_pendingHistogramRequest == request &&
                !this.IsDisposed)
            {
                // A response with no result makes the same request send again, and it stays
                // pending.
                if (request.Result == null)
                {
                    request.SendRequest();
                }
                else
                {
                    _pendingHistogramRequest = null;
                    _histogramSelections = request.Result;
                    _histogramTotalCount = request.TotalCount;
                    UpdateHistogramData();
                }
            }
        }

        /// <summary>
        /// Fills seven bins with values 20 to 80 and per-bin counts 1, 6, 15, 20, 15, 6, 1, giving
        /// cumulative counts 0 to 64 and a total of 164. Reusing one local works because
        /// HistogramSelection is a value type, so each Add stores a copy. With these numbers the
        /// per-bin area is 64 against a gap area of 0, so UpdateHistogramData picks the Discrete
        /// style.
        /// </summary>
        private void HistogramAddDemoData()
        {
            _histogramSelections.Clear();
            HistogramSelection histogramSelection = new HistogramSelection();
            histogramSelection.cumulativeLessCount = 0;
            histogramSelection.cumulativeMoreCount = histogramSelection.cumulativeLessCount + 0;
            histogramSelection.value = 10;
            histogramSelection.cumulativeLessCount = histogramSelection.cumulativeMoreCount + 0;
            histogramSelection.cumulativeMoreCount++;
            histogramSelection.value += 10;
            _histogramSelections.Add(histogramSelection);
            histogramSelection.cumulativeLessCount = histogramSelection.cumulativeMoreCount + 0;
            histogramSelection.cumulativeMoreCount += 6;
            histogramSelection.value += 10;
            _histogramSelections.Add(histogramSelection);
            histogramSelection.cumulativeLessCount = histogramSelection.cumulativeMoreCount + 0;
            histogramSelection.cumulativeMoreCount += 15;
            histogramSelection.value += 10;
            _histogramSelections.Add(histogramSelection);
            histogramSelection.cumulativeLessCount = histogramSelection.cumulativeMoreCount + 0;
            histogramSelection.cumulativeMoreCount += 20;
            histogramSelection.value += 10;
            _histogramSelections.Add(histogramSelection);
            histogramSelection.cumulativeLessCount = histogramSelection.cumulativeMoreCount + 0;
            histogramSelection.cumulativeMoreCount += 15;
            histogramSelection.value += 10;
            _histogramSelections.Add(histogramSelection);
            histogramSelection.cumulativeLessCount = histogramSelection.cumulativeMoreCount + 0;
            histogramSelection.cumulativeMoreCount += 6;
            histogramSelection.value += 10;
            _histogramSelections.Add(histogramSelection);
            histogramSelection.cumulativeLessCount = histogramSelection.cumulativeMoreCount + 0;
            histogramSelection.cumulativeMoreCount++;
            histogramSelection.value += 10;
            _histogramSelections.Add(histogramSelection);
            _histogramTotalCount = histogramSelection.cumulativeMoreCount + 100;
            UpdateHistogramData();
        }

        /// <summary>
        /// Track bars range from -1 to Count, and both ends mean no bound because
        /// HistogramGetSelection returns null outside 0..Count-1.
        /// </summary>
        private void UpdateHistogramData()
        {
            histogramMinTrackBar.Minimum = -1;
            histogramMinTrackBar.Maximum = _histogramSelections.Count;
            histogramMaxTrackBar.Minimum = -1;
            histogramMaxTrackBar.Maximum = _histogramSelections.Count;
            int inclusiveArea = 0;
            int exclusiveArea = 0;
            if (_histogramSelections.Count > 0)
            {   // If there is any data at all.
                // inclusiveArea is the whole cumulative span, and exclusiveArea is the part
                // counted inside the bins themselves. The rest, discreteArea, lies between bins.
                // For example, bins whose more and less counts are equal give exclusiveArea 0, so
                // the style is Continuous. An empty list gives 0 against 0 and so Discrete.
                inclusiveArea =
                    HistogramGetAbsoluteMaxCount() - HistogramGetAbsoluteMinCount();
                foreach (HistogramSelection x in _histogramSelections)
                {
                    exclusiveArea += x.cumulativeMoreCount - x.cumulativeLessCount;
                }
            }
            int discreteArea = inclusiveArea - exclusiveArea;
            if (exclusiveArea >= discreteArea)
            {
                _histogramStyle = HistogramStyle.Discrete;
            }
            else
            {
                _histogramStyle = HistogramStyle.Continuous;
            }
            // Moving the track bars raises ValueChanged; the flag keeps HistogramTrackBarScroll
            // from rewriting the text boxes with snapped values while the existing values are
            // being restored.
            _histogramUpdateInProgress = true;
            UpdateHistogramMinTrackBar();
            UpdateHistogramMaxTrackBar();
            _histogramUpdateInProgress = false;
            HistogramUpdateTotals();
            mainHistogramPictureBox.Invalidate();
        }

        private void UpdateHistogramMinTrackBar()
        {
            // With no min value the bar rests at its Minimum, -1, meaning no lower bound.
            UpdateHistogramTrackBar(
                _container.MinValue, histogramMinTrackBar, histogramMinTrackBar.Minimum);
        }

        private void UpdateHistogramMaxTrackBar()
        {
            // With no max value the bar rests at its Maximum, Count, meaning no upper bound.
            UpdateHistogramTrackBar(
                _container.MaxValue, histogramMaxTrackBar, histogramMaxTrackBar.Maximum);
        }

        // If newValue is null you'll get the defaultValue.  Otherwise, we'll set the
        // trackBar to the best value we can based on what's in _histogramSelections.
        private void UpdateHistogramTrackBar(double? newValue, TrackBar trackBar, int defaultValue)
        {
            if (newValue == null || _histogramSelections.Count == 0)
            {
                trackBar.Value = defaultValue;
            }
            else
            {
                double actual = (double)newValue;
                // A value at or below the first bin snaps to index 0. Otherwise the code finds the
                // first midpoint between neighbouring bin values that exceeds it. With values 20,
                // 30 and 40, an input of 24 goes to index 0, 26 goes to index 1 because it is
                // below 35, and 50 goes to the last index.
                if (actual <= (double)_histogramSelections[0].value)
                {
                    trackBar.Value = 0;
                }
                else
                {
                    bool found = false;
                    for (int i = 1; i < _histogramSelections.Count; i++)
                    {
                        int iMin = i - 1;
                        double rangeMax = (_histogramSelections[iMin].value + (double)_histogramSelections[i].value) / 2.0;
                        if (actual < rangeMax)
                        {
                            trackBar.Value = iMin;
                            found = true;
                            break;
                        }
                    }
                    if (!found)
                        trackBar.Value = _histogramSelections.Count - 1;
                }
            }
        }

        // Min and Max trackbar behave totally consistent, so use this function but tell it which ones
        private void HistogramTrackBarScroll(TextBox textBox, TrackBar trackBar)
        {
            if (!_histogramUpdateInProgress)
            {
                _histogramUpdateInProgress = true;
                if (trackBar.Value < 0 || trackBar.Value >= _histogramSelections.Count)
                {
                    textBox.Text = "";
                }
                else
                {
                    textBox.Text = "" + _histogramSelections[trackBar.Value].value;
                }
                _histogramUpdateInProgress = false;
            }
            HistogramUpdateTotals();
        }

        /// <summary>
        /// Returns null for the "no bound" positions -1 and Count.
        /// </summary>
        private HistogramSelection? HistogramGetSelection(int index)
        {
            if (index >= 0 && index < _histogramSelections.Count)
            {
                return _histogramSelections[index];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Needs a non-empty list; every caller reaches it only after a non-null selection or a
        /// Count check.
        /// </summary>
        private int HistogramGetAbsoluteMaxCount()
        {
            return _histogramSelections[_histogramSelections.Count - 1].cumulativeMoreCount;
        }

        /// <summary>
        /// The cumulative counts are measured from zero.
        /// </summary>
        private int HistogramGetAbsoluteMinCount()
        {
            return 0;
        }

        // Adjust the value of the max trackbar to the internal representation.
        // There are two different representations.
        private int HistogramStyleAdjustedMax()
        {
            switch (_histogramStyle)
            {
                case HistogramStyle.Continuous:
                    return histogramMaxTrackBar.Value;
                default:
                    return histogramMaxTrackBar.Value + 1;
            }
        }

        /// <summary>
        /// Counts the items between the two bounds and sets which bars paint as included; the
        /// predicates read the track bars live at paint time rather than capturing their values
        /// now.
        /// </summary>
        private void HistogramUpdateTotals()
        {
            HistogramSelection? min = HistogramGetSelection(histogramMinTrackBar.Value);
            HistogramSelection? max = HistogramGetSelection(histogramMaxTrackBar.Value);

            int count;
            if (min == null && max == null)
            {
                count = _histogramTotalCount;
                _barIsIncluded = (int a) => true;
            }
            else if (max == null)
            {
                count = HistogramGetAbsoluteMaxCount() - min.Value.cumulativeLessCount;
                _barIsIncluded = (int index) => index >= histogramMinTrackBar.Value;
            }
            else if (min == null)
            {
                count =
                    max.Value.cumulativeMoreCount - HistogramGetAbsoluteMinCount();
                _barIsIncluded = (int index) => index < HistogramStyleAdjustedMax();
            }
            else if (histogramMaxTrackBar.Value >= histogramMinTrackBar.Value)
            {
                // With the demo data, min index 1 (less 1) and max index 3 (more 42) give 41,
                // which is 6 + 15 + 20.
                count = max.Value.cumulativeMoreCount - min.Value.cumulativeLessCount;
                _barIsIncluded = (int index) =>
                    index >= histogramMinTrackBar.Value &&
                    index < HistogramStyleAdjustedMax();
            }
            else
            {
                // When max is below min the range wraps around both ends. With the demo data, min
                // index 5 (less 57) and max index 1 (more 7) give (64 - 57) + 7 = 14, and bars
                // from index 5 up or below index 2 are included.
                count =
                    (HistogramGetAbsoluteMaxCount() - min.Value.cumulativeLessCount) +
                    (max.Value.cumulativeMoreCount - HistogramGetAbsoluteMinCount());
                _barIsIncluded = (int index) =>
                    index >= histogramMinTrackBar.Value ||
                    index < HistogramStyleAdjustedMax();
            }
            histogramTotalLabel.Text = "Count:  " + count;
            mainHistogramPictureBox.Invalidate();
        }

        private void HistogramUpdateMinFromTextBox()
        {
            // Returns without moving the bar when a bulk update is already in progress.
            if (!_histogramUpdateInProgress)
            {   // If someone is updating the histogram, they are responsible for updating this.  In
                // other words: if a major update is in progress, this one can be ignored.  Left set
                // to its old position, which is best.
                _histogramUpdateInProgress = true;
                UpdateHistogramMinTrackBar();
                _histogramUpdateInProgress = false;
            }
        }

        private void HistogramUpdateMaxFromTextBox()
        {
            if (!_histogramUpdateInProgress)
            {   // If someone is updating the histogram, they are responsible for updating this.  In
                // other words: if a major update is in progress, this one can be ignored.  Left set
                // to its old position, which is best.
                _histogramUpdateInProgress = true;
                UpdateHistogramMaxTrackBar();
                _histogramUpdateInProgress = false;
            }
        }

        private void histogramMinTrackBar_ValueChanged(object sender, EventArgs e) =>
            HistogramTrackBarScroll(_container.MinTextBox, histogramMinTrackBar);

        private void histogramMaxTrackBar_ValueChanged(object sender, EventArgs e) =>
            HistogramTrackBarScroll(_container.MaxTextBox, histogramMaxTrackBar);

        private static object _lockObject = new object();
        /// <summary>
        /// Shared by all instances and never disposed here.
        /// </summary>
        static readonly Brush HISTOGRAM_BACKGROUND = new SolidBrush(Color.FromArgb(0xff, 0xff, 0xff));
        static readonly Brush HISTOGRAM_USED_BAR = new SolidBrush(Color.FromArgb(0x03, 0x64, 0x97));
        static readonly Brush HISTOGRAM_UNUSED_BAR = new SolidBrush(Color.FromArgb(0xcd, 0xcd, 0xcd));
        static readonly Brush MIN_ICON_COLOR = new SolidBrush(Color.FromArgb(0xff, 0x00, 0xc0, 0xc0));
        static readonly Brush MAX_ICON_COLOR = new SolidBrush(Color.FromArgb(0xff, 0x9e, 0x00, 0xc0));
        enum HistogramStyle
        {
            Continuous,
            Discrete
        }
        /// <summary>
        /// Paints the background, then the knobs marking the bounds, then one bar per bin, scaled
        /// to the tallest bar.
        /// </summary>
        private void mainHistogramPictureBox_Paint(object sender, PaintEventArgs e)
        {
            Rectangle bounds = new Rectangle(0, 0, mainHistogramPictureBox.Width, mainHistogramPictureBox.Height);
            e.Graphics.FillRectangle(HISTOGRAM_BACKGROUND, bounds);
            switch (_histogramStyle)
            {   // Did we run out of data?
                case HistogramStyle.Continuous:
                    // A Continuous bar is the difference between neighbouring bins, so it needs at
                    // least two bins.
                    if (_histogramSelections.Count < 2)
                    {
                        return;
                    }
                    break;
                case HistogramStyle.Discrete:
                    if (_histogramSelections.Count < 1)
                    {
                        return;
                    }
                    break;
            }
            const float SPACE_BELOW = 6;
            // Below 18 pixels of height there is no room for the knobs and the bars, so only the
            // background is drawn.
            if (bounds.Height < 3 * SPACE_BELOW)
            {
                return;
            }
            List<int> values = new List<int>();
            switch (_histogramStyle)
            {
                case HistogramStyle.Continuous:
                    for (int i = 0; i < _histogramSelections.Count - 1; i++)
                    {
                        // Bar i counts the items between bin i and bin i+1, taken from
                        // cumulativeLessCount.
                        values.Add(_histogramSelections[i + 1].cumulativeLessCount - _histogramSelections[i].cumulativeLessCount);
                    }
                    break;
                case HistogramStyle.Discrete:
                    foreach (HistogramSelection x in _histogramSelections)
                    {
                        values.Add(x.cumulativeMoreCount - x.cumulativeLessCount);
                    }
                    break;
            }
            int max = values.Max();
            // Also keeps the height division below from dividing by zero.
            if (max <= 0)
            {
                return;
            }
            RectangleF targetRectangle = new RectangleF();
            targetRectangle.X = bounds.X;
            targetRectangle.Y = bounds.Y;
            targetRectangle.Height = bounds.Height - SPACE_BELOW;
            targetRectangle.Width = bounds.Width;
            // The width is split into Count + 1 slots; each bar starts half a slot in plus half
            // the gap and fills four-fifths of a slot. For a width of 665 and 7 bars, SPACING is
            // 83.125, the gap is 16.625, a bar is 66.5 wide and the knob is min(12, 16.625) = 12.
            float SPACING = targetRectangle.Width / (values.Count + 1);
            float INNER_SPACE = SPACING / 5;
            float BIN_WIDTH = SPACING - INNER_SPACE;
            float KNOB_WIDTH = Math.Min(2.0F * SPACE_BELOW, INNER_SPACE);
            float HIGHER_KNOB = SPACE_BELOW * 3;

            HistogramSelection? min = HistogramGetSelection(histogramMinTrackBar.Value);
            HistogramSelection? max2 = HistogramGetSelection(histogramMaxTrackBar.Value);

            if (_histogramStyle == HistogramStyle.Continuous && min != null && max2 != null && histogramMinTrackBar.Value == histogramMaxTrackBar.Value)
            {   // The bean is on a single box.  Collapse the knobs into one icon.
                RectangleF knobRectangle = new RectangleF();
                // Two half-knob strips, min then max, sit side by side, centred on the point half
                // a slot past the index.
                knobRectangle.Width = KNOB_WIDTH / 2;
                knobRectangle.X = targetRectangle.X + (histogramMinTrackBar.Value + 0.5F) * SPACING - knobRectangle.Width;
                knobRectangle.Height = HIGHER_KNOB;
                knobRectangle.Y = bounds.Y + (bounds.Height - HIGHER_KNOB);
                e.Graphics.FillRectangle(MIN_ICON_COLOR, knobRectangle);
                knobRectangle.X += knobRectangle.Width;
                e.Graphics.FillRectangle(MAX_ICON_COLOR, knobRectangle);
            }
            else
            {   // The general case
                if (min != null)
                {
                    RectangleF knobRectangle = new RectangleF();
                    // A tall strip ends at the left edge of the min bar, and a short strip then
                    // covers that bar's left half.
                    knobRectangle.X = targetRectangle.X + (histogramMinTrackBar.Value + 0.5F) * SPACING + INNER_SPACE * 0.5F - KNOB_WIDTH / 2;
                    knobRectangle.Width = KNOB_WIDTH / 2;
                    knobRectangle.Height = HIGHER_KNOB;
                    knobRectangle.Y = bounds.Y + (bounds.Height - HIGHER_KNOB);
                    e.Graphics.FillRectangle(MIN_ICON_COLOR, knobRectangle);
                    knobRectangle.X += KNOB_WIDTH / 2;
                    knobRectangle.Height = SPACE_BELOW;
                    knobRectangle.Y = bounds.Y + (bounds.Height - knobRectangle.Height);
                    knobRectangle.Width = BIN_WIDTH / 2;
                    e.Graphics.FillRectangle(MIN_ICON_COLOR, knobRectangle);
                }
                if (max2 != null)
                {
                    RectangleF knobRectangle = new RectangleF();
                    // This starts at index × SPACING, which is the middle of the bar before the
                    // max index. In the Discrete style it moves one slot right, to the middle of
                    // the max bar. The short strip covers that bar's right half, and the tall
                    // strip sits just past its right edge.
                    knobRectangle.X = targetRectangle.X + (histogramMaxTrackBar.Value + 0.5F) * SPACING - SPACING / 2;
                    if (_histogramStyle == HistogramStyle.Discrete)
                    {
                        knobRectangle.X += SPACING; // When it's discrete it includes both boxes.
                    }
                    knobRectangle.Width = BIN_WIDTH / 2;
                    knobRectangle.Height = SPACE_BELOW;
                    knobRectangle.Y = bounds.Y + (bounds.Height - knobRectangle.Height);
                    e.Graphics.FillRectangle(MAX_ICON_COLOR, knobRectangle);
                    knobRectangle.X += BIN_WIDTH / 2;
                    knobRectangle.Height = HIGHER_KNOB;
                    knobRectangle.Y = bounds.Y + (bounds.Height - HIGHER_KNOB);
                    knobRectangle.Width = KNOB_WIDTH / 2;
                    e.Graphics.FillRectangle(MAX_ICON_COLOR, knobRectangle);
                }
            }

            int index = 0;
            foreach (int value in values)
            {
                RectangleF r = new RectangleF();
                // Bar heights are proportional to value / max of the area above the 6-pixel knob
                // band.
                r.X = targetRectangle.X + (index + 0.5F) * SPACING + INNER_SPACE * 0.5F;
                r.Width = BIN_WIDTH;
                r.Height = (float)value / max * targetRectangle.Height;
                r.Y = targetRectangle.Y + (targetRectangle.Height - r.Height);
                e.Graphics.FillRectangle(_barIsIncluded(index) ? HISTOGRAM_USED_BAR : HISTOGRAM_UNUSED_BAR, r);
                index++;
            }
        }

        /// <summary>
        /// Replacing the pending request makes OnHistogramResponse drop any response to an earlier
        /// one.
        /// </summary>
        private void HistogramRequestDataNow()
        {
            _pendingHistogramRequest =
                new HistogramRequestBuilder(_configurationWindowManager, _container.ConnectionMaster.SendManager);
            _pendingHistogramRequest.FilterString = _container.InternalCode;
            _pendingHistogramRequest.ResponseFromServer += OnHistogramResponse;
            switch (histogramBackgroundFiltersComboBox.SelectedIndex)
            {
                // Uses a new strategy that only has a copy of the current strategy's exchanges.
                case HISTOGRAM_FILTER_TYPE_MY_EXCHANGES:
                    _pendingHistogramRequest.BaseStrategy = new TopListStrategy();
                    _pendingHistogramRequest.BaseStrategy.Exchanges 
                        = new HashSet<Exchange>(_currentStrategy.Exchanges);
                    break;
                case HISTOGRAM_FILTER_TYPE_ALL_MY_FILTERS:
                    // Copies the whole current strategy but sets History to false.
                    _pendingHistogramRequest.BaseStrategy = new TopListStrategy(_currentStrategy);
                    _pendingHistogramRequest.BaseStrategy.History = false;
                    break;
                // Leaves BaseStrategy unset, so the request goes out with no base strategy.
                case HISTOGRAM_FILTER_TYPE_MARKET_IN_GENERAL:
                    break;
            }
            _pendingHistogramRequest.SendRequest();
        }

        private void histogramBackgroundFiltersComboBox_SelectedIndexChanged(object sender, EventArgs e) =>
            HistogramRequestDataNow();

        /// <summary>
        /// Appears under the name "Histogram", uses this control as its body, offers no example and
        /// needs no work when shown.
        /// </summary>
        string IChild.Name => "Histogram";
        Control IChild.Body => this;
        bool IChild.CanShowExample => false;
        void IChild.OnShow() { }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The combo box item order and the event wiring here are what the
        /// filter-type constants and the constructor rely on.
        /// </summary>
        private void InitializeComponent()
        {
            this.histogramBackgroundFiltersComboBox = new ComboBox();
            this.histogramTotalLabel = new Label();
            this.histogramMaxTrackBar = new TrackBar();
            this.histogramMinTrackBar = new TrackBar();
            this.label4 = new Label();
            this.label3 = new Label();
            this.mainHistogramPictureBox = new PictureBox();
            this.histogramMaxPictureBox = new PictureBox();
            this.histogramMinPictureBox = new PictureBox();
            ((ISupportInitialize)(this.histogramMaxTrackBar)).BeginInit();
            ((ISupportInitialize)(this.histogramMinTrackBar)).BeginInit();
            ((ISupportInitialize)(this.mainHistogramPictureBox)).BeginInit();
            ((ISupportInitialize)(this.histogramMaxPictureBox)).BeginInit();
            ((ISupportInitialize)(this.histogramMinPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // histogramBackgroundFiltersComboBox
            // 
            this.histogramBackgroundFiltersComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.histogramBackgroundFiltersComboBox.FormattingEnabled = true;
            this.histogramBackgroundFiltersComboBox.Items.AddRange(new object[] {
            "Market in General",
            "My Exchanges",
            "All My Filters"});
            this.histogramBackgroundFiltersComboBox.Location = new Point(7, 6);
            this.histogramBackgroundFiltersComboBox.Name = "histogramBackgroundFiltersComboBox";
            this.histogramBackgroundFiltersComboBox.Size = new Size(121, 21);
            this.histogramBackgroundFiltersComboBox.TabIndex = 28;
            this.histogramBackgroundFiltersComboBox.SelectedIndexChanged += new EventHandler(this.histogramBackgroundFiltersComboBox_SelectedIndexChanged);
            // 
            // histogramTotalLabel
            // 
            this.histogramTotalLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.histogramTotalLabel.Location = new Point(402, 9);
            this.histogramTotalLabel.Name = "histogramTotalLabel";
            this.histogramTotalLabel.Size = new Size(136, 13);
            this.histogramTotalLabel.TabIndex = 26;
            this.histogramTotalLabel.Text = "Waiting.";
            this.histogramTotalLabel.TextAlign = ContentAlignment.TopRight;
            // 
            // histogramMaxTrackBar
            // 
            this.histogramMaxTrackBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.histogramMaxTrackBar.AutoSize = false;
            this.histogramMaxTrackBar.LargeChange = 1;
            this.histogramMaxTrackBar.Location = new Point(83, 223);
            this.histogramMaxTrackBar.Name = "histogramMaxTrackBar";
            this.histogramMaxTrackBar.Size = new Size(589, 20);
            this.histogramMaxTrackBar.TabIndex = 25;
            this.histogramMaxTrackBar.TickStyle = TickStyle.None;
            this.histogramMaxTrackBar.ValueChanged += new EventHandler(this.histogramMaxTrackBar_ValueChanged);
            // 
            // histogramMinTrackBar
            // 
            this.histogramMinTrackBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.histogramMinTrackBar.AutoSize = false;
            this.histogramMinTrackBar.LargeChange = 1;
            this.histogramMinTrackBar.Location = new Point(83, 190);
            this.histogramMinTrackBar.Name = "histogramMinTrackBar";
            this.histogramMinTrackBar.Size = new Size(589, 20);
            this.histogramMinTrackBar.TabIndex = 24;
            this.histogramMinTrackBar.TickStyle = TickStyle.None;
            this.histogramMinTrackBar.ValueChanged += new EventHandler(this.histogramMinTrackBar_ValueChanged);
            // 
            // label4
            // 
            this.label4.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label4.AutoSize = true;
            this.label4.Location = new Point(4, 226);
            this.label4.Name = "label4";
            this.label4.Size = new Size(27, 13);
            this.label4.TabIndex = 23;
            this.label4.Text = "Max";
            // 
            // label3
            // 
            this.label3.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.label3.AutoSize = true;
            this.label3.Location = new Point(4, 193);
            this.label3.Name = "label3";
            this.label3.Size = new Size(24, 13);
            this.label3.TabIndex = 21;
            this.label3.Text = "Min";
            // 
            // mainHistogramPictureBox
            // 
            this.mainHistogramPictureBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.mainHistogramPictureBox.Location = new Point(7, 33);
            this.mainHistogramPictureBox.Name = "mainHistogramPictureBox";
            this.mainHistogramPictureBox.Size = new Size(665, 151);
            this.mainHistogramPictureBox.TabIndex = 27;
            this.mainHistogramPictureBox.TabStop = false;
            this.mainHistogramPictureBox.Paint += new PaintEventHandler(this.mainHistogramPictureBox_Paint);
            // 
            // histogramMaxPictureBox
            // 
            this.histogramMaxPictureBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.histogramMaxPictureBox.Location = new Point(37, 223);
            this.histogramMaxPictureBox.Name = "histogramMaxPictureBox";
            this.histogramMaxPictureBox.Size = new Size(40, 20);
            this.histogramMaxPictureBox.TabIndex = 22;
            this.histogramMaxPictureBox.TabStop = false;
            // 
            // histogramMinPictureBox
            // 
            this.histogramMinPictureBox.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.histogramMinPictureBox.Location = new Point(37, 190);
            this.histogramMinPictureBox.Name = "histogramMinPictureBox";
            this.histogramMinPictureBox.Size = new Size(40, 20);
            this.histogramMinPictureBox.TabIndex = 20;
            this.histogramMinPictureBox.TabStop = false;
            // 
            // ConfigDemoHistogram
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.histogramBackgroundFiltersComboBox);
            this.Controls.Add(this.mainHistogramPictureBox);
            this.Controls.Add(this.histogramTotalLabel);
            this.Controls.Add(this.histogramMaxTrackBar);
            this.Controls.Add(this.histogramMinTrackBar);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.histogramMaxPictureBox);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.histogramMinPictureBox);
            this.Name = "ConfigDemoHistogram";
            this.Size = new Size(677, 248);
            ((ISupportInitialize)(this.histogramMaxTrackBar)).EndInit();
            ((ISupportInitialize)(this.histogramMinTrackBar)).EndInit();
            ((ISupportInitialize)(this.mainHistogramPictureBox)).EndInit();
            ((ISupportInitialize)(this.histogramMaxPictureBox)).EndInit();
            ((ISupportInitialize)(this.histogramMinPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
