/*
 * Declares the handler types behind the IBroker events, which PaperManager raises. The handlers
 * without data mark the end of a batch: PaperManager's Connect raises AccountsComplete after
 * AccountReceived, and PositionsEnd and ExecutionsEnd after the held positions.
 */
using System.Collections.Generic;

namespace EvvoTia
{
    // The events a broker manager raises towards the Robot. The first argument is always the
    // manager itself, except for PriceTick, which carries only the quote.
    public delegate void ConnectedEventHandler(IBroker broker);
    public delegate void DisconnectedEventHandler(IBroker broker);
    /// <summary>
    /// PaperManager passes its display name as the source and false for showAlert with every
    /// message it sends.
    /// </summary>
    public delegate void MessageSentHandler(IBroker broker, string message, string source, bool showAlert);
    public delegate void OrderSentHandler(IBroker broker, TradeOrder tradeOrder);
    public delegate void OrderUpdatedHandler(IBroker broker, TradeOrder tradeOrder);
    public delegate void ExecutionReportedHandler(IBroker broker, TradeExecution execution, TradeOrder tradeOrder);
    public delegate void AccountReceivedHandler(IBroker broker, Account account);
    public delegate void AccountsCompleteHandler(IBroker broker);
    public delegate void AccountDownloadHandler(IBroker broker, Account account);
    public delegate void PositionUpdatedHandler(IBroker broker, Position position);
    public delegate void PositionsEndHandler(IBroker broker);
    public delegate void CommissionReportedHandler(IBroker broker, TradeExecution execution);
    public delegate void ExecutionsEndHandler(IBroker broker);
    /// <summary>
    /// The value belongs to the update type: after each fill PaperManager raises this twice, once
    /// with RealizedPNL and the realized total, once with AccountValue and the account value.
    /// </summary>
    public delegate void AccountUpdatedHandler(IBroker broker, Account account, AccountUpdateType accountUpdateType, decimal? value);
    public delegate void OcaGroupReceivedHandler(IBroker broker, OcaGroup ocaGroup);
    public delegate void DebugStatusChangedHandler(IBroker broker, bool enabled);
    public delegate void AllocationProfilesReceivedHandler(IBroker broker, List<string> allocationProfiles);
    /// <summary>
    /// Without a broker argument a handler knows the quote only by symbol and security type;
    /// PaperManager sends trade prices as Last with "STK".
    /// </summary>
    public delegate void PriceTickHandler(decimal price, Robot.PriceType priceType, string symbol, string secType);
}
