/*
 * Builds the race colour swatches, the view chooser (an overlay and a rail menu) and the watchlist
 * mode of this view: an add box with symbol suggestions, remove, drag reorder, paste, undo, and
 * two dimmed card layers. Nearly every user action becomes an event (ViewChosen, RaceColorsChosen,
 * the Watchlist*Requested events) for a host to act on, so the view itself changes only UI state
 * such as _raceUp/_raceDown, _crossShift and the lookup timer. ConfigureForWatchlist has to run
 * first to hook the grid handlers and make the card layers, and SetWatchlistState then turns
 * editing on or off. The _buildingRaceColors and _buildingViewChoice flags stop Checked handlers
 * from acting while the code sets selections itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.RealTimeStockRace;
using CyleNia.TIProGUI.RealTimeStockRace.NextGen;
using CyleNia.TIProGUI.WatchlistV2;
using WF = System.Windows.Forms;

namespace CyleNia.TIProGUI.AlertV2;

    public partial class AlertWindowV2View : UserControl
    {
        /// <summary>Choose the race colours: swatches already made, or your own.</summary>
        private void BuildRaceColorRow(Panel choices, string group, string defaultToken, string defaultTip, Color? current, bool up)
        {
            // FindResource throws if "Mc.Swatch" is missing. The row is cleared first, so calling
            // this again rebuilds it rather than adding a second set of buttons.
            var style = (Style)FindResource("Mc.Swatch");
            choices.Children.Clear();
            // The first button stands for "no colour of your own". It is checked when current is
            // null, and its background tracks defaultToken through a resource reference, so it
            // follows theme changes.
            var dft = new RadioButton
            {
                GroupName = group,
                Style = style,
                ToolTip = defaultTip,
                IsChecked = !current.HasValue,
            };
            dft.SetResourceReference(Control.BackgroundProperty, defaultToken);
            // Choosing the default passes null, which clears the stored colour for this direction.
            dft.Checked += (s, e) => ChooseRaceColor(up, null);
            choices.Children.Add(dft);
            // A preset button is checked only when it equals what Find returns for current.
            // IsChecked is set before Checked is hooked, so building the row raises no
            // ChooseRaceColor.
            var picked = RaceDirectionColors.Find(current);
            foreach (var swatch in RaceDirectionColors.Swatches)
            {
                // Copied into a local so each lambda captures its own swatch's colour.
                var c = swatch.Color;
                var b = new RadioButton
                {
                    GroupName = group,
                    Style = style,
                    ToolTip = swatch.Name,
                    Tag = swatch.Name,
                    Background = new SolidColorBrush(c),
                    IsChecked = swatch == picked,
                };
                b.Checked += (s, e) => ChooseRaceColor(up, c);
                choices.Children.Add(b);
            }
            // A colour that matches no preset gets one extra checked "Custom" button, so the
            // user's own colour stays on show and can be picked again. With current set and picked
            // null, the row is the default, every swatch, then Custom.
            if (current.HasValue && picked == null)
            {
                var c = current.Value;
                var b = new RadioButton
                {
                    GroupName = group,
                    Style = style,
                    ToolTip = "Custom",
                    Tag = "Custom",
                    Background = new SolidColorBrush(c),
                    IsChecked = true,
                };
                b.Checked += (s, e) => ChooseRaceColor(up, c);
                choices.Children.Add(b);
            }
        }
        /// <summary>
        /// Stores one direction and then reports both, so the listener always gets the full pair,
        /// with null meaning the default. Calls made while _buildingRaceColors is set are dropped.
        /// </summary>
        private void ChooseRaceColor(bool up, Color? color)
        {
            if (_buildingRaceColors)
                return;
            if (up)
                _raceUp = color;
            else
                _raceDown = color;
            RaceColorsChosen?.Invoke(_raceUp, _raceDown);
        }
        private void RaceColorCustom_Click(object sender, RoutedEventArgs e)
        {
            // A Tag of "Up" edits the up colour, and any other Tag edits the down colour.
            var up = (string)((Button)sender).Tag == "Up";
            var c = up ? _raceUp : _raceDown;
            // The dialog opens on the current colour, or on white when there is none. Only RGB
            // crosses over, so the colour it returns is built fully opaque with FromRgb.
            var start = c ?? Colors.White;
            using (var dlg = new WF.ColorDialog
            {
                FullOpen = true,
                AnyColor = true,
                Color = System.Drawing.Color.FromArgb(start.R, start.G, start.B),
            })
            {
                // Cancel leaves both colours as they are and skips the rebuild.
                if (dlg.ShowDialog() != WF.DialogResult.OK)
                    return;
                ChooseRaceColor(up, Color.FromRgb(dlg.Color.R, dlg.Color.G, dlg.Color.B));
            }
            // Rebuilt so the new colour shows, either as a checked preset or as the Custom button.
            BuildRaceColorChoices();
        }
        /// <summary>Fires when the rail's viewer control should change view. Wired by the Top List to its own ViewMode.</summary>
        public event Action<TopListView> ViewChosen;
        /// <summary>The view on show.</summary>
        public TopListView CurrentView =>
            _raceShown ? TopListView.Race :
            ScatterShown ? TopListView.Scatter :
            _treemap.On && _topList ? TopListView.Treemap :
            _watchlist ? _watchlistView : TopListView.Grid;
        /// <summary>True while the view chooser is the card on show.</summary>
        public bool ViewPickerOpen => _overlaysMade && viewOverlay.Visibility == Visibility.Visible;
        /// <summary>Show the view chooser over the view.</summary>
        public void ShowViewPicker()
        {
            // Setting IsChecked below would fire ViewChoice_Checked and ask for the view already
            // on show, so the flag blocks that. The finally clears it even if something throws.
            _buildingViewChoice = true;
            try
            {
                // In a watchlist the overlay offers grid, cards and charts. In a top list it
                // offers grid, treemap, and scatter when available. Race depends only on
                // _raceAvailable.
                viewRace.Visibility = _raceAvailable ? Visibility.Visible : Visibility.Collapsed;
                viewTreemap.Visibility = _watchlist ? Visibility.Collapsed : Visibility.Visible;
                viewScatter.Visibility = _scatterAvailable && !_watchlist ? Visibility.Visible : Visibility.Collapsed;
                viewCards.Visibility = _watchlist ? Visibility.Visible : Visibility.Collapsed;
                viewCharts.Visibility = _watchlist ? Visibility.Visible : Visibility.Collapsed;
                (CurrentView switch
                {
                    TopListView.Race => viewRace,
                    TopListView.Scatter => viewScatter,
                    TopListView.Treemap => viewTreemap,
                    TopListView.Charts => viewCharts,
                    TopListView.Cards => viewCards,
                    _ => viewGrid,
                }).IsChecked = true;
            }
            finally
            {
                _buildingViewChoice = false;
            }
            // Made visible only after the selection is set, so the overlay opens with the current
            // view marked.
            viewOverlay.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Closing only hides the overlay. The radio selection stays until the next ShowViewPicker
        /// resets it.
        /// </summary>
        private void CloseViewPicker() => viewOverlay.Visibility = Visibility.Collapsed;
        private void ViewClose_Click(object sender, RoutedEventArgs e) => CloseViewPicker();
        private void ViewScrim_MouseDown(object sender, MouseButtonEventArgs e) => CloseViewPicker();
        private void ViewChoice_Checked(object sender, RoutedEventArgs e)
        {
            // Each radio button's Tag must be a TopListView member name, and an unknown Tag is
            // ignored. Checked fires only on a change, so clicking the view already marked does
            // nothing.
            if (_buildingViewChoice || !Enum.TryParse((string)((RadioButton)sender).Tag, out TopListView view))
                return;
            CloseViewPicker();
            ChooseView(view);
        }
        /// <summary>Ask for a view.</summary>
        public void ChooseView(TopListView view)
        {
            // The view does not switch itself. The host handles ViewChosen, and CurrentView
            // changes only once the host updates the flags behind it.
            if (view == CurrentView)
                return;
            ViewChosen?.Invoke(view);
        }
        /// <summary>
        /// Grid always comes first. A watchlist adds Cards and Charts and stops there. Otherwise
        /// Treemap follows, then Scatter and Race when available, so a top list with scatter but no
        /// race gives Grid, Treemap, Scatter.
        /// </summary>
        private IList<AlertRailMenu.Command> ViewChoices()
        {
            var current = CurrentView;
            var choices = new List<AlertRailMenu.Command>
            {
                ViewChoice(TopListView.Grid, "Grid", "The list in rows and columns", "Mc.Icon.Grid", current),
            };
            if (_watchlist)
            {
                choices.Add(ViewChoice(TopListView.Cards, "Cards", "A card a symbol, with its price line", "Mc.Icon.Cards", current));
                choices.Add(ViewChoice(TopListView.Charts, "Charts", "The same cards at chart size", "Mc.Icon.Charts", current));
                return choices;
            }
            choices.Add(ViewChoice(TopListView.Treemap, "Treemap", "Tiles sized by a column", "Mc.Icon.Treemap", current));
            if (_scatterAvailable)
                choices.Add(ViewChoice(TopListView.Scatter, "Scatter", "A dot for each symbol, by two columns", "Mc.Icon.Scatter", current));
            if (_raceAvailable)
                choices.Add(ViewChoice(TopListView.Race, "Race", "A stock race on the list", "Mc.Icon.Race", current));
            return choices;
        }
        /// <summary>
        /// FindResource throws for a missing icon key. Invoke goes through ChooseView, so picking
        /// the current view is a no-op.
        /// </summary>
        private AlertRailMenu.Command ViewChoice(TopListView view, string name, string description, string icon, TopListView current) => new()
        {
            Name = name,
            Description = description,
            Icon = (Geometry)FindResource(icon),
            Checked = view == current,
            Invoke = () => ChooseView(view),
        };
        private void RefreshViewRailItem()
        {
            var current = CurrentView;
            // The icon follows CurrentView, and any view not listed falls back to the grid icon.
            AwRail.SetIcon(btnRailView, (Geometry)FindResource(current switch
            {
                TopListView.Race => "Mc.Icon.Race",
                TopListView.Scatter => "Mc.Icon.Scatter",
                TopListView.Treemap => "Mc.Icon.Treemap",
                TopListView.Charts => "Mc.Icon.Charts",
                TopListView.Cards => "Mc.Icon.Cards",
                _ => "Mc.Icon.Grid",
            }));
            // Watchlist descriptions name the current view and the other two, then return before
            // the top-list wording.
            if (_watchlist)
            {
                AwRail.SetDescription(btnRailView, current switch
                {
                    TopListView.Charts => "Showing charts. Or the grid, or cards",
                    TopListView.Cards => "Showing cards. Or the grid, or charts",
                    _ => "Showing the grid. Or cards, or charts",
                });
                return;
            }
            // Each fragment starts with ", " so it can be appended. A treemap with both available
            // reads "Showing a treemap, sized by X. Or a grid, a scatter, or a race". The Race
            // case builds its own scatter fragment with "or".
            var race = _raceAvailable ? ", or a race" : "";
            var scatter = _scatterAvailable ? ", a scatter" : "";
            AwRail.SetDescription(btnRailView, current switch
            {
                TopListView.Scatter => "Showing a scatter, boxes sized by " + TreemapSizeName() + ". Or a grid, a treemap" + race,
                TopListView.Race => "Showing a race. Or a grid, or a treemap" + (_scatterAvailable ? ", or a scatter" : ""),
                TopListView.Treemap => "Showing a treemap, sized by " + TreemapSizeName() + ". Or a grid" + scatter + race,
                _ => "Showing the grid. Or a treemap" + scatter + race,
            });
        }
        // ===== the watchlist: reorder, add, remove, undo, keep order =====
        /// <summary>Fires when the user asks to add what was pasted or typed.</summary>
        public event Action<string> WatchlistAddRequested;
        /// <summary>Fires when the user asks to remove a symbol.</summary>
        public event Action<string> WatchlistRemoveRequested;
        /// <summary>Fires after a drag puts a card in a new place: symbol and new index.</summary>
        public event Action<string, int> WatchlistMoveRequested;
        /// <summary>
        /// Raised by Ctrl+Z on the grid, by Ctrl+Z in an empty add box, and by the undo link.
        /// </summary>
        public event Action WatchlistUndoRequested;
        /// <summary>
        /// Raised by the keep-order button, which UpdateWatchlistBars shows only while editable and
        /// a sort is set.
        /// </summary>
        public event Action WatchlistKeepOrderRequested;
        /// <summary>Fires when a list is chosen. The index is the place in <see cref="WatchlistLists"/>.</summary>
        public event Action<int> WatchlistListChosen;
        /// <summary>Fires when a new list is asked for. The text is its name.</summary>
        public event Action<string> WatchlistNewListRequested;
        /// <summary>Shown as a watchlist.</summary>
        public bool IsWatchlist => _watchlist;
        /// <summary>Switch the top list into this one's thin one-symbol view.</summary>
        public void ConfigureForWatchlist()
        {
            // The top-list setup runs first, and everything after it overrides that setup for the
            // watchlist.
            ConfigureForTopList();
            _watchlist = true;
            SetRailItemVisible("timeframe", false);
            SetRailItemVisible("view", true);
            SetRailItemVisible("collaborate", false);
            SetRailItem("configure", "Columns",
                "Choose the columns of the watchlist", (Geometry)FindResource("Mc.Icon.Columns"));
            AddRailItem(0, "watchlists", "Lists", "\uE8FD", "Switch to another list, or make a new one");
            btnNewestFirst.Content = "My order";
            btnNewestFirst.ToolTip = "Stop sorting here and show the list in your own order";
            txtEmpty.Text = "Type a symbol below, or paste a list";
            watchlistBar.Visibility = Visibility.Visible;
            // The add hint starts in its off wording until SetWatchlistState says the list is
            // editable.
            addHint.Text = AddHintOff;
            // The grid handlers cover the remove click, drag reorder, keys, scrolling that keeps
            // the remove in view, and typing that moves to the add box.
            grid.PreviewMouseLeftButtonDown += Grid_WatchlistMouseDown;
            McListReorder.SetEnabled(grid, true);
            McListReorder.AddReorderedHandler(grid, OnWatchlistReordered);
            grid.PreviewKeyDown += Grid_WatchlistKeyDown;
            grid.AddHandler(ScrollViewer.ScrollChangedEvent, (ScrollChangedEventHandler)OnWatchlistGridScrolled);
            grid.PreviewTextInput += Grid_WatchlistTextInput;
            DataObject.AddPastingHandler(addBox, AddBox_Pasting);
            // Card layers are made once. A second call finds _listsLayer set and leaves them
            // alone.
            InitWatchlistCards();
            ApplyRail(false);
            // UpdateWatchlistBars does nothing until _watchlist is true, so it has to come after
            // the flag is set.
            UpdateWatchlistBars();
        }
        /// <summary>What to look the typed symbol up in. Null closes the suggestions.</summary>
        public void SetSymbolLookup(IWatchlistSymbolLookup lookup) => _lookup = lookup;
        /// <summary>Editable or not, and when it is not, why.</summary>
        public void SetWatchlistState(bool canEdit, string emptyText = null, string hint = null)
        {
            // Read-only disables the add box and button and collapses the remove and grip through
            // the Aw.* resource entries. It also drops the fitter's 46-unit reserve to 0 and
            // closes any open suggestions.
            _watchlistCanEdit = canEdit;
            addBox.IsEnabled = canEdit;
            btnAdd.IsEnabled = canEdit;
            // An explicit hint wins. Otherwise the hint picks the on or off wording.
            addHint.Text = hint ?? (canEdit ? AddHintOn : AddHintOff);
            Resources["Aw.RemoveVisibility"] = canEdit ? Visibility.Visible : Visibility.Collapsed;
            Resources["Aw.GripWidth"] = canEdit ? WatchlistGripWidth : 0d;
            Resources["Aw.CellsMargin"] = canEdit
                ? new Thickness(WatchlistGripWidth, 0d, 0d, 0d)
                : new Thickness(0d);
            _fitter.Reserve = canEdit ? 46d : 0d;
            _fitter.Fit();
            if (!canEdit)
                HideSuggestions();
            // A null emptyText keeps whatever empty text is already set.
            if (emptyText != null)
                txtEmpty.Text = emptyText;
            UpdateWatchlistBars();
        }
        /// <summary>The undo link. Empty takes it away.</summary>
        public void SetWatchlistUndo(string text)
        {
            // Null or empty hides the link. The text becomes its tooltip.
            btnUndo.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            btnUndo.ToolTip = text;
        }
        /// <summary>The symbols on show now, in order.</summary>
        public IReadOnlyList<string> WatchlistSymbols =>
            _rows.Select(r => r.Symbol).Where(s => !string.IsNullOrEmpty(s)).ToList();
        public void FocusAddBox()
        {
            // Does nothing while read-only, since the box is then disabled. The two calls set
            // logical focus and keyboard focus.
            if (!_watchlistCanEdit)
                return;
            addBox.Focus();
            Keyboard.Focus(addBox);
        }
        private void UpdateWatchlistBars()
        {
            if (!_watchlist)
                return;
            // Drag reorder is allowed only while editable and no _arranger is set.
            McListReorder.SetAllowed(grid, _watchlistCanEdit && _arranger == null);
            btnKeepOrder.Visibility = _watchlistCanEdit && _sort != null ? Visibility.Visible : Visibility.Collapsed;
        }
        /// <summary>
        /// How far the remove has to come back, to stay on the right edge of the grid's visible part.
        /// Never past zero.
        /// </summary>
        public static double WatchlistCrossShift(double offset, double viewport, double extent)
        {
            // Returns 0 before layout, when the sizes are not yet positive.
            if (viewport <= 0d || extent <= 0d)
                return 0d;
            // offset + viewport - extent goes negative while columns lie off to the right. With
            // offset 100, viewport 400 and extent 700 it returns -200, so the remove moves 200
            // left. At offset 300 it returns 0.
            return Math.Min(0d, offset + viewport - extent);
        }
        private void OnWatchlistGridScrolled(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged bubbles up from every ScrollViewer inside the grid, so only the one
            // named DG_ScrollViewer counts. Vertical-only scrolling is ignored.
            if (e.OriginalSource is not ScrollViewer sv || sv.Name != "DG_ScrollViewer")
                return;
            if (e.HorizontalChange == 0d && e.ViewportWidthChange == 0d && e.ExtentWidthChange == 0d)
                return;
            var shift = WatchlistCrossShift(sv.HorizontalOffset, sv.ViewportWidth, sv.ExtentWidth);
            // Changes under half a unit are skipped, so the resources are not rewritten for tiny
            // moves.
            if (Math.Abs(shift - _crossShift) < 0.5)
                return;
            _crossShift = shift;
            // The negative shift becomes a right margin of the same size. The back opacity is 1
            // while shifted and 0 at the right end.
            Resources["Aw.RemoveMargin"] = new Thickness(0d, 0d, -shift, 0d);
            Resources["Aw.RemoveBackOpacity"] = shift < 0d ? 1d : 0d;
        }
        private void Grid_WatchlistMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Read-only lists ignore the remove.
            if (!_watchlistCanEdit)
                return;
            // The remove asks for its symbol, so a card that has never had one does nothing.
            for (var d = e.OriginalSource as DependencyObject; d != null && d != grid; d = (d is Visual || d is Visual3D) ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            {
                // The walk up from the clicked element uses visual parents for Visual and Visual3D
                // and logical parents otherwise, for content elements with no visual parent. The
                // first element tagged "remove" consumes the press even without a symbol, so the
                // row is not selected or dragged.
                if (d is FrameworkElement fe && fe.Tag as string == "remove")
                {
                    e.Handled = true;
                    if (fe.DataContext is AlertRowV2 row && !string.IsNullOrEmpty(row.Symbol))
                        WatchlistRemoveRequested?.Invoke(row.Symbol);
                    return;
                }
            }
        }
        private void Grid_WatchlistKeyDown(object sender, KeyEventArgs e)
        {
            if (!_watchlistCanEdit)
                return;
            // Delete without Ctrl removes the selected row. A row with no symbol falls through
            // unhandled.
            var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (e.Key == Key.Delete && !ctrl)
            {
                if (grid.SelectedItem is AlertRowV2 row && !string.IsNullOrEmpty(row.Symbol))
                {
                    e.Handled = true;
                    WatchlistRemoveRequested?.Invoke(row.Symbol);
                    return;
                }
            }
            if (ctrl && e.Key == Key.V)
            {
                // Ctrl+V is always handled here. A busy clipboard throws ExternalException, which
                // is swallowed, and blank text raises nothing.
                e.Handled = true;
                string text = null;
                try
                {
                    if (Clipboard.ContainsText())
                        text = Clipboard.GetText();
                }
                catch (ExternalException)
                {
                }
                if (!string.IsNullOrWhiteSpace(text))
                    WatchlistAddRequested?.Invoke(text);
            }
            else if (ctrl && e.Key == Key.Z)
            {
                e.Handled = true;
                WatchlistUndoRequested?.Invoke();
            }
        }
        /// <summary>
        /// Typing on the grid moves to the add box. Only something that makes up a symbol.
        /// </summary>
        private void Grid_WatchlistTextInput(object sender, TextCompositionEventArgs e)
        {
            // Only the first character is checked. A letter, digit, '$', '^' or '.' replaces the
            // box text with the keystroke and puts the caret at the end, so typing "A" on the grid
            // shows "A" in the box.
            if (!_watchlistCanEdit || string.IsNullOrEmpty(e.Text))
                return;
            var c = e.Text[0];
            if (!char.IsLetterOrDigit(c) && c != '$' && c != '^' && c != '.')
                return;
            e.Handled = true;
            addBox.Focus();
            Keyboard.Focus(addBox);
            addBox.Text = e.Text;
            addBox.CaretIndex = addBox.Text.Length;
        }
        private void OnWatchlistReordered(object sender, McReorderedEventArgs e)
        {
            // Reordering is ignored while read-only or while an arranger is set, and also when
            // From is outside _rows. e.To is passed on unchanged.
            if (!_watchlistCanEdit || _arranger != null)
                return;
            if (e.From < 0 || e.From >= _rows.Count)
                return;
            // Going by what is on screen, so it is what was moved, not where the caller said.
            var symbol = _rows[e.From].Symbol;
            if (!string.IsNullOrEmpty(symbol))
                WatchlistMoveRequested?.Invoke(symbol, e.To);
        }
        private void KeepOrder_Click(object sender, RoutedEventArgs e) => WatchlistKeepOrderRequested?.Invoke();
        /// <summary>Spaces, commas, new lines: more than one symbol.</summary>
        private static bool LooksLikeAList(string text) => text.IndexOfAny(new[] { ' ', '\t', '\r', '\n', ',', ';', '|' }) >= 0;
        private void AddBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The hint shows only when the untrimmed box is empty.
            addHint.Visibility = addBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            var text = addBox.Text.Trim();
            // Suggestions are for one symbol only, so an empty box, list-like text or no lookup
            // stops a pending search and closes the list.
            if (_lookup == null || text.Length == 0 || LooksLikeAList(text))
            {
                _lookupTimer?.Stop();
                HideSuggestions();
                return;
            }
            // A debounce: each change restarts a 180 ms timer, so typing "AAPL" quickly searches
            // once, for "AAPL". The timer is made lazily, stops itself on Tick, and rechecks
            // _lookup in case it was cleared meanwhile.
            _lookupText = text;
            if (_lookupTimer == null)
            {
                _lookupTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
                _lookupTimer.Tick += (s, evt) =>
                {
                    _lookupTimer.Stop();
                    _lookup?.Search(_lookupText, OnSuggestions);
                };
            }
            _lookupTimer.Stop();
            _lookupTimer.Start();
        }
        private void OnSuggestions(string asked, IReadOnlyList<SymbolSuggestion> found)
        {
            // A search that came back after the box had moved on is no use.
            if (!_watchlistCanEdit || !addBox.IsKeyboardFocusWithin)
                return;
            // Compared case-insensitively with the trimmed box, so results for "aapl" still fit a
            // box holding "AAPL".
            if (!string.Equals(asked, addBox.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                return;
            if (found == null || found.Count == 0)
            {
                HideSuggestions();
                return;
            }
            addList.ItemsSource = found;
            // Nothing is selected at first, so Enter adds the typed text until Down is pressed.
            addList.SelectedIndex = -1;
            addSuggest.Visibility = Visibility.Visible;
        }
        private void HideSuggestions()
        {
            addSuggest.Visibility = Visibility.Collapsed;
            // Clearing ItemsSource empties Items, so AddBox_PreviewKeyDown sees the list as
            // closed.
            addList.ItemsSource = null;
        }
        private void AddBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e) => HideSuggestions();
        private void AddBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Down from -1 goes to 0 and stops at the last item, so with 3 items it stays at 2. Up
            // can go back to -1, which deselects so that Enter takes the typed text.
            var open = addSuggest.Visibility == Visibility.Visible && addList.Items.Count > 0;
            switch (e.Key)
            {
                case Key.Return:
                    e.Handled = true;
                    // With a matching symbol highlighted, take that one, not the whole text the way it
                    // was typed.
                    if (open && addList.SelectedItem is SymbolSuggestion s)
                        AddFromBox(s.Symbol);
                    else
                        AddFromBox(addBox.Text);
                    break;
                case Key.Down when open:
                    e.Handled = true;
                    addList.SelectedIndex = Math.Min(addList.Items.Count - 1, addList.SelectedIndex + 1);
                    addList.ScrollIntoView(addList.SelectedItem);
                    break;
                case Key.Up when open:
                    e.Handled = true;
                    addList.SelectedIndex = Math.Max(-1, addList.SelectedIndex - 1);
                    if (addList.SelectedItem != null)
                        addList.ScrollIntoView(addList.SelectedItem);
                    break;
                // The first Escape closes the list and the second clears the box. A third goes
                // unhandled, so it reaches the card layer's Escape handler if the box sits in one.
                case Key.Escape:
                    if (open)
                    {
                        e.Handled = true;
                        HideSuggestions();
                    }
                    else if (addBox.Text.Length > 0)
                    {
                        e.Handled = true;
                        addBox.Clear();
                    }
                    break;
                case Key.Z:
                    // Ctrl+Z with text in the box is left to the box's own undo.
                    if ((Keyboard.Modifiers & ModifierKeys.Control) != 0 && addBox.Text.Length == 0)
                    {
                        // Ctrl+Z on an empty box means "undo the last remove", not undo a typed character.
                        e.Handled = true;
                        WatchlistUndoRequested?.Invoke();
                    }
                    break;
            }
        }
        private void AddBox_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Only Unicode text is checked. A single symbol such as "AAPL" pastes normally, while
            // "AAPL, MSFT" is cancelled and sent untrimmed.
            if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText, true))
                return;
            var text = e.DataObject.GetData(DataFormats.UnicodeText, true) as string;
            // A single symbol pastes through like any box, so the search list still catches it.
            if (string.IsNullOrWhiteSpace(text) || !LooksLikeAList(text.Trim()))
                return;
            // Taken instead, so it does not land in the box first, get looked up, and then be added again.
            e.CancelCommand();
            WatchlistAddRequested?.Invoke(text);
        }
        private void WatchlistAdd_Click(object sender, RoutedEventArgs e)
        {
            // Focus goes back to the box so the next symbol can be typed straight away.
            AddFromBox(addBox.Text);
            addBox.Focus();
        }
        private void WatchlistUndo_Click(object sender, RoutedEventArgs e) => WatchlistUndoRequested?.Invoke();
        private void AddList_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Walks up to the enclosing ListBoxItem, checking only Visual. Clicks outside an item
            // do nothing.
            var d = e.OriginalSource as DependencyObject;
            ListBoxItem item = null;
            while (d != null && item == null)
            {
                item = d as ListBoxItem;
                d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            }
            if (item?.DataContext is SymbolSuggestion s)
            {
                e.Handled = true;
                AddFromBox(s.Symbol);
                addBox.Focus();
            }
        }
        private void AddFromBox(string text)
        {
            // Stopping the timer keeps a late search from reopening the list for a box that has
            // been cleared.
            _lookupTimer?.Stop();
            HideSuggestions();
            // Blank text leaves the box as it is. Otherwise the box is cleared before the event is
            // raised.
            if (string.IsNullOrWhiteSpace(text))
                return;
            addBox.Clear();
            WatchlistAddRequested?.Invoke(text);
        }
        // ===== the two cards: lists, and what to do with pasted symbols =====
        /// <summary>
        /// Both card layers, made once, on top of the view's root grid.
        /// </summary>
        private void InitWatchlistCards()
        {
            // Needs Content to be a Grid. Without one no layers are made, and the close methods
            // return early.
            if (!(Content is Grid root) || _listsLayer != null)
                return;
            _listsLayer = MakeCardLayer(out _listsHost, CloseWatchlistLists);
            _confirmLayer = MakeCardLayer(out _confirmHost, CloseWatchlistConfirm);
            root.Children.Add(_listsLayer);
            root.Children.Add(_confirmLayer);
            // Registered under names so each host can be found with FindName.
            RegisterName("watchlistListsHost", _listsHost);
            RegisterName("watchlistConfirmHost", _confirmHost);
            // The title is passed as a delegate, so it is read each time it is needed.
            _listsCard = OverlayCard.AttachLayer("WatchlistLists", _listsLayer, _listsHost,
                "Lists", CloseWatchlistLists, false, null, () => Title);
            _confirmCard = OverlayCard.AttachLayer("WatchlistAdd", _confirmLayer, _confirmHost,
                "Add symbols", CloseWatchlistConfirm, true, null, () => Title);
        }
        /// <summary>
        /// A dimmed layer over the view, with a host for a card in its middle. A click on the dim, or
        /// Escape, cancels.
        /// </summary>
        private static Grid MakeCardLayer(out ContentControl host, Action cancel)
        {
            // Black at alpha 0x99 dims the view by about 60%. ZIndex 35 puts the layer above root
            // children with lower values.
            var layer = new Grid
            {
                Visibility = Visibility.Collapsed,
                Background = new SolidColorBrush(Color.FromArgb(0x99, 0x00, 0x00, 0x00)),
            };
            Panel.SetZIndex(layer, 35);
            var box = new ContentControl
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16d),
                IsTabStop = false,
            };
            layer.Children.Add(box);
            // Only a click on the dim itself cancels, so clicks inside the card pass. Escape is
            // caught in the tunnelling preview, before the card's own controls see it.
            layer.MouseLeftButtonDown += (s, e) => { if (e.OriginalSource == layer) { e.Handled = true; cancel(); } };
            layer.PreviewKeyDown += (s, e) => { if (e.Key == Key.Escape) { e.Handled = true; cancel(); } };
            host = box;
            return layer;
        }
        /// <summary>The surface for a card, in the theme's colours.</summary>
        private Border LayerCard(UIElement content)
        {
            // The theme colours are set through resource references, so a theme change restyles
            // the card.
            var card = new Border
            {
                CornerRadius = new CornerRadius(10d),
                Padding = new Thickness(22d, 20d, 22d, 20d),
                BorderThickness = new Thickness(1d),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Child = content,
            };
            card.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            return card;
        }
        /// <summary>True while one of the watchlist's cards is the thing on show.</summary>
        public bool WatchlistCardUp =>
            (_listsLayer != null && _listsLayer.Visibility == Visibility.Visible) ||
            (_confirmLayer != null && _confirmLayer.Visibility == Visibility.Visible);
        /// <summary>Whether the card is in its own window.</summary>
        public bool WatchlistCardFloating(string kind)
        {
            // Any kind other than "WatchlistLists" means the add card.
            var card = kind == "WatchlistLists" ? _listsCard : _confirmCard;
            return card != null && card.IsFloating;
        }
        /// <summary>
        /// The card's window, or null when there is no card.
        /// </summary>
        public CardWindow WatchlistCardWindow(string kind)
        {
            var card = kind == "WatchlistLists" ? _listsCard : _confirmCard;
            return card == null ? null : card.Window;
        }
        private void CloseWatchlistLists()
        {
            // Clearing the host drops the card content. The guard covers layers that were never
            // made.
            if (_listsLayer == null)
                return;
            _listsLayer.Visibility = Visibility.Collapsed;
            _listsHost.Content = null;
        }
        private void CloseWatchlistConfirm()
        {
            // As with the lists layer, this does nothing when InitWatchlistCards made no layers.
            if (_confirmLayer == null)
                return;
            _confirmLayer.Visibility = Visibility.Collapsed;
            _confirmHost.Content = null;
        }
    }
