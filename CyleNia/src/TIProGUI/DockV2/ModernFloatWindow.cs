using System;
using System.Drawing;
using CyleNia.TIProGUI.ModernTheme;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI.DockV2;

/// <summary>
/// The floating window of a floating dock, the window that carries dock-stripped windows.
/// It does nothing the custom float window did not already do; the difference is the theme:
/// this one follows the title bar and the owning dock's own theme choices.
/// </summary>
internal sealed class ModernFloatWindowFactory : DockPanelExtender.IFloatWindowFactory
{
    public FloatWindow CreateFloatWindow(DockPanel dockPanel, DockPane pane, Rectangle bounds)
        => new ModernFloatWindow(dockPanel, pane, bounds);

    public FloatWindow CreateFloatWindow(DockPanel dockPanel, DockPane pane)
        => new ModernFloatWindow(dockPanel, pane);
}

/// <summary>
/// Reports the owning dock's own theme name and accent, so the float window's title bar follows
/// that dock rather than the app-wide theme.
/// </summary>
internal sealed class ModernFloatWindow : CustomFloatWindow, IWindowTheme
{
    /// <summary>
    /// The dock window this floating window belongs to, whose own theme choices it shows.
    /// </summary>
    private DockWindowV2 OwningDock
        => DockPanel?.FindForm() as DockWindowV2;

    /// <summary>
    /// Null while the dock panel is not on a DockWindowV2 form, or before it is placed on any form.
    /// </summary>
    string IWindowTheme.ThemeName => OwningDock?.OwnThemeName;

    System.Drawing.Color? IWindowTheme.AccentColor => OwningDock?.OwnAccentColor;

    private EventHandler _themeChanged;
    /// <summary>
    /// Explicit so the event is reachable only through IWindowTheme; RaiseThemeChanged is the way
    /// this class fires it.
    /// </summary>
    event EventHandler IWindowTheme.ThemeChanged { add => _themeChanged += value; remove => _themeChanged -= value; }

    internal void RaiseThemeChanged() => _themeChanged?.Invoke(this, System.EventArgs.Empty);

    public ModernFloatWindow(DockPanel dockPanel, DockPane pane) : base(dockPanel, pane)
    {
        // Both constructors hook the title bar, so every float window follows the theme, whichever
        // way the factory built it.
        ModernTitleBar.Follow(this);
    }

    public ModernFloatWindow(DockPanel dockPanel, DockPane pane, Rectangle bounds)
        : base(dockPanel, pane, bounds)
    {
        ModernTitleBar.Follow(this);
    }
}
