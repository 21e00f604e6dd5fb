/*
 * Supplies the alert view's named overlay controls, rail buttons, side panel, pop-up overlay card,
 * row removal and color handling. ConfigureForMultiStrategy sets _multi and reshapes the rail.
 * That flag then steers the history note, the row-section labels in the colors overlay and where a
 * new row is inserted. Color work flows from the ColorSettings setter or a theme change through
 * ApplyColors. ApplyColors writes the six Row* brushes into Resources, then restyles columns,
 * flashing and striping. Code that touches overlay controls first checks _overlaysMade, because
 * those controls only exist once the overlays are built.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.ModernTheme;
namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>
    /// The alert table: alert rows in a DataGrid, with its rail, side panel and overlays.
    /// </summary>
    public partial class AlertWindowV2View : UserControl {

        #region Alert rows

        // Overlay controls, found by name once the overlays are built
        internal RadioButton tfAlways => Overlay<RadioButton>("tfAlways");
        internal RadioButton tfHistorical => Overlay<RadioButton>("tfHistorical");
        internal McDateTimePicker pickTfTime => Overlay<McDateTimePicker>("pickTfTime");
        internal TextBox txtTfCount => Overlay<TextBox>("txtTfCount");
        internal Grid sortOverlay => Overlay<Grid>("sortOverlay");
        internal Border sortCard => Overlay<Border>("sortCard");
        internal Button btnLeaderboard => Overlay<Button>("btnLeaderboard");
        internal TextBlock txtLeaderboardNote => Overlay<TextBlock>("txtLeaderboardNote");
        internal RadioButton sortNewestFirst => Overlay<RadioButton>("sortNewestFirst");
        internal StackPanel noRepeatPanel => Overlay<StackPanel>("noRepeatPanel");
        internal CheckBox chkNoRepeat => Overlay<CheckBox>("chkNoRepeat");
        internal WrapPanel noRepeatPills => Overlay<WrapPanel>("noRepeatPills");
        internal RadioButton sortCustom => Overlay<RadioButton>("sortCustom");
        internal StackPanel sortOptions => Overlay<StackPanel>("sortOptions");
        internal RadioButton grpAll => Overlay<RadioButton>("grpAll");
        internal RadioButton grpNewest => Overlay<RadioButton>("grpNewest");
        internal RadioButton grpOldest => Overlay<RadioButton>("grpOldest");
        internal ListBox listSortColumns => Overlay<ListBox>("listSortColumns");
        internal RadioButton dirDescending => Overlay<RadioButton>("dirDescending");
        internal RadioButton dirAscending => Overlay<RadioButton>("dirAscending");
        internal TextBlock txtSortError => Overlay<TextBlock>("txtSortError");
        internal Grid colorOverlay => Overlay<Grid>("colorOverlay");
        internal Border colorCard => Overlay<Border>("colorCard");
        internal RadioButton colorTabWindow => Overlay<RadioButton>("colorTabWindow");
        internal RadioButton colorTabRows => Overlay<RadioButton>("colorTabRows");
        internal RadioButton colorTabColumns => Overlay<RadioButton>("colorTabColumns");
        internal RadioButton colorTabRace => Overlay<RadioButton>("colorTabRace");
        internal ScrollViewer colorScrollWindow => Overlay<ScrollViewer>("colorScrollWindow");
        internal StackPanel colorPanelWindow => Overlay<StackPanel>("colorPanelWindow");
        internal StackPanel scopeSection => Overlay<StackPanel>("scopeSection");
        internal RadioButton scopeAll => Overlay<RadioButton>("scopeAll");
        internal RadioButton scopeOwn => Overlay<RadioButton>("scopeOwn");
        internal TextBlock scopeNote => Overlay<TextBlock>("scopeNote");
        internal StackPanel themeSection => Overlay<StackPanel>("themeSection");
        internal WrapPanel themeChoices => Overlay<WrapPanel>("themeChoices");
        internal StackPanel accentSection => Overlay<StackPanel>("accentSection");
        internal StackPanel accentChoices => Overlay<StackPanel>("accentChoices");
        internal StackPanel spacingSection => Overlay<StackPanel>("spacingSection");
        internal RadioButton lsRoomy => Overlay<RadioButton>("lsRoomy");
        internal RadioButton lsNormal => Overlay<RadioButton>("lsNormal");
        internal RadioButton lsCompact => Overlay<RadioButton>("lsCompact");
        internal RadioButton lsTight => Overlay<RadioButton>("lsTight");
        internal ScrollViewer colorScrollRows => Overlay<ScrollViewer>("colorScrollRows");
        internal StackPanel colorPanelRows => Overlay<StackPanel>("colorPanelRows");
        internal ContentControl colorRowsExtra => Overlay<ContentControl>("colorRowsExtra");
        internal StackPanel colorRowSection => Overlay<StackPanel>("colorRowSection");
        internal TextBlock rowSectionLabel => Overlay<TextBlock>("rowSectionLabel");
        internal TextBlock rowSectionNote => Overlay<TextBlock>("rowSectionNote");
        internal RadioButton rowSubtle => Overlay<RadioButton>("rowSubtle");
        internal RadioButton rowTextOnly => Overlay<RadioButton>("rowTextOnly");
        internal RadioButton rowClassic => Overlay<RadioButton>("rowClassic");
        internal RadioButton rowCustom => Overlay<RadioButton>("rowCustom");
        internal RadioButton rowOff => Overlay<RadioButton>("rowOff");
        internal Border prevBullish => Overlay<Border>("prevBullish");
        internal TextBlock prevBullishText => Overlay<TextBlock>("prevBullishText");
        internal Border prevBearish => Overlay<Border>("prevBearish");
        internal TextBlock prevBearishText => Overlay<TextBlock>("prevBearishText");
        internal Border prevNeutral => Overlay<Border>("prevNeutral");
        internal TextBlock prevNeutralText => Overlay<TextBlock>("prevNeutralText");
        internal Grid customRowPanel => Overlay<Grid>("customRowPanel");
        internal Button swBullishBg => Overlay<Button>("swBullishBg");
        internal Button swBullishFg => Overlay<Button>("swBullishFg");
        internal Button swBearishBg => Overlay<Button>("swBearishBg");
        internal Button swBearishFg => Overlay<Button>("swBearishFg");
        internal Button swNeutralBg => Overlay<Button>("swNeutralBg");
        internal Button swNeutralFg => Overlay<Button>("swNeutralFg");
        internal StackPanel newCueSection => Overlay<StackPanel>("newCueSection");
        internal RadioButton ncOff => Overlay<RadioButton>("ncOff");
        internal RadioButton ncWash => Overlay<RadioButton>("ncWash");
        internal RadioButton ncBar => Overlay<RadioButton>("ncBar");
        internal RadioButton ncOutline => Overlay<RadioButton>("ncOutline");
        internal RadioButton ncSlideWash => Overlay<RadioButton>("ncSlideWash");
        internal RadioButton ncSlideBarWash => Overlay<RadioButton>("ncSlideBarWash");
        internal StackPanel stripedSection => Overlay<StackPanel>("stripedSection");
        internal RadioButton stripedOn => Overlay<RadioButton>("stripedOn");
        internal RadioButton stripedOff => Overlay<RadioButton>("stripedOff");
        internal StackPanel flashSection => Overlay<StackPanel>("flashSection");
        internal RadioButton flashOn => Overlay<RadioButton>("flashOn");
        internal RadioButton flashOff => Overlay<RadioButton>("flashOff");
        internal ScrollViewer colorScrollColumns => Overlay<ScrollViewer>("colorScrollColumns");
        internal StackPanel colorPanelColumns => Overlay<StackPanel>("colorPanelColumns");
        internal StackPanel pirSection => Overlay<StackPanel>("pirSection");
        internal RadioButton pirModern => Overlay<RadioButton>("pirModern");
        internal RadioButton pirClassic => Overlay<RadioButton>("pirClassic");
        internal RadioButton pirNumbers => Overlay<RadioButton>("pirNumbers");
        internal TextBlock pirBlurb => Overlay<TextBlock>("pirBlurb");
        internal Grid colorColumnsHeader => Overlay<Grid>("colorColumnsHeader");
        internal TextBlock colorColumnsBlurb => Overlay<TextBlock>("colorColumnsBlurb");
        internal StackPanel colorColumnList => Overlay<StackPanel>("colorColumnList");
        internal ScrollViewer colorScrollRace => Overlay<ScrollViewer>("colorScrollRace");
        internal StackPanel raceUpChoices => Overlay<StackPanel>("raceUpChoices");
        internal Button btnRaceUpCustom => Overlay<Button>("btnRaceUpCustom");
        internal StackPanel raceDownChoices => Overlay<StackPanel>("raceDownChoices");
        internal Button btnRaceDownCustom => Overlay<Button>("btnRaceDownCustom");

        /// <summary>
        /// The two texts differ only in scope: the current strategy when _multi is false, every
        /// enabled strategy when it is true.
        /// </summary>
        private string HistoryNote {
            get {
                if (!_multi) {
                    return "Look at past alerts for this strategy, up to 1,000 at a time: Load older brings the next. New alerts pause until you go back to live.";
                }
                return "Look at past alerts from the strategies that are on, up to 1,000 at a time: Load older brings the next. New alerts pause until you go back to live.";
            }
        }

        public bool IsMultiStrategy => _multi;
        /// <summary>
        /// The surface color comes from PlainColor, so it is always opaque, and it is black when
        /// SurfaceBrush is not a solid brush.
        /// </summary>
        public System.Drawing.Color ThemeSurface => PlainColor();
        /// <summary>
        /// Asks the theme service for the palette that matches this view's own resources, so it
        /// reports the theme the view is actually drawn in.
        /// </summary>
        public bool ThemeIsLight => ModernThemeService.PaletteFor(Resources).IsLight;
        /// <summary>
        /// Setting _multi first matters: ShowMultiStrategyOverlays, HistoryNote and
        /// NewestFirstIndex all read it.
        /// </summary>
        public void ConfigureForMultiStrategy() {
            _multi = true;
            // Uses the overload that takes an icon, so the configure button swaps its glyph for
            // the Columns geometry; the collaborate item only changes its name and description.
            SetRailItem("configure", "Columns", "Choose the columns every strategy shows",
                (Geometry)FindResource("Mc.Icon.Columns"));
            SetRailItem("collaborate", "Send to",
                "Save the whole window, with its strategies, to your cloud, share every strategy as one link, or add strategies");
            SetRailItemVisible("oddsmaker", false);
            // Indices 0, 1 and 2 put Strategies, Add strategy and Name window, in that order,
            // ahead of every existing rail button, because each insert happens after the one
            // before.
            AddRailItem(0, "strategies", "Strategies", "\uE8FD", "Show or hide the list of strategies");
            AddRailItem(1, "addstrategy", "Add strategy", "\uE710", "From an open alert window, a link or the cloud");
            txtEmpty.Text = "Add a strategy to start";
            ShowMultiStrategyOverlays();
            AddRailItem(2, "rename", "Name window", "\uE70F", "Name this window");
            // Runs only after every rail button has been renamed, hidden or added, so the rail is
            // applied once with its final set of buttons.
            ApplyRail(false);
        }

        public void SetColorsRowsPanel(UIElement panel) {
            // The panel is kept in _colorsRowsPanel, so if the overlays are not built yet, a later
            // ShowMultiStrategyOverlays call can still place it.
            _colorsRowsPanel = panel;
            ShowMultiStrategyOverlays();
        }
        private void ShowMultiStrategyOverlays() {
            // Before the overlays exist, the named controls below cannot be found, so nothing is
            // touched.
            if (!_overlaysMade) {
                return;
            }
            colorRowsExtra.Content = _colorsRowsPanel;
            // A null panel collapses the extra host instead of leaving an empty gap.
            colorRowsExtra.Visibility = _colorsRowsPanel == null ? Visibility.Collapsed : Visibility.Visible;
            // Only the multi-strategy view rewrites the rows label and note; a single-strategy
            // view keeps whatever text the overlay was built with.
            if (_multi) {
                rowSectionLabel.Text = "ROWS WITHOUT A STRATEGY COLOR, BY DIRECTION";
                rowSectionNote.Text =
                    "A row takes these colors when its strategy has no color, or when Rows is set to Bar. "
                    + "A strategy with a color fills its rows with it, as set above.";
                rowSectionNote.Visibility = Visibility.Visible;
            }
        }

        private Button RailButton(string tag) {
            // Only Button children count; the first one whose Tag equals the given string wins,
            // and null comes back when none match.
            return railItems.Children.OfType<Button>().FirstOrDefault(b => (b.Tag as string) == tag);
        }
        public void SetRailItem(string tag, string name, string description) {
            var button = RailButton(tag);
            // An unknown tag is silently ignored, so callers can rename items that a given layout
            // does not have.
            if (button == null) {
                return;
            }

            button.Content = name;
            AwRail.SetDescription(button, description);
        }
        public void SetRailItem(string tag, string name, string description, Geometry icon) {
            SetRailItem(tag, name, description);
            var button = RailButton(tag);
            // A null icon still lets the name and description change above, but keeps the button's
            // current glyph.
            if (button == null || icon == null) {
                return;
            }

            AwRail.SetIcon(button, icon);
            // Clears the glyph once the geometry icon is set, so the button carries only the icon.
            AwRail.SetGlyph(button, null);
        }
        public void SetRailItemVisible(string tag, bool visible) {
            var button = RailButton(tag);
            if (button == null) {
                return;
            }

            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // Buttons listed in ListOnlyRailItems are shown or hidden through ShowListRailItem;
            // all other buttons get their Visibility set directly.
            if (Array.IndexOf<FrameworkElement>(ListOnlyRailItems, button) >= 0) {
                ShowListRailItem(button, visibility);
            } else {
                button.Visibility = visibility;
            }
        }
        public void AddRailItem(int index, string tag, string name, string glyph, string description) {
            var button = new Button {
                Content = name,
                Tag = tag,
                Style = (Style)FindResource("Aw.RailGripperless"),
            };
            AwRail.SetGlyph(button, glyph);
            AwRail.SetDescription(button, description);
            button.Click += Rail_Click;
            // The index is capped at the child count, so a position past the end appends; for
            // example, index 2 with one child inserts at 1.
            railItems.Children.Insert(Math.Min(index, railItems.Children.Count), button);
        }

        #endregion

        #region The side panel and the overlay

        public void SetSidePanel(UIElement panel) {
            sidePanelHost.Content = panel;
            // A null panel also collapses the host, so no empty column is shown.
            sidePanelHost.Visibility = panel == null ? Visibility.Collapsed : Visibility.Visible;
        }

        public bool SidePanelVisible {
            get { return sidePanelHost.Visibility == Visibility.Visible; }
            // The side panel cannot be shown without content: setting true while Content is null
            // still leaves it Collapsed.
            set {
                sidePanelHost.Visibility = value && sidePanelHost.Content != null
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        // Shows a card over a darkened scrim
        public void ShowOverlay(FrameworkElement card) {
            // A card already showing is replaced without raising OverlayClosed.
            extraOverlayHost.Content = card;
            extraOverlay.Visibility = Visibility.Visible;
            // Removing the handler before adding it means repeated ShowOverlay calls leave exactly
            // one SizeChanged subscription.
            extraOverlay.SizeChanged -= ExtraOverlay_SizeChanged;
            extraOverlay.SizeChanged += ExtraOverlay_SizeChanged;
            // Fits the card right away using the current ActualHeight; the SizeChanged handler
            // refits it on later resizes.
            FitOverlayCard();
        }
        public void HideOverlay() {
            if (!_overlaysMade) {
                return;
            }
            // OverlayClosed is raised only when a card was actually up, so hiding an overlay that
            // is already hidden raises nothing.
            var wasUp = extraOverlay.Visibility == Visibility.Visible;
            extraOverlay.Visibility = Visibility.Collapsed;
            // Clearing the host releases the card, so it no longer belongs to this view's tree.
            extraOverlayHost.Content = null;
            if (wasUp) {
                OverlayClosed?.Invoke();
            }
        }
        public bool OverlayIsUp => _overlaysMade && extraOverlay.Visibility == Visibility.Visible;
        private void ExtraScrim_MouseDown(object sender, MouseButtonEventArgs e) {
            HideOverlay();
        }
        private void ExtraOverlay_SizeChanged(object sender, SizeChangedEventArgs e) {
            FitOverlayCard();
        }
        private void FitOverlayCard() {
            if (extraOverlayHost.Content is FrameworkElement card) {
                // The card may use the overlay height minus 32, but never less than 260. For
                // example, a 600 height gives 568, while a 200 height gives 260, so the card can
                // then be taller than the overlay.
                card.MaxHeight = Math.Max(260, extraOverlay.ActualHeight - 32);
            }
        }

        // One removal path for every way a row can leave; a symbol's own row goes too
        public int RemoveRowsWhere(Func<AlertRowV2, bool> match) {
            var removed = 0;
            // Walking from the end means RemoveAt never shifts a row that has not been checked
            // yet.
            for (var i = _rows.Count - 1; i >= 0; i--) {
                var row = _rows[i];
                if (!match(row)) {
                    continue;
                }
                _rows.RemoveAt(i);
                // The symbol entry is dropped only when it points to this very row object, so a
                // symbol mapped to a different row keeps its entry.
                if (!string.IsNullOrEmpty(row.Symbol) && _bySymbol.TryGetValue(row.Symbol, out var mapped)
                    && ReferenceEquals(mapped, row)) {
                    _bySymbol.Remove(row.Symbol);
                }
                removed++;
            }
            // The treemap is redrawn once per call, and only when something was removed.
            if (removed > 0) {
                RefreshTreemap();
            }
            return removed;
        }

        private int NewestFirstIndex(AlertRowV2 row) {
            // A single-strategy window, or an empty one, always puts a new row at the top. A
            // multi-strategy window asks the arranger for a position based on the current columns.
            if (!_multi || _rows.Count <= 0) {
                return 0;  // Newest on top: index 0
            }
            return AlertRowArranger.NewestFirst(_columns).InsertIndex(_rows, row);
        }
        public void ToggleMoneyMachine(System.Windows.Forms.Form host) {
            // When no toggle delegate is set, the null-conditional call does nothing, and the
            // refresh that follows hides the button.
            GuiEnvironment.ToggleMoneyMachineStrip?.Invoke(host);
            RefreshMoneyMachine(host);
        }
        public void RefreshMoneyMachine(System.Windows.Forms.Form host) {
            // The button exists only when a toggle delegate is set and limited mode is off. It
            // counts as showing only when the HasMoneyMachineStrip delegate is also set and
            // returns true for this host.
            var available = GuiEnvironment.ToggleMoneyMachineStrip != null && !GuiEnvironment.LimitedMode;
            var shown = available && GuiEnvironment.HasMoneyMachineStrip != null
                        && GuiEnvironment.HasMoneyMachineStrip(host);
            btnRailMm.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
            AwRail.SetDescription(btnRailMm, shown
                ? "Showing at the bottom. Click to hide it"
                : "Arm this window, or start trading from it");
            // A resource reference, rather than a fixed brush, keeps the button's foreground in
            // step with later theme changes.
            btnRailMm.SetResourceReference(Control.ForegroundProperty, shown ? "AccentBrush" : "TextMutedBrush");
        }

        #endregion

        #region Colors

        public event Action ColorsChanged;
        public event Action ColorPickerOpening;
        public event Action OverlayClosed;

        /// <summary>
        /// The handler returns the gradient to use; if several handlers are attached, the caller
        /// gets only the last one's result.
        /// </summary>
        public event Func<ColumnInfo, GradientInfo, GradientInfo> CustomGradientRequested;

        public AlertColorSettings ColorSettings {
            get => _colors;
            set {
                // The old style is read before the swap, so _colors must already be non-null when
                // this setter runs.
                var previousStyle = _colors.PositionStyle;
                // Assigning null installs fresh default settings rather than a null.
                _colors = value ?? new AlertColorSettings();
                ApplyColors();
                ApplyLineSpacing();
                // The position range changes each column's gradient, so a reopened
                // saved view has to rebuild them the same way the overlay does.
                if (previousStyle != _colors.PositionStyle && _columns != null) {
                    RebuildColumns();
                }
            }
        }
        private void InitializeColors() {
            // This view is reused, so the chrome has to follow the theme
            // that is active now rather than the one that was at build time
            Loaded += (s, e) => {
                ModernThemeService.Changed -= OnThemeChangedForColors;
                ModernThemeService.Changed += OnThemeChangedForColors;

                ApplyColors();
            };
            // Unsubscribing on unload stops the service's static event from calling into a view
            // that is no longer shown, and from holding a reference to it.
            Unloaded += (s, e) => {
                ModernThemeService.Changed -= OnThemeChangedForColors;
            };
            // Colors are also applied once at initialization, so the view is styled even before
            // its first Loaded.
            ApplyColors();
        }
        private void OnThemeChangedForColors(object sender, EventArgs e) {
            // The theme change is queued on this view's dispatcher, so ApplyColors runs on the UI
            // thread after the current work finishes.
            Dispatcher.BeginInvoke(new Action(ApplyColors));
        }

        static private Color ToMedia(System.Drawing.Color c) {
            // Unlike PlainColor, this keeps the alpha channel, so translucent custom row colors
            // stay translucent.
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }
        // Every distinct color is made once; frozen brushes can be shared by any
        // number of cells, so a million cells do not make a million brushes.
        internal static Brush BrushOf(System.Drawing.Color c) {
            // The ARGB integer is the cache key. The lock guards the static cache against access
            // from more than one thread, and freezing makes each shared brush read-only.
            var argb = c.ToArgb();
            lock (BrushCache) {
                if (!BrushCache.TryGetValue(argb, out var brush)) {
                    brush = new SolidColorBrush(ToMedia(c));
                    brush.Freeze();
                    BrushCache[argb] = brush;
                }
                return brush;
            }
        }
        private Brush Token(string key) {
            // A missing key, or a resource that is not a Brush, gives Transparent rather than
            // null.
            return Resources[key] as Brush ?? Brushes.Transparent;
        }
        private System.Drawing.Color PlainColor() {
            if (Resources["SurfaceBrush"] is SolidColorBrush b) {
                // Alpha is dropped, so a translucent surface brush still gives an opaque color.
                return System.Drawing.Color.FromArgb(b.Color.R, b.Color.G, b.Color.B);
            }
            return System.Drawing.Color.Black;
        }
        private RowBrushes ResolveRowBrushes(RowColorMode mode, RowColors custom) {
            // Subtle pairs soft backgrounds with plain text. TextOnly keeps backgrounds clear and
            // colors the text. Classic and Custom both build cached brushes from a RowColors set.
            // Any other mode, Off included, shows plain text on a clear background.
            switch (mode) {
                case RowColorMode.Subtle:
                    return new RowBrushes {
                        BullishBg = Token("GainSoftBrush"), BullishFg = Token("TextBrush"),
                        BearishBg = Token("LossSoftBrush"), BearishFg = Token("TextBrush"),
                        NeutralBg = Token("FlatSoftBrush"), NeutralFg = Token("TextBrush"),
                    };
                case RowColorMode.TextOnly:
                    return new RowBrushes {
                        BullishBg = Brushes.Transparent, BullishFg = Token("GainBrush"),
                        BearishBg = Brushes.Transparent, BearishFg = Token("LossBrush"),
                        NeutralBg = Brushes.Transparent, NeutralFg = Token("FlatBrush"),
                    };
                case RowColorMode.Classic:
                case RowColorMode.Custom: {
                    // Classic ignores the custom argument and always uses the fixed
                    // RowColors.Classic set.
                    var r = mode == RowColorMode.Classic ? RowColors.Classic : custom;
                    return new RowBrushes {
                        BullishBg = BrushOf(r.BullishBg), BullishFg = BrushOf(r.BullishFg),
                        BearishBg = BrushOf(r.BearishBg), BearishFg = BrushOf(r.BearishFg),
                        NeutralBg = BrushOf(r.NeutralBg), NeutralFg = BrushOf(r.NeutralFg),
                    };
                }
                default:
                    return new RowBrushes {
                        BullishBg = Brushes.Transparent, BullishFg = Token("TextBrush"),
                        BearishBg = Brushes.Transparent, BearishFg = Token("TextBrush"),
                        NeutralBg = Brushes.Transparent, NeutralFg = Token("TextBrush"),
                    };
            }
        }
        private void ApplyRowColors(RowColorMode mode, RowColors custom) {
            var b = ResolveRowBrushes(mode, custom);
            // Replaces all six Row* resource entries together, so every direction switches mode at
            // the same moment.
            Resources["RowBullishBg"] = b.BullishBg; Resources["RowBullishFg"] = b.BullishFg;
            Resources["RowBearishBg"] = b.BearishBg; Resources["RowBearishFg"] = b.BearishFg;
            Resources["RowNeutralBg"] = b.NeutralBg; Resources["RowNeutralFg"] = b.NeutralFg;
        }
        // A symbol has no rank, and a time is a moment, so neither colors against a
        // range. Everything else is a number the user can rank one alert against another by.
        private static bool IsColorable(ColumnInfo c) {
            // The three codes are always excluded. Any other column passes when it is numeric or
            // has a percent or dollars format, so a dollars column passes even if IsNumeric
            // returns false.
            return c.InternalCode != "D_Time" && c.InternalCode != "D_Type"
                && c.InternalCode != "D_Desc" && (c.IsNumeric() || c.Format == "percent" || c.Format == "dollars");
        }
        private void ApplyColumnColors() {

            // Once, and only while nothing has been chosen. After that a choice
            // the user has switched off stays off.
            if (!_colors.Chosen && _columns != null) {
                // Only columns with a non-null suggestion get an entry; existing entries for other
                // columns are left as they are.
                foreach (var col in _columns.Where(IsColorable)) {
                    var suggested = ColoringRules.Suggest(col);
                    if (suggested != null) {
                        _colors.Columns[col.InternalCode] = suggested;
                    }
                }
                // Chosen is set even when no column got a suggestion, so this never runs again. If
                // _columns is null, Chosen stays false and suggestions wait for a call that has
                // columns.
                _colors.Chosen = true;
            }
            ApplyColumnStyles();
        }
        private void ApplyColors() {
            // Row brushes go into Resources first, then columns, flashing and striping are
            // restyled from the same _colors.
            ApplyRowColors(_colors.RowMode, _colors.RowCustom);
            ApplyColumnStyles();
            ApplyFlash();
            ApplyStripes();
            // The treemap is redrawn only while the scatter view is showing.
            if (ScatterShown) {
                RefreshTreemap();
            }
        }
        private void ApplyFlash() {
            // Flashing needs both the top-list mode and the FlashChanges setting; turning off
            // either one turns it off.
            AlertCellFlash.SetEnabled(grid, _topList && _colors.FlashChanges);
        }

        // Only a symbol's own window has a row per symbol to zebra
        private void ApplyStripes() {
            // For a top list with stripes off, AlternationCount is 0; for a top list with stripes
            // on, it is 2 and Tag is "StripedRows". Any other window keeps AlternationCount 2 with
            // a null Tag.
            var striped = _topList && _colors.StripedRows;
            grid.AlternationCount = _topList && !striped ? 0 : 2;
            grid.Tag = striped ? "StripedRows" : null;
        }
        #endregion


    }
}
