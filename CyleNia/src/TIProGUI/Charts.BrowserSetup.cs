/*
 * Hosts the chart page in an embedded Chromium browser and connects it to this form in both
 * directions. InitializeChromium gets a browser, attaches form handlers to every event of the
 * bridge interaction object, and registers that object with the page as "winformObj" so page
 * script can call into .NET. Calls from the page may arrive off the UI thread, so each OnBrowser
 * handler marshals through MiscHelper.BeginInvokeIfRequired before touching form state. Data goes
 * back to the page through _chartJSBridgeExcuteScript. That field stays null when the browser is
 * invalid, which is why its callers use null-conditional calls. The remaining methods copy global
 * options and trade requirements into the browser chart settings, the toolbar menus and the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing.Imaging;
using WeifenLuo.WinFormsUI.Docking;
using CyleNia.ZenbeLio;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.Charting;
using ChartThreading = System.Windows.Forms.DataVisualization.Charting.Chart;
using System.Linq.Expressions;
using TimeZoneConverter;
using System.Timers;
using static CyleNia.TIProGUI.Charts;
using CefSharp.WinForms;
using CefSharp;
using System.Diagnostics;
using System.Web;
using CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using HtmlAgilityPack;


namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Holds Charts.
    /// </summary>
    public partial class Charts
        : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        #region Advanced OEP Popout

        /// <summary>
        /// Popout mode hides the menu and status panels and builds its own context menu. It closes
        /// the advanced OEP panel by passing false, then sends the trade accounts to the page. If
        /// Chromium setup returned early the script object is null and the accounts are not sent.
        /// </summary>
        private void InitializeAdvancedOEPPopoutMode()
        {
            flowLayoutPanelMenuContainer.Visible = false;
            flowLayoutPanelStatusLine.Visible = false;

            BuildContextMenuForAdvancedOEPPopoutMode();
            SetAdvancedOEPPanel(false);
            _chartJSBridgeExcuteScript?.ExecuteTradeAccounts(GuiEnvironment.ChartTradeAccounts);
        }

        #endregion

        /// <summary>
        /// Copies the OEP order defaults from GuiEnvironment into the browser chart settings on the
        /// UI thread. Nothing is copied unless ShouldUpdateDefaultTradeSizeFromOptions finds at
        /// least one field that differs; one difference is enough to recopy all eight fields.
        /// </summary>
        public void SyncDefaultTradeSizeWithOptions()
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                if (ShouldUpdateDefaultTradeSizeFromOptions())
                {
                    try
                    {
                        _browserChartSettings.DefaultQuoteQuantity = GuiEnvironment.OEPDefaultOrderQuantity;
                        _browserChartSettings.DefaultQuoteType = GuiEnvironment.OEPDefaultOrderQuantityUnits;
                        _browserChartSettings.UseDefaultStopLoss = GuiEnvironment.OEPStopLoss;
                        _browserChartSettings.DefaultStopLossValue = GuiEnvironment.OEPDefaultStopLossValue;
                        // The stop-loss type is translated into the page's wording: "$" becomes
                        // "Dollars" and any other value becomes "Percentage". The profit-target
                        // type below follows the same rule.
                        _browserChartSettings.DefaultStopLossType = GuiEnvironment.OEPDefaultStopLossType == "$" ? "Dollars" : "Percentage";
                        _browserChartSettings.UseDefaultProfitTarget = GuiEnvironment.OEPProfitTarget;
                        _browserChartSettings.DefaultProfitTargetValue = GuiEnvironment.OEPDefaultProfitTargetValue;
                        _browserChartSettings.DefaultProfitTargetType = GuiEnvironment.OEPDefaultProfitTargetType == "$" ? "Dollars" : "Percentage";
                    }
                    catch (Exception ex)
                    {
                        var r = ex.InnerException;
                    }
                }
            });            
        }

        /// <summary>
        /// Can only switch alerts off, never on. If the global default is false and this chart has
        /// alerts on, it is set to false. If the global default is true, the chart's own setting is
        /// left alone.
        /// </summary>
        public void SyncDefaultAlertsOnChart()
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                //Reset Alert On Chart if it was defaulted to on and overidded by global config file
                try
                {
                    // The check runs inside the queued UI-thread action, so it reads the settings
                    // as they are when the action runs, not when it was queued.
                    if (!ChartGlobalSettings.Charts.BrowserCharts.DEFAULT_DISPLAY_ALERTS_ON_CHART && _browserChartSettings.DisplayAlertsOnChart)
                    {
                        _browserChartSettings.DisplayAlertsOnChart = false;
                    }
                }
                catch (Exception ex)
                {
                    var r = ex.InnerException;
                }
            });
        }

        /// <summary>
        /// Compares the eight OEP fields with a chain of ORs. It returns true as soon as any pair
        /// differs and false only when all eight match.
        /// </summary>
        private bool ShouldUpdateDefaultTradeSizeFromOptions()
        {
            return _browserChartSettings.DefaultQuoteQuantity != GuiEnvironment.OEPDefaultOrderQuantity
                || _browserChartSettings.DefaultQuoteType != GuiEnvironment.OEPDefaultOrderQuantityUnits
                || _browserChartSettings.UseDefaultStopLoss != GuiEnvironment.OEPStopLoss
                || _browserChartSettings.DefaultStopLossValue != GuiEnvironment.OEPDefaultStopLossValue
                || _browserChartSettings.DefaultStopLossType != GuiEnvironment.OEPDefaultStopLossType
                || _browserChartSettings.UseDefaultProfitTarget != GuiEnvironment.OEPProfitTarget
                || _browserChartSettings.DefaultProfitTargetValue != GuiEnvironment.OEPDefaultProfitTargetValue
                || _browserChartSettings.DefaultProfitTargetType != GuiEnvironment.OEPDefaultProfitTargetType;
        }

        /// <summary>
        /// Event handler that tries the market data subscription again every time it is raised.
        /// </summary>
        private void MarketDataClientRetryInterval(object? sender, EventArgs e)
        {
            SubscribeMarketDataClient();
        }

        /// <summary>
        /// Sends the current trade requirements to two places: the native toolbar menus and the
        /// page. Each menu is updated only when the toolbar and that menu exist. The page always
        /// receives both requirement flags and both account names, then the broker connection
        /// status, provided the script object exists.
        /// </summary>
        private void ChartRequirementsUpdated()
        {
            if (_MenuToolBar != null && _MenuToolBar.BuyMenu != null)
            { _MenuToolBar.BuyMenu.SetDefinition(GuiEnvironment.TradeRequirements.AllLongRequirements); }
            if (_MenuToolBar != null && _MenuToolBar.ShortMenu != null)
            { _MenuToolBar.ShortMenu.SetDefinition(GuiEnvironment.TradeRequirements.AllShortRequirements); }

            _chartJSBridgeExcuteScript?.ExecuteChartRequirementsUpdate(new ChartTradeRequirementsUpdateModel()
            {
                AllLongRequirements = GuiEnvironment.TradeRequirements.AllLongRequirements,
                AllShortRequirements = GuiEnvironment.TradeRequirements.AllShortRequirements,
                LongAccountName = GuiEnvironment.TradeRequirements.LongAccountName,
                ShortAccountName = GuiEnvironment.TradeRequirements.ShortAccountName
            });

            _chartJSBridgeExcuteScript?.ExecuteBrokerStatus(GuiEnvironment.TradeRequirements.IsBrokerConnected);
        }

        /// <summary>
        /// Static accessors that pass values from ChartGlobalSettings through unchanged. They need
        /// no chart instance.
        /// </summary>
        public static int GetGoLevelIndicatorMinimumRowCount()
        {
            return ChartGlobalSettings.Charts.GO_LEVEL_MINIMUM_ROWCOUNT;
        }

        public static bool GetPnPChartEnabled()
        {
            return ChartGlobalSettings.Charts.BrowserCharts.PNP_CHART_ENABLED;
        }

        public static bool GetPnPChartPriceAlertEnabled()
        {
            return ChartGlobalSettings.Charts.BrowserCharts.PNP_CHART_PRICE_ALERT_ENABLED;
        }

        /// <summary>
        /// Picks the chart page URL. Outside development mode it always returns the production URL.
        /// In development mode the local useLocalChartJS flag decides: false, as set here, returns
        /// the internal-build URL, and true returns the development URL.
        /// </summary>
        public static string GetBrowserUrl()
        {
            var url = ChartGlobalSettings.Charts.BrowserCharts.URL;
            var internalBuildUrl = ChartGlobalSettings.Charts.BrowserCharts.URL_INTERNALBUILD;
            var developmentBuildUrl = ChartGlobalSettings.Charts.BrowserCharts.URL_DEVELOPMENT;

            bool useLocalChartJS = false;

            if (!GuiEnvironment.DevelopmentMode)
            { return url; }
            else
            {
                if (useLocalChartJS) 
                { return developmentBuildUrl; }
                else
                { return internalBuildUrl; }
            }
        }


        /// <summary>
        /// Setup order matters. The browser is created first and checked. Then the interaction
        /// object gets all its handlers attached. Only then are the script object built and the
        /// object registered with the page, so every handler is in place before page script can
        /// reach it. Finally the browser is added to the layout without waiting for the first page
        /// load.
        /// </summary>
        private void InitializeChromium()
        {
            try
            {
                // Times only the browser request, for the chart performance log.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                _webBrowser = BrowserManager.RequestChartChromiumWebBrowser(_webBrowserUrl);
                ChartPerfLog.Log(this, $"[InitializeChromium] Browser created in {sw.ElapsedMilliseconds}ms");

                // An invalid browser stops setup here. The bridge fields stay unset, so the later
                // null-conditional script calls do nothing.
                if (_webBrowser.IsNotValidWebBrowser())
                { return; }

                //Chart JavaScript Bridge Object For IPC
                _chartJSBridgeRenderProcessHandler = new ChartJSBridgeRenderProcessMessageHandler();
                // Every bridge event is paired with one form handler below. A new event on the
                // interaction object needs its own subscription here, or calls from the page are
                // silently dropped.
                _chartJSBridgeInteractionObj = new ChartJSBridgeInteractionObject(this);
                _chartJSBridgeInteractionObj.OnOpenSymbolLookupRequested +=
                    OnBrowserOpenSymbolLookupRequested;
                _chartJSBridgeInteractionObj.OnSymbolChanged +=
                    OnBrowserSymbolChanged;
                _chartJSBridgeInteractionObj.OnTimeframeChanged +=
                    OnBrowserTimeframeChanged;
                _chartJSBridgeInteractionObj.OnPnPTimeframeChanged +=
                    OnBrowserPnPTimeframeChanged;
                _chartJSBridgeInteractionObj.OnHistoryRequested +=
                    OnBrowserHistoryRequested;
                _chartJSBridgeInteractionObj.OnPnPHistoryRequested +=
                    OnBrowserPnPHistoryRequested;
                _chartJSBridgeInteractionObj.OnChartTypeChanged +=
                    OnBrowserChartTypeChanged;
                _chartJSBridgeInteractionObj.OnBuySelected +=
                    OnBrowserBuySelected;
                _chartJSBridgeInteractionObj.OnShortSelected +=
                   OnBrowserShortSelected;
                _chartJSBridgeInteractionObj.OnInitiateChartTradeRequested +=
                   OnBrowserInitialChartTradeRequested;
                _chartJSBridgeInteractionObj.OnUpdateChartTradeRequested +=
                    OnBrowserUpdateChartTradeRequested;
                _chartJSBridgeInteractionObj.OnUpdateChartTradeV3Requested +=
                    OnBrowserUpdateChartTradeV3Requested;
                _chartJSBridgeInteractionObj.OnRemoveChartTradeRequested +=
                   OnBrowserRemoveChartTradeRequested;
                _chartJSBridgeInteractionObj.OnRemoveChartTradeV2Requested +=
                    OnBrowserRemoveChartTradeV2Requested;
                _chartJSBridgeInteractionObj.OnUpdateLastPriceClicked +=
                   OnBrowserUpdateLastPriceClickedRequested;
                _chartJSBridgeInteractionObj.OnUpdateLimitAlertRequested +=
                    OnBrowserUpdateLimitAlertRequested;
                _chartJSBridgeInteractionObj.OnCreateLimitAlertRequested +=
                    OnBrowserCreateLimitAlertRequested;
                _chartJSBridgeInteractionObj.OnAddIndicatorsRequested +=
                    OnBrowserAddIndicatorsRequested;
                _chartJSBridgeInteractionObj.OnAddPriceAlertRequested +=
                    OnBrowserAddPriceAlertRequested;
                _chartJSBridgeInteractionObj.OnAddPriceAlertWithLastPriceClickedRequested
                    += OnBrowserAddPriceAlertWithLastPriceClickedRequested;
                _chartJSBridgeInteractionObj.OnRemoveLimitAlertRequested +=
                    OnBrowserRemoveLimitAlertRequested;
                _chartJSBridgeInteractionObj.OnAddAVWapRequested +=
                    OnBrowserAddAVwapRequested;
                _chartJSBridgeInteractionObj.OnAddComparisonSymbolsRequested +=
                    OnBrowserAddComparisonSymbolsRequested;
                _chartJSBridgeInteractionObj.OnOpenComparisonSymbolLookupRequested +=
                    OnBrowserOpenComparisonSymbolLookupRequested;
                _chartJSBridgeInteractionObj.OnSetHeartLikedStatusRequested +=
                   OnBrowserSetHeartLikedStatusRequested;
                _chartJSBridgeInteractionObj.OnCameraTakeScreenshotRequested +=
                    OnBrowserTakeScreenshotRequested;
                _chartJSBridgeInteractionObj.OnSetZoomLevelRequested +=
                   OnBrowserSetZoomLevelRequested;
                _chartJSBridgeInteractionObj.OnSetFirstVisibleStartTimeTRequested +=
                    OnBrowserSetFirstVisibleStartTimeTRequested;
                _chartJSBridgeInteractionObj.OnSetPnPStateRequested +=
                    OnBrowserSetPnPStateRequested;
                _chartJSBridgeInteractionObj.OnSaveSingleStockWindowStateRequested +=
                    OnBrowserSaveSingleStockWindowStateRequested;
                _chartJSBridgeInteractionObj.OnSaveCompanyProfileStateRequested +=
                    OnBrowserSaveSingleStockWindowCompanyProfileStateRequested;
                _chartJSBridgeInteractionObj.OnSaveDrawingToolsRequested +=
                    OnBrowserSaveDrawingTools;
                _chartJSBridgeInteractionObj.OnSaveDrawingToolSettingsRequested +=
                    OnBrowserSaveDrawingToolSettings;
                _chartJSBridgeInteractionObj.OnMouseEnterRequested +=
                    OnBrowserMouseEnterRequested;
                _chartJSBridgeInteractionObj.OnMouseLeaveRequested +=
                    OnBrowserMouseLeaveRequested;
                _chartJSBridgeInteractionObj.OnSaveHighChartIndicatorsRequested +=
                    OnBrowserSaveHighChartIndicatorsRequested;
                _chartJSBridgeInteractionObj.OnSaveExtraFutureBarCountRequested +=
                    OnBrowserSaveExtraFutureBarCount;
                _chartJSBridgeInteractionObj.OnBuySellButtonsHoverRequested +=
                    OnBrowserBuySellButtonsHoverRequested;
                _chartJSBridgeInteractionObj.OnManualTradeRequested +=
                    OnBrowserManualTradeRequested;
                _chartJSBridgeInteractionObj.OnManualTradeV2Requested +=
                    OnBrowserManualTradeV2Requested;
                _chartJSBridgeInteractionObj.OnOpenRobotTradeRequested +=
                    OnBrowserOpenRobotTradeRequested;
                _chartJSBridgeInteractionObj.OnSaveTradeUIStateRequested +=
                    OnBrowserSaveTradeUIStateRequested;
                _chartJSBridgeInteractionObj.OnSaveEMACloudSettingsRequested +=
                    OnBrowserEMACloudSettingsRequested;
                _chartJSBridgeInteractionObj.OnSaveChartSettingsRequested +=
                    OnBrowserSaveChartSettingsRequested;
                _chartJSBridgeInteractionObj.OnSaveChartManageIndicatorsDataRequested +=
                    OnBrowserSaveChartManageIndicatorsDataRequested;
                _chartJSBridgeInteractionObj.OnSimpleTiDataPointRequested +=
                    OnBrowserSimpleTiDataPointRequested;
                _chartJSBridgeInteractionObj.OnSaveYAxisHeightStateRequested +=
                    OnBrowserSaveYAxisHeightStateRequested;
                _chartJSBridgeInteractionObj.OnChartJsReadyRequested +=
                    OnBrowserChartJsReadyRequested;
                _chartJSBridgeInteractionObj.OnRemoveTemporaryStopLossRequested +=
                    OnBrowserRemoveTemporaryStopLossRequested;
                _chartJSBridgeInteractionObj.OnUpdateTemporaryStopLossRequested +=
                    OnBrowserUpdateTemporaryStopLossRequested;
                _chartJSBridgeInteractionObj.OnSaveAdvancedOEPStateRequested +=
                    OnBrowserSaveAdvancedOEPStateRequested;
                _chartJSBridgeInteractionObj.OnSetAdvancedOEPPanelSizeRequested +=
                    OnBrowserSetAdvancedOEPPanelSizeRequested;
                _chartJSBridgeInteractionObj.OnAddBracketToTradeRequested +=
                    OnBrowserAddBracketToTradeRequested;

                // The script object holds the browser, the interaction object and the
                // render-process handler, and is the only path used to push data into the page.
                _chartJSBridgeExcuteScript = new ChartJSBridgeExecuteScript(_webBrowser,
                    _chartJSBridgeInteractionObj, _chartJSBridgeRenderProcessHandler);
                _webBrowser.Dock = DockStyle.Fill;
                _webBrowser.Padding = Padding.Empty;
                _webBrowser.Margin = Padding.Empty;
                // With legacy binding on, an object registered in the repository is visible to
                // page script at once, without the page binding it explicitly. That is what lets
                // the page find "winformObj" by name.
                _webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
                // isAsync registration means the page calls these methods asynchronously and gets
                // promises back, while the .NET side runs on CefSharp's threads. That is why the
                // handlers marshal to the UI thread.
                _webBrowser.JavascriptObjectRepository.Register(
                    "winformObj", _chartJSBridgeInteractionObj, isAsync: true, BindingOptions.DefaultBinder);
                // Custom handlers replace CefSharp's defaults for keys, network requests,
                // render-process messages, the context menu and downloads. The menu handler gets
                // this form so it can act on the chart.
                _webBrowser.KeyboardHandler = new ChartJSBridgeKeyboardHandler();
                _webBrowser.RequestHandler = new ChartJSBridgeBrowserRequest();
                _webBrowser.RenderProcessMessageHandler = _chartJSBridgeRenderProcessHandler;
                _webBrowser.MenuHandler = new ChartJSBridgeMenuHandler(this);

                // The loading-state and initialization events are wired after the other handlers
                // and before the browser is placed on the form.
                _webBrowser.LoadingStateChanged += OnBrowserLoadingStateChanged;
                _webBrowser.Name = "WebBrowser";

                _webBrowser.DownloadHandler = new ChartJSBridgeDownloadHandler();

                _webBrowser.IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;

                // Add UI immediately - don't wait for first load
                AddBrowserUserInterfaceToPanel();
            }
            catch (Exception ex)
            {
                // Any exception during setup is discarded. A failure after the browser was
                // assigned leaves it partly wired and not added to the panel.
                ex.ToString();
            }
        }

        /// <summary>
        /// Swaps the placeholder panel for the browser. The browser goes into column 0, row 1 of
        /// tableLayoutPanel1, and the Contains check stops repeated calls from adding it twice.
        /// Layout is suspended around the change so the form lays out once.
        /// </summary>
        private void AddBrowserUserInterfaceToPanel()
        {
            if (_webBrowser.IsNotValidWebBrowser())
            { return; }

            this.SuspendLayout();

            tableLayoutPanelWebBrowser.Visible = false;

            if (!tableLayoutPanel1.Controls.Contains(_webBrowser))
            {
                tableLayoutPanel1.Controls.Add(_webBrowser, 0, 1);
            }

            this.ResumeLayout();
        }

        /// <summary>
        /// After the symbol dialog closes, focus goes back to the browser so keyboard input reaches
        /// the chart again.
        /// </summary>
        private void OnBrowserOpenSymbolLookupRequested(string symbolText)
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                DisplayChangeSymbolDialog(symbolText);
                _webBrowser.Focus();
            });
        }

        /// <summary>
        /// A symbol picked in the page goes through the same path as a native change, so linked
        /// windows are told about it too.
        /// </summary>
        private void OnBrowserSymbolChanged(string symbol)
        {
            MiscHelper.BeginInvokeIfRequired(this, () => { ChangeSymbolAndSendExternalLinking(symbol); });
        }

        /// <summary>
        /// The handlers from here to OnBrowserChartTypeChanged only move their arguments onto the
        /// UI thread and call the matching form method unchanged.
        /// </summary>
        private void OnBrowserSimpleTiDataPointRequested(string symbol, ChartTimeframe timeframe, bool preMarket, bool postMarket, int rowCount)
        {
            MiscHelper.BeginInvokeIfRequired(this, () => { RequestSimpleTiDataPoints(symbol, timeframe, preMarket, postMarket, rowCount); });
        }

        private void OnBrowserTimeframeChanged(ChartTimeframe timeframe)
        {
            MiscHelper.BeginInvokeIfRequired(this, () => { SetChartTimeFrame(timeframe); });
        }

        private void OnBrowserPnPTimeframeChanged(ChartTimeframe timeframe, PnPChartTimeFrameRange range)
        {
            MiscHelper.BeginInvokeIfRequired(this, () => { SetPnPChartTimeFrame(timeframe, range); });
        }

        private void OnBrowserHistoryRequested()
        {
            MiscHelper.BeginInvokeIfRequired(this, () => { RequestBackfill(); });
        }

        private void OnBrowserPnPHistoryRequested()
        {
            MiscHelper.BeginInvokeIfRequired(this, () => { RequestPnPBackfill(); });
        }

        private void OnBrowserChartTypeChanged(TIChartType chartType)
        {
            MiscHelper.BeginInvokeIfRequired(this, () => { SetChartTypeAndUpdateTheme(chartType); });
        }

        /// <summary>
        /// Buying is allowed straight away when all long requirements are met. Otherwise the custom
        /// dialog opens (true means the long side), and only an OK result tells the page to allow
        /// the buy.
        /// </summary>
        private void OnBrowserBuySelected()
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                if (GuiEnvironment.TradeRequirements.AllLongRequirements ||
                    CustomMessageBox.ShowCustomDialog(true) == DialogResult.OK)
                {
                    _chartJSBridgeExcuteScript?.ExecuteAllowChartBuy();
                }
            });
        }

        /// <summary>
        /// Mirror of the buy path for shorts: the short requirements are checked, and the dialog
        /// opens with false for the short side.
        /// </summary>
        private void OnBrowserShortSelected()
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                if (GuiEnvironment.TradeRequirements.AllShortRequirements ||
                    CustomMessageBox.ShowCustomDialog(false) == DialogResult.OK)
                {
                    _chartJSBridgeExcuteScript?.ExecuteAllowChartSell();
                }
            });
        }

        /// <summary>
        /// The quantity arrives as text. If TryParse fails, the out value is 0, so the trade starts
        /// with a quantity of 0 instead of being refused. Parsing uses the current culture.
        /// </summary>
        private void OnBrowserInitialChartTradeRequested(double price, bool isLong, string quoteType, string accountName, string quoteQuantity)
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                double.TryParse(quoteQuantity, out double quoteQuantityToDouble);
                InitiateChartTrade(price, isLong, quoteType, accountName, quoteQuantityToDouble);
            });
        }

        /// <summary>
        /// Handles a dragged order line. The price is rounded to cents first, for example 10.126
        /// becomes 10.13. An open order whose LocalOrderId matches is preferred. Without one, the
        /// first annotation entry whose key is a RowDataHorizontalLineAnnotation mapped to this
        /// order id is used, and the comparison with a default KeyValuePair detects that nothing
        /// matched. If OrderChartMoved has no subscribers, nothing happens.
        /// </summary>
        private void OnBrowserUpdateChartTradeRequested(string orderId, double price)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                var roundedPrice = Math.Round(price, 2);
                var currentOrder = GuiEnvironment.CurrentOrders.FirstOrDefault(o =>
                    o.GetAsString("LocalOrderId", "") == orderId);

                if (GuiEnvironment.OrderChartMoved != null && currentOrder != null)
                {
                    GuiEnvironment.OrderChartMoved(currentOrder, roundedPrice, GetLastPrice());
                }
                else
                {
                    // The "as" filter skips annotations of other types even if they map to the
                    // same order id, so the cast to get RowData below cannot give null.
                    var chartTuple = _annotationOrderIds.FirstOrDefault(x => (x.Key as RowDataHorizontalLineAnnotation) != null && x.Value == orderId);
                    if (GuiEnvironment.OrderChartMoved != null && !chartTuple.Equals(default(KeyValuePair<Annotation, string>)) && chartTuple.Key != null)
                    {
                        var rowData = (chartTuple.Key as RowDataHorizontalLineAnnotation).RowData;
                        GuiEnvironment.OrderChartMoved(rowData, roundedPrice, GetLastPrice());
                    }
                }
            });
        }

        /// <summary>
        /// Same as the update handler above but only looks in the open orders. There is no
        /// annotation fallback, so a drag on an order missing from CurrentOrders is ignored.
        /// </summary>
        private void OnBrowserUpdateChartTradeV3Requested(string orderId, double price)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {

                var roundedPrice = Math.Round(price, 2);

                //Update GUI Env Order from Open Orders
                var currentOrder = GuiEnvironment.CurrentOrders.FirstOrDefault(o =>
                    o.GetAsString("LocalOrderId", "") == orderId);

                if (GuiEnvironment.OrderChartMoved != null && currentOrder != null)
                {
                    GuiEnvironment.OrderChartMoved(currentOrder, roundedPrice, GetLastPrice());
                }
            });
        }
    }
}
