using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using CyleNia.ServerConnection;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio;
using DataServerStandIn;
using EvvoTia;
using Xunit;
using Account = EvvoTia.Account;

namespace CyleNia.Tests.Brokers
{
    /// <summary>
    /// The QuadaRo plug-in, loaded by the Brokerage Plus window, trading through the data server
    /// stand-in (quadaro_command).
    /// </summary>
    public class QuadaRoTests : IDisposable
    {
        private readonly string _state = Path.Combine(Path.GetTempPath(), "quadaro-test-" + Guid.NewGuid().ToString("N"));
        private readonly Server _server;
        private readonly ConnectionMaster _master;

        public QuadaRoTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = new Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataServerData", "market.xml"), _state);
            _server.Start();
            _master = new ConnectionMaster(new TcpIpConnection("127.0.0.1", port));
            var loggedIn = new ManualResetEvent(false);
            _master.LoginManager.AccountStatusUpdate += (source, args) => { if (args.accountStatus == AccountStatus.Good) loggedIn.Set(); };
            _master.LoginManager.Username = "alice";
            _master.LoginManager.Password = "alice-pw";
            Assert.True(loggedIn.WaitOne(10000));
        }

        public void Dispose()
        {
            _master.Dispose();
            _server.Stop();
            try { Directory.Delete(_state, true); } catch { }
        }

        private static T WaitFor<T>(BlockingCollection<T> seen, Func<T, bool> wanted)
        {
            T item;
            while (seen.TryTake(out item, 15000))
            {
                if (wanted(item))
                    return item;
            }
            throw new TimeoutException();
        }

        private void SetPrice(string symbol, decimal price)
        {
            lock (_server.Market.Mutex)
                _server.Market.BySymbol[symbol].Price = (double)price;
        }

        [Fact]
        public void LimitOrders_FillWhenThePriceCrossesAndCancelThroughTheManager()
        {
            using (Robot robot = new Robot(_master))
            {
                var brokers = (Dictionary<string, IBroker>)typeof(Robot).GetField("_brokerInterfaces", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(robot);
                var manager = brokers["TSS"];
                var updates = new BlockingCollection<TradeOrder>();
                var fills = new BlockingCollection<TradeExecution>();
                var accounts = new BlockingCollection<Account>();
                var positions = new BlockingCollection<Position>();
                manager.OrderUpdated += (broker, order) => updates.Add(order);
                manager.ExecutionReported += (broker, execution, order) => fills.Add(execution);
                manager.AccountReceived += (broker, account) => accounts.Add(account);
                manager.PositionUpdated += (broker, position) => positions.Add(position);

                manager.Connect();
                var account = WaitFor(accounts, a => true);
                decimal price;
                lock (_server.Market.Mutex)
                    price = (decimal)_server.Market.BySymbol["ACME"].Price;
                var buyLimit = Math.Round(price * 0.8m, 2);

                manager.SubmitOrder(account, "ACME", true, TradeType.Limit, 100, buyLimit);
                var working = WaitFor(updates, o => o.Symbol == "ACME" && o.LimitPrice == buyLimit);
                manager.SubmitOrder(account, "ACME", true, TradeType.Limit, 50, Math.Round(price * 0.5m, 2));
                var other = WaitFor(updates, o => o.Symbol == "ACME" && o.Shares == 50);
                Thread.Sleep(1500);
                Assert.Equal(0, fills.Count);

                SetPrice("ACME", buyLimit * 0.95m);
                var fill = WaitFor(fills, e => e.OrderId == working.OrderId);
                Assert.True(fill.IsBuy);
                Assert.Equal(100m, fill.Shares);
                Assert.True((decimal)fill.Price <= buyLimit);

                manager.CancelOrder(other, TradeOrderSource.Unknown);
                WaitFor(updates, o => o.OrderId == other.OrderId && o.Status == TradeOrderStatus.Cancelled);
                // The broker reports the position in its own message after the fill's, which may
                // come after the cancel's reply.
                WaitFor(positions, p => p.Symbol == "ACME");
                Assert.Equal(100m, robot.GetPosition("ACME", manager, account, "STK").Shares);
                manager.Disconnect();
            }
        }

        /// <summary>
        /// What the broker streams for a working order as it fills: the status, the shares
        /// executed so far and their average price.
        /// </summary>
        private void StreamFill(TradeOrder order, string status, decimal executed, decimal averagePrice)
        {
            var message = QuadaRo.Message("order_response", new QuadaRo.Order
            {
                AccountId = order.Account.Name, OrderNumber = order.BrokerOrderId, OrderId = order.OrderId, LocalOrderId = order.BrokerOrderId,
                Symbol = order.Symbol, Status = status, OrderType = "Limit", TradeAction = "BUY", TimeInForce = "GTC",
                QuantityOrdered = order.Shares, QuantityExecuted = executed, LimitPrice = order.LimitPrice, AverageExecutionPrice = averagePrice,
                CommissionFee = 0, RealizedProfitLoss = 0, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, ExecutedAt = DateTime.UtcNow
            });
            var sessions = (List<Session>)typeof(Server).GetMethod("Sessions", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_server, null);
            foreach (var session in sessions.Where(s => s.UserName == "alice"))
                session.QuadaRoMessage(message);
        }

        [Fact]
        public void PartialFills_EachReportTheSharesAndPriceOfThatFill()
        {
            using (Robot robot = new Robot(_master))
            {
                var brokers = (Dictionary<string, IBroker>)typeof(Robot).GetField("_brokerInterfaces", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(robot);
                var manager = brokers["TSS"];
                var updates = new BlockingCollection<TradeOrder>();
                var fills = new BlockingCollection<TradeExecution>();
                var accounts = new BlockingCollection<Account>();
                manager.OrderUpdated += (broker, order) => updates.Add(order);
                manager.ExecutionReported += (broker, execution, order) => fills.Add(execution);
                manager.AccountReceived += (broker, account) => accounts.Add(account);

                manager.Connect();
                var account = WaitFor(accounts, a => true);
                manager.SubmitOrder(account, "ACME", true, TradeType.Limit, 100, 1m);
                var working = WaitFor(updates, o => o.Symbol == "ACME" && o.LimitPrice == 1m);

                // 40 shares at 10.00, then the other 60 at 10.50: the order's average is 10.30.
                StreamFill(working, "FLP", 40, 10m);
                var first = WaitFor(fills, e => e.OrderId == working.OrderId);
                StreamFill(working, "FLL", 100, 10.3m);
                var second = WaitFor(fills, e => e.OrderId == working.OrderId);
                StreamFill(working, "FLL", 100, 10.3m);
                Thread.Sleep(1500);

                Assert.Equal(40m, first.Shares);
                Assert.Equal(10d, first.Price, 6);
                Assert.Equal(60m, second.Shares);
                Assert.Equal(10.5d, second.Price, 6);
                Assert.Equal(0, fills.Count);
                manager.Disconnect();
            }
        }
    }
}
