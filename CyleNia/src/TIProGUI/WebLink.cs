using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharp.WinForms;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The shared web page window of the "Send to > Web" menu: one window for the whole program,
    /// showing the page of the last symbol sent to it. The page address is a template with
    /// {SYMBOL} in it (WEB_LINK / URL in the configuration); the user can change it in the window.
    /// </summary>
    public class WebLink : Form, ISymbolLinkingChannel
    {
        private static WebLink _instance;

        private readonly TextBox _addressTemplate = new TextBox();
        private ChromiumWebBrowser _browser;
        private string _symbol = "";
        private string _linkChannel = "";

        public static WebLink GetInstance()
        {
            if (null == _instance || _instance.IsDisposed)
                _instance = new WebLink();
            return _instance;
        }

        private WebLink()
        {
            Icon = GuiEnvironment.Icon;
            Size = new Size(900, 700);
            _addressTemplate.Dock = DockStyle.Top;
            _addressTemplate.Text = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.XmlConfig, "WEB_LINK"), "URL", "");
            _addressTemplate.KeyDown += (sender, e) => { if (e.KeyCode == Keys.Enter) navigate(); };
            Controls.Add(_addressTemplate);
            // Closing only hides the window, so the next symbol reuses it.
            FormClosing += (sender, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    Hide();
                }
            };
        }

        public void updateSymbol(string symbol)
        {
            _symbol = symbol ?? "";
            Text = _symbol;
        }

        public void SetLinkChannel(string linkChannel)
        {
            _linkChannel = linkChannel ?? "";
        }

        public string GetLinkChannel()
        {
            return _linkChannel;
        }

        /// <summary>
        /// The address for the current symbol, or "" when there is no template.
        /// </summary>
        public string Address
        {
            get
            {
                string template = _addressTemplate.Text.Trim();
                return template == "" ? "" : template.Replace("{SYMBOL}", Uri.EscapeDataString(_symbol));
            }
        }

        /// <summary>
        /// Shows the current symbol's page.
        /// </summary>
        public void navigate()
        {
            string address = Address;
            if (address == "")
                return;
            if (null == _browser || _browser.IsDisposed)
            {
                _browser = BrowserManager.RequestChromiumWebBrowser(address);
                if (_browser.IsNotValidWebBrowser())
                    return;
                _browser.Dock = DockStyle.Fill;
                Controls.Add(_browser);
                _browser.BringToFront();
            }
            else
                _browser.Load(address);
        }
    }
}
