using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    // OddsMakerV2 — the view helpers: the trade rows, the setup tab line and
    // layout, the Why-events explainer, saved strategies and the past-runs panel,
    // and the small builders they share.
    public partial class OddsMakerV2View
    {
        private void RankTradeColumns(System.Windows.Controls.DataGrid grid)
        {
            // Each column is ranked once, when this is called, by its header text. A header not
            // listed in TradeColumnRanks gets rank 5, and a column whose width is not an absolute
            // pixel value (Auto or Star) is budgeted as 80 wide. Columns added after this call are
            // never shown or hidden by the handler below.
            var ranked = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(grid.Columns, c => new OmRankedColumn {
                Key = (c.Header ?? "").ToString(), Width = c.Width.IsAbsolute ? c.Width.Value : 80,
                Rank = TradeColumnRanks.TryGetValue((c.Header ?? "").ToString(), out int r) ? r : 5 }));
            // Only width changes matter. A height-only resize keeps the visible set as it is, so
            // rows growing taller never re-evaluate the columns.
            grid.SizeChanged += (s, e) => {
                if (!e.WidthChanged) return;
                // The usable width leaves room for a vertical scrollbar even when none is showing,
                // plus 4 for the border. On a 600-wide grid with a 17-wide scrollbar, the columns
                // have 579 to share.
                double usable = grid.ActualWidth - 4 - SystemParameters.VerticalScrollBarWidth;
                var keep = OmRankedColumns.Fitting(ranked, usable);
                foreach (DataGridColumn c in grid.Columns) {
                    // Visibility is matched by header text, so two columns with the same header
                    // always show or hide together. A column with a null header matches on the
                    // empty key.
                    c.Visibility = keep.Contains((c.Header ?? "").ToString()) ? Visibility.Visible : Visibility.Collapsed;
                }
            };
        }

        // The 1-rows setup order renders as a list of OrderCards: a clean
        // ItemsControl over the same in-memory list the Order tab edits, so the
        // cards and the grid never drift. Row order never changes at rank 1, so
        // the grid's position-keyed edits stay aimed right.
        private System.Windows.UIElement TradeRowsList(System.Collections.Generic.List<OmTradeRow> rows)
        {
            // Rebuilt on every relayout (the window-resize subscription), so the
            // parsed templates are built once and reused while the width still fits.
            if (_tradeRowTemplate == null) _tradeRowTemplate = (System.Windows.DataTemplate)System.Windows.Markup.XamlReader.Parse(TradeRowXaml);
            if (_tradeRowContainer == null) _tradeRowContainer = (System.Windows.Style)System.Windows.Markup.XamlReader.Parse(TradeRowContainerXaml);
            var list = new System.Windows.Controls.ListBox {
                ItemsSource = rows, ItemTemplate = _tradeRowTemplate, ItemContainerStyle = _tradeRowContainer,
                BorderThickness = new System.Windows.Thickness(0), Background = null,
                // One visible line: the row is always the first thing under the
                // single header line, so the graph never moves, and the rest of
                // the leg stays reachable by scrolling this inner list.
                MaxHeight = PickWaysOneRowWidth, Focusable = false,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            System.Windows.Controls.ScrollViewer.SetHorizontalScrollBarVisibility(list, System.Windows.Controls.ScrollBarVisibility.Disabled);
            // Virtualizing means only the rows in view get containers, which keeps long trade
            // lists cheap to rebuild.
            System.Windows.Controls.VirtualizingPanel.SetIsVirtualizing(list, true);
            System.Windows.Automation.AutomationProperties.SetAutomationId(list, "TradeRows");
            return new System.Windows.Controls.Border {
                Style = S("Om.Card"), Padding = new System.Windows.Thickness(8, 2, 8, 2),
                Child = list
            };
        }

        private double LabelColumn => UseBottomBar ? 160 : 230;

        // The mirrored toolbar is narrower, so there the tabs take their short words.
        private string SetupTabLabel(string key, string label) => UseBottomBar ? key switch {
            "exit" => "Exit",
            "risk" => "Risk",
            "advanced" => "Advanced",
            "quant" => "Quant",
            _ => label
        } : label;

        // The tab line's chrome flips with the layout: the gui's rule under the
        // letters, or the new design's little grouped toggle. Toggling must clear
        // BOTH directions, or re-styling left ghosts of one look in the other.
        private void StyleSetupTabLine()
        {
            // This does nothing until the tab line has been built.
            if (_setupTabLine == null) return;
            if (NewLayouts)
            {
                // Local values from the plain look would override the group style, so they are
                // cleared before the style is applied.
                foreach (var p in new System.Windows.DependencyProperty[]
                    { System.Windows.Controls.Border.BorderThicknessProperty,
                      System.Windows.Controls.Border.BorderBrushProperty,
                      System.Windows.Controls.Border.BackgroundProperty,
                      System.Windows.Controls.Border.PaddingProperty,
                      System.Windows.Controls.Border.CornerRadiusProperty })
                    _setupTabLine.ClearValue(p);
                _setupTabLine.Style = S("Om.SegmentGroup");
                // The group is its own toggle; the mirrored toolbar packs it left
                // like the buttons around it instead of stretching across the bar.
                _setupTabLine.HorizontalAlignment = HorizontalAlignment.Left;
                _setupTabLine.Margin = new Thickness(0, 0, 0, 12);
            }
            else
            {
                // The style is removed first, so the local values below define the plain look
                // entirely.
                _setupTabLine.Style = null;
                _setupTabLine.Background = null;
                _setupTabLine.Padding = new Thickness(0);
                _setupTabLine.CornerRadius = new System.Windows.CornerRadius(0);
                _setupTabLine.HorizontalAlignment = HorizontalAlignment.Stretch;
                _setupTabLine.BorderThickness = new Thickness(0, 0, 0, 1);
                // A resource reference keeps the rule on the theme's LineBrush when the theme
                // changes.
                _setupTabLine.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "LineBrush");
                _setupTabLine.Margin = new Thickness(0, 0, 0, 12);
            }
        }

        // Setup page layout: the bottom toolbar gets tighter margins and a shorter
        // graph, and hides the mode note.
        private void ApplySetupLayout()
        {
            bool bottom = UseBottomBar;
            SetupHost.Margin = bottom ? new Thickness(12, 10, 12, 16) : new Thickness(20, 16, 20, 24);
            // Short windows in bottom-toolbar mode get 180, other bottom-toolbar windows get 220,
            // and the side layout gets 330 (340 for the curve).
            if (_picture != null) _picture.Height = bottom ? (IsShort ? 180 : 220) : 330;
            if (_inlineCurve != null) _inlineCurve.Height = bottom ? (IsShort ? 180 : 220) : 340;
            if (_modeNote != null) _modeNote.Visibility = bottom ? Visibility.Collapsed : Visibility.Visible;
            // The tabs are rebuilt so their labels follow SetupTabLabel for the mode just applied.
            BuildSetupTabs();
        }

        private System.Windows.Documents.Hyperlink DaysLink(string text)
        {
            // Not NavigateUri-backed: that would pop a browser at a page nobody needs.
            var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run(text))
            {
                TextDecorations = null, Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Why event-based testing beats 50 years of one stock"
            };
            // A resource reference instead of a fixed brush, so the link follows theme changes.
            link.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "AccentBrush");
            link.FontWeight = FontWeights.SemiBold;
            link.Click += (s, e) => ShowWhyEvents();
            return link;
        }
        // The explainer every type of user gets: the framing, the promise, the edge, and
        // the catch page. Plain language, no internals; diagrams redraw on theme colors.

        private void ShowWhyEvents()
        {
            // The layer is created and added to the window's root grid once. Every later open only
            // refills it.
            if (_whyLayer == null)
            {
                _whyLayer = new System.Windows.Controls.Grid { Focusable = true };
                // It spans three rows, so it covers the whole root grid like a page. This assumes
                // the window's Content is a Grid.
                System.Windows.Controls.Grid.SetRowSpan(_whyLayer, 3);
                System.Windows.Automation.AutomationProperties.SetAutomationId(_whyLayer, "WhyEvents");
                // Escape only works while the layer holds focus, which is why Focusable is set and
                // focus is requested at the end.
                _whyLayer.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Escape) { HideWhyEvents(); e.Handled = true; } };
                ((System.Windows.Controls.Grid)Content).Children.Add(_whyLayer);
            }
            // The page is rebuilt from scratch on every open, so theme changes, the narrow flag
            // and the last-run numbers are always current.
            _whyLayer.Children.Clear();
            var backdrop = new System.Windows.Controls.Border();
            backdrop.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "BgBrush");
            _whyLayer.Children.Add(backdrop);

            var scroll = new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Focusable = false
            };
            var page = new System.Windows.Controls.StackPanel { MaxWidth = 920, Margin = new System.Windows.Thickness(Gutter + 4, 18, Gutter + 4, 28) };
            scroll.Content = page;
            _whyLayer.Children.Add(scroll);

            // The narrow flag is saved so RefitWhyEvents only rebuilds when the 760 threshold is
            // actually crossed, not on every resize.
            bool narrow = ActualWidth < 760;
            _whyNarrow = narrow;
            var back = new System.Windows.Controls.TextBlock { Text = "← Back", FontSize = 12, Cursor = System.Windows.Input.Cursors.Hand, Margin = new System.Windows.Thickness(0, 0, 0, 16) };
            back.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            System.Windows.Automation.AutomationProperties.SetAutomationId(back, "WhyEventsBack");
            back.MouseLeftButtonUp += (s, e) => HideWhyEvents();
            page.Children.Add(back);

            var kicker = new System.Windows.Controls.TextBlock { Text = "NOT THEIR BACKTEST", FontSize = 11, FontWeight = FontWeights.SemiBold };
            kicker.SetResourceReference(TextBlock.ForegroundProperty, "WorkingBrush");
            page.Children.Add(kicker);
            page.Children.Add(new System.Windows.Controls.TextBlock { Text = "Backtest the event, not 50 years of SPY.", FontSize = narrow ? 24 : 32, FontWeight = FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 6, 0, 6) });
            var card = new System.Windows.Controls.TextBlock { FontSize = narrow ? 16 : 18, TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 0, 0, 8) };
            card.Inlines.Add(new System.Windows.Documents.Run("Like a Vegas "));
            var counter = new System.Windows.Documents.Run("card counter");
            counter.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "WorkingBrush");
            counter.FontWeight = FontWeights.SemiBold;
            card.Inlines.Add(counter);
            card.Inlines.Add(new System.Windows.Documents.Run(", but for the stock market."));
            page.Children.Add(card);
            var story = Muted("Most backtests replay candles on one chart: one story told once, and with enough rules anything fits it. The OddsMaker tests the CyleNia events themselves, across every stock, with every filter's value at the moment each one fired. Crunch the tape's events, then zero in on the edge.", 14); story.MaxWidth = PastRunsNarrow; story.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            story.Margin = new System.Windows.Thickness(0, 0, 0, 14);
            page.Children.Add(story);

            var illus = new System.Windows.Controls.Border { Style = S("Om.Card"), Padding = new System.Windows.Thickness(8), Margin = new System.Windows.Thickness(0, 0, 0, 14),
                Child = new OmWhyEventsGraphic { Kind = OmWhyEventsKind.Edge, Height = narrow ? 200 : 240 } };
            page.Children.Add(illus);

            var compare = new System.Windows.Controls.Grid();
            // When narrow, the two cards stack in two Auto rows; otherwise they sit side by side,
            // with the right card 1.25 times as wide as the left.
            if (narrow) { compare.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto }); compare.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto }); }
            else { compare.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }); compare.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1.25, System.Windows.GridUnitType.Star) }); }
            var left = WhyCard("The old way: one stock, a long time", "Curve fitting", "LossBrush", OmWhyEventsKind.OnePath, "One path, seen once. Every rule you add fits the past better and the future no better.");
            var right = WhyCard("The OddsMaker: one event, the whole market", "Profiling", "GainBrush", OmWhyEventsKind.Events, "Thousands of the same event, in different stocks on different days. What shows up here has repeated.");
            left.Margin = narrow ? new System.Windows.Thickness(0, 0, 0, 12) : new System.Windows.Thickness(0, 0, 6, 0);
            right.Margin = narrow ? new System.Windows.Thickness(0) : new System.Windows.Thickness(6, 0, 0, 0);
            compare.Children.Add(left);
            if (narrow) System.Windows.Controls.Grid.SetRow(right, 1); else System.Windows.Controls.Grid.SetColumn(right, 1);
            compare.Children.Add(right);
            page.Children.Add(compare);

            var edgeCard = WhyCard("Like counting cards", "The edge", "AccentBrush", OmWhyEventsKind.CardCount, "A card counter doesn't call the next card. They know when the deck leans their way, and bet more then. The filter snapshot at every alert is the count: it says when this event leans your way.");
            edgeCard.Margin = new System.Windows.Thickness(0, 12, 0, 0); page.Children.Add(edgeCard);
            var steps = new System.Windows.Controls.Primitives.UniformGrid { Columns = narrow ? 1 : 3, Margin = new System.Windows.Thickness(0, 16, 0, 0) };
            steps.Children.Add(WhyStep("1", "Profile", "Every time the event fired, across every stock, with 150+ filters recorded at that moment."));
            steps.Children.Add(WhyStep("2", "Isolate", "Find the filter ranges where the result repeats, checked on days it never saw."));
            steps.Children.Add(WhyStep("3", "Edge", "Keep those, drop the rest, and trade it: in SIM first, then the Money Machine."));
            page.Children.Add(steps);

            // The last-test numbers only appear when a loaded run has at least one trade.
            if (_run != null && _run.Loaded != null && _run.Loaded.Trades.Count > 0)
            {
                int symbols = _run.Loaded.Trades.Select(t => t.Symbol).Distinct().Count(), added = _run.Loaded.AddedColumns.Count;
                page.Children.Add(new System.Windows.Controls.TextBlock { Text = "YOUR LAST TEST", Style = S("Om.Label"), Margin = new System.Windows.Thickness(0, 18, 0, 8) });
                var numbers = new System.Windows.Controls.Primitives.UniformGrid { Columns = narrow ? 2 : 4 };
                numbers.Children.Add(WhyNumber(_run.Loaded.Trades.Count.ToString("N0", CultureInfo.CurrentCulture), "events tested"));
                numbers.Children.Add(WhyNumber(symbols.ToString("N0", CultureInfo.CurrentCulture), "different stocks"));
                numbers.Children.Add(WhyNumber(RunDaysOf(_run).ToString(CultureInfo.CurrentCulture), "trading days"));
                // When the run added no columns, a fixed "150+" is shown instead of 0.
                numbers.Children.Add(WhyNumber(added > 0 ? added.ToString("N0", CultureInfo.CurrentCulture) : "150+", "filters at each one"));
                page.Children.Add(numbers);
            }
            var trust = Muted("Up to " + MaxTestDays.ToString() + " days on your account; longer history is available as an upgrade. A backtest is a past result, not a promise: SIM trade it before real money.", 11);
            trust.Margin = new System.Windows.Thickness(0, 18, 0, 0); page.Children.Add(trust);
            ScaleFonts(page);
            _whyLayer.Visibility = Visibility.Visible;
            FadeIn(_whyLayer);
            // Focus waits for Input priority so the layer is visible and laid out before it can
            // take the Escape key.
            Dispatcher.BeginInvoke((Action)(() => _whyLayer.Focus()), System.Windows.Threading.DispatcherPriority.Input);
        }

        // The card sizes and columns are computed when the page opens; crossing the
        // narrow threshold while it is showing rebuilds it.
        private void RefitWhyEvents()
        {
            // Nothing is rebuilt while the page is hidden or before the window has a width.
            if (_whyLayer == null || _whyLayer.Visibility != Visibility.Visible || ActualWidth <= 0) return;
            if ((ActualWidth < 760) != _whyNarrow) ShowWhyEvents();
        }

        // Hidden, never removed: the layer is reused by the next open.
        private void HideWhyEvents()
        {
            if (_whyLayer != null) _whyLayer.Visibility = Visibility.Collapsed;
            // Focus goes back to the home screen only when it is showing. Otherwise focus stays
            // wherever it falls.
            if (HandshakeShowing) _handshake.Focus();
        }

        private System.Windows.Controls.Border WhyCard(string title, string tag, string tagBrush, OmWhyEventsKind kind, string words)
        {
            var body = new System.Windows.Controls.StackPanel();
            var header = new System.Windows.Controls.Grid();
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            header.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            header.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap });
            var pill = new System.Windows.Controls.Border { CornerRadius = new System.Windows.CornerRadius(9), BorderThickness = new System.Windows.Thickness(1), Padding = new System.Windows.Thickness(8, 1, 8, 1), VerticalAlignment = System.Windows.VerticalAlignment.Top, Margin = new System.Windows.Thickness(8, 0, 0, 0) };
            pill.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, tagBrush);
            var pillText = new System.Windows.Controls.TextBlock { Text = tag, FontSize = 10, FontWeight = FontWeights.SemiBold };
            pillText.SetResourceReference(TextBlock.ForegroundProperty, tagBrush);
            pill.Child = pillText;
            System.Windows.Controls.Grid.SetColumn(pill, 1);
            header.Children.Add(pill);
            body.Children.Add(header);
            body.Children.Add(new OmWhyEventsGraphic { Kind = kind, Height = kind == OmWhyEventsKind.CardCount ? 170 : 200, Margin = new System.Windows.Thickness(0, 10, 0, 8) });
            var text = Muted(words, 12); body.Children.Add(text);
            return new System.Windows.Controls.Border { Style = S("Om.Card"), Child = body, Padding = new System.Windows.Thickness(14, 12, 14, 12) };
        }

        private System.Windows.Controls.Border WhyStep(string number, string title, string words)
        {
            var body = new System.Windows.Controls.StackPanel();
            var n = new System.Windows.Controls.TextBlock { Text = number, FontSize = 22, FontWeight = FontWeights.Bold }; n.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush"); body.Children.Add(n);
            body.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 2, 0, 4) });
            body.Children.Add(Muted(words, 12));
            return new System.Windows.Controls.Border { Style = S("Om.Card"), Child = body, Padding = new System.Windows.Thickness(14, 10, 14, 12), Margin = new System.Windows.Thickness(0, 0, 8, 8) };
        }

        private System.Windows.Controls.Border WhyNumber(string value, string label)
        {
            var body = new System.Windows.Controls.StackPanel();
            var n = new System.Windows.Controls.TextBlock { Text = value, FontSize = 22, FontWeight = FontWeights.SemiBold }; n.SetResourceReference(TextBlock.ForegroundProperty, "GainBrush"); body.Children.Add(n);
            body.Children.Add(Muted(label, 11));
            return new System.Windows.Controls.Border { Style = S("Om.Card"), Child = body, Padding = new System.Windows.Thickness(12, 8, 12, 10), Margin = new System.Windows.Thickness(0, 0, 8, 8) };
        }

        // A STRATEGY = its setup + what it produced. Going back to one restores its
        // setup and, when asked, its results.

        // Go-back history is the shared recents store.
        private static System.Collections.Generic.List<OmStrategySnapshot> _history => OmRecentStore.All;

        // One recents list shared by every view: each refreshes its menu on a change,
        // and a home screen that is showing is rebuilt.
        private void OnRecentChanged()
        {
            // A disposed view can still be subscribed to the shared store, so change events after
            // disposal are ignored.
            if (_disposed) return;
            RefreshRecentMenu();
            // A home screen is only rebuilt when it is showing the handshake screen in pick mode.
            // Other screens pick up the change the next time they are built.
            if (HandshakeShowing && PickMode && _stockScreen == StockScreen.None) BuildHandshake();
        }

        // What a strategy carried BESIDE ourselves, so going back puts the whole thing
        // back: the live alert listener it was editing, alongside its setup and results.
        // Whoever wires an editor alert to this builder sets this; null (the common case)
        // is the default -- no live listener -- and strategies remember/restore that value.
        public object LinkedAlertWindow { get; set; }

        public event Action<object> StrategyRestored;

        public System.Collections.Generic.IReadOnlyList<OmStrategySnapshot> History => _history;

        // The run corresponds to the CURRENT config only when it was not opened from a
        // file and was made for this config; otherwise the setup and its results would differ.
        private OmStrategySnapshot Snapshot()
        {
            if (string.IsNullOrWhiteSpace(_config)) return null;
            // A run is only kept when it belongs to this exact config. A run with no AlertConfig
            // of its own is taken to belong to whatever config is current. A run opened from a
            // file never counts, even when its config matches.
            OmRunResult run = _run != null && !_run.FromFile && (_run.AlertConfig ?? _config) == _config ? _run : null;
            string words = "not tested yet";
            if (run != null && _coach != null) words = OmEquityCurve.Short(_coach.Net) + " · " + _coach.Word;
            // The setup is cloned so that later edits on the Setup page cannot change the
            // remembered strategy. WorkDone is only kept when its best tag is this very run
            // object; otherwise the work belongs to some other run. The direction comes from the
            // run's own setup when there is one, and otherwise from the current setup.
            var snap = new OmStrategySnapshot { Config = _config, Name = _name, Setup = _s.Setup.Clone(), Run = run, LinkedWindow = LinkedAlertWindow, ResultWords = words, WorkDone = _workDone != null && run != null && ReferenceEquals(_workDone.BestTag, run) ? _workDone : null, Long = run?.Setup?.Long ?? _s.Setup.Long, Owner = this };
            // The numbers a past-run choice is judged by, taken NOW (this snapshot still
            // holds THIS strategy's run): the money at YOUR sizing and the shape of the ride.
            if (run != null && _coach != null && _equity != null)
            {
                snap.ReturnPercent = _coach.ReturnPercent;
                var mine = MoneyAtSizing(run.Loaded.Trades);
                snap.Made = mine.Made;
                snap.SizeWords = OmPlain.SizeWords(_s.Sizing);        // in the words you set
                snap.Winners = mine.Winners;
                snap.Trades = _coach.Trades;
                snap.Days = RunDaysOf(run);
                snap.WinPercent = _equity.Summary.WinRatePercent;
                // The curve always starts at 0, so a run with N trades gives N+1 points. Three
                // trades making 10, -4 and 6 give a curve of 0 plus the three points from
                // MoneyAtSizing.
                snap.Curve = new double[] { 0 }.Concat(mine.Curve).ToArray();
            }
            return snap;
        }

        private void Remember() { var snap = Snapshot(); if (snap == null) return; OmRecentStore.Put(snap); RefreshRecentMenu(); }

        // Going back: the current strategy is remembered first, then the past one's
        // setup, name and linked listener come back, and its results when asked.
        private void RestoreStrategy(OmStrategySnapshot back, bool results = true)
        {
            if (back == null) return;
            // A restore during auto work is refused before anything changes, so the current
            // strategy is not remembered twice.
            if (AutoWorking) { ShowToast("The work is still going. Stop it first, or wait for it to finish."); return; }
            // The current strategy is saved before anything is overwritten. Without this, going
            // back would lose the strategy the user is leaving. Remember does nothing when there
            // is no config.
            Remember();
            RefreshRecentMenu();
            if (HandshakeShowing) HideHandshake();
            // The setup is cloned again on the way back, so editing the restored strategy leaves
            // the stored snapshot untouched.
            if (back.Setup != null) { _s.Setup = back.Setup.Clone(); SyncSetupFromModel(); }
            // Its live alert listener comes back too (bringing its window forward), so going
            // back to an alert strategy edits ITS listener, not a fresh one.
            var restored = back.Owner == this ? back.LinkedWindow : null;
            LinkedAlertWindow = restored;
            SetStrategy(back.Config, back.Name);
            // Handlers receive the restored window, or null when there is none, so they must
            // handle null.
            StrategyRestored?.Invoke(restored);
            if (results && back.Run != null)
            {
                // The results belong to their strategy: they come back with it,
                // along with the work done on them.
                _workDone = back.WorkDone;
                ShowRunCore(back.Run);
            }
            else ShowPage(OmPage.Setup);
            // A blank or whitespace-only name falls back to a generic label in the toast.
            string label = string.IsNullOrWhiteSpace(back.Name) ? "the last strategy" : back.Name;
            ShowToast(results ? "Back to " + label + "." : "Starting from " + label + ": change what you like, then test it.");
        }
        // Every other remembered strategy, in shelf order; feeds BackLink and the past runs.
        private System.Collections.Generic.List<OmStrategySnapshot> BackTo() =>
            OmHistoryShelf.Ordered(_history.Where(h => h.Config != _config));

        private System.Windows.UIElement BackLink()
        {
            // This is the first strategy in shelf order other than the current config. When there
            // is none, no link is built, and callers must accept null.
            OmStrategySnapshot last = BackTo().FirstOrDefault();
            if (last == null) return null;
            var link = new System.Windows.Controls.TextBlock
            {
                Text = "← Back to " + (string.IsNullOrWhiteSpace(last.Name) ? "the last strategy" : last.Name),
                FontSize = 12, Cursor = System.Windows.Input.Cursors.Hand,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16, 12, 16, 0),
                MaxWidth = 420, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                ToolTip = "Its results come back as they were: " + last.ResultWords
            };
            link.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AccentBrush");
            System.Windows.Automation.AutomationProperties.SetAutomationId(link, "HandshakeBack");
            // The snapshot is captured when the link is built. A click after the shelf changes
            // still restores that captured strategy.
            link.MouseLeftButtonUp += (s, e) => RestoreStrategy(last);
            return link;
        }

        // The past panel's rows, for the tests to assert against; null while it is closed.
        public System.Collections.Generic.IReadOnlyList<OmStrategySnapshot> PastRunsShown { get; private set; }

        public bool PastRunsOpen => HandshakeShowing && _pastOpen;

        // PAST RUNS: a button in the corner of the home screen that opens the panel.
        private System.Windows.Controls.Button PastRunsButton()
        {
            // The count excludes the current config, so a shelf holding only the current strategy
            // shows no button and returns null.
            int runs = BackTo().Count;
            if (runs == 0) return null;
            var button = new System.Windows.Controls.Button
            {
                Content = "Past runs · " + runs.ToString("N0", CultureInfo.CurrentCulture), Style = S("Mc.Button"),
                FontSize = 13, Padding = new System.Windows.Thickness(14, 5, 14, 5), Focusable = false,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new System.Windows.Thickness(16, 12, 24, 0),
                ToolTip = "The strategies you tested: view their results, use them or build on them"
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(button, "PastRunsOpen");
            button.Click += (s, e) => OpenPastRuns();
            return button;
        }

        private void OpenPastRuns()
        {
            // Opening is only allowed on the home screen in pick mode with at least one other
            // strategy. Otherwise the call does nothing, and _pastOpen stays false.
            if (!HandshakeShowing || !PickMode || BackTo().Count == 0) return;
            _pastOpen = true;
            _pastScroll = null;                       // a fresh open is the top of the shelf
            BuildHandshake();
            // The panel is found by its automation id after the rebuild. If PastRunsPanel ever
            // drops that id, the fade-in is skipped silently.
            var panel = _handshake.Children.OfType<System.Windows.FrameworkElement>()
                .FirstOrDefault(c => System.Windows.Automation.AutomationProperties.GetAutomationId(c) == "PastRuns");
            panel?.BeginAnimation(System.Windows.UIElement.OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(
                0, 1, System.TimeSpan.FromMilliseconds(180)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
        }

        private void ClosePastRuns()
        {
            // Closing twice does nothing, so a hide path can call this freely.
            if (!_pastOpen) return;
            ForgetPastRunsPanel();
            // The panel state is cleared before the visibility check, so a later open of the home
            // screen does not bring the panel back.
            if (!HandshakeShowing) return;            // nothing showing; the panel is closed anyway
            BuildHandshake();                         // back to home (focus stays where the user is)
            // Focus is deferred to Input priority so the rebuilt tree exists first. It is only
            // taken when nothing inside the home screen already has keyboard focus.
            Dispatcher.BeginInvoke((Action)(() => { if (HandshakeShowing && !_handshake.IsKeyboardFocusWithin) _handshake.Focus(); }), System.Windows.Threading.DispatcherPriority.Input);
        }

        // Scroll and rows are live VIEWS of the shelf; a hide or rebuild path may drop them but
        // must NEVER clear the shelf itself (hide/fade schedules can run without the panel
        // owning them).
        private void ForgetPastRunsPanel()
        {
            _pastOpen = false; _pastScroll = null; _pastRows.Clear();
        }

        // Adds the panel to the home screen, keeping the scroll place across rebuilds.
        private void BuildPastRunsPanel()
        {
            // The offset is read before PastRunsPanel replaces _pastScroll; after that, the old
            // viewer is gone.
            double keep = _pastScroll != null ? _pastScroll.VerticalOffset : 0;
            var panel = PastRunsPanel();
            _handshake.Children.Add(panel);
            ScaleFonts(panel);
            // Rebuilding after a row's own click keeps the user's place; a fresh
            // open (OpenPastRuns nulls the scroll) starts at the top.
            if (keep > 0 && _pastScroll != null)
            {
                // The viewer is captured now, so a later rebuild cannot redirect this scroll to a
                // different viewer. Loaded priority waits until layout has given it an extent to
                // scroll into.
                var restored = _pastScroll;
                Dispatcher.BeginInvoke((Action)(() => restored.ScrollToVerticalOffset(keep)),
                    System.Windows.Threading.DispatcherPriority.Loaded);
            }
            // Focus is only pulled while the panel is still open when this runs, and never away
            // from a control that already has it.
            Dispatcher.BeginInvoke((Action)(() => { if (PastRunsOpen && !_handshake.IsKeyboardFocusWithin) _handshake.Focus(); }), System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
