using System;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.AIAssistant;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.AssistantV2.Holly;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// A dockable window holding the AI assistant's conversation.
    /// </summary>
    public sealed class AssistantWindowV2 : DockableWindowV2
    {
        public const string FORM_TYPE = "AI_ASSISTANT_WINDOW_V2";

        private static readonly WindowIconCache AssistantIcon = new WindowIconCache("AI_ASSISTANT_WINDOW");
        private readonly IConnectionMaster _connectionMaster;
        private readonly AssistantController _controller;
        /// <summary>
        /// Fires when a question is added to the conversation of any assistant window. The argument is the message holding
        /// that question.
        /// </summary>
        public static event Action<AssistantMessage> QuestionAsked;

        /// <summary>Announces a question that was just asked, so any assistant interface can learn about it.</summary>
        public static void AnnounceQuestion(AssistantMessage message)
        {
            // The delegate is read once into a local so a listener unsubscribing mid-loop cannot
            // null it between the check and the loop.
            Action<AssistantMessage> asked = QuestionAsked;
            if (asked == null)
                return;
            // Each listener is called on its own so one that throws neither stops the rest nor
            // reaches the code that added the question.
            foreach (Action<AssistantMessage> listener in asked.GetInvocationList())
            {
                try { listener(message); }
                catch (Exception ex) { AssistantController.ProblemWriter?.Invoke("AI Assistant: a listener to a question asked threw: " + ex.Message, ex); }
            }
        }
        /// <summary>
        /// Fires when a setup window is announced as opened for the assistant, so a listener can watch it.
        /// </summary>
        public static event Action<Form> SetupWindowOpened;

        /// <summary>Announces a setup window the assistant just opened, so a listener can watch it.</summary>
        public static void AnnounceSetupWindow(Form window)
        {
            // Same pattern as AnnounceQuestion: one snapshot of the delegate, and each listener
            // isolated so a throw is written down rather than passed on.
            Action<Form> opened = SetupWindowOpened;
            if (opened == null)
                return;
            foreach (Action<Form> listener in opened.GetInvocationList())
            {
                try { listener(window); }
                catch (Exception ex) { AssistantController.ProblemWriter?.Invoke("AI Assistant: a listener to a window opened threw: " + ex.Message, ex); }
            }
        }
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        /// <summary>How often the summary of what the app is showing is refreshed while the window is visible.</summary>
        public static readonly TimeSpan SnapshotRefresh = TimeSpan.FromMinutes(5);

        /// <param name="face">
        /// Which interface it wears, defaulting to the one chosen in the settings.
        /// </param>
        /// <param name="server">
        /// The server it talks to, defaulting to an HTTP assistant server.
        /// </param>
        public AssistantWindowV2(IConnectionMaster connectionMaster, IAssistantServer server = null, AssistantFace? face = null)
        {
            _connectionMaster = connectionMaster;
            Name = "AssistantWindowV2";
            Text = "AI Assistant v2";
            ClientSize = ScaledDefaultClientSize;
            MinimumSize = FloatingMinimumSize;
            BackColor = System.Drawing.Color.FromArgb(0x05, 0x08, 0x0B);

            // The controller hands its work back to the thread this window is being built on.
            var dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            // Without a server given, an HTTP one is made with no arguments. Every callback the
            // controller raises is queued back onto this window's dispatcher rather than run on
            // the worker that produced it.
            _controller = new AssistantController(server ?? new HttpAssistantServer(null, null), AssistantProfile.Full(),
                action => dispatcher.BeginInvoke(action));
            // Which face the window wears is decided once, at construction.
            _face = AssistantFaces.Create(face ?? AssistantFaces.FromSettings(), _controller, _names.NameFor(TIUserSession.TokenNew),
                AssistantFaces.Chosen(AssistantFaces.HeroSetting()));
            // Read once here, so a host that assigns OpenSetup after this window is built leaves
            // this face still believing setups cannot be opened.
            _face.CanOpenSetups = OpenSetup != null;
            _face.SetupActivated += OnSetupActivated;
            _controller.SetupFound += OnSetupFound;
            // Only the user's own messages count as questions. Replies and other roles are neither
            // recorded nor announced.
            _controller.MessageAdded += message =>
            {
                if (message.Role != AssistantRole.User)
                    return;
                GuiEnvironment.RecordUseCase("AssistantV2.Ask", _connectionMaster.SendManager);
                AnnounceQuestion(message);
            };

            // The colour set a few lines up is replaced by the face's own as soon as the face
            // exists, and kept in step through ColorsChanged.
            BackColor = _face.BackgroundColor;
            _face.ColorsChanged += () => BackColor = _face.BackgroundColor;
            Controls.Add(new System.Windows.Forms.Integration.ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _face.Element,
            });
            // Lets the face know when it is hidden or shown again, not only when the window first
            // appears.
            VisibleChanged += delegate { _face.SetShown(Visible); };
            ShowSparkle();
            // A static event, so it holds this window until OnFormClosed removes the handler.
            ModernThemeService.Changed += OnThemeChanged;
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            // Without a valid token the user's first name is not known yet, so it is fetched and handed to the face once
            // the token is there.
            if (!TIUserSession.TokenNewIsValid())
                System.Threading.Tasks.Task.Run(() => AIAssistantAuth.EnsureToken()).ContinueWith(task =>
                    dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The continuation runs even when the token fetch failed, so the name can
                        // still be null here. The disposed check covers a window closed while the
                        // fetch was out.
                        string name = _names.NameFor(TIUserSession.TokenNew);
                        if (name != null && !IsDisposed)
                            _face.SetFirstName(name);
                    })));
        }

        protected override System.Drawing.Size DefaultClientSize => new System.Drawing.Size(1000, 680);
        protected override string LinkChannel
        {
            get => _linkChannel;
            set => _linkChannel = value;
        }
        protected override System.Windows.Media.Geometry FrameGlyph => ModernIcons.Get("Mc.Icon.Assistant");
        protected override bool ShowsLinkDot => false;

        /// <summary>
        /// The conversation, exposed so a caller can hand a question straight to it.
        /// </summary>
        public AssistantController Controller => _controller;

        /// <summary>
        /// Hands a chart reading - the question, the reply and optionally the symbol, timeframe and briefing it is about - to
        /// the conversation.
        /// </summary>
        public System.Threading.Tasks.Task ReadChart(string question, string message, string symbol = null, int? timeframeMinutes = null,
            string briefing = null)
        {
            GuiEnvironment.RecordUseCase("AssistantV2.ReadChart", _connectionMaster.SendManager);
            return _controller.ReadChartAsync(question, message, symbol, timeframeMinutes, briefing);
        }

        /// <summary>Which interface it wears.</summary>
        public IAssistantFace Face => _face;

        /// <summary>The chat screen, when the basic face is on. Null under any other face.</summary>
        public AssistantChatView View
        {
            get
            {
                BasicAssistantFace basic = _face as BasicAssistantFace;
                return basic != null ? basic.View : null;
            }
        }

        /// <summary>The Hero's own screen, when that is the one on. Null under the basic chat.</summary>
        internal HollyChatView CoachHolly => _face as HollyChatView;

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _face.FocusInput();
            // The Hero face gets a summary of the app for its welcome, refreshed on a timer while the window is visible and
            // not minimized.
            if (_face is HollyChatView)
            {
                // Called without awaiting, so a slow or failing snapshot never holds up the window
                // appearing.
                _controller.WelcomeSnapshotAsync();
                // 5 minutes is 300000 ms, which fits in the Interval int. A value over about 24.8
                // days would overflow it.
                _snapshotTimer = new System.Windows.Forms.Timer { Interval = (int)SnapshotRefresh.TotalMilliseconds };
                _snapshotTimer.Tick += (s, a) =>
                {
                    // Ticks keep coming while the window is hidden or minimized. They are only
                    // skipped, which saves a call to the service.
                    if (Visible && WindowState != FormWindowState.Minimized)
                        _controller.RefreshWelcomeSnapshotAsync();
                };
                _snapshotTimer.Start();
            }
        }

        private void ShowSparkle()
            => Icon = AssistantTitleIcon.Current();

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // The theme can change while the window is closing, and invoking onto a disposed
            // handle would throw.
            if (IsDisposed || Disposing)
                return;
            // The theme event may be raised off the UI thread, and the form icon must be set on
            // the thread that owns the handle.
            if (InvokeRequired)
                BeginInvoke(new Action(ShowSparkle));
            else
                ShowSparkle();
        }

        protected override void OnParentChanged(EventArgs e)
        {
            base.OnParentChanged(e);
            // Docking or undocking moves the window under a new parent, which needs the icon set
            // again to show in the new frame or tab.
            ShowSparkle();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            ModernThemeService.Changed -= OnThemeChanged;
            // The timer exists only under the Hero face, hence the null checks.
            _snapshotTimer?.Stop();
            _snapshotTimer?.Dispose();
            _face.Dispose();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// A setup the reader clicked, opened in a window of its kind and marked open in its answer. A setup that cannot be
        /// opened gets a toast instead.
        /// </summary>
        private void OnSetupActivated(AssistantSetup setup)
        {
            if (!CanOpen(setup))
            {
                // Also shown when the host has no OpenSetup at all, since CanOpen checks that too.
                _face.ShowToast("This kind of setup cannot be opened from here. Copy it instead.");
                return;
            }
            GuiEnvironment.RecordUseCase("AssistantV2.OpenSetup", _connectionMaster.SendManager);
            // The answer that named this setup carries the question that was asked, which travels with the setup.
            AssistantMessage answered = AnswerHolding(setup);
            // Marked open only once it is open.
            if (Open(setup, (answered == null) ? null : answered.Question))
                _face.NoteWindowOpened(answered, setup);
        }

        /// <summary>The answer whose setup this is, so what was asked travels with the setup when the window is opened.</summary>
        private AssistantMessage AnswerHolding(AssistantSetup setup)
        {
            // Searched from the newest message back, so when the same setup object sits in more
            // than one message the latest one wins.
            for (int i = _controller.Messages.Count - 1; i >= 0; i--)
            {
                AssistantMessage message = _controller.Messages[i];
                // Compared by reference, so an equal setup from a different answer does not match.
                if (ReferenceEquals(message.Setup, setup) || message.Setups.Contains(setup))
                    return message;
            }
            return null;
        }

        /// <summary>
        /// A setup found in an answer to a request for a window, opened by itself rather than at a button. Only grids and
        /// charts are opened this way.
        /// </summary>
        private void OnSetupFound(AssistantMessage message, AssistantSetup setup)
        {
            // Opening by itself only happens when the question asked for a window. Other answers
            // just list the setup for the user to click.
            if (!message.Intent.IsWindowRequest() || !CanOpen(setup))
                return;
            if (setup.Kind != ConfigurationType.Grid && setup.Kind != ConfigurationType.Chart)
                return;
            GuiEnvironment.RecordUseCase("AssistantV2.AutoOpenSetup", _connectionMaster.SendManager);
            // Names what it opened, because no click said so.
            if (Open(setup, message.Question))
            {
                // "Opened a chart: Name", or without the name part when the setup has none.
                _face.ShowToast("Opened " + ModernConfig.AssistantLink.DescribeWithArticle(setup.Kind.Value) + (string.IsNullOrWhiteSpace(setup.Name) ? "" : ": " + setup.Name));
                _face.NoteWindowOpened(message, setup);
            }
        }

        /// <summary>Whether the setup has a kind and a configuration, and the host can open windows at all.</summary>
        private static bool CanOpen(AssistantSetup setup)
            => setup != null && setup.Kind != null && OpenSetup != null && !string.IsNullOrWhiteSpace(setup.Config);

        /// <summary>
        /// Opens the setup through <see cref="OpenSetup"/>. False, with a toast, rather than a crash when that fails.
        /// </summary>
        /// <param name="question">
        /// What the reader asked, which decides whether the configuration is opened live or as asked.
        /// </param>
        private bool Open(AssistantSetup setup, string question)
        {
            // Whatever the host's opener throws is turned into a toast, so a bad configuration
            // cannot bring down the chat.
            try
            {
                // Kind is known to be non-null here because both callers check CanOpen first.
                OpenSetup(setup.Kind.Value, AssistantSetupFinder.LiveUnlessAsked(setup.Config, question),
                    IsDocked);
                return true;
            }
            catch (Exception ex)
            {
                _face.ShowToast("Could not open the setup: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Opens a setup in whatever window the host has for it. The arguments are the kind of setup, its configuration, and
        /// whether this window is docked.
        /// </summary>
        public static Action<ConfigurationType, string, bool> OpenSetup;
        private readonly AssistantUserName _names = AssistantUserName.ForUser();
        private readonly IAssistantFace _face;
        private Timer _snapshotTimer;

        public override WindowIconCache WindowIconCache => AssistantIcon;

        public override void SaveLayout(XmlNode parent)
        {
            XmlNode description = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize);
            description.SetProperty("CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
            description.SetProperty("LINK_CHANNEL", _linkChannel);
            // Only the face that is on has its settings saved. Restore reads the same keys under
            // the same faces.
            if (View != null)
                description.SetProperty("EXAMPLES_OPEN", View.ExamplesOpen);
            if (CoachHolly != null)
            {
                description.SetProperty("AVATAR_WIDTH", (int)Math.Round(CoachHolly.AvatarWidth));
                description.SetProperty("AVATAR_COLLAPSED", CoachHolly.AvatarCollapsed);
            }
        }

        public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode = false,
            string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false, dockPanelMode,
                mainDockPanelName, mainDockPanelTitle, dockPanelID);
            // When the attribute is missing, the current channel is kept as the default.
            _linkChannel = description.Property("LINK_CHANNEL", _linkChannel);
            if (View != null)
                View.ExamplesOpen = description.Property("EXAMPLES_OPEN", true);
            if (CoachHolly != null)
            {
                // 292 is the avatar width used when the layout holds none.
                CoachHolly.AvatarWidth = description.Property("AVATAR_WIDTH", 292);
                CoachHolly.AvatarCollapsed = description.Property("AVATAR_COLLAPSED", false);
            }
            // Runs after the restore, which may have docked the window, so the channel read from
            // the layout is brought into line with that dock state.
            KeepLinkChannelToDockState();
        }

        public static void RegisterLayout()
        {
            LayoutManager.Instance().AddRestoreRule(FORM_TYPE, (XmlNode description, bool ignorePosition, bool cascadePosition,
                bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID) =>
            {
                IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster(description.Property("CONNECTION", ""));
                // A layout saved for a connection that no longer exists is dropped quietly,
                // without a window.
                if (connectionMaster == null)
                    return;
                AssistantWindowV2 window = new AssistantWindowV2(connectionMaster);
                window.Restore(description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
                if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                {
                    // The flag is consumed here, so only the first window restored after a menu
                    // click gets the opening position.
                    GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                    GuiEnvironment.SetWindowOpeningPosition(window);
                }
            });
        }
    }
}
