using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>
    /// One message card.
    ///
    /// A source builds one of these and hands it to <see cref="IMessageContext.Deliver"/>.
    /// Everything optional is optional: a source that only wants a one-line note
    /// leaves <see cref="Lines"/> empty.
    /// </summary>
    public sealed class AppMessage
    {
        /// <summary>
        /// How long a card with lines stays on screen before it leaves on its own.
        /// </summary>
        public const int SecondsLong = 20;

        /// <summary>How long a card without lines stays on screen.</summary>
        public const int SecondsShort = 12;

        public string Id = "";
        public string Source = "";
        public string Kind = "";
        public string Title = "";

        /// <summary>The body lines.</summary>
        public List<string> Lines = new List<string>();

        public MessageTone Tone;

        public string Symbol;

        public string ActionLabel;

        /// <summary>Click anywhere on the card does this, if anything.</summary>
        public Action Action;

        /// <summary>
        /// The promo the message belongs to. Null for a real message;
        /// <see cref="IMessageContext.DeliverPromo"/> sets it.
        /// </summary>
        public MessagePromo Promo;

        /// <summary>When it was delivered. Set by <see cref="MessageCenter.Show"/>.</summary>
        public DateTime At;

        /// <summary>How long this card lingers: <see cref="SecondsLong"/> with lines, <see cref="SecondsShort"/> without.</summary>
        public int SecondsOnScreen { get { return Lines == null || Lines.Count == 0 ? SecondsShort : SecondsLong; } }

        public AppMessage Clone()
        {
            return new AppMessage
            {
                Id = Id, Source = Source, Kind = Kind, Title = Title,
                Lines = new List<string>(Lines ?? new List<string>()),
                Symbol = Symbol, Tone = Tone, ActionLabel = ActionLabel, Action = Action,
                At = At,
                Promo = Promo == null ? null : new MessagePromo {
                    Tag = Promo.Tag, Cta = Promo.Cta, PromoId = Promo.PromoId },
            };
        }
    }

    public sealed class MessagePromo
    {
        public string Tag = "";

        public string Cta = "";

        /// <summary>
        /// Which Promotion produced this card.
        /// </summary>
        public string PromoId = "";
    }

    /// <summary>
    /// What is on screen right now, in the order it arrived.
    ///
    /// Four cards fit; a fifth is not held back, it pushes the oldest off the top.
    /// A plain class, no WinForms, so the rules are checked without the screen.
    /// </summary>
    public sealed class MessageStack
    {
        /// <summary>Four cards fit the window.</summary>
        public const int MaxShown = 4;

        private readonly List<AppMessage> _shown = new List<AppMessage>();
        private readonly HashSet<string> _seen = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The cards on screen, oldest first; the host draws them top down.</summary>
        public IReadOnlyList<AppMessage> Shown { get { return _shown; } }

        /// <summary>Show one, or say no. Returns what changed, so the caller knows whether to redraw.</summary>
        public bool Add(AppMessage m)
        {
            // An id is shown at most once per stack: a null message, an empty id or any id seen
            // before, even one already dismissed or expired, is refused.
            if (m == null || string.IsNullOrEmpty(m.Id) || !_seen.Add(m.Id)) return false;
            _shown.Add(m);
            while (_shown.Count > MaxShown) _shown.RemoveAt(0);
            return true;
        }

        /// <summary>Clicked, or the promo's own close button. Always forgotten, so it never returns.</summary>
        public bool Dismiss(string id)
        {
            // The id stays in the seen set, so the same id can never be added again.
            return _shown.RemoveAll(m => m.Id == id) > 0;
        }

        /// <summary>Card-local expiry: <see cref="AppMessage.SecondsOnScreen"/>.</summary>
        public bool Expire(DateTime nowUtc)
        {
            // A card lingers from its At time: one with lines added at 10:00:00 leaves on the
            // first check at or after 10:00:20.
            return _shown.RemoveAll(m => (nowUtc - m.At).TotalSeconds >= m.SecondsOnScreen) > 0;
        }

        /// <summary>"Stop promos" removes the promos already on screen, not the real ones.</summary>
        public bool RemovePromos(string source)
        {
            // Only promo cards of that source go; its real messages stay on screen.
            return _shown.RemoveAll(m => m.Promo != null && m.Source == source) > 0;
        }

        public void Clear()
        {
            _shown.Clear();
        }

        public bool Has(string id)
        {
            return _shown.Any(m => m.Id == id);
        }
    }

    /// <summary>
    /// The application's in-app messages: one stack, the sources that feed it, and
    /// the hook every listener starts and stops on.
    /// </summary>
    public static class MessageCenter
    {
        /// <summary>How often an open message is brought up to date with what may have changed.</summary>
        public const int RecheckSeconds = 30;

        /// <summary>
        /// What the center needs from the application, handed over once.
        /// </summary>
        public sealed class Wiring
        {
            public System.Windows.Forms.Form Main;
            public Func<MessagePlan?> Plan;
            public Func<string> User;
            public Func<string> DataDirectory;

            /// <summary>
            /// The promotions the server sent, if any.
            /// </summary>
            public Func<System.Xml.XmlNode> ServerPromotions;

            /// <summary>Opens the plans page.</summary>
            public Action OpenPlans;
        }

        private static Wiring _wiring;
        private static MessageHost _host;
        private static System.Windows.Forms.Timer _recheck;

        private sealed class Running
        {
            public MessageSource Source;
            public IDisposable Listener;
            public Context Context;
        }

        private static readonly Dictionary<string, Running> _running
            = new Dictionary<string, Running>(StringComparer.Ordinal);
        private static readonly MessageStack _stack = new MessageStack();

        private static MessagePrefs _prefs;
        private static string _prefsUser;
        private static MessagePlan? _plan;
        private static List<Promotion> _promotions = new List<Promotion>();

        /// <summary>Which source's settings card is on screen now, if any.</summary>
        private static string _settingsFor;

        public static bool Started { get { return _wiring != null; } }

        /// <summary>
        /// Launch the listeners. This is the hook every source goes through,
        /// and nothing below here names any one of them.
        /// </summary>
        public static void Start(Wiring wiring)
        {
            // Start runs once: a second call, or wiring with no main window, is ignored until
            // Shutdown clears the wiring.
            if (_wiring != null || wiring == null || wiring.Main == null) return;
            _wiring = wiring;

            _recheck = new System.Windows.Forms.Timer { Interval = RecheckSeconds * 1000 };
            _recheck.Tick += (s, e) => Recheck();
            _recheck.Start();

            // Minimising the main window clears the cards.
            wiring.Main.Resize += (s, e) => { if (wiring.Main.WindowState
                == System.Windows.Forms.FormWindowState.Minimized)
                ClearScreen(); };
            wiring.Main.FormClosed += (s, e) => Shutdown();

            MessageRegistry.Changed += Recheck;
            Recheck();
        }

        /// <summary>
        /// Bring every listener and every open card in line with the plan and the
        /// sources now.
        ///
        /// Run when a source is added, when prefs are saved, and every
        /// <see cref="RecheckSeconds"/> while the application is open.
        /// </summary>
        public static void Recheck()
        {
            if (_wiring == null) return;
            // The timer, registry events and listeners may call in from any thread; the work is
            // always moved to the main window's thread.
            if (_wiring.Main.InvokeRequired)
            {
                _wiring.Main.BeginInvoke(new System.Windows.Forms.MethodInvoker(Recheck));
                return;
            }
            try
            {
                MessagePlan? plan = Safe(_wiring.Plan, null);
                string user = Safe(_wiring.User, "");

                // A new user means new prefs, so every listener is stopped and the screen cleared
                // before the loop restarts those the new prefs want.
                if (_prefs == null || user != _prefsUser)
                {
                    _prefs = PrefsFile().Read(user);
                    _prefsUser = user;
                    StopAll();
                    ClearScreen();
                }
                _plan = plan;

                _promotions = MessagePromotions.Load(Safe(_wiring.DataDirectory, ""), Safe(_wiring.ServerPromotions, null));

                DateTime nowUtc = DateTime.UtcNow;
                DateTime localNow = DateTime.Now;

                // Start or stop each source's listener as wanted.
                foreach (MessageSource source in MessageRegistry.Sources)
                {
                    // With no plan known, no listener is wanted and every running one is stopped.
                    bool wanted = plan.HasValue && source.Listen != null
                        && MessageGate.ListenerWanted(source, plan.Value, nowUtc, localNow, _promotions, _prefs);
                    bool listening = _running.ContainsKey(source.Id);
                    if (wanted && !listening) StartListener(source);
                    else if (!wanted && listening) StopListener(source.Id);
                }

                // A source that has been taken out takes its listener with it.
                foreach (string id in _running.Keys.Where(id => MessageRegistry.Find(id) == null).ToList())
                    StopListener(id);
            }
            catch (Exception e)
            {
                CyleNia.Logging.TILogger.Error("In-app messages: " + e.Message, e);
            }
        }

        private sealed class Context : IMessageContext
        {
            private readonly MessageSource _source;

            /// <summary>
            /// Set when the listener is stopped, so a listener stopped in mid-flight
            /// cannot show anything afterwards.
            /// </summary>
            public bool Detached;

            public Context(MessageSource source) { _source = source; }

            public MessagePlan Plan { get { return _plan.GetValueOrDefault(); } }
            public SourcePrefs Prefs { get { return PrefsOf(_source.Id); } }

            public void SavePrefs() { MessageCenter.SavePrefs(); }

            public bool CanShowNow
            {
                get
                {
                    if (Detached || !AppShowing) return false;
                    // A source whose own window check throws is treated as not showing its window,
                    // so messages still go through.
                    try { return _source.OwnWindowOnScreen == null || !_source.OwnWindowOnScreen(); }
                    catch (Exception) { return true; }
                }
            }

            public Delivery Receive(string kind)
            {
                if (Detached || !_plan.HasValue) return Delivery.Nothing;
                return MessageGate.Receive(_source, _plan.Value, kind, DateTime.UtcNow, DateTime.Now, _promotions, _prefs);
            }

            public bool Deliver(AppMessage message)
            {
                if (message == null) return false;
                // A listener may deliver from its own thread; the stack and the window are only
                // touched on the main window's thread.
                System.Windows.Forms.Form main = _wiring == null ? null : _wiring.Main;
                if (main != null && main.InvokeRequired)
                {
                    try { return (bool)main.Invoke(new Func<bool>(() => Deliver(message))); }
                    catch (InvalidOperationException) { return false; }
                }
                if (!CanShowNow) return false;
                message.Source = _source.Id;

                // A real message, even when a promo is the one that let it through.
                message.Promo = null;
                return Show(message);
            }

            public void DeliverPromo(IEnumerable<AppMessage> messages, Promotion promo)
            {
                // Moved to the main window's thread, as Deliver is.
                System.Windows.Forms.Form main = _wiring == null ? null : _wiring.Main;
                if (main != null && main.InvokeRequired)
                {
                    try { main.Invoke(new Action(() => DeliverPromo(messages, promo))); }
                    catch (InvalidOperationException) { }
                    return;
                }
                if (messages == null || promo == null || !CanShowNow) return;

                // The daily cap is per promotion: stop once it is reached.
                foreach (AppMessage message in messages)
                {
                    if (message == null) continue;
                    // The cap is checked before every message, so a batch stops part way once the
                    // promotion reaches MaxPerDay today; the count uses local time.
                    if (_prefs.Sent(promo.Id, DateTime.Now) >= promo.MaxPerDay) return;

                    message.Source = _source.Id;
                    message.Promo = new MessagePromo { Tag = _source.PromoTag,
                        Cta = promo.Cta ?? _source.DefaultCta, PromoId = promo.Id };
                    if (Show(message))
                    {
                        // Only a card that actually reached the stack counts towards the cap, and
                        // the count is written to disk at once.
                        _prefs.CountSent(promo.Id, DateTime.Now);
                        PrefsFile().Write(_prefsUser, _prefs);
                    }
                }
            }
        }

        private static void StartListener(MessageSource source)
        {
            Running running = new Running { Source = source, Context = ContextFor(source) };
            // The entry is stored before Listen runs, so ContextFor finds this same context while
            // the listener starts; a listener that throws stays registered with no Listener.
            _running[source.Id] = running;
            try { running.Listener = source.Listen(running.Context); }
            catch (Exception e)
            {
                CyleNia.Logging.TILogger.Error("In-app messages: the \"" + source.Id + "\" listener could not start: " + e.Message, e);
            }
        }

        private static void StopListener(string id)
        {
            Running running;
            if (!_running.TryGetValue(id, out running)) return;
            _running.Remove(id);
            // Detached is set before disposing, so a listener still running cannot deliver after
            // it is stopped.
            running.Context.Detached = true;
            try { if (running.Listener != null) running.Listener.Dispose(); }
            catch (Exception e)
            {
                CyleNia.Logging.TILogger.Error("In-app messages: the \"" + id + "\" listener could not stop: " + e.Message, e);
            }
        }

        private static void StopAll()
        {
            foreach (string id in _running.Keys.ToList()) StopListener(id);
        }

        private static void Shutdown()
        {
            StopAll();
            if (_recheck != null) { _recheck.Stop(); _recheck.Dispose(); _recheck = null; }
            if (_host != null) { try { _host.Close(); } catch (Exception) { } _host = null; }
            MessageRegistry.Changed -= Recheck;
            _wiring = null;
        }

        /// The Context a source's own settings and its listener both work from,
        /// so the settings read and save this source's own prefs.
        private static Context ContextFor(MessageSource source)
        {
            Running running;
            // A source with no running listener gets a fresh context, separate from any that
            // starts later.
            return _running.TryGetValue(source.Id, out running)
                ? running.Context : new Context(source);
        }

        /// Whether the application's main window is on screen.
        private static bool AppShowing
        {
            get
            {
                return _wiring != null && !_wiring.Main.IsDisposed
                    && _wiring.Main.Visible
                    && _wiring.Main.WindowState !=
                        System.Windows.Forms.FormWindowState.Minimized;
            }
        }

        // ---------------------------- stack ---------------------------

        /// <summary>Put a message on the stack and redraw.</summary>
        private static bool Show(AppMessage m)
        {
            if (m == null) return false;
            // A card keeps an At already set; otherwise its lifetime counts from now.
            if (m.At == default(DateTime)) m.At = DateTime.UtcNow;
            if (!_stack.Add(m)) return false;
            Redraw();
            return true;
        }

        private static void ClearScreen()
        {
            _stack.Clear();
            if (_host != null) { _host.SetSettingsCard(null); _settingsFor = null; }
            Redraw();
        }

        // ---------------------------- settings --------------------------

        /// <summary>
        /// Open one source's settings, on its own card.
        ///
        /// <paramref name="sourceId"/> is the source's own Id; its
        /// OpenSettings does the building, and
        /// <see cref="ShowSettingsCard"/> shows whatever it came up with.
        /// </summary>
        public static void ShowSettings(string sourceId)
        {
            if (_wiring == null) return;
            MessageSource source = MessageRegistry.Find(sourceId);
            if (source == null || source.OpenSettings == null) return;
            // Settings open only on a plan that always has the source's feature, never through a
            // promotion.
            if (!_plan.HasValue || !source.Always.Contains(_plan.Value)) return;

            _settingsFor = sourceId;
            source.OpenSettings(ContextFor(source));
        }

        /// <summary>
        /// Put one source's settings card on screen (null takes it back off).
        /// </summary>
        public static void ShowSettingsCard(System.Windows.FrameworkElement card)
        {
            if (_wiring == null) return;
            if (card == null) _settingsFor = null;
            Host().SetSettingsCard(card);
            Redraw();
        }
        // --------------------------- placement --------------------------

        /// <summary>Redraw the stacked messages after the chosen corner has changed.</summary>
        public static void PlacementChanged()
        {
            try { Redraw(); }
            catch (Exception e)
            {
                CyleNia.Logging.TILogger.Error("In-app messages could not move to the chosen corner: " + e.Message, e);
            }
        }

        private static void Redraw()
        {
            // No host is created just to draw an empty stack.
            if (_host == null && _stack.Shown.Count == 0) return;
            Host().Draw(_stack.Shown,
                m =>
                {
                    MessageSource s = MessageRegistry.Find(m.Source);
                    return s != null && s.OpenSettings != null;
                });
        }

        private static MessageHost Host()
        {
            if (_host != null) return _host;
            _host = new MessageHost(() => _wiring == null ? null : _wiring.Main);
            _host.Tick += () => { if (_stack.Expire(DateTime.UtcNow)) Redraw(); };
            _host.Dismissed += m => { if (_stack.Dismiss(m.Id)) Redraw(); };
            // The card is removed before its action runs, so an action that throws still leaves
            // the card gone.
            _host.Clicked += m => { _stack.Dismiss(m.Id); Redraw(); Run(m.Action, "open"); };
            _host.PromoClicked += m =>
            {
                _stack.Dismiss(m.Id); Redraw();
                Run(_wiring == null ? null : _wiring.OpenPlans, "open the plans page");
            };
            _host.StopPromos += m =>
            {
                // Stopping promos is stored per source and saved; the following Recheck then stops
                // a listener kept alive only by promotions.
                PrefsOf(m.Source).PromoStopped = true;
                _stack.RemovePromos(m.Source);
                SavePrefs(); Redraw();
            };
            _host.GearClicked += m => ShowSettings(m.Source);
            return _host;
        }

        private static void Run(Action action, string what)
        {
            if (action == null) return;
            try { action(); }
            catch (Exception e)
            {
                CyleNia.Logging.TILogger.Error("In-app messages could not " + what + ": " + e.Message, e);
            }
        }

        // ---------------------------- prefs ---------------------------

        /// <summary>One source's prefs for the user now.</summary>
        public static SourcePrefs PrefsOf(string sourceId)
        {
            // Prefs may be read before Start's first Recheck; this read does not set the prefs
            // user, so the first Recheck reads them again.
            if (_prefs == null)
                _prefs = PrefsFile().Read(Safe(_wiring == null ? null : _wiring.User, ""));
            return _prefs.For(sourceId);
        }

        /// <summary>Write the prefs this instant and bring the listeners in line with them.</summary>
        public static void SavePrefs()
        {
            if (_wiring == null || _prefs == null) return;
            PrefsFile().Write(_prefsUser, _prefs);
            Recheck();
        }

        private static MessagePrefsFile PrefsFile()
        {
            return MessagePrefsFile.InDataFolder(
                Safe(_wiring == null ? null : _wiring.DataDirectory, ""));
        }

        /// <summary>
        /// Any failure or missing reader yields the fallback, so one bad callback never stops a
        /// recheck.
        /// </summary>
        private static T Safe<T>(Func<T> read, T fallback)
        {
            if (read == null) return fallback;
            try { return read(); }
            catch (Exception) { return fallback; }
        }
    }
}
