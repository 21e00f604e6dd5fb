/*
 * Counts the alerts of two streaming strategies period by period in a docked or floating frame,
 * and keeps the frame's title, menu actions and saved layout in step with the view that draws
 * them. The constructor wires the view's events to handlers here and then calls SetSettings.
 * SetSettings is also the path taken by Configure, refresh and layout restore: it names both
 * sides, restarts both streams and the point timer, updates the title and asks for history. Stream
 * callbacks are moved onto the UI thread, and a callback from a stream no longer held in either
 * side's field is ignored. SaveLayout writes the connection, link channel, own theme and settings,
 * and the rule added by RegisterLayout rebuilds a window from them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.XML;

namespace CyleNia.TIProGUI.CompareCountV2
{
    /// <summary>
    /// A window counting each period's alerts for two strategies, one above the line
    /// and the other below. It docks, floats, links, and saves from its own menu.
    /// </summary>
    public sealed class CompareCountWindowV2 : DockableWindowV2, ICanRefreshNow
    {
        /// <summary>
        /// The view is created and every handler is wired before SetSettings runs. SetSettings
        /// starts streams whose callbacks write to the view, so the view must exist first.
        /// </summary>
        public CompareCountWindowV2(IConnectionMaster connectionMaster, CompareCountSettings settings)
        {
            _connectionMaster = connectionMaster;
            Name = "CompareCountWindowV2";
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimum;
            // This is only a first colour for the frame; once the view exists, the frame takes the
            // view's background instead.
            BackColor = Color.FromArgb(5, 8, 11);
            // The maximum number of points comes from COMPARE_COUNT/MAXCOUNT in the configuration,
            // with 720 when that value is absent.
            _view = new CompareCountV2View { MaxPoints = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMPARE_COUNT"), "MAXCOUNT"), "VALUE", 720) };
            _view.ConfigureApplied += ApplyConfigured;
            _view.ChangeStrategyRequested += OnChangeStrategy;
            _view.ClearRequested += () => { GuiEnvironment.RecordUseCase("CompareCount2.Clear", _connectionMaster.SendManager); _view.Clear(); };
            _view.SymbolActivated += OnSymbolActivated;
            _view.ActionRequested += OnAction;
            _view.DockChosen += OnDockChosen;
            // History progress is only logged here. A Loaded state also logs the loaded span in
            // minutes and the view's summary; any other state logs just the state and the problem
            // text, if there is one.
            _view.HistoryStateChanged += (state, problem) =>
            {
                SupportUploadLogger.Log("CompareCountWindowV2 — history " + state +
                    (string.IsNullOrEmpty(problem) ? "" : ": " + problem) +
                    (state == CompareHistoryState.Loaded ? " (" + _view.HistorySpan.TotalMinutes.ToString("0.#") + " minutes; " + _view.HistorySummary + ")" : ""));
            };
            _view.LinkChosen += OnLinkChosen;
            _view.LinkManageRequested += ManageLinkChannels;
            _view.DisplayChanged += () => GuiEnvironment.RecordUseCase("CompareCount2.Display", _connectionMaster.SendManager);
            // The frame follows the view's own background, and keeps following it.
            BackColor = _view.BackgroundColor;
            _view.ColorsChanged += () => BackColor = _view.BackgroundColor;
            Controls.Add(HostInFrame(_view));
            // A window handle is created before the streams start, so the InvokeRequired checks
            // and BeginInvoke calls in the stream callbacks have a handle to marshal to.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
            _generalInfo = GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager);
            CompareCountIcon.SetIcon(this, false);

            // Each tick closes the point at Now(), so in a demo session the timer also works on
            // the delayed clock.
            _timer.Tick += (s, e) => _view.ClosePoint(Now());

            // The title starts with no strategy names; UpdateTitle fills them in once SetSettings
            // and the stream callbacks supply them.
            Text = TitleFor("", "");
            SetSettings(settings);
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
        }

        // The drawing surface, the docking menu, the history, and a timer that closes
        // the last point even when no alert arrives. What to count is a strategy on
        // each side, and may both be the same.
        public const string FORM_TYPE = "COMPARE_COUNT_WINDOW_V2";
        /// <summary>
        /// SaveAsDefault writes to this file name inside the layout directory.
        /// </summary>
        public const string DefaultFileName = "DEFAULT_COMPARECOUNT_V2.WTI";
        // A demo session runs behind the live clock.
        private const double DemoDelayMinutes = -20;

        private readonly IConnectionMaster _connectionMaster;
        private readonly CompareCountV2View _view;
        private readonly GeneralInfo _generalInfo;
        private readonly Timer _timer = new Timer();
        /// <summary>
        /// The stream for each side, or null when that side has no configuration. Is compares
        /// incoming sources against these two fields.
        /// </summary>
        private StreamingAlerts _bullish;
        private StreamingAlerts _bearish;
        /// <summary>
        /// This is the channel passed when a symbol is sent to linked windows, and it is saved in
        /// the layout.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        private static readonly WindowIconCache CompareCountIcon = new WindowIconCache("COMPARE_COUNT");
        // The file the Save as… dialog last used, so a saved window can be saved again.
        private string _fileNameSaved;

        /// <summary>
        /// At 900 by 560, this is the size a new window starts from before any scaling.
        /// </summary>
        protected override Size DefaultClientSize { get { return new Size(900, 560); } }
        protected override Size FloatingMinimum { get { return FloatingMinimumFor(240); } }
        protected override string LinkChannel { get { return _linkChannel; } set { _linkChannel = value; } }
        protected override System.Windows.Media.Geometry FrameGlyph { get { return ModernTheme.ModernIcons.Get("Mc.Icon.Compare"); } }
        protected override string LinkIconPrefix { get { return "CC"; } }

        /// <summary>
        /// Teardown goes from the timer, to the streams (unsubscribed and stopped), to the view,
        /// and only then to the base class, so neither a tick nor a stream handler is left pointing
        /// at a disposed view.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Stop();
            _timer.Dispose();
            StopStreams();
            _view.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// This returns the settings as the view holds them after ApplySettings, not the object
        /// that was passed in.
        /// </summary>
        public CompareCountSettings Settings { get { return _view.Settings; } }

        /// <summary>
        /// Everything after ApplySettings reads the view's copy of the settings, so streams, timer
        /// and title follow what the view accepted. Stopping the timer before setting Interval
        /// restarts the period count; for example, SecondsPerPoint 60 gives a 60000 ms tick.
        /// </summary>
        public void SetSettings(CompareCountSettings settings)
        {
            _view.ApplySettings(settings);
            CompareCountSettings s = _view.Settings;
            ProvisionalName(CompareSide.Bullish, s.BullishConfig);
            ProvisionalName(CompareSide.Bearish, s.BearishConfig);
            StartStreams(s);
            _timer.Stop();
            _timer.Interval = s.SecondsPerPoint * 1000;
            _timer.Start();
            UpdateTitle();
            StartHistory();
        }

        /// <summary>
        /// Asks the server for the past alerts for the two strategies. A demo session
        /// has no server to answer, so it asks for none.
        /// </summary>
        private void StartHistory()
        {
            // In a demo session no history is requested, and the view keeps only what streams in.
            if (_connectionMaster.LoginManager.IsDemo)
            {
                return;
            }
            // Now() is handed over as the reference time for the history request.
            _view.BeginHistory(new ServerCompareHistorySource(_connectionMaster.HistoryManager, this), Now());
        }

        /// <summary>
        /// The window starts over: every point is cleared and the streams restarted.
        /// </summary>
        void ICanRefreshNow.RefreshNow()
        {
            // Every point is cleared first. Re-applying the same settings then restarts the
            // streams, the timer and the history from an empty view.
            _view.Clear();
            SetSettings(_view.Settings);
        }

        /// <summary>
        /// Until the alerts connection answers with the strategy's own name, the name of
        /// its configuration from the local strategy list is good enough for the title.
        /// </summary>
        private void ProvisionalName(CompareSide side, string config)
        {
            // A blank configuration gives an empty name. The name is written only when the side
            // has none yet, so a name already received from the stream is kept, while the stream's
            // later name replaces this one.
            string name = string.IsNullOrWhiteSpace(config) ? "" : GuiEnvironment.GetWindowName(config);
            if (!string.IsNullOrWhiteSpace(name) && string.IsNullOrEmpty(_view.StrategyName(side)))
            {
                _view.SetStrategyName(side, name);
            }
        }

        // ------------------------------------------------------------------
        // Streaming alerts.
        // ------------------------------------------------------------------

        private void StartStreams(CompareCountSettings settings)
        {
            // Any earlier streams are detached first, so a settings change never leaves an old
            // subscription feeding the view. The status stays "Connecting…" unless both sides are
            // empty.
            StopStreams();
            _view.SetStatus("Connecting…");
            _bullish = Start(settings.BullishConfig);
            _bearish = Start(settings.BearishConfig);
            if (_bullish == null && _bearish == null)
            {
                _view.SetStatus("Choose a strategy for each side in Configure");
            }
        }

        private StreamingAlerts Start(string config)
        {
            // A blank configuration leaves that side with no stream, and the side's field becomes
            // null.
            if (string.IsNullOrWhiteSpace(config))
            {
                return null;
            }
            StreamingAlerts alerts = _connectionMaster.StreamingAlertsManager.GetAlerts(config, true);
            // The handlers are attached before Start, so the stream's first config and data events
            // are not missed.
            alerts.StreamingAlertsConfig += OnStreamingConfig;
            alerts.StreamingAlertsData += OnStreamingData;
            alerts.Start();
            return alerts;
        }

        private void StopStreams()
        {
            Stop(ref _bullish);
            Stop(ref _bearish);
        }

        /// <summary>
        /// The field is cleared before the handlers are removed. Any callback from the old stream
        /// that was already queued through BeginInvoke then fails Is and is dropped.
        /// </summary>
        private void Stop(ref StreamingAlerts alerts)
        {
            StreamingAlerts old = alerts;
            alerts = null;
            if (old == null)
            {
                return;
            }
            old.StreamingAlertsConfig -= OnStreamingConfig;
            old.StreamingAlertsData -= OnStreamingData;
            old.Stop();
        }

        /// <summary>
        /// The side is set on every call, but it means something only when the method returns true.
        /// </summary>
        private bool Is(StreamingAlerts source, out CompareSide side)
        {
            side = source == _bearish ? CompareSide.Bearish : CompareSide.Bullish;
            return source == _bullish || source == _bearish;
        }

        private void OnStreamingConfig(StreamingAlerts source)
        {
            // The callback can arrive on another thread; it is re-posted to the UI thread and
            // handled there.
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => OnStreamingConfig(source)));
                return;
            }
            CompareSide side;
            if (!Is(source, out side))
            {
                return;
            }
            // The stream's own window name replaces any provisional name for that side. The status
            // becomes Live as soon as either side answers.
            _view.SetStrategyName(side, source.WindowName);
            _view.SetStatus("Live");
            UpdateTitle();
        }

        private void OnStreamingData(List<RowData> data, StreamingAlerts source)
        {
            // Like the config callback, data is re-posted to the UI thread before any view state
            // is touched.
            if (InvokeRequired)
            {
                BeginInvoke(new MethodInvoker(() => OnStreamingData(data, source)));
                return;
            }
            CompareSide side;
            if (!Is(source, out side))
            {
                return;
            }
            List<CompareAlert> alerts = new List<CompareAlert>(data.Count);
            foreach (RowData row in data)
            {
                // Rows without a symbol are skipped, so the view may receive fewer alerts than
                // there are rows.
                string symbol = CommonAlertFields.GetSymbol(row, "");
                if (string.IsNullOrEmpty(symbol))
                {
                    continue;
                }
                // The alert description stays empty when the row has no alert type; otherwise the
                // name comes from the general info lookup.
                string alertType = CommonAlertFields.GetAlertType(row, "");
                alerts.Add(new CompareAlert
                {
                    Symbol = symbol,
                    Exchange = CommonAlertFields.GetExchange(row, ""),
                    Time = CommonAlertFields.GetTime(row),
                    Historical = row.GetAsString("HISTORICAL", "") == "1",
                    Description = string.IsNullOrEmpty(alertType) ? "" : _generalInfo.GetAlertName(alertType),
                    Tag = row
                });
            }
            // All the rows from one callback reach the view in a single batch, stamped with the
            // same Now().
            _view.AddAlerts(side, alerts, Now());
        }

        private DateTime Now()
        {
            // This is server time, moved back by DemoDelayMinutes in a demo session. For example,
            // 10:30 server time is treated as 10:10.
            DateTime now = ServerFormats.Now;
            return _connectionMaster.LoginManager.IsDemo ? now.AddMinutes(DemoDelayMinutes) : now;
        }

        private static string TitleFor(string bullish, string bearish)
        {
            return CompareText.Title(bullish, bearish);
        }

        private void UpdateTitle()
        {
            string title = TitleFor(_view.StrategyName(CompareSide.Bullish), _view.StrategyName(CompareSide.Bearish));
            // A demo session adds the configured disclaimer to the title, or "***" when none is
            // configured.
            if (_connectionMaster.LoginManager.IsDemo)
            {
                title += XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES"), "DEMO_DISCLAIMER"), "TEXT", "***");
            }
            Text = title;
        }

        // ------------------------------------------------------------------
        // Menu actions.
        // ------------------------------------------------------------------

        private void ApplyConfigured(CompareCountSettings chosen)
        {
            // The use is recorded before the new settings are applied through the usual
            // SetSettings path.
            GuiEnvironment.RecordUseCase("CompareCount2.Configure", _connectionMaster.SendManager);
            SetSettings(chosen);
        }

        /// <summary>
        /// Opens the strategy window for one side and hands the chosen strategy back
        /// to the view as that side's pending one.
        /// </summary>
        private void OnChangeStrategy(CompareSide side, string config)
        {
            try
            {
                // The strategy dialog takes its palette and accent from the view's own resources,
                // so it matches the window's theme.
                ModernConfigWindowWrapper window = new ModernConfigWindowWrapper(ConfigurationType.All, _connectionMaster)
                {
                    InitialConfig = config,
                    HideColumns = true,
                    NotAWindow = true,
                    UseCaseName = "CompareCount2",
                    Palette = CyleNia.TIProGUI.ModernTheme.ModernThemeService.OwnPalette(_view.Resources),
                    Accent = CyleNia.TIProGUI.ModernTheme.ModernThemeService.OwnAccent(_view.Resources)
                };
                window.ShowIt();
                // A cancelled dialog leaves the side's pending strategy as it was.
                if (window.Canceled)
                {
                    return;
                }
                string strategy = window.Strategy.MakeConfigString();
                // The new strategy only becomes the side's pending choice in the view. The streams
                // change when the view's configure step applies the settings through
                // ApplyConfigured.
                _view.SetPendingStrategy(side, strategy, GuiEnvironment.GetWindowName(strategy));
            }
            catch (Exception err)
            {
                // Any error while the dialog runs is shown as a toast and is not rethrown.
                _view.ShowToast("Could not change the strategy: " + err.Message);
            }
        }

        private void OnSymbolActivated(CompareTickerItem item, bool doubleClick)
        {
            // A click counts only when it matches the global click mode. With single-click
            // integration, double clicks are ignored; otherwise single clicks are.
            if (doubleClick == GuiEnvironment.IntegrationSupportSingleClick)
            {
                return;
            }
            // An item that did not come from a stream row has no RowData tag, and only the linking
            // use case is skipped for it.
            RowData row = item.Tag as RowData;
            if (row != null)
            {
                GuiEnvironment.RecordExternalLinkingUseCase(row, "CompareCount2", _connectionMaster.SendManager);
            }
            GuiEnvironment.sendSymbolToExternalConnector(item.Symbol, item.Exchange, null, this, row, false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(this));
        }

        /// <summary>
        /// Links, docks, duplicates the window or saves it. Duplicating and saving go
        /// through the layout manager.
        /// </summary>
        private void OnAction(string action)
        {
            // The use is recorded before the action runs, even for an action that fails or is not
            // one of the five handled below.
            GuiEnvironment.RecordUseCase("CompareCount2.Action." + action, _connectionMaster.SendManager);
            try
            {
                switch (action)
                {
                    case "link":
                        {
                            string heading;
                            IReadOnlyList<LinkChannelChoice> choices;
                            BuildLinkChoices(out heading, out choices);
                            _view.ShowLinkPicker(heading, choices);
                            break;
                        }
                    case "dock":
                        {
                            string heading;
                            IReadOnlyList<DockMenuItem> choices;
                            BuildDockChoices(out heading, out choices);
                            _view.ShowDockPicker(heading, choices);
                            break;
                        }
                    case "duplicate":
                        // Duplicating hands the window to the layout manager, which copies it from
                        // this window's saved layout.
                        LayoutManager.Instance().Duplicate(this, false, "", "", "");
                        break;
                    case "saveas":
                        SaveAs();
                        break;
                    case "savedefault":
                        SaveAsDefault();
                        break;
                }
            }
            catch (Exception err)
            {
                // A failed action is shown as a toast naming the action.
                _view.ShowToast("Could not " + action + ": " + err.Message);
            }
        }

        private void OnLinkChosen(LinkChannelChoice choice)
        {
            GuiEnvironment.RecordUseCase("CompareCount2.Link", _connectionMaster.SendManager);
            ApplyLinkChoice(choice);
        }

        private void OnDockChosen(DockMenuItem item)
        {
            GuiEnvironment.RecordUseCase("CompareCount2.Dock." + item.Action, _connectionMaster.SendManager);
            try
            {
                ApplyDockChoice(item);
            }
            catch (Exception err)
            {
                _view.ShowToast("Could not dock: " + err.Message);
            }
        }

        /// <summary>
        /// Saves the window under a file name the user chooses, like every other
        /// *.WTI save.
        /// </summary>
        private void SaveAs()
        {
            // The dialog opens in the layout directory when there is one. It suggests the last
            // saved name, or the configured prefix followed by "Test".
            LayoutManager layout = LayoutManager.Instance();
            List<XmlNode> phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMPARE_COUNT"), "PHRASES");
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                if (layout.Directory != null)
                {
                    dialog.InitialDirectory = layout.Directory;
                }
                dialog.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "WINDOW_FILTER"), "TEXT", "Window files (*.WTI)|*.WTI");
                dialog.DefaultExt = "WTI";
                dialog.FileName = FileNameMethod.QuoteFileName(_fileNameSaved ?? (XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "FILE_PREFIX"), "TEXT", "") + "Test"));
                // Cancelling the dialog saves nothing and shows nothing.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                try
                {
                    layout.SaveOne(this, dialog.FileName);
                    // Only the file name is kept, not the path, so the next dialog suggests the
                    // same name in the layout directory.
                    _fileNameSaved = System.IO.Path.GetFileName(dialog.FileName);
                    _view.ShowToast("Saved " + _fileNameSaved);
                }
                catch (Exception err)
                {
                    // A failed save is shown in a warning box, not as a toast.
                    MessageBox.Show(this, "The window could not be saved: " + err.Message, "Save as", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Saves the window under the one default file name in the layout directory.
        /// </summary>
        private void SaveAsDefault()
        {
            LayoutManager layout = LayoutManager.Instance();
            // Without a layout directory there is nowhere to put the default, and nothing happens.
            if (layout.Directory == null)
            {
                return;
            }
            try
            {
                layout.SaveOne(this, System.IO.Path.Combine(layout.Directory, DefaultFileName));
                _view.ShowToast("Saved as the default for new Compare Count windows v2");
            }
            catch (Exception err)
            {
                MessageBox.Show(this, "The default could not be saved: " + err.Message, "Save as default", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        public override WindowIconCache WindowIconCache { get { return CompareCountIcon; } }

        public override void SaveLayout(XmlNode parent)
        {
            // The base entry holds the position and size under FORM_TYPE; the properties below are
            // added to the same node.
            XmlNode description = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
            // The connection is saved by name; the restore rule uses that name to find the
            // connection again.
            XmlHelper.SetProperty(description, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            XmlHelper.SetProperty(description, "LINK_CHANNEL", _linkChannel);
            // A window that follows a theme saves nothing for it; one with its own
            // frame's colours is kept with them.
            if (_view.OwnThemeName != null) XmlHelper.SetProperty(description, "OWN_THEME", _view.OwnThemeName);
            if (_view.OwnAccentName != null) XmlHelper.SetProperty(description, "OWN_ACCENT", _view.OwnAccentName);
            // The settings are written into the same node, and RegisterLayout's settings.Load
            // reads them back from it.
            _view.Settings.Save(description);
        }

        /// <summary>
        /// The settings are not read here, because the restore rule has already passed them to the
        /// constructor. An own theme or accent that was never saved is restored as null.
        /// </summary>
        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            _view.SetOwnTheme(XmlHelper.Property(description, "OWN_THEME", (string)null), XmlHelper.Property(description, "OWN_ACCENT", (string)null));
            RestoreLinkChannel(description);
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, delegate (
                XmlNode description,
                bool ignorePosition,
                bool cascadePosition,
                bool dockPanelMode,
                string mainDockPanelName,
                string mainDockPanelTitle,
                string dockPanelID)
            {
                // When no connection with the saved name exists, no window is created.
                IConnectionMaster master = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                if (master == null)
                {
                    return;
                }
                // Loading over the defaults means any field missing from the saved node keeps its
                // default value.
                CompareCountSettings settings = CompareCountSettings.Defaults();
                settings.Load(description);
                CompareCountWindowV2 window = new CompareCountWindowV2(master, settings);
                window.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                // The flag is used once and then cleared, so only a window opened from the main
                // menu is moved to the opening position.
                if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                {
                    GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                    GuiEnvironment.SetWindowOpeningPosition(window, null);
                }
            });
        }
    }
}
