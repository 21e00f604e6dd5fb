using System;
using System.Collections.Generic;
using System.Linq;
using DalneVia.Models;

namespace DalneVia.Clients.MarketData
{
    /// <summary>The MessageType numbers of the messages the stream sends.</summary>
    internal enum WebSocketMessageType
    {
        Connected = 0,
        Heartbeat = 1,
        TradeQuoteMessage = 2,
    }

    /// <summary>Every stream message carries its MessageType.</summary>
    internal class WebSocketMessageBase
    {
        public WebSocketMessageType MessageType { get; set; }
    }

    /// <summary>Sent once when the stream is open.</summary>
    internal class ConnectionMsg : WebSocketMessageBase
    {
    }

    /// <summary>Sent now and then so a quiet stream still shows it is alive.</summary>
    internal class HeartbeatMessage : WebSocketMessageBase
    {
    }

    /// <summary>One tick of a subscribed symbol.</summary>
    internal class TradeQuoteMessage : WebSocketMessageBase
    {
        public TradeQuoteData Data { get; set; }
    }

    /// <summary>A tick as the stream sends it; all times are UTC.</summary>
    internal class TradeQuoteData
    {
        public string Symbol { get; set; }
        public long TradeSequenceIdentifier { get; set; }
        public double TradePrice { get; set; }
        public int TradeSize { get; set; }
        public DateTime TradeTimeUTC { get; set; }
        public double Bid { get; set; }
        public int BidSize { get; set; }
        public int BidParticipantCount { get; set; }
        public int BidParticipantSize { get; set; }
        public double Ask { get; set; }
        public int AskSize { get; set; }
        public int AskParticipantCount { get; set; }
        public int AskParticipantSize { get; set; }
        public DateTime QuoteTimeUTC { get; set; }
        public decimal PreviousClosePrice { get; set; }
        public long Volume { get; set; }
        public string HaltResumeStatus { get; set; }
        public DateTime? HaltResumeTime { get; set; }
    }

    /// <summary>
    /// Subscribes symbols. With one type per symbol the types pair with the symbols by position;
    /// with a single type it applies to all of them.
    /// </summary>
    internal class MarketDataSubscription
    {
        public MarketDataSubscription(List<MarketDataType> marketDataTypes, IReadOnlyList<string> symbols)
        {
            MarketDataTypes = marketDataTypes;
            Symbols = symbols.ToList();
        }

        public string Action { get { return "subscribe"; } }

        public List<MarketDataType> MarketDataTypes { get; private set; }

        public List<string> Symbols { get; private set; }
    }

    /// <summary>Ends the subscriptions of symbols.</summary>
    internal class MarketDataUnSubscription
    {
        public MarketDataUnSubscription(MarketDataType marketDataType, IReadOnlyList<string> symbols)
        {
            MarketDataTypes = new List<MarketDataType>() { marketDataType };
            Symbols = symbols.ToList();
        }

        public string Action { get { return "unsubscribe"; } }

        public List<MarketDataType> MarketDataTypes { get; private set; }

        public List<string> Symbols { get; private set; }
    }

    /// <summary>Changes the type of symbols already subscribed.</summary>
    internal class MarketDataTypeChange
    {
        public MarketDataTypeChange(List<MarketDataType> marketDataTypes, IReadOnlyList<string> symbols)
        {
            MarketDataTypes = marketDataTypes;
            Symbols = symbols.ToList();
        }

        public string Action { get { return "change"; } }

        public List<MarketDataType> MarketDataTypes { get; private set; }

        public List<string> Symbols { get; private set; }
    }
}
