using System;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Encapsulates a click action to be invoked when a specific WebView receives a body click.
    /// </summary>
    public class WebBodyClickAction
    {
        /// <summary>
        /// The action to invoke when the associated WebView receives a body click.
        /// </summary>
        public Action ClickAction;

        /// <summary>
        /// The handle of the WebView this action is associated with.
        /// </summary>
        public IntPtr Handle;
    }
}
