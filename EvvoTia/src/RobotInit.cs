/*
 * Connects the brokerage robot window to the host program. At start-up it adds Tools menu entries
 * and a toolbar panel, registers layout types, and assigns handlers to GuiEnvironment delegates,
 * so that charts, context menus and races call into this class. Every path shares the single
 * _theRobot reference. That reference is found among open forms, restored from a saved layout, or
 * created new before the robot is used. Chart clicks become either order-entry models sent through
 * orderEntry_TradeSubmitted2 or alert rows passed to a strategy. Context menus gain a "Trade
 * <symbol>" submenu whose items hold their strategy and row data until they are clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyleNia.Extensions;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.AI;
using CyleNia.TIProGUI.RealTimeStockRace;
using CyleNia.ZenbeLio;
using Instrument = CyleNia.MiscSupport.Instrument;

namespace EvvoTia
{
    /// <summary>
    /// Instances come only from GetExtensions because the constructor is private, and MainInit must
    /// run before any GuiEnvironment hook reaches this object.
    /// </summary>
    public class RobotInit : IMainInit
    {
        /// <summary>
        /// Passed as the time-in-force for chart trades that carry a quote quantity;
        /// ChartManualTradeInitiated matches it to none of its named cases, so it falls through to
        /// "DAY".
        /// </summary>
        private const string DAY_TIF = "day";

        /// <summary>
        /// The host calls this with its main program object, which is cast to IMainProgram, so any
        /// other type throws InvalidCastException. It returns a one-element list holding the new
        /// RobotInit.
        /// </summary>
        public static IList<Object> GetExtensions(Object mainProgram)
        {
            return new List<Object>(1)
            {
                new RobotInit((IMainProgram)mainProgram),
            };
        }

        private readonly IMainProgram _mainProgram;
        /// <summary>
        /// Dock name and title handed to LayoutManager.Restore whenever the robot or the launch
        /// form is rebuilt from a saved layout file.
        /// </summary>
        private string _mainDockPanelName = "MainDockForm";
        private string _mainDockPanelTitle = "CyleNia Pro Dock";
        /// <summary>
        /// Robot window shared by every handler here. It may be null or disposed, so callers either
        /// run FindExistingRobotForm and check both, or go through ShowRobotInstance or
        /// EnsureRobotInstance, which try to replace it.
        /// </summary>
        public Robot _theRobot;

        private RobotInit(IMainProgram mainProgram)
        {
            _mainProgram = mainProgram;
        }

        /// <summary>
        /// Until this runs, none of the menus, toolbar callbacks, layout types or GuiEnvironment
        /// hooks below exist.
        /// </summary>
        public void MainInit()
        {
            _mainProgram.AddToToolsMenu("&Brokerage Plus",
                                    () => { ShowRobotInstance(); }).Image = Robot.WindowIconCache.MenuImage;

            _mainProgram.AddToToolsMenu("Money Machine",
            () => { ShowMoneyMachineLaunchForm(); }).Image = Properties.Resources.mm_icon;

            // The toolbar panel, with one callback that shows the robot and one that connects
            // simulated trading, is added only when GuiEnvironment.OPTIMA is false.
            if (!GuiEnvironment.OPTIMA)
            {
                _mainProgram.AddPanelToToolBar(delegate()
                                               {
                                                   ShowRobotInstance();
                                               },
                                               delegate()
                                               {
                                                   ConnectToSimulatedTrading();
                                               });
            }

            // Registration lets the layout manager recreate these forms from a saved layout, which
            // FindOrCreateRobotInstance and ShowMoneyMachineLaunchForm depend on when they call
            // Restore.
            Robot.RegisterLayout();
            FormWithSingleControl.RegisterLayout();
            TradeEntry.RegisterLayout();
            OrderEntryForm.RegisterLayout();
            MoneyMachineLaunchForm.RegisterLayout();

            // From here on, other code invokes these methods through GuiEnvironment, so their
            // signatures must keep matching the delegate types.
            GuiEnvironment.RobotStrategyMenuCode = AddStrategyItemsToMenu;
            GuiEnvironment.ChartTradeInitiated = ChartTradeInitiated;
            GuiEnvironment.ChartManualTradeInitiated = ChartManualTradeInitiated;
            GuiEnvironment.ChartBracketOrderTradeInitiated = ChartBracketOrderTradeInitiated;
            GuiEnvironment.ChartAddBracketToTrade = ChartAddBracketToTrade;
            GuiEnvironment.RobotStrategyEditMenu = AddEdtStrategyItemToMenu;
            GuiEnvironment.ChartOpenStrategyTab = OpenChartStrategyTab;
            GuiEnvironment.ChartOpenRobotInstance = OpenRobotInstance;
            GuiEnvironment.ChartEditDefaultStrategy = EditDefaultChartStrategy;
            GuiEnvironment.LaunchMoneyMachineFromRace = LaunchMoneyMachineFromRace;
        }

        /// <summary>
        /// This adds the edit strategy item to the chart menu
        /// </summary>
        /// <param name="menuStrip"></param>
        /// <param name="isLong"></param>
        /// <param name="clearMenuItems"></param>
        private void AddEdtStrategyItemToMenu(ContextMenuStrip menuStrip, bool isLong, bool clearMenuItems)
        {
            // On an empty strip nothing is removed or added, so the edit items appear only on a
            // menu that already has entries.
            if (menuStrip.Items.Count > 0)
            {
                // Every RobotMenuItem is removed, including a "Trade" submenu added by
                // AddStrategyItemsToMenu, along with any separator directly after it. ToList
                // copies the matches so that removing items does not disturb the enumeration.
                IEnumerable<RobotMenuItem> robotMenuItems = menuStrip.Items.OfType<RobotMenuItem>();
                if (robotMenuItems != null)
                {
                    foreach (RobotMenuItem robotMenuItem in robotMenuItems.ToList())
                    {
                        int robotMenuIndex = menuStrip.Items.IndexOf(robotMenuItem);
                        menuStrip.Items.Remove(robotMenuItem);
                        // After the removal, a following separator has slid into the removed
                        // item's index; the count check keeps that index in range when the item
                        // was the last one.
                        if (menuStrip.Items.Count > robotMenuIndex)
                        {
                            ToolStripSeparator separator = menuStrip.Items[robotMenuIndex] as ToolStripSeparator;
                            if (separator != null)
                            {
                                menuStrip.Items.Remove(separator);
                            }
                        }
                    }
                }
                // With clearMenuItems set, the call only strips the old items and adds none.
                if (clearMenuItems)
                {
                    return;
                }

                // Both items are added but only one is visible: the buy item when isLong is true,
                // the short item otherwise. Both are RobotMenuItem, so the next call removes them.
                RobotMenuItem longStrategyMenuItem = new RobotMenuItem();
                longStrategyMenuItem.Visible = isLong;
                longStrategyMenuItem.Text = "Edit Chart Buy Strategy...";
                longStrategyMenuItem.Click += EditLongStrategyMenuItem_Click;
                menuStrip.Items.Add(longStrategyMenuItem);

                RobotMenuItem shortStrategyMenuItem = new RobotMenuItem();
                shortStrategyMenuItem.Visible = !isLong;
                shortStrategyMenuItem.Text = "Edit Chart Short Strategy...";
                shortStrategyMenuItem.Click += EditShortStrategyMenuItem_Click;
                menuStrip.Items.Add(shortStrategyMenuItem);
            }
        }

        /// <summary>
        /// Makes sure a robot exists without changing its window state or focus.
        /// </summary>
        private void OpenRobotInstance()
        {
            EnsureRobotInstance();
        }

        /// <summary>
        /// ShowRobotInstance runs first so the window is found or created and brought forward
        /// before the tab opens.
        /// </summary>
        private void OpenChartStrategyTab()
        {
            ShowRobotInstance();
            _theRobot.OpenChartStrategyTab();
        }

        private void EditDefaultChartStrategy(bool isBuy)
        {
            ShowRobotInstance();
            _theRobot.EditDefaultChartStrategy(isBuy);
        }

        /// <summary>
        /// Turns a chart click into a trade and does nothing when no live robot form is found. The
        /// buy and short branches mirror each other with opposite price comparisons.
        /// </summary>
        public void ChartTradeInitiated(string symbol, double orderPrice, double lastPrice, bool isBuy, string quoteType, string accountName, double? quoteQuantity)
        {
            FindExistingRobotForm();
            if (_theRobot != null && !_theRobot.IsDisposed)
            {
                // Candidates are the robot's user strategies flagged for chart buying or chart
                // shorting; only the first entry of the matching list is ever used.
                List<TradingStrategy> buyChartStrategies = _theRobot.UserStrategies.ToList().Where(x => x.Long && x.ChartLongStrategy).ToList();
                List<TradingStrategy> shortChartStrategies = _theRobot.UserStrategies.ToList().Where(x => !x.Long && x.ChartShortStrategy).ToList();

                if (isBuy)
                {
                    // The row imitates an alert row, with the last price as c_Price and a
                    // manual-initiation flag.
                    RowData rowData = new RowData();
                    rowData.Data["SYMBOL"] = symbol;
                    rowData.Data["c_Price"] = lastPrice;
                    rowData.Data["MANUALLY_INITIATED"] = "1";
                    // For a buy, a price above the last trade needs a stop entry and one at or
                    // below needs a limit. With last 10.00, an order at 10.50 gives STP with
                    // EntryStopPrice 10.50, while 9.80 gives LMT with EntryLimitPrice 9.80.
                    if (orderPrice > lastPrice)
                    {
                        rowData.Data["ENTRY_ORDER_TYPE"] = "STP";
                        rowData.Data["EntryStopPrice"] = orderPrice;
                    }
                    else if (orderPrice <= lastPrice)
                    {
                        rowData.Data["ENTRY_ORDER_TYPE"] = "LMT";
                        rowData.Data["EntryLimitPrice"] = orderPrice;
                    }
                    // A quote type together with a quantity sends a direct order instead of a
                    // strategy alert. ChartManualTradeInitiated maps the STP or LMT code to a stop
                    // or limit order and uses day time-in-force.
                    if (quoteType.HasValue() && quoteQuantity != null)
                    {
                        string orderType = (string)rowData.Data["ENTRY_ORDER_TYPE"];
                        ChartManualTradeInitiated(symbol, isBuy, orderPrice, quoteQuantity.Value, orderType, accountName, quoteType, lastPrice, DAY_TIF);
                    }
                    else if (buyChartStrategies.Count > 0)
                    {
                        // Without a quantity, the first chart buy strategy receives the row; if no
                        // strategy is flagged, the click does nothing.
                        TradingStrategy strategy = buyChartStrategies[0];
                        _theRobot.ProcessAlertReceived(rowData, strategy, (decimal)lastPrice);
                    }
                }
                else if (!isBuy)
                {
                    RowData rowData = new RowData();
                    rowData.Data["SYMBOL"] = symbol;
                    rowData.Data["c_Price"] = lastPrice;
                    rowData.Data["MANUALLY_INITIATED"] = "1";
                    // For a short the comparison flips: a price below the last trade is a stop
                    // entry and one at or above is a limit. With last 10.00, an order at 9.50
                    // gives STP.
                    if (orderPrice < lastPrice)
                    {
                        rowData.Data["ENTRY_ORDER_TYPE"] = "STP";
                        rowData.Data["EntryStopPrice"] = orderPrice;
                    }
                    else if (orderPrice >= lastPrice)
                    {
                        rowData.Data["ENTRY_ORDER_TYPE"] = "LMT";
                        rowData.Data["EntryLimitPrice"] = orderPrice;
                    }
                    if (quoteType.HasValue() && quoteQuantity != null)
                    {
                        string orderType = (string)rowData.Data["ENTRY_ORDER_TYPE"];
                        ChartManualTradeInitiated(symbol, isBuy, orderPrice, quoteQuantity.Value, orderType, accountName, quoteType, lastPrice, DAY_TIF);
                    }
                    else if (shortChartStrategies.Count > 0)
                    {
                        TradingStrategy strategy = shortChartStrategies[0];
                        _theRobot.ProcessAlertReceived(rowData, strategy, (decimal)lastPrice);
                    }
                }
            }
        }

        /// <summary>
        /// The account name must resolve to a broker and then an account, and
        /// OrderEntryModel.CreateFrom must return a model. If any of these steps gives null or
        /// empty, the request is dropped without a message.
        /// </summary>
        public void ChartBracketOrderTradeInitiated(ChartBracketOrderEntryModel model)
        {
            FindExistingRobotForm();
            if (_theRobot != null && !_theRobot.IsDisposed)
            {
                if (String.IsNullOrEmpty(model.AccountName))
                    return;
                IBroker broker = _theRobot.GetBroker(model.AccountName);
                if (broker == null)
                    return;
                Account account = _theRobot.GetAccount(broker, model.AccountName);
                if (account == null)
                    return;
                OrderEntryModel orderEntryModel = OrderEntryModel.CreateFrom(model, _theRobot, account);
                if (orderEntryModel == null)
                    return;
                _theRobot.orderEntry_TradeSubmitted2(orderEntryModel);
            }
        }

        /// <summary>
        /// Hands the target and stop-loss prices for an existing order to the robot; nothing
        /// happens without a live robot form.
        /// </summary>
        private void ChartAddBracketToTrade(string orderId, double? targetPrice, double? stopLossPrice, string ocaGroup = null)
        {
            FindExistingRobotForm();
            if (_theRobot != null && !_theRobot.IsDisposed)
            {
                _theRobot.AddBracketOrdersToTrade(orderId, targetPrice, stopLossPrice, ocaGroup);
            }
        }

        /// <summary>
        /// Builds an OrderEntryModel from chart parameters and submits it through
        /// orderEntry_TradeSubmitted2. It returns without an order when there is no live robot, the
        /// account name is empty, or the broker, account or dollar-based share count cannot be
        /// found.
        /// </summary>
        public void ChartManualTradeInitiated(string symbol, bool isBuy, double price, double quoteQuantity, string orderType, string accountName, string quoteType, double lastPrice, string tif, string ocaGroup = null, TradeOrderSource? source = null, bool? autoSend = null, Action OnCanceledExecuteTradeImmediately = null)
        {
            FindExistingRobotForm();
            if (_theRobot != null && !_theRobot.IsDisposed)
            {
                if (String.IsNullOrEmpty(accountName))
                    return;
                IBroker broker = _theRobot.GetBroker(accountName);
                if (broker == null)
                    return;
                Account account = _theRobot.GetAccount(broker, accountName);
                if (account == null)
                    return;

                // Limit is the default trade type; only "stop"/"stp" and "market"/"mkt", in any
                // letter case, change it.
                OrderEntryModel orderEntryModel = new OrderEntryModel()
                {
                    AutoSend = autoSend,
                    OnCanceledExecuteTradeImmediately = OnCanceledExecuteTradeImmediately,
                    TradeType = TradeType.Limit,
                };
                if (orderType.EqualsIgnoreCase("stop") || orderType.EqualsIgnoreCase("stp"))
                {
                    orderEntryModel.TradeType = TradeType.Stop;
                }
                else if (orderType.EqualsIgnoreCase("market") || orderType.EqualsIgnoreCase("mkt"))
                {
                    orderEntryModel.TradeType = TradeType.Market;
                }


                // "week" becomes GTD lasting 60*60*24*7 = 604800 seconds and "gtc" becomes GTC.
                // The two FillPrePost variants set DAY or GTC and allow pre- and post-market fills
                // only on limit orders. Anything else, including DAY_TIF, becomes DAY.
                if (tif.EqualsIgnoreCase("week"))
                {
                    orderEntryModel.TimeInForce = "GTD";
                    orderEntryModel.LimitGoodForSeconds = 60 * 60 * 24 * 7;
                }
                else if (tif.EqualsIgnoreCase("gtc"))
                    orderEntryModel.TimeInForce = "GTC";
                else if (tif.EqualsIgnoreCase("DayFillPrePost"))
                {
                    orderEntryModel.TimeInForce = "DAY";
                    if (orderEntryModel.TradeType == TradeType.Limit)
                        orderEntryModel.FillPrePostMarket = true;
                }
                else if (tif.EqualsIgnoreCase("GTCFillPrePost"))
                {
                    orderEntryModel.TimeInForce = "GTC";
                    if (orderEntryModel.TradeType == TradeType.Limit)
                        orderEntryModel.FillPrePostMarket = true;
                }
                else
                    orderEntryModel.TimeInForce = "DAY";

                // A dollar quote is cast to int before conversion to shares for the symbol's stock
                // instrument, so 1500.75 dollars is passed as 1500; a null result cancels the
                // order. Any other quote type treats the quantity as a share count.
                if (quoteType.EqualsIgnoreCase("Dollars") || quoteType.EqualsIgnoreCase("dlrs"))
                {
                    decimal? shares = OrderEntryControl.CalculateSharesFromQuantity(_theRobot.GetInstrument(symbol, "STK"), (int)quoteQuantity);
                    if (shares == null)
                        return;
                    orderEntryModel.Shares = shares.Value;
                }
                else orderEntryModel.Shares = (decimal)quoteQuantity;

                orderEntryModel.OrderAccount = account;

                // Only limit orders get Price and only stop orders get StopPrice; a market order
                // carries neither.
                if (orderEntryModel.TradeType == TradeType.Limit)
                    orderEntryModel.Price = (decimal)price;
                else if (orderEntryModel.TradeType == TradeType.Stop)
                    orderEntryModel.StopPrice = (decimal)price;

                orderEntryModel.Symbol = symbol;
                orderEntryModel.Buy = isBuy;

                // An OCA group is attached only for a non-empty name, and TradeOrderSource is set
                // only when given, so the model keeps its own default otherwise.
                if (!String.IsNullOrEmpty(ocaGroup))
                {
                    orderEntryModel.OcaGroup = new OcaGroup(ocaGroup);
                }

                if (source.HasValue)
                {
                    orderEntryModel.TradeOrderSource = source.Value;
                }

                _theRobot.orderEntry_TradeSubmitted2(orderEntryModel);
            }
        }

        /// <summary>
        /// Makes sure a robot window exists, returns it from minimized or maximized to normal, and
        /// brings it to the front.
        /// </summary>
        private void ShowRobotInstance()
        {
            if (_theRobot == null ||
                _theRobot.IsDisposed)
            {
                // Tries an open robot form first, then a saved layout, then a new Robot.
                FindOrCreateRobotInstance();
            }

            if (_theRobot.WindowState != FormWindowState.Normal)
                _theRobot.WindowState = FormWindowState.Normal;

            _theRobot.BringToFront();
        }

        private void EnsureRobotInstance()
        {
            if (_theRobot == null ||
                _theRobot.IsDisposed)
            {
                FindOrCreateRobotInstance();
            }
        }


        /// <summary>
        /// The robot window is found or shown first; only then is it asked to connect to simulated
        /// trading.
        /// </summary>
        private void ConnectToSimulatedTrading()
        {
            ShowRobotInstance();
            _theRobot.ConnectToSimulatedTrading();

        }

        private void ShowMoneyMachineLaunchForm()
        {
            // The launch form opens only if the authorizations contain at least one of the two
            // keys set to true; all other users get a message. Access first shows the robot and
            // connects simulated trading, because the launch form is held by the robot.
            if (GuiEnvironment.Authorizations.Count > 0 && ((GuiEnvironment.Authorizations.ContainsKey("bplusholly") && GuiEnvironment.Authorizations["bplusholly"]) || (GuiEnvironment.Authorizations.ContainsKey("ai") && GuiEnvironment.Authorizations["ai"])))
            {
                ShowRobotInstance();

                _theRobot.ConnectToSimulatedTrading();

                // A missing or disposed launch form is rebuilt from the user's layout file, then
                // from the shared copy under CommonApplicationData\<AppNameInternal>, and is
                // constructed new only when neither file exists.
                if (_theRobot.MoneyMachineLaunchForm == null || _theRobot.MoneyMachineLaunchForm.IsDisposed)
                {
                    var layoutManager = LayoutManager.Instance();
                    var filename = layoutManager.Directory + "\\" + MoneyMachineLaunchForm.DEFAULT_FILENAME;
                    var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    var commonUserFile = commonApplicationData + "\\" + _mainProgram.AppNameInternal + "\\" +
                                         MoneyMachineLaunchForm.DEFAULT_FILENAME;
                    System.Xml.XmlNode xmlNode = null;

                    if (System.IO.File.Exists(filename))
                    {
                        xmlNode = layoutManager.GetXmlFromFile(filename);
                    }
                    else if (System.IO.File.Exists(commonUserFile))
                    {
                        xmlNode = layoutManager.GetXmlFromFile(commonUserFile);
                    }

                    if (xmlNode != null)
                    {
                        layoutManager.Restore(xmlNode, false, false, GuiEnvironment.openInDockWindow, _mainDockPanelName,
                            _mainDockPanelTitle, -200, false);

                        // Restoring the layout creates forms, so the open-forms scan runs again to
                        // refresh _theRobot before its launch form is used.
                        FindExistingRobotForm();
                    }
                    else
                    {
                        _theRobot.MoneyMachineLaunchForm = new MoneyMachineLaunchForm(_theRobot);
                    }
                }

                // A form that is already visible is brought forward; a hidden or new one is shown.
                if (_theRobot.MoneyMachineLaunchForm.Visible)
                {
                    _theRobot.MoneyMachineLaunchForm.BringToFront();
                }
                else
                {
                    _theRobot.MoneyMachineLaunchForm.Show();
                }
            }
            else
            {
                MessageBox.Show("The Money Machine is for Premium Users Only", "CyleNia");
            }
        }

        private async void LaunchMoneyMachineFromRace(IMoneyMachineRace realTimeStockRaceForm)
        {
            // Uses the same authorization test as ShowMoneyMachineLaunchForm. The method is async,
            // so the wait below yields to the UI thread instead of blocking it.
            if (GuiEnvironment.Authorizations.Count > 0 && ((GuiEnvironment.Authorizations.ContainsKey("bplusholly") && GuiEnvironment.Authorizations["bplusholly"]) || (GuiEnvironment.Authorizations.ContainsKey("ai") && GuiEnvironment.Authorizations["ai"])))
            {
                ShowRobotInstance();
                // Simulated trading is connected only if it is not connected already.
                if (!_theRobot.SimulatedTradingConnected)
                    _theRobot.ConnectToSimulatedTrading();
                // The race is cast with "as", so an IMoneyMachineRace of another type is passed as
                // null. A null grid ends the call without a message.
                var positionsGrid = _theRobot.GetPositionsGridWithDefaultRaceMoneyMachineSettings(realTimeStockRaceForm as RealTimeStockRaceForm);
                if (positionsGrid != null)
                {
                    // A grid whose Money Machine is already running means another race is using
                    // the default profile, and the user is told so.
                    if (!positionsGrid.MoneyMachineRunning)
                    {
                        // Polls once a second until the broker has finished initializing and the
                        // grid has at least one account; there is no time limit.
                        while (_theRobot.BrokerInitializing() || positionsGrid.Accounts.Count == 0)
                        {
                            await Task.Delay(TimeSpan.FromSeconds(1));
                        }
                        // The race must still be running after the wait. The attach flags are set
                        // before the start call, and AttachedToMoneyMachine is reset if
                        // StartStopMoneyMachineButtonClick returns false; on success the race's
                        // launch button is disabled.
                        if (realTimeStockRaceForm.RaceRunning)
                        {
                            realTimeStockRaceForm.CanAttachToMoneyMachine = true;
                            realTimeStockRaceForm.AttachedToMoneyMachine = true;
                            var result = positionsGrid.StartStopMoneyMachineButtonClick(realTimeStockRaceForm as RealTimeStockRaceForm);
                            if (result)
                            {
                                realTimeStockRaceForm.EnableDisableLaunchMoneyMachineButton(false);
                            }
                            else
                            {
                                realTimeStockRaceForm.AttachedToMoneyMachine = false;
                            }
                        }
                        else
                        {
                            MessageBox.Show("The race should be running before starting the Money Machine.", "CyleNia");
                        }
                    }
                    else
                    {
                        MessageBox.Show("A race is already using the Money Machine Race Default Profile.", "CyleNia");
                    }
                }
            }
            else
            {
                MessageBox.Show("The Money Machine is for Premium Users Only", "CyleNia");
            }

        }

        /// <summary>
        /// Finds and initializes _theRobot
        /// </summary>
        private void FindExistingRobotForm()
        {
            // Snapshots the undisposed open forms and keeps the last Robot found. If none is open,
            // _theRobot keeps its previous value, which may be null or disposed, so callers check
            // both.
            foreach (Form form in Application.OpenForms.Cast<Form>().Where(x => !x.IsDisposed).ToList())
            {
                if (form is Robot robot)
                    _theRobot = robot;
            }
        }

        /// <summary>
        /// Tries an open robot form, then a layout from the user's layout directory, then the
        /// shared copy under CommonApplicationData\&lt;AppNameInternal&gt;, and finally a new Robot
        /// on the main program's connection.
        /// </summary>
        private void FindOrCreateRobotInstance()
        {
            FindExistingRobotForm();
            if (_theRobot == null || _theRobot.IsDisposed)
            {
                var layoutManager = LayoutManager.Instance();
                var filename = layoutManager.Directory + "\\" + Robot.DEFAULT_FILENAME;
                var commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                var commonUserFile = commonApplicationData + "\\" + _mainProgram.AppNameInternal + "\\" + Robot.DEFAULT_FILENAME;

                System.Xml.XmlNode xmlNode = null;
                
                if (System.IO.File.Exists(filename))
                {
                    xmlNode = layoutManager.GetXmlFromFile(filename);
                }
                else if (System.IO.File.Exists(commonUserFile))
                {
                    xmlNode = layoutManager.GetXmlFromFile(commonUserFile);
                }
                
                if (xmlNode != null)
                {
                    layoutManager.Restore(xmlNode, false, false, GuiEnvironment.openInDockWindow, _mainDockPanelName, _mainDockPanelTitle, -200, false);

                    // Restore builds the robot form from the layout, so it is picked up by
                    // scanning the open forms again.
                    FindExistingRobotForm();
                }
                else
                {
                    _theRobot = new Robot(_mainProgram.ConnectionMaster);
                    _theRobot.Show();
                    // CLICKED_MAIN_FORM_MENU is set only on robots created here, not on restored
                    // ones.
                    _theRobot.CLICKED_MAIN_FORM_MENU = true;
                }
            }
        }

        /// <summary>
        /// Rebuilds the "Trade &lt;symbol&gt;" submenu on a context menu. Only the first old
        /// RobotMenuItem and the separator after it are removed, which keeps repeated calls from
        /// stacking entries.
        /// </summary>
        private void AddStrategyItemsToMenu(ContextMenuStrip menuStrip, string symbol, string source, RowData rowData)
        {
            if (menuStrip.Items.Count > 0)
            {
                IEnumerable<RobotMenuItem> robotMenuItems = menuStrip.Items.OfType<RobotMenuItem>();
                if (robotMenuItems.Count() > 0)
                {
                    RobotMenuItem robotMenuItem = robotMenuItems.First();
                    if (robotMenuItem != null)
                    {
                        int robotMenuIndex = menuStrip.Items.IndexOf(robotMenuItem);
                        menuStrip.Items.Remove(robotMenuItem);
                        if (menuStrip.Items.Count > robotMenuIndex)
                        {
                            ToolStripSeparator separator = menuStrip.Items[robotMenuIndex] as ToolStripSeparator;
                            if (separator != null)
                            {
                                menuStrip.Items.Remove(separator);
                            }
                        }
                    }
                }
            }

            // A null or empty symbol leaves the menu with the old item removed and nothing added.
            if (symbol == null || symbol == "")
                return;

            RobotMenuItem itemRobot = new RobotMenuItem();
            itemRobot.Text = "Trade " + symbol;
            itemRobot.Click += RobotMenuItem_Click;

            ToolStripSeparator separatorAdded = new ToolStripSeparator();
            
            // Both inserts go to index 0, so the menu reads "Trade <symbol>" followed by the
            // separator. Source "TL" gets no separator, and the removal step then finds none to
            // delete.
            if (source != "TL")
            {
                menuStrip.Items.Insert(0, separatorAdded);
            }

            menuStrip.Items.Insert(0, itemRobot);

            // The Trade item is added even without a robot; strategy items appear only when a live
            // robot form is found.
            FindExistingRobotForm();

            if (_theRobot != null && !_theRobot.IsDisposed)
            {
                // Strategies are split by Long: long ones get green BUY items and the others red
                // SHORT items, with a separator between the groups only when both have entries.
                List<TradingStrategy> longStrategies = _theRobot.UserStrategies.ToList().Where(x => x.Long).ToList();
                List<TradingStrategy> shortStrategies = _theRobot.UserStrategies.ToList().Where(x => !x.Long).ToList();
                
                foreach (TradingStrategy strategy in longStrategies)
                {
                    StrategyMenuItem itemTemplate = new StrategyMenuItem(strategy, symbol, source, rowData);
                    itemTemplate.Text = "BUY using " + strategy.Name;
                    itemTemplate.ForeColor = System.Drawing.Color.Green;
                    itemTemplate.Click += StrategyMenuItem_Click;
                    // Enabled reflects the robot's connection when the menu is built, not when the
                    // item is clicked.
                    itemTemplate.Enabled = _theRobot.Connected;
                    itemRobot.DropDownItems.Add(itemTemplate);
                }

                //Add the separator between BuyStrategies and ShortStrategies
                if (longStrategies.Count > 0 && shortStrategies.Count > 0)
                    itemRobot.DropDownItems.Add(new ToolStripSeparator());

                foreach (TradingStrategy strategy in shortStrategies)
                {
                    StrategyMenuItem itemTemplate = new StrategyMenuItem(strategy, symbol, source, rowData);
                    itemTemplate.Text = "SHORT using " + strategy.Name;
                    itemTemplate.ForeColor = System.Drawing.Color.Red;
                    itemTemplate.Click += StrategyMenuItem_Click;
                    itemTemplate.Enabled = _theRobot.Connected;
                    itemRobot.DropDownItems.Add(itemTemplate);
                }

                // With no user strategies at all, a disabled placeholder item is shown instead.
                if (longStrategies.Count == 0 && shortStrategies.Count == 0)
                {
                    ToolStripMenuItem itemNone = new ToolStripMenuItem();
                    itemNone.Text = "No strategies in Brokerage+";
                    itemNone.Enabled = false;
                    itemRobot.DropDownItems.Add(itemNone);
                }
                
                //Only AI right clicks will have this rowData value of 1
                if (rowData != null && rowData.GetAsDouble("IS_AI_TRADE", 0) == 1)
                {
                    // The risk-off item gets GetAiTradeData(rowData, true) and the risk-on item
                    // gets the data from GetAiTradeData(rowData, false). Both carry the row's ID
                    // as the order reference.
                    RowData longRowData = AiUtils.GetAiTradeData(rowData, true);
                    // The row's ID, or an empty string when it is missing, becomes the order
                    // reference.
                    longRowData.Data["ORDER_REFERENCE"] = rowData.GetAsString("ID", "");
                    // IsLong from the risk-off data picks the direction; a null value adds no AI
                    // items.
                    bool? isLong = longRowData.GetAsBool("IsLong");

                    RowData shortRowData = AiUtils.GetAiTradeData(rowData, false);
                    shortRowData.Data["ORDER_REFERENCE"] = rowData.GetAsString("ID", "");
                    // The AI items use the robot returned by RobotUtils.FindExistingRobotForm,
                    // while their Enabled state reads _theRobot, which was checked just above.
                    Robot robot = RobotUtils.FindExistingRobotForm();
                    if(robot != null)
                    {
                        // The stock instrument is used only to build each item's summary text.
                        Instrument instrument = robot.GetInstrument(symbol, "STK");
                        if (isLong != null)
                        {
                            // Each AI item is also inserted at index 0, so the final order is the
                            // risk-on item, the risk-off item, this separator, and then the user
                            // strategies.
                            itemRobot.DropDownItems.Insert(0, new ToolStripSeparator());
                            //Default trade shortcuts:
                            if (isLong.Value && robot.HollyLongStrategy != null)
                            {
                                //AI using default demo amount trade
                                StrategyMenuItem itemAiDefaultDemo = new StrategyMenuItem(robot.HollyLongStrategy, symbol, source, longRowData);
                                itemAiDefaultDemo.Text = "BUY " + AiUtils.GetAiRiskModeLabel(AiUtils.AiRiskMode.RiskOff) + " using Holly AI: " + robot.HollyLongStrategy.GetSummary(longRowData, instrument);
                                itemAiDefaultDemo.ForeColor = System.Drawing.Color.Green;
                                // Removing before adding leaves exactly one subscription of the
                                // handler; on a fresh item the removal does nothing.
                                itemAiDefaultDemo.Click -= HollyStrategyMenuItem_Click;
                                itemAiDefaultDemo.Click += HollyStrategyMenuItem_Click;
                                itemAiDefaultDemo.Enabled = _theRobot.Connected;

                                itemRobot.DropDownItems.Insert(0, itemAiDefaultDemo);

                                //AI using same amount as currently opened trade
                                StrategyMenuItem itemAiSameAmount = new StrategyMenuItem(robot.HollyLongStrategy, symbol, source, shortRowData);
                                itemAiSameAmount.Text = "BUY " + AiUtils.GetAiRiskModeLabel(AiUtils.AiRiskMode.RiskOn) + " using Holly AI: " + robot.HollyLongStrategy.GetSummary(shortRowData, instrument);
                                itemAiSameAmount.ForeColor = System.Drawing.Color.Green;
                                itemAiSameAmount.Click -= HollyStrategyMenuItem_Click;
                                itemAiSameAmount.Click += HollyStrategyMenuItem_Click;
                                itemAiSameAmount.Enabled = _theRobot.Connected;
                                itemRobot.DropDownItems.Insert(0, itemAiSameAmount);
                            }
                            else if (!isLong.Value && robot.HollyShortStrategy != null)
                            {
                                //AI using demo amount trade
                                StrategyMenuItem itemAiDefaultDemo = new StrategyMenuItem(robot.HollyShortStrategy, symbol, source, longRowData);
                                // Mirrors the long case using the robot's short AI strategy, with
                                // SHORT text and red items.
                                itemAiDefaultDemo.Text = "SHORT " + AiUtils.GetAiRiskModeLabel(AiUtils.AiRiskMode.RiskOff) + " using Holly AI: " + robot.HollyShortStrategy.GetSummary(longRowData, instrument);
                                itemAiDefaultDemo.ForeColor = System.Drawing.Color.Red;
                                itemAiDefaultDemo.Click -= HollyStrategyMenuItem_Click;
                                itemAiDefaultDemo.Click += HollyStrategyMenuItem_Click;
                                itemAiDefaultDemo.Enabled = _theRobot.Connected;
                                itemRobot.DropDownItems.Insert(0, itemAiDefaultDemo);

                                //AI using same amount as currently opened trade
                                StrategyMenuItem itemAiSameAmount = new StrategyMenuItem(robot.HollyShortStrategy, symbol, source, shortRowData);
                                itemAiSameAmount.Text = "SHORT " + AiUtils.GetAiRiskModeLabel(AiUtils.AiRiskMode.RiskOn) + " using Holly AI: " + robot.HollyShortStrategy.GetSummary(shortRowData, instrument);
                                itemAiSameAmount.ForeColor = System.Drawing.Color.Red;
                                itemAiSameAmount.Click -= HollyStrategyMenuItem_Click;
                                itemAiSameAmount.Click += HollyStrategyMenuItem_Click;
                                itemAiSameAmount.Enabled = _theRobot.Connected;
                                itemRobot.DropDownItems.Insert(0, itemAiSameAmount);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the robot again at click time and passes the item's prepared AI row and
        /// strategy to ProcessAlertReceived. Nothing happens if the sender is not a
        /// StrategyMenuItem or no robot is open.
        /// </summary>
        private void HollyStrategyMenuItem_Click(object sender, EventArgs e)
        {
            Robot robot = RobotUtils.FindExistingRobotForm();
            if (robot != null)
            {
                StrategyMenuItem strategyMenuItem = sender as StrategyMenuItem;
                if (strategyMenuItem != null)
                {
                    robot.ProcessAlertReceived(strategyMenuItem.RowData, strategyMenuItem.Strategy);
                }
            }
        }

        /// <summary>
        /// Runs the clicked item's strategy on its row data, then records a usage string built from
        /// the trade's details.
        /// </summary>
        private void StrategyMenuItem_Click(object sender, EventArgs e)
        {
            StrategyMenuItem strategyMenuItem = sender as StrategyMenuItem;
            if (strategyMenuItem != null)
            {
                TradingStrategy strategy = strategyMenuItem.Strategy;
                string symbol = strategyMenuItem.Symbol;
                string source = strategyMenuItem.Source;
                RowData rowData = strategyMenuItem.RowData;
                // The item's own RowData is filled in and kept, so later clicks on the same item
                // already see these keys. SYMBOL and MANUALLY_INITIATED are added only if missing,
                // while TRADE_SOURCE is always overwritten with "trade_menu".
                if (rowData == null)
                {
                    rowData = new RowData();
                }
                if (!rowData.Data.ContainsKey("SYMBOL"))
                {
                    rowData.Data.Add("SYMBOL", symbol);
                }
                rowData.Data["TRADE_SOURCE"] = "trade_menu";
                if (!rowData.Data.ContainsKey("MANUALLY_INITIATED"))
                {
                    rowData.Data.Add("MANUALLY_INITIATED", "1");
                }
                strategy.ProcessAlert(rowData);

                // The direction code is B for a long strategy, S for a short one, and NA when
                // there is no strategy.
                string direction = "NA";
                if (strategy != null && strategy.Long)
                {
                    direction = "B";
                }
                else if (strategy != null && !strategy.Long)
                {
                    direction = "S";
                }
                string strategyName = "";
                if (strategy != null)
                {
                    strategyName = strategy.Name;
                }
                // The broker code comes from the strategy's broker, else from a lookup by account
                // name, else from a lookup by account object. A broker found by lookup is stored
                // on the strategy, so later clicks skip the lookup.
                string broker = "NA";
                if (strategy != null && strategy.Broker != null)
                {
                    broker = strategy.Broker.InternalCode();
                }
                else if (strategy != null && !String.IsNullOrEmpty(strategy.AccountName))
                {
                    strategy.Broker = _theRobot.GetBroker(strategy.AccountName);
                    if (strategy.Broker != null)
                    {
                        broker = strategy.Broker.InternalCode();
                    }
                }
                else if (strategy != null && strategy.Account != null)
                {
                    strategy.Broker = _theRobot.GetBroker(strategy.Account);
                    if (strategy.Broker != null)
                    {
                        broker = strategy.Broker.InternalCode();
                    }
                }

                // For symbol ABC, a long strategy named Breakout, source TL and broker code X, the
                // recorded string is "TRADE_THIS.ABC.B.TL.X.Breakout".
                GuiEnvironment.RecordUseCase(
                    "TRADE_THIS." + symbol + "." + direction + "." + source + "." + broker + "." + strategyName,
                    _mainProgram.ConnectionMaster.SendManager);
            }
        }

        private void RobotMenuItem_Click(object sender, EventArgs e)
        {
            // The top Trade item opens the robot window only when there is no robot, it is not
            // connected, or it has no strategies; otherwise clicking it does nothing further.
            if (_theRobot == null || !_theRobot.Connected || _theRobot.UserStrategies.Count == 0)
            {
                ShowRobotInstance();
            }
        }

        /// <summary>
        /// Shows the robot, then opens its default chart buy-strategy editor; the short handler
        /// below passes false instead.
        /// </summary>
        private void EditLongStrategyMenuItem_Click(object sender, EventArgs e)
        {
            ShowRobotInstance();
            _theRobot.EditDefaultChartStrategy(true);
        }

        private void EditShortStrategyMenuItem_Click(object sender, EventArgs e)
        {
            ShowRobotInstance();
            _theRobot.EditDefaultChartStrategy(false);
        }

        /// <summary>
        /// Marker type: both menu builders find and remove their own items by this type.
        /// </summary>
        private class RobotMenuItem : ToolStripMenuItem
        {
            public RobotMenuItem()
            {
            }
        }

        /// <summary>
        /// Holds the strategy, symbol, source and row data chosen when the menu was built, so the
        /// click handlers can act on them later; the properties only read these values.
        /// </summary>
        private class StrategyMenuItem : ToolStripMenuItem
        {
            private TradingStrategy _strategy;
            private string _symbol = "";
            private string _source = "";
            private RowData _rowData;

            public TradingStrategy Strategy
            {
                get { return _strategy; }
            }

            public string Symbol
            {
                get { return _symbol; }
            }

            public string Source
            {
                get { return _source; }
            }

            public RowData RowData
            {
                get { return _rowData; }
            }

            public StrategyMenuItem(TradingStrategy strategy, string symbol, string source, RowData rowData)
            {
                _strategy = strategy;
                _symbol = symbol;
                _source = source;
                _rowData = rowData;
            }
        }
    }
}
