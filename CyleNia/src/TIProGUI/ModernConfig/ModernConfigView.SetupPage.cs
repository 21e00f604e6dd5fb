using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI.ModernConfig
{
    public partial class ModernConfigView : UserControl
    {
        #region Setup page

        /// <summary>
        /// The group of common columns, the same set the Columns page offers behind its
        /// button. Symbol first, kept wherever it already is when it is showing.
        /// </summary>
        private void AddCommonColumns()
        {
            var wanted = new List<string> { SymbolCode };

            foreach (var pattern in PopularRanks)
            {
                // Each pattern takes the first catalog column whose title matches it. A pattern
                // that matches nothing adds nothing, and two patterns can land on the same column.
                var rank = _columnByCode.Values.FirstOrDefault(x => pattern.IsMatch(ColumnTitle(x)));
                if (rank != null)
                    wanted.Add(rank.InternalCode);
            }

            // Distinct guards against a rank pattern matching a column already wanted. Codes not
            // in the catalog, or already in the window, are dropped, so a second run adds nothing.
            var adding = wanted.Distinct()
                .Where(code => _columnByCode.ContainsKey(code)
                               && _work.Columns.All(x => x.InternalCode != code))
                .Select(code => _columnByCode[code])
                .ToList();

            // With nothing to add no undo step is recorded, so undo is never spent on a no-op.
            if (adding.Count == 0)
            {
                Notice("The common columns are all showing.");
                return;
            }

            // The first delegate changes the working columns and the second refreshes the view.
            // Both run through Mutate, so undo restores the list the same way it was changed.
            Mutate(
                delegate
                {
                    // Symbol is inserted at 0 only when it is missing; a showing Symbol never
                    // reaches this loop, so its position is kept.
                    foreach (var column in adding)
                    {
                        // Symbol earns its place at the front, the ranks go on the end.
                        if (column.InternalCode == SymbolCode)
                            _work.Columns.Insert(0, column);
                        else
                            _work.Columns.Add(column);
                    }
                },
                delegate
                {
                    RebuildColumns();
                    SyncAdded();
                });
            // With one column the wording is "Added 1 column"; with three it is "Added 3 columns".
            Notice($"Added {adding.Count} {(adding.Count == 1 ? "column" : "columns")}. Undo takes them away.");
        }

        /// <summary>
        /// The other half of the selection on the Columns page: symbol, the columns behind
        /// the user's own filters, and the rank. Everything else goes away.
        /// </summary>
        private void HideUnusedColumns()
        {
            var keep = new List<string> { SymbolCode };

            // Only a top list has a rank column to keep, and only once a rank has been chosen.
            if (_work is TopListStrategy top && top.SortBy != null)
                keep.Add(top.SortBy.InternalCode);

            // Union keeps a filter that has both a minimum and a maximum from being listed twice.
            // Duplicates left in the list do no harm, since the codes become a HashSet.
            keep.AddRange(_work.MinFilters.Keys.Union(_work.MaxFilters.Keys).Select(f => f.InternalCode));

            KeepOnlyColumns(keep, "Kept Symbol, the columns of your filters and the rank.");
        }

        /// <summary>
        /// Drops every column whose code is not in the list. Shared by the Setup page and
        /// the Columns page so both read the same and undo the same way.
        /// </summary>
        private void KeepOnlyColumns(IEnumerable<string> codes, string notice)
        {
            var keep = new HashSet<string>(codes);
            // When every column is already in the keep list, nothing is recorded for undo. Codes
            // in the keep list that are not showing are never added.
            if (_work.Columns.All(c => keep.Contains(c.InternalCode)))
            {
                Notice("Nothing to hide.");
                return;
            }
            Mutate(
                delegate { _work.Columns.RemoveAll(c => !keep.Contains(c.InternalCode)); },
                delegate
                {
                    RebuildColumns();
                    SyncAdded();
                });
            Notice($"{notice} Undo brings the others back.");
        }

        /// <summary>
        /// Each card's Change button opens the page that card belongs on. The page
        /// travels in the button's Tag as its name.
        /// </summary>
        private void SetupGo_Click(object sender, RoutedEventArgs e)
        {
            // A button with no Tag, or a Tag that names no page, does nothing.
            if (Enum.TryParse((sender as FrameworkElement)?.Tag as string, out ConfigPage page))
                GoToPage(page);
        }

        /// <summary>
        /// Shows the sections that fit this window's kind and dresses the heading. A
        /// configured window gets its cards built, which are then folded away behind
        /// the overview.
        /// </summary>
        private void BuildSetupPage()
        {
            bool top = _work is TopListStrategy;
            // A scanner shows alert cards only when the window really holds an AlertStrategy.
            bool scanner = IsScanner && _work is AlertStrategy;
            bool configured = top || scanner;

            lblSetupWatch.Visibility = headSetupConditions.Visibility = setupFilterCards.Visibility = setupWatchCards.Visibility =
                configured ? Visibility.Visible : Visibility.Collapsed;
            lblSetupRank.Visibility = setupRankCards.Visibility =
                top ? Visibility.Visible : Visibility.Collapsed;
            headSetupAlerts.Visibility = setupAlertCards.Visibility =
                scanner ? Visibility.Visible : Visibility.Collapsed;
            // The launch-preview rows follow their own switch, apart from whether the window is
            // configured.
            setupRowsPanel.Visibility = ShowsLaunchPreview ? Visibility.Visible : Visibility.Collapsed;
            reviewSummary.Visibility = configured ? Visibility.Collapsed : Visibility.Visible;

            DressHero();

            // Hidden until the overview is built below, which only a configured window gets.
            overviewPanel.Visibility = Visibility.Collapsed;

            // An unconfigured window stops here with only the review summary showing, and its
            // overview stays collapsed.
            if (!configured) return;

            if (scanner)
                BuildSetupAlertCards();

            setupWatchCards.Children.Clear();
            setupWatchCards.Children.Add(StocksCard());
            setupWatchCards.Children.Add(ExchangesCard());

            setupFilterCards.Children.Clear();
            int conditionCount = 0;
            // The same order the rows have, so a row and its card always say the same number.
            foreach (var code in _filterOrder)
            {
                // Codes with no known filter are skipped without using a number, so the numbering
                // stays dense and matches the rows.
                if (!_filterByCode.TryGetValue(code, out var filter)) continue;
                // A filter that has only one bound passes null for the other.
                _work.MinFilters.TryGetValue(filter, out string min);
                _work.MaxFilters.TryGetValue(filter, out string max);
                setupFilterCards.Children.Add(FilterCard(filter, min, max, conditionCount++));
            }
            // With no conditions the label reads "none yet"; with 1 it reads "it must be true";
            // with 3 it reads "3, all must be true".
            lblSetupConditions.Text = conditionCount == 0 ? "Conditions  ·  none yet"
                : "Conditions  ·  " + conditionCount
                  + (conditionCount == 1 ? ", it must be true" : ", all must be true");

            setupRankCards.Children.Clear();
            if (top)
                setupRankCards.Children.Add(RankCard((TopListStrategy)_work));

            // The cards were only built to be filled; once built they are folded away and the
            // overview alone shows, so this list must name every card section made visible above.
            foreach (var hidden in new UIElement[] { setupWatchCards, setupFilterCards, lblSetupWatch, headSetupConditions, setupRankCards, lblSetupRank, setupAlertCards, headSetupAlerts })
                hidden.Visibility = Visibility.Collapsed;
            overviewPanel.Visibility = Visibility.Visible;
            BuildOverview();
        }

        /// <summary>
        /// Dresses the heading disc: the rank's or the scanner's icon, or the candle of a
        /// single watched list, then the launch line and the name field below it.
        /// </summary>
        private void DressHero()
        {
            var top = _work as TopListStrategy;
            var icon = top?.SortBy == null
                ? ChannelIcon.Sparkle
                : ChannelIcons.ForRank(top.SortBy.Description, top.BiggestOnTop);
            AlertDirection direction = AlertDirection.Either;
            // An alert window's icon and direction come from the scanner and replace the rank icon
            // chosen above.
            if (_work is AlertStrategy)
                icon = ScannerIcon(out direction);

            // A window limited to a single list wears that list's candle when it has one.
            Geometry candle = GeometryFor(icon);
            Geometry candleSolid = null;
            // The candle is used only when the window draws from exactly one list, and only if
            // that list has a candle.
            if (_work.SymbolListDisposition == SymbolListDisposition.JustFromSymbolLists
                && _work.SymbolLists.Count == 1)
            {
                var tile = new ChannelTile();
                if (DressCandle(tile, _work.SymbolLists.First().ListName))
                {
                    candle = tile.IconGeometry;
                    candleSolid = tile.IconSolid;
                    // Lightning stands in as the icon so the disc brush matches the one a candle
                    // gets on list items in the Stocks card.
                    icon = ChannelIcon.Lightning;
                }
            }

            setupDiscFill.Fill = _work is AlertStrategy
                ? AlertBrush(direction, 1, 0, icon)
                : ChannelBrush(1, 0, icon);
            setupIcon.Data = candle;
            setupIconSolid.Data = candleSolid;

            // Filled art is painted white. Outline art, and any candle, gets the white
            // stroke and an open fill.
            if (candleSolid == null && ChannelIcons.IsFilled(icon))
            {
                setupIcon.Fill = Brushes.White;
                setupIcon.Stroke = Brushes.Transparent;
            }
            else
            {
                setupIcon.Fill = Brushes.Transparent;
                setupIcon.Stroke = Brushes.White;
            }

            txtSetupLine.Text = LaunchLine();
            ShowNameField();
        }

        /// <summary>
        /// Clicking anywhere on the field begins editing, the way a rename box works. The
        /// field is tinted on hover and takes the accent color once it is typed in.
        /// </summary>
        private void NameField_Hover(object sender, MouseEventArgs e) => ShowNameField();

        private void NameField_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click inside a box that is already being edited must still place the caret, so it
            // is left alone.
            if (txtWindowName.IsKeyboardFocusWithin) return;
            txtWindowName.Focus();
            txtWindowName.CaretIndex = txtWindowName.Text.Length;
            // The click is marked handled so the border's own handling does not take focus back
            // from the text box.
            e.Handled = true;
        }

        /// <summary>
        /// Remembers what was there when editing began, so that Esc can put it back.
        /// </summary>
        private void WindowName_FocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Only the first focus-in of an edit records the text, so focus moving inside the box
            // keeps the original.
            if (txtWindowName.IsKeyboardFocusWithin && _nameAtFocus == null)
                _nameAtFocus = txtWindowName.Text;
            // Leaving the box forgets the saved text, so the next edit saves afresh.
            if (!txtWindowName.IsKeyboardFocusWithin)
                _nameAtFocus = null;
            ShowNameField();
        }

        /// <summary>
        /// Rename opens the name for editing, or puts an opened edit away.
        /// </summary>
        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            // While editing, the button reads Done and commits the name.
            if (txtWindowName.IsKeyboardFocusWithin)
                EndRename(keep: true);
            else
            {
                txtWindowName.Focus();
                txtWindowName.SelectAll();
            }
        }

        private void EndRename(bool keep)
        {
            // Esc restores the text saved at focus. Enter, Done or a lost focus keep whatever was
            // typed.
            if (!keep && _nameAtFocus != null && txtWindowName.Text != _nameAtFocus)
                txtWindowName.Text = _nameAtFocus;
            _nameAtFocus = null;

            // Something has to take focus off the text box, otherwise it goes on looking
            // like an editing state forever. The field itself is the calmest place to land.
            nameField.Focus();
            ShowNameField();
        }

        /// <summary>
        /// The single place the rename box's look and its Rename button are decided, so
        /// the two can never disagree about which state they are in.
        /// </summary>
        private void ShowNameField()
        {
            // Both states are read live from the controls, not kept in fields.
            bool editing = txtWindowName.IsKeyboardFocusWithin;
            // IsMouseOver is read rather than kept in a field, so anything that takes focus
            // away by itself leaves the box looking like the resting surface it now is.
            bool hovered = nameField.IsMouseOver;

            // Tinted while hovered or typed in.
            if (editing || hovered)
            {
                // Resource references follow a theme change while the field is tinted.
                nameField.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                nameField.SetResourceReference(Border.BorderBrushProperty, editing ? "AccentBrush" : "LineHoverBrush");
            }
            else
            {
                nameField.Background = Brushes.Transparent;
                nameField.BorderBrush = Brushes.Transparent;
            }
            txtRename.Text = editing ? "Done" : "Rename";
            btnRename.ToolTip = editing
                ? "Keep this name (Enter). Esc puts the old one back."
                : "Rename this window";
        }

        /// <summary>
        /// One setup area: a disc, a title and a Change button that opens the page it
        /// belongs to, above the card's body.
        /// </summary>
        private Border SetupCard(string title, ChannelIcon icon, ConfigPage page, UIElement body, int index,
                                 Geometry candle = null, Geometry candleSolid = null)
        {
            var card = new Border
            {
                Margin = new Thickness(0, 0, 10, 8),
                Padding = new Thickness(10, 7, 8, 8),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
            };
            card.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            var stack = new DockPanel();

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var go = new Button
            {
                Content = "Change →",
                Padding = new Thickness(8, 0, 8, 1),
                FontSize = OverviewFont,
                Tag = page.ToString(),
                VerticalAlignment = VerticalAlignment.Center,
            };
            go.Style = (Style)FindResource("Mc.Button");
            go.Click += SetupGo_Click;
            // The dock must be set before the disc and the caption are added; the caption is last,
            // so it fills the middle.
            DockPanel.SetDock(go, Dock.Right);
            head.Children.Add(go);

            head.Children.Add(Disc(icon, index, candle, candleSolid));

            var caption = new TextBlock
            {
                Text = title,
                FontWeight = FontWeights.SemiBold,
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center,
            };
            caption.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            head.Children.Add(caption);
            // The head docks on top and the body, added last, fills the rest of the card.
            DockPanel.SetDock(head, Dock.Top);
            stack.Children.Add(head);

            stack.Children.Add(body);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// A colored disc with the icon, or a candle, drawn in white on top.
        /// </summary>
        private static Grid Disc(ChannelIcon icon, int index, Geometry candle = null,
                                 Geometry candleSolid = null, double size = 26)
        {
            var disc = new Grid { Width = size, Height = size, Margin = new Thickness(0, 0, 8, 0) };
            disc.Children.Add(new Ellipse { Fill = ChannelBrush(2, index, icon) });
            var art = new Canvas { Width = 24, Height = 24 };
            var path = new Path
            {
                Data = candle ?? GeometryFor(icon),
                StrokeThickness = 2.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
            };
            // Filled icons take a white fill and outline icons or candles a white stroke; this
            // matches the heading disc.
            if (candle == null && ChannelIcons.IsFilled(icon))
                path.Fill = Brushes.White;
            else
                path.Stroke = Brushes.White;
            art.Children.Add(path);
            // The solid part of a candle is drawn over its outline.
            if (candleSolid != null)
                art.Children.Add(new Path { Data = candleSolid, Fill = Brushes.White });
            // The art keeps 55% of the disc, so a 26 disc holds art about 14.3 wide.
            disc.Children.Add(new Viewbox { Width = size * 0.55, Height = size * 0.55, Child = art });
            return disc;
        }

        /// <summary>
        /// The one row shape the whole overview uses, so no group can drift out of line
        /// with its neighbor.
        /// </summary>
        private static TextBlock Line(string text, bool strong = false)
        {
            // The 34 left margin lines the text up under the title, past the 26 disc and its 8
            // margin.
            var line = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(34, 0, 0, 2) };
            line.FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal;
            line.SetResourceReference(TextBlock.ForegroundProperty, strong ? "TextBrush" : "TextMutedBrush");
            return line;
        }

        private Border StocksCard()
        {
            var stack = new StackPanel();
            // The lists are sorted by name, so the same window always shows them in the same
            // order.
            var lists = _work.SymbolLists.OrderBy(l => l.ListName).ToList();

            // The globe stands for all symbols.
            ChannelIcon icon = ChannelIcon.Globe;
            string noListsLead;
            switch (_work.SymbolListDisposition)
            {
                case SymbolListDisposition.JustFromSymbolLists:
                    noListsLead = "Only the stocks in";
                    break;
                case SymbolListDisposition.SymbolListsExcluded:
                    noListsLead = "All symbols, leaving out";
                    break;
                case SymbolListDisposition.JustSingleSymbol:
                    // A single-symbol window shows no lists and returns early with the target
                    // icon.
                    stack.Children.Add(Line(string.IsNullOrWhiteSpace(_work.SingleSymbol)
                        ? "One symbol (none typed yet)" : "Just " + _work.SingleSymbol, true));
                    return SetupCard("Stocks", ChannelIcon.Target, ConfigPage.Symbols, stack, 0);
                // Any other disposition means all symbols, so no list is shown.
                default:
                    stack.Children.Add(Line("All symbols on the exchanges below", true));
                    return SetupCard("Stocks", icon, ConfigPage.Symbols, stack, 0);
            }

            // A list mode with no list chosen shows the lead and a prompt rather than an empty
            // row.
            if (lists.Count == 0)
            {
                stack.Children.Add(Line(noListsLead));
                stack.Children.Add(Line("no list chosen yet", true));
            }
            var wrap = new WrapPanel { Margin = new Thickness(34, 0, 0, 0) };
            if (lists.Count > 0)
            {
                var lead = new TextBlock
                {
                    Text = noListsLead,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                };
                lead.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                wrap.Children.Add(lead);
            }
            // At most 8 lists are drawn; with 11 lists the line below reads "and 3 more".
            foreach (var list in lists.Take(8))
            {
                var item = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 2, 14, 2),
                };

                // A country list shows its flag, a signal its own candle, and any other
                // list its list disc.
                var flag = CountryFlags.For(list.ListName);
                ChannelTile sign = new ChannelTile();
                // A flag is preferred, then a candle, then the generic disc for the list.
                if (flag != null)
                    item.Children.Add(new Border
                    {
                        Width = 21,
                        Height = 14,
                        CornerRadius = new CornerRadius(2),
                        Margin = new Thickness(0, 0, 8, 0),
                        Child = new Image { Source = flag, Stretch = Stretch.Fill },
                        VerticalAlignment = VerticalAlignment.Center,
                    });
                else if (DressCandle(sign, list.ListName))
                    item.Children.Add(Disc(ChannelIcon.Lightning, 1, sign.IconGeometry, sign.IconSolid, 22));
                else
                    item.Children.Add(Disc(ChannelIcons.ForList(list.ListName), 1, null, null, 22));
                var name = new TextBlock
                {
                    Text = list.ListName,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                name.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                item.Children.Add(name);
                wrap.Children.Add(item);
            }
            if (lists.Count > 0)
                stack.Children.Add(wrap);
            if (lists.Count > 8)
                stack.Children.Add(Line("and " + (lists.Count - 8) + " more"));

            // An excluding card gets the ban icon; an including card gets the group icon.
            return SetupCard("Stocks", _work.SymbolListDisposition == SymbolListDisposition.SymbolListsExcluded ? ChannelIcon.Ban : ChannelIcon.Group, ConfigPage.Symbols, stack, 0);
        }

        private Border ExchangesCard()
        {
            // A manager that has no exchange list is read as an empty one, so the card says
            // nothing will show.
            var all = (_manager.ExchangesInOrder ?? new List<Exchange>()).ToList();
            // The chosen exchanges keep the manager's order, not the window's.
            var chosen = all.Where(e => _work.Exchanges.Contains(e)).ToList();

            UIElement body;
            if (chosen.Count == 0)
                body = Line("No exchange checked: nothing will show.", true);
            else if (all.Count > 1 && chosen.Count >= all.Count)
                body = Line("Every exchange (" + all.Count + ")", true);
            else
            {
                var wrap = new WrapPanel { Margin = new Thickness(34, 0, 0, 0) };
                foreach (var ex in chosen)
                {
                    var chip = new Border
                    {
                        CornerRadius = new CornerRadius(9),
                        Padding = new Thickness(8, 1, 8, 2),
                        Margin = new Thickness(0, 0, 6, 4),
                        BorderThickness = new Thickness(1),
                        ToolTip = ex.Description,
                    };
                    chip.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
                    var text = new TextBlock
                    {
                        Text = ShortExchange(ex.Description),
                        FontSize = OverviewFont,
                        FontWeight = FontWeights.SemiBold,
                    };
                    text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                    chip.Child = text;
                    wrap.Children.Add(chip);
                }
                body = wrap;
            }

            return SetupCard("Exchanges", ChannelIcon.Bank, ConfigPage.Exchanges, body, 1);
        }

        private Border RankCard(TopListStrategy top)
        {
            var wrap = new WrapPanel { Margin = new Thickness(34, 0, 0, 0) };
            if (top.SortBy == null)
                wrap.Children.Add(Words("Nothing chosen yet: the servers have nothing to rank by."));
            else
            {
                wrap.Children.Add(Words(top.BiggestOnTop ? "biggest first  ·  send the top"
                                                         : "smallest first  ·  send the top"));
                // The invariant culture keeps the count free of local digit grouping.
                wrap.Children.Add(Chip(top.MaxRecords.ToString(CultureInfo.InvariantCulture), "count"));
                wrap.Children.Add(Words(top.OutsideMarketHours ? "·  pre- and post-market too" : "·  market hours"));
            }

            // The icon follows the rank and the way it runs.
            ChannelIcon icon = top.SortBy == null
                ? ChannelIcon.Sparkle
                : ChannelIcons.ForRank(top.SortBy.Description, top.BiggestOnTop);
            // The card title is the rank's long name, or "Rank by" when no rank is set.
            return SetupCard(top.SortBy == null ? "Rank by" : top.SortBy.LongDescription, icon, ConfigPage.ServerSort, wrap, 2);
        }

        /// <summary>
        /// The handful of alerts worth offering without a tour of the whole list, in the
        /// order of the easy list. Anything already on is left out rather than shown twice.
        /// </summary>
        private void BuildAlertEasy()
        {
            // The easy panel may not exist in this layout; it is then left as it is.
            if (alertEasy == null) return;
            alertEasy.Children.Clear();

            // The panel is cleared before the type check, so a window that is not an alert window
            // ends up with an empty panel.
            if (!(_work is AlertStrategy alert)) return;

            int index = 0;
            foreach (var code in EasyAlertCodes)
            {
                // Codes missing from the catalog are skipped. Numbering only counts cards that are
                // shown, so the disc colors stay in sequence.
                if (!_alertByCode.TryGetValue(code, out var found)) continue;

                // An alert that is already on is not offered again.
                if (alert.Alerts.Contains(found)) continue;

                alertEasy.Children.Add(AlertOffCard(found, index++));
            }
        }

        /// <summary>
        /// One easy alert as a card: the disc its tags resolve to, its description with a
        /// plain explanation on hover, a Turn on button and a help button.
        /// </summary>
        private FrameworkElement AlertOffCard(Alert alert, int index)
        {
            var tags = TagsOf(alert.InternalCode);
            var icon = AlertCatalog.IconFor(tags);

            var card = new Border
            {
                Margin = new Thickness(0, 0, 10, 8),
                Padding = new Thickness(12, 7, 8, 7),
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
            };
            card.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var disc = AlertDisc(icon, tags.Direction, index, 26, 14);
            disc.Margin = new Thickness(0, 0, 10, 0);
            disc.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(disc);

            var text = new TextBlock
            {
                Text = alert.Description,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = AlertGuide.Explain(alert.Description),
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            // The button turns the alert on straight from the card.
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // The code is copied to a local so the click handler takes the code, not the whole
            // alert.
            var code = alert.InternalCode;
            var open = new Button
            {
                Content = "+ Turn on",
                Style = (Style)FindResource("Mc.Button"),
                Padding = new Thickness(9, 1, 9, 2),
                Margin = new Thickness(8, 0, 4, 0),
                ToolTip = "Turn " + alert.Description + " on",
            };
            open.Click += (s, e) => TurnOnFromCard(code);
            actions.Children.Add(open);
            actions.Children.Add(HelpButton(code));
            Grid.SetColumn(actions, 2);
            grid.Children.Add(actions);

            card.Child = grid;
            return card;
        }

        #endregion

    }
}
