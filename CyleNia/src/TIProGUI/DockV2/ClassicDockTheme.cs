/*
 * Supplies the dock panel's colour theme from a palette and accent. FileFor picks the theme data:
 * for the Classic palette, the library's embedded blue theme, which is decompressed once and
 * cached in the static fields. For any other palette, DockThemeXml builds the data. The
 * constructor hands that data to the base theme, and Restyle reloads it into the existing
 * ColorPalette. Both paths then run Settle and record PaletteName.
 */
using System;
using System.Resources;
using WeifenLuo.WinFormsUI.Docking;
using WeifenLuo.WinFormsUI.ThemeVS2012;
using WeifenLuo.WinFormsUI.ThemeVS2015;

namespace CyleNia.TIProGUI.DockV2;

public sealed class ClassicDockTheme : VS2015ThemeBase
{
    private static byte[] _blueFile;
    /// <summary>
    /// Set on the first lookup even if it fails, so the resource is read at most once and later
    /// calls return the cached result, null included.
    /// </summary>
    private static bool _blueFileLooked;

    public ClassicDockTheme(ModernTheme.ModernPalette palette, System.Windows.Media.Color accent)
        : base(FileFor(palette, accent))
    {
        Extender.DockPaneSplitterControlFactory = new ModernDockSplitterFactory();
        Settle();
        PaletteName = palette.Name;
    }

    public string PaletteName { get; private set; }

    public void Restyle(ModernTheme.ModernPalette palette, System.Windows.Media.Color accent)
    {
        // Loads the new colours into the existing ColorPalette; the image service and tool strip
        // renderer are then recreated from it.
        new VS2012PaletteFactory(FileFor(palette, accent)).Initialize(ColorPalette);
        Settle();
        ImageService = new ImageService(this);
        ToolStripRenderer = new VisualStudioToolStripRenderer(ColorPalette)
        {
            UseGlassOnMenuStrip = false,
        };
        PaletteName = palette.Name;
    }

    private void Settle()
    {
        // Called after each palette load so tool window borders take the main window's active
        // background.
        ColorPalette.ToolWindowBorder = ColorPalette.MainWindowActive.Background;
    }

    private static byte[] FileFor(ModernTheme.ModernPalette palette, System.Windows.Media.Color accent)
    {
        // Only the Classic palette, matched by exact name, tries the embedded file. If it can't be
        // read, a built file is used instead, and a null palette is built as Dark.
        if (palette != null
            && string.Equals(palette.Name, ModernTheme.ModernPalette.Classic.Name, StringComparison.Ordinal))
        {
            byte[] blue = BlueFile();
            if (blue != null) return blue;
        }
        return DockThemeXml.Build(palette ?? ModernTheme.ModernPalette.Dark, accent);
    }

    internal static byte[] BlueFile()
    {
        if (_blueFileLooked) return _blueFile;
        _blueFileLooked = true;
        try
        {
            byte[] raw = new ResourceManager("WeifenLuo.WinFormsUI.ThemeVS2015.Resources",
                typeof(VS2015BlueTheme).Assembly).GetObject("vs2015blue_vstheme") as byte[];
            if (raw != null) _blueFile = ThemeBase.Decompress(raw);
        }
        catch (Exception)
        {
            _blueFile = null;
        }
        return _blueFile;
    }
}
