/*
 * A limit alert image with direction, an optional x position and a tooltip that starts empty.
 */
using static System.Net.Mime.MediaTypeNames;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class LimitAlertImageViewModel
	{
		public bool Up { get; set; }
		public double? XValue { get; set; }
		public string Tooltip { get; set; } = string.Empty;
	}
}
