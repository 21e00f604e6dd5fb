using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The classic Save to Cloud: saves one window (or, with none, every open window) as a cloud
    /// layout and gives back the link others open it with, also put on the clipboard. The user
    /// names it first unless the caller only wants the link.
    /// </summary>
    public static class SaveToCloud
    {
        /// <summary>The icon of Save to Cloud, for the menu items that open it.</summary>
        public static readonly WindowIconCache WindowIconCache = new WindowIconCache("SAVE_TO_CLOUD");

        /// <summary>How long the server has to answer.</summary>
        public static TimeSpan ReplyTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The link, or "" when the user cancelled or the server did not save it.
        /// </summary>
        public static string DoIt(ISendManager sendManager, Form window, bool linkOnly = false)
        {
            if (null == sendManager)
                return "";
            if (sendManager.isDemo())
            {
                MessageBox.Show("The demo cannot save to the cloud.", "Save to Cloud");
                return "";
            }
            XmlDocument layout = null == window
                ? LayoutManager.Instance().SaveAll()
                : LayoutManager.Instance().SaveSome(false, new List<Form> { window });
            int windowCount = XmlHelper.Enum(layout.DocumentElement).Count();
            if (windowCount == 0)
                return "";

            string title = null == window ? "My Layout" : window.Text;
            string description = "";
            bool clearPrevious = null == window;
            if (!linkOnly && !Ask(ref title, ref description, ref clearPrevious))
                return "";

            string icon = (window as ISaveLayout)?.WindowIconCache?.WindowName ?? "";
            string link = Send(sendManager, TalkWithServer.CreateMessage(
                "command", "save_to_cloud",
                "layout", layout.OuterXml,
                "icon", icon,
                "window_count", windowCount,
                "clear_previous_layout", clearPrevious,
                "short_description", title ?? "",
                "long_description", description ?? ""));
            if (string.IsNullOrEmpty(link))
            {
                if (!linkOnly)
                    MessageBox.Show("The server did not save the layout. Try again in a moment.", "Save to Cloud");
                return "";
            }
            try { Clipboard.SetText(link); }
            catch (Exception) { }
            if (!linkOnly)
                MessageBox.Show("Saved. The link is on your clipboard:" + Environment.NewLine + link, "Save to Cloud");
            return link;
        }

        /// <summary>
        /// Sends the save and waits for the server's CODE, the link with https.
        /// </summary>
        private static string Send(ISendManager sendManager, Dictionary<string, byte[]> message)
        {
            string link = null;
            using (ManualResetEvent answered = new ManualResetEvent(false))
            {
                sendManager.SendMessage(message, delegate (byte[] body, object clientId)
                {
                    try
                    {
                        if (null != body)
                            link = XmlHelper.Property(XmlHelper.Node(XmlHelper.Get(body), 0), "CODE", null);
                    }
                    catch (Exception) { }
                    try { answered.Set(); } catch (ObjectDisposedException) { }
                });
                Cursor previous = Cursor.Current;
                Cursor.Current = Cursors.WaitCursor;
                answered.WaitOne(ReplyTimeout);
                Cursor.Current = previous;
            }
            return string.IsNullOrWhiteSpace(link) ? null : link.Trim().Replace("http:", "https:");
        }

        private static bool Ask(ref string title, ref string description, ref bool clearPrevious)
        {
            using (Form dialog = new Form())
            {
                dialog.Text = "Save to Cloud";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.Icon = GuiEnvironment.Icon;
                TextBox name = new TextBox { Text = title, Width = 320 };
                TextBox about = new TextBox { Text = description, Width = 320, Height = 80, Multiline = true };
                CheckBox clear = new CheckBox { Text = "Close the other windows when this is opened", Checked = clearPrevious, AutoSize = true };
                Button ok = new Button { Text = "Save", DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
                FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(8) };
                panel.Controls.AddRange(new Control[] { new Label { Text = "Name", AutoSize = true }, name, new Label { Text = "Description", AutoSize = true }, about, clear, ok, cancel });
                dialog.Controls.Add(panel);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                dialog.AutoSize = true;
                dialog.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                if (dialog.ShowDialog() != DialogResult.OK)
                    return false;
                title = name.Text.Trim();
                description = about.Text.Trim();
                clearPrevious = clear.Checked;
                return true;
            }
        }
    }
}
