using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Media;

namespace CyleNia.TIProGUI.QuickButtonEditorV2
{
    /// <summary>
    /// Colour helpers for the editor: hex text, HSL, and the swatch palette,
    /// laid out 10 per row.
    /// </summary>
    public static class ColorMath
    {
        public const int PaletteColumns = 10;

        /// <summary>
        /// "#RRGGBB", uppercase hex.
        /// </summary>
        public static string ToHex(Color color)
        {
            // Alpha is left out, so a translucent colour round-trips through hex as opaque.
            return "#" + color.R.ToString("X2", CultureInfo.InvariantCulture)
                + color.G.ToString("X2", CultureInfo.InvariantCulture)
                + color.B.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses hex colour text: surrounding whitespace and a leading "#" are
        /// allowed, three digits are doubled, otherwise six are required.
        /// Returns false rather than throwing on bad input.
        /// </summary>
        public static bool TryParseHex(string text, out Color color)
        {
            color = Colors.Black;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string s = text.Trim();
            if (s.StartsWith("#", StringComparison.Ordinal))
            {
                s = s.Substring(1);
            }
            if (s.Length == 3)
            {
                // "F0A" expands to "FF00AA".
                s = new string(new[] { s[0], s[0], s[1], s[1], s[2], s[2] });
            }
            if (s.Length != 6)
            {
                return false;
            }
            // AllowHexSpecifier takes no sign or prefix, so "#" must already be stripped; six hex
            // digits always fit in an int.
            if (!int.TryParse(s, System.Globalization.NumberStyles.AllowHexSpecifier,
                System.Globalization.CultureInfo.InvariantCulture, out var rgb))
            {
                return false;
            }
            // Parsing yields an opaque colour; the out value stays Black when parsing fails.
            color = Color.FromRgb(
                (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));
            return true;
        }

        /// <summary>HSL to RGB; the hue wraps, saturation and lightness clamp to 0..1.</summary>
        public static Color FromHsl(double hue, double saturation, double lightness)
        {
            // Double modulo keeps the sign, so adding 360 and taking the modulo again maps -30 to
            // 330.
            hue = ((hue % 360) + 360) % 360;
            saturation = Math.Max(0, Math.Min(1, saturation));
            lightness = Math.Max(0, Math.Min(1, lightness));

            // Chroma c peaks at lightness 0.5; at lightness 0 or 1 it is 0 and every hue gives
            // black or white.
            double c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
            // x is the second-largest component; it rises and falls across each 60-degree sector.
            double x = c * (1 - Math.Abs(((hue / 60.0) % 2) - 1));
            double m = lightness - c / 2.0;
            double r, g, b;

            if (hue < 60)
            {
                r = c; g = x; b = 0;
            }
            else if (hue < 120)
            {
                r = x; g = c; b = 0;
            }
            else if (hue < 180)
            {
                r = 0; g = c; b = x;
            }
            else if (hue < 240)
            {
                r = 0; g = x; b = c;
            }
            else if (hue < 300)
            {
                r = x; g = 0; b = c;
            }
            else
            {
                r = c; g = 0; b = x;
            }

            // m lifts all three components to the requested lightness; for hue 0, saturation 1,
            // lightness 0.5 this gives c 1, m 0, pure red.
            return Color.FromRgb(Channel(r + m), Channel(g + m), Channel(b + m));
        }

        private static byte Channel(double v)
        {
            // Clamping guards against rounding slightly past 0 or 1 before the byte cast.
            return (byte)Math.Max(0, Math.Min(255, Math.Round(v * 255)));
        }

        /// <summary>
        /// The 70 swatches, 10 per row: a neutral ramp, then six rows across
        /// the same ten hues, lightest to darkest.
        /// </summary>
        public static IReadOnlyList<Color> Palette()
        {
            var roster = new List<Color>();

            // Row 1 - neutral ramp, white to black.
            for (int i = 0; i < PaletteColumns; i++)
            {
                // Steps of 255 / 9: 255, 227, 198 and so on down to 0 in the last column.
                byte v = (byte)Math.Round(255.0 * (PaletteColumns - 1 - i) / (PaletteColumns - 1));
                roster.Add(Color.FromRgb(v, v, v));
            }

            // Rows 2-7 - each hue at falling lightness and saturation.
            double[] hues = { 0, 28, 52, 90, 140, 175, 200, 220, 270, 320 };
            double[] lightness = { 0.88, 0.76, 0.64, 0.50, 0.38, 0.26 };
            double[] saturation = { 0.85, 0.80, 0.75, 0.75, 0.70, 0.65 };
            for (int row = 0; row < lightness.Length; row++)
            {
                for (int col = 0; col < hues.Length; col++)
                {
                    roster.Add(FromHsl(hues[col], saturation[row], lightness[row]));
                }
            }

            return roster;
        }
    }

    /// <summary>
    /// A palette swatch, held as values for binding.
    /// </summary>
    public sealed class PaletteColor
    {
        public System.Windows.Media.Color Color { get; set; }
        public System.Windows.Media.Brush Brush { get; set; }
        public string Hex { get; set; }
    }
}
