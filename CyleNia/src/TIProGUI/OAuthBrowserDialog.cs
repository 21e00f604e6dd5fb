using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Shows a network's sign-in page and waits until the browser arrives at an address that holds
    /// the given marker (the network's redirect with its code or token). That address is the result;
    /// null when the user closed the window first.
    /// </summary>
    public class OAuthBrowserDialog : Form
    {
        private readonly string _marker;
        private ChromiumWebBrowser _browser;

        public string ResultAddress { get; private set; }

        public OAuthBrowserDialog(string title, string address, string marker)
        {
            _marker = marker;
            Text = title;
            Size = new Size(800, 650);
            StartPosition = FormStartPosition.CenterParent;
            Icon = GuiEnvironment.Icon;
            _browser = BrowserManager.RequestChromiumWebBrowser(address);
            if (_browser.IsNotValidWebBrowser())
                return;
            _browser.Dock = DockStyle.Fill;
            Controls.Add(_browser);
            _browser.AddressChanged += (sender, e) => CheckAddress(e.Address);
            _browser.LoadingStateChanged += (sender, e) => { if (!e.IsLoading) CheckAddress(_browser.Address); };
        }

        private void CheckAddress(string address)
        {
            if (address == null || address.IndexOf(_marker, StringComparison.OrdinalIgnoreCase) < 0)
                return;
            MiscHelper.InvokeIfRequired(this, () =>
            {
                if (ResultAddress != null)
                    return;
                ResultAddress = address;
                DialogResult = DialogResult.OK;
                Close();
            });
        }

        /// <summary>
        /// Shows the dialog and returns the address it ended at, or null.
        /// </summary>
        public static string Run(string title, string address, string marker)
        {
            using (OAuthBrowserDialog dialog = new OAuthBrowserDialog(title, address, marker))
            {
                dialog.ShowDialog();
                return dialog.ResultAddress;
            }
        }

        /// <summary>
        /// The value of one query (or fragment) parameter of an address, or "".
        /// </summary>
        public static string Parameter(string address, string name)
        {
            if (address == null)
                return "";
            foreach (string part in address.Split('?', '&', '#'))
            {
                int equals = part.IndexOf('=');
                if (equals > 0 && part.Substring(0, equals) == name)
                    return Uri.UnescapeDataString(part.Substring(equals + 1));
            }
            return "";
        }

        /// <summary>
        /// The application keys of a social network live in the configuration, under
        /// SOCIAL_NETWORKING / KEYS / network (CLIENT_ID, CLIENT_SECRET, REDIRECT).
        /// </summary>
        public static string Key(string network, string name)
        {
            return GuiEnvironment.XmlConfig.Node("SOCIAL_NETWORKING").Node("KEYS").Node(network).Property(name, "");
        }
    }
}
