/*
 * Runs the ready-made channels side of the config view: exchange presets, the shelves of channel
 * tiles, and naming the window after a pick. Exchange radio buttons and preset clicks go through
 * UseExchangeSet, which turns a tag into codes, replaces _work's exchanges through Mutate, then
 * redraws the radios under the _showingExchangeSet guard. BuildStrategyRows flattens the strategy
 * tree once, and RebuildShelves turns those rows, plus candle lists and picks, into the shelves
 * bound to channelShelves. Channel_Click routes a clicked tile by its kind. The search catalogs
 * are built lazily and cached in fields on first use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ModernConfig
{
    public partial class ModernConfigView : UserControl
    {
        private void ShowMoreLists(string shelfKey)
        {
            // Each shelf starts at 12 shown tiles, and each "more" click adds 24 to that: 12, then
            // 36, then 60.
            int shown;
            var start = _listShelfShown.TryGetValue(shelfKey, out shown) ? shown : 12;
            _listShelfShown[shelfKey] = start + 24;
            RebuildListShelves();
        }

        private List<CatalogExchange> SearchExchanges()
        {
            // Built on first call and reused after that. Disabled exchanges are dropped, and a
            // null ExchangesInOrder gives an empty catalog.
            return _searchExchanges ?? (_searchExchanges =
                (_manager.ExchangesInOrder ?? new List<Exchange>())
                    .Where(x => !x.Disabled)
                    .Select(x => new CatalogExchange(x.InternalCode, x.Description))
                    .ToList());
        }

        /// <summary>Where a window that kept no exchanges lands: the standard US exchanges
        /// are checked for it.</summary>
        private void PreselectStandardExchanges(PrepairedStrategy strategy)
        {
            // Only a strategy with no exchanges at all is filled. One that already has any is left
            // alone.
            if (strategy == null || strategy.Exchanges.Count > 0) return;
            var standard = new HashSet<string>(SearchToSettings.ExchangesFor("us", SearchExchanges()));
            // Walking _manager's list rather than the standard set keeps _manager's order and
            // skips disabled entries.
            foreach (var exchange in (_manager.ExchangesInOrder ?? new List<Exchange>())
                                         .Where(x => !x.Disabled && standard.Contains(x.InternalCode)))
                strategy.Exchanges.Add(exchange);
        }

        /// <summary>Checks the listed exchanges and nothing else, keeping _manager's order.</summary>
        private void SetExchanges(IEnumerable<string> codes, string notice)
        {
            // Duplicate codes collapse here, and codes for disabled or unknown exchanges simply
            // match nothing.
            var wanted = new HashSet<string>(codes);
            var next = (_manager.ExchangesInOrder ?? new List<Exchange>())
                .Where(x => !x.Disabled && wanted.Contains(x.InternalCode)).ToList();
            // The comparison ignores order: the same count, with every new one already checked,
            // means no change. In that case Mutate is never called and only a notice shows.
            if (next.Count == _work.Exchanges.Count && next.All(_work.Exchanges.Contains))
            {
                Notice("Those exchanges are already the ones checked.");
                return;
            }
            // The change to _work and the symbol rebuild are handed to Mutate together as the edit
            // and its follow-up.
            Mutate(() =>
            {
                _work.Exchanges.Clear();
                foreach (var exchange in next) _work.Exchanges.Add(exchange);
            }, () => RebuildSymbols());
            // An empty result appends a warning and passes true as Notice's second argument.
            Notice(notice + (next.Count == 0 ? " With no exchange checked, nothing will show." : ""),
                next.Count == 0);
        }

        private void ExchangePreset_Click(object sender, RoutedEventArgs e)
        {
            // The tag carries the set key such as "us-only". A missing tag becomes null, which
            // UseExchangeSet ignores.
            UseExchangeSet((sender as FrameworkElement)?.Tag as string);
        }

        /// <summary>The same, for the radio buttons themselves, which is how a screen reader
        /// reaches them.</summary>
        private void ExchangeSet_Checked(object sender, RoutedEventArgs e)
        {
            // ShowExchangeState sets IsChecked from code with this flag raised. Without the check,
            // that would fire this handler and apply the set again.
            if (_showingExchangeSet) return;
            UseExchangeSet((sender as FrameworkElement)?.Tag as string);
        }

        /// <summary>What a set is, as codes, or null for "Mine" and any tag it does not know.</summary>
        internal static HashSet<string> ExchangeSet(string tag, IList<CatalogExchange> all)
        {
            var american = SearchToSettings.ExchangesFor("us", all);
            switch (tag)
            {
                case "us-only": return new HashSet<string>(american);
                case "otc-add": return new HashSet<string>(american.Union(SearchToSettings.ExchangesFor("otc", all)));
                case "canada-add": return new HashSet<string>(american.Union(SearchToSettings.ExchangesFor("canada", all)));
                case "canada-only": return new HashSet<string>(SearchToSettings.ExchangesFor("canada", all));
                // Takes every code in all. The callers here pass SearchExchanges(), so that means
                // every enabled exchange.
                case "all": return new HashSet<string>(all.Select(x => x.Code));
                default: return null;
            }
        }

        /// <summary>Which set is checked, by exact set equality rather than a shared code:
        /// "US only" is contained in both of the combinations above, so that would have passed
        /// for it too. A set that does not fit any pick gives null.</summary>
        internal static string ExchangeSetOf(IEnumerable<string> checkedCodes, IList<CatalogExchange> all)
        {
            // A null sequence counts as empty, and an empty selection never names a set, so no
            // radio ends up checked.
            var now = new HashSet<string>(checkedCodes ?? Enumerable.Empty<string>());
            if (now.Count == 0) return null;
            // Tags are tried in ExchangeSetTags order and the first exact match wins. For example,
            // the US codes plus the OTC codes match only "otc-add".
            return ExchangeSetTags.FirstOrDefault(tag =>
            {
                var set = ExchangeSet(tag, all);
                return set != null && set.Count > 0 && set.SetEquals(now);
            });
        }

        private void UseExchangeSet(string tag)
        {
            // Ignored until the view has loaded.
            if (!_loaded) return;
            var codes = ExchangeSet(tag, SearchExchanges());
            // An unknown tag, or "Mine", does nothing, and the radios are not redrawn.
            if (codes == null) return;
            switch (tag)
            {
                case "us-only": SetExchanges(codes, "Back to the standard exchanges: NYSE, NYSE Arca, AMEX and Nasdaq."); break;
                case "otc-add": SetExchanges(codes, "The standard exchanges and the OTC markets."); break;
                case "canada-add": SetExchanges(codes, "The standard exchanges and the Canadian ones."); break;
                case "canada-only": SetExchanges(codes, "Watching the Canadian exchanges only."); break;
                case "all": SetExchanges(codes, "Watching every exchange."); break;
            }
            // Runs even when SetExchanges found nothing to change, so the radios always reflect
            // the actual selection.
            ShowExchangeState();
        }

        private void ShowExchangeState()
        {
            // A null _work reads as zero checked.
            var count = _work?.Exchanges.Count ?? 0;
            var set = ExchangeSetOf(_work?.Exchanges.Select(x => x.InternalCode), SearchExchanges());
            // Gives, for example, "Exchanges  ·  7 checked, your own mix" when seven are checked
            // and they match no preset.
            lblExchanges.Text = "Exchanges  ·  " + count + " checked"
                + (set == null && count > 0 ? ", your own mix" : "");
            lblExchanges.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
            exchangesEmpty.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // The exchange list is hidden when _manager offers no exchanges at all.
            listExchanges.Visibility = (_manager.ExchangesInOrder?.Count ?? 0) == 0
                ? Visibility.Collapsed : Visibility.Visible;
            // The flag is raised around the IsChecked writes so ExchangeSet_Checked ignores them.
            // The finally resets it even if a write throws.
            _showingExchangeSet = true;
            try
            {
                // Each radio is checked only when its Tag equals the matched set, so a null set
                // unchecks all five.
                foreach (var button in new[] { exchangeSetStandard, exchangeSetOtc, exchangeSetCanada, exchangeSetCanadaOnly, exchangeSetAll })
                    button.IsChecked = (string)button.Tag == set;
            }
            finally { _showingExchangeSet = false; }
        }

        private static System.Windows.Media.Brush ChannelBrush(int shelf, int tile, ChannelIcon icon)
        {
            // Trend icons take their colors from DownColors or UpColors by tile index. Any other
            // icon cycles ChannelColors by shelf and position: shelf 2, tile 4 picks index (6 + 1)
            // modulo the palette length.
            System.Windows.Media.Color[] pair = icon == ChannelIcon.TrendDown
                ? DownColors[tile % DownColors.Length]
                : icon == ChannelIcon.TrendUp
                    ? UpColors[tile % UpColors.Length]
                    : ChannelColors[(shelf * 3 + tile % 3) % ChannelColors.Length];
            // The gradient runs from the top-left corner to the bottom-right.
            var brush = new System.Windows.Media.LinearGradientBrush(pair[0], pair[1],
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
            // Freezing makes the brush immutable, so it can be shared by the bound tile.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Freezes the brush it is given, then returns that same instance so it can be used inline.
        /// </summary>
        private static System.Windows.Media.Brush Frozen(System.Windows.Media.Brush brush)
        {
            brush.Freeze();
            return brush;
        }

        private static System.Windows.Media.Geometry GeometryFor(ChannelIcon icon)
        {
            System.Windows.Media.Geometry geometry;
            // Each icon's path data is parsed once into the static IconGeometries cache, which
            // every instance shares.
            if (!IconGeometries.TryGetValue(icon, out geometry))
            {
                geometry = System.Windows.Media.Geometry.Parse(ChannelIcons.PathData(icon));
                // Frozen before it is cached, so the shared geometry can't be changed later.
                geometry.Freeze();
                IconGeometries[icon] = geometry;
            }
            return geometry;
        }

        private static bool DressCandle(ChannelTile tile, string name)
        {
            // A name that is not a candle pattern returns false and leaves the tile untouched, so
            // callers can fall back to something else.
            var pattern = CandleIcons.PatternOf(name);
            if (pattern == null) return false;
            System.Windows.Media.Geometry[] pair;
            // The outline and solid geometries are cached per pattern. TryDraw's result is not
            // checked, so a blank drawing is stored as null through Parsed.
            if (!CandleGeometries.TryGetValue(pattern, out pair))
            {
                string outline, solid;
                CandleIcons.TryDraw(pattern, out outline, out solid);
                pair = new[] { Parsed(outline), Parsed(solid) };
                CandleGeometries[pattern] = pair;
            }
            // The outline is drawn with ink and the solid part rides along separately. The fill is
            // cleared so the outline geometry shows as strokes only.
            tile.IconGeometry = pair[0];
            tile.IconSolid = pair[1];
            tile.IsCandle = true;
            tile.IconStroke = IconInk;
            tile.IconFill = System.Windows.Media.Brushes.Transparent;
            return true;
        }

        private static System.Windows.Media.Geometry Parsed(string data)
        {
            // Blank data gives null instead of reaching Geometry.Parse.
            if (string.IsNullOrWhiteSpace(data)) return null;
            var geometry = System.Windows.Media.Geometry.Parse(data);
            geometry.Freeze();
            return geometry;
        }

        private static void Dress(ChannelTile tile, ChannelIcon icon)
        {
            tile.Icon = icon;
            tile.IconGeometry = GeometryFor(icon);
            // A filled icon is painted with ink and no stroke. An outline icon gets the reverse.
            var filled = ChannelIcons.IsFilled(icon);
            tile.IconFill = filled ? IconInk : System.Windows.Media.Brushes.Transparent;
            tile.IconStroke = filled ? System.Windows.Media.Brushes.Transparent : IconInk;
        }

        private void BuildStrategyRows()
        {
            var rows = new List<McRow>();
            var root = _manager.StrategyTree;
            // A null tree leaves the rows empty, but the shelves are still rebuilt, so candle and
            // pick shelves can still appear.
            if (root != null) FlattenStrategies(root, "", rows);
            _strategyRows = rows;
            RebuildShelves();
        }

        private void RebuildShelves()
        {
            string term = (searchStrategies.Text ?? "").Trim();
            // Search filtering is on only when the trimmed term yields at least one word.
            bool filtering = ClassicSearch.Words(term).Count > 0;

            var shelves = new List<ChannelShelf>();
            var byFolder = new Dictionary<string, ChannelShelf>(StringComparer.Ordinal);
            ChannelShelf lastSettings = null;
            // Checked across all rows before filtering. A Current Settings row that the term hides
            // still suppresses the other history rows.
            bool currentAlreadyThere = _strategyRows.Any(r =>
                r.Tag is StrategyNode && ((StrategyNode)r.Tag).Icon == ":)"
                    && string.Equals((r.Title ?? "").Trim(), "Current Settings", StringComparison.OrdinalIgnoreCase));
            int shown = 0;
            foreach (var row in _strategyRows)
            {
                if (filtering && !ClassicSearch.Matches(term,
                        row.Title, row.Detail, row.Badge)) continue;
                var node = row.Tag as StrategyNode;
                // History rows are strategy nodes whose Icon is ":)".
                bool isHistory = node != null && node.Icon == ":)";
                bool isCurrent = isHistory && string.Equals(
                    (row.Title ?? "").Trim(), "Current Settings", StringComparison.OrdinalIgnoreCase);
                // A name you put on this very screen is yours, even for what it was when you
                // opened the dialog: a window is often saved under the name it records, and that
                // is not a word you typed.
                string title = isCurrent && !string.IsNullOrWhiteSpace(_windowNameAtOpen)
                    ? _windowNameAtOpen.Trim() : row.Title;
                ChannelShelf shelf;
                if (isHistory)
                {
                    // At most one history tile ever appears. Other history rows are skipped when
                    // Current Settings exists, and every row after the first is skipped once the
                    // shelf has a tile.
                    if ((!isCurrent && currentAlreadyThere) ||
                        (lastSettings != null && lastSettings.Tiles.Count > 0)) continue;
                    lastSettings = new ChannelShelf { Title = "Your last settings" };
                    shelf = lastSettings;
                }
                else
                {
                    // The badge acts as the folder key: "Start blank" maps to "Start from
                    // scratch", and a blank badge maps to "Strategies". Shelves are created in
                    // first-seen order.
                    var folder = row.Badge == "Start blank" ? "Start from scratch"
                        : string.IsNullOrEmpty(row.Badge) ? "Strategies" : row.Badge;
                    if (!byFolder.TryGetValue(folder, out shelf))
                    {
                        shelf = new ChannelShelf { Title = ShelfTitle(folder) };
                        byFolder[folder] = shelf;
                        shelves.Add(shelf);
                    }
                }
                // Marked as in use only by reference to the strategy last picked on this screen.
                bool inUse = node != null && ReferenceEquals(node, _pickedStrategy);
                var detail = isCurrent
                    ? "This window as it was when you opened this dialog. Pick it to throw away your edits and start again from there."
                    : row.Detail;
                // The badge is chosen in priority order: picked first, then before-edits, then
                // recent window, otherwise none.
                var badge = inUse ? "✓ Picked" : isCurrent ? "Before your edits" : isHistory ? "Recent window" : null;
                var tile = new ChannelTile
                {
                    Row = row,
                    Title = title,
                    Detail = detail,
                    Badge = badge,
                    InUse = inUse,
                    Tip = ChipTip(title, detail, inUse ? null : badge),
                    CanUse = row.CanUse,
                };
                // The icon is still chosen from the row's own title, not the replaced Current
                // Settings name.
                Dress(tile, isHistory ? ChannelIcon.LastSettings
                    : ChannelIcons.For(row.Title, row.Detail, shelf.Title));
                if (!isHistory)
                {
                    // A candle drawing takes precedence. Only tiles without one get a country
                    // flag.
                    if (!DressCandle(tile, row.Title)) tile.Flag = CountryFlags.For(row.Title);
                }
                shelf.Tiles.Add(tile);
                shown++;
            }
            // The last-settings shelf goes first here, and the picks are later inserted ahead of
            // it. The final order is picks, last settings, folders, then candles.
            if (lastSettings != null) shelves.Insert(0, lastSettings);

            // Candle tiles are added after shown is counted, so the match count in the label
            // leaves them out.
            var candles = CandleShelf(filtering ? term : null);
            if (candles != null) shelves.Add(candles);
            var picks = PickShelves(filtering ? term : null);
            shelves.InsertRange(0, picks);
            shown += picks.Sum(p => p.Tiles.Count);

            // Two folders can end the same way ("12345 / Essential" and "xyz / Essential"). The
            // shelf titles do not say which is which, but the folder does, so show it only then.
            foreach (var same in shelves.GroupBy(s => s.Title).Where(g => g.Count() > 1).ToList())
                foreach (var p in byFolder.Where(p => same.Contains(p.Value)))
                    p.Value.Title = p.Key;
            // Brushes are assigned only after the final order is fixed, because the color index
            // depends on each shelf's position.
            for (int s = 0; s < shelves.Count; s++)
            {
                for (int t = 0; t < shelves[s].Tiles.Count; t++)
                    shelves[s].Tiles[t].Background = ChannelBrush(s, t, shelves[s].Tiles[t].Icon);
                var count = shelves[s].Tiles.Count;
                // Gives "1 channel", "2 channels", and "0 channels".
                shelves[s].CountText = count + (count == 1 ? " channel" : " channels");
            }
            // A new list is bound on every rebuild rather than edited in place.
            channelShelves.ItemsSource = shelves;

            lblStrategies.Text = filtering
                ? "Ready-made strategies  ·  " + shown + " match"
                : "Ready-made strategies  ·  " + shown + (shown == 1 ? " channel" : " channels");
            // The no-channels message shows only when rows exist but nothing survived the filter.
            txtNoChannels.Visibility = shelves.Count == 0 && _strategyRows.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Folder names are nested and numbered ("12345869 / Essential"); the
        /// shelf shows the last part.</summary>
        private static string ShelfTitle(string folder)
        {
            // Keeps what follows the last " / ": "A / B / Essential" gives "Essential". A name
            // with no separator is returned whole.
            int cut = folder.LastIndexOf(" / ", StringComparison.Ordinal);
            return cut < 0 ? folder : folder.Substring(cut + 3);
        }

        private void Channel_Click(object sender, RoutedEventArgs e)
        {
            var tile = (sender as FrameworkElement)?.DataContext as ChannelTile;
            if (tile == null || !_loaded || !tile.CanUse) return;
            // "More" tiles are handled first. A key starting with RankKey pages the ranking shelf,
            // and any other key pages a list shelf.
            if (tile.MoreOf != null)
            {
                if (tile.MoreOf.StartsWith(RankKey, StringComparison.Ordinal))
                    ShowMoreRank(tile.MoreOf);
                else
                    ShowMoreLists(tile.MoreOf);
                return;
            }
            if (tile.Pick != null) { LoadPick(tile.Pick); return; }
            if (tile.Row == null) return;
            // WatchOnly is tested before Kind, because candle tiles carry a SymbolList row and
            // must not reach ListChannel_Click.
            if (tile.WatchOnly) { CandleChannel_Click(tile); return; }
            if (tile.Row.Kind == McKind.SymbolList) { ListChannel_Click(tile); return; }
            if (tile.Row.Kind == McKind.SortChoice) { RankChannel_Click(tile); return; }
            LoadStrategy(tile.Row);
            // Only the strategy path records the pick and rebuilds here, so the "✓ Picked" badge
            // moves.
            _pickedStrategy = tile.Row.Tag as StrategyNode;
            RebuildShelves();
        }

        private ChannelShelf CandleShelf(string term)
        {
            // Candle tiles count as in use only while _work is limited to symbol lists. Otherwise
            // the set stays empty.
            var using_ = _work != null && _work.SymbolListDisposition == SymbolListDisposition.SymbolList
                ? new HashSet<string>(_work.SymbolLists.Select(l => l.InternalCode)) : new HashSet<string>();
            var shelf = new ChannelShelf { Key = "candles", Title = "Daily Candlestick Patterns" };
            foreach (var list in _manager.SymbolListsInOrder ?? new List<SymbolList>())
            {
                var pattern = CandleIcons.PatternOf(list.ListName);
                if (pattern == null) continue;
                // The fixed words let "candle" or "pattern" match every candle list as well as its
                // own name.
                if (term != null && !ClassicSearch.MatchesOrContains(term, list.ListName, pattern, "candle candlestick pattern")) continue;
                var direction = CandleIcons.DirectionOf(pattern);
                var detail = (direction > 0 ? "Bullish" : direction < 0 ? "Bearish" : "Indecision")
                    + " · the stocks that formed it" + (_type == ConfigurationType.Scanner ? ", with its candle alerts on 5 and 15 min." : ". Your ranking stays.");
                bool inUse = using_.Contains(list.InternalCode);
                var tile = new ChannelTile
                {
                    Row = new McRow { Kind = McKind.SymbolList, Key = list.InternalCode, Title = list.ListName },
                    WatchOnly = true,
                    Title = list.ListName,
                    Detail = detail,
                    Badge = inUse ? "✓ Watching" : null,
                    InUse = inUse,
                    Tip = ChipTip(list.ListName, detail, null),
                    CanUse = true,
                };
                // The trend icon remains the tile's Icon, and it drives the brush color.
                // DressCandle then swaps in the pattern's drawing where one exists.
                Dress(tile, direction > 0 ? ChannelIcon.TrendUp
                    : direction < 0 ? ChannelIcon.TrendDown : ChannelIcon.Square);
                DressCandle(tile, list.ListName);
                shelf.Tiles.Add(tile);
            }
            // An empty shelf returns null, so RebuildShelves leaves it out.
            return shelf.Tiles.Count == 0 ? null : shelf;
        }

        private void CandleChannel_Click(ChannelTile tile)
        {
            if (!_listByCode.TryGetValue(tile.Row.Key, out var list)) return;
            // Clicking a candle acts as a toggle. It counts as already watching only when this
            // list is the one and only list.
            bool watching = _work.SymbolListDisposition == SymbolListDisposition.SymbolList
                && _work.SymbolLists.Count == 1 && _work.SymbolLists.Contains(list);
            var added = new List<string>();
            Mutate(() =>
            {
                _work.SymbolLists.Clear();
                // Turning it off clears every list and goes back to all symbols.
                if (watching) _work.SymbolListDisposition = SymbolListDisposition.AllSymbols;
                else
                {
                    _work.SymbolListDisposition = SymbolListDisposition.SymbolList;
                    _work.SymbolLists.Add(list);
                    var pattern = CandleIcons.PatternOf(list.ListName);
                    var direction = CandleIcons.DirectionOf(pattern);
                    // ApplyStarter's returned names feed the notice, which tells what was added. A
                    // neutral pattern gets AlertDirection.None.
                    added = ApplyStarter(_work, direction > 0 ? AlertDirection.Bullish
                        : direction < 0 ? AlertDirection.Bearish : AlertDirection.None, pattern ?? list.ListName, direction);
                }
                // Clearing passes null, so FollowPick restores the name that was there before the
                // pattern.
                FollowPick(watching ? null : list.ListName);
            }, () =>
            {
                // Runs after the edit: pending filters are dropped and the view rebuilt. The name
                // box is re-synced because FollowPick may have changed _work.WindowName.
                _pendingFilters.Clear();
                _filterOrder.Clear();
                RebuildAll();
                RebuildShelves();
                txtWindowName.Text = _work.WindowName ?? "";
            });
            // Turning a candle off also clears _starterCheck and skips the starter notice.
            if (watching) { _starterCheck = null; Notice("Watching all symbols again."); return; }
            var message = "Watching only the stocks that formed a " + list.ListName + "."
                + StarterNote(added);
            Notice(message + " Undo brings back what you had.");
            KeepStarterNotice(message);
        }

        /// <summary>Whether the window name still shows a name we put there, or the one the
        /// window had when this dialog opened, and so may be replaced by the next pick.</summary>
        private bool NameIsOurs
        {
            get
            {
                // A name counts as ours when it is blank, is the last name set automatically, or
                // is the name the window had at open.
                return string.IsNullOrWhiteSpace(_work.WindowName) || _work.WindowName == _autoName
                    || _work.WindowName == _windowNameAtOpen;
            }
        }

        /// <summary>Names the window after a pick while the name is still ours: a strategy's
        /// name, or the pattern ahead of the name it replaced. Clearing the pattern puts that
        /// name back.</summary>
        private void FollowPick(string pattern, string strategyName = null)
        {
            // A name the user typed is never overwritten.
            if (!NameIsOurs) return;
            string name;
            if (strategyName != null)
            {
                _nameBeforePattern = null;
                name = strategyName;
            }
            else if (pattern != null)
            {
                // Keep the name the pick was made over, after the pattern, so it comes back
                // when the pattern is cleared.
                if (_nameBeforePattern == null) _nameBeforePattern = _work.WindowName ?? "";
                // A window named "Morning" picked with "Hammer" becomes "Hammer · Morning". A
                // later "Doji" pick reuses the saved "Morning" and gives "Doji · Morning", not a
                // stacked name.
                name = string.IsNullOrWhiteSpace(_nameBeforePattern) ? pattern : pattern + " · " + _nameBeforePattern;
            }
            else
            {
                name = _nameBeforePattern ?? _work.WindowName;
                _nameBeforePattern = null;
            }
            // Names are capped at 60 characters, with trailing spaces trimmed.
            if (name != null && name.Length > 60) name = name.Substring(0, 60).TrimEnd();
            _work.WindowName = name;
            // Recording the result keeps NameIsOurs true for the next pick.
            _autoName = name;
        }

        /// <summary>A chip's title, detail and badge on separate lines, for its tooltip.</summary>
        private static string ChipTip(string title, string detail, string badge)
        {
            // The title is always the first line, while a blank detail or badge is left out.
            var parts = new List<string> { title };
            if (!string.IsNullOrWhiteSpace(detail)) parts.Add(detail.Trim());
            if (!string.IsNullOrWhiteSpace(badge)) parts.Add(badge.Trim());
            return string.Join("\n", parts);
        }

        private bool SearchReadsSentences
        {
            // Only Classic and Scanner windows read sentences, and not when the dialog edits
            // columns only.
            get { return (_type == ConfigurationType.Classic || _type == ConfigurationType.Scanner) && !_onlyColumns; }
        }
        private bool IsScanner { get { return _type == ConfigurationType.Scanner; } }

        /// <summary>Re-worded for a Scanner.</summary>
        private void SetUpSearchPage()
        {
            // Other window types keep the page's default wording.
            if (!SearchReadsSentences) return;
            if (IsScanner)
            {
                txtStrategiesTitle.Text = "What should this Scanner alert you to?";
                txtStrategiesHint.Text = "Say it in your own words, or pick a ready-made channel below.";
                McHint.SetText(searchStrategies, "e.g. 52 week highs in biotech over $5, or bullish candles 5 min");
                lblSearchName.Text = "Name this Scanner";
                McHint.SetText(txtSearchName, "A name for this Scanner");
                McHint.SetText(txtLaunchName, "Name this Scanner");
                btnSetupAddAlert.Visibility = Visibility.Visible;
            }
            else
            {
                txtStrategiesTitle.Text = "What do you want to watch?";
                txtStrategiesHint.Text = "Or pick one of Contoso's strategies below. Undo brings your setup back.";
                McHint.SetText(searchStrategies, "Say it in your own words: biggest gainers over 60 minutes, high relative volume, $1 to $25");
                searchStrategies.ToolTip = "Describe it in your own words, like "
                    + "\"biggest gainers over the last 60 minutes on high relative volume between $1 and $25 "
                    + "that traded at least 500K shares\", or type a strategy's name.";
            }
            // One assignment sets both row labels.
            lblLaunchRows.Text = lblSetupRows.Text = IsScanner ? "Stocks that qualify now" : "First rows right now";
            lblSetupWatch.Text = "What it watches";
            lblStrategies.Visibility = Visibility.Visible;
        }

        /// <summary>Whether the search understood any bound, list or exchange, which is
        /// enough for a scanner even when the sentence sorts by nothing.</summary>
        private static bool FiltersUnderstood(SearchSetup setup)
        {
            return setup.Bounds.Count > 0 || setup.Lists.Count > 0 || setup.Exchanges.Count > 0;
        }

        private bool SearchUnderstood
        {
            get
            {
                // A scanner accepts understood alerts, or any understood filter. Other types need
                // the whole setup understood.
                return IsScanner
                    ? ((_searchAlerts != null && _searchAlerts.Understood)
                        || (_searchSetup != null && FiltersUnderstood(_searchSetup)))
                    : _searchSetup != null && _searchSetup.Understood;
            }
        }

        /// <summary>Named by what the sentence asked; for a scanner, the alerts come first,
        /// then the filters.</summary>
        private string SuggestedSearchName()
        {
            // The filter part is capped at 60 characters by SuggestedName.
            var name = _searchSetup?.SuggestedName(60) ?? "";
            if (!IsScanner || _searchAlerts == null || !_searchAlerts.Understood) return name;
            var label = _searchAlerts.SuggestedName();
            // "Bullish candles" with "Biotech over $5" gives "Bullish candles · Biotech over $5".
            // Anything past 60 characters is cut, and trailing spaces and dots are trimmed.
            var full = name.Length == 0 ? label : label + " · " + name;
            return full.Length <= 60 ? full : full.Substring(0, 60).TrimEnd(' ', '·');
        }

        private List<CatalogField> SearchCatalog()
        {
            // Built once from _manager's filters and reused on later calls.
            return _searchCatalog ?? (_searchCatalog = (_manager.FiltersInOrder ?? new List<Filter>())
                .Select(f => new CatalogField(f.InternalCode, f.Description, f.Units)).ToList());
        }

        /// <summary>The lists in SymbolListsInOrder's order, each with its folder path.</summary>
        private List<CatalogList> SearchLists()
        {
            // Each folder path is joined with " / ", and a list without a folder path keeps null.
            return _searchLists ?? (_searchLists = (_manager.SymbolListsInOrder ?? new List<SymbolList>())
                .Select(l => new CatalogList(l.InternalCode, l.ListName,
                    l.FolderPath == null ? null : string.Join(" / ", l.FolderPath))).ToList());
        }
    }
}
