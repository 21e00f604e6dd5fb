/*
 * Converts a classic layout with one chart, one Brokerage Plus window and one window that has no
 * v2 form. The chart is rewritten in place as a v2 chart. The other two stay unchanged, and the
 * report records why each was kept.
 */
using System.Xml;
using CyleNia.TIProGUI.LayoutConversion;
using Xunit;

namespace CyleNia.Tests.V2Shell
{
    public class LayoutConversionTests
    {
        // A classic layout file: a chart, a Brokerage Plus window and a window with no v2 form.
        private const string CLASSIC =
            "<LAYOUT>" +
            "<WINDOW FORM_TYPE=\"CHART\" SYMBOL=\"ACME\" TIMEFRAME=\"FiveMinute\" SHOW_PREMARKET=\"True\" SYMBOL_LINKING=\"False\">" +
            "<BASE LinkChannel=\"Green\" Visible=\"True\" /><INDICATORS><I DISPLAY_NAME=\"RSI\"><PARAMETERS><P VALUE=\"14\" /></PARAMETERS></I></INDICATORS></WINDOW>" +
            "<WINDOW FORM_TYPE=\"TRADING_STRATEGY_GRID\" />" +
            "<WINDOW FORM_TYPE=\"NEWS_WINDOW\" />" +
            "</LAYOUT>";

        [Fact]
        public void AClassicChartBecomesAV2ChartInPlaceAndTheOthersAreKeptWithAReason()
        {
            XmlDocument layout = new XmlDocument();
            layout.LoadXml(CLASSIC);

            // Convert changes the passed element itself, which is why the assertions read layout
            // afterwards.
            LayoutConversionReport report = LayoutV2Converter.Convert(layout.DocumentElement, "test");

            Assert.Null(report.Failure);
            Assert.Equal(1, report.Converted);
            Assert.Equal(2, report.KeptThatCouldHaveChanged);
            // The converted chart keeps its place as the first child.
            XmlElement chart = (XmlElement)layout.DocumentElement.ChildNodes[0];
            Assert.Equal("CHART_WINDOW_V2", chart.GetAttribute("FORM_TYPE"));
            Assert.Equal("ACME", chart.GetAttribute("SYMBOL"));
            // The FiveMinute timeframe becomes MINUTES="5".
            Assert.Equal("5", chart.GetAttribute("MINUTES"));
            Assert.Equal("True", chart.GetAttribute("EXTENDED"));
            // SHOW_PREMARKET maps to EXTENDED. The classic window has no post-market setting, so
            // POST_MARKET is "False".
            Assert.Equal("False", chart.GetAttribute("POST_MARKET"));
            Assert.Equal("Green", chart.GetAttribute("LINK_CHANNEL"));
            // The channel comes from BASE's LinkChannel and the enabled flag from SYMBOL_LINKING.
            Assert.Equal("False", chart.GetAttribute("LINK_ENABLED"));
            Assert.NotNull(chart["BASE"]);
            // The RSI indicator is not carried over; the report notes it by name and parameter
            // value.
            Assert.Contains(report.Windows[0].LeftBehind, note => note.Contains("RSI 14"));

            // Both kept windows are counted in KeptThatCouldHaveChanged (2), but with different
            // reasons.
            Assert.Equal(WindowOutcomeKind.KeptOnPurpose, report.Windows[1].Kind);
            Assert.Equal(WindowOutcomeKind.KeptNoCounterpart, report.Windows[2].Kind);
        }
    }
}
