/*
 * Adds chart support for locating bars, historical AI trade markers, a streaming single-symbol
 * quote feed, the earnings notice, and position and change-from-close panels. Top-list callbacks
 * and the GuiEnvironment position and execution collections fill fields on the calling thread.
 * Work that touches controls is marshalled with BeginInvokeIfRequired, and calls into the
 * JavaScript bridge then run on a Task.Run pool thread. StartTopListDataFeed and RequestSmartStop
 * each cancel the request token they stored last time before sending a new request. The panel
 * methods find their controls in flowLayoutPanelMenuContainer by Tag, so tag strings are the link
 * between one refresh and the next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AI;

namespace CyleNia.TIProGUI;

public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
{
    /// <summary>
    /// Converts the chart x value to a start time with GetStartTime, then reads it as epoch
    /// seconds. It scans _priceSeries.Points in order and returns the first bar whose span, from
    /// its own time up to the next point, contains that time according to DateTimeIsOnThisBar.
    /// Points that are not TIDataPoint are skipped. It returns null when the time can't be
    /// converted or no bar matches. The scan is linear in the number of points.
    /// </summary>
    TIDataPoint GetNearestBar(double x)
    {
        // look up datetime object from stored affinable and if there is a different in x (epoch time) accept the bar as the one we want
        DateTime? dateTime = ServerFormats.FromTimeT((long)GetStartTime(x));
        if (dateTime == null)
            return null;
        for (int I = 0; I < _priceSeries.Points.Count; I++)
        {
            TIDataPoint thisBar = _priceSeries.Points[I] as TIDataPoint;
            TIDataPoint nextBar = null;
            if (thisBar != null)
            {
                // The last bar has no successor, so nextBar stays null. A successor that is not a
                // TIDataPoint also gives null, and DateTimeIsOnThisBar receives it the same way.
                if (I + 1 < _priceSeries.Points.Count)
                    nextBar = _priceSeries.Points[I + 1] as TIDataPoint;

                if (DateTimeIsOnThisBar(thisBar, nextBar, dateTime.Value))
                    return thisBar;
            }
        }
        return null;
    }
    /// <summary>
    /// Same search as GetNearestBar, but over _initialTIDataPoints and using
    /// GetStartTimeFromInitialsDataPoints to turn x into a time. Null entries in the list are
    /// skipped.
    /// </summary>
    TIDataPoint GetNearestBarFromInitialDataPoints(double x)
    {
        // look up datetime object from stored affinable and if there is a different in x (epoch time) accept the bar as the one we want
        DateTime? dateTime = ServerFormats.FromTimeT((long)GetStartTimeFromInitialsDataPoints(x));
        if (dateTime == null)
            return null;
        for (int I = 0; I < _initialTIDataPoints.Count; I++)
        {
            TIDataPoint thisBar = _initialTIDataPoints[I];
            TIDataPoint nextBar = null;
            if (thisBar != null)
            {
                if (I + 1 < _initialTIDataPoints.Count)
                    nextBar = _initialTIDataPoints[I + 1];

                if (DateTimeIsOnThisBar(thisBar, nextBar, dateTime.Value))
                    return thisBar;
            }
        }
        return null;
    }
    /// <summary>
    /// True only when NONEXIT_PROFIT is strictly greater than PROFIT, with missing values read as
    /// 0. For example, PROFIT 1.20 and NONEXIT_PROFIT 1.50 gives true. A tie gives false, so
    /// risk-off wins.
    /// </summary>
    bool RiskOnIsBetter(RowData trade)
    {
        double profit = trade.GetAsDouble("PROFIT", 0);
        double profitRiskOn = trade.GetAsDouble("NONEXIT_PROFIT", 0);
        return profitRiskOn > profit;
    }
    /// <summary>
    /// Builds the multi-line hover text for a historical AI trade marker. With entry true it lists
    /// the date, the direction, the entry and exit prices, the profit, the strategy and its win
    /// rate. With entry false it lists only the exit side. When RiskOnIsBetter holds, the risk-on
    /// profit is shown with its label and the exit price comes from LAST instead of EXIT_PRICE.
    /// </summary>
    string GetHistoricalAiTradeTooltip(RowData trade, double x, double entryPrice, bool entry = true)
    {
        double profit = trade.GetAsDouble("PROFIT", 0);
        double profitRiskOn = trade.GetAsDouble("NONEXIT_PROFIT", 0);
        string profitText = "$" + profit.ToString(GetPriceFormat(profit)) + $" ({AiUtils.GetAiRiskModeLabel(AiUtils.AiRiskMode.RiskOff)})";
        double exitPrice = trade.GetAsDouble("EXIT_PRICE", 0);
        bool riskOnIsBetter = RiskOnIsBetter(trade);
        if (riskOnIsBetter)
        {
            profitText = "$" + profitRiskOn.ToString(GetPriceFormat(profitRiskOn)) + $" ({AiUtils.GetAiRiskModeLabel(AiUtils.AiRiskMode.RiskOn)})";
            exitPrice = trade.GetAsDouble("LAST", 0);
        }
        // IS_LONG is numeric, and only exactly 1 counts as long. A missing value reads as 0, so
        // the trade is treated as short.
        bool isLong = trade.GetAsDouble("IS_LONG", 0) == 1;
        string symbol = trade.GetAsString("SYMBOL", "");
        double entryTimeEpochTime = trade.GetAsDouble("ENTRY_TIME", 0);
        DateTime? entryTime = null;
        // An ENTRY_TIME of 0 or a missing one leaves entryTime null. The entry tooltip then starts
        // with an empty date line.
        if (entryTimeEpochTime > 0)
            entryTime = ServerFormats.FromTimeT((long)entryTimeEpochTime);
        if (entry)
        {
            string entryTimeString = "";
            if (entryTime.HasValue)
                entryTimeString = entryTime.Value.ToString("MMM dd, yyyy") + " at " + entryTime.Value.ToString("h:mm:ss tt");
            string direction = "BUY";
            if (!isLong)
                direction = "SHORT";
            // Each price is formatted with GetPriceFormat for its own value. The win rate uses N0,
            // so 63.7 shows as "64% Historical Win %".
            return entryTimeString + "\n" +
                direction + $" SIGNAL - {symbol}" + "\n" +
                    "   Entry\t $" + trade.GetAsDouble("ENTRY_PRICE", 0).ToString(GetPriceFormat(trade.GetAsDouble("ENTRY_PRICE", 0))) + "\n" +
                    "   Exit\t $" + exitPrice.ToString(GetPriceFormat(exitPrice)) + "\n" +
                    "   Profit\t " + profitText + "\n" +
                $"Strategy: {trade.GetAsString("STRATEGY_NAME", "")}\n" +
                    trade.GetAsDouble("STRATEGY_WIN_RATE", 0).ToString("N0") + "% Historical Win %\n";
        }
        else
        {
            // EXIT_TIME follows the same epoch-seconds rule as ENTRY_TIME, where values of 0 or
            // less give no time.
            double exitTimeEpochTime = trade.GetAsDouble("EXIT_TIME", 0);
            DateTime? exitTime = null;
            if (exitTimeEpochTime > 0)
                exitTime = ServerFormats.FromTimeT((long)exitTimeEpochTime);

            // For the risk-on case the exit is reported at the market close derived from the entry
            // time, at the LAST price, and both override EXIT_TIME and EXIT_PRICE.
            if (riskOnIsBetter)
            {
                exitTime = GuiEnvironment.GetMarketCloseLocalTime(entryTime);
                exitPrice = trade.GetAsDouble("LAST", 0);
            }

            string exitTimeString = "";
            if (exitTime.HasValue)
                exitTimeString = exitTime.Value.ToString("MMM dd, yyyy") + " at " + exitTime.Value.ToString("h:mm:ss tt");

            // A long position exits with "Sold" and a short one with "Covered", matching the BUY
            // and SHORT wording on the entry side.
            string sold = "Sold";
            if (!isLong)
                sold = "Covered";
            return
                sold + " " + symbol + "\n" +
                exitTimeString + "\n" +
                "Exit\t $" + exitPrice.ToString(GetPriceFormat(exitPrice)) + "\n";
        }
    }

    /// <summary>
    /// Builds an image key as prefix_ACTION_THEME. ACTION is BUY or SELL for longs, and SHORT or
    /// BUY_TO_COVER for shorts, depending on entry. THEME comes from _isDarkTheme. For example,
    /// isLong false, entry false and a dark theme give "AI_ARROW_BUY_TO_COVER_DARK".
    /// </summary>
    string GetNamedImageForHistoricalAiTrade(bool isLong, double x, double entryPrice, bool entry = true, string prefix = "AI_ARROW")
    {
        if (isLong)
        {
            if (entry)
            {
                if (!_isDarkTheme)
                    return $"{prefix}_BUY_LIGHT";
                else
                    return $"{prefix}_BUY_DARK";
            }
            else
            {
                if (!_isDarkTheme)
                    return $"{prefix}_SELL_LIGHT";
                else
                    return $"{prefix}_SELL_DARK";
            }
        }
        else if (entry)
        {
            if (!_isDarkTheme)
                return $"{prefix}_SHORT_LIGHT";
            else
                return $"{prefix}_SHORT_DARK";
        }
        else
        {
            if (!_isDarkTheme)
                return $"{prefix}_BUY_TO_COVER_LIGHT";
            else
                return $"{prefix}_BUY_TO_COVER_DARK";
        }
    }
    /// <summary>
    /// Copies every column of the reader's current record into a new RowData, keyed by header name.
    /// The reader must already be positioned on a record.
    /// </summary>
    RowData GetRowData(LumenWorks.Framework.IO.Csv.CsvReader csvReader)
    {
        RowData rowData = new RowData();
        string[] fieldHeaders = csvReader.GetFieldHeaders();
        foreach (string item in fieldHeaders)
            rowData.Data.Add(item, csvReader[item]);
        return rowData;
    }
    /// <summary>
    /// Replaces the streaming single-symbol feed for the current Symbol. The cached top-list price
    /// and date are cleared first so a value from an earlier symbol is not shown. The previous
    /// request is cancelled and the handler is detached from the old listener before a new one is
    /// attached, so stale responses don't reach Listener_LastPriceReceived through the old
    /// listener.
    /// </summary>
    void StartTopListDataFeed()
    {
        _lastPriceFromTopListDate = null;
        _lastPriceFromTopListRequest = null;
        if (_lastPriceRequestToken != null)
        {
            _lastPriceRequestToken.Cancel();
            _lastPriceRequestToken = null;
        }
        if (_lastPriceListener != null)
        {
            _lastPriceListener.LastPriceReceived -= Listener_LastPriceReceived;
            _lastPriceListener = null;
        }
        _lastPriceListener = new LastPriceRequest(Symbol);
        _lastPriceListener.LastPriceReceived += Listener_LastPriceReceived;
        bool isAutomatedRequest = _chartLoaded;
        TopListRequest topListRequest = new TopListRequest();
        topListRequest.SingleSymbol = Symbol;
        // Streaming keeps updates arriving after the first response, and OutsideMarketHours lets
        // the request run outside the regular session.
        topListRequest.Streaming = true;
        topListRequest.OutsideMarketHours = true;

        // The listener reads Price, EarningsDate, LastPrice, Start and the change-from-close
        // values from the resulting TopListDataModel. The whole model is also forwarded to the
        // browser through ExecuteSingleStockData.
        topListRequest.AddExtraColumn("Price");
        topListRequest.AddExtraColumn("EarningD");   // [EarningD]
        topListRequest.AddExtraColumn("c_FCD", "[FCD]");   // [FCD]
        topListRequest.AddExtraColumn("c_FCP", "[FCP]");   // [FCP]
        topListRequest.AddExtraColumn("last_price", "last_price");
        topListRequest.AddExtraColumn("D_Name", "[D_Name]"); // [D_Name]
        topListRequest.AddExtraColumn("RV", "[RV]");   // [RV]
        topListRequest.AddExtraColumn("TV", "[TV]");   // [TV]
        topListRequest.AddExtraColumn("Float", "[Float]");   // [Float]
        topListRequest.AddExtraColumn("SFloat", "[SFloat]"); // [SFloat]
        topListRequest.AddExtraColumn("TRangeD", "[TRangeD]"); // [TRangeD]
        topListRequest.AddExtraColumn("DTC", "[DTC]");  // [DTC]
        topListRequest.AddExtraColumn("PV", "[PV]");   // [PV]
        topListRequest.AddExtraColumn("EPS", "[EPS]"); // [EPS]
        topListRequest.AddExtraColumn("MCap", "[MCap]"); // [MCap]
        topListRequest.AddExtraColumn("Revenue", "[Revenue]"); // [Revenue]
        topListRequest.AddExtraColumn("c_ShOut", "[ShOut]"); // [ShOut]
        topListRequest.AddExtraColumn("c_Cash", "[Cash]"); // [Cash]
        topListRequest.AddExtraColumn("c_PCPV", "[PCPV]"); // [PCPV]
        topListRequest.AddExtraColumn("c_UpJan1P", "[UpJan1P]"); // [UpJan1P]
        topListRequest.AddExtraColumn("c_DV", "[DV]");   // [DV]
        topListRequest.AddExtraColumn("c_Debt", "[Debt]"); // [Debt]
        topListRequest.AddExtraColumn("RD", "[RD]");   // [RD]
        topListRequest.AddExtraColumn("R5D", "[R5D]"); // [R5D]
        topListRequest.AddExtraColumn("RY", "[RY]");   // [RY]
        topListRequest.AddExtraColumn("PCAV");   // [PCAV]
        topListRequest.AddExtraColumn("CTV");    // [CTV]
        topListRequest.AddExtraColumn("PTV");    // [PTV]
        topListRequest.AddExtraColumn("U20DD");    // [U20DD]
        topListRequest.AddExtraColumn("U20DP");    // [U20DP]
        topListRequest.AddExtraColumn("U5DD");    // [U5DD]
        topListRequest.AddExtraColumn("U5DP");    // [U5DP]
        topListRequest.AddExtraColumn("QEarnG");    // [QEarnG]
        topListRequest.AddExtraColumn("SMA200");    // [SMA200]
        topListRequest.AddExtraColumn("DRSI");    // [DRSI]
        topListRequest.AddExtraColumn("Vol1");    // [Vol1]
        topListRequest.AddExtraColumn("VWV");    // [VWV]
        // The returned token is kept so the next call to this method can cancel this request.
        _lastPriceRequestToken = topListRequest.Send(_connectionMaster.SendManager, _lastPriceListener, Symbol);
    }
    /// <summary>
    /// Handles each streamed update, but only for the chart's current Symbol. The cached price,
    /// start time and change-from-close figures are stored on the calling thread before any UI work
    /// is queued. Start is read with .Value, so this path expects every model to carry a start
    /// time.
    /// </summary>
    void Listener_LastPriceReceived(TopListDataModel topListData)
    {
        if (topListData.Symbol == Symbol)
        {
            _lastPriceFromTopListDate = topListData.Start;
            _lastPriceFromTopListRequest = topListData.Price;
            _changeFromCloseDollarsFromTopListRequest = topListData.ChangeFromCloseDollars;
            _changeFromClosePercentageFromTopListRequest = topListData.ChangeFromClosePercentage;

            // When ShouldShowAfterHoursPriceFromTopList accepts the update's time, the top-list
            // price becomes the chart's last price. Otherwise only the earnings notice, the prior
            // close and the change label are refreshed.
            if (ShouldShowAfterHoursPriceFromTopList(topListData.Start.Value))
            {
                MiscHelper.BeginInvokeIfRequired(this, () =>
                {
                    bool isAutomatedRequest = _chartLoaded;
                    _ = isAutomatedRequest;
                    // reset smart stop price levels to null each time - for AI Charts, if not defined will use last price
                    _smartStopLevel = null;
                    _smartTargetLevel = null;

                    // The last price is set before its annotation is drawn, and the chart is
                    // resized after the menu panel may have changed.
                    SetLastPrice(topListData.Price);
                    SetLastPriceAnnotation();

                    ResetEarningsNotification(topListData.EarningsDate);

                    SetChartPriorDayCloseFromLastPriceListener(topListData.LastPrice);
                    UpdatePnLLabelPanel();

                    ResizeChart();
                });
            }
            else
            {
                MiscHelper.BeginInvokeIfRequired(this, () =>
                {
                    ResetEarningsNotification(topListData.EarningsDate);
                    SetChartPriorDayCloseFromLastPriceListener(topListData.LastPrice);
                    UpdatePnLLabelPanel();
                });
            }
            // The full update is sent to the browser in both cases, on a pool thread queued from
            // the UI thread.
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                Task.Run(new Action(() =>
                {
                    _chartJSBridgeExcuteScript?.ExecuteSingleStockData(topListData);
                }));
            });
        }
    }

    /// <summary>
    /// earningsDate is a day count whose fractional part GetMarketStatus reads as the session. For
    /// values strictly between 0 and 7 the earnings menu is filled in and shown. Otherwise it is
    /// hidden, and that includes null, 0 and 7 or more. A negative value is kept as the past
    /// earnings date. displayText stays empty unless a notice is built, and it is sent to the
    /// browser in every case.
    /// </summary>
    void ResetEarningsNotification(double? earningsDate)
    {
        string displayText = string.Empty;
        if (earningsDate < 7 && earningsDate > 0)
        {
            RemoveEarningsAnnotations();
            // Truncation gives the whole days, so 0.25 gives ed 0, which is shown as "Today"
            // before market open, and 3.75 gives 3 days after market close.
            int ed = (int)Math.Truncate((double)earningsDate);

            if (ed == 0)
            {
                _MenuToolBar.EarningsMenu.UpdateText("EarningsDaysLabel", "Today");
                _MenuToolBar.EarningsMenu.UpdateText("EarningsFromNowOnLabel", GetMarketStatus(earningsDate.Value));
                _MenuToolBar.EarningsMenu.UpdateText("EarningsDateLabel", "");
                _MenuToolBar.EarningsMenu.UpdateText("EarningsMarketStatusLabel", "");
                displayText = $"<p>Earnings</p><b> Today </b><p>{GetMarketStatus(earningsDate.Value).Replace("market", "mkt")}</p>";
            }
            else
            {
                var localNow = ServerFormats.Now;
                // Moves source forward by a count of business days, skipping weekends. For
                // example, a Friday (DayOfWeek 5) with 1 gives dayOfWeek (5+6)%7 = 4, and then
                // AddDays(1 + (1+4)/5*2) = 3, which lands on Monday. A Monday with 2 gives
                // dayOfWeek 0 and AddDays(2), which lands on Wednesday.
                DateTime AddBusinessDays(DateTime source, int businessDays)
                {
                    int dayOfWeek = businessDays < 0 ? ((int)source.DayOfWeek - 12) % 7 : ((int)source.DayOfWeek + 6) % 7;
                    if (dayOfWeek == 6)
                        businessDays--;
                    else if (dayOfWeek == -6)
                        businessDays++;
                    return source.AddDays(businessDays + ((businessDays + dayOfWeek) / 5) * 2);
                }
                var earningsLocalDate = AddBusinessDays(localNow, ed);

                // The day count is zero-padded to two digits with the singular only for 1, so 1
                // gives "01 day" and 3 gives "03 days".
                _MenuToolBar.EarningsMenu.UpdateText("EarningsDaysLabel", $"{ed.ToString("00")}{(ed == 1 ? " day" : " days")}");
                _MenuToolBar.EarningsMenu.UpdateText("EarningsFromNowOnLabel", "from now on");
                _MenuToolBar.EarningsMenu.UpdateText("EarningsDateLabel", $"{earningsLocalDate.ToString("ddd MMM dd")}");
                _MenuToolBar.EarningsMenu.UpdateText("EarningsMarketStatusLabel", GetMarketStatus(earningsDate.Value));

                // The computed business date is converted to that day's market-open local time. It
                // is compared with tomorrow by day, month and year text only, so the time of day
                // doesn't matter.
                var earningsDateDelta = GuiEnvironment.GetMarketOpenLocalTime(earningsLocalDate);
                var nowDate = ServerFormats.Now;
                var tomorrowDate = nowDate.AddDays(1);

                if (earningsDateDelta.ToString("dd-MM-yyyy") == tomorrowDate.ToString("dd-MM-yyyy"))
                    displayText = $"<p>Earnings</p><b> Tomorrow </b><p>{GetMarketStatus(earningsDate.Value).Replace("market", "mkt")}</p>";
                else
                    displayText = $"<p>Earnings in</p><b> {ed.ToString("0")} {(ed > 1 ? "days" : "day")} </b> <p>on</p><b> {earningsDateDelta.ToString("ddd MM")}/{earningsDateDelta.ToString("dd")} </b><p>{GetMarketStatus(earningsDate.Value).Replace("market", "mkt")}</p>";
            }
            // The notification is resized after its labels have new text and before the menu is
            // shown.
            ResizeEarningsNotification();
            _MenuToolBar.EarningsMenu.Show();
        }
        else
        {
            _MenuToolBar.EarningsMenu.Hide();
            if (earningsDate < 0)
            {
                var localNow = ServerFormats.Now;
                DateTime AddBusinessDays(DateTime source, int businessDays)
                {
                    int dayOfWeek = businessDays < 0 ? ((int)source.DayOfWeek - 12) % 7 : ((int)source.DayOfWeek + 6) % 7;
                    if (dayOfWeek == 6)
                        businessDays--;
                    else if (dayOfWeek == -6)
                        businessDays++;
                    return source.AddDays(businessDays + ((businessDays + dayOfWeek) / 5) * 2);
                }
                // The whole-day part is rounded down, so -2.5 counts back 3 business days from now.
                _pastEarningsDate = AddBusinessDays(localNow, (int)Math.Floor((double)earningsDate));
                // The fractional part is kept in hundredths with its sign. For example, -2.25
                // gives -25 and -2.75 gives -75, in the same form that GetMarketStatus switches
                // on.
                _pastEarningsDateDecimal = (int)(((double)earningsDate - (int)earningsDate) * 100);
            }
        }

        // Sending an empty string when no notice applies lets the browser side clear a previous
        // notice.
        _chartJSBridgeExcuteScript?.ExecuteEarningNotificationData(displayText);
    }
    /// <summary>
    /// Reads the fraction of the day count in hundredths. For positive values, .25 means before the
    /// open, .50 during hours and .75 after the close. Negative values are mirrored, so -x.75 maps
    /// to before the open and -x.25 to after the close. Any other fraction, including a whole
    /// number, falls back to "during market hours".
    /// </summary>
    string GetMarketStatus(double ed)
    {
        int edDecimal = (int)(((double)ed - (int)ed) * 100);
        switch (edDecimal)
        {
            case -75:
            case 25:
                return "before market open";
            case -50:
            case 50:
                return "during market hours";
            case -25:
            case 75:
                return "after market close";
            default:
                return "during market hours";
        }
    }

    /// <summary>
    /// Shows the change-from-close figures, not position profit, in a control tagged "PnLLabel".
    /// The figures come from the trade-quote fields or the top-list fields, depending on the
    /// CHANGE_FROM_CLOSE_USE_TRADE_QUOTE setting. An existing control is updated in place. If there
    /// is none, one is created once and later calls reuse it through the tag lookup. Exceptions are
    /// caught and not rethrown.
    /// </summary>
    void UpdatePnLLabelPanel()
    {
        try
        {
            flowLayoutPanelMenuContainer.SuspendLayout();
            var isUseTrade = ChartGlobalSettings.Charts.BrowserCharts.CHANGE_FROM_CLOSE_USE_TRADE_QUOTE;
            var changeFromCloseDollars = isUseTrade
                ? _changeFromCloseDollarsFromTradeQuote
                : _changeFromCloseDollarsFromTopListRequest;
            var changeFromClosePercentage = isUseTrade
                ? _changeFromClosePercentageFromTradeQuote
                : _changeFromClosePercentageFromTopListRequest;

            // ToList takes a snapshot of the panel's controls, so the lookups below are not
            // affected by controls added during this call.
            var previousPnLLabel = flowLayoutPanelMenuContainer.Controls
                .OfType<Control>()
                .ToList();

            var currentPnLLabel = previousPnLLabel.FirstOrDefault(x => x.Tag != null && x.Tag.ToString().EqualsIgnoreCase("PnLLabel"))
                as CyleNia.TIProGUI.Charting.Controls.CurrentPosition.PnLDisplayControl;
            if (currentPnLLabel != null)
            {
                currentPnLLabel.SetDisplayText(changeFromCloseDollars, changeFromClosePercentage);
            }
            else
            {
                currentPnLLabel = new CyleNia.TIProGUI.Charting.Controls.CurrentPosition.PnLDisplayControl { Tag = "PnLLabel" };
                int positionCount = previousPnLLabel.Where(x => x.Tag != null && x.Tag.ToString().EqualsIgnoreCase("CurrentPosition")).Count();
                flowLayoutPanelMenuContainer.Controls.Add(currentPnLLabel);
                // The new control is last, at index Count-1. Moving it to Count - positionCount -
                // 1 puts it before the last positionCount controls. For example, 6 controls with 2
                // counted gives index 3.
                if (positionCount > 0)
                    flowLayoutPanelMenuContainer.Controls.SetChildIndex(currentPnLLabel, flowLayoutPanelMenuContainer.Controls.Count - positionCount - 1);

                currentPnLLabel.SetDisplayText(changeFromCloseDollars, changeFromClosePercentage);
            }
            flowLayoutPanelMenuContainer.ResumeLayout();
            // The browser is updated after ResumeLayout, with the same control that was just
            // filled.
            UpdatePnlBrowser(currentPnLLabel);
        }
        catch (Exception ex)
        {
            var stackTrace = ex.StackTrace; //to consume variable
        }
    }
    /// <summary>
    /// Skipped entirely in AdvancedOEPPopoutMode. The null checks run inside the pool task, so a
    /// bridge that is not yet set up drops the update instead of failing.
    /// </summary>
    void UpdatePnlBrowser(CyleNia.TIProGUI.Charting.Controls.CurrentPosition.PnLDisplayControl pnLDisplayControl)
    {
        if (AdvancedOEPPopoutMode)
            return;
        MiscHelper.BeginInvokeIfRequired(this, delegate
        {
            Task.Run(new Action(() =>
            {
                if (_chartJSBridgeExcuteScript == null || pnLDisplayControl == null)
                    return;
                _chartJSBridgeExcuteScript.ExecutePnLData(pnLDisplayControl);
            }));
        });
    }

    /// <summary>
    /// Keeps one CurrentPositionDisplayControl per GuiEnvironment position for _symbol, tagged
    /// CurrentPosition_{symbol}_{index}. Controls for other symbols are removed first. Matching
    /// controls are reused or created and then refreshed. Any index beyond the current position
    /// count is removed at the end. Exceptions are caught and not rethrown.
    /// </summary>
    void UpdateCurrentPositionLabelPanel()
    {
        try
        {
            flowLayoutPanelMenuContainer.SuspendLayout();
            var previousPositionsControls = flowLayoutPanelMenuContainer.Controls
                .OfType<Control>()
                .ToList();
            // This query runs lazily over the ToList snapshot, not over the live Controls
            // collection, so removing controls inside the loop is allowed.
            var previousPositions = previousPositionsControls
                .Where(x => x.Tag != null && x.Tag.ToString().StartWithIgnoreCase("CurrentPosition_"));
            foreach (Control position in previousPositions)
                if (!position.Tag.ToString().StartWithIgnoreCase($"CurrentPosition_{_symbol}"))
                    flowLayoutPanelMenuContainer.Controls.Remove(position);

            List<RowData> positions = GuiEnvironment.CurrentPositions
                .Where(x => x.GetAsString("Symbol", "").EqualsIgnoreCase(_symbol))
                .ToList();
            // Track currently active position account keys to remove the stale ones
            var activePositionTags = new List<string>();

            for (int i = 0; i < positions.Count; i++)
            {
                string key = $"CurrentPosition_{_symbol}_{i}";
                activePositionTags.Add(key);

                var shares = positions[i].GetAsDouble("Shares", 0);
                var averageCost = positions[i].GetAsDouble("AverageCost", 0);
                var unrealizedProfit = positions[i].GetAsDouble("UnrealizedProfit", 0);
                var todayProfit = positions[i].GetAsDouble("TodayProfit", 0);
                bool isSharesNull = shares == 0;
                double profit;
                // A zero share count shows the day's profit. This is passed on as isSharesNull so
                // the control can show a flat position.
                if (isSharesNull)
                {
                    profit = todayProfit;
                }
                else
                {
                    // For example, 100 shares, a last price of 10.50 and an average cost of 10.00
                    // give 50. A non-zero UnrealizedProfit from the row takes precedence. A
                    // missing _lastPrice counts as 0.
                    double calculatedProfit = (shares * _lastPrice.GetValueOrDefault(0)) - (shares * averageCost);
                    if (unrealizedProfit != 0)
                        profit = unrealizedProfit;
                    else
                        profit = calculatedProfit;
                }

                var currentPositionLabel = previousPositionsControls
                    .FirstOrDefault(x => x.Tag != null && x.Tag.ToString().EqualsIgnoreCase(key)) as CyleNia.TIProGUI.Charting.Controls.CurrentPosition.CurrentPositionDisplayControl;

                if (currentPositionLabel == null)
                {
                    currentPositionLabel = new CyleNia.TIProGUI.Charting.Controls.CurrentPosition.CurrentPositionDisplayControl { Tag = key };
                    flowLayoutPanelMenuContainer.Controls.Add(currentPositionLabel);
                }
                currentPositionLabel.SetDisplayText(shares, averageCost, profit, isSharesNull);
            }

            // Deal with the leftovers of gotten removed from GuiEnvironment.CurrentPosition
            var controls = previousPositionsControls.Where(x => x.Tag != null &&
                x.Tag.ToString().StartWithIgnoreCase("CurrentPosition_"));

            // Tags come from loop indexes, so if there were three positions and now there are two,
            // the control ending in _2 is removed here.
            foreach (Control control in controls)
            {
                if (!activePositionTags.Any(x => control.Tag.ToString().EqualsIgnoreCase(x)))
                    flowLayoutPanelMenuContainer.Controls.Remove(control);
            }
            flowLayoutPanelMenuContainer.ResumeLayout();
        }
        catch (Exception ex)
        {
            var stackTrace = ex.StackTrace;
        }
    }
    /// <summary>
    /// Sends one view model per position in _symbol to the browser chart, and is skipped in
    /// PrimitiveMode. Net shares traded today per account are cached in _cachedNetSharesByAccount
    /// and rebuilt only when GuiEnvironment.CurrentExecutionsVersion differs from
    /// _cachedExecutionsVersion. Exceptions are caught and not rethrown.
    /// </summary>
    void UpdateCurrentPositionBrowserChart()
    {
        try
        {
            if (PrimitiveMode)
                return;
            int currentVersion = GuiEnvironment.CurrentExecutionsVersion;
            bool cacheHit = currentVersion == _cachedExecutionsVersion;
            ChartPerfLog.Log(this, $"Performance Fix 4 - ExecCache: symbol={_symbol}, cached={_cachedExecutionsVersion}, current={currentVersion}, {(cacheHit ? "HIT" : "MISS")}");
            if (!cacheHit)
            {
                // The hit and miss counters are updated with Interlocked, so increments from
                // different threads are not lost.
                Interlocked.Increment(ref _execCacheMisses);
                _cachedNetSharesByAccount.Clear();
                int symbolExecutionCount = 0;
                foreach (var execution in GuiEnvironment.CurrentExecutions
                    .Where(x => CommonAlertFields.GetSymbol(x, "") == _symbol))
                {
                    symbolExecutionCount++;
                    string account = execution.GetAsString("AccountName", "");
                    double shares = execution.GetAsDouble("Shares", 0);
                    bool isBuy = execution.GetAsBool("IsBuy") ?? false;
                    if (!_cachedNetSharesByAccount.ContainsKey(account))
                        _cachedNetSharesByAccount[account] = 0;
                    // Buys add shares and anything else subtracts them, and a missing IsBuy counts
                    // as a sell. For example, a buy of 100 and a sell of 40 on one account give
                    // 60. Executions with no AccountName are grouped under an empty key.
                    _cachedNetSharesByAccount[account] += isBuy ? shares : -shares;
                }
                // The version is stored only after the rebuild finishes, so an exception part-way
                // through leaves the cache marked stale for the next call.
                _cachedExecutionsVersion = currentVersion;
                ChartPerfLog.Log(this, $"Performance Fix 4 - Cache REBUILD: found {symbolExecutionCount} executions for {_symbol}");
            }
            else
            {
                Interlocked.Increment(ref _execCacheHits);
            }
            var positionVm = new List<CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.CurrentPositionViewModel>();
            List<RowData> positions = GuiEnvironment.CurrentPositions
                .Where(x => x.GetAsString("Symbol", "").EqualsIgnoreCase(_symbol))
                .ToList();
            var activePositionTags = new List<string>();
            for (int i = 0; i < positions.Count; i++)
            {
                string key = $"CurrentPosition_{_symbol}_{i}";
                activePositionTags.Add(key);
                string account = positions[i].GetAsString("Account", "");
                string symbol = positions[i].GetAsString("Symbol", "");
                double shares = positions[i].GetAsDouble("Shares", 0);
                // This view uses the row's own Last price, unlike the label panel, which uses
                // _lastPrice.
                double lastPrice = positions[i].GetAsDouble("Last", 0);
                double average = positions[i].GetAsDouble("AverageCost", 0);
                double todayProfit = positions[i].GetAsDouble("TodayProfit", 0);
                double unrealizedProfit = positions[i].GetAsDouble("UnrealizedProfit", 0);
                double netShareTradedToday = 0;
                if (_cachedNetSharesByAccount.ContainsKey(account))
                    netShareTradedToday = _cachedNetSharesByAccount[account];
                // The account is matched by DisplayName. With no match the view model gets id 0
                // and an empty name.
                var chartAccount = GuiEnvironment.ChartTradeAccounts.FirstOrDefault(x => x.DisplayName == account);

                positionVm.Add(new CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.CurrentPositionViewModel
                {
                    AccountId = chartAccount?.UserAccountId ?? 0,
                    AccountName = chartAccount?.PrivacyName ?? string.Empty,
                    AverageCost = average,
                    LastPrice = lastPrice,
                    Symbol = symbol,
                    Shares = shares,
                    NetSharesTradedToday = netShareTradedToday,
                    RealizedProfitLoss = todayProfit,
                    UnrealizedProfit = unrealizedProfit
                });
            }
            UpdateCurrentPositionViewModelBrowser(positionVm);
        }
        catch (Exception ex)
        {
            var stackTrace = ex.StackTrace;
        }
    }

    /// <summary>
    /// Queues the list for the JavaScript bridge on a pool thread. A null bridge or a null list
    /// drops the update.
    /// </summary>
    void UpdateCurrentPositionViewModelBrowser(List<CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.CurrentPositionViewModel> currentPositions)
    {
        MiscHelper.BeginInvokeIfRequired(this, delegate
        {
            Task.Run(new Action(() =>
            {
                if (_chartJSBridgeExcuteScript == null || currentPositions == null)
                    return;
                _chartJSBridgeExcuteScript.ExecuteCurrentPositionViewModels(currentPositions);
                ChartPerfLog.Log(this, $"Charts: UpdateCurrentPosition length = " + currentPositions.Count);
            }));
        });
    }


    /// <summary>
    /// Sends a one-shot, non-streaming request for the SmartStopD column, and the response is
    /// delivered to this form as the TopListRequest.Listener. Any pending smart stop request is
    /// cancelled first. The cached smart stop, last price and the last-price wait flag are cleared
    /// so that values from before the request are not reused.
    /// </summary>
    void RequestSmartStop()
    {
        if (_smartStopRequestToken != null)
        {
            _smartStopRequestToken.Cancel();
            _smartStopRequestToken = null;
        }
        _smartStop = null;
        _lastPrice = null;
        _waitingForLastPrice = false;

        // reset smart stop price levels to null each time - for AI Charts, if not defined will use last price
        _smartStopLevel = null;
        _smartTargetLevel = null;

        TopListRequest topListRequest = new TopListRequest();

        topListRequest.SingleSymbol = Symbol;
        topListRequest.Streaming = false;
        topListRequest.OutsideMarketHours = true;

        topListRequest.AddExtraColumn("SmartStopD");   // [SmartStopD]

        _smartStopRequestToken = topListRequest.Send(_connectionMaster.SendManager, this, Symbol);
    }
    #region IAcceptSymbolLinking Members

    /// <summary>
    /// Reports the chart's current symbol to the symbol-linking system.
    /// </summary>
    string IAcceptSymbolLinking.CurrentSymbol()
    {
        return _symbol;
    }

    /// <summary>
    /// Exposes _linkChannel directly. Setting it here does not call SetLinkChannel, unlike
    /// ISymbolLinkingChannel.SetLinkChannel.
    /// </summary>
    string IAcceptSymbolLinking.LinkChannel
    {
        get { return _linkChannel; }
        set { _linkChannel = value; }
    }

    /// <summary>
    /// Exposes _linkingEnabled without side effects.
    /// </summary>
    bool IAcceptSymbolLinking.LinkEnabled
    {
        get { return _linkingEnabled; }
        set { _linkingEnabled = value; }
    }
    #endregion

    #region ISymbolLinkingChannel Members

    /// <summary>
    /// Routes the interface call to the form's own SetLinkChannel.
    /// </summary>
    void ISymbolLinkingChannel.SetLinkChannel(string linkChannel)
    {
        SetLinkChannel(linkChannel);
    }
    #endregion
}
