using System;
using System.Drawing;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI.DockV2;

/// <summary>
/// The painting service the modern dock renders through, wrapping the one it replaces.
/// Brushes and pens come from the inner service, except that an underline-thick pen takes
/// the dock's own tone when the tab theme asks for it.
/// </summary>
public sealed class ModernPaintingService : IPaintingService
{
    public const int UnderlineThickness = 4;

    private readonly IPaintingService _inner;
    private readonly Func<Color> _tone;

    public ModernPaintingService(IPaintingService inner, Func<Color> tone)
    {
        _inner = inner;
        _tone = tone;
    }

    public Pen GetPen(Color color, int thickness = 1)
    {
        // Matches on thickness alone, so any pen four pixels thick is recoloured while the flag is
        // set.
        if (thickness == UnderlineThickness && DockTabTheme.TheLineIsTheDocksTone)
        {
            Color behind = _tone();
            // An empty tone falls back to the colour asked for.
            if (!behind.IsEmpty)
            {
                return _inner.GetPen(behind, thickness);
            }
        }
        return _inner.GetPen(color, thickness);
    }

    public SolidBrush GetBrush(Color color) => _inner.GetBrush(color);

    public void CleanUp() => _inner.CleanUp();
}
