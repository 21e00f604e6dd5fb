using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// One column of the list. <see cref="AlignRight"/> right-justifies both the title and
    /// its values.
    /// </summary>
    public sealed class ListColumnSpec
    {
        public string Key = "";
        public string Header = "";
        /// <summary>
        /// Minimum is in pixels; lower Priority columns are dropped first.
        /// </summary>
        public double Minimum = 60;
        public double Weight = 1;
        public int Priority = 5;
        public bool AlignRight;

        public ListColumnSpec() { }
        public ListColumnSpec(string key, string header, double minimum, double weight, int priority,
            bool alignRight = false)
        {
            Key = key; Header = header; Minimum = minimum; Weight = weight; Priority = priority;
            AlignRight = alignRight;
        }
    }

    /// <summary>
    /// The drop order and the pixel budget, pure so they test without the window.
    /// </summary>
    public static class ListColumns
    {
        public static List<ListColumnSpec> Shown(IList<ListColumnSpec> all, double available)
        {
            var shown = all.ToList();
            // The first column is always kept, even when its minimum alone is wider than the
            // space.
            while (shown.Count > 1 && shown.Sum(c => c.Minimum) > available)
                shown.Remove(shown.Skip(1).OrderBy(c => c.Priority).First());
            return shown;
        }

        public static double[] Widths(IList<ListColumnSpec> shown, double available, double scale)
        {
            var cols = shown.Select(c => new AlertColumnFit.Column { Weight = c.Weight, Minimum = c.Minimum }).ToList();
            var widths = AlertColumnFit.Fit(cols, available);
            // The widths snap to whole device pixels at the given scale.
            return AlertColumnFit.SnapToPixels(cols, widths, available, scale);
        }
    }
}
