using System;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    /// <summary>
    /// The reasons surfing is held on the current symbol; several can hold at once, and surfing
    /// runs only when none does.
    /// </summary>
    [Flags]
    public enum SurfHold
    {
        None = 0,
        Touched = 1,
        Settle = 2,
        Review = 4,
        Pointer = 8,
        Lookup = 16
    }
}
