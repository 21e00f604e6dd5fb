/*
 * Drives the alert grid's live quotes, marks and slides in newly arrived rows, maps the color
 * draft to its radio buttons and back, and fits column headers to their columns. Live quotes run
 * on a DispatcherTimer that starts on Loaded and stops on Unloaded, and each tick hands the
 * current rows and columns to a GridQuoteOverlay. New rows get a cue with a shared expiry, and a
 * separate half-second timer clears expired cues and stops once none remain. The Show*Choice
 * methods check a radio from the draft, and the *_Checked handlers write the draft back unless it
 * is null or _buildingColors is set. Header fitting measures text with FormattedText at the view's
 * DPI, caches widths per size and text, and skips a refit when the font size and every column's
 * room are unchanged.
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
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.ModernCollaborate;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.TIProGUI.TopListV2;
using CyleNia.TIProGUI.WatchlistV2;

namespace CyleNia.TIProGUI.AlertV2
{
    public partial class AlertWindowV2View : UserControl
    {
        /// <summary>
        /// Created once by EnableLiveQuotes and given the rows and columns on each timer tick.
        /// </summary>
        private GridQuoteOverlay _liveQuotes;
        private Func<ColumnInfo, RowData, string> _liveFormat;
        private Func<bool> _liveWanted;
        /// <summary>
        /// Ticks every GridQuoteOverlay.BeatMs milliseconds, and only while the view is loaded.
        /// </summary>
        private DispatcherTimer _liveTimer;
        /// <summary>
        /// Half-second timer that clears expired new-row cues; it is created on the first lit batch
        /// and then reused.
        /// </summary>
        private DispatcherTimer _litTimer;
        /// <summary>
        /// Rows panel found in the grid's visual tree; it is looked up again once it is missing or
        /// no longer loaded.
        /// </summary>
        private DataGridRowsPresenter _rowsPanel;
        /// <summary>
        /// Transform on the rows panel whose Y is animated from a negative lift back to zero.
        /// </summary>
        private TranslateTransform _slide;
        private const double MostAColumnGrows = 150d;
        private const double MostAPlusColumnGrows = 240d;
        private const double CardsWidth = 168d;
        private const double CardsHeight = 104d;
        private const double CardsLine = 38d;
        private const double ChartsWidth = 320d;
        private const double ChartsHeight = 208d;
        private const double ChartsLine = 132d;
        private const double CardGap = 8d;
        private AlertRowV2 _pickedCard;
        private int _cardsAcross;
        private List<List<AlertRowV2>> _cardRows;
        private DataGridColumn _timeColumn;
        private double _timeFull;
        private double _timeFullWrapped;
        private double _timeAndPeriod;
        private const double TimeSlack = 1.5;
        private AlertRailEdge _railEdge;
        private string _railMetricsKey;
        private bool _applyingRail;
        private bool _railPress;
        private bool _railDragging;
        private bool _railPickerBuilding;
        private Point _railPressAt;
        private AlertRailEdge? _railTarget;
        private AlertRailDisplay _railDisplay;
        private AlertRailAutoHider _autoHide;
        private bool _railCardHolds;
        private ContextMenu _railMenu;
        private bool _railNarrow;
        private bool _railAskedFor;
        private IDisposable _cardLock;
        private IDisposable _railLock;
        private string _serverSort;
        private ColumnInfo _treemapColorBy;
        private ColumnInfo _treemapSizeBy;
        private bool _buildingTreemap;
        private int _treemapShown;
        private int _treemapNotShown;
        private TreemapEntry _treemapHover;
        private const double NoteSlack = 16d;
        private const double NoteRetryGap = 16d;
        private string _noteDrawnText;
        private double _noteDrawnWidth;
        private string[] _sortTexts;
        private int _sortLevel;
        private object _sortToolTipBase;
        private double _sortLastStrip;
        private const double TreemapOptionsWidth = 320d;
        private TextBlock _symbolSortAnchor;
        private ScatterPoint _scatterHover;
        private int _scatterShownCount;
        private int _scatterNotShown;
        private int _scatterNoPosition;
        private ScatterChoice? _scatterChoiceOpen;
        private bool _scoreEnabled;
        private ColumnInfo _scoreColumn;
        private double _scoreThreshold;
        private const string ScoreNameArrow = "  ▾";
        private bool _scoreDragging;
        private ScoreCylinderEdge _scoreDragEdge;
        private Border _scoreDropHint;
        private bool _scorePickShutByClick;
        private int _scorePickShutByClickAt;
        private bool _scorePickClosedByCode;
        private const int ScorePickReopenGuardMs = 300;
        private bool _raceShown;
        private Color? _raceUp;
        private Color? _raceDown;
        private Color?[] _raceColorsAtOpen;
        private bool _buildingRaceColors;
        private bool _raceAvailable;
        private bool _scatterAvailable;
        private bool _buildingViewChoice;
        private TopListView _watchlistView;
        private const double WatchlistGutter = 28d;
        private const double WatchlistGripWidth = 18d;
        private const string AddHintOn = "Add a symbol or a name, or paste a list";
        private const string AddHintOff = "Choose a list to add symbols";
        private bool _watchlist;
        private bool _watchlistCanEdit;
        private IWatchlistSymbolLookup _lookup;
        private DispatcherTimer _lookupTimer;
        private double _crossShift;
        private Grid _listsLayer;
        private Grid _confirmLayer;
        private ContentControl _listsHost;
        private ContentControl _confirmHost;
        private OverlayCard _listsCard;
        private OverlayCard _confirmCard;
        private MouseButtonEventHandler _coachRowWatch;
        private bool _speedConfigured;
        private int _speedWaiting;
        private double _speedBehindSeconds;
        private Button _speedPill;
        private TextBlock _speedBehind;
        private bool _pointerOverList;
        private bool _listScrolled;
        private Grid _speedLayer;
        private ContentControl _speedHost;
        private OverlayCard _speedCardAttach;
        private bool _buildingSpeedCard;
        private TextBlock _speedCardWords;
        private TextBlock _speedCardWaiting;
        private Button _speedCardShow;
        private WrapPanel _speedCardStops;
        private CheckBox _speedCardHover;
        private CheckBox _speedCardScrolled;
        private SymbolPlusSettings _plusDraft;
        private AlertRowV2 _plusSample;
        private bool _buildingPlus;
        private string _plusRailOff;
        private const double PlusChoiceWidth = 400d;
        private const double PlusPreviewWidth = 200d;
        private const double PlusPreviewCellWidth = 168d;
        private FloatingCard _shareCard;
        private Func<CollaborateRequest> _shareRebuild;
        private CollaborateRequest _sharing;
        private FloatingCard _actionsFloating;
        private Action<Actions> _actionsApply;
        private bool _overlaysMade;
        private bool _overlaysMaking;
        private bool _multi;
        private UIElement _colorsRowsPanel;
        private AlertColorSettings _draft;
        private bool _buildingColors;
        private bool _colorTabOpenedOnce;
        private ModernPalette _themeAtOpen;
        private Color _accentAtOpen;
        private ModernPalette _ownPaletteAtOpen;
        private Color? _ownAccentAtOpen;
        private FloatingCard _colorsCard;
        private bool _scopeOwnChoice;
        public const int MinimumWidth = 200;
        private const double RailCollapsedWidth = 44d;
        private const double RailExpandedWidth = 236d;
        private const double RailGripSize = 14d;
        private const double RailGripInset = 3d;
        private const double RailCollapsedRow = 45d;
        private const int MaxRows = 2000;
        private bool _topList;
        private IList<ColumnInfo> _columns;
        private AlertSortSpec _sort;
        private AlertRowArranger _arranger;
        private long _sequence;
        private int? _noRepeatMinutes;
        private AlertGridFitter _fitter;
        private const double GridBaseFontSize = 13d;
        private const double SmallBaseFontSize = 11d;
        private const double TitleBaseFontSize = 14d;
        public const double StaleOpacity = 0.5;
        private bool _noticeFolded;
        private string _pastNote;
        private bool _pastEdgeMarked;
        private string _pastDay;
        private bool _historyPickersSet;
        private AlertRowV2 _surfed;

        /// <summary>
        /// Live quotes in the grid, refreshed once a second while the view is loaded.
        /// </summary>
        public void EnableLiveQuotes(Func<ColumnInfo, RowData, string> format, Func<bool> wanted = null)
        {
            // The format and wanted callbacks are replaced on every call, even when the timer
            // already exists, so a later call can change them without building a second timer.
            _liveFormat = format;
            _liveWanted = wanted;
            // This guard keeps the Loaded and Unloaded handlers from being attached more than
            // once.
            if (_liveTimer != null) return;
            // The lambda reads _liveSource each time it is invoked, so the overlay picks up a
            // source set later by UseLiveQuoteSource.
            _liveQuotes = new GridQuoteOverlay(() => _liveSource());
            _liveTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(GridQuoteOverlay.BeatMs) };
            _liveTimer.Tick += (s, e) => LiveQuotesBeat();
            Loaded += (s, e) => _liveTimer?.Start();
            // Unloading stops the beat and releases the overlay. A later Loaded restarts the same
            // timer.
            Unloaded += (s, e) => { _liveTimer?.Stop(); _liveQuotes?.Release(); };
            // A view that is already loaded will not raise Loaded again, so the timer is started
            // here.
            if (IsLoaded) _liveTimer.Start();
        }

        /// <summary>
        /// Which source the live quotes ask for their numbers.
        /// </summary>
        public void UseLiveQuoteSource(Func<IGridQuoteSource> source)
        {
            // A null argument falls back to market data quotes.
            _liveSource = source ?? (() => new MarketDataGridQuotes());
            // The overlay built on the previous source is disposed. The null-conditional call
            // skips this when live quotes were never enabled.
            _liveQuotes?.Dispose();
        }

        public int LiveQuotesBeat()
        {
            // Returns 0 when EnableLiveQuotes has not run yet.
            if (_liveQuotes == null) return 0;
            // Beat still runs when quotes are not wanted and gets the flag instead. The flag is
            // false when the global option is off, the view is hidden, there are no columns yet,
            // or the caller's callback says no.
            bool wanted = GuiEnvironment.LiveQuotesInLists && IsVisible
                && _columns != null && (_liveWanted == null || _liveWanted());
            return _liveQuotes.Beat(_rows, _columns, wanted, _liveFormat);
        }

        /// <summary>
        /// Briefly marks the rows that just came in as new, and asks the timer that
        /// settles them to run on from then. The timer stops as soon as the last cue
        /// expires.
        /// </summary>
        private bool LightNewRows(List<AlertRowV2> batch)
        {
            var cue = _colors.NewRowCue;
            // Nothing is lit for top lists, when the cue is off, or when LightsBatch rejects the
            // batch size. The false result tells the caller that no cue was applied.
            if (_topList || cue == AlertNewRowCue.Off || !AlertNewRowCues.LightsBatch(batch.Count)) return false;
            // Every row in the batch shares one expiry, so the whole batch settles on the same
            // tick.
            var until = DateTime.UtcNow + AlertNewRowCues.Lifetime;
            foreach (var row in batch)
            {
                row.Cue = cue;
                _lit.Add(row, until);
            }
            if (_litTimer == null)
            {
                // At 500 ms a tick can come up to about half a second after a cue's lifetime ends,
                // so that is how late a cue may clear.
                _litTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                _litTimer.Tick += (s, e) => SettleNewRows();
            }
            // Calling Start on a running timer leaves it running, so each lit batch only makes
            // sure ticking has resumed.
            _litTimer.Start();
            return true;
        }

        /// <summary>
        /// Ends the cue on rows whose time is up and stops the timer once none is
        /// lit.
        /// </summary>
        private void SettleNewRows()
        {
            // Each row returned by TakeExpired has its cue switched off.
            foreach (var row in _lit.TakeExpired(DateTime.UtcNow))
                row.Cue = AlertNewRowCue.Off;
            // The timer stops while no row is lit, and the next LightNewRows call starts it again.
            if (_lit.Count == 0) _litTimer?.Stop();
        }

        /// <summary>
        /// Carries the rows panel up by what the rows that arrived at the top take,
        /// and eases it back, so the new rows slide into place.
        /// </summary>
        /// <param name="count">Rows that just arrived, newest first, from the top.</param>
        private void SlideRowsIn(int count)
        {
            // Uses the standard slide duration from AlertNewRowCues.
            SlideRowsIn(count, AlertNewRowCues.SlideSeconds);
        }

        /// <param name="seconds">How long the ease lasts.</param>
        private void SlideRowsIn(int count, double seconds)
        {
            // Does nothing when no rows arrived, when an arranger is set, or while the view is
            // hidden.
            if (count <= 0 || _arranger != null || !IsVisible) return;
            // Only slides when the list is scrolled to the very top. Further down, the new rows
            // are out of sight.
            if (!(grid.Template?.FindName("DG_ScrollViewer", grid) is ScrollViewer sv) || sv.VerticalOffset > 0) return;
            // The cached panel is searched for again when it is missing or no longer loaded, for
            // instance after the template is applied anew.
            if (_rowsPanel == null || !_rowsPanel.IsLoaded)
                _rowsPanel = FindChild<DataGridRowsPresenter>(grid);
            if (_rowsPanel == null) return;
            // Forces a layout pass so the containers for the just-added rows exist and have real
            // heights before they are summed.
            grid.UpdateLayout();
            double carry = 0;
            for (int i = 0; i < count; i++)
                if (grid.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement row) carry += row.ActualHeight;
            if (carry <= 0) return;
            if (_slide == null) _slide = new TranslateTransform();
            if (!ReferenceEquals(_rowsPanel.RenderTransform, _slide))
                _rowsPanel.RenderTransform = _slide;
            // Starts from the current Y, which includes any slide still running, so a batch that
            // lands mid-slide lifts further instead of jumping. For example, three 24 px rows give
            // a carry of 72, and from rest the panel starts at -72 and eases back to 0.
            double lifted = _slide.Y - carry;
            // FillBehavior.Stop drops the animated value when the ease ends, and the transform's
            // own Y, never set here, is 0, matching the last key frame.
            var ease = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
            ease.KeyFrames.Add(new DiscreteDoubleKeyFrame(lifted, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // The spline (0,0,0.58,1) eases out, moving quickly at first and slowing as the rows
            // settle into place.
            ease.KeyFrames.Add(new SplineDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(seconds)),
                new KeySpline(0, 0, 0.58, 1)));
            _slide.BeginAnimation(TranslateTransform.YProperty, ease);
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first match in child order, or
        /// null when there is none.
        /// </summary>
        private static T FindChild<T>(DependencyObject root) where T : DependencyObject
        {
            for (int i = 0, n = VisualTreeHelper.GetChildrenCount(root); i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is T found) return found;
                if (FindChild<T>(child) is T deeper) return deeper;
            }
            return null;
        }

        private void ShowNewCueChoice()
        {
            // With no draft, the SlideBarWash radio is checked, and any value not listed maps to
            // that same radio.
            var cue = _draft?.NewRowCue ?? AlertNewRowCue.SlideBarWash;
            (cue switch
            {
                AlertNewRowCue.Off => ncOff,
                AlertNewRowCue.Wash => ncWash,
                AlertNewRowCue.Bar => ncBar,
                AlertNewRowCue.Outline => ncOutline,
                AlertNewRowCue.SlideWash => ncSlideWash,
                _ => ncSlideBarWash,
            }).IsChecked = true;
        }

        private void NewCue_Checked(object sender, RoutedEventArgs e)
        {
            if (_draft == null || _buildingColors) return;
            // The radio's Tag string is parsed into the cue, so the XAML tags must be names that
            // Parse knows.
            _draft.NewRowCue = AlertNewRowCues.Parse(((RadioButton)sender).Tag as string);
        }

        private void ShowFlashChoice()
        {
            (_draft?.FlashChanges ?? true ? flashOn : flashOff).IsChecked = true;
        }

        private void Flash_Checked(object sender, RoutedEventArgs e)
        {
            if (_draft == null || _buildingColors) return;
            // Any Tag other than "On" means off.
            _draft.FlashChanges = ((RadioButton)sender).Tag as string == "On";
        }

        private void ShowStripedChoice()
        {
            (_draft?.StripedRows ?? false ? stripedOn : stripedOff).IsChecked = true;
        }

        private void Striped_Checked(object sender, RoutedEventArgs e)
        {
            if (_draft == null || _buildingColors) return;
            // Any Tag other than "On" leaves striping off.
            _draft.StripedRows = ((RadioButton)sender).Tag as string == "On";
        }

        private void ShowLineSpacingChoice()
        {
            // With no draft, and for any value not listed, the Normal radio is checked.
            var spacing = _draft?.LineSpacing ?? AlertLineSpacing.Normal;
            (spacing switch
            {
                AlertLineSpacing.Roomy => lsRoomy,
                AlertLineSpacing.Compact => lsCompact,
                AlertLineSpacing.Tight => lsTight,
                _ => lsNormal,
            }).IsChecked = true;
        }

        private void LineSpacing_Checked(object sender, RoutedEventArgs e)
        {
            if (_draft == null || _buildingColors) return;
            _draft.LineSpacing = AlertLineSpacings.Parse(((RadioButton)sender).Tag as string);
        }

        /// <summary>
        /// For example, a FontScale of 1.2 gives 13.2.
        /// </summary>
        private double HeaderFontSize => SmallBaseFontSize * FontScale;
        private Typeface HeaderFace => new Typeface(FontFamily, FontStyles.Normal,
            FontWeights.SemiBold, FontStretches.Normal);

        private double MeasureText(string text, Typeface face, double size)
        {
            // Passing the DPI makes the widths match how the text renders on this monitor.
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Trailing whitespace is counted in the width.
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face,
                size, Brushes.Black, null, TextFormattingMode.Display, dpi).WidthIncludingTrailingWhitespace;
        }

        /// <summary>Height of one line at the grid's size, for the rows that want a number of lines.</summary>
        private double LineHeight()
        {
            // Uses the grid's own font rather than the control's, since it is the grid's rows that
            // need the height.
            var face = new Typeface(grid.FontFamily, grid.FontStyle, grid.FontWeight, grid.FontStretch);
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // "Ag" has both an ascender and a descender, so its height covers a full line.
            return new FormattedText("Ag", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face,
                grid.FontSize, Brushes.Black, null, TextFormattingMode.Display, dpi).Height;
        }

        /// <summary>Widest single word in a header, which is the narrowest a header may wrap to without breaking a word.</summary>
        private double LongestHeaderWord(string header)
        {
            // A null header gives no words and a width of 0. Runs of spaces and tabs produce no
            // empty words.
            var words = (header ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            double widest = 0;
            foreach (var word in words)
                widest = Math.Max(widest, MeasureText(word, HeaderFace, HeaderFontSize));
            return widest;
        }

        /// <summary>
        /// Any alignment other than Center or Right is shown left-aligned.
        /// </summary>
        private static TextBlock HeaderBlock(string text, AlertColumnAlign align) => new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = align == AlertColumnAlign.Center ? TextAlignment.Center
                : align == AlertColumnAlign.Right ? TextAlignment.Right : TextAlignment.Left,
        };

        /// <summary>
        /// The column-name rules applied to the headers, read from the configuration.
        /// </summary>
        public static HeaderAbbreviation HeaderRules
        {
            get
            {
                // The field is static, so every view shares one set of rules.
                if (_headerRules != null) return _headerRules;
                var rules = HeaderAbbreviation.FromConfig(GuiEnvironment.XmlConfig);
                if (rules.Count > 0) _headerRules = rules;   // not cached while empty: a config read in later replaces what was not there yet
                return rules;
            }
            // Setting null makes the next read load the rules from the configuration again.
            set => _headerRules = value;
        }
        private static HeaderAbbreviation _headerRules;

        /// <summary>
        /// Taken off a column's width to give the room the header text may use.
        /// </summary>
        private const double HeaderChrome = 11d;
        private double MeasureHeader(string text, double size)
        {
            // The key joins the round-trip size and the text, for example "11|Price", so the same
            // text at two sizes is measured and stored separately.
            var key = size.ToString("R", CultureInfo.InvariantCulture) + "|" + text;
            if (!_headerWidths.TryGetValue(key, out var width))
                _headerWidths[key] = width = MeasureText(text, HeaderFace, size);
            return width;
        }

        /// <summary>
        /// Remembers a header so the fit can keep it fitting. <paramref name="abbreviated"/> is the
        /// shorter phrasing of the header. Alone in its column it is fitted on its own.
        /// </summary>
        private void TrackHeader(DataGridColumn column, TextBlock block, string full, string abbreviated,
            ColumnInfo info, bool alone = false)
            => _headers.Add(new HeaderCell { Column = column, Block = block, Full = full, Short = abbreviated,
                Tip = HeaderTip(info), Alone = alone, Info = info });

        /// <summary>What a header's tooltip says: the column's own wording, the unit after it when there is one.</summary>
        private static string HeaderTip(ColumnInfo column)
        {
            var text = string.IsNullOrEmpty(column.Description) ? column.InternalCode : column.Description;
            return string.IsNullOrWhiteSpace(column.Units) ? text : text + " (" + column.Units.Trim() + ")";
        }

        /// <summary>
        /// Picks a phrasing and, last of all, the smallest size, that fits each header
        /// in the room its column leaves. Does nothing when neither the size nor the
        /// column widths changed since the last fit.
        /// </summary>
        private void FitHeaders()
        {
            // Nothing to fit until a header has been tracked.
            if (_headers.Count == 0) return;
            var size = HeaderFontSize;
            // Headers that are alone in their column are left out of the row fit and fitted one by
            // one below.
            var rowHeads = _headers.Where(h => !h.Alone).ToList();
            var headings = new List<AlertHeaderFit.Heading>(rowHeads.Count);
            var key = new System.Text.StringBuilder(size.ToString("R", CultureInfo.InvariantCulture));
            foreach (var h in _headers)
            {
                // Absolute widths use the set value, and other widths use the laid-out
                // ActualWidth. For example, an 80 px column leaves 69 of room.
                var room = (h.Column.Width.IsAbsolute ? h.Column.Width.Value : h.Column.ActualWidth) - HeaderChrome;
                if (!h.Alone) headings.Add(new AlertHeaderFit.Heading
                {
                    Full = h.Full, Abbreviated = h.Short, Room = room,
                });
                // Headers that are alone also go into the key, so a change to their column's width
                // triggers a refit as well.
                key.Append('|').Append(Math.Round(room, 1).ToString(CultureInfo.InvariantCulture));
            }
            var recipe = key.ToString();
            // Same size and same rooms, rounded to 0.1 px, mean there is nothing to redo.
            if (recipe == _headerFitKey) return;
            _headerFitKey = recipe;
            // ChooseRow returns one choice per heading in the same order, which is why it is
            // matched to rowHeads by index.
            var choices = AlertHeaderFit.ChooseRow(headings, size, MeasureHeader);
            for (int i = 0; i < rowHeads.Count; i++) ApplyHeaderChoice(rowHeads[i], choices[i], size);
            foreach (var h in _headers.Where(x => x.Alone))
            {
                var room = (h.Column.Width.IsAbsolute ? h.Column.Width.Value : h.Column.ActualWidth) - HeaderChrome;
                var choice = AlertHeaderFit.Choose(h.Full, h.Short, room, size, MeasureHeader);
                // A header alone in its column is kept to a single line.
                choice.Lines = 1;
                ApplyHeaderChoice(h, choice, size);
            }
        }

        /// <summary>Puts a chosen phrasing on a header, and gives the full wording in its tooltip when what is shown is the short one.</summary>
        private static void ApplyHeaderChoice(HeaderCell h, AlertHeaderFit.Choice choice, double size)
        {
            h.Block.Text = choice.Text;
            h.Block.TextWrapping = choice.Wraps ? TextWrapping.Wrap : TextWrapping.NoWrap;
            // A smaller size only while it must be; otherwise the header keeps the grid's size.
            if (choice.Size < size) h.Block.FontSize = choice.Size;
            else h.Block.ClearValue(TextBlock.FontSizeProperty);
            // The tooltip is cleared when the full wording fits, so it only appears for shortened
            // headers.
            h.Block.ToolTip = choice.IsFull ? null : h.Tip;
        }

        /// <summary>
        /// The default alignment gets no style and keeps the grid's header style. Right gets
        /// Aw.HeaderRight, and any other alignment gets Aw.HeaderCenter.
        /// </summary>
        private Style HeaderStyleFor(AlertColumnAlign align) => align == default(AlertColumnAlign) ? null
            : (Style)FindResource(align == AlertColumnAlign.Right ? "Aw.HeaderRight" : "Aw.HeaderCenter");

        private void RebuildColumns()
        {
            // Columns are rebuilt first so that GrowForValues widens the new columns against the
            // current rows.
            SetColumns(_columns);
            GrowForValues(_rows);
        }

        /// <summary>Remembers a column whose cells should widen to show the longest value.</summary>

        private void WatchValues(int cellIndex, DataGridColumn column, bool bold)
        {
            // Each call adds an entry, so watching the same column twice gives two entries.
            _valueColumns.Add(new ValueColumn { CellIndex = cellIndex, Column = column, Bold = bold });
        }

        private void WatchSymbolPlus(DataGridColumn column)
        {
            // Symbol-plus entries are marked by Plus and leave CellIndex at 0 and Bold at false.
            _valueColumns.Add(new ValueColumn { Column = column, Plus = true });
        }

        /// <summary>
        /// Width of a string in proxy letters: letters and digits are one, other
        /// marks are half.
        /// </summary>
        private static double Proxy(string text)
        {
            // For example, "AB-1" counts 1 + 1 + 0.5 + 1 = 3.5. A null text throws when it is
            // enumerated.
            double width = 0;
            foreach (var c in text) width += char.IsLetterOrDigit(c) ? 1.0 : 0.5;
            return width;
        }
    }
}
