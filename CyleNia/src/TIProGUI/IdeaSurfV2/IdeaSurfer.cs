using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using CyleNia.XML;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    /// <summary>
    /// Idea Surfing, version 2: goes through the top stocks of every open window
    /// that can be surfed, one at a time, and sends each to the linked windows.
    /// </summary>
    public sealed class IdeaSurfer
    {
        /// <summary>
        /// Made on first use and never reset; the getter takes no lock, so it is meant to be
        /// reached from the UI thread only.
        /// </summary>
        private static IdeaSurfer _instance;
        public static IdeaSurfer Instance => _instance ?? (_instance = new IdeaSurfer());

        /// <summary>
        /// The poll rate for the pointer and lookup holds and for checking whether a stock is due,
        /// not the time a stock stays up.
        /// </summary>
        public const int TickMilliseconds = 200;

        private readonly SurfPlan _plan = new SurfPlan();
        private readonly SurfPacer _pacer = new SurfPacer();
        private Timer _timer;
        private SurfSettings _settings;

        private bool _enabled = true;

        private ISurfSource _marked;
        private bool _wasRunning;
        private string _searchFailure;
        private bool _foundNothing;
        private long _placeCount;

        /// <summary>
        /// Weakly keyed, so an entry goes when its source identity is collected and a closed window
        /// does not keep a place key alive.
        /// </summary>
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<object, string> _places
            = new System.Runtime.CompilerServices.ConditionalWeakTable<object, string>();

        /// <summary>A steady clock, so changing the time of day cannot make a stock wait for hours.</summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        /// <summary>A monotonic "now", expressed as a DateTime for the API's sake.</summary>
        private static DateTime MonotonicNow()
        {
            // The fixed base only turns elapsed time into a DateTime; only differences between two
            // readings mean anything.
            return new DateTime(2000, 1, 1) + Clock.Elapsed;
        }

        /// <summary>Where the time comes from. A test replaces it.</summary>
        public Func<DateTime> Now = MonotonicNow;

        /// <summary>Where the windows that can be surfed are looked for. A test replaces it.</summary>
        public Func<IReadOnlyList<ISurfSource>> FindSources = SurfSources.FindAll;

        /// <summary>How a symbol is sent out — to the windows it is linked to. A test replaces it.</summary>
        public Action<SurfPick> Send = SendToLinkedWindows;

        /// <summary>Whether the mouse is over a stock window. A test replaces it.</summary>
        public Func<bool> PointerOnStock = SurfPointer.IsOnStock;

        /// <summary>Whether a symbol is being looked up. A test replaces it.</summary>
        public Func<bool> LookingUpSymbol = () => GuiEnvironment.CurrentlyLookingUpSymbol;

        /// <summary>Where the settings are read from.</summary>
        public Func<string> LoadState = DefaultLoad;

        /// <summary>Where the settings are written to.</summary>
        public Action<string> SaveState = DefaultSave;

        /// <summary>Whether a real timer is used. Off, in a test: there is no UI thread to fire it.</summary>
        public bool UseTimer = true;

        /// <summary>The upcoming stocks.</summary>
        public SurfPlan Plan { get { return _plan; } }

        /// <summary>When the next stock comes, and what is holding it back.</summary>
        public SurfPacer Pacer { get { return _pacer; } }

        /// <summary>What to surf, from, and how many. Kept between runs.</summary>
        public SurfSettings Settings
        {
            // Loaded once on first read; loading also sets the pacer's interval to the loaded
            // global seconds.
            get { return _settings ?? (_settings = LoadSettings()); }
        }

        /// <summary>Whether Idea Surfing has been turned on.</summary>
        public bool IsOn { get { return _pacer.IsOn; } }

        /// <summary>Whether Idea Surfing is on and not held back.</summary>
        public bool IsRunning { get { return _pacer.IsRunning; } }

        public SurfHold Holds { get { return _pacer.Holds; } }

        public SurfPick Current { get { return _plan.Current; } }

        /// <summary>How far through the current interval it is, for the fill in the indicator.</summary>
        public double Progress { get { return _pacer.Progress(Now()); } }

        public int SecondsLeft { get { return _pacer.SecondsLeft(Now()); } }

        /// <summary>Whether Idea Surfing is allowed to run. Turning it off pauses it.</summary>
        public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                // Only pauses; turning it back on does not resume, so Play or Resume must be
                // called.
                if (!_enabled && IsOn)
                {
                    Pause();
                }
            }
        }

        /// <summary>Raised whenever something the indicator asks about changes.</summary>
        public event Action Changed;

        /// <summary>Raised on every tick of the timer, for the part of the indicator that moves on its own.</summary>
        public event Action Ticked;

        /// <summary>Raised when Idea Surfing starts or stops running. Argument: running now.</summary>
        public event Action<bool> RunningChanged;

        /// <summary>Raised when Play turns Idea Surfing back on after it was disabled.</summary>
        public event Action TurnedOnByPlay;

        /// <summary>
        /// Every window that is open and can be surfed, whether or not it is
        /// turned on for surfing.
        /// </summary>
        public IReadOnlyList<ISurfSource> AllSources()
        {
            try
            {
                return FindSources() ?? new ISurfSource[0];
            }
            catch (Exception e)
            {
                // The search runs on the timer's tick, so nothing may fail out through it.
                // The failure is logged once per distinct message, not on every tick.
                string message = "Idea Surfing — finding the windows failed: "
                               + e.GetType().Name + ": " + e.Message;
                // Repeats of the same failure are not logged again, but a new message is, and the
                // last one is remembered even after a success.
                if (message != _searchFailure)
                {
                    _searchFailure = message;
                    try
                    {
                        // The logger itself may throw; that is swallowed so the tick still returns
                        // an empty list.
                        SurfSources.LogLine?.Invoke(message + " " + e.StackTrace);
                    }
                    catch (Exception)
                    {
                    }
                }
                return new ISurfSource[0];
            }
        }

        public IReadOnlyList<SurfColumn> Columns()
        {
            List<SurfColumn> columns = new List<SurfColumn>();
            foreach (ISurfSource source in AllSources())
            {
                // A window is left out when it is off for surfing, not showing, or its showing
                // flag throws.
                if (!Settings.IsOn(source.Key, KindOf(source))) continue;
                bool showing;
                try { showing = source.IsShowing; }
                catch (Exception) { showing = false; }
                if (!showing) continue;
                int stocks = Settings.StocksFor(source.Key);
                IReadOnlyList<SurfPick> top;
                // A window whose top list throws still gets a column, just an empty one, so it
                // keeps its place in the order.
                try { top = source.Top(stocks); }
                catch (Exception) { top = new SurfPick[0]; }
                // The column key is the place key, not the window key, so two windows sharing a
                // key still get separate columns.
                columns.Add(new SurfColumn(PlaceKey(source), top, stocks));
            }
            return columns;
        }

        /// <summary>
        /// How long this stock stays up: its window's own time, or the global
        /// time when there is no stock. See <see cref="SurfSettings.SecondsFor"/>.
        /// </summary>
        private TimeSpan IntervalFor(SurfPick pick)
        {
            // With no current stock the global seconds apply; for example, with global 10 and this
            // window's own 5, a stock from it stays 5 seconds.
            return TimeSpan.FromSeconds(pick == null
                ? Settings.Seconds
                : Settings.SecondsFor(pick.SourceKey));
        }

        // ---- Changing things: each saves straight away. ----------------------

        /// <summary>This window's own number of stocks, or nothing, to follow the global number.</summary>
        public void SetWindowStocks(string key, int? stocks)
        {
            Settings.SetWindowStocks(key, stocks);
            Save();
            RaiseChanged();
        }

        /// <summary>This window's own number of seconds each stock stays up, or nothing, to follow the global number.</summary>
        public void SetWindowSeconds(string key, int? seconds)
        {
            Settings.SetWindowSeconds(key, seconds);
            // At once, if the stock that is up now belongs to this window.
            if (_plan.Current != null && _plan.Current.SourceKey == key)
            {
                _pacer.Interval = IntervalFor(_plan.Current);
            }
            Save();
            RaiseChanged();
        }

        /// <summary>How many seconds surfing stays held after the mouse leaves a stock window.</summary>
        public void SetHoldAfter(int seconds)
        {
            Settings.HoldAfterSeconds = seconds;
            Save();
            RaiseChanged();
        }

        public void SetRecentAlertMinutes(int minutes)
        {
            Settings.RecentAlertMinutes = minutes;
            Save();
            RaiseChanged();
        }

        /// <summary>Whether this window is surfed at all. Other windows are unaffected.</summary>
        public void SetWindowOn(string key, bool on)
        {
            Settings.SetOn(key, on);
            Save();
            RaiseChanged();
        }

        /// <summary>Takes effect at once: the next stock comes when the new time has passed.</summary>
        public void SetSeconds(int seconds)
        {
            Settings.Seconds = seconds;
            // The interval is reset without restarting the pacer, so the new length counts from
            // the stock's start.
            _pacer.Interval = IntervalFor(_plan.Current);
            Save();
            RaiseChanged();
        }

        /// <summary>Takes effect at the next stock.</summary>
        public void SetPerWindow(int perWindow)
        {
            Settings.PerWindow = perWindow;
            Save();
            RaiseChanged();
        }

        public void SetHeroDone(bool done)
        {
            Settings.HeroDone = done;
            Save();
            RaiseChanged();
        }

        public void SetBounds(string bounds)
        {
            // Null is stored as empty so the saved text never holds a null.
            Settings.Bounds = bounds ?? "";
            Save();
        }

        // ---- The clicks. ------------------------------------------------------

        /// <summary>
        /// Turns Idea Surfing on, returns to the live plan, and moves on to the
        /// next stock.
        /// </summary>
        public void Play()
        {
            if (!_enabled)
            {
                _enabled = true;
                TurnedOnByPlay?.Invoke();
            }
            // Play always starts from the global seconds; Advance below then sets the interval of
            // the stock it picks.
            _pacer.Interval = TimeSpan.FromSeconds(Settings.Seconds);
            // Leaves looking back before starting, so the next stock follows the live plan, not
            // the one being reviewed.
            _plan.Live();
            _pacer.Release(SurfHold.Review, Now());
            _pacer.Start(Now());
            // Turned on with a pointer hold left over: nothing else would release it.
            LetGoOfAStalePointerHold();
            StartTimer();
            Advance();
            RaiseChanged();
        }

        /// <summary>
        /// If the pointer hold is on but the mouse is not over a stock window,
        /// let go of it now.
        /// </summary>
        private void LetGoOfAStalePointerHold()
        {
            // A pointer hold is only released by Follow when the mouse state changes, so if the
            // mouse already left while paused it would stay forever.
            if ((_pacer.Holds & SurfHold.Pointer) != 0 && !SafeBool(PointerOnStock))
            {
                _pacer.Release(SurfHold.Pointer, Now());
            }
        }

        /// <summary>
        /// Turns surfing back on when it is enabled: at once with the next stock,
        /// or keeping the current stock and waiting out its interval.
        /// </summary>
        public void Resume(bool immediately)
        {
            // Disabled means neither kind of resume happens; only Play turns it back on.
            if (!_enabled)
            {
                return;
            }
            if (immediately)
            {
                Play();
                return;
            }
            // Unlike Play, this keeps the current stock's own interval and does not advance.
            _plan.Live();
            _pacer.Release(SurfHold.Review, Now());
            _pacer.Interval = IntervalFor(_plan.Current);
            _pacer.Start(Now());
            LetGoOfAStalePointerHold();
            StartTimer();
            RaiseChanged();
        }

        /// <summary>
        /// Turns it off: the plan is kept whole and the timer stops.
        /// </summary>
        public void Pause()
        {
            _pacer.Stop();
            StopTimer();
            // Clear our own marks off the surfed window.
            ClearMarks();
            RaiseChanged();
        }

        private void ClearMarks()
        {
            ISurfSource marked = _marked;
            _marked = null;
            // A closed window is not cleared; the mark is dropped either way.
            if (marked != null && marked.Window != null && !marked.Window.IsDisposed)
            {
                Safe(marked.Clear);
            }
            Safe(SurfedWindows.Clear);
        }

        /// <summary>Off, it turns on; on, it turns off. Looking back counts as off.</summary>
        public void Toggle()
        {
            // Pressing Pause while looking back instead plays on, since the button shows Play
            // then.
            if (IsOn && !_pacer.Holds.HasFlag(SurfHold.Review))
            {
                Pause();
            }
            else
            {
                Play();
            }
        }

        /// <summary>One step back through the stocks already shown.</summary>
        public void Back()
        {
            SurfPick pick = _plan.Back();
            if (pick == null)
            {
                return;
            }
            // Looking back holds surfing so the timer does not move on from the stock being
            // reviewed.
            _pacer.Hold(SurfHold.Review);
            Show(pick);
            RaiseChanged();
        }

        /// <summary>One step forward: while looking back, undoes one back; otherwise moves on to the next stock.</summary>
        public void Next()
        {
            if (_plan.ReviewIndex != null)
            {
                SurfPick pick = _plan.Forward();
                // Forward may bring the review back to the live end; only then is the review hold
                // released.
                if (_plan.ReviewIndex == null)
                {
                    _pacer.Release(SurfHold.Review, Now());
                }
                if (pick != null)
                {
                    Show(pick);
                }
                _pacer.Interval = IntervalFor(_plan.Current);
                // The interval restarts so the stock reached gets its full time.
                _pacer.Restart(Now());
                RaiseChanged();
                return;
            }
            Advance();
            RaiseChanged();
        }

        /// <summary>Goes to one stock in the plan by its index.</summary>
        public void Jump(int index)
        {
            SurfPick pick = _plan.Jump(index);
            if (pick == null)
            {
                return;
            }
            // A jump can land in the past or at the live end, so the review hold follows where it
            // landed.
            if (_plan.ReviewIndex != null)
            {
                _pacer.Hold(SurfHold.Review);
            }
            else
            {
                _pacer.Release(SurfHold.Review, Now());
            }
            _pacer.Interval = IntervalFor(pick);
            Show(pick);
            RaiseChanged();
        }

        public void Restart()
        {
            _plan.Restart();
        }

        /// <summary>Nothing goes out while any hold is on.</summary>
        public void Hold(SurfHold hold)
        {
            // Pacer.Hold reports whether the hold was new; only a change is announced, but the
            // running state is always checked.
            if (_pacer.Hold(hold))
            {
                RaiseChanged();
            }
            CheckRunning();
        }

        public void Release(SurfHold hold)
        {
            // Nothing held is nothing released: no update for nothing.
            if ((_pacer.Holds & hold) == 0)
            {
                return;
            }
            _pacer.Release(hold, Now());
            RaiseChanged();
        }

        /// <summary>
        /// A window has closed: it is no longer the marked or the surfed window.
        /// </summary>
        public void Forget(Form window)
        {
            if (_marked != null && ReferenceEquals(_marked.Window, window))
            {
                _marked = null;
            }
            // The surfed sign is forgotten without being cleared, since the window is going away.
            Safe(() => SurfedWindows.Forget(window));
        }

        /// <summary>
        /// The timer's tick: follows the polled holds and moves on to the next
        /// stock when one is due. Public so a test can drive the clock.
        /// </summary>
        public void Step()
        {
            DateTime now = Now();
            // Exceptions from these polls count as not holding, so a failing check cannot hold
            // surfing forever.
            Follow(SurfHold.Pointer, SafeBool(PointerOnStock), now);
            Follow(SurfHold.Lookup, SafeBool(LookingUpSymbol), now);
            if (_pacer.IsDue(now))
            {
                Advance();
                RaiseChanged();
            }
            CheckRunning();
            Ticked?.Invoke();
        }

        /// <summary>
        /// Puts a polled hold on or takes it off when its state has changed.
        /// The pointer hold stays for the hold-after time once released.
        /// </summary>
        private void Follow(SurfHold hold, bool on, DateTime now)
        {
            bool isOn = (_pacer.Holds & hold) != 0;
            if (on == isOn) return;
            if (on)
            {
                _pacer.Hold(hold);
            }
            else
            {
                // Only the pointer hold lingers, by the hold-after seconds; the lookup hold is
                // released at once.
                _pacer.Release(hold, now,
                    hold == SurfHold.Pointer
                        ? (TimeSpan?)TimeSpan.FromSeconds(Settings.HoldAfterSeconds)
                        : null);
            }
            RaiseChanged();
        }

        private static bool SafeBool(Func<bool> read)
        {
            try { return read != null && read(); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Takes the next stock from the plan, restarts its interval, and shows it.
        /// </summary>
        private void Advance()
        {
            // The interval and restart happen even when nothing is found, so an empty plan is
            // looked at again one interval later, not on every tick.
            SurfPick next = _plan.Next(Columns(), Settings.PerWindow);
            _pacer.Interval = IntervalFor(next);
            _pacer.Restart(Now());
            _foundNothing = next == null;
            if (next == null) return;
            // Only a stock actually found is recorded in the history Back walks through.
            _plan.Record(next);
            Show(next);
        }

        /// <summary>
        /// Brings the stock up in its window, marks that window as surfed, clears
        /// the mark from the window before, and sends the symbol out.
        /// </summary>
        private void Show(SurfPick pick)
        {
            ISurfSource source = pick.Source;
            bool alive = source != null && source.Window != null && !source.Window.IsDisposed;
            // The previous window loses its mark before the new one gets it, so at most one window
            // is marked.
            if (_marked != null && !ReferenceEquals(_marked, source))
            {
                ISurfSource previous = _marked;
                _marked = null;
                if (previous.Window != null && !previous.Window.IsDisposed)
                {
                    Safe(previous.Clear);
                }
            }
            if (alive)
            {
                Safe(() => source.Show(pick));
                _marked = source;
            }
            // A dead window still moves the surfed sign, to none, so the old window's sign comes
            // off.
            Safe(() => SurfedWindows.Show(alive ? source.Window : null));
            // The symbol is sent even when its window is gone; failures are swallowed so the timer
            // keeps ticking.
            try { Send(pick); }
            catch (Exception) { }
        }

        /// <summary>One window failing must not stop the rest.</summary>
        private static void Safe(Action action)
        {
            try { action(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Sent the same way any of the program's own windows sends a symbol out:
        /// to every window sharing the channel of the window it came from.
        /// </summary>
        private static void SendToLinkedWindows(SurfPick pick)
        {
            Form form = pick.Source?.Window;
            if (form != null && form.IsDisposed)
            {
                form = null;
            }
            // Windows without a channel, or with an empty one, send on the default channel.
            string channel = (form as ISymbolLinkingChannel)?.GetLinkChannel();
            if (string.IsNullOrEmpty(channel))
            {
                channel = SymbolLinkChannels.DefaultLinkChannel;
            }
            string id = "";
            if (form != null)
            {
                id = GuiEnvironment.GetDockWindowID(form);
            }
            GuiEnvironment.sendSymbolToExternalConnector(
                pick.Symbol, pick.Exchange ?? "", "", null, pick.Row, true,
                pick.SourceTitle, false, channel, id);
        }

        private void StartTimer()
        {
            // One timer only; a second Play does not add a second tick handler.
            if (!UseTimer || _timer != null)
            {
                return;
            }
            _timer = new Timer { Interval = TickMilliseconds };
            _timer.Tick += (s, e) => Step();
            _timer.Start();
        }

        private void StopTimer()
        {
            if (_timer == null)
            {
                return;
            }
            _timer.Stop();
            _timer.Dispose();
            _timer = null;
        }

        private void RaiseChanged()
        {
            CheckRunning();
            try
            {
                // The status callback gets progress as a percentage, 0 to 100.
                GuiEnvironment.UpdateSurfingStatus?.Invoke(ShowsPause, Progress * 100.0);
            }
            catch (Exception)
            {
            }
            Changed?.Invoke();
        }

        /// <summary>
        /// Raises <see cref="RunningChanged"/> once when the running state changes.
        /// </summary>
        private void CheckRunning()
        {
            bool running = IsRunning;
            if (running == _wasRunning)
            {
                return;
            }
            _wasRunning = running;
            RunningChanged?.Invoke(running);
        }

        /// <summary>What to remind the user to do next.</summary>
        public string HintText
        {
            get
            {
                if (IsOn && _pacer.Holds.HasFlag(SurfHold.Review))
                {
                    return "Looking back. Press Play to surf on.";
                }
                if (!IsOn)
                {
                    return "Paused. Press Play to start again.";
                }
                return "Idea Surfing has started. Press Pause to stop.";
            }
        }

        /// <summary>Whether the button shows Pause: on, and not looking back.</summary>
        public bool ShowsPause => IsOn && !_pacer.Holds.HasFlag(SurfHold.Review);

        /// <summary>The state of surfing, or the reason it is held.</summary>
        public string StatusText
        {
            get
            {
                if (!IsOn)
                {
                    return _plan.Current != null ? "Paused" : "Ready";
                }
                SurfHold holds = _pacer.Holds;
                if (holds.HasFlag(SurfHold.Review))
                {
                    // Example: two steps back reads "2 back".
                    return _plan.StepsBack == 1 ? "1 back" : (_plan.StepsBack + " back");
                }
                if (holds.HasFlag(SurfHold.Pointer))
                {
                    return "Holding on the chart";
                }
                if (holds.HasFlag(SurfHold.Lookup))
                {
                    return "Holding for lookup";
                }
                if (holds != SurfHold.None)
                {
                    return "Holding";
                }
                if (_foundNothing)
                {
                    return _plan.Current != null ? "Nothing to surf now" : "Nothing to surf yet";
                }
                return "Next in " + SecondsLeft + "s";
            }
        }

        // ---- Kept between runs. ---------------------------------------------

        private SurfSettings LoadSettings()
        {
            // -1 is what Configured gives for a missing or unreadable entry; Defaults decides what
            // that means.
            SurfSettings defaults = SurfSettings.Defaults(Configured("MSEC_BETWEEN_SURFS"), Configured("SURFING_ITEMS_PER_WINDOW"));
            string text = null;
            try { text = LoadState?.Invoke(); }
            catch (Exception) { }
            SurfSettings loaded = SurfSettings.FromText(text, defaults);
            _pacer.Interval = TimeSpan.FromSeconds(loaded.Seconds);
            return loaded;
        }

        private void Save()
        {
            try { SaveState?.Invoke(Settings.ToText()); }
            catch (Exception) { }
        }

        /// <summary>The user settings Idea Surfing is kept in, upgraded once from the previous version.</summary>
        private static IdeaSurfUserSettings _user;
        private static IdeaSurfUserSettings User
        {
            get
            {
                if (_user != null)
                {
                    return _user;
                }
                _user = new IdeaSurfUserSettings();
                if (_user.UpgradePending)
                {
                    // Once: the flag is cleared even if the copy failed.
                    try { _user.Upgrade(); }
                    catch (Exception) { }
                    // Cleared even if the upgrade throws, so a failing upgrade is not tried again
                    // on every start.
                    _user.UpgradePending = false;
                    try { _user.Save(); }
                    catch (Exception) { }
                }
                return _user;
            }
        }

        private static string DefaultLoad()
        {
            return User.State;
        }

        private static void DefaultSave(string text)
        {
            User.State = text;
            // Written to disk right away, so a change survives the program closing at once.
            User.Save();
        }

        private static int Configured(string name)
        {
            try
            {
                return XmlHelper.Property(XmlHelper.Node(GuiEnvironment.XmlConfig, name), "VALUE", -1);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// A stable key for each source, made once per identity from the
        /// source's key and a running number.
        /// </summary>
        private string PlaceKey(ISurfSource source)
        {
            // Sources without an identity are keyed by the source object itself, so a fresh
            // wrapper each search would get a new place key.
            object identity = source.Identity ?? (object)source;
            return _places.GetValue(identity, delegate (object key)
            {
                // The running number keeps keys apart: two sources with key "A" become "A#1" and
                // "A#2".
                return source.Key + "#" + (++_placeCount)
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
            });
        }

        /// <summary>The kind of the source, or "" when it has none or cannot say.</summary>
        private static string KindOf(ISurfSource source)
        {
            try { return source.Kind ?? ""; }
            catch (Exception) { return ""; }
        }

        public IdeaSurfer() { }
    }
}
