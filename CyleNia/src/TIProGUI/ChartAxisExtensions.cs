/*
 * Keeps chart axes and data points within what the chart can plot, treating magnitudes at or above
 * 1e15 as unplottable; bad axis ranges fall back to automatic scaling.
 */
namespace CyleNia.TIProGUI
{
    using System;
    using System.Windows.Forms.DataVisualization.Charting;

    public static class ChartAxisExtensions
    {
        private const double PlottableLimit = 1e15;

        public static void SetBoundsOrAuto(this Axis axis, double minimum, double maximum)
        {
            if (axis == null)
            {
                return;
            }

            // Example: minimum 5 and maximum 5 fail maximum <= minimum, so both become NaN, which
            // the chart treats as automatic scaling.
            if (double.IsNaN(minimum) || double.IsNaN(maximum) ||
                double.IsInfinity(minimum) || double.IsInfinity(maximum) || maximum <= minimum)
            {
                minimum = double.NaN;
                maximum = double.NaN;
            }

            // Equals rather than != so a NaN already on the axis counts as unchanged and is not
            // written again.
            if (!axis.Maximum.Equals(maximum))
            {
                axis.Maximum = maximum;
            }

            if (!axis.Minimum.Equals(minimum))
            {
                axis.Minimum = minimum;
            }
        }

        public static bool IsPlottableY(double value)
        {
            return double.IsNaN(value) || (!double.IsInfinity(value) && Math.Abs(value) < PlottableLimit);
        }

        public static bool IsPlottableX(double value)
        {
            return !double.IsNaN(value) && !double.IsInfinity(value) && Math.Abs(value) < PlottableLimit;
        }

        public static void AddPlottable(this DataPointCollection points, DataPoint point)
        {
            if (points == null || point == null)
            {
                return;
            }

            // A bad X drops the point; a bad Y only blanks it. A Y of NaN passes as a gap, but a Y
            // of 2e15 marks the point empty and it is still added.
            if (!IsPlottableX(point.XValue))
            {
                return;
            }

            var yValues = point.YValues;
            if (yValues != null)
            {
                foreach (double y in yValues)
                {
                    if (!IsPlottableY(y))
                    {
                        point.IsEmpty = true;
                        break;
                    }
                }
            }

            points.Add(point);
        }
    }
}
