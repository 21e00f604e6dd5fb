/*
 * Carries the long and short account names and a requirements flag for each side, sent to the
 * chart.
 */
namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class ChartTradeRequirementsUpdateModel
	{
		public string ShortAccountName { get; set; } = string.Empty;
		public string LongAccountName { get; set; } = string.Empty;
		public bool AllLongRequirements { get; set; }
		public bool AllShortRequirements { get; set; }
	}
}
