namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	/// <summary>
	/// A trade the browser chart asks for, read from its JSON. Source is a TradeOrderSource value,
	/// absent when the page does not say where the order came from.
	/// </summary>
	public class ChartManualTradeV2RequestModel
	{
		public double QuoteQuantity { get; set; }
		public double Price { get; set; }
		public string Account { get; set; }
		public bool IsFromOEP { get; set; }
		public int? Source { get; set; }
		public bool IsBuy { get; set; }
		public string OrderType { get; set; }
		public string QuoteType { get; set; }
		public string Tif { get; set; }
		public string OcaGroup { get; set; }
		public bool AutoSend { get; set; }
	}

	/// <summary>
	/// A request from the browser chart to attach a target and a stop to an existing order.
	/// </summary>
	public class ChartAddBracketToTradeRequestModel
	{
		public string OrderId { get; set; }
		public double? TargetPrice { get; set; }
		public double? StopLossPrice { get; set; }
		public string OcaGroup { get; set; }
	}
}
