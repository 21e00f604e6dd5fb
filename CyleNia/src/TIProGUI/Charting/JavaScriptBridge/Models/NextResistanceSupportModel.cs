/*
 * Holds two types: one support or resistance level with its symbol, price, alert time and optional
 * start, and a response wrapping a list of such levels with a message.
 */
using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class NextResistanceSupportModel
	{
		#region Public Properties

		public string Symbol { get; set; }
		public string Description { get; set; }
		public string AlertType { get; set; }
		public double Price { get; set; }
		public bool IsSupport { get; set; }
		public DateTime AlertTimestamp { get; set; }
		public DateTime? From { get; set; }

		#endregion
	}

	public class NextResistanceSupportResponseModel
	{
		#region Public Properties

		/// <summary>
		/// Has no initializer, so Data is null until it is set.
		/// </summary>
		public List<NextResistanceSupportModel> Data { get; set; }
		public string Message { get; set; }

		#endregion
	}
}
