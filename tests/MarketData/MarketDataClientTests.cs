using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Lists;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.RealTimeStockRace;
using CyleNia.ZenbeLio;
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

        // A symbol of the data server's market is quoted, its previous close the last daily
        // close the data server has for it (one market for both stand-ins).
        [Fact]
        public void LogsOnAndSubscribedQuotesReachTheCaller()
        {
            MarketDataClient client = NewClient(GOOD_KEY);
            TaskCompletionSource<TradeQuote> got = new TaskCompletionSource<TradeQuote>();
            client.OnTradeQuoteAdd(q => { if (q.Symbol == "ACME") got.TrySetResult(q); });

            Assert.True(client.SubscribeTradeQuote("test", "ACME"));

            Assert.True(got.Task.Wait(15000), "no ACME quote arrived");
            Assert.True(got.Task.Result.TradePrice > 0);
            var market = new DataServerStandIn.Market(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataServerData", "market.xml"), 0);
            Assert.Equal((decimal)market.BySymbol["ACME"].PreviousClose, got.Task.Result.PreviousClosePrice);
            Assert.Equal("Connected", client.Status);
            Assert.False(string.IsNullOrEmpty(client.AccessToken));
        }

        // A classic race opened from a top list (two of the data server's symbols) and started
        // takes its lanes' prices from the market-data client's trade quotes.
        [Fact]
        public void RaceTakesItsPricesFromTheMarketDataClient()
        {
            MarketDataClient client = NewClient(GOOD_KEY);
            var quoted = new System.Collections.Concurrent.ConcurrentDictionary<string, double>();
            client.OnTradeQuoteAdd(q => quoted[q.Symbol] = q.TradePrice);
            using (RunningStandIn standIn = new RunningStandIn())
            {
                GuiEnvironment.AddConnectionMaster("", standIn.Master);
                RealTimeStockRaceForm race = GuiEnvironment.OpenRealTimeStockRace(true, false, false,
                    "form=1&sort=MaxPrice&count=2&show0=D_Symbol&show1=Price&WN=Dear", TopListSortType.DeltaValue, null, null, null);
                try
                {
                    Func<string, object> field = name => typeof(RealTimeStockRaceForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(race);
                    Assert.True(Pump.Until(() => ((ComboBox)field("cboBasedOn")).SelectedItem != null), "top list metadata");
                    ((Button)field("btnStartStop")).PerformClick();
                    var rows = (List<RowData>)field("_historicalDataList");
                    // Each lane's symbol has the last trade the market-data client quoted for it as its price.
                    Func<RowData, bool> fromQuote = r =>
                    {
                        double price;
                        object value;
                        return quoted.TryGetValue(CommonAlertFields.GetSymbol(r), out price) && r.Data.TryGetValue("c_Price", out value) && Convert.ToDouble(value) == price;
                    };
                    Assert.True(Pump.Until(() => rows.Count >= 2 && rows.GroupBy(r => CommonAlertFields.GetSymbol(r)).All(lane => lane.Any(fromQuote))),
                        "race prices from the market-data client");
                }
                finally
                {
                    race.Dispose();
                    GuiEnvironment.AddConnectionMaster("", null);
                }
            }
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
            int brklAfterDrop = 0;
            bool dropped = false;
            client.OnTradeQuoteAdd(q => { if (dropped && q.Symbol == "BRKL") Interlocked.Increment(ref brklAfterDrop); });
            client.SubscribeTradeQuote("chart", "BRKL");
            client.SubscribeTradeQuote("race", "CNDR", DalneVia.Models.MarketDataType.Trade);
            Assert.True(WaitFor(() => client.Connected && _server.SubscriptionLog.Count >= 2, 15000));

            dropped = true;
            _server.DropStreams();

            Assert.True(WaitFor(() => brklAfterDrop > 0, 20000), "no quote after the reconnect");
            Assert.Equal(2, _server.StreamsOpened);
            // The replay is one message on the second stream naming every symbol with its type.
            string replay = _server.SubscriptionLog.Single(m => m.StartsWith("2: "));
            Assert.Contains("\"BRKL\"", replay);
            Assert.Contains("\"CNDR\"", replay);
            Assert.NotEqual(DateTime.MinValue, client.LastReconnectionMadeWhen);
        }

        // A tick repeating the sequence identifier of the one just emitted is not emitted again.
        [Fact]
        public void RepeatedTickIsNotEmittedAgain()
        {
            MarketDataClient client = NewClient(GOOD_KEY);
            int emitted = 0;
            client.OnTradeQuoteAdd(q => { if (q.Symbol == "ZZTEST") Interlocked.Increment(ref emitted); });
            client.SubscribeTradeQuote("test", "ZZTEST");
            MethodInfo onMessage = typeof(MarketDataClient).GetMethod("OnWebsocketMessage", BindingFlags.NonPublic | BindingFlags.Instance);
            string tick = "{\"MessageType\":2,\"Data\":{\"Symbol\":\"ZZTEST\",\"TradeSequenceIdentifier\":7,\"TradePrice\":10.5}}";

            onMessage.Invoke(client, new object[] { tick, null });
            onMessage.Invoke(client, new object[] { tick, null });

            Thread.Sleep(500);
            Assert.Equal(1, emitted);
        }
    }
}
