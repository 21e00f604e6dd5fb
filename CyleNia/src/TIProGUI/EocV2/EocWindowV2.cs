/*
 * Shows signal rows from a feed in a dockable alert grid, or covers the grid with a message when
 * the account's access is not allowed. The constructor wires the view's events and builds the cell
 * formatter, then calls CheckAccess, which starts the feed once and locks or unlocks the window.
 * Each signal is marshalled onto the UI thread when needed and passed to TakeSignal, which
 * completes, filters and de-repeats it, then keeps it in a capped held list. A row is added to the
 * grid only while the window is unlocked; Unlock and a sort change rebuild the grid from the held
 * list. SaveLayout and SaveClassicLayout write the window's state to layout XML, Restore reads it
 * back, and RegisterLayout lets the layout manager rebuild a window from a saved node.
 */
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernActions;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.PerformanceMonitorV2;
using CyleNia.TIProGUI.SaveToCloudV2;
using CyleNia.XML;
using WpfGrid = System.Windows.Controls.Grid;

namespace CyleNia.TIProGUI.EocV2
{
    public sealed class EocWindowV2 : DockableWindowV2, IGrid, IAccountStatusChanged, ISaveClassicLayout, IPerformanceCounted
    {
        /// <summary>
        /// Written as the form type by SaveLayout and registered by RegisterLayout, so a saved
        /// window can be rebuilt only while the two stay equal.
        /// </summary>
        public const string FORM_TYPE = "END_OF_CANDLE_WINDOW_V2";
        /// <summary>The form this window saves the classic layout under.</summary>
        public const string ClassicFormType = "END_OF_CANDLE";
        /// <summary>The file the default layout is saved to, in the layout directory.</summary>
        public const string DefaultFileName = "DEFAULT_END_OF_CANDLE_V2.WTI";
        /// <summary>
        /// Cap on the held list: when the 2001st signal is accepted, TakeSignal drops the oldest,
        /// so only the newest 2000 are kept.
        /// </summary>
        const int MaxHeld = 2000;

        readonly IConnectionMaster _connectionMaster;
        readonly AlertWindowV2View _view;
        readonly AlertCellFormatter _formatter;
        readonly AlertActions _actions;
        readonly IEocFeed _feed;
        readonly EocKind _kind;
        /// <summary>
        /// Chosen from the kind once in the constructor and fixed for the window's life; restored
        /// column codes and sort columns are checked against it.
        /// </summary>
        readonly System.Collections.Generic.IList<CyleNia.ZenbeLio.ColumnInfo> _columns;
        /// <summary>
        /// Current column order as column codes, replaced when the view reports a reorder or a
        /// layout is restored, and saved into both layouts.
        /// </summary>
        System.Collections.Generic.List<string> _order;
        static readonly WindowIconCache EocIcon = new WindowIconCache("END_OF_CANDLE");
        public override WindowIconCache WindowIconCache { get { return EocIcon; } }
        /// <summary>
        /// Every accepted signal, oldest first, kept even while the window is locked so Unlock and
        /// a sort can rebuild the grid; only the "clear" action and the MaxHeld cap shrink it.
        /// </summary>
        readonly System.Collections.Generic.List<RowData> _held = new System.Collections.Generic.List<RowData>();
        /// <summary>
        /// Replaced as a whole by SetFilters; the public Filters property hands out a clone, so
        /// callers cannot change it in place.
        /// </summary>
        EocFilters _filters = new EocFilters();
        /// <summary>
        /// Null means "No repeat" is off.
        /// </summary>
        AlertNoRepeat _noRepeat;
        string _requestedName;
        /// <summary>
        /// File name only, without directory, of the last successful Save as, offered again as the
        /// suggested name.
        /// </summary>
        string _fileNameSaved;
        string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        /// <summary>
        /// Set on every Lock call; null means the locked view shows no link text and a click does
        /// nothing.
        /// </summary>
        string _marketingLink;

        readonly WpfGrid _content;
        readonly EocLockedView _lockedView;
        bool _locked;
        /// <summary>
        /// True only while SaveAsDefault's save runs, so SaveLayout then leaves out the category,
        /// filters and window name.
        /// </summary>
        bool _savingDefault;
        /// <summary>
        /// Set once the feed has started; a failed start leaves it false, so the next CheckAccess
        /// tries again.
        /// </summary>
        bool _listening;
        /// <summary>
        /// Set first on close, so signals and account checks already queued on the UI thread return
        /// without touching the view.
        /// </summary>
        bool _closed;

        /// <summary>
        /// Key of the column order in the modern layout; the codes are URI-escaped and joined with
        /// ';'.
        /// </summary>
        const string ColumnOrderProperty = "COLUMN_ORDER";

        /// <summary>
        /// Passes no feed and no general info, so the main constructor falls back to a connection
        /// feed and the general info of the connection's send manager.
        /// </summary>
        public EocWindowV2(IConnectionMaster connectionMaster, EocKind kind)
            : this(connectionMaster, kind, null, null)
        {
        }

        /// <summary>
        /// Steps run in order: kind and columns, view and its events, actions, locked view and host
        /// grid, formatter, title and columns, then the feed and the first access check.
        /// </summary>
        public EocWindowV2(IConnectionMaster connectionMaster, EocKind kind, IEocFeed feed, CyleNia.ZenbeLio.GeneralInfo info)
        {
            _connectionMaster = connectionMaster ?? throw new System.ArgumentNullException("connectionMaster");
            // A null kind becomes the default one; everything below reads _kind, so it is set
            // before any other step.
            _kind = kind ?? EocKind.Default;
            _columns = EocColumns.For(_kind);
            // The starting order is the column codes in the order the kind defines them.
            _order = EocColumns.CodesOf(_columns);
            Name = "EocWindowV2";
            SetOwnName(BaseWindowName);
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimum;
            BackColor = System.Drawing.Color.FromArgb(0x05, 0x08, 0x0B);

            _view = new AlertWindowV2View();
            ConfigureView();
            _view.ActionRequested += OnAction;
            _view.DockChosen += OnDockChosen;
            _view.LinkChosen += OnLinkChosen;
            _view.LinkManageRequested += ManageLinkChannels;
            _view.RowActivated += OnRowActivated;
            _view.SortSpecChosen += OnSortSpecChosen;
            _view.NoRepeatChosen += ApplyNoRepeat;
            _view.ColumnOrderChanged += OnColumnOrderChanged;
            _view.CustomGradientRequested += OnCustomGradientRequested;
            // A colour change only records a use case; the colours themselves are saved from the
            // view in SaveLayout.
            _view.ColorsChanged += () => GuiEnvironment.RecordUseCase(_kind.UseCase + ".Colors", _connectionMaster.SendManager);
            _view.StatusNoteChanged += SetCaptionNote;
            // Called once with the view's current note so the caption matches before any change
            // event fires.
            SetCaptionNote(_view.StatusNote);

            // The actions read the window's own name through a delegate, so a later rename is seen
            // without rebuilding them.
            _actions = new AlertActions(this, AlertActionsFor.EndOfCandle, () => OwnName, null);
            _actions.Docked = () => IsDocked;
            // Rows the view reports as newly added are handed on to the actions.
            _view.LiveAlertsAdded += rows => _actions.OnLiveAlerts(rows);
            ShowActionsState();

            // Starts collapsed; CheckAccess decides which of the two views is shown.
            _lockedView = new EocLockedView();
            _lockedView.Visibility = System.Windows.Visibility.Collapsed;
            _lockedView.LinkClicked += OpenMarketingLink;

            // Both views sit in the same grid cell and only one is visible at a time; sharing the
            // view's resources lets the locked view resolve the same theme resources.
            _content = new WpfGrid();
            _content.Resources = _view.Resources;
            _content.Children.Add(_view);
            _content.Children.Add(_lockedView);
            Controls.Add(HostInFrame(_content));

            // cell formatters BEFORE the feed starts: signals build their rows
            // the moment the first one arrives
            if (!IsHandleCreated) CreateHandle();
            // A passed-in general info is used as given; otherwise the one for the connection's
            // send manager is looked up.
            _formatter = new AlertCellFormatter(info ?? GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager));

            EocIcon.SetIcon(this, false);
            
            _view.SetTitle(OwnName);
            setGridLines();
            // The order is set before the columns, the same sequence RestoreColumnOrder uses.
            _view.SetColumnOrder(_order);
            _view.SetColumns(_columns);

            // The signal handler is attached before CheckAccess starts the feed, so signals raised
            // once the feed starts reach the window.
            _feed = feed ?? new ConnectionEocFeed(connectionMaster);
            _feed.SignalArrived += OnSignal;
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            CheckAccess();
        }
        protected override System.Drawing.Size DefaultClientSize { get { return new System.Drawing.Size(1000, 520); } }
        protected override System.Drawing.Size FloatingMinimum { get { return FloatingMinimumFor(200); } }
        protected override string LinkChannel { get { return _linkChannel; } set { _linkChannel = value; } }
        protected override string LinkIconPrefix { get { return "Q"; } }
        protected override System.Windows.Media.Geometry FrameGlyph { get { return ModernIcons.Get("Mc.Icon.EndOfCandle"); } }
        protected override bool ShowsLinkDot { get { return false; } }

        /// <summary>
        /// Copies the global grid-lines setting onto the view.
        /// </summary>
        public void setGridLines() { _view.ShowGridLines = GuiEnvironment.ShowGridLines; }
        /// <summary>
        /// Reports one grid and the number of rows the view holds now, not the number of held
        /// signals.
        /// </summary>
        int IPerformanceCounted.PerformanceGrids { get { return 1; } }
        int IPerformanceCounted.PerformanceRows { get { return _view.RowCount; } }

        public AlertWindowV2View View { get { return _view; } }
        public EocKind Kind { get { return _kind; } }
        public EocFilters Filters { get { return _filters.Clone(); } }
        public AlertActions WindowActions { get { return _actions; } }
        /// <summary>
        /// Counts held signals, which can exceed the shown rows while locked.
        /// </summary>
        public int SignalsHeld { get { return _held.Count; } }
        public bool IsLocked { get { return _locked; } }
        public EocLockedView LockedView { get { return _lockedView; } }
        public int? NoRepeatMinutes { get { return _noRepeat == null ? (int?)null : _noRepeat.Minutes; } }

        /// <summary>
        /// The flag is set before the handler is detached and the feed disposed, so work already
        /// queued for the UI thread stops at its _closed check.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _closed = true;
            _feed.SignalArrived -= OnSignal;
            _feed.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// Blank or whitespace becomes null and other text is trimmed; an unchanged value returns
        /// early, otherwise the own name and title are reset from BaseWindowName. For example "
        /// Gaps " stores "Gaps", while "   " stores null and the title falls back to the kind's
        /// title.
        /// </summary>
        public string RequestedWindowName { get { return _requestedName; } set {
            string name = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            if (name == _requestedName)
                return;
            _requestedName = name;
            SetOwnName(BaseWindowName);
            _view.SetTitle(BaseWindowName);
        } }
        public string BaseWindowName { get { return _requestedName ?? _kind.Title; } }

        /// <summary>
        /// Hides three rail items the window does not use, relabels the configure and collaborate
        /// items, and sets the row nouns and the kind's empty text.
        /// </summary>
        void ConfigureView()
        {
            _view.SetRailItemVisible("history", false);
            _view.SetRailItemVisible("oddsmaker", false);
            _view.SetRailItemVisible("moneymachine", false);
            _view.SetRailItem("configure", "Filters", "Choose which signals the window shows");
            _view.SetRailItem("collaborate", "Save to cloud", "Keep this window in your cloud");
            _view.SetRowNouns("signal", "signals");
            _view.SetEmptyText(EocText.EmptyText(_kind));
        }

        /// <summary>Reads the account and shows the window on it. Called
        /// when the window appears and every time the connection says the
        /// account changed.</summary>
        public void CheckAccess()
        {
            // Account changes can arrive after close, so a closed or disposed window is left
            // alone.
            if (_closed || IsDisposed)
                return;
            // Access depends on whether the account status is valid and on the global
            // authorizations.
            EocAccess access = EocAccessRules.Evaluate(
                _connectionMaster.LoginManager.AccountStatus == CyleNia.ZenbeLio.AccountStatus.Valid,
                GuiEnvironment.Authorizations);
            // The feed starts whatever the access is, so signals are held while locked and shown
            // by Unlock once access is allowed.
            StartFeed();
            // Actions are allowed only when access is allowed.
            _actions.Settings.setAllowed(access == EocAccess.Allowed);
            if (access == EocAccess.Allowed)
                Unlock();
            else
                Lock(access);
        }

        /// <summary>
        /// Access is checked again each time the window becomes visible.
        /// </summary>
        protected override void OnVisibleChanged(System.EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
                CheckAccess();
        }

        /// <summary>
        /// The status change may be raised off the UI thread, so the check is posted to the
        /// window's thread in that case.
        /// </summary>
        public void onAccountStatusChanged()
        {
            if (InvokeRequired)
                BeginInvoke(new MethodInvoker(CheckAccess));
            else
                CheckAccess();
        }

        /// <summary>
        /// Runs the start at most once successfully; a failure shows a toast and leaves the feed
        /// stopped until the next CheckAccess.
        /// </summary>
        void StartFeed()
        {
            if (_listening)
                return;
            try
            {
                _feed.Start(_kind.Category);
                _listening = true;
            }
            catch (System.Exception e)
            {
                _view.ShowToast("Could not listen for signals: " + e.Message);
            }
        }

        /// <summary>The marketing message replaces the grid entirely.</summary>
        void Lock(EocAccess access)
        {
            // The configured culture text is used when present, otherwise the fallback sentence.
            string message = EocAccessRules.Message(access, MarketingText("MARKETING_MESSAGE", "You do not have permission to use this window."));
            _marketingLink = EocAccessRules.LinkFor(access, GuiEnvironment.MarketingLink, GuiEnvironment.UserMarketingData);
            // Link text is shown only when the rules return a link.
            string linkText = _marketingLink == null ? null : MarketingText("MARKETING_MESSAGE_LEARN", "Click here to learn more.");
            _lockedView.Show(message, linkText);
            _view.SetStatus("Not available");
            _view.SetEmptyText(message);
            if (_locked)
                return;
            _locked = true;
            _view.HideOverlay();
            _view.CloseActions();
            // Only the grid rows are cleared; the held signals stay for Unlock.
            _view.ClearRows();
            _view.Visibility = System.Windows.Visibility.Collapsed;
            _lockedView.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Swaps the views back and rebuilds the grid from the held signals only when leaving the
        /// locked state; status and empty text are reset on every call.
        /// </summary>
        void Unlock()
        {
            if (_locked)
            {
                _locked = false;
                _lockedView.Visibility = System.Windows.Visibility.Collapsed;
                _view.Visibility = System.Windows.Visibility.Visible;
                ShowHeld();
            }
            _view.SetStatus("Live");
            _view.SetEmptyText(EocText.EmptyText(_kind));
        }

        /// <summary>
        /// Reads the TEXT property for the current culture from the named node of the XML config;
        /// any exception, such as a missing node, returns the fallback.
        /// </summary>
        static string MarketingText(string node, string fallback)
        {
            try
            {
                return XmlHelper.PropertyForCulture(XmlHelper.Node(GuiEnvironment.XmlConfig, node), "TEXT", fallback);
            }
            catch (System.Exception)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Does nothing without a link; a failure to open it becomes a toast rather than an
        /// exception.
        /// </summary>
        void OpenMarketingLink()
        {
            if (string.IsNullOrEmpty(_marketingLink))
                return;
            try
            {
                OpenLink(_marketingLink);
            }
            catch (System.Exception e)
            {
                _view.ShowToast("Could not open the link: " + e.Message);
            }
        }

        /// <summary>
        /// The closed check sits inside the posted delegate because the window can close between
        /// posting and running.
        /// </summary>
        void OnSignal(RowData row)
        {
            MiscHelper.BeginInvokeIfRequired(this, new MethodInvoker(() =>
            {
                if (_closed || IsDisposed)
                    return;
                TakeSignal(row);
            }));
        }

        /// <summary>
        /// Completes the row, filters it, applies "No repeat", prefetches symbol details, holds it,
        /// and adds it to the grid unless locked; a row rejected by a filter or by "No repeat" is
        /// neither held nor shown.
        /// </summary>
        public void TakeSignal(RowData row)
        {
            // Completion runs first, so the filters and "No repeat" see the completed row.
            EocRowMath.Complete(row);
            if (!_filters.Shows(row))
                return;
            // A row without a symbol yields "", which still goes through "No repeat" but skips the
            // prefetch.
            string symbol = CommonAlertFields.GetSymbol(row, "");
            if (_noRepeat != null && !_noRepeat.Accept(symbol, CommonAlertFields.GetTime(row)))
                return;
            // prefetch the symbol details the cells will need, so a cell shows
            // a value when it first asks instead of waiting for the answer
            if (!string.IsNullOrEmpty(symbol))
            {
                try
                {
                    // A failed prefetch is ignored; the signal is still held and shown.
                    _connectionMaster.SymbolDetailsCacheManager.Request(symbol);
                }
                catch (System.Exception) { }
            }
            _held.Add(row);
            // Trim example: at 2001 held, RemoveRange(0, 1) drops the single oldest row.
            if (_held.Count > MaxHeld)
                _held.RemoveRange(0, _held.Count - MaxHeld);
            if (_locked)
                return;
            // Adds just this row and passes true, where ShowHeld passes false when rebuilding the
            // grid.
            _view.AddRows(EocRows.Build(new[] { row }, _columns, _formatter, _kind), true);
        }

        /// <summary>
        /// Replaces every grid row with rows built from all held signals; used after Unlock and
        /// after a sort is chosen.
        /// </summary>
        void ShowHeld()
        {
            _view.ClearRows();
            if (_held.Count > 0)
                _view.AddRows(EocRows.Build(_held, _columns, _formatter, _kind), false);
        }

        /// <summary>
        /// Null turns "No repeat" off; a value builds a new tracker seeded with the symbol and time
        /// of every row now in the grid, so symbols already shown are held back for the chosen
        /// minutes.
        /// </summary>
        void ApplyNoRepeat(int? minutes)
        {
            if (!minutes.HasValue)
                _noRepeat = null;
            else
            {
                _noRepeat = new AlertNoRepeat(minutes.Value);
                // the window is what it shows, so what it shows is what counts
                foreach (AlertRowV2 row in _view.Rows)
                    _noRepeat.Seed(row.Symbol, CommonAlertFields.GetTime(row.Source));
            }
            _view.SetNoRepeatStatus(minutes);
        }

        /// <summary>
        /// The card gets the current filters, the requested name (null when the kind's title is
        /// used), the title and whether the kind has range columns; applying calls OnFiltersApplied
        /// and closing hides the overlay.
        /// </summary>
        void ShowFiltersCard()
        {
            EocFiltersCard card = new EocFiltersCard();
            card.Show(_filters, _requestedName, _kind.Title, _kind.HasRangeColumns);
            card.Applied += OnFiltersApplied;
            card.Closed += _view.HideOverlay;
            _view.ShowOverlay(card);
        }

        /// <summary>
        /// The filters are set before the name, and the name goes through the RequestedWindowName
        /// setter, so a blank name falls back to the kind's title.
        /// </summary>
        void OnFiltersApplied(EocFilters filters, string name)
        {
            GuiEnvironment.RecordUseCase(_kind.UseCase + ".Filters", _connectionMaster.SendManager);
            SetFilters(filters);
            RequestedWindowName = name;
        }

        /// <summary>Puts filters on the window.</summary>
        public void SetFilters(EocFilters filters)
        {
            EocFilters chosen = filters ?? new EocFilters();
            _filters = _kind.HasRangeColumns ? chosen.Clone() : chosen.WithoutRangeLimits();
            ShowFiltersState();
        }

        void ShowFiltersState()
        {
            _view.SetRailItem("configure", "Filters", EocText.FiltersSummary(_filters));
        }

        /// <summary>
        /// Ignored while locked; the use case is recorded before running, and any failure becomes a
        /// toast such as "Could not sort: ...".
        /// </summary>
        void OnAction(string action)
        {
            if (_locked)
                return;
            GuiEnvironment.RecordUseCase(_kind.UseCase + ".Rail." + action, _connectionMaster.SendManager);
            try
            {
                RunAction(action);
            }
            catch (System.Exception e)
            {
                _view.ShowToast("Could not " + action + ": " + e.Message);
            }
        }

        /// <summary>
        /// An action name not listed falls through and does nothing.
        /// </summary>
        void RunAction(string action)
        {
            switch (action)
            {
                case "configure":
                    ShowFiltersCard();
                    break;
                case "sort":
                    _view.ShowSortPicker();
                    break;
                case "symbolplus":
                    _view.ShowSymbolPlusPicker();
                    break;
                case "colors":
                    _view.ShowColorPicker();
                    break;
                case "actions":
                    ShowActionsCard();
                    break;
                case "collaborate":
                    KeepInCloud();
                    break;
                case "duplicate":
                    LayoutManager.Instance().Duplicate(this, false, "", "", "");
                    break;
                case "link":
                    {
                        string linkTitle;
                        System.Collections.Generic.IReadOnlyList<LinkChannelChoice> linkChoices;
                        BuildLinkChoices(out linkTitle, out linkChoices);
                        _view.ShowLinkPicker(linkTitle, linkChoices);
                        break;
                    }
                case "dock":
                    {
                        string dockTitle;
                        System.Collections.Generic.IReadOnlyList<DockMenuItem> dockItems;
                        BuildDockChoices(out dockTitle, out dockItems);
                        _view.ShowDockPicker(dockTitle, dockItems);
                        break;
                    }
                case "clear":
                    // Clearing empties both the held list and the grid, so a later rebuild does
                    // not bring old signals back.
                    _held.Clear();
                    _view.ClearRows();
                    break;
                case "saveas":
                    SaveAs();
                    break;
                case "savedefault":
                    SaveAsDefault();
                    break;
            }
        }

        void OnLinkChosen(LinkChannelChoice choice)
        {
            GuiEnvironment.RecordUseCase(_kind.UseCase + ".Link", _connectionMaster.SendManager);
            ApplyLinkChoice(choice);
        }

        void OnDockChosen(DockMenuItem item)
        {
            GuiEnvironment.RecordUseCase(_kind.UseCase + ".Dock." + item.Action, _connectionMaster.SendManager);
            try
            {
                ApplyDockChoice(item);
            }
            catch (System.Exception e)
            {
                _view.ShowToast("Could not dock: " + e.Message);
            }
        }

        /// <summary>
        /// A non-null sort turns "No repeat" off; choosing no sort leaves it as it was. The grid is
        /// then rebuilt from every held signal under the new arrangement.
        /// </summary>
        void OnSortSpecChosen(AlertSortSpec spec)
        {
            GuiEnvironment.RecordUseCase(_kind.UseCase + ".Sort", _connectionMaster.SendManager);
            // "No repeat" and a sort do not go together, so choosing a sort
            // turns "No repeat" off
            if (spec != null)
                ApplyNoRepeat(null);
            _view.SetArrangement(spec);
            ShowHeld();
        }

        void OnColumnOrderChanged(System.Collections.Generic.IList<string> order)
        {
            // Copies the list, so later changes to the view's list do not alter the saved order.
            _order = new System.Collections.Generic.List<string>(order);
        }

        /// <summary>
        /// The editor works on a deep copy of the current gradient, or on a new one, with the
        /// grid's source rows as samples; a null or empty result returns null.
        /// </summary>
        CyleNia.ZenbeLio.GradientInfo OnCustomGradientRequested(CyleNia.ZenbeLio.ColumnInfo column, CyleNia.ZenbeLio.GradientInfo current)
        {
            CyleNia.ZenbeLio.GradientInfo result = CyleNia.TIProGUI.ModernConfig.GradientEditorWindow.Edit(
                this, _connectionMaster, column,
                current == null ? new CyleNia.ZenbeLio.GradientInfo() : current.DeepCopy(),
                _view.Rows.Select(r => r.Source).Where(r => r != null), _columns);
            return result == null || result.Empty() ? null : result;
        }

        /// <summary>
        /// Popping up is offered only when undocked; the chosen settings are adopted, recorded and
        /// shown on the rail.
        /// </summary>
        void ShowActionsCard()
        {
            _view.ShowActions(
                new ActionsCardRequest
                {
                    Current = _actions.Settings,
                    Owner = this,
                    Kind = AlertActionsFor.EndOfCandle,
                    WindowName = OwnName,
                    CanPopUp = !IsDocked
                },
                chosen =>
                {
                    GuiEnvironment.RecordUseCase(_kind.UseCase + ".Actions", _connectionMaster.SendManager);
                    _actions.Adopt(chosen);
                    ShowActionsState();
                });
        }

        void ShowActionsState()
        {
            _view.SetActionsState(_actions.Summary, _actions.IsLit);
        }

        /// <summary>
        /// _actions is still null until the constructor reaches it, so a parent change before then
        /// skips the refresh.
        /// </summary>
        protected override void OnParentChanged(System.EventArgs e)
        {
            base.OnParentChanged(e);
            if (_actions != null)
                ShowActionsState();
        }

        /// <summary>
        /// A single click acts only when the integration setting allows it; rows without a symbol
        /// or source are ignored, and the symbol is sent on the window's link channel with its dock
        /// window id.
        /// </summary>
        void OnRowActivated(AlertRowV2 row, bool doubleClick)
        {
            if (!doubleClick && !GuiEnvironment.IntegrationSupportSingleClick)
                return;
            if (string.IsNullOrEmpty(row.Symbol) || row.Source == null)
                return;
            GuiEnvironment.RecordExternalLinkingUseCase(row.Source, "Eoc2", _connectionMaster.SendManager);
            GuiEnvironment.sendSymbolToExternalConnector(row.Symbol, ExchangeOf(row),
                "", this, row.Source, false, "", false, _linkChannel,
                GuiEnvironment.GetDockWindowID(this));
        }

        /// <summary>The exchange the window links with - the row's own when
        /// the message carries one, and the cache otherwise so a linked
        /// chart can land on the right market of a symbol on several of them.</summary>
        string ExchangeOf(AlertRowV2 row)
        {
            if (!string.IsNullOrEmpty(row.Exchange))
                return row.Exchange;
            try
            {
                // A null cache answer or any exception gives "", so a link still goes out without
                // an exchange.
                return _connectionMaster.SymbolDetailsCacheManager.Request(row.Symbol)?.Exchange ?? "";
            }
            catch (System.Exception)
            {
                return "";
            }
        }

        void KeepInCloud()
        {
            SaveToCloudWindowV2.DoIt(_connectionMaster.SendManager, this, this);
        }

        /// <summary>
        /// Suggests the last saved name or one made from the window's name; cancelling saves
        /// nothing, a success remembers the file name, and a failure shows a warning box.
        /// </summary>
        void SaveAs()
        {
            LayoutManager manager = LayoutManager.Instance();
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                if (manager.Directory != null)
                    dialog.InitialDirectory = manager.Directory;
                dialog.Filter = "Window files (*.WTI)|*.WTI";
                dialog.DefaultExt = "WTI";
                dialog.FileName = FileNameMethod.QuoteFileName(_fileNameSaved ?? EocText.FileNameFor(OwnName));
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                try
                {
                    manager.SaveOne(this, dialog.FileName);
                    _fileNameSaved = System.IO.Path.GetFileName(dialog.FileName);
                    _view.ShowToast(
                        "Saved " + _fileNameSaved);
                }
                catch (System.Exception e)
                {
                    MessageBox.Show(this, "The window could not be saved: " + e.Message, "Save as",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Without a layout directory nothing is saved. The flag is reset in finally, so a failed
        /// save does not make later saves leave out the category, filters and name.
        /// </summary>
        void SaveAsDefault()
        {
            LayoutManager manager = LayoutManager.Instance();
            if (manager.Directory == null)
                return;
            _savingDefault = true;
            try
            {
                manager.SaveOne(this, System.IO.Path.Combine(manager.Directory, DefaultFileName));
                _view.ShowToast("Saved as the default for new Premium RBI and GBI windows v2");
            }
            catch (System.Exception e)
            {
                MessageBox.Show(this, "The default could not be saved: " + e.Message, "Save as default",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { _savingDefault = false; }
        }

        /// <summary>
        /// Connection, rail, theme, link channel, colours, Symbol Plus, actions and widths are
        /// always written; "No repeat", column order and sort only when set; category, filters and
        /// name only when not saving the default.
        /// </summary>
        public override void SaveLayout(XmlNode parent)
        {
            XmlNode node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize);
            XmlHelper.SetProperty(node, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            if (!_savingDefault)
            {
                XmlHelper.SetProperty(node, "CATEGORY", _kind.Category);
                _filters.Save(node);
                if (_requestedName != null)
                    XmlHelper.SetProperty(node, "WINDOW_NAME", _requestedName);
            }
            // Two flags encode three pin states: open, collapsed, or neither.
            XmlHelper.SetProperty(node, "RAIL_PINNED", (_view.RailPin == AlertRailPin.Open).ToString());
            XmlHelper.SetProperty(node, "RAIL_PIN_COLLAPSED", (_view.RailPin == AlertRailPin.Collapsed).ToString());
            string edge = AlertRailEdges.ToSaved(_view.RailEdge);
            if (edge != null)
                XmlHelper.SetProperty(node, "RAIL_EDGE", edge);
            string railDisplay = AlertRailDisplays.ToSaved(_view.RailDisplay);
            if (railDisplay != null)
                XmlHelper.SetProperty(node, "RAIL_DISPLAY", railDisplay);
            if (_view.OwnThemeName != null)
                XmlHelper.SetProperty(node, "OWN_THEME", _view.OwnThemeName);
            if (_view.OwnAccentName != null)
                XmlHelper.SetProperty(node, "OWN_ACCENT", _view.OwnAccentName);
            XmlHelper.SetProperty(node, "LINK_CHANNEL", _linkChannel);
            _view.ColorSettings.Save(node);
            _view.SymbolPlus.Save(node);
            _actions.Save(node);
            if (_noRepeat != null)
                XmlHelper.SetProperty(node, "NO_REPEAT_MINUTES", _noRepeat.Minutes);
            // Each code is URI-escaped before joining, so a code "x;y" is written as "x%3By" and
            // survives the split in RestoreColumnOrder.
            if (_order.Count > 0)
                XmlHelper.SetProperty(node, ColumnOrderProperty,
                    string.Join(";", System.Linq.Enumerable.Select(_order, System.Uri.EscapeDataString)));
            AlertSavedColumnWidths.Save(node, _view.ColumnWidths);
            // and the arrangement (sort + grouping)
            AlertSortSpec spec = _view.SortSpec;
            // The sort is written only when one is set; Restore then finds no SORT_COLUMN and
            // leaves the arrangement alone.
            if (spec != null)
            {
                XmlHelper.SetProperty(node, "SORT_COLUMN", spec.ColumnCode);
                XmlHelper.SetProperty(node, "SORT_DESCENDING", spec.Descending.ToString());
                XmlHelper.SetProperty(node, "SORT_GROUPING", spec.Grouping.ToString());
            }
        }

        /// <summary>The classic layout's own node: the classic form type, the
        /// category, the pin, the window name, the filters and the column order.</summary>
        public void SaveClassicLayout(XmlNode parent)
        {
            XmlNode node = LayoutManager.SaveBase(parent, this, ClassicFormType, ActualSize);
            XmlHelper.SetProperty(node, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            XmlHelper.SetProperty(node, "CATEGORY", _kind.Category);
            XmlHelper.SetProperty(node, "PINNED", Pinned);
            XmlHelper.SetProperty(node, "WINDOW_NAME", BaseWindowName);
            _filters.Save(node);
            XmlNode columns = XmlHelper.NewNode(
                XmlHelper.NewNode(node, "COLUMNS"), "ORDER");
            foreach (string code in _order)
                XmlHelper.SetProperty(XmlHelper.NewNode(columns, "COLUMN"), "CODE", code);
            _actions.Save(node);
        }

        /// <summary>The definition handed back: filters, window name and
        /// column order.</summary>
        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition,
            bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false,
                dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            _view.RailPin = AlertRailState.PinFromSaved(XmlHelper.Property(description, "RAIL_PINNED", null),
                XmlHelper.Property(description, "RAIL_PIN_COLLAPSED", null));
            _view.RailEdge = AlertRailEdges.FromSaved(XmlHelper.Property(description, "RAIL_EDGE", null));
            _view.RailDisplay = AlertRailDisplays.FromSaved(XmlHelper.Property(description, "RAIL_DISPLAY", null));
            _view.SetOwnTheme(XmlHelper.Property(description, "OWN_THEME", null),
                XmlHelper.Property(description, "OWN_ACCENT", null));
            RestoreLinkChannel(description);
            _view.ColorSettings = AlertColorSettings.Load(description);
            _view.SymbolPlus = CyleNia.TIProGUI.SymbolPlus.SymbolPlusSettings.Load(description);
            _actions.Load(description);
            ShowActionsState();
            // A missing value reads as -1 and leaves "No repeat" off; 0 turns it on with zero
            // minutes.
            int noRepeat = XmlHelper.Property(description, "NO_REPEAT_MINUTES", -1);
            if (noRepeat >= 0)
                ApplyNoRepeat(noRepeat);
            // Kinds without range columns load filters without range limits, and SetFilters strips
            // them again.
            SetFilters(EocFilters.Load(description, !_kind.HasRangeColumns));
            string name = XmlHelper.Property(description, "WINDOW_NAME", null);
            // A saved name equal to the kind's title after trimming becomes null, so a classic
            // layout's written title does not pin the name; for example a saved title of the kind
            // stays "unnamed".
            RequestedWindowName = string.IsNullOrWhiteSpace(name) || name.Trim() == _kind.Title ? null : name;
            RestoreColumnOrder(XmlHelper.Property(description, ColumnOrderProperty, ""));
            _view.SetColumnWidths(AlertSavedColumnWidths.Load(description));
            // the arrangement goes back through SetArrangement, so the picker
            // shows it as it was left and the rows are re-arranged to match.
            string sortColumn = XmlHelper.Property(description, "SORT_COLUMN", null);
            // The sort is restored only when its column exists in this kind's columns; grouping
            // falls back to KeepAll when unparsable, and descending defaults to true.
            // SetArrangement is called directly, so a restored "No repeat" stays on.
            if (!string.IsNullOrEmpty(sortColumn) && _columns.Any(column => column.InternalCode == sortColumn))
            {
                SortGrouping grouping;
                if (!System.Enum.TryParse(XmlHelper.Property(description, "SORT_GROUPING", "KeepAll"), out grouping))
                    grouping = SortGrouping.KeepAll;
                _view.SetArrangement(new AlertSortSpec(sortColumn,
                    XmlHelper.Property(description, "SORT_DESCENDING", true), grouping));
            }
        }

        /// <summary>
        /// An empty value keeps the constructor's order. Example with columns A, B, C and saved
        /// "B;X;A;B": X is dropped and the repeated B removed, giving B, A, then C is appended for
        /// B, A, C.
        /// </summary>
        void RestoreColumnOrder(string saved)
        {
            if (string.IsNullOrEmpty(saved))
                return;
            // codes for columns that still exist, in the order they were
            // saved - and any that were added since keep their place at
            // the tail of the grid every window starts from
            var order = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Where(
                System.Linq.Enumerable.Select(saved.Split(';'), System.Uri.UnescapeDataString),
                code => _columns.Any(column => column.InternalCode == code))));
            foreach (string code in EocColumns.CodesOf(_columns))
            {
                if (!order.Contains(code))
                    order.Add(code);
            }
            _order = order;
            _view.SetColumnOrder(_order);
            _view.SetColumns(_columns);
        }

        /// <summary>
        /// Writes the kind's category into the definition's WINDOW node; returns false and changes
        /// nothing when that node is missing.
        /// </summary>
        public static bool ApplyKind(XmlNode definition, EocKind kind)
        {
            XmlNode window = XmlHelper.Node(definition, "WINDOW");
            if (window == null)
                return false;
            XmlHelper.SetProperty(window, "CATEGORY", kind.Category);
            return true;
        }

        /// <summary>
        /// The rule finds the connection by its saved name and does nothing without one; an unknown
        /// category falls back to the default kind. A window opened from the main menu clears that
        /// flag and takes the opening position.
        /// </summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE,
                (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID) =>
                {
                    CyleNia.ZenbeLio.Interfaces.IConnectionMaster connectionMaster =
                        GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                    if (connectionMaster == null)
                        return;
                    EocKind kind = EocKind.FromCategory(XmlHelper.Property(description, "CATEGORY", ""))
                                   ?? EocKind.Default;
                    EocWindowV2 window = new EocWindowV2(connectionMaster, kind);
                    window.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                    if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                    {
                        GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                        GuiEnvironment.SetWindowOpeningPosition(window);
                    }
                });
        }

        /// <summary>
        /// Starts a process with the URL; OpenMarketingLink catches any exception it throws.
        /// </summary>
        static System.Action<string> OpenLink = url => System.Diagnostics.Process.Start(url);
    }
}
