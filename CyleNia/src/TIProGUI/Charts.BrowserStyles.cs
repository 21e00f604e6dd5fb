/*
 * Pushes stop-loss markers, drawing tools, emoji data, chart data, indicators and the full style
 * configuration from this chart window to the browser-hosted chart through the
 * _chartJSBridgeExcuteScript bridge. Most entry points first marshal onto the UI thread with
 * BeginInvokeIfRequired and then either call the bridge there or hand the call to a thread-pool
 * task, so heavy payload building runs off the UI thread. Temporary stop-loss add, update and
 * remove events are queued onto the shared _temporaryStopLossTask chain, so their bridge calls run
 * one after another. UpdateWebBrowserChartData sends data, indicators, trade accounts, constant
 * resistance and drawing tools in that order. UpdateBrowserChartStyles builds one
 * ChartStyleSettingsViewModel from theme, culture, time zone and global settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Serialization;
using Microsoft.Win32;
using Newtonsoft.Json;
using TimeZoneConverter;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using static CyleNia.ZenbeLio.TopListRequest;
using CyleNia.TIProGUI;
using System.Windows.Controls;
using WeifenLuo.WinFormsUI.Docking;
using UserControl = System.Windows.Forms.UserControl;
using CyleNia.TIProGUI.Properties;
using Application = System.Windows.Forms.Application;
using Timer = System.Windows.Forms.Timer;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CefSharp;
using CefSharp.WinForms;
using System.Reflection;
using System.Security.Cryptography;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Windows which display a chart for a stock.
    /// </summary>
    public partial class Charts : Form,
        CyleNia.ZenbeLio.TopListRequest.Listener, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont,
        IAccountStatusChanged,
        IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        #region Populate Temporary Stop Losses

        // Chains the added, updated and removed handlers so their bridge calls run in arrival order.
        private Task _temporaryStopLossTask = Task.FromResult(0);

        /// <summary>
        /// Replays every stop loss in the global MoneyMachine position list that belongs to this
        /// chart's symbol, for example after the chart has loaded or switched symbols. Nothing is
        /// sent in advanced OEP pop-out mode. The replay runs on its own pool task rather than on
        /// _temporaryStopLossTask, so it is not ordered against the add, update and remove handlers
        /// below.
        /// </summary>
        private void AddTemporaryStopLossesFromBindingList()
        {
            if (AdvancedOEPPopoutMode)
            {
                return;
            }

            this.BeginInvokeIfRequired(new MethodInvoker(() =>
            {
                // The list scan and the bridge calls run on a pool thread, so the UI thread only
                // queues this work.
                Task.Run(() =>
                {
                    if (GuiEnvironment.MoneyMachineChartPositionDataList.Count > 0)
                    {
                        // The match ignores case, so an entry stored as "aapl" is picked up on a
                        // chart whose Symbol is "AAPL".
                        foreach (var MoneyMachineChartPositionData in GuiEnvironment.MoneyMachineChartPositionDataList.Where(x => x.Symbol.EqualsIgnoreCase(this.Symbol)))
                        {
                            this.AddTemporaryStopLoss(MoneyMachineChartPositionData.Symbol, MoneyMachineChartPositionData.AccountName, MoneyMachineChartPositionData.StopPrice, MoneyMachineChartPositionData.StopType, MoneyMachineChartPositionData.MinMaxStopPrice, MoneyMachineChartPositionData.EntryTime);
                        }
                    }
                });
            }));
        }

        /// <summary>
        /// Common sink for the add and update handlers and for the replay above; it filters the
        /// event and then draws one stop-loss line for the account. Optional stop type, min/max
        /// stop price and entry time are passed through to the bridge unchanged.
        /// </summary>
        private void AddTemporaryStopLoss(string symbol, string account, double? price, MoneyMachineChartPositionStopType? stopType = null, double? minMaxStopPrice = null, DateTime? entryTime = null)
        {
            if (AdvancedOEPPopoutMode)
            {
                return;
            }

            // The symbol test here is an ordinal, case-sensitive comparison, so an entry that
            // differs from Symbol only in case passes the replay filter but stops here. An empty
            // account or a null price, for example a stop that has no price yet, is dropped
            // without a bridge call.
            if (Symbol != symbol || string.IsNullOrEmpty(account) || !price.HasValue)
            {
                return;
            }

            // Smart risk levels are switched off whenever a stop loss is drawn; HideSmartRiskLevel
            // posts that change to the UI thread, so it may land after the bridge call below.
            HideSmartRiskLevel();
            // A null bridge means the browser side is not set up yet; the call is then skipped and
            // nothing is retried here.
            _chartJSBridgeExcuteScript?.ExecuteAddTemporaryStopLoss(account, symbol, price.Value, stopType, minMaxStopPrice, entryTime);
        }

        /// <summary>
        /// Handler for a newly added temporary stop loss. It returns at once in pop-out mode and
        /// otherwise queues the draw on the stop-loss chain, so the event source is not held up by
        /// the bridge.
        /// </summary>
        private void ChartTemporaryStopLossAdded(string symbol, string account, double? price, MoneyMachineChartPositionStopType? stopType, MoneyMachineChartPositionSource source, double? minMaxStopPrice, DateTime entryTime)
        {
            if (AdvancedOEPPopoutMode)
            {
                return;
            }

            this.BeginInvokeIfRequired(new MethodInvoker(() =>
            {
                // Reassigning the field from the UI thread makes the next handler's work wait for
                // this one; ContinueWith without options also runs after a faulted predecessor, so
                // one failed bridge call does not stop the chain. TaskScheduler.Default keeps the
                // work off the UI thread.
                _temporaryStopLossTask = _temporaryStopLossTask.ContinueWith(_ =>
                {
                    // Logging happens before AddTemporaryStopLoss applies its symbol, account and
                    // price checks, so events that are later filtered out still appear in the log.
                    ChartPerfLog.Log(this, $"{symbol} {stopType} SL Added at {price}, Source: {source.ToString()}, MinMaxStop: {minMaxStopPrice}, EntryTime: {entryTime}");
                    AddTemporaryStopLoss(symbol, account, price, stopType, minMaxStopPrice, entryTime);
                }, TaskScheduler.Default);
            }));
        }

        /// <summary>
        /// An update goes through the same path as an add: the new price is sent with the same
        /// bridge add call for that account, and only the log text differs.
        /// </summary>
        private void ChartTemporaryStopLossUpdated(string symbol, string account, double? price, MoneyMachineChartPositionStopType? stopType, MoneyMachineChartPositionSource source, double? minMaxStopPrice, DateTime entryTime)
        {
            if (AdvancedOEPPopoutMode)
            {
                return;
            }

            this.BeginInvokeIfRequired(new MethodInvoker(() =>
            {
                // Queued on the same chain as adds and removals, so an update that arrives after
                // an add is never sent before it.
                _temporaryStopLossTask = _temporaryStopLossTask.ContinueWith(_ =>
                {
                    ChartPerfLog.Log(this, $"{symbol} {stopType} SL Updated at {price}, Source: {source.ToString()}, MinMaxStop: {minMaxStopPrice}, EntryTime: {entryTime}");
                    AddTemporaryStopLoss(symbol, account, price, stopType, minMaxStopPrice, entryTime);
                }, TaskScheduler.Default);
            }));
        }

        /// <summary>
        /// Removal has no entry time and needs no price; the marker is removed per account once the
        /// symbol matches.
        /// </summary>
        private void ChartTemporaryStopLossRemoved(string symbol, string account, double? price, MoneyMachineChartPositionStopType? stopType, MoneyMachineChartPositionSource source, double? minMaxStopPrice)
        {
            if (AdvancedOEPPopoutMode)
            {
                return;
            }

            this.BeginInvokeIfRequired(new MethodInvoker(() =>
            {
                // Runs on the shared chain so a remove cannot overtake an add or update queued
                // before it for the same account.
                _temporaryStopLossTask = _temporaryStopLossTask.ContinueWith(_ =>
                {
                    ChartPerfLog.Log(this, $"{symbol} {stopType} SL Removed at {price}, Source: {source.ToString()}");

                    // Symbol is read when the continuation runs, not when the event arrived, so a
                    // chart that has switched symbols in the meantime ignores the removal.
                    if (Symbol != symbol || string.IsNullOrEmpty(account))
                    {
                        return;
                    }

                    // The bridge is told only the account, so the symbol check above is the only
                    // thing tying this removal to the current chart.
                    _chartJSBridgeExcuteScript?.ExecuteRemoveTemporaryStopLoss(account);
                }, TaskScheduler.Default);
            }));
        }
        #endregion

        /// <summary>
        /// Turns smart risk levels off and keeps the menu check mark, the _showSmartRiskLevels flag
        /// and the rendered chart in step; all three are changed on the UI thread.
        /// </summary>
        private void HideSmartRiskLevel()
        {
            this.BeginInvokeIfRequired(new MethodInvoker(() =>
            {
                // Returns when the levels are already hidden, so repeated stop-loss updates do not
                // redraw the chart each time.
                if (!_showSmartRiskLevels) return;
                _toolStripMenuItemShowSmartRiskLevels.Checked = false;
                _showSmartRiskLevels = false;
                ShowSmartRiskLevels(_showSmartRiskLevels);
            }));
        }

        /// <summary>
        /// Any kind of list change (add, remove, item change or reset) resends the whole
        /// GuiEnvironment.ChartTradeAccounts list; the call runs on the UI thread without a pool
        /// task.
        /// </summary>
        private void ChartTradeAccountsListChanged(object sender, ListChangedEventArgs e)
        {
            this.BeginInvokeIfRequired(new MethodInvoker(() =>
            {
                _chartJSBridgeExcuteScript?.ExecuteTradeAccounts(GuiEnvironment.ChartTradeAccounts);
            }));
        }

        /// <summary>
        /// Sends the user's drawing-tool settings first and then the saved annotations for the
        /// current symbol and timeframe, so the browser gets the settings before the annotations
        /// that use them.
        /// </summary>
        private void AddBrowserDrawingTools()
        {
            this.BeginInvokeIfRequired(new MethodInvoker(() =>
            {
                Task.Run(() =>
                {
                    // No bridge means there is no browser chart to draw on, so both calls are
                    // skipped.
                    if (_chartJSBridgeExcuteScript == null)
                        return;
                    _chartJSBridgeExcuteScript.ExecuteChartDrawingToolSettingsInit(_chartStyleUserSettings.DrawingToolSettings);
                    // Symbol and ChartTimeframe are read when the pool task runs, so the
                    // annotations match the chart's state at send time, not at call time.
                    var annotation = GuiEnvironment.BrowserChartDrawingToolsCache.GetAnnotation(Symbol, ChartTimeframe);
                    _chartJSBridgeExcuteScript.ExecuteChartDrawingToolsInit(Symbol, ChartTimeframe, annotation);
                });
            }));
        }

        /// <summary>
        /// Loads the emoji list for the drawing tools from a JSON global setting and sends it to
        /// the browser. An empty or missing setting, or JSON that fails to parse, still sends an
        /// empty list, so the browser always receives an emoji payload.
        /// </summary>
        private void AddBrowserEmojiData()
        {
            this.BeginInvokeIfRequired(new MethodInvoker(() =>
            {
                Task.Run(() =>
                {
                    var emojiData = new List<EmojiDataViewModel>();
                    try
                    {
                        // The setting holds a JSON array of EmojiDataViewModel objects; it is
                        // parsed here on every call.
                        var emojiCategory = ChartGlobalSettings.Charts.BrowserCharts.EMOJI_STOCKMARKET_CATEGORY;
                        if (!string.IsNullOrEmpty(emojiCategory))
                        {
                            emojiData = JsonConvert.DeserializeObject<List<EmojiDataViewModel>>(emojiCategory);
                        }
                    }
                    catch
                    {
                    }

                    // Sent even after a swallowed parse error, so a broken setting shows up as no
                    // emojis rather than as an exception.
                    _chartJSBridgeExcuteScript?.ExecuteChartDrawingToolsEmojiDataInit(emojiData);
                });
            }));
        }

        /// <summary>
        /// Full data refresh for the browser chart: price data first, then indicator data
        /// (including the optional EMA cloud), trade accounts, constant resistance levels and
        /// finally drawing tools. Indicators and overlays follow the data call so they are sent for
        /// the data just pushed.
        /// </summary>
        private void UpdateWebBrowserChartData()
        {
            this.BeginInvokeIfRequired(new MethodInvoker(() =>
            {
                Task.Run(() =>
                {
                    if (_chartJSBridgeExcuteScript == null)
                        return;

                    // Sends the whole _initialTIDataPoints list; how much of it is displayed is
                    // decided on the bridge side by _dataPointNumberToSend.
                    _chartJSBridgeExcuteScript.ExecuteChartDataUpdate(_initialTIDataPoints);

                    // Set EMA Cloud Indicators
                    var emaCloudDataPoints = new List<IndicatorDataViewModel>();
                    // When the cloud is not shown, an empty list is still passed on, so the
                    // browser receives no cloud points.
                    if (EmaCloudIndicator.ShouldDisplay)
                    {
                        emaCloudDataPoints = EmaCloudIndicator.GenerateEmaCloudIndicatorViewModels();
                        var emacloudvisibletickcount = _chartJSBridgeExcuteScript._dataPointNumberToSend;
                        // Takes the last N points, where N is the number the bridge sends. With
                        // 500 points and N = 200 this is Skip(300).Take(200), indices 300 to 499;
                        // if N exceeds the count, Skip gets a negative number, which LINQ treats
                        // as 0, so the whole list is used.
                        var emaCloudDataPointsScope = _initialTIDataPoints.Skip(_initialTIDataPoints.Count - emacloudvisibletickcount).Take(emacloudvisibletickcount).ToList();

                        // The generated cloud models and the visible slice of data points are
                        // handed to the indicator, so the cloud covers the same bars the chart
                        // shows.
                        EmaCloudIndicator.SetEmaCloudDataPoints(emaCloudDataPoints, emaCloudDataPointsScope);
                    }

                    // Sends the current indicator set together with the EMA cloud models built
                    // above.
                    _chartJSBridgeExcuteScript.ExecuteChartIndicatorsDataUpdate(CurrentChartIndicators, emaCloudDataPoints);
                    // Trade accounts are resent with every data refresh, not only when the account
                    // list changes.
                    _chartJSBridgeExcuteScript.ExecuteTradeAccounts(GuiEnvironment.ChartTradeAccounts);

                    // Update Constant Resistance
                    StreamingAlertsNextSupportResistanceManager_DataUpdated();

                    // Called from a pool thread, this marshals back to the UI thread and starts
                    // another task, so drawing tools are sent in a later, separate task after the
                    // calls above.
                    AddBrowserDrawingTools();
                });
            }));
        }

        /// <summary>
        /// Stores the new settings and rebuilds the full style payload; the field is assigned on
        /// the caller's thread before the update is queued, so the queued task reads the new value.
        /// </summary>
        public void UpdateBrowserChartSettingsStyles(BrowserChartSettings browserChartSettings)
        {
            _browserChartSettings = browserChartSettings;
            UpdateBrowserChartStyles();
        }

        /// <summary>
        /// Builds one ChartStyleSettingsViewModel from the window's colors and toggles, the
        /// selected theme, the current culture, the product time zone and many global browser-chart
        /// settings, and sends it in one bridge call. It is called whenever any of these inputs
        /// changes. _browserChartSettings must be set before this runs, because it is read without
        /// a null check.
        /// </summary>
        public void UpdateBrowserChartStyles()
        {
            this.BeginInvokeIfRequired(new MethodInvoker(() =>
            {
                Task.Run(() =>
                {
                    if (_chartJSBridgeExcuteScript == null)
                        return;

                    // Date and number separators come from the current culture, so the browser
                    // formats dates and numbers the same way as the desktop UI.
                    var currentDateTimeFormatInfo = CultureInfo.CurrentCulture.DateTimeFormat;

                    // Set PIP Chart Settings
                    ChartStylePIPSettingsViewModel chartStylePIPSettingsViewModel = null;
                    var useWatermarkDarkTheme = false;
                    // Looks up the selected theme by its drop-down value, ignoring case;
                    // ChartThemesHelper decides whether the result has a usable PIP layout.
                    var selectedChartTheme = ChartThemes.FirstOrDefault(x => x.DropDownValue.EqualsIgnoreCase(this.SelectedChartThemeValue));
                    // A theme with a PIP layout supplies every PIP color and toggle from that
                    // layout.
                    if (ChartThemesHelper.HasPIPChartStyleLayout(selectedChartTheme))
                    {
                        chartStylePIPSettingsViewModel = new ChartStylePIPSettingsViewModel
                        {
                            SelectedChartBackgroundColor = selectedChartTheme.Value.PipChartStyleLayout.SelectedChartBackgroundColor,
                            SelectedChartGradientColor = selectedChartTheme.Value.PipChartStyleLayout.SelectedChartGradientColor,
                            SelectedPriceTextColor = selectedChartTheme.Value.PipChartStyleLayout.SelectedPriceTextColor,
                            SelectedDateTextColor = selectedChartTheme.Value.PipChartStyleLayout.SelectedDateTextColor,

                            IsGradientAreaColorChecked = selectedChartTheme.Value.PipChartStyleLayout.ColorPickerIsGradientAreaColorChecked,
                            IsGradientChecked = selectedChartTheme.Value.PipChartStyleLayout.ColorPickerIsGradientChecked,

                            SelectedUpCandleColor = selectedChartTheme.Value.PipChartStyleLayout.SelectedUpCandleColor,
                            SelectedDownCandleColor = selectedChartTheme.Value.PipChartStyleLayout.SelectedDownCandleColor,
                            SelectedOutlineWickColor = selectedChartTheme.Value.PipChartStyleLayout.SelectedOutlineWickColor,
                            SelectedStatusLineTextColor = selectedChartTheme.Value.PipChartStyleLayout.SelectedStatusLineTextColor,
                            SelectedLineColor = selectedChartTheme.Value.PipChartStyleLayout.SelectedLineColor,
                            WatermarkOpacity = selectedChartTheme.Value.PipChartStyleLayout.WatermarkOpacity
                        };
                        useWatermarkDarkTheme = selectedChartTheme.Value.PipChartStyleLayout.IsWatermarkDarkTheme;

                        // If the user changed the up-candle color away from the theme's
                        // main-layout value, that choice also overrides the theme's PIP up-candle
                        // color.
                        if (this.SelectedUpCandleColor != selectedChartTheme.Value.MainChartStyleLayout.SelectedUpCandleColor)
                        {
                            chartStylePIPSettingsViewModel.SelectedUpCandleColor = this.SelectedUpCandleColor;
                        }
                    }

                    // The custom layout runs after the theme branch and replaces its result,
                    // mixing the window's own colors with the stored custom PIP style; it needs
                    // SelectedPIPChartStyle to be set.
                    if (this.SelectedChartThemeValue.EqualsIgnoreCase(ChartThemesHelper.CustomLayoutDropdownValue) && this.SelectedPIPChartStyle != null)
                    {
                        chartStylePIPSettingsViewModel = new ChartStylePIPSettingsViewModel
                        {
                            SelectedChartBackgroundColor = this.SelectedChartBackgroundColor,
                            SelectedChartGradientColor = SelectedPIPChartStyle.SelectedChartGradientColor,
                            SelectedPriceTextColor = SelectedPriceTextColor,
                            SelectedDateTextColor = SelectedDateTextColor,

                            IsGradientAreaColorChecked = SelectedPIPChartStyle.ColorPickerIsGradientAreaColorChecked,
                            IsGradientChecked = SelectedPIPChartStyle.ColorPickerIsGradientChecked,

                            SelectedUpCandleColor = SelectedUpCandleColor,
                            SelectedDownCandleColor = SelectedDownCandleColor,
                            SelectedOutlineWickColor = SelectedOutlineWickColor,
                            SelectedStatusLineTextColor = SelectedStatusLineTextColor,
                            SelectedLineColor = SelectedPIPChartStyle.SelectedLineColor,
                            WatermarkOpacity = this.WatermarkOpacity
                        };
                        useWatermarkDarkTheme = SelectedPIPChartStyle.IsWatermarkDarkTheme;
                    }

                    // The watermark color is chosen only for the PIP settings; the main chart uses
                    // _watermarkColor instead. The dark-theme flag comes from whichever branch
                    // above built the PIP settings.
                    if (chartStylePIPSettingsViewModel != null)
                    {
                        if (useWatermarkDarkTheme)
                        {
                            chartStylePIPSettingsViewModel.WatermarkColor = THEME_WATERMARK_COLOR_DARK;
                        }
                        else
                        {
                            chartStylePIPSettingsViewModel.WatermarkColor = THEME_WATERMARK_COLOR_LIGHT;
                        }
                    }

                    //Set Constant Resistance
                    var enableConstantResistance = ChartGlobalSettings.Charts.BrowserCharts.CONSTANT_RESISTANCE_ENABLED;
                    // A feature marked dev-mode-only is forced off outside development mode,
                    // whatever CONSTANT_RESISTANCE_ENABLED says.
                    if (!GuiEnvironment.DevelopmentMode && ChartGlobalSettings.Charts.BrowserCharts.CONSTANT_RESISTANCE_DEV_MODE_ONLY)
                    {
                        enableConstantResistance = false;
                    }

                    // Right-edge padding follows the chart settings flag only.
                    var enableRightEdgePadding = ShouldEnableBrowserChartRightEdgePadding();
                    var currentNumberFormatInfo = CultureInfo.CurrentCulture.NumberFormat;

                    // The browser needs an IANA zone name, so the Windows time-zone id is
                    // converted. An empty id sends an empty string, and a failed conversion falls
                    // back to "America/New_York".
                    string tzId = ServerFormats.CurrentTimeZone.Id;
                    var productTimezoneId = string.Empty;
                    if (!string.IsNullOrEmpty(tzId))
                    {
                        try
                        {
                            productTimezoneId = TZConvert.WindowsToIana(tzId);
                        }
                        catch (Exception)
                        {
                            productTimezoneId = "America/New_York";
                        }
                    }

                    // One call sends the whole style state. The "Supported" flags are fixed true,
                    // while the "Enabled" flags come from global settings. ExtraFutureBarCount
                    // becomes 0 when the conversion yields null. The per-window advanced OEP state
                    // takes precedence over the saved user state. A missing money-machine delegate
                    // or result reports not running. SingleStockBaseColor is empty when the theme
                    // has no main layout, and the EMA cloud flag options default to true when the
                    // indicator or its settings are null.
                    _chartJSBridgeExcuteScript.ExecuteChartStyleUpdate(
                        new ChartStyleSettingsViewModel
                        {
                            ChartType = ChartType,
                            ChartTypeLineWidth = GetCurrentChartTypeLineWidth(),
                            SelectedLineColor = GetCurrentChartTypeLineColor(),
                            SelectedUpCandleColor = SelectedUpCandleColor,
                            SelectedDownCandleColor = SelectedDownCandleColor,
                            SelectedOutlineWickColor = SelectedOutlineWickColor,
                            SelectedDateTextColor = SelectedDateTextColor,
                            SelectedPriceTextColor = SelectedPriceTextColor,
                            SelectedStatusLineTextColor = SelectedStatusLineTextColor,
                            SelectedChartGradientColor = SelectedChartGradientColor,
                            SelectedChartBackgroundColor = SelectedChartBackgroundColor,
                            SelectedDisplayPriorDayCloseColor = SelectedDisplayPriorDayCloseColor,

                            WatermarkColor = _watermarkColor,
                            WatermarkOpacity = WatermarkOpacity,
                            IsDisplayPriorDayCloseChecked = ColorPickerIsDisplayPriorDayCloseChecked,
                            IsGradientChecked = ColorPickerIsGradientChecked,
                            IsGradientAreaColorChecked = ColorPickerIsGradientAreaColorChecked,
                            MonthDayPattern = currentDateTimeFormatInfo.MonthDayPattern,
                            DateSeparator = currentDateTimeFormatInfo.DateSeparator,

                            DecimalSeparator = currentNumberFormatInfo.NumberDecimalSeparator,
                            ThousandSeparator = currentNumberFormatInfo.NumberGroupSeparator,
                            TimeZoneId = productTimezoneId,
                            IsOneColor = IsCurrentChartTypeColorOnOneColorMode(),
                            IsDarkTheme = IsDarkTheme,

                            PostMarketColor = _currentPostMarketColor,
                            PreMarketColor = _currentPreMarketColor,
                            EarningRectangleColor = _currentRectangleColor,

                            ShowPostMarket = _showPostMarket,
                            IsPostMarketDisabled = IsPostMarketDisabled,
                            ShowPreMarket = _showPreMarket,
                            IsPreMarketDisabled = IsPreMarketDisabled,

                            CrossHairsEnabled = _crossHairsEnabled,
                            GridLinesEnabled = _gridLineEnabled,
                            ShowSmartRiskLevel = _showSmartRiskLevels,
                            ShowWatermark = _showWatermark,

                            ZoomLevel = _browserClientZoomLevel,

                            PnPInitialed = PNPStateModel.IsInitialed,
                            PnPEnabled = _pnpChartEnabled,
                            PnPPriceAlertEnabled = _pnpChartPriceAlertEnabled,
                            PnPPosition = PNPStateModel.Position,
                            PnPExpanded = PNPStateModel.Expanded,
                            IsComparisonSymbolPercentageMode = IsComparisonPercentageMode(),
                            EmojiDrawingToolsEnabled = true,
                            EmojiDefaultSize = ChartGlobalSettings.Charts.BrowserCharts.EMOJI_DEFAULT_FONT_SIZE,
                            EmojiFontSizes = ChartGlobalSettings.Charts.BrowserCharts.EMOJI_FONT_SIZES,
                            CurvedLineDisabled = ChartGlobalSettings.Charts.BrowserCharts.CURVED_LINE_DISABLED,
                            GetPrePostLastPriceDisabled = ChartGlobalSettings.Charts.BrowserCharts.GET_PRE_POST_LASTPRICE_DISABLED,
                            StartDrawingToolsExpanded = ChartGlobalSettings.Charts.BrowserCharts.START_DRAWING_TOOLS_EXPANDED,
                            HighChartIndicatorsEnabled = ChartGlobalSettings.Charts.BrowserCharts.HIGH_CHART_INDICATORS_ENABLED,
                            HighchartIndicators = SelectedHighchartIndicators,
                            StartTimeT = _browserStartTimeT,

                            SupportsFutureScrolling = true,
                            RightEdgePaddingEnabled = enableRightEdgePadding,
                            RightEdgePaddingBarCount = ChartGlobalSettings.Charts.BrowserCharts.RIGHT_EDGE_PADDING_BARCOUNT,
                            RightEdgePaddingMinDisplayBarCount = ChartGlobalSettings.Charts.BrowserCharts.FUTURE_SCROLLING_MIN_DISPLAY_BARCOUNT,
                            RightEdgePaddingSaveEnabled = ChartGlobalSettings.Charts.BrowserCharts.RIGHT_EDGE_PADDING_SAVE_ENABLED,
                            ExtraFutureBarCount = _chartStyleUserSettings.ExtraFutureBarCount.ToValidDoubleValue(4).GetValueOrDefault(0),
                            DefaultEnableTradeOrderEntry = ChartGlobalSettings.Charts.BrowserCharts.DEFAULT_ENABLE_TRADE_ORDER_ENTRY,
                            NewTradeUILeft = _chartStyleUserSettings.TradeUILeft,
                            NewTradeUITop = _chartStyleUserSettings.TradeUITop,
                            NewTradeUIOpen = BasicOEPOpen,
                            NewTradeUIType = _chartStyleUserSettings.TradeUIQuoteType,
                            NewTradeUITIF = _chartStyleUserSettings.TradeUITIF,
                            NewTradeUIQuantity = _chartStyleUserSettings.TradeUIQuoteQuantity,

                            SingleStockSupported = true,
                            SingleStockEnabled = ChartGlobalSettings.Charts.BrowserCharts.SINGLE_STOCK_ENABLED,
                            SingleStockBaseColor = ChartThemesHelper.HasMainChartStyleLayout(selectedChartTheme) ? selectedChartTheme.Value.MainChartStyleLayout.SingleStockBaseColor : string.Empty,
                            SingleStockWindowState = this.SingleStockWindowState,
                            CompanyProfileState = this.CompanyProfileState,
                            SingleStockNoBackground = ChartGlobalSettings.Charts.BrowserCharts.SSW_NOBG,
                            SingleStockAutoCollapseHeight = ChartGlobalSettings.Charts.BrowserCharts.SSW_AUTO_COLLAPSE_HEIGHT,
                            SingleStockBGPercent = ChartGlobalSettings.Charts.BrowserCharts.SSW_BG_PERCENT,
                            SingleStockSeparatorDarkColor = ChartGlobalSettings.Charts.BrowserCharts.SSW_SEPARATOR_DARK_COLOR,
                            SingleStockSeparatorLightColor = ChartGlobalSettings.Charts.BrowserCharts.SSW_SEPARATOR_LIGHT_COLOR,
                            ChangeFromCloseUpColorLight = ChartGlobalSettings.Charts.BrowserCharts.CHANGE_FROM_CLOSE_UP_COLOR_LIGHT,
                            ChangeFromCloseDownColorLight = ChartGlobalSettings.Charts.BrowserCharts.CHANGE_FROM_CLOSE_DOWN_COLOR_LIGHT,
                            ChangeFromCloseUpColorDark = ChartGlobalSettings.Charts.BrowserCharts.CHANGE_FROM_CLOSE_UP_COLOR_DARK,
                            ChangeFromCloseDownColorDark = ChartGlobalSettings.Charts.BrowserCharts.CHANGE_FROM_CLOSE_DOWN_COLOR_DARK,
                            SmallChartChangeWidth = ChartGlobalSettings.Charts.BrowserCharts.SMALL_CHART_CHANGE_WIDTH,
                            SmallChartChangeHeight = ChartGlobalSettings.Charts.BrowserCharts.SMALL_CHART_CHANGE_HEIGHT,
                            EMACloudEnabled = ChartGlobalSettings.Charts.BrowserCharts.EMA_CLOUD_ENABLED,
                            EMACloudDisplayBuySellFlags = this.EmaCloudIndicator?.Settings?.DisplayBuySellFlags ?? true,
                            EmaCloudDisplayOnlyLastTwoTrades = this.EmaCloudIndicator?.Settings?.DisplayOnlyLastTwoTrades ?? true,
                            EMACloudSectionCount = ChartGlobalSettings.Charts.BrowserCharts.EMA_CLOUD_SECTION_COUNT,
                            ZoomAndScrollEnabled = ChartGlobalSettings.Charts.BrowserCharts.ZOOM_AND_SCROLL_ENABLED,
                            ZoomAndScrollAbsoluteHeight = ChartGlobalSettings.Charts.BrowserCharts.ZOOM_AND_SCROLL_ABSOLUTE_HEIGHT,
                            YAxisPanningEnabled = ChartGlobalSettings.Charts.BrowserCharts.Y_AXIS_PANNING_ENABLED,
                            DisplayChartSettingZoomAndScroll = _browserChartSettings.DisplayChartSettingZoomAndScroll,
                            YAxisStateJson = _browserYAxisHeightState,
                            ChartSettingsPopupEnabled = true,
                            ChartSettingsJson = _browserChartSettings.ToJson(),
                            AdvancedOEPStateJson = _perWindowAdvancedOEPStateJson ?? _chartStyleUserSettings.AdvancedOEPState,
                            AdvancedOEPSupported = true,
                            AdvancedOEPTIFSupported = true,
                            AdvancedOEPPopoutMode = AdvancedOEPPopoutMode,
                            AdvancedOEPOpen = AdvancedOEPOpen,
                            AdvancedOEPEnabled = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_ENABLED,
                            AdvancedOEPTOSCount = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_TOS_COUNT,
                            AdvancedOEPBasicTradeButtonText = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_BASIC_TRADE_BUTTON_TEXT,
                            AdvancedOEPAdvancedTradeButtonText = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_ADVANCED_TRADE_BUTTON_TEXT,
                            AdvancedOEPTOSDevModeEnabled = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_TOS_DEVMODE_ENABLED,
                            AdvancedOEPTOSFourDecimalLessThan = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_TOS_FOURDECIMAL_LESSTHAN,
                            AdvancedOEPUseCurrentTNSPrice = ChartGlobalSettings.Charts.BrowserCharts.ADVANCED_OEP_USE_CURRENT_TNS_PRICE,
                            ChartLastUseCurrentTNSPrice = ChartGlobalSettings.Charts.BrowserCharts.CHART_LAST_USE_CURRENT_TNS_PRICE,
                            ChangeFromCloseUseTradeQuote = ChartGlobalSettings.Charts.BrowserCharts.CHANGE_FROM_CLOSE_USE_TRADE_QUOTE,
                            TradeOrderEntrySupported = true,
                            TradeOrderEntryEnabled = ChartGlobalSettings.Charts.BrowserCharts.TRADE_ORDER_ENTRY_ENABLED,
                            PlusMenuEnabled = ChartGlobalSettings.Charts.BrowserCharts.PLUS_MENU_ENABLED,
                            BuySellSyncTradeSizeEnabled = ChartGlobalSettings.Charts.BrowserCharts.BUY_SELL_SYNC_TRADESIZE_ENABLED,
                            AlertsOnChartSupported = true,
                            AlertsTestModeEnabled = ChartGlobalSettings.Charts.BrowserCharts.ALERTS_TEST_MODE_ENABLED,
                            TotalVolumeDisplayTopRight = ChartGlobalSettings.Charts.BrowserCharts.TOTAL_VOLUME_DISPLAY_TOP_RIGHT,
                            WebBasedIndicatorManagerSupported = true,
                            CompanyProfileSupported = true,
                            ChartSettingsWorkflowSupported = true,
                            ConstantResistanceSupported = true,
                            IsMoneyMachineRunning = GuiEnvironment.GetRuningMoneyMachine?.Invoke()?.AutoTradingRunning ?? false,
                            MoneyMachineRemoveMessage = ChartGlobalSettings.Charts.BrowserCharts.MONEY_MACHINE_REMOVE_MESSAGE,
                            MoneyMachineTradeWaveStopLossCanMoveLower = ChartGlobalSettings.Charts.BrowserCharts.MONEY_MACHINE_TRADEWAVE_STOP_LOSS_CAN_MOVE_LOWER,
                            MoneyMachineTrailingStopStopLossCanMoveLower = ChartGlobalSettings.Charts.BrowserCharts.MONEY_MACHINE_TRAILINGSTOP_STOP_LOSS_CAN_MOVE_LOWER,
                            ConstantResistanceViewPaddingPercent = ChartGlobalSettings.Charts.BrowserCharts.CONSTANT_RESISTANCE_VIEW_PADDING_PERCENT,
                            ConstantResistanceStartingOpacity = ChartGlobalSettings.Charts.BrowserCharts.CONSTANT_RESISTANCE_STARTING_OPACITY,
                            ConstantHoverOpacity = ChartGlobalSettings.Charts.BrowserCharts.CONSTANT_RESISTANCE_HOVER_OPACITY,
                            ConstantResistancePanThreshold = ChartGlobalSettings.Charts.BrowserCharts.CONSTANT_RESISTANCE_PAN_THRESHOLD,
                            ConstantResistanceDistancePixelsThreshold = ChartGlobalSettings.Charts.BrowserCharts.CONSTANT_RESISTANCE_DISTANCE_PIXELS_THRESHOLD,
                            ConstantResistanceChartCompressEnabled = ChartGlobalSettings.Charts.BrowserCharts.CONSTANT_RESISTANCE_CHART_COMPRESS_ENABLED,
                            ConstantResistanceEnabled = enableConstantResistance,
                            BrokerStatusSupported = true,
                            OEPConnectBrokerMessage = ChartGlobalSettings.Charts.BrowserCharts.OEP_CONNECT_BROKER_MESSAGE,
                            OrderProfitTargetPercentDefault = ChartGlobalSettings.Charts.BrowserCharts.ORDER_PROFITTARGET_PERCENT_DEFAULT,
                            OrderStopLossPercentDefault = ChartGlobalSettings.Charts.BrowserCharts.ORDER_STOPLOSS_PERCENT_DEFAULT,
                            LimitBracketOrdersSupported = true,
                            ChartStylePIPSettings = chartStylePIPSettingsViewModel,

                            PrimitiveMode = this.PrimitiveMode,
                            PrimitiveChartSettings = this.PrimitiveChartSettings
                        });
                });
            }));
        }

        /// <summary>
        /// This toggles the future scroll enable/disable method.
        /// Used only for `main chart settings` enable/disable future scroll option.
        /// </summary>
        private bool ShouldEnableBrowserChartRightEdgePadding()
        {
            //If main chart settings right edge padding is enabled for default and non-default chart timeframe return true
            //else always return false
            return _browserChartSettings.EnableRightEdgePadding;     
        }
    }
}
