using System;

namespace CyleNia.TIProGUI.Charting
{
	/// <summary>
	/// Settings of a snapshot ("primitive") chart: a small chart of TotalBarCount bars around
	/// ZoomChartTime with PaddingBarPercent of them before it. A Charts built with none is a normal
	/// chart.
	/// </summary>
	public class PrimitiveChartSettings
	{
		public DateTime? ZoomChartTime { get; set; }
		public double PaddingBarPercent { get; set; }
		public int TotalBarCount { get; set; }
		public bool IsAIDataEnabled { get; set; }
		public bool PrimitiveMode { get; set; }
		public bool SnapshotMode { get; set; }
	}

	/// <summary>
	/// Settings of the advanced order entry popout chart.
	/// </summary>
	public class AdvancedOEPChartSettings
	{
		public bool Enable { get; set; }
	}

	/// <summary>
	/// The default window settings of a primitive chart, serialized to XML. Colours are ARGB
	/// integers and ChartType is the TIChartType number, so the model holds no Color or enum.
	/// </summary>
	public class PrimitiveChartSettingsModel
	{
		public string ShortWindowName { get; set; }
		public string Symbol { get; set; }
		public int LineWidth { get; set; }
		public string FormType { get; set; }
		public string TimeFrame { get; set; }
		public int ChartType { get; set; }
		public int SelectedChartBackgroundColor { get; set; }
		public int SelectedChartGradientColor { get; set; }
		public bool ShowPreMarget { get; set; }
		public bool ShowPostMarget { get; set; }
		public bool Pinned { get; set; }
		public bool IsDarkTheme { get; set; }
		public bool SymbolLinking { get; set; }
		public bool CrossHairEnabled { get; set; }
		public bool CrossHairSync { get; set; }
		public int PixelsPerBar { get; set; }
		public bool SmallBorders { get; set; }
		public bool IsBackgroundGradient { get; set; }
		public bool ShowWatermark { get; set; }
		public int WatermarkOpacity { get; set; }
		public bool ShowBarDescription { get; set; }
		public bool ShowAITrades { get; set; }
		public bool ShowIndicators { get; set; }
		public bool ShowExecutions { get; set; }
		public bool ShowSmartRiskLevels { get; set; }
		public bool SmartRiskLevelsIsLong { get; set; }
	}
}
