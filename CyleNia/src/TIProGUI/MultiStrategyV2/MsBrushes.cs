using System.Collections.Generic;
using System.Windows.Media;
using DrawingColor = System.Drawing.Color;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// WPF brushes for the multi strategy v2 screens, made from System.Drawing colors.
    /// </summary>
    public static class MsBrushes
    {
        /// <summary>Brushes are made once per color and shared.</summary>
        private static readonly Dictionary<int, Brush> Solids = new Dictionary<int, Brush>();
        private static readonly Dictionary<int, Brush> Inks   = new Dictionary<int, Brush>();

        /// <summary>
        /// Frozen brushes can be shared across threads and skip change tracking, which the caches
        /// below rely on.
        /// </summary>
        private static Brush Frozen(System.Windows.Media.Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        public static Brush Solid(DrawingColor color)
        {
            // Dictionary lookups across threads can corrupt the dictionary.
            int key = DrawingColor.FromArgb(255, color.R, color.G, color.B).ToArgb();
            // The caches are shared statics, so every lookup and insert takes the lock.
            lock (Solids)
            {
                if (!Solids.TryGetValue(key, out var brush))
                    Solids[key] = brush = Frozen(System.Windows.Media.Color.FromRgb(color.R, color.G, color.B));
                return brush;
            }
        }

        /// <summary>The ink a color calls for over its own fill.</summary>
        public static Brush Ink(DrawingColor color)
        {
            var ink = MsPalette.InkOn(color);
            lock (Inks)
            {
                // Keyed by the ink rather than the fill, so every fill that calls for the same ink
                // shares one brush.
                if (!Inks.TryGetValue(ink.ToArgb(), out var brush))
                    Inks[ink.ToArgb()] = brush = Frozen(System.Windows.Media.Color.FromRgb(ink.R, ink.G, ink.B));
                return brush;
            }
        }

        /// <summary>No color at all: a translucent gray.</summary>
        public static readonly Brush NoColor =
            Frozen(System.Windows.Media.Color.FromArgb(0x55, 0x80, 0x80, 0x88));
    }
}
