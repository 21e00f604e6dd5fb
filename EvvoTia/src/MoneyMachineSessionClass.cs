/*
 * Holds the auto-trading state for one account and drives it from several directions: the
 * constructor snaps the stored start and entry-cutoff times onto today, registers a halt/resume
 * callback and creates the treemap refresh timer. StartAutoTrading either starts trading at once
 * or creates a five-second polling timer. That timer calls StartAutoTradingOnAccount on the
 * positions grid's UI thread once the start time is reached. Changes to the shared chart-position
 * list update stop prices or close positions, but only for chart-sourced entries of this session's
 * account. Race forms are attached by scanning the open forms, or loaded from a cloud link through
 * the send manager, with the response marshalled back to the grid's thread before the layout is
 * restored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CyleNia.TIProGUI;

namespace EvvoTia
{
    public partial class MoneyMachineSessionClass : CyleNia.ZenbeLio.TopListRequest.Listener
    {
        // private property variable declarations
        private List<CyleNia.ZenbeLio.ColumnInfo> _additionalColumns = new List<CyleNia.ZenbeLio.ColumnInfo>();
        private const string SHORT_CONFIG_STRING = @"sort=Min";
        private const int RECORD_COUNT = 25;
        private const string LAST_STRING = "zzzz";
        private MoneyMachineSettingsClass _moneyMachineSettings;

        /// <summary>
        /// The send manager is read from this once in the constructor and is then used for the race
        /// cloud-import request.
        /// </summary>
        private readonly CyleNia.ZenbeLio.Interfaces.IConnectionMaster _connectionMaster;
        private CyleNia.ZenbeLio.Interfaces.ISendManager _sendManager;

        private PositionsGrid _positionsGrid;
        private CyleNia.ZenbeLio.TopListRequest.Token _requestToken;

        private string _config;
        private CyleNia.ZenbeLio.TopListInfo _metaData;
        private bool _additionalColumnsAdded;
        private List<CyleNia.MiscSupport.RowData> _mainRows;

        private bool _createShortPositions;
        private List<MoneyMachineSymbolPositionClass> _moneyMachineSymbolPositions = new List<MoneyMachineSymbolPositionClass>();

        private List<SymbolTopListDataFeed> _symbolTopListDataFeeds = new List<SymbolTopListDataFeed>();
        private List<CyleNia.TIProGUI.LimitAlerts.LimitAlert> _priceAlerts = new List<CyleNia.TIProGUI.LimitAlerts.LimitAlert>();
        private List<string> _zeroSymbolPositions = new List<string>();
        private List<string> _enteringSymbolPositions = new List<string>();

        private CyleNia.ZenbeLio.ColumnInfo _sortColumnInfo;
        private bool _showChart = true;
        /// <summary>
        /// Milliseconds. It is copied into the treemap timer only in the constructor, so changing
        /// this field afterwards does not change the running timer's interval.
        /// </summary>
        private int _treemapTimerInterval = 5000; // 5 seconds

        private bool _autoTradingRunning;
        private DateTime? _autoTradingStartTime;
        private bool _processingData;
        private List<string> _haltedSymbols = new List<string>();

        private List<string> _skippedAddingTradeWavePositions = new List<string>();
        private List<string> _tryAddingTradeWavePositions = new List<string>();
        private List<TradeWaveSymbolPosition> _enteringTradeWavePositions = new List<TradeWaveSymbolPosition>();
        private Robot _robot;
        private List<ExitingSymbolPosition> _exitingPositions = new List<ExitingSymbolPosition>();
        private List<string> _timeDecayExitingPositions = new List<string>();
        private List<string> _skippedPositions = new List<string>();
        private List<AlertUsedForMoneyMachinePosition> _alertsUsedForMoneyMachinePositions = new List<AlertUsedForMoneyMachinePosition>();

        private ChromiumTreemapControl _chromiumTreemapControl;
        private System.Timers.Timer _treemapTimer;
        private bool _initChartCreated;
        private Account _account;
        private bool _creatingTradeWavePosition;
        private CyleNia.ZenbeLio.StreamingAlerts _streamingAlerts;
        private CyleNia.TIProGUI.RealTimeStockRace.RealTimeStockRaceForm _realTimeStockRaceForm;

        // constructor
        public MoneyMachineSessionClass(CyleNia.ZenbeLio.Interfaces.IConnectionMaster connectionMaster, PositionsGrid positionsGrid, MoneyMachineSettingsClass moneyMachineSettings)
        {
            _connectionMaster = connectionMaster;
            _sendManager = _connectionMaster.SendManager;
            _positionsGrid = positionsGrid;
            _moneyMachineSettings = moneyMachineSettings;

            // Must run after _moneyMachineSettings is assigned on the line above, because it reads
            // and rewrites the settings' StartTime and EntryCutoffTime.
            FixStartAndCutOffDate();

            // find the existing Robot form
            _robot = RobotUtils.FindExistingRobotForm();

            // Registers this session's OnHaltResume handler with the shared market data client, so
            // halt and resume notifications reach this instance.
            DalneVia.Clients.MarketData.MarketDataClient.Instance.OnHaltResumeAdd(OnHaltResume);

            // _showChart starts as true, so the treemap timer is created here. Enabled is left at
            // its default of false, so the timer does not tick until something enables it.
            if (_showChart)
            {
                _treemapTimer = new System.Timers.Timer();
                _treemapTimer.Interval = _treemapTimerInterval;
                _treemapTimer.Elapsed += _treemapTimer_Elapsed;
                // AutoReset true makes the timer fire repeatedly, once every interval, instead of
                // once.
                _treemapTimer.AutoReset = true;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread, because System.Timers.Timer raises Elapsed there when no
        /// synchronizing object is set. Both flags are checked on every tick, so a tick that
        /// arrives while trading is stopped does nothing.
        /// </summary>
        private void _treemapTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_showChart && _autoTradingRunning)
            {
                UpdateTreeMap();
            }
        }

        /// <summary>
        /// Keeps each stored time of day but moves its date to today. Example: a StartTime saved as
        /// yesterday 09:35 becomes today 09:35, so the later start-time comparisons in
        /// StartAutoTrading and its timer work on the current day. Null values and values already
        /// dated today are left unchanged.
        /// </summary>
        private void FixStartAndCutOffDate()
        {
            if (_moneyMachineSettings.StartTime != null && _moneyMachineSettings.StartTime.Value.Date != CyleNia.TIProGUI.GuiEnvironment.GetNowInLocalTimeZone().Date)
            {
                _moneyMachineSettings.StartTime = CyleNia.TIProGUI.GuiEnvironment.GetNowInLocalTimeZone().Date.Add(_moneyMachineSettings.StartTime.Value.TimeOfDay);
            }

            if (_moneyMachineSettings.EntryCutoffTime != null && _moneyMachineSettings.EntryCutoffTime.Value.Date != CyleNia.TIProGUI.GuiEnvironment.GetNowInLocalTimeZone().Date)
            {
                _moneyMachineSettings.EntryCutoffTime = CyleNia.TIProGUI.GuiEnvironment.GetNowInLocalTimeZone().Date.Add(_moneyMachineSettings.EntryCutoffTime.Value.TimeOfDay);
            }
        }

        public List<CyleNia.ZenbeLio.ColumnInfo> AdditionalColumns
        {
            get { return _additionalColumns; }
        }

        public bool AdditionalColumnsAdded
        {
            get { return _additionalColumnsAdded; }
            set { _additionalColumnsAdded = value; }
        }

        public CyleNia.ZenbeLio.ColumnInfo SortColumnInfo
        {
            get { return _sortColumnInfo; }
            set { _sortColumnInfo = value; }
        }

        /// <summary>
        /// On ItemAdded the entry is only logged in development mode. On ItemChanged it is logged,
        /// and then it may update the session's stop price.
        /// </summary>
        private void MoneyMachineChartPositionData_ListChanged(object sender, ListChangedEventArgs e)
        {
            if (e.ListChangedType == ListChangedType.ItemAdded && CyleNia.TIProGUI.GuiEnvironment.MoneyMachineChartPositionDataList.ToList().Count > 0)
            {
                // Guards the indexer: with three entries, NewIndex must be 0, 1 or 2, so an index
                // of 3 or -1 skips the handler.
                if (CyleNia.TIProGUI.GuiEnvironment.MoneyMachineChartPositionDataList.ToList().Count > e.NewIndex && e.NewIndex >= 0)
                {
                    var mmcpData = CyleNia.TIProGUI.GuiEnvironment.MoneyMachineChartPositionDataList[e.NewIndex];
                    if (CyleNia.TIProGUI.GuiEnvironment.DevelopmentMode)
                    {
                        _robot.AddMoneyMachineMessage(_account, $"MoneyMachineChartPositionDataList-ADDED Symbol: {mmcpData.Symbol}, AccountName: {mmcpData.AccountName}, StopPrice: {mmcpData.StopPrice}, MinMaxStopPrice: {mmcpData.MinMaxStopPrice}, StopType: {mmcpData.StopType}, Source: {mmcpData.Source}");
                    }
                }
            }
            else if (e.ListChangedType == ListChangedType.ItemChanged && CyleNia.TIProGUI.GuiEnvironment.MoneyMachineChartPositionDataList.ToList().Count > 0)
            {
                if (CyleNia.TIProGUI.GuiEnvironment.MoneyMachineChartPositionDataList.ToList().Count > e.NewIndex && e.NewIndex >= 0)
                {
                    var mmcpData = CyleNia.TIProGUI.GuiEnvironment.MoneyMachineChartPositionDataList[e.NewIndex];
                    if (CyleNia.TIProGUI.GuiEnvironment.DevelopmentMode)
                    {
                        CyleNia.TIProGUI.DebugTextLogger.Log(this, $"{DateTime.Now:HH:mm:ss.fff} {mmcpData.Symbol} {mmcpData.StopType?.ToString()} SL Updated at {mmcpData.StopPrice}, Source: {mmcpData.Source.ToString()}");
                        _robot.AddMoneyMachineMessage(_account, $"MoneyMachineChartPositionDataList-CHANGED Symbol: {mmcpData.Symbol}, AccountName: {mmcpData.AccountName}, StopPrice: {mmcpData.StopPrice}, MinMaxStopPrice: {mmcpData.MinMaxStopPrice}, StopType: {mmcpData.StopType}, Source: {mmcpData.Source}");
                    }

                    // Stop changes from other accounts or sources other than the chart are ignored here.
                    if (mmcpData.Source == CyleNia.TIProGUI.MoneyMachineChartPositionSource.Chart && mmcpData.AccountName == _account.Name)
                    {
                        // Passes the changed entry so that the matching open position takes the
                        // stop price set on the chart.
                        UpdateMoneyMachineOpenSymbolPositionStopPrice(mmcpData);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the entry at e.NewIndex and logs it in development mode. A chart-sourced entry for
        /// this account may then close the matching session position.
        /// </summary>
        private void MoneyMachineChartPositionData_BeforeRemove(object sender, ListChangedEventArgs e)
        {
            if (CyleNia.TIProGUI.GuiEnvironment.MoneyMachineChartPositionDataList.ToList().Count > 0)
            {
                if (CyleNia.TIProGUI.GuiEnvironment.MoneyMachineChartPositionDataList.ToList().Count > e.NewIndex && e.NewIndex >= 0)
                {
                    var mmcpData = CyleNia.TIProGUI.GuiEnvironment.MoneyMachineChartPositionDataList[e.NewIndex];
                    if (CyleNia.TIProGUI.GuiEnvironment.DevelopmentMode)
                    {
                        CyleNia.TIProGUI.DebugTextLogger.Log(this, $"{DateTime.Now:HH:mm:ss.fff} {mmcpData.Symbol} {mmcpData.StopType?.ToString()} SL Removed at {mmcpData.StopPrice}, Source: {mmcpData.Source.ToString()}");
                        _robot.AddMoneyMachineMessage(_account, $"MoneyMachineChartPositionDataList-REMOVED Symbol: {mmcpData.Symbol}, AccountName: {mmcpData.AccountName}, StopPrice: {mmcpData.StopPrice}, MinMaxStopPrice: {mmcpData.MinMaxStopPrice}, StopType: {mmcpData.StopType}, Source: {mmcpData.Source}");
                    }

                    // Only entries the chart changed for this session's account act on trades.
                    // Other entries are only logged.
                    if (mmcpData.Source == CyleNia.TIProGUI.MoneyMachineChartPositionSource.Chart && mmcpData.AccountName == _account.Name)
                    {
                        // A chart entry being removed closes the session position only when no
                        // Manual_Position entry for the same symbol and account remains. While one
                        // remains, the position stays open.
                        if (CyleNia.TIProGUI.GuiEnvironment.MoneyMachineChartPositionDataList.FirstOrDefault(x => x != null && x.Symbol == mmcpData.Symbol && x.AccountName == _account.Name && x.Source == CyleNia.TIProGUI.MoneyMachineChartPositionSource.Manual_Position) == null)
                        {
                            // The FirstOrDefault above scans the list as it stands when this
                            // handler runs, including the entry being removed. That entry's Source
                            // is Chart, so it never counts as the remaining Manual_Position entry.
                            CloseMoneyMachineSymbolPosition(mmcpData);
                        }
                    }
                }
            }
        }

        public Account Account
        {
            get { return _account; }
        }

        public CyleNia.ZenbeLio.TopListInfo MetaData
        {
            get { return _metaData; }
            set { _metaData = value; }
        }

        public List<CyleNia.MiscSupport.RowData> MainRows
        {
            get { return _mainRows; }
            set { _mainRows = value; }
        }

        public MoneyMachineSettingsClass MoneyMachineSettings
        {
            get { return _moneyMachineSettings; }
            set { _moneyMachineSettings = value; }
        }

        public List<MoneyMachineSymbolPositionClass> MoneyMachineSymbolPositions
        {
            get { return _moneyMachineSymbolPositions; }
            set { _moneyMachineSymbolPositions = value; }
        }

        /// <summary>
        /// Read-only from outside; only this class changes _autoTradingRunning.
        /// </summary>
        public bool AutoTradingRunning
        {
            get
            {
                return _autoTradingRunning;
            }
        }

        /// <summary>
        /// The disconnect message is logged every time. The grid's start/stop call is made only
        /// while auto trading is running, so a disconnect while idle does nothing more.
        /// </summary>
        private void Broker_onDisconnected(IBroker broker)
        {
            _robot.AddMoneyMachineMessage(_account, "Account Broker Disconnected.");
            if (_autoTradingRunning)
            {
                _positionsGrid.StartStopMoneyMachine(true);
            }
        }

        /// <summary>
        /// Activates the hosting dock window only when the treemap control exists, is not disposed
        /// and is hosted in a WindowDocumentDock. Unlike BringPositionsGridToFront, Activate is
        /// called directly on the calling thread.
        /// </summary>
        private void BringTreemapToFront()
        {
            if (_chromiumTreemapControl != null)
            {
                if (!_chromiumTreemapControl.IsDisposed)
                {
                    if (_chromiumTreemapControl.ParentForm is WindowDocumentDock)
                    {
                        ((WindowDocumentDock)_chromiumTreemapControl.ParentForm).Activate();
                    }
                }
            }
        }

        private void BringPositionsGridToFront()
        {
            if (_positionsGrid != null)
            {
                if (!_positionsGrid.IsDisposed)
                {
                    if (_positionsGrid.ParentForm is WindowDocumentDock)
                    {
                        var pg = (WindowDocumentDock)_positionsGrid.ParentForm;
                        // Posts Activate to the dock form's UI thread when needed, so this method
                        // can be called from timer or network threads.
                        CyleNia.TIProGUI.MiscHelper.BeginInvokeIfRequired(pg, new MethodInvoker(delegate ()
                        {
                            pg.Activate();
                        }));
                    }
                }
            }
        }
        #region Race
        public CyleNia.TIProGUI.RealTimeStockRace.RealTimeStockRaceForm RealTimeStockRaceForm
        {
            get { return _realTimeStockRaceForm; }
            set { _realTimeStockRaceForm = value; }
        }

        /// <summary>
        /// Picks the first open race form that allows attaching and is not already attached. When
        /// raceMustBeRunning is true, the form must also be running its race. The return value
        /// tests _realTimeStockRaceForm rather than whether this scan found a form, so a form
        /// attached earlier that is still alive also yields true.
        /// </summary>
        private bool AttachToRaceForm(bool raceMustBeRunning)
        {
            // Takes a snapshot with ToList, so forms opened or closed during the loop do not
            // affect the enumeration.
            var forms = System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(x => !x.IsDisposed).ToList();
            foreach (System.Windows.Forms.Form form in forms)
            {
                if (form is CyleNia.TIProGUI.RealTimeStockRace.RealTimeStockRaceForm)
                {
                    if (((CyleNia.TIProGUI.RealTimeStockRace.RealTimeStockRaceForm)form).CanAttachToMoneyMachine && !((CyleNia.TIProGUI.RealTimeStockRace.RealTimeStockRaceForm)form).AttachedToMoneyMachine)
                    {
                        // Equivalent to !raceMustBeRunning || RaceRunning: with false, any
                        // attachable form qualifies; with true, only a form whose race is running.
                        if (!raceMustBeRunning || (raceMustBeRunning && ((CyleNia.TIProGUI.RealTimeStockRace.RealTimeStockRaceForm)form).RaceRunning))
                        {
                            _realTimeStockRaceForm = form as CyleNia.TIProGUI.RealTimeStockRace.RealTimeStockRaceForm;
                            _robot.AddMoneyMachineMessage(_account, $"Attached to {_realTimeStockRaceForm.Text} Race form.");
                            // Marking the form as attached makes later scans, by this or any other
                            // session, skip it, because they require AttachedToMoneyMachine to be
                            // false.
                            _realTimeStockRaceForm.AttachedToMoneyMachine = true;
                            break;
                        }
                    }
                }
            }

            return _realTimeStockRaceForm != null && !_realTimeStockRaceForm.IsDisposed && _realTimeStockRaceForm.AttachedToMoneyMachine;
        }

        /// <summary>
        /// The same test as the return value of AttachToRaceForm, but without scanning the open
        /// forms.
        /// </summary>
        private bool CheckForAttachedRaceForm()
        {
            return _realTimeStockRaceForm != null && !_realTimeStockRaceForm.IsDisposed && _realTimeStockRaceForm.AttachedToMoneyMachine;
        }

        /// <summary>
        /// Returns false without sending anything when CloudLink is null or empty. A true result
        /// means only that the cloud_import request was sent; it does not mean the layout loaded.
        /// </summary>
        private bool OpenRaceCloudLink()
        {
            if (!string.IsNullOrEmpty(_moneyMachineSettings.CloudLink))
            {
                _robot.AddMoneyMachineMessage(_account, $"Launching Race form.");
                var shortCode = CyleNia.TIProGUI.LoadFromCloud.ScrubCloudLink(_moneyMachineSettings.CloudLink);
                var jsonBlobCommand = CyleNia.ServerConnection.TalkWithServer.CreateMessage("command", "cloud_import", "code", shortCode);

                RaceSendLoadImportCommand(jsonBlobCommand);
                return true;
            }

            return false;
        }

        private void RaceSendLoadImportCommand(object command)
        {
            // The command is passed both as the message and as the client id, so
            // RaceLoadImportCommandResponse gets it back and can resend it unchanged.
            _sendManager.SendMessage((Dictionary<string, byte[]>)command, RaceLoadImportCommandResponse, false, command);
        }

        /// <summary>
        /// The abort flag is checked first, so an aborted load neither retries nor restores. A null
        /// body resends the same command, and this repeats until a body arrives or the grid sets
        /// RaceCloudLinkLoadAborted.
        /// </summary>
        private void RaceLoadImportCommandResponse(byte[] body, object clientId)
        {
            if (_positionsGrid.RaceCloudLinkLoadAborted)
            {
                return;
            }

            if (body == null)
            { // if the response is null, resend the msg
                RaceSendLoadImportCommand(clientId); // clientId contains the original json blob
                return;
            }

            // Marshals onto the positions grid's thread, because the body-only overload shows
            // dialogs and restores forms.
            CyleNia.TIProGUI.MiscHelper.BeginInvokeIfRequired(_positionsGrid, new MethodInvoker(() => RaceLoadImportCommandResponse(body)));
        }

        /// <summary>
        /// Reads the LAYOUT node under node 0 of the response. CLEAR_PREVIOUS and FILL_SCREEN
        /// default to false when absent. The node's text is itself XML, so it is encoded to UTF-8
        /// bytes and parsed a second time.
        /// </summary>
        private void RaceLoadImportCommandResponse(byte[] body)
        {
            var listItem = CyleNia.XML.XmlHelper.Node(CyleNia.XML.XmlHelper.Node(CyleNia.XML.XmlHelper.Get(body), 0), "LAYOUT");
            bool clearPrevious = CyleNia.XML.XmlHelper.Property(listItem, "CLEAR_PREVIOUS", false);
            bool fillScreen = CyleNia.XML.XmlHelper.Property(listItem, "FILL_SCREEN", false);
            System.Xml.XmlDocument content = CyleNia.XML.XmlHelper.Get(System.Text.Encoding.UTF8.GetBytes(CyleNia.XML.XmlHelper.Text(listItem, "")));
            // A null parse result means the layout text is empty ("Not found.") or does not parse
            // ("Corrupted."). The dialog is modal, and nothing is restored.
            if (content == null)
            {
                var errorMessage = new System.Text.StringBuilder("Unable to load this item.");
                if (CyleNia.XML.XmlHelper.Text(listItem, "") == "")
                {
                    errorMessage.Append(" (Not found.)");
                }
                else
                {
                    errorMessage.Append(" (Corrupted.)");
                }
                new CyleNia.TIProGUI.OkForm("Race Load from Cloud Failure", errorMessage.ToString()).ShowDialog();
                return;
            }

            bool existsInOpenDockMainForm = false;

            // When the layout contains a dock panel form that is already open, the focused dock
            // panel is cleared first and the flag is passed to Restore, so Restore knows it is
            // reusing an open form.
            existsInOpenDockMainForm = CyleNia.TIProGUI.LayoutManager.Instance().ContainsDockPanelForm(content.DocumentElement);
            if (existsInOpenDockMainForm)
            {
                CyleNia.TIProGUI.LayoutManager.Instance().DockPanelFormFocused = null;
            }
            CyleNia.TIProGUI.LayoutManager.Instance().Restore(content.DocumentElement, clearPrevious, fillScreen, existsInOpenDockMainForm);
        }
        #endregion


        /// <summary>
        /// Returns a status string. "notstarted" is the default, and it stays unchanged when
        /// trading is already running, the market is closed today, the broker is still
        /// initializing, or an exception occurs. "savesettings" means FilterCode is null, and
        /// "noconfig" means there is no entry source. Otherwise the result is either the result of
        /// StartAutoTradingOnAccount or "pendingstart".
        /// </summary>
        public string StartAutoTrading(CyleNia.TIProGUI.RealTimeStockRace.RealTimeStockRaceForm realTimeStockRaceForm = null)
        {
            var result = "notstarted";
            try
            {
                if (!_autoTradingRunning)
                {
                    if (CyleNia.TIProGUI.GuiEnvironment.IsMarketOpenToday())
                    {
                        if (_moneyMachineSettings.FilterCode == null)
                        {
                            result = "savesettings";
                        }
                        else if (string.IsNullOrEmpty(_moneyMachineSettings.Config) && !_moneyMachineSettings.UsePriceAlertsForEntry && !_moneyMachineSettings.UseRaceForEntry && !_moneyMachineSettings.AutoAddManualPositions)
                        {
                            // Reached only when all four entry sources are absent: Config is
                            // empty, and price-alert entry, race entry and auto-add of manual
                            // positions are all off. Turning on any one of them moves past this
                            // check.
                            result = "noconfig";
                        }
                        else if (_robot.BrokerInitializing())
                        {
                            // While the broker is initializing, the result stays "notstarted" and
                            // no timer is created.
                            result = result;
                        }
                        else if ((CyleNia.TIProGUI.GuiEnvironment.IsMarketOpenNow() && _moneyMachineSettings.StartTime == null) ||
                                 (_moneyMachineSettings.StartTime != null && CyleNia.TIProGUI.GuiEnvironment.GetNowInLocalTimeZone() >= _moneyMachineSettings.StartTime.Value))
                        {
                            // Example: with StartTime 09:45 and the local time 09:50, trading
                            // starts now. With StartTime null, it starts only if the market is
                            // open at this moment.
                            result = StartAutoTradingOnAccount(realTimeStockRaceForm);
                        }
                        else if (CyleNia.TIProGUI.GuiEnvironment.IsMarketOpenToday() && _moneyMachineSettings.StartTime != null)
                        {
                            // The race form is stored here because the timer path calls
                            // StartAutoTradingOnAccount without an argument, so it relies on the
                            // field.
                            if (realTimeStockRaceForm != null)
                            {
                                _realTimeStockRaceForm = realTimeStockRaceForm;
                            }
                            // This is the only place the pending-start timer is created.
                            // StopAutoTradingTimer and the timer's own tick both use it.
                            _startAutoTradingTimer = new System.Timers.Timer();
                            _startAutoTradingTimer.Interval = 5000; // check every 5 seconds
                            _startAutoTradingTimer.Elapsed += _startAutoTradingTimer_Elapsed;
                            _startAutoTradingTimer.AutoReset = true;
                            _startAutoTradingTimer.Enabled = true;
                            result = "pendingstart";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                CyleNia.Logging.TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.StartAutoTrading", _account?.Broker?.Name(), _moneyMachineSettings);

                if (CyleNia.TIProGUI.GuiEnvironment.DevelopmentMode)
                {
                    if (_robot != null)
                    {
                        _robot.AddMoneyMachineMessage(_account, ex.ToString());
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Runs on a thread-pool thread. Before the start time, it only asks the grid to refresh
        /// its pending status. Once the time is reached, the start runs inside InvokeIfRequired on
        /// the grid's thread, and the result is turned into a grid notification or a message box.
        /// </summary>
        private void _startAutoTradingTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (CyleNia.TIProGUI.GuiEnvironment.IsMarketOpenToday())
            {
                if (_moneyMachineSettings.StartTime != null && CyleNia.TIProGUI.GuiEnvironment.GetNowInLocalTimeZone() >= _moneyMachineSettings.StartTime.Value)
                {
                    CyleNia.TIProGUI.MiscHelper.InvokeIfRequired(_positionsGrid, new MethodInvoker(delegate ()
                    {
                        // The timer is disabled before starting, so later ticks do not attempt a
                        // second start while this one runs.
                        _startAutoTradingTimer.Enabled = false;
                        var result = StartAutoTradingOnAccount();
                        if (result == "started")
                        {
                            _positionsGrid.MoneyMachineStarted();
                        }
                        else if (result == "accountnotfound")
                        {
                            MessageBox.Show("Selected Money Machine account not found or not connected.", "Contoso Markets");
                        }
                        else if (result == "notstarted")
                        {
                            MessageBox.Show("Money Machine not started.", "Contoso Markets");
                        }
                    }));
                }
                else
                {
                    _positionsGrid.UpdateMoneyMachinePendingStatus();
                }
            }
        }

        /// <summary>
        /// Stops the pending-start timer and detaches its handler. If an attached race form is
        /// still alive, its launch button is enabled again.
        /// </summary>
        public void StopAutoTradingTimer()
        {
            _startAutoTradingTimer.Enabled = false;
            _startAutoTradingTimer.Elapsed -= _startAutoTradingTimer_Elapsed;
            if (_realTimeStockRaceForm != null && !_realTimeStockRaceForm.IsDisposed)
            {
                _realTimeStockRaceForm.EnableDisableLaunchMoneyMachineButton(true);
            }
        }

        #region
        private int _longReversalsCount;
        private int _shortReversalsCount;
        private int _longTradesSuccessCount;
        private int _shortTradesSuccessCount;
        private int _longReversalsSuccessCount;
        private int _shortReversalsSuccessCount;
        private int _protectiveStopsCount;
        private int _trailingStopsCount;
        private double _protectiveStopsProfit;
        private double _trailingStopsProfit;
        private int _tradeWaveExitsCount;
        private double _tradeWaveExitsProfit;
        private double _totalTradeDurationSeconds;

        private const bool SLOW_TIME_DECAY_EXIT_MODE = true;

        private const int SLOW_TIME_DECAY_EXIT_PROMPT_DELAY_SECONDS = 10;
        private DateTime? _lastTimeDecayExitPromptShown;

        /// <summary>
        /// Created by the pending-start branch of StartAutoTrading. It is disabled by its own tick
        /// once the start time passes, or by StopAutoTradingTimer.
        /// </summary>
        private System.Timers.Timer _startAutoTradingTimer;
        System.Timers.Timer _processManualPositionsTimer;
        System.Timers.Timer _processRaceDataTimer;
        System.Timers.Timer _attachToRaceTimer;
        #endregion
    }
}
