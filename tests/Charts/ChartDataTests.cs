using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CefSharp.WinForms;
using CyleNia.Tests.Alerts;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProGUI.ChartV2.Indicators;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using Xunit;
using ClassicChart = CyleNia.TIProGUI.Charts;

namespace CyleNia.Tests.Charts
{
    // WinForms under Mono is not safe from parallel test threads: these run one at a time.
    [Collection("WinForms")]
    public class ChartDataTests
    {
        // Daily bars asked of the stand-in come back oldest first, the last being today's.
        [Fact]
        public void BarsRequestedForASymbolArriveOldestFirst()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (ServerChartDataSource source = new ServerChartDataSource(standIn.Master, null))
            {
                BarsResult result = null;
                source.RequestBars(new BarsRequest { Symbol = "ACME", Minutes = 0, RowCount = 3 }, done => result = done);
                Assert.NotNull(RunningStandIn.Wait(() => result));
                Assert.False(result.Failed);
                List<ChartBar> bars = result.Bars;
                Assert.Equal(3, bars.Count);
                Assert.True(bars[0].TimeT < bars[1].TimeT && bars[1].TimeT < bars[2].TimeT);
                // The data file's last two days, 2026-12-10 and 2026-12-11.
                Assert.Equal(78.47, bars[0].Close);
                Assert.Equal(78.52, bars[1].Close);
            }
        }

        // A trade inside a bar's span belongs to that bar; one at its end opens the next one.
        [Fact]
        public void ATradeAtTheBarsEndOpensTheNextBar()
        {
            DateTime day = new DateTime(2026, 12, 10);
            ChartBarTimeBoundaryResult inside = RealTimeTradeHelper.GetChartBarTimeBoundary(day.Add(new TimeSpan(10, 49, 59)), ChartTimeframe.FiveMinute);
            ChartBarTimeBoundaryResult next = RealTimeTradeHelper.GetChartBarTimeBoundary(day.Add(new TimeSpan(10, 50, 0)), ChartTimeframe.FiveMinute);
            Assert.Equal(day.Add(new TimeSpan(10, 45, 0)), inside.Start);
            Assert.Equal(inside.End, next.Start);
            Assert.Equal(day.Add(new TimeSpan(10, 55, 0)), next.End);
            // 2026-12-10 is a Thursday: its week starts on Monday the 7th.
            Assert.Equal(new DateTime(2026, 12, 7), RealTimeTradeHelper.GetChartBarTimeBoundary(day.AddHours(15), ChartTimeframe.Weekly).Start);
            Assert.False(RealTimeTradeHelper.ShouldUpdateOrCreateNewBar(ChartTimeframe.Unspecified));
        }

        // The script the browser chart gets for a live trade carries the bar's values and calls
        // the page's update function; without a PnP bar nothing is sent for it.
        [Fact]
        public void TheBridgeScriptForABarUpdateCarriesTheBarsValues()
        {
            using (ChromiumWebBrowser browser = new ChromiumWebBrowser("about:blank"))
            {
                ChartJSBridgeExecuteScript bridge = new ChartJSBridgeExecuteScript(browser, null, null);
                bridge.ExecuteChartUpdateRealTimeTradeAndPnP(new UpdateRealTimeTradeDataViewModel
                {
                    ShouldCreateNewBar = true,
                    Open = 12.5,
                    High = 12.75,
                    Low = 12.25,
                    Close = 12.5,
                    Symbol = "ACME",
                    Start = new DateTime(2026, 12, 10, 10, 50, 0),
                    End = new DateTime(2026, 12, 10, 10, 55, 0),
                    XValue = 41
                }, null);
                // The stand-in runs a script once its page has loaded, which it does with its window.
                Assert.NotEqual(IntPtr.Zero, browser.Handle);

                string script = browser.ExecutedScripts.Single();
                foreach (string part in new[] { "shouldCreateNewBar:true", "high:12.75", "low:12.25", "open:12.5", "close:12.5", "symbol:'ACME'", "xValue:41", "window.updateRealtimeData(updateRealTimeTradeData)" })
                    Assert.Contains(part, script);
                Assert.DoesNotContain("updatePnPRealtimeData", script);
            }
        }

        // A period of 1500 goes into the column name and the formula asked of the server as plain
        // digits, with no thousands comma to split the formula's arguments.
        [Fact]
        public void AnIndicatorsLargePeriodReachesItsFormulaAsPlainDigits()
        {
            IndicatorDef def = new IndicatorDef { ReferenceName = "SMA [Length]", Formula = "average([Length], 1, \"CLOSE\", 1)" };
            def.Params.Add(new IndicatorParam { RefId = "Length", Default = 1500, Max = 5000 });
            IndicatorSeries series = IndicatorInstance.Create(def).Series().Single();
            Assert.Equal("SMA 1500", series.Column);
            Assert.Equal("average(1500, 1, \"CLOSE\", 1)", series.Formula);
        }

        // Bars that come back as a header and no rows (a symbol with no history for the
        // timeframe yet) still finish the chart's setup: it counts as drawn.
        [Fact]
        public void ABodyWithAHeaderAndNoBarsStillFinishesTheChartsSetup()
        {
            using (RunningStandIn standIn = new RunningStandIn())
            using (ClassicChart chart = new ClassicChart(standIn.Master))
            {
                chart.Show();
                chart.UpdateChart("START,END,OPEN,HIGH,LOW,CLOSE,VOLUME\n", "ACME");
                Assert.True((bool)typeof(ClassicChart).GetField("_chartDrawn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(chart));
            }
        }

        // A broker's rejection text with an apostrophe reaches the page as one whole string.
        [Fact]
        public void AnOrderRejectionWithAnApostropheReachesThePageWhole()
        {
            using (ChromiumWebBrowser browser = new ChromiumWebBrowser("about:blank"))
            {
                ChartJSBridgeExecuteScript bridge = new ChartJSBridgeExecuteScript(browser, null, null);
                bridge.ExecuteOrderRejectionMessage("Order rejected: can't short ACME");
                // The stand-in runs a script once its page has loaded, which it does with its window.
                Assert.NotEqual(IntPtr.Zero, browser.Handle);

                Assert.StartsWith("var messageData = \"Order rejected: can't short ACME\";", browser.ExecutedScripts.Single());
            }
        }
    }
}
