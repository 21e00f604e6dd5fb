// Stand-in for the MibeVio REST service (part of stubs/BrokerServer): OAuth token calls, the
// account list, balances, portfolio and lots, orders (list, detail, preview, place, change,
// cancel) and intraday quotes, all for one user with two accounts kept in memory. Market orders
// fill at once at the ask (buys) or bid (sells); limit orders fill when marketable; stop orders
// rest until the price crosses them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrokerServer
{
    /// <summary>
    /// Serves an in-memory brokerage REST API for two accounts. Handle answers the OAuth token
    /// paths itself, requires a valid access-token check for every other path, and runs api under
    /// _lock, so accounts, orders and previews change for one request at a time. An order goes
    /// through preview, which checks symbol, quantity, action, prices, holdings and cash and stores
    /// the detail under a new preview id, and then through place, which uses that id once, cancels
    /// the order being changed if there is one, records the new order as OPEN and tries to fill it.
    /// Each Market price change runs onPriceChanged under the same lock, and it retries the open
    /// orders for that symbol. A fill moves cash by the signed quantity times the price, averages
    /// the cost when adding to a position, and books a realized gain when reducing one.
    /// </summary>
    public class MibeVioService
    {
        public class Order
        {
            public long Id;
            public string AccountKey;
            public string Symbol;
            public string Action;
            public decimal Quantity;
            public string PriceType;
            public decimal? LimitPrice;
            public decimal? StopPrice;
            public decimal? OffsetValue;
            public string Term;
            public string Status;
            public long PlacedMs;
            public long? ExecutedMs;
            public decimal? FillPrice;
            public List<Tuple<string, long>> Events = new List<Tuple<string, long>>();
        }

        public class Account
        {
            public string Id;
            public string Key;
            public string Name;
            public decimal Cash;
            public decimal RealizedToday;
            public Dictionary<string, Holding> Holdings = new Dictionary<string, Holding>();
        }

        public class Holding
        {
            public long PositionId;
            public decimal Quantity;
            public decimal Cost;
            public long OpeningOrderId;
        }

        private readonly object _lock = new object();
        private readonly Market _market;
        private readonly string _baseAddress;
        private readonly OAuthProvider _oauth = new OAuthProvider();
        private readonly List<Account> _accounts = new List<Account>();
        private readonly List<Order> _orders = new List<Order>();
        private readonly Dictionary<long, JObject> _previews = new Dictionary<long, JObject>();
        private long _nextOrderId = 1000;
        private long _nextPreviewId = 5000;
        private long _nextPositionId = 1;

        public MibeVioService(Market market, string baseAddress)
        {
            _market = market;
            _baseAddress = baseAddress;
            ConsumerKey = "mibevio-consumer-key";
            ConsumerSecret = "mibevio-consumer-secret";
            _oauth.AddConsumer(ConsumerKey, ConsumerSecret);
            _accounts.Add(new Account { Id = "84010429", Key = "akey-84010429", Name = "Individual Brokerage", Cash = 100000m });
            _accounts.Add(new Account { Id = "84010430", Key = "akey-84010430", Name = "IRA", Cash = 50000m });
            _market.PriceChanged += onPriceChanged;
        }

        public string ConsumerKey { get; }
        public string ConsumerSecret { get; }
        public OAuthProvider OAuth { get { return _oauth; } }

        public IList<Order> Orders
        {
            get { lock (_lock) return _orders.ToList(); }
        }

        public Reply Handle(Request request)
        {
            string problem;
            switch (request.Path)
            {
                case "/oauth/request_token":
                    if (_oauth.Check(request, null, out problem) == null)
                    {
                        return oauthProblem(problem);
                    }
                    string requestSecret;
                    var requestToken = _oauth.IssueRequestToken(out requestSecret);
                    return new Reply(200, "oauth_token=" + Uri.EscapeDataString(requestToken) + "&oauth_token_secret=" + Uri.EscapeDataString(requestSecret) + "&oauth_callback_confirmed=true", "application/x-www-form-urlencoded");

                case "/oauth/authorize":
                    // The user is taken as having allowed access: the page shows the code to copy.
                    var verifier = _oauth.Allow(request.Query("token"));
                    if (verifier == null)
                    {
                        return new Reply(400, "<html><body>Unknown or used request token.</body></html>", "text/html");
                    }
                    return new Reply(200, "<html><body><p>Copy this code into the program:</p><p id=\"verifier\">" + verifier + "</p></body></html>", "text/html");

                case "/oauth/access_token":
                    var oauth = _oauth.Check(request, false, out problem);
                    if (oauth == null)
                    {
                        return oauthProblem(problem);
                    }
                    string accessSecret;
                    var accessToken = _oauth.IssueAccessToken(oauth["oauth_token"], oauth.ContainsKey("oauth_verifier") ? oauth["oauth_verifier"] : null, out accessSecret);
                    if (accessToken == null)
                    {
                        return oauthProblem("verifier_rejected");
                    }
                    return new Reply(200, "oauth_token=" + Uri.EscapeDataString(accessToken) + "&oauth_token_secret=" + Uri.EscapeDataString(accessSecret), "application/x-www-form-urlencoded");

                case "/oauth/renew_access_token":
                    if (_oauth.Check(request, true, out problem) == null)
                    {
                        return oauthProblem(problem);
                    }
                    return new Reply(200, "Access Token has been renewed", "text/plain");
            }

            if (_oauth.Check(request, true, out problem) == null)
            {
                return oauthProblem(problem);
            }
            lock (_lock)
            {
                return api(request);
            }
        }

        private Reply api(Request r)
        {
            Match m;
            if (r.Path == "/v1/accounts/list")
            {
                return json(new
                {
                    AccountListResponse = new
                    {
                        Accounts = new
                        {
                            Account = _accounts.Select(a => new { accountId = a.Id, accountIdKey = a.Key, accountName = a.Name, accountType = "INDIVIDUAL", institutionType = "BROKERAGE", accountStatus = "ACTIVE" })
                        }
                    }
                });
            }
            if ((m = Regex.Match(r.Path, "^/v1/market/quote/([^/]+)$")).Success)
            {
                var symbols = m.Groups[1].Value.Split(',').Where(_market.Knows);
                return json(new
                {
                    QuoteResponse = new
                    {
                        QuoteData = symbols.Select(s => new { Product = new { symbol = s.ToUpperInvariant(), securityType = "EQ" }, Intraday = new { lastTrade = _market.Last(s), bid = _market.Bid(s), ask = _market.Ask(s) } })
                    }
                });
            }
            if (!(m = Regex.Match(r.Path, "^/v1/accounts/([^/]+)(/.*)?$")).Success)
            {
                return error(404, 100, "Unknown resource");
            }
            var account = _accounts.FirstOrDefault(a => a.Key == m.Groups[1].Value);
            if (account == null)
            {
                return error(404, 101, "Unknown account");
            }
            var rest = m.Groups[2].Value;

            if (rest == "/balance")
            {
                return json(new
                {
                    BalanceResponse = new
                    {
                        accountId = account.Id,
                        accountType = "CASH",
                        Computed = new
                        {
                            cashAvailableForInvestment = account.Cash,
                            cashAvailableForWithdrawal = account.Cash,
                            cashBuyingPower = account.Cash,
                            RealTimeValues = new { totalAccountValue = account.Cash + account.Holdings.Sum(h => h.Value.Quantity * _market.Last(h.Key)), netMv = account.Holdings.Sum(h => h.Value.Quantity * _market.Last(h.Key)) }
                        }
                    }
                });
            }
            if (rest == "/portfolio")
            {
                var held = account.Holdings.Where(h => h.Value.Quantity != 0).ToList();
                return json(new
                {
                    PortfolioResponse = new
                    {
                        Totals = new { todaysGainLoss = account.RealizedToday, totalGainLoss = held.Sum(h => (_market.Last(h.Key) - h.Value.Cost) * h.Value.Quantity), totalMarketValue = held.Sum(h => _market.Last(h.Key) * h.Value.Quantity) },
                        AccountPortfolio = new[]
                        {
                            new
                            {
                                accountId = account.Id,
                                Position = held.Select(h => new
                                {
                                    positionId = h.Value.PositionId,
                                    symbolDescription = h.Key,
                                    positionType = h.Value.Quantity > 0 ? "LONG" : "SHORT",
                                    quantity = h.Value.Quantity,
                                    costPerShare = h.Value.Cost,
                                    Product = new { symbol = h.Key, securityType = "EQ" },
                                    Quick = new { lastTrade = _market.Last(h.Key) }
                                })
                            }
                        }
                    }
                });
            }
            if ((m = Regex.Match(rest, "^/portfolio/(\\d+)$")).Success)
            {
                var holding = account.Holdings.FirstOrDefault(h => h.Value.PositionId.ToString() == m.Groups[1].Value);
                if (holding.Value == null)
                {
                    return error(404, 102, "Unknown position");
                }
                return json(new { PositionLotsResponse = new { PositionLot = new[] { new { positionId = holding.Value.PositionId, positionLotId = holding.Value.PositionId, orderNo = holding.Value.OpeningOrderId, price = holding.Value.Cost, remainingQty = holding.Value.Quantity } } } });
            }
            if (rest == "/orders" && r.Method == "GET")
            {
                var status = r.Query("status");
                var count = int.TryParse(r.Query("count"), out var c) ? c : 25;
                var orders = _orders.Where(o => o.AccountKey == account.Key && (status == null || o.Status == status)).OrderByDescending(o => o.Id).Take(count);
                return json(new { OrdersResponse = new { Order = orders.Select(orderJson) } });
            }
            if ((m = Regex.Match(rest, "^/orders/(\\d+)$")).Success && r.Method == "GET")
            {
                var order = _orders.FirstOrDefault(o => o.AccountKey == account.Key && o.Id.ToString() == m.Groups[1].Value);
                if (order == null)
                {
                    return error(404, 103, "Order not found");
                }
                return json(new { OrdersResponse = new { Order = new[] { orderJson(order) } } });
            }
            if (rest == "/orders/preview" && r.Method == "POST")
            {
                return preview(account, JObject.Parse(r.Body)["PreviewOrderRequest"] as JObject, null);
            }
            if (rest == "/orders/place" && r.Method == "POST")
            {
                return place(account, JObject.Parse(r.Body)["PlaceOrderRequest"] as JObject, null);
            }
            if ((m = Regex.Match(rest, "^/orders/(\\d+)/change/(preview|place)$")).Success && r.Method == "PUT")
            {
                var old = _orders.FirstOrDefault(o => o.AccountKey == account.Key && o.Id.ToString() == m.Groups[1].Value);
                if (old == null || old.Status != "OPEN")
                {
                    return error(400, 104, "Only open orders can be changed");
                }
                var body = JObject.Parse(r.Body);
                return m.Groups[2].Value == "preview"
                    ? preview(account, body["PreviewOrderRequest"] as JObject, old)
                    : place(account, body["PlaceOrderRequest"] as JObject, old);
            }
            if (rest == "/orders/cancel" && r.Method == "PUT")
            {
                var id = (long?)JObject.Parse(r.Body)["CancelOrderRequest"]?["orderId"];
                var order = _orders.FirstOrDefault(o => o.AccountKey == account.Key && o.Id == id);
                if (order == null)
                {
                    return error(400, 103, "Order not found");
                }
                if (order.Status != "OPEN")
                {
                    return error(400, 105, "Order is " + order.Status + " and cannot be cancelled");
                }
                setStatus(order, "CANCELLED");
                return json(new { CancelOrderResponse = new { accountId = account.Id, orderId = order.Id, cancelTime = nowMs() } });
            }
            return error(404, 100, "Unknown resource");
        }

        /// <summary>
        /// Checks an order and keeps it under a new preview id; the place call must name it.
        /// </summary>
        private Reply preview(Account account, JObject request, Order replacing)
        {
            var detail = request?["Order"]?.FirstOrDefault() as JObject;
            var instrument = detail?["Instrument"]?.FirstOrDefault() as JObject;
            if (detail == null || instrument == null)
            {
                return error(400, 200, "Order is incomplete");
            }
            var symbol = (string)instrument["Product"]?["symbol"];
            var priceType = (string)detail["priceType"];
            var quantity = (decimal?)instrument["quantity"] ?? 0;
            var action = (string)instrument["orderAction"];
            if (!_market.Knows(symbol))
            {
                return error(400, 201, "Invalid symbol " + symbol);
            }
            if (quantity <= 0)
            {
                return error(400, 202, "Quantity must be more than zero");
            }
            if (!new[] { "BUY", "SELL", "SELL_SHORT", "BUY_TO_COVER" }.Contains(action))
            {
                return error(400, 203, "Invalid order action " + action);
            }
            if ((priceType == "LIMIT" || priceType == "STOP_LIMIT") && detail["limitPrice"] == null ||
                (priceType == "STOP" || priceType == "STOP_LIMIT") && detail["stopPrice"] == null)
            {
                return error(400, 204, "A price is missing for " + priceType);
            }
            var held = account.Holdings.TryGetValue(symbol.ToUpperInvariant(), out var h) ? h.Quantity : 0;
            if (action == "SELL" && quantity > held || action == "BUY_TO_COVER" && quantity > -held)
            {
                return error(400, 205, "You do not hold enough shares of " + symbol + " for this order");
            }
            if (action == "BUY" && quantity * _market.Ask(symbol) > account.Cash)
            {
                return error(400, 206, "Not enough buying power");
            }
            var previewId = _nextPreviewId++;
            _previews[previewId] = detail;
            return json(new { PreviewOrderResponse = new { orderType = "EQ", PreviewIds = new[] { new { previewId } }, Order = new[] { detail } } });
        }

        private Reply place(Account account, JObject request, Order replacing)
        {
            var previewId = (long?)request?["PreviewIds"]?.FirstOrDefault()?["previewId"];
            JObject detail;
            if (previewId == null || !_previews.TryGetValue(previewId.Value, out detail))
            {
                return error(400, 300, "Unknown preview id");
            }
            _previews.Remove(previewId.Value);
            var instrument = (JObject)detail["Instrument"].First();
            if (replacing != null)
            {
                setStatus(replacing, "CANCELLED");
            }
            var order = new Order
            {
                Id = _nextOrderId++,
                AccountKey = account.Key,
                Symbol = ((string)instrument["Product"]["symbol"]).ToUpperInvariant(),
                Action = (string)instrument["orderAction"],
                Quantity = (decimal)instrument["quantity"],
                PriceType = (string)detail["priceType"] ?? "MARKET",
                LimitPrice = (decimal?)detail["limitPrice"],
                StopPrice = (decimal?)detail["stopPrice"],
                OffsetValue = (decimal?)detail["offsetValue"],
                Term = (string)detail["orderTerm"],
                PlacedMs = nowMs()
            };
            _orders.Add(order);
            setStatus(order, "OPEN");
            tryFill(order);
            return json(new { PlaceOrderResponse = new { orderType = "EQ", OrderIds = new[] { new { orderId = order.Id } }, Order = new[] { detail } } });
        }

        private void onPriceChanged(string symbol)
        {
            lock (_lock)
            {
                foreach (var order in _orders.Where(o => o.Status == "OPEN" && string.Equals(o.Symbol, symbol, StringComparison.OrdinalIgnoreCase)).ToList())
                {
                    tryFill(order);
                }
            }
        }

        /// <summary>
        /// Fills an open order when the market allows: at once for MARKET, when the limit is
        /// marketable, or when the last price reaches the stop.
        /// </summary>
        private void tryFill(Order order)
        {
            var buy = order.Action == "BUY" || order.Action == "BUY_TO_COVER";
            var price = buy ? _market.Ask(order.Symbol) : _market.Bid(order.Symbol);
            var last = _market.Last(order.Symbol);
            bool fill;
            switch (order.PriceType)
            {
                case "MARKET":
                    fill = true;
                    break;
                case "LIMIT":
                    fill = buy ? price <= order.LimitPrice : price >= order.LimitPrice;
                    if (fill) price = order.LimitPrice.Value;
                    break;
                case "STOP":
                    fill = buy ? last >= order.StopPrice : last <= order.StopPrice;
                    break;
                case "STOP_LIMIT":
                    fill = (buy ? last >= order.StopPrice : last <= order.StopPrice) && (buy ? price <= order.LimitPrice : price >= order.LimitPrice);
                    if (fill) price = order.LimitPrice.Value;
                    break;
                default:
                    fill = false;
                    break;
            }
            if (!fill)
            {
                return;
            }

            var account = _accounts.First(a => a.Key == order.AccountKey);
            if (!account.Holdings.TryGetValue(order.Symbol, out var holding))
            {
                holding = new Holding { PositionId = _nextPositionId++, OpeningOrderId = order.Id };
                account.Holdings[order.Symbol] = holding;
            }
            var signed = buy ? order.Quantity : -order.Quantity;
            if (holding.Quantity == 0)
            {
                holding.Cost = price;
                holding.OpeningOrderId = order.Id;
            }
            else if (Math.Sign(holding.Quantity) == Math.Sign(signed))
            {
                holding.Cost = (holding.Cost * holding.Quantity + price * signed) / (holding.Quantity + signed);
            }
            else
            {
                var closed = Math.Min(Math.Abs(signed), Math.Abs(holding.Quantity));
                account.RealizedToday += (price - holding.Cost) * closed * Math.Sign(holding.Quantity);
            }
            holding.Quantity += signed;
            account.Cash -= signed * price;

            order.FillPrice = price;
            order.ExecutedMs = nowMs();
            setStatus(order, "EXECUTED");
        }

        private void setStatus(Order order, string status)
        {
            order.Status = status;
            order.Events.Add(Tuple.Create("ORDER_" + status, nowMs()));
        }

        private object orderJson(Order o)
        {
            return new
            {
                orderId = o.Id.ToString(),
                orderType = "EQ",
                OrderDetail = new[]
                {
                    new
                    {
                        orderTerm = o.Term,
                        marketSession = "REGULAR",
                        priceType = o.PriceType,
                        limitPrice = o.LimitPrice,
                        stopPrice = o.StopPrice,
                        offsetValue = o.OffsetValue,
                        status = o.Status,
                        placedTime = o.PlacedMs,
                        executedTime = o.ExecutedMs,
                        Instrument = new[]
                        {
                            new
                            {
                                orderAction = o.Action,
                                quantityType = "QUANTITY",
                                orderedQuantity = o.Quantity,
                                filledQuantity = o.Status == "EXECUTED" ? o.Quantity : 0,
                                averageExecutionPrice = o.FillPrice,
                                estimatedCommission = 0m,
                                Product = new { symbol = o.Symbol, securityType = "EQ" }
                            }
                        }
                    }
                },
                Events = new { Event = o.Events.Select(e => new { name = e.Item1, dateTime = e.Item2 }) }
            };
        }

        private static long nowMs()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        private static Reply json(object value)
        {
            return new Reply(200, JsonConvert.SerializeObject(value, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        private static Reply error(int status, int code, string message)
        {
            return new Reply(status, "<Error><code>" + code + "</code><message>" + System.Security.SecurityElement.Escape(message) + "</message></Error>", "application/xml");
        }

        private static Reply oauthProblem(string problem)
        {
            return new Reply(401, "oauth_problem=" + problem, "application/x-www-form-urlencoded");
        }
    }
}
