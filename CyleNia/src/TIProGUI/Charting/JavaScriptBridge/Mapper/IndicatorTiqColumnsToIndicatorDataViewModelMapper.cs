/*
 * Converts indicator columns (TiqColumn) and their values into view models for the JavaScript
 * bridge, with colours written as "rgb(r, g, b)" strings and alpha left out. There are two paths.
 * One reads the last N points of each column's chart Series. The other reads each value from the
 * row data of a list of TIDataPoint, keeping that list's order or reversing it. Both paths build a
 * parent model, then recurse into ChildIndicators. The list overloads number columns from 1 in
 * list order. The HasValue extensions at the end are plain null checks, used to drop null models.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;
using static CyleNia.TIProGUI.Charts;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Mapper
{
    public static class IndicatorTiqColumnsToIndicatorDataViewModelMapper
    {
        /// <summary>
        /// Takes the first Y value of the chart point and the point's own colour. A point with no Y
        /// values gets NaN rather than null, so it still passes the HasValue check in the callers.
        /// </summary>
        public static IndicatorPointViewModel Map(DataPoint point)
        {
            if (point == null)
            {
                return null;
            }
            double value = point.YValues.Length > 0 ? point.YValues[0] : double.NaN;
            return new IndicatorPointViewModel
            {
                Value = value,
                XValue = point.XValue,
                Color = $"rgb({point.Color.R}, {point.Color.G}, {point.Color.B})"
            };
        }

        /// <summary>
        /// Looks the value up in the row data under the column's resolved reference name, with NaN
        /// as the fallback. A missing or NaN value returns null, so the caller drops that point.
        /// The colour is not the column colour: it comes from GetIndicatorColor, using the value
        /// and whether the bar is up.
        /// </summary>
        public static IndicatorPointViewModel Map(TIDataPoint point, TiqColumn tiqColumn)
        {
            if (point == null)
            {
                return null;
            }
            double value = point.RowData.GetAsDouble(tiqColumn.ResolvedReferenceName(), double.NaN);
            if (double.IsNaN(value))
            {
                return null;
            }
            var color = TIDataPoint.GetIndicatorColor(tiqColumn, value, point.IsUpBar());
            return new IndicatorPointViewModel
            {
                Value = value,
                XValue = point.XValue,
                Color = $"rgb({color.R}, {color.G}, {color.B})"
            };
        }

        /// <summary>
        /// Names the model "TIQ_&lt;id&gt;_&lt;reference name&gt;", so id 2 gives "TIQ_2_" followed
        /// by the name. The id is the column's position in the list passed by the caller.
        /// </summary>
        public static IndicatorDataViewModel Map(TiqColumn tiqColumn, int id, int totalDataPointsFromLast)
        {
            if (tiqColumn == null)
            {
                return null;
            }

            IndicatorDataViewModel model = new IndicatorDataViewModel
            {
                Name = "TIQ_" + id.ToString() + "_" + tiqColumn.ResolvedReferenceName(),
                AbbreviatedName = tiqColumn.ResolvedAbbreviatedName(),
                ChartAreaName = tiqColumn.ChartAreaName,
                ColorType = tiqColumn.ColorType,
                Color = $"rgb({tiqColumn.Color.R}, {tiqColumn.Color.G}, {tiqColumn.Color.B})"
            };
            if (tiqColumn.Series.HasPoints())
            {
                int points = tiqColumn.Series.Points.Count;
                // Keeps only the last totalDataPointsFromLast points. With 10 points and 3,
                // Skip(7).Take(3) yields the last three. With 10 points and 15, Skip gets -5,
                // which skips nothing, so all 10 points are returned.
                foreach (var point in tiqColumn.Series.Points.Skip(points - totalDataPointsFromLast).Take(totalDataPointsFromLast))
                {
                    IndicatorPointViewModel pointModel = Map(point);
                    if (pointModel.HasValue())
                    {
                        model.Points.Add(pointModel);
                    }
                }
            }

            if (tiqColumn.ChildIndicators.NotNullOrEmpty())
            {
                // Child ids restart at 1 under each parent and advance even when a child maps to
                // null. A child's number is therefore its position in ChildIndicators.
                int childIndicatorId = 1;
                foreach (var childTiqColumn in tiqColumn.ChildIndicators)
                {
                    var childIndicatorModel = Map(childTiqColumn, childIndicatorId, totalDataPointsFromLast);
                    if (childIndicatorModel.HasValue())
                    {
                        model.ChildIndicators.Add(childIndicatorModel);
                    }
                    childIndicatorId++;
                }
            }
            return model;
        }

        /// <summary>
        /// A null list gives an empty list, not null, so callers can always iterate the result.
        /// </summary>
        public static List<IndicatorDataViewModel> Map(List<TiqColumn> tiqColumns, int totalDataPointsFromLast)
        {
            if (tiqColumns == null)
            {
                return new List<IndicatorDataViewModel>();
            }
            var model = new List<IndicatorDataViewModel>();
            int id = 1;
            foreach (TiqColumn tiqColumn in tiqColumns)
            {
                var indicatorModel = Map(tiqColumn, id, totalDataPointsFromLast);
                if (indicatorModel.HasValue())
                {
                    model.Add(indicatorModel);
                }
                id++;
            }
            return model;
        }

        /// <summary>
        /// Builds the same parent model as the Series-based overload, but the points come from
        /// tiDataPoints, each read through this column. The same insert flag and point list are
        /// passed down to every child.
        /// </summary>
        public static IndicatorDataViewModel Map(TiqColumn tiqColumn, List<TIDataPoint> tiDataPoints, int id, bool insert)
        {
            if (tiqColumn == null)
            {
                return null;
            }

            IndicatorDataViewModel model = new IndicatorDataViewModel
            {
                Name = "TIQ_" + id.ToString() + "_" + tiqColumn.ResolvedReferenceName(),
                AbbreviatedName = tiqColumn.ResolvedAbbreviatedName(),
                ChartAreaName = tiqColumn.ChartAreaName,
                ColorType = tiqColumn.ColorType,
                Color = $"rgb({tiqColumn.Color.R}, {tiqColumn.Color.G}, {tiqColumn.Color.B})"
            };
            foreach (var point in tiDataPoints)
            {
                IndicatorPointViewModel pointModel = Map(point, tiqColumn);
                if (pointModel != null)
                {
                    // Inserting each point at index 0 reverses the order. Points A, B, C come out
                    // as C, B, A, while false keeps A, B, C.
                    if (insert)
                    {
                        model.Points.Insert(0, pointModel);
                    }
                    else
                    {
                        model.Points.Add(pointModel);
                    }
                }
            }

            if (tiqColumn.ChildIndicators.NotNullOrEmpty())
            {
                int childIndicatorId = 1;
                foreach (var childTiqColumn in tiqColumn.ChildIndicators)
                {
                    var childIndicatorModel = Map(childTiqColumn, tiDataPoints, childIndicatorId, insert);
                    if (childIndicatorModel.HasValue())
                    {
                        model.ChildIndicators.Add(childIndicatorModel);
                    }
                    childIndicatorId++;
                }
            }
            return model;
        }

        /// <summary>
        /// Numbers top-level columns from 1 in list order, exactly as the Series-based list
        /// overload does. A null list again gives an empty result.
        /// </summary>
        public static List<IndicatorDataViewModel> Map(List<TiqColumn> tiqColumns, List<TIDataPoint> tiDataPoints, bool insert)
        {
            if (tiqColumns == null)
            {
                return new List<IndicatorDataViewModel>();
            }
            var model = new List<IndicatorDataViewModel>();
            int id = 1;
            foreach (TiqColumn tiqColumn in tiqColumns)
            {
                var indicatorModel = Map(tiqColumn, tiDataPoints, id, insert);
                if (indicatorModel.HasValue())
                {
                    model.Add(indicatorModel);
                }
                id++;
            }
            return model;
        }
    }

    public static class IndicatorDataViewModelExtensions
    {
        public static bool HasValue(this IndicatorDataViewModel model)
        {
            return model != null;
        }
    }

    public static class IndicatorPointViewModelExtensions
    {
        public static bool HasValue(this IndicatorPointViewModel model)
        {
            return model != null;
        }
    }
}
