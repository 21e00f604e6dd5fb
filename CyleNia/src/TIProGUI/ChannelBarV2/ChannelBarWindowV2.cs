using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.LayoutConversion;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.XML;
using WeifenLuo.WinFormsUI.Docking;
using WinFormsHost = System.Windows.Forms.Integration.ElementHost;

namespace CyleNia.TIProGUI.ChannelBarV2
{
    /// <summary>
    /// The new Channel Bar. One window; in the dock or standing up by itself.
    /// </summary>
    public sealed class ChannelBarWindowV2 : DockableWindowV2, IAcceptSymbolLinking, IChannelBarWindow
    {
        public const string FORM_TYPE = "CHANNEL_BAR_V2";
        public const string WindowTitle = "Channel Bar";
        private const int HiddenSize = 16;

        /// <summary>Where the new Channel Bar looks for its channel list, when there is no setting for it.</summary>
        public const string HostedListAddress = "https://www.channel-list.example/cms_static/channelbar-host/channels.json";

        /// <summary>
        /// The web page for this window, by whether it is docked.
        /// </summary>
        public static Func<bool, string> PageAddress { get; set; }

        /// <summary>
        /// The address to get the list from: the configured one if it is an http or https
        /// address, otherwise the hosted list.
        /// </summary>
        public static string ListAddress(string configured)
        {
            // Null and blank settings both fall through to the hosted list.
            string value = (configured ?? "").Trim();
            // Only absolute http or https addresses are accepted; a relative path or any other
            // scheme uses the hosted list.
            if (value != "" && Uri.TryCreate(value, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
                return value;
            return HostedListAddress;
        }

        /// <summary>
        /// Makes the environment the launcher works through. When it is not set, the
        /// live one below is used.
        /// </summary>
        public static Func<ChannelBarWindowV2, IChannelEnvironment> EnvironmentFactory { get; set; }

        private static double _systemScale;

        /// <summary>
        /// Web access shared by the catalog source and the picture cache.
        /// </summary>
        public static IChannelWeb Web { get; set; } = new ChannelWeb();

        private readonly ChannelBarView _view;
        private readonly UserChannelStore _store;
        private readonly ChannelCatalogSource _source;
        private readonly ChannelImageCache _images;
        private readonly ChannelLauncher _launcher;
        private bool _started;
        private DateTime? _lastAskedUtc;
        private bool _showingSeed;
        private System.Windows.Forms.Timer _clock;
        private bool _closed;
        private Rectangle? _shownBounds;
        private bool _sliver;
        private ChannelPanelState _lastVisible;
        private ChannelBarSettings _settings = new ChannelBarSettings();
        private ChannelCatalog _catalog = ChannelCatalog.Empty;
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        private System.Windows.Forms.FormBorderStyle _shownBorder = System.Windows.Forms.FormBorderStyle.Sizable;
        private long _firstListMs = -1;
        private readonly ChannelPageTrack _pages = new ChannelPageTrack();
        private WindowDocumentDock _hookedTab;
        private MainDockForm _homeDock;
        private bool _snapQueued;
        private int _snapBurst;
        private int _snapBurstAt;
        private int _columns = 1;
        private double _stripSet;

        public ChannelBarWindowV2()
        {
            Name = "ChannelBarWindowV2";
            ClientSize = DefaultClientSize;
            MinimumSize = FloatingMinimum;

            string dataFolder = DataFolder?.Invoke();
            _store = new UserChannelStore(dataFolder);
            string imageFolder = dataFolder == null ? null : System.IO.Path.Combine(dataFolder, "ChannelBarCache");
            _source = new ChannelCatalogSource(Web, imageFolder);
            _images = new ChannelImageCache(Web, imageFolder, 480);
            // A factory, when set, replaces the live environment, so the launcher can run without
            // the real application hooks.
            _launcher = new ChannelLauncher(EnvironmentFactory == null ? (IChannelEnvironment)new LiveEnvironment(this) : EnvironmentFactory(this));
            _launcher.OpenChanged += () =>
            {
                // The launcher can raise this after the window closed or before its handle exists;
                // BeginInvoke would throw then.
                if (_closed || IsDisposed || !IsHandleCreated)
                    return;
                try
                {
                    // The launcher calls from a watcher thread; the tick belongs on the
                    // window's own thread.
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        // Checked again on the window thread, because the window may close between
                        // queueing and running.
                        if (!_closed && !IsDisposed)
                            _view.SetOpen(_launcher.OpenChannelIds);
                    }));
                }
                catch (Exception) { }
            };
            // A bar that was closed while its channel opened hands its launcher over to
            // the bar that came with the channel.
            _launcher.ChannelOpened += OnChannelOpened;
            _launcher.UndoChanged += () =>
            {
                // Same guard as for OpenChanged: no BeginInvoke without a live handle.
                if (_closed || IsDisposed || !IsHandleCreated)
                    return;
                try
                {
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        if (!_closed && !IsDisposed)
                            _view.UndoAvailable = _launcher.CanUndo;
                    }));
                }
                catch (Exception) { }
            };

            _view = new ChannelBarView();
            // The WinForms back colour follows the view's so no different colour shows around the
            // hosted WPF view.
            BackColor = _view.BackgroundColor;
            _view.ColorsChanged += () => BackColor = _view.BackgroundColor;
            Controls.Add(new WinFormsHost { Dock = DockStyle.Fill, Child = _view });
            _view.Settings = _settings;

            _view.SettingsChanged += OnSettingsChanged;
            _view.ViewChanged += OnViewChanged;
            _view.ChannelClicked += OnChannelClicked;
            _view.RefreshRequested += () => Reload();
            _view.PictureWanted += OnPictureWanted;
            _view.AddOwnRequested += () => _view.ShowEditor(null, "", "", "", "", -1, "");
            _view.UndoRequested += () => _launcher.Undo();
            _view.PlacementRequested += OnPlacementRequested;
            _view.HeightMayHaveChanged += () => ResizeStrip(false);
            _view.SizeChanged += (s, e) =>
            {
                // Width only. A change caused by the strip's own height must not snap
                // back to a column multiple when nothing was dragged.
                if (e.WidthChanged)
                    QueueColumnSnap();
            };
            _view.SaveScreenRequested += SaveScreenAsChannel;
            _view.EditOwnRequested += id => EditOwn(id);
            // Store changes raise Changed, which rebuilds the tile list through ShowChannels.
            _view.DeleteOwnRequested += id => _store.Remove(id);
            _view.MoveOwnRequested += (id, by) => _store.Move(id, by);
            _view.EditorSaved += OnEditorSaved;
            _store.Changed += (s, e) => ShowChannels();

            BarIcon.SetIcon(this, false);
            SetOwnName(WindowTitle);
            SetSnapToGrid(GuiEnvironment.SnapToGrid);

            // Start runs on Load, so the first fetch waits until the window is being shown.
            Load += (s, e) => Start();
            VisibleChanged += (s, e) =>
            {
                // Becoming visible asks only if the refresh policy says it is due, so toggling
                // visibility does not fetch every time.
                if (Visible)
                    AskIfDue(ChannelRefreshReason.Shown);
            };

            // The timer is created here but started only in Start; ticks while hidden do nothing.
            _clock = new System.Windows.Forms.Timer { Interval = (int)ChannelRefreshPolicy.TickEvery.TotalMilliseconds };
            _clock.Tick += (s, e) => { if (Visible) AskIfDue(ChannelRefreshReason.Timer); };
        }

        /// <summary>The floating v2 bar already on screen, or nothing.</summary>
        public static ChannelBarWindowV2 FindOpen()
        {
            // Only floating bars count; a docked bar never stops Open from making a new floating
            // one.
            return Application.OpenForms.OfType<ChannelBarWindowV2>().FirstOrDefault(
                f => !f.IsDisposed && !f.IsDocked);
        }

        /// <summary>
        /// A floating bar already on screen is brought to the front; otherwise a new one
        /// opens as a window at the left edge of the screen.
        /// </summary>
        public static ChannelBarWindowV2 Open()
        {
            ChannelBarWindowV2 existing = FindOpen();
            if (existing != null)
            {
                existing.ShowForUse();
                return existing;
            }
            ChannelBarWindowV2 form = new ChannelBarWindowV2();
            form.OpenAtTheLeftEdge();
            form.Show();
            return form;
        }

        /// <summary>
        /// Where the bar goes first, without putting the bar there: from just under the
        /// given line, never above the working area, down the rest of it, never shorter
        /// than 200 pixels. The width is whatever the bar wants.
        /// </summary>
        public static Rectangle OpeningBounds(Rectangle workingArea, int below, int width)
        {
            // The top is pulled up so at least 200 pixels remain below it, but never above the
            // working area. Example: working area 0..1000, below 900 gives top 800 and height 200;
            // below 100 gives top 100 and height 900.
            int top = Math.Max(workingArea.Top, Math.Min(below, workingArea.Bottom - 200));
            // Width is kept at least 1 so the rectangle is never empty; height is at least 200
            // even when the working area itself is shorter.
            return new Rectangle(workingArea.Left, top, Math.Max(1, width), Math.Max(200, workingArea.Bottom - top));
        }

        private void OpenAtTheLeftEdge()
        {
            try
            {
                // A rail with no width of its own opens at the default width.
                if (_settings.View == ChannelView.Rail && _settings.RailWidth <= 0)
                {
                    _settings.RailWidth = 230;
                    _view.Settings = _settings;
                }
                // The same screen the main window is on. Its band is recognised by its
                // height, so the bar opens below it.
                Form holly = Application.OpenForms.Cast<Form>().FirstOrDefault(
                    f => !f.IsDisposed && !ReferenceEquals(f, this) && f.GetType().Name == "MainForm");
                Screen screen = holly != null ? Screen.FromControl(holly) : Screen.FromControl(this);
                // A main window no taller than 220 pixels and on this screen's working area is
                // taken as a band across the top.
                bool hasBand = holly != null && holly.Bounds.Height <= 220
                    && screen.WorkingArea.IntersectsWith(holly.Bounds);
                int below = hasBand ? holly.Bounds.Bottom : screen.WorkingArea.Top;

                // The frame's width is added so the client area, not the whole window, gets the
                // wanted width.
                int chrome = Width - ClientSize.Width;
                StartPosition = FormStartPosition.Manual;
                // A width of 0 during layout falls back to the default opening width.
                double width = _view.PreferredWidth > 0 ? _view.PreferredWidth : 230;
                // Preferred width is in device independent units and is turned into pixels before
                // the chrome is added.
                Bounds = OpeningBounds(screen.WorkingArea, below, Pixels(width) + chrome);
                ApplyFloatingState();
            }
            catch (Exception ex)
            {
                SupportUploadLogger.LogError("the channel bar could not be put at the left edge", ex);
            }
        }

        /// <summary>Back to a normal size, shown, and in front.</summary>
        public void ShowForUse()
        {
            if (IsDisposed) return;
            // Showing a minimized window would leave it minimized, so it is restored first.
            if (WindowState == FormWindowState.Minimized)
                WindowState = FormWindowState.Normal;
            Visible = true;
            Show();
            BringToFront();
        }

        /// <summary>The view the window hosts.</summary>
        public ChannelBarView View { get { return _view; } }

        public bool IsSliver { get { return _sliver; } }

        protected override Size DefaultClientSize
        {
            get
            {
                // Sizes are in device independent units scaled by the system DPI; at 144 DPI this
                // is 240 by 900 pixels.
                return new Size(Pixels(160), Pixels(600));
            }
        }

        protected override Size ScaledDefaultClientSize { get { return DefaultClientSize; } }

        protected override Size FloatingMinimum { get { return new Size(60, 120); } }

        protected override string LinkChannel
        {
            get { return _linkChannel; }
            set { _linkChannel = value; }
        }

        /// <summary>The page address for where the bar is now, or null.</summary>
        private Uri PageUri()
        {
            string address = null;
            // A failing address callback is treated like no address, so the bar shows its no-page
            // status instead of throwing.
            try { address = PageAddress == null ? null : PageAddress(IsDocked); }
            catch (Exception) { address = null; }
            return !string.IsNullOrWhiteSpace(address) && Uri.TryCreate(address, UriKind.Absolute, out Uri uri) ? uri : null;
        }

        private void Start()
        {
            // Load can fire more than once; this keeps the timer start, import and first fetch to
            // a single run.
            if (_started || _closed) return;
            _started = true;
            Stopwatch startTimer = Stopwatch.StartNew();
            _clock.Start();
            // The import comes before the first ShowChannels so imported own channels are in the
            // first list.
            ImportClassicChannels();
            ShowChannels();
            Reload();
            // Kept for the timing note a newly added bar reports after a channel restore.
            _firstListMs = startTimer.ElapsedMilliseconds;
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // Docking changes the parent after close too; a closed bar must not touch its view.
            if (_closed || IsDisposed) return;
            // The tab changes with every dock move, so its dock state handler is moved to the new
            // tab here.
            HookTab();
            _view.Placement = CurrentPlacement();
            if (!_started)
                return;
            // A new place can mean a different page; ask only when it is not the page
            // already wanted.
            Uri page = PageUri();
            if (page != null && !_pages.Wants(page))
                Reload();
        }

        /// <summary>
        /// Ask again and show whatever comes back. What is on screen stays until then,
        /// and stays if the attempt fails.
        /// </summary>
        public void Reload()
        {
            Ask();
        }

        /// <summary>
        /// Asks only when the refresh policy says it is due for this reason.
        /// </summary>
        private void AskIfDue(ChannelRefreshReason reason)
        {
            if (!_started || _closed || IsDisposed)
                return;
            if (ChannelRefreshPolicy.ShouldAsk(reason, _lastAskedUtc, DateTime.UtcNow))
                Ask();
        }

        private void Ask()
        {
            Uri page = PageUri();
            // Without a page nothing is fetched and the refresh time is not updated, so the next
            // due check asks again.
            if (page == null)
            {
                _view.SetStatus("No channel page is set up for this account.");
                return;
            }
            // Marks this page as the wanted one before the fetch, so answers for an earlier page
            // are thrown away.
            _pages.Ask(page);
            // Set before the fetch, so a failing fetch still counts as asked for the refresh
            // policy.
            _lastAskedUtc = DateTime.UtcNow;

            // The cached list for this page is shown at once when nothing current for it
            // is on screen.
            ChannelCatalog cached = (_catalog.IsEmpty || _showingSeed || !_pages.Shows(page)) ? _source.LoadCached(page) : null;
            if (cached != null)
                TakeCatalog(cached, "", page);
            // The seed is the last fallback: used only when neither the screen nor the cache had a
            // list.
            if (_catalog.IsEmpty)
            {
                ChannelCatalog seed = ChannelSeed.Catalog(null);
                if (seed != null)
                {
                    // The seed is taken with no page, so it never counts as showing the current
                    // page.
                    TakeCatalog(seed, "", null);
                    _showingSeed = true;
                }
            }

            // Computed on this thread before queueing; it tells the source whether an unchanged
            // answer can be enough.
            bool haveCurrent = !_catalog.IsEmpty && !_showingSeed && _pages.Shows(page);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                ChannelCatalog fetched = null;
                bool unchanged = false;
                // Any failure in the fetch is treated as no result and reported through the status
                // below.
                try { fetched = _source.Refresh(page, TileClass(), haveCurrent, out unchanged); }
                catch (Exception) { fetched = null; }
                // Checked before BeginInvoke, which throws on a closed window or one without a
                // handle.
                if (_closed || IsDisposed || !IsHandleCreated)
                    return;
                try
                {
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        if (_closed || IsDisposed)
                            return;
                        // Only accepted while this is still the page on now, so a slow
                        // answer for a page already left behind cannot go on screen.
                        if (!_pages.Wants(page))
                            return;
                        if (fetched != null)
                        {
                            TakeCatalog(fetched, "", page);
                            return;
                        }
                        // An unchanged answer keeps the list on screen and only clears the status.
                        if (unchanged)
                        {
                            _view.SetStatus("");
                            return;
                        }
                        // Status for a failed fetch depends on what is still shown: the seed,
                        // nothing, or an older list.
                        if (_showingSeed)
                            _view.SetStatus("Showing the list that came with the program: the page could not be reached.");
                        else if (_catalog.IsEmpty)
                            _view.SetStatus("The channel list could not be reached.");
                        else
                            _view.SetStatus("Showing the list from the last time: the page could not be reached.");
                    }));
                }
                catch (Exception) { }
            });
        }

        private static string TileClass()
        {
            // The class name tiles are found by comes from global settings, with "channeldiv" when
            // missing or unreadable.
            try { return XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "NON_BROWSER_CHANNEL_BARS_CLASS_SELECTOR"), "VALUE", "channeldiv"); }
            catch (Exception) { return "channeldiv"; }
        }

        private void TakeCatalog(ChannelCatalog catalog, string status, Uri page)
        {
            // The seed filter may return null; then the catalog is used as it is.
            _catalog = ChannelSeed.Shown(catalog, null) ?? catalog;
            _pages.Show(page);
            // What this catalog was fetched for becomes what is on screen.
            _showingSeed = false;
            _view.SetStatus(status);
            ShowChannels();
        }

        /// <summary>Apply rights, build the tile list, and keep the ticks lit for what is already open.</summary>
        private void ShowChannels()
        {
            // Own channels that cannot be opened are left out of the list.
            List<ChannelItem> own = _store.Channels.Where(c => c.CanOpen).Select(c => c.ToItem(_store.ImagePathOf(c))).ToList();
            _view.SetChannels(own, _catalog.Items, _catalog.OnIds);
            // Setting the list can clear the open ticks, so they are set again from the launcher.
            _view.SetOpen(_launcher.OpenChannelIds);
        }

        private void OnPictureWanted(string url)
        {
            // The cache can answer from another thread, so the picture is handed to the view on
            // the window's thread.
            _images.Request(url, (address, picture) =>
            {
                if (_closed || IsDisposed || !IsHandleCreated)
                    return;
                try
                {
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        if (!_closed && !IsDisposed)
                            _view.PictureArrived(address, picture);
                    }));
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Brings the old bar's own channels over into the store, once.
        /// </summary>
        private void ImportClassicChannels()
        {
            try
            {
                // The store remembers the import, so old channels are copied only on the first
                // run.
                if (_store.ImportedServerChannels)
                    return;
                var old = GuiEnvironment.UserChannelList;
                List<CustomChannelList.UserChannelData> items = old == null ? null : old.ToList();
                if (items == null || items.Count == 0)
                    return;
                var own = new List<UserChannel>();
                foreach (CustomChannelList.UserChannelData item in items)
                {
                    // Missing names and links become empty strings, never null.
                    UserChannel channel = new UserChannel { Title = item.channelName ?? "", Cloud = item.cloudLink ?? "" };
                    // The old picture is copied into the store's own folder, so the channel does
                    // not depend on the old file.
                    if (item.baseImage != null)
                        channel.ImageFile = _store.KeepPicture(item.baseImage);
                    own.Add(channel);
                }
                _store.ImportOnce(own);
            }
            catch (Exception) { }
        }

        // --- editing and saving own channels ------------------------------------

        private void EditOwn(string id)
        {
            UserChannel channel = _store.Find(id);
            if (channel == null)
                return;
            // A cloud link takes precedence over a web address when a channel has both.
            string target = !string.IsNullOrWhiteSpace(channel.Cloud) ? channel.Cloud : channel.Url;
            _view.ShowEditor(channel.Id, channel.Title, target, channel.ImageFile, channel.Tagline, channel.Hue, channel.Glyph);
        }

        /// <summary>
        /// Saves the current screen to the cloud and opens the editor with its link, so it
        /// can be kept as an own channel.
        /// </summary>
        private void SaveScreenAsChannel()
        {
            IConnectionMaster master = GuiEnvironment.FindConnectionMaster("");
            if (master == null)
            {
                MessageBox.Show("Not connected.", "Save this screen as a channel");
                return;
            }
            string link;
            // Saving to the cloud runs here, on the window thread; the window may close while it
            // runs.
            try { link = SaveToCloud.DoIt(master.SendManager, null, false); }
            catch (Exception ex) { MessageBox.Show("The screen could not be saved: " + ex.Message, "Save this screen as a channel"); return; }
            // An empty link means nothing was saved, so the editor is not opened.
            if (string.IsNullOrWhiteSpace(link))
                return;
            if (_closed || IsDisposed)
                return;
            _view.ShowEditor(null, "", link.Trim(), "", "", -1, "");
        }

        /// <summary>Opens the editor for a new own channel.</summary>
        public void EditChannels()
        {
            _view.ShowEditor(null, "", "", "", "", -1, "");
        }

        private void OnEditorSaved(ChannelEdit edit)
        {
            // Anything that is not a plain web address, including text that is not an address, is
            // stored as a cloud link.
            bool cloud = !LooksLikeWebAddress(edit.Target);
            UserChannel channel;
            if (!string.IsNullOrEmpty(edit.OwnId))
            {
                UserChannel existing = _store.Find(edit.OwnId);
                // A channel deleted while its editor was open is made again with the same id, and
                // saved through Update.
                if (existing == null)
                {
                    existing = new UserChannel();
                    existing.Id = edit.OwnId;
                }
                // A copy is edited, so the stored channel only changes through Add or Update and
                // raises Changed there.
                channel = existing.Copy();
            }
            else
                channel = new UserChannel();
            channel.Title = edit.Title;
            channel.Cloud = cloud ? edit.Target : "";
            channel.Url = cloud ? "" : edit.Target;
            channel.Tagline = edit.Tagline ?? "";
            channel.Hue = edit.Hue;
            channel.Glyph = edit.Glyph ?? "";
            // A null picture path keeps the old picture, an empty one removes it, and any other is
            // copied into the store.
            if (edit.PicturePath != null)
                channel.ImageFile = edit.PicturePath == "" ? "" : _store.KeepPicture(edit.PicturePath);

            if (string.IsNullOrEmpty(edit.OwnId))
                _store.Add(channel);
            else
                _store.Update(channel);
        }

        /// <summary>True for an http or https address that is not a cloud link.</summary>
        public static bool LooksLikeWebAddress(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;
            string value = text.Trim();
            bool urlShape = value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            // An http address that holds "code=" or "cloud" anywhere is taken as a cloud link, not
            // a web page.
            return urlShape && value.IndexOf("code=", StringComparison.OrdinalIgnoreCase) < 0
                && value.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private void OnChannelClicked(ChannelItem item)
        {
            if (item == null || item.Command == null) return;
            MainDockForm dock = CurrentDock;
            // Kept in case this bar is closed by the channel it opens, so a bar that comes with
            // the channel can scroll to the same place.
            _scrollAtClick = _view.ScrollOffset;
            // A docked bar opens into its own dock; a floating one passes no dock.
            _launcher.Launch(item.CommandFor(IsDocked), _settings.OpenMode, IsDocked ? dock : null, item.Id, !IsDocked);
        }

        /// <summary>
        /// When this bar was closed by the channel it opened, another open bar among the
        /// opened windows takes over its launcher and its scroll position.
        /// </summary>
        private void OnChannelOpened(IList<Form> opened)
        {
            // Only a bar that was closed hands its windows over.
            if (!_closed && !IsDisposed)
                return;
            // The first other live bar among the opened windows takes over; with none, the
            // launcher goes with this bar.
            ChannelBarWindowV2 other = opened == null ? null : opened.OfType<ChannelBarWindowV2>().FirstOrDefault(b => !ReferenceEquals(b, this) && !b._closed && !b.IsDisposed);
            if (other != null)
                other.TakeOver(_launcher, _scrollAtClick);
        }

        /// <summary>Takes over another bar's launcher and scroll position.</summary>
        private void TakeOver(ChannelLauncher from, System.Windows.Point scroll)
        {
            _launcher.Adopt(from);
            _view.RestoreScroll(scroll);
            _view.SetOpen(_launcher.OpenChannelIds);
        }

        private System.Windows.Point _scrollAtClick;

        // --- display modes ----------------------------------------------------

        private void OnSettingsChanged()
        {
            _settings = _view.Settings;
            // The last shown state is kept so a hidden panel can come back as it was.
            if (_settings.Panel != ChannelPanelState.Hidden)
                _lastVisible = _settings.Panel;

            if (IsDocked)
            {
                // A sliver in the dock is the same signal as hiding the window.
                if (_settings.Panel == ChannelPanelState.Hidden)
                {
                    // In the dock, the panel keeps its visible state and the dock's auto-hide does
                    // the hiding.
                    _settings.Panel = _lastVisible;
                    _view.Settings = _settings;
                    AutoHideInDock();
                    return;
                }
                // A strip is fitted to what is now in it.
                ResizeStrip(true);
                return;
            }

            ApplyFloatingState();
        }

        protected override void OnResizeEnd(EventArgs e)
        {
            base.OnResizeEnd(e);
            // A sliver is never snapped; its width is the hidden size.
            if (!IsDocked && !_sliver)
                SnapToColumns();
        }

        /// <summary>
        /// Fits the bar's width to a whole number of tile columns, floating or docked at a
        /// side.
        /// </summary>
        internal void SnapToColumns()
        {
            if (_closed || IsDisposed)
                return;
            try
            {
                double tile = _view.ColumnTile;
                double width = _view.ActualWidth;
                // Before the view is measured both are zero, and no snap is attempted.
                if (tile <= 0 || width <= 0)
                    return;
                WindowDocumentDock tab = ParentForm as WindowDocumentDock;
                DockPanel panel = tab == null ? null : tab.DockHandler.DockPanel;
                DockState edge = tab == null ? DockState.Float : tab.DockHandler.DockState;
                // A docked bar snaps only at the left or right edge; a top or bottom strip is
                // never widened.
                if (tab != null && (panel == null || (edge != DockState.DockLeft && edge != DockState.DockRight)))
                    return;
                double scale = SystemScale();
                // Half the dock's width in device independent units, the limit SnapBy is given for
                // a docked bar.
                double half = tab == null ? 0.0 : panel.Width / 2.0 / scale;
                int column;
                double wanted = ChannelBarLook.SnapBy(tile, width, half, out column);
                if (column > 0)
                    _columns = column;
                // The change is in device independent units and is turned into pixels; below half
                // a pixel nothing happens.
                int delta = (int)Math.Round(wanted * scale);
                if (delta == 0)
                    return;
                // A pane that will not take the width is not asked again and again: at
                // most four tries within two seconds.
                int tick = Environment.TickCount;
                // The count starts again once more than two seconds have passed since the first
                // try of a burst.
                if (unchecked((uint)(tick - _snapBurstAt)) > 2000)
                {
                    _snapBurstAt = tick;
                    _snapBurst = 0;
                }
                if (++_snapBurst > 4)
                    return;
                if (tab == null) { Width += delta; return; }
                WidenPane(tab, panel, edge, delta);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Widens a docked pane by the given pixels: through the dock edge when it is the
        /// only pane across, or against its one neighbour.
        /// </summary>
        private static void WidenPane(WindowDocumentDock tab, DockPanel panel, DockState edge, int by)
        {
            DockPane own = tab.DockHandler.Pane;
            // A pane holding other tabs is left as it is, since widening it would widen them too.
            if (own == null || own.Contents.Count != 1)
                return;
            DockWindow window = own.DockWindow;
            if (window == null || window.Width <= 0)
                return;
            int client = own.Width;
            // A pane narrower than 20 pixels after the change is not resized.
            if (client + by < 20)
                return;
            // Only panes beside this one, left or right of it, count as neighbours; panes above or
            // below share its width.
            List<DockPane> siblings = window.VisibleNestedPanes.Where(p => p != own
                && (p.Left >= own.Right || p.Right <= own.Left)).ToList();
            if (siblings.Count == 0)
            {
                // Alone across the edge, the whole edge area is widened and auto-hide opens at the
                // same width.
                int width = window.Width + by;
                if (edge == DockState.DockLeft) panel.DockLeftPortion = width;
                else panel.DockRightPortion = width;
                tab.DockHandler.AutoHidePortion = width;
                return;
            }
            if (siblings.Count != 1)
                return;
            DockPane other = siblings[0];
            // The neighbour keeps at least 60 pixels.
            if (other.Width - by < 60)
                return;
            int split = panel.Theme.Measures.SplitterSize;
            // The proportion is over both panes and the splitter between them. Example: 200 + 300
            // + 4 gives 504; widening by 20 sets (220 + 2 + 0.5) / 504.
            double total = own.Width + other.Width + split;
            // The proportion belongs to whichever pane was docked against the other, so it is set
            // on that one.
            if (own.NestedDockingStatus.PreviousPane == other)
                own.SetNestedDockingProportion((own.Width + by + split / 2 + 0.5) / total);
            else if (other.NestedDockingStatus.PreviousPane == own)
                other.SetNestedDockingProportion((other.Width - by + split / 2 + 0.5) / total);
        }

        /// <summary>
        /// When docked at a side, fits the column anew, one tile wide until measured.
        /// </summary>
        private void OnViewChanged()
        {
            if (!IsDocked || _closed || IsDisposed || _view.PanelState == ChannelPanelState.Hidden)
                return;
            WindowDocumentDock tab = ParentForm as WindowDocumentDock;
            string place = CurrentPlacement();
            if (tab == null || (place != "left" && place != "right"))
                return;
            // A fresh column, one tile wide until measured.
            _columns = 1;
            SizeColumn(tab, place == "left" ? DockState.DockLeft : DockState.DockRight);
        }

        /// <summary>
        /// Floating: a hidden panel shrinks the window to a thin sliver, and a shown one
        /// brings back the size and border it had, at the width the view wants.
        /// </summary>
        private void ApplyFloatingState()
        {
            if (IsDocked || _closed)
                return;
            if (_settings.Panel == ChannelPanelState.Hidden)
            {
                // Already a sliver: saving the bounds again would save the sliver's own size and
                // lose the shown size.
                if (_sliver)
                    return;
                _shownBounds = Bounds;
                _shownBorder = FormBorderStyle;
                _sliver = true;
                // The minimum size would stop the window from shrinking to the sliver.
                MinimumSize = Size.Empty;
                FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                bool row = _settings.Arrangement == ChannelArrangement.Row;
                Rectangle shown = _shownBounds.Value;
                // A row arrangement shrinks the height to the hidden size; any other shrinks the
                // width.
                Bounds = new Rectangle(shown.X, shown.Y, row ? shown.Width : Pixels(HiddenSize), row ? Pixels(HiddenSize) : shown.Height);
                return;
            }
            if (_sliver)
            {
                _sliver = false;
                FormBorderStyle = _shownBorder;
                MinimumSize = FloatingMinimum;
                if (_shownBounds.HasValue)
                    Bounds = _shownBounds.Value;
                // The border changed, so the modern title bar follows it again.
                ModernTitleBar.Follow(this);
            }
            double wanted = Pixels(_view.PreferredWidth);
            // Differences of a pixel or less are ignored, so rounding does not resize the window
            // again and again.
            if (wanted > 0 && Math.Abs(ClientSize.Width - wanted) > 1)
                Width += (int)Math.Ceiling(wanted) - ClientSize.Width;
        }

        /// <summary>Device independent units to screen pixels, rounded up.</summary>
        private static int Pixels(double units)
        {
            // Zero or negative units give zero pixels; callers take zero as nothing measured yet.
            return units <= 0 ? 0 : (int)Math.Ceiling(units * SystemScale());
        }

        private static double SystemScale()
        {
            // The scale is read once and kept for the process; a later DPI change is not picked
            // up.
            if (_systemScale > 0)
                return _systemScale;
            double scale = 1;
            try
            {
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                    scale = graphics.DpiX / 96.0;
            }
            catch (Exception) { scale = 1; }
            // A zero or negative reading falls back to 1, so later divisions by the scale stay
            // valid.
            _systemScale = scale > 0 ? scale : 1;
            return _systemScale;
        }

        /// <summary>Docked: hiding the panel moves the tab to the auto-hide strip of its edge.</summary>
        private void AutoHideInDock()
        {
            WindowDocumentDock tab = ParentForm as WindowDocumentDock;
            if (tab == null)
                return;
            DockState hidden;
            switch (tab.DockHandler.DockState)
            {
                case DockState.DockLeft:
                    hidden = DockState.DockLeftAutoHide;
                    break;
                case DockState.DockRight:
                    hidden = DockState.DockRightAutoHide;
                    break;
                case DockState.DockTop:
                    hidden = DockState.DockTopAutoHide;
                    break;
                case DockState.DockBottom:
                    hidden = DockState.DockBottomAutoHide;
                    break;
                // Float and document states have no auto-hide strip and are left as they are.
                default:
                    return;
            }
            try { tab.DockHandler.DockState = hidden; }
            catch (Exception) { }
        }

        private void HookTab()
        {
            WindowDocumentDock tab = ParentForm as WindowDocumentDock;
            // Called on every parent change; the same tab is not hooked twice.
            if (tab == _hookedTab)
                return;
            if (_hookedTab != null)
                _hookedTab.DockStateChanged -= OnTabDockState;
            _hookedTab = tab;
            if (tab != null)
                tab.DockStateChanged += OnTabDockState;
        }

        private void OnTabDockState(object sender, EventArgs e)
        {
            if (!_closed && !IsDisposed)
                _view.Placement = CurrentPlacement();
        }

        /// <summary>"left", "right", "top", "bottom" or "window", by where the bar is now.</summary>
        public string CurrentPlacement()
        {
            WindowDocumentDock tab = ParentForm as WindowDocumentDock;
            if (tab == null)
                return "window";
            try
            {
                switch (tab.DockHandler.DockState)
                {
                    case DockState.DockLeftAutoHide:
                    case DockState.DockLeft:
                        return "left";
                    case DockState.DockRightAutoHide:
                    case DockState.DockRight:
                        return "right";
                    case DockState.DockTopAutoHide:
                    case DockState.DockTop:
                        return "top";
                    case DockState.DockBottomAutoHide:
                    case DockState.DockBottom:
                        return "bottom";
                    case DockState.Float:
                        return "window";
                    // Any other dock state, or a failure reading it, gives an empty string.
                    default:
                        return "";
                }
            }
            catch (Exception) { return ""; }
        }

        private void OnPlacementRequested(string place)
        {
            try
            {
                if (place == "window")
                {
                    if (IsDocked)
                    {
                        // The dock is kept so the bar can go back into it later.
                        _homeDock = CurrentDock;
                        Undock();
                    }
                }
                else
                {
                    DockState edge = place == "left" ? DockState.DockLeft
                        : place == "right" ? DockState.DockRight
                        : place == "top" ? DockState.DockTop
                        : DockState.DockBottom;
                    if (!IsDocked)
                    {
                        // Back into the dock it was taken out of, while that one is open.
                        MainDockForm dock = _homeDock != null && !_homeDock.IsDisposed && OpenDocks().Contains(_homeDock)
                            ? _homeDock : OpenDocks().FirstOrDefault();
                        MoveToDock(dock);
                    }
                    WindowDocumentDock tab = ParentForm as WindowDocumentDock;
                    if (tab != null)
                    {
                        // All areas are allowed, so setting the dock state below to any edge is
                        // accepted.
                        tab.DockAreas = DockAreas.Float | DockAreas.DockLeft | DockAreas.DockRight
                            | DockAreas.DockTop | DockAreas.DockBottom | DockAreas.Document;
                        tab.DockHandler.DockState = edge;
                        if (edge == DockState.DockTop || edge == DockState.DockBottom)
                            SizeStrip(tab, edge);
                        else
                            SizeColumn(tab, edge);
                    }
                }
            }
            catch (Exception) { }
            // Set even after a failed move, so the view shows where the bar really is.
            if (!_closed && !IsDisposed)
                _view.Placement = CurrentPlacement();
        }

        /// <summary>
        /// Refits a top or bottom strip. Unless forced, a strip whose height was changed
        /// since the bar last set it is left as it is.
        /// </summary>
        private void ResizeStrip(bool force)
        {
            if (_closed || IsDisposed)
                return;
            WindowDocumentDock tab = ParentForm as WindowDocumentDock;
            string place = CurrentPlacement();
            if (tab == null || (place != "top" && place != "bottom"))
                return;
            DockState edge = place == "top" ? DockState.DockTop : DockState.DockBottom;
            DockPanel panel = tab.DockHandler.DockPanel;
            // A strip differing from the height last set by more than 2 pixels was resized by hand
            // and is kept unless forced.
            if (!force && panel != null && _stripSet > 0
                && Math.Abs((edge == DockState.DockTop ? panel.DockTopPortion : panel.DockBottomPortion) - _stripSet) > 2)
                return;
            SizeStrip(tab, edge);
        }

        /// <summary>
        /// Fits a side column to the width its columns need. On the left, beside another
        /// left pane, the two share the edge; otherwise the column is never more than half
        /// the dock.
        /// </summary>
        private void SizeColumn(WindowDocumentDock tab, DockState edge)
        {
            try
            {
                DockPanel panel = tab.DockHandler.DockPanel;
                if (panel == null)
                    return;
                _view.Placement = edge == DockState.DockLeft ? "left" : "right";
                double width = Pixels(WantedColumnWidth());
                if (width <= 0)
                    return;
                // Eight units of room are added to the measured column width.
                width += Pixels(8);
                DockPane own = tab.DockHandler.Pane;
                // Only a left column holding just this tab shares the edge with another left pane.
                DockPane partner = edge == DockState.DockLeft && own != null && own.Contents.Count == 1
                    ? panel.Panes.FirstOrDefault(p => p != own && p.DockState == DockState.DockLeft)
                    : null;
                if (partner != null)
                {
                    double gap = Pixels(8);
                    double total = width + partner.Width + gap;
                    // This column's share without the gap. Example: width 250, partner 300, gap 8
                    // gives 258 / 550 for this column... share 250 / 550.
                    double share = width / (total - gap);
                    if (own.NestedDockingStatus.PreviousPane == partner)
                        own.SetNestedDockingProportion(share);
                    else if (partner.NestedDockingStatus.PreviousPane == own)
                        partner.SetNestedDockingProportion(1 - share);
                    else
                        tab.DockHandler.Show(partner, DockAlignment.Left, share);
                    // The edge area is set to both panes and the gap.
                    panel.DockLeftPortion = total;
                    tab.DockHandler.AutoHidePortion = width;
                    return;
                }
                // The width is limited to half the dock, yet never below 60 pixels even on a dock
                // narrower than 120.
                double column = Math.Min(width, Math.Max(60, panel.Width / 2));
                if (edge == DockState.DockLeft) panel.DockLeftPortion = column;
                else panel.DockRightPortion = column;
                tab.DockHandler.AutoHidePortion = column;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Puts a new bar back where the old one was: on the left beside the pane that was
        /// there, otherwise through the ordinary placement.
        /// </summary>
        internal void PutBackAt(string place)
        {
            WindowDocumentDock tab = ParentForm as WindowDocumentDock;
            if (tab == null || string.IsNullOrEmpty(place) || place == "window")
                return;
            if (place != "left")
            {
                OnPlacementRequested(place);
                return;
            }
            DockPane own = tab.DockHandler.Pane;
            DockPanel panel = tab.DockHandler.DockPanel;
            // A pane that already holds other tabs is itself the partner to split off from.
            DockPane partner = own != null && own.Contents.Count > 1 ? own
                : panel == null ? null
                : panel.Panes.FirstOrDefault(p => p != own && p.DockState == DockState.DockLeft);
            double chrome = Pixels(WantedColumnWidth()) > 0 ? Pixels(WantedColumnWidth()) + Pixels(8) : 0;
            if (partner == null || panel == null || chrome <= 0)
            {
                SizeColumn(tab, DockState.DockLeft);
                return;
            }
            double width = chrome + partner.Width;
            // This bar is split off to the left of its partner with its wanted share of the
            // combined width.
            tab.DockHandler.Show(partner, DockAlignment.Left, chrome / width);
            panel.DockLeftPortion = width;
            _view.Placement = CurrentPlacement();
        }

        /// <summary>How many tiles across the bar has laid itself out as.</summary>
        public int Columns { get { return _columns; } }

        /// <summary>The width the current number of columns needs, or else the view's preferred width.</summary>
        private double WantedColumnWidth()
        {
            // A single column uses the view's preferred width.
            double asked = _columns > 1 ? ChannelBarLook.WidthForColumns(_view.ColumnTile, _columns) : 0.0;
            return asked > 0 ? asked : _view.PreferredWidth;
        }

        /// <summary>Snaps to columns once, after the current layout pass, while docked.</summary>
        private void QueueColumnSnap()
        {
            // Only one snap is queued at a time, so many width changes in one layout pass give a
            // single snap.
            if (_snapQueued || _closed || IsDisposed || !IsHandleCreated || !IsDocked)
                return;
            _snapQueued = true;
            try
            {
                BeginInvoke((MethodInvoker)(() =>
                {
                    _snapQueued = false;
                    SnapToColumns();
                }));
            }
            catch (Exception) { _snapQueued = false; }
        }

        /// <summary>
        /// Fits a top or bottom strip to the rows the view needs across the dock's width,
        /// never more than half the dock's height.
        /// </summary>
        private void SizeStrip(WindowDocumentDock tab, DockState edge)
        {
            try
            {
                DockPanel panel = tab.DockHandler.DockPanel;
                if (panel == null)
                    return;
                _view.Placement = edge == DockState.DockTop ? "top" : "bottom";
                // The dock's width in device independent units is passed, since rows depend on how
                // many tiles fit across.
                double wanted = Pixels(_view.PreferredRowHeight(panel.Width / SystemScale()));
                if (wanted <= 0)
                    return;
                // Thirty units of room are added for the strip's own chrome.
                wanted += Pixels(30);
                // At most half the dock's height, but never below 60 pixels.
                double height = Math.Min(wanted, Math.Max(60, panel.Height / 2));
                if (edge == DockState.DockTop) panel.DockTopPortion = height;
                else panel.DockBottomPortion = height;
                tab.DockHandler.AutoHidePortion = height;
                // Remembered, so a later refit can tell whether the strip was changed since.
                _stripSet = edge == DockState.DockTop ? panel.DockTopPortion : panel.DockBottomPortion;
            }
            catch (Exception) { }
        }

        void IAcceptSymbolLinking.ChangeSymbol(string symbol, RowData rowData, string sourceWindow) { }

        string IAcceptSymbolLinking.CurrentSymbol() { return ""; }

        string IAcceptSymbolLinking.LinkChannel
        {
            get { return _linkChannel; }
            set { _linkChannel = value; }
        }

        bool IAcceptSymbolLinking.LinkEnabled
        {
            get { return false; }
            set { }
        }

        // --- layout saving -----------------------------------------------------

        /// <summary>
        /// Closing a docked form frees its pane but not its tab, so the empty tab has to
        /// be let go as well; safe to call for a floating one, which runs the ordinary close.
        /// </summary>
        public static void CloseWithItsTab(Form form)
        {
            if (form == null || form.IsDisposed)
                return;
            WindowDocumentDock tab = form.ParentForm as WindowDocumentDock;
            // A docked form is closed through its tab, which also removes the tab.
            if (tab != null && !tab.IsDisposed)
                tab.DockHandler.Close();
            else if (GuiEnvironment.FormLayoutClosedCode != null)
                GuiEnvironment.FormLayoutClosedCode(form);
            else
            {
                form.Close();
                form.Dispose();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Set first, so callbacks from other threads stop using the window while it closes.
            _closed = true;
            // The tab can outlive this form, so its handler is removed here.
            if (_hookedTab != null)
                _hookedTab.DockStateChanged -= OnTabDockState;
            if (_clock != null)
                _clock.Dispose();
            _view.Dispose();
            base.OnFormClosed(e);
        }

        protected override System.Windows.Media.Geometry FrameGlyph
        {
            get { return ModernIcons.Get("Mc.Icon.ChannelBar"); }
        }

        public override WindowIconCache WindowIconCache
        {
            get { return BarIcon; }
        }

        /// <summary>The small bitmap kept in the window bar for this form type.</summary>
        public static readonly WindowIconCache BarIcon = new WindowIconCache("CHANNEL_BAR");

        // --- saving and restoring the window's own state --------------------------

        public override void SaveLayout(XmlNode parent)
        {
            // A hidden sliver is saved at the size it would reopen at, not at its sliver size.
            XmlNode node = LayoutManager.SaveBase(parent, this, FORM_TYPE, _sliver && _shownBounds.HasValue ? _shownBounds.Value : ActualSize, null);
            XmlHelper.SetProperty(node, "LINK_CHANNEL", _linkChannel);
            XmlHelper.SetProperty(node, "PINNED", Pinned);
            _settings.Save(node);
        }

        /// <summary>Called by LayoutManager when this window's layout is restored.</summary>
        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            RestoreLinkChannel(description);
            // Pinned defaults to false when the layout does not hold it.
            Pinned = XmlHelper.Property(description, "PINNED", false);
            _settings = ChannelBarSettings.Load(description);
            if (_settings.Panel != ChannelPanelState.Hidden)
                _lastVisible = _settings.Panel;
            _view.Settings = _settings;
            // A floating bar saved as a sliver becomes one again.
            if (_settings.Panel == ChannelPanelState.Hidden && !IsDocked)
            {
                // Cleared so ApplyFloatingState saves the restored bounds and shrinks them,
                // instead of returning early.
                _sliver = false;
                ApplyFloatingState();
            }
            else if (_settings.Panel == ChannelPanelState.Hidden)
            {
                // In a dock, a hidden panel comes back in full.
                _settings.Panel = ChannelPanelState.Full;
                _view.Settings = _settings;
            }
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID) =>
            {
                ChannelBarWindowV2 form = new ChannelBarWindowV2();
                form.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                // Opened from the main form's menu: placed where new windows open.
                if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                {
                    // The flag is cleared so only this one restore uses the new-window position.
                    GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                    GuiEnvironment.SetWindowOpeningPosition(form, null);
                }
            });
        }

        /// <summary>The folder for the bar's own channels and its picture cache.</summary>
        public static Func<string> DataFolder { get; set; } = () =>
        {
            // A missing layout manager or a failure gives no folder; the store and caches then get
            // null.
            try { return LayoutManager.Instance() == null ? null : LayoutManager.Instance().Directory; }
            catch (Exception) { return null; }
        };

        /// <summary>
        /// Opens channels through the application's existing static hooks.
        /// </summary>
        private sealed class LiveEnvironment : IChannelEnvironment, IChannelUndoEnvironment
        {
            private readonly ChannelBarWindowV2 _window;

            public LiveEnvironment(ChannelBarWindowV2 window)
            {
                _window = window;
            }

            private static IConnectionMaster Connection
            {
                get { return GuiEnvironment.FindConnectionMaster(""); }
            }

            /// <summary>
            /// Sends a command to the server, asking up to three times when no answer comes.
            /// </summary>
            private void SendCloud(Dictionary<string, byte[]> command, Action<byte[]> onBody)
            {
                IConnectionMaster master = Connection;
                if (master == null)
                {
                    Tell("Not connected.");
                    return;
                }
                const int maxTries = 3;
                int tries = 0;
                Action send = null;
                // The same command is sent again by the reply handler, so send refers to itself.
                send = () => master.SendManager.SendMessage(command, (body, clientId) =>
                {
                    // A reply after the bar closed is dropped and not retried.
                    if (_window._closed || _window.IsDisposed)
                        return;
                    MiscHelper.BeginInvokeIfRequired(_window, (MethodInvoker)(() =>
                    {
                        if (body == null)
                        {
                            // A null body means no answer; three tries in all, then the user is
                            // told.
                            if (++tries < maxTries)
                                send();
                            else
                                Tell("Unable to load this item. (No answer from the server.)");
                            return;
                        }
                        onBody(body);
                    }));
                }, false, null, null);
                send();
            }

            public void SendCloudRequest(string code, Action<byte[]> onBody)
            {
                SendCloud(ServerConnection.TalkWithServer.CreateMessage("command", "cloud_import", "code", code), onBody);
            }

            /// <summary>
            /// Tells the cloud loader whether the next load comes from the channel bar,
            /// with the demo mode of the connection.
            /// </summary>
            public void SetCloudLoadFlags(bool loading)
            {
                LoadFromCloudRequest.loadingFromChannelBar = loading;
                // The offset is reset on every call, whether loading or not.
                LoadFromCloudRequest.yOffSet = 0;
                if (loading)
                {
                    IConnectionMaster master = Connection;
                    if (master != null)
                    {
                        Charts.InDemoMode = master.SendManager.isDemo();
                        LimitAlerts.LimitAlertsForm.inDemoMode = master.SendManager.isDemo();
                    }
                }
            }

            public void RestoreLayout(XmlNode layout, bool dockPanelMode, MainDockForm dock, bool intoDockChannel)
            {
                // Always true here, so the cleaning steps below always run.
                bool nativeV2 = true;

                Stopwatch t = Stopwatch.StartNew();
                // The bar's own place and state are kept, so a bar can be put back the
                // same way if the channel's layout leaves none in the dock.
                string place = _window.CurrentPlacement();
                // A copy is kept, since the restore can close this bar and its view.
                ChannelBarSettings keepSettings = _window._view.Settings == null ? null : _window._view.Settings.Copy();
                int keepColumns = _window._columns;
                List<string> reasons = new List<string>();
                if (nativeV2)
                {
                    // The channel's layout is cleaned, and its own bar is always left out.
                    try { reasons.AddRange(ChannelV2Windows.Clean(layout)); }
                    catch (Exception ex) { reasons.Add("the channel could not be cleaned (" + ex.GetType().Name + ": " + ex.Message + ")"); }
                    try { reasons.AddRange(ChannelV2Windows.TakeOutBars(layout)); }
                    catch (Exception ex) { reasons.Add("the channel's own bar could not be left out (" + ex.GetType().Name + ": " + ex.Message + ")"); }
                }
                // Prepare runs after the bars are taken out and before one of each kind is kept.
                LayoutV2Option.Prepare(layout, "Channel bar", nativeV2, false);
                if (nativeV2)
                {
                    // At most one window of each kind is kept.
                    try { reasons.AddRange(ChannelV2Windows.OneOfEach(layout)); }
                    catch (Exception ex) { reasons.Add("the second Holly windows could not be left out (" + ex.GetType().Name + ": " + ex.Message + ")"); }
                }
                if (reasons.Count > 0 && LayoutV2Option.LogSink != null)
                    LayoutV2Option.LogSink("Channel Bar v2 - channel as v2 windows: " + string.Join("; ", reasons));
                LayoutManager manager = LayoutManager.Instance();
                // The restore goes into this dock through the manager's focused dock.
                if (dock != null)
                    manager.DockPanelFormFocused = dock;
                long tCleanup = t.ElapsedMilliseconds;
                t.Restart();
                manager.Restore(layout, false, false, dockPanelMode, dock != null ? dock.Name : "", dock != null ? dock.Text : "", -100, intoDockChannel);
                long tRestore = t.ElapsedMilliseconds;
                t.Restart();
                string note = KeepTheBar(dock, intoDockChannel, place, keepSettings, keepColumns);
                try
                {
                    if (ChannelLauncher.TimingSink != null)
                        ChannelLauncher.TimingSink(ChannelLauncher.RestoreLine(tCleanup, tRestore, t.ElapsedMilliseconds, note));
                }
                catch (Exception) { }
            }

            /// <summary>
            /// When a channel restored into the dock leaves no channel bar there, a new bar
            /// is added with the old one's settings and put back where it was.
            /// </summary>
            private static string KeepTheBar(MainDockForm dock, bool intoDockChannel, string place, ChannelBarSettings keep, int columns)
            {
                try
                {
                    // Only a restore into a dock that has no channel bar afterwards gets a new
                    // bar.
                    if (!intoDockChannel || dock == null || dock.IsDisposed || dock.ContainsChannelBarForm())
                        return null;
                    Stopwatch tBar = Stopwatch.StartNew();
                    ChannelBarWindowV2 bar = new ChannelBarWindowV2();
                    if (keep != null)
                    {
                        // Set directly rather than through OnSettingsChanged, while the
                        // window is still being created.
                        if (keep.Panel == ChannelPanelState.Hidden)
                            keep.Panel = ChannelPanelState.Full;
                        bar._settings = keep;
                        bar._lastVisible = keep.Panel;
                        bar._view.Settings = keep;
                    }
                    // At least one column, even if the kept count is zero.
                    bar._columns = Math.Max(1, columns);
                    long tBarCreate = tBar.ElapsedMilliseconds;
                    tBar.Restart();
                    LayoutManager.Instance().DockPanelFormFocused = dock;
                    LayoutManager.AddFormToDockPanelForm(bar, bar.Text, dock.Name, dock.Text, "");
                    long tBarAdd = tBar.ElapsedMilliseconds;
                    tBar.Restart();
                    // Put back only after the bar is in the dock, since the placement works
                    // through its tab.
                    bar.PutBackAt(place);
                    return ChannelLauncher.NewBarNote(tBarCreate, tBarAdd, bar._firstListMs, tBar.ElapsedMilliseconds);
                }
                catch (Exception) { return null; }
            }

            /// <summary>Whether the layout holds a dock.</summary>
            public bool ContainsDock(XmlNode layout)
            {
                return LayoutManager.Instance().ContainsDockPanelForm(layout);
            }

            /// <summary>Saves only the forms given.</summary>
            public XmlDocument SaveForms(IList<Form> forms)
            {
                return LayoutManager.Instance().SaveSome(false, forms.ToList());
            }

            public IList<Form> OpenForms()
            {
                return Application.OpenForms.Cast<Form>().Where(f => !f.IsDisposed).ToList();
            }

            public void CloseForm(Form form)
            {
                CloseWithItsTab(form);
            }

            /// <summary>Opens a web page in the default browser.</summary>
            public void OpenBrowser(string url)
            {
                try
                {
                    // Only absolute http or https addresses are opened; anything else gets a
                    // message instead.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                        || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                    {
                        Tell("The page could not be opened.");
                        return;
                    }
                    Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                }
                catch (Exception)
                {
                    Tell("The page could not be opened.");
                }
            }

            /// <summary>A failure to record the use is ignored.</summary>
            public void RecordUseCase(string useCase)
            {
                try
                {
                    IConnectionMaster master = Connection;
                    if (master != null)
                        GuiEnvironment.RecordUseCase(useCase, master.SendManager);
                }
                catch (Exception) { }
            }

            public bool AllowCloud(string code)
            {
                // With no hook set, every cloud link is allowed.
                if (GuiEnvironment.BeforeCloudLinkOpened == null) return true;
                bool allow = true;
                GuiEnvironment.BeforeCloudLinkOpened(code, ref allow);
                return allow;
            }

            public void Tell(string message)
            {
                MessageBox.Show(message, "Load from Cloud");
            }

        }
    }
}
