using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>Color arithmetic shared by the treemap and the scatter: tile fills, mixing and readable contrast.</summary>
    public static class TreemapColors
    {
        /// <summary>A change of this many percent gets the full color.</summary>
        public const double FullAtPercent = 8.0;
        const double Floor = 0.3;
        /// <summary>The strength given to every value when there are fewer than two distinct ones.</summary>
        public const double Even = 0.65;

        public static double Strength(double change)
        {
            if (double.IsNaN(change) || double.IsInfinity(change))
                return 0.0;
            // A linear ramp: a change of 4 gives 0.5, and a change of 8 or more gives 1.
            return Math.Min(1.0, Math.Abs(change) / FullAtPercent);
        }

        public static Color Fill(double change, Color flat, Color gain, Color loss)
        {
            if (double.IsNaN(change) || double.IsInfinity(change))
                return flat;
            // Even a change of zero gets 30% of the gain color; the color reaches full strength at
            // 1.0.
            return Mix(flat, change >= 0.0 ? gain : loss, Floor + 0.7 * Strength(change));
        }

        public static Color Fill(double strength, bool up, Color flat, Color gain, Color loss)
        {
            if (double.IsNaN(strength) || double.IsInfinity(strength))
                return flat;
            return Mix(flat, up ? gain : loss, Floor + 0.7 * Math.Max(0.0, Math.Min(1.0, strength)));
        }

        /// <summary>Each value's rank among the distinct values, from 0 to 1; NaN for values that aren't numbers.</summary>
        public static double[] Strengths(IList<double> values, bool strongestIsHigh = true)
        {
            double[] strengths = new double[values.Count];
            List<double> distinct = new List<double>();
            foreach (double value in values)
            {
                // Linear Contains and IndexOf make this quadratic in the number of distinct
                // values.
                if (!double.IsNaN(value) && !double.IsInfinity(value) && !distinct.Contains(value))
                    distinct.Add(value);
            }
            distinct.Sort();
            for (int i = 0; i < strengths.Length; i++)
            {
                double value = values[i];
                if (double.IsNaN(value) || double.IsInfinity(value))
                    strengths[i] = double.NaN;
                else if (distinct.Count < 2)
                    strengths[i] = Even;
                else
                {
                    // The rank is evenly spaced by position, not by size. For the distinct values
                    // 1, 5 and 100, the ranks are 0, 0.5 and 1.
                    double rank = (double)distinct.IndexOf(value) / (distinct.Count - 1);
                    strengths[i] = strongestIsHigh ? rank : 1.0 - rank;
                }
            }
            return strengths;
        }

        public static Color Mix(Color a, Color b, double t)
        {
            t = Math.Max(0.0, Math.Min(1.0, t));
            return Color.FromRgb(Channel(a.R, b.R, t), Channel(a.G, b.G, t), Channel(a.B, b.B, t));
        }

        static byte Channel(byte from, byte to, double t)
        {
            // Rounded, so mixing at t=0.5 from 0 to 255 gives 128.
            return (byte)Math.Round(from + (to - from) * t);
        }

        /// <summary>The light ink on a dark surface, the dark one otherwise.</summary>
        public static Color Ink(Color surface, Color light, Color dark)
        {
            return Luminance(surface) < 0.4 ? light : dark;
        }

        /// <summary>The color, moved toward black or white just far enough to reach the contrast asked for against the ink.</summary>
        public static Color Readable(Color color, Color ink, double minContrast = 4.5)
        {
            if (Contrast(color, ink) >= minContrast)
                return color;
            // Moves away from the ink: toward black under light ink, toward white under dark ink.
            Color target = Luminance(ink) > 0.5 ? Colors.Black : Colors.White;
            double low = 0.0, high = 1.0;
            // Bisection over the mix amount. After 24 halvings, high is the smallest mix found
            // that meets the contrast. If even full black or white falls short, it ends near 1.
            for (int i = 0; i < 24; i++)
            {
                double middle = (low + high) / 2.0;
                if (Contrast(Mix(color, target, middle), ink) >= minContrast)
                    high = middle;
                else
                    low = middle;
            }
            return Mix(color, target, high);
        }

        public static double Contrast(Color a, Color b)
        {
            double first = Luminance(a), second = Luminance(b);
            // The WCAG contrast ratio, from 1 for equal colors up to 21 for black against white.
            return (Math.Max(first, second) + 0.05) / (Math.Min(first, second) + 0.05);
        }

        public static double Luminance(Color c)
        {
            return 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B);
        }

        static double Linear(byte channel)
        {
            double value = channel / 255.0;
            // The sRGB transfer curve, using the WCAG threshold of 0.03928.
            return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }
    }
}
