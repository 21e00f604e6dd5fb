/*
 * Decides whether a dock tab is painted in its window's own theme rather than the dock's, and with
 * which colours. LookOf finds the content's form and takes its palette from IWindowTheme or from
 * its registered WPF resources. It returns null when there is no palette or the palette matches
 * the dock's. Otherwise Look builds a TabLook from generated theme data, cached by palette name
 * and accent. TabFill and UnderlineOf pick colours from that look. The band methods map tab
 * rectangles into the document window's top padding.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.TIProGUI.ModernTheme;
using WeifenLuo.WinFormsUI.Docking;
using WeifenLuo.WinFormsUI.ThemeVS2012;

namespace CyleNia.TIProGUI.DockV2;

public static class DockTabTheme
{
    /// <summary>
    /// When false, LookOf returns null and the band methods return nothing, so every tab keeps the
    /// dock's look.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    public static bool BufferedStrip { get; set; } = true;
    public const bool LineBesideTheTabIsTheDocks = true;
    public static bool TheLineIsTheDocksTone { get; set; } = true;
    public const bool LineUnderAThemedTabIsTheTabs = true;

    internal static TabLook LookOf(IDockContent content)
    {
        if (!Enabled || content == null) return null;
        // The child window in a free mode, the content itself anywhere else.
        WindowDocumentDock document = content as WindowDocumentDock;
        System.Windows.Forms.Form window = document != null ? document.ChildForm : content as System.Windows.Forms.Form;
        if (window == null || window.IsDisposed) return null;
        IWindowTheme skin = window as IWindowTheme;
        // A window's named theme wins. An unknown name leaves palette null, so the window's
        // resources are tried below.
        ModernPalette palette = skin != null && !string.IsNullOrEmpty(skin.ThemeName)
            ? ModernPalette.FindByName(skin.ThemeName) : null;
        System.Windows.ResourceDictionary resources = ModernTitleBar.ContentResources(window);
        if (palette == null)
        {
            if (resources == null) return null;
            // Resources that ModernThemeService doesn't know count as having no theme of their
            // own.
            if (!ModernThemeService.IsRegistered(resources)) return null;
            palette = ModernThemeService.PaletteFor(resources);
        }
        if (palette == DockPaletteOf(content)) return null;   // the docks already wear this one
        // The window's own accent is taken without its alpha. Failing that, the accent comes from
        // its resources, or the global accent when it has none.
        System.Windows.Media.Color accent = skin != null && skin.AccentColor.HasValue
            ? System.Windows.Media.Color.FromRgb(skin.AccentColor.Value.R, skin.AccentColor.Value.G, skin.AccentColor.Value.B)
            : resources != null ? ModernThemeService.AccentFor(resources) : ModernThemeService.Accent;
        return Look(palette, accent);
    }

    // The window the dock row belongs to.
    private static DockWindowV2 DockOf(IDockContent content)
    {
        DockPanel panel = content == null || content.DockHandler == null ? null : content.DockHandler.DockPanel;
        // Null when the content is in no panel or the panel's form isn't a DockWindowV2. The
        // callers then use the global palette and accent.
        return panel == null ? null : panel.FindForm() as DockWindowV2;
    }

    public static ModernPalette DockPaletteOf(IDockContent content)
    {
        DockWindowV2 dock = DockOf(content);
        return dock == null ? ModernThemeService.Current : dock.EffectivePalette;
    }

    internal static TabLook DockLookOf(IDockContent content)
    {
        DockWindowV2 dock = DockOf(content);
        return dock == null
            ? Look(ModernThemeService.Current, ModernThemeService.Accent)
            : Look(dock.EffectivePalette, dock.EffectiveAccent);
    }

    // Cached per palette and accent.
    private static TabLook Look(ModernPalette palette, System.Windows.Media.Color accent)
    {
        // Accent ToString gives #AARRGGBB, so a palette named Dark with an opaque blue accent keys
        // as "Dark/#FF0000FF".
        string key = palette.Name + "/" + accent.ToString();
        TabLook found;
        lock (Looks)
        {
            if (Looks.TryGetValue(key, out found)) return found;
            // Parsed once per key; only the colours copied out below are kept, not this palette.
            DockPanelColorPalette twin = new DockPanelColorPalette(
                new VS2012PaletteFactory(DockThemeXml.Build(palette, accent)));
            found = new TabLook
            {
                Palette = palette,
                // The selected tab, for a focused pane and for a blurred one.
                ActiveBack = twin.TabSelectedActive.Background,
                ActiveText = twin.TabSelectedActive.Text,
                LostBack = twin.TabSelectedInactive.Background,
                LostText = twin.TabSelectedInactive.Text,
                // The strip's background, the unselected tab's text, and the hovered tab.
                InactiveBack = twin.MainWindowActive.Background,
                InactiveText = twin.TabUnselected.Text,
                HoverBack = twin.TabUnselectedHovered.Background,
                HoverText = twin.TabUnselectedHovered.Text,
            };
            Looks[key] = found;
        }
        return found;
    }

    public static bool WearsItsOwnTheme(IDockContent content)
    {
        return LookOf(content) != null;
    }

    // The tab's fill: selected or not, and the pane's focus for the selected half.
    public static Color? TabFill(IDockContent content, bool selected, bool paneHasFocus)
    {
        TabLook look = LookOf(content);
        // For example, a selected tab in a blurred pane gets LostBack, and any unselected tab gets
        // InactiveBack whatever the focus.
        return look == null ? null : (Color?)(selected
            ? (paneHasFocus ? look.ActiveBack : look.LostBack)
            : look.InactiveBack);
    }

    public static Color? UnderlineOf(IDockContent content, bool paneHasFocus)
    {
        TabLook look = LookOf(content);
        // The underline reuses the selected tab's fill, chosen by focus.
        return look == null ? null : (Color?)(paneHasFocus ? look.ActiveBack : look.LostBack);
    }

    // The underline's rectangle in the tab's own coordinates, or null when it has none.
    public static Rectangle? BandOf(WindowDocumentDock tab)
    {
        Rectangle band;
        Color color;
        return TryGetBand(tab, out band, out color) ? (Rectangle?)band : null;
    }

    // The underline's colour, or null when it has none.
    public static Color? BandColorOf(WindowDocumentDock tab)
    {
        Rectangle band;
        Color color;
        return TryGetBand(tab, out band, out color) ? (Color?)color : null;
    }

    // One band per themed tab on the active document pane's strip.
    internal static List<KeyValuePair<Rectangle, Color>> BandsOf(WindowDocumentDock tab)
    {
        List<KeyValuePair<Rectangle, Color>> bands = new List<KeyValuePair<Rectangle, Color>>();
        // Nothing is produced unless the window has top padding to draw in and is the active
        // content of a live document-state ModernDockPane, and both handles exist.
        if (!Enabled || tab == null || tab.IsDisposed || !tab.IsHandleCreated || tab.Padding.Top <= 0) return bands;
        ModernDockPane pane = tab.Pane as ModernDockPane;
        if (pane == null || pane.IsDisposed || pane.DockState != DockState.Document
            || pane.ActiveContent != tab || !pane.TabStripControl.IsHandleCreated) return bands;
        foreach (KeyValuePair<Rectangle, Color> tabBand in pane.ThemedTabColors())
        {
            // Converts from strip coordinates to this window's client coordinates through the
            // screen, keeping only the horizontal extent. The band's height is the top padding.
            Rectangle screen = tab.RectangleToClient(pane.TabStripControl.RectangleToScreen(tabBand.Key));
            bands.Add(new KeyValuePair<Rectangle, Color>(new Rectangle(screen.X, 0, screen.Width, tab.Padding.Top),
                tabBand.Value));
        }
        return bands;
    }

    internal static bool TryGetBand(WindowDocumentDock tab, out Rectangle band, out Color color)
    {
        band = Rectangle.Empty;
        color = Color.Empty;
        if (!Enabled || tab == null || tab.IsDisposed || !tab.IsHandleCreated || tab.Padding.Top <= 0) return false;
        ModernDockPane pane = tab.Pane as ModernDockPane;
        if (pane == null || pane.IsDisposed || pane.DockState != DockState.Document
            || pane.ActiveContent != tab || !pane.TabStripControl.IsHandleCreated) return false;
        // The colour follows whether this is the active document pane, not keyboard focus.
        Color? resolved = UnderlineOf(tab, pane.IsActiveDocumentPane);
        Rectangle? tabBand = pane.TabRectangleOf(tab);
        // Fails when the window wears the dock's own theme or its tab has no rectangle on the
        // strip.
        if (resolved == null || tabBand == null) return false;
        Rectangle screen = tab.RectangleToClient(pane.TabStripControl.RectangleToScreen(tabBand.Value));
        band = new Rectangle(screen.X, 0, screen.Width, tab.Padding.Top);
        color = resolved.Value;
        return true;
    }

    /// <summary>
    /// Shared by all docks and guarded by a lock on itself. It gains one entry per palette and
    /// accent pair seen.
    /// </summary>
    private static readonly Dictionary<string, TabLook> Looks = new Dictionary<string, TabLook>();
}
