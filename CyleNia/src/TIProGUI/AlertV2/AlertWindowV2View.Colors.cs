namespace CyleNia.TIProGUI.AlertV2 {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;

    using ModernTheme;

    public partial class AlertWindowV2View {

        // The palette and the accent come off this window's resources, which fall through
        // to the application's.
        public ModernPalette ThemePalette { get { return ModernThemeService.PaletteFor(Resources); } }
        public Color ThemeAccent { get { return ModernThemeService.AccentFor(Resources); } }

        // True when this window has colours of its own on its resources, as opposed to
        // following the application's.
        public bool HasOwnTheme { get { return ModernThemeService.HasOwn(Resources); } }
        public string OwnThemeName { get { return ModernThemeService.OwnPalette(Resources)?.Name; } }
        public string OwnAccentName {
            get {
                var accent = ModernThemeService.OwnAccent(Resources);
                // Null when no own accent is set, and also when the colour matches no named
                // accent.
                return accent == null ? null : ModernAccent.Of(accent.Value)?.Name;
            }
        }
        public System.Drawing.Color? OwnAccentColor {
            get {
                var accent = ModernThemeService.OwnAccent(Resources);
                return accent == null ? (System.Drawing.Color?)null : System.Drawing.Color.FromArgb(accent.Value.A, accent.Value.R, accent.Value.G, accent.Value.B);
            }
        }

        // Raised once this window's own colours have been applied.
        public event EventHandler OwnThemeChanged;

        // Colours of this window's own that win for everything inside it. A blank name
        // leaves that part to follow the application.
        public void SetOwnTheme(string paletteName, string accentName) {
            // The names are trimmed before lookup. A name that matches nothing gives null too, and
            // that part then follows the application, the same as a blank name.
            var palette = string.IsNullOrWhiteSpace(paletteName) ? null : FindPalette(paletteName.Trim());
            var accent = string.IsNullOrWhiteSpace(accentName) ? (Color?)null : FindAccent(accentName.Trim());
            ModernThemeService.SetOwn(Resources, palette, accent);
            OwnThemeApplied();
        }

        // Case-blind, and with or without the spaces in the name.
        internal static ModernPalette FindPalette(string name) {
            // "Dark Blue" is found by "dark blue" or by "darkblue"; the first palette that matches
            // wins.
            return ModernPalette.All.FirstOrDefault(p =>
                string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Name.Replace(" ", ""), name, StringComparison.OrdinalIgnoreCase));
        }

        // Case-blind, by name.
        internal static Color? FindAccent(string name) {
            var accent = ModernAccent.All.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            return accent == null ? (Color?)null : accent.Color;
        }

        // The rest of a change once the resources carry it: recolour the window's own
        // chrome, its views and cards, and tell the widgets.
        private void OwnThemeApplied() {
            // The chrome is recoloured first, then each view and card. The event is raised last,
            // so listeners see everything already repainted.
            ApplyColors();
            treemap.RefreshTheme();
            treemap3d.Repaint();
            scatter.RefreshTheme();
            _colorsCard?.RefreshTheme();
            _shareCard?.RefreshTheme();
            _actionsFloating?.RefreshTheme();
            OwnThemeChanged?.Invoke(this, EventArgs.Empty);
        }

        #region Server sort

        public TopListV2.TreemapSettings Treemap {
            // Both the getter and the setter copy, so a caller holding the settings cannot change
            // this window's settings without going through ApplyTreemap.
            get { return _treemap.Copy(); }
            set { _treemap = (value ?? new TopListV2.TreemapSettings()).Copy(); ApplyTreemap(); }
        }
        public event Action TreemapChanged;

        public void SetServerSort(string code, bool strongestIsHigh = true) {
            // Setting the same code and direction again does nothing, which avoids rebuilding the
            // tiles.
            if (_serverSort == code && _serverStrongestIsHigh == strongestIsHigh) return;
            _serverSort = code;
            _serverStrongestIsHigh = strongestIsHigh;
            RefreshTreemap();
        }

        #endregion

        #region Treemap

        public void ToggleTreemap() {
            _treemap.On = !_treemap.On;
            // The 3D option belongs to the TreeMap itself, so switching it off switches that off too.
            if (!_treemap.On) _treemap.Scatter = false;
            ApplyTreemap();
            TreemapChanged?.Invoke();
        }

        private void ApplyTreemap() {
            // Offered only over the patterns of a TopList, since it draws from their cells, and
            // out of the way of a race, which has a screen of its own.
            var shown = _treemap.On && _topList && !_raceShown;
            // The grid is hidden rather than collapsed, so it keeps its layout size while the map,
            // race or cards cover it.
            grid.Visibility = shown || _raceShown || CardsShowing ? Visibility.Hidden : Visibility.Visible;
            treemapHost.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            if (!shown) { CloseTreemapSort(); CloseTreemapOptions(); }
            ShowScatterInPlaceOfTiles();

            // The smallest size as the choice it is.
            _buildingTreemap = true;
            try {
                (_treemap.Smallest == TopListV2.TreemapSmallest.Off ? treemapOff
                    : _treemap.Smallest == TopListV2.TreemapSmallest.Small ? treemapSmall
                    : _treemap.Smallest == TopListV2.TreemapSmallest.Large ? treemapLarge : treemapMedium).IsChecked = true;
            } finally { _buildingTreemap = false; }

            // The 3D map is switched at once here, with no fade, because the whole view may just
            // have changed.
            ShowTreemap3D(true);
            RefreshViewRailItem();
            ApplyScoreBar();
            RefreshTreemap();
        }

        // The control that draws itself up in 3D, dropped into the host's second slot.
        private void InitTreemap3D() {
            treemap3d.Source = treemap;
            treemap3d.HoverChanged += Treemap_HoverChanged;
            treemap3d.Activated += Treemap_Activated;
            // The flat map fades with the headline, so the two never sit on top of each other.
            treemap3d.Faded += shown => {
                treemap.Opacity = shown;
                // Below half opacity the flat map stops taking the pointer, so hover and clicks go
                // to the 3D map shown above it.
                treemap.IsHitTestVisible = shown > 0.5;
            };
        }

        public bool Treemap3DShown { get { return treemap3d.Wanted; } }

        // True when the choice is on offer at all, which is when its control ought to show on a pill.
        public bool Treemap3DOffered { get { return _treemap.On && _topList && !_raceShown && !ScatterShown; } }

        // Whether the TreeMap is set to be drawn up in 3D, whether or not it is showing right now.
        public bool TreemapIsThreeD { get { return _treemap.ThreeD; } }

        // Sets the 3D choice, but only while it is on offer.
        public void SetTreemap3D(bool on) {
            // Nothing happens unless the option is offered and the value actually changes, so
            // TreemapChanged is raised only for real changes.
            if (!Treemap3DOffered || _treemap.ThreeD == on) return;
            _treemap.ThreeD = on;
            ShowTreemap3D(false);
            TreemapChanged?.Invoke();
        }

        // 3D or 2D, and whether it is on at all. Off, the pill's button is the way back.
        private void Treemap3D_Click(object sender, RoutedEventArgs e) {
            // Unlike SetTreemap3D this toggles with no check that the option is offered;
            // ShowTreemap3D still keeps the 3D map hidden unless every condition holds.
            _treemap.ThreeD = !_treemap.ThreeD;
            ShowTreemap3D(false);
            TreemapChanged?.Invoke();
        }

        // Shows or hides the 3D map, at once when asked to or when it is not on screen.
        private void ShowTreemap3D(bool atOnce) {
            var up = _treemap.ThreeD && _treemap.On && _topList && !_raceShown && !ScatterShown;
            // If the host is off screen or the control is not loaded, the change is made at once,
            // since a fade nobody can see would only delay it.
            treemap3d.Show(up, atOnce || !treemap3d.IsLoaded || !treemapHost.IsVisible);
            // The title IS the thing it does, in the language the pill's other buttons already use.
            btnTreemap3D.Content = _treemap.ThreeD ? "2D" : "3D";
            btnTreemap3D.ToolTip = _treemap.ThreeD ? "Lay the tiles flat again" : "Stand the tiles up in 3D, each as tall as its value in the column the list is sorted on";
        }

        private string TreemapSizeName() {
            return _treemapSizeBy != null ? HeaderText(_treemapSizeBy, _columns ?? new List<CyleNia.ZenbeLio.ColumnInfo>()) : "a column";
        }

        private void RefreshTreemap() {
            // Nothing can be sized until the columns have arrived; the next refresh after they
            // arrive does the work.
            if (!_treemap.On || !_topList || _columns == null) return;
            // The size column is worked out from the saved choice, the client sort and the server
            // sort, in whatever order Resolve uses; the colour column comes only from the server
            // sort.
            _treemapSizeBy = TopListV2.TreemapSizing.Resolve(_treemap.SizeColumn, _sort?.ColumnCode, _serverSort, _columns);
            _treemapColorBy = TopListV2.TreemapSizing.ColorColumn(_serverSort, _columns);
            if (ScatterShown) RefreshScatter();
            else treemap.SetEntries(TopListV2.TreemapSizing.Entries(_rows, _columns, _treemapSizeBy, _treemapColorBy, _serverStrongestIsHigh), _treemap.Smallest);
            RefreshTreemapSort();
            RefreshViewRailItem();
            ShowTreemapNote();
            ShowTreemapHover();
        }

        // The note tells the person the tiles are a summary, and says how much detail is
        // being left out when the window is too small to show all of it.
        private void ShowTreemapNote() {
            if (ScatterShown) ShowScatterNote();
            else {
                txtTreemapNote.ToolTip = null;
                txtTreemapNote.Text = TopListV2.TreemapSizing.Note(_treemapShown, _treemapNotShown, _rows.Count);
            }
            FitTreemapNote();
        }

        // The note shows only when the strip's buttons sit on one line with room to spare for
        // it; the sort button's wording steps down to a shorter level when the buttons wrap,
        // and back up once the strip has widened enough.
        private void TreemapStrip_SizeChanged(object sender, SizeChangedEventArgs e) { FitTreemapNote(); }
        private void TreemapStripPart_SizeChanged(object sender, SizeChangedEventArgs e) { FitTreemapNote(); }
        private void TreemapNote_SizeChanged(object sender, SizeChangedEventArgs e) { FitTreemapNote(); }
        private void FitTreemapNote() {
            // Width changes under half a unit are treated as no change, so layout rounding does
            // not flip the widening direction back and forth.
            const double slop = 0.5;
            var strip = treemapStrip.ActualWidth;
            var buttons = treemapStripButtons.Children.OfType<Button>().Where(b => b.Visibility != Visibility.Collapsed).ToList();
            var fits = true;
            // Until every visible button has been measured the note is left visible, so a
            // half-finished layout cannot hide it.
            if (strip > 0 && buttons.Count > 0 && buttons.All(b => b.ActualWidth > 0)) {
                double top = buttons[0].TranslatePoint(new Point(0, 0), treemapStripButtons).Y;
                // The buttons count as one line when every button's top sits within half a unit of
                // the first button's top.
                bool inline = buttons.All(b => Math.Abs(b.TranslatePoint(new Point(0, 0), treemapStripButtons).Y - top) < .5);
                var controls = buttons.Sum(b => b.ActualWidth + b.Margin.Left + b.Margin.Right);
                var controlsBtn = btnTreemapOptions.ActualWidth + btnTreemapOptions.Margin.Left + btnTreemapOptions.Margin.Right;
                bool noteShown = txtTreemapNote.Visibility == Visibility.Visible && txtTreemapNote.ActualWidth > 0;

                // The direction the strip has been moving, which is what decides when a wording
                // that was blocked at this width is worth another try at the next one.
                if (strip > _sortLastStrip + slop) _sortWidening = true;
                else if (strip < _sortLastStrip - slop) _sortWidening = false;
                _sortLastStrip = strip;

                // When the buttons wrap, the sort wording drops a level; it comes back only while
                // the strip is widening, past the width it was blocked at, and when it fits.
                if (_sortTexts != null && btnTreemapSort.Visibility == Visibility.Visible) {
                    // Returning after a step down lets the next SizeChanged measure the shorter
                    // wording before anything else is decided.
                    if (!inline && !noteShown && _sortLevel < _sortTexts.Length - 1) {
                        // The width at which this level wrapped is remembered, so the longer
                        // wording is not tried again until the strip is at least 16 units wider
                        // than that.
                        _sortBlockedAt[_sortLevel] = strip;
                        SetSortLevel(_sortLevel + 1, "wrapped");
                        return;
                    }
                    if (inline && _sortLevel > 0 && _sortWidening) {
                        var restore = _sortLevel - 1;
                        bool blocked = !double.IsNaN(_sortBlockedAt[restore]) && strip < _sortBlockedAt[restore] + 16;
                        // The extra width the longer wording would need; for example, texts 120
                        // and 80 wide mean 40 more is needed on top of the current controls.
                        var growing = SortTextWidth(_sortTexts[restore]) - SortTextWidth(_sortTexts[_sortLevel]);
                        if (!blocked && TopListV2.TreemapSizing.NoteFits(strip, controls + growing, controlsBtn, 16)) { SetSortLevel(restore, "room"); return; }
                    }
                    // Once the buttons fit on one line at this level, its old blocked width is
                    // forgotten.
                    if (inline) _sortBlockedAt[_sortLevel] = double.NaN;
                }

                // The width the note took when it was last drawn is kept, so later checks do not
                // need to measure the same text again.
                if (inline && noteShown) { _noteDrawnText = txtTreemapNote.Text; _noteDrawnWidth = txtTreemapNote.ActualWidth + txtTreemapNote.Margin.Left + txtTreemapNote.Margin.Right; }
                if (!inline && noteShown) _noteBlockedAt = strip;
                bool blockedSmaller = !double.IsNaN(_noteBlockedAt) && strip < _noteBlockedAt + 16;
                // A changed text has no drawn width on record yet, so a new probe measures it
                // off-screen.
                var naturalWidth = _noteDrawnText == txtTreemapNote.Text ? _noteDrawnWidth : NaturalNoteWidth();
                // The note shows only with the full sort wording, on a single line, and with a
                // 16-unit margin beyond its natural width.
                fits = inline && !blockedSmaller && _sortLevel == 0
                    && TopListV2.TreemapSizing.NoteFits(strip, controls, controlsBtn, naturalWidth + 16);
                if (inline && noteShown && fits) _noteBlockedAt = double.NaN;
            }
            var want = fits ? Visibility.Visible : Visibility.Collapsed;
            if (txtTreemapNote.Visibility != want) txtTreemapNote.Visibility = want;
        }

        // What the note would be wide at its tightest. The label itself limits how far it
        // can be squeezed, so its size over one line of text with nothing allowed to trim
        // it is as small as it can get.
        private double NaturalNoteWidth() {
            var probe = new TextBlock { Style = txtTreemapNote.Style, Text = txtTreemapNote.Text, FontSize = txtTreemapNote.FontSize, FontFamily = txtTreemapNote.FontFamily, Margin = txtTreemapNote.Margin, MaxWidth = txtTreemapNote.MaxWidth, TextWrapping = TextWrapping.NoWrap, TextTrimming = txtTreemapNote.TextTrimming };
            probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return probe.DesiredSize.Width;
        }

        // The pill shows what the tile under the pointer is made of, at the top or the
        // bottom depending on where the pointer is.
        private void ShowTreemapHover() {
            if (ScatterShown) { ShowScatterHover(); return; }
            if (_treemapHover == null) { treemapHoverPill.Visibility = Visibility.Collapsed; return; }
            txtTreemapHover.Text = TopListV2.TreemapSizing.Details(_treemapHover, TreemapSizeName(), null, _treemapColorBy != null ? HeaderText(_treemapColorBy, _columns ?? new List<CyleNia.ZenbeLio.ColumnInfo>()) : null);
            var over = treemap3d.Wanted ? (FrameworkElement)treemap3d : treemap;
            // NaN is passed as the pointer when the pointer is off the map; HoverAtTop then
            // decides the pill's side without a position.
            var pointer = over.IsMouseOver ? Mouse.GetPosition(over) : new Point(double.NaN, double.NaN);
            treemapHoverPill.VerticalAlignment = TopListV2.TreemapSizing.HoverAtTop(pointer.Y, treemap.ActualHeight) ? VerticalAlignment.Top : VerticalAlignment.Bottom;
            treemapHoverPill.Visibility = Visibility.Visible;
        }

        private void Treemap_Laid(int shown, int notShown) {
            _treemapShown = shown;
            _treemapNotShown = notShown;
            ShowTreemapNote();
        }

        private void Treemap_HoverChanged(TopListV2.TreemapEntry entry) {
            _treemapHover = entry;
            ShowTreemapHover();
        }

        // Passes the tile's row on, as a row of the grid would be.
        private void Treemap_Activated(TopListV2.TreemapEntry entry, bool doubleClick) {
            if (entry?.Row != null) RowActivated?.Invoke(entry.Row, doubleClick);
        }

        private void TreemapSmallest_Checked(object sender, RoutedEventArgs e) {
            if (_buildingTreemap) return;
            TopListV2.TreemapSmallest size;
            // A tag that does not parse, or picks the size already in use, is ignored and nothing
            // is refreshed.
            if (!Enum.TryParse((string)((RadioButton)sender).Tag, out size) || size == _treemap.Smallest) return;
            _treemap.Smallest = size;
            RefreshTreemap();
            TreemapChanged?.Invoke();
        }

        private string ServerSortName() {
            if (string.IsNullOrEmpty(_serverSort)) return "the server's ranking";
            var column = _columns?.FirstOrDefault(c => c.InternalCode == _serverSort);
            if (column != null) return HeaderText(column, _columns);
            // A code whose column this window has not been given may still have a name
            // remembered from columns seen before.
            return KnownColumnNames.TryGetValue(_serverSort, out var known) ? known : "the server's ranking";
        }

        private static void RememberColumnNames(IList<CyleNia.ZenbeLio.ColumnInfo> columns) {
            if (columns == null) return;
            foreach (var column in columns) {
                if (string.IsNullOrEmpty(column?.InternalCode)) continue;
                var name = HeaderText(column, columns);
                // Names are kept in a static table across windows, and a later name for the same
                // code replaces the earlier one.
                if (!string.IsNullOrWhiteSpace(name)) KnownColumnNames[column.InternalCode] = name;
            }
        }

        private void RefreshTreemapSort() {
            var sorted = _sort != null ? _columns?.FirstOrDefault(c => c.InternalCode == _sort.ColumnCode) : null;
            var texts = TopListV2.TreemapSizing.SortButtonTexts(_sort,
                sorted != null ? HeaderText(sorted, _columns) : _sort != null ? AlertSymbolSort.TitleOf(_sort.ColumnCode) : null,
                ServerSortName());
            // A change in wording makes the old blocked widths meaningless, so they are all
            // cleared.
            if (_sortTexts == null || !_sortTexts.SequenceEqual(texts)) {
                _sortTexts = texts;
                for (var i = 0; i < _sortBlockedAt.Length; i++) _sortBlockedAt[i] = double.NaN;
            }
            // The level is clamped so it stays inside a wording list that may now be shorter.
            SetSortLevel(Math.Min(_sortLevel, _sortTexts.Length - 1));
        }

        private void SetSortLevel(int level, string why = "refresh") {
            if (level != _sortLevel || _sortTrace.Count == 0) {
                _sortTrace.Add(why + ": " + _sortLevel + " > " + level + " at strip " + treemapStrip.ActualWidth.ToString("0.0")
                    + " (last " + _sortLastStrip.ToString("0.0") + ", widening " + _sortWidening + ")");
                // The trace keeps only the last 40 changes.
                if (_sortTrace.Count > 40) _sortTrace.RemoveAt(0);
            }
            // The XAML tool tip is saved on the first call so that it can go back on the button at
            // level 0.
            if (_sortToolTipBase == null) _sortToolTipBase = btnTreemapSort.ToolTip;
            _sortLevel = level;
            btnTreemapSort.Content = _sortTexts[level];
            // In full it is the control's own tool tip; shortened, the full wording is put
            // in front of it.
            btnTreemapSort.ToolTip = level == 0 ? _sortToolTipBase : _sortTexts[0].Replace(ScoreNameArrow, "") + "\n\n" + _sortToolTipBase;
        }

        // How wide a wording is once laid out, in the sort button's font.
        private double SortTextWidth(string text) {
            var ft = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new System.Windows.Media.Typeface(btnTreemapSort.FontFamily, btnTreemapSort.FontStyle, btnTreemapSort.FontWeight, btnTreemapSort.FontStretch),
                btnTreemapSort.FontSize, System.Windows.Media.Brushes.Black, System.Windows.Media.VisualTreeHelper.GetDpi(btnTreemapSort).PixelsPerDip);
            return ft.WidthIncludingTrailingWhitespace;
        }

        #endregion
    }
}
