using System.Windows;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.AssistantV2.Holly
{
    // A chosen theme accent wins; otherwise the light and dark themes get
    // different cyans tuned for their ground.
    public static class HollyAccent
    {
        public static readonly Color Cyan = Color.FromRgb(0x19, 0xD3, 0xF3);
        public static readonly Color DeepCyan = Color.FromRgb(0x08, 0x91, 0xB2);
        public static readonly Color Logo = Color.FromRgb(0x12, 0xCD, 0xF2);

        /// <summary>
        /// The default accent means no accent was chosen, so it is swapped for a cyan suited to the
        /// background; the deeper cyan is for light themes.
        /// </summary>
        public static Color For(Color themeAccent, bool lightTheme)
        {
            if (themeAccent != ModernThemeService.DefaultAccent) return themeAccent;
            return lightTheme ? DeepCyan : Cyan;
        }
    }
}
