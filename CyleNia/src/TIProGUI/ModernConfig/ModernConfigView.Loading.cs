/*
 * Sets up the configuration view once its data arrives. It picks the pages for the configuration
 * type and builds radio-button navigation for them. It handles load, unload and keyboard input.
 * When the catalogs arrive, OnCatalogsLoaded works on a clone of the manager's current strategy:
 * it adjusts the clone, snapshots its config string, fills lookup tables and bound list views in
 * BuildCatalogs, then rebuilds every selected list from the clone in RebuildAll. The order matters
 * because the rebuild steps read the code dictionaries and views that BuildCatalogs fills, and
 * _loaded stays false until the first rebuild is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.ModernTheme;
namespace CyleNia.TIProGUI.ModernConfig
{
    public partial class ModernConfigView : UserControl
    {
        /// <summary>
        /// Array order is navigation order, and BuildNav opens on the second entry unless the
        /// search mode picks a page. For example, TopList opens on Strategies. The default branch
        /// covers every type not named here.
        /// </summary>
        public static IReadOnlyList<ConfigPage> PagesFor(ConfigurationType type)
        {
            switch (type)
            {
                case ConfigurationType.TopList:
                    return new[] { ConfigPage.Review, ConfigPage.Strategies, ConfigPage.Filters,
                        ConfigPage.Exchanges, ConfigPage.Symbols, ConfigPage.Columns, ConfigPage.ServerSort };
                case ConfigurationType.MultiStrategy:
                    return new[] { ConfigPage.Filters, ConfigPage.Exchanges, ConfigPage.Symbols };
                case ConfigurationType.Columns:
                    return new[] { ConfigPage.Columns };
                default:
                    return new[] { ConfigPage.Review, ConfigPage.Strategies, ConfigPage.Alerts,
                        ConfigPage.Filters, ConfigPage.Exchanges, ConfigPage.Symbols, ConfigPage.Columns };
            }
        }

        /// <summary>
        /// Any type other than TopList, MultiStrategy or Columns gets the alert title.
        /// </summary>
        private static string TitleFor(ConfigurationType type)
        {
            switch (type)
            {
                case ConfigurationType.TopList:
                    return "Top list configuration";
                case ConfigurationType.MultiStrategy:
                    return "Multistrategy configuration";
                case ConfigurationType.Columns:
                    return "Column configuration";
                default:
                    return "Alert configuration";
            }
        }

        /// <summary>
        /// Pages without a case here show their enum name as the label.
        /// </summary>
        private static string NavTitle(ConfigPage page)
        {
            switch (page)
            {
                case ConfigPage.Symbols: return "Symbols & lists";
                case ConfigPage.Exchanges: return "Exchanges";
                case ConfigPage.Review: return "Your setup";
                case ConfigPage.ServerSort: return "Rank by";
                default: return page.ToString();
            }
        }

        private void BuildNav()
        {
            // _hideColumns drops the Columns page, and _onlyColumns keeps nothing but Columns; the
            // two flags filter independently.
            IReadOnlyList<ConfigPage> pages = PagesFor(_type).Where(delegate (ConfigPage p)
            {
                return (!_hideColumns || p != ConfigPage.Columns) && (!_onlyColumns || p == ConfigPage.Columns);
            }).ToList();
            foreach (ConfigPage page in pages)
            {
                RadioButton item = new RadioButton
                {
                    Content = NavTitle(page),
                    GroupName = "mcnav",
                    Tag = page,
                    Style = (Style)FindResource("Mc.NavItem")
                };
                // Checked fires only when a button becomes selected, including the programmatic
                // IsChecked below, so that is what shows a page. Click fires on every click, even
                // on the already-selected item, where Checked does not fire again; it still clears
                // the start screen and overlays.
                item.Checked += delegate (object s, RoutedEventArgs e) { ShowPage((ConfigPage)((RadioButton)s).Tag); };
                item.Click += delegate (object s, RoutedEventArgs e) { HideStartScreen(); HideEverything(); };
                navPanel.Children.Add(item);
            }
            ConfigPage first;
            // In sentence-search mode the first page is fixed to Review or ServerSort, whether or
            // not it survived the filter above; if it is absent, no button gets checked. Otherwise
            // the second page is chosen, or the only one, as for the Columns type.
            if (SearchReadsSentences)
            {
                first = AllowOkayImmediately ? ConfigPage.Review : ConfigPage.ServerSort;
            }
            else
            {
                first = pages.Count > 1 ? pages[1] : pages[0];
            }
            // Checking the button raises Checked, which calls ShowPage, so the first page is shown
            // through the same path as a user click.
            foreach (RadioButton nav in navPanel.Children.OfType<RadioButton>())
            {
                if (nav.Tag is ConfigPage && (ConfigPage)nav.Tag == first) { nav.IsChecked = true; return; }
            }
        }

        /// <summary>
        /// Collapses every page registered in _pages except the requested one. Review is refreshed
        /// and ServerSort rearranged on each show, so they reflect edits made on other pages.
        /// </summary>
        private void ShowPage(ConfigPage page)
        {
            HideStartScreen();
            HideEverything();
            foreach (KeyValuePair<ConfigPage, FrameworkElement> pair in _pages)
            {
                pair.Value.Visibility = pair.Key == page ? Visibility.Visible : Visibility.Collapsed;
            }
            if (page == ConfigPage.Review) RefreshReview();
            if (page == ConfigPage.ServerSort) ArrangeSort();
            UpdateReviewButton(page);
        }

        /// <summary>
        /// The shortcut to Review appears only if the navigation contains a Review page and it is
        /// not the current page. A MultiStrategy view has no Review page, so the button is always
        /// collapsed there.
        /// </summary>
        private void UpdateReviewButton(ConfigPage showing)
        {
            bool review = navPanel.Children.OfType<RadioButton>()
                .Any(delegate (RadioButton nav) { return nav.Tag is ConfigPage && (ConfigPage)nav.Tag == ConfigPage.Review; });
            btnReview.Visibility = review && showing != ConfigPage.Review ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Navigates by checking the matching button, so ShowPage runs through the Checked handler;
        /// a page not in the navigation is ignored.
        /// </summary>
        private void GoToPage(ConfigPage page)
        {
            foreach (RadioButton nav in navPanel.Children.OfType<RadioButton>())
            {
                if (nav.Tag is ConfigPage && (ConfigPage)nav.Tag == page) { nav.IsChecked = true; return; }
            }
        }


        private void OnViewLoaded(object sender, RoutedEventArgs e)
        {
            // Switches the hosting window's composition target to software rendering, which
            // affects the whole HwndSource and not only this control.
            if (PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource source && source.CompositionTarget != null)
                source.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
            // Loaded can fire more than once for the same control, so each Register is preceded by
            // an Unregister to keep the pairs balanced with the single Unregister in
            // OnViewUnloaded.
            ModernThemeService.Unregister(Resources);
            ModernThemeService.Register(Resources);
            ModernFontService.Unregister(Resources);
            ModernFontService.Register(Resources);
        }

        /// <summary>
        /// Undoes the Loaded registrations, releases icons, stops any preview and abandons the
        /// manager.
        /// </summary>
        private void OnViewUnloaded(object sender, RoutedEventArgs e)
        {
            ModernThemeService.Unregister(Resources);
            ModernFontService.Unregister(Resources);
            ReleaseIcons();
            StopPreview();
            _manager.Abandon();
        }

        /// <summary>
        /// The rename box is checked first, so Escape there ends the rename instead of closing the
        /// view, and Return commits the rename. Return then goes to the first handler that reports
        /// it consumed the key. Only if none does is it turned into a move to the next control, and
        /// only for an editable TextBox.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Escape || e.Key == Key.Return) && e.OriginalSource == txtWindowName)
            {
                e.Handled = true;
                EndRename(e.Key == Key.Return);
                return;
            }
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape anywhere else closes the view with false.
                CloseRequested?.Invoke(false);
                return;
            }
            if (e.Key == Key.Return && SearchEnter(e.OriginalSource))
            {
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Return && e.OriginalSource == searchColumns && AddFirstColumnFound())
            {
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Return && e.OriginalSource == filterAskBox && FilterAskNow()) { e.Handled = true; return; }
            if (e.Key == Key.Return && e.OriginalSource == alertAskBox && AlertAskNow()) { e.Handled = true; return; }
            // Read-only text boxes and non-text sources leave Return unhandled.
            if (e.Key == Key.Return && e.OriginalSource is TextBox box && !box.IsReadOnly)
            {
                e.Handled = true;
                box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }
        }

        /// <summary>
        /// With no current settings, a blank strategy is created: a TopListStrategy for the TopList
        /// type, an AlertStrategy for every other type. Any exception puts its message on the
        /// loading overlay; if it happens before the overlay is collapsed, the overlay stays in
        /// place with the text.
        /// </summary>
        private void OnCatalogsLoaded()
        {
            try
            {
                PrepairedStrategy current = _manager.CurrentSettings ?? (_type == ConfigurationType.TopList
                    ? (PrepairedStrategy)new TopListStrategy() : new AlertStrategy());
                // The window name is captured from the manager's object before cloning, so later
                // edits to _work do not change it.
                _windowNameAtOpen = current.WindowName;
                _work = Clone(current);
                PreselectStandardExchanges(_work);
                KeepColumnOrder(_work, _initialConfig);
                // The snapshot is taken after the exchange preselection and column reordering, so
                // it already includes those adjustments.
                _originalString = SafeConfigString(_work);
                BuildCatalogs();
                RebuildAll();
                // _loaded becomes true only after RebuildAll, so the first rebuild skips the
                // guide, quick-add and chip updates. Those are called directly below instead.
                loadingOverlay.Visibility = Visibility.Collapsed;
                _loaded = true;
                BuildFilterChips(false);
                UpdateChrome();
                UpdateSearchCard();
                ShowStartScreen();
                // Focus is queued at Input priority so it runs after the page visibility changes
                // above have been processed.
                if (SearchReadsSentences && pageStrategies.Visibility == Visibility.Visible)
                    Dispatcher.BeginInvoke((Action)delegate { searchStrategies.Focus(); },
                        System.Windows.Threading.DispatcherPriority.Input);
                RebuildAlertGuide();
                BuildColumnChips();
                RebuildRankShelves();
            }
            catch (Exception ex)
            {
                txtLoading.Text = "Could not read the configuration: " + ex.Message;
            }
        }

        /// <summary>
        /// Reorders the strategy's columns to follow the codes listed in the config string. With
        /// fewer than two chosen codes or fewer than two columns, no order can differ, so it
        /// returns. The list is cleared and refilled in place, so anyone holding strategy.Columns
        /// sees the new order.
        /// </summary>
        private static void KeepColumnOrder(PrepairedStrategy strategy, string config)
        {
            IReadOnlyList<string> chosen = CyleNia.TIProGUI.SymbolPlus.AlertConfigColumns.ShowCodes(config);
            if (chosen.Count < 2 || strategy.Columns.Count < 2) return;
            List<IDisplayColumn> ordered = CyleNia.TIProGUI.SymbolPlus.AlertConfigColumns.InOrder(
                strategy.Columns, delegate (IDisplayColumn c) { return c.InternalCode; }, chosen);
            strategy.Columns.Clear();
            strategy.Columns.AddRange(ordered);
        }


        /// <summary>
        /// Maps each filter code to the categories whose keyword hits include that filter. A filter
        /// matched by two categories lists both, non-Filter hits are skipped, and a category with a
        /// null hit set adds nothing.
        /// </summary>
        private Dictionary<string, List<string>> CategoriesOfFilters()
        {
            Dictionary<string, List<string>> result = new Dictionary<string, List<string>>();
            foreach (string category in _manager.CategoriesFilters ?? new string[0])
            {
                HashSet<object> hits = KeywordHits(category);
                if (hits == null) continue;
                foreach (object hit in hits)
                {
                    Filter filter = hit as Filter;
                    if (filter == null) continue;
                    List<string> list;
                    if (!result.TryGetValue(filter.InternalCode, out list)) result[filter.InternalCode] = list = new List<string>();
                    list.Add(category);
                }
            }
            return result;
        }

        /// <summary>
        /// Filters use their long description as the raw name. A suffix is added only when that raw
        /// name is shared by more than one column. The suffix is the trimmed units, or the internal
        /// code when units are blank. For example, two columns named Volume, one with units
        /// "shares", give "Volume (shares)". The suffix is not added if the title already contains
        /// it.
        /// </summary>
        private string ColumnTitle(IDisplayColumn column)
        {
            string raw = column is Filter ? ((Filter)column).LongDescription : column.Description;
            string title = ColumnCatalogOrder.Title(column.InternalCode, raw);
            if (!_sharedColumnNames.Contains(raw ?? "")) return title;
            string tag = (column as Filter)?.Units;
            string code = string.IsNullOrWhiteSpace(tag) ? column.InternalCode : tag.Trim();
            return title.Contains("(" + code + ")") ? title : (title + " (" + code + ")");
        }

        /// <summary>
        /// Anything that is not a TopListStrategy is copied as an AlertStrategy.
        /// </summary>
        private static PrepairedStrategy Clone(PrepairedStrategy s)
        {
            TopListStrategy tl = s as TopListStrategy;
            if (tl == null) return new AlertStrategy(s);
            return new TopListStrategy((PrepairedStrategy)tl);
        }

        /// <summary>
        /// A strategy that cannot build its string gets a marker with a fresh Guid, so two failed
        /// snapshots never compare equal.
        /// </summary>
        private static string SafeConfigString(PrepairedStrategy s)
        {
            try { return s.MakeConfigString(); } catch { return "!unbuildable:" + Guid.NewGuid(); }
        }

        /// <summary>
        /// Null and empty parts are dropped before joining: Join("a", null, "b") gives "a · b".
        /// </summary>
        private static string Join(params string[] parts)
        {
            return string.Join(" · ", parts.Where(delegate (string p) { return !string.IsNullOrEmpty(p); }));
        }

        /// <summary>
        /// Fills the code lookups, the available-row lists and the bound views from the manager's
        /// catalogs. Null catalogs are treated as empty, and a repeated InternalCode overwrites the
        /// earlier dictionary entry.
        /// </summary>
        private void BuildCatalogs()
        {
            FindIcons();
            foreach (Alert alert in _manager.AlertsInOrder ?? new List<Alert>())
            {
                _alertByCode[alert.InternalCode] = alert;
                _availAlerts.Add(new McRow{ Kind = McKind.AlertAvailable, Key = alert.InternalCode, Title = alert.Description,
                    Detail = alert.HasFilter() ? "Threshold: " + alert.FilterDescription : null,
                    SmartName = true, AlertIconFactory = AlertIconFor(alert.InternalCode) });
            }
            // Collects raw names used by more than one filter or display-only field. A null name
            // counts as the empty string. ColumnTitle uses this set to decide when to add a
            // suffix.
            _sharedColumnNames = new HashSet<string>((from c in ((_manager.FiltersInOrder ?? new List<Filter>()).Cast<IDisplayColumn>())
                .Concat((_manager.DisplayOnlyFieldsInOrder ?? new List<DisplayOnlyField>()).Cast<IDisplayColumn>())
                group c by ((c is Filter ? ((Filter)c).LongDescription : c.Description) ?? "") into g where g.Count() > 1 select g.Key));
            foreach (Filter filter in _manager.FiltersInOrder ?? new List<Filter>())
            {
                _filterByCode[filter.InternalCode] = filter;
                _columnByCode[filter.InternalCode] = filter;
                // Records each filter's index in _sortRows before adding it, so the position
                // matches the row's place in the sort list.
                _sortPosition[filter.InternalCode] = _sortRows.Count;
                _sortRows.Add(new McRow{ Kind = McKind.SortChoice, Key = filter.InternalCode, Title = ColumnTitle(filter), SmartName = true});
            }
            foreach (DisplayOnlyField field in _manager.DisplayOnlyFieldsInOrder ?? new List<DisplayOnlyField>())
                _columnByCode[field.InternalCode] = field;
            // Display-only fields come before filters in the column catalog. In the filter catalog
            // below, no entry is treated as display-only.
            IEnumerable<IDisplayColumn> displayColumns = (_manager.DisplayOnlyFieldsInOrder ?? new List<DisplayOnlyField>()).Cast<IDisplayColumn>()
                .Concat((_manager.FiltersInOrder ?? new List<Filter>()).Cast<IDisplayColumn>());
            Dictionary<string, List<string>> categoriesOf = CategoriesOfFilters();
            Func<IDisplayColumn, IEnumerable<string>> categoriesFor = delegate (IDisplayColumn column)
            { List<string> found; return categoriesOf.TryGetValue(column.InternalCode, out found) ? found : null; };
            foreach (var placed in ColumnGroups.Arrange(displayColumns,
                delegate (IDisplayColumn column) { return column.InternalCode; }, ColumnTitle,
                delegate (IDisplayColumn column) { return column is DisplayOnlyField; }, categoriesFor))
                _availColumns.Add(new McRow { Kind = McKind.ColumnAvailable, Key = placed.Column.InternalCode,
                    Title = ColumnTitle(placed.Column), Group = placed.Group, FirstOfColumn = placed.First,
                    SmartName = true });
            // Arrange can place one column in several groups. Only rows marked FirstOfColumn are
            // counted, so a column in two categories counts once.
            _availColumnCount = _availColumns.Count(delegate (McRow row) { return row.FirstOfColumn; });
            foreach (var placed in ColumnGroups.Arrange((_manager.FiltersInOrder ?? new List<Filter>()).Cast<IDisplayColumn>(),
                delegate (IDisplayColumn column) { return column.InternalCode; }, ColumnTitle,
                delegate { return false; }, categoriesFor))
                _availFilters.Add(new McRow { Kind = McKind.FilterAvailable, Key = placed.Column.InternalCode,
                    Title = ColumnTitle(placed.Column), Group = placed.Group, FirstOfColumn = placed.First,
                    SmartName = true,
                    MinIconFactory = FilterIconFor((placed.Column as Filter)?.MinCode), MaxIconFactory = FilterIconFor((placed.Column as Filter)?.MaxCode) });
            _availFilterCount = _availFilters.Count(delegate (McRow row) { return row.FirstOfColumn; });
            foreach (SymbolList list in _manager.SymbolListsInOrder ?? new List<SymbolList>())
                _listByCode[list.InternalCode] = list;
            foreach (Exchange exchange in _manager.ExchangesInOrder ?? new List<CyleNia.ZenbeLio.Configuration.Exchange>())
                _exchangeByCode[exchange.InternalCode] = exchange;
            // Alerts, filters and columns are registered for search under their keys. Filters and
            // columns are also grouped by each row's Group value.
            BindView(listAlertsAvailable, "alerts", _availAlerts);
            BindView(listFiltersAvailable, "filters", _availFilters).GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            BindView(listColumnsAvailable, "columns", _availColumns).GroupDescriptions.Add(new PropertyGroupDescription("Group"));
            _sortView = BindView(listSortChoices, "sort", _sortRows);
            BuildStrategyRows();
            ApplyAllIcons();
        }

        /// <summary>
        /// Walks the strategy tree, turning folders into a path and leaves into rows. An unnamed
        /// folder adds nothing to the path, so unnamed root, then Momentum, then Gaps yields
        /// "Momentum / Gaps". For the badge, the current-settings marker wins over "Start blank",
        /// which wins over the path. Leaves without a prepared strategy are listed but marked
        /// unusable.
        /// </summary>
        private void FlattenStrategies(StrategyNode node, string path, List<McRow> rows)
        {
            if (node.IsFolder())
            {
                string here = string.IsNullOrEmpty(node.Name) ? path : (path.Length == 0 ? node.Name : path + " / " + node.Name);
                if (node.Children != null)
                    foreach (StrategyNode child in node.Children) FlattenStrategies(child, here, rows);
                return;
            }
            bool current = node.Icon == ":)";
            rows.Add(new McRow{ Kind = McKind.Strategy, Tag = node, Title = node.Name,
                Detail = FirstLine(node.Description),
                Badge = current ? "Current settings" : node.UserMustModify ? "Start blank" : path,
                CanUse = node.PrepairedStrategy != null });
        }

        /// <summary>
        /// Returns the first non-blank line, trimmed. For example, "\r\n  Gap up\r\nmore" gives
        /// "Gap up". Blank or null text gives null.
        /// </summary>
        private static string FirstLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            return text.Replace("\r", "").Split('\n').FirstOrDefault(delegate (string l) { return l.Trim().Length > 0; })?.Trim();
        }

        /// <summary>
        /// The view tracks a new ObservableCollection copied from rows, so later changes to the
        /// passed list do not appear in the list box. A null key skips search registration;
        /// otherwise the current search is applied at once.
        /// </summary>
        private ICollectionView BindView(ListBox list, string searchKey, IEnumerable<McRow> rows)
        {
            var collection = new System.Collections.ObjectModel.ObservableCollection<McRow>(rows);
            ICollectionView view = CollectionViewSource.GetDefaultView(collection);
            list.ItemsSource = view;
            if (searchKey != null)
            {
                _searchViews[searchKey] = view;
                _searchListBoxes[searchKey] = list;
                ApplySearch(searchKey);
            }
            return view;
        }

        /// <summary>
        /// _building is set for the whole rebuild and reset in finally, even if a step throws.
        /// EnsureFilterOrder must run before RebuildFilters, which walks _filterOrder and indexes
        /// _filterByCode with each code.
        /// </summary>
        private void RebuildAll()
        {
            _building = true;
            try
            {
                EnsureFilterOrder();
                RebuildAlerts();
                RebuildFilters();
                RebuildSymbols();
                RebuildColumns();
                RebuildSort();
                SyncAdded();
                txtWindowName.Text = _work.WindowName ?? "";
            }
            finally
            {
                _building = false;
            }
        }

        /// <summary>
        /// Selected alerts follow catalog order, not the strategy's own order, and alerts missing
        /// from the catalog are not shown. A top-list strategy yields an empty list. An alert with
        /// no recorded quality shows the display form of null.
        /// </summary>
        private void RebuildAlerts()
        {
            AlertStrategy strategy = _work as AlertStrategy;
            List<McRow> selected = new List<McRow>();
            if (strategy != null)
            {
                foreach (Alert alert in (_manager.AlertsInOrder ?? new List<Alert>())
                    .Where(delegate (Alert a) { return strategy.Alerts.Contains(a); }))
                {
                    string quality;
                    strategy.AlertQuality.TryGetValue(alert, out quality);
                    selected.Add(new McRow{ Kind = McKind.AlertSelected, Key = alert.InternalCode, Title = alert.Description,
                        Detail = alert.HasFilter() ? alert.FilterDescription : null,
                        HasValue1 = alert.HasFilter(), Value1 = NumberEntry.Display(quality), SmartName = true,
                        AlertIconFactory = AlertIconFor(alert.InternalCode), Edited = OnRowEdited});
                }
            }
            listAlertsSelected.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<McRow>(selected);
            ApplyIcons(listAlertsSelected);
            lblAlertsSelected.Text = "SELECTED (" + selected.Count + ")";
            lblAlertsAvailable.Text = "AVAILABLE (" + _availAlerts.Count + ")";
            BuildAlertCards();
            if (_loaded)
            {
                RebuildAlertGuide();
                UpdateAlertQuickAdd();
            }
        }

        /// <summary>
        /// An unknown code is never active. A known filter is active when it has a minimum, a
        /// maximum, or is pending in _pendingFilters.
        /// </summary>
        private bool IsActiveFilter(string code)
        {
            Filter filter;
            if (!_filterByCode.TryGetValue(code, out filter)) return false;
            return _work.MinFilters.ContainsKey(filter) || _work.MaxFilters.ContainsKey(filter) || _pendingFilters.Contains(code);
        }

        /// <summary>
        /// Keeps the existing order of filters that are still active and appends newly active ones
        /// in catalog order. For example, [B, A] with A cleared and C newly set becomes [B, C].
        /// </summary>
        private void EnsureFilterOrder()
        {
            _filterOrder.RemoveAll(delegate (string c) { return !IsActiveFilter(c); });
            foreach (Filter filter in _manager.FiltersInOrder ?? new List<Filter>())
                if (IsActiveFilter(filter.InternalCode) && !_filterOrder.Contains(filter.InternalCode))
                    _filterOrder.Add(filter.InternalCode);
        }

        /// <summary>
        /// Builds one row per code in _filterOrder, showing the minimum and maximum with their
        /// icons, and updates the counters, cards and, once loaded, the chips.
        /// </summary>
        private void RebuildFilters()
        {
            List<McRow> active = new List<McRow>();
            foreach (string code in _filterOrder)
            {
                Filter filter = _filterByCode[code];
                string min, max;
                _work.MinFilters.TryGetValue(filter, out min);
                _work.MaxFilters.TryGetValue(filter, out max);
                active.Add(new McRow{ Kind = McKind.FilterActive, Key = code, Title = ColumnTitle(filter), Name = ColumnCatalogOrder.Title(filter.InternalCode, filter.Description),
                    Units = string.IsNullOrWhiteSpace(filter.Units) ? "" : "(" + filter.Units.Trim() + ")",
                    SmartName = true,
                    MinIconFactory = FilterIconFor(filter.MinCode), MaxIconFactory = FilterIconFor(filter.MaxCode),
                    Value1 = NumberEntry.Display(min), Value2 = NumberEntry.Display(max), Edited = OnRowEdited });
                // Flags the row just added. For example, a minimum of 10 and a maximum of 5 mark
                // it inverted.
                active[active.Count - 1].Inverted = IsInverted(active[active.Count - 1].Value1, active[active.Count - 1].Value2);
            }
            listFiltersSelected.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<McRow>(active);
            ApplyIcons(listFiltersSelected);
            lblFiltersSelected.Text = "ACTIVE (" + active.Count + ")";
            lblFiltersAvailable.Text = "AVAILABLE (" + _availFilterCount + ")";
            BuildFilterCards();
            if (_loaded) BuildFilterChips(false);
        }

        /// <summary>
        /// Delegates to NumberEntry so bounds are parsed the same way they are displayed.
        /// </summary>
        private static bool TryNumber(string text, out double value)
        {
            return NumberEntry.TryParse(text, out value);
        }

        /// <summary>True when both bounds are numbers and the low end came out above the high end.</summary>
        private static bool IsInverted(string min, string max)
        {
            double lo, hi;
            // Equal bounds such as 5 and 5 are not inverted, and a blank or non-numeric bound
            // makes the result false.
            return TryNumber(min, out lo) && TryNumber(max, out hi) && lo > hi;
        }
    }
}
