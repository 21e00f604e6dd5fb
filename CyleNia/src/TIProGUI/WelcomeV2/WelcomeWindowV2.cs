using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.ChannelBarV2;
using CyleNia.TIProGUI.LoadFromCloudV2;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.AIAssistant;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.AssistantV2;
using CyleNia.XML;

namespace CyleNia.TIProGUI.WelcomeV2
{
    // WELCOME SCREEN V2 - a dockable (and floatable) tab holding the Welcome
    // page. Built on the same DockableWindowV2 base as the other V2 windows.
    //
    // The buttons on the page land here, which is where a channel is told to
    // open its cloud code, a cloud item is loaded, a window is configured or
    // opened, and the journey steps are recorded.
    public sealed class WelcomeWindowV2 : DockableWindowV2, IAcceptSymbolLinking
    {
        #region window type

        public const string FORM_TYPE = "WELCOME_SCREEN_V2";
        public const string WindowTitle = "Welcome";
        public static readonly WindowIconCache WelcomeIcon = new WindowIconCache("WELCOME_SCREEN");

        // Where the account's channel list comes from, as an absolute address.
        // Null or an address that will not parse leaves the channel list
        // unloaded.
        public static Func<string> ChannelPageAddress { get; set; } = () =>
            ChannelBarWindowV2.PageAddress != null ? ChannelBarWindowV2.PageAddress(true) : null;

        // Where the welcome catalog is to be fetched from, as an absolute
        // address. Null leaves the catalog unloaded.
        public static Func<string> WelcomePageAddress { get; set; }

        // The web access and the data folder shared with the channel bar. A
        // null Web gets this window a web of its own.
        public static Func<IChannelWeb> Web { get; set; } = () =>
            ChannelBarWindowV2.Web;

        public static Func<string> DataFolder { get; set; } = () =>
            ChannelBarWindowV2.DataFolder != null ? ChannelBarWindowV2.DataFolder() : null;

        // Opens a configure window of the kind given, configured to the named
        // config, from a button on the page. The host fills this in.
        public static Action<ConfigurationType, string> ConfigureAndOpen { get; set; }

        // Carries out a command for the host's own chrome from a button on the
        // page: settings, help, and the like. Null leaves those buttons out.
        public static Action<string> HostCommand { get; set; }

        // Whether the host can carry out this command. Null counts them all as
        // there.
        public static Func<string, bool> HostCommandAvailable { get; set; }

        #endregion

        #region construction and fields

        // Stand-ins a test can set for the assistant and the channel environment.
        public static Func<WelcomeWindowV2, IWelcomeAssistant> AssistantMaker { get; set; }
        public static Func<WelcomeWindowV2, IChannelEnvironment> EnvironmentFactory { get; set; }

        readonly IConnectionMaster _connectionMaster;
        readonly WelcomeV2View _view;
        readonly WelcomeStore _store;
        readonly WelcomeBoard _board;
        readonly WelcomeCatalogSource _catalogSource;
        readonly ChannelCatalogSource _channelSource;
        readonly ChannelImageCache _images;
        readonly ChannelLauncher _launcher;
        readonly IChannelEnvironment _environment;
        readonly System.Windows.Forms.Timer _clock = new System.Windows.Forms.Timer { Interval = 30 * 1000 };
        CloudModel _cloud;
        ChannelCatalog _channels = ChannelCatalog.Empty;
        string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        string _firstName = "";
        string _cloudStatus = "";
        bool _started;
        bool _closed;
        /// <summary>
        /// Set only inside Reload's try block, and always cleared again in its finally.
        /// </summary>
        bool _quiet;     // Reload running: the parts it updates do not render one by one
        bool _haveCatalog;  // so a failed fetch after the cached copy was drawn does not blank the catalog or say so
        bool _tornDown;

        public WelcomeWindowV2(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;

            Name = "WelcomeWindowV2";
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimum;
            BackColor = Color.FromArgb(5, 8, 11);

            // The store and both caches share this folder. When DataFolder gives null, no cache
            // paths are built.
            var folder = DataFolder == null ? null : DataFolder();
            _store = new WelcomeStore(folder);
            _board = new WelcomeBoard(_store)
            {
                HostCommandAvailable = command => HostCommand != null && (HostCommandAvailable == null || HostCommandAvailable(command))
            };
            var web = Web != null ? Web() : new ChannelWeb();
            var cacheFolder = folder == null ? null : System.IO.Path.Combine(folder, "ChannelBarCache");
            _channelSource = new ChannelCatalogSource(web, cacheFolder);
            _catalogSource = new WelcomeCatalogSource(web, folder == null ? null : System.IO.Path.Combine(folder, "WelcomeCache"));
            _images = new ChannelImageCache(web, cacheFolder, 0);
            _environment = EnvironmentFactory != null
                ? EnvironmentFactory(this)
                : new WelcomeChannelEnvironment(this, () => _closed, () => _connectionMaster);
            // The launcher opens a channel's browser, its chart set and its
            // cloud item through the environment.
            _launcher = new ChannelLauncher(_environment);
            _launcher.OpenChanged += OnChannelsOpenChanged;
            _view = new WelcomeV2View
            {
                AssistantFactory = MakeAssistant
            };
            _view.ActionRequested += OnAction;
            _view.AskRequested += OnAsk;
            _view.RefreshRequested += () => Reload();
            _view.PictureWanted += OnPictureWanted;
            _view.PopOutAssistantRequested += OnPopOutAssistant;
            BackColor = _view.BackgroundColor;   // the tab shows the view's background behind the page
            _view.ColorsChanged += () => BackColor = _view.BackgroundColor;
            _view.Board = _board;
            Controls.Add(HostInFrame(_view));

            WelcomeIcon.SetIcon(this, false);
            SetOwnName(WindowTitle);
            SetSnapToGrid(GuiEnvironment.SnapToGrid);

            _firstName = ReadFirstName();
            UpdateGreeting();

            // The greeting carries the time of day and the market time, both of
            // which move on their own.
            _clock.Tick += (s, e) => UpdateGreeting();
            _clock.Start();

            StrategyPicksFeed.Changed += OnPicksChanged;

            Load += (s, e) => Start();
        }

        // The welcome window already open, or null.
        public static WelcomeWindowV2 FindOpen()
        {
            return Application.OpenForms.OfType<WelcomeWindowV2>().FirstOrDefault(f => !f.IsDisposed);
        }

        // Brings a window that is asked for again back into view.
        public void ShowForUse()
        {
            if (IsDisposed)
                return;
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Visible = true;
            Show();
            BringToFront();
        }

        protected override Size DefaultClientSize => new Size(1180, 780);
        protected override Size FloatingMinimum => FloatingMinimumFor(420);
        protected override string LinkChannel
        {
            get { return _linkChannel; }
            set { _linkChannel = value; }
        }
        protected override System.Windows.Media.Geometry FrameGlyph => WelcomeIcons.Get("M3,11 L12,3 L21,11 M5,9.5 V21 H19 V9.5 M10,21 V15 H14 V21");

        // What the host and the tests look at.
        public WelcomeV2View View => _view;
        public WelcomeBoard Board => _board;
        public WelcomeStore Store => _store;
        public ChannelLauncher Launcher => _launcher;

        #endregion

        #region welcome

        // The user's saved first name, or empty.
        static string ReadFirstName()
        {
            try
            {
                return AssistantUserName.ForUser().Load() ?? "";
            }
            catch (Exception) { return ""; }
        }

        void UpdateGreeting()
        {
            if (_closed || IsDisposed)
                return;
            _view.SetGreeting(WelcomeText.Greeting(DateTime.Now, _firstName), WelcomeText.MarketLine(AssistantMarketClock.Now()));
        }

        // Brings in what this window draws: the picks, the window types, the
        // cloud lists, the channels and the catalog. Safe to call more than once.
        public void Start()
        {
            // Start runs from the form's Load event and may also be called by the host; the
            // _started flag makes any later call do nothing. The picks and window types are set
            // here once, before the first Reload, so the first render already has them.
            if (_started || _closed)
                return;
            _started = true;
            _board.SetPicks(StrategyPicksFeed.Current, DateTime.Today);
            _board.SetWindowTypes(WelcomeWindows.Available());

            StartCloud();
            Reload();
        }

        // The picks changed while this window is open.
        void OnPicksChanged()
        {
            if (_closed || IsDisposed || !IsHandleCreated)
                return;
            MiscHelper.BeginInvokeIfRequired(this, new MethodInvoker(() =>
            {
                if (_closed || IsDisposed)
                    return;
                _board.SetPicks(StrategyPicksFeed.Current, DateTime.Today);
                _view.Render();
            }));
        }

        // What one of these properties is pointed at, ready to go into a
        // navigation, or null when it does not point anywhere worth going, in
        // which case callers do not offer it.
        static Uri AddressOf(Func<string> address)
        {
            string text = null;
            try
            {
                text = address == null ? null : address();
            }
            catch (Exception) { text = null; }   // a host's property that is not set up just now, the same as not set
            Uri uri;
            return !string.IsNullOrWhiteSpace(text) && Uri.TryCreate(text.Trim(), UriKind.Absolute, out uri) ? uri : null;
        }

        // Asks again for the channels, the catalog, the cloud lists and the
        // window types, and renders once at the end.
        public void Reload()
        {
            if (_closed)
                return;
            // While _quiet is set, ShowOwnChannels, TakeCatalog, the cloud ListChanged handler and
            // OnCloudChanged skip their own Render, so one Reload draws the page once instead of
            // four or five times. The finally clears the flag even when a step throws, so later
            // updates still render.
            _quiet = true;
            try
            {
                ShowOwnChannels();
                LoadChannels();
                LoadCatalog();
                if (_cloud != null)
                    _cloud.Refresh();
                _board.SetWindowTypes(WelcomeWindows.Available());
            }
            finally
            {
                _quiet = false;
            }
            // This is the single render for the whole Reload. It runs only when every step
            // returned, because an exception from a step passes the finally and skips this line.
            _view.Render();
        }

        #endregion

        #region channels

        // The class of the page's channel tiles, from the global settings.
        static string TileClass()
        {
            try
            {
                return GuiEnvironment.GlobalSettings.Node("NON_BROWSER_CHANNEL_BARS_CLASS_SELECTOR").Property("VALUE", "channeldiv");
            }
            catch (Exception) { return "channeldiv"; }
        }

        // Shows the cached or seeded channel list first, then fetches a fresh
        // one off the UI thread and takes it on the window's own thread.
        void LoadChannels()
        {
            var page = AddressOf(ChannelPageAddress);
            if (page == null)
            {
                _board.SetStatus("channels", "No channel page is set up for this account.");
                return;
            }

            // Whatever was fetched before serves until the new copy arrives.
            var cached = _channels.IsEmpty ? _channelSource.LoadCached(page) : null;
            if (cached != null)
                TakeChannels(cached);

            if (_channels.IsEmpty)
            {
                ChannelCatalog seed = null;
                try
                {
                    seed = ChannelSeed.Catalog(null);
                }
                catch (Exception) { seed = null; }
                if (seed != null && !seed.IsEmpty)
                    TakeChannels(seed);
                else
                    _board.SetStatus("channels", "Loading the channels...");
            }

            // The tile class is read here on the UI thread, before the work item is queued, so the
            // pool thread never touches GuiEnvironment's settings.
            var tileClass = TileClass();
            // The fetch runs on a pool thread, and every result goes back through PostToWindow.
            // TakeChannels and the board are only ever touched on the window's own thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                ChannelCatalog catalog = null;
                try
                {
                    catalog = _channelSource.Fetch(page, tileClass);
                }
                catch (Exception) { catalog = null; }
                // A failure is told only when there is nothing on the tab.
                PostToWindow(() =>
                {
                    // A successful fetch replaces whatever is shown. A failure leaves cached or
                    // seeded channels in place and says nothing; the message appears only when the
                    // tab would otherwise be empty.
                    if (catalog != null)
                        TakeChannels(catalog);
                    else if (_channels.IsEmpty)
                    {
                        _board.SetStatus("channels", "The channel list could not be reached.");
                        _view.Render();
                    }
                });
            });
        }

        // A fetched or seeded catalog, narrowed to what is shown, applied.
        void TakeChannels(ChannelCatalog catalog)
        {
            try
            {
                // If narrowing throws or returns null, the catalog is kept as fetched rather than
                // dropped.
                catalog = ChannelSeed.Shown(catalog, null) ?? catalog;
            }
            catch (Exception) { }

            _channels = catalog;
            _board.SetStatus("channels", "");
            ShowOwnChannels();
        }

        // The user's own channels that can open, as items with their pictures.
        List<ChannelItem> OwnChannelItems()
        {
            try
            {
                var folder = DataFolder == null ? null : DataFolder();
                var store = new UserChannelStore(folder);
                return store.Channels.Where(c => c.CanOpen).Select(c => c.ToItem(store.ImagePathOf(c))).ToList();
            }
            catch (Exception) { return new List<ChannelItem>(); }
        }

        // Hands the board the user's own channels, the catalog's channels and
        // the ids of the channels that are on or open.
        void ShowOwnChannels()
        {
            // The ids counted as on are the catalog's own OnIds plus whatever the launcher has
            // open, so a channel the user launched shows as on even when the catalog does not list
            // it.
            var authored = new List<string>(_channels.OnIds);
            authored.AddRange(_launcher.OpenChannelIds);
            _board.SetChannels(OwnChannelItems(), _channels.Items, authored);
            if (_started && !_quiet)
                _view.Render();
        }

        // A channel was launched or hidden: what is open is read off again on
        // the window's own thread.
        void OnChannelsOpenChanged()
        {
            // OpenChanged can be raised off the UI thread, so the list of open ids is read and
            // rendered only after the post.
            PostToWindow(() =>
            {
                var authored = new List<string>(_channels.OnIds);
                authored.AddRange(_launcher.OpenChannelIds);
                _board.SetOnChannels(authored);
                _view.Render();
            });
        }

        #endregion

        #region catalog

        // Shows the copy already on disk, then fetches a fresh one off the UI
        // thread and takes it on the window's own thread.
        void LoadCatalog()
        {
            var page = AddressOf(WelcomePageAddress);
            if (page == null)
                return;

            // What was fetched last time shows now, and a failure afterwards
            // does not say anything on top of it.
            var cached = _catalogSource.LoadCached(page);
            if (cached != null)
                TakeCatalog(cached);

            ThreadPool.QueueUserWorkItem(_ =>
            {
                WelcomeCatalog fetched = null;
                try
                {
                    fetched = _catalogSource.Fetch(page);
                }
                catch (Exception) { fetched = null; }

                if (fetched == null)
                {
                    PostToWindow(() =>
                    {
                        // _haveCatalog is set by any TakeCatalog, whether from the cache or an
                        // earlier fetch. A failed fetch therefore reports only when nothing has
                        // ever been drawn, and never blanks a catalog already shown.
                        if (!_haveCatalog)
                            SayLibraryIsOutOfReach();
                    });
                    return;
                }
                PostToWindow(() => TakeCatalog(fetched));
            });
        }

        void TakeCatalog(WelcomeCatalog catalog)
        {
            // This flag is never cleared, so after one success, later fetch failures for this
            // window stay silent.
            _haveCatalog = true;
            _board.SetCatalog(catalog);
            _board.SetStatus("strategies", "");
            _view.SetHeadline(catalog.Headline);
            if (_started && !_quiet)
                _view.Render();
        }

        void SayLibraryIsOutOfReach()
        {
            _board.SetStatus("strategies", "The strategy library could not be reached. Press Refresh to try again.");
            _view.Render();
        }

        void OnPictureWanted(string url)
        {
            // The picture callback may come on another thread. PostToWindow moves it to the UI
            // thread and drops it once the window is closed.
            _images.Request(url, (address, picture) =>
                PostToWindow(() => _view.PictureArrived(address, picture)));
        }

        // Runs the action on the window's own thread, dropping it when the
        // window has been closed or never had a handle to be asked through.
        void PostToWindow(MethodInvoker action)
        {
            // BeginInvoke throws when there is no handle, so a window that never got one, or is
            // closed, simply drops the work. The check inside the delegate covers a close that
            // happens between the post and the run.
            if (_closed || IsDisposed || !IsHandleCreated)
                return;
            try
            {
                BeginInvoke(new MethodInvoker(() =>
                {
                    if (!_closed && !IsDisposed)
                        action();
                }));
            }
            catch (Exception) { }
        }

        #endregion

        #region cloud lists

        // The cloud lists of the connected account, opening their windows as V2
        // windows.
        void StartCloud()
        {
            // Without a connection there is no cloud, and OpenCloudItem then tells the user so.
            // The _cloud check keeps a second call from building a second model.
            if (_connectionMaster == null || _cloud != null)
                return;
            try
            {
                var world = new CloudWorld(_connectionMaster.SendManager, _connectionMaster) { Anchor = this };
                _cloud = new CloudModel(world, false) { OpenAsV2 = true };
                _cloud.ListChanged += () =>
                {
                    _board.SetCloud(_cloud.Book.All);
                    if (_started && !_quiet)
                        _view.Render();
                };
                _cloud.Changed += OnCloudChanged;
                _cloud.Notice += (text, problem) =>
                {
                    if (!_closed && !IsDisposed)
                        _view.ShowToast(text);
                };
            }
            catch (Exception ex)
            {
                // On failure _cloud stays null, so Reload skips the cloud refresh and the cloud
                // tiles stay empty, while the rest of the page still loads.
                SupportUploadLogger.Log("WelcomeWindowV2 - the cloud list could not be set up: " + ex.GetType().Name + ": " + ex.Message);
                _cloud = null;
            }
        }

        public static string CloudStatus(CloudPhase phase)
        {
            return phase == CloudPhase.Failed ? "Your cloud could not be reached. Press Refresh to try again." : "";
        }

        void OnCloudChanged()
        {
            if (_closed || IsDisposed || _cloud == null)
                return;
            var status = CloudStatus(_cloud.Phase);
            // Only a change of the status text reaches the board and the view. Repeated Changed
            // events with the same phase cause no render.
            if (status == _cloudStatus)
                return;
            _cloudStatus = status;
            _board.SetStatus("windows", status);
            if (_started && !_quiet)
                _view.Render();
        }

        #endregion

        #region actions

        // Reaches the host's own note about a feature being used. Without a
        // connection nothing is recorded.
        void RecordUseCase(string name)
        {
            try
            {
                if (_connectionMaster != null)
                    GuiEnvironment.RecordUseCase(name, _connectionMaster.SendManager);
            }
            catch (Exception) { }
        }

        void OnAction(WelcomeTile tile, WelcomeAction action)
        {
            if (action == null || action.IsNone)
                return;

            // The use case is recorded before the action runs, so it is counted even when opening
            // then fails. The name is built from the tile kind and the action kind, for example
            // "WelcomeV2.Channel.Cloud".
            RecordUseCase("WelcomeV2." + tile.Kind + "." + action.Kind);
            try
            {
                switch (action.Kind)
                {
                    case WelcomeActionKind.Cloud:
                        // OpenCloudCode credits the journey step itself, after the launch, so this
                        // case does not call MarkStepFor.
                        OpenCloudCode(tile, action);
                        break;
                    case WelcomeActionKind.CloudItem:
                        OpenCloudItem(action.Arg);
                        // The step is credited even when OpenCloudItem only shows a toast because
                        // the cloud or the item is missing.
                        MarkStepFor(tile);
                        break;
                    case WelcomeActionKind.Link:
                        // Only an argument that the launcher accepts as a web address goes to the
                        // browser; anything else is skipped without a message, though the step is
                        // still marked.
                        if (ChannelLauncher.IsWebAddress(action.Arg))
                            _environment.OpenBrowser(action.Arg);
                        MarkStepFor(tile);
                        break;
                    case WelcomeActionKind.Setup:
                        OpenSetup(action);
                        MarkStepFor(tile);
                        break;
                    case WelcomeActionKind.Configure:
                        Configure(action);
                        MarkStepFor(tile);
                        break;
                    case WelcomeActionKind.WindowType:
                        if (WelcomeWindows.Open(action.Arg))
                            _store.MarkStep("window");
                        else
                            _view.ShowToast("That window cannot be opened from here.");
                        break;
                    case WelcomeActionKind.Assistant:
                        _view.AskAssistant(action.Arg);
                        break;
                    case WelcomeActionKind.Host:
                        if (HostCommand != null)
                            HostCommand(action.Arg);
                        else
                            _view.ShowToast("That is not available from here.");
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from an action ends here: it is logged and shown as a toast, so no
                // button can bring down the window.
                SupportUploadLogger.Log("WelcomeWindowV2 - " + action + " could not be opened: " + ex.GetType().Name + ": " + ex.Message);
                _view.ShowToast("Could not open “" + tile.Title + "”: " + ex.Message);
            }
        }

        // The journey step credited for using a tile of each kind.
        void MarkStepFor(WelcomeTile tile)
        {
            switch (tile.Kind)
            {
                case WelcomeKind.Channel:
                    _store.MarkStep("channel");
                    break;
                case WelcomeKind.Strategy:
                    _store.MarkStep("strategy");
                    break;
                case WelcomeKind.Window:
                case WelcomeKind.Cloud:
                case WelcomeKind.Link:
                    _store.MarkStep("window");
                    break;
                case WelcomeKind.Help:
                    _store.MarkStep("learn");
                    break;
            }
        }

        // A channel's cloud code, launched through the channel launcher, named
        // after the channel when the tile is one.
        void OpenCloudCode(WelcomeTile tile, WelcomeAction action)
        {
            var command = ChannelCommand.Cloud(ChannelCommand.CodeFor(action.Arg), action.Arg2, "");
            // Only a channel tile whose id has the "channel:" prefix passes on a name, with the
            // prefix removed. For example, "channel:Movers" gives "Movers". Any other tile
            // launches without a name.
            var name = tile.Kind == WelcomeKind.Channel && tile.Id.StartsWith("channel:", StringComparison.Ordinal)
                ? tile.Id.Substring("channel:".Length)
                : null;
            // A docked welcome window asks for the channel to open in the same dock; a floating
            // one passes null.
            _launcher.Launch(command, ChannelOpenMode.Add, IsDocked ? CurrentDock : null, name, false);
            MarkStepFor(tile);
        }

        // Loads the cloud item with that id, when the cloud still holds it.
        void OpenCloudItem(string id)
        {
            if (_cloud == null)
            {
                _view.ShowToast("Your cloud is not available just now.");
                return;
            }
            var item = _cloud.Book.All.FirstOrDefault(i => i.Id == id);
            if (item == null)
            {
                _view.ShowToast("That is no longer in your cloud. Press Refresh to see what is there.");
                return;
            }
            _cloud.SetSelection(new[] { item });
            _cloud.Load();
        }

        static ConfigurationType KindOf(string kind)
        {
            // The comparison ignores case, and anything other than "toplist", including null,
            // opens a plain list window.
            return string.Equals(kind, "toplist", StringComparison.OrdinalIgnoreCase) ? ConfigurationType.TOP_LIST : ConfigurationType.LIST;
        }

        // Opens a window of the kind given through the assistant's opener,
        // configured to the named config. Without an opener the user is told so.
        void OpenSetup(WelcomeAction action)
        {
            if (AssistantWindowV2.OpenSetup == null)
            {
                _view.ShowToast("Opening windows is not set up here.");
                return;
            }
            AssistantWindowV2.OpenSetup(KindOf(action.Arg), action.Arg2, IsDocked);
        }

        // Opens that configure window configured to that named config; falls
        // back to OpenSetup when the host gave no ConfigureAndOpen.
        void Configure(WelcomeAction action)
        {
            if (ConfigureAndOpen == null)
            {
                OpenSetup(action);
                return;
            }
            ConfigureAndOpen(KindOf(action.Arg), action.Arg2);
        }

        // The assistant shown on the page: a test's stand-in when one is set,
        // otherwise the panel, which gets the first name once a token is had.
        IWelcomeAssistant MakeAssistant()
        {
            if (AssistantMaker != null)
            {
                var made = AssistantMaker(this);
                made.SetupRequested += OnSetupRequested;
                return made;
            }

            // MakeAssistant is called by the view on the UI thread, so CurrentDispatcher is the UI
            // dispatcher. The continuation below marshals back through it.
            var ui = Dispatcher.CurrentDispatcher;    // built on the UI thread, which this is
            var names = AssistantUserName.ForUser();
            var panel = new WelcomeAssistantPanel(null, names.NameFor(TIUserSession.TokenNew), ui);
            // With a valid token the name passed to the panel is already right, and no background
            // work starts.
            if (!TIUserSession.TokenNewIsValid())
            {
                // The token is obtained off the UI thread; the first name is
                // put in on the UI thread once it is there.
                System.Threading.Tasks.Task.Run(() => AIAssistantAuth.EnsureToken())
                    .ContinueWith(t => ui.BeginInvoke(new Action(() =>
                    {
                        var name = names.NameFor(TIUserSession.TokenNew);
                        // If the token still gives no name, or the window closed while waiting,
                        // the earlier name is kept.
                        if (name == null || _closed || IsDisposed)
                            return;
                        _firstName = name;
                        panel.SetFirstName(name);
                        UpdateGreeting();
                    })));
            }
            panel.SetupRequested += OnSetupRequested;
            return panel;
        }

        // The assistant asks for a window of the kind given, configured to the
        // named config, to be opened through the assistant's opener.
        void OnSetupRequested(ConfigurationType kind, string config, bool automatic)
        {
            // This throws rather than showing a toast, so the assistant that raised the event sees
            // the failure. The journey step is not marked.
            if (AssistantWindowV2.OpenSetup == null)
                throw new InvalidOperationException("opening windows is not set up here");
            RecordUseCase(automatic ? "WelcomeV2.Assistant.AutoOpenSetup" : "WelcomeV2.Assistant.OpenSetup");
            AssistantWindowV2.OpenSetup(kind, config, IsDocked);
            _store.MarkStep("window");
        }

        // The question is answered by the panel; all this window can credit is
        // the journey step, without logging the question itself.
        void OnAsk(string question)
        {
            RecordUseCase("WelcomeV2.Ask");
            _store.MarkStep("ask");
        }

        // Opens the AI Assistant window, or says it cannot be opened.
        void OnPopOutAssistant()
        {
            if (!WelcomeWindows.Open("assistant"))
                _view.ShowToast("The AI Assistant cannot be opened from here.");
        }

        #endregion

        #region teardown

        void TearDown()
        {
            // TearDown can be reached from both OnFormClosed and Dispose; this flag makes the
            // second call do nothing.
            if (_tornDown)
                return;
            _tornDown = true;
            // _closed is set before anything else is released, so callbacks still queued, such as
            // timer ticks, posts and pick changes, return early instead of touching disposed
            // parts.
            _closed = true;
            // StrategyPicksFeed is static; without this unsubscribe, the feed would keep the
            // closed window alive and keep calling it.
            StrategyPicksFeed.Changed -= OnPicksChanged;
            _clock.Stop();
            _clock.Dispose();
            if (_cloud != null)
                _cloud.Dispose();
            _view.Dispose();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            TearDown();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // A window that never had a handle is disposed without ever being
            // closed, so the timer and the subscription are given back there too.
            if (disposing)
                TearDown();
            base.Dispose(disposing);
        }

        void IAcceptSymbolLinking.ChangeSymbol(string symbol, RowData rowData, string sourceWindow)
        {
        }

        string IAcceptSymbolLinking.CurrentSymbol() => "";

        string IAcceptSymbolLinking.LinkChannel
        {
            get { return _linkChannel; }
            set { _linkChannel = value; }
        }

        bool IAcceptSymbolLinking.LinkEnabled
        {
            // There is no list of symbols on this screen, so linking is off.
            get { return false; }
            set { }
        }

        public override WindowIconCache WindowIconCache => WelcomeIcon;

        #endregion

        #region save/restore

        public override void SaveLayout(XmlNode parent)
        {
            var node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
            node.SetProperty("CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            node.SetProperty("LINK_CHANNEL", _linkChannel);
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition,
            bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false,
                dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            RestoreLinkChannel(description);
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, (description, ignorePosition, cascadePosition,
                dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID)
                => {
                    // No window comes back when its connection is not found.
                    var connectionMaster = GuiEnvironment.FindConnectionMaster(description.Property("CONNECTION", ""));
                    // Without a connection the constructor would build no cloud list, so the saved
                    // window is dropped instead of restored half-working.
                    if (connectionMaster == null)
                        return;

                    var window = new WelcomeWindowV2(connectionMaster);
                    window.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                    // The flag is consumed here, so only the first window restored after a
                    // main-menu click is placed at the opening position.
                    if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                    {
                        GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                        GuiEnvironment.SetWindowOpeningPosition(window, null);
                    }
                });
        }

        #endregion
    }
}
