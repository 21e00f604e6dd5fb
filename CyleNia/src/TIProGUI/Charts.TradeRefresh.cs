/*
 * Ties a charting form to symbol-linking channels, opens it on a symbol taken from an alert or
 * trade row, and pushes position, executions, orders, rejection messages and smart stop lines to
 * either the WinForms chart or the browser chart bridge. DoOpenChart sets the shared fields
 * (_tradeData, _tradeDataAccount, _moneyMachineRunning, annotations) and then calls DisplayChart,
 * which reads them. The public Refresh methods can be called from any thread and marshal their
 * work onto the UI thread. RefreshPositionPnL and RefreshBrowserChartTradeData also merge bursts
 * of requests, through a pending flag and a 250 ms debounce timer.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using Color = System.Drawing.Color;
using Cursor = System.Windows.Forms.Cursor;
using Label = System.Windows.Forms.Label;
using Point = System.Windows.Forms.DataVisualization.Charting.DataPoint;
using Serialization = System.Runtime.Serialization;
using TextBox = System.Windows.Forms.TextBox;
namespace CyleNia.TIProGUI
{
    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, CyleNia.ZenbeLio.TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {
        #region link management
        private void SetLinkChannel(String linkChannel)
        {
            // The field is stored before the menu loop because SetLinkChannelIcon reads it. The
            // loop leaves at most the entries whose text equals the channel checked; an unknown
            // channel unchecks every entry.
            _linkChannel = linkChannel;
            foreach (ToolStripMenuItem toolStripItem in _toolStripMenuItemSymbolLinking.DropDownItems)
            {
                if (toolStripItem.Text == _linkChannel)
                {
                    toolStripItem.Checked = true;
                }
                else
                {
                    toolStripItem.Checked = false;
                }
            }
            SetLinkChannelIcon();
        }
        private void SetLinkChannelIcon()
        {
            // With linking turned off, the icon shows the fixed "GREY" channel instead of the
            // stored one, so the stored channel survives for when linking is re-enabled.
            if (_linkingEnabled)
            {
                SymbolLinkingChannelsHelper.SetFormIcon(this, "CH", _linkChannel);
            }
            else
            {
                SymbolLinkingChannelsHelper.SetFormIcon(this, "CH", "GREY");
            }
        }

        string ISymbolLinkingChannel.GetLinkChannel()
        {
            return _linkChannel;
        }
        /// <summary>
        /// Ignores null rows and rows whose symbol is empty; otherwise drops the support and
        /// resistance lines drawn for the old symbol before assigning the new one through the
        /// Symbol property.
        /// </summary>
        public void SetSymbol(RowData rowData)
        {
            if (rowData == null)
            {
                return;
            }

            string symb = CommonAlertFields.GetSymbol(rowData, "");
            if (symb == "")
            {
                return;
            }
            _supportResistanceLines.Clear();
            Symbol = symb;
        }
        #endregion

        #region other external connections
        /// <summary>
        /// Shows the form and resets the money-machine flag and trade account first, so that values
        /// from a previous open never carry over. It then derives the alert annotation, any
        /// resistance line and the trade to draw from the row, and calls DisplayChart last, once
        /// all of these fields are set.
        /// </summary>
        public void DoOpenChart(RowData rowData)
        {
            Show();
            _moneyMachineRunning = false;
            _tradeDataAccount = string.Empty;

            if (null != rowData) 
            {
                SetSymbol(rowData);
                DateTime? time = CommonAlertFields.GetTime(rowData);

                // IS_TRADE counts as a trade only when it reads as exactly 1; a missing field
                // defaults to 0, so the row is then not a trade.
                bool isTrade = 1 == rowData.GetAsDouble("IS_TRADE", 0);
                var positiveTrade = true;

                // Trade rows have no alert time, so EntryTime stands in for it. Only an explicit
                // IsLong of false marks the annotation as negative; a missing IsLong keeps it
                // positive.
                if (!time.HasValue && isTrade)
                {
                    time = (DateTime?)rowData.GetAsObject("EntryTime");
                    var isLong = rowData.GetAsBool("IsLong");
                    if (isLong != null && !isLong.Value)
                    {
                        positiveTrade = false;
                    }
                }
                if (time != null)
                {
                    _alertAnnotation = new TIAnnotation(
                        time.Value, _descriptionFormatter.FormatAltDescription(rowData), 
                        0, positiveTrade, false);

                    string alertCode = CommonAlertFields.GetAlertType(rowData, string.Empty);
                    string encodedString = rowData.GetAsString(CommonAlertFields.ALT_DESCRIPTION, "");

                    // For resistance alerts, the encoded description carries the level under "p"
                    // and a date under "mdy". A line is added only when the date parses and the
                    // price is non-zero. For example, "p" of 12.5 with a readable date draws a
                    // line at 12.5 from that date to the alert time.
                    if (IsResistanceAlertCode(alertCode))
                    {
                        var descriptionDict = DescriptionFormatter.ParseEncodedDescription(encodedString);
                        double resistancePrice = 0;
                        ServerFormats.TryParse(descriptionDict["p"], out resistancePrice);

                        DateTime? descrTime = GetAltDescriptionDateTime(descriptionDict["mdy"]);
                        if (descrTime.HasValue && resistancePrice != 0 && time != null)
                        {
                            AddResistanceLine(descrTime.Value, resistancePrice, time.Value);
                        }
                    }
                }
                // Old TRADE series are removed before _tradeData is replaced, so a previous
                // trade's drawing is not left on the chart.
                InitializeTradeSeries();
                if (isTrade)
                {
                    _tradeData = rowData;
                    _tradeDataAccount = _tradeData.GetAsString("Account", "");
                }
                else if (HasAiTrade(CommonAlertFields.GetSymbol(rowData, "")))
                {
                    _tradeData = GetCurrentAiTrade(CommonAlertFields.GetSymbol(rowData, ""));
                }
                else
                {
                    _tradeData = null;
                    if (!String.IsNullOrEmpty(rowData.GetAsString("OrderId", "")))
                        _tradeDataAccount = rowData.GetAsString("Account", "");
                }
            }
            // A running money machine overrides the account chosen above with the chart trade
            // account whose UserAccountId matches. If no account matches, the earlier value stays,
            // but the running flag is still set.
            var moneyMachineState = GuiEnvironment.GetRuningMoneyMachine?.Invoke();
            if (moneyMachineState != null && moneyMachineState.AutoTradingRunning)
            {
                _moneyMachineRunning = moneyMachineState.AutoTradingRunning;
                var chartTradeAccount = GuiEnvironment.ChartTradeAccounts
                    .FirstOrDefault(x => x.UserAccountId == moneyMachineState.UserAccountId);
                if (chartTradeAccount != null)
                {
                    _tradeDataAccount = chartTradeAccount.Name;
                }
            }

            DisplayChart();

        }

        /// <summary>
        /// With nextSupportResistance true, the constant-resistance code list is used instead of
        /// the ordinary one. The match ignores case, so "abc" matches "ABC"; a null or unknown code
        /// matches nothing.
        /// </summary>
        private static bool IsResistanceAlertCode(string alertCode, bool nextSupportResistance = false)
        {
            var alertCodes = new List<string>();
            if (nextSupportResistance)
            {
                alertCodes = ChartGlobalSettings.Charts.BrowserCharts.ALERT_CODE_FOR_CONSTANT_RESISTANCES;
            }
            else
            {
                alertCodes = ChartGlobalSettings.Charts.BrowserCharts.ALERT_CODES_IS_RESISTANCES;
            }
            return alertCodes.Any(c => c.EqualsIgnoreCase(alertCode));
        }

        /// <summary>
        /// Mirrors IsResistanceAlertCode, choosing between the constant-support and ordinary
        /// support code lists.
        /// </summary>
        private static bool IsSupportAlertCode(string alertCode, bool nextSupportResistance = false)
        {
            var alertCodes = new List<string>();
            if (nextSupportResistance)
            {
                alertCodes = ChartGlobalSettings.Charts.BrowserCharts.ALERT_CODE_FOR_CONSTANT_SUPPORTS;
            }
            else
            {
                alertCodes = ChartGlobalSettings.Charts.BrowserCharts.ALERT_CODES_IS_SUPPORTS;
            }
            return alertCodes.Any(c => c.EqualsIgnoreCase(alertCode));
        }

        /// <summary>
        /// The trade collection is copied with ToList before filtering, so the query works on a
        /// snapshot of GuiEnvironment.CurrentAiTrades.
        /// </summary>
        private bool HasAiTrade(string symbol) =>
            GuiEnvironment.CurrentAiTrades.ToList()
                .Where(x => CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(x, "") == symbol).Count() > 0;

        /// <summary>
        /// Returns null when the symbol has no AI trade; otherwise it returns the first element
        /// after sorting by descending entry time.
        /// </summary>
        private RowData GetCurrentAiTrade(string symbol)
        {
            var aiTradesForSymbol = GuiEnvironment.CurrentAiTrades.ToList()
                .Where(x => CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(x, "") == symbol);

            if (aiTradesForSymbol.Count() > 0)
            {
                return aiTradesForSymbol
                    .OrderByDescending(x => (DateTime?)x.GetAsObject("ExitTime"))
                    .OrderByDescending(x => (DateTime?)x.GetAsObject("EntryTime"))
                    .First();
            }

            return null;
        }

        /// <summary>
        /// A bar counts as inside the trade when it starts strictly after entry and, if the trade
        /// has exited, no later than the exit. With entry 10:00 and exit 10:30, a bar starting at
        /// 10:00 gives false, one at 10:30 gives true and one at 10:31 gives false. An open trade
        /// includes every bar after entry.
        /// </summary>
        private bool BarIsDuringTrade(RowData tradeData, TIDataPoint pricePoint)
        {
            var exitTime = (DateTime?)_tradeData.GetAsObject("ExitTime");
            var entryTime = (DateTime)_tradeData.GetAsObject("EntryTime");

            if (pricePoint.Start > entryTime)
            {
                if (!exitTime.HasValue)
                {
                    return true;
                }
                else
                {
                    if (exitTime.Value < pricePoint.Start)
                    {
                        return false;
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Public method that allows anyone to request a refresh of the chart. Should be clearer what it is doing. 
        /// Looking at the code it is the equivelant as hitting the refresh button
        /// </summary>
        public void RefreshChart()
        {
            // Logs the calling stack, starting at frame 1 so RefreshChart's own frame is left out.
            // File line numbers appear only when debug symbols supply them.
            System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine($"[RefreshChart FULL] Symbol={_symbol}, Time={DateTime.Now:HH:mm:ss.fff}");
            sb.AppendLine("  Call Stack:");
            for (int i = 1; i < Math.Min(st.FrameCount, 8); i++) // Show first 8 callers
            {
                var frame = st.GetFrame(i);
                var method = frame.GetMethod();
                var className = method.DeclaringType?.Name ?? "?";
                int line = frame.GetFileLineNumber();
                if (line > 0)
                    sb.AppendLine($"    {i}. {className}.{method.Name}() :line {line}");
                else
                    sb.AppendLine($"    {i}. {className}.{method.Name}()");
            }
            ChartPerfLog.Log(this, sb.ToString());
            // The start time is taken before queuing, so the logged duration includes the time
            // spent waiting for the UI thread.
            DateTime startTime = DateTime.Now;

            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                // The trade data step only arms the debounce timer, so the drawing it triggers
                // happens after this delegate has finished and is not part of the logged duration.
                RefreshBrowserChartTradeData();
                HandleRecentOrderRejectionErrorMessage();
                ResizeChart();

                double durationMs = (DateTime.Now - startTime).TotalMilliseconds;
                ChartPerfLog.Log(this, $"[RefreshChart FULL] Symbol={_symbol} COMPLETED in {durationMs:F1}ms");
            });
        }
        public void RefreshPositionPnL()
        {
            ChartPerfLog.Log(this, $"Performance Fix 5 - RefreshPositionPnL");

            // Without the browser interface, only the WinForms position label panel is refreshed
            // on the UI thread.
            if (!_useBrowserInterface)
            {
                MiscHelper.BeginInvokeIfRequired(this, delegate
                {
                    UpdateCurrentPositionLabelPanel();
                });
                return;
            }

            if (_chartJSBridgeExcuteScript == null)
            {
                return;
            }

            // At most one delegate is queued at a time; further requests fold
            // into the pending one. The position data is read on the UI thread
            // when the delegate runs.
            if (_pnlUpdatePending)
            {
                ChartPerfLog.Log(this, "Performance Fix 22 - RefreshPositionPnL COALESCED (pending delegate already queued)");
                return;
            }
            _pnlUpdatePending = true;
            ChartPerfLog.Log(this, "Performance Fix 22 - RefreshPositionPnL QUEUED");
            // If the handle is missing or the form is disposed, BeginInvoke cannot be used, so the
            // flag is reset right away. Otherwise a later call would be folded into a delegate
            // that never runs.
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    // The flag is cleared before the update runs, so a request that arrives during
                    // the update queues a fresh delegate rather than being lost.
                    _pnlUpdatePending = false;
                    UpdateCurrentPositionBrowserChart();
                }));
            }
            else
            {
                _pnlUpdatePending = false;
            }
        }
        public void RefreshOrders()
        {
            if (!_useBrowserInterface || _chartJSBridgeExcuteScript == null)
                return;

            ChartPerfLog.Log(this, $"Performance Fix 5 - RefreshOrders");
            // Interlocked keeps the call counter exact when RefreshOrders is entered from several
            // threads.
            Interlocked.Increment(ref _refreshOrdersCalls);
            DateTime startTime = DateTime.Now;

            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                try
                {
                    // _browserHasDrawnOrders records whether the browser currently shows any
                    // orders. An empty list is then sent only once, when drawing is no longer
                    // needed, and not on every refresh.
                    if (NeedsToDrawTradeData())
                    {
                        var currentOrders = GuiEnvironment.CurrentOrders
                            .Where(x => CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(x, "") == _symbol)
                            .ToList();
                        DrawOrders(currentOrders);
                        _browserHasDrawnOrders = currentOrders.Count > 0;
                    }
                    else if (_browserHasDrawnOrders)
                    {
                        DrawOrders(new List<RowData>());
                        _browserHasDrawnOrders = false;
                    }

                    HandleRecentOrderRejectionErrorMessage();

                    double durationMs = (DateTime.Now - startTime).TotalMilliseconds;
                    ChartPerfLog.Log(this, $"[RefreshOrders] Symbol={_symbol} COMPLETED in {durationMs:F1}ms");
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Unlike RefreshOrders, this refreshes the position first, whether or not trade data is
        /// drawn, then executions and orders for the current symbol.
        /// </summary>
        public void RefreshTradeData()
        {
            ChartPerfLog.Log(this, $"Performance Fix 5 - RefreshTradeData");

            if (!_useBrowserInterface || _chartJSBridgeExcuteScript == null)
                return;
            Interlocked.Increment(ref _refreshTradeDataCalls);
            DateTime startTime = DateTime.Now;

            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                try
                {
                    UpdateCurrentPositionBrowserChart();

                    if (NeedsToDrawTradeData())
                    {
                        var currentExecutions = GuiEnvironment.CurrentExecutions
                            .Where(x => CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(x, "") == _symbol)
                            .ToList();

                        var currentOrders = GuiEnvironment.CurrentOrders
                            .Where(x => CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(x, "") == _symbol)
                            .ToList();

                        // Executions are sent only when some exist, while orders are always sent,
                        // so an empty order list clears orders already drawn in the browser.
                        if (currentExecutions.Count > 0)
                            DrawExecutions(currentExecutions);

                        DrawOrders(currentOrders);
                    }

                    HandleRecentOrderRejectionErrorMessage();

                    double durationMs = (DateTime.Now - startTime).TotalMilliseconds;
                    ChartPerfLog.Log(this, $"[RefreshTradeData] Symbol={_symbol} COMPLETED in {durationMs:F1}ms");
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Pushes the current position, executions and orders for the symbol
        /// to the browser chart after the broker connection was lost.
        /// </summary>
        public void ClearBrowserTradeDataOnBrokerDisconnected()
        {
            // Unlike the other refresh paths, this does not check NeedsToDrawTradeData. It sends
            // executions and orders even when the lists are empty, so the browser drops markers
            // that no longer have data behind them.
            if (!_useBrowserInterface || _chartJSBridgeExcuteScript == null)
                return;

            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                try
                {
                    var currentExecutions = GuiEnvironment.CurrentExecutions
                        .Where(x => CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(x, "") == _symbol)
                        .ToList();
                    var currentOrders = GuiEnvironment.CurrentOrders
                        .Where(x => CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(x, "") == _symbol)
                        .ToList();

                    UpdateCurrentPositionBrowserChart();
                    DrawExecutions(currentExecutions);
                    DrawOrders(currentOrders);
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Debounces trade data updates: the first request within a window sets the pending flag
        /// and arms a 250 ms one-shot timer, and later requests return while the flag is set. The
        /// lock makes test-and-set atomic across threads.
        /// </summary>
        private void RefreshBrowserChartTradeData()
        {
            if (!_useBrowserInterface || _chartJSBridgeExcuteScript == null)
                return;

            lock (_browserTradeDataLock)
            {
                if (_browserTradeDataPending)
                    return;
                _browserTradeDataPending = true;
            }

            if (_browserTradeDataDebounceTimer == null)
            {
                // Debounce timer; its callback runs on a thread-pool thread.
                _browserTradeDataDebounceTimer = new System.Threading.Timer(_ => ExecuteBrowserTradeDataUpdate(), null, 250, Timeout.Infinite);
            }
            else
            {
                // Change rearms the existing timer for one more 250 ms shot instead of creating a
                // new timer on every request.
                _browserTradeDataDebounceTimer.Change(250, Timeout.Infinite);
            }
        }

        private void ExecuteBrowserTradeDataUpdate()
        {
            // The pending flag is cleared before the UI work is queued, so a request that arrives
            // during drawing starts a new debounce window.
            lock (_browserTradeDataLock)
            {
                _browserTradeDataPending = false;
            }

            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                try
                {
                    UpdateCurrentPositionBrowserChart();
                    if (NeedsToDrawTradeData())
                    {
                        // The global lists are copied with ToList before filtering, so the query
                        // runs over a snapshot.
                        var currentExecutions = GuiEnvironment.CurrentExecutions.ToList()
                            .Where(x => CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(x, "") == _symbol)
                            .ToList();

                        var currentOrders = GuiEnvironment.CurrentOrders.ToList()
                            .Where(x => CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(x, "") == _symbol)
                            .ToList();

                        if (currentExecutions.Count > 0)
                            DrawExecutions(currentExecutions);

                        DrawOrders(currentOrders);
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Shows the rejection message of the newest order once per distinct
        /// rejection, when it belongs to this chart's symbol.
        /// </summary>
        private void HandleRecentOrderRejectionErrorMessage()
        {
            ChartPerfLog.Log(this, "Performance Fix 8 - HandleRecentOrderRejectionErrorMessage for " + Symbol);
            // In advanced OEP popout mode, rejection messages are never shown from this chart.
            if (AdvancedOEPPopoutMode)
            {
                return;
            }

            // The check runs at most once per version of the global order list. Repeated refreshes
            // with an unchanged version skip the scan over every order.
            int currentVersion = GuiEnvironment.CurrentOrdersVersion;
            if (currentVersion == _lastRejectionCheckOrdersVersion)
            {
                return;
            }
            _lastRejectionCheckOrdersVersion = currentVersion;

            List<RowData> orders = GuiEnvironment.CurrentOrders;
            if (orders == null || orders.Count == 0)
            {
                return;
            }

            // Find the most recently created order, across the whole account.
            RowData newestOrder = null;
            DateTime newestCreated = DateTime.MinValue;
            // Orders without a Created value are skipped. If none has one, newestOrder stays null
            // and shouldShow ends up false.
            foreach (RowData order in orders)
            {
                DateTime? created = order.GetAsDateTime("Created");
                if (created != null && created.Value > newestCreated)
                {
                    newestCreated = created.Value;
                    newestOrder = order;
                }
            }

            DateTime now = DateTime.Now;
            string errorReason = newestOrder?.GetAsString("ErrorReason", "");
            string localOrderId = newestOrder?.GetAsString("LocalOrderId", "");
            string symbol = newestOrder == null ? null : CommonAlertFields.GetSymbol(newestOrder, "");
            string statusValue = newestOrder?.GetAsString("Status", "");

            // "Recent" means created at most one minute before now. For example, an order created
            // 45 seconds ago gives 0.75 minutes and passes, while one created 90 seconds ago gives
            // 1.5 and does not.
            bool isRecent = (newestOrder != null)
                && newestOrder.GetAsDateTime("Created") != null
                && (now - newestOrder.GetAsDateTime("Created").Value).TotalMinutes <= 1;

            // All five conditions must hold. Comparing against lastOrderRejectionOrderId makes
            // each rejected order show its message once, even when the order version changes
            // again.
            bool shouldShow = isRecent
                && symbol.EqualsIgnoreCase(_symbol)
                && localOrderId != lastOrderRejectionOrderId
                && statusValue.EqualsIgnoreCase("Rejected")
                && !string.IsNullOrEmpty(errorReason);

            if (shouldShow)
            {
                lastOrderRejectionOrderId = localOrderId;
                _chartJSBridgeExcuteScript?.ExecuteOrderRejectionMessage(errorReason);
            }
        }


        /// <summary>
        /// Matching series are collected first and removed afterwards, because removing from
        /// _extraSeries inside the indexed loop would shift the indices. Each series is taken off
        /// the chart if present, and its points are cleared.
        /// </summary>
        private void InitializeTradeSeries()
        {
            List<Series> toDelete = new List<Series>();

            for (int i = 0; i < _extraSeries.Count; i++)
            {
                if ((string)_extraSeries[i].Tag == "TRADE")
                {
                    toDelete.Add(_extraSeries[i]);
                }
            }

            foreach (var series in toDelete)
            {
                if (chart1.Series.Contains(series))
                {
                    chart1.Series.Remove(series);
                }
                series.Points.Clear();
                _extraSeries.Remove(series);
            }
        }

        private void AddSmartStopLines()
        {
            // Existing smart stop annotations, gradients and browser lines are removed on every
            // call, so returning early in comparison or popout mode leaves no smart levels drawn.
            RemoveSmartStopAnnotations();
            if (IsComparisonPercentageMode() || AdvancedOEPPopoutMode)
            {
                return;
            }
            if (_smartStop.HasValue && _showSmartRiskLevels)
            {
                // Without a last price, nothing is drawn and _waitingForLastPrice records that the
                // lines are still owed.
                if (_lastPrice != null)
                {
                    _waitingForLastPrice = false;
                    double smartStopLevel = GetSmartStopLevel();
                    double smartTargetLevel = GetSmartTargetLevel();
                    // A synthetic trade row is built from the smart levels so the same trade
                    // background drawing used for real trades can shade the risk and reward zones.
                    RowData trade = new RowData();
                    trade.Data.Add("IS_TRADE", "1");
                    trade.Data.Add("IsLong", _isSmartRiskLevelsLong);
                    double smartEntry = GetCachedEntryPrice(_smartStop.Value, _smartStopLevel.Value);
                    // For short levels, the entry comes from the negated smart stop value, which
                    // places the cached entry on the other side of the stop level.
                    if (!_isSmartRiskLevelsLong)
                    {
                        smartEntry = GetCachedEntryPrice(-_smartStop.Value, _smartStopLevel.Value);
                    }
                    trade.Data.Add("EntryPrice", smartEntry);
                    trade.Data.Add("EntryTime", GetSmartStopTradeEntryTime());
                    trade.Data.Add("StopPrice", _smartStopLevel.Value);
                    trade.Data.Add("TargetPrice", _smartTargetLevel.Value);

                    if (!InHistoryMode())
                    {
                        DrawTradeBackground(trade, true);
                    }

                    _smartStopLine.Name = "SmartStop-Line";
                    Color smartStopColor = Color.FromArgb(75, 255, 0, 0);
                    AddLineForTrade(
                        new RowData(), smartStopLevel, smartStopColor, _smartStopLine, ChartDashStyle.Dash, 1, 0
                    );
                    
                    _smartStopLine.ToolTip = "Smart Stop level for " + Symbol + ": " + smartStopLevel.ToString(GetPriceFormat(smartStopLevel));
                    



                    _smartStopTextAnnotation.Name = "SmartStop-Text";
                    AddSubtleTextAnnotation(_smartStopTextAnnotation, "SMART STOP", null, smartStopLevel, Color.Black,
                        _subtleAnnotationColor, smartStopColor, _subtleAnnotationMagnifier);

                    // Each annotation is inserted only if none of that name is present, and at
                    // index 0. Because the line is inserted after its text, the line ends up at
                    // the front of the collection.
                    if (chart1.Annotations.FindByName(_smartStopTextAnnotation.Name) == null)
                    {
                        chart1.Annotations.Insert(0, _smartStopTextAnnotation);
                    }

                    if (chart1.Annotations.FindByName(_smartStopLine.Name) == null)
                    {
                        chart1.Annotations.Insert(0, _smartStopLine);
                    }

                    _smartTargetLine.Name = "SmartTarget-Line";
                    Color smartTargetColor = Color.FromArgb(75, 1, 173, 9);
                    AddLineForTrade(
                        new RowData(), smartTargetLevel, smartTargetColor, _smartTargetLine, ChartDashStyle.Dash, 1, 0
                    );
                    
                    _smartTargetLine.ToolTip = "Smart Profit Target level for " + Symbol + ": " + smartTargetLevel.ToString(GetPriceFormat(smartTargetLevel));

                    _smartTargetTextAnnotation.Name = "SmartTgt-Text";
                    AddSubtleTextAnnotation(_smartTargetTextAnnotation, "PROFIT TGT", null, smartTargetLevel, Color.Black,
                        _subtleAnnotationColor, smartTargetColor, _subtleAnnotationMagnifier);

                    if (chart1.Annotations.FindByName(_smartTargetTextAnnotation.Name) == null)
                    {
                        chart1.Annotations.Insert(0, _smartTargetTextAnnotation);
                    }

                    if (chart1.Annotations.FindByName(_smartTargetLine.Name) == null)
                    {
                        chart1.Annotations.Insert(0, _smartTargetLine);
                    }
                    ArrangeYAxisLabels();


                    // Without a gradient object, profit and loss are sent to the browser as 0
                    // rather than computed from the target, entry and stop.
                    var profit = _smartRiskTradeGradient == null ? 0 : _smartRiskTradeGradient.GetProfit(_smartTargetLevel.Value,smartEntry,_smartStopLevel.Value);
                    var loss = _smartRiskTradeGradient == null ? 0 : _smartRiskTradeGradient.GetLoss(smartEntry, _smartStopLevel.Value);
                    _chartJSBridgeExcuteScript?.ExecuteSmartStopLinesData(new CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.SmartStopLinesViewModel()
                    {
                        Show = true,
                        SmartStopColor = smartStopColor,
                        SmartStopLevel = smartStopLevel,
                        SmartStopTooltip = "Smart Stop level for " + Symbol + ": " + smartStopLevel.ToString(GetPriceFormat(smartStopLevel)),
                        SmartTargetColor = smartTargetColor,
                        SmartTargetLevel = smartTargetLevel,
                        SmartTargetTooltip = "Smart Profit Target level for " + Symbol + ": " + smartTargetLevel.ToString(GetPriceFormat(smartTargetLevel)),
                        IsLong = _isSmartRiskLevelsLong,
                        ProfitPrice = profit,
                        LossPrice = loss,
                        EntryPrice = smartEntry,
                        StopPrice = _smartStopLevel.Value,
                        TargetPrice = _smartTargetLevel.Value
                    });
                }
                else
                {
                    _waitingForLastPrice = true;
                }
            }
        }

        /// <summary>
        /// The removal runs through BeginInvokeIfRequired so it can touch chart1 from any thread.
        /// It removes the four line and text annotations plus both gradient rectangles, then clears
        /// the gradient. Finally it sends Show = false so the browser chart hides its smart stop
        /// lines too.
        /// </summary>
        private void RemoveSmartStopAnnotations()
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                if (chart1.Annotations.Contains(_smartTargetLine))
                {
                    chart1.Annotations.Remove((Annotation)_smartTargetLine);
                }

                if (chart1.Annotations.Contains(_smartTargetTextAnnotation))
                {
                    chart1.Annotations.Remove((Annotation)_smartTargetTextAnnotation);
                }

                if (chart1.Annotations.Contains(_smartStopLine))
                {
                    chart1.Annotations.Remove((Annotation)_smartStopLine);
                }

                if (chart1.Annotations.Contains(_smartStopTextAnnotation))
                {
                    chart1.Annotations.Remove((Annotation)_smartStopTextAnnotation);
                }

                if (_smartRiskTradeGradient != null)
                {
                    if (_smartRiskTradeGradient.ProfitRectangleAnnotation != null)
                    {
                        Annotation profitRectangleAnnotation = GetAnnotation(_smartRiskTradeGradient.ProfitRectangleAnnotation);
                        if (profitRectangleAnnotation != null)
                        {
                            chart1.Annotations.Remove(profitRectangleAnnotation);
                        }
                    }
                    if (_smartRiskTradeGradient.LossRectangleAnnotation != null)
                    {
                        Annotation lossRectangleAnnotation = GetAnnotation(_smartRiskTradeGradient.LossRectangleAnnotation);
                        if (lossRectangleAnnotation != null)
                        {
                            chart1.Annotations.Remove(lossRectangleAnnotation);
                        }
                    }
                    _smartRiskTradeGradient.Clear();
                }
                _chartJSBridgeExcuteScript?.ExecuteSmartStopLinesData(new CyleNia.TIProGUI.Charting.JavaScriptBridge.Models.SmartStopLinesViewModel() { Show = false });
            });
        }
        #endregion
    }
}
