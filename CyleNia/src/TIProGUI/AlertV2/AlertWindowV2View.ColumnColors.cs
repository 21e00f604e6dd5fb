/*
 * Builds the column-coloring page of the alert window: a header bar with bulk actions, then a
 * two-column grid of tiles, one per number column, each with a gradient bar, dots for the values
 * now shown and a few sample value boxes. Every gesture (tapping a tile, the ✕, "Color it for me",
 * Clear, the whole-row checkbox, choosing a mode, editing threshold boxes) writes ColumnColoring
 * entries into _draft.Columns, keyed by the column's InternalCode, and most then call
 * BuildColumnRows to redraw. A null _draft makes every handler return without work.
 * _buildingColors stops handlers from acting while controls are being rebuilt, and _valueEditors
 * maps a column code to its threshold editor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using ColumnInfo = CyleNia.ZenbeLio.ColumnInfo;

namespace CyleNia.TIProGUI.AlertV2
{
    public partial class AlertWindowV2View : UserControl
    {
        /// <summary>
        /// Notifications the view exposes to its host; each stays null until a handler subscribes.
        /// </summary>
        public event Action<string> ActionRequested;
        public event Action<AlertRowV2, bool> RowActivated;
        public event Action<AlertHistoryRange> HistoryRangeChosen;
        public event Action<AlertSortSpec> SortSpecChosen;
        public event Action<int?> NoRepeatChosen;
        public event Action BackToLiveRequested;
        public event Action LoadMoreRequested;
        public event Action<IList<string>> ColumnOrderChanged;

        /// <summary>
        /// Rebuilds one column's threshold editor from the draft: a "Values" caption followed by
        /// one TextBox per editable value. It does nothing when there is no draft or no editor
        /// registered for the code. The panel is hidden when the coloring has no editable values,
        /// including when the column is not colored at all.
        /// </summary>
        private void RefreshValueEditor(string code)
        {
            if (_draft == null || !_valueEditors.TryGetValue(code, out var editor)) return;
            editor.Panel.Children.Clear();   // also detaches every TextBox, so a later selection can't steal one
            editor.Problem.Visibility = Visibility.Collapsed;
            // When the column is absent, coloring stays null, so values below is null and the
            // panel collapses.
            _draft.Columns.TryGetValue(code, out var coloring);
            var values = coloring?.EditableValues;
            if (values == null) { editor.Panel.Visibility = Visibility.Collapsed; return; }
            editor.Panel.Visibility = Visibility.Visible;
            var caption = new TextBlock
            {
                Text = "Values",
                Style = (Style)FindResource("Mc.Muted"),
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            };
            editor.Panel.Children.Add(caption);
            // names[i] is read for each value, so the label list for this mode must be at least as
            // long as EditableValues.
            var names = ColumnColoring.ValueLabels(coloring.Mode);
            for (var i = 0; i < values.Length; i++)
            {
                var box = new TextBox
                {
                    Style = (Style)FindResource("Mc.SmallInput"),
                    Width = 74,
                    Margin = new Thickness(0, 0, 5, 0),
                    Text = values[i].ToString("0.####", CultureInfo.CurrentCulture),
                    ToolTip = names[i],
                };
                // Leaving the box or pressing Enter commits. Enter is marked handled so the key
                // goes no further.
                box.LostFocus += (s, e) => CommitValues(code);
                box.KeyDown += (_, e) => { if (e.Key == Key.Return) { CommitValues(code); e.Handled = true; } };
                editor.Panel.Children.Add(box);
            }
        }


        /// <summary>
        /// Parses every box of the column's editor, in panel order, and stores the result as the
        /// column's coloring if it changed and is accepted. A non-number or a rejected sequence
        /// goes to RejectValues, which restores the last good values. The _buildingColors guard
        /// keeps LostFocus events raised during a rebuild from committing half-built boxes.
        /// </summary>
        private void CommitValues(string code)
        {
            if (_draft == null || _buildingColors || !_valueEditors.TryGetValue(code, out var editor)) return;
            if (!_draft.Columns.TryGetValue(code, out var coloring) || coloring.EditableValues == null) return;
            // OfType skips the caption TextBlock, so box i lines up with EditableValues[i].
            var boxes = editor.Panel.Children.OfType<TextBox>().ToList();
            var parsed = new double[boxes.Count];
            for (var i = 0; i < boxes.Count; i++)
                if (!double.TryParse(boxes[i].Text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out parsed[i]))
                { RejectValues(editor, "Enter numbers only.", coloring); return; }
            var original = coloring.EditableValues;
            // An exact match means the box lost focus without a real edit, so the coloring is not
            // rebuilt; only a stale problem message is cleared.
            if (parsed.SequenceEqual(original)) { editor.Problem.Visibility = Visibility.Collapsed; return; }
            var updated = coloring.WithValues(parsed);
            // A null from WithValues is treated as values that do not rise from left to right.
            if (updated == null) { RejectValues(editor, "The numbers must rise from left to right.", coloring); return; }
            // Only this entry is replaced and only this column's strip is repainted. The boxes
            // keep the text the user typed.
            _draft.Columns[code] = updated;
            editor.Strip.Background = StripBrush(updated);
            editor.Strip.ToolTip = updated.Describe();
            editor.Problem.Visibility = Visibility.Collapsed;
        }

        /// Puts the boxes back to the last valid setting and says why. A problem message is never empty.
        private void RejectValues(ValueEditor editor, string reason, ColumnColoring keep)
        {
            var values = keep.EditableValues;
            var boxes = editor.Panel.Children.OfType<TextBox>().ToList();
            // Bounded by both lengths, so a count mismatch between boxes and values cannot index
            // out of range.
            for (var i = 0; i < boxes.Count && i < values.Length; i++)
                boxes[i].Text = values[i].ToString("0.####", CultureInfo.CurrentCulture);
            editor.Problem.Text = reason;
            editor.Problem.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Sets one column's coloring mode. None removes the entry. Custom asks
        /// CustomGradientRequested for a gradient, seeded with the existing custom one or a
        /// gradient built from the current coloring. Any other mode tries a rule suggestion, then a
        /// fit to the sampled values, then fixed defaults. It then repaints the strip when one is
        /// given and refreshes the threshold editor.
        /// </summary>
        private void ChooseColumnMode(ColumnInfo column, ColumnColorMode mode, Border strip)
        {
            if (_draft == null || column == null) return;
            var code = column.InternalCode;
            if (mode == ColumnColorMode.None)
            {
                _draft.Columns.Remove(code);
                // The whole-row column must name a colored column, so removing the coloring also
                // drops that link.
                if (_draft.WholeRowColumn == code) _draft.WholeRowColumn = null;
                strip.Background = Brushes.Transparent;
                strip.ToolTip = null;
                RefreshValueEditor(code);
                return;
            }
            if (mode == ColumnColorMode.Custom)
            {
                _draft.Columns.TryGetValue(code, out var existing);
                // With no subscriber the call yields null, and the branch below leaves the column
                // as it was.
                var picked = CustomGradientRequested?.Invoke(column,
                    existing != null && existing.Mode == ColumnColorMode.Custom
                        ? existing.Custom
                        : ColoringRules.Build(existing, PlainColor(), ThemePalette.IsLight));
                // The modal picker can take long enough for the draft to be thrown away under it; writing
                // the colors into a window the user already left would resurrect a dead window.
                if (_draft == null) return;
                // A cancelled or empty pick changes nothing in the draft; the page is just
                // rebuilt.
                if (picked == null || picked.Empty()) { BuildColumnRows(); return; }
                _draft.Columns[code] = ColumnColoring.FromGradient(picked);
            }
            else
            {
                // The chain stops at the first non-null result. For example, Heat with no
                // suggestion and too few samples falls to Heat(0, 50, 100), and RedGreen falls to
                // -1, 0, 1 centred on zero.
                var built = ColoringRules.Suggest(column, mode)
                    ?? ColoringRules.FromSamples(mode, SampleValues(column))
                    ?? (mode == ColumnColorMode.Blue ? ColumnColoring.Blue(ColoringRules.DefaultBlueThresholds)
                        : mode == ColumnColorMode.Heat ? ColumnColoring.Heat(0, 50, 100)
                        : ColumnColoring.RedGreen(-1, 0, 1));
                _draft.Columns[code] = built;
            }
            // A null strip, as passed from a tile tap, skips the repaint. The caller rebuilds the
            // page instead.
            if (strip != null && _draft.Columns.TryGetValue(code, out var after))
                { strip.Background = StripBrush(after); strip.ToolTip = after.Describe(); }   // repaint this column's strip only
            RefreshValueEditor(code);
        }



        /// <summary>
        /// Overwrites an existing coloring wherever a suggestion exists and keeps it wherever none
        /// does. This differs from ColorItForMe, which never touches a column that is already
        /// colored.
        /// </summary>
        private void SmartColors_Click(object sender, RoutedEventArgs e)
        {
            if (_draft == null) return;
            foreach (var column in ColorableColumns())
            {
                var suggested = ColoringRules.Suggest(column);
                if (suggested != null)
                    _draft.Columns[column.InternalCode] = suggested;
            }
            BuildColumnRows();
        }
        /// <summary>
        /// Removes every coloring and the whole-row choice together, so no whole-row link is left
        /// pointing at a removed column.
        /// </summary>
        private void ClearColors_Click(object sender, RoutedEventArgs e)
        {
            if (_draft == null) return;
            _draft.Columns.Clear();
            _draft.WholeRowColumn = null;
            BuildColumnRows();
        }

        /// <summary>
        /// Rebuilds the whole tile page from the draft. Position-in-range columns are hidden unless
        /// the draft shows positions as plain numbers, or there is no draft. The Clear button
        /// appears only when something is colored, and a message replaces the grid when no column
        /// qualifies.
        /// </summary>
        private void BuildColumnTiles()
        {
            colorColumnList.Children.Clear();
            // Editors from the previous build belong to discarded controls, so they are dropped
            // here.
            _valueEditors.Clear();
            colorColumnsHeader.Visibility = Visibility.Collapsed;   // the tiles are the page now
            colorColumnsBlurb.Visibility = Visibility.Collapsed;
            pirBlurb.Visibility = Visibility.Collapsed;
            var columns = ColorableColumns()
                .Where(c => _draft == null || _draft.PositionStyle == PositionRangeStyle.NumbersOnly || !PositionInRange.Is(c))
                .ToList();

            var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(actions, Dock.Right);
            if (_draft != null && _draft.Columns.Count > 0)
            {
                var clearAll = new Button
                {
                    Content = "Clear",
                    Style = (Style)FindResource("Mc.Button"),
                    Padding = new Thickness(14, 5, 14, 5),
                    Margin = new Thickness(0, 0, 8, 0),
                };
                clearAll.Click += ClearColors_Click;
                actions.Children.Add(clearAll);
            }
            var auto = new Button
            {
                Content = "✦  Color it for me",
                Style = (Style)FindResource("Mc.PrimaryButton"),
                Padding = new Thickness(16, 6, 16, 6),
                FontWeight = FontWeights.SemiBold,
                ToolTip = "Colors the columns where color says something, set from the stocks in this window now",
            };
            // The lambda captures the filtered list, so auto-coloring only touches columns that
            // have a tile.
            auto.Click += (s, e) => ColorItForMe(columns);
            actions.Children.Add(auto);
            bar.Children.Add(actions);
            var copy = new StackPanel();
            copy.Children.Add(new TextBlock { Text = "Color the numbers", FontSize = 17, FontWeight = FontWeights.SemiBold,
                Foreground = Token("TextBrush") });
            copy.Children.Add(new TextBlock
            {
                Text = "See the leaders without reading a number. Tap a column to set its colors.",
                FontSize = 11.5, Foreground = Token("TextMutedBrush"), Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
            bar.Children.Add(copy);
            colorColumnList.Children.Add(bar);

            if (columns.Count == 0)
            {
                colorColumnList.Children.Add(new TextBlock
                {
                    Text = "This window has no number columns to color.",
                    Style = (Style)FindResource("Mc.Muted"),
                });
                return;
            }
            // Two tiles per row. The UniformGrid gives each cell the same width and height.
            var tiles = new UniformGrid { Columns = 2 };
            foreach (var column in columns)
                tiles.Children.Add(ColumnTile(column));
            colorColumnList.Children.Add(tiles);
        }


        /// <summary>Gives the number columns a coloring where color says something, set from the stocks in
        /// this window now. Columns already colored are left alone; the result is edited, not locked in.</summary>
        private void ColorItForMe(IList<ColumnInfo> columns)
        {
            // A column is treated as signed when its description and units say so, or when its
            // samples hold both negative and positive values. For example, samples -2 and 3 count
            // as signed and get a RedGreen fit when no rule applies. An unsigned column with no
            // suggestion stays uncolored.
            if (_draft == null) return;
            foreach (var column in columns)
            {
                if (_draft.Columns.ContainsKey(column.InternalCode)) continue;
                var values = SampleValues(column).ToList();
                var signed = GradientModel.IsSigned(column.Description, column.Units)
                    || (values.Any(v => v < 0) && values.Any(v => v > 0));
                var suggested = ColoringRules.Suggest(column)
                    ?? (signed ? ColoringRules.FromSamples(ColumnColorMode.RedGreen, values) : null);
                if (suggested != null) _draft.Columns[column.InternalCode] = suggested;
            }
            BuildColumnRows();
        }

        /// <summary>
        /// A null coloring reads as "Off", and Heat is shown to the user as "Amber".
        /// </summary>
        private static string ModeName(ColumnColoring coloring)
        {
            switch (coloring?.Mode ?? ColumnColorMode.None)
            {
                case ColumnColorMode.Heat: return "Amber";
                case ColumnColorMode.Blue: return "Blue";
                case ColumnColorMode.RedGreen: return "Red ↔ Green";
                case ColumnColorMode.Custom: return "Custom";
                default: return "Off";
            }
        }

        /// <summary>
        /// Builds one column's tile: a header with the mode name and a ✕ when colored, the gradient
        /// bar, the whole-row checkbox, and up to four sample boxes painted in the cell colors.
        /// Tapping the tile surface opens the custom color picker for that column.
        /// </summary>
        private UIElement ColumnTile(ColumnInfo column)
        {
            ColumnColoring coloring = null;
            _draft?.Columns.TryGetValue(column.InternalCode, out coloring);
            var gradient = ColoringRules.Build(coloring, PlainColor(), ThemePalette.IsLight);
            var colored = gradient != null && !gradient.Empty();
            // The numbers the window now shows, each with its symbol; rows without a real number are left out.
            var samples = _rows.Where(r => r.Source != null)
                .Select(r => (symbol: CommonAlertFields.GetSymbol(r.Source, ""),
                    value: ServerFormats.TryParse(r.Source.GetAsString(column.WireName, ""), out double sampled) ? sampled : double.NaN))
                .Where(s => !double.IsNaN(s.value) && !double.IsInfinity(s.value)).ToList();

            var tile = new Border
            {
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 11, 14, 12),
                Margin = new Thickness(0, 0, 10, 10),
                Cursor = Cursors.Hand,
                Background = Token(colored ? "ChromeBrush" : "InsetBrush"),
                BorderBrush = Token("LineBrush"),
                BorderThickness = new Thickness(1),
                ToolTip = colored ? "Tap to change these colors" : "Tap to color this column",
            };
            // WPF has no :hover; Button's template does the same thing with a trigger.
            tile.MouseEnter += (s, e) => tile.BorderBrush = Token("AccentBrush");
            tile.MouseLeave += (s, e) => tile.BorderBrush = Token("LineBrush");

            var stack = new StackPanel();
            var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(right, Dock.Right);
            right.Children.Add(new TextBlock
            {
                Text = ModeName(coloring),
                FontSize = 11,
                Foreground = Token(colored ? "AccentBrush" : "TextDimBrush"),
                VerticalAlignment = VerticalAlignment.Center,
            });
            if (colored)
            {
                var clear = new Button
                {
                    Content = "✕",
                    FontSize = 10,
                    Padding = new Thickness(5, 0, 5, 0),
                    Margin = new Thickness(8, 0, 0, 0),
                    Background = Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Foreground = Token("TextMutedBrush"),
                    Cursor = Cursors.Hand,
                    ToolTip = "Turn the colors off",
                    Focusable = false,
                };
                // Removes this column's coloring and any whole-row link to it, then redraws.
                clear.Click += (_, e) =>
                {
                    _draft.Columns.Remove(column.InternalCode);
                    if (_draft.WholeRowColumn == column.InternalCode) _draft.WholeRowColumn = null;
                    BuildColumnRows();
                    e.Handled = true;   // keep the tile's own click from immediately re-opening the editor
                };
                right.Children.Add(clear);
            }
            top.Children.Add(right);
            top.Children.Add(new TextBlock
            {
                Text = HeaderText(column, _columns ?? new List<ColumnInfo>()),
                FontSize = GridBaseFontSize,
                FontWeight = FontWeights.SemiBold,
                Foreground = Token("TextBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 8, 0),
            });
            stack.Children.Add(top);
            stack.Children.Add(TileBar(gradient, colored, samples.Select(s => s.value).ToList()));

            // Offered only for a colored column and only when _multi is false.
            if (colored && !_multi)
            {
                var wholeRow = new CheckBox
                {
                    Content = "Color the whole row",
                    Style = (Style)FindResource("Mc.Check"),
                    Margin = new Thickness(0, 8, 0, 0),
                    IsChecked = _draft.WholeRowColumn == column.InternalCode,
                    ToolTip = "Every cell of a row takes the color this column gives it. Only one column can color the rows.",
                };
                wholeRow.Click += (s, e) =>
                {
                    if (_buildingColors || _draft == null) return;
                    // Only one code is stored, so checking here replaces any other whole-row
                    // column, and unchecking clears the setting.
                    _draft.WholeRowColumn = wholeRow.IsChecked == true ? column.InternalCode : null;
                    BuildColumnRows();
                };
                stack.Children.Add(wholeRow);
            }

            if (samples.Count > 0)
            {
                // More than four samples are reduced to the minimum, the one-third and two-thirds
                // ranks, and the maximum. For example, nine samples pick indices 0, 3, 6 and 8.
                // Four or fewer samples show every one.
                var ordered = samples.OrderBy(s => s.value).ToList();
                var picks = ordered.Count > 4
                    ? (IEnumerable<int>)new[] { 0, ordered.Count / 3, 2 * ordered.Count / 3, ordered.Count - 1 }
                    : Enumerable.Range(0, ordered.Count);
                // The boxes carry the same colors the ticker paints, so the page itself is the legend.
                var boxes = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
                foreach (var pick in picks.Distinct())
                {
                    // An uncolored tile paints every box with the plain color and muted ink, so
                    // inkColor is only used when colored.
                    var fill = colored ? gradient.GetColor(ordered[pick].value) : PlainColor();
                    // The number and the icon beside it take the same readable pair the ticker cell uses.
                    var inkColor = colored ? GradientInfo.AltColor(fill) : System.Drawing.Color.Empty;
                    var box = new Border
                    {
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(7, 2, 7, 2),
                        Margin = new Thickness(0, 0, 5, 0),
                        Background = BrushOf(fill),
                    };
                    var text = new StackPanel { Orientation = Orientation.Horizontal };
                    var ink = colored ? BrushOf(inkColor) : Token("TextMutedBrush");
                    text.Children.Add(new TextBlock { Text = ordered[pick].symbol, FontSize = 10.5,
                        FontWeight = FontWeights.Bold, Foreground = ink, Margin = new Thickness(0, 0, 5, 0) });
                    text.Children.Add(new TextBlock { Text = GradientModel.Show(Math.Round(ordered[pick].value, 2)),
                        FontSize = 10.5, Foreground = ink });
                    box.Child = text;
                    boxes.Children.Add(box);
                }
                stack.Children.Add(boxes);
            }

            tile.Child = stack;
            // Tapping a tile edits its coloring. Native controls the click belongs to — the whole-row
            // checkbox, the remove ✕ — keep those gestures; a tap on the tile's own surface opens the
            // coloring dialog at once.
            tile.MouseLeftButtonUp += (_, e) =>
            {
                // CheckBox and Button both derive from ButtonBase, so clicks on the whole-row box
                // or the ✕ are left to those controls.
                if (e.OriginalSource is DependencyObject hit && FindAncestor<ButtonBase>(hit) != null) return;
                if (_buildingColors || _draft == null) return;
                // A null strip skips the in-place repaint. Exceptions are logged and shown as a
                // toast rather than leaving the mouse handler.
                try { ChooseColumnMode(column, ColumnColorMode.Custom, null); }
                catch (Exception x) { TILogger.Error($"Column colors: {x.Message}", x); ShowToast($"Could not open the colors: {x.Message}"); }
                // The draft can be discarded while the modal picker is open, so the page is only
                // rebuilt if it still exists.
                if (_draft != null) BuildColumnRows();
            };
            return tile;
        }

        /// Nearest ancestor of a click that is a button, so tile gestures spare the controls on it.
        private static T FindAncestor<T>(DependencyObject child) where T : DependencyObject
        {
            for (var current = child; current != null;
                 current = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                     ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
                if (current is T match) return match;
            return null;
        }

        /// One 22 px bar per column: the colors the cells pick from, with a dot for each value the
        /// window now shows.
        private UIElement TileBar(GradientInfo gradient, bool on, List<double> values)
        {
            var grid = new Grid { Height = 22 };
            double low, high;
            if (values.Count >= 2) { low = values.Min(); high = values.Max(); }
            else if (on) { low = gradient.Map.Keys.First(); high = gradient.Map.Keys.Last(); }
            else { low = 0; high = 1; }
            if (high <= low) high = low + 1;              // a constant column still gets a usable strip
            // fraction maps a bar position t in 0..1 to a value, and place maps a value back to
            // 0..1; the two are inverses. Linear with low 10 and high 30: t = 0.5 gives 20, and
            // place(25) gives 0.75. Log with 1 to 100: t = 0.5 gives 10.
            var log = GradientModel.WantsLogScale(new[] { low, high });
            Func<double, double> fraction = t => log ? Math.Pow(10, Math.Log10(low) + t * (Math.Log10(high) - Math.Log10(low)))
                                                     : low + t * (high - low);
            Func<double, double> place = v => log ? (Math.Log10(v) - Math.Log10(low)) / (Math.Log10(high) - Math.Log10(low))
                                                  : (v - low) / (high - low);
            var bar = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                BorderBrush = Token("LineBrush"),
            };
            if (on)
            {
                var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
                // 61 stops along the same value axis the cells use: the bar is a continuum, not a sample.
                for (var i = 0; i <= 60; i++)
                    brush.GradientStops.Add(new System.Windows.Media.GradientStop(ToMedia(gradient.GetColor(fraction(i / 60d))), i / 60d));
                // Freezing makes the brush read-only, so WPF need not watch it for changes.
                brush.Freeze();
                bar.Background = brush;
            }
            else
            {
                bar.Background = Token("SurfaceBrush");
                bar.Child = new TextBlock { Text = "+  Tap to color", FontSize = 10.5, Foreground = Token("TextDimBrush"),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            }
            grid.Children.Add(bar);
            if (on && values.Count > 0)
            {
                // Hit testing is off so taps on dots reach the tile's handler.
                var dots = new Canvas { IsHitTestVisible = false, ClipToBounds = false };
                var dot = on ? new SolidColorBrush(Color.FromArgb(208, 255, 255, 255)) : Token("TextDimBrush");
                // Dots are placed on SizeChanged because ActualWidth is zero before layout. They
                // are placed again on every resize.
                dots.SizeChanged += (s, e) =>
                {
                    dots.Children.Clear();
                    foreach (var value in values)
                    {
                        var mark = new Ellipse { Width = 4, Height = 4, Fill = dot,
                            Stroke = on ? new SolidColorBrush(Color.FromArgb(96, 0, 0, 0)) : null, StrokeThickness = .5 };
                        // place is clamped to 0..1, so out-of-range values sit at the ends. The 8
                        // px cut plus a 2 px offset keeps a 4 px dot at least 2 px inside each
                        // edge. With a width of 200, place 0.5 gives 0.5 × 192 + 2 = 98.
                        Canvas.SetLeft(mark, Math.Max(0, Math.Min(1, place(value))) * Math.Max(0, dots.ActualWidth - 8) + 2);
                        Canvas.SetTop(mark, (dots.ActualHeight - 4) / 2);
                        dots.Children.Add(mark);
                    }
                };
                grid.Children.Add(dots);
            }
            return grid;
        }


    }
}
