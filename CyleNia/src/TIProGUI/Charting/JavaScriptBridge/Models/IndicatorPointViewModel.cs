/*
 * One indicator point with its value, x position and a color string.
 */
namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class IndicatorPointViewModel
	{
		public double Value { get; set; }
		public double XValue { get; set; }
		public string Color { get; set; }
	}
}
