/*
 * Picks a stable two-colour diagonal gradient for each Welcome tile. Tiles with a trend-up or
 * trend-down icon draw from the Up or Down sets, chosen by a hash of the title. Other tiles draw
 * from Pairs, chosen by a hash of their folder (or shelf) plus a small offset taken from the title
 * hash. Because the hash does not depend on the process, a tile keeps its colours between runs.
 */
using System;
using System.Windows.Media;
using CyleNia.TIProGUI.WelcomeV2;

namespace CyleNia.TIProGUI.WelcomeV2
{
    public static class WelcomePalette
    {
        /// <summary>
        /// Each entry holds exactly two colours, read by Gradient as the start and end of the
        /// brush.
        /// </summary>
        public static readonly Color[][] Pairs = new[]
        {
            new[]{Color.FromRgb(0x7b,0x2f,0xf7),Color.FromRgb(0xf1,0x07,0x8b)},
            new[]{Color.FromRgb(0x00,0x9f,0xc2),Color.FromRgb(0x0d,0x47,0xa1)},
            new[]{Color.FromRgb(0xff,0x6a,0x00),Color.FromRgb(0xee,0x09,0x79)},
            new[]{Color.FromRgb(0x11,0x99,0x8e),Color.FromRgb(0x38,0xc1,0x72)},
            new[]{Color.FromRgb(0x43,0x43,0xd9),Color.FromRgb(0x9b,0x3d,0xe0)},
            new[]{Color.FromRgb(0xf7,0x97,0x1e),Color.FromRgb(0xd8,0x3a,0x1e)},
            new[]{Color.FromRgb(0xc9,0x1f,0x5b),Color.FromRgb(0x5b,0x1f,0xc9)},
            new[]{Color.FromRgb(0x1c,0xb5,0xe0),Color.FromRgb(0x00,0x0c,0x5c)},
        };
        public static readonly Color[][] Up = new[]
        {
            new[]{Color.FromRgb(0x11,0x99,0x8e),Color.FromRgb(0x38,0xc1,0x72)},
            new[]{Color.FromRgb(0x00,0x8f,0x7a),Color.FromRgb(0x00,0x6e,0xb8)},
            new[]{Color.FromRgb(0x2e,0xa0,0x43),Color.FromRgb(0x0b,0x6e,0x4f)},
        };
        public static readonly Color[][] Down = new[]
        {
            new[]{Color.FromRgb(0xe5,0x2d,0x27),Color.FromRgb(0xb3,0x12,0x17)},
            new[]{Color.FromRgb(0xc9,0x1f,0x5b),Color.FromRgb(0x7a,0x0b,0x2e)},
            new[]{Color.FromRgb(0xff,0x6a,0x00),Color.FromRgb(0xc0,0x16,0x2c)},
        };

        /// <summary>A number that never changes between runs, files or cultures.</summary>
        public static int Stable(string text)
        {
            unchecked
            {
                // These are the 32-bit FNV-1a offset basis and prime, applied to each lowercased
                // UTF-16 character, so case does not change the result. Null and "" hash alike.
                uint h = 2166136261;
                string s = text == null ? "" : text.ToLowerInvariant();
                for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
                // Clearing the sign bit keeps the result non-negative, so callers can use it
                // directly with %.
                return (int)(h & 0x7fffffff);
            }
        }

        public static Color[] For(WelcomeTile tile)
        {
            string icon = WelcomeIcons.IconFor(tile);
            int seed = Stable(tile.Title);
            // Icon names are compared without regard to case.
            if (string.Equals(icon, "TrendUp", StringComparison.OrdinalIgnoreCase)) return Up[seed % Up.Length];
            if (string.Equals(icon, "TrendDown", StringComparison.OrdinalIgnoreCase)) return Down[seed % Down.Length];
            // An empty Folder falls back to Shelf.
            string folder = string.IsNullOrEmpty(tile.Folder) ? tile.Shelf : tile.Folder;
            // Adding seed % 3 spreads tiles of one folder over up to three neighbouring pairs. For
            // example, a folder hash of 14 with seed % 3 equal to 2 gives (14 + 2) % 8 = 0,
            // wrapping to the first pair.
            return Pairs[(Stable(folder) + seed % 3) % Pairs.Length];
        }

        public static Brush Gradient(WelcomeTile tile)
        {
            Color[] c = For(tile);
            var brush = new System.Windows.Media.LinearGradientBrush(c[0], c[1],
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
            // A frozen brush cannot be changed and can be shared across threads.
            brush.Freeze();
            return brush;
        }
    }
}
