using System;
using CyleNia.TIProGUI.OddsMakerV2;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using static CyleNia.TIProGUI.OddsMakerConfiguration;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.OddsMaker;
using CyleNia.XML;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// The OddsMaker Classic window: the alert window's ribbon and frame, and an OddsMaker
    /// Classic workspace inside. It prepares a test — the strategy, the period, the price
    /// stops and targets, and how many shares a trade is worth — and hands it to the engine
    /// through <see cref="OmRunController"/>.
    /// </summary>
    public sealed class OddsMakerClassicWindow : DockableWindowV2
    {
        /// <summary>the layout's type name for this window</summary>
        public const string FORM_TYPE = "ODDSMAKER_CLASSIC_WINDOW";

        /// <summary>the window a "Save as default" writes, in the window-files folder</summary>
        public const string DefaultFileName = "DEFAULT_ODDSMAKER_CLASSIC.WTI";

        /// <summary>
        /// The results size from which a layout keeps the file without its added columns.
        /// </summary>
        private const int LargestKeptCsv = 3000000;

        private readonly IConnectionMaster _connectionMaster;
        private readonly OddsMakerClassicView _view;
        private IHoldOddsMakerConfig _holder;
        private string _fileNameSaved;
        private readonly OmRunController _controller;
        private readonly OmRunController _checkController;
        private OmRunResult _checkBase;
        private OmWindow _checkWindow;
        private int _serial;

        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        private string _runConfig = "";
        private string _runName = "";

        public OddsMakerClassicWindow(
            IConnectionMaster connectionMaster,
            OddsMakerV2Settings settings,
            string alertConfig,
            string name,
            IHoldOddsMakerConfig holder)
        {
            _connectionMaster = connectionMaster;
            _holder = holder;

            Name = "OddsMakerClassicWindow";
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimumSize;
            BackColor = Color.FromArgb(5, 8, 11);

            var info = GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager);

            _view = new OddsMakerClassicView
            {
                MaxTestDays = Math.Max(1, info.GetOddsMakerDays()),
                // A day the holiday list says the market is shut is closed
                IsClosed = day =>
                {
                    // If the holiday list cannot be read, the day is treated as open rather than
                    // failing the test's date count.
                    try { return HolidayManager.Instance().IsMarketClosed(day); }
                    catch { return false; }
                },
            };
            try
            {
                var open = GuiEnvironment.GetMarketOpenLocalTime(null);
                var close = GuiEnvironment.GetMarketCloseLocalTime(null);
                // What the market is open for, for how the open and close are shown
                _view.MarketOpen = open;
                _view.MarketClose = close;
                var minutes = (int)(close - open).TotalMinutes;
                // A span of 30 minutes or less is treated as not a real session, and the view
                // keeps its own length. For example, 9:30 to 16:00 gives 390 minutes and is used.
                if (minutes > 30) _view.SessionMinutes = minutes;
            }
            catch
            {
            }
            _controller = new OmRunController(
                request => _connectionMaster.OddsMakerManager.GetOddsMaker(request),
                work => { if (!IsDisposed) BeginInvoke(new MethodInvoker(() => { if (!IsDisposed) work(); })); },
                () => ServerFormats.Now,
                _view.IsClosed,
                // The market's own clock, not this machine's
                OmCsv.ExchangeClock());
            _controller.Progress += (percent, winners, total, stats) =>
                _view.ShowRunProgress(percent, winners, total, stats);
            _controller.TradeSeen += dollars => _view.AddProgressTrade(dollars);
            _controller.Finished += RunFinished;
            _controller.Failed += message => _view.ShowRunFailed(message);

            // The re-run of a verdict window's own dates, beside the run that is on screen
            _checkController = new OmRunController(
                request => _connectionMaster.OddsMakerManager.GetOddsMaker(request),
                work => { if (!IsDisposed) BeginInvoke(new MethodInvoker(() => { if (!IsDisposed) work(); })); },
                () => ServerFormats.Now,
                _view.IsClosed,
                // The market's own place and its own day, not this machine's
                OmCsv.ExchangeClock());
            _checkController.Finished += CheckFinished;
            _checkController.Failed += message =>
            {
                if (_checkWindow != null) _view.ShowSliceCheckFailed(_checkWindow.Days, message);
            };

            _view.VerifyWindowRequested += VerifyWindow;

            _view.RunRequested += StartRun;
            _view.CancelRequested += () => { StopRun(); _view.ShowRunStopped(); };
            _view.ChangeStrategyRequested += ChangeStrategy;
            _view.RangeRequested += UseRange;
            _view.ReplicationRequested += CheckOnAnotherFile;
            _view.ChangeExitAlertRequested += ChangeExitAlert;
            _view.ActionRequested += OnAction;
            _view.DockChosen += OnDockChosen;
            _view.LinkChosen += choice =>
            {
                GuiEnvironment.RecordUseCase("OddsMaker2.Link", _connectionMaster.SendManager);
                ApplyLinkChoice(choice);
            };
            _view.LinkManageRequested += ManageLinkChannels;

            BackColor = _view.BackgroundColor;
            _view.ColorsChanged += () => BackColor = _view.BackgroundColor;
            _view.SettingsChanged += UpdateCaption;

            Controls.Add(new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _view,
            });

            // The host is what runs the WPF content, and the Windows API may only make an
            // element visible once that is done
            if (!IsHandleCreated) CreateHandle();

            WindowIconCache.SetIcon(this, false);

            _view.ApplySettings(settings ?? OddsMakerV2Settings.Defaults());
            _view.SetStrategy(alertConfig, name);
            UpdateCaption();
            LoadFilters(alertConfig);
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
        }

        protected override Size DefaultClientSize => new Size(1040, 760);

        protected override string LinkChannel { get => _linkChannel; set => _linkChannel = value; }

        protected override string LinkIconPrefix => "OM";

        protected override System.Windows.Media.Geometry FrameGlyph =>
            ModernIcons.Get("Mc.Icon.Beaker");

        /// <summary>
        /// The frame shows no link dot — the state is in the ribbon, and a dot there said
        /// the same thing twice.
        /// </summary>
        protected override bool ShowsLinkDot => false;

        public override WindowIconCache WindowIconCache => OddsMakerResults.WindowIconCache;

        /// <summary>on the window itself, so that a test can reach the running view</summary>
        public OddsMakerClassicView View => _view;

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            StopRun();
            _checkController.Stop();
            _view.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// A blank window reads as <c>OddsMaker Classic</c>; a Quant workspace notes it in
        /// the caption.
        /// </summary>
        private void UpdateCaption()
        {
            // An empty strategy name leaves only the base caption, without the separator.
            var name = string.IsNullOrWhiteSpace(_view.StrategyName) ? "OddsMaker Classic" : "OddsMaker Classic · " + _view.StrategyName;
            SetOwnName(name);
            // An empty note clears any earlier "Quant".
            SetCaptionNote(_view.Mode == OmMode.Quant ? "Quant" : "");
        }

        /// <summary>Opens the strategy's window again over this one, with the strategy in it.</summary>
        private void ChangeStrategy() =>
            // A blank window opens on the same default as a new one, rather than on a bare
            // row of filters the trader would have to fill in by hand
            OpenStrategyDialog(string.IsNullOrWhiteSpace(_view.AlertConfig) ? NewWindowDefaultConfig() : _view.AlertConfig,
                rangeSet: false);

        /// <summary>The strategy window's own dialog, over this one.</summary>
        /// <param name="rangeSet">
        /// A range was set from the results; the opener says "OK" directly rather than
        /// "Apply; Submit and Backtest"
        /// </param>
        private void OpenStrategyDialog(string initial, bool rangeSet)
        {
            try
            {
                var wrapper = new ModernConfigWindowWrapper(ConfigurationType.ALERT_FILTER, _connectionMaster)
                {
                    InitialConfig = initial,
                    // Its own window, as the alert window's dialog — a child of another form
                    // is destroyed with it
                    NotAWindow = true,
                    AllowOkayImmediately = rangeSet,
                    // The back-end tally per filter
                    UseCaseName = "OddsMaker2",
                    Palette = ModernThemeService.OwnPalette(_view.Resources),
                    Accent = ModernThemeService.OwnAccent(_view.Resources),
                };
                wrapper.ShowIt();
                if (wrapper.Canceled) return;

                var config = wrapper.Strategy.MakeConfigString();
                _view.SetStrategy(config, GuiEnvironment.GetWindowName(config));
                LoadFilters(config);
                UpdateCaption();
                // A run's own verdict belongs to the strategy it ran
                _holder = null;
                // A range's own effect is read from the test it produces, as the OddsMaker's
                if (rangeSet) _view.ShowToast("The strategy has the new range. Run the test again to see what it does.");
            }
            catch (Exception e)
            {
                _view.ShowToast("Could not change the strategy: " + e.Message);
            }
        }

        /// <summary>
        /// A range set from the results, opening the strategy's window with that filter's
        /// line seeded from the choice, and saying "OK" rather than
        /// "Apply; Submit and Backtest" — a test already exists.
        /// </summary>
        private void UseRange(OmRangeChoice choice)
        {
            if (choice == null || string.IsNullOrEmpty(choice.Code)) return;
            var config = string.IsNullOrWhiteSpace(_view.AlertConfig) ? NewWindowDefaultConfig() : _view.AlertConfig;
            // Neither side set: the strategy opens as it is
            if (!choice.Min.HasValue && !choice.Max.HasValue) { OpenStrategyDialog(config, rangeSet: false); return; }
            try
            {
                var manager = new ConfigurationWindowManager();
                manager.LoadFromServer(_connectionMaster, ConfigurationType.ALERT_FILTER,
                    loaded =>
                    {
                        // The server load returns off the UI thread and possibly after the window
                        // closed. The check is repeated after marshalling for the same reason as
                        // in the controllers.
                        if (IsDisposed) return;
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            if (IsDisposed) return;
                            var seeded = WithRange(loaded, choice);
                            // WithRange returns null when the settings or the filter code are not
                            // found in the loaded configuration.
                            if (seeded == null) { _view.ShowToast(choice.Description + " is not a filter this strategy can take a range for. Open the strategy to add it."); return; }
                            OpenStrategyDialog(seeded, rangeSet: true);
                        }));
                    }, config, null, false);
            }
            catch (Exception e) { _view.ShowToast("Could not set the range: " + e.Message); }
        }

        /// <summary>
        /// Another results file made with the same filter, checked against this window's
        /// trades and against that filter's line alone. The parsing is off the UI thread —
        /// a file of several trades' worth is megabytes of text.
        /// </summary>
        private void CheckOnAnotherFile(OmScanFinding finding)
        {
            string path;
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Another run's results file, made with the same filter";
                dialog.Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*";
                dialog.DefaultExt = "csv";
                dialog.CheckFileExists = true;
                // The data root itself
                var directory = GuiEnvironment.DataDirectory;
                if (!string.IsNullOrEmpty(directory) && System.IO.Directory.Exists(directory))
                    dialog.InitialDirectory = directory;
                // The view is told of the cancel so it can clear the finding's waiting state.
                if (dialog.ShowDialog(this) != DialogResult.OK) { _view.ReplicationCancelled(finding); return; }
                path = dialog.FileName;
            }
            var run = _view.Run;
            // The direction comes from the run on screen when it has a setup, and from the
            // workspace otherwise. A file from a different direction is read with this one.
            var isLong = run != null && run.Setup != null ? run.Setup.Long : _view.Setup.Long;
            var clock = OmCsv.ExchangeClock();
            // The file read and parse run on a pool thread. Only the view update is posted back,
            // after the same disposal checks.
            System.Threading.Tasks.Task.Run(() =>
            {
                OmReplication replication;
                try
                {
                    var loaded = OmCsv.Load(System.IO.File.ReadAllText(path), isLong, true, true, clock);
                    replication = loaded.NotAnOddsMakerFile
                        ? new OmReplication { Message = "That is not an OddsMaker results file." }
                        : OmFilterScan.Replicate(loaded.Trades, loaded.Trades.Select(trade => trade.MovePercent).ToArray(), loaded.AddedColumns, finding, null);
                }
                catch (Exception e) { replication = new OmReplication { Message = "That file could not be read: " + e.Message }; }
                if (!IsDisposed) BeginInvoke(new MethodInvoker(() =>
                {
                    if (!IsDisposed) _view.ShowReplication(finding, replication, System.IO.Path.GetFileName(path));
                }));
            });
        }

        /// <summary>One side's number of a filter changed, as configuration text.</summary>
        private static string WithRange(ConfigurationWindowManager loaded, OmRangeChoice choice)
        {
            var current = loaded.CurrentSettings;
            var filter = loaded.FindFilter(choice.Code);
            // No settings or no such filter: nothing to set
            if (current == null || filter == null) return null;
            var strategy = new AlertStrategy(current);
            // Only the side that was chosen is written. The other bound keeps the strategy's
            // current value.
            if (choice.Min.HasValue) strategy.MinFilters[filter] = OmOptimize.Format(choice.Min.Value);
            if (choice.Max.HasValue) strategy.MaxFilters[filter] = OmOptimize.Format(choice.Max.Value);
            return strategy.MakeConfigString();
        }

        /// <summary>The configuration a new alert window opens with.</summary>
        private static string NewWindowDefaultConfig()
        {
            try { return XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "NEW_MENU"), "PHRASES"), "NEW_ALERT_WINDOW_DEFAULT"), "TEXT", ""); }
            catch { return ""; }
        }

        private void ChangeExitAlert()
        {
            try
            {
                // The strategy's filter editor without its columns, as the OddsMaker 1
                // one is: an exit alert outputs nothing, so they would be a blank column
                var wrapper = new ModernConfigWindowWrapper(ConfigurationType.ALERT_FILTER, _connectionMaster)
                {
                    InitialConfig = string.IsNullOrWhiteSpace(_view.Setup.ExitAlertConfig) ? null : _view.Setup.ExitAlertConfig,
                    HideColumns = true,
                    // Its own window, as the alert window's dialog — a child of another
                    // form is destroyed with it
                    NotAWindow = true,
                    // The back-end tally per filter
                    UseCaseName = "OddsMaker2Exit",
                    Palette = ModernThemeService.OwnPalette(_view.Resources),
                    Accent = ModernThemeService.OwnAccent(_view.Resources),
                };
                wrapper.ShowIt();
                if (wrapper.Canceled) return;
                var config = wrapper.Strategy.MakeConfigString();
                _view.SetExitAlert(config, GuiEnvironment.GetWindowName(config));
            }
            catch (Exception e)
            {
                _view.ShowToast("Could not choose the exit alert: " + e.Message);
            }
        }

        /// <summary>
        /// The strategy's filters for the view, loaded from the server
        /// </summary>
        private void LoadFilters(string config)
        {
            try
            {
                var manager = new ConfigurationWindowManager();
                manager.LoadFromServer(_connectionMaster, ConfigurationType.ALERT_FILTER, loaded =>
                {
                    // The filter list is built on the callback's thread. Only SetFilters needs the
                    // UI thread.
                    var filters = loaded.FiltersInOrder
                        .Where(f => f != null)
                        .Select(f => new OmFilterChoice { Code = f.InternalCode, Description = f.LongDescription })
                        .ToList();
                    // Nothing for a closed window
                    if (IsDisposed) return;
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        if (!IsDisposed) _view.SetFilters(filters);
                    }));
                }, string.IsNullOrWhiteSpace(config) ? "" : config, null, false);
            }
            catch { /* the filter list stays empty */ }
        }

        private void StartRun(OmSetup setup, OmMode mode)
        {
            if (!LayoutManager.OddsMakerAvailable)
            {
                // The marketing wording, as the worksheet's own check says
                var message = XmlHelper.PropertyForCulture(XmlHelper.Node(GuiEnvironment.XmlConfig, "MARKETING_MESSAGE"), "TEXT", "The OddsMaker is not part of this account.");
                _view.ShowToast(message);
                return;
            }

            // The use-case key combines the mode and the direction, for example
            // "OddsMaker2.Run.Quant.Buy".
            GuiEnvironment.RecordUseCase("OddsMaker2.Run." + (mode == OmMode.Quant ? "Quant." : "Classic.") + (setup.Long ? "Buy" : "Sell"), _connectionMaster.SendManager);

            // Remembered for the next window
            GuiEnvironment.OddsMakerColumnConfigType = setup.Columns;

            // The name and configuration are captured before any asynchronous load. RunFinished
            // and the statistics rewrite use these, not the view's later values.
            _runName = _view.StrategyName;
            _runConfig = _view.AlertConfig;
            _view.ShowRunning((setup.Long ? "Buying" : "Shorting") + " " + (string.IsNullOrWhiteSpace(_runName) ? "the strategy" : _runName) + " over " + setup.TestDays + " days");

            var sizing = _view.Sizing;
            // Only the statistics layout needs the strategy rewritten. Other layouts start at once
            // with the captured configuration.
            if (setup.Columns == OddsMakerColumnConfiguration.WithStatistics)
            {
                // These columns need every filter of the strategy as a display column, so
                // the run uses a copy of the strategy whose columns are its filters. The
                // filter's own settings are untouched
                var serial = ++_serial;
                new ConfigurationWindowManager().LoadFromServer(_connectionMaster, ConfigurationType.ALERT_FILTER, loaded =>
                {
                    if (IsDisposed) return;
                    BeginInvoke(new MethodInvoker(() =>
                    {
                    // Superseded by a stop or a newer start, or the window closed
                    if (IsDisposed || serial != _serial) return;
                    // If the loaded settings are not an AlertStrategy, the run falls back to the
                    // configuration text unchanged, with its own columns.
                    var config = _runConfig;
                    if (loaded.CurrentSettings is AlertStrategy strategy)
                    {
                        strategy.Columns.Clear();
                        // Iterates a copy of the filter list while filling the strategy's columns.
                        foreach (var column in loaded.FiltersInOrder.ToList())
                        {
                            if (column != null) strategy.Columns.Add(column);
                        }
                        config = strategy.MakeConfigString();
                    }
                    Begin(setup, config, sizing);
                    }));
                }, _runConfig, null, false);
            }
            else
            {
                Begin(setup, _runConfig, sizing);
            }
        }

        private void Begin(OmSetup setup, string config, OmSizing sizing)
        {
            if (IsDisposed) return;
            // The sizing object is captured when the run starts, so share counts come from the
            // sizing that was on screen at that moment.
            _controller.Start(setup, config, _runName, price => sizing.SharesFor(price));
        }

        /// <summary>
        /// Re-runs the test over one verdict window's own days, one share a trade, to be
        /// compared with that window's trades in the run on screen.
        /// </summary>
        private void VerifyWindow(int days)
        {
            // Only a run on screen with that window available
            var run = _view.Run;
            var result = _view.QuantResult;
            var window = result == null ? null : result.WindowOf(days);
            if (run == null || run.Setup == null || window == null || !window.Available) return;
            // The account check is repeated here because a verify is a server run of its own.
            if (!LayoutManager.OddsMakerAvailable) { _view.ShowToast("The OddsMaker is not part of this account."); return; }

            var setup = run.Setup.Clone();
            setup.TestDays = days;
            // Standard columns skip the extra strategy load that the statistics columns need in
            // StartRun. The check only compares trades.
            setup.Columns = OddsMakerColumnConfiguration.Standard;
            // The run and window are kept for CheckFinished. A second check started before the
            // first finishes overwrites them, so the result is compared against the latest window.
            _checkBase = run;
            _checkWindow = window;
            GuiEnvironment.RecordUseCase("OddsMaker2.VerifyWindow." + days, _connectionMaster.SendManager);
            _view.SliceCheckStarted(days);
            // A constant one share per trade makes the re-run independent of the sizing on screen,
            // so it can be compared trade by trade with the window's slice.
            _checkController.Start(setup, run.AlertConfig, run.Name, price => 1);
        }

        /// <summary>
        /// Compares the re-run's trades with the run's own trades over the window's dates,
        /// logs the outcome and shows it
        /// </summary>
        private void CheckFinished(OmRunResult real)
        {
            // A finish with nothing recorded to compare against is ignored.
            if (_checkBase == null || _checkWindow == null) return;
            var check = OmSliceCheckRunner.Compare(
                _checkWindow.Days,
                _checkWindow.From,
                _checkWindow.To,
                _checkBase.Loaded.RawTrades,
                real.Loaded.RawTrades);
            // The outcome is logged whether or not the two agree. A difference lists counts for
            // each side and for exit price mismatches.
            SupportUploadLogger.Log(
                "OddsMakerClassicWindow — " + check.Days + "-day window against a real " + check.Days
                + "-day run: " + (check.Identical
                    ? "identical, " + check.RealCount + " trades"
                    : "DIFFERENT, real " + check.RealCount + " / window " + check.SliceCount
                      + ", " + check.OnlyInRealCount + " only in the real run, " + check.OnlyInSliceCount
                      + " only in the window, " + check.ExitPriceDiffers + " at another price")
                + " (window " + check.From.ToString("yyyy-MM-dd") + " to " + check.To.ToString("yyyy-MM-dd") + ")");
            _view.ShowSliceCheck(check);
        }

        /// <summary>A newer start or any window close supersedes the run in flight</summary>
        private void StopRun()
        {
            // Bumping the serial is what invalidates a "with statistics" start that is still
            // loading its strategy. Stopping the controller alone would not reach that pending
            // callback.
            _serial++;
            _controller.Stop();
        }

        private void RunFinished(OmRunResult run)
        {
            // The result records the configuration captured at start, not the view's current one.
            // The strategy can be changed while a run is in flight.
            run.AlertConfig = _runConfig;
            _view.ShowRun(run);
            var loaded = run.Loaded;
            // The reconciliation part is added only when a comparison was made, and irregular rows
            // only when there are any.
            SupportUploadLogger.Log("OddsMakerClassicWindow — run finished: " + loaded.RowsRead + " trades read, " + loaded.Overlapping + " overlapping, " + loaded.RowsSkipped + " skipped" + (run.Reconciliation.Compared ? run.Reconciliation.Reconciled ? ", reconciled to the engine" : ", DIFFERS from the engine: " + string.Join(" ", run.Reconciliation.Differences) : "") + (loaded.IrregularRows > 0 ? ", " + loaded.IrregularRows + " irregular rows" : ""));
        }

        private void OnAction(string action)
        {
            GuiEnvironment.RecordUseCase("OddsMaker2.Action." + action, _connectionMaster.SendManager);
            try
            {
                switch (action)
                {
                    case "loadcsv": LoadCsv(); break;
                    case "savecsv": SaveCsv(); break;
                    case "labjson": SaveLabResult(false); break;
                    case "keeper": SaveLabResult(true); break;
                    case "applysettings": ApplySettings(); break;
                    case "link":
                        BuildLinkChoices(out var current, out var choices);
                        _view.ShowLinkPicker(current, choices);
                        break;
                    case "dock":
                        BuildDockChoices(out var docked, out var docks);
                        _view.ShowDockPicker(docked, docks);
                        break;
                    // The ribbon's own Duplicate and Save-as ribbon reach this window
                    case "duplicate":
                        // The duplicate is made through the layout manager, so it carries what
                        // SaveLayout writes, including a kept run.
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
            catch (Exception e)
            {
                // Any failure in a ribbon action becomes a toast naming the action key, so the
                // window stays open.
                _view.ShowToast("Could not " + action + ": " + e.Message);
            }
        }

        /// <summary>
        /// The ribbon's dock picker, through the same dock calls the alert window uses — so
        /// that the frame restyle and the dock restyle events both fire
        /// </summary>
        private void OnDockChosen(DockMenuItem item)
        {
            GuiEnvironment.RecordUseCase("OddsMaker2.Dock." + item.Action, _connectionMaster.SendManager);
            try { ApplyDockChoice(item); }
            catch (Exception e) { _view.ShowToast("Could not dock: " + e.Message); }
        }

        /// <summary>Views another run's results file; the directives have the alert window's CSV format</summary>
        private void LoadCsv()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*";
                dialog.DefaultExt = "csv";
                dialog.CheckFileExists = true;
                // Opens in the data root itself
                var directory = GuiEnvironment.DataDirectory;
                if (!string.IsNullOrEmpty(directory) && System.IO.Directory.Exists(directory))
                    dialog.InitialDirectory = directory;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                var csv = System.IO.File.ReadAllText(dialog.FileName);
                var setup = _view.Setup;
                var loaded = OmCsv.Load(csv, setup.Long, true, true, OmCsv.ExchangeClock());
                // A file does not say what period it covers, so its run days stay 0
                var run = new OmRunResult
                {
                    Csv = csv,
                    Loaded = loaded,
                    Setup = setup,
                    AlertConfig = _view.AlertConfig,
                    Name = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName),
                    FromFile = true,
                    RanAt = System.IO.File.GetLastWriteTime(dialog.FileName),
                    RunDays = 0,
                };
                _view.ShowRun(run);
            }
        }

        /// <summary>Saves a run's results file, comma separated, as the alert window's own file dialog does</summary>
        private void SaveCsv()
        {
            var run = _view.Run;
            // Without a run on screen there is nothing to write.
            if (run == null) return;

            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSV Files (*.csv)|*.csv";
                dialog.DefaultExt = "csv";
                // The window files' folder, as the other workspace's own save dialogs are;
                // a blank InitialDirectory is the engine's installation folder, which no
                // file ever belongs in
                var directory = LayoutManager.Instance().Directory;
                // With no known window-files folder the dialog opens wherever the system places
                // it.
                if (!string.IsNullOrEmpty(directory)) dialog.InitialDirectory = directory;
                dialog.FileName = FileNameMethod.QuoteFileName("oddsmaker_" + run.Name);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The text is written exactly as it was received or loaded, added columns
                // included.
                System.IO.File.WriteAllText(dialog.FileName, run.Csv);
                _view.ShowToast("Saved " + System.IO.Path.GetFileName(dialog.FileName));
            }
        }

        /// <summary>
        /// Writes a run's verdict, reasons, best strategies and settings as its own file.
        /// The keeper one is the same document with its own marker, written only when the
        /// verdict does not block it.
        /// </summary>
        private void SaveLabResult(bool keeper)
        {
            var result = _view.BuildLabResult(keeper);
            // The view builds the document first. With no result there is nothing to gate.
            if (result == null) { _view.ShowToast("There is no result to save."); return; }
            var verdict = _view.Verdict;
            // With no verdict, a keeper is allowed. Only a verdict that blocks keepers stops it.
            if (keeper && verdict != null && verdict.BlocksKeeper)
            {
                _view.ShowToast("A FAIL cannot be a keeper.");
                return;
            }
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "OddsMaker results (*.json)|*.json";
                dialog.DefaultExt = "json";
                var directory = GuiEnvironment.DataDirectory;
                var initial = string.IsNullOrEmpty(directory) ? null : System.IO.Path.Combine(directory, "OddsMakerResults");
                try
                {
                    // A failure to create the folder only loses the starting folder. The save
                    // itself still goes ahead.
                    if (initial != null) System.IO.Directory.CreateDirectory(initial);
                    if (initial != null) dialog.InitialDirectory = initial;
                }
                catch { }
                var name = string.IsNullOrWhiteSpace(_view.StrategyName) ? "strategy" : _view.StrategyName;
                // The name is stamped to the minute, so two saves in the same minute suggest the
                // same name.
                dialog.FileName = FileNameMethod.QuoteFileName((keeper ? "keeper_" : "result_") + name + "_" + DateTime.Now.ToString("yyyyMMdd-HHmm"));
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                System.IO.File.WriteAllText(dialog.FileName, OmLabResult.ToText(result));
                _view.ShowToast("Saved " + System.IO.Path.GetFileName(dialog.FileName));
            }
        }

        /// <summary>
        /// Gives the run's settings to the strategy window this one was opened from. A Quant
        /// result that needs acknowledgment asks first
        /// </summary>
        private void ApplySettings()
        {
            var run = _view.Run;
            if (_holder == null)
            {
                _view.ShowToast("This window was not opened from a strategy window, so there is nothing to apply the settings to.");
                return;
            }
            var verdict = _view.Verdict;
            // The acknowledgment is asked only in Quant mode. Classic applies without a prompt
            // even for the same verdict.
            if (verdict != null && verdict.NeedsAcknowledgmentToApply && _view.Mode == OmMode.Quant)
            {
                var detail = string.Join("\r\n", verdict.Reasons.Select(r => "• " + r.Text));
                var answer = MessageBox.Show(this,
                    "This result is a " + verdict.Word + ".\r\n\r\n" + detail + "\r\n\r\nApply these settings to the strategy anyway?",
                    "Apply settings", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes) return;
            }
            // The run's own settings when a finished run names them, so switching the
            // workspace does not change what the memento holds
            var setup = (run != null && run.Setup != null ? run.Setup : _view.Setup).Clone();
            _holder.SetOddsMakerSettings(setup.ToMemento());
            _view.ShowToast("These settings are now the strategy's own.");
        }

        /// <summary>
        /// The alert window's own Save-as: the workspace, the ribbon's link and dock
        /// choices, and — through <see cref="SaveLayout"/> — the full test state, so the
        /// window reopens as it was left.
        /// </summary>
        private void SaveAs()
        {
            var manager = LayoutManager.Instance();
            var formNode = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "PHRASES");
            using (var dialog = new SaveFileDialog())
            {
                // The window files' own folder, where known
                if (manager.Directory != null) dialog.InitialDirectory = manager.Directory;
                dialog.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(formNode, "WINDOW_FILTER"), "TEXT", "Window files (*.WTI)|*.WTI");
                dialog.DefaultExt = "WTI";
                // After the first save the last file name is offered again instead of one built
                // from the strategy name.
                dialog.FileName = FileNameMethod.QuoteFileName(_fileNameSaved ?? "OddsMaker " + _view.StrategyName);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // SaveOne calls back into SaveLayout, which writes the settings and any kept
                    // run.
                    manager.SaveOne(this, dialog.FileName);
                    _fileNameSaved = System.IO.Path.GetFileName(dialog.FileName);
                    _view.ShowToast("Saved " + _fileNameSaved);
                }
                catch (Exception e)
                {
                    // A save to a read-only place or a locked file is reported, not lost
                    MessageBox.Show(this, "The window could not be saved: " + e.Message, "Save as",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// The alert window's Save as default: the window, written to the fixed filename,
        /// from which every new OddsMaker Classic window starts.
        /// </summary>
        private void SaveAsDefault()
        {
            var manager = LayoutManager.Instance();
            // With no window-files folder known there is nowhere for the default to go, so nothing
            // happens and nothing is reported.
            if (manager.Directory == null) return;
            try
            {
                manager.SaveOne(this, System.IO.Path.Combine(manager.Directory, DefaultFileName));
                _view.ShowToast("Saved as the default for new OddsMaker Classic windows");
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "The default could not be saved: " + e.Message, "Save as default",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The settings a new window starts on: the defaults, the saved default window's
        /// settings over them, and the strategy's own OddsMaker values over those.
        /// </summary>
        public static OddsMakerV2Settings StartingSettings(OddsMakerConfigMemento memento, int maxTestDays)
        {
            OddsMakerV2Settings settings = OddsMakerV2Settings.Defaults();

            // The default settings window's values, over the defaults above
            try
            {
                // A null folder leaves only the bare file name, which is resolved against the
                // process's current directory.
                var path = System.IO.Path.Combine(LayoutManager.Instance().Directory ?? "", DefaultFileName);
                if (System.IO.File.Exists(path))
                {
                    var node = LayoutManager.Instance().GetXmlFromFile(path);
                    // Settings from the default window are read with the same day cap as a new
                    // window, so a saved longer period is limited to what this account allows.
                    settings.Load(XmlHelper.Node(node, "WINDOW"), maxTestDays);
                }
            }
            catch { /* a damaged default is not a reason to refuse to open */ }

            if (memento != null)
                settings.Setup = OmSetup.FromMemento(memento, maxTestDays, OmSetup.RegularSessionMinutes);

            // A new window means the column configuration last used for a run
            settings.Setup.Columns = GuiEnvironment.OddsMakerColumnConfigType;
            return settings;
        }

        /// <summary>
        /// Opens a workspace for a strategy window's configuration, on the settings of
        /// <see cref="StartingSettings"/>.
        /// </summary>
        public static OddsMakerClassicWindow Open(
            IConnectionMaster connectionMaster,
            Form owner,
            string alertConfig,
            string name,
            IHoldOddsMakerConfig holder,
            OddsMakerConfigMemento memento)
        {
            var info = GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager);
            var maxTestDays = Math.Max(1, info.GetOddsMakerDays());

            var settings = StartingSettings(memento, maxTestDays);

            var window = new OddsMakerClassicWindow(connectionMaster, settings,
                alertConfig, name, holder);
            GuiEnvironment.SetWindowOpeningPosition(window, owner);
            window.Show();
            return window;
        }

        // ISaveLayout

        public override void SaveLayout(XmlNode parent)
        {
            // SaveBase writes the position and size under FORM_TYPE, which RegisterLayout's rule
            // matches on restore.
            var node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
            XmlHelper.SetProperty(node, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            XmlHelper.SetProperty(node, "LINK_CHANNEL", _linkChannel);
            if (_view.OwnThemeName != null) XmlHelper.SetProperty(node, "OWN_THEME", _view.OwnThemeName);
            if (_view.OwnAccentName != null) XmlHelper.SetProperty(node, "OWN_ACCENT", _view.OwnAccentName);
            XmlHelper.SetProperty(node, "WINDOW_NAME", _view.StrategyName);
            XmlHelper.SetProperty(node, "ALERT_CONFIG", _view.AlertConfig);

            // The workspace's settings always
            _view.Settings.Save(node, _view.MaxTestDays);

            // A run's results, saved as is, so that the window reopens with them on screen
            // and the ribbon can still export the file before a new run replaces them. A
            // file of LargestKeptCsv or more is kept without its added columns.
            var run = _view.Run;
            // Only a run with results text is kept. Its setup is saved separately, so a restore
            // can replay it with the stops it ran on.
            if (run != null && !string.IsNullOrEmpty(run.Csv))
            {
                // Results at or above LargestKeptCsv characters are stored without their added
                // columns, to bound the layout file. A restored run then lacks those columns.
                var csv = run.Csv.Length >= LargestKeptCsv ? OmCsv.WithoutAddedColumns(run.Csv) : run.Csv;
                XmlHelper.SetProperty(node, "TRADE_CSV", csv);
                XmlHelper.SetProperty(node, "RUN_NAME", run.Name);
                XmlHelper.SetProperty(node, "RUN_CONFIG", run.AlertConfig);
                XmlHelper.SetProperty(node, "RUN_DAYS", run.RunDays);
                XmlHelper.SetProperty(node, "RUN_FROM_FILE", (object)run.FromFile);
                // The round-trip "o" format keeps the DateTimeKind. RestoreRun reads it back with
                // RoundtripKind, so the two must change together.
                XmlHelper.SetProperty(node, "RUN_AT", run.RanAt.ToString("o"));
                if (run.LastEntryDay.HasValue)
                    XmlHelper.SetProperty(node, "RUN_LAST_ENTRY_DAY", run.LastEntryDay.Value.ToString("yyyy-MM-dd"));
                if (run.Setup != null)
                    run.Setup.ToMemento().Save(XmlHelper.NewNode(node, "RUN_SETUP"));
            }
        }

        /// <summary>Restores the window's position, its own theme and its link channel</summary>
        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false,
                dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            // Null from either property leaves that part of the theme unset for the view.
            _view.SetOwnTheme(XmlHelper.Property(description, "OWN_THEME", (string)null), XmlHelper.Property(description, "OWN_ACCENT", (string)null));
            RestoreLinkChannel(description);
        }

        /// <summary>
        /// A run saved with the window, shown again with the setup it ran on where the
        /// layout kept one, and with the window's own setup otherwise.
        /// </summary>
        private void RestoreRun(XmlNode description)
        {
            var displayed = XmlHelper.Property(description, "TRADE_CSV", "");
            if (string.IsNullOrEmpty(displayed)) return;

            var setup = _view.Setup;
            var memento = XmlHelper.Node(description, "RUN_SETUP");
            // A RUN_SETUP node counts only when its ODDSMAKER child has attributes. An empty node
            // would otherwise replace the window's setup with blank values.
            if (memento != null && XmlHelper.Node(memento, "ODDSMAKER") != null &&
                XmlHelper.Node(memento, "ODDSMAKER").Attributes != null &&
                XmlHelper.Node(memento, "ODDSMAKER").Attributes.Count > 0)
            {
                var run = new OddsMakerConfigMemento();
                run.Load(memento);
                setup = OmSetup.FromMemento(run, _view.MaxTestDays, OmSetup.RegularSessionMinutes);
            }

            // The file is read with the stop and target of the run's setup
            var useStop = setup.UseStop;
            var useTarget = setup.UseTarget;
            // The file is read with the run's own stop and target flags, so exits are replayed as
            // they ran. LoadCsv passes true for both instead.
            var loaded = OmCsv.Load(displayed, setup.Long, useStop, useTarget, OmCsv.ExchangeClock());
            var run_ = new OmRunResult
            {
                Csv = displayed,
                Loaded = loaded,
                Setup = setup,
                AlertConfig = XmlHelper.Property(description, "RUN_CONFIG", _view.AlertConfig),
                Name = XmlHelper.Property(description, "RUN_NAME", _view.StrategyName),
                FromFile = XmlHelper.Property(description, "RUN_FROM_FILE", false),
                RanAt = DateTime.TryParse(XmlHelper.Property(description, "RUN_AT", ""), null, System.Globalization.DateTimeStyles.RoundtripKind, out var ranAt) ? ranAt : DateTime.Now,
                // The last entry day, when the layout kept one
                LastEntryDay = DateTime.TryParseExact(XmlHelper.Property(description, "RUN_LAST_ENTRY_DAY", ""), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var lastEntryDay) ? lastEntryDay : (DateTime?)null,
                RunDays = XmlHelper.Property(description, "RUN_DAYS", 0),
            };
            _view.ShowRun(run_);
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE,
                (XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID) =>
                {
                    var connectionMaster = GuiEnvironment.FindConnectionMaster(XmlHelper.Property(description, "CONNECTION", ""));
                    // A layout saved from a connection that is not open here is skipped entirely.
                    if (connectionMaster == null)
                        return; // connection no longer exists in this instance of the GUI

                    var info = GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager);
                    var maxTestDays = Math.Max(1, info.GetOddsMakerDays());
                    var settings = OddsMakerV2Settings.Defaults();
                    // Settings come from the layout itself here, not from the default window or a
                    // memento.
                    settings.Load(description, maxTestDays);

                    var window = new OddsMakerClassicWindow(connectionMaster, settings,
                        XmlHelper.Property(description, "ALERT_CONFIG", ""),
                        XmlHelper.Property(description, "WINDOW_NAME", ""),
                        null);
                    window.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                    // The run is restored after the window's own restore, so it reads with that
                    // setup. A bad kept file is logged and the window still opens empty.
                    try { window.RestoreRun(description); }
                    catch (Exception e) { SupportUploadLogger.Log("OddsMakerClassicWindow — the results kept in the layout could not be shown: " + e.Message); }

                    // The flag is cleared so that only the first window restored after a main-menu
                    // click is placed as a new one.
                    if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                    {
                        GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                        GuiEnvironment.SetWindowOpeningPosition(window, null);
                    }
                });
        }
    }
}
