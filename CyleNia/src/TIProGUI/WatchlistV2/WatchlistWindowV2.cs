using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.PerformanceMonitorV2;
using CyleNia.TIProGUI.SymbolListEditorV2;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.TIProGUI.TopListV2;
using CyleNia.XML;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// A watchlist WINDOW: a window showing ONE list, read straight out of a
    /// list kept in TI Pro.
    ///
    /// The layout keeps the CONFIG and where the window is, and the symbols
    /// come from the account, where they already are and where your other
    /// devices see them. A watchlist saves the LIST ID as well, so a window
    /// reopened later knows exactly which list it was showing.
    /// </summary>
    public sealed class WatchlistWindowV2 :
        DockableWindowV2,
        IGrid,
        ICanRefreshNow,
        IPerformanceCounted
    {
        // The id written to the layout.
        public const string FORM_TYPE = "WATCHLIST_WINDOW_V2";
        public const string DefaultFileName = "DEFAULT_WATCHLIST_V2.WTI";

        private const string UnboundName = "Watchlist";
        private static readonly WindowIconCache WatchlistIcon = new WindowIconCache("TOP_LIST");

        #region Performance
        public void setGridLines() { _view.ShowGridLines = GuiEnvironment.ShowGridLines; }
        int IPerformanceCounted.PerformanceGrids { get { return 1; } }
        int IPerformanceCounted.PerformanceRows { get { return _view.RowCount; } }
        #endregion

        private readonly IConnectionMaster _connectionMaster;
        private readonly AlertWindowV2View _view;
        private readonly AlertCellFormatter _formatter;
        private readonly WatchlistModel _model = new WatchlistModel();
        private readonly IWatchlistFeed _feed;
        private readonly IWatchlistFastFeed _fastFeed;
        private readonly Dictionary<string, AlertRowV2> _fast = new Dictionary<string, AlertRowV2>(StringComparer.OrdinalIgnoreCase);
        private readonly WatchlistTape _tape = new WatchlistTape();
        private readonly WatchlistQuoteFeed _quotes = new WatchlistQuoteFeed();
        private string _config;
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        private bool _asking;
        private IList<ColumnInfo> _columns;                  // null until the server says
        private List<RowData> _rowsBeforeColumns;            // rows kept until then
        private List<AlertRowV2> _data = new List<AlertRowV2>();
        private object _waitToken;
        private bool _gone;
        private string _fileNameSaved;
        private string _status;                              // "Live" or what the wait is like
        private string _shown;
        private int _waiting;                                // rows with nothing yet
        private bool _askScheduled;
        private Timer _reconnectTimer;
        private int _reconnectDrops; // Consecutive drops, cleared once data flows again.
        private readonly Func<int, TimeSpan> _reconnectDelay;
        private Timer _cardTimer;

        // How often the cards sample their quotes.
        private const int CardTickMs = 500;

        private readonly Action<string> _log;

        // ***** TIMING A CHANGE TO THE LIST. *****
        // A change to the list is timed from the moment it is made: when the
        // list server answered, when the list feed confirmed the list, when the
        // fast feed gave its first answer, and whether every row filled. One
        // line goes to the support upload log for each change, once every row
        // has something or the wait has run past the give-up time.
        private Stopwatch _editClock;
        private string _editWhat;
        private long _editSavedMs;       // the list server answered
        private long _editListMs;        // the list feed confirmed the list
        private long _editFastMs;        // the fast feed gave this watchlist its first answer

        // Past this the wait is written down as given up.
        private const int EditTimingGiveUpMs = 60000;

        /// <summary>How long to wait before the nth reattempt at building a
        /// stream: nothing for the first, then 1, 2, 4, 8 and 16 seconds, and
        /// 30 from then on.</summary>
        public static TimeSpan ReconnectDelay(int drops) {
            // The first drop after data flowed retries with no wait, so a single hiccup costs
            // nothing.
            if (drops < 2)
                return TimeSpan.Zero;
            // Drops 0 and 1 retry at once; from drop 2 the wait doubles. Worked: drop 2 gives
            // shift 0 and 1s, drop 3 gives 2s, drop 6 gives 16s, and drop 7 or more caps the shift
            // at 5, so 32s, which Math.Min clips to 30s.
            int shift = Math.Min(drops, 7) - 2;
            return TimeSpan.FromSeconds(Math.Min(30, 1 << shift));
        }

        public WatchlistWindowV2(IConnectionMaster connectionMaster)
            : this(connectionMaster, 0, null, null) { }

        public WatchlistWindowV2(IConnectionMaster connectionMaster, int listId, string config, IEnumerable<string> order)
            : this(connectionMaster, listId, config, order, null, null, null) { }

        public WatchlistWindowV2(IConnectionMaster connectionMaster, int listId, string config,
            IEnumerable<string> order, ISymbolListServer lists, IWatchlistFeed feed,
            IWatchlistFastFeed fast = null, Action<string> log = null,
            Func<int, TimeSpan> reconnectDelay = null)
        {
            _log = log ?? SupportUploadLogger.Log;
            _reconnectDelay = reconnectDelay ?? ReconnectDelay;
            _connectionMaster = connectionMaster;
            _config = string.IsNullOrWhiteSpace(config)
                ? WatchlistConfig.Build(listId, null, null)
                : config;

            Name = "WatchlistWindowV2";
            SetOwnName(UnboundName);
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimum;
            BackColor = Color.FromArgb(5, 8, 11);

            _view = new AlertWindowV2View();
            _view.ConfigureForWatchlist();
            setGridLines();
            _view.ActionRequested += OnAction;
            _view.DockChosen += OnDockChosen;
            _view.LinkChosen += OnLinkChosen;
            _view.LinkManageRequested += ManageLinkChannels;
            _view.RowActivated += OnRowActivated;
            _view.SortSpecChosen += spec => _view.SetArrangement(spec);
            _view.ColumnOrderChanged += codes => _config = WatchlistConfig.WithColumns(_config, codes);
            _view.CustomGradientRequested += OnCustomGradientRequested;
            _view.StatusNoteChanged += SetCaptionNote;
            _view.WatchlistAddRequested += OnAddRequested;
            _view.WatchlistRemoveRequested += OnRemoveRequested;
            _view.WatchlistMoveRequested += OnMoveRequested;
            _view.WatchlistUndoRequested += OnUndoRequested;
            _view.WatchlistKeepOrderRequested += OnKeepOrderRequested;
            _view.WatchlistListChosen += id => SwitchList(id, null);
            _view.WatchlistNewListRequested += OnNewListRequested;
            SetCaptionNote(_view.StatusNote);
            Controls.Add(HostInFrame(_view));

            // The header's icons and prices have to be made on the UI thread at
            // construction time, and the symbol editor's caches need the handle
            // too.
            if (!IsHandleCreated) CreateHandle();

            _formatter = new AlertCellFormatter(GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager));
            _view.EnableLiveQuotes(_formatter.Format, null);
            WatchlistIcon.SetIcon(this, false);
            _view.SetTitle(OwnName);
            _view.SetRaceAvailable(GuiEnvironment.OpenNextGenStockRaceOn != null);

            // Hovering a symbol looks it up.
            _view.SetSymbolLookup(new SymbolServiceLookup());

            // The window's own snap setting.
            SetSnapToGrid(GuiEnvironment.SnapToGrid);

            if (lists != null)
                _server = lists;
            else
            {
                SymbolListsCacheManager cache = GuiEnvironment.GetSymbolListsCacheManager(connectionMaster);
                _server = new CacheSymbolListServer(cache);
                // The server is asked only when the cache is not already filled.
                if (!cache.Ready)
                    cache.RefreshFromServer();
            }
            _sync = new WatchlistSync(_server, _model);
            _model.Changed += OnModelChanged;
            _sync.Loaded += OnLoaded;
            _sync.NameChanged += OnNameChanged;
            _sync.Saved += OnSaved;
            _sync.ListGone += OnListGone;
            _sync.StateChanged += UpdateState;

            // The list is asked once the SERVER has it, not before.
            _sync.ChangedElsewhere += AskOnceTheServerHasTheList;

            _feed = feed ?? new TopListWatchlistFeed(connectionMaster);
            _feed.ColumnsKnown += OnColumnsKnown;
            // The window's own choice of view.
            _view.ViewChosen += OnViewChosen;
            _feed.RowsArrived += OnRowsArrived;
            _feed.Disconnected += OnDisconnected;

            // The fast feed answers symbol by symbol, so a row has numbers
            // before the list feed fills it in.
            _fastFeed = fast ?? new SymbolWatchlistFastFeed(connectionMaster,
                feed == null ? (Action<string>)SupportUploadLogger.Log : null);
            _fastFeed.SymbolArrived += OnFastSymbolArrived;

            // Before the wait: the first stream has to know which columns this
            // watchlist has.
            _view.SetColumnOrder(AlertConfigColumns.ShowCodes(_config));
            _sync.Bind(listId, order);
            UpdateState();
        }

        protected override System.Windows.Media.Geometry FrameGlyph
        {
            get { return ModernIcons.Get("Mc.Icon.Watchlist"); }
        }

        protected override Size DefaultClientSize { get { return new Size(520, 560); } }
        protected override Size FloatingMinimum { get { return FloatingMinimumFor(200); } }

        protected override string LinkIconPrefix { get { return "T"; } }
        protected override string LinkChannel { get { return _linkChannel; } set { _linkChannel = value; } }

        #region Saved state

        public string Config { get { return _config; } }
        public int ListId { get { return _sync.ListId; } }

        /// <summary>The symbols on screen, in order.</summary>
        public IReadOnlyList<string> Symbols { get { return _model.Symbols; } }

        public AlertWindowV2View View { get { return _view; } }

        #endregion

        #region Closing

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Stops the stream and any pending reconnect first, so no callback or timer works on
            // the feeds disposed below.
            StopRequest();
            // Clears the token so a pending wait continuation does nothing.
            _waitToken = null;
            _feed.ColumnsKnown -= OnColumnsKnown;
            _view.ViewChosen -= OnViewChosen;
            StopCardQuotes();
            _cardTimer?.Dispose();
            _cardTimer = null;
            _quotes.Dispose();
            _feed.RowsArrived -= OnRowsArrived;
            _feed.Disconnected -= OnDisconnected;
            _feed.Dispose();
            _fastFeed.SymbolArrived -= OnFastSymbolArrived;
            _fastFeed.Dispose();
            _sync.Dispose();
            (_server as IDisposable)?.Dispose();
            base.OnFormClosed(e);
        }

        #endregion

        #region Showing a list

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);

            // A watchlist opened with no list opens straight on choosing one,
            // once the window is showing so the picker is not behind it.
            if (_sync.ListId == 0 && !_gone)
                BeginInvoke(new Action(ShowLists));
        }

        private void SwitchList(int id, IEnumerable<string> order)
        {
            GuiEnvironment.RecordUseCase("Watchlist2.List", _connectionMaster.SendManager);

            StopRequest();
            _waitToken = null;
            _gone = false;
            // Rows, fast rows and recent changes all belong to the old list and are dropped before
            // the new bind, so none can show under the new list.
            _data = new List<AlertRowV2>();
            _fast.Clear();
            _recent.Clear();
            // Stops the fast feed asking for the old list's symbols.
            _fastFeed.Want(new string[0]);
            _columns = null;
            _rowsBeforeColumns = null;
            _view.ClearRows();
            // A new list starts from the window's own columns, not the last
            // list's.
            _view.SetColumnOrder(AlertConfigColumns.ShowCodes(_config));
            // Binds the config to the new id with no name yet; OnNameChanged fills the name in
            // once the list loads.
            _config = WatchlistConfig.WithList(_config, id, "");
            _sync.Bind(id, order);
            if (id == 0)
            {
                SetStatus(null);
                SetOwnName(UnboundName);
                _view.SetTitle(UnboundName);
            }
            UpdateState();
        }

        private void OnLoaded()
        {
            OnNameChanged();
            UpdateState();
            ShowRows();
            if (_model.Count > 0)
                StartRequest();

            // A list longer than a window holds is KEPT but only its first
            // symbols are shown. Said once, here, so a big list is not a
            // mystery.
            if (_sync.TooLong)
                _view.ShowToast("This list has " + _sync.ServerCount.ToString("N0") +
                    " symbols, more than a watchlist holds (" +
                    1000.ToString("N0") +
                    "). The first " + 1000.ToString("N0") +
                    " are shown, and it cannot be changed here.");
        }

        private void OnNameChanged()
        {
            string name = string.IsNullOrWhiteSpace(_sync.ListName) ? UnboundName : _sync.ListName;
            SetOwnName(name);
            _view.SetTitle(name);
            _config = WatchlistConfig.WithList(_config, _sync.ListId, _sync.ListName);
        }

        private void OnListGone()
        {
            _gone = true;
            StopRequest();
            _waitToken = null;
            // Unbinds so UpdateState shows the "deleted" prompt; _gone picks that wording over the
            // others.
            _sync.Bind(0, null);
            _data = new List<AlertRowV2>();
            _view.ClearRows();
            SetOwnName(UnboundName);
            _view.SetTitle(UnboundName);
            UpdateState();
            _view.ShowToast("That list was deleted from your account.");
        }

        private void OnModelChanged()
        {
            // Fast rows for removed symbols are dropped before the rows are rebuilt, so they
            // cannot reappear.
            ForgetFastRowsNotInTheList();
            ShowRows();
            _view.SetWatchlistUndo(_model.UndoText);
            UpdateState();
            SyncFastFeed();
        }

        private void ForgetFastRowsNotInTheList()
        {
            if (_fast.Count == 0)
                return;
            // Case-insensitive, the same as _fast's keys.
            var inList = new HashSet<string>(_model.Symbols, StringComparer.OrdinalIgnoreCase);
            foreach (string symbol in _fast.Keys.Where(symbol => !inList.Contains(symbol)).ToList())
                _fast.Remove(symbol);
        }

        private void UpdateState()
        {
            if (_sync.ListId == 0)
            {
                string why = _gone ? "That list was deleted. Choose another with Lists in the panel."
                    : !_sync.ServerReady ? "Your lists are being fetched…"
                    : "Choose a list to watch with Lists in the panel, or make a new one.";
                _view.SetWatchlistState(false, why, null);
            }
            else if (!_sync.IsLoaded) _view.SetWatchlistState(false, "Your list is being fetched…", null);
            else if (_sync.TooLong) _view.SetWatchlistState(false, null,
                "This list is longer than a watchlist: it cannot be changed here");
            else if (!_sync.ServerReady) _view.SetWatchlistState(false, null, "Your lists are being fetched…");
            else if (!_sync.CanEdit) _view.SetWatchlistState(false,
                _model.Count == 0 ? "Nothing liked yet. The heart on a chart adds a symbol here." : "Waiting for the list…",
                "TI Pro keeps this list: the heart on a chart adds a symbol to it");
            else _view.SetWatchlistState(true,
                _model.Count == 0 ? "This list is empty. Type a symbol below, or paste a list." : "Waiting for the list…", null);
        }

        #region The tape behind the card lines and the row spark

        /// <summary>Records each row's price on the tape for this update.</summary>
        private void TapePrices(IList<AlertRowV2> rows)
        {
            var now = DateTime.Now;
            foreach (AlertRowV2 row in rows)
            {
                if (string.IsNullOrEmpty(row?.Symbol)) continue;
                var price = SymbolPlusInfo.PriceOf(row.Source);
                if (price.HasValue) _tape.Append(row.Symbol, price.Value, now);
            }
            // Tape entries for symbols no longer in the list are dropped each update.
            _tape.KeepOnly(_model.Symbols);
        }

        /// <summary>Fills the cards' lines from the tape - drawn only while
        /// the cards are what is on screen.</summary>
        private void FillCardLines()
        {
            // Drawing the lines is skipped while the table is showing.
            if (!_view.CardsShowing) return;
            foreach (AlertRowV2 row in _view.Rows)
                if (!string.IsNullOrEmpty(row?.Symbol))
                    row.Series = _tape.Series(row.Symbol);
        }

        private void StartCardQuotes()
        {
            if (_cardTimer == null)
            {
                // Made once and reused; each start only restarts it.
                _cardTimer = new Timer { Interval = CardTickMs };
                _cardTimer.Tick += (s, e) => CardQuotesTick();
            }
            _cardTimer.Start();
            // Ticks once right away, so the cards do not wait half a second for their first
            // quotes.
            CardQuotesTick();
        }

        private void StopCardQuotes()
        {
            _cardTimer?.Stop();
            _quotes.Stop();
        }

        private void CardQuotesTick()
        {
            if (IsDisposed) return;
            // The quote stream pauses when the cards leave.
            if (!_view.CardsShowing) { StopCardQuotes(); return; }

            _quotes.Want(_view.VisibleCardSymbols());
            var moved = _quotes.TakeMoved();
            // A tick with no moved prices changes nothing on screen.
            if (moved.Count == 0) return;

            var now = DateTime.Now;
            foreach (var kv in moved) _tape.Append(kv.Key, kv.Value, now);
            foreach (AlertRowV2 row in _view.Rows)
                if (!string.IsNullOrEmpty(row?.Symbol) && moved.ContainsKey(row.Symbol))
                    row.Series = _tape.Series(row.Symbol);
        }

        #endregion

        private void OnViewChosen(TopListView view)
        {
            GuiEnvironment.RecordUseCase("Watchlist2.View." + view.ToString(), _connectionMaster.SendManager);

            // A failure here is a TOAST, never a broken window: the table is
            // still on screen and the user is the one who asked for this.
            try { ApplyChosenView(view); }
            catch (Exception ex) { _view.ShowToast("Could not show " + view.ToString().ToLowerInvariant() + ": " + ex.Message); }
        }

        /// <summary>Puts the chosen view on screen; the card quotes start or
        /// stop with it.</summary>
        private void ApplyChosenView(TopListView view)
        {
            _view.ShowWatchlistView(view);
            FillCardLines();
            if (_view.CardsShowing) StartCardQuotes();
            else StopCardQuotes();
        }

        /// <summary>The watchlist's own view, for the performance monitor.</summary>
        public TopListView CurrentView { get { return _view.CurrentView; } }

        /// <summary>Builds the shown rows from the chosen order and whatever
        /// the feed has brought, and sets the "N waiting" count.</summary>
        private void ShowRows()
        {
            // Until the server names the columns no row can be built; ShowRows runs again once
            // OnColumnsKnown sets them.
            if (_columns == null) return;      // the server has not said which columns yet
            int symbolColumn = -1;
            for (int i = 0; i < _columns.Count; i++)
                if (_columns[i].InternalCode == "D_Symbol") { symbolColumn = i; break; }
            // Fast rows go in after the list-feed rows; fast rows for symbols that have list-feed
            // rows were removed in TakeData.
            var rows = WatchlistRows.Arrange(_model.Symbols, _data.Concat(_fast.Values), _columns.Count, symbolColumn);
            WatchlistRows.Overlay(rows, _fast, symbolColumn);
            TapePrices(rows);
            _view.ApplyTopList(rows);
            FillCardLines();
            // A placeholder that already has a fast row has numbers, so it is not counted as
            // waiting.
            _waiting = rows.Count(row => WatchlistRows.IsPlaceholder(row) && !_fast.ContainsKey(row.Symbol ?? ""));
            ShowStatus();
            // Runs after _waiting is set, because the timing line depends on the count.
            CheckEditTiming();
        }

        private void ShowStatus()
        {
            string text = _status ?? "";
            // The waiting count shows only while live. Worked: "Live" with 3 placeholders shows
            // "Live · 3 waiting".
            if (text == "Live" && _waiting > 0) text = "Live · " + _waiting + " waiting";
            // Only a change of text reaches the view.
            if (text == _shown) return;
            _shown = text;
            _view.SetStatus(text);
        }

        private void SetStatus(string status)
        {
            _status = status;
            ShowStatus();
        }

        /// <summary>
        /// Starts the clock on one change to the list. Three marks, each the FIRST
        /// time it is reached: the list answered, the list feed confirmed the list,
        /// and the fast feed gave THIS watchlist its first answer. CheckEditTiming
        /// writes the line once every row has something.
        /// </summary>
        private void BeginEditTiming(string what)
        {
            _editWhat = what;
            // -1 means the mark has not been reached; each mark is set only while it is still
            // negative, so it keeps the first time.
            _editSavedMs = _editListMs = _editFastMs = -1;
            _editClock = Stopwatch.StartNew();
        }

        private void CheckEditTiming()
        {
            if (_editClock == null)
                return;
            long now = _editClock.ElapsedMilliseconds;
            // Waiting rows mean the change is not yet complete; the line is written once they fill
            // or after EditTimingGiveUpMs (60s), whichever comes first.
            bool gaveUp = _waiting > 0;
            if (gaveUp && now < EditTimingGiveUpMs)
                return;
            // Cleared before logging so each change writes exactly one line.
            _editClock = null;
            // Every symbol with a row of its own from the list feed is complete
            // by snapshot; otherwise the fast feed filled the rest.
            bool allFilled = _model.Symbols.All(symbol => _data.Any(row =>
                string.Equals(row.Symbol, symbol, StringComparison.OrdinalIgnoreCase)));
            // "never", never a number, when a mark was not reached.
            string Secs(long ms) { return (ms / 1000.0).ToString("0.0") + "s"; }
            // The list mark is shown relative to the save mark; a save that never came counts as
            // 0. Worked: saved at 1200ms and confirmed at 3500ms gives "+2.3s".
            string since(long ms, long from) { return ms >= 0 ? "+" + Secs(ms - Math.Max(0, from)) : "never"; }
            _log("[Watchlist] " + _editWhat +
                ": saved " + (_editSavedMs < 0 ? "never" : Secs(_editSavedMs)) +
                ", list confirmed " + since(_editListMs, _editSavedMs) +
                ", first fast answer " + (_editFastMs < 0 ? "never" : Secs(_editFastMs)) +
                (gaveUp ? ", GAVE UP with " + _waiting + " still with nothing"
                        : ", complete " + (allFilled ? "by snapshot" : "by fast feed")) +
                " (total " + Secs(now) + ")");
        }

        #endregion

        #region The watchlist's own controls

        /// <summary>Adds what was typed or pasted, asking first when the
        /// preview says so.</summary>
        private void OnAddRequested(string text)
        {
            GuiEnvironment.RecordUseCase("Watchlist2.Add", _connectionMaster.SendManager);
            var preview = _sync.Preview(text);
            // No preview means no list is bound.
            if (preview == null)
            {
                _view.ShowToast("Choose a list first (Lists in the panel).");
                return;
            }
            if (preview.NeedsConfirm)
            {
                GuiEnvironment.RecordUseCase("Watchlist2.AddConfirm", _connectionMaster.SendManager);
                _view.ShowWatchlistAddConfirm(
                    string.IsNullOrWhiteSpace(_sync.ListName) ? "this list" : _sync.ListName,
                    preview,
                    () =>
                    {
                        // The marks and the clock start only when the user confirms, so a
                        // cancelled add leaves no timing and no recent symbols.
                        MarkRecent(preview.New);
                        BeginEditTiming("add");
                        string result = _sync.AddText(text);
                        _view.ShowToast(result ?? "Choose a list first (Lists in the panel).");
                    });
                return;
            }
            MarkRecent(preview.New);
            BeginEditTiming("add");
            string added = _sync.AddText(text);
            _view.ShowToast(added ?? "Choose a list first (Lists in the panel).");
        }

        private void OnRemoveRequested(string symbol)
        {
            GuiEnvironment.RecordUseCase("Watchlist2.Remove", _connectionMaster.SendManager);
            if (_sync.Remove(symbol))
                _view.ShowToast("Removed " + symbol);
        }

        private void OnMoveRequested(string symbol, int index)
        {
            GuiEnvironment.RecordUseCase("Watchlist2.Move", _connectionMaster.SendManager);
            _sync.Move(symbol, index);
        }

        private void OnUndoRequested()
        {
            string what = _sync.Undo();
            _view.ShowToast(what == null ? "Nothing to undo" : "Undid: " + what);
        }

        /// <summary>Keep the order as it stands: the arrangement comes off and
        /// the list takes the order on screen.</summary>
        private void OnKeepOrderRequested()
        {
            GuiEnvironment.RecordUseCase("Watchlist2.KeepOrder", _connectionMaster.SendManager);
            // What is ON SCREEN, not the model: when the arrangement is put off the
            // rows are still in arranged order.
            var order = _view.WatchlistSymbols;
            _view.SetArrangement(null);
            _sync.SetOrder(order);
            _view.ShowToast("The list keeps this order");
        }

        private void OnNewListRequested(string name)
        {
            int id = _sync.CreateList(name);
            // A non-positive id means no list was made; the window stays on its current list.
            if (id <= 0)
            {
                _view.ShowToast("Your lists are still being fetched. Try again in a moment.");
                return;
            }
            SwitchList(id, null);
            _view.ShowToast("Made the list “" + _sync.ListName + "”");
            _view.FocusAddBox();
        }

        private void ShowLists()
        {
            _view.ShowWatchlistLists(_sync.Lists(), _sync.ListId, _sync.ServerReady);
        }

        #endregion

        #region The request

        /// <summary>The window's service: the account's own lists. Tests pass
        /// their own.</summary>
        private readonly ISymbolListServer _server;

        /// <summary>Keeps the model in step with the list on the server.</summary>
        private readonly WatchlistSync _sync;

        private void StartRequest()
        {
            StopRequest();
            // With nothing to watch no stream is opened, and the status still reads "Live" so the
            // window does not look stuck.
            if (!_sync.CanWatch || _model.Count == 0)
            {
                _data = new List<AlertRowV2>();
                _fast.Clear();
                ShowRows();
                SetStatus("Live");
                SyncFastFeed();
                return;
            }
            SetStatus("Connecting…");
            // A fresh stream starts its backoff from zero.
            _reconnectDrops = 0;
            _asking = true;
            _feed.Start(_config, TopListTimeFrame.FromConfig(_config).Count);
            SyncFastFeed();
        }

        private void StopRequest()
        {
            // Cleared first, so any feed callbacks already queued see a stopped window and do
            // nothing.
            _asking = false;
            CancelReconnectTimer();
            _feed.Stop();
        }

        /// <summary>A late reconnect must not rebuild a stream after the user
        /// switched lists or closed the watchlist.</summary>
        private void CancelReconnectTimer()
        {
            Timer timer = _reconnectTimer;
            _reconnectTimer = null;
            if (timer == null)
                return;
            timer.Stop();
            timer.Dispose();
        }

        /// <summary>Keeps the fast feed asking for the list's symbols: recent
        /// changes without a row first, then the others without a row, then
        /// the rest.</summary>
        private void SyncFastFeed()
        {
            // Without columns there is nothing to ask the fast feed for; the first list stream
            // brings the columns and then this runs again.
            if (_columns == null) return;   // the first stream carries its own columns
            if (!_sync.CanWatch || _model.Count == 0)
            {
                _fastFeed.Want(new string[0]);
                return;
            }
            _fastFeed.SetColumns(_columns.Select(column => column.InternalCode));

            var hasData = new HashSet<string>(
                _data.Where(row => row != null && !string.IsNullOrEmpty(row.Symbol)).Select(row => row.Symbol),
                StringComparer.OrdinalIgnoreCase);
            var inList = new HashSet<string>(_model.Symbols, StringComparer.OrdinalIgnoreCase);

            // Recently changed watches first, so a few replaced symbols get
            // their columns without waiting behind the rest of the list.
            var remaining = _recent.Where(symbol => inList.Contains(symbol) && !hasData.Contains(symbol)).ToList();
            // Tracks what is already in the order so the later passes add no duplicates,
            // case-insensitively.
            var already = new HashSet<string>(remaining, StringComparer.OrdinalIgnoreCase);
            remaining.AddRange(_model.Symbols.Where(symbol => !hasData.Contains(symbol) && !already.Contains(symbol)));
            // Add returns false for symbols already queued, so this pass appends only the symbols
            // that have rows.
            foreach (string symbol in _model.Symbols)
                if (already.Add(symbol)) remaining.Add(symbol);

            _fastFeed.Want(remaining);
        }

        /// <summary>Recent WATCH CHANGES first, not price movers.</summary>
        private readonly List<string> _recent = new List<string>();

        /// <summary>Keeps the twenty-five symbols most recently asked for at the
        /// FRONT of the order the window asks the symbol feed for.</summary>
        private void MarkRecent(IEnumerable<string> symbols)
        {
            if (symbols == null) return;
            foreach (string symbol in symbols)
            {
                if (string.IsNullOrWhiteSpace(symbol)) continue;
                // Removing case-insensitively before inserting keeps one entry per symbol, now at
                // the front.
                _recent.RemoveAll(held => string.Equals(held, symbol, StringComparison.OrdinalIgnoreCase));
                _recent.Insert(0, symbol);
            }
            // Capped at 25, keeping the newest, so the front of the order stays short.
            if (_recent.Count > 25) _recent.RemoveRange(25, _recent.Count - 25);
        }

        private void OnFastSymbolArrived(string symbol, RowData row,
            IReadOnlyCollection<string> asked)
        {
            // Fast answers can come from another thread; all checks and changes to _fast and _data
            // happen on the UI thread.
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                if (IsDisposed || _columns == null || string.IsNullOrEmpty(symbol))
                    return;
                // Only a symbol still in the list, and not a row the feed has
                // since filled in properly: the fast row steps aside then.
                if (!_model.Symbols.Any(held => string.Equals(held, symbol, StringComparison.OrdinalIgnoreCase)))
                    return;
                // A list-feed row is complete; the fast row would only hide it.
                if (_data.Any(have => string.Equals(have.Symbol, symbol, StringComparison.OrdinalIgnoreCase)))
                    return;
                // Only the first fast answer after a change is timed; later ones leave the mark
                // alone.
                if (_editClock != null && _editFastMs < 0)
                    _editFastMs = _editClock.ElapsedMilliseconds;
                _fast[symbol] = FastRow(symbol, row, asked);
                ShowRows();
            });
        }

        /// <summary>A placeholder row for the symbol, with the cells the fast
        /// feed was asked for filled in.</summary>
        private AlertRowV2 FastRow(string symbol, RowData row,
            IReadOnlyCollection<string> asked)
        {
            int symbolColumn = -1;
            for (int i = 0; i < _columns.Count; i++)
                if (_columns[i].InternalCode == "D_Symbol") { symbolColumn = i; break; }
            var fast = WatchlistRows.Placeholder(symbol, _columns.Count, symbolColumn);
            if (asked != null)
            {
                // Only the cells the fast feed was asked for are filled; every other cell keeps
                // its placeholder text, so stale or missing values are never shown as real.
                var askedSet = new HashSet<string>(asked, StringComparer.Ordinal);
                for (int i = 0; i < _columns.Count; i++)
                {
                    // The symbol cell is already set by the placeholder, and a column with no wire
                    // name cannot have been asked for.
                    if (i == symbolColumn || string.IsNullOrEmpty(_columns[i].WireName)) continue;
                    if (askedSet.Contains(_columns[i].WireName))
                        fast.Cells[i] = _formatter.Format(_columns[i], row);
                }
            }
            return fast;
        }

        private void OnSaved()
        {
            if (_editClock != null && _editSavedMs < 0)
                _editSavedMs = _editClock.ElapsedMilliseconds;
            AskOnceTheServerHasTheList();
        }

        /// <summary>
        /// Ask for a re-read only once the server has the list in ITS data, not when
        /// this window sent the change.
        /// </summary>
        private void AskOnceTheServerHasTheList()
        {
            // Several change notices in a row collapse into a single ask until the queued one
            // runs.
            if (_askScheduled)
                return;
            _askScheduled = true;
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                // Cleared first, so a change that arrives while AskNow runs schedules another ask
                // instead of being swallowed.
                _askScheduled = false;
                if (IsDisposed)
                    return;
                AskNow();
            });
        }

        private void AskNow()
        {
            // A fresh token per ask; only the newest ask's continuation may start the request.
            var token = new object();
            _waitToken = token;
            // Asked for the list the window is bound to.
            int listId = _sync.ListId;
            // The window was unbound between scheduling and running, so there is no list to wait
            // for.
            if (listId == 0) return;   // the list came away while updating
            _feed.WhenServerHasList(listId, () =>
            {
                // The continuation may run on another thread, so it is handed
                // off like OnRowsArrived is.
                MiscHelper.BeginInvokeIfRequired(this, () =>
                {
                    // A stale continuation (an older ask, or one after a list switch or deletion
                    // cleared _waitToken) is dropped, so it cannot restart a stream for the wrong
                    // list.
                    if (IsDisposed || token != _waitToken)
                        return;
                    if (_editClock != null && _editListMs < 0)
                        _editListMs = _editClock.ElapsedMilliseconds;
                    StartRequest();
                });
            });
        }

        void ICanRefreshNow.RefreshNow()
        {
            _columns = null;
            _rowsBeforeColumns = null;
            _data = new List<AlertRowV2>();
            _fast.Clear();
            _view.ClearRows();
            StartRequest();
        }

        #endregion

        #region Which columns

        /// <summary>The server's columns, minus the ones only this window draws.</summary>
        private IList<ColumnInfo> VisibleColumns(IList<ColumnInfo> all)
        {
            var added = new HashSet<string>(AlertConfigColumns.MissingSymbolPlusCodes(_config));
            return all.Where(c => !added.Contains(c.InternalCode)).ToList();
        }

        private void OnColumnsKnown(IList<ColumnInfo> columns)
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                // Answers that arrive after StopRequest belong to a stream this window no longer
                // wants and are dropped.
                if (IsDisposed || !_asking)
                    return;
                // Any answer from the stream clears the drop count, so the backoff restarts at
                // zero after the next drop instead of growing across a long session.
                _reconnectDrops = 0;   // a long-running connection should not back off later.

                var shown = VisibleColumns(columns);
                // Columns are compared by InternalCode in order; only a real change resets the
                // view's columns, so a repeated announcement does not rebuild the table.
                bool changed = _columns == null || _columns.Count != shown.Count ||
                    !_columns.Zip(shown, (x, y) => x.InternalCode == y.InternalCode).All(equal => equal);
                if (changed) { _columns = shown; _view.SetColumns(_columns); }

                SetStatus("Live");
                // Rows that arrived before the columns were held; they are taken now so the first
                // snapshot is not lost.
                if (_rowsBeforeColumns != null)
                {
                    var held = _rowsBeforeColumns;
                    _rowsBeforeColumns = null;
                    TakeData(held);
                }
                else
                {
                    ShowRows();
                }
                SyncFastFeed();
            });
        }

        private void OnRowsArrived(List<RowData> rows)
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                if (IsDisposed || !_asking)
                    return;
                // Same reset as for columns: rows got through, so the next drop starts the backoff
                // over.
                _reconnectDrops = 0;   // datapoints actually got through, so the link is good.

                if (_columns == null)
                {
                    // Rows cannot be formatted without columns, so only the latest batch is kept;
                    // an earlier held batch is replaced, since each batch replaces _data anyway.
                    _rowsBeforeColumns = rows;   // the columns have not come yet
                    return;
                }
                TakeData(rows);
            });
        }

        /// <summary>Moves a feed's disconnect onto the window's own thread and
        /// schedules a reconnect, backing off as the drops add up, so the
        /// window does not go on saying "Live" behind a dead stream.</summary>
        private void OnDisconnected()
        {
            MiscHelper.BeginInvokeIfRequired(this, () =>
            {
                if (IsDisposed || !_asking)
                    return;
                SetStatus("Reconnecting…");
                // A reconnect is already scheduled; the status still says "Reconnecting…" but no
                // second timer is made.
                if (_reconnectTimer != null)
                    return;
                // Counted only when no reconnect is already pending, so a burst of disconnects
                // while one timer waits adds one drop, not several.
                _reconnectDrops++;
                TimeSpan delay = _reconnectDelay.Invoke(_reconnectDrops);
                // A zero delay reconnects straight away on this thread without a timer.
                if (delay <= TimeSpan.Zero)
                {
                    ReconnectNow();
                    return;
                }
                Timer timer = new Timer
                {
                    Interval = (int)Math.Max(1, Math.Min(int.MaxValue, delay.TotalMilliseconds))
                };
                timer.Tick += (s, e) =>
                {
                    // The timer disposes itself before reconnecting, so _reconnectTimer is null
                    // again and the next disconnect can schedule afresh.
                    CancelReconnectTimer();
                    // The user may have switched lists or closed the window while the timer
                    // waited; StopRequest clears _asking, and then nothing is rebuilt.
                    if (!IsDisposed && _asking)
                        ReconnectNow();
                };
                _reconnectTimer = timer;
                timer.Start();
            });
        }

        /// <summary>Runs on the window's own thread: reattaches a dead stream.</summary>
        private void ReconnectNow()
        {
            _feed.Reconnect();
            SyncFastFeed();
        }

        /// <summary>
        /// Turns one feed's rows into this window's own rows and shows them: the
        /// same handoff a Top List Window makes, without the Fields page, the
        /// heart column or the details panel this window does not have.
        /// </summary>
        private void TakeData(List<RowData> data)
        {
            // Extensions see the raw rows and this window's columns before formatting, the same as
            // other list windows.
            if (GuiEnvironment.RowDataExtensions != null)
                foreach (IRowDataExtension handler in GuiEnvironment.RowDataExtensions)
                    handler.HandleRowData(this, OwnName, _columns, data);

            var batch = new List<AlertRowV2>(data.Count);
            foreach (RowData row in data)
            {
                // One cell per column, in column order, so cell i always lines up with
                // _columns[i].
                var cells = new string[_columns.Count];
                for (int i = 0; i < cells.Length; i++) cells[i] = _formatter.Format(_columns[i], row);
                batch.Add(new AlertRowV2
                {
                    Cells = cells,
                    Source = row,
                    Symbol = CommonAlertFields.GetSymbol(row, ""),
                    Direction = AlertColorType.NeutralUnlit,
                    Exchange = CommonAlertFields.GetExchange(row, "")
                });
            }
            // Each batch replaces all list-feed rows; a symbol missing from this batch loses its
            // row and may be filled by the fast feed again.
            _data = batch;

            // A row of its own replaces the fast row.
            foreach (AlertRowV2 row in batch)
                if (!string.IsNullOrEmpty(row?.Symbol))
                    _fast.Remove(row.Symbol);
            ShowRows();
            SyncFastFeed();
        }

        #endregion

        #region Choosing the symbols

        private CyleNia.ZenbeLio.GradientInfo OnCustomGradientRequested(
            CyleNia.ZenbeLio.ColumnInfo column, CyleNia.ZenbeLio.GradientInfo current)
        {
            // The chooser edits a copy, so a cancelled dialog leaves the current gradient as it
            // was.
            var gradientChooser = new GradientColorChooser { GradientInfo = current != null ? current.DeepCopy() : new GradientInfo() };
            using (var chooser = new TopListColorChooser(_connectionMaster, false))
            {
                chooser.LimitToColumn(column);
                chooser.GradientColorChooser = gradientChooser;
                chooser.ShowDialog(this);
                // A cancelled dialog, or an empty gradient, returns null, not the old gradient.
                return chooser.DialogResult == DialogResult.OK && gradientChooser.GradientInfo != null && !gradientChooser.GradientInfo.Empty()
                    ? gradientChooser.GradientInfo
                    : null;
            }
        }

        private void OnAction(string action)
        {
            GuiEnvironment.RecordUseCase("Watchlist2.Rail." + action, _connectionMaster.SendManager);

            // A menu must never throw into the message loop: an open that
            // failed is a toast, and the window still works.
            try { RunAction(action); }
            catch (Exception exception) { _view.ShowToast("Could not " + action + ": " + exception.Message); }
        }

        private void RunAction(string action)
        {
            switch (action)
            {
                case "watchlists":
                    ShowLists();
                    break;

                case "configure":
                    ShowConfiguration();
                    break;

                case "colors":
                    _view.ShowColorPicker();
                    break;

                case "symbolplus":
                    _view.ShowSymbolPlusPicker();
                    break;

                case "stockrace":
                    LaunchStockRace();
                    break;

                case "duplicate":
                    LayoutManager.Instance().Duplicate(this);
                    break;

                case "link":
                    {
                        string header;
                        IReadOnlyList<LinkChannelChoice> choices;
                        BuildLinkChoices(out header, out choices);
                        _view.ShowLinkPicker(header, choices);
                    }
                    break;

                case "dock":
                    {
                        string header;
                        IReadOnlyList<DockMenuItem> items;
                        BuildDockChoices(out header, out items);
                        _view.ShowDockPicker(header, items);
                    }
                    break;

                case "saveas":
                    SaveAs();
                    break;

                case "savedefault":
                    SaveAsDefault();
                    break;
            }
        }

        /// <summary>Hands the watchlist's own symbols to the stock race, with
        /// the list's name as the race's own.</summary>
        private void LaunchStockRace()
        {
            if (GuiEnvironment.OpenNextGenStockRaceOn == null)
            {
                _view.ShowToast("The stock race is not available in this build.");
                return;
            }
            if (_model.Count == 0)
            {
                _view.ShowToast("Add some symbols to race first.");
                return;
            }
            // A copy of the symbols, taken at launch.
            GuiEnvironment.OpenNextGenStockRaceOn(_model.Symbols.ToList(), _sync.ListName, this);
        }

        private void OnLinkChosen(LinkChannelChoice choice)
        {
            GuiEnvironment.RecordUseCase("Watchlist2.Link", _connectionMaster.SendManager);
            ApplyLinkChoice(choice);
        }

        private void OnDockChosen(DockMenuItem item)
        {
            GuiEnvironment.RecordUseCase("Watchlist2.Dock." + item.Action, _connectionMaster.SendManager);
            try { ApplyDockChoice(item); }
            catch (Exception exception) { _view.ShowToast("Could not dock: " + exception.Message); }
        }

        public void ShowConfiguration()
        {
            var wrapper = new ModernConfigWindowWrapper(ConfigurationType.TopList, _connectionMaster)
            {
                OwnerWindow = this,
                InitialConfig = _config,
                OnlyShowColumns = true,
                Palette = ModernThemeService.OwnPalette(_view.Resources),
                Accent = ModernThemeService.OwnAccent(_view.Resources)
            };
            wrapper.ShowIt();
            if (wrapper.Canceled) return;

            var columns = AlertConfigColumns.ShowCodes(wrapper.Strategy.GetColumnConfig());
            // A config with no columns is refused and the window keeps its current columns.
            if (columns.Count == 0)
            {
                _view.ShowToast("Choose at least one column.");
                return;
            }
            // Only the columns change: the list and the rest of the config stay
            // this window's own.
            _config = WatchlistConfig.WithColumns(_config, columns);
            // The old columns and rows no longer match; the new stream sends its own columns and
            // the rows follow them.
            _columns = null;
            _rowsBeforeColumns = null;
            _data = new List<AlertRowV2>();
            _fast.Clear();
            _view.ClearRows();
            _view.SetColumnOrder(AlertConfigColumns.ShowCodes(_config));
            StartRequest();
        }

        #endregion

        #region Saving

        private void SaveAs()
        {
            LayoutManager layout = LayoutManager.Instance();
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                if (layout.Directory != null)
                    dialog.InitialDirectory = layout.Directory;
                dialog.Filter = "Window files (*.WTI)|*.WTI";
                dialog.DefaultExt = "WTI";
                // The file name used last is offered again; otherwise the name starts with
                // "Watchlist" and the window's own name.
                dialog.FileName = FileNameMethod.QuoteFileName(_fileNameSaved ?? ("Watchlist " + OwnName));
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    layout.SaveOne(this, dialog.FileName);
                    _fileNameSaved = System.IO.Path.GetFileName(dialog.FileName);
                    _view.ShowToast("Saved " + _fileNameSaved);
                } catch (Exception exception)
                {
                    MessageBox.Show(this, "The window could not be saved: " + exception.Message,
                        "Save as", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        private void SaveAsDefault()
        {
            LayoutManager layout = LayoutManager.Instance();
            // With no layout directory there is nowhere to save the default, and nothing is said.
            if (layout.Directory == null) return;
            try
            {
                layout.SaveOne(this, System.IO.Path.Combine(layout.Directory, DefaultFileName));
                _view.ShowToast("Saved as the default for new Watchlist Windows v2");
            } catch (Exception exception)
            {
                MessageBox.Show(this, "The default could not be saved: " + exception.Message,
                    "Save as default", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        #endregion

        #region Symbol linking

        private void OnRowActivated(AlertRowV2 row, bool doubleClick)
        {
            // Single clicks link only when the environment allows it; double clicks always link.
            if (!doubleClick && !GuiEnvironment.IntegrationSupportSingleClick)
                return;
            if (string.IsNullOrEmpty(row.Symbol))
                return;
            GuiEnvironment.RecordExternalLinkingUseCase(row.Symbol, "Watchlist2", _connectionMaster.SendManager);
            GuiEnvironment.sendSymbolToExternalConnector(
                row.Symbol, row.Exchange, null, this, row.Source, false, "", false, _linkChannel,
                GuiEnvironment.GetDockWindowID(this));
        }

        #endregion

        #region Layout save/restore

        public override WindowIconCache WindowIconCache
        {
            get { return WatchlistIcon; }
        }

        public override void SaveLayout(XmlNode parent)
        {
            XmlNode node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize);
            XmlHelper.SetProperty(node, "CONFIG", _config);
            XmlHelper.SetProperty(node, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            // An unbound window saves no id or order; on restore LIST_ID falls back to "0".
            if (_sync.ListId != 0)
            {
                XmlHelper.SetProperty(node, "LIST_ID", _sync.ListId.ToString(global::System.Globalization.CultureInfo.InvariantCulture));
                // The order too: a watchlist reopened while the account's list
                // is still being fetched shows what it last knew, at once.
                XmlHelper.SetProperty(node, "ORDER", string.Join(",", _model.Symbols));
            }
            XmlHelper.SetProperty(node, "RAIL_PINNED", (_view.RailPin == AlertRailPin.Open).ToString());
            XmlHelper.SetProperty(node, "RAIL_PIN_COLLAPSED", (_view.RailPin == AlertRailPin.Collapsed).ToString());
            string edge = AlertRailEdges.ToSaved(_view.RailEdge);
            if (edge != null)
                XmlHelper.SetProperty(node, "RAIL_EDGE", edge);
            string display = AlertRailDisplays.ToSaved(_view.RailDisplay);
            if (display != null)
                XmlHelper.SetProperty(node, "RAIL_DISPLAY", display);
            string noteFold = AlertNotice.FoldToSaved(_view.NoticeFolded);
            if (noteFold != null)
                XmlHelper.SetProperty(node, "NOTICE_FOLDED", noteFold);
            if (_view.OwnThemeName != null) XmlHelper.SetProperty(node, "OWN_THEME", _view.OwnThemeName);
            if (_view.OwnAccentName != null) XmlHelper.SetProperty(node, "OWN_ACCENT", _view.OwnAccentName);
            XmlHelper.SetProperty(node, "LINK_CHANNEL", _linkChannel);
            _view.ColorSettings.Save(node);
            _view.SymbolPlus.Save(node);
            AlertSavedColumnWidths.Save(node, _view.ColumnWidths);
            var sort = _view.SortSpec;
            if (sort != null)
            {
                XmlHelper.SetProperty(node, "SORT_COLUMN", sort.ColumnCode);
                XmlHelper.SetProperty(node, "SORT_DESCENDING", sort.Descending.ToString());
            }
            string view = WatchlistViews.ToSaved(_view.CurrentView);
            if (view != null)
                XmlHelper.SetProperty(node, "VIEW", view);
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition,
                null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            _view.RailPin = AlertRailState.PinFromSaved(
                XmlHelper.Property(description, "RAIL_PINNED", null),
                XmlHelper.Property(description, "RAIL_PIN_COLLAPSED", null));
            _view.RailEdge = AlertRailEdges.FromSaved(
                XmlHelper.Property(description, "RAIL_EDGE", null));
            _view.RailDisplay = AlertRailDisplays.FromSaved(
                XmlHelper.Property(description, "RAIL_DISPLAY", null));
            _view.NoticeFolded = AlertNotice.FoldFromSaved(
                XmlHelper.Property(description, "NOTICE_FOLDED", null));
            _view.SetOwnTheme(
                XmlHelper.Property(description, "OWN_THEME", null),
                XmlHelper.Property(description, "OWN_ACCENT", null));
            RestoreLinkChannel(description);
            _view.ColorSettings = AlertColorSettings.Load(description);
            _view.SymbolPlus = SymbolPlusSettings.Load(description);
            _view.SetColumnWidths(AlertSavedColumnWidths.Load(description));
            var savedSortColumn = XmlHelper.Property(description, "SORT_COLUMN", null);
            // A saved sort is applied only when a column was named; SORT_DESCENDING defaults to
            // true.
            if (!string.IsNullOrEmpty(savedSortColumn))
                _view.SetArrangement(new AlertSortSpec(savedSortColumn,
                    XmlHelper.Property(description, "SORT_DESCENDING", true), SortGrouping.None));
            // Last: the chosen view.
            ApplyChosenView(WatchlistViews.FromSaved(XmlHelper.Property(description, "VIEW", null)));
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE,
                (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode,
                 string mainDockPanelName, string mainDockPanelTitle, string dockPanelID) =>
                {
                    IConnectionMaster connection = GuiEnvironment.FindConnectionMaster(
                        XmlHelper.Property(description, "CONNECTION", ""));
                    // A layout whose connection is no longer here opens nothing.
                    if (connection == null)
                        return;
                    WatchlistWindowV2 window = FromLayout(connection, description);
                    window.Restore(description, ignorePosition, cascadePosition, dockPanelMode,
                        mainDockPanelName, mainDockPanelTitle, dockPanelID);
                    if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                    {
                        GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                        GuiEnvironment.SetWindowOpeningPosition(window);
                    }
                });
        }

        // The server and the list feed are parameters only so the window can
        // be driven by a test's own copies; nobody else passes them.
        public static WatchlistWindowV2 FromLayout(IConnectionMaster connectionMaster,
            XmlNode description, ISymbolListServer lists = null, IWatchlistFeed feed = null)
        {
            int listId;
            // A missing or unreadable LIST_ID leaves listId at 0, so the window opens unbound and
            // asks for a list.
            int.TryParse(XmlHelper.Property(description, "LIST_ID", "0"), System.Globalization.NumberStyles.Integer,
                global::System.Globalization.CultureInfo.InvariantCulture, out listId);
            string[] order = XmlHelper.Property(description, "ORDER", "")
                .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            // An empty CONFIG makes the constructor build a fresh config for listId.
            return new WatchlistWindowV2(connectionMaster, listId,
                XmlHelper.Property(description, "CONFIG", ""), order, lists, feed);
        }

        #endregion
    }
}
