using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Loads one cloud link: asks the server for it and opens its windows through the layout
    /// manager, then raises AfterSuccess. A failure is told to the user over the owner.
    /// </summary>
    public class LoadFromCloudRequest
    {
        /// <summary>Set while the windows now opening come from the channel bar.</summary>
        public static bool loadingFromChannelBar;

        /// <summary>How far down the next cloud windows are moved; the channel bar resets it.</summary>
        public static int yOffSet;

        private readonly Form _owner;

        /// <summary>Raised on the owner's thread once the windows are open.</summary>
        public event Action AfterSuccess;

        public LoadFromCloudRequest(ISendManager sendManager, string link, Form owner)
        {
            _owner = owner;
            if (sendManager == null || string.IsNullOrWhiteSpace(link))
            {
                Tell("Unable to load this item. (Not found.)");
                return;
            }
            Dictionary<string, byte[]> message = TalkWithServer.CreateMessage("command", "cloud_import", "code", LoadFromCloud.ScrubCloudLink(link));
            sendManager.SendMessage(message, (body, clientId) => OnThread(() => Answered(body)), false, null, null);
        }

        private void Answered(byte[] body)
        {
            if (body == null)
            {
                Tell("Unable to load this item. (No answer from the server.)");
                return;
            }
            XmlNode node;
            XmlDocument layout;
            try
            {
                node = XmlHelper.Node(XmlHelper.Node(XmlHelper.Get(body), 0), "LAYOUT");
                string text = XmlHelper.Text(node, "");
                layout = text == "" ? null : XmlHelper.Get(Encoding.UTF8.GetBytes(text));
            }
            catch (Exception)
            {
                node = null;
                layout = null;
            }
            if (layout == null || layout.DocumentElement == null)
            {
                Tell("Unable to load this item. (Not found.)");
                return;
            }
            bool clear = XmlHelper.Property(node, "CLEAR_PREVIOUS", false);
            bool fill = XmlHelper.Property(node, "FILL_SCREEN", false);
            LayoutManager manager = LayoutManager.Instance();
            bool focused = manager.ContainsDockPanelForm(layout.DocumentElement);
            if (focused)
                manager.DockPanelFormFocused = null;
            manager.Restore(layout.DocumentElement, clear, fill, focused);
            Action after = AfterSuccess;
            if (after != null) after();
        }

        private void OnThread(Action action)
        {
            if (_owner != null && !_owner.IsDisposed && _owner.IsHandleCreated && _owner.InvokeRequired)
            {
                try { _owner.BeginInvoke(action); }
                catch (InvalidOperationException) { }
            }
            else
                action();
        }

        private void Tell(string message)
        {
            if (_owner != null && !_owner.IsDisposed)
                MessageBox.Show(_owner, message, "Load from Cloud");
            else
                MessageBox.Show(message, "Load from Cloud");
        }
    }
}
