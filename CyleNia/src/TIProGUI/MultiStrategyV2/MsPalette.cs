using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ModernPalette = CyleNia.TIProGUI.ModernTheme.ModernPalette;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// The colours a strategy may take, and their translation to and from
    /// the classic window's foreground/background pair.
    /// </summary>
    public static class MsPalette
    {
        /// <summary>
        /// The colour given to a strategy that does not have one - the first
        /// palette colour no other strategy is using, or the least used one
        /// once every colour is taken.
        /// </summary>
        public static Color NextFree(IEnumerable<Color> inUse)
        {
            // Empty colours stand for "no colour", so they never count as using a palette slot.
            List<Color> used = inUse.Where(c => !c.IsEmpty).ToList();

            // The first palette colour is kept only if every count equals int.MaxValue, which in
            // practice never happens; otherwise the loop picks another.
            Color best = Colors[0];
            int bestUse = int.MaxValue;
            foreach (Color candidate in Colors)
            {
                // Compared by ARGB value, because Color equality also compares names, so a named
                // colour and the same value built from numbers would not match.
                int use = used.Count(c => c.ToArgb() == candidate.ToArgb());
                // The first unused colour in palette order wins at once, e.g. Teal and Blue taken
                // gives Purple.
                if (use == 0) return candidate;
                // A strict less-than means ties go to the earlier palette colour.
                if (use < bestUse) { bestUse = use; best = candidate; }
            }
            return best;
        }

        /// <summary>
        /// The readable text colour on the given background, as the theme
        /// chooses it.
        /// </summary>
        public static Color InkOn(Color background)
        {
            // Alpha is dropped before the theme is asked for ink, so the answer depends only on
            // RGB.
            System.Windows.Media.Color ink = ModernPalette.InkOn(System.Windows.Media.Color.FromRgb(background.R, background.G, background.B));
            return Color.FromArgb(255, ink.R, ink.G, ink.B);
        }

        public static void ToClassic(Color color, out int foreground,
            out int background)
        {
            ToClassic(color, Color.Empty, out foreground, out background);
        }

        public static void ToClassic(Color color, Color text,
            out int foreground, out int background)
        {
            if (color.IsEmpty)
            {
                /* No colour is stored as the classic window's own plain
                   choice. */
                foreground = ClassicPlainForeground;
                background = ClassicPlainBackground;
                return;
            }
            // The background is written fully opaque, whatever alpha the colour had.
            background = Color.FromArgb(255, color.R, color.G, color.B).ToArgb();

            /* The chosen text colour where there is one, else the readable
               ink for the background. */
            foreground = (text.IsEmpty ? InkOn(color) : Color.FromArgb(255, text.R, text.G, text.B)).ToArgb();
        }

        /// <summary>
        /// The colour a classic pair carries: empty for the classic window's
        /// own plain pair, otherwise the background, fully opaque.
        /// </summary>
        public static Color FromClassic(int foreground, int background)
        {
            // Only the exact black-on-white pair means "no colour"; white with any other
            // foreground still reads as a white background.
            if (background == ClassicPlainBackground && foreground == ClassicPlainForeground)
            {
                return Color.Empty;
            }
            Color c = Color.FromArgb(background);
            // Alpha is forced to 255, because stored pairs may carry any alpha.
            return Color.FromArgb(255, c.R, c.G, c.B);
        }

        /// <summary>
        /// The text colour a classic pair asks for - empty where it carries
        /// no colour, or where the foreground is just the ink the background
        /// would get anyway.
        /// </summary>
        public static Color TextFromClassic(int foreground, int background)
        {
            if (FromClassic(foreground, background).IsEmpty)
            {
                return Color.Empty;
            }

            // The alpha of the stored foreground is replaced with 255.
            Color wanted = Color.FromArgb(255, Color.FromArgb(foreground));
            Color chosen = InkOn(Color.FromArgb(background));

            bool? w = IsDarkInk(wanted);
            bool? c = IsDarkInk(chosen);
            // The text colour is dropped when the wanted ink is the same shade, dark or light,
            // that the theme would pick anyway; an undecided shade is always kept as chosen.
            if (w != null && w == c)
            {
                return Color.Empty;
            }
            return wanted;
        }

        private static bool? IsDarkInk(Color color)
        {
            if (color.R == 255 && color.G == 255 && color.B == 255)
            {
                return false;
            }
            if (color.R == 0 && color.G == 0 && color.B == 0)
            {
                return true;
            }

            /* The theme's ink on white counts as dark; anything else is
               undecided. */
            Color nearBlack = InkOn(Color.White);
            // Only an exact RGB match with the theme's ink on white counts.
            return color.R == nearBlack.R && color.G == nearBlack.G && color.B == nearBlack.B
                ? (bool?)true
                : null;
        }

        /// <summary>
        /// The classic window's plain pair - black text on white - which
        /// stands for "no colour chosen".
        /// </summary>
        public static readonly int ClassicPlainForeground =
            System.Drawing.Color.Black.ToArgb();

        public static readonly int ClassicPlainBackground =
            System.Drawing.Color.White.ToArgb();

        /// <summary>
        /// The twelve palette colours, in the palette's own order.
        /// </summary>
        public static readonly IReadOnlyList<Color> Colors = new[]
        {
            Color.FromArgb(0x4E, 0xC9, 0xB0),
            Color.FromArgb(0x3D, 0x8B, 0xE0),
            Color.FromArgb(0xA6, 0x7D, 0xE8),
            Color.FromArgb(0xE0, 0xA0, 0x5A),
            Color.FromArgb(0xE0, 0x6C, 0x8A),
            Color.FromArgb(0x6B, 0x78, 0x8B),
            Color.FromArgb(0x5F, 0xBF, 0x6B),
            Color.FromArgb(0xE8, 0x79, 0x3A),
            Color.FromArgb(0x4B, 0xB8, 0xE8),
            Color.FromArgb(0xD9, 0x6F, 0xD0),
            Color.FromArgb(0xB5, 0xCF, 0x4B),
            Color.FromArgb(0xD9, 0x53, 0x4F),
        };

        /// <summary>
        /// The palette colours' names, one to a colour, in the same order.
        /// </summary>
        public static readonly IReadOnlyList<string> Names = new[]
        {
            "Teal", "Blue", "Purple", "Amber", "Rose", "Slate",
            "Green", "Orange", "Sky", "Pink", "Lime", "Red",
        };

        /// <summary>
        /// The name of a palette colour, or "Custom" for any other colour.
        /// </summary>
        public static string NameOf(Color color)
        {
            for (int i = 0; i < Colors.Count; i++)
            {
                // Compared by ARGB, so a palette colour at any other alpha is named "Custom".
                if (Colors[i].ToArgb() == color.ToArgb()) return Names[i];
            }
            return "Custom";
        }
    }
}
