/*
 * Builds parts of the odds-maker results and start screens: stat tiles with a bar or ring gauge,
 * the Explore tab of per-filter cards, and the handshake overlay that is faded in and out.
 * Profiles() caches the filter profiles per run object. BuildExploreTab stores a UniformGrid in
 * _exploreCards, which RefreshExploreCards clears and refills from the search text and the Top/All
 * choice. Each ExploreCard ties its chart selection to a result line and a Test button that raises
 * FilterRunRequested. ShowHandshake creates the overlay once, rebuilds its contents on every show,
 * and HideHandshake fades it out before collapsing it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using LumenWorks.Framework.IO.Csv;
using Newtonsoft.Json;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProSpeechManager;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View
    {
        /// <summary>
        /// Stacks a coloured top bar, the label, the value, an optional gauge and a one-line note
        /// inside a card. A negative fill (the default -1) means no gauge. Otherwise fill is
        /// clamped to 0..1, so 1.4 draws as full. ring picks a circular gauge instead of the linear
        /// bar. With ring true and fill below zero, neither gauge is drawn.
        /// </summary>
        private Border StatTile(string label, string value, string sub, string brush = null, double fill = -1,
            bool ring = false)
        {
            var stack = new StackPanel();

            // The coloured bar ACROSS THE TOP
            var bar = new Border
            {
                Height = 2,
                CornerRadius = new CornerRadius(1),
                Margin = new Thickness(-10, -8, -10, 7),
                Opacity = 0.9,
            };
            // A null brush falls back to LineHoverBrush. A resource reference, not a fixed brush,
            // lets the colour follow theme changes.
            bar.SetResourceReference(Border.BackgroundProperty, brush ?? "LineHoverBrush");
            stack.Children.Add(bar);

            // Label, then the number with the progress ring to its right, then the bar, then the note.
            stack.Children.Add(new TextBlock { Text = label, Style = S("Om.Label"), FontSize = 9 });

            // Star column for the number, auto column so the ring takes only its own 26 px.
            var num = new Grid();
            num.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            num.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var tb = new TextBlock
            {
                Text = value,
                FontSize = 19,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 2, 0, 2),
            };
            if (brush != null) tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
            // DownOnly lets the Viewbox shrink a long value to fit a narrow tile but never enlarge
            // it past 19 pt.
            num.Children.Add(new Viewbox
            {
                Child = tb,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Left,
            });

            // The ring needs both the flag and a non-negative fill.
            if (ring && fill >= 0)
            {
                var r = Ring(Math.Max(0, Math.Min(1, fill)), brush ?? "AccentBrush");
                Grid.SetColumn(r, 1);
                num.Children.Add(r);
            }
            stack.Children.Add(num);

            // The linear bar is the alternative to the ring, so at most one gauge appears.
            if (fill >= 0 && !ring)
            {
                double f = Math.Max(0, Math.Min(1, fill));
                var wrap = new Grid { Height = 4, Margin = new Thickness(0, 0, 0, 3) };
                var track = new Border { CornerRadius = new CornerRadius(2) };
                track.SetResourceReference(Border.BackgroundProperty, "LineBrush");
                wrap.Children.Add(track);
                var level = new Border
                {
                    CornerRadius = new CornerRadius(2),
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                level.SetResourceReference(Border.BackgroundProperty, brush ?? "AccentBrush");
                // ActualWidth is 0 until layout, so the level is sized on every SizeChanged. For
                // example, f 0.25 on a 200 px track gives a 50 px level.
                wrap.SizeChanged += (s, e) => level.Width = f * wrap.ActualWidth;
                wrap.Children.Add(level);
                stack.Children.Add(wrap);
            }

            // The note is held to one line with an ellipsis; the tooltip carries the full text.
            stack.Children.Add(new TextBlock
            {
                Text = sub,
                Style = S("Om.Note"),
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = sub,
            });

            // The padding of 10/8 matches the bar's negative margins, so the bar runs edge to
            // edge. ClipToBounds trims whatever the negative margin pushes past the card.
            return new Border
            {
                Style = S("Om.Card"),
                Child = stack,
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 6, 6),
                ClipToBounds = true,
            };
        }

        /// A small circular progress ring, drawn upright
        static FrameworkElement Ring(double fraction, string brushKey)
        {
            // The stroke is centred on the path, so the radius is reduced by the thickness to keep
            // the ring inside the 26 px box.
            const double size = 26, thickness = 3.5;
            var grid = new Grid
            {
                Width = size, Height = size,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 0, 0),
            };

            var back = new System.Windows.Shapes.Ellipse { StrokeThickness = thickness };
            back.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "LineBrush");
            grid.Children.Add(back);

            // At zero, only the grey track is drawn; no arc is added.
            if (fraction > 0)
            {
                // r = (26 - 3.5) / 2 = 11.25, and the centre is 13 on both axes.
                double r = (size - thickness) / 2, cx = size / 2;
                // Capped at 359.99 degrees because a full 360 would put the end on the start, and
                // a single ArcSegment would then draw nothing.
                double sweep = Math.Min(359.99, fraction * 360) * Math.PI / 180;
                // Angles are measured clockwise from 12 o'clock, so x uses sin and y uses minus
                // cos. For example, fraction 0.25 gives a sweep of π/2 and an end at (24.25, 13),
                // the 3 o'clock point.
                var start = new Point(cx, cx - r);
                var end = new Point(cx + r * Math.Sin(sweep), cx - r * Math.Cos(sweep));
                var fig = new PathFigure { StartPoint = start, IsClosed = false };
                // Beyond half a turn, the large-arc flag makes the arc take the long way round the
                // circle.
                fig.Segments.Add(new ArcSegment(end, new Size(r, r), 0,
                    isLargeArc: fraction > 0.5, sweepDirection: SweepDirection.Clockwise, isStroked: true));
                var arc = new System.Windows.Shapes.Path
                {
                    StrokeThickness = thickness,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Data = new PathGeometry(new[] { fig }),
                };
                // The arc colour comes from the caller's brush key as a live resource reference.
                arc.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, brushKey);
                grid.Children.Add(arc);
            }
            return grid;
        }

        /// The filter profiles of the current run, built once per run and kept
        List<OmFilterProfile> Profiles()
        {
            // The cache is keyed on the run's reference, so a new run object rebuilds it and the
            // same run reuses it. A null run or a run without loaded data yields an empty list.
            if (_profiles == null || !ReferenceEquals(_profilesFor, _run))
            {
                // Profiles are computed from the loaded trades, their added columns and the
                // current sizing setting.
                _profiles = _run != null && _run.Loaded != null ? OmExplore.Profiles(_run.Loaded.Trades, _run.Loaded.AddedColumns, _s.Sizing, null) : new List<OmFilterProfile>();
                _profilesFor = _run;
            }
            return _profiles;
        }

        /// <summary>
        /// Reads _run.Loaded directly, so _run must be set before this is called.
        /// </summary>
        UIElement BuildExploreTab()
        {
            var stack = new StackPanel();
            var cards = Profiles();
            // The filter count is the number of added columns in the loaded data; none means there
            // is nothing to explore.
            int checkedFilters = _run.Loaded == null ? 0 : _run.Loaded.AddedColumns.Count;

            var intro = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            intro.Text = checkedFilters == 0
                ? "This test has no filter values to explore."
                : "CyleNia checked " + checkedFilters + " filters on every one of " +
                  _run.Loaded.Trades.Count.ToString("N0", CultureInfo.CurrentCulture) + " trades.";
            stack.Children.Add(intro);
            // The count of profiles with a BestCut is taken from the same cached list that the
            // cards use.
            var tools = Muted(checkedFilters == 0
                    ? "Run Optimize (it asks for every filter), or choose \"All of the columns\" under ALL SETTINGS › Advanced exit, and run the test again."
                    : cards.Count(p => p.BestCut != null) +
                      " of them change the result on their own. The ones that matter most come first; drag across a chart to try any range.",
                13);
            // This margin spaces the hint from the toolbar below it.
            tools.Margin = new Thickness(0, 2, 0, 12);
            stack.Children.Add(tools);

            // Find a filter, and how many to show
            var toolbar = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            // Auto, star and auto columns: the search box, then the pills filling the middle, then
            // the link on the right.
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            toolbar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Text is restored from _exploreSearch, so a rebuild keeps the search. Each keystroke
            // stores it and refills only the card grid.
            var search = new TextBox { Style = S("Mc.Input"), Width = 220, Padding = new Thickness(8, 5, 8, 5), Text = _exploreSearch };
            McHint.SetText(search, "Find a filter");
            AutomationProperties.SetAutomationId(search, "ExploreSearch");
            // The search handler refills only _exploreCards, not the whole tab.
            search.TextChanged += (s, e) => { _exploreSearch = search.Text; RefreshExploreCards(); };
            toolbar.Children.Add(search);

            var how = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            // Both pills share one group, and their checked state comes from _exploreAll, so the
            // choice survives a rebuild.
            var top = new RadioButton { Content = "Top " + ExploreTop, Style = S("Mc.PillSmall"), GroupName = "OmExploreWhich", IsChecked = !_exploreAll, Focusable = false };
            // The "All" label shows the full profile count, not the count of matches.
            var all = new RadioButton { Content = "All " + cards.Count, Style = S("Mc.PillSmall"), GroupName = "OmExploreWhich", IsChecked = _exploreAll, Focusable = false };
            top.Checked += (s, e) => { _exploreAll = false; RefreshExploreCards(); };
            all.Checked += (s, e) => { _exploreAll = true; RefreshExploreCards(); };
            how.Children.Add(top);
            how.Children.Add(all);
            Grid.SetColumn(how, 1);
            toolbar.Children.Add(how);

            var classic = new TextBlock
            {
                Text = "Classic table",
                FontSize = 12,
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "The classic OddsMaker Optimization table: one filter at a time, as numbers",
            };
            classic.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            // Setting the flag and rebuilding the result body switches the tab to the numeric
            // table.
            classic.MouseLeftButtonUp += (s, e) => { _exploreClassic = true; BuildResultBody(); };
            Grid.SetColumn(classic, 2);
            toolbar.Children.Add(classic);

            // Narrow screen: the three items collide, so drop them onto their own lines
            if (NarrowBody)
            {
                // Two auto rows: the search box on the first, the pills and the link on the
                // second.
                toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                toolbar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                // NaN clears the fixed 220 px width, so the box stretches across the three spanned
                // columns.
                search.Width = double.NaN;
                search.Margin = new Thickness(0, 0, 0, 8);
                Grid.SetColumnSpan(search, 3);

                Grid.SetRow(how, 1);
                Grid.SetRow(classic, 1);
                // The pills move to the first column so they start at the left edge on the second
                // row.
                Grid.SetColumn(how, 0);
                how.Margin = new Thickness(0);
            }
            stack.Children.Add(toolbar);

            // One column when the bottom bar is in use, otherwise two. The field is kept so later
            // refreshes can refill it.
            _exploreCards = new UniformGrid { Columns = UseBottomBar ? 1 : 2 };
            stack.Children.Add(_exploreCards);
            // The first fill happens here, after _exploreCards exists; RefreshExploreCards does
            // nothing before that.
            RefreshExploreCards();

            return stack;
        }

        /// <summary>
        /// Puts a back link above the breakdown tab. The link clears _exploreClassic and rebuilds,
        /// mirroring the "Classic table" link.
        /// </summary>
        UIElement ClassicTableWithBack()
        {
            var stack = new StackPanel();
            var back = new TextBlock
            {
                Text = "← Back to Explore",
                FontSize = 12,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 0, 10),
            };
            back.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            back.MouseLeftButtonUp += (s, e) => { _exploreClassic = false; BuildResultBody(); };
            stack.Children.Add(back);
            stack.Children.Add(BuildBreakdownTab());
            return stack;
        }

        void RefreshExploreCards()
        {
            // Guards calls made before BuildExploreTab has created the grid.
            if (_exploreCards == null) return;

            // Every refresh rebuilds all card visuals from the cached profiles.
            _exploreCards.Children.Clear();
            IEnumerable<OmFilterProfile> cards = Profiles();
            // A search shows every match and ignores the Top/All choice.
            if (!string.IsNullOrWhiteSpace(_exploreSearch))
            {
                // A match on the display name uses culture-aware comparison; a match on the
                // internal code uses ordinal comparison. Both ignore case.
                cards = cards.Where(p => p.Name.IndexOf(_exploreSearch.Trim(), StringComparison.CurrentCultureIgnoreCase) >= 0 ||
                    p.Column.InternalCode.IndexOf(_exploreSearch.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            }
            else if (!_exploreAll)
            {
                // Without a search and with "Top" chosen, only the first ExploreTop profiles are
                // shown, in the order Profiles() returns them.
                cards = cards.Take(ExploreTop);
            }

            foreach (var p in cards)
            {
                _exploreCards.Children.Add(ExploreCard(p));
            }
            // Font scaling runs after the cards are added, so the new cards are scaled too.
            ScaleFonts(_exploreCards);
        }

        /// True for a Min or Max of this column that the strategy ALREADY has.
        bool StrategyUses(string code)
        {
            // A missing run or config becomes "", which reports false.
            string config = _run != null ? _run.AlertConfig ?? "" : "";
            // Case-sensitive ordinal match. For the code "Price", this finds "MinPrice=" or
            // "MaxPrice=" anywhere in the config string.
            return config.IndexOf("Min" + code + "=", StringComparison.Ordinal) >= 0 ||
                config.IndexOf("Max" + code + "=", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Builds one filter card: a title with a "used" badge when it applies, a bucket chart, a
        /// result line and a Test button, wired so the line and the button follow the selection.
        /// </summary>
        Border ExploreCard(OmFilterProfile p)
        {
            var stack = new StackPanel();

            var head = new Grid();
            // Star column for the wrapping name, auto column for the badge.
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(new TextBlock { Text = p.Name, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            if (StrategyUses(p.Column.InternalCode))
            {
                var used = new TextBlock
                {
                    Text = "★ used",
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = "The strategy already has a Min or a Max of this filter",
                };
                used.SetResourceReference(TextBlock.ForegroundProperty, "WorkingBrush");
                Grid.SetColumn(used, 1);
                head.Children.Add(used);
            }
            stack.Children.Add(head);

            int recFrom, recTo;
            // Range converts BestCut into a bucket span. Without a BestCut, the chart gets -1 for
            // both ends, so no recommended span is marked.
            OmExplore.Range(p, p.BestCut, out recFrom, out recTo);
            var chart = new OmBucketChart
            {
                Profile = p,
                Margin = new Thickness(0, 8, 0, 6),
                RecommendedFrom = p.BestCut != null ? recFrom : -1,
                RecommendedTo = p.BestCut != null ? recTo : -1,
            };
            AutomationProperties.SetAutomationId(chart, "ExploreChart_" + p.Column.InternalCode);
            // The recommended span is preselected, so the card opens showing its effect.
            if (p.BestCut != null) chart.Select(recFrom, recTo);
            stack.Children.Add(chart);

            var result = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
            var test = new Button
            {
                Content = "Test it",
                Style = S("Mc.Button"),
                Padding = new Thickness(14, 4, 14, 4),
                Focusable = false,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 8, 0, 0),
                ToolTip = "Run the real test with this range added to the strategy",
            };
            AutomationProperties.SetAutomationId(test, "ExploreTest_" + p.Column.InternalCode);

            // Recomputes the result text, its colour and the button state from the current
            // selection. It runs once at build time and again on each selection change.
            Action show = () =>
            {
                // The whole chart, or nothing, selected: there is no range to keep
                bool narrowed = chart.SelectedFrom >= 0 &&
                    (chart.SelectedFrom != 0 || chart.SelectedTo != p.Buckets.Count - 1);
                if (!narrowed)
                {
                    // When a BestCut exists but the selection is not narrowed, the line is blank
                    // rather than showing the "no range helps" text.
                    result.Text = p.BestCut == null ? "No single range of this filter helps on its own. Drag across the chart to try one." : "";
                    result.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                    test.IsEnabled = false;
                    return;
                }

                // Choose turns the bucket span into value bounds and totals. A span running to
                // either end of the chart carries only one bound.
                var choice = OmExplore.Choose(p, chart.SelectedFrom, chart.SelectedTo);
                // Both bounds give "a to b", only Min gives "at least", and otherwise "at most".
                string range = choice.Min.HasValue && choice.Max.HasValue
                    ? OmExplore.Short(choice.Min.Value) + " to " + OmExplore.Short(choice.Max.Value)
                    : choice.Min.HasValue
                        ? "at least " + OmExplore.Short(choice.Min.Value)
                        : "at most " + OmExplore.Short(choice.Max.Value);
                // Integer percent: 123 of 1,000 trades gives 12. A zero total gives 0 instead of
                // dividing by zero.
                int share = choice.TotalTrades == 0 ? 0 : 100 * choice.Trades / choice.TotalTrades;
                // The check mark appears only when the selection equals the recommended span
                // exactly.
                result.Text = "Keep " + range + ":  " +
                    OmEquityCurve.Short(choice.NetAll) + " → " + OmEquityCurve.Short(choice.Net) +
                    "  ·  PF " + OmCoach.Pf(choice.PfAll) + " → " + OmCoach.Pf(choice.Pf) +
                    "  ·  " + choice.Trades.ToString("N0", CultureInfo.CurrentCulture) + " trades (" + share + "%)" +
                    (p.BestCut != null && chart.SelectedFrom == recFrom && chart.SelectedTo == recTo ? "  ✓ held up on the last days" : "");
                // Gain colour only when the filtered net beats the unfiltered net; a tie shows as
                // loss.
                result.SetResourceReference(TextBlock.ForegroundProperty, choice.Net > choice.NetAll ? "GainBrush" : "LossBrush");
                // Testing needs a run that was not loaded from a file, a non-blank config, and a
                // subscriber to the event.
                test.IsEnabled = !_run.FromFile && !string.IsNullOrWhiteSpace(_config) && FilterRunRequested != null;
            };
            // Both chart arguments are ignored; show reads the selection from the chart itself.
            chart.SelectionChanged += (from, to) => show();

            test.Click += (s, e) =>
            {
                // The choice is recomputed from the live selection at click time rather than
                // reused from show.
                var choice = OmExplore.Choose(p, chart.SelectedFrom, chart.SelectedTo);
                // A selection with no bound adds nothing, so the click does nothing.
                if (!choice.Min.HasValue && !choice.Max.HasValue) return;

                var added = new OmRangeChoice
                {
                    Code = p.Column.InternalCode,
                    Description = p.Name,
                    Min = choice.Min,
                    Max = choice.Max,
                };
                ShowToast("Testing the strategy with " + p.Name + " " +
                    (choice.Min.HasValue ? "at least " + OmOptimize.Format(choice.Min.Value) : "") +
                    (choice.Min.HasValue && choice.Max.HasValue ? " and " : "") +
                    (choice.Max.HasValue ? "at most " + OmOptimize.Format(choice.Max.Value) : "") + "…");
                // Sends the setup with all columns, the mode, the run's alert config (or _config
                // when that is blank), one added range and an empty removal list.
                FilterRunRequested?.Invoke(WithAllColumns(_s.Setup), _s.Mode,
                    string.IsNullOrWhiteSpace(_run.AlertConfig) ? _config : _run.AlertConfig,
                    new List<OmRangeChoice> { added }, new List<OmFilterRemoval>());
            };

            // The first call makes the line and the button match the preselected span before any
            // drag.
            show();
            stack.Children.Add(result);
            stack.Children.Add(test);

            var card = new Border
            {
                Style = S("Om.Card"),
                Child = stack,
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 10, 10),
            };
            // Cards with a recommended cut get the accent border.
            if (p.BestCut != null) card.SetResourceReference(Border.BorderBrushProperty, "AccentBrushBorder");
            return card;
        }

        public bool HandshakeShowing
        {
            // Stays true during the fade-out, since Visibility is collapsed only when the fade
            // completes.
            get { return _handshake != null && _handshake.Visibility == Visibility.Visible; }
        }

        /// Shows the handshake, cancelling any fade still running on it
        public void ShowHandshake()
        {
            // The overlay and its key handler are created once and then reused on every show.
            if (_handshake == null)
            {
                _handshake = new Grid
                {
                    // Hidden for good until set otherwise
                    Visibility = Visibility.Collapsed,
                };
                // Spanning all three root rows lets the overlay cover the whole view.
                Grid.SetRowSpan(_handshake, 3);
                AutomationProperties.SetAutomationId(_handshake, "Handshake");
                // Focusable so the grid itself can receive the KeyDown events below.
                _handshake.Focusable = true;
                _handshake.KeyDown += (s, e) =>
                {
                    // Escape closes the past-runs panel if it is open; only a second press hides
                    // the overlay.
                    if (e.Key == Key.Escape)
                    {
                        // Close the past runs panel first
                        if (PastRunsOpen) ClosePastRuns(); else HideHandshake();
                        e.Handled = true;
                        return;
                    }

                    // Enter runs the stock search
                    if (e.Key == Key.Enter && _stockScreen == StockScreen.Way)
                    {
                        // In WPF, Key.Enter and Key.Return are the same value, so the stock screen
                        // state decides which Enter branch runs.
                        StartStockSearch();
                        e.Handled = true;
                        return;
                    }

                    // Enter starts the test, unless a strategy is still to be picked.
                    if (e.Key == Key.Return && !PickMode && _stockScreen == StockScreen.None)
                    {
                        // Starting needs a chosen strategy and no stock screen open.
                        StartFromHandshake();
                        e.Handled = true;
                    }
                };
                // The grid covers all three rows of the root grid, so it always sits on top.
                ((Grid)Content).Children.Add(_handshake);
            }
            // Wherever it was left, the panel starts at home.

            ForgetPastRunsPanel();

            // The intro flag is on only for this build, so later rebuilds skip the slide-in.
            _handshakeIntro = true;       // show the slide on it, once
            BuildHandshake();
            _handshakeIntro = false;      // but not on every rebuild
            ReadFiltersAhead();

            // Put the panel there the moment the screen comes back.

            _handshake.BeginAnimation(OpacityProperty, null);
            // The animation is cleared just above because an animated Opacity overrides the local
            // value. Without that, a fade still running from HideHandshake would keep hiding the
            // panel.
            _handshake.Opacity = 1;
            // Restores input, which HideHandshake turns off at the start of a fade.
            _handshake.IsHitTestVisible = true;
            _handshake.Visibility = Visibility.Visible;

            // Focus is deferred to Input priority so the now-visible panel can take it. The check
            // skips the call if the panel was hidden in the meantime.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                if (HandshakeShowing) _handshake.Focus();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        /// <summary>
        /// Set by ShowPickAnother and cleared by HideHandshake and RefreshHandshake.
        /// </summary>
        public bool PickingAnother { get; private set; }

        // No strategy to come back to counts as picking.
        bool PickMode => string.IsNullOrWhiteSpace(_config) || PickingAnother;

        public void ShowPickAnother()
        {
            // Refuses while automatic work runs, before any state is touched.
            if (AutoWorking) { ShowToast("The work is still going. Stop it first, or wait for it to finish."); return; }

            // The current state is saved before the answers are reset below.
            Remember();

            // Another strategy to test: every answer is asked again
            PickingAnother = true;
            _stockScreen = StockScreen.None;
            _openStrategies = null;
            _linkOpen = _linkBusy = false;
            _linkError = ""; _linkText = "";
            ShowHandshake();
        }

        // The most days a test can cover, or "" when that is no more than the days asked for
        string UpToDays()
        {
            // With MaxTestDays 60 and TestDays 30, this gives " (up to 60)"; when MaxTestDays is
            // 30 or less, it gives "".
            return MaxTestDays > _s.Setup.TestDays
                ? " (up to " + MaxTestDays.ToString(System.Globalization.CultureInfo.CurrentCulture) + ")"
                : "";
        }

        /// A setting may have changed on another screen (ALL SETTINGS), and this view comes BACK to the same instance. Rebuild only while the handshake is on screen; silent elsewhere
        void RefreshHandshake()
        {
            // Also skips during a fade-out, when the panel is still visible but no longer
            // hit-testable.
            if (!HandshakeShowing || !_handshake.IsHitTestVisible) return;

            _stockScreen = StockScreen.None;
            // A rebuild drops a pick in progress and the stock screen, then rebuilds with the
            // intro like ShowHandshake, but without touching opacity or focus.
            PickingAnother = false;
            ForgetPastRunsPanel();
            _linkOpen = _linkBusy = false;
            _linkError = "";
            _handshakeIntro = true;
            BuildHandshake();
            _handshakeIntro = false;
            ReadFiltersAhead();
        }

        void HideHandshake()
        {
            // State is reset even when the overlay is already hidden, before the early return.
            PickingAnother = false;
            _stockScreen = StockScreen.None;
            ForgetPastRunsPanel();
            // Already off / fading out: don't run it twice
            if (_handshake == null || _handshake.Visibility != Visibility.Visible) return;

            // Stop taking clicks straight away, so input can't reach the grid while it fades.
            _handshake.IsHitTestVisible = false;

            // A 220 ms ease-in fade from fully opaque to transparent.
            var fade = new System.Windows.Media.Animation.DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn,
                },
            };
            // Puts the panel back to full opacity and hit-testable once collapsed, so the next
            // show starts from a clean state.
            fade.Completed += (s, e) =>
            {
                // Collapsed, not Hidden: nothing of it is drawn, so it can't stay on screen.
                _handshake.Visibility = Visibility.Collapsed;
                _handshake.IsHitTestVisible = true;
                _handshake.BeginAnimation(OpacityProperty, null);
                _handshake.Opacity = 1;
            };
            // Starts the fade; the overlay stays Visible until Completed fires.
            _handshake.BeginAnimation(OpacityProperty, fade);
        }

        /// Fades and lifts each child in, one after another
        static void Cascade(System.Windows.Controls.Panel panel)
        {
            // Each child starts later than the one before: 60 ms, then 115, then 170, and so on.
            int i = 0;
            foreach (UIElement child in panel.Children)
            {
                var delay = TimeSpan.FromMilliseconds(60 + 55 * i++);
                // Set to 0 first so a child doesn't flash at full opacity before its delayed
                // BeginTime.
                child.Opacity = 0;

                // A 420 ms ease-out fade-in, started after the child's delay.
                var fade = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(420))
                {
                    BeginTime = delay,
                    EasingFunction = new System.Windows.Media.Animation.CubicEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut,
                    },
                };
                child.BeginAnimation(UIElement.OpacityProperty, fade);

                var lift = new TranslateTransform(0, 14);
                // Replaces any RenderTransform the child already had.
                child.RenderTransform = lift;
                // The lift takes 520 ms against the fade's 420, so the motion settles after the
                // child is fully opaque.
                lift.BeginAnimation(TranslateTransform.YProperty,
                    new System.Windows.Media.Animation.DoubleAnimation(14, 0, TimeSpan.FromMilliseconds(520))
                    {
                        BeginTime = delay,
                        EasingFunction = new System.Windows.Media.Animation.CubicEase
                        {
                            EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut,
                        },
                    });
            }
        }
    }
}
