/*
 * Builds two parts of the chart view: a sortable report of the wave trades, and the settings card
 * and on/off state of the horizontal volume profile. The report is rebuilt from scratch on each
 * call to FillTiWaveReport, and its header buttons change the sort state and call it again. The
 * profile's settings live in _vhSettings, which is null while the profile is off. Edits write into
 * that object and push it to the canvas through ApplyVolumeHorizontal or SetVolumeHorizontal, and
 * StateChanged is raised so the layout can be saved. When the canvas changes the profile itself,
 * the VolumeHorizontalChanged handler copies the canvas's settings back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.ChartV2.Indicators;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View : UserControl, IDisposable
    {
        /// <summary>
        /// Rebuilds the whole report in order: sync the direction selector, sort, rebuild the
        /// header, rebuild the rows, then write the total. It returns at once while the rows panel
        /// is null, so it is a no-op until the report has been built.
        /// </summary>
        private void FillTiWaveReport()
        {
            if (_tiWaveRows == null) return;
            var side = _canvas.TiWaveSideShown;
            // The flag is true only while the selector is being set to match the side the canvas
            // shows, and false again right after.
            _tiWaveSyncing = true;
            _tiWaveDirection.SelectedItem = side == TiWaveSide.Long ? "Long" : "Short";
            _tiWaveSyncing = false;

            var list = _canvas.TiWaveTradesOf(side).ToList();
            // Gives the sort key for column _tiWaveSort, with columns in the same order as the
            // header names. Open trades get extreme keys where their cell is blank: int.MaxValue
            // or double.MaxValue puts them after closed trades in ascending exit date or exit
            // price. double.MinValue puts them first under closed profit, and puts closed trades
            // first under open profit.
            IComparable Key(TiWaveTrade t)
            {
                switch (_tiWaveSort)
                {
                    case 1: return t.EntryIndex;
                    case 2: return t.EntryPrice;
                    case 3: return t.IsOpen ? int.MaxValue : t.ExitIndex;
                    case 4: return t.IsOpen ? (IComparable)double.MaxValue : t.ExitPrice;
                    case 5: return t.IsOpen ? (IComparable)double.MinValue : t.Profit;
                    case 6: return t.IsOpen ? t.Profit : (IComparable)double.MinValue;
                    default: return t.Side.ToString();
                }
            }
            // Only columns 0 to 6 sort, and column 0 uses the default branch, the side's text. Any
            // other value keeps the order the canvas returned. OrderBy is stable, so tied keys
            // also keep that order.
            if (_tiWaveSort >= 0 && _tiWaveSort <= 6)
                list = (_tiWaveDescending ? list.OrderByDescending(Key) : list.OrderBy(Key)).ToList();

            // Rows are cleared here, but the header is not: it lives in a separate host and is
            // replaced whole below.
            _tiWaveRows.Children.Clear();

            // the header makes the columns sortable
            string[] names = { "Side", "Entry Date", "Entry Price", "Exit Date", "Exit Price", "Closed Profit", "Open Profit" };
            // The header is built with the same column grid as every row, so each button lines up
            // over its cells.
            var head = TiWaveRow();
            _tiWaveHeadHost.Child = head;
            for (int c = 0; c < names.Length; c++)
            {
                // Copies the loop variable so each click handler captures its own column index
                // rather than the shared counter.
                int col = c;
                var b = new Button
                {
                    Content = names[c] + (_tiWaveSort == c ? (_tiWaveDescending ? " ▼" : " ▲") : ""),
                    Style = (Style)FindResource("Mc.RowButton"),
                    Padding = new Thickness(4),
                    HorizontalContentAlignment = c == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    FontWeight = FontWeights.SemiBold
                };
                FollowFont(b, 11);
                // Clicking the sorted column flips the direction; clicking another column sorts it
                // ascending. For example, with Entry Price ascending, a click on it gives
                // descending, and a click on Exit Date then gives column 3 ascending. Each click
                // rebuilds the report.
                b.Click += delegate
                {
                    if (_tiWaveSort == col) _tiWaveDescending = !_tiWaveDescending;
                    else { _tiWaveSort = col; _tiWaveDescending = false; }
                    FillTiWaveReport();
                };
                Grid.SetColumn(b, c);
                head.Children.Add(b);
            }

            foreach (var t in list)
            {
                var row = TiWaveRow();
                // Seven cells in header order. An open trade leaves the exit date, exit price and
                // closed profit blank and shows its profit under Open Profit. A closed trade shows
                // it under Closed Profit.
                var cells = new[]
                {
                    t.Side.ToString(), TiWaveDate(t.EntryIndex), TiWavePrice(t.EntryPrice),
                    t.IsOpen ? "" : TiWaveDate(t.ExitIndex), t.IsOpen ? "" : TiWavePrice(t.ExitPrice),
                    t.IsOpen ? "" : TiWavePercent(t.Profit), t.IsOpen ? TiWavePercent(t.Profit) : "",
                };
                for (int c = 0; c < cells.Length; c++)
                {
                    var cell = new TextBlock
                    {
                        Text = cells[c],
                        Padding = new Thickness(4, 5, 4, 5),
                        HorizontalAlignment = c == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    };
                    cell.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font12");
                    // Only the two profit columns with text are colored, and a profit of exactly
                    // zero counts as a gain. Other cells take the TextBrush resource by reference,
                    // so a theme change recolors them.
                    if (c >= 5 && cells[c].Length > 0)
                        cell.Foreground = t.Profit >= 0 ? TiWaveGain : TiWaveLoss;
                    else
                        cell.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                    Grid.SetColumn(cell, c);
                    row.Children.Add(cell);
                }
                _tiWaveRows.Children.Add(row);
            }
            // With no trades, a note says the wave has not turned the side's color: blue for long,
            // orange for short.
            if (list.Count == 0)
                _tiWaveRows.Children.Add(new TextBlock
                {
                    Text = "No trades yet: the wave has not turned "
                        + (side == TiWaveSide.Long ? "blue" : "orange") + " on the candles loaded.",
                    Margin = new Thickness(4, 12, 4, 0),
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                });

            // The total is taken over the same list shown, so sorting does not change it. The
            // count label reads "1 Trade" in the singular and "Trades" otherwise, including zero.
            double total = TiWaveMath.Total(list);
            _tiWaveTotal.Inlines.Clear();
            _tiWaveTotal.Inlines.Add(new Run((list.Count) + (list.Count == 1 ? " Trade, " : " Trades, ") + "Total Profit: "));
            _tiWaveTotal.Inlines.Add(new Run(TiWavePercent(total))
            {
                Foreground = total >= 0 ? TiWaveGain : TiWaveLoss,
            });
            _tiWaveTotal.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font12");
        }

        /// <summary>
        /// Seven star columns whose weights sum to 8.0, so the side column gets 0.9/8, about 11% of
        /// the width, and Closed Profit the most at 1.3/8.
        /// </summary>
        private static Grid TiWaveRow()
        {
            var grid = new Grid();
            foreach (double w in new[] { 0.9, 1.1, 1.2, 1.1, 1.2, 1.3, 1.2 })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
            return grid;
        }

        /// <summary>
        /// The profile counts as on exactly when settings are held.
        /// </summary>
        public bool VolumeHorizontalOn => _vhSettings != null;

        /// <summary>Current settings (null when off).</summary>
        public VolumeHorizontalSettings VolumeHorizontalNow => _vhSettings?.Clone();

        /// <summary>The layout (empty when off), with the ranges that
        /// follow the newest candle or come from a preset fixed where they are now.</summary>
        public string VolumeHorizontalJson
        {
            // Ranges that follow the newest candle or come from a preset are passed through
            // VolumeHorizontalMath.Resolve with the loaded bars and the axis calendar, or null
            // without an axis. This fixes them where they are now in the JSON. The work is done on
            // the Clone, not on _vhSettings itself.
            get
            {
                if (_vhSettings == null) return "";
                var s = _vhSettings.Clone();
                for (int i = 0; i < s.Ranges.Count; i++)
                    if (s.Ranges[i].ToNow || s.Ranges[i].Preset != VolumePreset.None)
                        s.Ranges[i] = VolumeHorizontalMath.Resolve(s.Ranges[i], _bars, _axis == null ? null : _axis.Calendar);
                return s.ToJson();
            }
        }

        /// <summary>The layout for a newly opened chart (empty when off).</summary>
        public string VolumeHorizontalDefaultJson => _vhSettings?.ToJsonForNextWindow() ?? "";

        /// <summary>
        /// The handler is attached before any saved layout is applied. While the profile is off, it
        /// ignores canvas changes. Otherwise it adopts the canvas's settings, refreshes the card if
        /// the popup is open and raises StateChanged. A blank saved string leaves the profile off.
        /// </summary>
        private void InitVolumeHorizontal(string saved)
        {
            _canvas.VolumeHorizontalChanged += delegate
            {
                if (_vhSettings == null) return;
                _vhSettings = _canvas.VolumeHorizontal;
                if (IndicatorPopup.IsOpen) FillActive();
                StateChanged?.Invoke();
            };
            if (!string.IsNullOrWhiteSpace(saved))
            {
                _vhSettings = VolumeHorizontalSettings.FromJson(saved);
                _canvas.SetVolumeHorizontal(_vhSettings);
            }
        }

        /// <summary>Turn the chart profile on (settings) or off (null).</summary>
        public void SetVolumeHorizontal(VolumeHorizontalSettings settings)
        {
            // The indicator button is updated on every call. The choice list and active card are
            // rebuilt only when the call flips the profile on or off while the popup is open.
            bool wasOn = _vhSettings != null;
            _vhSettings = settings == null ? null : settings.Clone();
            _canvas.SetVolumeHorizontal(_vhSettings);
            UpdateIndicatorsButton();
            StateChanged?.Invoke();
            if (wasOn != (_vhSettings != null) && IndicatorPopup.IsOpen)
            {
                FillChoices();
                FillActive();
            }
        }

        /// <summary>
        /// Removes only hand-placed stretches (Preset None) and keeps preset ranges. It returns
        /// early when there are none, so the canvas is not re-set for nothing. No StateChanged is
        /// raised here.
        /// </summary>
        private void DropVolumeRanges()
        {
            if (_vhSettings == null) return;
            if (!_vhSettings.Ranges.Any(r => r.Preset == VolumePreset.None)) return;
            _vhSettings.Ranges.RemoveAll(r => r.Preset == VolumePreset.None);
            _canvas.SetVolumeHorizontal(_vhSettings);
        }

        /// <summary>A preset range on the profile: added, or removed when
        /// already on.</summary>
        public void ToggleVolumeHorizontalPreset(VolumePreset preset)
        {
            // Does nothing while the profile is off or for VolumePreset.None, since None marks
            // hand-placed stretches rather than a preset.
            if (_vhSettings == null || preset == VolumePreset.None) return;
            // A preset already present is removed; otherwise it is added at the end.
            int at = _vhSettings.Ranges.FindIndex(r => r.Preset == preset);
            if (at >= 0) _vhSettings.Ranges.RemoveAt(at);
            else
            {
                _vhSettings.Ranges.Add(VolumeRange.Of(preset));
                // At most 20 ranges are kept, dropping the oldest first. For example, 20 ranges
                // plus a new preset makes 21, and the range at index 0 is removed.
                if (_vhSettings.Ranges.Count > 20)
                    _vhSettings.Ranges.RemoveAt(0);
            }
            ApplyVolumeHorizontal(true);
            if (IndicatorPopup.IsOpen) FillActive();
        }

        /// <summary>
        /// A definition counts as plain volume when its display name is "Volume" or its reference
        /// name is "VOLUME", ignoring case. A null definition never does.
        /// </summary>
        private static bool IsPlainVolume(IndicatorDef def) =>
            def != null && (string.Equals(def.DisplayName, "Volume", StringComparison.OrdinalIgnoreCase)
                || string.Equals(def.ReferenceName, "VOLUME", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// An empty query matches. Otherwise the query must be part of "volume (horizontal)" or
        /// contain one of the key phrases. The Contains calls compare case-sensitively, so "vol"
        /// matches and "Vol" does not.
        /// </summary>
        private static bool VolumeHorizontalMatches(string q)
        {
            if (q.Length == 0) return true;
            return "volume (horizontal)".Contains(q) || q.Contains("horizontal") || q.Contains("profile")
                || q.Contains("volume at price");
        }

        /// <summary>
        /// Adds the profile's entry to the choice list. Its label says whether the profile is
        /// already on the chart, and a muted "Volume" sits in the right column.
        /// </summary>
        private void AddVolumeHorizontalChoice()
        {
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(new TextBlock
            {
                // the one on the chart carries the mark
                Text = _vhSettings != null ? "Volume (horizontal) (on the chart)" : "Volume (horizontal)",
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            var col = new TextBlock
            {
                Text = "Volume",
                Foreground = (Brush)FindResource("TextMutedBrush"),
                Margin = new Thickness(10, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            col.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
            Grid.SetColumn(col, 1);
            row.Children.Add(col);

            var choice = new Button
            {
                Content = row,
                Style = (Style)FindResource("Mc.RowButton"),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(2, 1, 2, 1),
                Padding = new Thickness(8, 4, 8, 4),
                ToolTip = "The volume traded at each price over a stretch of time you place with two clicks (or the candles on screen): bars from the side of the stretch, the point of control and the value area",
            };
            AutomationProperties.SetAutomationId(choice, "VolumeHorizontalChoice");
            FollowFont(choice, 11);
            choice.Click += delegate
            {
                // A click while off turns the profile on with default settings. While on, it only
                // rebuilds the active cards.
                if (_vhSettings == null) SetVolumeHorizontal(VolumeHorizontalSettings.Defaults());
                else FillActive();   // already on: its settings, right here
            };
            IndicatorChoices.Children.Add(choice);
        }

        /// <summary>The profile's settings (has its own ✕: it is not one
        /// of the colored lines).</summary>
        private UIElement BuildVolumeHorizontalCard()
        {
            var stack = new StackPanel();
            var head = new DockPanel { LastChildFill = true };
            var remove = new Button
            {
                Content = "✕",
                Style = (Style)FindResource("Mc.RowButton"),
                Padding = new Thickness(8, 1, 8, 1),
                Focusable = false,
                ToolTip = "Remove from the chart",
            };
            AutomationProperties.SetAutomationId(remove, "VolumeHorizontalRemove");
            FollowFont(remove, 11);
            DockPanel.SetDock(remove, Dock.Right);
            // The ✕ turns the whole profile off through the same path as any caller, so the button
            // and lists update too.
            remove.Click += delegate { SetVolumeHorizontal(null); };
            head.Children.Add(remove);
            head.Children.Add(new TextBlock
            {
                Text = "Volume (horizontal)",
                FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            });
            stack.Children.Add(head);

            // The intro text depends on how many stretches are placed: with none, the profile
            // covers the candles on screen.
            int n = _vhSettings.Ranges.Count;
            var intro = new TextBlock
            {
                Text = n == 0
                    ? "The candles on screen. Place a stretch of time to fix it: two clicks on the chart (Esc cancels), and an end can be dragged afterwards; or pick one of the ranges below. A stretch that ends on the newest candle follows it."
                    : n + (n == 1 ? " stretch of time; drag its ends to change it." : " stretches of time; drag their ends to change them.")
                        + " One that ends on the newest candle follows it as new candles come.",
                Foreground = (Brush)FindResource("TextMutedBrush"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0),
            };
            intro.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
            stack.Children.Add(intro);

            var actions = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };
            var place = new Button
            {
                Content = "Place a stretch",
                Style = (Style)FindResource("Mc.RowButton"),
                Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 8, 4),
                ToolTip = "Click where the stretch starts and where it ends",
            };
            AutomationProperties.SetAutomationId(place, "VolumeHorizontalPlace");
            FollowFont(place, 11);
            place.Click += delegate
            {
                // The popup is closed before the canvas starts waiting for the two clicks, so the
                // clicks can land on the chart.
                IndicatorPopup.IsOpen = false;
                _canvas.BeginVolumeRange();
            };
            actions.Children.Add(place);
            var clear = new Button
            {
                Content = "Back to the candles on screen",
                Style = (Style)FindResource("Mc.RowButton"),
                Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 8, 4),
                IsEnabled = n > 0,
                ToolTip = "Remove the stretches placed on this symbol",
            };
            AutomationProperties.SetAutomationId(clear, "VolumeHorizontalClear");
            FollowFont(clear, 11);
            // Clears every range, presets included, and is disabled when there are none.
            // FillActive then rebuilds this card, so the count, this button and the preset boxes
            // show the new state.
            clear.Click += delegate
            {
                _vhSettings.Ranges.Clear();
                ApplyVolumeHorizontal(true);
                FillActive();
            };
            actions.Children.Add(clear);
            stack.Children.Add(actions);

            var presets = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
            var overLabel = new TextBlock
            {
                Text = "Over", VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 2), Foreground = (Brush)FindResource("TextMutedBrush"),
            };
            overLabel.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
            presets.Children.Add(overLabel);
            // Each box is checked when its preset is among the ranges at the time the card is
            // built.
            presets.Children.Add(VhPresetBox(VolumePreset.SinceTheOpen, "Since the open", "VolumeHorizontalOpen",
                "From the first candle at or after the regular session's open (9:30) on the newest day to the newest candle: a profile that grows as candles come"));
            presets.Children.Add(VhPresetBox(VolumePreset.ThisSession, "This session", "VolumeHorizontalSession",
                "From the first candle of the newest day (the pre-market too when the chart shows it) to the newest candle"));
            presets.Children.Add(VhPresetBox(VolumePreset.LastFiveDays, "Last 5 days", "VolumeHorizontalFiveDays",
                "The newest five trading days to the newest candle (fewer when fewer are loaded)"));
            stack.Children.Add(presets);

            var numbers = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            // Each number box clamps its input to the given range: Rows 2 to 200, Value area 10 to
            // 100, Width 5 to 100.
            numbers.Children.Add(VhNumberBox("Rows", _vhSettings.Rows, 2, 200, "Rows the prices are cut into", v => _vhSettings.Rows = v));
            numbers.Children.Add(VhNumberBox("Value area %", _vhSettings.ValueAreaPercent, 10, 100,
                "The share of the volume the value area holds", v => _vhSettings.ValueAreaPercent = v));
            numbers.Children.Add(VhNumberBox("Width %", _vhSettings.WidthPercent, 5, 100, "How wide the longest bar is, as a share of the stretch's width", v => _vhSettings.WidthPercent = v));
            stack.Children.Add(numbers);

            var shows = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            shows.Children.Add(VhCheck("Up and down volume", _vhSettings.UpDown, "Each bar shows the volume of the candles that closed at or above their open and, beside it, of the others; off: one total", v => _vhSettings.UpDown = v));
            shows.Children.Add(VhCheck("From the left", _vhSettings.PlaceLeft, "The bars grow from the left edge of the stretch; off: from the right edge", v => _vhSettings.PlaceLeft = v));
            shows.Children.Add(VhCheck("Point of control", _vhSettings.ShowPoc, "A line at the busiest price", v => _vhSettings.ShowPoc = v));
            shows.Children.Add(VhCheck("Value area lines", _vhSettings.ShowValueAreaLines, "Lines at the top and bottom of the value area", v => _vhSettings.ShowValueAreaLines = v));
            var total = VhCheck("Total volume", _vhSettings.ShowTotal, "A label above each profile with the volume traded over its stretch", v => _vhSettings.ShowTotal = v);
            AutomationProperties.SetAutomationId(total, "VolumeHorizontalTotal");
            shows.Children.Add(total);
            stack.Children.Add(shows);

            var colors = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            colors.Children.Add(VhSwatch(_vhSettings.UpColor, "Up volume", c => _vhSettings.UpColor = c));
            colors.Children.Add(VhSwatch(_vhSettings.DownColor, "Down volume", c => _vhSettings.DownColor = c));
            colors.Children.Add(VhSwatch(_vhSettings.TotalColor, "Total volume (when up and down are off)", c => _vhSettings.TotalColor = c));
            colors.Children.Add(VhSwatch(_vhSettings.PocColor, "Point of control and value area lines", c => _vhSettings.PocColor = c));
            var opacity = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 0, 0, 4) };
            var opLabel = new TextBlock
            {
                Text = "Opacity", VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0), Foreground = (Brush)FindResource("TextMutedBrush"),
            };
            opLabel.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
            // The slider runs from 10 to 100, starting at the current opacity.
            var slider = new Slider
            {
                Minimum = 10, Maximum = 100, Value = _vhSettings.Opacity, Width = 90,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "How solid the bars of the value area are (the others are half as solid)",
            };
            // The value is rounded to a whole percent and skipped when unchanged, so slider moves
            // within one step do not re-send the settings.
            slider.ValueChanged += delegate
            {
                int v = (int)Math.Round(slider.Value);
                if (v == _vhSettings.Opacity) return;
                _vhSettings.Opacity = v;
                ApplyVolumeHorizontal(true);
            };
            opacity.Children.Add(opLabel);
            opacity.Children.Add(slider);
            colors.Children.Add(opacity);
            stack.Children.Add(colors);

            return new Border
            {
                BorderBrush = (Brush)FindResource("LineBrush"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 6), Child = stack,
            };
        }

        /// <summary>
        /// Pushes the current settings, or null, to the canvas. announce decides whether
        /// StateChanged is raised; every caller in this code passes true.
        /// </summary>
        private void ApplyVolumeHorizontal(bool announce)
        {
            _canvas.SetVolumeHorizontal(_vhSettings);
            if (announce) StateChanged?.Invoke();
        }

        /// <summary>
        /// Builds a label and a small text box whose edit is committed on Return or when focus
        /// leaves. value acts as the last committed number, captured by the commit delegate.
        /// </summary>
        private UIElement VhNumberBox(string name, int value, int min, int max, string tip, Action<int> set)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 4) };
            var label = new TextBlock
            {
                Text = name, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0), Foreground = (Brush)FindResource("TextMutedBrush"),
            };
            label.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
            var box = new TextBox { Style = (Style)FindResource("Mc.SmallInput"), Width = 48, Text = value.ToString(CultureInfo.InvariantCulture), ToolTip = tip + ", " + min + " to " + max };
            Action commit = delegate
            {
                int v;
                // Text that does not parse as an invariant-culture integer falls back to the last
                // committed value. The result is clamped and written back to the box. For example,
                // with 2 to 200, "500" becomes 200 and "abc" reverts.
                if (!int.TryParse(box.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) v = value;
                v = Math.Max(min, Math.Min(max, v));
                box.Text = v.ToString(CultureInfo.InvariantCulture);
                // A result equal to the last committed value stops here, so a focus loss without
                // an edit sends nothing.
                if (v == value) return;
                value = v;
                set(v);
                ApplyVolumeHorizontal(true);
            };
            // Return is marked handled after committing, so the key goes no further.
            box.KeyDown += delegate (object s, KeyEventArgs e) { if (e.Key == Key.Return) { commit(); e.Handled = true; } };
            box.LostKeyboardFocus += delegate { commit(); };
            row.Children.Add(label);
            row.Children.Add(box);
            return row;
        }

        /// <summary>
        /// A click goes through ToggleVolumeHorizontalPreset, which adds or removes the preset,
        /// pushes the settings and rebuilds the card while the popup is open.
        /// </summary>
        private UIElement VhPresetBox(VolumePreset preset, string text, string id, string tip)
        {
            var box = new CheckBox
            {
                Style = (Style)FindResource("Mc.Check"), Content = text,
                IsChecked = _vhSettings.Ranges.Any(r => r.Preset == preset),
                Margin = new Thickness(0, 0, 12, 2), ToolTip = tip,
            };
            AutomationProperties.SetAutomationId(box, id);
            box.SetResourceReference(Control.FontSizeProperty, "Cv.Font11");
            box.Click += delegate { ToggleVolumeHorizontalPreset(preset); };
            return box;
        }

        private UIElement VhCheck(string text, bool value, string tip, Action<bool> set)
        {
            var box = new CheckBox
            {
                Style = (Style)FindResource("Mc.Check"), Content = text, IsChecked = value,
                Margin = new Thickness(0, 0, 12, 2), ToolTip = tip,
            };
            box.SetResourceReference(Control.FontSizeProperty, "Cv.Font11");
            // A null IsChecked counts as off.
            box.Click += delegate { set(box.IsChecked == true); ApplyVolumeHorizontal(true); };
            return box;
        }

        /// <summary>
        /// The swatch's Background is set once from the hex, with gray when the text cannot be
        /// parsed. A new color is shown by rebuilding the card, so the new swatch captures the new
        /// hex.
        /// </summary>
        private Button VhSwatch(string hex, string tip, Action<string> set)
        {
            var swatch = new Button
            {
                Style = (Style)FindResource("Cv.Swatch"),
                Background = new SolidColorBrush(CandleStyle.Parse(hex, Colors.Gray)),
                ToolTip = tip, Margin = new Thickness(0, 0, 8, 4), Width = 30,
            };
            swatch.Click += delegate
            {
                System.Drawing.Color current;
                // Text the parser rejects opens the picker on white.
                try { current = System.Drawing.ColorTranslator.FromHtml(hex); }
                catch (Exception) { current = System.Drawing.Color.White; }
                // A cancelled pick leaves the settings untouched.
                if (!PickColor(IndicatorPopup, ref current)) return;
                set(CandleStyle.ToHex(Color.FromRgb(current.R, current.G, current.B)));
                ApplyVolumeHorizontal(true);
                FillActive();
            };
            return swatch;
        }

        /// <summary>
        /// Returns the hidden accounts and records the current hidden signature in _hiddenSignature
        /// alongside them.
        /// </summary>
        private IList<string> HiddenAccountsNow()
        {
            var now = ChartV2Environment.HiddenAccounts();
            _hiddenSignature = ChartV2Environment.HiddenSignature();
            return now;
        }

        /// <summary>The panel that holds the live position's banner.</summary>
        public Panel PositionBannerPanel => _bannerPanel;
        public TradeDisplay TradeDisplayNow => _tradeDisplay;
        public bool ShowPositions => _tradeState.Positions;
    }
}
