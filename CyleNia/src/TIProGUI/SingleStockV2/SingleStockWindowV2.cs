/*
 * Hosts a single-symbol market view inside a dockable form and connects that view to the rest of
 * the application. The constructor wires the view's events for name changes, committed symbols,
 * commands, and link and dock choices. The window answers each one by updating its title, sending
 * the symbol to linked windows, or running a command. The current symbol and the
 * outside-market-hours flag live both here and in the view, and SetNewSymbol sets them in both
 * places at once. New windows come from OpenNewSingleStockWindow, which seeds them from a default
 * file, or from the restore rule that RegisterLayout adds; SaveLayout writes the keys that both
 * paths read back.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.IdeaSurfV2;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.TopListV2;
using CyleNia.XML;
using CyleNia.Logging;

namespace CyleNia.TIProGUI.SingleStockV2
{
    // The single-symbol window: one symbol, one window, with the view hosted over the whole client area.
    // The window commands are configuration, outside market hours, symbol linking, docking, duplicating,
    // pinning and saving the window to a file or as the default for new windows.
    //
    // DockableWindowV2 brings the hosting frame and the floating and dock-mode lifecycle.
    public sealed class SingleStockWindowV2 : DockableWindowV2, IDemoMode, IAcceptSymbolLinking, ISupportLimitedMode, IWindowTheme
    {
        // The form type this window saves under.
        private const string FORM_TYPE = "SINGLE_STOCK_WINDOW_V2";

        // An older form type that is still restored as this window.
        private const string PREVIEW_FORM_TYPE = "NEXTGEN_SINGLE_STOCK_WINDOW";

        // The file Save As Default writes and new windows read their defaults from.
        public const string DefaultFileName = "DEFAULT_SINGLE_STOCK_V2.WTI";

        // The "don't link" choice shown after the channel colours.
        public const string OffChannel = "Off (don't link)";

        /// <summary>
        /// One icon cache shared by every instance; the WindowIconCache override returns it.
        /// </summary>
        private static readonly WindowIconCache SingleStockIcon = new WindowIconCache("SINGLE_SYMBOL_WINDOW");

        /// <summary>
        /// The hosted view, which holds the symbol, config, theme and layout state that SaveLayout
        /// reads; it is assigned only in the constructor, and a failure there rethrows, so a
        /// constructed window always has one.
        /// </summary>
        private readonly SingleStockV2View _view;
        private readonly ElementHost _host;
        /// <summary>
        /// The phrase nodes under SINGLE_SYMBOL_WINDOW/PHRASES, which supply SaveAs with its file
        /// filter and file-name prefix.
        /// </summary>
        private readonly List<XmlNode> _phrases;
        /// <summary>
        /// Appended to the title in demo mode; it falls back to "***" when the phrase is missing.
        /// </summary>
        private readonly string _demoDisclaimer;
        /// <summary>
        /// Captured once from the unnamed connection master and used for use-case recording in the
        /// command and picker handlers.
        /// </summary>
        private readonly ISendManager _sendManager;

        /// <summary>
        /// Null until the first Save As; after that it holds the file name only, with no directory,
        /// and is offered as the next suggested name.
        /// </summary>
        private string _fileNameSaved;
        private bool _limitedMode;
        /// <summary>
        /// Set by SetNewSymbol, flipped by the "omh" command, saved in SaveLayout and written into
        /// the strategy by Configure.
        /// </summary>
        private bool _outsideMarketHours;

        // Symbol linking: whether this window sends its symbol out and takes in the symbols of windows linked to
        // it on the same channel.
        private bool _symbolLinkingEnabled = true;
        /// <summary>
        /// Trimmed and upper-cased when set through SetNewSymbol or ChangeSymbol; OnSymbolCommitted
        /// stores the view's symbol as given.
        /// </summary>
        private string _currentSymbol = "";
        /// <summary>
        /// Kept so that OnDemoModeChanged can rebuild the title without the view.
        /// </summary>
        private string _windowName = "";

        public SingleStockWindowV2()
        {
            Name = "SingleStockWindowV2";
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimum;
            Text = "Single Stock";
            // A snapshot of the environment's limited mode; after this only the LimitedMode setter
            // changes it.
            _limitedMode = GuiEnvironment.LimitedMode;
            _demoDisclaimer = XmlHelper.PropertyForCulture(
                XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES"),
                    "DEMO_DISCLAIMER"),
                "TEXT", "***");
            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig,
                "SINGLE_SYMBOL_WINDOW"), "PHRASES");
            // Used only for the config-less setup below; the send manager comes from the unnamed
            // master.
            _sendManager = GuiEnvironment.FindConnectionMaster("").SendManager;

            try
            {
                // A failure building the view is logged before it propagates.
                _view = new SingleStockV2View();
                // The view's events are wired before Initialize, so anything the view raises while
                // it initializes already reaches this window.
                _view.WindowNameChanged += OnWindowNameChanged;
                _view.SymbolCommitted += OnSymbolCommitted;
                _view.PopOutRelatedRequested += OnPopOutRelated;
                _view.LinkIndicatorClicked += (s, e) => ShowLinkPicker();
                _view.ActionRequested += OnAction;
                // Each time the More menu opens, the view is handed the current
                // outside-market-hours and pinned values, so the menu reflects toggles made since
                // it last opened.
                _view.MoreOpening += () =>
                {
                    _view.SetMoreState(_outsideMarketHours, Pinned);
                };
                _view.LinkChosen += OnLinkChosen;
                _view.LinkManageRequested += ManageLinkChannels;
                _view.DockChosen += OnDockChosen;
                // A static event, so the delegate keeps this window reachable until OnFormClosed
                // removes it.
                SurfedWindows.ChipChanged += OnSurfChipChanged;
                _view.Initialize(GuiEnvironment.FindConnectionMaster(""));
                // The form's background is read only after Initialize, then kept in step with the
                // view through ColorsChanged.
                BackColor = _view.BackgroundColor;
                _view.ColorsChanged += () => { BackColor = _view.BackgroundColor; };
                // The view is wrapped by the base frame, and the returned host is what gets added
                // to the form's controls.
                _host = HostInFrame(_view);
                Controls.Add(_host);
            }
            catch (Exception e)
            {
                SupportUploadLogger.Log("SingleStockWindowV2 — the view could not be made: " + e);
                TILogger.Error("SingleStockV2View construction failed: " + e, e);
                // A bare throw rethrows with the original stack, so callers of new
                // SingleStockWindowV2() see the real failure.
                throw;
            }

            WindowIconCache.SetIcon(this, false);
            // Runs after _view is assigned, so the indicator colour actually reaches the view.
            RefreshLinkIndicator();
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
        }

        /// <summary>
        /// The unscaled client size; the constructor sets ClientSize from ScaledDefaultClientSize.
        /// </summary>
        protected override Size DefaultClientSize => new Size(547, 560);
        protected override Size FloatingMinimum => new Size(260, 180);
        /// <summary>
        /// Changing the channel through this property repaints the indicator at once.
        /// </summary>
        protected override string LinkChannel { get => _linkChannel; set { _linkChannel = value; RefreshLinkIndicator(); } }
        /// <summary>
        /// A field initializer, so the channel is already the default by the time the constructor
        /// body calls RefreshLinkIndicator.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        protected override string LinkIconPrefix => "S";
        protected override System.Windows.Media.Geometry FrameGlyph => ModernIcons.Get("Mc.Icon.SingleStock");

        public override WindowIconCache WindowIconCache => SingleStockIcon;

        /// <summary>
        /// Only these handlers are removed here before the view is shut down.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribe from the view, then shut it down.
            try { _view.WindowNameChanged -= OnWindowNameChanged; _view.SymbolCommitted -= OnSymbolCommitted; _view.PopOutRelatedRequested -= OnPopOutRelated; SurfedWindows.ChipChanged -= OnSurfChipChanged; _view.Shutdown(); }
            catch (Exception ex) { TILogger.Error("SingleStockWindowV2 close: " + ex.Message, ex); }
            // Errors above are logged and swallowed, so the base close logic still runs.
            base.OnFormClosed(e);
        }

        // ------------------------------------------------------------- opening

        // Opens a new window, seeded from the saved default file when there is one, otherwise from the
        // configured default.
        public static void OpenNewSingleStockWindow(string initialSymbol, Form parentForm,
            bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "",
            string dockPanelID = "")
        {
            // Looked up again because this static method has no instance _phrases.
            List<XmlNode> phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "PHRASES");

            // The user's own default file wins over the shared one.
            var layoutManager = LayoutManager.Instance();
            // The per-user default file, which SaveAsDefault writes.
            string defaultFile = layoutManager.Directory + @"\" + DefaultFileName;
            // The shared default file, read only when the per-user file does not exist.
            string sharedDefaultFile = ProductIdentity.Current.SharedDefaultsRoot + @"\"
                + GuiEnvironment.AppNameInternal + @"\" + DefaultFileName;
            string config = XmlHelper.Property(XmlHelper.Node(phrases, "NEW_SINGLE_STOCK_WINDOW_DEFAULT"),
                "TEXT", "");
            // A blank configured phrase falls back to the built-in top-list config string below.
            if (string.IsNullOrWhiteSpace(config))
                config = "form=1&sort=MaxFCP&count=100&show0=D_Symbol&show1=UpJan1P&show2=R60M"
                    + "&show3=U20DP&show4=RD&show5=MCap&show6=R5D&show7=ShortG&show8=RY&show9=SFloat"
                    + "&show10=Cash&show11=EPS&show12=Debt&show13=EarningD&show14=Revenue"
                    + "&show15=STH&show16=QRevG&show17=STP&show18=&col_ver=1&X_NYSE=on&X_ARCA=on&X_AMEX=on"
                    + "&XN=on&X_OTC=on&X_PINK=on&X_CAT=on&X_CAV=on&XX=on&EntireUniverse=3"
                    + "&SingleSymbol=SPY&WN=SPY";

            // The per-user file is checked first; the shared file is read only when the per-user
            // file is missing, not when it fails to parse.
            XmlNode defaultNode = null;
            if (File.Exists(defaultFile)) defaultNode = layoutManager.GetXmlFromFile(defaultFile);
            else if (File.Exists(sharedDefaultFile)) defaultNode = layoutManager.GetXmlFromFile(sharedDefaultFile);

            // The window is built before the defaults are applied, and the constructor has made
            // _view, so the view's setters below can be called.
            var window = new SingleStockWindowV2();
            bool outsideMarketHours = false;
            if (defaultNode is XmlNode)
            {
                // Of the keys SaveLayout writes, this path does not read ACTIVE_TAB,
                // SYMBOL_LINKING_ENABLED, PINNED or the link channel, so a new window keeps its
                // constructor values for those.
                var saved = XmlHelper.Node(defaultNode, "WINDOW");
                // A CONFIG value in the default file overrides the phrase or built-in config;
                // without one, the earlier value stays.
                config = XmlHelper.Property(saved, "CONFIG", config);
                // Only a null caller symbol is replaced by the saved one. For example, "" keeps ""
                // here and then hits the built-in fallback symbol at the SetNewSymbol call.
                if (initialSymbol is null)
                    initialSymbol = XmlHelper.Property(saved, "SYMBOL", null);
                // Compared with true, so a missing or non-true value leaves outside market hours
                // off.
                outsideMarketHours = XmlHelper.PropertyBool(saved, "OUTSIDE_MARKET_HOURS") == true;
                window._view.SetOwnTheme(XmlHelper.Property(saved, "OWN_THEME", null),
                    XmlHelper.Property(saved, "OWN_ACCENT", null));
                window._view.RestoreDockArrangement(saved);
                // Only "Docked", in any letter case, selects the docked layout; any other text, or
                // a missing key, gives Tabbed.
                window._view.LayoutMode = string.Equals(XmlHelper.Property(saved, "STUDIO_LAYOUT", "Tabbed"),
                    "Docked", StringComparison.OrdinalIgnoreCase) ? SingleStockLayoutMode.Docked : SingleStockLayoutMode.Tabbed;
                SingleStockDensity restoredDensity;
                // The name is parsed ignoring case, and text that does not parse falls back to
                // Compressed.
                if (!Enum.TryParse(XmlHelper.Property(saved, "STUDIO_DENSITY", SingleStockDensity.Compressed.ToString()), true, out restoredDensity))
                    restoredDensity = SingleStockDensity.Compressed;
                window._view.Density = restoredDensity;
                // The detail columns default to 2, with automatic columns off.
                window._view.SetDetailColumns(XmlHelper.Property(saved, "STUDIO_COLUMNS", 2), XmlHelper.Property(saved, "STUDIO_COLUMNS_AUTO", false));
                // In dock panel mode the saved base size is not applied.
                if (!dockPanelMode)
                {
                    // Restore the saved base size.
                    var base2 = XmlHelper.Node(saved, "BASE");
                    // Width and height are taken independently; a missing BASE node or a value of
                    // 0 or less keeps the constructor's size for that dimension.
                    int wW = base2 == null ? 0 : XmlHelper.Property(base2, "Width", 0);
                    int wH = base2 == null ? 0 : XmlHelper.Property(base2, "Height", 0);
                    if (wW > 0) window.Width = wW;
                    if (wH > 0) window.Height = wH;
                }
            }

            // A docked window is kept hidden and handed to the dock panel form; a floating one is
            // shown directly.
            if (dockPanelMode)
            {
                window.Visible = false;
                LayoutManager.AddFormToDockPanelForm(window, window.Name, mainDockPanelName,
                    mainDockPanelTitle, dockPanelID);
            }
            else
            {
                window.Show();
            }

            // The symbol and config are applied after the window is shown or docked; a blank
            // symbol uses the built-in fallback.
            window.SetNewSymbol(string.IsNullOrWhiteSpace(initialSymbol) ? "SPY" : initialSymbol,
                config, outsideMarketHours);

            // Only floating windows are placed relative to the parent form.
            if (!dockPanelMode) GuiEnvironment.SetWindowOpeningPosition(window, parentForm);
        }

        public static void RegisterLayout()
        {
            // The restore delegate resolves the connection master named in CONNECTION; if none is
            // found, nothing is created.
            RestoreLayout restore = (description, ignorePosition, cascadePosition, dockPanelMode,
                mainDockPanelName, mainDockPanelTitle, dockPanelID) =>
            {
                var master = GuiEnvironment.FindConnectionMaster(
                    XmlHelper.Property(description, "CONNECTION", ""));
                if (master is null) return;
                var window = new SingleStockWindowV2();
                window.Restore(description, ignorePosition, cascadePosition, dockPanelMode,
                    mainDockPanelName, mainDockPanelTitle, dockPanelID);
                // Assigned after Restore has finished.
                window.RestoredLayout = description; // kept for later use of the saved layout
            };
            // Both form types share one delegate, so layouts saved under the older type open as
            // this window; SaveLayout always writes FORM_TYPE.
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, restore);
            LayoutManager.Instance().AddRestoreRule(PREVIEW_FORM_TYPE, restore);
        }

        // Sets the symbol, the configuration and outside market hours together.
        public void SetNewSymbol(string symbol, string config, bool outsideMarketHours)
        {
            // A null symbol becomes ""; for example " abc " becomes "ABC".
            _currentSymbol = (symbol ?? "").Trim().ToUpperInvariant();
            _outsideMarketHours = outsideMarketHours;
            // The view receives the normalized symbol, and a null config is passed as "".
            _view.SetSymbolAndConfig(_currentSymbol, config ?? "", _outsideMarketHours);
        }

        // ------------------------------------------------------------- view requests

        private void OnWindowNameChanged(string name)
        {
            // The name is stored before the title is built, so OnDemoModeChanged can reapply it
            // later.
            _windowName = name;
            // Demo status is checked on every call, so calling OnDemoModeChanged after the login
            // state changes adds or removes the disclaimer.
            Text = GuiEnvironment.FindConnectionMaster("").LoginManager.IsDemo
                ? name + _demoDisclaimer
                : name;
        }

        private void OnSymbolCommitted(string symbol)
        {
            // The symbol is stored as the view gives it, then sent to linked windows only while
            // linking is on.
            _currentSymbol = symbol;
            if (_symbolLinkingEnabled) SendToExternalLinking();
        }

        // Opens a top list on the given configuration, docked or beside this window.
        private void OnPopOutRelated(string config)
        {
            try
            {
                // The top list uses the unnamed connection master and the config that the view
                // passed in.
                var topList = new TopListWindowV2(GuiEnvironment.FindConnectionMaster(""), config);
                // The global setting decides whether the top list is docked into the main dock
                // form or opened as a floating window placed beside this one.
                if (GuiEnvironment.openInDockWindow)
                {
                    topList.DockOnOpening("MainDockForm", "CyleNia Pro Dock");
                }
                else
                {
                    GuiEnvironment.SetWindowOpeningPosition(topList, this);
                    topList.Show();
                }
            }
            catch (Exception e)
            {
                // Failures are only logged; the user gets no toast.
                TILogger.Error("SingleStockWindowV2 Pop Out failed: " + e, e);
            }
        }

        // ------------------------------------------------------------- symbol linking

        // Records the use and sends the current symbol, with its exchange from the symbol details cache, to
        // the windows linked on this window's channel.
        private void SendToExternalLinking()
        {
            // Nothing is recorded or sent while linking is off or the symbol is empty.
            if (!_symbolLinkingEnabled || string.IsNullOrEmpty(_currentSymbol)) return;
            GuiEnvironment.RecordExternalLinkingUseCase(_currentSymbol, "SS", GuiEnvironment.FindConnectionMaster("").SendManager);

            string exchange = "";
            // The cache may return null, which is checked; in that case the exchange is sent as
            // "".
            SymbolDetailsCacheManager.Info info = GuiEnvironment.FindConnectionMaster("").SymbolDetailsCacheManager.Request(_currentSymbol);
            if (info is not null)
            {
                exchange = info.Exchange;
            }

            // The symbol goes out on this window's channel, tagged with this window's dock ID.
            GuiEnvironment.sendSymbolToExternalConnector(_currentSymbol, exchange, "", this, null, false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(this));
        }

        // A symbol arriving from a linked window. The window takes it only while linking is on; the symbol is
        // trimmed and upper-cased.
        public void ChangeSymbol(string symbol, RowData rowData, string sourceWindow)
        {
            try
            {
                // A symbol that is ignored because linking is off or the symbol is blank returns
                // quietly, with no error.
                if (!_symbolLinkingEnabled || string.IsNullOrWhiteSpace(symbol)) return;
                _currentSymbol = symbol.Trim().ToUpperInvariant();
                // Only the symbol changes; the config is left as it is, and SendToExternalLinking
                // is not called, so an incoming symbol is not sent back out from here.
                _view.SetSymbol(_currentSymbol);
                // Shows which window the symbol came from.
                if (!string.IsNullOrWhiteSpace(sourceWindow))
                    _view.ShowSurfedFrom(sourceWindow);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a bad incoming symbol never propagates to
                // the sending window.
                TILogger.Error("SingleStockWindowV2.ChangeSymbol: " + e.Message, e);
            }
        }

        // The surf chip changed: clear this window's "surfed from" line, on the window's own thread.
        private void OnSurfChipChanged()
        {
            // A closing or disposed window does nothing, in case the static event fires during
            // teardown.
            if (IsDisposed || Disposing) return;
            // When called from another thread, the clear is queued to the UI thread with
            // BeginInvoke, which does not wait for it.
            if (InvokeRequired) { BeginInvoke(new Action(_view.ClearSurfedFrom)); return; }
            _view.ClearSurfedFrom();
        }

        public string CurrentSymbol()
        {
            return _currentSymbol;
        }

        // ------------------------------------------------ IAcceptSymbolLinking

        string IAcceptSymbolLinking.LinkChannel
        {
            // This reads the same field as the protected LinkChannel property; the setter goes
            // through ApplyLinkChannel instead.
            get => _linkChannel;
            set => ApplyLinkChannel(value);
        }

        // Turning linking on or off refreshes the indicator and the frame icon.
        public bool LinkEnabled
        {
            get => _symbolLinkingEnabled;
            // The flag is set before the refresh calls, so both of them see the new value.
            set { _symbolLinkingEnabled = value; RefreshLinkIndicator(); RefreshFrameIcon(); }
        }

        // The channel's colour square; gray when the window doesn't link.
        private void RefreshLinkIndicator()
        {
            // Gray when off or for a channel without a known colour.
            Color color;
            // For example, with linking on but a channel name that is not in
            // SymbolLinkChannels.Channels, TryGetValue fails and the square is gray.
            if (!_symbolLinkingEnabled || !SymbolLinkChannels.Channels.TryGetValue(_linkChannel, out color))
                color = Color.Gray;
            // The null-conditional call covers the case where this runs before the constructor has
            // assigned _view.
            _view?.SetLinkChannelIndicator(_symbolLinkingEnabled, _linkChannel, color);
        }

        public bool LimitedMode
        {
            get => _limitedMode;
            // Only the field read by OnAction changes; no UI is refreshed.
            set => _limitedMode = value;
        }

        // Reapplies the title with or without the demo disclaimer.
        public void OnDemoModeChanged()
        {
            OnWindowNameChanged(_windowName);
        }

        // The layout node the window was restored from.
        public XmlNode RestoredLayout { get; set; }

        // Hooks run before and during SaveLayout.
        public Action<Form> PreSaveLayoutCode { get; set; }
        /// <summary>
        /// SaveLayoutCode receives the node that SaveBase created; PreSaveLayoutCode receives only
        /// the form, before that node exists.
        /// </summary>
        public Action<Form, XmlNode> SaveLayoutCode { get; set; }

        // The window's own theme, held by the view.
        string IWindowTheme.ThemeName => _view.OwnThemeName;
        /// <summary>
        /// Theme state is read live from the view; nothing is cached here.
        /// </summary>
        Color? IWindowTheme.AccentColor => _view.OwnAccentColor;
        event EventHandler IWindowTheme.ThemeChanged
        {
            // Handlers are attached to the view's event directly, so the sender they see is
            // whatever the view passes.
            add => _view.OwnThemeChanged += value;
            remove => _view.OwnThemeChanged -= value;
        }

        // ------------------------------------------------------------- save / restore

        public override void SaveLayout(XmlNode parent)
        {
            PreSaveLayoutCode?.Invoke(this);
            // Saved with ActualSize under FORM_TYPE, whichever form type this window was restored
            // from.
            var node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize);
            // The host's layout code first, so its keys can't clobber the window's own.
            SaveLayoutCode?.Invoke(this, node);

            // CONFIG is written only when it is non-blank; Restore then falls back to the
            // configured default.
            if (!string.IsNullOrWhiteSpace(_view.CurrentConfig))
                XmlHelper.SetProperty(node, "CONFIG", _view.CurrentConfig);
            // The symbol is taken from the view, not from _currentSymbol.
            XmlHelper.SetProperty(node, "SYMBOL", _view.CurrentSymbol);
            XmlHelper.SetProperty(node, "OUTSIDE_MARKET_HOURS", _outsideMarketHours);
            XmlHelper.SetProperty(node, "ACTIVE_TAB", _view.SelectedTabIndex);
            // The theme and accent keys are omitted when null, and Restore then passes null back
            // to SetOwnTheme.
            if (_view.OwnThemeName is not null)
                XmlHelper.SetProperty(node, "OWN_THEME", _view.OwnThemeName);
            if (_view.OwnAccentName is not null)
                XmlHelper.SetProperty(node, "OWN_ACCENT", _view.OwnAccentName);
            XmlHelper.SetProperty(node, "STUDIO_LAYOUT", _view.LayoutMode.ToString());
            _view.SaveDockArrangement(node);
            XmlHelper.SetProperty(node, "STUDIO_DENSITY", _view.Density.ToString());
            XmlHelper.SetProperty(node, "STUDIO_COLUMNS", _view.DetailColumnsChoice);
            XmlHelper.SetProperty(node, "STUDIO_COLUMNS_AUTO", _view.DetailColumnsAuto);
            // Restore treats a missing SYMBOL_LINKING_ENABLED key as false.
            XmlHelper.SetProperty(node, "SYMBOL_LINKING_ENABLED", _symbolLinkingEnabled);
            XmlHelper.SetProperty(node, "PINNED", Pinned);
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition,
            bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "",
            string dockPanelID = "")
        {
            // The config starts as the configured default, a description's CONFIG overrides it,
            // and a blank result falls back to the default again. For example, a layout without
            // CONFIG ends up with the configured default.
            string config = XmlHelper.Property(
                XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"),
                    "NEW_SINGLE_STOCK_WINDOW_DEFAULT"),
                "TEXT", "");
            config = XmlHelper.Property(description, "CONFIG", config);
            if (string.IsNullOrWhiteSpace(config)) config = XmlHelper.Property(
                XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"),
                    "NEW_SINGLE_STOCK_WINDOW_DEFAULT"),
                "TEXT", "");
            // A missing symbol stays null here and becomes the built-in fallback in the
            // SetNewSymbol call.
            string symbol = XmlHelper.Property(description, "SYMBOL", null);
            bool outsideMarketHours = XmlHelper.PropertyBool(description, "OUTSIDE_MARKET_HOURS") == true;

            // Position, size and docking are restored before any view state.
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode,
                mainDockPanelName, mainDockPanelTitle, dockPanelID);

            _view.SetOwnTheme(XmlHelper.Property(description, "OWN_THEME", null),
                XmlHelper.Property(description, "OWN_ACCENT", null));
            _view.RestoreDockArrangement(description);
            _view.LayoutMode = string.Equals(XmlHelper.Property(description, "STUDIO_LAYOUT", "Tabbed"),
                "Docked", StringComparison.OrdinalIgnoreCase) ? SingleStockLayoutMode.Docked : SingleStockLayoutMode.Tabbed;
            SingleStockDensity restoredDensity;
            if (!Enum.TryParse(XmlHelper.Property(description, "STUDIO_DENSITY", SingleStockDensity.Compressed.ToString()), true, out restoredDensity))
                restoredDensity = SingleStockDensity.Compressed;
            _view.Density = restoredDensity;
            _view.SetDetailColumns(XmlHelper.Property(description, "STUDIO_COLUMNS", 2), XmlHelper.Property(description, "STUDIO_COLUMNS_AUTO", false));
            // The symbol and config are applied after the theme, layout, density and columns have
            // been set on the view.
            SetNewSymbol(string.IsNullOrWhiteSpace(symbol) ? "SPY" : symbol, config, outsideMarketHours);
            // Symbol linking off unless the saved layout turned it on.
            _symbolLinkingEnabled = XmlHelper.Property(description, "SYMBOL_LINKING_ENABLED", false);
            // The field was set directly rather than through LinkEnabled, so the indicator is
            // refreshed explicitly here.
            RefreshLinkIndicator();
            RestoreLinkChannel(description);
            Pinned = XmlHelper.Property(description, "PINNED", false);
            // The tab index is applied last, after SetNewSymbol; a missing key selects tab 0.
            _view.SelectedTabIndex = XmlHelper.Property(description, "ACTIVE_TAB", 0);
        }

        // ------------------------------------------------------------- commands

        // Every command except link and dock is refused in limited mode.
        private void OnAction(string action)
        {
            // The use case is recorded before the limited-mode check, so refused commands are
            // recorded too.
            GuiEnvironment.RecordUseCase("SingleStock2.Action." + action, _sendManager);

            // For example, "configure" in limited mode only shows the toast, while "link" and
            // "dock" go on to the switch.
            if (_limitedMode && action != "link" && action != "dock")
            {
                _view.ShowToast("Not available in limited mode.");
                return;
            }

            try
            {
                // An unknown action matches no case and does nothing.
                switch (action)
                {
                case "configure":
                    Configure();
                    break;
                case "omh":
                    // Only the view's flag is updated here; the config string is not rebuilt, and
                    // Configure writes the flag into the strategy the next time it runs.
                    _outsideMarketHours = !_outsideMarketHours;
                    _view.OutsideMarketHours = _outsideMarketHours;
                    break;
                case "link":
                    ShowLinkPicker();
                    break;
                case "dock":
                    string dockHeader; IReadOnlyList<DockMenuItem> dockItems;
                    // The dock header and menu items come from the base class and are handed
                    // straight to the view's picker.
                    BuildDockChoices(out dockHeader, out dockItems);
                    _view.ShowDockPicker(dockHeader, dockItems);
                    break;
                case "duplicate":
                    // Always a floating duplicate.
                    LayoutManager.Instance().Duplicate(this, false, "", "", "");
                    break;
                case "pinned":
                    // Pinned is read back by MoreOpening and SaveLayout.
                    Pinned = !Pinned;
                    break;
                case "cloud":
                    SaveToCloud.DoIt(_sendManager, this, false);
                    break;
                case "saveas":
                    SaveAs();
                    break;
                case "savedefault":
                    SaveAsDefault();
                    break;
                }
            }
            catch (Exception e)
            {
                // Any exception from a command becomes a toast naming the action, for example
                // "Could not saveas: " followed by the message.
                _view.ShowToast("Could not " + action + ": " + e.Message);
            }
        }

        // The link picker: the channel choices, then "don't link". While linking is off no channel is shown
        // as chosen and the header says linking is off.
        private void ShowLinkPicker()
        {
            string header; IReadOnlyList<LinkChannelChoice> choices;
            // The header and the channel choices come from the base class.
            BuildLinkChoices(out header, out choices);

            var options = new List<LinkChannelChoice>();
            // While linking is off, each channel is copied with its final flag false, so none is
            // marked as chosen; while linking is on, the choices pass through unchanged.
            foreach (var choice in choices) options.Add(_symbolLinkingEnabled ? choice : new LinkChannelChoice(choice.Channel, choice.Detail, choice.Color, false));
            // The "don't link" entry is marked as chosen exactly when linking is off.
            options.Add(new LinkChannelChoice(OffChannel,
                "This window neither sends symbols nor takes them", Color.Gray, !_symbolLinkingEnabled));

            _view.ShowLinkPicker(_symbolLinkingEnabled ? header
                : "Symbol linking is off: this window neither sends symbols nor takes them.", options);
        }

        // The picker's choice: "don't link" turns linking off; a channel turns it on and applies the channel.
        private void OnLinkChosen(LinkChannelChoice choice)
        {
            GuiEnvironment.RecordUseCase("SingleStock2.Link", _sendManager);
            // Turning linking off leaves the stored channel as it was.
            if (choice.Channel == OffChannel) { LinkEnabled = false; return; }
            LinkEnabled = true;
            // The channel is applied only after linking has been turned on.
            ApplyLinkChoice(choice);
        }

        private void OnDockChosen(DockMenuItem item)
        {
            GuiEnvironment.RecordUseCase("SingleStock2.Dock." + item.Action, _sendManager);
            // Dock failures become a toast; the use case has already been recorded.
            try { ApplyDockChoice(item); }
            catch (Exception e) { _view.ShowToast("Could not dock: " + e.Message); }
        }

        // Configure: the shared configuration window, seeded with the current config. On Ok the new config is
        // pinned to this window's symbol and outside-market-hours setting and applied.
        private void Configure()
        {
            // The shared top-list configuration window on the unnamed connection master, in its
            // single-stock form.
            var wrapper = ConfigWindowWrapper.DefaultFactory(ConfigurationType.TOP_LISTS, GuiEnvironment.FindConnectionMaster(""));
            wrapper.InitialConfig = _view.CurrentConfig;
            wrapper.AllowOkayImmediately = true;
            wrapper.IsSingleStock = true;
            wrapper.ShowIt();
            // Cancelling leaves the view's config untouched.
            if (wrapper.Canceled) return;
            // Any exception from here on reaches OnAction's catch and is shown as a toast.
            var strategy = (TopListStrategy)wrapper.Strategy;
            strategy.SingleSymbol = _view.CurrentSymbol;
            // The symbol from the view and the window's outside-market-hours flag override
            // whatever the dialog returned.
            strategy.SymbolListDisposition = SymbolListDisposition.ONLY_DISPLAY_SYMBOLS_GIVEN_TO_TI_PRO;
            strategy.OutsideMarketHours = _outsideMarketHours;
            // The rebuilt config string replaces the view's config.
            _view.SetConfig(strategy.MakeConfigString());
        }

        // Save As: writes this window to a .WTI file the user chooses.
        private void SaveAs()
        {
            var layoutManager = LayoutManager.Instance();
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                // The initial directory is set only when the layout directory is known; otherwise
                // the dialog keeps its own default.
                if (layoutManager.Directory is not null) dialog.InitialDirectory = layoutManager.Directory;
                dialog.Filter = XmlHelper.PropertyForCulture(
                    XmlHelper.Node(_phrases, "WINDOW_FILTER"), "TEXT", "Window files (*.WTI)|*.WTI");
                dialog.DefaultExt = "WTI";
                // The suggested name is the last saved name, or else the phrase prefix plus the
                // view's symbol; for example, a blank prefix and symbol ABC give "ABC".
                dialog.FileName = FileNameMethod.QuoteFileName(_fileNameSaved
                    ?? (XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FILE_PREFIX"), "TEXT", "") + _view.CurrentSymbol));
                // Cancelling the dialog writes nothing and keeps the previous suggested name.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                layoutManager.SaveOne(this, dialog.FileName);
                // Only the file name is kept, so the next dialog suggests that name and starts
                // again in the layout directory.
                _fileNameSaved = Path.GetFileName(dialog.FileName);
                _view.ShowToast("Saved " + _fileNameSaved);
            }
        }

        private void SaveAsDefault()
        {
            var layoutManager = LayoutManager.Instance();
            if (layoutManager.Directory is null) return; // no data directory yet — nothing to write into

            // This writes the per-user default file that OpenNewSingleStockWindow checks first, so
            // new windows pick up this window's saved settings.
            layoutManager.SaveOne(this, Path.Combine(layoutManager.Directory, DefaultFileName));
            _view.ShowToast("Saved as the default for new Single Stock windows v2");
        }
    }
}
