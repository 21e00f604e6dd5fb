using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>
    /// The formula editor's screen.
    ///
    /// It looks after the screen and the keys only; the checking, saving and deleting happen in the
    /// model.  A button is enabled or not by reading what the model says it may do.
    /// </summary>
    public partial class FormulaEditorView : UserControl, IDisposable
    {
        /// <summary>
        /// The resource key of the warning colour.  It turns with the theme like any other colour in
        /// here.
        /// </summary>
        private const string WarnBrushKey = "FeWarnBrush";

        private FormulaEditorModel _model;
        private bool _refreshing;
        private bool _disposed;
        private string _shownIconCode;
        private string _formatKey;
        private string _graphicsKey;
        private IReadOnlyList<FormulaRecord> _shownExisting;
        private IReadOnlyList<string> _shownFree;
        private PromptKind _shownPrompt;

        public FormulaEditorView()
        {
            InitializeComponent();
            OverlayCard.AttachScrimmed("Prompt", PromptLayer, "Question", null, true, null, null);
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            Loaded += (s, e) =>
            {
                // Unloaded drops both registrations, so a control that is loaded again must
                // register again. Unregistering first keeps a second Loaded from leaving a
                // resource dictionary registered twice.
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                RefreshColors();
                ApplyFont();
            };
            Unloaded += (s, e) =>
            {
                ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources);
            };
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;
            ApplyWarnBrush();
            PreviewKeyDown += OnPreviewKeyDown;

            // While _refreshing is set, the model is writing into the box. Without this guard
            // those writes would be echoed back through SetSource as if the reader had typed them.
            SourceBox.TextChanged += (s, e) => { if (!_refreshing && _model != null) _model.SetSource(SourceBox.Text); };
            SourceBox.SelectionChanged += (s, e) => { if (!_refreshing) RaiseSelectionMoved(); };

            // The mark is laid over the box, and the box moves while it scrolls - so the mark has to
            // be put back again every time, not once when the box settles.
            SourceBox.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((s, e) => UpdateMark()));
            // Resizing rewraps the text, which moves the error's characters.
            SourceBox.SizeChanged += (s, e) => UpdateMark();
            SourceBox.Loaded += (s, e) => UpdateMark();

            DescriptionBox.TextChanged += (s, e) => { if (!_refreshing && _model != null) _model.SetDescription(DescriptionBox.Text); };
            UnitsBox.TextChanged += (s, e) => { if (!_refreshing && _model != null) _model.SetUnits(UnitsBox.Text); };
            FormatCombo.SelectionChanged += (s, e) =>
            {
                var choice = FormatCombo.SelectedItem as FormulaChoice;
                if (!_refreshing && _model != null && choice != null) _model.SetFormat(choice.Internal);
            };
            GraphicsCombo.SelectionChanged += (s, e) =>
            {
                var choice = GraphicsCombo.SelectedItem as FormulaChoice;
                if (!_refreshing && _model != null && choice != null) _model.SetGraphics(choice.Internal);
            };

            LoadCombo.SelectionChanged += (s, e) =>
            {
                var record = LoadCombo.SelectedItem as FormulaRecord;
                if (_refreshing || _model == null || record == null) return;
                _model.ChooseExisting(record.Code);
                Refresh();
            };
            FreeCombo.SelectionChanged += (s, e) =>
            {
                var code = FreeCombo.SelectedItem as string;
                if (_refreshing || _model == null || code == null) return;
                _model.ChooseFree(code);
                Refresh();
            };

            SaveButton.Click += (s, e) => FireAndReport(SaveAsync());
            DeleteButton.Click += (s, e) => { if (_model != null) _model.BeginDelete(); };
            HelpButton.Click += (s, e) => RaiseHelpRequested();
            RetryButton.Click += (s, e) => { if (_model != null) FireAndReport(_model.StartAsync()); };

            PromptKeep.Click += (s, e) => Answer(PromptAnswer.Keep);
            PromptDiscard.Click += (s, e) => Answer(PromptAnswer.Discard);
            // The one primary button serves both kinds of question: it answers Delete to a delete
            // question and Save to any other.
            PromptPrimary.Click += (s, e) => Answer(_model != null && _model.Prompt == PromptKind.Delete
                ? PromptAnswer.Delete : PromptAnswer.Save);

            CheckText.MouseLeftButtonUp += (s, e) => ShowError();

            IconUriFor = code => new Uri("https://static.vendor.example/Filters/Min" + code + ".gif");
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            // The model, theme and font services each keep a reference to this view through their
            // events, so all of them are dropped here.
            if (_model != null) _model.Changed -= OnModelChanged;
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.Unregister(Resources);
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Unregister(Resources);
        }

        /// <summary>The model this view shows - taken as it stands now.</summary>
        public void Attach(FormulaEditorModel model)
        {
            if (model == null) throw new ArgumentNullException("model");
            // The old model is unhooked first, so its changes can no longer redraw this view.
            if (_model != null) _model.Changed -= OnModelChanged;
            _model = model;
            _model.Changed += OnModelChanged;
            // The remembered "already shown" markers are cleared, so the first refresh of a new
            // model fills every list and field, even one equal to what was shown before.
            _shownVersion = -1;
            _shownExisting = null;
            _shownFree = null;
            _formatKey = null;
            _graphicsKey = null;
            Refresh();
        }

        /// <summary>The model this view is showing.</summary>
        public FormulaEditorModel Model { get { return _model; } }

        /// <summary>
        /// Turns a formula code into the address of its icon.  The host may replace it; when it is
        /// <c>null</c> or gives no address, no icon is shown.
        /// </summary>
        public Func<string, Uri> IconUriFor { get; set; }

        /// <summary>What to show when the reader asks for help about what is in hand.</summary>
        public event Action HelpRequested;

        /// <summary>Raised when the selection in the source box moves.</summary>
        public event Action SelectionMoved;

        /// <summary>
        /// What is in the source box, in three parts - before, the selection, after.
        /// </summary>
        public void GetSelectionParts(out string before, out string selection, out string after)
        {
            FormulaTextRules.SplitAtSelection(SourceBox.Text, SourceBox.SelectionStart, SourceBox.SelectionLength, out before, out selection, out after);
        }

        /// <summary>Puts the keyboard focus in the source box.</summary>
        public void FocusSource()
        {
            SourceBox.Focus();
        }

        private void RaiseHelpRequested()
        {
            // The handler is copied first, so a listener removed on another thread between the
            // test and the call cannot leave a null invoked.
            var asked = HelpRequested;
            if (asked != null) asked();
        }

        private void RaiseSelectionMoved()
        {
            var moved = SelectionMoved;
            if (moved != null) moved();
        }

        // -- keeping the screen in step with the model ------------------------

        /// <summary>The model may fire this from any thread, so the refresh is moved onto the dispatcher.</summary>
        private void OnModelChanged()
        {
            if (_disposed) return;
            if (Dispatcher.CheckAccess())
            {
                Refresh();
                return;
            }
            // Work is posted to the UI thread and checks _disposed again, because Dispose can run
            // between the post and its execution.
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) Refresh(); }));
        }

        /// <summary>
        /// What the Save button and Ctrl+S do: save, unless one of the editor's questions is up.
        /// </summary>
        public async Task SaveAsync()
        {
            // No save starts while a question is up, so a save cannot run underneath an unanswered
            // question.
            if (_model == null || _model.Prompt != PromptKind.None) return;
            await _model.SaveAsync();
        }

        /// <summary>Carries an answer out and lets the screen find out what happened from the model's change.</summary>
        private async void Answer(PromptAnswer answer)
        {
            if (_model == null) return;
            try { await _model.AnswerPromptAsync(answer); }
            catch (Exception caught)
            {
                Action<string> log = _model.Log;
                if (log != null) log("FormulaEditorV2 - answering a question failed: " + caught.GetType().Name);
            }
        }

        private async void FireAndReport(Task task)
        {
            try { await task; }
            catch (Exception caught)
            {
                if (_model != null && _model.Log != null) _model.Log("FormulaEditorV2 - " + caught.GetType().Name + ": " + caught.Message);
            }
        }

        // -- showing the model ------------------------------------------------

        private void Refresh()
        {
            if (_model == null || _disposed) return;
            // The previous value is put back rather than cleared, so a Refresh reached from inside
            // another one leaves the outer one still guarded when it returns.
            bool was = _refreshing;
            _refreshing = true;
            try { RefreshAll(); }
            finally { _refreshing = was; }
            // This runs after the guard is lifted because it draws from the box's settled text and
            // layout, not from the fields being written.
            UpdateMark();
        }

        /// <summary>Brings every part of the screen in line with the model.</summary>
        private void RefreshAll()
        {
            var state = _model.State;
            bool ready = state == EditorState.Ready;
            WaitLayer.Visibility = ready ? Visibility.Collapsed : Visibility.Visible;
            if (state == EditorState.Loading)
            {
                WaitTitle.Text = "Loading your formulas…";
                WaitMessage.Text = "";
                RetryButton.Visibility = Visibility.Collapsed;
            }
            else if (state == EditorState.LoadFailed)
            {
                WaitTitle.Text = "Your formulas could not be loaded";
                WaitMessage.Text = _model.LoadError + " Editing stays off until they have come, so that a save "
                    + "cannot replace a formula you have not seen.";
                RetryButton.Visibility = Visibility.Visible;
            }

            bool canEdit = _model.CanEdit;
            // The whole editing layer goes inert while a question is up, so only the question's
            // buttons take clicks.
            MainLayer.IsEnabled = ready && _model.Prompt == PromptKind.None;
            // Read-only, unlike disabled, still lets the reader select and copy text that cannot
            // be changed.
            SourceBox.IsReadOnly = DescriptionBox.IsReadOnly = UnitsBox.IsReadOnly = !canEdit;
            FormatCombo.IsEnabled = GraphicsCombo.IsEnabled = canEdit;

            FillPickers();
            FillFields();
            FillChoices(FormatCombo, _model.FormatChoices, _model.Format, ref _formatKey);
            FillChoices(GraphicsCombo, _model.GraphicsChoices, _model.Graphics, ref _graphicsKey);
            FillStatus();
            FillFooter();
            FillPrompt();
        }

        private void FillPickers()
        {
            // The list is rebuilt only when the model hands over a different list instance. A
            // plain refresh then leaves the items, and any open drop-down, alone.
            if (!ReferenceEquals(_model.Existing, _shownExisting))
            {
                _shownExisting = _model.Existing;
                LoadCombo.Items.Clear();
                foreach (var record in _model.Existing) LoadCombo.Items.Add(record);
            }
            FormulaRecord current = _model.TargetExists
                ? _model.Existing.FirstOrDefault(r => r.Code == _model.Target) : null;
            LoadCombo.SelectedItem = current;
            LoadHint.Visibility = current == null ? Visibility.Visible : Visibility.Collapsed;
            LoadHint.Text = _model.Existing.Count == 0 ? "You have no saved formulas yet" : "Open one of your formulas";
            LoadCombo.IsEnabled = _model.CanChoose && _model.Existing.Count > 0;

            if (!ReferenceEquals(_model.FreeCodes, _shownFree))
            {
                _shownFree = _model.FreeCodes;
                FreeCombo.Items.Clear();
                foreach (var code in _model.FreeCodes) FreeCombo.Items.Add(code);
            }
            // The free picker shows the target only while it is an unsaved code still offered in
            // the free list. Otherwise it falls back to its hint.
            string freeCurrent = !_model.TargetExists && _model.Target != null && _model.FreeCodes.Contains(_model.Target)
                ? _model.Target : null;
            FreeCombo.SelectedItem = freeCurrent;
            FreeHint.Visibility = freeCurrent == null ? Visibility.Visible : Visibility.Collapsed;
            FreeHint.Text = _model.FreeCodes.Count == 0 ? "All 100 in use" : "Free code";
            FreeCombo.IsEnabled = _model.CanChoose && _model.FreeCodes.Count > 0;
        }

        private int _shownVersion = -1;

        private void FillFields()
        {
            // The boxes are overwritten only when the model raises FieldsVersion. Any other
            // refresh keeps the caret, selection and anything typed since.
            if (_model.FieldsVersion == _shownVersion) return;
            _shownVersion = _model.FieldsVersion;
            SourceBox.Text = _model.Source;
            DescriptionBox.Text = _model.Description;
            UnitsBox.Text = _model.Units;
            // After a load the caret and the scroll both start at the top of the new text.
            SourceBox.CaretIndex = 0;
            SourceBox.ScrollToHome();

            // The undo history belongs to the old words, and a load is not a typed word - so it is
            // forgotten.
            foreach (var box in new[] { SourceBox, DescriptionBox, UnitsBox })
            {
                // Turning undo off and back on empties each box's undo stack, so Ctrl+Z cannot
                // bring back words from before the load.
                box.IsUndoEnabled = false;
                box.IsUndoEnabled = true;
            }

            // Whoever watches the selection hears of the new words once the box has settled.
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) RaiseSelectionMoved(); }), DispatcherPriority.Background);
        }

        private static void FillChoices(ComboBox combo, IReadOnlyList<FormulaChoice> choices, string current, ref string key)
        {
            // The key is the choices' internal names joined with '|'; for choices A and B it is
            // "A|B". The combo is refilled only when that key changes, not on every refresh.
            string keyNow = string.Join("|", choices.Select(c => c.Internal));
            if (keyNow != key)
            {
                key = keyNow;
                combo.Items.Clear();
                foreach (var choice in choices) combo.Items.Add(choice);
            }
            combo.SelectedItem = FormulaChoices.Find(choices, current);
        }

        private void FillStatus()
        {
            var check = _model.Check;
            CheckText.Text = _model.State == EditorState.Ready
                ? FormulaEditorText.CheckLine(check, _model.CheckTopList, _model.CheckMessage) : "";
            // A resource reference, unlike a fixed brush, keeps following the theme when the
            // colours are swapped later.
            CheckText.SetResourceReference(TextBlock.ForegroundProperty,
                check == CheckState.NoAnswer ? WarnBrushKey
                : check == CheckState.Invalid ? "LossBrush"
                : check == CheckState.Valid ? "GainBrush"
                : (object)"TextMutedBrush");
            bool here = check == CheckState.Invalid && _model.ErrorMark != null;
            CheckText.Cursor = here ? Cursors.Hand : null;
            CheckText.ToolTip = here ? "Show where" : null;
        }

        private void FillFooter()
        {
            string code = _model.Target ?? "";
            CodeText.Text = code;
            var standing = _model.Standing;
            StandingChip.Visibility = code.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            StandingText.Text = FormulaEditorText.StandingWord(standing);
            string tone = standing == FormulaStanding.Saved ? "GainBrush"
                : standing == FormulaStanding.Deleted ? "LossBrush"
                : standing == FormulaStanding.Edited ? WarnBrushKey
                : "AccentBrush";
            StandingChip.SetResourceReference(Border.BorderBrushProperty, tone);
            StandingText.SetResourceReference(TextBlock.ForegroundProperty, tone);

            // The icon is reloaded only when the code changes, not on every refresh.
            if (code != _shownIconCode) ShowIcon(code);

            NoticeText.Text = FormulaEditorText.NoticeLine(_model.Notice, code, _model.NoticeError);
            NoticeText.SetResourceReference(TextBlock.ForegroundProperty,
                _model.Notice == NoticeKind.SaveFailed || _model.Notice == NoticeKind.DeleteFailed
                    ? "LossBrush" : (object)"TextMutedBrush");

            SaveButton.IsEnabled = _model.CanSave;
            DeleteButton.IsEnabled = _model.CanDelete;
        }

        /// <summary>
        /// The code's icon, and no other picture - if it does not load the place stays blank.
        /// </summary>
        private void ShowIcon(string code)
        {
            _shownIconCode = code;
            CodeIcon.Source = null;
            CodeIcon.Visibility = Visibility.Collapsed;
            var resolver = IconUriFor;
            Uri uri = null;
            try { uri = code.Length == 0 || resolver == null ? null : resolver(code); }
            catch (Exception) { /* a resolver that cannot say must not throw in a screen */ }
            if (uri == null) return;
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = uri;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.DownloadFailed += (s, e) =>
                {
                    // A download that fails after the reader has moved to another code is ignored,
                    // so it cannot blank the newer code's icon.
                    if (_shownIconCode != code) return;
                    CodeIcon.Source = null;
                    CodeIcon.Visibility = Visibility.Collapsed;
                };
                CodeIcon.Source = image;
                CodeIcon.Visibility = Visibility.Visible;
            }
            catch (Exception)
            {
                CodeIcon.Source = null;
                CodeIcon.Visibility = Visibility.Collapsed;
            }
        }

        // -- the mark ---------------------------------------------------------

        /// <summary>
        /// Draws the error mark over the source box: a bar where the error starts and, while the
        /// span sits on one line, a wavy line under it.  Nothing is drawn once the box's words differ
        /// from the model's.
        /// </summary>
        private void UpdateMark()
        {
            MarkLayer.Children.Clear();
            if (_model == null || _disposed) return;
            var span = _model.ErrorMark;
            // The span's offsets refer to the model's text. Once the box holds something else they
            // would point at the wrong characters, so nothing is drawn.
            if (span == null || SourceBox.Text != _model.Source || !SourceBox.IsLoaded) return;
            var brush = TryFindResource("LossBrush") as Brush;
            if (brush == null) return;
            try
            {
                // Forcing layout makes the character rectangles below reflect the current text,
                // size and scroll position.
                SourceBox.UpdateLayout();
                var rect = SourceBox.GetRectFromCharacterIndex(span.Value.Start);
                // A character that has not been laid out gives an empty or non-finite rectangle.
                // Drawing stops there rather than placing a shape at an invalid position.
                if (rect.IsEmpty || double.IsInfinity(rect.Top) || double.IsNaN(rect.Top)) return;
                var upright = new Rectangle
                {
                    Width = 2,
                    Height = Math.Max(2, rect.Height),
                    Fill = brush,
                    RadiusX = 1,
                    RadiusY = 1
                };
                // Moving the bar 1 px left centres its 2 px width on the character's edge.
                Canvas.SetLeft(upright, rect.Left - 1);
                Canvas.SetTop(upright, rect.Top);
                MarkLayer.Children.Add(upright);

                if (span.Value.Length > 0)
                {
                    var end = SourceBox.GetRectFromCharacterIndex(span.Value.Start + span.Value.Length);
                    // The wavy line is drawn only when both ends sit on the same line (tops within
                    // 1 px) and the end lies more than 1 px right of the start. A span that wraps
                    // gets the bar alone.
                    if (!end.IsEmpty && Math.Abs(end.Top - rect.Top) < 1 && end.Left > rect.Left + 1)
                    {
                        var squiggle = new PointCollection();
                        double baseline = rect.Bottom - 2.5;
                        bool up = false;
                        // The points step 3 px and alternate 1.5 px above and below a baseline 2.5
                        // px over the line's bottom. For a 12 px span the points fall at x = 0, 3,
                        // 6 and 9, then the last point lands on the end at the baseline.
                        for (double x = rect.Left; x < end.Left; x += 3)
                        {
                            squiggle.Add(new Point(x, up ? baseline - 1.5 : baseline + 1.5));
                            up = !up;
                        }
                        squiggle.Add(new Point(end.Left, baseline));
                        MarkLayer.Children.Add(new Polyline
                        {
                            Points = squiggle,
                            Stroke = brush,
                            StrokeThickness = 1.2,
                            StrokeLineJoin = PenLineJoin.Round
                        });
                    }
                }
            }
            catch (Exception) { MarkLayer.Children.Clear(); }
        }

        /// <summary>
        /// Selects the error in the source box and scrolls to it.  Reached by clicking the check line.
        /// </summary>
        public void ShowError()
        {
            if (_model == null) return;
            var span = _model.ErrorMark;
            // Selecting by offsets only makes sense while the box still holds the text the error
            // was found in.
            if (span == null || SourceBox.Text != _model.Source) return;
            SourceBox.Focus();
            SourceBox.Select(span.Value.Start, span.Value.Length);
            // The index is clamped into the text, because an error at the very end points one past
            // the last character. For empty text, Max(0, -1) gives line 0.
            SourceBox.ScrollToLine(SourceBox.GetLineIndexFromCharacterIndex(
                Math.Min(span.Value.Start, Math.Max(0, SourceBox.Text.Length - 1))));
        }

        // -- the questions the editor hangs over itself -----------------------

        /// <summary>TRUE while one of the editor's own questions is being asked.</summary>
        public bool PromptIsUp { get { return PromptLayer.Visibility == Visibility.Visible; } }

        /// <summary>The title of that question - the words a driver reads.</summary>
        public string PromptText { get { return PromptTitle.Text; } }

        private void FillPrompt()
        {
            PromptKind kind = _model.Prompt;
            if (kind == PromptKind.None)
            {
                if (PromptLayer.Visibility == Visibility.Visible)
                {
                    PromptLayer.Visibility = Visibility.Collapsed;
                    _shownPrompt = PromptKind.None;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // Focus goes back to the source only if it can be edited and no new
                        // question has gone up before this runs.
                        if (!_disposed && _model.CanEdit && !PromptIsUp) SourceBox.Focus();
                    }), DispatcherPriority.Input);
                }
                return;
            }
            string target = _model.Target;
            PromptTitle.Text = FormulaEditorText.PromptTitle(kind, target);
            PromptMessage.Text = FormulaEditorText.PromptBody(kind, _model.Draft().Title, _model.PromptCode);
            if (kind == PromptKind.Delete)
            {
                PromptKeep.Content = "Cancel";
                PromptDiscard.Visibility = Visibility.Collapsed;
                PromptPrimary.Content = "Delete";
                PromptPrimary.Visibility = Visibility.Visible;
                PromptPrimary.Style = (Style)FindResource("Op.DangerButton");
            }
            else
            {
                PromptKeep.Content = "Keep editing";
                PromptDiscard.Content = FormulaEditorText.DiscardWord(kind);
                PromptDiscard.Visibility = Visibility.Visible;
                PromptPrimary.Content = FormulaEditorText.SaveAnd(kind, _model.PromptCode);
                PromptPrimary.Visibility = _model.CanSave ? Visibility.Visible : Visibility.Collapsed;
                PromptPrimary.Style = (Style)FindResource("Mc.PrimaryButton");
            }
            PromptLayer.Visibility = Visibility.Visible;

            // Asked for once, when the question first goes up - so the reader's focus is left where
            // the reader put it while the answer is reached from the keys.
            if (_shownPrompt != kind)
            {
                _shownPrompt = kind;
                Dispatcher.BeginInvoke(new Action(() => { if (!_disposed && PromptIsUp) PromptKeep.Focus(); }), DispatcherPriority.Input);
            }
        }

        private void PromptScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the dimmed backdrop counts as Keep, the answer that changes nothing.
            Answer(PromptAnswer.Keep);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (PromptIsUp)
                {
                    e.Handled = true;
                    // Escape also answers Keep. With no question up, it is left unhandled for
                    // others.
                    Answer(PromptAnswer.Keep);
                }
                return;
            }
            // The modifiers must be exactly Control, so Ctrl+Shift+S and other combinations pass
            // through.
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                e.Handled = true;
                if (_model != null && _model.CanSave) FireAndReport(SaveAsync());
                return;
            }
            if (e.Key == Key.F1)
            {
                e.Handled = true;
                RaiseHelpRequested();
            }
        }

        // -- theme and font ---------------------------------------------------

        private void OnFontChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) ApplyFont(); }));
        }

        private void ApplyFont()
        {
            object scaleObj = Resources["AppFontScale"];
            // A missing, non-double or non-positive scale counts as 1. At 1.25 the sizes become
            // 13.75, 16.25 and 18.75.
            double scale = scaleObj is double && (double)scaleObj > 0 ? (double)scaleObj : 1.0;
            Resources["Op.SmallFont"] = 11.0 * scale;

            // The text the reader came here to edit is read at arm's length as much as at a glance,
            // so it is the larger of the screen's faces - and it goes with the screen's own scale,
            // so it turns as everything else does.
            Resources["Fe.FontSource"] = 13.0 * scale;
            Resources["Fe.FontCode"] = 15.0 * scale;
            // Character positions shift with the font size, so the mark is placed again.
            UpdateMark();
        }

        private void OnThemeChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) RefreshColors(); }));
        }

        private void RefreshColors()
        {
            ApplyWarnBrush();
            UpdateMark();
            var changed = ColorsChanged;
            if (changed != null) changed();
        }

        /// <summary>
        /// The amber warning colour, chosen for the mode it is being drawn over.
        /// </summary>
        public static Color WarningColor(bool light)
        {
            return light ? Color.FromRgb(0xB4, 0x6B, 0x00) : Color.FromRgb(0xF5, 0xB9, 0x3A);
        }

        private void ApplyWarnBrush()
        {
            var brush = new SolidColorBrush(WarningColor(ThemePalette.IsLight));
            // Freezing makes the brush immutable and shareable.
            brush.Freeze();
            Resources[WarnBrushKey] = brush;
        }

        /// <summary>The colours the control is showing - the host colours its own edges from these.</summary>
        public ModernPalette ThemePalette { get { return ModernThemeService.PaletteFor(Resources); } }

        /// <summary>Raised after the control's colours have been refreshed.</summary>
        public event Action ColorsChanged;

        /// <summary>The main background colour, for the host's GDI strips.</summary>
        public System.Drawing.Color BackgroundColor
        {
            get
            {
                var brush = ThemePalette["BgBrush"] as SolidColorBrush;
                // Alpha is dropped because the GDI strips are drawn opaque. Without a solid
                // BgBrush, the fixed dark colour is used.
                return brush != null ? System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B)
                    : System.Drawing.Color.FromArgb(5, 8, 11);
            }
        }
    }
}
