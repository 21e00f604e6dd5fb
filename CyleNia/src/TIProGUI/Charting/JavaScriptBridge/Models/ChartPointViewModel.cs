using System;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	/// <summary>
	/// One bar as the browser chart receives it: the bar's times (as dates and as time_t), its
	/// prices and volumes, its place on the x axis and the GO level, if the bar has one.
	/// </summary>
	public class ChartPointViewModel
	{
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
		public double StartTimeT { get; set; }
		public double EndTimeT { get; set; }
		public double Open { get; set; }
		public double High { get; set; }
		public double Low { get; set; }
		public double Close { get; set; }
		public double Volume { get; set; }
		public double VolumeAvg { get; set; }
		public decimal? GoLevel { get; set; }
		public double XValue { get; set; }
		public string Symbol { get; set; }

		/// <summary>
		/// A bar whose close equals its open counts as an up bar, as on the classic chart.
		/// </summary>
		public bool IsUpBar()
		{
			return Close >= Open;
		}
	}
}
