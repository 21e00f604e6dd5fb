/*
 * Declares the handler signatures for the chart bridge's events, one per kind of request the
 * chart's script side sends. These cover symbol, timeframe and chart type changes, history and
 * data point requests, saving drawings and settings, trade entry and edits, limit alerts,
 * temporary stops, and panel, axis and zoom state. They also cover the mouse, hover and ready
 * notices. Most carry their values as typed parameters, but several pass a single string (data,
 * settingsJson or state) that the handler must interpret itself.
 */
using System;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge
{
    // Event handler delegates

    public delegate void ChartJavaScriptBridgeRequestCameraTakeSnapshotHandler();
    /// <summary>
    /// The chart type arrives as the TIChartType enum, not as text.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestNewChartTypeReceivedHandler(TIChartType chartType);
    public delegate void ChartJavaScriptBridgeRequestNewSymbolReceivedHandler(String symbol);
    public delegate void ChartJavaScriptBridgeRequestNewTimeframeReceivedHandler(ChartTimeframe timeframe);
    /// <summary>
    /// The range is a PnPChartTimeFrameRange, whose members are numbered from 20 (OneHourRange)
    /// upward.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestPnPNewTimeframeReceivedHandler(ChartTimeframe timeframe, PnPChartTimeFrameRange range);
    /// <summary>
    /// Carries the symbol, timeframe, pre- and post-market flags and a row count in a single call.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestSimpleTiDataPointsReceivedHandler(String symbol, ChartTimeframe timeframe, bool preMarket, bool postMarket, int rowCount);
    public delegate void ChartJavaScriptBridgeRequestRequestHistoryReceivedHandler();
    public delegate void ChartJavaScriptBridgeRequestRequestPnPHistoryReceivedHandler();
    public delegate void ChartJavaScriptBridgeRequestSaveDrawingToolsReceivedHandler(String data);
    public delegate void ChartJavaScriptBridgeRequestSaveDrawingToolSettingsReceivedHandler(String data);
    public delegate void ChartJavaScriptBridgeRequestSetSingleStockWindowStateReceivedHandler(string state);
    public delegate void ChartJavaScriptBridgeRequestOpenSymbolLookupHandler(string symbolText);
    public delegate void ChartJavaScriptBridgeRequestOpenComparisonSymbolLookupHandler(string symbolText);
    /// <summary>
    /// Price and side are typed, but quoteType, accountName and quoteQuantity arrive as strings, so
    /// the handler must parse the quantity itself.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestInitiateChartTradeReceivedHandler(double price, bool isLong, string quoteType, string accountName, string quoteQuantity);
    public delegate void ChartJavaScriptBridgeRequestCreateLimitAlertReceivedHandler(double price, bool isLong);
    /// <summary>
    /// Unlike the chart-trade handler above, quoteQuantity is already a double here; orderType,
    /// account, quoteType and tif stay strings.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestManualTradeReceivedHandler(bool isBuy, double price, double quoteQuantity, String orderType, string account, string quoteType, string tif);
    public delegate void ChartJavaScriptBridgeRequestOpenRobotTradeReceivedHandler();
    /// <summary>
    /// Orders are identified by a string orderId, and the update handler below pairs it with the
    /// new price.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestRemoveChartTradeReceivedHandler(string orderId);
    public delegate void ChartJavaScriptBridgeRequestUpdateChartTradeReceivedHandler(string orderId, double price);
    /// <summary>
    /// The start time comes as a double, not as a DateTime.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestSetFirstVisibleStartTimeTReceivedHandler(double startTimeT);
    /// <summary>
    /// Besides the settings string, two flags choose whether the settings apply to all charts and
    /// whether they are saved as defaults.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestSaveChartSettingsPopupReceivedHandler(String settingsJson, bool applyToAllChart, bool saveToDefaults);
    public delegate void ChartJavaScriptBridgeRequestSaveChartManageIndicatorsDataReceivedHandler(String settingsJson);
    public delegate void ChartJavaScriptBridgeRequestSaveEMACloudSettingsReceivedHandler(String settingsJson);
    public delegate void ChartJavaScriptBridgeRequestAddIndicatorsReceivedHandler();
    /// <summary>
    /// The activeTab index tells the handler which tab of the comparison lookup to open.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestAddComparisonSymbolsReceivedHandler(int activeTab);
    public delegate void ChartJavaScriptBridgeRequestAddPriceAlertReceivedHandler();
    public delegate void ChartJavaScriptBridgeRequestAddPriceAlertWithLastPriceClickedReceivedHandler(double price);
    /// <summary>
    /// The AVWAP anchor is given as an x-axis value (a double), not as a bar index.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestAddAVWapReceivedHandler(double xValue);
    public delegate void ChartJavaScriptBridgeRequestOnMouseEnterReceivedHandler();
    public delegate void ChartJavaScriptBridgeRequestOnMouseLeaveReceivedHandler();
    public delegate void ChartJavaScriptBridgeRequestOnSaveHighChartIndicatorsReceivedHandler(string data);
    public delegate void ChartJavaScriptBridgeRequestBuySelectedReceivedHandler();
    public delegate void ChartJavaScriptBridgeRequestShortSelectedReceivedHandler();
    public delegate void ChartJavaScriptBridgeRequestBuySellButtonsHoverReceivedHandler(bool hoverOnBuy, bool hoverOnSell);
    public delegate void ChartJavaScriptBridgeRequestChartJsReadyReceivedHandler();
    /// <summary>
    /// The fromPnP flag tells the handler whether the click came from the PnP chart or the main
    /// chart.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestUpdateLastPriceClickedReceivedHandler(double price, bool fromPnP);
    public delegate void ChartJavaScriptBridgeRequestSaveExtraFutureBarCountReceivedHandler(double barCount);
    /// <summary>
    /// Limit alerts are addressed by a string id, both here and in the remove handler below.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestUpdateLimitAlertReceivedHandler(string id, double price);
    public delegate void ChartJavaScriptBridgeRequestRemoveLimitAlertReceivedHandler(string id);
    /// <summary>
    /// Bracket and V2 manual-trade requests pass their whole payload in one data string.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestAddBracketToTradeReceivedHandler(string data);
    public delegate void ChartJavaScriptBridgeRequestManualTradeV2ReceivedHandler(string data);
    /// <summary>
    /// A temporary stop is keyed by account name plus a MoneyMachineChartPositionStopType
    /// (TradeWave, Trailing, Forced or Stop). The remove handler uses the same pair without a
    /// price.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestUpdateTemporaryStopLossReceivedHandler(string accountName, MoneyMachineChartPositionStopType stopType, double price);
    public delegate void ChartJavaScriptBridgeRequestRemoveTemporaryStopLossReceivedHandler(string accountName, MoneyMachineChartPositionStopType stopType);
    public delegate void ChartJavaScriptBridgeRequestRemoveChartTradeV2ReceivedHandler(string orderId);
    /// <summary>
    /// Saves the trade panel's open flag, its top/left position as doubles, and the last quote
    /// type, quantity and tif.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestSaveTradeUIStateReceivedHandler(bool open, double top, double left, string quoteType, double quoteQuantity, string tif);
    public delegate void ChartJavaScriptBridgeRequestSetPnPStateReceivedHandler(string position, bool expanded, ChartTimeframe timeframe, PnPChartTimeFrameRange range);
    public delegate void ChartJavaScriptBridgeRequestSaveAdvancedOEPStateReceivedHandler(string state, bool expandedLimitIn, bool open);
    /// <summary>
    /// The panel height arrives as a whole number of pixels.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestSetAdvancedOEPPanelSizeReceivedHandler(int heightPx);
    public delegate void ChartJavaScriptBridgeRequestSaveYAxisHeightStateReceivedHandler(string state);
    /// <summary>
    /// The zoom level is the client's integer level.
    /// </summary>
    public delegate void ChartJavaScriptBridgeRequestSetZoomLevelReceivedHandler(int clientZoomLevel);
    public delegate void ChartJavaScriptBridgeRequestSetHeartLikedStatusReceivedHandler();
}
