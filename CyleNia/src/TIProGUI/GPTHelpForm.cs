/*
 * Hosts a help chat web page in an embedded Chromium browser inside a WinForms window and wires
 * page and host together. The constructor builds the designer parts, then requests a browser,
 * registers a script-callable object, and attaches menu, keyboard, request and render-process
 * handlers. Startup scripts (user identity and example questions) are not run directly: the
 * interaction object appends them to a string on the render-process handler, which injects them
 * into the page when its JavaScript context is created. Right-clicks in the page show a WinForms
 * context strip instead of Chromium's menu, and key events are routed through WinForms message
 * pre-processing.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Windows.Forms;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public class GPTHelpForm : Form
    {
        #region instance variables

        /// <summary>
        /// Given its text and click handler, and added to the context strip, only in development
        /// mode.
        /// </summary>
        private readonly ToolStripMenuItem _toolStripMenuItemDisplayBrowserDevToolInterface = new ToolStripMenuItem();
        private ChromiumWebBrowser _webBrowser;
        private TIGPTFormJSInteractionObj _jsObj;
        /// <summary>
        /// Mirrors the dev-tools menu item's checked state and is read by DisplayBrowserDevTools.
        /// </summary>
        private bool _displayBrowserDevTools;
        /// <summary>
        /// Field initializers run before the constructor body, so the URL is already resolved from
        /// global settings when InitializeChromium uses it.
        /// </summary>
        private string _webBrowserUrl = GetBrowserUrl();
        private int userId;
        /// <summary>
        /// Selects which set of example questions ExecuteExampleQuestions sends to the page.
        /// </summary>
        private GPTHelpType type;
        private System.ComponentModel.IContainer components;
        private ContextMenuStrip contextMenuStrip1;
        #endregion

        #region constructor
        /// <summary>
        /// InitializeComponent must run first: InitializeChromium ends in
        /// AddBrowserUserInterfaceToPanel, which adds an item to contextMenuStrip1, and that strip
        /// is created by InitializeComponent.
        /// </summary>
        public GPTHelpForm(GPTHelpType type = GPTHelpType.Normal)
        {
            userId = GuiEnvironment.UserId;
            this.type = type;
            InitializeComponent();
            InitializeChromium();
        }
        #endregion

        #region private methods
        /// <summary>
        /// Called by the Chromium menu handler, which may run off the UI thread, so the show is
        /// posted to the form's thread; the position is the cursor position when the posted action
        /// runs.
        /// </summary>
        public void ShowContextStripMenu()
        {
            this.BeginInvokeIfRequired(() => {
                contextMenuStrip1.Show(Cursor.Position);
            });
        }

        /// <summary>
        /// Reached from page script through TIGPTFormJSInteractionObj.HideContextMenu, which also
        /// marshals before calling this.
        /// </summary>
        public void HideContextStripMenu()
        {
            this.BeginInvokeIfRequired(() => {
                contextMenuStrip1.Hide();
            });
        }

        /// <summary>
        /// initialize chromium
        /// </summary>
        private void InitializeChromium()
        {
            _webBrowser = BrowserManager.RequestChartChromiumWebBrowser(_webBrowserUrl);
            // On an invalid browser nothing else is set up: _jsObj stays null, no handlers are
            // attached and no control is added to the form.
            if(_webBrowser.IsNotValidWebBrowser(true, this))
            {
                return;
            }

            // One handler instance is shared: _jsObj appends scripts to it, and it is also
            // installed as RenderProcessMessageHandler below so those scripts run when the page
            // context appears.
            GPTHelpFormRenderProcessMessageHandler handler = new GPTHelpFormRenderProcessMessageHandler();
            _jsObj = new TIGPTFormJSInteractionObj(_webBrowser, handler, this);

            _webBrowser.Dock = DockStyle.Fill;
            _webBrowser.Padding = Padding.Empty;
            _webBrowser.Margin = Padding.Empty;

            // Legacy binding makes the object available to the page without it first calling a
            // bind step; with isAsync the page sees winformObj methods that return promises.
            _webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled = true;
            _webBrowser.JavascriptObjectRepository.Register("winformObj", _jsObj, isAsync: true,options: BindingOptions.DefaultBinder);

            _webBrowser.KeyboardHandler = new GPTHelpFormJSBridgeKeyboardHandler();
            _webBrowser.RequestHandler = new GPTHelpFormJSBridgeBrowserRequest();
            _webBrowser.RenderProcessMessageHandler = handler;
            _webBrowser.MenuHandler = new GPTHelpFormJSBridgeMenuHandler(this);
            _webBrowser.LoadingStateChanged += OnBrowserLoadingStateChanged;
            _webBrowser.Name = "WebBrowser";
            _webBrowser.IsBrowserInitializedChanged += OnIsBrowserInitializedChanged;

            // Must run before the page's script context exists, because OnContextCreated consumes
            // the queued script once and then clears it.
            ExecuteScriptWhenPageLoaded();
            AddBrowserUserInterfaceToPanel();
        }

        private void ExecuteScriptWhenPageLoaded()
		{
			// Supplies the username and demo flag passed to the page's initUser call.
			ILoginManager loginManager = GuiEnvironment.FindConnectionMaster("").LoginManager;

            _jsObj?.ExecuteInitUser(userId, loginManager.Username, loginManager.IsDemo);
            _jsObj?.ExecuteExampleQuestions(type);
        }

        private void AddBrowserUserInterfaceToPanel()
        {
            if(_webBrowser.IsNotValidWebBrowser())
            {
                return;
            }

            this.SuspendLayout();
            Controls.Add(_webBrowser);

            // The dev-tools toggle is offered only in development mode.
            if (GuiEnvironment.DevelopmentMode)
            {
                _toolStripMenuItemDisplayBrowserDevToolInterface.Text = "Display Browser Dev Tools";
                _toolStripMenuItemDisplayBrowserDevToolInterface.Checked = false;
                _toolStripMenuItemDisplayBrowserDevToolInterface.CheckOnClick = true;
                _toolStripMenuItemDisplayBrowserDevToolInterface.Click += _toolStripMenuItemDisplayBrowserDevToolsInterface_Click;
                contextMenuStrip1.Items.Add(_toolStripMenuItemDisplayBrowserDevToolInterface);
            }

            this.ResumeLayout();
        }

        private void _toolStripMenuItemDisplayBrowserDevToolsInterface_Click(object sender, EventArgs e)
        {
            // With CheckOnClick the item's Checked value is flipped before Click fires, so this
            // reads the new state; unchecking only clears the flag, and DisplayBrowserDevTools
            // then does nothing.
            _displayBrowserDevTools = _toolStripMenuItemDisplayBrowserDevToolInterface.Checked;
            DisplayBrowserDevTools();
        }

        #region event
        private void OnBrowserLoadingStateChanged(object sender, LoadingStateChangedEventArgs args)
        {
            try
            {
                var loaded = args.IsLoading;
            }
            catch (Exception ex)
            {
                // Always catch possible NullReferenceException due to the fact that the ChromiumWebBrowser class isn't disposed.
                string trace = ex.StackTrace;
            }
        }

        /// <summary>
        /// DisplayBrowserDevTools
        /// </summary>
        private void DisplayBrowserDevTools()
        {
            // Opens the dev-tools window only when the browser is valid and the menu toggle is on.
            if (_webBrowser.IsValidWebBrowser() && _displayBrowserDevTools)
            {
                _webBrowser.ShowDevTools();
            }
        }

        /// <summary>
        /// OnIsBrowserInitializedChanged
        /// </summary>
        private void OnIsBrowserInitializedChanged(object sender, EventArgs e)
        {
            // Loads the page once the underlying browser has been created; an invalid browser
            // skips the load.
            if (!_webBrowser.IsValidWebBrowser())
            {
                return;
            }

            _webBrowser.Load(_webBrowserUrl);
        }
        #endregion
        #endregion

        #region pravite methods
        private static string GetBrowserUrl()
        {
            // Reads VALUE from GPT_HELP/URL and GPT_HELP/URL_INTERNALBUILD in the global settings,
            // each with the same fallback address when the setting is absent.
            string devURL = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "GPT_HELP"), "URL"), "VALUE", "https://www.cylenia.com/chat/");
            string devURLintern = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "GPT_HELP"), "URL_INTERNALBUILD"), "VALUE", "https://www.cylenia.com/chat/");
            // Normal builds use the URL entry; development mode uses the URL_INTERNALBUILD entry.
            if (!GuiEnvironment.DevelopmentMode) return devURL;

            return devURLintern;
        }

        /// <summary>
        /// Designer-style setup: creates the context strip owned by components, sizes the form to
        /// 800 by 600, centres it on its parent and loads its icon from resources.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GPTHelpForm));
            contextMenuStrip1 = new ContextMenuStrip(components);
            this.SuspendLayout();
            // 
            // contextMenuStrip1
            // 
            contextMenuStrip1.Name = "contextMenuStrip1";
            contextMenuStrip1.Size = new System.Drawing.Size(211, 32);
            // 
            // GPTHelpForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 600);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Name = "TIGPTForm";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "CyleNia GPT";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }

    /// <summary>
    /// render process message handler
    /// </summary>
    internal class GPTHelpFormRenderProcessMessageHandler : IRenderProcessMessageHandler
    {
        /// <summary>
        /// Set to true on the first script context creation; never reset here.
        /// </summary>
        public bool ContextCreated;
        /// <summary>
        /// Accumulates JavaScript appended by TIGPTFormJSInteractionObj until OnContextCreated
        /// injects it and empties it.
        /// </summary>
        public string ScriptToExecuteAfterContentLoaded = string.Empty;
        public void OnContextReleased(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        public void OnFocusedNodeChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IDomNode node)
        {
        }

        public void OnUncaughtException(IWebBrowser browserControl, IBrowser browser, IFrame frame, JavascriptException exception)
        {
        }

        public void OnContextCreated(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
            ContextCreated = true;

            // Wraps the queued script in a DOMContentLoaded listener so it runs only after the
            // page's DOM is ready; the console line logs whether any script was pending.
            string handlerJS = "document.addEventListener('DOMContentLoaded', function(){ console.log('ready, script wait for execute : " + !string.IsNullOrEmpty(ScriptToExecuteAfterContentLoaded) + "'); " + ScriptToExecuteAfterContentLoaded + " });";
            frame.ExecuteJavaScriptAsync(handlerJS, "about:blank");
            // Clearing the queue means a later context creation, such as a reload, injects only an
            // empty listener unless more script has been appended.
            ScriptToExecuteAfterContentLoaded = string.Empty;
        }
    }

    /// <summary> JS interface object</summary>
    internal class TIGPTFormJSInteractionObj
    {
        private ChromiumWebBrowser _browser;
        private GPTHelpFormRenderProcessMessageHandler _renderProcess;
        private GPTHelpForm _control;
        /// <summary>
        /// Holds the browser, the shared render-process handler and the owning form; the form is
        /// used to marshal work onto its UI thread.
        /// </summary>
        public TIGPTFormJSInteractionObj(ChromiumWebBrowser browser, GPTHelpFormRenderProcessMessageHandler renderProcess, GPTHelpForm control)
        {
            _browser = browser;
            _renderProcess = renderProcess;
            _control = control;
        }

        public void ExecuteInitUser(int userId, string username, bool isDemo)
		{
            // The username is JavaScript-escaped and the flag lower-cased; for userId 42, user ann
            // and demo false it yields window.initUser && window.initUser(42, "ann", false); and
            // the && guard skips the call when the page defines no initUser.
            string script = $@"window.initUser && window.initUser({userId}, ""{HttpUtility.JavaScriptStringEncode(username)}"", {isDemo.ToString().ToLowerInvariant()});";
            _renderProcess.ScriptToExecuteAfterContentLoaded += script;
		}

        public void ExecuteExampleQuestions(GPTHelpType type)
        {
            // Default source: the first EXAMPLES node under GPT_HELP, used for GPTHelpType.Normal.
            System.Xml.XmlNode examples = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "GPT_HELP"), "EXAMPLES").FirstOrDefault();
            System.Collections.Generic.List<System.Xml.XmlNode> nodes = null;
            switch (type)
            {
                case GPTHelpType.Normal:
                    break;
                case GPTHelpType.Alert:
                    // Alert windows take their examples from GPT_HELP/ALERT_CONFIG_WINDOW.
                    nodes = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "GPT_HELP"), "ALERT_CONFIG_WINDOW");
                    break;
                default:
                    // Every type other than Normal and Alert falls through to
                    // GPT_HELP/TOPLIST_CONFIG_WINDOW.
                    nodes = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "GPT_HELP"), "TOPLIST_CONFIG_WINDOW");
                    break;
            }
            // Whenever a type-specific section was looked up, its EXAMPLES node replaces the
            // default one.
            if (nodes != null)
            {
                examples = XmlHelper.Node(nodes, "EXAMPLES").FirstOrDefault();
            }

            string script = "var exampleQuestions = [";

            // Puts a comma before every entry except the first, so two children give
            // [{display:`A`,value:`a`},{display:`B`,value:`b`}].
            bool first = true;
            if (examples != null)
            {
                foreach (System.Xml.XmlNode node in examples.ChildNodes)
                {
                    if (!first)
                    {
                        script += ",";
                    }
                    else
                    {
                        first = false;
                    }

                    // Each child's DISPLAY and VALUE properties become a backtick-quoted display
                    // and value pair, with an empty string for a missing property.
                    script += @"{display:`" + XmlHelper.Property(node, "DISPLAY", "") + "`,value:`" + XmlHelper.Property(node, "VALUE", "") + "`";

                    script += "}";
                }
            }

            script += "];";
            // Runs after the array is built; an absent examples node still sends an empty array,
            // and the && guard skips pages without updateExampleQuestions.
            script += "window.updateExampleQuestions && window.updateExampleQuestions(exampleQuestions);";
            // Appended after any earlier queued script, so initUser runs before the example update
            // when ExecuteScriptWhenPageLoaded's order is kept.
            _renderProcess.ScriptToExecuteAfterContentLoaded += script;
        }

        public void CopyToClipboard(string val)
        {
            _control.BeginInvokeIfRequired(() =>
            {
                // Clipboard access needs the UI (STA) thread, while bound-object calls from the
                // page may arrive on another thread, so the call is posted through the form.
                Clipboard.SetText(val);
            });
        }

        public void HideContextMenu()
		{
            _control.BeginInvokeIfRequired(() =>
            {
                // Delegates to the form, which itself posts the hide to its UI thread.
                _control.HideContextStripMenu();
            });
        }
    }

    /// <summary> our own IContextMenuHander to prevent the cef context menu</summary>
    internal class GPTHelpFormJSBridgeMenuHandler : IContextMenuHandler
    {
        private readonly GPTHelpForm _form;
        public GPTHelpFormJSBridgeMenuHandler(GPTHelpForm form)
        {
            _form = form;
			
        }
        bool IContextMenuHandler.RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            // False keeps Chromium's default menu handling, which by now has an empty model from
            // OnBeforeContextMenu.
            return false;
        }

        void IContextMenuHandler.OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // prevent from cef context menu
            // context menu abilities will be provided by winform contextstrip

            model.Clear();
            // Emptying Chromium's model suppresses its own menu; the WinForms strip is shown in
            // its place.
            _form.ShowContextStripMenu();
        }

        bool IContextMenuHandler.OnContextMenuCommand(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        void IContextMenuHandler.OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
        {
        }
    }

    /// <summary> our own IKeyboardHandler</summary>
    internal class GPTHelpFormJSBridgeKeyboardHandler : IKeyboardHandler
    {
        /// <summary>
        /// Win32 keyboard message identifiers used to build the Message passed to WinForms
        /// pre-processing.
        /// </summary>
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_CHAR = 0x0102;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;
        private const int WM_SYSCHAR = 0x0106;

        #region key handler
        public bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {

            // Tab and arrow keys return false before any message is built, so WinForms
            // pre-processing is never consulted for them and Chromium handles them itself.
            if (windowsKeyCode == 0x9 ||    // Tab
                windowsKeyCode == 0x25 ||   // Left
                windowsKeyCode == 0x26 ||   // Up
                windowsKeyCode == 0X28 ||   // Down
                windowsKeyCode == 0x27)     // Right 
            {
                return false;
            }


            bool handled = false;
            Control control = browserControl as Control;
            // We manually control the dispatching and processing of all keyboard events within the browser.
            // This allows us to use different hotkeys for the main application and the web application.
            // Winforms will call ProcessCmdKey for all keyboard events (even key down events).
            // Here is the info about the Msg parameter - http://msdn.microsoft.com/en-us/library/windows/desktop/ms645606(v=vs.85).aspx
            // The documentation does not mention WM_SYSKEY[UP|DOWN], but they are used similarly to WM_KEY[UP|DOWN].
            int msgType = 0;
            // Maps the Chromium key event type and system-key flag to a Win32 message, for example
            // a raw key-down with isSystemKey true becomes WM_SYSKEYDOWN (0x0104).
            switch (type)
            {
                case KeyType.KeyUp:
                    if (isSystemKey)
                    {
                        msgType = WM_SYSKEYUP;
                    }
                    else
                    {
                        msgType = WM_KEYUP;
                    }
                    break;
                case KeyType.RawKeyDown:
                    if (isSystemKey)
                    {
                        msgType = WM_SYSKEYDOWN;
                    }
                    else
                    {
                        msgType = WM_KEYDOWN;
                    }
                    break;
                case KeyType.Char:
                    if (isSystemKey)
                    {
                        msgType = WM_SYSCHAR;
                    }
                    else
                    {
                        msgType = WM_CHAR;
                    }
                    break;
                default:
                    // Any other key type triggers an assertion and leaves msgType at 0.
                    Trace.Assert(false);
                    break;
            }

            PreProcessControlState state = PreProcessControlState.MessageNotNeeded;
            // Invoke blocks this callback until the UI thread has run the filters, so state is
            // final when read below.
            control.Invoke(new Action(() =>
            {
                Message msg = new Message() { HWnd = control.Handle, Msg = msgType, WParam = new IntPtr(windowsKeyCode), LParam = new IntPtr(nativeKeyCode) };
                // A message filter that consumes the key marks it processed and skips the
                // control's own pre-processing.
                if (Application.FilterMessage(ref msg))
                {
                    state = PreProcessControlState.MessageProcessed;
                    return;
                }

                // Lets WinForms shortcut handling such as ProcessCmdKey see the key before the web
                // page does.
                state = control.PreProcessControlMessage(ref msg);

            }));

            // MessageNeeded tells Chromium the key is a shortcut; MessageProcessed makes this
            // method return true so Chromium does not handle the key; any other state leaves both
            // untouched.
            if (state == PreProcessControlState.MessageNeeded)
            {
                isKeyboardShortcut = true;
            }
            else if (state == PreProcessControlState.MessageProcessed)
            {
                handled = true;
            }

            return handled;
        }
        #endregion

        // unhandled key events
        // this is pure for implement the interface
        public bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            return true;
        }
    }

    /// <summary> our own IRequestHandler</summary>
    internal class GPTHelpFormJSBridgeBrowserRequest : IRequestHandler
    {
        public IFrame Frame { get; private set; }
        public IRequest Request { get; private set; }
        public IBrowser Browser { get; private set; }


        /// <summary>
        /// Returning false from both cookie hooks blocks cookies from being read or stored for
        /// every request.
        /// </summary>
        public bool CanGetCookies(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            return false;
        }

        public bool CanSetCookie(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, Cookie cookie)
        {
            return false;
        }

        public bool GetAuthCredentials(IWebBrowser chromiumWebBrowser, IBrowser browser, string originUrl, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            return false;
        }

        public IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            // Null leaves resource loading to Chromium's default handling.
            return null;
        }

        public bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            Request = request;
            
            // Stores the request and cancels navigation only when its URL is empty; every other
            // navigation proceeds.
            return String.IsNullOrEmpty(Request.Url);
        }

        public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            // The callback is released without being used and loading continues immediately.
            callback.Dispose();
            return CefReturnValue.Continue;
        }

        /// <summary>
        /// False does not continue past the certificate error, so the request fails.
        /// </summary>
        public bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            callback.Dispose();
            return false; ;
        }

        public void OnDocumentAvailableInMainFrame(IWebBrowser chromiumWebBrowser, IBrowser browser)
        {
        }

        public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            // no new windows are needed here, so just return false;
            return false;
        }

        public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath)
        {
        }

        public bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url)
        {
            return false;
        }

        public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
        {
            // False refuses the storage quota request.
            callback.Dispose();
            return false;
        }

        public void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status, int errorCode, string errorMessage)
        {
        }

        public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
        }

        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl)
        {

        }

        public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return false;
        }

        public bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            // False leaves client-certificate selection to Chromium's default handling.
            callback.Dispose();
            return false;
        }
    }
}
