/*
 * Runs the configuration window's live preview and two chip pickers: the fields a top-list
 * strategy ranks by, and the symbol lists a strategy watches or leaves out. The working strategy
 * is turned into a config string and sent as an 8-row top-list request. Replies come back through
 * PreviewArrived, which drops any reply whose token is not the latest and fills both preview
 * panels. The rank and list shelves are rebuilt from scratch after each change, using per-shelf
 * "shown" counts and open-folder state that are kept in fields between rebuilds. Each choice is
 * applied through Mutate, together with a callback that refreshes the view.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.ModernConfig
{
    partial class ModernConfigView
    {
        #region Live preview

        /// <summary>
        /// Does nothing until the view is loaded and the launch preview is showing. Alert
        /// strategies are not sent as they are: the strategy from ScannerPreviewStrategy(8) is sent
        /// instead, and a null from it means no preview at all. Requests are keyed by their config
        /// string, so calling this again with no change sends nothing.
        /// </summary>
        private void AskForPreview()
        {
            if (!_loaded || !ShowsLaunchPreview)
            {
                return;
            }
            PrepairedStrategy asked = _work;
            if (_work is AlertStrategy)
            {
                asked = ScannerPreviewStrategy(8);
                if (asked == null)
                {
                    ShowPreviewRows(null, "Preview unavailable");
                    return;
                }
            }
            string request = SafeConfigString(asked);
            // A config still marked unbuildable shows "Not complete yet" and sends nothing.
            // _previewAskedFor is left untouched, so the first buildable version that follows is
            // always asked for.
            if (request.StartsWith("!unbuildable", StringComparison.Ordinal))
            {
                ShowPreviewRows(null, "Not complete yet");
                return;
            }
            // The same config string was already asked for, so its reply is either shown or on its
            // way.
            if (request == _previewAskedFor)
            {
                return;
            }
            // This is recorded before the send. If Send throws, this same config is not retried
            // until the string changes.
            _previewAskedFor = request;
            // Cancelling the old question here, together with the token check in PreviewArrived,
            // means only the newest reply ever reaches the screen.
            _previewToken?.Cancel();
            txtLaunchStatus.Text = "Asking the servers…";
            try
            {
                // ResultCount 8 matches the 8-row cap in PreviewArrived. OutsideMarketHours is
                // only true when the strategy sent is a TopListStrategy that asks for it; for any
                // other strategy the null-conditional gives false.
                TopListRequest question = new TopListRequest()
                {
                    Collaborate = TopListTimeFrame.Strip(request),
                    SaveToMru = false,
                    Streaming = false,
                    SkipMetaData = false,
                    ResultCount = 8,
                    OutsideMarketHours = (asked as TopListStrategy)?.OutsideMarketHours == true
                };
                question.AddStandardRowDataColumns();
                PreviewListener listener = new PreviewListener(this);
                _previewToken = question.Send(_connectionMaster.SendManager, listener, null);
                // The listener gets its token only after Send returns.
                listener.Token = _previewToken;
            }
            catch (Exception)
            {
                ShowPreviewRows(null, "Preview unavailable");
            }
        }

        /// <summary>
        /// Builds at most 8 display rows with 1-based ranks. Each row shows its symbol and up to
        /// three value columns: the first three columns in metadata order that are neither the
        /// symbol nor D_Name. For example, with metadata Symbol, D_Name, Price, Change, Volume,
        /// Gap, the shown columns are Price, Change and Volume. Blank formatted values are dropped
        /// before the values are joined with three spaces.
        /// </summary>
        private void PreviewArrived(TopListRequest.Token token, List<CyleNia.MiscSupport.RowData> rows)
        {
            if (token != _previewToken)
            {
                return; // A newer question went out. This belongs to no one now.
            }
            // A reply without metadata still shows ranks and symbols, just with no values.
            IList<ColumnInfo> columns = token.GetMetaData()?.Columns ?? new List<ColumnInfo>();
            if (_previewFormatter == null)
            {
                // The formatter is created once and reused for every later reply.
                _previewFormatter = new AlertCellFormatter(GuiEnvironment.GetGeneralInfo(_connectionMaster.SendManager));
            }
            List<ColumnInfo> shown = columns.Where(c => c.InternalCode != SymbolCode && c.InternalCode != "D_Name").Take(3).ToList();
            List<LaunchRow> launch = new List<LaunchRow>();
            int number = 0;
            foreach (CyleNia.MiscSupport.RowData row in rows ?? new List<CyleNia.MiscSupport.RowData>())
            {
                if (++number > 8)
                {
                    break;
                }
                launch.Add(new LaunchRow
                {
                    Rank = number.ToString(),
                    Symbol = CommonAlertFields.GetSymbol(row, ""),
                    Values = string.Join("   ", shown.Select(c => _previewFormatter.Format(c, row)).Where(v => !string.IsNullOrWhiteSpace(v)))
                });
            }
            // An empty reply reads "No stocks match right now"; otherwise the status is the local
            // time in the current culture's long time format. KeepPreviewRows receives the full,
            // unformatted rows and columns.
            ShowPreviewRows(launch, launch.Count == 0 ? "No stocks match right now" : "As of " + DateTime.Now.ToString("T"));
            KeepPreviewRows(rows, columns);
        }

        /// <summary>
        /// Both panels get the same status text. The launch panel shows the first 3 rows and the
        /// setup panel the first 5; with 8 rows, launch shows 3, setup shows 5 and the count passed
        /// on is 8. A null list clears both panels and passes -1, which tells "no preview" apart
        /// from zero matches.
        /// </summary>
        private void ShowPreviewRows(List<LaunchRow> rows, string status)
        {
            launchRows.ItemsSource = rows == null ? new List<LaunchRow>() : rows.Take(3).ToList();
            txtLaunchStatus.Text = status;
            setupRows.ItemsSource = rows == null ? new List<LaunchRow>() : rows.Take(5).ToList();
            txtSetupStatus.Text = status;
            StarterPreviewCount(rows == null ? -1 : rows.Count);
        }

        /// <summary>
        /// Clearing the token means a reply still in flight fails the token check in PreviewArrived
        /// and is ignored.
        /// </summary>
        private void StopPreview()
        {
            _previewTimer?.Stop();
            _previewToken?.Cancel();
            _previewToken = null;
        }

        #endregion

        /// <summary>
        /// Helper that builds case-insensitive, culture-invariant patterns.
        /// </summary>
        private static Regex R(string pattern)
        {
            return new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        #region Rank by

        /// <summary>
        /// A Tag of "all" switches to the full grouped list; any other tag, or none, returns to the
        /// shelves. The view is rebuilt only once it has loaded.
        /// </summary>
        private void RankView_Checked(object sender, RoutedEventArgs e)
        {
            _rankShowAll = (sender as FrameworkElement)?.Tag as string == "all";
            if (_loaded) { RebuildRankShelves(); }
        }

        // Where every chip Lands: turn on a filter, hide or show a column, or — if this is the shelf
        // the chip sits on — switch what is ranked. One place, so a chip never does two of these.
        private void Chip_Click(object sender, RoutedEventArgs e)
        {
            ChannelTile tile = (sender as FrameworkElement)?.DataContext as ChannelTile;
            // "Show more" tiles carry no Row, so a click on one ends here.
            if (tile?.Row == null || !_loaded) { return; }
            if (tile.Row.Kind == McKind.FilterAvailable) { AddFilterFromChip(tile.Row.Key); return; }
            if (tile.Row.Kind == McKind.ColumnAvailable) { ToggleColumnChip(tile.Row.Key); return; }
            // Every other kind, including the SortChoice rows made by RankTile, counts as choosing
            // what to rank by.
            RankChannel_Click(tile);
        }

        /// <summary>
        /// Groups every available filter by its Group, using "Other" when it has none, with no
        /// paging. Rows whose key has no entry in _filterByCode are skipped. While searching, a row
        /// stays if its title matches the term or its filter is among the keyword hits. Rows are
        /// not limited to FirstOfColumn, so one field can show up under several rows; that is why
        /// the caller counts distinct keys. The current field is drawn with the lit chip brushes,
        /// and groups left empty are dropped.
        /// </summary>
        private List<ChannelShelf> AllRankGroups(string current, bool biggest, string term, bool searching)
        {
            HashSet<object> keywordHits = searching ? KeywordHits(term) : null;
            List<ChannelShelf> groups = new List<ChannelShelf>();
            foreach (IGrouping<string, McRow> shelf in _availFilters.GroupBy(r => r.Group ?? "Other"))
            {
                ChannelShelf group = new ChannelShelf { Key = "rank:all:" + shelf.Key, Title = shelf.Key };
                foreach (McRow row in shelf)
                {
                    if (!_filterByCode.TryGetValue(row.Key, out Filter filter))
                    {
                        continue;
                    }
                    if (searching && !ClassicSearch.MatchesOrContains(term, new[] { row.Title }) && (keywordHits == null || !keywordHits.Contains(filter)))
                    {
                        continue;
                    }
                    ChannelTile tile = RankTile(filter, current, biggest);
                    bool here = filter.InternalCode == current;
                    tile.ChipBackground = here ? ChipLit : ChipQuiet;
                    tile.ChipBorder = here ? ChipLitEdge : ChipEdge;
                    group.Tiles.Add(tile);
                }
                if (group.Tiles.Count == 0) { continue; }
                group.CountText = group.Tiles.Count.ToString("N0") + (group.Tiles.Count == 1 ? " field" : " fields");
                groups.Add(group);
            }
            // Backgrounds are assigned after empty groups are removed, so g and i are the
            // positions actually on screen.
            for (int g = 0; g < groups.Count; g++)
            {
                for (int i = 0; i < groups[g].Tiles.Count; i++)
                {
                    groups[g].Tiles[i].Background = ChannelBrush(g, i, groups[g].Tiles[i].Icon);
                }
            }
            return groups;
        }

        private void RebuildRankShelves()
        {
            // Only top-list strategies have something to rank by.
            if (rankShelves == null || !(_work is TopListStrategy top)) { return; }
            if (rankCounts.ItemsSource == null)
            {
                // The count buttons are filled once, as invariant-culture strings, so
                // RankCount_Click can parse them back the same way.
                rankCounts.ItemsSource = RankCountChoices.Select(n => n.ToString(CultureInfo.InvariantCulture)).ToList();
            }
            string current = top.SortBy?.InternalCode;
            string term = (searchSort.Text ?? "").Trim();
            // A term made only of whitespace or non-words does not count as a search.
            bool searching = ClassicSearch.Words(new[] { term }).Count > 0;
            int total = _availFilterCount;
            McHint.SetText(searchSort, "Search all " + total.ToString("N0") + " fields to rank by: change, volume, gap, range…");
            rankViewAll.Content = "All " + total.ToString("N0") + " fields";
            rankShelves.Visibility = _rankShowAll ? Visibility.Collapsed : Visibility.Visible;
            rankAll.Visibility = _rankShowAll ? Visibility.Visible : Visibility.Collapsed;
            if (_rankShowAll)
            {
                List<ChannelShelf> all = AllRankGroups(current, top.BiggestOnTop, term, searching);
                rankAll.ItemsSource = all;
                // Distinct keys, so a field listed in two groups counts as one match.
                int hits = all.SelectMany(g => g.Tiles).Select(t => t.Row.Key).Distinct().Count();
                txtRankCount.Text = searching ? hits.ToString("N0") + " of " + total.ToString("N0") + " fields match" : total.ToString("N0") + " fields you can rank by";
                txtNoRank.Visibility = searching && all.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
                return;
            }
            List<ChannelShelf> shelves = new List<ChannelShelf>();
            // Search mode shows a single "Matches" shelf with no paging. Only FirstOfColumn rows
            // are considered, so each field appears once.
            if (searching)
            {
                HashSet<object> keywordHits = KeywordHits(term);
                ChannelShelf found = new ChannelShelf { Key = "rank:found", Title = "Matches" };
                foreach (McRow row in _availFilters.Where(r => r.FirstOfColumn))
                {
                    if (!_filterByCode.TryGetValue(row.Key, out Filter filter))
                    {
                        continue;
                    }
                    if (!ClassicSearch.MatchesOrContains(term, new[] { row.Title }) && (keywordHits == null || !keywordHits.Contains(filter)))
                    {
                        continue;
                    }
                    found.Tiles.Add(RankTile(filter, current, top.BiggestOnTop));
                }
                if (found.Tiles.Count > 0) { shelves.Add(found); }
            }
            else
            {
                // For each pattern in PopularRanks, in order, this takes the first filter in the
                // manager's order whose title matches. A pattern with no match is dropped, and a
                // filter already picked by an earlier pattern is not added twice.
                ChannelShelf popular = new ChannelShelf { Key = "rank:popular", Title = "Popular" };
                List<Filter> offered = _manager.FiltersInOrder?.ToList() ?? new List<Filter>();
                foreach (Regex wanted in PopularRanks)
                {
                    Filter filter = offered.FirstOrDefault(f => wanted.IsMatch(ColumnTitle(f)));
                    if (filter == null || popular.Tiles.Any(t => t.Row.Key == filter.InternalCode))
                    {
                        continue;
                    }
                    popular.Tiles.Add(RankTile(filter, current, top.BiggestOnTop));
                }
                if (popular.Tiles.Count > 0) { shelves.Add(popular); }
                foreach (IGrouping<string, McRow> shelf in _availFilters.GroupBy(r => r.Group ?? "Other"))
                {
                    // The number of tiles shown comes from _rankShelfShown, which ShowMoreRank
                    // raises, or from RankPerShelf. If 2 or fewer would be left over, the whole
                    // shelf is shown instead of a tiny "more" tile; with 10 shown and 12 fields,
                    // for example, all 12 appear.
                    ChannelShelf group = new ChannelShelf { Key = RankKey + shelf.Key, Title = shelf.Key };
                    int shown = _rankShelfShown.TryGetValue(group.Key, out int stored) ? stored : RankPerShelf;
                    int count = shelf.Count(r => _filterByCode.ContainsKey(r.Key));
                    if (count - shown <= 2) { shown = count; }
                    int matched = 0;
                    foreach (McRow row in shelf)
                    {
                        if (!_filterByCode.TryGetValue(row.Key, out Filter filter))
                        {
                            continue;
                        }
                        matched++;
                        if (group.Tiles.Count < shown)
                        {
                            group.Tiles.Add(RankTile(filter, current, top.BiggestOnTop));
                        }
                    }
                    // A group with no known filters gets no shelf.
                    if (matched == 0) { continue; }
                    // The "more" tile offers at most 36, the same step ShowMoreRank adds, under
                    // the same rule of 2. With 40 fields left it says "Show 36 more" (4 remain
                    // after). With 38 left it says "Show 38 more", and after the click the rule of
                    // 2 shows all of them, so the label holds.
                    if (matched > group.Tiles.Count)
                    {
                        int more = Math.Min(matched - group.Tiles.Count, 36);
                        if (matched - group.Tiles.Count - more <= 2) { more = matched - group.Tiles.Count; }
                        string moreTitle = "Show " + more.ToString("N0") + " more";
                        string moreDetail = (matched - group.Tiles.Count).ToString("N0") + " more on this shelf. Or type a name in the search above.";
                        ChannelTile more0 = new ChannelTile { MoreOf = group.Key, Title = moreTitle, Detail = moreDetail, Tip = ChipTip(moreTitle, moreDetail, null), CanUse = true, Background = MoreBrush };
                        Dress(more0, ChannelIcon.More);
                        group.Tiles.Add(more0);
                    }
                    group.CountText = matched.ToString("N0") + (matched == 1 ? " field" : " fields");
                    shelves.Add(group);
                }
            }
            // "More" tiles keep MoreBrush. The Popular and Matches shelves have no CountText yet,
            // so they take it from their tile count.
            for (int g = 0; g < shelves.Count; g++)
            {
                for (int i = 0; i < shelves[g].Tiles.Count; i++)
                {
                    if (shelves[g].Tiles[i].MoreOf == null)
                    {
                        shelves[g].Tiles[i].Background = ChannelBrush(g, i, shelves[g].Tiles[i].Icon);
                    }
                }
                if (shelves[g].CountText == null)
                {
                    shelves[g].CountText = shelves[g].Tiles.Count.ToString() + (shelves[g].Tiles.Count == 1 ? " field" : " fields");
                }
            }
            rankShelves.ItemsSource = shelves;
            // In search mode the match count is the Matches shelf's tile count, or 0 when nothing
            // matched.
            int hitsShown = searching && shelves.Count > 0 ? shelves[0].Tiles.Count : 0;
            txtRankCount.Text = searching ? hitsShown.ToString("N0") + " of " + total.ToString("N0") + " fields match" : total.ToString("N0") + " fields you can rank by";
            txtNoRank.Visibility = searching && shelves.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The tile's Row has kind SortChoice, so a click on it reaches RankChannel_Click. Detail
        /// is set only when the filter has non-blank units. The icon depends on the description and
        /// on the sort direction. Background is left for the caller, which assigns it by position.
        /// </summary>
        private ChannelTile RankTile(Filter filter, string current, bool biggest)
        {
            bool inUse = filter.InternalCode == current;
            ChannelTile tile = new ChannelTile
            {
                Row = new McRow { Kind = McKind.SortChoice, Key = filter.InternalCode, Title = ColumnTitle(filter) },
                Title = ColumnTitle(filter),
                Tip = ColumnNames.Tip(filter),
                Detail = string.IsNullOrWhiteSpace(filter.Units) ? null : "Measured in " + filter.Units.Trim(),
                Badge = inUse ? "✓ Ranking by this" : null,
                InUse = inUse,
                CanUse = true
            };
            Dress(tile, ChannelIcons.ForRank(filter.Description, biggest));
            return tile;
        }

        /// <summary>
        /// Filled icons take AccentBrush as fill with a transparent stroke, and outline icons the
        /// reverse. SetResourceReference keeps the brush tied to the resource, so it follows a
        /// change of theme.
        /// </summary>
        private void UpdateRankHero(TopListStrategy top)
        {
            txtSortCurrent.Text = top.SortBy == null ? "Nothing chosen yet: pick one below" : top.SortBy.LongDescription;
            txtRankDetail.Text = top.SortBy == null ? "Until you pick one, the servers have nothing to rank by." : (top.BiggestOnTop ? "Biggest first" : "Smallest first") + "  ·  the servers send the top " + top.MaxRecords.ToString("N0") + (top.OutsideMarketHours ? "  ·  pre- and post-market included" : "");
            ChannelIcon icon = top.SortBy == null ? ChannelIcon.Sparkle : ChannelIcons.ForRank(top.SortBy.Description, top.BiggestOnTop);
            rankIcon.Data = GeometryFor(icon);
            if (ChannelIcons.IsFilled(icon))
            {
                rankIcon.SetResourceReference(Shape.FillProperty, "AccentBrush");
                rankIcon.Stroke = Brushes.Transparent;
            }
            else
            {
                rankIcon.Fill = Brushes.Transparent;
                rankIcon.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
            }
        }

        /// <summary>
        /// The key must resolve through _filterByCode; otherwise the click is ignored. Choosing the
        /// field already in use only shows a notice and does not go through Mutate. Mutate receives
        /// the assignment and a refresh that resyncs the sort and redraws the shelves.
        /// </summary>
        private void RankChannel_Click(ChannelTile tile)
        {
            if (!(_work is TopListStrategy top) || !_filterByCode.TryGetValue(tile.Row.Key, out Filter filter))
            {
                return;
            }
            if (top.SortBy != null && top.SortBy.InternalCode == filter.InternalCode)
            {
                Notice("Already ranking by " + filter.LongDescription + ".", false);
                return;
            }
            Mutate(
                () => top.SortBy = filter,
                () => { SyncSort(); RebuildRankShelves(); });
            Notice("Now ranking by " + filter.LongDescription + ". Undo brings back what it was.", false);
        }

        private void RankCount_Click(object sender, RoutedEventArgs e)
        {
            if (!_loaded || !(_work is TopListStrategy top))
            {
                return;
            }
            // A caption that does not parse, or a count equal to the current one, is ignored.
            if (!int.TryParse((sender as Button)?.Content as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out int count) || count == top.MaxRecords)
            {
                return;
            }
            // The text box is updated before the change so that it already shows the new count.
            txtMaxRecords.Text = NumberEntry.Display(count.ToString(CultureInfo.InvariantCulture));
            Mutate(() => top.MaxRecords = count, () => SyncSort());
        }

        /// <summary>
        /// Each click raises the shelf's limit by 36 from its stored value, or from RankPerShelf
        /// the first time. The value is stored by shelf key, so it survives rebuilds.
        /// </summary>
        private void ShowMoreRank(string shelfKey)
        {
            int shown = _rankShelfShown.TryGetValue(shelfKey, out int stored) ? stored : RankPerShelf;
            _rankShelfShown[shelfKey] = shown + 36;
            RebuildRankShelves();
        }

        #endregion

        #region Symbol lists

        /// <summary>
        /// Works in two passes over every list. The first pass counts the lists not in use in each
        /// folder. The second pass places each list: those in use go on the in-use shelf, the rest
        /// on folder shelves created in the order first seen. Closed shelves still count their
        /// matches but get no tiles.
        /// </summary>
        private void RebuildListShelves()
        {
            if (listShelves == null)
            {
                return;
            }
            SymbolListDisposition disposition = _work?.SymbolListDisposition ?? default(SymbolListDisposition);
            HashSet<string> chosen = new HashSet<string>(_work?.SymbolLists?.Select(l => l.InternalCode) ?? Enumerable.Empty<string>());
            IList<SymbolList> all = _manager.SymbolListsInOrder ?? new List<SymbolList>();
            string term = (searchLists.Text ?? "").Trim();
            bool searching = ClassicSearch.Words(new[] { term }).Count > 0;
            // Keyword hits are the list codes that SearchToSettings reads out of the term.
            HashSet<string> keywordHits = searching
                ? new HashSet<string>(SearchToSettings.Read(term, null, SearchLists(), null).Lists.Select(l => l.Code))
                : null;
            List<ChannelShelf> shelves = new List<ChannelShelf>();
            Dictionary<string, ChannelShelf> byFolder = new Dictionary<string, ChannelShelf>(StringComparer.Ordinal);
            Dictionary<ChannelShelf, int> matched = new Dictionary<ChannelShelf, int>();
            ChannelShelf inUse = new ChannelShelf { Key = ChosenShelfKey, Title = disposition == SymbolListDisposition.Exclude ? "Left out of this Screener" : "In this Screener" };
            int shelfCount = 0;
            Dictionary<string, int> folderSizes = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (SymbolList list in all)
            {
                if (chosen.Contains(list.InternalCode))
                {
                    continue;
                }
                // Sizes cover every list not in use, whether or not it matches the search, so the
                // rule of 2 below always sees the whole folder.
                string path = list.FolderPath == null || list.FolderPath.Count == 0 ? "" : string.Join(" / ", list.FolderPath);
                string sizeKey = path.Length == 0 ? "Lists" : path;
                folderSizes[sizeKey] = folderSizes.TryGetValue(sizeKey, out int size) ? size + 1 : 1;
            }
            foreach (SymbolList list in all)
            {
                string folder = list.FolderPath == null || list.FolderPath.Count == 0 ? "" : string.Join(" / ", list.FolderPath);
                bool isChosen = chosen.Contains(list.InternalCode);
                // Lists in use are always kept, even when the search does not match them.
                if (searching && !isChosen && !ClassicSearch.MatchesOrContains(term, new[] { list.ListName, folder }) && (keywordHits == null || !keywordHits.Contains(list.InternalCode)))
                {
                    continue;
                }
                if (!isChosen) { shelfCount++; }
                // Watching or leaving out is its own shelf. Copying a name into another group would hand the search two copies of it.
                ChannelShelf shelf;
                if (isChosen) { shelf = inUse; }
                else
                {
                    string folderKey = folder.Length == 0 ? "Lists" : folder;
                    if (!byFolder.TryGetValue(folderKey, out shelf))
                    {
                        // Before the first build made without a search has finished, the first
                        // folder shelf created is opened automatically. The in-use shelf is not in
                        // shelves yet, so it cannot take that place.
                        if (!_listOpenStarted && shelves.Count == 0)
                        {
                            _listOpen.Add(folderKey);
                        }
                        // The key is the whole path joined with " / ", and the title is its last
                        // segment. Every shelf is open during a search.
                        shelf = new ChannelShelf { Key = folderKey, Title = folder.Length == 0 ? "Lists" : list.FolderPath[list.FolderPath.Count - 1], IsOpen = searching || _listOpen.Contains(folderKey) };
                        byFolder[folderKey] = shelf;
                        shelves.Add(shelf);
                    }
                }
                // This counts every list the shelf gets, even on a closed shelf or past the limit,
                // and the count feeds CountText and the "more" tile.
                matched[shelf] = matched.TryGetValue(shelf, out int n) ? n + 1 : 1;
                if (!shelf.IsOpen)
                {
                    continue;
                }
                // There is no limit while searching or on the in-use shelf; otherwise the limit is
                // the stored one or 12. With 14 lists in a folder and 12 shown, 14 - 12 = 2, so
                // all 14 are shown.
                int shown = searching || isChosen ? int.MaxValue : (_listShelfShown.TryGetValue(shelf.Key, out int stored) ? stored : 12);
                if (shown != int.MaxValue && folderSizes.TryGetValue(shelf.Key, out int whole) && whole - shown <= 2)
                {
                    shown = int.MaxValue;
                }
                if (shelf.Tiles.Count >= shown)
                {
                    continue;
                }
                McRow row = MakeListRow(list, isChosen, disposition);
                string detail = folder.Length == 0 ? null : folder;
                string badge = isChosen ? (disposition == SymbolListDisposition.Exclude ? "Excluded" : "✓ Included") : null;
                ChannelTile tile = new ChannelTile { Row = row, Title = list.ListName, Detail = detail, Badge = badge, InUse = isChosen, Tip = ChipTip(list.ListName, detail, badge), CanUse = true };
                Dress(tile, ChannelIcons.ForList(list.ListName, folder));
                // When DressCandle does not apply, a country flag is looked up by the list's name.
                if (!DressCandle(tile, list.ListName))
                {
                    tile.Flag = CountryFlags.For(list.ListName);
                }
                shelf.Tiles.Add(tile);
            }
            // The in-use shelf goes first, and only when it has tiles.
            if (inUse.Tiles.Count > 0)
            {
                shelves.Insert(0, inUse);
            }
            if (!searching)
            {
                // Set only after a build without a search, so the first folder is opened
                // automatically only until such a build has run.
                _listOpenStarted = true;
            }
            // A country of the same name lives under more than one parent, so its shelf is named by where it sits.
            foreach (IGrouping<string, ChannelShelf> twin in shelves.GroupBy(s => s.Title).Where(g => g.Count() > 1))
            {
                foreach (ChannelShelf shelf in twin)
                {
                    // The in-use shelf and the plain "Lists" shelf keep their titles. The others
                    // take their full path, so two "Canada" shelves become "Funds / Canada" and
                    // "Indexes / Canada".
                    if (shelf.Key != ChosenShelfKey && shelf.Key != "Lists")
                    {
                        shelf.Title = shelf.Key;
                    }
                }
            }
            for (int g = 0; g < shelves.Count; g++)
            {
                ChannelShelf shelf = shelves[g];
                int total = matched[shelf];
                int left = total - shelf.Tiles.Count;
                for (int i = 0; i < shelf.Tiles.Count; i++)
                {
                    shelf.Tiles[i].Background = ChannelBrush(g, i, shelf.Tiles[i].Icon);
                }
                // Closed shelves get no "more" tile and show only their count. The tile offers at
                // most 24 under the rule of 2: with 30 left it says "Show 24 more", and with 26
                // left it says "Show 26 more".
                if (left > 0 && shelf.IsOpen)
                {
                    int more = Math.Min(left, 24);
                    if (left - more <= 2) { more = left; }
                    string moreTitle = "Show " + more.ToString("N0") + " more";
                    string moreDetail = left.ToString("N0") + " more lists on this shelf. Or type a name in the search above.";
                    ChannelTile more0 = new ChannelTile { MoreOf = shelf.Key, Title = moreTitle, Detail = moreDetail, Tip = ChipTip(moreTitle, moreDetail, null), CanUse = true, Background = MoreBrush };
                    Dress(more0, ChannelIcon.More);
                    shelf.Tiles.Add(more0);
                }
                shelf.CountText = total.ToString("N0") + (total == 1 ? " list" : " lists");
            }
            listShelves.ItemsSource = shelves;
            // While searching, the label counts matches among lists not in use; otherwise it shows
            // the total number of lists and how many are in use.
            lblLists.Text = searching
                ? "Symbol lists  ·  " + shelfCount.ToString("N0") + " match"
                : "Symbol lists  ·  " + all.Count.ToString("N0") + (chosen.Count > 0 ? "  ·  " + chosen.Count.ToString() + " in use" : "");
        }

        /// <summary>
        /// When the disposition is Default or DefaultNone, the click switches it to Include and
        /// adds the list. Otherwise it toggles the list in or out, and under Exclude, adding means
        /// leaving the list out. The notice is chosen from the state captured before the change,
        /// and RebuildSymbols is the refresh.
        /// </summary>
        private void ListChannel_Click(ChannelTile tile)
        {
            if (!_listByCode.TryGetValue(tile.Row.Key, out SymbolList list))
            {
                return;
            }
            bool chosen = _work.SymbolLists.Contains(list);
            SymbolListDisposition changeMode = _work.SymbolListDisposition;
            bool switchMode = changeMode == SymbolListDisposition.Default || changeMode == SymbolListDisposition.DefaultNone;
            Mutate(
                () =>
                {
                    if (switchMode)
                    {
                        _work.SymbolListDisposition = SymbolListDisposition.Include;
                    }
                    if (chosen && !switchMode)
                    {
                        _work.SymbolLists.Remove(list);
                    }
                    else
                    {
                        _work.SymbolLists.Add(list);
                    }
                },
                RebuildSymbols);
            Notice(switchMode ? "Watching only the stocks in \"" + list.ListName + "\". Click more lists to add them."
                : chosen ? "Took \"" + list.ListName + "\" out."
                : (_work.SymbolListDisposition == SymbolListDisposition.Exclude ? "Leaving out \"" : "Added \"") + list.ListName + "\".", false);
        }

        /// <summary>
        /// Toggles the shelf: if Add finds the key already present, it is removed. The in-use shelf
        /// cannot be closed.
        /// </summary>
        private void ListGroup_Click(object sender, RoutedEventArgs e)
        {
            ChannelShelf shelf = (sender as FrameworkElement)?.DataContext as ChannelShelf;
            if (shelf == null || shelf.Key == ChosenShelfKey || !_loaded)
            {
                return;
            }
            if (!_listOpen.Add(shelf.Key))
            {
                _listOpen.Remove(shelf.Key);
            }
            // Rebuilding replaces the item source and regenerates the shelves, so the scroll
            // position is saved first.
            ScrollViewer scroller = listShelves.Template?.FindName("listScroll", listShelves) as ScrollViewer;
            double offset = scroller?.VerticalOffset ?? 0;
            RebuildListShelves();
            if (scroller != null && offset > 0)
            {
                // Restoring at Loaded priority waits until the new shelves have been laid out; a
                // saved offset of 0 needs no restore.
                Dispatcher.BeginInvoke(new Action(() => scroller.ScrollToVerticalOffset(offset)), DispatcherPriority.Loaded);
            }
        }

        #endregion
    }
}
