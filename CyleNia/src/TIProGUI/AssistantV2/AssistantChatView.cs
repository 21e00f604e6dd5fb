/*
 * Shows an assistant conversation in WPF and relays the user's actions back to an
 * AssistantController. Each message the controller reports gets its own MessageVisual, stored in
 * _visuals, and Render rebuilds it from the message's current state. While a reply streams,
 * redraws are batched through _dirty and a short timer, and any status change is drawn at once.
 * The view also handles the input box, Send and Stop, a microphone dictation mode, setup cards, a
 * proposal card the host fills through ShowProposal or ShowProblem, and brief toast notices. The
 * constructor subscribes to the controller and to the theme and font services, and Dispose removes
 * those subscriptions and stops the controller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using Color = System.Windows.Media.Color;
using ListView = System.Windows.Controls.ListView;
using MessageBox = System.Windows.MessageBox;
using ToolTip = System.Windows.Controls.ToolTip;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;

namespace CyleNia.TIProGUI.AssistantV2 {
    public partial class AssistantChatView : System.Windows.Controls.UserControl, IDisposable {

        /// <summary>
        /// Source of every message, busy flag and setup event shown here; Dispose unsubscribes from
        /// it and calls Stop on it.
        /// </summary>
        private readonly AssistantController _controller;
        /// <summary>
        /// Name used in the welcome greeting; SetFirstName replaces it and redraws the welcome only
        /// while no message exists.
        /// </summary>
        private string _firstName;
        /// <summary>
        /// The welcome row at the top of the message panel, rebuilt by AddWelcome after a clear or
        /// when a name arrives late.
        /// </summary>
        private FrameworkElement _welcome;
        /// <summary>
        /// Makes Dispose run only once, and stops theme and font callbacks already queued on the
        /// dispatcher from acting after disposal.
        /// </summary>
        private bool _disposed;
        private bool _canOpenSetups;
        /// <summary>
        /// Config behind the proposal card's Use this setup button; null when the card is hidden or
        /// shows a problem, so clicking then raises nothing.
        /// </summary>
        private string _proposalConfig;
        /// <summary>
        /// Created on the first microphone click by DictationFactory and reused after that.
        /// </summary>
        private DictationController _dictation;
        /// <summary>
        /// Input placeholder saved while dictation runs, so it can be put back when dictation
        /// returns to Idle.
        /// </summary>
        private string _hintBeforeDictation;

        public event Action BackRequested;
        /// <summary>
        /// Raised once for each SetupFound the controller reports, with the setup passed on
        /// unchanged.
        /// </summary>
        public event Action<AssistantSetup> SetupReady;
        /// <summary>
        /// The user asked to look at a setup the assistant found.
        /// </summary>
        public event Action<AssistantSetup> SetupActivated;
        /// <summary>
        /// Carries the config that was captured at the moment Use this setup was clicked.
        /// </summary>
        public event Action<string> ProposalAccepted;
        /// <summary>
        /// Something on this surface changed colors, and the host should recolor whatever surrounds it.
        /// </summary>
        public event Action ColorsChanged;

        /// <summary>
        /// Receives a function that queues actions on this view's dispatcher. It is called only
        /// once, on the first microphone click, so it must be replaced before then.
        /// </summary>
        public Func<Action<Action>, DictationController> DictationFactory { get; set; } = AssistantDictation.Create;

        /// <summary>
        /// One entry per message the controller added. Change notifications for messages not in
        /// this map are ignored, and OnCleared empties it.
        /// </summary>
        private readonly Dictionary<AssistantMessage, MessageVisual> _visuals = new Dictionary<AssistantMessage, MessageVisual>();
        /// <summary>
        /// Streaming messages whose text changed but which are waiting for the next timer tick.
        /// Being a set, several changes within one tick lead to one redraw.
        /// </summary>
        private readonly HashSet<AssistantMessage> _dirty = new HashSet<AssistantMessage>();
        /// <summary>
        /// Runs one tick at a time: RefreshDirty stops it on each tick, and OnMessageChanged starts
        /// it only while it is idle.
        /// </summary>
        private readonly DispatcherTimer _refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        /// <summary>
        /// Hides the toast after four seconds; ShowToast restarts it so each new notice gets the
        /// full time.
        /// </summary>
        private readonly DispatcherTimer _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Whether the view keeps following new content; OnScrollChanged sets it from the user's
        /// scroll position.
        /// </summary>
        private bool _stickToBottom = true;

        public AssistantChatView(AssistantController controller, string firstName = null) {
            _controller = controller;
            _firstName = firstName;
            // Named elements such as TitleText exist only after InitializeComponent, so every
            // later step depends on it running first.
            InitializeComponent();
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            // Unloaded removes the registrations, so Loaded adds them back. Removing first keeps
            // the first load, which follows the constructor's registration, from registering
            // twice.
            Loaded += (s, e) => {
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                RefreshColors();
            };
            Unloaded += (s, e) => {
                ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources);
            };
            // These are service-wide events that keep a reference to this view until Dispose
            // removes the handlers.
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;

            AssistantProfile profile = controller.Profile;
            TitleText.Text = profile.Heading;
            // Profiles that are not for configuration get no hint text.
            HintText.Text = profile.IsConfiguration ? "Nothing changes until you choose a setup." : "";
            InputHint.Text = profile.Placeholder;
            BackButton.Visibility = profile.IsConfiguration ? Visibility.Visible : Visibility.Collapsed;
            ExamplesToggle.Visibility = profile.ShowSidePanel ? Visibility.Visible : Visibility.Collapsed;
            // The side panel starts open whenever the profile offers one.
            ExamplesToggle.IsChecked = profile.ShowSidePanel;
            BuildSidePanel();
            // Before layout, ActualWidth is 0, which ArrangeForSize counts as wide enough, so an
            // offered side panel shows at first.
            ArrangeForSize();

            BackButton.Click += (s, e) => BackRequested?.Invoke();
            NewChatButton.Click += (s, e) => _controller.Clear();
            ExamplesToggle.Click += (s, e) => ArrangeForSize();
            SendButton.Click += (s, e) => SendOrStop();
            MicButton.Click += (s, e) => ToggleDictation();
            // The config is read before HideProposal because HideProposal sets _proposalConfig to
            // null.
            UseSetupButton.Click += (s, e) => {
                string config = _proposalConfig;
                HideProposal();
                if (config != null) ProposalAccepted?.Invoke(config);
            };
            KeepAskingButton.Click += (s, e) => { HideProposal(); Input.Focus(); };
            Input.PreviewKeyDown += OnInputKeyDown;
            Input.TextChanged += (s, e) => UpdateInput();
            Scroller.ScrollChanged += OnScrollChanged;
            // Resizing can hide or restore the side panel around the 720-pixel threshold in
            // ArrangeForSize.
            SizeChanged += (s, e) => ArrangeForSize();
            _refreshTimer.Tick += (s, e) => RefreshDirty();
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); ToastBorder.Visibility = Visibility.Collapsed; };

            _controller.MessageAdded += OnMessageAdded;
            _controller.MessageChanged += OnMessageChanged;
            _controller.BusyChanged += OnBusyChanged;
            _controller.Cleared += OnCleared;
            _controller.SetupFound += OnSetupFound;
            // UpdateInput runs after the welcome is built so the placeholder shows and Send starts
            // disabled for the empty box.
            AddWelcome();
            UpdateInput();
        }

        /// <summary>
        /// Null until the microphone has been used once.
        /// </summary>
        public DictationController Dictation => _dictation;

        /// <summary>
        /// Whether setups a message offers can be opened from inside this window.
        /// </summary>
        public bool CanOpenSetups {
            get { return _canOpenSetups; }
            set {
                _canOpenSetups = value;
                // Existing messages already drew their cards, so they have to be drawn again.
                foreach (MessageVisual visual in _visuals.Values) Render(visual);
            }
        }

        public AssistantController Controller => _controller;
        public bool ExamplesOpen {
            get { return ExamplesToggle.IsChecked == true; }
            set {
                // Ignored when the profile has no side panel, so the hidden toggle never becomes
                // checked.
                if (!_controller.Profile.ShowSidePanel) return;
                ExamplesToggle.IsChecked = value;
                ArrangeForSize();
            }
        }

        /// <summary>
        /// Greets the user by name, if a name arrives after the window is already open.
        /// The person may only be signed in after the window starts.
        /// </summary>
        public void SetFirstName(string firstName) {
            // Blank names and the name already in use change nothing.
            if (string.IsNullOrWhiteSpace(firstName) || firstName == _firstName) return;

            _firstName = firstName;
            // Once any message exists, or before a welcome has been built, the name is only stored
            // for later greetings.
            if (_visuals.Count > 0 || _welcome == null) return;

            // Only the welcome still greets by name, and that is what this is for.
            MessagesPanel.Children.Remove(_welcome);
            AddWelcome();
        }

        public void FocusInput() {
            // Focus does not take before the control is loaded, so it is deferred to the first
            // Loaded, and the handler removes itself so it runs only once.
            if (IsLoaded) { Input.Focus(); return; }
            RoutedEventHandler once = null;
            once = (s, e) => { Loaded -= once; Input.Focus(); };
            Loaded += once;
        }

        public string InputText {
            get { return Input.Text; }
            set { Input.Text = value; }
        }

        public bool ProposalShowing => ProposalCard.Visibility == Visibility.Visible;
        public bool SidePanelShowing => SidePanel.Visibility == Visibility.Visible;

        /// <summary>
        /// Read from this view's own resources, so it reflects a palette set with SetOwnTheme.
        /// </summary>
        private ModernPalette ThemePalette => ModernThemeService.PaletteFor(Resources);

        private void OnThemeChanged(object sender, EventArgs e) {
            // Queued on this view's dispatcher; the _disposed check covers a Dispose that happens
            // before the queued call runs.
            Dispatcher.BeginInvoke((Action) delegate { if (!_disposed) RefreshColors(); });
        }

        private void OnFontChanged(object sender, EventArgs e) {
            Dispatcher.BeginInvoke((Action) delegate {
                if (_disposed) return;
                // Rendered text carries the font it was drawn in, so it is built again rather
                // than changed in place.
                foreach (MessageVisual visual in _visuals.Values.ToList()) Render(visual);
            });
        }

        private void RefreshColors() {
            ColorsChanged?.Invoke();
        }

        /// <summary>
        /// Applies a palette and optional accent to this view only, then raises ColorsChanged so
        /// the host can match.
        /// </summary>
        public void SetOwnTheme(ModernPalette palette, Color? accent) {
            ModernThemeService.SetOwn(Resources, palette, accent);
            RefreshColors();
        }

        /// <summary>
        /// Reads the solid BgBrush from the palette and drops its alpha, so the result is always
        /// opaque. A fixed fallback color is used when the key holds no solid brush.
        /// </summary>
        public System.Drawing.Color BackgroundColor {
            get {
                var brush = ThemePalette["BgBrush"] as SolidColorBrush;
                return brush != null
                    ? System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B)
                    : System.Drawing.Color.FromArgb(5, 8, 11);
            }
        }



        /// <summary>
        /// Builds an uppercase heading for each example group and a button for each example;
        /// clicking a button puts the example's message in the input box.
        /// </summary>
        private void BuildSidePanel() {
            SideList.Children.Clear();
            if (!_controller.Profile.ShowSidePanel) return;

            foreach (AssistantExampleGroup group in _controller.Profile.Groups) {
                var heading = new TextBlock { Text = group.Title.ToUpperInvariant(), Style = (Style) FindResource("As.Label"), Margin = new Thickness(10, 0, 0, 8) };
                SideList.Children.Add(heading);
                foreach (AssistantExample example in group.Examples) {
                    AssistantExample chosen = example;
                    var label = new TextBlock { Text = example.Title, TextWrapping = TextWrapping.Wrap };
                    // Tooltips longer than 140 characters are cut to their first 137 plus "...",
                    // so a 200-character message shows as exactly 140 characters.
                    var button = new Button {
                        Style = (Style) FindResource("As.SideItem"),
                        Content = label,
                        ToolTip = example.Message.Length > 140 ? example.Message.Substring(0, 137) + "..." : example.Message
                    };
                    button.Click += (s, e) => UseExample(chosen);
                    SideList.Children.Add(button);
                }
            }
        }

        /// <summary>
        /// The greeting always appears; configuration profiles also get one chip per example across
        /// all groups. The row is inserted at index 0 so it sits above any rows already present.
        /// </summary>
        private void AddWelcome() {
            AssistantProfile profile = _controller.Profile;
            var stack = new StackPanel();
            var greeting = new TextBlock {
                Text = AssistantEndpoint.Greeting(_firstName, DateTime.Now, profile.Welcome),
                TextWrapping = TextWrapping.Wrap
            };
            greeting.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            stack.Children.Add(greeting);

            if (profile.IsConfiguration) {
                var chips = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
                foreach (AssistantExampleGroup group in profile.Groups)
                    foreach (AssistantExample example in group.Examples) {
                        AssistantExample chosen = example;
                        var chip = new Button { Style = (Style) FindResource("As.Chip"), Content = example.Title };
                        chip.Click += (s, e) => UseExample(chosen);
                        chips.Children.Add(chip);
                    }
                stack.Children.Add(chips);
            }
            _welcome = BuildAssistantRow(stack);
            MessagesPanel.Children.Insert(0, _welcome);
        }

        private void UseExample(AssistantExample example) {
            // While dictation runs, the input box belongs to it and is read-only, so examples are
            // refused with a notice.
            if (DictationIsOn) { ShowToast("Turn the microphone off first."); return; }
            Input.Text = example.Message;
            Input.CaretIndex = Input.Text.Length;
            Input.Focus();
        }

        private void ArrangeForSize() {
            bool want = _controller.Profile.ShowSidePanel && ExamplesToggle.IsChecked == true;
            // A width of 0 or NaN means layout has not happened yet and counts as fitting. For
            // example, 700 pixels hides the panel and 720 shows it.
            bool fits = double.IsNaN(ActualWidth) || ActualWidth == 0 || ActualWidth >= 720;
            SidePanel.Visibility = want && fits ? Visibility.Visible : Visibility.Collapsed;
        }



        /// <summary>
        /// Places content in a two-column grid, with the 30-pixel left column holding the round
        /// accent badge that marks assistant rows.
        /// </summary>
        private FrameworkElement BuildAssistantRow(UIElement content) {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var badge = new Border { Width = 22, Height = 22, CornerRadius = new CornerRadius(11), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 1, 0, 0) };
            badge.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
            var icon = new Viewbox { Width = 13, Height = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var spark = new Path { Data = (Geometry) FindResource("As.Icon.Spark"), StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round, Width = 24, Height = 24, Stretch = Stretch.None };
            spark.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            icon.Child = spark;
            badge.Child = icon;
            Grid.SetColumn(badge, 0);
            Grid.SetColumn(content, 1);
            grid.Children.Add(badge);
            grid.Children.Add(content);
            return grid;
        }

        
        /// <summary>
        /// User messages become a right-aligned bubble whose TextBlock is kept in UserText.
        /// Assistant messages get empty Body, Extras and Footer panels, with the footer collapsed,
        /// and Render fills all three.
        /// </summary>
        private MessageVisual BuildVisual(AssistantMessage message) {
            var visual = new MessageVisual { Message = message, LastStatus = message.Status };
            if (message.Role == AssistantRole.User) {
                var text = new TextBlock { TextWrapping = TextWrapping.Wrap, Text = message.Text };
                text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                var bubble = new Border {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    MaxWidth = 680,
                    Padding = new Thickness(13, 8, 13, 9),
                    CornerRadius = new CornerRadius(12, 12, 3, 12),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(40, 0, 0, 14),
                    Child = text
                };
                bubble.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
                bubble.SetResourceReference(Border.BorderBrushProperty, "AccentBrushBorder");
                visual.UserText = text;
                visual.Root = bubble;
                return visual;
            }

            visual.Body = new StackPanel();
            visual.Extras = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            visual.Footer = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(-4, 6, 0, 0), Visibility = Visibility.Collapsed };
            var content = new StackPanel();
            content.Children.Add(visual.Body);
            content.Children.Add(visual.Extras);
            content.Children.Add(visual.Footer);
            visual.Root = BuildAssistantRow(content);
            return visual;
        }

        private void OnMessageAdded(AssistantMessage message) {
            MessageVisual visual = BuildVisual(message);
            _visuals[message] = visual;
            MessagesPanel.Children.Add(visual.Root);
            Render(visual);
            // A new message always turns following back on and jumps to the bottom, even if the
            // user had scrolled up.
            _stickToBottom = true;
            Scroller.ScrollToBottom();
        }

        private void OnMessageChanged(AssistantMessage message) {
            MessageVisual visual;
            if (!_visuals.TryGetValue(message, out visual)) return;
            // While a reply streams it can change dozens of times a second. Redrawing every few
            // characters is more work than reading the page and makes the text visibly twitch, so
            // it is redrawn about sixteen times a second instead. The final state is always drawn.
            if (message.Status != visual.LastStatus || !message.IsStreaming) {
                // Dropping it from _dirty stops a pending tick from drawing it a second time.
                _dirty.Remove(message);
                Render(visual);
                return;
            }
            _dirty.Add(message);
            if (!_refreshTimer.IsEnabled) _refreshTimer.Start();
        }

        /// <summary>
        /// Stops the timer before redrawing, so the next streaming change has to start it again.
        /// Messages removed by a clear since they were marked are skipped by the lookup.
        /// </summary>
        private void RefreshDirty() {
            _refreshTimer.Stop();
            foreach (AssistantMessage message in _dirty.ToList()) {
                MessageVisual visual;
                if (_visuals.TryGetValue(message, out visual)) Render(visual);
            }
            _dirty.Clear();
        }

        private void Render(MessageVisual visual) {
            AssistantMessage message = visual.Message;
            // Recording the status drawn lets OnMessageChanged tell a status change, which is
            // drawn at once, from a text-only change.
            visual.LastStatus = message.Status;

            if (message.Role == AssistantRole.User) {
                visual.UserText.Text = message.Text;
                return;
            }

            // The body is rebuilt from scratch on every render rather than updated in place.
            visual.Body.Children.Clear();
            // A reply that is streaming but has no text yet shows only the pulsing placeholder.
            if (message.IsStreaming && message.Text.Length == 0) {
                visual.Body.Children.Add(ThinkingIndicator());
            } else {
                bool fail = message.Status == AssistantMessageStatus.Error;
                // ErrorText wins; without it, the message text is the error. For example, with
                // Status Error, Text "partial" and no ErrorText, error is "partial", showText is
                // false, and only the failure line appears. With ErrorText "timeout", both are
                // shown, and the failure line gets an 8-pixel gap.
                string error = string.IsNullOrEmpty(message.ErrorText) ? message.Text : message.ErrorText;
                bool showText = !fail || message.Text.Length > 0 && message.Text != error;
                if (showText) {
                    // A new renderer is created each time with the current FontSize, which is how
                    // font changes reach redrawn answers.
                    var renderer = new AssistantMarkdownRenderer(HandleLink, FontSize);
                    visual.Body.Children.Add(renderer.Render(AssistantMarkdown.Parse(message.Text)));
                }
                if (fail) {
                    var failure = new TextBlock { Text = error, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, showText ? 8 : 0, 0, 0) };
                    failure.SetResourceReference(TextBlock.ForegroundProperty, "LossBrush");
                    visual.Body.Children.Add(failure);
                }
            }

            RenderExtras(visual);
            RenderFooter(visual);
        }

        private FrameworkElement ThinkingIndicator() {
            var label = new TextBlock { Text = "Thinking…", FontStyle = FontStyles.Italic };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            // Fades between 0.35 and full opacity every 800 ms, back and forth without end.
            label.BeginAnimation(OpacityProperty, new DoubleAnimation(0.35, 1, TimeSpan.FromMilliseconds(800)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });
            return label;
        }

        /// <summary>
        /// Extras appear only once a message is Done. Configuration profiles get a short note
        /// instead of cards. Other profiles get one card per offered setup, falling back to the
        /// single Setup when the list is empty, with 8 pixels above each card except the first.
        /// </summary>
        private void RenderExtras(MessageVisual visual) {
            visual.Extras.Children.Clear();
            if (visual.Message.Status != AssistantMessageStatus.Done) return;

            RenderRelatedLinks(visual);

            AssistantSetup setup = visual.Message.Setup;
            if (setup == null) return;

            if (_controller.Profile.IsConfiguration) {
                var note = new TextBlock {
                    Text = "A setup is ready. Review it below, then choose Use this setup.",
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = FontSize * 0.92,
                    Margin = new Thickness(0, visual.Extras.Children.Count == 0 ? 0 : 8, 0, 0)
                };
                note.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                visual.Extras.Children.Add(note);
                return;
            }

            IReadOnlyList<AssistantSetup> offered = visual.Message.Setups.Count > 0
                ? visual.Message.Setups
                : new[] { setup };
            foreach (AssistantSetup one in offered)
                visual.Extras.Children.Add(BuildSetupCard(one, visual.Extras.Children.Count == 0 ? 0 : 8));
        }

        // Links the answer refers to, other than links to setups, are listed below it.
        private void RenderRelatedLinks(MessageVisual visual) {
            var related = visual.Message.Links.Where(l => !AssistantSetupFinder.IsCollaborateLink(l.Href)).ToList();
            if (related.Count == 0) return;

            var panel = new StackPanel();
            var heading = new TextBlock { Text = "RELATED", Style = (Style) FindResource("As.Label"), Margin = new Thickness(0, 0, 0, 3) };
            panel.Children.Add(heading);

            foreach (AssistantLinkRef link in related) {
                string href = link.Href;
                // A link with a blank title shows its address instead.
                var inline = new Hyperlink(new Run(string.IsNullOrWhiteSpace(link.Title) ? href : link.Title))
                    { ToolTip = href, Cursor = System.Windows.Input.Cursors.Hand };
                inline.SetResourceReference(TextElement.ForegroundProperty, "AccentBrush");
                inline.Click += (s, e) => HandleLink(href);
                var text = new TextBlock { TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.None, Margin = new Thickness(0, 0, 0, 2) };
                text.Inlines.Add(inline);
                panel.Children.Add(text);
            }
            visual.Extras.Children.Add(panel);
        }

        private FrameworkElement BuildSetupCard(AssistantSetup setup, double top) {
            // Falls back to "window" when the setup has no kind. The article is chosen by an
            // ordinal check for a lowercase "a", so "window" gives "A window setup is ready".
            string kind = setup.Kind.HasValue ? AssistantLink.Describe(setup.Kind.Value) : "window";
            string name = kind.StartsWith("a", StringComparison.Ordinal) ? "An " + kind : "A " + kind;
            var title = new TextBlock { Text = string.IsNullOrEmpty(setup.Name) ? name + " setup is ready" : setup.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            // The Open button appears only when opening is allowed here and the kind is Screening
            // or Chart.
            if (_canOpenSetups && setup.Kind.HasValue
                && (setup.Kind.Value == ConfigurationType.Screening || setup.Kind.Value == ConfigurationType.Chart)) {
                var open = new Button { Style = (Style) FindResource("Mc.PrimaryButton"), Content = "Open " + kind + " v2", Padding = new Thickness(14, 4, 14, 4), Margin = new Thickness(0, 0, 8, 0) };
                open.Click += (s, e) => SetupActivated?.Invoke(setup);
                buttons.Children.Add(open);
            }
            var copy = new Button { Style = (Style) FindResource("Mc.Button"), Content = "Copy setup", Padding = new Thickness(14, 4, 14, 4) };
            // Copies the link when the setup has one, and otherwise its raw config.
            copy.Click += (s, e) => CopyText(setup.Href ?? setup.Config, "Copied the setup");
            buttons.Children.Add(copy);

            var body = new StackPanel();
            body.Children.Add(title);
            // When the backend named it, the kind of setup is shown as a label under the name.
            if (!string.IsNullOrEmpty(setup.Name)) {
                var label = new TextBlock { Text = name + " setup is ready", Style = (Style) FindResource("As.Label"), Margin = new Thickness(0, 2, 0, 0) };
                body.Children.Add(label);
            }
            body.Children.Add(buttons);
            var card = new Border {
                Padding = new Thickness(12, 10, 12, 10),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = body,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, top, 0, 0)
            };
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "AccentBrushBorder");
            return card;
        }

        private void RenderFooter(MessageVisual visual) {
            AssistantMessage message = visual.Message;
            visual.Footer.Children.Clear();
            // The footer shows only for finished, non-error answers that have text; otherwise it
            // is cleared and collapsed.
            bool show = !message.IsStreaming && message.Status != AssistantMessageStatus.Error && message.Text.Length > 0;
            visual.Footer.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show) return;

            var copy = IconButton("As.Icon.Copy", "Copy this answer");
            copy.Click += (s, e) => CopyText(message.Text, "Copied");
            visual.Footer.Children.Add(copy);

            // Rating buttons need a request id and a message that can be rated.
            if (!string.IsNullOrEmpty(message.RequestId) && message.CanBeRated) {
                visual.Up = IconButton("As.Icon.ThumbUp", "Helpful");
                // Not helpful reuses the thumb-up shape, flipped upside down around its center by
                // the scale transform below.
                visual.Down = IconButton("As.Icon.ThumbUp", "Not helpful");
                visual.Down.RenderTransformOrigin = new WpfPoint(0.5, 0.5);
                visual.Down.RenderTransform = new ScaleTransform(1, -1);
                visual.Up.Click += (s, e) => { Vote(message, "up"); };
                visual.Down.Click += (s, e) => { Vote(message, "down"); };
                // Only the chosen vote is recolored; the other button keeps its style's color.
                ColorVote(visual.Up, message.FeedbackVote == "up", "AccentBrush");
                ColorVote(visual.Down, message.FeedbackVote == "down", "LossBrush");
                visual.Footer.Children.Add(visual.Up);
                visual.Footer.Children.Add(visual.Down);
            }

            // The service label is added only when a friendly name exists for it.
            string who = AssistantServiceNames.Friendly(message.Service);
            if (who != null) {
                var label = new TextBlock { Text = who, Style = (Style) FindResource("As.Label"), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                visual.Footer.Children.Add(label);
            }
        }

        /// <summary>
        /// The geometry goes through Tag for the As.IconButton style; the fixed size keeps footer
        /// buttons uniform.
        /// </summary>
        private Button IconButton(string geometryKey, string tip) {
            return new Button {
                Style = (Style) FindResource("As.IconButton"),
                Tag = FindResource(geometryKey),
                ToolTip = tip,
                Width = 26,
                Height = 24
            };
        }

        private static void ColorVote(Button button, bool chosen, string brushKey) {
            if (chosen) button.SetResourceReference(Control.ForegroundProperty, brushKey);
        }

        /// <summary>
        /// Repeating the current vote does nothing. Because this is async void, an escaping
        /// exception would go to the dispatcher, so every failure becomes a toast instead.
        /// </summary>
        private async void Vote(AssistantMessage message, string vote) {
            if (message.FeedbackVote == vote) return;
            try {
                await _controller.VoteAsync(message, vote, null);
            } catch (Exception ex) {
                ShowToast("Could not send your feedback: " + AssistantErrors.Explain(ex));
            }
        }

        private void CopyText(string text, string done) {
            try {
                // Null text is copied as an empty string. Any failure to set the clipboard is
                // reported as another program holding it.
                System.Windows.Clipboard.SetText(text ?? "");
                ShowToast(done);
            } catch (Exception) {
                ShowToast("Another program has the clipboard. Try again.");
            }
        }

        /// <summary>
        /// Collaborate links that resolve to a setup raise SetupActivated. Ones that do not resolve
        /// fall through to the web check, http and https open in the shell's default handler, and
        /// anything else only shows a notice.
        /// </summary>
        private void HandleLink(string url) {
            if (string.IsNullOrWhiteSpace(url)) return;
            if (AssistantSetupFinder.IsCollaborateLink(url)) {
                AssistantSetup setup = AssistantSetupFinder.Find(url, null);
                if (setup != null) { SetupActivated?.Invoke(setup); return; }
            }
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
                try {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                } catch (Exception ex) {
                    ShowToast("Could not open the link: " + ex.Message);
                }
                return;
            }
            ShowToast("That kind of link does not work in this window yet.");
        }

        private void OnBusyChanged() {
            bool busy = _controller.IsBusy;
            // The send button doubles as Stop while the controller is busy, so its icon and
            // tooltip follow the busy state.
            SendButton.Tag = FindResource(busy ? "As.Icon.Stop" : "As.Icon.Send");
            SendButton.ToolTip = busy ? "Stop" : "Send (Enter)";
            UpdateInput();
        }

        private void OnCleared() {
            // Dictation is stopped without waiting for it to finish.
            if (DictationIsOn) _dictation.StopAsync();
            // The dirty set and timer are cleared with the visuals so a pending tick has nothing
            // left to draw.
            _dirty.Clear();
            _refreshTimer.Stop();
            _visuals.Clear();
            MessagesPanel.Children.Clear();
            HideProposal();
            _stickToBottom = true;
            AddWelcome();
            UpdateInput();
            Input.Focus();
        }

        private void OnSetupFound(AssistantMessage message, AssistantSetup setup) {
            SetupReady?.Invoke(setup);
        }

        private void UpdateInput() {
            bool empty = Input.Text.Length == 0;
            InputHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            // Send stays enabled while busy, when it acts as Stop, even with an empty box.
            SendButton.IsEnabled = _controller.IsBusy || !empty;
        }

        private void OnInputKeyDown(object sender, KeyEventArgs e) {
            // Esc is consumed only while dictating; otherwise it passes on to the window.
            if (e.Key == Key.Escape && DictationIsOn) {
                e.Handled = true;
                _dictation.StopAsync();
                return;
            }
            // Shift+Enter passes through and inserts a line break. A plain Enter while busy is
            // swallowed without stopping anything, since Stop is reached only through the button.
            if (e.Key != Key.Return || (Keyboard.Modifiers & ModifierKeys.Shift) != 0) return;
            e.Handled = true;
            if (!_controller.IsBusy) Send();
        }

        private void SendOrStop() {
            if (_controller.IsBusy) { _controller.Stop(); return; }
            Send();
        }

        public void Send() {
            // Dictation is stopped first so its final text is in the box before sending.
            if (DictationIsOn) { FinishDictationThenSend(); return; }
            SendNow();
        }

        private void SendNow() {
            string text = Input.Text.Trim();
            // Whitespace-only input is ignored and kept; the box is cleared only when text is
            // really sent.
            if (text.Length == 0 || _controller.IsBusy) return;
            Input.Clear();
            HideProposal();
            // The send is started without awaiting it; progress arrives through the controller's
            // message events.
            _controller.SendAsync(text);
        }

        private void OnScrollChanged(object sender, ScrollChangedEventArgs e) {
            // A change with no content or viewport growth comes from the user scrolling. Following
            // resumes within 6 pixels of the bottom, so with ScrollableHeight 500, an offset of
            // 495 follows and 490 does not. Content growth scrolls down only while following.
            if (e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0) {
                _stickToBottom = Scroller.VerticalOffset >= Scroller.ScrollableHeight - 6;
                return;
            }
            if (_stickToBottom) Scroller.ScrollToBottom();
        }

        /// <summary>
        /// Empty sections are skipped, and each heading shows its item count, so three items under
        /// Columns read "COLUMNS (3)". An item's detail follows three spaces in the muted color.
        /// The config kept here is what Use this setup hands to ProposalAccepted.
        /// </summary>
        public void ShowProposal(string name, IReadOnlyList<SummarySection> sections, string config) {
            _proposalConfig = config;
            ProposalTitle.Text = string.IsNullOrWhiteSpace(name) ? "A setup is ready" : name + " is ready";
            ProposalNote.Text = "Nothing has changed yet. Your current setup stays until you use this one, and Undo brings it back.";
            ProposalBody.Children.Clear();
            foreach (SummarySection section in sections) {
                if (section.Items.Count == 0) continue;
                var heading = new TextBlock {
                    Text = section.Heading.ToUpperInvariant() + " (" + section.Items.Count + ")",
                    Style = (Style) FindResource("As.Label"),
                    Margin = new Thickness(0, ProposalBody.Children.Count == 0 ? 0 : 8, 0, 3)
                };
                ProposalBody.Children.Add(heading);
                foreach (SummaryItem item in section.Items) {
                    var line = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 0, 0, 1) };
                    line.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                    line.Inlines.Add(new Run(item.Title));
                    if (!string.IsNullOrEmpty(item.Detail)) {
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

        // A setup we did not understand, shown without something to accept.
        public void ShowProblem(string text) {
            // Clearing the config and hiding Use this setup leaves only Keep asking to close the
            // card.
            _proposalConfig = null;
            ProposalTitle.Text = "That setup could not be used";
            ProposalNote.Text = "Your current setup is untouched.";
            ProposalBody.Children.Clear();
            var line = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
            line.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            ProposalBody.Children.Add(line);
            UseSetupButton.Visibility = Visibility.Collapsed;
            ProposalCard.Visibility = Visibility.Visible;
        }

        public void HideProposal() {
            ProposalCard.Visibility = Visibility.Collapsed;
            _proposalConfig = null;
        }

        public void ShowToast(string text) {
            ToastText.Text = text;
            ToastBorder.Visibility = Visibility.Visible;
            // Stopping before starting restarts the four-second countdown for each new notice.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        /// <summary>
        /// Safe to call repeatedly; later calls return at once. Removing the service and controller
        /// handlers lets the view be released while those objects live on.
        /// </summary>
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            _refreshTimer.Stop();
            _toastTimer.Stop();
            ModernThemeService.Changed -= OnThemeChanged;
            ModernFontService.Changed -= OnFontChanged;
            _controller.MessageAdded -= OnMessageAdded;
            _controller.MessageChanged -= OnMessageChanged;
            _controller.BusyChanged -= OnBusyChanged;
            _controller.Cleared -= OnCleared;
            _controller.SetupFound -= OnSetupFound;
            // A window closed while the assistant is working would otherwise leave that request
            // running with nothing watching it.
            _controller.Stop();
            _dictation?.Dispose();
        }

        public bool DictationIsOn => _dictation != null && _dictation.IsActive;

        private void ToggleDictation() {
            if (_dictation == null) {
                // The factory gets a function that queues actions on this view's dispatcher. The
                // handlers below are attached once, together with the instance.
                _dictation = DictationFactory(action => Dispatcher.BeginInvoke(action));
                _dictation.StateChanged += OnDictationState;
                _dictation.TextChanged += OnDictationText;
                _dictation.LevelChanged += OnDictationLevel;
                _dictation.Notice += message => ShowToast(message);
                _dictation.Failed += message => ShowToast(message);
                // A pause in speech sends the dictated text at once; SendNow still refuses while
                // the controller is busy.
                _dictation.PauseReached += text => { Input.Text = text; SendNow(); };
            }
            if (_dictation.IsActive) _dictation.StopAsync();
            else _dictation.Start(Input.Text);
        }

        /// <summary>
        /// Because of ConfigureAwait(false), the code after the await may run off the UI thread, so
        /// SendNow is queued on the dispatcher. A failed stop is ignored and the send still
        /// happens.
        /// </summary>
        private async void FinishDictationThenSend() {
            try {
                await _dictation.StopAsync().ConfigureAwait(false);
            } catch (Exception) { }
            // SendNow works on the input box and the assistant both, which are the user interface's.
            Dispatcher.BeginInvoke((Action) SendNow);
        }

        private void OnDictationState() {
            DictationState state = _dictation.State;
            // The mic shows as on while Connecting or Listening and is disabled while Finishing;
            // the box is read-only in every state except Idle.
            bool on = state == DictationState.Connecting || state == DictationState.Listening;
            MicButton.IsChecked = on;
            MicButton.IsEnabled = state != DictationState.Finishing;
            Input.IsReadOnly = state != DictationState.Idle;

            if (state == DictationState.Idle) {
                if (_hintBeforeDictation != null) InputHint.Text = _hintBeforeDictation;
                     _hintBeforeDictation = null;
                MicPulse.Opacity = 0;
                MicPulseScale.ScaleX = MicPulseScale.ScaleY = 1;
                MicButton.ToolTip = "Dictate: turn the microphone on, then click Send";
                Input.Focus();
            } else {
                // The hint is saved only on the first non-Idle state, so later states do not save
                // a dictation hint in place of the real one.
                if (_hintBeforeDictation == null) _hintBeforeDictation = InputHint.Text;
                InputHint.Text = state == DictationState.Listening ? "Listening… say what you want, then click Send or press Enter"
                               : state == DictationState.Connecting ? "Turning the microphone on…" : "Finishing…";
                MicButton.ToolTip = "Turn the microphone off (Esc)";
            }
            UpdateInput();
        }

        private void OnDictationText(string text, bool final) {
            Input.Text = text;
            Input.CaretIndex = text.Length;
            Input.ScrollToEnd();
        }

        private void OnDictationLevel(double level) {
            if (!DictationIsOn) return;
            // The level is multiplied by four and capped at 1. A level of 0.1 gives 0.4, so
            // opacity 0.37 and scale 1.28; a level of 0.25 or more gives opacity 0.7 and scale
            // 1.7.
            double amount = Math.Min(1, level * 4);
            MicPulse.Opacity = 0.15 + 0.55 * amount;
            MicPulseScale.ScaleX = MicPulseScale.ScaleY = 1 + 0.7 * amount;
        }


        /// <summary>
        /// Handles to one message's rendered parts. UserText is set only for user messages, and
        /// Body, Extras and Footer only for assistant messages. LastStatus is the status last
        /// drawn.
        /// </summary>
        private sealed class MessageVisual {
            public AssistantMessage Message;
            public FrameworkElement Root;
            public StackPanel Body, Extras, Footer;
            public TextBlock UserText;
            public AssistantMessageStatus LastStatus;
            public Button Up, Down;
        }
    }
}
