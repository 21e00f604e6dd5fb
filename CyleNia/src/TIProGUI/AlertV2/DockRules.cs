namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>
    /// The rules about moving a window between a dock and the rest of the app, with the window taken
    /// out. What <see cref="AlertListWindow"/> decides when a window opens, when one is moved to a new
    /// dock, and when one is undocked, pulled out so it can be tested on its own.
    /// </summary>
    public static class DockRules {
        /// <summary>
        /// Whether a window opening should be put at the right edge of the main window, the way
        /// Classic put every window it opened.
        /// </summary>
        /// <param name="optionOn">The user's "Open Dock windows at the edge of the Main Window" setting.</param>
        /// <param name="docked">A dock window opens where the last one was, so it is never snapped.</param>
        /// <param name="topLevel">Only the window the user asked for, not a window opened while building it.</param>
        public static bool ShouldSnap(bool optionOn, bool docked, bool topLevel) {
            // All three must hold; any one being false leaves the window where it opens.
            return optionOn && !docked && topLevel;
        }

        /// <summary>
        /// The channel this window should be linked on, from the channel it would have been.
        /// </summary>
        /// <remarks>
        /// A window that opens undocked can still have "Dock Window" set, from an old layout file.
        /// Undocked, that channel finds no dock and no window, so a symbol clicked in it is dropped -
        /// a window you can't link from and nothing to say why. So it is put on the default channel
        /// instead.
        /// </remarks>
        public static string LinkChannelFor(string channel, bool docked) {
            // Only the dock channel is rewritten, and only for an undocked window; every other
            // channel passes through as is.
            if (!docked && channel == SymbolLinkChannels.DockWindowChannel) {
                return SymbolLinkChannels.DefaultLinkChannel;
            }
            return channel;
        }
    }
}
