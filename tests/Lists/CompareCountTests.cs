using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using CyleNia.Tests.Alerts;
using CyleNia.TIProGUI;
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
                Assert.True(Pump.Until(() => chart.Series["BullFastSeries"].Points.Any(point => point.YValues[0] > 0.1), 30));
                Assert.All(chart.Series["BearFastSeries"].Points, point => Assert.True(point.YValues[0] < 0.001));
            }
        }
    }
}
