using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using CyleNia.TIProGUI.TradeTicket;
using CyleNia.Tests.Brokers;
using CyleNia.Tests.Lists;
using DalneVia.Clients.MarketData;
using EvvoTia;
using Xunit;

namespace CyleNia.Tests.Brokerage
{
    /// <summary>
    /// The trade ticket's back end, as Brokerage Plus sets it when it starts, over the Alpaca
    /// plug-in trading with the broker-services stand-in, and over simulated trading (PAP), which
    /// takes its prices from the program's market-data client on the market-data stand-in.
    /// </summary>
    public class TradingBackendTests : IClassFixture<BrokerStandIn>
    {
        private readonly BrokerStandIn _standIn;

        public TradingBackendTests(BrokerStandIn standIn)
        {
            _standIn = standIn;
        }

        // With a broker connected the ticket lists its account; an order sent reaches the broker,
        // is listed as working and can be cancelled.
        [Fact]
        public void TheTicketListsTheAccountAndItsOrderReachesTheBrokerAndIsCancelled()
        {
            using (var host = new BrokerHost(_standIn, logOn: true))
            {
                ITradingBackend backend = TradingBackend.Current;
                Assert.NotNull(backend);
                int changes = 0;
                backend.Changed += () => changes++;
                // The user allows access on the broker's page.
                new HttpClient().GetStringAsync(_standIn.Server.BaseAddress + "/brokerage/alpaca/paper/authorize").GetAwaiter().GetResult();
                host.Broker("APS").Connect();
                TicketAccount account = Pump.For(() => backend.Accounts.FirstOrDefault(a => a.Connected));
                Assert.NotNull(account);
                Assert.True(account.IsSim);
                Assert.True(changes > 0);

                _standIn.Server.Market.SetPrice("MSFT", 410m);
                TicketSendResult sent = backend.Send(new TicketOrderRequest
                {
                    Symbol = "MSFT", Buy = true, Kind = TicketOrderKind.Limit, LimitPrice = 300m, Shares = 7,
                    AccountKey = account.Key, TimeInForce = "DAY"
                });
                Assert.True(sent.Sent, sent.Message);
                TicketWorkingOrder working = Pump.For(() => backend.WorkingOrders("MSFT", account.Key).FirstOrDefault(o => o.OrderId != null));
                Assert.NotNull(working);
                Assert.Equal(300m, working.LimitPrice);
                Assert.Equal(7m, working.Shares);
                Assert.Contains(_standIn.Server.BrokerServices.Orders("paper"), o => o.Id == working.OrderId && o.Symbol == "MSFT" && o.Quantity == 7);

                backend.Cancel(new[] { working.OrderId });
                Assert.True(Pump.Until(() => !backend.WorkingOrders("MSFT", account.Key).Any()), "cancelled");
                Assert.Contains(_standIn.Server.BrokerServices.Orders("paper"), o => o.Id == working.OrderId && o.Status.ToUpperInvariant().StartsWith("CANCEL"));
            }
        }

        // A buy limit above ACME's price fills at a price the stand-in traded, and the Robot's
        // Last for ACME is one of the stand-in's prices.
        [Fact]
        public void ALimitOrderTheStandInsPriceCrossesFillsAtThatPrice()
        {
            using (var host = new BrokerHost(_standIn))
            {
                var traded = new List<decimal>();
                MarketDataClient.Instance.OnTradeQuoteAdd(q => { if (q.Symbol == "ACME") lock (traded) traded.Add((decimal)q.TradePrice); });
                host.Robot.ConnectToSimulatedTrading();
                ITradingBackend backend = TradingBackend.Current;
                TicketAccount account = Pump.For(() => backend.Accounts.FirstOrDefault(a => a.Connected && a.IsSim));
                Assert.NotNull(account);

                TicketSendResult sent = backend.Send(new TicketOrderRequest
                {
                    Symbol = "ACME", Buy = true, Kind = TicketOrderKind.Limit, LimitPrice = 100m, Shares = 5,
                    AccountKey = account.Key, TimeInForce = "DAY"
                });
                Assert.True(sent.Sent, sent.Message);
                TradeOrder order = Robot.SharedOrders.Single(o => o.Symbol == "ACME" && o.Broker == host.Broker("PAP"));
                Assert.True(Pump.Until(() => order.Status == TradeOrderStatus.Filled), "filled");
                lock (traded)
                {
                    Assert.Contains(order.FilledPrice, traded);
                    Assert.Contains(host.Robot.GetInstrument("ACME").Last, traded);
                }
            }
        }
    }
}
