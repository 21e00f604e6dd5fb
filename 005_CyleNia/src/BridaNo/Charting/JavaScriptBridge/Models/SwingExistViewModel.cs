using System.Drawing;
using CyleNia.BridaNo.RightPanel;

namespace CyleNia.BridaNo.Charting.JavaScriptBridge.Models
{
	/// <summary>
	/// Swing-exit line; Show false means it is not drawn.
	/// </summary>
	public class SwingExistViewModel
	{
		public bool Show { get; set; }
		public double SwingExit { get; set; }
		public string Tooltip { get; set; }
		public Color SwingExitColor { get; set; }
	}
}
