/*
 * Describes one account's position in a symbol, pairing the account id and name with cost, last
 * price, share counts and realized and unrealized profit.
 */
namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class CurrentPositionViewModel
	{
		public int AccountId { get; set; }
		public string AccountName { get; set; }
		public string Symbol { get; set; }
		public double AverageCost { get; set; }
		public double LastPrice { get; set; }
		public double Shares { get; set; }
		public double NetSharesTradedToday { get; set; }
		public double RealizedProfitLoss { get; set; }
		public double UnrealizedProfit { get; set; }
	}
}
