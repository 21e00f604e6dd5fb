using System;
using System.Linq;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AIAssistant
{
    /// <summary>
    /// The assistant's chat page in a panel, for the config dialog's "ask" cover. The page is the
    /// same chat application as the AI Assistant window, opened with the launch's parameters; it
    /// reports a setup link the user clicked and a setup it proposes through the bridge object.
    /// </summary>
    public sealed class AIAssistantPanel : Panel
    {
        private readonly ChatLaunch _launch;
        private ChromiumWebBrowser _webBrowser;

        /// <summary>A setup link in the conversation was clicked: its href.</summary>
        public event Action<string> ConfigLinkClicked;

        /// <summary>The assistant proposed a setup: its config and its name.</summary>
        public event Action<string, string> ConfigProposed;

        public AIAssistantPanel(ChatLaunch launch)
        {
            _launch = launch ?? ChatLaunch.Full;
        }

        /// <summary>Loads the chat page; a second call does nothing.</summary>
        public void Start()
        {
            if (_webBrowser != null) return;
            string url = Url();
            _webBrowser = BrowserManager.RequestChartChromiumWebBrowser(url);
            if (_webBrowser.IsNotValidWebBrowser(true, this)) return;
            _webBrowser.Dock = DockStyle.Fill;
            _webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            _webBrowser.JavascriptObjectRepository.Register("winformObj", new Bridge(this), true, BindingOptions.DefaultBinder);
            Controls.Add(_webBrowser);
            _webBrowser.Load(url);
        }

        /// <summary>The chat application from the settings, signed in with the session's token.</summary>
        private string Url()
        {
            string url = GuiEnvironment.GlobalSettings.Node("AI_ASSISTANT").Node("CHAT_APPLICATION").Text("https://chat.service.example");
            var parameters = new[] { "access_token=" + Uri.EscapeDataString(TIUserSession.TokenNew ?? "") }
                .Concat(_launch.Parameters());
            return url + "?" + string.Join("&", parameters);
        }

        private void Raise(Action action)
        {
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }

        /// <summary>What the page calls; nothing here may throw into the page.</summary>
        public sealed class Bridge
        {
            private readonly AIAssistantPanel _panel;

            public Bridge(AIAssistantPanel panel) { _panel = panel; }

            public void AlertConfigLinkClicked(string href)
            {
                try { _panel.Raise(() => _panel.ConfigLinkClicked?.Invoke(href)); }
                catch (Exception) { }
            }

            public void ConfigProposed(string config, string name)
            {
                try { _panel.Raise(() => _panel.ConfigProposed?.Invoke(config, name)); }
                catch (Exception) { }
            }

            public string RefreshAccessToken()
            {
                try { return TIUserSession.TokenNew; }
                catch (Exception) { return null; }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _webBrowser != null)
            {
                _webBrowser.Dispose();
                _webBrowser = null;
            }
            base.Dispose(disposing);
        }
    }
}
