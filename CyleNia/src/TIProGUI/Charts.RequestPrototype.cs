/*
 * Builds the text requests that ask the server for chart bars, turns CSV replies into chart
 * points, and tears the chart form down when it closes. GetPrototype wraps the indicator codes
 * from GetIndicatorCodes in a daily or intraday request with a row count and an optional start
 * date, which GetOldestAnchor can supply. GetTIDataPointsForChartComparison reads each reply row
 * by its header names and passes it to MakeTIDataPointForChartComparison. The indicator helpers
 * all walk CurrentChartIndicators and their child indicators. Chart_FormClosing stops the timers,
 * cancels pending requests and detaches the handlers that the rest of the form sets up.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
    using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.Controls;
using CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;


namespace CyleNia.TIProGUI {
    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont,
        IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel {

        /// <summary>
        /// The CSV reader treats the first line as headers, so each record is copied into a RowData
        /// keyed by column name before it is converted to a point.
        /// </summary>
        private List<TIDataPoint> GetTIDataPointsForChartComparison(string csvData, string symbol) {
            List<TIDataPoint> pricePoints = new List<TIDataPoint>();
            using (TextReader reader = new StringReader(csvData))
            using (var csvReader = new LumenWorks.Framework.IO.Csv.CsvReader(reader, true)) {
                string[] headers = csvReader.GetFieldHeaders();

                while (csvReader.ReadNextRecord()) {
                    CyleNia.MiscSupport.RowData rowData = new CyleNia.MiscSupport.RowData();
                    for (int i = 0; i < headers.Length; i++) {
                        rowData.Data.Add(headers[i], csvReader[headers[i]]);
                    }

                    TIDataPoint point = MakeTIDataPointForChartComparison(rowData, symbol);
                    // Comparison points are drawn as lines, so the Y value is taken for the Line
                    // chart type and not for candles.
                    point.SetYAxisValueForChartType(TIChartType.Line);
                    pricePoints.Add(point);
                }
            }

            return pricePoints;
        }

        /// <summary>
        /// Reads each column as a double with NaN as the fallback, and returns null when START,
        /// OPEN, HIGH, LOW, CLOSE, VOLUME or AVG_VOLUME comes back null.
        /// </summary>
        private TIDataPoint MakeTIDataPointForChartComparison(CyleNia.MiscSupport.RowData rowData, string symbol) {
            double? start = rowData.GetAsDouble("START", double.NaN);
            double? end = rowData.GetAsDouble("END", double.NaN);
            double? open = rowData.GetAsDouble("OPEN", double.NaN);
            double? high = rowData.GetAsDouble("HIGH", double.NaN);
            double? low = rowData.GetAsDouble("LOW", double.NaN);
            double? close = rowData.GetAsDouble("CLOSE", double.NaN);
            double? volume = rowData.GetAsDouble("VOLUME", double.NaN);
            double? avgVol = rowData.GetAsDouble("AVG_VOLUME", double.NaN);
            if (start == null || open == null || high == null || low == null || close == null || volume == null || avgVol == null) {
                return null;
            }

            // Volume is cut to a whole number, so fractional volume is dropped.
            TIDataPoint point = new TIDataPoint(start.Value, open.Value, high.Value, low.Value, close.Value, (long)volume.Value,
                avgVol.Value, rowData, end.Value, TIChartType.Line);
            // The symbol is set on the point so that points from several compared symbols can be
            // told apart.
            point.Symbol = symbol;
            return point;
        }

        /// <summary>
        /// Returns the earliest indicator anchor time; a VWAP indicator counts as anchored to the
        /// date of the latest market open. Returns null when no indicator has an anchor and none is
        /// VWAP.
        /// </summary>
        private DateTime? GetOldestAnchor() {
            DateTime? oldest = null;
            foreach (var item in CurrentChartIndicators.ToList()) {
                if (item.AnchorTime != null && (oldest == null || item.AnchorTime.Value < oldest.Value)) {
                    oldest = item.AnchorTime;
                    continue;
                } else if (item.ReferenceName == "VWAP") {
                    DateTime? universalMarketDate = null;
                    DateTime marketDateTime = GuiEnvironment.GetMarketOpenLocalTime(universalMarketDate);
                    DayOfWeek currentDay = marketDateTime.DayOfWeek;
                    DateTime date;
                    // Before today's open, or on a weekend, the date steps back to the prior
                    // weekday: Saturday -1 and Sunday -2 both reach Friday, Monday before the open
                    // -3 reaches Friday, and any other weekday before the open -1 reaches the
                    // previous day.
                    if (ServerFormats.Now < marketDateTime || currentDay == DayOfWeek.Saturday || currentDay == DayOfWeek.Sunday) {
                        double dayOffset = -1;
                        if (currentDay == DayOfWeek.Saturday) {
                            dayOffset = -1;
                        } else if (currentDay == DayOfWeek.Sunday) {
                            dayOffset = -2;
                        } else if (ServerFormats.Now < marketDateTime && currentDay == DayOfWeek.Monday) {
                            dayOffset = -3;
                        }

                        // The open time is worked out again for the shifted day, not just moved
                        // back by whole days.
                        marketDateTime = GuiEnvironment.GetMarketOpenLocalTime(marketDateTime.AddDays(dayOffset));
                    }

                    // Only the calendar date is kept, so the VWAP anchor starts at midnight of
                    // that trading day.
                    date = marketDateTime.Date;
                    if (oldest == null || date < oldest) {
                        oldest = date;
                    }
                }
            }

            return oldest;
        }

        /// <summary>
        /// Returns how many extra bars the indicators need to warm up. This is the largest
        /// parameter rounded up (14.2 gives 15), raised to the GoLevel minimum when that indicator
        /// is shown, or to twice the larger EMA cloud period (fast 8 and slow 21 give 42). With no
        /// indicators the result is 0.
        /// </summary>
        private int GetExtraRowCount() {
            int extraNeeded = 0;

            foreach (var item in CurrentChartIndicators.ToList()) {
                foreach (var param in item.Parameters) {
                    int val = (int)Math.Ceiling(param.Value);
                    if (val > extraNeeded) {
                        extraNeeded = val;
                    }
                }
            }

            if (CurrentChartIndicators.Exists(x => x.DisplayName == GoLevelBarIndicator.Name) && extraNeeded < _goLevelIndicatorMinimumRowCount) {
                extraNeeded = _goLevelIndicatorMinimumRowCount;
            }

            if (EmaCloudIndicator.ShouldDisplay) {
                foreach (var item in EmaCloudIndicator.Settings.ActiveItems) {
                    int val = Math.Max(item.Fast, item.Slow) * 2;
                    if (val > extraNeeded) {
                        extraNeeded = val;
                    }
                }
            }

            return extraNeeded;
        }

        /// <summary>
        /// Clears the points but keeps the series objects, so the indicators can be filled again
        /// from a new reply.
        /// </summary>
        private void EmptyIndicatorPoints() {
            foreach (var item in CurrentChartIndicators.ToList()) {
                if (item.Series != null) {
                    item.Series.Points.Clear();
                }

                foreach (var child in item.ChildIndicators) {
                    if (child.Series != null) {
                        child.Series.Points.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Only series in the main chart area are toggled. A child series follows its parent's
        /// chart area and not its own.
        /// </summary>
        private void ShowIndicatorsInMainChartArea(bool show = true) {
            foreach (var item in CurrentChartIndicators.ToList()) {
                if (item.Series != null) {
                    if (item.ChartArea == _chartArea) {
                        item.Series.Enabled = show;
                    }
                }
                foreach (var child in item.ChildIndicators) {
                    if (child.Series != null) {
                        if (item.ChartArea == _chartArea) {
                            child.Series.Enabled = show;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the server request text. An update asks for 60 rows and a full load asks for
        /// INITIAL_BARS_TO_LOAD. When a date is given it is sent as a time_t after "at_time".
        /// Daily, weekly and monthly charts use "daily" with candle_size. Every other timeframe
        /// uses "intraday" with minutes_per_candle and the pre- and post-market offsets in minutes.
        /// </summary>
        private string GetPrototype(DateTime? oldestDate = null, bool updateOnly = false) {
            string onDate = "";
            if (oldestDate != null) {
                onDate = " at_time " + ServerFormats.ToTimeT(oldestDate).ToString();
            }

            int countToFetch = INITIAL_BARS_TO_LOAD;
            // For example, an update with no date ends in "{row_count 60 pack 1 ...}", so only the
            // latest bars come back.
            if (updateOnly == true) countToFetch = 60;

            // The indicator codes are put inside the column block, after AVG_VOLUME and before its
            // closing brace, so each one comes back as an extra CSV column.
            string report = GetIndicatorCodes();

            switch (ChartTimeframe) {
                default:
                    string prototype = "daily {{START {{current(\"start\")}}} {END {{current(\"end\")}}} {OPEN {{}}} {HIGH {{}}} {LOW {{}}} {CLOSE {{}}} {VOLUME {{}}} " +
                        "{SWING_EXIT {{}}} {AVG_VOLUME {{average(" + BARS_FOR_VOLUME_AVERAGE.ToString() + ", 1, \"VOLUME\", 1)}}}" + report + "} " +
                        "{row_count " + countToFetch.ToString() + onDate + " pack 1 candle_size " + ChartTimeframe.ShortName() + "}";
                    // The daily string is always built first and is replaced only when the
                    // timeframe is intraday.
                    if (TimeframeIntraday()) {
                        prototype = "intraday {{START {{current(\"start\")}}} {END {{current(\"end\")}}} {OPEN {{}}} {HIGH {{}}} {LOW {{}}} {CLOSE {{}}} {VOLUME {{}}} " +
                            "{AVG_VOLUME {{average(" + BARS_FOR_VOLUME_AVERAGE.ToString() + ", 1, \"VOLUME\", 1)}}}" + report + "} " +
                            "{row_count " + countToFetch.ToString() + onDate + " pack 1 minutes_per_candle " + ChartTimeframe.Minutes() +
                            " start_offset " + GetPreMarketMinutes().ToString() + " end_offset " + GetPostMarketMinutes().ToString() + "}";
                    }

                    return prototype;
            }
        }

        /// <summary>
        /// Joins the codes in list order, with each indicator followed by its children. The EMA
        /// cloud step gets the whole string and returns it rewritten.
        /// </summary>
        private string GetIndicatorCodes() {
            string report = "";
            foreach (var item in CurrentChartIndicators.ToList()) {
                string indicatorCode = _columnManager.GetIndicatorCode(item);
                report += indicatorCode;

                foreach (var child in item.ChildIndicators) {
                    string childIndicatorCode = _columnManager.GetIndicatorCode(child);
                    report += childIndicatorCode;
                }
            }

            if (EmaCloudIndicator.ShouldDisplay) {
                report = EmaCloudIndicator.GetEmaCloudIndicatorCodes(report);
            }

            return report;
        }

        /// <summary>
        /// Any timeframe other than daily, month or week counts as intraday.
        /// </summary>
        private bool TimeframeIntraday() {
            return !(ChartTimeframe == ChartTimeframe.Daily || ChartTimeframe == ChartTimeframe.Monthly || ChartTimeframe == ChartTimeframe.Weekly);
        }

        /// <summary>
        /// Returns 0 for Daily, Weekly, Monthly and any other timeframe not listed here.
        /// </summary>
        public static int GetMinutesPerCandle(ChartTimeframe timeframe) {
            switch (timeframe) {
                case ChartTimeframe.OneMinute:
                    return 1;

                case ChartTimeframe.TwoMinute:
                    return 2;

                case ChartTimeframe.ThreeMinute:
                    return 3;

                case ChartTimeframe.FiveMinute:
                    return 5;

                case ChartTimeframe.TenMinute:
                    return 10;

                case ChartTimeframe.FifteenMinute:
                    return 15;

                case ChartTimeframe.ThirtyMinute:
                    return 30;

                case ChartTimeframe.SixtyMinute:
                    return 60;
            }

            return 0;
        }

        private bool IsPreMarketDisabled {
            get {
                // A setting of 0 minutes is how pre-market is turned off for all charts.
                return ChartGlobalSettings.Charts.PREMARKET_MINUTES == 0;
            }
        }
        private int GetPreMarketMinutes() {
            int preMarket = ChartGlobalSettings.Charts.PREMARKET_MINUTES;
            // The global minutes apply only while this chart shows pre-market; otherwise the
            // intraday request gets start_offset 0.
            return _showPreMarket ? preMarket : 0;
        }
        private bool IsPostMarketDisabled {
            get {
                return ChartGlobalSettings.Charts.POSTMARKET_MINUTES == 0;
            }
        }

        /// <summary>
        /// Works like GetPreMarketMinutes: the global post-market minutes are sent as end_offset
        /// only while this chart shows post-market, and 0 otherwise.
        /// </summary>
        private int GetPostMarketMinutes() {
            int postMarket = ChartGlobalSettings.Charts.POSTMARKET_MINUTES;
            return  _showPostMarket ? postMarket : 0;
        }

        /// <summary>
        /// Resizing matters only in browser mode. Any exception is caught and dropped, so a failed
        /// resize leaves the previous browser size in place.
        /// </summary>
        private void Charts_Resize(object sender, EventArgs eventArgs) {
            try {
                if (!_useBrowserInterface) {
                    return;
                }

                if (AdvancedOEPPopoutMode) {
                    SaveAdvancedOEPPopoutSize();
                }

                Control control = (Control)sender;
                bool maximized = false;
                // The minimized flag is remembered, so that the next Normal state after a minimize
                // passes maximized = true to the script as a restore signal.
                if (WindowState == FormWindowState.Minimized) {
                    isChartsMinimized = true;
                } else if (WindowState == FormWindowState.Normal && isChartsMinimized == true) {
                    isChartsMinimized = false;
                    maximized = true;
                }

                if (WindowState == FormWindowState.Normal) {
                    // The browser is skipped while loading. Otherwise it is sized to the form
                    // minus the spacing: a 1000x700 form with 20 and 40 spacing gives 980x660.
                    if (_webBrowser.IsLoading == false) {
                        int minWidth = control.Width - _webBrowserSpacingWidth;
                        int minHeight = control.Height - _webBrowserSpacingHeight;
                        _webBrowser.MinimumSize = new Size(minWidth, minHeight);
                        _webBrowser.Size = new Size(minWidth, minHeight);
                        _chartJSBridgeExcuteScript?.ExecuteWindowMinimizeUpdate(maximized);
                    }
                }
            } catch (Exception e) {
                var s = e.StackTrace;
            }
        }

        /// <summary>
        /// Stops and detaches the timers first so that no tick runs against data cleared further
        /// down. It then cancels pending requests and removes handlers from long-lived publishers,
        /// so those event lists no longer refer to this form. Everything runs in one try with an
        /// empty catch, so an exception skips the steps after it.
        /// </summary>
        private void Chart_FormClosing(object sender, FormClosingEventArgs e) {
            try {
                _updateTimer.Stop();
                _updateTimer.Tick -= _updateTimer_Tick;
                if (_initializedTimer != null) {
                    _initializedTimer.Stop();
                    _initializedTimer.Tick -= initializedTimer_Tick;
                }

                if (_barTimer != null) {
                    _barTimer.Stop();
                    _barTimer.Tick -= _barTimer_Tick;
                }

                // A pending bar request is aborted so its reply is not handled after the chart
                // data is reset.
                if (_outstandingRequest != null) {
                    _outstandingRequest.Abort();
                }
                if (_lastPriceRequestToken != null) {
                    _lastPriceRequestToken.Cancel();
                    _lastPriceRequestToken = null;
                }

                if (_smartStopRequestToken != null) {
                    _smartStopRequestToken.Cancel();
                    _smartStopRequestToken = null;
                }

                if (_heartServerRequestCancelToken != null) {
                    CancelPreviousHeartRequest();
                }

                if (_historicalAiRequestCancelToken != null) {
                    CancelPreviousAiRequest();
                }

                if (_lastPriceListener != null) {
                    _lastPriceListener.LastPriceReceived -= Listener_LastPriceReceived;
                    _lastPriceListener = null;
                }

                if (_MenuToolBar != null) {
                    _MenuToolBar.BuyMenu.MouseMove -= BuyMenu_MouseMove;
                    _MenuToolBar.ShortMenu.MouseMove -= ShortMenu_MouseMove;
                }

                // Modify items were wired to MenuItem_Click and add items to
                // MenuItem_Click_AddIndicator. The "Modify Indicator:" text is what tells them
                // apart here.
                foreach (object itemObj in _indicatorsToolStripMenuItem.DropDownItems) {
                    TiqColumnMenuItem item = itemObj as TiqColumnMenuItem;
                    if (item != null && item.Text.Contains("Modify Indicator:")) {
                        item.Click -= MenuItem_Click;
                    } else if (item != null) {
                        item.Click -= MenuItem_Click_AddIndicator;
                    }
                }
                // Data is reset before the areas, series and indicator list are cleared.
                ResetData();
                chart1.ChartAreas.Clear();
                chart1.Series.Clear();
                CurrentChartIndicators.Clear();
                chart1.AnnotationSelectionChanged -= Chart1_AnnotationSelectionChanged;
                chart1.AnnotationPositionChanged -= Chart1_AnnotationPositionChanged;
                chart1.AnnotationPositionChanging -= Chart1_AnnotationPositionChanging;
                chart1.MouseClick -= chart1_Click;
                chart1.MouseEnter -= Chart1_MouseEnter;
                chart1.MouseLeave -= Chart1_MouseLeave;
                chart1.MouseDown -= Chart1_MouseDown;
                // The context menu handlers are detached only when NotPrimitiveMode is true.
                if (NotPrimitiveMode) {
                    chart1.ContextMenuStrip.Opening -= ContextMenuStrip_Opening;
                    chart1.ContextMenuStrip.Opening -= LayoutManager.Instance().contextMenuStrip_Opening;
                    chart1.ContextMenuStrip.Dispose();
                    if (flowLayoutPanelMenuContainer != null && flowLayoutPanelMenuContainer.ContextMenuStrip != null)
                        flowLayoutPanelMenuContainer.ContextMenuStrip.Opening -= ContextMenuStrip_Opening;
                }
                UnsubscribeClickEventsToolStripMenus();
                UnsubscribeMarketDataClientOnFormClose();
                UnsubscribeMarketDataClientPlusOnFormClose();
                _toolStripMenuItemProperties.DropDownOpening -= _toolStripMenuItemSymbolLinking_DropDownOpening;
                _toolStripMenuItemSymbolLinking.DropDownOpening -= _toolStripMenuItemSymbolLinking_DropDownOpening;
                // The hidden, future and data lists are emptied so that the form holds no more bar
                // data once it closes.
                _hiddenPricePoints.Clear();
                _futurePricePoints.Clear();
                _dataList.Clear();

                picLogoCompany.LoadCompleted -= CompanyLogoManager.symbolPictureBox_LoadCompleted;
                GuiEnvironment.ChartTradeAccounts.ListChanged -= ChartTradeAccountsListChanged;
                MouseWheel -= Chart_MouseWheel;
                ChartEnvironment.CrossHairSynchronization.Remove(CrossHairSync);
                _connectionMaster.LoginManager.AccountStatusUpdate -= LoginManager_AccountStatusUpdate;
                linkLabel.Links.Remove(_link);
                _link = null;
                // The column manager is unsubscribed and then set to null. GetIndicatorCodes uses
                // it, so no request should be built after this point.
                _columnManager.ColumnLibraryReceived -= _columnManager_ColumnLibraryReceived;
                _columnManager = null;
                UnSubscribeHaltAlerts();
                UnSubscribeWebBrowserEvents();
                _browserTradeDataDebounceTimer?.Dispose();
                _cleanupTimer?.Dispose();
                // The support and resistance alert feed is detached and then unsubscribed from all
                // its streams, and the other alert manager, when it exists, is unsubscribed too.
                _streamingAlertsNextSupportResistanceManager.DataUpdated -= StreamingAlertsNextSupportResistanceManager_DataUpdated;
                _streamingAlertsNextSupportResistanceManager.UnsubscribedAll();
                _streamingAlertsManager?.UnsubscribedAll();
            } catch { }
        }
    }
}
