/*
 * Fills the configuration editor's controls from the working strategy copy `_work`, filters list
 * views by typed search terms, and records edits on an undo stack of cloned strategies. Edits go
 * through Mutate or Replace, which push a clone before altering `_work` and then call UpdateChrome
 * to refresh the header, the Apply and Undo buttons, the review page and the launch preview.
 * ApplyStarter adds filters, alerts and a sort for a starter idea and can leave a StarterCheck
 * behind; each preview count then reported while it is kept may loosen one more step. A number box
 * being typed in is tracked in `_typing`, so Apply stays enabled until the text is committed by
 * leaving the box or pressing Enter. Many refreshes run only after `_loaded` is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI.ModernConfig
{
    public partial class ModernConfigView
    {
        // ------------------------------------------------------------------
        // Redraw
        // ------------------------------------------------------------------

        #region Filling the page

        private void RebuildSymbols()
        {
            // Each mode radio is checked only when the disposition equals its mode, and the
            // single-symbol box is collapsed for every mode except OneSymbol.
            var mode = _work.SymbolListDisposition;
            modeAll.IsChecked = mode == SymbolListDisposition.AllSymbols;
            modeOnly.IsChecked = mode == SymbolListDisposition.Only;
            modeExclude.IsChecked = mode == SymbolListDisposition.Except;
            modeSingle.IsChecked = mode == SymbolListDisposition.OneSymbol;
            txtSingleSymbol.Visibility = mode == SymbolListDisposition.OneSymbol ? Visibility.Visible : Visibility.Collapsed;
            // A null single symbol shows as an empty box.
            txtSingleSymbol.Text = _work.SingleSymbol ?? "";

            txtSymbolMode.Text = SymbolModeText(mode);

            RebuildListShelves();

            // Exchanges already in the strategy are gathered by code, so each catalog row is
            // checked by set membership. Rows follow the manager's order, and a null catalog gives
            // an empty list.
            var chosen = new HashSet<string>(_work.Exchanges.Select(x => x.InternalCode));
            var rows = (_manager.ExchangesInOrder ?? new List<Exchange>()).Select(x => new McRow
            {
                Kind = McKind.Exchange,
                Key = x.InternalCode,
                Title = x.Description,
                IsOn = chosen.Contains(x.InternalCode),
                Enabled = !x.Disabled
            }).ToList();
            // A new collection on every rebuild replaces all of the list's items at once.
            listExchanges.ItemsSource = new ObservableCollection<McRow>(rows);
            ShowExchangeState();
        }

        private static string SymbolModeText(SymbolListDisposition mode)
        {
            switch (mode)
            {
                case SymbolListDisposition.Only: return "Only the symbols in the lists you include.";
                case SymbolListDisposition.Except: return "Every symbol except those in the lists you exclude.";
                case SymbolListDisposition.OneSymbol: return "Just one symbol.";
                // The default branch covers AllSymbols and any value not listed above.
                default: return "Every symbol on the checked exchanges.";
            }
        }

        /// <summary>
        /// Detail joins the folder path, so ["Tech", "Large"] becomes "Tech / Large". A null or
        /// empty path gives no detail.
        /// </summary>
        private McRow MakeListRow(SymbolList list, bool chosen, SymbolListDisposition mode)
        {
            var row = new McRow
            {
                Kind = McKind.SymbolList,
                Key = list.InternalCode,
                Title = list.ListName,
                Detail = list.FolderPath == null || list.FolderPath.Count == 0
                    ? null
                    : string.Join(" / ", list.FolderPath)
            };
            UpdateListRow(row, chosen, mode);
            return row;
        }

        private static void UpdateListRow(McRow row, bool chosen, SymbolListDisposition mode)
        {
            // Lists take part only in Only and Except modes. A chosen list is badged "Included"
            // under Only and "Excluded" under Except, and gets no badge in other modes. Its button
            // reads "Remove" whenever it is chosen; otherwise it reads "Exclude" in Except mode
            // and "Include" in every other mode.
            bool used = mode == SymbolListDisposition.Only || mode == SymbolListDisposition.Except;
            row.CanUse = used;
            row.Badge = chosen && used ? (mode == SymbolListDisposition.Only ? "Included" : "Excluded") : null;
            row.AddText = chosen ? "Remove" : (mode == SymbolListDisposition.Except ? "Exclude" : "Include");
        }

        private void RebuildColumns()
        {
            int n = _work.Columns.Count;
            // The badge is the 1-based position. With three columns the badges are 1, 2 and 3, the
            // first row cannot move up and the third cannot move down.
            var selected = _work.Columns.Select((c, i) => new McRow
            {
                Kind = McKind.ColumnVisible,
                Key = c.InternalCode,
                Title = ColumnTitle(c),
                SmartName = true,
                Badge = (i + 1).ToString(),
                CanUp = i > 0,
                CanDown = i < n - 1
            }).ToList();
            listColumnsSelected.ItemsSource = new ObservableCollection<McRow>(selected);
            lblColumnsSelected.Text = "VISIBLE (" + n + ")";
            lblColumnsAvailable.Text = "AVAILABLE (" + _availColumnCount + ")";
            BuildColumnsPreview();
            // Column chips are built only once the page has loaded.
            if (_loaded) BuildColumnChips();
        }

        private void RebuildSort()
        {
            // Sort controls apply only to top-list strategies. For any other strategy they are
            // left untouched.
            var top = _work as TopListStrategy;
            if (top == null) return;
            sortBiggest.IsChecked = top.BiggestOnTop;
            sortSmallest.IsChecked = !top.BiggestOnTop;
            // MaxRecords is formatted with the invariant culture before NumberEntry prepares it
            // for display.
            txtMaxRecords.Text = NumberEntry.Display(top.MaxRecords.ToString(CultureInfo.InvariantCulture));
            hoursExtended.IsChecked = top.OutsideMarketHours;
            hoursMarket.IsChecked = !top.OutsideMarketHours;
            SyncSort();
            ArrangeSort();
        }

        private void SyncSort()
        {
            var top = _work as TopListStrategy;
            if (top == null) return;
            foreach (var row in _sortRows)
                row.Badge = top.SortBy != null && top.SortBy.InternalCode == row.Key ? "Current" : null;
            UpdateRankHero(top);
            if (_loaded) RebuildRankShelves();
        }

        private void ArrangeSort()
        {
            // CustomSort exists only on ListCollectionView, so any other kind of view is left
            // unsorted.
            var view = _sortView as ListCollectionView;
            if (view == null) return;
            var top = _work as TopListStrategy;
            // The previous _building value is saved and `_building` is raised, so handlers fired
            // by the re-sort and the cleared selection see that a rebuild is under way. The
            // finally block restores the outer value even if sorting throws.
            bool quiet = _building;
            _building = true;
            try
            {
                // The current sort code is null when the strategy is not a top list or has no
                // sort.
                view.CustomSort = new SortChoiceOrder(top?.SortBy?.InternalCode, _sortPosition);
                listSortChoices.SelectedItem = null;
            }
            finally
            {
                _building = quiet;
            }
            // After reordering, the list scrolls to the first item of the sorted view.
            if (view.Count > 0) listSortChoices.ScrollIntoView(view.GetItemAt(0));
        }

        private void SyncAdded()
        {
            var alert = _work as AlertStrategy;
            // For strategies that carry no alerts the set is empty, so no alert row is marked as
            // added.
            var added = new HashSet<string>(alert == null ? Enumerable.Empty<string>() : alert.Alerts.Select(a => a.InternalCode));
            foreach (var row in _availAlerts) row.Added = added.Contains(row.Key);
            foreach (var row in _availFilters) row.Added = IsActiveFilter(row.Key);
            var shown = new HashSet<string>(_work.Columns.Select(c => c.InternalCode));
            foreach (var row in _availColumns) row.Added = shown.Contains(row.Key);
        }

        #endregion

        // ------------------------------------------------------------------
        // Search
        // ------------------------------------------------------------------

        #region What someone types

        private void Search_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The search box's Tag names the search it drives, such as "alerts" or "columns". With
            // no string tag the key is null and no branch below runs.
            var key = (sender as TextBox)?.Tag as string;
            if (key != null)
            {
                ApplySearch(key);
                ListBox box;
                // After filtering, the matching list scrolls back to its first row.
                if (_searchListBoxes.TryGetValue(key, out box) && box.Items.Count > 0) box.ScrollIntoView(box.Items[0]);
            }

            if (key == "strategies" && _loaded)
            {
                RebuildShelves();
                UpdateSearchCard();
            }
            if (key == "lists" && _loaded) RebuildListShelves();

            // Alerts, filters and columns each have two mirrored search boxes. Setting the twin
            // fires its own handler, which copies back only when the texts differ, so the echo
            // stops after one round.
            if (key == "alerts" && searchAlertsList != null && searchAlertsList.Text != searchAlerts.Text)
                searchAlertsList.Text = searchAlerts.Text;
            if (key == "alerts" && _loaded) { UpdateAlertQuickAdd(); RebuildAlertGuide(); }
            if (key == "sort" && _loaded) RebuildRankShelves();

            if (key == "columns" && searchColumnsList != null && searchColumnsList.Text != searchColumns.Text)
                searchColumnsList.Text = searchColumns.Text;
            if (key == "columns" && _loaded)
            {
                BuildColumnChips();
                // A column search with at least one word opens the column catalog.
                if (ClassicSearch.Words(searchColumns.Text ?? "").Count > 0) SetCatalogOpen(true, false);
            }
            if (key == "filters" && searchFiltersList != null && searchFiltersList.Text != searchFilters.Text)
                searchFiltersList.Text = searchFilters.Text;
            if (key == "filters" && _loaded) { BuildFilterChips(true); UpdateFilterAlertHint(); }
        }

        private void SearchAlertsList_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (searchAlerts != null && searchAlerts.Text != searchAlertsList.Text)
                searchAlerts.Text = searchAlertsList.Text;
        }

        private void SearchFiltersList_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (searchFilters != null && searchFilters.Text != searchFiltersList.Text)
                searchFilters.Text = searchFiltersList.Text;
        }

        private void SearchColumnsList_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (searchColumns != null && searchColumns.Text != searchColumnsList.Text)
                searchColumns.Text = searchColumnsList.Text;
        }

        private void ApplySearch(string key)
        {
            ICollectionView view;
            TextBox box;
            // Keys with no registered view or box are ignored.
            if (!_searchViews.TryGetValue(key, out view) || !_searchBoxes.TryGetValue(key, out box)) return;
            var term = (box.Text ?? "").Trim();
            // A term with no words removes the filter, so every row shows again.
            if (ClassicSearch.Words(term).Count == 0) { view.Filter = null; return; }
            // Only the alert, filter, column and sort searches also match through the manager's
            // keyword search. Strategy and list searches match on title and detail alone.
            var byKeyword = key == "alerts" || key == "filters" || key == "columns" || key == "sort" ? KeywordHits(term) : null;
            view.Filter = o => RowMatches((McRow)o, term, byKeyword);
        }

        private HashSet<object> KeywordHits(string term)
        {
            // A failing keyword search returns null, which RowMatches treats as no hits, so
            // matching falls back to text alone.
            try { return _manager.Search(new[] { term }); }
            catch (Exception) { return null; }
        }

        private bool RowMatches(McRow row, string term, HashSet<object> byKeyword)
        {
            // Rows that are not FirstOfColumn never pass while a filter is on. Other rows pass on
            // a title or detail text match, or else when the object looked up for their kind is
            // among the keyword hits.
            if (!row.FirstOfColumn) return false;
            if (ClassicSearch.Matches(term, row.Title, row.Detail)) return true;
            if (byKeyword == null || byKeyword.Count == 0) return false;
            object source = null;
            switch (row.Kind)
            {
                case McKind.AlertSelected:
                case McKind.AlertAvailable:
                    Alert alert;
                    // A null key is turned into "" before the lookup.
                    if (_alertByCode.TryGetValue(row.Key ?? "", out alert)) source = alert;
                    break;
                case McKind.FilterActive:
                case McKind.FilterAvailable:
                // Sort choices are filters, so they are looked up in the filter catalog.
                case McKind.SortChoice:
                    Filter filter;
                    if (_filterByCode.TryGetValue(row.Key ?? "", out filter)) source = filter;
                    break;
                case McKind.ColumnVisible:
                case McKind.ColumnAvailable:
                    IDisplayColumn column;
                    if (_columnByCode.TryGetValue(row.Key ?? "", out column)) source = column;
                    // Kinds not listed here have no source and fail the keyword match.
                    break;
            }
            return source != null && byKeyword.Contains(source);
        }

        #endregion

        // ------------------------------------------------------------------
        // Changes and undo
        // ------------------------------------------------------------------

        #region Changes

        private static AlertDirection LeanOf(string title, string detail)
        {
            // The icon chosen for the title and detail sets the lean: trend down is bearish, trend
            // up is bullish, and anything else is either.
            switch (ChannelIcons.For(title, detail))
            {
                case ChannelIcon.TrendDown: return AlertDirection.Bearish;
                case ChannelIcon.TrendUp: return AlertDirection.Bullish;
                default: return AlertDirection.Either;
            }
        }

        // Adds what a shape idea needs and returns what it added, in words.
        private List<string> ApplyStarter(PrepairedStrategy s, AlertDirection lean,
            string pattern = null, int patternDirection = 0)
        {
            // Bounds whose code is not in the filter catalog are skipped. So is any filter that
            // already has a minimum or maximum, which keeps the user's own bounds.
            var added = new List<string>();
            var check = new StarterCheck();
            foreach (var bound in ChannelStarter.Filters(SearchCatalog()))
            {
                Filter filter;
                if (!_filterByCode.TryGetValue(bound.Code, out filter)) continue;
                if (s.MinFilters.ContainsKey(filter) || s.MaxFilters.ContainsKey(filter)) continue;
                if (bound.Min != null) s.MinFilters[filter] = bound.Min;
                if (bound.Max != null) s.MaxFilters[filter] = bound.Max;
                added.Add(bound.Phrase);

                // What we asked for is checked later, and loosened only if nothing matched.
                var kind = ColumnTitle(filter);
                // Each added filter is classed for later loosening by its title: relative volume,
                // price, or anything else as volume. A later filter of the same class overwrites
                // the earlier code, so the check keeps the last one of each class.
                if (kind.StartsWith("Relative Volume", StringComparison.OrdinalIgnoreCase)) check.RelativeVolume = bound.Code;
                else if (kind.StartsWith("Price", StringComparison.OrdinalIgnoreCase)) check.Price = bound.Code;
                else check.Volume = bound.Code;

                IDisplayColumn column;
                // A matching column is added only when the strategy doesn't already show it.
                if (_columnByCode.TryGetValue(bound.Code, out column) && !s.Columns.Any(c => c.InternalCode == bound.Code))
                    s.Columns.Add(column);
            }

            var alerting = s as AlertStrategy;
            if (alerting != null)
            {
                // With a pattern, candle alerts are chosen for it. Without one, alerts for the
                // lean are added only when the strategy has none yet; otherwise nothing is added.
                var codes = pattern != null
                    ? ChannelStarter.CandleAlerts(pattern, patternDirection, SearchAlertCatalog())
                    : (alerting.Alerts.Count == 0 ? ChannelStarter.AlertsFor(lean, SearchAlertCatalog())
                                                  : new List<string>());
                if (codes.Count > 0)
                {
                    // A Pattern shape replaces the alerts that were there.
                    if (pattern != null) { alerting.Alerts.Clear(); alerting.AlertQuality.Clear(); }
                    var names = new List<string>();
                    foreach (var code in codes)
                    {
                        Alert alert;
                        // Codes missing from the alert catalog are skipped. The "alerts:" note
                        // appears only if at least one alert was actually added.
                        if (!_alertByCode.TryGetValue(code, out alert)) continue;
                        alerting.Alerts.Add(alert);
                        names.Add(alert.Description);
                    }
                    if (names.Count > 0) added.Add("alerts: " + string.Join(", ", names));
                }
            }

            var top = s as TopListStrategy;
            if (top != null && top.SortBy == null)
            {
                // A top list with no sort gets the first catalog filter whose title starts with
                // "Change from the Close (%)". Bearish ideas rank smallest first, while bullish or
                // either rank biggest first.
                var sort = (_manager.FiltersInOrder ?? new List<Filter>())
                    .FirstOrDefault(f =>
                        System.Text.RegularExpressions.Regex.IsMatch(ColumnTitle(f), @"^Change from the Close \(%\)", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
                if (sort != null)
                {
                    top.SortBy = sort;
                    top.BiggestOnTop = lean != AlertDirection.Bearish;
                    added.Add("ranked by " + sort.LongDescription);
                }
            }

            // The check is kept only when the launch preview is showing. Otherwise it is
            // discarded.
            _starterCheck = ShowsLaunchPreview ? check : null;

            return added;
        }

        private static string StarterNote(List<string> added)
        {
            // Added ["price over 5", "alerts: Gap up"] gives " Added to make it work: price over
            // 5; alerts: Gap up." The leading space lets it be appended to a message, and an empty
            // list gives "".
            return added.Count == 0 ? "" : " Added to make it work: " + string.Join("; ", added) + ".";
        }

        private void KeepStarterNotice(string notice)
        {
            var check = _starterCheck;
            if (check != null) check.Notice = notice;
        }

        /// <summary>
        /// Called with the preview's match count. A negative count drops the check silently. A
        /// positive count ends the check and reports any loosening done. Zero loosens one more
        /// step.
        /// </summary>
        private void StarterPreviewCount(int count)
        {
            var check = _starterCheck;
            if (check == null) return;
            if (count < 0) { _starterCheck = null; return; }
            if (count > 0)
            {
                _starterCheck = null;
                if (check.Loosened.Count > 0)
                    Notice(check.Notice + " Nothing matched at first, so it " + string.Join(", then ", check.Loosened) + ". Undo brings back what you had.", false);
                return;
            }
            // Once Asked exceeds MostLoosenSteps, or no loosening step is left, the check ends
            // with a warning notice.
            if (++check.Asked > MostLoosenSteps || !LoosenOneStep(check))
            {
                _starterCheck = null;
                Notice(check.Notice + " No stock matches right now, even loosened all the way. It fills in as the market moves.", true);
                return;
            }
            // Loosening edits `_work` directly, without pushing undo entries. Pending filter edits
            // are cleared and the page redrawn, and UpdateChrome then calls UpdateLaunchPreview
            // for the loosened setup.
            _pendingFilters.Clear();
            _filterOrder.Clear();
            RebuildAll();
            RebuildShelves();
            UpdateChrome();
            Notice(check.Notice + " Nothing matched yet, so it " + string.Join(", then ", check.Loosened) + "…", false);
        }

        private bool LoosenOneStep(StarterCheck check)
        {
            // inPlay returns a filter only when its code is known and the filter still has a bound
            // on `_work`. This skips steps already taken or filters the user removed.
            Func<string, Filter> inPlay = code =>
            {
                Filter found;
                return code != null && _filterByCode.TryGetValue(code, out found)
                    && (_work.MinFilters.ContainsKey(found) || _work.MaxFilters.ContainsKey(found))
                    ? found : null;
            };

            // Order of loosening: drop relative volume; lower volume to a 100000 minimum with no
            // maximum; drop volume; drop price; drop the first bounded filter in catalog order;
            // finally widen Only or Except to all symbols. It returns false when no step is left.
            var relVol = inPlay(check.RelativeVolume);
            if (relVol != null) { Drop(relVol); check.Loosened.Add("dropped " + relVol.Description); return true; }

            var volume = inPlay(check.Volume);
            if (volume != null && !check.VolumeLowered)
            {
                // The new minimum is stored as text, like the other bound values.
                _work.MinFilters[volume] = "100000";
                _work.MaxFilters.Remove(volume);
                check.VolumeLowered = true;
                check.Loosened.Add("lowered " + volume.Description + " to 100K");
                return true;
            }
            // Once volume has been lowered, its next turn drops it.
            if (volume != null) { Drop(volume); check.Loosened.Add("dropped " + volume.Description); return true; }

            var price = inPlay(check.Price);
            if (price != null) { Drop(price); check.Loosened.Add("dropped " + price.Description); return true; }

            // Anything else the idea carried, in the order it was in the catalog.
            var rest = (_manager.FiltersInOrder ?? new List<Filter>())
                .FirstOrDefault(f => _work.MinFilters.ContainsKey(f) || _work.MaxFilters.ContainsKey(f));
            if (rest != null) { Drop(rest); check.Loosened.Add("dropped " + rest.Description); return true; }

            if (_work.SymbolListDisposition == SymbolListDisposition.Only
                || _work.SymbolListDisposition == SymbolListDisposition.Except)
            {
                // Lists "Tech" and "Energy" give "widened Tech, Energy to all symbols". With no
                // list names it reads "the list".
                var was = string.Join(", ", _work.SymbolLists.Select(l => l.ListName));
                _work.SymbolListDisposition = SymbolListDisposition.AllSymbols;
                _work.SymbolLists.Clear();
                check.Loosened.Add("widened " + (was.Length == 0 ? "the list" : was) + " to all symbols");
                return true;
            }

            return false;
        }

        private void Drop(Filter filter)
        {
            _work.MinFilters.Remove(filter);
            _work.MaxFilters.Remove(filter);
        }

        /// <summary>
        /// The clone is pushed before the change so that Undo restores the state from before the
        /// edit. UpdateChrome runs last so the unsaved-changes state reflects the edit.
        /// </summary>
        private void Mutate(Action change, Action refresh = null)
        {
            txtNotice.Text = "";
            _undo.Push(Clone(_work));
            change();
            if (refresh != null) refresh();
            UpdateChrome();
        }

        /// <summary>
        /// Pending filter edits and their order belong to the replaced strategy, so they are
        /// cleared before the redraw.
        /// </summary>
        private void Replace(PrepairedStrategy next, string notice)
        {
            _undo.Push(Clone(_work));
            _work = next;
            _pendingFilters.Clear();
            _filterOrder.Clear();
            RebuildAll();
            UpdateChrome();
            Notice(notice);
        }

        private void Notice(string text, bool bad = false, bool persistent = true)
        {
            // Bad notices use LossBrush and others WorkingBrush. A resource reference keeps the
            // colour following resource changes.
            txtNotice.SetResourceReference(TextBlock.ForegroundProperty,
                bad ? "LossBrush" : "WorkingBrush");
            txtNotice.Text = text ?? "";
            // Notices that are not persistent pass their text to ClearNoticeLater.
            if (!persistent) ClearNoticeLater(txtNotice.Text);
        }

        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (_undo.Count == 0) return;
            // The popped state is not saved anywhere, so there is no redo.
            _work = _undo.Pop();
            _pendingFilters.Clear();
            _filterOrder.Clear();
            RebuildAll();
            UpdateChrome();
            Notice("Last change undone.");
        }

        private void HookTyping()
        {
            // Passing true registers the handlers for handled events too, so they still run after
            // child controls have marked these events handled.
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(Typing_TextChanged), true);
            AddHandler(Keyboard.LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(Typing_LostFocus), true);
            AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(Typing_KeyDown), true);
        }

        private bool CommitsOnLeaving(TextBox box)
        {
            // Only editable boxes that are enabled number boxes, and the single-symbol box, count
            // as committing their value on leaving.
            return !box.IsReadOnly && (McNumberBox.GetEnabled(box) || box == txtSingleSymbol);
        }

        private void Typing_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Changes before load or during rebuilds are ignored, so text set by code does not
            // count as typing.
            if (!_loaded || _building) return;
            var box = e.OriginalSource as TextBox;
            if (box == null || !box.IsKeyboardFocusWithin || !CommitsOnLeaving(box)) return;
            // Only the first change in a focused box records it. Apply is enabled so the user can
            // press it before the value is committed.
            if (_typing == box) return;
            _typing = box;
            btnApply.IsEnabled = true;
        }

        private void Typing_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Only focus leaving the tracked box ends tracking.
            if (_typing == null || !ReferenceEquals(e.OriginalSource, _typing)) return;
            _typing = null;
            // On the next pass, so the move that lost it can draw the window once for all of it.
            Dispatcher.BeginInvoke((Action)UpdateChrome, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void Typing_KeyDown(object sender, KeyEventArgs e)
        {
            // Return in the tracked box ends tracking the same way losing focus does.
            if (e.Key != Key.Return || _typing == null || !ReferenceEquals(e.OriginalSource, _typing)) return;
            _typing = null;
            Dispatcher.BeginInvoke((Action)UpdateChrome, System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Commits a box that is still being typed in. It pushes the binding to its source and
        /// raises LostFocus so that commit handlers run, then redraws the chrome.
        /// </summary>
        private void TakeTyping()
        {
            var box = _typing;
            if (box == null) return;
            _typing = null;
            box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            box.RaiseEvent(new RoutedEventArgs(UIElement.LostFocusEvent, box));
            UpdateChrome();
        }

        #endregion

        // ------------------------------------------------------------------
        // The header, the button bar and the review page
        // ------------------------------------------------------------------

        #region Chrome

        private void UpdateChrome()
        {
            if (!_loaded) return;
            // Dirty compares config strings, so an edit reversed by hand counts as unchanged.
            bool dirty = SafeConfigString(_work) != _originalString;
            txtSubtitle.Text = string.IsNullOrWhiteSpace(_work.WindowName) ? "Untitled window" : _work.WindowName;
            txtCount.Text = CountSummary() + (dirty ? "   ·   unsaved changes" : "");
            btnUndo.IsEnabled = _undo.Count > 0;
            btnUndo.Visibility = _undo.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            // Apply is enabled when AllowOkayImmediately is set, when there are unsaved changes,
            // or while a box is being typed in.
            btnApply.IsEnabled = AllowOkayImmediately || dirty || _typing != null;
            ShowExchangeState();
            // The review page is not refreshed during a review chip edit.
            if (pageReview.Visibility == Visibility.Visible && !_reviewChipEdit) RefreshReview();
            UpdateLaunchPreview();
        }

        private string CountSummary()
        {
            // Union counts a filter with both a minimum and a maximum once. Minimums on Price and
            // Volume plus a maximum on Price give "2 filters".
            int filters = _work.MinFilters.Keys.Union(_work.MaxFilters.Keys).Count();
            string f = filters + (filters == 1 ? " filter" : " filters");
            string c = _work.Columns.Count + (_work.Columns.Count == 1 ? " column" : " columns");
            var alert = _work as AlertStrategy;
            if (alert != null)
                return alert.Alerts.Count + (alert.Alerts.Count == 1 ? " alert · " : " alerts · ") + f + " · " + c;
            var top = _work as TopListStrategy;
            if (top != null)
                return f + " · " + c + (top.SortBy == null ? "" : " · ranked by " + top.SortBy.Description);
            // A strategy that is neither an alert strategy nor a top list shows only its filter
            // count.
            return f;
        }

        private void RefreshReview()
        {
            if (!_loaded) return;
            var cfg = SafeConfigString(_work);
            // A config string starting with "!unbuildable" is replaced by a message saying the
            // configuration is not complete.
            txtConfigString.Text = cfg.StartsWith("!unbuildable")
                ? "This configuration is not complete yet."
                : cfg;
            BuildReviewSummary();
        }

        #endregion
    }
}
