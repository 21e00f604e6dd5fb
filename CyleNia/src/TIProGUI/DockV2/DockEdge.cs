/*
 * Recolours the dock panel's auto-hide strips to the theme's main window background. Only strips
 * whose colour differs are changed and invalidated, and a panel without a theme is left alone.
 */
using System.Drawing;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI.DockV2;

internal static class DockEdge
{
    internal static void Repaint(DockPanel panel)
    {
        if (panel == null || panel.Theme == null) return;
        Color tone = panel.Theme.ColorPalette.MainWindowActive.Background;
        foreach (Control child in panel.Controls)
        {
            if (child is AutoHideStripBase && child.BackColor != tone)
            {
                child.BackColor = tone;
                child.Invalidate();
            }
        }
    }
}
