/*
 * Drives the Alpaca manager ("APS") inside a BrokerHost against the broker-services server. Each
 * test first authorizes access over HTTP and only then connects. One test places two buy limits
 * and moves the market price so that only one of them crosses. It then checks the fill price, a
 * cancellation through the manager and the resulting position. The other test makes the event feed
 * fail and checks that the connect attempt gives up. It then reconnects and checks that Disconnect
 * stops streaming even while the thread pool is saturated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;

using BrokerInterfaceAlpaca;
using CyleNia.TIProGUI;
using DalneVia.Clients.Brokerage;
using EvvoTia;
using CyleNia.Tests.Lists;
using Xunit;

namespace CyleNia.Tests.Brokers
{
    /// <summary>
    /// The Alpaca plug-in, loaded by the Brokerage Plus window, trading with the broker-services
    /// stand-in.
    /// </summary>
    public class AlpacaTests : IClassFixture<BrokerStandIn>
    {
        private readonly BrokerStandIn _standIn;

        public AlpacaTests(BrokerStandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public void LimitOrders_FillWhenThePriceCrossesAndCancelThroughTheManager()
        {
            // logOn: true makes the host wait for the market-data access token, which the Alpaca
            // plug-in takes.
            using (var host = new BrokerHost(_standIn, logOn: true))
            {
                var manager = host.Broker("APS");
                var orders = new List<TradeOrder>();
                var fills = new List<TradeExecution>();
                Account account = null;
                // These handlers can run off the test thread, so each read and write of the lists
                // takes the list's lock.
                manager.OrderUpdated += (broker, order) => { lock (orders) orders.Add(order); };
                manager.ExecutionReported += (broker, execution, order) => { lock (fills) fills.Add(execution); };
                manager.AccountReceived += (broker, a) => account = a;
                // The user allows access on the broker's page.
                new HttpClient().GetStringAsync(_standIn.Server.BaseAddress + "/brokerage/alpaca/paper/authorize").GetAwaiter().GetResult();

                manager.Connect();
                Assert.True(Pump.Until(() => manager.IsConnected() && account != null), "connected");
                _standIn.Server.Market.SetPrice("MSFT", 410m);
                manager.SubmitOrder(account, "MSFT", true, TradeType.Limit, 5, 400m);
                manager.SubmitOrder(account, "MSFT", true, TradeType.Limit, 7, 300m);
                // Returns the latest update for the order of that share count that already carries
                // a broker order id. The 5-share order is the 400 limit and the 7-share order the
                // 300 limit.
                Func<decimal, TradeOrder> order = shares => { lock (orders) return orders.LastOrDefault(o => o.Shares == shares && o.OrderId != null); };
                // At 410 both limits sit below the price, so neither fills yet.
                Assert.True(Pump.Until(() => order(5) != null && order(7) != null), "orders working");
                Assert.Empty(fills);

                // At 399 the price crosses the 400 limit but not the 300 one. Exactly one fill
                // arrives, at the limit price 400.
                _standIn.Server.Market.SetPrice("MSFT", 399m);
                Assert.True(Pump.Until(() => { lock (fills) return fills.Any(f => f.OrderId == order(5).OrderId); }), "limit filled");
                Assert.Equal(400d, fills.Single().Price);

                manager.CancelOrder(order(7), TradeOrderSource.manual);
                Assert.True(Pump.Until(() => order(7).Status == TradeOrderStatus.Cancelled), "cancelled");
                // Only the 5-share order filled and the 7-share one was cancelled, so the position
                // is 5 shares.
                Assert.Equal(5m, host.Robot.GetPosition("MSFT", manager, account, "STK").Shares);
            }
        }

        [Fact]
        public void Connect_TriesAgainAfterTheEventFeedFailedAndDisconnectStopsTheFeed()
        {
            using (var host = new BrokerHost(_standIn, logOn: true))
            {
                var manager = host.Broker("APS");
                // Read by reflection: the test waits for this private flag to turn false, which
                // marks the failed attempt as finished.
                var connecting = typeof(AlpacaManager).GetField("_connecting", BindingFlags.NonPublic | BindingFlags.Instance);
                new HttpClient().GetStringAsync(_standIn.Server.BaseAddress + "/brokerage/alpaca/paper/authorize").GetAwaiter().GetResult();

                // Makes the event feed fail. It is reset in finally so the shared fixture still
                // works for later tests.
                _standIn.Server.BrokerServices.EventsAway = true;
                try
                {
                    manager.Connect();
                    Assert.True(Pump.Until(() => !(bool)connecting.GetValue(manager)), "connect given up");
                }
                finally
                {
                    _standIn.Server.BrokerServices.EventsAway = false;
                }
                Assert.False(manager.IsConnected());

                manager.Connect();
                Assert.True(Pump.Until(() => manager.IsConnected()), "connected");
                var client = (BrokerClient)typeof(AlpacaManager).GetField("_client", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
                Assert.True(client.IsStreaming);
                // On a busy machine the disconnect's worker starts only after Disconnect returned.
                var busy = new ManualResetEventSlim();
                // 64 work items block on busy and occupy pool threads, so the disconnect's worker
                // is queued behind them. busy.Set in finally releases them even if Disconnect
                // throws.
                for (int i = 0; i < 64; i++)
                    ThreadPool.QueueUserWorkItem(_ => busy.Wait());
                try
                {
                    manager.Disconnect();
                }
                finally
                {
                    busy.Set();
                }
                // Streaming must still stop once the pool frees up, checked with a shorter wait
                // limit of 5.
                Assert.True(Pump.Until(() => !client.IsStreaming, 5), "feed stopped");
            }
        }
    }
}
