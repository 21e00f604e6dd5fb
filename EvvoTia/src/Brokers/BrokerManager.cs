using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CommonAlertFields = CyleNia.ZenbeLio.CommonAlertFields;

namespace EvvoTia
{
    /// <summary>
    /// The base of every broker manager. It turns an alert row and a strategy into the numbers
    /// of an order (size, entry prices, exits), so that all brokers read a strategy alike, and
    /// decides whether the Robot takes an alert at all.
    ///
    /// A column of the row wins over the strategy setting it stands for: TotalShares,
    /// EntryLimitPrice, EntryStopPrice, GoodForSeconds and TimeStopTimeT are put there by the order
    /// entry, the chart and the quick buttons. The exits are measured from the entry price: the
    /// limit price if there is one, otherwise the alert's price.
    /// </summary>
    public class BrokerManager
    {
        // Managers that do not support these declare them with add/remove that do nothing.
        public event AccountDownloadHandler AccountDownload;
        public event CommissionReportedHandler CommissionReported;
        public event OcaGroupReceivedHandler OcaGroupReceived;
        public event DebugStatusChangedHandler DebugStatusChanged;
        public event AllocationProfilesReceivedHandler AllocationProfilesReceived;
        public event PriceTickHandler PriceTick;

        /// <summary>
        /// Whether the broker holds orders that the manager itself triggers. None by default.
        /// </summary>
        public bool HasLocalOrders()
        {
            return false;
        }

        /// <summary>
        /// True for a long entry: the row's TradeDirection ("1" long, anything else short) when it
        /// has one, otherwise the strategy's side.
        /// </summary>
        public static bool IsLong(RowData rowData, TradingStrategy strategy)
        {
            string tradeDirection = rowData.GetAsString("TradeDirection", "-2");
            if (tradeDirection != "-2")
                return tradeDirection == "1";
            return strategy.Long;
        }

        /// <summary>
        /// The alert's price: the PRICE field, or the Price filter column.
        /// </summary>
        public static double GetAlertPrice(RowData rowData)
        {
            double price = CommonAlertFields.GetPrice(rowData);
            if (!(price > 0))
                price = rowData.GetAsDouble("c_Price", 0);
            return price;
        }

        private static double? GetPositiveValue(RowData rowData, string key)
        {
            double value = rowData.GetAsDouble(key, double.NaN);
            if (double.IsNaN(value) || value <= 0)
                return null;
            return value;
        }

        /// <summary>
        /// Rounds a price to the instrument's price step.
        /// </summary>
        public static decimal RoundToMinMove(double price, double minMove)
        {
            if (minMove <= 0)
                return (decimal)price;
            decimal step = (decimal)minMove;
            return Math.Round((decimal)price / step, MidpointRounding.AwayFromZero) * step;
        }

        /// <summary>
        /// The price the exits are measured from: the limit price if there is one, the alert's
        /// price otherwise.
        /// </summary>
        private static double GetEntryPrice(RowData rowData, TradingStrategy strategy)
        {
            double? limitPrice = GetPositiveValue(rowData, "EntryLimitPrice");
            if (limitPrice.HasValue)
                return limitPrice.Value;
            return GetAlertPrice(rowData);
        }

        /// <summary>
        /// The number of shares to trade: the row's TotalShares, or the strategy's size, which in
        /// dollars is divided by the entry price and rounded down to whole shares. 0 means the
        /// order cannot be sized (no price for a dollar size).
        /// </summary>
        public static decimal GetShares(RowData rowData, TradingStrategy strategy, double minMove)
        {
            double? totalShares = GetPositiveValue(rowData, "TotalShares");
            if (totalShares.HasValue)
                return (decimal)totalShares.Value;
            if (strategy.PositionSizeType == PositionSizingType.Dollars)
            {
                double price = GetEntryPrice(rowData, strategy);
                if (!(price > 0))
                    return 0;
                return Math.Floor(strategy.PositionSizeValue / (decimal)price);
            }
            return Math.Max(0, strategy.PositionSizeValue);
        }

        /// <summary>
        /// The limit price of a limit or stop-limit entry: the row's EntryLimitPrice, or the
        /// alert's price. Null when neither is known.
        /// </summary>
        public static decimal? GetLimitPrice(RowData rowData, TradingStrategy strategy, double minMove)
        {
            double price = GetEntryPrice(rowData, strategy);
            if (!(price > 0))
                return null;
            return RoundToMinMove(price, minMove);
        }

        /// <summary>
        /// The trigger price of a stop or stop-limit entry: the row's EntryStopPrice, or the
        /// alert's price.
        /// </summary>
        public static decimal? GetEntryStopPrice(RowData rowData, TradingStrategy strategy, double minMove)
        {
            double? stopPrice = GetPositiveValue(rowData, "EntryStopPrice");
            double price = stopPrice ?? GetAlertPrice(rowData);
            if (!(price > 0))
                return null;
            return RoundToMinMove(price, minMove);
        }

        /// <summary>
        /// How far an exit of the given kind lies from the entry price, or null for none.
        /// Percent and Dollars are offsets from the entry, Filter is the filter column's value
        /// times the offset (1 when the offset is 0).
        /// </summary>
        private static double? GetExitDistance(RowData rowData, TradeStopLossType type, decimal offset, string filter, double entryPrice)
        {
            switch (type)
            {
                case TradeStopLossType.Percent:
                    return entryPrice * (double)offset / 100;
                case TradeStopLossType.Dollars:
                    return (double)offset;
                case TradeStopLossType.Filter:
                    {
                        double filterValue = rowData.GetAsDouble("c_" + filter, double.NaN);
                        if (double.IsNaN(filterValue))
                            return null;
                        return Math.Abs(filterValue) * (offset == 0 ? 1 : (double)offset);
                    }
                default:
                    return null;
            }
        }

        /// <summary>
        /// An exit price: below the entry for a long stop or a short target, above it otherwise.
        /// OffsetPrice measures from the filter column itself (for example "Price") instead of
        /// the entry; Price takes the offset as the price.
        /// </summary>
        private static decimal? GetExitPrice(RowData rowData, TradingStrategy strategy, double minMove, TradeStopLossType type, decimal offset, string filter, bool below)
        {
            double price;
            if (type == TradeStopLossType.Price)
            {
                if (offset <= 0)
                    return null;
                return RoundToMinMove((double)offset, minMove);
            }
            if (type == TradeStopLossType.OffsetPrice)
            {
                double basePrice = rowData.GetAsDouble("c_" + filter, double.NaN);
                if (double.IsNaN(basePrice))
                    return null;
                price = below ? basePrice - (double)offset : basePrice + (double)offset;
            }
            else
            {
                double entryPrice = GetEntryPrice(rowData, strategy);
                if (!(entryPrice > 0))
                    return null;
                double? distance = GetExitDistance(rowData, type, offset, filter, entryPrice);
                if (distance == null)
                    return null;
                price = below ? entryPrice - distance.Value : entryPrice + distance.Value;
            }
            if (!(price > 0))
                return null;
            return RoundToMinMove(price, minMove);
        }

        /// <summary>
        /// The protective stop, or null when the strategy has none.
        /// </summary>
        public static decimal? GetStopPrice(RowData rowData, TradingStrategy strategy, double minMove)
        {
            return GetExitPrice(rowData, strategy, minMove, strategy.StopLossType, strategy.StopLossOffset, strategy.StopLossFilter, IsLong(rowData, strategy));
        }

        /// <summary>
        /// The profit target, or null when the strategy has none.
        /// </summary>
        public static decimal? GetTargetPrice(RowData rowData, TradingStrategy strategy, double minMove)
        {
            return GetExitPrice(rowData, strategy, minMove, strategy.TargetType, strategy.TargetOffset, strategy.TargetFilter, !IsLong(rowData, strategy));
        }

        /// <summary>
        /// The trailing amount of a trailing stop (a distance, not a price), or null.
        /// </summary>
        public static decimal? GetTrailingStopPrice(RowData rowData, TradingStrategy strategy, double minMove)
        {
            double entryPrice = GetEntryPrice(rowData, strategy);
            double? distance = GetExitDistance(rowData, strategy.TrailingStopType, strategy.TrailingStopOffset, strategy.TrailingStopFilter, entryPrice);
            if (distance == null || !(distance > 0))
                return null;
            if (strategy.TrailingStopType == TradeStopLossType.Percent && !(entryPrice > 0))
                return null;
            return RoundToMinMove(distance.Value, minMove);
        }

        /// <summary>
        /// When the position is to be closed at market: the row's TimeStopTimeT, or null.
        /// </summary>
        public static DateTime? GetTimeStopDate(RowData rowData, TradingStrategy strategy)
        {
            double timeT = rowData.GetAsDouble("TimeStopTimeT", 0);
            if (timeT <= 0)
                return null;
            return ServerFormats.FromTimeT((long)timeT);
        }

        /// <summary>
        /// How long a limit entry may wait: the row's GoodForSeconds, or the strategy's
        /// LimitGoodForSeconds; null when neither is set.
        /// </summary>
        public static int? GetGoodForSeconds(RowData rowData, TradingStrategy strategy)
        {
            double? seconds = GetPositiveValue(rowData, "GoodForSeconds");
            if (seconds.HasValue)
                return (int)seconds.Value;
            if (strategy.LimitGoodForSeconds > 0)
                return strategy.LimitGoodForSeconds;
            return null;
        }

        /// <summary>
        /// Whether the Robot sends orders for an alert. An alert for a symbol whose orders the
        /// strategy is still sending is refused with no reason code, so the mark stays. Otherwise
        /// the symbol is marked as being sent (the manager clears the mark once it sent the
        /// orders) and the alert is refused, with a reason code, when the account already holds
        /// the symbol and the strategy allows no second position, or when no shares can be
        /// traded.
        /// </summary>
        public static TradeDecision ShouldTakeTrade(RowData rowData, TradingStrategy strategy, List<Position> positions)
        {
            if (strategy == null)
                return new TradeDecision(false, TradeDecisionReason.Undefined, "no strategy");
            string symbol = CommonAlertFields.GetSymbol(rowData);
            if (string.IsNullOrEmpty(symbol))
                return new TradeDecision(false, TradeDecisionReason.Undefined, "no symbol");
            string secType = strategy.CfdEnabled ? "CFD" : "STK";
            Instrument instrument = new Instrument(symbol, secType);
            if (strategy.OrdersBeingSent.Contains(instrument))
                return new TradeDecision(false, TradeDecisionReason.Undefined, "orders for " + symbol + " are still being sent");
            strategy.OrdersBeingSent.Add(instrument);

            if (!strategy.AllowDuplicateOrders)
            {
                bool inPosition = positions.Any(p => p.Symbol == symbol && p.Shares != 0 &&
                    (strategy.Account == null || p.Account == strategy.Account || (p.Account != null && p.Account.Name == strategy.Account.Name)));
                if (inPosition)
                    return new TradeDecision(false, TradeDecisionReason.ExistingPosition, "already in a position in " + symbol);
            }
            if (GetShares(rowData, strategy, 0.01) <= 0)
                return new TradeDecision(false, TradeDecisionReason.ZeroShares, "order size is zero");
            return new TradeDecision(true, TradeDecisionReason.Undefined, "");
        }
    }

    public enum TradeDecisionReason
    {
        Undefined,
        ExistingPosition,
        ZeroShares
    }

    /// <summary>
    /// The answer of BrokerManager.ShouldTakeTrade.
    /// </summary>
    public class TradeDecision
    {
        public TradeDecision(bool takeTrade, TradeDecisionReason reasonCode, string reason)
        {
            TakeTrade = takeTrade;
            ReasonCode = reasonCode;
            Reason = reason;
        }

        public bool TakeTrade { get; private set; }
        public TradeDecisionReason ReasonCode { get; private set; }
        public string Reason { get; private set; }
    }
}
