using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.OptionsV2 {
    /// <summary>The path geometry for each page's mark.</summary>
    public static class OptionsIcons {
        public static string For(OptionsPage page) {
            switch (page) {
                case OptionsPage.General:         return "M4,7 H20 M4,17 H20 M9,4 V10 M15,14 V20";
                case OptionsPage.Connection:      return "M9,3 V8 M15,3 V8 M6,8 H18 V12 a6,6 0 0 1 -12,0 Z M12,18 V21";
                case OptionsPage.Layouts:         return "M4,5 H20 V19 H4 Z M4,10 H20 M10,10 V19";
                case OptionsPage.TimeOptions:     return "M12,3 a9,9 0 1 0 0.01,0 M12,7 V12 L15.5,14";
                case OptionsPage.SocialNetworks:  return "M18,5 a2.5,2.5 0 1 0 0.01,0 M6,12 a2.5,2.5 0 1 0 0.01,0 M18,19 a2.5,2.5 0 1 0 0.01,0 M8.2,10.8 L15.8,6.2 M8.2,13.2 L15.8,17.8";
                case OptionsPage.Notifications:   return "M6,16 V11 a6,6 0 0 1 12,0 V16 L19.5,18 H4.5 Z M10,20.5 a2,2 0 0 0 4,0";
                case OptionsPage.Upgrade:         return "M12,16 V4 M7,9 L12,4 L17,9 M5,20 H19";
                case OptionsPage.Brokerage:       return "M3,9 L12,4 L21,9 Z M5,11 V18 M10,11 V18 M14,11 V18 M19,11 V18 M3,20 H21";
                // Any page without its own mark, including ones added later, falls back to this
                // shape.
                default:                          return "M12,3 L14,9 L20,12 L14,15 L12,21 L10,15 L4,12 L10,9 Z";
            }
        }
    }

    public partial class GeneralPage : UserControl {
        bool _syncing;
        ModernPalette _before;
        Color _beforeAccent;
        OptionsModel _model;

        public GeneralPage() {
            InitializeComponent();
            BuildColors();
            Loaded += (s, e) => {
                // Removing before adding keeps one subscription when the page is loaded again
                // after being unloaded; Unloaded unsubscribes so the static event does not hold
                // the page.
                ModernThemeService.Changed -= OnThemeChanged;
                ModernThemeService.Changed += OnThemeChanged;
                SyncColors();
            };
            Unloaded += (s, e) => ModernThemeService.Changed -= OnThemeChanged;
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>Theme and accent buttons are made here, one for each palette
        /// and accent on offer.</summary>
        void BuildColors() {
            Style pill = (Style) FindResource("Mc.Pill");
            Style swatch = (Style) FindResource("Mc.Swatch");
            foreach (ModernPalette chosen in ModernPalette.All) {
                RadioButton pick = new RadioButton {
                    Content = chosen.Name, GroupName = "OptionsTheme", Style = pill,
                    Tag = chosen, Margin = new Thickness(0, 0, 8, 6)
                };
                pick.Checked += (s, e) => {
                    // Setting IsChecked from SyncColors raises Checked too; the _syncing guard and
                    // the equality test stop that from counting as a user pick and calling Set
                    // again.
                    if (_syncing || ModernThemeService.Current == chosen) return;
                    Remember();
                    ModernThemeService.Set(chosen, null);
                };
                ThemeRow.Children.Add(pick);
            }
            foreach (ModernAccent chosen in ModernAccent.All) {
                RadioButton pick = new RadioButton {
                    GroupName = "OptionsAccent", Style = swatch, Tag = chosen,
                    ToolTip = chosen.Name, Background = new SolidColorBrush(chosen.Color)
                };
                pick.Checked += (s, e) => {
                    if (_syncing || ModernThemeService.Accent == chosen.Color) return;
                    Remember();
                    ModernThemeService.Set(ModernThemeService.Current, chosen.Color);
                };
                AccentRow.Children.Add(pick);
            }
            SyncColors();
        }

        /// <summary>Kept until OK, so Cancel gives back what the page was opened
        /// with.</summary>
        void Remember() {
            // Only the first change after opening is recorded, so later picks keep the original
            // palette and accent for Cancel; _before stays null until a pick is made, which tells
            // OnFinished there is nothing to undo.
            if (_before != null) return;
            _before = ModernThemeService.Current;
            _beforeAccent = ModernThemeService.Accent;
        }

        void SyncColors() {
            // The old value is restored rather than cleared, so a sync that starts while another
            // is in progress leaves the guard up until the outer one ends.
            bool was = _syncing;
            _syncing = true;
            try {
                foreach (RadioButton pick in ThemeRow.Children)
                    pick.IsChecked = pick.Tag == ModernThemeService.Current;
                foreach (RadioButton pick in AccentRow.Children)
                    pick.IsChecked = ((ModernAccent) pick.Tag).Color == ModernThemeService.Accent;
            } finally { _syncing = was; }
        }

        void OnThemeChanged(object sender, EventArgs e) { SyncColors(); }

        void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // The handler moves with the model, so an old model's Finished can no longer revert
            // colours for this page.
            if (_model != null) _model.Finished -= OnFinished;
            _model = e.NewValue as OptionsModel;
            if (_model != null) _model.Finished += OnFinished;
        }

        void OnFinished(bool saved) {
            // On OK, or when nothing was picked, the current theme stays and _before is cleared;
            // otherwise _before is cleared first, so a second Finished call does not restore again.
            if (saved || _before == null) { _before = null; return; }
            ModernPalette back = _before;
            _before = null;
            // Set is called only when something differs, which avoids a Changed event and a
            // needless resync when the user has already picked the original colours back.
            if (ModernThemeService.Current != back || ModernThemeService.Accent != _beforeAccent)
                ModernThemeService.Set(back, _beforeAccent);
        }
    }

    /// <summary>Connection: a password box kept in step with the proxy password.</summary>
    public partial class ConnectionPage : UserControl {
        OptionsValues _values;
        bool _syncing;

        public ConnectionPage() {
            InitializeComponent();
            DataContextChanged += (s, e) => Follow(e.NewValue as OptionsModel);
            ProxyPasswordBox.PasswordChanged += (s, e) => {
                if (_syncing || _values == null) return;
                _values.ProxyPassword = ProxyPasswordBox.Password;
            };
            // Unloading detaches from PropertyChanged so the values object does not keep this page
            // alive; loading again, or a later DataContext change, attaches again.
            Loaded += (s, e) => Follow(DataContext as OptionsModel);
            Unloaded += (s, e) => Follow(null);
        }

        void Follow(OptionsModel model) {
            if (_values != null) _values.PropertyChanged -= OnValuesChanged;
            _values = model == null ? null : model.Values;
            if (_values != null) {
                _values.PropertyChanged += OnValuesChanged;
                ShowPassword();
            }
        }

        void OnValuesChanged(object sender, PropertyChangedEventArgs e) {
            if (e.PropertyName == "ProxyPassword") ShowPassword();
        }

        void ShowPassword() {
            // Writing the same text back is skipped; assigning Password resets the box's caret and
            // raises PasswordChanged.
            if (_values == null || ProxyPasswordBox.Password == _values.ProxyPassword) return;
            // While the box is filled from the values, PasswordChanged must not write the same
            // text back into ProxyPassword.
            _syncing = true;
            try { ProxyPasswordBox.Password = _values.ProxyPassword; }
            finally { _syncing = false; }
        }
    }

    /// <summary>Time Options: the chosen zone is scrolled into view.</summary>
    public partial class TimeOptionsPage : UserControl {
        public TimeOptionsPage() {
            InitializeComponent();
            Loaded += (s, e) => {
                // The selection is read now but scrolled on a later dispatcher pass, since
                // ScrollIntoView can do nothing before the list has laid out its items.
                object chosen = ZoneList.SelectedItem;
                if (chosen != null) ZoneList.Dispatcher.BeginInvoke(new Action(delegate () {
                    ZoneList.ScrollIntoView(chosen);
                }));
            };
        }
    }

    /// <summary>Notifications: the monitor, and the corner of it they go to.</summary>
    public partial class NotificationsPage : UserControl {
        public NotificationsPage() { InitializeComponent(); }
    }

    /// <summary>Social Networks: the X settings and the hashtags.</summary>
    public partial class SocialNetworksPage : UserControl {
        /// <summary>Raised on reset with the action that resets the hashtags, so
        /// the owner decides whether to run it.</summary>
        public event Action<Action> ResetRequested;

        public SocialNetworksPage() {
            InitializeComponent();
            DataContextChanged += (s, e) => ShowDefaults();
            XButton.Click += (s, e) => {
                OptionsModel model = DataContext as OptionsModel;
                if (model != null) model.World.ConfigureX();
            };
            ResetButton.Click += (s, e) => {
                // The handler is copied once so a subscriber removed in between cannot leave a
                // null call; with no subscriber, the reset runs straight away.
                Action<Action> asked = ResetRequested;
                OptionsModel model = DataContext as OptionsModel;
                // Without a model there is nothing to reset, so neither the owner nor the model is
                // called.
                if (model == null) return;
                if (asked != null) asked(model.ResetHashtags);
                else model.ResetHashtags();
            };
        }

        void ShowDefaults() {
            OptionsModel model = DataContext as OptionsModel;
            // With no model the box is emptied rather than keeping the hashtags of the previous
            // one.
            DefaultBox.Text = model == null ? "" : string.Join(Environment.NewLine, model.World.DefaultHashtags);
        }
    }

    /// <summary>Upgrade: opens the upgrade page.</summary>
    public partial class UpgradePage : UserControl {
        public UpgradePage() {
            InitializeComponent();
            UpgradeButton.Click += (s, e) => {
                OptionsModel model = DataContext as OptionsModel;
                if (model != null) model.World.OpenUpgradePage();
            };
        }
    }

    /// <summary>AI Trade Sizing: restore and apply for the AI trade size and for
    /// the Money Machine size.</summary>
    public partial class AiTradeSizePage : UserControl {
        public AiTradeSizePage() {
            InitializeComponent();
            AiRestore.Click += (s, e) => With(m => m.RestoreAiDefaults());
            // CommitBoxes runs before Apply so the size typed into a focused box counts, not the
            // last committed value.
            AiApply.Click += (s, e) => With(delegate (OptionsModel m) { CommitBoxes(); m.ApplyAiTradeSize(); });
            MmRestore.Click += (s, e) => With(m => m.RestoreMoneyMachineDefault());
            MmApply.Click += (s, e) => With(delegate (OptionsModel m) { CommitBoxes(); m.ApplyMoneyMachineSize(); });
        }

        void With(Action<OptionsModel> act) {
            OptionsModel model = DataContext as OptionsModel;
            if (model != null) act(model);
        }

        /// <summary>The box that has the keyboard may not have committed its
        /// number yet; it is committed before Apply uses it.</summary>
        static void CommitBoxes() {
            // Only the box holding keyboard focus is committed; any other NumberBox is left as it
            // is.
            NumberBox box = Keyboard.FocusedElement as NumberBox;
            if (box != null) box.Commit();
        }
    }

    /// <summary>Brokerage / Orders: one pane of the Brokerage page.</summary>
    public partial class BrokerageOrdersPane : UserControl {
        public BrokerageOrdersPane() { InitializeComponent(); }
    }

    /*
     * The row the quick buttons list binds. Back and Fore are what the button
     * itself is drawn with; CanUp, CanDown, CanAdd and CanDelete decide which
     * actions the row offers.
     */
    public sealed class QuickButtonRow {
        public QuickButtonSetup Setup { get; set; }

        /// <summary>
        /// Setup must be set before Name is read, or this throws.
        /// </summary>
        public string Name { get { return Setup.ButtonName; } }

        public Brush Back { get; set; }

        public Brush Fore { get; set; }

        public bool CanUp { get; set; }

        public bool CanDown { get; set; }

        public bool CanAdd { get; set; }

        public string AddTip { get; set; }

        public string DeleteText { get; set; }

        public bool CanDelete { get; set; }

        public static Brush BrushOf(System.Drawing.Color color) {
            // The alpha channel is carried over, so a transparent System.Drawing colour stays
            // transparent.
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(color.A, color.R, color.G, color.B));
            // A frozen brush cannot change and can be shared across threads, so rows made off the
            // UI thread can still be drawn.
            brush.Freeze();
            return brush;
        }
    }
}
