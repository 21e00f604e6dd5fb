/*
 * Holds a fixed palette of named colours for up and down directions, and converts colours to and
 * from "#RRGGBB" text for saving. Find maps a colour back to its swatch, Format writes a colour as
 * hex, and Parse reads it back. Format followed by Parse returns an opaque colour with the same
 * RGB, so Find can match a saved value to its swatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;


namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen {

    public static class RaceDirectionColors {

        /// <summary>
        /// The order here is the order callers see. Each colour is opaque because it is built with
        /// Color.FromRgb.
        /// </summary>
        public static IReadOnlyList<Swatch> Swatches { get; } = new[] {
            new Swatch("Green", Rgb(0x22, 0xC5, 0x5E)),
            new Swatch("Teal", Rgb(0x14, 0xB8, 0xA6)),
            new Swatch("Blue", Rgb(0x3B, 0x82, 0xF6)),
            new Swatch("Purple", Rgb(0xA8, 0x55, 0xF7)),
            new Swatch("Yellow", Rgb(0xEA, 0xB3, 0x08)),
            new Swatch("Orange", Rgb(0xF9, 0x73, 0x16)),
            new Swatch("Red", Rgb(0xEF, 0x44, 0x44)),
            new Swatch("Pink", Rgb(0xEC, 0x48, 0x99)),
            new Swatch("White", Rgb(0xE5, 0xE7, 0xEB)),
        };

        /// <summary>
        /// Uses Color equality, so a colour that differs from a swatch in any channel gives null,
        /// as does a null input.
        /// </summary>
        public static Swatch Find(Color? color) {
            if (!color.HasValue) {
                return null;
            }

            return Swatches.FirstOrDefault(s => s.Color == color.Value);
        }

        /// <summary>
        /// Drops alpha and writes two uppercase hex digits per channel. For example, Green becomes
        /// "#22C55E". A null colour gives an empty string.
        /// </summary>
        public static string Format(Color? color) {
            if (!color.HasValue) {
                return "";
            }

            return "#" + color.Value.R.ToString("X2") + color.Value.G.ToString("X2") + color.Value.B.ToString("X2");
        }

        /// <summary>
        /// Accepts surrounding spaces and leading '#' characters. Anything that is not exactly six
        /// hex digits after trimming, including null, gives null. For example, "#22C55E" parses to
        /// 0x22C55E: shifting right by 16 gives 0x22, and shifting right by 8 then casting to byte
        /// keeps 0xC5.
        /// </summary>
        public static Color? Parse(string saved) {
            var hex = saved?.Trim().TrimStart('#');
            if (string.IsNullOrEmpty(hex) || hex.Length != 6) {
                return null;
            }

            if (!int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) {
                return null;
            }

            return Rgb((byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }

        static Color Rgb(byte r, byte g, byte b) => Color.FromRgb(r, g, b);

        public sealed class Swatch {

            internal Swatch(string name, Color color) {
                Name = name;
                Color = color;
            }

            public string Name { get; }

            public Color Color { get; }

            public override string ToString() => Name;
        }
    }
}
