/*
 * Describes a trade price annotation to place on the chart, with its name, position, label,
 * direction and color.
 */
using System.Drawing;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Enums;
using System.Windows.Forms;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class DrawTradePriceAnnotationViewModel
	{
		public string Name { get; set; } = string.Empty;
		public double Y { get; set; }
		public double X { get; set; }
		public string Label { get; set; } = string.Empty;
		public double? StartTimeT { get; set; }
		public bool IsLong { get; set; }
		/// <summary>
		/// Reward, Risk, the stop and target prices and both times are nullable, so an annotation
		/// can omit them. Name and Label start empty.
		/// </summary>
		public double? Reward { get; set; }
		public double? Risk { get; set; }
		public double? StopPrice { get; set; }
		public double? TargetPrice { get; set; }
		public double? ExitStartTimeT { get; set; }
		public Color Color { get; set; }
	}
}
