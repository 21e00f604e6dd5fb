/*
 * One real-time bar update: the four prices, the symbol, start and end times given both as
 * DateTime and as double, an x value, and whether to create a new bar.
 */
using System;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class UpdateRealTimeTradeDataViewModel
	{
		#region Public Properties

		public bool ShouldCreateNewBar { get; set; }
		public double High { get; set; }
		public double Low { get; set; }
		public double Open { get; set; }
		public double Close { get; set; }
		public string Symbol { get; set; }
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
		public double StartTimeT { get; set; }
		public double EndTimeT { get; set; }
		public double XValue { get; set; }

		#endregion
	}
}
