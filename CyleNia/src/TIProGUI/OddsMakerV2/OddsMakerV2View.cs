/*
 * Builds the bottom-row Money Machine split button with its account pop-up, exposes the view's
 * state, events and settings to the host window, and drives paging, the action bar, the mode and
 * page toolbar, the status line, toasts and the More menu with its theme choices. Most members
 * read or write the shared `_s` settings, `_run`, `_page` and `_config`, then call a chain of Sync
 * and Refresh methods to redraw. The `_syncing` flag is set while code changes checked states, so
 * the radio-button handlers ignore those changes and raise no `SettingsChanged`. `BuildToolbar`
 * and `BuildMore` must run before `SyncPageButtons` and `SyncMore`, which index the buttons those
 * methods create.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View
    {
        // ─── The bottom row: what is on this view ───────────────────────────

        private System.Windows.FrameworkElement SendSplit(OmMmAccount account, bool live)
        {
            // The label is chosen in priority order: sending wins, then a missing account, then
            // the account name. A live account gets a trailing ellipsis because its click opens a
            // confirmation instead of sending, so live account "A" reads "Send to A…".
            string label = _mmSending ? "Sending…"
                         : account == null ? "Pick an account"
                         : "Send to " + account.Shown + (live ? "…" : "");
            // Stored in SendButtonText so the label chosen here can be read outside the button
            // itself.
            SendButtonText = label;

            // The main button, the arrow button and the pop-up share one horizontal panel, so the
            // two buttons read as a single split control.
            var pill = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            // Disabled with no account or while a send is in flight; the tooltip spells out SIM or
            // LIVE so the money at stake is stated before clicking.
            var main = new System.Windows.Controls.Button
            {
                Content = label,
                Style = S("Mc.PrimaryButton"),
                FontSize = 13,
                Padding = new System.Windows.Thickness(20, 7, 14, 7),
                Focusable = false,
                IsEnabled = account != null && !_mmSending,
                ToolTip = account == null ? null
                        : "Send it to " + account.Shown + (account.IsSim ? " (SIM: no real money)" : " (LIVE: real money, confirmed first)")
            };
            AutomationProperties.SetAutomationId(main, "MoneyMachineSend");
            // The click checks `_mmSending` again because that field is read at click time and may
            // have changed since the button was built.
            main.Click += delegate
            {
                if (account == null || _mmSending) return;
                // A live account only stores `_mmAsTested` in `_mmConfirmLive` and redraws the
                // card for a confirmation step; a SIM account is sent at once.
                if (live) { _mmConfirmLive = _mmAsTested; RefreshMoneyMachineCard(); }
                else Send(account, _mmAsTested);
            };
            pill.Children.Add(main);

            // A small secondary button with a pop-up to pick the account.
            var arrow = new System.Windows.Controls.Button
            {
                Content = "▾",
                Style = S("Mc.PrimaryButton"),
                FontSize = 13,
                Padding = new System.Windows.Thickness(10, 7, 10, 7),
                Margin = new System.Windows.Thickness(1, 0, 0, 0),
                Focusable = false,
                IsEnabled = !_mmSending && _mmAccounts != null && _mmAccounts.Accounts.Count > 0,
                ToolTip = "Change the account it trades in"
            };
            // Stable automation ids let UI tests find these controls without depending on their
            // text.
            AutomationProperties.SetAutomationId(arrow, "MoneyMachineAccountMenu");
            // Placed under the main button rather than the arrow, so the menu lines up with the
            // left edge of the split control. StaysOpen false closes it on an outside click, and
            // AllowsTransparency lets the rounded card corners show.
            var menu = new System.Windows.Controls.Primitives.Popup
            {
                PlacementTarget = main,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true,
                VerticalOffset = 4
            };
            // The menu content is rebuilt on every open, so it shows the current accounts, pick
            // and running state, and it gets a callback that closes the pop-up.
            arrow.Click += delegate
            {
                menu.Child = AccountMenu(() => { menu.IsOpen = false; });
                menu.IsOpen = true;
            };
            pill.Children.Add(arrow);
            pill.Children.Add(menu);
            return pill;
        }

        /// <summary>
        /// Lists every account in `_mmAccounts` as a clickable row inside a themed card. It reads
        /// `_mmAccounts.Accounts` without a null check; its only caller here is the arrow, which is
        /// enabled only when that list has at least one account.
        /// </summary>
        private System.Windows.Controls.Border AccountMenu(Action close)
        {
            var body = new System.Windows.Controls.StackPanel { MinWidth = 240 };
            body.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "SEND IT TO",
                Style = S("Om.Label"),
                Margin = new System.Windows.Thickness(10, 6, 10, 6)
            });
            foreach (OmMmAccount account in _mmAccounts.Accounts)
            {
                string name = account.Name;
                // Compared by name against `_mmPick`, so at most one row is marked whenever
                // account names are distinct.
                bool picked = name == _mmPick;

                var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                // A filled dot for the one picked (in the loss colour when it is live, as it
                // holds real money), a ring for the others.
                var dot = new System.Windows.Controls.Border
                {
                    Width = 12, Height = 12,
                    CornerRadius = new System.Windows.CornerRadius(6),
                    BorderThickness = new System.Windows.Thickness(picked ? 0 : 1.5),
                    Margin = new System.Windows.Thickness(0, 0, 9, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                // Resource references rather than fixed brushes, so the dot follows a theme change
                // while the menu is open.
                if (picked)
                    dot.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, account.IsSim ? "AccentBrush" : "LossBrush");
                else
                    dot.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineHoverBrush");
                row.Children.Add(dot);
                row.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = account.Shown,
                    FontSize = 13,
                    FontWeight = picked ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                // The letters carry what the colour does not.
                var tag = new System.Windows.Controls.TextBlock
                {
                    Text = account.IsSim ? "  SIM" : "  LIVE",
                    FontSize = 9,
                    FontWeight = System.Windows.FontWeights.Bold,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
                // The tag uses the same colour as the dot: accent for SIM and loss colour for
                // LIVE.
                tag.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
                                         account.IsSim ? "AccentBrush" : "LossBrush");
                row.Children.Add(tag);
                // Only an account reporting Running gets the green "running" marker.
                if (account.Running)
                {
                    var running = new System.Windows.Controls.TextBlock
                    {
                        Text = "   ● running",
                        FontSize = 10,
                        VerticalAlignment = System.Windows.VerticalAlignment.Center
                    };
                    running.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "GainBrush");
                    row.Children.Add(running);
                }

                var item = new System.Windows.Controls.Button
                {
                    Content = row,
                    Style = S("Mc.Button"),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    Padding = new System.Windows.Thickness(10, 6, 10, 6),
                    Margin = new System.Windows.Thickness(4, 0, 4, 4),
                    Focusable = false,
                    BorderThickness = new System.Windows.Thickness(0)
                };
                // The automation id includes the account name, so each row can be told apart.
                AutomationProperties.SetAutomationId(item, "MoneyMachineAccountRow_" + name);
                // The pop-up is closed before PickAccount runs; `name` is a fresh local for each
                // row, so every row picks its own account.
                item.Click += delegate { close(); PickAccount(name); };
                body.Children.Add(item);
            }

            // The outer card has its own background and border, which shows because the pop-up
            // allows transparency.
            var card = new System.Windows.Controls.Border
            {
                Child = body,
                CornerRadius = new System.Windows.CornerRadius(8),
                BorderThickness = new System.Windows.Thickness(1),
                Padding = new System.Windows.Thickness(0, 2, 0, 4)
            };
            card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "SurfaceBrush");
            card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineHoverBrush");
            return card;
        }

        // ─── Which look the window wears ────────────────────────────────────

        /// <summary>
        /// True when this window's colours are locked to its own resources.
        /// </summary>
        public bool ColorsLocked
        {
            // Asks ColorLock about this window's own Resources, not the application's.
            get { return CyleNia.TIProGUI.ModernTheme.ColorLock.IsLocked(Resources); }
        }

        /// <summary>
        /// Always detaches first, so repeated calls never leave two locks attached. The lock is
        /// attached only once `_lockToggle` exists, which BuildMore creates. SetThemeScope and
        /// SyncMore are passed so the lock can change the scope and redraw the More menu.
        /// </summary>
        private void AttachColorLock()
        {
            DetachColorLock();
            if (_lockToggle != null)
                _colorLock = ColorLock.AttachCard(_lockToggle, Resources, SetThemeScope, SyncMore);
        }

        private void DetachColorLock()
        {
            // Disposing releases the previous lock, and clearing the field lets a later attach
            // start fresh.
            if (_colorLock != null) _colorLock.Dispose();
            _colorLock = null;
        }

        /// <summary>
        /// Limits set by the host. ApplySettings uses MaxTestDays and SessionMinutes to normalize
        /// the setup, so the host sets them before applying settings.
        /// </summary>
        public int MaxTestDays { get; set; }
        public int SessionMinutes { get; set; }
        public DateTime MarketOpen { get; set; }
        public DateTime MarketClose { get; set; }
        public Func<DateTime, bool> IsClosed { get; set; }

        public void SetFilters(IEnumerable<OmFilterChoice> filters)
        {
            // A null list becomes empty. Filters are sorted by description in the current culture,
            // ignoring case, and copied to a list so later changes by the caller don't reach the
            // pickers.
            _filters = (filters ?? System.Linq.Enumerable.Empty<OmFilterChoice>())
                .OrderBy(f => f.Description, StringComparer.CurrentCultureIgnoreCase).ToList();
            SyncFilterPickers();
        }

        /// <summary>
        /// Requests raised for the host to act on; the view itself only raises them.
        /// </summary>
        public event Action<OmSetup, OmMode> RunRequested;
        public event Action CancelRequested;
        public event Action ChangeStrategyRequested;
        public event Action ChangeExitAlertRequested;

        /// <summary>"openalert", "cloud", "savedefault" …: the window decides what each means.</summary>
        public event Action<string> ActionRequested;

        /// <summary>
        /// Raised through RaiseSettingsChanged for user changes, never while `_syncing` is set.
        /// </summary>
        public event Action SettingsChanged;
        public event Action ColorsChanged;
        public event Action<CyleNia.TIProGUI.AlertV2.DockMenuItem> DockChosen;
        public event Action<CyleNia.TIProGUI.AlertV2.LinkChannelChoice> LinkChosen;
        public event Action LinkManageRequested;

        // ─── State in, state out ────────────────────────────────────────────

        public OmMode Mode
        {
            // Reads and writes the mode stored in `_s`, so a saved settings object carries it.
            get { return _s.Mode; }
            set
            {
                // An unchanged value returns early, which also stops the re-checking in
                // SyncModeButtons from looping back into this setter.
                if (_s.Mode == value) return;
                _s.Mode = value;
                SyncModeButtons();
                BuildSetupTabs();
                RefreshSentence();
                // Results are rebuilt only when a run exists; the status line and the settings
                // event always follow.
                if (_run != null) RebuildResults();
                UpdateStatus();
                RaiseSettingsChanged();
            }
        }

        public OmPage Page
        {
            get { return _page; }
        }

        public OmSetup Setup
        {
            // Setup, Sizing and Thresholds return clones, so callers cannot change the view's
            // state through them. Settings below returns the live object.
            get { return _s.Setup.Clone(); }
        }

        public OmSizing Sizing
        {
            get { return _s.Sizing.Clone(); }
        }

        public OmQuantThresholds Thresholds
        {
            get { return _s.Thresholds.Clone(); }
        }

        public OddsMakerV2Settings Settings
        {
            get { return _s; }
        }

        public string AlertConfig
        {
            get { return _config; }
        }

        public string StrategyName
        {
            get { return _name; }
        }

        public OmRunResult Run
        {
            get { return _run; }
        }

        public OmQuantResult QuantResult
        {
            get { return _quant; }
        }

        public OmEquityResult EquityResult
        {
            get { return _equity; }
        }

        /// <summary>Primes which strategy the window is about to run. Runs nothing.</summary>
        public void SetStrategy(string config, string name)
        {
            // Picking a different strategy forgets the previous pick.
            if (!PickBusy && !_workSetsStrategy && !OmAlertWindowLink.Same(_config, config)) ForgetPick();
            // Null config and name become empty strings, so the blank checks below treat them like
            // no strategy.
            _config = config ?? "";
            _name = name ?? "";

            if (TitleStrategy != null)
                TitleStrategy.Text = string.IsNullOrWhiteSpace(_name) ? "" : "· " + _name;
            // Every part that depends on the strategy is redrawn: action bar, strategy card,
            // sentence, status, handshake and recent menu.
            RefreshActionBar();
            RefreshStrategyCard();
            RefreshSentence();
            UpdateStatus();
            RefreshHandshake();
            RefreshRecentMenu();
        }

        /// <summary>Applied silently: raises no SettingsChanged.</summary>
        public void ApplySettings(OddsMakerV2Settings settings)
        {
            // The passed object itself becomes the state, not a copy, so later edits by the view
            // show in the host's object too.
            _s = settings;
            // The setup is normalized against MaxTestDays and SessionMinutes, so those limits must
            // already be set.
            _s.Setup = _s.Setup.Normalized(MaxTestDays, SessionMinutes);
            SyncModeButtons();
            BuildSetupTabs();
            SyncSetupFromModel();
            RefreshSentence();
            SyncLayoutBar();
            UpdateLayout(true);
            // As with Mode, results are rebuilt only when a run exists; LayoutModeChanged fires
            // last, after the layout has been updated.
            if (_run != null) RebuildResults();
            LayoutModeChanged?.Invoke();
        }

        /// <summary>A picked Exit Alert. An empty config takes it off.</summary>
        public void SetExitAlert(string config, string name)
        {
            // A null config becomes empty, which removes the exit alert.
            _s.Setup.ExitAlertConfig = config ?? "";
            _exitAlertName = name ?? "";
            // Only a non-blank config switches the advanced exit to ExitAlert; an empty one leaves
            // Advanced as it was.
            if (!string.IsNullOrWhiteSpace(_s.Setup.ExitAlertConfig))
                _s.Setup.Advanced = OmAdvancedExit.ExitAlert;
            SyncSetupFromModel();
            RefreshSentence();
            RaiseSettingsChanged();
        }

        /// <summary>The display name for the current exit alert config.</summary>
        public string ExitAlertName
        {
            get { return _exitAlertName; }
            // A null name becomes empty. Setting the name redraws the setup but raises no
            // SettingsChanged, because the config itself is unchanged.
            set { _exitAlertName = value ?? ""; SyncSetupFromModel(); }
        }

        private void RaiseSettingsChanged()
        {
            // Every settings-changed notice goes through here, so changes made while `_syncing` is
            // set stay silent.
            if (!_syncing) SettingsChanged?.Invoke();
        }

        // ─── Paging ─────────────────────────────────────────────────────────

        public void ShowPage(OmPage page)
        {
            // The previous page is kept so the fade plays only on a real page change, not when the
            // same page is shown again.
            OmPage previous = _page;
            _page = page;

            // Exactly one of the three pages is visible; the others collapse and take no space.
            SetupPage.Visibility = page == OmPage.Setup ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ProgressPage.Visibility = page == OmPage.Progress ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            ResultsPage.Visibility = page == OmPage.Results ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;

            // Results are rebuilt lazily: only when the Results page is shown, the results are
            // marked stale, and a run exists.
            if (page == OmPage.Results && _resultsStale && _run != null) RebuildResults();
            if (page != previous)
                FadeIn(page == OmPage.Progress ? (System.Windows.UIElement)ProgressPage
                       : page == OmPage.Setup ? SetupPage : ResultsPage);

            SyncPageButtons();
            UpdateStatus();
            RefreshActionBar();
        }

        /// <summary>
        /// Fades opacity from 0 to 1 and lifts the element 10 units into place, both over 260 ms
        /// with ease-out. A new TranslateTransform replaces the element's RenderTransform on each
        /// call.
        /// </summary>
        private static void FadeIn(System.Windows.UIElement element)
        {
            if (element == null) return;
            var fade = new System.Windows.Media.Animation.DoubleAnimation(
                0, 1, System.TimeSpan.FromMilliseconds(260))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            element.BeginAnimation(System.Windows.UIElement.OpacityProperty, fade);

            var lift = new System.Windows.Media.TranslateTransform(0, 10);
            element.RenderTransform = lift;
            lift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(
                    10, 0, System.TimeSpan.FromMilliseconds(260))
                { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        }

        private void RefreshActionBar()
        {
            RefreshActionBarCore();
            // The header is fitted again because the set of buttons, and so their width, may have
            // changed.
            FitHeader();
        }

        /// <summary>The shorter name a bottom button can afford, or the name it already is.</summary>
        public static string BottomWords(string text)
        {
            // Matches exact strings only. For example "Optimize it for me" becomes "Optimize", and
            // anything else, such as "Improve it", is returned as it is.
            switch (text)
            {
                case "Send to Money Machine": return "Money Machine";
                case "Send to Quant AutoTrade": return "AutoTrade";
                case "Keep optimizing":
                case "Optimize it for me": return "Optimize";
                default: return text;
            }
        }

        private void RefreshActionBarCore()
        {
            if (ActionBar == null) return;
            // Both panels are cleared, so switching UseBottomBar between calls leaves no stale
            // buttons in the panel that is no longer used.
            ActionBar.Children.Clear();
            if (BottomActions != null) BottomActions.Children.Clear();

            // With the bottom bar the buttons go under the tables instead of in the toolbar.
            bool bottom = UseBottomBar;
            System.Windows.Controls.Panel target = bottom ? (System.Windows.Controls.Panel)BottomActions : ActionBar;
            // The bottom bar starts collapsed and is shown only when `add` puts a button into it,
            // so an empty bottom bar never shows.
            if (BottomBar != null) BottomBar.Visibility = System.Windows.Visibility.Collapsed;

            bool hasStrategy = !string.IsNullOrWhiteSpace(_config);

            // The helper returns the button it adds, so callers can set IsEnabled or a ToolTip on
            // it afterwards.
            Func<string, bool, string, Action, System.Windows.Controls.Button> add = (text, primary, id, click) =>
            {
                var button = new System.Windows.Controls.Button
                {
                    Content = text,
                    Style = S(primary ? "Mc.PrimaryButton" : "Mc.Button"),
                    Padding = new System.Windows.Thickness(14, 4, 14, 4),
                    Margin = new System.Windows.Thickness(6, 0, 0, 0),
                    Focusable = false,
                    FontSize = 12
                };
                if (bottom)
                {
                    button.Padding = new System.Windows.Thickness(8, 0, 8, 0);
                    button.MinHeight = 40;
                    button.Margin = new System.Windows.Thickness(3, 0, 3, 0);
                    button.FontSize = 13;
                    button.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                    // A wrapping label instead of the button's one-line text, so a long action
                    // gets the height it needs rather than the width.
                    button.Content = new System.Windows.Controls.TextBlock
                    {
                        Text = BottomWords(text),
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        TextAlignment = System.Windows.TextAlignment.Center
                    };
                    // The shortened bottom label keeps the full action text as its tooltip.
                    button.ToolTip = text;
                    if (BottomBar != null) BottomBar.Visibility = System.Windows.Visibility.Visible;
                }
                AutomationProperties.SetAutomationId(button, id);
                // Tag keeps the full action text whichever label is displayed.
                button.Tag = text;
                button.Click += delegate { click(); };
                target.Children.Add(button);
                return button;
            };

            // Stop takes precedence over every other button on the Progress page, during automatic
            // work, or during an inline run.
            if (_page == OmPage.Progress || AutoWorking || _inlineRunning)
            {
                add("Stop", false, "HeaderStop", () => CancelRequested?.Invoke());
            }
            else if (_page == OmPage.Setup)
            {
                if (hasStrategy) add("Optimize it for me", false, "HeaderOptimize", () => StartFullAuto());
                // Run test is always shown on Setup but is disabled until a strategy config is
                // present.
                add("Run test", true, "HeaderRun", () => StartTest(_s.Setup.Long, false)).IsEnabled = hasStrategy;
            }
            else
            {
                // On Results with no run the bar stays empty.
                if (_run == null) return;

                // In the bottom bar they stay in the title row and the More menu, where they
                // cost the table nothing.
                if (!bottom) add("＋ Create another strategy", false, "HeaderAnother", ShowPickAnother);
                // The label follows the coach: "Keep optimizing" when ReadyToShip, otherwise
                // "Improve it" for a Good grade, else "Optimize". Runs loaded from a file never
                // offer it.
                if (hasStrategy && _coach != null && !_run.FromFile)
                    add(_coach.ReadyToShip ? "Keep optimizing" : (_coach.Grade == OmCoachGrade.Good ? "Improve it" : "Optimize"),
                        false, "HeaderOptimize", () => StartFullAuto());
                // Money Machine is checked first, so at most one of the Money Machine and Quant
                // AutoTrade buttons appears; both need a live run with a setup and an alert
                // config.
                if (CanSendMoneyMachine && !_run.FromFile && _run.Setup != null && !string.IsNullOrWhiteSpace(_run.AlertConfig))
                {
                    var mm = add("Send to Money Machine", false, "HeaderMoneyMachine", OpenMoneyMachineOffer);
                    OmMarketStatus now = MarketNow();
                    // For example, with pick "Acct" and market words "Open" the tooltip ends "
                    // (now: Acct). Open."; with neither it ends with a plain full stop.
                    mm.ToolTip = "Choose the account it trades in and the exits, then send"
                               + (_mmPick != null ? " (now: " + _mmPick + ")" : "") + (now != null ? ". " + now.Words + "." : ".");
                }
                else if (CanStartSim && !_run.FromFile && _run.Setup != null && !string.IsNullOrWhiteSpace(_run.AlertConfig))
                    add("Send to Quant AutoTrade", false, "HeaderSim", () =>
                    {
                        // Clearing the hidden flag and opening the offer before switching to the
                        // overview tab makes the offer show there even if it was dismissed
                        // earlier.
                        _simOfferHidden = false;                      // a deliberate visit reopens it
                        _simOfferOpen = true;
                        SelectResultTab("overview");
                    });
                // Open alert window and Save to cloud appear only in the toolbar layout; with the
                // bottom bar the More menu offers them.
                if (hasStrategy && !bottom)
                {
                    var open = add("Open alert window", false, "HeaderOpenAlert", () => ActionRequested?.Invoke("openalert"));
                    open.ToolTip = "Open this strategy, with the settings it was tested with, as an alert window. The one that already runs it is brought forward.";
                    var cloud = add("Save to cloud", false, "HeaderCloud", () => ActionRequested?.Invoke("cloud"));
                    cloud.ToolTip = "Keep this window, with its results, in the cloud";
                }
                if (hasStrategy)
                    add("Run again", true, "HeaderRunAgain", () => StartTest(_s.Setup.Long, false));
            }
        }

        // ─── Toolbar population ─────────────────────────────────────────────

        private void BuildToolbar()
        {
            // The mode array index is cast to OmMode, and SyncModeButtons checks the button whose
            // index equals the mode value, so the order of this array must follow the enum.
            var pillStyle = (System.Windows.Style)FindResource("Om.PillBar");

            string[] modes = { "Classic", "Quant" };
            string[] modeTips =
            {
                "The OddsMaker as it has always been: the numbers, curves, calendar and breakdowns of a run.",
                "The same run, read for what would fool you: concentration, shorter look-backs, capped profit factor, the curve's shape, a verdict."
            };
            for (int i = 0; i < modes.Length; i++)
            {
                OmMode mode = (OmMode)i;
                var button = new System.Windows.Controls.RadioButton
                {
                    Style = pillStyle,
                    Content = modes[i],
                    GroupName = "OmMode",
                    Focusable = false,
                    ToolTip = modeTips[i]
                };
                AutomationProperties.SetAutomationId(button, "Mode" + modes[i]);
                // Ignored while `_syncing`, so SyncModeButtons setting IsChecked doesn't re-enter
                // the Mode setter.
                button.Checked += delegate { if (!_syncing) Mode = mode; };
                _modeButtons.Add(button);
                ModeBar.Children.Add(button);
            }

            string[] pages = { "Setup", "Results" };
            for (int i = 0; i < pages.Length; i++)
            {
                // Index 0 is Setup and index 1 is Results; SyncPageButtons relies on that order.
                OmPage page = i == 0 ? OmPage.Setup : OmPage.Results;
                var button = new System.Windows.Controls.RadioButton
                {
                    Style = pillStyle,
                    Content = pages[i],
                    GroupName = "OmPage",
                    Focusable = false
                };
                AutomationProperties.SetAutomationId(button, "Page" + pages[i]);
                button.Checked += delegate
                {
                    // Page buttons do nothing during a run, so the Progress page cannot be left
                    // from the toolbar.
                    if (!_syncing && _page != OmPage.Progress) ShowPage(page);
                };
                _pageButtons.Add(button);
                PageBar.Children.Add(button);
            }

            SyncModeButtons();
            SyncPageButtons();
        }

        public System.Collections.Generic.IReadOnlyList<System.Windows.Controls.RadioButton> ModeButtons
        {
            get { return _modeButtons; }
        }

        public System.Collections.Generic.IReadOnlyList<System.Windows.Controls.RadioButton> PageButtons
        {
            get { return _pageButtons; }
        }

        private void SyncModeButtons()
        {
            // The previous `_syncing` value is restored instead of cleared, so a nested sync
            // doesn't end an outer one early.
            bool saved = _syncing;
            _syncing = true;
            for (int i = 0; i < _modeButtons.Count; i++)
                _modeButtons[i].IsChecked = i == (int)_s.Mode;
            _syncing = saved;

            // Chrome is applied only once `_lensClassic` exists.
            if (_lensClassic != null) ApplyChrome();
        }

        private void SyncPageButtons()
        {
            bool saved = _syncing;
            _syncing = true;
            // Indexes 0 and 1 directly, so BuildToolbar must have run first. Results stays
            // disabled until a run exists.
            _pageButtons[0].IsChecked = _page == OmPage.Setup;
            _pageButtons[1].IsChecked = _page == OmPage.Results;
            _pageButtons[1].IsEnabled = _run != null;
            _syncing = saved;
        }

        private void UpdateStatus()
        {
            string text;
            // The Progress page shows the latest progress note as it is.
            if (_page == OmPage.Progress)
            {
                text = _progressNote;
            }
            else if (_run != null && _page == OmPage.Results)
            {
                int trades = _equity != null ? _equity.Summary.Trades : 0;
                // For example, a run from a file with 1,234 trades in Quant mode reads "From a
                // file · 1,234 trades · " plus the verdict word; exactly one trade reads "1
                // trade".
                text = (_run.FromFile ? "From a file · " : "")
                     + trades.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
                     + (trades == 1 ? " trade" : " trades")
                     + (_s.Mode == OmMode.Quant && _quant != null ? " · " + _quant.Verdict.Word : "");
            }
            else
            {
                // Without a strategy the status asks for one; otherwise it reads like "Buy · 30
                // days" with the days from SetupDays.
                text = string.IsNullOrWhiteSpace(_config)
                     ? "Choose a strategy to test"
                     : (_s.Setup.Long ? "Buy" : "Short") + " · " + SetupDays().ToString() + " days";
            }

            StatusText.Text = text;
            FitHeader();
        }

        private int SetupDays()
        {
            // Quant mode with QuantLongest set tests the longest allowed span, so MaxTestDays
            // replaces the setup's own day count.
            if (_s.Mode == OmMode.Quant && _s.QuantLongest) return MaxTestDays;
            return _s.Setup.TestDays;
        }

        public void ShowToast(string text)
        {
            // Empty text shows nothing. Stopping and restarting the timer means a new toast gets
            // its full display time even if an earlier one was still showing.
            if (string.IsNullOrEmpty(text)) return;
            ToastText.Text = text;
            ToastBorder.Visibility = System.Windows.Visibility.Visible;
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        // ─── "More" menu ────────────────────────────────────────────────────

        private void BuildMore()
        {
            MoreButton.Click += delegate
            {
                SyncMore();
                MorePopup.PlacementTarget = MoreButton;
                // The offset places the pop-up's left edge 350 units left of the button's right
                // edge.
                MorePopup.HorizontalOffset = MoreButton.ActualWidth - 350;
                MorePopup.IsOpen = true;
            };
            // Each item closes the pop-up before acting; most hand a keyword to the host through
            // ActionRequested.
            MoreOpenAlertButton.Click += delegate { MorePopup.IsOpen = false; ActionRequested?.Invoke("openalert"); };
            MoreSaveCloudButton.Click += delegate { MorePopup.IsOpen = false; ActionRequested?.Invoke("cloud"); };
            MoreLoadButton.Click += delegate { MorePopup.IsOpen = false; ActionRequested?.Invoke("loadcsv"); };
            MoreAnotherButton.Click += delegate { MorePopup.IsOpen = false; ShowPickAnother(); };
            MoreSaveCsvButton.Click += delegate { MorePopup.IsOpen = false; ActionRequested?.Invoke("savecsv"); };
            MoreCopyButton.Click += delegate { MorePopup.IsOpen = false; CopySummary(); };
            MoreLinkButton.Click += delegate { MorePopup.IsOpen = false; ActionRequested?.Invoke("link"); };
            MoreDockButton.Click += delegate { MorePopup.IsOpen = false; ActionRequested?.Invoke("dock"); };
            MoreDuplicateButton.Click += delegate { MorePopup.IsOpen = false; ActionRequested?.Invoke("duplicate"); };
            MoreSaveAsButton.Click += delegate { MorePopup.IsOpen = false; ActionRequested?.Invoke("saveas"); };
            MoreSaveDefaultButton.Click += delegate { MorePopup.IsOpen = false; ActionRequested?.Invoke("savedefault"); };

            // The themes, in order.
            var themeStyle = (System.Windows.Style)FindResource("Mc.PillSmall");
            foreach (ModernPalette theme in ThemesInOrder)
            {
                // A fresh local for each theme, so each button's handler applies its own theme.
                ModernPalette chosen = theme;
                // The swatch is painted straight from that theme's brushes, not resource
                // references, so it shows its own colours whichever theme is current.
                var swatch = new System.Windows.Controls.Border
                {
                    Width = 11, Height = 11,
                    CornerRadius = new System.Windows.CornerRadius(3),
                    Margin = new System.Windows.Thickness(0, 0, 6, 0),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Background = theme["SurfaceBrush"],
                    BorderBrush = theme["LineHoverBrush"],
                    BorderThickness = new System.Windows.Thickness(1)
                };
                var content = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                content.Children.Add(swatch);
                content.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = theme.Name,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
                var button = new System.Windows.Controls.RadioButton
                {
                    Style = themeStyle,
                    Content = content,
                    GroupName = "OmTheme",
                    Focusable = false,
                    Margin = new System.Windows.Thickness(0, 0, 4, 0)
                };
                AutomationProperties.SetName(button, theme.Name);
                // Spaces are removed from the theme name to form the automation id.
                AutomationProperties.SetAutomationId(button, "Theme" + theme.Name.Replace(" ", ""));
                button.Checked += delegate
                {
                    // Ignored while SyncMore sets the checked theme, so showing the current theme
                    // doesn't choose it again.
                    if (_syncing) return;
                    ChooseTheme(chosen);
                    SyncMore();
                };
                _themeButtons.Add(button);
                ThemeBar.Children.Add(button);
            }

            // Worn by every window, or this one alone.
            _scopeAll = new System.Windows.Controls.RadioButton
            {
                Style = themeStyle, Content = "All windows", GroupName = "OmThemeScope", Focusable = false,
                Margin = new System.Windows.Thickness(0, 0, 4, 0),
                ToolTip = "The theme is shared: every modern window follows it"
            };
            _scopeOwn = new System.Windows.Controls.RadioButton
            {
                Style = themeStyle, Content = "This window only", GroupName = "OmThemeScope", Focusable = false,
                ToolTip = "This window keeps a theme of its own, saved with it"
            };
            // SetThemeScope(false) makes the theme shared; true gives this window a theme of its
            // own.
            _scopeAll.Checked += delegate { if (!_syncing) { SetThemeScope(false); SyncMore(); } };
            _scopeOwn.Checked += delegate { if (!_syncing) { SetThemeScope(true); SyncMore(); } };
            ThemeScopeBar.Children.Add(_scopeAll);
            ThemeScopeBar.Children.Add(_scopeOwn);

            // The lock toggle only starts working once AttachColorLock connects it to this
            // window's resources.
            _lockToggle = new ColorLockButton
            {
                Margin = new System.Windows.Thickness(4, 0, 0, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            ThemeScopeBar.Children.Add(_lockToggle);
        }

        private void SyncMore()
        {
            bool saved = _syncing;
            _syncing = true;
            // Save CSV and Copy need a run; Open alert needs a strategy config.
            MoreSaveCsvButton.IsEnabled = _run != null;
            MoreCopyButton.IsEnabled = _run != null;
            MoreOpenAlertButton.IsEnabled = !string.IsNullOrWhiteSpace(_config);

            ModernPalette current = ThemePalette;
            // Relies on `_themeButtons` being in the same order as ThemesInOrder, as BuildMore
            // adds them.
            for (int i = 0; i < _themeButtons.Count; i++)
                _themeButtons[i].IsChecked = ThemesInOrder[i] == current;
            (ThemeScopeIsOwn ? _scopeOwn : _scopeAll).IsChecked = true;

            // Three cases: this window already has its own theme; it is set to its own scope but
            // has not picked one yet; or it follows the shared theme.
            ThemeHint.Text = HasOwnTheme
                ? "Worn by this window alone, and kept with it. The other windows keep the shared theme."
                : ThemeScopeIsOwn
                    ? "A theme picked here is worn by this window alone, and kept with it."
                    : "Shared by every modern window.";
            // Restored rather than cleared, as in the other sync methods, so a caller already
            // syncing stays syncing.
            _syncing = saved;
        }
    }
}
