/*
 * Hosts an embedded Chromium help page in a tool window and drives it through JavaScript calls.
 * Callers pass the text around a selection to HighlightNamedItems. The request is held in three
 * fields and sent to the page only after a load has finished, so a request made while the page is
 * still loading is not lost. When loading completes, work is moved onto the UI thread to mark the
 * page loaded, apply the application font and flush any pending highlight. A nested request
 * handler keeps clicked links out of the embedded view, and a user close only hides the window so
 * the browser is kept.
 */
using CefSharp;
using CefSharp.WinForms;
using CefSharp.WinForms.Internals;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.FormulaEditor
{
    public class FormulaEditorHelp : Form, IFont, ISnapToGrid
    {
        private const string URL =
            "https://www.formula-help.example/FormulaEditorAPI/Help/FormulaEditorHelp.html";
        /// <summary>
        /// Turns C# strings into quoted, escaped JavaScript string literals, so text containing
        /// quotes or backslashes cannot break the script strings built below.
        /// </summary>
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer JSON =
            new System.Web.Script.Serialization.JavaScriptSerializer();
        private ChromiumWebBrowser WebBrowser;
        /// <summary>
        /// Pending highlight request: a non-null ToShowBefore is what marks a request as waiting,
        /// and all three fields are cleared once it has been sent.
        /// </summary>
        private string ToShowBefore;
        private string ToShowSelection;
        private string ToShowAfter;
        /// <summary>
        /// Set on the UI thread whenever a load completes and never cleared, so later reloads leave
        /// script calls enabled.
        /// </summary>
        private bool PageHasLoaded;
        private IContainer components;
        private Informacija.FormSnapper formSnapper1;

        public FormulaEditorHelp()
        {
            InitializeComponent();
            Icon = GuiEnvironment.Icon;
            StartPosition = FormStartPosition.Manual;
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            InitializeChromium();
        }

        /// <summary>
        /// Only the latest request is kept, so a second call before the page loads replaces the
        /// first. It is sent now if possible, otherwise OnLoadingStateChanged sends it later.
        /// </summary>
        internal void HighlightNamedItems(string before, string selection, string after)
        {
            ToShowBefore = before;
            ToShowSelection = selection;
            ToShowAfter = after;
            UpdateHelpNow();
        }

        /// <summary>
        /// Calls the page's own selectTheFont function with the application font name and its size
        /// followed by "pt"; for example, size 9 gives the argument "9pt". Any exception is
        /// ignored.
        /// </summary>
        public void selectTheFont()
        {
            try {
                if (WebBrowser.IsValidWebBrowser()) {
                    WebBrowser.ExecuteScriptAsync(
                        "selectTheFont(" + JSON.Serialize(GuiEnvironment.FontSettings.Name) + ", " +
                        JSON.Serialize(GuiEnvironment.FontSettings.Size.ToString() + "pt") + ")");
                }
            } catch {
            }
        }

        /// <summary>
        /// The Windows 10 size adjustments are set only when enabling on Windows 10; disabling
        /// leaves any earlier adjustment values in place.
        /// </summary>
        public void SetSnapToGrid(bool enabled)
        {
            formSnapper1.Enabled = enabled;
            if (GuiEnvironment.RunningWin10 && enabled) {
                formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }

        private void InitializeChromium()
        {
            // Failures here are swallowed, leaving the form without an embedded browser.
            try {
                WebBrowser = BrowserManager.RequestChromiumWebBrowser(URL);
                if (!WebBrowser.IsNotValidWebBrowser()) {
                    // Dock Fill makes the browser cover the whole client area, so the Location and
                    // Size set next have no visible effect.
                    WebBrowser.Dock = DockStyle.Fill;
                    WebBrowser.Location = new Point(40, 20);
                    WebBrowser.Size = new Size(400, 200);
                    WebBrowser.IsBrowserInitializedChanged +=
                        OnIsBrowserInitializedChanged;
                    WebBrowser.LoadingStateChanged += OnLoadingStateChanged;
                    WebBrowser.RequestHandler = new BrowserRequestHandler(WebBrowser);
                    // The page is loaded here and loaded again from OnIsBrowserInitializedChanged
                    // when the browser's initialization state changes.
                    WebBrowser.Load(URL);
                    Controls.Add(WebBrowser);
                }
            } catch (Exception e) {
                e.ToString();
            }
        }

        /// <summary>
        /// Request hooks for the embedded browser: cookies are refused, most callbacks keep the
        /// default behaviour, and OnBeforeBrowse diverts clicked links out of the embedded view.
        /// </summary>
        private class BrowserRequestHandler : IRequestHandler
        {
            private readonly ChromiumWebBrowser WebBrowser;

            public BrowserRequestHandler(ChromiumWebBrowser webBrowser) {
                WebBrowser = webBrowser;
            }

            public IFrame Frame { get; private set; }

            /// <summary>
            /// Holds the last request seen by OnBeforeBrowse.
            /// </summary>
            public IRequest Request { get; private set; }

            public IBrowser Browser { get; private set; }

            /// <summary>
            /// Returning false here and in CanSetCookie keeps cookies from being sent or stored for
            /// any request.
            /// </summary>
            public bool CanGetCookies(IWebBrowser chromiumWebBrowser, IBrowser browser,
                IFrame frame, IRequest request) {
                return false;
            }

            public bool CanSetCookie(IWebBrowser chromiumWebBrowser, IBrowser browser,
                IFrame frame, IRequest request, Cookie cookie) {
                return false;
            }

            public bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser,
                string originUrl, bool isProxy, string host, int port, string realm,
                string scheme, IAuthCallback callback) {
                return false;
            }

            /// <summary>
            /// Returning null leaves resource requests to CEF's default handling.
            /// </summary>
            public IResourceRequestHandler GetResourceRequestHandler(
                IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame,
                IRequest request, bool isNavigation, bool isDownload,
                string requestInitiator, ref bool disableDefaultHandling) {
                return null;
            }

            /// <summary>
            /// Returns false to let any navigation that is not a link click go ahead. A clicked
            /// http or https link goes to Process.Start, which opens it with the system's default
            /// handler, and a showdevtools link opens the developer tools. Every clicked link,
            /// whatever its scheme, returns true so the embedded view stays on the help page.
            /// Errors while opening are ignored.
            /// </summary>
            public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser,
                IFrame frame, IRequest request, bool userGesture, bool isRedirect) {
                Request = request;

                string url = Request.Url;
                if (Request.TransitionType != TransitionType.LinkClicked)
                    return false;
                Uri uri = new Uri(url);
                try {
                    switch (uri.Scheme) {
                        case "http":
                        case "https":
                            Process.Start(uri.ToString());
                            break;
                        case "showdevtools":
                            WebBrowser.ShowDevTools();
                            break;
                        default:
                            break;
                    }
                } catch {
                }

                return true;
            }

            public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl,
                IBrowser browser, IFrame frame, IRequest request,
                IRequestCallback callback) {
                // The callback is not used, so it is released at once and the load continues.
                callback.Dispose();
                return CefReturnValue.Continue;
            }

            public bool OnCertificateError(IWebBrowser browserControl, IBrowser browser,
                CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo,
                IRequestCallback callback) {
                // Returning false rejects a request whose certificate fails; the callback is
                // released unused.
                callback.Dispose();
                return false;
            }

            public void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser,
                IBrowser browser) {
            }

            public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser,
                IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition,
                bool userGesture) {
                return false;
            }

            public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser,
                string pluginPath) {
            }

            public bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser,
                string url) {
                return false;
            }

            public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser,
                string originUrl, long newSize, IRequestCallback callback) {
                callback.Dispose();
                return false;
            }

            public void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser,
                IBrowser browser, CefTerminationStatus status, int errorCode,
                string errorMessage) {
            }

            public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser) {
            }

            public void OnResourceLoadComplete(IWebBrowser browserControl,
                IBrowser browser, IFrame frame, IRequest request, IResponse response,
                UrlRequestStatus status, long receivedContentLength) {
            }

            public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser,
                IFrame frame, IRequest request, IResponse response, ref string newUrl) {
            }

            public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser,
                IFrame frame, IRequest request, IResponse response) {
                return false;
            }

            public bool OnSelectClientCertificate(IWebBrowser browserControl,
                IBrowser browser, bool isProxy, string host, int port,
                System.Security.Cryptography.X509Certificates.X509Certificate2Collection certificates,
                ISelectClientCertificateCallback callback) {
                callback.Dispose();
                return false;
            }
        }

        /// <summary>
        /// CefSharp raises this off the form's thread, so BeginInvoke moves the work onto it before
        /// controls or the pending fields are touched. Each finished load, including reloads, sets
        /// the final title, applies the font and flushes a waiting highlight.
        /// </summary>
        private void OnLoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            if (!e.IsLoading) {
                BeginInvoke(
                    new Action(() => { Text = "Formula Editor Help"; PageHasLoaded = true; selectTheFont(); UpdateHelpNow(); }));
            }
        }

        /// <summary>
        /// Does nothing until the browser is valid, a load has completed and a request is pending.
        /// For example, before "Sum(", selection "x" and after ")" produce
        /// highlightNamedItems("Sum(", "x", ")"). The fields are cleared only after the script call
        /// is made, so an exception leaves the request to be retried on the next load.
        /// </summary>
        private void UpdateHelpNow()
        {
            if (WebBrowser.IsValidWebBrowser() && PageHasLoaded &&
                (ToShowBefore != null)) {
                try {
                    WebBrowser.ExecuteScriptAsync("highlightNamedItems(" +
                                                  JSON.Serialize(ToShowBefore) + ", " +
                                                  JSON.Serialize(ToShowSelection) + ", " +
                                                  JSON.Serialize(ToShowAfter) + ")");
                    ToShowBefore = ToShowSelection = ToShowAfter = null;
                } catch (Exception e) {
                    e.ToString();
                }
            }
        }

        /// <summary>
        /// A user close is cancelled and the window is only hidden, so the same form and browser
        /// can be shown again. For any other close reason the browser is handed to BrowserManager
        /// for disposal.
        /// </summary>
        private void FormulaEditorHelp_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                Hide();
                return;
            }

            if (WebBrowser.IsValidWebBrowser())
                BrowserManager.RequestBrowserDisposal(WebBrowser);
        }

        /// <summary>
        /// Repeats the Load from InitializeChromium whenever the initialization state changes while
        /// the browser is valid.
        /// </summary>
        private void OnIsBrowserInitializedChanged(object sender, EventArgs e)
        {
            if (WebBrowser.IsValidWebBrowser())
                WebBrowser.Load(URL);
        }

        /// <summary>
        /// components owns formSnapper1, so disposing it releases the snapper too.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The title reads "Loading..." until OnLoadingStateChanged replaces it, and snapping
        /// starts disabled until the constructor calls SetSnapToGrid.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            formSnapper1 = new Informacija.FormSnapper(components);
            SuspendLayout();
            formSnapper1.ContainerControl = this;
            formSnapper1.Enabled = false;
            formSnapper1.FamilyName = "";
            formSnapper1.SnapDistance = 20;
            formSnapper1.Win10HeightAdjustment = 0;
            formSnapper1.Win10WidthAdjustment = 0;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(578, 354);
            Name = "FormulaEditorHelp";
            Text = "Loading... Formula Editor Help";
            FormClosing += FormulaEditorHelp_FormClosing;
            ResumeLayout(false);
        }
    }
}
