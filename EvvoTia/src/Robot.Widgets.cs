/*
 * Builds the broker-manager widgets for the Robot form and handles two actions raised by the
 * positions grid. StartWidget picks one control by widget kind and hands it the form's own
 * collections (orders, accounts, positions, executions, strategies, messages). It restores a saved
 * XML layout where the control supports one, then passes the control to AddWidgetToForm or
 * AddWidgetToTITab depending on the start type. For most grids the layout file is looked up first
 * in the data directory and, only when that file does not exist, under the common application data
 * folder. A Quick Button change to a position goes through positionsGrid_ModifyPosition, which
 * checks the computed quantity against the fractional minimum and ValidateOrderMaximums before
 * recording the position as pending and submitting a market order.
 */
using System;
using System.Windows.Forms;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Interfaces;
using System.Drawing.Drawing2D;
using System.IO;
using System.Xml;
using CyleNia.Extensions;
using CyleNia.Extensions;
using WeifenLuo.WinFormsUI.Docking;
using Newtonsoft.Json;
using static CyleNia.TIProGUI.BindingListWithRemoving<EvvoTia.TradingStrategy>;

namespace EvvoTia
{
    public partial class Robot : Form, ISaveLayout, IMainProgram, ICultureListener, IFont, ISnapToGrid, IAccountStatusChanged, TopListRequest.Listener, IAcceptSymbolLinking, IHaveGrids, ICanRefreshNow, ISymbolLinkingChannel, IHandlesStrategies, ILoadedGlobalSettingsReceiver
    {
        /// <summary>
        /// Each branch tests widgetType in turn, and at most one builds a control. A widget kind
        /// that matches no branch leaves control null, so nothing is shown and no error is raised.
        /// So does Holly when HollyAIAllowed() returns false, because no later branch matches it.
        /// accountName is read only by the treemap branch.
        /// </summary>
        public void StartWidget(BrokerManagerWidget widgetType, BrokerManagerWidgetStartType widgetStartType, string accountName = null)
        {
            Control control = null;
            // Only the Window start type counts as a form; every other start type goes to
            // AddWidgetToTITab at the end. The pinned check box or menu item is switched on only
            // for the form case.
            bool isWindowsForm = (widgetStartType == BrokerManagerWidgetStartType.Window);

            //these widgets need to be added differently based on whether
            //or not they are in a form or in a TI tab.
            if (widgetType == BrokerManagerWidget.Orders)
            {
                // The grid is constructed with ConnectionMaster and then given the form's order,
                // account and strategy fields. Broker is set to null explicitly rather than left
                // to whatever the grid's default is.
                OrdersGrid ordersGrid = new OrdersGrid(ConnectionMaster);
                if (isWindowsForm)
                {
                    ordersGrid.UsingPinnedCheckBox = true;
                }
                ordersGrid.Orders = _orders;
                ordersGrid.Accounts = _accounts;
                ordersGrid.Broker = null;
                ordersGrid.Strategies = _strategies;

                // Layout lookup used by most branches. When the file in
                // GuiEnvironment.DataDirectory exists, only that file is read, and the grid keeps
                // its defaults if GetXmlFromFile returns null. The common-data fallback is tried
                // only when that first file is absent, not when it yields no XML.
                string layoutFile = GuiEnvironment.DataDirectory + "\\" + DEFAULT_ORDERS_LAYOUT_FILE;
                //attempt to use the desired layout file
                if (File.Exists(layoutFile))
                {
                    XmlNode ordersGridNode = LayoutManager.Instance().GetXmlFromFile(layoutFile);
                    if (ordersGridNode != null)
                    {
                        ordersGrid.Restore(ordersGridNode);
                    }
                }
                else
                {
                    // The fallback path is CommonApplicationData, then AppNameInternal, then the
                    // layout file name, joined with backslashes. When neither file exists the grid
                    // is shown with its built-in layout.
                    string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    commonAppDataDir = commonAppDataDir + "\\" + GuiEnvironment.AppNameInternal + "\\" + DEFAULT_ORDERS_LAYOUT_FILE;
                    if (File.Exists(commonAppDataDir))
                    {
                        XmlNode ordersGridNode = LayoutManager.Instance().GetXmlFromFile(commonAppDataDir);
                        if (ordersGridNode != null)
                        {
                            ordersGrid.Restore(ordersGridNode);
                        }
                    }
                }

                // From here the shared placement step at the end of the method decides where the
                // grid is hosted.
                control = ordersGrid;
            }
            else if (widgetType == BrokerManagerWidget.Accounts)
            {
                // Accounts, Strategies, Holly, Calendar and Performance widgets expose a pinned
                // menu item where the other grids use a pinned check box.
                AccountsGrid accountsGrid = new AccountsGrid(ConnectionMaster);
                if (isWindowsForm)
                    accountsGrid.UsingPinnedMenuItem = true;
                accountsGrid.Accounts = _accounts;

                string layoutFile = GuiEnvironment.DataDirectory + "\\" + DEFAULT_ACCOUNTS_LAYOUT_FILE;
                //attempt to use the desired layout file
                if (File.Exists(layoutFile))
                {
                    XmlNode accountsGridNode = LayoutManager.Instance().GetXmlFromFile(layoutFile);
                    if (accountsGridNode != null)
                    {
                        accountsGrid.Restore(accountsGridNode);
                    }
                }
                else
                {
                    string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    commonAppDataDir = commonAppDataDir + "\\" + GuiEnvironment.AppNameInternal + "\\" + DEFAULT_ACCOUNTS_LAYOUT_FILE;
                    if (File.Exists(commonAppDataDir))
                    {
                        XmlNode accountsGridNode = LayoutManager.Instance().GetXmlFromFile(commonAppDataDir);
                        if (accountsGridNode != null)
                        {
                            accountsGrid.Restore(accountsGridNode);
                        }
                    }
                }
                control = accountsGrid;
            }
            else if (widgetType == BrokerManagerWidget.Executions)
            {
                // Executions grid reads executions, accounts and strategies, and restores its
                // layout the same way as the orders grid.
                ExecutionsGrid executionsGrid = new ExecutionsGrid(ConnectionMaster);
                if (isWindowsForm)
                {
                    executionsGrid.UsingPinnedCheckBox = true;
                }
                executionsGrid.Executions = _executions;
                executionsGrid.Accounts = _accounts;
                executionsGrid.Strategies = _strategies;

                string layoutFile = GuiEnvironment.DataDirectory + "\\" + DEFAULT_EXECUTIONS_LAYOUT_FILE;
                //attempt to use the desired layout file
                if (File.Exists(layoutFile))
                {
                    XmlNode executionsGridNode = LayoutManager.Instance().GetXmlFromFile(layoutFile);
                    if (executionsGridNode != null)
                    {
                        executionsGrid.Restore(executionsGridNode);
                    }
                }
                else
                {
                    string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    commonAppDataDir = commonAppDataDir + "\\" + GuiEnvironment.AppNameInternal + "\\" + DEFAULT_EXECUTIONS_LAYOUT_FILE;
                    if (File.Exists(commonAppDataDir))
                    {
                        XmlNode executionsGridNode = LayoutManager.Instance().GetXmlFromFile(commonAppDataDir);
                        if (executionsGridNode != null)
                        {
                            executionsGrid.Restore(executionsGridNode);
                        }
                    }
                }

                control = executionsGrid;
            }
            else if (widgetType == BrokerManagerWidget.Messages)
            {
                // Messages grid takes only the message collection and no accounts.
                MessagesGrid messagesGrid = new MessagesGrid(ConnectionMaster);
                if (isWindowsForm)
                {
                    messagesGrid.UsingPinnedCheckBox = true;
                }
                messagesGrid.Messages = _messages;

                string layoutFile = GuiEnvironment.DataDirectory + "\\" + DEFAULT_MESSAGES_LAYOUT_FILE;
                //attempt to use the desired layout file
                if (File.Exists(layoutFile))
                {
                    XmlNode messagesGridNode = LayoutManager.Instance().GetXmlFromFile(layoutFile);
                    if (messagesGridNode != null)
                    {
                        messagesGrid.Restore(messagesGridNode);
                    }
                }
                else
                {
                    string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    commonAppDataDir = commonAppDataDir + "\\" + GuiEnvironment.AppNameInternal + "\\" + DEFAULT_MESSAGES_LAYOUT_FILE;
                    if (File.Exists(commonAppDataDir))
                    {
                        XmlNode messagesGridNode = LayoutManager.Instance().GetXmlFromFile(commonAppDataDir);
                        if (messagesGridNode != null)
                        {
                            messagesGrid.Restore(messagesGridNode);
                        }
                    }
                }

                control = messagesGrid;
            }
            else if (widgetType == BrokerManagerWidget.MoneyMachineMessages)
            {
                // Uses its own message collection, _moneyMachineMessages, kept apart from
                // _messages, together with the accounts.
                MoneyMachineMessagesGrid moneyMachineMessagesGrid = new MoneyMachineMessagesGrid(ConnectionMaster);
                if (isWindowsForm)
                {
                    moneyMachineMessagesGrid.UsingPinnedCheckBox = true;
                }
                moneyMachineMessagesGrid.Messages = _moneyMachineMessages;
                moneyMachineMessagesGrid.Accounts = _accounts;

                // Its layout file name differs from the plain messages grid, so each keeps its own
                // saved columns.
                string layoutFile = GuiEnvironment.DataDirectory + "\\" + DEFAULT_MONEY_MACHINE_MESSAGES_LAYOUT_FILE;
                //attempt to use the desired layout file
                if (File.Exists(layoutFile))
                {
                    XmlNode messagesGridNode = LayoutManager.Instance().GetXmlFromFile(layoutFile);
                    if (messagesGridNode != null)
                    {
                        moneyMachineMessagesGrid.Restore(messagesGridNode);
                    }
                }
                else
                {
                    string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    commonAppDataDir = commonAppDataDir + "\\" + GuiEnvironment.AppNameInternal + "\\" + DEFAULT_MONEY_MACHINE_MESSAGES_LAYOUT_FILE;
                    if (File.Exists(commonAppDataDir))
                    {
                        XmlNode messagesGridNode = LayoutManager.Instance().GetXmlFromFile(commonAppDataDir);
                        if (messagesGridNode != null)
                        {
                            moneyMachineMessagesGrid.Restore(messagesGridNode);
                        }
                    }
                }

                control = moneyMachineMessagesGrid;
            }
            else if (widgetType == BrokerManagerWidget.MoneyMachineTreemapChart)
            {
                // The treemap gets no collections, no pinned option and no layout restore. Both
                // branches construct it the same way; AccountName is assigned only when an account
                // name was passed in.
                ChromiumTreemapControl treemap = null;
                if (accountName != null)
                {
                    treemap = new ChromiumTreemapControl();
                    treemap.AccountName = accountName;
                }
                else
                {
                    treemap = new ChromiumTreemapControl();
                }
                control = treemap;
            }
            else if (widgetType == BrokerManagerWidget.Summary)
            {
                // Summary control is given positions and accounts, with layout restored from
                // DEFAULT_SUMMARY_LAYOUT_FILE.
                TradingSummary tradingSummaryControl = new TradingSummary(ConnectionMaster);
                if (isWindowsForm)
                {
                    tradingSummaryControl.UsingPinnedCheckBox = true;
                }
                tradingSummaryControl.Positions = _positions;
                tradingSummaryControl.Accounts = _accounts;

                string layoutFile = GuiEnvironment.DataDirectory + "\\" + DEFAULT_SUMMARY_LAYOUT_FILE;
                //attempt to use the desired layout file
                if (File.Exists(layoutFile))
                {
                    XmlNode tradingSummaryControlNode = LayoutManager.Instance().GetXmlFromFile(layoutFile);
                    if (tradingSummaryControlNode != null)
                    {
                        tradingSummaryControl.Restore(tradingSummaryControlNode);
                    }
                }
                else
                {
                    string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    commonAppDataDir = commonAppDataDir + "\\" + GuiEnvironment.AppNameInternal + "\\" + DEFAULT_SUMMARY_LAYOUT_FILE;
                    if (File.Exists(commonAppDataDir))
                    {
                        XmlNode tradingSummaryControlNode = LayoutManager.Instance().GetXmlFromFile(commonAppDataDir);
                        if (tradingSummaryControlNode != null)
                        {
                            tradingSummaryControl.Restore(tradingSummaryControlNode);
                        }
                    }
                }


                control = tradingSummaryControl;
            }
            else if (widgetType == BrokerManagerWidget.Positions)
            {

                // The positions grid receives the most state: positions, instruments, executions,
                // accounts, orders and strategies. It also raises the trading events handled by
                // this form.
                PositionsGrid positionsGrid = new PositionsGrid(ConnectionMaster);
                if (isWindowsForm)
                {
                    positionsGrid.UsingPinnedCheckBox = true;
                }
                positionsGrid.Positions = _positions;
                positionsGrid.Instruments = _instruments;
                positionsGrid.Executions = _executions;
                positionsGrid.Accounts = _accounts;
                positionsGrid.Orders = _orders;
                positionsGrid.Strategies = _strategies;
                // Each handler is removed before it is added, so the form's method is attached
                // once per event on this grid.
                positionsGrid.ModifyPosition -= positionsGrid_ModifyPosition;
                positionsGrid.ModifyPosition += positionsGrid_ModifyPosition;
                positionsGrid.ModifyPositionQuickButton -= positionsGrid_ModifyPositionQuickButton;
                positionsGrid.ModifyPositionQuickButton += positionsGrid_ModifyPositionQuickButton;
                positionsGrid.CreatePositionQuickButton -= positionsGrid_CreatePositionQuickButton;
                positionsGrid.CreatePositionQuickButton += positionsGrid_CreatePositionQuickButton;
                positionsGrid.CancelOrders -= positionsGrid_CancelOrders;
                positionsGrid.CancelOrders += positionsGrid_CancelOrders;
                positionsGrid.LimitOut -= positionsGrid_LimitOut;
                positionsGrid.LimitOut += positionsGrid_LimitOut;
                
                // PositionSubmitted is routed to positionGrid_AddPosition, which acts only for
                // paper accounts.
                positionsGrid.PositionSubmitted -= positionGrid_AddPosition;
                positionsGrid.PositionSubmitted += positionGrid_AddPosition;
                // Links whichever order entry the grid is set to show. The check runs before
                // Restore, so it sees the value the grid has right after construction.
                if(positionsGrid.ShowNewOrderEntryControl)
                {
                    LinkToOrderEntry2(positionsGrid.OrderEntryControl);
                }
                else
                {
                    LinkToOrderEntry(positionsGrid.OrderEntry);
                }
                // Layout is restored after the event wiring and order-entry linking, using the
                // same data-directory-then-common-data lookup.
                string layoutFile = GuiEnvironment.DataDirectory + "\\" + DEFAULT_POSITIONS_LAYOUT_FILE;
                //attempt to use the desired layout file
                if (File.Exists(layoutFile))
                {
                    XmlNode positionsGridNode = LayoutManager.Instance().GetXmlFromFile(layoutFile);
                    if (positionsGridNode != null)
                    {
                        positionsGrid.Restore(positionsGridNode);
                    }
                }
                else
                {
                    string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    commonAppDataDir = commonAppDataDir + "\\" + GuiEnvironment.AppNameInternal + "\\" + DEFAULT_POSITIONS_LAYOUT_FILE;
                    if (File.Exists(commonAppDataDir))
                    {
                        XmlNode positionsGridNode = LayoutManager.Instance().GetXmlFromFile(commonAppDataDir);
                        if (positionsGridNode != null)
                        {
                            positionsGrid.Restore(positionsGridNode);
                        }
                    }
                }

                control = positionsGrid;
            }
            else if (widgetType == BrokerManagerWidget.Strategies)
            {
                // Strategy grid gets strategies, positions and accounts, plus two event
                // subscriptions back into the form.
                StrategyGrid strategyGrid = new StrategyGrid(ConnectionMaster);
                if (isWindowsForm)
                {
                    strategyGrid.UsingPinnedMenuItem = true;
                }
                strategyGrid.Strategies = _strategies;
                strategyGrid.Positions = _positions;
                strategyGrid.Accounts = _accounts;
                // Remove-then-add keeps one subscription each for MessageSent and
                // TradingStrategyUserChanged.
                strategyGrid.MessageSent -= strategyGrid_MessageSent;
                strategyGrid.MessageSent += strategyGrid_MessageSent;
                strategyGrid.TradingStrategyUserChanged -= StrategyGrid_TradingStrategyUserChanged;
                strategyGrid.TradingStrategyUserChanged += StrategyGrid_TradingStrategyUserChanged;

                string layoutFile = GuiEnvironment.DataDirectory + "\\" + DEFAULT_STRATEGIES_LAYOUT_FILE;
                //attempt to use the desired layout file
                if (File.Exists(layoutFile))
                {
                    XmlNode strategyGridNode = LayoutManager.Instance().GetXmlFromFile(layoutFile);
                    if (strategyGridNode != null)
                    {
                        strategyGrid.Restore(strategyGridNode);
                    }
                }
                else
                {
                    string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    commonAppDataDir = commonAppDataDir + "\\" + GuiEnvironment.AppNameInternal + "\\" + DEFAULT_STRATEGIES_LAYOUT_FILE;
                    if (File.Exists(commonAppDataDir))
                    {
                        XmlNode strategyGridNode = LayoutManager.Instance().GetXmlFromFile(commonAppDataDir);
                        if (strategyGridNode != null)
                        {
                            strategyGrid.Restore(strategyGridNode);
                        }
                    }
                }


                control = strategyGrid;
            }
            else if (widgetType == BrokerManagerWidget.Holly && GuiEnvironment.HollyAIAllowed())
            {
                HollyGrid hollyGrid = new HollyGrid(ConnectionMaster);
                if (isWindowsForm)
                {
                    hollyGrid.UsingPinnedMenuItem = true;
                }
                hollyGrid.Accounts = _accounts;

                // Remember the Long and Short strategies for this Holly tab
                HollyLongStrategy = hollyGrid.LongStrategy;
                HollyShortStrategy = hollyGrid.ShortStrategy;

                string layoutFile = GuiEnvironment.DataDirectory + "\\" + DEFAULT_HOLLY_LAYOUT_FILE;
                //attempt to use the desired layout file
                if (File.Exists(layoutFile))
                {
                    XmlNode hollyGridNode = LayoutManager.Instance().GetXmlFromFile(layoutFile);
                    if (hollyGridNode != null)
                    {
                        hollyGrid.Restore(hollyGridNode);
                    }
                }
                else
                {
                    string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    commonAppDataDir = commonAppDataDir + "\\" + GuiEnvironment.AppNameInternal + "\\" + DEFAULT_HOLLY_LAYOUT_FILE;
                    if (File.Exists(commonAppDataDir))
                    {
                        XmlNode hollyGridNode = LayoutManager.Instance().GetXmlFromFile(commonAppDataDir);
                        if (hollyGridNode != null)
                        {
                            hollyGrid.Restore(hollyGridNode);
                        }
                    }
                }

                control = hollyGrid;
            }
            else if (widgetType == BrokerManagerWidget.Calendar)
            {
                // Calendar is constructed without ConnectionMaster and gets no collections, only
                // the pinned option and a restored layout.
                Calendar calendar = new Calendar();
                if (isWindowsForm)
                {
                    calendar.UsingPinnedMenuItem = true;
                }
                string layoutFile = GuiEnvironment.DataDirectory + "\\" + DEFAULT_CALENDAR_LAYOUT_FILE;
                //attempt to use the desired layout file
                if (File.Exists(layoutFile))
                {
                    XmlNode calendarGridNode = LayoutManager.Instance().GetXmlFromFile(layoutFile);
                    if (calendarGridNode != null)
                    {
                        calendar.Restore(calendarGridNode);
                    }
                }
                else
                {
                    string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    commonAppDataDir = commonAppDataDir + "\\" + GuiEnvironment.AppNameInternal + "\\" + DEFAULT_CALENDAR_LAYOUT_FILE;
                    if (File.Exists(commonAppDataDir))
                    {
                        XmlNode calendarGridNode = LayoutManager.Instance().GetXmlFromFile(commonAppDataDir);
                        if (calendarGridNode != null)
                        {
                            calendar.Restore(calendarGridNode);
                        }
                    }
                }

                control = calendar;
            }
            else if (widgetType == BrokerManagerWidget.Performance)
            {
                // Performance form is set up like the calendar: no connection or collections, just
                // the pinned option and layout.
                PerformanceForm performanceForm = new PerformanceForm();
                if (isWindowsForm)
                {
                    performanceForm.UsingPinnedMenuItem = true;
                }
                string layoutFile = GuiEnvironment.DataDirectory + "\\" + DEFAULT_PERFORMANCE_LAYOUT_FILE;
                //attempt to use the desired layout file
                if (File.Exists(layoutFile))
                {
                    XmlNode performanceGridNode = LayoutManager.Instance().GetXmlFromFile(layoutFile);
                    if (performanceGridNode != null)
                    {
                        performanceForm.Restore(performanceGridNode);
                    }
                }
                else
                {
                    string commonAppDataDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    commonAppDataDir = commonAppDataDir + "\\" + GuiEnvironment.AppNameInternal + "\\" + DEFAULT_PERFORMANCE_LAYOUT_FILE;
                    if (File.Exists(commonAppDataDir))
                    {
                        XmlNode performanceGridNode = LayoutManager.Instance().GetXmlFromFile(commonAppDataDir);
                        if (performanceGridNode != null)
                        {
                            performanceForm.Restore(performanceGridNode);
                        }
                    }
                }

                control = performanceForm;
            }
            else if (widgetType == BrokerManagerWidget.DailyProfitLossSummaryChart || widgetType == BrokerManagerWidget.DailyProfitLossDetailChart)
            {
                ChromiumProfitLossControl chart;
                if (widgetType == BrokerManagerWidget.DailyProfitLossSummaryChart)
                {
                    chart = new ChromiumProfitLossControl(ChromiumProfitLossControl.ProfitLossType.SUMMARY, true);
                    
                }
                else
                {
                    chart = new ChromiumProfitLossControl(ChromiumProfitLossControl.ProfitLossType.DETAIL, true);                    
                }

                chart.Positions = _positions;
                chart.Accounts = _accounts;
                chart.Strategies = _strategies;

                control = chart;
            }

            //at this point the control is created, but needs to be added to a window.  The window is determined
            //by the start type the method was called with.
            if (control != null)
            {
                // Placement depends only on isWindowsForm. Every widget built above, including the
                // charts and treemap, goes through one of these two calls.
                if (isWindowsForm)
                {
                    AddWidgetToForm(control, widgetType);
                }
                else
                {
                    AddWidgetToTITab(control, widgetType);
                }
            }
        }

        /// <summary>
        /// Handles PositionSubmitted from a positions grid. The position is forwarded only when the
        /// account's broker has the runtime type name "PaperManager". Any other broker, a null
        /// account or a null broker is ignored with no message.
        /// </summary>
        void positionGrid_AddPosition(Account account, string symbol, double avgPrice, DateTime entryTime,
            short isLong, int shares)
        {
            if(account != null && account.Broker != null && account.Broker.GetType().Name == "PaperManager")
            {
                account.Broker.AddPosition(account, symbol, avgPrice, entryTime, isLong, shares);
            }
        }

        /// <summary>
        /// Validates an order against Order Maximum values.  If shares or shares value exceed the Order Maximum, a false value
        /// is returned along with the reason for not allowing the order.
        /// </summary>
        /// <param name="dollars">Shares value of the order to be submitted.</param>
        /// <param name="shares">Number of shares of the order to be submitted.</param>
        /// <param name="reason">The reason for failure.</param>
        /// <returns>a boolean value stating if the order was validated.</returns>
        public static bool ValidateOrderMaximums(decimal dollars, decimal shares, out string reason)
        {
            // Each flag starts true, so a check that is skipped never fails the order. A limit of
            // zero or below turns its check off, and so does a non-positive dollar or share
            // amount.
            bool dolValidated = true;
            bool shrValidated = true;
            reason = "";
            
            // For example, with a dollar maximum of 10,000 and an order worth 12,500, the reason
            // becomes "12,500.00 Dollars exceeds Order Maximum of 10,000.00." (digits formatted by
            // the current culture's N2 rules).
            if (GuiEnvironment.OEPOrderMaximumDollars > 0M && dollars > 0M && dollars > GuiEnvironment.OEPOrderMaximumDollars)
            {
                dolValidated = false;
                reason = reason + dollars.ToString("N2") + " Dollars exceeds Order Maximum of " + GuiEnvironment.OEPOrderMaximumDollars.ToString("N2") + ".";
            }

            // The share check appends to any dollar reason already built, so one call can report
            // both limits.
            if (GuiEnvironment.OEPOrderMaximumShares > 0 && shares > 0) 
            { 
                // A space is added whenever the share check is active and a dollar reason already
                // exists. This separates the two sentences in the combined reason.
                if(reason.Length > 0)
                {
                    reason = reason + " ";
                }

                // With a share maximum of 500 and a 600-share order, this appends "600 Shares
                // exceeds Order Maximum of 500.". Combined with the dollar case above, the call
                // returns false with both sentences.
                if(shares > GuiEnvironment.OEPOrderMaximumShares)
                {
                    shrValidated = false;
                    reason = reason + shares.ToString("N0") + " Shares exceeds Order Maximum of " + GuiEnvironment.OEPOrderMaximumShares.ToString("N0") + ".";                    
                }
            }

            // True only when neither active limit was exceeded. reason stays empty on success.
            return dolValidated && shrValidated;
        }

        /// <summary>
        /// Handles a Quick Button change to a position. GetBuy and GetShares turn the position and
        /// percentage into a direction and quantity. A zero quantity only logs a message, and
        /// checks run in order: fractional minimum, then order maximums, then submission.
        /// </summary>
        void positionsGrid_ModifyPosition(Position position, double percentage, TradeOrderSource source)
        {
            string symbol = position.Symbol;
            bool isBuy = GetBuy(position, percentage);
            decimal shares = GetShares(position, percentage);
            if (shares != 0)
            {
                // Dollar value is quantity times the instrument's Last price. Without an
                // instrument it stays 0, which makes ValidateOrderMaximums skip the dollar check.
                decimal dollars = 0;
                if (position.Instrument != null)
                {
                    dollars = shares * position.Instrument.Last;
                }

                // On accounts with fractional trading enabled, a quantity below the account's
                // minimum is refused before any size limits are checked. For example, a 0.5-share
                // order against a minimum of 1 stops here.
                if (position.Account.FractionalTrading.Enabled && shares < position.Account.FractionalTrading.MinimumShares)
                {
                    this.AddMessage("Not sending order: " + symbol + "; Fraction Share Quantity is Less Than the Minimum", "Quick Button", true);
                    return;
                }

                string reason = "";

                //validate against Order Maximums.  If order sizes make the order fail any check, then the order is not sent.
                if(!ValidateOrderMaximums(dollars, shares, out reason))
                {
                    this.AddMessage("Not sending order: " + symbol + "; " + reason, "Quick Button", true);
                    return;
                }

                // Logged before the broker is resolved and the order submitted, so this message
                // appears even if submission then fails.
                this.AddMessage("Sending order: " + symbol + ", shares=" + shares.ToString() + ", buy=" + isBuy.ToString(), "N/A", true);
                // A position without its own broker borrows the account's broker, and the
                // assignment stays on the position for later calls.
                if (position.Broker == null && position.Account != null)
                {
                    position.Broker = position.Account.Broker;
                }

                // Security type defaults to "STK" and is replaced by the instrument's SecType when
                // an instrument is attached.
                string secType = "STK";
                if (position.Instrument != null)
                {
                    secType = position.Instrument.SecType;
                }
                // The position is put on the pending actions list before SubmitOrder runs, so it
                // is already marked when the broker starts handling the order.
                AddPositionToPendingActionsList(position);
                // Sends a market order marked GTC, tagged with the position's strategy and the
                // originating source. The symbol comes from the instrument, and the optional order
                // arguments are passed as null.
                position.Broker.SubmitOrder(position.Account, position.Instrument.Symbol, 
                                            isBuy, TradeType.Market, shares,
                                            null, null, position.Strategy, null, null, null, 
                                            null, null, source, secType, "GTC");
            }
            else
            {
                // A computed quantity of zero sends no order, and only this message is logged.
                this.AddMessage("Not sending order: " + symbol + "; for 0 Shares", "Quick Button", true);
            }
        }
    }
}
