/*
 * Tints the alert grid's cells and rows from the committed color settings, and runs the color
 * picker that edits a draft copy of those settings. ShowColorPicker copies _colors into _draft,
 * records the theme state at open, and fills the controls while _buildingColors is set so their
 * Checked handlers ignore those programmatic checks. Row-mode, swatch and column choices change
 * only the draft, but theme, accent and scope picks take effect at once. Apply makes the draft the
 * live settings and restyles the grid; Cancel puts back the theme state recorded at open and drops
 * the draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.AlertV2
{
    public partial class AlertWindowV2View
    {
        /// <summary>
        /// Matches each grid column to its ColumnInfo, then picks its cell style in a fixed order:
        /// range columns first, then symbol-plus columns, then ordinary colored columns. A colored
        /// column gets a style based on the base DataGridCell style, with Background and Foreground
        /// bound through a CellTint converter. Every other case clears the column's style. The
        /// whole-row tint is refreshed at the end.
        /// </summary>
        private void ApplyColumnStyles()
        {
            // With no column metadata this returns before ApplyWholeRow, so the whole-row tint is
            // not refreshed either.
            if (_columns == null)
            {
                return;
            }
            // The surface color and theme lightness are read once and handed to every gradient
            // built in the loop.
            System.Drawing.Color surface = PlainColor();
            bool lightTheme = ThemePalette.IsLight;
            // Derived styles are based on this one so tinted cells keep the theme's normal cell
            // look.
            Style baseCellStyle = (Style)FindResource(typeof(DataGridCell));
            foreach (DataGridColumn column in grid.Columns)
            {
                // Columns are matched by SortMemberPath against InternalCode; a column with no
                // match falls through to the clear step below.
                ColumnInfo info = _columns.FirstOrDefault(c => c.InternalCode == column.SortMemberPath);
                if (info != null && IsRange(info))
                {
                    // Range columns are checked before any configured coloring, so they never get
                    // a tint. Clearing also removes a style left from an earlier pass.
                    column.ClearValue(DataGridColumn.CellStyleProperty);
                    continue;
                }
                if (info != null && IsSymbolPlus(column, info))
                {
                    // A null result means there is no symbol-plus style to use, so the column is
                    // cleared instead.
                    Style plus = SymbolPlusCellStyle(baseCellStyle);
                    if (plus == null)
                    {
                        column.ClearValue(DataGridColumn.CellStyleProperty);
                    }
                    else
                    {
                        column.CellStyle = plus;
                    }
                    continue;
                }
                if (info == null || !_colors.Columns.TryGetValue(info.InternalCode, out ColumnColoring coloring))
                {
                    column.ClearValue(DataGridColumn.CellStyleProperty);
                    continue;
                }
                // A null or Empty gradient (for example a column set to None) means there is
                // nothing to paint.
                GradientInfo gradient = ColoringRules.Build(coloring, surface, lightTheme);
                if (gradient == null || gradient.Empty())
                {
                    column.ClearValue(DataGridColumn.CellStyleProperty);
                    continue;
                }
                // One converter instance serves both bindings; the "bg" or "fg" parameter tells it
                // which color to return.
                CellTint tint = new CellTint(info, gradient);
                Style cell = new Style(typeof(DataGridCell), baseCellStyle);
                // Binding to Source on the row item hands the converter the whole row source, not
                // just this cell's text, so it can read the value behind the coloring.
                cell.Setters.Add(new Setter(Control.BackgroundProperty,
                    new Binding("Source") { Converter = tint, ConverterParameter = "bg" }));
                cell.Setters.Add(new Setter(Control.ForegroundProperty,
                    new Binding("Source") { Converter = tint, ConverterParameter = "fg" }));
                column.CellStyle = cell;
            }
            ApplyWholeRow();
        }

        /// <summary>
        /// Points the shared WholeRowTint resource at one column and its gradient, or at nothing,
        /// and then makes every row recompute its tint.
        /// </summary>
        private void ApplyWholeRow()
        {
            // If the resource is missing or has another type, nothing changes and the rows are not
            // refreshed.
            if (!(Resources["WholeRowTint"] is WholeRowTint tint))
            {
                return;
            }
            ColumnInfo column = null;
            GradientInfo gradient = null;
            string code = _colors.WholeRowColumn;
            // The whole-row tint applies only in single mode, with a row column named, columns
            // known and a coloring stored for that code; otherwise both values stay null.
            if (!_multi && !string.IsNullOrEmpty(code) && _columns != null
                && _colors.Columns.TryGetValue(code, out ColumnColoring coloring))
            {
                column = _columns.FirstOrDefault(c => c.InternalCode == code);
                // A named code with no matching column gives no gradient.
                gradient = column == null ? null : ColoringRules.Build(coloring, PlainColor(), ThemePalette.IsLight);
                if (gradient != null && gradient.Empty())
                {
                    gradient = null;
                }
            }
            // Column is set only together with a gradient, so the tint never holds a column
            // without one.
            tint.Column = gradient == null ? null : column;
            tint.Gradient = gradient;
            // Existing rows would otherwise keep tints worked out from the old settings.
            foreach (AlertRowV2 row in _rows)
            {
                row.RefreshTint();
            }
        }

        /// <summary>
        /// Created on first use and cached in _colorsCard. The palette is passed as a lambda, so it
        /// is read when the card needs it rather than fixed at creation.
        /// </summary>
        private FloatingCard ColorsCard =>
            _colorsCard ?? (_colorsCard = new FloatingCard("Colors", this, colorCard, () => ThemePalette));

        /// <summary>
        /// Null until the card has been created.
        /// </summary>
        public CardWindow ColorsWindow => _colorsCard?.Window;

        /// <summary>
        /// Open means either the in-window overlay is showing (checked only once the overlays
        /// exist) or the card is floating as its own window.
        /// </summary>
        public bool ColorPickerOpen =>
            (_overlaysMade && colorOverlay.Visibility == Visibility.Visible) ||
            (_colorsCard != null && _colorsCard.IsFloating);

        public void ShowColorPicker()
        {
            // A floating picker is already mid-edit, so it is only brought forward and its draft
            // is kept.
            if (_colorsCard != null && _colorsCard.IsFloating)
            {
                _colorsCard.Window.BringForward();
                return;
            }
            ColorPickerOpening?.Invoke();
            // Edits go to a copy, so the live grid keeps the committed colors until Apply.
            _draft = _colors.Copy();
            _draft.Chosen = true;
            // These four snapshots are what CancelColorPicker restores, because theme picks apply
            // live.
            _themeAtOpen = ModernThemeService.Current;
            _accentAtOpen = ModernThemeService.Accent;
            _ownPaletteAtOpen = ModernThemeService.OwnPalette(Resources);
            _ownAccentAtOpen = ModernThemeService.OwnAccent(Resources);
            // While set, the Checked handlers ignore the checks made below; the finally block
            // resets it even if building throws.
            _buildingColors = true;
            try
            {
                (_draft.RowMode == RowColorMode.Subtle ? rowSubtle :
                 _draft.RowMode == RowColorMode.TextOnly ? rowTextOnly :
                 _draft.RowMode == RowColorMode.Classic ? rowClassic :
                 _draft.RowMode == RowColorMode.Custom ? rowCustom : rowOff).IsChecked = true;
                ShowNewCueChoice();
                ShowFlashChoice();
                ShowStripedChoice();
                ShowLineSpacingChoice();
                ShowPositionRangeChoice();
                // Each opening starts with the this-window-only scope chosen.
                _scopeOwnChoice = true;
                ShowScopeChoice();
                BuildThemeChoices();
                BuildAccentChoices();
            }
            finally
            {
                _buildingColors = false;
            }
            // These run after the flag is cleared; the handlers they attach test the flag when
            // they fire, not when they are built.
            UpdateRowPreview();
            BuildColumnRows();
            OpenRaceColors();
            // A top list opens on the Columns tab the first time only; later openings reuse the
            // last tab kept in _colorTab.
            if (_topList && !_colorTabOpenedOnce)
            {
                _colorTab = "Columns";
            }
            _colorTabOpenedOnce = true;
            // The Race tab wins whenever race colors are shown.
            SelectColorTab(_raceShown ? "Race" : _colorTab);
            // When the card opens as a window, the overlay is hidden and the picker lives in the
            // card. Otherwise the overlay is shown inside this window. The card gets a preferred
            // size of 640x600 and a minimum of 480x420.
            if (ColorsCard.TryOpen("Colors" + (string.IsNullOrEmpty(Title) ? "" : " - " + Title),
                new Size(640, 600), new Size(480, 420), (r) =>
                {
                    // A manual close reads as cancel; program closes do not.
                    if (r != CardCloseReason.Program)
                    {
                        CancelColorPicker();
                    }
                }))
            {
                colorOverlay.Visibility = Visibility.Collapsed;
                return;
            }
            colorOverlay.Visibility = Visibility.Visible;
        }

        private void SelectColorTab(string tab)
        {
            // Race falls back to Window when no race section is shown.
            if (tab == "Race" && !_raceShown)
            {
                tab = "Window";
            }
            (tab == "Rows" ? colorTabRows : tab == "Columns" ? colorTabColumns
                : tab == "Race" ? colorTabRace : colorTabWindow).IsChecked = true;
            // Called directly as well, because checking a radio button that is already checked
            // raises no Checked event.
            ShowColorTab(tab);
        }

        private void ColorTab_Checked(object sender, RoutedEventArgs e)
        {
            // Each tab button's Tag holds its tab name.
            ShowColorTab((string)((RadioButton)sender).Tag);
        }

        private void ShowColorTab(string tab)
        {
            // A Checked event raised before the scroll panels exist does nothing.
            if (colorScrollWindow == null)
            {
                return;
            }
            _colorTab = tab;
            // Only the panel for the chosen tab is visible; Hidden panels still take part in
            // layout, unlike Collapsed ones.
            colorScrollWindow.Visibility = tab == "Window" ? Visibility.Visible : Visibility.Hidden;
            colorScrollRows.Visibility = tab == "Rows" ? Visibility.Visible : Visibility.Hidden;
            colorScrollColumns.Visibility = tab == "Columns" ? Visibility.Visible : Visibility.Hidden;
            colorScrollRace.Visibility = tab == "Race" ? Visibility.Visible : Visibility.Hidden;
        }

        private void ColorOverlay_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the card 32 pixels short of the overlay, clamped to 260–560. For example, an
            // overlay 400 high gives 368, 200 gives 260 and 700 gives 560.
            colorCard.MaxHeight = Math.Min(560, Math.Max(260, colorOverlay.ActualHeight - 32));
        }

        /// <summary>
        /// Clearing _themeAtOpen means a later CancelColorPicker does not restore the theme again.
        /// </summary>
        private void CloseColorPicker()
        {
            colorOverlay.Visibility = Visibility.Collapsed;
            _draft = null;
            _themeAtOpen = null;
            _colorsCard?.Close();
        }

        private void CancelColorPicker()
        {
            // Race colors are cancelled first, then the theme snapshots are put back.
            CancelRaceColors();
            // Close discards the draft; a theme picked in it was already applied live, though.
            if (_themeAtOpen != null)
            {
                // Palettes are compared by reference, and the shared theme is reset only if it or
                // the accent actually changed.
                if (!ReferenceEquals(ModernThemeService.Current, _themeAtOpen)
                    || ModernThemeService.Accent != _accentAtOpen)
                {
                    ModernThemeService.Set(_themeAtOpen, _accentAtOpen);
                }
                // The window's own palette and accent are restored separately, and OwnThemeApplied
                // runs only when they changed.
                if (!ReferenceEquals(ModernThemeService.OwnPalette(Resources), _ownPaletteAtOpen)
                    || ModernThemeService.OwnAccent(Resources) != _ownAccentAtOpen)
                {
                    ModernThemeService.SetOwn(Resources, _ownPaletteAtOpen, _ownAccentAtOpen);
                    OwnThemeApplied();
                }
            }
            CloseColorPicker();
        }

        private void ColorCancel_Click(object sender, RoutedEventArgs e)
        {
            CancelColorPicker();
        }

        private void ColorScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CancelColorPicker();
        }

        /// <summary>
        /// Makes the draft object itself the live settings, with no further copy.
        /// </summary>
        private void ColorApply_Click(object sender, RoutedEventArgs e)
        {
            if (_draft == null)
            {
                return;
            }
            // The old position style is kept so a change to it can be detected after the swap;
            // such a change needs the columns rebuilt, not just recolored.
            var oldStyle = _colors.PositionStyle;
            _colors = _draft;
            _colors.Chosen = true;
            // Closing first clears _themeAtOpen, so theme picks made during the session stay in
            // place.
            CloseColorPicker();
            ApplyColors();
            ApplyLineSpacing();
            if (oldStyle != _colors.PositionStyle && _columns != null)
            {
                RebuildColumns();
            }
            // Listeners are told only after the colors, line spacing and any column rebuild are
            // applied.
            ColorsChanged?.Invoke();
        }

        private void RowMode_Checked(object sender, RoutedEventArgs e)
        {
            if (_draft == null || _buildingColors)
            {
                return;
            }
            // A Tag that does not parse as a RowColorMode leaves the mode unchanged, but the
            // preview is still refreshed.
            if (Enum.TryParse(
                (string)((RadioButton)sender).Tag, out RowColorMode mode))
            {
                _draft.RowMode = mode;
            }
            UpdateRowPreview();
        }

        /// <summary>
        /// Paints the bullish, bearish and neutral sample rows with the brushes for the draft's row
        /// mode. The six custom swatches are shown and painted only in Custom mode.
        /// </summary>
        private void UpdateRowPreview()
        {
            if (_draft == null)
            {
                return;
            }
            var brushes = ResolveRowBrushes(_draft.RowMode, _draft.RowCustom);
            prevBullish.Background = brushes.BullishBg;
            prevBullishText.Foreground = brushes.BullishFg;
            prevBearish.Background = brushes.BearishBg;
            prevBearishText.Foreground = brushes.BearishFg;
            prevNeutral.Background = brushes.NeutralBg;
            prevNeutralText.Foreground = brushes.NeutralFg;
            bool custom = _draft.RowMode == RowColorMode.Custom;
            customRowPanel.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
            if (!custom)
            {
                return;
            }
            RowColors rc = _draft.RowCustom;
            Paint(swBullishBg, rc.BullishBg);
            Paint(swBullishFg, rc.BullishFg);
            Paint(swBearishBg, rc.BearishBg);
            Paint(swBearishFg, rc.BearishFg);
            Paint(swNeutralBg, rc.NeutralBg);
            Paint(swNeutralFg, rc.NeutralFg);
        }

        /// <summary>
        /// The swatch's text color comes from ColoringRules.TextFor, so its label stays readable on
        /// the chosen background.
        /// </summary>
        private static void Paint(Button swatch, System.Drawing.Color color)
        {
            swatch.Background = BrushOf(color);
            swatch.Foreground = BrushOf(ColoringRules.TextFor(color));
        }

        /// <summary>
        /// The button's Tag names one of the six custom slots. The color dialog opens on that
        /// slot's current color, and the choice is stored back into the draft. Any unrecognised Tag
        /// reads and writes NeutralFg.
        /// </summary>
        private void Swatch_Click(object sender, RoutedEventArgs e)
        {
            if (_draft == null)
            {
                return;
            }
            var button = (Button)sender;
            string slot = (string)button.Tag;
            RowColors rc = _draft.RowCustom;
            System.Drawing.Color current =
                slot == "BullishBg" ? rc.BullishBg :
                slot == "BullishFg" ? rc.BullishFg :
                slot == "BearishBg" ? rc.BearishBg :
                slot == "BearishFg" ? rc.BearishFg :
                slot == "NeutralBg" ? rc.NeutralBg : rc.NeutralFg;
            // The WinForms dialog is disposed by the using block. Anything other than OK leaves
            // the draft untouched.
            using (var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true, Color = current })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }
                switch (slot)
                {
                    case "BullishBg": rc.BullishBg = dialog.Color; break;
                    case "BullishFg": rc.BullishFg = dialog.Color; break;
                    case "BearishBg": rc.BearishBg = dialog.Color; break;
                    case "BearishFg": rc.BearishFg = dialog.Color; break;
                    case "NeutralBg": rc.NeutralBg = dialog.Color; break;
                    default: rc.NeutralFg = dialog.Color; break;
                }
                // rc is written back so the draft holds the edited colors even if reading
                // RowCustom gave a copy.
                _draft.RowCustom = rc;
                UpdateRowPreview();
            }
        }

        private IEnumerable<ColumnInfo> ColorableColumns()
        {
            // A null column list gives an empty sequence.
            return (_columns ?? new List<ColumnInfo>()).Where(IsColorable);
        }

        // The numeric values one column currently has.
        private IEnumerable<double> SampleValues(ColumnInfo column)
        {
            // Rows without a source are skipped, and text that fails to parse becomes NaN and is
            // dropped. For example, "12.5", "" and "abc" yield only 12.5.
            return _rows.Where(r => r.Source != null)
                .Select(r => ServerFormats.TryParse(r.Source.GetAsString(column.WireName, ""), out double v)
                    ? v : double.NaN)
                .Where(v => !double.IsNaN(v));
        }

        // The two-tone bar shown with one column's name: one cell's
        // below/above colors per value step. Empty for an Off column.
        private Brush StripBrush(ColumnColoring coloring)
        {
            GradientInfo gradient = ColoringRules.Build(coloring, PlainColor(), ThemePalette.IsLight);
            if (gradient == null || gradient.Empty())
            {
                return Brushes.Transparent;
            }
            // The bar runs left to right across its full width.
            var bar = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            var points = gradient.Map.Values;
            int last = points.Count - 1;
            for (int i = 0; i <= last; i++)
            {
                // Points are spread evenly: three points sit at offsets 0, 0.5 and 1, and a single
                // point sits at 0.
                double offset = last == 0 ? 0 : (double)i / last;
                var point = points[i];
                // Two stops at one offset make a hard step from the below color to the above color
                // at each point, with blending between neighboring points.
                bar.GradientStops.Add(new GradientStop(ToMedia(point.Below), offset));
                bar.GradientStops.Add(new GradientStop(ToMedia(point.Above), offset));
            }
            // Freezing makes the brush read-only, so it can be shared and not changed by later
            // edits.
            bar.Freeze();
            return bar;
        }

        // The Columns tab: one tile per column. Clicking a column's strip
        // opens its custom coloring.
        private void BuildColumnRows()
        {
            // Top lists use the tile layout instead.
            if (_topList)
            {
                BuildColumnTiles();
                return;
            }
            // The list is rebuilt from scratch each time, so every strip and pill reflects the
            // current draft.
            colorColumnList.Children.Clear();
            // Position-in-range columns are listed only when the draft shows positions as numbers
            // only; with no draft, nothing is filtered out.
            var columns = ColorableColumns().Where(c => _draft == null ||
                _draft.PositionStyle == PositionRangeStyle.NumbersOnly
                || !PositionInRange.Is(c)).ToList();
            if (columns.Count == 0)
            {
                colorColumnList.Children.Add(new TextBlock
                {
                    Text = "This window has no numeric columns to color.",
                    Style = (Style)FindResource("Mc.Muted")
                });
                return;
            }
            foreach (ColumnInfo info in columns)
            {
                ColumnColoring coloring = null;
                // Without a draft or a stored coloring, the mode is None and the strip is
                // transparent.
                _draft?.Columns.TryGetValue(info.InternalCode, out coloring);
                ColumnColorMode mode = coloring == null ? ColumnColorMode.None : coloring.Mode;
                var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(78) });
                row.Children.Add(new TextBlock
                {
                    Text = HeaderText(info, _columns),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 10, 0)
                });
                var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(buttons, 1);
                var strip = new Border
                {
                    Height = 10,
                    VerticalAlignment = VerticalAlignment.Center,
                    CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(8, 0, 0, 0),
                    Background = StripBrush(coloring),
                    BorderBrush = Token("LineBrush"),
                    BorderThickness = new Thickness(1),
                    ToolTip = coloring?.Describe()
                };
                Grid.SetColumn(strip, 2);
                // A group name per column keeps each column's pills mutually exclusive without
                // affecting the other columns.
                string group = "col_" + info.InternalCode;
                string customPick = _topList ? "✦ Design…" : "Custom…";
                // A local copy is kept for the click handler below.
                var stripped = info;
                strip.Cursor = Cursors.Hand;
                // Clicking the strip opens the column's Custom coloring. Errors are logged and
                // shown as a toast, and the list is rebuilt afterwards so the pills and strip show
                // the result.
                strip.MouseLeftButtonUp += (s, e) =>
                {
                    if (_buildingColors || _draft == null)
                    {
                        return;
                    }
                    try
                    {
                        ChooseColumnMode(stripped, ColumnColorMode.Custom, strip);
                    }
                    catch (Exception ex)
                    {
                        TILogger.Error("Symbol/column colors: " + ex.Message, ex);
                        ShowToast("Could not change that color: " + ex.Message);
                    }
                    // The rebuild happens only while a draft exists, so a closed picker is not
                    // filled again.
                    if (_draft != null)
                    {
                        BuildColumnRows();
                    }
                };
                // The labels differ from the mode names; Amber, for example, selects Heat.
                var choices = new (string Text, ColumnColorMode Value)[]
                {
                    ("None", ColumnColorMode.None),
                    ("Amber", ColumnColorMode.Heat),
                    ("Blue", ColumnColorMode.Blue),
                    ("Red ↔ Green", ColumnColorMode.RedGreen),
                    (customPick, ColumnColorMode.Custom)
                };
                foreach (var choice in choices)
                {
                    var pickChoice = new RadioButton
                    {
                        Content = choice.Text,
                        GroupName = group,
                        Style = (Style)FindResource("Mc.PillSmall"),
                        IsChecked = mode == choice.Value,
                        Tag = choice.Value
                    };
                    ColumnColorMode chosen = choice.Value;
                    var info2 = info;
                    // Checked fires only when a pill becomes checked. Unlike the strip, a
                    // successful pick does not rebuild the list; only a failure does, which resets
                    // the pills to the draft's real state.
                    pickChoice.Checked += (s, e) =>
                    {
                        if (_buildingColors)
                        {
                            return;
                        }
                        try
                        {
                            ChooseColumnMode(info2, chosen, strip);
                        }
                        catch (Exception ex)
                        {
                            TILogger.Error("Symbol/column colors: " + ex.Message, ex);
                            ShowToast("Could not change that color: " + ex.Message);
                            if (_draft != null)
                            {
                                BuildColumnRows();
                            }
                        }
                    };
                    buttons.Children.Add(pickChoice);
                }
                row.Children.Add(buttons);
                row.Children.Add(strip);
                var valuesRow = new StackPanel { Orientation = Orientation.Horizontal,
                    Margin = new Thickness(0, 0, 0, 4) };
                var valuesProblem = new TextBlock { Foreground = Token("LossBrush"),
                    FontSize = 11, Margin = new Thickness(0, 0, 0, 6),
                    Visibility = Visibility.Collapsed, TextWrapping = TextWrapping.Wrap };
                // One editor is registered per column code, and a rebuild replaces the earlier
                // entry for the same code.
                _valueEditors[info.InternalCode] = new ValueEditor
                {
                    Panel = valuesRow, Problem = valuesProblem, Strip = strip, Column = info
                };
                // Fills the values row and problem line just registered for this column.
                RefreshValueEditor(info.InternalCode);
                var tile = new StackPanel();
                tile.Children.Add(row);
                tile.Children.Add(valuesRow);
                tile.Children.Add(valuesProblem);
                colorColumnList.Children.Add(tile);
            }
        }

        /// <summary>
        /// Builds one pill per palette, each with a small square drawn in that palette's surface
        /// and line colors. The current palette is checked by reference, and callers set
        /// _buildingColors so that initial check does not act as a pick.
        /// </summary>
        private void BuildThemeChoices()
        {
            themeChoices.Children.Clear();
            foreach (ModernPalette palette in ThemesInOrder)
            {
                var dot = new Border
                {
                    Width = 14,
                    Height = 14,
                    CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(0, 0, 7, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = palette["SurfaceBrush"],
                    BorderBrush = palette["LineHoverBrush"],
                    BorderThickness = new Thickness(1)
                };
                var itemContents = new StackPanel { Orientation = Orientation.Horizontal };
                itemContents.Children.Add(dot);
                itemContents.Children.Add(new TextBlock { Text = palette.Name, VerticalAlignment = VerticalAlignment.Center });
                var choice = new RadioButton
                {
                    Content = itemContents,
                    GroupName = "atheme",
                    Style = (Style)FindResource("Mc.Pill"),
                    Tag = palette.Name,
                    IsChecked = ReferenceEquals(palette, ThemePalette)
                };
                var chosen = palette;
                choice.Checked += (s, e) => ChooseTheme(chosen);
                themeChoices.Children.Add(choice);
            }
        }

        /// <summary>
        /// Applies a theme pick live, by one of three routes. A window that already has its own
        /// theme swaps the palette and keeps its own accent. With this-window scope chosen, it
        /// gains its own theme with the current accent, and the scope note is updated because
        /// HasOwnTheme changes. Otherwise the shared theme changes.
        /// </summary>
        private void ChooseTheme(ModernPalette palette)
        {
            if (_draft == null || _buildingColors || ReferenceEquals(palette, ThemePalette))
            {
                return;
            }
            if (ModernThemeService.HasOwn(Resources))
            {
                ModernThemeService.SetOwn(Resources, palette, ModernThemeService.OwnAccent(Resources));
                OwnThemeApplied();
            }
            else if (_scopeOwnChoice)
            {
                ModernThemeService.SetOwn(Resources, palette, ThemeAccent);
                OwnThemeApplied();
                UpdateScopeNote();
            }
            else
            {
                ModernThemeService.Set(palette, null);
            }
            // Swatches and column strips are drawn with theme colors, so they are rebuilt after
            // every change.
            RefreshThemeParts();
        }

        // The swatches and strips paint one palette's colors, so all follow a new theme.
        private void RefreshThemeParts()
        {
            UpdateRowPreview();
            BuildColumnRows();
        }

        /// <summary>
        /// Builds one swatch per accent, checking the one whose color equals the current accent.
        /// </summary>
        private void BuildAccentChoices()
        {
            accentChoices.Children.Clear();
            foreach (ModernAccent accent in ModernAccent.All)
            {
                var choice = new RadioButton
                {
                    GroupName = "aaccent",
                    Style = (Style)FindResource("Mc.Swatch"),
                    Tag = accent.Name,
                    ToolTip = accent.Name,
                    Background = new SolidColorBrush(accent.Color),
                    IsChecked = accent.Color == ThemeAccent
                };
                var chosen = accent;
                choice.Checked += (s, e) => ChooseAccent(chosen);
                accentChoices.Children.Add(choice);
            }
        }

        /// <summary>
        /// Follows the same three routes as ChooseTheme. An own theme keeps its own palette, a new
        /// own theme takes the current palette, and the shared route keeps the current shared
        /// palette.
        /// </summary>
        private void ChooseAccent(ModernAccent accent)
        {
            if (_draft == null || _buildingColors || accent.Color == ThemeAccent)
            {
                return;
            }
            if (ModernThemeService.HasOwn(Resources))
            {
                ModernThemeService.SetOwn(Resources, ModernThemeService.OwnPalette(Resources), accent.Color);
                OwnThemeApplied();
            }
            else if (_scopeOwnChoice)
            {
                ModernThemeService.SetOwn(Resources, ThemePalette, accent.Color);
                OwnThemeApplied();
                UpdateScopeNote();
            }
            else
            {
                ModernThemeService.Set(ModernThemeService.Current, accent.Color);
            }
            RefreshThemeParts();
        }

        /// <summary>
        /// Own scope counts as chosen when the window already has its own theme, even if
        /// _scopeOwnChoice is false.
        /// </summary>
        private bool ScopeIsOwn => HasOwnTheme || _scopeOwnChoice;

        private void ShowScopeChoice()
        {
            (ScopeIsOwn ? scopeOwn : scopeAll).IsChecked = true;
            UpdateScopeNote();
        }

        private void UpdateScopeNote()
        {
            // The note has three texts: an existing own theme, an own pick still to be made, or
            // the shared scope.
            scopeNote.Text = ScopeIsOwn
                ? (HasOwnTheme
                    ? "Worn by this window alone, and kept with it. The other windows keep the shared ones."
                    : "Your pick is this window's alone, kept with it. The other windows keep the shared ones.")
                : "A pick here changes every Alert and Top List window, and the dialogs they open.";
        }

        /// <summary>
        /// Switches the window between its own theme and the shared one. Choosing Own copies the
        /// current palette and accent into an own theme, and choosing All drops it. When the choice
        /// already matches HasOwnTheme, only the note changes.
        /// </summary>
        private void ThemeScope_Checked(object sender, RoutedEventArgs e)
        {
            if (_draft == null || _buildingColors)
            {
                return;
            }
            // Any Tag other than "Own" means the shared scope.
            bool own = (string)((RadioButton)sender).Tag == "Own";
            _scopeOwnChoice = own;
            if (own == HasOwnTheme)
            {
                UpdateScopeNote();
                return;
            }
            if (own)
            {
                ModernThemeService.SetOwn(Resources, ThemePalette, ThemeAccent);
            }
            else
            {
                ModernThemeService.ClearOwn(Resources);
            }
            OwnThemeApplied();
            // After the switch the current palette and accent may differ, so the choices are
            // rebuilt with the flag set so their new checks are not taken as picks.
            _buildingColors = true;
            try
            {
                BuildThemeChoices();
                BuildAccentChoices();
            }
            finally
            {
                _buildingColors = false;
            }
            UpdateScopeNote();
            RefreshThemeParts();
        }
    }
}
