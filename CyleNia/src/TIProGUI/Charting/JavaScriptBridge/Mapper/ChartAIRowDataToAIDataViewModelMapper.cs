/*
 * Builds an AIDataViewModel from one row of named fields, using defaults so that a missing field
 * becomes zero, false or null.
 */
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using System;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Mapper
{
	public static class ChartAIRowDataToAIDataViewModelMapper
	{
		public static AIDataViewModel Map(RowData rowData)
		{
			DateTime? entryDate = null;
			var entryDateAsString = rowData.GetAsString("EntryDate", "");
			// An empty or absent EntryDate leaves EntryDate null, while non-numeric text makes
			// Convert.ToInt64 throw.
			if (!string.IsNullOrEmpty(entryDateAsString))
			{
				entryDate = ServerFormats.FromTimeT(Convert.ToInt64(entryDateAsString));
			}
			// Long is true only for the exact lowercase text "true", so "True" or "1" give false.
			return new AIDataViewModel
			{
				Long = rowData.GetAsString("Long", "") == "true",
				DaysProfitable = rowData.GetAsInt("DaysProfitable", null) ?? 0,
				TotalDays = rowData.GetAsInt("TotalDays", null) ?? 0,
				Symbol = CommonAlertFields.GetSymbol(rowData, ""),
				EntryPrice = rowData.GetAsDouble("EntryPrice", 0),
				TotalChange = rowData.GetAsDouble("TotalChange", 0),
				TotalChangePercent = rowData.GetAsDouble("TotalChangePercent", 0),
				Last = rowData.GetAsDouble("Last", 0),
				EntryDate = entryDate
			};
		}
	}
}
