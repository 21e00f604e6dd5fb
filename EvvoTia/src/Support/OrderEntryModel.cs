using System;
using CyleNia.TIProGUI;

namespace EvvoTia
{
    /// <summary>
    /// An order as the order entry (or a chart, through it) hands it to the Robot
    /// (Robot.orderEntry_TradeSubmitted2): the entry, and the exits that go with it.
    /// </summary>
    public class OrderEntryModel
    {
        public string Symbol { get; set; }
        public bool Buy { get; set; }
        public Account OrderAccount { get; set; }
        public TradeType TradeType { get; set; } = TradeType.Limit;
        public decimal? Shares { get; set; }
        public decimal? Price { get; set; }
        public decimal? StopPrice { get; set; }
        public string TimeInForce { get; set; } = "DAY";
        public int LimitGoodForSeconds { get; set; }
        public bool FillPrePostMarket { get; set; }
        public DateTime? TimeStop { get; set; }
        public OcaGroup OcaGroup { get; set; }
        public TradeOrderSource TradeOrderSource { get; set; } = TradeOrderSource.order_entry;

        // The exits: a protective stop and a profit target at these prices.
        public decimal? StopLossPrice { get; set; }
        public decimal? TargetPrice { get; set; }

        /// <summary>
        /// Null or true sends at once; false asks the user first.
        /// </summary>
        public bool? AutoSend { get; set; }
        /// <summary>
        /// Run when the user declines to send the order.
        /// </summary>
        public Action OnCanceledExecuteTradeImmediately { get; set; }

        /// <summary>
        /// The order a chart's bracket order asks for: the entry at the chart's price (a stop
        /// above the last price for a buy, below it for a short; a limit otherwise, or a market
        /// order) with its stop loss and profit target. Null when the symbol has no price yet
        /// for a dollar quantity.
        /// </summary>
        public static OrderEntryModel CreateFrom(ChartBracketOrderEntryModel model, Robot robot, Account account)
        {
            OrderEntryModel orderEntryModel = new OrderEntryModel
            {
                Symbol = model.Symbol,
                Buy = model.IsBuy,
                OrderAccount = account,
                AutoSend = model.AutoSend,
                OnCanceledExecuteTradeImmediately = model.OnCanceledExecuteTradeImmediately
            };
            string orderType = model.OrderType ?? "";
            if (orderType.Equals("stop", StringComparison.OrdinalIgnoreCase) || orderType.Equals("stp", StringComparison.OrdinalIgnoreCase))
                orderEntryModel.TradeType = TradeType.Stop;
            else if (orderType.Equals("market", StringComparison.OrdinalIgnoreCase) || orderType.Equals("mkt", StringComparison.OrdinalIgnoreCase))
                orderEntryModel.TradeType = TradeType.Market;
            else
                orderEntryModel.TradeType = TradeType.Limit;

            string tif = model.Tif ?? "";
            if (tif.Equals("gtc", StringComparison.OrdinalIgnoreCase) || tif.Equals("GTCFillPrePost", StringComparison.OrdinalIgnoreCase))
                orderEntryModel.TimeInForce = "GTC";
            else if (tif.Equals("week", StringComparison.OrdinalIgnoreCase))
            {
                orderEntryModel.TimeInForce = "GTD";
                orderEntryModel.LimitGoodForSeconds = 60 * 60 * 24 * 7;
            }
            else
                orderEntryModel.TimeInForce = "DAY";
            orderEntryModel.FillPrePostMarket = tif.EndsWith("FillPrePost", StringComparison.OrdinalIgnoreCase) && orderEntryModel.TradeType == TradeType.Limit;

            if (model.Price.HasValue && orderEntryModel.TradeType == TradeType.Limit)
                orderEntryModel.Price = (decimal)model.Price.Value;
            else if (model.Price.HasValue && orderEntryModel.TradeType == TradeType.Stop)
                orderEntryModel.StopPrice = (decimal)model.Price.Value;

            string quoteType = model.QuoteType ?? "";
            if (quoteType.Equals("Dollars", StringComparison.OrdinalIgnoreCase) || quoteType.Equals("dlrs", StringComparison.OrdinalIgnoreCase))
            {
                decimal price = orderEntryModel.Price ?? orderEntryModel.StopPrice ?? robot.InstrumentFor(model.Symbol, "STK").Last;
                if (price <= 0)
                    return null;
                orderEntryModel.Shares = Math.Floor((decimal)(int)model.QuoteQuantity / price);
            }
            else
                orderEntryModel.Shares = (decimal)model.QuoteQuantity;

            if (model.StopLossStopPrice > 0)
                orderEntryModel.StopLossPrice = (decimal)model.StopLossStopPrice;
            if (model.TargetOrderPrice > 0)
                orderEntryModel.TargetPrice = (decimal)model.TargetOrderPrice;
            if (!string.IsNullOrEmpty(model.OcaGroup))
                orderEntryModel.OcaGroup = new OcaGroup(model.OcaGroup);
            if (model.Source.HasValue)
                orderEntryModel.TradeOrderSource = model.Source.Value;
            return orderEntryModel;
        }
    }
}
