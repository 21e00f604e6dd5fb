/*
 * Tests XmlHelper's reads and writes. A list of nodes is searched in priority order. Reads on null
 * nodes or bad values give the default. Written values read back in the server's text format.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using CyleNia.XML;
using Xunit;

namespace CyleNia.Tests.Support
{
    public class XmlHelperTests
    {
        /// <summary>
        /// Returns the root element, so lookups start at its children.
        /// </summary>
        private static XmlNode Parse(string xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(xml);
            return document.DocumentElement;
        }

        [Fact]
        public void CascadeTakesTheFirstNodeThatHasTheValue()
        {
            // The user's settings sit before the program's defaults.
            List<XmlNode> settings = new List<XmlNode>
            {
                Parse("<CONFIG><CHART COLOR=\"-16776961\"/></CONFIG>"),
                Parse("<CONFIG><CHART COLOR=\"-65536\" BARS=\"20\"/><ONLY_HERE/></CONFIG>"),
            };
            // Node on a list gathers the matching child from each source in order, and Property
            // takes the first that has the attribute.
            List<XmlNode> chart = XmlHelper.Node(settings, "CHART");

            // Worked through: COLOR comes from the first source (-16776961), BARS exists only in
            // the second (20), and MISSING is in neither, so the default 5 is used.
            Assert.Equal(Color.FromArgb(-16776961), chart.Property("COLOR", XmlHelper.InvalidColor));
            Assert.Equal(20, chart.Property("BARS", 5));
            Assert.Equal(5, chart.Property("MISSING", 5));
            // The first source has no ONLY_HERE, so only the second source's node is returned.
            Assert.Single(XmlHelper.Node(settings, "ONLY_HERE"));
        }

        [Fact]
        public void MissingNodesAndBadValuesGiveTheDefault()
        {
            // Node on null returns null, so chained lookups through missing parts stay null
            // instead of throwing.
            XmlNode nothing = XmlHelper.Node(XmlHelper.Node((XmlNode)null, "A"), "B");
            Assert.Null(nothing);
            Assert.Equal("x", nothing.Property("NAME", "x"));
            Assert.Null(nothing.Property("NAME"));
            Assert.Empty(nothing.Enum());
            Assert.Empty(XmlHelper.Node((List<XmlNode>)null, "A"));
            // Malformed bytes yield null rather than an exception.
            Assert.Null(XmlHelper.Get(System.Text.Encoding.UTF8.GetBytes("<not xml")));

            XmlNode node = Parse("<WINDOW WIDTH=\"wide\" VISIBLE=\"maybe\"/>");
            // Values that cannot be parsed as the default's type fall back to the default.
            Assert.Equal(300, node.Property("WIDTH", 300));
            Assert.True(node.Property("VISIBLE", true));
        }

        [Fact]
        public void SetValuesReadBackInTheWireFormat()
        {
            XmlNode node = XmlHelper.NewNode(null, "LAYOUT");
            node.SetProperty("SHOW", true);
            node.SetProperty("PRICE", 12.5);
            node.SetProperty("SIDE", (object)System.DayOfWeek.Friday);

            // A bool is written as "1" and a double with a period, whatever the culture.
            Assert.Equal("1", node.Property("SHOW"));
            Assert.Equal("12.5", node.Property("PRICE"));
            Assert.Equal(System.DayOfWeek.Friday, node.PropertyEnum("SIDE", System.DayOfWeek.Monday));
        }
    }
}
