/*
 * Marks the dock tabs of surfed windows with a line along the tab's bottom and a dot before its
 * text. WindowOf resolves a tab's content to its live form, and IsSurfed asks SurfedWindows about
 * that form. ColorsFor produces the mark colours for a palette, cached by palette name.
 * PaintLineAndDot takes its geometry from LineOf and DotOf and paints both marks with the gold
 * colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows;
using System.Windows.Forms;
using CyleNia.TIProGUI.IdeaSurfV2;
using CyleNia.TIProGUI.ModernTheme;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI.DockV2;

// A 3px line under the tab and a 7px dot beside its text mark a surfed window's tab.
public static class DockTabSurfMark
{
    public const int LineThickness = 3;
    public const int DotDiameter = 7;
    public const int DotGap = 4;

    /// <summary>
    /// Keyed by palette name and guarded by a lock on itself. Entries are never removed, so each
    /// palette's colours are computed once.
    /// </summary>
    private static readonly Dictionary<string, MarkColors> Colors = new Dictionary<string, MarkColors>();

    public sealed class MarkColors
    {
        public Color Gold;
        public Color Wash;
        public Color Ink;
    }

    public static Form WindowOf(IDockContent content)
    {
        // A WindowDocumentDock contributes its child form; otherwise the content itself counts if
        // it is a form. A disposed form counts as none.
        Form window = (content as WindowDocumentDock)?.ChildForm ?? content as Form;
        return window != null && !window.IsDisposed ? window : null;
    }

    public static bool IsSurfed(IDockContent content)
    {
        Form window = WindowOf(content);
        return window != null && SurfedWindows.IsSurfed(window);
    }

    public static MarkColors ColorsFor(ModernPalette palette)
    {
        lock (Colors)
        {
            if (Colors.TryGetValue(palette.Name, out MarkColors found)) return found;
            // ApplyTo writes the palette's own colour definitions.
            ResourceDictionary definitions = new ResourceDictionary();
            // Definitions are written into a throwaway dictionary with the default accent, so
            // cached colours don't follow the current accent.
            palette.ApplyTo(definitions, ModernThemeService.DefaultAccent);
            found = new MarkColors
            {
                Gold = Read(definitions, "SurfGoldBrush"),
                Wash = Read(definitions, "SurfWashBrush"),
                Ink = Read(definitions, "SurfInkBrush"),
            };
            Colors[palette.Name] = found;
            return found;
        }
    }

    private static Color Read(ResourceDictionary dictionary, string key)
    {
        System.Windows.Media.SolidColorBrush brush = dictionary[key] as System.Windows.Media.SolidColorBrush;
        // A missing key or a non-solid brush gives Goldenrod; otherwise the WPF colour is copied
        // channel by channel, alpha included.
        return brush == null ? Color.Goldenrod
            : Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
    }

    public static Rectangle LineOf(Rectangle tab)
    {
        // For example, a tab at (10, 0) sized 80×24 gives the line (10, 21, 80, 3).
        return new Rectangle(tab.X, tab.Bottom - LineThickness, tab.Width, LineThickness);
    }

    // Vertically centred in the tab, left of the text, never left of minLeft.
    public static Rectangle DotOf(Rectangle tab, int textLeft, int minLeft)
    {
        // For example, a tab at y 0 of height 24 with textLeft 40 and minLeft 35 gives x = max(35,
        // 29) = 35 and y = (24−7)/2 = 8.
        return new Rectangle(Math.Max(minLeft, textLeft - DotGap - DotDiameter),
            tab.Y + (tab.Height - DotDiameter) / 2, DotDiameter, DotDiameter);
    }

    internal static void PaintLineAndDot(Graphics g, Rectangle tab, int textLeft, int minLeft,
        int contentLeft, MarkColors colors)
    {
        Rectangle line = LineOf(tab);               // the bottom three pixels of the tab
        if (line.X < contentLeft)                   // clipped to the content's left edge
        {
            // For example, a line at X 5 with contentLeft 12 loses 7 pixels of width and starts at
            // 12. A line wholly left of contentLeft ends with no width and is skipped below.
            line.Width -= contentLeft - line.X;
            line.X = contentLeft;
        }
        using (SolidBrush gold = new SolidBrush(colors.Gold))
        {
            if (line.Width > 0) g.FillRectangle(gold, line);
            SmoothingMode previous = g.SmoothingMode;
            // Anti-aliasing is switched on only for the dot, then restored so the caller's
            // Graphics keeps its mode.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.FillEllipse(gold, DotOf(tab, textLeft, minLeft));
            g.SmoothingMode = previous;
        }
    }
}
