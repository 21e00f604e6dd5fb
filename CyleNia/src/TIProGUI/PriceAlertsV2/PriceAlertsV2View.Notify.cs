using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CyleNia.TIProGUI.IdeaSurfV2;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// The view's notification card (which of email and text a new alert should reach, and where),
    /// its column choices (which columns show, and how the menu behaves) and its Surf pane link.
    /// Every line of the notification card is switched off when there is nothing to connect to
    /// (<see cref="NotifyOffered"/> is <see cref="PriceAlertChannels.None"/>, and the card then stays collapsed).
    /// </summary>
    public partial class PriceAlertsV2View
    {
        /// <summary>Tick the Symbol Plus layout button that belongs to a layout, if there is one.</summary>
        public void ChoosePlusLayout(SymbolPlusLayout layout)
        {
            // Layout buttons are named "plus" followed by the layout's name; a layout without a
            // button is ignored.
            if (FindName("plus" + layout) is RadioButton button) button.IsChecked = true;
        }

        /// <summary>
        /// Where alerts go to tell the trader they have fired. Left null, the card stays hidden.
        /// </summary>
        public IPriceAlertNotifications? Notifications { get; set; }

        /// <summary>What the installed client can deliver. <see cref="PriceAlertChannels.None"/> switches the card off entirely.</summary>
        public PriceAlertChannels NotifyOffered => Notifications?.Supported ?? PriceAlertChannels.None;

        // ------------------------------------------------------------------
        // Building
        // ------------------------------------------------------------------

        private void BuildNotify()
        {
            NotifyEmailCheck.Checked += (_, _) => NotifyToggled(email: true);
            NotifyEmailCheck.Unchecked += (_, _) => NotifyToggled(email: true);
            NotifyTextCheck.Checked += (_, _) => NotifyToggled(email: false);
            NotifyTextCheck.Unchecked += (_, _) => NotifyToggled(email: false);

            // Same guard as the checkboxes: text set by the editor itself is not an edit, and with
            // no draft there is nowhere to store it.
            NotifyEmailBox.TextChanged += (_, _) => { if (!_editorSyncing && _draft != null) { ReadBoxes(); Touched(); } };
            NotifyPhoneBox.TextChanged += (_, _) => { if (!_editorSyncing && _draft != null) { ReadBoxes(); Touched(); } };
        }

        /// <summary>
        /// Ticking a box moves the cursor straight to the address it wants. Only on the way on.
        /// </summary>
        private void NotifyToggled(bool email)
        {
            // Skipped while the editor is copying a draft onto the controls, so loading a draft is
            // not taken as an edit.
            if (_editorSyncing || _draft == null) return;
            ReadBoxes();
            Touched();

            TextBox box = email ? NotifyEmailBox : NotifyPhoneBox;
            bool wantsIt = email ? _draft.Notify.Email : _draft.Notify.Text;
            // Unticking keeps focus where it is; only a newly ticked box moves the cursor.
            if (!wantsIt) return;

            // BeginInvoke so the box is on screen (it just came visible) before it is focused.
            Dispatcher.BeginInvoke(new Action(() => { box.Focus(); box.SelectAll(); }),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        // ------------------------------------------------------------------
        // Reading and showing the card
        // ------------------------------------------------------------------

        /// <summary>
        /// The choice an alert should open with: for an existing row, what that row asked for (or
        /// nothing); for a new one, what was asked last. Empty addresses are re-filled from the last one.
        /// </summary>
        private PriceAlertNotifyChoice StartingChoice(PriceAlertRow? row)
        {
            IPriceAlertNotifications? n = Notifications;
            // With nothing to connect to, the choice is empty and nothing else is asked of the
            // source.
            if (n == null || n.Supported == PriceAlertChannels.None) return new PriceAlertNotifyChoice();

            PriceAlertNotifyChoice last = n.LastUsed();
            PriceAlertNotifyChoice asked = row != null ? n.ChoiceFor(row.Id) : last;
            // Cloned so that editing the card never changes the stored choice or the last-used
            // one; a null answer from the source starts from an empty choice.
            PriceAlertNotifyChoice start = (asked ?? new PriceAlertNotifyChoice()).Clone();

            // Addresses are borrowed from the last choice even for an existing row, so a row that
            // asked for nothing still shows the last address once its box is ticked; the ticks
            // themselves are not borrowed.
            if (last != null)
            {
                if (string.IsNullOrWhiteSpace(start.EmailAddress)) start.EmailAddress = last.EmailAddress;
                if (string.IsNullOrWhiteSpace(start.Phone)) start.Phone = last.Phone;
            }

            // Never tick a box the installed client cannot actually use.
            PriceAlertChannels sendable = n.Supported;
            // A client that supports only one channel never opens with the other ticked, even if
            // the stored or last choice had it on; this also covers a row saved when more was
            // offered.
            if ((sendable & PriceAlertChannels.Email) == 0) start.Email = false;
            if ((sendable & PriceAlertChannels.Text) == 0) start.Text = false;

            return start;
        }

        /// <summary>Put a choice onto the card.</summary>
        private void LoadNotify(PriceAlertDraft draft)
        {
            PriceAlertNotifyChoice n = draft.Notify;
            NotifyEmailCheck.IsChecked = n.Email;
            NotifyTextCheck.IsChecked = n.Text;
            NotifyEmailBox.Text = n.EmailAddress ?? "";
            NotifyPhoneBox.Text = n.Phone ?? "";
        }

        /// <summary>Take a choice off the card.</summary>
        private void ReadNotify()
        {
            PriceAlertChannels sendable = NotifyOffered;
            // With no channels offered the draft keeps whatever choice it already had.
            if (sendable == PriceAlertChannels.None) return;

            // A tick only counts for a channel the client offers, so a hidden row's checkbox can
            // never switch that channel on. Addresses are taken as typed, including empty ones.
            _draft!.Notify.Email = (sendable & PriceAlertChannels.Email) != 0 && NotifyEmailCheck.IsChecked.GetValueOrDefault();
            _draft.Notify.Text = (sendable & PriceAlertChannels.Text) != 0 && NotifyTextCheck.IsChecked.GetValueOrDefault();
            _draft.Notify.EmailAddress = NotifyEmailBox.Text;
            _draft.Notify.Phone = NotifyPhoneBox.Text;
        }

        /// <summary>The editor panel's Notify card: show what this client can do, and stay out of sight when it can do nothing.</summary>
        private void ShowNotify()
        {
            PriceAlertChannels sendable = NotifyOffered;
            // The card also stays hidden when no alert is being edited, since the lines below read
            // the draft.
            bool show = sendable != PriceAlertChannels.None && _draft != null;
            NotifySection.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show) return;

            NotifyEmailRow.Visibility = (sendable & PriceAlertChannels.Email) != 0 ? Visibility.Visible : Visibility.Collapsed;
            NotifyTextRow.Visibility = (sendable & PriceAlertChannels.Text) != 0 ? Visibility.Visible : Visibility.Collapsed;

            NotifyEmailCheck.IsChecked = _draft!.Notify.Email;
            NotifyTextCheck.IsChecked = _draft.Notify.Text;
            NotifyEmailBox.Visibility = _draft.Notify.Email ? Visibility.Visible : Visibility.Collapsed;
            NotifyPhoneBox.Visibility = _draft.Notify.Text ? Visibility.Visible : Visibility.Collapsed;

            // Notifications is known to be set here: NotifyOffered is None whenever it is null,
            // and that case returned above.
            NotifyPreviewNote.Visibility = Notifications!.IsPreview ? Visibility.Visible : Visibility.Collapsed;

            // The wording the chosen messages would be sent with.
            var lines = new List<string>();
            if (_draft.Notify.Email)
            {
                string subject = PriceAlertMessages.ExampleSubject(_draft.CleanSymbol, _draft.Price, _draft.FromBelow);
                // An empty example is left out rather than shown as a bare label.
                if (subject.Length > 0) lines.Add("The email will be titled: " + subject);
            }
            if (_draft.Notify.Text)
            {
                string text = PriceAlertMessages.ExampleText(_draft.CleanSymbol, _draft.Price, _draft.FromBelow, _draft.Current);
                if (text.Length > 0) lines.Add("The text will read: " + text);
            }

            NotifySample.Text = string.Join("\n", lines);
            // Hidden when neither channel is ticked or both examples came back empty, so no blank
            // box is left behind.
            NotifySample.Visibility = lines.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>The end of the Save toast: what will be sent when it fires, a preview note in preview, nothing otherwise.</summary>
        private string NotifyToastNote(PriceAlertSave save)
        {
            // Empty unless the saved alert actually sends something, so the toast only grows when
            // there is a message to describe.
            if (save.Draft == null || !save.Draft.Notify.IsOn || Notifications == null) return "";
            return Notifications.IsPreview ? " (preview: nothing is sent)" : " · " + save.Draft.Notify.Summary.ToLowerInvariant() + " when it fires";
        }

        // ------------------------------------------------------------------
        // Auto / Manual
        // ------------------------------------------------------------------

        /// <summary>How the visible columns are chosen.</summary>
        public PriceAlertColumnMode ColumnMode
        {
            get => _columnMode;
            set
            {
                // Setting the same mode again does nothing, so the radio buttons and menu items
                // can assign freely without rebuilding the grid.
                if (value == _columnMode) return;
                _columnMode = value;

                // Dragging a heading to reorder is for Manual only.
                AlertGrid.CanUserReorderColumns = value == PriceAlertColumnMode.Manual;

                // The columns are rebuilt before the controls are synced and listeners told, so
                // both see the new mode's columns.
                BuildColumns();
                SyncColumnMode();
                RaiseDisplayChanged();
            }
        }

        /// <summary>Which columns this mode offers to the window.</summary>
        private List<PriceAlertColumn> ColumnCandidates()
        {
            if (_columnMode != PriceAlertColumnMode.Manual) return PriceAlertAutoColumns.Columns().ToList();
            return _layout.Visible.ToList();
        }

        /// <summary>
        /// The columns to show at one window width.
        ///
        /// <para>Manual shows what the trader chose. In Auto, when the core columns and Notes do not fit
        /// at their preferred widths, only the core columns are chosen from; otherwise all of them are,
        /// the core ones at their preferred widths and the rest at their least.</para>
        /// </summary>
        private HashSet<string> ColumnsShownAt(List<PriceAlertColumn> candidates, double width)
        {
            if (_columnMode == PriceAlertColumnMode.Manual)
                return new HashSet<string>(candidates.Select(c => c.Key));

            // The test covers the core columns plus Notes only; if even those cannot all sit at
            // preferred width, the extra columns are dropped and the core ones compete at their
            // least widths in priority order.
            if (!PriceAlertColumnFit.PreferredFits(
                    candidates.Where(c => PriceAlertAutoColumns.IsCore(c.Key) || c.Key == "Notes")
                        .ToList(), MinOf, PreferredOf, width, IsLikedColumn))
            {
                return PriceAlertColumnFit.Choose(
                    candidates.Where(c => PriceAlertAutoColumns.IsCore(c.Key)).ToList(),
                    MinOf, width, PriceAlertAutoColumns.Priority);
            }

            // Enough room: core columns reserve their preferred width and the others take their
            // least, so extra columns appear only when the core ones stay comfortable.
            Func<PriceAlertColumn, double> minOf =
                c => IsLikedColumn(c) ? PreferredOf(c) : MinOf(c);
            return PriceAlertColumnFit.Choose(
                candidates, minOf, width, PriceAlertAutoColumns.Priority);
        }

        /// <summary>
        /// Did this window's widths keep the liked columns at their preferred widths? In Auto this
        /// needs at least five of the core columns shown.
        /// </summary>
        private bool WidthsLiked(List<PriceAlertColumn> shown, double width)
        {
            // Fewer than five core columns showing in Auto counts as not liked, whatever the
            // widths.
            if (_columnMode == PriceAlertColumnMode.Auto
                && PriceAlertAutoColumns.Order.Count(k =>
                       PriceAlertAutoColumns.IsCore(k) && shown.Any(c => c.Key == k)) < 5)
            {
                return false;
            }

            return PriceAlertColumnFit.PreferredFits(shown, MinOf, PreferredOf, width, IsLikedColumn);
        }

        /// <summary>Whether a column keeps its preferred width: Auto's core columns and everything Manual shows.</summary>
        private bool IsLikedColumn(PriceAlertColumn column) =>
            _columnMode == PriceAlertColumnMode.Manual || PriceAlertAutoColumns.IsCore(column.Key);

        /// <summary>
        /// The time column as time-and-date, time on top. Built and sealed once.
        /// </summary>
        private DataTemplate TimeFirstTemplate()
        {
            // Built once and reused; a sealed template can be shared by every column that asks for
            // it.
            if (_timeFirst != null) return _timeFirst;

            var factory = new FrameworkElementFactory(typeof(PriceAlertTimeDateText));
            factory.SetBinding(PriceAlertTimeDateText.TimeProperty,
                new Binding(nameof(PriceAlertRow.TriggeredTimeText)) { Mode = BindingMode.OneWay });
            factory.SetBinding(PriceAlertTimeDateText.DateProperty,
                new Binding(nameof(PriceAlertRow.TriggeredDateText)) { Mode = BindingMode.OneWay });
            factory.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

            _timeFirst = new DataTemplate { VisualTree = factory };
            _timeFirst.Seal();
            return _timeFirst;
        }

        /// <summary>
        /// Hook up the places a column mode is chosen: the button beside the name box (which opens
        /// <see cref="BuildColumnMenu"/>) and the Columns card's radio buttons.
        /// </summary>
        private void BuildColumnModeControls()
        {
            ColumnsMenuButton.Click += (_, _) => OpenColumnMenu();

            // The guard stops SyncColumnMode's own setting of these buttons from feeding back into
            // ColumnMode.
            ColumnsAutoButton.Checked += (_, _) => { if (!_syncingMode) ColumnMode = PriceAlertColumnMode.Auto; };
            ColumnsManualButton.Checked += (_, _) => { if (!_syncingMode) ColumnMode = PriceAlertColumnMode.Manual; };

            // Set here too because the setter only updates reordering when the mode changes, and
            // the first mode may never be set.
            AlertGrid.CanUserReorderColumns = _columnMode == PriceAlertColumnMode.Manual;

            SyncColumnMode();
        }

        /// <summary>The Auto / Manual menu for <see cref="ColumnsMenuButton"/>, with a way into the Columns card.</summary>
        public System.Windows.Controls.ContextMenu BuildColumnMenu()
        {
            var menu = new ContextMenu { Style = (Style)FindResource("Mc.Menu") };
            Style itemStyle = (Style)FindResource("Mc.MenuItem");

            var auto = new MenuItem
            {
                Header = "Auto: fit the columns to the window",
                IsCheckable = true, IsChecked = _columnMode == PriceAlertColumnMode.Auto, Style = itemStyle,
                ToolTip = "The window chooses the columns that fit, as many as there is room for. Widen it to see more."
            };
            auto.Click += (_, _) => ColumnMode = PriceAlertColumnMode.Auto;

            var manual = new MenuItem
            {
                Header = "Manual: show the columns I choose",
                IsCheckable = true, IsChecked = _columnMode == PriceAlertColumnMode.Manual, Style = itemStyle,
                ToolTip = "Exactly the columns you tick in the Columns card, in your order."
            };
            manual.Click += (_, _) => ColumnMode = PriceAlertColumnMode.Manual;

            var choose = new MenuItem { Header = "Choose columns…", Style = itemStyle };
            // Choosing columns only makes sense in Manual, so the mode is switched before the card
            // opens.
            choose.Click += (_, _) => { ColumnMode = PriceAlertColumnMode.Manual; OpenColumns(); };

            menu.Items.Add(auto);
            menu.Items.Add(manual);
            menu.Items.Add(new Separator { Style = (Style)FindResource("Mc.MenuSeparator") });
            menu.Items.Add(choose);
            return menu;
        }

        private void OpenColumnMenu()
        {
            // A fresh menu every time, so its ticks reflect the current mode.
            ContextMenu menu = BuildColumnMenu();
            menu.PlacementTarget = ColumnsMenuButton;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>Show Auto's rows (whatever is visible) or Manual's (the editable list), depending on <see cref="_columnMode"/>.</summary>
        private void SyncColumnMode()
        {
            bool auto = _columnMode == PriceAlertColumnMode.Auto;
            // The flag is cleared in finally so a throwing handler cannot leave the radio buttons
            // ignored for good.
            _syncingMode = true;
            try
            {
                ColumnsAutoButton.IsChecked = auto;
                ColumnsManualButton.IsChecked = !auto;
            }
            finally { _syncingMode = false; }

            ColumnsMenuButton.ToolTip = auto
                ? "Columns: auto (the window chooses). Click for the choices."
                : "Columns: manual (the ones you chose). Click for the choices.";

            ColumnsIntro.Text = auto
                ? "Auto fits the columns to the window: the time and date first, then the symbol, status, " +
                  "alert price and price now, then more of the classic window's columns as the window widens."
                : "Tick the columns to show, and move them to put them in order. You can also drag a heading in the grid.";

            ColumnRows.Visibility = auto ? Visibility.Collapsed : Visibility.Visible;
            ColumnsReset.Visibility = auto ? Visibility.Collapsed : Visibility.Visible;
            ColumnsAutoNote.Visibility = auto ? Visibility.Visible : Visibility.Collapsed;

            // Only refreshed when the card is open; otherwise it is drawn when it opens.
            if (IsColumnsOpen) ShowColumnRows();
        }

        /// <summary>The note under Auto's description: which columns are showing right now, and what is waiting on room.</summary>
        private string AutoColumnsNote()
        {
            // Listed in on-screen order, which can differ from the layout order after headings are
            // dragged.
            List<string> now = _columnOf.OrderBy(p => p.Key.DisplayIndex).Select(p => p.Value.Header).ToList();
            string line = $"Showing now: {string.Join(", ", now)}.";
            if (_fitHidden.Count > 0)
                line += $"\n\nWaiting for room: {string.Join(", ", _fitHidden.Select(k => PriceAlertColumns.Find(k).Header))}.";

            return line;
        }

        /// <summary>
        /// Make <see cref="ColumnsMenuButton"/> as tall as this grid's header, once the header has a height.
        /// </summary>
        private void FitColumnsMenuButton()
        {
            var headers = Descendant<System.Windows.Controls.Primitives.DataGridColumnHeadersPresenter>(AlertGrid);
            // Below 8 the header has not been laid out yet, and the button keeps its height until
            // a later call.
            if (headers != null && headers.ActualHeight > 8)
            {
                ColumnsMenuButton.Height = headers.ActualHeight;
            }
        }

        /// <summary>First descendant of <paramref name="root"/> of type <typeparamref name="T"/>, depth-first.</summary>
        private static T? Descendant<T>(System.Windows.DependencyObject root) where T : System.Windows.DependencyObject
        {
            int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
                if (child is T match) return match;

                var inside = Descendant<T>(child);
                if (inside != null) return inside;
            }

            return null;
        }

        // ------------------------------------------------------------------
        // Surf Pane
        // ------------------------------------------------------------------

        /// <summary>
        /// Remember which row the Surf pane is showing, mark it, and scroll <see cref="AlertGrid"/> to it.
        /// </summary>
        public void MarkSurfed(PriceAlertRow? row)
        {
            PriceAlertRow? previous = _surfed;
            // A row not among those shown is treated as no row, so the mark never lands on
            // something the grid cannot scroll to.
            _surfed = row != null && ShownRows.Contains(row) ? row : null;

            // The old mark is cleared only when the surfed row changes, so surfing the same row
            // again keeps it marked.
            if (previous != null && !ReferenceEquals(previous, _surfed)) previous.Surfed = false;
            if (_surfed == null) return;

            _surfed.Surfed = true;
            AlertGrid.ScrollIntoView(_surfed);
        }

        /// <summary>
        /// The Surf rail button shows once there is a source it could surf.
        /// </summary>
        public void UpdateRailSurf()
        {
            bool any = false;
            // Any failure while looking for a source leaves the button hidden rather than breaking
            // the window.
            try { any = SurfWindowCard.SourceOf(this, null) != null; }
            catch (Exception) { }

            btnRailSurf.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OpenSurfCard()
        {
            // A failure to open the pane is swallowed, so the click simply does nothing.
            try { SurfWindowCard.Open(MainLayer, this, null); }
            catch (Exception) { }
        }
    }
}
