using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// One point of a colour scale: a value and the colours below, at and above it.
    /// </summary>
    public sealed class GradientStop
    {
        /// <summary>Where the statistic has to be to take this colour.</summary>
        public double Value { get; set; }

        public Color Below { get; set; }

        /// <summary>The stop's own colour.</summary>
        public Color At { get; set; }

        public Color Above { get; set; }

        public GradientStop()
        {
        }

        /// <summary>A stop with one colour on every side.</summary>
        public GradientStop(double value, Color color)
        {
            Value = value;
            Below = At = Above = color;
        }

        /// <summary>
        /// The colour the stop reports. Setting it changes the colour at and above the stop,
        /// and below it too unless the stop has a hard edge.
        /// </summary>
        public Color Color
        {
            // Above stands for the stop, so a hard-edged stop reports the colour on its upper
            // side.
            get { return Above; }
            set
            {
                // HardEdge is read before any colour changes, because setting Above first would
                // alter what it reports.
                bool hard = HardEdge;
                Above = At = value;
                if (!hard) Below = value;
            }
        }

        /// <summary>Whether the colours below and above the stop differ.</summary>
        public bool HardEdge
        {
            // Compared as ARGB values so that a named colour and the same unnamed colour count as
            // equal.
            get { return Below.ToArgb() != Above.ToArgb(); }
        }

        public GradientStop Copy()
        {
            // A new object with the same values; Color is a struct, so the colours do not share
            // state with the original.
            return new GradientStop { Value = Value, Below = Below, At = At, Above = Above };
        }
    }

    /// <summary>
    /// The colour scale as data: conversion to and from the engine's GradientInfo, palette
    /// application, ranges and suggested stop values.
    /// </summary>
    public static class GradientModel
    {
        /// <summary>
        /// The stops of the engine's scale, in the engine's order.
        /// </summary>
        public static List<GradientStop> StopsOf(GradientInfo gradient)
        {
            List<GradientStop> stops = new List<GradientStop>();
            // A null gradient or map gives an empty list rather than an error.
            if (gradient?.Map == null) return stops;
            foreach (KeyValuePair<double, GradientInfo.ColorForPoint> pair in gradient.Map)
            {
                stops.Add(new GradientStop
                {
                    Value = pair.Key,
                    Below = pair.Value.Below,
                    At = pair.Value.At,
                    Above = pair.Value.Above
                });
            }
            return stops;
        }

        /// <summary>
        /// The engine's own object built from the window's stops.
        /// </summary>
        public static GradientInfo ToGradient(IEnumerable<GradientStop> stops)
        {
            GradientInfo gradient = new GradientInfo();
            foreach (GradientStop stop in stops ?? Enumerable.Empty<GradientStop>())
                gradient.Add(stop.Value, stop.Below, stop.At, stop.Above);
            return gradient;
        }

        /// <summary>
        /// The same scale the other way round: each value keeps its place and takes the
        /// colours of its mirror stop, with below and above swapped.
        /// </summary>
        public static List<GradientStop> Flip(IList<GradientStop> stops)
        {
            // Sorted first so the mirror of the lowest stop is the highest; unsorted input would
            // pair the wrong stops.
            List<GradientStop> ordered = stops.OrderBy(s => s.Value).ToList();
            List<GradientStop> flipped = new List<GradientStop>();
            for (int i = 0; i < ordered.Count; i++)
            {
                // With five stops, stop 0 takes stop 4's colours and the middle stop keeps its
                // own.
                GradientStop mirror = ordered[ordered.Count - 1 - i];
                flipped.Add(new GradientStop
                {
                    Value = ordered[i].Value,
                    Below = mirror.Above,
                    At = mirror.At,
                    Above = mirror.Below
                });
            }
            return flipped;
        }

        /// <summary>
        /// Stop values for a scale with no stops of its own: five around zero for a signed
        /// statistic, five over 0 to 100 otherwise.
        /// </summary>
        public static double[] DefaultValues(bool signed)
        {
            return signed ? new double[] { -10, -3, 0, 3, 10 } : new double[] { 0, 25, 50, 75, 100 };
        }

        /// <summary>
        /// The colour a palette gives value t between its colours, 0 at the first and 1 at the
        /// last, blended linearly between neighbours.
        /// </summary>
        public static Color Sample(IList<Color> palette, double t)
        {
            if (palette == null || palette.Count == 0) return Color.White;
            if (palette.Count == 1) return palette[0];
            // Values outside 0 to 1 are held at the ends. With five colours and t = 0.6, scaled is
            // 2.4, so the blend is 40% of the way from colour 2 to colour 3.
            t = Math.Max(0, Math.Min(1, t));
            double scaled = t * (palette.Count - 1);
            // Capped at Count - 2 so that t = 1 uses the last pair with f = 1 instead of reading
            // past the end.
            int i = Math.Min(palette.Count - 2, (int)Math.Floor(scaled));
            double f = scaled - i;
            Color a = palette[i], b = palette[i + 1];
            // Alpha is always 255; any transparency in the palette is dropped.
            return Color.FromArgb(255,
                (int)Math.Round(a.R + (b.R - a.R) * f),
                (int)Math.Round(a.G + (b.G - a.G) * f),
                (int)Math.Round(a.B + (b.B - a.B) * f));
        }

        /// <summary>
        /// The same stops, sorted, with their colours taken from the palette in turn. The values
        /// stay where they were; with no stops the default values are used.
        /// </summary>
        /// <param name="palette">The palette's colours, lowest first.</param>
        /// <param name="signed">Chooses the default values when there are no stops.</param>
        public static List<GradientStop> ApplyPalette(IList<GradientStop> stops, IList<Color> palette, bool signed)
        {
            List<GradientStop> mapped = (stops ?? new List<GradientStop>()).OrderBy(s => s.Value)
                .Select(s => s.Copy()).ToList();
            if (mapped.Count == 0)
                mapped = DefaultValues(signed).Select(v => new GradientStop(v, Color.White)).ToList();

            int n = mapped.Count;
            for (int i = 0; i < n; i++)
            {
                // A single stop takes the palette's middle; otherwise the stops are spread evenly
                // from 0 to 1 by index, not by value.
                Color colour = Sample(palette, n == 1 ? 0.5 : i / (double)(n - 1));
                // A stop with a hard edge keeps one, taking the colour halfway to its lower neighbour below it.
                bool hard = mapped[i].HardEdge;
                mapped[i].At = mapped[i].Above = colour;
                // The lowest stop has no lower neighbour, so its hard edge is lost and all three
                // of its colours become the same.
                mapped[i].Below = hard && i > 0 ? Sample(palette, (i - 0.5) / (n - 1)) : colour;
            }
            return mapped;
        }

        /// <summary>
        /// The range the scale and its gauge are drawn over: the stops' span padded on both ends.
        /// </summary>
        public static void Range(IList<GradientStop> stops, bool signed, out double low, out double high)
        {
            if (stops == null || stops.Count == 0)
            {
                // With no stops the range pads the default values: -10 to 10 becomes -12 to 12,
                // and 0 to 100 becomes -10 to 110.
                low = signed ? -12 : -10;
                high = signed ? 12 : 110;
                return;
            }
            double min = stops.Min(s => s.Value), max = stops.Max(s => s.Value);
            double span = max - min;
            // A single stop has no span of its own, so it is given a pad based on its size.
            double pad = span <= 0 ? Math.Max(1, Math.Abs(min) * 0.2) : span * 0.12;
            low = min - pad;
            high = max + pad;
        }

        /// <summary>
        /// A step that lays out cleanly -- 1, 2 or 5 times a power of ten -- for a span,
        /// aiming for roughly a hundred steps along it.
        /// </summary>
        public static double NiceStep(double span)
        {
            // A zero, negative, NaN or infinite span has no usable log, so the step falls back to
            // 1.
            if (span <= 0 || double.IsNaN(span) || double.IsInfinity(span)) return 1;
            // A span of 37 gives raw 0.37, pow 0.1 and f 3.7, so the step is 0.5.
            double raw = span / 100;
            double pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double f = raw / pow;
            return (f < 1.5 ? 1 : f < 3.5 ? 2 : f < 7.5 ? 5 : 10) * pow;
        }

        /// <summary>The nearest multiple of a step.</summary>
        public static double Round(double value, double step)
        {
            // The step must not be zero, or the division gives NaN or infinity.
            return Math.Round(value / step) * step;
        }

        /// <summary>
        /// The value rounded to a number of significant figures -- with two, 0.3453 becomes 0.35
        /// and 2813 becomes 2800.
        /// </summary>
        public static double RoundFigures(double value, int figures)
        {
            // Zero, NaN and infinity have no usable log and are returned unchanged.
            if (value == 0 || double.IsNaN(value) || double.IsInfinity(value)) return value;
            double magnitude = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))) + 1 - figures);
            return Math.Round(value / magnitude) * magnitude;
        }

        /// <summary>
        /// Whether the values want a log scale rather than a linear one: all positive, and the
        /// largest at least 30 times the smallest.
        /// </summary>
        public static bool WantsLogScale(IEnumerable<double> values)
        {
            List<double> usable = (values ?? Enumerable.Empty<double>()).Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
            // The ratio test needs every value above zero, since a log scale cannot show zero or
            // negatives.
            if (usable.Count < 2 || usable.Any(v => v <= 0)) return false;
            return usable.Max() / usable.Min() >= 30;
        }

        /// <summary>
        /// Stop values suggested from what the statistic has actually been doing.
        ///
        /// The ends are the 5% and 95% points of the values, so a single extreme does not
        /// define the scale. A signed statistic gets a symmetric scale around zero in round
        /// steps; a wide positive range gets five values spread on a logarithm; otherwise the
        /// ends and quarters are rounded to a nice step. Fewer than three values give none.
        /// </summary>
        public static double[] Suggest(IList<double> values, bool signed)
        {
            List<double> sorted = (values ?? new List<double>()).Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).OrderBy(v => v).ToList();
            if (sorted.Count < 3) return new double[0];

            // Nearest-rank percentile on the sorted values: with 21 values, the 5% point is index
            // 1 and the 95% point is index 19.
            double At(double p) { return sorted[(int)Math.Round(p * (sorted.Count - 1))]; }
            double low = At(0.05), high = At(0.95);

            // Both ends must straddle zero; a signed statistic that stays on one side goes through
            // the other branches.
            if (signed && low < 0 && high > 0)
            {
                double step = NiceStep(2 * Math.Max(-low, high));
                // For low = -4.2 and high = 7.9, the step is 0.2, the ends are ±8 and the inner
                // values ±2.6.
                double extreme = Math.Max(step, Round(Math.Max(-low, high), step));
                double inner = Math.Max(step, Round(extreme / 3, step));
                // Distinct: the inner values may round onto the ends.
                return new double[] { -extreme, -inner, 0, inner, extreme }.Distinct().ToArray();
            }

            if (WantsLogScale(new double[] { low, high }))
            {
                // Both ends are positive here because WantsLogScale requires it, so the logs are
                // defined.
                double lo = Math.Log10(low), hi = Math.Log10(high);
                return Enumerable.Range(0, 5).Select(i =>
                {
                    double v = Math.Pow(10, lo + (hi - lo) * i / 4);
                    // The ends are rounded to one figure and the inner values to two, so 1.3 to
                    // 130 gives about 1, 4.1, 13, 41 and 100.
                    return RoundFigures(v, i == 0 || i == 4 ? 1 : 2);
                }).Distinct().ToArray();
            }

            // Every value between the 5% and 95% points is the same, so one stop is offered.
            if (high <= low) return new double[] { RoundFigures(low, 2) };
            // Distinct: on a narrow span the rounded values may coincide.
            double s = NiceStep(high - low);
            return new double[] { low, At(0.25), At(0.5), At(0.75), high }.Select(v => Round(v, s)).Distinct().ToArray();
        }

        /// <summary>A value as a short number, with K, M or B for large ones.</summary>
        public static string Show(double value)
        {
            double magnitude = Math.Abs(value);
            if (magnitude >= 1e9) return (value / 1e9).ToString("0.##", CultureInfo.InvariantCulture) + "B";
            if (magnitude >= 1e6) return (value / 1e6).ToString("0.##", CultureInfo.InvariantCulture) + "M";
            // The K form starts at 10000, so values up to 9999 keep all their digits.
            if (magnitude >= 10000) return (value / 1000).ToString("0.##", CultureInfo.InvariantCulture) + "K";
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Whether a column's statistic can go both ways, judged from words in its description.
        /// </summary>
        public static bool IsSigned(string description, string units)
        {
            // The units argument plays no part; only the description is read.
            string d = (description ?? "").ToLowerInvariant();
            return d.Contains("change") || d.Contains("gap")
                || d.StartsWith("up ") || d.StartsWith("down ")
                || d.Contains("gain") || d.Contains("from the") || d.Contains("net ");
        }
    }
}
