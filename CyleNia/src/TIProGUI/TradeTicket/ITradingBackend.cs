/*
 * Describes a trading backend: accounts with a default key, a change event, per-symbol quote
 * subscriptions that return a disposable handle, position and working order lookups by account,
 * and sending and cancelling orders.
 */
using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.TradeTicket
{
    public interface ITradingBackend
    {
        IReadOnlyList<TicketAccount> Accounts { get; }
        string DefaultAccountKey { get; }
        event Action Changed;

        IDisposable SubscribeQuote(string symbol, Action<TicketQuote> onQuote);

        TicketPosition GetPosition(string symbol, string accountKey);
        IReadOnlyList<TicketWorkingOrder> WorkingOrders(string symbol, string accountKey);

        TicketSendResult Send(TicketOrderRequest request);
        void Cancel(IEnumerable<string> orderIds);
    }
}
