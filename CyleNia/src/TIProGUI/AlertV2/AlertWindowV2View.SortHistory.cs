/*
 * Keeps the alert grid's rows, count, sort order and pickers in step with what the window shows.
 * Rows come in three ways: ApplyTopList reconciles a fresh top list page into the existing
 * collection, AppendHistoryRows adds a history page to the end, and SetRows or SetArrangement
 * rebuild the collection through ReplaceRows. Each of these runs EnsurePlus and GrowForValues on
 * the incoming rows first. Header clicks and the sort, leaderboard and history pickers change
 * nothing themselves; they raise SortSpecChosen, NoRepeatChosen or HistoryRangeChosen. The shared
 * fields _rows, _sequence, _arranger, _sort and _topList tie these paths together.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.AlertV2 {
	public partial class AlertWindowV2View : UserControl {
		/// <summary>
		/// An empty list shows the placeholder text, and the singular noun is used only for exactly
		/// one row. In top-list mode, 1 row reads "1 symbol" and 3 rows read "3 symbols".
		/// </summary>
		void UpdateCount() {
			txtEmpty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
			txtCount.Text = _rows.Count + " " + (_rows.Count == 1 ? _noun : _nouns);
		}

		/// <summary>
		/// Re-labels the window for a top list, which shows the server's own list: no history,
		/// no repeat mode, no clearing and no actions.
		/// </summary>
		public void ConfigureForTopList() {
			// This is set first because ShowTopListOverlays returns early without it, and
			// SetHistoryState, UpdateSortUi and ReplaceRows read it to choose top-list wording and
			// ordering.
			_topList = true;
			_noun = "symbol"; _nouns = "symbols";
			var hideInList = new FrameworkElement[] {
				btnRailHistory, btnRailSort, btnRailOdds, btnRailClear, btnRailActions };
			foreach (FrameworkElement item in hideInList)
				ShowListRailItem(item, Visibility.Collapsed);
			// This has no effect until _overlaysMade is true.
			ShowTopListOverlays();
			ApplyFlash();
			ApplyStripes();
			SetRailItem("collaborate", "Send to", "Save to your cloud, share a link, or bring one in");
			ShowListRailItem(btnRailTimeFrame, Visibility.Visible);
			// The description is kept as it stands once the time frame item has been made visible
			// for the top list.
			_timeFrameRailDescription = AwRail.GetDescription(btnRailTimeFrame);
			btnRailView.Visibility = Visibility.Visible;
			btnNewestFirst.Content = "Server order";
			btnNewestFirst.ToolTip = "Stop sorting here and show the list in the order the server ranked it";
			txtEmpty.Text = "Waiting for the list…";
			// Called last so the count text picks up the "symbol" and "symbols" nouns set above.
			UpdateCount();
		}

		/// <summary>
		/// In a top list, hides the row colour and new-row sections of the overlays and shows the
		/// stripe and flash sections, once the overlays have been built.
		/// </summary>
		void ShowTopListOverlays() {
			if (!_topList || !_overlaysMade) return;
			foreach (var item in new FrameworkElement[] { colorRowSection, newCueSection })
				item.Visibility = Visibility.Collapsed;
			stripedSection.Visibility = Visibility.Visible;
			flashSection.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Applies one page of top list rows. The rows keep the server's order unless an
		/// arrangement has been chosen in this window.
		/// </summary>
		public void ApplyTopList(IList<AlertRowV2> fresh) {
			// The first row gets the highest sequence, so the server's ranking is kept in the
			// numbers. With 3 rows, the sequences are 3, 2 and 1.
			for (int i = 0; i < fresh.Count; i++) {
				fresh[i].Sequence = fresh.Count - i;
				EnsurePlus(fresh[i]);
			}
			GrowForValues(fresh);
			PrioritizeLogos();

			// With no arrangement chosen, the page is used in the order the server sent it.
			IList<AlertRowV2> arranged = _arranger != null ? _arranger.Arrange(fresh) : fresh;
			// Reconciled rather than assigned, so rows that stay are kept in place.
			AlertRowReconciler.Apply(_rows, arranged);
			// These views are refreshed after reconciling so they read the updated _rows.
			// _liveQuotes may be null.
			RefreshTreemap();
			RefreshScoreBar();
			RefreshCardRows();
			_liveQuotes?.NoteSnapshot();
		}

		/// <summary>
		/// A null label means live mode; any other label means history. In live mode the status
		/// text is blanked, and Load more appears only in history when canLoadMore is true. For
		/// example, label "Yesterday" with status "Loading…" shows "History · Yesterday", and the
		/// empty text becomes "Loading…".
		/// </summary>
		public void SetHistoryState(string label, string status, bool canLoadMore) {
			txtStatus.Text = label != null ? "History · " + label : "Live";
			chipStatus.SetResourceReference(Border.BackgroundProperty, label != null ? "FlatSoftBrush" : "AccentBrushSoft");
			txtStatus.SetResourceReference(TextBlock.ForegroundProperty, label != null ? "WorkingBrush" : "AccentBrush");
			txtHistoryStatus.Text = label == null ? "" : status ?? "";
			btnBackToLive.Visibility = label != null ? Visibility.Visible : Visibility.Collapsed;
			btnLoadMore.Visibility = (label != null && canLoadMore) ? Visibility.Visible : Visibility.Collapsed;
			AwRail.SetDescription(btnRailHistory, label != null ? label : "Look at past alerts");
			txtEmpty.Text = label == null
				? (_topList ? "Waiting for the list…" : "Waiting for alerts…")
				: status == "Loading…" ? "Loading…"
				: _topList ? "Nothing in the list at that time" : "No alerts in this range";
			UpdateNotice();
		}

		/// <summary>
		/// Callers get the same rebuild path as SetArrangement, including the default newest-first
		/// order for alert windows.
		/// </summary>
		public void SetRows(IList<AlertRowV2> rows) { ReplaceRows(rows); }

		/// <returns>
		/// <c>false</c> when an arrangement is active, so the rows cannot simply be appended and the
		/// caller reloads instead.
		/// </returns>
		public bool AppendHistoryRows(IList<AlertRowV2> rows) {
			// Returns true with nothing changed for a null or empty page.
			if (_arranger != null) return false;
			if (rows == null || rows.Count == 0) return true;
			foreach (var r in rows) EnsurePlus(r);
			foreach (var r in rows) _rows.Add(r);
			GrowForValues(rows);
			// Every row is renumbered, not only the new ones, counting up from the bottom. With
			// _sequence 10 and 4 rows, rows[3] gets 11 and rows[0] gets 14, and _sequence ends at
			// 14.
			long seq = _sequence;
			for (int i = _rows.Count - 1; i >= 0; i--) _rows[i].Sequence = ++seq;
			_sequence = seq;
			PrioritizeLogos();
			return true;
		}

		void ReplaceRows(IList<AlertRowV2> rows) {
			foreach (var row in rows) EnsurePlus(row);
			GrowForValues(rows);
			// Only rows still at sequence 0 get numbered, starting from the end so the last row
			// gets the smallest number. With _sequence 5 and three unnumbered rows, rows[2] gets
			// 6, rows[1] gets 7 and rows[0] gets 8. Rows that already have a number keep it.
			for (int i = rows.Count - 1; i >= 0; i--)
				if (rows[i].Sequence == 0) rows[i].Sequence = ++_sequence;
			// Without a chosen arrangement, alert windows still order newest-first by _columns,
			// while top lists keep the incoming order as a copy.
			var arranger = _arranger ?? (_topList ? null : AlertRowArranger.NewestFirst(_columns));
			var list = arranger == null ? rows.ToList() : arranger.Arrange(rows);
			// The symbol index is rebuilt only for an arrangement that groups per symbol. Rows
			// with empty symbols are skipped, and for a repeated symbol the one later in the
			// arranged list wins.
			_bySymbol.Clear();
			if (_arranger != null && _arranger.Grouping != SortGrouping.None)
				foreach (var row in list)
					if (!string.IsNullOrEmpty(row.Symbol)) _bySymbol[row.Symbol] = row;
			// The handler moves from the old collection to the new one, so only the displayed
			// collection raises OnRowsChanged. The grid is rebound because this is a new instance.
			_rows.CollectionChanged -= OnRowsChanged;
			_rows = new ObservableCollection<AlertRowV2>(list);
			_rows.CollectionChanged += OnRowsChanged;
			grid.ItemsSource = _rows;
			UpdateCount();
			PrioritizeLogos();
			RefreshTreemap();
		}

		/// <summary>The sort currently applied; null is the server's own newest-first order.</summary>
		public AlertSortSpec SortSpec { get { return _sort; } }

		/// <summary>
		/// Applies an arrangement and re-lays the rows in that order.
		/// </summary>
		public void SetArrangement(AlertSortSpec spec) {
			_sort = spec;
			// The arranger stays null when the spec is null or the columns are not yet known,
			// which falls back to the default order in ReplaceRows.
			_arranger = spec == null || _columns == null ? null : new AlertRowArranger(spec, _columns);
			// A copy is passed because ReplaceRows replaces _rows while it reads the rows.
			// Existing sequences are nonzero, so they are kept.
			ReplaceRows(_rows.ToList());
			UpdateSortUi();
		}

		/// <summary>Shows the arrow on the sorted column and the active order in the status line and rail.</summary>
		void UpdateSortUi() {
			string arrowColumn = ArrowColumnCode();
			// Only the column whose SortMemberPath matches ArrowColumnCode gets an arrow; every
			// other column is cleared to null.
			foreach (DataGridColumn c in grid.Columns)
				c.SortDirection = _sort != null && c.SortMemberPath == arrowColumn
					? (_sort.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending) : (ListSortDirection?)null;
			if (_sort == null) {
				txtSortStatus.Text = "";
				btnNewestFirst.Visibility = Visibility.Collapsed;
				// With no sort, an alert window that has a no-repeat setting describes that
				// setting on the rail instead of the generic hint.
				AwRail.SetDescription(btnRailSort,
					!_topList && _noRepeatMinutes.HasValue ? AlertNoRepeat.Describe(_noRepeatMinutes.Value) : "Order alerts, one per symbol");
				UpdateNotice();
				return;
			}
			// The name falls back in this order: column description, column code,
			// AlertSymbolSort.TitleOf, then "time". A column described "Volume", sorted descending
			// with KeepOldest, reads "Sorted by Volume ↓ · oldest per symbol", and the rail shows
			// "By Volume ↓".
			var col = _columns == null ? null : _columns.FirstOrDefault(c => c.InternalCode == _sort.ColumnCode);
			string name = col != null ? (string.IsNullOrEmpty(col.Description) ? col.InternalCode : col.Description)
				: AlertSymbolSort.TitleOf(_sort.ColumnCode) ?? "time";
			string dir = _sort.Descending ? "↓" : "↑";
			string mode = _sort.Grouping == SortGrouping.KeepNewest ? " · newest per symbol"
				: _sort.Grouping == SortGrouping.KeepOldest ? " · oldest per symbol" : "";
			txtSortStatus.Text = (_topList ? "Sorted here by " : "Sorted by ") + name + " " + dir + mode;
			btnNewestFirst.Visibility = Visibility.Visible;
			AwRail.SetDescription(btnRailSort, "By " + name + " " + dir);
			UpdateNotice();
		}

		/// <summary>
		/// Clicking a header does not sort the grid itself; it announces the next sort for that
		/// column so the owner can apply it.
		/// </summary>
		void Grid_Sorting(object sender, DataGridSortingEventArgs e) {
			// Marking the event handled stops the DataGrid's own sort, so the rows change only
			// when an arrangement is applied.
			e.Handled = true;
			string code = e.Column.SortMemberPath;
			var col = !string.IsNullOrEmpty(code) && _columns != null
				? _columns.FirstOrDefault(c => c.InternalCode == code) : null;
			// A column with no SortMemberPath, or one not found in _columns, does nothing.
			if (col == null) return;
			SortSpecChosen?.Invoke(AlertRowArranger.Next(_sort, col, _watchlist));
		}
		/// <summary>
		/// A null spec stands for the server's own newest-first order.
		/// </summary>
		void NewestFirst_Click(object sender, RoutedEventArgs e) { SortSpecChosen?.Invoke(null); }

		// ----- sort picker -----

		/// <summary>
		/// Opens the sort picker with the current arrangement and no-repeat choice selected.
		/// </summary>
		public void ShowSortPicker() {
			txtSortError.Visibility = Visibility.Collapsed;
			// D_Type is never offered as a sort column.
			var choices = (_columns ?? new List<ColumnInfo>()).Where(c => c.InternalCode != "D_Type")
				.Select(c => new SortColumnChoice { Code = c.InternalCode,
					Title = string.IsNullOrEmpty(c.Description) ? c.InternalCode : c.Description }).ToList();
			listSortColumns.ItemsSource = choices;
			bool hasCount = choices.Any(c => c.Code == "Count");
			btnLeaderboard.IsEnabled = hasCount;
			txtLeaderboardNote.Text = hasCount
				? "One row per symbol, ranked by its alert count, updating as alerts arrive"
				: "Needs the Count column. Add it in Configure, under Columns.";
			if (_sort == null) {
				sortNewestFirst.IsChecked = true; grpNewest.IsChecked = true; dirDescending.IsChecked = true;
				// Without a sort, Count is preselected, then D_Time; if neither exists, nothing is
				// selected.
				listSortColumns.SelectedItem = choices.FirstOrDefault(c => c.Code == "Count")
					?? choices.FirstOrDefault(c => c.Code == "D_Time");
			} else {
				sortCustom.IsChecked = true;
				(_sort.Grouping == SortGrouping.KeepNewest ? grpNewest
					: _sort.Grouping == SortGrouping.KeepOldest ? grpOldest : grpAll).IsChecked = true;
				(_sort.Descending ? dirDescending : dirAscending).IsChecked = true;
				listSortColumns.SelectedItem = choices.FirstOrDefault(c => c.Code == _sort.ColumnCode);
			}
			// This runs before UpdateSortSections, because it sets chkNoRepeat, which decides
			// whether the pills are enabled.
			BuildNoRepeatPills();
			UpdateSortSections();
			sortOverlay.Visibility = Visibility.Visible;
		}

		void UpdateSortSections() {
			// A custom sort and no-repeat are mutually exclusive: the active panel is enabled at
			// full opacity and the other is dimmed to 0.45. The pills are enabled only while the
			// checkbox is ticked.
			bool custom = sortCustom.IsChecked == true;
			sortOptions.IsEnabled = custom;
			sortOptions.Opacity = custom ? 1 : 0.45;
			noRepeatPanel.IsEnabled = !custom;
			noRepeatPanel.Opacity = custom ? 0.45 : 1;
			noRepeatPills.IsEnabled = chkNoRepeat.IsChecked == true;
			noRepeatPills.Opacity = noRepeatPills.IsEnabled ? 1 : 0.45;
		}

		void BuildNoRepeatPills() {
			noRepeatPills.Children.Clear();
			// With no setting, 5 minutes is preselected and the checkbox is cleared. If the
			// current value is not among the Choices, no pill is checked.
			int current = _noRepeatMinutes ?? 5;
			chkNoRepeat.IsChecked = _noRepeatMinutes.HasValue;
			foreach (int m in AlertNoRepeat.Choices)
				noRepeatPills.Children.Add(new RadioButton {
					Content = AlertNoRepeat.Label(m), Tag = m, GroupName = "anr",
					Style = (Style)FindResource("Mc.PillSmall"),
					Margin = new Thickness(0, 0, 5, 5), IsChecked = m == current
				});
		}

		int SelectedNoRepeatMinutes() {
			// Each pill's Tag holds its minutes. With no pill checked, the result is 5.
			return noRepeatPills.Children.OfType<RadioButton>().Where(r => r.IsChecked == true)
				.Select(r => (int)r.Tag).DefaultIfEmpty(5).First();
		}

		void NoRepeat_Click(object sender, RoutedEventArgs e) { UpdateSortSections(); }

		void SortMode_Checked(object sender, RoutedEventArgs e) {
			// Checked can fire while the picker's elements are still being created, before these
			// fields are set.
			if (sortOptions == null || noRepeatPanel == null) return;
			UpdateSortSections();
		}

		void CloseSortPicker() { sortOverlay.Visibility = Visibility.Collapsed; }
		void SortCancel_Click(object sender, RoutedEventArgs e) { CloseSortPicker(); }
		void SortScrim_MouseDown(object sender, MouseButtonEventArgs e) { CloseSortPicker(); }

		void Leaderboard_Click(object sender, RoutedEventArgs e) {
			CloseSortPicker();
			// The leaderboard is Count descending, keeping the newest row per symbol.
			SortSpecChosen?.Invoke(new AlertSortSpec("Count", true, SortGrouping.KeepNewest));
		}

		void SortApply_Click(object sender, RoutedEventArgs e) {
			// The picker closes first, then the sort is reset to the server's order, and then the
			// no-repeat minutes (or null when unticked) are reported.
			if (sortNewestFirst.IsChecked == true) {
				int? repeats = chkNoRepeat.IsChecked == true ? SelectedNoRepeatMinutes() : (int?)null;
				CloseSortPicker();
				SortSpecChosen?.Invoke(null);
				NoRepeatChosen?.Invoke(repeats);
				return;
			}
			var choice = listSortColumns.SelectedItem as SortColumnChoice;
			// The picker stays open with the error until a column is chosen.
			if (choice == null) { txtSortError.Text = "Choose a column to sort by."; txtSortError.Visibility = Visibility.Visible; return; }
			SortGrouping grouping = grpNewest.IsChecked == true ? SortGrouping.KeepNewest
				: grpOldest.IsChecked == true ? SortGrouping.KeepOldest : SortGrouping.None;
			CloseSortPicker();
			SortSpecChosen?.Invoke(new AlertSortSpec(choice.Code, dirDescending.IsChecked == true, grouping));
		}

		// ----- time period picker -----

		public void ShowHistoryPicker(AlertHistoryRange current) {
			txtHistoryError.Visibility = Visibility.Collapsed;
			// When history is unavailable, every range choice and the Show button are disabled,
			// and the note explains why.
			bool available = HistoryAvailable;
			foreach (RadioButton rb in new[] { histToday, histYesterday, histDays, histBetween }) rb.IsEnabled = available;
			btnHistoryShow.IsEnabled = available;
			txtHistoryNote.Text = available ? HistoryNote : "History is not available on delayed (demo) data.";
			var now = McDateTimeMath.UserNow();
			// Nothing after this moment can be picked.
			pickFrom.Latest = now; pickTo.Latest = now;
			pickFrom.IsEnabled = available; pickTo.IsEnabled = available;
			// The defaults are set only on the first opening, so later openings keep the user's
			// last entries. From starts at yesterday's market open converted to the local clock,
			// and To starts at now.
			if (!_historyPickersSet) {
				_historyPickersSet = true;
				pickTo.Value = now;
				var d = now.Date.AddDays(-1);
				pickFrom.Value = d + McDateTimeMath.MarketClockHere(d, McDateTimeMath.MarketOpenEastern);
			}
			var pick = histToday;
			// A current range with a kind not listed below keeps Today. Past days restores its day
			// count into the text box.
			if (current == null) pick = available ? histToday : histLive;
			else switch (current.Kind) {
					case HistoryKind.Yesterday: pick = histYesterday; break;
					case HistoryKind.PastDays: pick = histDays; txtDays.Text = current.Days.ToString(); break;
					case HistoryKind.Between: pick = histBetween; break;
				}
			pick.IsChecked = true;
			historyOverlay.Visibility = Visibility.Visible;
		}

		void CloseHistoryPicker() { historyOverlay.Visibility = Visibility.Collapsed; }

		void ShowHistoryError(string message) {
			txtHistoryError.Text = message;
			txtHistoryError.Visibility = Visibility.Visible;
		}

		void HistoryShow_Click(object sender, RoutedEventArgs e) {
			// A null range means going back to live, which is also the result if no option is
			// checked.
			AlertHistoryRange range = null;
			if (histLive.IsChecked != true) {
				if (histToday.IsChecked == true) range = AlertHistoryRange.ForToday();
				else if (histYesterday.IsChecked == true) range = AlertHistoryRange.ForYesterday();
				else if (histDays.IsChecked == true) {
					int days;
					// The range is 1 to 90 inclusive, so "0", "91" or non-numeric text keeps the
					// picker open with the message.
					if (!int.TryParse(txtDays.Text.Trim(), out days) || days < 1 || days > 90) {
						ShowHistoryError("Enter a number of days from 1 to 90."); return;
					}
					range = AlertHistoryRange.ForPastDays(days);
				}
				else if (histBetween.IsChecked == true) {
					DateTime start, end;
					if (!pickFrom.TryGetValue(out start) || !pickTo.TryGetValue(out end)) {
						// The example in the message is the current time in the current culture's
						// short time format.
						ShowHistoryError("Enter both times like " + McDateTimeMath.UserNow().ToString("t",
							System.Globalization.CultureInfo.CurrentCulture) + ", or pick them from the clock."); return;
					}
					// Equal times are rejected too, since From must be strictly earlier.
					if (start >= end) { ShowHistoryError("The From time must be earlier than the To time."); return; }
					range = AlertHistoryRange.Between(start, end);
				}
			}
			CloseHistoryPicker();
			HistoryRangeChosen?.Invoke(range);
		}

		void HistoryCancel_Click(object sender, RoutedEventArgs e) { CloseHistoryPicker(); }
		void HistoryScrim_MouseDown(object sender, MouseButtonEventArgs e) { CloseHistoryPicker(); }

		// ----- historical controls -----

		void HistoryInput_GotFocus(object sender, RoutedEventArgs e) {
			// Focusing the days box or a time input selects its option, matched by the element's
			// Tag.
			var tag = (sender as FrameworkElement)?.Tag as string;
			if (tag == "days") histDays.IsChecked = true;
			else if (tag == "between") histBetween.IsChecked = true;
		}
		void HistoryPicker_Used(object sender, EventArgs e) { histBetween.IsChecked = true; }
		void BackToLive_Click(object sender, RoutedEventArgs e) { BackToLiveRequested?.Invoke(); }
		void LoadMore_Click(object sender, RoutedEventArgs e) { LoadMoreRequested?.Invoke(); }

		/// <summary>
		/// Enter applies whichever fly-out is open; Escape closes that fly-out alone and is consumed,
		/// so one press closes one thing — otherwise Escape falls through to
		/// <see cref="AlertWindowV2"/> and closes the alert window as well.
		/// </summary>
		void OnPreviewKeyDown(object sender, KeyEventArgs e) {
			if (e.Key == Key.Return) {
				// Enter is consumed only when TryEnterApplies reports it handled something;
				// otherwise it passes on.
				if (TryEnterApplies(e)) e.Handled = true;
				return;
			}
			if (e.Key != Key.Escape) return;
			// The overlay fields are checked only once _overlaysMade is true, and only the first
			// visible overlay in this order closes. The treemap pop-ups do not depend on that
			// flag.
			bool shown = _overlaysMade;
			if (shown && extraOverlay.Visibility == Visibility.Visible) { e.Handled = true; HideOverlay(); return; }
			if (shown && historyOverlay.Visibility == Visibility.Visible) { e.Handled = true; CloseHistoryPicker(); return; }
			if (shown && plusOverlay.Visibility == Visibility.Visible) { e.Handled = true; ClosePlusPicker(); return; }
			if (shown && dockOverlay.Visibility == Visibility.Visible) { e.Handled = true; CloseDockPicker(); return; }
			if (shown && linkOverlay.Visibility == Visibility.Visible) { e.Handled = true; HideLinkPicker(); return; }
			if (shown && timeFrameOverlay.Visibility == Visibility.Visible) { e.Handled = true; CloseTimeFramePicker(); return; }
			if (shown && sortOverlay.Visibility == Visibility.Visible) { e.Handled = true; CloseSortPicker(); return; }
			if (shown && colorOverlay.Visibility == Visibility.Visible) { e.Handled = true; CancelColorPicker(); return; }
			if (shown && collaborateOverlay.Visibility == Visibility.Visible) { e.Handled = true; CloseCollaborate(); return; }
			if (shown && actionsOverlay.Visibility == Visibility.Visible) { e.Handled = true; CloseActions(); return; }
			if (TreemapSortOpen) { e.Handled = true; CloseTreemapSort(); return; }
			if (TreemapOptionsOpen) { e.Handled = true; CloseTreemapOptions(); return; }
			// Last of all, so that an Escape meant for a pop-up inside the rail never gets this far.
			if (shown && railOverlay.Visibility == Visibility.Visible) { e.Handled = true; CloseRailPicker(); return; }
		}

		/// <summary>The grid cell lines, applied through the <c>Aw.CellLines</c> resource.</summary>
		public bool ShowGridLines {
			get { return _showGridLines; }
			set {
				_showGridLines = value;
				// Cells using this resource get one-unit right and bottom borders, or none.
				Resources["Aw.CellLines"] = value
					? new Thickness(0, 0, 1, 1) : new Thickness(0);
			}
		}

		/// <summary>
		/// What the rail does when the pointer is not on it. Setting it restores that mode and
		/// lays the rail out again.
		/// </summary>
		public AlertRailPin RailPin {
			get { return _railState.Pin; }
			// The pin mode is restored first, then the rail is laid out without animation.
			set { _railState.Restore(value); ApplyRail(false); }
		}

		// ----- rail pin behaviour -----

		void Rail_MouseEnter(object sender, MouseEventArgs e) {
			AutoHidePointerEntered();
			// Entering counts as a move, so the rail can open without waiting for a second mouse
			// event.
			RailPointerMoved(e);
		}

		void Rail_MouseMove(object sender, MouseEventArgs e) { RailPointerMoved(e); }

		void RailPointerMoved(MouseEventArgs e) {
			// The rail opens only when the pin state allows it, no drag is under way, the rail is
			// not laid out as a row and it is not hidden.
			if (!_railState.CanOpen || _railDragging || RailIsRow || RailHiddenNow) return;
			// The pin's own band is laid aside when deciding whether the pointer is over the rail.
			Rect pin = Rect.Empty;
			if (btnPin.IsVisible && btnPin.ActualHeight > 0)
				pin = btnPin.TransformToAncestor(rail).TransformBounds(new Rect(0, 0, btnPin.ActualWidth, btnPin.ActualHeight));
			// When the pin is not shown or has no height, the band passed is 0 to 0.
			if (_railState.PointerOver(e.GetPosition(rail).Y, pin.IsEmpty ? 0 : pin.Top, pin.IsEmpty ? 0 : pin.Bottom))
				ApplyRail(true);
		}

		void Rail_MouseLeave(object sender, MouseEventArgs e) {
			AutoHidePointerLeft();
			// AutoHidePointerLeft still runs during a drag, but the pin state ignores the leave.
			if (_railDragging) return;
			if (_railState.PointerLeft()) ApplyRail(true);
		}

		void ApplyRail(bool animate) {
			// This guard stops a nested call from laying the rail out again. The finally block
			// clears the flag even if the layout throws.
			if (_applyingRail) return;
			_applyingRail = true;
			try { ApplyRailCore(animate); }
			finally { _applyingRail = false; }
		}

		void ApplyRailCore(bool animate) {
			bool row = RailIsRow;
			// A row layout is never wide.
			bool wide = _railState.Wide && !row;
			UpdateRailMetrics();
			double collapsed = row ? RailCollapsedRow : RailCollapsedWidth;
			SetRailSize(wide ? RailExpandedWidth : collapsed, animate);
			// Side display reserves the expanded width only when pinned open in side layout;
			// otherwise it reserves the collapsed size.
			contentArea.Margin = EffectiveRailDisplay == AlertRailDisplay.Side
				? RailReserve(_railState.Pin == AlertRailPin.Open && !row ? RailExpandedWidth : collapsed)
				: new Thickness(0);
			ApplyRailDisplay(wide ? RailExpandedWidth : collapsed, animate);
			string label, description, glyph;
			// The label and description state what the next click on the pin will do in each pin
			// state. Both pinned states share one glyph, and both unpinned states share the other.
			if (_railState.Pin == AlertRailPin.Open) {
				label = "Let it collapse";
				description = "Let the panel collapse itself again when the pointer leaves";
				glyph = "\uE77A";
			} else if (_railState.Pin == AlertRailPin.Collapsed) {
				label = "Open on hover";
				description = "Let the panel open when the pointer arrives";
				glyph = "\uE77A";
			} else if (_railState.Wide) {
				label = "Keep open";
				description = "Stop the panel hiding itself";
				glyph = "\uE718";
			} else {
				label = "Keep collapsed";
				description = "Stop the panel opening itself";
				glyph = "\uE718";
			}
			btnPin.Content = label;
			AwRail.SetGlyph(btnPin, glyph);
			AwRail.SetDescription(btnPin, description);
			// Tooltips are turned off while the rail is wide and turned back on when it narrows.
			foreach (var b in railItems.Children.OfType<Button>().Concat(new[] { btnPin }))
				ToolTipService.SetIsEnabled(b, !wide);
		}

		void Rail_Click(object sender, RoutedEventArgs e) {
			string act = (string)((FrameworkElement)sender).Tag;
			// The "pin" tag cycles the pin state and re-lays the rail; any other tag goes to
			// RailAction.
			if (act == "pin") { _railState.PinClicked(); ApplyRail(false); return; }
			RailAction(act);
		}

		// ----- row interactions -----

		void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			var row = grid.SelectedItem as AlertRowV2;
			// A selection change activates without the double-click flag; the double-click handler
			// below passes true.
			if (row != null) RowActivated?.Invoke(row, false);
		}

		void Grid_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
			var row = grid.SelectedItem as AlertRowV2;
			if (row != null) RowActivated?.Invoke(row, true);
		}

		/// <summary>
		/// A plain single click on the already-selected row activates it again, since that does not
		/// change the selection.
		/// </summary>
		void Grid_PressOnRow(object sender, MouseButtonEventArgs e) {
			// A double click or a modified click is left to the other handlers.
			if (e.ClickCount > 1 || Keyboard.Modifiers != ModifierKeys.None) return;
			var cell = RowUnder(e.OriginalSource as DependencyObject);
			if (cell != null && cell.IsSelected && cell.Item is AlertRowV2 r)
				RowActivated?.Invoke(r, false);
		}
	}
}
