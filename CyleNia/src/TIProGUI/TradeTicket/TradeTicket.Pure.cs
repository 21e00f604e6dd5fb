/*
 * Declares the ticket enums: mode, quick actions, price presets, order kind, Tif values and print
 * side.
 */
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.TradeTicket
{
    public enum TicketMode { Simple, Pro }

    /// <summary>
    /// The six quick actions pair the sell and buy sides at bid, ask, join and market.
    /// </summary>
    public enum TicketQuickAction
    {
        SellBid,
        BuyAsk,
        JoinBid,
        JoinAsk,
        SellMarket,
        BuyMarket,
    }

    public enum TicketPricePreset { Bid, Mid, Ask, Last, Typed }

    public enum TicketOrderKind { Market, Limit }

    public enum TicketTif { Day, DayPrePost, Gtc, GtcPrePost }

    public enum TicketPrintSide { None, Bid, Ask }
}
