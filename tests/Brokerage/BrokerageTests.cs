using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.IO;
using System.Windows.Forms;
using CyleNia.Extensions;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.Tests.DataModel;
using EvvoTia;
using Xunit;

namespace CyleNia.Tests.Brokerage
{
    /// <summary>
    /// A broker plug-in as the Robot finds it: a public static GetBrokerExtensions(object). It
    /// answers only the test's own program, so a real Robot loading this DLL gets nothing.
    /// </summary>
    public static class TestBrokerPlugIn
    {
        public static readonly object TestProgram = new object();

        public static IList<object> GetBrokerExtensions(object robotProgram)
        {
            if (robotProgram != TestProgram)
                return new List<object>();
            return new List<object> { PaperManager.GetBrokerExtensions(robotProgram).Single(), "not a broker" };
        }
    }

    /// <summary>
    /// Brokerage Plus orders as the simulated broker (PAP) places them. The rows are the ones
    /// RobotInit.ChartTradeInitiated makes from a chart click: ENTRY_ORDER_TYPE "STP" with
    /// EntryStopPrice for a buy above the last price, "LMT" with EntryLimitPrice below it.
    /// </summary>
    public class BrokerageTests
    {
        /// <summary>
        /// The main program as RobotInit.MainInit uses it, over the test's server.
        /// </summary>
        private class TestMainProgram : IMainProgram
        {
            private readonly FakeServer _server;
            public TestMainProgram(FakeServer server) { _server = server; }
            public ToolStripMenuItem AddToToolsMenu(string text, Action action) { return new ToolStripMenuItem(text); }
            public ToolStripItem AddToRealToolsMenu(string text, Action action) { return new ToolStripMenuItem(text); }
            public void AddPanelToToolBar(Action showBrokerage, Action connectSimulated) { }
            public void AddMonitorControl(Control control) { }
            public string AppNameInternal { get { return "test"; } }
            public IConnectionMaster ConnectionMaster { get { return _server; } }
            public string MainDockPanelName { get { return ""; } }
            public string MainDockPanelTitle { get { return ""; } }
        }

        /// <summary>
        /// The extension is started once, as the program does (its layout rules register once).
        /// </summary>
        private static readonly Lazy<FakeServer> ExtensionServer = new Lazy<FakeServer>(() =>
        {
            FakeServer server = new FakeServer(m => null);
            ((IMainInit)RobotInit.GetExtensions(new TestMainProgram(server)).Single()).MainInit();
            return server;
        });

        /// <summary>
        /// Brokerage Plus open and connected to simulated trading (PAP), with the user's
        /// strategies read from its settings, and the extension's hooks set in GuiEnvironment.
        /// Each order the broker creates is added to orders.
        /// </summary>
        private static void WithConnectedRobot(IEnumerable<TradingStrategy> strategies, List<TradeOrder> orders, Action<Robot> test)
        {
            string oldDataDirectory = GuiEnvironment.DataDirectory;
            string dataDirectory = Path.Combine(Path.GetTempPath(), "robot-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataDirectory);
            try
            {
                GuiEnvironment.DataDirectory = dataDirectory;
                RobotSettings settings = RobotSettings.Load(Path.Combine(dataDirectory, RobotSettings.FILENAME));
                settings.Strategies.AddRange(strategies);
                settings.Save();
                FakeServer server = ExtensionServer.Value;
                using (Robot robot = new Robot(server))
                {
                    robot.Show();
                    robot.ConnectToSimulatedTrading();
                    IBroker paper = robot.GetBroker(PaperManager.ACCOUNT_NAME);
                    paper.OrderCreated += (broker, order) => orders.Add(order);
                    test(robot);
                }
            }
            finally
            {
                GuiEnvironment.DataDirectory = oldDataDirectory;
                Directory.Delete(dataDirectory, true);
            }
        }

        [Fact]
        public void ChartClickAboveTheLastPriceIsAStopAndBelowItALimit()
        {
            var orders = new List<TradeOrder>();
            TradingStrategy chartBuy = new TradingStrategy { Name = "Chart Buy", Long = true, ChartLongStrategy = true, AccountName = PaperManager.ACCOUNT_NAME };
            WithConnectedRobot(new[] { chartBuy }, orders, robot =>
            {
                // Last 10.00: a click at 10.25 is a breakout stop, one at 9.80 a resting limit.
                GuiEnvironment.ChartTradeInitiated("ABC", 10.25, 10.00, true, null, null, null);
                GuiEnvironment.ChartTradeInitiated("XYZ", 9.80, 10.00, true, null, null, null);
            });

            Assert.Equal(2, orders.Count);
            Assert.Equal(TradeType.Stop, orders[0].TradeType);
            Assert.Equal(10.25m, orders[0].StopPrice);
            Assert.Equal(TradeType.Limit, orders[1].TradeType);
            Assert.Equal(9.80m, orders[1].LimitPrice);
            Assert.All(orders, o => Assert.True(o.Buy && o.IsEntryOrder == true));
        }

        [Fact]
        public void TradeSymbolFromAnAlertMenuGoesThroughTheStrategyToAnOrder()
        {
            var orders = new List<TradeOrder>();
            TradingStrategy breakout = new TradingStrategy { Name = "Breakout", Long = true, AccountName = PaperManager.ACCOUNT_NAME, TradeEntryType = TradeEntryType.Market };
            WithConnectedRobot(new[] { breakout }, orders, robot =>
            {
                // As AlertForm's context menu does for the row under the mouse.
                ContextMenuStrip menu = new ContextMenuStrip();
                RowData alertRow = new RowData();
                alertRow.Data["SYMBOL"] = "ABC";
                alertRow.Data["c_Price"] = 10.0;
                GuiEnvironment.RobotStrategyMenuCode(menu, "ABC", "ALERTS", alertRow);

                ToolStripMenuItem trade = (ToolStripMenuItem)menu.Items[0];
                Assert.Equal("Trade ABC", trade.Text);
                ToolStripItem buy = trade.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "BUY using Breakout");
                Assert.True(buy.Enabled);
                buy.PerformClick();
                Application.DoEvents();
            });

            TradeOrder order = Assert.Single(orders);
            Assert.Equal("ABC", order.Symbol);
            Assert.True(order.Buy);
            Assert.Equal("Breakout", order.TradingStrategy.Name);
        }

        [Fact]
        public void ABracketOrderCarriesItsStopAndTargetAndOneExitCancelsTheOther()
        {
            var orders = new List<TradeOrder>();
            WithConnectedRobot(new TradingStrategy[0], orders, robot =>
            {
                // A bracket order from a chart's order line, sent without confirming.
                GuiEnvironment.ChartBracketOrderTradeInitiated(new ChartBracketOrderEntryModel
                {
                    Symbol = "XYZ", IsBuy = true, OrderType = "limit", Tif = "day", Price = 20.00, AutoSend = true,
                    AccountName = PaperManager.ACCOUNT_NAME, QuoteType = "shares", QuoteQuantity = 100,
                    StopLossStopPrice = 19.50, TargetOrderPrice = 21.00
                });
                Assert.Single(orders);

                PaperManager paper = (PaperManager)robot.GetBroker(PaperManager.ACCOUNT_NAME);
                paper.InstrumentUpdate(new Instrument("XYZ") { Last = 19.95m });
                TradeOrder stop = orders.Single(o => o.TradeType == TradeType.Stop);
                TradeOrder target = orders.Single(o => o.TradeType == TradeType.Limit && o.IsEntryOrder != true);
                Assert.Equal(19.50m, stop.StopPrice);
                Assert.Equal(21.00m, target.LimitPrice);
                Assert.False(stop.Buy);
                Assert.Same(stop.OcaGroup, target.OcaGroup);

                paper.InstrumentUpdate(new Instrument("XYZ") { Last = 21.05m });
                Assert.Equal(TradeOrderStatus.Filled, target.Status);
                Assert.Equal(TradeOrderStatus.Cancelled, stop.Status);
            });
        }

        // The bracket popup's price boxes take digits and a point; where the decimal mark is a
        // comma, "19.5" is still 19.5, not 195.
        [Fact]
        public void TheBracketPopupReadsPointPricesInACommaCulture()
        {
            var saved = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                using (var control = new CyleNia.TIProGUI.OrderEntry.BracketOrderControl(System.Drawing.Color.Gray, System.Drawing.Color.White))
                {
                    decimal stop = 0, limit = 0, target = 0;
                    control.HidePopupAction = (addStop, stopType, s, l, addTarget, targetType, t) => { stop = s; limit = l; target = t; };
                    Func<string, TextBox> box = name => (TextBox)control.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(control);
                    box("txtStopPrice").Text = "19.5";
                    box("txtLimitPrice").Text = "19.25";
                    box("txtTargetOrderPrice").Text = "21.75";
                    control.GetType().GetMethod("btnApply_Click", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { null, EventArgs.Empty });
                    Assert.Equal(19.5m, stop);
                    Assert.Equal(19.25m, limit);
                    Assert.Equal(21.75m, target);
                }
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = saved;
            }
        }

        [Fact]
        public void TheLoaderHandsTheProgramToEachPlugInsGetBrokerExtensions()
        {
            List<object> found = Robot.GetBrokerExtensions(typeof(BrokerageTests).Assembly, TestBrokerPlugIn.TestProgram);
            Assert.Contains("not a broker", found);
            Assert.Contains(found.OfType<IBroker>(), b => b.InternalCode() == "PAP");
            Assert.DoesNotContain("not a broker", Robot.GetBrokerExtensions(typeof(BrokerageTests).Assembly, new object()));
        }

        [Fact]
        public void AnAlertForASymbolTheAccountHoldsIsRefusedAndReleased()
        {
            Account account = new Account { Name = "A1" };
            TradingStrategy strategy = new TradingStrategy { Account = account };
            RowData rowData = new RowData();
            rowData.Data["SYMBOL"] = "ABC";
            rowData.Data["c_Price"] = 10.0;
            var held = new List<Position> { new Position { Account = account, Instrument = new Instrument("ABC"), Shares = 100 } };

            TradeDecision refused = BrokerManager.ShouldTakeTrade(rowData, strategy, held);
            Assert.False(refused.TakeTrade);
            Assert.Equal(TradeDecisionReason.ExistingPosition, refused.ReasonCode);
            // A refusal with a reason code releases the symbol, as Robot.ProcessAlertReceived does.
            strategy.OrdersBeingSent.Remove(new Instrument("ABC"));

            TradeDecision taken = BrokerManager.ShouldTakeTrade(rowData, strategy, new List<Position>());
            Assert.True(taken.TakeTrade);
            // While its orders are being sent, a second alert for the symbol is refused without a
            // reason code, so the Robot keeps the in-flight mark.
            TradeDecision duplicate = BrokerManager.ShouldTakeTrade(rowData, strategy, new List<Position>());
            Assert.False(duplicate.TakeTrade);
            Assert.Equal(TradeDecisionReason.Undefined, duplicate.ReasonCode);
        }

        [Fact]
        public void TheYesterdayCloseReplyTakesTheLastCloseBeforeToday()
        {
            // One reply of the "candles_command"/"make_and_show" request: the daily candles as CSV
            // inside the reply element. Today's row is skipped, so the close is the day before.
            long earlier = DateTime.UtcNow.Date.AddDays(-2).AddHours(12).ToTimeT();
            long today = DateTime.UtcNow.Date.AddHours(12).ToTimeT();
            string reply = "<API type=\"result\" symbol=\"ABC\">START,CLOSE,adjCLOSE\n" +
                earlier + ",12.34,12.34\n" + today + ",13.00,13.00\n</API>";
            using (Robot robot = new Robot(new FakeServer(m => null)))
            {
                typeof(Robot).GetMethod("GetYesterdayCloseResponse", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(robot, new object[] { Encoding.UTF8.GetBytes(reply), null });
                Instrument abc = robot.GetInstrument("ABC", "STK");
                Assert.Equal(12.34m, abc.YesterdayClose);
                // With no quote yet, the close stands in for the last price.
                Assert.Equal(12.34m, abc.Last);
            }
        }
    }
}
