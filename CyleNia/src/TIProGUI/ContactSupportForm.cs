/*
 * Hosts an embedded Chromium browser in a fixed-size window that shows a bundled support page and
 * opens a Help Scout contact widget inside it. The constructor gets a browser from BrowserManager,
 * registers a script-callable bridge object, queues the widget script, adds the browser if it is
 * valid and loads the local page. Once the browser is initialized its user agent is switched to a
 * mobile one. Closing the widget calls the bridge, which closes the form. FormClosing then
 * detaches the handlers and hands the browser back to BrowserManager for disposal.
 */
using CefSharp;
using CefSharp.DevTools.Emulation;
using CefSharp.WinForms;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CyleNia.Logging;
using static CyleNia.TIProGUI.GuiEnvironment;

namespace CyleNia.TIProGUI
{
    public class ContactSupportForm : Form, ISaveLayout
    {
        /// <summary>
        /// Stays invalid when BrowserManager cannot supply a browser, so every later use first
        /// checks IsValidWebBrowser.
        /// </summary>
        private ChromiumWebBrowser _webBrowser;

        private System.ComponentModel.IContainer components = null;

        public delegate void ChartJavaScriptBridgeOnBeaconClosedHandler();
        public delegate void ChartJavaScriptBridgeOnBeaconReadyHandler();

        /// <summary>
        /// Builds a new cache object on each read, keyed by the form's fixed name.
        /// </summary>
        public WindowIconCache WindowIconCache
        {
            get
            {
                return new WindowIconCache("CONTACT_SUPPORT_FORM");
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the object already exists when
        /// InitializeChromium registers it.
        /// </summary>
        private ContactSupportJsInterops _contactSupportJsInterops = new ContactSupportJsInterops();

        public ContactSupportForm()
        {
            InitializeComponent();

            InitializeChromium();

            // If the browser is invalid, nothing is added and the window shows only its background
            // colour.
            if (_webBrowser.IsValidWebBrowser())
                Controls.Add(_webBrowser);

            LoadContactSupportTemplate();
        }

        private void InitializeChromium()
        {
            try
            {
                _webBrowser = BrowserManager.RequestChromiumWebBrowser("https://www.vendor.example/");
                // Returning here skips the registration and event subscriptions, so an invalid
                // browser leaves nothing to detach.
                if (_webBrowser.IsNotValidWebBrowser(true)) return;

                _webBrowser.Dock = DockStyle.Fill;
                _webBrowser.IsBrowserInitializedChanged += _webBrowser_IsBrowserInitializedChanged;

                // Allow communication between JS and C#.
                _webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
                // LegacyBindingEnabled lets the page reach contactSupportObj directly. The true
                // argument registers the object for asynchronous calls from script.
                _webBrowser.JavascriptObjectRepository.Register("contactSupportObj", _contactSupportJsInterops, true, BindingOptions.DefaultBinder);

                // Queued until the page has loaded. The script loads the Help Scout Beacon, routes
                // its close event to contactSupportObj.closeBeacon, stretches the mobile panel to
                // fill the window when it is ready, and then opens it.
                _webBrowser.ExecuteScriptAsyncWhenPageLoaded(@"!function(e,t,n){function a(){var e=t.getElementsByTagName(""script"")[0],n=t.createElement(""script"");n.type=""text/javascript"",n.async=!0,n.src=""https://beacon-v2.helpscout.net"",e.parentNode.insertBefore(n,e)}if(e.Beacon=n=function(t,n,a){e.Beacon.readyQueue.push({method:t,options:n,data:a})},n.readyQueue=[],""complete""===t.readyState)return a();e.attachEvent?e.attachEvent(""onload"",a):e.addEventListener(""load"",a,!1)}(window,document,window.Beacon||function(){});
  Beacon('init', 'YOUR-BEACON-ID');Beacon('on', 'close', () => contactSupportObj.closeBeacon());Beacon('on', 'ready', () => {document.querySelector('.hsds-beacon .bQymmx.is-mobile').style.inset = '0px 0px 0px'; document.querySelector('.hsds-beacon .bQymmx.is-mobile').style.height = '100%';});Beacon('open');
", true);

                // This is subscribed only after the script is queued, so an exception earlier in
                // the try block leaves the form unable to react to the widget closing.
                _contactSupportJsInterops.OnBeaconClosed += OnBeaconClosed;
            }
            catch (Exception ex)
            {
                // The failure is only logged; the constructor carries on, and its later steps rely
                // on the validity checks.
                TILogger.Error(ex.Message, ex);
            }
        }
        
        /// <summary>
        /// The event can fire before initialization completes, hence the IsBrowserInitialized test.
        /// The DevTools call returns a task that is not awaited.
        /// </summary>
        private void _webBrowser_IsBrowserInitializedChanged(object sender, EventArgs e)
        {
            // Change user agent to enable mobile view in Help Scout.
            if (_webBrowser.IsValidWebBrowser() && _webBrowser.IsBrowserInitialized)
                _webBrowser.GetDevToolsClient().Emulation.SetUserAgentOverrideAsync("Mozilla/5.0 (Linux; Android 10; SM-G975F) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/87.0.4280.141 Mobile Safari/537.36");
        }

        private void LoadContactSupportTemplate()
        {
             if (_webBrowser.IsValidWebBrowser())
            {
                // The support page is resolved against the executable's folder.
                string folder = Application.StartupPath;
                string currentFolder = new Uri(folder).ToString();
                _webBrowser.Load(currentFolder + "/Resources/ContactSupportPage.html");
            }
        }

        /// <summary>
        /// Cleanup runs only for a valid, initialized browser; in any other case the handlers stay
        /// attached and the browser is not handed back.
        /// </summary>
        private void ContactSupport_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The handlers are detached before the browser is disposed, so no beacon callback
            // reaches a closing form.
            if (_webBrowser.IsValidWebBrowser() && _webBrowser.IsBrowserInitialized)
            {
                try
                {
                    this.Hide();
                    _webBrowser.Stop();
                    this.SuspendLayout();
                    _webBrowser.IsBrowserInitializedChanged -= _webBrowser_IsBrowserInitializedChanged;
                    _contactSupportJsInterops.OnBeaconClosed -= OnBeaconClosed;

                    // Removing the control before disposal keeps the form from holding a disposed
                    // child.
                    if (Controls.Contains(_webBrowser))
                        this.Controls.Remove(_webBrowser);

                    // Passing false skips the immediate layout pass because the form is closing
                    // anyway.
                    this.ResumeLayout(false);

                    // BrowserManager disposes the browser; Dispose(bool) below frees only
                    // components.
                    BrowserManager.RequestBrowserDisposal(_webBrowser);
                }
                catch (Exception ex)
                {
                    TILogger.Error(ex.Message, ex);
                }
            }
        }

        private void OnBeaconClosed()
        {
            // closeBeacon arrives on a Chromium thread, so Close is posted to the UI thread.
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                this.Close();
            });
        }

        /// <summary>
        /// Intentionally empty: this form stores no layout state.
        /// </summary>
        public void SaveLayout(XmlNode parent)
        {
        }

        public bool Pinned
        {
            get; set;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ContactSupportForm));
            this.SuspendLayout();
            // 
            // ContactSupportForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(1, 53, 79);
            this.ClientSize = new System.Drawing.Size(399, 503);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximumSize = new System.Drawing.Size(1007, 808);
            this.Name = "ContactSupportForm";
            this.Text = "Contact Support";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ContactSupport_FormClosing);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Exposed to the page as contactSupportObj. The Beacon close event calls closeBeacon.
        /// </summary>
        public class ContactSupportJsInterops
        {
            public event ChartJavaScriptBridgeOnBeaconClosedHandler OnBeaconClosed;

            /// <summary>
            /// The lowercase name matches the script's call contactSupportObj.closeBeacon(). With
            /// no subscriber, the call does nothing.
            /// </summary>
            public void closeBeacon()
            {
                if (OnBeaconClosed != null)
                    OnBeaconClosed();
            }
        }
    }

}
