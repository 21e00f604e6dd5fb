using System.Windows.Forms;
using CyleNia.TIProGUI.ModernTheme;
using WeifenLuo.WinFormsUI.Docking;
using WeifenLuo.WinFormsUI.ThemeVS2013;
using WeifenLuo.WinFormsUI.ThemeVS2015;

namespace CyleNia.TIProGUI.DockV2;

/// <summary>
/// The dock theme built from the app's own palette and accent: VS2015's chrome by
/// inheritance, with the modern panes, the painted splitter and a painting service whose
/// underline follows the dock's background.
/// </summary>
public sealed class ModernDockTheme : VS2015ThemeBase
{
    public ModernDockTheme(ModernPalette palette, System.Windows.Media.Color accent)
        : base(DockThemeXml.Build(palette, accent))
    {
        // The wrapped service is the base's own, so everything except the underline pen is drawn
        // as before.
        PaintingService = new ModernPaintingService(PaintingService, () => ColorPalette.MainWindowActive.Background);
        Extender.DockPaneFactory = new ModernDockPaneFactory();
        // The gutter between panes in a column, painted in the dock's background.
        Extender.DockPaneSplitterControlFactory = new ModernDockSplitterFactory();

        PaletteName = palette.Name;
    }

    /// <summary>The palette's name, <see cref="ModernPalette.Name"/>.</summary>
    public string PaletteName { get; private set; }

    /// <summary>
    /// The palette rebuilt from a new palette and accent, with fresh pictures and a fresh
    /// tool strip renderer.
    /// </summary>
    public void Restyle(ModernPalette palette, System.Windows.Media.Color accent)
    {
        // The existing ColorPalette object is filled in place, so anything that holds that object
        // picks up the new colours.
        new WeifenLuo.WinFormsUI.ThemeVS2012.VS2012PaletteFactory(DockThemeXml.Build(palette, accent)).Initialize(ColorPalette);
        ImageService = new WeifenLuo.WinFormsUI.ThemeVS2012.ImageService(this);
        ToolStripRenderer = new VisualStudioToolStripRenderer(ColorPalette) { UseGlassOnMenuStrip = false };
        PaletteName = palette.Name;
        // Tells the painter's users to redraw with the new colours and pictures.
        Magazine.NotifyPainterChanged();
    }
}
