using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;

using DalneVia.Clients.Brokerage;
using DalneVia.Models;
using Xunit;

namespace CyleNia.Tests.Brokers
{
    /// <summary>
    /// Alpaca's broker-services client against the broker stand-in.
    /// </summary>
    public class AlpacaTests : IClassFixture<BrokerStandIn>
    {
        private readonly BrokerStandIn _standIn;

        public AlpacaTests(BrokerStandIn standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public void PlacedBracket_FillsTheEntryAndReleasesItsExitsThroughTheEventStream()
        {
            var orderMessages = new BlockingCollection<OrderMessage>();
            var client = new BrokerClient("Alpaca", _standIn.Server.BaseAddress, "", "tester", "1.0", a => { }, orderMessages.Add, null, "access-token");
            // The user allows access on the broker's page.
            new HttpClient().GetStringAsync(_standIn.Server.BaseAddress + "/brokerage/alpaca/paper/authorize").GetAwaiter().GetResult();

            Assert.True(client.Connect(true));
            Assert.True(client.ConnectStreaming().GetAwaiter().GetResult());
            try
            {
                var account = client.GetPortfolioLinkedAccounts().GetAwaiter().GetResult().Data.Single().account_identifier;
                var placed = client.PlaceOrders(new BrokerOrderRequest
                {
                    Macro = "ENTER_POSITION",
                    Orders = new List<BrokerOrder>
                    {
                        new BrokerOrder { brokerAccountIdentifier = account, symbol = "MSFT", orderAction = "BUY", orderedQuantity = 5, priceType = "market", orderType = "bracket" },
                        new BrokerOrder { brokerAccountIdentifier = account, symbol = "MSFT", orderAction = "SELL", orderedQuantity = 5, priceType = "stop", stopPrice = 400m, isEntry = false, ocaGroup = "MSFT-OCA" }
                    }
                }).GetAwaiter().GetResult();
                Assert.True(placed.IsSuccess);

                var seen = new List<OrderMessage>();
                OrderMessage message;
                while (!seen.Any(m => m.Action == "OPEN" && m.Order.orderAction == "SELL") && orderMessages.TryTake(out message, 5000))
                {
                    seen.Add(message);
                }
                var fill = seen.Single(m => m.Action == "FILLED");
                Assert.Equal("BUY", fill.Order.orderAction);
                Assert.Equal(5m, fill.Order.executionQuantity);
                Assert.Contains(seen, m => m.Action == "OPEN" && m.Order.orderAction == "SELL" && m.Order.brokerParentOrderId == fill.Order.brokerOrderId);
            }
            finally
            {
                client.Disconnect();
            }
        }
    }
}
