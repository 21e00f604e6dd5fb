/*
 * Hosts a list of cloud items with search, type filter, sorting, an import-link box, a detail
 * pane, a toast and a confirmation prompt, all kept in step with a CloudModel. User input is
 * forwarded to model methods, and the model's Changed, ListChanged, Notice and Finished events
 * flow back into FillGrid, ApplyState, the toast and CloseRequested. The _syncing flag is raised
 * whenever the view writes model values into controls, so the resulting change events are not sent
 * back to the model. Most input is ignored until Attach supplies a model. Layout thresholds and
 * column widths follow the font scale that ApplyFont reads from the resources.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernCollaborate;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.LoadFromCloudV2
{
    public partial class LoadFromCloudV2View : UserControl, IDisposable
    {
        /// <summary>
        /// Raised with false for Cancel or Escape, and with the model's accepted flag when the
        /// model reports Finished.
        /// </summary>
        public event Action<bool> CloseRequested;

        /// <summary>
        /// These widths are in unscaled units and are multiplied by _scale before comparison; at
        /// scale 1.25 the side-by-side layout needs 875 pixels.
        /// </summary>
        public const double SideBySideWidth = 700;
        public const double WindowsColumnWidth = 630;
        public const double TypeColumnWidth = 550;

        /// <summary>
        /// Stays null until Attach, and becomes null again after Detach; every handler checks for
        /// null before using it.
        /// </summary>
        private CloudModel _model;
        /// <summary>
        /// True while the view copies model state into controls, so TextChanged, SelectionChanged
        /// and Checked handlers skip writing those same values back into the model.
        /// </summary>
        private bool _syncing;
        private bool _disposed;
        /// <summary>
        /// Runs when the prompt's primary button is pressed; ClosePrompt clears it.
        /// </summary>
        private Action _promptAction;
        /// <summary>
        /// One-shot timer that hides the toast; ShowToast resets its interval to 4 or 8 seconds for
        /// each message.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _toastTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Font scale taken from ApplyFont; it multiplies the layout thresholds and the detail pane
        /// sizes.
        /// </summary>
        private double _scale = 1.0;

        public LoadFromCloudV2View()
        {
            InitializeComponent();
            ModernCard.OverlayCard.AttachScrimmed("Prompt", PromptLayer, "Question", null, true, null, null);

            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            // Unloaded drops the theme and font registrations, so each load registers them again
            // and then reapplies colors and font.
            Loaded += (s, e) => {
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                RefreshColors();
                ApplyFont();
                
                // Deferred to Input priority so focus is set after layout has run; it is skipped
                // if the control was disposed or a prompt is showing.
                Dispatcher.BeginInvoke(new Action(() => { if (!_disposed && !PromptIsUp) SearchBox.Focus(); }), System.Windows.Threading.DispatcherPriority.Input);
            };
            Unloaded += (s, e) => { ModernThemeService.Unregister(Resources); ModernFontService.Unregister(Resources); };
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;

            // Stopping inside Tick makes the timer fire once per toast.
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); ToastBorder.Visibility = Visibility.Collapsed; };
            SizeChanged += (s, e) => ArrangeForSize();
            PreviewKeyDown += OnPreviewKeyDown;

            SearchBox.TextChanged += (s, e) => {
                SearchClear.Visibility = SearchBox.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                if (!_syncing && _model != null) _model.Search(SearchBox.Text);
            };
            SearchClear.Click += (s, e) => { SearchBox.Clear(); SearchBox.Focus(); };
            // Return loads directly only when the model can load and the import box holds text.
            // Otherwise Return or Down moves focus into the grid if it has rows, so Return with an
            // empty import box selects a row instead of loading.
            SearchBox.PreviewKeyDown += (s, e) => {
                if (e.Key == Key.Return && _model != null && _model.CanLoad && !string.IsNullOrWhiteSpace(_model.ImportText))
                {
                    e.Handled = true;
                    _model.Load();
                }
                else if (e.Key == Key.Down || e.Key == Key.Return)
                {
                    if (ItemGrid.Items.Count > 0)
                    {
                        FocusFirstRow();
                        e.Handled = true;
                    }
                }
            };

            TypeButton.Click += (s, e) => ShowTypeMenu();
            RefreshButton.Click += (s, e) => { if (_model != null) _model.Refresh(); };
            EmptyButton.Click += (s, e) => EmptyAction();

            // Sent as the selected CloudItems; skipped while FillGrid or ApplyState rebuild the
            // selection.
            ItemGrid.SelectionChanged += (s, e) => {
                if (!_syncing && _model != null) _model.SetSelection(ItemGrid.SelectedItems.OfType<CloudItem>());
            };
            // Handled is set so the DataGrid does not sort by itself; the model toggles the sort,
            // and FillGrid later draws the header arrows from the model's state.
            ItemGrid.Sorting += (s, e) => { e.Handled = true; if (_model != null) _model.ToggleSort(ColumnOf(e.Column)); };
            // Loads only when the double click started inside a row, so clicks on headers or the
            // scrollbar do not load.
            ItemGrid.MouseDoubleClick += (s, e) => {
                if (_model != null && _model.CanLoad && IsOnRow(e.OriginalSource as DependencyObject)) _model.Load();
            };
            ItemGrid.PreviewKeyDown += (s, e) => {
                if (_model == null) return;
                if (e.Key == Key.Return) { e.Handled = true; if (_model.CanLoad) _model.Load(); }
                else if (e.Key == Key.Delete) { e.Handled = true; AskDelete(); }
            };
            // Column visibility depends on the list's own width, not on the whole control's width.
            ListArea.SizeChanged += (s, e) => ArrangeColumns();

            ImportBox.TextChanged += (s, e) => { if (!_syncing && _model != null) _model.SetImportText(ImportBox.Text); };
            PasteButton.Click += (s, e) => { if (_model != null) _model.Paste(); };
            ImportBox.PreviewKeyDown += (s, e) => {
                if (e.Key == Key.Return && _model != null) { e.Handled = true; if (_model.CanLoad) _model.Load(); }
            };
            PrimaryButton.Click += (s, e) => { if (_model != null) _model.Load(); };
            CancelButton.Click += (s, e) => { if (CloseRequested != null) CloseRequested(false); };
            OpenAsV2Check.Checked += (s, e) => { if (!_syncing && _model != null) _model.OpenAsV2 = true; };
            OpenAsV2Check.Unchecked += (s, e) => { if (!_syncing && _model != null) _model.OpenAsV2 = false; };

            DeleteButton.Click += (s, e) => AskDelete();
            RevokeButton.Click += (s, e) => AskRevoke();
            ShareButton.Click += (s, e) => { if (_model != null) _model.CopyLink(); };
            CopyLinkButton.Click += (s, e) => { if (_model != null) _model.CopyLink(); };
            // Only Checked is handled, so unchecking the toggle runs no code here.
            QrToggle.Checked += (s, e) => ShowQr();

            // ActualWidth is still 0 at this point, so ArrangeForSize starts with the wide layout.
            BuildPrompt();
            ArrangeForSize();
        }

        public CloudModel Model { get { return _model; } }

        /// <summary>
        /// Passing the model already attached does nothing. Any previous model is detached first,
        /// so only one model's events reach the view; the grid and state are then filled from the
        /// new model. A null model throws.
        /// </summary>
        public void Attach(CloudModel model)
        {
            if (model == null) throw new ArgumentNullException("model");
            if (ReferenceEquals(model, _model)) return;
            Detach();
            _model = model;
            _model.Changed += OnModelChanged;
            _model.ListChanged += OnListChanged;
            _model.Notice += OnNotice;
            _model.Finished += OnFinished;
            FillGrid();
            ApplyState();
        }

        /// <summary>
        /// Removes the same four handlers that Attach added, so a replaced model no longer drives
        /// this view.
        /// </summary>
        private void Detach()
        {
            if (_model == null) return;
            _model.Changed -= OnModelChanged;
            _model.ListChanged -= OnListChanged;
            _model.Notice -= OnNotice;
            _model.Finished -= OnFinished;
            _model = null;
        }

        /// <summary>
        /// Safe to call more than once. Unhooking the services' static Changed events matters,
        /// because those subscriptions would otherwise keep the control referenced.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            _toastTimer.Stop();
            Detach();
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.Unregister(Resources);
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Unregister(Resources);
        }

        /// <summary>
        /// After Dispose, model events no longer touch the controls; Notice relies on ShowToast's
        /// own disposed check.
        /// </summary>
        private void OnModelChanged() { if (!_disposed) ApplyState(); }
        private void OnListChanged() { if (!_disposed) FillGrid(); }
        private void OnNotice(string text, bool problem) { ShowToast(text, problem); }
        private void OnFinished(bool accepted) { if (CloseRequested != null) CloseRequested(accepted); }

        // ---- toast ---------------------------------------------------------

        public void ShowToast(string text, bool problem = false)
        {
            // Empty text is ignored. A problem toast uses the loss border and stays 8 seconds
            // instead of 4. Stop before Start restarts the countdown, so a new toast always gets
            // its full time.
            if (string.IsNullOrEmpty(text) || _disposed) return;
            ToastText.Text = text;
            ToastBorder.BorderBrush = (Brush)FindResource(problem ? "LossBrush" : "LineHoverBrush");
            ToastBorder.Visibility = Visibility.Visible;
            _toastTimer.Interval = TimeSpan.FromSeconds(problem ? 8 : 4);
            _toastTimer.Stop();
            _toastTimer.Start();
        }

        // ---- the grid ------------------------------------------------------

        private CloudColumn ColumnOf(DataGridColumn column)
        {
            if (column == ColumnCreated) return CloudColumn.Created;
            if (column == ColumnType) return CloudColumn.Type;
            if (column == ColumnWindows) return CloudColumn.Windows;
            return CloudColumn.Title;
        }

        /// <summary>
        /// The inverse of ColumnOf: Title and any other value map to ColumnName.
        /// </summary>
        private DataGridColumn ColumnFor(CloudColumn column)
        {
            switch (column)
            {
                case CloudColumn.Created: return ColumnCreated;
                case CloudColumn.Type: return ColumnType;
                case CloudColumn.Windows: return ColumnWindows;
                default: return ColumnName;
            }
        }

        /// <summary>
        /// Walks up from the clicked element. It uses the visual parent for Visuals and the logical
        /// parent otherwise, because text elements such as runs are not Visuals. The walk stops at
        /// the first row (true), or at a column header or scrollbar (false).
        /// </summary>
        private static bool IsOnRow(DependencyObject source)
        {
            for (DependencyObject d = source; d != null; d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                if (d is DataGridRow) return true;
                if (d is DataGridColumnHeader || d is ScrollBar) return false;
            }
            return false;
        }

        /// <summary>
        /// Rebinds the grid to the model's shown list, reapplies the model's selection, and marks
        /// the sort arrow only on the model's sort column, clearing all the others. _syncing is
        /// reset in finally even if this throws. Scrolling and ApplyState run afterwards, with
        /// syncing off.
        /// </summary>
        private void FillGrid()
        {
            if (_model == null) return;
            _syncing = true;
            try
            {
                ItemGrid.ItemsSource = _model.Book.Shown;
                foreach (CloudItem item in _model.Selection) ItemGrid.SelectedItems.Add(item);
                foreach (CloudColumn column in Enum.GetValues(typeof(CloudColumn)))
                    ColumnFor(column).SortDirection = column == _model.Book.SortColumn ? (ListSortDirection?)(_model.Book.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending) : null;
            }
            finally { _syncing = false; }
            if (ItemGrid.SelectedItem != null) ItemGrid.ScrollIntoView(ItemGrid.SelectedItem);
            ApplyState();
        }

        /// <summary>
        /// When nothing is selected, selects row 0 and focuses that row's container so arrow keys
        /// move between rows. The container can be null if the row was not generated yet; the
        /// null-conditional call then skips focusing it.
        /// </summary>
        private void FocusFirstRow()
        {
            ItemGrid.Focus();
            if (ItemGrid.SelectedItems.Count == 0 && ItemGrid.Items.Count > 0) ItemGrid.SelectedIndex = 0;
            if (ItemGrid.SelectedItem != null)
            {
                ItemGrid.ScrollIntoView(ItemGrid.SelectedItem);
                (ItemGrid.ItemContainerGenerator.ContainerFromItem(ItemGrid.SelectedItem) as UIElement)?.Focus();
            }
        }

        /// <summary>
        /// Returns before the first layout, while the width is 0. At scale 1, a 600-pixel list
        /// hides Windows (below 630) but keeps Type (550 or more); at 500 pixels both are hidden.
        /// </summary>
        private void ArrangeColumns()
        {
            double width = ListArea.ActualWidth;
            if (width <= 0) return;
            ColumnWindows.Visibility = width >= WindowsColumnWidth * _scale ? Visibility.Visible : Visibility.Collapsed;
            ColumnType.Visibility = width >= TypeColumnWidth * _scale ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// An unmeasured control counts as wide. Wide puts the detail pane in column 1, 300*scale
        /// wide, with no bottom row. Narrow gives it a bottom row 176*scale high spanning both
        /// columns. At scale 1.2 the threshold is 840, the column 360 and the row 211.
        /// </summary>
        private void ArrangeForSize()
        {
            bool wide = ActualWidth <= 0 || ActualWidth >= SideBySideWidth * _scale;
            DetailColumn.Width = wide ? new GridLength(Math.Round(300 * _scale)) : new GridLength(0);
            DetailRow.Height = wide ? new GridLength(0) : new GridLength(Math.Round(176 * _scale));
            Grid.SetRow(DetailPane, wide ? 0 : 1);
            Grid.SetColumn(DetailPane, wide ? 1 : 0);
            Grid.SetColumnSpan(DetailPane, wide ? 1 : 2);
            DetailPane.BorderThickness = wide ? new Thickness(1, 0, 0, 0) : new Thickness(0, 1, 0, 0);
            ArrangeColumns();
        }

        // ---- the state -----------------------------------------------------

        private void ApplyState()
        {
            if (_model == null) return;
            bool working = _model.Phase == CloudPhase.Working;

            TypeText.Text = _model.Book.Type ?? "All file types";
            // Loading shows "Loading...", Failed shows nothing, and any other phase shows the
            // model's count text, with a suffix while a refresh runs.
            CountText.Text = _model.Phase == CloudPhase.Loading ? "Loading..." : _model.Phase == CloudPhase.Failed ? "" : _model.Book.CountText() + (_model.Refreshing ? " - refreshing..." : "");

            bool empty = _model.Book.Shown.Count == 0;
            ItemGrid.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            if (empty) ShowEmptyState();

            BusyLayer.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
            // Computed even when the busy layer is hidden. The literal "the link" is shown
            // unquoted; any other name is shortened and quoted.
            BusyTitle.Text = "Loading " + (_model.WorkingOn == "the link" ? "the link" : "\"" + CloudText.Shorten(_model.WorkingOn) + "\"") + "...";

            ItemGrid.IsEnabled = !working;
            SearchBox.IsEnabled = !working;
            TypeButton.IsEnabled = !working;
            RefreshButton.IsEnabled = !working;
            ImportBox.IsReadOnly = working;
            PasteButton.IsEnabled = !working;
            // Written only when the text differs, which avoids a TextChanged on each update. The
            // earlier _syncing value is restored instead of cleared, so a caller that was already
            // syncing stays that way.
            if (ImportBox.Text != _model.ImportText)
            {
                bool syncing = _syncing;
                _syncing = true;
                try { ImportBox.Text = _model.ImportText; }
                finally { _syncing = syncing; }
            }
            ImportLabel.Text = _model.SelectMode ? "Or enter a cloud link. Please enter the entire URL string." : "Import shared window, layout, or collaborate link. Please enter the entire URL string.";

            // Compared as sets, so the same items in another order do not trigger a rebuild that
            // would reset the grid's selection.
            if (!new HashSet<CloudItem>(ItemGrid.SelectedItems.OfType<CloudItem>()).SetEquals(_model.Selection))
            {
                bool syncing = _syncing;
                _syncing = true;
                try
                {
                    ItemGrid.SelectedItems.Clear();
                    foreach (CloudItem item in _model.Selection) ItemGrid.SelectedItems.Add(item);
                }
                finally { _syncing = syncing; }
            }
            ItemActions.Visibility = _model.SelectMode ? Visibility.Collapsed : Visibility.Visible;
            PrimaryButton.Content = _model.PrimaryText;
            PrimaryButton.IsEnabled = _model.CanLoad;
            OpenAsV2Check.Visibility = _model.CanChooseV2 ? Visibility.Visible : Visibility.Collapsed;
            // Shown checked when the option is chosen or forced. With V2Always it is disabled, so
            // it cannot be unchecked.
            bool flag = _syncing;
            _syncing = true;
            try { OpenAsV2Check.IsChecked = _model.OpenAsV2 || _model.V2Always; }
            finally { _syncing = flag; }
            OpenAsV2Check.IsEnabled = !_model.V2Always && !working;
            OpenAsV2Check.ToolTip = _model.V2Always ? "Load from Cloud in this application always opens windows as v2 windows." : "Open the classic windows of this item as v2 windows. For this load only; the item in your cloud is not changed.";
            DeleteButton.IsEnabled = _model.CanDelete;
            ShareButton.IsEnabled = _model.CanShare;
            RevokeButton.IsEnabled = _model.CanRevoke;

            ShowDetail();
        }

        /// <summary>
        /// The action button starts hidden and is shown only for a failed load (retry) or a
        /// filtered-out list (show everything). The body line collapses when its text is empty.
        /// </summary>
        private void ShowEmptyState()
        {
            EmptyButton.Visibility = Visibility.Collapsed;
            switch (_model.Phase)
            {
                case CloudPhase.Loading:
                    EmptyTitle.Text = "Loading your cloud...";
                    EmptyText.Text = "";
                    break;
                case CloudPhase.Failed:
                    EmptyTitle.Text = "Your cloud could not be loaded";
                    EmptyText.Text = _model.FailureText;
                    EmptyButton.Content = "Try again";
                    EmptyButton.Visibility = Visibility.Visible;
                    break;
                default:
                    if (_model.Book.All.Count == 0)
                    {
                        EmptyTitle.Text = "Nothing in your cloud yet";
                        EmptyText.Text = "Keep a window or a layout here with File > Save to Cloud, or import one from a link below.";
                    }
                    else
                    {
                        EmptyTitle.Text = "No items match";
                        EmptyText.Text = _model.Book.Search.Length > 0
                            ? "Nothing in your cloud has \"" + CloudText.Shorten(_model.Book.Search) + "\" in its name."
                            : "Nothing in your cloud is of that kind.";
                        EmptyButton.Content = "Show everything";
                        EmptyButton.Visibility = Visibility.Visible;
                    }
                    break;
            }
            EmptyText.Visibility = EmptyText.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// After a failure this retries. Otherwise, clearing the search box sends an empty search
        /// to the model through TextChanged, and the type filter is reset to all types.
        /// </summary>
        private void EmptyAction()
        {
            if (_model == null) return;
            if (_model.Phase == CloudPhase.Failed) _model.Refresh();
            else { SearchBox.Clear(); _model.FilterType(null); }
        }

        private void ShowTypeMenu()
        {
            ContextMenu menu = BuildTypeMenu();
            if (menu == null) return;
            menu.PlacementTarget = TypeButton;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Returns null without a model. The first entry has type null, so it is checked when no
        /// type filter is set. A separator follows only if there are per-type entries.
        /// </summary>
        public ContextMenu BuildTypeMenu()
        {
            if (_model == null) return null;
            Style menuStyle = (Style)FindResource("Mc.Menu");
            Style itemStyle = (Style)FindResource("Mc.MenuItem");
            Style separatorStyle = (Style)FindResource("Mc.MenuSeparator");

            ContextMenu menu = new ContextMenu { Style = menuStyle, FontFamily = FontFamily, FontSize = FontSize };
            Action<string, string, int> item = (text, type, count) => {
                // A negative count leaves the header bare. N0 groups digits in the current
                // culture, so in English 1234 shows as "Layout  (1,234)".
                MenuItem mi = new MenuItem { Style = itemStyle, Header = count < 0 ? text : text + "  (" + count.ToString("N0") + ")", IsChecked = _model.Book.Type == type };
                // Each entry's click handler captures its own type value from this call.
                mi.Click += (s, e) => _model.FilterType(type);
                menu.Items.Add(mi);
            };
            item("All file types", null, _model.Book.All.Count);
            IList<CloudTypeCount> types = _model.Book.Types();
            if (types.Count > 0) menu.Items.Add(new Separator { Style = separatorStyle });
            foreach (CloudTypeCount type in types) item(type.Name, type.Name, type.Count);
            return menu;
        }

        // The right hand side -----------------------------------------------

        private void ShowDetail()
        {
            CloudDetail detail = _model.Detail;
            DetailNothing.Visibility = detail == CloudDetail.Nothing ? Visibility.Visible : Visibility.Collapsed;
            DetailImport.Visibility = detail == CloudDetail.Import ? Visibility.Visible : Visibility.Collapsed;
            DetailMany.Visibility = detail == CloudDetail.Many ? Visibility.Visible : Visibility.Collapsed;
            DetailOne.Visibility = detail == CloudDetail.One ? Visibility.Visible : Visibility.Collapsed;

            DetailNothingText.Text = "Select a window or layout.";
            DetailImportText.Text = "Import window or layout from another user.";
            if (detail == CloudDetail.Many)
            {
                DetailManyTitle.Text = CloudText.SelectedCount(_model.Selection.Count);
                DetailManyText.Text = _model.SelectMode ? "Choose one." : "Delete them, or revoke their sharing.";
            }
            if (detail != CloudDetail.One) return;

            CloudItem item = _model.Selection[0];
            DetailIcon.Source = CloudIconConverter.For(item.IconName);
            DetailIcon.Visibility = DetailIcon.Source == null ? Visibility.Collapsed : Visibility.Visible;
            DetailTitle.Text = item.Title;
            // Facts are joined with dashes; a layout with one window and no saved time reads
            // "Layout - 1 window".
            List<string> facts = new List<string> { item.TypeName };
            if (item.WindowCount > 0) facts.Add(item.WindowCount == 1 ? "1 window" : item.WindowCount + " windows");
            if (item.CreatedText.Length > 0) facts.Add("saved " + item.CreatedText);
            DetailFacts.Text = string.Join(" - ", facts);

            bool described = !string.IsNullOrWhiteSpace(item.Description);
            DetailDescription.Text = described ? item.Description : "No description.";
            DetailDescription.Foreground = (Brush)FindResource(described ? "TextBrush" : "TextDimBrush");

            SharingSection.Visibility = _model.SelectMode ? Visibility.Collapsed : Visibility.Visible;
            LinkPanel.Visibility = item.IsShared ? Visibility.Visible : Visibility.Collapsed;
            SharingNote.Text = item.IsShared ? "Anyone with this link can open a copy of it." : "Sharing was revoked. Open this window again to see the new link.";
            // Only written when changed, so an unchanged link keeps its text and caret.
            if (LinkBox.Text != item.Link) LinkBox.Text = item.Link;
            // While the QR toggle is on, the code follows the selected item's link.
            if (QrToggle.IsChecked == true) ShowQr();
        }

        /// <summary>
        /// Link the current QR image was drawn for; it lets ShowQr skip redrawing the same link.
        /// </summary>
        private string _qrFor = "";

        /// <summary>
        /// Works only with exactly one selected item. An empty link clears the image; otherwise the
        /// link's modules are drawn at size 176.
        /// </summary>
        private void ShowQr()
        {
            if (_model == null || _model.Selection.Count != 1) return;
            string link = _model.Selection[0].Link;
            if (link == _qrFor && QrImage.Source != null) return;
            _qrFor = link;
            QrImage.Source = link.Length == 0 ? null : CollaborateQr.Render(CollaborateQr.Modules(link), 176);
        }

        public bool PromptIsUp { get { return PromptLayer.Visibility == Visibility.Visible; } }

        /// <summary>
        /// The primary handler copies the action before ClosePrompt clears _promptAction, then runs
        /// it after the prompt is gone.
        /// </summary>
        private void BuildPrompt()
        {
            PromptCancel.Click += (s, e) => ClosePrompt();
            PromptPrimary.Click += (s, e) => { Action act = _promptAction; ClosePrompt(); if (act != null) act(); };
        }

        /// <summary>
        /// The main layer is disabled while the prompt is open. Focus moves to Cancel at Input
        /// priority, once the layer is visible.
        /// </summary>
        private void ShowPrompt(string title, string message, string primary, Action onPrimary)
        {
            _promptAction = onPrimary;
            PromptTitle.Text = title;
            PromptMessage.Text = message;
            PromptPrimary.Content = primary;
            PromptLayer.Visibility = Visibility.Visible;
            MainLayer.IsEnabled = false;
            Dispatcher.BeginInvoke(new Action(() => PromptCancel.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Returns focus to the grid after the prompt closes, unless the control was disposed in
        /// the meantime.
        /// </summary>
        private void ClosePrompt()
        {
            _promptAction = null;
            PromptLayer.Visibility = Visibility.Collapsed;
            MainLayer.IsEnabled = true;
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) ItemGrid.Focus(); }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void PromptScrim_MouseDown(object sender, MouseButtonEventArgs e) { ClosePrompt(); }

        /// <summary>
        /// The copied selection only shapes the title and message. The confirmed action calls
        /// Delete on whatever the model then holds.
        /// </summary>
        public void AskDelete()
        {
            if (_model == null || !_model.CanDelete) return;
            List<CloudItem> items = _model.Selection.ToList();
            ShowPrompt(CloudText.DeleteTitle(items), CloudText.DeleteMessage(items.Count), "Delete", () => _model.Delete());
        }

        /// <summary>
        /// Title and count cover only the selected items that are shared.
        /// </summary>
        public void AskRevoke()
        {
            if (_model == null || !_model.CanRevoke) return;
            List<CloudItem> items = _model.Selection.Where(item => item.IsShared).ToList();
            ShowPrompt(CloudText.RevokeTitle(items), CloudText.RevokeMessage(items.Count), "Revoke Sharing", () => _model.Revoke());
        }

        /// <summary>
        /// Escape is handled in this order: close the prompt, else clear non-empty search text that
        /// has focus, else request close. F5 refreshes unless a load is in progress. Ctrl+F needs
        /// exactly Ctrl, so Ctrl+Shift+F passes through.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (PromptIsUp) ClosePrompt();
                else if (SearchBox.IsKeyboardFocusWithin && SearchBox.Text.Length > 0) SearchBox.Clear();
                else if (CloseRequested != null) CloseRequested(false);
                return;
            }
            if (e.Key == Key.F5 && _model != null && _model.Phase != CloudPhase.Working) { e.Handled = true; _model.Refresh(); return; }
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && !PromptIsUp)
            {
                e.Handled = true;
                SearchBox.Focus();
                SearchBox.SelectAll();
            }
        }

        /// <summary>
        /// Deferred through the dispatcher, and skipped after Dispose.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) RefreshColors(); }));
        }

        private void RefreshColors()
        {
            // Listeners subscribe to ColorsChanged to redraw when the theme or load state changes
            // the colors.
            if (ColorsChanged != null) ColorsChanged();
        }

        public event Action ColorsChanged;

        public ModernPalette ThemePalette { get { return ModernThemeService.PaletteFor(Resources); } }

        /// <summary>
        /// Converts the palette's background brush to a System.Drawing color and drops alpha. A
        /// fixed color is used when the entry is not a solid brush.
        /// </summary>
        public System.Drawing.Color BackgroundColor
        {
            get
            {
                SolidColorBrush brush = ThemePalette["BgBrush"] as SolidColorBrush;
                if (brush != null) return System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B);
                return System.Drawing.Color.FromArgb(5, 8, 11);
            }
        }

        private void OnFontChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => { if (!_disposed) ApplyFont(); }));
        }

        /// <summary>
        /// A missing, non-double or non-positive scale falls back to 1. At 1.5, the small font is
        /// 16.5, the title 21, the name column at least 210, and Created, Type and Windows are 225,
        /// 300 and 114 wide. ArrangeForSize then reapplies the scaled thresholds.
        /// </summary>
        private void ApplyFont()
        {
            object scale = Resources["AppFontScale"];
            double value = scale is double && (double)scale > 0 ? (double)scale : 1.0;
            Resources["Lc.SmallFont"] = 11.0 * value;
            Resources["Lc.TitleFont"] = 14.0 * value;
            // Row height is the normal alert line spacing, scaled and rounded to whole pixels.
            Resources["Lc.RowHeight"] = Math.Round(AlertLineSpacings.RowHeight(AlertLineSpacing.Normal) * value);
            _scale = value;
            ColumnName.MinWidth = Math.Round(140 * value);
            ColumnCreated.Width = new DataGridLength(Math.Round(150 * value));
            ColumnType.Width = new DataGridLength(Math.Round(200 * value));
            ColumnWindows.Width = new DataGridLength(Math.Round(76 * value));
            ArrangeForSize();
        }
    }
}
