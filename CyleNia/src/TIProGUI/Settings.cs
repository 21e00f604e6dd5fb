/*
 * Holds the bullish and bearish config strings, a sampling interval, two recent weights and
 * several display flags, and moves them to and from XML. DecentSample builds an instance from a
 * sample section of the global XML configuration. Load overwrites the fields from a SETTINGS child
 * of a given node, and Save writes them under a new SETTINGS child using the same keys, so a saved
 * node can be loaded back. Clone gives a separate copy to edit.
 */
using System.Collections.Generic;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
	public class Settings
    {
		public string BullConfigString;
		public string BearConfigString;
		public int SecondsPerDataPoint;
		public double FastRecentWeight;
		public double SlowRecentWeight;
		public bool showPoints;
		public bool showPercent;
		public bool showBoth;
		public bool showLegend;
		public bool smallBorders;
		public bool isDark;
		/// <summary>
		/// True only when the two weights are exactly equal, as with the sample's .01 and .01; any
		/// difference, however small, makes it false.
		/// </summary>
		public bool ShowOneLine
        {
			get
            {
				return FastRecentWeight == SlowRecentWeight;
            }
        }

		/// <summary>
		/// Create an interesting Settings object without bothering the user.  Useful for testing.
		/// </summary>
		public static Settings DecentSample()
        {
			// Reads the DECENT_SAMPLE nodes under COMPARE_COUNT, passing a literal such as 5 or
			// .01 with each lookup; smallBorders is never set here, so it stays false.
			List<XmlNode> node = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMPARE_COUNT"), "DECENT_SAMPLE");
			return new Settings
			{
				BullConfigString = XmlHelper.PropertyForCulture(XmlHelper.Node(node, "BULL_CONFIG"), "TEXT", "***"),
				BearConfigString = XmlHelper.PropertyForCulture(XmlHelper.Node(node, "BEAR_CONFIG"), "TEXT", "***"),
				SecondsPerDataPoint = XmlHelper.Property(XmlHelper.Node(node, "SECONDS_PER_DATA_POINT"), "TEXT", 5),
				FastRecentWeight = XmlHelper.Property(XmlHelper.Node(node, "FAST_RECENT_WEIGHT"), "TEXT", .01),
				SlowRecentWeight = XmlHelper.Property(XmlHelper.Node(node, "SLOW_RECENT_WEIGHT"), "TEXT", .01),
				showBoth = XmlHelper.Property(XmlHelper.Node(node, "SHOW_BOTH"), "TEXT", false),
				showPercent = XmlHelper.Property(XmlHelper.Node(node, "SHOW_PERCENT"), "TEXT", false),
				showPoints = XmlHelper.Property(XmlHelper.Node(node, "SHOW_POINTS"), "TEXT", true),
				isDark = XmlHelper.Property(XmlHelper.Node(node, "IS_DARK"), "TEXT", false),
				showLegend = XmlHelper.Property(XmlHelper.Node(node, "SHOW_LEGEND"), "TEXT", true)
			};
        }
		/// <summary>
		/// MemberwiseClone copies every field, and since the strings are immutable and the rest are
		/// value types, changes to the copy never reach the original.
		/// </summary>
		public Settings Clone()
        {
			return (Settings)MemberwiseClone();
        }
		/// <summary>
		/// Each field's current value is passed along with its key, so Load works from whatever the
		/// instance already holds. Its keys, such as BULLISH and FAST_WEIGHT, differ from the
		/// DecentSample keys and must stay in step with Save.
		/// </summary>
		public void Load(XmlNode source)
        {
			XmlNode node = XmlHelper.Node(source, "SETTINGS");
			BullConfigString = XmlHelper.Property(node, "BULLISH", BullConfigString);
			BearConfigString = XmlHelper.Property(node, "BEARISH", BearConfigString);
			showBoth = XmlHelper.Property(node, "SHOW_BOTH", showBoth);
			showPoints = XmlHelper.Property(node, "SHOW_POINTS", showPoints);
			showPercent = XmlHelper.Property(node, "SHOW_PERCENT", showPercent);
			showLegend = XmlHelper.Property(node, "SHOW_LEGEND", showLegend);
			smallBorders = XmlHelper.Property(node, "SMALL_BORDERS", smallBorders);
			isDark = XmlHelper.Property(node, "IS_DARK", isDark);
			SecondsPerDataPoint = XmlHelper.Property(node, "SECONDS", SecondsPerDataPoint);
			FastRecentWeight = XmlHelper.Property(node, "FAST_WEIGHT", FastRecentWeight);
			SlowRecentWeight = XmlHelper.Property(node, "SLOW_WEIGHT", SlowRecentWeight);
        }
		/// <summary>
		/// Writes all eleven fields under a new SETTINGS element with the keys Load reads, so
		/// renaming a key on only one side breaks the round trip.
		/// </summary>
		public void Save(XmlNode destination)
        {
			XmlElement element = XmlHelper.NewNode(destination, "SETTINGS");
			XmlHelper.SetProperty(element, "BULLISH", BullConfigString);
			XmlHelper.SetProperty(element, "BEARISH", BearConfigString);
			XmlHelper.SetProperty(element, "SECONDS", SecondsPerDataPoint);
			XmlHelper.SetProperty(element, "FAST_WEIGHT", FastRecentWeight);
			XmlHelper.SetProperty(element, "SLOW_WEIGHT", SlowRecentWeight);
			XmlHelper.SetProperty(element, "SHOW_PERCENT", (object)showPercent);
			XmlHelper.SetProperty(element, "SHOW_POINTS", (object)showPoints);
			XmlHelper.SetProperty(element, "SHOW_BOTH", (object)showBoth);
			XmlHelper.SetProperty(element, "SHOW_LEGEND", (object)showLegend);
			XmlHelper.SetProperty(element, "SMALL_BORDERS", (object)smallBorders);
			XmlHelper.SetProperty(element, "IS_DARK", (object)isDark);
        }
    }
}
