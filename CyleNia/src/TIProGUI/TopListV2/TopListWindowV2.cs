using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernCollaborate;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.PerformanceMonitorV2;
using CyleNia.TIProGUI.RealTimeStockRace.NextGen;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.TIProGUI.ToolbarV2;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>
    /// A Top List window drawn as a table like every other window.
    /// It asks the server for the list itself and keeps it up to date, like alert windows do.
    /// </summary>
    public sealed class TopListWindowV2 : DockableWindowV2, TopListRequest.Listener, IGrid, IWindowTheme, ISaveClassicLayout, ICanRefreshNow, IPerformanceCounted, IThreeDWindow
    {
        private static readonly WindowIconCache TopListIcon = new WindowIconCache("TOP_LIST");

        public const string FORM_TYPE = "TOP_LIST_WINDOW_V2";

        /// <summary>This build keeps its own settings file.</summary>
        public const string DefaultFileName = "DEFAULT_TOPLIST_V2.WTI";

        /// <summary>
        /// What a window shows before one is chosen.
        /// </summary>
        public const string NotConfigured = "form=1&show0=D_Symbol&show1=Price&show2=FCD&show3=TV&show4=RV&show5=RD&col_ver=1";

        private readonly IConnectionMaster _connectionMaster;
        private readonly AlertWindowV2View _view;
        private readonly AlertCellFormatter _formatter;
        private readonly UnseenHold _unseen;

        private string _config;
        private TopListRequest.Token _token;
        private TopList _history;
        private TimeFrameKind _liveKind;
        private bool _timeFrameChosen;
        private IList<ColumnInfo> _columns;
        private List<RowData> _rowsBeforeColumns;
        private DateTime? _endBeforeColumns;
        private string _fileNameSaved;
        private string _windowName;
        private NextGenRaceWindow _race;
        private XmlElement _raceSettings;
        private string _serverSort;
        private bool _startPending;
        /// <summary>Where the market was shut; the time picker's box uses its clock.</summary>
        private string _movedFrom;
        /// <summary>Counts the asks for list exclusions so a slow answer never rides a newer one.</summary>
        private int _exclusionsAsked;
        /// <summary>When the kept rows replaced the empty list; null while no kept rows are shown.</summary>
        private DateTime? _staleSince;
        /// <summary>The moment the old-list label names; null on a current live list or history.</summary>
        private DateTime? _oldListAt;

        /// <summary>The ask for the last close; null while none stands.</summary>
        private TopList _lastClose;
        /// <summary>Its moment as the user reads it; set with the ask that makes it.</summary>
        private DateTime _lastCloseAt;
        /// <summary>Its rows, until the meta data names its columns.</summary>
        private List<RowData> _lastCloseRows;
        /// <summary>Its moment once drawn; null until the rows and the columns are both here.</summary>
        private DateTime? _lastCloseShown;
        /// <summary>True once the close ask has come back empty.</summary>
        private bool _nothingAtClose;

        /// <summary>What the waiting line says until the close is in hand.</summary>
        private const string WaitingText = "Waiting for the list…";

        /// <summary>The XML node the race strip's settings are saved under.</summary>
        public const string RaceSettingsNode = "RACE_SETTINGS";

        internal AlertWindowV2View CoachView { get { return _view; } }

        ThreeDState IThreeDWindow.ThreeDNow
        {
            get
            {
                // A shown race decides the 3D state alone. Only without a race does the treemap's
                // 3D offer and state count.
                if (_race != null) return _race.View.View3D ? ThreeDState.Solid : ThreeDState.Flat;
                if (!_view.Treemap3DOffered) return ThreeDState.None;
                return _view.TreemapIsThreeD ? ThreeDState.Solid : ThreeDState.Flat;
            }
        }

        void IThreeDWindow.SetThreeD(bool on)
        {
            if (_race != null)
            {
                // While a race is up the 3D switch goes to it alone, and the treemap's 3D setting
                // is left as it was.
                _race.View.SetView3D(on);
                return;
            }
            _view.SetTreemap3D(on);
        }

        public TopListWindowV2(IConnectionMaster connectionMaster, string config)
            : this(connectionMaster, config, false)
        {
        }

        private TopListTimeFrame _timeFrame = new TopListTimeFrame();
        private readonly System.Windows.Forms.Timer _kindClock = new System.Windows.Forms.Timer { Interval = 60000 };

        private TopListWindowV2(IConnectionMaster connectionMaster, string config, bool restoring)
        {
            _connectionMaster = connectionMaster;
            _config = config ?? "";
            Name = "TopListWindowV2";
            // The name comes from the configuration before any server answer arrives. ApplyInfo
            // and SetConfiguration may rename the window later.
            SetOwnName(GuiEnvironment.GetWindowName(_config));
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimum;

            // Its own dark tone at the modern theme's level, so it reads pinned against every
            // skin and joins without a seam when it docks.
            BackColor = System.Drawing.Color.FromArgb(5, 8, 11);

            _view = new AlertWindowV2View();
            // The rail offers Remove Default; RemoveDefault checks whether a default file exists
            // before it deletes anything.
            _view.SetRailItemVisible("removedefault", true);
            setGridLines();
            _view.ConfigureForTopList();
            _view.EnableScoreBar();
            _view.ActionRequested += OnAction;
            _view.DockChosen += OnDockChosen;
            _view.LinkChosen += OnLinkChosen;
            _view.LinkManageRequested += ManageLinkChannels;
            _view.CollaborateImported += imported => SetConfiguration(imported);
            _view.CloudLinkRequested += link => LoadFromCloudV2.LoadFromCloudWindowV2.DoIt(_connectionMaster.SendManager,
                false, false, link);
            _view.RowActivated += OnRowActivated;
            // A picked order keeps running as new lists arrive.
            _view.SortSpecChosen += spec => _view.SetArrangement(spec);
            _view.ColorsChanged += () => GuiEnvironment.RecordUseCase(
                "TopList2.Colors", _connectionMaster.SendManager);
            // The direction pair is the race's whenever there is one.
            _view.ColorPickerOpening += () => { if (_race != null) _view.SetRaceColors(_race.UpColor, _race.DownColor); };
            _view.RaceColorsChosen += (up, down) => _race?.SetDirectionColors(up, down);
            _view.ViewChosen += OnViewChosen;
            ScanChanged += _view.RefreshCollaborate;
            _view.CustomGradientRequested += OnCustomGradientRequested;
            _view.TimeFrameChosen += OnTimeFrameChosen;
            _view.BackToLiveRequested += GoLive;
            _view.ColumnOrderChanged += OnColumnOrderChanged;
            _view.StatusNoteChanged += SetCaptionNote;
            SetCaptionNote(_view.StatusNote);
            _view.TreemapChanged += RefreshFrameIcon;
            Controls.Add(HostInFrame(_view));
            // The handle is forced here so BeginInvoke and BeginInvokeIfRequired work before the
            // window is first shown. Server answers and the holiday calendar can arrive during a
            // restore, before the window goes on screen.
            if (!IsHandleCreated) CreateHandle();

            _formatter = new AlertCellFormatter(GuiEnvironment.GetGeneralInfo(
                connectionMaster.SendManager));
            _view.EnableLiveQuotes(_formatter.Format,
                () => !_timeFrame.IsHistorical && _history == null && !_lastCloseShown.HasValue);
            _unseen = new UnseenHold(this);
            VisibleChanged += (s, e) => _unseen.Look();
            Resize += (s, e) => _unseen.Look();

            TopListIcon.SetIcon(this, false);
            _view.SetTitle(OwnName);

            // A restored window asks for its list once the restore is done.
            _startPending = restoring;
            // The run kind is judged again once the holiday calendar arrives, and every minute.
            HolidayManager.Instance().HolidaysReceived += OnHolidaysReceived;
            _kindClock.Tick += (s, e) => ReviewRunKind();
            _kindClock.Start();
            // A restoring window only prepares its state here. Its ask waits for StartPendingList,
            // so the saved race, sort and rail are in place before the first rows arrive.
            SetConfiguration(_config, !restoring);
            _view.RefreshMoneyMachine( this);
            _view.SetRaceAvailable(GuiEnvironment.OpenNextGenStockRace != null);
            _view.SetScatterAvailable(true);
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
        }

        protected override Size DefaultClientSize { get { return new Size(900, 560); } }
        protected override Size FloatingMinimum { get { return FloatingMinimumFor(200); } }

        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        protected override string LinkChannel
        {
            get { return _linkChannel; }
            set { _linkChannel = value; }
        }
        protected override string LinkIconPrefix { get { return "T"; } }

        /// <summary>
        /// The frame icon says which of its three views the window is: a ranked list, a
        /// treemap, or the race.
        /// </summary>
        protected override System.Windows.Media.Geometry FrameGlyph
        {
            get { return ModernIcons.Get(FrameIconKey(_view.Treemap.On, _race != null)); }
        }

        /// <summary>The icon the view's rail item carries.</summary>
        public static string FrameIconKey(bool treemap, bool race)
        {
            if (race) return "Mc.Icon.Race";
            return treemap ? "Mc.Icon.Treemap" : "Mc.Icon.TopList";
        }

        public void setGridLines() { _view.ShowGridLines = GuiEnvironment.ShowGridLines; }

        int IPerformanceCounted.PerformanceGrids { get { return 1; } }

        int IPerformanceCounted.PerformanceRows { get { return _view.RowCount; } }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unhooking from the shared calendar stops a closed window from being kept alive and
            // re-judged.
            HolidayManager.Instance().HolidaysReceived -= OnHolidaysReceived;
            _kindClock.Stop();
            _kindClock.Dispose();
            // The race's settings are taken before the ask stops. The race is shut and disposed
            // along with the window.
            HideRace();
            StopRequest();
            _unseen.Dispose();
            base.OnFormClosed(e);
        }

        public string Config { get { return _config; } }

        /// <summary>
        /// The server's name for what this window is sorted by.
        /// </summary>
        public string ServerSortCode { get { return TopListSort.Code(_serverSort, _config); } }

        /// <summary>
        /// What the window's strategy build is (its config, stripped of what picks the list).
        /// </summary>
        public string StrategyConfig { get { return TopListTimeFrame.Strip(_config); } }

        /// <summary>Tells other windows the strategy or the symbols just changed.</summary>
        public event Action ScanChanged;

        /// <summary>A column drag has already moved them in the grid; keep _config true.</summary>
        private void OnColumnOrderChanged(IList<string> order)
        {
            // The grid already shows the new order. _config is updated to match so that saving,
            // sharing and the next ask carry it.
            _config = AlertConfigColumns.WithOrder(_config, order);
        }

        public void SetConfiguration(string config)
        {
            SetConfiguration(config, true);
        }

        /// <param name="start">
        /// False while the window is being restored: the list is asked for at the end of the
        /// restore instead.
        /// </param>
        private void SetConfiguration(string config, bool start)
        {
            // An explicit choice arrives with its own start, so the one left pending by a
            // restore drops out rather than starting one underneath it.
            if (start) _startPending = false;
            // The old ask is stopped before anything is cleared. An answer still in flight then
            // cannot draw into the emptied grid.
            StopRequest();
            EndStale();
            _view.ClearRows();
            _columns = null;
            _rowsBeforeColumns = null;
            _endBeforeColumns = null;
            _config = config ?? "";
            // The race follows the window's strategy.
            _race?.RaceList(StrategyConfig);
            _view.SetColumnOrder(AlertConfigColumns.ShowCodes(_config));
            _serverSort = null;
            ScanChanged?.Invoke();
            _timeFrame = TopListTimeFrame.FromConfig(_config);
            // The live kind is only learned from a live configuration. GoLive and the demo
            // fallback use it to return from history to the same live kind.
            if (!_timeFrame.IsHistorical) _liveKind = _timeFrame.Kind;
            // The run kind is derived from the live kind, the calendar and whether the user chose
            // a time frame. ReviewRunKind repeats the same call to see if it has changed.
            _timeFrame.Kind = TopListTimeFrame.RunKind(_timeFrame.Kind, ClosedDayNow(),
                _timeFrameChosen);
            // A pick after the moment the market shut gets that market's last list.
            string movedFrom = MoveShutMomentToLastClose();
            string windowName = WindowNames.Configured(_config);
            if (windowName != null)
            {
                _windowName = windowName;
                SetOwnName(windowName);
                _view.SetTitle(windowName);
            }

            _view.SetNote("");
            ShowExclusions(_config);
            // This is set only after the configuration has been rewritten to the moved moment, so
            // StartList can name the moment the user picked.
            _movedFrom = movedFrom;

            if (_timeFrame.IsHistorical)
            {
                if (start) StartList();
                return;
            }
            _view.SetHistoryState(null, null, false);
            _oldListAt = null;
            _view.SetStatus("Connecting…");
            if (start) StartList();
        }

        /// <summary>
        /// The list a restore left waiting, asked for now.
        /// </summary>
        private void StartPendingList()
        {
            if (!_startPending) return;
            _startPending = false;
            // A window disposed during its restore never asks for the list.
            if (IsDisposed) return;
            StartList();
        }

        private void StartList()
        {
            if (_timeFrame.IsHistorical)
            {
                string fromMoment = _movedFrom;
                // For example, a pick on a shut Saturday moves to Friday's trading moment. The
                // note then names the picked moment and Friday's moment plus BeforeClose as the
                // close.
                string to = fromMoment == null ? null
                    : TopListLastClose.DayAndTime(_timeFrame.Time.Value
                        + TopListLastClose.BeforeClose);
                StartHistory();
                // The move is said once, so the moment shown is not read as the one picked.
                if (to != null && _timeFrame.IsHistorical)
                    _view.ShowToast("The market was shut at " + fromMoment
                        + ", so this shows the " + to + " close.");
                return;
            }
            ShowKept();
            TopListRequest request = new TopListRequest
            {
                Collaborate = TopListTimeFrame.Strip(_config),
                SaveToMru = true,
                Streaming = true,
                SkipMetaData = false,
                ResultCount = _timeFrame.Count,
                OutsideMarketHours = _timeFrame.Kind == TimeFrameKind.LiveAlways,
            };
            request.AddStandardRowDataColumns();
            foreach (string code in AlertConfigColumns.SymbolPlusCodes)
                request.AddExtraColumn(code);
            _token = request.Send(_connectionMaster.SendManager, this, null);
            StartLastClose();
        }

        /// <summary>
        /// Asks the server which symbol lists the strategy excludes.
        /// </summary>
        private void ShowExclusions(string config)
        {
            // The counter moves before the early return. A slow answer from an earlier
            // configuration is then dropped even when the new configuration wants no exclusions at
            // all, and cannot set a stale list on the view.
            int asked = ++_exclusionsAsked;
            if (!((config ?? "").Contains("EntireUniverse=3") && config.Contains("SL_")))
            {
                // A configuration without an exclusion range keeps none.
                _view.SetExclusions(null);
                return;
            }
            try
            {
                ConfigurationWindowManager reader = new ConfigurationWindowManager();
                reader.LoadFromServer(_connectionMaster, ConfigurationType.ALERTS,
                    m => _view.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // A later call to ShowExclusions has raised _exclusionsAsked since this
                        // ask went out, so this answer belongs to an older configuration and is
                        // ignored.
                        if (asked != _exclusionsAsked) return;
                        var s = reader.CurrentSettings;
                        _view.SetExclusions(s == null
                            || s.SymbolListDisposition != SymbolListDisposition.ShowSymbolsExceptSymbolLists
                            ? (IReadOnlyList<string>)null
                            : s.SymbolLists.Select(l => l.ListName).Where(n => !string.IsNullOrWhiteSpace(n))
                                .OrderBy(n => n).ToList());
                    })),
                    config, null, true);
            }
            catch (Exception)
            {
                // The exclusions could not be read, but the configuration does exclude lists, so a
                // generic name is shown instead of none.
                _view.SetExclusions(new[] { "some lists" });
            }
        }

        /// <summary>
        /// Asks for a new list, the way alert windows do.
        /// </summary>
        void ICanRefreshNow.RefreshNow() { SetConfiguration(_config); }

        /// <summary>
        /// The grid shows the columns the window chose; the extra columns added for the
        /// symbol-plus features stay out of it.
        /// </summary>
        private IList<ColumnInfo> VisibleColumns(IList<ColumnInfo> all)
        {
            HashSet<string> added = new HashSet<string>(AlertConfigColumns.MissingSymbolPlusCodes(_config));
            // Columns are matched by internal code. Any column the configuration shows itself
            // stays visible, even a symbol-plus one.
            return all.Where(c => !added.Contains(c.InternalCode)).ToList();
        }

        /// <summary>
        /// A historical pick at a moment the market was shut moves to the last close before
        /// it. Returns the moment that was picked, or null when nothing moved.
        /// </summary>
        private string MoveShutMomentToLastClose()
        {
            if (!_timeFrame.IsHistorical || !_timeFrame.Time.HasValue) return null;
            DateTime moment = _timeFrame.Time.Value;
            DateTime? corrected;
            try
            {
                corrected = TopListLastClose.TradingMomentIn(moment,
                    ServerFormats.CurrentTimeZone, GuiEnvironment.GetMarketTimeZone(),
                    TopListLastClose.Calendar.Application());
            }
            catch (Exception) { return null; }
            // A moment the market was open stays as picked. Only a real move rewrites the time
            // frame and _config.
            if (!corrected.HasValue || corrected.Value == moment) return null;
            _timeFrame.Time = corrected.Value;
            _config = _timeFrame.ApplyTo(_config);
            return TopListLastClose.DayAndTime(moment);
        }

        private void StartHistory()
        {
            if (_connectionMaster.LoginManager.IsDemo)
            {
                // History is not offered on delayed data.
                SetConfiguration(new TopListTimeFrame { Kind = _liveKind, Count = _timeFrame.Count }
                    .ApplyTo(_config));
                _view.ShowToast("History is not available on delayed (demo) data.");
                return;
            }
            // Until the history answer comes, the history bar says it is loading.
            _view.SetHistoryState(_timeFrame.Describe(), "Loading…", false);
            _history = _connectionMaster.TopListManager.GetTopList(
                AlertConfigColumns.AddShows(_config,
                    AlertConfigColumns.MissingSymbolPlusCodes(_config)));
            _history.TopListData += OnHistoryData;
            _history.TopListStatus += OnHistoryStatus;
            _history.Start();
        }

        private void StopRequest()
        {
            // The token is cleared before it is cancelled. Every listener callback compares its
            // token to _token, so a meta data or row answer already queued for the old request
            // sees a mismatch and is dropped rather than drawn over the new one.
            TopListRequest.Token token = _token;
            _token = null;
            token?.Cancel();
            TopList history = _history;
            _history = null;
            if (history != null)
            {
                history.TopListData -= OnHistoryData;
                history.TopListStatus -= OnHistoryStatus;
                history.Stop();
            }
            StopLastClose();
        }

        private void GoLive()
        {
            SetConfiguration(new TopListTimeFrame { Kind = _liveKind, Count = _timeFrame.Count }
                .ApplyTo(_config));
        }

        private void OnTimeFrameChosen(TopListTimeFrame chosen)
        {
            GuiEnvironment.RecordUseCase("TopList2.TimeFrame." + chosen.Kind,
                _connectionMaster.SendManager);
            // Once the user has chosen, calendar and clock checks stop changing the run kind.
            _timeFrameChosen = true;
            SetConfiguration(chosen.ApplyTo(_config));
        }

        private void ApplyInfo(TopListInfo info)
        {
            if (info == null) return;
            // The server's name for the order this window's strategy was built on.
            bool scanChanged = _serverSort != info.ServerSort;
            _serverSort = info.ServerSort;
            string windowName = WindowNames.Chosen(_config, info.WindowName);
            if (windowName != null)
            {
                scanChanged |= _windowName != windowName;
                _windowName = windowName;
                SetOwnName(windowName);
                _view.SetTitle(windowName);
            }

            // The grid's columns are only replaced when the server's set differs. A repeat of the
            // same meta data keeps the widths and order as they are.
            if (_columns == null || !info.SameColumns(_columns))
            {
                _columns = VisibleColumns(info.Columns);
                _view.SetColumns(_columns);
            }
            // History keeps its own bar, so only a live list writes the status line here.
            if (!_timeFrame.IsHistorical) _view.SetStatus(LiveStatus());

            if (_rowsBeforeColumns != null)
            {
                List<RowData> rows = _rowsBeforeColumns;
                DateTime? end = _endBeforeColumns;
                _rowsBeforeColumns = null;
                _endBeforeColumns = null;
                Show(rows, end);
                // Rows held for the columns are judged for an old list the same way rows drawn on
                // arrival are.
                UpdateOldList(rows.Count > 0, end);
            }
            if (scanChanged) ScanChanged?.Invoke();
        }

        void TopListRequest.Listener.OnMetaData(TopListRequest.Token token)
        {
            // Columns and their types arrive separately from the rows; the grid cannot
            // format numbers until it has them, so nothing is drawn before this call.
            this.BeginInvokeIfRequired(() =>
            {
                if (token != _token) return;
                ApplyInfo(token.GetMetaData());
                // The next ask carries the strategy without the time frame.
                token.GetRequest().Collaborate = TopListTimeFrame.Strip(_config);
                // A close already on screen is drawn again with the columns now known.
                if (_lastCloseShown.HasValue) DrawLastClose();
                else ShowNothingAtClose();
            });
        }

        void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end,
            TopListRequest.Token token)
        {
            this.BeginInvokeIfRequired(() =>
            {
                if (token != _token) return;
                // The market is shut: an empty row set says nothing against the close on screen.
                bool noList = rows.Count == 0 && _lastClose != null && MarketClosedNow();
                // The close is already drawn, so the empty answer is swallowed. LastUpdate still
                // moves so the next poll asks from now.
                if (noList && _lastCloseShown.HasValue)
                {
                    token.GetRequest().LastUpdate = DateTime.Now;
                    return;
                }
                // An empty list keeps the kept rows on screen while nothing trades.
                if (TopListLastClose.KeptRowsOutliveEmptyList(rows.Count,
                        _staleSince.HasValue ? _view.RowCount : 0, _timeFrame.Kind, NothingTradesNow))
                {
                    // While nothing trades, kept rows outlive an empty answer. LastUpdate still
                    // moves so polling goes on.
                    token.GetRequest().LastUpdate = DateTime.Now;
                    return;
                }
                // An empty answer while the market is shut leaves the close ask running, because
                // it may still bring the last list. Any other answer hands the window back to the
                // live list and stops the close.
                if (!noList) EndLastClose();
                // The grid cannot format numbers until it has the columns.
                if (_columns == null)
                {
                    // Only the newest rows are held. A later answer that arrives before the meta
                    // data replaces earlier held rows, and ApplyInfo draws them once the columns
                    // are known.
                    _rowsBeforeColumns = rows;
                    _endBeforeColumns = end;
                    return;
                }
                // The check runs when a held draw finally fires. If the window has asked again
                // since, these rows belong to a dead request and are not drawn.
                Show(rows, end, () => token == _token);
                UpdateOldList(rows.Count > 0, end);
                // The check for new lists stands the same whether or not anything changed.
                token.GetRequest().LastUpdate = DateTime.Now;
                // The rows are cached under the key of what was asked. A window reopened on the
                // same configuration and time frame can then show them at once through ShowKept.
                TopListSnapshotCache.Shared.Put(SnapshotKey, token.GetMetaData(), rows);
            });
        }

        void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
        {
            this.BeginInvokeIfRequired(() =>
            {
                if (token != _token) return;
                _view.SetStatus("Reconnecting…");
                // The same request object is sent again, so it keeps its Collaborate and
                // LastUpdate values. The new token replaces the old one, and answers on the old
                // token are then ignored.
                _token = token.GetRequest().Send(_connectionMaster.SendManager, this, null);
            });
        }

        private void OnHistoryData(List<RowData> rows, DateTime? start, DateTime? end, TopList sender)
        {
            this.BeginInvokeIfRequired(() =>
            {
                if (sender != _history) return;
                // History rows have no time stamp kept for later: only the rows wait for the
                // columns. ApplyInfo then draws them with a null end.
                if (_columns == null) { _rowsBeforeColumns = rows; return; }
                Show(rows, end, () => sender == _history);
                _view.SetHistoryState(_timeFrame.Describe(),
                    rows.Count + (rows.Count == 1 ? " symbol" : " symbols"), false);
            });
        }

        private void OnHistoryStatus(TopList sender)
        {
            this.BeginInvokeIfRequired(() =>
            {
                if (sender != _history) return;
                ApplyInfo(sender.TopListInfo);
            });
        }

        /// <summary>
        /// Feeds the alert-window features the rows and then draws them, the way an alert
        /// window does when its rows come back.
        /// </summary>
        private void Show(List<RowData> data, DateTime? asOf, Func<bool> stillCurrent = null)
        {
            if (GuiEnvironment.RowDataExtensions != null)
            {
                foreach (IRowDataExtension extension in GuiEnvironment.RowDataExtensions)
                    extension.HandleRowData(this, _windowName, _columns, data);
            }
            // Fresh rows end the kept-rows state. The status line, which was naming how old the
            // kept rows were, goes back to the live status.
            if (EndStale() && !_timeFrame.IsHistorical) _view.SetStatus(LiveStatus());
            // The instant the rows were taken, so a held draw still names when they came in.
            DateTime arrivedAt = DateTime.Now;
            // Only lists that came from the server, which are the ones with a staleness check, may
            // be held until the window is seen. Rows flushed by ApplyInfo pass no check and are
            // drawn at once.
            if (HoldsList(stillCurrent != null) && _unseen.Hold(() =>
            {
                // The note is worked out when the held draw runs, so an old-list label set while
                // it waited blanks the note. The arrival time still comes from when the rows were
                // taken.
                if (stillCurrent()) DrawShown(data, ListNote(_oldListAt.HasValue, asOf, arrivedAt));
            })) return;
            // When the rows are drawn now, the note always names their time, for example "As of
            // 14:05:09" under a culture whose long time pattern is HH:mm:ss.
            DrawShown(data, ListNote(false, asOf, arrivedAt));
        }

        /// <summary>
        /// Whether what is drawn is a list the server sent, and so may wait until the window
        /// is seen.
        /// </summary>
        public static bool HoldsList(bool fromServer) { return fromServer; }

        private void DrawShown(List<RowData> data, string note)
        {
            Draw(data);
            if (note != null) _view.SetNote(note);
        }

        /// <summary>
        /// The note under a window's rows: when the list is from, or nothing for an old list,
        /// whose moment the status names.
        /// </summary>
        public static string ListNote(bool oldList, DateTime? asOf, DateTime now)
        {
            // An old list's moment is in the status line, so the note under the rows stays empty
            // to avoid saying it twice.
            if (oldList) return "";
            // With no end time from the server, the note names when the rows came in instead.
            if (!asOf.HasValue) return "Updated " + now.ToString("T");
            return "As of " + asOf.Value.ToString("T");
        }

        private void Draw(List<RowData> data)
        {
            _view.SetServerSort(ServerSortNow(), TopListSort.StrongestIsHigh(_config));
            _view.ApplyTopList(BuildRows(data));
        }

        /// <summary>
        /// The status line of a live window: how old kept rows are, when an old list is from,
        /// or the time frame.
        /// </summary>
        private string LiveStatus()
        {
            // Kept rows come first, then an old list, then the plain time frame.
            if (_staleSince.HasValue) return TopListSnapshotCache.StaleNote(_staleSince.Value);
            if (_oldListAt.HasValue) return TopListLastClose.Note(_oldListAt.Value, true, ClosedWordNow());
            return _timeFrame.Describe();
        }

        /// <summary>
        /// The moment an old list's label names, moved to the close when it falls just after it.
        /// </summary>
        private static DateTime OldListLabelTime(DateTime asOf)
        {
            try
            {
                TimeZoneInfo market = GuiEnvironment.GetMarketTimeZone();
                return TopListLastClose.ToCloseIfJustAfter(asOf,
                    d => GuiEnvironment.ConvertTimeCheckingKindProperty(d, ServerFormats.CurrentTimeZone, market),
                    d => GuiEnvironment.ConvertTimeCheckingKindProperty(d, market, ServerFormats.CurrentTimeZone),
                    TopListLastClose.Calendar.Application());
            }
            catch (Exception) { return asOf; }
        }

        private void UpdateOldList(bool hasRows, DateTime? asOf)
        {
            // Date-pinned lists stamp their trading clock, and history is stopped on purpose.
            if (_timeFrame.IsHistorical) return;
            bool? certain;
            try
            {
                certain = TopListLastClose.JudgeLiveList(hasRows, asOf,
                    GuiEnvironment.GetNowInLocalTimeZone(), MarketClosedNow());
            }
            catch (Exception) { certain = false; }   // the market-zone read failing keeps the label honest
            // A null answer leaves _oldListAt and the status as they were. This avoids flipping
            // the label on every answer while the judgement cannot be made.
            if (!certain.HasValue) return;           // no answer yet: hold what the last one said
            bool oldList = certain.Value;
            // On an old list the label names the list's own moment, pulled back to the close when
            // it falls just after. On a current list the label is cleared.
            _oldListAt = oldList ? OldListLabelTime(asOf.Value) : (DateTime?)null;
            _view.SetStatus(LiveStatus());
            if (oldList)
                _view.SetNote("");
        }

        /// <summary>
        /// The key the window's rows are kept under, from what was asked.
        /// </summary>
        private string SnapshotKey { get { return TopListSnapshotCache.Key(_config, _timeFrame); } }

        /// <summary>
        /// Kept rows go in while the list is asked for, so a reopened window does not sit
        /// empty for its whole load.
        /// </summary>
        private void ShowKept()
        {
            TopListSnapshotCache.Snapshot kept = TopListSnapshotCache.Shared.Get(SnapshotKey);
            // With nothing cached the window stays empty until the server answers, and no stale
            // mark is set.
            if (kept == null) return;
            _staleSince = kept.Received;
            _view.SetStale(true);
            ApplyInfo(kept.Info);
            // Without columns the rows cannot be drawn.
            if (_columns == null) return;
            Draw(kept.Rows);
            _view.SetNote(TopListSnapshotCache.StaleNote(kept.Received));
        }

        /// <summary>
        /// Drops the kept rows' stale mark; true when there was one.
        /// </summary>
        private bool EndStale()
        {
            if (!_staleSince.HasValue) return false;
            _staleSince = null;
            _view.SetStale(false);
            return true;
        }

        /// <summary>
        /// Whether the holiday calendar knows of a closed day in the current stretch.
        /// </summary>
        private static bool ClosedDayNow()
        {
            return TopListLastClose.IsKnownClosed(() =>
                TopListLastClose.ExtendedStretchHasClosedDay(GuiEnvironment.GetNowInMarketTimeZone(),
                    TopListLastClose.Calendar.Application()));
        }

        /// <summary>
        /// Once the calendar has answered, the live picker is judged again.
        /// </summary>
        private void OnHolidaysReceived(List<Holiday> holidays)
        {
            // The calendar is read on its own thread; the change belongs on this window's thread.
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(new MethodInvoker(ReviewRunKind)); }
            catch (InvalidOperationException) { }   // the handle said yes, the window closed since
        }

        /// <summary>
        /// Re-judges the live picker against the calendar today, and switches when the answer
        /// changed.
        /// </summary>
        private void ReviewRunKind()
        {
            // An explicit time-frame pick or a historical list is never switched by the calendar
            // or the clock. Only a run kind the window derived for itself is judged again.
            if (IsDisposed || _timeFrameChosen || _timeFrame.IsHistorical) return;
            if (TopListTimeFrame.RunKind(_liveKind, ClosedDayNow(), false) == _timeFrame.Kind) return;
            // The start flag follows _startPending. A re-judge that fires during a restore must
            // not ask for the list early; StartPendingList still asks once when the restore ends.
            SetConfiguration(_config, !_startPending);
        }

        /// <summary>
        /// True when the market is known to be closed right now.
        /// </summary>
        private static bool MarketClosedNow()
        {
            return TopListLastClose.IsKnownClosed(() =>
                TopListLastClose.IsClosed(GuiEnvironment.GetNowInMarketTimeZone(),
                    TopListLastClose.Calendar.Application()));
        }

        /// <summary>
        /// The word for why the market is closed right now.
        /// </summary>
        private static string ClosedWordNow()
        {
            try
            {
                return TopListLastClose.ClosedWord(GuiEnvironment.GetNowInMarketTimeZone(),
                    TopListLastClose.Calendar.Application());
            }
            catch (Exception) { return "Market closed"; }
        }

        private static bool NothingTradesNow()
        {
            try { return TopListLastClose.IsQuiet(GuiEnvironment.GetNowInMarketTimeZone(), TopListLastClose.Calendar.Application()); }
            catch (Exception) { return false; }
        }

        private void StartLastClose()
        {
            if (!TopListLastClose.AsksForClose(_connectionMaster.LoginManager.IsDemo,
                    MarketClosedNow)) return;
            try
            {
                DateTime? moment = TopListLastClose.MomentFor(_timeFrame,
                    GuiEnvironment.GetNowInMarketTimeZone(), TopListLastClose.Calendar.Application());
                // No close moment for this time frame means no close ask.
                if (!moment.HasValue) return;
                // The server's side: market-zone work times as readers compare to them.
                TimeZoneInfo market = GuiEnvironment.GetMarketTimeZone();
                // _lastCloseAt is the close moment plus BeforeClose, converted from the market
                // zone to the zone the user reads. It is what the status and empty notes name. The
                // ask itself uses the earlier trading moment below.
                _lastCloseAt = GuiEnvironment.ConvertTimeCheckingKindProperty(
                    moment.Value + TopListLastClose.BeforeClose, market,
                    ServerFormats.CurrentTimeZone);
                DateTime tradingMoment = GuiEnvironment.ConvertTimeCheckingKindProperty(
                    moment.Value, market, ServerFormats.CurrentTimeZone);
                string closeConfig = new TopListTimeFrame
                {
                    Kind = TimeFrameKind.Historical, Time = tradingMoment,
                    Count = _timeFrame.Count
                }.ApplyTo(_config);
                _lastClose = _connectionMaster.TopListManager.GetTopList(
                    AlertConfigColumns.AddShows(closeConfig,
                        AlertConfigColumns.MissingSymbolPlusCodes(_config)));
                _lastClose.TopListData += OnLastCloseData;
                _lastClose.TopListStatus += OnLastCloseStatus;
                _lastClose.Start();
            }
            catch (Exception) { StopLastClose(); }
        }

        private void StopLastClose()
        {
            TopList close = _lastClose;
            _lastClose = null;
            _lastCloseRows = null;
            _lastCloseShown = null;
            _nothingAtClose = false;
            // The fields are reset even when no close ask stood, so a stale _nothingAtClose or
            // _lastCloseShown never outlives a new configuration.
            if (close == null) return;
            close.TopListData -= OnLastCloseData;
            close.TopListStatus -= OnLastCloseStatus;
            close.Stop();
        }

        /// <summary>
        /// A live list takes the window back from the close.
        /// </summary>
        private void EndLastClose()
        {
            bool wasShowing = _lastCloseShown.HasValue;
            bool wasEmpty = _nothingAtClose;
            StopLastClose();
            // The empty text had been changed to the nothing-at-close note, so it is set back to
            // the waiting line.
            if (wasEmpty) _view.SetEmptyText(WaitingText);
            if (wasShowing || wasEmpty) _view.SetStatus(LiveStatus());
        }

        private void OnLastCloseStatus(TopList sender)
        {
            this.BeginInvokeIfRequired(() =>
            {
                // The close ask only supplies the columns when no live meta data has named them.
                // Once columns are known, its info is not applied again, so it cannot swap them.
                if (sender != _lastClose || _columns != null) return;
                ApplyInfo(sender.TopListInfo);
                if (_lastCloseShown.HasValue) DrawLastClose();
            });
        }

        private void OnLastCloseData(List<RowData> rows, DateTime? start, DateTime? end, TopList sender)
        {
            this.BeginInvokeIfRequired(() =>
            {
                if (sender != _lastClose) return;
                if (rows.Count == 0)
                {
                    // Nothing traded at the close asked for; the window names why it is empty.
                    _nothingAtClose = true;
                    ShowNothingAtClose();
                    return;
                }
                // A list already on screen, which the helper judges should stand, keeps its place.
                // Close rows that arrive later do not replace it.
                if (TopListLastClose.KeptListStands(_view.RowCount, _lastCloseShown.HasValue,
                        _timeFrame.Kind)) return;
                if (_columns == null) ApplyInfo(sender.TopListInfo);
                // ApplyInfo may still have found no columns. The rows are then dropped instead of
                // held, and a later answer from the close ask has to bring them again.
                if (_columns == null) return;   // no names, no cells: the next answer speaks
                _lastCloseRows = rows;
                // The moment shown is the one the ask was made for, set in StartLastClose. It is
                // not taken from the answer.
                _lastCloseShown = _lastCloseAt;
                DrawLastClose();
            });
        }

        /// <summary>
        /// Runs when the close asked for has nothing on it: on an empty window while the
        /// market is closed, the empty text and the status say so.
        /// </summary>
        private void ShowNothingAtClose()
        {
            // The empty-close note only shows on a window that has nothing drawn and while the
            // market is known to be closed. Kept or live rows on screen win.
            if (!_nothingAtClose || _view.RowCount > 0 || !MarketClosedNow()) return;
            _view.SetEmptyText(TopListLastClose.NothingNote(_lastCloseAt));
            _view.SetStatus(TopListLastClose.Note(_lastCloseAt, true, ClosedWordNow()));
            OfferClosedHero();
        }

        private void DrawLastClose()
        {
            // All three are needed: the rows, the columns to format them, and the moment for the
            // status. A meta data call that comes first returns here and draws on a later call.
            if (_lastCloseRows == null || _columns == null || !_lastCloseShown.HasValue) return;
            // A draw held from the list this close replaced is no longer wanted.
            _unseen.Drop();
            EndStale();
            _view.SetServerSort(ServerSortNow(), TopListSort.StrongestIsHigh(_config));
            _view.ApplyTopList(BuildRows(_lastCloseRows));
            _view.SetStatus(TopListLastClose.Note(_lastCloseShown.Value, MarketClosedNow(),
                ClosedWordNow()));
            _view.SetNote("");
            OfferClosedHero();
        }

        /// <summary>
        /// Offers the market-closed notice once, at a quiet moment, with the next open.
        /// </summary>
        private void OfferClosedHero()
        {
            try
            {
                TopListLastClose.Calendar calendar = TopListLastClose.Calendar.Application();
                DateTime nowInMarket = GuiEnvironment.GetNowInMarketTimeZone();
                // The notice is only offered when nothing trades. ShowOnce decides whether it has
                // already been shown.
                if (!TopListLastClose.IsQuiet(nowInMarket, calendar)) return;
                DateTime? nextOpen = TopListLastClose.NextOpen(nowInMarket, calendar);
                DateTime? nextOpenInUserTime = nextOpen == null ? (DateTime?)null
                    : GuiEnvironment.ConvertTimeCheckingKindProperty(nextOpen.Value,
                        GuiEnvironment.GetMarketTimeZone(), ServerFormats.CurrentTimeZone);
                TopListClosedHero.ShowOnce(_lastCloseAt, nextOpen, nextOpenInUserTime);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// What the list is sorted by as the server names it, from the live meta data or the
        /// history list's info; the strategy's own sort is the fallback for either.
        /// </summary>
        private string ServerSortNow()
        {
            // A historical list reports its sort through the history list's info and a live list
            // through the token's meta data. Whichever is missing or blank falls back to the sort
            // in the configuration.
            string reported = (_timeFrame.IsHistorical
                ? _history?.TopListInfo
                : _token?.GetMetaData())?.ServerSort;
            return !string.IsNullOrWhiteSpace(reported)
                ? reported.Trim()
                : TreemapSizing.SortCodeFromConfig(_config);
        }

/// <summary>
        /// One display row per row the server sent. The row shows every cell formatted the
        /// way the GUI does and carries the source so the detail panel works the same way it
        /// does for alert windows.
        /// </summary>
        private List<AlertRowV2> BuildRows(List<RowData> data)
        {
            IList<ColumnInfo> columns = _columns;
            List<AlertRowV2> rows = new List<AlertRowV2>(data.Count);
            foreach (RowData source in data)
            {
                // One cell per visible column, in the column order the grid was given. _columns is
                // read once so every row in this build uses the same set.
                string[] cells = new string[columns.Count];
                for (int i = 0; i < cells.Length; i++)
                    cells[i] = _formatter.Format(columns[i], source);
                rows.Add(new AlertRowV2
                {
                    Cells = cells,
                    Source = source,
                    Symbol = CommonAlertFields.GetSymbol(source, ""),
                    // Top list rows carry no alert direction.
                    Direction = AlertColorType.NONE,
                    Exchange = CommonAlertFields.GetExchange(source, ""),
                });
            }
            return rows;
        }


        private GradientInfo OnCustomGradientRequested(ColumnInfo column, GradientInfo current)
        {
            GradientInfo chosen = GradientEditorWindow.Edit(this, _connectionMaster, column,
                current?.DeepCopy() ?? new GradientInfo(),
                _view.Rows.Select(r => r.Source).Where(r => r != null), _columns);
            // An editor that was cancelled, or a gradient left empty, both come back as null,
            // which the caller reads as no custom gradient.
            return chosen == null || chosen.Empty() ? null : chosen;
        }

        private void OnAction(string action)
        {
            GuiEnvironment.RecordUseCase("TopList2.Rail." + action, _connectionMaster.SendManager);
            try { RunAction(action); }
            catch (Exception e) { _view.ShowToast("Could not " + action + ": " + e.Message); }
        }

        private void RunAction(string action)
        {
            switch (action)
            {
                case "configure": ShowConfiguration(); break;
                case "colors": _view.ShowColorPicker(); break;
                case "symbolplus": _view.ShowSymbolPlusPicker(); break;
                case "timeframe": _view.ShowTimeFramePicker(_timeFrame, !_connectionMaster.LoginManager.IsDemo); break;
                case "view": _view.ShowViewPicker(); break;
                case "collaborate": Collaborate(); break;
                case "duplicate": LayoutManager.Instance().Duplicate(this, false, "", "", ""); break;
                case "link":
                    BuildLinkChoices(out var current, out var channels);
                    _view.ShowLinkPicker(current, channels);
                    break;
                case "dock":
                    BuildDockChoices(out var currentName, out var choices);
                    _view.ShowDockPicker(currentName, choices);
                    break;
                case "saveas": SaveAs(); break;
                case "savedefault": SaveAsDefault(); break;
                case "removedefault": RemoveDefault(); break;
                case "moneymachine": _view.ToggleMoneyMachine(this); break;
                case "racesettings": _race?.View.RailAction("settings"); break;
                case "race3d": _race?.View.RailAction("3d"); break;
            }
        }

        /// <param name="metricWireName">
        /// The column to race on; null picks it from the window's sort.
        /// </param>
        /// <param name="metricName">The column's display name alongside the wire name.</param>
        private void ShowRace(string metricWireName = null, string metricName = null)
        {
            // Only one race is shown at a time. A second request while one is up does nothing,
            // even when it names a different column.
            if (_race != null) return;
            if (GuiEnvironment.OpenNextGenStockRace == null)
            {
                _view.ShowToast("The stock race is not available in this build.");
                return;
            }
            NextGenRaceWindow race = new NextGenRaceWindow(_connectionMaster,
                StrategyConfig, this);
            // Settings held from an earlier race or a restore are applied before the column, so
            // the column chosen here wins.
            if (_raceSettings != null) race.RecallSettings(_raceSettings);
            if (!string.IsNullOrEmpty(metricWireName))
            {
                race.RaceOn(metricWireName, metricName);
            }
            else
            {
                // The race reads the column the window is sorted by; before any list answers,
                // a restoring window uses its kept rows' columns and order.
                IList<ColumnInfo> raceColumns = _columns;
                string raceSort = ServerSortCode;
                TopListSnapshotCache.Snapshot kept = null;
                // Before the first answer a restoring window has no columns yet. The kept snapshot
                // supplies both the columns and the sort, so the race can pick its column at
                // restore time.
                if (raceColumns == null && _startPending)
                {
                    kept = TopListSnapshotCache.Shared.Get(SnapshotKey);
                    if (kept?.Info?.Columns != null)
                    {
                        raceColumns = VisibleColumns(kept.Info.Columns);
                        raceSort = TopListSort.Code(kept.Info.ServerSort, _config);
                    }
                }
                // A window being restored races on the column its saved race settings name.
                string savedWire = _startPending ? _raceSettings?.GetAttribute(
                    "METRIC_CODE") : null;
                if (!string.IsNullOrEmpty(savedWire))
                {
                    ColumnInfo savedColumn = TopListRace.Saved(raceColumns, savedWire);
                    if (savedColumn != null)
                        race.RaceOn(savedColumn.WireName, savedColumn.Description);
                }
                else
                {
                    ColumnInfo metric = TopListRace.Metric(raceColumns, raceSort,
                        _view.SortSpec?.ColumnCode);
                    if (metric != null) race.RaceOn(metric.WireName,
                        metric.Description);
                }
            }
            race.View.SymbolChosen += (s, runner) => OnRaceRunnerChosen(runner);
            race.View.PodiumSymbolChosen += (s, symbol) => OnRacePodiumChosen(race, symbol);
            // Footer settings are left to the window's own save, which keeps them under
            // RACE_SETTINGS.
            race.View.FooterKeepsSettings = false;
            race.View.View3DShown += on =>
            {
                // The handler outlives HideRace, so it checks that this race is still the window's
                // race before it touches the rail.
                if (_race == race) _view.ShowRace3D(on, on
                    ? "Show the race flat again" : "Show the race in 3D, in the same colors");
            };
            _race = race;
            _view.ShowRace(race.View);
            _view.ShowRace3D(race.View.View3D, race.View.View3D
                ? "Show the race flat again" : "Show the race in 3D, in the same colors");
            RefreshFrameIcon();
        }

        /// <summary>
        /// Shows the window as a race, on the given column or on the window's sort.
        /// </summary>
        public void ShowAsRace(string metricWireName = null, string metricName = null)
        {
            ShowRace(metricWireName, metricName);
        }

        private void HideRace()
        {
            NextGenRaceWindow race = _race;
            if (race == null) return;
            _race = null;
            // The settings are read while the race is still alive. HideRace keeps them so a later
            // ShowRace or a save gets the same settings after the race is disposed.
            _raceSettings = RaceSettingsOf(race);
            _view.ShowRace(null);
            race.Shut();
            race.Dispose();
            RefreshFrameIcon();
        }

        /// <summary>
        /// A detached copy of a race's settings, so they outlive the race they read.
        /// </summary>
        private static XmlElement RaceSettingsOf(NextGenRaceWindow race)
        {
            // The element belongs to a fresh document, so it does not tie up the race or the
            // layout it came from.
            XmlElement node = new XmlDocument().CreateElement(RaceSettingsNode);
            race.SaveSettings(node);
            return node;
        }

        /// <summary>
        /// Sends the runner the user picked to the linked windows.
        /// </summary>
        private void OnRaceRunnerChosen(RaceRunner runner)
        {
            RowData source = runner?.Row;
            if (source == null) return;
            GuiEnvironment.RecordExternalLinkingUseCase(source, "TopList2.Race",
                _connectionMaster.SendManager);
            // The send is queued on the window's thread instead of running inside the race view's
            // click handler.
            BeginInvoke(new MethodInvoker(() =>
                GuiEnvironment.sendSymbolToExternalConnector(
                    CommonAlertFields.GetSymbol(source, ""),
                    CommonAlertFields.GetExchange(source, ""),
                    null, this, source, false, "", false, _linkChannel,
                    GuiEnvironment.GetDockWindowID(this))));
        }

        /// <summary>
        /// A podium name's symbol, sent the same way a symbol cell's is.
        /// </summary>
        private void OnRacePodiumChosen(NextGenRaceWindow race, string symbol)
        {
            if (string.IsNullOrEmpty(symbol)) return;
            RowData row = race.PodiumRow(symbol);
            if (row != null)
                GuiEnvironment.RecordExternalLinkingUseCase(row, "TopList2.Race",
                    _connectionMaster.SendManager);
            // The podium may name a symbol with no row behind it. The symbol is still sent, with
            // no exchange and no row.
            string sent = NextGenRaceWindow.PodiumSymbol(row, symbol);
            BeginInvoke(new MethodInvoker(() =>
                GuiEnvironment.sendSymbolToExternalConnector(sent,
                    row == null ? null : CommonAlertFields.GetExchange(row, ""),
                    null, this, row, false, "", false, _linkChannel,
                    GuiEnvironment.GetDockWindowID(this))));
        }

        /// <summary>
        /// Racing puts the race where the list was; any other view puts the list back and
        /// takes the race away.
        /// </summary>
        private void OnViewChosen(TopListView view)
        {
            GuiEnvironment.RecordUseCase("TopList2.View." + view, _connectionMaster.SendManager);
            try
            {
                if (view == TopListView.Race) ShowRace();
                else { HideRace(); _view.ShowListView(view); }
            }
            catch (Exception e) { _view.ShowToast("Could not show the " + view.ToString().ToLowerInvariant() + ": " + e.Message); }
        }

        private void OnLinkChosen(LinkChannelChoice choice)
        {
            GuiEnvironment.RecordUseCase("TopList2.Link", _connectionMaster.SendManager);
            ApplyLinkChoice(choice);
        }

        private void OnDockChosen(DockMenuItem item)
        {
            GuiEnvironment.RecordUseCase("TopList2.Dock." + item.Action, _connectionMaster.SendManager);
            try { ApplyDockChoice(item); }
            catch (Exception e) { _view.ShowToast("Could not dock: " + e.Message); }
        }

        string IWindowTheme.ThemeName { get { return _view.OwnThemeName; } }
        System.Drawing.Color? IWindowTheme.AccentColor { get { return _view.OwnAccentColor; } }
        event EventHandler IWindowTheme.ThemeChanged { add { _view.OwnThemeChanged += value; } remove { _view.OwnThemeChanged -= value; } }

        /// <summary>
        /// The same configuration window the alert windows use.
        /// </summary>
        public void ShowConfiguration()
        {
            ModernConfigWindowWrapper dialog = new ModernConfigWindowWrapper(
                ConfigurationType.ALERTS, _connectionMaster)
            {
                OwnerWindow = this,
                InitialConfig = _config,
                Palette = ModernThemeService.OwnPalette(_view.Resources),
                Accent = ModernThemeService.OwnAccent(_view.Resources),
            };
            dialog.ShowIt();
            // A cancelled dialog leaves the window as it was. Any accepted strategy, even an
            // unchanged one, asks for the list again.
            if (!dialog.Canceled) SetConfiguration(dialog.Strategy.MakeConfigString());
        }

        /// <summary>
        /// Save As, into a window file the user picks.
        /// </summary>
        private void SaveAs()
        {
            LayoutManager manager = LayoutManager.Instance();
            var phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "PHRASES");
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                if (manager.Directory != null) dialog.InitialDirectory = manager.Directory;
                dialog.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "WINDOW_FILTER"),
                    "TEXT", "Window files (*.WTI)|*.WTI");
                dialog.DefaultExt = "WTI";
                string name = string.IsNullOrEmpty(_windowName) ? OwnName : _windowName;
                // A name saved before is offered again. Otherwise the prefix phrase plus the
                // window's name is used, quoted for a file name.
                dialog.FileName = FileNameMethod.QuoteFileName(_fileNameSaved ??
                    XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "FILE_PREFIX"), "TEXT", "") + name);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    manager.SaveOne(this, dialog.FileName);
                    // Later Save As dialogs offer the file name alone, without its folder.
                    _fileNameSaved = System.IO.Path.GetFileName(dialog.FileName);
                    _view.ShowToast("Saved " + _fileNameSaved);
                }
                catch (Exception e)
                {
                    ModernMessage.Tell(this, "The window could not be saved: " + e.Message, "Save as");
                }
            }
        }

        /// <summary>
        /// Save As Default: the window new Top List Windows v2 open as.
        /// </summary>
        private void SaveAsDefault()
        {
            LayoutManager manager = LayoutManager.Instance();
            // With no layout directory there is nowhere to put the default, and nothing is said.
            if (manager.Directory == null) return;
            try
            {
                manager.SaveOne(this, System.IO.Path.Combine(manager.Directory, DefaultFileName));
                _view.ShowToast("Saved as the default for new Top List Windows v2");
            }
            catch (Exception e)
            {
                ModernMessage.Tell(this, "The default could not be saved: " + e.Message, "Save as default");
            }
        }

        /// <summary>
        /// Remove Default, next to Save As Default on the rail.
        /// </summary>
        private void RemoveDefault()
        {
            LayoutManager manager = LayoutManager.Instance();
            if (manager.Directory == null) return;
            string defaultPath = System.IO.Path.Combine(manager.Directory, DefaultFileName);
            if (!System.IO.File.Exists(defaultPath))
            {
                _view.ShowToast("There is no saved default for new Top List Windows v2");
                return;
            }
            if (!ModernMessage.Ask(this, "Remove your saved default? New Top List Windows v2 will open on the start screen again.",
                    "Remove my default", "Yes", "No")) return;
            try
            {
                System.IO.File.Delete(defaultPath);
                _view.ShowToast("Removed your default for new Top List Windows v2");
            }
            catch (Exception e)
            {
                ModernMessage.Tell(this, "The default could not be removed: " + e.Message, "Remove my default");
            }
        }

        /// <summary>
        /// Shares the window's strategy, the same way alert windows do.
        /// </summary>
        private void Collaborate(CollaborateTab tab = CollaborateTab.Auto)
        {
            _view.ShowCollaborate(ShareRequest(tab), () => ShareRequest(CollaborateTab.Auto));
        }

        private CollaborateRequest ShareRequest(CollaborateTab tab)
        {
            var tl = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "CONFIG_PREFIX");
            return new CollaborateRequest
            {
                Type = ConfigurationType.ALERTS,
                Connection = _connectionMaster,
                Host = this,
                Name = OwnName,
                AllowCloud = true,
                StartOn = tab,
                Config = _config,
                LinkPrefix = XmlHelper.PropertyForCulture(tl, "BASE", "***"),
                // A strategy using the user's own symbol list needs that list to be seen.
                UsesPrivateList = _config.Contains("SL_0_"),
            };
        }

        /// <summary>
        /// A window linked to this one opens on the symbol.
        /// </summary>
        private void OnRowActivated(AlertRowV2 row, bool doubleClick)
        {
            // A single click only links when the application allows it; a double click always
            // does.
            if (!doubleClick && !GuiEnvironment.IntegrationSupportSingleClick) return;
            if (string.IsNullOrEmpty(row.Symbol)) return;
            GuiEnvironment.RecordExternalLinkingUseCase(row.Source, "TopList2",
                _connectionMaster.SendManager);
            GuiEnvironment.sendSymbolToExternalConnector(row.Symbol, row.Exchange, null, this, row.Source,
                false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(this));
        }

        public override WindowIconCache WindowIconCache { get { return TopListIcon; } }

        public override void SaveLayout(XmlNode parent)
        {
            XmlNode node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
            XmlHelper.SetProperty(node, "CONFIG", _config);
            XmlHelper.SetProperty(node, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            XmlHelper.SetProperty(node, "RAIL_PINNED", (_view.RailPin == AlertRailPin.Open).ToString());
            // Pinned open and pinned collapsed are saved as two flags. PinFromSaved reads both
            // back.
            XmlHelper.SetProperty(node, "RAIL_PIN_COLLAPSED", (_view.RailPin == AlertRailPin.Collapsed).ToString());
            string edge = AlertRailEdges.ToSaved(_view.RailEdge);
            if (edge != null) XmlHelper.SetProperty(node, "RAIL_EDGE", edge);
            string display = AlertRailDisplays.ToSaved(_view.RailDisplay);
            if (display != null) XmlHelper.SetProperty(node, "RAIL_DISPLAY", display);
            string fold = AlertNotice.FoldToSaved(_view.NoticeFolded);
            if (fold != null) XmlHelper.SetProperty(node, "NOTICE_FOLDED", fold);
            if (_view.OwnThemeName != null)
                XmlHelper.SetProperty(node, "OWN_THEME", _view.OwnThemeName);
            if (_view.OwnAccentName != null)
                XmlHelper.SetProperty(node, "OWN_ACCENT", _view.OwnAccentName);
            XmlHelper.SetProperty(node, "LINK_CHANNEL", _linkChannel);
            _view.ColorSettings.Save(node);
            _view.SymbolPlus.Save(node);
            _view.Treemap.Save(node);
            _view.ScoreBar.Save(node);
            SaveRace(node);
            AlertSavedColumnWidths.Save(node, _view.ColumnWidths);
            AlertSortSpec arrangement = _view.SortSpec;
            if (arrangement != null)
            {
                XmlHelper.SetProperty(node, "SORT_COLUMN", arrangement.ColumnCode);
                XmlHelper.SetProperty(node, "SORT_DESCENDING", arrangement.Descending.ToString());
            }
            GuiEnvironment.SaveMoneyMachineStrip?.Invoke(this, node);
        }

        /// <summary>
        /// Saves the window in the classic top list window's layout words: the list, its
        /// columns, its views and its race.
        /// </summary>
        public void SaveClassicLayout(XmlNode parent)
        {
            XmlNode node = LayoutManager.SaveBase(parent, this, "TOP_LIST_WINDOW", ActualSize, null);
            // The classic layout gets the same configuration, sort, widths, views and race. It
            // writes the live race's settings when one is up, or the held ones when not.
            ClassicLayout.FillTopList(node, GuiEnvironment.ConnectionName(_connectionMaster), _config, _view.SortSpec);
            ClassicLayout.FillColumnWidths(node, _view.ColumnWidths);
            ClassicLayout.FillTopListViews(node, _view.Treemap, _view.ScoreBar);
            ClassicLayout.FillTopListRace(node, _race != null, _race != null
                ? RaceSettingsOf(_race) : _raceSettings);
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition,
            bool dockPanelMode = false, string mainDockPanelName = "",
            string mainDockPanelTitle = "", string dockPanelID = "")
        {
            try
            {
                LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null,
                    false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                // ApplySaved asks for the list itself. The finally block asks again only if that
                // did not happen, because StartPendingList clears the flag the first time.
                ApplySaved(description);
            }
            finally
            {
                // The list is asked for even when the restore throws.
                StartPendingList();
            }
        }

        private void ApplySaved(XmlNode description)
        {
            _view.RailPin = AlertRailState.PinFromSaved(
                XmlHelper.Property(description, "RAIL_PINNED", (string)null),
                XmlHelper.Property(description, "RAIL_PIN_COLLAPSED", (string)null));
            _view.RailEdge = AlertRailEdges.FromSaved(XmlHelper.Property(description, "RAIL_EDGE", (string)null));
            _view.RailDisplay = AlertRailDisplays.FromSaved(XmlHelper.Property(description, "RAIL_DISPLAY", (string)null));
            _view.NoticeFolded = AlertNotice.FoldFromSaved(XmlHelper.Property(description, "NOTICE_FOLDED", (string)null));
            _view.SetOwnTheme(XmlHelper.Property(description, "OWN_THEME", (string)null),
                XmlHelper.Property(description, "OWN_ACCENT", (string)null));
            RestoreLinkChannel(description);
            _view.ColorSettings = AlertColorSettings.Load(description);
            _view.SymbolPlus = SymbolPlusSettings.Load(description);
            _view.Treemap = TreemapSettings.Load(description);
            _view.ScoreBar = ScoreCylinderSettings.Load(description);
            RefreshFrameIcon();
            _view.SetColumnWidths(AlertSavedColumnWidths.Load(description));
            string sortColumn = XmlHelper.Property(description, "SORT_COLUMN", (string)null);
            if (!string.IsNullOrEmpty(sortColumn))
                _view.SetArrangement(new AlertSortSpec(sortColumn,
                    XmlHelper.Property(description, "SORT_DESCENDING", true), SortGrouping.KeepAll));
            RestoreRace(description);
            // The list is asked for before the money machine strip is restored, after the rail,
            // sort and race are in place.
            StartPendingList();
            // After the window's bounds are in force: the strip covers the window's width.
            GuiEnvironment.RestoreMoneyMachineStrip?.Invoke(this, description);
            _view.RefreshMoneyMachine(this);
        }

        /// <summary>
        /// Shows the window as a list or a treemap, keeping the given race settings for a
        /// later race.
        /// </summary>
        public void ShowAs(bool treemap, XmlNode raceSettings)
        {
            HideRace();
            if (raceSettings != null)
                _raceSettings = (XmlElement)new XmlDocument().ImportNode(raceSettings, true);
            if (_view.Treemap.On != treemap) _view.ToggleTreemap();
        }

        /// <summary>
        /// Writes the chosen view into a saved window: the treemap flag and the race
        /// settings under RACE_SETTINGS.
        /// </summary>
        public static void ChooseView(XmlNode description, bool treemap, XmlNode raceSettings)
        {
            XmlHelper.SetProperty(description, "TREEMAP", treemap.ToString());
            // Leftovers from the view this replaces go first.
            description.Attributes?.RemoveNamedItem("RACE");
            XmlNode old = XmlHelper.Node(description, RaceSettingsNode);
            if (old != null) description.RemoveChild(old);
            if (raceSettings != null)
                description.AppendChild(description.OwnerDocument.ImportNode(raceSettings, true));
        }

        /// <summary>
        /// Turns a saved race window into the same window as a Top List in race view: the
        /// race's own settings go under RACE_SETTINGS, and the rail, connection, link channel
        /// and placement carry across. A race on fixed symbols has no list and gives null.
        /// </summary>
        public static XmlElement RaceLayoutAsTopList(XmlNode race, XmlNode template = null)
        {
            // Only a race window with a configuration and no fixed symbols can become a list,
            // because the list needs a strategy to ask for.
            if (race == null || XmlHelper.Property(race, "FORM_TYPE", "") != "NEXTGEN_STOCK_RACE_WINDOW")
                return null;
            string config = XmlHelper.Property(race, "CONFIG", "");
            if (string.IsNullOrWhiteSpace(config) || !string.IsNullOrWhiteSpace(
                XmlHelper.Property(race, "SYMBOLS", "")))
                return null;
            XmlDocument document = new XmlDocument();
            XmlElement node = template != null
                ? (XmlElement)document.ImportNode(template, true)
                : document.CreateElement("WINDOW");
            document.AppendChild(node);
            XmlElement settings = document.CreateElement(RaceSettingsNode);
            foreach (XmlAttribute attribute in race.Attributes)
                if (!RaceWindowKeys.Contains(attribute.Name)) settings.SetAttribute(attribute.Name, attribute.Value);
            ChooseView(node, false, settings);
            // The view key tells the list's own reader to open the race.
            XmlHelper.SetProperty(node, "RACE", true.ToString());
            // The form type and configuration are set after the template is copied, so a template
            // from another window type still restores as this window.
            node.SetAttribute("FORM_TYPE", TopListWindowV2.FORM_TYPE);
            node.SetAttribute("CONFIG", config);
            // Setting each key from the race, or removing it when the race lacks it, means no
            // rail, connection or link value survives from the template. RaceWindowKeys is built
            // from RaceRailKeys in its static initializer, and static fields initialize in text
            // order, so RaceRailKeys has to stay declared above it or the Concat there reads null.
            foreach (string key in RaceRailKeys.Concat(new[] { "CONNECTION", "LINK_CHANNEL" }))
            {
                XmlAttribute value = race.Attributes[key];
                if (value != null) node.SetAttribute(key, value.Value);
                else node.RemoveAttribute(key);
            }
            XmlNode base_ = XmlHelper.Node(race, "BASE");
            XmlNode oldBase = XmlHelper.Node(node, "BASE");
            // Any BASE from the template is dropped first. The race's placement then replaces it
            // instead of sitting next to it.
            if (oldBase != null) node.RemoveChild(oldBase);
            if (base_ != null) node.AppendChild(document.ImportNode(base_, true));
            return node;
        }

        /// <summary>
        /// Saves the race's settings under RACE_SETTINGS, and marks the race view when it is on.
        /// </summary>
        private void SaveRace(XmlNode description)
        {
            // The live race's settings, or the ones the window is still holding.
            XmlElement settings = _race != null ? RaceSettingsOf(_race) : _raceSettings;
            if (settings == null) return;
            if (_race != null) XmlHelper.SetProperty(description, "RACE", true.ToString());
            XmlNode node = XmlHelper.NewNode(description, RaceSettingsNode);
            // Only attributes are copied into the new node. Child elements of the settings are not
            // written.
            foreach (XmlAttribute attribute in settings.Attributes)
                ((XmlElement)node).SetAttribute(attribute.Name, attribute.Value);
        }

        private void RestoreRace(XmlNode description)
        {
            XmlElement settings = XmlHelper.Node(description, RaceSettingsNode);
            // Cloned: the description node is gone once the window is restored.
            _raceSettings = settings == null ? null : (XmlElement)new XmlDocument().ImportNode(settings, true);
            // The race is only rebuilt when RACE was saved as true. Settings without it are kept
            // for a later race.
            if (XmlHelper.Property(description, "RACE", false)) ShowRace();
        }

        /// <summary>
        /// Restores a window the layout manager saved, without showing it; the caller decides
        /// when it goes on screen.
        /// </summary>
        public static TopListWindowV2 OpenSaved(IConnectionMaster connectionMaster,
            XmlNode description, bool ignorePosition, bool cascadePosition,
            bool dockPanelMode = false, string mainDockPanelName = "",
            string mainDockPanelTitle = "", string dockPanelID = "")
        {
            TopListWindowV2 window = new TopListWindowV2(connectionMaster,
                XmlHelper.Property(description, "CONFIG", ""), true);
            window.Restore(description, ignorePosition, cascadePosition, dockPanelMode,
                mainDockPanelName, mainDockPanelTitle, dockPanelID);
            return window;
        }

        public static void RegisterLayout()
        {
            // The shared snapshot cache is warmed before any window is restored, so ShowKept and
            // the race's column choice can find kept rows.
            TopListSnapshotCache.WarmShared();
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, (description, ignorePosition,
                cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID) =>
            {
                IConnectionMaster connection = GuiEnvironment.FindConnectionMaster(
                    XmlHelper.Property(description, "CONNECTION", ""));
                // A saved window whose connection is not found is skipped, and no window is made.
                if (connection == null) return;
                TopListWindowV2 window = OpenSaved(connection, description, ignorePosition,
                    cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                {
                    // The flag is cleared so that only the first window restored after a main-menu
                    // click takes the opening position.
                    GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                    GuiEnvironment.SetWindowOpeningPosition(window, null);
                }
            });
        }

        /// <summary>
        /// The rail keys a race window saves, carried across to the list.
        /// </summary>
        private static readonly string[] RaceRailKeys = new[]
        {
            "RAIL_PINNED", "RAIL_PIN_COLLAPSED",
            "RAIL_EDGE", "RAIL_DISPLAY",
        };

        /// <summary>
        /// The race window's own keys, which stay out of the race settings RaceLayoutAsTopList
        /// copies.
        /// </summary>
        private static readonly string[] RaceWindowKeys = new[]
        {
            "FORM_TYPE", "CONNECTION", "CONFIG", "SYMBOLS",
            "FIELD_NAME",
        }.Concat(RaceRailKeys).ToArray();
    }
}
