/*
 * A WPF control that edits an options model through a rail of page buttons, a tab bar shown only
 * for the brokerage page, a host holding one cached page at a time, a status line and a modal
 * prompt layer. Attach subscribes to the model's PropertyChanged, Notice and Finished events. Rail
 * and tab clicks write Page and Tab into the model, and model changes come back through ShowPage,
 * which uses the _syncing flag to keep that round trip from writing the model again. A prompt
 * holds one pending action that runs only after the prompt has closed. Theme and font changes are
 * deferred through the dispatcher and skipped once the control is disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.OptionsV2
{
    public partial class OptionsV2View : UserControl, IDisposable, System.Windows.Markup.IComponentConnector
    {
        /// <summary>
        /// Null until Attach, and after Detach; most methods return early while it is null.
        /// </summary>
        private OptionsModel _model;
        private bool _disposed;
        /// <summary>
        /// True only while ShowPage sets IsChecked on rail and tab buttons, so their Checked
        /// handlers leave the model alone.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Run by the prompt's primary button or by AnswerPrompt(true); ClosePrompt clears it, so
        /// it can run at most once.
        /// </summary>
        private Action _promptAction;
        private bool _noticeIsProblem;

        /// <summary>
        /// Built pages, keyed by the page name, or by "Brokerage:" plus the tab name for brokerage
        /// panes.
        /// </summary>
        private readonly Dictionary<string, UserControl> _pages = new Dictionary<string, UserControl>();
        private readonly Dictionary<OptionsPage, RadioButton> _rail = new Dictionary<OptionsPage, RadioButton>();
        private readonly Dictionary<BrokerageTab, RadioButton> _tabs = new Dictionary<BrokerageTab, RadioButton>();
        private readonly DispatcherTimer _noticeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        /// <summary>
        /// Empty means no notice, and UpdateStatus then falls back to the unsaved-changes line.
        /// </summary>
        private string _notice = "";

        public OptionsV2View()
        {
            InitializeComponent();
            CyleNia.TIProGUI.ModernCard.OverlayCard.AttachScrimmed("Prompt", PromptLayer, "Question", null, true, null, null);

            CyleNia.TIProGUI.ModernTheme.ModernThemeService.Register(Resources);
            CyleNia.TIProGUI.ModernTheme.ModernFontService.Register(Resources);
            // The Unloaded handler unregisters the resources, so they are registered again here
            // each time the control comes back into the tree; the colours and font sizes are then
            // re-read.
            Loaded += delegate
            {
                CyleNia.TIProGUI.ModernTheme.ModernThemeService.Unregister(Resources);
                CyleNia.TIProGUI.ModernTheme.ModernThemeService.Register(Resources);
                CyleNia.TIProGUI.ModernTheme.ModernFontService.Unregister(Resources);
                CyleNia.TIProGUI.ModernTheme.ModernFontService.Register(Resources);
                RefreshColors();
                ApplyFont();
            };
            Unloaded += delegate
            {
                CyleNia.TIProGUI.ModernTheme.ModernThemeService.Unregister(Resources);
                CyleNia.TIProGUI.ModernTheme.ModernFontService.Unregister(Resources);
            };
            CyleNia.TIProGUI.ModernTheme.ModernThemeService.Changed += OnThemeChanged;
            CyleNia.TIProGUI.ModernTheme.ModernFontService.Changed += OnFontChanged;
            // The timer stops on its first tick, so a notice is shown for one interval and the
            // status line then returns to its normal text.
            _noticeTimer.Tick += delegate { _noticeTimer.Stop(); _notice = ""; UpdateStatus(); };
            PreviewKeyDown += OnPreviewKeyDown;

            SaveButton.Click += delegate { Save(); };
            CancelButton.Click += delegate { RequestLeave(); };
            PromptCancel.Click += delegate { ClosePrompt(); };
            PromptPrimary.Click += delegate
            {
                // The action is copied before ClosePrompt clears it and runs only once the prompt
                // is down, so an action that opens a new prompt is not closed at once.
                var act = _promptAction;
                ClosePrompt();
                if (act != null) act();
            };

            // Sets the font-size resources before the first Loaded, so the first layout already
            // uses them.
            ApplyFont();
        }

        /// <summary>Raised when the editor is finished: true for saved, false for left without saving.</summary>
        public event Action<bool> CloseRequested;

        #region Model

        public OptionsModel Model
        {
            get { return _model; }
        }

        /// <summary>
        /// Attaching the model that is already attached does nothing; a different model first
        /// detaches the old one, then the rail, tabs, page and status are rebuilt from the new one.
        /// </summary>
        public void Attach(OptionsModel model)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (ReferenceEquals(model, _model)) return;

            Detach();
            _model = model;
            DataContext = model;
            _model.PropertyChanged += OnModelChanged;
            _model.Notice += OnNotice;
            _model.Finished += OnFinished;
            BuildRail();
            BuildTabs();
            ShowPage();
            UpdateStatus();
        }

        private void Detach()
        {
            if (_model == null) return;
            _model.PropertyChanged -= OnModelChanged;
            _model.Notice -= OnNotice;
            _model.Finished -= OnFinished;
            _model = null;
        }

        /// <summary>
        /// A second call does nothing. The static theme and font service events are unsubscribed
        /// here so those services no longer hold a reference to this control.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _noticeTimer.Stop();
            Detach();
            CyleNia.TIProGUI.ModernTheme.ModernThemeService.Changed -= OnThemeChanged;
            CyleNia.TIProGUI.ModernTheme.ModernThemeService.Unregister(Resources);
            CyleNia.TIProGUI.ModernTheme.ModernFontService.Changed -= OnFontChanged;
            CyleNia.TIProGUI.ModernTheme.ModernFontService.Unregister(Resources);
        }

        /// <summary>
        /// Only Page, Tab and HasChanges matter here; any other property name is ignored.
        /// </summary>
        private void OnModelChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_disposed) return;
            switch (e.PropertyName)
            {
                case "Page":
                case "Tab":
                    ShowPage();
                    break;
                case "HasChanges":
                    UpdateStatus();
                    break;
            }
        }

        private void OnNotice(string text, bool problem)
        {
            if (_disposed) return;
            _notice = text;
            _noticeIsProblem = problem;
            // Restarting the timer gives every new notice its full time: 12 seconds for a problem
            // and 5 seconds otherwise, even when an earlier notice was still showing.
            _noticeTimer.Interval = TimeSpan.FromSeconds(problem ? 12 : 5);
            _noticeTimer.Stop();
            _noticeTimer.Start();
            UpdateStatus();
        }

        private void OnFinished(bool saved)
        {
            // Runs even after Dispose, because the owner still has to learn how the editor
            // finished.
            Action<bool> asked = CloseRequested;
            if (asked != null) asked(saved);
        }

        /// <summary>The bottom line, for the harness.</summary>
        public string StatusLine
        {
            get { return StatusText.Text; }
        }

        private void UpdateStatus()
        {
            if (_disposed) return;
            // A notice outranks the unsaved-changes line; a problem notice is drawn with LossBrush
            // and anything else with TextMutedBrush.
            if (_notice.Length > 0)
            {
                StatusText.Text = _notice;
                StatusText.Foreground = (Brush)FindResource(_noticeIsProblem ? "LossBrush" : "TextMutedBrush");
                return;
            }

            bool changed = _model != null && _model.HasChanges;
            StatusText.Text = changed ? "You have changes that are not saved yet." : "";
            StatusText.Foreground = (Brush)FindResource("TextMutedBrush");
        }

        #endregion

        #region Rail and tabs

        private void BuildRail()
        {
            Rail.Children.Clear();
            _rail.Clear();
            // One button per page, in the order the model lists them; Tag carries the icon
            // geometry parsed from the OptionsIcons string for that page.
            foreach (OptionsPage page in _model.Pages)
            {
                OptionsPage which = page;
                var button = new RadioButton
                {
                    Style = (Style)FindResource("Op.RailItem"),
                    Content = _model.TitleOf(which),
                    Tag = System.Windows.Media.Geometry.Parse(OptionsIcons.For(which)),
                    IsChecked = _model.Page == which
                };
                // Writes the choice to the model unless ShowPage is the one checking this button.
                button.Checked += delegate { if (!_syncing && _model != null) _model.Page = which; };
                Rail.Children.Add(button);
                _rail[which] = button;
            }
        }

        private void BuildTabs()
        {
            Tabs.Children.Clear();
            _tabs.Clear();
            // The tabs come from every BrokerageTab value, ordered by the enum's underlying
            // values, rather than from a list in the model.
            foreach (BrokerageTab which in Enum.GetValues(typeof(BrokerageTab)))
            {
                BrokerageTab tab = which;
                var button = new RadioButton
                {
                    Style = (Style)FindResource("Mc.Tab"),
                    Content = _model.TitleOf(tab),
                    IsChecked = _model.Tab == tab
                };
                button.Checked += delegate { if (!_syncing && _model != null) _model.Tab = tab; };
                Tabs.Children.Add(button);
                _tabs[tab] = button;
            }
        }

        #endregion

        #region Pages

        // The page that is showing. Pages are made at most once and kept, so flipping
        // between them does not rebuild anything that is already built.
        public UserControl CurrentPage
        {
            get { return PageHost.Content as UserControl; }
        }

        private void ShowPage()
        {
            if (_model == null) return;

            _syncing = true;
            try
            {
                RadioButton matching;
                // IsChecked is only set when it is not already true, so an unchanged selection
                // does not raise Checked again.
                if (_rail.TryGetValue(_model.Page, out matching) && matching.IsChecked != true) matching.IsChecked = true;
                if (_tabs.TryGetValue(_model.Tab, out matching) && matching.IsChecked != true) matching.IsChecked = true;
            }
            finally
            {
                // Reset in finally, so a throwing setter cannot leave the buttons unable to update
                // the model.
                _syncing = false;
            }

            bool brokerage = _model.Page == OptionsPage.Brokerage;
            PageTitle.Text = _model.TitleOf(_model.Page);
            TabBar.Visibility = brokerage ? Visibility.Visible : Visibility.Collapsed;
            PageHost.Content = PageFor(_model.Page, _model.Tab);
            // Cached pages keep their own state, so the scroll is reset here each time a page is
            // shown.
            PageScroll.ScrollToTop();
        }

        private UserControl PageFor(OptionsPage page, BrokerageTab tab)
        {
            // For example, Brokerage with the Orders tab gives "Brokerage:Orders", and General
            // gives "General" whatever the tab is.
            string key = page == OptionsPage.Brokerage ? page + ":" + tab : page.ToString();
            UserControl made;
            if (_pages.TryGetValue(key, out made)) return made;

            switch (page)
            {
                case OptionsPage.General: made = new GeneralPage(); break;
                case OptionsPage.Connection: made = new ConnectionPage(); break;
                case OptionsPage.Layouts: made = new LayoutsPage(); break;
                case OptionsPage.TimeOptions: made = new TimeOptionsPage(); break;
                // Restoring the default hashtags throws away customisation, so it asks first.
                case OptionsPage.SocialNetworks:
                    var social = new SocialNetworksPage();
                    social.ResetRequested += act => ShowPrompt("Restore Default Hashtags?", "The active hashtags go back to the default ones.", "Restore", false, act, "Cancel");
                    made = social;
                    break;
                case OptionsPage.Notifications: made = new NotificationsPage(); break;
                case OptionsPage.Upgrade: made = new UpgradePage(); break;
                case OptionsPage.AiTradeSize: made = new AiTradeSizePage(); break;
                // Any page not named above is built as a brokerage pane chosen by the tab; any tab
                // other than Connect, Orders or Calculations gets the quick-buttons pane.
                default:
                    switch (tab)
                    {
                        case BrokerageTab.Connect: made = new BrokerageConnectPane(); break;
                        case BrokerageTab.Orders: made = new BrokerageOrdersPane(); break;
                        case BrokerageTab.Calculations: made = new BrokerageCalculationsPane(); break;
                        default:
                            var quick = new BrokerageQuickButtonsPane();
                            // Uses ShowPrompt's default cancel text; the handler is attached once
                            // because the pane is cached after it is built.
                            quick.AskRequested += (title, message, yes, danger, act) => ShowPrompt(title, message, yes, danger, act);
                            made = quick;
                            break;
                    }
                    break;
            }

            _pages[key] = made;
            return made;
        }

        #endregion

        #region Object level

        /// <summary>Saves from the window while the page has the focus.</summary>
        public void Save()
        {
            // Save is ignored while a prompt is up. A focused NumberBox is asked to commit first,
            // so a value still being typed is in the model before it saves.
            if (_model == null || PromptIsUp) return;
            var focused = Keyboard.FocusedElement as NumberBox;
            if (focused != null) focused.Commit();
            _model.Save();
        }

        /// <summary>Left without saving, asking first when there is something to lose.</summary>
        public void RequestLeave()
        {
            if (_model == null) return;
            if (PromptIsUp) return;
            // Leaving asks first only when the model says so; the model's Discard becomes the
            // prompt's primary action.
            if (_model.NeedsConfirmationToLeave)
            {
                ShowPrompt("Discard your changes?", "The options you changed are not saved. Closing the window throws them away.", "Discard changes", true, _model.Discard, "Keep editing");
                return;
            }
            _model.Discard();
        }

        #region The prompt

        public bool PromptIsUp
        {
            // The layer's visibility is the prompt's only state, so there is no separate flag to
            // keep in step with it.
            get { return PromptLayer.Visibility == Visibility.Visible; }
        }

        public string PromptText
        {
            get { return PromptTitle.Text; }
        }

        /// <summary>What pressing the highlighted prompt button does, so the harness does the same.</summary>
        public void AnswerPrompt(bool yes)
        {
            // Does nothing when no prompt is up; yes closes the prompt and then runs its action,
            // and no only closes it.
            if (!PromptIsUp) return;
            if (yes)
            {
                var act = _promptAction;
                ClosePrompt();
                if (act != null) act();
            }
            else
            {
                ClosePrompt();
            }
        }

        private void ShowPrompt(string title, string message, string primary, bool danger, Action onPrimary, string cancel = "Cancel")
        {
            // A new prompt replaces any pending action without running it.
            _promptAction = onPrimary;
            PromptTitle.Text = title;
            PromptMessage.Text = message;
            PromptPrimary.Content = primary;
            PromptPrimary.Style = (Style)FindResource(danger ? "Op.DangerButton" : "Mc.PrimaryButton");
            PromptCancel.Content = cancel;
            PromptLayer.Visibility = Visibility.Visible;
            // Disabling the main layer blocks input to the page while the prompt is up.
            MainLayer.IsEnabled = false;
            // Focus goes to the cancel button once pending input-priority work has run, so the key
            // that opens a prompt cannot also confirm it.
            Dispatcher.BeginInvoke(new Action(delegate { PromptCancel.Focus(); }), DispatcherPriority.Input);
        }

        private void ClosePrompt()
        {
            _promptAction = null;
            PromptLayer.Visibility = Visibility.Collapsed;
            MainLayer.IsEnabled = true;
            // Focus goes back to the rail button of the current page; the check on _disposed
            // covers a close that runs after Dispose.
            Dispatcher.BeginInvoke(new Action(delegate
            {
                if (_disposed) return;
                RadioButton current;
                if (_model != null && _rail.TryGetValue(_model.Page, out current)) current.Focus();
            }), DispatcherPriority.Input);
        }

        // A click on the scrim outside the card dismisses the prompt.
        private void PromptScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking the scrim counts as cancel, so the pending action is dropped without
            // running.
            ClosePrompt();
        }

        #endregion

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // While a drop-down is open, Escape belongs to it and only closes it.
                if (DropDownIsOpen()) return;
                // Marked handled so Escape goes no further: it closes the prompt, or else asks to
                // leave.
                e.Handled = true;
                if (PromptIsUp) ClosePrompt();
                else RequestLeave();
                return;
            }
            // Modifiers must equal Control exactly, so Ctrl+Shift+S does not save.
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                Save();
            }
        }

        // An item in an open drop-down lives in the popup, not under its ComboBox, so a
        // focused item is checked through its container before walking up the tree.
        private static bool DropDownIsOpen()
        {
            DependencyObject node = Keyboard.FocusedElement as DependencyObject;
            var item = node as ComboBoxItem;
            var via = item == null ? null : ItemsControl.ItemsControlFromItemContainer(item) as ComboBox;
            if (via != null && via.IsDropDownOpen) return true;

            while (node != null)
            {
                var box = node as ComboBox;
                if (box != null && box.IsDropDownOpen) return true;

                // Visuals are walked through the visual tree, and elements that are not visuals
                // through the logical tree, so the walk does not stop at content elements.
                node = node is Visual ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node);
            }
            return false;
        }

        #endregion

        #region Theme

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // The redraw is deferred through the dispatcher and skipped if the control has been
            // disposed by the time it runs.
            Dispatcher.BeginInvoke(new Action(delegate { if (!_disposed) RefreshColors(); }));
        }

        private void RefreshColors()
        {
            // The options window listens to this event to reset its own back colour; the status
            // line then looks its brushes up again.
            Action changed = ColorsChanged;
            if (changed != null) changed();
            UpdateStatus();
        }

        /// <summary>Raised when the palette behind this window has changed.</summary>
        public event Action ColorsChanged;

        public CyleNia.TIProGUI.ModernTheme.ModernPalette ThemePalette
        {
            get { return CyleNia.TIProGUI.ModernTheme.ModernThemeService.PaletteFor(Resources); }
        }

        public System.Drawing.Color BackgroundColor
        {
            get
            {
                var brush = ThemePalette["BgBrush"] as System.Windows.Media.SolidColorBrush;
                // A background brush that is not a solid colour falls back to a fixed colour;
                // alpha is dropped because the WinForms back colour is opaque.
                return brush != null ? System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B) : System.Drawing.Color.FromArgb(5, 8, 11);
            }
        }

        private void OnFontChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(delegate { if (!_disposed) ApplyFont(); }));
        }

        private void ApplyFont()
        {
            object setting = Resources["AppFontScale"];
            // Any scale that is not a positive double counts as 1. At 1.5 the small font becomes
            // 16.5, the title 27, the rail row 51, the icon 27 and the rail's minimum width 285.
            double factor = setting is double && (double)setting > 0 ? (double)setting : 1;
            Resources["Op.SmallFont"] = Math.Round(11 * factor, 1);
            Resources["Op.TitleFont"] = Math.Round(18 * factor, 1);
            Resources["Op.RailRowHeight"] = Math.Round(34 * factor);
            Resources["Op.IconSize"] = Math.Round(18 * factor);
            RailBorder.MinWidth = Math.Round(190 * factor);
        }

        #endregion
    }
}
