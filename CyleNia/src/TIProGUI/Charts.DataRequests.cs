/*
 * Builds the text prototypes for server grid requests, sends them through SingleGridRequest and
 * turns the CSV replies into TIDataPoint lists for the chart and its JavaScript bridge.
 * DisplayChart clears the pending request and update timer, then RequestSymbolInitialData either
 * starts a full load (primary, comparison symbols and optionally the PnP chart) or an incremental
 * update anchored at the newest bar. The methods share _outstandingRequest,
 * _outstandingPnPRequest, _initialDataRequestInProcess, the comparison backfill flag and counter,
 * and PNPStateModel, whose dates and x positions link full loads, backfills and updates. Most
 * response handlers pass chart and bridge work to MiscHelper.BeginInvokeIfRequired with this form.
 * Comparison symbols are stored as CSV on their models first, then drawn as line series on the
 * secondary axis with x positions matched to the primary series.
 */
using CefSharp;
using LumenWorks.Framework.IO.Csv;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Add a new instance of this form to your controls and set the SymbolData object on creation.
    /// </summary>
    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        /// <summary>
        /// Draws up to about five rounded price labels with matching horizontal gridlines on
        /// AxisY2, using NiceScale to choose the spacing and the rounded bounds.
        /// </summary>
        private void SetGridLineCustomLabelWithNiceScale(double min, double max, ChartArea chartArea, Color currentLabelColor)
        {
            NiceScale niceScale = new NiceScale(min, max);
            niceScale.SetMaxTicks(5);

            double tickSpacing = niceScale.GetTickSpacing();
            // The rounded top replaces the raw max, so the loop runs up to the last nice tick
            // rather than stopping short of it.
            max = niceScale.GetNiceMax();

            // A floor on the step keeps the loop moving; a zero spacing would never reach max.
            if (tickSpacing < 0.001)
                tickSpacing = 0.001;

            double startingValue = niceScale.GetNiceMin();
            // When the rounded bottom equals the raw min, the first label moves up one step so no
            // label sits on the lower edge; for example min 10, nice min 10 and spacing 2 start
            // labelling at 12.
            if (startingValue == min)
                startingValue = niceScale.GetNiceMin() + tickSpacing;

            // The unit style is chosen once from the top value, so every label in this area is
            // written with the same scale.
            GuiEnvironment.DoubleFriendlyStringType friendlyStringType = GuiEnvironment.GetDoubleFriendlyStringType(max);

            for (double axisY = startingValue; axisY <= max; axisY += tickSpacing)
            {
                // Only ticks inside the currently visible Y2 range get a label and gridline; ticks
                // scrolled out of view are skipped.
                if (chartArea.AxisY2.ScaleView.ViewMinimum <= axisY && axisY <= chartArea.AxisY2.ScaleView.ViewMaximum)
                {
                    // The main price area shows a dollar price in the price format for that value,
                    // while any other area shows the friendly N2 number instead.
                    string label = "$" + axisY.ToString(GetPriceFormat(axisY));
                    if(chartArea != _chartArea)
                        label = GuiEnvironment.ToFriendlyString(axisY, friendlyStringType, "N2");
                    // The label covers axisY plus or minus CUSTOM_LABEL_OFFSET, so it is centred
                    // on its tick.
                    CustomLabel customLabel = new CustomLabel(axisY - CUSTOM_LABEL_OFFSET, axisY + CUSTOM_LABEL_OFFSET, label, 0, LabelMarkStyle.None)
                    {
                        ForeColor = currentLabelColor
                    };
                    chartArea.AxisY2.CustomLabels.Add(customLabel);
                    AddCustomHorizontalGridline(axisY, chartArea);
                }
            }
        }

        private double GetPoint(ColumnDataPoint p)
        {
            return p.Point;
        }

        /// <summary>
        /// Returns false only when all four values are strictly positive; any zero or negative
        /// value marks the bar as empty, so (10, 12, 9, 0) gives true.
        /// </summary>
        public static bool IsEmpty(double h, double j, double k, double l)
        {
            if (h > 0 && j > 0 && k > 0 && l > 0)
                return false;

            return true;

        }
        
        /// <summary>
        /// Aborts any pending request and stops the periodic update timer before a fresh full load,
        /// so the new load starts with no earlier request or timer tick still running.
        /// </summary>
        public void DisplayChart()
        {
            if (_outstandingRequest != null)
            {
                _outstandingRequest.Abort();
            }

            if (_updateTimer.Enabled)
            {
                _updateTimer.Stop();
            }

            RequestSymbolInitialData();
        }

        private void RequestSymbolUpdateData()
        {
            // An update asks only for bars from _newestDate onward instead of reloading the full
            // history.
            RequestSymbolInitialData(_newestDate, true);
        }

        /// <summary>
        /// Entry point for both full loads (update false) and incremental updates (update true),
        /// with an optional time anchor passed on to the prototype.
        /// </summary>
        private void RequestSymbolInitialData(DateTime? referenceDate = null, bool update = false)
        {
            try
            {
                if (_outstandingRequest != null)
                {
                    // An update that arrives while the initial load is still running is dropped,
                    // so the full load is not aborted by a timer tick.
                    if (update && _initialDataRequestInProcess)
                        return;

                    _outstandingRequest.Abort();
                }

                // The form's liveness action is given to the send manager only when the manager
                // has none yet.
                if (_connectionMaster.SendManager.IsTheGuiAliveAction == null && _isTheGuiAliveAction != null)
                {
                    _connectionMaster.SendManager.IsTheGuiAliveAction = _isTheGuiAliveAction;
                }

                if (update)
                {
                    UpdateChartData(referenceDate);
                }
                else
                {
                    RequestNewTickerSymbolData(referenceDate);

                    // The PnP chart is loaded with the full load only when no backfill is running,
                    // the browser interface and PnP chart are enabled, and the model reports that
                    // a new PnP load is needed.
                    if (!_backfillRequestInProcess && _useBrowserInterface && PNPStateModel.ShouldRequestNewPnP(_symbol) && _pnpChartEnabled)
                    {
                        RequestNewPnPTickerSymbolData();
                    }
                }
            }
            catch (Exception e)
            {
                e.ToString();
            }
        }

        private void UpdateChartData(DateTime? referenceDate)
        {
            // Snapshot mode shows a fixed chart, so periodic updates stop here.
            if (SnapshotMode)
                return;

            RequestNewUpdateTickerSymbolData(referenceDate);

            if (_useBrowserInterface && _pnpChartEnabled)
            {
                // A symbol or timeframe change triggers a full PnP reload; otherwise an
                // incremental PnP update runs only once an earlier PnP load has set OldestDate.
                if (PNPStateModel.ShouldRequestNewPnP(_symbol))
                {
                    RequestNewPnPTickerSymbolData();
                }
                else if (PNPStateModel.OldestDate != null)
                {
                    RequestNewUpdatePnPTickerSymbolData(referenceDate);
                }
            }
        }
        /// <summary>
        /// Sends a stand-alone request that is not stored in _outstandingRequest, so the abort
        /// logic for the main chart does not cancel it; only a valid reply for the requested symbol
        /// is processed.
        /// </summary>
        private void RequestSimpleTiDataPoints(string symbol, ChartTimeframe timeframe, bool preMarket, bool postMarket, int rowCount)
        {
            new SingleGridRequest(symbol, GetRequestSimpleTiDataPointsPrototype(timeframe, preMarket, postMarket, rowCount), INITIAL_BARS_TO_LOAD, 0,
    null, null, null, _connectionMaster.SendManager, this, (response) =>
    {
        if (response.IsPrimarySymbol && response.IsValid && String.Equals(response.Symbol, symbol))
        {
            GatherDataFromSimpleTiDataPoints(response.CsvData, response.Symbol, timeframe);
        }
    });
        }
        private string GetRequestSimpleTiDataPointsPrototype(ChartTimeframe timeframe , bool preMarket, bool postMarket, int rowCount)
        {
            // Daily, weekly and monthly use the daily prototype with a candle size name; every
            // other timeframe uses the intraday prototype with minutes per candle.
            bool isIntraday = timeframe != ChartTimeframe.Daily && timeframe != ChartTimeframe.Weekly && timeframe != ChartTimeframe.Monthly;
            int rowCountPlusOne = rowCount;
            string name = timeframe.ShortName();
            // Pre and post market minutes become start and end offsets only when their flags are
            // set; otherwise the offset is 0.
            int PRE_MARKET_SHIFT = preMarket ? ChartGlobalSettings.Charts.PREMARKET_MINUTES : 0;
            int POST_MARKET_SHIFT = postMarket ? ChartGlobalSettings.Charts.POSTMARKET_MINUTES : 0;
            string extraVariables = string.Empty;


            // Adds an AVG_VOLUME column built from the server's average expression over
            // BARS_FOR_VOLUME_AVERAGE bars of VOLUME.
            string avgVolumePattern = "{AVG_VOLUME {{average(" + BARS_FOR_VOLUME_AVERAGE + ", 1, \"VOLUME\", 1)}}}";
            string outerPack = string.Empty;

            // In these verbatim strings the doubled braces are sent literally; the daily form also
            // asks for SWING_EXIT, which the intraday form leaves out. With rowCount 100 the tail
            // reads "{row_count 100 pack 1 candle_size " followed by the timeframe's short name.
            string prototype =
            @"daily {{START {{current(""start"")}}} {END {{current(""end"")}}} {OPEN {{}}} {HIGH {{}}} {LOW {{}}} {CLOSE {{}}} {VOLUME {{}}} {SWING_EXIT {{}}} " + avgVolumePattern + extraVariables + "}" +
                                       " {row_count " + rowCountPlusOne + outerPack + " pack 1 candle_size " + name + "}";

            if (isIntraday)
            {
                prototype = "intraday" +
                             @" {{START {{current(""start"")}}} {END {{current(""end"")}}} {OPEN {{}}} {HIGH {{}}} {LOW {{}}} {CLOSE {{}}} {VOLUME {{}}} " +
                             avgVolumePattern + extraVariables + "}" +
                             " {row_count " + rowCountPlusOne + outerPack + " pack 1 minutes_per_candle " + GetMinutesPerCandle(timeframe) + " start_offset " +
                             PRE_MARKET_SHIFT + " end_offset " + POST_MARKET_SHIFT + "}";
            }
            return prototype;
        }

        /// <summary>
        /// Parses the CSV reply into TIDataPoints and hands the full list to the bridge; unlike the
        /// PnP parser it keeps rows with empty prices.
        /// </summary>
        private void GatherDataFromSimpleTiDataPoints(string body, string symbol, ChartTimeframe timeframe)
        {
            try
            {
                List<TIDataPoint> dataPoints;
                dataPoints = new List<TIDataPoint>();

                using (TextReader reader = new StringReader(body))
                {
                    using (CsvReader csv = new CsvReader(reader, true))
                    {
                        // The CsvReader is created with headers enabled, so the first CSV line
                        // supplies the column names used as row keys.
                        string[] headers = csv.GetFieldHeaders();

                        while (csv.ReadNextRecord())
                        {
                            RowData row = new RowData();

                            for (int i = 0; i < headers.Length; i++)
                            {
                                row.Data.Add(headers[i].ToString(), csv[headers[i]]);
                            }

                            // The symbol is not a CSV column, so it is added to each row before
                            // MakeTIDataPoint builds the point.
                            row.Data.Add("SYMBOL", symbol);

                            TIDataPoint dataPoint;

                            dataPoint = MakeTIDataPoint(row);
                            dataPoints.Add(dataPoint);
                        }
                        
                    }
                }


                // The bridge call is queued through BeginInvokeIfRequired so it runs on the form's
                // thread.
                MiscHelper.BeginInvokeIfRequired(this, delegate {
                    _chartJSBridgeExcuteScript?.ExecuteChartDataSimpleTiDataPoints(dataPoints, symbol, timeframe);
                });
  
            }
            catch (Exception e)
            {
                e.ToString();
            }
        }

        /// <summary>
        /// Asks for the latest bars after referenceDate so the periodic update can add or replace
        /// recent bars on the primary series and on comparison lines.
        /// </summary>
        private void RequestNewUpdateTickerSymbolData(DateTime? referenceDate = null)
        {
            // The previous request object is dropped before the new one is assigned.
            _outstandingRequest = null;

            // Here the reference date fills a different constructor slot than in the full load, so
            // the server window is anchored at that date for an update.
            _outstandingRequest = new SingleGridRequest(_symbol, GetPrototype(referenceDate, true), 2, GetExtraRowCount(),
                null, referenceDate, GetOldestAnchor(), _connectionMaster.SendManager, this, (response) =>
            {
                if (response.IsPrimarySymbol && response.IsValid && String.Equals(response.Symbol, _symbol))
                {
                    GatherDataFromPeriodicUpdate(response.CsvData, response.Symbol);
                }
                // Comparison updates are skipped while a comparison backfill is in progress, so
                // the backfill can finish inserting older points first.
                if(response.IsComparisonSymbol && response.IsValid && !_backfillComparisonSymbolsRequest)
                {
                    RenderUpdateComparisonLineChart(response.CsvData, response.Symbol);
                }
            }, _enableComparisonDataSymbols.Where(x=> !string.IsNullOrEmpty(x.CsvData)).Select(x=> x.Symbol).ToList());
        }

        private void RequestNewTickerSymbolData(DateTime? referenceDate = default(DateTime?))
        {
            // In popout mode the bridge is only told about the new symbol and no server data is
            // requested.
            if (AdvancedOEPPopoutMode) {
                _chartJSBridgeExcuteScript?.ExecuteChartRequestingNewSymbol(_symbol, this.ChartTimeframe);
                return;
            }

            // Marks the full load as running; RequestSymbolInitialData checks this flag to drop
            // updates that arrive meanwhile.
            _initialDataRequestInProcess = true;
            // Normally only comparison symbols with no CSV yet are requested again.
            var symbolsToRequestFromServer = _enableComparisonDataSymbols.Where(x => string.IsNullOrEmpty(x.CsvData)).Select(x => x.Symbol).ToList();
            // During a backfill every enabled comparison symbol is requested, and the counter is
            // reset so ComparisonsBackFillRequestFinished can count the replies.
            if (_backfillRequestInProcess)
            {
                _backfillComparisonSymbolsRequest = true;
                _comparisonBackfillCount = 0;
                symbolsToRequestFromServer = _enableComparisonSymbols;
            }
            else
            {
                // Profile, support and resistance, halt alerts and the bridge notice are requested
                // only for a new symbol, not for a backfill.
                _companyProfileManager.RequestNow(_symbol);
                _streamingAlertsNextSupportResistanceManager.GetNextResistanceSupport(_symbol);
                _chartJSBridgeExcuteScript?.ExecuteChartRequestingNewSymbol(_symbol, this.ChartTimeframe);
                SubscribeHaltAlerts();
                // Streaming alerts are requested here only when the JavaScript chart already
                // reports itself ready.
                if (_chartJSBridgeInteractionObj?.ChartJsReady == true)
                {
                    RequestStreamingAlerts();
                }
            }
            ChartPerfLog.Log(this, $"[RequestNewTickerSymbolData] Server request sent for {_symbol} " +
                $"at +{_setSymbolStopwatch.ElapsedMilliseconds}ms from SetTheSymbol");
            _outstandingRequest = new SingleGridRequest(_symbol, GetPrototype(referenceDate), INITIAL_BARS_TO_LOAD, GetExtraRowCount(),
                referenceDate, null, GetOldestAnchor(), _connectionMaster.SendManager, this, (response) =>
            {
                // Primary replies are handled only while the initial load flag is still set, so a
                // late reply after the load has ended is ignored.
                if (_initialDataRequestInProcess)
                {
                    if (response.IsPrimarySymbol && response.IsValid)
                    {
                        Console.WriteLine("Init Primary Symbol :" + response.Symbol);
                        GatherInitialChartData(response.CsvData, response.Symbol);
                    }
                    else if (!response.IsPrimarySymbol && !response.IsValid)
                    {
                        _initialDataRequestInProcess = false;
                    }
                }
                if (response.IsComparisonSymbol && response.IsValid)
                {
                    // The backfill flag decides whether comparison data is added in front of
                    // existing points or rendered as a fresh series.
                    if (_backfillComparisonSymbolsRequest)
                    {
                        Console.WriteLine("Update Comparison Symbol Backfill:" + response.Symbol);
                        PrepareBackfillComparisonData(response.CsvData, response.Symbol);
                    }
                    else
                    {
                        Console.WriteLine("Init Comparison Symbol :" + response.Symbol);
                        PrepareComparisonData(response.CsvData, response.Symbol);
                    }
                }
            }, symbolsToRequestFromServer);
        }

        /// <summary>
        /// Stores the new timeframe and range on the PnP model before a full PnP reload, because
        /// GetPnPPrototype reads them from the model.
        /// </summary>
        private void SetPnPChartTimeFrame(ChartTimeframe timeframe, PnPChartTimeFrameRange range)
        {
            PNPStateModel.Timeframe = timeframe;
            PNPStateModel.SetTimeFrameFromRange(range);

            RequestNewPnPTickerSymbolData();
        }

        private void RequestPnPBackfill()
        {
            // The backfill flag makes the response handler number the returned points before the
            // existing ones instead of replacing the chart.
            PNPStateModel.IsBackFillRequest = true;
            RequestNewPnPTickerSymbolData(PNPStateModel.OldestDate);
        }

        private void RequestNewPnPTickerSymbolData(DateTime? referenceDate = null)
        {
            if (_outstandingPnPRequest != null)
            {
                // The old request's callback is cancelled before it is aborted, so a late reply
                // from it cannot reach the chart.
                _outstandingPnPRequest.CancelListenerCallback();
                _outstandingPnPRequest.Abort();
            }

            // Only a full load records the symbol and marks the model as initialised; a backfill
            // keeps the current state.
            if (!PNPStateModel.IsBackFillRequest)
            {
                PNPStateModel.Symbol = _symbol;
                PNPStateModel.IsInitialed = true;
            }
  
            _outstandingPnPRequest = new SingleGridRequest(_symbol, GetPnPPrototype(referenceDate), INITIAL_BARS_TO_LOAD, 0,
              referenceDate, null, null, _connectionMaster.SendManager, this, (response) =>
              {
                  if (response.IsPrimarySymbol && response.IsValid)
                  {
                      MiscHelper.BeginInvokeIfRequired(this, delegate
                            {
                                if (PNPStateModel.IsBackFillRequest)
                                {
                                    List<TIDataPoint> pnpBackFillDataPoints = PreparePnPChartData(response.CsvData, response.Symbol);

                                    // The first returned point is the oldest, so its start becomes
                                    // the anchor for the next backfill.
                                    if (pnpBackFillDataPoints.Count > 0)
                                        PNPStateModel.OldestDate = pnpBackFillDataPoints[0].Start;

                                    // Walks from newest to oldest, giving each point the x just
                                    // before the current first one; with FirstPnPDataPointXValue 0
                                    // and three points the x values become -3, -2 and -1 from
                                    // oldest to newest.
                                    for (int i = pnpBackFillDataPoints.Count - 1; i >= 0; i--)
                                    {
                                        TIDataPoint dataPoint = pnpBackFillDataPoints[i];
                                        dataPoint.XValue = PNPStateModel.FirstPnPDataPointXValue - 1;
                                        PNPStateModel.FirstPnPDataPointXValue = dataPoint.XValue;
                                    }
                                    PNPStateModel.IsBackFillRequest = false;
                                    _chartJSBridgeExcuteScript?.ExecuteChartPnPDataHistory(pnpBackFillDataPoints);
                                }
                                else
                                {
                                    List<TIDataPoint> newPnPDataPoints = PreparePnPChartData(response.CsvData, response.Symbol);

                                  
                                    // A full load numbers points from 0 and records the oldest
                                    // date, first x and last point that later backfills and
                                    // updates build on; an empty reply leaves these values
                                    // unchanged.
                                    if (newPnPDataPoints.Count > 0)
                                    {
                                        PNPStateModel.OldestDate = newPnPDataPoints[0].Start;
                                        PNPStateModel.FirstPnPDataPointXValue = newPnPDataPoints[0].XValue;
                                        PNPStateModel.LastDataPoint = newPnPDataPoints.LastOrDefault();
                                    }

                                    _chartJSBridgeExcuteScript?.ExecuteChartPnPDataInit(newPnPDataPoints, PNPStateModel.Timeframe, PNPStateModel.Range, response.Symbol);
                                }
                            } );
                }
              });
        }

        private void RequestNewUpdatePnPTickerSymbolData(DateTime? referenceDate = null)
        {
            if (_outstandingPnPRequest != null)
            {
                _outstandingPnPRequest.CancelListenerCallback();
                _outstandingPnPRequest.Abort();
            }

            // Requests recent PnP bars anchored at referenceDate; GetPnPPrototype uses 60 rows for
            // updates.
            _outstandingPnPRequest = new SingleGridRequest(_symbol, GetPnPPrototype(referenceDate, true), 2, GetExtraRowCount(),
                null, referenceDate, GetOldestAnchor(), _connectionMaster.SendManager, this, (response) =>
                {
                    if (response.IsPrimarySymbol && response.IsValid && String.Equals(response.Symbol, _symbol))
                    {

                        MiscHelper.BeginInvokeIfRequired(this, delegate
                        {
                            List<TIDataPoint> newPnPDataPoints = PreparePnPChartData(response.CsvData, response.Symbol);

                            // Without a last point from a full load there is no x to continue
                            // from, so the update is discarded.
                            if (PNPStateModel.LastDataPoint is null) return;

                            // Points are matched by start time against the last known point; for
                            // example with the last point at x 250, a reply holding that bar and
                            // the next one gives x 250 and 251. Older points keep the x
                            // PreparePnPChartData gave them.
                            foreach (var dataPoint in newPnPDataPoints)
                            {

                                if (dataPoint.StartTimeT == PNPStateModel.LastDataPoint.StartTimeT)
                                {
                                    dataPoint.XValue = PNPStateModel.LastDataPoint.XValue; //update
                                }
                                else if (dataPoint.StartTimeT > PNPStateModel.LastDataPoint.StartTimeT)
                                {
                                    dataPoint.XValue = PNPStateModel.LastDataPoint.XValue + 1; //append
                                    PNPStateModel.LastDataPoint = dataPoint;

                                }
                            }
                            _chartJSBridgeExcuteScript?.ExecuteChartPnPDataUpdate(newPnPDataPoints);
                        });
                    }
                });
        }
        /// <summary>
        /// Builds the PnP request text: an optional at_time anchor in time_t seconds,
        /// INITIAL_BARS_TO_LOAD rows or 60 for updates, and a candle size of day, week or month.
        /// </summary>
        private string GetPnPPrototype(DateTime? oldestDate = null, bool updateOnly = false)
        {
            string anchor = "";
            if (oldestDate != null)
            {
                anchor = " at_time " + ServerFormats.ToTimeT((DateTime)oldestDate);
            }

            int rows = INITIAL_BARS_TO_LOAD;
            if (updateOnly)
                rows = 60;

            string name = "day";
            if (this.PNPStateModel.Timeframe == ChartTimeframe.Monthly)
                name = "month";
            else if (this.PNPStateModel.Timeframe == ChartTimeframe.Weekly)
                name = "week";

            string prototype =
            @"daily {{START {{current(""start"")}}} {END {{current(""end"")}}} {OPEN {{}}} {HIGH {{}}} {LOW {{}}} {CLOSE {{}}}}" +
                                       " {row_count " + rows + anchor + " pack 1 candle_size " + name + "}";

            // For intraday PnP timeframes the daily text is replaced by one using minutes per
            // candle and the form's pre and post market offsets.
            if (this.PNPStateModel.IsTimeframeIntraday())
            {
                int minutesPerCandle = PNPStateModel.GetMinutesPerCandle();

                prototype = @"intraday {{START {{current(""start"")}}} {END {{current(""end"")}}} {OPEN {{}}} {HIGH {{}}} {LOW {{}}} {CLOSE {{}}}}" +
                            " {row_count " + rows + anchor + " pack 1 minutes_per_candle " + minutesPerCandle + " start_offset " + this.GetPreMarketMinutes() + " end_offset " + this.GetPostMarketMinutes() + "}";
            }
            return prototype;
        }

        /// <summary>
        /// Parses the CSV into TIDataPoints, dropping bars that IsEmpty rejects and numbering the
        /// kept ones consecutively from xValue; rows valid, empty, valid with xValue 0 give x 0 and
        /// 1.
        /// </summary>
        private List<TIDataPoint> PreparePnPChartData(string body, string symbol, int xValue = 0)
        {
            List<TIDataPoint> dataPoints = new List<TIDataPoint>();

            using (TextReader reader = new StringReader(body))
            {
                using (CsvReader csv = new CsvReader(reader, true))
                {
                    string[] headers = csv.GetFieldHeaders();

                    while (csv.ReadNextRecord())
                    {
                        RowData row = new RowData();

                        for (int i = 0; i < headers.Length; i++)
                            row.Data.Add(headers[i], csv[headers[i]]);

                        row.Data.Add("SYMBOL", symbol);

                        TIDataPoint dataPoint = MakeTIDataPoint(row);

                        if (!IsEmpty(dataPoint.Open, dataPoint.High, dataPoint.Low, dataPoint.Close))
                        {
                            dataPoint.XValue = xValue;
                            dataPoints.Add(dataPoint);
                            xValue++;
                        }
                    }
                }
            }

            return dataPoints;
        }

        private void CompanyProfileManager_ProfileReceived(CompanyProfileInfo profileInfo)
        {
            // Only a profile for the symbol currently shown is passed on; a late profile for an
            // earlier symbol is dropped.
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                // ProfileReceived can fire before DisplayChart() has set _symbol — skip those spurious null fires
                if (profileInfo != null && Symbol == profileInfo.Symbol)
                {
                    _chartJSBridgeExcuteScript?.ExecuteCompanyProfileData(profileInfo);
                }

            });
        }

        private void PrepareBackfillComparisonData(string csvData, string symbol)
        {
            // The counter rises when the reply arrives, before the render is queued, so the finish
            // check counts replies received.
            _comparisonBackfillCount++;
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                RenderBackfillComparisonData(csvData, symbol);
            });
        }
        private void PrepareComparisonData(string csvData, string symbol)
        {

            // The comparison model list is built on first use if it has not been prepared yet.
            if (_enableComparisonDataSymbols == null)
            {
                PrepareEnabledComparisonModel(true);
            }
            var symbolModel = _enableComparisonDataSymbols.FirstOrDefault(x => x.Symbol.EqualsIgnoreCase(symbol));

            // A reply for a symbol that is no longer enabled is ignored.
            if (symbolModel == null) return;

            // Storing the CSV marks this symbol as loaded, so later update requests include it and
            // RenderInitialComparisonData can draw it.
            symbolModel.CsvData = csvData;

            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                RenderInitialComparisonData(symbol);
            });
        }
        /// <summary>
        /// Adds older comparison bars in front of an existing comparison line after a backfill,
        /// keeping OriginalPoints and the drawn series in step.
        /// </summary>
        private void RenderBackfillComparisonData(string csvData, string symbol)
        {
            // With no primary points there is nothing to align against, so the backfill is not
            // drawn.
            if (_priceSeries.Points.Count == 0) {
                return;
            }
            var series = GetComparisonSeriesForSymbol(symbol);
            var symbolModel = _enableComparisonDataSymbols.FirstOrDefault(x => x.Symbol == symbol);
            if (symbolModel == null || series is null) return;

            List<TIDataPoint> existingTIDataPoints = series.Points.OfType<TIDataPoint>().ToList();
            // The CSV is parsed twice so the drawn points can be scaled by the ratio while the
            // second set keeps the unscaled values for the tooltip and OriginalPoints; both come
            // from the same CSV, so index i is the same bar in each.
            List<TIDataPoint> tiDataPointsForChart = GetTIDataPointsForChartComparison(csvData, symbol);
            //needed to add them back
            List<TIDataPoint> tiDataPointsForChartTooltip = GetTIDataPointsForChartComparison(csvData, symbol);

            double updateXValue = symbolModel.OriginalPoints.FirstOrDefault()?.XValue ?? 0; // saving points points and update will happen on next update of primary series
            updateXValue -= 1;
            // Walks newest to oldest and skips bars whose start already exists on the line; with
            // the first original x at 0, two new bars get -1 (newer) and -2 (older).
            for (int i = tiDataPointsForChart.Count - 1; i >= 0; i--)
            {
                var updatedPoint = tiDataPointsForChart[i];
                if (!existingTIDataPoints.Any(x => x.Start == updatedPoint.Start))
                {
                    updatedPoint.XValue = updateXValue;
                    updatedPoint.BorderColor = symbolModel.SelectedColor;
                    updatedPoint.Color = symbolModel.SelectedColor;
                    updatedPoint.BorderWidth = ComparisonSymbolLineWidth;
                    updatedPoint.SetComparisonPointWithRatio(symbolModel.Ratio);
                    // A new point is drawn only when there is no anchor point or it is not left of
                    // the anchor, but it is still added to OriginalPoints either way.
                    if(_comparisonAnchorPoint is null || updatedPoint.XValue >= _comparisonAnchorPoint.XValue)
                        series.Points.Insert(0, updatedPoint);
                    tiDataPointsForChartTooltip[i].XValue = updateXValue;
                    symbolModel.OriginalPoints.Insert(0, tiDataPointsForChartTooltip[i]);
                    updateXValue -= 1;
                }
            }


            symbolModel.TotalRenderPoint = series.Points.Count;
            SetCurrentXForComparisonLabel(symbolModel.Symbol);
            SetCurrentXForPrimarySymbolLegend();
            ResizeChart();
            _chartJSBridgeExcuteScript?.ExecuteComparisonDataHistory(symbolModel.Symbol, tiDataPointsForChartTooltip);

            // The backfill flag clears once the number of replies equals the number of enabled
            // comparison symbols, which lets comparison updates run again.
            if (ComparisonsBackFillRequestFinished())
            {
                _backfillComparisonSymbolsRequest = false;
            }
        }
        private bool ComparisonsBackFillRequestFinished()
        {
            var requestedSymbols = _enableComparisonSymbols.Count;
            return _comparisonBackfillCount == requestedSymbols;
        }
        /// <summary>
        /// Rebuilds comparison line series for one symbol, or for every loaded symbol when symbol
        /// is empty, and aligns their x values to the primary series.
        /// </summary>
        private void RenderInitialComparisonData(string symbol = null, double? xValue = null)
        {
            if (_priceSeries.Points.Count == 0)
            {
                return;
            }

            // Only models that already hold CSV data are drawn.
            var symbolModels = _enableComparisonDataSymbols.Where(x => !string.IsNullOrEmpty(x.CsvData) && (string.IsNullOrEmpty(symbol) || x.Symbol == symbol));
            if (!symbolModels.Any()) return;
            foreach (var symbolModel in symbolModels)
            {
                symbolModel.OriginalPoints = GetTIDataPointsForChartComparison(symbolModel.CsvData, symbolModel.Symbol);
                List<TIDataPoint> tiDataPointsForChart = GetTIDataPointsForChartComparison(symbolModel.CsvData, symbolModel.Symbol);
                var existingSeries = GetComparisonSeriesForSymbol(symbolModel.Symbol);
                // Any existing series for the symbol is removed first, so a re-render replaces the
                // line instead of adding a duplicate.
                if (existingSeries != null)
                    chart1.Series.Remove(existingSeries);
                Series line = new Series
                {

                    ChartType = SeriesChartType.Line,
                    BorderColor = symbolModel.SelectedColor,
                    Color = symbolModel.SelectedColor,
                    YAxisType = AxisType.Secondary,
                    ChartArea = _chartArea.Name,
                };

                // The price ratio is computed before points are added, because each point is
                // scaled with symbolModel.Ratio below.
                CalculateComparisonPointRatioForPrice(symbolModel, xValue, true);

                line.Tag = "Comparison_" + symbolModel.Symbol;
                line.Name = "Comparison_" + symbolModel.Symbol;

                List<TIDataPoint> newSymbolDataPoints = new List<TIDataPoint>();
                double primarySymbolXValue = 0;

                for (int i = 0; i < tiDataPointsForChart.Count; i++)
                {
                    TIDataPoint symbolDataPoint = tiDataPointsForChart[i];

                    // Bars earlier than the model's StartTime are dropped; a model with no
                    // StartTime gets an empty line.
                    if (symbolModel.StartTime != null && !(symbolDataPoint.Start < symbolModel.StartTime))
                    {
                        // Finds the first primary bar at or after the running x whose start is not
                        // earlier than this bar; with primary bars at 9:30, 9:35 and 9:40 (x 0 to
                        // 2), a comparison bar at 9:40 gets x 2, and a later bar with no primary
                        // match gets the previous x plus 1.
                        TIDataPoint primaryDataPoint = _initialTIDataPoints.FirstOrDefault(x => x.XValue >= primarySymbolXValue && x.Start >= symbolDataPoint.Start);
                        primarySymbolXValue = primaryDataPoint?.XValue ?? primarySymbolXValue + 1;

                        symbolDataPoint.XValue = primarySymbolXValue;
                        symbolDataPoint.BorderColor = symbolModel.SelectedColor;
                        symbolDataPoint.Color = symbolModel.SelectedColor;
                        symbolDataPoint.BorderWidth = ComparisonSymbolLineWidth;
                        symbolDataPoint.SetComparisonPointWithRatio(symbolModel.Ratio);

                        line.Points.Add(symbolDataPoint);

                        // The unscaled point at the same index gets the same x, and the rebuilt
                        // list replaces OriginalPoints so it holds only the bars that were drawn.
                        TIDataPoint originalDataPoint = symbolModel.OriginalPoints[i];
                        originalDataPoint.XValue = primarySymbolXValue;
                        newSymbolDataPoints.Add(originalDataPoint);

                    }
                }

                symbolModel.OriginalPoints = newSymbolDataPoints;
                symbolModel.TotalRenderPoint = line.Points.Count;
                Console.WriteLine("Add series :" + line.Name);
                chart1.Series.Add(line);

                SetCurrentXForComparisonLabel(symbolModel.Symbol);
                UpdateComparisonSymbolCompareTypeAnnotation(symbolModel);
            }
            SetCurrentXForPrimarySymbolLegend();
            ResizeChart();
            _chartJSBridgeExcuteScript?.ExecuteComparisonDataInit(_enableComparisonDataSymbols);
            // Once every enabled comparison symbol other than the primary has data and the initial
            // load has finished, the anchor point, ratio check and date label are set; the lookup
            // tooltip appears only outside the browser interface.
            if (_enableComparisonDataSymbols.Count(x => !string.IsNullOrEmpty(x.CsvData) && !x.Symbol.EqualsIgnoreCase(_symbol)) == _enableComparisonSymbols.Where(x => !x.EqualsIgnoreCase(_symbol)).Count()
                && !_initialDataRequestInProcess)
            {
                SetComparisonAnchorPointForDefault(false);
                RecheckAllRatiosAreFromTheSameXValue();
                SetComparisonAnchorPointDateLabel();
                if (_comparisonShouldDisplayTooltip && !_useBrowserInterface)
                {
                    DisplaySymbolLookupTooltip();
                }

            }
        }
    }
}
