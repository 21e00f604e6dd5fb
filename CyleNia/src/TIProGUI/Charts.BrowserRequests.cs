/*
 * Handles requests coming from the embedded browser chart and turns them into actions on this
 * chart form and on shared GuiEnvironment state. Most handlers queue their work through
 * MiscHelper.BeginInvokeIfRequired against this form, so the chart, dialogs and settings are
 * touched from that callback rather than directly from the caller. They cover price alerts, order
 * cancels, manual and bracket trades, saved UI state, comparison symbols and indicators. Changes
 * reach the rest of the program through GuiEnvironment delegates and managers, or through
 * _chartStyleUserSettings, which is saved after each change. Several handlers catch and swallow
 * exceptions inside the queued work, so a malformed JSON payload ends that request without being
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Threading;
using CefSharp;
using CefSharp.WinForms;
using HtmlAgilityPack;
using Newtonsoft.Json;
using TimeZoneConverter;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Mapper;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using CyleNia.TIProGUI.LimitAlerts;

namespace CyleNia.TIProGUI
{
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
    /// Removes a price alert by id. It asks for OK/Cancel confirmation first, and does nothing if
    /// no alert in GuiEnvironment.LimitAlerts has that id.
    /// </summary>
    private void OnBrowserRemoveLimitAlertRequested(string id)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker)(() =>
      {
        LimitAlert alert = ((IEnumerable<LimitAlert>) GuiEnvironment.LimitAlerts).FirstOrDefault<LimitAlert>((Func<LimitAlert, bool>) (x => x.Id == id));
        if (alert == null || MessageBox.Show("Delete price alert? " + alert.ToFriendlyString(), "Confirm deletion", MessageBoxButtons.OKCancel) != DialogResult.OK)
          return;
        GuiEnvironment.LimitAlertsMessageManager.DeleteAlert(alert.Id);
      }));
    }

    /// <summary>
    /// Cancels a chart order found through the annotation that carries the order id in
    /// _annotationOrderIds.
    /// </summary>
    private void OnBrowserRemoveChartTradeRequested(string orderId)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        // When no pair matches, FirstOrDefault returns the default KeyValuePair, whose Key is
        // null. The null check below relies on that. Only RowDataHorizontalLineAnnotation keys are
        // matched, because the cast on the next statement needs that type.
        Annotation key = _annotationOrderIds.FirstOrDefault<KeyValuePair<Annotation, string>>((Func<KeyValuePair<Annotation, string>, bool>) (x => x.Key is RowDataHorizontalLineAnnotation && x.Value == orderId)).Key;
        if (key == null)
          return;
        RowData rowData = ((RowDataHorizontalLineAnnotation) key).RowData;
        // Orders with no OcaGroup ask for confirmation and only proceed if OrderChartMoved has a
        // handler. Orders in an OCA group go straight to OrderChartMoved without a prompt.
        if (string.IsNullOrEmpty(rowData.GetAsString((object) "OcaGroup")))
        {
          if (MessageBox.Show("Cancel this order?", "Confirm deletion", MessageBoxButtons.OKCancel) != DialogResult.OK)
            return;
          Action<RowData, double, double> orderChartMoved = GuiEnvironment.OrderChartMoved;
          if (orderChartMoved == null)
            return;
          // Passes the order row with NaN for both price arguments.
          orderChartMoved(rowData, double.NaN, double.NaN);
        }
        else
        {
          GuiEnvironment.OrderChartMoved(rowData, double.NaN, double.NaN);
        }
      }));
    }

    /// <summary>
    /// Finds the order by LocalOrderId among GuiEnvironment.CurrentOrders, with a case-insensitive
    /// match. Unlike the annotation-based variant above, it never prompts.
    /// </summary>
    private void OnBrowserRemoveChartTradeV2Requested(string orderId)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        RowData rowData = ((IEnumerable<RowData>) GuiEnvironment.CurrentOrders).FirstOrDefault<RowData>((Func<RowData, bool>) (x => x.GetAsString((object) "LocalOrderId").EqualsIgnoreCase(orderId)));
        if (rowData == null)
          return;
        GuiEnvironment.OrderChartMoved(rowData, double.NaN, double.NaN);
      }));
    }

    /// <summary>
    /// Moves an existing limit alert to a new price. The alert is found through the horizontal line
    /// annotation with the same id, and lines without an attached LimitAlert are ignored.
    /// </summary>
    private void OnBrowserUpdateLimitAlertRequested(string id, double price)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker)(() =>
      {
        TIHorizontalLineAnnotation horizontalLineAnnotation = chart1.Annotations.OfType<TIHorizontalLineAnnotation>().FirstOrDefault<TIHorizontalLineAnnotation>((Func<TIHorizontalLineAnnotation, bool>) (x => x.Id == id));
        if (horizontalLineAnnotation == null || horizontalLineAnnotation.LimitAlert == null)
          return;
        // The annotation's Y is set before logging, so the log line records the old alert price
        // and the new line position.
        horizontalLineAnnotation.Y = price;
        LimitAlert limitAlert = horizontalLineAnnotation.LimitAlert;
        GuiEnvironment.LogMessage("[AnnotationPositionChanged] from: " + limitAlert.Price.ToString() + " to " + horizontalLineAnnotation.Y.ToString());
        // The direction comes from where the new price sits against the last price. For example,
        // last 10.00 and new price 12.00 gives IsLong true; new price 8.00 gives false.
        limitAlert.IsLong = GetLastPrice() < price;
        // Only two decimals are kept, so 12.3456 is stored as 12.35.
        limitAlert.Price = Math.Round(price, 2);
        // Clearing Triggered and Status lets the moved alert count as a fresh one. It is then
        // resubmitted through CreateNewLimitAlert rather than a separate update call.
        limitAlert.Triggered = new DateTime?();
        limitAlert.Status = "";
        GuiEnvironment.LimitAlertsMessageManager.CreateNewLimitAlert(limitAlert);
      }));
    }

    /// <summary>
    /// Creates a limit alert straight from a browser click. The LimitAlertCreateForm is never
    /// shown; it is used only to build the LimitAlert from _symbol, the rounded price, the
    /// direction and the global after-hours setting.
    /// </summary>
    private void OnBrowserCreateLimitAlertRequested(double price, bool isLong)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        LimitAlertCreateForm limitAlertCreateForm = new LimitAlertCreateForm(_symbol);
        limitAlertCreateForm.IsLong = isLong;
        limitAlertCreateForm.LongAfter = isLong;
        limitAlertCreateForm.Price = Math.Round(price, 2);
        limitAlertCreateForm.AfterHours = GuiEnvironment.LimitAlertAfterHours;
        GuiEnvironment.LimitAlertsMessageManager.CreateNewLimitAlert(limitAlertCreateForm.LimitAlert);
      }));
    }

    private void OnBrowserAddIndicatorsRequested()
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        // ShowDialog blocks until the indicator manager closes. Focus then returns to the browser
        // so it keeps receiving keyboard input.
        new IndicatorManager(this).ShowDialog();
        _webBrowser.Focus();
      }));
    }

    private void OnBrowserAddPriceAlertRequested()
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() => CreateLimitAlert(true, false)));
    }

    /// <summary>
    /// Stores the clicked price first, so CreateLimitAlert can use it when the global
    /// mouse-position setting is on.
    /// </summary>
    private void OnBrowserAddPriceAlertWithLastPriceClickedRequested(double price)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        _lastPriceClicked = price;
        bool usePriceWithMouseIfAvailable = ChartGlobalSettings.Charts.BrowserCharts.PRICE_ALERT_DIALOG_WITH_MOUSE_POSITION_ENABLED;
        CreateLimitAlert(false, usePriceWithMouseIfAvailable);
      }));
    }

    /// <summary>
    /// Records the price under the mouse as the browser reports it, and mirrors whether it came
    /// from the PnP chart into PNPStateModel and the layout manager.
    /// </summary>
    private void OnBrowserUpdateLastPriceClickedRequested(double price, bool fromPnP)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        // While the context menu is open, _lastPriceClicked keeps its value from when the menu
        // appeared.
        if (contextMenuStrip1.Visible)
          return;
        _lastPriceClicked = price;
        // The PnP hover state is only tracked when _pnpChartPriceAlertEnabled is on; the clicked
        // price itself is still stored.
        if (!_pnpChartPriceAlertEnabled)
          return;
        PNPStateModel.IsHover = fromPnP;
        if (PNPStateModel.IsHover)
          LayoutManager.Instance().PreventModifyContextMenuItems = true;
        else
          LayoutManager.Instance().PreventModifyContextMenuItems = false;
      }));
    }

    /// <summary>
    /// Adds an anchored VWAP at the bar under the cursor.
    /// </summary>
    private void OnBrowserAddAVwapRequested(double xValue)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        // The x value is rounded to a whole number before it is compared with each data point's
        // XValue. For example, 41.8 becomes 42 and matches the point whose XValue is 42. If
        // nothing matches, no VWAP is added.
        TIDataPoint tiDataPoint = _initialTIDataPoints.FirstOrDefault<TIDataPoint>((Func<TIDataPoint, bool>) (x => x.XValue == Math.Round(xValue, 0)));
        if (tiDataPoint == null)
          return;
        AddAnchoredVwap(tiDataPoint.Start);
      }));
    }

    private void OnBrowserAddComparisonSymbolsRequested(int activeTab)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() => ShowChartStylesDialog(activeTab)));
    }

    /// <summary>
    /// Replaces a comparison symbol through the ChangeSymbol dialog. The old symbol is matched
    /// case-insensitively in both the enabled data list and the enabled ComparisonSymbols models,
    /// and the change stops if either lookup fails.
    /// </summary>
    private void OnBrowserOpenComparisonSymbolLookupRequested(string symbolText)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker)(() =>
      {
        ChangeSymbol changeSymbol = new ChangeSymbol(symbolText, _linkingEnabled);
        if (changeSymbol.ShowDialog() == DialogResult.OK)
        {
          EnabledComparisonSymbolData comparisonSymbol = _enableComparisonDataSymbols.FirstOrDefault<EnabledComparisonSymbolData>((Func<EnabledComparisonSymbolData, bool>) (x => x.Symbol.EqualsIgnoreCase(symbolText)));
          if (comparisonSymbol == null)
            return;
          ComparisonSymbolModel comparisonSymbolModel = ComparisonSymbols.FirstOrDefault<ComparisonSymbolModel>((Func<ComparisonSymbolModel, bool>) (x => x.IsEnabled && x.Symbol.EqualsIgnoreCase(comparisonSymbol.Symbol)));
          if (comparisonSymbolModel == null)
            return;
          // The legend control is found by its Tag, built as "Comparison_" plus the symbol. The
          // Tag is rewritten below with the new symbol so later lookups still work.
          ComparisonSymbolLegendControl legendControl = flowLayoutPanelComparison.Controls.OfType<ComparisonSymbolLegendControl>().ToList<ComparisonSymbolLegendControl>().FirstOrDefault<ComparisonSymbolLegendControl>((Func<ComparisonSymbolLegendControl, bool>) (x =>
          {
            if (x.Tag == null)
              return false;
            return ((string) x.Tag) == ("Comparison_" + symbolText);
          }));
          if (legendControl != null)
          {
            legendControl.SetClosePrice(string.Empty);
            legendControl.Tag = (object) ("Comparison_" + changeSymbol.Symbol);
          }
          // Clearing CsvData drops the old symbol's data, so
          // HandleInitialOrUpdateComparisonSymbols works with the new symbol only.
          comparisonSymbol.CsvData = (string) null;
          comparisonSymbol.Symbol = changeSymbol.Symbol;
          comparisonSymbolModel.Symbol = changeSymbol.Symbol;
          HandleInitialOrUpdateComparisonSymbols(false);
        }
        // The dialog is disposed whether the user confirmed or cancelled.
        changeSymbol.Dispose();
      }));
    }

    private void OnBrowserSetHeartLikedStatusRequested()
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() => SetHeartLikedStatus()));
    }

    private void OnBrowserTakeScreenshotRequested()
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() => BrowserScreenshotAndShowShareDialog()));
    }

    /// <summary>
    /// The zoom level and the first visible start time are only stored here. Other code reads the
    /// stored values.
    /// </summary>
    private void OnBrowserSetZoomLevelRequested(int clientZoomLevel)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() => _browserClientZoomLevel = clientZoomLevel));
    }

    private void OnBrowserSetFirstVisibleStartTimeTRequested(double startTimeT)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() => _browserStartTimeT = startTimeT));
    }

    /// <summary>
    /// Copies the PnP panel position, expansion and timeframe into PNPStateModel. The range is
    /// converted by SetTimeFrameFromRange after the timeframe has been assigned.
    /// </summary>
    private void OnBrowserSetPnPStateRequested(
      string position,
      bool expanded,
      ChartTimeframe timeframe,
      PnPChartTimeFrameRange range)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        PNPStateModel.Position = position;
        PNPStateModel.Expanded = expanded;
        PNPStateModel.Timeframe = timeframe;
        PNPStateModel.SetTimeFrameFromRange(range);
      }));
    }

    private void OnBrowserSaveSingleStockWindowStateRequested(string state)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() => SingleStockWindowState = state));
    }

    private void OnBrowserSaveSingleStockWindowCompanyProfileStateRequested(string state)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() => CompanyProfileState = state));
    }

    /// <summary>
    /// Runs on the caller's thread without queueing. It caches the drawing-tool content under the
    /// current Symbol and ChartTimeframe.
    /// </summary>
    private void OnBrowserSaveDrawingTools(string data)
    {
      GuiEnvironment.BrowserChartDrawingToolsCache.AddAnnotation(new CacheableBrowserChartDrawingTools()
      {
        ChartTimeframe = ChartTimeframe,
        Content = data
      }, Symbol);
    }

    /// <summary>
    /// Drawing-tool settings and the future bar count are stored in _chartStyleUserSettings and
    /// saved at once, so each change persists on its own.
    /// </summary>
    private void OnBrowserSaveDrawingToolSettings(string data)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        _chartStyleUserSettings.DrawingToolSettings = data;
        _chartStyleUserSettings.Save();
      }));
    }

    private void OnBrowserSaveExtraFutureBarCount(double barCount)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        _chartStyleUserSettings.ExtraFutureBarCount = barCount;
        _chartStyleUserSettings.Save();
      }));
    }

    /// <summary>
    /// Mouse enter pauses symbol surfing and mouse leave resumes it. Both only act when linking is
    /// enabled, so the two calls stay paired.
    /// </summary>
    private void OnBrowserMouseEnterRequested()
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        if (!_linkingEnabled)
          return;
        PauseSurfing();
      }));
    }

    private void OnBrowserMouseLeaveRequested()
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        if (!_linkingEnabled)
          return;
        UnPauseSurfing();
      }));
    }

    /// <summary>
    /// SelectedHighchartIndicators is assigned synchronously before AddBrowserDrawingTools is
    /// queued, so the queued call sees the new value.
    /// </summary>
    private void OnBrowserSaveHighChartIndicatorsRequested(string data)
    {
      SelectedHighchartIndicators = data;
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() => AddBrowserDrawingTools()));
    }

    /// <summary>
    /// The hover flags are written directly on the calling thread, without going through
    /// BeginInvokeIfRequired.
    /// </summary>
    private void OnBrowserBuySellButtonsHoverRequested(bool hoverOnBuy, bool hoverOnSell)
    {
      _hoveringOnBuy = hoverOnBuy;
      _hoveringOnShort = hoverOnSell;
    }

    /// <summary>
    /// Forwards a simple manual trade to ChartManualTradeInitiated with the current last price. The
    /// OCA group, order source, auto-send flag and cancel callback are all passed empty.
    /// </summary>
    private void OnBrowserManualTradeRequested(
      bool isBuy,
      double price,
      double quoteQuantity,
      string orderType,
      string account,
      string tradeType,
      string tif)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        double lastPrice = GetLastPrice();
        GuiEnvironment.ChartManualTradeInitiated?.Invoke(_symbol, isBuy, price, quoteQuantity, orderType, account, tradeType, lastPrice, tif, (string) null, new TradeOrderSource?(), new bool?(), (Action) null);
      }));
    }

    /// <summary>
    /// Handles the JSON form of a manual trade. It either submits a bracket order or forwards the
    /// trade to ChartManualTradeInitiated.
    /// </summary>
    private void OnBrowserManualTradeV2Requested(string data)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        try
        {
          ChartManualTradeV2RequestModel model = JsonConvert.DeserializeObject<ChartManualTradeV2RequestModel>(data);
          // The quantity must convert to a valid value, otherwise the request is dropped. A price
          // that fails to convert becomes 0 through GetValueOrDefault, which suits market orders
          // that carry no price.
          double? validQuoteQuantity = model.QuoteQuantity.ToValidDoubleValue(4);
          double? validPrice = model.Price.ToValidDoubleValue(4);
          if (!validQuoteQuantity.HasValue)
            return;
          model.QuoteQuantity = validQuoteQuantity.Value;
          model.Price = validPrice.GetValueOrDefault();
          double lastPrice = GetLastPrice();
          if (model != null)
          {
            TradePositionInfo positionInfo = this.GetTradePositionInfo(_symbol, model.Account);
            // An order from the order entry panel on an account with no position (no info, or 0
            // shares) goes out as a bracket order with default stop and target. Everything else is
            // sent as a plain manual trade.
            if (model.IsFromOEP && (positionInfo == null || positionInfo.Shares == 0))
            {
              SubmitBracketOrders(model, lastPrice);
            }
            else
            {
              Action<string, bool, double, double, string, string, string, double, string, string, TradeOrderSource?, bool?, Action> manualTradeInitiated = GuiEnvironment.ChartManualTradeInitiated;
              if (manualTradeInitiated == null)
                return;
              int? source = model.Source;
              // The optional integer Source is cast to TradeOrderSource when present; otherwise an
              // empty nullable is passed.
              TradeOrderSource? tradeOrderSource = source.HasValue ? new TradeOrderSource?((TradeOrderSource) source.GetValueOrDefault()) : new TradeOrderSource?();
              // This callback lets the trade path tell the browser to cancel its
              // execute-immediately state if the trade is cancelled. The null-conditional call
              // does nothing when no script bridge exists.
              Action executeTradeImmediatelyOnCanceled = (Action) (() => _chartJSBridgeExcuteScript?.ExecuteCancelExecuteTradeImmediately());
              manualTradeInitiated(_symbol, model.IsBuy, model.Price, model.QuoteQuantity, model.OrderType, model.Account, model.QuoteType, lastPrice, model.Tif, model.OcaGroup, tradeOrderSource, new bool?(model.AutoSend), executeTradeImmediatelyOnCanceled);
            }
          }
        }
        catch (Exception ex)
        {
          _ = ex.InnerException;
        }
      }));
    }

    /// <summary>
    /// Attaches target and stop-loss prices to an existing order. Requests with no OrderId or an
    /// unreadable payload are ignored.
    /// </summary>
    private void OnBrowserAddBracketToTradeRequested(string data)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        try
        {
          ChartAddBracketToTradeRequestModel tradeRequestModel = JsonConvert.DeserializeObject<ChartAddBracketToTradeRequestModel>(data);
          if (tradeRequestModel == null || string.IsNullOrEmpty(tradeRequestModel.OrderId))
            return;
          GuiEnvironment.ChartAddBracketToTrade?.Invoke(tradeRequestModel.OrderId, tradeRequestModel.TargetPrice, 
            tradeRequestModel.StopLossPrice, tradeRequestModel.OcaGroup);
        }
        catch (Exception ex)
        {
          _ = ex.InnerException;
        }
      }));
    }

    /// <summary>
    /// Builds a bracket order and adds an optional stop-loss and profit target from the global OEP
    /// defaults. Each leg is priced from the order price, or from lastPrice for Market orders.
    /// </summary>
    private void SubmitBracketOrders(ChartManualTradeV2RequestModel model, double lastPrice)
    {
      try
      {
        ChartBracketOrderEntryModel bracketOrder = new ChartBracketOrderEntryModel()
        {
          Symbol = _symbol,
          AccountName = model.Account,
          IsBuy = model.IsBuy,
          Tif = model.Tif,
          Price = new double?(model.Price),
          OrderType = model.OrderType,
          QuoteType = model.QuoteType,
          QuoteQuantity = model.QuoteQuantity,
          AutoSend = new bool?(model.AutoSend),
          OnCanceledExecuteTradeImmediately = (Action) (() => _chartJSBridgeExcuteScript?.ExecuteCancelExecuteTradeImmediately())
        };
        if (GuiEnvironment.OEPStopLoss)
        {
          bracketOrder.StopLossTradeStopLossType = TradeStopLossType.Dollars;
          decimal basePrice = (decimal) model.Price;
          if (model.OrderType.EqualsIgnoreCase("Market"))
            basePrice = (decimal) lastPrice;
          // A stop price is only set when the base price is positive and the default value is
          // nonzero. Otherwise the stop type is still Dollars, but no stop price is assigned.
          if (basePrice > 0M && GuiEnvironment.OEPDefaultStopLossValue != 0M)
          {
            // A buy puts the stop below the base and a sell puts it above. "$" applies a fixed
            // offset; any other type is a percentage rounded to cents. Example: buy at 50 with 2
            // percent gives 50 - 1.00 = 49.00, with $2 gives 48, and a sell at 50 with 2 percent
            // gives 51.00.
            decimal offsetPrice = !model.IsBuy ? (!(GuiEnvironment.OEPDefaultStopLossType == "$") ? Math.Round(basePrice + basePrice * (GuiEnvironment.OEPDefaultStopLossValue / 100M), 2) : basePrice + GuiEnvironment.OEPDefaultStopLossValue) : (!(GuiEnvironment.OEPDefaultStopLossType == "$") ? Math.Round(basePrice - basePrice * (GuiEnvironment.OEPDefaultStopLossValue / 100M), 2) : basePrice - GuiEnvironment.OEPDefaultStopLossValue);
            // Negative results are floored at zero. A buy at 50 with a $60 stop gives -10, which
            // becomes 0.
            decimal flooredPrice = Math.Max(offsetPrice, 0M);
            bracketOrder.StopLossStopPrice = (double) flooredPrice;
          }
        }
        if (GuiEnvironment.OEPProfitTarget)
        {
          bracketOrder.TargetOrderTradeStopLossType = TradeStopLossType.Dollars;
          decimal basePrice = (decimal) model.Price;
          if (model.OrderType.EqualsIgnoreCase("Market"))
            basePrice = (decimal) lastPrice;
          if (basePrice > 0M && GuiEnvironment.OEPDefaultProfitTargetValue != 0M)
          {
            // This mirrors the stop calculation with the directions reversed. A buy target at 50
            // with 2 percent is 51.00, and a sell target at 50 with $3 is 47.
            decimal offsetPrice = !model.IsBuy ? (!(GuiEnvironment.OEPDefaultProfitTargetType == "$") ? Math.Round(basePrice - basePrice * (GuiEnvironment.OEPDefaultProfitTargetValue / 100M), 2) : basePrice - GuiEnvironment.OEPDefaultProfitTargetValue) : (!(GuiEnvironment.OEPDefaultProfitTargetType == "$") ? Math.Round(basePrice + basePrice * (GuiEnvironment.OEPDefaultProfitTargetValue / 100M), 2) : basePrice + GuiEnvironment.OEPDefaultProfitTargetValue);
            decimal flooredPrice = Math.Max(offsetPrice, 0M);
            bracketOrder.TargetOrderPrice = (double) flooredPrice;
          }
        }
        GuiEnvironment.ChartBracketOrderTradeInitiated?.Invoke(bracketOrder);
      }
      catch (Exception ex)
      {
        _ = ex.InnerException;
      }
    }

    private void OnBrowserOpenRobotTradeRequested()
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        if (GuiEnvironment.ChartOpenRobotInstance == null)
          return;
        GuiEnvironment.ChartOpenRobotInstance();
        this.BringToFront();
      }));
    }

    /// <summary>
    /// Saves the basic trade panel state. Nothing is saved in PrimitiveMode.
    /// </summary>
    private void OnBrowserSaveTradeUIStateRequested(
      bool open,
      double top,
      double left,
      string quoteType,
      double quoteQuantity,
      string tif)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        try
        {
          if (PrimitiveMode)
            return;
          BasicOEPOpen = open;
          _chartStyleUserSettings.TradeUIQuoteType = quoteType;
          _chartStyleUserSettings.TradeUIQuoteQuantity = new double?(quoteQuantity);
          _chartStyleUserSettings.TradeUITIF = tif;
          // A top or left of exactly 9999.99 leaves the stored position unchanged, while the other
          // fields are still saved.
          if (top != 9999.99)
            _chartStyleUserSettings.TradeUITop = new double?(top);
          if (left != 9999.99)
            _chartStyleUserSettings.TradeUILeft = new double?(left);
          _chartStyleUserSettings.Save();
        }
        catch (Exception ex)
        {
          _ = ex.StackTrace;
        }
      }));
    }

    /// <summary>
    /// Saves the advanced order panel state, then starts or stops the extra market data
    /// subscription to match whether the panel is open.
    /// </summary>
    private void OnBrowserSaveAdvancedOEPStateRequested(
      string state,
      bool expandedLimitIn,
      bool open)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        try
        {
          if (PrimitiveMode)
            return;
          // A null state is passed as an empty string. The normalized JSON is kept both per window
          // and in the saved user settings.
          AdvancedOEPState advancedOEPState = AdvancedOEPState.GetState(state ?? string.Empty);
          _perWindowAdvancedOEPStateJson = advancedOEPState.ToJson();
          _chartStyleUserSettings.AdvancedOEPState = _perWindowAdvancedOEPStateJson;
          _chartStyleUserSettings.Save();
          AdvancedOEPOpen = open;
          if (open)
            SubscribeMarketDataClientPlus();
          else
            UnsubscribeMarketDataClientPlus();
          SetAdvancedOEPPanel(expandedLimitIn);
        }
        catch (Exception ex)
        {
          _ = ex.StackTrace;
        }
      }));
    }

    private void OnBrowserSetAdvancedOEPPanelSizeRequested(int heightPx)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        try
        {
          // Resizing only happens in popout mode, and only for heights from 100 to 2000 pixels
          // inclusive. The width is kept as it is.
          if (!AdvancedOEPPopoutMode || heightPx < 100 || heightPx > 2000)
            return;
          ClientSize = new Size(ClientSize.Width, heightPx);
        }
        catch (Exception ex)
        {
          _ = ex.StackTrace;
        }
      }));
    }

    private void OnBrowserEMACloudSettingsRequested(string settingsJson)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        try
        {
          // An empty payload passes null to SetEmaCloudSettings. The data is then reset and
          // redrawn so the cloud reflects the new settings.
          EMACloudSettings emaCloudSettings = (EMACloudSettings) null;
          if (!string.IsNullOrEmpty(settingsJson))
            emaCloudSettings = JsonConvert.DeserializeObject<EMACloudSettings>(settingsJson);
          EmaCloudIndicator.SetEmaCloudSettings(emaCloudSettings);
          ResetData();
          DisplayChart();
        }
        catch (Exception ex)
        {
          _ = ex.StackTrace;
        }
      }));
    }

    /// <summary>
    /// Replaces this chart's browser settings. It can also push them to other charts and to the
    /// defaults, and it raises the default trade size change only when the size actually changed.
    /// </summary>
    private void OnBrowserSaveChartSettingsRequested(
      string settingsJson,
      bool applyToAllChart,
      bool saveToDefaults)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        try
        {
          // The PnP flag is captured before _browserChartSettings is replaced, because the
          // comparison below needs the old value.
          bool chartsByDefault = _browserChartSettings.PnPBrowserChartsByDefault;
          BrowserChartSettings browserChartSettings = BrowserChartSettings.GetBrowserChartSettings(settingsJson);
          // True when the default quote quantity or quote type differs between the old and new
          // settings. Only then is OnDefaultTradeSizeUpdated raised, with "Charts" as the source.
          bool flag = browserChartSettings.DefaultQuoteQuantity != _browserChartSettings.DefaultQuoteQuantity || browserChartSettings.DefaultQuoteType != _browserChartSettings.DefaultQuoteType;
          _browserChartSettings = browserChartSettings;
          UpdateBrowserChartStyles();
          RefreshBrowserChartTradeData();
          if (chartsByDefault != _browserChartSettings.PnPBrowserChartsByDefault)
            SetUseBrowserInterfaceValue(_browserChartSettings.PnPBrowserChartsByDefault);
          RefreshBrowserChartTradeData();
          if (flag)
          {
            Action<double, string, string> defaultTradeSizeUpdated = GuiEnvironment.OnDefaultTradeSizeUpdated;
            if (defaultTradeSizeUpdated != null)
              defaultTradeSizeUpdated((double) _browserChartSettings.DefaultQuoteQuantity, _browserChartSettings.DefaultQuoteType, "Charts");
          }
          if (applyToAllChart)
            UpdateOtherChartsBrowserChartSettings(browserChartSettings);
          if (saveToDefaults)
          {
            SaveBrowserChartSettingsToDefaultChart();
            SaveBrowserChartSettingsToDefaultLayout();
          }
          UpdateBrowserDataAfterSaveChartSettings();
        }
        catch (Exception ex)
        {
          _ = ex.StackTrace;
        }
      }));
    }

    private void UpdateBrowserDataAfterSaveChartSettings()
    {
      UpdateBrowserLimitAlerts();
      StreamingAlertsNextSupportResistanceManager_DataUpdated();
    }

    /// <summary>
    /// Applies settings to every open, undisposed Charts form except the one with this form's
    /// _chartId. Each form is updated inside its own try, so one failure does not stop the rest.
    /// </summary>
    private void UpdateOtherChartsBrowserChartSettings(BrowserChartSettings browserChartSettings)
    {
      List<Charts> list = ((IEnumerable<Form>) Application.OpenForms).OfType<Charts>().ToList<Charts>().Where<Charts>((Func<Charts, bool>) (x => !x.IsDisposed)).ToList<Charts>();
      if (list.Count <= 0)
        return;
      foreach (Charts charts in list)
      {
        try
        {
          if (!(charts._chartId == _chartId))
            charts.UpdateBrowserChartSettingsStyles(browserChartSettings);
        }
        catch (Exception ex)
        {
          _ = ex.StackTrace;
        }
      }
    }

    /// <summary>
    /// Converts the indicator JSON into view models, restores the indicators, then resets and
    /// redraws the chart.
    /// </summary>
    private void OnBrowserSaveChartManageIndicatorsDataRequested(string settingsJson)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() =>
      {
        try
        {
          BrowserManageIndicatorViewModels = BrowserChartManageIndicatorMapper.ConvertToBrowserManageIndicators(settingsJson);
          RestoreBrowserChartIndicators();
          ResetData();
          DisplayChart();
        }
        catch (Exception ex)
        {
          _ = ex.StackTrace;
        }
      }));
    }

    /// <summary>
    /// RequestStreamingAlerts runs at once on the caller's thread. The trade data refresh is queued
    /// through BeginInvokeIfRequired.
    /// </summary>
    private void OnBrowserChartJsReadyRequested()
    {
      RequestStreamingAlerts();
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() => RefreshBrowserChartTradeData()));
    }

    private void OnBrowserSaveYAxisHeightStateRequested(string state)
    {
      MiscHelper.BeginInvokeIfRequired((Control) this, (MethodInvoker) (() => _browserYAxisHeightState = state));
    }
  }
}
