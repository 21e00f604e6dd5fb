using System;
using System.Collections.Generic;
using System.Linq;

using BrokerInterfaceMibeVio.Api.Models;

namespace BrokerInterfaceMibeVio.Api
{
    /// <summary>
    /// One linked brokerage account with its balance, positions and orders (broker orders and
    /// locally held ones) as the api keeps them between polls.
    /// </summary>
    public class MibeVioAccount
    {
        public MibeVioAccount(eAccount account)
        {
            Id = account.accountId;
            IdKey = account.accountIdKey;
            Name = account.accountName;
            Type = account.accountType;
            InstitutionType = account.institutionType;
        }

        public string Id { get; }
        public string IdKey { get; }
        public string Name { get; }
        public string Type { get; }
        public string InstitutionType { get; }
        public bool Linked { get; set; }
        public BalanceResponse BalanceDetail { get; set; }
        public decimal RealizedProfitLoss { get; set; }
        public decimal UnRealizedProfitLoss { get; set; }
        public int PortfolioRefreshIssues { get; set; }
        public List<ePosition> Positions { get; private set; } = new List<ePosition>();
        public List<OrderWrapper> Orders { get; } = new List<OrderWrapper>();

        /// <summary>
        /// Adds the order, or replaces the one with the same id, and returns its index.
        /// </summary>
        public int AddOrder(OrderWrapper order)
        {
            var index = getOrderIndex(order.OrderId);
            if (index >= 0)
            {
                Orders[index] = order;
                return index;
            }
            Orders.Add(order);
            return Orders.Count - 1;
        }

        public void AddPositions(List<ePosition> positions)
        {
            if (positions != null)
            {
                Positions.AddRange(positions);
            }
        }

        /// <summary>
        /// A local order that the broker has now accepted keeps its wrapper: its "L" id moves to
        /// LocalOrderId and it takes the broker's id.
        /// </summary>
        public void ConvertOrder(OrderWrapper order, string brokerOrderId)
        {
            order.LocalOrderId = order.OrderId;
            order.OrderId = brokerOrderId;
            if (getOrderIndex(brokerOrderId) < 0)
            {
                Orders.Add(order);
            }
        }

        public OrderWrapper getOrder(string orderId)
        {
            return Orders.FirstOrDefault(o => o.OrderId == orderId);
        }

        public int getOrderIndex(string orderId)
        {
            return Orders.FindIndex(o => o.OrderId == orderId);
        }

        /// <summary>
        /// Orders with the status that were placed before today's date. includeLocal also returns
        /// the locally held ones, which the broker cannot be asked about.
        /// </summary>
        public List<OrderWrapper> getOrders(bool includeLocal, string status, DateTime today)
        {
            return Orders.Where(o => o.Status == status && o.PlacedTime.Date < today.Date && (includeLocal || !o.IsLocalOrder())).ToList();
        }

        /// <summary>
        /// Takes a fresh balance and portfolio after an execution. Returns true when the portfolio
        /// could not be read, so the caller tries again later; positions and P/L are then kept.
        /// </summary>
        public bool UpdateAccount2(BalanceResponse balance, PortfolioResponse portfolio)
        {
            if (balance != null)
            {
                BalanceDetail = balance;
            }
            if (portfolio == null || portfolio.Totals == null)
            {
                return true;
            }

            RealizedProfitLoss = portfolio.Totals.todaysGainLoss;
            UnRealizedProfitLoss = portfolio.Totals.totalGainLoss;

            // The realized P/L and entry time this plug-in tracks survive the reload.
            var positions = new List<ePosition>();
            foreach (var ap in portfolio.AccountPortfolio ?? Enumerable.Empty<AccountPortfolio>())
            {
                foreach (var p in ap.Position.Where(p => p.Product != null && p.Product.securityType == "EQ"))
                {
                    var old = Positions.FirstOrDefault(o => o.Product.symbol == p.Product.symbol);
                    if (old != null)
                    {
                        p.RealizedProfitLoss = old.RealizedProfitLoss;
                        p.entryTime = old.entryTime;
                    }
                    positions.Add(p);
                }
            }
            // Symbols closed out since the last load keep their realized P/L with no shares.
            foreach (var old in Positions.Where(o => !positions.Any(p => p.Product.symbol == o.Product.symbol)))
            {
                old.quantity = 0;
                positions.Add(old);
            }
            Positions = positions;
            return false;
        }

        /// <summary>
        /// Books the profit of an executed exit on its position: (fill - cost) per share for a
        /// sell, (cost - fill) for a cover.
        /// </summary>
        public void updatePositionRealizedProfitLoss(OrderWrapper order)
        {
            var position = Positions.FirstOrDefault(p => p.Product != null && p.Product.symbol == order.Symbol);
            if (position == null || !order.AverageExecutionPrice.HasValue)
            {
                return;
            }
            var shares = order.FilledQuantity ?? 0;
            var perShare = order.OrderAction == "SELL" || order.OrderAction == "SELL_CLOSE"
                ? order.AverageExecutionPrice.Value - position.costPerShare
                : position.costPerShare - order.AverageExecutionPrice.Value;
            position.RealizedProfitLoss += perShare * shares;
        }
    }
}
