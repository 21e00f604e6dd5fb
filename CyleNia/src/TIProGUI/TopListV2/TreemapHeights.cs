using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.TopListV2
{
    public static class TreemapHeights
    {
        // each value's height proportional to its own magnitude rather than equal, so a fixed number
        // of rows gives a readable chart instead of equal slices that say nothing about how dominant
        // any one of them is
        public static double[] Of(IReadOnlyList<double> values)
        {
            int count = values?.Count ?? 0;
            double[] heights = new double[count];
            double largest = 0;
            for (int i = 0; i < count; i++)
            {
                if (!double.IsNaN(values[i]) && !double.IsInfinity(values[i]))
                    largest = Math.Max(largest, Math.Abs(values[i]));
            }
            // When nothing finite is non-zero, every height stays 0 rather than dividing by zero.
            if (largest <= 0) return heights;
            for (int i = 0; i < count; i++)
                heights[i] = double.IsNaN(values[i]) || double.IsInfinity(values[i]) ? 0 : Math.Abs(values[i]) / largest;
            return heights;
        }
    }
}
