using System;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// How the Holly windows open each other. The main window sets these when it starts; a hook
    /// left null means that window is not available, and callers say so instead of failing.
    /// </summary>
    public static class HollyWindows
    {
        /// <summary>Opens (or raises) the AI Trades signals window.</summary>
        public static Action OpenSignals;

        /// <summary>Opens the trades of one strategy, by its name.</summary>
        public static Action<string> OpenTrades;

        /// <summary>Opens the Compare Count window behind the market pulse.</summary>
        public static Action OpenCompareCount;
    }
}
