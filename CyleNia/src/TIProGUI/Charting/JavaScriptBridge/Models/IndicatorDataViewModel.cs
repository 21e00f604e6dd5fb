/*
 * Describes one indicator series: its identity, names, color, opacity, points, and child
 * indicators of the same type, which form a tree.
 */
using System.Collections.Generic;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class IndicatorDataViewModel
	{
		public string Id { get; set; }
		public string Name { get; set; }
		public string AbbreviatedName { get; set; }
		public string ReferenceName { get; set; }
		public string ChartAreaName { get; set; }
		public string Color { get; set; }
		public int Opacity { get; set; }
		public IndicatorColorType ColorType { get; set; }
		/// <summary>
		/// Both lists start empty, so a new instance can be enumerated without null checks.
		/// </summary>
		public List<IndicatorPointViewModel> Points { get; set; } = new List<IndicatorPointViewModel>();
		public List<IndicatorDataViewModel> ChildIndicators { get; set; } = new List<IndicatorDataViewModel>();
	}
}
