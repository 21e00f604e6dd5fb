using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// What colour the editor's controls type and tint themselves in, depending on the
    /// background they sit on: light ink on a dark background, dark ink on a light one.
    /// </summary>
    public static class PosterInk
    {
        public const string Ink = "Mc.PosterInkBrush";
        public const string InkMuted = "Mc.PosterInkMutedBrush";
        public const string Field = "Mc.PosterFieldBrush";
        public const string Line = "Mc.PosterLineBrush";
        public const string Well = "Mc.PosterWellBrush";

        private static readonly Color Light = Color.FromRgb(0xFF, 0xFF, 0xFF);
        private static readonly Color Dark = Color.FromRgb(0x10, 0x16, 0x1D);

        /// <summary>
        /// Whether the background wants light ink: the average luminance of its colours (every
        /// stop of a gradient) is below 0.45. A brush with no colours to read gets light ink.
        /// </summary>
        public static bool WantsLightInk(Brush poster)
        {
            Color[] stops;
            if (poster is GradientBrush gradient)
                stops = gradient.GradientStops.Select(s => s.Color).ToArray();
            else if (poster is SolidColorBrush solid)
                stops = new[] { solid.Color };
            else
                stops = new Color[0];
            // A brush with no colours that can be read, such as an image brush, is treated as
            // dark.
            if (stops.Length == 0) return true;
            // 0.45 is the cut-off: a gradient from black to white averages 0.5 and so gets dark
            // ink.
            return stops.Average(c => Luminance(c)) < 0.45;
        }

        /// <summary>Where the eye's luminance weighting puts a color, 0 black to 1 white.</summary>
        public static double Luminance(Color c)
        {
            double Channel(byte v)
            {
                double x = v / 255.0;
                // Turns an sRGB channel into linear light before it is weighted.
                return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4);
            }
            // With these weights, pure green alone gives about 0.72 and pure blue about 0.07.
            return 0.2126 * Channel(c.R) + 0.7152 * Channel(c.G) + 0.0722 * Channel(c.B);
        }

        /// <summary>
        /// Publishes the tint for the given background as brushes under the resource keys above.
        /// </summary>
        public static void Apply(ResourceDictionary resources, Brush poster)
        {
            bool light = WantsLightInk(poster);
            Color ink = light ? Light : Dark;
            Color back = light ? Dark : Light;
            resources[Ink] = Frozen(ink, 0xFF);
            resources[InkMuted] = Frozen(ink, 0xCC);
            resources[Field] = Frozen(ink, 0x26);
            resources[Line] = Frozen(ink, 0x66);
            // The well is shaded in the opposite colour to the ink; it is stronger on a light
            // background.
            resources[Well] = Frozen(back, light ? (byte)0x26 : (byte)0x40);
        }

        private static Brush Frozen(Color c, byte alpha)
        {
            var brush = new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
            // A frozen brush cannot be changed and can be shared across threads, so these resource
            // values stay fixed until Apply runs again.
            brush.Freeze();
            return brush;
        }
    }
}
