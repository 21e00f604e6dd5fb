/*
 * Builds the WPF pieces of the strategy overview in code: a coach bar with a grade badge, headline
 * and optional action button, a calendar column with month paging, a streak badge and streak
 * tiles, a chart column with tabbed charts over a strip of day cells, and a grid of stat tiles.
 * Each builder returns a fresh element tree from an OmEquityResult plus view state. The builders
 * share the view fields _chartTab, _calendarMonth and _dayFilter, and day clicks in the calendar,
 * charts and strip all go to SelectDay. Theme colors are mostly bound by resource key rather than
 * copied.
 */
namespace CyleNia.TIProGUI.OddsMakerV2 {
    public partial class OddsMakerV2View : System.Windows.Controls.UserControl, System.IDisposable {
        /// <summary>
        /// Lays out a three-column grid: the badge sizes to its content, the text stack takes the
        /// remaining width, and the action buttons sit at the right; the grid is wrapped in an
        /// Om.Card border.
        /// </summary>
        private System.Windows.Controls.Border CoachBar() {
            // Only fixes that are not warnings count toward the "fixes found" note; for example,
            // three fixes of which one is a warning give "  2 fixes found".
            int openFixes = System.Linq.Enumerable.Count(_coach.Fixes, f => !f.IsWarning);
            var grid = new System.Windows.Controls.Grid();
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = System.Windows.GridLength.Auto });
            System.Windows.Controls.Border badge = new System.Windows.Controls.Border() { CornerRadius = new System.Windows.CornerRadius(6), Padding = new System.Windows.Thickness(10, 3, 10, 3), BorderThickness = new System.Windows.Thickness(1.5), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 12, 0) };
            // One key drives both the badge outline and the badge word, so they always match; any
            // grade other than Good or Bad falls back to WorkingBrush.
            string brushKey = _coach.Grade == OmCoachGrade.Good ? "GainBrush" : _coach.Grade == OmCoachGrade.Bad ? "LossBrush" : "WorkingBrush";
            // SetResourceReference keeps the brush tied to the resource key, so a theme change
            // repaints the badge without rebuilding it.
            badge.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, brushKey);
            System.Windows.Controls.TextBlock word = new System.Windows.Controls.TextBlock() { Text = _coach.Word, FontSize = 12, FontWeight = System.Windows.FontWeights.Bold };
            word.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, brushKey);
            badge.Child = word;
            grid.Children.Add(badge);
            // The checks run in priority order: ready to ship, then a non-empty NotReadyBecause,
            // then too few trades, then the grade alone. Too few trades is skipped for a Bad
            // grade, so a Bad run with few trades still reads "Losing after costs."
            string headline = _coach.ReadyToShip ? "🎉 Ready to ship: " + ReturnWords(_coach) + "." : _coach.NotReadyBecause.Length > 0 ? ReturnWords(_coach) + ", not ready yet: " + _coach.NotReadyBecause + "." : _coach.TooFewTrades && _coach.Grade != OmCoachGrade.Bad ? "Too few trades to trust yet." : _coach.Grade == OmCoachGrade.Good ? "Works as tested." : _coach.Grade == OmCoachGrade.Bad ? "Losing after costs." : "Close. Needs work.";
            // The two leading spaces separate the note from the headline run; with zero open fixes
            // the note is an empty run.
            string fix = openFixes > 0 ? "  " + openFixes + (openFixes == 1 ? " fix" : " fixes") + " found" : "";
            // The visible text is composed above, while the tooltip shows the coach's own Headline
            // string.
            System.Windows.Controls.TextBlock text = new System.Windows.Controls.TextBlock() { FontSize = 14, VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = _coach.Headline, TextWrapping = System.Windows.TextWrapping.Wrap };
            text.Inlines.Add(new System.Windows.Documents.Run(headline) { FontWeight = System.Windows.FontWeights.SemiBold });
            System.Windows.Documents.Run detail = new System.Windows.Documents.Run(fix);
            detail.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, "TextMutedBrush");
            text.Inlines.Add(detail);
            System.Windows.Controls.StackPanel textStack = new System.Windows.Controls.StackPanel() { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            textStack.Children.Add(text);
            // The filter count line is hidden when _workDone names this same run as its best tag.
            // It also needs loaded data with at least one added column.
            if (!(_workDone is not null && _workDone.BestTag == _run) && _run.Loaded is not null && _run.Loaded.AddedColumns.Count > 0) {
                textStack.Children.Add(DataLine("CyleNia checked " + _run.Loaded.AddedColumns.Count + " filters on every one of " + _coach.Trades.ToString("N0") + " trades"));
            }
            System.Windows.Controls.Grid.SetColumn(textStack, 1);
            grid.Children.Add(textStack);
            // The action area appears only for a run that did not come from a file, has a setup
            // and a non-blank config, and only when the bottom bar is not in use.
            if (!_run.FromFile && _run.Setup is not null && !string.IsNullOrWhiteSpace(_config) && !UseBottomBar) {
                System.Windows.Controls.StackPanel actions = new System.Windows.Controls.StackPanel() { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                actions.Children.Add(TargetChip());
                // The label follows the state: "Keep optimizing" when ready to ship, "Improve it"
                // for a Good grade, otherwise "Do the work for me"; every label starts
                // StartFullAuto.
                System.Windows.Controls.Button doWork = new System.Windows.Controls.Button() { Content = _coach.ReadyToShip ? "Keep optimizing" : _coach.Grade == OmCoachGrade.Good ? "Improve it" : "Do the work for me", Style = S("Mc.PrimaryButton"), Padding = new System.Windows.Thickness(16, 5, 16, 5), Focusable = false, VerticalAlignment = System.Windows.VerticalAlignment.Center, ToolTip = EstimateText(false) };
                // The fixed automation id lets UI automation find this button.
                System.Windows.Automation.AutomationProperties.SetAutomationId(doWork, "OverviewDoTheWork");
                doWork.Click += (_, _) => StartFullAuto();
                actions.Children.Add(doWork);
                System.Windows.Controls.Grid.SetColumn(actions, 2);
                grid.Children.Add(actions);
            }
            return new System.Windows.Controls.Border() { Style = S("Om.Card"), Child = grid, Padding = new System.Windows.Thickness(12, 8, 12, 8), Margin = new System.Windows.Thickness(0, 0, 0, 12) };
        }
        /// <summary>
        /// Wraps text in a Run whose foreground follows the given resource key.
        /// </summary>
        private System.Windows.Documents.Run Colored(string text, string brushKey) {
            System.Windows.Documents.Run run = new System.Windows.Documents.Run(text);
            run.SetResourceReference(System.Windows.Documents.TextElement.ForegroundProperty, brushKey);
            return run;
        }
        /// <summary>
        /// Needs at least one entry in eq.Days: the first and last indexing and Enumerable.Max both
        /// throw on an empty list.
        /// </summary>
        private System.Windows.UIElement CalendarColumn(OmEquityResult eq, OmStreaks streaks) {
            System.Windows.Controls.StackPanel column = new System.Windows.Controls.StackPanel() { Margin = new System.Windows.Thickness(0, 0, 12, 0) };
            // The first and last months of data bound paging; MonthOf maps each day to its month.
            System.DateTime firstMonth = OmCalendarMonth.MonthOf(eq.Days[0].Day);
            System.DateTime lastMonth = OmCalendarMonth.MonthOf(eq.Days[eq.Days.Count - 1].Day);
            // A remembered month is reused only while it lies in the data's range; otherwise the
            // view opens on the last month. For data from January to March with May remembered,
            // March is shown.
            System.DateTime month = _calendarMonth is not null && _calendarMonth.Value >= firstMonth && _calendarMonth.Value <= lastMonth ? _calendarMonth.Value : lastMonth;
            System.Windows.Controls.StackPanel calendar = new System.Windows.Controls.StackPanel();
            System.Windows.Controls.Grid bar = new System.Windows.Controls.Grid() { Margin = new System.Windows.Thickness(0, 0, 0, 6) };
            bar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = System.Windows.GridLength.Auto });
            bar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition() { Width = System.Windows.GridLength.Auto });
            // The back button is enabled only after the first month; the forward button below is
            // enabled only before the last.
            System.Windows.Controls.Button prev = new System.Windows.Controls.Button() { Content = "‹", Style = S("Mc.Button"), Padding = new System.Windows.Thickness(8, 0, 8, 2), Focusable = false, IsEnabled = month > firstMonth };
            bar.Children.Add(prev);
            System.Windows.Controls.TextBlock monthLabel = new System.Windows.Controls.TextBlock() { Text = "", HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.Grid.SetColumn(monthLabel, 1);
            bar.Children.Add(monthLabel);
            System.Windows.Controls.Button nextMonth = new System.Windows.Controls.Button() { Content = "›", Style = S("Mc.Button"), Padding = new System.Windows.Thickness(8, 0, 8, 2), Focusable = false, IsEnabled = month < lastMonth };
            System.Windows.Controls.Grid.SetColumn(nextMonth, 2);
            bar.Children.Add(nextMonth);
            calendar.Children.Add(bar);
            // Cells are keyed by day, so a repeated Day in eq.Days makes ToDictionary throw.
            // Outlier marks days that belong to the winning streak, which the calendar draws
            // outlined.
            System.Collections.Generic.Dictionary<System.DateTime, OmDayCell> cells = System.Linq.Enumerable.ToDictionary(eq.Days, d => d.Day, d => new OmDayCell() { Day = d.Day, Profit = d.Profit, Trades = d.Count, Outlier = streaks.WinningDays.Contains(d.Day) });
            // The floor of 1 keeps the color scale from dividing by zero when every day's profit
            // is zero.
            double maxAbs = System.Math.Max(1, System.Linq.Enumerable.Max(eq.Days, d => System.Math.Abs(d.Profit)));
            // Each call builds a new month view over the same cells and scale, with the current
            // _dayFilter selected and day clicks routed to SelectDay.
            System.Func<System.DateTime, OmCalendarMonth> monthOf = when => {
                var cal = new OmCalendarMonth() { Month = when, Cells = cells, MaxAbsProfit = maxAbs, Selected = _dayFilter, IsClosed = IsClosed, Compact = true };
                cal.DaySelected += SelectDay;
                return cal;
            };
            OmCalendarMonth cal2 = monthOf(month);
            calendar.Children.Add(cal2);
            // Paging moves the month, stores it in _calendarMonth so a later rebuild opens on it,
            // updates both buttons, and swaps the month view in place.
            System.Action<int> step = by => {
                month = month.AddMonths(by);
                _calendarMonth = month;
                prev.IsEnabled = month > firstMonth;
                nextMonth.IsEnabled = month < lastMonth;
                // The index is read before cal2 is reassigned, and the new view goes into the same
                // slot so it stays between the bar and the legend.
                int index = calendar.Children.IndexOf(cal2);
                cal2 = monthOf(month);
                calendar.Children.RemoveAt(index);
                calendar.Children.Insert(index, cal2);
            };
            prev.Click += (_, _) => step(-1);
            nextMonth.Click += (_, _) => step(1);
            calendar.Children.Add(Muted("Green won · red lost · outlined: the winning streak. Click a day for its trades.", 11));
            column.Children.Add(Card(calendar));
            // The tier comes from the streak data measured against the StreakBadgeAt threshold;
            // with no tier, the badge card is omitted.
            OmStreakTier tier = streaks.Tier(StreakBadgeAt);
            if (tier != OmStreakTier.None) {
                System.Windows.Controls.StackPanel badge = new System.Windows.Controls.StackPanel();
                // The stars follow the tier: three for Gold, two for Silver, one for any other
                // non-None tier.
                System.Windows.Controls.TextBlock title = new System.Windows.Controls.TextBlock() { Text = "🔥 " + streaks.LongestWinning + "-day winning streak " + (tier == OmStreakTier.Gold ? "★★★" : tier == OmStreakTier.Silver ? "★★" : "★"), FontSize = 15, FontWeight = System.Windows.FontWeights.SemiBold, TextWrapping = System.Windows.TextWrapping.Wrap };
                title.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "WorkingBrush");
                System.Windows.Automation.AutomationProperties.SetAutomationId(title, "StreakBadge");
                badge.Children.Add(title);
                // WinningFrom and WinningTo are read through .Value, so they must be set whenever
                // the tier is not None.
                badge.Children.Add(Muted(tier + " · " + streaks.WinningFrom.Value.ToString("MMM d") + " – " + streaks.WinningTo.Value.ToString("MMM d") + " · badge at " + StreakBadgeAt + "+ days · BACKTEST, not a live record", 11));
                System.Windows.Controls.Border st = Card(badge);
                st.BorderThickness = new System.Windows.Thickness(1.5);
                // A thicker border tied to WorkingBrush makes this card stand out from the plain
                // cards around it.
                st.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "WorkingBrush");
                column.Children.Add(st);
            }
            System.Windows.Controls.Primitives.UniformGrid tiles = new System.Windows.Controls.Primitives.UniformGrid() { Columns = 2 };
            tiles.Children.Add(MiniStat("MOST WINNING DAYS IN A ROW", streaks.LongestWinning.ToString()));
            tiles.Children.Add(MiniStat("MOST LOSING DAYS IN A ROW", streaks.LongestLosing.ToString()));
            // The best day is green only when positive, and the worst day below is red only when
            // negative; a zero keeps the default text color.
            tiles.Children.Add(MiniStat("BIGGEST WINNING DAY", Money(streaks.BestDay, 0, true), streaks.BestDay > 0 ? "GainBrush" : null));
            tiles.Children.Add(MiniStat("BIGGEST LOSING DAY", Money(streaks.WorstDay, 0, true), streaks.WorstDay < 0 ? "LossBrush" : null));
            column.Children.Add(tiles);
            return column;
        }
        /// <summary>
        /// Builds a small labeled tile; a null brush leaves the value in the inherited foreground.
        /// </summary>
        private System.Windows.Controls.Border MiniStat(string label, string value, string? brush = null) {
            System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel();
            panel.Children.Add(new System.Windows.Controls.TextBlock() { Text = label, Style = S("Om.Label"), TextWrapping = System.Windows.TextWrapping.Wrap, FontSize = 9 });
            System.Windows.Controls.TextBlock v = new System.Windows.Controls.TextBlock() { Text = value, FontSize = 16, FontWeight = System.Windows.FontWeights.SemiBold, Margin = new System.Windows.Thickness(0, 2, 0, 0) };
            if (brush is not null) {
                v.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, brush);
            }
            panel.Children.Add(v);
            return new System.Windows.Controls.Border() { Style = S("Om.Card"), Child = panel, Padding = new System.Windows.Thickness(9, 7, 9, 7), Margin = new System.Windows.Thickness(0, 0, 6, 6) };
        }
        /// <summary>
        /// Builds the tab row and the chart host once; switching tabs replaces only the host's
        /// content, so the tabs and day strip stay in place.
        /// </summary>
        private System.Windows.UIElement ChartColumn(OmEquityResult eq) {
            System.Windows.Controls.StackPanel column = new System.Windows.Controls.StackPanel();
            System.Windows.Controls.StackPanel tabs = new System.Windows.Controls.StackPanel() { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(6, 4, 0, 4) };
            // The height is read once so every tab's chart is built at the same size.
            double height = ChartHeight;
            System.Windows.Controls.ContentControl chartHost = new System.Windows.Controls.ContentControl() { Focusable = false };
            // The keys must match the cases in ChartFor; the buying power tab gets the shorter
            // "Power" label only in the classic layout of the new layouts.
            foreach ((string key, string label) in new[] { ("equity", "Equity"), ("daily", "Daily"), ("drawdown", "Drawdown"), ("power", NewLayouts && Layout == OmLayout.Classic ? "Power" : "Buying power") }) {
                // The shared GroupName makes the tabs exclusive, and IsChecked restores the tab
                // saved in _chartTab when the column is rebuilt.
                System.Windows.Controls.RadioButton tab = new System.Windows.Controls.RadioButton() { Style = S(NewLayouts ? "Om.Segment" : "Mc.Tab"), Content = label, GroupName = "OmChartTab", Focusable = false, IsChecked = key == _chartTab };
                System.Windows.Automation.AutomationProperties.SetAutomationId(tab, "ChartTab" + key);
                // A Checked event for the tab already in _chartTab does nothing, so the chart is
                // not rebuilt when the saved tab is checked again.
                tab.Checked += (_, _) => {
                    if (_chartTab == key) {
                        return;
                    }
                    _chartTab = key;
                    chartHost.Content = ChartFor(eq, height);
                };
                tabs.Children.Add(tab);
            }
            if (NewLayouts) {
                tabs.Margin = new System.Windows.Thickness(0);
                column.Children.Add(new System.Windows.Controls.Border() { Style = S("Om.SegmentGroup"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(4, 2, 0, 6), Child = tabs });
            } else {
                column.Children.Add(tabs);
            }
            // The first chart follows whichever tab _chartTab already names.
            chartHost.Content = ChartFor(eq, height);
            column.Children.Add(chartHost);
            column.Children.Add(DayStrip(eq));
            // The right margin is ExploreTop except in the new non-wide layouts, where it is zero.
            return new System.Windows.Controls.Border() { Style = S("Om.Card"), Padding = new System.Windows.Thickness(6), Child = column, Margin = new System.Windows.Thickness(0, 0, NewLayouts && Layout != OmLayout.Wide ? 0 : ExploreTop, 12) };
        }
        /// <summary>
        /// Picks a chart by _chartTab; "equity" and any key not listed in the switch fall through
        /// to the equity curve.
        /// </summary>
        private System.Windows.UIElement ChartFor(OmEquityResult eq, double height) {
            OmChart? chart = null;
            switch (_chartTab) {
                case "daily":
                    chart = new OmChart() {
                        Kind = OmChartKind.Bars,
                        Height = height,
                        Baseline = 0,
                        Series = new System.Collections.Generic.List<OmSeries>() { new OmSeries() { Name = "Day", Values = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(eq.Series, d => d.Profit)) } },
                        Labels = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(eq.Series, d => d.Day.ToString("MMM d"))),
                        Describe = i => i < eq.Series.Count ? eq.Series[i].Day.ToString("ddd MMM d") + "\n" + Money(eq.Series[i].Profit, 0, true) + " · " + eq.Series[i].Trades + " trades" : null,
                    };
                    // A bar click selects its day only when the index is in range and the day had
                    // trades, so empty days do nothing.
                    chart.CategoryClicked += i => {
                        if (i < eq.Series.Count && eq.Series[i].Trades > 0) {
                            SelectDay(eq.Series[i].Day);
                        }
                    };
                    break;
                case "drawdown":
                    // Plots one drawdown percentage per curve point, labeled by the trade's exit
                    // day.
                    chart = new OmChart() {
                        Kind = OmChartKind.Lines,
                        Height = height,
                        ValueFormat = "N1",
                        Baseline = 0,
                        Series = new System.Collections.Generic.List<OmSeries>() { new OmSeries() { Name = "Drawdown", Values = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(eq.Curve, c => c.DrawdownPercent)), BrushKey = "LossBrush", Fill = true } },
                        Labels = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(eq.Curve, c => c.Trade.ExitDay.ToString("MMM d"))),
                    };
                    break;
                case "power":
                    chart = new OmChart() {
                        Kind = OmChartKind.Lines,
                        Height = height,
                        Baseline = _s.Sizing.StartingEquity * 4,
                        Series = new System.Collections.Generic.List<OmSeries>() { new OmSeries() { Name = "Buying power", Values = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(eq.Curve, c => c.BuyingPower)), BrushKey = "AccentBrush", Fill = true } },
                        Labels = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(eq.Curve, c => c.Trade.EntryDay.ToString("MMM d"))),
                    };
                    break;
            }
            if (chart is not null) {
                return chart;
            }
            // The equity curve is 20 units taller than the other charts, and its baseline is the
            // starting equity, so gains and losses read against the start.
            OmEquityCurve curve = new OmEquityCurve() {
                Height = height + 20,
                Baseline = _s.Sizing.StartingEquity,
                Values = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(eq.Curve, c => c.AfterCosts)),
                Labels = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(eq.Curve, c => c.Trade.ExitDay.ToString("MMM d"))),
                Describe = i => i < eq.Curve.Count ? DescribeCurvePoint(eq.Curve[i]) : null,
            };
            System.Windows.Automation.AutomationProperties.SetAutomationId(curve, "EquityCurve");
            curve.PointClicked += i => {
                if (i < eq.Curve.Count) {
                    // The clicked trade's day is picked the same way sizing does: by exit day when
                    // UseExitDay is set, otherwise by entry day.
                    SelectDay(_s.Sizing.UseExitDay ? eq.Curve[i].Trade.ExitDay : eq.Curve[i].Trade.EntryDay);
                }
            };
            return curve;
        }
        /// <summary>
        /// Draws one small cell per day of eq.Series; gray for no trades, otherwise green or red
        /// with opacity scaled by the size of that day's profit.
        /// </summary>
        private System.Windows.UIElement DayStrip(OmEquityResult eq) {
            System.Windows.Controls.WrapPanel strip = new System.Windows.Controls.WrapPanel() { Margin = new System.Windows.Thickness(6, 8, 0, 4) };
            // An empty series gives 1, and the floor of 1 also keeps the division below finite
            // when all profits are zero.
            double max = System.Math.Max(1, eq.Series.Count == 0 ? 1 : System.Linq.Enumerable.Max(eq.Series, d => System.Math.Abs(d.Profit)));
            foreach (OmDayPoint point in eq.Series) {
                OmDayPoint captured = point;
                System.Windows.Controls.Border cell = new System.Windows.Controls.Border() { Width = 16, Height = 14, CornerRadius = new System.Windows.CornerRadius(3), Margin = new System.Windows.Thickness(0, 0, 3, 3), Cursor = point.Trades > 0 ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow };
                if (point.Trades == 0) {
                    cell.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "LineBrush");
                } else {
                    // The color is resolved once from the theme brush, falling back to a fixed
                    // color when the resource is missing or not a solid brush. These cells
                    // therefore keep this color after a theme change.
                    System.Windows.Media.Color solid = TryFindResource(point.Profit >= 0 ? "GainBrush" : "LossBrush") is System.Windows.Media.SolidColorBrush brush ? brush.Color : point.Profit >= 0 ? System.Windows.Media.Colors.SeaGreen : System.Windows.Media.Colors.IndianRed;
                    // Alpha runs from 90 to 255 as the day's profit nears the largest one. A
                    // profit of 50 against a max of 200 gives 90 + 165 × 0.25 = 131.25, or 131.
                    cell.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb((byte)(90 + 165 * System.Math.Min(1, System.Math.Abs(point.Profit) / max)), solid.R, solid.G, solid.B));
                    // Only days with trades get a click handler and the hand cursor.
                    cell.MouseLeftButtonUp += (_, _) => SelectDay(captured.Day);
                }
                cell.ToolTip = point.Day.ToString("ddd MMM d") + (point.Trades > 0 ? " · " + Money(point.Profit, 0, true) + " · " + point.Trades + " trades" : " · no trades");
                strip.Children.Add(cell);
            }
            return strip;
        }
        /// <summary>
        /// The profit factor is passed in rather than read from the summary; NaN means it is
        /// unknown.
        /// </summary>
        private System.Windows.UIElement StatColumn(OmEquityResult eq, double pf) {
            OmSummary sum = eq.Summary;
            System.Windows.Controls.Primitives.UniformGrid tiles = new System.Windows.Controls.Primitives.UniformGrid() { Columns = 2, VerticalAlignment = System.Windows.VerticalAlignment.Top };
            // Bands: below 1 is Losing, 1 to 1.5 Profitable, 1.5 to 2 Good, 2 and above Strong.
            // The color bands below merge Good and Strong into GainBrush.
            string pfNote = double.IsNaN(pf) ? "" : pf < 1 ? "Losing" : pf < 1.5 ? "Profitable · aim for 2+" : pf < 2 ? "Good" : "Strong";
            string pfBrush = double.IsNaN(pf) ? null : pf < 1 ? "LossBrush" : pf < 1.5 ? "WorkingBrush" : "GainBrush";
            // The gauge fills at pf / 3, capped at 1, so a pf of 1.5 fills half; NaN or infinity
            // passes -1.
            tiles.Children.Add(StatTile("PROFIT FACTOR", OmCoach.Pf(pf), pfNote + " · after costs", pfBrush, double.IsNaN(pf) || double.IsInfinity(pf) ? -1 : System.Math.Min(1, pf / 3)));
            tiles.Children.Add(StatTile("WIN RATE", sum.WinRatePercent.ToString("0.0") + "%", sum.Winners.ToString("N0") + " of " + sum.Trades.ToString("N0"), sum.WinRatePercent >= 50 ? "GainBrush" : "LossBrush", sum.WinRatePercent / 100, true));
            // The average winner and loser come from the loaded trades' per-share moves, not from
            // the sized equity results; trades with a zero move count toward neither.
            System.Collections.Generic.List<OmTrade> trades = _run.Loaded.Trades;
            System.Collections.Generic.List<double> winners = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(trades, t => t.MovePerShare > 0), t => t.MovePerShare));
            System.Collections.Generic.List<double> losers = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(trades, t => t.MovePerShare < 0), t => -t.MovePerShare));
            double avgWin = winners.Count > 0 ? System.Linq.Enumerable.Average(winners) : 0;
            double avgLoss = losers.Count > 0 ? System.Linq.Enumerable.Average(losers) : 0;
            tiles.Children.Add(StatTile("AVG WINNER", Money(avgWin, 2, false), "per share", "GainBrush"));
            // The ratio is shown only when there is a loss to divide by: 0.60 / 0.40 shows " · W/L
            // 1.50".
            string wlRatio = avgLoss > 0 ? " · W/L " + (avgWin / avgLoss).ToString("0.00") : "";
            tiles.Children.Add(StatTile("AVG LOSER", Money(avgLoss, 2, false), (avgWin < avgLoss && sum.WinRatePercent > 50 ? "Smaller wins, but more of them" : "per share") + wlRatio, "LossBrush"));
            tiles.Children.Add(StatTile("STRATEGY RETURN", double.IsNaN(sum.ReturnPercent) ? "—" : Signed(sum.ReturnPercent, "0.0") + "%", Money(_s.Sizing.StartingEquity, 0, false) + " → " + Money(sum.EndingEquity, 0, false), sum.ProfitAfterCosts >= 0 ? "GainBrush" : "LossBrush"));
            // Very large compounded figures are shown as "> 5,000%" instead of the raw number.
            tiles.Children.Add(StatTile("PROJECTED ANNUAL", double.IsNaN(sum.Cagr) ? "n/a" : sum.Cagr > 5000 ? "> 5,000%" : sum.Cagr.ToString("N0") + "%", "compounded · optimistic", "AccentBrush"));
            // The peak is red only when it exceeds four times starting equity, matching the power
            // chart's baseline.
            tiles.Children.Add(StatTile("BUYING POWER REQ.", Money(sum.MaxBuyingPower, 0, false), "peak, to take every alert", sum.MaxBuyingPower > _s.Sizing.StartingEquity * 4 ? "LossBrush" : null));
            // The round-trip commission is shown with the per-side amount beneath it; slippage
            // shows as "none" unless it is above zero.
            tiles.Children.Add(StatTile("COSTS PER TRADE", Money(_s.Sizing.RoundTripCommission, 2, false) + " commission", Money(_s.Sizing.CommissionPerTrade, 2, false) + " per side (in + out) · slippage " + (_s.Sizing.SlippagePerShare > 0 ? Cents(_s.Sizing.SlippagePerShare) + " a share" : "none")));
            return tiles;
        }
    }
}
