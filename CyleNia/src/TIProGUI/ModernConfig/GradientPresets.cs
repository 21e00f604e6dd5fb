/*
 * Supplies a fixed set of named colour palettes for starting a scale, each built from packed
 * 0xRRGGBB integers by a small helper; a palette's colours are ordered lowest first, the shape
 * GradientModel.ApplyPalette takes when it samples them evenly across sorted stops.
 */
using System.Drawing;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// A named colouring to start a scale from. Choosing one fills in colours, which the user
    /// can reshape before saving.
    /// </summary>
    public sealed class GradientPreset
    {
        public string Name { get; set; }
        /// <summary>The palette's own colours, lowest first.</summary>
        public Color[] Colors { get; set; }
        /// <summary>
        /// An engine scale carried alongside the colours; none of the Named presets set it, so it
        /// is null for them.
        /// </summary>
        public GradientInfo Exact { get; set; }
    }

    public static class GradientPresets
    {
        public static readonly GradientPreset[] Named = new[]
        {
            new GradientPreset { Name = "Losers ↔ Gainers",
                Colors = new[] { C(0x7F0000), C(0xF08080), C(0x1A1F26), C(0x7FD28A), C(0x0B6E2E) } },
            new GradientPreset { Name = "Heat by size",
                Colors = new[] { C(0x0D1B2A), C(0x10325E), C(0x1F4E8F), C(0x2F74C0), C(0x67A8F0) } },
            new GradientPreset { Name = "Amber",
                Colors = new[] { C(0x1A1F26), C(0x4A3A12), C(0x8A6414), C(0xC98E1A), C(0xFFC23D) } },
            new GradientPreset { Name = "Traffic light",
                Colors = new[] { C(0xC62828), C(0xEF6C00), C(0xF9A825), C(0x9CCC65), C(0x2E7D32) } },
            new GradientPreset { Name = "Grays",
                Colors = new[] { C(0x111111), C(0x3A3A3A), C(0x666666), C(0x999999), C(0xDDDDDD) } },
            new GradientPreset { Name = "Purple ↔ Teal",
                Colors = new[] { C(0x6A1B9A), C(0xB388FF), C(0x1A1F26), C(0x80CBC4), C(0x00796B) } }
        };

        private static Color C(int rgb)
        {
            // Alpha is forced to 255 and each byte is shifted out: 0x7F0000 gives R 127, G 0, B 0.
            return Color.FromArgb(255, (rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }
    }
}
