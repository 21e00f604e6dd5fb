using System.Windows.Media;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>The per-side wash and bar, set on each row as it is built:
    /// GBI orange, RBI green.</summary>
    public static class EocRowLook
    {
        public static readonly Color RbiColor = Color.FromRgb(0x32, 0xCD, 0x32);
        public static readonly Color GbiColor = Color.FromRgb(0xFF, 0xA5, 0x00);

        /// <summary>The side's own color, for chrome that belongs to that
        /// side.</summary>
        public static Color ColorOf(EocSide side)
        {
            return side == EocSide.Rbi ? RbiColor : GbiColor;
        }

        private static readonly Brush RbiWash = Solid(RbiColor);
        /// <summary>
        /// The brushes are built once and frozen, so every row shares the same instances.
        /// </summary>
        private static readonly Brush RbiBar = Solid(Darker(RbiColor));
        private static readonly Brush GbiWash = Solid(GbiColor);
        private static readonly Brush GbiBar = Solid(Darker(GbiColor));
        private static readonly Brush Ink = Solid(Colors.Black);

        public static void Apply(AlertRowV2 row, EocSide side)
        {
            if (side == EocSide.Rbi)
                row.SetStrategyColors(RbiBar, RbiWash, Ink);
            else
                row.SetStrategyColors(GbiBar, GbiWash, Ink);
        }

        // The bar is the side color darkened to 60%.
        private static Color Darker(Color color)
        {
            // Integer math truncates: 0xCD (205) becomes 123 and 0xA5 (165) becomes 99.
            return Color.FromRgb(
                (byte)(color.R * 6 / 10), (byte)(color.G * 6 / 10), (byte)(color.B * 6 / 10));
        }

        private static Brush Solid(Color color)
        {
            // Freezing lets the shared static brushes be used off the thread that made them and
            // skips change tracking.
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
