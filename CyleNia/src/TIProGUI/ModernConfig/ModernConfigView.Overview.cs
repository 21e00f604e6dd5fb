/*
 * Builds and drives the configuration view's overview page and the coach hooks on its start
 * screen. Words from the ask box, the Do it button or a phrase chip go to the assistant when
 * InlineAsk is set, and otherwise into the strategy search, with progress and results shown in one
 * status line. Plain-language helpers turn the working settings in _work into row text, and rows
 * and door buttons send clicks to setup pages through SetupGo_Click. Internal Coach methods find
 * the ask row, cards and Apply button by walking startBody's children, so a guided tour can type
 * into, press and measure them. Shared picks from StrategyPicksFeed are filtered, grouped into
 * shelves, loaded through a ConfigurationWindowManager, and can be published back from the current
 * setup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ModernConfig
{
    public partial class ModernConfigView : UserControl
    {
        /// <summary>
        /// The head of the overview page: a plain-words box, a Do it button and a row of example phrases.
        /// </summary>
        private void BuildOverviewHead(bool scanner)
        {
            // The flag is set and the panel is cleared before anything is built, so a second call
            // replaces the old head instead of adding a second copy under it.
            _overviewHeadBuilt = true;
            overviewHead.Children.Clear();

            var heading = new TextBlock
            {
                Text = "✦  What do you want this window to find?",
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 0, 8)
            };
            // A resource reference rather than a fixed brush keeps the heading's colour in step
            // when the AccentBrush resource changes.
            heading.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            overviewHead.Children.Add(heading);

            var askRow = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            askRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            askRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The left padding of 28 leaves room for the ✦ mark that WithAiMark lays over the left
            // edge of the same grid cell.
            _overviewAsk = new TextBox
            {
                Style = (Style)FindResource("Mc.Input"),
                MaxLength = 500,
                FontSize = 13,
                Padding = new Thickness(28, 5, 8, 5),
                VerticalContentAlignment = VerticalAlignment.Center
            };
            McHint.SetText(_overviewAsk, "Just tell me in your own words");
            _overviewAsk.ToolTip = "Say what you want this window to find, like \"biggest gainers over $5 on high volume\". Enter does it.";
            // Enter is marked handled so the key goes no further. Enter and Do it both send the
            // box's current text to OverviewAsk.
            _overviewAsk.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    e.Handled = true;
                    OverviewAsk(_overviewAsk.Text);
                }
            };
            var doIt = new Button
            {
                Content = "Do it",
                Style = (Style)FindResource("Mc.PrimaryButton"),
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(16, 4, 16, 5)
            };
            _overviewDoIt = doIt;
            doIt.Click += (s, e) => OverviewAsk(_overviewAsk.Text);
            Grid.SetColumn(doIt, 1);
            askRow.Children.Add(WithAiMark(_overviewAsk));
            askRow.Children.Add(doIt);
            overviewHead.Children.Add(askRow);

            var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            // The chip list is cleared along with the panel, so SetOverviewBusy only enables or
            // disables the chips that are on screen now.
            _overviewChips.Clear();
            foreach (string phrase in scanner ? OverviewScannerPhrases : OverviewTopListPhrases)
            {
                var chip = new Button
                {
                    Content = phrase,
                    Style = (Style)FindResource("Mc.Button"),
                    FontSize = 11,
                    Padding = new Thickness(10, 2, 10, 3),
                    Margin = new Thickness(0, 0, 6, 4)
                };
                // Each chip's handler keeps its own phrase and asks with it directly, whatever the
                // ask box holds.
                string words = phrase;
                chip.Click += (s, e) => OverviewAsk(words);
                _overviewChips.Add(chip);
                chips.Children.Add(chip);
            }
            overviewHead.Children.Add(chips);

            // The status line starts collapsed. SayOnOverview fills it and shows it only when
            // there is text.
            _overviewSaid = new TextBlock
            {
                FontSize = OverviewFont,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 0, 0, 10),
                Visibility = Visibility.Collapsed
            };
            _overviewSaid.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            overviewHead.Children.Add(_overviewSaid);
        }

        /// <summary>
        /// Input is trimmed first, so "  gainers  " becomes "gainers". Blank input, or a view that
        /// has not finished loading, does nothing. With InlineAsk set the words go to the
        /// assistant, and otherwise straight into the strategy search.
        /// </summary>
        private void OverviewAsk(string words)
        {
            words = (words ?? "").Trim();
            if (words.Length == 0 || !_loaded)
                return;
            if (InlineAsk != null)
            {
                AskTheAssistant(words);
                return;
            }
            ReadTheWords(words);
        }

        /// <summary>Without the assistant, the words go into the strategy search.</summary>
        private void ReadTheWords(string words)
        {
            // The words move into the search box and the ask box is emptied. The view goes to the
            // Strategies page only when UseSearchSetup returns false.
            searchStrategies.Text = words;
            if (_overviewAsk != null)
                _overviewAsk.Text = "";
            if (!UseSearchSetup())
                GoToPage(ConfigPage.Strategies);
        }

        /// <summary>
        /// The box and the mark share one single-cell grid. The mark is added second so it draws on
        /// top, and because it is not hit-test visible, clicks on it fall through to the box.
        /// </summary>
        private Grid WithAiMark(TextBox box)
        {
            var mark = new TextBlock
            {
                Text = "✦",
                FontSize = 14,
                Margin = new Thickness(10, 0, 0, 1),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            mark.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            return new Grid { Children = { box, mark } };
        }

        private void AskTheAssistant(string words)
        {
            // Asks for the whole window (forThisWindow false) and shows the Review page. Progress
            // and answers go to the overview status line, and busy toggles Do it and the chips. If
            // the assistant cannot answer, the same words fall back to ReadTheWords.
            AskAssistant(words, false, true, SayOnOverview, SetOverviewBusy,
                () =>
                {
                    if (_overviewAsk != null)
                        _overviewAsk.Text = "";
                },
                () => ReadTheWords(words));
        }

        private void AskAssistant(string words, bool forThisWindow, bool showOverview, Action<string> say,
            Action<bool> busy, Action clearBox, Action readItMyself)
        {
            // _assistantBusy drops any ask made while another is still waiting for its answer.
            if (_assistantBusy)
                return;
            // The order is fixed: switch pages, mark busy, show progress, clear the box, then call
            // Ask. The box is cleared only after the progress text is showing.
            if (showOverview)
                GoToPage(ConfigPage.Review);
            _assistantBusy = true;
            busy(true);
            // The progress text says "top list" for TopList windows and "alert window" for every
            // other type.
            say("Configuring your " + (_type == ConfigurationType.TopList ? "top list" : "alert window") + "...");
            clearBox();
            try
            {
                // The busy flag and busy(false) are reset both in the answer callback and in the
                // catch, so a throw from Ask does not leave the controls disabled.
                InlineAsk.Ask(words, answer =>
                {
                    _assistantBusy = false;
                    busy(false);
                    TakeTheAnswer(answer, say, readItMyself);
                }, forThisWindow);
            }
            catch (Exception)
            {
                // On a throw, the status line is blanked (say("") hides it on the overview) and
                // the words are read into the search instead.
                _assistantBusy = false;
                busy(false);
                say("");
                readItMyself();
            }
        }

        private void TakeTheAnswer(InlineAnswer answer, Action<string> say, Action readItMyself)
        {
            // A null or failed answer falls back to reading the words. A non-blank Config is
            // loaded. Anything else only shows answer.Said, and through SayOnOverview a null Said
            // hides the status line.
            if (answer == null || answer.Failed)
            {
                say("The assistant did not answer, so I read your words myself.");
                readItMyself();
                return;
            }
            if (!string.IsNullOrWhiteSpace(answer.Config))
            {
                // A blank Name falls back to "what you asked for". A Name of " Gappers " gives
                // "...to find Gappers. Review it, then Apply...".
                say("Done. I set this window to find "
                    + (string.IsNullOrWhiteSpace(answer.Name) ? "what you asked for" : answer.Name.Trim())
                    + ". Review it, then Apply. Undo brings back what you had.");
                LoadAssistantConfig(answer.Config);
                return;
            }
            say(answer.Said);
        }

        private void SetOverviewBusy(bool busy)
        {
            if (_overviewDoIt != null)
            {
                // The Do it button and every current chip are disabled together while busy and
                // enabled again afterwards.
                _overviewDoIt.IsEnabled = !busy;
                _overviewDoIt.Content = busy ? "Working..." : "Do it";
            }
            foreach (Button chip in _overviewChips)
                chip.IsEnabled = !busy;
        }

        private void SayOnOverview(string text)
        {
            if (_overviewSaid == null)
                return;
            _overviewSaid.Text = text ?? "";
            // A null or empty text collapses the line, so no empty gap is left under the chips.
            _overviewSaid.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private Button AddOverviewRow(string label, string what, string button, ConfigPage? page)
        {
            // The columns are a fixed 150-pixel label, a star-width wrapping description and an
            // auto-width button. All three are top-aligned, so a long description wraps without
            // moving the label or the button.
            var row = new Grid { Margin = new Thickness(12, 7, 10, 7) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var labelText = new TextBlock
            {
                Text = label,
                FontSize = OverviewFont,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 8, 0)
            };
            labelText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var whatText = new TextBlock
            {
                Text = what,
                FontSize = OverviewFont,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 10, 0)
            };
            whatText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            var go = new Button
            {
                Content = button,
                Style = (Style)FindResource("Mc.Button"),
                FontSize = 11,
                Padding = new Thickness(10, 1, 10, 2),
                VerticalAlignment = VerticalAlignment.Top
            };
            // With a page, the button's Tag holds the page name for SetupGo_Click. With a null
            // page it gets no handler, and the caller wires the returned button itself.
            if (page.HasValue)
            {
                go.Tag = page.Value.ToString();
                go.Click += SetupGo_Click;
            }

            Grid.SetColumn(whatText, 1);
            Grid.SetColumn(go, 2);
            row.Children.Add(labelText);
            row.Children.Add(whatText);
            row.Children.Add(go);

            var border = new Border
            {
                BorderThickness = new Thickness(0, overviewRows.Children.Count != 0 ? 1 : 0, 0, 0),
                Child = row
            };
            border.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            overviewRows.Children.Add(border);
            return go;
        }

        private Button Door(string title, string small, ConfigPage? page, Thickness margin, Action open = null)
        {
            var content = new StackPanel();
            var titleText = new TextBlock
            {
                Text = "✦ " + title,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold
            };
            titleText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            var smallText = new TextBlock
            {
                Text = small,
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 0)
            };
            smallText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            content.Children.Add(titleText);
            content.Children.Add(smallText);

            var door = new Button
            {
                Content = content,
                Style = (Style)FindResource("Mc.Button"),
                Padding = new Thickness(12, 7, 12, 8),
                Margin = margin,
                HorizontalContentAlignment = HorizontalAlignment.Left
            };
            // A supplied open action takes priority and leaves Tag unset. Otherwise the page name
            // goes into Tag and SetupGo_Click does the navigation.
            if (open != null)
            {
                door.Click += (s, e) => open();
            }
            else
            {
                door.Tag = page.ToString();
                door.Click += SetupGo_Click;
            }
            return door;
        }

        private string AlertsInWords()
        {
            var chosen = ChosenAlerts();
            // Descriptions of the chosen alerts are joined with ", ", or "Nothing yet" when none
            // are chosen.
            if (chosen.Count != 0)
                return string.Join(", ", chosen.Select(alert => alert.Description));
            return "Nothing yet";
        }

        private string FiltersInWords()
        {
            // Only the section headed exactly "Filters" is used. A missing section or an empty one
            // reads "Any stock at all".
            var filters = ConfigSummary.For(_work).FirstOrDefault(section => section.Heading == "Filters");
            if (filters == null || filters.Items.Count == 0)
                return "Any stock at all";
            return string.Join(", ", filters.Items.Select(item =>
                item.Title + (string.IsNullOrEmpty(item.Detail) ? "" : " " + item.Detail)));
        }

        private string LookedAtInWords()
        {
            string stocks;
            switch (_work.SymbolListDisposition)
            {
                case SymbolListDisposition.SingleSymbol:
                    // A single-symbol setup shows the symbol itself, or "One stock" when none is
                    // entered yet.
                    stocks = string.IsNullOrWhiteSpace(_work.SingleSymbol) ? "One stock" : _work.SingleSymbol;
                    break;
                case SymbolListDisposition.ExcludeSymbolLists:
                    stocks = "Every US stock, minus a few lists";
                    break;
                case SymbolListDisposition.SymbolListsOnly:
                    stocks = "Only the lists you picked";
                    break;
                default:
                    stocks = "Every US stock";
                    break;
            }
            string exchanges = ExchangesPhrase();
            // A leading "on " is cut from the exchanges phrase so it reads after the dot
            // separator: "on NYSE, Nasdaq" becomes "Every US stock · NYSE, Nasdaq".
            return stocks + " · " + (exchanges.StartsWith("on ", StringComparison.Ordinal) ? exchanges.Substring(3) : exchanges);
        }

        private string ColumnsInWords()
        {
            if (_work.Columns.Count != 0)
                return string.Join(", ", _work.Columns.Select(column => ColumnTitle(column)));
            return "The usual columns";
        }

        private static string RankInWords(TopListStrategy top)
        {
            if (top.SortBy == null)
                return "Nothing chosen yet";
            // A sort of "Change %", biggest on top, with MaxRecords 1000 gives "Change %, biggest
            // first, top 1,000". The N0 format adds group separators that follow the current
            // culture.
            return top.SortBy.LongDescription + ", " + (top.BiggestOnTop ? "biggest" : "smallest")
                + " first, top " + top.MaxRecords.ToString("N0");
        }

        internal StartScreenShows CoachStartScreenShows()
        {
            // Nothing is returned when the start screen is missing or hidden. An ask row wins over
            // buttons, so Question is checked before Hero, and a start body with no direct Button
            // children is Nothing.
            if (startScreen == null || startBody == null || startScreen.Visibility != Visibility.Visible)
                return StartScreenShows.Nothing;
            if (CoachAskRow() != null)
                return StartScreenShows.Question;
            if (!startBody.Children.OfType<Button>().Any())
                return StartScreenShows.Nothing;
            return StartScreenShows.Hero;
        }

        private Grid CoachAskRow()
        {
            if (startBody == null)
                return null;
            // The ask row is the first direct Grid child of startBody that holds a TextBox at any
            // depth.
            return startBody.Children.OfType<Grid>().FirstOrDefault(row => CoachFindBox(row) != null);
        }

        private static TextBox CoachFindBox(Panel panel)
        {
            // Depth-first in child order, returning the first TextBox found. Only Panel children
            // are searched further, so a box inside a non-panel container such as a Border is not
            // reached.
            foreach (UIElement child in panel.Children)
            {
                var box = child as TextBox;
                if (box == null)
                {
                    var inner = child as Panel;
                    if (inner != null)
                        box = CoachFindBox(inner);
                }
                if (box != null)
                    return box;
            }
            return null;
        }

        internal TextBox CoachAskBox()
        {
            var row = CoachAskRow();
            return row == null ? null : CoachFindBox(row);
        }

        internal Button CoachDoItButton()
        {
            var row = CoachAskRow();
            // The Do it button is taken as the first Button directly inside the ask row.
            return row == null ? null : row.Children.OfType<Button>().FirstOrDefault();
        }

        internal Button CoachHeroButton()
        {
            // A hero button is offered only when the start screen has no ask row, which matches
            // the Hero case in CoachStartScreenShows.
            if (startBody == null || CoachAskRow() != null)
                return null;
            return startBody.Children.OfType<Button>().FirstOrDefault();
        }

        internal System.Drawing.Rectangle? CoachAskBounds()
        {
            return FirstRunV2.CoachScreen.Of(CoachAskRow());
        }

        internal bool CoachSay(string words)
        {
            var box = CoachAskBox();
            if (box == null)
                return false;
            words = words ?? "";
            // The text is written only when it differs, so repeated calls with the same words
            // neither reset the caret nor raise another text change. After a write, the caret
            // moves to the end.
            if (box.Text != words)
            {
                box.Text = words;
                box.CaretIndex = words.Length;
            }
            return true;
        }

        private static bool CoachPress(Button button)
        {
            // A missing, hidden or disabled button is not pressed. The return value tells the
            // caller whether a Click was raised.
            if (button == null || !button.IsVisible || !button.IsEnabled)
                return false;
            button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            return true;
        }

        internal bool CoachPressHero()
        {
            return CoachPress(CoachHeroButton());
        }

        internal bool CoachPressDoIt()
        {
            return CoachPress(CoachDoItButton());
        }

        internal bool CoachReviewShows()
        {
            // All three must hold: the review page is visible, and Apply is both visible and
            // enabled.
            return pageReview != null && pageReview.Visibility == Visibility.Visible
                && btnApply != null && btnApply.IsVisible && btnApply.IsEnabled;
        }

        internal bool CoachPressApply()
        {
            // Apply is pressed only while CoachReviewShows holds, so it cannot be pressed from
            // another page.
            return CoachReviewShows() && CoachPress(btnApply);
        }

        internal System.Drawing.Rectangle? CoachApplyBounds()
        {
            if (btnApply == null || !btnApply.IsVisible)
                return null;
            return FirstRunV2.CoachScreen.Of(btnApply);
        }

        private WrapPanel CoachCardsPanel()
        {
            // Cards exist only beside an ask row. They are read from the first direct WrapPanel
            // child of startBody.
            if (startBody == null || CoachAskRow() == null)
                return null;
            return startBody.Children.OfType<WrapPanel>().FirstOrDefault();
        }

        private static string CoachCardTitle(Button card)
        {
            // The title is the first TextBlock inside a StackPanel content. Any other content
            // gives "", never null.
            var content = card == null ? null : card.Content as StackPanel;
            var title = content == null ? null : content.Children.OfType<TextBlock>().FirstOrDefault();
            return title == null ? "" : title.Text ?? "";
        }

        private List<Button> CoachReadyCards()
        {
            var cards = CoachCardsPanel();
            if (cards == null)
                return new List<Button>();
            return cards.Children.OfType<Button>()
                .Where(card => !string.Equals(CoachCardTitle(card).Trim(), "I'll set it up myself", StringComparison.Ordinal))
                .ToList();
        }

        private Button CoachCardFor(string name)
        {
            var cards = CoachReadyCards();
            string wanted = (name ?? "").Trim();
            // Titles are matched without regard to case after trimming both sides. With no match,
            // including a null name, the first ready card is used, and the result is null only
            // when there are no ready cards.
            return cards.FirstOrDefault(card => string.Equals(CoachCardTitle(card).Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                ?? cards.FirstOrDefault();
        }

        internal string CoachPickTitle(string name)
        {
            var card = CoachCardFor(name);
            // Returns the title of the card that would actually be pressed, which can differ from
            // name when the fallback card is chosen.
            return card == null ? null : CoachCardTitle(card).Trim();
        }

        internal System.Drawing.Rectangle? CoachCardsBounds()
        {
            return FirstRunV2.CoachScreen.Of(CoachCardsPanel());
        }

        internal System.Drawing.Rectangle? CoachPickBounds(string name)
        {
            return FirstRunV2.CoachScreen.Of(CoachCardFor(name));
        }

        internal bool CoachPressCard(string name)
        {
            return CoachPress(CoachCardFor(name));
        }

        private string PickKind
        {
            // This is the value compared with StrategyPick.Kind, so picks meant for the other
            // window type never show or load here.
            get { return _type == ConfigurationType.TopList ? "toplist" : "alert"; }
        }

        private void HookPicks()
        {
            Action changed = () =>
            {
                // The rebuild is posted to this control's dispatcher, so it runs later on that
                // thread whichever thread raised Changed. It is skipped if the view is no longer
                // loaded by then.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_loaded)
                        RebuildShelves();
                }));
            };
            Loaded += (s, e) =>
            {
                // Removing before adding keeps a single subscription when Loaded fires again.
                // Unloaded removes it, so the static feed stops calling into this view.
                StrategyPicksFeed.Changed -= changed;
                StrategyPicksFeed.Changed += changed;
                ShowCopyAsChannel();
            };
            Unloaded += (s, e) => StrategyPicksFeed.Changed -= changed;
        }

        /// <summary>The shared picks for this window type, grouped by shelf. A null term keeps every pick.</summary>
        private List<ChannelShelf> PickShelves(string term)
        {
            var shelves = new List<ChannelShelf>();
            // The market-zone date decides whether a pick is live, but the "New" badge below uses
            // the local DateTime.Today.
            var today = GuiEnvironment.GetNowInMarketTimeZone().Date;
            foreach (StrategyPick pick in StrategyPicksFeed.Current.Where(p => p.Kind == PickKind && !p.IsRecipeHidden && p.LiveOn(today)))
            {
                // When a term is given, a pick must match it in its title, note or shelf.
                if (term != null && !ClassicSearch.Matches(term, new string[] { pick.Title, pick.Note, pick.Shelf }))
                    continue;
                // Shelves keep the order their first pick appeared in, and picks with the same
                // Shelf text end up on one shelf.
                var shelf = shelves.FirstOrDefault(s => s.Title == pick.Shelf);
                if (shelf == null)
                {
                    shelf = new ChannelShelf { Title = pick.Shelf };
                    shelves.Add(shelf);
                }
                string detail = string.IsNullOrWhiteSpace(pick.Note) ? null : pick.Note;
                // A pick added 7 days ago gives 7 <= 7 and is badged "New"; one added 8 days ago
                // is not. Mark is the upper-case "NEW", or null with no badge.
                string badge = pick.Added.HasValue && (DateTime.Today - pick.Added.Value.Date).TotalDays <= 7 ? "New" : null;
                var tile = new ChannelTile
                {
                    Pick = pick,
                    Title = pick.Title,
                    Detail = detail,
                    Badge = badge,
                    Mark = badge?.ToUpperInvariant(),
                    Tip = ChipTip(pick.Title, detail, badge),
                    CanUse = true
                };
                ChannelIcon icon;
                // A pick.Icon that names a ChannelIcon, in any letter case, wins. A null or
                // unknown value falls back to ChannelIcons.For over the title, note and shelf.
                Dress(tile, Enum.TryParse(pick.Icon ?? "", true, out icon) ? icon : ChannelIcons.For(pick.Title, pick.Note, pick.Shelf));
                // A country flag is set only when DressCandle does not dress the tile.
                if (!DressCandle(tile, pick.Title))
                    tile.Flag = CountryFlags.For(pick.Title);
                shelf.Tiles.Add(tile);
            }
            return shelves;
        }

        private void LoadPick(StrategyPick pick)
        {
            // Nothing happens before the view loads, for a null pick, or for a pick of the other
            // window type.
            if (!_loaded || pick == null || pick.Kind != PickKind)
                return;
            Notice("Reading \"" + pick.Title + "\"...", false);
            try
            {
                // Each load uses a new manager, which the callback keeps. Reading its settings is
                // posted to the dispatcher, and only exceptions thrown synchronously by
                // LoadFromServer reach the catch.
                var reader = new ConfigurationWindowManager();
                reader.LoadFromServer(_connectionMaster, _type,
                    m => Dispatcher.BeginInvoke(new Action(() => TakePick(pick, reader))),
                    pick.Config, null, true);
            }
            catch (Exception ex)
            {
                Notice("Could not read \"" + pick.Title + "\": " + ex.Message, true);
            }
        }

        private void TakePick(StrategyPick pick, ConfigurationWindowManager reader)
        {
            var settings = reader.CurrentSettings;
            if (settings == null)
            {
                Notice("\"" + pick.Title + "\" could not be read.", true);
                return;
            }
            // The work starts from a clone of the read settings, with the standard exchanges
            // preselected.
            var work = Clone(settings);
            PreselectStandardExchanges(work);
            string oldName = _work.WindowName;
            bool nameIsOurs = NameIsOurs;
            _nameBeforePattern = null;
            string newName = string.IsNullOrWhiteSpace(work.WindowName) ? pick.Title : work.WindowName;
            // When NameIsOurs, the window takes the pick's own name (or its title when blank) and
            // _autoName records it. Otherwise the name the window had before the pick is kept.
            work.WindowName = nameIsOurs ? newName : oldName;
            if (nameIsOurs)
                _autoName = newName;
            // LeanOf(title, note) sets the starter adjustments, and their notes are appended to
            // the loaded message.
            var starterNotes = ApplyStarter(work, LeanOf(pick.Title, pick.Note), null, 0);
            string said = "Loaded \"" + pick.Title + "\"." + StarterNote(starterNotes);
            // The Replace message carries the undo hint, while the kept starter notice does not.
            // The picked strategy is cleared and the shelves are rebuilt to match.
            Replace(work, said + " Undo brings your setup back.");
            KeepStarterNotice(said);
            _pickedStrategy = null;
            RebuildShelves();
        }

        private void ShowCopyAsChannel()
        {
            if (btnCopyAsChannel == null)
                return;
            bool canPublish = false;
            // A null delegate, a false result or any exception from it leaves the publish button
            // hidden.
            try { canPublish = CanPublishPicks?.Invoke() ?? false; }
            catch (Exception) { }
            btnCopyAsChannel.Visibility = canPublish ? Visibility.Visible : Visibility.Collapsed;
        }

        private void CopyAsChannel_Click(object sender, RoutedEventArgs e)
        {
            if (!_loaded)
                return;
            string config = SafeConfigString(_work);
            // A config string starting with the "!unbuildable" marker is refused before anything
            // is published.
            if (config.StartsWith("!unbuildable", StringComparison.Ordinal))
            {
                Notice("This setup cannot be written down yet.", true);
                return;
            }
            // A blank window name is published as "Untitled", and other names are trimmed.
            string title = string.IsNullOrWhiteSpace(_work.WindowName) ? "Untitled" : _work.WindowName.Trim();
            Notice("Publishing \"" + title + "\"...", false);
            // The publish result is shown as "title: line" and flagged as an error only when the
            // outcome is Failed.
            StrategyPicksFeed.Publish(StrategyPicks.EntryJson(PickKind, title, config, DateTime.Today, "", null, true),
                (outcome, line) => Notice("\"" + title + "\": " + line, outcome == StrategyPicksFeed.PublishOutcome.Failed));
        }

        private void FoldFilterGoals(bool searching, string title)
        {
            // The searching state and title are kept so FilterGoalsFold_Click can re-run this with
            // the same arguments.
            _filterFoldSearching = searching;
            _filterFoldTitle = title;
            // While searching, both the fold button and the goal controls are hidden. Otherwise
            // the goals show unless folded, and the folded button's label names the current title.
            bool showGoals = !searching && !_filterGoalsFolded;
            btnFilterGoalsFold.Visibility = searching ? Visibility.Collapsed : Visibility.Visible;
            btnFilterGoalsFold.Content = _filterGoalsFolded ? "▸  Show categories  ·  " + title : "▾  Hide categories";
            filterGoalSwitch.Visibility = showGoals ? Visibility.Visible : Visibility.Collapsed;
            txtFilterGoal.Visibility = showGoals ? Visibility.Visible : Visibility.Collapsed;
        }

        private void FilterGoalsFold_Click(object sender, RoutedEventArgs e)
        {
            // The toggle flips the fold state, then applies it again with the stored searching
            // state and title.
            _filterGoalsFolded = !_filterGoalsFolded;
            FoldFilterGoals(_filterFoldSearching, _filterFoldTitle);
        }

        private void FilterGoal_Checked(object sender, RoutedEventArgs e)
        {
            // While _buildingGoals is set, Checked events are ignored. A sender with no string Tag
            // selects "popular".
            if (_buildingGoals)
                return;
            _filterGoal = (sender as FrameworkElement)?.Tag as string ?? "popular";
            // Choosing a goal resets show-all, and chips are rebuilt only once the view has
            // loaded.
            _filterGoalShowAll = false;
            if (_loaded)
                BuildFilterChips(false);
        }

        private void FilterGoalMore_Click(object sender, RoutedEventArgs e)
        {
            // Shows every chip for the current goal, rebuilt only once the view has loaded. The
            // next goal change turns show-all off again.
            _filterGoalShowAll = true;
            if (_loaded)
                BuildFilterChips(false);
        }
    }
}
