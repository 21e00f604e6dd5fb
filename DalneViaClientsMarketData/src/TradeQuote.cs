using System;
using CyleNia.MiscSupport;

namespace DalneVia.Clients.MarketData
{
    /// <summary>
    /// One trade-quote tick of the market-data stream, as the callbacks hand it on. Times without
    /// "UTC" in their name are in the program's time zone (ServerFormats).
    /// </summary>
    public class TradeQuote
    {
        internal TradeQuote(TradeQuoteData data)
        {
            Symbol = data.Symbol;
            TradeSequenceIdentifier = data.TradeSequenceIdentifier;
            TradePrice = data.TradePrice;
            TradeSize = data.TradeSize;
            TradeTimeUTC = data.TradeTimeUTC;
            TradeTime = ServerFormats.FromUtc(data.TradeTimeUTC);
            QuoteTime = ServerFormats.FromUtc(data.QuoteTimeUTC);
            Bid = data.Bid;
            BidSize = data.BidSize;
            BidParticipantCount = data.BidParticipantCount;
            BidParticipantSize = data.BidParticipantSize;
            Ask = data.Ask;
            AskSize = data.AskSize;
            AskParticipantCount = data.AskParticipantCount;
            AskParticipantSize = data.AskParticipantSize;
            PreviousClosePrice = data.PreviousClosePrice;
            Volume = data.Volume;
            HaltResumeStatus = data.HaltResumeStatus;
            HaltResumeTime = data.HaltResumeTime.HasValue ? ServerFormats.FromUtc(data.HaltResumeTime.Value) : (DateTime?)null;

            // Without a previous close there is nothing to measure the change against, and both
            // changes stay 0.
            if (PreviousClosePrice != 0m)
            {
                DollarChange = TradePrice - (double)PreviousClosePrice;
                PercentChange = DollarChange / (double)PreviousClosePrice * 100.0;
            }
        }

        public string Symbol { get; private set; }

        /// <summary>Rises with every trade of the symbol; the client emits only rising ticks.</summary>
        public long TradeSequenceIdentifier { get; private set; }

        public double TradePrice { get; private set; }

        public int TradeSize { get; private set; }

        public DateTime TradeTime { get; private set; }

        public DateTime TradeTimeUTC { get; private set; }

        public DateTime QuoteTime { get; private set; }

        public double Bid { get; private set; }

        public int BidSize { get; private set; }

        public int BidParticipantCount { get; private set; }

        public int BidParticipantSize { get; private set; }

        public double Ask { get; private set; }

        public int AskSize { get; private set; }

        public int AskParticipantCount { get; private set; }

        public int AskParticipantSize { get; private set; }

        public decimal PreviousClosePrice { get; private set; }

        public long Volume { get; private set; }

        public double DollarChange { get; private set; }

        public double PercentChange { get; private set; }

        /// <summary>"Resume" on the first trade after a halt; otherwise empty.</summary>
        public string HaltResumeStatus { get; private set; }

        public DateTime? HaltResumeTime { get; private set; }
    }
}
