/*
 * Runs Holly's chat window: a WPF control that mirrors an AssistantController's message list, lays
 * out her portrait column and rewards each answer with engagement feedback. Controller events come
 * in through OnMessageAdded, OnMessageChanged, OnBusyChanged and OnCleared. Each message gets one
 * MessageVisual in _visuals, and Render rebuilds its body, extras, footer and rating panels from
 * the message's current state. While a reply streams, its changes are batched through a 60 ms
 * timer. ArrangeForSize decides from the control's size whether the portrait sits inline, floats
 * over the chat or is put away, and which blocks still fit. Engagement results from the shared
 * store drive the XP floats, the queued badge cards and the confetti, and Dispose detaches from
 * every shared event source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.AssistantV2.Holly {
    /// <summary>
    /// Holly's conversational window. The layout is fixed: one column carrying Holly's
    /// living portrait and what she can do, and one column that is the conversation,
    /// with the composer under it.
    ///
    /// Below a height the portrait, the tagline and the quick actions stop
    /// appearing, one step at a time, so what remains is never clipped. Every question
    /// can still be asked. Quick actions are only the examples.
    /// </summary>
    public partial class HollyChatView : UserControl, IAssistantFace, IDisposable {
        /// <summary>Supplies one moment's market reading. Swapped out by tests so the greeting is deterministic.</summary>
        public static Func<MarketMoment> MarketNow = AssistantMarketClock.Now;

        /// <summary>
        /// Source of the conversation and its events; subscribed in the constructor and
        /// unsubscribed in Dispose, so every handler below runs only while this view is alive.
        /// </summary>
        private readonly AssistantController _controller;
        /// <summary>
        /// One visual per message, added in OnMessageAdded and emptied in OnCleared; Render,
        /// Rerender and RefreshDirty can only reach a message that is in here.
        /// </summary>
        private readonly Dictionary<AssistantMessage, MessageVisual> _visuals = new Dictionary<AssistantMessage, MessageVisual>();
        /// <summary>
        /// Streaming messages whose text changed since the last refresh tick; a set, so many
        /// changes inside one 60 ms window cost a single Render.
        /// </summary>
        private readonly HashSet<AssistantMessage> _dirty = new HashSet<AssistantMessage>();
        /// <summary>
        /// Every small face ellipse currently on screen (the welcome row and each assistant row),
        /// so OnHeroReady can give all of them the portrait brush once it exists.
        /// </summary>
        private readonly List<Ellipse> _faces = new List<Ellipse>();
        /// <summary>
        /// Started only when a streaming change is queued and not already running; RefreshDirty
        /// stops it on its first tick.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        /// <summary>
        /// ShowToast restarts this, so the newest toast always gets the full four seconds before it
        /// is hidden.
        /// </summary>
        private readonly DispatcherTimer _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Where each setup answer's nail-it card stands; a message with no entry gets its stage
        /// from its FeedbackVote. Vote sets Thanked, and a failed send removes the entry again.
        /// </summary>
        private readonly Dictionary<AssistantMessage, RatingStage> _rating = new Dictionary<AssistantMessage, RatingStage>();
        /// <summary>
        /// Badge cards waiting their turn; only one is on screen at a time, and _badgeShowing is
        /// true while one is.
        /// </summary>
        private readonly Queue<Action> _badgeQueue = new Queue<Action>();
        private readonly Random _random = new Random();
        /// <summary>
        /// The width the user asked for; ArrangeForSize still clamps what is shown to the room the
        /// window leaves.
        /// </summary>
        private double _avatarWidth = DefaultAvatarWidth;
        private bool _badgeShowing;
        /// <summary>
        /// Collapsed means she was put away on purpose; overlay means she was called out over a
        /// narrow chat. ArrangeForSize clears the overlay whenever the window becomes wide.
        /// </summary>
        private bool _avatarCollapsed;
        private bool _avatarOverlay;
        /// <summary>
        /// Set by the host through SetShown; UpdatePlayback stops the portrait's animation when
        /// this is false.
        /// </summary>
        private bool _shown = true;
        /// <summary>
        /// True while the view should follow new content to the bottom; OnScrollChanged clears it
        /// when the user scrolls up.
        /// </summary>
        private bool _stickToBottom = true;
        private string _firstName;
        private DictationController _dictation;
        /// <summary>
        /// The placeholder saved when dictation replaces it; null means nothing is saved, so the
        /// first non-idle state is the only one that stores it.
        /// </summary>
        private string _hintBeforeDictation;
        private readonly EngagementStore _store;
        /// <summary>
        /// Once a minute the greeting is recomputed, but only while the headline is showing.
        /// </summary>
        private readonly DispatcherTimer _marketTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        /// <summary>
        /// The quick-action chips and the welcome row, rebuilt by BuildWelcome; _welcomeMark is the
        /// welcome row's face, tracked so it can leave _faces with the row.
        /// </summary>
        private WrapPanel _chips;
        private FrameworkElement _welcome;
        private Ellipse _welcomeMark;
        private TextBlock _welcomeText;
        /// <summary>
        /// Compact auto-load messages the user expanded with Show details; IsCompact treats them as
        /// full answers from then on.
        /// </summary>
        private readonly HashSet<AssistantMessage> _detailed = new HashSet<AssistantMessage>();
        private bool _disposed;
        private bool _canOpenSetups;
        /// <summary>
        /// The configuration string behind the proposal card; null when the card is hidden or shows
        /// a problem, so Use this setup then raises nothing.
        /// </summary>
        private string _proposalConfig;
        /// <summary>
        /// The answer the header thumbs vote on, chosen by UpdateFeedback; null disables both
        /// thumbs.
        /// </summary>
        private AssistantMessage _voteTarget;
        /// <summary>
        /// Headline and time of the auto-load market snapshot, fed to the greeting subtitle. Null
        /// means none has arrived yet; an empty string still counts as arrived.
        /// </summary>
        private string _welcomeVerdict;
        private DateTime? _welcomeAsOf;
        private HollyHero _hero;
        private HollyHeroKind _heroKind;

        /// <summary>
        /// Raised by the back button, which is shown only for configuration profiles.
        /// </summary>
        public event Action BackRequested;

        /// <summary>A complete setup is back but has not been applied.</summary>
        public event Action<AssistantSetup> SetupReady;

        /// <summary>
        /// Raised with a setup when its Open button is clicked or a collaborate link resolves to
        /// one.
        /// </summary>
        public event Action<AssistantSetup> SetupActivated;

        /// <summary>
        /// Raised with the proposal's configuration string when Use this setup is clicked.
        /// </summary>
        public event Action<string> ProposalAccepted;

        /// <summary>
        /// Raised after the accent is reapplied, so a host can follow her colors.
        /// </summary>
        public event Action ColorsChanged;

        /// <summary>The avatar column starts at this width.</summary>
        public const double DefaultAvatarWidth = 292;
        /// <summary>
        /// Layout limits: the window counts as wide at 630 px (420 for the conversation plus 210
        /// for her column). An inline column stays within 210 to 560 px, and the overlay is 260 px
        /// wide.
        /// </summary>
        public const double MinAvatarWidth = 210;
        public const double MaxAvatarWidth = 560;
        public const double MinConversationWidth = 420;
        public const double OverlayAvatarWidth = 260;

        /// <summary>
        /// Wires everything up front; the view then reacts only to events. The store falls back to
        /// the shared one when none is given.
        /// </summary>
        public HollyChatView(AssistantController controller, string firstName = null,
                             HollyHeroKind hero = HollyHeroKind.Video, EngagementStore store = null) {
            _controller = controller;
            _firstName = firstName;
            _store = store ?? EngagementStore.Shared;
            InitializeComponent();
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            // Unloaded drops the theme and font registrations, so each Loaded registers them
            // again; on the first load this replaces the constructor's registration. IsLoaded is
            // now true, so playback may start.
            Loaded += delegate {
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                RefreshColors();
                UpdatePlayback();
            };
            // IsLoaded is false here, so UpdatePlayback stops the animation.
            Unloaded += delegate {
                ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources);
                UpdatePlayback();
            };
            IsVisibleChanged += delegate { UpdatePlayback(); };
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;

            // Title, placeholder and back button come from the controller's profile and are set
            // once here.
            var profile = controller.Profile;
            TitleText.Text = HollyText.Title(profile);
            InputHint.Text = HollyText.Placeholder(profile);
            BackButton.Visibility = profile.IsConfiguration ? Visibility.Visible : Visibility.Collapsed;

            // PutHero runs before the picker is used because it also marks which swatch is chosen.
            PutHero(hero);
            LoadPickerFaces();
            PickBrunette.Click += delegate { ChooseHero(HollyHeroKind.Video); };
            PickBlonde.Click += delegate { ChooseHero(HollyHeroKind.Blonde); };
            HeroPicker.MouseEnter += delegate { HeroPicker.Opacity = 1; };
            HeroPicker.MouseLeave += delegate { HeroPicker.Opacity = 0.8; };
            // Another view may pick a different hero; OnStoreHeroChanged follows that choice here.
            _store.HeroChanged += OnStoreHeroChanged;

            _store.Changed += OnStoreChanged;

            // Putting her away ends both the inline column and the overlay.
            CollapseButton.Click += delegate { _avatarCollapsed = true; _avatarOverlay = false; ArrangeForSize(); };
            HeaderFace.MouseLeftButtonUp += delegate { ShowAvatar(); };
            // The dragged width becomes the preference; ArrangeForSize then clamps the column to
            // it.
            AvatarSplitter.DragCompleted += delegate { if (SideColumn.ActualWidth > 0) _avatarWidth = SideColumn.ActualWidth; ArrangeForSize(); };
            // During a drag only her height is recomputed; the full layout waits for the drag to
            // end.
            AvatarSplitter.DragDelta += delegate { SizeHero(); };
            SidePanel.SizeChanged += delegate { SizeHero(); };

            MicButton.Click += delegate { ToggleDictation(); };

            RewardsPill.Click += delegate { OpenBadges(); };
            // A click anywhere on the dimmed layer outside the card closes the badges.
            BadgesLayer.MouseDown += delegate(object s, MouseButtonEventArgs e) {
                if (!IsInside(e.OriginalSource as DependencyObject, BadgesCard)) BadgesLayer.Visibility = Visibility.Collapsed;
            };

            BackButton.Click += delegate { BackRequested?.Invoke(); };
            NewChatButton.Click += delegate { StartOver(); };
            SendButton.Click += delegate { SendOrStop(); };
            // The config is read before HideProposal, because HideProposal sets it to null.
            UseSetupButton.Click += delegate {
                var config = _proposalConfig;
                HideProposal();
                if (config != null) ProposalAccepted?.Invoke(config);
            };
            KeepAskingButton.Click += delegate { HideProposal(); Input.Focus(); };
            HelpfulButton.Click += delegate { Vote("up"); };
            NotHelpfulButton.Click += delegate { Vote("down"); };

            // Indexes 0, 1 and 2 pick the platform, explain and market prompts in QuickText.
            QuickPlatform.Click += delegate { UseText(QuickText(0)); };
            QuickExplain.Click += delegate { UseText(QuickText(1)); };
            QuickMarket.Click += delegate { UseText(QuickText(2)); };

            MoreButton.Click += delegate { OpenMenu(); };
            // Clicks outside the menu card close the menu.
            MenuLayer.MouseDown += delegate(object sender, MouseButtonEventArgs e) {
                if (!IsInside(e.OriginalSource as DependencyObject, MenuCard)) CloseMenu();
            };
            MenuNewChat.Click += delegate { CloseMenu(); StartOver(); };
            MenuCopy.Click += delegate { CloseMenu(); CopyText(Transcript(), "Copied the conversation"); };

            Input.PreviewKeyDown += OnInputKeyDown;
            Input.TextChanged += delegate { UpdateInput(); };
            Input.GotKeyboardFocus += delegate { LightInput(true); };
            Input.LostKeyboardFocus += delegate { LightInput(false); };
            // Escape closes one thing per press, the topmost first: the menu, then the badges,
            // then the overlaid portrait.
            PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.Key != Key.Escape) return;
                if (MenuLayer.Visibility == Visibility.Visible) { CloseMenu(); e.Handled = true; }
                else if (BadgesLayer.Visibility == Visibility.Visible) { BadgesLayer.Visibility = Visibility.Collapsed; e.Handled = true; }
                else if (_avatarOverlay) { _avatarOverlay = false; ArrangeForSize(); e.Handled = true; }
            };

            // The market timer starts now and keeps ticking until Dispose, even while the greeting
            // is hidden.
            Scroller.ScrollChanged += OnScrollChanged;
            SizeChanged += delegate { ArrangeForSize(); };
            _refreshTimer.Tick += delegate { RefreshDirty(); };
            _toastTimer.Tick += delegate { _toastTimer.Stop(); ToastBorder.Visibility = Visibility.Collapsed; };
            _marketTimer.Tick += delegate { if (HeadlineShowing) UpdateGreeting(); };
            _marketTimer.Start();

            // Controller events; Dispose removes every one of these.
            _controller.MessageAdded += OnMessageAdded;
            _controller.MessageChanged += OnMessageChanged;
            _controller.BusyChanged += OnBusyChanged;
            _controller.Cleared += OnCleared;
            _controller.SetupFound += OnSetupFound;

            // Initial state. ArrangeForSize returns at once while ActualWidth is still 0, so the
            // real layout comes from the first SizeChanged.
            ApplyAccent();
            BuildWelcome();
            UpdateInput();
            UpdateFeedback();
            UpdateRewards();
            ArrangeForSize();
        }

        public UIElement Element { get { return this; } }
        public AssistantController Controller { get { return _controller; } }
        public HollyHero Hero { get { return _hero; } }

        /// <summary>
        /// Setting this rebuilds every visual, because the Open button on a setup offer depends on
        /// it.
        /// </summary>
        public bool CanOpenSetups {
            get { return _canOpenSetups; }
            set { _canOpenSetups = value; foreach (var visual in _visuals.Values) Render(visual); }
        }

        /// <summary>Called after login, so a first name that was not known at start-up still changes her greeting.</summary>
        public void SetFirstName(string firstName) {
            // Blank names and the name already held change nothing.
            if (string.IsNullOrWhiteSpace(firstName) || firstName == _firstName) return;
            _firstName = firstName;
            // The greeting is recomputed only while the chat is empty or the headline is still
            // visible.
            if (_visuals.Count == 0 || HeadlineShowing) UpdateGreeting();
        }

        /// <summary>Turns the animation off when the dock leaves the chat face.</summary>
        public void SetShown(bool shown) { _shown = shown; UpdatePlayback(); }

        /// <summary>
        /// Before the control is loaded, a one-shot Loaded handler removes itself and then focuses
        /// the box.
        /// </summary>
        public void FocusInput() {
            if (IsLoaded) Input.Focus();
            else {
                RoutedEventHandler once = null;
                once = delegate { Loaded -= once; Input.Focus(); };
                Loaded += once;
            }
        }

        public string InputText {
            get { return Input.Text; }
            set { Input.Text = value; }
        }

        /// <summary>
        /// Screen bounds of the input frame, taken from FirstRunV2.CoachScreen.Of.
        /// </summary>
        internal System.Drawing.Rectangle? CoachInputBounds() {
            return FirstRunV2.CoachScreen.Of(InputFrame);
        }

        /// <summary>
        /// Returns false before load. Null becomes empty, and the text and caret change only when
        /// they differ, so repeated calls do not move the caret.
        /// </summary>
        internal bool CoachSay(string words) {
            if (!IsLoaded) return false;
            words = words ?? "";
            if (Input.Text != words) {
                Input.Text = words;
                Input.CaretIndex = words.Length;
            }
            return true;
        }

        /// <summary>
        /// Goes straight to SendNow and skips the dictation handling in Send; it returns false when
        /// unloaded, busy or blank.
        /// </summary>
        internal bool CoachSend() {
            if (!IsLoaded || _controller.IsBusy || Input.Text.Trim().Length == 0) return false;
            SendNow();
            return true;
        }

        public bool ProposalShowing { get { return ProposalCard.Visibility == Visibility.Visible; } }
        public bool SidePanelShowing { get { return SidePanel.Visibility == Visibility.Visible; } }
        public bool HeadlineShowing { get { return HeadlineBlock.Visibility == Visibility.Visible; } }
        /// <summary>The greeting's headline line, for tests.</summary>
        public string HeadlineString { get { return HeadlineText.Text; } }
        /// <summary>Holly's opening line, for tests. Empty when she gives none.</summary>
        public string WelcomeString { get { return _welcomeText != null ? _welcomeText.Text : ""; } }
        /// <summary>How many quick-action buttons are showing, for tests.</summary>
        public int ExampleCount { get { return _chips != null ? _chips.Children.Count : 0; } }
        /// <summary>Whether the conversation has feedback enabled, for tests.</summary>
        public bool FeedbackEnabled { get { return HelpfulButton.IsEnabled; } }

        /// <summary>
        /// The palette registered for this control's own resources, which SetOwnTheme can make
        /// differ from the app's.
        /// </summary>
        private ModernPalette ThemePalette { get { return ModernThemeService.PaletteFor(Resources); } }

        /// <summary>
        /// Theme events may arrive off the UI thread, so the work is posted. Only visuals carrying
        /// market snapshot JSON are rebuilt; the rest are left as they are.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e) {
            Dispatcher.BeginInvoke(new Action(delegate {
                if (_disposed) return;
                RefreshColors();
                foreach (var visual in _visuals.Values.Where(v => !string.IsNullOrEmpty(v.Message.MarketSnapshotJson)).ToList()) Render(visual);
            }));
        }

        /// <summary>
        /// Every visual is rebuilt, because the text sizes inside them are computed from FontSize
        /// when they are rendered.
        /// </summary>
        private void OnFontChanged(object sender, EventArgs e) {
            Dispatcher.BeginInvoke(new Action(delegate {
                if (_disposed) return;
                foreach (var visual in _visuals.Values.ToList()) Render(visual);
            }));
        }

        private void RefreshColors() {
            ApplyAccent();
            ColorsChanged?.Invoke();
        }

        /// <summary>
        /// The accent is adjusted by HollyAccent for light or dark palettes. The hero glow exists
        /// only on dark palettes, and LightInput runs again so the focused input's glow takes the
        /// new accent.
        /// </summary>
        private void ApplyAccent() {
            var palette = ThemePalette;
            var accent = HollyAccent.For(ModernThemeService.AccentFor(Resources), palette.IsLight);
            palette.ApplyTo(Resources, accent);
            HeroGlow.Effect = palette.IsLight ? null : new DropShadowEffect { Color = accent, BlurRadius = 26, ShadowDepth = 0, Opacity = 0.5 };
            LightInput(Input.IsKeyboardFocusWithin);
        }

        /// <summary>
        /// Gives this view its own palette and optional accent, then refreshes as if the theme had
        /// changed.
        /// </summary>
        public void SetOwnTheme(ModernPalette palette, Color? accent) {
            ModernThemeService.SetOwn(Resources, palette, accent);
            RefreshColors();
        }

        /// <summary>The background she is actually shown on.</summary>
        public System.Drawing.Color BackgroundColor {
            // Alpha is dropped. When BgBrush is missing or not a solid brush, a fixed dark color
            // is returned instead.
            get {
                var brush = ThemePalette["BgBrush"] as SolidColorBrush;
                if (brush != null) return System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B);
                return System.Drawing.Color.FromArgb(5, 8, 11);
            }
        }

        /// <summary>
        /// Focused: accent border, plus a glow on dark palettes only. Unfocused: the border falls
        /// back to AccentBrushBorder and the glow hides.
        /// </summary>
        private void LightInput(bool focused) {
            if (focused) {
                InputFrame.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                var color = ((SolidColorBrush)(Resources["AccentBrush"] ?? Brushes.Transparent)).Color;
                InputGlow.Effect = ThemePalette.IsLight ? null : new DropShadowEffect { Color = color, BlurRadius = 16, ShadowDepth = 0, Opacity = 0.4 };
                InputGlow.Visibility = ThemePalette.IsLight ? Visibility.Hidden : Visibility.Visible;
            } else {
                InputFrame.SetResourceReference(Border.BorderBrushProperty, "AccentBrushBorder");
                InputGlow.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>Her animation runs only while she is actually on screen.</summary>
        private void UpdatePlayback() {
            // All six conditions must hold; losing any one of them, such as a short window hiding
            // HeroBlock, stops the animation.
            if (_shown && !_disposed && IsLoaded && IsVisible && SidePanel.Visibility == Visibility.Visible && HeroBlock.Visibility == Visibility.Visible) _hero.Start();
            else _hero.Stop();
        }

        /// <summary>
        /// One face brush fills every registered face and the header mark. A null brush leaves them
        /// on their soft accent fill.
        /// </summary>
        private void OnHeroReady() {
            var face = _hero.CreateFaceBrush();
            if (face == null) return;
            foreach (var ellipse in _faces) ellipse.Fill = face;
            HeaderFaceMark.Fill = face;
            UpdatePlayback();
        }

        /// <summary>The portrait style she uses.</summary>
        public HollyHeroKind HeroKind { get { return _heroKind; } }

        /// <summary>Puts her chosen likeness in the avatar column: brunette or blonde, never a mix.</summary>
        private void PutHero(HollyHeroKind kind) {
            // The old hero is unhooked and disposed first, so it can no longer fill faces or keep
            // playing.
            if (_hero != null) { _hero.Ready -= OnHeroReady; _hero.Dispose(); }
            _heroKind = kind;
            _hero = new HollyHero(kind);
            HeroHost.Child = _hero;
            _hero.Ready += OnHeroReady;
            // The "chosen" tag marks which picker swatch matches the hero now shown.
            PickBrunette.Tag = kind == HollyHeroKind.Video ? "chosen" : null;
            PickBlonde.Tag = kind == HollyHeroKind.Blonde ? "chosen" : null;
            // A hero that is already ready at construction is handled at once instead of through
            // Ready.
            if (_hero.IsReady) OnHeroReady();
            UpdatePlayback();
        }

        /// <summary>
        /// Choosing the hero already shown does nothing; otherwise the choice is shown and saved to
        /// the store.
        /// </summary>
        private void ChooseHero(HollyHeroKind kind) {
            if (kind == _heroKind) return;
            PutHero(kind);
            _store.SetHero(kind);
        }

        /// <summary>
        /// Posted to the UI thread; ignored once disposed or when the kind is already shown, which
        /// also keeps this view's own SetHero from rebuilding it.
        /// </summary>
        private void OnStoreHeroChanged(HollyHeroKind kind) {
            Dispatcher.BeginInvoke(new Action(delegate { if (!_disposed && kind != _heroKind) PutHero(kind); }));
        }

        /// <summary>The picker swatches are small faces. Stand them up off the critical path.</summary>
        private void LoadPickerFaces() {
            // Face sources load on the thread pool, and the brushes are built back on the
            // dispatcher. The picker shows only when both faces produced a brush; a faulted or
            // canceled load leaves it as it was.
            Task.Run(() => new[] { HollyHero.FaceSource(HollyHeroKind.Video), HollyHero.FaceSource(HollyHeroKind.Blonde) })
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(delegate {
                    if (_disposed || t.IsFaulted || t.IsCanceled) return;
                    var v = HollyHero.FaceBrush(HollyHeroKind.Video, t.Result[0]);
                    var b = HollyHero.FaceBrush(HollyHeroKind.Blonde, t.Result[1]);
                    if (v != null) PickBrunette.Background = v;
                    if (b != null) PickBlonde.Background = b;
                    HeroPicker.Visibility = v != null && b != null ? Visibility.Visible : Visibility.Collapsed;
                })), TaskScheduler.Default);
        }

        /// <summary>
        /// Parses an invariant-culture UTC stamp and returns local time; an empty or unparseable
        /// string gives null.
        /// </summary>
        private static DateTime? AsOfLocal(string utc) {
            if (string.IsNullOrEmpty(utc) || !DateTime.TryParse(utc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var value)) return null;
            return DateTime.SpecifyKind(value, DateTimeKind.Utc).ToLocalTime();
        }

        /// <summary>Recomputes the headline and the market subtitle from the clock.</summary>
        private void UpdateGreeting() {
            // Configuration profiles never read the market clock. A clock that throws counts as no
            // reading, and the greeting falls back to the reassurance line.
            var profile = _controller.Profile;
            MarketMoment moment = null;
            if (!profile.IsConfiguration) {
                try { moment = MarketNow?.Invoke(); } catch (Exception) { moment = null; }
            }
            HeadlineText.Text = HollyText.Headline(profile, _firstName, DateTime.Now, moment);
            // With a reading, the subtitle is built from the market moment and the snapshot
            // verdict; without one, Reassurance only learns whether a verdict is known. An empty
            // sentence collapses its line.
            var sentence = moment != null ? HollyText.MarketSubtitle(moment, _welcomeVerdict, _welcomeAsOf) : HollyText.Reassurance(profile, _welcomeVerdict != null);
            ReassuranceText.Text = sentence;
            ReassuranceText.Visibility = sentence.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Rebuilds the empty-chat state. It forgets the snapshot verdict, swaps out any old
        /// welcome row and its face, and rebuilds the chips from the profile's examples, so
        /// clearing the chat and starting up look the same.
        /// </summary>
        private void BuildWelcome() {
            var profile = _controller.Profile;
            _welcomeVerdict = null;
            _welcomeAsOf = null;
            UpdateGreeting();
            if (_welcome != null) {
                MessagesPanel.Children.Remove(_welcome);
                _faces.Remove(_welcomeMark);
                _welcome = null;
                _welcomeMark = null;
                _welcomeText = null;
            }
            // One thought, at the size of Holly's chat text.
            var welcome = HollyText.Welcome(profile);
            if (welcome.Length > 0) {
                // The size rounds to the nearest half point: FontSize 12 gives 13.2, which becomes
                // 13.
                _welcomeText = new TextBlock {
                    Text = welcome,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = Math.Round(FontSize * 1.1 * 2) / 2,
                };
                _welcomeText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                _welcome = BuildAssistantRow(_welcomeText);
                // BuildAssistantRow has just added this row's face as the last entry in _faces.
                _welcomeMark = _faces[_faces.Count - 1];
                MessagesPanel.Children.Insert(0, _welcome);
            }
            // OnCleared leaves the old chips in the panel; they are taken out here before the new
            // ones are made.
            if (_chips != null) MessagesPanel.Children.Remove(_chips);
            _chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            foreach (var group in profile.Groups) {
                foreach (var example in group.Examples) {
                    var chosen = example;
                    var chip = new Button {
                        Style = (Style)FindResource("Hl.Chip"),
                        Content = example.Title,
                        ToolTip = example.Message.Length > 140 ? example.Message.Substring(0, 137) + "..." : example.Message,
                    };
                    chip.Click += delegate { UseText(chosen.Message); };
                    _chips.Children.Add(chip);
                }
            }
            // The chips go right after the welcome row, or first when there is none.
            MessagesPanel.Children.Insert(_welcome != null ? 1 : 0, _chips);
            ShowGreeting(true);
        }

        /// <summary>The headline and quick actions belong to the empty chat and go with the first message.</summary>
        private void ShowGreeting(bool on) {
            // Hides or shows the headline and the chips together.
            HeadlineBlock.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (_chips != null) _chips.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Non-configuration profiles use the profile example whose title matches exactly;
        /// otherwise a built-in prompt is used, worded for top lists or alerts.
        /// </summary>
        private string QuickText(int which) {
            var profile = _controller.Profile;
            var titles = new[] { "Ask a platform question", "Explain a configuration", "How's the market doing right now?" };
            if (!profile.IsConfiguration) {
                var example = profile.Groups.SelectMany(g => g.Examples).FirstOrDefault(x => x.Title == titles[which]);
                if (example != null) return example.Message;
            }
            var kind = profile.Kind == ConfigurationType.TopList ? "top lists" : "alerts";
            return new[] {
                "How do the filters in this window work, and which ones matter most?",
                "Explain in plain words what my current setup does.",
                "What kind of " + kind + " suit the market right now?",
            }[which];
        }

        /// <summary>
        /// Only fills the box and puts the caret at the end; nothing is sent.
        /// </summary>
        private void UseText(string text) {
            Input.Text = text;
            Input.CaretIndex = Input.Text.Length;
            Input.Focus();
        }

        /// <summary>
        /// The view is reset in OnCleared when the controller raises Cleared, not here.
        /// </summary>
        private void StartOver() {
            _controller.Clear();
        }

        // ----- avatar column: drag, collapse, expand ---------------------------------

        public double AvatarWidth {
            // NaN or a non-positive width restores the default 292; other values clamp to
            // 210..560, so 600 gives 560 and 100 gives 210.
            get { return _avatarWidth; }
            set {
                _avatarWidth = double.IsNaN(value) || value <= 0 ? DefaultAvatarWidth : Math.Max(MinAvatarWidth, Math.Min(MaxAvatarWidth, value));
                ArrangeForSize();
            }
        }

        /// <summary>
        /// Setting this always ends an overlay.
        /// </summary>
        public bool AvatarCollapsed {
            get { return _avatarCollapsed; }
            set { _avatarCollapsed = value; _avatarOverlay = false; ArrangeForSize(); }
        }

        /// <summary>
        /// The small Holly face opens her. On a window wide enough to hold both the
        /// conversation and the avatar column this parks her left at full height
        /// without covering the chat; on a narrow window she comes out over it.
        /// </summary>
        private void ShowAvatar() {
            // A second click on the header face while she is overlaid puts her away again.
            // Otherwise she overlays only when the window is narrower than 630 px.
            if (_avatarOverlay) { _avatarOverlay = false; ArrangeForSize(); return; }
            _avatarCollapsed = false;
            _avatarOverlay = ActualWidth < MinConversationWidth + MinAvatarWidth;
            ArrangeForSize();
        }

        /// <summary>Decides her width, and which things fit at the current height.</summary>
        private void ArrangeForSize() {
            // Nothing is laid out before the control has a width.
            var width = ActualWidth;
            var height = ActualHeight;
            if (double.IsNaN(width) || width == 0) return;

            // A wide window always drops the overlay. Inline needs wide and not collapsed; overlay
            // needs narrow, a request and not collapsed.
            var wide = width >= MinConversationWidth + MinAvatarWidth;
            if (wide) _avatarOverlay = false;
            bool inline = wide && !_avatarCollapsed;
            bool overlay = !inline && _avatarOverlay && !_avatarCollapsed;

            if (inline) {
                // The column takes the preference capped by 560 and by what leaves 420 px of chat,
                // but never less than 210. At width 800 with a 500 preference: min(560, 500, 380)
                // is 380.
                var w = Math.Max(MinAvatarWidth, Math.Min(Math.Min(MaxAvatarWidth, _avatarWidth), width - MinConversationWidth));
                SideColumn.Width = new GridLength(w);
                // MaxWidth stops the splitter from squeezing the conversation under 420 px.
                SideColumn.MaxWidth = Math.Max(MinAvatarWidth, Math.Min(MaxAvatarWidth, width - MinConversationWidth));
                SideColumn.MinWidth = MinAvatarWidth;
                Grid.SetColumnSpan(SidePanel, 1);
                SidePanel.Width = double.NaN;
                SidePanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                SidePanel.Effect = null;
                Panel.SetZIndex(SidePanel, 0);
            } else {
                // The column is zeroed in both cases; the overlay then spans three columns so it
                // floats over the conversation, raised above it with a shadow.
                SideColumn.MinWidth = 0;
                SideColumn.Width = new GridLength(0);
                if (overlay) {
                    Grid.SetColumnSpan(SidePanel, 3);
                    // 260 px, or 40 px less than the window when narrower: a 280 px window gives
                    // 240.
                    SidePanel.Width = Math.Min(OverlayAvatarWidth, width - 40);
                    SidePanel.HorizontalAlignment = HorizontalAlignment.Left;
                    SidePanel.Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 0, Opacity = 0.55, Color = Colors.Black };
                    Panel.SetZIndex(SidePanel, 20);
                }
            }
            // The header face stands in for her whenever she is not inline, and its tooltip
            // matches what a click will do.
            SidePanel.Visibility = inline || overlay ? Visibility.Visible : Visibility.Collapsed;
            AvatarSplitter.Visibility = inline ? Visibility.Visible : Visibility.Collapsed;
            HeaderFace.Visibility = inline ? Visibility.Collapsed : Visibility.Visible;
            HeaderFace.ToolTip = overlay ? "Put Holly away" : "Show Holly";
            BreatheHeaderFace(!inline);

            // Height thresholds: quick actions and divider at 570, footer at 520, keys hint at
            // 500, portrait and tagline at 470. At 510 the portrait, tagline and keys hint show,
            // and the footer and quick actions do not.
            bool showActions = height >= 570;
            bool showHero = height >= 470;
            QuickActions.Visibility = showActions ? Visibility.Visible : Visibility.Collapsed;
            Divider.Visibility = showActions ? Visibility.Visible : Visibility.Collapsed;
            SideFooter.Visibility = height >= 520 ? Visibility.Visible : Visibility.Collapsed;
            HeroBlock.Visibility = showHero ? Visibility.Visible : Visibility.Collapsed;
            TaglineBlock.Visibility = showHero ? Visibility.Visible : Visibility.Collapsed;
            // The "how to send" line is only printed tall.
            KeysHint.Visibility = height >= 500 ? Visibility.Visible : Visibility.Collapsed;

            // The portrait height and playback follow the visibility just decided; a hidden
            // HeroBlock stops the animation.
            SizeHero();
            UpdatePlayback();
        }

        /// <summary>
        /// Her height is set directly, from the width of the avatar column and
        /// however much the layout above her leaves.
        /// </summary>
        private void SizeHero() {
            // Sized from the panel's own width, or the column's before the panel has one. 36 px is
            // taken for padding, and nothing changes when no width is left.
            var panelWidth = SidePanel.ActualWidth > 0 ? SidePanel.ActualWidth : SideColumn.ActualWidth;
            var available = panelWidth - 36;
            if (available <= 0) return;
            // 160 px of height per 260 px of width, capped by what is left above, with a 90 px
            // floor. A 292 px panel gives 256 available and wants about 157.5; at height 570 with
            // quick actions, 570 - 430 = 140, so it gets 140.
            var wanted = available * 160 / OverlayAvatarWidth;
            var belowStack = ActualHeight - (QuickActions.Visibility == Visibility.Visible ? 430 : 290);
            HeroBlock.Height = Math.Max(90, Math.Min(wanted, Math.Max(90, belowStack)));
        }

        private void BreatheHeaderFace(bool on) {
            // Passing null removes the running animations and returns the properties to their base
            // values.
            if (!on) {
                HeaderFaceGlow.BeginAnimation(UIElement.OpacityProperty, null);
                HeaderFaceGlowScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                HeaderFaceGlowScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                return;
            }
            // A face already breathing keeps its animation, so repeated layouts do not restart it.
            if (HeaderFaceGlow.HasAnimatedProperties) return;
            // 2.1 s each way, reversed and repeated forever, capped at 24 frames per second.
            var opacity = new DoubleAnimation(0.15, 0.5, TimeSpan.FromSeconds(2.1)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
            var scale = new DoubleAnimation(0.92, 1.12, TimeSpan.FromSeconds(2.1)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase() };
            Timeline.SetDesiredFrameRate(opacity, 24);
            Timeline.SetDesiredFrameRate(scale, 24);
            HeaderFaceGlow.BeginAnimation(UIElement.OpacityProperty, opacity);
            HeaderFaceGlowScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            HeaderFaceGlowScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        }

        // ----- header > menu ---------------------------------------------------------

        private void OpenMenu() {
            // Copy is offered only when there is a conversation to copy.
            MenuCopy.IsEnabled = _controller.Messages.Count > 0;
            MenuLayer.Visibility = Visibility.Visible;
        }

        private void CloseMenu() { MenuLayer.Visibility = Visibility.Collapsed; }

        /// <summary>
        /// Walks up from the clicked element and reports whether the container is on the way.
        /// Visual parents are followed where there are any, and logical parents otherwise, so
        /// clicks on text elements such as a Run are still traced.
        /// </summary>
        private static bool IsInside(DependencyObject element, DependencyObject container) {
            for (var current = element; current != null; current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current)) {
                if (current == container) return true;
            }
            return false;
        }

        private string Transcript() {
            // Messages are separated by a blank line, each prefixed with its speaker.
            var builder = new StringBuilder();
            foreach (var message in _controller.Messages) {
                if (builder.Length > 0) builder.AppendLine().AppendLine();
                builder.Append(message.Role == AssistantRole.User ? "You: " : "Holly: ").Append(message.Text);
            }
            return builder.ToString();
        }

        // ----- messages ----------------------------------------------------------------

        private FrameworkElement BuildAssistantRow(UIElement content) {
            // A 38 px column for her face and the rest for content. The face is added to _faces;
            // until the hero is ready it shows the soft accent fill.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var mark = new Ellipse { Width = 28, Height = 28, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, StrokeThickness = 1 };
            mark.SetResourceReference(Shape.StrokeProperty, "AccentBrushBorder");
            var face = _hero.CreateFaceBrush();
            if (face != null) mark.Fill = face;
            else mark.SetResourceReference(Shape.FillProperty, "AccentBrushSoft");
            _faces.Add(mark);
            Grid.SetColumn(mark, 0);
            Grid.SetColumn(content, 1);
            grid.Children.Add(mark);
            grid.Children.Add(content);
            return grid;
        }

        /// <summary>When one line is all Holly says, she shows one line.</summary>
        public bool CompactWelcome { get; set; }

        /// <summary>
        /// Compact only while CompactWelcome is on, for auto-load messages the user has not
        /// expanded.
        /// </summary>
        private bool IsCompact(AssistantMessage message) {
            return CompactWelcome && message.IsAutoLoad && !_detailed.Contains(message);
        }

        /// <summary>Her headline becomes the one line, with the summary after it.</summary>
        private FrameworkElement CompactLine(AssistantMessage message) {
            // The snapshot's momentum headline, in bold and followed by ": summary", is preferred;
            // without a headline the first sentence of the text is used.
            var momentum = message.Snapshot != null ? message.Snapshot.Momentum() : null;
            var text = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = Math.Round(FontSize * 1.1 * 2) / 2 };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            if (momentum != null && !string.IsNullOrWhiteSpace(momentum.Headline)) {
                text.Inlines.Add(new Run(momentum.Headline.Trim()) { FontWeight = FontWeights.SemiBold });
                if (!string.IsNullOrWhiteSpace(momentum.Summary)) text.Inlines.Add(new Run(": " + momentum.Summary.Trim()));
            } else {
                text.Text = FirstSentence(message.Text);
            }
            return text;
        }

        /// <summary>
        /// Holly's text up to the first period or line break, which is what she said in one breath. Pure, so the test
        /// does not need a window: longer than 160 characters is cut at 157 with an ellipsis.
        /// </summary>
        public static string FirstSentence(string text) {
            // Markdown marks # and * are stripped before searching. "## Up *big*. More" becomes
            // "Up big. More", which is cut after the period to "Up big.". A line break is not
            // kept, and a text that begins with the separator is returned whole.
            var normalized = (text ?? "").Replace("#", "").Replace("*", "").Trim();
            var cut = normalized.IndexOfAny(new[] { '.', '\n' });
            var sentence = cut > 0 ? normalized.Substring(0, cut + (normalized[cut] == '.' ? 1 : 0)) : normalized;
            return sentence.Length > 160 ? sentence.Substring(0, 157).TrimEnd() + "…" : sentence;
        }

        /// <summary>
        /// User messages become a right-aligned bubble whose one TextBlock Render updates.
        /// Assistant messages become a row of four stacked panels (body, extras, footer, rating)
        /// that Render clears and refills.
        /// </summary>
        private MessageVisual BuildVisual(AssistantMessage message) {
            var visual = new MessageVisual { Message = message, LastStatus = message.Status };
            if (message.Role == AssistantRole.User) {
                var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = message.Text };
                text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                var bubble = new Border {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    MaxWidth = 680,
                    Padding = new Thickness(14, 9, 14, 10),
                    CornerRadius = new CornerRadius(12, 12, 3, 12),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(44, 0, 0, 16),
                    Child = text,
                };
                bubble.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
                bubble.SetResourceReference(Border.BorderBrushProperty, "AccentBrushBorder");
                visual.UserText = text;
                visual.Root = bubble;
                return visual;
            }

            visual.Body = new StackPanel();
            visual.Extras = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Collapsed until RenderFooter finds something worth showing.
            visual.Footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-4, 6, 0, 0), Visibility = Visibility.Collapsed };
            visual.Rating = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            var content = new StackPanel();
            content.Children.Add(visual.Body);
            content.Children.Add(visual.Extras);
            content.Children.Add(visual.Footer);
            content.Children.Add(visual.Rating);
            visual.Root = BuildAssistantRow(content);
            return visual;
        }

        /// <summary>
        /// A user message hides any proposal. An auto-load message hides only the chips and keeps
        /// the headline; any other message ends the greeting.
        /// </summary>
        private void OnMessageAdded(AssistantMessage message) {
            if (message.Role == AssistantRole.User) HideProposal();
            if (message.IsAutoLoad) {
                if (_chips != null) _chips.Visibility = Visibility.Collapsed;
            } else {
                ShowGreeting(false);
            }
            // The rating of the answer before this one depends on whether it is still
            // the latest answer, so it has to be redrawn when that changes.
            var previous = LastAnswer(message);
            if (previous != null && _visuals.TryGetValue(previous, out var earlier)) RenderRating(earlier);
            // Each real reply records a send, or a refine, with the store; the reward shows
            // quietly, updating the pill without a floating XP label.
            if (message.Role == AssistantRole.Assistant && !message.IsAutoLoad)
                Reward(_store.Record(message.Intent == AssistantIntent.Refine ? EngagementAction.RefineSent : EngagementAction.Sent, DateTime.Now), false);

            var visual = BuildVisual(message);
            _visuals[message] = visual;
            MessagesPanel.Children.Add(visual.Root);
            Render(visual);
            // A new message always pulls the view to the bottom.
            _stickToBottom = true;
            Scroller.ScrollToBottom();
            UpdateFeedback();
        }

        private void OnMessageChanged(AssistantMessage message) {
            // Messages added before a clear, or never seen, are ignored.
            if (!_visuals.TryGetValue(message, out var visual)) return;
            UpdateFeedback();
            // While a reply streams, content-only changes are coalesced into the next
            // 60 ms refresh.
            if (message.Status != visual.LastStatus || !message.IsStreaming) {
                _dirty.Remove(message);
                Render(visual);
            } else {
                _dirty.Add(message);
                if (!_refreshTimer.IsEnabled) _refreshTimer.Start();
            }
        }

        private void RefreshDirty() {
            // The timer stops first; a later change starts it again. The set is copied because
            // Render may not run against a changing set.
            _refreshTimer.Stop();
            foreach (var message in _dirty.ToList()) {
                if (_visuals.TryGetValue(message, out var visual)) Render(visual);
            }
            _dirty.Clear();
        }

        private void Render(MessageVisual visual) {
            var message = visual.Message;
            // Saving the status lets OnMessageChanged spot the next status change.
            visual.LastStatus = message.Status;

            if (message.Role == AssistantRole.User) {
                visual.UserText.Text = message.Text;
                return;
            }
            visual.Body.Children.Clear();

            // Compact messages show their line only when done, nothing on error and the dots
            // otherwise. A streaming reply with no text yet also shows the dots; errors show plain
            // text in the loss color, and everything else is parsed as markdown.
            if (IsCompact(message)) {
                if (message.Status == AssistantMessageStatus.Done) visual.Body.Children.Add(CompactLine(message));
                else if (message.Status != AssistantMessageStatus.Error) visual.Body.Children.Add(ThinkingIndicator());
            } else if (message.IsStreaming && message.Text.Length == 0) {
                visual.Body.Children.Add(ThinkingIndicator());
            } else if (message.Status == AssistantMessageStatus.Error) {
                var text = new TextBlock { Text = message.Text, TextWrapping = TextWrapping.Wrap };
                text.SetResourceReference(TextBlock.ForegroundProperty, "LossBrush");
                visual.Body.Children.Add(text);
            } else {
                // Links go to HandleLink, and text is set half-point-rounded at 1.1 times the font
                // size.
                var renderer = new AssistantMarkdownRenderer(HandleLink, Math.Round(FontSize * 1.1 * 2) / 2);
                visual.Body.Children.Add(renderer.Render(AssistantMarkdown.Parse(message.Text)));
            }
            RenderExtras(visual);
            RenderFooter(visual);
            RenderRating(visual);
        }

        /// <summary>
        /// Searches from the end for the newest assistant message, skipping the one passed in.
        /// </summary>
        private AssistantMessage LastAnswer(AssistantMessage except = null) {
            for (int i = _controller.Messages.Count - 1; i >= 0; i--) {
                var message = _controller.Messages[i];
                if (!ReferenceEquals(message, except) && message.Role == AssistantRole.Assistant) return message;
            }
            return null;
        }

        /// <summary>The three dots with their fade, in the flow because the answer is about to take this space.</summary>
        private FrameworkElement ThinkingIndicator() {
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4), HorizontalAlignment = HorizontalAlignment.Left };
            // Each dot starts 200 ms after the previous one, in a 1.2 s cycle: it brightens to
            // full by 30%, dims back to 0.25 by 70%, then rests.
            for (int i = 0; i < 3; i++) {
                var dot = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(0, 0, 6, 0), Opacity = 0.25 };
                dot.SetResourceReference(Shape.FillProperty, "AccentBrush");
                var animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(1200), RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromMilliseconds(i * 200) };
                animation.KeyFrames.Add(new LinearDoubleKeyFrame(0.25, KeyTime.FromPercent(0)));
                animation.KeyFrames.Add(new LinearDoubleKeyFrame(1.0, KeyTime.FromPercent(0.3)));
                animation.KeyFrames.Add(new LinearDoubleKeyFrame(0.25, KeyTime.FromPercent(0.7)));
                animation.KeyFrames.Add(new LinearDoubleKeyFrame(0.25, KeyTime.FromPercent(1)));
                Timeline.SetDesiredFrameRate(animation, 30);
                dot.BeginAnimation(UIElement.OpacityProperty, animation);
                stack.Children.Add(dot);
            }
            return stack;
        }

        private void RenderExtras(MessageVisual visual) {
            visual.Extras.Children.Clear();
            var setup = visual.Message.Setup;
            // Snapshots are shown only once the answer is done.
            var snapshot = visual.Message.Status == AssistantMessageStatus.Done ? visual.Message.Snapshot : null;
            if (snapshot != null && IsCompact(visual.Message)) {
                visual.Extras.Children.Add(HollySnapshot.BuildCompact(snapshot, FontSize));
                // Show details marks the message as expanded and rebuilds it, so the full snapshot
                // replaces the compact one.
                var more = new Button { Content = "Show details", FontSize = FontSize * 0.9, HorizontalAlignment = HorizontalAlignment.Left, Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 8, 0, 0) };
                more.Style = ModernControls.StyleOf("Mc.QuietButton");
                more.Click += delegate { _detailed.Add(visual.Message); Render(visual); };
                visual.Extras.Children.Add(more);
                // The compact path passes the verdict to the greeting but no time; only the full
                // path below sets _welcomeAsOf.
                if (visual.Message.IsAutoLoad) {
                    _welcomeVerdict = snapshot.Momentum()?.Headline ?? "";
                    UpdateGreeting();
                }
            } else if (snapshot != null) {
                // Prompts from the snapshot start a build only when the controller is idle. The
                // last argument is true for non-configuration profiles only.
                visual.Extras.Children.Add(HollySnapshot.Build(this, snapshot, FontSize, prompt => { if (!_controller.IsBusy) _controller.BuildAsync(prompt); }, !_controller.Profile.IsConfiguration));
                // Her headline and timestamp feed the greeting's subtitle.
                if (visual.Message.IsAutoLoad) {
                    _welcomeVerdict = snapshot.Momentum()?.Headline ?? "";
                    // The snapshot's own time is preferred; otherwise the message's stored UTC
                    // string is parsed.
                    _welcomeAsOf = snapshot.SnapshotTimeUtc != null ? snapshot.SnapshotTimeUtc.Value.ToLocalTime() : AsOfLocal(visual.Message.SnapshotAsOfUtc);
                    UpdateGreeting();
                }
            }
            // Setup offers appear only on finished answers that carry a setup.
            if (setup == null || visual.Message.Status != AssistantMessageStatus.Done) return;
            // Configuration profiles get only a note here; applying goes through the proposal
            // card.
            if (_controller.Profile.IsConfiguration) {
                var note = new TextBlock { Text = "A setup is ready. Review it below, then choose Use this setup.", TextWrapping = TextWrapping.Wrap, FontSize = FontSize * 0.92 };
                note.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                visual.Extras.Children.Add(note);
                return;
            }
            var describe = setup.Kind != null ? CyleNia.TIProGUI.ModernConfig.AssistantLink.Describe(setup.Kind.Value) : "window";
            // A description starting with a lowercase "a" takes "An", any other takes "A"; with no
            // kind the offer reads "A window setup is ready".
            var article = describe.StartsWith("a", StringComparison.Ordinal) ? "An " : "A ";
            var offer = new TextBlock { Text = article + describe + " setup is ready", FontWeight = FontWeights.SemiBold };
            offer.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            // The Open button needs the host's permission and a top-list or alert setup; Copy is
            // always offered.
            if (_canOpenSetups && (setup.Kind == ConfigurationType.TopList || setup.Kind == ConfigurationType.Alert)) {
                var open = new Button { Style = (Style)FindResource("Mc.PrimaryButton"), Content = "Open " + describe + " v2", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
                open.Click += delegate { SetupActivated?.Invoke(setup); };
                buttons.Children.Add(open);
            }
            var copy = new Button { Style = (Style)FindResource("Mc.Button"), Content = "Copy setup", Padding = new Thickness(14, 4, 14, 4) };
            // The link is copied when the setup has one, otherwise the raw configuration.
            copy.Click += delegate { CopyText(setup.Href ?? setup.Config, "Copied the setup"); };
            buttons.Children.Add(copy);
            var panel = new StackPanel();
            panel.Children.Add(offer);
            panel.Children.Add(buttons);
            var border = new Border { Padding = new Thickness(12, 10, 12, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = panel, HorizontalAlignment = HorizontalAlignment.Left };
            border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "AccentBrushBorder");
            visual.Extras.Children.Add(border);
        }

        private void RenderFooter(MessageVisual visual) {
            var message = visual.Message;
            visual.Footer.Children.Clear();
            // The footer shows only on finished, non-error answers with text. Thumbs need a
            // request id and CanBeRated, and the service label appears only when Friendly returns
            // a name.
            var show = !message.IsStreaming && message.Status != AssistantMessageStatus.Error && message.Text.Length > 0;
            visual.Footer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show) return;

            var copy = new Button { Style = (Style)FindResource("Hl.IconButton"), Tag = FindResource("Hl.Icon.Copy"), ToolTip = "Copy this answer", Width = 26, Height = 24 };
            copy.Click += delegate { CopyText(message.Text, "Copied"); };
            visual.Footer.Children.Add(copy);

            if (!string.IsNullOrEmpty(message.RequestId) && message.CanBeRated) {
                visual.Footer.Children.Add(Thumb(message, "up", "Hl.Icon.ThumbUp", "Good answer", "GainBrush"));
                visual.Footer.Children.Add(Thumb(message, "down", "Hl.Icon.ThumbDown", "Not right", "LossBrush"));
            }

            var friendly = AssistantServiceNames.Friendly(message.Service);
            if (friendly != null) {
                var note = new TextBlock { Text = friendly, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, FontSize = FontSize * 0.85 };
                note.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                visual.Footer.Children.Add(note);
            }
        }

        private void CopyText(string text, string done) {
            // Clipboard failures become a toast instead of an exception; null text copies as
            // empty.
            try { Clipboard.SetText(text ?? ""); ShowToast(done); } catch (Exception) { ShowToast("Another program has the clipboard. Try again."); }
        }

        // ----- feedback -------------------------------------------------------------

        /// <summary>
        /// Feedback goes to the latest answer with a request id, and a thumb that is
        /// already chosen does not send the same vote again.
        /// </summary>
        private void UpdateFeedback() {
            // Only the very last message can be the target, and only when it is a finished
            // assistant answer with a request id; a user message at the end disables both thumbs.
            var last = _controller.Messages.Count == 0 ? null : _controller.Messages[_controller.Messages.Count - 1];
            _voteTarget = last != null && last.Role == AssistantRole.Assistant && last.Status == AssistantMessageStatus.Done && !string.IsNullOrEmpty(last.RequestId) ? last : null;
            HelpfulButton.IsEnabled = NotHelpfulButton.IsEnabled = _voteTarget != null;
            ColorVote(HelpfulButton, _voteTarget != null && _voteTarget.FeedbackVote == "up", "AccentBrush");
            ColorVote(NotHelpfulButton, _voteTarget != null && _voteTarget.FeedbackVote == "down", "LossBrush");
        }

        private static void ColorVote(Button button, bool chosen, string brushKey) {
            // Clearing the value hands the foreground back to the button's style.
            if (chosen) button.SetResourceReference(Control.ForegroundProperty, brushKey);
            else button.ClearValue(Control.ForegroundProperty);
        }

        private void Vote(string vote) {
            // Header thumbs vote without a reason; with no target they do nothing.
            if (_voteTarget != null) Vote(_voteTarget, vote, null);
        }

        /// <summary>One small thumb on an answer, colored when it is the one given.</summary>
        private Button Thumb(AssistantMessage message, string vote, string icon, string tip, string chosenBrush) {
            var button = new Button { Style = (Style)FindResource("Hl.IconButton"), Tag = FindResource(icon), ToolTip = tip, Width = 26, Height = 24 };
            // The thumb already given is drawn in its color; clicking it again sends nothing,
            // because Vote drops a repeat without a reason.
            if (message.FeedbackVote == vote) button.SetResourceReference(Control.ForegroundProperty, chosenBrush);
            button.Click += delegate { Vote(message, vote, null); };
            return button;
        }

        private void RenderRating(MessageVisual visual) {
            var message = visual.Message;
            visual.Rating.Children.Clear();
            // Nothing here for unfinished answers or for configuration profiles.
            if (message.Status != AssistantMessageStatus.Done || _controller.Profile.IsConfiguration) return;

            // The follow-up affordances appear only on the latest assistant answer.
            var isLast = LastAnswer() == message;

            // The nail-it card after a reply that produced a setup. One-tap: a thumb up
            // is "Nailed it" and a thumb down opens the miss options below it.
            if (message.Setup != null && !string.IsNullOrEmpty(message.RequestId)) {
                RatingStage stage;
                // Without a recorded stage, an unrated answer asks and a rated one counts as
                // thanked. The thanks line shows only when a stage was recorded in this view, so
                // ratings from before show nothing.
                if (!_rating.TryGetValue(message, out stage)) stage = message.FeedbackVote == null ? RatingStage.Asking : RatingStage.Thanked;
                if (stage == RatingStage.Asking) visual.Rating.Children.Add(NailItCard(message));
                else if (stage == RatingStage.WhatMissed) visual.Rating.Children.Add(WhatMissedCard(message));
                else if (_rating.ContainsKey(message)) visual.Rating.Children.Add(ThanksLine(message.FeedbackVote == "up"
                    ? "Holly's on it. +" + 5 + " XP"
                    : "Thanks. Holly learns from every one. +" + 5 + " XP"));
            }

            // Under the latest answer that was only words, offer to build it instead.
            if (message.Setup == null && message.Service == "gpt-service" && isLast
                && !string.IsNullOrWhiteSpace(message.Question)) {
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                var label = new TextBlock { Text = "Wanted a window, not words?", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
                label.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                var build = new Button { Style = (Style)FindResource("Hl.ChoicePrimary"), Tag = FindResource("Hl.Icon.Hammer"), Content = "Build it instead" };
                build.Click += delegate { if (!_controller.IsBusy) _controller.BuildAsync(message.Question); };
                row.Children.Add(label);
                row.Children.Add(build);
                visual.Rating.Children.Add(row);
            }

            // Follow-up chips appear only under the latest setup with a known kind; each one sends
            // its own words, and only when idle.
            if (message.Setup != null && isLast) {
                if (message.Setup.Kind != null) {
                    var categories = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
                    foreach (var category in NextChanges) {
                        var said = category;
                        var chip = new Button { Style = (Style)FindResource("Hl.Chip"), Content = said, ToolTip = "Change this " + CyleNia.TIProGUI.ModernConfig.AssistantLink.Describe(message.Setup.Kind.Value) };
                        chip.Click += delegate { if (!_controller.IsBusy) _controller.SendAsync(said); };
                        categories.Children.Add(chip);
                    }
                    visual.Rating.Children.Add(categories);
                }
            }
        }

        /// <summary>"Did Holly nail it?" with the one-tap choices.</summary>
        private FrameworkElement NailItCard(AssistantMessage message) {
            // Nailed it sends an up vote. Not quite only moves this card to the reasons and
            // redraws; nothing is sent yet.
            var stack = new StackPanel();
            var question = new TextBlock { Text = "Did Holly nail it?", FontWeight = FontWeights.SemiBold, FontSize = Math.Round(FontSize * 1.15 * 2) / 2, Margin = new Thickness(0, 0, 0, 8) };
            question.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            var yes = new Button { Style = (Style)FindResource("Hl.ChoicePrimary"), Tag = FindResource("Hl.Icon.Check"), Content = "Nailed it" };
            var no = new Button { Style = (Style)FindResource("Hl.Choice"), Tag = FindResource("Hl.Icon.Cross"), Content = "Not quite" };
            yes.Click += delegate { Vote(message, "up", null); };
            no.Click += delegate { _rating[message] = RatingStage.WhatMissed; Rerender(message); };
            var xp = new TextBlock { Text = "+" + 5 + " XP", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold, Margin = new Thickness(4, 0, 0, 0) };
            xp.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            row.Children.Add(yes);
            row.Children.Add(no);
            row.Children.Add(xp);
            stack.Children.Add(question);
            stack.Children.Add(row);
            return RatingCard(stack);
        }

        /// <summary>The miss reasons offered after "Not quite".</summary>
        private static readonly string[] MissReasons = { "Wrong filters", "Wrong time frame", "Wrong kind of window", "It only talked", "Too slow", "Something else" };

        /// <summary>Quick follow-up changes offered under the latest setup.</summary>
        private static readonly string[] NextChanges = { "Only NASDAQ", "Only stocks over $5", "Last 15 minutes instead", "Add relative volume above 2" };

        /// <summary>
        /// Each reason sends a down vote with that reason, which Vote accepts even when the answer
        /// is already down-voted.
        /// </summary>
        private FrameworkElement WhatMissedCard(AssistantMessage message) {
            var stack = new StackPanel();
            var title = new TextBlock { Text = "What missed? One tap tells Holly what to fix.", FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var reasons = new WrapPanel();
            foreach (var reason in MissReasons) {
                var why = reason;
                var button = new Button { Style = (Style)FindResource("Hl.Chip"), Content = why };
                button.Click += delegate { Vote(message, "down", why); };
                reasons.Children.Add(button);
            }
            stack.Children.Add(title);
            stack.Children.Add(reasons);
            return RatingCard(stack);
        }

        private FrameworkElement RatingCard(UIElement content) {
            // Every rating card enters with Pop.
            var border = new Border { Padding = new Thickness(14, 11, 14, 11), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Margin = new Thickness(0, 10, 0, 0), Child = content, HorizontalAlignment = HorizontalAlignment.Left };
            border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            border.SetResourceReference(Border.BorderBrushProperty, "AccentBrushBorder");
            Pop(border);
            return border;
        }

        /// <summary>A check, the same path the answer's other small icons use.</summary>
        private FrameworkElement ThanksLine(string text) {
            // Drawn as a stroked check path in the gain color, then popped in.
            var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            var mark = new Viewbox { Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            var icon = new System.Windows.Shapes.Path { Data = (System.Windows.Media.Geometry)FindResource("Hl.Icon.Check"), StrokeThickness = 2.6, Width = 24, Height = 24,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
            icon.SetResourceReference(Shape.StrokeProperty, "GainBrush");
            mark.Child = icon;
            var word = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeights.SemiBold };
            word.SetResourceReference(TextBlock.ForegroundProperty, "GainBrush");
            stack.Children.Add(mark);
            stack.Children.Add(word);
            Pop(stack);
            return stack;
        }

        private void Rerender(AssistantMessage message) {
            // Messages without a visual, such as those from before a clear, are skipped.
            if (_visuals.TryGetValue(message, out var visual)) Render(visual);
        }

        private async void Vote(AssistantMessage message, string vote, string reason) {
            // A repeat of the same vote without a reason is dropped; a reason always goes through.
            // The first vote on a message is the only one that earns XP.
            if (message == null || (message.FeedbackVote == vote && reason == null)) return;
            var first = message.FeedbackVote == null;
            // The stage moves to Thanked before sending, so the card changes at once; VoteAsync
            // starts and the UI reacts before it is awaited.
            _rating[message] = RatingStage.Thanked;
            try {
                var sent = _controller.VoteAsync(message, vote, reason);
                Rerender(message);
                if (vote == "up") Cheer();
                else PulseHero();
                // A quick thumb counts the same as the full rating, and re-rating never counts twice.
                if (first) Reward(_store.Record(EngagementAction.Rated, DateTime.Now), true);
                await sent;
            } catch (Exception ex) {
                // On failure the stage is forgotten, the card comes back as it was and the error
                // is shown.
                _rating.Remove(message);
                Rerender(message);
                ShowToast("Could not send your feedback: " + AssistantErrors.Explain(ex));
            }
        }

        /// <summary>Rewards opening a window from one of her setups.</summary>
        public void NoteWindowOpened(AssistantMessage message, AssistantSetup setup) {
            // The question and the setup name are joined and passed to IsAboutGaps. The reward is
            // loud, and the message is redrawn.
            if (setup == null) return;
            var gaps = (message != null ? message.Question : "") + " " + setup.Name;
            Reward(_store.Record(EngagementAction.WindowOpened, DateTime.Now, setup.Kind, AssistantEngagement.IsAboutGaps(gaps)), true);
            Cheer();
            if (message != null) Rerender(message);
        }

        private void Reward(EngagementReward reward, bool loud) {
            // The pill is always refreshed; a null reward, or a disposed view, stops after that.
            UpdateRewards();
            if (reward == null || _disposed) return;
            if (loud && reward.Xp > 0) FloatXp("+" + reward.Xp + " XP");
            // Streak cards show only on the day a streak continues past one day. The daily goal
            // gets its own card, and each other new badge is queued; a big reward adds 70 pieces
            // of confetti.
            if (reward.StreakStarted && reward.Streak > 1)
                QueueBadge("STREAK", reward.Streak + "-day streak!", "Holly's glad you're back. Come back tomorrow to keep it going.", "Hl.Mark.Flame", Color.FromRgb(0xFF, 0x96, 0x00));
            if (reward.GoalJustMet)
                QueueBadge("DAILY GOAL", "Today's goal: done", 3 + " windows built today. Nice work.", "Hl.Mark.Flame", Color.FromRgb(0xFF, 0x96, 0x00));
            foreach (var badge in reward.Badges) {
                if (ReferenceEquals(badge, AssistantEngagement.GoalGetter)) continue; // the daily goal has its own pop above
                QueueBadge("BADGE EARNED", badge.Title, badge.Description, "Hl.Mark.Medal", Color.FromRgb(0xFF, 0xC8, 0x00));
            }
            if (reward.IsBig) Confetti(70);
        }

        private void OnStoreChanged(EngagementReward reward) {
            // Store changes may come from elsewhere and off the UI thread, so the refresh is
            // posted.
            Dispatcher.BeginInvoke(new Action(delegate { if (!_disposed) UpdateRewards(); }));
        }

        private void UpdateRewards() {
            var engagement = _store.Engagement;
            var today = DateTime.Now;
            var streak = engagement.StreakOn(today);
            var count = engagement.WindowsOn(today);
            StreakText.Text = streak.ToString();
            FlameMark.Opacity = streak > 0 ? 1 : 0.35;
            XpText.Text = engagement.TotalXp.ToString("N0") + " XP";
            // The goal ring fills one third per window built today, up to three: two windows give
            // an arc of 0.667.
            GoalArc.Data = Arc(Math.Min(1.0, count / 3.0), 8, 6.75);
            // The best streak is mentioned only when it beats the current one, and the day's count
            // is capped at 3.
            RewardsPill.ToolTip = (streak == 1 ? "1-day streak" : streak + "-day streak")
                + (engagement.BestStreak > streak ? " (best " + engagement.BestStreak + ")" : "")
                + "\n" + Math.Min(count, 3) + " of " + 3 + " windows built today"
                + "\n" + engagement.TotalXp.ToString("N0") + " XP, " + engagement.BadgeIds.Count + " of " + AssistantEngagement.AllBadges.Count + " badges"
                + "\nClick to see your badges";
        }

        private static Geometry Arc(double fraction, double center, double radius) {
            // Zero or less gives no ring; 0.999 and above gives a full ellipse, because an arc
            // ending where it starts draws nothing. At 0.25 the angle is pi/2 and the arc ends at
            // (center + radius, center).
            if (fraction <= 0) return Geometry.Empty;
            if (fraction >= 0.999) return new EllipseGeometry(new Point(center, center), radius, radius);
            var angle = fraction * 2 * Math.PI;
            var start = new Point(center, center - radius);
            var end = new Point(center + radius * Math.Sin(angle), center - radius * Math.Cos(angle));
            var figure = new PathFigure { StartPoint = start, IsClosed = false };
            // Clockwise from twelve o'clock; the large-arc flag is set past half.
            figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0, fraction > 0.5, SweepDirection.Clockwise, true));
            var geometry = new PathGeometry { Figures = { figure } };
            geometry.Freeze();
            return geometry;
        }

        // ----- badges -----------------------------------------------------------------

        private void OpenBadges() {
            // The list is rebuilt on every open, so it always matches the store. Earned badges are
            // full and gold; the rest are dimmed.
            var engagement = _store.Engagement;
            var streak = engagement.StreakOn(DateTime.Now);
            BadgesSummary.Text = engagement.TotalXp.ToString("N0") + " XP  ·  " + (streak == 1 ? "1-day streak" : streak + "-day streak") + "  ·  " + engagement.BadgeIds.Count + " of " + AssistantEngagement.AllBadges.Count + " badges";
            BadgesList.Children.Clear();
            foreach (var badge in AssistantEngagement.AllBadges) {
                var earned = engagement.Has(badge);
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 8), Opacity = earned ? 1 : 0.45 };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var mark = new Viewbox { Width = 22, Height = 22, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Left };
                var medal = new System.Windows.Shapes.Path { Data = (Geometry)FindResource("Hl.Mark.Medal"), Width = 24, Height = 24 };
                if (earned) medal.Fill = new SolidColorBrush(Color.FromRgb(0xFF, 0xC8, 0x00));
                else medal.SetResourceReference(Shape.FillProperty, "TextDimBrush");
                mark.Child = medal;
                var text = new StackPanel();
                var title = new TextBlock { Text = badge.Title, FontWeight = FontWeights.SemiBold };
                title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                var detail = new TextBlock { Text = badge.Description, TextWrapping = TextWrapping.Wrap };
                detail.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                text.Children.Add(title);
                text.Children.Add(detail);
                Grid.SetColumn(text, 1);
                grid.Children.Add(mark);
                grid.Children.Add(text);
                BadgesList.Children.Add(grid);
            }
            BadgesLayer.Visibility = Visibility.Visible;
        }

        /// <summary>Bouncy entrance: it overshoots and settles.</summary>
        private static void Pop(FrameworkElement element) {
            // Anchored at the left middle, so it grows out from its left edge: 0.92 to 1 in 260 ms
            // with a slight overshoot, faded in over 200 ms.
            var scale = new ScaleTransform(0.92, 0.92);
            element.RenderTransformOrigin = new Point(0, 0.5);
            element.RenderTransform = scale;
            var bounce = new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(260)) { EasingFunction = new BackEase { Amplitude = 0.4, EasingMode = EasingMode.EaseOut } };
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, bounce);
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, bounce);
            element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200)));
        }

        private void Cheer() {
            // A pulse on her glow plus 28 pieces of confetti.
            PulseHero();
            Confetti(28);
        }

        private void PulseHero() {
            // Light palettes have no glow, so nothing pulses. The opacity goes 0.5 to 1 and the
            // blur 26 to 46, and both return.
            var effect = HeroGlow.Effect as DropShadowEffect;
            if (effect == null || effect.IsFrozen) return;
            var strong = new DoubleAnimation(0.5, 1, TimeSpan.FromMilliseconds(380)) { AutoReverse = true, EasingFunction = new SineEase() };
            effect.BeginAnimation(DropShadowEffect.OpacityProperty, strong);
            var blur = new DoubleAnimation(26, 46, TimeSpan.FromMilliseconds(380)) { AutoReverse = true, EasingFunction = new SineEase() };
            effect.BeginAnimation(DropShadowEffect.BlurRadiusProperty, blur);
        }

        private void FloatXp(string text) {
            // Skipped before the reward layer has a width. The label starts under the rewards
            // pill, or 170 px from the right and 40 px down when the pill cannot be mapped into
            // the layer.
            if (RewardLayer.ActualWidth <= 0) return;
            var label = new TextBlock { Text = text, FontWeight = FontWeights.Bold, FontSize = Math.Round(FontSize * 1.3 * 2) / 2 };
            label.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            var origin = new Point(RewardLayer.ActualWidth - 170, 40);
            try { origin = RewardsPill.TranslatePoint(new Point(RewardsPill.ActualWidth / 2 - 24, RewardsPill.ActualHeight), RewardLayer); } catch (InvalidOperationException) { }
            Canvas.SetLeft(label, origin.X);
            Canvas.SetTop(label, origin.Y);
            var shift = new TranslateTransform();
            label.RenderTransform = shift;
            RewardLayer.Children.Add(label);
            var length = TimeSpan.FromMilliseconds(1100);
            var lift = new DoubleAnimation(0, 46, length) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            // Fully visible from the start, held until 70% of its 1.1 s while it rises 46 px, then
            // faded out and removed.
            var fade = Keys(length, 0, 1, 0.15, 1, 0.7, 1, 1, 0);
            fade.Completed += delegate { RewardLayer.Children.Remove(label); };
            shift.BeginAnimation(TranslateTransform.YProperty, lift);
            label.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        /// <summary>Paper confetti: colored little rectangles that tumble down and fade.</summary>
        private void Confetti(int pieces) {
            // Skipped before layout or after disposal; each piece removes itself when its fade
            // ends.
            var width = RewardLayer.ActualWidth;
            var height = RewardLayer.ActualHeight;
            if (width <= 0 || height <= 0 || _disposed) return;
            var colors = new[] {
                (Resources["AccentBrush"] as SolidColorBrush ?? Brushes.DeepSkyBlue).Color,
                Color.FromRgb(0xFF, 0xC8, 0x00), Color.FromRgb(0x58, 0xCC, 0x02), Color.FromRgb(0xFF, 0x4B, 0x8B),
                Color.FromRgb(0xFF, 0x96, 0x00), Colors.White,
            };
            for (int i = 0; i < pieces; i++) {
                // 5 to 11 px wide and 0.4 to 1.2 times that tall, starting just above the top
                // within the middle 60% of the width.
                var size = 5 + _random.NextDouble() * 6;
                var piece = new Rectangle {
                    Width = size, Height = size * (0.4 + _random.NextDouble() * 0.8),
                    Fill = new SolidColorBrush(colors[_random.Next(colors.Length)]), RadiusX = 1, RadiusY = 1,
                };
                var startX = width * (0.2 + _random.NextDouble() * 0.6);
                Canvas.SetLeft(piece, startX);
                Canvas.SetTop(piece, -12);
                var shift = new TranslateTransform();
                var spin = new RotateTransform(_random.Next(360));
                var group = new TransformGroup();
                group.Children.Add(spin);
                group.Children.Add(shift);
                piece.RenderTransform = group;
                piece.RenderTransformOrigin = new Point(0.5, 0.5);
                RewardLayer.Children.Add(piece);
                // Each piece lasts 1.3 to 2.2 s. It falls 55% to 100% of the height while speeding
                // up, drifts up to a quarter of the width either way and turns 360 to 899 degrees
                // in a random direction.
                var length = TimeSpan.FromMilliseconds(1300 + _random.Next(900));
                var drift = (_random.NextDouble() - 0.5) * width * 0.5;
                var fall = new DoubleAnimation(0, height * (0.55 + _random.NextDouble() * 0.45), length) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
                var sway = new DoubleAnimation(0, drift, length) { EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } };
                var turn = new DoubleAnimation(spin.Angle, spin.Angle + (_random.Next(2) == 0 ? -1 : 1) * (360 + _random.Next(540)), length);
                // Held fully visible for three quarters of its life, then faded.
                var fade = Keys(length, 0, 1, 0.75, 1, 1, 0);
                Timeline.SetDesiredFrameRate(fall, 40);
                fade.Completed += delegate { RewardLayer.Children.Remove(piece); };
                shift.BeginAnimation(TranslateTransform.YProperty, fall);
                shift.BeginAnimation(TranslateTransform.XProperty, sway);
                spin.BeginAnimation(RotateTransform.AngleProperty, turn);
                piece.BeginAnimation(UIElement.OpacityProperty, fade);
            }
        }

        /// <summary>A key-framed double animation, because "hold, then fade" is not a straight line.</summary>
        private static DoubleAnimationUsingKeyFrames Keys(Duration time, params double[] pairs) {
            var animation = new DoubleAnimationUsingKeyFrames { Duration = time };
            // Arguments come in pairs of progress fraction and value: Keys(t, 0, 1, 1, 0) fades
            // linearly from 1 to 0. A trailing unpaired number is ignored.
            for (int i = 0; i + 1 < pairs.Length; i += 2) animation.KeyFrames.Add(new LinearDoubleKeyFrame(pairs[i + 1], KeyTime.FromPercent(pairs[i])));
            Timeline.SetDesiredFrameRate(animation, 40);
            return animation;
        }

        private void QueueBadge(string kicker, string title, string text, string markKey, Color markColor) {
            // Each badge is queued as an action that fills the card, drops it in from 30 px above
            // and runs a 3.4 s fade: in by 6%, held until 88%, then out.
            _badgeQueue.Enqueue(() => {
                BadgeKicker.Text = kicker;
                BadgeTitle.Text = title;
                BadgeText.Text = text;
                BadgeMark.Data = (Geometry)FindResource(markKey);
                BadgeMark.Fill = new SolidColorBrush(markColor);
                BadgeCard.Visibility = Visibility.Visible;
                var rise = new DoubleAnimation(-30, 0, TimeSpan.FromMilliseconds(380)) { EasingFunction = new BackEase { Amplitude = 0.5, EasingMode = EasingMode.EaseOut } };
                BadgeCardShift.BeginAnimation(TranslateTransform.YProperty, rise);
                var fade = Keys(TimeSpan.FromMilliseconds(3400), 0, 0, 0.06, 1, 0.88, 1, 1, 0);
                // When a card finishes, the next queued one starts, unless the view has been
                // disposed.
                fade.Completed += delegate {
                    BadgeCard.Visibility = Visibility.Collapsed;
                    _badgeShowing = false;
                    if (_badgeQueue.Count > 0 && !_disposed) { _badgeShowing = true; _badgeQueue.Dequeue()(); }
                };
                BadgeCard.BeginAnimation(UIElement.OpacityProperty, fade);
            });
            // The new badge shows at once only when no card is on screen; otherwise it waits in
            // the queue.
            if (!_badgeShowing) { _badgeShowing = true; _badgeQueue.Dequeue()(); }
        }

        /// <summary>A collaborate link opens in the window; other web links leave for the system's browser.</summary>
        private void HandleLink(string url) {
            if (string.IsNullOrWhiteSpace(url)) return;
            // A collaborate link that resolves to a setup opens it here. One that does not resolve
            // is treated like any other link, so only http and https reach the shell and anything
            // else gets a toast.
            if (AssistantSetupFinder.IsCollaborateLink(url)) {
                var setup = AssistantSetupFinder.Find(url, null);
                if (setup != null) { SetupActivated?.Invoke(setup); return; }
            }
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                catch (Exception e) { ShowToast("Could not open the link: " + e.Message); }
            } else {
                ShowToast("That kind of link does not work in this window yet.");
            }
        }

        // ----- controller events -------------------------------------------------------

        private void OnBusyChanged() {
            var busy = _controller.IsBusy;
            // While busy the send button becomes Stop, and UpdateInput keeps it enabled even with
            // an empty box.
            SendButton.Tag = FindResource(busy ? "Hl.Icon.Stop" : "Hl.Icon.Plane");
            SendButton.ToolTip = busy ? "Stop" : "Send (Enter)";
            UpdateInput();
            UpdateFeedback();
        }

        private void OnCleared() {
            // Live dictation stops first, then every per-message record, the pending refresh and
            // every row except the chips are dropped. BuildWelcome takes out and rebuilds the
            // chips.
            if (DictationIsOn) _dictation.StopAsync();
            _rating.Clear();
            _dirty.Clear();
            _refreshTimer.Stop();
            _visuals.Clear();
            _faces.Clear();
            for (int i = MessagesPanel.Children.Count - 1; i >= 0; i--) {
                if (!ReferenceEquals(MessagesPanel.Children[i], _chips)) MessagesPanel.Children.RemoveAt(i);
            }
            HideProposal();
            _stickToBottom = true;
            BuildWelcome();
            UpdateInput();
            UpdateFeedback();
            Input.Focus();
        }

        private void OnSetupFound(AssistantMessage message, AssistantSetup setup) {
            SetupReady?.Invoke(setup);
        }

        private void UpdateInput() {
            // Whitespace counts as text for the button; SendNow still ignores it after trimming.
            bool empty = Input.Text.Length == 0;
            InputHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            SendButton.IsEnabled = _controller.IsBusy || !empty;
        }

        private void OnInputKeyDown(object sender, KeyEventArgs e) {
            // Escape during dictation only stops listening and is marked handled, so the view's
            // own Escape handler does not close a menu as well.
            if (e.Key == Key.Escape && DictationIsOn) {
                e.Handled = true;
                _dictation.StopAsync();
                return;
            }
            // Enter sends, Shift+Enter keeps its normal meaning of a new line.
            if (e.Key != Key.Return || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
            e.Handled = true;
            // Enter while busy is swallowed without sending or stopping.
            if (!_controller.IsBusy) Send();
        }

        private void SendOrStop() {
            // One button both sends and stops, depending on whether a reply is running.
            if (_controller.IsBusy) { _controller.Stop(); return; }
            Send();
        }

        /// <summary>
        /// Sends the box's text, as the Send button and Enter do, for any caller
        /// that should not have to know about the keyboard at all.
        /// </summary>
        public void Send() {
            // With the mic on, listening is finished first, so the last words reach the box before
            // sending.
            if (DictationIsOn) { FinishDictationThenSend(); return; }
            SendNow();
        }

        private void SendNow() {
            var text = Input.Text.Trim();
            // The box is cleared before the send starts, so a reply event cannot catch the old
            // text still in place.
            if (text.Length == 0 || _controller.IsBusy) return;
            Input.Clear();
            HideProposal();
            _controller.SendAsync(text);
        }

        /// <summary>Stick to the bottom while the reply grows, unless he scrolled away.</summary>
        private void OnScrollChanged(object sender, ScrollChangedEventArgs e) {
            // Without any size change the scroll was the user's, and following resumes within 6 px
            // of the bottom. A growing extent while following keeps the view at the bottom.
            if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0) {
                _stickToBottom = Scroller.VerticalOffset >= Scroller.ScrollableHeight - 6;
            } else if (_stickToBottom) {
                Scroller.ScrollToBottom();
            }
        }

        // ----- the AI-generated proposal ----------------------------------------------

        /// <summary>
        /// Shows the card-level diff: sections of titles only, counts beside each
        /// section name.
        /// </summary>
        public void ShowProposal(string name, IReadOnlyList<SummarySection> sections, string config) {
            _proposalConfig = config;
            // A blank name gives the generic title.
            ProposalTitle.Text = string.IsNullOrWhiteSpace(name) ? "A setup is ready" : name + " is ready";
            ProposalNote.Text = "Nothing has changed yet. Your current setup stays until you use this one, and Undo brings it back.";
            ProposalBody.Children.Clear();
            foreach (var section in sections) {
                // Empty sections are skipped, and the first heading shown gets no top margin; each
                // heading is the section name in capitals with its item count in parentheses.
                if (section.Items.Count == 0) continue;
                var heading = new TextBlock {
                    Text = section.Heading.ToUpperInvariant() + " (" + section.Items.Count + ")",
                    Style = (Style)FindResource("Hl.Label"),
                    FontSize = FontSize * 0.85,
                    Margin = new Thickness(0, ProposalBody.Children.Count == 0 ? 0 : 8, 0, 3),
                };
                ProposalBody.Children.Add(heading);
                foreach (var item in section.Items) {
                    var line = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 0, 0, 1) };
                    line.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                    line.Inlines.Add(new Run(item.Title));
                    if (!string.IsNullOrEmpty(item.Detail)) {
                        // Details follow the title after three spaces, in the muted color.
                        var detail = new Run("   " + item.Detail);
                        detail.SetResourceReference(TextElement.ForegroundProperty, "TextMutedBrush");
                        line.Inlines.Add(detail);
                    }
                    ProposalBody.Children.Add(line);
                }
            }
            UseSetupButton.Visibility = Visibility.Visible;
            ProposalCard.Visibility = Visibility.Visible;
        }

        public void ShowProblem(string text) {
            // The config is cleared and Use this setup hidden, so nothing can be accepted from a
            // problem card.
            _proposalConfig = null;
            ProposalTitle.Text = "That setup could not be used";
            ProposalNote.Text = "Your current setup is untouched.";
            ProposalBody.Children.Clear();
            var reason = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
            reason.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            ProposalBody.Children.Add(reason);
            UseSetupButton.Visibility = Visibility.Collapsed;
            ProposalCard.Visibility = Visibility.Visible;
        }

        public void HideProposal() {
            ProposalCard.Visibility = Visibility.Collapsed;
            _proposalConfig = null;
        }

        /// <summary>Feedback that is not an answer.</summary>
        public void ShowToast(string text) {
            ToastText.Text = text;
            ToastBorder.Visibility = Visibility.Visible;
            // Stopping before starting restarts the four seconds for the new text.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        public void Dispose() {
            // Only the first call does anything. Static and store events are removed so they no
            // longer reach this view, any reply is stopped and the hero is disposed.
            if (_disposed) return;
            _disposed = true;
            _refreshTimer.Stop();
            _toastTimer.Stop();
            _marketTimer.Stop();
            ModernThemeService.Changed -= OnThemeChanged;
            ModernFontService.Changed -= OnFontChanged;
            _store.HeroChanged -= OnStoreHeroChanged;
            _store.Changed -= OnStoreChanged;
            _dictation?.Dispose();
            BreatheHeaderFace(false);
            _controller.MessageAdded -= OnMessageAdded;
            _controller.MessageChanged -= OnMessageChanged;
            _controller.BusyChanged -= OnBusyChanged;
            _controller.Cleared -= OnCleared;
            _controller.SetupFound -= OnSetupFound;
            _controller.Stop();
            _hero.Dispose();
        }

        // ----- dictation ---------------------------------------------------------------

        /// <summary>
        /// The mic button toggles dictation. Pressing it again, or Escape in the box,
        /// stops it. The box is read-only while it listens so typing cannot fight the
        /// transcript, and focus goes back to the box when it stops.
        /// </summary>
        public bool DictationIsOn { get { return _dictation != null && _dictation.IsActive; } }

        /// <summary>
        /// Receives an action that posts work to this view's dispatcher; the default creates the
        /// real dictation, and it can be swapped.
        /// </summary>
        public Func<Action<Action>, DictationController> DictationFactory { get; set; } = AssistantDictation.Create;

        private void ToggleDictation() {
            // Created on first use and wired once; later presses only start or stop it. A pause
            // writes the heard text into the box and sends it right away.
            if (_dictation == null) {
                _dictation = DictationFactory(action => Dispatcher.BeginInvoke(action));
                _dictation.StateChanged += OnDictationState;
                _dictation.TextChanged += OnDictationText;
                _dictation.LevelChanged += OnDictationLevel;
                _dictation.Notice += message => ShowToast(message);
                _dictation.Failed += message => ShowToast(message);
                // A pause sends what was said.
                _dictation.PauseReached += text => {
                    Input.Text = text;
                    SendNow();
                };
            }
            // Listening starts from whatever is already in the box.
            if (_dictation.IsActive) _dictation.StopAsync();
            else _dictation.Start(Input.Text);
        }

        private async void FinishDictationThenSend() {
            // ConfigureAwait(false) may continue off the UI thread, so SendNow is posted back. A
            // failed stop is ignored and the text is sent anyway.
            try { await _dictation.StopAsync().ConfigureAwait(false); } catch (Exception) { }
            Dispatcher.BeginInvoke(new Action(SendNow));
        }

        private void OnDictationState() {
            var state = _dictation.State;
            // The mic shows as on while connecting or listening and is disabled while finishing;
            // the box is read-only in every state but idle.
            var on = state == DictationState.Connecting || state == DictationState.Listening;
            MicButton.IsChecked = on;
            MicButton.IsEnabled = state != DictationState.Finishing;
            Input.IsReadOnly = state != DictationState.Idle;
            if (state == DictationState.Idle) {
                // Back at idle, the saved placeholder and the mic pulse are restored and focus
                // returns to the box.
                if (_hintBeforeDictation != null) InputHint.Text = _hintBeforeDictation;
                _hintBeforeDictation = null;
                MicPulse.Opacity = 0;
                MicPulseScale.ScaleX = MicPulseScale.ScaleY = 1;
                MicButton.ToolTip = "Dictate: turn the microphone on, then click Send";
                Input.Focus();
            } else {
                // The placeholder is saved only once per session, so passing through several
                // states does not save a dictation hint in its place.
                if (_hintBeforeDictation == null) _hintBeforeDictation = InputHint.Text;
                InputHint.Text = state == DictationState.Listening
                    ? "Listening… say what you want, then click Send or press Enter"
                    : state == DictationState.Connecting ? "Turning the microphone on…" : "Finishing…";
                MicButton.ToolTip = "Turn the microphone off (Esc)";
            }
            UpdateInput();
        }

        private void OnDictationText(string text, bool final) {
            // Each update replaces the whole box text, whether or not it is final, and keeps the
            // caret and view at the end.
            Input.Text = text;
            Input.CaretIndex = text.Length;
            Input.ScrollToEnd();
        }

        private void OnDictationLevel(double level) {
            if (!DictationIsOn) return;
            // The level is scaled by 4 and capped at 1: a level of 0.1 gives 0.4, so the pulse
            // opacity is 0.37 and the scale 1.1.
            var amount = Math.Min(1.0, level * 4);
            MicPulse.Opacity = 0.15 + 0.55 * amount;
            MicPulseScale.ScaleX = MicPulseScale.ScaleY = 1 + 0.25 * amount;
        }

        /// <summary>
        /// Visuals of user messages use only Root and UserText; visuals of assistant messages use
        /// the four panels. LastStatus is the status drawn last.
        /// </summary>
        private sealed class MessageVisual {
            public AssistantMessage Message;
            public FrameworkElement Root;
            public StackPanel Body;
            public StackPanel Extras;
            public StackPanel Footer;
            public StackPanel Rating;
            public TextBlock UserText;
            public AssistantMessageStatus LastStatus;
        }

        /// <summary>
        /// Asking shows the nail-it card, WhatMissed shows the reasons, and Thanked shows the
        /// thanks line.
        /// </summary>
        private enum RatingStage {
            Asking = 0,
            WhatMissed = 1,
            Thanked = 2,
        }
    }
}
