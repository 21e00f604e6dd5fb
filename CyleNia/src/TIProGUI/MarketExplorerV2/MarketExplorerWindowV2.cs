using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.PerformanceMonitorV2;
using CyleNia.TIProGUI.ToolbarV2;
using CyleNia.XML;
using IO = System.IO;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    /// <summary>
    /// Market Explorer Windows, rebuilt on the alert plate.
    ///
    /// It reuses the Alert 2 <see cref="AlertWindowV2View"/> for its rail, status bar and dock machinery and shows the
    /// server's rows in its grid. Choosing a window subscribes to the server, and the rows arrive in the order the server
    /// sends them.
    /// </summary>
    public sealed class MarketExplorerWindowV2 : DockableWindowV2, IGrid, ISaveClassicLayout, IPerformanceCounted, IThreeDWindow
    {
        public const string FORM_TYPE = "MARKET_EXPLORER_WINDOW_V2";
        // Holds the classic form's own name, so a layout saved in the classic shape restores as a classic window.
        public const string ClassicFormType = "MARKET_EXPLORER_FORM";
        public const string DefaultFileName = "DEFAULT_MARKET_EXPLORER_V2.WTI";
        private const string ColumnOrderProperty = "COLUMN_ORDER";

        private static readonly WindowIconCache MarketExplorerIcon = new WindowIconCache("MARKET_EXPLORER_FORM");

        private readonly IConnectionMaster _connectionMaster;
        private readonly AlertWindowV2View _view;
        private readonly MeCellFormatter _formatter;
        private bool _catalogAsked;
        private readonly IMarketExplorerFeed _feed;
        private MeWindowSpec _spec;
        private MeWindowCatalog _catalog = MeWindowCatalog.Empty;
        // The columns the grid reads under, rebuilt whenever the chooser changes something.
        private IList<ColumnInfo> _columns = new List<ColumnInfo>();
        // The display order of the columns, remembered apart from the server definition so the chooser's moves survive
        // and the grid can be rebuilt without going back to the layout.
        private List<string> _order = new List<string>();
        // The rows the server has sent. Kept so that turning a column on or off can redraw the grid without waiting for
        // the server to say it again.
        private List<RowData> _data = new List<RowData>();
        private bool _received;
        private DateTime? _receivedAt;
        // The link channel the window sends symbols on; saved and restored with the layout.
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        private string _fileNameSaved;
        private bool _savingDefault;
        private MeWindowsCard _windowsCard;
        private MeColumnsCard _columnsCard;
        // Where the Windows card sends the user when the last problem was the account's: an empty string when the card
        // has nothing to point at.
        private string _problemLink = "";
        // The live quotes behind the treemap. Set up the first time the treemap opens so a window nobody looks at treemapped
        // never asks for quotes; then kept for the life of the window.
        private IMeQuotes _quotes;
        // What each symbol is worth now.
        private readonly MeQuoteBook _quoteBook = new MeQuoteBook();
        // The symbols the treemap currently wants quoted, so a delivery for a symbol that is no longer on screen is dropped.
        private HashSet<string> _quoteWanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _treemapRefreshPending;
        private bool _quotesAsked;
        // One delivery fans out to as many grid rows as share the symbol, so the symbol → rows answer is cached until the
        // rows have actually changed.
        private Dictionary<string, List<RowData>> _rowsBySymbol;
        private List<RowData> _rowsBySymbolOf;

        public bool ReplaceWholeDelivery { get; set; } = ReadReplaceSetting();
        ThreeDState IThreeDWindow.ThreeDNow => _view.Treemap3DOffered ? _view.TreemapIsThreeD ? ThreeDState.Solid : ThreeDState.Flat : ThreeDState.None;
        void IThreeDWindow.SetThreeD(bool on) => _view.SetTreemap3D(on);

        public MarketExplorerWindowV2(IConnectionMaster connectionMaster) : this(connectionMaster, null, null) { }

        public MarketExplorerWindowV2(IConnectionMaster connectionMaster, IMarketExplorerFeed feed, GeneralInfo info, IMeQuotes quotes = null)
        {
            // A quote source handed in here is wired before anything else, and SyncQuotes never
            // replaces it. Only when none is given does the window create its own the first time
            // the treemap opens.
            if (quotes != null)
            {
                _quotes = quotes;
                _quotes.Quoted += OnQuoted;
            }
            _connectionMaster = connectionMaster ?? throw new ArgumentNullException(nameof(connectionMaster));
            Name = "MarketExplorerWindowV2";
            SetOwnName("Market Explorer");
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimum;
            BackColor = Color.FromArgb(5, 8, 11);

            _view = new AlertWindowV2View();
            _view.ConfigureForTopList();
            ConfigureView();
            _view.ActionRequested += OnAction;
            _view.DockChosen += OnDockChosen;
            _view.LinkChosen += OnLinkChosen;
            _view.LinkManageRequested += ManageLinkChannels;
            _view.RowActivated += OnRowActivated;
            _view.SortSpecChosen += OnSortChosen;
            _view.ColumnOrderChanged += OnColumnOrderChanged;
            _view.ViewChosen += OnViewChosen;
            _view.TreemapChanged += OnTreemapChanged;
            _view.CustomGradientRequested += OnCustomGradientRequested;
            _view.OverlayClosed += OnOverlayClosed;
            _view.StatusNoteChanged += SetCaptionNote;
            SetCaptionNote(_view.StatusNote);
            Controls.Add(HostInFrame(_view));
            // Created before anything runs on this form's own thread: a feed delivery can arrive within the same
            // constructor, and an invoke against a form with no handle creates one from the worker thread.
            if (!IsHandleCreated) CreateHandle();

            _formatter = new MeCellFormatter(info ?? GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager));
            MarketExplorerIcon.SetIcon(this, false);
            _view.SetTitle(OwnName);
            setGridLines();
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            // The live feed unless a test handed one in.
            feed = feed ?? new ServerMarketExplorerFeed(connectionMaster.SendManager, null);
            _feed = feed;
            _feed.WindowsArrived += OnWindowsArrived;
            _feed.RowsArrived += OnRowsArrived;
            _feed.Subscribed += OnSubscribed;
            _feed.Unauthorized += OnUnauthorized;
            _feed.Disconnected += OnDisconnected;
            _feed.Problem += OnProblem;
            ShowWindowState();
        }

        protected override Size DefaultClientSize => new Size(960, 560);
        protected override Size FloatingMinimum => FloatingMinimumFor(200);
        protected override string LinkChannel { get => _linkChannel; set => _linkChannel = value; }
        // A V2 frame carries "E" on its icon badge.
        protected override string LinkIconPrefix => "E";
        // The frame icon says whether the board is on the treemap.
        protected override System.Windows.Media.Geometry FrameGlyph { get => ModernTheme.ModernIcons.Get(_view.Treemap.On ? "Mc.Icon.Treemap" : "Mc.Icon.MarketExplorer"); }

        /// <summary>
        /// Pushes the global grid-lines setting through the view.
        /// </summary>
        public void setGridLines() => _view.ShowGridLines = GuiEnvironment.ShowGridLines;

        int IPerformanceCounted.PerformanceGrids => 1;
        int IPerformanceCounted.PerformanceRows => _view.RowCount;

        public AlertWindowV2View View => _view;
        /// <summary>What the user asked for. Null until they have chosen a window.</summary>
        public MeWindowSpec Spec => _spec;

        /// <summary>
        /// The id the server gave the window, as a number; 0 when there is none.
        /// </summary>
        public int ServerId
        {
            get
            {
                int id;
                return _spec != null && int.TryParse(_spec.ServerId, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : 0;
            }
        }

        private void ConfigureView()
        {
            // Timeframe and collaborate are alert concepts and stay hidden.
            _view.SetRailItemVisible("timeframe", false);
            _view.SetRailItemVisible("collaborate", false);
            _view.SetRailItem("configure", "Columns", "Choose which columns to show", ModernTheme.ModernIcons.Get("Mc.Icon.Columns"));
            _view.AddRailItem(0, "windows", "Windows", "", MeText.ChooseHint);
            _view.SetRailItem("windows", "Windows", MeText.ChooseHint, ModernTheme.ModernIcons.Get("Mc.Icon.MarketExplorer"));
            _view.ShowStockRaceItem("Race the first symbols of the window");
            _view.AddRailItemAfter("stockrace", "export", "Export", "Save the rows you see as a CSV file", "\uE896", null);
            _view.AddRailItemAfter("export", "cloud", "Save to cloud", "Keep this window in your cloud", "\uE753", null);
            _view.SetRowNouns("row", "rows");
            _view.SetEmptyText(MeText.EmptyText(false, false));
        }

        private void ShowWindowState()
        {
            string title = _spec?.Name ?? MeText.Unbound;
            SetOwnName(title);
            _view.SetTitle(title);
            if (_spec == null) _view.SetStatus("");
            _view.SetRailItem("windows", "Windows", _spec == null ? MeText.ChooseHint
                : MeText.Summary(_spec.Name, _received ? _view.RowCount : (int?)null, MeRows.SymbolCount(_data), _receivedAt.HasValue ? TimeText(_receivedAt.Value) : ""));
            _view.SetEmptyText(MeText.EmptyText(_spec != null, _received));
        }

        private static string TimeText(DateTime time) => string.IsNullOrEmpty(GuiEnvironment.AlertTimeFormat)
            ? time.ToString("T", CultureInfo.CurrentCulture)
            : time.ToString(GuiEnvironment.AlertTimeFormat, CultureInfo.CurrentCulture);

        /// <summary>
        /// Takes on a window definition: rebuilds the grid for its columns and, when asked, subscribes to the server under the
        /// id the catalog gave the entry.
        /// </summary>
        private void ApplySpec(MeWindowSpec spec, bool subscribe, bool fromServer)
        {
            _spec = spec;
            _data = new List<RowData>();
            _received = false;
            _receivedAt = null;
            _problemLink = "";
            _view.ClearRows();
            if (fromServer)
            {
                // Picking a window from the catalog throws away the user's previous order. A
                // layout restore keeps the order it has just read and only falls back to the
                // default when that order is empty.
                _order = DefaultOrder(spec);
                // A window from the server starts with default widths; a layout restore keeps whatever it recorded.
                _view.SetColumnWidths(new Dictionary<string, double>());
            }
            else if (_order.Count == 0) _order = DefaultOrder(spec);
            RebuildColumns();
            // The saved local sort is applied only if its column exists in the rebuilt column set.
            // If it does not, SortOf returns null and the grid shows no local sort.
            _view.SetArrangement(SortOf(spec, _columns));
            if (fromServer)
            {
                // The layout the server saved decides whether this window opens as a treemap; a layout restore keeps the
                // user's own choice instead.
                var treemap = _view.Treemap;
                treemap.On = spec.Treemap;
                _view.Treemap = treemap;
                RefreshFrameIcon();
            }
            ApplyServerSort();
            ShowWindowState();
            // The status shows "Connecting…" only when a subscription is really about to be sent.
            // A spec without a server id shows "Live" straight away, because no rows will ever
            // arrive to change it.
            _view.SetStatus(subscribe && !string.IsNullOrEmpty(spec.ServerId) ? "Connecting…" : "Live");
            if (subscribe && !string.IsNullOrEmpty(spec.ServerId)) _feed.Subscribe(spec.ServerId);
        }

        /// <summary>
        /// The symbol and time columns always lead, followed by the server's columns in the
        /// server's order. For a window whose columns are "Price" and "Vol", the order is D_Symbol,
        /// D_Time, Price, Vol.
        /// </summary>
        private static List<string> DefaultOrder(MeWindowSpec spec) => new List<string>(new[] { "D_Symbol", "D_Time" })
            .Concat(spec.Columns.Select(c => c.Code)).ToList();

        private static AlertSortSpec SortOf(MeWindowSpec spec, IList<ColumnInfo> columns)
        {
            // An empty sort code, or one naming a column the grid does not have, yields no local
            // sort at all, never a sort on a missing column.
            if (string.IsNullOrEmpty(spec.LocalSortCode) || !columns.Any(c => c.InternalCode == spec.LocalSortCode)) return null;
            return new AlertSortSpec(spec.LocalSortCode, spec.LocalSortDescending, SortGrouping.KeepAll);
        }

        /// <summary>
        /// Builds the grid's columns from the current window definition in the user's display order, then redraws the rows.
        /// </summary>
        private void RebuildColumns()
        {
            _columns = _spec == null ? new List<ColumnInfo>() : _spec.GridColumns();
            _view.ClearRows();
            _view.SetColumnOrder(_order);
            _view.SetColumns(_columns);
            // A sort left pointing at a column the new set does not have is dropped.
            var kept = _view.SortSpec;
            // This runs after SetColumns, so the check is made against the new column set.
            if (kept != null && !_columns.Any(c => c.InternalCode == kept.ColumnCode)) _view.SetArrangement(null);
            ShowRows();
        }

        /// <summary>
        /// Feeds the server's marker for the sorted column to the grid, when that column is shown and numeric.
        /// </summary>
        private void ApplyServerSort()
        {
            string code = _spec == null ? null : _spec.ServerSortColumn;
            // The server's sort marker is shown only on a numeric column that is actually present.
            // The descending flag defaults to true when there is no spec.
            bool exists = !string.IsNullOrEmpty(code) && _columns.Any(c => c.InternalCode == code && c.IsNumeric());
            _view.SetServerSort(exists ? code : null, _spec == null || _spec.ServerSortDescending);
        }

        private void ShowRows()
        {
            // With no window chosen, or no columns, nothing is drawn, and the quotes are not
            // re-synced either.
            if (_spec == null || _columns.Count == 0) return;
            var rows = MeRows.Build(RowsForTheGrid(), _columns, _formatter);
            _view.ApplyTopList(rows);
            ShowWindowState();
            SyncQuotes();
        }

        /// <summary>
        /// The rows in the order the grid should get them. With no clicked column, or when the clicked column is the server's
        /// own sort column, this is the server's order untouched; otherwise the rows are put back into the server's sort first.
        /// </summary>
        private IList<RowData> RowsForTheGrid()
        {
            AlertSortSpec click = _view.SortSpec;
            // The server's order is returned as-is when there is no click, when the server gave no
            // sort column, or when the click is on the server's own column. In every other case
            // the rows are re-sorted on the server's column first, so the grid's own sort works
            // from that order.
            if (click == null || string.IsNullOrEmpty(_spec.ServerSortColumn) || click.ColumnCode == _spec.ServerSortColumn) return _data;
            MeColumnSpec column = _spec.Find(_spec.ServerSortColumn);
            // If the server's sort column has gone from the spec, the rows are used in the order
            // received.
            return column == null ? _data : MeServerSort.Order(_data, MeColumnMap.From(column.Column), _spec.ServerSortDescending);
        }

        /// <summary>
        /// Opening or closing the treemap changes the frame icon and which symbols need quotes.
        /// </summary>
        private void OnTreemapChanged()
        {
            RefreshFrameIcon();
            SyncQuotes();
        }

        /// <summary>
        /// Re-points the quotes at whatever the window is showing now: wanted while the treemap is open and showing a window,
        /// dropped otherwise. The first opening is where the quote feed gets wired in.
        /// </summary>
        private void SyncQuotes()
        {
            if (_spec == null) return;
            if (!_view.Treemap.On)
            {
                // The empty Want is sent only when quotes were actually asked for. Closing the
                // treemap repeatedly, or a window that never opened it, therefore sends nothing to
                // the quote feed.
                if (_quotesAsked)
                {
                    _quotesAsked = false;
                    // The set is cleared together with the request, so deliveries still in flight
                    // for the old symbols are dropped by OnQuoted.
                    _quoteWanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _quotes?.Want(new string[0]);
                }
                return;
            }
            if (_quotes == null)
            {
                try
                {
                    _quotes = new AppMeQuotes(GuiEnvironment.QuoteFeedManager);
                    _quotes.Quoted += OnQuoted;
                }
                catch (Exception)
                {
                    // No quote feed: the treemap still shows each row's own values. Retried on the next sync.
                    _quotes = null;
                    return;
                }
            }
            // This reads the rows the view has just built, so it must run after ApplyTopList in
            // ShowRows. If it ran first, it would ask for the previous delivery's symbols.
            var wanted = MeQuoteBook.TreemapSymbols(_view.Rows);
            _quoteWanted = new HashSet<string>(wanted, StringComparer.OrdinalIgnoreCase);
            _quotesAsked = true;
            _quotes.Want(wanted);
        }

        /// <summary>
        /// Moves a quote from the quote thread onto the UI thread and applies it to the rows that carry the symbol.
        /// </summary>
        private void OnQuoted(string symbol, double? change, double? price)
        {
            // This runs on the quote thread, so it reads _quoteWanted before switching threads.
            // SyncQuotes replaces the set with a new object and never edits it in place, which
            // means this read always sees one whole set, either the old one or the new one.
            if (symbol == null || !_quoteWanted.Contains(symbol)) return;
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                // The form can close between the BeginInvoke and this delegate running, so the
                // work is skipped once it has been disposed.
                if (IsDisposed) return;
                _quoteBook.Set(symbol, change, price);
                bool filled = false;
                var rows = RowsOf(symbol);
                if (rows != null)
                    foreach (var row in rows)
                        filled |= _quoteBook.Apply(row);
                // The flag turns a burst of quotes into one treemap refresh.
                if (!filled || _treemapRefreshPending) return;
                _treemapRefreshPending = true;
                // This is posted rather than run straight away, so every quote already waiting in
                // the message queue is applied before the treemap redraws once.
                BeginInvoke(new Action(() =>
                {
                    _treemapRefreshPending = false;
                    if (!IsDisposed) _view.RefreshTreemapNow();
                }));
            });
        }

        /// <summary>The rows for one symbol; null when the symbol is not among the rows.</summary>
        private List<RowData> RowsOf(string symbol)
        {
            // The map is rebuilt only when _data is a different list object than the one it was
            // built from. Every path that changes the rows assigns a new list to _data (ApplySpec,
            // OnRowsArrived through Merge), so an identity check is enough to tell that the cache
            // has gone stale. Changing _data in place would leave the cache answering for the old
            // rows.
            if (!ReferenceEquals(_rowsBySymbolOf, _data))
            {
                var map = new Dictionary<string, List<RowData>>(StringComparer.OrdinalIgnoreCase);
                foreach (var row in _data)
                {
                    // A row without a symbol is filed under the empty string, so it never matches
                    // a quoted symbol. The map uses a case-insensitive comparer, the same as
                    // _quoteWanted, so "aapl" and "AAPL" reach the same rows.
                    string rowSymbol = CommonAlertFields.GetSymbol(row, "") ?? "";
                    if (!map.TryGetValue(rowSymbol, out var list)) map[rowSymbol] = list = new List<RowData>();
                    list.Add(row);
                }
                _rowsBySymbol = map;
                _rowsBySymbolOf = _data;
            }
            return _rowsBySymbol.TryGetValue(symbol, out var rows) ? rows : null;
        }

        private static bool ReadReplaceSetting()
        {
            // A missing or malformed settings node counts as false, so replacing the whole
            // delivery is used only when it is turned on explicitly.
            try { return XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "MARKET_EXPLORER"), "USE_MONOLITIC_REPLACE"), "VALUE", false); }
            catch (Exception) { return false; }
        }

        private void OnWindowsArrived(MeWindowCatalog catalog) => MiscHelper.BeginInvokeIfRequired(this, () =>
        {
            if (IsDisposed) return;
            // A null catalog becomes the empty one, so ShowWindowsCard's IsEmpty check always has
            // an object to test.
            _catalog = catalog ?? MeWindowCatalog.Empty;
            _windowsCard?.ShowCatalog(_catalog, ServerId);
        });

        /// <summary>
        /// Records the id the server has just registered this form's subscription under.
        /// </summary>
        private void OnSubscribed(string id) => MiscHelper.BeginInvokeIfRequired(this, () =>
        {
            if (IsDisposed || _spec == null) return;
            // An empty id keeps the id taken from the catalog entry or the layout.
            if (!string.IsNullOrEmpty(id)) _spec.ServerId = id;
            // Until the first rows arrive, say so, so a still grid does not look like a frozen one.
            if (!_received) _view.SetStatus("Waiting for the first rows…");
        });

        private void OnRowsArrived(List<RowData> rows) => MiscHelper.BeginInvokeIfRequired(this, () =>
        {
            if (IsDisposed || _spec == null) return;
            // ReplaceWholeDelivery comes from the MARKET_EXPLORER/USE_MONOLITIC_REPLACE global
            // setting and is decided by MeRows.Merge. A null delivery is merged as an empty list.
            _data = MeRows.Merge(_data, rows ?? new List<RowData>(), ReplaceWholeDelivery);
            // Quotes already held in the book are written onto the fresh rows, so a new delivery
            // does not wipe out treemap values until the next quote arrives.
            _quoteBook.Apply(_data);
            _received = true;
            _receivedAt = ServerFormats.Now;
            _view.SetStatus("Live");
            ShowRows();
        });

        private void OnDisconnected() => MiscHelper.BeginInvokeIfRequired(this, () =>
        {
            if (IsDisposed || _spec == null) return;
            _view.SetStatus("Reconnecting…");
        });

        private void OnUnauthorized(string message, string link) => MiscHelper.BeginInvokeIfRequired(this, () =>
        {
            if (IsDisposed) return;
            // Only a link that MeText.WebAddress accepts is kept. Otherwise the Windows card falls
            // back to the general Market Explorer guide.
            _problemLink = MeText.WebAddress(link) ?? "";
            string text = string.IsNullOrWhiteSpace(message) ? "Your account cannot open this window." : message.Trim();
            // The grid is emptied and the reason is shown in its place.
            _view.ClearRows();
            _view.SetStatus("Not available");
            // The hint is added only when there is a link for the Windows card to open.
            _view.SetEmptyText(text + (_problemLink.Length > 0 ? "\n\nOpen Windows to learn more." : ""));
        });

        private void OnProblem(string text) => MiscHelper.BeginInvokeIfRequired(this, () =>
        {
            if (IsDisposed) return;
            _view.ShowToast(text);
            _windowsCard?.ShowProblem(text);
        });

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The feed events are removed before the feed is disposed, so a delivery raised during
            // disposal does not reach a closing form.
            _feed.WindowsArrived -= OnWindowsArrived;
            _feed.RowsArrived -= OnRowsArrived;
            _feed.Subscribed -= OnSubscribed;
            _feed.Unauthorized -= OnUnauthorized;
            _feed.Disconnected -= OnDisconnected;
            _feed.Problem -= OnProblem;
            _feed.Dispose();
            if (_quotes != null)
            {
                _quotes.Quoted -= OnQuoted;
                _quotes.Dispose();
            }
            base.OnFormClosed(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // A fresh window has nothing to show, so the first thing it offers is the choice, deferred so the card opens
            // once the form is on screen.
            if (_spec == null)
                BeginInvoke(new Action(() => { if (!IsDisposed && _spec == null) ShowWindowsCard(); }));
        }

        /// <summary>
        /// One rail action. A handler that throws is contained and reported as a toast.
        /// </summary>
        private void OnAction(string action)
        {
            GuiEnvironment.RecordUseCase("ME2.Rail." + action, _connectionMaster.SendManager);
            try { RunAction(action); }
            catch (Exception ex) { _view.ShowToast("Could not " + action + ": " + ex.Message); }
        }

        private void RunAction(string action)
        {
            switch (action)
            {
                case "windows": ShowWindowsCard(); return;
                case "configure": ShowColumnsCard(); return;
                case "colors": _view.ShowColorPicker(); return;
                case "symbolplus": _view.ShowSymbolPlusPicker(); return;
                case "view": _view.ShowViewPicker(); return;
                case "stockrace": LaunchStockRace(); return;
                case "export": ExportRows(); return;
                case "cloud": KeepInCloud(); return;
                case "duplicate": LayoutManager.Instance().Duplicate(this, false, "", "", ""); return;
                case "link":
                    BuildLinkChoices(out string linkHeading, out var links);
                    _view.ShowLinkPicker(linkHeading, links);
                    return;
                case "dock":
                    BuildDockChoices(out string dockHeading, out var docks);
                    _view.ShowDockPicker(dockHeading, docks);
                    return;
                case "saveas": SaveAs(); return;
                case "savedefault": SaveAsDefault(); return;
            }
        }

        /// <summary>
        /// Switches the link channel through <see cref="DockableWindowV2"/>.
        /// </summary>
        private void OnLinkChosen(LinkChannelChoice choice)
        {
            GuiEnvironment.RecordUseCase("ME2.Link", _connectionMaster.SendManager);
            ApplyLinkChoice(choice);
        }

        private void OnDockChosen(DockMenuItem item)
        {
            GuiEnvironment.RecordUseCase("ME2.Dock." + item.Action, _connectionMaster.SendManager);
            try { ApplyDockChoice(item); }
            catch (Exception ex) { _view.ShowToast("Could not dock: " + ex.Message); }
        }

        /// <summary>
        /// Table and Treemap are the two choices of one switcher; this toggles the treemap when the chosen view differs from
        /// the one on screen.
        /// </summary>
        private void OnViewChosen(TopListView view)
        {
            GuiEnvironment.RecordUseCase("ME2.View." + view, _connectionMaster.SendManager);
            try
            {
                // Guarded so re-choosing the view that is already on screen does not toggle it off again.
                if (_view.Treemap.On != (view == TopListView.Treemap)) _view.ToggleTreemap();
            }
            catch (Exception ex) { _view.ShowToast("Could not show the " + view.ToString().ToLowerInvariant() + ": " + ex.Message); }
        }

        /// <summary>
        /// The grid's "Custom…" gradient, edited in the gradient editor window over the rows on screen.
        /// </summary>
        private GradientInfo OnCustomGradientRequested(ColumnInfo column, GradientInfo current)
        {
            var edited = ModernConfig.GradientEditorWindow.Edit(this, _connectionMaster, column, current != null ? current.DeepCopy() : new GradientInfo(),
                _view.Rows.Select(r => r.Source).Where(r => r != null), _columns);
            return edited != null && !edited.Empty() ? edited : null;
        }

        private void OnSortChosen(AlertSortSpec spec)
        {
            _view.SetArrangement(spec);
            ShowRows();
        }

        /// <summary>
        /// Keeps what the user dragged. Codes missing from the new order are put back after the code that preceded them, so
        /// switching a column off and back on puts it where it was.
        /// </summary>
        private void OnColumnOrderChanged(IList<string> order)
        {
            var chosen = order.ToList();
            var kept = new List<string>(chosen);
            string after = null;
            // This walks the previous order. Each code the chooser no longer lists is reinserted
            // right after the code that came before it in the old order, or at the front if
            // nothing came before it. For example, with an old order of A,B,C and a new order of
            // C,A, B goes back in after A, giving C,A,B.
            foreach (string code in _order)
            {
                if (chosen.Contains(code)) { after = code; continue; }
                int at = after == null ? 0 : kept.IndexOf(after) + 1;
                kept.Insert(at, code);
                after = code;
            }
            _order = kept;

            // The copy on the stored spec is what gets saved, so it follows the new order too.
            _spec?.ReorderColumns(_order);
        }

        /// <summary>
        /// Opens the Windows card. It shows the catalog already received, or asks the server for it when there is none yet.
        /// </summary>
        private void ShowWindowsCard()
        {
            // After an account problem, the card's guide points at the link the server gave for
            // it, not at the general guide.
            var card = new MeWindowsCard { GuideLink = _problemLink.Length > 0 ? _problemLink : GuiEnvironment.MarketExploreLink };
            if (_problemLink.Length > 0) card.GuideText = "Learn more about this window";
            card.Chosen += OnWindowChosen;
            card.Closed += _view.HideOverlay;
            card.RefreshRequested += () =>
            {
                card.ShowLoading("Fetching the list of windows…");
                // This fetch is repeated on every refresh, unlike the opening path, which fetches
                // only when no catalog has been received yet.
                _catalogAsked = true;
                _feed.RequestWindows();
            };
            _windowsCard = card;
            _columnsCard = null;
            if (!_catalog.IsEmpty) card.ShowCatalog(_catalog, ServerId);
            else
            {
                card.ShowLoading("Fetching the list of windows…");
                _catalogAsked = true;
                _feed.RequestWindows();
            }
            _view.ShowOverlay(card);
        }

        /// <summary>
        /// Takes on the window the user picked from the catalog and subscribes to it.
        /// </summary>
        private void OnWindowChosen(MeWindowEntry entry)
        {
            GuiEnvironment.RecordUseCase("ME2.Choose", _connectionMaster.SendManager);
            _view.HideOverlay();
            var spec = MeWindowSpec.FromLayout(entry.Layout, entry.Name);
            // A catalog entry with no columns is refused, and the current window stays as it was.
            if (spec.Columns.Count == 0)
            {
                _view.ShowToast("“" + entry.Name + "” has no columns to show.");
                return;
            }
            spec.ServerId = entry.Id.ToString(CultureInfo.InvariantCulture);
            ApplySpec(spec, true, true);
        }

        private void ShowColumnsCard()
        {
            if (_spec == null) { ShowWindowsCard(); return; }
            var card = new MeColumnsCard(_spec);
            card.Changed += RebuildColumns;
            card.Closed += _view.HideOverlay;
            _columnsCard = card;
            _windowsCard = null;
            _view.ShowOverlay(card);
        }

        private void OnOverlayClosed()
        {
            _windowsCard = null;
            _columnsCard = null;
        }

        /// <summary>
        /// A click on a row sends its symbol out on the window's link channel, with the <see cref="MeLinkData"/> of the row.
        /// A single click only links when single-click integration is turned on.
        /// </summary>
        private void OnRowActivated(AlertRowV2 row, bool doubleClick)
        {
            // A double-click always links. A single click links only when the global setting
            // allows it.
            if (!doubleClick && !GuiEnvironment.IntegrationSupportSingleClick) return;
            if (string.IsNullOrEmpty(row.Symbol) || row.Source == null) return;
            var linkData = MeLinkData.For(row.Source);
            GuiEnvironment.RecordExternalLinkingUseCase(linkData, "ME2", _connectionMaster.SendManager);
            GuiEnvironment.sendSymbolToExternalConnector(row.Symbol, ExchangeOf(row), "", this, linkData, false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(this));
        }

        /// <summary>
        /// The row's own exchange, or else the one from the symbol-details cache; empty when neither is known.
        /// </summary>
        private string ExchangeOf(AlertRowV2 row)
        {
            if (!string.IsNullOrEmpty(row.Exchange)) return row.Exchange;
            try { return _connectionMaster.SymbolDetailsCacheManager.Request(row.Symbol)?.Exchange ?? ""; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Opens the stock race over the distinct symbols the grid currently shows, in grid order, capped at this many.
        /// </summary>
        public const int MaxRaceSymbols = 20;

        private void LaunchStockRace()
        {
            if (GuiEnvironment.OpenNextGenStockRaceOn == null)
            {
                _view.ShowToast("The stock race is not available in this build.");
                return;
            }
            // Symbols are taken in the grid's current order, empty ones skipped, and duplicates
            // removed case-insensitively before the cap. A grid of 30 rows over 25 distinct
            // symbols therefore races only the first 20.
            var symbols = _view.Rows.Select(r => r.Symbol).Where(s => !string.IsNullOrEmpty(s))
                .Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxRaceSymbols).ToList();
            if (symbols.Count == 0) { _view.ShowToast("There are no symbols to race yet."); return; }
            GuiEnvironment.OpenNextGenStockRaceOn(symbols, OwnName, this);
        }

        /// <summary>What Export writes: the rows as the grid built them, under the columns on screen.</summary>
        public string ExportText() => MeExport.Delimited(_columns, _order, _view.Rows, ",", "\r\n");

        private void ExportRows()
        {
            // Export follows the rows the view holds, not _data, so what is written is what the
            // grid built.
            if (_view.RowCount == 0) { _view.ShowToast("There are no rows to export yet."); return; }
            var layoutManager = LayoutManager.Instance();
            using (var dialog = new SaveFileDialog())
            {
                if (layoutManager.Directory != null) dialog.InitialDirectory = layoutManager.Directory;
                dialog.Filter = "CSV files (*.csv)|*.csv";
                dialog.DefaultExt = "csv";
                dialog.FileName = FileNameMethod.QuoteFileName(MeText.FileNameFor(OwnName, ""));
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // UTF-8 with a byte-order mark.
                    File.WriteAllText(dialog.FileName, ExportText(), new UTF8Encoding(true));
                    _view.ShowToast("Saved " + Path.GetFileName(dialog.FileName));
                }
                catch (Exception ex) { MessageBox.Show(this, "The rows could not be saved: " + ex.Message, "Export", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>
        /// Opens save-to-cloud for this window. A window nobody has chosen yet has nothing worth keeping, so it says so instead.
        /// </summary>
        private void KeepInCloud()
        {
            if (_spec == null) { _view.ShowToast("Choose a window first."); return; }
            CyleNia.TIProGUI.SaveToCloudV2.SaveToCloudWindowV2.DoIt(_connectionMaster.SendManager, this, this);
        }

        /// <summary>
        /// Writes the window as a WTI file. The dialog opens on the name last saved through here.
        /// </summary>
        private void SaveAs()
        {
            var layoutManager = LayoutManager.Instance();
            using (var dialog = new SaveFileDialog())
            {
                if (layoutManager.Directory != null) dialog.InitialDirectory = layoutManager.Directory;
                dialog.Filter = "Window files (*.WTI)|*.WTI";
                dialog.DefaultExt = "WTI";
                // The name last saved through here is offered again. Before the first save, the
                // name is built from the window's title with the "ME - " prefix.
                dialog.FileName = FileNameMethod.QuoteFileName(_fileNameSaved ?? MeText.FileNameFor(OwnName, "ME - "));
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    layoutManager.SaveOne(this, dialog.FileName);
                    _fileNameSaved = Path.GetFileName(dialog.FileName);
                    _view.ShowToast("Saved " + _fileNameSaved);
                }
                catch (Exception ex) { MessageBox.Show(this, "The window could not be saved: " + ex.Message, "Save as", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            }
        }

        /// <summary>
        /// Saves the window under the default file name for new Market Explorer v2 windows.
        /// </summary>
        private void SaveAsDefault()
        {
            var layoutManager = LayoutManager.Instance();
            // With no layout directory, nothing is saved and nothing is reported to the user.
            if (layoutManager.Directory == null) return;
            // While saving the default, the window definition itself is left out of the layout.
            _savingDefault = true;
            try
            {
                layoutManager.SaveOne(this, Path.Combine(layoutManager.Directory, DefaultFileName));
                _view.ShowToast("Saved as the default for new Market Explorer Windows v2");
            }
            catch (Exception ex) { MessageBox.Show(this, "The default could not be saved: " + ex.Message, "Save as default", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { _savingDefault = false; }
        }

        public override WindowIconCache WindowIconCache => MarketExplorerIcon;

        /// <summary>
        /// Writes the current view settings — sort, treemap and column order — back into the window definition before it is
        /// saved.
        /// </summary>
        private void KeepViewInSpec()
        {
            if (_spec == null) return;
            var arrangement = _view.SortSpec;
            _spec.LocalSortCode = arrangement?.ColumnCode ?? "";
            // With no local sort, the saved code is empty and the direction is descending.
            _spec.LocalSortDescending = arrangement?.Descending ?? true;
            _spec.Treemap = _view.Treemap.On;
            _spec.ReorderColumns(_order);
        }

        public override void SaveLayout(XmlNode parent)
        {
            var node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
            XmlHelper.SetProperty(node, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            // The window definition travels with the window, so reopening it restores the columns, their order, the sort
            // and the treemap.
            if (_spec != null && !_savingDefault)
            {
                KeepViewInSpec();
                _spec.Save(node);
                // Each code is escaped with Uri.EscapeDataString before joining, so the ';'
                // separator cannot appear inside a code. Restore reverses this with
                // UnescapeDataString.
                if (_order.Count > 0) XmlHelper.SetProperty(node, ColumnOrderProperty, string.Join(";", _order.Select(Uri.EscapeDataString)));
            }
            // The rail's pin state, edge and display, the window's own theme and accent, the link channel, and the grid's
            // colors, symbol-plus, treemap and column widths.
            XmlHelper.SetProperty(node, "RAIL_PINNED", (_view.RailPin == AlertRailPin.Open).ToString());
            XmlHelper.SetProperty(node, "RAIL_PIN_COLLAPSED", (_view.RailPin == AlertRailPin.Collapsed).ToString());
            string edge = AlertRailEdges.ToSaved(_view.RailEdge);
            if (edge != null) XmlHelper.SetProperty(node, "RAIL_EDGE", edge);
            string display = AlertRailDisplays.ToSaved(_view.RailDisplay);
            if (display != null) XmlHelper.SetProperty(node, "RAIL_DISPLAY", display);
            if (_view.OwnThemeName != null) XmlHelper.SetProperty(node, "OWN_THEME", _view.OwnThemeName);
            if (_view.OwnAccentName != null) XmlHelper.SetProperty(node, "OWN_ACCENT", _view.OwnAccentName);
            XmlHelper.SetProperty(node, "LINK_CHANNEL", _linkChannel);
            _view.ColorSettings.Save(node);
            _view.SymbolPlus.Save(node);
            _view.Treemap.Save(node);
            AlertSavedColumnWidths.Save(node, _view.ColumnWidths);
        }

        /// <summary>
        /// Writes the WTI shape the classic Market Explorer window restores from: the classic form type, the window
        /// definition, PINNED, SHOW_STATUS and a default ACTIONS block.
        /// </summary>
        public void SaveClassicLayout(XmlNode parent)
        {
            var node = LayoutManager.SaveBase(parent, this, ClassicFormType, ActualSize, null);
            if (_spec != null)
            {
                KeepViewInSpec();
                _spec.Save(node);
            }
            // This writes only the fields the classic window reads. The ACTIONS values are fixed
            // and do not reflect any setting of this window.
            XmlHelper.SetProperty(node, "PINNED", Pinned);
            XmlHelper.SetProperty(node, "SHOW_STATUS", true);
            XmlElement actions = XmlHelper.NewNode(node, "ACTIONS");
            XmlHelper.SetProperty(actions, "PLAY_SOUND", false);
            XmlHelper.SetProperty(actions, "SHOW_WINDOW", false);
            XmlHelper.SetProperty(actions, "VOLUME", 75);
            XmlHelper.SetProperty(actions, "BALANCE", 50);
            XmlHelper.SetProperty(actions, "SOUND_TYPE", "Beep");
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            _view.RailPin = AlertRailState.PinFromSaved(XmlHelper.Property(description, "RAIL_PINNED", (string)null), XmlHelper.Property(description, "RAIL_PIN_COLLAPSED", (string)null));
            _view.RailEdge = AlertRailEdges.FromSaved(XmlHelper.Property(description, "RAIL_EDGE", (string)null));
            _view.RailDisplay = AlertRailDisplays.FromSaved(XmlHelper.Property(description, "RAIL_DISPLAY", (string)null));
            _view.SetOwnTheme(XmlHelper.Property(description, "OWN_THEME", (string)null), XmlHelper.Property(description, "OWN_ACCENT", (string)null));
            RestoreLinkChannel(description);
            _view.ColorSettings = AlertColorSettings.Load(description);
            _view.SymbolPlus = CyleNia.TIProGUI.SymbolPlus.SymbolPlusSettings.Load(description);
            _view.Treemap = CyleNia.TIProGUI.TopListV2.TreemapSettings.Load(description);
            // The treemap settings are loaded before ApplySpec runs. A layout spec is applied with
            // fromServer false, so it keeps the restored treemap state instead of the one the
            // server saved.
            RefreshFrameIcon();
            _view.SetColumnWidths(AlertSavedColumnWidths.Load(description));
            string order = XmlHelper.Property(description, ColumnOrderProperty, "");
            // The order has to be in place before ApplySpec runs, because ApplySpec keeps any
            // order that is not empty when restoring from a layout.
            _order = order.Length == 0 ? new List<string>() : order.Split(new[] { ';' }).Select(Uri.UnescapeDataString).ToList();
            var spec = MeWindowSpec.FromNode(description, "");
            // A saved spec with no columns is ignored, and the window opens empty so the user can
            // choose. The window subscribes only when the layout carried a server id.
            if (spec.Columns.Count > 0) ApplySpec(spec, !string.IsNullOrEmpty(spec.ServerId), false);
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, (description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID) =>
            {
                var connection = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                // A layout that names a connection which is no longer present is skipped, and no
                // window opens for it.
                if (connection == null) return;
                var form = new MarketExplorerWindowV2(connection);
                form.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                {
                    // The flag is reset as it is used, so only the window opened from the main
                    // menu is placed at the menu's opening position.
                    GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                    GuiEnvironment.SetWindowOpeningPosition(form, null);
                }
            });
        }
    }
}
