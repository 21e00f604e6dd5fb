using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// What a docked window asks of the dock it sits in.
    /// </summary>
    public static partial class GuiEnvironment
    {
        /// <summary>The dock's link channel, or "" for a floating window.</summary>
        public static string GetDockWindowLinkChannel(Form form)
        {
            MainDockForm dock = DockOf(form) as MainDockForm;
            return null == dock ? "" : dock.LinkChannel;
        }

        /// <summary>Whether the dock has built its channel bar menu items yet.</summary>
        public static bool GetDockWindowChannelBarMenuItemsAdded(Form form)
        {
            MainDockForm dock = DockOf(form) as MainDockForm;
            return null != dock && dock.ChannelBarMenuItemsAdded;
        }
    }
}
