/*
 * Drives a guided walk of coach cards from the main window through up to four parts in a fixed
 * order: an opening card, the Top List, Alerts and Channels. Each part, and each menu or button
 * card inside one, gets its own CoachSequencer; Listen routes that sequencer's Changed, Won,
 * Pressed and Ended events back here. A 40 ms WinForms timer calls Pulse, which polls the windows
 * to move a Step state machine forward, ticks the sequencer in wall-clock time while walking, and
 * redraws the overlay over the current stop's target. Windows are opened through the CoachHost
 * delegates, usually posted with BeginInvoke, and CoachQuietOpen keeps them hidden until a step
 * shows them. Timeouts and failed steps go through End, which disposes everything once and tells
 * the host when the walk stopped before its last card.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.AssistantV2;
using CyleNia.TIProGUI.AssistantV2.Holly;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// The coach's walk from the main window: it opens the windows the cards are about, waits
    /// for each one to be ready, presses what the card asks for, and draws the card over its
    /// target on every tick of a small timer. When a step takes too long the walk gives up and
    /// puts the cards away, leaving the windows the user has as they are.
    /// </summary>
    public sealed class CoachTour : IDisposable
    {
        // How long a step may take before the walk gives up and puts the cards away.
        const double ConfigureTimeout = 10000;
        /// <summary>
        /// How long LoadingStartScreen may wait for the hero or the question. The clock restarts
        /// whenever the step is entered again, which happens after the hero's button is pressed.
        /// </summary>
        const double StartScreenTimeout = 30000;

        // The beat between the start screen showing its hero and pressing its button.
        const double HeroBeat = 1500;

        // The beat before the question starts being typed into the Configure window.
        const double IntroBeat = 800;

        // The beat before the question starts being typed into Holly's window.
        const double AskedBeat = 350;

        // A window of another application in front longer than this hides the cards.
        const double ForegroundGrace = 300;

        /// <summary>
        /// How long PressingCard keeps retrying the press on the picked ready-made card before the
        /// walk ends.
        /// </summary>
        const double PressTimeout = 5000;
        /// <summary>
        /// Serves two waits: WaitingForReview for the review to show, and PressingApply for its
        /// retried press.
        /// </summary>
        const double ReviewTimeout = 6000;
        // The review is read for this long before Apply is pressed.
        const double ReviewBeat = 1800;
        /// <summary>
        /// Applying only waits here. RunConfigure and RunAlerts move on to WaitingForWindow once
        /// the host's open call returns, and this bound ends the walk if that never happens in
        /// time.
        /// </summary>
        const double ApplyTimeout = 8000;
        /// <summary>
        /// Each of these bounds one waiting step, measured from the moment SetStep entered it.
        /// WindowTimeout covers WaitingForWindow, ChannelBarTimeout covers OpeningChannelBar,
        /// AssistantTimeout covers OpeningAssistant, HollyTimeout covers WaitingForHolly, and
        /// RowsTimeout covers OpenTheChart on the Top List. SendTimeout is different: it counts
        /// from the moment the typed question is due to be sent.
        /// </summary>
        const double WindowTimeout = 10000;
        const double ChannelBarTimeout = 10000;
        const double AssistantTimeout = 15000;
        const double SendTimeout = 30000;
        const double HollyTimeout = 60000;
        const double RowsTimeout = 8000;

        // The Alerts list may take longer than the Top List to show its first row.
        const double AlertsRowsTimeout = 15000;
        /// <summary>
        /// When a menu row does not appear in time, the walk does not end. It drops the menu card
        /// and opens the Channel Bar or the Alerts window directly.
        /// </summary>
        const double ChannelMenuTimeout = 4000;
        const double AlertMenuTimeout = 4000;

        // A New menu that closes under its card is opened again after this long, at most
        // MenuReopens times.
        const double MenuReopenAfter = 500;
        /// <summary>
        /// The reopen count is shared by both menu steps and reset when each part begins. After the
        /// third reopen, a menu that closes again stays closed while its card waits.
        /// </summary>
        const int MenuReopens = 3;

        // How long a held window is given to settle before it is shown.
        const int ListSettle = 120;
        const int ConfigureSettle = 200;
        /// <summary>
        /// ChartSettle also delays the closing of the assistant window. With a chart open, that
        /// window closes 700 + 450 = 1150 ms after OpenTheChart; without one, it closes after 700
        /// ms.
        /// </summary>
        const int ChartSettle = 450;

        // How long after the chart opens Holly's window is closed.
        const int HollyGoes = 700;

        // The feed while the coach has the wheel: one alert a second until four rows are up,
        // then it stands still.
        const double CalmRate = 1;
        /// <summary>
        /// CalmRows is the row count that KeepTheFeedCalm waits for before pacing drops to zero.
        /// </summary>
        const int CalmRows = 4;

        /// <summary>
        /// None means the coach has not changed the feed, or has handed it back. Pacing means one
        /// alert a second has been set. Still means the pace is zero. ReleaseTheFeed only touches
        /// the window when the state is not None.
        /// </summary>
        enum FeedCalm { None, Pacing, Still }

        /// <summary>
        /// OnEnded moves through these parts in declaration order. Alerts and Channels are skipped
        /// when the host cannot open their windows.
        /// </summary>
        enum Part { Easy, TopList, Alerts, Channels }

        /// <summary>
        /// The order matters. Show treats every step from Typing through Applying as wanting the
        /// card, and checks the range WaitingForApply to Applying for the curtain. Inserting or
        /// moving a member changes which steps draw the card.
        /// </summary>
        enum Step
        {
            Starting,
            Greeting,
            OpeningConfigure,
            LoadingStartScreen,
            ShowingHero,
            Typing,
            Picking,
            PressingCard,
            WaitingForReview,
            ReadingReview,
            WaitingForApply,
            PressingApply,
            Applying,
            WaitingForWindow,
            Walking,
            OpeningChannelBar,
            OpeningAssistant,
            WaitingForHolly,
            OpeningChart,
            ShowingAssistantButton,
            AskingHolly,
            OpeningChannelMenu,
            ShowingChannelMenu,
            OpeningAlertMenu,
            ShowingAlertMenu
        }

        readonly CoachHost _host;
        /// <summary>
        /// Both flags are fixed at construction and decide in OnEnded whether a finished part hands
        /// over or ends the walk.
        /// </summary>
        readonly bool _alertsFollow;
        readonly bool _channelsFollow;
        readonly CoachOverlay _overlay = new CoachOverlay();
        /// <summary>
        /// The WinForms timer ticks on the UI thread. Every wait is measured against
        /// DateTime.UtcNow rather than tick counts, so a late tick only delays a step and does not
        /// shorten it.
        /// </summary>
        readonly Timer _timer = new Timer { Interval = 40 };
        /// <summary>
        /// This field is replaced at each part and sub-card. The overlay's lambdas read the field
        /// at click time, so Next, Back and Skip always reach the current sequencer.
        /// </summary>
        CoachSequencer _sequencer;
        Part _part = Part.Easy;
        Step _step = Step.Starting;
        /// <summary>
        /// Reset by every SetStep call, including a call back into the same step. Advance measures
        /// each step's wait from this time.
        /// </summary>
        DateTime _stepSince = DateTime.UtcNow;
        /// <summary>
        /// Pulse passes the time since the last tick to the sequencer. Start resets it so the first
        /// tick does not count the time that passed before the walk started.
        /// </summary>
        DateTime _lastPulse = DateTime.UtcNow;
        TopListWindowV2 _topList;
        AlertWindowV2 _alerts;
        /// <summary>
        /// The Top List's bounds, taken in BeginAlerts just before it closes so the Alerts window
        /// can open in the same place. It is null when windows do not float or the list was not in
        /// the normal state.
        /// </summary>
        Rectangle? _listPlace;
        Form _chart;
        CoachConfetti _confetti;
        /// <summary>
        /// The view whose row clicks are being watched, or null. ReconcileRowWatch and UnwatchRows
        /// keep it matched to the single watch that is live.
        /// </summary>
        AlertWindowV2View _watched;
        /// <summary>
        /// The stop action returned by FirstRunFlow.FollowChannels, kept so the subscription can be
        /// undone exactly once.
        /// </summary>
        Action _stopChannels;
        bool _channelBarOpened;
        bool _channelPicked;
        bool _viaHolly;
        bool _buttonCard;
        bool _menuCard;
        /// <summary>
        /// Set only when the coach itself opened a menu, so the close methods never close a menu
        /// the person opened.
        /// </summary>
        bool _menuOpen;
        bool _alertMenuCard;
        bool _alertMenuOpen;
        int _menuReopens;
        /// <summary>
        /// The time the menu row was first seen missing. Null while the row shows.
        /// </summary>
        DateTime? _menuLostAt;
        /// <summary>
        /// The left button's state at the previous tick. NextPressedUnderTheMenu uses it to count
        /// only a press that starts now.
        /// </summary>
        bool _leftWasDown;
        /// <summary>
        /// When the foreground first stopped being this application. Null while it is ours.
        /// </summary>
        DateTime? _foreignSince;
        /// <summary>
        /// Starts as the title asked for. BeginPicking replaces it with the title the start screen
        /// actually reports, and that value is used to press the card and find its bounds.
        /// </summary>
        string _pickName = "Breaking highs";
        AssistantWindowV2 _assistant;
        /// <summary>
        /// A one-shot deadline for closing the assistant window. It is set only in the Top List
        /// part.
        /// </summary>
        DateTime? _hollyGoesAt;
        FeedCalm _feedCalm = FeedCalm.None;

        // The ground plan for the windows the walk opens, read back when a window opens.
        IDictionary<StarterWorkspace.Slot, Rectangle> _slots;

        // The Top List Holly's window reports it built.
        TopListWindowV2 _builtWindow;
        /// <summary>
        /// A single delegate for the static SetupWindowOpened event. The same value is removed
        /// before it is added, so the handler is never attached twice.
        /// </summary>
        readonly Action<Form> _setupOpened;
        /// <summary>
        /// _disposed makes Dispose and End run once. _finished and _ownerClosed both stop End from
        /// calling the host's EndedEarly.
        /// </summary>
        bool _disposed, _finished, _ownerClosed;

        /// <param name="host">The main window and the ways to open the windows the cards are
        /// about and to start the walk again.</param>
        public CoachTour(CoachHost host)
        {
            // Without the owner or OpenTopList, the first part cannot run at all, so construction
            // fails. The other host delegates are optional and only switch parts or cards off.
            if (host == null || host.Owner == null || host.OpenTopList == null)
            {
                throw new ArgumentException("The coach needs the main window and a way to open a Top List.", "host");
            }
            _host = host;
            // The Alerts walk and the Channels walk follow only when the host can open their windows.
            _alertsFollow = host.OpenAlerts != null;
            // Channels depend on Alerts. For example, with OpenAlerts set but ChannelBarBounds
            // null, the Alerts part follows and the walk ends there.
            _channelsFollow = _alertsFollow && host.OpenChannelBar != null && host.ChannelBarBounds != null;
            _sequencer = Listen(new CoachSequencer(CoachScript.EasyCard()));
            _overlay.NextClicked += () => _sequencer.Next();
            _overlay.TargetClicked += OnTargetClicked;
            _overlay.BackClicked += () => _sequencer.Back();
            _overlay.SkipClicked += () => _sequencer.Skip();

            // The Close box puts the cards away the same way the Skip link does.
            _overlay.CloseClicked += () => _sequencer.Skip();
            _overlay.ReplayClicked += OnReplay;
            // The timer is created stopped. Start starts it, and Dispose stops and disposes it.
            _timer.Tick += (s, e) => Pulse();
            _setupOpened = OnSetupWindowOpened;
        }

        /// <summary>
        /// Attaches all four handlers and returns the same sequencer, so every replacement can be
        /// made in one assignment.
        /// </summary>
        CoachSequencer Listen(CoachSequencer sequencer)
        {
            sequencer.Changed += OnSequencerChanged;
            sequencer.Won += OnWon;
            sequencer.Pressed += OnPressed;
            sequencer.Ended += OnEnded;
            return sequencer;
        }
        /// <summary>
        /// True from construction until Dispose, including before Start has been called.
        /// </summary>
        public bool IsRunning { get { return !_disposed; } }

        /// <summary>
        /// Runs only once, from the Starting step. Advance has no case for Greeting, so the opening
        /// card stays up until its sequencer ends and OnEnded begins the Top List part.
        /// </summary>
        public void Start()
        {
            if (_disposed || _step != Step.Starting)
            {
                return;
            }
            _host.Owner.FormClosed += OwnerClosed;
            _lastPulse = DateTime.UtcNow;
            SetStep(Step.Greeting);
            _timer.Start();
        }

        /// <summary>
        /// _disposed is set before any cleanup, so an End reached again during cleanup returns at
        /// once. Windows the walk opened are not closed here: only part handovers and OnReplay
        /// close them, which leaves the user's windows in place when the walk stops.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            try
            {
                _timer.Stop();
                _timer.Dispose();
                _host.Owner.FormClosed -= OwnerClosed;
                // The feed goes back to live before _alerts is left behind, as long as the coach
                // had slowed it.
                ReleaseTheFeed();
                CloseTheChannelMenu();
                CloseTheAlertMenu();
                UnwatchRows();
                StopListeningForHolly();
                StopListeningForChannels();
                CoachQuietOpen.Abandon();
                _overlay.Dispose();
                CloseConfetti();
            }
            catch (Exception ex)
            {
                Log("closing: " + ex.Message);
            }
        }

        // Opens the Top List through the Configure window.
        void RunConfigure()
        {
            if (_disposed)
            {
                return;
            }
            // The hold begins before the host's open call, so the Configure and Top List windows
            // created during that call are caught hidden.
            SetStep(Step.OpeningConfigure);

            TopListWindowV2 listWindow = null;

            // The windows the setup opens stay hidden until the coach shows them.
            CoachQuietOpen.Begin(typeof(ModernConfigWindow), typeof(TopListWindowV2));
            try
            {
                listWindow = _host.OpenTopList();
            }
            catch (Exception ex)
            {
                Log("opening the Top List: " + ex.Message);
            }
            // The walk may have ended while the host's open call was running, for example when a
            // step timed out or the main window closed. In that case nothing more is done.
            if (_disposed)
            {
                return;
            }
            if (listWindow == null)
            {
                End("the Configure window was cancelled or the Top List did not open");
                return;
            }
            _topList = listWindow;
            SetStep(Step.WaitingForWindow);
        }

        // Opens the Alerts window where the Top List stood.
        void RunAlerts()
        {
            if (_disposed)
            {
                return;
            }
            SetStep(Step.OpeningConfigure);

            AlertWindowV2 alerts = null;

            // The chart type is held as well, because OpenTheChart in the Alerts part opens a
            // chart that is shown only after it settles.
            CoachQuietOpen.Begin(typeof(ModernConfigWindow), typeof(AlertWindowV2), typeof(CyleNia.TIProGUI.ChartV2.ChartWindowV2));
            try
            {
                // A null place, meaning no floating Top List was recorded, leaves the position to
                // the host.
                alerts = _host.OpenAlerts(_listPlace);
            }
            catch (Exception ex)
            {
                Log("opening the Alerts window: " + ex.Message);
            }
            if (_disposed)
            {
                return;
            }
            if (alerts == null)
            {
                End("the Configure window was canceled or the Alerts window did not open");
                return;
            }
            _alerts = alerts;
            // Pacing starts as soon as the window exists, before its list shows, so the first rows
            // arrive one a second.
            CalmTheFeed();
            SetStep(Step.WaitingForWindow);
        }

        // Opens Holly's window in its place on the ground plan; her answer builds the Top List.
        void RunAssistant()
        {
            if (_disposed)
            {
                return;
            }
            try
            {
                // The ground plan is worked out from the owner's screen and bounds. PlaceInSlot
                // reads it later for the Top List and the chart, and does nothing while it is
                // null.
                _slots = StarterWorkspace.SideBySide(Screen.FromControl(_host.Owner).WorkingArea, _host.Owner.Bounds);
                _builtWindow = null;
                // The handler is removed and then added, so a second run after a replay still has
                // one subscription. _builtWindow is cleared first so that only a Top List from
                // this answer counts.
                AssistantWindowV2.SetupWindowOpened -= _setupOpened;
                AssistantWindowV2.SetupWindowOpened += _setupOpened;
                // A position is given only to floating windows, and it is shortened to clear the
                // Get started card. Docked windows get null and are placed by the host.
                Rectangle? at = _host.WindowsFloat ? ClearOfTheCard(_slots[StarterWorkspace.Slot.Assistant]) : (Rectangle?)null;
                _assistant = _host.OpenAssistant(at);
            }
            catch (Exception ex)
            {
                Log("opening Holly's window: " + ex.Message);
            }
            if (_disposed)
            {
                return;
            }
            // This check also covers an exception in the block above, since _assistant is then
            // null or has no chat face.
            if (HollyFace() == null)
            {
                // No window, or one without the chat face: there is no box to put the question in.
                End("Holly's window did not open, or wears the plain face");
                return;
            }
            SetStep(Step.OpeningAssistant);
        }

        // Holly's window reports the window her answer built; the first Top List is kept.
        void OnSetupWindowOpened(Form window)
        {
            // Only the first Top List reported is kept. Later windows, and any window that is not
            // a TopListWindowV2, are ignored.
            if (_disposed || _builtWindow != null)
            {
                return;
            }
            TopListWindowV2 listWindow = window as TopListWindowV2;
            if (listWindow != null)
            {
                _builtWindow = listWindow;
            }
        }

        void StopListeningForHolly()
        {
            AssistantWindowV2.SetupWindowOpened -= _setupOpened;
        }

        HollyChatView HollyFace()
        {
            // Returns null for a missing or disposed window, and for a window whose CoachHolly is
            // null.
            return _assistant == null || _assistant.IsDisposed ? null : _assistant.CoachHolly;
        }

        bool HollyIsBuilding()
        {
            // These predicates feed Show's decision on whether the card is wanted. Each requires
            // both its flag and its own step, so a flag left set in another step draws nothing.
            return _viaHolly
                && _part == Part.TopList
                && _step == Step.WaitingForHolly;
        }

        bool ButtonCardIsUp()
        {
            // OpeningAssistant is included so the button card stays up while the assistant window
            // is being opened after the press.
            return _buttonCard
                && (_step == Step.ShowingAssistantButton || _step == Step.OpeningAssistant);
        }

        bool MenuCardIsUp()
        {
            return _menuCard && _step == Step.ShowingChannelMenu;
        }

        bool AlertMenuCardIsUp()
        {
            return _alertMenuCard && _step == Step.ShowingAlertMenu;
        }

        // True when the toolbar's AI Assistant button is on screen with an area.
        bool AssistantButtonShows()
        {
            try
            {
                Rectangle? at = _host.AssistantButtonBounds != null ? _host.AssistantButtonBounds() : null;
                // A zero width or height counts as the button not being there, so BeginTopList
                // falls back to opening the assistant directly.
                return at != null && at.Value.Width > 0 && at.Value.Height > 0;
            }
            catch (Exception ex)
            {
                Log("looking for the toolbar's AI Assistant button: " + ex.Message);
                return false;
            }
        }

        // Puts a floating, normal window in its slot of the ground plan; other windows keep
        // their place.
        void PlaceInSlot(Form window, StarterWorkspace.Slot slot)
        {
            try
            {
                // Only normal-state floating windows are moved, and only once RunAssistant has
                // computed the plan. A maximized, minimized or handle-less window keeps its place.
                if (!_host.WindowsFloat || _slots == null
                    || window == null || window.IsDisposed || !window.IsHandleCreated
                    || window.WindowState != FormWindowState.Normal)
                {
                    return;
                }
                window.Bounds = _slots[slot];
            }
            catch (Exception ex)
            {
                Log("placing a window: " + ex.Message);
            }
        }

        // Shortens a place so it ends above the Get started card when the two overlap, as long
        // as what is left is not smaller than the plan's minimum.
        static Rectangle ClearOfTheCard(Rectangle place)
        {
            try
            {
                // CoachScreen.Of gives the card's place on screen, or null when there is no card.
                Rectangle? card = CoachScreen.Of((System.Windows.FrameworkElement)GetStartedCard.Current);
                if (card == null || !card.Value.IntersectsWith(place))
                {
                    return place;
                }
                // The place is cut 8 px above the card's top. For example, with the place at Top
                // 100 and Height 700 and the card's top at 600, the new bottom is 592 and the
                // height 492, but only if 492 is at least Minimum.Height.
                int bottom = card.Value.Top - 8;
                return bottom - place.Top >= StarterWorkspace.Minimum.Height
                    ? new Rectangle(place.Left, place.Top, place.Width, bottom - place.Top)
                    : place;
            }
            catch (Exception ex)
            {
                Log("making room for the Get started card: " + ex.Message);
                return place;
            }
        }

        // The visible Configure window, if any.
        static ModernConfigWindow Configure()
        {
            // Returns the first visible, undisposed Configure window in Application.OpenForms
            // order, or null once it closes or while it is still hidden.
            foreach (Form form in Application.OpenForms)
            {
                ModernConfigWindow win = form as ModernConfigWindow;
                if (win != null && !win.IsDisposed && win.Visible)
                {
                    return win;
                }
            }
            return null;
        }

        static ModernConfigView ConfigureView()
        {
            ModernConfigWindow con = Configure();
            return con != null ? con.CoachView : null;
        }

        AlertWindowV2View TopListView()
        {
            return _topList != null && !_topList.IsDisposed ? _topList.CoachView : null;
        }

        AlertWindowV2View AlertsView()
        {
            return _alerts != null && !_alerts.IsDisposed ? _alerts.CoachView : null;
        }

        Form CurrentWindow()
        {
            // Every part except Alerts uses the Top List, including Easy and Channels. Both
            // methods therefore agree on which window is current.
            return _part != Part.Alerts ? (Form)_topList : _alerts;
        }

        AlertWindowV2View CurrentView()
        {
            return _part != Part.Alerts ? TopListView() : AlertsView();
        }

        void SetStep(Step step)
        {
            // The overlay's stats are written for the step being left, before the step and its
            // clock change.
            LogOverlay("during " + _step);
            _step = step;
            _stepSince = DateTime.UtcNow;
        }

        void LogOverlay(String when)
        {
            try
            {
                Log("overlay " + when + ": " + _overlay.TakeStats());
            }
            catch (Exception)
            {
                // A trace has nowhere to write to.
            }
        }

        // The tick: the step is advanced, the walk is paced in wall-clock time, and the card
        // is drawn where its step says it is.
        void Pulse()
        {
            if (_disposed)
            {
                return;
            }
            try
            {
                DateTime now = DateTime.UtcNow;
                // The elapsed time is taken even when the step is not Walking. Because _lastPulse
                // updates every tick, the sequencer never receives time that passed in other
                // steps.
                TimeSpan since = now - _lastPulse;
                _lastPulse = now;
                Advance();
                // Advance and Tick can each reach End, so the walk is checked after both before
                // anything else touches windows.
                if (_disposed)
                {
                    return;
                }
                if (_step == Step.Walking)
                {
                    _sequencer.Tick(since);
                }
                if (_disposed)
                {
                    return;
                }
                // These run every tick in this order: the assistant window closes, the feed is
                // paced, the row watch is matched to the current gate, and then the card is drawn.
                CloseHollyWhenDue();
                KeepTheFeedCalm();
                ReconcileRowWatch();
                Show();
            }
            catch (Exception ex)
            {
                // A crash in the timer should not leave cards floating forever.
                End("an error: " + ex);
            }
        }

        void Advance()
        {
            // Every case polls on each tick and either moves to another step, ends the walk, or
            // waits. The elapsed time is per step because SetStep resets _stepSince.
            double inStep = (DateTime.UtcNow - _stepSince).TotalMilliseconds;
            switch (_step)
            {
                case Step.OpeningConfigure:
                    // Only a visible Configure window counts, so a window still held hidden keeps
                    // this step waiting until the timeout.
                    if (Configure() != null)
                    {
                        SetStep(Step.LoadingStartScreen);
                    }
                    else if (inStep > ConfigureTimeout)
                    {
                        End("the Configure window did not come up");
                    }
                    break;
                case Step.LoadingStartScreen:
                {
                    ModernConfigView view = ConfigureView();
                    if (view == null)
                    {
                        End("the Configure window went away");
                        break;
                    }
                    var shows = view.CoachStartScreenShows();

                    // A Configure window still held hidden is shown first; the start screen is
                    // read again on the next tick.
                    if ((shows == StartScreenShows.Hero || shows == StartScreenShows.Question)
                        && CoachQuietOpen.IsHeld(Configure()))
                    {
                        CoachQuietOpen.Show(Configure(), ConfigureSettle);
                        break;
                    }
                    switch (shows)
                    {
                        case StartScreenShows.Hero:
                            SetStep(Step.ShowingHero);
                            break;
                        case StartScreenShows.Question:
                            // The Alerts part waits for the person to pick a ready-made card. The
                            // Top List part types a question.
                            if (_part == Part.Alerts)
                            {
                                BeginPicking(view);
                            }
                            else
                            {
                                SetStep(Step.Typing);
                            }
                            break;
                        default:
                            if (inStep > StartScreenTimeout)
                            {
                                End("the start screen did not come up");
                            }
                            break;
                    }
                    break;
                }
                case Step.ShowingHero:
                {
                    ModernConfigView view = ConfigureView();
                    if (view == null)
                    {
                        End("the Configure window went away");
                        break;
                    }
                    // The hero waits HeroBeat and then keeps trying the press. For example, if the
                    // first try fails at 1500 ms, it retries every tick until 6500 ms has passed
                    // and then ends the walk.
                    if (inStep < HeroBeat)
                    {
                        break;
                    }
                    if (view.CoachPressHero())
                    {
                        SetStep(Step.LoadingStartScreen);
                    }
                    else if (inStep > HeroBeat + 5000)
                    {
                        End("the hero's button could not be pressed");
                    }
                    break;
                }
                case Step.AskingHolly:
                    if (HollyFace() == null)
                    {
                        End("Holly's window went away");
                    }
                    break;
                case Step.OpeningAssistant:
                    // _assistant stays null until the posted RunAssistant has run, so the first
                    // ticks only wait. A missing chat face is different: it ends the walk at once.
                    if (_assistant == null)
                    {
                        if (inStep > AssistantTimeout)
                        {
                            End("Holly's window did not open");
                        }
                        break;
                    }
                    HollyChatView face = HollyFace();
                    if (face == null)
                    {
                        End("Holly's window went away");
                        break;
                    }
                    if (face.CoachInputBounds() != null)
                    {
                        BeginTyping();
                    }
                    else if (inStep > AssistantTimeout)
                    {
                        End("Holly's window did not show her question");
                    }
                    break;
                case Step.WaitingForHolly:
                    WaitForHolly(inStep);
                    break;
                case Step.OpeningChart:
                    OpenTheChart(inStep);
                    break;
                case Step.Typing:
                {
                    // With the assistant window, the typing goes to its box instead of the
                    // Configure window.
                    if (_viaHolly && _part == Part.TopList)
                    {
                        TypeToHolly(inStep);
                        break;
                    }
                    ModernConfigView view = ConfigureView();
                    if (view == null)
                    {
                        End("the Configure window went away");
                        break;
                    }
                    string full = "Stocks up the most over the last 60 minutes";
                    // inType counts from the end of the intro beat. The typed prefix is recomputed
                    // from elapsed time on each tick, so the pace does not depend on how often the
                    // timer ticks.
                    double inType = inStep - IntroBeat;
                    string line = full.Substring(0, CoachTyping.LettersAfter(full, 55, inType));
                    if (!view.CoachSay(line))
                    {
                        End("the question went away");
                        break;
                    }

                    // The press comes once the whole question is typed and read.
                    if (inType >= CoachTyping.PressAt(full, 55, 900))
                    {
                        // Unlike the hero's button, Do it gets a single try. A failed press ends
                        // the walk straight away.
                        if (view.CoachPressDoIt())
                        {
                            SetStep(Step.WaitingForReview);
                        }
                        else
                        {
                            End("the Do it button could not be pressed");
                        }
                    }
                    break;
                }
                case Step.Picking:
                {
                    ModernConfigView view = ConfigureView();
                    if (view == null)
                    {
                        End("the Configure window went away");
                        break;
                    }
                    // Picking is left through OnPressed on the picked-card card, which moves to
                    // PressingCard. Here the step only guards against the question screen going
                    // away.
                    if (view.CoachStartScreenShows() != StartScreenShows.Question)
                    {
                        End("the start screen went away");
                    }
                    break;
                }
                case Step.PressingCard:
                {
                    ModernConfigView view = ConfigureView();
                    if (view == null)
                    {
                        End("the Configure window went away");
                        break;
                    }
                    if (view.CoachPressCard(_pickName))
                    {
                        SetStep(Step.WaitingForReview);
                    }
                    else if (inStep > PressTimeout)
                    {
                        End("the card could not be pressed");
                    }
                    break;
                }
                case Step.WaitingForReview:
                {
                    ModernConfigView view = ConfigureView();
                    if (view == null)
                    {
                        End("the Configure window went away");
                        break;
                    }
                    if (view.CoachReviewShows())
                    {
                        // In the Alerts part the person presses Apply. In the Top List part the
                        // coach reads the review and presses Apply itself.
                        if (_part == Part.Alerts)
                        {
                            WaitForApply();
                        }
                        else
                        {
                            SetStep(Step.ReadingReview);
                        }
                    }
                    else if (inStep > ReviewTimeout)
                    {
                        // Left to the person, never undone on a guess.
                        End("the setup was not read into the review; the Configure window is left as it is");
                    }
                    break;
                }
                case Step.ReadingReview:
                {
                    ModernConfigView view = ConfigureView();
                    if (view == null)
                    {
                        End("the Configure window went away");
                        break;
                    }

                    // The review is read for a beat before Apply is pressed.
                    if (inStep < ReviewBeat)
                    {
                        break;
                    }
                    if (view.CoachPressApply())
                    {
                        SetStep(Step.Applying);
                    }
                    else if (inStep > ReviewBeat + 6000)
                    {
                        End("Apply could not be pressed");
                    }
                    break;
                }
                // This step has no timeout. It is left either through OnPressed, which moves to
                // PressingApply, or through the Configure window closing.
                case Step.WaitingForApply:
                    if (ConfigureView() == null)
                    {
                        // The Configure window closed while the card waited: taken as the
                        // person's own press on Apply.
                        Log("the Configure window closed under the card about Apply changes: taken as the person's click");
                        SetStep(Step.Applying);
                    }
                    break;
                case Step.PressingApply:
                {
                    ModernConfigView view = ConfigureView();
                    if (view == null)
                    {
                        // The Configure window going away is the press.
                        SetStep(Step.Applying);
                        break;
                    }
                    if (view.CoachPressApply())
                    {
                        SetStep(Step.Applying);
                    }
                    else if (inStep > ReviewTimeout)
                    {
                        End("Apply could not be pressed");
                    }
                    break;
                }
                case Step.Applying:
                    if (inStep > ApplyTimeout)
                    {
                        End("the Configure window did not close");
                    }
                    break;
                case Step.WaitingForWindow:
                {
                    AlertWindowV2View view = CurrentView();
                    Form window = CurrentWindow();
                    if (view == null || window == null)
                    {
                        End("the window went away");
                        break;
                    }

                    // The window must be visible and report list bounds. A held window reports
                    // visible only after CoachQuietOpen.Show, so the first branch shows it and
                    // waits for the next tick.
                    if (window.Visible && view.CoachListBounds() != null)
                    {
                        // A window still held hidden is shown first; the walk goes on next tick.
                        if (CoachQuietOpen.IsHeld(window))
                        {
                            CoachQuietOpen.Show(window, ListSettle);
                        }
                        else if (_viaHolly && _part == Part.TopList)
                        {
                            SetStep(Step.OpeningChart);
                        }
                        else if (_part == Part.Alerts && _host.OpenChart != null)
                        {
                            SetStep(Step.OpeningChart);
                        }
                        else
                        {
                            // When no chart step follows, the walk starts here and the hidden-open
                            // hold ends.
                            SetStep(Step.Walking);
                            _sequencer.Proceed();
                            CoachQuietOpen.Stop();
                        }
                    }
                    else if (inStep > WindowTimeout)
                    {
                        End("the window did not show its list");
                    }
                    break;
                }
                case Step.Walking:
                    if (_part == Part.Channels)
                    {
                        // _channelPicked is set by OnChannelPicked and used up here, so the gate
                        // is met on a timer tick. The Channels part has no list view to watch for
                        // closing.
                        if (_channelPicked)
                        {
                            _channelPicked = false;
                            _sequencer.MeetGate();
                        }
                    }
                    else if (CurrentView() == null)
                    {
                        End("the window was closed");
                    }
                    break;
                case Step.OpeningChannelBar:
                {
                    // The flag is true only once RunChannelBar's open call has returned without
                    // throwing. After that, the Alerts part's chart and Alerts window are closed.
                    if (_channelBarOpened && ChannelBarShows())
                    {
                        CloseWindow(_chart);
                        _chart = null;
                        CloseWindow(_alerts);
                        _alerts = null;

                        // From the menu card, the walk goes on with the bar's own cards.
                        if (_menuCard)
                        {
                            _menuCard = false;
                            _sequencer = Listen(new CoachSequencer(CoachScript.ChannelsWalk()));
                        }
                        SetStep(Step.Walking);
                    }
                    else if (inStep > ChannelBarTimeout)
                    {
                        End("the Channel Bar did not come up; the windows are left as they are");
                    }
                    break;
                }
                case Step.OpeningChannelMenu:
                {
                    if (ChannelMenuRowShows())
                    {
                        // The button state is taken on entry, so a press already held when the
                        // menu opens is not counted as a new press on Next.
                        _leftWasDown = LeftButtonIsDown();
                        SetStep(Step.ShowingChannelMenu);
                    }
                    else if (inStep > ChannelMenuTimeout)
                    {
                        GoToTheChannelBar("the New menu showed no Docked Channel Bar row");
                    }
                    break;
                }
                case Step.ShowingChannelMenu:
                {
                    // A menu that closes under its card is opened again, a few times at most.
                    if (NextPressedUnderTheMenu())
                    {
                        // The press was taken as Next.
                    }
                    else if (ChannelMenuRowShows())
                    {
                        _menuLostAt = null;
                    }
                    else if (_menuLostAt == null)
                    {
                        _menuLostAt = DateTime.UtcNow;
                    }
                    else if ((DateTime.UtcNow - _menuLostAt.Value).TotalMilliseconds
                        >= MenuReopenAfter && _menuReopens < MenuReopens)
                    {
                        _menuLostAt = null;
                        _menuReopens++;
                        Log("the New menu closed under its card: opened again ("
                            + _menuReopens + " of " + MenuReopens + ")");
                        OpenTheChannelMenu();
                    }
                    break;
                }
                case Step.OpeningAlertMenu:
                {
                    if (AlertMenuRowShows())
                    {
                        _leftWasDown = LeftButtonIsDown();
                        SetStep(Step.ShowingAlertMenu);
                    }
                    else if (inStep > AlertMenuTimeout)
                    {
                        GoToTheAlertsWindow("the New menu showed no Alert Window row");
                    }
                    break;
                }
                case Step.ShowingAlertMenu:
                {
                    // The same test and re-tries as the channel-bar menu's step above.
                    if (NextPressedUnderTheMenu())
                    {
                        // The press was taken as Next.
                    }
                    else if (AlertMenuRowShows())
                    {
                        _menuLostAt = null;
                    }
                    else if (_menuLostAt == null)
                    {
                        _menuLostAt = DateTime.UtcNow;
                    }
                    else if ((DateTime.UtcNow - _menuLostAt.Value).TotalMilliseconds
                        >= MenuReopenAfter && _menuReopens < MenuReopens)
                    {
                        _menuLostAt = null;
                        _menuReopens++;
                        Log("the New menu closed under its card: opened again ("
                            + _menuReopens + " of " + MenuReopens + ")");
                        OpenTheAlertMenu();
                    }
                    break;
                }
            }
        }

        // Holly's question box is up: the button card hands over to the Top List walk.
        void BeginTyping()
        {
            // After the button card, the Top List walk's sequencer starts here. Without the button
            // card, BeginTopList already created it. AskingHolly then waits for the person's press
            // on the input card, which OnPressed turns into Typing.
            if (_buttonCard)
            {
                _buttonCard = false;
                _sequencer = Listen(new CoachSequencer(CoachScript.TopListWalk(_alertsFollow, _host.WindowsFloat, _viaHolly)));
            }
            SetStep(Step.AskingHolly);
        }

        // Types the question into Holly's box at reading pace, then presses Send.
        void TypeToHolly(double inStep)
        {
            HollyChatView face = HollyFace();
            if (face == null)
            {
                End("Holly's window went away");
                return;
            }
            string full = "Show me the biggest gainers and a chart";
            double inType = inStep - AskedBeat;
            string line = full.Substring(0, CoachTyping.LettersAfter(full, 55, inType));
            if (!face.CoachSay(line))
            {
                End("Holly's question went away");
                return;
            }
            double at = CoachTyping.PressAt(full, 55, 900);
            if (inType < at)
            {
                return;
            }

            // The windows her answer opens stay hidden until the coach shows them.
            CoachQuietOpen.Begin(typeof(TopListWindowV2), typeof(CyleNia.TIProGUI.ChartV2.ChartWindowV2));

            if (face.CoachSend())
            {
                SetStep(Step.WaitingForHolly);
            }
            else if (inType > at + SendTimeout)
            {
                End("Holly could not be asked: she stayed busy");
            }
        }

        // Waits for the Top List Holly's answer builds, and puts it in its slot.
        void WaitForHolly(double inStep)
        {
            // _builtWindow comes from OnSetupWindowOpened, and the first Top List the answer built
            // wins.
            TopListWindowV2 built = _builtWindow;
            if (built != null && !built.IsDisposed)
            {
                _topList = built;
                PlaceInSlot(built, StarterWorkspace.Slot.TopList);
                SetStep(Step.WaitingForWindow);
            }
            else if (HollyFace() == null)
            {
                End("Holly's window was closed before she answered");
            }
            else if (inStep > HollyTimeout)
            {
                End("Holly did not open a Top List; her window is left as it is");
            }
        }

        // Charts the first symbol the list shows, waiting a while for a first row; the walk
        // goes on with or without a chart.
        void OpenTheChart(double inStep)
        {
            bool alerts = _part == Part.Alerts;
            AlertWindowV2View view = alerts ? AlertsView() : TopListView();
            Form win = alerts ? (Form)_alerts : _topList;
            if (view == null)
            {
                End(alerts ? "the Alerts window went away" : "the Top List went away");
                return;
            }
            string symbol = view.CoachFirstSymbol();

            // The wait for a first symbol is longer for Alerts: 15000 ms instead of 8000. After
            // that, the walk goes on with no chart.
            if (symbol == null && inStep < (alerts ? AlertsRowsTimeout : RowsTimeout))
            {
                // Nothing to chart yet: the wait continues.
                return;
            }
            if (symbol != null && _host.OpenChart != null)
            {
                try
                {
                    _chart = _host.OpenChart(symbol, win);
                    PlaceInSlot(_chart, StarterWorkspace.Slot.Chart);
                    CoachQuietOpen.Show(_chart, ChartSettle);
                }
                catch (Exception ex)
                {
                    Log("opening the chart: " + ex.Message);
                }
            }
            else
            {
                Log(alerts ? "the Alerts window showed no alert to chart" : "the Top List showed no stock to chart");
            }

            // The hold ends whether or not a chart opened, so later windows open normally.
            CoachQuietOpen.Stop();
            if (_disposed)
            {
                return;
            }
            // Only the Top List part has an assistant window to close. The delay is longer when a
            // chart is still settling.
            if (!alerts)
            {
                _hollyGoesAt = DateTime.UtcNow.AddMilliseconds(
                    HollyGoes + (_chart != null && !_chart.IsDisposed ? ChartSettle : 0));
            }
            SetStep(Step.Walking);
            _sequencer.Proceed();
        }

        // Closes Holly's window once its time is up; one already closed is left alone.
        void CloseHollyWhenDue()
        {
            if (_hollyGoesAt == null || DateTime.UtcNow < _hollyGoesAt.Value)
            {
                return;
            }
            _hollyGoesAt = null;
            Form window = _assistant;
            // The field is cleared before closing, so HollyFace and HollysWindow see no window
            // from now on, and the deadline fires only once.
            _assistant = null;
            if (window == null || window.IsDisposed)
            {
                return;
            }
            CloseWindow(window);
            Log("Holly's window was closed: the list and the chart are out");
        }

        // Picks the ready-made alert the Alerts walk is about and starts its cards.
        void BeginPicking(ModernConfigView view)
        {
            // The start screen reports the title it actually has for the requested card, or null
            // when it has none. That title is then used by the later press and bounds lookups.
            string pick = view.CoachPickTitle("Breaking highs");
            if (pick == null)
            {
                End("the start screen has no ready-made alert to pick; the Configure window is left as it is");
                return;
            }
            _pickName = pick;
            // The menu card is over, so its flag no longer applies to OnPressed or TakeAlertRow.
            _alertMenuCard = false;
            _sequencer = Listen(new CoachSequencer(CoachScript.AlertsWalk(pick, _channelsFollow)));
            SetStep(Step.Picking);
        }

        // The card points at Apply changes and waits for the person's press.
        void WaitForApply()
        {
            Log("\"Your setup\" shows: the card rings Apply changes and waits for the person");
            SetStep(Step.WaitingForApply);
            _sequencer.Proceed();
        }

        // Draws the card over its target, or hides it while it is not wanted or another
        // application has been in front for longer than the grace.
        void Show()
        {
            if (_disposed || _sequencer.IsEnded)
            {
                return;
            }
            // The card is wanted during Greeting, from Typing through Applying, while walking,
            // while asking, and while one of the conditional cards is up. Other steps are the gaps
            // between cards.
            bool wanted = _step == Step.Greeting
                || (_step >= Step.Typing && _step <= Step.Applying)
                || _step == Step.Walking
                || _step == Step.AskingHolly
                || HollyIsBuilding()
                || ButtonCardIsUp()
                || MenuCardIsUp()
                || AlertMenuCardIsUp();
            bool ours = CoachScreen.ForegroundIsOurs();
            if (ours)
            {
                _foreignSince = null;
            }
            else if (_foreignSince == null)
            {
                _foreignSince = DateTime.UtcNow;
                Log("a window of another application is in front: " + CoachScreen.ForegroundWho());
            }
            // For example, if another application comes in front at t, the card is hidden only
            // after t+300 ms. Until then it is neither hidden nor redrawn, because of the return
            // below.
            bool foreign = !ours && (DateTime.UtcNow - _foreignSince.Value).TotalMilliseconds > ForegroundGrace;
            if (!wanted || foreign)
            {
                // In a gap between cards with the dimming already up, the curtain stays with a
                // hole over the window being prepared. This avoids flashing the dim off and on.
                if (!foreign && _overlay.IsDimming)
                {
                    _overlay.Curtain(BridgeHole());
                    return;
                }
                _overlay.Hide();
                return;
            }
            if (!ours)
            {
                return;
            }
            CoachStop stop = _sequencer.Current;
            Rectangle? target = TargetFor(stop);
            // While Apply is being waited for or pressed and the Configure window has gone, the
            // screen stays dimmed with no hole. It does not jump to another target.
            if (target == null && _step >= Step.WaitingForApply && _step <= Step.Applying && _overlay.IsDimming)
            {
                _overlay.Curtain(Rectangle.Empty);
                return;
            }
            // The card goes on the target's screen, or on the owner's screen when the target
            // cannot be found. Within clips the hole to that screen.
            Screen screen = target != null ? Screen.FromRectangle(target.Value) : Screen.FromControl(_host.Owner);
            Rectangle? hole = CoachScreen.Within(target, screen.Bounds);
            bool shields = CoachScript.Shields(stop);
            _overlay.TargetIsButton = CoachScript.ClicksAsNext(stop) && !_sequencer.IsBusy;
            // The toolbar strip is passed only when there is no hole.
            Rectangle toolbar = hole != null ? Rectangle.Empty : ToolbarStrip(screen.WorkingArea);
            Rectangle keepClear = KeepClearFor(stop);
            Rectangle room = RoomFor(stop, screen.WorkingArea);
            _overlay.Show(_sequencer.Frame(), hole ?? Rectangle.Empty, room, stop.Side, hole != null, shields, toolbar, keepClear);
        }

        // The place of the Top List's help card, which the card about its help button keeps clear of.
        Rectangle KeepClearFor(CoachStop stop)
        {
            if (stop.Target != CoachTarget.TopListHelpButton)
            {
                return Rectangle.Empty;
            }
            try
            {
                // Empty whenever the card is not about the help button, or when the Top List or
                // its frame is missing.
                Rectangle? at = _topList != null && !_topList.IsDisposed && _topList.Frame != null
                    ? _topList.Frame.HelpCardScreenBounds()
                    : null;
                return at ?? Rectangle.Empty;
            }
            catch (Exception ex)
            {
                Log("looking for the place of the ? card: " + ex.Message);
                return Rectangle.Empty;
            }
        }

        // Holly's window while her answer is being built and charted; empty otherwise.
        Rectangle HollysWindow()
        {
            if (!_viaHolly || _part != Part.TopList)
            {
                return Rectangle.Empty;
            }
            // The whole assistant window is the target only from the question being sent until the
            // chart step. Outside that range, its input box is used instead.
            if (_step != Step.WaitingForHolly && _step != Step.WaitingForWindow && _step != Step.OpeningChart)
            {
                return Rectangle.Empty;
            }
            Form window = _assistant;
            if (window == null || window.IsDisposed)
            {
                return Rectangle.Empty;
            }
            Rectangle? at = CoachScreen.Of(window);
            return at != null ? at.Value : Rectangle.Empty;
        }

        Rectangle HoleAround(Rectangle target)
        {
            if (!CoachScreen.HasArea(target))
            {
                return Rectangle.Empty;
            }
            // The 5 px margin scales with the owner's DPI. At 120 DPI it is 5 × 1.25 = 6.25,
            // rounded to 6. An empty target gives no hole.
            int margin = (int)Math.Round(5d * (_host.Owner.DeviceDpi / 96d));
            return Rectangle.Inflate(target, margin, margin);
        }

        // The main window when it is a toolbar strip on the work area; empty otherwise.
        Rectangle ToolbarStrip(Rectangle work)
        {
            try
            {
                Rectangle owner = _host.Owner.Bounds;
                return StarterWorkspace.IsToolbarStrip(work, owner) ? owner : Rectangle.Empty;
            }
            catch (Exception ex)
            {
                Log("looking for the toolbar: " + ex.Message);
                return Rectangle.Empty;
            }
        }

        // The room the card may use: below the toolbar for the Alert Window row's card.
        Rectangle RoomFor(CoachStop stop, Rectangle work)
        {
            if (stop.Target != CoachTarget.AlertMenuItem)
            {
                return work;
            }
            Rectangle toolbar = ToolbarStrip(work);
            if (!CoachScreen.HasArea(toolbar))
            {
                return work;
            }
            // For example, with a work area of 0,0,1920,1040 and a toolbar ending at 80, the
            // card's room is 0,80,1920,960. With no toolbar strip, or no space left, the whole
            // work area is used.
            int top = Math.Max(work.Top, toolbar.Bottom);
            if (work.Bottom - top <= 0)
            {
                return work;
            }
            return new Rectangle(work.Left, top, work.Width, work.Bottom - top);
        }

        // The hole the dimmed curtain keeps open between cards.
        Rectangle BridgeHole()
        {
            // While the Alerts chart is prepared, the hole is over the Alerts window once it is no
            // longer held hidden. Before the chart step, it is over the assistant window while
            // that window builds, and over the Configure window during the hero and the start
            // screen.
            if (_step == Step.OpeningChart && _part == Part.Alerts)
            {
                AlertWindowV2 alerts = _alerts;
                if (alerts != null && !alerts.IsDisposed && !CoachQuietOpen.IsHeld(alerts))
                {
                    return PlaceOf(alerts) ?? Rectangle.Empty;
                }
                return Rectangle.Empty;
            }
            if (_step == Step.WaitingForWindow || _step == Step.OpeningChart)
            {
                return HoleAround(HollysWindow());
            }
            if (_step != Step.ShowingHero && _step != Step.LoadingStartScreen)
            {
                return Rectangle.Empty;
            }
            ModernConfigWindow configure = Configure();
            return configure != null && !CoachQuietOpen.IsHeld(configure) ? configure.Bounds : Rectangle.Empty;
        }

        // Where on screen the card's target is; null while it is not there.
        Rectangle? TargetFor(CoachStop stop)
        {
            ModernConfigWindow configure;
            AlertWindowV2View view;
            switch (stop.Target)
            {
                case CoachTarget.AskBox:
                    configure = Configure();
                    if (configure == null)
                    {
                        return null;
                    }
                    // When a part inside the Configure window cannot be found, the whole window is
                    // the target. Null only means that the window itself is gone.
                    return configure.CoachView.CoachAskBounds() ?? configure.Bounds;
                case CoachTarget.StartCards:
                    configure = Configure();
                    if (configure == null)
                    {
                        return null;
                    }
                    return configure.CoachView.CoachCardsBounds() ?? configure.Bounds;
                case CoachTarget.PickedCard:
                    configure = Configure();
                    if (configure == null)
                    {
                        return null;
                    }
                    return configure.CoachView.CoachPickBounds(_pickName) ?? configure.Bounds;
                case CoachTarget.ApplyButton:
                    configure = Configure();
                    if (configure == null)
                    {
                        return null;
                    }
                    return configure.CoachView.CoachApplyBounds() ?? configure.Bounds;
                case CoachTarget.ConfigDialog:
                    configure = Configure();
                    return configure != null ? configure.Bounds : (Rectangle?)null;
                case CoachTarget.TopListList:
                    view = TopListView();
                    return view != null ? view.CoachListBounds() : null;
                case CoachTarget.SortedColumnTitle:
                    view = TopListView();
                    return view != null ? view.CoachSortedHeaderBounds() : null;
                case CoachTarget.TopListHelpButton:
                    if (_topList != null && !_topList.IsDisposed && _topList.Frame != null)
                    {
                        return _topList.Frame.HelpButtonScreenBounds();
                    }
                    return null;
                case CoachTarget.TopListRows:
                    view = TopListView();
                    return view != null ? view.CoachRowsBounds(4) : null;
                case CoachTarget.AlertRows:
                    view = AlertsView();
                    return view != null ? view.CoachRowsBounds(4) : null;
                case CoachTarget.ChannelBar:
                    return _host.ChannelBarBounds != null ? _host.ChannelBarBounds() : null;
                case CoachTarget.AssistantInput:
                {
                    // While the answer is being built, the whole assistant window is the target.
                    // Otherwise the input box is.
                    Rectangle holly = HollysWindow();
                    if (CoachScreen.HasArea(holly))
                    {
                        return holly;
                    }
                    HollyChatView face = HollyFace();
                    return face != null ? face.CoachInputBounds() : null;
                }
                case CoachTarget.AssistantButton:
                    return _host.AssistantButtonBounds != null ? _host.AssistantButtonBounds() : null;
                case CoachTarget.ChannelMenuItem:
                    return _host.ChannelMenuRowBounds != null ? _host.ChannelMenuRowBounds() : null;
                case CoachTarget.AlertMenuItem:
                    return _host.AlertMenuRowBounds != null ? _host.AlertMenuRowBounds() : null;
                default:
                    return null;
            }
        }

        void OnSequencerChanged()
        {
            if (_disposed || _sequencer.IsEnded)
            {
                return;
            }
            // The Alerts card with id "moment" puts the feed back to live.
            if (_part == Part.Alerts && _sequencer.Current.Id == "moment")
            {
                ReleaseTheFeed();
            }
            // The watch and the card are redone at once rather than on the next tick, so a new
            // card's gate starts being watched straight away.
            ReconcileRowWatch();
            Show();
        }

        // Slows the Alerts feed to one alert a second while the card waits for its rows.
        void CalmTheFeed()
        {
            try
            {
                AlertWindowV2 win = _alerts;
                if (win == null || win.IsDisposed)
                {
                    return;
                }
                // The pace stays in Pacing until KeepTheFeedCalm sees CalmRows rows.
                win.CoachCalm(AlertSpeedSettings.Pace(CalmRate, true, true));
                _feedCalm = FeedCalm.Pacing;
                Log("the Alerts list is slowed to one alert a second until it shows " + CalmRows + ", for the card that asks for a click");
            }
            catch (Exception ex)
            {
                Log("slowing the Alerts list: " + ex.Message);
            }
        }

        // Once the rows are up, the feed stands still.
        void KeepTheFeedCalm()
        {
            if (_feedCalm != FeedCalm.Pacing)
            {
                return;
            }
            try
            {
                AlertWindowV2 win = _alerts;
                // When the window no longer reports itself calmed, the state drops to None.
                // ReleaseTheFeed then leaves that window's speed alone.
                if (win == null || win.IsDisposed || !win.CoachCalmed)
                {
                    _feedCalm = FeedCalm.None;
                    return;
                }
                AlertWindowV2View view = AlertsView();
                if (view == null || view.CoachRowCount() < CalmRows)
                {
                    return;
                }
                win.CoachCalm(AlertSpeedSettings.Pace(0, true, true));
                _feedCalm = FeedCalm.Still;
                Log("the Alerts list shows " + CalmRows + " alerts or more: it stands still");
            }
            catch (Exception ex)
            {
                _feedCalm = FeedCalm.None;
                Log("holding the Alerts list still: " + ex.Message);
            }
        }

        // The feed goes back to live speed where the coach slowed it.
        void ReleaseTheFeed()
        {
            if (_feedCalm == FeedCalm.None)
            {
                return;
            }
            // The state is cleared before the window is touched, so a failed call is not repeated
            // by Dispose.
            _feedCalm = FeedCalm.None;
            try
            {
                AlertWindowV2 win = _alerts;
                if (win == null || win.IsDisposed)
                {
                    return;
                }
                win.CoachCalm(null);
                Log("the Alerts list is Live again");
            }
            catch (Exception ex)
            {
                Log("putting the Alerts list back to Live: " + ex.Message);
            }
        }

        // Watches the list's row clicks while a card waits for one, and stops otherwise.
        void ReconcileRowWatch()
        {
            // Rows are watched only while walking the Top List or Alerts, and only while the
            // current card waits for a click it has not yet won.
            bool wantRows = !_disposed
                && _step == Step.Walking
                && _part != Part.Channels
                && !_sequencer.IsEnded
                && _sequencer.Current.Gate == CoachGate.Click
                && !_sequencer.IsWon;
            AlertWindowV2View view = CurrentView();
            if (wantRows && _watched == null && view != null)
            {
                view.CoachWatchRows(delegate(string symbol)
                {
                    if (!_disposed)
                    {
                        // The click is posted to the main window's thread with BeginInvoke, so
                        // RowClicked runs on the UI thread whatever thread the view calls from.
                        _host.Owner.BeginInvoke((Action)delegate { RowClicked(symbol); });
                    }
                });
                _watched = view;
            }
            else if (!wantRows && _watched != null)
            {
                UnwatchRows();
            }
        }

        void UnwatchRows()
        {
            if (_watched != null)
            {
                _watched.CoachUnwatchRows();
            }
            _watched = null;
        }

        // A row click meets the card's gate and charts the symbol when no chart is open yet.
        void RowClicked(string symbol)
        {
            // The conditions are checked again because the click was posted: the card may have
            // changed, or the walk ended, before it ran.
            if (_disposed || _sequencer.IsEnded || _sequencer.Current.Gate != CoachGate.Click || _sequencer.IsWon)
            {
                return;
            }
            _sequencer.MeetGate();
            try
            {
                // Only one chart is opened. A click made while a chart is open meets the gate but
                // opens nothing new.
                if (_host.OpenChart != null && (_chart == null || _chart.IsDisposed))
                {
                    _chart = _host.OpenChart(symbol, CurrentWindow());
                }
            }
            catch (Exception ex)
            {
                Log("opening the chart: " + ex.Message);
            }

            if (_chart != null && !_chart.IsDisposed)
            {
                TickGetStarted(GetStartedStep.ChartAStock);
            }
        }

        // Ticks a step of the Get started card when there is one.
        static void TickGetStarted(GetStartedStep step)
        {
            try
            {
                GetStartedCard card = GetStartedCard.Current;
                if (card != null)
                {
                    card.MarkDone(step);
                }
            }
            catch (Exception ex)
            {
                Log("ticking " + step + ": " + ex.Message);
            }
        }

        // A burst of confetti from the top of the card when a gate is met.
        void OnWon(CoachStop stop)
        {
            try
            {
                Rectangle card = _overlay.CardBounds;
                // The burst starts from the top middle of the card, or a third of the way down the
                // owner's centre when no card is drawn. For example, a card at 800,500,300,200
                // gives a mouth at 950,500 and a box of 430,80,1040,840, cut to the work area.
                Point mouth = card.IsEmpty
                    ? new Point(_host.Owner.Left + _host.Owner.Width / 2, _host.Owner.Top + _host.Owner.Height / 3)
                    : new Point(card.Left + card.Width / 2, card.Top);
                Rectangle work = Screen.FromPoint(mouth).WorkingArea;
                Rectangle box = Rectangle.Intersect(
                    new Rectangle(mouth.X - 520, mouth.Y - 420, 1040, 840),
                    work);
                // A burst still running is closed first, so there is only ever one.
                CloseConfetti();
                _confetti = CoachConfetti.Burst(box, mouth);
            }
            catch (Exception ex)
            {
                Log("confetti: " + ex.Message);
            }
        }

        void CloseConfetti()
        {
            if (_confetti != null && !_confetti.IsDisposed)
            {
                _confetti.Close();
            }
            _confetti = null;
        }

        // The card's press: the step that does what the card asked for.
        void OnPressed(CoachStop stop)
        {
            // A press arriving after the walk has ended is ignored.
            if (_disposed)
            {
            }
            else if (_buttonCard && stop.Target == CoachTarget.AssistantButton)
            {
                SetStep(Step.OpeningAssistant);
                // The open is posted so it runs after the overlay's click handling has returned.
                // The step is set first so Show and ButtonCardIsUp keep the card up meanwhile.
                _host.Owner.BeginInvoke((Action)RunAssistant);
            }
            else if (_menuCard && stop.Target == CoachTarget.ChannelMenuItem)
            {
                CloseTheChannelMenu();
                SetStep(Step.OpeningChannelBar);
                _host.Owner.BeginInvoke((Action)RunChannelBar);
            }
            else if (_alertMenuCard && stop.Target == CoachTarget.AlertMenuItem)
            {
                CloseTheAlertMenu();
                SetStep(Step.OpeningConfigure);
                _host.Owner.BeginInvoke((Action)RunAlerts);
            }
            else if (_part == Part.TopList && stop.Target == CoachTarget.AssistantInput)
            {
                SetStep(Step.Typing);
            }
            else if (_part == Part.Alerts && stop.Target == CoachTarget.PickedCard)
            {
                SetStep(Step.PressingCard);
            }
            else if (_part == Part.Alerts && stop.Target == CoachTarget.ApplyButton)
            {
                // An Apply press counts only while the card is waiting for it. Once Configure has
                // closed, the step has already moved to Applying.
                if (_step == Step.WaitingForApply)
                {
                    SetStep(Step.PressingApply);
                }
            }
            else
            {
                // A press with no matching branch ends the walk instead of leaving the card
                // hanging.
                End("a card the coach has no part for: " + stop.Id);
            }
        }

        // A click on the card's target counts as Next when the card says so.
        void OnTargetClicked()
        {
            if (_disposed || _sequencer.IsEnded || !CoachScript.ClicksAsNext(_sequencer.Current))
            {
                return;
            }
            _sequencer.Next();
        }

        // The Docked Channel Bar row chosen while its card is up: taken as the card's Next.
        public bool TakeChannelRow()
        {
            // Returns whether the row was taken as the card's Next. A second choice made while the
            // bar is already opening is reported as taken without stepping again.
            if (_disposed || !_menuCard)
            {
                return false;
            }
            if (_step == Step.OpeningChannelBar)
            {
                return true;
            }
            if (_step != Step.ShowingChannelMenu || _sequencer.IsEnded)
            {
                return false;
            }
            Log("the Docked Channel Bar row was chosen: taken as Next");
            _sequencer.Next();
            return true;
        }

        // The Alert Window row chosen while its card is up: taken as the card's Next.
        public bool TakeAlertRow()
        {
            if (_disposed || !_alertMenuCard)
            {
                return false;
            }
            // While the Alerts window is already opening, a repeated choice is reported as taken.
            if (_step == Step.OpeningConfigure)
            {
                return true;
            }
            if (_step != Step.ShowingAlertMenu || _sequencer.IsEnded)
            {
                return false;
            }
            Log("the Alert Window row was chosen: taken as Next");
            _sequencer.Next();
            return true;
        }

        // A finished part hands over to the next one; otherwise the walk ends.
        void OnEnded()
        {
            // Finished is false when the person skipped or closed the card. Every part except the
            // last one that follows hands over only when its sequencer finished.
            if (_part == Part.Easy && _sequencer.Finished)
            {
                BeginTopList();
            }
            else if (_part == Part.TopList && _sequencer.Finished && _alertsFollow)
            {
                BeginAlerts();
            }
            else if (_part == Part.Alerts && _sequencer.Finished && _channelsFollow)
            {
                BeginChannels();
            }
            else
            {
                if (_sequencer.Finished)
                {
                    TickGetStarted(GetStartedStep.TakeTour);
                }
                if (_sequencer.Finished)
                {
                    // Setting _finished before End keeps End from telling the host that the walk
                    // stopped early.
                    _finished = true;
                }
                End(_sequencer.Finished ? "finished" : "put away by the person");
            }
        }

        // The Top List walk: through Holly when the host can open her window, else through
        // the Configure window.
        void BeginTopList()
        {
            Log("the opening card is done; the Top List walk begins");
            _part = Part.TopList;
            _viaHolly = _host.OpenAssistant != null;

            // The toolbar button card is used only when the button is on screen with an area.
            // Otherwise the assistant window, or the Configure window, opens at once.
            if (_viaHolly && AssistantButtonShows())
            {
                _buttonCard = true;
                _sequencer = Listen(new CoachSequencer(CoachScript.AssistantButtonCard()));
                SetStep(Step.ShowingAssistantButton);
                return;
            }
            _overlay.Hide();
            _sequencer = Listen(new CoachSequencer(CoachScript.TopListWalk(_alertsFollow, _host.WindowsFloat, _viaHolly)));
            SetStep(_viaHolly ? Step.OpeningAssistant : Step.OpeningConfigure);
            _host.Owner.BeginInvoke((Action)(_viaHolly ? (Action)RunAssistant : RunConfigure));
        }

        // The Alerts walk: the Top List part's windows are closed first, then the Alerts
        // window opens where the Top List stood.
        void BeginAlerts()
        {
            Log("the Top List walk is done; the Alerts walk begins");
            UnwatchRows();
            // The screen stays dimmed with no hole while the Top List part's windows close.
            _overlay.Curtain(Rectangle.Empty);
            CloseConfetti();
            // The place is taken before the Top List closes, because PlaceOf needs the live
            // window.
            _listPlace = PlaceOf(_topList);
            CloseWindow(_chart);
            _chart = null;
            CloseWindow(_topList);
            _topList = null;
            CloseWindow(_assistant);
            _assistant = null;
            _viaHolly = false;
            StopListeningForHolly();
            _part = Part.Alerts;

            // With the host's menu hands the card walks the New menu's Alert Window row first.
            if (_host.OpenAlertMenu != null && _host.CloseAlertMenu != null && _host.AlertMenuRowBounds != null)
            {
                _alertMenuCard = true;
                _menuReopens = 0;
                _menuLostAt = null;
                _sequencer = Listen(new CoachSequencer(CoachScript.AlertMenuCard()));
                SetStep(Step.OpeningAlertMenu);
                _host.Owner.BeginInvoke((Action)RunAlertMenu);
                return;
            }
            SetStep(Step.OpeningConfigure);
            _host.Owner.BeginInvoke((Action)RunAlerts);
        }

        // A floating, normal window's bounds; null otherwise.
        Rectangle? PlaceOf(Form window)
        {
            // Null when windows do not float, or when the window is missing, disposed, has no
            // handle, or is not in the normal state.
            return _host.WindowsFloat && window != null && !window.IsDisposed && window.IsHandleCreated
                && window.WindowState == FormWindowState.Normal
                ? window.Bounds
                : (Rectangle?)null;
        }

        void RunAlertMenu()
        {
            // The step is checked because the call was posted: the walk may have ended or moved on
            // before it ran.
            if (_disposed || _step != Step.OpeningAlertMenu)
            {
                return;
            }
            if (!OpenTheAlertMenu())
            {
                GoToTheAlertsWindow("the New menu did not open");
            }
        }

        bool OpenTheAlertMenu()
        {
            try
            {
                // The menu counts as open only when the host reports success. Otherwise
                // CloseTheAlertMenu would close a menu the coach never opened.
                if (!_host.OpenAlertMenu())
                {
                    return false;
                }
                _alertMenuOpen = true;
                return true;
            }
            catch (Exception ex)
            {
                Log("opening the New menu: " + ex.Message);
                return false;
            }
        }

        void CloseTheAlertMenu()
        {
            if (!_alertMenuOpen)
            {
                return;
            }
            _alertMenuOpen = false;
            try
            {
                if (_host.CloseAlertMenu != null)
                {
                    _host.CloseAlertMenu();
                }
            }
            catch (Exception ex)
            {
                Log("closing the New menu: " + ex.Message);
            }
        }

        bool AlertMenuRowShows()
        {
            try
            {
                Rectangle? at = _host.AlertMenuRowBounds != null ? _host.AlertMenuRowBounds() : null;
                return at != null && at.Value.Width > 0 && at.Value.Height > 0;
            }
            catch (Exception ex)
            {
                Log("looking for the New menu's Alert Window row: " + ex.Message);
                return false;
            }
        }

        // No menu row to show: the Alerts window opens without the card about the menu.
        void GoToTheAlertsWindow(String why)
        {
            Log(why + ": the Alerts window opens without the card about the menu");
            CloseTheAlertMenu();
            // The flag is cleared so a later row choice is not taken as Next, and Show no longer
            // wants the menu card.
            _alertMenuCard = false;
            SetStep(Step.OpeningConfigure);
            _host.Owner.BeginInvoke((Action)RunAlerts);
        }

        // The Channels walk: through the New menu when the host has its hands, else the
        // Channel Bar opens right away.
        void BeginChannels()
        {
            Log("the Alerts walk is done; the Channels walk begins");
            UnwatchRows();
            _overlay.Curtain(Rectangle.Empty);
            CloseConfetti();
            _part = Part.Channels;
            _channelPicked = false;
            _channelBarOpened = false;
            StopListeningForChannels();
            // The previous subscription is stopped first, so only one FollowChannels callback is
            // live.
            _stopChannels = FirstRunFlow.FollowChannels(() => OnChannelPicked());
            // As with Alerts, the menu card needs all three host delegates. Without them, the
            // ChannelsWalk sequencer starts and the bar opens directly.
            if (_host.OpenChannelMenu != null && _host.CloseChannelMenu != null && _host.ChannelMenuRowBounds != null)
            {
                _menuCard = true;
                _menuReopens = 0;
                _menuLostAt = null;
                _sequencer = Listen(new CoachSequencer(CoachScript.ChannelMenuCard()));
                SetStep(Step.OpeningChannelMenu);
                _host.Owner.BeginInvoke((Action)RunChannelMenu);
                return;
            }
            _sequencer = Listen(new CoachSequencer(CoachScript.ChannelsWalk()));
            SetStep(Step.OpeningChannelBar);
            _host.Owner.BeginInvoke((Action)RunChannelBar);
        }

        void RunChannelMenu()
        {
            if (_disposed || _step != Step.OpeningChannelMenu)
            {
                return;
            }
            if (!OpenTheChannelMenu())
            {
                GoToTheChannelBar("the New menu did not open");
            }
        }

        bool OpenTheChannelMenu()
        {
            try
            {
                if (!_host.OpenChannelMenu())
                {
                    return false;
                }
                _menuOpen = true;
                return true;
            }
            catch (Exception ex)
            {
                Log("opening the New menu: " + ex.Message);
                return false;
            }
        }

        void CloseTheChannelMenu()
        {
            if (!_menuOpen)
            {
                return;
            }
            _menuOpen = false;
            try
            {
                if (_host.CloseChannelMenu != null)
                {
                    _host.CloseChannelMenu();
                }
            }
            catch (Exception ex)
            {
                Log("closing the New menu: " + ex.Message);
            }
        }

        // Whether the "Docked Channel Bar" row is up; a zero width or height is the menu closed.
        bool ChannelMenuRowShows()
        {
            try
            {
                Rectangle? at = _host.ChannelMenuRowBounds != null ? _host.ChannelMenuRowBounds() : null;
                return at != null && at.Value.Width > 0 && at.Value.Height > 0;
            }
            catch (Exception ex)
            {
                Log("looking for the New menu's Docked Channel Bar row: " + ex.Message);
                return false;
            }
        }

        static bool LeftButtonIsDown()
        {
            return (Control.MouseButtons & MouseButtons.Left) == MouseButtons.Left;
        }

        // A new left press on the card's Next while the New menu holds the mouse is taken as Next.
        bool NextPressedUnderTheMenu()
        {
            bool down = LeftButtonIsDown();
            // Only the tick where the button goes from up to down counts. Holding the button
            // across ticks counts once.
            bool newPress = down && !_leftWasDown;
            _leftWasDown = down;
            if (!newPress)
            {
                return false;
            }
            try
            {
                Rectangle next = _overlay.NextBounds;
                if (next.IsEmpty || !next.Contains(Cursor.Position))
                {
                    return false;
                }
                Log("a click on the card's Next while the New menu held the mouse: taken as Next");
                // The result is the sequencer's own answer, so a Next it refuses leaves the menu
                // step to its row and reopen checks.
                return _sequencer.Next();
            }
            catch (Exception ex)
            {
                Log("looking at the mouse: " + ex.Message);
                return false;
            }
        }

        // No menu row to show: the Channel Bar opens without the card about the menu.
        void GoToTheChannelBar(String why)
        {
            Log(why + ": the Channel Bar opens without the card about the menu");
            CloseTheChannelMenu();
            _menuCard = false;
            // The menu card's sequencer is replaced by the Channel Bar's own walk before the bar
            // opens.
            _sequencer = Listen(new CoachSequencer(CoachScript.ChannelsWalk()));
            SetStep(Step.OpeningChannelBar);
            _host.Owner.BeginInvoke((Action)RunChannelBar);
        }

        void RunChannelBar()
        {
            if (_disposed)
            {
            }
            else
            {
                try
                {
                    _host.OpenChannelBar();
                    // The flag is set only after the open call returns without throwing.
                    // OpeningChannelBar waits on it as well as on the bar's bounds.
                    _channelBarOpened = true;
                }
                catch (Exception ex)
                {
                    Log("opening the Channel Bar: " + ex.Message);
                    End("the Channel Bar did not open; the windows are left as they are");
                }
            }
        }

        bool ChannelBarShows()
        {
            // ChannelBarBounds is not null here, because the Channels part only starts when
            // _channelsFollow required it at construction.
            Rectangle? at = _host.ChannelBarBounds();
            return at != null && at.Value.Width > 0 && at.Value.Height > 0;
        }

        // A channel picked while the walk's card waits for a click.
        void OnChannelPicked()
        {
            if (_disposed || _part != Part.Channels || _step != Step.Walking || _sequencer.IsEnded)
            {
            }
            else if (_sequencer.Current.Gate == CoachGate.Click && !_sequencer.IsWon)
            {
                // Only a flag is set here. The Walking step meets the gate on the next tick.
                _channelPicked = true;
            }
        }

        void StopListeningForChannels()
        {
            Action stop = _stopChannels;
            // The field is cleared before the call, so a call made again from inside stop does not
            // run it twice.
            _stopChannels = null;
            if (stop != null)
            {
                stop();
            }
        }

        // The play-it-again link: the walk ends, its windows close, and the host starts again.
        void OnReplay()
        {
            // The windows are captured first. End then disposes the walk, so no tick reacts to the
            // windows closing. Because End runs first, the host's EndedEarly is also called unless
            // the walk had already finished.
            Action replay = _host.Replay;
            TopListWindowV2 topList = _topList;
            AlertWindowV2 alerts = _alerts;
            Form chart = _chart;
            Form assistant = _assistant;

            End("replay");

            CloseWindow(chart);
            CloseWindow(alerts);
            CloseWindow(topList);
            CloseWindow(assistant);
            if (replay != null)
            {
                replay();
            }
        }

        // Closes a window the coach opened; one already gone is left alone.
        static void CloseWindow(Form window)
        {
            try
            {
                if (window != null && !window.IsDisposed)
                {
                    window.Close();
                }
            }
            catch (Exception ex)
            {
                Log("closing a window: " + ex.Message);
            }
        }

        // The main window closing ends the walk.
        void OwnerClosed(object sender, FormClosedEventArgs e)
        {
            // The flag is set before End so the host is not told the walk ended early while its
            // main window is closing.
            _ownerClosed = true;
            End("the main window closed");
        }

        void End(string why)
        {
            if (_disposed)
            {
                return;
            }
            LogOverlay("during " + _step);
            Log(why);
            // Dispose runs before the host is told. A host that starts a new walk from EndedEarly
            // therefore finds this one already stopped.
            Dispose();

            // The host is told when the walk ended before its last card.
            if (!_finished && !_ownerClosed && _host.EndedEarly != null)
            {
                try
                {
                    Log("ended before the last card: the host is told");
                    _host.EndedEarly();
                }
                catch (Exception ex)
                {
                    Log("EndedEarly: " + ex.Message);
                }
            }
        }

        // Best-effort only; a trace must never be the thing that stops a card.
        static void Log(String what)
        {
            try
            {
                SupportUploadLogger.Log("CoachTour - " + what);
            }
            catch (Exception)
            {
                // A trace has nowhere to write to.
            }
        }
    }
}
