using System;
using System.Collections.Generic;
using System.Windows.Media;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.TopListV2
{
    // One entry of a scatter chart: its place on each axis, its colour value, and the
    // colours it is drawn in.
    public sealed class ScatterPoint
    {
        /// <summary>
        /// The entry this point stands for, in the treemap's terms.
        /// </summary>
        public TreemapEntry Entry { get; set; }
        /// <summary>
        /// NaN until a place is known; the layout leaves NaN points out and counts them as having
        /// no position.
        /// </summary>
        public double X { get; set; } = double.NaN;
        public double Y { get; set; } = double.NaN;
        public double ColorValue { get; set; } = double.NaN;
        /// <summary>
        /// Null means no colour is given.
        /// </summary>
        public Color? Back { get; set; }
        public Color? Fore { get; set; }
    }

    // What a scatter chart is built from.
    public sealed class ScatterData
    {
        public ColumnInfo XColumn { get; set; }
        public ColumnInfo YColumn { get; set; }
        public ColumnInfo ColorColumn { get; set; }

        // Whether any value lay beyond the low or high end of its axis's range.
        public bool XBeyondLow { get; set; }
        public bool XBeyondHigh { get; set; }
        public bool YBeyondLow { get; set; }
        public bool YBeyondHigh { get; set; }

        // The ends of each axis's range; NaN when not set.
        public double XLow { get; set; } = double.NaN;
        public double XHigh { get; set; } = double.NaN;
        public double YLow { get; set; } = double.NaN;
        public double YHigh { get; set; } = double.NaN;

        // Each point's weight.
        public double[] Weights { get; set; } = new double[0];

        /// <summary>
        /// Turns a colour value into a colour, or null for none.
        /// </summary>
        public Func<double, Color?> ColorAt { get; set; }

        // The points, and their places along each axis.
        public List<ScatterPoint> Points { get; } = new List<ScatterPoint>();
        /// <summary>
        /// Fractions 0 to 1 along each axis, in the same order as Points; NaN means no place.
        /// </summary>
        public double[] Xs { get; set; } = new double[0];
        public double[] Ys { get; set; } = new double[0];

        // The middle of each axis's values; NaN when not set.
        public double XMedian { get; set; } = double.NaN;
        public double YMedian { get; set; } = double.NaN;

        // The names shown for each axis, the size and the colour.
        public string XName { get; set; }
        public string YName { get; set; }
        public string SizeName { get; set; }
        public string ColorName { get; set; }

        // The bounds of the colour values; NaN when not set.
        public double ColorMin { get; set; } = double.NaN;
        public double ColorMax { get; set; } = double.NaN;

        /// <summary>
        /// Off means the smallest magnitude is drawn biggest, as ScatterLayout.Weights does.
        /// </summary>
        public bool BiggestIsHigh { get; set; } = true;

        /// <summary>
        /// Text to show in place of the chart when it cannot be drawn; null when there is none.
        /// </summary>
        public string Problem { get; set; }
    }
}
