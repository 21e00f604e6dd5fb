using System;
using System.Collections.Generic;
using System.Drawing;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;

namespace EvvoTia
{
    /// <summary>
    /// A broker plug-in as the Robot sees it. Each plug-in DLL hands its managers to the Robot
    /// through its static GetBrokerExtensions(object); every manager is a BrokerManager, an
    /// IBroker and an IBrokerInit.
    /// </summary>
    public interface IBroker
    {
        event ConnectedEventHandler Connected;
        event DisconnectedEventHandler Disconnected;
        event MessageSentHandler MessageSent;
        event OrderSentHandler OrderCreated;
        event OrderUpdatedHandler OrderUpdated;
        event ExecutionReportedHandler ExecutionReported;
        event AccountReceivedHandler AccountReceived;
        event AccountsCompleteHandler AccountsComplete;
        event AccountDownloadHandler AccountDownload;
        event PositionUpdatedHandler PositionUpdated;
        event PositionsEndHandler PositionsEnd;
        event CommissionReportedHandler CommissionReported;
        event ExecutionsEndHandler ExecutionsEnd;
        event AccountUpdatedHandler AccountUpdated;
        event OcaGroupReceivedHandler OcaGroupReceived;
        event DebugStatusChangedHandler DebugStatusChanged;
        event AllocationProfilesReceivedHandler AllocationProfilesReceived;
        event PriceTickHandler PriceTick;

        // The broker's menu in the Robot: its icons and what the menu offers.
        Image Image();
        Image ImageOn();
        Image ImageOff();
        Image ImageSettings();
        Image ImageReporting();
        bool HasSettings();
        void ShowSettings();
        bool HasReporting();
        void ShowReporting();
        bool HasPaperTrading();
        bool HasLocalOrders();
        bool ProvidesPositionPL();
        bool ProvidesPreviousDayUnrealizedProfit();
        bool SupportsAllocationProfiles();

        /// <summary>
        /// The short code that names this broker in saved settings, for example "TSS"; the Robot
        /// keys its broker list by it.
        /// </summary>
        string InternalCode();
        string Name();

        // Connection.
        bool Connect();
        bool Disconnect();
        bool IsConnected();
        void ResetConnection();
        void RobotClosing();
        void UnregisterUser();
        void ChangeDebugStatus(bool enabled);
        void SetAuthenticationTokenResponse(bool success);
        void AuthenticationToken(string token);

        // Accounts and market data.
        void SetDefaultAccount(Account account);
        void AddAccount(string name, int value);
        void DeleteAccount(int accountId);
        void AddPosition(Account account, string symbol, double avgPrice, DateTime entryTime, short isLong, int shares);
        void InstrumentUpdate(Instrument instrument);
        void StartMarketFeed(Instrument instrument);
        void StopMarketFeed(Instrument instrument);

        // Orders.
        void SubmitOrder(Account account, string symbol, bool buy, TradeType tradeType, decimal shares, decimal? limitPrice = null, decimal? stopPrice = null, TradingStrategy strategy = null, DateTime? goodAfterTime = null, int? localOrderId = null, OcaGroup ocaGroup = null, DateTime? goodUntilTime = null, List<TradeOrder> exitOrders = null, TradeOrderSource source = TradeOrderSource.Unknown, string secType = "STK", string timeInForce = "GTC");

        /// <summary>
        /// Sends an entry with its exits (stop, trailing stop, target, time stop) for an alert row
        /// that a strategy accepted. The row's columns (EntryLimitPrice, TotalShares, …) override
        /// the strategy's settings; see BrokerManager.
        /// </summary>
        void SubmitOrders(Account account, Instrument instrument, RowData rowData, TradingStrategy strategy);
        void ModifyOrder(TradeOrder tradeOrder);
        void CancelOrder(TradeOrder tradeOrder, TradeOrderSource tradeOrderSource);
    }

    /// <summary>
    /// Called by the Robot once after it created a manager (BrokerInit) and once after every
    /// broker is loaded and wired (BrokerLoaded).
    /// </summary>
    public interface IBrokerInit
    {
        void BrokerInit();
        void BrokerLoaded();
    }
}
