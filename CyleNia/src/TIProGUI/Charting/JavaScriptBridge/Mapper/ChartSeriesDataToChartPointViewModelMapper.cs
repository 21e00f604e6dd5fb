/*
 * Turns chart data points into ChartPointViewModel objects by copying their price, volume, time
 * and position fields, plus the level of a point's GoLevelBarIndicator when it has one. The list
 * overloads build on the single-point Map, and one of them first trims the list to its last N
 * points.
 */
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Mapper
{
    public static class ChartSeriesDataToChartPointViewModelMapper
    {
        public static ChartPointViewModel Map(Charts.TIDataPoint tiDataPoint)
        {
            if (tiDataPoint == null)
            {
                return null;
            }

            // GoLevel stays null when the point has no such indicator.
            var goLevelBarIndicator = tiDataPoint.GoLevelBarIndicator();

            return new ChartPointViewModel()
            {
                Start = tiDataPoint.Start,
                End = tiDataPoint.End,
                Open = tiDataPoint.Open,
                High = tiDataPoint.High,
                Low = tiDataPoint.Low,
                Close = tiDataPoint.Close,
                Volume = tiDataPoint.Volume,
                VolumeAvg = tiDataPoint.VolumeAvg,
                StartTimeT = tiDataPoint.StartTimeT,
                EndTimeT = tiDataPoint.EndTimeT,
                Symbol = tiDataPoint.Symbol,
                XValue = tiDataPoint.XValue,
                GoLevel = goLevelBarIndicator?.Level
            };
        }

        /// <summary>
        /// A null list gives an empty list, and null entries are dropped, so the result can be
        /// shorter than the input.
        /// </summary>
        public static List<ChartPointViewModel> Map(List<Charts.TIDataPoint> tiDataPoints)
        {
            var chartPoints = new List<ChartPointViewModel>();
            if (tiDataPoints == null)
            {
                return chartPoints;
            }

            foreach (var tiDataPoint in tiDataPoints)
            {
                var chartPoint = Map(tiDataPoint);
                if (chartPoint != null)
                {
                    chartPoints.Add(chartPoint);
                }
            }

            return chartPoints;
        }

        public static List<ChartPointViewModel> Map(List<Charts.TIDataPoint> tiDataPoints, int totalDataPointsFromLast)
        {
            if (tiDataPoints == null || totalDataPointsFromLast <= 0)
            {
                return new List<ChartPointViewModel>();
            }

            int count = tiDataPoints.Count;
            // Keeps the last N points: with 10 points and N = 3, Skip(7) leaves indexes 7 to 9.
            // When N exceeds the count, Skip gets a negative number and skips nothing, so 2 points
            // with N = 5 returns both.
            return Map(tiDataPoints.Skip(count - totalDataPointsFromLast).Take(totalDataPointsFromLast).ToList());
        }
    }
}
