using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using CyleNia.Tests.Alerts;
using CyleNia.Tests.Support;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.Lists
{
    [Collection("WinForms")]
    public class CompareCountTests
    {
        // Restored from a layout, the window counts each side's alerts: the bullish strategy
        // matches the stand-in's alerts and its line rises, the bearish one matches none and stays at 0.
        [Fact]
        public void EachSideCountsOnlyItsOwnStrategysAlerts()
        {
            XmlDocument layout = new XmlDocument();
            layout.LoadXml("<WINDOW><SETTINGS BULLISH=\"form=1&amp;WN=Bull\" BEARISH=\"form=1&amp;MinPrice=100000&amp;WN=Bear\" SECONDS=\"1\" /></WINDOW>");
            using (RunningStandIn standIn = new RunningStandIn())
            using (CompareCount form = new CompareCount(standIn.Master))
            {
                form.Restore(layout.DocumentElement, true, false);
                form.Show();
                Chart chart = form.Controls.Find("chart1", true).OfType<Chart>().First();
                // Waits up to the 30 passed to Pump.Until for a bullish point above 0.1; the
                // bearish check then covers whatever points exist and passes if there are none.
                Assert.True(Pump.Until(() => chart.Series["BullFastSeries"].Points.Any(point => point.YValues[0] > 0.1), 30));
                Assert.All(chart.Series["BearFastSeries"].Points, point => Assert.True(point.YValues[0] < 0.001));
            }
        }

        // Several alert batches land in one 60-second interval, then the interval closes. The share
        // bar's running total (point 0 of "High") grows by each batch's own rate as it comes, and
        // after the tick holds the interval's rate once (above its 0.0001 seed): the closed point of
        // the bullish line.
        [Fact]
        public void ShareTotalHoldsEachIntervalsRateOnce()
        {
            XmlDocument layout = new XmlDocument();
            // SECONDS=60 keeps every batch inside one open interval during the wait, which is why
            // the bullish line holds a single point.
            layout.LoadXml("<WINDOW><SETTINGS BULLISH=\"form=1&amp;WN=Bull\" BEARISH=\"form=1&amp;MinPrice=100000&amp;WN=Bear\" SECONDS=\"60\" /></WINDOW>");
            using (RunningStandIn standIn = new RunningStandIn())
            using (CompareCount form = new CompareCount(standIn.Master))
            {
                // The series is read right after Restore and before Show, so the handler below is
                // attached before the first batch arrives.
                form.Restore(layout.DocumentElement, true, false);
                object bullish = typeof(CompareCount).GetField("_bullishSeries", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                // GetField with no binding flags finds only public fields, looked up on the series
                // object's runtime type.
                StreamingAlerts provider = (StreamingAlerts)bullish.GetType().GetField("_dataProvider").GetValue(bullish);
                int liveBatches = 0;
                provider.StreamingAlertsData += (rows, source) =>
                {
                    // Only batches with at least one row not marked HISTORICAL=1 count, so a
                    // history replay alone cannot end the wait. Interlocked here and Volatile.Read
                    // in the wait keep the count consistent across threads.
                    if (rows.Any(row => row.GetAsString("HISTORICAL", "") != "1")) Interlocked.Increment(ref liveBatches);
                };
                form.Show();
                Chart chart = form.Controls.Find("chart1", true).OfType<Chart>().First();
                Assert.True(Pump.Until(() => Volatile.Read(ref liveBatches) >= 2, 30));
                Series bullFast = chart.Series["BullFastSeries"];
                Assert.Single(bullFast.Points);
                Assert.True(bullFast.Points[0].YValues[0] > 0);
                // High starts at the 0.0001 seed, so it must equal seed plus the open point, to 9
                // decimals: a point of 0.5 gives 0.5001.
                Assert.Equal(0.0001 + bullFast.Points[0].YValues[0], chart.Series["High"].Points[0].YValues[0], 9);

                // The timer handler is invoked directly with a null sender, closing the interval
                // without waiting 60 seconds.
                typeof(CompareCount).GetMethod("timer1_Tick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
                // Still one point after the tick, and the total still equals seed plus that point:
                // the closed interval's rate is held once, not added a second time.
                Assert.Single(bullFast.Points);
                Assert.Equal(0.0001 + bullFast.Points[0].YValues[0], chart.Series["High"].Points[0].YValues[0], 9);
                // The bearish side is checked the same way against the Low bar.
                Assert.Equal(0.0001 + chart.Series["BearFastSeries"].Points[0].YValues[0], chart.Series["Low"].Points[0].YValues[0], 9);
            }
        }

        /// <summary>
        /// Fetches a menu item by its private field name, so lookups do not depend on the item's
        /// displayed text.
        /// </summary>
        private static ToolStripMenuItem Item(CompareCount form, string name)
        {
            return (ToolStripMenuItem)typeof(CompareCount).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        // With phrases other than the designer's English texts, clicking a display mode still
        // checks that mode alone.
        [Fact]
        public void DisplayModeSwitchesWhateverThePhrasesSay()
        {
            ShippedSettings.With(() =>
            {
                // The phrases are replaced before the window is built, so its menu items carry the
                // non-English texts.
                XmlNode phrases = GuiEnvironment.XmlConfig[0].SelectSingleNode("COMPARE_COUNT/PHRASES");
                phrases.SelectSingleNode("SHOW_POINTS").Attributes["TEXT"].Value = "Punkte";
                phrases.SelectSingleNode("SHOW_PERCENT").Attributes["TEXT"].Value = "Prozent";
                phrases.SelectSingleNode("SHOW_BOTH").Attributes["TEXT"].Value = "Beides";
                using (RunningStandIn standIn = new RunningStandIn())
                using (CompareCount form = new CompareCount(standIn.Master))
                {
                    string[] modes = { "showPointsToolStripMenuItem", "showPercentToolStripMenuItem", "showBothToolStripMenuItem" };
                    // Each click should check exactly the clicked mode; the expected arrays follow
                    // the order of modes.
                    Item(form, modes[1]).PerformClick();
                    Assert.Equal(new[] { false, true, false }, modes.Select(name => Item(form, name).Checked));
                    Item(form, modes[2]).PerformClick();
                    Assert.Equal(new[] { false, false, true }, modes.Select(name => Item(form, name).Checked));
                }
            });
        }
    }
}
