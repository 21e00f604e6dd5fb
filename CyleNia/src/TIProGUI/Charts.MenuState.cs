/*
 * Handles teardown of the chart's browser and menu event wiring, and syncs the context menu with
 * the form's display flags. UnSubscribeWebBrowserEvents detaches the GuiEnvironment stop-loss
 * handlers, the LoadingStateChanged handler and the JavaScript bridge handlers. It then stops the
 * browser and hands it to BrowserManager for disposal. UnsubscribeClickEventsToolStripMenus
 * removes click handlers from the menu items. The two update methods copy private fields such as
 * _pinned, _showOrders and _showOrdersMode into the Checked state of menu items, reading those
 * fields without changing them. The timeframe helpers turn a ChartTimeframe value into short or
 * spaced text labels.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Serialization;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProSpeechManager;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.TrackBar;
namespace CyleNia.TIProGUI
{
    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        /// <summary>
        /// Does nothing when IsNotValidWebBrowser reports the browser as invalid, so no handler is
        /// removed and no disposal is requested in that case. A handler left attached keeps a
        /// reference to this form in the event source, which can keep raising events into a chart
        /// that is closing.
        /// </summary>
        private void UnSubscribeWebBrowserEvents()
        {
            if (!_webBrowser.IsNotValidWebBrowser())
            {
                // The GuiEnvironment stop-loss events are wired to handlers on this form, so they
                // are removed here along with the browser handlers.
                GuiEnvironment.ChartTemporaryStopLossAdded -= ChartTemporaryStopLossAdded;
                GuiEnvironment.ChartTemporaryStopLossUpdated -= ChartTemporaryStopLossUpdated;
                GuiEnvironment.ChartTemporaryStopLossRemoved -= ChartTemporaryStopLossRemoved;
              
                // All browser and bridge handlers are detached before Stop and the disposal
                // request, so anything raised while the browser shuts down no longer reaches this
                // form's handlers.
                _webBrowser.LoadingStateChanged -= OnBrowserLoadingStateChanged;
                _chartJSBridgeInteractionObj.OnOpenSymbolLookupRequested -= OnBrowserOpenSymbolLookupRequested;
                _chartJSBridgeInteractionObj.OnSymbolChanged -= OnBrowserSymbolChanged;
                _chartJSBridgeInteractionObj.OnTimeframeChanged -= OnBrowserTimeframeChanged;
                _chartJSBridgeInteractionObj.OnPnPTimeframeChanged -= OnBrowserPnPTimeframeChanged;
                _chartJSBridgeInteractionObj.OnHistoryRequested -= OnBrowserHistoryRequested;
                _chartJSBridgeInteractionObj.OnPnPHistoryRequested -= OnBrowserPnPHistoryRequested;
                _chartJSBridgeInteractionObj.OnChartTypeChanged -= OnBrowserChartTypeChanged;
                _chartJSBridgeInteractionObj.OnBuySelected -= OnBrowserBuySelected;
                _chartJSBridgeInteractionObj.OnShortSelected -= OnBrowserShortSelected;
                _chartJSBridgeInteractionObj.OnInitiateChartTradeRequested -= OnBrowserInitialChartTradeRequested;
                _chartJSBridgeInteractionObj.OnUpdateChartTradeRequested -= OnBrowserUpdateChartTradeRequested;
                _chartJSBridgeInteractionObj.OnUpdateChartTradeV3Requested -= OnBrowserUpdateChartTradeV3Requested;
                _chartJSBridgeInteractionObj.OnRemoveChartTradeRequested -= OnBrowserRemoveChartTradeRequested;
                _chartJSBridgeInteractionObj.OnRemoveChartTradeV2Requested -= OnBrowserRemoveChartTradeV2Requested;
                _chartJSBridgeInteractionObj.OnUpdateLastPriceClicked -= OnBrowserUpdateLastPriceClickedRequested;
                _chartJSBridgeInteractionObj.OnUpdateLimitAlertRequested -= OnBrowserUpdateLimitAlertRequested;
                _chartJSBridgeInteractionObj.OnCreateLimitAlertRequested -= OnBrowserCreateLimitAlertRequested;
                _chartJSBridgeInteractionObj.OnAddIndicatorsRequested -= OnBrowserAddIndicatorsRequested;
                _chartJSBridgeInteractionObj.OnAddPriceAlertRequested -= OnBrowserAddPriceAlertRequested;
                _chartJSBridgeInteractionObj.OnAddPriceAlertWithLastPriceClickedRequested -= OnBrowserAddPriceAlertWithLastPriceClickedRequested;
                _chartJSBridgeInteractionObj.OnRemoveLimitAlertRequested -= OnBrowserRemoveLimitAlertRequested;
                _chartJSBridgeInteractionObj.OnAddAVWapRequested -= OnBrowserAddAVwapRequested;
                _chartJSBridgeInteractionObj.OnAddComparisonSymbolsRequested -= OnBrowserAddComparisonSymbolsRequested;
                _chartJSBridgeInteractionObj.OnOpenComparisonSymbolLookupRequested -= OnBrowserOpenComparisonSymbolLookupRequested;
                _chartJSBridgeInteractionObj.OnSetHeartLikedStatusRequested -= OnBrowserSetHeartLikedStatusRequested;
                _chartJSBridgeInteractionObj.OnCameraTakeScreenshotRequested -= OnBrowserTakeScreenshotRequested;
                _chartJSBridgeInteractionObj.OnSetZoomLevelRequested -= OnBrowserSetZoomLevelRequested;
                _chartJSBridgeInteractionObj.OnSetFirstVisibleStartTimeTRequested -= OnBrowserSetFirstVisibleStartTimeTRequested;
                _chartJSBridgeInteractionObj.OnSetPnPStateRequested -= OnBrowserSetPnPStateRequested;
                _chartJSBridgeInteractionObj.OnSaveSingleStockWindowStateRequested -= OnBrowserSaveSingleStockWindowStateRequested;
                _chartJSBridgeInteractionObj.OnSaveDrawingToolsRequested -= OnBrowserSaveDrawingTools;
                _chartJSBridgeInteractionObj.OnSaveDrawingToolSettingsRequested -= OnBrowserSaveDrawingToolSettings;
                _chartJSBridgeInteractionObj.OnSaveExtraFutureBarCountRequested -= OnBrowserSaveExtraFutureBarCount;
                _chartJSBridgeInteractionObj.OnMouseEnterRequested -= OnBrowserMouseEnterRequested;
                _chartJSBridgeInteractionObj.OnMouseLeaveRequested -= OnBrowserMouseLeaveRequested;
                _chartJSBridgeInteractionObj.OnSaveHighChartIndicatorsRequested -= OnBrowserSaveHighChartIndicatorsRequested;
                _chartJSBridgeInteractionObj.OnBuySellButtonsHoverRequested -= OnBrowserBuySellButtonsHoverRequested;
                _chartJSBridgeInteractionObj.OnManualTradeRequested -= OnBrowserManualTradeRequested;
                _chartJSBridgeInteractionObj.OnManualTradeV2Requested -= OnBrowserManualTradeV2Requested;
                _chartJSBridgeInteractionObj.OnOpenRobotTradeRequested -= OnBrowserOpenRobotTradeRequested;
                _chartJSBridgeInteractionObj.OnSaveTradeUIStateRequested -= OnBrowserSaveTradeUIStateRequested;
                _chartJSBridgeInteractionObj.OnSaveEMACloudSettingsRequested -= OnBrowserEMACloudSettingsRequested;
                _chartJSBridgeInteractionObj.OnSaveChartSettingsRequested -= OnBrowserSaveChartSettingsRequested;
                _chartJSBridgeInteractionObj.OnSimpleTiDataPointRequested -= OnBrowserSimpleTiDataPointRequested;
                _chartJSBridgeInteractionObj.OnSaveYAxisHeightStateRequested -= OnBrowserSaveYAxisHeightStateRequested;
                _chartJSBridgeInteractionObj.OnRemoveTemporaryStopLossRequested -= OnBrowserRemoveTemporaryStopLossRequested;
                _chartJSBridgeInteractionObj.OnUpdateTemporaryStopLossRequested -= OnBrowserUpdateTemporaryStopLossRequested;
                _chartJSBridgeInteractionObj.OnSaveAdvancedOEPStateRequested -= OnBrowserSaveAdvancedOEPStateRequested;
                _chartJSBridgeInteractionObj.OnSetAdvancedOEPPanelSizeRequested -= OnBrowserSetAdvancedOEPPanelSizeRequested;
                _chartJSBridgeInteractionObj.OnChartJsReadyRequested -= OnBrowserChartJsReadyRequested;
                // Loading is stopped first, then disposal is left to BrowserManager rather than
                // done here. The _webBrowser field still refers to the same instance after this
                // call.
                _webBrowser.Stop();
                BrowserManager.RequestBrowserDisposal(_webBrowser);
            }
        }

        /// <summary>
        /// Removes the menu click handlers one item at a time. This matters when the form is torn
        /// down while the menu items are kept elsewhere.
        /// </summary>
        private void UnsubscribeClickEventsToolStripMenus()
        {
            // OfType skips separators and any other item type in the timeframe drop-down, and
            // ToList takes a snapshot before the loop walks the items.
            foreach (TimeframeToolStripMenuItem menuItem in _toolStripMenuItemTimeFrame.DropDownItems.OfType<TimeframeToolStripMenuItem>().ToList())
            {
                // Every timeframe item shares the single menuItem_Click handler, so the same
                // delegate is removed from each item's own Click event.
                menuItem.Click -= menuItem_Click;
            }
            _toolStripMenuItemCreateLimitAlert.Click -= _toolStripMenuItemCreateLimitAlert_Click;
            _toolStripMenuItemDuplicate.Click -= _toolStripMenuItemDuplicate_Click;
            _toolStripMenuItemInsertHorizontalLine.Click -= _toolStripMenuItemInsertHorizontalLine_Click;
            _toolStripMenuItemInsertTextAnnotation.Click -= _toolStripMenuItemInsertTextAnnotation_Click;
            _toolStripMenuItemInsertTrendline.Click -= _toolStripMenuItemInsertTrendline_Click;
            _toolStripMenuItemInsertArrow.Click -= _toolStripMenuItemInsertArrow_Click;
            _toolStripMenuItemEditColor.Click -= _toolStripMenuItemEditColor_Click;
            _toolStripMenuItemPreMarket.Click -= _toolStripMenuItemPreMarket_Click;
            _toolStripMenuItemPostMarket.Click -= _toolStripMenuItemPostMarket_Click;
            _toolStripMenuItemSymbolLinking.Click -= _toolStripMenuItemSymbolLinking_Click;
            _toolStripMenuItemShowGridLines.Click -= _toolStripMenuItemShowGridLines_Click;
            _toolStripMenuItemShowCrossHairs.Click -= _toolStripMenuItemShowCrossHairs_Click;
            _toolStripMenuItemCrossHairSync.Click -= _toolStripMenuItemCrossHairSync_Click;
            _toolStripMenuItemSmallBorders.Click -= _toolStripMenuItemSmallBorders_Click;
            _toolStripMenuItemShowWatermark.Click -= _toolStripMenuItemShowWatermark_Click;
            _toolStripMenuItemShowAiTrades.Click -= _toolStripMenuItemShowAiTrades_Click;
            _toolStripMenuItemShowOrders.Click -= _toolStripMenuItemShowOrders_Click;
            // The All, Today and MostRecent sub-items share _toolStripMenuItemShowOrders_Click
            // with the parent item. Each item has its own Click event, so each needs its own
            // removal.
            _toolStripMenuItemShowOrdersAll.Click -= _toolStripMenuItemShowOrders_Click;
            _toolStripMenuItemShowOrdersToday.Click -= _toolStripMenuItemShowOrders_Click;
            _toolStripMenuItemShowOrdersMostRecent.Click -= _toolStripMenuItemShowOrders_Click;
            _toolStripMenuItemShowIndicators.Click -= _toolStripMenuItemShowIndicators_Click;
            _toolStripMenuItemShowExecutions.Click -= _toolStripMenuItemShowExecutions_Click;
            _toolStripMenuItemShowSmartRiskLevels.Click -= _toolStripMenuItemShowSmartRiskLevels_Click;
            _toolStripMenuItemUseBrowserInterface.Click -= _toolStripMenuItemUseBrowserInterface_Click;
            _toolStripMenuItemLong.Click -= _toolStripMenuItemLong_Click;
            _toolStripMenuItemShort.Click -= _toolStripMenuItemShort_Click;
            _toolStripMenuItemPinned.Click -= _toolStripMenuItemPinned_Click;
            _toolStripMenuItemSaveToCloud.Click -= _toolStripMenuItemSaveToCloud_Click;
            _toolStripMenuItemSaveAs.Click -= _toolStripMenuItemSaveAs_Click;
            _toolStripMenuItemSaveAsDefault.Click -= _toolStripMenuItemSaveAsDefault_Click;
            _indicatorManagerToolStripMenuItem.Click -= _indicatorManagerToolStripMenuItem_Click;
            // GuiEnvironment.DevelopmentMode is read at the time of this call, so this handler is
            // removed only if that flag is true at teardown.
            if (GuiEnvironment.DevelopmentMode)
            {
                _modifyParameterToolStripMenuItem.Click -= _modifyParameterToolStripMenuItem_Click;
            }
            // Removing a method group works by delegate equality, so it matches a handler
            // registered with this same instance and method.
            _toolStripMenuItemSetBackgroundColor.Click -= this.DisplayChartColorPickerDialog;
        }
        /// <summary>
        /// Compares DisplayName with an exact, case-sensitive string equality. For example,
        /// "MACD_HIST" yields Column, while "macd_hist" or "MACD" falls through to defaultChartType
        /// unchanged.
        /// </summary>
        public SeriesChartType GetIndicatorSeriesChartType(TiqColumn indicator, SeriesChartType defaultChartType)
        {
            // For MACD Histogram, we want to display it as a column
            if (indicator.DisplayName == "MACD_HIST")
            {
                return SeriesChartType.Column;
            }

            return defaultChartType;
        }

        /// <summary>
        /// Pushes the form's current flag fields into the menu items' Checked state in one
        /// direction only. It should be called after those fields change, or the menu shows stale
        /// marks.
        /// </summary>
        private void UpdateContextMenuState()
        {
            // Update the Chart Time Frame to reflect the selected timeframe.
            foreach (TimeframeToolStripMenuItem menuItem in _toolStripMenuItemTimeFrame.DropDownItems.OfType<TimeframeToolStripMenuItem>().ToList())
            {
                // Each item is checked only if its TimeFrame equals ChartTimeframe. If no item
                // matches, for example because the drop-down has no entry for the current
                // timeframe, every timeframe item ends up unchecked.
                menuItem.Checked = (menuItem.TimeFrame == ChartTimeframe);
            }

            // These assignments only read the fields. Clicking an item is what changes a field,
            // through the click handlers rather than here.
            _toolStripMenuItemPinned.Checked = _pinned;
            _toolStripMenuItemSymbolLinking.Checked = _linkingEnabled;
            _toolStripMenuItemDarkTheme.Checked = _isDarkTheme;
            _toolStripMenuItemPreMarket.Checked = _showPreMarket;
            _toolStripMenuItemPostMarket.Checked = _showPostMarket;
            _toolStripMenuItemShowCrossHairs.Checked = _crossHairsEnabled;
            _toolStripMenuItemCrossHairSync.Checked = _crossHairSyncEnabled;
            _toolStripMenuItemShowBarDescription.Checked = _showBarDescription;
            _toolStripMenuItemShowWatermark.Checked = _showWatermark;
            _toolStripMenuItemShowAiTrades.Checked = _showAiTrades;
            _toolStripMenuItemShowIndicators.Checked = _showIndicatorsInMainChartArea;
            _toolStripMenuItemShowExecutions.Checked = _showExecutions;
            _toolStripMenuItemShowSmartRiskLevels.Checked = _showSmartRiskLevels;
            _toolStripMenuItemUseBrowserInterface.Checked = _useBrowserInterface;
        }
        /// <summary>
        /// Maps a timeframe to a compact label through an if/else chain of equality tests. The
        /// values are distinct, so the order of the tests does not matter. For example, FiveMinute
        /// gives "5", SixtyMinute gives "60" and Weekly gives "W".
        /// </summary>
        private string GetTimeframeShort(ChartTimeframe timeFrame)
        {
            // The empty string is the result for any ChartTimeframe not listed below, so callers
            // can receive "" rather than an exception.
            string str = "";
            if (timeFrame == ChartTimeframe.Monthly)
            {
                str = "M";
            }
            else if (timeFrame == ChartTimeframe.Weekly)
            {
                str = "W";
            }
            else if (timeFrame == ChartTimeframe.Daily)
            {
                str = "D";
            }
            else if (timeFrame == ChartTimeframe.OneMinute)
            {
                str = "1";
            }
            else if (timeFrame == ChartTimeframe.TwoMinute)
            {
                str = "2";
            }
            else if (timeFrame == ChartTimeframe.ThreeMinute)
            {
                str = "3";
            }
            else if (timeFrame == ChartTimeframe.FiveMinute)
            {
                str = "5";
            }
            else if (timeFrame == ChartTimeframe.TenMinute)
            {
                str = "10";
            }
            else if (timeFrame == ChartTimeframe.FifteenMinute)
            {
                str = "15";
            }
            else if (timeFrame == ChartTimeframe.ThirtyMinute)
            {
                str = "30";
            }
            else if (timeFrame == ChartTimeframe.SixtyMinute)
            {
                str = "60";
            }
            return str;
        }

        /// <summary>
        /// Builds a readable label from the enum name by inserting a space before "Minute". For
        /// example, FiveMinute becomes "Five Minute" and SixtyMinute becomes "Sixty Minute", while
        /// Daily or Monthly come back unchanged because they have no "Minute" to replace.
        /// </summary>
        private string GetTimeframe(ChartTimeframe timeFrame)
        {
            return timeFrame.ToString().Replace("Minute", " Minute");
        }

        /// <summary>
        /// Runs the updates through MiscHelper.InvokeIfRequired on this form, the usual pattern for
        /// changing controls from a thread other than the one that created them.
        /// </summary>
        private void UpdateContextMenuShowOrdersItems()
        {
            MiscHelper.InvokeIfRequired(this, () =>
            {
                // The parent item mirrors _showOrders alone.
                _toolStripMenuItemShowOrders.Checked = _showOrders;
                // Each sub-item is checked only when orders are shown and _showOrdersMode matches
                // that sub-item's mode. With _showOrders set to true and the mode set to Today,
                // only Today is checked. With _showOrders set to false, all four sub-items are
                // unchecked even though _showOrdersMode keeps its value, so switching orders back
                // on restores the previous mode's check mark.
                _toolStripMenuItemShowOrdersAll.Checked = _showOrders && _showOrdersMode == ShowOrdersMode.All;
                _toolStripMenuItemShowOrdersLive.Checked = _showOrders && _showOrdersMode == ShowOrdersMode.Live;
                _toolStripMenuItemShowOrdersToday.Checked = _showOrders && _showOrdersMode == ShowOrdersMode.Today;
                _toolStripMenuItemShowOrdersMostRecent.Checked = _showOrders && _showOrdersMode == ShowOrdersMode.MostRecent;
            });
        }
    }
}
