using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio;
using DataServerStandIn;
using EvvoTia;
using Newtonsoft.Json.Linq;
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
            // Port 0 lets the system choose a free port; the listener is stopped at once so the
            // server can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _server = new Server(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataServerData", "market.xml"), _state);
            _server.Start();
            _master = new ConnectionMaster(new TcpIpConnection("127.0.0.1", port));
            // The handler is attached before the credentials are set, so the Good status is seen
            // whenever the login completes; the constructor fails if it doesn't come within 10
            // seconds.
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
            // Any error while deleting the state folder is swallowed, so cleanup never fails the
            // test.
            try { Directory.Delete(_state, true); } catch { }
        }

        /// <summary>
        /// Takes items in arrival order and drops each one that doesn't match. The 15-second limit
        /// applies to each next item, not to the whole wait, so a steady stream of unwanted items
        /// can keep it waiting longer; a 15-second gap throws TimeoutException.
        /// </summary>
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

        /// <summary>
        /// The Robot's QuadaRo manager, connected, with what it reports collected.
        /// </summary>
        private sealed class Watched
        {
            public IBroker Manager;
            public Account Account;
            /// <summary>
            /// Filled from the manager's event handlers, which may run on other threads; blocking
            /// collections let the test wait on them.
            /// </summary>
            public readonly BlockingCollection<TradeOrder> Updates = new BlockingCollection<TradeOrder>();
            public readonly BlockingCollection<TradeExecution> Fills = new BlockingCollection<TradeExecution>();
            public readonly BlockingCollection<Position> Positions = new BlockingCollection<Position>();
        }

        private static Watched Connect(Robot robot)
        {
            // The manager is stored under "TSS" in the Robot's private _brokerInterfaces table.
            var brokers = (Dictionary<string, IBroker>)typeof(Robot).GetField("_brokerInterfaces", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(robot);
            var watched = new Watched { Manager = brokers["TSS"] };
            var accounts = new BlockingCollection<Account>();
            // All handlers go on before Connect so nothing reported while connecting is lost.
            watched.Manager.OrderUpdated += (broker, order) => watched.Updates.Add(order);
            watched.Manager.ExecutionReported += (broker, execution, order) => watched.Fills.Add(execution);
            watched.Manager.AccountReceived += (broker, account) => accounts.Add(account);
            watched.Manager.PositionUpdated += (broker, position) => watched.Positions.Add(position);
            watched.Manager.Connect();
            watched.Account = WaitFor(accounts, a => true);
            return watched;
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
                var watched = Connect(robot);
                decimal price;
                lock (_server.Market.Mutex)
                    price = (decimal)_server.Market.BySymbol["ACME"].Price;
                // With ACME at 50.00 the first limit is 40.00 and the second 25.00, both below the
                // price, so neither should fill during the pause. Moving the price to 38.00 (40.00
                // × 0.95) crosses only the first.
                var buyLimit = Math.Round(price * 0.8m, 2);

                watched.Manager.SubmitOrder(watched.Account, "ACME", true, TradeType.Limit, 100, buyLimit);
                var working = WaitFor(watched.Updates, o => o.Symbol == "ACME" && o.LimitPrice == buyLimit);
                watched.Manager.SubmitOrder(watched.Account, "ACME", true, TradeType.Limit, 50, Math.Round(price * 0.5m, 2));
                // The second order is told apart by its 50 shares.
                var other = WaitFor(watched.Updates, o => o.Symbol == "ACME" && o.Shares == 50);
                Thread.Sleep(1500);
                Assert.Equal(0, watched.Fills.Count);

                SetPrice("ACME", buyLimit * 0.95m);
                var fill = WaitFor(watched.Fills, e => e.OrderId == working.OrderId);
                Assert.True(fill.IsBuy);
                Assert.Equal(100m, fill.Shares);
                Assert.True((decimal)fill.Price <= buyLimit);

                watched.Manager.CancelOrder(other, TradeOrderSource.Unknown);
                WaitFor(watched.Updates, o => o.OrderId == other.OrderId && o.Status == TradeOrderStatus.Cancelled);
                // The broker reports the position in its own message after the fill's, which may
                // come after the cancel's reply.
                WaitFor(watched.Positions, p => p.Symbol == "ACME");
                // One fill of 100 shares and a cancelled order leave a position of exactly 100.
                Assert.Equal(100m, robot.GetPosition("ACME", watched.Manager, watched.Account, "STK").Shares);
                watched.Manager.Disconnect();
            }
        }

        [Fact]
        public void StrategyAndManualOrders_SendAFractionalSizeAsItIs()
        {
            using (Robot robot = new Robot(_master))
            {
                var watched = Connect(robot);
                RowData rowData = new RowData();
                rowData.Data["SYMBOL"] = "ACME";
                // A fractional total size is given to the strategy path through SubmitOrders.
                rowData.Data["TotalShares"] = 0.5;
                TradingStrategy strategy = new TradingStrategy { Name = "Half", Long = true, Account = watched.Account };

                watched.Manager.SubmitOrders(watched.Account, new Instrument("ACME"), rowData, strategy);
                WaitFor(watched.Updates, o => o.Symbol == "ACME");

                var sent = JObject.Parse(_server.QuadaRo.Portfolio("alice"))["Data"][0]["BrokerOrders"];
                Assert.Equal(0.5m, (decimal)Assert.Single(sent)["QuantityOrdered"]);

                // A manual market order must keep the fractional size as well.
                watched.Manager.SubmitOrder(watched.Account, "KITE", true, TradeType.Market, 0.5m);
                Assert.Equal(0.5m, WaitFor(watched.Updates, o => o.Symbol == "KITE").Shares);
                watched.Manager.Disconnect();
            }
        }

        /// <summary>
        /// What the broker streams for a working order as it fills: the status, the shares
        /// executed so far and their average price.
        /// </summary>
        private void StreamFill(TradeOrder order, string status, decimal executed, decimal averagePrice)
        {
            // The message carries cumulative figures (shares executed so far and their average
            // price), so the manager has to work out each fill's own shares and price.
            var message = QuadaRo.Message("order_response", new QuadaRo.Order
            {
                AccountId = order.Account.Name, OrderNumber = order.BrokerOrderId, OrderId = order.OrderId, LocalOrderId = order.BrokerOrderId,
                Symbol = order.Symbol, Status = status, OrderType = "Limit", TradeAction = "BUY", TimeInForce = "GTC",
                QuantityOrdered = order.Shares, QuantityExecuted = executed, LimitPrice = order.LimitPrice, AverageExecutionPrice = averagePrice,
                CommissionFee = 0, RealizedProfitLoss = 0, CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow, ExecutedAt = DateTime.UtcNow
            });
            // Every session logged in as alice gets the message, as if the broker had streamed it.
            var sessions = (List<Session>)typeof(Server).GetMethod("Sessions", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_server, null);
            foreach (var session in sessions.Where(s => s.UserName == "alice"))
                session.QuadaRoMessage(message);
        }

        [Fact]
        public void PartialFills_EachReportTheSharesAndPriceOfThatFill()
        {
            using (Robot robot = new Robot(_master))
            {
                var watched = Connect(robot);
                // The 1.00 limit marks this order apart in the updates.
                watched.Manager.SubmitOrder(watched.Account, "ACME", true, TradeType.Limit, 100, 1m);
                var working = WaitFor(watched.Updates, o => o.Symbol == "ACME" && o.LimitPrice == 1m);

                // 40 shares at 10.00, then the other 60 at 10.50: the order's average is 10.30.
                StreamFill(working, "FLP", 40, 10m);
                var first = WaitFor(watched.Fills, e => e.OrderId == working.OrderId);
                // Cumulative 100 shares at 10.30 after 40 at 10.00 means this fill is 60 shares at
                // (1030 − 400) / 60 = 10.50.
                StreamFill(working, "FLL", 100, 10.3m);
                var second = WaitFor(watched.Fills, e => e.OrderId == working.OrderId);
                // Repeating the last message adds no shares, so no further fill may be reported.
                StreamFill(working, "FLL", 100, 10.3m);
                Thread.Sleep(1500);

                Assert.Equal(40m, first.Shares);
                Assert.Equal(10d, first.Price, 6);
                Assert.Equal(60m, second.Shares);
                Assert.Equal(10.5d, second.Price, 6);
                // Both expected fills were taken from the collection, so anything left is an extra
                // fill.
                Assert.Equal(0, watched.Fills.Count);
                watched.Manager.Disconnect();
            }
        }
    }
}
