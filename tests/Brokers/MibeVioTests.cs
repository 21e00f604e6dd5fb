using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using BrokerInterfaceMibeVio.Api;
using BrokerInterfaceMibeVio.Api.Models;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using DalneVia.Clients.MarketData;
using EvvoTia;
using CyleNia.Tests.Lists;
using Xunit;

namespace CyleNia.Tests.Brokers
{
    /// <summary>
    /// The MibeVio plug-in against the broker stand-in: a refused verifier code, limit orders
    /// through the Robot's MibeVio manager, and a local FLAG stop fired by a market-data quote.
    /// </summary>
    public class MibeVioTests : IDisposable
    {
        private readonly BrokerStandIn _standIn;

        public MibeVioTests()
        {
            // Each test has a broker of its own: no orders or positions left from another.
            var standIn = _standIn = new BrokerStandIn();
            var t = typeof(MibeVioApi);
            BrokerStandIn.SetSetting(t, "productionApiHost", standIn.Server.BaseAddress);
            BrokerStandIn.SetSetting(t, "accessToken", "");
            BrokerStandIn.SetSetting(t, "accessTokenSecret", "");
            BrokerStandIn.SetSetting(t, "linkedAccounts", "");
            BrokerStandIn.SetSetting(t, "localOrders", "");
        }

        public void Dispose()
        {
            ServerFormats.CurrentTimeZone = null;
            _standIn.Dispose();
        }

        private MibeVioOAuthSession NewSession()
        {
            return new MibeVioOAuthSession(MibeVioEnvironmet.PRODUCTION, _standIn.Server.MibeVio.ConsumerKey, _standIn.Server.MibeVio.ConsumerSecret);
        }

        /// <summary>
        /// The verifier code shown on the broker's "allow access" page.
        /// </summary>
        private static string ReadVerifier(string authorizeUrl)
        {
            var page = new HttpClient().GetStringAsync(authorizeUrl).GetAwaiter().GetResult();
            return Regex.Match(page, "id=\"verifier\">([^<]+)<").Groups[1].Value;
        }

        /// <summary>
        /// The plug-in's key and secret (those the stand-in knows) in the program's config while
        /// the action runs.
        /// </summary>
        private void WithApiKey(Action action)
        {
            var settings = new XmlDocument();
            settings.LoadXml("<CONFIG><MIBEVIO_BROKERAGE_PLUS API_KEY=\"" + _standIn.Server.MibeVio.ConsumerKey + "\" API_SECRET=\"" + _standIn.Server.MibeVio.ConsumerSecret + "\" /></CONFIG>");
            var xmlConfig = GuiEnvironment.XmlConfig;
            GuiEnvironment.XmlConfig = new List<XmlNode> { settings.DocumentElement };
            try
            {
                action();
            }
            finally
            {
                GuiEnvironment.XmlConfig = xmlConfig;
            }
        }

        [Fact]
        public void Connect_WithARefusedVerifierCodeFailsAndKeepsNoToken()
        {
            // The broker refuses a wrong verifier code: Authorize is false and no token is had.
            var session = NewSession();
            session.GetRequestToken();
            Assert.False(session.Authorize("WRONG"));
            Assert.True(string.IsNullOrEmpty(session.AccessToken));
            // Without a saved token the manager's connect runs the sign-in; under Mono the broker's
            // page cannot be opened (Process.Start cannot open an address), so the sign-in fails
            // before the code prompt, down the same error path as a refused code.
            using (var host = new BrokerHost(_standIn))
            {
                WithApiKey(() =>
                {
                    var manager = host.Broker("ETR");
                    var messages = new List<string>();
                    manager.MessageSent += (broker, message, source, alert) => messages.Add(message);

                    Assert.False(manager.Connect());
                    Assert.False(manager.IsConnected());
                    Assert.Contains("Could not connect.", messages);
                    Assert.Equal("", (string)BrokerStandIn.GetSetting(typeof(MibeVioApi), "accessToken"));
                });
            }
        }

        /// <summary>
        /// The access token the user got on an earlier run, kept in the plug-in's settings.
        /// </summary>
        private void SaveAccessToken()
        {
            var session = NewSession();
            var verifier = ReadVerifier(session.GetRequestToken());
            Assert.True(session.Authorize(verifier));
            BrokerStandIn.SetSetting(typeof(MibeVioApi), "accessToken", session.AccessToken);
            BrokerStandIn.SetSetting(typeof(MibeVioApi), "accessTokenSecret", session.AccessTokenSecret);
        }

        /// <summary>
        /// Signs in as the user would have on an earlier run (a saved access token), then loads
        /// the portfolio, which starts the api's workers.
        /// </summary>
        private MibeVioApi ConnectedApi()
        {
            SaveAccessToken();
            var api = new MibeVioApi("tester", "1.0");
            api.OnOrderAction((status, order) => { }).OnMessage(m => { }).OnAccountUpdate(a => { }).OnQuote(q => { }).OnTokenExpired(m => { });
            Assert.True(api.Connect(true, _standIn.Server.MibeVio.ConsumerKey, _standIn.Server.MibeVio.ConsumerSecret, false));
            Assert.NotEmpty(api.GetUserPortfolio());
            return api;
        }

        private static OrderWrapper Order(string account, string action, string priceType, decimal? stop = null)
        {
            return new OrderWrapper
            {
                AccountId = account,
                Symbol = "AAPL",
                OrderAction = action,
                OrderedQuantity = 10,
                PriceType = priceType,
                StopPrice = stop,
                OrderTerm = "GOOD_FOR_DAY",
                OrderType = "EQ"
            };
        }

        [Fact]
        public void LimitOrders_FillWhenThePriceCrossesAndCancelThroughTheManager()
        {
            SaveAccessToken();
            // A user far from the broker's Eastern time: the user's day and the broker's differ.
            ServerFormats.CurrentTimeZone = TimeZoneConverter.TZConvert.GetTimeZoneInfo("Asia/Tokyo");
            using (var host = new BrokerHost(_standIn))
            {
                WithApiKey(() =>
                {
                    var manager = host.Broker("ETR");
                    var orders = new List<TradeOrder>();
                    var fills = new List<TradeExecution>();
                    var accounts = new List<EvvoTia.Account>();
                    manager.OrderUpdated += (broker, order) => { lock (orders) orders.Add(order); };
                    manager.ExecutionReported += (broker, execution, order) => { lock (fills) fills.Add(execution); };
                    manager.AccountReceived += (broker, a) => accounts.Add(a);

                    Assert.True(manager.Connect());
                    Assert.True(Pump.Until(() => accounts.Count > 0), "accounts");
                    var account = accounts.First();
                    _standIn.Server.Market.SetPrice("IBM", 160m);
                    // Two orders on a symbol new to the plug-in go out at once (each on its own task).
                    manager.SubmitOrder(account, "IBM", true, TradeType.Limit, 10, 150m, timeInForce: "DAY");
                    manager.SubmitOrder(account, "IBM", true, TradeType.Limit, 20, 100m, timeInForce: "DAY");
                    Func<decimal, TradeOrder> order = shares => { lock (orders) return orders.LastOrDefault(o => o.Symbol == "IBM" && o.Shares == shares && o.OrderId != null); };
                    Assert.True(Pump.Until(() => order(10) != null && order(20) != null), "orders working");
                    Assert.DoesNotContain(fills, f => f.Symbol == "IBM");

                    _standIn.Server.Market.SetPrice("IBM", 149m);
                    Func<TradeExecution> fill = () => { lock (fills) return fills.FirstOrDefault(f => f.OrderId == order(10).OrderId); };
                    Assert.True(Pump.Until(() => fill() != null, 30), "limit filled");
                    Assert.Equal(150d, fill().Price);

                    manager.CancelOrder(order(20), TradeOrderSource.manual);
                    Assert.True(Pump.Until(() => order(20).Status == TradeOrderStatus.Cancelled, 30), "cancelled");
                });
            }
        }

        [Fact]
        public void MarketBuyThenSell_CountsTheSharesBoughtAndSold()
        {
            SaveAccessToken();
            using (var host = new BrokerHost(_standIn))
            {
                WithApiKey(() =>
                {
                    var manager = host.Broker("ETR");
                    var fills = new List<TradeExecution>();
                    var accounts = new List<EvvoTia.Account>();
                    manager.ExecutionReported += (broker, execution, order) => { lock (fills) fills.Add(execution); };
                    manager.AccountReceived += (broker, a) => accounts.Add(a);

                    Assert.True(manager.Connect());
                    Assert.True(Pump.Until(() => accounts.Count > 0), "accounts");
                    var account = accounts.First();
                    manager.SubmitOrder(account, "IBM", true, TradeType.Market, 10, timeInForce: "DAY");
                    Assert.True(Pump.Until(() => { lock (fills) return fills.Any(f => f.Symbol == "IBM" && f.IsBuy); }, 30), "bought");
                    manager.SubmitOrder(account, "IBM", false, TradeType.Market, 10, timeInForce: "DAY");
                    Assert.True(Pump.Until(() => { lock (fills) return fills.Any(f => f.Symbol == "IBM" && !f.IsBuy); }, 30), "sold");

                    var position = host.Robot.GetPosition("IBM", manager, account, "STK");
                    Assert.Equal(0m, position.Shares);
                    Assert.Equal(10m, position.SharesBought);
                    Assert.Equal(10m, position.SharesSold);
                });
            }
        }

        [Fact]
        public void FlagStop_IsHeldLocallyUntilAQuoteCrossesItThenSentAsMarket()
        {
            var api = ConnectedApi();
            try
            {
                var account = api.GetUserPortfolio().First().Id;
                Assert.True(api.PlaceOrder(Order(account, "BUY", "MARKET"), false).IsSuccess);
                var before = _standIn.Server.MibeVio.Orders.Count;

                var stop = api.PlaceOrder(Order(account, "SELL", "STOP", 185m), false, true);
                Assert.StartsWith("L", stop.Data.OrderId);
                Assert.Equal(LocalOrderType.FLAG, stop.Data.LocalOrderTriggerType);

                api.NewTradeQuote(Quote("AAPL", 186));
                Thread.Sleep(3000);
                Assert.Equal(before, _standIn.Server.MibeVio.Orders.Count);

                api.NewTradeQuote(Quote("AAPL", 184.5));
                var deadline = DateTime.Now.AddSeconds(15);
                // The server lists the order before its reply gives the local order the server's id.
                while ((_standIn.Server.MibeVio.Orders.Count == before || stop.Data.OrderId.StartsWith("L")) && DateTime.Now < deadline)
                {
                    Thread.Sleep(100);
                }
                var sent = _standIn.Server.MibeVio.Orders.Last();
                Assert.Equal("SELL", sent.Action);
                Assert.Equal("MARKET", sent.PriceType);
                Assert.Equal(sent.Id.ToString(), stop.Data.OrderId);
            }
            finally
            {
                api.Disconnect();
            }
        }

        [Fact]
        public void PlaceOrder_WhenBothPlaceAttemptsFailReportsFailure()
        {
            var api = ConnectedApi();
            try
            {
                var account = api.GetUserPortfolio().First().Id;
                var client = typeof(MibeVioApi).GetField("_httpClient", BindingFlags.Instance | BindingFlags.NonPublic);
                client.SetValue(api, new HttpClient(new PlaceFails()) { BaseAddress = ((HttpClient)client.GetValue(api)).BaseAddress });

                // The preview goes through; both place calls are answered with a server error.
                Assert.False(api.PlaceOrder(Order(account, "BUY", "MARKET"), false).IsSuccess);
                Assert.Empty(_standIn.Server.MibeVio.Orders);
            }
            finally
            {
                api.Disconnect();
            }
        }

        /// <summary>
        /// Passes every call on to the stand-in except the order place call, which fails.
        /// </summary>
        private class PlaceFails : DelegatingHandler
        {
            public PlaceFails() : base(new HttpClientHandler())
            {
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (request.RequestUri.AbsolutePath.EndsWith("/orders/place"))
                {
                    return Task.FromResult(new HttpResponseMessage(HttpStatusCode.InternalServerError) { Content = new StringContent("") });
                }
                return base.SendAsync(request, cancellationToken);
            }
        }

        [Fact]
        public void PortfolioSnapshot_WithNoSavedLocalOrdersListsTheAccounts()
        {
            var api = ConnectedApi();
            try
            {
                // As on a first run: nothing saved yet.
                BrokerStandIn.SetSetting(typeof(MibeVioApi), "localOrders", "");
                Assert.NotEmpty(api.GetUserPortfolioSnapshot());
            }
            finally
            {
                api.Disconnect();
            }
        }

        /// <summary>
        /// A quote as the market-data client hands it on (its constructor is the client's own).
        /// </summary>
        private static TradeQuote Quote(string symbol, double price)
        {
            var dataType = typeof(TradeQuote).Assembly.GetType("DalneVia.Clients.MarketData.TradeQuoteData");
            var data = Activator.CreateInstance(dataType, true);
            dataType.GetProperty("Symbol").SetValue(data, symbol);
            dataType.GetProperty("TradePrice").SetValue(data, Convert.ChangeType(price, dataType.GetProperty("TradePrice").PropertyType));
            dataType.GetProperty("Bid").SetValue(data, Convert.ChangeType(price - 0.01, dataType.GetProperty("Bid").PropertyType));
            dataType.GetProperty("Ask").SetValue(data, Convert.ChangeType(price + 0.01, dataType.GetProperty("Ask").PropertyType));
            return (TradeQuote)Activator.CreateInstance(typeof(TradeQuote), BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { data }, null);
        }
    }
}
