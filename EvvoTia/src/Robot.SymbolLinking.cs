/*
 * Part of the main robot form: it turns order-entry input into trade rows, sends and cancels Money
 * Machine auto-trades through each account's broker, and looks up strategies, instruments,
 * positions and orders in the form's shared lists. Top-list replies come back through OnRowData,
 * where the token's client info decides whether an instrument gets a smart stop or a pending trade
 * signal gets its filter values before ProcessAlertReceived runs. Simulated trading is found by
 * the broker internal code "PAP", and brokers are connected by clicking their "Connection" menu
 * items. Symbol changes go to every order-entry control found in tab pages and open forms, and the
 * same searches are used to find the Positions grid for a race's default Money Machine session.
 */
using CefSharp;
using Informacija;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Security.Permissions;
using System.Web.UI;
using System.Windows.Forms;
using UserControl = System.Windows.Forms.UserControl;
using Newtonsoft.Json;
using DalneVia;
using CyleNia;
using CyleNia.Extensions;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.Extensions;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.Properties;
using CyleNia.TIProGUI.RealTimeStockRace;
using static CyleNia.ZenbeLio.TopListRequest;

namespace EvvoTia
{
    public partial class Robot : Form, ISaveLayout, IMainProgram, ICultureListener, IFont, ISnapToGrid, IAccountStatusChanged, TopListRequest.Listener, IAcceptSymbolLinking, IHaveGrids, ICanRefreshNow, ISymbolLinkingChannel, IHandlesStrategies, ILoadedGlobalSettingsReceiver
    {
        /// <summary>
        /// Builds the row sent when a trade is submitted from an order-entry control.
        /// TradeDirection is "1" for buy and "0" for sell, and the optional prices, shares and time
        /// stop are added only when they are non-null. For example, a buy with Price 10.5 and
        /// nothing else set yields SYMBOL, TradeDirection "1", TRADE_SOURCE, MANUALLY_INITIATED,
        /// EntryLimitPrice and GoodForSeconds.
        /// </summary>
        public RowData BuildOrderEntryTradeSubmitted2RowData(IOrderEntryControl orderEntryControl)
        {
            decimal? stopPrice = null;
            // The stop price is cast to decimal before it is stored, so EntryStopPrice holds a
            // decimal while EntryLimitPrice keeps whatever type Price has.
            if (orderEntryControl.StopPrice != null) { stopPrice = (decimal)orderEntryControl.StopPrice; }
            RowData rd = new RowData();
            rd.Data.Add("SYMBOL", orderEntryControl.Symbol);
            rd.Data.Add("TradeDirection", orderEntryControl.Buy ? "1" : "0");
            rd.Data["TRADE_SOURCE"] = "order_entry";
            rd.Data.Add("MANUALLY_INITIATED", "1");
            if (orderEntryControl.Price != null)
            {
                rd.Data.Add("EntryLimitPrice", orderEntryControl.Price);
            }
            if (stopPrice != null)
            {
                rd.Data.Add("EntryStopPrice", stopPrice);
            }
            // GoodForSeconds is added with no null check, so the key is present on every row.
            rd.Data.Add("GoodForSeconds", orderEntryControl.LimitGoodForSeconds);
            if (orderEntryControl.Shares != null) { rd.Data.Add("TotalShares", (decimal)orderEntryControl.Shares); }
            if (orderEntryControl.TimeStop != null)
            {
                // The time stop is stored as a time_t value from ServerFormats.ToTimeT, not as a
                // DateTime.
                rd.Data.Add("TimeStopTimeT", ServerFormats.ToTimeT((DateTime)orderEntryControl.TimeStop));
            }
            return rd;
        }

        /// <summary>
        /// Same keys, in the same order and under the same null rules, as the IOrderEntryControl
        /// overload. A model-based entry and a control-based entry therefore produce rows that look
        /// the same.
        /// </summary>
        public RowData BuildOrderEntryTradeSubmitted2RowData(OrderEntryModel orderEntryControl)
        {
            decimal? stopPrice = null;
            if (orderEntryControl.StopPrice != null) { stopPrice = (decimal)orderEntryControl.StopPrice; }
            RowData rd = new RowData();
            rd.Data.Add("SYMBOL", orderEntryControl.Symbol);
            rd.Data.Add("TradeDirection", orderEntryControl.Buy ? "1" : "0");
            rd.Data["TRADE_SOURCE"] = "order_entry";
            rd.Data.Add("MANUALLY_INITIATED", "1");
            if (orderEntryControl.Price != null)
            {
                rd.Data.Add("EntryLimitPrice", orderEntryControl.Price);
            }
            if (stopPrice != null)
            {
                rd.Data.Add("EntryStopPrice", stopPrice);
            }
            rd.Data.Add("GoodForSeconds", orderEntryControl.LimitGoodForSeconds);
            if (orderEntryControl.Shares != null)
            { rd.Data.Add("TotalShares", (decimal)orderEntryControl.Shares); }
            if (orderEntryControl.TimeStop != null)
            { rd.Data.Add("TimeStopTimeT", ServerFormats.ToTimeT((DateTime)orderEntryControl.TimeStop)); }
            return rd;
        }

        /// <summary>
        /// Submits an auto-trade for the Money Machine. Zero shares return before any strategy is
        /// touched. The strategy from AssignStrategyToOrder is reset to describe this trade only
        /// when its Id is "1" or "-1". The order is sent only if the account has a broker. If it
        /// has none, the strategy fields may already have been changed, but nothing is submitted.
        /// </summary>
        public void MoneyMachine_TradeSubmitted(string symbol, Account account, TradeType tradeType, bool buy, decimal shares)
        {
            const string secType = "STK";
            const string tif = "GTD";
            if (shares == 0) return;
            TradingStrategy strategy = AssignStrategyToOrder(symbol, buy);
            if (strategy != null && (strategy.Id == "1" || strategy.Id == "-1"))
            {
                strategy.LastSymbol = symbol;
                // GetInstrument creates and registers an instrument when the symbol is unknown, so
                // Last can be 0 here; the next check then keeps the strategy's previous
                // LastSignalPrice.
                Instrument instrument = GetInstrument(strategy.LastSymbol, secType);
                if (instrument.Last > 0)
                {
                    strategy.LastSignalPrice = instrument.Last;
                }
                strategy.LastSignalTime = ServerFormats.Now;
                strategy.Account = account;
                strategy.TimeInForce = tif;
                strategy.TradeEntryType = TradeEntryType.Market;
                strategy.StopLossType = TradeStopLossType.Price;
                strategy.TargetType = TradeStopLossType.Price;
                strategy.OutsideRth = false;
            }
            if (account != null && account.Broker != null)
            {
                // Holding _tradeLock keeps the log message and the broker submission together with
                // any other code that takes the same lock.
                lock (_tradeLock)
                {
                    AddMessage("[Money Machine] Sending trade initiated from auto trading for " + symbol + ", buy=" + buy + ", tradetype=" + tradeType + ", shares=" +
                        shares, "Auto Trading", true);
                    // Market-style parameters: no limit or stop prices are passed. The order is
                    // tagged as TradeSignalAutoTrade with secType STK and time in force GTD.
                    account.Broker.SubmitOrder(account, symbol, buy, tradeType, shares, null, null, strategy, null, null, null, null, null, TradeOrderSource.TradeSignalAutoTrade,
                        secType, tif);
                }
            }
        }

        /// <summary>
        /// Cancels at most one order per call: the first in _orders that matches symbol, account,
        /// trade type, side and share count exactly and is neither filled nor canceled. For
        /// example, with two identical open buys of 100 shares, only the first is canceled. The
        /// cancel is tagged MoneyMachineAutoTrade.
        /// </summary>
        public void MoneyMachine_CancelOpenOrder(string symbol, Account account, TradeType tradeType, bool buy, decimal shares)
        {
            TradeOrder order = _orders.Where(x => x.Symbol == symbol && x.Account == account && x.TradeType == tradeType && x.Buy == buy && x.Shares == shares &&
                x.Status != TradeOrderStatus.Filled && x.Status != TradeOrderStatus.Canceled).FirstOrDefault();
            if (order != null && order.Broker != null && order.Status != TradeOrderStatus.Filled && order.Status != TradeOrderStatus.Canceled)
            {
                order.Broker.CancelOrder(order, TradeOrderSource.MoneyMachineAutoTrade);
            }
        }

        /// <summary>
        /// True when any position for this symbol and account has non-zero shares; positions with
        /// zero shares count as closed.
        /// </summary>
        private bool IsExistingPosition(string symbol, Account account)
        {
            return _positions.ToList().Where(x => x.Symbol == symbol && x.Account == account && x.Shares != 0).Count() > 0;
        }

        /// <summary>
        /// Looks up an instrument by both symbol and security type, so "AAPL"/"STK" and "AAPL" with
        /// another secType are separate entries. When none matches, a new instrument is created,
        /// passed to AddInstrumentIfRequired and returned, so the result is never null.
        /// </summary>
        public Instrument GetInstrument(string symbol, string secType = "STK")
        {
            // ToList takes a copy first, so the filter runs over a snapshot rather than the live
            // collection.
            IEnumerable<CyleNia.MiscSupport.Instrument> foundInstruments = _instruments.ToList().Where(x => x.Symbol == symbol && x.SecType == secType);
            if (foundInstruments.Count() > 0)
            {
                return foundInstruments.First();
            }
            else
            {
                CyleNia.MiscSupport.Instrument instrument = new CyleNia.MiscSupport.Instrument(symbol, secType);
                AddInstrumentIfRequired(instrument);
                return instrument;
            }
        }

        /// <summary>
        /// An open position (non-zero shares) on the symbol in any account supplies its own
        /// strategy, taken from the first match. Otherwise sells get _manualShortStrategy and buys
        /// get _manualLongStrategy. A sell against a long position that has a strategy therefore
        /// returns that position's strategy, not the short one.
        /// </summary>
        private TradingStrategy AssignStrategyToOrder(string symbol, bool buy)
        {
            if (_positions != null)
            {
                IEnumerable<Position> positions = _positions.ToList().Where(x => x.Symbol == symbol && x.Shares != 0);
                if (positions.Count() > 0)
                {
                    Position position = positions.First();
                    if (position.Strategy != null)
                    {
                        return position.Strategy;
                    }
                }
            }
            if (buy == false) return _manualShortStrategy;
            return _manualLongStrategy;
        }

        /// <summary>
        /// Predicts whether a stop or limit order would fill at once from the last price. Buy stop
        /// 50 with last 51, sell stop 50 with last 49, buy limit 50 with last 49, and sell limit 50
        /// with last 51 all return true. Equal prices, a null price, other trade types and a zero
        /// last price (no quote yet) return false.
        /// </summary>
        private bool TradeWillExecuteImmediately(Instrument instrument, TradeType tradeType, bool buy, decimal? limitPrice, decimal? stopPrice)
        {
            if (instrument.Last == 0)
            {
                return false;
            }
            if (buy == true && tradeType == TradeType.Stop && stopPrice != null && instrument.Last > (decimal)stopPrice)
            {
                return true;
            }
            else if (buy == false && tradeType == TradeType.Stop && stopPrice != null && instrument.Last < (decimal)stopPrice)
            {
                return true;
            }
            else if (buy == true && tradeType == TradeType.Limit && limitPrice != null && instrument.Last < (decimal)limitPrice)
            {
                return true;
            }
            else if (buy == false && tradeType == TradeType.Limit && limitPrice != null && instrument.Last > (decimal)limitPrice)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Paints the whole client area orange, then a white-to-orange vertical gradient over the
        /// profit area.
        /// </summary>
        private void tableLayoutPanel2_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                // The size checks skip painting when the client area has zero width or height, for
                // example when minimized; LinearGradientBrush cannot be built on an empty
                // rectangle.
                if (ClientSize.Width > 0)
                {
                    if (ClientSize.Height > 0)
                    {
                        Rectangle rect = new Rectangle(0, 0, this.ClientSize.Width, this.ClientSize.Height);
                        Color Main = Color.FromArgb(240, 147, 42);
                        SolidBrush sb = new SolidBrush(Main);
                        e.Graphics.FillRectangle(sb, rect);
                        sb.Dispose();
                        // The fourth Rectangle argument is a height, so the band starts at
                        // _profitContinuum.Top and is _profitContinuum.Bottom pixels tall.
                        Rectangle profitRect = new Rectangle(0, _profitContinuum.Top, ClientSize.Width, _profitContinuum.Bottom);
                        LinearGradientBrush linearBrush = new LinearGradientBrush(profitRect, Color.White, Main, LinearGradientMode.Vertical);
                        e.Graphics.FillRectangle(linearBrush, profitRect);
                        linearBrush.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Turning snapping off leaves any Windows 10 size adjustments set earlier; turning it on
        /// under Windows 10 applies the environment's height and width increases.
        /// </summary>
        public void SetSnapToGrid(bool enabled)
        {
            formSnapper1.Enabled = enabled;
            if (GuiEnvironment.RunningWin10 && enabled == true)
            {
                formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }

        /// <summary>
        /// Any change in account status re-runs the authorization check, which refreshes the form's
        /// authorized state.
        /// </summary>
        public void onAccountStatusChanged()
        {
            SetAuthorizedStatus();
        }

        /// <summary>
        /// Builds the marketing URL from the base link, the user's marketing data and "product=bp",
        /// then opens the clicked link's data with the system's default handler.
        /// </summary>
        private void linkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            _link.LinkData = GuiEnvironment.MarketingLink + GuiEnvironment.UserMarketingData + "product=bp";
            Process.Start(e.Link.LinkData as string);
        }

        /// <summary>
        /// Repositions the window only when it was opened from the main form menu. The flag is
        /// cleared first, so later show or hide changes leave the position alone.
        /// </summary>
        private void Robot_VisibleChanged(object sender, EventArgs e)
        {
            if (CLICKED_MAIN_FORM_MENU)
            {
                CLICKED_MAIN_FORM_MENU = false;
                GuiEnvironment.SetWindowOpeningPosition(this, null);
            }
        }

        #region TopListRequest.Listener Implmintation

        /// <summary>
        /// The token's client info tells the two request kinds apart. If client info is neither an
        /// Instrument nor a TradingSignal, the rows are ignored.
        /// </summary>
        public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
        {
            Instrument instrument;
            TradingSignal tradingSignal;
            instrument = token.GetClientInfo() as Instrument;
            if (instrument != null)
            {
                if (rows.Count > 0)
                {
                    // Only the first row is read, and -1 is the default for a missing column. Only
                    // a positive value replaces the instrument's SmartStop, so a missing or zero
                    // value keeps the old one.
                    double smartStop = rows[0].GetAsDouble("c_SmartStopD", -1);
                    if (smartStop > 0) instrument.SmartStop = smartStop;
                }
                // Returning here keeps an instrument reply from also being treated as a trade
                // signal.
                return;
            }
            tradingSignal = token.GetClientInfo() as TradingSignal;
            if (tradingSignal != null)
            {
                // The strategy decides which filter values it needs from the signal's own row data
                // before the reply rows are checked.
                List<string> filtersValuesNeeded = tradingSignal.Strategy.FilterValuesNeeded(tradingSignal.RowData);
                // With no rows there are no filter values, so the signal is dropped after logging.
                if (rows.Count == 0)
                {
                    LogMessage(new RobotMessage("Trade signal couldn't be performed because couldn't retrieve filter values for symbol " +
                        tradingSignal.Symbol + " in strategy " + tradingSignal.Strategy.Name), false);
                    return;
                }
                CyleNia.MiscSupport.RowData topListRequestResultsRowData = rows[0];
                foreach (string filterName in filtersValuesNeeded)
                {
                    // Each needed filter is read from the first reply row as "c_" + name, with NaN
                    // marking a missing value. For example, filters Price and Volume read c_Price
                    // and c_Volume. A single missing value abandons the whole signal, even if
                    // earlier filter values were already added to its RowData.
                    double filterValue = topListRequestResultsRowData.GetAsDouble("c_" + filterName, Double.NaN);
                    if (Double.IsNaN(filterValue))
                    {
                        LogMessage(new RobotMessage("Trade signal couldn't be performed because couldn't retrieve filter value for " +
                            filterName + " for symbol " + tradingSignal.Symbol + " in strategy " + tradingSignal.Strategy.Name), false);
                        return;
                    }
                    tradingSignal.RowData.Data.Add("c_" + filterName, filterValue);
                }
                // The signal reaches normal alert processing only after every required filter
                // value has been copied into its row.
                ProcessAlertReceived(tradingSignal.RowData, tradingSignal.Strategy, null);
            }
        }

        #endregion

        #region Simulated Trading Methods

        /// <summary>
        /// Returns the first account whose broker has internal code "PAP", whether or not that
        /// broker is connected, or null if there is none.
        /// </summary>
        public Account GetSimulatedAccount
        {
            get
            {
                foreach (Account account in _accounts.ToList())
                {
                    if (account.Broker != null)
                    {
                        if (account.Broker.InternalCode() == "PAP")
                        {
                            return account;
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// True if any broker with internal code "PAP" is currently connected.
        /// </summary>
        public bool SimulatedTradingConnected
        {
            get
            {
                foreach (IBroker broker in _brokerInterfaces.Values.ToList())
                {
                    if (broker.InternalCode() == "PAP")
                    {
                        if (broker.IsConnected() == true)
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Returns the first connected "PAP" broker, or null; unlike GetSimulatedAccount, this one
        /// requires a connection.
        /// </summary>
        public IBroker GetSimulatedTrading
        {
            get
            {
                return _brokerInterfaces.Values.ToList().FirstOrDefault(broker => broker.InternalCode() == "PAP" && broker.IsConnected() == true);
            }
        }

        /// <summary>
        /// Connects each disconnected "PAP" broker by clicking its "Connection" menu item, which
        /// runs the same path as a user click. Brokers without a menu entry are skipped.
        /// </summary>
        public void ConnectToSimulatedTrading()
        {
            foreach (IBroker broker in _brokerInterfaces.Values.ToList())
            {
                if (broker.InternalCode() == "PAP")
                {
                    if (broker.IsConnected() == false)
                    {
                        if (_brokerToolStripItems.ContainsKey(broker))
                        {
                            _brokerToolStripItems[broker].DropDownItems["Connection"].PerformClick();
                        }
                    }
                }
            }
        }

        #endregion

        #region Remote Control

        /// <summary>
        /// Returns the internal codes of connected brokers joined with commas, for example
        /// "IB,PAP", or an empty string when none are connected. "PAP" is left out of the loop and
        /// added once at the end, so it appears at most once and always last.
        /// </summary>
        private string GetConnectedBrokers()
        {
            List<string> brokerList = new List<string>();
            foreach (IBroker broker in _brokerInterfaces.Values.ToList())
            {
                if (broker.IsConnected() == true)
                {
                    if (broker.InternalCode() != "PAP") brokerList.Add(broker.InternalCode());
                }
            }
            if (SimulatedTradingConnected == true) brokerList.Add("PAP");
            return (string.Join(",", brokerList));
        }

        /// <summary>
        /// Takes the comma list that GetConnectedBrokers produces. Codes are matched exactly with
        /// no trimming, so " PAP" after a space does not match. Only disconnected brokers that have
        /// a menu entry are connected.
        /// </summary>
        private void ConnectToBrokers(string internalCodes)
        {
            List<string> brokerList = internalCodes.Split(',').ToList();
            foreach (IBroker broker in _brokerInterfaces.Values.ToList())
            {
                if (brokerList.Contains(broker.InternalCode()))
                {
                    if (broker.IsConnected() == false)
                    {
                        if (_brokerToolStripItems.ContainsKey(broker))
                        {
                            _brokerToolStripItems[broker].DropDownItems["Connection"].PerformClick(); //fires event to connect
                        }
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Top-list metadata notifications need no action here.
        /// </summary>
        public void OnMetaData(TopListRequest.Token token)
        {
        }

        /// <summary>
        /// Top-list disconnect notifications need no action here.
        /// </summary>
        public void OnDisconnect(TopListRequest.Token token)
        {
        }

        #region Symbol Linking Channel

        /// <summary>
        /// While symbol linking is paused, changes are dropped. Otherwise both control lists
        /// receive the symbol. A single-control form whose control implements IAcceptSymbolLinking
        /// is collected by both lookups, so it receives the change twice.
        /// </summary>
        public void ChangeSymbol(string symbol, RowData rowData, string sourceWindow)
        {
            if (_symbolLinkingPaused == true) return;
            List<IAcceptSymbolLinking> orderEntryControls = GetOrderEntryControls();
            foreach (IAcceptSymbolLinking control in orderEntryControls)
            {
                control.ChangeSymbol(symbol, rowData, sourceWindow);
            }
            List<IAcceptSymbolLinking> orderEntryControls2 = GetOrderEntryControls2();
            foreach (IAcceptSymbolLinking control in orderEntryControls2)
            {
                control.ChangeSymbol(symbol, rowData, sourceWindow);
            }
        }

        /// <summary>
        /// Returns an empty string in every case.
        /// </summary>
        public string CurrentSymbol()
        {
            return "";
        }

        /// <summary>
        /// Collects the older OrderEntry controls, those where ShowNewOrderEntryControl is false.
        /// It searches tab pages under this form, open single-control forms and open order-entry
        /// forms, and skips disposed forms.
        /// </summary>
        private List<IAcceptSymbolLinking> GetOrderEntryControls()
        {
            List<IAcceptSymbolLinking> OrderEntryControls = new List<IAcceptSymbolLinking>();
            List<TITabPageWithSingleControl> titabs = GuiEnvironment.GetAll(this, typeof(CyleNia.TIProGUI.TITabPageWithSingleControl)).OfType<TITabPageWithSingleControl>().ToList();
            foreach (TITabPageWithSingleControl titab in titabs)
            {
                PositionsGrid orderEntry = titab.TheControl as PositionsGrid;
                if (orderEntry != null && orderEntry.ShowNewOrderEntryControl == false)
                {
                    OrderEntryControls.Add(orderEntry.OrderEntry);
                }
            }
            List<FormWithSingleControl> forms = Application.OpenForms.OfType<FormWithSingleControl>().Where(x => x.IsDisposed == false).ToList();
            foreach (FormWithSingleControl form in forms)
            {
                // A form control that itself implements IAcceptSymbolLinking is added whatever its
                // flag; continue stops the same form from also being checked as a PositionsGrid.
                IAcceptSymbolLinking orderEntry = form.TheControl as IAcceptSymbolLinking;
                if (orderEntry != null)
                {
                    OrderEntryControls.Add(orderEntry);
                    continue;
                }
                PositionsGrid positionsGrid = form.TheControl as PositionsGrid;
                if (positionsGrid != null && positionsGrid.ShowNewOrderEntryControl == false)
                {
                    OrderEntryControls.Add(positionsGrid.OrderEntry);
                }
            }
            List<OrderEntryForm> orderEntryForms = Application.OpenForms.OfType<OrderEntryForm>().Where(x => x.IsDisposed == false).ToList();
            foreach (OrderEntryForm orderEntryForm in orderEntryForms)
            {
                if (orderEntryForm.ShowNewOrderEntryControl == false)
                {
                    OrderEntry orderEntry = orderEntryForm.OrderEntry;
                    OrderEntryControls.Add(orderEntry);
                }
            }
            return OrderEntryControls;
        }

        /// <summary>
        /// Mirrors GetOrderEntryControls for the newer OrderEntryControl, chosen when
        /// ShowNewOrderEntryControl is true.
        /// </summary>
        private List<IAcceptSymbolLinking> GetOrderEntryControls2()
        {
            List<IAcceptSymbolLinking> OrderEntryControls = new List<IAcceptSymbolLinking>();
            List<TITabPageWithSingleControl> titabs = GuiEnvironment.GetAll(this, typeof(CyleNia.TIProGUI.TITabPageWithSingleControl)).OfType<TITabPageWithSingleControl>().ToList();
            foreach (TITabPageWithSingleControl titab in titabs)
            {
                PositionsGrid orderEntry = titab.TheControl as PositionsGrid;
                if (orderEntry != null && orderEntry.ShowNewOrderEntryControl == true)
                {
                    OrderEntryControls.Add(orderEntry.OrderEntryControl);
                }
            }
            List<FormWithSingleControl> forms = Application.OpenForms.OfType<FormWithSingleControl>().Where(x => x.IsDisposed == false).ToList();
            foreach (FormWithSingleControl form in forms)
            {
                IAcceptSymbolLinking orderEntry = form.TheControl as IAcceptSymbolLinking;
                if (orderEntry != null)
                {
                    OrderEntryControls.Add(orderEntry);
                    continue;
                }
                PositionsGrid positionsGrid = form.TheControl as PositionsGrid;
                if (positionsGrid != null && positionsGrid.ShowNewOrderEntryControl == true)
                {
                    OrderEntryControls.Add(positionsGrid.OrderEntryControl);
                }
            }
            List<OrderEntryForm> orderEntryForms = Application.OpenForms.OfType<OrderEntryForm>().Where(x => x.IsDisposed == false).ToList();
            foreach (OrderEntryForm orderEntryForm in orderEntryForms)
            {
                if (orderEntryForm.ShowNewOrderEntryControl == true)
                {
                    OrderEntryControl orderEntry = orderEntryForm.OrderEntryControl;
                    OrderEntryControls.Add(orderEntry);
                }
            }
            return OrderEntryControls;
        }

        /// <summary>
        /// Like GetOrderEntryControls2 but typed as UserControl and without the direct
        /// IAcceptSymbolLinking check. Only new-style controls from Positions grids and order-entry
        /// forms are returned.
        /// </summary>
        public List<UserControl> GetOrderEntryUserControls()
        {
            List<UserControl> OrderEntryControls = new List<UserControl>();
            List<TITabPageWithSingleControl> titabs = GuiEnvironment.GetAll(this, typeof(CyleNia.TIProGUI.TITabPageWithSingleControl)).OfType<TITabPageWithSingleControl>().ToList();
            foreach (TITabPageWithSingleControl titab in titabs)
            {
                PositionsGrid orderEntry = titab.TheControl as PositionsGrid;
                if (orderEntry != null && orderEntry.ShowNewOrderEntryControl == true)
                {
                    OrderEntryControls.Add(orderEntry.OrderEntryControl);
                }
            }
            List<FormWithSingleControl> forms = Application.OpenForms.OfType<FormWithSingleControl>().Where(x => x.IsDisposed == false).ToList();
            foreach (FormWithSingleControl form in forms)
            {
                PositionsGrid positionsGrid = form.TheControl as PositionsGrid;
                if (positionsGrid != null && positionsGrid.ShowNewOrderEntryControl == true)
                {
                    OrderEntryControls.Add(positionsGrid.OrderEntryControl);
                }
            }
            List<OrderEntryForm> orderEntryForms = Application.OpenForms.OfType<OrderEntryForm>().Where(x => x.IsDisposed == false).ToList();
            foreach (OrderEntryForm orderEntryForm in orderEntryForms)
            {
                if (orderEntryForm.ShowNewOrderEntryControl == true)
                {
                    OrderEntryControl orderEntry = orderEntryForm.OrderEntryControl;
                    OrderEntryControls.Add(orderEntry);
                }
            }
            return OrderEntryControls;
        }

        /// <summary>
        /// Every PositionsGrid in this form's tab pages and in open, non-disposed single-control
        /// forms, whatever its order-entry flag; the Money Machine lookups below use this list.
        /// </summary>
        public List<UserControl> GetPositionsGridUserControls()
        {
            List<UserControl> PositionsGridControls = new List<UserControl>();
            List<TITabPageWithSingleControl> titabs = GuiEnvironment.GetAll(this, typeof(CyleNia.TIProGUI.TITabPageWithSingleControl)).OfType<TITabPageWithSingleControl>().ToList();
            foreach (TITabPageWithSingleControl titab in titabs)
            {
                PositionsGrid positionsGrid = titab.TheControl as PositionsGrid;
                if (positionsGrid != null)
                {
                    PositionsGridControls.Add(positionsGrid);
                }
            }
            List<FormWithSingleControl> forms = Application.OpenForms.OfType<FormWithSingleControl>().Where(x => x.IsDisposed == false).ToList();
            foreach (FormWithSingleControl form in forms)
            {
                PositionsGrid positionsGrid = form.TheControl as PositionsGrid;
                if (positionsGrid != null)
                {
                    PositionsGridControls.Add(positionsGrid);
                }
            }
            return PositionsGridControls;
        }

        /// <summary>
        /// Checks grids in order, and for each grid one mode applies. With the global one-session
        /// rule, any running grid counts and the other checks are never reached. With price-alert
        /// entry, a running grid that uses price alerts counts and also sets the ref flag.
        /// Otherwise the grid's engine is asked for a session for this user account and broker. The
        /// ref flag is only ever set to true, so the caller must initialize it.
        /// </summary>
        public bool FindRunningMoneyMachineSession(int userAccountID, string brokerInternalCode, bool usePriceAlertsForEntry, ref bool sessionRunningUsingPriceAlerts)
        {
            bool SessionRunning = false;
            List<UserControl> userControls = GetPositionsGridUserControls();
            foreach (UserControl userControl in userControls)
            {
                PositionsGrid positionsGrid = userControl as PositionsGrid;
                if (positionsGrid != null)
                {
                    if (GlobalDataSettings.MoneyMachineOneSessionOnly == true)
                    {
                        if (positionsGrid.MoneyMachineRunning == false) continue;
                        else
                        {
                            SessionRunning = true;
                            break;
                        }
                    }
                    if (usePriceAlertsForEntry == true)
                    {
                        if ((positionsGrid.MoneyMachineRunning == false) || (positionsGrid.MoneyMachineSettings.UsePriceAlertsForEntry == false)) continue;
                        else
                        {
                            SessionRunning = true;
                            sessionRunningUsingPriceAlerts = true;
                            break;
                        }
                    }
                    // Reached only when neither the one-session rule nor price-alert entry
                    // applies.
                    MoneyMachineSessionClass moneyMachineSession = positionsGrid.MoneyMachineEngine.GetSessionByUserAccountID(userAccountID, brokerInternalCode);
                    if (moneyMachineSession != null && moneyMachineSession.AutoTradingRunning)
                    {
                        SessionRunning = true;
                        break;
                    }
                }
            }
            return SessionRunning;
        }

        /// <summary>
        /// Picks the Positions grid that will run a race, or returns null after a message box when
        /// the race cannot start. First pass: among running grids, refuse if this race form already
        /// has a default race session, or refuse a non-race grid when only one session is allowed.
        /// If none refuses, the last running grid seen is kept.
        /// </summary>
        public PositionsGrid GetPositionsGridWithDefaultRaceMoneyMachineSettings(RealTimeStockRaceForm realTimeStockRaceForm)
        {
            bool noDefaultProfile = true;
            PositionsGrid returnedPositionsGrid = null;
            List<UserControl> userControls = GetPositionsGridUserControls();
            foreach (UserControl userControl in userControls)
            {
                PositionsGrid positionsGrid = userControl as PositionsGrid;
                if (positionsGrid != null && positionsGrid.MoneyMachineRunning == true)
                {
                    returnedPositionsGrid = positionsGrid;
                    if ((returnedPositionsGrid.MoneyMachineSettings.UseRaceForEntry == true) && (returnedPositionsGrid.MoneyMachineSettings.RaceDefault == true))
                    {
                        MoneyMachineSessionClass moneyMachineSession = returnedPositionsGrid.MoneyMachineEngine.GetSessionByUserAccountID(
                            returnedPositionsGrid.MoneyMachineSettings.UserAccountId, returnedPositionsGrid.MoneyMachineSettings.BrokerInternalCode);
                        if (moneyMachineSession != null && moneyMachineSession.RealTimeStockRaceForm == realTimeStockRaceForm)
                        {
                            MessageBox.Show("This Race is already running in a Money Machine sesson.", "CyleNia");
                            return null;
                        }
                    }
                    else if (GlobalDataSettings.MoneyMachineOneSessionOnly == true)
                    {
                        MessageBox.Show("There is already another Money Machine sesson running and only one is allowed.", "CyleNia");
                        return null;
                    }
                }
            }
            // Runs only when no grid is running. It takes the first grid that has a profile id or
            // rule name and whose settings are race entry plus race default.
            if (returnedPositionsGrid == null)
            {
                foreach (UserControl userControl in userControls)
                {
                    PositionsGrid positionsGrid = userControl as PositionsGrid;
                    if (positionsGrid != null)
                    {
                        if ((positionsGrid.MoneyMachineProfileId > 0) || ((positionsGrid.MoneyMachineSettings.RuleName != null) && (positionsGrid.MoneyMachineSettings.RuleName != "")))
                        {
                            if ((positionsGrid.MoneyMachineSettings.UseRaceForEntry == true) && (positionsGrid.MoneyMachineSettings.RaceDefault == true))
                            {
                                returnedPositionsGrid = positionsGrid;
                                noDefaultProfile = false;
                                break;
                            }
                        }
                    }
                }
            }
            // As a fallback, the first grid is used. If no grid is open at all, a Positions tab is
            // started and the list is read again, so a new grid can be picked up.
            if ((returnedPositionsGrid == null) && (noDefaultProfile == true))
            {
                if (userControls.Count > 0)
                {
                    returnedPositionsGrid = userControls[0] as PositionsGrid;
                }
                else
                {
                    StartWidget(BrokerManagerWidget.Positions, BrokerManagerWidgetStartType.Tab, null);
                    userControls = GetPositionsGridUserControls();
                    if (userControls.Count > 0)
                    {
                        returnedPositionsGrid = userControls[0] as PositionsGrid;
                    }
                }
                if (returnedPositionsGrid != null)
                {
                    // When the grid reports no race default profile, one is created for it,
                    // settings included.
                    if (returnedPositionsGrid.GetRaceDefaultMoneyMachineProfile() == false)
                    {
                        returnedPositionsGrid.CreateNewRaceDefaultMoneyMachineSettingsAndProfile();
                    }
                    // A grid that still has no profile id and no rule name cannot run a session,
                    // so null is returned.
                    if (returnedPositionsGrid.MoneyMachineProfileId <= 0)
                    {
                        if ((returnedPositionsGrid.MoneyMachineSettings.RuleName == null) || (returnedPositionsGrid.MoneyMachineSettings.RuleName == ""))
                        {
                            returnedPositionsGrid = null;
                        }
                    }
                }
            }
            return returnedPositionsGrid;
        }

        #endregion
    }
}
