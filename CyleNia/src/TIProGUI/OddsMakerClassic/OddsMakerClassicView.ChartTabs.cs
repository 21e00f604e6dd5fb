/*
 * Part of the Odds Maker view class. It re-registers theme and font resources when the theme
 * changes and drops them on unload, and it can scale recorded font sizes by a resource factor. It
 * also clamps the sizing card's values as they are written into _s.Sizing and builds the curve and
 * time-of-day tabs from the longest window of _quant, falling back to all loaded trades. The
 * sizing handlers check _syncing first, so control changes made while the view is being synced
 * write nothing back. A popup filter picker and the search thresholds complete the file.
 */
using System;
using CyleNia.TIProGUI.OddsMakerV2;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Threading;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;
using Microsoft.Win32;

namespace CyleNia.TIProGUI.OddsMakerClassic
{
    /// <summary>
    /// The Odds Maker workspace: the setup of a run, its progress and its results.
    /// </summary>
    public partial class OddsMakerClassicView
    {
        private static readonly ModernPalette[] ThemesInOrder =
            { ModernPalette.Dark, ModernPalette.CoolDark, ModernPalette.Light, ModernPalette.Classic };

        #region Theme and font

        /// <summary>
        /// Each service drops this view's Resources and then takes them again. RefreshColors runs
        /// last, after both services hold the dictionary again.
        /// </summary>
        private void OnThemeChanged(object sender, RoutedEventArgs e)
        {
            ModernThemeService.Unregister(Resources);
            ModernThemeService.Register(Resources);
            ModernFontService.Unregister(Resources);
            ModernFontService.Register(Resources);
            RefreshColors();
        }

        /// <summary>
        /// Releases the view's Resources from both services; unlike OnThemeChanged, nothing is
        /// registered again here.
        /// </summary>
        private void OnThemeUnloaded(object sender, RoutedEventArgs e)
        {
            ModernThemeService.Unregister(Resources);
            ModernFontService.Unregister(Resources);
        }

        private void OnToastTick(object sender, EventArgs e)
        {
            // The timer is stopped on its first tick, so each start shows the toast for one
            // interval and then hides it.
            _toastTimer.Stop();
            ToastBorder.Visibility = System.Windows.Visibility.Collapsed;
        }

        // Records the font sizes set locally or by a style anywhere in the logical tree, and
        // reapplies each of them times the application's font scale.
        private sealed class OmFontScaler
        {
            /// <summary>
            /// Each element paired with its unscaled font size, captured once at construction.
            /// Apply multiplies these bases, not the current sizes, so repeated calls do not
            /// compound: a base of 12 with scale 1.25 gives 15 every time, never 18.75.
            /// </summary>
            private readonly List<KeyValuePair<DependencyObject, double>> _bases =
                new List<KeyValuePair<DependencyObject, double>>();

            /// <summary>
            /// The tree is walked only here, so elements added to it later are never recorded or
            /// scaled.
            /// </summary>
            public OmFontScaler(DependencyObject root)
            {
                Walk(root);
            }

            private void Walk(DependencyObject node)
            {
                // Only sizes set locally or by a style, and not by an expression such as a
                // binding, are recorded. Inherited and default sizes are skipped, so a child that
                // inherits from a scaled parent follows it without being scaled a second time.
                ValueSource vs = DependencyPropertyHelper.GetValueSource(node, TextElement.FontSizeProperty);
                if (!vs.IsExpression && (vs.BaseValueSource == BaseValueSource.Local
                    || vs.BaseValueSource == BaseValueSource.Style
                    || vs.BaseValueSource == BaseValueSource.ImplicitStyleReference))
                {
                    object v = node.GetValue(TextElement.FontSizeProperty);
                    if (v is double)
                    {
                        _bases.Add(new KeyValuePair<DependencyObject, double>(node, (double)v));
                    }
                }
                // The logical tree is walked, not the visual tree. Children that are not
                // DependencyObjects, such as string content, are skipped.
                foreach (object child in LogicalTreeHelper.GetChildren(node))
                {
                    DependencyObject dependencyChild = child as DependencyObject;
                    if (null != dependencyChild)
                        Walk(dependencyChild);
                }
            }

            public void Apply(ResourceDictionary resources)
            {
                // A missing key, a non-double value, zero or a negative number all fall back to a
                // scale of 1.0, which restores the recorded sizes.
                object o = resources["AppFontScale"];
                double scale = o is double && (double)o > 0.0 ? (double)o : 1.0;
                foreach (KeyValuePair<DependencyObject, double> entry in _bases)
                {
                    // SetValue writes a local value, so a size that came from a style becomes
                    // local after the first Apply. The recorded base stays unchanged.
                    entry.Key.SetValue(TextElement.FontSizeProperty, entry.Value * scale);
                }
            }
        }

        #endregion

        #region Setup: strategies, settings, run


        // The sizing card: the starting equity, an amount, a kind (shares or dollars), the
        // commission and slippage, and the timing choice.
        private double GetStartingEquity()
        {
            return _s.Sizing.StartingEquity;
        }

        private void SetStartingEquity(double v)
        {
            // Values below 1 are raised to 1, so 0 or -500 becomes 1.0.
            _s.Sizing.StartingEquity = Math.Max(1.0, v);
        }

        private void OnSharesChecked(object s, RoutedEventArgs e)
        {
            // _syncing is checked so that a radio button checked while the view fills its controls
            // from _s writes nothing back and does not call SizingChanged.
            if (!_syncing) { _s.Sizing.Type = PositionSizingType.Shares; SizingChanged(); }
        }
        private void OnDollarsChecked(object s, RoutedEventArgs e)
        {
            if (!_syncing) { _s.Sizing.Type = PositionSizingType.Dollars; SizingChanged(); }
        }
        private double GetSizingValue() { return _s.Sizing.Value; }
        /// <summary>
        /// Rounds before clamping and stores an int. 0.4 rounds to 0 and is raised to 1. 2.5
        /// becomes 2, because Math.Round rounds halves to even.
        /// </summary>
        private void SetSizingValue(double v) { _s.Sizing.Value = (int)Math.Max(1.0, Math.Round(v)); }

        private double GetCommission() { return _s.Sizing.CommissionPerTrade; }
        /// <summary>
        /// Negative commission and slippage become 0, and zero is kept.
        /// </summary>
        private void SetCommission(double v) { _s.Sizing.CommissionPerTrade = Math.Max(0.0, v); }
        private double GetSlippage() { return _s.Sizing.SlippagePerShare; }
        private void SetSlippage(double v) { _s.Sizing.SlippagePerShare = Math.Max(0.0, v); }
        /// <summary>
        /// The exit-day and entry-day buttons share the UseExitDay flag: true for the exit day,
        /// false for the entry day.
        /// </summary>
        private void OnExitDayChecked(object s, RoutedEventArgs e) { if (!_syncing) { _s.Sizing.UseExitDay = true; SizingChanged(); } }
        private void OnEntryDayChecked(object s, RoutedEventArgs e) { if (!_syncing) { _s.Sizing.UseExitDay = false; SizingChanged(); } }

        #endregion

        #region The curve tab

        /// <summary>
        /// Stacks the cumulative line chart, a card of sentences about the curve's shape, a bar
        /// chart of daily results and a calendar, all for _quant.Longest. A null _quant or a
        /// missing longest window yields only the no-trades message.
        /// </summary>
        private UIElement BuildCurveTab()
        {
            StackPanel host = new StackPanel();
            OmWindow w = _quant != null ? _quant.Longest : null;
            if (w == null)
            {
                host.Children.Add(Muted("There is nothing to draw: the run returned no trades.", 13));
                return host;
            }

            OmEquityShape shape = w.Shape;
            List<OmBand> bands = new List<OmBand>();
            List<OmMark> marks = new List<OmMark>();
            if (_quant.Split.Available)
            {
                // Finds the first day on or after the split day. The band and mark are added only
                // when that index is above 0, so a split at the first day (0) or after every day
                // (-1) draws nothing.
                int at = shape.Days.FindIndex(d => d >= _quant.Split.SplitDay);
                if (at > 0)
                {
                    bands.Add(new OmBand { From = at, To = shape.Days.Count - 1, Label = "out of sample" });
                    marks.Add(new OmMark { Index = at, Label = "split " + _quant.Split.SplitDay.ToString("MMM d", CultureInfo.CurrentCulture) });
                }
            }
            // The peak is marked, and the marker carries its label; the drawdown is stated in
            // words below.
            if (shape.PeakIndex >= 0 && shape.PeakIndex < shape.Days.Count - 1 && shape.GivebackShare > 0.05)
            {
                // Reached only when the peak is not the last day and more than 5% of it was given
                // back. A curve that ends at its peak gets no peak marker.
                marks.Add(new OmMark { Index = shape.PeakIndex, Label = "peak " + Money(shape.Peak, 0, false), BrushKey = "GainBrush" });
            }

            // Describe returns null for an index past the last day.
            OmChart curve = new OmChart
            {
                Kind = OmChartKind.Lines,
                Height = 250,
                Baseline = 0,
                Title = "Result so far, day by day (" + w.Days + " days)",
                Bands = bands,
                Marks = marks,
                Series = new List<OmSeries>
                {
                    new OmSeries { Name = "Result", Values = shape.Cumulative.ToArray(), BrushKey = "AccentBrush", Thickness = 1.9, Fill = true }
                },
                Labels = shape.Days.Select(d => d.ToString("MM/dd", CultureInfo.CurrentCulture)).ToList(),
                Describe = i => i < shape.Days.Count
                    ? shape.Days[i].ToString("ddd MMM d", CultureInfo.CurrentCulture) + "\nResult so far " + Money(shape.Cumulative[i], 0, true)
                    : null
            };
            host.Children.Add(ChartCard(curve));

            StackPanel shapeCard = new StackPanel();
            shapeCard.Children.Add(Label("THE SHAPE"));
            List<string> shapeLines = new List<string>();
            // A NaN share means the thirds were not computed, and the sentence is left out.
            if (!double.IsNaN(shape.FirstThirdShare))
            {
                shapeLines.Add("The first third of the days made " + OmQuant.Pct(shape.FirstThirdShare) + " of the result, and the last third " + OmQuant.Pct(shape.LastThirdShare) + "."
                    + (shape.FrontLoaded ? " That is front-loaded: the curve rose and then went flat." : ""));
            }
            if (shape.Peak > 0)
            {
                // The giveback threshold in words is 0.005, lower than the marker's 0.05. A 3%
                // giveback is stated here but not marked on the chart.
                shapeLines.Add("The peak was " + Money(shape.Peak, 0, true) + (shape.PeakIndex >= 0 && shape.PeakIndex < shape.Days.Count
                    ? " on " + shape.Days[shape.PeakIndex].ToString("MMM d", CultureInfo.CurrentCulture) : "")
                    + (shape.GivebackShare > 0.005 ? "; " + OmQuant.Pct(shape.GivebackShare) + " of it was given back by the end." : "; it ended at its peak."));
            }
            if (shape.MaxDrawdown > 0)
            {
                shapeLines.Add("The deepest fall from a high was " + Money(shape.MaxDrawdown, 0, false) + ".");
            }
            // This sentence is always added, whatever the other lines show.
            shapeLines.Add("It entered on " + w.EntryDays + " of " + w.TradingDays + " days (" + w.TradesPerDay.ToString("0.#", CultureInfo.CurrentCulture)
                + " trades a day on average), and the number of trades a day varies by " + OmQuant.Pct(w.DailyCountCv) + " of its mean.");
            if (!double.IsNaN(w.TopTwoDayShare))
            {
                shapeLines.Add("The two best days made " + OmQuant.Pct(w.TopTwoDayShare) + " of what the winning days made.");
            }
            foreach (string ln in shapeLines)
            {
                shapeCard.Children.Add(new TextBlock { Text = ln, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
            }
            host.Children.Add(Card(shapeCard));

            // The daily points come from _equity, limited to the window's From to To days,
            // inclusive. Bar indexes are positions in this filtered list, not in shape.Days.
            List<OmDayPoint> series = _equity.Series.Where(d => d.Day >= w.From && d.Day <= w.To).ToList();
            // Each outlier day is looked up in the filtered series. One that is not there gets
            // index -1 and is dropped by the Where.
            OmChart bars = new OmChart
            {
                Kind = OmChartKind.Bars,
                Height = 190,
                Baseline = 0,
                Title = "Result of each day",
                Series = new List<OmSeries> { new OmSeries { Name = "Day", Values = series.Select(d => d.Profit).ToArray() } },
                Labels = series.Select(d => d.Day.ToString("MM/dd", CultureInfo.CurrentCulture)).ToList(),
                Marks = w.OutlierDays.Select(o => new OmMark { Index = series.FindIndex(d => d.Day == o.Day), Label = "outlier", BrushKey = "WorkingBrush" })
                    .Where(m => m.Index >= 0).ToList(),
                Describe = i => i < series.Count ? series[i].Day.ToString("ddd MMM d", CultureInfo.CurrentCulture) + "\n" + Money(series[i].Profit, 0, true) + " · " + series[i].Trades + " trades" : null
            };
            bars.CategoryClicked += i =>
            {
                // Clicks past the end of the series, or on days with no trades, do nothing.
                if (i < series.Count && series[i].Trades > 0) SelectDay(series[i].Day);
            };
            host.Children.Add(ChartCard(bars));

            host.Children.Add(new TextBlock
            {
                Text = "Calendar (outlier days are ringed; click a day for its trades)",
                FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 8)
            });
            // The outlier days go to the calendar as a set, so it can ring them.
            host.Children.Add(BuildCalendar(new HashSet<DateTime>(w.OutlierDays.Select(o => o.Day))));
            return host;
        }

        #endregion

        #region The when tab

        private UIElement BuildWhenTab()
        {
            StackPanel host = new StackPanel();
            // The day is binned on the exchange's clock (New York).
            Func<DateTime, DateTime> exchange = OmCsv.ExchangeClock();
            // Uses the longest window's trades when _quant has one, and otherwise every loaded
            // trade.
            List<OmTrade> tradesForDay = _quant != null && _quant.Longest != null
                ? _quant.Longest.Trades
                : _run.Loaded.Trades;
            // Bins trades by entry time in 30-minute groups, keyed on minutes since midnight on
            // the exchange clock, with labels formatted as h:mm.
            List<PerformanceResult> bins = OmBreakdown.ByTimeOfDay(
                tradesForDay, 30, 1,
                t => exchange(t.EntryTime).TimeOfDay.TotalMinutes, "h:mm");

            if (bins.Count == 0)
            {
                host.Children.Add(Muted("There are no trades to bin.", 13));
                return host;
            }
            host.Children.Add(Muted("Entry time in New York, in half hours from the open. A run that opened the whole session " +
                "(the default in Quant mode) shows every part of the day honestly; " +
                "an entry window cuts the bins off at its ends.", 11));
            // The baseline of 1 is the break-even profit factor, so bars are drawn above or below
            // it. Each label keeps the text of Main before its first '-' and trims the spaces.
            OmChart chart = new OmChart
            {
                Kind = OmChartKind.Bars,
                Height = 220,
                Baseline = 1,
                ValueFormat = "N2",
                Title = "Profit factor of the trades entered in each half hour",
                Series = new List<OmSeries> { new OmSeries { Name = "Profit factor", Values = bins.Select(b => OmBreakdown.MetricValue(b, PerformanceMetric.PF, false)).ToArray() } },
                Labels = bins.Select(b => b.Main.Split('-')[0].Trim()).ToList(),
                Describe = i => i < bins.Count ? bins[i].Main + " (New York)\n" + bins[i].NumTrades + " trades · " + bins[i].WinRate.ToString("0.#", CultureInfo.CurrentCulture) + "% winners\nProfit factor " + PfText(bins[i]) : null
            };
            host.Children.Add(new Border { Style = S("Om.Card"), Padding = new Thickness(6), Margin = new Thickness(0, 10, 0, 12), Child = chart });

            // One grid row per half-hour bin. The profit factor goes in as text from PfText, as in
            // the chart's tooltip.
            List<OmReportRow> rows = bins.Select(b => new OmReportRow
            {
                Group = b.Main, Trades = b.NumTrades, WinRate = b.WinRate, ProfitFactor = PfText(b),
                AverageGain = b.AvgGainPercent, TotalGain = b.TotalDollars, Share = b.PercentOfTotal
            }).ToList();
            // MaxHeight only, so a long list of half hours scrolls instead of filling the window.
            DataGrid g = NewGrid(rows);
            g.MaxHeight = 420;
            g.Columns.Add(TextColumn("Half hour (New York)", "Group", 200));
            g.Columns.Add(TextColumn("Trades", "Trades", 70, "N0", true));
            g.Columns.Add(TextColumn("Winners %", "WinRate", 84, "0.#", true));
            g.Columns.Add(TextColumn("Profit factor", "ProfitFactor", 96, null, true));
            // Positive values carry a plus sign and zero shows as 0. For example, 0.1234 shows as
            // +0.123 and -2 as -2.
            g.Columns.Add(TextColumn("Average move %", "AverageGain", 110, "+0.###;-0.###;0", true, true));
            g.Columns.Add(TextColumn("Total $", "TotalGain", 100, "+#,##0;-#,##0;0", true, true));
            g.Columns.Add(TextColumn("% of trades", "Share", 88, "0.#", true));
            // With zero padding the grid reaches the card's edges, and ClipToBounds cuts off
            // anything drawn past them.
            host.Children.Add(new Border { Style = S("Om.Card"), Padding = new Thickness(0), Child = g, ClipToBounds = true });

            return host;
        }

        #endregion

        #region Small reusable pieces

        // A button that opens a searchable list of filters.
        private sealed class OmFilterPicker : Button
        {
            private readonly OddsMakerClassicView _view;
            private readonly TextBox _search;
            private readonly ListBox _list;
            private readonly Popup _popup = new Popup
                { StaysOpen = false, AllowsTransparency = true, Placement = PlacementMode.Bottom };
            /// <summary>
            /// Replaced by SetFilters and never null. Fill and ShowCurrent both read from it.
            /// </summary>
            private List<OmFilterChoice> _all = new List<OmFilterChoice>();
            /// <summary>
            /// The chosen filter's code. Empty means nothing is chosen, and the placeholder text is
            /// shown.
            /// </summary>
            private string _code = "";

            /// <summary>
            /// Raised only when the user picks an item from the list, not by SetSelected or
            /// SetFilters.
            /// </summary>
            public event Action<string> Chosen;

            public OmFilterPicker(OddsMakerClassicView view)
            {
                _view = view;
                Style = (Style)view.FindResource("Mc.Button");
                HorizontalContentAlignment = HorizontalAlignment.Left;
                Padding = new Thickness(10, 6, 10, 6);
                Focusable = false;
                Content = "Choose a filter…";

                _search = new TextBox { Style = (Style)view.FindResource("Mc.Input"), Margin = new Thickness(0, 0, 0, 6) };
                _list = new ListBox { Style = (Style)view.FindResource("Mc.List"), MaxHeight = 260, Width = 320 };
                StackPanel panel = new StackPanel();
                panel.Children.Add(_search);
                panel.Children.Add(_list);
                Border border = new Border
                {
                    Padding = new Thickness(10),
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1),
                    // The popup is a separate window, so the button's own margin (which
                    // separates the picker from the filter below it) does not apply to it.
                    Margin = new Thickness(0, 4, 10, 10),
                    Child = panel
                };
                border.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                border.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
                _popup.Child = border;
                _popup.PlacementTarget = this;
                // Together with the LogicalChildren override, this makes the popup a logical child
                // of the button. Resource references inside the popup, such as SurfaceBrush, can
                // then resolve through the button.
                AddLogicalChild(_popup);

                // Each opening starts from an empty search and the full list, with keyboard focus
                // in the search box.
                Click += (s, e) => { _search.Text = ""; Fill(""); _popup.IsOpen = true; _search.Focus(); };
                _search.TextChanged += (s, e) => Fill(_search.Text);
                _list.SelectionChanged += (s, e) =>
                {
                    OmFilterChoice choice = _list.SelectedItem as OmFilterChoice;
                    // A null selection, as when Fill replaces the list's items, is ignored so the
                    // popup stays open and nothing is raised.
                    if (null == choice) return;
                    _popup.IsOpen = false;
                    _code = choice.Code;
                    Content = choice.Description;
                    if (null != Chosen) Chosen(choice.Code);
                };
            }

            protected override IEnumerator LogicalChildren
            {
                // Lists only the popup, in place of whatever the base class would enumerate.
                get { return new object[] { _popup }.GetEnumerator(); }
            }

            public void SetFilters(List<OmFilterChoice> all)
            {
                // A null list is treated as empty. The label is refreshed because the current code
                // may now match, or stop matching, a description.
                _all = all ?? new List<OmFilterChoice>();
                ShowCurrent();
            }

            public void SetSelected(string code)
            {
                _code = code ?? "";
                ShowCurrent();
            }

            private void ShowCurrent()
            {
                // Codes are compared without regard to case. A code with no match shows the raw
                // code, and an empty one shows the placeholder.
                OmFilterChoice found = _all.FirstOrDefault(f => string.Equals(f.Code, _code, StringComparison.OrdinalIgnoreCase));
                Content = null != found ? found.Description : (string.IsNullOrEmpty(_code) ? "Choose a filter…" : _code);
            }

            private void Fill(string search)
            {
                // The search is split on spaces, and a filter is shown only if its description
                // contains every word, in any order, ignoring case. "vol up" matches "Up volume".
                // An empty search has no words, so All is true and every filter is shown.
                string[] words = (search ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                IEnumerable<OmFilterChoice> shown = _all.Where(f => words.All(w => f.Description.IndexOf(w, StringComparison.CurrentCultureIgnoreCase) >= 0));
                _list.ItemsSource = shown.ToList();
            }
        }

        #endregion

        #region Report and search state

        // The Search options' thresholds.
        private sealed class ScanState
        {
            public int MinTrades = 50;
            public int MinSharePercent = 5;
            public int MinDays = 10;
            public int MinSymbols = 10;
        }

        #endregion
    }
}
