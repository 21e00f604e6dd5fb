/*
 * Keeps toolbar text readable. Contrast gives the luminance ratio of two colours, and Ensure
 * returns the ink unchanged when it meets the minimum, or else blends it step by step towards
 * white or black until it does.
 */
using System;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ToolbarV2
{
    public static class ToolbarInk
    {
        public static double Contrast(Color a, Color b)
        {
            double la = ModernTheme.ModernPalette.RelativeLuminance(a);
            double lb = ModernTheme.ModernPalette.RelativeLuminance(b);
            double lighter = Math.Max(la, lb);
            double darker = Math.Min(la, lb);
            // The 0.05 offsets keep the ratio finite; with luminances 1 and 0 it gives 1.05 / 0.05
            // = 21.
            return (lighter + 0.05) / (darker + 0.05);
        }

        public static Color Ensure(Color ink, Color surface, double minimum = 4.5)
        {
            if (Contrast(ink, surface) >= minimum) return ink;

            Color target = ModernTheme.ModernPalette.RelativeLuminance(surface) < 0.4
                ? Colors.White
                : Colors.Black;

            Color adjusted = ink;
            // The ink moves towards the target in twenty steps of 5%. Step 20 reaches the target
            // exactly, and that colour is returned even if it still falls short.
            for (int i = 1; i <= 20; i++)
            {
                double t = i / 20.0;
                adjusted = Color.FromRgb(
                    Mix(ink.R, target.R, t),
                    Mix(ink.G, target.G, t),
                    Mix(ink.B, target.B, t));
                if (Contrast(adjusted, surface) >= minimum) return adjusted;
            }
            return adjusted;
        }

        private static byte Mix(byte from, byte to, double t)
        {
            return (byte)Math.Round(from + (to - from) * t);
        }
    }
}
