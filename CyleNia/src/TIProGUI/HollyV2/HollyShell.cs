/*
 * Builds the chrome around a hosted view: a control row with side, search, size and panel toggles,
 * a resizable pulse strip, a content host, a locked pane, modal overlays, timed toasts and a popup
 * menu for colors and window actions. User input on these controls becomes events for the owning
 * view, and the Set… methods push the view's state back in under the _syncing flag so those writes
 * do not echo back as events. ArrangeForSize runs on every resize and hides or shrinks parts of
 * the row by width, and the pulse strip by height. Colors come either from the shared theme
 * service or from an own theme held in the shell's resources, and SyncMore rebuilds the menu's
 * radio state from that whenever the menu opens or a pick lands. The shell joins the theme and
 * font services on load and leaves them on unload, and Dispose drops its static subscriptions,
 * timers and color lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// Holly's shell: the control row, the pulse strip and the content area, plus the
    /// locked pane, overlays, toasts and the window's menu. The view owns what each
    /// control means; the shell only raises events.
    /// </summary>
    public partial class HollyShell : UserControl, IDisposable
    {
        /// <summary>
        /// Window width at and above which the control row shows the full size segment instead of
        /// the compact size chip; ArrangeForSize compares ActualWidth against it.
        /// </summary>
        public const double FullSizeWidth = 1100d;
        /// <summary>
        /// Window height below which EffectivePulseHeight forces the pulse strip down to 96,
        /// whatever its resting height.
        /// </summary>
        public const double ShortWindowHeight = 720d;

        /// <summary>
        /// Set while the shell writes view state into its own controls; the handlers that would
        /// raise events return early while it is true, so programmatic updates never come back to
        /// the view as user edits.
        /// </summary>
        private bool _syncing;
        private bool _disposed;
        /// <summary>
        /// Whether the view wants the premium badge; ArrangeForSize still hides it in narrow
        /// windows, so this is only half of the rule.
        /// </summary>
        private bool _premium = true;
        private bool _showsPulse = true;
        /// <summary>
        /// The resting pulse height the user chose, kept apart from what the strip actually gets;
        /// 140 is also the value ResetRequested returns to.
        /// </summary>
        private double _pulseHeight = 140d;

        /// <summary>
        /// Hides the toast four seconds after the last ShowToast; it stops itself on its tick, so
        /// it fires once per start.
        /// </summary>
        private readonly DispatcherTimer _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Debounce for the search box: each keystroke restarts it, so SearchChanged fires only
        /// after typing has paused for 200 ms.
        /// </summary>
        private readonly DispatcherTimer _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };

        /// <summary>
        /// The theme buttons are built in this order and SyncMore pairs _themeButtons[i] with
        /// ThemesInOrder[i], so both lists have to keep the same order and length.
        /// </summary>
        private static readonly ModernPalette[] ThemesInOrder = ModernPalette.PickerOrder;

        public HollyShell()
        {
            InitializeComponent();
            // The overlay card's dismiss callback does the same as a backdrop click or Escape:
            // hide the overlay, then tell the view.
            OverlayCard.AttachLayer("HollyCard", OverlayLayer, OverlayContent, "Confirm",
                () => { HideOverlay(); OverlayDismissed?.Invoke(); }, true, null, null);
            // Registering puts these resources under the theme and font services before the first
            // layout; the Loaded handler repeats it.
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            HollyTheme.Apply(Resources);
            HollyTheme.ApplyFonts(Resources);
            // The style dictionary has to be merged before BuildMore at the end of the
            // constructor, since BuildMore and later SetPanelChoices look styles up with
            // FindResource, which throws when a key is missing.
            Resources.MergedDictionaries.Add(new HollyStyles());
            // Each load unregisters before registering again, so a shell that is unloaded and
            // reloaded is registered once. It then reapplies fonts and colors in case the services
            // changed while the shell was out of the tree, and reattaches the color lock.
            Loaded += (_, _2) =>
            {
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                HollyTheme.ApplyFonts(Resources);
                RefreshColors();
                AttachColorLock();
            };
            // Unloading leaves the services and drops the color lock, but the static Changed
            // subscriptions stay until Dispose, so an unloaded shell still receives theme and font
            // notifications.
            Unloaded += (_, _2) =>
            {
                ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources);
                DetachColorLock();
            };
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;

            _toastTimer.Tick += (_, _2) =>
            {
                _toastTimer.Stop();
                ToastBorder.Visibility = Visibility.Collapsed;
            };
            _searchTimer.Tick += (_, _2) =>
            {
                _searchTimer.Stop();
                // Null text is passed on as "", so SearchChanged handlers never see null.
                SearchChanged?.Invoke(SearchBox.Text ?? "");
            };

            // Set before the Checked handlers are attached, so the initial state raises no
            // SideChanged.
            SideAll.IsChecked = true;
            SideAll.Checked += (_, _2) => { if (!_syncing) SideChanged?.Invoke(SideFilter.All); };
            SideLong.Checked += (_, _2) => { if (!_syncing) SideChanged?.Invoke(SideFilter.Long); };
            SideShort.Checked += (_, _2) => { if (!_syncing) SideChanged?.Invoke(SideFilter.Short); };

            // Text written by SetSearch is ignored here. User edits restart the 200 ms debounce,
            // so typing five letters quickly raises one SearchChanged after the last.
            SearchBox.TextChanged += (_, _2) =>
            {
                if (_syncing) return;
                _searchTimer.Stop();
                _searchTimer.Start();
            };
            SearchBox.KeyDown += (_, e) =>
            {
                // Return drops the pending debounce and sends the text at once.
                if (e.Key == Key.Return)
                {
                    _searchTimer.Stop();
                    SearchChanged?.Invoke(SearchBox.Text ?? "");
                    return;
                }
                if (e.Key == Key.Escape)
                {
                    // Clearing the text fires TextChanged, which restarts the debounce; stopping
                    // the timer right after cancels that, so only the explicit SearchChanged("")
                    // goes out.
                    SearchBox.Text = "";
                    _searchTimer.Stop();
                    SearchChanged?.Invoke("");
                }
            };

            // Switching between shares and dollars, or leaving the box, commits the main-row size.
            // The value is parsed again from the box even when its text did not change, so
            // SizeEdited can fire with an unchanged size.
            SizeShares.Checked += (_, _2) => { if (!_syncing) EditSize(false); };
            SizeDollars.Checked += (_, _2) => { if (!_syncing) EditSize(false); };
            SizeBox.LostFocus += (_, _2) => { if (!_syncing) EditSize(false); };
            // Return commits and then clears keyboard focus, so the next SetSize may rewrite this
            // box, since SetSize skips a focused box.
            SizeBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Return)
                {
                    EditSize(false);
                    Keyboard.ClearFocus();
                }
            };
            // The popup's controls do the same for the popup copy of the size, reading
            // PopSizeShares and PopSizeBox.
            PopSizeShares.Checked += (_, _2) => { if (!_syncing) EditSize(true); };
            PopSizeDollars.Checked += (_, _2) => { if (!_syncing) EditSize(true); };
            PopSizeBox.LostFocus += (_, _2) => { if (!_syncing) EditSize(true); };
            // In the popup, Return commits and then unchecks the size chip.
            PopSizeBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Return)
                {
                    CommitPopupSize();
                    SizeChip.IsChecked = false;
                }
            };

            PulseSplit.Label = "Pulse ↕ Today";
            // While dragging, the resting height moves by each drag delta without committing; only
            // the end of the drag raises PulseHeightCommitted.
            PulseSplit.Dragged += d => SetPulseHeight(_pulseHeight + d);
            PulseSplit.Stepped += d =>
            {
                // Each keyboard step moves 8 units per unit of d, so d = -2 takes a 140 strip to
                // 124 before clamping, and the result is committed at once.
                SetPulseHeight(_pulseHeight + 8 * d);
                PulseHeightCommitted?.Invoke(_pulseHeight);
            };
            PulseSplit.ResetRequested += () =>
            {
                // Reset returns to the 140 default and commits it.
                SetPulseHeight(140d);
                PulseHeightCommitted?.Invoke(_pulseHeight);
            };
            PulseSplit.DragCompleted += () => PulseHeightCommitted?.Invoke(_pulseHeight);
            // Pulse strip events are forwarded unchanged through the shell's own events.
            Pulse.OpenWindowRequested += () => OpenPulseWindowRequested?.Invoke();
            Pulse.SymbolActivated += (symbol, isHigh) => PulseSymbolActivated?.Invoke(symbol, isHigh);

            MoreButton.Click += (_, _2) => OpenMore();
            LockedLink.Click += (_, _2) => LockedLinkClicked?.Invoke();
            // OriginalSource is the layer itself only for clicks on the backdrop around the card;
            // clicks inside the card come from its children and leave the overlay up.
            OverlayLayer.MouseLeftButtonDown += (_, e) =>
            {
                if (e.OriginalSource == OverlayLayer)
                {
                    HideOverlay();
                    OverlayDismissed?.Invoke();
                }
            };
            // Escape is marked handled, so once it has dismissed the overlay it goes no further.
            OverlayLayer.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    HideOverlay();
                    OverlayDismissed?.Invoke();
                }
            };
            linkOverlay.Chosen += c => LinkChosen?.Invoke(c);
            linkOverlay.ManageRequested += () => LinkManageRequested?.Invoke();
            // Every resize reapplies the width rule and the pulse height.
            SizeChanged += (_, _2) => ArrangeForSize();

            // The menu is built once here; later AddMoreAction and AddMoreChoice calls append to
            // _extraActions inside it.
            BuildMore();
            // At construction ActualWidth is still 0, which ArrangeForSize treats as wide, so the
            // row starts in its wide layout until the first SizeChanged.
            ArrangeForSize();
        }

        public event Action<SideFilter> SideChanged;
        public event Action<string> SearchChanged;
        /// <summary>Fires when a drag ends, on every step, and on reset, so the height can be remembered.</summary>
        public event Action<double> PulseHeightCommitted;
        /// <summary>The pulse's own window was asked for.</summary>
        public event Action OpenPulseWindowRequested;
        /// <summary>A symbol in the pulse strip was activated, with whether it was on the high side.</summary>
        public event Action<string, bool> PulseSymbolActivated;
        public event Action<string> ActionRequested;
        public event Action<DockMenuItem> DockChosen;
        public event Action<LinkChannelChoice> LinkChosen;
        public event Action LinkManageRequested;
        public event Action OverlayDismissed;
        /// <summary>The link button in the locked pane.</summary>
        public event Action LockedLinkClicked;
        public event Action ColorsChanged;
        /// <summary>
        /// A modern color choice (theme or scope) was applied to this window; the view
        /// decides what has to be redone and saved.
        /// </summary>
        public event Action DisplayChanged;
        public event Action FontChanged;
        /// <summary>Which optional panel was toggled, and whether it is now shown.</summary>
        public event Action<string, bool> PanelToggled;
        /// <summary>A size edit committed, from the main row or the popup.</summary>
        public event Action<HollySize> SizeEdited;

        /// <summary>
        /// Named parts exposed to the owning view; Content_ is the grid that SetContent fills.
        /// </summary>
        public PulseStrip PulseControl => Pulse;
        public Grid Content_ => ContentHost;
        public HollySplitter PulseSplitter => PulseSplit;
        public Button MoreButtonControl => MoreButton;
        public Popup MoreMenu => MorePopup;
        public TextBox Search => SearchBox;
        public LinkChannelOverlay LinkOverlay => linkOverlay;
        /// <summary>
        /// Both read visibility, so they reflect ShowOverlay/HideOverlay and ShowLocked/HideLocked.
        /// </summary>
        public bool OverlayIsUp => OverlayLayer.Visibility == Visibility.Visible;
        public bool LockedIsUp => LockedView.Visibility == Visibility.Visible;
        /// <summary>The toast text, or "" when there is no toast.</summary>
        public string ToastMessage => ToastBorder.Visibility == Visibility.Visible ? ToastText.Text : "";

        /// <summary>
        /// Asks the color lock about this shell's resources on each read.
        /// </summary>
        public bool ColorsLocked => ColorLock.IsLocked(Resources);

        public void SetContent(UIElement content)
        {
            // Clearing first means the host holds at most one child; null just empties it.
            ContentHost.Children.Clear();
            if (content != null)
                ContentHost.Children.Add(content);
        }

        public void SetClock(string text, bool approachingClose)
        {
            ClockText.Text = text ?? "";
            // Resource references rather than fixed brushes, so the amber or plain look follows
            // later theme changes without another SetClock call.
            ClockChip.SetResourceReference(Border.BackgroundProperty, approachingClose ? "HollyAmberSoftBrush" : "FlatSoftBrush");
            ClockChip.SetResourceReference(Border.BorderBrushProperty, approachingClose ? "HollyAmberLineBrush" : "LineBrush");
            ClockText.SetResourceReference(TextBlock.ForegroundProperty, approachingClose ? "HollyAmberBrush" : "TextMutedBrush");
        }

        /// <summary>The status text in the control row.</summary>
        public void SetStatus(string text)
        {
            StatusText.Text = text ?? "";
        }

        public void SetSide(SideFilter side)
        {
            // Each side radio is set explicitly while _syncing is raised, so the Checked handlers
            // stay quiet.
            _syncing = true;
            SideAll.IsChecked = side == SideFilter.All;
            SideLong.IsChecked = side == SideFilter.Long;
            SideShort.IsChecked = side == SideFilter.Short;
            _syncing = false;
        }

        /// <summary>Whether the size segment is shown; the owning view decides.</summary>
        public bool ShowsSize
        {
            get { return SizeGroup.Visibility == Visibility.Visible; }
            set { SizeGroup.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }

        public void SetSize(HollySize size)
        {
            _syncing = true;
            // The amount is formatted with invariant group separators and no decimals, e.g. 25000
            // becomes "25,000".
            string text = size.Amount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            // The main-row and popup radios are set from the same mode, so the two copies agree.
            SizeShares.IsChecked = PopSizeShares.IsChecked = size.Mode == SizeMode.Shares;
            SizeDollars.IsChecked = PopSizeDollars.IsChecked = size.Mode == SizeMode.Dollars;
            // A box the user is typing in keeps its text; only an unfocused copy is rewritten.
            if (!SizeBox.IsKeyboardFocused) SizeBox.Text = text;
            if (!PopSizeBox.IsKeyboardFocused) PopSizeBox.Text = text;
            SizeChip.Content = ChipText(size);
            _syncing = false;
        }

        /// <summary>Commits the size typed into the popup.</summary>
        public void CommitPopupSize() { EditSize(fromPopup: true); }

        private void EditSize(bool fromPopup = false)
        {
            // Reads the mode and text from whichever copy was edited and parses them with
            // HollySize.FromText. The result then goes through SetSize so the other copy and the
            // chip show the parsed value before SizeEdited reaches the view.
            HollySize s = fromPopup
                ? HollySize.FromText(PopSizeShares.IsChecked == true ? SizeMode.Shares : SizeMode.Dollars, PopSizeBox.Text)
                : HollySize.FromText(SizeShares.IsChecked == true ? SizeMode.Shares : SizeMode.Dollars, SizeBox.Text);
            SetSize(s);
            SizeEdited?.Invoke(s);
        }

        /// <summary>"$5K" / "1,000 sh": what the size chip shows.</summary>
        public static string ChipText(HollySize size)
        {
            // From a million up the amount is shown in millions, from a thousand up in thousands,
            // with at most one decimal: 5000 dollars gives "$5K", 2500 shares "2.5K sh", 1500000
            // shares "1.5M sh", and 750 dollars falls through to "$750".
            double a = size.Amount;
            Func<double, string> one = v => v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            string amount = a >= 1000000 ? one(a / 1000000) + "M" : a >= 1000 ? one(a / 1000) + "K"
                : a.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            return size.Mode == SizeMode.Shares ? amount + " sh" : "$" + amount;
        }

        public void SetSearch(string text)
        {
            _syncing = true;
            // Writing under _syncing skips the debounce, so text from the view is not sent back to
            // it as SearchChanged.
            SearchBox.Text = text ?? "";
            _syncing = false;
        }

        public void ShowPulse(PulseSnapshot snapshot) { Pulse.Show(snapshot); }

        /// <summary>Shows or hides the pulse strip together with its splitter.</summary>
        public bool ShowsPulse
        {
            get { return _showsPulse; }
            set
            {
                // The splitter is hidden together with the strip, so a collapsed strip has no
                // handle to drag.
                _showsPulse = value;
                Pulse.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                PulseSplit.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Panel buttons by key, compared ordinally and case-sensitively. SetPanelChoices rebuilds
        /// them; SetPanelShown and PanelButton read them.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Windows.Controls.Primitives.ToggleButton> _panelButtons
            = new System.Collections.Generic.Dictionary<string, System.Windows.Controls.Primitives.ToggleButton>(System.StringComparer.Ordinal);

        /// <summary>
        /// One toggle button per optional panel the host can show; the group is hidden
        /// when there are none.
        /// </summary>
        public void SetPanelChoices(System.Collections.Generic.IEnumerable<string> keys, Func<string, bool> isShown)
        {
            // Earlier buttons are dropped first, so each call replaces the whole set; an empty or
            // null key list leaves the group collapsed.
            PanelToggles.Children.Clear();
            _panelButtons.Clear();
            bool any = false;
            foreach (string key in keys ?? System.Linq.Enumerable.Empty<string>())
            {
                string chosen = key;
                var b = new ToggleButton
                {
                    Content = HollyPanels.Label(key),
                    Style = (Style)FindResource("Hy.SegToggle"),
                    ToolTip = HollyPanels.Tip(key),
                    IsChecked = isShown != null && isShown(key)
                };
                // The automation id is "Panel" plus the raw key, so keys also serve as
                // UI-automation identifiers.
                AutomationProperties.SetAutomationId(b, "Panel" + key);
                AutomationProperties.SetName(b, HollyPanels.Label(key) + " panel");
                // The click handler reads IsChecked after the toggle has flipped it, so
                // PanelToggled carries the new state. A duplicate key adds a second button, but
                // the dictionary keeps only the later one.
                b.Click += (_, _2) => { if (!_syncing) PanelToggled?.Invoke(chosen, b.IsChecked == true); };
                _panelButtons[key] = b;
                PanelToggles.Children.Add(b);
                any = true;
            }
            PanelsGroup.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Sets a panel button's state from the view without raising PanelToggled.</summary>
        public void SetPanelShown(string key, bool shown)
        {
            if (key == null || !_panelButtons.TryGetValue(key, out var b)) return;
            // The previous flag is restored rather than cleared, so this can run inside another
            // synced update without ending it early.
            bool was = _syncing;
            _syncing = true;
            b.IsChecked = shown;
            _syncing = was;
        }

        /// <summary>
        /// One panel's own button, e.g. to give it a context menu.
        /// Null when the host doesn't show that panel.
        /// </summary>
        public System.Windows.Controls.Primitives.ToggleButton PanelButton(string key)
        {
            if (key == null || !_panelButtons.TryGetValue(key, out var b)) return null;
            return b;
        }

        public void SetPremiumBadge(bool visible)
        {
            _premium = visible;
            // The badge also depends on width, so the whole width rule is rerun instead of setting
            // its visibility directly.
            ArrangeForSize();
        }

        public double PulseHeight => _pulseHeight;

        /// <summary>The strip's resting height, clamped.</summary>
        public void SetPulseHeight(double height)
        {
            // Heights are clamped by PulseStrip.ClampHeight before they are stored, so PulseHeight
            // and every committed value are the clamped figure.
            _pulseHeight = PulseStrip.ClampHeight(height);
            ApplyPulseHeight();
        }

        /// <summary>
        /// The height the strip actually gets: in a window shorter than ShortWindowHeight
        /// it comes down to 96, otherwise it is the resting height.
        /// </summary>
        public double EffectivePulseHeight
        {
            get
            {
                // ActualHeight is 0 before the first layout, which counts as tall: 0 gives the
                // resting height, 700 gives 96, and 720 or more gives the resting height.
                return ActualHeight > 0 && ActualHeight < ShortWindowHeight ? 96d : _pulseHeight;
            }
        }

        private void ApplyPulseHeight()
        {
            // Only the displayed height changes; _pulseHeight stays as chosen, so enlarging the
            // window again brings it back.
            Pulse.Height = EffectivePulseHeight;
        }

        // Toasts and prompts. The shell shows them; whether something SHOULD be said is decided by the view.
        public void ShowToast(string text)
        {
            // Null becomes "", so ToastMessage never returns null.
            ToastText.Text = text ?? "";
            ToastBorder.Visibility = Visibility.Visible;
            // Restarting the timer gives each new toast its own full four seconds, even while one
            // is already showing.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        public void ShowOverlay(UIElement card)
        {
            // A new card replaces any card already shown; there is a single overlay slot.
            OverlayContent.Content = card;
            OverlayLayer.Visibility = Visibility.Visible;
            // Focus waits until Input priority, which runs after the newly visible layer's layout
            // pass. It is skipped if the overlay was hidden in the meantime.
            Dispatcher.BeginInvoke(new Action(() => { if (OverlayIsUp) OverlayContent.Focus(); }), DispatcherPriority.Input);
        }

        public void HideOverlay()
        {
            OverlayLayer.Visibility = Visibility.Collapsed;
            // Clearing the content lets go of the card, so the layer no longer holds a dismissed
            // card.
            OverlayContent.Content = null;
        }

        /// <summary>
        /// The link overlay shows and closes itself; its picks come back through LinkChosen and
        /// LinkManageRequested.
        /// </summary>
        public void ShowLinkPicker(string status, System.Collections.Generic.IReadOnlyList<LinkChannelChoice> items)
        { linkOverlay.Show(status, items); }

        public void HideLinkPicker() { linkOverlay.Close(); }

        public void ShowDockPicker(string status, IReadOnlyList<DockMenuItem> items)
        {
            // The dock picker is rebuilt from scratch on each call, as a card inside the shared
            // overlay.
            var body = new StackPanel();
            var title = new TextBlock { Text = "Dock", FontWeight = FontWeights.ExtraBold };
            HollyTheme.Size(title, TextBlock.FontSizeProperty, "Title");
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            body.Children.Add(title);
            var note = new TextBlock { Text = status ?? "", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 12) };
            HollyTheme.Size(note, TextBlock.FontSizeProperty, "Small");
            note.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            body.Children.Add(note);

            // The items come in groups: move this window, or copy it; each group gets a heading.
            DockGroup? current = null;
            foreach (DockMenuItem item in items)
            {
                // A heading is added whenever the group differs from the previous item's, so items
                // are expected in runs. Move, Move, Copy gives two headings, while Move, Copy,
                // Move gives three. Any group other than Move is labeled as copy.
                if (current != item.Group)
                {
                    body.Children.Add(new TextBlock
                    {
                        Text = item.Group == DockGroup.Move ? "MOVE THIS WINDOW" : "COPY THIS WINDOW",
                        Style = (Style)FindResource("Mc.SectionLabel"),
                        Margin = new Thickness(0, current == null ? 0 : 12, 0, 6)
                    });
                    current = item.Group;
                }
                // Captured per iteration, so each button reports its own item.
                var chosen = item;
                var option = new Button
                {
                    Content = item.Label,
                    Style = (Style)FindResource("Mc.Button"),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 4),
                    Padding = new Thickness(12, 6, 12, 6)
                };
                // The overlay is hidden before DockChosen fires, so a handler that opens another
                // overlay is not undone by this click.
                option.Click += (_, _2) => { HideOverlay(); DockChosen?.Invoke(chosen); };
                body.Children.Add(option);
            }
            // IsCancel lets Escape press this button in the usual WPF way; the click and the
            // backdrop both end in HideOverlay and OverlayDismissed.
            var cancel = new Button
            {
                Content = "Cancel",
                Style = (Style)FindResource("Mc.Button"),
                Margin = new Thickness(0, 12, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                IsCancel = true,
                Padding = new Thickness(16, 5, 16, 5)
            };
            cancel.Click += (_, _2) => { HideOverlay(); OverlayDismissed?.Invoke(); };
            body.Children.Add(cancel);

            var form = new Border
            {
                CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Padding = new Thickness(20, 18, 20, 16),
                Width = 360, Child = body
            };
            form.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            form.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            ShowOverlay(form);
        }

        /// <summary>Shows the locked pane in place of the main view; the link button only when there is link text.</summary>
        public void ShowLocked(string title, string message, string linkText)
        {
            LockedTitle.Text = title ?? "";
            LockedMessage.Text = message ?? "";
            LockedLink.Content = linkText ?? "";
            // The link button is collapsed when the link text is null or empty, so the locked pane
            // can be shown with no action.
            LockedLink.Visibility = string.IsNullOrEmpty(linkText) ? Visibility.Collapsed : Visibility.Visible;
            LockedView.Visibility = Visibility.Visible;
            // The main view is collapsed rather than removed, so HideLocked brings it back
            // unchanged.
            Main.Visibility = Visibility.Collapsed;
        }

        public void HideLocked()
        {
            LockedView.Visibility = Visibility.Collapsed;
            Main.Visibility = Visibility.Visible;
        }

        public Button AddMoreAction(string label, string key)
        {
            var b = new Button
            {
                Content = label,
                Style = (Style)FindResource("Mc.Button"),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(12, 6, 12, 6)
            };
            AutomationProperties.SetAutomationId(b, "More" + key);
            // The menu closes before ActionRequested fires, and only the key is passed, so the
            // view tells these apart from the built-in link, dock, duplicate and save actions by
            // key alone.
            b.Click += (_, _2) => { MorePopup.IsOpen = false; ActionRequested?.Invoke(key); };
            // These go into _extraActions, which BuildMore placed under the WINDOW heading ahead
            // of the built-in buttons.
            _extraActions.Children.Add(b);
            return b;
        }

        /// <summary>
        /// A heading plus radio-style choices in the window's menu.
        /// </summary>
        public void AddMoreChoice(string title, System.Collections.Generic.IList<System.Collections.Generic.KeyValuePair<string, string>> options,
                                  Func<string> current, Action<string> chosen, string idPrefix)
        {
            var style = (Style)FindResource("Mc.PillSmall");
            _extraActions.Children.Add(new TextBlock
            {
                Text = title,
                Style = (Style)FindResource("Mc.SectionLabel"),
                Margin = new Thickness(0, 4, 0, 6)
            });
            var row = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var buttons = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, RadioButton>>();
            // The group name joins the prefix with this shell's hash code, so choices with the
            // same prefix in another shell do not share one radio group.
            string group = idPrefix + GetHashCode();
            foreach (var option in options)
            {
                var key = option.Key;
                var b = new RadioButton { Style = style, Content = option.Value, GroupName = group, Focusable = false, Margin = new Thickness(0, 0, 4, 4) };
                AutomationProperties.SetAutomationId(b, idPrefix + key);
                // Checked fires only for the newly picked option, and not while SyncMore sets the
                // buttons from current().
                b.Checked += (_, _2) => { if (!_syncing) chosen(key); };
                buttons.Add(new System.Collections.Generic.KeyValuePair<string, RadioButton>(key, b));
                row.Children.Add(b);
            }
            // The current value is not read now. SyncMore runs this closure each time the menu
            // opens or a color pick lands, checking the option whose key equals current() and
            // unchecking the rest, so a value matching no key leaves none checked.
            _choiceSyncs.Add(() =>
            {
                string cur = current();
                foreach (var pair in buttons) pair.Value.IsChecked = pair.Key == cur;
            });
            _extraActions.Children.Add(row);
        }

        // --- The window's menu: colors and its window controls. ---

        private void BuildMore()
        {
            // Builds the popup's content once: a theme row, a scope row with the lock button, a
            // hint, then the WINDOW section holding _extraActions followed by five built-in
            // actions.
            var style = (Style)FindResource("Mc.PillSmall");
            var content = new StackPanel();
            content.Children.Add(new TextBlock { Text = "COLORS", Style = (Style)FindResource("Mc.SectionLabel"), Margin = new Thickness(0, 0, 0, 6) });
            var themes = new WrapPanel();
            // Per-shell group name, as in AddMoreChoice.
            string themeGroup = "HollyTheme" + GetHashCode();
            foreach (ModernPalette p in ThemesInOrder)
            {
                // The swatch takes its brushes straight from its own palette rather than through
                // resource references, so each button previews its own theme and not the one being
                // worn.
                var chosen = p;
                // A small swatch of the theme's surface next to its name.
                var swatch = new Border
                {
                    Width = 11, Height = 11, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = p["SurfaceBrush"], BorderBrush = p["LineHoverBrush"], BorderThickness = new Thickness(1)
                };
                var face = new StackPanel { Orientation = Orientation.Horizontal };
                face.Children.Add(swatch);
                face.Children.Add(new TextBlock { Text = p.Name, VerticalAlignment = VerticalAlignment.Center });
                var b = new RadioButton { Style = style, Content = face, GroupName = themeGroup, Focusable = false, Margin = new Thickness(0, 0, 4, 4) };
                // Spaces are stripped from the name for the automation id; SetOwnTheme accepts
                // this spaceless form when restoring.
                AutomationProperties.SetAutomationId(b, "Theme" + p.Name.Replace(" ", ""));
                // A pick applies the theme, then SyncMore re-marks the buttons, scope and hint,
                // since ChooseTheme may also change nothing.
                b.Checked += (_, _2) => { if (_syncing) return; ChooseTheme(chosen); SyncMore(); };
                _themeButtons.Add(b);
                themes.Children.Add(b);
            }
            content.Children.Add(themes);
            var scope = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            _scopeAll = new RadioButton { Style = style, Content = "All windows", GroupName = "HollyThemeScope" + GetHashCode(), Focusable = false, Margin = new Thickness(0, 0, 4, 4), ToolTip = "The theme is shared: every modern window follows it" };
            _scopeOwn = new RadioButton { Style = style, Content = "This window only", GroupName = "HollyThemeScope" + GetHashCode(), Focusable = false, ToolTip = "This window keeps a theme of its own, saved with it" };
            // Scope changes go through SetThemeScope, which records the choice even when the worn
            // colors stay as they are.
            _scopeAll.Checked += (_, _2) => { if (!_syncing) { SetThemeScope(false); SyncMore(); } };
            _scopeOwn.Checked += (_, _2) => { if (!_syncing) { SetThemeScope(true); SyncMore(); } };
            scope.Children.Add(_scopeAll);
            scope.Children.Add(_scopeOwn);

            // The accent-lock button sits on the scope row.
            _lockToggle = new ColorLockButton { Margin = new Thickness(4, 0, 0, 4), VerticalAlignment = VerticalAlignment.Center };
            scope.Children.Add(_lockToggle);

            content.Children.Add(scope);
            _themeHint = new TextBlock { TextWrapping = Wrap, Margin = new Thickness(0, 4, 0, 10) };
            HollyTheme.Size(_themeHint, TextBlock.FontSizeProperty, "Small");
            _themeHint.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
            content.Children.Add(_themeHint);
            content.Children.Add(new TextBlock { Text = "WINDOW", Style = (Style)FindResource("Mc.SectionLabel"), Margin = new Thickness(0, 0, 0, 6) });
            content.Children.Add(_extraActions);

            // The window controls: link, dock, duplicate and the two saves.
            foreach (var item in new[]
            {
                new KeyValuePair<string, string>("Link…", "link"),
                new KeyValuePair<string, string>("Dock…", "dock"),
                new KeyValuePair<string, string>("Duplicate", "duplicate"),
                new KeyValuePair<string, string>("Save as…", "saveas"),
                new KeyValuePair<string, string>("Save as default", "savedefault"),
            })
            {
                string key = item.Value;
                var b = new Button
                {
                    Content = item.Key,
                    Style = (Style)FindResource("Mc.Button"),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 4),
                    Padding = new Thickness(12, 6, 12, 6)
                };
                AutomationProperties.SetAutomationId(b, "More" + key);
                // Built-in actions share ActionRequested with AddMoreAction's, keyed "link",
                // "dock", "duplicate", "saveas" and "savedefault".
                b.Click += (_, _2) => { MorePopup.IsOpen = false; ActionRequested?.Invoke(key); };
                content.Children.Add(b);
            }

            var form = new Border
            {
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Padding = new Thickness(14),
                Width = 340, Margin = new Thickness(0, 0, 0, 10),
                Child = content
            };
            form.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            form.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            form.Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.5 };
            // The form's 340 width is also used in OpenMore's offset.
            MorePopup.Child = form;
        }

        private static TextWrapping Wrap => TextWrapping.Wrap;

        private void OpenMore()
        {
            // The buttons are brought up to date just before showing, since the theme or the
            // choices may have changed while the menu was closed.
            SyncMore();
            // The offset is the button's width minus the form's 340; for example, a 40-wide button
            // gives -300.
            MorePopup.HorizontalOffset = MoreButton.ActualWidth - 340;
            MorePopup.IsOpen = true;
        }
        private readonly System.Collections.Generic.List<RadioButton> _themeButtons = new System.Collections.Generic.List<RadioButton>();
        private readonly System.Collections.Generic.List<Action> _choiceSyncs = new System.Collections.Generic.List<Action>();
        private readonly StackPanel _extraActions = new StackPanel();
        /// <summary>
        /// Where the next theme pick lands while the window has no own theme: true sends it to this
        /// window alone, false to the shared theme.
        /// </summary>
        private bool _scopeOwnChoice = true;
        private RadioButton _scopeAll;
        private RadioButton _scopeOwn;
        private ColorLockButton _lockToggle;
        /// <summary>
        /// The handle returned by ColorLock.AttachCard; disposing it detaches the lock button.
        /// </summary>
        private IDisposable _colorLock;
        private TextBlock _themeHint;

        /// <summary>
        /// Attaches the accent-lock button to this window's resources. Done on each load,
        /// and any earlier attachment is given up first so one button never has two.
        /// </summary>
        private void AttachColorLock()
        {
            DetachColorLock();
            if (_lockToggle != null)
                _colorLock = ColorLock.AttachCard(_lockToggle, Resources, SetThemeScope, SyncMore);
        }

        private void DetachColorLock()
        {
            _colorLock?.Dispose();
            _colorLock = null;
        }
        private void SyncMore()
        {
            // The previous flag is restored at the end, so SyncMore can run inside another synced
            // update.
            bool was = _syncing;
            _syncing = true;
            // The theme buttons track the theme the shell actually wears; the scope buttons say
            // where the next pick will land.
            ModernPalette palette = ThemePalette;
            // Reference equality: only the button whose palette object is the one now worn gets
            // checked, so a worn palette that is not in ThemesInOrder leaves every theme button
            // unchecked.
            for (int i = 0; i < _themeButtons.Count; i++)
                _themeButtons[i].IsChecked = ReferenceEquals(ThemesInOrder[i], palette);
            (HasOwnTheme || _scopeOwnChoice ? _scopeOwn : _scopeAll).IsChecked = true;
            // Three hints: own theme worn; own scope chosen but the shared theme still worn;
            // shared scope.
            _themeHint.Text = HasOwnTheme
                ? "Worn by this window alone, and kept with it. The other windows keep the shared theme."
                : _scopeOwnChoice
                    ? "This window follows the shared theme for now; a theme picked here is worn by this window alone, and kept with it."
                    : "Shared by every modern window: Alert, Top List, chart and these.";
            // Each AddMoreChoice row sets itself from its current() reader.
            foreach (var sync in _choiceSyncs) sync();
            _syncing = was;
        }

        // The shell's modern color state: shared by default, its own colors if the window set some.
        public ModernPalette ThemePalette => ModernThemeService.PaletteFor(Resources);
        public bool HasOwnTheme => ModernThemeService.HasOwn(Resources);
        public string OwnThemeName => ModernThemeService.OwnPalette(Resources)?.Name;
        public string OwnAccentName => ModernThemeService.OwnAccent(Resources) is Color ownAccent ? ModernAccent.Of(ownAccent)?.Name : null;

        /// <summary>
        /// A theme picked for this window: a window with its own theme keeps it its own, a window
        /// whose scope is set to its own starts wearing it as its own, otherwise the shared theme changes.
        /// </summary>
        public void ChooseTheme(ModernPalette palette)
        {
            // Null, or the theme already worn, changes nothing and raises no events.
            if (palette == null || palette == ThemePalette)
                return;
            // An existing own theme keeps its own accent; an own-scope window without one starts
            // with the accent it currently wears; otherwise the shared theme changes for every
            // window that follows it.
            if (HasOwnTheme)
                ModernThemeService.SetOwn(Resources, palette, ModernThemeService.OwnAccent(Resources));
            else if (_scopeOwnChoice)
                ModernThemeService.SetOwn(Resources, palette, ModernThemeService.AccentFor(Resources));
            else
                ModernThemeService.Set(palette);
            ThemeApplied();
        }

        /// <summary>Switch the scope mode: own starts a copy of the shared colors, all clears it to the shared ones.</summary>
        public void SetThemeScope(bool own)
        {
            // The choice is stored even when nothing else changes, so SyncMore and the next
            // ChooseTheme follow it.
            _scopeOwnChoice = own;
            // Nothing more happens when the window is already in the asked state, e.g. own = true
            // on a window that already has its own theme.
            if (own == HasOwnTheme)
                return;
            // Own copies the current palette and accent, so the window looks the same until the
            // next pick; all drops the own theme and goes back to the shared colors.
            if (own)
                ModernThemeService.SetOwn(Resources, ThemePalette, ModernThemeService.AccentFor(Resources));
            else
                ModernThemeService.ClearOwn(Resources);
            ThemeApplied();
        }

        /// <summary>Restore a saved own theme, by theme and accent name.</summary>
        public void SetOwnTheme(string paletteName, string accentName)
        {
            // Names match ignoring case and surrounding spaces, and a palette also matches with
            // its spaces removed; a blank or unknown name gives null.
            ModernPalette palette = string.IsNullOrWhiteSpace(paletteName) ? null
                : ModernPalette.All.FirstOrDefault(p => string.Equals(p.Name, paletteName.Trim(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Name.Replace(" ", ""), paletteName.Trim(), StringComparison.OrdinalIgnoreCase));
            ModernAccent accent = string.IsNullOrWhiteSpace(accentName) ? null
                : ModernAccent.All.FirstOrDefault(a => string.Equals(a.Name, accentName.Trim(), StringComparison.OrdinalIgnoreCase));
            // Only RefreshColors runs here, so ColorsChanged fires but DisplayChanged does not,
            // unlike ChooseTheme and SetThemeScope.
            ModernThemeService.SetOwn(Resources, palette, accent?.Color);
            RefreshColors();
        }

        private void ThemeApplied()
        {
            // Runs after a color choice made on this window: repaint first, then DisplayChanged so
            // the view can redo and save.
            RefreshColors();
            DisplayChanged?.Invoke();
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // The static service event is handled by queuing the refresh on this shell's
            // dispatcher; the _disposed check drops refreshes that were queued before Dispose.
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) RefreshColors(); }));
        }

        private void OnFontChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_disposed) return;
                // Fonts are reapplied to the shell's resources and the visual invalidated before
                // FontChanged tells the view.
                HollyTheme.ApplyFonts(Resources);
                InvalidateVisual();
                FontChanged?.Invoke();
            }));
        }

        /// <summary>Reapply the modern colors and repaint the pulse strip.</summary>
        private void RefreshColors()
        {
            // ColorsChanged fires after every refresh, whether it came from the service, a restore
            // or a pick.
            HollyTheme.Apply(Resources);
            Pulse.InvalidateVisual();
            ColorsChanged?.Invoke();
        }

        /// <summary>
        /// Converts the worn theme's BgBrush to a System.Drawing color for the host, copying only
        /// R, G and B so the result is opaque; a fixed color is returned when BgBrush is not a
        /// SolidColorBrush.
        /// </summary>
        public System.Drawing.Color BackgroundColor
        {
            get
            {
                // The theme's background, for the host to paint its own empty band with.
                if (ThemePalette["BgBrush"] is SolidColorBrush s)
                    return System.Drawing.Color.FromArgb(s.Color.R, s.Color.G, s.Color.B);
                return System.Drawing.Color.FromArgb(5, 8, 11);
            }
        }

        // --- The width rule ---

        private void ArrangeForSize()
        {
            // The pulse height is reapplied here as well, because EffectivePulseHeight depends on
            // ActualHeight.
            ApplyPulseHeight();
            double w = ActualWidth;
            // A width of 0 or NaN, before layout, counts as wide. At 950: badge hidden (under
            // 1000), label shown (900 and up), chip instead of the full size segment (under 1100),
            // clock shown (820 and up), search 170 wide.
            PremiumBadge.Visibility = _premium && (!(w > 0) || w >= 1000) ? Visibility.Visible : Visibility.Collapsed;
            ShowLabel.Visibility = w > 0 && w < 900 ? Visibility.Collapsed : Visibility.Visible;

            // Wide windows show the full size segment; narrower ones show the size chip instead.
            bool wide = !(w > 0) || w >= FullSizeWidth;
            SizeFull.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
            SizeChip.Visibility = wide ? Visibility.Collapsed : Visibility.Visible;
            // Going wide unchecks the chip, so a chip left checked in a narrow window does not
            // stay checked while hidden.
            if (wide) SizeChip.IsChecked = false;
            ClockChip.Visibility = w > 0 && w < 820 ? Visibility.Collapsed : Visibility.Visible;
            // Search width steps: under 640 gives 80, under 760 gives 110, otherwise 170; 700
            // gives 110.
            SearchBox.Width = w > 0 && w < 640 ? 80 : w > 0 && w < 760 ? 110 : 170;
        }

        /// <summary>
        /// Releases what the shell holds outside the visual tree: the timers, the color lock,
        /// and the subscriptions to the static theme and font services.
        /// </summary>
        public void Dispose()
        {
            // A second call does nothing; the flag also stops theme and font callbacks that were
            // already queued.
            if (_disposed) return;
            _disposed = true;
            _toastTimer.Stop();
            _searchTimer.Stop();
            DetachColorLock();
            ModernThemeService.Changed -= OnThemeChanged;
            ModernFontService.Changed -= OnFontChanged;
            // Unregistering here as well covers a shell that is disposed while still loaded.
            ModernThemeService.Unregister(Resources);
            ModernFontService.Unregister(Resources);
        }
    }
}
