using System.Collections.Generic;
using System.Threading;

namespace BrokerInterfaceMibeVio.Api.Models
{
    /// <summary>
    /// Reply of GET /v1/market/quote/{symbols}?detailFlag=INTRADAY.
    /// </summary>
    public class QuoteResponseWrapper
    {
        public QuoteResponse QuoteResponse { get; set; }
    }

    public class QuoteResponse
    {
        public List<QuoteData> QuoteData { get; set; } = new List<QuoteData>();
    }

    public class QuoteData
    {
        public Product Product { get; set; }
        public Intraday Intraday { get; set; }
    }

    public class Intraday
    {
        public decimal? lastTrade { get; set; }
        public decimal? bid { get; set; }
        public decimal? ask { get; set; }
    }

    /// <summary>
    /// A symbol that has orders through this api. Its lock serializes order operations on the
    /// symbol, and manualResetEvent is the per-symbol gate that holds a second order until the
    /// first one settles (see MibeVioApi.PlaceOrder). The gate starts open.
    /// </summary>
    public class Symbol
    {
        public Symbol(string symbol)
        {
            Name = symbol;
        }

        public string Name { get; }
        public ManualResetEvent manualResetEvent { get; } = new ManualResetEvent(true);
    }
}
