using System;

namespace CyleNia.TIProGUI.DockV2;

/// <summary>
/// Where the dock windows hear that the dock painter changed its colours and pictures, so
/// they redraw with the new ones.
/// </summary>
public static class Magazine
{
    /// <summary>Raised after a dock theme was restyled.</summary>
    public static event Action PainterChanged;

    public static void NotifyPainterChanged()
    {
        PainterChanged?.Invoke();
    }
}
