using System;

namespace CyleNia.MiscSupport
{
    /// <summary>
    /// One tradable thing, as the robot and the broker plug-ins keep it: the symbol and security
    /// type that name it, and the latest prices seen for it.
    /// </summary>
    public class Instrument
    {
        public Instrument(string symbol, string secType = "STK")
        {
            Symbol = symbol;
            SecType = secType;
        }

        public string Symbol { get; private set; }

        /// <summary>
        /// "STK", "CFD", ...
        /// </summary>
        public string SecType { get; private set; }

        /// <summary>
        /// The smallest price step. Null until a broker plug-in sets it.
        /// </summary>
        public double? MinMove { get; set; }

        /// <summary>
        /// The smart stop price the server last gave for the symbol.
        /// </summary>
        public double SmartStop { get; set; }

        public decimal YesterdayClose { get; set; }

        /// <summary>
        /// When Last, Bid or Ask last changed, by ServerFormats.Now. The robot trusts a quote for
        /// a few seconds only.
        /// </summary>
        public DateTime QuoteUpdated { get; private set; }

        /// <summary>
        /// The last trade price; 0 while none is known.
        /// </summary>
        public decimal Last
        {
            get { return _last; }
            set
            {
                _last = value;
                QuoteUpdated = ServerFormats.Now;
            }
        }
        private decimal _last;

        public decimal Bid
        {
            get { return _bid; }
            set
            {
                _bid = value;
                QuoteUpdated = ServerFormats.Now;
            }
        }
        private decimal _bid;

        public decimal Ask
        {
            get { return _ask; }
            set
            {
                _ask = value;
                QuoteUpdated = ServerFormats.Now;
            }
        }
        private decimal _ask;

        public override string ToString()
        {
            return Symbol + " (" + SecType + ")";
        }
    }
}
