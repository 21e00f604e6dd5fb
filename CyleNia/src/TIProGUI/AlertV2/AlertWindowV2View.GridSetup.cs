/*
 * Builds and feeds the alert grid. The constructor wires the column fitter, the row collection,
 * the theme and font services, the rail, the treemap and the toast timer, and each load
 * re-registers those resources. SetColumns tears down every grid column and rebuilds it from a
 * ColumnInfo list, then reapplies order, sort display, colors and widths and fits them. AddRows
 * puts rows either newest first or where the arranger places them, grouping by symbol through
 * _bySymbol, trims to MaxRows and marks where shown past rows meet live ones. The status, note,
 * stale and exclusion setters all funnel into UpdateNotice, which picks the notice bar's shape and
 * raises StatusNoteChanged only when the caption note actually changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.AlertV2
{
    public partial class AlertWindowV2View : UserControl
    {
        /// <summary>
        /// Each call of this factory builds a new MarketDataGridQuotes, rather than sharing one
        /// instance.
        /// </summary>
        private Func<IGridQuoteSource> _liveSource = () => new MarketDataGridQuotes();
        /// <summary>
        /// Rows still lit as new; the Loaded handler restarts _litTimer only while this tracker
        /// holds at least one row.
        /// </summary>
        private readonly AlertNewRowTracker<AlertRowV2> _lit = new AlertNewRowTracker<AlertRowV2>();
        private readonly List<ValueColumn> _valueColumns = new List<ValueColumn>();
        private readonly List<HeaderCell> _headers = new List<HeaderCell>();
        /// <summary>
        /// Reset together with _headers and _headerWidths at the start of every SetColumns, so
        /// header fitting starts over for a new column set.
        /// </summary>
        private string _headerFitKey = "";
        private readonly Dictionary<string, double> _headerWidths = new Dictionary<string, double>();
        public bool HistoryAvailable { get; set; } = true;
        private AlertRowV2[] _cardsOrder = new AlertRowV2[0];
        private string _title = "";
        private readonly AlertTimeConverter _timeConverter = new AlertTimeConverter();
        public Func<DateTime> Clock { get; set; } = () => DateTime.Now;
        private string _noteInCaption = "";
        private string _timeMeasuredFor = "";
        private readonly TranslateTransform _railSlide = new TranslateTransform();
        private TreemapSettings _treemap = new TreemapSettings();
        private bool _serverStrongestIsHigh = true;
        private double _noteBlockedAt = double.NaN;
        private bool _sortWidening = true;
        private readonly double[] _sortBlockedAt = new double[] { double.NaN, double.NaN, double.NaN, double.NaN };
        private readonly List<string> _sortTrace = new List<string>();
        private readonly LightDismissGuard _sortGuard = new LightDismissGuard();
        private readonly LightDismissGuard _optionsGuard = new LightDismissGuard();
        private readonly LightDismissGuard _symbolSortGuard = new LightDismissGuard();
        private ScatterData _scatterData = new ScatterData();
        private ScoreCylinderSettings _score = new ScoreCylinderSettings();
        private ScoreCylinderCount _scoreCount = new ScoreCylinderCount();
        private string _scoreNameFull = "";
        public ScoreBarParts ScoreBarRoom { get; private set; } = ScoreBarParts.All;
        private readonly Dictionary<FrameworkElement, Visibility> _listRailWanted = new Dictionary<FrameworkElement, Visibility>();
        private string _lookupText = "";
        private AlertSpeedSettings _speed = AlertSpeedSettings.Live;
        /// <summary>
        /// Keys are column codes, compared ordinally so case or culture never merges two codes.
        /// </summary>
        private readonly Dictionary<string, double> _columnWidths = new Dictionary<string, double>(StringComparer.Ordinal);
        private SymbolPlusSettings _plus = new SymbolPlusSettings();
        private readonly Dictionary<string, OverlayCard> _pickerCards = new Dictionary<string, OverlayCard>();
        private readonly Dictionary<string, object> _overlayParts = new Dictionary<string, object>(StringComparer.Ordinal);
        private AlertColorSettings _colors = new AlertColorSettings();
        private string _colorTab = "Window";
        private readonly Dictionary<string, ValueEditor> _valueEditors = new Dictionary<string, ValueEditor>();
        /// <summary>
        /// The grid's ItemsSource; every add or remove fires OnRowsChanged, which refreshes the
        /// count.
        /// </summary>
        private ObservableCollection<AlertRowV2> _rows = new ObservableCollection<AlertRowV2>();
        private string _noun = "alert";
        private string _nouns = "alerts";
        private readonly AlertRailState _railState = AlertRailState.WithDefaultPin();
        private bool _showGridLines = true;
        private List<string> _columnOrder = new List<string>();
        /// <summary>
        /// For grouping by symbol, the one row currently standing for each symbol; AddArranged,
        /// RemoveLast and ClearRows keep it matched to _rows.
        /// </summary>
        private readonly Dictionary<string, AlertRowV2> _bySymbol = new Dictionary<string, AlertRowV2>();
        /// <summary>
        /// A toast stays up six seconds; the Tick handler stops the timer and hides the pill, and
        /// ShowToast restarts it for each new text.
        /// </summary>
        private readonly DispatcherTimer _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        private string _timeFrameRailDescription = "";
        /// <summary>
        /// InitializeComponent must run first, because the fitter, the ItemsSource and the handlers
        /// below all use named elements such as grid and treemap.
        /// </summary>
        public AlertWindowV2View()
        {
            InitializeComponent();
            _fitter = new AlertGridFitter(grid);
            _fitter.Fitted += FitHeaders;
            _fitter.Fitted += FitTimeColumn;
            _fitter.UserChoseWidth += OnUserChoseWidth;
            _fitter.Fitted += RememberWidthsAtThisSize;
            // The collection is bound before CollectionChanged is hooked, and UpdateCount below
            // covers the starting count.
            grid.ItemsSource = _rows;
            _rows.CollectionChanged += OnRowsChanged;
            // Resumes the lit-row timer on load only when rows are still lit; the next line stops
            // it when the view leaves the tree.
            Loaded += (s, e) => { if (_lit.Count > 0) _litTimer?.Start(); };
            Unloaded += (s, e) => _litTimer?.Stop();
            // Registered before ApplyFontSizes, since FontScale reads "AppFontScale" from these
            // same Resources.
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            ApplyFontSizes();
            InitializeColors();
            InitRailDisplay();
            InitRailDensity();
            ApplyRailEdge();
            ApplyRail(false);
            Loaded += OnLoaded;
            // Undoes what OnLoaded sets up: the service registrations, the font-change handler and
            // the color lock.
            Unloaded += (s, e) =>
            {
                ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Changed -= OnAppFontChanged;
                DetachColorLock();
            };
            // SetStatus also runs UpdateNotice, so the notice bar and caption note start out
            // consistent with "Connecting…".
            UpdateCount();
            SetStatus("Connecting…");
            PreviewKeyDown += OnPreviewKeyDown;
            treemap.Laid += Treemap_Laid;
            treemap.HoverChanged += Treemap_HoverChanged;
            treemap.Activated += Treemap_Activated;
            InitTreemap3D();
            InitScatter();
            // Clears the text as well as collapsing the pill, so a later ShowToast(null) finds
            // nothing stale.
            _toastTimer.Tick += (s, e) => { _toastTimer.Stop(); txtToast.Text = ""; toastPill.Visibility = Visibility.Collapsed; };
        }

        /// <summary>
        /// When the view sits in an HWND-hosted visual tree, its rendering for that window is set
        /// to software only; with no such source this step is skipped.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            var src = PresentationSource.FromVisual(this) as HwndSource;
            if (src?.CompositionTarget != null)
                src.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
            // The resources move with the control to wherever it is shown, so the
            // area's theme and size still apply once it is.
            ModernThemeService.Unregister(Resources);
            ModernThemeService.Register(Resources);
            // Unregistering before registering, like the theme step above, is how this view
            // re-registers its Resources on each load.
            ModernFontService.Unregister(Resources);
            ModernFontService.Register(Resources);
            ApplyFontSizes();
            // Removing before adding keeps exactly one OnAppFontChanged subscription even when
            // Loaded fires more than once.
            ModernFontService.Changed -= OnAppFontChanged;
            ModernFontService.Changed += OnAppFontChanged;
            // Paired with DetachColorLock in the Unloaded handler.
            AttachColorLock();
        }

        /// <summary>
        /// Falls back to 1 when the resource is missing, not a double, or zero or negative; e.g.
        /// 1.25 stays 1.25, while -2 or a string gives 1.
        /// </summary>
        private double FontScale
        {
            get
            {
                var v = Resources["AppFontScale"];
                return v is double d && d > 0 ? d : 1;
            }
        }

        /// <summary>
        /// Each size is its base size times the scale, so at scale 1.5 a grid base of 12 becomes
        /// 18; row height is then recomputed for the new scale.
        /// </summary>
        private void ApplyFontSizes()
        {
            double s = FontScale;
            TokenSlot.Set(Resources, "Aw.GridFontSize", GridBaseFontSize * s);
            TokenSlot.Set(Resources, "Aw.SmallFontSize", SmallBaseFontSize * s);
            TokenSlot.Set(Resources, "Aw.TitleFontSize", TitleBaseFontSize * s);
            ApplyLineSpacing();
        }

        // How tall a grid row is, beyond the text in it.
        private void ApplyLineSpacing()
        {
            // Depends on the chosen line spacing, the font scale and the symbol-plus layout, so a
            // change to any of them needs this rerun.
            TokenSlot.Set(Resources, "Aw.RowMinHeight", AlertLineSpacings.MinHeight(_colors.LineSpacing, FontScale, _plus.Layout));
        }

        /// <summary>
        /// Columns are rebuilt only once some exist, since before the first SetColumns there is
        /// nothing sized by the old font.
        /// </summary>
        private void OnAppFontChanged(object sender, EventArgs e)
        {
            ApplyFontSizes();
            if (_columns != null)
                RebuildColumns();
        }

        /// <summary>
        /// A null name becomes empty, and the same text becomes the control's accessible name.
        /// </summary>
        public void SetTitle(string name)
        {
            _title = name ?? "";
            AutomationProperties.SetName(this, _title);
        }

        public string Title => _title;

        public event Action<string> StatusNoteChanged;
        public string StatusNote => _noteInCaption;

        /// <summary>
        /// Null or empty text hides the pill and stops the timer; any other text shows it and
        /// restarts the countdown, so a new toast gets its full six seconds.
        /// </summary>
        public void ShowToast(string text)
        {
            txtToast.Text = text ?? "";
            toastPill.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            _toastTimer.Stop();
            if (!string.IsNullOrEmpty(text))
                _toastTimer.Start();
        }

        /// <summary>
        /// Every status change reruns UpdateNotice, which decides the news chip, notice bar and
        /// caption note from this text.
        /// </summary>
        public void SetStatus(string text)
        {
            txtStatus.Text = text ?? "";
            UpdateNotice();
        }

        public void SetEmptyText(string text)
        {
            txtEmpty.Text = text ?? "";
        }

        /// <summary>
        /// In top-list mode the time-frame rail button describes the note, going back to its own
        /// description when the note is cleared.
        /// </summary>
        public void SetNote(string text)
        {
            txtHistoryStatus.Text = text ?? "";
            if (_topList)
                AwRail.SetDescription(btnRailTimeFrame, string.IsNullOrEmpty(text) ? _timeFrameRailDescription : text);
        }

        /// <summary>
        /// Dims grid and treemap together to StaleOpacity, and false restores both to fully opaque.
        /// </summary>
        public void SetStale(bool stale)
        {
            double opacity = stale ? StaleOpacity : 1.0;
            grid.Opacity = opacity;
            treemapHost.Opacity = opacity;
        }

        /// <summary>
        /// Null or an empty list hides the chip; otherwise the chip names every list, and the
        /// notice is recomputed either way because the chip counts toward the bar.
        /// </summary>
        public void SetExclusions(IReadOnlyList<string> excludedLists)
        {
            bool any = excludedLists != null && excludedLists.Count > 0;
            if (!any)
            {
                chipExcluded.Visibility = Visibility.Collapsed;
                UpdateNotice();
                return;
            }
            txtExcluded.Text = "Excluding: " + string.Join(", ", excludedLists);
            chipExcluded.ToolTip = "This window leaves out the stocks in "
                + string.Join(", ", excludedLists)
                + ". Change it in Configure > Symbols & lists.";
            // Only the first list that has a flag supplies one; if none does, the flag frame is
            // collapsed.
            var flag = excludedLists.Select(CountryFlags.For).FirstOrDefault(f => f != null);
            imgExcludedFlag.Source = flag;
            excludedFlagFrame.Visibility = flag == null ? Visibility.Collapsed : Visibility.Visible;
            chipExcluded.Visibility = Visibility.Visible;
            UpdateNotice();
        }

        /// <summary>
        /// Reads other controls' visibility, so it must run after any change to btnBackToLive,
        /// btnLoadMore, btnNewestFirst or chipExcluded.
        /// </summary>
        private void UpdateNotice()
        {
            UpdateWatchlistBars();
            var text = txtStatus.Text;
            chipStatus.Visibility = AlertNotice.IsNews(text) ? Visibility.Visible : Visibility.Collapsed;
            bool jump = btnBackToLive.Visibility == Visibility.Visible;
            bool more = btnLoadMore.Visibility == Visibility.Visible;
            bool excluded = chipExcluded.Visibility == Visibility.Visible;
            bool past = AlertNotice.IsPastData(text) || _pastNote != null;
            // The bar is wanted for the AlertNotice conditions or whenever lists are excluded,
            // even if nothing else calls for it.
            bool wanted = AlertNotice.BarWanted(jump, btnNewestFirst.Visibility == Visibility.Visible, more, _speedWaiting > 0, past) || excluded;
            bool foldable = AlertNotice.CanFold(jump, more, _speedWaiting > 0 || _pastNote != null, excluded);
            // The shape is Whole, Line, or neither, which hides both the bar and the line.
            var shape = AlertNotice.ShapeOf(wanted, foldable, _noticeFolded);
            noticeBar.Visibility = shape == AlertNotice.BarShape.Whole ? Visibility.Visible : Visibility.Collapsed;
            noticeLine.Visibility = shape == AlertNotice.BarShape.Line ? Visibility.Visible : Visibility.Collapsed;
            btnFoldNotice.Visibility = foldable ? Visibility.Visible : Visibility.Collapsed;
            string note = AlertNotice.CaptionNote(text);
            // Listeners hear only real changes of the caption note, not every status update.
            if (note == _noteInCaption) return;
            _noteInCaption = note;
            StatusNoteChanged?.Invoke(note);
        }

        /// <summary>
        /// Setting the same value does nothing; a change reruns UpdateNotice to switch between the
        /// whole bar and its folded line.
        /// </summary>
        public bool NoticeFolded
        {
            get { return _noticeFolded; }
            set
            {
                if (_noticeFolded == value) return;
                _noticeFolded = value;
                UpdateNotice();
            }
        }

        /// <summary>
        /// Marked handled so the click stops here instead of bubbling on to elements underneath.
        /// </summary>
        private void FoldNotice_Click(object sender, MouseButtonEventArgs e)
        {
            NoticeFolded = true;
            e.Handled = true;
        }

        private void UnfoldNotice_Click(object sender, MouseButtonEventArgs e)
        {
            NoticeFolded = false;
            e.Handled = true;
        }

        private string _namesShown = "";

        /// <summary>
        /// Joins the shown header texts with "|", e.g. "Symbol|Price|Volume", as a cheap key for
        /// whether any name changed.
        /// </summary>
        private static string NamesOf(IList<ColumnInfo> columns)
            => string.Join("|", columns.Select(c => HeaderText(c, columns)));

        // Change a saved column's own name and every open screen shows it,
        // whether or not its columns changed shape.
        public void RefreshColumnNames()
        {
            // Rebuilds only when columns exist and at least one shown name differs from what the
            // grid last built.
            if (_columns == null || _columns.Count == 0 || NamesOf(_columns) == _namesShown)
                return;
            SetColumns(_columns);
        }

        public void SetColumns(IList<ColumnInfo> columns)
        {
            // Recorded first so RefreshColumnNames compares against exactly this column set.
            _namesShown = NamesOf(columns);
            symbolSortPopup.IsOpen = false;
            _fitter.Clear();
            _valueColumns.Clear();
            _headers.Clear();
            _headerFitKey = "";
            _headerWidths.Clear();
            grid.Columns.Clear();
            _timeColumn = null;
            _columns = columns;
            RememberColumnNames(columns);
            // No sort means no arranger, and AddRows then inserts newest first.
            _arranger = _sort == null ? null : new AlertRowArranger(_sort, columns);
            for (int i = 0; i < columns.Count; i++)
            {
                var col = columns[i];
                // The alert-type column gets a fixed heading, a fixed width of 50 and no resizing
                // or sorting, whatever the column's own name.
                if (col.InternalCode == "D_Type")
                {
                    const string heading = "Alert";
                    var typeHeader = HeaderBlock(heading, AlertColumnAlign.Center);
                    var typeCol = new DataGridTemplateColumn
                    {
                        Header = typeHeader,
                        HeaderStyle = HeaderStyleFor(AlertColumnAlign.Center),
                        CellTemplate = (DataTemplate)FindResource("Aw.TypeCell"),
                        CanUserResize = false,
                        CanUserSort = false
                    };
                    grid.Columns.Add(typeCol);
                    _fitter.AddFixed(typeCol, 50);
                    TrackHeader(typeCol, typeHeader, heading, heading, col, true);
                    continue;
                }
                // The floor is the longest word of the shortened heading, so a column can never be
                // fitted narrower than a word of its header.
                string full = HeaderText(col, columns);
                string shortHeading = HeaderRules.Shorten(full);
                double floor = LongestHeaderWord(shortHeading);
                // Only when symbol-plus is on does the symbol column use the layout's template;
                // otherwise it falls through to a plain text column below.
                if (col.InternalCode == "D_Symbol" && _plus.IsOn)
                {
                    var width = AlertColumnWidths.WithHeader(AlertColumnWidths.ForSymbolPlus(_plus.Layout), floor);
                    var header = HeaderBlock(AlertSymbolSort.WithGlyph(full), AlertColumnAlign.Left);
                    var symbolCol = new DataGridTemplateColumn
                    {
                        Header = header,
                        CellTemplate = SymbolPlusTemplates.Get(_plus.Layout, _plus.Side),
                        SortMemberPath = col.InternalCode
                    };
                    grid.Columns.Add(symbolCol);
                    TrackHeader(symbolCol, header, AlertSymbolSort.WithGlyph(full), AlertSymbolSort.WithGlyph(shortHeading), col);
                    HookSymbolHeading(header);
                    _fitter.Add(symbolCol, width.Preferred, width.Minimum);
                    WatchSymbolPlus(symbolCol);
                    continue;
                }
                // Range values get a template cell, since a text column cannot draw the bar.
                if (IsRange(col))
                {
                    // A value with a stock range becomes a bar with a colored
                    // level, so one glance shows both where it is and how high
                    // it ran.
                    var factory = new FrameworkElementFactory(typeof(PositionInRangeCell));
                    // The binding path holds position i in the incoming list, so cells are matched
                    // by that position, not by where the column is later displayed.
                    factory.SetBinding(PositionInRangeCell.TextProperty,
                        new Binding("Cells[" + i + "]") { Mode = BindingMode.OneWay });
                    factory.SetValue(PositionInRangeCell.AppearanceProperty, _colors.PositionStyle);
                    // Takes the enclosing row's background so the bar can blend with striped or
                    // highlighted rows.
                    factory.SetBinding(PositionInRangeCell.RowBackgroundProperty,
                        new Binding("Background") { Mode = BindingMode.OneWay,
                            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1) });
                    var width = AlertColumnWidths.WithHeader(AlertColumnWidths.ForRange(), floor);
                    var header = HeaderBlock(full, AlertColumnAlign.Center);
                    var rangeCol = new DataGridTemplateColumn
                    {
                        Header = header,
                        HeaderStyle = HeaderStyleFor(AlertColumnAlign.Center),
                        CellTemplate = new DataTemplate { VisualTree = factory },
                        SortMemberPath = col.InternalCode
                    };
                    grid.Columns.Add(rangeCol);
                    TrackHeader(rangeCol, header, full, shortHeading, col);
                    _fitter.Add(rangeCol, width.Preferred, width.Minimum);
                    continue;
                }
                bool right = AlertCellFormatter.IsRightAligned(col);
                var align = AlertColumnAlignment.For(col, false);
                var head = HeaderBlock(full, align);
                // Only the time column wraps and goes through _timeConverter.
                bool wrapping = col.InternalCode == "D_Time";
                var textCol = new DataGridTextColumn
                {
                    Header = head,
                    Binding = new Binding("Cells[" + i + "]")
                    {
                        Mode = BindingMode.OneWay,
                        Converter = wrapping ? _timeConverter : null
                    },
                    ElementStyle = CellStyleFor(col, right, i),
                    SortMemberPath = col.InternalCode
                };
                // Copying takes the raw cell value, bypassing the converter used for display.
                if (wrapping)
                    textCol.ClipboardContentBinding = new Binding("Cells[" + i + "]") { Mode = BindingMode.OneWay };
                var width2 = AlertColumnWidths.WithHeader(AlertColumnWidths.For(col, WrapsText), floor);
                var style = HeaderStyleFor(align);
                if (style != null) textCol.HeaderStyle = style;
                grid.Columns.Add(textCol);
                if (wrapping)
                    WatchTime(textCol);
                TrackHeader(textCol, head, full, shortHeading, col);
                _fitter.Add(textCol, width2.Preferred, width2.Minimum);
                // Right-aligned values and the symbol column are watched further, the symbol one
                // flagged as such.
                if (right || col.InternalCode == "D_Symbol")
                    WatchValues(i, textCol, col.InternalCode == "D_Symbol");
            }
            // Runs after every column exists, because it needs grid.Columns to line up one to one
            // with _columns.
            ApplyColumnOrder();
            UpdateSortUi();
            ApplyColumnColors();
            ApplyColumnWidths();
            _fitter.Fit();
            RefreshTreemap();
            // The treemap and score bar are refreshed because they depend on the new columns.
            RefreshScoreBar();
        }

        /// <summary>
        /// Null becomes an empty order; this only stores it, and it takes effect on the next
        /// SetColumns.
        /// </summary>
        public void SetColumnOrder(IEnumerable<string> codes)
            => _columnOrder = codes?.ToList() ?? new List<string>();

        // Shows the columns in the order the user chose, rather than the
        // order they arrive in.
        private bool _applyingOrder;

        /// <summary>
        /// Gives up unless grid and column list match in count and there are at least two columns
        /// to order.
        /// </summary>
        private void ApplyColumnOrder()
        {
            if (_columns == null || grid.Columns.Count != _columns.Count || grid.Columns.Count < 2) return;
            var wanted = AlertConfigColumns.DisplayOrder(
                _columns.Select(c => c.InternalCode).ToList(), _columnOrder);
            // Raised while DisplayIndex is being set so Grid_ColumnReordered ignores moves made
            // here; finally clears it even if a move throws.
            _applyingOrder = true;
            try
            {
                // DisplayOrder yields column indices; only columns not already in place are moved,
                // e.g. wanted [2,0,1] sets column 2 to display index 0.
                for (int i = 0; i < wanted.Count; i++)
                    if (grid.Columns[wanted[i]].DisplayIndex != i)
                        grid.Columns[wanted[i]].DisplayIndex = i;
            }
            finally { _applyingOrder = false; }
        }

        /// <summary>
        /// Records a reorder the user made by dragging, and ignores the ones ApplyColumnOrder
        /// makes.
        /// </summary>
        private void Grid_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            if (_applyingOrder || _columns == null || grid.Columns.Count != _columns.Count) return;
            // Each grid column's position in grid.Columns is its index in _columns, as SetColumns
            // builds them, so sorting by DisplayIndex yields codes in the order shown.
            var order = grid.Columns.OrderBy(c => c.DisplayIndex)
                .Select(c => _columns[grid.Columns.IndexOf(c)].InternalCode).ToList();
            _columnOrder = order;
            ColumnOrderChanged?.Invoke(order);
        }

        /// <summary>
        /// Right alignment wins over the symbol and time styles; later steps each wrap the chosen
        /// style in a derived one.
        /// </summary>
        private Style CellStyleFor(ColumnInfo c, bool right, int index = -1)
        {
            var style = (Style)FindResource(right ? "Aw.CellRight"
                : c.InternalCode == "D_Symbol" ? "Aw.CellSymbol"
                : c.InternalCode == "D_Time" ? "Aw.CellTime"
                : "Aw.CellLeft");
            // The time cell's tooltip shows the raw cell text, not the converted display value.
            if (c.InternalCode == "D_Time" && index >= 0)
            {
                var styled = new Style(typeof(TextBlock), style);
                styled.Setters.Add(new Setter(ToolTipProperty,
                    new Binding("Cells[" + index + "]") { Mode = BindingMode.OneWay }));
                style = styled;
            }
            // Flashing is added only for right-aligned values in top-list mode.
            if (right && _topList && index >= 0)
            {
                var styled = new Style(typeof(TextBlock), style);
                AlertCellFlash.AddTo(styled, index);
                style = styled;
            }
            // Wrapping applies only to left text columns while rows are tall; the cap is two lines
            // plus one, e.g. a 15.4 line gives ceiling(30.8)+1 = 32.
            if (right || c.InternalCode == "D_Symbol" || !WrapsText) return style;
            double line = LineHeight();
            return new Style(typeof(TextBlock), style)
            {
                Setters =
                {
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                    new Setter(MaxHeightProperty, Math.Ceiling(line * 2) + 1)
                }
            };
        }

        /// <summary>
        /// True only with symbol-plus on and a layout whose row height is positive.
        /// </summary>
        private bool WrapsText => _plus.IsOn && SymbolPlusLayouts.RowHeight(_plus.Layout) > 0;

        private static string HeaderText(ColumnInfo column, IList<ColumnInfo> all)
            => ColumnNames.Shown(column, all);

        public void AddRows(IEnumerable<AlertRowV2> rows, bool live = false)
        {
            // Materialized once, since the batch is walked several times below.
            var batch = rows as List<AlertRowV2> ?? rows.ToList();
            // Live batches only: a window's own history, or rows that come
            // back to follow a change of sort, would flash a whole screen.
            bool showNew = live && LightNewRows(batch);
            // Only live batches outside top-list mode collect rows for LiveAlertsAdded.
            var shown = live && !_topList ? new List<AlertRowV2>(batch.Count) : null;
            foreach (var r in batch)
            {
                EnsurePlus(r);
                // Every row gets a new, increasing sequence number in arrival order.
                r.Sequence = ++_sequence;
                if (_arranger == null)
                {
                    _rows.Insert(NewestFirstIndex(r), r);
                    shown?.Add(r);
                }
                else
                    AddArranged(r, shown);
            }
            while (_rows.Count > MaxRows) RemoveLast();
            // The first live batch after past rows are shown marks where the past ends.
            if (live && _pastNote != null)
                MarkLiveEdge();
            GrowForValues(batch);
            PrioritizeLogos();
            // Slides rows in only when new rows were lit and the chosen new-row cue is one that
            // slides.
            if ((showNew) && AlertNewRowCues.Slides(_colors.NewRowCue))
                SlideRowsIn(batch.Count);
            // The event fires only when at least one row was actually shown, so a batch replaced
            // or dropped by grouping can raise nothing.
            if (shown != null && shown.Count > 0)
                LiveAlertsAdded?.Invoke(shown);
        }

        public event Action<IReadOnlyList<AlertRowV2>> LiveAlertsAdded;

        // Into a view that arranges and groups, a row goes into its place among
        // those already there. Grouping by symbol takes the place the
        // symbol's earlier row had, so a symbol shown once keeps showing once.
        private void AddArranged(AlertRowV2 row, List<AlertRowV2> shown)
        {
            // Rows with no symbol are never grouped and are simply inserted.
            if (_arranger.Grouping != SortGrouping.None && !string.IsNullOrEmpty(row.Symbol))
            {
                if (_bySymbol.TryGetValue(row.Symbol, out var existing))
                {
                    // When the arranger keeps the existing row, the new one is dropped and never
                    // reaches _rows or shown.
                    if (!_arranger.Replaces(row, existing))
                        return;
                    _rows.Remove(existing);
                    shown?.Remove(existing);
                }
                _bySymbol[row.Symbol] = row;
            }
            // Replaced or not, the row goes at the index the arranger computes from the rows now
            // present.
            _rows.Insert(_arranger.InsertIndex(_rows, row), row);
            shown?.Add(row);
        }

        private void RemoveLast()
        {
            // Always takes the last row, which is the oldest in newest-first order.
            var removed = _rows[_rows.Count - 1];
            _rows.RemoveAt(_rows.Count - 1);
            // The symbol's newer row, put there by grouping, stays; only the
            // one being taken off has to stop being the symbol's anchor.
            if (!string.IsNullOrEmpty(removed.Symbol) && _bySymbol.TryGetValue(removed.Symbol, out var at) && at == removed)
                _bySymbol.Remove(removed.Symbol);
        }

        // Forget what we have: a window's own history, or the older point
        // of a saved view, before putting a window at a new point in time.
        public void ClearRows()
        {
            // Clears the symbol anchors too, so the next grouped row of any symbol starts fresh.
            _rows.Clear();
            _bySymbol.Clear();
            // The note is cleared and the notice recomputed only if past rows had been shown.
            if (_pastNote != null)
            {
                _pastNote = null;
                txtHistoryStatus.Text = "";
                UpdateNotice();
            }
            RefreshTreemap();
        }

        public bool PastShown => _pastNote != null;

        // A saved view opens showing the one change and everything up to it,
        // the way a window's own past does, and the note says where it ends.
        public void ShowPastRows(IList<AlertRowV2> oldestFirst, string asOf, string day = null)
        {
            // Works only on an empty window, and null or empty input does nothing.
            if (oldestFirst == null || oldestFirst.Count == 0 || _rows.Count > 0) return;
            foreach (var row in oldestFirst)
                row.IsPast = true;
            AddRowsAtOnce(oldestFirst);
            // Clearing the flag lets MarkLiveEdge mark this past exactly once.
            _pastEdgeMarked = false;
            _pastDay = day;
            _pastNote = AlertPastRows.WaitingNote(asOf);
            txtHistoryStatus.Text = _pastNote;
            UpdateNotice();
        }

        // The window has reached now: the newest of the change starts where
        // the window's life starts, and the note says so.
        private void MarkLiveEdge()
        {
            // Waits until past rows are shown, not yet marked, and at least one live row has
            // arrived.
            if (_pastNote == null || _pastEdgeMarked || !_rows.Any(r => !r.IsPast))
                return;
            // The first past row in the current row order is the one flagged as the live edge.
            var oldest = _rows.FirstOrDefault(r => r.IsPast);
            _pastEdgeMarked = true;
            if (oldest != null)
                oldest.LiveEdge = true;
            // The note gets the time from Clock and the day given to ShowPastRows.
            _pastNote = AlertPastRows.LiveNote(Clock(), _pastDay);
            txtHistoryStatus.Text = _pastNote;
            UpdateNotice();
        }

        // How many changes the window is showing, for the settings that
        // judge a change by such a count.
        public int RowCount => _rows.Count;
        /// <summary>
        /// The live collection itself, exposed read-only, so callers see later changes.
        /// </summary>
        public IReadOnlyList<AlertRowV2> Rows => _rows;

        private void OnRowsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
            => UpdateCount();

        /// <summary>
        /// Null is allowed; the sort display is refreshed to reflect the new setting.
        /// </summary>
        public void SetNoRepeatStatus(int? minutes)
        {
            _noRepeatMinutes = minutes;
            UpdateSortUi();
        }
    }
}
