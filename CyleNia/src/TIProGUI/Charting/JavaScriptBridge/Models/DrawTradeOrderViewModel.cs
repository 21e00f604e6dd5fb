/*
 * Describes a trade order line to draw on the chart, with its account, color, prices, share
 * counts, status and order group. EntryTime, IsEntryOrder and TradeOrderSource are nullable, so
 * unknown values stay unset instead of falling back to false or zero. Its strings have no
 * initializer and start null.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices.WindowsRuntime;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Enums;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class DrawTradeOrderViewModel
	{
		public string Id { get; set; }
		public string AccountName { get; set; }
		public Color Color { get; set; }
		public double Price { get; set; }
		public double EntryPrice { get; set; }
		public DateTime? EntryTime { get; set; }
		public int Shares { get; set; }
		public int PositionInfoShares { get; set; }
		public bool AllowMoving { get; set; }
		public bool? IsEntryOrder { get; set; }
		public bool IsLong { get; set; }
		public string StatusText { get; set; }
		public string OcaGroup { get; set; }
		public string TradeType { get; set; }
		public string Symbol { get; set; }
		public double StopPrice { get; set; }
		public double LimitPrice { get; set; }
		public int CurrentShares { get; set; }
		public TradeOrderSource? TradeOrderSource { get; set; }
	}
}
