/*
 * Whether and where to draw a swing exit line, with its tooltip and color.
 */
using System.Drawing;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class SwingExistViewModel
	{
		public bool Show { get; set; }
		public double SwingExit { get; set; }
		public string Tooltip { get; set; }
		public Color SwingExitColor { get; set; }
	}
}
