using System;
using System.Globalization;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Where a column's value sits in its range - the %R column's own reading of
    /// a 0-100 number.
    ///
    /// Two shapes: a mark clamped inside the bar, and the CLASSIC bar growing
    /// from the middle, its opacity stepped by the value.
    ///
    /// This is the rule, with no view in it, because the number is the same
    /// wherever it is shown.
    /// </summary>
    public static class PositionInRange
    {
        /// <summary>
        /// The middle of the range.
        /// </summary>
        public const double Center = 50;

        /// <summary>
        /// Whether a column's values are a position in a 0-100 range: its
        /// graphics is "%R".
        /// </summary>
        public static bool Is(ColumnInfo column) => column != null && column.Graphics == "%R";

        /// <summary>
        /// Where a reading says the value is - or none, for a text that is not
        /// a number: blank, a word, NaN. A trailing percent sign is allowed.
        /// </summary>
        public static double? Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;

            double value;

            // The current culture decides the decimal and thousands separators, so "1,5" differs
            // between cultures.
            if (!double.TryParse(text.Trim().TrimEnd('%'),
                                 NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value))
                return null;

            // Texts like "NaN" or "Infinity" parse successfully, so they are rejected here.
            return double.IsNaN(value) || double.IsInfinity(value) ? (double?)null : value;
        }

        /// <summary>
        /// The mark drawn on a %R cell, and whether its value is beyond an end -
        /// in which case it is pinned against the end it cannot leave.
        ///
        /// The position is the value clamped to 0-100, as a fraction. Above
        /// Center is the bull zone, below it the bear zone.
        /// </summary>
        public static RangeMark Mark(double? value)
        {
            var mark = new RangeMark();

            if (value == null || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) return mark;

            double v = value.Value;

            mark.HasValue    = true;
            // Clamped before scaling: 130 gives position 1, 25 gives 0.25.
            mark.Position    = Math.Max(0, Math.Min(100, v)) / 100;
            mark.BeyondLow   = v < 0;
            mark.BeyondHigh  = v > 100;
            // Exactly 50 is in neither zone.
            mark.Zone        = v > Center ? RangeZone.Bull : v < Center ? RangeZone.Bear : RangeZone.None;

            return mark;
        }

        /// <summary>
        /// The opacity of a classic bar at a 0-100 value, stepped by tens:
        /// fully opaque at the ends, faintest next to Center, and none at
        /// Center itself.
        ///
        /// Out-of-range values fall in the outermost step: fully opaque.
        /// </summary>
        public static byte ClassicAlpha(double value)
        {
            if (value < Center)
            {
                // Steps of ten toward the low end: 5 gives 0xFF, 35 gives 0x66, 45 gives 0x33; any
                // value below 0 gives 0xFF.
                return (byte)(value < 10 ? 0xFF : value < 20 ? 0xCC : value < 30 ? 0x99 : value < 40 ? 0x66 : 0x33);
            }

            if (value > Center)
            {
                return (byte)(value < 60 ? 0x33 : value < 70 ? 0x66 : value < 80 ? 0x99 : value < 90 ? 0xCC : 0xFF);
            }

            // Reached at exactly 50, and also for NaN, since every comparison with NaN is false.
            return 0x00;
        }

        /// <summary>
        /// The CLASSIC bar a %R value asks for: which end it grows from and how
        /// much of it, for a view to paint.
        ///
        /// Below Center it grows toward the low end, above it toward the high
        /// end.
        /// </summary>
        public static ClassicBar Classic(double? value)
        {
            var bar = new ClassicBar();

            if (value == null || double.IsNaN(value.Value) || double.IsInfinity(value.Value)) return bar;

            double v = value.Value;

            bar.HasValue = true;

            // Beyond an end the bar fills the cell solidly at that end.
            if (v < 0)
            {
                // Out of range gives a full, opaque bar at the end the value passed.
                bar.Side = RangeSide.Low; bar.Solid = true; bar.Fraction = 1; bar.Alpha = 0xFF;
                return bar;
            }

            if (v > 100)
            {
                bar.Side = RangeSide.High; bar.Solid = true; bar.Fraction = 1; bar.Alpha = 0xFF;
                return bar;
            }

            bar.Side     = v < Center ? RangeSide.Low : v > Center ? RangeSide.High : RangeSide.None;
            // The fraction of half the bar: 80 gives 30 / 50 = 0.6 toward High, 50 gives 0.
            bar.Fraction = Math.Abs(v - Center) / Center;
            bar.Alpha    = ClassicAlpha(v);

            return bar;
        }
    }
}
