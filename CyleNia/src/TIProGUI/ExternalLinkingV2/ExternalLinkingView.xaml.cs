using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ExternalLinkingV2
{
    // ────────────────────────────────────────────────────────────────────────────
    //  External Linking — V2 panel.
    // ────────────────────────────────────────────────────────────────────────────
    public partial class ExternalLinkingView : ThemedView
    {
        /// <summary>The panel width, before the text scale, below which the send method column is hidden.</summary>
        public const double MethodColumnWidth = 640;

        /// <summary>
        /// Null until Attach and again after Detach or Dispose; every handler checks it before
        /// using the model.
        /// </summary>
        private ExternalLinkingModel _model;

        /// <summary>
        /// One timer serves every toast; ShowToast restarts it, so a newer notice gets its full
        /// time instead of the rest of the old one's.
        /// </summary>
        private readonly DispatcherTimer _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // The text scale ApplyFont sized the columns with, so ArrangeColumns can compare
        // the panel's width against them after a SizeChanged.
        private double _scale = 1;

        public ExternalLinkingView()
        {
            InitializeComponent();
            // The prompt layer is wired up as a scrimmed card before any handler can open it.
            OverlayCard.AttachScrimmed("Prompt", PromptLayer, "Question", null, true, null, null);
            RegisterTokens();

            TitleText.Text = "External Linking";
            IntroText.Text = "Every symbol you click in a CyleNia window is sent to the windows below, so a program such as your broker's platform shows the same stock.";
            EmptyTitle.Text = "No links yet";
            EmptyBody.Text = "Add a link, then drag the crosshair onto the window of the program you want to follow your clicks, and choose the program it is.";
            SurfingBox.Content = "Also send the symbols Idea Surfing™ visits";
            SurfingHint.Text = "When Idea Surfing is running it moves through your windows on its own. With this on, each symbol it visits goes to the links too; with it off, only the symbols you click do.";

            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); ToastBorder.Visibility = Visibility.Collapsed; };
            ListArea.SizeChanged += (s, e) => ArrangeColumns();
            PreviewKeyDown += OnPreviewKeyDown;

            // Selection flows from the grid to the model only while _syncing is false, so FillGrid
            // and ApplyState writing the grid's selection do not echo back into the model.
            LinkGrid.SelectionChanged += (s, e) =>
            {
                if (_syncing || _model == null) return;
                _model.SetSelection(LinkGrid.SelectedItems.OfType<ExternalLinkRow>().Select(r => r.Link));
            };
            LinkGrid.MouseDoubleClick += (s, e) =>
            {
                // A double-click on a header or scrollbar must not open the editor, so only clicks
                // that land inside a row count.
                if (_model != null && _model.CanEdit && IsOnRow(e.OriginalSource as DependencyObject)) _model.RequestEdit();
            };
            LinkGrid.PreviewKeyDown += (s, e) =>
            {
                if (_model == null) return;
                // Return, Delete, Space and Insert are taken in preview so the DataGrid's own
                // handling (Return moving to the next row) never runs.
                if (e.Key == Key.Return) { e.Handled = true; _model.RequestEdit(); }
                else if (e.Key == Key.Delete) { e.Handled = true; AskDelete(); }
                else if (e.Key == Key.Space) { e.Handled = true; _model.Toggle(); }
                else if (e.Key == Key.Insert) { e.Handled = true; _model.RequestAdd(); }
            };

            AddButton.Click += (s, e) => { if (_model != null) _model.RequestAdd(); };
            EmptyAdd.Click += (s, e) => { if (_model != null) _model.RequestAdd(); };
            EditButton.Click += (s, e) => { if (_model != null) _model.RequestEdit(); };
            DeleteButton.Click += (s, e) => AskDelete();
            OnButton.Click += (s, e) => { if (_model != null) _model.Enable(); };
            OffButton.Click += (s, e) => { if (_model != null) _model.Disable(); };
            CloseButton.Click += (s, e) => CloseRequested?.Invoke();
            // ApplyState sets IsChecked under _syncing; the guard keeps that from being read back
            // as a user change.
            SurfingBox.Click += (s, e) => { if (_model != null && !_syncing) _model.Surfing = SurfingBox.IsChecked == true; };

            PromptCancel.Click += (s, e) => ClosePrompt();
            // Clear the prompt before performing: a confirmed action may open the sheet,
            // or a toast, and neither should land behind a card that closes a beat later.
            PromptPrimary.Click += (s, e) => { var action = _promptAction; ClosePrompt(); if (action != null) action(); };

            // Skipped when a prompt is already up, so its focused button keeps the keyboard.
            Loaded += (s, e) =>
            {
                // The hosted page may not have the keyboard yet when Loaded fires, so the
                // focus is given at Input priority.
                Dispatcher.BeginInvoke(new Action(() => { if (!IsDisposed && !PromptIsUp) FocusList(); }),
                    DispatcherPriority.Input);
            };
        }

        /// <summary>Gives the keyboard to the list, or to the Add button when there are no links.</summary>
        private void FocusList()
        {
            if (_model != null && _model.HasLinks) LinkGrid.Focus(); else AddButton.Focus();
        }

        /// <summary>True when the source of a mouse event is one of the DataGrid's rows.</summary>
        private static bool IsOnRow(DependencyObject source)
        {
            // Content elements such as Run are not Visuals and have no visual parent, so the walk
            // switches to the logical tree for them.
            for (var d = source; d != null; d = (d as Visual) != null ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (d is DataGridRow) return true;
                // Stops at the header or a scrollbar, since neither sits inside a row and the walk
                // upward would otherwise reach the grid.
                if (d is DataGridColumnHeader || d is System.Windows.Controls.Primitives.ScrollBar) return false;
            }
            return false;
        }

        private bool _syncing;

        // ── public API ─────────────────────────────────────────────────────────────

        /// <summary>Raised when the panel should be taken down (close button or Esc).</summary>
        public event Action CloseRequested;

        public ExternalLinkingModel Model { get { return _model; } }

        /// <summary>Connects the panel to a model, dropping any earlier one.</summary>
        public void Attach(ExternalLinkingModel model)
        {
            if (model == null) throw new ArgumentNullException("model");
            // Attaching the same model again is a no-op, so its handlers are never subscribed
            // twice.
            if (ReferenceEquals(model, _model)) return;
            // Unhooking the earlier model first keeps its events from updating this panel after
            // the swap.
            Detach();
            _model = model;
            _model.Changed += OnModelChanged;
            _model.RowsChanged += OnRowsChanged;
            _model.Notice += OnNotice;
            _model.CouldNotEnable += OnCouldNotEnable;
            // Rows are filled before ApplyState so SyncSelection sees the new items.
            FillGrid();
            ApplyState();
        }

        private void Detach()
        {
            if (_model == null) return;
            _model.Changed -= OnModelChanged;
            _model.RowsChanged -= OnRowsChanged;
            _model.Notice -= OnNotice;
            _model.CouldNotEnable -= OnCouldNotEnable;
            _model = null;
        }

        public override void Dispose()
        {
            if (IsDisposed) return;
            // The timer is stopped so a pending Tick does not touch a disposed view.
            _toastTimer.Stop();
            Detach();
            base.Dispose();
        }

        // ── model events ───────────────────────────────────────────────────────────

        private void OnModelChanged()
        {
            if (!IsDisposed) ApplyState();
        }

        private void OnRowsChanged()
        {
            if (!IsDisposed) FillGrid();
        }

        private void OnNotice(string text, bool problem)
        {
            ShowToast(text, problem);
        }

        private void OnCouldNotEnable(string title, string message)
        {
            ShowPrompt(title, message, "OK", null, showCancel: false, danger: false);
        }

        // ── toast ──────────────────────────────────────────────────────────────────

        /// <summary>Shows a short notice at the bottom of the panel; it hides itself after
        /// a few seconds, a problem after a few more.</summary>
        public void ShowToast(string text, bool problem = false)
        {
            if (string.IsNullOrEmpty(text) || IsDisposed) return;
            ToastText.Text = text;
            // Resource keys rather than raw colours, so a theme switch recolours
            // a toast that is still on screen.
            ToastBorder.BorderBrush = (Brush)FindResource(problem ? "LossBrush" : "LineHoverBrush");
            ToastBorder.Visibility = Visibility.Visible;
            // Problems stay up 8 seconds, plain notices 4.
            _toastTimer.Interval = TimeSpan.FromSeconds(problem ? 8 : 4);
            // Stop then Start resets the countdown when a toast replaces one that is still
            // showing.
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        // ── the grid ───────────────────────────────────────────────────────────────

        private void FillGrid()
        {
            // The earlier flag is saved and restored rather than cleared, so a call nested inside
            // ApplyState leaves the outer guard in place.
            var wasSyncing = _syncing;
            _syncing = true;
            try
            {
                // Nulling first makes the grid rebuild even if the model hands back the same rows;
                // the ToList snapshot keeps later model edits out of the grid until RowsChanged.
                LinkGrid.ItemsSource = null;
                LinkGrid.ItemsSource = _model == null ? null : _model.Rows.ToList();
                if (_model != null)
                    foreach (var row in LinkGrid.Items.OfType<ExternalLinkRow>())
                        if (_model.Selection.Any(s => ReferenceEquals(s, row.Link))) LinkGrid.SelectedItems.Add(row);
            }
            finally { _syncing = wasSyncing; }
        }

        private void ApplyState()
        {
            if (_model == null) return;
            var wasSyncing = _syncing;
            _syncing = true;
            try
            {
                var hasLinks = _model.HasLinks;
                LinkGrid.Visibility = hasLinks ? Visibility.Visible : Visibility.Collapsed;
                EmptyPanel.Visibility = hasLinks ? Visibility.Collapsed : Visibility.Visible;
                EditButton.IsEnabled = _model.CanEdit;
                DeleteButton.IsEnabled = _model.CanDelete;
                OnButton.IsEnabled = _model.CanEnable;
                OffButton.IsEnabled = _model.CanDisable;
                SurfingBox.IsChecked = _model.Surfing;
                SyncSelection();
            }
            finally { _syncing = wasSyncing; }
        }

        /// <summary>Hides the send method column when the panel is too narrow for it.</summary>
        private void ArrangeColumns()
        {
            // Compared against the scaled width, so at scale 1.5 the column needs 960 px of list
            // area.
            ColumnMethod.Visibility = ListArea.ActualWidth >= MethodColumnWidth * _scale
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Test seam: the one way to see whether the send method column is on.</summary>
        public bool MethodColumnShown { get { return ColumnMethod.Visibility == Visibility.Visible; } }

        /// <summary>Test seam: the rows as the grid is showing them.</summary>
        public IReadOnlyList<ExternalLinkRow> ShownRows { get { return LinkGrid.Items.OfType<ExternalLinkRow>().ToList(); } }

        /// <summary>Test seam: chooses rows the way a click and ctrl-clicks would.</summary>
        public void ChooseRows(params ExternalLinkRow[] rows)
        {
            LinkGrid.SelectedItems.Clear();
            foreach (var r in rows) LinkGrid.SelectedItems.Add(r);
        }

        /// <summary>Test seam: whether the empty page is showing rather than the table.</summary>
        public bool EmptyPageShown { get { return EmptyPanel.Visibility == Visibility.Visible; } }
        /// <summary>
        /// Test seam: whether the prompt card is showing.
        /// </summary>
        public bool PromptIsUp { get { return PromptLayer.Visibility == Visibility.Visible; } }

        /// <summary>Test seam: the title of the card that is up, if any.</summary>
        public string PromptTitleText { get { return PromptTitle.Text; } }

        private void SyncSelection()
        {
            // Rows are matched to the model's selection by link reference, not by value.
            var wanted = LinkGrid.Items.OfType<ExternalLinkRow>().Where(r => _model.Selection.Any(s => ReferenceEquals(s, r.Link))).ToList();
            var already = LinkGrid.SelectedItems.Cast<object>().ToList();
            // Leaves the selection alone when it already matches, which avoids clearing it and
            // scrolling the grid on every model change.
            if (wanted.Count == already.Count && wanted.All(w => already.Contains(w))) return;
            LinkGrid.SelectedItems.Clear();
            foreach (var r in wanted) LinkGrid.SelectedItems.Add(r);
            // Only a single selected row is scrolled into view.
            if (wanted.Count == 1) LinkGrid.ScrollIntoView(wanted[0]);
        }

        // ── prompt card ──────────────────────────────────────────────────────────
        // A card sheet over this page.

        private Action _promptAction;

        /// <summary>The card shared by the confirmation and the could-not-enable alert.
        /// Focuses Cancel (or the only button) when it opens and locks the main layer beneath it.</summary>
        private void ShowPrompt(string title, string message, string primary, Action onPrimary,
                                bool showCancel = true, bool danger = true)
        {
            // A null action makes the primary button only close the card, as the could-not-enable
            // alert does.
            _promptAction = onPrimary;
            PromptTitle.Text = title;
            PromptMessage.Text = message;
            PromptPrimary.Content = primary;
            PromptPrimary.Style = (Style)FindResource(danger ? "El.DangerButton" : "Mc.PrimaryButton");
            PromptCancel.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
            PromptLayer.Visibility = Visibility.Visible;
            // Disabling the main layer keeps clicks and keys from the buttons and grid behind the
            // card.
            MainLayer.IsEnabled = false;
            // Focus is deferred until the card is visible and laid out; a hidden button cannot
            // take it.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (showCancel) PromptCancel.Focus();
                else PromptPrimary.Focus();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>Drops the card, releasing the main layer, and gives focus back to the list.</summary>
        private void ClosePrompt()
        {
            // Cleared here so a scrim click or Esc can never run an action left from an earlier
            // card.
            _promptAction = null;
            PromptLayer.Visibility = Visibility.Collapsed;
            MainLayer.IsEnabled = true;
            Dispatcher.BeginInvoke(new Action(() => { if (!IsDisposed) FocusList(); }),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        private void PromptScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click outside the card is the same as Cancel.
            ClosePrompt();
        }

        public void AskDelete()
        {
            // Does nothing with no model or nothing deletable, so the Delete key is safe on an
            // empty selection.
            if (_model == null || !_model.CanDelete) return;
            var n = _model.Selection.Count;
            ShowPrompt(ExternalLinkText.DeleteTitle(n), ExternalLinkText.DeleteMessage(n), "Delete", () => _model.Delete());
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape) return;
            // Esc is always handled, so it never reaches the host; with a card up it only closes
            // the card.
            e.Handled = true;
            if (PromptIsUp) ClosePrompt();
            else if (CloseRequested != null) CloseRequested();
        }

        // ── font ───────────────────────────────────────────────────────────────────
        // Font sizes pass through this page's resources.

        protected override void ApplyFont(double scale)
        {
            Resources["El.SmallFont"] = 11 * scale;
            Resources["El.TitleFont"] = 15 * scale;
            // The row height comes from the alert list's spacing, so the table keeps pace
            // when the user zooms the text.
            Resources["El.RowHeight"] = Math.Round(AlertLineSpacings.RowHeight(AlertLineSpacing.Normal) * scale);
            // Columns scale in step with the text; ArrangeColumns follows the window width and the scale.
            _scale = scale;
            ColumnWindow.MinWidth = Math.Round(160 * scale);
            ColumnRule.Width = Math.Round(190 * scale);
            ColumnMethod.Width = Math.Round(90 * scale);
            ColumnStatus.Width = Math.Round(150 * scale);
            ArrangeColumns();
        }
    }
}
