/*
 * Builds the Alert window's pop-up cards, its side-rail items, screen-area lookups for the
 * first-run guide and the alert pacing controls. The watchlist cards are built from scratch on
 * every call, placed into a lazily created layer and shown; their buttons raise events or run
 * callbacks only after closing the card. The guide helpers walk the grid's visual tree on demand
 * to find headers, rows and the viewport, and to watch row clicks. Pacing starts with
 * ConfigureForSpeed, which adds the Speed rail item, the notice-bar pill and the scroll/hover
 * tracking. SetSpeedState then pushes new settings and waiting counts into those controls, so it
 * does nothing until ConfigureForSpeed has run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using CyleNia.TIProGUI.FirstRunV2;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.SymbolListEditorV2;
using CyleNia.TIProGUI.WatchlistV2;

namespace CyleNia.TIProGUI.AlertV2
{
    public partial class AlertWindowV2View : UserControl
    {
        /// <summary>
        /// Shows a confirm card before symbols are added to a list. The add callback runs only from
        /// the Add button, after the card is closed. Cancel just closes the card.
        /// </summary>
        public void ShowWatchlistAddConfirm(string listName, WatchlistAddPreview preview, Action add)
        {
            // The card layer is created on first use, so this has to run before _confirmHost is
            // touched below.
            if (_confirmLayer == null) InitWatchlistCards();
            var body = new StackPanel();
            body.Children.Add(new TextBlock
            {
                Text = $"Add {preview.New.Count:N0} symbols to {SymbolListBook.Shorten(listName ?? "", 40)}?",
                Style = (Style)FindResource("Mc.H2"), TextWrapping = TextWrapping.Wrap,
            });
            body.Children.Add(new TextBlock
            {
                Text = "They go into the list itself, so every window that uses it sees them. Undo takes them out again.",
                Style = (Style)FindResource("Mc.Muted"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 12),
            });
            if (preview.LooksLikeProse)
            {
                var prose = new TextBlock
                {
                    Text = "This looks like a sentence, not a list of symbols.",
                    TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 12),
                };
                prose.SetResourceReference(TextBlock.ForegroundProperty, "LossBrush");
                body.Children.Add(prose);
            }
            body.Children.Add(new TextBlock { Text = "THE FIRST ONES", Style = (Style)FindResource("Mc.SectionLabel"), Margin = new Thickness(0, 0, 0, 6) });
            string firstOnes = string.Join(", ", preview.New.Take(14));
            if (preview.New.Count > 14) firstOnes += " and " + (preview.New.Count - 14).ToString("N0") + " more";
            body.Children.Add(new TextBlock { Text = firstOnes, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            var notes = new List<string>();
            if (preview.Already > 0) notes.Add(preview.Already.ToString("N0") + " already in the list");
            // Singular and plural differ: one reject reads "1 piece is not a symbol", three read
            // "3 pieces are not a symbol".
            if (preview.RejectedCount > 0) notes.Add(preview.RejectedCount.ToString("N0")
                + (preview.RejectedCount == 1 ? " piece is" : " pieces are") + " not a symbol");
            // The notes line appears only when something was skipped or rejected.
            if (notes.Count > 0)
            {
                body.Children.Add(new TextBlock
                {
                    Text = string.Join(" · ", notes),
                    Style = (Style)FindResource("Mc.Muted"), TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 10),
                });
            }
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
            var cancel = new Button { Content = "Cancel", Style = (Style)FindResource("Mc.Button"), Padding = new Thickness(14, 5, 14, 5), Margin = new Thickness(0, 0, 8, 0) };
            var addBtn = new Button { Content = "Add " + preview.New.Count.ToString("N0") + " symbols", Style = (Style)FindResource("Mc.PrimaryButton"), Padding = new Thickness(14, 5, 14, 5) };
            cancel.Click += (s, ev) => CloseWatchlistConfirm();
            // The card is closed before add runs, so work done by the callback happens with the
            // card already gone.
            addBtn.Click += (s, ev) => { CloseWatchlistConfirm(); add?.Invoke(); };
            actions.Children.Add(cancel); actions.Children.Add(addBtn); body.Children.Add(actions);
            _confirmHost.Width = 460;
            _confirmHost.Content = LayerCard(body);
            _confirmLayer.Visibility = Visibility.Visible;
            // Focus lands on Add, so pressing Enter confirms.
            addBtn.Focus();
        }

        /// <summary>
        /// Shows the list picker. Picking a row raises WatchlistListChosen with the row's Id, and
        /// Create raises WatchlistNewListRequested with the trimmed name. While ready is false, the
        /// existing lists are left out and the new-list box and Create button are disabled.
        /// </summary>
        public void ShowWatchlistLists(IReadOnlyList<SymbolListRow> lists, int currentId, bool ready)
        {
            if (_listsLayer == null) InitWatchlistCards();
            var body = new StackPanel();
            body.Children.Add(new TextBlock { Text = "Watchlist", Style = (Style)FindResource("Mc.H2") });
            body.Children.Add(new TextBlock
            {
                Text = "A watchlist is one of your Symbol Lists. What you add or take out here changes the list itself, so an Alert window, a Top List or the Stock Race can use it too.",
                Style = (Style)FindResource("Mc.Muted"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 12),
            });
            if (!ready)
            {
                body.Children.Add(new TextBlock { Text = "Your lists are being fetched…", Style = (Style)FindResource("Mc.Muted"), Margin = new Thickness(0, 0, 0, 12) });
            }
            else if (lists.Count > 0)
            {
                body.Children.Add(new TextBlock { Text = "YOUR LISTS", Style = (Style)FindResource("Mc.SectionLabel"), Margin = new Thickness(0, 0, 0, 6) });
                var choices = new ListBox { Style = (Style)FindResource("Mc.List"), MaxHeight = 280, Margin = new Thickness(0, 0, 0, 14) };
                // Remembers the row whose Id matches currentId so it can start selected. That
                // row's name is also shown in semibold.
                ListBoxItem mark = null;
                foreach (var row in lists)
                {
                    var line = new Grid();
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    line.Children.Add(new TextBlock { Text = row.Name, TextTrimming = TextTrimming.CharacterEllipsis,
                        FontWeight = row.Id == currentId ? FontWeights.SemiBold : FontWeights.Normal });
                    var count = new TextBlock { Text = row.CountText, Style = (Style)FindResource("Mc.Muted"), Margin = new Thickness(12, 0, 0, 0) };
                    Grid.SetColumn(count, 1); line.Children.Add(count);
                    var item = new ListBoxItem { Content = line, Tag = row.Id };
                    choices.Items.Add(item);
                    if (row.Id == currentId) mark = item;
                }
                // The initial selection is set before SelectionChanged is subscribed, so opening
                // the card doesn't count as choosing the current list.
                if (mark != null) choices.SelectedItem = mark;
                choices.SelectionChanged += (s, ev) =>
                {
                    // Ignores selection changes that aren't a ListBoxItem with an int Tag, such as
                    // a cleared selection.
                    if (!(choices.SelectedItem is ListBoxItem it)) return;
                    if (!(it.Tag is int id)) return;
                    CloseWatchlistLists();
                    WatchlistListChosen?.Invoke(id);
                };
                body.Children.Add(choices);
            }
            body.Children.Add(new TextBlock { Text = "A NEW LIST", Style = (Style)FindResource("Mc.SectionLabel"), Margin = new Thickness(0, 0, 0, 6) });
            var newRow = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            newRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            newRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Existing names are trimmed and compared case-insensitively, so "my watchlist "
            // counts as taken when "My Watchlist" exists. Blank names are left out.
            var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var listed in lists)
            {
                if (!string.IsNullOrWhiteSpace(listed.Name)) taken.Add(listed.Name.Trim());
            }
            var name = new TextBox
            {
                Style = (Style)FindResource("Mc.Input"),
                Padding = new Thickness(8, 5, 8, 5), MaxLength = 80,
                Text = taken.Contains("My watchlist") ? "" : "My watchlist",
                IsEnabled = ready,
            };
            var create = new Button
            {
                Content = "Create",
                Style = (Style)FindResource("Mc.PrimaryButton"),
                Padding = new Thickness(14, 4, 14, 4),
                Margin = new Thickness(8, 0, 0, 0),
                IsEnabled = ready,
            };
            Grid.SetColumn(create, 1);
            newRow.Children.Add(name);
            newRow.Children.Add(create);
            body.Children.Add(newRow);
            var already = new TextBlock
            {
                FontSize = 11,
                Margin = new Thickness(0, 4, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
                Text = "You already have a list with that name - pick it above, or type a different one.",
            };
            already.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            body.Children.Add(already);
            // A name is usable only if it is non-empty after trimming and matches no existing
            // list.
            Func<bool> nameIsFree = () =>
            {
                string typed = name.Text.Trim();
                return typed.Length > 0 && !taken.Contains(typed);
            };
            // Keeps the "already have a list" note and the Create button in step with the typed
            // text. An empty box hides the note but still disables Create.
            Action look = () =>
            {
                string typed = name.Text.Trim();
                bool taken2 = typed.Length > 0 && taken.Contains(typed);
                already.Visibility = taken2 ? Visibility.Visible : Visibility.Collapsed;
                create.IsEnabled = ready && nameIsFree();
            };
            name.TextChanged += (s, ev) => look();
            Action makeIt = () =>
            {
                // Enter reaches this path even while Create is disabled, so the name is checked
                // again here. A bad name only refreshes the hint.
                if (!nameIsFree()) { look(); return; }
                CloseWatchlistLists();
                WatchlistNewListRequested?.Invoke(name.Text.Trim());
            };
            create.Click += (s, ev) => makeIt();
            // Marks Return as handled so it triggers the create path and nothing else.
            name.KeyDown += (s, ev) => { if (ev.Key == System.Windows.Input.Key.Return) { ev.Handled = true; makeIt(); } };
            // Runs once so the note and button state match the starting text before anything is
            // typed.
            look();
            var closeBtn = new Button { Content = "Close", Style = (Style)FindResource("Mc.Button"), HorizontalAlignment = HorizontalAlignment.Right };
            closeBtn.Click += (s, ev) => CloseWatchlistLists();
            body.Children.Add(closeBtn);
            _listsHost.Width = 440;
            _listsHost.Content = LayerCard(body);
            _listsLayer.Visibility = Visibility.Visible;
            // Focus and select-all only when ready, because the box is disabled otherwise.
            // Selecting the default text lets typing replace it.
            if (ready) { name.Focus(); name.SelectAll(); }
        }

        public void SetRowNouns(string noun, string nouns)
        {
            // Empty or null nouns fall back to "row"/"rows", then the count text is redrawn.
            _noun = string.IsNullOrEmpty(noun) ? "row" : noun;
            _nouns = string.IsNullOrEmpty(nouns) ? "rows" : nouns;
            UpdateCount();
        }

        public void AddRailItemAfter(string afterTag,
            string tag, string name, string description, string glyph,
            Geometry icon = null)
        {
            Button anchor = RailButton(afterTag);
            // With no matching anchor the new item goes at the end of the rail. Otherwise it goes
            // directly after the anchor.
            int index = anchor == null ? railItems.Children.Count
                : railItems.Children.IndexOf(anchor) + 1;
            AddRailItem(index, tag, name, glyph ?? "", description);
            // A supplied icon geometry is set on the item after the glyph-based add.
            if (icon != null) SetRailItem(tag, name, description, icon);
            ApplyRail(false);
        }

        public void ShowStockRaceItem(string description)
        {
            ShowListRailItem(btnRailRace, Visibility.Visible);
            AwRail.SetDescription(btnRailRace, description);
        }

        public void RefreshTreemapNow()
        {
            RefreshTreemap();
        }

        public IEnumerable<string> RailTags()
        {
            // Only rail buttons whose Tag is a string are listed.
            return railItems.Children.OfType<Button>().Select(b => b.Tag as string).Where(t => t != null);
        }
        public bool RailItemVisible(string tag)
        {
            Button b = RailButton(tag);
            return b != null && b.Visibility == Visibility.Visible;
        }

        // Screen areas the first-run guide points at.
        internal System.Drawing.Rectangle? CoachListBounds()
        {
            return CoachScreen.Of(grid);
        }

        internal System.Drawing.Rectangle? CoachSortedHeaderBounds()
        {
            // Prefers the header of the column that is currently sorted. With no sorted column,
            // falls back to the whole header strip.
            var sorted = CoachScreen.Of(CoachDescendants<DataGridColumnHeader>(grid)
                .FirstOrDefault(header => header.Column != null && header.Column.SortDirection.HasValue));
            if (sorted.HasValue) return sorted;
            return CoachScreen.Of(CoachDescendants<DataGridColumnHeadersPresenter>(grid).FirstOrDefault());
        }

        internal System.Drawing.Rectangle? CoachRowsBounds(int count)
        {
            // A count below 1 is treated as 1. It tries the viewport-based estimate first, then
            // the union of the first visible rows by index, and finally the whole list when no row
            // is realized.
            var room = CoachRowsRoom(Math.Max(1, count));
            if (room.HasValue) return room;
            System.Drawing.Rectangle? bounds = null;
            foreach (var row in CoachDescendants<DataGridRow>(grid)
                .Where(r => r.IsVisible && r.ActualHeight > 0)
                .OrderBy(r => r.GetIndex())
                .Take(Math.Max(1, count)))
            {
                bounds = CoachScreen.Union(bounds, CoachScreen.Of(row));
            }
            if (!bounds.HasValue) return CoachListBounds();
            return bounds;
        }

        // The room the first rows take inside the list's viewport, from the average visible row height.
        private System.Drawing.Rectangle? CoachRowsRoom(int count)
        {
            // The viewport is the ScrollContentPresenter above the rows presenter, so the area
            // excludes the column headers.
            var viewport = CoachScreen.Of(CoachAncestor<ScrollContentPresenter>(
                CoachDescendants<DataGridRowsPresenter>(grid).FirstOrDefault()));
            if (!viewport.HasValue) return null;
            System.Drawing.Rectangle? rows = null;
            int seen = 0;
            foreach (var row in CoachDescendants<DataGridRow>(grid).Where(r => r.IsVisible && r.ActualHeight > 0))
            {
                var one = CoachScreen.Of(row);
                if (one.HasValue)
                {
                    rows = CoachScreen.Union(rows, one);
                    seen++;
                }
            }
            // Returns null when no visible row could be measured, which lets the caller fall back.
            if (!rows.HasValue || seen == 0) return null;
            // Average row height times count. For example, 10 visible rows spanning 250 px average
            // 25 px, so count 3 gives 75 px. The result is kept between 1 and the viewport height.
            int height = (int)Math.Round((double)rows.Value.Height / seen * count);
            // The area takes the viewport's left, top and width, so it always starts at the
            // viewport's top edge whatever the scroll position.
            return new System.Drawing.Rectangle(viewport.Value.Left, viewport.Value.Top, viewport.Value.Width,
                Math.Min(viewport.Value.Height, Math.Max(1, height)));
        }

        internal int CoachRowCount()
        {
            // Counts every item bound to the grid, including rows that aren't realized on screen.
            return grid.Items.Count;
        }

        internal string CoachFirstSymbol()
        {
            // Looks only at realized, visible rows in index order. Returns null when none carries
            // a non-empty symbol.
            foreach (var row in CoachDescendants<DataGridRow>(grid)
                .Where(r => r.IsVisible && r.ActualHeight > 0)
                .OrderBy(r => r.GetIndex()))
            {
                var alert = row.Item as AlertRowV2;
                if (alert != null && !string.IsNullOrEmpty(alert.Symbol)) return alert.Symbol;
            }
            return null;
        }

        internal void CoachWatchRows(Action<string> clicked)
        {
            // Any earlier watcher is removed first, so at most one handler is attached. A null
            // callback just stops watching.
            CoachUnwatchRows();
            if (clicked == null) return;
            _coachRowWatch = (sender, e) =>
            {
                // Walks up from the clicked element to its row, so a click anywhere inside a cell
                // is credited to that row.
                DataGridRow row = CoachAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
                var alert = row == null ? null : row.Item as AlertRowV2;
                if (alert != null && !string.IsNullOrEmpty(alert.Symbol)) clicked(alert.Symbol);
            };
            // Uses the preview mouse-up, so the watcher sees the click even when the cell or row
            // handles the event.
            grid.PreviewMouseLeftButtonUp += _coachRowWatch;
        }

        internal void CoachUnwatchRows()
        {
            if (_coachRowWatch == null) return;
            grid.PreviewMouseLeftButtonUp -= _coachRowWatch;
            _coachRowWatch = null;
        }

        /// <summary>
        /// Lazy, depth-first, pre-order walk of the visual tree. A null root yields nothing, and
        /// each match is returned before its own descendants.
        /// </summary>
        private static IEnumerable<T> CoachDescendants<T>(DependencyObject root) where T : DependencyObject
        {
            if (root == null) yield break;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is T match) yield return match;
                foreach (T deeper in CoachDescendants<T>(child)) yield return deeper;
            }
        }

        private static T CoachAncestor<T>(DependencyObject start) where T : DependencyObject
        {
            // Follows visual parents for Visual and Visual3D nodes and logical parents for
            // anything else, because VisualTreeHelper.GetParent rejects non-visual elements such
            // as text runs inside a cell.
            for (DependencyObject at = start; at != null;
                at = at is Visual || at is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(at) : LogicalTreeHelper.GetParent(at))
            {
                if (at is T match) return match;
            }
            return default(T);
        }

        // Alert pacing: the Speed rail item, the "Show N alerts" pill and the behind-time note.
        public event Action<AlertSpeedSettings> SpeedChosen;
        /// <summary>
        /// Raised by the "Show N alerts" pill.
        /// </summary>
        public event Action ShowWaitingRequested;

        public bool HasSpeed { get { return _speedConfigured; } }
        public AlertSpeedSettings Speed { get { return _speed; } }
        public int SpeedWaiting { get { return _speedWaiting; } }
        public bool PointerIsOnList { get { return _pointerOverList; } }
        public bool ListIsScrolled { get { return _listScrolled; } }

        /// <summary>
        /// The list holds still only while pacing is on and an enabled hold applies: the pointer is
        /// over the list with hover-hold on, or the list is scrolled with scroll-hold on.
        /// </summary>
        public bool SpeedHolds
        {
            get
            {
                return _speed.IsPaced
                    && (_speed.HoldOnHover && _pointerOverList || _speed.HoldWhenScrolled && _listScrolled);
            }
        }

        public void ConfigureForSpeed()
        {
            // Guard so a repeat call doesn't add a second Speed item, pill, handlers or layer.
            if (_speedConfigured) return;
            _speedConfigured = true;
            Button sort = RailButton("sort");
            // The Speed item goes right after "sort", or at the end of the rail when there is no
            // sort item.
            int index = sort == null ? railItems.Children.Count : railItems.Children.IndexOf(sort) + 1;
            AddRailItem(index, "speed", "Speed", "\uE916", "Slow the list down when many alerts arrive");
            ApplyRail(false);
            var dock = noticeBar.Child as DockPanel;
            _speedPill = new Button
            {
                Style = (Style)FindResource("Mc.PrimaryButton"),
                Padding = new Thickness(12, 3, 12, 3),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 10, 0),
                Visibility = Visibility.Collapsed,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Show everything that is waiting and go to the newest alert",
            };
            _speedBehind = new TextBlock
            {
                Style = (Style)FindResource("Mc.Muted"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0),
                Visibility = Visibility.Collapsed,
            };
            _speedBehind.SetResourceReference(TextBlock.FontSizeProperty, "Aw.SmallFontSize");
            _speedPill.Click += (s, e) => ShowWaitingRequested?.Invoke();
            if (dock != null)
            {
                DockPanel.SetDock(_speedPill, Dock.Left);
                DockPanel.SetDock(_speedBehind, Dock.Left);
                // Both are inserted at index 0 and the pill goes in second, so the pill ends up
                // leftmost with the behind note next to it. This is skipped when the notice bar's
                // child isn't a DockPanel.
                dock.Children.Insert(0, _speedBehind);
                dock.Children.Insert(0, _speedPill);
            }
            // These flags feed SpeedHolds and PointerIsOnList.
            grid.MouseEnter += (s, e) => _pointerOverList = true;
            grid.MouseLeave += (s, e) => _pointerOverList = false;
            // ScrollChanged bubbles up from the grid's inner ScrollViewer, so it is caught with
            // AddHandler on the grid.
            grid.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnSpeedGridScrolled));
            _speedLayer = MakeCardLayer(out _speedHost, CloseSpeedCard);
            // The card layer is only added to the visual tree when the control's content is a
            // Grid.
            if (Content is Grid root) root.Children.Add(_speedLayer);
            // Registering the names in the control's name scope lets FindName locate these
            // controls, which were built in code.
            RegisterName("speedHost", _speedHost);
            RegisterName("speedPill", _speedPill);
            RegisterName("speedBehind", _speedBehind);
            _speedCardAttach = OverlayCard.AttachLayer("Speed", _speedLayer, _speedHost, "Speed",
                CloseSpeedCard, false, null, () => Title);
        }

        private void OnSpeedGridScrolled(object sender, ScrollChangedEventArgs e)
        {
            var source = e.OriginalSource as FrameworkElement;
            // Only the grid's own scroll viewer counts. Scroll events bubbling up from other
            // nested viewers are ignored.
            if (source == null || source.Name != "DG_ScrollViewer") return;
            // Offsets up to 0.5 count as the top, so sub-pixel drift doesn't register as scrolled.
            _listScrolled = e.VerticalOffset > 0.5;
        }

        public void SetSpeedState(AlertSpeedSettings settings, int waiting, double behindSeconds)
        {
            // Ignored until ConfigureForSpeed has created the pill and the note.
            if (!_speedConfigured) return;
            // A null settings value falls back to Live. Negative waiting counts and delays are
            // clamped to 0.
            _speed = settings ?? AlertSpeedSettings.Live;
            _speedWaiting = waiting < 0 ? 0 : waiting;
            _speedBehindSeconds = behindSeconds < 0 ? 0 : behindSeconds;
            _speedPill.Visibility = _speedWaiting > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Reads "Show 1 alert" or, for example, "Show 12 alerts". The pill is visible only
            // when something is waiting.
            _speedPill.Content = "Show " + _speedWaiting.ToString("N0") + (_speedWaiting == 1 ? " alert" : " alerts");
            // The behind-time note appears only while alerts are waiting and BehindWords returns
            // non-empty text.
            _speedBehind.Text = _speedWaiting > 0 ? AlertSpeedSettings.BehindWords(_speedBehindSeconds) : "";
            _speedBehind.Visibility = _speedBehind.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            Button speedButton = RailButton("speed");
            if (speedButton != null)
            {
                bool paced = _speed.IsPaced;
                // Uses a resource reference so the accent or muted color follows theme changes.
                speedButton.SetResourceReference(Control.ForegroundProperty, paced ? "AccentBrush" : "TextMutedBrush");
                AwRail.SetDescription(speedButton, paced ? _speed.Describe() : "Slow the list down when many alerts arrive");
            }
            UpdateNotice();
            RefreshSpeedCard();
        }

        /// <summary>
        /// The input is ordered oldest first, while the list keeps the newest at index 0. Incoming
        /// [A, B, C] in front of existing [X, Y] becomes [C, B, A, X, Y].
        /// </summary>
        public void AddRowsAtOnce(IList<AlertRowV2> oldestFirst)
        {
            if (oldestFirst == null || oldestFirst.Count == 0) return;
            // Each incoming row gets EnsurePlus before it is merged in.
            foreach (var row in oldestFirst) EnsurePlus(row);
            var combined = new List<AlertRowV2>(oldestFirst.Count + _rows.Count);
            for (int i = oldestFirst.Count - 1; i >= 0; i--) combined.Add(oldestFirst[i]);
            combined.AddRange(_rows);
            if (_arranger == null && combined.Count > MaxRows) combined = combined.GetRange(0, MaxRows);
            ReplaceRows(combined);
            if (_rows.Count > MaxRows) ReplaceRows(_rows.Take(MaxRows).ToList());
        }

        public void ScrollToNewest()
        {
            if (_rows.Count == 0) return;
            // Index 0 holds the newest row, per the ordering AddRowsAtOnce keeps.
            grid.ScrollIntoView(_rows[0]);
        }

        /// <summary>
        /// Hides the layer and drops the card content, so the next time the card opens it is filled
        /// fresh.
        /// </summary>
        private void CloseSpeedCard()
        {
            if (_speedLayer == null) return;
            _speedLayer.Visibility = Visibility.Collapsed;
            _speedHost.Content = null;
        }

        public bool SpeedCardUp
        {
            get { return _speedLayer != null && _speedLayer.Visibility == Visibility.Visible; }
        }

        public bool SpeedCardFloating
        {
            // False both before the card is attached and while it sits in the window rather than
            // floating.
            get { return _speedCardAttach != null && _speedCardAttach.IsFloating; }
        }

        public CardWindow SpeedCardWindow
        {
            get { return _speedCardAttach?.Window; }
        }
    }
}
