/*
 * Describes one order execution marker to draw on a chart, with its image, symbol, tooltip,
 * average price and x position.
 */
using CyleNia.MiscSupport;
using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class DrawOrderExecutionViewModel
	{
		public string Image { get; set; } = string.Empty;
		public string Symbol { get; set; } = string.Empty;
		public string Tooltip { get; set; } = string.Empty;
		/// <summary>
		/// Both lists default to empty arrays, so they are not null unless a caller assigns null.
		/// </summary>
		public IReadOnlyList<string> Accounts { get; set; } = System.Array.Empty<string>();
		public IReadOnlyList<string> ExecutionIds { get; set; } = System.Array.Empty<string>();
		public double AveragePrice { get; set; }
		public double ExactEntryX { get; set; }
	}
}
