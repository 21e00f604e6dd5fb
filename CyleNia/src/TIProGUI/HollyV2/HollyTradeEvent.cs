using System;
using CyleNia.TIProGUI.ModernActions;

namespace CyleNia.TIProGUI.HollyV2
{
	/// <summary>
	/// A trade decision the machine took, in calculator terms.
	/// </summary>
	public sealed class HollyTradeEvent
	{
		public AiTradeEvent Kind;
		public string Id = "";
		public string Symbol = "";
		public string Company = "";
		public string StrategyName = "";
		public bool IsLong = true;
		public double Price;
		public DateTime At;

		/// <summary>
		/// Identifies the event by its id, its kind and its time.
		/// </summary>
		public string Key
		{
			// Ticks keep events of the same id and kind apart when they fall in the same second.
			get { return Id + "|" + Kind + "|" + At.Ticks; }
		}
	}
}
