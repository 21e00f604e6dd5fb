using System;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	/// <summary>
	/// A long-term AI trade idea for one symbol, as the chart shows it.
	/// </summary>
	public class AIDataViewModel
	{
		public bool Long { get; set; }
		public int DaysProfitable { get; set; }
		public int TotalDays { get; set; }
		public string Symbol { get; set; }
		public double EntryPrice { get; set; }
		public DateTime? EntryDate { get; set; }
		public double TotalChange { get; set; }
		public double TotalChangePercent { get; set; }
		public double Last { get; set; }
	}
}
