/*
 * Shows a Google sign-in page in an embedded Chromium browser, taken from BrowserManager, and
 * stores the resulting tokens in the login settings. When a finished page's tracked title carries
 * a success code, that code is exchanged for tokens, the settings are saved and the dialog closes.
 * On closing, the browser is stopped, unhooked, removed from the panel and handed back to
 * BrowserManager.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI
{
    public partial class GoogleLoginDialog : Form
    {
        private LoginSettings _loginSettings;
        public oAuthGoogle access;
        private System.Uri navigateUrl;
        private CefSharp.WinForms.ChromiumWebBrowser? _chromeBrowser;
        /// <summary>
        /// Last page title seen. It is checked for the success marker once a page finishes loading.
        /// </summary>
        private string _title = "Not set.";
        public GoogleLoginDialog(LoginSettings loginSettings)
        {
            navigateUrl = oAuthGoogle.GetAutenticationURI();
            InitializeComponent();
            StartPosition = FormStartPosition.CenterParent;
            _loginSettings = loginSettings;
            this.Icon = GuiEnvironment.Icon;

            // With no usable browser, one is requested and wired up. Otherwise the existing one
            // just loads the URL.
            if (_chromeBrowser.IsNotValidWebBrowser())
            {
                InitializeChromium();
            }
            else
            {
                _chromeBrowser!.Load(navigateUrl.ToString());
            }
        }

        private void GoogleLoginDialog_Load(object sender, EventArgs e)
        {
            navigateUrl = oAuthGoogle.GetAutenticationURI();
            if (_chromeBrowser.IsValidWebBrowser())
            {
                _chromeBrowser!.Load(navigateUrl.ToString());
            }
        }

        private void InitializeChromium()
        {
            try
            {
                _chromeBrowser = BrowserManager.RequestChromiumWebBrowser(navigateUrl.ToString());
                // If the returned browser is not valid, the panel stays empty and no events are
                // hooked.
                if (_chromeBrowser.IsNotValidWebBrowser()) return;

                _chromeBrowser.Dock = DockStyle.Fill;
                this.browserPanel.Controls.Add(_chromeBrowser);

                _chromeBrowser.LoadingStateChanged += OnLoadingStateChanged;
                _chromeBrowser.TitleChanged += OnTitleChanged;

                _chromeBrowser.IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;
            }
            catch (Exception ex)
            {
                // Any failure while creating the browser is swallowed, which leaves the dialog
                // without one.
                ex.ToString();
            }
        }

        private void OnIsBrowserInitializedChanged(object? sender, EventArgs e)
        {
            // Runs whenever the browser's initialized state changes, and reloads the URL if the
            // browser is valid.
            if (_chromeBrowser.IsValidWebBrowser())
            {
                _chromeBrowser!.Load(navigateUrl.ToString());
            }
        }

        private void OnTitleChanged(object? sender, TitleChangedEventArgs e)
        {
            // The title is stored on the UI thread through BeginInvoke, and only when the event
            // arrives off that thread.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() =>
                {
                    _title = e.Title;
                }));
            }
        }

        private void OnLoadingStateChanged(object? sender, LoadingStateChangedEventArgs args)
        {
            if (_chromeBrowser.IsValidWebBrowser() && args.IsLoading == false)
            {
                // This check ignores case. A title such as "Success code=abc&scope=x" marks the
                // end of sign-in.
                if (_title.ToLower().IndexOf("success code=") > -1)
                {
                    if (this.InvokeRequired)
                    {
                        this.BeginInvoke(new Action(() =>
                        {
                            _chromeBrowser!.Visible = false;

                            // Strips the prefix and keeps the text before the first '&', so
                            // "Success code=abc&scope=x" gives "abc".
                            string code = _title.Replace("Success code=", "").Split(new char[] { '&' })[0];
                            access = oAuthGoogle.Exchange(code);
                            // A failed exchange or a missing refresh token clears the stored
                            // refresh token. The ID token is written only on success.
                            if ((access == null) || (access.refresh_token == null))
                            {
                                _loginSettings.oAuthRefreshTokenLoginThruGoogle = "";
                            }
                            else
                            {
                                _loginSettings.oAuthRefreshTokenLoginThruGoogle = access.refresh_token;
                                _loginSettings.oAuthIdTokenThruGoogle = access.id_token;
                            }
                            _loginSettings.Save();
                            Close();
                        }));
                    }
                }
            }
        }

        private void GoogleLoginDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            var cr = e.CloseReason;
            if (_chromeBrowser.IsValidWebBrowser())
            {
                try
                {
                    // Stops the browser and detaches the loading and initialization handlers, then
                    // removes it from the panel and passes it to BrowserManager for disposal. Any
                    // error here is ignored.
                    _chromeBrowser.Stop();
                    _chromeBrowser.LoadingStateChanged -= OnLoadingStateChanged;
                    _chromeBrowser.IsBrowserInitializedChanged -= OnIsBrowserInitializedChanged;
                    if (this.browserPanel.Controls.Contains(_chromeBrowser)) this.browserPanel.Controls.Remove(_chromeBrowser);
                    BrowserManager.RequestBrowserDisposal(_chromeBrowser);
                }
                catch
                {

                }
            }
        }
    }
}
