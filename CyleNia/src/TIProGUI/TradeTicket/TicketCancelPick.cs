/*
 * Picks the one working order a single cancel request should target for a holding, or returns a
 * message and flags explaining why nothing was picked. For filters the holding's orders to plain
 * ones for the account, first tries to match the remembered last sent limit, then falls back to a
 * count rule. IsPlain decides eligibility, and Price formats amounts for the messages.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.ServerConnection;

namespace CyleNia.TIProGUI.TradeTicket
{
    /// <summary>
    /// Cancel Last's pick from the working orders of a holding. The rules: if we remember a
    /// last order for this symbol, the newest plain working order that agrees with it on side
    /// and price cancels; if none does, the last order is forgotten. With no last order,
    /// exactly one plain order cancels; two or more is "say which", never a guess.
    /// </summary>
    public sealed class TicketCancelPick
    {
        public TicketWorkingOrder Order { get; private set; }
        public String Why { get; private set; }
        /// <summary>
        /// Set only when the remembered order belongs to another non-empty account; Order and Why
        /// stay null then.
        /// </summary>
        public Boolean Elsewhere { get; private set; }
        /// <summary>
        /// Set only when the remembered order has no plain match, together with a Why message.
        /// </summary>
        public Boolean ForgetLast { get; private set; }

        public static TicketCancelPick For(TicketHolding holding, String accountKey, TicketSentLimit last)
        {
            holding = holding ?? TicketHolding.Empty;
            String sym = holding.Symbol;
            // An empty account key on either side matches any account; only two non-empty,
            // differing keys exclude an order.
            List<TicketWorkingOrder> plain = holding.Working.Where(o => o != null && !String.IsNullOrEmpty(o.OrderId)
                && IsPlain(o) && (String.IsNullOrEmpty(o.AccountKey) || String.IsNullOrEmpty(accountKey)
                || o.AccountKey == accountKey)).ToList();
            if (last != null && last.Symbol == sym)
            {
                if (!String.IsNullOrEmpty(last.AccountKey) && !String.IsNullOrEmpty(accountKey)
                    && last.AccountKey != accountKey)
                    return new TicketCancelPick { Elsewhere = true };
                // LimitPrice is nullable, so a market order never equals last.Price; among several
                // matches the final one in list order wins.
                TicketWorkingOrder near = plain.LastOrDefault(o => o.Buy == last.Buy
                    && o.LimitPrice == last.Price);
                if (near != null)
                    return new TicketCancelPick { Order = near };
                return new TicketCancelPick
                {
                    ForgetLast = true,
                    Why = "Your last " + sym + " order (" + (last.Buy ? "Buy" : "Sell") + " at "
                        + Price(last.Price) + ") is no longer working. Nothing was canceled."
                };
            }
            if (plain.Count == 1)
                return new TicketCancelPick { Order = plain[0] };
            if (plain.Count > 1)
                return new TicketCancelPick
                {
                    Why = plain.Count + " orders are working for " + sym + ". Cancel one by its own ✕, "
                        + "or pick Cancel All " + sym + " from ▾. Nothing was canceled."
                };
            // Reached with no plain orders; any non-null order left was filtered out above, not
            // only by being a stop.
            return new TicketCancelPick { Why = holding.Working.Any(o => o != null)
                ? "Only stops are working for " + sym + ". Cancel a stop by its own ✕."
                : "No working orders for " + sym + "." };
        }

        public static Boolean IsPlain(TicketWorkingOrder o)
        {
            // Plain means bulk-cancelable, not protective, and carrying no stop price.
            return o != null && o.CanBulkCancel && !o.IsProtective && !o.StopPrice.HasValue;
        }

        public static String Words(TicketWorkingOrder o, String symbol)
        {
            // A 1500-share buy reads "Buy 1,500 " plus the symbol; with no limit price it ends in
            // " market".
            return (o.Buy ? "Buy " : "Sell ") + o.Shares.ToString("N0", CultureInfo.InvariantCulture) + " " + symbol
                + (o.LimitPrice.HasValue ? " at " + Price(o.LimitPrice.Value) : " market");
        }

        private static String Price(decimal p)
        {
            // Invariant culture keeps comma grouping and a dot decimal whatever the UI locale.
            Int32 d = TicketOrderPlanner.Decimals(p);
            return p.ToString("N" + d, CultureInfo.InvariantCulture);
        }
    }
}
