/*
 * Keeps the state of one PnP chart (symbol, timeframe, range, last data point and display flags)
 * and answers questions about it. It reports whether a new request is needed, whether the
 * timeframe is intraday and how many minutes a candle spans. Outside this assembly, Range can only
 * be changed through SetTimeFrameFromRange, which also updates Timeframe. SeriesExtensions adds
 * null-safe point checks for chart series.
 */
using System;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public class TIChartPnPStateModel
    {               
        public DateTime? OldestDate { get; set; }
        public string Symbol { get; set; }
        public string Position { get; set; }
        public bool Expanded { get; set; }
        public bool IsHover { get; set; }
        public bool IsInitialed { get; set; } // Detrmine if we are receving data

        public bool IsBackFillRequest { get; set; }
        public double FirstPnPDataPointXValue { get; set; }
        public ChartTimeframe Timeframe { get; set; } = ChartTimeframe.Daily;
        public PnPChartTimeFrameRange Range { get; internal set; } = PnPChartTimeFrameRange.OneMonthRange;
        public Charts.TIDataPoint LastDataPoint { get; set; }

        /// <summary>
        /// True before IsInitialed is set, or when the symbol differs ignoring case. For example,
        /// "abc" against a stored "ABC" gives false once IsInitialed is true.
        /// </summary>
        public bool ShouldRequestNewPnP(string symbol)
        {
            return !IsInitialed || !Symbol.EqualsIgnoreCase(symbol);
        }

        public bool IsTimeframeIntraday()
        {
            // Every timeframe other than Daily, Weekly and Monthly counts as intraday.
            return Timeframe != ChartTimeframe.Daily && Timeframe != ChartTimeframe.Weekly && Timeframe != ChartTimeframe.Monthly;
        }

        public int GetMinutesPerCandle()
        {
            // Only the minute timeframes map to a count. Daily and every other value give 0, which
            // is not a usable divisor.
            if (Timeframe == ChartTimeframe.OneMinute) return 1;
            else if (Timeframe == ChartTimeframe.TwoMinute) return 2;
            else if (Timeframe == ChartTimeframe.ThreeMinute) return 3;
            else if (Timeframe == ChartTimeframe.FiveMinute) return 5;
            else if (Timeframe == ChartTimeframe.TenMinute) return 10;
            else if (Timeframe == ChartTimeframe.FifteenMinute) return 15;
            else if (Timeframe == ChartTimeframe.ThirtyMinute) return 30;
            else if (Timeframe == ChartTimeframe.SixtyMinute) return 60;
            else return 0;
        }

        public void SetTimeFrameFromRange(PnPChartTimeFrameRange range)
        {
            // One month, six months, year to date and one year all use Daily, and five years uses
            // Monthly. Any other range leaves Timeframe as it was, but is still stored in Range.
            if (range == PnPChartTimeFrameRange.OneMonthRange) 
            {
                Timeframe = ChartTimeframe.Daily;
            }
            else if (range == PnPChartTimeFrameRange.SixMonthRange) 
            {
                Timeframe = ChartTimeframe.Daily;
            }
            else if (range == PnPChartTimeFrameRange.YearToDateRange) 
            {
                Timeframe = ChartTimeframe.Daily;
            }
            else if (range == PnPChartTimeFrameRange.OneYearRange) 
            {
                Timeframe = ChartTimeframe.Daily;
            }
            else if (range == PnPChartTimeFrameRange.FiveYearRange) 
            {
                Timeframe = ChartTimeframe.Monthly;
            }

            Range = range;
        }
    }

    public static class SeriesExtensions
    {
        /// <summary>
        /// Returns false for a null series or null Points, so DoesNotHavePoints is true for both.
        /// </summary>
        public static bool HasPoints(this Series series)
        {
            return series != null && series.Points != null && series.Points.Count > 0;
        }
        public static bool DoesNotHavePoints(this Series series)
        {
            return !series.HasPoints();
        }
    }
}
