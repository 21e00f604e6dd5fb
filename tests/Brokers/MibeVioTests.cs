using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

using BrokerInterfaceMibeVio.Api;
using BrokerInterfaceMibeVio.Api.Models;
using CyleNia.MiscSupport;
using DalneVia.Clients.MarketData;
using Xunit;

namespace CyleNia.Tests.Brokers
{
    /// <summary>
    /// The MibeVio plug-in's api against the broker stand-in: OAuth sign-in, an order placed at
    /// the broker, and a local FLAG stop fired by a market-data quote.
    /// </summary>
    public class MibeVioTests : IClassFixture<BrokerStandIn>
    {
        private readonly BrokerStandIn _standIn;

        public MibeVioTests(BrokerStandIn standIn)
        {
            _standIn = standIn;
            var t = typeof(MibeVioApi);
            BrokerStandIn.SetSetting(t, "productionApiHost", standIn.Server.BaseAddress);
            BrokerStandIn.SetSetting(t, "accessToken", "");
            BrokerStandIn.SetSetting(t, "accessTokenSecret", "");
            BrokerStandIn.SetSetting(t, "linkedAccounts", "");
            BrokerStandIn.SetSetting(t, "localOrders", "");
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

        [Fact]
        public void OAuth_RefusesAWrongVerifierAndTradesTheRightOneForARenewableToken()
        {
            var session = NewSession();
            Assert.False(session.Renew("no-such-token", "secret"));

            var url = session.GetRequestToken();
            var verifier = ReadVerifier(url);

            Assert.False(session.Authorize("WRONG"));
            Assert.Null(session.AccessToken);
            Assert.True(session.Authorize(verifier));
            Assert.True(NewSession().Renew(session.AccessToken, session.AccessTokenSecret));
        }

        /// <summary>
        /// Signs in as the user would have on an earlier run (a saved access token), then loads
        /// the portfolio, which starts the api's workers.
        /// </summary>
        private MibeVioApi ConnectedApi()
        {
            var session = NewSession();
            var verifier = ReadVerifier(session.GetRequestToken());
            Assert.True(session.Authorize(verifier));
            BrokerStandIn.SetSetting(typeof(MibeVioApi), "accessToken", session.AccessToken);
            BrokerStandIn.SetSetting(typeof(MibeVioApi), "accessTokenSecret", session.AccessTokenSecret);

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
        public void PlaceOrder_MarketBuyIsPreviewedPlacedAndFilledAtTheBroker()
        {
            var api = ConnectedApi();
            try
            {
                var account = api.GetUserPortfolio().First().Id;
                var response = api.PlaceOrder(Order(account, "BUY", "MARKET"), false);

                Assert.True(response.IsSuccess, response.ErrorMessage);
                var placed = _standIn.Server.MibeVio.Orders.Single(o => o.Id.ToString() == response.Data.OrderId);
                Assert.Equal("EXECUTED", placed.Status);
                Assert.Equal("BUY", placed.Action);
            }
            finally
            {
                api.Disconnect();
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
                while (_standIn.Server.MibeVio.Orders.Count == before && DateTime.Now < deadline)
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
