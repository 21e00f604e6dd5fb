/*
 * Receives the chart page's calls and turns each one into one event for Charts. Most methods pass
 * their arguments on unchanged, and JSON and state strings stay as text for the handlers to read.
 * Values that name an enum (timeframes, PnP ranges, chart types, stop types) go through TryParse
 * first. If such a value cannot be read, no event is raised and the page gets no error.
 * ChartJsReadyRequest is the only method that also keeps state: it sets ChartJsReady before
 * raising its event. A call whose event has no subscriber does nothing.
 */
using System;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge
{
    /// <summary>
    /// The object the chart page reaches as window.winformObj (registered with legacy binding, so
    /// the page calls these methods by their camel-case names, e.g. winformObj.requestNewSymbol).
    /// Each method turns the page's plain values into the chart's types and raises the matching
    /// event, which Charts handles. Calls arrive on a CEF thread; the Charts handlers move to the
    /// window's thread themselves.
    /// </summary>
    public class ChartJSBridgeInteractionObject
    {
        private readonly Charts _charts;

        public ChartJSBridgeInteractionObject(Charts charts)
        {
            _charts = charts;
        }

        /// <summary>True once the page has said its chart script is loaded (chartJsReady).</summary>
        public bool ChartJsReady { get; private set; }

        #region Events

        /// <summary>
        /// Each event is raised by the one method below with the matching name; a handler's
        /// parameters are that method's arguments after any enum parsing.
        /// </summary>
        public event ChartJavaScriptBridgeRequestOpenSymbolLookupHandler OnOpenSymbolLookupRequested;
        public event ChartJavaScriptBridgeRequestNewSymbolReceivedHandler OnSymbolChanged;
        public event ChartJavaScriptBridgeRequestNewTimeframeReceivedHandler OnTimeframeChanged;
        public event ChartJavaScriptBridgeRequestPnPNewTimeframeReceivedHandler OnPnPTimeframeChanged;
        public event ChartJavaScriptBridgeRequestRequestHistoryReceivedHandler OnHistoryRequested;
        public event ChartJavaScriptBridgeRequestRequestPnPHistoryReceivedHandler OnPnPHistoryRequested;
        public event ChartJavaScriptBridgeRequestNewChartTypeReceivedHandler OnChartTypeChanged;
        public event ChartJavaScriptBridgeRequestBuySelectedReceivedHandler OnBuySelected;
        public event ChartJavaScriptBridgeRequestShortSelectedReceivedHandler OnShortSelected;
        public event ChartJavaScriptBridgeRequestInitiateChartTradeReceivedHandler OnInitiateChartTradeRequested;
        public event ChartJavaScriptBridgeRequestUpdateChartTradeReceivedHandler OnUpdateChartTradeRequested;
        /// <summary>
        /// Shares its delegate type with OnUpdateChartTradeRequested, but UpdateChartTradeV3 raises
        /// it separately so the two can be handled differently.
        /// </summary>
        public event ChartJavaScriptBridgeRequestUpdateChartTradeReceivedHandler OnUpdateChartTradeV3Requested;
        public event ChartJavaScriptBridgeRequestRemoveChartTradeReceivedHandler OnRemoveChartTradeRequested;
        public event ChartJavaScriptBridgeRequestRemoveChartTradeV2ReceivedHandler OnRemoveChartTradeV2Requested;
        public event ChartJavaScriptBridgeRequestUpdateLastPriceClickedReceivedHandler OnUpdateLastPriceClicked;
        public event ChartJavaScriptBridgeRequestUpdateLimitAlertReceivedHandler OnUpdateLimitAlertRequested;
        public event ChartJavaScriptBridgeRequestCreateLimitAlertReceivedHandler OnCreateLimitAlertRequested;
        public event ChartJavaScriptBridgeRequestAddIndicatorsReceivedHandler OnAddIndicatorsRequested;
        public event ChartJavaScriptBridgeRequestAddPriceAlertReceivedHandler OnAddPriceAlertRequested;
        public event ChartJavaScriptBridgeRequestAddPriceAlertWithLastPriceClickedReceivedHandler OnAddPriceAlertWithLastPriceClickedRequested;
        public event ChartJavaScriptBridgeRequestRemoveLimitAlertReceivedHandler OnRemoveLimitAlertRequested;
        public event ChartJavaScriptBridgeRequestAddAVWapReceivedHandler OnAddAVWapRequested;
        public event ChartJavaScriptBridgeRequestAddComparisonSymbolsReceivedHandler OnAddComparisonSymbolsRequested;
        public event ChartJavaScriptBridgeRequestOpenComparisonSymbolLookupHandler OnOpenComparisonSymbolLookupRequested;
        public event ChartJavaScriptBridgeRequestSetHeartLikedStatusReceivedHandler OnSetHeartLikedStatusRequested;
        public event ChartJavaScriptBridgeRequestCameraTakeSnapshotHandler OnCameraTakeScreenshotRequested;
        public event ChartJavaScriptBridgeRequestSetZoomLevelReceivedHandler OnSetZoomLevelRequested;
        public event ChartJavaScriptBridgeRequestSetFirstVisibleStartTimeTReceivedHandler OnSetFirstVisibleStartTimeTRequested;
        public event ChartJavaScriptBridgeRequestSetPnPStateReceivedHandler OnSetPnPStateRequested;
        public event ChartJavaScriptBridgeRequestSetSingleStockWindowStateReceivedHandler OnSaveSingleStockWindowStateRequested;
        /// <summary>
        /// Same delegate type as OnSaveSingleStockWindowStateRequested, raised by
        /// SaveCompanyProfileState with its own state string.
        /// </summary>
        public event ChartJavaScriptBridgeRequestSetSingleStockWindowStateReceivedHandler OnSaveCompanyProfileStateRequested;
        public event ChartJavaScriptBridgeRequestSaveDrawingToolsReceivedHandler OnSaveDrawingToolsRequested;
        public event ChartJavaScriptBridgeRequestSaveDrawingToolSettingsReceivedHandler OnSaveDrawingToolSettingsRequested;
        public event ChartJavaScriptBridgeRequestOnMouseEnterReceivedHandler OnMouseEnterRequested;
        public event ChartJavaScriptBridgeRequestOnMouseLeaveReceivedHandler OnMouseLeaveRequested;
        public event ChartJavaScriptBridgeRequestOnSaveHighChartIndicatorsReceivedHandler OnSaveHighChartIndicatorsRequested;
        public event ChartJavaScriptBridgeRequestSaveExtraFutureBarCountReceivedHandler OnSaveExtraFutureBarCountRequested;
        public event ChartJavaScriptBridgeRequestBuySellButtonsHoverReceivedHandler OnBuySellButtonsHoverRequested;
        public event ChartJavaScriptBridgeRequestManualTradeReceivedHandler OnManualTradeRequested;
        public event ChartJavaScriptBridgeRequestManualTradeV2ReceivedHandler OnManualTradeV2Requested;
        public event ChartJavaScriptBridgeRequestOpenRobotTradeReceivedHandler OnOpenRobotTradeRequested;
        public event ChartJavaScriptBridgeRequestSaveTradeUIStateReceivedHandler OnSaveTradeUIStateRequested;
        public event ChartJavaScriptBridgeRequestSaveEMACloudSettingsReceivedHandler OnSaveEMACloudSettingsRequested;
        public event ChartJavaScriptBridgeRequestSaveChartSettingsPopupReceivedHandler OnSaveChartSettingsRequested;
        public event ChartJavaScriptBridgeRequestSaveChartManageIndicatorsDataReceivedHandler OnSaveChartManageIndicatorsDataRequested;
        public event ChartJavaScriptBridgeRequestSimpleTiDataPointsReceivedHandler OnSimpleTiDataPointRequested;
        public event ChartJavaScriptBridgeRequestSaveYAxisHeightStateReceivedHandler OnSaveYAxisHeightStateRequested;
        public event ChartJavaScriptBridgeRequestChartJsReadyReceivedHandler OnChartJsReadyRequested;
        public event ChartJavaScriptBridgeRequestRemoveTemporaryStopLossReceivedHandler OnRemoveTemporaryStopLossRequested;
        public event ChartJavaScriptBridgeRequestUpdateTemporaryStopLossReceivedHandler OnUpdateTemporaryStopLossRequested;
        public event ChartJavaScriptBridgeRequestSaveAdvancedOEPStateReceivedHandler OnSaveAdvancedOEPStateRequested;
        public event ChartJavaScriptBridgeRequestSetAdvancedOEPPanelSizeReceivedHandler OnSetAdvancedOEPPanelSizeRequested;
        public event ChartJavaScriptBridgeRequestAddBracketToTradeReceivedHandler OnAddBracketToTradeRequested;

        #endregion

        #region Called by the page

        /// <summary>
        /// ChartJsReady is set to true only here and nothing in this class clears it, so it stays
        /// true for the life of this object.
        /// </summary>
        public void ChartJsReadyRequest()
        {
            // Set before the event, so a handler that reads ChartJsReady already sees true.
            ChartJsReady = true;
            OnChartJsReadyRequested?.Invoke();
        }

        public void OpenSymbolLookup(string symbolText) { OnOpenSymbolLookupRequested?.Invoke(symbolText); }
        public void OpenComparisonSymbolLookup(string symbolText) { OnOpenComparisonSymbolLookupRequested?.Invoke(symbolText); }
        /// <summary>
        /// The symbol goes through as sent, with no trimming or case change.
        /// </summary>
        public void RequestNewSymbol(string symbol) { OnSymbolChanged?.Invoke(symbol); }

        /// <summary>timeframe is a ChartTimeframe name or number; anything else is ignored.</summary>
        public void RequestNewTimeframe(string timeframe)
        {
            ChartTimeframe value;
            // A name in any case or a defined number is accepted; empty text or an undefined
            // number drops the request.
            if (TryParse(timeframe, out value))
                OnTimeframeChanged?.Invoke(value);
        }

        public void RequestPnPNewTimeframe(string timeframe, string range)
        {
            ChartTimeframe value;
            PnPChartTimeFrameRange rangeValue;
            // Both values must parse or nothing is raised; because of the short-circuit, range is
            // not read when timeframe fails.
            if (TryParse(timeframe, out value) && TryParse(range, out rangeValue))
                OnPnPTimeframeChanged?.Invoke(value, rangeValue);
        }

        public void RequestHistory() { OnHistoryRequested?.Invoke(); }
        public void RequestPnPHistory() { OnPnPHistoryRequested?.Invoke(); }

        public void RequestNewChartType(string chartType)
        {
            TIChartType value;
            // An unreadable chart type is dropped rather than passed on as the enum's default.
            if (TryParse(chartType, out value))
                OnChartTypeChanged?.Invoke(value);
        }

        public void BuySelected() { OnBuySelected?.Invoke(); }
        public void ShortSelected() { OnShortSelected?.Invoke(); }
        public void BuySellButtonsHover(bool hoverOnBuy, bool hoverOnSell) { OnBuySellButtonsHoverRequested?.Invoke(hoverOnBuy, hoverOnSell); }

        /// <summary>
        /// The quote type, account and quantity are passed on as text; ManualTrade, by contrast,
        /// sends its quantity as a number.
        /// </summary>
        public void InitiateChartTrade(double price, bool isLong, string quoteType, string accountName, string quoteQuantity)
        {
            OnInitiateChartTradeRequested?.Invoke(price, isLong, quoteType, accountName, quoteQuantity);
        }

        /// <summary>
        /// The V2 and V3 variants below each raise their own event, so the page chooses which
        /// handling it gets by the method it calls.
        /// </summary>
        public void UpdateChartTrade(string orderId, double price) { OnUpdateChartTradeRequested?.Invoke(orderId, price); }
        public void UpdateChartTradeV3(string orderId, double price) { OnUpdateChartTradeV3Requested?.Invoke(orderId, price); }
        public void RemoveChartTrade(string orderId) { OnRemoveChartTradeRequested?.Invoke(orderId); }
        public void RemoveChartTradeV2(string orderId) { OnRemoveChartTradeV2Requested?.Invoke(orderId); }

        /// <summary>
        /// orderType, quoteType and tif stay as unparsed text for the handler to read.
        /// </summary>
        public void ManualTrade(bool isBuy, double price, double quoteQuantity, string orderType, string account, string quoteType, string tif)
        {
            OnManualTradeRequested?.Invoke(isBuy, price, quoteQuantity, orderType, account, quoteType, tif);
        }

        /// <summary>data is the JSON of a ChartManualTradeV2RequestModel.</summary>
        public void ManualTradeV2(string data) { OnManualTradeV2Requested?.Invoke(data); }

        /// <summary>data is the JSON of a ChartAddBracketToTradeRequestModel.</summary>
        public void AddBracketToTrade(string data) { OnAddBracketToTradeRequested?.Invoke(data); }

        public void OpenRobotTrade() { OnOpenRobotTradeRequested?.Invoke(); }

        /// <summary>
        /// fromPnP tells the handler whether the click came from the PnP view.
        /// </summary>
        public void UpdateLastPriceClicked(double price, bool fromPnP) { OnUpdateLastPriceClicked?.Invoke(price, fromPnP); }
        public void CreateLimitAlert(double price, bool isLong) { OnCreateLimitAlertRequested?.Invoke(price, isLong); }
        public void UpdateLimitAlert(string id, double price) { OnUpdateLimitAlertRequested?.Invoke(id, price); }
        public void RemoveLimitAlert(string id) { OnRemoveLimitAlertRequested?.Invoke(id); }
        public void AddPriceAlert() { OnAddPriceAlertRequested?.Invoke(); }
        public void AddPriceAlertWithLastPriceClicked(double price) { OnAddPriceAlertWithLastPriceClickedRequested?.Invoke(price); }

        public void AddIndicators() { OnAddIndicatorsRequested?.Invoke(); }
        public void AddAVWap(double xValue) { OnAddAVWapRequested?.Invoke(xValue); }
        /// <summary>
        /// activeTab is passed on without any range check.
        /// </summary>
        public void AddComparisonSymbols(int activeTab) { OnAddComparisonSymbolsRequested?.Invoke(activeTab); }

        public void SetHeartLikedStatus() { OnSetHeartLikedStatusRequested?.Invoke(); }
        public void CameraTakeScreenshot() { OnCameraTakeScreenshotRequested?.Invoke(); }
        public void SetZoomLevel(int clientZoomLevel) { OnSetZoomLevelRequested?.Invoke(clientZoomLevel); }
        /// <summary>
        /// The start time arrives as a script number, so it is passed as a double.
        /// </summary>
        public void SetFirstVisibleStartTimeT(double startTimeT) { OnSetFirstVisibleStartTimeTRequested?.Invoke(startTimeT); }

        public void SetPnPState(string position, bool expanded, string timeframe, string range)
        {
            ChartTimeframe value;
            PnPChartTimeFrameRange rangeValue;
            // Unlike most setters here, a bad timeframe or range drops the whole state, including
            // position and expanded.
            if (TryParse(timeframe, out value) && TryParse(range, out rangeValue))
                OnSetPnPStateRequested?.Invoke(position, expanded, value, rangeValue);
        }

        public void SaveSingleStockWindowState(string state) { OnSaveSingleStockWindowStateRequested?.Invoke(state); }
        public void SaveCompanyProfileState(string state) { OnSaveCompanyProfileStateRequested?.Invoke(state); }
        public void SaveDrawingTools(string data) { OnSaveDrawingToolsRequested?.Invoke(data); }
        public void SaveDrawingToolSettings(string data) { OnSaveDrawingToolSettingsRequested?.Invoke(data); }
        public void SaveHighChartIndicators(string data) { OnSaveHighChartIndicatorsRequested?.Invoke(data); }
        /// <summary>
        /// The count is passed as the double the page sent, not rounded to a whole number.
        /// </summary>
        public void SaveExtraFutureBarCount(double barCount) { OnSaveExtraFutureBarCountRequested?.Invoke(barCount); }
        public void SaveEMACloudSettings(string settingsJson) { OnSaveEMACloudSettingsRequested?.Invoke(settingsJson); }
        /// <summary>
        /// The two flags go with the JSON so the handler decides the scope: this chart, all charts,
        /// or the defaults.
        /// </summary>
        public void SaveChartSettings(string settingsJson, bool applyToAllChart, bool saveToDefaults) { OnSaveChartSettingsRequested?.Invoke(settingsJson, applyToAllChart, saveToDefaults); }
        public void SaveChartManageIndicatorsData(string settingsJson) { OnSaveChartManageIndicatorsDataRequested?.Invoke(settingsJson); }
        public void SaveYAxisHeightState(string state) { OnSaveYAxisHeightStateRequested?.Invoke(state); }

        public void SaveTradeUIState(bool open, double top, double left, string quoteType, double quoteQuantity, string tif)
        {
            OnSaveTradeUIStateRequested?.Invoke(open, top, left, quoteType, quoteQuantity, tif);
        }

        public void SaveAdvancedOEPState(string state, bool expandedLimitIn, bool open) { OnSaveAdvancedOEPStateRequested?.Invoke(state, expandedLimitIn, open); }
        /// <summary>
        /// The height is in pixels as measured by the page.
        /// </summary>
        public void SetAdvancedOEPPanelSize(int heightPx) { OnSetAdvancedOEPPanelSizeRequested?.Invoke(heightPx); }

        public void MouseEnter() { OnMouseEnterRequested?.Invoke(); }
        public void MouseLeave() { OnMouseLeaveRequested?.Invoke(); }

        /// <summary>
        /// Only the timeframe is checked; symbol and rowCount pass through unchanged.
        /// </summary>
        public void RequestSimpleTiDataPoints(string symbol, string timeframe, bool preMarket, bool postMarket, int rowCount)
        {
            ChartTimeframe value;
            if (TryParse(timeframe, out value))
                OnSimpleTiDataPointRequested?.Invoke(symbol, value, preMarket, postMarket, rowCount);
        }

        public void UpdateTemporaryStopLoss(string accountName, string stopType, double price)
        {
            MoneyMachineChartPositionStopType value;
            // The stop type must name or number a defined MoneyMachineChartPositionStopType;
            // otherwise the update is dropped.
            if (TryParse(stopType, out value))
                OnUpdateTemporaryStopLossRequested?.Invoke(accountName, value, price);
        }

        public void RemoveTemporaryStopLoss(string accountName, string stopType)
        {
            MoneyMachineChartPositionStopType value;
            // Parsed the same way as in UpdateTemporaryStopLoss, so an unknown stop type removes
            // nothing.
            if (TryParse(stopType, out value))
                OnRemoveTemporaryStopLossRequested?.Invoke(accountName, value);
        }

        #endregion

        /// <summary>
        /// Reads an enum the page sends as a member name (any case) or as its number. A number the
        /// enum does not define is refused, as is empty text.
        /// </summary>
        internal static bool TryParse<T>(string text, out T value) where T : struct
        {
            // Set first so the out value is defined even on the early return.
            value = default(T);
            // null, empty and whitespace-only text are refused before parsing.
            if (string.IsNullOrWhiteSpace(text))
                return false;
            // Enum.TryParse also accepts any number and comma-joined names, so IsDefined drops
            // values that are not exactly one defined member. For example, "999" parses but is
            // refused unless a member has that value. Surrounding spaces are trimmed and case is
            // ignored. T must be an enum, because Enum.TryParse throws for other structs.
            return Enum.TryParse(text.Trim(), true, out value) && Enum.IsDefined(typeof(T), value);
        }
    }
}
