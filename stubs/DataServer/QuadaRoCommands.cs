// Stand-in for the data server's QuadaRo broker service (part of stubs/DataServer, see
// Program.cs): quadaro_command with subcommand connect (streaming), reset, disconnect,
// get_portfolio, new_order, modify_order and cancel_order. Replies are JSON
// {"MessageType": ..., "Data": ...}. Each user has a paper and a live account kept in memory;
// orders fill from the market's prices (market at once, limit when marketable, stops when the
// price crosses them), their OSOs are placed when they fill (a "BRK" group is one-cancels-other),
// and every change is pushed on the connect stream as order_response, position_response and
// account_response.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DataServerStandIn
{
    public partial class Session
    {
        private readonly Dictionary<string, long> _quadaRoStreams = new Dictionary<string, long>();

        private void QuadaRo(Request request)
        {
            var book = QuadaRoBook.For(_server);
            var environment = request.Get("environment");
            var subcommand = request.Get("subcommand");
            var user = string.IsNullOrEmpty(request.Get("user_name")) ? UserName : request.Get("user_name");
            if (subcommand == "connect")
            {
                var connect = QuadaRoBook.Parse(request.Get("data")) as Dictionary<string, object>;
                environment = connect != null && connect.ContainsKey("environment") ? (string)connect["environment"] : "Paper";
                user = connect != null && connect.ContainsKey("userName") && connect["userName"] != null ? (string)connect["userName"] : UserName;
            }
            if (!LoggedIn || string.IsNullOrEmpty(user) || (environment != "Paper" && environment != "Live"))
            {
                Reply(request.Id, QuadaRoBook.Message("server_disconnect", null));
                return;
            }
            var account = book.Account(user, environment);
            var key = user + "/" + environment;

            switch (subcommand)
            {
                case "connect":
                    lock (_mutex)
                        _quadaRoStreams[key] = request.Id;
                    book.Subscribe(account, (type, data) =>
                    {
                        long id;
                        lock (_mutex)
                            if (!_quadaRoStreams.TryGetValue(key, out id))
                                return false;
                        Reply(id, QuadaRoBook.Message(type, data));
                        return true;
                    });
                    Reply(request.Id, QuadaRoBook.Message("authorized", null));
                    return;
                case "disconnect":
                case "reset":
                    lock (_mutex)
                        _quadaRoStreams.Remove(key);
                    Reply(request.Id, QuadaRoBook.Message("ping", null));
                    return;
                case "get_portfolio":
                    Reply(request.Id, QuadaRoBook.Message("portfolio_response", new[] { book.AccountJson(account, true) }));
                    return;
                case "new_order":
                    Reply(request.Id, QuadaRoBook.Message("order_response", book.NewOrder(account, QuadaRoBook.Parse(request.Get("data")) as Dictionary<string, object>)));
                    return;
                case "modify_order":
                    Reply(request.Id, QuadaRoBook.Message("order_response", book.ModifyOrder(account, QuadaRoBook.Parse(request.Get("data")) as Dictionary<string, object>)));
                    return;
                case "cancel_order":
                    Reply(request.Id, QuadaRoBook.Message("order_response", book.CancelOrder(account, request.Get("order_id"))));
                    return;
                default:
                    Reply(request.Id, QuadaRoBook.Message("error", "Unknown subcommand " + subcommand));
                    return;
            }
        }
    }

    /// <summary>
    /// The QuadaRo accounts, orders and positions of one server.
    /// </summary>
    public class QuadaRoBook
    {
        public class Order
        {
            public string Number, AccountId, Symbol, Action, Type, Duration, Status, ParentNumber, OcaGroup, StrategyName, EntryMethod, Error = "";
            public decimal Quantity, Executed;
            public decimal? Limit, Stop, Trail, FillPrice, Realized;
            public DateTime Created = DateTime.UtcNow, Updated = DateTime.UtcNow;
            public DateTime? ExecutedAt, ActivateAt, Expiration, CanceledAt;
            public List<Dictionary<string, object>> Children = new List<Dictionary<string, object>>();
            public bool ChildrenAreBracket;
        }

        public class Position
        {
            public decimal Shares, Cost, Bought, Sold, Realized;
            public DateTime EntryAt;
        }

        public class BrokerAccount
        {
            public string Id;
            public decimal Cash = 100000m, Realized;
            public List<Order> Orders = new List<Order>();
            public Dictionary<string, Position> Positions = new Dictionary<string, Position>(StringComparer.OrdinalIgnoreCase);
            public List<Func<string, object, bool>> Listeners = new List<Func<string, object, bool>>();
        }

        private static readonly ConditionalWeakTable<Server, QuadaRoBook> Books = new ConditionalWeakTable<Server, QuadaRoBook>();
        private readonly object _lock = new object();
        private readonly Server _server;
        private readonly Dictionary<string, BrokerAccount> _accounts = new Dictionary<string, BrokerAccount>();
        private readonly Timer _timer;
        private int _nextAccount = 1, _nextOrder = 700001;

        private QuadaRoBook(Server server)
        {
            _server = server;
            _timer = new Timer(state => Work(), null, 1000, 1000);
        }

        public static QuadaRoBook For(Server server)
        {
            return Books.GetValue(server, s => new QuadaRoBook(s));
        }

        public BrokerAccount Account(string user, string environment)
        {
            lock (_lock)
            {
                BrokerAccount account;
                if (!_accounts.TryGetValue(user + "/" + environment, out account))
                {
                    account = new BrokerAccount { Id = (environment == "Paper" ? "SIM" : "") + (11000000 + _nextAccount++) };
                    _accounts[user + "/" + environment] = account;
                }
                return account;
            }
        }

        public void Subscribe(BrokerAccount account, Func<string, object, bool> listener)
        {
            lock (_lock)
            {
                account.Listeners.Clear();
                account.Listeners.Add(listener);
            }
        }

        public object NewOrder(BrokerAccount account, Dictionary<string, object> wrapper)
        {
            lock (_lock)
            {
                var orders = (wrapper?["Orders"] as object[] ?? new object[0]).Cast<Dictionary<string, object>>().ToList();
                Order first = null;
                foreach (var request in orders)
                {
                    var order = Place(account, request, null, wrapper);
                    first = first ?? order;
                }
                Work();
                return first == null ? null : OrderJson(first);
            }
        }

        public object ModifyOrder(BrokerAccount account, Dictionary<string, object> wrapper)
        {
            lock (_lock)
            {
                var request = (wrapper?["Orders"] as object[] ?? new object[0]).Cast<Dictionary<string, object>>().FirstOrDefault();
                var order = account.Orders.FirstOrDefault(o => request != null && o.Number == Str(request, "OrderID"));
                if (order == null || !Working(order))
                    return null;
                if (request.ContainsKey("Quantity")) order.Quantity = Dec(request["Quantity"]) ?? order.Quantity;
                order.Limit = Dec(Get(request, "LimitPrice")) ?? order.Limit;
                order.Stop = Dec(Get(request, "StopPrice")) ?? order.Stop;
                order.Type = Str(request, "OrderType") ?? order.Type;
                order.Updated = DateTime.UtcNow;
                Push(account, "order_response", OrderJson(order));
                Work();
                return OrderJson(order);
            }
        }

        public object CancelOrder(BrokerAccount account, string number)
        {
            lock (_lock)
            {
                var order = account.Orders.FirstOrDefault(o => o.Number == number);
                if (order == null)
                    return null;
                if (Working(order))
                    Cancel(account, order, "CAN");
                return OrderJson(order);
            }
        }

        private Order Place(BrokerAccount account, Dictionary<string, object> request, Order parent, Dictionary<string, object> wrapper)
        {
            var tif = Get(request, "TimeInForce") as Dictionary<string, object>;
            var advanced = Get(request, "AdvancedOptions") as Dictionary<string, object>;
            var rules = Get(advanced, "TimeActivationRules") as object[];
            var trailing = Get(advanced, "TrailingStop") as Dictionary<string, object>;
            var symbol = Str(request, "Symbol");
            var order = new Order
            {
                Number = (_nextOrder++).ToString(CultureInfo.InvariantCulture),
                AccountId = account.Id,
                Symbol = symbol?.ToUpperInvariant(),
                Action = Str(request, "TradeAction"),
                Type = Str(request, "OrderType") ?? "Market",
                Duration = Str(tif, "Duration") ?? "DAY",
                Expiration = Date(Get(tif, "Expiration")),
                ActivateAt = rules != null && rules.Length > 0 ? Date(Get(rules[0] as Dictionary<string, object>, "TimeUtc")) : null,
                Quantity = Dec(Get(request, "Quantity")) ?? 0,
                Limit = Dec(Get(request, "LimitPrice")),
                Stop = Dec(Get(request, "StopPrice")),
                Trail = Dec(Get(trailing, "Amount")),
                ParentNumber = parent?.Number,
                OcaGroup = Str(wrapper, "OcaGroupName"),
                StrategyName = Str(wrapper, "StrategyName"),
                EntryMethod = Str(wrapper, "EntryMethod"),
                Status = "ACK"
            };
            var oso = (Get(request, "OSOs") as object[])?.FirstOrDefault() as Dictionary<string, object>;
            if (oso != null)
            {
                order.Children = (Get(oso, "Orders") as object[] ?? new object[0]).Cast<Dictionary<string, object>>().ToList();
                order.ChildrenAreBracket = Str(oso, "Type") == "BRK";
            }
            if (order.Trail != null && order.Stop == null && symbol != null && _server.Market.BySymbol.ContainsKey(symbol))
                order.Stop = Price(order.Symbol) + (IsBuy(order) ? order.Trail : -order.Trail);

            account.Orders.Add(order);
            string problem = symbol == null || !_server.Market.BySymbol.ContainsKey(symbol) ? "Unknown symbol " + symbol
                : order.Quantity <= 0 ? "Quantity must be more than zero"
                : !new[] { "BUY", "SELL", "SELLSHORT", "BUYTOCOVER" }.Contains(order.Action) ? "Unknown trade action " + order.Action
                : (order.Type == "Limit" || order.Type == "StopLimit") && order.Limit == null ? "Limit price missing"
                : (order.Type == "StopMarket" || order.Type == "StopLimit") && order.Stop == null ? "Stop price missing"
                : order.Action == "SELL" && order.Quantity > Shares(account, symbol) ? "Cannot sell more than the long position"
                : order.Action == "BUYTOCOVER" && order.Quantity > -Shares(account, symbol) ? "Cannot cover more than the short position"
                : null;
            if (problem != null)
            {
                order.Status = "REJ";
                order.Error = problem;
            }
            Push(account, "order_response", OrderJson(order));
            if (order.Status == "ACK")
            {
                order.Status = "OPN";
                Push(account, "order_response", OrderJson(order));
            }
            return order;
        }

        private decimal Shares(BrokerAccount account, string symbol)
        {
            Position position;
            return account.Positions.TryGetValue(symbol, out position) ? position.Shares : 0;
        }

        private static bool Working(Order order)
        {
            return order.Status == "ACK" || order.Status == "OPN";
        }

        private static bool IsBuy(Order order)
        {
            return order.Action == "BUY" || order.Action == "BUYTOCOVER";
        }

        private decimal Price(string symbol)
        {
            return Math.Round((decimal)_server.Market.BySymbol[symbol].Price, 2);
        }

        private void Cancel(BrokerAccount account, Order order, string status)
        {
            order.Status = status;
            order.CanceledAt = order.Updated = DateTime.UtcNow;
            Push(account, "order_response", OrderJson(order));
        }

        /// <summary>
        /// Expires, trails and fills the working orders of every account.
        /// </summary>
        private void Work()
        {
            lock (_lock)
            {
                foreach (var account in _accounts.Values)
                {
                    foreach (var order in account.Orders.Where(Working).ToList())
                    {
                        if (!Working(order))
                            continue;
                        if (order.Expiration != null && order.Expiration < DateTime.UtcNow)
                        {
                            Cancel(account, order, "EXP");
                            continue;
                        }
                        if (order.ActivateAt != null && order.ActivateAt > DateTime.UtcNow)
                            continue;
                        var price = Price(order.Symbol);
                        var buy = IsBuy(order);
                        if (order.Trail != null)
                        {
                            var follow = buy ? price + order.Trail.Value : price - order.Trail.Value;
                            if (buy ? follow < order.Stop : follow > order.Stop)
                                order.Stop = follow;
                        }
                        bool fill;
                        switch (order.Type)
                        {
                            case "Market": fill = true; break;
                            case "Limit": fill = buy ? price <= order.Limit : price >= order.Limit; break;
                            case "StopMarket": fill = buy ? price >= order.Stop : price <= order.Stop; break;
                            case "StopLimit": fill = (buy ? price >= order.Stop : price <= order.Stop) && (buy ? price <= order.Limit : price >= order.Limit); break;
                            default: fill = false; break;
                        }
                        if (fill)
                            Fill(account, order, order.Type == "Limit" || order.Type == "StopLimit" ? order.Limit.Value : price);
                    }
                }
            }
        }

        private void Fill(BrokerAccount account, Order order, decimal price)
        {
            Position position;
            if (!account.Positions.TryGetValue(order.Symbol, out position))
                account.Positions[order.Symbol] = position = new Position();
            var signed = IsBuy(order) ? order.Quantity : -order.Quantity;
            if (position.Shares == 0)
            {
                position.Cost = price;
                position.EntryAt = DateTime.UtcNow;
            }
            else if (Math.Sign(position.Shares) == Math.Sign(signed))
                position.Cost = (position.Cost * position.Shares + price * signed) / (position.Shares + signed);
            else
            {
                var closed = Math.Min(Math.Abs(signed), Math.Abs(position.Shares));
                order.Realized = (price - position.Cost) * closed * Math.Sign(position.Shares);
                position.Realized += order.Realized.Value;
                account.Realized += order.Realized.Value;
            }
            position.Shares += signed;
            if (signed > 0) position.Bought += signed; else position.Sold -= signed;
            account.Cash -= signed * price;

            order.Executed = order.Quantity;
            order.FillPrice = price;
            order.ExecutedAt = order.Updated = DateTime.UtcNow;
            order.Status = "FLL";
            Push(account, "order_response", OrderJson(order));
            Push(account, "position_response", PositionJson(account, order.Symbol, position));
            Push(account, "account_response", AccountJson(account, false));

            // The follow-on orders go out now; a fill in a bracket cancels the rest of it.
            foreach (var child in order.Children)
                Place(account, child, order, new Dictionary<string, object> { { "OcaGroupName", order.ChildrenAreBracket ? "BRK-" + order.Number : null }, { "StrategyName", order.StrategyName } });
            order.Children.Clear();
            if (order.OcaGroup != null && order.ParentNumber != null)
                foreach (var sibling in account.Orders.Where(o => o != order && o.OcaGroup == order.OcaGroup && Working(o)).ToList())
                    Cancel(account, sibling, "CAN");
        }

        private void Push(BrokerAccount account, string type, object data)
        {
            account.Listeners.RemoveAll(listener => !listener(type, data));
        }

        public Dictionary<string, object> AccountJson(BrokerAccount account, bool withOrders)
        {
            var value = account.Cash + account.Positions.Sum(p => p.Value.Shares * Price(p.Key));
            var json = new Dictionary<string, object>
            {
                { "Identifier", account.Id },
                { "BuyingPower", account.Cash },
                { "AvailableFunds", account.Cash },
                { "RealizedProfitLoss", account.Realized },
                { "UnrealizedProfitLoss", account.Positions.Sum(p => (Price(p.Key) - p.Value.Cost) * p.Value.Shares) },
                { "Value", value }
            };
            if (withOrders)
            {
                json["BrokerOrders"] = account.Orders.Select(OrderJson).ToList();
                json["BrokerPositions"] = account.Positions.Where(p => p.Value.Shares != 0).Select(p => PositionJson(account, p.Key, p.Value)).ToList();
            }
            return json;
        }

        private static Dictionary<string, object> PositionJson(BrokerAccount account, string symbol, Position position)
        {
            return new Dictionary<string, object>
            {
                { "AccountId", account.Id }, { "Symbol", symbol }, { "Shares", position.Shares }, { "EntryAt", position.EntryAt },
                { "AverageOpenPrice", position.Cost }, { "RealizedProfitLoss", position.Realized }, { "SharesBought", position.Bought }, { "SharesSold", position.Sold }
            };
        }

        private static Dictionary<string, object> OrderJson(Order o)
        {
            return new Dictionary<string, object>
            {
                { "AccountId", o.AccountId }, { "OrderNumber", o.Number }, { "OrderId", o.Number }, { "LocalOrderId", "" }, { "ParentOrderId", o.ParentNumber },
                { "Symbol", o.Symbol }, { "Status", o.Status }, { "OrderType", o.Type }, { "TradeAction", o.Action },
                { "PositionAction", o.Action == "BUY" || o.Action == "SELLSHORT" ? "OPEN" : "CLOSE" }, { "TimeInForce", o.Duration },
                { "QuantityOrdered", o.Quantity }, { "QuantityExecuted", o.Executed }, { "LimitPrice", o.Limit }, { "StopPrice", o.Stop },
                { "OffsetValue", o.Trail }, { "AverageExecutionPrice", o.FillPrice }, { "CommissionFee", 0m }, { "RealizedProfitLoss", o.Realized },
                { "CreatedAt", o.Created }, { "UpdatedAt", o.Updated }, { "ExecutedAt", o.ExecutedAt }, { "GoodAfterTime", o.ActivateAt },
                { "GoodTillTime", o.Expiration }, { "CanceledAt", o.CanceledAt }, { "ErrorMessage", o.Error }, { "StrategyName", o.StrategyName },
                { "OcaGroupName", o.OcaGroup }, { "EntryMethod", o.EntryMethod }
            };
        }

        public static byte[] Message(string type, object data)
        {
            var json = new StringBuilder();
            json.Append("{\"MessageType\":");
            Write(json, type);
            json.Append(",\"Data\":");
            Write(json, data);
            json.Append('}');
            return Encoding.UTF8.GetBytes(json.ToString());
        }

        public static object Parse(string json)
        {
            return string.IsNullOrEmpty(json) ? null : new JavaScriptSerializer().DeserializeObject(json);
        }

        private static void Write(StringBuilder json, object value)
        {
            if (value == null)
                json.Append("null");
            else if (value is string)
                json.Append(new JavaScriptSerializer().Serialize(value));
            else if (value is DateTime)
                json.Append('"').Append(((DateTime)value).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)).Append('"');
            else if (value is decimal || value is int || value is long || value is double)
                json.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            else if (value is Dictionary<string, object>)
            {
                json.Append('{');
                var first = true;
                foreach (var pair in (Dictionary<string, object>)value)
                {
                    if (!first) json.Append(',');
                    first = false;
                    Write(json, pair.Key);
                    json.Append(':');
                    Write(json, pair.Value);
                }
                json.Append('}');
            }
            else if (value is System.Collections.IEnumerable)
            {
                json.Append('[');
                var first = true;
                foreach (var item in (System.Collections.IEnumerable)value)
                {
                    if (!first) json.Append(',');
                    first = false;
                    Write(json, item);
                }
                json.Append(']');
            }
            else
                json.Append(new JavaScriptSerializer().Serialize(value));
        }

        private static object Get(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) ? value : null;
        }

        private static string Str(Dictionary<string, object> map, string key)
        {
            return Get(map, key) as string;
        }

        private static decimal? Dec(object value)
        {
            return value == null ? (decimal?)null : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        private static DateTime? Date(object value)
        {
            DateTime result;
            return value is string && DateTime.TryParse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out result) ? result : (DateTime?)null;
        }
    }
}
