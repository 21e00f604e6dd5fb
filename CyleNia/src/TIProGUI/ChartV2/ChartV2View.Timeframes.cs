using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.ChartV2.Indicators;
using Newtonsoft.Json;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View : UserControl, IDisposable
    {
        #region The stock panel

        /// <summary>The statistics that can still be added to the panel, filtered by the search box
        /// and sorted by description; at most 150 are listed.</summary>
        private void FillStockChoices() {
            // Old rows are cleared before the catalog check, so while the catalog has not arrived
            // the list stays empty with only the status message.
            StockChoices.Children.Clear();
            if (_stockCatalog == null) {
                StockStatus.Text = "The server's list of numbers has not arrived yet.";
                return;
            }
            string needle = (StockSearch.Text ?? "").Trim();
            // Codes already on the panel are left out of the choices, compared without regard to
            // case.
            var shown = new HashSet<string>(EffectiveStockCodes(), StringComparer.OrdinalIgnoreCase);
            var matches = _stockCatalog
                .Where(m => !shown.Contains(m.Code)
                    && (needle.Length == 0
                        || (m.Description ?? "").IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0
                        || m.Code.IndexOf(needle, StringComparison.CurrentCultureIgnoreCase) >= 0))
                .OrderBy(m => m.Description, StringComparer.CurrentCultureIgnoreCase).ToList();
            // At most 150 rows are built. Any remainder is reported in StockStatus; for example,
            // 180 matches shows "30 more".
            foreach (var metric in matches.Take(150)) {
                string code = metric.Code;
                var row = new Grid();
                row.ColumnDefinitions.Add(
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new TextBlock {
                    Text = metric.Description, TextTrimming = TextTrimming.CharacterEllipsis
                });
                var units = new TextBlock {
                    Text = metric.Units, Foreground = (Brush)FindResource("TextMutedBrush"),
                    Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                };
                units.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
                Grid.SetColumn(units, 1);
                row.Children.Add(units);
                var button = new Button {
                    Content = row, Style = (Style)FindResource("Mc.RowButton"),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(2, 1, 2, 1), Padding = new Thickness(8, 4, 8, 4),
                    Focusable = false, ToolTip = "Add " + metric.Description + " to the panel"
                };
                FollowFont(button, 11);
                button.Click += (s, e) => AddStockMetric(code);
                StockChoices.Children.Add(button);
            }
            // Here the count is taken before the cap, so the empty message appears only when
            // nothing matched at all.
            if (matches.Count == 0)
                StockChoices.Children.Add(new TextBlock {
                    Text = "Nothing matches.", Margin = new Thickness(10),
                    Foreground = (Brush)FindResource("TextMutedBrush")
                });
            StockStatus.Text = matches.Count > 150
                ? (matches.Count - 150) + " more: type to narrow the list." : "";
        }
        public void AddStockMetric(string code) {
            var list = EffectiveStockCodes();
            // Duplicates are refused without regard to case, matching the exclusion used in the
            // choice list.
            if (string.IsNullOrWhiteSpace(code) || list.Contains(code, StringComparer.OrdinalIgnoreCase)) return;
            list.Add(code);
            SetStockCodes(list);
        }
        public void RemoveStockMetric(int index) {
            var list = EffectiveStockCodes();
            if (index < 0 || index >= list.Count) return;
            // The panel never goes empty: removing the last code only shows a message.
            if (list.Count == 1) { StockStatus.Text = "At least one number stays on the panel."; return; }
            list.RemoveAt(index);
            SetStockCodes(list);
        }
        public void MoveStockMetricToCode(string movedCode, string targetCode) {
            var list = EffectiveStockCodes();
            int from = list.FindIndex(c => string.Equals(c, movedCode, StringComparison.OrdinalIgnoreCase));
            int to = list.FindIndex(c => string.Equals(c, targetCode, StringComparison.OrdinalIgnoreCase));
            // Moving onto itself, or naming a code that is not on the panel, changes nothing.
            // Codes are matched without regard to case.
            if (from < 0 || to < 0 || from == to) return;
            string moved = list[from];
            // Removing first and then inserting at the target's old index puts the moved code on
            // the far side of the target. With A,B,C, moving A to C gives B,C,A, and moving C to A
            // gives C,A,B.
            list.RemoveAt(from);
            list.Insert(to, moved);
            SetStockCodes(list);
        }
        public void MoveStockMetric(int index, int by) {
            var list = EffectiveStockCodes();
            // For example, index 1 moved by +1 in A,B,C gives A,C,B. A move that would leave the
            // list is ignored rather than clamped.
            int to = index + by;
            if (index < 0 || index >= list.Count || to < 0 || to >= list.Count) return;
            string moved = list[index];
            list.RemoveAt(index);
            list.Insert(to, moved);
            SetStockCodes(list);
        }
        private void DisposeStockPanel() { StopStockFeed(); }
        #endregion

        #region Bar timeframes

        /// <summary>The timeframes on the bar.</summary>
        public IList<int> TimeframeFavorites { get { return new List<int>(_barTimeframes); } }

        /// <summary>The intervals the user made themselves (minutes and hours only, up to 24 hours):
        /// they ride along in the saved line.</summary>
        public IList<int> CustomTimeframes { get { return new List<int>(_customTimeframes); } }

        /// <summary>Every interval there is, built in or the user's own, in one order - the popup's
        /// lists read this so a custom interval sits among the others, not at the end.</summary>
        public IList<int> AllTimeframes() { return ChartTimeframes.Ordered(_customTimeframes); }

        /// <summary>The saved form of the timeframes: the bar's, then the custom ones.</summary>
        public string TimeframesText {
            get { return ChartTimeframes.Save(_barTimeframes, _customTimeframes); }
        }

        /// <summary>Whether a particular timeframe is one of the bar's favorites.</summary>
        public bool IsOnTimeframeBar(int minutes) { return _barTimeframes.Contains(minutes); }

        /// <summary>The "+" opens the card: there are more timeframes than the bar has room for.</summary>
        public Button TimeframePlusButton { get { return _timeframePlus; } }

        /// <summary>Loads the timeframes from the saved line: the bar's and the user's custom ones.
        /// A custom interval found on the bar is made known as a custom one too.</summary>
        private void InitTimeframes(string saved) {
            _barTimeframes = ChartTimeframes.Load(saved);
            _customTimeframes = ChartTimeframes.LoadCustom(saved);
            // A custom width that is on the bar but missing from the saved custom list is added to
            // it. That way it shows in AllTimeframes, the card and the menus, and it gets a delete
            // option.
            foreach (int favorite in _barTimeframes)
                if (ChartTimeframes.IsCustom(favorite) && !_customTimeframes.Contains(favorite))
                    _customTimeframes.Add(favorite);

            // The "+": more timeframes than the bar has room for, and a custom one to make.
            _timeframePlus = new Button {
                Content = "+", Style = (Style)FindResource("Cv.TextButton"),
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 0, 0),
                ToolTip = "Add timeframes to the bar, or replace or remove the ones on it (right-click one)"
            };
            _timeframePlus.SetResourceReference(Control.FontSizeProperty, "Cv.Font15");
            AutomationProperties.SetAutomationId(_timeframePlus, "TimeframePlus");
            AutomationProperties.SetName(_timeframePlus, "Timeframes: add, replace or remove");
            _timeframePlus.Click += (s, e) => OpenTimeframePopup();

            // The custom editor's unit.
            var pill = (Style)FindResource("Mc.PillSmall");
            string[] units = { "minutes", "hours" };
            for (int i = 0; i < units.Length; i++) {
                var u = new RadioButton {
                    Style = pill, Content = units[i], GroupName = "ChartV2CustomUnit", Focusable = false,
                    Margin = new Thickness(0, 0, 4, 0), IsChecked = i == 0
                };
                FollowFont(u, 11);
                _unitButtons.Add(u);
                TimeframeUnitBar.Children.Add(u);
            }
            TimeframeCustomButton.Click += (s, e) => ShowCustomEditor(true);
            TimeframeCustomCancel.Click += (s, e) => ShowCustomEditor(false);
            TimeframeCustomAdd.Click += (s, e) => AddCustomFromEditor();
            TimeframeCustomBox.KeyDown += (s, e) => {
                if (e.Key == Key.Return) { AddCustomFromEditor(); e.Handled = true; }
                else if (e.Key == Key.Escape) { ShowCustomEditor(false); e.Handled = true; }
            };
            BuildTimeframeBar();
        }

        /// <summary>
        /// The timeframe bar, drawn from the favorites plus the current timeframe, in the popup's
        /// order (a custom interval among the others), with "+" after. Every button can be taken
        /// off the bar, or another timeframe put there instead, by a right-click.
        /// </summary>
        private void BuildTimeframeBar() {
            TimeframeBar.Children.Clear();
            _timeframeButtons.Clear();
            var shown = _barTimeframes.ToList();
            // The current timeframe always gets a button even when it is not a favorite, so the
            // checked tab never vanishes. Such a button is marked as not on the bar.
            if (!shown.Contains(_minutes)) shown.Add(_minutes);   // the one on it, so it is on the bar
            foreach (int favorite in shown.OrderBy(ChartTimeframes.OrderOf)) {
                int captured = favorite;
                bool onTheBar = _barTimeframes.Contains(favorite);
                var b = new RadioButton {
                    Style = (Style)FindResource("Cv.Tab"), Content = ButtonText(favorite),
                    GroupName = "ChartV2Timeframe", Focusable = false,
                    ToolTip = ButtonTip(favorite) + (onTheBar
                        ? "  (right-click: take it off the bar, or replace it)"
                        : "  (not on the bar: right-click to put it there)"),
                    IsChecked = favorite == _minutes
                };
                // While _suppress is set, the IsChecked = true given at construction or by a
                // rebuild fires Checked without switching the chart again.
                b.Checked += (s, e) => { if (!_suppress) SetTimeframe(captured); };
                b.MouseRightButtonUp += (s, e) => {
                    var menu = BuildTimeframeButtonMenu(captured);
                    menu.PlacementTarget = b;
                    menu.IsOpen = true;
                    e.Handled = true;
                };
                _timeframeButtons[favorite] = b;
                TimeframeBar.Children.Add(b);
            }
            TimeframeBar.Children.Add(_timeframePlus);
        }

        /// <summary>
        /// Brings the bar in line with the current timeframe: if the buttons differ from the
        /// favorites plus the current one, the bar is rebuilt; otherwise the current one is checked.
        /// </summary>
        private void ShowTimeframeChoice() {
            // _timeframePlus is created in InitTimeframes, so a null value means the bar was never
            // built.
            if (_timeframePlus == null) return;      // before the bar has been drawn the first time
            // The bar is rebuilt whenever its buttons are not exactly the favorites plus the
            // current timeframe as a set, for example when a timeframe not among the favorites
            // becomes current and needs a temporary button. Otherwise only the check mark moves.
            if (!new HashSet<int>(_barTimeframes) { _minutes }.SetEquals(_timeframeButtons.Keys)) {
                // Saving and restoring the flag, rather than clearing it, keeps an outer caller's
                // suppression in force when this runs inside another rebuild.
                bool was = _suppress; _suppress = true;
                BuildTimeframeBar();
                _suppress = was;
                // Layout is measured again after a rebuild, because the number of buttons may have
                // changed. This is skipped once the control is disposed.
                if (!_disposed) ApplyResponsiveLayout();   // measure what is there now
                return;
            }
            RadioButton current;
            // The button is checked only when it is not already checked, and under suppression, so
            // no second SetTimeframe happens.
            if (_timeframeButtons.TryGetValue(_minutes, out current) && !(current.IsChecked ?? false)) {
                bool was = _suppress; _suppress = true;
                current.IsChecked = true;
                _suppress = was;
            }
        }

        /// <summary>
        /// Turning a timeframe on the bar on or off: no-op where it is already so, or where the
        /// one being removed is the only one left.
        /// </summary>
        public void AddTimeframe(int minutes) {
            // Only built-in widths or already-known custom ones can be added, and adding one
            // already on the bar does nothing.
            if ((!(ChartTimeframes.IsKnown(minutes) || _customTimeframes.Contains(minutes)))
                || _barTimeframes.Contains(minutes)) return;
            SetTimeframeFavorites(_barTimeframes.Concat(new[] { minutes }));
        }
        public void RemoveTimeframe(int minutes) {
            // The bar keeps at least one favorite, so removing the last one is ignored.
            if (!_barTimeframes.Contains(minutes) || _barTimeframes.Count <= 1) return;
            SetTimeframeFavorites(_barTimeframes.Where(m => m != minutes));
        }

        /// <summary>Puts a different timeframe on the bar in place of one.</summary>
        public void ReplaceTimeframe(int old, int with) {
            // The replacement must be a built-in width or a known custom one. The old timeframe
            // must be on the bar.
            if (!_barTimeframes.Contains(old) || old == with
                || !(ChartTimeframes.IsKnown(with) || _customTimeframes.Contains(with))) return;
            SetTimeframeFavorites(_barTimeframes.Where(m => m != old).Concat(new[] { with }));
        }

        /// <summary>
        /// Sets the whole set of favorites; any custom interval among them is made known as well.
        /// </summary>
        public void SetTimeframeFavorites(IEnumerable<int> minutes) {
            var next = ChartTimeframes.Normalize(minutes);
            bool fresh = false;
            foreach (int favorite in next)
                if (ChartTimeframes.IsCustom(favorite) && !_customTimeframes.Contains(favorite)) { _customTimeframes.Add(favorite); fresh = true; }
            // A call that leaves the favorites unchanged still rebuilds when it made a new custom
            // interval known, so the card and the saved line pick it up.
            if (next.SequenceEqual(_barTimeframes) && !fresh) return;
            _barTimeframes = next;
            RebuildTimeframes();
        }

        /// <summary>Makes a custom interval known: false if the width is not a custom one. It is
        /// also put on the bar.</summary>
        public bool AddCustomTimeframe(int minutes) {
            if (!ChartTimeframes.IsCustom(minutes)) return false;
            if (!_customTimeframes.Contains(minutes)) _customTimeframes.Add(minutes);
            // The custom list is kept in ascending order.
            _customTimeframes.Sort();
            // The new interval goes onto the bar through Normalize, the same path
            // SetTimeframeFavorites uses.
            if (!_barTimeframes.Contains(minutes)) _barTimeframes = ChartTimeframes.Normalize(_barTimeframes.Concat(new[] { minutes }));
            RebuildTimeframes();
            return true;
        }
        public void DeleteCustomTimeframe(int minutes) {
            if (!_customTimeframes.Remove(minutes)) return;
            // Deleting a custom interval also takes it off the bar.
            _barTimeframes = ChartTimeframes.Normalize(_barTimeframes.Where(m => m != minutes).ToList());
            RebuildTimeframes();
        }

        /// <summary>
        /// After the timeframe set changed from anywhere: the bar, an open card, the layout,
        /// and the listeners of the state.
        /// </summary>
        private void RebuildTimeframes() {
            // BuildTimeframeBar creates the current button already checked. Without suppression
            // its Checked handler would call SetTimeframe during the rebuild.
            bool wasSuppressed = _suppress;
            _suppress = true;
            BuildTimeframeBar();
            _suppress = wasSuppressed;
            if (TimeframePopup != null && TimeframePopup.IsOpen) FillTimeframeCard();
            if (!_disposed) ApplyResponsiveLayout();
            StateChanged?.Invoke();
        }
        private void ToggleTimeframe(int minutes) {
            if (_barTimeframes.Contains(minutes)) RemoveTimeframe(minutes);
            else AddTimeframe(minutes);
        }

        /// <summary>
        /// A right-click on a timeframe button of the bar: take it off or replace it with one not
        /// on the bar; for one not on the bar, put it there or in place of another. A custom
        /// interval can be deleted, and "Choose timeframes…" opens the card.
        /// </summary>
        public ContextMenu BuildTimeframeButtonMenu(int minutes) {
            var menu = new ContextMenu { Style = (Style)FindResource("Cv.Menu") };
            string name = ButtonText(minutes);
            bool onTheBar = _barTimeframes.Contains(minutes);
            if (onTheBar) {
                // The item is disabled when this is the bar's only timeframe, which matches
                // RemoveTimeframe's guard.
                menu.Items.Add(Item("Take " + name + " off the bar", _barTimeframes.Count > 1,
                    () => RemoveTimeframe(minutes)));
                // Only timeframes not on the bar are offered as replacements. When every one is on
                // the bar, the submenu is left out.
                var others = AllTimeframes().Where(m => !_barTimeframes.Contains(m))
                    .Select(m => (Control)Item(ChartTimeframes.LongName(m), true,
                        () => ReplaceTimeframe(minutes, m))).ToList();
                if (others.Count > 0)
                    menu.Items.Add(Sub("Replace " + name + " with", others, true));
            } else {
                menu.Items.Add(Item("Put " + name + " on the bar", true, () => AddTimeframe(minutes)));
                var onBar = _barTimeframes.Select(m => (Control)Item(ButtonText(m) + "  ("
                    + ChartTimeframes.LongName(m) + ")", true, () => ReplaceTimeframe(m, minutes))).ToList();
                menu.Items.Add(Sub("Put " + name + " on the bar in place of", onBar, true));
            }
            if (_customTimeframes.Contains(minutes))
                menu.Items.Add(Item("Delete the custom interval " + name, true,
                    () => DeleteCustomTimeframe(minutes)));
            menu.Items.Add(Separator());
            menu.Items.Add(Later("Choose timeframes…", true, () => OpenTimeframePopup()));
            return menu;
        }
        #endregion

        #region The timeframe card
        public void OpenTimeframePopup() {
            if (_disposed) return;
            ShowCustomEditor(false);
            // The card is filled before it opens so it reflects the bar at this moment. The custom
            // editor is reset to the list view first.
            FillTimeframeCard();
            // It opens under the "+" when that button is visible, otherwise under the first visible
            // of the Timeframes button, the Frequency button and the More button.
            UIElement anchor = _timeframePlus.IsVisible ? (UIElement)_timeframePlus
                : TfDropButton.IsVisible ? (UIElement)TfDropButton
                : MiniTfButton.IsVisible ? (UIElement)MiniTfButton : _moreButton;
            TimeframePopup.PlacementTarget = anchor;
            TimeframePopup.Placement = PlacementMode.Bottom;
            TimeframePopup.HorizontalOffset = 0;
            TimeframePopup.IsOpen = true;
        }

        /// <summary>Shows either the list of timeframes or the custom interval editor.</summary>
        private void ShowCustomEditor(bool show) {
            TimeframeCustomPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            TimeframeListScroll.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            TimeframeCustomButton.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
            if (show) {
                TimeframeCustomStatus.Text = "A whole number of minutes or hours, up to 24 hours.";
                TimeframeCustomBox.Text = "";
                TimeframeCustomBox.Focus();
            }
        }
        private void AddCustomFromEditor() {
            // The second pill means hours. The first pill starts checked, so minutes is the
            // default.
            bool hours = _unitButtons.Count > 1 && _unitButtons[1].IsChecked == true;
            int width; string error;
            if (!ChartTimeframes.TryCustom(TimeframeCustomBox.Text, hours, out width, out error)) {
                TimeframeCustomStatus.Text = error;
                return;
            }
            // A built-in width is put on the bar; any other becomes a custom interval.
            if (ChartTimeframes.IsKnown(width)) AddTimeframe(width); else AddCustomTimeframe(width);
            TimeframePopup.IsOpen = false;
            // The popup is closed before switching, and ShowTimeframeChoice then lines the bar up
            // with the new current timeframe.
            SetTimeframe(width);
            ShowTimeframeChoice();
        }

        /// <summary>
        /// The card: every timeframe, grouped in sections, each row with a star for the bar, a
        /// delete button for a custom interval, and the name that switches the chart to it.
        /// </summary>
        private void FillTimeframeCard() {
            TimeframeChoices.Children.Clear();
            string section = null;
            string[] sections = { "SECONDS", "MINUTES", "HOURS", "DAYS" };
            // Rows are grouped in the fixed order seconds, minutes, hours, days, and within each
            // section by ChartTimeframes.OrderOf. A custom interval therefore lands inside its
            // section rather than at the end.
            foreach (int favorite in AllTimeframes().OrderBy(m => Array.IndexOf(sections, ChartTimeframes.SectionOf(m))).ThenBy(ChartTimeframes.OrderOf)) {
                int captured = favorite;
                string header = ChartTimeframes.SectionOf(favorite);
                // A header is emitted each time the section changes. The first header gets a
                // smaller top margin.
                if (header != section) {
                    TimeframeChoices.Children.Add(new TextBlock {
                        Text = header, Style = (Style)FindResource("Mc.SectionLabel"),
                        Margin = new Thickness(8, section == null ? 2 : 10, 0, 3)
                    });
                    section = header;
                }
                bool onBar = _barTimeframes.Contains(favorite);
                bool checkedNow = favorite == _minutes;
                bool custom = _customTimeframes.Contains(favorite);
                var row = new DockPanel { LastChildFill = true, Margin = new Thickness(2, 0, 2, 0),
                    Background = Brushes.Transparent };
                var star = new Button {
                    Content = onBar ? "★" : "☆", Style = (Style)FindResource("Cv.ListRow"),
                    Padding = new Thickness(10, 3, 10, 3), Focusable = false,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    ToolTip = onBar ? "On the bar: click to take it off"
                        : "Click to put it on the bar"
                };
                star.SetResourceReference(Control.ForegroundProperty,
                    onBar ? "TextBrush" : "TextMutedBrush");
                FollowFont(star, 14);
                // A hidden star has zero opacity but stays clickable and keeps its width, so the
                // rows stay aligned.
                star.Opacity = onBar ? 1 : 0;
                if (!onBar) {
                    // Hidden until the row is hovered; always shown on a timeframe on the bar.
                    row.MouseEnter += (s, e) => star.Opacity = 1;
                    row.MouseLeave += (s, e) => star.Opacity = 0;
                }
                // Children docked right go in order from the edge: the star sits outermost, the
                // delete button sits to its left, and the name fills what is left.
                DockPanel.SetDock(star, Dock.Right);
                // The bar needs one timeframe always.
                star.Click += (s, e) => {
                    // onBar is captured when the card is built. RebuildTimeframes refills an open
                    // card after every change, so the captured value stays current.
                    if (onBar && _barTimeframes.Count <= 1)
                        TimeframeStatus.Text = "At least one timeframe stays on the bar.";
                    else { TimeframeStatus.Text = ""; ToggleTimeframe(captured); }
                };
                row.Children.Add(star);
                if (custom) {
                    var erase = new Button {
                        Content = "✕", Style = (Style)FindResource("Cv.ListRow"),
                        Padding = new Thickness(8, 3, 8, 3), Focusable = false,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        ToolTip = "Delete this custom interval"
                    };
                    erase.SetResourceReference(Control.ForegroundProperty, "TextMutedBrush");
                    FollowFont(erase, 12);
                    DockPanel.SetDock(erase, Dock.Right);
                    erase.Click += (s, e) => DeleteCustomTimeframe(captured);
                    row.Children.Add(erase);
                }
                var pick = new Button {
                    Content = ChartTimeframes.LongName(favorite) + (custom ? "  (custom)" : ""),
                    Style = (Style)FindResource("Cv.ListRow"),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(10, 4, 10, 4), Focusable = false,
                    FontWeight = checkedNow ? FontWeights.SemiBold : FontWeights.Normal,
                    ToolTip = "Show " + ChartTimeframes.LongName(favorite) + " bars"
                };
                FollowFont(pick, 13);
                if (checkedNow) pick.SetResourceReference(Control.BackgroundProperty, "AccentBrushSoft");
                pick.Click += (s, e) => {
                    TimeframePopup.IsOpen = false;
                    SetTimeframe(captured);
                };
                row.Children.Add(pick);
                TimeframeChoices.Children.Add(row);
            }
        }
        #endregion

        #region TiWave columns
        /// <summary>
        /// The indicator columns on the chart: the chart's own indicators, plus - while TiWave is
        /// switched on - the TiWave columns that are not among them already.
        /// </summary>
        private IEnumerable<IndicatorColumn> AllIndicatorColumns() {
            var cols = _indicators.Columns().ToList();
            if (_tiWaveSettings != null)
                foreach (string name in _tiWaveSettings.Columns())
                    if (!cols.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                        cols.Add(new IndicatorColumn { Name = name, Formula = "" });
            return cols;
        }
        /// <summary>How many extra rows of history the chart needs: the indicators', or, with
        /// TiWave on, twice its longest cloud period, capped at 1500.</summary>
        private int AllExtraRows() {
            int extra = _indicators.ExtraRows();
            if (_tiWaveSettings != null) {
                int period = 0;
                // The longest period is taken over both the fast and slow lengths of every active
                // cloud.
                foreach (var c in _tiWaveSettings.ActiveClouds) period = Math.Max(period, Math.Max(c.Fast, c.Slow));
                // For example, a slowest period of 34 needs 68 rows, and a period of 900 would
                // need 1800 but is capped at 1500. The indicators' own need wins when it is
                // larger.
                extra = Math.Max(extra, Math.Min(1500, period * 2));
            }
            return extra;
        }
        #endregion

        #region TiWave

        /// <summary>
        /// Builds the TiWave bar and panel, puts them over the chart, and loads the saved settings.
        /// </summary>
        private void InitTiWave(string saved) {
            _tiWaveBar = BuildTiWaveBar();
            _tiWavePanel = BuildTiWavePanel();
            // The panel is given a higher Z index than the bar, so it draws over the bar where
            // they overlap.
            Panel.SetZIndex(_tiWavePanel, 200);
            Panel.SetZIndex(_tiWaveBar, 150);
            ChartHost.Children.Add(_tiWavePanel);
            ChartHost.Children.Add(_tiWaveBar);

            _canvas.TiWaveChanged += OnTiWaveChanged;
            _canvas.SizeChanged += (s, e) => PositionTiWave();

            // An empty or blank saved string leaves TiWave off, and the canvas is then not handed
            // any settings.
            if (!string.IsNullOrWhiteSpace(saved)) {
                _tiWaveSettings = TiWaveSettings.FromJson(saved);
                _canvas.SetTiWave(_tiWaveSettings);
            }
            UpdateTiWaveBar();
        }

        /// <summary>Switches TiWave on with the given settings, or off with null.</summary>
        public void SetTiWave(TiWaveSettings settings) {
            bool wasOn = _tiWaveSettings != null;
            // The settings are cloned, so later edits by the caller do not reach the chart until
            // SetTiWave is called again.
            _tiWaveSettings = settings == null ? null : settings.Clone();
            // Switching off also closes the report.
            if (_tiWaveSettings == null) CloseTiWaveReport();
            ApplyTiWave(true);
            // An open indicator popup is refilled only when TiWave actually flipped on or off,
            // since its lists depend on whether the TiWave columns exist.
            if (wasOn != (_tiWaveSettings != null) && IndicatorPopup.IsOpen) { FillChoices(); FillActive(); }
        }

        /// <summary>
        /// Hands the current settings to the canvas and refreshes what depends on them: the
        /// missing indicator columns, the bar and the indicators button.
        /// </summary>
        private void ApplyTiWave(bool announce) {
            _canvas.SetTiWave(_tiWaveSettings);
            RequestMissingIndicatorColumns();
            UpdateTiWaveBar();
            UpdateIndicatorsButton();
            if (announce) StateChanged?.Invoke();
        }

        /// <summary>Clears the side chosen on the chart.</summary>
        private void ResetTiWaveChoice() {
            // The chosen side is cleared only while TiWave is on and the canvas exists.
            if (_canvas != null && _tiWaveSettings != null) _canvas.TiWaveChosenSide = null;
        }
        #endregion
        #region Persistence

        public bool TiWaveOn { get { return _tiWaveSettings != null; } }
        /// <summary>
        /// A clone is returned so callers cannot change the live settings.
        /// </summary>
        public TiWaveSettings TiWaveSettingsNow { get { return _tiWaveSettings == null ? null : _tiWaveSettings.Clone(); } }
        /// <summary>
        /// With TiWave off this is an empty string, which InitTiWave reads back as off.
        /// </summary>
        public string TiWaveJson { get { return _tiWaveSettings == null ? "" : _tiWaveSettings.ToJson(); } }
        public Border TiWaveReportBar { get { return _tiWaveBar; } }
        public Border TiWaveReportPanel { get { return _tiWavePanel; } }
        public StackPanel TiWaveReportRows { get { return _tiWaveRows; } }
        public Panel TiWaveReportHeads { get { return _tiWaveHeadHost == null ? null : _tiWaveHeadHost.Child as Panel; } }
        public bool TiWaveReportOpen { get { return _tiWavePanel != null && _tiWavePanel.Visibility == Visibility.Visible; } }
        #endregion
    }
}
