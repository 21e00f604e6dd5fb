using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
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
        private static PaperManager ConnectedPaper(out Account account, List<TradeOrder> orders)
        {
            PaperManager paper = (PaperManager)PaperManager.GetBrokerExtensions(null).Single();
            Account received = null;
            paper.AccountReceived += (broker, a) => received = a;
            paper.OrderCreated += (broker, order) => orders.Add(order);
            paper.Connect();
            account = received;
            return paper;
        }

        private static RowData ChartClickRow(string symbol, double orderPrice, double lastPrice)
        {
            RowData rowData = new RowData();
            rowData.Data["SYMBOL"] = symbol;
            rowData.Data["c_Price"] = lastPrice;
            rowData.Data["MANUALLY_INITIATED"] = "1";
            if (orderPrice > lastPrice)
            {
                rowData.Data["ENTRY_ORDER_TYPE"] = "STP";
                rowData.Data["EntryStopPrice"] = orderPrice;
            }
            else
            {
                rowData.Data["ENTRY_ORDER_TYPE"] = "LMT";
                rowData.Data["EntryLimitPrice"] = orderPrice;
            }
            return rowData;
        }

        [Fact]
        public void ChartClickAboveTheLastPriceIsAStopAndBelowItALimit()
        {
            var orders = new List<TradeOrder>();
            PaperManager paper = ConnectedPaper(out Account account, orders);
            TradingStrategy chartBuy = new TradingStrategy { Name = "Chart Buy", Long = true, ChartLongStrategy = true };

            paper.SubmitOrders(account, new Instrument("ABC"), ChartClickRow("ABC", 10.25, 10.00), chartBuy);
            paper.SubmitOrders(account, new Instrument("ABC"), ChartClickRow("ABC", 9.80, 10.00), chartBuy);

            Assert.Equal(2, orders.Count);
            Assert.Equal(TradeType.Stop, orders[0].TradeType);
            Assert.Equal(10.25m, orders[0].StopPrice);
            Assert.Equal(TradeType.Limit, orders[1].TradeType);
            Assert.Equal(9.80m, orders[1].LimitPrice);
            Assert.All(orders, o => Assert.True(o.Buy && o.IsEntryOrder == true));
        }

        [Fact]
        public void ABracketOrderCarriesItsStopAndTargetAndOneExitCancelsTheOther()
        {
            var orders = new List<TradeOrder>();
            PaperManager paper = ConnectedPaper(out Account account, orders);
            OrderEntryModel model = OrderEntryModel.CreateFrom(new ChartBracketOrderEntryModel
            {
                Symbol = "XYZ", IsBuy = true, OrderType = "limit", Tif = "day", Price = 20.00,
                QuoteType = "shares", QuoteQuantity = 100, StopLossStopPrice = 19.50, TargetOrderPrice = 21.00
            }, null, account);
            Assert.Equal(19.50m, model.StopLossPrice);
            Assert.Equal(21.00m, model.TargetPrice);

            // The Robot trades a model with exits as a strategy whose stop and target are prices.
            TradingStrategy strategy = new TradingStrategy
            {
                Long = true, TradeEntryType = TradeEntryType.Limit,
                StopLossType = TradeStopLossType.Price, StopLossOffset = model.StopLossPrice.Value,
                TargetType = TradeStopLossType.Price, TargetOffset = model.TargetPrice.Value
            };
            RowData rowData = new RowData();
            rowData.Data["SYMBOL"] = "XYZ";
            rowData.Data["TradeDirection"] = "1";
            rowData.Data["EntryLimitPrice"] = model.Price.Value;
            rowData.Data["TotalShares"] = model.Shares.Value;
            paper.SubmitOrders(account, new Instrument("XYZ"), rowData, strategy);
            Assert.Single(orders);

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
