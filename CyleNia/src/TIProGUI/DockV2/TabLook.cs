/*
 * Holds the tab colours DockTabTheme derives for one palette and accent: selected focused,
 * selected blurred, unselected, and hovered.
 */
using System.Drawing;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.DockV2;

internal sealed class TabLook
{
    public ModernPalette Palette;

    public Color ActiveBack;
    public Color ActiveText;
    public Color LostBack;
    public Color LostText;
    public Color InactiveBack;
    public Color InactiveText;
    public Color HoverBack;
    public Color HoverText;
}
