using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.TradeTicket;
using CyleNia.Tests.Brokers;
using CyleNia.Tests.Lists;
using DalneVia.Clients.MarketData;
using EvvoTia;
using Xunit;

namespace CyleNia.Tests.Brokerage
{
    /// <summary>
    /// Simulated trading (PAP) takes its prices from the program's market-data client, here
    /// logged on to the market-data stand-in in-process.
    /// </summary>
    public class PaperFeedTests : IClassFixture<BrokerStandIn>
    {
        private readonly BrokerStandIn _standIn;

        public PaperFeedTests(BrokerStandIn standIn)
        {
            _standIn = standIn;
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
