/*
 * Plain data holder with no logic: ten System.Drawing colours for the picture-in-picture chart, an
 * optional watermark opacity and two gradient switches, all set and read by other code.
 */
using System.Drawing;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	/// <summary>
	/// The colours of the picture-in-picture chart, sent with the chart style settings.
	/// </summary>
	public class ChartStylePIPSettingsViewModel
	{
		public Color SelectedChartBackgroundColor { get; set; }
		public Color SelectedChartGradientColor { get; set; }
		public Color SelectedPriceTextColor { get; set; }
		public Color SelectedDateTextColor { get; set; }
		public Color SelectedUpCandleColor { get; set; }
		public Color SelectedDownCandleColor { get; set; }
		public Color SelectedOutlineWickColor { get; set; }
		public Color SelectedStatusLineTextColor { get; set; }
		public Color SelectedLineColor { get; set; }
		public Color WatermarkColor { get; set; }
		/// <summary>
		/// Nullable, unlike the colours, so a value can arrive with no opacity set at all; readers
		/// must allow for null.
		/// </summary>
		public int? WatermarkOpacity { get; set; }
		public bool IsGradientChecked { get; set; }
		public bool IsGradientAreaColorChecked { get; set; }
	}
}
