using System;
using System.Globalization;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>How one column's cells are coloured on an alert screen: a heat gradient, red-green, a spine of blue thresholds, or a custom gradient.</summary>
    public sealed class ColumnColoring {
        /// <summary>Which way the column is coloured.</summary>
        public ColumnColorMode Mode { get; private set; }

        /// <summary>Where the colour starts, the midpoint, and where it tops out.</summary>
        public double Low { get; private set; }
        public double Mid { get; private set; }
        public double High { get; private set; }

        /// <summary>The gradient of a custom coloring; null for every other mode.</summary>
        public GradientInfo Custom { get; private set; }

        /// <summary>The thresholds a blue coloring is drawn from, in order.</summary>
        public double[] Thresholds { get; private set; }

        public static ColumnColoring Heat(double low, double mid, double high)
            => new ColumnColoring { Mode = ColumnColorMode.Heat, Low = low, Mid = mid, High = high };

        /// <summary>A blue coloring from the given thresholds, or from <see cref="ColoringRules.DefaultBlueThresholds"/> when they are not valid; Low/Mid/High are its ends and its middle. The thresholds are copied.</summary>
        public static ColumnColoring Blue(params double[] thresholds) {
            if (!ColoringRules.ValidThresholds(thresholds))
                thresholds = ColoringRules.DefaultBlueThresholds;
            // Cloned after the default is substituted, so neither the caller's array nor the
            // shared default can be changed through Thresholds.
            thresholds = (double[])thresholds.Clone();
            // Mid is the middle element by index: five thresholds give Mid = thresholds[2], four
            // give thresholds[2].
            return new ColumnColoring { Mode = ColumnColorMode.Blue, Thresholds = thresholds, Low = thresholds[0], Mid = thresholds[thresholds.Length / 2], High = thresholds[thresholds.Length - 1] };
        }

        public static ColumnColoring RedGreen(double low, double mid, double high)
            => new ColumnColoring { Mode = ColumnColorMode.RedGreen, Low = low, Mid = mid, High = high };

        public static ColumnColoring FromGradient(GradientInfo gradient)
            => new ColumnColoring { Mode = ColumnColorMode.Custom, Custom = gradient };

        /// <summary>The values an editor shows and takes back: low, mid and high for heat and red-green, a copy of the thresholds for blue, and null for any other mode.</summary>
        public double[] EditableValues {
            get {
                switch (Mode) {
                case ColumnColorMode.Heat:
                case ColumnColorMode.RedGreen:
                    return new[] { Low, Mid, High };
                case ColumnColorMode.Blue:
                    // A copy, so an editor changing the array does not change this coloring.
                    return (double[])Thresholds.Clone();
                default:
                    return null;
                }
            }
        }

        /// <summary>The label for each editable value of a mode, or null for a mode with none.</summary>
        public static string[] ValueLabels(ColumnColorMode mode) {
            switch (mode) {
            case ColumnColorMode.Blue: return new[] { "Yellow at", "Plain at", "Blue at", "Deep blue at", "Deepest blue at (red beyond)" };
            case ColumnColorMode.Heat: return new[] { "Starts at", "Half strength at", "Full strength at" };
            case ColumnColorMode.RedGreen: return new[] { "Full red at", "Plain at", "Full green at" };
            default: return null;
            }
        }

        /// <summary>The same mode with the edited values in place, or null when they do not make up a valid coloring of this mode.</summary>
        public ColumnColoring WithValues(double[] values) {
            if (values == null) return null;
            switch (Mode) {
            case ColumnColorMode.Heat:
            case ColumnColorMode.RedGreen:
                // Written as !(a < b) so NaN also fails; the values must strictly rise, as 0, 5,
                // 10 do and 0, 5, 5 do not.
                if (values.Length != 3 || values.Any(v => double.IsNaN(v) || double.IsInfinity(v)) || !(values[0] < values[1]) || !(values[1] < values[2]))
                    return null;
                return Mode == ColumnColorMode.Heat ? Heat(values[0], values[1], values[2]) : RedGreen(values[0], values[1], values[2]);
            case ColumnColorMode.Blue:
                // Checked here as well as in Blue, because Blue would otherwise silently
                // substitute the default thresholds for bad input.
                return ColoringRules.ValidThresholds(values) ? Blue(values) : null;
            default:
                return null;
            }
        }

        /// <summary>A short text of the coloring's values, or null when it has none.</summary>
        public string Describe() {
            CultureInfo culture = CultureInfo.CurrentCulture;
            switch (Mode) {
            case ColumnColorMode.Blue:
                // Two decimals at most, in the current culture: 1.5 shows as "1.5" and 2 as "2".
                return string.Join(" · ", Thresholds.Select(v => v.ToString("0.##", culture)));
            case ColumnColorMode.Heat:
            case ColumnColorMode.RedGreen:
                return string.Join(" · ", new[] { Low, Mid, High }.Select(v => v.ToString("0.##", culture)));
            case ColumnColorMode.Custom:
                return Custom == null ? (string)null : string.Join(" · ", Custom.Map.Keys.Select(v => v.ToString("0.##", culture)));
            default:
                return null;
            }
        }
    }
}
