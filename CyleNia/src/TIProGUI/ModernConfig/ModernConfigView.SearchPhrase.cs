using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProSpeechManager;

namespace CyleNia.TIProGUI.ModernConfig
{
    // Typing a sentence into the search box (top gappers, up 10 to 30, volume
    // at least 20000, sorted by relative volume, under 50) shows a card under
    // the box that names what those words will set and offers to set it.
    // Nothing moves until you press Use this, always before Apply.
    public partial class ModernConfigView
    {
        /// <summary>
        /// Rebuilds the whole card on each call: the lines, the notes, the name box and the buttons
        /// all follow the reading of the current text, so nothing left from an earlier sentence
        /// survives.
        /// </summary>
        void UpdateSearchCard()
        {
            if (!SearchReadsSentences || !_loaded)
            {
                searchCard.Visibility = Visibility.Collapsed;
                return;
            }
            string typed = searchStrategies.Text ?? "";
            if (typed.Trim().Length == 0)
            {
                // A search left off must not put back a name the next one wrote.
                _searchNameTyped = false;
            }
            // What the Scanner's alert names read as now. The words read as an
            // alert stay away from the column reading.
            _searchAlerts = IsScanner ? AlertSearch.Read(typed, SearchAlertCatalog()) : null;
            // When the alert reader understood the sentence, only its leftover words go on to the
            // filter reader, so the same phrase is never taken as both an alert and a bound.
            string readOver = _searchAlerts != null && _searchAlerts.Understood ? _searchAlerts.Leftover : typed;
            _searchSetup = SearchToSettings.Read(readOver, SearchCatalog(), SearchLists(), SearchExchanges());
            // A filter named word for word (add the 52 day low) is found even
            // when nothing else in the sentence is understood.
            List<Filter> named = FiltersNamedIn(typed, _searchSetup);
            // The card stays hidden only when nothing at all came of the sentence: no reading, no
            // unmatched filter name and no named filter chip.
            if (!SearchUnderstood && _searchSetup.Missing.Count == 0 && named.Count == 0)
            {
                searchCard.Visibility = Visibility.Collapsed;
                return;
            }
            // The chips row comes first, above the reading, so a filter named word for word is
            // seen even when the rest of the card is empty.
            searchCardLines.Children.Clear();
            if (named.Count > 0)
            {
                searchCardLines.Children.Add(NamedFiltersRow(named, typed));
            }
            // A heading line is bold and muted with a little space above it; any other line is a
            // bullet in the normal text colour.
            Action<string, bool> line = (phrase, heading) =>
            {
                TextBlock t = new TextBlock
                {
                    Text = heading ? phrase : "•  " + phrase,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, heading ? 3 : 0, 0, 2),
                    FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal
                };
                t.SetResourceReference(TextBlock.ForegroundProperty, heading ? "TextMutedBrush" : "TextBrush");
                searchCardLines.Children.Add(t);
            };
            // A Scanner lists the alerts first, then what the stocks must meet:
            // lists, exchanges and bounds.
            if (IsScanner)
            {
                if (_searchAlerts.Understood)
                {
                    line("Alerts, any of these " + _searchAlerts.Picks.Count +
                        (_searchAlerts.Heading().Length > 0 ? "  ·  " + _searchAlerts.Heading() : ""), true);
                    // Only the first eight alerts are listed.
                    foreach (string alert in _searchAlerts.Phrases(8)) line(alert, false);
                }
                // The exchange phrase is a single optional entry, so an empty array keeps it out
                // when no exchange was named, and the order stays lists, exchange, bounds.
                List<string> others = _searchSetup.Lists.Select(l2 => l2.Phrase)
                    .Concat(_searchSetup.ExchangePhrase == null ? new string[0] : new[] { _searchSetup.ExchangePhrase })
                    .Concat(_searchSetup.Bounds.Select(b2 => b2.Phrase)).ToList();
                if (others.Count > 0)
                {
                    line("Stocks, all of these must hold", true);
                    foreach (string phrase2 in others) line(phrase2, false);
                }
            }
            else
            {
                foreach (string phrase in _searchSetup.Phrases()) line(phrase, false);
            }
            List<string> notes = new List<string>();
            // Only a sort or a count triggers this note; bounds, lists and exchanges still carry
            // over to a Scanner.
            if (IsScanner &&
                // The sort and how many to show mean nothing here: an alert
                // fires when it happens and ranks nothing.
                (_searchSetup.SortCode != null || _searchSetup.Count.HasValue))
            {
                // With no sort named the note falls back to "the top", so a bare count such as
                // "top 20" still reads sensibly.
                notes.Add("A Scanner fires on alerts as they happen and ranks nothing, " +
                    "so \"" + (_searchSetup.SortShort ?? "the top") + "\" is left out. Try alerts such as \"running up\" or \"new highs\".");
            }
            // This note needs the filter side understood, so a sentence with neither alerts nor
            // filters does not get it.
            if (IsScanner && !_searchAlerts.Understood && FiltersUnderstood(_searchSetup))
            {
                // Nothing in the sentence named an alert: the alerts stay as
                // they are.
                notes.Add("No alert named yet: your alerts stay as they are. Add one such as \"52 week highs\" or \"bullish candles\".");
            }
            // Only a mix of included and excluded lists gets this note; ApplySearchStocks keeps
            // the included ones and drops the rest, and the note names both sides to match.
            if (_searchSetup.Lists.Any(l2 => l2.Exclude))
            {
                if (_searchSetup.Lists.Any(l2 => !l2.Exclude))
                {
                    notes.Add("A Screener can watch only some lists or leave some out, not both: this uses only " +
                        string.Join(", ", _searchSetup.Lists.Where(l2 => !l2.Exclude).Select(l2 => l2.Name)) +
                        " and does not leave out " + string.Join(", ", _searchSetup.Lists.Where(l2 => l2.Exclude).Select(l2 => l2.Name)) + ".");
                }
            }
            if (_searchSetup.Missing.Count > 0)
            {
                notes.Add("No filter on this server for: " + string.Join(", ", _searchSetup.Missing) + ".");
            }
            if (_searchSetup.Unknown.Count > 0)
            {
                notes.Add("Not used: " + string.Join(", ", _searchSetup.Unknown) +
                    (btnAsk.Visibility == Visibility.Visible ? ". Ask AI can take the whole sentence." : "."));
            }
            // Each area falls into "replaced" or "kept" by the same tests UseScannerSearch and
            // ApplySearchStocks use, so the note matches what Use this will really do.
            if (SearchUnderstood)
            {
                // The sentence replaces what is there, and it says so: you read
                // this before pressing Use this, so the two views agree.
                List<string> replaced = new List<string>(), kept = new List<string> { "columns" };
                if (IsScanner)
                {
                    (_searchAlerts.Understood ? replaced : kept).Add(_searchAlerts.Understood ? "the alerts" : "alerts");
                    (_searchSetup.Bounds.Count > 0 ? replaced : kept).Add(_searchSetup.Bounds.Count > 0 ? "the filters" : "filters");
                }
                else
                {
                    // On a Screener the filters and the sort are always listed as replaced,
                    // because UseSearchSetup always clears the filter limits, even when the
                    // sentence gave no bounds.
                    replaced.Add("the filters");
                    replaced.Add("the sort");
                }
                (_searchSetup.Lists.Count > 0 ? replaced : kept).Add(_searchSetup.Lists.Count > 0 ? "the stock list" : "lists");
                // ApplySearchStocks always sets the exchanges: the named ones, else the standard ones.
                replaced.Add("the exchanges");
                // "columns" is always in kept, so the "Your ... stay." part always has at least
                // one word.
                notes.Add("Replaces " + string.Join(", ", replaced) + " you have now. Your " +
                    string.Join(" and ", kept) + " stay.");
            }
            searchCardNote.Text = string.Join("  ", notes);
            searchCardNote.Visibility = notes.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            searchNamePanel.Visibility = SearchUnderstood ? Visibility.Visible : Visibility.Collapsed;
            btnUseSearch.Visibility = SearchUnderstood ? Visibility.Visible : Visibility.Collapsed;
            // A name the user typed is never overwritten; otherwise the suggestion follows the
            // sentence on each keystroke.
            if (!_searchNameTyped)
            {
                // The flag keeps SearchName_TextChanged from treating this programmatic text as
                // typed by the user and setting _searchNameTyped.
                _settingSearchName = true;
                txtSearchName.Text = SuggestedSearchName();
                _settingSearchName = false;
            }
            btnUseSearch.IsEnabled = SearchUnderstood;
            // Ask AI on the card shows only when the main Ask AI button is visible and some words
            // went unused.
            btnSearchAsk.Visibility = btnAsk.Visibility == Visibility.Visible && _searchSetup.Unknown.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            searchCard.Visibility = Visibility.Visible;
        }

        // Filters whose written-out name is in the typed sentence.
        List<Filter> FiltersNamedIn(string typed, SearchSetup setup)
        {
            // A null catalogue is read as empty, and then no filter is found.
            List<Filter> catalogue = _manager.FiltersInOrder == null ?
                new List<Filter>() : _manager.FiltersInOrder.ToList();
            if (catalogue.Count == 0 || string.IsNullOrWhiteSpace(typed)) return new List<Filter>();
            // A filter the sentence already bounds is already handled.
            HashSet<string> handled = new HashSet<string>(setup.Bounds.Select(b => b.Code));
            // The whole sentence first, then each word left unread.
            List<Filter> found = new List<Filter>();
            // The whole sentence goes first, then each unread word of two or more letters.
            // Distinct with a case-blind comparer drops repeats, such as a one-word sentence that
            // is also its own unknown word.
            List<string> lines = new List<string> { typed.Trim() };
            lines.AddRange(setup.Unknown.Where(w => w.Length >= 2));
            foreach (string line2 in lines.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Lines with no words, or with only one-letter words, are skipped so they do not
                // match almost every filter.
                if (ClassicSearch.Words(new[] { line2 }).Count == 0 ||
                    ClassicSearch.Words(new[] { line2 }).All(w => w.Length < 2)) continue;
                // Keyword hits may be null; then only the title and description match counts.
                HashSet<object> synonyms = KeywordHits(line2);
                foreach (Filter f in catalogue)
                {
                    // found.Contains keeps each filter once across all lines, in catalogue order
                    // within each line.
                    if (handled.Contains(f.InternalCode) || found.Contains(f)) continue;
                    if (ClassicSearch.MatchesOrContains(line2, new[] { ColumnTitle(f), f.LongDescription })
                        || (synonyms != null && synonyms.Contains(f)))
                    {
                        found.Add(f);
                    }
                }
                // The cap is checked only after a whole line, so the result can go past 200 by
                // what one line adds.
                if (found.Count >= 200) break;
            }
            return found;
        }

        // The named filters as clickable chips: one press goes to Filters and
        // adds that filter. Filters already in use carry a check mark.
        FrameworkElement NamedFiltersRow(List<Filter> named, string typed)
        {
            StackPanel block = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
            TextBlock title = new TextBlock
            {
                Text = "FILTERS THAT MATCH  ·  " + named.Count + (named.Count == 1 ? " FILTER" : " FILTERS")
                    + "  ·  CLICK ONE TO ADD IT",
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 3)
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            title.FontSize = 11;
            block.Children.Add(title);
            WrapPanel row = new WrapPanel();
            // At most 24 chips are shown; past that a single "See all" button carries the sentence
            // to the Filters search.
            foreach (Filter f in named.Take(24))
            {
                // The check mark reflects the state when the card was built; the card is built
                // again on each reading.
                bool added = IsActiveFilter(f.InternalCode);
                Button chip = new Button
                {
                    Content = (added ? "✓ " : "+ ") + ColumnTitle(f),
                    Padding = new Thickness(9, 2, 9, 3),
                    Margin = new Thickness(0, 0, 6, 4),
                    FontSize = 12,
                    Tag = f.InternalCode,
                    ToolTip = f.LongDescription
                };
                chip.Style = (Style)FindResource("Mc.Button");
                chip.Click += delegate(object s, RoutedEventArgs e)
                {
                    // The code is read back from Tag, not from the loop variable, so each chip
                    // adds its own filter.
                    string code = (string)((FrameworkElement)s).Tag;
                    GoToPage(ConfigPage.Filters);
                    AddFilterFromChip(code);
                };
                row.Children.Add(chip);
            }
            if (named.Count > 24)
            {
                Button all = new Button
                {
                    Content = "See all " + named.Count + " on Filters →",
                    Padding = new Thickness(9, 2, 9, 3),
                    Margin = new Thickness(0, 0, 6, 4),
                    FontSize = 12
                };
                all.Style = (Style)FindResource("Mc.Button");
                all.Click += delegate(object s, RoutedEventArgs e)
                {
                    GoToPage(ConfigPage.Filters);
                    searchFilters.Text = typed.Trim();
                };
                row.Children.Add(all);
            }
            block.Children.Add(row);
            return block;
        }

        void UseSearch_Click(object sender, RoutedEventArgs e) { UseSearchSetup(); }

        void SearchName_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Set only while UpdateSearchCard writes the suggestion, so a suggested name never
            // counts as typed.
            if (_settingSearchName) return;
            // Clearing the box to blank counts as not typed, so suggestions come back.
            _searchNameTyped = (txtSearchName.Text ?? "").Trim().Length > 0;
            txtSearchNameHint.Text = _searchNameTyped
                ? "Your name. Press Enter to use these settings."
                : "Suggested from your search. Type your own, then press Enter.";
        }

        // Enter in the search box moves to the name box; Enter in the name box
        // uses the settings.
        bool SearchEnter(object source)
        {
            // Returns false when nothing is understood, so Enter falls through to the box's usual
            // handling.
            if (_searchSetup == null || !SearchUnderstood) return false;
            if (source == searchStrategies)
            {
                txtSearchName.Focus();
                txtSearchName.SelectAll();
                return true;
            }
            // Enter from any other source is not handled here.
            return source == txtSearchName && UseSearchSetup();
        }

        // The bounds, sort, count and hours go into a copy of the strategy;
        // everything else it holds is kept.
        bool UseSearchSetup()
        {
            SearchSetup setup = _searchSetup;
            if (!_loaded || setup == null || !SearchUnderstood) return false;
            // A Scanner's words say what alert fires and which symbols pass, not
            // what a screener would list: the alerts and stocks areas are set,
            // the sort is left out and said so on the card.
            if (IsScanner) return UseScannerSearch(setup);
            TopListStrategy old = _work as TopListStrategy;
            if (old == null) return false;
            // The edits go into a copy; Replace swaps it in, which is what lets Undo bring back
            // the old strategy.
            TopListStrategy next = new TopListStrategy(old);
            // The filter limits are replaced by the bounds this search settled.
            next.MinFilters.Clear();
            next.MaxFilters.Clear();
            foreach (SearchBound bound in setup.Bounds)
            {
                Filter f;
                // A bound whose code is not in this server's filters is skipped rather than
                // failing.
                if (!_filterByCode.TryGetValue(bound.Code, out f)) continue;
                if (bound.Min != null) next.MinFilters[f] = bound.Min;
                if (bound.Max != null) next.MaxFilters[f] = bound.Max;
            }
            Filter sortFilter;
            // A sort code the server does not know leaves the old sort in place.
            if (setup.SortCode != null && _filterByCode.TryGetValue(setup.SortCode, out sortFilter))
                next.SortBy = sortFilter;
            if (setup.BiggestOnTop.HasValue) next.BiggestOnTop = setup.BiggestOnTop.Value;
            if (setup.Count.HasValue) next.MaxRecords = setup.Count.Value;
            // Only ever switches outside hours on; a sentence never switches it off.
            if (setup.OutsideMarketHours) next.OutsideMarketHours = true;
            ApplySearchStocks(next, setup);
            // A null suggestion lets the search's own name stand in when nothing is typed.
            ApplySearchName(next, setup, null);
            int gaveBounds = setup.Bounds.Count;
            Replace(next, "Set up from your search" +
                (gaveBounds > 0 ? ": " + gaveBounds + (gaveBounds == 1 ? " filter" : " filters") : "") +
                (setup.SortCode != null ? (gaveBounds > 0 ? " and the sort" : ": the sort") : "") +
                ". Review it, then Apply. Undo brings back what you had.");
            GoToPage(ConfigPage.Review);
            return true;
        }

        bool UseScannerSearch(SearchSetup setup)
        {
            AlertStrategy old = _work as AlertStrategy;
            if (old == null) return false;
            AlertSearchResult alerts = _searchAlerts;
            AlertStrategy next = new AlertStrategy(old);
            // The whole alert list is replaced when the sentence named alerts:
            // "running up" is running up, not those alerts plus five others.
            if (alerts != null && alerts.Understood)
            {
                // Quality limits are cleared along with the alerts, so no stale limit is left for
                // an alert that is gone.
                next.Alerts.Clear();
                next.AlertQuality.Clear();
                AddPicks(next, alerts.Picks);
            }
            // The filter limits are replaced only when the sentence gave bounds;
            // the sort and "how many" have no meaning here and are not set.
            if (setup.Bounds.Count > 0)
            {
                next.MinFilters.Clear();
                next.MaxFilters.Clear();
                foreach (SearchBound bound in setup.Bounds)
                {
                    Filter f;
                    if (!_filterByCode.TryGetValue(bound.Code, out f)) continue;
                    if (bound.Min != null) next.MinFilters[f] = bound.Min;
                    if (bound.Max != null) next.MaxFilters[f] = bound.Max;
                }
            }
            ApplySearchStocks(next, setup);
            // A Scanner passes the card's suggestion, which can include alert names, ahead of the
            // filter reader's own.
            ApplySearchName(next, setup, SuggestedSearchName());
            int picks = alerts == null ? 0 : alerts.Picks.Count;
            int gaveScanBounds = setup.Bounds.Count;
            List<string> said = new List<string>();
            if (picks > 0) said.Add(picks + (picks == 1 ? " alert" : " alerts"));
            if (gaveScanBounds > 0) said.Add(gaveScanBounds + (gaveScanBounds == 1 ? " filter" : " filters"));
            Replace(next, "Set up from your search" +
                (said.Count > 0 ? ": " + string.Join(" and ", said) : "") +
                ". Review it, then Apply. Undo brings back what you had.");
            GoToPage(ConfigPage.Review);
            return true;
        }

        // The lists and exchanges the sentence named. Lists to use win over
        // lists to leave out; with no exchange named the standard ones are chosen.
        void ApplySearchStocks(PrepairedStrategy next, SearchSetup setup)
        {
            // A list code not on this server maps to null and is dropped, so a side can end up
            // empty even when the sentence named it.
            Func<bool, List<SymbolList>> pick = exclude => setup.Lists
                .Where(l => l.Exclude == exclude).Select(l =>
            {
                SymbolList found;
                return _listByCode.TryGetValue(l.Code, out found) ? found : null;
            }).Where(l => l != null).ToList();
            List<SymbolList> chosen = pick(false);
            List<SymbolList> refused = pick(true);
            if (chosen.Count > 0 || refused.Count > 0)
            {
                // Included lists win: when both kinds are named the excluded ones are ignored,
                // since the strategy holds one disposition.
                next.SymbolListDisposition = chosen.Count > 0 ? SymbolListDisposition.IncludedInTheList : SymbolListDisposition.ExcludedFromTheList;
                next.SymbolLists.Clear();
                foreach (SymbolList list in (chosen.Count > 0 ? chosen : refused)) next.SymbolLists.Add(list);
            }
            if (setup.Exchanges.Count > 0)
            {
                // ExchangesAfter works from the strategy's current exchanges, so the sentence can
                // add to or take from them rather than only set them.
                HashSet<string> codes = new HashSet<string>(setup.ExchangesAfter(
                    next.Exchanges.Select(x => x.InternalCode), SearchExchanges()));
                next.Exchanges.Clear();
                // Rebuilt in the manager's order, keeping only codes the server knows.
                foreach (Exchange x in (_manager.ExchangesInOrder ?? new List<Exchange>())
                    .Where(x => codes.Contains(x.InternalCode))) next.Exchanges.Add(x);
            }
            else
            {
                PreselectStandardExchanges(next);
            }
            // The columns for the sort and the bounds are added when missing.
            foreach (string code in new[] { setup.SortCode }.Concat(setup.Bounds.Select(b => b.Code)))
            {
                if (code == null) continue;
                IDisplayColumn c;
                if (!_columnByCode.TryGetValue(code, out c)) continue;
                if (!next.Columns.Any(existing => existing.InternalCode == code)) next.Columns.Add(c);
            }
        }

        // The typed name wins, then the given suggestion, then the search's own.
        void ApplySearchName(PrepairedStrategy next, SearchSetup setup, string suggested)
        {
            string typedName = (txtSearchName.Text ?? "").Trim();
            // An empty suggestion or name leaves the window name unchanged.
            if (typedName.Length == 0) typedName = suggested ?? setup.SuggestedName(60);
            if (typedName.Length > 0)
            {
                next.WindowName = typedName;
                _autoName = typedName;
                // Clearing this keeps a later pattern from restoring a name from before the
                // search.
                _nameBeforePattern = null;
            }
        }

        Dictionary<string, AlertTags> AlertTagsByCode()
        {
            if (_alertTags == null)
            {
                // Grouping by code keeps one entry per code even when the catalogue repeats a
                // code; the first description is used.
                _alertTags = (_manager.AlertsInOrder ?? new List<Alert>()).GroupBy(a => a.InternalCode).ToDictionary(
                    g => g.Key,
                    g => AlertCatalog.Tag(g.Key, g.First().Description));
            }
            return _alertTags;
        }

        // The tags of any alert code; a code the catalogue does not hold is
        // tagged from the code itself.
        AlertTags TagsOf(string code)
        {
            AlertTags tags;
            // A null code is looked up as an empty key and, when missing, tagged from the null
            // code itself.
            return AlertTagsByCode().TryGetValue(code ?? "", out tags) ? tags : AlertCatalog.Tag(code, code);
        }

        // The alert catalogue as the sentence reader takes it, built once.
        List<CatalogAlert> SearchAlertCatalog()
        {
            // Built once and cached, so a later change to the manager's alerts is not seen here.
            if (_searchAlertCatalog == null)
            {
                _searchAlertCatalog = (_manager.AlertsInOrder ?? new List<Alert>()).Select(
                    a => new CatalogAlert(a.InternalCode, a.Description, a.HasFilter() ? a.FilterDescription : null)).ToList();
            }
            return _searchAlertCatalog;
        }

        static Brush AlertBrush(AlertDirection direction, int shelf, int tile, ChannelIcon icon)
        {
            switch (direction)
            {
                case AlertDirection.Bullish: return ChannelBrush(shelf, tile, ChannelIcon.Up);
                case AlertDirection.Bearish: return ChannelBrush(shelf, tile, ChannelIcon.Down);
                // A neutral direction folds the trend icons into Both; any other icon is kept as
                // it is.
                default:
                    return ChannelBrush(shelf, tile,
                        icon == ChannelIcon.TrendUp || icon == ChannelIcon.TrendDown ? ChannelIcon.Both : icon);
            }
        }

        void AlertView_Checked(object sender, RoutedEventArgs e)
        {
            _alertListMode = (sender as FrameworkElement)?.Tag as string == "list";
            // The flag and not the panels is set first, so the choice holds even when the event
            // fires before the panels exist.
            if (alertPairs == null || alertListView == null) return;
            alertPairs.Visibility = _alertListMode ? Visibility.Collapsed : Visibility.Visible;
            alertListView.Visibility = _alertListMode ? Visibility.Visible : Visibility.Collapsed;
            RememberView("ALERTS_VIEW", _alertListMode);
        }

        void AlertDirection_Checked(object sender, RoutedEventArgs e)
        {
            switch ((sender as FrameworkElement)?.Tag as string)
            {
                case "bullish": _alertDirectionShown = AlertDirection.Bullish; break;
                case "bearish": _alertDirectionShown = AlertDirection.Bearish; break;
                default: _alertDirectionShown = null; break;
            }
            if (_loaded) RebuildAlertGuide();
        }

        void BuildAlertCards()
        {
            // Skipped while a review chip is being edited, so the cards are not rebuilt under that
            // edit.
            if (alertCards == null || _reviewChipEdit) return;
            alertCards.Children.Clear();
            List<Alert> chosen = ChosenAlerts();
            for (int i = 0; i < chosen.Count; i++)
            {
                alertCards.Children.Add(AlertCard(chosen[i], i));
            }
            lblAlertCards.Text = "YOUR ALERTS  ·  " + chosen.Count +
                (chosen.Count == 1 ? " alert" : " alerts, any one fires");
            lblAlertCards.Visibility = chosen.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            txtNoAlerts.Visibility = chosen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            BuildAlertEasy();
        }

        void ClearAlertSearch_Click(object sender, RoutedEventArgs e)
        {
            searchAlerts.Text = "";
            searchAlerts.Focus();
        }

        List<Alert> ChosenAlerts()
        {
            AlertStrategy strategy = _work as AlertStrategy;
            if (strategy == null) return new List<Alert>();
            // Kept in catalogue order, not the order the strategy holds them, so the cards keep a
            // steady order.
            return (_manager.AlertsInOrder ?? new List<Alert>()).Where(a => strategy.Alerts.Contains(a)).ToList();
        }
    }
}
