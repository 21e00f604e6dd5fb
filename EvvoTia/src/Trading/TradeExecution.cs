/*
 * Holds one fill as plain settable properties with no logic of its own, tying it to its broker,
 * account, instrument, order id and strategy.
 */
using System;
using CyleNia.MiscSupport;

namespace EvvoTia
{
    /// <summary>
    /// One fill reported by a broker.
    /// </summary>
    public class TradeExecution
    {
        public IBroker Broker { get; set; }
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }
        public string Symbol { get; set; }
        public string ExecId { get; set; }
        public string OrderId { get; set; }
        public bool IsBuy { get; set; }
        public decimal Shares { get; set; }
        public double Price { get; set; }
        public double Commission { get; set; }
        public double? RealizedPnl { get; set; }
        public DateTime FillTime { get; set; }
        /// <summary>
        /// TradingStrategy.AddExecution compares fills by reference, as this class does not
        /// override Equals, so the same object is listed once.
        /// </summary>
        public TradingStrategy Strategy { get; set; }
    }
}
