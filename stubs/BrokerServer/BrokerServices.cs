// Stand-in for the broker-services endpoint (part of stubs/BrokerServer) through which Alpaca's
// BrokerClient trades: /brokerage/{broker}/{paper|live}/authorization, /authorize (the page where
// the user allows access), /accounts, /orders (place, modify, cancel) and /events (long-polled
// account and order events). Calls need a bearer token. The paper environment has one account;
// live has none, so its account list answers NotFound. Market orders fill at once; the exits of
// an ENTER_POSITION request wait (HELD) until the entry fills and then work as one OCA group.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrokerServer
{
    public class BrokerServices
    {
        public class Order
        {
            public string Id;
            public string Account;
            public string Symbol;
            public string Action;
            public decimal Quantity;
            public decimal Filled;
            public string PriceType;
            public decimal? LimitPrice;
            public decimal? StopPrice;
            public decimal? TrailPrice;
            public string Term;
            public string OcaGroup;
            public string ParentId;
            public string StrategyName;
            public bool IsEntry;
            public string Status;
            public decimal? FillPrice;
            public DateTime Created;
            public DateTime Updated;
            public DateTime? Executed;
            public DateTime? GoodAfter;
            public DateTime? GoodTill;
        }

        public class Position
        {
            public decimal Shares;
            public decimal Cost;
            public decimal Bought;
            public decimal Sold;
            public decimal Realized;
            public DateTime Entry;
        }

        private class Environment
        {
            public bool Authorized;
            public string AccountId;
            public decimal Cash;
            public decimal Realized;
            public List<Order> Orders = new List<Order>();
            public Dictionary<string, Position> Positions = new Dictionary<string, Position>(StringComparer.OrdinalIgnoreCase);
            public List<JObject> Events = new List<JObject>();
        }

        private readonly object _lock = new object();
        private readonly Market _market;
        private readonly string _baseAddress;
        private readonly Dictionary<string, Environment> _environments = new Dictionary<string, Environment>();
        private long _sequence;
        private long _nextOrderId = 1;

        public BrokerServices(Market market, string baseAddress)
        {
            _market = market;
            _baseAddress = baseAddress;
            _environments["paper"] = new Environment { AccountId = "PA1000001", Cash = 100000m };
            _environments["live"] = new Environment();
            _market.PriceChanged += onPriceChanged;
        }

        /// <summary>
        /// While set, /events answers 503: the service's event feed is away.
        /// </summary>
        public bool EventsAway { get; set; }

        public IList<Order> Orders(string environment)
        {
            lock (_lock) return _environments[environment].Orders.ToList();
        }

        public Reply Handle(Request request)
        {
            var m = Regex.Match(request.Path, "^/brokerage/([^/]+)/(paper|live)/(.+)$");
            if (!m.Success)
            {
                return new Reply(404, "{\"message\":\"unknown resource\"}");
            }
            var broker = m.Groups[1].Value;
            var environmentName = m.Groups[2].Value;
            var rest = m.Groups[3].Value;

            lock (_lock)
            {
                var environment = _environments[environmentName];
                if (rest == "authorize" && request.Method == "GET")
                {
                    // The user allows access on this page.
                    environment.Authorized = true;
                    return new Reply(200, "<html><body>Brokerage Plus may now trade your " + broker + " " + environmentName + " account. You can close this page.</body></html>", "text/html");
                }

                if (string.IsNullOrEmpty(request.Authorization) || !request.Authorization.StartsWith("Bearer ") || request.Authorization.Length <= 7)
                {
                    return new Reply(401, "{\"message\":\"missing access token\"}");
                }

                if (rest == "authorization")
                {
                    if (request.Method == "DELETE")
                    {
                        environment.Authorized = false;
                    }
                    return json(new
                    {
                        authorized = environment.Authorized,
                        authorizationUrl = _baseAddress + "/brokerage/" + broker + "/" + environmentName + "/authorize",
                        accountSignupUrl = _baseAddress + "/brokerage/" + broker + "/signup"
                    });
                }
                if (!environment.Authorized)
                {
                    return new Reply(403, "{\"message\":\"not authorized\"}");
                }

                if (rest == "events")
                {
                    if (EventsAway)
                    {
                        return new Reply(503, "{\"message\":\"event feed away\"}");
                    }
                    return events(environment, request);
                }
                if (environment.AccountId == null)
                {
                    return new Reply(404, "{\"message\":\"no " + environmentName + " account\"}");
                }
                if (rest == "accounts" && request.Method == "GET")
                {
                    return json(new[] { accountJson(environment, true) });
                }

                var body = request.Body.Length > 0 ? JObject.Parse(request.Body) : new JObject();
                var orders = (body["Orders"] as JArray ?? new JArray()).Cast<JObject>().ToList();
                if (rest == "orders" && request.Method == "POST")
                {
                    return place(environment, (string)body["Macro"], orders);
                }
                if (rest == "orders" && request.Method == "PUT")
                {
                    return modify(environment, orders);
                }
                if (rest == "orders/cancel" && request.Method == "POST")
                {
                    var cancelled = new List<Order>();
                    foreach (var o in orders)
                    {
                        var order = environment.Orders.FirstOrDefault(x => x.Id == (string)o["brokerOrderId"]);
                        if (order != null && isWorking(order))
                        {
                            cancel(environment, order);
                            cancelled.Add(order);
                        }
                    }
                    return json(cancelled.Select(orderJson));
                }
            }
            return new Reply(404, "{\"message\":\"unknown resource\"}");
        }

        private Reply place(Environment environment, string macro, List<JObject> requested)
        {
            var placed = new List<Order>();
            Order entry = null;
            foreach (var o in requested)
            {
                var symbol = (string)o["symbol"];
                var quantity = (decimal?)o["orderedQuantity"] ?? 0;
                var order = new Order
                {
                    Id = "AP" + (_nextOrderId++).ToString("D6"),
                    Account = environment.AccountId,
                    Symbol = symbol?.ToUpperInvariant(),
                    Action = (string)o["orderAction"],
                    Quantity = quantity,
                    PriceType = (string)o["priceType"] ?? "market",
                    LimitPrice = (decimal?)o["limitPrice"],
                    StopPrice = (decimal?)o["stopPrice"],
                    TrailPrice = (decimal?)o["trailPrice"],
                    Term = (string)o["term"],
                    OcaGroup = (string)o["ocaGroup"],
                    StrategyName = (string)o["strategyName"],
                    IsEntry = (bool?)o["isEntry"] ?? true,
                    GoodAfter = (DateTime?)o["goodAfterTime"],
                    GoodTill = (DateTime?)o["goodTillTime"],
                    Created = DateTime.UtcNow,
                    Updated = DateTime.UtcNow
                };
                environment.Orders.Add(order);
                placed.Add(order);

                var problem = !_market.Knows(symbol) ? "unknown symbol " + symbol
                    : quantity <= 0 ? "quantity must be more than zero"
                    : order.Action != "BUY" && order.Action != "SELL" ? "invalid order action " + order.Action
                    : (order.PriceType == "limit" || order.PriceType == "stop_limit") && order.LimitPrice == null ? "limit price missing"
                    : (order.PriceType == "stop" || order.PriceType == "stop_limit") && order.StopPrice == null ? "stop price missing"
                    : null;
                if (problem != null)
                {
                    order.Status = "REJECTED";
                    orderEvent(environment, "REJECTED", order, problem);
                    continue;
                }

                // In an ENTER_POSITION request the first order is the entry; the others are its
                // exits and wait for it.
                if (macro == "ENTER_POSITION" && entry != null)
                {
                    order.IsEntry = false;
                    order.ParentId = entry.Id;
                    order.Status = "HELD";
                    orderEvent(environment, "HELD", order, null);
                    continue;
                }
                if (macro == "ENTER_POSITION")
                {
                    entry = order;
                }
                order.Status = "NEW";
                orderEvent(environment, "NEW", order, null);
                order.Status = "OPEN";
                orderEvent(environment, "OPEN", order, null);
            }
            // Fills are tried once the whole request is in, so an entry's exits are there to be
            // released when it fills.
            foreach (var order in placed.Where(o => o.Status == "OPEN"))
            {
                tryFill(environment, order);
            }
            return json(placed.Select(orderJson));
        }

        private Reply modify(Environment environment, List<JObject> requested)
        {
            var modified = new List<Order>();
            foreach (var o in requested)
            {
                var order = environment.Orders.FirstOrDefault(x => x.Id == (string)o["brokerOrderId"]);
                if (order == null || !isWorking(order))
                {
                    continue;
                }
                order.Quantity = (decimal?)o["orderedQuantity"] ?? order.Quantity;
                order.LimitPrice = (decimal?)o["limitPrice"] ?? order.LimitPrice;
                order.StopPrice = (decimal?)o["stopPrice"] ?? order.StopPrice;
                order.GoodAfter = (DateTime?)o["goodAfterTime"];
                order.GoodTill = (DateTime?)o["goodTillTime"];
                order.Updated = DateTime.UtcNow;
                orderEvent(environment, "ORDER_MODIFIED", order, null);
                modified.Add(order);
                if (order.Status == "OPEN")
                {
                    tryFill(environment, order);
                }
            }
            return json(modified.Select(orderJson));
        }

        private void onPriceChanged(string symbol)
        {
            lock (_lock)
            {
                foreach (var environment in _environments.Values)
                {
                    foreach (var order in environment.Orders.Where(o => o.Status == "OPEN" && string.Equals(o.Symbol, symbol, StringComparison.OrdinalIgnoreCase)).ToList())
                    {
                        tryFill(environment, order);
                    }
                }
            }
        }

        private static bool isWorking(Order order)
        {
            return order.Status == "NEW" || order.Status == "OPEN" || order.Status == "HELD";
        }

        private void cancel(Environment environment, Order order)
        {
            order.Status = "CANCELED";
            order.Updated = DateTime.UtcNow;
            orderEvent(environment, "CANCELED", order, null);
        }

        /// <summary>
        /// Fills when the market allows; a filled entry releases its held exits, and a filled exit
        /// cancels the rest of its OCA group.
        /// </summary>
        private void tryFill(Environment environment, Order order)
        {
            var buy = order.Action == "BUY";
            var price = buy ? _market.Ask(order.Symbol) : _market.Bid(order.Symbol);
            var last = _market.Last(order.Symbol);
            bool fill;
            switch (order.PriceType)
            {
                case "market":
                    fill = true;
                    break;
                case "limit":
                    fill = buy ? price <= order.LimitPrice : price >= order.LimitPrice;
                    if (fill) price = order.LimitPrice.Value;
                    break;
                case "stop":
                    fill = buy ? last >= order.StopPrice : last <= order.StopPrice;
                    break;
                default:
                    fill = false;
                    break;
            }
            if (!fill || order.GoodAfter > DateTime.UtcNow)
            {
                return;
            }

            if (!environment.Positions.TryGetValue(order.Symbol, out var position))
            {
                position = new Position();
                environment.Positions[order.Symbol] = position;
            }
            var signed = buy ? order.Quantity : -order.Quantity;
            if (position.Shares == 0)
            {
                position.Cost = price;
                position.Entry = DateTime.UtcNow;
            }
            else if (Math.Sign(position.Shares) == Math.Sign(signed))
            {
                position.Cost = (position.Cost * position.Shares + price * signed) / (position.Shares + signed);
            }
            else
            {
                var closed = Math.Min(Math.Abs(signed), Math.Abs(position.Shares));
                var realized = (price - position.Cost) * closed * Math.Sign(position.Shares);
                position.Realized += realized;
                environment.Realized += realized;
            }
            position.Shares += signed;
            if (buy) position.Bought += order.Quantity; else position.Sold += order.Quantity;
            environment.Cash -= signed * price;

            order.Filled = order.Quantity;
            order.FillPrice = price;
            order.Executed = DateTime.UtcNow;
            order.Updated = order.Executed.Value;
            order.Status = "FILLED";
            orderEvent(environment, "FILLED", order, null);
            environment.Events.Add(new JObject { ["sequence"] = ++_sequence, ["type"] = "account", ["accountMessage"] = new JObject { ["Account"] = JObject.FromObject(accountJson(environment, false)) } });

            if (order.IsEntry)
            {
                foreach (var child in environment.Orders.Where(o => o.ParentId == order.Id && o.Status == "HELD").ToList())
                {
                    child.Status = "OPEN";
                    orderEvent(environment, "OPEN", child, null);
                }
                foreach (var child in environment.Orders.Where(o => o.ParentId == order.Id && o.Status == "OPEN").ToList())
                {
                    if (child.Status == "OPEN")
                    {
                        tryFill(environment, child);
                    }
                }
            }
            else if (!string.IsNullOrEmpty(order.OcaGroup))
            {
                foreach (var sibling in environment.Orders.Where(o => o != order && o.OcaGroup == order.OcaGroup && isWorking(o)).ToList())
                {
                    cancel(environment, sibling);
                }
            }
            Monitor.PulseAll(_lock);
        }

        private void orderEvent(Environment environment, string action, Order order, string message)
        {
            var json = new JObject
            {
                ["sequence"] = ++_sequence,
                ["type"] = "order",
                ["orderMessage"] = new JObject { ["Action"] = action, ["Message"] = message, ["Order"] = JObject.FromObject(orderJson(order)) }
            };
            if (action == "FILLED")
            {
                json["orderMessage"]["Order"]["executionQuantity"] = order.Quantity;
                json["orderMessage"]["Order"]["executionId"] = "EX" + _sequence;
            }
            if (message != null)
            {
                json["orderMessage"]["Order"]["errorMessage"] = message;
            }
            environment.Events.Add(json);
            Monitor.PulseAll(_lock);
        }

        /// <summary>
        /// The events after the given sequence number; with none yet, waits up to "wait" seconds
        /// for one.
        /// </summary>
        private Reply events(Environment environment, Request request)
        {
            long.TryParse(request.Query("after"), out var after);
            int.TryParse(request.Query("wait"), out var wait);
            var until = DateTime.UtcNow.AddSeconds(Math.Min(wait, 60));
            while (!environment.Events.Any(e => (long)e["sequence"] > after) && DateTime.UtcNow < until)
            {
                Monitor.Wait(_lock, until - DateTime.UtcNow);
            }
            return new Reply(200, new JArray(environment.Events.Where(e => (long)e["sequence"] > after)).ToString(Formatting.None));
        }

        private object accountJson(Environment environment, bool withOrders)
        {
            var held = environment.Positions.Where(p => p.Value.Shares != 0 || p.Value.Realized != 0).ToList();
            var value = environment.Cash + held.Sum(p => p.Value.Shares * _market.Last(p.Key));
            return new
            {
                account_identifier = environment.AccountId,
                account_value = value,
                buying_power = environment.Cash,
                available_funds = environment.Cash,
                realized_profit_loss = environment.Realized,
                unrealized_profit_loss = held.Sum(p => (_market.Last(p.Key) - p.Value.Cost) * p.Value.Shares),
                Orders = withOrders ? environment.Orders.Select(orderJson) : null,
                Positions = held.Select(p => new
                {
                    symbol = p.Key,
                    shares = p.Value.Shares,
                    shares_bought = p.Value.Bought,
                    shares_sold = p.Value.Sold,
                    average_open_price = p.Value.Cost,
                    realized_profit_loss = p.Value.Realized,
                    entry_when = p.Value.Entry
                })
            };
        }

        private static object orderJson(Order o)
        {
            return new
            {
                brokerAccountIdentifier = o.Account,
                brokerOrderId = o.Id,
                brokerParentOrderId = o.ParentId,
                symbol = o.Symbol,
                orderAction = o.Action,
                orderedQuantity = o.Quantity,
                filledQuantity = o.Filled,
                priceType = o.PriceType,
                limitPrice = o.LimitPrice,
                stopPrice = o.StopPrice,
                trailPrice = o.TrailPrice,
                offsetValue = o.TrailPrice,
                averageExecutionPrice = o.FillPrice,
                estimatedCommission = 0m,
                term = o.Term,
                ocaGroup = o.OcaGroup,
                strategyName = o.StrategyName,
                isEntry = o.IsEntry,
                orderStatus = o.Status,
                createdWhen = o.Created,
                updatedWhen = o.Updated,
                executedWhen = o.Executed,
                goodAfterTime = o.GoodAfter,
                goodTillTime = o.GoodTill
            };
        }

        private static Reply json(object value)
        {
            return new Reply(200, JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }
    }
}
