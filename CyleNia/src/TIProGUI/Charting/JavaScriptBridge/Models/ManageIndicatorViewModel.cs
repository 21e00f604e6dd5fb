/*
 * Settings for adding or editing a chart indicator, with three color slots. Each slot holds a
 * color type, a plain color, and up and down colors, plus two optional numeric values.
 */
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Enums;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class ManageIndicatorViewModel
	{
		public string Id { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string TargetChartArea { get; set; } = string.Empty;
		/// <summary>
		/// Defaults to Volume. Each slot starts with green plain and up colors and a red down
		/// color, so an unconfigured instance still carries usable colors.
		/// </summary>
		public ManageIndicatorType IndicatorType { get; set; } = ManageIndicatorType.Volume;
		public IndicatorColorType ColorTypeOne { get; set; }
		public string ColorOne { get; set; } = "green";
		public string UpColorOne { get; set; } = "green";
		public string DownColorOne { get; set; } = "red";
		public IndicatorColorType ColorTypeTwo { get; set; }
		public string ColorTwo { get; set; } = "green";
		public string UpColorTwo { get; set; } = "green";
		public string DownColorTwo { get; set; } = "red";
		public IndicatorColorType ColorTypeThree { get; set; }
		public string ColorThree { get; set; } = "green";
		public string UpColorThree { get; set; } = "green";
		public string DownColorThree { get; set; } = "red";
		public bool HighChartIndicator { get; set; }
		public double? ValueOne { get; set; }
		public double? ValueTwo { get; set; }
	}
}
