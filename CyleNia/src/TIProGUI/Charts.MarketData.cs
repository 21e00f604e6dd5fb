/*
 * Connects a chart window to live trade quotes and to events raised by its embedded browser chart.
 * Quotes arrive through MarketDataClient callbacks registered under per-chart source ids; each
 * quote is filtered by symbol, its bid/ask is pushed to the browser, and for bar-updating
 * timeframes a bar update is built and sent over the JavaScript bridge on the UI thread while the
 * WinForms price series' last point is extended or a new bar appended. Browser stop-loss events
 * edit the shared position list, and browser lifecycle events load the chart URL and lock the
 * minimum size. A five-minute timer trims old data points and may request a garbage collection,
 * and a static registry of weak references lists open charts.
 */
#nullable enable

/**
 * @file Charts.MarketData.cs
 * @brief WinForms Implementation for the Chart
 */

/* Standard C# includes */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Runtime.Serialization.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CefSharp;
using CefSharp.WinForms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.Controls;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using CyleNia.TIProGUI.Properties;
using DalneVia.Clients.MarketData;
using DalneVia.Models;

namespace CyleNia.TIProGUI
{
    /**
     * @class Charts
     * @brief WinForms Implementation for the Chart
    */
    public partial class Charts :
        Form,
        IAcceptSymbolLinking,
        ISaveLayout,
        ISnapToGrid,
        IDemoMode,
        ICultureListener,
        IFont,
        IAccountStatusChanged,
        TopListRequest.Listener,
        IHandlesAIData,
        IContextMenuStrip,
        ISymbolLinkingChannel
    {
        /// <summary>
        /// Handles the browser's request to drop a temporary stop loss. On the UI thread it finds
        /// the first entry in the shared position list matching the displayed symbol, the account
        /// and the stop type. It marks that entry with the Chart source, writes it back at the same
        /// index, and then removes it, so the entry carries the Chart source when it leaves the
        /// list. No match leaves the list unchanged.
        /// </summary>
        private void OnBrowserRemoveTemporaryStopLossRequested(string accountName, MoneyMachineChartPositionStopType stopType)
        {
            this.BeginInvokeIfRequired(delegate
            {
                // The index is looked up in a ToList copy and then used against the live list, so
                // both must still hold the same order when the indexer runs.
                var existingPositionIndex = GuiEnvironment.MoneyMachineChartPositionDataList.ToList().FindIndex(
                x => x.Symbol == _symbol && x.AccountName == accountName && x.StopType == stopType);

                if (existingPositionIndex > -1)
                {
                    var updatedPosition = GuiEnvironment.MoneyMachineChartPositionDataList[existingPositionIndex];
                    updatedPosition.Source = MoneyMachineChartPositionSource.Chart;
                    GuiEnvironment.MoneyMachineChartPositionDataList[existingPositionIndex] = updatedPosition;

                    GuiEnvironment.MoneyMachineChartPositionDataList.Remove(updatedPosition);
                }
            });
        }

        /// <summary>
        /// Handles BrowserUpdateTemporaryStopLossRequested event.
        /// Updates the stop price of the matching position.
        /// </summary>
        /// <param name="accountName">The account name.</param>
        /// <param name="stopType">The stop loss type to update.</param>
        /// <param name="price">The new stop price value.</param>
        private void OnBrowserUpdateTemporaryStopLossRequested(string accountName, MoneyMachineChartPositionStopType stopType, double price)
        {
            this.BeginInvokeIfRequired(delegate
            {
                // FindIndex returns -1 when no entry matches, and the update is then skipped.
                var existingPositionIndex = GuiEnvironment.MoneyMachineChartPositionDataList.ToList().FindIndex(
                    x => x.Symbol == _symbol && x.AccountName == accountName && x.StopType == stopType);

                if (existingPositionIndex > -1)
                {
                    var updatedPosition = GuiEnvironment.MoneyMachineChartPositionDataList[existingPositionIndex];
                    updatedPosition.Source = MoneyMachineChartPositionSource.Chart;
                    updatedPosition.StopPrice = price;
                    // The changed entry is written back through the indexer, so the list holds it
                    // at the same position with the new stop price and the Chart source.
                    GuiEnvironment.MoneyMachineChartPositionDataList[existingPositionIndex] = updatedPosition;
                }
            });
        }

        /// <summary>
        /// Handles LoadingStateChanged event for the browser
        /// </summary>
        private void OnBrowserLoadingStateChanged(object sender, LoadingStateChangedEventArgs args)
        {
            if (args.IsLoading == true)
            {
                // We are only interested in the event when it isn't loading.
                return;
            }

            // Control sizes are read and set here, so the work is marshalled onto the UI thread.
            this.BeginInvokeIfRequired(() =>
            {
                try
                {
                    DisplayBrowserDevTools();

                    // These values record how much of the form lies outside the browser. For
                    // example, a form 800 pixels tall holding a browser 700 pixels tall gives a
                    // vertical spacing of 100.
                    _webBrowserSpacingHeight = this.Height - _webBrowser.Height;
                    _webBrowserSpacingWidth = this.Width - _webBrowser.Width;

                    // Lock in the minimum size based on the current browser size
                    _webBrowser.MinimumSize = new Size(_webBrowser.Width, _webBrowser.Height);

                    // In CefSharp a zoom level of 0 is the default 100% zoom, so any zoom left
                    // from an earlier page is reset after each load.
                    _webBrowser?.SetZoomLevel(0);

                }
                catch (Exception ex)
                {
                    // A failure during this layout step is caught here, so it does not escape the
                    // UI-thread callback.
                    var stackTrace = ex.StackTrace;
                }
            });
        }

        /// <summary>
        /// Displays the browser developer tools window
        /// </summary>
        private void DisplayBrowserDevTools()
        {
            // Dev tools open only when all three conditions hold: the browser is valid, the
            // browser interface is in use and the display flag is set.
            if (_webBrowser.IsValidWebBrowser() == true && _useBrowserInterface == true && _displayBrowserDevTools == true)
            {
                _webBrowser.ShowDevTools();
            }
        }

        /// <summary>
        /// Handles IsBrowserInitializedChanged event for the browser
        /// </summary>
        private void OnIsBrowserInitializedChanged(object sender, EventArgs e)
        {
            // Returns early while the browser is not valid, so Load is never called on a browser
            // that cannot take it.
            if (_webBrowser.IsValidWebBrowser() == false)
            {
                return;
            }

            // The chart URL is loaded only from this event, because the browser must be
            // initialized before Load can navigate.
            ChartPerfLog.Log(this, $"[OnIsBrowserInitializedChanged] Firing - current address='{_webBrowser.Address}', loading URL='{_webBrowserUrl}'");

            // Load the chart URL once the browser is initialized
            _webBrowser.Load(_webBrowserUrl);

            ChartPerfLog.Log(this, $"[OnIsBrowserInitializedChanged] Load() called");
        }

        /// <summary>
        /// Initializes the MarketDataClient to receive Quote updates
        /// </summary>
        private void InitializeMarketDataClient()
        {
            // Snapshot charts never register live-trade callbacks, so no real-time updates reach
            // them.
            if (SnapshotMode == true)
            {
                return;
            }

            try
            {
                if (MarketDataClient.Created == true)
                {
                    // Registers the trade handler and the connection-failure handler together. Any
                    // exception thrown here is swallowed, so the chart opens without live data
                    // rather than failing.
                    MarketDataClient.Instance.AddCallbacks(UpdateDataPointsFromRealTimeTrade, OnMarketDataClientConnectionFailed);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Helper function to handle client unsubscribe when form closes.
        /// </summary>
        private void UnsubscribeMarketDataClientOnFormClose()
        {
            // This uses the same "charting-window-" id that SubscribeMarketDataClient uses, and it
            // also removes the trade callback so that a closed form gets no further quotes.
            if (MarketDataClient.Created == true)
            {
                var id = "charting-window-" + _chartId;
                MarketDataClient.Instance.UnsubscribeSource(id);
                MarketDataClient.Instance.OnTradeQuoteRemove(UpdateDataPointsFromRealTimeTrade);
            }
        }

        /// <summary>
        /// Helper function to handle client unsubscribe when form closes for TradeQuotePlus.
        /// </summary>
        private void UnsubscribeMarketDataClientPlusOnFormClose()
        {
            // The flag guard means a chart that never subscribed to TradeQuotePlus makes no calls
            // at all when it closes.
            if (MarketDataClient.Created == true && _tradeQuotePlusSubscribed == true)
            {
                // The "tqp-" prefix gives the plus subscription its own source id, so it can be
                // dropped without touching the plain trade subscription.
                var id = "tqp-charting-window-" + _chartId;
                MarketDataClient.Instance.UnsubscribeSource(id);
                MarketDataClient.Instance.OnTradePlusQuoteRemove(UpdateDataPointsFromRealTimeTradePlus);
                // Clearing the flag lets a later SubscribeMarketDataClientPlus register again.
                _tradeQuotePlusSubscribed = false;
            }
        }

        /// <summary>
        /// Unsubscribe from the MarketDataClient
        /// </summary>
        private void UnsubscribeMarketDataClient()
        {
            // Drops only the current _symbol from this chart's source id. To unsubscribe an old
            // symbol, this must run before _symbol is changed. The trade callback stays
            // registered.
            if (MarketDataClient.Created == true)
            {
                var id = "charting-window-" + _chartId;
                MarketDataClient.Instance.UnSubscribeTradeQuote(id, new List<string> { _symbol });
            }
        }

        /// <summary>
        /// Subscribe to the MarketDataClient
        /// </summary>
        private void SubscribeMarketDataClient()
        {
            if (MarketDataClient.Created == true)
            {
                var id = "charting-window-" + _chartId;
                // Subscribes the current symbol for plain trade quotes under the same id that
                // UnsubscribeMarketDataClient uses.
                MarketDataClient.Instance.SubscribeTradeQuote(id, _symbol, MarketDataType.MARKETDATATYPE_TRADEQUOTE);
            }
        }

        /// <summary>
        /// Unsubscribe from the MarketDataClient TradeQuotePlus
        /// </summary>
        private void UnsubscribeMarketDataClientPlus()
        {
            if (MarketDataClient.Created == true && _tradeQuotePlusSubscribed == true)
            {
                var id = "tqp-charting-window-" + _chartId;
                MarketDataClient.Instance.UnSubscribeTradeQuote(id, new List<string> { _symbol });
                MarketDataClient.Instance.OnTradePlusQuoteRemove(UpdateDataPointsFromRealTimeTradePlus);
                _tradeQuotePlusSubscribed = false;
            }
        }

        /// <summary>
        /// Subscribe to the MarketDataClient Trade Quote Plus
        /// </summary>
        private void SubscribeMarketDataClientPlus()
        {
            // Guarding on the flag keeps the plus callback from being added twice when this is
            // called repeatedly.
            if (MarketDataClient.Created == true && _tradeQuotePlusSubscribed == false)
            {
                var id = "tqp-charting-window-" + _chartId;
                MarketDataClient.Instance.SubscribeTradeQuote(id, _symbol, MarketDataType.MARKETDATATYPE_TRADEQUOTEPLUS);
                MarketDataClient.Instance.OnTradeQuotePlusAdd(UpdateDataPointsFromRealTimeTradePlus);
                _tradeQuotePlusSubscribed = true;
            }
        }


        /// <summary>
        /// The logger is static, so all chart windows write through one shared instance.
        /// </summary>
        private static BufferedDebugLogger ChartPerfLog => _chartPerfLogger.Value;

        /// <summary>
        /// Updates a chart's data points from a real-time trade
        /// </summary>
        private void UpdateDataPointsFromRealTimeTradePlus(TradeQuote realTimeTrade)
        {
            // Plus updates are filtered to the displayed symbol because the client delivers quotes
            // for every subscribed symbol.
            if (realTimeTrade.Symbol.DoesNotHaveValue() == true || realTimeTrade.Symbol != _symbol)
            {
                return;
            }

            // Quotes can arrive after the form starts closing, so work is dropped once the handle
            // is gone or disposal has begun.
            if (IsDisposed || IsHandleCreated == false || Disposing == true)
            {
                return;
            }

            try
            {
                // Plus quotes refresh only the bid/ask display and the change values. They never
                // alter bars.
                UpdateBrowserBidAskFromTradeQuote(realTimeTrade);
            }
            catch (Exception ex)
            {
                var stack = ex.StackTrace;
                ChartPerfLog.Log(this, $"Error in UpdateDataPointsFromRealTimeTradePlus: {ex.Message}");
            }
        }

        /// <summary>
        /// Receives every plain trade quote from the client, counts it, and logs the stats counters
        /// at most once a minute before processing. Quotes for other symbols return before they are
        /// counted.
        /// </summary>
        private void UpdateDataPointsFromRealTimeTrade(TradeQuote realTimeTrade)
        {
            // Ignore updates for any symbol other than the one displayed.
            if (realTimeTrade.Symbol.DoesNotHaveValue() == true || realTimeTrade.Symbol != _symbol)
            {
                return;
            }

            // Count total updates received
            System.Threading.Interlocked.Increment(ref _totalUpdatesReceived);
            // For example, if the last stats log was at 10:00:00, a quote at 10:01:01 is more than
            // 60 seconds later and triggers a log, and _lastStatsLog then moves to 10:01:01.
            var now = DateTime.Now;

            if ((now - _lastStatsLog).TotalSeconds > 60)
            {
                ChartPerfLog.Log(this, $"Stats - Received: {_totalUpdatesReceived}, " +
                    $"Processed: {_totalUpdatesProcessed}, " +
                    $"Dropped: {_totalUpdatesDropped}, " +
                    $"ExecCacheHits: {_execCacheHits}, " +
                    $"ExecCacheMisses: {_execCacheMisses}, " +
                    $"RefreshOrders: {_refreshOrdersCalls}, " +
                    $"RefreshTradeData: {_refreshTradeDataCalls}");
                _lastStatsLog = now;
            }

            ProcessRealTimeTrade(realTimeTrade);
        }

        /// <summary>
        /// SYNCHRONOUS processing of real-time trades
        /// </summary>
        private void ProcessRealTimeTrade(TradeQuote realTimeTrade)
        {

            // Builds the bar updates on the calling thread and sends them on the UI thread. The
            // disposal check is repeated inside the marshalled delegate, because the form can
            // close between the two steps.
            if (IsDisposed || IsHandleCreated == false || Disposing == true)
            {
                return;
            }

            try
            {
                // Bid/ask is sent before the timeframe check, so charts whose timeframe does not
                // take live bars, and popout mode, still get quote updates.
                UpdateBrowserBidAskFromTradeQuote(realTimeTrade);

                if (RealTimeTradeHelper.ShouldUpdateOrCreateNewBar(ChartTimeframe) == false || AdvancedOEPPopoutMode == true)
                {
                    return;
                }

                // When _initialTIDataPoints is empty this is null, and
                // UpdateBrowserRealtimeTradeDataFromTradeQuote then returns null for it.
                var LastChartTIDataPoint = _initialTIDataPoints.LastOrDefault();
                UpdateRealTimeTradeDataViewModel? updateBrowserTradeData = UpdateBrowserRealtimeTradeDataFromTradeQuote(realTimeTrade, LastChartTIDataPoint);
                // A second update is built from the PnP state's last point, so that view moves
                // with the same trade.
                UpdateRealTimeTradeDataViewModel? updatePnPBrowserTradeData = UpdateBrowserRealtimeTradeDataFromTradeQuote(realTimeTrade, PNPStateModel.LastDataPoint);

                // CEF null check
                if (_chartJSBridgeExcuteScript == null || _webBrowser == null || _webBrowser.IsDisposed == true)
                {
                    ChartPerfLog.Log(this, $"CEF components disposed, skipping update");
                    return;
                }

                this.BeginInvokeIfRequired(() =>
                {
                    // Check again when actually executing
                    if (IsDisposed || IsHandleCreated == false || Disposing == true)
                    {
                        return;
                    }

                    // The script runs when at least one of the two updates exists. A null update
                    // is passed through as it is.
                    if (updateBrowserTradeData != null || updatePnPBrowserTradeData != null)
                    {
                        _chartJSBridgeExcuteScript?.ExecuteChartUpdateRealTimeTradeAndPnP(updateBrowserTradeData, updatePnPBrowserTradeData);
                    }

                    // In history mode the WinForms series is left untouched and only the browser
                    // update is sent.
                    if (InHistoryMode() == false)
                    {
                        UpdateDataPointFromTradeQuote(realTimeTrade);
                    }
                });
            }
            catch (Exception ex)
            {
                ChartPerfLog.Log(this, $"ProcessRealTimeTradeAsync error: {ex.Message}");
            }
        }

        /// <summary>
        /// Gets all currently open Charts instances (static method)
        /// </summary>
        public static List<Charts> GetAllOpenCharts()
        {
            // Charts are held through weak references. A chart that has been collected is skipped,
            // and one that is still alive but disposed is also left out.
            var openCharts = new List<Charts>();

            foreach (WeakReference<Charts> chartReference in _allChartsRegistry)
            {
                if (chartReference.TryGetTarget(out Charts? chart))
                {
                    // Skip charts that were removed from the workspace but not yet released
                    if (chart.IsDisposed != true)
                    {
                        openCharts.Add(chart);
                    }
                }
            }
            return openCharts;
        }

        /// <summary>
        /// Initialize cleanup timer
        /// </summary>
        private void InitializeCleanupTimer()
        {
            // The timer first fires five minutes after creation and then every five minutes. Each
            // tick checks the form state and hands the cleanup to the thread pool.
            _cleanupTimer = new System.Threading.Timer(_ =>
            {
                if (this.IsDisposed || this.Disposing)
                    return;

                // Run cleanup on thread pool
                System.Threading.ThreadPool.QueueUserWorkItem(callback =>
                {
                    try
                    {
                        // Exceptions are caught and logged here, so a failed cleanup does not stop
                        // later ticks.
                        CleanupOldData();
                    }
                    catch (Exception ex)
                    {
                        ChartPerfLog.Log(this, $"Cleanup timer error: {ex.Message}");
                    }
                });
            }, null, TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(5));
        }

        /// <summary>
        /// Lightweight cleanup that doesn't cause memory spikes
        /// This runs in background to clean up old data structures
        /// </summary>
        private void CleanupOldData()
        {
            ChartPerfLog.Log(this, $"Starting periodic cleanup...");

            // Clean up old data points beyond what we need
            if (_initialTIDataPoints.Count > INITIAL_BARS_TO_LOAD * 2)
            {
                int removeCount = _initialTIDataPoints.Count - INITIAL_BARS_TO_LOAD;
                ChartPerfLog.Log(this, $"Removing {removeCount} old data points");
                _initialTIDataPoints.RemoveRange(0, removeCount);
            }

            // Force GC if memory is getting high
            long memoryMB = GC.GetTotalMemory(false) / 1024 / 1024;
            // GetTotalMemory(false) reads the managed heap size without forcing a collection.
            // Integer division truncates the result, so 734003200 bytes logs as 700MB.
            ChartPerfLog.Log(this, $"Current memory: {memoryMB}MB");

            if (memoryMB > 500) // If over 500MB
            {
                ChartPerfLog.Log(this, $"Forcing garbage collection");
                // This requests a generation 2 collection in Optimized mode, which lets the
                // runtime decide whether to collect, and with blocking set to false.
                GC.Collect(2, GCCollectionMode.Optimized, false);
            }
        }

        /// <summary>
        /// Called from both the plain and the plus quote paths. The symbol is checked again inside
        /// the UI-thread delegate before the change values are stored for the PnL label and the
        /// bid/ask is sent to the browser.
        /// </summary>
        private void UpdateBrowserBidAskFromTradeQuote(TradeQuote realTimeTrade)
        {
            this.BeginInvokeIfRequired(() =>
            {
                if (realTimeTrade.Symbol.DoesNotHaveValue() == true || realTimeTrade.Symbol != _symbol)
                {
                    return;
                }

                _changeFromCloseDollarsFromTradeQuote = realTimeTrade.DollarChange;
                _changeFromClosePercentageFromTradeQuote = realTimeTrade.PercentChange;

                UpdatePnLLabelPanel();

                _chartJSBridgeExcuteScript?.ExecuteChartUpdateBidAsk(realTimeTrade);

                // In popout mode the trade time and price are recorded here, because
                // ProcessRealTimeTrade returns before the series update that would otherwise
                // record them.
                if(AdvancedOEPPopoutMode == true)
                {
                    var tradePrice = (double)realTimeTrade.TradePrice;

                    _lastRealTimeTradeDate = realTimeTrade.TradeTime;
                    _lastRealTimeTradePrice = tradePrice;

                    var price = GetLastPriceFromTopListRequestOrRealTimeTrade();
                    // When no last price is available, 0 is sent.
                    _chartJSBridgeExcuteScript?.ExecuteUpdateLastPriceData(price == null ? 0 : (double)price);
                }
            });
        }

        /// <summary>
        /// Builds a browser bar update from a trade without changing lastChartPoint. It returns
        /// null when there is no last point, when that point belongs to another symbol, or when the
        /// current time is outside every enabled session. A trade inside the bar's window widens
        /// high/low; for example, a bar with H 10.5 and L 10.0 and a trade at 10.7 gives H 10.7, L
        /// 10.0 and C 10.7. A trade after the window yields a fresh bar at XValue+1, and an earlier
        /// trade yields a copy with only Close changed.
        /// </summary>
        public UpdateRealTimeTradeDataViewModel? UpdateBrowserRealtimeTradeDataFromTradeQuote(TradeQuote realTimeTrade, TIDataPoint? lastChartPoint)
        {
            if (lastChartPoint == null || lastChartPoint.Symbol != _symbol)
            {
                return null;
            }

            var tradePrice = (double)realTimeTrade.TradePrice;

            DateTime startTime = GuiEnvironment.ToMarketTimeZone(lastChartPoint.Start);
            DateTime endTime = GuiEnvironment.ToMarketTimeZone(lastChartPoint.End);
            DateTime currentTime = ServerFormats.Now;

            DateTime marketOpen = GuiEnvironment.GetMarketOpenLocalTime();
            DateTime marketClose = GuiEnvironment.GetMarketCloseLocalTime();

            // Both comparisons are strict, so a time exactly at open or at close does not count as
            // main market.
            bool isMainMarket = currentTime > marketOpen && currentTime < marketClose;
            // Pre- and post-market count only when the chart is set to show them.
            bool isInPremarket = _showPreMarket == true && GuiEnvironment.IsPreMarketWithTimeCheck(currentTime);
            bool isInPostmarket = _showPostMarket == true && GuiEnvironment.IsPostMarketWithTimeCheck(currentTime);


            var updateBrowserData = new UpdateRealTimeTradeDataViewModel()
            {
                Close = tradePrice,
                High = lastChartPoint.High,
                Low = lastChartPoint.Low,
                Open = lastChartPoint.Open,
                Start = lastChartPoint.Start,
                End = lastChartPoint.End,
                StartTimeT = lastChartPoint.StartTimeT,
                EndTimeT = lastChartPoint.EndTimeT,
                Symbol = lastChartPoint.Symbol,
                XValue = lastChartPoint.XValue
            };

            if (isMainMarket || isInPremarket || isInPostmarket)
            {
                if (realTimeTrade.TradeTime >= startTime && realTimeTrade.TradeTime <= endTime)
                {
                    if (tradePrice > lastChartPoint.High)
                    {
                        updateBrowserData.High = tradePrice;
                    }

                    if (tradePrice < lastChartPoint.Low)
                    {
                        updateBrowserData.Low = tradePrice;
                    }
                }
                else if (realTimeTrade.TradeTime > endTime)
                {
                    // The new bar's boundary comes from the current server time, not from the
                    // trade time, so the new bar is the one containing now.
                    ChartBarTimeBoundaryResult timeBoundary = RealTimeTradeHelper.GetChartBarTimeBoundary(currentTime, ChartTimeframe);
                    long StartTimeT = ServerFormats.ToTimeT(timeBoundary.Start);
                    long EndTimeT = ServerFormats.ToTimeT(timeBoundary.End);

                    updateBrowserData.ShouldCreateNewBar = true;

                    updateBrowserData.Start = timeBoundary.Start;
                    updateBrowserData.StartTimeT = StartTimeT;

                    updateBrowserData.End = timeBoundary.End;
                    updateBrowserData.EndTimeT = EndTimeT;

                    updateBrowserData.Open = tradePrice;
                    updateBrowserData.High = tradePrice;
                    updateBrowserData.Low = tradePrice;
                    updateBrowserData.Close = tradePrice;
                    updateBrowserData.Symbol = _symbol;
                    updateBrowserData.XValue = lastChartPoint.XValue + 1;

                }

                return updateBrowserData;
            }

            return null;
        }

        /// <summary>
        /// Updates the last point of the WinForms price series in place, or appends a new bar. The
        /// trade time and price are recorded before the session check, so they are kept even
        /// outside the sessions.
        /// </summary>
        public void UpdateDataPointFromTradeQuote(TradeQuote realTimeTrade)
        {
            //Assumption. Your clients will also be subscribed to updates from other symbols and will need to 
            //filter the updates to the one they are interested in. For example. If my client is displaying a 
            //heatmap with a row of stocks and requests updates on CGNX and GOOG. It will receive an event when 
            //GOOG is updated - the client has to check that the symbol received is CGNX
            TIDataPoint? lastChartPoint = (TIDataPoint?)_priceSeries.Points.LastOrDefault();

            // An empty series has no bar to update, so nothing is recorded.
            if (lastChartPoint == null)
            {
                return;
            }

            // Only update the bar when it belongs to the displayed symbol.
            if (lastChartPoint.Symbol != _symbol)
            {
                return;
            }

            var tradePrice = (double)realTimeTrade.TradePrice;

            DateTime startTime = GuiEnvironment.ToMarketTimeZone(lastChartPoint.Start);
            DateTime endTime = GuiEnvironment.ToMarketTimeZone(lastChartPoint.End);
            DateTime currentTime = ServerFormats.Now;

            DateTime marketOpen = GuiEnvironment.GetMarketOpenLocalTime();
            DateTime marketClose = GuiEnvironment.GetMarketCloseLocalTime();

            bool isMainMarket = currentTime > marketOpen && currentTime < marketClose;
            bool isInPremarket = _showPreMarket == true && GuiEnvironment.IsPreMarketWithTimeCheck(currentTime);
            bool isInPostmarket = _showPostMarket == true && GuiEnvironment.IsPostMarketWithTimeCheck(currentTime);

            _lastRealTimeTradeDate = realTimeTrade.TradeTime;
            _lastRealTimeTradePrice = tradePrice;

            if (isMainMarket || isInPremarket || isInPostmarket)
            {
                // Set latest bar point close value.
                lastChartPoint.Close = tradePrice;

                // Determine whether or not we need to create a new point
                if (realTimeTrade.TradeTime >= startTime && realTimeTrade.TradeTime <= endTime)
                {
                    // We are still in the realtime frame. Adjust high/low
                    if (tradePrice > lastChartPoint.High)
                    {
                        lastChartPoint.High = tradePrice;
                    }

                    if (tradePrice < lastChartPoint.Low)
                    {
                        lastChartPoint.Low = tradePrice;
                    }

                    // High/low changes do not reach the rendered values until the Y values are
                    // reset for the current chart type.
                    lastChartPoint.SetYAxisValueForChartType(ChartType);

                    UpdateChartWithExistTiDataPoints();
                }
                else if (realTimeTrade.TradeTime > endTime)
                {
                    //this is another bar;
                    ChartBarTimeBoundaryResult timeBoundary = RealTimeTradeHelper.GetChartBarTimeBoundary(currentTime, ChartTimeframe);
                    long StartTimeT = ServerFormats.ToTimeT(timeBoundary.Start);
                    long EndTimeT = ServerFormats.ToTimeT(timeBoundary.End);

                    // The keys mirror the row data used for bars. The new bar opens at the trade
                    // price, with volume, average volume and SMA set to zero.
                    RowData rowData = new RowData();
                    rowData.Data.Add("start time", StartTimeT);
                    rowData.Data.Add("START", StartTimeT);
                    rowData.Data.Add("END", EndTimeT);

                    rowData.Data.Add("OPEN", tradePrice);
                    rowData.Data.Add("HIGH", tradePrice);
                    rowData.Data.Add("LOW", tradePrice);
                    rowData.Data.Add("CLOSE", tradePrice);
                    rowData.Data.Add("SYMBOL", _symbol);
                    rowData.Data.Add("VOLUME", 0);
                    rowData.Data.Add("AVG_VOLUME", 0);
                    rowData.Data.Add("SMA", 0);

                    // The go-level indicator value is carried from the previous bar into the new
                    // one when it is present and not null.
                    if(lastChartPoint.RowData.Data.Keys.Contains(GoLevelBarIndicator.Name) == true)
                    {
                        var goLevelData = lastChartPoint.RowData.Data[GoLevelBarIndicator.Name];

                        if(goLevelData != null)
                        {
                            rowData.Data.Add(GoLevelBarIndicator.Name, goLevelData);
                        }
                    }

                    var rowDatas = new List<RowData>() { rowData };

                    UpdateChartWithRealTimeRefreshedPoints(rowDatas);
                }
            }
            else
            {
                // Outside the enabled sessions the bar values are left as they are, and only the
                // colors and the last-price annotation are refreshed.
                UpdateChartWithExistTiDataPoints();
            }
        }

        /// <summary>
        /// The _realTimeChartCreatingNewBar flag keeps overlapping calls from adding bars twice.
        /// While it is set, UpdateRecentBars is skipped, but colors, the annotation and the anchor
        /// check still run. The flag is cleared after these steps.
        /// </summary>
        private void UpdateChartWithRealTimeRefreshedPoints(List<RowData> recentRecords)
        {
            try
            {
                //if is creating a new bar and is considering do not update
                if (_realTimeChartCreatingNewBar == false)
                {
                    _realTimeChartCreatingNewBar = true;

                    UpdateRecentBars(recentRecords, fromRealTime: true);
                }

                // Colors and the last-price annotation are refreshed after every call, including
                // one that skipped adding the bar.
                UpdatePointColors();
                SetLastPriceAnnotation();

                CheckAnchorPointForNewBarCreated();

                _realTimeChartCreatingNewBar = false;
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        private void UpdateChartWithExistTiDataPoints()
        {
            try
            {
                UpdatePointColors();
                SetLastPriceAnnotation();
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// MarketDataClient connection failure callback
        /// </summary>
        private void OnMarketDataClientConnectionFailed(string message)
        {
        }

        /// <summary>
        /// The drop container is built from the button's own submenu list and the chart background
        /// color, so its items are the timeframe buttons below.
        /// </summary>
        private CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.PopperMenuButton GetClockToolbarButton()
        {
            var clockMenuParent = new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.PopperMenuButton(GetClockMenuSubmenu())
            {
                DarkImage = Resources.chart_toolbar_dark_clock,
                LightImage = Resources.chart_toolbar_light_clock,
                ToolTipText = "Set a Timeframe"
            };

            clockMenuParent.PopedContainer = new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.ExpandableDropMenu(
                clockMenuParent.SubMenuButtons,
                chart1.BackColor
            );

            return clockMenuParent;
        }

        /// <summary>
        /// Each button maps its label to one timeframe through SetChartTimeFrame. The list order is
        /// the order shown in the menu.
        /// </summary>
        private List<CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton> GetClockMenuSubmenu()
        {
            var subMenuButtons = new List<CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton>
            {
                new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton { Text = "1m", AutoSize = true, ClickSubscriber = new EventHandler((s, e) => { SetChartTimeFrame(ChartTimeframe.OneMinute); }) },
                new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton { Text = "2m", AutoSize = true, ClickSubscriber = new EventHandler((s, e) => { SetChartTimeFrame(ChartTimeframe.TwoMinute); }) },
                new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton { Text = "3m", AutoSize = true, ClickSubscriber = new EventHandler((s, e) => { SetChartTimeFrame(ChartTimeframe.ThreeMinute); }) },
                new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton { Text = "5m", AutoSize = true, ClickSubscriber = new EventHandler((s, e) => { SetChartTimeFrame(ChartTimeframe.FiveMinute); }) },
                new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton { Text = "10m", AutoSize = true, ClickSubscriber = new EventHandler((s, e) => { SetChartTimeFrame(ChartTimeframe.TenMinute); }) },
                new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton { Text = "15m", AutoSize = true, ClickSubscriber = new EventHandler((s, e) => { SetChartTimeFrame(ChartTimeframe.FifteenMinute); }) },
                new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton { Text = "30m", AutoSize = true, ClickSubscriber = new EventHandler((s, e) => { SetChartTimeFrame(ChartTimeframe.ThirtyMinute); }) },
                new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton { Text = "60m", AutoSize = true, ClickSubscriber = new EventHandler((s, e) => { SetChartTimeFrame(ChartTimeframe.SixtyMinute); }) },
                new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton { Text = "Day", AutoSize = true, ClickSubscriber = new EventHandler((s, e) => { SetChartTimeFrame(ChartTimeframe.Daily); }) },
                new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton { Text = "Week", AutoSize = true, ClickSubscriber = new EventHandler((s, e) => { SetChartTimeFrame(ChartTimeframe.Weekly); }) },
                new CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar.SubMenuButton { Text = "Month", AutoSize = true, ClickSubscriber = new EventHandler((s, e) => { SetChartTimeFrame(ChartTimeframe.Monthly); }) },
            };
            return subMenuButtons;
        }

        private void UpdateChartTypeIcon(TIChartType newchartType)
        {
            // The comparison is against the current _chartType, so this must be called before
            // _chartType takes the new value, or the icon never changes.
            if (newchartType == _chartType) return;

            if (_MenuToolBar == null || _MenuToolBar.ChartTypeMenu == null)
            {
                return;
            }

            // Layout is suspended while both images change and resumed after the theme is applied,
            // so the menu lays out once.
            _MenuToolBar.ChartTypeMenu.SuspendLayout();

            switch (newchartType)
            {
                case TIChartType.Candlestick:
                    _MenuToolBar.ChartTypeMenu.DarkImage = Resources.chart_toolbar_area_submenu_dark_candle;
                    _MenuToolBar.ChartTypeMenu.LightImage = Resources.chart_toolbar_area_submenu_light_candle;
                    break;
                case TIChartType.Line:
                    _MenuToolBar.ChartTypeMenu.DarkImage = Resources.chart_toolbar_area_submenu_dark_line;
                    _MenuToolBar.ChartTypeMenu.LightImage = Resources.chart_toolbar_area_submenu_light_line;
                    break;
                case TIChartType.Bar:
                    _MenuToolBar.ChartTypeMenu.DarkImage = Resources.chart_toolbar_area_submenu_dark_bar;
                    _MenuToolBar.ChartTypeMenu.LightImage = Resources.chart_toolbar_area_submenu_light_bar;
                    break;
                case TIChartType.Area:
                    _MenuToolBar.ChartTypeMenu.DarkImage = Resources.chart_toolbar_area_submenu_dark_area;
                    _MenuToolBar.ChartTypeMenu.LightImage = Resources.chart_toolbar_area_submenu_light_area;
                    break;
                case TIChartType.HLC:
                    _MenuToolBar.ChartTypeMenu.DarkImage = Resources.chart_toolbar_area_submenu_dark_hlc;
                    _MenuToolBar.ChartTypeMenu.LightImage = Resources.chart_toolbar_area_submenu_light_hlc;
                    break;
                case TIChartType.OHLC:
                    _MenuToolBar.ChartTypeMenu.DarkImage = Resources.chart_toolbar_area_submenu_dark_ohlc;
                    _MenuToolBar.ChartTypeMenu.LightImage = Resources.chart_toolbar_area_submenu_light_ohlc;
                    break;
            }

            // SetTheme is applied after the images are set, so the image matching the background
            // color is shown. A chart type not listed in the switch keeps its previous images but
            // still gets the theme.
            _MenuToolBar.ChartTypeMenu.SetTheme(SelectedChartBackgroundColor);

            _MenuToolBar.ChartTypeMenu.ResumeLayout();
        }
    }
}
