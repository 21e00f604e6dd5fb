/*
 * A WPF control that mirrors a SaveModel onto its widgets: edits and clicks are written into the
 * model, and each model Changed or Notice event redraws the panels, buttons and texts through
 * ApplyState. The model's Phase (Ready, Saving, Done) decides what is shown and enabled and what
 * Save, Cancel and Escape do. Closing is left to the host, which hears CloseRequested with true
 * once the save is done. Most handlers do nothing until Attach has set a model. Theme and font
 * changes are queued on the dispatcher, and colour changes reach the host as ColorsChanged.
 */
using System;
using System.Windows;
using System.Windows.Input;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.SaveToCloudV2
{
    public partial class SaveToCloudV2View : System.Windows.Controls.UserControl, IDisposable
    {
        /// <summary>
        /// Null until Attach and again after Detach; the handlers below test for null before using
        /// it.
        /// </summary>
        private SaveModel _model = null!;

        /// <summary>
        /// Set while ApplyState writes model values into the text boxes, so their TextChanged
        /// handlers do not write the same values back into the model.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// Set first in Dispose so callbacks already queued on the dispatcher, and a second
        /// Dispose, do nothing.
        /// </summary>
        private bool _disposed;

        public SaveToCloudV2View()
        {
            InitializeComponent();
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            // Each load redoes the registrations that the Unloaded handler drops, then pushes the
            // current colours and font sizes.
            Loaded += delegate
            {
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                RefreshColors();
                ApplyFont();
                // The window activates after the control has laid out, so the
                // title box takes the caret on the dispatcher.
                Dispatcher.BeginInvoke(new Action(()=>
                {
                    // By the time this runs the model may have left Ready or the control may be
                    // disposed, so focus is only taken when editing is still possible.
                    if (!_disposed && _model != null && _model.Phase == SavePhase.Ready)
                    {
                        TitleBox.Focus();
                    }
                }), System.Windows.Threading.DispatcherPriority.Input);
            };
            // Only the resource registrations go here; the service and model subscriptions stay
            // until Dispose.
            Unloaded += delegate
            {
                ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources);
            };
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;
            PreviewKeyDown += OnPreviewKeyDown;

            IntroText.Text =
                "Choose the windows to keep in your cloud. Anyone you give the link to can open " +
                "a copy of them; yours stay as they are.";

            // TextChanged also fires when ApplyState sets the text, which _syncing filters out.
            TitleBox.TextChanged += delegate
            {
                if (!_syncing && _model != null)
                {
                    _model.Title = TitleBox.Text;
                }
            };
            DescriptionBox.TextChanged += delegate
            {
                if (!_syncing && _model != null)
                {
                    _model.Description = DescriptionBox.Text;
                }
            };
            // Click fires only for the user's own clicks, not when ApplyState sets IsChecked, so
            // these handlers need no _syncing guard.
            ClearPreviousCheck.Click += delegate
            {
                if (_model != null)
                {
                    _model.ClearPrevious = ClearPreviousCheck.IsChecked == true;
                }
            };
            FillScreenCheck.Click += delegate
            {
                if (_model != null)
                {
                    _model.FillScreen = FillScreenCheck.IsChecked == true;
                }
            };
            SelectAllButton.Click += delegate { if (_model != null) _model.SelectAll(); };
            SelectNoneButton.Click += delegate { if (_model != null) _model.SelectNone(); };
            SaveButton.Click += delegate { OnSaveClicked(); };
            CancelButton.Click += delegate { OnCancelClicked(); };
            CopyLinkButton.Click += delegate { if (_model != null) _model.CopyLink(); };
            ShareMoreButton.Click += delegate { if (_model != null) _model.ShareMore(); };
            // Only checking renders the code; ApplyState renders it again while the toggle stays
            // on.
            QrToggle.Checked += delegate { ShowQr(); };
        }

        /// <summary>
        /// True when the dialog closes after a finished save, false when it is cancelled.
        /// </summary>
        public event Action<bool>? CloseRequested;

        /// <summary>The shared model, for the host to listen to and ask for the link.</summary>
        public SaveModel Model
        {
            get => _model;
        }

        /// <summary>
        /// Shows the given model, letting go of any model shown before.
        /// </summary>
        public void Attach(SaveModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException("model");
            }
            // Attaching the same model again returns early, so its events are not subscribed
            // twice.
            if (ReferenceEquals(model, _model))
            {
                return;
            }
            // The previous model is unhooked first so its events no longer redraw this view.
            Detach();
            _model = model;
            _model.Changed += OnModelChanged;
            _model.Notice += OnNotice;
            RowsList.ItemsSource = _model.Rows;
            // Draws the new model at once instead of waiting for its first Changed.
            ApplyState();
        }

        private void Detach()
        {
            if (_model == null)
            {
                return;
            }
            _model.Changed -= OnModelChanged;
            _model.Notice -= OnNotice;
            RowsList.ItemsSource = null;
            _model = null!;
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set before anything else is unhooked.
            _disposed = true;
            Detach();
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.Unregister(Resources);
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Unregister(Resources);
        }

        private void OnModelChanged()
        {
            if (!_disposed)
            {
                ApplyState();
            }
        }

        /// <summary>
        /// Last text from the model's Notice event; ApplyState puts it before the result note once
        /// the phase is Done, and Detach does not clear it.
        /// </summary>
        private string _notice = "";

        private void OnNotice(string text, bool problem)
        {
            if (_disposed)
            {
                return;
            }
            // A null notice becomes empty so the Length checks in ApplyState hold.
            _notice = text ?? "";
            ApplyState();
        }

        private void OnSaveClicked()
        {
            if (_model == null)
            {
                return;
            }
            // In Done the button reads "Done" and closes the dialog with true instead of saving
            // again.
            if (_model.Phase == SavePhase.Done)
            {
                CloseRequested?.Invoke(true);
                return;
            }
            _model.Save();
        }

        private void OnCancelClicked()
        {
            if (_model == null)
            {
                return;
            }
            // While saving, the button reads "Stop" and stops the save but keeps the dialog open;
            // in any other phase it closes with false.
            if (_model.Phase == SavePhase.Saving)
            {
                _model.CancelSave();
                return;
            }
            CloseRequested?.Invoke(false);
        }

        private void ApplyState()
        {
            SaveModel? model = _model;
            if (model == null)
            {
                return;
            }
            bool ready = model.Phase == SavePhase.Ready;
            bool saving = model.Phase == SavePhase.Saving;
            bool done = model.Phase == SavePhase.Done;

            // Done swaps the header, list, edit panel and choose buttons for the result panel;
            // while saving they stay visible but disabled.
            HeaderBar.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
            ListBorder.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
            ResultPanel.Visibility = done ? Visibility.Visible : Visibility.Collapsed;
            EditPanel.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
            ChooseButtons.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
            RowsList.IsEnabled = ready;
            EditPanel.IsEnabled = ready;
            ChooseButtons.IsEnabled = ready;

            // The earlier value is restored instead of false, so a call made while already syncing
            // leaves the flag set on return.
            bool wasSyncing = _syncing;
            _syncing = true;
            try
            {
                // Assigned only when different, so a redraw during typing does not reset the caret
                // or raise TextChanged.
                if (TitleBox.Text != model.Title)
                {
                    TitleBox.Text = model.Title;
                }
                if (DescriptionBox.Text != model.Description)
                {
                    DescriptionBox.Text = model.Description;
                }
                ClearPreviousCheck.IsChecked = model.ClearPrevious;
                FillScreenCheck.IsChecked = model.FillScreen;
            }
            finally
            {
                _syncing = wasSyncing;
            }
            FillScreenCheck.Visibility = model.FillScreenOffered ? Visibility.Visible : Visibility.Collapsed;
            FillScreenCheck.IsEnabled = model.FillScreenAvailable;

            string v2Summary = SaveCloudText.V2OnlyNote(model.V2OnlyChecked);
            string note = model.Summary;
            string? unavailable = model.Unavailable;
            // Precedence is unavailable, then the saving message, then the problem, then the note;
            // e.g. Saving with a Problem set shows "Saving to your cloud...", and since weFailed
            // excludes saving it is drawn muted.
            string line = unavailable != null ? unavailable :
                saving ? "Saving to your cloud..." :
                model.Problem.Length > 0 ? model.Problem :
                v2Summary;
            bool weFailed = unavailable != null || (!saving && model.Problem.Length > 0);

            SummaryText.Text = note;
            StatusText.Text = line;
            // Hidden when there is nothing to say or once the save is done.
            StatusText.Visibility = line.Length > 0 && !done ? Visibility.Visible : Visibility.Collapsed;
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource(weFailed ? "LossBrush" : "TextMutedBrush");
            SaveButton.Content = done ? "Done" : "Save";
            // In Done the button only closes, so it is enabled whatever CanSave says.
            SaveButton.IsEnabled = done || model.CanSave;
            CancelButton.Visibility = done ? Visibility.Collapsed : Visibility.Visible;
            CancelButton.Content = saving ? "Stop" : "Cancel";

            if (done)
            {
                // A title "Trip" gives "\"Trip\" is in your cloud"; an empty title gives "Kept in
                // your cloud".
                ResultTitle.Text = model.Title.Length > 0
                    ? "\"" + model.Title + "\" is in your cloud"
                    : "Kept in your cloud";
                ResultNote.Text =
                    (_notice.Length > 0 ? _notice + " " : "") +
                    "Anyone you give this link to can open a copy of it.";
                if (LinkBox.Text != model.Link)
                {
                    LinkBox.Text = model.Link;
                }
                string warning = model.Warning;
                WarningText.Text = warning;
                WarningText.Visibility = warning.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                // Renders the code again while the toggle is on so a new link is picked up; ShowQr
                // skips the work when the link is unchanged.
                if (QrToggle.IsChecked == true)
                {
                    ShowQr();
                }
            }
        }

        /// <summary>
        /// The link the current QR image was drawn for.
        /// </summary>
        private string _qrFor = "";

        private void ShowQr()
        {
            string link = _model == null ? "" : _model.Link;
            // An empty link leaves Source null, so that case falls through and is recomputed each
            // call.
            if (link == _qrFor && QrImage.Source != null)
            {
                return;
            }
            _qrFor = link;
            QrImage.Source = link.Length == 0
                ? null
                : ModernCollaborate.CollaborateQr.Render(ModernCollaborate.CollaborateQr.Modules(link), 176);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Caught in the preview phase so the key is marked handled before child controls see
            // it; while saving it stops the save, otherwise it closes with true only in Done.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (_model != null && _model.Phase == SavePhase.Saving)
                {
                    _model.CancelSave();
                }
                else
                {
                    CloseRequested?.Invoke(_model != null && _model.Phase == SavePhase.Done);
                }
            }
        }

        private void OnThemeChanged(object? sender, EventArgs e)
        {
            // The refresh is queued on the control's dispatcher and skipped if the control was
            // disposed before it runs.
            Dispatcher.BeginInvoke(new Action(()=>
            {
                if (!_disposed)
                {
                    RefreshColors();
                }
            }));
        }

        private void RefreshColors()
        {
            // The host answers by reading BackgroundColor and ThemePalette.
            ColorsChanged?.Invoke();
        }

        public event Action? ColorsChanged;

        public ModernPalette ThemePalette
        {
            // Resolved from this control's own resources, so a palette set on them takes effect
            // here.
            get => ModernThemeService.PaletteFor(Resources);
        }

        public System.Drawing.Color BackgroundColor
        {
            get
            {
                // Only red, green and blue are copied; a missing or non-solid BgBrush gives the
                // fixed fallback colour.
                if (ThemePalette["BgBrush"] is System.Windows.Media.SolidColorBrush b)
                {
                    return System.Drawing.Color.FromArgb(b.Color.R, b.Color.G, b.Color.B);
                }
                return System.Drawing.Color.FromArgb(5, 8, 11);
            }
        }

        private void OnFontChanged(object? sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(()=> { if (!_disposed) ApplyFont(); }));
        }

        private void ApplyFont()
        {
            // A missing, non-double or non-positive AppFontScale counts as 1; a scale of 1.25
            // gives 13.75, 17.5 and 35.
            double k = Resources["AppFontScale"] is double n && n > 0 ? n : 1.0;
            Resources["Sc.SmallFont"] = 11.0 * k;
            Resources["Sc.TitleFont"] = 14.0 * k;
            Resources["Sc.RowHeight"] = 28.0 * k;
        }
    }
}
