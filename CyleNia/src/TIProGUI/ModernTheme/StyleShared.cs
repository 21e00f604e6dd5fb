using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// The shared surface brushes of the modern controls, as the application's colors give
    /// them now, for controls that build their parts in code.
    /// </summary>
    public static class StyleShared
    {
        public static Brush SurfaceBrush { get { return ModernThemeService.Current["SurfaceBrush"]; } }

        public static Brush LineHoverBrush { get { return ModernThemeService.Current["LineHoverBrush"]; } }

        // The ink that reads on the accent.
        public static Brush AccentFgBrush
        {
            get
            {
                SolidColorBrush brush = new SolidColorBrush(ModernPalette.InkOn(ModernThemeService.Accent));
                brush.Freeze();
                return brush;
            }
        }

        /// <summary>
        /// A brush of the shared control styles, or of the palette when the styles do not
        /// hold it; null when neither does.
        /// </summary>
        public static Brush BrushOf(string key)
        {
            object found = ModernControlStyles.Shared.Contains(key) ? ModernControlStyles.Shared[key] : null;
            return found as Brush ?? (ModernThemeService.Current[key] is SolidColorBrush solid && solid.Color.A > 0 ? solid : null);
        }
    }
}
