using System;

namespace CyleNia.TIProGUI.Charting
{
	/// <summary>
	/// The start and end of the bar that holds a given time.
	/// </summary>
	public class ChartBarTimeBoundaryResult
	{
		public DateTime Start { get; set; }
		public DateTime End { get; set; }
	}

	/// <summary>
	/// Bar arithmetic for live trades on the chart: which bar a trade falls in, and whether a
	/// timeframe takes live bar updates at all.
	/// </summary>
	public static class RealTimeTradeHelper
	{
		/// <summary>
		/// Every timeframe with a known bar length takes live updates; Unspecified does not.
		/// </summary>
		public static bool ShouldUpdateOrCreateNewBar(ChartTimeframe timeframe)
		{
			return timeframe != ChartTimeframe.Unspecified;
		}

		/// <summary>
		/// The bar that holds time (in server time). Minute bars are counted from the market open,
		/// so a 60 minute bar starts at the open's minute (9:30, 10:30, …), also before the open.
		/// Daily bars span the calendar day, weekly bars start on Monday, monthly bars on the 1st.
		/// </summary>
		public static ChartBarTimeBoundaryResult GetChartBarTimeBoundary(DateTime time, ChartTimeframe timeframe)
		{
			DateTime start;
			DateTime end;
			switch (timeframe)
			{
				case ChartTimeframe.Daily:
					start = time.Date;
					end = start.AddDays(1);
					break;
				case ChartTimeframe.Weekly:
					start = time.Date.AddDays(-(((int)time.DayOfWeek + 6) % 7));
					end = start.AddDays(7);
					break;
				case ChartTimeframe.Monthly:
					start = new DateTime(time.Year, time.Month, 1, 0, 0, 0, time.Kind);
					end = start.AddMonths(1);
					break;
				default:
					int minutes = Math.Max(1, timeframe.Minutes());
					DateTime open = time.Date + GuiEnvironment.MarketOpenTime;
					double fromOpen = Math.Floor((time - open).TotalMinutes / minutes);
					start = open.AddMinutes(fromOpen * minutes);
					end = start.AddMinutes(minutes);
					break;
			}
			return new ChartBarTimeBoundaryResult { Start = start, End = end };
		}
	}
}
