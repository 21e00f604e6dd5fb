// Stand-in for the data server (see Program.cs): the QuadaRo broker that the client reaches
// through the data server (quadaro_command). Each user of the stand-in has one paper account kept
// in memory; orders fill against the stand-in's moving prices. Replies are JSON
// {"MessageType": ..., "Data": ...} as the QuadaRo plug-in reads them.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DataServerStandIn
{
    public class QuadaRo
    {
        /// <summary>
        /// One order as the plug-in's BrokerOrder reads it, plus what the stand-in needs to run it.
        /// </summary>
        public class Order
        {
            public string AccountId, OrderNumber, OrderId, LocalOrderId, ParentOrderId, Symbol, Status, OrderType, TradeAction, PositionAction, TimeInForce;
            public decimal QuantityOrdered, QuantityExecuted;
            public decimal? LimitPrice, StopPrice, OffsetValue, AverageExecutionPrice, CommissionFee, RealizedProfitLoss;
            public DateTime CreatedAt, UpdatedAt;
            public DateTime? ExecutedAt, GoodAfterTime, GoodTillTime, CanceledAt;
            public string ErrorMessage, StrategyName, OcaGroupName, EntryMethod;
            [JsonIgnore] public List<Order> WaitingChildren = new List<Order>();
            [JsonIgnore] public bool ChildrenCancelEachOther;
            [JsonIgnore] public List<Order> Siblings;
        }

        public class Position
        {
            public string AccountId, Symbol;
            public decimal Shares;
            public DateTime EntryAt;
            public decimal? AverageOpenPrice, RealizedProfitLoss, SharesBought, SharesSold;
        }

        public class Account
        {
            public string Identifier;
            public decimal BuyingPower, AvailableFunds, UnrealizedProfitLoss, RealizedProfitLoss, Value;
            public List<Order> BrokerOrders = new List<Order>();
            public List<Position> BrokerPositions = new List<Position>();
        }

        private const decimal STARTING_CASH = 100000m;
        private readonly object _mutex = new object();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private long _lastOrderNumber;

        public static string Message(string type, object data)
        {
            return new JObject { { "MessageType", type }, { "Data", null == data ? JValue.CreateNull() : JToken.FromObject(data) } }.ToString(Formatting.None);
        }

        private Account AccountOf(string user)
        {
            Account account;
            if (!_accounts.TryGetValue(user, out account))
            {
                account = new Account { Identifier = "QR-" + user + "-1", BuyingPower = STARTING_CASH, AvailableFunds = STARTING_CASH, Value = STARTING_CASH };
                _accounts[user] = account;
            }
            return account;
        }

        public string Portfolio(string user)
        {
            lock (_mutex)
                return Message("portfolio_response", new[] { AccountOf(user) });
        }

        /// <summary>
        /// new_order: the wrapper's orders start working (ACK); each one's OSOs wait until it
        /// fills, and those of a BRK group cancel each other. Gives the first order's response.
        /// </summary>
        public string NewOrders(string user, string json)
        {
            JObject wrapper = JObject.Parse(json);
            lock (_mutex)
            {
                Account account = AccountOf(user);
                List<Order> created = new List<Order>();
                foreach (JObject request in (wrapper["Orders"] as JArray ?? new JArray()).OfType<JObject>())
                    created.Add(Build(account, request, wrapper, null));
                if (created.Count == 0)
                    return Message("order_response", new Order { LocalOrderId = "", Status = "REJ", ErrorMessage = "No order." });
                return Message("order_response", created[0]);
            }
        }

        private Order Build(Account account, JObject request, JObject wrapper, Order parent)
        {
            DateTime now = DateTime.UtcNow;
            Order order = new Order
            {
                AccountId = account.Identifier,
                OrderNumber = (++_lastOrderNumber).ToString(),
                Symbol = ((string)request["Symbol"] ?? (null == parent ? "" : parent.Symbol)).ToUpperInvariant(),
                Status = null == parent ? "ACK" : "OPN",
                OrderType = (string)request["OrderType"] ?? "Market",
                TradeAction = ((string)request["TradeAction"] ?? "BUY").ToUpperInvariant(),
                TimeInForce = (string)Child(request, "TimeInForce")?["Duration"] ?? "DAY",
                QuantityOrdered = (decimal?)request["Quantity"] ?? 0,
                LimitPrice = (decimal?)request["LimitPrice"],
                StopPrice = (decimal?)request["StopPrice"],
                OffsetValue = (decimal?)(Child(Child(request, "AdvancedOptions"), "TrailingStop"))?["Amount"],
                GoodAfterTime = ActivationTime(request),
                GoodTillTime = (DateTime?)Child(request, "TimeInForce")?["Expiration"],
                CreatedAt = now,
                UpdatedAt = now,
                ParentOrderId = null == parent ? null : parent.OrderNumber,
                StrategyName = (string)wrapper["StrategyName"],
                OcaGroupName = (string)wrapper["OcaGroupName"],
                EntryMethod = (string)wrapper["EntryMethod"]
            };
            order.OrderId = order.OrderNumber;
            // The plug-in reads LocalOrderId on every order response, so it is never left empty.
            order.LocalOrderId = (string)request["OrderID"] ?? order.OrderNumber;
            foreach (JObject oso in (request["OSOs"] as JArray ?? new JArray()).OfType<JObject>())
            {
                List<Order> group = new List<Order>();
                foreach (JObject child in (oso["Orders"] as JArray ?? new JArray()).OfType<JObject>())
                    group.Add(Build(account, child, wrapper, order));
                bool bracket = (string)oso["Type"] == "BRK";
                foreach (Order child in group)
                {
                    child.Siblings = bracket ? group : null;
                    order.WaitingChildren.Add(child);
                }
            }
            if (null == parent)
                account.BrokerOrders.Add(order);
            return order;
        }

        /// <summary>
        /// A member that is an object; the plug-in sends absent options as null.
        /// </summary>
        private static JObject Child(JToken parent, string name)
        {
            return (parent as JObject)?[name] as JObject;
        }

        private static DateTime? ActivationTime(JObject request)
        {
            JArray rules = Child(request, "AdvancedOptions")?["TimeActivationRules"] as JArray;
            return (DateTime?)(rules?.FirstOrDefault() as JObject)?["TimeUtc"];
        }

        public string Cancel(string user, string orderId)
        {
            lock (_mutex)
            {
                Order order = AccountOf(user).BrokerOrders.FirstOrDefault(o => o.OrderNumber == orderId || o.OrderId == orderId);
                if (null == order)
                    return Message("order_response", new Order { OrderNumber = orderId, OrderId = orderId, LocalOrderId = orderId, Status = "REJ", ErrorMessage = "Unknown order." });
                if (IsWorking(order))
                {
                    order.Status = "CAN";
                    order.CanceledAt = order.UpdatedAt = DateTime.UtcNow;
                }
                return Message("order_response", order);
            }
        }

        /// <summary>
        /// modify_order: a working order takes the new quantity, type, prices and activation time.
        /// </summary>
        public string Modify(string user, string json)
        {
            JObject request = (JObject.Parse(json)["Orders"] as JArray ?? new JArray()).OfType<JObject>().FirstOrDefault() ?? new JObject();
            lock (_mutex)
            {
                string id = (string)request["OrderID"];
                Order order = AccountOf(user).BrokerOrders.FirstOrDefault(o => o.OrderNumber == id || o.OrderId == id);
                if (null == order || !IsWorking(order))
                    return Message("order_response", new Order { OrderNumber = id, OrderId = id, LocalOrderId = id, Status = "REJ", ErrorMessage = "The order is not working." });
                order.QuantityOrdered = (decimal?)request["Quantity"] ?? order.QuantityOrdered;
                order.OrderType = (string)request["OrderType"] ?? order.OrderType;
                order.LimitPrice = (decimal?)request["LimitPrice"];
                order.StopPrice = (decimal?)request["StopPrice"];
                order.GoodAfterTime = ActivationTime(request) ?? order.GoodAfterTime;
                order.Status = "UCH";
                order.UpdatedAt = DateTime.UtcNow;
                return Message("order_response", order);
            }
        }

        private static bool IsWorking(Order order)
        {
            return order.Status == "ACK" || order.Status == "OPN" || order.Status == "UCH";
        }

        private static bool Buys(Order order)
        {
            return order.TradeAction == "BUY" || order.TradeAction == "BUYTOCOVER";
        }

        /// <summary>
        /// Fills the working orders the prices allow: market at once; limit when the price is at
        /// or better than the limit; stop (and stop limit) once the price reaches the stop.
        /// Gives the messages each user's stream is to get.
        /// </summary>
        public List<KeyValuePair<string, string>> Tick(Market market, DateTime utcNow)
        {
            List<KeyValuePair<string, string>> messages = new List<KeyValuePair<string, string>>();
            lock (_mutex)
            {
                foreach (KeyValuePair<string, Account> pair in _accounts)
                {
                    Account account = pair.Value;
                    foreach (Order order in account.BrokerOrders.ToList())
                    {
                        Stock stock;
                        if (!IsWorking(order) || !market.BySymbol.TryGetValue(order.Symbol, out stock))
                            continue;
                        if (order.GoodTillTime.HasValue && utcNow > order.GoodTillTime.Value)
                        {
                            order.Status = "EXP";
                            order.UpdatedAt = utcNow;
                            messages.Add(new KeyValuePair<string, string>(pair.Key, Message("order_response", order)));
                            continue;
                        }
                        if (order.GoodAfterTime.HasValue && utcNow < order.GoodAfterTime.Value)
                            continue;
                        decimal price = (decimal)stock.Price;
                        bool buy = Buys(order);
                        string type = order.OrderType.ToLowerInvariant();
                        bool fills = type == "market"
                            || (type == "limit" && order.LimitPrice.HasValue && (buy ? price <= order.LimitPrice : price >= order.LimitPrice))
                            || (type.StartsWith("stop") && order.StopPrice.HasValue && (buy ? price >= order.StopPrice : price <= order.StopPrice));
                        if (!fills)
                            continue;
                        Fill(account, order, price, utcNow);
                        messages.Add(new KeyValuePair<string, string>(pair.Key, Message("order_response", order)));
                        foreach (Order sibling in (order.Siblings ?? new List<Order>()).Where(o => o != order && IsWorking(o)))
                        {
                            sibling.Status = "CAN";
                            sibling.CanceledAt = sibling.UpdatedAt = utcNow;
                            messages.Add(new KeyValuePair<string, string>(pair.Key, Message("order_response", sibling)));
                        }
                        if (!string.IsNullOrEmpty(order.OcaGroupName))
                        {
                            foreach (Order other in account.BrokerOrders.Where(o => o != order && o.OcaGroupName == order.OcaGroupName && IsWorking(o)))
                            {
                                other.Status = "CAN";
                                other.CanceledAt = other.UpdatedAt = utcNow;
                                messages.Add(new KeyValuePair<string, string>(pair.Key, Message("order_response", other)));
                            }
                        }
                        foreach (Order child in order.WaitingChildren)
                        {
                            child.Status = "ACK";
                            child.UpdatedAt = utcNow;
                            account.BrokerOrders.Add(child);
                            messages.Add(new KeyValuePair<string, string>(pair.Key, Message("order_response", child)));
                        }
                        order.WaitingChildren.Clear();
                        messages.Add(new KeyValuePair<string, string>(pair.Key, Message("position_response", account.BrokerPositions.First(p => p.Symbol == order.Symbol))));
                        messages.Add(new KeyValuePair<string, string>(pair.Key, Message("account_response", Summary(account, market))));
                    }
                }
            }
            return messages;
        }

        private void Fill(Account account, Order order, decimal price, DateTime utcNow)
        {
            decimal quantity = order.QuantityOrdered;
            decimal signed = Buys(order) ? quantity : -quantity;
            Position position = account.BrokerPositions.FirstOrDefault(p => p.Symbol == order.Symbol);
            if (null == position)
            {
                position = new Position { AccountId = account.Identifier, Symbol = order.Symbol, EntryAt = utcNow, SharesBought = 0, SharesSold = 0, RealizedProfitLoss = 0 };
                account.BrokerPositions.Add(position);
            }
            decimal realized = 0;
            decimal average = position.AverageOpenPrice ?? price;
            if (position.Shares != 0 && Math.Sign(position.Shares) != Math.Sign(signed))
            {
                // Closing (part of) the position realizes the difference from its average price.
                decimal closed = Math.Min(Math.Abs(signed), Math.Abs(position.Shares));
                realized = closed * (price - average) * Math.Sign(position.Shares);
            }
            decimal shares = position.Shares + signed;
            if (shares == 0)
                position.AverageOpenPrice = null;
            else if (position.Shares == 0 || Math.Sign(shares) != Math.Sign(position.Shares))
            {
                position.AverageOpenPrice = price;
                position.EntryAt = utcNow;
            }
            else if (Math.Abs(shares) > Math.Abs(position.Shares))
                position.AverageOpenPrice = (average * Math.Abs(position.Shares) + price * quantity) / Math.Abs(shares);
            position.Shares = shares;
            if (signed > 0)
                position.SharesBought += quantity;
            else
                position.SharesSold += quantity;
            position.RealizedProfitLoss += realized;
            account.RealizedProfitLoss += realized;
            account.AvailableFunds -= signed * price;
            order.Status = "FLL";
            order.QuantityExecuted = quantity;
            order.AverageExecutionPrice = price;
            order.CommissionFee = 0;
            order.RealizedProfitLoss = realized;
            order.ExecutedAt = order.UpdatedAt = utcNow;
        }

        private static Account Summary(Account account, Market market)
        {
            decimal unrealized = 0, holdings = 0;
            foreach (Position position in account.BrokerPositions.Where(p => p.Shares != 0))
            {
                Stock stock;
                if (!market.BySymbol.TryGetValue(position.Symbol, out stock))
                    continue;
                unrealized += position.Shares * ((decimal)stock.Price - (position.AverageOpenPrice ?? 0));
                holdings += position.Shares * (decimal)stock.Price;
            }
            account.UnrealizedProfitLoss = unrealized;
            account.Value = account.AvailableFunds + holdings;
            account.BuyingPower = account.AvailableFunds;
            return new Account
            {
                Identifier = account.Identifier,
                BuyingPower = account.BuyingPower,
                AvailableFunds = account.AvailableFunds,
                UnrealizedProfitLoss = account.UnrealizedProfitLoss,
                RealizedProfitLoss = account.RealizedProfitLoss,
                Value = account.Value
            };
        }
    }
}
