using System;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// A window that may wear a palette and accent of its own, different from the
    /// application's; docks and title bars paint it in those colors.
    /// </summary>
    public interface IWindowTheme
    {
        /// <summary>The window's own palette name, or null when it follows the application.</summary>
        string ThemeName { get; }

        /// <summary>The window's own accent, or null when it follows the application.</summary>
        System.Drawing.Color? AccentColor { get; }

        /// <summary>Raised when the window's own palette or accent changes.</summary>
        event EventHandler ThemeChanged;
    }
}
