/*
 * Holds one account's position for display: share count and profit already formatted as text, a
 * color for the profit text, and the raw share and profit numbers.
 */
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using BagEntry = System.Collections.Generic.KeyValuePair<string, double>;
using System.Drawing;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class CurrentPositionDataModel
	{
		public string Account { get; set; }
		public string SharesCountText { get; set; }
		public string SharesPnLText { get; set; }
		public Color SharesPnLColor { get; set; }
		public double Shares { get; set; }
		public double NetSharesTradedToday { get; set; }
		public double TotalProfit { get; set; }
	}
}
