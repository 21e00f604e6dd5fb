using System;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Symbol linking: a symbol picked in one window goes to the other windows on its link
    /// channel. "Link to All" reaches every linked window; "Dock Window" reaches only the windows
    /// in the same dock.
    /// </summary>
    public static partial class GuiEnvironment
    {
        /// <summary>
        /// Sends a symbol from a window (sourceForm, or none) to every other open window that
        /// accepts symbol linking on the channel. sourceTitle, when given, names the source for
        /// the receivers; otherwise the source window's title does. Without a channel the symbol
        /// goes on the default channel.
        /// </summary>
        public static void sendSymbolToExternalConnector(string symbol, string exchange, string listName, Form sourceForm, RowData rowData,
            bool fromSurfing = false, string sourceTitle = "", bool ignoreLinkEnabled = false, string linkChannel = null, string dockWindowId = null)
        {
            if (string.IsNullOrEmpty(symbol))
                return;
            string channel = string.IsNullOrEmpty(linkChannel) ? SymbolLinkChannels.DefaultLinkChannel : linkChannel;
            string sourceName = !string.IsNullOrEmpty(sourceTitle) ? sourceTitle : (sourceForm?.Text ?? "");
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
            {
                IAcceptSymbolLinking target = form as IAcceptSymbolLinking;
                if (null == target || form == sourceForm || form.IsDisposed)
                    continue;
                if (!target.LinkEnabled && !ignoreLinkEnabled)
                    continue;
                if (!SameChannel(channel, dockWindowId, target.LinkChannel, GetDockWindowID(form)))
                    continue;
                try
                {
                    target.ChangeSymbol(symbol, rowData, sourceName);
                }
                catch (Exception e)
                {
                    LogMessage("Symbol linking to " + form.Text + " failed: " + e.Message);
                }
            }
        }

        private static bool SameChannel(string channel, string dockId, string targetChannel, string targetDockId)
        {
            if (string.IsNullOrEmpty(targetChannel))
                targetChannel = SymbolLinkChannels.DefaultLinkChannel;
            if (channel == SymbolLinkChannels.DockWindowChannel || targetChannel == SymbolLinkChannels.DockWindowChannel)
                return !string.IsNullOrEmpty(dockId) && dockId == targetDockId;
            return channel == SymbolLinkChannels.DefaultLinkChannel || targetChannel == SymbolLinkChannels.DefaultLinkChannel || channel == targetChannel;
        }
    }
}
