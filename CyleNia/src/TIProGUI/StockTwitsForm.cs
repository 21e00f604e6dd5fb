using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using CefSharp;
using CefSharp.WinForms;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A form that allows an user to authorize his stocktwits profile
    /// </summary>
    public partial class StockTwitsForm : Form, ICultureListener
    {
        //The xml node containing the configuration of the this form
        private List<XmlNode> _config;

        //The OAuth object to use while requesting for authorization from Stocktwits
        private oAuthStockTwits _oAuth;

        //The preference stored in local XML File
        private SocialSettings _socialSettings;
        /// <summary>
        /// Obtained from BrowserManager and handed back to it on closing rather than disposed here.
        /// </summary>
        private ChromiumWebBrowser _chromeBrowser;

        private Uri navigateUrl;

        /// <summary>
        /// Constructor for the StockTwitsForm
        /// </summary>
        /// <param name="oAuth">The oAuth object to use while requesting for authorization from Stocktwits</param>
        /// <param name="socialSettings">The preference stored in local XML File</param>
        public StockTwitsForm(oAuthStockTwits oAuth, SocialSettings socialSettings)
        {
            _oAuth = oAuth;
            // The authorization link is fetched once; the first load and the reload after browser
            // initialization both use it.
            navigateUrl = new Uri(_oAuth.AuthorizationLinkGet());
            _socialSettings = socialSettings;
            InitializeComponent();

            _config = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "STOCK_TWITS"), "CONFIG");

            Icon = GuiEnvironment.Icon;

            // A browser that is not yet usable is requested fresh; a usable one loads the link
            // directly.
            if (ChromiumBrowserExtension.IsNotValidWebBrowser(_chromeBrowser, false, null))
            {
                InitializeChromium();
            }
            else
            {
                _chromeBrowser.Load(navigateUrl.ToString()); // Load a URL
            }

            // modify the strings on this window.
            CultureChanged();
        } // StockTwitsForm - ctor

        public void CultureChanged()
        {
            Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_config, "TITLE"), "TEXT", "***");
        }

        //initialize chrimium browser
        private void InitializeChromium()
        {
            try
            {
                _chromeBrowser = BrowserManager.RequestChromiumWebBrowser(navigateUrl.ToString());

                // With no usable browser the panel stays empty and no handlers are attached.
                if (ChromiumBrowserExtension.IsNotValidWebBrowser(_chromeBrowser, false, null))
                {
                    return;
                }

                _chromeBrowser.Dock = DockStyle.Fill;
                browserPanel.Controls.Add(_chromeBrowser);
                _chromeBrowser.LoadingStateChanged += OnLoadingStateChanged;
                // The link is loaded again once the browser reports it is initialized.
                _chromeBrowser.IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        private void OnIsBrowserInitializedChanged(object sender, EventArgs e)
        {
            if (ChromiumBrowserExtension.IsValidWebBrowser(_chromeBrowser))
            {
                _chromeBrowser.Load(navigateUrl.ToString());
            }
        }

        //Invoked each time chrome browser has finished loading a page
        private void OnLoadingStateChanged(object sender, LoadingStateChangedEventArgs args)
        {
            // CefSharp raises this event off the form's thread, which is why closing is posted
            // with BeginInvoke below.
            if (ChromiumBrowserExtension.IsValidWebBrowser(_chromeBrowser) && !args.IsLoading)
            {
                var uri = new Uri(_chromeBrowser.Address);
                // Stocktwits token info is stored in the URL
                // Look for the part after "access_token=" and store it in the settings
                if (uri.ToString().Contains("access_token"))
                {
                    var url = uri.ToString();
                    // Only the value after the marker up to the next parameter is kept, e.g.
                    // "...access_token=abc&x=1" stores "abc".
                    var parts = url.Split(new[] {"access_token="}, StringSplitOptions.RemoveEmptyEntries);
                    _socialSettings.oAuthTokenStockTwits = parts[1].Split('&')[0];
                    _socialSettings.Save();
                    // Stops GetStockTwitsToken from opening another authorization dialog for the
                    // rest of the session.
                    GuiEnvironment.isStocktwitsInitialized = true;
                    // Setting DialogResult ends the ShowDialog loop; from another thread Close is
                    // also posted to the form's thread.
                    DialogResult = DialogResult.OK;
                    if (InvokeRequired)
                    {
                        BeginInvoke((Action) Close);
                    }
                }
            }
        }

        /// <summary>
        /// This closing event ensures that the browser is released to the browser manager, which disposes of it
        /// </summary>
        private void StockTwitsForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Handlers are removed before release so a late load event cannot reach this closing
            // form.
            if (ChromiumBrowserExtension.IsValidWebBrowser(_chromeBrowser))
            {
                try
                {
                    _chromeBrowser.Stop();
                    _chromeBrowser.LoadingStateChanged -= OnLoadingStateChanged;
                    _chromeBrowser.IsBrowserInitializedChanged -= OnIsBrowserInitializedChanged;
                    if (browserPanel.Controls.Contains(_chromeBrowser))
                    {
                        browserPanel.Controls.Remove(_chromeBrowser);
                    }
                    // browser manager will take care of disposing released browser
                    BrowserManager.RequestBrowserDisposal(_chromeBrowser);
                }
                catch
                {

                }
            }
        }
    }
}
