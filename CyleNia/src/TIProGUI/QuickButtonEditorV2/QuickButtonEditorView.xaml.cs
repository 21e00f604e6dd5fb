/*
 * Hosts the quick button form, bound to the QuickButtonEditorModel given to Attach, and reports
 * the outcome through CloseRequested: true after a save, false after a cancel. Its resources are
 * registered with the theme and font services, registered again on Load and dropped on Unload.
 * Their Changed events are queued to the dispatcher to raise ColorsChanged or rescale fonts, and
 * are skipped once the view is disposed. Escape cancels unless a dropdown or color popup is open,
 * and Ctrl+S saves. Dispose unhooks the static events.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.OptionsV2;
using Color = System.Drawing.Color;

namespace CyleNia.TIProGUI.QuickButtonEditorV2
{
    public partial class QuickButtonEditorView : UserControl, IDisposable
    {
        private QuickButtonEditorModel _model;
        /// <summary>
        /// _syncingName is true while ShowName writes the box, so OnNameChanged does not treat that
        /// write as user input.
        /// </summary>
        private bool _disposed, _syncingName;

        public QuickButtonEditorView()
        {
            InitializeComponent();
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            // Unloaded unregisters the resources, so a view that is loaded again registers them
            // here once more before it repaints and rescales.
            Loaded += (s, e) =>
            {
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                RefreshColors();
                ApplyFont();
                // Queued at Input priority so focus is set after the pending load work; the
                // _disposed check covers a window closed in the meantime.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (!_disposed) { NameBox.Focus(); NameBox.SelectAll(); }
                }), DispatcherPriority.Input);
            };
            Unloaded += (s, e) =>
            {
                ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources);
            };
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;
            PreviewKeyDown += OnPreviewKeyDown;
            SaveButton.Click += (s, e) => Save();
            CancelButton.Click += (s, e) => Cancel();
            NameBox.TextChanged += OnNameChanged;
            // Sets the font size resources before the first layout; Loaded sets them again after
            // registering.
            ApplyFont();
        }

        public event Action<bool> CloseRequested;

        public QuickButtonEditorModel Model { get { return _model; } }

        /// <summary>
        /// Attaching the same model again does nothing; Save and name edits do nothing until a
        /// model is attached.
        /// </summary>
        public void Attach(QuickButtonEditorModel model)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (model == _model) return;
            _model = model;
            DataContext = model;
            ShowName();
        }

        /// <summary>
        /// Can be called more than once; the static events hold references to this view until they
        /// are unhooked here.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.Unregister(Resources);
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Unregister(Resources);
        }

        private void ShowName()
        {
            _syncingName = true;
            try { NameBox.Text = _model.ButtonName; }
            finally { _syncingName = false; }
        }

        private void OnNameChanged(object sender, TextChangedEventArgs e)
        {
            // A refused name is rolled back to the model's name with the caret at the end, so
            // typing one character too many simply drops that character.
            if (_syncingName || _model == null) return;
            // a name that does not fit is refused, character by character
            if (_model.NameFits(NameBox.Text)) _model.ButtonName = NameBox.Text;
            else { ShowName(); NameBox.CaretIndex = NameBox.Text.Length; }
        }

        public void Save()
        {
            if (_model == null) return;
            // commit a half typed number before the snapshot
            NumberBox focused = Keyboard.FocusedElement as NumberBox;
            if (focused != null) focused.Commit();
            // On success the banner is hidden and the host is told true; on failure the model's
            // Problems are listed instead.
            if (_model.TrySave())
            {
                ProblemBanner.Visibility = Visibility.Collapsed;
                Action<bool> close = CloseRequested;
                if (close != null) close(true);
            }
            else
            {
                ProblemList.ItemsSource = _model.Problems;
                ProblemBanner.Visibility = Visibility.Visible;
                QuickButtonProblem first = _model.Problems.FirstOrDefault();
                // The problem's Field is looked up by element name in this view; if nothing
                // matches or the element cannot take input, focus stays where it is.
                IInputElement element = first == null ? null : FindName(first.Field) as IInputElement;
                if (element != null) element.Focus();
            }
        }

        public void Cancel()
        {
            Action<bool> close = CloseRequested;
            if (close != null) close(false);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (SomethingIsOpen()) return; // the open dropdown closes first
                e.Handled = true;
                Cancel();
            }
            else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                Save();
            }
        }

        /// <summary>
        /// An open dropdown's items live in a popup outside the combo's tree, so a focused item is
        /// traced to its combo first; then the focus is walked up through its parents.
        /// </summary>
        private bool SomethingIsOpen()
        {
            DependencyObject d = Keyboard.FocusedElement as DependencyObject;
            ComboBoxItem item = d as ComboBoxItem;
            if (item != null)
            {
                ComboBox combo = ItemsControl.ItemsControlFromItemContainer(item) as ComboBox;
                if (combo != null && combo.IsDropDownOpen) return true;
            }
            while (d != null)
            {
                ComboBox open = d as ComboBox;
                if (open != null && open.IsDropDownOpen) return true;
                ColorChooser chooser = d as ColorChooser;
                if (chooser != null && chooser.IsPopupOpen) return true;
                // Logical parents come first; the visual parent is asked only of Visual objects,
                // because VisualTreeHelper rejects other types.
                d = LogicalTreeHelper.GetParent(d) ?? (d is Visual ? VisualTreeHelper.GetParent(d) : null);
            }
            return false;
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            // Queued to the dispatcher and dropped if the view was disposed before it runs.
            Dispatcher.BeginInvoke((Action)(() => { if (!_disposed) RefreshColors(); }));
        }

        private void RefreshColors()
        {
            // Copied to a local first so a handler removed between the null check and the call
            // cannot cause a null call.
            Action colors = ColorsChanged;
            if (colors != null) colors();
        }

        /// <summary>Fires when the theme changes so the window behind can repaint its own ground.</summary>
        public event Action ColorsChanged;

        public ModernPalette ThemePalette { get { return ModernThemeService.PaletteFor(Resources); } }

        /// <summary>
        /// Drops the brush's alpha, since three-argument FromArgb is opaque; when the palette has
        /// no solid BgBrush, a fixed dark color is used.
        /// </summary>
        public Color BackgroundColorOfTheme
        {
            get
            {
                var sb = ThemePalette["BgBrush"] as SolidColorBrush;
                return sb != null ? Color.FromArgb(sb.Color.R, sb.Color.G, sb.Color.B) : Color.FromArgb(5, 8, 11);
            }
        }

        private void OnFontChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)(() => { if (!_disposed) ApplyFont(); }));
        }

        private void ApplyFont()
        {
            object v = Resources["AppFontScale"];
            // Only a positive double counts; with 1.25 the small font is 13.8 (11 × 1.25 = 13.75,
            // rounded) and the title font 22.5.
            double scale = (v is double && (double)v > 0) ? (double)v : 1.0;
            Resources["Op.SmallFont"] = Math.Round(11.0 * scale, 1);
            Resources["Op.TitleFont"] = Math.Round(18.0 * scale, 1);
        }
    }
}
