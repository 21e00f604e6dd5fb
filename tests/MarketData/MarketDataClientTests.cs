using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using CyleNia.MiscSupport;
using DalneVia.Clients.MarketData;
using log4net.Appender;
using Xunit;

namespace CyleNia.Tests.MarketData
{
    /// <summary>
    /// MarketDataClient against the market-data stand-in on a free loopback port, over TLS with the
    /// certificate stubs/MarketDataServer/make-cert.sh makes and trusts.
    /// </summary>
    public class MarketDataClientTests : IDisposable
    {
        const string GOOD_KEY = "md-demo-key";

        readonly MarketDataServer.Server _server;
        readonly MemoryAppender _log = new MemoryAppender();

        public MarketDataClientTests()
        {
            log4net.Config.BasicConfigurator.Configure(_log);
            _server = new MarketDataServer.Server();
            _server.Start(0);
        }

        public void Dispose()
        {
            if (MarketDataClient.Created)
            {
                MarketDataClient.Instance.Disconnect();
            }
            _server.Stop();
        }

        /// <summary>
        /// The client is a singleton for the program's life; each test makes its own, with no
        /// logon carried over from the one before.
        /// </summary>
        MarketDataClient NewClient(string apiKey)
        {
            if (MarketDataClient.Created)
            {
                MarketDataClient.Instance.Disconnect();
            }
            typeof(MarketDataClient).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            TIUserSession.TokenDateTime = null;
            MarketDataClient.Create("127.0.0.1:" + _server.Port, "", apiKey, 0, 0, false, false);
            return MarketDataClient.Instance;
        }

        static bool WaitFor(Func<bool> condition, int milliseconds)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        [Fact]
        public void LogsOnAndSubscribedQuotesReachTheCaller()
        {
            MarketDataClient client = NewClient(GOOD_KEY);
            TaskCompletionSource<TradeQuote> got = new TaskCompletionSource<TradeQuote>();
            client.OnTradeQuoteAdd(q => { if (q.Symbol == "AAPL") got.TrySetResult(q); });

            Assert.True(client.SubscribeTradeQuote("test", "AAPL"));

            Assert.True(got.Task.Wait(15000), "no AAPL quote arrived");
            Assert.True(got.Task.Result.TradePrice > 0);
            Assert.Equal("Connected", client.Status);
            Assert.False(string.IsNullOrEmpty(client.AccessToken));
        }

        [Fact]
        public void WrongKeyIsLoggedAsInvalidCredentialsAndLogonIsTriedAgain()
        {
            MarketDataClient client = NewClient("not-a-key");

            Assert.True(WaitFor(() => _log.GetEvents().Any(e => e.ExceptionObject is InvalidCredentialsException), 10000));
            Assert.False(client.Connected);
            Assert.Equal("Disconnected", client.Status);
            // Unlike a refusal of market data rights, bad credentials do not end the connection loop.
            Assert.True(WaitFor(() => _server.Logons >= 2, 10000));
        }

        [Fact]
        public void KeyWithoutMarketDataRightsStopsConnecting()
        {
            string reported = null;
            MarketDataClient client = NewClient("md-no-rights-key");
            client.AddCallbacks(q => { }, message => reported = message);

            Assert.True(WaitFor(() => client.Status == "Not Authorized", 10000));
            Assert.Equal("Unauthorized for Market Data", reported);
        }

        [Fact]
        public void DroppedStreamReconnectsAndReplaysSubscriptions()
        {
            MarketDataClient client = NewClient(GOOD_KEY);
            int msftAfterDrop = 0;
            bool dropped = false;
            client.OnTradeQuoteAdd(q => { if (dropped && q.Symbol == "MSFT") Interlocked.Increment(ref msftAfterDrop); });
            client.SubscribeTradeQuote("chart", "MSFT");
            client.SubscribeTradeQuote("race", "SPY", DalneVia.Models.MarketDataType.Trade);
            Assert.True(WaitFor(() => client.Connected && _server.SubscriptionLog.Count >= 2, 15000));

            dropped = true;
            _server.DropStreams();

            Assert.True(WaitFor(() => msftAfterDrop > 0, 20000), "no quote after the reconnect");
            Assert.Equal(2, _server.StreamsOpened);
            // The replay is one message on the second stream naming every symbol with its type.
            string replay = _server.SubscriptionLog.Single(m => m.StartsWith("2: "));
            Assert.Contains("\"MSFT\"", replay);
            Assert.Contains("\"SPY\"", replay);
            Assert.NotEqual(DateTime.MinValue, client.LastReconnectionMadeWhen);
        }
    }
}
