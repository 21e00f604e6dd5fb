/*
 * Holds one drawing payload for one chart timeframe and writes it as a BROWSER_CHARTS_ANNOTATION
 * child node, with the timeframe as its TIMEFRAME property and Content as its inner text.
 */
namespace CyleNia.TIProGUI
{
    using System.Xml;
    using CyleNia.ZenbeLio;
    using CyleNia.XML;

    public class CacheableBrowserChartDrawingTools
    {
        public string Content { get; set; } = string.Empty;

        public CacheableBrowserChartDrawingTools()
        {
        }

        public ChartTimeframe ChartTimeframe { get; set; }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public void Save(XmlNode parent)
        {
            XmlElement node = parent.NewNode("BROWSER_CHARTS_ANNOTATION");
            node.SetProperty("TIMEFRAME", ChartTimeframe);
            node.InnerText = Content;
        }

        /// <summary>
        /// Reads back what Save wrote, with OneMinute passed as the fallback timeframe.
        /// </summary>
        public void Restore(XmlNode description)
        {
            ChartTimeframe = description.PropertyEnum("TIMEFRAME", ChartTimeframe.OneMinute);
            Content = description.InnerText;
        }
    }
}
