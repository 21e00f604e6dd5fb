// Stand-in for CefSharp.WinForms.ChromiumWebBrowser, the WinForms browser control. It draws no page:
// it keeps the address it is given, records every script run in it (ExecutedScripts), and raises its
// address, loading-state and frame-load events as if each page loaded at once and empty.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly List<string> _executedScripts = new List<string>();
        private readonly List<string> _waitingScripts = new List<string>();
        private readonly StandInBrowser _browser;
        private string _address;
        private bool _isBrowserInitialized;

        public ChromiumWebBrowser(string address, IRequestContext requestContext = null)
        {
            _address = address ?? "";
            _browser = new StandInBrowser(this);
            JavascriptObjectRepository = new StandInObjectRepository();
        }

        /// <summary>The address last given, by the constructor or by Load.</summary>
        public string Address
        {
            get { return _address; }
        }

        /// <summary>True once the control has a window handle.</summary>
        public bool IsBrowserInitialized
        {
            get { return _isBrowserInitialized; }
        }

        /// <summary>Always false: every page here loads at once.</summary>
        public bool IsLoading
        {
            get { return false; }
        }

        public bool CanExecuteJavascriptInMainFrame
        {
            get { return _isBrowserInitialized && !IsDisposed; }
        }

        public IJavascriptObjectRepository JavascriptObjectRepository { get; private set; }

        public IKeyboardHandler KeyboardHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IDownloadHandler DownloadHandler { get; set; }
        public IPermissionHandler PermissionHandler { get; set; }

        /// <summary>Every script run in the browser, in order: a test can read what was sent.</summary>
        public IReadOnlyList<string> ExecutedScripts
        {
            get { return _executedScripts; }
        }

        public event EventHandler IsBrowserInitializedChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<TitleChangedEventArgs> TitleChanged;

        public IBrowser GetBrowser()
        {
            return _browser;
        }

        /// <summary>Goes to an address: the address and load events follow at once.</summary>
        public void Load(string url)
        {
            _address = url ?? "";
            if (_isBrowserInitialized) RaiseLoad();
        }

        /// <summary>Shows the given HTML, as a data address.</summary>
        public void LoadHtml(string html)
        {
            Load("data:text/html;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(html ?? "")));
        }

        /// <summary>Stops a load; the stand-in's loads are already over.</summary>
        public void Stop()
        {
        }

        public void ShowDevTools()
        {
        }

        /// <summary>Sets the zoom the page would be drawn at; the stand-in draws none.</summary>
        public void SetZoomLevel(double zoomLevel)
        {
        }

        internal void RecordScript(string script)
        {
            lock (_executedScripts) _executedScripts.Add(script);
        }

        /// <summary>The browser's size changed; the stand-in has no page to resize.</summary>
        protected virtual void ResizeBrowser(int width, int height)
        {
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            ResizeBrowser(Width, Height);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_isBrowserInitialized) return;
            lock (_executedScripts) _isBrowserInitialized = true;
            IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
            RaiseLoad();
        }

        private void RaiseLoad()
        {
            AddressChanged?.Invoke(this, new AddressChangedEventArgs(_browser, _address));
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(_browser, true));
            // A page without a title is titled with its address.
            TitleChanged?.Invoke(this, new TitleChangedEventArgs(_address));
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(_browser, _browser.MainFrame, 200));
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(_browser, false));
            List<string> waiting;
            lock (_executedScripts)
            {
                waiting = new List<string>(_waitingScripts);
                _waitingScripts.Clear();
            }
            foreach (string script in waiting) RecordScript(script);
        }

        /// <summary>Runs a script now if a page has loaded, else once one has.</summary>
        internal void RunWhenLoaded(string script)
        {
            lock (_executedScripts)
            {
                if (!_isBrowserInitialized)
                {
                    _waitingScripts.Add(script);
                    return;
                }
            }
            RecordScript(script);
        }

        /// <summary>The one browser behind the control.</summary>
        private sealed class StandInBrowser : IBrowser, IBrowserHost
        {
            private readonly ChromiumWebBrowser _control;
            private readonly StandInFrame _frame;

            public StandInBrowser(ChromiumWebBrowser control)
            {
                _control = control;
                _frame = new StandInFrame(control);
            }

            public IFrame MainFrame
            {
                get { return _frame; }
            }

            public IBrowserHost GetHost()
            {
                return this;
            }

            public void ShowDevTools()
            {
            }
        }

        /// <summary>The main frame: its address is the control's, and scripts run in it are recorded.</summary>
        private sealed class StandInFrame : IFrame
        {
            private readonly ChromiumWebBrowser _control;
            public StandInFrame(ChromiumWebBrowser control)
            {
                _control = control;
            }

            public bool IsMain
            {
                get { return true; }
            }

            public bool IsValid
            {
                get { return !_control.IsDisposed; }
            }

            public string Url
            {
                get { return _control.Address; }
            }

            public void ExecuteJavaScriptAsync(string code, string scriptUrl = "about:blank")
            {
                _control.RecordScript(code);
            }

            public Task<JavascriptResponse> EvaluateScriptAsync(string script)
            {
                _control.RecordScript(script);
                return Task.FromResult(new JavascriptResponse { Success = false, Message = "No page is loaded in the stand-in browser." });
            }
        }

        /// <summary>Keeps the objects registered for the page's scripts.</summary>
        private sealed class StandInObjectRepository : IJavascriptObjectRepository
        {
            private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

            public JavascriptBindingSettings Settings { get; } = new JavascriptBindingSettings();

            public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
            {
                _objects[name] = objectToBind;
            }
        }
    }
}
