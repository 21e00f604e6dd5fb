/*
 * One support or resistance line for a symbol, with price, optional start and end times, a code
 * and a count.
 */
using System;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class SupportResistanceLineViewModel
	{
		public bool IsSupport { get; set; }
		public DateTime? From { get; set; }
		public DateTime? To { get; set; }
		public double Price { get; set; }
		public string Symbol { get; set; }
		public string Code { get; set; }
		public int Count { get; set; }
	}
}
