using System;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Called for every multi-strategy window a layout restores.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static Action<MultiStrategy> MultiStrategyRestoredCode;
    }
}
