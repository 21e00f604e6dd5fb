/*
 * Plain data carriers for a trade ticket: accounts, a quote with a few derived values, trade
 * prints, positions, working orders, order requests and send results. TicketQuote derives the
 * spread and bid share from its own fields, and SideOf classifies a print price against a bid and
 * ask. TicketHolding bundles one symbol's position with its working orders and normalizes null
 * inputs so its members can be read without checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.TradeTicket
{
    public sealed class TicketAccount
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public bool IsSim { get; set; }
        public bool Connected { get; set; }
    }

    public sealed class TicketQuote
    {
        public decimal Bid { get; set; }
        public decimal Ask { get; set; }
        public decimal Last { get; set; }
        public decimal PreviousClose { get; set; }
        public int BidSize { get; set; }
        public int AskSize { get; set; }
        public int BidCount { get; set; }
        public int AskCount { get; set; }

        /// <summary>
        /// Both sides must be positive; a zero on either side means there is no two-sided quote.
        /// </summary>
        public bool HasBidAsk => Bid > 0 && Ask > 0;

        /// <summary>
        /// Null rather than zero when either side is missing; with bid 10.00 and ask 10.05 it is
        /// 0.05.
        /// </summary>
        public decimal? Spread => HasBidAsk ? Ask - Bid : (decimal?)null;

        // The bid's share of the shown size; even when neither side shows any.
        public double BidShare => BidSize + AskSize <= 0 ? 0.5 : (double)BidSize / (BidSize + AskSize);

        public DateTime? TradeTime { get; set; }
        public int TradeSize { get; set; }

        // A print at or under the bid is bid-side, at or over the ask is ask-side, and anything
        // else - or a quote that is missing or crossed - is neither.
        public static TicketPrintSide SideOf(decimal price, decimal bid, decimal ask)
        {
            // The quote must be two-sided and uncrossed, and a locked quote with ask equal to bid
            // also gives None. With bid 10.00 and ask 10.05, a price of 9.98 is Bid, 10.07 is Ask
            // and 10.02 is None.
            if (price <= 0 || bid <= 0 || ask <= 0 || ask <= bid)
                return TicketPrintSide.None;
            if (price <= bid)
                return TicketPrintSide.Bid;
            if (price >= ask)
                return TicketPrintSide.Ask;
            return TicketPrintSide.None;
        }
    }

    public sealed class TicketPrint
    {
        public DateTime Time { get; set; }
        public decimal Price { get; set; }
        public int Size { get; set; }
        public TicketPrintSide Side { get; set; }
    }

    public sealed class TicketPosition
    {
        public string Symbol { get; set; }
        public string AccountKey { get; set; }
        public decimal Shares { get; set; }
        public decimal AverageCost { get; set; }
        public decimal TodayProfit { get; set; }
    }

    // A symbol's position and its working orders.
    public sealed class TicketHolding
    {
        public TicketHolding(string symbol, TicketPosition position, IEnumerable<TicketWorkingOrder> working)
        {
            // A null symbol becomes "", so Symbol is never null.
            Symbol = symbol ?? "";
            Position = position;
            // Null orders are dropped and a null sequence becomes an empty array, so Working is
            // never null and holds no null entries.
            Working = working?.Where(o => o != null).ToArray() ?? new TicketWorkingOrder[0];
        }

        public string Symbol { get; }
        public TicketPosition Position { get; }
        public IReadOnlyList<TicketWorkingOrder> Working { get; }

        /// <summary>
        /// Zero shares count as flat; a negative (short) share count still holds.
        /// </summary>
        public bool Holds => Position != null && Position.Shares != 0;

        /// <summary>
        /// A shared instance with no symbol, no position and no orders, whose Holds is false.
        /// </summary>
        public static readonly TicketHolding Empty = new TicketHolding("", null, null);
    }

    public sealed class TicketWorkingOrder
    {
        public string OrderId { get; set; }
        public string AccountKey { get; set; }
        public bool Buy { get; set; }
        public decimal Shares { get; set; }
        public decimal? LimitPrice { get; set; }
        public decimal? StopPrice { get; set; }
        public bool IsProtective { get; set; }
        public bool CanBulkCancel { get; set; }
        public bool CancelTakesProtective { get; set; }
        public string ProtectiveSaid { get; set; }
        public decimal ProtectiveShares { get; set; }
    }

    public sealed class TicketOrderRequest
    {
        public string Symbol { get; set; }
        public bool Buy { get; set; }
        public TicketOrderKind Kind { get; set; }
        public decimal? LimitPrice { get; set; }
        public decimal Shares { get; set; }
        public string AccountKey { get; set; }
        public string TimeInForce { get; set; }
        public bool PrePost { get; set; }
        public TradeOrderSource? Source { get; set; }
    }

    public sealed class TicketSendResult
    {
        public bool Sent { get; set; }
        public string Message { get; set; }

        public static TicketSendResult Ok(string message) => new TicketSendResult { Sent = true, Message = message };

        public static TicketSendResult Refused(string message) => new TicketSendResult { Sent = false, Message = message };
    }
}
