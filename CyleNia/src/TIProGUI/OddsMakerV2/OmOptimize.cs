using System;
using System.Globalization;
using System.Linq;
using CyleNia.TIProGUI.OddsMakerClassic;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public enum OmHeatKind
    {
        None,
        Good,
        Bad,
        Volume
    }

    /// <summary>
    /// A cell's heat: which color, how strong. Strength 0..1 grows from the
    /// metric's middle toward the column's good or bad end. Volume cells
    /// color by their share of the column top.
    /// </summary>
    public struct OmHeat
    {
        public static readonly OmHeat None = new OmHeat(OmHeatKind.None, 0);

        public OmHeat(OmHeatKind kind, double strength)
        {
            Kind = kind;
            Strength = strength;
        }

        public OmHeatKind Kind;
        public double Strength;
    }

    /// <summary>
    /// The middles heat measures from. PF's default is 1.0 breakeven, WIN%'s
    /// default is 50, gain's default is 0.
    /// </summary>
    public sealed class OmHeatMiddles
    {
        public double Gain;
        public double ProfitFactor = 1.0;
        public double WinRate = 50.0;
    }

    /// <summary>
    /// A filter range for the "Set Strategy" menu lines: the filter's
    /// internal code and display name plus an optional min and max.
    /// </summary>
    public sealed class OmRangeChoice
    {
        /// <summary>The internal filter code; range inputs speak internal codes.</summary>
        public string Code { get; set; }
        /// <summary>Display filter name.</summary>
        public string Description { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }

        /// <summary>True when the range leaves the group's events out rather than keeping them.</summary>
        public bool Excludes { get; set; }

        /// <summary>The same choice with any upper bound left off: "at least x".</summary>
        public OmRangeChoice WithMinOnly()
        {
            // Excludes is not copied, so the derived choice always keeps events.
            return new OmRangeChoice { Code = Code, Description = Description, Min = Min, Max = null };
        }

        /// <summary>The same choice with any lower bound left off: "less than x".</summary>
        public OmRangeChoice WithMaxOnly()
        {
            return new OmRangeChoice { Code = Code, Description = Description, Min = null, Max = Max };
        }

        /// <summary>True when the range names a filter and has a bound a strategy can take.</summary>
        public bool CanUse { get { return !string.IsNullOrEmpty(Code) && (Min.HasValue || Max.HasValue); } }

        /// <summary>The lower bound as a number; no bound is minus infinity.</summary>
        public double From { get { return Min ?? double.NegativeInfinity; } }

        /// <summary>The upper bound as a number; no bound is infinity.</summary>
        public double To { get { return Max ?? double.PositiveInfinity; } }

        /// <summary>The same choice with both bounds off.</summary>
        public OmRangeChoice WithNeither()
        {
            return new OmRangeChoice { Code = Code, Description = Description };
        }
    }

    /// <summary>
    /// Helpers for the Performance Table: cell colors, the range choices for
    /// a cell or a group of buckets, and the "Set Strategy" menu lines.
    /// Numbers are formatted culture-invariant.
    /// </summary>
    public static class OmOptimize
    {
        /// <summary>
        /// The heat of one cell. Number of Trades and Percent of Total color
        /// by volume against the column top. Other columns are good above the
        /// metric's middle, scaled up to the column max, and bad at or below
        /// it, scaled down to the column min.
        /// </summary>
        public static OmHeat Heat(PerformanceMetric metric, double value,
            double columnMin, double columnMax, OmHeatMiddles middles)
        {
            // NaN values and missing middles get no color rather than throwing.
            if (double.IsNaN(value) || middles == null)
            {
                return OmHeat.None;
            }
            // Trade counts and shares of total are measured against the column top, not a middle,
            // since more is only more volume, not better.
            if (metric == PerformanceMetric.NumTrades
                || metric == PerformanceMetric.PercentOfTotal)
            {
                return columnMax > 0
                    ? new OmHeat(OmHeatKind.Volume, Clamp(2.0 * (value / columnMax) - 1.0))
                    : OmHeat.None;
            }
            double middle = metric == PerformanceMetric.PF ? middles.ProfitFactor
                : metric == PerformanceMetric.WinPercent ? middles.WinRate : middles.Gain;
            // Infinities are checked before the span math, which would otherwise give NaN or
            // infinite strength; an infinite PF from no losses is full Good.
            if (double.IsPositiveInfinity(value))
            {
                return new OmHeat(OmHeatKind.Good, 1.0);
            }
            if (double.IsNegativeInfinity(value))
            {
                return new OmHeat(OmHeatKind.Bad, 1.0);
            }
            // A value equal to the middle falls through to the Bad branch, where it usually clamps
            // to 0 strength.
            if (value > middle)
            {
                double span = columnMax - middle;
                // A zero or negative span means no cell can sit above the middle in range, so no
                // color is shown.
                return span > 0
                    ? new OmHeat(OmHeatKind.Good, Clamp(2.0 * ((value - middle) / span) - 1.0))
                    : OmHeat.None;
            }
            double below = middle - columnMin;
            // Bad strength mirrors it: middle 0, min -100, value -75 gives 1-2*0.25 = 0.5;
            // anything above -50 gives 0.
            return below > 0
                ? new OmHeat(OmHeatKind.Bad, Clamp(1.0 - 2.0 * ((value - columnMin) / below)))
                : OmHeat.None;
        }

        private static double Clamp(double v)
        {
            return v < 0 ? 0 : (v > 1 ? 1 : v);
        }

        /// <summary>
        /// The ready choice for a cell's own bucket. Null when the
        /// <see cref="PerformanceResult"/> carries no concrete range.
        /// </summary>
        public static OmRangeChoice RangeOf(PerformanceResult row, string description)
        {
            if (row == null || string.IsNullOrEmpty(row.InternalCode))
            {
                return null;
            }
            // Both report bounds are required; an open-ended bucket yields no choice.
            return row.ReportMin.HasValue && row.ReportMax.HasValue
                ? RangeFromBounds(row.InternalCode, description, row.ReportMin.Value, row.ReportMax.Value)
                : null;
        }

        /// <summary>
        /// A bucket's ready choice from its two bounds -- the upper one made
        /// exclusive by one step below it.
        /// </summary>
        public static OmRangeChoice RangeFromBounds(string code, string description, double min, double top)
        {
            if (string.IsNullOrEmpty(code) || double.IsNaN(min) || double.IsInfinity(min)
                || double.IsNaN(top) || double.IsInfinity(top))
            {
                return null;
            }
            return new OmRangeChoice
            {
                Code = code,
                Description = description ?? code,
                Min = min,
                Max = top - Less(top - min)
            };
        }

        public static OmRangeChoice KeepGroup(string code, string description, double groupMin, double groupMax, bool lowest, bool highest)
        {
            // A group that is both lowest and highest covers everything, so there is no range to
            // set.
            if (string.IsNullOrEmpty(code) || double.IsNaN(groupMin) || double.IsNaN(groupMax) || (lowest && highest))
            {
                return null;
            }
            var choice = new OmRangeChoice { Code = code, Description = description ?? code };
            // The lowest group leaves its min open and the highest leaves its max open, so values
            // beyond the scanned buckets stay in.
            if (!lowest)
            {
                choice.Min = groupMin;
            }
            if (!highest)
            {
                choice.Max = groupMax;
            }
            return choice;
        }

        /// <summary>
        /// The range that leaves a bucket out: at least the next bucket's min
        /// when it is the lowest, at most the previous bucket's max when it is
        /// the highest, both otherwise. Null when a needed bound is missing or
        /// the bucket is both lowest and highest.
        /// </summary>
        public static OmRangeChoice LeaveOutGroup(string code, string description, double previousMax, double nextMin, bool lowest, bool highest)
        {
            if (string.IsNullOrEmpty(code) || lowest && highest)
            {
                return null;
            }
            var choice = new OmRangeChoice { Code = code, Description = description ?? code, Excludes = true };
            if (lowest)
            {
                if (double.IsNaN(nextMin))
                {
                    return null;
                }
                choice.Min = nextMin;
            }
            else if (highest)
            {
                if (double.IsNaN(previousMax))
                {
                    return null;
                }
                choice.Max = previousMax;
            }
            else
            {
                if (double.IsNaN(previousMax) || double.IsNaN(nextMin))
                {
                    return null;
                }
                // A middle bucket is left out with Min above Max, so the range only works as an
                // exclusion flagged by Excludes.
                choice.Min = nextMin;
                choice.Max = previousMax;
            }
            return choice;
        }

        /// <summary>
        /// The step below a bucket's top: 0.01 for widths of 0.1 or more, a
        /// tenth of the width for narrower buckets, 0 for none.
        /// </summary>
        private static double Less(double width)
        {
            if (width >= 0.1)
            {
                return 0.01;
            }
            // Width 0.05 gives a step of 0.005; a zero or negative width gives 0 so Max equals the
            // top.
            return width > 0 ? width / 10.0 : 0.0;
        }

        /// <summary>
        /// A number as Range Input text: rounded to six places, invariant-culture.
        /// </summary>
        public static string Format(double value)
        {
            // Rounding to six places hides float noise such as 19.990000000000002 before the text
            // reaches a range input.
            string s = Math.Round(value, 6).ToString("0.######", CultureInfo.InvariantCulture);
            return s == "-0" ? "0" : s;    // negative zero is still zero
        }

        // -- The "Set Strategy" menu lines --------------------------------------
        public static string MinOnlyText(OmRangeChoice r)
        {
            // Min must have a value here; a choice from WithMaxOnly would throw.
            return "Set Strategy Min Value of " + r.Description + " to " + Format(r.Min.Value);
        }

        public static string MaxOnlyText(OmRangeChoice r)
        {
            // Max must have a value here; a choice from WithMinOnly would throw.
            return "Set Strategy Max Value of " + r.Description + " to " + Format(r.Max.Value);
        }

        public static string BothText(OmRangeChoice r)
        {
            return "Set Strategy Min Value of " + r.Description + " to " + Format(r.Min.Value)
                + " and Max Value to " + Format(r.Max.Value);
        }

        /// <summary>
        /// The ticked rows as one row: its range runs from the lowest bound to the highest of
        /// rows over the same filter. Null when no row is ticked or the rows are over different filters.
        /// </summary>
        public static OmReportRow Combined(System.Collections.Generic.List<OmReportRow> rows)
        {
            var usable = rows == null ? new System.Collections.Generic.List<OmReportRow>()
                : rows.FindAll(r => r != null && r.Range != null && r.Range.CanUse);
            if (usable.Count == 0) return null;
            string code = usable[0].Range.Code;
            if (usable.Exists(r => r.Range.Code != code)) return null;
            // An open end on any row leaves that end open for the whole.
            bool openLow = usable.Exists(r => !r.Range.Min.HasValue);
            bool openHigh = usable.Exists(r => !r.Range.Max.HasValue);
            var range = new OmRangeChoice
            {
                Code = code,
                Description = usable[0].Range.Description,
                Min = openLow ? (double?)null : usable.Min(r => r.Range.Min.Value),
                Max = openHigh ? (double?)null : usable.Max(r => r.Range.Max.Value),
            };
            return new OmReportRow
            {
                Group = string.Join(", ", usable.ConvertAll(r => r.Group)),
                Trades = usable.Sum(r => r.Trades),
                Range = range,
            };
        }

        /// <summary>
        /// Puts a row's range to use through <paramref name="use"/>; a row whose range a strategy
        /// cannot take is rejected.
        /// </summary>
        public static OmUseResult Ask(OmReportRow row, Action<OmRangeChoice> use)
        {
            if (row == null || row.Range == null || !row.Range.CanUse || use == null) return OmUseResult.Rejected;
            use(row.Range);
            return OmUseResult.Accepted;
        }

        /// <summary>The More menu of the breakdown: the ticked rows together, this row, or the ticked rows' tightest range.</summary>
        public static System.Windows.UIElement Menu(Action best, Action here, Action tightest)
        {
            var items = new System.Windows.Controls.StackPanel { MinWidth = 240 };
            Action<string, string, Action> add = (text, id, click) =>
            {
                var b = new System.Windows.Controls.Button
                {
                    Content = text, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    Padding = new System.Windows.Thickness(12, 5, 12, 5), Focusable = false,
                    Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new System.Windows.Thickness(0),
                };
                System.Windows.Automation.AutomationProperties.SetAutomationId(b, id);
                b.Click += (s, e) => click();
                items.Children.Add(b);
            };
            add("Use this row's range", "OptimizeMenuHere", here);
            add("Use the ticked rows together", "OptimizeMenuBest", best);
            add("Use the ticked rows' tightest range", "OptimizeMenuTightest", tightest);
            var menu = new System.Windows.Controls.Border { Child = items, CornerRadius = new System.Windows.CornerRadius(8), BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(0, 4, 0, 4) };
            menu.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "SurfaceBrush");
            menu.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineHoverBrush");
            return menu;
        }

        /// <summary>The menu line for a way to use a range, without its numbers.</summary>
        public static string Phrase(OmRangeUse use)
        {
            switch (use)
            {
                case OmRangeUse.MinOnly: return "Set only its minimum in the strategy";
                case OmRangeUse.MaxOnly: return "Set only its maximum in the strategy";
                case OmRangeUse.Edit: return "Edit the filter in the strategy";
                default: return "Set its minimum and maximum in the strategy";
            }
        }

        /// <summary>The menu line for editing the filter in the strategy.</summary>
        public static string EditText(OmRangeChoice r)
        {
            return "Edit " + r.Description + " in Strategy";
        }
    }
}
