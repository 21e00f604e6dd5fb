using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace EvvoTia
{
    /// <summary>
    /// A holding of one symbol in one account, as a broker manager reports it. The Robot keeps
    /// one per symbol, account and broker; a flat position has zero shares.
    /// </summary>
    public class Position : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by MarkChanged, so the grids bound to the Robot's positions redraw the row.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Tells the grids that a value of the position changed (a new quote, a fill).
        /// </summary>
        public void MarkChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public IBroker Broker { get; set; }
        public Account Account { get; set; }
        public Instrument Instrument { get; set; }

        public string Symbol { get { return Instrument?.Symbol; } }

        /// <summary>The last trade price of the symbol; 0 while none is known.</summary>
        public double Last { get { return (double)(Instrument?.Last ?? 0); } }

        /// <summary>Negative for a short position.</summary>
        public decimal Shares { get; set; }
        public decimal SharesBought { get; set; }
        public decimal SharesSold { get; set; }
        public decimal AverageCost { get; set; }
        public decimal RealizedProfit { get; set; }
        public DateTime Created { get; set; }

        /// <summary>
        /// True when long, false when short, null when flat.
        /// </summary>
        public bool? IsLong
        {
            get
            {
                if (Shares > 0) return true;
                if (Shares < 0) return false;
                return null;
            }
        }

        /// <summary>
        /// The profit of the open shares at the last price. A broker that reports it itself
        /// (IBroker.ProvidesPositionPL) sets it; otherwise it is worked out from the average
        /// cost, and is null while no price is known.
        /// </summary>
        public decimal? UnrealizedProfit
        {
            get
            {
                if (_unrealizedProfit.HasValue)
                    return _unrealizedProfit;
                if (Shares == 0)
                    return 0;
                decimal last = Instrument?.Last ?? 0;
                if (last <= 0)
                    return null;
                return (last - AverageCost) * Shares;
            }
            set { _unrealizedProfit = value; }
        }
        private decimal? _unrealizedProfit;

        /// <summary>The protective stop the Money Machine keeps for the position, if any.</summary>
        public decimal? StopLossPrice { get; set; }
        public decimal? StopLossDistance { get; set; }

        /// <summary>The strategy that opened the position, if the Robot knows it.</summary>
        public TradingStrategy Strategy { get; set; }
        /// <summary>The strategy id read back by Restore, until the strategy itself is found.</summary>
        public string StrategyId { get; set; } = "";

        /// <summary>The orders that belong to the position (see RobotUtils.AttachOrderToPosition).</summary>
        public List<TradeOrder> Orders { get; } = new List<TradeOrder>();

        /// <summary>The position's profit sampled through the day, for the profit charts.</summary>
        public List<ProfitBar> ProfitBars { get; set; } = new List<ProfitBar>();

        /// <summary>
        /// Writes what the broker does not give back after a restart: the strategy that owns the
        /// position and today's profit bars.
        /// </summary>
        public void Save(XmlNode description)
        {
            description.SetProperty("SYMBOL", Symbol);
            description.SetProperty("ACCOUNT", Account?.Name);
            description.SetProperty("STRATEGY_ID", Strategy?.Id ?? "");
            var barsNode = description.NewNode("PROFIT_BARS");
            foreach (ProfitBar bar in ProfitBars.ToList())
            {
                var barNode = barsNode.NewNode("BAR");
                barNode.SetProperty("DATE", bar.Date.ToString("o", CultureInfo.InvariantCulture));
                barNode.SetProperty("PROFIT", bar.Profit);
            }
        }

        public void Restore(XmlNode description)
        {
            Instrument = new Instrument(description.Property("SYMBOL", ""), "STK");
            Account = new Account { Name = description.Property("ACCOUNT", "") };
            StrategyId = description.Property("STRATEGY_ID", "");
            ProfitBars = new List<ProfitBar>();
            var barsNode = description.Node("PROFIT_BARS");
            if (null != barsNode)
            {
                foreach (XmlNode barNode in barsNode.ChildNodes)
                {
                    DateTime date;
                    if (DateTime.TryParse(barNode.Property("DATE", ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date))
                        ProfitBars.Add(new ProfitBar { Date = date, Profit = barNode.Property("PROFIT", 0m) });
                }
            }
        }

        public override string ToString()
        {
            return Symbol + " " + Shares.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The profit of a position at one moment.
    /// </summary>
    public class ProfitBar
    {
        public DateTime Date { get; set; }
        public decimal Profit { get; set; }
    }
}
