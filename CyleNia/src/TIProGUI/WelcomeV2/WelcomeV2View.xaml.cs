using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CyleNia.Logging;
using CyleNia.TIProGUI.ChannelBarV2;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;
using Primitives = System.Windows.Controls.Primitives;
using Shapes = System.Windows.Shapes;

namespace CyleNia.TIProGUI.WelcomeV2
{
    /// <summary>
    /// The v2 Welcome surface. Everything here is about showing a <see cref="WelcomeBoard"/>: its
    /// cards of tiles, the search and ask box, the assistant panel, the link editor and the
    /// details card. The board itself knows nothing about this surface.
    ///
    /// Customize mode is where cards move and hide; the move arrows and the hide eye are the
    /// reordering, and a hidden card is dimmed rather than gone while Customize is on.
    /// </summary>
    public partial class WelcomeV2View : System.Windows.Controls.UserControl, IDisposable
    {
        /// <summary>Below this width the layout is the narrow one.</summary>
        public const double NarrowWidth = 860.0;
        public const int MinimumWidth = 420;

        private WelcomeBoard _board;
        private bool _disposed;

        // The glyph in the ask box.
        private const string Intelligence = "M12,2 L14,10 L22,12 L14,14 L12,22 L10,14 L2,12 L10,10 Z M19,2 L19.8,4.2 L22,5 L19.8,5.8 L19,8 L18.2,5.8 L16,5 L18.2,4.2 Z";
        // How many of its folders 'Strategies' shows before you ask for the rest.
        private const int CollapsedShelves = 3;

        /// <summary>A channel tile's face at the size it is drawn.</summary>
        public const double ChannelWidth = 128.0;
        /// <summary>A channel tile's face at the size it is drawn.</summary>
        public const double ChannelHeight = 73.0;
        /// <summary>A strategy, link or window tile's nominal width.</summary>
        public const double TileWidth = 196.0;
        /// <summary>A strategy tile's nominal height.</summary>
        public const double StrategyHeight = 96.0;
        /// <summary>A contents tile's nominal height.</summary>
        public const double FlatHeight = 82.0;

        // The link editor. One Grid layer over the whole screen, no window. The title names what is
        // being done: "Change this link" for a tile, "Add a link" for a new one.
        /// <summary>The tile whose editor is open, or null when the editor is closed or making a new tile.</summary>
        private WelcomeTile _editing;

        // The assistant panel. Built the first time it is shown.
        /// <summary>The assistant this screen embeds; null until the panel has been opened once.</summary>
        private IWelcomeAssistant _assistant;

        /// <summary>
        /// Whether the panel is shown, as the person set it — and therefore what the next screen opens at.
        /// Narrowness changes where it sits, never this.
        /// </summary>
        private bool _assistantShown;
        /// <summary>Narrow only: whether this opening has asked for it to be seen.</summary>
        private bool _assistantRaised;

        // The details card. What it says lives on the tile (Detail, then Note).
        /// <summary>Which tile's details are showing, so its buttons know what they are about.</summary>
        private WelcomeTile _detailed;

        static readonly string[] FontKeys = new string[] { "Wc.FontGreeting", "Wc.FontCard", "Wc.FontBody", "Wc.FontAsk", "Wc.FontSmall", "Wc.FontTile", "Wc.FontNote" };
        readonly Dictionary<string, double> _fontBases = new Dictionary<string, double>();
        readonly DispatcherTimer _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        readonly DispatcherTimer _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        double _drawnAtScale = 1.0;
        /// <summary>
        /// Card ids are matched ignoring case here. The _expanded set compares them exactly.
        /// </summary>
        readonly Dictionary<string, FrameworkElement> _cardElements = new Dictionary<string, FrameworkElement>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _expanded = new HashSet<string>(StringComparer.Ordinal);
        readonly Dictionary<string, BitmapSource> _pictures = new Dictionary<string, BitmapSource>(StringComparer.Ordinal);
        readonly Dictionary<string, List<Shapes.Rectangle>> _waiting = new Dictionary<string, List<Shapes.Rectangle>>(StringComparer.Ordinal);
        readonly HashSet<string> _asked = new HashSet<string>(StringComparer.Ordinal);
        readonly List<TilePanel> _tilePanels = new List<TilePanel>();

        public WelcomeV2View()
        {
            InitializeComponent();
            foreach (string key in FontKeys)
            {
                // The base sizes are read once, from the XAML values, before anything scales them.
                // ApplyFont overwrites these same keys with scaled sizes, so reading them later
                // would compound the scale on every change.
                _fontBases[key] = (double)Resources[key];
            }
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            Loaded += delegate
            {
                // Unregister comes before Register so that a control unloaded and loaded again,
                // for example when its tab is switched, is not registered twice with either
                // service. Unloaded removes both registrations.
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                // Colours, font scale and layout are applied again on every load, because changes
                // made while unloaded were not delivered to this control's resources.
                RefreshColors();
                ApplyFont();
                ArrangeForSize();
            };
            Unloaded += delegate
            {
                ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources);
            };
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;
            _toastTimer.Tick += delegate
            {
                _toastTimer.Stop();
                ToastBorder.Visibility = Visibility.Collapsed;
            };
            _searchTimer.Tick += delegate
            {
                _searchTimer.Stop();
                ApplySearch();
            };
            SizeChanged += delegate { ArrangeForSize(); };
            // Tile columns depend on the cards' width, so any change to that width reflows every
            // tile panel.
            CardsPanel.SizeChanged += delegate { ArrangeTilePanels(); };

            AskGlyph.Data = WelcomeIcons.Get(Intelligence);
            RefreshButton.Tag = WelcomeIcons.Get("M20,12 A8,8 0 1 1 17.7,6.3 M20,3.5 V9 H14.5");
            AskClearButton.Tag = WelcomeIcons.Get("M6,6 L18,18 M18,6 L6,18");
            AssistantCloseButton.Tag = WelcomeIcons.Get("M6,6 L18,18 M18,6 L6,18");
            AssistantPopOutButton.Tag = WelcomeIcons.Get("M14,4 H20 V10 M20,4 L11,13 M18,14 V19 A1,1 0 0 1 17,20 H5 A1,1 0 0 1 4,19 V7 A1,1 0 0 1 5,6 H10");

            AskBox.TextChanged += delegate { AskTextChanged(); };
            AskBox.PreviewKeyDown += OnAskKeyDown;
            AskButton.Click += delegate { AskNow(); };
            AskClearButton.Click += delegate { ClearAsk(); };
            AskBorder.MouseLeftButtonDown += delegate { AskBox.Focus(); };
            AskBox.GotKeyboardFocus += delegate
            {
                AskBorder.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            };
            AskBox.LostKeyboardFocus += delegate
            {
                AskBorder.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            };

            CustomizeButton.Click += delegate { SetEditing(CustomizeButton.IsChecked.GetValueOrDefault()); };
            EditDoneButton.Click += delegate { SetEditing(false); };
            EditResetButton.Click += delegate
            {
                _board.Store.ResetCards();
                _board.Store.ResetSteps();
                ShowToast("Everything is back as it came.");
            };
            EditRestoreButton.Click += delegate { _board.Store.RestoreHidden(); };
            RefreshButton.Click += delegate
            {
                ShowToast("Reading again...");
                // Clearing the asked set lets every picture be requested from the host again after
                // a refresh. Pictures already received stay in _pictures.
                _asked.Clear();
                // The handler is copied to a local before the null check, so an unsubscribe
                // between the check and the call cannot leave a null delegate to invoke.
                Action refresh = RefreshRequested;
                if (refresh != null)
                {
                    refresh();
                }
            };

            AssistantToggle.Click += delegate { ShowAssistant(AssistantToggle.IsChecked.GetValueOrDefault(), true); };
            AssistantCloseButton.Click += delegate { ShowAssistant(false, false); };
            AssistantPopOutButton.Click += delegate
            {
                Action popOut = PopOutAssistantRequested;
                if (popOut != null)
                {
                    popOut();
                }
            };
            AssistantSplitter.DragCompleted += delegate { KeepAssistantWidth(); };

            Editor_Wire();
            Details_Wire();
            BuildPromptChips();
        }

        // ------------------------------------------------------------------
        // Wiring
        // ------------------------------------------------------------------
        public event Action<WelcomeTile, WelcomeAction> ActionRequested;
        public event Action<string> AskRequested;
        public event Action RefreshRequested;
        /// <summary>A tile's picture is wanted; the host hands it back via <see cref="PictureArrived"/>.</summary>
        public event Action<string> PictureWanted;
        /// <summary>'Open in its own window' was pressed on the assistant panel.</summary>
        public event Action PopOutAssistantRequested;

        /// <summary>
        /// Built when the assistant panel opens, and not before — a Welcome screen whose assistant
        /// has not been opened costs nothing.
        /// </summary>
        public Func<IWelcomeAssistant> AssistantFactory { get; set; }

        /// <summary>
        /// Something about how this screen looks changed, and its host should draw it again.
        /// </summary>
        public event Action ColorsChanged;

        /// <summary>The assistant panel was shown or put away.</summary>
        public event Action<bool> AssistantVisibilityChanged;

        /// <summary>The board to show, or null.</summary>
        public WelcomeBoard Board
        {
            get { return _board; }
            set
            {
                if (_board != null)
                {
                    _board.Store.Changed -= OnStoreChanged;
                }
                _board = value;
                if (_board != null)
                {
                    _board.Store.Changed += OnStoreChanged;
                    // The panel reopens as it was left.
                    ShowAssistant(_board.Store.AssistantOpen, false);
                }
                Render();
            }
        }

        /// <summary>
        /// Something wrote the store — this screen or another view. Render again on this screen's thread.
        /// </summary>
        void OnStoreChanged(object sender, EventArgs e)
        {
            if (_disposed)
            {
                return;
            }
            // The store can raise Changed from another thread. The call is re-posted to this
            // control's dispatcher, and the disposed check runs again when it arrives.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)delegate { OnStoreChanged(sender, e); });
                return;
            }
            Render();
        }

        /// <summary>Set the greeting line.</summary>
        public void SetGreeting(string greeting, string marketLine)
        {
            // A null or empty greeting falls back to "Welcome". The market line is hidden when it
            // is null or empty.
            GreetingText.Text = string.IsNullOrEmpty(greeting) ? "Welcome" : greeting;
            MarketText.Text = marketLine ?? "";
            MarketText.Visibility = string.IsNullOrEmpty(marketLine) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Show the headline, or hide it when there is none.</summary>
        public void SetHeadline(string text)
        {
            HeadlineText.Text = text ?? "";
            // Whitespace-only text hides the headline, but the text is still stored as given.
            HeadlineBorder.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        void BuildPromptChips()
        {
            PromptChips.Children.Clear();
            foreach (string prompt in WelcomeContent.Prompts)
            {
                // The prompt is copied to a local, so each chip's handler keeps its own question.
                string question = prompt;
                Button chip = new Button();
                chip.Style = (Style)FindResource("Wc.Chip");
                chip.Content = question;
                chip.ToolTip = "Ask the assistant";
                chip.Click += delegate { AskAssistant(question); };
                PromptChips.Children.Add(chip);
            }
        }

        // ------------------------------------------------------------------
        // The search box. Typing filters the cards that are there; Enter hands the words to the
        // assistant; the Clear button puts everything back where it was.
        // ------------------------------------------------------------------

        /// <summary>The words in the box.</summary>
        public string AskText
        {
            get { return AskBox.Text; }
            set { AskBox.Text = value ?? ""; }
        }

        void AskTextChanged()
        {
            // The hint is a separate TextBlock laid over the box, so it has to be hidden by hand
            // as soon as there is any text, including text that is only whitespace.
            bool any = AskBox.Text.Length > 0;
            AskHint.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
            AskClearButton.Visibility = any ? Visibility.Visible : Visibility.Collapsed;

            // One Render per keystroke is more than typing needs; filter a tick after the pause.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        /// <summary>Copy the box into the board's filter, then lay everything out again.</summary>
        void ApplySearch()
        {
            if (_board == null || _disposed)
            {
                return;
            }
            string wanted = AskBox.Text ?? "";
            // An unchanged filter returns without rendering. This matters because ClearAsk and
            // AskNow call this after setting the text themselves, and the debounce timer fires
            // again later with the same text.
            if (_board.Filter == wanted)
            {
                return; // nothing to do, and no screen to draw
            }
            _board.Filter = wanted;
            Render();
        }

        void ClearAsk()
        {
            AskBox.Text = "";
            AskBox.Focus();
            // The search is applied at once instead of waiting for the timer, so the cards come
            // back in the same step as the clear.
            ApplySearch();
        }

        void OnAskKeyDown(object sender, KeyEventArgs e)
        {
            // Escape is handled only when there is text to clear. An empty box lets Escape pass on
            // to whatever else handles it.
            if (e.Key == Key.Escape && AskBox.Text.Length > 0)
            {
                ClearAsk();
                e.Handled = true;
            }
            else if (e.Key == Key.Return)
            {
                AskNow();
                e.Handled = true;
            }
        }

        /// <summary>
        /// A question goes to the assistant. An empty box simply opens the panel, so one key is
        /// enough to get from the box to the assistant.
        /// </summary>
        void AskNow()
        {
            // A box holding only whitespace counts as empty and opens the panel instead of asking.
            string wanted = (AskBox.Text ?? "").Trim();
            if (wanted == "")
            {
                ShowAssistant(true, true);
                return;
            }
            // The box is cleared and the filter reset before asking, so the question does not stay
            // behind as a search that hides the cards.
            AskBox.Text = "";
            ApplySearch();
            AskAssistant(wanted);
        }

        /// <summary>Whether Customize is on.</summary>
        public bool Editing
        {
            get { return _board != null && _board.Editing; }
        }

        void SetEditing(bool editing)
        {
            if (_board == null)
            {
                return;
            }
            // The board holds the Customize state. The toggle and the edit bar only mirror it, and
            // Render sets them again from the board.
            _board.Editing = editing;
            CustomizeButton.IsChecked = editing;
            EditBar.Visibility = editing ? Visibility.Visible : Visibility.Collapsed;
            Render();
        }

        void ArrangeForSize()
        {
            if (_disposed)
            {
                return;
            }
            // An ActualWidth of 0 means the control has not been laid out. It is treated as wide,
            // so the first layout does not collapse the assistant.
            bool narrow = ActualWidth > 0 && ActualWidth < NarrowWidth;
            Page.Margin = narrow ? new Thickness(16, 16, 16, 28) : new Thickness(28, 22, 28, 36);
            ArrangeAssistant(narrow);
        }

        /// <summary>Scroll so the named card is at the top of the page, and show where.</summary>
        public void BringCardIntoView(string cardId)
        {
            FrameworkElement card;
            if (!_cardElements.TryGetValue(cardId ?? "", out card))
            {
                return;
            }
            // UpdateLayout makes the card's position current before TranslatePoint measures it,
            // since a card just added by Render may not be arranged yet.
            card.UpdateLayout();
            Point origin = card.TranslatePoint(new Point(0, 0), Page);
            // The card lands 12 pixels below the top of the viewport. Math.Max stops the offset
            // going negative for the first card.
            Scroller.ScrollToVerticalOffset(Math.Max(0, origin.Y - 12));

            // The card's border glows for a moment.
            Border cardBorder = card as Border;
            if (cardBorder == null)
            {
                return;
            }
            cardBorder.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            // Each call starts its own timer on this element. If a Render replaces the card within
            // 1.1 s, the timer resets the border of the discarded element, not the new one.
            DispatcherTimer back = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1100) };
            back.Tick += delegate
            {
                back.Stop();
                cardBorder.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            };
            back.Start();
        }

        void OnThemeChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)delegate
            {
                if (!_disposed)
                {
                    RefreshColors();
                    // Channel faces pick their artwork and fixed colours for the theme when built.
                    Render();
                }
            });
        }

        void OnFontChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)delegate
            {
                if (!_disposed)
                {
                    ApplyFont();
                }
            });
        }

        /// <summary>
        /// Say the screen should be drawn again. This control's colours are all DynamicResources, but
        /// the host snapshots its BackgroundColor, so a colour change needs this nudge.
        /// </summary>
        void RefreshColors()
        {
            Action colors = ColorsChanged;
            if (colors != null)
            {
                colors();
            }
        }

        /// <summary>
        /// Scale the screen's own type sizes by the app's font scale, and draw again when the scale changed.
        /// </summary>
        void ApplyFont()
        {
            double scale = FontScale;
            // Every base size is multiplied by the same scale. For example, Wc.FontBody 13 at
            // scale 1.25 becomes 16.25.
            foreach (KeyValuePair<string, double> size in _fontBases)
            {
                Resources[size.Key] = size.Value * scale;
            }

            // The tiles read these when they are built, so a changed scale means a screen to draw again.
            if (Math.Abs(scale - _drawnAtScale) > 0.001)
            {
                _drawnAtScale = scale;
                Render();
            }
        }

        /// <summary>The background colour, for a host that paints around this screen.</summary>
        public System.Drawing.Color BackgroundColor
        {
            get
            {
                ModernPalette palette = ModernThemeService.PaletteFor(Resources);
                SolidColorBrush brush = palette == null ? null : palette["BgBrush"] as SolidColorBrush;
                // Only RGB is taken from the brush, so the colour given to the host is always
                // opaque. Without a palette or a solid BgBrush, the host gets the fixed dark
                // colour.
                return brush != null ? System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B) : System.Drawing.Color.FromArgb(5, 8, 11);
            }
        }

        /// <summary>Show a short confirmation along the bottom of the window. Any text already showing is replaced.</summary>
        public void ShowToast(string text)
        {
            ToastText.Text = text ?? "";
            ToastBorder.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            // The timer is restarted on every call, so a new message gets its own full 4 seconds.
            // Empty or null text hides the toast and starts no timer.
            _toastTimer.Stop();
            if (!string.IsNullOrEmpty(text))
            {
                _toastTimer.Start();
            }
        }

        /// <summary>The confirmation currently on screen, or the empty string.</summary>
        public string ToastShowing
        {
            get { return ToastBorder.Visibility == Visibility.Visible ? ToastText.Text : ""; }
        }

        // ---------------------------------------------------------------- disposal

        /// <summary>
        /// Stop listening and make the screen inert, so a closed screen does not keep the theme and
        /// font services holding on to it.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set first. Every dispatcher callback and event handler checks it, so
            // work that is already queued does nothing after disposal.
            _disposed = true;
            _toastTimer.Stop();
            _searchTimer.Stop();
            ModernThemeService.Changed -= OnThemeChanged;
            ModernFontService.Changed -= OnFontChanged;
            ModernThemeService.Unregister(Resources);
            ModernFontService.Unregister(Resources);
            if (_board != null)
            {
                // Leaving the store subscribed would let the store keep this screen alive and keep
                // calling Render on it.
                _board.Store.Changed -= OnStoreChanged;
            }

            // The assistant closes with the screen.
            DisposeAssistant();
        }

        bool CardExpanded(WelcomeCard card)
        {
            // Each of the three reasons expands the card on its own. A search or a chosen strategy
            // kind expands it without touching _expanded, so a "Show less" state set by the person
            // is still there when the search ends.
            return _expanded.Contains(card.Id)
                || _board.Searching                                  // a search shows everything it found
                || (card.Id == "strategies" && !string.IsNullOrEmpty(_board.StrategyKind));   // and so does a strategy kind
        }

        // ---------------------------------------------------------------- rendering

        int RowsFor(WelcomeCard card, WelcomeShelf shelf)
        {
            // An expanded card returns 0, which means the panel is uncapped.
            if (CardExpanded(card))
            {
                // no cap: 0 is the expanded state rather than a row count
                return 0;
            }
            bool channels = card.Id == "channels";
            bool ownWindows = card.Id == "windows" && shelf.Title == "My windows";
            // Strategies are capped at 1 row per folder shelf, channels at 2, and the "My windows"
            // shelf at 2. Every other shelf returns 0 and shows all its tiles. The shelf title is
            // compared exactly, with case.
            if (card.Id == "strategies")
            {
                return 1;
            }
            return channels ? 2 : ownWindows ? 2 : 0;
        }

        /// <summary>How many times the screen has been rendered.</summary>
        public int RenderCount { get; private set; }

        /// <summary>Draw everything from the board — the cards wanted, in order, dimmed while they are hidden.</summary>
        public void Render()
        {
            if (_board == null || _disposed)
            {
                return;
            }
            RenderCount++;

            // The scroll offset and the focused tile are captured before the children are cleared.
            // Clearing resets both, and they are restored after the rebuild.
            double keep = Scroller.VerticalOffset;
            string focused = FocusedTileId();
            CardsPanel.Children.Clear();
            _cardElements.Clear();
            // The rectangles waiting for pictures belong to the tiles being thrown away. _pictures
            // is kept, so the rebuilt tiles fill at once from it. _asked is kept too, so nothing
            // is requested twice.
            _waiting.Clear();          // every card is rebuilt, so its pictures ask again
            _tilePanels.Clear();

            // Cards are added in the order Build returns them, which is the order shown on screen.
            IReadOnlyList<WelcomeCard> cards = _board.Build();
            foreach (WelcomeCard card in cards)
            {
                FrameworkElement element = BuildCard(card);
                CardsPanel.Children.Add(element);
                // A card id seen twice keeps the later element for BringCardIntoView, and the
                // dictionary ignores case.
                _cardElements[card.Id] = element;
            }

            ShowResults(cards);

            // Arrange again once layout has run, since the first Render can come before the panel has a width.
            ArrangeTilePanels();
            // The first ArrangeTilePanels call covers a panel that already has a width. The call
            // posted at Loaded priority runs after layout, for the first Render and for any Render
            // whose panels were just created.
            Dispatcher.BeginInvoke((Action)ArrangeTilePanels, System.Windows.Threading.DispatcherPriority.Loaded);

            int hidden = _board.Store.HiddenCount;
            EditRestoreButton.Visibility = hidden > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Hidden is the store's count. For example, 3 gives "Bring back 3 hidden tiles", 1
            // gives the singular, and 0 leaves the button collapsed.
            EditRestoreButton.Content = hidden == 1 ? "Bring back 1 hidden tile" : "Bring back " + hidden + " hidden tiles";
            CustomizeButton.IsChecked = _board.Editing;
            EditBar.Visibility = _board.Editing ? Visibility.Visible : Visibility.Collapsed;

            // A page at the top, offset 0, skips the forced UpdateLayout. Otherwise layout has to
            // run first, or the new content has no height to scroll into.
            if (keep > 0)
            {
                // keep the page where it was
                UpdateLayout();
                Scroller.ScrollToVerticalOffset(keep);
            }
            if (focused != null)
            {
                // Focus is found again by tile id, because the element that held it was discarded
                // by the rebuild.
                FocusTile(focused);
            }
        }

        string FocusedTileId()
        {
            DependencyObject source = System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
            while (source != null)
            {
                Border b = source as Border;
                WelcomeTile tile = b == null ? null : b.Tag as WelcomeTile;
                if (tile != null)
                {
                    return tile.Id;
                }
                // VisualTreeHelper.GetParent accepts only Visual and Visual3D. Anything else, such
                // as text content, climbs through the logical tree instead.
                DependencyObject parent = source is Visual || source is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(source)
                    : null;
                if (parent == null)
                {
                    parent = LogicalTreeHelper.GetParent(source);
                }
                source = parent;
            }
            return null;
        }

        void FocusTile(string id)
        {
            foreach (Border tile in AllTiles(CardsPanel))
            {
                // The cast is safe because AllTiles yields only Borders whose Tag is a
                // WelcomeTile. The first match wins when an id appears on more than one card.
                if (((WelcomeTile)tile.Tag).Id == id)
                {
                    tile.Focus();
                    return;
                }
            }
        }

        static IEnumerable<Border> AllTiles(DependencyObject root)
        {
            int children = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < children; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                Border b = child as Border;
                if (b != null && b.Tag is WelcomeTile)
                {
                    yield return b;
                }
                // The walk keeps descending into a tile once it has been found, so tiles nested
                // inside other tiles are also yielded.
                foreach (Border deeper in AllTiles(child))
                {
                    yield return deeper;
                }
            }
        }

        /// <summary>
        /// Say what the search found — or that nothing did — and that Enter asks the assistant instead.
        /// </summary>
        void ShowResults(IReadOnlyList<WelcomeCard> cards)
        {
            if (!_board.Searching)
            {
                ResultsLine.Visibility = Visibility.Collapsed;
                return;
            }
            // The count comes from the board for the cards built. The sentence quotes the filter
            // after trimming.
            int matches = _board.MatchCount(cards);
            string wanted = (_board.Filter ?? "").Trim();
            ResultsLine.Text = matches == 0
                ? "Nothing matches “" + wanted + "”. Press Enter to ask the assistant."
                : matches + (matches == 1 ? " result" : " results") + " for “" + wanted + "”. Press Enter to ask the assistant instead.";
            ResultsLine.Visibility = Visibility.Visible;
        }

        FrameworkElement BuildCard(WelcomeCard card)
        {
            Border wrap = new Border
            {
                Style = (Style)FindResource("Wc.Card"),
                Opacity = card.Visible ? 1.0 : 0.5
            };

            StackPanel body = new StackPanel();
            body.Children.Add(BuildCardHeader(card));

            // The walkthrough is its own panel: a column of steps, not a row of tiles.
            if (card.Id == "start")
            {
                body.Children.Add(BuildSteps());
                wrap.Child = body;
                return wrap;
            }

            // An empty My start is not cut short in Customize, because it still needs its "Add a
            // link" tile further down.
            if (card.TileCount == 0 && !(card.Id == "favorites" && Editing))
            {
                body.Children.Add(Message(card.Empty));
                wrap.Child = body;
                return wrap;
            }

            // A card with a status says so, as small text at the head.
            if (card.Status != "" && card.TileCount > 0)
            {
                body.Children.Add(Message(card.Status));
            }

            List<WelcomeShelf> shelvesLeft = card.Shelves;
            // Only strategies are capped by folder count, and only when there are more than
            // CollapsedShelves folders. For example, with 5 folders, the first 3 are drawn and the
            // button reports all 5.
            bool capped = card.Id == "strategies" && !CardExpanded(card) && card.Shelves.Count > CollapsedShelves;
            if (capped)
            {
                shelvesLeft = shelvesLeft.Take(CollapsedShelves).ToList();
            }

            foreach (WelcomeShelf shelf in shelvesLeft)
            {
                body.Children.Add(BuildShelf(card, shelf));
            }

            if (capped)
            {
                body.Children.Add(ShowAllButton(card, "Show all " + card.TileCount + " strategies in " + card.Shelves.Count + " folders", true));
            }
            else if (_expanded.Contains(card.Id) && !_board.Searching)
            {
                // A search expands every card for itself; 'Show less' is only for what the person opened.
                if (card.Id == "strategies" || card.Id == "channels")
                {
                    body.Children.Add(ShowAllButton(card, "Show less", false));
                }
            }

            if (card.Id == "favorites" && Editing)
            {
                body.Children.Add(BuildAddLinkTile());
            }
            // An empty My start in Customize still says it is empty, under the card's head.
            if (card.TileCount == 0 && card.Id == "favorites")
            {
                body.Children.Insert(1, Message(card.Empty));
            }

            wrap.Child = body;
            return wrap;
        }

        /// <summary>A sentence in place of tiles.</summary>
        FrameworkElement Message(string text)
        {
            TextBlock note = new TextBlock
            {
                Text = text ?? "",
                Margin = new Thickness(0, 0, 0, 12)
            };
            note.SetResourceReference(FrameworkElement.StyleProperty, "Wc.Body");
            note.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
            return note;
        }

        FrameworkElement BuildCardHeader(WelcomeCard card)
        {
            Grid titleRow = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel title = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            TextBlock heading = new TextBlock
            {
                // a hidden card says so in its own title
                Text = card.Title + (card.Visible ? "" : "  (hidden)")
            };
            heading.SetResourceReference(FrameworkElement.StyleProperty, "Wc.CardTitle");
            title.Children.Add(heading);
            if (!string.IsNullOrEmpty(card.Caption))
            {
                TextBlock caption = new TextBlock
                {
                    Text = card.Caption,
                    Margin = new Thickness(0, 2, 0, 0)
                };
                caption.SetResourceReference(FrameworkElement.StyleProperty, "Wc.Caption");
                title.Children.Add(caption);
            }
            Grid.SetColumn(title, 0);
            titleRow.Children.Add(title);

            StackPanel tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (card.Id == "strategies" && card.Visible)
            {
                // Kind chips are shown only on a visible strategies card. In Customize they sit
                // beside the move and hide buttons.
                AddKindChips(tools);
            }
            if (Editing)
            {
                string id = card.Id;
                // The id is copied to a local, so each button's handler keeps its own card's id.
                // The store moves the card by -1 or +1, and Changed then triggers Render.
                tools.Children.Add(IconButton("M6,15 L12,9 L18,15", "Move up", delegate { _board.Store.MoveCard(id, -1); }));
                tools.Children.Add(IconButton("M6,9 L12,15 L18,9", "Move down", delegate { _board.Store.MoveCard(id, 1); }));
                tools.Children.Add(IconButton(
                    card.Visible
                        ? "M3,3 L21,21 M10,5 C10.6,4.6 11.3,4.5 12,4.5 C15.5,4.5 19,6.5 22,12 C21.2,13.6 20.2,14.9 19,16 M6.5,7 C4.8,8.3 3.3,10 2,12 C5,17.5 8.5,19.5 12,19.5 C13,19.5 14,19.3 14.9,19"
                        : "M2,12 C5,6.5 8.5,4.5 12,4.5 C15.5,4.5 19,6.5 22,12 C19,17.5 15.5,19.5 12,19.5 C8.5,19.5 5,17.5 2,12 Z M12,8.5 A3.5,3.5 0 1 1 11.99,8.5 Z",
                    card.Visible ? "Hide this card" : "Show this card",
                    delegate { _board.Store.SetCardVisible(id, !card.Visible); }));
            }
            // The walkthrough is optional: it can be put away, and Customize brings it back.
            else if (card.Id == "start")
            {
                tools.Children.Add(IconButton(
                    "M6,6 L18,18 M18,6 L6,18",
                    "Put this away. It comes back in Customize.",
                    delegate
                    {
                        _board.Store.SetStartDismissed(true);
                        ShowToast("“Start here” is put away. Bring it back with Customize, then Reset arrangement.");
                    }));
            }
            Grid.SetColumn(tools, 1);
            titleRow.Children.Add(tools);
            return titleRow;
        }

        /// <summary>A small glyph button for the head of a card.</summary>
        Button IconButton(string path, string tip, Action click)
        {
            Button button = new Button
            {
                Tag = WelcomeIcons.Get(path),
                ToolTip = tip
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "Wc.IconButton");
            button.Click += delegate (object s, RoutedEventArgs e)
            {
                e.Handled = true;
                click();
            };
            return button;
        }

        void AddKindChips(StackPanel into)
        {
            IReadOnlyList<string> kinds = _board.StrategyKinds();
            if (kinds.Count < 2)
            {
                // With fewer than two kinds, the chips are skipped entirely, including "All".
                return; // one type of thing isn't a choice to make
            }
            // The empty string means no kind chosen, and it is what the All chip sets. A null
            // StrategyKind is compared as "", so All shows as checked.
            AddKindChip(into, "All", "");
            foreach (string kind in kinds)
            {
                AddKindChip(into, WelcomeBoard.KindName(kind), kind);
            }
        }

        void AddKindChip(StackPanel into, string text, string kind)
        {
            ToggleButton chip = new ToggleButton
            {
                Content = text,
                IsChecked = string.Equals(_board.StrategyKind ?? "", kind, StringComparison.OrdinalIgnoreCase),
                Margin = new Thickness(0, 0, 5, 0)
            };
            chip.SetResourceReference(FrameworkElement.StyleProperty, "Mc.FilterChip");
            chip.Click += delegate
            {
                // Render is called directly here, because setting StrategyKind is not shown to
                // raise the store's Changed event.
                _board.StrategyKind = kind;
                Render();
            };
            into.Children.Add(chip);
        }

        FrameworkElement BuildSteps()
        {
            StackPanel steps = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
            foreach (WelcomeStepState state in _board.Steps())
            {
                steps.Children.Add(BuildStep(state));
            }
            return steps;
        }

        FrameworkElement BuildStep(WelcomeStepState state)
        {
            // The next step is the one in colour; a done step goes quiet but stays.
            Border step = new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(14, 11, 14, 11),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Opacity = state.Done ? 0.62 : 1
            };
            step.SetResourceReference(Border.BackgroundProperty, "BgBrush");
            step.SetResourceReference(Border.BorderBrushProperty, state.IsNext ? "AccentBrush" : "LineBrush");

            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border dot = new Border
            {
                Width = 26, Height = 26, CornerRadius = new CornerRadius(13),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0)
            };
            dot.SetResourceReference(Border.BackgroundProperty,
                state.Done ? "GainBrush" : state.IsNext ? "AccentBrush" : "ButtonFillBrush");
            if (state.Done)
            {
                Shapes.Path check = new Shapes.Path
                {
                    Data = WelcomeIcons.Get("M5,13 L10,18 L19,7"),
                    StrokeThickness = 2.6,
                    Stroke = Brushes.White,
                    Width = 24, Height = 24,
                    Stretch = Stretch.None,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                };
                dot.Child = new Viewbox { Width = 14, Height = 14, Child = check };
            }
            else
            {
                // The number comes from the step's place in the full WelcomeContent.Steps list,
                // which is 1-based. Numbers stay stable however many steps are done. A step
                // missing from that list would show 0.
                List<StartStep> all = WelcomeContent.Steps.ToList();
                int index = all.FindIndex(s => s.Id == state.Step.Id) + 1;
                TextBlock number = new TextBlock
                {
                    Text = index.ToString(),
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                number.SetResourceReference(TextBlock.ForegroundProperty,
                    state.IsNext ? "AccentFgBrush" : "TextMutedBrush");
                dot.Child = number;
            }
            Grid.SetColumn(dot, 0);
            row.Children.Add(dot);

            StackPanel words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
            TextBlock title = new TextBlock
            {
                Text = state.Step.Title,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            title.SetResourceReference(TextBlock.FontSizeProperty, "Wc.FontBody");
            words.Children.Add(title);
            TextBlock note = new TextBlock
            {
                Text = state.Step.Note,
                Margin = new Thickness(0, 2, 0, 0)
            };
            note.SetResourceReference(FrameworkElement.StyleProperty, "Wc.Caption");
            words.Children.Add(note);
            Grid.SetColumn(words, 1);
            row.Children.Add(words);

            // The step is copied to a local, so each button's handler holds its own step.
            StartStep step_ = state.Step;
            Button go = new Button
            {
                Content = state.Done ? state.Step.Go + " again" : state.Step.Go,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(14, 6, 14, 6),
                MinWidth = 120
            };
            go.SetResourceReference(FrameworkElement.StyleProperty, state.IsNext ? "Mc.PrimaryButton" : "Mc.Button");
            go.Click += delegate { GoStep(step_); };
            Grid.SetColumn(go, 2);
            row.Children.Add(go);

            step.Child = row;
            return step;
        }

        /// <summary>
        /// Act on a step's button. A step that names a card scrolls it into view and makes it glow,
        /// so the person sees where the thing lives; a step that names none takes them to the ask box.
        /// </summary>
        void GoStep(StartStep step)
        {
            if (string.IsNullOrEmpty(step.Card))
            {
                AskBox.Focus();
                Scroller.ScrollToTop();
                return;
            }
            BringCardIntoView(step.Card);
        }

        FrameworkElement BuildShelf(WelcomeCard card, WelcomeShelf shelf)
        {
            StackPanel group = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Shelf titles appear only when a card has more than one shelf. A single shelf goes
            // straight into its tiles.
            if (card.Shelves.Count > 1)
            {
                TextBlock shelfTitle = new TextBlock { Text = shelf.Title.ToUpperInvariant() };
                shelfTitle.SetResourceReference(FrameworkElement.StyleProperty, "Wc.ShelfTitle");
                group.Children.Add(shelfTitle);
            }

            // The panel takes its kind from the first tile, which assumes a shelf holds one kind.
            // An empty shelf sizes as Contents.
            WelcomeKind tileKind = shelf.Tiles.Count > 0 ? shelf.Tiles[0].Kind : WelcomeKind.Contents;
            // The panel reflows to the card's width; ArrangeTilePanels sizes it.
            TilePanel shelfPanel = NewTilePanel(tileKind, RowsFor(card, shelf));
            foreach (WelcomeTile tile in shelf.Tiles)
            {
                FrameworkElement element = BuildTile(tile, card);
                shelfPanel.Tiles.Add(element);
                shelfPanel.Panel.Children.Add(element);
            }

            // A capped panel ends with a Show more tile where the next row's tiles would start.
            if (shelfPanel.Rows > 0)
            {
                // "Show more" records the card in _expanded and redraws. RowsFor then returns 0,
                // so the card shows every tile.
                GhostParts ghost = GhostTile("Show more", null, delegate { _expanded.Add(card.Id); Render(); });
                shelfPanel.Ghost = ghost;
            }
            WrapPanel grid = shelfPanel.Panel;

            group.Children.Add(grid);
            return group;
        }

        FrameworkElement ShowAllButton(WelcomeCard card, string text, bool expand)
        {
            Button button = new Button
            {
                Content = text,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 10),
                Padding = new Thickness(16, 7, 16, 7)
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "Mc.Button");
            string id = card.Id;
            button.Click += delegate
            {
                if (expand)
                {
                    // HashSet.Add and Remove are no-ops when the id is already in or out, so
                    // repeated clicks are harmless.
                    _expanded.Add(id);
                }
                else
                {
                    _expanded.Remove(id);
                }
                Render();
            };
            return button;
        }

        /// <summary>
        /// A tile's picture has arrived. Every tile waiting for the same one is filled at once;
        /// nothing waiting is not an error, because the picture is kept for the next Render.
        /// </summary>
        public void PictureArrived(string url, BitmapSource picture)
        {
            if (string.IsNullOrEmpty(url) || picture == null || _disposed)
            {
                return;
            }
            // The picture is cached before the waiting list is checked. A picture that arrives
            // after a Render has cleared _waiting is still used the next time it is wanted.
            _pictures[url] = picture;

            List<Shapes.Rectangle> waiting;
            if (!_waiting.TryGetValue(url, out waiting))
            {
                return;
            }
            foreach (Shapes.Rectangle shape in waiting)
            {
                FillPicture(shape, picture);
            }
            // The list is removed once filled, so a second arrival of the same address fills only
            // rectangles registered after this one.
            _waiting.Remove(url);
        }

        static void FillPicture(Shapes.Rectangle rectangle, BitmapSource picture)
        {
            ImageBrush brush = new ImageBrush(picture) { Stretch = Stretch.UniformToFill };
            // A frozen brush can be shared and is cheaper to draw. The same picture gets a new
            // brush for each rectangle.
            brush.Freeze();
            rectangle.Fill = brush;
        }

        /// <summary>Show the picture for a tile — now if it is already here, later if it has to be fetched.</summary>
        void WantPicture(Shapes.Rectangle rectangle, string url)
        {
            BitmapSource picture;
            if (_pictures.TryGetValue(url, out picture))
            {
                FillPicture(rectangle, picture);
                return;
            }
            List<Shapes.Rectangle> waiting;
            if (!_waiting.TryGetValue(url, out waiting))
            {
                waiting = new List<Shapes.Rectangle>();
                _waiting[url] = waiting;
            }
            waiting.Add(rectangle);

            // Ask once per address; a card re-rendered while the picture is on its way must not ask again.
            if (_asked.Add(url))
            {
                Action<string> want = PictureWanted;
                if (want != null)
                {
                    want(url);
                }
            }
        }

        /// <summary>The screen's current type scale — 1.0 unless someone has scaled it.</summary>
        double FontScale
        {
            get
            {
                object value = Resources["AppFontScale"];
                // Anything that is not a positive double, including a missing key, counts as scale
                // 1.0.
                return value is double && (double)value > 0 ? (double)value : 1.0;
            }
        }

        double LinesOf(string fontKey, int lines)
        {
            object size = Resources[fontKey];
            double fontSize = size is double ? (double)size : 13.0;
            // This is a line height of 1.38 times the font size, rounded up, times the line count,
            // plus 1. For example, Wc.FontTile at 13 gives ceil(17.94) = 18 per line, and 2 lines
            // give 37.
            return Math.Ceiling(fontSize * 1.38) * lines + 1;
        }

        /// <summary>
        /// Lay every tile panel out again for the cards' width: as many whole columns as fit, each as
        /// wide as that allows up to a cap, and, for a capped panel, its tiles cut to the rows it
        /// shows with a Show more tile after them.
        /// </summary>
        void ArrangeTilePanels()
        {
            // 38 is the card's interior loss: 18 of padding on each side plus a 1-pixel border on
            // each side (2 × 18 + 2 × 1). A width of zero or less means layout has not run yet, so
            // nothing is arranged until a later pass.
            double usable = CardsPanel.ActualWidth - 38; // card interior: the card's padding and border
            if (usable <= 0 || _disposed)
            {
                return;
            }

            foreach (TilePanel entry in _tilePanels)
            {
                bool squareTile = entry.Kind == WelcomeKind.Channel;
                // Each slot is the tile's nominal size plus its 10-pixel right margin. For
                // example, with 900 usable, a strategy slot is 196 + 10 = 206, which gives
                // floor(900 / 206) = 4 columns, and a channel slot is 128 + 10 = 138, which gives
                // 6 columns.
                double nominal = (squareTile ? ChannelWidth : TileWidth) + 10;
                // At least one column, so a card narrower than one slot still shows its tiles one
                // per row instead of dividing by zero.
                int columns = Math.Max(1, (int)Math.Floor(usable / nominal));

                // capped, so a wide card does not blow its tiles up past their look
                double width = Math.Min(usable / columns, nominal * (squareTile ? 1.5 : 1.34));
                // Flooring keeps the columns from adding up to more than the usable width through
                // rounding.
                entry.Panel.ItemWidth = Math.Floor(width);

                // a channel keeps its face's ratio; the others grow with the type, never shrink
                double scale = Math.Max(1, FontScale);
                // A channel keeps the 128:73 face ratio on the part inside its margin. For
                // example, width 150 gives round(140 × 73 / 128) + 10 = round(79.84) + 10 = 90.
                // Other tiles take their nominal height times the font scale, floored at scale 1,
                // plus 10. At scale 1.0 a strategy gets 106 and a flat tile gets 92.
                entry.Panel.ItemHeight = squareTile
                    ? Math.Round((Math.Floor(width) - 10) * ChannelHeight / ChannelWidth) + 10
                    : Math.Ceiling((entry.Kind == WelcomeKind.Strategy ? StrategyHeight : FlatHeight) * scale) + 10;

                // a capped panel shows its rows, and its Show more tile is where the next row's tiles would start
                if (entry.Rows > 0 && entry.Ghost != null)
                {
                    // The number of slots that fit in the rows the panel is capped at. When tiles
                    // overflow, one slot is given up for the Show more tile. For example, 4
                    // columns × 1 row with 7 tiles shows 3 tiles plus "Show 4 more". Math.Max
                    // keeps at least one real tile when only one slot fits.
                    int fits = columns * entry.Rows;
                    bool partial = entry.Tiles.Count > fits;
                    int shown = partial ? Math.Max(1, fits - 1) : entry.Tiles.Count;
                    // Children are rebuilt only when the shown count changes. Shown starts at -1,
                    // so the first arrange after a Render always replaces the full list that
                    // BuildShelf put in the panel.
                    if (entry.Shown != shown)
                    {
                        entry.Shown = shown;
                        entry.Panel.Children.Clear();
                        for (int i = 0; i < shown; i++)
                        {
                            // The elements come from Tiles, which keeps every built tile. A tile
                            // cut off at one width comes back unchanged when the panel widens
                            // again.
                            entry.Panel.Children.Add(entry.Tiles[i]);
                        }
                        if (partial)
                        {
                            entry.Ghost.Label.Text = "Show " + (entry.Tiles.Count - shown) + " more";
                            entry.Panel.Children.Add(entry.Ghost.Element);
                        }
                    }
                }
            }
        }

        /// <summary>A tile panel of this kind.</summary>
        TilePanel NewTilePanel(WelcomeKind kind, int rows = 0)
        {
            TilePanel b = new TilePanel { Panel = new WrapPanel(), Kind = kind, Rows = rows };
            _tilePanels.Add(b);
            return b;
        }

        /// <summary>
        /// One tile. It is a <see cref="Border"/> so it can be a keyboard stop and an
        /// automation element without a control template's opinions on those.
        ///
        /// Clicking it, or Enter or Space, opens it; its corner buttons show while the pointer or
        /// the keyboard is on it, and always while Customize is on; a right click or the menu key
        /// opens its menu.
        /// </summary>
        FrameworkElement BuildTile(WelcomeTile tile, WelcomeCard card)
        {
            FrameworkElement face;
            switch (tile.Kind)
            {
                case WelcomeKind.Channel:
                    face = ChannelFace(tile);
                    break;
                case WelcomeKind.Strategy:
                    // The kind label is shown on strategy tiles outside the strategies card, or
                    // during a search, where tiles from different folders are mixed.
                    face = GradientFace(tile, card.Id != "strategies" || _board.Searching);
                    break;
                default:
                    face = FlatFace(tile);
                    break;
            }

            Border shell = new Border
            {
                Margin = new Thickness(0, 0, 10, 10),
                CornerRadius = new CornerRadius(tile.Kind == WelcomeKind.Channel ? 9 : 11),
                BorderThickness = new Thickness(2),
                Focusable = true,
                Cursor = Cursors.Hand,
                Opacity = tile.IsHidden ? 0.4 : 1.0,
                SnapsToDevicePixels = true,
                Tag = tile,

                // a transparent fill so the empty corners of a tile still catch the click
                BorderBrush = Brushes.Transparent,
                Background = Brushes.Transparent,

                MinWidth = ChannelWidth,
                MinHeight = ChannelHeight
            };
            AutomationProperties_Name(shell, tile.Title);

            Grid stack = new Grid();
            stack.Children.Add(face);
            StackPanel buttons = TileButtons(tile, card);
            buttons.HorizontalAlignment = HorizontalAlignment.Right;
            buttons.VerticalAlignment = VerticalAlignment.Top;
            buttons.Margin = new Thickness(0, 5, 5, 0);

            // at rest the buttons wait until the pointer or the keyboard comes to the tile
            buttons.Visibility = Editing ? Visibility.Visible : Visibility.Collapsed;
            stack.Children.Add(buttons);
            shell.Child = stack;

            shell.ToolTip = TooltipFor(tile);
            // 20 seconds gives the longer detail text in the tooltip time to be read.
            ToolTipService.SetShowDuration(shell, 20000);

            shell.MouseEnter += delegate
            {
                shell.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                buttons.Visibility = Visibility.Visible;
            };
            shell.MouseLeave += delegate
            {
                // A tile that still has keyboard focus keeps its accent border and its buttons
                // when the pointer leaves. Only the focus handler clears them then.
                if (shell.IsKeyboardFocusWithin)
                {
                    return; // the keyboard is still on it, so it keeps its glow
                }
                shell.BorderBrush = Brushes.Transparent;
                if (!Editing)
                {
                    buttons.Visibility = Visibility.Collapsed;
                }
            };
            shell.GotKeyboardFocus += delegate
            {
                shell.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                buttons.Visibility = Visibility.Visible;
            };
            shell.LostKeyboardFocus += delegate
            {
                // Focus moving to one of the tile's own buttons counts as still inside, so the
                // buttons do not collapse under the click.
                if (shell.IsKeyboardFocusWithin)
                {
                    return; // still inside the tile, on one of its buttons
                }
                if (!shell.IsMouseOver)
                {
                    shell.BorderBrush = Brushes.Transparent;
                }
                if (!Editing && !shell.IsMouseOver)
                {
                    buttons.Visibility = Visibility.Collapsed;
                }
            };

            // A left click on the tile opens it, unless it landed on one of its buttons.
            shell.MouseLeftButtonUp += delegate (object s, MouseButtonEventArgs e)
            {
                // A click that has already been handled, or that lands inside one of the tile's
                // corner buttons, does not also open the tile.
                if (e.Handled || e.OriginalSource is DependencyObject && IsInsideButton((DependencyObject)e.OriginalSource, shell))
                {
                    return;
                }
                e.Handled = true;
                ActivateTile(tile);
            };
            shell.KeyDown += delegate (object s, KeyEventArgs e)
            {
                // Keys are acted on only when the tile itself has focus. Enter or Space on a
                // corner button is left to that button.
                if (e.OriginalSource != shell)
                {
                    return;
                }
                if (e.Key == Key.Return || e.Key == Key.Space)
                {
                    e.Handled = true;
                    ActivateTile(tile);
                }
                else if (e.Key == Key.Apps || (e.Key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift))
                {
                    e.Handled = true;
                    OpenTileMenu(shell, tile, card);
                }
            };
            // The preview handler marks the event handled, so this menu replaces any default
            // context menu handling for the tile.
            shell.PreviewMouseRightButtonUp += delegate (object s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                OpenTileMenu(shell, tile, card);
            };

            return shell;
        }

        static void AutomationProperties_Name(DependencyObject element, string name)
        {
            AutomationProperties.SetName(element, name ?? "");
        }

        static bool IsInsideButton(DependencyObject source, DependencyObject stopAt)
        {
            DependencyObject walk = source;
            while (walk != null && walk != stopAt)
            {
                if (walk is Button)
                {
                    return true;
                }
                walk = VisualTreeHelper.GetParent(walk) ?? LogicalTreeHelper.GetParent(walk);
            }
            return false;
        }

        object TooltipFor(WelcomeTile tile)
        {
            List<string> lines = new List<string> { tile.Title };
            if (!string.IsNullOrWhiteSpace(tile.Folder) && tile.Kind == WelcomeKind.Strategy)
            {
                lines.Add(tile.Folder);
            }
            // Detail is preferred to Note. The blank line in front separates it from the title and
            // folder lines.
            string more = !string.IsNullOrWhiteSpace(tile.Detail) ? tile.Detail : tile.Note;
            if (!string.IsNullOrWhiteSpace(more))
            {
                lines.Add("\n" + more);
            }
            if (tile.IsHidden)
            {
                lines.Add("\nPut away. Show it again with the eye.");
            }
            return new TextBlock { Text = string.Join("\n", lines), TextWrapping = TextWrapping.Wrap, MaxWidth = 380 };
        }

        void ActivateTile(WelcomeTile tile)
        {
            // Nothing opens in Customize, whether by click, key, menu or the details card. A tile
            // that cannot open is skipped silently.
            if (Editing || !tile.CanOpen)
            {
                return; // Customize is for arranging, and a tile with no direction has nothing to open
            }
            // With no listener, activating a tile does nothing.
            if (ActionRequested != null)
            {
                ActionRequested(tile, tile.Open);
            }
        }

        void CustomizeTile(WelcomeTile tile)
        {
            // A tile with no Customize action does nothing here. The button and menu item for it
            // are also only built when there is one.
            if (tile.Customize.IsNone)
            {
                return;
            }
            if (ActionRequested != null)
            {
                ActionRequested(tile, tile.Customize);
            }
        }

        void TogglePin(WelcomeTile tile)
        {
            // A tile already pinned is unpinned. Otherwise the toast shows only when the store
            // reports that Pin succeeded.
            if (tile.IsFavorite)
            {
                _board.Store.Unpin(tile.Id);
                ShowToast("“" + tile.Title + "” is unpinned.");
            }
            else if (_board.Store.Pin(tile))
            {
                ShowToast("“" + tile.Title + "” is pinned to My start.");
            }
        }

        void ToggleHidden(WelcomeTile tile)
        {
            if (tile.IsHidden)
            {
                _board.Store.Unhide(tile.Id);
            }
            else
            {
                _board.Store.Hide(tile.Id);
            }
        }

        /// <summary>
        /// The row of buttons riding a tile's corner. In Customize: change (own links), and put away
        /// or unpin. Otherwise: what is this, change it (when it can be changed), and the pin star.
        /// </summary>
        StackPanel TileButtons(WelcomeTile tile, WelcomeCard card)
        {
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            if (Editing)
            {
                if (tile.IsOwn)
                {
                    row.Children.Add(TileButton("M4,20 L5,15 L16,4 L20,8 L9,19 Z M14,6 L18,10", false, "Change this link", delegate { ShowEditor(tile); }));
                }
                // On My start the X removes the tile from the board, not just hides it. Own links
                // use the same Unpin call and are labelled "Delete".
                if (card.Id != "favorites")
                {
                    row.Children.Add(TileButton(
                        tile.IsHidden
                            ? "M2,12 C5,6.5 8.5,4.5 12,4.5 C15.5,4.5 19,6.5 22,12 C19,17.5 15.5,19.5 12,19.5 C8.5,19.5 5,17.5 2,12 Z M12,8.5 A3.5,3.5 0 1 1 11.99,8.5 Z"
                            : "M6,6 L18,18 M18,6 L6,18",
                        false,
                        tile.IsHidden ? "Show this tile again" : "Put this tile away",
                        delegate { ToggleHidden(tile); }));
                }
                else
                {
                    // On My start the X takes the tile off My start, and says so.
                    row.Children.Add(TileButton("M6,6 L18,18 M18,6 L6,18", false,
                        tile.IsOwn ? "Delete this link" : "Unpin this tile", delegate { _board.Store.Unpin(tile.Id); }));
                }

                // Customize returns early, so the reader, change and pin buttons never appear
                // there.
                return row;
            }

            // A tile that can tell the person something about itself gets a reader.
            if (HasDetails(tile))
            {
                row.Children.Add(TileButton("M12,3 A9,9 0 1 1 11.99,3 Z M12,11 V16.5 M12,7.6 V7.7", false, "What is this?", delegate { ShowDetails(tile); }));
            }

            if (!tile.Customize.IsNone)
            {
                row.Children.Add(TileButton("M4,7 H20 M4,17 H20 M9,4 V10 M15,14 V20", false, "Change it in the Configure window first", delegate { CustomizeTile(tile); }));
            }

            row.Children.Add(TileButton("M12,2.5 L14.7,8.9 L21.6,9.5 L16.4,14 L18,20.8 L12,17.2 L6,20.8 L7.6,14 L2.4,9.5 L9.3,8.9 Z", tile.IsFavorite,
                tile.IsFavorite ? "Unpin from My start" : "Pin to My start", delegate { TogglePin(tile); }));
            return row;
        }

        static bool HasDetails(WelcomeTile tile)
        {
            // Channel tiles never get the reader, even when they carry a Detail or Note.
            return tile.Kind != WelcomeKind.Channel
                && (!string.IsNullOrWhiteSpace(tile.Detail) || !string.IsNullOrWhiteSpace(tile.Note));
        }

        /// <summary>A small button whose glyph can be filled, for the pin's active state.</summary>
        Button TileButton(string path, bool filled, string tip, Action click)
        {
            Shapes.Path glyph = new Shapes.Path
            {
                Data = WelcomeIcons.Get(path),
                Stroke = Brushes.White, StrokeThickness = 2,
                Fill = filled ? Brushes.White : Brushes.Transparent,
                Width = 24, Height = 24, Stretch = Stretch.None,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            Button button = new Button
            {
                Content = new Viewbox { Width = 12, Height = 12, Child = glyph },
                ToolTip = tip
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "Wc.TileButton");
            AutomationProperties_Name(button, tip);
            button.Click += delegate (object s, RoutedEventArgs e)
            {
                // The click is marked handled so that it does not bubble to the tile as a click
                // that opens it.
                e.Handled = true;
                click();
            };
            return button;
        }

        void OpenTileMenu(FrameworkElement anchor, WelcomeTile tile, WelcomeCard card)
        {
            // The menu opens at the pointer even when it was opened from the keyboard.
            ContextMenu menu = new ContextMenu { PlacementTarget = anchor, Placement = Primitives.PlacementMode.MousePoint };
            menu.SetResourceReference(FrameworkElement.StyleProperty, "Mc.Menu");

            // TryFindResource, not FindResource: a missing item style leaves the default look.
            Style itemStyle = TryFindResource("Mc.MenuItem") as Style;

            Action<string, Action, bool> add = delegate(string text, Action act, bool enabled)
            {
                MenuItem item = new MenuItem { Header = text, IsEnabled = enabled };
                if (itemStyle != null) item.Style = itemStyle;
                item.Click += delegate { act(); };
                menu.Items.Add(item);
            };

            // The same things the tile's buttons do, plus Open.
            if (!Editing)
            {
                // Open is always listed outside Customize, but it is disabled when the tile cannot
                // open.
                add("Open", delegate { ActivateTile(tile); }, tile.CanOpen);
                if (HasDetails(tile))
                {
                    add("What is this?", delegate { ShowDetails(tile); }, true);
                }
                if (!tile.Customize.IsNone)
                {
                    add("Change it first...", delegate { CustomizeTile(tile); }, true);
                }
                menu.Items.Add(new Separator());
                add(tile.IsFavorite ? "Unpin from My start" : "Pin to My start", delegate { TogglePin(tile); }, true);
            }
            if (card.Id != "favorites")
            {
                add(tile.IsHidden ? "Show this tile again" : "Put this tile away", delegate { ToggleHidden(tile); }, true);
            }
            if (tile.IsOwn)
            {
                // no separator in front of an otherwise empty menu
                if (menu.Items.Count > 0)
                {
                    menu.Items.Add(new Separator());
                }
                add("Change this link...", delegate { ShowEditor(tile); }, true);
                add("Delete this link", delegate { _board.Store.Unpin(tile.Id); }, true);
            }

            // An empty menu, for example for a My start tile that is not an own link in Customize,
            // is not opened at all.
            if (menu.Items.Count == 0)
            {
                return;
            }
            menu.IsOpen = true;
        }

        /// <summary>Whether the current theme is a dark one — for the colours a palette does not carry.</summary>
        bool IsDarkTheme()
        {
            ModernPalette palette = ModernThemeService.PaletteFor(Resources);
            SolidColorBrush bg = palette == null ? null : palette["BgBrush"] as SolidColorBrush;
            if (bg == null)
            {
                // Without a palette or a solid background brush, the theme is taken as dark.
                return true;
            }
            Color c = bg.Color;
            // This is perceived brightness using 0.299, 0.587 and 0.114 weights for R, G and B.
            // Below half of 255 counts as dark. For example, a background of (5, 8, 11) gives
            // about 7.5.
            return (0.299 * c.R + 0.587 * c.G + 0.114 * c.B) < 128;
        }

        // ---------------------------------------------------------------- channel art

        /// <summary>
        /// A channel's face from its own artwork: the picture drawn at 256 x 116, with the channel's
        /// name in a strip along its bottom, scaled to the tile.
        /// </summary>
        FrameworkElement ChannelArtFace(WelcomeTile tile, string art, bool dark)
        {
            // The face is drawn at a fixed 256 × 116 and the Viewbox scales it uniformly. Every
            // size inside is worked out against those numbers, not the tile's.
            double length = 256.0;
            double deep = 116.0;
            Grid anchor = new Grid { Width = length, Height = deep };

            Shapes.Rectangle bitmap = new Shapes.Rectangle { Width = length, Height = deep };
            WantPicture(bitmap, art);
            anchor.Children.Add(bitmap);

            // The name strip.
            double stripDeep = Math.Round(deep * 0.26875);
            double inset = Math.Round(length * 0.00511 + 1);
            double round = Math.Round(length * 0.035);
            Border strip = new Border
            {
                Height = stripDeep,
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(inset, 0, inset, Math.Round(deep * 0.01125)),
                IsHitTestVisible = false,
                Background = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? "#080E18" : "#F9FBFF")),
                CornerRadius = new CornerRadius(0, 0, round, round),
                Child = new TextBlock
                {
                    Text = tile.Title,
                    FontSize = Math.Max(9, Math.Min(13, Math.Round(stripDeep * 0.62))) * 1.6,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(dark ? "#F7FAFF" : "#142033")),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(Math.Max(6, Math.Round(length * 0.06)), 0, 6, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    IsHitTestVisible = false
                }
            };
            anchor.Children.Add(strip);

            return new Viewbox { Stretch = Stretch.Uniform, Child = anchor };
        }

        /// <summary>
        /// A channel with no artwork but a drawn type icon: a quiet wash of the channel's ink across
        /// the tile, the icon in that ink, and the name underneath.
        /// </summary>
        FrameworkElement ChannelDrawnFace(WelcomeTile tile, bool dark)
        {
            // The channel's own ink when it has a hue, otherwise its kind's; the muted text colour when neither gives one.
            Color ink;
            // The channel's hue takes precedence over its kind. When the chosen source returns
            // null, the ink falls back to the theme's muted text colour, and then to a fixed grey.
            string hex = tile.ChannelHue.HasValue ? ChannelOwnArt.InkHex(tile.ChannelHue.Value, dark) : ChannelBarLook.KindInk(tile.ChannelKind, dark);
            if (hex != null)
            {
                ink = (Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            }
            else
            {
                SolidColorBrush muted = TryFindResource("TextMutedBrush") as SolidColorBrush;
                ink = muted != null ? muted.Color : Color.FromRgb(0x90, 0x98, 0xA3);
            }

            Border face = new Border { CornerRadius = new CornerRadius(7), ClipToBounds = true };
            face.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");

            Grid inside = new Grid();
            inside.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            inside.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Shapes.Rectangle wash = new Shapes.Rectangle
            {
                RadiusX = 7, RadiusY = 7,
                IsHitTestVisible = false,
                Fill = new LinearGradientBrush(Color.FromArgb(56, ink.R, ink.G, ink.B),
                    Color.FromArgb(0, ink.R, ink.G, ink.B), 25)
            };
            Grid.SetRowSpan(wash, 2);
            inside.Children.Add(wash);

            FrameworkElement sketch = ChannelIconDrawing.Build(tile.ChannelIconName,
                new SolidColorBrush(ink), 30);
            sketch.HorizontalAlignment = HorizontalAlignment.Center;
            sketch.VerticalAlignment = VerticalAlignment.Center;
            inside.Children.Add(sketch);

            TextBlock name = new TextBlock
            {
                Text = tile.Title,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(4, 0, 4, 5),
                TextAlignment = TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                IsHitTestVisible = false
            };
            name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            Grid.SetRow(name, 1);
            inside.Children.Add(name);

            face.Child = inside;
            return face;
        }

        /// <summary>
        /// A channel tile's face: its artwork when it has one for both themes, else its drawn icon,
        /// else its picture, else a block of its own colour with its name. A channel that is on gets
        /// a green ring and an ON badge.
        /// </summary>
        FrameworkElement ChannelFace(WelcomeTile tile)
        {
            Grid face = new Grid();
            Shapes.Rectangle fill = new Shapes.Rectangle
            {
                RadiusX = 7, RadiusY = 7,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            bool dark = IsDarkTheme();
            // Artwork is used only when there is one for both themes. A channel with only one of
            // them falls through to the drawn icon or the picture.
            string art = string.IsNullOrEmpty(tile.ArtDark) || string.IsNullOrEmpty(tile.ArtLight)
                ? null
                : dark ? tile.ArtDark : tile.ArtLight;
            if (art != null)
            {
                face.Children.Add(ChannelArtFace(tile, art, dark));
            }
            else if (ChannelIconDrawing.Has(tile.ChannelIconName))
            {
                face.Children.Add(ChannelDrawnFace(tile, dark));
            }
            else if (!string.IsNullOrEmpty(tile.ImageUrl))
            {
                // The placeholder fill shows until the picture arrives. FillPicture then replaces
                // it with the image.
                fill.SetResourceReference(Shapes.Shape.FillProperty, "ButtonFillBrush");
                WantPicture(fill, tile.ImageUrl);
                face.Children.Add(fill);
            }
            else
            {
                // The colour is derived from the tile id, so a channel keeps the same block colour
                // across renders. The text colour is chosen against that block.
                Color color = ChannelIcon.FromId(tile.Id);
                fill.Fill = new SolidColorBrush(color);
                face.Children.Add(fill);
                TextBlock name = new TextBlock
                {
                    Text = tile.Title,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(ChannelIcon.TextOn(color)),
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8),
                    MaxHeight = 61
                };
                name.SetResourceReference(TextBlock.FontSizeProperty, "Wc.FontBody");
                face.Children.Add(name);
            }

            // The ring and badge sit on top of whichever face was chosen and do not take hit
            // tests, so clicks still reach the tile.
            if (tile.IsOn)
            {
                Border ring = new Border
                {
                    CornerRadius = new CornerRadius(7),
                    BorderThickness = new Thickness(2),
                    IsHitTestVisible = false
                };
                ring.SetResourceReference(Border.BorderBrushProperty, "GainBrush");
                ring.SetResourceReference(Border.BackgroundProperty, "GainSoftBrush");
                face.Children.Add(ring);

                Border badge = new Border
                {
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(5, 1, 5, 1),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(5, 0, 0, 5),
                    IsHitTestVisible = false
                };
                badge.SetResourceReference(Border.BackgroundProperty, "GainBrush");
                badge.Child = new TextBlock { Text = "ON", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
                face.Children.Add(badge);
            }
            return face;
        }

        // ---------------------------------------------------------------- strategies

        /// <summary>
        /// A strategy tile's face: a gradient wash for its kind, its name and note in white, its
        /// glyph in the corner, and its kind and badge as small labels.
        /// </summary>
        FrameworkElement GradientFace(WelcomeTile tile, bool showKind)
        {
            Border face = new Border
            {
                CornerRadius = new CornerRadius(9),
                Background = WelcomePalette.Gradient(tile),
                ClipToBounds = true
            };

            Grid inside = new Grid();
            inside.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            inside.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            string icon = WelcomeIcons.IconFor(tile);
            Brush ink = new SolidColorBrush(Color.FromArgb(240, 255, 255, 255));
            bool filled = WelcomeIcons.IsFilled(icon);
            Shapes.Path glyph = new Shapes.Path
            {
                Data = WelcomeIcons.Of(icon),
                Width = 24, Height = 24, Stretch = Stretch.None,
                StrokeThickness = 1.6,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Stroke = filled ? Brushes.Transparent : ink,
                Fill = filled ? ink : Brushes.Transparent,
                IsHitTestVisible = false
            };
            Viewbox glyphBox = new Viewbox
            {
                Width = 46, Height = 46,
                Margin = new Thickness(0, 0, 12, 12),
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Right,
                Child = glyph,
                Opacity = 0.92,
                IsHitTestVisible = false
            };
            Grid.SetColumn(glyphBox, 1);
            inside.Children.Add(glyphBox);

            StackPanel words = new StackPanel { Margin = new Thickness(12, 10, 6, 8), VerticalAlignment = VerticalAlignment.Top };
            TextBlock title = new TextBlock
            {
                Text = tile.Title,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = LinesOf("Wc.FontTile", 2),
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White
            };
            title.SetResourceReference(TextBlock.FontSizeProperty, "Wc.FontTile");
            words.Children.Add(title);
            if (!string.IsNullOrWhiteSpace(tile.Note))
            {
                TextBlock note = new TextBlock
                {
                    Text = tile.Note,
                    TextWrapping = TextWrapping.NoWrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 3, 0, 0),
                    Foreground = new SolidColorBrush(Color.FromArgb(204, 255, 255, 255))
                };
                note.SetResourceReference(TextBlock.FontSizeProperty, "Wc.FontNote");
                words.Children.Add(note);
            }
            inside.Children.Add(words);

            // The kind label shows only when asked for and when the folder yields a non-empty
            // kind.
            string kind = showKind ? KindWord(tile) : "";
            if (kind != "")
            {
                Border kindLabel = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 1, 6, 1),
                    Background = new SolidColorBrush(Color.FromArgb(85, 0, 0, 0)),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(12, 0, 0, 9),
                    IsHitTestVisible = false
                };
                kindLabel.Child = new TextBlock { Text = kind, FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
                Grid.SetColumnSpan(kindLabel, 2);
                inside.Children.Add(kindLabel);
            }

            if (!string.IsNullOrEmpty(tile.Badge))
            {
                Border badge = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(6, 1, 6, 1),
                    Background = new SolidColorBrush(Color.FromRgb(251, 191, 36)),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 8, 8, 0),
                    IsHitTestVisible = false
                };
                badge.Child = new TextBlock
                {
                    Text = tile.Badge.ToUpperInvariant(),
                    FontSize = 9,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55))
                };
                Grid.SetColumnSpan(badge, 2);
                inside.Children.Add(badge);
            }

            face.Child = inside;
            return face;
        }

        /// <summary>The first part of a strategy's folder, in capitals — its kind.</summary>
        static string KindWord(WelcomeTile tile)
        {
            string folder = tile.Folder ?? "";
            // Only the part before the first " › " is kept. For example, "Trend › Fast" gives
            // "TREND". A folder with no separator is used whole, and a missing folder gives "", so
            // no label is shown.
            int cut = folder.IndexOf(" › ", StringComparison.Ordinal);
            return (cut < 0 ? folder : folder.Substring(0, cut)).Trim().ToUpperInvariant();
        }

        /// <summary>A link, window or contents tile's face: a round glyph, then the name and note.</summary>
        FrameworkElement FlatFace(WelcomeTile tile)
        {
            Border face = new Border { CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1) };
            face.SetResourceReference(Border.BackgroundProperty, "BgBrush");
            face.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            Grid row = new Grid { Margin = new Thickness(12, 0, 12, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            Border disc = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(19),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 11, 0)
            };
            disc.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");

            // Links never take a named icon. They get the cloud glyph when they open from the
            // cloud and the link glyph otherwise. Other kinds use their named icon, with the
            // lightning bolt as the fallback.
            string icon = tile.Kind == WelcomeKind.Link ? "" : WelcomeIcons.IconFor(tile);
            string path = icon != ""
                ? ChannelIconPath(icon)
                : tile.Open.Kind == WelcomeActionKind.Cloud
                    ? "M7,18 A4,4 0 0 1 7,10 A5.5,5.5 0 0 1 17.5,8.5 A4,4 0 0 1 17,18 Z"
                    : "M10,14 L14,10 M9,18 A4,4 0 0 1 9,11 L11,9 M15,6 A4,4 0 0 1 15,13 L13,15";
            bool filled = icon != "" && WelcomeIcons.IsFilled(icon);
            Shapes.Path glyph = new Shapes.Path
            {
                Data = WelcomeIcons.Get(path),
                Width = 24, Height = 24, Stretch = Stretch.None,
                StrokeThickness = 1.8,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            if (filled)
            {
                glyph.SetResourceReference(Shapes.Shape.FillProperty, "AccentBrush");
                glyph.Stroke = Brushes.Transparent;
            }
            else
            {
                glyph.SetResourceReference(Shapes.Shape.StrokeProperty, "AccentBrush");
                glyph.Fill = Brushes.Transparent;
            }
            disc.Child = new Viewbox
            {
                Width = 20, Height = 20,
                Child = glyph,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            row.Children.Add(disc);

            StackPanel words = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            TextBlock title = new TextBlock
            {
                Text = tile.Title,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = LinesOf("Wc.FontTile", 2),
                FontWeight = FontWeights.SemiBold
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            title.SetResourceReference(TextBlock.FontSizeProperty, "Wc.FontTile");
            words.Children.Add(title);
            if (!string.IsNullOrWhiteSpace(tile.Note))
            {
                TextBlock note = new TextBlock
                {
                    Text = tile.Note,
                    TextWrapping = TextWrapping.Wrap,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxHeight = LinesOf("Wc.FontNote", 2),
                    Margin = new Thickness(0, 2, 0, 0)
                };
                note.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                note.SetResourceReference(TextBlock.FontSizeProperty, "Wc.FontNote");
                words.Children.Add(note);
            }
            Grid.SetColumn(words, 1);
            row.Children.Add(words);

            face.Child = row;
            return face;
        }

        /// <summary>The path of a named channel icon, or the lightning bolt for a name it does not know.</summary>
        static string ChannelIconPath(string iconName)
        {
            ModernConfig.ChannelIcon icon;
            // Parsing ignores case. An unknown name falls back to Lightning instead of failing.
            if (!Enum.TryParse(iconName, true, out icon))
            {
                icon = ModernConfig.ChannelIcon.Lightning;
            }
            return ModernConfig.ChannelIcons.PathData(icon);
        }

        /// <summary>A dashed tile that does something when pressed: Show more, or Add a link.</summary>
        GhostParts GhostTile(string text, string glyphPath, Action click)
        {
            Grid ghost = new Grid
            {
                Margin = new Thickness(0, 0, 10, 10),
                Focusable = true,
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };
            Shapes.Rectangle outline = new Shapes.Rectangle
            {
                RadiusX = 10, RadiusY = 10,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                StrokeThickness = 1.5,
                IsHitTestVisible = false
            };
            outline.SetResourceReference(Shapes.Shape.StrokeProperty, "LineHoverBrush");
            ghost.Children.Add(outline);

            StackPanel content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            if (glyphPath != null)
            {
                Shapes.Path glyph = new Shapes.Path
                {
                    Data = WelcomeIcons.Get(glyphPath),
                    Width = 24, Height = 24, Stretch = Stretch.None,
                    StrokeThickness = 2.2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round
                };
                glyph.SetResourceReference(Shapes.Shape.StrokeProperty, "AccentBrush");
                content.Children.Add(new Viewbox { Width = 16, Height = 16, Child = glyph, Margin = new Thickness(0, 0, 8, 0) });
            }
            TextBlock label = new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            label.SetResourceReference(TextBlock.FontSizeProperty, "Wc.FontBody");
            content.Children.Add(label);
            ghost.Children.Add(content);

            ghost.MouseEnter += delegate { outline.SetResourceReference(Shapes.Shape.StrokeProperty, "AccentBrush"); };
            ghost.MouseLeave += delegate { outline.SetResourceReference(Shapes.Shape.StrokeProperty, "LineHoverBrush"); };
            // The ghost handles its own click and marks it handled, so it never reaches an
            // enclosing handler.
            ghost.MouseLeftButtonUp += delegate (object s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                click();
            };
            ghost.KeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.Key == Key.Return || e.Key == Key.Space)
                {
                    e.Handled = true;
                    click();
                }
            };
            AutomationProperties_Name(ghost, text);
            return new GhostParts { Element = ghost, Label = label };
        }

        FrameworkElement BuildAddLinkTile()
        {
            // The panel is registered with Rows 0, so ArrangeTilePanels sizes the Add a link slot
            // like a link tile and never caps it.
            TilePanel panel = NewTilePanel(WelcomeKind.Link, 0);
            panel.Panel.Children.Add(GhostTile("Add a link", "M12,5 V19 M5,12 H19", delegate { ShowEditor(null); }).Element);
            return panel.Panel;
        }

        // ---------------------------------------------------------------- the link editor

        void Editor_Wire()
        {
            OverlayCard.AttachScrimmed("WelcomeLink", EditorLayer, "Add a link", HideEditor, false, null, null);
            EditorSave.Click += delegate { SaveEditor(); };
            EditorCancel.Click += delegate { HideEditor(); };
            EditorDelete.Click += delegate { DeleteEditing(); };
            EditorScrim.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                HideEditor();
            };
            EditorLayer.PreviewKeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    HideEditor();
                }
                else if (e.Key == Key.Return && !(Keyboard.FocusedElement is Button))
                {
                    e.Handled = true;
                    SaveEditor();
                }
            };
        }

        /// <summary>Whether the link editor is open.</summary>
        public bool EditorOpen
        {
            get { return EditorLayer.Visibility == Visibility.Visible; }
        }

        /// <summary>Open the link editor on a tile, or on a new link when <paramref name="tile"/> is null.</summary>
        public void ShowEditor(WelcomeTile tile)
        {
            _editing = tile;
            EditorTitle.Text = tile == null ? "Add a link" : "Change this link";
            EditorName.Text = tile == null ? "" : tile.Title;
            // Only the action's Arg is shown for editing. Saving parses the address text again
            // into a new action.
            EditorTarget.Text = tile == null ? "" : tile.Open.Arg;
            EditorNote.Text = tile == null ? "" : tile.Note ?? "";
            EditorError.Visibility = Visibility.Collapsed;
            EditorDelete.Visibility = tile == null ? Visibility.Collapsed : Visibility.Visible;
            EditorLayer.Visibility = Visibility.Visible;
            // The name is focused with its text selected, so typing replaces an existing title.
            EditorName.Focus();
            EditorName.SelectAll();
        }

        void HideEditor()
        {
            EditorLayer.Visibility = Visibility.Collapsed;
            _editing = null;
        }

        void SaveEditor()
        {
            string name = (EditorName.Text ?? "").Trim();
            string error;
            // The name check comes after parsing and overwrites any address error, so an empty
            // name is reported first. An empty error string is the only state in which the save
            // goes ahead.
            WelcomeAction target = WelcomeTargets.Parse(EditorTarget.Text, out error);
            if (name == "")
            {
                error = "Give the link a name.";
            }
            if (error != "")
            {
                EditorError.Text = error;
                EditorError.Visibility = Visibility.Visible;
                return;
            }

            // An existing tile is saved through Copy(). A new link starts from a fresh
            // WelcomeTile, and the store decides whether the save succeeded.
            WelcomeTile tile = _editing != null ? _editing.Copy() : new WelcomeTile();
            tile.Kind = WelcomeKind.Link;
            tile.Title = name;
            // A blank note is replaced by a default that says where the link opens, based on the
            // parsed action's kind.
            tile.Note = (EditorNote.Text ?? "").Trim() != ""
                ? EditorNote.Text.Trim()
                : target.Kind == WelcomeActionKind.Cloud ? "Opens from your cloud" : "Opens in your browser";
            tile.Open = target;
            if (_board.Store.SaveOwn(tile))
            {
                ShowToast("“" + name + "” is saved in My start.");
            }
            // The editor closes whether or not the store accepted the tile. The toast appears only
            // on success.
            HideEditor();
        }

        void DeleteEditing()
        {
            if (_editing == null)
            {
                return;
            }
            // The title is kept before HideEditor clears _editing, so the toast can still name the
            // link.
            string title = _editing.Title;
            _board.Store.Unpin(_editing.Id);
            HideEditor();
            ShowToast("“" + title + "” is deleted.");
        }

        // ---------------------------------------------------------------- the assistant

        /// <summary>The embedded assistant, or null until the panel has been opened.</summary>
        public IWelcomeAssistant Assistant
        {
            get { return _assistant; }
        }

        /// <summary>Whether the person has the panel open.</summary>
        public bool AssistantShowing
        {
            get { return _assistantShown; }
        }

        /// <summary>Whether the panel is on screen right now.</summary>
        public bool AssistantVisible
        {
            get { return AssistantPanel.Visibility == Visibility.Visible; }
        }

        public void SetFirstName(string firstName)
        {
            if (_assistant != null && !string.IsNullOrWhiteSpace(firstName))
            {
                _assistant.SetFirstName(firstName);
            }
        }

        void EnsureAssistant()
        {
            // The factory runs at most once per successful build. It is not retried while there is
            // no factory.
            if (_assistant != null || AssistantFactory == null)
            {
                return;
            }
            try
            {
                _assistant = AssistantFactory();
            }
            catch (Exception ex)
            {
                // A factory that throws leaves _assistant null. The panel then shows an apology
                // instead of the assistant, and the next call tries again.
                TILogger.Error("The Welcome screen's assistant could not be made: " + ex.Message, ex, "", "", null);
                _assistant = null;
            }

            // The body is cleared before either the apology or the assistant is added, so a retry
            // never leaves two of them stacked.
            AssistantBody.Children.Clear();
            if (_assistant == null)
            {
                TextBlock sorry = new TextBlock
                {
                    Text = "The assistant is not available just now.",
                    Margin = new Thickness(16),
                    TextWrapping = TextWrapping.Wrap
                };
                sorry.SetResourceReference(FrameworkElement.StyleProperty, "Wc.Body");
                AssistantBody.Children.Add(sorry);
                return;
            }
            AssistantBody.Children.Add(_assistant.Element);
            // Colour changes from the assistant are passed on through this screen's own
            // ColorsChanged event, so the host redraws for those too.
            _assistant.ColorsChanged += delegate
            {
                Action colors = ColorsChanged;
                if (colors != null)
                {
                    colors();
                }
            };
        }

        /// <summary>Show or put away the assistant panel, optionally putting the keyboard in it.</summary>
        public void ShowAssistant(bool show, bool focus)
        {
            if (_disposed)
            {
                return;
            }
            // The change is worked out before the field is overwritten, so
            // AssistantVisibilityChanged fires only on a real transition.
            bool changed = _assistantShown != show;
            _assistantShown = show;
            // Closing clears the narrow "raised" request, so the next narrow opening has to ask
            // for it again.
            if (!show)
            {
                _assistantRaised = false;
            }
            else if (focus)
            {
                _assistantRaised = true;
            }

            bool narrow = ActualWidth > 0 && ActualWidth < NarrowWidth;
            // In narrow layout an assistant that has not been raised is neither built nor shown,
            // even though the person's choice stays "shown".
            if (show && (!narrow || _assistantRaised))
            {
                EnsureAssistant();
            }
            ArrangeAssistant(narrow);
            if (_assistant != null)
            {
                // SetShown reports whether the panel is actually on screen, which can be false
                // while _assistantShown is true.
                _assistant.SetShown(AssistantVisible);
            }
            if (show && focus && _assistant != null)
            {
                _assistant.FocusInput();
            }
            if (_board != null)
            {
                // The person's choice is saved to the store, so the next screen for this board
                // opens the same way.
                _board.Store.AssistantOpen = show;
            }
            if (changed)
            {
                Action<bool> visibility = AssistantVisibilityChanged;
                if (visibility != null)
                {
                    visibility(show);
                }
            }
        }

        /// <summary>
        /// Place the panel: a column of its own beside the page when wide, or over the page's right
        /// side when narrow, and only when it was asked for.
        /// </summary>
        void ArrangeAssistant(bool narrow)
        {
            // The toggle reflects what is on screen, not the stored choice. In narrow layout it
            // can be unchecked while the panel is still "shown".
            bool visible = _assistantShown && (!narrow || _assistantRaised);
            AssistantToggle.IsChecked = visible;
            if (!visible)
            {
                AssistantPanel.Visibility = Visibility.Collapsed;
                AssistantSplitter.Visibility = Visibility.Collapsed;
                // Clearing the min and max before setting the width to 0 lets the column collapse.
                // A MinWidth of 280 left in place would keep it open.
                AssistantColumn.MinWidth = 0;
                AssistantColumn.MaxWidth = double.PositiveInfinity;
                AssistantColumn.Width = new GridLength(0);
                return;
            }

            EnsureAssistant();
            double width = _board != null ? _board.Store.AssistantWidth : 380;
            AssistantPanel.Visibility = Visibility.Visible;
            if (narrow)
            {
                AssistantSplitter.Visibility = Visibility.Collapsed;
                AssistantColumn.MinWidth = 0;
                AssistantColumn.MaxWidth = double.PositiveInfinity;
                AssistantColumn.Width = new GridLength(0);
                Grid.SetColumn(AssistantPanel, 0);
                Grid.SetColumnSpan(AssistantPanel, 3);
                AssistantPanel.HorizontalAlignment = HorizontalAlignment.Right;
                // The overlay width is the stored width, capped 24 pixels short of the control and
                // never below 240. For example, a 600-wide control gives 380, and a 250-wide
                // control gives min(380, 226), which is then raised to 240.
                AssistantPanel.Width = Math.Max(240, Math.Min(width, ActualWidth > 0 ? ActualWidth - 24 : width));
                // ZIndex 10 puts the narrow panel above the page but below the editor and details
                // layers at 20.
                Panel.SetZIndex(AssistantPanel, 10);
            }
            else
            {
                AssistantSplitter.Visibility = Visibility.Visible;
                Grid.SetColumn(AssistantPanel, 2);
                Grid.SetColumnSpan(AssistantPanel, 1);
                AssistantPanel.HorizontalAlignment = HorizontalAlignment.Stretch;
                AssistantPanel.Width = double.NaN;
                Panel.SetZIndex(AssistantPanel, 0);
                AssistantColumn.MinWidth = 280;
                AssistantColumn.MaxWidth = 720;
                // The width is set only when it differs by more than half a pixel or is not in
                // pixels. Setting it on every arrange would undo a splitter drag that the store
                // has not recorded yet.
                if (Math.Abs(AssistantColumn.Width.Value - width) > 0.5 || AssistantColumn.Width.GridUnitType != GridUnitType.Pixel)
                {
                    AssistantColumn.Width = new GridLength(width);
                }
            }
        }

        /// <summary>Remember the width the person dragged the panel to.</summary>
        void KeepAssistantWidth()
        {
            if (_board == null || !AssistantVisible)
            {
                return;
            }
            double width = AssistantColumn.ActualWidth;
            // Only widths at or above the column's 280 minimum are stored, so a collapsed or
            // mid-change column does not overwrite the saved width.
            if (width >= 280)
            {
                _board.Store.AssistantWidth = width;
            }
        }

        /// <summary>Open the panel and hand it a question.</summary>
        public void AskAssistant(string question)
        {
            if (string.IsNullOrWhiteSpace(question))
            {
                return;
            }
            // The panel is raised before ShowAssistant, so in narrow layout asking a question
            // brings it up. The keyboard is left where it is.
            _assistantRaised = true;
            ShowAssistant(true, false);
            if (_assistant != null)
            {
                _assistant.Ask(question);
            }
            // AskRequested fires even when no assistant could be built, so the host still gets the
            // question.
            Action<string> asked = AskRequested;
            if (asked != null)
            {
                asked(question);
            }
        }

        void DisposeAssistant()
        {
            IWelcomeAssistant assistant = _assistant;
            // The field is cleared before Dispose, so nothing reached during disposal sees an
            // assistant that is half torn down. Exceptions from Dispose are swallowed so screen
            // disposal finishes.
            _assistant = null;
            if (assistant != null)
            {
                try
                {
                    assistant.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }

        // ---------------------------------------------------------------- the details card

        void Details_Wire()
        {
            OverlayCard.AttachScrimmed("WelcomeDetails", DetailLayer, "About", HideDetails, false, null, null);
            DetailClose.Click += delegate { HideDetails(); };
            DetailScrim.MouseLeftButtonDown += delegate (object s, MouseButtonEventArgs e)
            {
                e.Handled = true;
                HideDetails();
            };
            DetailOpen.Click += delegate
            {
                // The tile is captured before HideDetails clears _detailed. Open and Change then
                // still know which tile they are for.
                WelcomeTile tile = _detailed;
                HideDetails();
                if (tile != null)
                {
                    ActivateTile(tile);
                }
            };
            DetailConfigure.Click += delegate
            {
                WelcomeTile tile = _detailed;
                HideDetails();
                if (tile != null)
                {
                    CustomizeTile(tile);
                }
            };
            DetailPin.Click += delegate
            {
                WelcomeTile tile = _detailed;
                if (tile == null)
                {
                    return;
                }
                TogglePin(tile);
                // TogglePin reads IsFavorite to decide which way to go, so the value is refreshed
                // from the store. Otherwise a second press would repeat the same action.
                tile.IsFavorite = _board.Store.IsFavorite(tile.Id);
                DetailPin.Content = tile.IsFavorite ? "Unpin from My start" : "Pin to My start";
            };
            DetailLayer.PreviewKeyDown += delegate (object s, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    HideDetails();
                }
            };
        }

        /// <summary>Whether the details card is open.</summary>
        public bool DetailsOpen
        {
            get { return DetailLayer.Visibility == Visibility.Visible; }
        }

        /// <summary>Show what a tile is: its name, where it comes from, and what it says about itself.</summary>
        public void ShowDetails(WelcomeTile tile)
        {
            if (tile == null)
            {
                return;
            }
            _detailed = tile;
            DetailTitle.Text = tile.Title;
            DetailWhere.Text = tile.Kind == WelcomeKind.Strategy && !string.IsNullOrWhiteSpace(tile.Folder)
                ? tile.Folder
                : tile.Kind == WelcomeKind.Window ? "A kind of window" : tile.Note ?? "";
            DetailText.Text = !string.IsNullOrWhiteSpace(tile.Detail)
                ? tile.Detail
                : !string.IsNullOrWhiteSpace(tile.Note) ? tile.Note : "There is nothing more to say about this one.";
            // Open is disabled in Customize, where ActivateTile would ignore it anyway.
            DetailOpen.IsEnabled = tile.CanOpen && !Editing;
            DetailConfigure.Visibility = tile.Customize.IsNone ? Visibility.Collapsed : Visibility.Visible;
            DetailPin.Content = tile.IsFavorite ? "Unpin from My start" : "Pin to My start";
            // The pin button is offered only for tiles that can open.
            DetailPin.Visibility = tile.CanOpen ? Visibility.Visible : Visibility.Collapsed;
            DetailLayer.Visibility = Visibility.Visible;
            // Focus goes to Open even when it is disabled, in which case WPF leaves the keyboard
            // where it was.
            DetailOpen.Focus();
        }

        void HideDetails()
        {
            DetailLayer.Visibility = Visibility.Collapsed;
            _detailed = null;
        }

        /// <summary>One shelf's tiles, and how many of them are showing.</summary>
        private sealed class TilePanel
        {
            public WrapPanel Panel;
            public WelcomeKind Kind;
            public int Rows;
            public GhostParts Ghost;
            public List<FrameworkElement> Tiles = new List<FrameworkElement>();
            /// <summary>
            /// -1 means "never arranged". It cannot match any real count, so the first
            /// ArrangeTilePanels always lays the panel out.
            /// </summary>
            public int Shown = -1;
        }

        /// <summary>A ghost tile and its label, so the label can be changed after it is built.</summary>
        private sealed class GhostParts
        {
            public Grid Element;
            public TextBlock Label;
        }
    }
}
