/*
 * Charts the live alert rates of two streaming alert strategies, one bullish and one bearish, in a
 * Windows Forms chart window with a symbol ticker below it. Each strategy has a ConfigManager that
 * subscribes to its alert stream, turns each batch into an alerts-per-second value, and writes it
 * into exponentially smoothed line series and a running share column. A form timer closes one data
 * point per interval. After every batch and tick, the form rebuilds the percent line from the two
 * fast series and adjusts the Y axis. Assigning the Settings object resubscribes both managers and
 * re-registers the chart series, and it is saved to and restored from layout XML with the pinned
 * state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using System.Xml;
using System.Threading;
using CyleNia.MiscSupport;
using System.IO;
using Informacija;
using CyleNia.XML;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Description of CompareCount.
    /// </summary>
    public class CompareCount : Form, ISaveLayout,
        IDemoMode, ICultureListener, ICompareCountMainControl, IChildable,
        IContextMenuStrip, ISnapToGrid, ISupportLimitedMode, ICanConfigure,
        IClearData, IFont, ICanRefreshNow, ISymbolLinkingChannel
    {
        /// <summary>
        /// File name without its directory from the last successful Save As. While it is null, Save
        /// As proposes the FILE_PREFIX phrase followed by "Test".
        /// </summary>
        private string _fileNameSaved;
        /// <summary>
        /// Supplies the login state, the streaming alert manager and the send manager. The same
        /// instance is handed to both ConfigManagers and to the configuration dialog.
        /// </summary>
        private readonly IConnectionMaster _connectionMaster;
        /// <summary>
        /// Phrase nodes under COMPARE_COUNT/PHRASES in the global XML config. They are read once in
        /// the constructor and used for the window title and for this window's own menu texts.
        /// </summary>
        private List<XmlNode> _phrases;
        /// <summary>
        /// Created in the constructor after the first settings are applied.
        /// toolStripMenuItemSymbolLinking_Click shows it as a dialog.
        /// </summary>
        private ISymbolLinkingForOwner _symbolLinking;
        /// <summary>
        /// Shared by every instance and also returned through ISaveLayout.WindowIconCache.
        /// </summary>
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("COMPARE_COUNT");
        /// <summary>
        /// Written into the layout manager's directory by Save as Default.
        /// </summary>
        private const string _defaultFileName = "DEFAULT_CompareCount.WTI";
        /// <summary>
        /// Applied both when a batch arrives and when a point is closed, so live labels and closing
        /// labels use the same shifted clock.
        /// </summary>
        private const double DEMOTIMEDELAY = -20;
        /// <summary>
        /// Point cap for each smoothed line and for the percent line. It starts at 720, and that
        /// value is passed as the fallback when the constructor reads COMPARE_COUNT/MAXCOUNT.
        /// </summary>
        private static int MAXCOUNT = 720;
        /// <summary>
        /// Alerts-per-second ceiling that SetYAxisScale pins the left axis to when both fast series
        /// stay at or below it.
        /// </summary>
        private const double _minYValue = 0.2;
        /// <summary>
        /// The form's working copy of the settings. The setter stores a clone here, and the getter
        /// writes the menu states and both managers' config strings into it before returning
        /// another clone.
        /// </summary>
        private Settings _settings;
        /// <summary>
        /// Taken once at construction and used here only by Save as Default. Other calls fetch
        /// LayoutManager.Instance() again.
        /// </summary>
        private LayoutManager _layoutManager = LayoutManager.Instance();
        /// <summary>
        /// Starts true and is overwritten by Restore. While it is true, title changes are copied to
        /// the parent form and Restore skips setBorders.
        /// </summary>
        private bool _dockPanelMode = true;

        public bool IsChild { get; set; }

        /// <summary>
        /// Passed to LayoutManager.SaveBase as the size to record when the layout is saved.
        /// </summary>
        public Rectangle? ActualSize { get; set; }

        public TIFormType TIFormType { get { return TIFormType.CompareCount; } }

        /// <summary>
        /// Optional hook run with this form before the base layout node is written.
        /// </summary>
        public Action<Form> PreSaveLayoutCode { get; set; }

        /// <summary>
        /// Optional hook run with the new node right after SaveBase, before PINNED and the settings
        /// are added to it.
        /// </summary>
        public Action<Form, XmlNode> SaveLayoutCode { get; set; }

        /// <summary>
        /// Set by the restore rule after Restore has finished with the same node.
        /// </summary>
        public XmlNode RestoredLayout { get; set; }

        /// <summary>
        /// Always returns an empty string. The two strategy configs are reported through
        /// GetStrategyConfigs.
        /// </summary>
        public string GetConfigString()
        {
            return "";
        }

        /// <summary>
        /// Exposes the form's context menu so callers can add to or inspect it.
        /// </summary>
        public ContextMenuStrip MyContextMenuStrip
        {
            get { return this.contextMenuStrip1; }
        }

        /// <summary>
        /// Drives one strategy (bullish or bearish): owns its alert subscription, turns incoming
        /// alerts into a per-second rate and feeds that rate to each registered smoothed series and
        /// to one cumulative share series.
        /// </summary>
        private class ConfigManager
        {
            /// <summary>
            /// The owning form. It is called back with CheckMinMax after every batch and close, and
            /// with CheckWindowName after a provider reports its config.
            /// </summary>
            private readonly ICompareCountMainControl _mainControl;
            /// <summary>
            /// The owning form. Its InvokeRequired and Invoke move stream callbacks onto the UI
            /// thread, and the data handler casts it back to CompareCount to reach the ticker and
            /// both managers.
            /// </summary>
            private readonly Control _invoker;
            private readonly IConnectionMaster _connectionMaster;
            /// <summary>
            /// Current subscription, replaced only through the Settings setter. It is public so
            /// either manager's data handler can compare a batch's source with the bull and bear
            /// providers and choose the ticker color.
            /// </summary>
            public StreamingAlerts _dataProvider;
            /// <summary>
            /// Registered smoothed series. Index 0 is the fast series and holds the legend text; a
            /// slow series follows at index 1 when two lines are shown.
            /// </summary>
            private readonly List<SeriesDescription> _all_EMASeries = new List<SeriesDescription>();
            /// <summary>
            /// Rate of the still-open point, summed over the batches of the current interval.
            /// StartNewDataPoint and ResetSeries set it back to 0.
            /// </summary>
            private double _recentCount = 0.0;
            /// <summary>
            /// Config string of this strategy. The Settings setter sets it, and the provider's
            /// reported Config later replaces it.
            /// </summary>
            private string _settings;
            /// <summary>
            /// Share column in the second chart area. It stays null until SetSumSeries, and
            /// UpdateSumSeries does nothing while it is null.
            /// </summary>
            private Series SumSeries;
            /// <summary>
            /// Interval length in seconds. It is the same value the form uses for the timer and
            /// serves as the divisor that turns a batch count into a rate.
            /// </summary>
            private int _secondsPerDataPoint;

            /// <summary>
            /// Stores references only. Nothing streams and no series is updated until Settings is
            /// assigned and Add registers a series.
            /// </summary>
            public ConfigManager(Control invoker, IConnectionMaster connectionMaster, ICompareCountMainControl mainControl)
            {
                this._invoker = invoker;
                this._connectionMaster = connectionMaster;
                this._mainControl = mainControl;
            }

            /// <summary>
            /// Runs for every batch of alerts. The rate for the current data point builds up in
            /// _recentCount until StartNewDataPoint closes the point and resets it. Only what this
            /// batch adds goes to the share series, so it counts each alert once.
            /// </summary>
            private void dataProvider_StreamingAlertsData(List<RowData> data, StreamingAlerts source)
            {
                try
                {
                    DateTime currentTime = ServerFormats.Now;
                    // Demo logins plot against a clock shifted DEMOTIMEDELAY minutes, so 20
                    // minutes behind the server.
                    if (_connectionMaster.LoginManager.IsDemo)
                    {
                        currentTime = currentTime.AddMinutes(DEMOTIMEDELAY);
                    }

                    // Batches can arrive off the UI thread. Invoke blocks the streaming thread
                    // until the chart update has run on the UI thread, and the re-entered call
                    // computes its own time again.
                    if (_invoker.InvokeRequired)
                    {
                        _invoker.Invoke((MethodInvoker)delegate ()
                        {
                            this.dataProvider_StreamingAlertsData(data, source);
                        });
                    }
                    else if (source == this._dataProvider)
                    {
                        // Batches from a provider this manager has already replaced fail the
                        // source check above and are dropped. n counts only the live rows of this
                        // batch.
                        int n = 0;
                        // The invoker is the owning CompareCount. The cast gives access to its
                        // ticker and to both managers' providers, which decide the color of each
                        // row.
                        CompareCount symbolRecevier = (CompareCount)_invoker;
                        bool postSymbolsToTable = true;
                        if(symbolRecevier == null)
                        {
                            postSymbolsToTable = false;
                        }
                        foreach (RowData row in data)
                        {
                            // Historical rows are left out of the rate, but they still go to the
                            // ticker and still move currentTime.
                            if (row.GetAsString("HISTORICAL", "") != "1")
                            {
                                n++;
                            }

                            if (postSymbolsToTable)
                            {
                                // Bear rows go to the ticker in red and bull rows in green, each
                                // with that provider's Config. A row from neither provider is not
                                // posted.
                                if (source == symbolRecevier._bearishSeries._dataProvider)
                                {
                                    symbolRecevier.tickerSymbol1.addSymbol(symbolRecevier._bearishSeries._dataProvider.Config, row, Color.Red);

                                }
                                else if(source == symbolRecevier._bullishSeries._dataProvider)
                                {
                                    symbolRecevier.tickerSymbol1.addSymbol(symbolRecevier._bullishSeries._dataProvider.Config, row, Color.Green);
                                }
                            }

                            // The time of the last row that has one labels the point; with no row
                            // times, the server clock is used.
                            DateTime? time = CommonAlertFields.GetTime(row);
                            if (time.HasValue)
                            {
                                currentTime = time.Value;
                            }
                        }

                        // Kept so that only the increase from this batch, not the whole interval's
                        // running rate, reaches the share column.
                        double previousCount = _recentCount;
                        // Turns the batch count into alerts per second for the interval, with the
                        // divisor never below 5. Example: 12 alerts with 10 s per point add 1.2;
                        // the same 12 with 2 s per point add 12 / 5 = 2.4.
                        if (_secondsPerDataPoint >= 5)
                        {
                            _recentCount += n / (double)_secondsPerDataPoint;
                        }
                        else
                        {
                            _recentCount += n / 5.0;
                        }

                        // Values this small are snapped to zero, and UpdateSumSeries then skips
                        // them.
                        if (_recentCount <= 0.01)
                        {
                            // Example: with 300 s per point, one alert in a fresh interval adds 1
                            // / 300 ≈ 0.0033, so the rate falls back to 0 and the share column
                            // gains nothing.
                            _recentCount = 0.0;
                        }

                        foreach (var series in _all_EMASeries)
                        {
                            // freeze is false, so the open last point is rewritten in place and no
                            // new point is added.
                            series.UpdateLastPoint(_recentCount, currentTime, false);
                        }

                        UpdateSumSeries(_recentCount - previousCount);

                        // The smoothed series now hold the new last value, so the percent line and
                        // the Y-axis maximum are recomputed from it.
                        this._mainControl.CheckMinMax();
                    }
                }
                catch (Exception err)
                {
                    // Any exception ends the handler here. Rows after a failing one are not
                    // processed, and the error does not reach the thread that delivered the batch.
                    err.ToString();
                }
            }

            /// <summary>
            /// The first assignment is replaced straight away; the chart's own series is what gets
            /// updated. An empty series is seeded with a tiny value so that point 0 exists for
            /// UpdateSumSeries to add to.
            /// </summary>
            public void SetSumSeries(Series series)
            {
                SumSeries = new Series();
                SumSeries = series;
                if (SumSeries.Points.Count == 0)
                {
                    SumSeries.Points.AddY(0.0001); // Start at an arbitrary Y value that we'll chage later
                }
            }

            /// <summary>
            /// Keeps one running total in point 0 of the share series. The two share series are
            /// stacked to 100 %, so the bar shows each strategy's share of the totals.
            /// </summary>
            private void UpdateSumSeries(double recentCount)
            {
                // A zero increment changes nothing, and that includes a batch whose rate was
                // snapped back to 0.
                if (SumSeries == null || SumSeries.Points == null || recentCount == 0.0)
                {
                    return;
                }
                
                // Reached only when the points were removed after SetSumSeries seeded the series.
                // The first increment then becomes point 0 on its own.
                if(SumSeries.Points.Count == 0)
                {
                    SumSeries.Points.AddY(recentCount);
                    return;
                }

                // Example: point 0 at 3.5 and an increment of 0.4 give 3.9. The 100 % stacked
                // columns then recompute both shares from the two series' point 0.
                double newY = SumSeries.Points[0].YValues[0] + recentCount;
                double[] newYArray = { newY };
                SumSeries.Points[0].YValues = newYArray;
            }

            /// <summary>
            /// Called on each timer tick. It closes the open point (freeze = true) with the
            /// interval's final rate, then resets the rate. The reset must come after CheckMinMax
            /// so the percent line sees the final value. The share series already holds the
            /// interval's rate, added batch by batch.
            /// </summary>
            public void StartNewDataPoint()
            {
                // Same demo shift as the data handler, so the closing label uses the same clock as
                // the labels written during the interval.
                DateTime currentTime = ServerFormats.Now;
                if (_connectionMaster.LoginManager.IsDemo)
                {
                    currentTime = currentTime.AddMinutes(DEMOTIMEDELAY);
                }
                // With freeze true, each series keeps this value as its previous smoothed value
                // and raises its previous weight. The next update then appends a new point.
                foreach (var series in _all_EMASeries)
                {
                    series.UpdateLastPoint(_recentCount, currentTime, true);
                }

                this._mainControl.CheckMinMax();
                _recentCount = 0.0;
            }

            /// <summary>
            /// The provider reports its config and window name. The name becomes the legend text,
            /// and the window title is rebuilt from it.
            /// </summary>
            private void dataProvider_StreamingAlertsConfig(StreamingAlerts source)
            {
                // Same marshalling as the data handler. The re-entered call runs on the UI thread
                // and takes the else branch.
                if (this._invoker.InvokeRequired)
                {
                    this._invoker.Invoke((MethodInvoker)delegate ()
                    {
                        this.dataProvider_StreamingAlertsConfig(source);
                    });
                }
                else if (source == this._dataProvider)
                {
                    // The provider's reported Config replaces the string used to subscribe, so
                    // CompareCount's Settings getter and GetStrategyConfigs pick up this form of
                    // it.
                    this._settings = source.Config;
                    this.LegendText = source.WindowName;
                    this._mainControl.CheckWindowName();
                }
            }

            /// <summary>
            /// Only the first registered series, the fast one, carries the strategy name in the
            /// legend. The others keep "" and stay hidden from the legend.
            /// </summary>
            public string LegendText
            {
                get
                {
                    // Returns null before any series is registered, and UpdateWindowTitle then
                    // keeps the phrase title.
                    if (this._all_EMASeries.Count == 0)
                        return null;
                    return this._all_EMASeries[0].LegendText;
                }
                private set
                {
                    // With no series registered, the new name is discarded.
                    if (this._all_EMASeries.Count > 0)
                        this._all_EMASeries[0].LegendText = value;
                }
            }

            public string Settings
            {
                get { return this._settings; }
                // The old provider is stopped and both handlers are removed before a new one is
                // subscribed, so one manager never listens to two streams. Setting null only tears
                // down, which is what closing the form does.
                set
                {
                    this._settings = value;
                    if (null != this._dataProvider)
                    {
                        // The old provider is stopped before its handlers are removed and before
                        // the replacement is requested.
                        this._dataProvider.Stop();
                        this._dataProvider.StreamingAlertsConfig -= this.dataProvider_StreamingAlertsConfig;
                        this._dataProvider.StreamingAlertsData -= this.dataProvider_StreamingAlertsData;
                        this._dataProvider = null;
                    }
                    if (null == value)
                    {
                        this._dataProvider = null;
                    }
                    else
                    {
                        this._dataProvider = this._connectionMaster.StreamingAlertsManager.GetAlerts(this._settings, true);
                        this._dataProvider.StreamingAlertsConfig += this.dataProvider_StreamingAlertsConfig;
                        this._dataProvider.StreamingAlertsData += this.dataProvider_StreamingAlertsData;
                        // Start runs only after both handlers are attached, so the first config
                        // report and batch are handled.
                        this._dataProvider.Start();
                    }
                }
            }

            /// <summary>
            /// Forgets the registered series and their smoothing state but leaves their points. The
            /// points are cleared by Add or by the form, and SumSeries is not touched here.
            /// </summary>
            public void ResetSeries()
            {
                this._all_EMASeries.Clear();
                _recentCount = 0.0;
            }

            /// <summary>
            /// The seconds-per-point value applies to the whole manager, so the last Add sets it.
            /// The series is emptied, so registering restarts its history.
            /// </summary>
            public void Add(Series series, double recentWeight, int secondsPerDataPoint)
            {
                _secondsPerDataPoint = secondsPerDataPoint;
                this._all_EMASeries.Add(new SeriesDescription(series, recentWeight));
                series.Points.Clear();
            }

            /// <summary>
            /// One exponentially smoothed series. RecentWeight is the share the newest interval
            /// gets; _previousCountWeight grows toward 1 as closed points pile up.
            /// </summary>
            public class SeriesDescription
            {
                public Series Series { get; private set; }
                public double RecentWeight { get; private set; }
                
                /// <summary>
                /// Smoothed value of the last closed point. It is blended with each new rate until
                /// the next close.
                /// </summary>
                private double _previousCount = 0.0;
                /// <summary>
                /// Total weight behind _previousCount. It is 0 until the first close, which is why
                /// the first point equals the raw rate.
                /// </summary>
                private double _previousCountWeight = 0.0;
                /// <summary>
                /// True while the current interval already has its own point, so further updates
                /// overwrite it instead of appending.
                /// </summary>
                private bool _recentHasBeenCreated = false;
                public string LegendText
                {
                    get
                    {
                        return this.Series.LegendText;
                    }
                    set
                    {
                        this.Series.LegendText = value;
                        this.Series.IsVisibleInLegend = value != "";
                    }
                }

                /// <summary>
                /// Setting the legend text to "" here also hides the chart series from the legend
                /// until the manager names it.
                /// </summary>
                public SeriesDescription(Series series, double recentWeight)
                {
                    Series = series;
                    RecentWeight = recentWeight;
                    LegendText = "";
                }

                public void UpdateLastPoint(double recentCount, DateTime time, bool freeze)
                {
                    
                    // A series without a points collection is left alone, and its smoothing state
                    // does not advance.
                    if (Series.Points == null)
                    {
                        return;
                    }

                    // Weighted mean of this interval's rate and the last closed value. Example
                    // with RecentWeight 0.2: on the first point the previous weight is 0, so the
                    // result is just the rate. Once the previous weight is 0.2, a rate of 3 after
                    // a closed value of 1 gives (0.6 + 0.2) / 0.4 = 2.
                    double newYAxis = recentCount * this.RecentWeight + this._previousCount * this._previousCountWeight;
                    // RecentWeight must be above 0 here. With both weights at 0, this division
                    // yields NaN.
                    newYAxis = newYAxis / (this.RecentWeight + this._previousCountWeight);

                    double[] newYArray = { newYAxis };

                    // After the first update of an interval the last point is overwritten, marked
                    // with Tag 0. The first update appends a new point marked with Tag 1.
                    // UpdatePercentSeries reads these tags.
                    if (this._recentHasBeenCreated)
                    {
                        // If the points were cleared in the middle of an interval, the update
                        // returns before the freeze step below, so the smoothing state is left
                        // unchanged.
                        if (this.Series.Points.Count != 0)
                        {
                            this.Series.Points[this.Series.Points.Count - 1].YValues = newYArray;
                            this.Series.Points[this.Series.Points.Count - 1].Tag = 0;
                            // The label takes the time of the newest update, so a closed point
                            // ends up showing the time of the tick that closed it.
                            this.Series.Points[this.Series.Points.Count - 1].AxisLabel = time.ToString(GuiEnvironment.AlertTimeShortFormat);
                        }
                        else
                            return;
                    }
                    else
                    {
                        // The history is capped at MAXCOUNT points, and the oldest point is
                        // dropped before appending.
                        if (this.Series.Points.Count == MAXCOUNT)
                        {
                            // Example: with MAXCOUNT 720 and 10 s per point, about two hours of
                            // history stays on the chart.
                            this.Series.Points.RemoveAt(0);
                        }
                        this.Series.Points.Add(newYArray);
                        this.Series.Points[this.Series.Points.Count - 1].Tag = 1;
                        this.Series.Points[this.Series.Points.Count - 1].AxisLabel = time.ToString(GuiEnvironment.AlertTimeShortFormat);
                        // A line needs two points, so a lone point is drawn as a marker.
                        if (this.Series.Points.Count == 1)
                        {
                            this.Series.ChartType = SeriesChartType.Point;
                        }
                        else
                        {
                            this.Series.ChartType = SeriesChartType.Line;
                        }
                    }

                    // Closing the interval. The next update starts a new point, and the previous
                    // weight becomes 1 − (1 − w)(1 − RecentWeight). Example with RecentWeight 0.2:
                    // 0 → 0.2 → 0.36 → 0.488.
                    if (freeze == true)
                    {
                        // Only a freeze lets the next update append. Every other update leaves the
                        // flag set, so a second batch in the same interval overwrites the point.
                        this._recentHasBeenCreated = false;
                        this._previousCount = newYAxis;
                        double temp = 1.0 - this._previousCountWeight;
                        temp *= 1.0 - this.RecentWeight;
                        this._previousCountWeight = 1.0 - temp;
                    }
                    else
                        this._recentHasBeenCreated = true;
                }
            }
        }

        /// <summary>
        /// Order matters here. Both managers must exist before Settings is assigned, because the
        /// setter drives them. ChartColorTheme reads _settings, so it runs after that assignment.
        /// </summary>
        public CompareCount(IConnectionMaster connectionMaster)
        {
            // Captures the global limited-mode flag at creation. The LimitedMode property can
            // change it later.
            this._limitedMode = GuiEnvironment.LimitedMode;
            this._connectionMaster = connectionMaster;
            
            // Controls must exist before the font, chart settings and managers touch them.
            this.InitializeComponent();

            // Applies the global font to the menu and ticker and sizes the ticker from it.
            selectTheFont();

            this._phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMPARE_COUNT"), "PHRASES");
            // MAXCOUNT is static, so the configured value applies to every instance and to the
            // percent series as well.
            MAXCOUNT = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMPARE_COUNT"), "MAXCOUNT"), "VALUE", MAXCOUNT);

            // Borrows the menu image from the SaveToCloud icon cache.
            saveToCloudToolStripMenuItem.Image = (Image)SaveToCloud.WindowIconCache.MenuImage;

            // Invoke from the streaming threads needs a window handle, so one is created before
            // any subscription starts.
            if (!IsHandleCreated) CreateHandle();
            WindowIconCache.SetIcon(this, false);
            // Gives the ticker a back reference to this form.
            tickerSymbol1.CompareCountOwner = this;

            this._bullishSeries = new ConfigManager(this, connectionMaster, this);
            this._bearishSeries = new ConfigManager(this, connectionMaster, this);
            // Applies Settings.DecentSample() at once, which starts both subscriptions and
            // registers the series. For windows rebuilt from a layout, Restore later loads and
            // reapplies the saved settings.
            this.Settings = Settings.DecentSample();
            _symbolLinking = new SymbolLinking(this);
            // Colors follow the isDark flag of the settings just applied.
            this.ChartColorTheme();

            this.UpdateWindowTitle();
            // Enables a horizontal cursor that selects a range to zoom into, with an inside
            // scrollbar for moving through the history while zoomed.
            this.chart1.ChartAreas[0].CursorX.AutoScroll = true;
            this.chart1.ChartAreas[0].CursorX.IsUserSelectionEnabled = true;
            this.chart1.ChartAreas[0].CursorX.IsUserEnabled = true;
            this.chart1.ChartAreas[0].AxisX.ScrollBar.BackColor = Color.White;
            this.chart1.ChartAreas[0].AxisX.ScrollBar.ButtonColor = Color.FromArgb(224, 224, 224);
            this.chart1.ChartAreas[0].AxisX.ScrollBar.LineColor = Color.Black;
            this.chart1.ChartAreas[0].AxisX.ScrollBar.IsPositionedInside = true;
            // The left axis carries the smoothed rates, and the percent line uses the secondary
            // axis on the right.
            this.chart1.ChartAreas[0].AxisY.Title = "Alerts/Sec";
            // All four display items share one handler. None of them has its own Click handler in
            // InitializeComponent.
            this.showBothToolStripMenuItem.Click += this.showPlots_Click;
            this.showPointsToolStripMenuItem.Click += this.showPlots_Click;
            this.showPercentToolStripMenuItem.Click += this.showPlots_Click;
            this.showLegendToolStripMenuItem.Click += this.showPlots_Click;
            // Adds the shared extra menu items meant for every window or for this window type,
            // leaving out the symbol-specific ones.
            this.AddExtraMenuItems(GuiEnvironment.GetExtraMenuItems().Where(x => (x.TIFormType == TIFormType.All || x.TIFormType == TIFormType.CompareCount) && !x.IsSymbolSpecific).ToList(), this.contextMenuStrip1.Items);
            
            // Snapping follows the global setting at creation and is changed later through
            // SetSnapToGrid.
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
        }

        /// <summary>
        /// Series indices are as built in InitializeComponent: 0 and 1 bull fast and slow, 2 and 3
        /// bear fast and slow, 4 and 5 the share bar, 6 the percent line.
        /// </summary>
        private void ChartColorTheme()
        {
            // Dark mode paints the chart and main area dark gray with white text and gray lines.
            // The share area stays transparent in both modes.
            if(this._settings.isDark)
            {
                this.chart1.BackColor = Color.FromArgb(37, 37, 37);

                this.chart1.ChartAreas[0].AxisX.LabelStyle.ForeColor = Color.White;
                this.chart1.ChartAreas[0].AxisX.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisX.MajorGrid.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisX.MajorTickMark.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisX.MinorGrid.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisX.MinorTickMark.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisX.TitleForeColor = Color.White;

                this.chart1.ChartAreas[0].AxisX2.LabelStyle.ForeColor = Color.White;
                this.chart1.ChartAreas[0].AxisX2.MajorGrid.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisX2.MajorTickMark.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisX2.MinorGrid.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisX2.MinorTickMark.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisX2.TitleForeColor = Color.White;

                this.chart1.ChartAreas[0].AxisY.LabelStyle.ForeColor = Color.White;
                this.chart1.ChartAreas[0].AxisY.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisY.MajorGrid.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisY.MajorTickMark.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisY.MinorGrid.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisY.MinorTickMark.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisY.TitleForeColor = Color.White;

                this.chart1.ChartAreas[0].AxisY2.LabelStyle.ForeColor = Color.White;
                this.chart1.ChartAreas[0].AxisY2.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisY2.MajorGrid.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisY2.MajorTickMark.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisY2.MinorGrid.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisY2.MinorTickMark.LineColor = Color.Gray;
                this.chart1.ChartAreas[0].AxisY2.TitleForeColor = Color.White;

                this.chart1.ChartAreas[0].BackColor = Color.FromArgb(37, 37, 37);
                this.chart1.ChartAreas[0].BorderColor = Color.Gray;

                // Area 1 holds the share columns and stays transparent, so the chart background
                // shows through.
                this.chart1.ChartAreas[1].BackColor = Color.Transparent;
                this.chart1.ChartAreas[1].BorderColor = Color.Gray;

                this.chart1.Legends[0].ForeColor = Color.White;

                this.chart1.Series[0].LabelBackColor = Color.FromArgb(37, 37, 37);
                this.chart1.Series[0].LabelForeColor = Color.White;

                this.chart1.Series[1].LabelBackColor = Color.FromArgb(37, 37, 37);
                this.chart1.Series[1].LabelForeColor = Color.White;

                this.chart1.Series[2].LabelBackColor = Color.FromArgb(37, 37, 37);
                this.chart1.Series[2].LabelForeColor = Color.White;

                this.chart1.Series[3].LabelBackColor = Color.FromArgb(37, 37, 37);
                this.chart1.Series[3].LabelForeColor = Color.White;

                // The share columns show their values as labels, so a transparent label background
                // keeps the columns visible behind the text.
                this.chart1.Series[4].LabelBackColor = Color.Transparent;
                this.chart1.Series[4].LabelForeColor = Color.White;

                this.chart1.Series[5].LabelBackColor = Color.Transparent;
                this.chart1.Series[5].LabelForeColor = Color.White;

                this.chart1.Series[6].BorderColor = Color.Gray;
                this.chart1.Series[6].LabelBackColor = Color.Transparent;
                this.chart1.Series[6].LabelForeColor = Color.White;
            }
            else
            {
                this.chart1.BackColor = Color.White;

                this.chart1.ChartAreas[0].AxisX.LabelStyle.ForeColor = Color.Black;
                this.chart1.ChartAreas[0].AxisX.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisX.MajorGrid.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisX.MajorTickMark.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisX.MinorGrid.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisX.MinorTickMark.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisX.TitleForeColor = Color.Black;

                this.chart1.ChartAreas[0].AxisX2.LabelStyle.ForeColor = Color.Black;
                this.chart1.ChartAreas[0].AxisX2.MajorGrid.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisX2.MajorTickMark.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisX2.MinorGrid.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisX2.MinorTickMark.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisX2.TitleForeColor = Color.Black;

                this.chart1.ChartAreas[0].AxisY.LabelStyle.ForeColor = Color.Black;
                this.chart1.ChartAreas[0].AxisY.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisY.MajorGrid.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisY.MajorTickMark.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisY.MinorGrid.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisY.MinorTickMark.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisY.TitleForeColor = Color.Black;

                this.chart1.ChartAreas[0].AxisY2.LabelStyle.ForeColor = Color.Black;
                this.chart1.ChartAreas[0].AxisY2.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisY2.MajorGrid.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisY2.MajorTickMark.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisY2.MinorGrid.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisY2.MinorTickMark.LineColor = Color.Black;
                this.chart1.ChartAreas[0].AxisY2.TitleForeColor = Color.Black;

                // In light mode the main area is transparent, so the chart's white background
                // shows through.
                this.chart1.ChartAreas[0].BackColor = Color.Transparent;
                this.chart1.ChartAreas[0].BorderColor = Color.Black;

                this.chart1.ChartAreas[1].BackColor = Color.Transparent;
                this.chart1.ChartAreas[1].BorderColor = Color.Black;

                this.chart1.Legends[0].ForeColor = Color.Black;

                this.chart1.Series[0].LabelBackColor = Color.Transparent;
                this.chart1.Series[0].LabelForeColor = Color.Black;

                this.chart1.Series[1].LabelBackColor = Color.Transparent;
                this.chart1.Series[1].LabelForeColor = Color.Black;

                this.chart1.Series[2].LabelBackColor = Color.Transparent;
                this.chart1.Series[2].LabelForeColor = Color.Black;

                this.chart1.Series[3].LabelBackColor = Color.Transparent;
                this.chart1.Series[3].LabelForeColor = Color.Black;

                this.chart1.Series[4].LabelBackColor = Color.Transparent;
                this.chart1.Series[4].LabelForeColor = Color.Black;

                this.chart1.Series[5].LabelBackColor = Color.Transparent;
                this.chart1.Series[5].LabelForeColor = Color.Black;

                this.chart1.Series[6].BorderColor = Color.Black;
                this.chart1.Series[6].LabelBackColor = Color.Transparent;
                this.chart1.Series[6].LabelForeColor = Color.Black;
            }
        }

        /// <summary>
        /// The bull manager drives series 0, 1 and share series 4, and the bear manager drives 2, 3
        /// and 5. Both are created in the constructor before Settings is first assigned.
        /// </summary>
        private ConfigManager _bullishSeries;
        private ConfigManager _bearishSeries;

        /// <summary>
        /// Together with AddExtraMenuItem, this walks nested drop-downs level by level so the whole
        /// tree is copied.
        /// </summary>
        private void AddExtraMenuItems(List<TIToolStripMenuItem> menuItems, ToolStripItemCollection into)
        {
            foreach (var i in menuItems)
            {
                AddExtraMenuItem(i, into);
            }
        }

        private void AddExtraMenuItem(TIToolStripMenuItem menuItemTemplate, ToolStripItemCollection into)
        {
            // Cloned so that this window has its own item. The clone's click calls its ClickedCode
            // with this form as the target.
            var childMenu = menuItemTemplate.Clone();
            childMenu.Click += this.menuItem_Click;
            into.Add(childMenu);

            // Children are read from the template, not the clone, and are added to the clone's
            // drop-down.
            if (menuItemTemplate.HasDropDownItems)
                AddExtraMenuItems(menuItemTemplate.DropDownItems.Cast<TIToolStripMenuItem>().ToList(), childMenu.DropDownItems);
        }

        private void menuItem_Click(object sender, EventArgs e)
        {
            var item = sender as TIToolStripMenuItem;
            if (item != null)
            {
                // Items of other types are ignored.
                item.ClickedCode(item, this);
            }
        }

        private void UpdateWindowTitle()
        {
            // The strategy names replace the phrase title only when both are known and not empty.
            string baseTitle = XmlHelper.PropertyForCulture(XmlHelper.Node(this._phrases, "WINDOW_TITLE"), "TEXT", "***");

            string bullLT = _bullishSeries.LegendText;
            string bearLT = _bearishSeries.LegendText;

            if (bullLT != null && bearLT != null && bullLT != "" && bearLT != "")
            {
                baseTitle = bullLT + " vs. " + bearLT;
            }

            if (_connectionMaster.LoginManager.IsDemo)
            {
                // Demo logins get the common disclaimer appended to the title.
                baseTitle += XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES"), "DEMO_DISCLAIMER"), "TEXT", "***");
                // Cloud saving is turned off for demo logins.
                saveToCloudToolStripMenuItem.Enabled = false;
            }
            else
            {
                saveToCloudToolStripMenuItem.Enabled = true;
            }

            this.Text = baseTitle;

            // Menu phrases shared with alert windows come from ALERT_WINDOW; the display and cloud
            // phrases come from this window's own node.
            List<XmlNode> phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "PHRASES");
            this.toolStripMenuItemConfigure.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "CONFIGURE"), "TEXT", "***");
            this.toolStripMenuItemDuplicate.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "DUPLICATE"), "TEXT", "***");
            this.toolStripMenuItemClear.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "CLEAR"), "TEXT", "***");
            this.toolStripMenuItemSaveAs.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "SAVE_AS"), "TEXT", "***");
            this.saveAsDefaultToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "SAVE_AS_DEFAULT"), "TEXT", "***");
            this.showPercentToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_PERCENT"), "TEXT", "***");
            this.showPointsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_POINTS"), "TEXT", "***");
            this.showBothToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_BOTH"), "TEXT", "***");
            this.showLegendToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SHOW_LEGEND"), "TEXT", "***");
            this.darkBackgroundToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "DARK_BACKGROUND"), "TEXT", "***");

            // A phrase of "---" hides the menu item instead of naming it.
            if (XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_TO_CLOUD"), "TEXT", "***") == "---")
                this.saveToCloudToolStripMenuItem.Visible = false;
            else
                this.saveToCloudToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_TO_CLOUD"), "TEXT", "***");

            if (XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SMALL_BORDERS"), "TEXT", "***") == "---")
                this.smallBordersToolStripMenuItem.Visible = false;
            else
                this.smallBordersToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SMALL_BORDERS"), "TEXT", "***");

            // The percent legend and the right-axis title use the bull name. With no name yet,
            // they read just "% ".
            this.chart1.Series["Percent"].LegendText = "% " + bullLT;
            this.chart1.ChartAreas[0].AxisY2.Title = this.chart1.Series["Percent"].LegendText;

            // Global menu hiding is applied after all texts and visibility flags above are set.
            GuiEnvironment.HideMenuItems(this.contextMenuStrip1.Items);
        }

        /// <summary>
        /// Demo state changes both the title disclaimer and whether cloud saving is enabled.
        /// </summary>
        void IDemoMode.OnDemoModeChanged()
        {
            UpdateWindowTitle();
        }

        /// <summary>
        /// Every phrase-based text is read again in the new culture.
        /// </summary>
        void ICultureListener.CultureChanged()
        {
            UpdateWindowTitle();
        }

        /// <summary>
        /// The getter copies the current menu states into _settings and returns a copy. Changing
        /// the returned object does not change this window.
        /// </summary>
        public Settings Settings
        {
            get
            {
                // Config strings come from the managers, which may hold the form the providers
                // reported back.
                this._settings.BearConfigString = this._bearishSeries.Settings;
                this._settings.BullConfigString = this._bullishSeries.Settings;
                this._settings.showBoth = showBothToolStripMenuItem.Checked;
                this._settings.showPercent = showPercentToolStripMenuItem.Checked;
                this._settings.showPoints = showPointsToolStripMenuItem.Checked;
                this._settings.smallBorders = smallBordersToolStripMenuItem.Checked;
                this._settings.showLegend = showLegendToolStripMenuItem.Checked;
                this._settings.isDark = darkBackgroundToolStripMenuItem.Checked;
                return this._settings.Clone();
            }
            set
            {
                // Applying settings rebuilds both managers. Each resubscribes, clears its series,
                // registers the fast series, and then the share series is registered. The slow
                // series are registered only when two lines are shown.
                this._settings = value.Clone();
                this.smallBordersToolStripMenuItem.Checked = this._settings.smallBorders;
                this.darkBackgroundToolStripMenuItem.Checked = this._settings.isDark;
                this.showPointsToolStripMenuItem.Checked = this._settings.showPoints;
                this.showBothToolStripMenuItem.Checked = this._settings.showBoth;
                this.showPercentToolStripMenuItem.Checked = this._settings.showPercent;
                this.showLegendToolStripMenuItem.Checked = this._settings.showLegend;
                this._bullishSeries.Settings = this._settings.BullConfigString;
                this._bullishSeries.ResetSeries();
                this._bullishSeries.Add(this.chart1.Series[0], this._settings.FastRecentWeight, this._settings.SecondsPerDataPoint);
                // SetSumSeries seeds the share column only when it is empty. Otherwise the running
                // totals carry over a settings change that does not clear points.
                this._bullishSeries.SetSumSeries(this.chart1.Series[4]);

                this._bearishSeries.Settings = this._settings.BearConfigString;
                this._bearishSeries.ResetSeries();
                this._bearishSeries.Add(this.chart1.Series[2], this._settings.FastRecentWeight, this._settings.SecondsPerDataPoint);
                this._bearishSeries.SetSumSeries(this.chart1.Series[5]);

                // SecondsPerDataPoint is in seconds; one tick closes one data point.
                this.timer1.Interval = this._settings.SecondsPerDataPoint * 1000;
                // Example: 10 s per point gives 10000 ms. SecondsPerDataPoint must be at least 1
                // here, because a Timer rejects an interval of 0.
                if (this._settings.ShowOneLine)
                {
                    // With one line, the slow series are emptied and stay unregistered, so nothing
                    // refills them.
                    this.chart1.Series[1].Points.Clear();
                    this.chart1.Series[3].Points.Clear();
                }
                else
                {
                    // Registering a slow series last also re-sets each manager's seconds per point
                    // to the same value.
                    this._bullishSeries.Add(this.chart1.Series[1], this._settings.SlowRecentWeight, this._settings.SecondsPerDataPoint);
                    this._bearishSeries.Add(this.chart1.Series[3], this._settings.SlowRecentWeight, this._settings.SecondsPerDataPoint);
                }
            }
        }

        private void CompareCount_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The timer is stopped first so no tick runs while the subscriptions are being torn
            // down.
            if(this.timer1 != null)
                this.timer1.Stop();
            // Null settings stop both providers and detach their handlers, so no batch arrives
            // after the form closes.
            this._bullishSeries.Settings = null;
            this._bearishSeries.Settings = null;
            foreach (Series series in this.chart1.Series) series.Points.Clear();

            // Detaches the layout manager's opening handler from this menu.
            this.contextMenuStrip1.Opening -= LayoutManager.Instance().contextMenuStrip_Opening;
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Both managers close their points in the same tick, so each fast series gains one
            // point per tick and the two stay comparable for the percent line.
            this._bullishSeries.StartNewDataPoint();
            this._bearishSeries.StartNewDataPoint();
            // Auto-scrolling happens only while the view is within one view width of the newest
            // point. A user who has scrolled back further stays where they are.
            if ((this.chart1.ChartAreas[0].AxisX.ScrollBar.IsVisible) && (this.chart1.Series[0].Points.Count > 0) &&
                (this.chart1.Series[0].Points.Count - this.chart1.ChartAreas[0].AxisX.ScaleView.Position <= this.chart1.ChartAreas[0].AxisX.ScaleView.Size))
            {
                // Example: 100 points, view size 30 and position 75 give 100 − 75 = 25 ≤ 30, so
                // the view moves to ViewMaximum − 30 and keeps the newest point in sight.
                this.chart1.ChartAreas[0].AxisX.ScaleView.Position = this.chart1.ChartAreas[0].AxisX.ScaleView.ViewMaximum - this.chart1.ChartAreas[0].AxisX.ScaleView.Size;
            }
        }

        /// <summary>
        /// Keeps the percent line at bull fast / (bull fast + bear fast) × 100, using the last
        /// points. Example: 1.5 and 0.5 give 75. When both are 0 it shows 50.
        /// </summary>
        private void UpdatePercentSeries()
        {
            // Nothing is computed until both fast series have at least one point.
            if (chart1.Disposing || chart1.Series.Count == 0 || chart1.Series[0].Points.Count == 0 || chart1.Series[2].Points.Count == 0)
            {
                return;
            }

            // Both fast series must hold the same number of points, and their last points must be
            // in the same state: both newly added or both rewritten.
            if (chart1.Series[0].Points.Count != chart1.Series[2].Points.Count)
            {
                return;
            }

            //Make sure the last points in both series are at the same time 
            if (!Convert.ToBoolean(chart1.Series[0].Points[chart1.Series[0].Points.Count - 1].Tag) != !Convert.ToBoolean(chart1.Series[2].Points[chart1.Series[0].Points.Count - 1].Tag))
            {
                return;
            }

            // Example: rates of 0.3 and 0.9 give 0.3 / 1.2 × 100 = 25.
            double percent = 0;
            double both = 0;

            double[] yValues = chart1.Series[0].Points[chart1.Series[0].Points.Count - 1].YValues;
            double[] yValues2 = chart1.Series[2].Points[chart1.Series[2].Points.Count - 1].YValues;

            both = yValues[0] + yValues2[0];

            if (both == 0)
            {
                percent = 50;
            }
            else
            {
                percent = (yValues[0] / both) * 100;
            }

            double[] pValue = { percent };

            // Tag 0 on the last bull point means that point was rewritten, so the last percent
            // point is rewritten too. Otherwise a new percent point is added, capped at MAXCOUNT
            // like the other series.
            if (!Convert.ToBoolean(this.chart1.Series[0].Points[chart1.Series[0].Points.Count - 1].Tag) && this.chart1.Series["Percent"].Points.Count > 0)
            {
                this.chart1.Series["Percent"].Points[this.chart1.Series["Percent"].Points.Count - 1].YValues = pValue;
            }
            else
            {
                if (this.chart1.Series["Percent"].Points.Count == MAXCOUNT)
                {
                    this.chart1.Series["Percent"].Points.RemoveAt(0);
                }
                this.chart1.Series["Percent"].Points.Add(pValue);
            }
            // The percent point takes the time label of the last bull point.
            this.chart1.Series["Percent"].Points[chart1.Series["Percent"].Points.Count - 1].AxisLabel = chart1.Series[0].Points[chart1.Series[0].Points.Count - 1].AxisLabel;
        }

        public static void RegisterLayout()
        {
            // Windows restored from a layout are rebuilt only when their saved connection is
            // found; otherwise the entry is skipped.
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, (description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID) =>
            {
                IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                if (connectionMaster != null)
                {
                    CompareCount cc = new CompareCount(connectionMaster);
                    cc.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                    // The restore rule keeps the node on the form after Restore has finished.
                    cc.RestoredLayout = description;
                }
            });
        }
        /// <summary>
        /// Element name registered for restoring. SaveLayout writes the same literal.
        /// </summary>
        private const string FORM_TYPE = "COMPARE_COUNT_WINDOW";
        /// <summary>
        /// Saved as PINNED and restored from it. The menu item's check state feeds it.
        /// </summary>
        private bool _pinned = false;
        public bool Pinned { get { return _pinned; } set { _pinned = value; } }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            // Load alerting settings first.  Restoring base layout may actually start the streaming alert subscription.
            _settings.Load(description);
            // RestoreBase handles position, size and docking with the same arguments the restore
            // rule received.
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);

            _dockPanelMode = dockPanelMode;
            this.smallBordersToolStripMenuItem.Checked = this._settings.smallBorders;
            this.darkBackgroundToolStripMenuItem.Checked = this._settings.isDark;
            _pinned = XmlHelper.Property(description, "PINNED", false);
            this.pinnedToolStripMenuItem.Checked = _pinned;
            // Colors are applied from the loaded settings before the settings are reapplied below.
            this.ChartColorTheme();

            // Docked windows keep the host's borders, so setBorders runs only for floating ones.
            if(!_dockPanelMode)
                this.setBorders();

            // Reapplies the loaded settings so both strategies resubscribe with the restored
            // configs.
            Settings = _settings;
            // Shows or hides series, legend and axis labels to match the restored menu checks.
            UpdateChartDisplay();
        }

        void ISaveLayout.SaveLayout(XmlNode parent)
        {
            if (null != this.PreSaveLayoutCode)
            {
                this.PreSaveLayoutCode(this);
            }
            // The same element name as FORM_TYPE is used, so the restore rule finds this node.
            var node = LayoutManager.SaveBase(parent, this, "COMPARE_COUNT_WINDOW", this.ActualSize, null);
            if (null != this.SaveLayoutCode)
            {
                this.SaveLayoutCode(this, node);
            }
            XmlHelper.SetProperty(node, "PINNED", _pinned);
            // Writes _settings as stored, without calling the Settings getter, into the same node.
            _settings.Save(node);
        }

        private void toolStripMenuItemDuplicate_Click(object sender, EventArgs e)
        {
            // The layout manager builds the copy of this window.
            LayoutManager.Instance().Duplicate(this, false, "", "", "");
        }

        private void smallBordersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The item checks itself on click, so setBorders reads the new state.
            this.setBorders();
        }

        private void setBorders()
        {
            // The choice is recorded in _settings as well as applied to the form border.
            this._settings.smallBorders = this.smallBordersToolStripMenuItem.Checked;

            if (this.smallBordersToolStripMenuItem.Checked)
            {
                this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            }
            else
            {
                this.FormBorderStyle = FormBorderStyle.Sizable;
            }
        }

        private void toolStripMenuItemSaveAs_Click(object sender, EventArgs e)
        {
            LayoutManager myManager = LayoutManager.Instance();
            // The dialog is disposed after use whether or not OK is pressed.
            SaveFileDialog sfd = new SaveFileDialog();
            if (null != myManager.Directory)
            {
                sfd.InitialDirectory = myManager.Directory;
            }
            // Filter and default extension make the dialog propose .WTI files.
            sfd.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMPARE_COUNT"), "PHRASES"), "WINDOW_FILTER"), "TEXT", "***");
            sfd.DefaultExt = "WTI";
            String fileName;
            if (null == _fileNameSaved)
            {
                fileName = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMPARE_COUNT"), "PHRASES"), "FILE_PREFIX"), "TEXT", "***") + "Test";
            }
            else
            {
                fileName = _fileNameSaved;
            }

            // The proposed name is passed through QuoteFileName before it is shown.
            sfd.FileName = FileNameMethod.QuoteFileName(fileName); 
            if (DialogResult.OK == sfd.ShowDialog())
            {
                // SaveOne writes this window's layout to the chosen path.
                myManager.SaveOne(this, sfd.FileName);
                // Only the file name is kept; the next Save As proposes it in the layout
                // directory.
                this._fileNameSaved = Path.GetFileName(sfd.FileName);
            }
            sfd.Dispose();
        }

        private void toolStripMenuItemConfigure_Click(object sender, EventArgs e)
        {
            DoConfiguration();
        }

        private void DoConfiguration()
        {
            // The dialog edits a copy. Nothing changes unless it returns OK, and then the old
            // points are cleared before the new settings apply.
            Settings settings = this._settings.Clone();
            var dialog = new CompareCountConfig(this._connectionMaster, settings, false);
            // The dialog edits the clone in place, so OK leaves the new values in settings.
            dialog.ShowDialog();

            if (dialog.DialogResult == DialogResult.OK)
            {
                clearAllPoints();

                this.Settings = settings;

                // The title is rebuilt at once; the legend names arrive later from the new
                // providers.
                this.UpdateWindowTitle();
            }
            dialog.Dispose();
        }

        /// <summary>
        /// Returns the shared icon cache for layout saving.
        /// </summary>
        WindowIconCache ISaveLayout.WindowIconCache { get { return CompareCount.WindowIconCache; } }

        private void toolStripMenuItemClear_Click(object sender, EventArgs e)
        {
            clearAllPoints();
            // Clear also empties the ticker. The configure path clears only the chart.
            tickerSymbol1.reset();
        }

        private void clearAllPoints()
        {
            this.chart1.SuspendLayout();
            // Each ZoomReset undoes one zoom step, so it loops until the view is fully unzoomed.
            while (chart1.ChartAreas[0].AxisX.ScaleView.IsZoomed)
            {
                chart1.ChartAreas[0].AxisX.ScaleView.ZoomReset();
            }

            // This includes the share columns and the percent line, so the totals and history
            // start again.
            foreach (Series series in this.chart1.Series)
            {
                series.Points.Clear();
            }

            // Reapplying settings re-registers the series and seeds the emptied share series
            // again.
            this.Settings = this._settings;
            this.chart1.ResumeLayout();
            this.chart1.Update();
        }

        /// <summary>
        /// Runs after every batch and every tick. Failures here are swallowed so a chart error does
        /// not escape the streaming callback.
        /// </summary>
        void ICompareCountMainControl.CheckMinMax()
        {
            try
            {
                this.UpdatePercentSeries();
                this.SetYAxisScale();
                // The axes are recalculated after the Y maximum may have changed.
                this.chart1.ChartAreas[0].RecalculateAxesScale();
            }
            catch (System.Exception error)
            {
                error.ToString();
            }
        }

        /// <summary>
        /// Called by a manager after its provider reports a window name.
        /// </summary>
        void ICompareCountMainControl.CheckWindowName()
        {
            this.UpdateWindowTitle();
        }

        /// <summary>
        /// Fixes the Y maximum at _minYValue only when both fast series are enabled, hold points,
        /// and peak at or below it. That keeps quiet periods from being stretched to fill the axis.
        /// In every other case the maximum returns to automatic.
        /// </summary>
        private void SetYAxisScale()
        {
            // Example: a bull peak of 0.15 sets the maximum to 0.2, then a bear peak of 0.3 sets
            // it back to automatic. A bull peak of 0.5 returns without checking the bear series.
            bool lessThan0Point2 = true;
            if(this.chart1.Series[0].Enabled && this.chart1.Series[0].Points.Count > 0)
            {
                // FindMaxByValue scans every point of the series for the largest first Y value.
                if(this.chart1.Series[0].Points.FindMaxByValue("Y1", 0).YValues[0] > _minYValue)
                {
                    lessThan0Point2 = false;
                }
            }
            else
            {
                lessThan0Point2 = false;
            }
            if (lessThan0Point2)
            {
                this.chart1.ChartAreas[0].AxisY.Maximum = _minYValue;
            }
            else
            {
                this.chart1.ChartAreas[0].AxisY.Maximum = Double.NaN;
                return;
            }
            //bull is less than 0.2 so check bear
            lessThan0Point2 = true;
            if (this.chart1.Series[2].Enabled && this.chart1.Series[2].Points.Count > 0)
            {
                if(this.chart1.Series[2].Points.FindMaxByValue("Y1", 0).YValues[0] > _minYValue)
                {
                    lessThan0Point2 = false;
                }
            }
            else
            {
                lessThan0Point2 = false;
            }
            
            if (lessThan0Point2)
            {
                this.chart1.ChartAreas[0].AxisY.Maximum = _minYValue;
            }
            else
            {
                this.chart1.ChartAreas[0].AxisY.Maximum = Double.NaN;
            }
        }

        private void showPlots_Click(object sender, EventArgs e)
        {
            // Matching uses the clicked item's text, which UpdateCheckedItems compares with the
            // menu texts set from the phrases. The three display modes act as one choice; the
            // legend item toggles itself.
            UpdateCheckedItems(sender.ToString());

            this.Settings.showPoints = showPointsToolStripMenuItem.Checked;
            this.Settings.showBoth = showBothToolStripMenuItem.Checked;
            this.Settings.showPercent = showPercentToolStripMenuItem.Checked;
            this.Settings.showLegend = showLegendToolStripMenuItem.Checked;

            // Chart visibility follows the menu checks directly.
            UpdateChartDisplay();
        }

        /// <summary>
        /// Text that matches none of the three, such as the legend item's, leaves the three checks
        /// unchanged.
        /// </summary>
        private void UpdateCheckedItems(string item)
        {
            if (item == this.showPointsToolStripMenuItem.Text)
            {
                this.showPointsToolStripMenuItem.Checked = true;
                this.showPercentToolStripMenuItem.Checked = false;
                this.showBothToolStripMenuItem.Checked = false;
            }
            else if (item == this.showPercentToolStripMenuItem.Text)
            {
                this.showPointsToolStripMenuItem.Checked = false;
                this.showPercentToolStripMenuItem.Checked = true;
                this.showBothToolStripMenuItem.Checked = false;
            }
            else if (item == this.showBothToolStripMenuItem.Text)
            {
                this.showPointsToolStripMenuItem.Checked = false;
                this.showPercentToolStripMenuItem.Checked = false;
                this.showBothToolStripMenuItem.Checked = true;
            }
        }

        /// <summary>
        /// Points or Both show the count lines with left-axis labels. Percent or Both show the
        /// percent line with right-axis labels, and the right-axis grid appears only with Percent
        /// alone.
        /// </summary>
        public void UpdateChartDisplay()
        {
            this.chart1.ChartAreas[0].AxisY.LabelStyle.Enabled = this.showBothToolStripMenuItem.Checked || this.showPointsToolStripMenuItem.Checked;
            this.chart1.ChartAreas[0].AxisY2.LabelStyle.Enabled = this.showBothToolStripMenuItem.Checked || this.showPercentToolStripMenuItem.Checked;

            this.chart1.ChartAreas[0].AxisY2.MajorGrid.Enabled = this.showPercentToolStripMenuItem.Checked;

            foreach (System.Windows.Forms.DataVisualization.Charting.Legend legend in this.chart1.Legends)
            {
                legend.Enabled = this.showLegendToolStripMenuItem.Checked;
            }

            // Disabling a fast series also makes SetYAxisScale leave the maximum automatic.
            this.chart1.Series[0].Enabled = this.showBothToolStripMenuItem.Checked || this.showPointsToolStripMenuItem.Checked;
            this.chart1.Series[1].Enabled = this.showBothToolStripMenuItem.Checked || this.showPointsToolStripMenuItem.Checked;
            this.chart1.Series[2].Enabled = this.showBothToolStripMenuItem.Checked || this.showPointsToolStripMenuItem.Checked;
            this.chart1.Series[3].Enabled = this.showBothToolStripMenuItem.Checked || this.showPointsToolStripMenuItem.Checked;
            // When the percent line is shown without the count lines, it is drawn thicker.
            this.chart1.Series["Percent"].Enabled = this.showBothToolStripMenuItem.Checked || this.showPercentToolStripMenuItem.Checked;

            if (this.chart1.Series["Percent"].Enabled)
            {
                // Alongside the count lines the percent line is thin; alone it is drawn thicker.
                if (this.chart1.Series[0].Enabled == true)
                {
                    this.chart1.Series["Percent"].BorderWidth = 1;
                }
                else
                {
                    this.chart1.Series["Percent"].BorderWidth = 3;
                }

            }
        }

        private void saveAsDefaultToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The path is the layout directory joined to the fixed default name with a backslash.
            string newDefault = _layoutManager.Directory + "\\" + _defaultFileName;
            _layoutManager.SaveOne(this, newDefault);
        }

        private void saveToCloudToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Sends this window through the connection's send manager.
            SaveToCloud.DoIt(this._connectionMaster.SendManager, this, false);
        }
        /// <summary>
        /// The Win10 size adjustments are set only when snapping is turned on. Turning it off
        /// leaves the earlier adjustments in place.
        /// </summary>
        public void SetSnapToGrid(bool enabled)
        {
            this.formSnapper1.Enabled = enabled;
            if(GuiEnvironment.RunningWin10 && enabled)
            {
                this.formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                this.formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }

        private void darkBackgroundToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // This item has no CheckOnClick, so the handler flips the check itself before storing
            // it and repainting.
            this.darkBackgroundToolStripMenuItem.Checked = !this.darkBackgroundToolStripMenuItem.Checked;
            this._settings.isDark = this.darkBackgroundToolStripMenuItem.Checked;
            ChartColorTheme();
        }

        private void toolStripMenuItemSymbolLinking_Click(object sender, EventArgs e)
        {
            _symbolLinking.ShowDialog();
        }

        /// <summary>
        /// Captured from the global flag in the constructor.
        /// </summary>
        private bool _limitedMode;
        public bool LimitedMode
        {
            get { return _limitedMode; }
            set { _limitedMode = value; }
        }

        /// <summary>
        /// The channel submenu is rebuilt on every opening, so its checks match the ticker's
        /// current channel.
        /// </summary>
        private void contextMenuStrip1_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            GuiEnvironment.HideMenuItems(contextMenuStrip1.Items);
            GuiEnvironment.EnforceLimitedMode(contextMenuStrip1);

            symbolLinkingToolStripMenuItem.DropDown.Items.Clear();
            // The dock-window channel is left out when GetDockWindowID returns an empty value.
            bool isWindowDocked = string.IsNullOrEmpty(GuiEnvironment.GetDockWindowID(this));
            foreach (KeyValuePair<string, Color> channel in SymbolLinkChannels.Channels)
            {
                if (channel.Key == SymbolLinkChannels.DockWindowChannel && isWindowDocked)
                    continue;

                // Each item's click sets the ticker's channel and changes the form icon to that
                // channel.
                var menuItem = new ToolStripMenuItem(channel.Key, null, delegate
                {
                    tickerSymbol1.SetLinkChannel(channel.Key);
                    SymbolLinkingChannelsHelper.SetFormIcon(this, "CC", channel.Key);
                });

                // Each item is painted in its channel's color.
                menuItem.BackColor = channel.Value;
                // Text color is chosen to contrast with the channel color.
                Color altColor = GradientInfo.AltColor(channel.Value);
                menuItem.ForeColor = altColor;

                menuItem.Checked = tickerSymbol1.GetLinkChannel() == channel.Key;

                symbolLinkingToolStripMenuItem.DropDown.Items.Add(menuItem);
            }
        }

        /// <summary>
        /// Empty body, so the given config string is ignored.
        /// </summary>
        public void SetConfiguration(string config)
        {
            
        }

        /// <summary>
        /// Opens the same dialog as the Configure menu item.
        /// </summary>
        public void ShowConfiguration()
        {
            DoConfiguration();
        }

        public List<StrategyConfig> GetStrategyConfigs()
        {
            List<StrategyConfig> strategyConfigs = new List<StrategyConfig>();

            StrategyConfig bullConfig;
            // The bull config is listed first, then the bear config.
            bullConfig.Config = this._settings.BullConfigString;
            bullConfig.ConfigurationType = ConfigurationType.STREAMING_ALERTS;
            strategyConfigs.Add(bullConfig);

            StrategyConfig bearConfig;
            bearConfig.Config = this._settings.BearConfigString;
            bearConfig.ConfigurationType = ConfigurationType.STREAMING_ALERTS;
            strategyConfigs.Add(bearConfig);

            return strategyConfigs;
        }

        /// <summary>
        /// CheckOnClick has already flipped the item by the time this runs.
        /// </summary>
        private void pinnedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            _pinned = pinnedToolStripMenuItem.Checked;
        }

        /// <summary>
        /// Goes through the Clear item, so both the chart and the ticker are cleared.
        /// </summary>
        public void onClearData()
        {
            toolStripMenuItemClear.PerformClick();
        }

        public void selectTheFont()
        {
            contextMenuStrip1.Font = GuiEnvironment.FontSettings;
            tickerSymbol1.Font = GuiEnvironment.FontSettings;
            // The ticker is one and a half font heights tall. Example: a font 14 px high gives 14
            // + 7 = 21.
            tickerSymbol1.Height = GuiEnvironment.FontSettings.Height + (GuiEnvironment.FontSettings.Height / 2);
        }

        private void CompareCount_TextChanged(object sender, EventArgs e)
        {
            // Docked, the form sits inside a host form whose caption mirrors this title.
            if(_dockPanelMode)
            {
                // The parent is cast to Form. With no parent, the title is not copied.
                Form f = (Form)this.Parent;
                if (f != null)
                {
                    f.Text = this.Text;
                }
            }
        }

        public void RefreshNow()
        {
            // Reapplying the same settings resubscribes both strategies.
            Settings = this._settings;
        }

        /// <summary>
        /// Same two steps as the channel menu items, so the ticker and the form icon stay in step.
        /// </summary>
        void ISymbolLinkingChannel.SetLinkChannel(string linkChannel)
        {
            tickerSymbol1.SetLinkChannel(linkChannel);
            SymbolLinkingChannelsHelper.SetFormIcon(this, "CC", linkChannel);
        }

        /// <summary>
        /// The ticker holds the current channel.
        /// </summary>
        string ISymbolLinkingChannel.GetLinkChannel()
        {
            return tickerSymbol1.GetLinkChannel();
        }

        /// <summary>
        /// Owns the timer, the context menu and the form snapper, and is disposed with the form.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private Chart chart1;
        private System.Windows.Forms.Timer timer1;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem toolStripMenuItemConfigure;
        private ToolStripMenuItem toolStripMenuItemDuplicate;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem toolStripMenuItemClear;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem toolStripMenuItemSaveAs;
        private ToolStripMenuItem showPointsToolStripMenuItem;
        private ToolStripMenuItem showBothToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator3;
        private ToolStripMenuItem showPercentToolStripMenuItem;
        private ToolStripMenuItem saveToCloudToolStripMenuItem;
        private ToolStripMenuItem saveAsDefaultToolStripMenuItem;
        private ToolStripMenuItem smallBordersToolStripMenuItem;
        private FormSnapper formSnapper1;
        private ToolStripMenuItem darkBackgroundToolStripMenuItem;
        private TickerSymbol tickerSymbol1;
        private Panel panel1;
        private ToolStripMenuItem showLegendToolStripMenuItem;
        private ToolStripMenuItem pinnedToolStripMenuItem;
        private ToolStripMenuItem symbolLinkingToolStripMenuItem;

        /// <summary>
        /// Disposing the container also disposes the timer, so no tick runs after disposal.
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
        /// Builds the designer layout. A wide area on the right holds five line series, with the
        /// percent line on a secondary axis fixed at 0–100. A narrow area on the left holds the two
        /// 100 % stacked share columns. The ticker is docked at the bottom, and the timer is
        /// created enabled with its interval set later by the Settings setter.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            ChartArea chartArea1 = new ChartArea();
            ChartArea chartArea2 = new ChartArea();
            System.Windows.Forms.DataVisualization.Charting.Legend legend1 = new System.Windows.Forms.DataVisualization.Charting.Legend();
            Series series1 = new Series();
            Series series2 = new Series();
            Series series3 = new Series();
            Series series4 = new Series();
            Series series5 = new Series();
            Series series6 = new Series();
            Series series7 = new Series();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CompareCount));
            this.chart1 = new Chart();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.contextMenuStrip1 = new ContextMenuStrip(this.components);
            this.toolStripMenuItemConfigure = new ToolStripMenuItem();
            this.toolStripMenuItemDuplicate = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.toolStripMenuItemClear = new ToolStripMenuItem();
            this.darkBackgroundToolStripMenuItem = new ToolStripMenuItem();
            this.smallBordersToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.showPointsToolStripMenuItem = new ToolStripMenuItem();
            this.showPercentToolStripMenuItem = new ToolStripMenuItem();
            this.showBothToolStripMenuItem = new ToolStripMenuItem();
            this.showLegendToolStripMenuItem = new ToolStripMenuItem();
            this.pinnedToolStripMenuItem = new ToolStripMenuItem();
            this.toolStripSeparator3 = new ToolStripSeparator();
            this.toolStripMenuItemSaveAs = new ToolStripMenuItem();
            this.saveToCloudToolStripMenuItem = new ToolStripMenuItem();
            this.saveAsDefaultToolStripMenuItem = new ToolStripMenuItem();
            this.panel1 = new Panel();
            this.formSnapper1 = new FormSnapper(this.components);
            this.tickerSymbol1 = new TickerSymbol();
            this.symbolLinkingToolStripMenuItem = new ToolStripMenuItem();
            ((System.ComponentModel.ISupportInitialize)(this.chart1)).BeginInit();
            this.contextMenuStrip1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // chart1
            // 
            this.chart1.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            chartArea1.AlignmentOrientation = AreaAlignmentOrientations.Horizontal;
            chartArea1.AxisX.IntervalAutoMode = IntervalAutoMode.VariableCount;
            chartArea1.AxisX.IsLabelAutoFit = false;
            chartArea1.AxisX.MajorTickMark.Interval = 0D;
            chartArea1.AxisY2.MajorGrid.Enabled = false;
            chartArea1.AxisY2.Maximum = 100D;
            chartArea1.AxisY2.Minimum = 0D;
            chartArea1.CursorX.LineColor = Color.DodgerBlue;
            chartArea1.Name = "ChartArea1";
            chartArea1.Position.Auto = false;
            chartArea1.Position.Height = 92F;
            chartArea1.Position.Width = 80F;
            chartArea1.Position.X = 15F;
            chartArea1.Position.Y = 3F;
            chartArea2.AxisX.Enabled = AxisEnabled.False;
            chartArea2.AxisX.IsMarginVisible = false;
            chartArea2.AxisY.Enabled = AxisEnabled.False;
            chartArea2.AxisY.IsMarginVisible = false;
            chartArea2.Name = "ChartArea2";
            chartArea2.Position.Auto = false;
            chartArea2.Position.Height = 85F;
            chartArea2.Position.Width = 10F;
            chartArea2.Position.X = 3F;
            chartArea2.Position.Y = 6F;
            this.chart1.ChartAreas.Add(chartArea1);
            this.chart1.ChartAreas.Add(chartArea2);
            legend1.BackColor = Color.Transparent;
            legend1.DockedToChartArea = "ChartArea1";
            legend1.Name = "Legend1";
            this.chart1.Legends.Add(legend1);
            this.chart1.Location = new Point(0, 0);
            this.chart1.Name = "chart1";
            series1.BorderWidth = 3;
            series1.ChartArea = "ChartArea1";
            series1.ChartType = SeriesChartType.Line;
            series1.Color = Color.LimeGreen;
            series1.Legend = "Legend1";
            series1.Name = "BullFastSeries";
            series2.BorderWidth = 2;
            series2.ChartArea = "ChartArea1";
            series2.ChartType = SeriesChartType.Line;
            series2.Color = Color.FromArgb(128, 255, 128);
            series2.IsVisibleInLegend = false;
            series2.Legend = "Legend1";
            series2.Name = "BullSlowSeries";
            series3.BorderWidth = 3;
            series3.ChartArea = "ChartArea1";
            series3.ChartType = SeriesChartType.Line;
            series3.Color = Color.Red;
            series3.Legend = "Legend1";
            series3.Name = "BearFastSeries";
            series4.BorderWidth = 2;
            series4.ChartArea = "ChartArea1";
            series4.ChartType = SeriesChartType.Line;
            series4.Color = Color.FromArgb(255, 128, 128);
            series4.IsVisibleInLegend = false;
            series4.Legend = "Legend1";
            series4.Name = "BearSlowSeries";
            series5.ChartArea = "ChartArea2";
            series5.ChartType = SeriesChartType.StackedColumn100;
            series5.Color = Color.LimeGreen;
            series5.CustomProperties = "DrawingStyle=Cylinder";
            series5.IsValueShownAsLabel = true;
            series5.IsVisibleInLegend = false;
            series5.LabelFormat = "{0:0} %";
            series5.Legend = "Legend1";
            series5.Name = "High";
            series6.ChartArea = "ChartArea2";
            series6.ChartType = SeriesChartType.StackedColumn100;
            series6.Color = Color.Red;
            series6.CustomProperties = "DrawingStyle=Cylinder";
            series6.IsValueShownAsLabel = true;
            series6.IsVisibleInLegend = false;
            series6.LabelFormat = "{0:0} %";
            series6.Legend = "Legend1";
            series6.Name = "Low";
            series7.BorderWidth = 5;
            series7.ChartArea = "ChartArea1";
            series7.ChartType = SeriesChartType.Line;
            series7.Color = Color.DodgerBlue;
            series7.Legend = "Legend1";
            series7.Name = "Percent";
            series7.YAxisType = AxisType.Secondary;
            this.chart1.Series.Add(series1);
            this.chart1.Series.Add(series2);
            this.chart1.Series.Add(series3);
            this.chart1.Series.Add(series4);
            this.chart1.Series.Add(series5);
            this.chart1.Series.Add(series6);
            this.chart1.Series.Add(series7);
            this.chart1.Size = new Size(747, 288);
            this.chart1.TabIndex = 0;
            this.chart1.Text = "chart1";
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Tick += new EventHandler(this.timer1_Tick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
            this.toolStripMenuItemConfigure,
            this.symbolLinkingToolStripMenuItem,
            this.toolStripMenuItemDuplicate,
            this.toolStripSeparator1,
            this.toolStripMenuItemClear,
            this.darkBackgroundToolStripMenuItem,
            this.smallBordersToolStripMenuItem,
            this.toolStripSeparator2,
            this.showPointsToolStripMenuItem,
            this.showPercentToolStripMenuItem,
            this.showBothToolStripMenuItem,
            this.showLegendToolStripMenuItem,
            this.pinnedToolStripMenuItem,
            this.toolStripSeparator3,
            this.toolStripMenuItemSaveAs,
            this.saveToCloudToolStripMenuItem,
            this.saveAsDefaultToolStripMenuItem});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new Size(206, 330);
            this.contextMenuStrip1.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStrip1_Opening);
            // 
            // toolStripMenuItemConfigure
            // 
            this.toolStripMenuItemConfigure.Name = "toolStripMenuItemConfigure";
            this.toolStripMenuItemConfigure.Size = new Size(205, 22);
            this.toolStripMenuItemConfigure.Text = "Configure...";
            this.toolStripMenuItemConfigure.Click += new EventHandler(this.toolStripMenuItemConfigure_Click);
            // 
            // toolStripMenuItemDuplicate
            // 
            this.toolStripMenuItemDuplicate.Name = "toolStripMenuItemDuplicate";
            this.toolStripMenuItemDuplicate.Size = new Size(205, 22);
            this.toolStripMenuItemDuplicate.Text = "Duplicate";
            this.toolStripMenuItemDuplicate.Click += new EventHandler(this.toolStripMenuItemDuplicate_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(202, 6);
            // 
            // toolStripMenuItemClear
            // 
            this.toolStripMenuItemClear.Name = "toolStripMenuItemClear";
            this.toolStripMenuItemClear.Size = new Size(205, 22);
            this.toolStripMenuItemClear.Text = "Clear";
            this.toolStripMenuItemClear.Click += new EventHandler(this.toolStripMenuItemClear_Click);
            // 
            // darkBackgroundToolStripMenuItem
            // 
            this.darkBackgroundToolStripMenuItem.Name = "darkBackgroundToolStripMenuItem";
            this.darkBackgroundToolStripMenuItem.Size = new Size(205, 22);
            this.darkBackgroundToolStripMenuItem.Text = "Dark Background";
            this.darkBackgroundToolStripMenuItem.Click += new EventHandler(this.darkBackgroundToolStripMenuItem_Click);
            // 
            // smallBordersToolStripMenuItem
            // 
            this.smallBordersToolStripMenuItem.CheckOnClick = true;
            this.smallBordersToolStripMenuItem.Name = "smallBordersToolStripMenuItem";
            this.smallBordersToolStripMenuItem.Size = new Size(205, 22);
            this.smallBordersToolStripMenuItem.Text = "Small Borders";
            this.smallBordersToolStripMenuItem.Click += new EventHandler(this.smallBordersToolStripMenuItem_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(202, 6);
            // 
            // showPointsToolStripMenuItem
            // 
            this.showPointsToolStripMenuItem.Name = "showPointsToolStripMenuItem";
            this.showPointsToolStripMenuItem.Size = new Size(205, 22);
            this.showPointsToolStripMenuItem.Text = "Show Points";
            // 
            // showPercentToolStripMenuItem
            // 
            this.showPercentToolStripMenuItem.Name = "showPercentToolStripMenuItem";
            this.showPercentToolStripMenuItem.Size = new Size(205, 22);
            this.showPercentToolStripMenuItem.Text = "Show Percent";
            // 
            // showBothToolStripMenuItem
            // 
            this.showBothToolStripMenuItem.Name = "showBothToolStripMenuItem";
            this.showBothToolStripMenuItem.Size = new Size(205, 22);
            this.showBothToolStripMenuItem.Text = "Show Both";
            // 
            // showLegendToolStripMenuItem
            // 
            this.showLegendToolStripMenuItem.CheckOnClick = true;
            this.showLegendToolStripMenuItem.Name = "showLegendToolStripMenuItem";
            this.showLegendToolStripMenuItem.Size = new Size(205, 22);
            this.showLegendToolStripMenuItem.Text = "Show Legend";
            // 
            // pinnedToolStripMenuItem
            // 
            this.pinnedToolStripMenuItem.CheckOnClick = true;
            this.pinnedToolStripMenuItem.Name = "pinnedToolStripMenuItem";
            this.pinnedToolStripMenuItem.Size = new Size(205, 22);
            this.pinnedToolStripMenuItem.Text = "Pinned";
            this.pinnedToolStripMenuItem.Click += new EventHandler(this.pinnedToolStripMenuItem_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new Size(202, 6);
            // 
            // toolStripMenuItemSaveAs
            // 
            this.toolStripMenuItemSaveAs.Name = "toolStripMenuItemSaveAs";
            this.toolStripMenuItemSaveAs.Size = new Size(205, 22);
            this.toolStripMenuItemSaveAs.Text = "Save As...";
            this.toolStripMenuItemSaveAs.Click += new EventHandler(this.toolStripMenuItemSaveAs_Click);
            // 
            // saveToCloudToolStripMenuItem
            // 
            this.saveToCloudToolStripMenuItem.Name = "saveToCloudToolStripMenuItem";
            this.saveToCloudToolStripMenuItem.Size = new Size(205, 22);
            this.saveToCloudToolStripMenuItem.Tag = "SaveToCloud";
            this.saveToCloudToolStripMenuItem.Text = "Save Or Share To Cloud...";
            this.saveToCloudToolStripMenuItem.Click += new EventHandler(this.saveToCloudToolStripMenuItem_Click);
            // 
            // saveAsDefaultToolStripMenuItem
            // 
            this.saveAsDefaultToolStripMenuItem.Name = "saveAsDefaultToolStripMenuItem";
            this.saveAsDefaultToolStripMenuItem.Size = new Size(205, 22);
            this.saveAsDefaultToolStripMenuItem.Text = "Save as Default";
            this.saveAsDefaultToolStripMenuItem.Click += new EventHandler(this.saveAsDefaultToolStripMenuItem_Click);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.chart1);
            this.panel1.Dock = DockStyle.Fill;
            this.panel1.Location = new Point(0, 0);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(747, 288);
            this.panel1.TabIndex = 2;
            // 
            // formSnapper1
            // 
            this.formSnapper1.ContainerControl = this;
            this.formSnapper1.Enabled = false;
            this.formSnapper1.FamilyName = "";
            this.formSnapper1.SnapDistance = 20;
            this.formSnapper1.Win10HeightAdjustment = 0;
            this.formSnapper1.Win10WidthAdjustment = 0;
            // 
            // tickerSymbol1
            // 
            this.tickerSymbol1.BackColor = Color.Black;
            this.tickerSymbol1.CompareCountOwner = null;
            this.tickerSymbol1.Dock = DockStyle.Bottom;
            this.tickerSymbol1.Location = new Point(0, 288);
            this.tickerSymbol1.Margin = new Padding(5);
            this.tickerSymbol1.Name = "tickerSymbol1";
            this.tickerSymbol1.Size = new Size(747, 20);
            this.tickerSymbol1.TabIndex = 1;
            // 
            // symbolLinkingToolStripMenuItem
            // 
            this.symbolLinkingToolStripMenuItem.Name = "symbolLinkingToolStripMenuItem";
            this.symbolLinkingToolStripMenuItem.Size = new Size(205, 22);
            this.symbolLinkingToolStripMenuItem.Text = "Symbol Linking";
            // 
            // CompareCount
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(747, 308);
            this.ContextMenuStrip = this.contextMenuStrip1;
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.tickerSymbol1);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "CompareCount";
            this.Text = "CompareCount";
            this.FormClosing += new FormClosingEventHandler(this.CompareCount_FormClosing);
            this.TextChanged += new EventHandler(this.CompareCount_TextChanged);
            ((System.ComponentModel.ISupportInitialize)(this.chart1)).EndInit();
            this.contextMenuStrip1.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
