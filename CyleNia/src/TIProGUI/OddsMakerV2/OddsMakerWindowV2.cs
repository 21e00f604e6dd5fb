using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.MultiStrategyV2;
using CyleNia.TIProGUI.OddsMaker;
using CyleNia.TIProGUI.TopListV2;
using CyleNia.XML;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The OddsMaker Quant window. A dockable V2 window hosting <see cref="OddsMakerV2View"/>.
    /// Runs are sent to the server through the connection master, the resulting CSV is loaded,
    /// and the results are shown by the view.
    /// </summary>
    public sealed class OddsMakerWindowV2 : DockableWindowV2
    {
        public const string FORM_TYPE = "ODDSMAKER_WINDOW_V2";
        /// <summary>The file Save as default writes and a new window starts from.</summary>
        public const string DefaultFileName = "DEFAULT_ODDSMAKER_V2.WTI";

        /// <summary>At or above this length a layout save keeps the CSV without its added columns.</summary>
        private const int LargestKeptCsv = 3000000;

        private readonly IConnectionMaster _connectionMaster;
        private readonly OddsMakerV2View _view;
        private readonly OmRunController _controller;
        private readonly OmRunController _checkController;

        /// <summary>The base run a slice check compares against, and the window being checked.</summary>
        private OmRunResult _checkBase;
        private OmWindow _checkWindow;

        /// <summary>
        /// Incremented by every run and every stop, so a strategy that is still being read does
        /// not start a run that has already been cancelled.
        /// </summary>
        private int _serial;

        /// <summary>The symbol link channel this window is on.</summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;

        /// <summary>The holder this window puts its OddsMaker settings onto, or null.</summary>
        private IHoldOddsMakerConfig _holder;

        /// <summary>The alert window this one is linked to and follows, or null.</summary>
        private IHoldAlertStrategy _alertWindow;

        /// <summary>The file name this window is saved as, once it has been saved once.</summary>
        private string _fileNameSaved;

        private string _runConfig = "";
        private string _runName = "";

        /// <summary>False only when the configuration turns this window off.</summary>
        public static bool IsEnabled
        {
            get
            {
                try
                {
                    // Only the value NO, in any case and with the spaces trimmed, turns the window
                    // off. A missing node gives YES, and any read error counts as enabled.
                    return !string.Equals(
                        (XmlHelper.Property(XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "ENABLED", "YES") ?? "").Trim(),
                        "NO", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return true;
                }
            }
        }

        public OddsMakerWindowV2(
            IConnectionMaster connectionMaster,
            OddsMakerV2Settings settings,
            string alertConfig,
            string name,
            IHoldOddsMakerConfig holder)
        {
            _connectionMaster = connectionMaster;
            _holder = holder;
            _alertWindow = holder as IHoldAlertStrategy;

            Name = "OddsMakerWindowV2";
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimumSize;
            BackColor = Color.FromArgb(5, 8, 11);

            GeneralInfo general = GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager);
            // Server days of zero or less are raised to 1, so the view always allows at least one
            // test day.
            int maxTestDays = Math.Max(1, general.GetOddsMakerDays());
            _view = new OddsMakerV2View
            {
                MaxTestDays = maxTestDays,
                IsClosed = day =>
                {
                    // If the holiday lookup throws, the day counts as open, so a lookup failure
                    // never drops days from a test.
                    try { return HolidayManager.Instance().IsMarketClosed(day); }
                    catch { return false; }
                }
            };
            // Today's real session. A session longer than 30 minutes sets how far the exit
            // selector reaches.
            try
            {
                DateTime open = GuiEnvironment.GetMarketOpenLocalTime();
                DateTime close = GuiEnvironment.GetMarketCloseLocalTime();
                _view.MarketOpen = open;
                _view.MarketClose = close;

                // With a 9:30 to 16:00 session, close minus open is 390 minutes, which is over 30,
                // so the exit selector reaches 390 minutes. A span of 30 minutes or less,
                // including a close before the open, leaves the view's default.
                int sessionMinutes = (int)(close - open).TotalMinutes;
                if (sessionMinutes > 30) _view.SessionMinutes = sessionMinutes;
            }
            catch { /* the default session stands */ }

            // Both controllers marshal their callbacks onto the UI thread. IsDisposed is checked
            // before posting and again inside the post, since the window can close in between.
            // BeginInvoke needs the handle, which the constructor creates below.
            _controller = new OmRunController(
                request => _connectionMaster.OddsMakerManager.GetOddsMaker(request),
                work =>
                {
                    if (!IsDisposed)
                        BeginInvoke(new MethodInvoker(() => { if (!IsDisposed) work(); }));
                },
                () => ServerFormats.Now,
                _view.IsClosed,
                OmCsv.ExchangeClock());
            _controller.Progress += (percent, winners, total, stats) => _view.ShowRunProgress(percent, winners, total, stats);
            _controller.TradeSeen += dollars => _view.AddProgressTrade(dollars);
            _controller.Finished += RunFinished;
            _controller.Failed += message => _view.ShowRunFailed(message);

            // A second controller runs slice checks, so a check never cancels or overwrites the
            // main run's state or progress.
            _checkController = new OmRunController(
                request => _connectionMaster.OddsMakerManager.GetOddsMaker(request),
                work =>
                {
                    if (!IsDisposed)
                        BeginInvoke(new MethodInvoker(() => { if (!IsDisposed) work(); }));
                },
                () => ServerFormats.Now,
                _view.IsClosed,
                OmCsv.ExchangeClock());
            _checkController.Finished += CheckFinished;
            _checkController.Failed += message =>
            {
                // The failure names the window that was being checked.
                if (_checkWindow != null) _view.ShowSliceCheckFailed(_checkWindow.Days, message);
            };
            _view.VerifyWindowRequested += VerifyWindow;
            _view.RunRequested += StartRun;
            _view.FilterRunRequested += StartRunWithRanges;
            _view.StrategyChangedByWork += config =>
            {
                _view.SetStrategy(config, GuiEnvironment.GetWindowName(config));
                LoadFilters(config);
                UpdateCaption();
            };
            _view.StrategyFiltersRequested += ReadStrategyFilters;
            _view.ApplyToAlertWindowRequested += ApplyToAlertWindow;
            _view.UndoApplyRequested += UndoApplyToAlertWindow;
            // A work started against a linked alert window is recorded on the link.
            _view.FullAutoStarted += () =>
            {
                // Link() is reached only with an alert window set, so the link is never made for
                // null.
                if (_alertWindow != null) Link().WorkStarted();
            };
            _view.CancelRequested += () =>
            {
                StopRun();
                _view.ShowRunStopped();
            };
            _view.ChangeStrategyRequested += ChangeStrategy;
            _view.RangeRequested += UseRange;
            _view.ReplicationRequested += CheckOnAnotherFile;
            _view.ChangeExitAlertRequested += ChangeExitAlert;
            _view.ActionRequested += OnAction;
            _view.SimAccountChosen += LaunchSim;
            _view.MoneyMachineAccountsRequested += ListMoneyMachineAccounts;
            _view.MoneyMachineSendRequested += SendToMoneyMachine;
            _view.MoneyMachineDefaultsSaveRequested += defaults =>
                _view.MoneyMachineDefaultsSaved(GuiEnvironment.SaveMoneyMachineDefaults == null
                    ? "The Money Machine is not in this build."
                    : GuiEnvironment.SaveMoneyMachineDefaults(defaults));
            _view.MoneyMachineSettingsRequested += () =>
            {
                try { GuiEnvironment.ShowMoneyMachineSettings?.Invoke(); }
                catch (Exception ex) { _view.ShowToast("Could not open the Money Machine: " + ex.Message); }
            };
            _view.OpenStrategiesRequested += ListOpenStrategies;
            _view.OpenStrategyPicked += FollowOpenStrategy;
            _view.ImportStrategyRequested += ImportStrategy;
            _view.StrategyRestored += RelinkRestored;
            _view.NewStrategyRequested += () => OpenStrategyDialog(NewWindowDefaultConfig(), false);

            // Charts load candles from the server, so the page hands them over only with a connection.
            _view.ChartSourceFactory = () => new ServerChartDataSource(_connectionMaster, this);

            // Stocks like this: asked of the server on a background thread, answered on the UI thread.
            _view.StocksLikeThisRequested += FetchStocksLikeThis;

            // The store of earlier backtests lives in the layouts folder.
            if (OmRecentStore.Folder == null)
            {
                OmRecentStore.Folder = () => LayoutManager.Instance().Directory;
                OmRecentStore.Reset();
            }

            _view.StockStrategyChosen += UseStockStrategy;

            // Put to work: opens an alert window or a top list on the chosen strategy, and hands
            // back the action that brings that window forward again.
            _view.OpenAsAlertWindowRequested += (config, windowName) =>
            {
                GuiEnvironment.RecordUseCase("OddsMaker2.OpenAsAlertWindow", _connectionMaster.SendManager);
                return OpenPutToWork(new AlertWindowV2(_connectionMaster, config));
            };
            _view.OpenAsTopListRequested += (config, windowName) =>
            {
                GuiEnvironment.RecordUseCase("OddsMaker2.OpenAsTopList", _connectionMaster.SendManager);
                return OpenPutToWork(new TopListWindowV2(_connectionMaster, config));
            };
            _view.DockChosen += OnDockChosen;
            _view.LinkChosen += choice =>
            {
                GuiEnvironment.RecordUseCase("OddsMaker2.Link", _connectionMaster.SendManager);
                ApplyLinkChoice(choice);
            };
            _view.LinkManageRequested += ManageLinkChannels;

            BackColor = _view.BackgroundColor;
            _view.ColorsChanged += () => { BackColor = _view.BackgroundColor; };

            // A strategy maximum or a setting change re-renders the toolbar captions.
            _view.SettingsChanged += UpdateCaption;

            // A layout change re-reads the floating size floor, only while floating.
            _view.LayoutModeChanged += () =>
            {
                // While docked the floor is left alone; it is re-read here only while floating.
                if (!IsDocked) MinimumSize = FloatingMinimum;
            };

            Controls.Add(HostInFrame(_view));

            // The handle is forced here because the controllers and the server callbacks use
            // BeginInvoke, which throws until a handle exists. A callback can arrive before the
            // window is first shown.
            if (!IsHandleCreated) CreateHandle();
            // The icon is set after the handle exists.
            OddsMakerResults.WindowIconCache.SetIcon(this, false);

            _view.ApplySettings(settings ?? OddsMakerV2Settings.Defaults());
            _view.CanStartSim = GuiEnvironment.StartSimStrategy != null;
            _view.CanSendMoneyMachine = GuiEnvironment.StartMoneyMachineStrategy != null &&
                                        GuiEnvironment.ListMoneyMachineAccounts != null;
            _view.MarketClock = ReadMarketClock;
            _view.CanApplyToAlertWindow = _alertWindow != null;
            _view.LinkedAlertWindow = _alertWindow;
            _view.SetStrategy(alertConfig, name);
            UpdateCaption();
            LoadFilters(alertConfig);
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            if (_alertWindow != null) _alertWindow.AlertStrategyChanged += FollowAlertWindow;
            if (string.IsNullOrWhiteSpace(alertConfig)) _view.ShowHandshake();
        }

        /// <summary>
        /// Every other open window holding an alert strategy that can be offered, for the Follow
        /// window dropdown.
        /// </summary>
        private void ListOpenStrategies()
        {
            List<OmOpenStrategy> open = new List<OmOpenStrategy>();
            foreach (Form form in Application.OpenForms)
            {
                IHoldAlertStrategy holder = form as IHoldAlertStrategy;
                // This window is skipped even if it holds a strategy, so it never offers itself.
                if (holder == null || form.IsDisposed || ReferenceEquals(form, this)) continue;
                string config = holder.AlertStrategyConfig;
                if (!OmOpenStrategy.Offered(config)) continue;
                string name = GuiEnvironment.GetWindowName(config);
                open.Add(new OmOpenStrategy
                {
                    Name = string.IsNullOrWhiteSpace(name) ? form.Text : name,
                    Config = config,
                    Window = form
                });
            }
            _view.SetOpenStrategies(open);
        }

        /// <summary>
        /// Follow window: links this window to the picked open window, tests its strategy, and
        /// lets improved settings be applied back onto it.
        /// </summary>
        private void FollowOpenStrategy(OmOpenStrategy picked)
        {
            IHoldAlertStrategy holder = picked == null ? null : picked.Window as IHoldAlertStrategy;
            // A picked window that has closed since the list was built is refused before anything
            // is unlinked.
            if (holder == null || (picked.Window as Form)?.IsDisposed == true)
            {
                _view.ShowToast("That window has closed.");
                return;
            }
            // The old handler is removed before the new one is added, so each window has at most
            // one handler and old windows stop driving this one.
            if (_alertWindow != null) _alertWindow.AlertStrategyChanged -= FollowAlertWindow;
            _alertWindow = holder;
            // The holder becomes the picked window; it is null when that window takes no OddsMaker
            // settings.
            _holder = picked.Window as IHoldOddsMakerConfig;
            _alertWindow.AlertStrategyChanged += FollowAlertWindow;
            _view.CanApplyToAlertWindow = true;
            _view.LinkedAlertWindow = _alertWindow;
            string config = holder.AlertStrategyConfig;
            _view.SetStrategy(config, picked.Name);
            LoadFilters(config);
            UpdateCaption();
        }

        /// <summary>
        /// Import strategy: a Cloud link is fetched from the account; any other link is parsed
        /// here. The first alert strategy found is tested.
        /// </summary>
        private void ImportStrategy(string text)
        {
            MsLinkKind kind = MsLink.Classify(text);
            if (kind == MsLinkKind.Empty)
            {
                _view.LinkFailed("Paste a Cloud link or a Collaborate link.");
                return;
            }
            // A Top List is not a strategy to test.
            if (kind == MsLinkKind.TopList)
            {
                _view.LinkFailed("That's a Top List. I test alerts: paste an alert window's link.");
                return;
            }
            if (kind == MsLinkKind.Cloud)
            {
                MsCloud.Fetch(_connectionMaster.SendManager, text, _view.Dispatcher, result =>
                {
                    if (IsDisposed) return;
                    // The failure is checked first, then an empty result; only after both is the
                    // first strategy taken.
                    if (result.Failed != null)
                    {
                        _view.LinkFailed(result.Failed);
                        return;
                    }
                    if (result.Strategies.Count == 0)
                    {
                        _view.LinkFailed("That link holds " + result.WindowCount
                            + (result.WindowCount == 1 ? " window" : " windows") + ", and none of them has alerts.");
                        return;
                    }
                    // Testing runs on one strategy, as every run does.
                    UseImported(result.Strategies[0].Config, result.Strategies[0].Name);
                    if (result.Strategies.Count > 1)
                        _view.ShowToast("That link holds " + result.Strategies.Count
                            + " alert windows. Testing the first: " + result.Strategies[0].Name + ".");
                });
                return;
            }
            MsLinkContents contents = MsLink.Parse(text);
            if (contents.Strategies.Count == 0)
            {
                _view.LinkFailed("I couldn't read a strategy in that. Check the link and try again.");
                return;
            }
            UseImported(contents.Strategies[0].Config, contents.Strategies[0].Name);
        }

        /// <summary>Drops the link to the alert window this window was following.</summary>
        private void UnlinkAlertWindow()
        {
            if (_alertWindow != null) _alertWindow.AlertStrategyChanged -= FollowAlertWindow;
            _alertWindow = null;
            _holder = null;
            _view.CanApplyToAlertWindow = false;
            _view.LinkedAlertWindow = null;
            _view.CanUndoApply = false;
        }

        /// <summary>
        /// The market clock the page shows: now, whether today trades, today's open and close,
        /// and the next open.
        /// </summary>
        private static OmMarketClock ReadMarketClock()
        {
            DateTime marketNow = GuiEnvironment.GetNowInMarketTimeZone();
            DateTime serverNow = ServerFormats.Now;
            bool open = GuiEnvironment.IsMarketOpenToday();
            DateTime openToday = GuiEnvironment.GetMarketOpenLocalTime(marketNow);
            DateTime closeToday = GuiEnvironment.GetMarketCloseLocalTime(marketNow);
            // Once today's open has passed, or today does not trade, the next open is tomorrow's.
            DateTime nextOpen = open && serverNow < openToday
                ? openToday
                : GuiEnvironment.GetMarketOpenLocalTime(marketNow.Date.AddDays(1));
            return new OmMarketClock
            {
                Now = serverNow,
                TradingToday = open,
                OpenToday = openToday,
                CloseToday = closeToday,
                NextOpen = nextOpen
            };
        }

        /// <summary>
        /// A restored strategy names the window it was linked to. The link is kept only while that
        /// window is still open.
        /// </summary>
        private void RelinkRestored(object linked)
        {
            IHoldAlertStrategy holder = linked as IHoldAlertStrategy;
            Form form = linked as Form;
            if (holder != null && (form == null || !form.IsDisposed))
            {
                // Subscribing only when the window differs stops a second restore from adding a
                // duplicate handler.
                if (!ReferenceEquals(_alertWindow, holder))
                {
                    if (_alertWindow != null) _alertWindow.AlertStrategyChanged -= FollowAlertWindow;
                    _alertWindow = holder;
                    _alertWindow.AlertStrategyChanged += FollowAlertWindow;
                }
                _holder = linked as IHoldOddsMakerConfig;
                _view.CanApplyToAlertWindow = true;
                _view.LinkedAlertWindow = holder;
            }
            else
            {
                UnlinkAlertWindow();
            }
            LoadFilters(_view.AlertConfig);
            UpdateCaption();
        }

        /// <summary>
        /// Stocks like this: the profile is read from the server on a background thread and
        /// handed back on the UI thread.
        /// </summary>
        private void FetchStocksLikeThis(string symbol, double timeT, Action<OmSlProfile, string> done)
        {
            GuiEnvironment.RecordUseCase("OddsMaker2.StocksLikeThis", _connectionMaster.SendManager);
            // The 15 is passed through to the Url as it stands.
            string url = OmStocksLikeThis.Url(symbol, timeT, 15);
            System.Threading.Tasks.Task.Run(() =>
            {
                OmSlProfile profile = null;
                string error = null;
                try
                {
                    // The TLS 1.2 flag is OR-ed in, so protocols already enabled process-wide stay
                    // on.
                    System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls12;
                    var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                    request.Timeout = 30000;
                    request.ReadWriteTimeout = 30000;
                    request.UserAgent = "TI Pro OddsMaker";
                    using (var response = request.GetResponse())
                    using (var reader = new System.IO.StreamReader(response.GetResponseStream(), System.Text.Encoding.UTF8))
                        profile = OmStocksLikeThis.Parse(reader.ReadToEnd());
                }
                catch (Exception ex) { error = ex.Message; }
                // Both a failure and a profile are handed on, as an error or a result. BeginInvoke
                // throws InvalidOperationException if the handle is gone after the IsDisposed
                // check, and that is caught.
                try
                {
                    if (!IsDisposed)
                        BeginInvoke((MethodInvoker)(() => { if (!IsDisposed) done(profile, error); }));
                }
                catch (InvalidOperationException) { /* closed while asking */ }
            });
        }

        /// <summary>
        /// Shows a window opened from Put to work: docked when windows open in the dock, else
        /// beside this form. The returned action brings that window forward again.
        /// </summary>
        private Action OpenPutToWork(DockableWindowV2 window)
        {
            try
            {
                if (GuiEnvironment.openInDockWindow)
                    window.DockOnOpening("MainDockForm", "CyleNia Pro Dock");
                else
                {
                    GuiEnvironment.SetWindowOpeningPosition(window, this);
                    window.Show();
                }
                return () => MsOpenWindows.Show(window);
            }
            catch (Exception ex)
            {
                _view.ShowToast("The window did not open: " + ex.Message);
                // Null means the window could not be opened, so nothing is given back to bring
                // forward.
                return null;
            }
        }

        /// <summary>
        /// A strategy chosen from a stock's deck. It is tested as a strategy of its own, so the
        /// link to any alert window is dropped.
        /// </summary>
        private void UseStockStrategy(string config, string name)
        {
            UnlinkAlertWindow();
            _view.SetStrategy(config, name);
            LoadFilters(config);
            UpdateCaption();
        }

        /// <summary>
        /// An imported strategy. It is tested as a strategy of its own, so the link to any alert
        /// window is dropped.
        /// </summary>
        private void UseImported(string config, string name)
        {
            if (string.IsNullOrWhiteSpace(config))
            {
                _view.LinkFailed("That link has no alert settings in it.");
                return;
            }
            string windowName = string.IsNullOrWhiteSpace(name) ? GuiEnvironment.GetWindowName(config) : name;
            UnlinkAlertWindow();
            _view.SetStrategy(config, windowName);
            LoadFilters(config);
            UpdateCaption();
        }

        private void ListMoneyMachineAccounts()
        {
            if (GuiEnvironment.ListMoneyMachineAccounts == null)
            {
                _view.ShowMoneyMachineAccounts(new OmMmAccounts { Error = "The Money Machine is not in this build." });
                return;
            }
            // A window closed while the list was asked for ignores the answer.
            GuiEnvironment.ListMoneyMachineAccounts(accounts =>
            {
                if (!IsDisposed) _view.ShowMoneyMachineAccounts(accounts);
            });
        }

        /// <summary>
        /// Sends the tested strategy to the Money Machine. With <paramref name="asTested"/> the
        /// tested exits go with it; otherwise the Money Machine's own defaults stand.
        /// </summary>
        private void SendToMoneyMachine(string accountName, bool asTested)
        {
            OmRunResult run = _view.Run;
            // A run loaded from a file, or one with no setup or config, is refused; only a
            // server-tested run is sent.
            if (run == null || run.FromFile || run.Setup == null || string.IsNullOrWhiteSpace(run.AlertConfig)
                || GuiEnvironment.StartMoneyMachineStrategy == null)
            {
                _view.MoneyMachineSent(new OmMmLaunchResult
                {
                    Message = "Run a test first: the Money Machine trades what was tested."
                });
                return;
            }
            GuiEnvironment.RecordUseCase("OddsMaker2.MoneyMachine" + (asTested ? ".AsTested" : ".Defaults"),
                _connectionMaster.SendManager);
            GuiEnvironment.StartMoneyMachineStrategy(new OmMmLaunch
            {
                AlertConfig = run.AlertConfig,
                Name = string.IsNullOrWhiteSpace(run.Name)
                    ? GuiEnvironment.GetWindowName(run.AlertConfig)
                    : run.Name,
                Exits = OmMmExits.From(run.Setup, asTested, _view.SessionMinutes),
                AccountName = accountName ?? "",
                Done = result =>
                {
                    if (!IsDisposed) _view.MoneyMachineSent(result);
                }
            });
        }

        /// <summary>
        /// The linked alert window changed its strategy. This window follows it, unless a work
        /// is running, which keeps testing the strategy it started with.
        /// </summary>
        private void FollowAlertWindow()
        {
            if (IsDisposed || _alertWindow == null) return;
            string config = _alertWindow.AlertStrategyConfig;
            // An empty config, or one the same as the current strategy, is ignored. This keeps
            // this window's own apply from echoing back as a change.
            if (string.IsNullOrWhiteSpace(config) || OmAlertWindowLink.Same(config, _view.AlertConfig)) return;
            // While the work runs, the strategy is left as it is, so the work's results still
            // match what it tested.
            if (_view.AutoWorking)
            {
                _view.ShowToast("The alert window's strategy changed. The work keeps testing the one it "
                    + "started with, and will not put its version over your change.");
                return;
            }
            _view.SetStrategy(config, GuiEnvironment.GetWindowName(config));
            LoadFilters(config);
            UpdateCaption();
            _view.ShowToast("Following the alert window: its strategy changed. Run the test again to see what it does.");
        }

        /// <summary>The link to the current alert window, made again when that window changes.</summary>
        private OmAlertWindowLink Link()
        {
            // The link is made again whenever the linked window changes, so undo history never
            // carries over from one window to another.
            if (_link == null || !ReferenceEquals(_link.Window, _alertWindow))
            {
                IHoldAlertStrategy window = _alertWindow;
                // The closed check captures the window it was made for, not the field, so it keeps
                // reporting on that window after _alertWindow moves.
                _link = new OmAlertWindowLink(window, () => (window as Form)?.IsDisposed == true);
            }
            return _link;
        }

        private OmAlertWindowLink _link;

        /// <summary>
        /// Puts a result's strategy onto the linked alert window, and the settings the result used
        /// onto it as its OddsMaker settings.
        /// </summary>
        private void ApplyToAlertWindow(string config, OmSetup setup, bool byTheWork)
        {
            if (_alertWindow == null || string.IsNullOrWhiteSpace(config)) return;
            OmAlertWindowLink link = Link();

            // A closed alert window takes nothing; the link is dropped.
            OmApplyCheck check = link.Check();
            if (check == OmApplyCheck.Gone)
            {
                UnlinkAlertWindow();
                _view.ApplyHeldBack("The alert window was closed, so nothing was changed. The improved"
                    + " strategy is here; open it as an alert window from ⋯ if you want it.");
                return;
            }
            // The work never writes over an edit made to the alert window since it began.
            if (byTheWork && check == OmApplyCheck.ChangedMeanwhile)
            {
                _view.ApplyHeldBack("The alert window was changed while the work ran, so its version was not"
                    + " put over your change. Apply it from the work's card if you want it.");
                return;
            }
            GuiEnvironment.RecordUseCase("OddsMaker2.ApplyToAlertWindow", _connectionMaster.SendManager);
            try
            {
                // The view takes the applied strategy first, so FollowAlertWindow sees it as the
                // same config and does not report a change.
                if (!OmAlertWindowLink.Same(config, _view.AlertConfig))
                {
                    _view.SetStrategy(config, GuiEnvironment.GetWindowName(config));
                    LoadFilters(config);
                    UpdateCaption();
                }
                if (!link.Apply(config))
                {
                    _view.ApplyHeldBack("The alert window could not take the strategy.");
                    return;
                }

                // A holder that takes OddsMaker settings gets the ones the result used.
                (_alertWindow as IHoldOddsMakerConfig)?.SetOddsMakerSettings(setup.ToMemento());
                _view.CanUndoApply = link.CanUndo;
                _view.AppliedToAlertWindow();
            }
            catch (Exception ex)
            {
                _view.ShowToast("Could not change the alert window: " + ex.Message);
            }
        }

        /// <summary>Puts the alert window back on the strategy it had before the last apply.</summary>
        private void UndoApplyToAlertWindow()
        {
            OmAlertWindowLink link = Link();
            if (link.Gone)
            {
                UnlinkAlertWindow();
                _view.ShowToast("The alert window was closed.");
                return;
            }
            // Undo is turned off before the undo is tried, so a failed undo also leaves the button
            // off.
            _view.CanUndoApply = false;
            if (!link.Undo())
            {
                _view.ShowToast("There is nothing to put back.");
                return;
            }
            _view.ShowToast("The alert window is back on its old strategy.");
        }

        /// <summary>
        /// Opens an alert window on this window's strategy with this window's settings, or brings
        /// forward one that already runs it. The new window is linked when no live link exists.
        /// </summary>
        private void OpenOptimizedAlertWindow()
        {
            string config = _view.AlertConfig;
            if (string.IsNullOrWhiteSpace(config))
            {
                _view.ShowToast("There is no strategy to open yet. Choose one first.");
                return;
            }
            // An alert window already running this strategy is brought forward instead of
            // opening a second copy.
            var existing = AlertWindowRunning(config);
            if (existing != null)
            {
                MsOpenWindows.Show(existing);
                _view.ShowToast("That alert window already runs this strategy. Brought it forward.");
                return;
            }
            var window = new AlertWindowV2(_connectionMaster, config);
            window.SetOddsMakerSettings(_view.Setup.Clone().ToMemento());
            GuiEnvironment.SetWindowOpeningPosition(window, this);
            window.Show();

            // The new window becomes the linked one unless a live alert window is already linked.
            if (_alertWindow == null || ((_alertWindow as Form)?.IsDisposed == true))
            {
                if (_alertWindow != null) _alertWindow.AlertStrategyChanged -= FollowAlertWindow;
                _alertWindow = window;
                _holder = window;
                window.AlertStrategyChanged += FollowAlertWindow;
                _view.CanApplyToAlertWindow = true;
                _view.LinkedAlertWindow = window;
                _view.CanUndoApply = false;
            }
            _view.ShowToast("Opened the alert window on "
                + (string.IsNullOrWhiteSpace(_view.StrategyName) ? "this strategy" : _view.StrategyName) + ".");
        }

        /// <summary>
        /// An alert window running exactly this config, or null — first the linked window, then
        /// the open alert windows.
        /// </summary>
        private Form AlertWindowRunning(string config)
        {
            // The linked window is checked first, then any open alert window with the same config.
            if (_alertWindow as Form is Form linked && !linked.IsDisposed
                && OmAlertWindowLink.Same(_alertWindow.AlertStrategyConfig, config)) return linked;
            return MultiStrategyV2.MsOpenWindows.AllForms().OfType<AlertWindowV2>()
                .FirstOrDefault(w => !w.IsDisposed && OmAlertWindowLink.Same(w.Config, config));
        }

        /// <summary>Saves this window to the cloud.</summary>
        private void KeepInCloud()
        {
            string error = SaveToCloud.DoIt(_connectionMaster.SendManager, this, false);
            if (!string.IsNullOrEmpty(error))
                _view.ShowToast("Saved to the cloud. The link is on your clipboard.");
        }

        /// <summary>
        /// The filters of a strategy that have a min or a max, read from the server, with their
        /// bounds.
        /// </summary>
        private void ReadStrategyFilters(string config, Action<List<OmStrategyFilter>> done)
        {
            try
            {
                var loaded = new ConfigurationWindowManager();
                loaded.LoadFromServer(_connectionMaster, ConfigurationType.AlertWindow, manager =>
                {
                    var found = new List<OmStrategyFilter>();
                    PrepairedStrategy strategy = manager.CurrentSettings;
                    if (strategy != null)
                    {
                        var alertStrategy = new AlertStrategy(strategy);
                        foreach (var filter in alertStrategy.MinFilters.Keys.Concat(alertStrategy.MaxFilters.Keys).Distinct())
                        {
                            var entry = new OmStrategyFilter
                            {
                                Code = filter.InternalCode,
                                Description = string.IsNullOrWhiteSpace(filter.Description)
                                    ? filter.InternalCode : filter.Description
                            };
                            if (alertStrategy.MinFilters.TryGetValue(filter, out string lo) &&
                                ServerFormats.TryParse(lo, out double min)) entry.Min = min;
                            if (alertStrategy.MaxFilters.TryGetValue(filter, out string hi) &&
                                ServerFormats.TryParse(hi, out double max)) entry.Max = max;
                            // Only filters with at least one bound that parses as a number are
                            // kept.
                            if (entry.Min.HasValue || entry.Max.HasValue) found.Add(entry);
                        }
                    }
                    // This posts without an IsDisposed check first, so a window closed during the
                    // read can make BeginInvoke throw on the server's thread.
                    BeginInvoke(new MethodInvoker(() => { if (!IsDisposed) done(found); }));
                }, config);
            }
            catch { done(new List<OmStrategyFilter>()); }
        }

        /// <summary>The window is wide: the two-site layout needs room for the grid beside it.</summary>
        protected override System.Drawing.Size DefaultClientSize { get { return new System.Drawing.Size(1040, 760); } }

        /// <summary>
        /// The smallest size this window can be dragged to while floating. Any layout but Auto
        /// keeps the shared floor; Auto takes the width for a 360-pixel layout and a height of
        /// 400 pixels at the monitor's scale plus the frame.
        /// </summary>
        protected override Size FloatingMinimum
        {
            get
            {
                // The view is null while the base constructor runs, before _view is set, so the
                // shared floor is returned then.
                if (_view == null || _view.Settings.LayoutMode != OmLayoutMode.Auto)
                    return FloatingMinimumSize;
                Size content = FloatingMinimumFor(360);
                // The added height is the frame (window height minus client height, at least 0)
                // plus 400 pixels scaled by DPI. DPI below 96 counts as 96. At 144 DPI: 400*144/96
                // = 600, plus a 39-pixel frame gives 639.
                int chrome = Math.Max(0, Height - ClientSize.Height) +
                    (int)Math.Ceiling(400 * Math.Max(96, DeviceDpi) / 96d);
                return new Size(content.Width, chrome);
            }
        }

        // ----- link channel ------------------------------------------

        /// <summary>The symbol link channel this window is on.</summary>
        protected override string LinkChannel
        {
            get { return _linkChannel; }
            set { _linkChannel = value; }
        }

        protected override string LinkIconPrefix { get { return "OM"; } }

        /// <summary>A beaker for this window's frame tools.</summary>
        protected override System.Windows.Media.Geometry FrameGlyph { get { return ModernIcons.Get("Mc.Icon.Beaker"); } }

        /// <summary>This window draws no link dot.</summary>
        protected override bool ShowsLinkDot { get { return false; } }

        public override global::CyleNia.TIProGUI.WindowIconCache WindowIconCache
        {
            get { return OddsMakerResults.WindowIconCache; }
        }

        /// <summary>The view, for the hosting code.</summary>
        public OddsMakerV2View View
        {
            get { return _view; }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The handler is removed first, so the alert window stops calling into this window as
            // it is disposed.
            if (_alertWindow != null) _alertWindow.AlertStrategyChanged -= FollowAlertWindow;
            StopRun();
            _checkController.Stop();
            // Both runs are stopped before the view is disposed, so their late callbacks find the
            // window disposed and return.
            _view.Dispose();
            base.OnFormClosed(e);
        }

        // ----- caption ---------------------------------------------

        /// <summary>
        /// The caption carries the strategy name; the caption note shows "Quant" in Quant mode.
        /// </summary>
        private void UpdateCaption()
        {
            string name = string.IsNullOrWhiteSpace(_view.StrategyName)
                ? "OddsMaker Quant" : "OddsMaker Quant · " + _view.StrategyName;
            SetOwnName(name);
            SetCaptionNote(_view.Mode == OmMode.Quant ? "Quant" : "");
        }

        /// <summary>Opens the strategy dialog on the current strategy, or on the new-window default.</summary>
        private void ChangeStrategy()
        {
            string initial = string.IsNullOrWhiteSpace(_view.AlertConfig) ? NewWindowDefaultConfig() : _view.AlertConfig;
            OpenStrategyDialog(initial, false);
        }

        /// <summary>
        /// Opens the strategy dialog. With <paramref name="rangeSet"/> the strategy already holds a
        /// new range, so OK is allowed at once.
        /// </summary>
        private void OpenStrategyDialog(string initial, bool rangeSet)
        {
            try
            {
                var wrapper = new ModernConfigWindowWrapper(ConfigurationType.AlertWindow, _connectionMaster)
                {
                    InitialConfig = initial,
                    NotAWindow = true,
                    AllowOkayImmediately = rangeSet,
                    UseCaseName = "OddsMaker2",
                    Palette = ModernThemeService.OwnPalette(_view.Resources),
                    Accent = ModernThemeService.OwnAccent(_view.Resources)
                };
                wrapper.ShowIt();
                if (wrapper.Canceled) return;
                string config = wrapper.Strategy.MakeConfigString();
                // Picking another strategy drops the link to the alert window; a new range does not.
                bool picking = _view.PickingAnother;
                // Only a different strategy picked from the dialog unlinks. A range edit keeps the
                // link, even though the holder is cleared below.
                if (picking && !rangeSet) UnlinkAlertWindow();
                _view.SetStrategy(config, GuiEnvironment.GetWindowName(config));
                LoadFilters(config);
                UpdateCaption();
                _holder = null;
                if (rangeSet) _view.ShowToast("The strategy has the new range. Run the test again to see what it does.");
            }
            catch (Exception ex)
            {
                _view.ShowToast("Could not change the strategy: " + ex.Message);
            }
        }

        /// <summary>
        /// A card's range choice: the strategy is loaded from the server, the range is set on the
        /// filter, and the strategy dialog is opened on the result.
        /// </summary>
        private void UseRange(OmRangeChoice choice)
        {
            // A choice with no filter code does nothing.
            if (choice == null || string.IsNullOrEmpty(choice.Code))
                return;
            string current = string.IsNullOrWhiteSpace(_view.AlertConfig)
                ? NewWindowDefaultConfig() : _view.AlertConfig;
            // A choice with no bound opens the strategy dialog as it stands.
            if (!choice.Min.HasValue && !choice.Max.HasValue)
            {
                OpenStrategyDialog(current, false);
                return;
            }
            try
            {
                var loaded = new ConfigurationWindowManager();
                loaded.LoadFromServer(_connectionMaster, ConfigurationType.AlertWindow, manager =>
                {
                    if (IsDisposed) return;
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        if (IsDisposed) return;
                        string withRange = WithRange(manager, choice);
                        if (withRange == null)
                        {
                            _view.ShowToast(choice.Description
                                + " is not a filter this strategy can take a range for. Open the strategy to add it.");
                            return;
                        }
                        OpenStrategyDialog(withRange, true);
                    }));
                }, current);
            }
            catch (Exception ex)
            {
                _view.ShowToast("Could not set the range: " + ex.Message);
            }
        }

        /// <summary>
        /// A card's check on another file: loads the CSV of another run and replicates the finding
        /// on its trades.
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
                string initial = GuiEnvironment.DataDirectory;
                if (!string.IsNullOrEmpty(initial) && System.IO.Directory.Exists(initial))
                    dialog.InitialDirectory = initial;
                if (dialog.ShowDialog(this) != DialogResult.OK) { _view.ReplicationCancelled(finding); return; }
                path = dialog.FileName;
            }
            var current = _view.Run;
            // The direction comes from the current run's setup when there is one, else from the
            // setup boxes, so the other file is read the same way.
            bool isLong = current != null && current.Setup != null ? current.Setup.Long : _view.Setup.Long;
            var clock = OmCsv.ExchangeClock();
            System.Threading.Tasks.Task.Run(() =>
            {
                OmReplication replication;
                try
                {
                    OmLoadResult loaded = OmCsv.Load(System.IO.File.ReadAllText(path),
                        isLong, true, true, clock);
                    if (loaded.NotAnOddsMakerFile)
                    {
                        replication = new OmReplication { Message = "That is not an OddsMaker results file." };
                    }
                    else
                    {
                        // The cut points are each trade's own move percent from the other file.
                        double[] cuts = loaded.Trades.Select(t => t.MovePercent).ToArray();
                        replication = OmFilterScan.Replicate(loaded.Trades, cuts, loaded.AddedColumns, finding, null);
                    }
                }
                catch (Exception ex)
                {
                    replication = new OmReplication { Message = "That file could not be read: " + ex.Message };
                }
                // The window can close during the load. The second check inside the post covers
                // the gap before BeginInvoke runs.
                if (IsDisposed) return;
                BeginInvoke(new MethodInvoker(() =>
                {
                    if (!IsDisposed) _view.ShowReplication(finding, replication, System.IO.Path.GetFileName(path));
                }));
            });
        }

        /// <summary>
        /// The configuration text of the loaded strategy with <paramref name="choice"/>'s bounds
        /// set on its filter. Null when the strategy or the filter is missing.
        /// </summary>
        private static string WithRange(ConfigurationWindowManager loaded, OmRangeChoice choice)
        {
            PrepairedStrategy s = loaded.CurrentSettings;
            Filter filter = loaded.FindFilter(choice.Code);
            if (s == null || filter == null) return null;
            var alertStrategy = new AlertStrategy(s);
            if (choice.Min.HasValue)
                alertStrategy.MinFilters[filter] = OmOptimize.Format(choice.Min.Value);
            if (choice.Max.HasValue)
                alertStrategy.MaxFilters[filter] = OmOptimize.Format(choice.Max.Value);
            return alertStrategy.MakeConfigString();
        }

        /// <summary>
        /// The default alert window configuration from the NEW_MENU phrases, in the current
        /// culture. Empty when it cannot be read.
        /// </summary>
        private static string NewWindowDefaultConfig()
        {
            try
            {
                return XmlHelper.PropertyForCulture(
                    XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig,
                        "NEW_MENU"), "PHRASES"), "NEW_ALERT_WINDOW_DEFAULT"), "TEXT", "");
            }
            catch { return ""; }
        }

        /// <summary>Chooses the exit alert in the strategy dialog, without columns.</summary>
        private void ChangeExitAlert()
        {
            try
            {
                var wrapper = new ModernConfigWindowWrapper(ConfigurationType.AlertWindow, _connectionMaster)
                {
                    InitialConfig = string.IsNullOrWhiteSpace(_view.Setup.ExitAlertConfig) ? null : _view.Setup.ExitAlertConfig,
                    HideColumns = true,
                    NotAWindow = true,
                    UseCaseName = "OddsMaker2Exit",
                    Palette = ModernThemeService.OwnPalette(_view.Resources),
                    Accent = ModernThemeService.OwnAccent(_view.Resources)
                };
                wrapper.ShowIt();
                if (wrapper.Canceled) return;
                string config = wrapper.Strategy.MakeConfigString();
                _view.SetExitAlert(config, GuiEnvironment.GetWindowName(config));
            }
            catch (Exception ex)
            {
                _view.ShowToast("Could not choose the exit alert: " + ex.Message);
            }
        }

        // ----- filters ---------------------------------------------

        /// <summary>The full list of filters, loaded from the server, for the view.</summary>
        private void LoadFilters(string config)
        {
            try
            {
                var loaded = new ConfigurationWindowManager();
                loaded.LoadFromServer(_connectionMaster, ConfigurationType.AlertWindow, manager =>
                {
                    var choices = manager.FiltersInOrder
                        .Where(f => f != null)
                        .Select(f => new OmFilterChoice { Code = f.InternalCode, Description = f.LongDescription })
                        .ToList();
                    // The list is built before the disposal check; a window closed by then drops
                    // it.
                    if (IsDisposed) return;
                    BeginInvoke(new MethodInvoker(() => { if (!IsDisposed) _view.SetFilters(choices); }));
                }, string.IsNullOrWhiteSpace(config) ? "" : config);
            }
            catch { }
        }

        // ----- the run ---------------------------------------------

        private void StartRun(OmSetup setup, OmMode mode)
        {
            StartRunOn(setup, mode, _view.AlertConfig);
        }

        /// <summary>
        /// A filter search's run: the strategy with the tested ranges added and the removed
        /// filters taken out. If a filter cannot be found the run fails rather than testing
        /// something else.
        /// </summary>
        private void StartRunWithRanges(OmSetup setup, OmMode mode, string baseConfig, List<OmRangeChoice> ranges, List<OmFilterRemoval> removals)
        {
            // With no ranges and no removals the base config is sent unchanged, with no server
            // read.
            if ((ranges == null || ranges.Count == 0) && (removals == null || removals.Count == 0))
            {
                StartRunOn(setup, mode, baseConfig);
                return;
            }
            OmTiming.Begin("run with " + (ranges == null ? 0 : ranges.Count) + " filter ranges, "
                + (removals == null ? 0 : removals.Count) + " removed");
            // A Stop pressed while the strategy is still being read cancels the run.
            int serial = ++_serial;
            WithLoaded(baseConfig, loaded =>
            {
                if (IsDisposed || serial != _serial) return;
                OmTiming.Mark("read the strategy (once, then from memory)");
                AlertStrategy updated = WithRanges(loaded, ranges, removals);
                if (updated == null)
                {
                    _view.ShowRunFailed("A filter the work chose is not one this strategy can take a range for.");
                    return;
                }
                // "All columns" sends every filter as a column as well.
                StartRunOn(setup, mode, updated.MakeConfigString(), setup.Columns == OddsMakerColumnConfiguration.AllColumns ? AllColumns(loaded, updated) : null);
            }, message => _view.ShowRunFailed("Could not add the filter: " + message));
        }

        /// <summary>
        /// The last strategy loaded from the server and the config it was loaded for, reused while
        /// the config stays the same.
        /// </summary>
        private ConfigurationWindowManager _loaded;
        private string _loadedFor;

        private void WithLoaded(string config, Action<ConfigurationWindowManager> then, Action<string> failed)
        {
            // The cache is keyed on the exact config text, so any change to it, even whitespace,
            // reads the strategy from the server again. A hit calls the continuation at once on
            // the calling thread; a miss calls it later through BeginInvoke on the UI thread.
            if (_loaded != null && _loadedFor == config) { then(_loaded); return; }
            try
            {
                var loaded = new ConfigurationWindowManager();
                loaded.LoadFromServer(_connectionMaster, ConfigurationType.AlertWindow, manager =>
                {
                    if (IsDisposed) return;
                    BeginInvoke(new MethodInvoker(() =>
                    {
                        if (IsDisposed) return;
                        // The manager is cached only once it has reached the UI thread, so the
                        // cache fields are read and written on that thread alone.
                        _loaded = manager; _loadedFor = config;
                        then(manager);
                    }));
                }, config);
            }
            catch (Exception ex) { failed?.Invoke(ex.Message); }
        }

        /// <summary>
        /// The strategy's config with every filter, in the loaded order, as a column, leaving out
        /// the ones the CSV does not carry.
        /// </summary>
        private static string AllColumns(ConfigurationWindowManager loaded, PrepairedStrategy strategy)
        {
            if (strategy == null) return null;
            var alertStrategy = new AlertStrategy(strategy);
            alertStrategy.Columns.Clear();
            foreach (Filter add in loaded.FiltersInOrder.ToList())
            {
                // Filters with no null entry and those the CSV leaves out are skipped. The rest
                // keep the loaded order, and the strategy's own columns are cleared first.
                if (add == null || OmCsv.IsLeftOut(add.InternalCode)) continue;
                alertStrategy.Columns.Add(add);
            }
            return alertStrategy.MakeConfigString();
        }

        /// <summary>
        /// The strategy with a search's changes: removed filters are taken out, and ranged filters
        /// get their new bounds. Null when a filter cannot be found.
        /// </summary>
        private static AlertStrategy WithRanges(ConfigurationWindowManager loaded, List<OmRangeChoice> ranges, List<OmFilterRemoval> removals)
        {
            PrepairedStrategy prepaired = loaded.CurrentSettings;
            if (prepaired == null) return null;
            var alertStrategy = new AlertStrategy(prepaired);
            foreach (OmFilterRemoval removal in removals ?? new List<OmFilterRemoval>())
            {
                Filter filter = loaded.FindFilter(removal.Code);
                // One missing filter rejects the whole change, so a search never runs a strategy
                // that differs from the one it chose.
                if (filter == null) return null;
                // A removal takes out only one side, the min or the max. The other bound of the
                // same filter stays.
                if (removal.Min) alertStrategy.MinFilters.Remove(filter); else alertStrategy.MaxFilters.Remove(filter);
            }
            foreach (OmRangeChoice choice in ranges ?? new List<OmRangeChoice>())
            {
                Filter filter = loaded.FindFilter(choice.Code);
                if (filter == null) return null;
                // A choice with only one bound leaves the filter's other bound as it was.
                if (choice.Min.HasValue) alertStrategy.MinFilters[filter] = OmOptimize.Format(choice.Min.Value);
                if (choice.Max.HasValue) alertStrategy.MaxFilters[filter] = OmOptimize.Format(choice.Max.Value);
            }
            return alertStrategy;
        }

        private void StartRunOn(OmSetup setup, OmMode mode, string alertConfig, string allColumnsConfig = null)
        {
            // Timing begun by a search is kept; a plain run begins its own.
            if (!OmTiming.Active)
                OmTiming.Begin((setup.Long ? "long" : "short") + " run, " + setup.TestDays + " days, "
                    + (setup.Columns == OddsMakerColumnConfiguration.AllColumns ? "all columns" : "strategy columns"));
            if (!LayoutManager.OddsMakerAvailable)
            {
                // When the account lacks OddsMaker, the configured marketing text is shown, with a
                // plain fallback.
                string message = XmlHelper.PropertyForCulture(
                    XmlHelper.Node(GuiEnvironment.XmlConfig, "MARKETING_MESSAGE"), "TEXT",
                    "The OddsMaker is not part of this account.");
                _view.ShowToast(message);
                return;
            }
            GuiEnvironment.RecordUseCase("OddsMaker2.Run." + (mode == OmMode.Quant ? "Quant." : "Classic.")
                + (setup.Long ? "Buy" : "Sell"), _connectionMaster.SendManager);

            // The column choice is written to the global setting, so the next new window starts
            // from it.
            GuiEnvironment.OddsMakerColumnConfigType = setup.Columns;
            // The name and config are captured here so that RunFinished labels the result with
            // what was sent, even if the strategy is changed while the run is in flight.
            _runName = _view.StrategyName;
            _runConfig = alertConfig ?? "";
            _view.ShowRunning((setup.Long ? "Buying" : "Shorting") + " "
                + (string.IsNullOrWhiteSpace(_runName) ? "the strategy" : _runName)
                + " over " + setup.TestDays + " days");

            OmSizing sizing = _view.Sizing;
            // An all-columns config already built is sent as it is.
            if (setup.Columns == OddsMakerColumnConfiguration.AllColumns && !string.IsNullOrEmpty(allColumnsConfig))
            {
                Begin(setup, allColumnsConfig, sizing);
                return;
            }
            if (setup.Columns == OddsMakerColumnConfiguration.AllColumns)
            {
                // This serial guards the all-columns read the same way. A Stop or a newer run
                // started during the read makes this run give up instead of sending.
                int serial = ++_serial;
                string startConfig = _runConfig;
                // "All columns": every filter is added as a column, so the CSV carries all of them.
                WithLoaded(startConfig, loaded =>
                {
                    // A stale continuation returns here, before Begin, so the controller never
                    // starts a run that was already cancelled.
                    if (serial != _serial) return;
                    // If the strategy cannot be read into settings, the run falls back to the
                    // strategy's own config, without the extra columns.
                    string strategyAll = AllColumns(loaded, loaded.CurrentSettings) ?? startConfig;
                    OmTiming.Mark("all columns (strategy read once, then from memory)");
                    Begin(setup, strategyAll, sizing);
                },
                message => _view.ShowRunFailed("The test could not be sent: " + message));
                return;
            }
            Begin(setup, _runConfig, sizing);
        }

        private void Begin(OmSetup setup, string config, OmSizing sizing)
        {
            // A continuation can come after the window has closed, so the run is not started then.
            if (IsDisposed) return;
            OmTiming.Mark("ready to send");
            _controller.Start(setup, config, _runName,
                price => sizing.SharesFor(price));
        }

        // ----- double-check targets --------------------------------

        /// <summary>
        /// Double-check: runs the base run's settings again over the given number of days, with
        /// the strategy's own columns and one share a trade, and compares it with that window of
        /// the base run.
        /// </summary>
        private void VerifyWindow(int days)
        {
            OmRunResult base_ = _view.Run;
            OmQuantResult quant = _view.QuantResult;
            OmWindow target = quant == null ? null : quant.WindowOf(days);
            if (base_ == null || base_.Setup == null || target == null || !target.Available) return;
            if (!LayoutManager.OddsMakerAvailable)
            {
                _view.ShowToast("The OddsMaker is not part of this account.");
                return;
            }
            OmSetup setup = base_.Setup.Clone();
            setup.TestDays = days;
            setup.Columns = OddsMakerColumnConfiguration.StrategyColumns;
            // The base run and the window are held until CheckFinished, which compares against
            // them. A new check overwrites them.
            _checkBase = base_;
            _checkWindow = target;
            GuiEnvironment.RecordUseCase("OddsMaker2.VerifyWindow." + days, _connectionMaster.SendManager);
            _view.SliceCheckStarted(days);
            // Every price gets one share, so the check compares trades only and the sizing plays
            // no part in it. The strategy's own columns and the tested days are set on a clone,
            // leaving the base run's setup untouched.
            _checkController.Start(setup, base_.AlertConfig, base_.Name, price => 1);
        }

        private void CheckFinished(OmRunResult real)
        {
            // A check that finishes with no base recorded is ignored.
            if (_checkBase == null || _checkWindow == null) return;
            OmSliceCheck check = OmSliceCheckRunner.Compare(_checkWindow.Days, _checkWindow.From, _checkWindow.To,
                _checkBase.Loaded.RawTrades, real.Loaded.RawTrades);
            SupportUploadLogger.Log("OddsMakerWindowV2 — " + check.Days + "-day window against a real "
                + check.Days + "-day run: " + (check.Identical
                        ? "identical, " + check.RealCount + " trades"
                        : "DIFFERENT, real " + check.RealCount + " / window " + check.SliceCount + ", "
                            + check.OnlyInRealCount + " only in the real run, " + check.OnlyInSliceCount + " only in the window, "
                            + check.ExitPriceDiffers + " at another price")
                    + " (window " + check.From.ToString("yyyy-MM-dd") + " to " + check.To.ToString("yyyy-MM-dd") + ")");
            _view.ShowSliceCheck(check);
        }

        /// <summary>Stops whatever run is in flight and cancels a run still waiting for its strategy.</summary>
        private void StopRun()
        {
            // Raising the serial as well as stopping the controller also cancels a run that has
            // not reached the controller yet because its strategy is still being read.
            _serial++;
            _controller.Stop();
        }

        private void RunFinished(OmRunResult run)
        {
            // The controller's result has no config of its own. It is stamped with the config
            // captured when the run started, not the view's current one, which may have changed
            // during the run.
            run.AlertConfig = _runConfig;
            _view.ShowRun(run);
            OmTiming.Mark("the window's own work");
            OmTiming.End(run.Loaded == null ? "" : run.Loaded.RowsRead + " trades, "
                + run.Loaded.AddedColumns.Count + " columns, "
                + (run.Csv == null ? 0 : run.Csv.Length / 1024) + " KB");
            OmLoadResult loaded = run.Loaded;
            SupportUploadLogger.Log("OddsMakerWindowV2 — run finished: " + loaded.RowsRead + " trades read, "
                + loaded.Overlapping + " overlapping, " + loaded.RowsSkipped + " skipped"
                + (run.Reconciliation.Compared
                        ? (run.Reconciliation.Reconciled ? ", reconciled to the engine" : ", DIFFERS from the engine: " + string.Join(" ", run.Reconciliation.Differences))
                        : "")
                + (loaded.IrregularRows > 0 ? ", " + loaded.IrregularRows + " irregular rows" : ""));
        }

        // ----- toolbar actions -------------------------------------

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
                    case "startsim": StartSim(); break;
                    case "link":
                        BuildLinkChoices(out var linkError, out var linkChoices);
                        _view.ShowLinkPicker(linkError, linkChoices);
                        break;
                    case "dock":
                    {
                        BuildDockChoices(out var dockError, out var dockChoices);
                        _view.ShowDockPicker(dockError, dockChoices);
                        break;
                    }
                    case "duplicate":
                        LayoutManager.Instance().Duplicate(this);
                        break;
                    case "saveas": SaveAs(); break;
                    case "savedefault": SaveAsDefault(); break;
                    case "cloud": KeepInCloud(); break;
                    case "openalert": OpenOptimizedAlertWindow(); break;
                }
            }
            catch (Exception ex)
            {
                // The action key appears in the message as it stands.
                _view.ShowToast("Could not " + action + ": " + ex.Message);
            }
        }

        // ----- running strategy on a simulated account ------------------

        /// <summary>
        /// The sim button: lists the sim accounts, asks for one when a choice is needed, and
        /// starts the tested strategy on it.
        /// </summary>
        private void StartSim()
        {
            if (!CanLaunchSim()) return;
            if (GuiEnvironment.ListSimAccounts == null)
            {
                LaunchSim("");
                return;
            }
            GuiEnvironment.ListSimAccounts(accounts =>
            {
                if (IsDisposed) return;
                if (accounts.Error != null)
                {
                    _view.SimLaunchEnded(new OmSimLaunchResult { Message = accounts.Error });
                    return;
                }
                if (accounts.NeedsChoice)
                {
                    _view.ChooseSimAccount(accounts);
                    return;
                }
                // With no default account, the empty name is passed on.
                LaunchSim(accounts.Default == null ? "" : accounts.Default.Name);
            });
        }

        private void LaunchSim(string accountName)
        {
            if (!CanLaunchSim()) return;
            OmRunResult run = _view.Run;
            // CanLaunchSim has just checked run, so run is not null here.
            OmSimLaunch launch = OmSimLaunch.From(run.AlertConfig, run.Name, run.Setup, _view.Sizing);
            launch.AccountName = accountName ?? "";
            launch.Done = result =>
            {
                if (!IsDisposed) _view.SimLaunchEnded(result);
            };
            GuiEnvironment.StartSimStrategy(launch);
        }

        /// <summary>False, with the reason shown, when nothing has been tested yet.</summary>
        private bool CanLaunchSim()
        {
            OmRunResult run = _view.Run;
            if (run != null && !run.FromFile && run.Setup != null
                && !string.IsNullOrWhiteSpace(run.AlertConfig) && GuiEnvironment.StartSimStrategy != null)
                return true;
            _view.SimLaunchEnded(new OmSimLaunchResult
            {
                Message = "Run a test first: SIM trading starts from what was tested."
            });
            return false;
        }

        /// <summary>A choice from the dock menu.</summary>
        private void OnDockChosen(DockMenuItem item)
        {
            GuiEnvironment.RecordUseCase("OddsMaker2.Dock." + item.Action, _connectionMaster.SendManager);
            try
            {
                ApplyDockChoice(item);
            }
            catch (Exception ex)
            {
                _view.ShowToast("Could not dock: " + ex.Message);
            }
        }

        private void LoadCsv()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Filter = "CSV Files (*.csv)|*.csv|All Files (*.*)|*.*";
                dialog.DefaultExt = "csv";
                dialog.CheckFileExists = true;
                string initial = GuiEnvironment.DataDirectory;
                if (!string.IsNullOrEmpty(initial) && System.IO.Directory.Exists(initial))
                    dialog.InitialDirectory = initial;
                if (dialog.ShowDialog(this) != DialogResult.OK) return;

                // A loaded file is read with the current setup's direction, and with stop and
                // target both used.
                string csv = System.IO.File.ReadAllText(dialog.FileName);
                OmSetup setup = _view.Setup;
                OmLoadResult loaded = OmCsv.Load(csv, setup.Long, true, true, OmCsv.ExchangeClock());
                var run = new OmRunResult
                {
                    Csv = csv,
                    Loaded = loaded,
                    Setup = setup,
                    AlertConfig = _view.AlertConfig,
                    Name = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName),
                    FromFile = true,
                    RanAt = System.IO.File.GetLastWriteTime(dialog.FileName)
                };
                _view.ShowRun(run);
            }
        }

        private void SaveCsv()
        {
            OmRunResult run = _view.Run;
            if (run == null) return;
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSV Files (*.csv)|*.csv";
                dialog.DefaultExt = "csv";
                string initial = LayoutManager.Instance().Directory;
                if (!string.IsNullOrEmpty(initial)) dialog.InitialDirectory = initial;
                // The run name goes through the quoting helper before it becomes the file name.
                dialog.FileName = FileNameMethod.QuoteFileName("oddsmaker_" + run.Name);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                System.IO.File.WriteAllText(dialog.FileName, run.Csv);
                _view.ShowToast("Saved " + System.IO.Path.GetFileName(dialog.FileName));
            }
        }

        /// <summary>Saves the window's last test as a JSON record; a keeper is refused for a FAIL.</summary>
        private void SaveLabResult(bool keeper)
        {
            var json = _view.BuildLabResult(keeper);
            if (json == null) { _view.ShowToast("There is no result to save."); return; }
            OmVerdict verdict = _view.Verdict;
            // A FAIL stops only a keeper; a plain result saves whatever the verdict.
            if (keeper && verdict != null && verdict.BlocksKeeper)
            {
                _view.ShowToast("A FAIL cannot be a keeper.");
                return;
            }
            using (var dialog = new SaveFileDialog())
            {
                dialog.Filter = "OddsMaker results (*.json)|*.json";
                dialog.DefaultExt = "json";
                string DataDir = GuiEnvironment.DataDirectory;
                string folder = string.IsNullOrEmpty(DataDir) ? null
                    : System.IO.Path.Combine(DataDir, "OddsMakerResults");
                try
                {
                    // A folder that cannot be made leaves the dialog's default folder, and the
                    // save goes on.
                    if (folder != null) System.IO.Directory.CreateDirectory(folder);
                    if (folder != null) dialog.InitialDirectory = folder;
                }
                catch { }
                string name = string.IsNullOrWhiteSpace(_view.StrategyName) ? "strategy" : _view.StrategyName;
                dialog.FileName = FileNameMethod.QuoteFileName((keeper ? "keeper_" : "result_") + name + "_"
                    + DateTime.Now.ToString("yyyyMMdd-HHmm"));
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                System.IO.File.WriteAllText(dialog.FileName, OmLabResult.ToText(json));
                _view.ShowToast("Saved " + System.IO.Path.GetFileName(dialog.FileName));
            }
        }

        /// <summary>
        /// Puts the settings onto the holder this window was opened from. A Quant verdict that
        /// needs acknowledging asks first.
        /// </summary>
        private void ApplySettings()
        {
            OmRunResult run = _view.Run;

            if (_holder == null)
            {
                _view.ShowToast("This window was not opened from a strategy window, so there is nothing to apply the settings to.");
                return;
            }
            OmVerdict verdict = _view.Verdict;
            // The acknowledgment is asked for only in Quant mode; Classic mode applies without
            // asking.
            if (verdict != null && verdict.NeedsAcknowledgmentToApply && _view.Mode == OmMode.Quant)
            {
                string reasons = string.Join("\r\n", verdict.Reasons.Select(r => "• " + r.Text));
                var answer = MessageBox.Show(this, "This result is a " + verdict.Word + ".\r\n\r\n" + reasons
                    + "\r\n\r\nApply these settings to the strategy anyway?", "Apply settings",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes) return;
            }
            // The tested settings when there is a result, else the setup boxes.
            OmSetup setup = (run != null && run.Setup != null ? run.Setup : _view.Setup).Clone();
            _holder.SetOddsMakerSettings(setup.ToMemento());
            _view.ShowToast("These settings are now the strategy's own.");
        }

        // ----- saving ----------------------------------------------

        /// <summary>Saves this window alone to a file the user chooses.</summary>
        private void SaveAs()
        {
            LayoutManager layout = LayoutManager.Instance();
            var phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "PHRASES");
            using (var dialog = new SaveFileDialog())
            {
                if (layout.Directory != null) dialog.InitialDirectory = layout.Directory;
                dialog.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(phrases, "WINDOW_FILTER"), "TEXT",
                    "Window files (*.WTI)|*.WTI");
                dialog.DefaultExt = "WTI";
                // The last saved name is offered again; before the first save, the name is built
                // from the strategy.
                dialog.FileName = FileNameMethod.QuoteFileName(_fileNameSaved ?? "OddsMaker " + _view.StrategyName);
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    layout.SaveOne(this, dialog.FileName);
                    _fileNameSaved = System.IO.Path.GetFileName(dialog.FileName);
                    _view.ShowToast("Saved " + _fileNameSaved);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "The window could not be saved: " + ex.Message, "Save as",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>Saves this window as the default new windows start from, in the layouts folder.</summary>
        private void SaveAsDefault()
        {
            LayoutManager layout = LayoutManager.Instance();
            // With no layouts folder, nothing is saved and no message is shown.
            if (layout.Directory == null) return;
            try
            {
                layout.SaveOne(this, System.IO.Path.Combine(layout.Directory, DefaultFileName));
                _view.ShowToast("Saved as the default for new OddsMaker windows v2");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The default could not be saved: " + ex.Message, "Save as default",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// The settings a new window starts from: the saved default file if there is one, then the
        /// setup from the memento when one is given, then the current column choice.
        /// </summary>
        public static OddsMakerV2Settings StartingSettings(
            OddsMakerConfiguration.OddsMakerConfigMemento memento, int maxTestDays)
        {
            var settings = OddsMakerV2Settings.Defaults();
            try
            {
                // A missing layouts directory combines as the bare file name, which is then looked
                // for relative to the working directory.
                string path = System.IO.Path.Combine(LayoutManager.Instance().Directory ?? "",
                    DefaultFileName);
                if (System.IO.File.Exists(path))
                {
                    XmlNode description = LayoutManager.Instance().GetXmlFromFile(path);
                    settings.Load(XmlHelper.Node(description, "WINDOW"), maxTestDays);
                }
            }
            catch { /* the defaults stand */ }

            if (memento != null)
                settings.Setup = OmSetup.FromMemento(memento, maxTestDays, OmSetup.RegularSessionMinutes);
            // The global column choice always overrides the column setting from the file or the
            // memento.
            settings.Setup.Columns = GuiEnvironment.OddsMakerColumnConfigType;
            return settings;
        }

        /// <summary>Opens a new window beside <paramref name="owner"/>.</summary>
        public static OddsMakerWindowV2 Open(
            IConnectionMaster connectionMaster,
            Form owner,
            string alertConfig,
            string name,
            IHoldOddsMakerConfig holder,
            OddsMakerConfiguration.OddsMakerConfigMemento memento)
        {
            GeneralInfo general = GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager);
            int maxTestDays = Math.Max(1, general.GetOddsMakerDays());
            OddsMakerV2Settings settings = StartingSettings(memento, maxTestDays);
            var window = new OddsMakerWindowV2(connectionMaster, settings, alertConfig, name, holder);
            // A window opened on a strategy gets the handshake here. The constructor shows it only
            // when there is no strategy, so either way it appears once.
            if (!string.IsNullOrWhiteSpace(alertConfig)) window._view.ShowHandshake();
            GuiEnvironment.SetWindowOpeningPosition(window, owner);
            window.Show();
            return window;
        }

        // ----- layout --------------------------------------------

        public override void SaveLayout(XmlNode parent)
        {
            XmlNode ownNode = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);
            XmlHelper.SetProperty(ownNode, "CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            XmlHelper.SetProperty(ownNode, "LINK_CHANNEL", _linkChannel);
            if (_view.OwnThemeName != null) XmlHelper.SetProperty(ownNode, "OWN_THEME", _view.OwnThemeName);
            if (_view.OwnAccentName != null) XmlHelper.SetProperty(ownNode, "OWN_ACCENT", _view.OwnAccentName);
            XmlHelper.SetProperty(ownNode, "WINDOW_NAME", _view.StrategyName);
            XmlHelper.SetProperty(ownNode, "ALERT_CONFIG", _view.AlertConfig);
            _view.Settings.Save(ownNode, _view.MaxTestDays);
            OmRunResult run = _view.Run;
            // A run with no CSV saves only the window's settings, so it restores empty.
            if (run != null && !string.IsNullOrEmpty(run.Csv))
            {
                // A large CSV is kept without its added columns.
                string csv = run.Csv.Length >= LargestKeptCsv ? OmCsv.WithoutAddedColumns(run.Csv) : run.Csv;
                XmlHelper.SetProperty(ownNode, "TRADE_CSV", csv);
                XmlHelper.SetProperty(ownNode, "RUN_NAME", run.Name);
                XmlHelper.SetProperty(ownNode, "RUN_CONFIG", run.AlertConfig);
                XmlHelper.SetProperty(ownNode, "RUN_DAYS", run.RunDays);
                XmlHelper.SetProperty(ownNode, "RUN_FROM_FILE", run.FromFile);
                XmlHelper.SetProperty(ownNode, "RUN_AT", run.RanAt.ToString("o"));
                if (run.LastEntryDay.HasValue)
                    XmlHelper.SetProperty(ownNode, "RUN_LAST_ENTRY_DAY", run.LastEntryDay.Value.ToString("yyyy-MM-dd"));
                // The setup that produced these rows, so a restored run reads them the same way.
                if (run.Setup != null) run.Setup.ToMemento().Save(XmlHelper.NewNode(ownNode, "RUN_SETUP"));
            }
        }

        /// <summary>Restores the window's position, docking, own theme and link channel.</summary>
        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition,
            bool dockPanelMode = false, string mainDockPanelName = "",
            string mainDockPanelTitle = "", string dockPanelID = "")
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false,
                dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            _view.SetOwnTheme(XmlHelper.Property(description, "OWN_THEME", (string)null),
                XmlHelper.Property(description, "OWN_ACCENT", (string)null));
            RestoreLinkChannel(description);
        }

        /// <summary>
        /// Restores a saved run so the window shows its trades straight away, without a server
        /// round trip. A save with no TRADE_CSV restores empty.
        /// </summary>
        private void RestoreRun(XmlNode description)
        {
            string csv = XmlHelper.Property(description, "TRADE_CSV", "");
            if (string.IsNullOrEmpty(csv)) return;
            // The setup the rows came from, when it was saved; otherwise the window's own.
            OmSetup setup = _view.Setup;
            XmlNode setupNode = XmlHelper.Node(description, "RUN_SETUP");
            // A RUN_SETUP node counts only if its ODDSMAKER child has attributes. Otherwise the
            // window's own setup is used.
            if (setupNode != null && XmlHelper.Node(setupNode, "ODDSMAKER")?.Attributes?.Count > 0)
            {
                var memento = new OddsMakerConfiguration.OddsMakerConfigMemento();
                memento.Load(setupNode);
                setup = OmSetup.FromMemento(memento, _view.MaxTestDays, OmSetup.RegularSessionMinutes);
            }
            bool useStop = setup.UseStop;
            bool useTarget = setup.UseTarget;
            OmLoadResult loaded = OmCsv.Load(csv, setup.Long, useStop, useTarget, OmCsv.ExchangeClock());
            var run = new OmRunResult
            {
                Csv = csv,
                Loaded = loaded,
                Setup = setup,
                AlertConfig = XmlHelper.Property(description, "RUN_CONFIG", _view.AlertConfig),
                Name = XmlHelper.Property(description, "RUN_NAME", _view.StrategyName),
                FromFile = XmlHelper.Property(description, "RUN_FROM_FILE", false),
                RunDays = XmlHelper.Property(description, "RUN_DAYS", 0),
                RanAt = DateTime.TryParse(XmlHelper.Property(description, "RUN_AT", ""), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out DateTime at) ? at : DateTime.Now,
                LastEntryDay = DateTime.TryParseExact(XmlHelper.Property(description, "RUN_LAST_ENTRY_DAY", ""),
                    "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out DateTime lastEntry) ? lastEntry : (DateTime?)null
            };
            _view.ShowRun(run);
        }

        /// <summary>Registers the rule that rebuilds this window from a saved layout.</summary>
        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE,
                new RestoreLayout((description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID) =>
                {
                    IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster(
                        XmlHelper.Property(description, "CONNECTION", ""));
                    // A layout whose connection can no longer be found restores no window at all.
                    if (connectionMaster == null) return;
                    int maxTestDays = Math.Max(1, GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager).GetOddsMakerDays());
                    var settings = OddsMakerV2Settings.Defaults();
                    // The settings are loaded before the window is built, so the constructor
                    // applies them. The holder is null because a restored window has no link until
                    // RelinkRestored.
                    settings.Load(description, maxTestDays);
                    var window = new OddsMakerWindowV2(connectionMaster, settings,
                        XmlHelper.Property(description, "ALERT_CONFIG", ""),
                        XmlHelper.Property(description, "WINDOW_NAME", ""), null);
                    window.Restore(description, ignorePosition, cascadePosition,
                        dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                    // The saved results are shown as they were, without a new run.
                    try
                    {
                        window.RestoreRun(description);
                    }
                    catch (Exception ex)
                    {
                        SupportUploadLogger.Log("OddsMakerWindowV2 — the results kept in the layout could "
                            + "not be shown: " + ex.Message);
                    }
                    // The flag is consumed here, so only the first window restored after a
                    // main-menu click is repositioned.
                    if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                    {
                        GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                        GuiEnvironment.SetWindowOpeningPosition(window, null);
                    }
                }));
        }
    }
}
