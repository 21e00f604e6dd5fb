namespace BrokerInterfaceMibeVio.Api
{
    /// <summary>
    /// A broker quote handed to the manager, which turns it into price ticks.
    /// </summary>
    public class Quote
    {
        public Quote(string symbol, decimal? last, decimal? bid, decimal? ask)
        {
            this.symbol = symbol;
            this.last = last;
            this.bid = bid;
            this.ask = ask;
        }

        public string symbol { get; }
        public decimal? last { get; }
        public decimal? bid { get; }
        public decimal? ask { get; }
    }
}
