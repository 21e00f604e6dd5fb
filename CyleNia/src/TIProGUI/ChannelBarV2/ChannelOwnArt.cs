using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    /// <summary>
    /// The colors and glyphs an own channel can wear. A channel with none picked gets a hue
    /// and glyph seeded from its name, so the same name always looks the same.
    /// </summary>
    public static class ChannelOwnArt
    {
        /// <summary>The hues offered, in degrees round the color wheel.</summary>
        public static readonly int[] Hues = { 0, 25, 45, 90, 150, 175, 200, 220, 260, 290, 320, 340 };

        /// <summary>The glyphs offered; each is the name of one of the vector icons.</summary>
        public static readonly IList<string> GlyphNames = new[]
        {
            "zap", "flame", "trending-up", "trending-down", "chart-line", "chart-candlestick", "activity",
            "heart", "flag", "timer", "sunrise", "moon", "layers", "layout-grid", "scan-eye", "atom",
            "leaf", "bitcoin", "landmark", "graduation-cap"
        };

        // The icon drawn for a channel whose glyph is not one of the vector icons.
        private const string FallbackIcon = "layers";

        // Glyphs drawn from a path of their own (24-grid path data) rather than from the shared
        // vector table; every glyph offered today is in that table, so this is empty.
        private static readonly IDictionary<string, string> OwnPaths = new Dictionary<string, string>();

        /// <summary>True for a glyph name drawn from its own stored path.</summary>
        public static bool IsIconName(string name)
        {
            return !string.IsNullOrEmpty(name) && OwnPaths.ContainsKey(name);
        }

        /// <summary>The stored path data of an own glyph, or "" for any other name.</summary>
        public static string PathOf(string name)
        {
            string path;
            return name != null && OwnPaths.TryGetValue(name, out path) ? path : "";
        }

        public static bool IsGlyph(string glyph)
        {
            return !string.IsNullOrEmpty(glyph) && GlyphNames.Contains(glyph);
        }

        /// <summary>The vector icon drawn for a glyph.</summary>
        public static string IconNameOf(string glyph)
        {
            return IsGlyph(glyph) && ChannelIconDrawing.Has(glyph) ? glyph : FallbackIcon;
        }

        /// <summary>
        /// The ink of a hue as "#RRGGBB": brighter on a dark theme, deeper on a light one.
        /// </summary>
        public static string InkHex(int hue, bool dark)
        {
            double h = ((hue % 360) + 360) % 360;
            double saturation = dark ? 0.70 : 0.65;
            double lightness = dark ? 0.62 : 0.42;
            double c = (1 - Math.Abs(2 * lightness - 1)) * saturation;
            double x = c * (1 - Math.Abs((h / 60) % 2 - 1));
            double m = lightness - c / 2;
            double r, g, b;
            if (h < 60) { r = c; g = x; b = 0; }
            else if (h < 120) { r = x; g = c; b = 0; }
            else if (h < 180) { r = 0; g = c; b = x; }
            else if (h < 240) { r = 0; g = x; b = c; }
            else if (h < 300) { r = x; g = 0; b = c; }
            else { r = c; g = 0; b = x; }
            return "#" + Byte(r + m) + Byte(g + m) + Byte(b + m);
        }

        private static string Byte(double channel)
        {
            int value = (int)Math.Round(Math.Max(0, Math.Min(1, channel)) * 255);
            return value.ToString("X2", CultureInfo.InvariantCulture);
        }

        /// <summary>The hue and glyph a name gets when none is picked; the same name always gets the same.</summary>
        public static void Seeded(string name, out int hue, out string glyph)
        {
            // A stable hash (string.GetHashCode differs between runs and platforms).
            uint hash = 2166136261;
            foreach (char ch in (name ?? "").Trim().ToLowerInvariant())
            {
                hash ^= ch;
                hash *= 16777619;
            }
            hue = Hues[(int)(hash % (uint)Hues.Length)];
            glyph = GlyphNames[(int)((hash / (uint)Hues.Length) % (uint)GlyphNames.Count)];
        }
    }
}
