/*
 * Gathers conversion reports into one card and hosts it in a WinForms window. Each Add rebuilds
 * every section, the title, the headline and the note from all reports so far. The copy button
 * writes every report's text lines to the clipboard. Theme changes go from the theme service to
 * OnThemeChanged, then ColorsChanged, and then the window's BackColor. The window keeps its one
 * open instance in a static field, so a later ShowReport adds a section to that card instead of
 * opening a second one. Closing the form clears that field and disposes the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.LayoutConversion
{
    // The "Opened as v2 windows" card: one section per layout that was
    // opened, a note on what was and was not changed, a button that copies
    // the report, and a "don't show this again" box.
    public partial class LayoutConversionCardView : System.Windows.Controls.UserControl, IDisposable, IComponentConnector
    {
        /// <summary>
        /// Once set, Add ignores new reports and queued theme and font callbacks do nothing.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Kept in the order added; both the sections and the copied text read from this list.
        /// </summary>
        private readonly List<LayoutConversionReport> _reports = new List<LayoutConversionReport>();

        public LayoutConversionCardView()
        {
            InitializeComponent();
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            // Unloaded drops the registration, so Loaded registers again; unregistering first
            // pairs each Register with one Unregister whether or not the view was unloaded before.
            Loaded += delegate
            {
                ModernThemeService.Unregister(Resources); ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources); ModernFontService.Register(Resources);
                RefreshColors(); ApplyFont();
            };
            Unloaded += delegate { ModernThemeService.Unregister(Resources); ModernFontService.Unregister(Resources); };
            // These are static events, so they hold the view until Dispose removes the handlers.
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;
            // Escape is marked handled and closes the card the same way the OK button does.
            PreviewKeyDown += delegate(object s, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; CloseRequested?.Invoke(); }
            };
            OkButton.Click += delegate { CloseRequested?.Invoke(); };
            // Both directions raise the same event; the host reads DontShowAgainChosen for the new
            // value.
            DontShowAgain.Checked += delegate { DontShowAgainChanged?.Invoke(); };
            DontShowAgain.Unchecked += delegate { DontShowAgainChanged?.Invoke(); };
            CopyButton.Click += delegate { CopyReport(); };
        }

        // The close button asks its host to close; the host decides how.
        public event Action CloseRequested;

        // Raised when the "don't show this again" box changes; the host stores it.
        public event Action DontShowAgainChanged;

        public bool DontShowAgainChosen
        {
            // An indeterminate (null) box counts as not chosen.
            get { return DontShowAgain.IsChecked == true; }
            set { DontShowAgain.IsChecked = value; }
        }

        public IReadOnlyList<LayoutConversionReport> Reports { get { return _reports; } }

        // Each layout that opens adds a section after the earlier ones; a
        // layout with nothing converted is a section too.
        public void Add(LayoutConversionReport report)
        {
            if (report == null || _disposed) return;
            _reports.Add(report);

            // Sections are rebuilt from every report as a fresh list; clearing first drops the old
            // items before the new list binds.
            Sections.ItemsSource = null;
            Sections.ItemsSource = _reports.Select(r => new CardSection(r)).ToList();

            // The totals span all reports, so the title and headline describe the whole card, not
            // only the latest layout.
            int converted = _reports.Sum(r => r.ClassicConverted);
            bool failed = _reports.Any(r => r.Failure != null);
            int kept = _reports.Sum(r => r.Windows.Count(w =>
                w.Kind == WindowOutcomeKind.KeptNoCounterpart ||
                w.Kind == WindowOutcomeKind.KeptOnPurpose ||
                w.Kind == WindowOutcomeKind.KeptThisOne));

            CardTitle.Text = converted > 0 ? "Opened as v2 windows" : "Nothing was opened as a v2 window";
            // With 3 converted and 1 kept the text is "3 windows opened as v2 windows; 1 stayed
            // classic."; with 0 converted and a failure it is the could-not-be-rewritten sentence;
            // with 0 converted and no failure it is "0 windows opened as v2 windows" plus the kept
            // part.
            CardHeadline.Text = failed && converted == 0
                ? "The layout could not be rewritten, so it was opened as it is."
                : (converted == 1 ? "1 window opened as a v2 window" : converted + " windows opened as v2 windows")
                    + (kept == 0 ? "." : "; " + kept + (kept == 1 ? " stayed classic." : " stayed classic."));

            // The last sentence depends on whether every report was chosen for its own load only;
            // Add always has at least one report by this point.
            CardNote.Text =
                "The file (or the cloud item) was not changed: only what is on your screen. To keep " +
                "these as v2 windows for good, save from here (File > Save Layout, or Save to Cloud): " +
                "what you save opens as v2 windows without this card. A layout file saved from here " +
                "cannot be opened by a classic CyleNia Pro. " +
                (_reports.All(r => r.ChosenForThisLoad)
                    ? "You chose this for this load only: Tools > Options > Layouts > Open classic " +
                      "windows as v2 windows does it for every load."
                    : "Turn this off in Tools > Options > Layouts > Open classic windows as v2 windows.");
        }

        /// <summary>
        /// Reports are written in order, each followed by a blank line. If the clipboard cannot be
        /// set, the button shows the busy text instead, and either caption stays on the button
        /// afterwards.
        /// </summary>
        void CopyReport()
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                foreach (var report in _reports)
                {
                    foreach (var line in report.ToLines()) sb.AppendLine(line);
                    sb.AppendLine();
                }
                System.Windows.Clipboard.SetText(sb.ToString());
                CopyButton.Content = "Copied";
            }
            catch (Exception)
            {
                CopyButton.Content = "The clipboard is busy";
            }
        }

        /// <summary>
        /// Safe to call twice; removing the static handlers lets the services release the view.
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

        void OnThemeChanged(object sender, EventArgs e)
        {
            // The refresh is posted to the view's dispatcher and checks _disposed when it runs,
            // because Dispose can happen between the post and the run.
            Dispatcher.BeginInvoke((Action)delegate { if (!_disposed) RefreshColors(); });
        }

        void RefreshColors()
        {
            var changed = ColorsChanged;
            if (changed != null) changed();
        }

        public event Action ColorsChanged;
        public ModernPalette ThemePalette { get { return ModernThemeService.PaletteFor(Resources); } }
        public System.Drawing.Color BackgroundColor
        {
            get
            {
                // The palette's alpha is dropped; a background that is not a SolidColorBrush falls
                // back to a fixed color.
                var brush = ThemePalette["BgBrush"] as SolidColorBrush;
                return brush != null
                    ? System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B)
                    : System.Drawing.Color.FromArgb(5, 8, 11);
            }
        }

        void OnFontChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)delegate { if (!_disposed) ApplyFont(); });
        }

        void ApplyFont()
        {
            // A missing, non-double or non-positive scale counts as 1.0; a scale of 1.25 gives a
            // small font of 13.75 and a title font of 20.
            double scale = Resources["AppFontScale"] is double && (double)Resources["AppFontScale"] > 0
                ? (double)Resources["AppFontScale"] : 1.0;
            Resources["Lx.SmallFont"] = 11.0 * scale;
            Resources["Lx.TitleFont"] = 16.0 * scale;
        }
    }

    // Hosts the card view in a Form with the modern title bar.
    public sealed class LayoutConversionCardWindow : Form
    {
        /// <summary>
        /// The card that is currently up, if any; OnFormClosed clears it.
        /// </summary>
        private static LayoutConversionCardWindow _open;

        private readonly LayoutConversionCardView _view;
        private readonly ElementHost _host;

        private LayoutConversionCardWindow()
        {
            Text = "Opened as v2 windows";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            try { if (GuiEnvironment.Icon != null) Icon = GuiEnvironment.Icon; } catch (Exception) { }
            MinimizeBox = false;
            MaximizeBox = false;

            // Sized to the working area of the screen under the cursor.
            var area = System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
            double cardScale = OptionsV2.WindowSizing.ScreenScale();
            ClientSize = OptionsV2.WindowSizing.ClientSize(640, 560, 480, 360, area, cardScale);
            MinimumSize = OptionsV2.WindowSizing.MinimumSize(480, 360, area, cardScale);

            _view = new LayoutConversionCardView();
            // Set before the form is shown, then kept in step through ColorsChanged.
            BackColor = _view.BackgroundColor;
            _view.ColorsChanged += () => BackColor = _view.BackgroundColor;
            _view.CloseRequested += Close;
            _view.DontShowAgainChanged += delegate
            {
                // Stored inverted: a checked box means the summary card is not shown.
                GuiEnvironment.ShowLayoutConversionSummary = !_view.DontShowAgainChosen;
            };
            _host = new ElementHost { Dock = DockStyle.Fill, Child = _view };
            Controls.Add(_host);
            ModernTitleBar.Follow(this, () => _view.ThemePalette);
        }

        public LayoutConversionCardView View { get { return _view; } }

        // One card at a time: the layout that opens while one is up is a
        // section of it, so it does not get a card of its own behind it.
        public static LayoutConversionCardWindow Open
        {
            // A form that has been disposed counts as no open card.
            get { return _open == null || _open.IsDisposed ? null : _open; }
        }

        /// <summary>
        /// A new card gets its first report before Show. If Add or Show throws, the form is
        /// disposed, the exception is rethrown and _open stays unset. An open card only gains a
        /// section and is brought to the front, so owner is used only for a new card.
        /// </summary>
        public static LayoutConversionCardWindow ShowReport(LayoutConversionReport report, System.Windows.Forms.IWin32Window owner = null)
        {
            var window = Open;
            if (window == null)
            {
                window = new LayoutConversionCardWindow();
                try
                {
                    window._view.Add(report);
                    window.Show(ModernConfig.ModernConfigWindowWrapper.OwnerFor(owner));
                }
                catch (Exception) { window.Dispose(); throw; }
                _open = window;
            }
            else
            {
                window._view.Add(report);
                window.Activate();
            }
            return window;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Cleared only when it still points at this form, so the next ShowReport builds a new
            // card.
            if (ReferenceEquals(_open, this)) _open = null;
            // Disposing the view unhooks its theme and font service handlers.
            _view.Dispose();
        }
    }
}
