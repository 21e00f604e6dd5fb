using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// The user's accent pick, one of a fixed set of named colors. It repaints every control
    /// that uses the accent or its washes through ModernPalette's derived tokens.
    /// </summary>
    public sealed class ModernAccent
    {
        public static readonly ModernAccent Teal = new ModernAccent("Teal", 0x4E, 0xC9, 0xB0);
        public static readonly ModernAccent Blue = new ModernAccent("Blue", 0x3D, 0x8B, 0xE0);
        public static readonly ModernAccent Purple = new ModernAccent("Purple", 0xA6, 0x7D, 0xE8);
        public static readonly ModernAccent Amber = new ModernAccent("Amber", 0xE0, 0xA0, 0x5A);
        public static readonly ModernAccent Rose = new ModernAccent("Rose", 0xE0, 0x6C, 0x8A);
        public static readonly ModernAccent Slate = new ModernAccent("Slate", 0x6B, 0x78, 0x8B);

        public static IReadOnlyList<ModernAccent> All { get; } =
            new ModernAccent[] { Teal, Blue, Purple, Amber, Rose, Slate };

        private ModernAccent(string name, byte r, byte g, byte b)
        {
            Name = name;
            // Accents are opaque; Of compares the full color, so a color with any other alpha
            // matches no accent.
            Color = Color.FromRgb(r, g, b);
        }

        public string Name { get; }
        public Color Color { get; }

        public static ModernAccent FindByName(string name)
        {
            // Surrounding spaces are ignored; null, blank or unknown names fall back to Teal.
            string wanted = name?.Trim();
            return string.IsNullOrEmpty(wanted)
                ? Teal
                : All.FirstOrDefault(a => string.Equals(a.Name, wanted, StringComparison.OrdinalIgnoreCase)) ?? Teal;
        }

        /// <summary>The accent with exactly this color, or null for any other color.</summary>
        public static ModernAccent Of(Color color) => All.FirstOrDefault(a => a.Color == color);

        /// <summary>
        /// The name is what the settings store as the accent choice and what FindByName reads back.
        /// </summary>
        public override string ToString() => Name;
    }
}
