using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;

namespace CyleNia.TIProGUI.TopListV2
{
    // Where one entry's symbol lands, and how large it is drawn.
    [SuppressMessage("Reliability", "S3898: Value types should implement IEquatable<T>.", Justification = "Fields are currently assigned by object initializer.")]
    public struct ScatterLabel
    {
        public int Index;
        public double DotX;
        public double DotY;
        public double X;
        public double Y;
        public double Width;
        public double Height;
        public double FontSize;
        public bool Leader;

        public double Right => X + Width;
        public double Bottom => Y + Height;
    }

    public sealed class ScatterResult
    {
        public ScatterResult(IReadOnlyList<ScatterLabel> labels, int notShown, int noPosition)
        {
            Labels = labels;
            NotShown = notShown;
            NoPosition = noPosition;
        }

        public IReadOnlyList<ScatterLabel> Labels { get; }
        public int NotShown { get; }      // entries whose symbol did not fit anywhere
        public int NoPosition { get; }    // entries missing a place on either axis
    }

    // Where each entry's symbol sits in a scatter chart.
    public static class ScatterLayout
    {
        public const double SmallestFont = 9;
        public const double LargestFont = 20;
        public const double Inset = 6;       // kept clear at the chart's edges
        public const double DotRadius = 3;   // half the drawn dot
        public const double Gap = 4;         // between a dot and its symbol
        public const double BoxMargin = 2.0; // kept clear between symbols
        public const double RingStep = 10;   // between rings of places tried
        public const int Rings = 8;          // how many rings of places are tried
        public const double MaxLeader = 84;
        public const double TextPadX = 5;
        public const double TextPadY = 2;

        // The range to draw an axis over: the extremes of the values, pulled in to the
        // quartiles' fence so a far-out value does not squash the rest.  NaN and infinity
        // are not numbers.  False when there are no numbers at all.
        public static bool Range(IReadOnlyList<double> values, out double low, out double high, double fence = 1.5)
        {
            low = high = double.NaN;
            var ordered = NumbersOf(values);
            if (ordered.Count == 0)
                return false;
            ordered.Sort();
            // With values 1, 2, 3, 4 and 100, the quartiles are 2 and 4, so the high end is pulled
            // in to 4 + 1.5 * 2 = 7.
            double q1 = Percentile(ordered, 0.25), q3 = Percentile(ordered, 0.75);
            double spread = q3 - q1;
            low = Math.Max(ordered[0], q1 - fence * spread);
            high = Math.Min(ordered[ordered.Count - 1], q3 + fence * spread);
            // A fence can cross over when most values are equal; then the plain extremes are used.
            if (!(high > low))
            {
                low = ordered[0];
                high = ordered[ordered.Count - 1];
            }
            if (!(high > low))
            {
                // All values equal: the range is widened by 1 either way so it is never empty.
                low -= 1;
                high += 1;
            }
            return true;
        }

        // Where one value falls between the ends of a chart's range, as 0 (the low end)
        // up to 1 (the high end).  NaN for a value that is not a number, or when the
        // range is empty.
        public static double Fraction(double value, double low, double high)
        {
            if (double.IsNaN(value) || double.IsInfinity(value) || !(high > low))
                return double.NaN;
            return Math.Max(0, Math.Min(1, (value - low) / (high - low)));
        }

        /// <summary>
        /// The middle of the values that are numbers, or NaN when there are none.
        /// </summary>
        public static double Median(IReadOnlyList<double> values)
        {
            var ordered = NumbersOf(values);
            if (ordered.Count == 0)
                return double.NaN;
            ordered.Sort();
            return Percentile(ordered, 0.5);
        }

        // NaN and "infinity" are not numbers among numbers.
        private static List<double> NumbersOf(IReadOnlyList<double> values)
        {
            return (values ?? new double[0]).Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
        }

        // The value at the given share (0 to 1) through an already sorted list, interpolating
        // between the two values either side of it when it falls between them.
        private static double Percentile(List<double> ascending, double percentile)
        {
            double position = Math.Max(0, Math.Min(1, percentile)) * (ascending.Count - 1);
            int below = (int)Math.Floor(position);
            // The Min keeps the last position, where below is already the last index, from reading
            // past the end.
            int above = Math.Min(ascending.Count - 1, below + 1);
            return ascending[below] + (ascending[above] - ascending[below]) * (position - below);
        }

        // How big each entry's symbol will be, as a share of the way from the smallest
        // magnitude to the biggest (0.65 for all of them when there is no spread at all).
        // With biggestIsHigh off, the smallest magnitude gets the biggest weight.
        public static double[] Weights(IReadOnlyList<double> sizes, bool biggestIsHigh = true)
        {
            int count = sizes?.Count ?? 0;
            var weight = new double[count];
            // With no entries these stay at their starting values and no weight is computed.
            double minimum = double.MaxValue, maximum = double.MinValue;
            for (int i = 0; i < count; i++)
            {
                double magnitude = Magnitude(sizes[i]);
                minimum = Math.Min(minimum, magnitude);
                maximum = Math.Max(maximum, magnitude);
            }
            for (int i = 0; i < count; i++)
            {
                // Every magnitude equal, or just one entry: the fixed middle weight avoids
                // dividing by zero.
                if (!(maximum > minimum))
                {
                    weight[i] = 0.65;
                    continue;
                }
                double share = (Magnitude(sizes[i]) - minimum) / (maximum - minimum);
                weight[i] = biggestIsHigh ? share : 1 - share;
            }
            return weight;
        }

        // The magnitude of a size; NaN and infinity count as 0.
        private static double Magnitude(double value)
        {
            return double.IsNaN(value) || double.IsInfinity(value) ? 0 : Math.Abs(value);
        }

        // The font size a symbol is drawn at: from "smallest" at weight 0 to "largest" at
        // weight 1, in between by weight.
        public static double FontFor(double weight, double smallest = SmallestFont, double largest = LargestFont)
        {
            return smallest + (largest - smallest) * Math.Max(0, Math.Min(1, double.IsNaN(weight) ? 0 : weight));
        }

        // The space one symbol needs, rounded up - measured where the text itself is laid
        // out; this is the estimate used when nothing measures yet.
        public static Size EstimateBox(string text, double fontSize)
        {
            // The width guesses each character at 0.62 of the font size and adds RingStep as spare
            // room.
            return new Size((text ?? "").Length * fontSize * 0.62 + RingStep,
                fontSize * 1.25 + 4);
        }

        // Every entry's place, biggest weight first, the earlier entry first on a tie.
        // Every symbol starts out at its own size (FontFor(weight)) and is stepped down a
        // pixel at a time while there is no free place for it, down to the smallest font.
        // Symbols that still do not fit are counted as not shown.
        public static ScatterResult Compute(IReadOnlyList<double> xs, IReadOnlyList<double> ys, IReadOnlyList<double> weights,
            IReadOnlyList<string> symbols, double width, double height, Func<string, double, Size> measure = null,
            double smallestFont = SmallestFont, double largestFont = LargestFont)
        {
            int count = xs?.Count ?? 0;
            if (ys == null || ys.Count != count || weights == null || weights.Count != count || symbols == null || symbols.Count != count)
                throw new ArgumentException("one place on each axis, one weight and one symbol for each entry");
            measure = measure ?? new Func<string, double, Size>(EstimateBox);

            var placed = new bool[count];
            var dotX = new double[count];
            var dotY = new double[count];
            int noPosition = 0;
            for (int i = 0; i < count; i++)
            {
                // Only NaN means no position; infinity is clamped to an edge below like any value
                // out of 0 to 1.
                if (double.IsNaN(xs[i]) || double.IsNaN(ys[i]))
                {
                    noPosition++;
                    continue;
                }
                placed[i] = true;
                // The fraction is clamped to 0 to 1, then spread across the chart less Inset at
                // each edge.
                dotX[i] = Inset + Math.Max(0, Math.Min(1, xs[i])) * Math.Max(0, width - 2 * Inset);
                // Screen y grows downward, so a high value is drawn near the top.
                dotY[i] = Inset + (1 - Math.Max(0, Math.Min(1, ys[i]))) * Math.Max(0, height - 2 * Inset);
            }
            // Dots are worked out first so that the counts stay right even with no space to draw
            // in.
            if (!(width > 0) || !(height > 0))
                return new ScatterResult(new ScatterLabel[0], count - noPosition, noPosition);

            // Heavier entries are placed first, so they get the best spots and sizes.
            var order = Enumerable.Range(0, count).Where(i => placed[i])
                .OrderByDescending(i => weights[i]).ThenBy(i => i).ToList();
            var shown = new List<ScatterLabel>();
            var atIndex = new ScatterLabel[count];
            var showing = new bool[count];
            int notShown = 0;
            foreach (int i in order)
            {
                bool done = false;
                double fontSize = FontFor(weights[i], smallestFont, largestFont);
                while (!done)
                {
                    // A starting size below the smallest font is raised to it before the first
                    // try.
                    fontSize = Math.Max(fontSize, smallestFont);
                    Size box = measure(symbols[i], fontSize);
                    foreach (var place in Places(dotX[i], dotY[i], box))
                    {
                        if (!Free(place, box, width, height, shown, dotX, dotY, placed))
                            continue;
                        var label = new ScatterLabel
                        {
                            Index = i, DotX = dotX[i], DotY = dotY[i],
                            X = place.X, Y = place.Y, Width = box.Width, Height = box.Height,
                            FontSize = fontSize, Leader = place.Leader,
                        };
                        shown.Add(label);
                        atIndex[i] = label;
                        showing[i] = true;
                        done = true;
                        break;
                    }
                    // Once the smallest font has been tried, the entry is given up on.
                    if (fontSize <= smallestFont)
                        break;
                    fontSize -= 1;   // nowhere for it at this size - a pixel smaller
                }
                if (!done)
                    notShown++;
            }
            var labels = new List<ScatterLabel>();
            // Labels are handed back in entry order rather than the order they were placed in.
            for (int i = 0; i < count; i++)
                if (showing[i])
                    labels.Add(atIndex[i]);
            return new ScatterResult(labels, notShown, noPosition);
        }

        // The spots tried for an entry's symbol, best first: above the dot, to the right,
        // to the left, below it, then the four corners around it, and then rings of places
        // further out, starting straight above the dot; those are marked as needing a leader.
        private static IEnumerable<Place> Places(double dx, double dy, Size box)
        {
            double w = box.Width, h = box.Height;
            // The eight near places sit Gap away from the dot, clear of its radius, and need no
            // leader.
            yield return new Place { X = dx - w / 2, Y = dy - Gap - h };
            yield return new Place { X = dx + Gap, Y = dy - h / 2 };
            yield return new Place { X = dx - Gap - w, Y = dy - h / 2 };
            yield return new Place { X = dx - w / 2, Y = dy + Gap };
            yield return new Place { X = dx + Gap, Y = dy - Gap - h };
            yield return new Place { X = dx - Gap - w, Y = dy - Gap - h };
            yield return new Place { X = dx + Gap, Y = dy + Gap };
            yield return new Place { X = dx - Gap - w, Y = dy + Gap };
            for (int ring = 1; ring <= Rings; ring++)
            {
                // Ring 1 lies 14 from the dot and ring 8 lies 84, the same as MaxLeader.
                double distance = Gap + ring * RingStep;
                for (int step = 0; step < 16; step++)
                {
                    // Sixteen steps of pi/8 go once around the dot, clockwise on screen.
                    double angle = step * Math.PI / 8;
                    double sx = Math.Sin(angle), sy = -Math.Cos(angle);   // starts straight above the dot
                    // The centre is pushed out by half the box as well, so the box's near edge
                    // lies about the ring's distance from the dot.
                    double cx = dx + sx * (distance + w / 2);
                    double cy = dy + sy * (distance + h / 2);
                    yield return new Place { X = cx - w / 2, Y = cy - h / 2, Leader = true };
                }
            }
        }

        private struct Place
        {
            public double X, Y;
            public bool Leader;
        }

        // Inside the chart, clear of every symbol already shown and off every dot.
        private static bool Free(Place place, Size box, double width, double height, List<ScatterLabel> done,
            double[] dotX, double[] dotY, bool[] hasDot)
        {
            double left = place.X, top = place.Y;
            double right = place.X + box.Width, bottom = place.Y + box.Height;
            // The box must lie wholly inside the chart; the inset is not kept clear.
            if (left < 0 || top < 0 || right > width || bottom > height)
                return false;
            foreach (var other in done)
                if (left < other.Right + BoxMargin && other.X < right + BoxMargin
                    && top < other.Bottom + BoxMargin && other.Y < bottom + BoxMargin)
                    return false;
            // Every dot counts, the entry's own dot too, so no symbol ever covers a dot, even ones
            // not yet labelled.
            for (int i = 0; i < hasDot.Length; i++)
            {
                if (!hasDot[i])
                    continue;
                if (left < dotX[i] + DotRadius && dotX[i] - DotRadius < right
                    && top < dotY[i] + DotRadius && dotY[i] - DotRadius < bottom)
                    return false;
            }
            return true;
        }
    }
}
