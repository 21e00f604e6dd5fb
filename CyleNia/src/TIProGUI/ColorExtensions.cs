using System;
using System.Drawing;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Colour tests and shades used to theme the chart from its background colour.
    /// </summary>
    public static class ColorExtensions
    {
        /// <summary>
        /// True when the colour's perceived brightness (0 black to 1 white, green weighing most)
        /// is below threshold, so light text and dark-theme images belong on it.
        /// </summary>
        public static bool IsDark(this Color color, float threshold = 0.5f)
        {
            double brightness = (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255.0;
            return brightness < threshold;
        }

        /// <summary>The colour with each channel made 10% darker per step; alpha is kept.</summary>
        public static Color Darken(this Color color, int steps)
        {
            double factor = Math.Max(0, 1 - 0.1 * steps);
            return Color.FromArgb(color.A, (int)(color.R * factor), (int)(color.G * factor), (int)(color.B * factor));
        }
    }
}
