/*
 * Turns a quick-button press on a positions grid into an order: it waits for a quote, works out
 * prices, quantity, time in force and time stop, and fills in a strategy and a row of order
 * fields. The order is then routed to the strategy, to a multi-order submit, or to a single broker
 * order. Other methods host grid controls in their own windows or tabs and connect them to the
 * form's link channel. A freeze/thaw pair saves order and position links to strategies as XML per
 * broker and account, then reapplies them. The closing handlers save settings and close child
 * windows.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CyleNia.Extensions;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI;
using CyleNia.XML;

namespace EvvoTia
{
    public partial class Robot : Form, ISaveLayout, IMainProgram, ICultureListener, IFont, ISnapToGrid, IAccountStatusChanged, TopListRequest.Listener,
        IAcceptSymbolLinking, IHaveGrids, ICanRefreshNow, ISymbolLinkingChannel, IHandlesStrategies, ILoadedGlobalSettingsReceiver
    {
        /// <summary>
        /// Computes every order parameter from the button setup before any validation or
        /// submission, and returns early with no order if the price dialog is cancelled. A quantity
        /// of zero skips the whole submission block at the end.
        /// </summary>
        private void positionsGrid_CreatePositionQuickButton(string symbol, Account account, QuickButtonSetup quickButtonSetup, TradeOrderSource source)
        {
            // Caps the quote wait at 1000 ms in 10 ms steps, so the loop runs at most 100 times.
            const int MAX_WAIT_MS = 1000, SLEEP_MS = 10;

            // Any side other than the exact string "Buy" is treated as a sell/short.
            bool longSide = (quickButtonSetup.OrderSide == "Buy");
            string security = "STK";

            // The instrument can be null, and most later uses check for that.
            Instrument instrument = GetInstrument(symbol, security);

            // Wait for valid quote
            if (instrument != null && instrument.Last == 0)
            {
                int elapsedMs = 0;
                var swTimeout = new Stopwatch();
                swTimeout.Start();
                // The wait only starts when Last is zero, but it then keeps waiting until Last,
                // Ask and Bid are all nonzero or the cap is reached. The timeout is counted by
                // adding the sleep length, not by reading the stopwatch.
                while (elapsedMs < MAX_WAIT_MS && (instrument.Last == 0 || instrument.Ask == 0 || instrument.Bid == 0))
                {
                    // Blocks the calling thread while the quote feed fills in the instrument's
                    // prices.
                    Thread.Sleep(SLEEP_MS);
                    elapsedMs += SLEEP_MS;
                }
                swTimeout.Stop();
            }

            // Get Limit Price
            decimal? limitPrice = null;
            // Market orders leave limitPrice null, which later makes quantity and order amount
            // fall back to the last price.
            if (quickButtonSetup.OrderType != "Market" && instrument != null)
            {
                if (quickButtonSetup.OrderDefaultPrice == "Last")
                    limitPrice = instrument.Last;
                else if (quickButtonSetup.OrderDefaultPrice == "Ask")
                    limitPrice = instrument.Ask;
                else if (quickButtonSetup.OrderDefaultPrice == "Bid")
                    limitPrice = instrument.Bid;

                // An unrecognised default-price setting leaves limitPrice null, so it also falls
                // through to the prompt, as does a zero quote after the wait.
                if (quickButtonSetup.OrderDefaultPrice == "Prompt" || limitPrice == null || limitPrice == 0)
                {
                    // The dialog is seeded with the last price. Anything but OK abandons the
                    // order.
                    OrderPriceForm orderPriceForm = new OrderPriceForm(quickButtonSetup, null, symbol, instrument.Last);
                    DialogResult result = orderPriceForm.ShowDialog();
                    if (result == DialogResult.OK) limitPrice = orderPriceForm.Price;
                    else return;
                }
            }

            // Get Stop Price
            decimal? stopPrice = null;
            // For example, a buy with limit 50.00 and offset 0.50 gives a stop of 49.50, and a
            // sell gives 50.50. A zero offset leaves stopPrice null.
            if (quickButtonSetup.OrderType == "Stop Limit" && limitPrice != null && limitPrice > 0 && quickButtonSetup.OrderLimitPriceOffset != 0)
            {
                if (longSide)
                    stopPrice = limitPrice.Value - quickButtonSetup.OrderLimitPriceOffset;
                else
                    stopPrice = limitPrice.Value + quickButtonSetup.OrderLimitPriceOffset;
            }

            // Get Quantity
            int quantity = 0;
            // Dollar amounts become whole shares by flooring: 1000 dollars at 33.00 gives 30.30,
            // so 30 shares. With no usable price, quantity stays 0.
            if (quickButtonSetup.OrderQuantityUnits == "Dollars")
            {
                if (limitPrice != null && limitPrice > 0)
                    quantity = Convert.ToInt32(Math.Floor(quickButtonSetup.OrderQuantity/limitPrice.Value));
                else if (instrument != null && instrument.Last > 0)
                    quantity = Convert.ToInt32(Math.Floor(quickButtonSetup.OrderQuantity/instrument.Last));

            } 
            else if (quickButtonSetup.OrderQuantityUnits == "Shares")
            {
                // Convert.ToInt32 on a decimal rounds to the nearest integer, with midpoints going
                // to the even value.
                quantity = Convert.ToInt32(quickButtonSetup.OrderQuantity);
            }

            // Get Trade Type
            TradeType tradeType = TradeType.Unknown;
            // An unmatched order type leaves TradeType.Unknown, which neither submission branch at
            // the end handles.
            if (quickButtonSetup.OrderType == "Market")
                tradeType = TradeType.Market;
            else if (quickButtonSetup.OrderType == "Limit")
                tradeType = TradeType.Limit;
            else if (quickButtonSetup.OrderType == "Stop")
                tradeType = TradeType.Stop;
            else if (quickButtonSetup.OrderType == "Stop Limit")
                tradeType = TradeType.StopLimit;

            // The default of "Day" is always replaced by one of the two branches below.
            string timeInForce = "Day";
            int timeInForceSeconds = 0;

                    // Get Custom TIF Setting
            if (quickButtonSetup.TIFSetting == "Custom")
            {
                timeInForce = "GTD";

                // Custom durations become seconds; for example, 5 Minutes gives 300 and 2 Hours
                // gives 7200. An unknown increment leaves 0.
                if (quickButtonSetup.TIFCustomIncrement == "Seconds") timeInForceSeconds = quickButtonSetup.TIFCustomValue;
                else if(quickButtonSetup.TIFCustomIncrement == "Minutes") timeInForceSeconds = quickButtonSetup.TIFCustomValue * 60;
                else if(quickButtonSetup.TIFCustomIncrement == "Hours") timeInForceSeconds = quickButtonSetup.TIFCustomValue * 60 * 60;
                else if(quickButtonSetup.TIFCustomIncrement == "Days") timeInForceSeconds = quickButtonSetup.TIFCustomValue * 60 * 60 * 24;
            }
            else
            {
                // Non-custom settings are passed on upper-cased, for example "Day" becomes "DAY".
                timeInForce = quickButtonSetup.TIFSetting.ToUpper();
                timeInForceSeconds = 0;
            }

            DateTime? timeStop = null;
            DateTime? timeStopTime = null;
            DateTime? timeStopDate = null;
            DateTime exchangeOpen = GuiEnvironment.GetMarketOpenLocalTime();
            DateTime exchangeClose = GuiEnvironment.GetMarketCloseLocalTime();
            // A time stop is only built when minutes are positive.
            if (quickButtonSetup.TimeStopMinutes > 0)
            {
                // Set time stop time
                if (quickButtonSetup.TimeStopSetting == "After Open")
                {
                    // For example, with the open at 9:30 and 15 minutes, the stop time is 9:45.
                    timeStopTime = exchangeOpen.AddMinutes(quickButtonSetup.TimeStopMinutes);
                }
                else if (quickButtonSetup.TimeStopSetting == "Before Close")
                {
                    // For example, with the close at 16:00 and 15 minutes, the stop time is 15:45.
                    timeStopTime = exchangeClose.AddMinutes(quickButtonSetup.TimeStopMinutes*-1);
                }

                // Set time stop date
                if (quickButtonSetup.TimeStopDays > 0)
                {
                    // Days are counted from today's local date, so 1 means tomorrow.
                    timeStopDate = DateTime.Now.Date.AddDays(quickButtonSetup.TimeStopDays);
                }
                else // Today
                {
                    timeStopDate = DateTime.Now.Date;
                }

                // Only the time of day from the open/close value is kept and put onto the chosen
                // date. An unrecognised setting leaves the time null, so no time stop is set.
                if (timeStopDate != null && timeStopTime != null)
                    timeStop = timeStopDate.Value.Date.Add(timeStopTime.Value.TimeOfDay);
            }

            // An expiry is only set for custom GTD durations, measured from server time.
            DateTime? goodTillTime = null;
            if (timeInForce == "GTD" && timeInForceSeconds > 0)
                goodTillTime = ServerFormats.Now.AddSeconds(timeInForceSeconds);

            // Only strategies with id "1" or "-1" are filled in from the button setup below; other
            // strategies are used as returned.
            var strategy = AssignStrategyToOrder(symbol, longSide);
            
            if (strategy != null && (strategy.Id == "1" || strategy.Id == "-1"))
            {
                strategy.LastSymbol = symbol;
                // The signal price is only updated when a real last price is present.
                if (instrument.Last > 0)
                    strategy.LastSignalPrice = instrument.Last;
                strategy.LastSignalTime = ServerFormats.Now;
                strategy.Account = account;
                strategy.TimeInForce = timeInForce;
                strategy.LimitGoodForSeconds = timeInForceSeconds;

                if (tradeType == TradeType.StopLimit)
                    strategy.TradeEntryType = TradeEntryType.StopLimit;
                else if (tradeType == TradeType.Stop)
                    strategy.TradeEntryType = TradeEntryType.Stop;
                else if (tradeType == TradeType.Limit)
                    strategy.TradeEntryType = TradeEntryType.Limit;
                else if (tradeType == TradeType.Market)
                    strategy.TradeEntryType = TradeEntryType.Market;

                // Stop Loss
                if (quickButtonSetup.StopLoss)
                {
                    strategy.StopLossType = TradeStopLossType.OffsetPrice;
                    strategy.StopLossFilter = "Price";
                    if(quickButtonSetup.StopLossType == "$")
                        strategy.StopLossOffset = quickButtonSetup.StopLossValue;
                    else if(quickButtonSetup.StopLossType == "%")
                    {
                        // Percent offsets use the last price for market orders and the limit price
                        // otherwise; for example, 2% of 50.00 gives a 1.00 offset.
                        if (tradeType == TradeType.Market && instrument != null)
                            strategy.StopLossOffset = (quickButtonSetup.StopLossValue / 100) * instrument.Last;
                        else if(limitPrice != null)
                            strategy.StopLossOffset = (quickButtonSetup.StopLossValue / 100) * limitPrice.Value;
                    }

                    // Duplicate orders are only allowed on the stop-loss path.
                    strategy.AllowDuplicateOrders = true;
                }
                else
                {
                    strategy.StopLossType = TradeStopLossType.NoStop;
                }

                // Profit Target
                if (quickButtonSetup.ProfitTarget)
                {
                    strategy.TargetType = TradeStopLossType.OffsetPrice;
                    strategy.TargetFilter = "Price";
                    if(quickButtonSetup.ProfitTargetType == "$")
                        strategy.TargetOffset = quickButtonSetup.ProfitTargetValue;
                    else if(quickButtonSetup.ProfitTargetType == "%") {
                        // Same percent rule as the stop loss; for example, 5% of a 40.00 limit
                        // gives a 2.00 target offset.
                        if(tradeType == TradeType.Market && instrument != null)
                            strategy.TargetOffset = (quickButtonSetup.ProfitTargetValue / 100) * instrument.Last;
                        else if(limitPrice != null)
                            strategy.TargetOffset = (quickButtonSetup.ProfitTargetValue / 100) * limitPrice.Value;
                    }
                }
                else
                {
                    strategy.TargetType = TradeStopLossType.NoStop;
                }

                // The after-hours fill flag is copied to the strategy.
                strategy.OutsideRth = quickButtonSetup.TIFFillAfterHours;
            }

            // This row carries the order fields to ProcessAlert or SubmitOrders further down.
            var rowData = new RowData();

            rowData.Data.Add("SYMBOL", symbol);
            // Direction is encoded as "1" for long and "0" for short.
            rowData.Data.Add("TradeDirection", longSide ? "1" : "0");
            rowData.Data["TRADE_SOURCE"] = "quick_button";
            rowData.Data.Add("MANUALLY_INITIATED", "1");

            // Prices are only added when positive, so a market order without a prompted price has
            // no entry price key.
            if (tradeType == TradeType.Market || tradeType == TradeType.Limit) {
                if (limitPrice != null && limitPrice > 0)
                    rowData.Data.Add("EntryLimitPrice", limitPrice);
            } else if (tradeType == TradeType.Stop || tradeType == TradeType.StopLimit) {
                // For stop types, the computed stopPrice is stored under EntryLimitPrice and
                // limitPrice under EntryStopPrice.
                if (stopPrice != null && stopPrice > 0)
                    rowData.Data.Add("EntryLimitPrice", stopPrice);
                if (limitPrice != null && limitPrice > 0)
                    rowData.Data.Add("EntryStopPrice", limitPrice);
            }

            rowData.Data.Add("GoodForSeconds", timeInForceSeconds);
            if(quantity > 0) rowData.Data.Add("TotalShares", quantity);

            // The time stop is sent as a time_t value converted by ServerFormats.
            if(timeStop != null) rowData.Data.Add("TimeStopTimeT", ServerFormats.ToTimeT(timeStop));

            // All validation and submission happen only for a nonzero quantity.
            if (quantity != 0) { 
            // Check for full trade order details:
                decimal orderAmount = 0;
                // The order amount uses the entry price, falling back to the last price. For
                // example, 30 shares at 50.00 gives 1500.00 for the maximum check.
                if (tradeType == TradeType.Market || tradeType == TradeType.Limit)
                {
                    if (limitPrice != null && limitPrice > 0)
                        orderAmount = (Convert.ToDecimal(quantity) * limitPrice.Value);
                    else if (instrument != null)
                        orderAmount = (Convert.ToDecimal(quantity) * instrument.Last);
                }
                else if (tradeType == TradeType.Stop || tradeType == TradeType.StopLimit)
                {
                    if (stopPrice != null && stopPrice > 0)
                        orderAmount = (Convert.ToDecimal(quantity) * stopPrice.Value);
                    else if (instrument != null)
                        orderAmount = (Convert.ToDecimal(quantity) * instrument.Last);
                }

                string errMsg = "";
                // Orders over the configured maximums are logged with the reason and dropped.
                if (!ValidateOrderMaximums(orderAmount, quantity, out errMsg))
                {
                    AddMessage("Not sending order initiated from " + quickButtonSetup.ButtonName + " Quick Button for " + symbol + "; " + errMsg, "Quick Button", true);
                    return;
                }

                // With a stop loss or profit target, the strategy handles the row itself and no
                // direct broker order is sent here.
                if (quickButtonSetup.StopLoss || quickButtonSetup.ProfitTarget)
                {
                    strategy.ProcessAlert(rowData);
                    return;
                }

                // Submit to Account
                if (timeStop != null && !IsExistingPosition(symbol, account))
                {
                    AddMessage("Sending manual trade initiated from " + quickButtonSetup.ButtonName + " Quick Button for " + symbol + " from " + strategy.Name + ", rowdata=" + rowData.ToString(), "Order Sent", true);
                    account.Broker.SubmitOrders(account, instrument, rowData, strategy);
                }
                else
                {                                                                                 
                    // The log shows the entry price first and, for stop types only, the limit
                    // price second.
                    AddMessage(String.Format("Sending trade initiated from {0} Quick Button for {1}, buy={2}, tradetype={3}, shares={4}, limitprice={5}, stopprice={6}", 
                        quickButtonSetup.ButtonName, 
                        symbol, 
                        longSide,
                        tradeType,
                        quantity,
                        tradeType == TradeType.Market || tradeType == TradeType.Limit ? limitPrice : stopPrice,
                        tradeType == TradeType.Stop || tradeType == TradeType.StopLimit ? limitPrice : null), "Quick Button", true);

                    // Both calls pass the same set of arguments; only the two price arguments
                    // differ by order type.
                    if (tradeType == TradeType.Market || tradeType == TradeType.Limit)
                        account.Broker.SubmitOrder(account, symbol, longSide, tradeType, quantity, limitPrice, null, strategy, null, null, null, goodTillTime, null, source, security, timeInForce);        
                    else if (tradeType == TradeType.Stop || tradeType == TradeType.StopLimit)
                        account.Broker.SubmitOrder(account, symbol, longSide, tradeType, quantity, stopPrice, limitPrice, strategy, null, null, null, goodTillTime, null, source, security, timeInForce);
                }
            }
        }

        /// <summary>
        /// Returns true when the percentage sign matches the position sign. For example, -50 on a
        /// short of -200 shares, or 50 on a long, gives true. A zero percentage or flat position
        /// gives false.
        /// </summary>
        private bool GetBuy(Position position, double percentage) {
            if (percentage < 0 && position.Shares < 0)
                return true;
            if (percentage > 0 && position.Shares > 0)
                return true;
            return false;
        }

        /// <summary>
        /// Takes the absolute share count for a percentage of a position, using banker's rounding.
        /// A whole-share position of 75 at 50% gives 37.5, which rounds to 38, while 25 at 50%
        /// gives 12.5, which rounds to 12. Fractional positions keep the account's configured
        /// decimals.
        /// </summary>
        public static decimal GetShares(Position position, double percentage) {
            decimal shares = (Math.Abs(position.Shares * (decimal)percentage / 100));
            return Math.Abs(position.Shares % 1 == 0 ? Math.Round(shares, 0, MidpointRounding.ToEven) : Math.Round(shares, position.Account.FractionalTrading.Decimals, MidpointRounding.ToEven));
        }

        /// <summary>
        /// Wraps a grid control in its own floating window, hooked to the form's link channel.
        /// </summary>
        private void AddWidgetToForm(Control control, BrokerManagerWidget widgetType)
        {
            // A Holly widget is only opened once: the first call sets the flag, and later calls
            // return without creating a window.
            if (widgetType == BrokerManagerWidget.Holly)
            {
                if (!HollyAIInstantiated)
                {
                    HollyAIInstantiated = true;
                }
                else { return; }
            }

            FormWithSingleControl formChart = new FormWithSingleControl(widgetType, control);

            // Most grid types also get the new window as parent. Orders and Holly grids only get
            // the link channel.
            if (control is StrategyGrid)
            {
                var strategyGrid = (StrategyGrid)control;
                strategyGrid.SetParentForm(formChart);
                strategyGrid.SetLinkChannel(_linkChannel);
            }
            else if (control is ExecutionsGrid)
            {
                var executionsGrid = (ExecutionsGrid)control;
                executionsGrid.SetParentForm(formChart);
                executionsGrid.SetLinkChannel(_linkChannel);
            }
            else if (control is OrdersGrid)
            {
                var ordersGrid = (OrdersGrid)control;
                ordersGrid.SetLinkChannel(_linkChannel);
            }
            else if (control is PositionsGrid)
            {
                var positionsGrid = (PositionsGrid)control;
                positionsGrid.SetParentForm(formChart);
                positionsGrid.SetLinkChannel(_linkChannel);
            }
            else if (control is HollyGrid)
            {
                var hollyGrid = (HollyGrid)control;
                hollyGrid.SetLinkChannel(_linkChannel);
            }

            // The size is set before positioning so the placement relative to this form uses the
            // final size.
            formChart.Size = new Size(900, 600);
            GuiEnvironment.SetWindowOpeningPosition(formChart, this);


            // Shown non-modally, so this method returns at once.
            formChart.Show();
        }

        /// <summary>
        /// Both tab helpers differ only in the tab page type, which picks the matching AddTab
        /// overload.
        /// </summary>
        private void AddWidgetToTab(Control control, BrokerManagerWidget widgetType)
        {
            TabPageWithSingleControl tabPage = new TabPageWithSingleControl(widgetType, control, ConnectionMaster);
            AddTab(tabPage);
        }

        private void AddWidgetToTITab(Control control, BrokerManagerWidget widgetType)
        {
            var tabPage = new TITabPageWithSingleControl(widgetType, control, ConnectionMaster);
            AddTab(tabPage);
        }

        /// <summary>
        /// Attaches list handling first, then adds the page as a child control with a fresh id.
        /// Holly pages are only added when their grid is attached to the robot.
        /// </summary>
        public void AddTab(TITabPageWithSingleControl tabPage)
        {
            AttachListToControl(tabPage.TheControl, tabPage.WidgetType);

            if (tabPage.WidgetType != BrokerManagerWidget.Holly)
            {
                // Post-increment: if the counter is 3, the page gets id "3" and the counter
                // becomes 4.
                AddChildControl(tabPage, tabPage.Text, (_idCount++).ToString());
            }
            else if (tabPage.WidgetType == BrokerManagerWidget.Holly && HollyAITabIsAttached(tabPage.TheControl))
            {
                AddChildControl(tabPage, tabPage.Text, (_idCount++).ToString());
            }

            // The tab control is shown once it has a page.
            if (!_tabControl.Visible)
                _tabControl.Visible = true;
        }

        /// <summary>
        /// Returns false for any control that is not a HollyGrid.
        /// </summary>
        private bool HollyAITabIsAttached(Control control)
        {
            var isAttached = false;
            var hollyGrid = control as HollyGrid;
            if (hollyGrid != null)
            {
                var grid = hollyGrid;
                if (grid.AttachedToRobot) isAttached = true;
            }

            return isAttached;
        }

        /// <summary>
        /// Both branches add the page, so every widget type ends up in tabControl1.
        /// </summary>
        public void AddTab(TabPageWithSingleControl tabPage)
        {
            AttachListToControl(tabPage.TheControl, tabPage.WidgetType);

            if (tabPage.WidgetType != BrokerManagerWidget.Holly)
                tabControl1.TabPages.Add(tabPage);
            else if (tabPage.WidgetType == BrokerManagerWidget.Holly)
                tabControl1.TabPages.Add(tabPage);

            if (!tabControl1.Visible)
                tabControl1.Visible = true;
        }

        private void Robot_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Unsubscribes from the layout manager singleton's restore event.
            LayoutManager.Instance().LayoutRestoreComplete -= Robot_LayoutRestoreComplete;

            // Clears all trade requirements and then notifies the chart listener, if one is set.
            GuiEnvironment.TradeRequirements.SetAllFalse();

            if (GuiEnvironment.ChartTradeRequirementsUpdated != null)
                GuiEnvironment.ChartTradeRequirementsUpdated();
        }

        /// <summary>
        /// Writes the XML file that ThawRobotMetadata reads back. ORDERS must stay the first child
        /// and POSITIONS the second, because the reader picks them by index.
        /// </summary>
        private void FreezeRobotMetadata(IBroker broker, Account account)
        {
            try {
                // One file per broker and account name in the data directory; each save overwrites
                // it.
                string filename = GuiEnvironment.DataDirectory + "\\" + broker.Name() + "_" + account.Name + "_metadata.xml";
                var doc = new XmlDocument();
                var rootNode = doc.CreateElement("LIGHTSPEEDROBOTMETADATA");
                doc.AppendChild(rootNode);

                var ordersNode = doc.CreateElement("ORDERS");
                rootNode.AppendChild(ordersNode);

                var positionsNode = doc.CreateElement("POSITIONS");
                rootNode.AppendChild(positionsNode);

                // The ToList calls take a snapshot before filtering, so the enumeration does not
                // run over the live collections.
                foreach (var order in _orders.ToList().Where(x => x.Broker == broker && x.Account == account))
                {
                    var orderNode = XmlHelper.NewNode(ordersNode, "ORDER");
                    order.Save(orderNode);
                }

                foreach (var position in _positions.ToList().Where(x => x.Broker == broker && x.Account == account))
                {
                    var positionNode = XmlHelper.NewNode(positionsNode, "POSITION");
                    position.Save(positionNode);
                }

                doc.Save(filename);
            }
            catch (Exception ex) { ex.ToString(); }
        }

        /// <summary>
        /// Reattaches saved strategy links to live orders, executions and positions for one broker
        /// and account. It does nothing if the file is missing or has fewer than two sections.
        /// </summary>
        private void ThawRobotMetadata(IBroker broker, Account account) {
            try {
                string filename = GuiEnvironment.DataDirectory + "\\" + broker.Name() + "_" + account.Name + "_metadata.xml";

                if (File.Exists(filename)) {
                    var doc = new XmlDocument();
                    // A null resolver stops the XML load from fetching external resources.
                    doc.XmlResolver = null;
                    doc.Load(filename);

                    var rootNode = XmlHelper.Node(doc, 0);
                    if (rootNode.ChildNodes.Count >= 2) {
                        var ordersNode = XmlHelper.Node(rootNode, 0);
                        foreach (XmlNode orderNode in ordersNode.ChildNodes) {
                            var metaOrder = new TradeOrder();
                            metaOrder.Restore(orderNode);

                            // Only orders saved with a strategy id are matched. The first strategy
                            // with that id is used.
                            if (metaOrder.StrategyId != "") {
                                var matchingStrategies = _strategies.ToList().Where(x => x.Id == metaOrder.StrategyId);
                                if (matchingStrategies.Count() > 0) {
                                    var matchingStrategy = matchingStrategies.First();


                                    // Live orders are matched by broker order id, and executions
                                    // by the saved order id.
                                    var matchingOrders = _orders.ToList().Where(x => x.BrokerOrderId == metaOrder.BrokerOrderId);
                                    if (matchingOrders.Count() > 0) {
                                        matchingOrders.First().TradingStrategy = matchingStrategy;

                                        var matchingExecutions = _executions.ToList().Where(x => x.OrderId == metaOrder.OrderId);
                                            if (matchingExecutions.Count() > 0) {
                                            foreach (TradeExecution execution in matchingExecutions) {
                                                execution.Strategy = matchingStrategy;
                                                // Each matched execution is both tagged with and
                                                // added to the strategy.
                                                matchingStrategy.AddExecution(execution);
                                            }
                                        }
                                    }
                                }
                            }
                        }


                        var positionsNode = XmlHelper.Node(rootNode, 1);
                        foreach (XmlNode positionNode in positionsNode.ChildNodes) {
                            Position metaPosition = new Position();
                            metaPosition.Restore(positionNode);

                            if (metaPosition.StrategyId != "") {
                                var matchingStrategies = _strategies.ToList().Where(x => x.Id == metaPosition.StrategyId);
                                if (matchingStrategies.Count() > 0) {
                                    var matchingStrategy = matchingStrategies.First();



                                    // Positions are matched by symbol and account name, and only
                                    // the first match gets the strategy.
                                    var matchingPositions = _positions.ToList().Where(x => x.Symbol == metaPosition.Symbol && x.Account != null && x.Account.Name == metaPosition.Account.Name);
                                    if (matchingPositions.Count() > 0) {
                                        matchingPositions.First().Strategy = matchingStrategy;
                                    }
                                }
                            }

                            // Profit bars are restored whether or not a strategy matched, but only
                            // bars dated today by server time, compared as yyyy-MM-dd text.
                            var matchingPositions2 = _positions.ToList().Where(x => x.Symbol == metaPosition.Symbol && x.Account != null && x.Account.Name == metaPosition.Account.Name);
                            if (matchingPositions2.Count() > 0) {
                                matchingPositions2.First().ProfitBars = metaPosition.ProfitBars.ToList().Where(x => x.Date.ToString("yyyy-MM-dd") == ServerFormats.Now.ToString("yyyy-MM-dd")).ToList();
                            }
                        }
                    }

                }
            }
            catch (Exception ex) {
                ex.ToString();
            }
        }

        private void Robot_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // Sets the closing flag before settings are saved and windows are closed.
                _robotClosing = true;

                // The currently connected brokers are stored with the settings.
                _robotSettings.ConnectedBrokers = GetConnectedBrokers();
                _robotSettings.Save();

                PreCloseCleanup();

                // Loops backward because closing a form removes it from OpenForms, which would
                // shift later indexes in a forward loop.
                for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
                {
                    var widgetForm = Application.OpenForms[i] as FormWithSingleControl;
                    var orderEntryForm = Application.OpenForms[i] as OrderEntryForm;
                    if (widgetForm != null && !widgetForm.IsDisposed)
                        widgetForm.Close();
                    else if (orderEntryForm != null && !orderEntryForm.IsDisposed)
                        orderEntryForm.Close();
                }

                CloseAllDocuments();
            }
            catch (Exception ex)
            {
                // Any failure during closing is logged with its stack trace instead of being
                // rethrown.
                AddMessage("Got exception in Robot_FormClosing: " + ex.Message + ", st=" + ex.StackTrace, "N/A", true);
            }
        }

    }

}
