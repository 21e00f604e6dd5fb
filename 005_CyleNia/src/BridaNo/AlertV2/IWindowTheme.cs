using System;
using System.Drawing;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A window with a theme and accent of its own, which its dock tab takes on.
    /// </summary>
    public interface IWindowTheme
    {
        /// <summary>
        /// The name of the window's own palette; empty or null follows the program's theme.
        /// </summary>
        string ThemeName { get; }

        /// <summary>
        /// The window's own accent, or null for the theme's.
        /// </summary>
        Color? AccentColor { get; }

        event EventHandler ThemeChanged;
    }
}
