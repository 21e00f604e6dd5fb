/*
 * Drives the AI signals page as a WPF control that holds today's signals and earlier signals in
 * two books. It lays them out with their summary cards either in a wide two-band grid or in a
 * narrow scrolling stack, and keeps them current. Feeds connected through Attach only mark a book
 * dirty when they change. A 500 ms dispatcher timer then calls Refresh, which copies feed signals
 * into the books, lays saved decisions and prices onto them, and calls Recompute to rebuild rows,
 * summaries, cards, status lines and footers. Historical rows come either from the history feed or
 * from an archive queried by date range; each archive answer is tied to a key, so answers to older
 * questions are dropped. User edits write into the shared HollyTradesSettings object and raise
 * Edited, while ApplySettings pushes a whole settings object back into every control with those
 * edits suppressed.
 */
namespace CyleNia.TIProGUI.HollyV2
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Threading;
    using CyleNia.TIProGUI.AlertV2;
    using CyleNia.TIProGUI.ChartV2;
    using CyleNia.TIProGUI.ModernActions;

    /// <summary>
    /// The AI signals page: the today list and the historical list, each with its
    /// summary card, arranged side by side or stacked, with a draggable handle
    /// between the two lists.
    /// </summary>
    public sealed class AiTradesView : UserControl, IDisposable
    {
        /// <summary>Window size at which the cards stop side by side and stack instead.</summary>
        public const double SingleColumnWidth = 760;

        /// <summary>The summary card fills up to this share of the page, nothing more.</summary>
        public const double CardPercent = 0.28;
        /// <summary>Widest automatic card width.</summary>
        public const double CardMax = 400;
        /// <summary>Below this the totals stop fitting.</summary>
        public const double CardMin = 300;

        // The card stacked above or below the list: the list keeps this much room,
        // the card takes what is left up to this cap.
        public const double CardStackMaxHeight = 300;
        public const double CardStackListMinHeight = 120;

        /// <summary>
        /// Minimum height of the today row when both bands are shown in the wide layout.
        /// FitTodayBand may raise the row's minimum to fit the banner but never sets it below this
        /// value.
        /// </summary>
        public const double TodayMinHeight = 280d;
        /// <summary>
        /// Minimum height of the historical row. FitTodayBand subtracts it, together with the
        /// splitter's height, when capping the today floor, so the historical list keeps at least
        /// this much room.
        /// </summary>
        public const double HistoricalMinHeight = 160d;

        public static readonly TimeSpan MarketOpenEt = new TimeSpan(9, 30, 0);

        /// <summary>How long after opening the page an empty first answer is still treated as loading.</summary>
        public static readonly TimeSpan FirstAnswerGrace = TimeSpan.FromSeconds(8);

        /// <summary>How long a live price for today's list is kept.</summary>
        public static readonly TimeSpan LivePriceTtl = TimeSpan.FromSeconds(20);

        /// <summary>Whether <paramref name="day"/> is not a trading day: a weekend, or a market holiday. A failure of the holiday check leaves it false.</summary>
        public static Func<DateTime, bool> IsClosedDay = delegate (DateTime day)
        {
            // Weekends are closed without consulting the holiday check at all.
            if (day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday)
                return true;
            // Because this is a public static field rather than a method, a host or test can
            // replace the whole check. The default treats any exception from the holiday lookup as
            // an open day.
            try { return GuiEnvironment.IsMarketClosed(day); }
            catch (Exception) { return false; }
        };

        /// <summary>
        /// Optional sink for diagnostic lines. When it is null nothing is logged. TodayCurve
        /// swallows any exception the sink throws, so logging cannot break a recompute.
        /// </summary>
        public static Action<string> LogLine;

        /// <summary>
        /// Source of the Eastern "now" and the close time. Refresh, Recompute and most handlers
        /// read it directly, so the view needs a clock before it can update. Only the liveness and
        /// banner helpers accept a null clock.
        /// </summary>
        readonly IHollyClock _clock;
        /// <summary>
        /// Never null: both the constructor and the ArmSink setter substitute a UiOnlyArmSink when
        /// given null.
        /// </summary>
        IArmSink _armSink;

        readonly HollyShell _shell = new HollyShell();
        readonly TodayPanel _today = new TodayPanel();
        readonly HistoricalPanel _hist = new HistoricalPanel();
        readonly PnlCard _todayPnl = new PnlCard();
        readonly PnlCard _histPnl = new PnlCard();
        readonly ScrollViewer _todayCardHost = new ScrollViewer();
        readonly ScrollViewer _histCardHost = new ScrollViewer();
        readonly Grid _todayBand = new Grid();
        readonly Grid _histBand = new Grid();
        readonly HollySplitter _split = new HollySplitter();
        readonly HollyColumnSplitter _todayCardSplit = new HollyColumnSplitter();
        readonly HollyColumnSplitter _histCardSplit = new HollyColumnSplitter();
        /// <summary>
        /// The card width computed by the last SetCardWidth call. The column-splitter handlers add
        /// their drag deltas or key steps to it.
        /// </summary>
        double _cardWidthNow = 300;
        readonly Grid _mainColumn = new Grid();
        readonly TextBlock _noPanels = new TextBlock();
        readonly ScrollViewer _narrowScroll = new ScrollViewer();
        readonly StackPanel _narrowStack = new StackPanel();
        /// <summary>
        /// Holds copies of the today feed's signals. It is rebuilt from the feed on each dirty
        /// Refresh, so any state kept on its signals is laid on again from the settings,
        /// _feedPrices and the live prices.
        /// </summary>
        readonly TodayBook _todayBook = new TodayBook();
        /// <summary>
        /// Holds copies of the history feed's signals. It is shown when the source is the feed
        /// rather than the archive.
        /// </summary>
        readonly HistoricalBook _histBook = new HistoricalBook();
        /// <summary>
        /// Started on Loaded unless the view is disposed, and stopped on Unloaded. Each tick
        /// decides whether a Refresh is needed.
        /// </summary>
        readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// The single settings object that every handler writes into. ApplySettings replaces it,
        /// and the arm strip models inside it are the ones the strips edit.
        /// </summary>
        HollyTradesSettings _settings = new HollyTradesSettings();
        /// <summary>
        /// Signals returned by the history archive for the chosen range. The historical list shows
        /// this book when HistSource is History.
        /// </summary>
        readonly HistoricalBook _archiveBook = new HistoricalBook();
        /// <summary>
        /// Key of the archive query last sent. An empty key means no answer is held. The request
        /// callback compares its own key against this field to drop stale answers.
        /// </summary>
        string _archiveKey = "";
        string _archiveStatus = "";
        string _archiveRange = "";
        /// <summary>
        /// Fingerprint of every input the archive rows were last built from. Setting it to an empty
        /// string forces the next Recompute to rebuild the historical rows.
        /// </summary>
        string _histShownKey = "";
        /// <summary>
        /// Number of rows in the last built historical view. In archive mode the footers and the
        /// empty-list text use it instead of counting the view again.
        /// </summary>
        int _histShownCount;
        /// <summary>
        /// A successful answer younger than five minutes is not requested again unless the request
        /// is forced.
        /// </summary>
        static readonly TimeSpan ArchiveFresh = TimeSpan.FromMinutes(5);
        DateTime _archiveAtUtc = DateTime.MinValue;

        /// <summary>
        /// Maps a signal id to the curve version its equity path was built at, paired with that
        /// path. An entry is reused only while its version still equals _curveVersion.
        /// </summary>
        readonly Dictionary<string, KeyValuePair<int, IReadOnlyList<SnapshotBar>>> _curvePaths =
            new Dictionary<string, KeyValuePair<int, IReadOnlyList<SnapshotBar>>>(System.StringComparer.Ordinal);
        /// <summary>
        /// Last feed price per signal id, with the moment it was first seen. It lives outside the
        /// books, so it survives the rebuild of today's book on every dirty Refresh.
        /// </summary>
        readonly Dictionary<string, FeedPrice> _feedPrices = new Dictionary<string, FeedPrice>(StringComparer.Ordinal);
        /// <summary>
        /// A side and text filter shared by both lists. The shell's search box, the historical
        /// panel's search box and ShowStrategy all write its Text.
        /// </summary>
        readonly SignalFilter _filter = new SignalFilter();
        /// <summary>
        /// Both flags are set by the feeds' Changed events and start true, so the first Refresh
        /// after a feed attaches copies its signals.
        /// </summary>
        bool _todayDirty = true;
        bool _histDirty = true;
        /// <summary>
        /// Layout fingerprint kept by ArrangeLayout. It starts empty, so the first arrange always
        /// builds.
        /// </summary>
        string _shape = "";
        /// <summary>
        /// The comma-joined list of visible symbols that was last handed to the logo loader for
        /// priority.
        /// </summary>
        string _logoKey = "";

        /// <summary>The bar worker behind the last prices of the history list. Null until a feed attaches.</summary>
        HollyLastPrices _prices;
        /// <summary>The worker behind today's list. Null until a feed attaches.</summary>
        HollyLastPrices _livePrices;
        /// <summary>
        /// Incremented when a price worker attaches and whenever Tick applies a batch of new
        /// history prices. In at-last mode it is part of the history key, so each batch rebuilds
        /// the rows.
        /// </summary>
        int _pricesVersion;
        /// <summary>
        /// Count of distinct archive symbols, set by PriceArchive, which feeds the "prices X of Y"
        /// status.
        /// </summary>
        int _archiveSymbols;
        /// <summary>
        /// Set by the history price worker's callback and consumed by Tick no more often than every
        /// two seconds.
        /// </summary>
        bool _pricesPending;
        /// <summary>
        /// Starts at -1, so the first tick always counts as a new second.
        /// </summary>
        int _lastSecond = -1;
        /// <summary>
        /// Holds entries of the form "id|yyyyMMdd", so each carried signal is asked for its gap
        /// numbers at most once per Eastern day.
        /// </summary>
        readonly HashSet<string> _gapAsked = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Day-one close (Key) and next open (Value) per signal id, as answered by the bars.
        /// AskForGapNumbers lays them onto the fresh clones each time the book is rebuilt.
        /// </summary>
        readonly Dictionary<string, KeyValuePair<double?, double?>> _gapNumbers = new Dictionary<string, KeyValuePair<double?, double?>>(StringComparer.Ordinal);
        /// <summary>
        /// The moment the view was built. BannerWanted measures the first-answer grace period from
        /// it.
        /// </summary>
        readonly DateTime _openedUtc = DateTime.UtcNow;
        DateTime _nextCurveLog = DateTime.MinValue;
        /// <summary>The bars behind the equity curve of today's summary card.</summary>
        SnapshotBars _curveBars;
        /// <summary>
        /// Incremented by the curve bars callback and on Attach. Any path in _curvePaths stamped
        /// with an older version is built again.
        /// </summary>
        int _curveVersion;
        /// <summary>
        /// Set by the curve bars callback; Tick consumes it to trigger a Refresh.
        /// </summary>
        bool _curveDirty;
        DateTime _pricesNextApply = DateTime.MinValue;
        /// <summary>
        /// Static, so every instance shares it. TodayCurve fills it lazily on first use.
        /// </summary>
        static TimeZoneInfo _easternZone;

        IHollyTodayFeed _todayFeed;
        IHollyHistoryFeed _histFeed;
        IFocusBars _bars;
        IHollyHistoryArchive _archive;
        bool _archiveLoading, _archiveOk;
        /// <summary>
        /// RowsSent from the last successful archive answer. The footer adds "of N in the database"
        /// when this number exceeds the rows shown.
        /// </summary>
        int _archiveSent;

        bool _narrow;
        bool _disposed;
        /// <summary>
        /// True while ApplySettings runs. Control events that echo the values being applied then
        /// neither rewrite the settings nor raise Edited.
        /// </summary>
        bool _applyingSettings;
        /// <summary>
        /// Where the cards sit, as chosen at the last layout build. SetCardWidth, Place and the
        /// column-splitter handlers all read it.
        /// </summary>
        CardPlace _place;
        /// <summary>
        /// Holds the lock message while access is denied and null while access is allowed; IsLocked
        /// tests exactly this.
        /// </summary>
        string _accessMessage;
        /// <summary>
        /// The liveness value computed at the last ArrangeLayout. Recompute compares it against the
        /// current value to decide whether the layout must be redone.
        /// </summary>
        bool _todayLive;

        public AiTradesView(IHollyClock clock, IArmSink armSink)
        {
            _clock = clock;
            // The fallback sink keeps _armSink non-null for every strip built afterwards.
            _armSink = armSink ?? new UiOnlyArmSink();

            Content = _shell;
            _shell.ShowsPulse = false;
            // BuildContent creates the arm strips and runs the first forced layout, so it comes
            // before the wiring, which refers to those strips and panels.
            BuildContent();

            // The size box is shown by the shell, not by the today panel.
            _shell.ShowsSize = true;
            _today.ShowsSize = false;

            // The shell's panel toggles are seeded through IsPanelShown, which reads _settings.
            _shell.SetPanelChoices(HollyPanels.All, IsPanelShown);
            WireShell();
            WireToday();
            WireHistorical();

            _timer.Tick += delegate { Tick(); };
            // The timer is not restarted once the view is disposed. Layout runs again on load
            // because ActualWidth is known only from that point.
            Loaded += delegate
                      {
                          if (!_disposed) _timer.Start();
                          ArrangeForSize();
                      };
            Unloaded += delegate { _timer.Stop(); };
            SizeChanged += delegate { ArrangeForSize(); };

            // Pushes the default settings into every control. The Refresh at its end finds no
            // feeds yet, so it only recomputes the empty lists.
            ApplySettings(_settings);
        }

        /// <summary>Event signature: (symbol, row, doubleClick).</summary>
        public event Action<string, object, bool> SymbolActivated;

        /// <summary>
        /// Raised after a user change to the settings or to decisions, so the host can save
        /// Settings. It is not raised for search text, which the settings do not hold.
        /// </summary>
        public event Action Edited;
        public event Action<string> ActionRequested;
        public event Action<DockMenuItem> DockChosen;
        public event Action<LinkChannelChoice> LinkChosen;
        public event Action LinkManageRequested;
        public event Action LockedLinkClicked;

        /// <summary>Lifetime events of today's trades that pass the announcement switches.</summary>
        public event Action<IReadOnlyList<HollyTradeEvent>> TradeEvents;

        public HollyShell Shell { get { return _shell; } }
        public TodayPanel TodayList { get { return _today; } }
        public HistoricalPanel HistoricalList { get { return _hist; } }
        public PnlCard TodayCard { get { return _todayPnl; } }
        public PnlCard HistoricalCard { get { return _histPnl; } }
        /// <summary>
        /// These return the current strips. BuildArmStrips replaces them whenever the settings or
        /// the sink change, so a reference held from an earlier call goes stale.
        /// </summary>
        public ArmStrip TodayArm { get { return _armToday; } }
        public ArmStrip HistoricalArm { get { return _armHist; } }
        public TodayBook TodayBook { get { return _todayBook; } }
        public HistoricalBook HistoricalBook { get { return _histBook; } }
        public HollySplitter SplitBar { get { return _split; } }

        /// <summary>
        /// Rebuilt by BuildArmStrips from the arm strip models in _settings.
        /// </summary>
        ArmStrip _armToday;
        ArmStrip _armHist;

        /// <summary>Narrow layout is active: the two lists stack and the handle is gone.</summary>
        public bool IsSingleColumn { get { return _narrow; } }

        /// <summary>The current choices with today's decisions captured, for saving.</summary>
        public HollyTradesSettings Settings
        {
            // Reading this property has a side effect: both books' decisions are captured into the
            // settings at the current Eastern time before the settings are returned.
            get { _settings.Decisions.Capture(_todayBook, _histBook, _clock.NowEt); return _settings; }
        }

        /// <summary>The current choices, without capturing today's decisions.</summary>
        public HollyTradesSettings Choices { get { return _settings; } }

        public IArmSink ArmSink
        {
            get { return _armSink; }
            // The strips are rebuilt so that they talk to the new sink.
            set { _armSink = value ?? new UiOnlyArmSink(); BuildArmStrips(); }
        }

        /// <summary>Feeds may be swapped later: the view can be built before the bar engine is ready.</summary>
        public void Attach(IHollyTodayFeed today, IHollyHistoryFeed history, IFocusBars bars, IHollyHistoryArchive archive = null)
        {
            // Detaching the old feeds unsubscribes and stops them first, so they no longer mark
            // this view dirty.
            Detach();
            // The old bars are disposed only when a different object replaces them. Passing the
            // same instance again keeps it alive.
            if (_bars != null && !ReferenceEquals(_bars, bars)) _bars.Dispose();
            _todayFeed = today;
            _histFeed = history;
            _bars = bars;
            // History prices signal through _pricesPending and are applied by Tick at a throttled
            // pace. Today's worker has an empty callback and a 20 s TTL, because PriceToday reads
            // it on every Refresh.
            _prices = new HollyLastPrices(_bars, delegate { _pricesPending = true; });
            _livePrices = new HollyLastPrices(_bars, delegate { }, null, LivePriceTtl);
            _pricesVersion++;
            // New curve bars bump the version and mark the curve dirty, so Tick refreshes and
            // TodayCurve rebuilds its paths.
            _curveBars = new SnapshotBars(_bars, delegate
            {
                // New bars can lengthen today's curve; the paths are built again.
                _curveVersion++;
                _curveDirty = true;
            }, null, TimeSpan.FromMinutes(3));
            // The path cache is cleared and the version bumped, so no path built from the previous
            // bars is reused.
            _curveVersion++;
            _curvePaths.Clear();
            if (_archive != null && !ReferenceEquals(_archive, archive)) _archive.Dispose();
            _archive = archive;
            _archiveKey = "";   // a new feed invalidates what the last one returned
            _archiveOk = false;
            // The snapshot charts of both lists draw on the same bars source as the prices and the
            // curve.
            _today.Snapshots.SetBarsSource(_bars);
            _hist.Snapshots.SetBarsSource(_bars);
            if (_todayFeed != null)
            {
                _todayFeed.Changed += OnTodayChanged;
                _todayFeed.Start();
            }
            if (_histFeed != null)
            {
                _histFeed.Changed += OnHistChanged;
                _histFeed.Start();
            }
            // Both books are marked dirty so Refresh copies the new feeds' signals. In History
            // mode the archive is asked again with force, because the source may have changed.
            _todayDirty = _histDirty = true;
            if (_settings.HistSource == HistSource.History) RequestArchive(true);
            Refresh();
        }

        /// <summary>
        /// Stops both feeds, unsubscribes from them and drops them. The bars and the archive are
        /// left alone; Attach and Dispose deal with those.
        /// </summary>
        void Detach()
        {
            if (_todayFeed != null)
            {
                _todayFeed.Changed -= OnTodayChanged;
                _todayFeed.Stop();
            }
            if (_histFeed != null)
            {
                _histFeed.Changed -= OnHistChanged;
                _histFeed.Stop();
            }
            _todayFeed = null;
            _histFeed = null;
        }

        void OnTodayChanged() { _todayDirty = true; }
        void OnHistChanged() { _histDirty = true; }

        public void Dispose()
        {
            // Calling Dispose twice is harmless. The timer stops first so no tick runs against
            // disposed parts. The archive and bar callbacks also check _disposed before doing any
            // work.
            if (_disposed) return;
            _disposed = true;
            _timer.Stop();
            Detach();
            if (_bars != null) _bars.Dispose();
            if (_archive != null) _archive.Dispose();
            _shell.Dispose();
        }

   // ------------------------------------------------------------------ building

        void BuildContent()
        {
            _today.Margin = new Thickness(0);

            _split.Label = "Today ↕ Historical";

            // The card hosts scroll vertically only, so the column width alone decides the card's
            // width.
            foreach (ScrollViewer host in new ScrollViewer[] { _todayCardHost, _histCardHost })
            {
                host.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                host.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                host.Focusable = false;
            }
            _todayCardHost.Content = _todayPnl;
            _histCardHost.Content = _histPnl;

            // Each tier is a two-column band: the list grows, the card keeps its width.
            foreach (Grid g in new Grid[] { _todayBand, _histBand })
            {
                // Starting columns: a star-sized list with a minimum of 420 and a 300-wide card.
                // Place replaces these with a three-column layout on every wide build.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 420 });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
            }

            _noPanels.Text = "No panel is shown. Turn one on in the row above.";
            _noPanels.HorizontalAlignment = HorizontalAlignment.Center;
            _noPanels.VerticalAlignment = VerticalAlignment.Center;
            _noPanels.TextAlignment = TextAlignment.Center;
            // The placeholder is not hit-testable, so clicks pass through it.
            _noPanels.IsHitTestVisible = false;
            _noPanels.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
            HollyTheme.Size(_noPanels, TextBlock.FontSizeProperty, "Body");

            _narrowScroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _narrowScroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            _narrowScroll.Content = _narrowStack;
            _narrowScroll.Focusable = false;

            // The arm strips must exist before the first layout, which places the panels that hold
            // them.
            BuildArmStrips();

            _today.SetEmptyText("Waiting for Holly’s signals…");
            _hist.SetEmptyText("Waiting for the signals of earlier days…");

            // The first build is forced even though _shape starts empty.
            ArrangeLayout(true);
        }

        void BuildArmStrips()
        {
            // The titles are set again on each build, so they hold even after ApplySettings brings
            // in a new settings object.
            _settings.ArmToday.Title = "Holly · Today’s signals";
            _settings.ArmHistorical.Title = "Holly · Historical signals";

            // The historical strip adopts the panel's size and units only while it
            // still has the defaults; any other value is its own choice and is kept.
            MirrorSizeToTodayStrip();
            // Defaults are recognised by comparing against a freshly built ArmStripModel. Example:
            // if the historical strip still holds the defaults and the panel is Amount 5000 in
            // Dollars mode, the strip takes 5000 Dollars. If the strip holds a value the user
            // chose, it is kept.
            if (_settings.ArmHistorical.Size == new ArmStripModel().Size
                && _settings.ArmHistorical.Units == new ArmStripModel().Units)
            {
                _settings.ArmHistorical.Size = _settings.Size.Amount;
                _settings.ArmHistorical.Units = UnitsOf(_settings.Size.Mode);
            }

            // The scope delegates count the rows currently passing the filter in each list. They
            // are evaluated only when a strip asks, so the count matches the view at that moment.
            // Only the today strip mirrors its size back to the panel.
            _armToday = MakeArm(_settings.ArmToday, delegate { return _todayBook.View(_filter, _settings.TodaySort, _settings.TodaySortDescending, _clock.NowEt).Count; }, true);
            _armHist = MakeArm(_settings.ArmHistorical, delegate { return _histBook.View(_settings.HistMode, _filter, _settings.HistSort, _settings.HistSortDescending).Count; }, false);

            // The strips are handed to the panels together with their saved visibility.
            _today.SetArmStrip(_armToday, _settings.ArmToday.Visible);
            _hist.SetArmStrip(_armHist, _settings.ArmHistorical.Visible);
        }

        static ArmUnits UnitsOf(SizeMode mode)
        {
            // Any mode other than Shares maps to Dollars.
            return mode == SizeMode.Shares ? ArmUnits.Shares : ArmUnits.Dollars;
        }

        /// <summary>The today arm strip runs off the same size as the size box, so both
        /// are set here and the strip is refreshed.</summary>
        void MirrorSizeToTodayStrip()
        {
            _settings.ArmToday.Size = _settings.Size.Amount;
            _settings.ArmToday.Units = UnitsOf(_settings.Size.Mode);
            // The null check matters because BuildArmStrips calls this before _armToday has been
            // built for the first time.
            if (_armToday != null) _armToday.Refresh();
        }

        ArmStrip MakeArm(ArmStripModel model, Func<int> scope, bool mirrorsSize)
        {
            ArmStrip strip = new ArmStrip(model, _armSink) { SignalsInScope = scope };
            // While settings are being applied, edits are ignored. For the today strip, a changed
            // size or unit becomes the panel size. The 1e-9 tolerance keeps float noise, such as
            // 1000 against 1000.0000000001, from triggering a recompute.
            strip.Edited += delegate
            {
                if (_applyingSettings) return;
                if (mirrorsSize)
                {
                    HollySize s = new HollySize(model.Units == ArmUnits.Shares ? SizeMode.Shares : SizeMode.Dollars, model.Size);
                    if (s.Mode != _settings.Size.Mode || Math.Abs(s.Amount - _settings.Size.Amount) > 1e-9)
                    {
                        _settings.Size = s;
                        _today.SetSize(s);
                        Recompute();
                    }
                }

                if (Edited != null) Edited();
            };
            // Disarming changes the footer text, so the footers are refreshed and Edited is
            // raised.
            strip.Disarmed += delegate { RefreshFooters(); if (Edited != null) Edited(); };
            // Starting a run never arms directly; it always goes through the confirmation card.
            strip.StartRequested += delegate { ConfirmArm(strip); };
            return strip;
        }

        /// <summary>Starting a run needs a confirmation card.</summary>
        void ConfirmArm(ArmStrip strip)
        {
            // The scope is counted once when the card opens, and that same number is passed to
            // Arm, so what the user confirmed is what gets armed.
            int scope = strip.SignalsInScope();
            ArmConfirmCard card = null;
            card = new ArmConfirmCard(strip.Model, _armSink, scope, delegate
            {
                _shell.HideOverlay();
                // Arm returns null on success. Otherwise the message is shown in a toast. The
                // strip, the footers and Edited are refreshed either way.
                string error = strip.Model.Arm(_armSink, scope);
                strip.Refresh();
                if (error != null) _shell.ShowToast("Could not arm: " + error);
                RefreshFooters();
                if (Edited != null) Edited();
            }, delegate { _shell.HideOverlay(); });
            _shell.ShowOverlay(card);
        }

        void WireShell()
        {
            // A side choice is saved in the settings and also copied into the shared filter, which
            // drives both lists and the trade announcements.
            _shell.SideChanged += delegate(SideFilter s)
            {
                if (_applyingSettings) return;
                _settings.Side = s;
                _filter.Side = s;
                Recompute();
                if (Edited != null) Edited();
            };
            // Search text is not part of the settings, so changing it raises no Edited.
            _shell.SearchChanged += delegate(string text) { _filter.Text = text; Recompute(); };
            _shell.PanelToggled += delegate(string key, bool shown) { SetPanelShown(key, shown); };
            // A font change repaints both cards and refits the list columns.
            _shell.FontChanged += delegate { _todayPnl.InvalidateVisual(); _histPnl.InvalidateVisual(); FitLists(); };
            _shell.ActionRequested += delegate(string key) { if (ActionRequested != null) ActionRequested(key); };
            _shell.DockChosen += delegate(DockMenuItem c) { if (DockChosen != null) DockChosen(c); };
            _shell.LinkChosen += delegate(LinkChannelChoice c) { if (LinkChosen != null) LinkChosen(c); };
            _shell.LinkManageRequested += delegate { if (LinkManageRequested != null) LinkManageRequested(); };
            _shell.LockedLinkClicked += delegate { if (LockedLinkClicked != null) LockedLinkClicked(); };
            _shell.DisplayChanged += delegate { if (Edited != null) Edited(); };

            // The drag delta in pixels becomes a share of the usable height, less the 5 subtracted
            // here. Example: with 505 px of height, a 50 px drag adds 10 percent. Below 100 px the
            // drag is ignored. Edited is raised only when the drag completes.
            _split.Dragged += delegate(double delta)
            {
                double available = _mainColumn.ActualHeight - 5;
                if (available < 100) return;
                SetTodayPercent(_settings.TodayPercent + delta / available * 100.0);
            };
            // Each keyboard step moves the split by 2 percent. A reset puts it back to 36.
            _split.Stepped += delegate(int step) { SetTodayPercent(_settings.TodayPercent + 2 * step); if (Edited != null) Edited(); };
            _split.ResetRequested += delegate { SetTodayPercent(36); if (Edited != null) Edited(); };
            // The split is kept as a percentage, so it survives a change of layout.
            _split.DragCompleted += delegate { if (Edited != null) Edited(); };

            // Both card splitters share the same handlers. The sign depends on which side the card
            // sits: with the card on the right, moving the handle right by 30 turns a 320 card
            // into 290; with the card on the left it becomes 350. Each key step moves 20 px, and a
            // reset asks for the automatic width.
            foreach (HollyColumnSplitter bar in new HollyColumnSplitter[] { _todayCardSplit, _histCardSplit })
            {
                bar.Dragged += delegate(double delta)
                {
                    SetCardWidthByHand((_place == CardPlace.Left ? _cardWidthNow + delta : _cardWidthNow - delta));
                };
                bar.Stepped += delegate(int step)
                {
                    SetCardWidthByHand((_place == CardPlace.Left ? _cardWidthNow + 20 * step : _cardWidthNow - 20 * step));
                    if (Edited != null) Edited();
                };
                bar.ResetRequested += delegate { SetCardWidthByHand(0); if (Edited != null) Edited(); };
                bar.DragCompleted += delegate { if (Edited != null) Edited(); };
            }
        }

        /// <summary>Sets the share of the height given to the today list.</summary>
        public void SetTodayPercent(double percent)
        {
            // The clamped value is saved even when the grid is not in its three-row shape, so the
            // next BuildWide uses it. Rows get p and 100 - p stars; for example 36 gives 36* to
            // 64*.
            double p = HollyTradesSettings.ClampTodayPercent(percent);
            _settings.TodayPercent = p;
            if (_mainColumn.RowDefinitions.Count != 3) return;
            _mainColumn.RowDefinitions[0].Height = new GridLength(p, GridUnitType.Star);
            _mainColumn.RowDefinitions[2].Height = new GridLength(100 - p, GridUnitType.Star);
        }

        /// <summary>Whether the panel with this key (HollyPanels) is shown.</summary>
        public bool IsPanelShown(string key)
        {
            return _settings.Panels.Contains(key);
        }

        public void SetPanelShown(string key, bool shown)
        {
            // Unknown keys are ignored. The shell switch is updated even when nothing changes, so
            // it always matches. The layout is rebuilt only on a real change.
            if (!HollyPanels.IsPanel(key)) return;

            _shell.SetPanelShown(key, shown);
            if (_settings.Panels.Contains(key) == shown) return;

            if (shown) _settings.Panels.Add(key); else _settings.Panels.Remove(key);
            ArrangeLayout(false);
            if (!_applyingSettings && Edited != null) Edited();
        }

        /// <summary>Where the cards sit.</summary>
        public CardDock CardDock { get { return _settings.CardDock; } }

        public void SetCardDock(CardDock dock)
        {
            // Choosing the dock that is already set does nothing and raises no Edited.
            if (_settings.CardDock == dock) return;
            _settings.CardDock = dock;
            ArrangeLayout(false);
            if (!_applyingSettings && Edited != null) Edited();
        }

        /// <summary>Brings the shell's panel switches into line with the settings.</summary>
        void ApplyPanels()
        {
            // Every known panel key is set in the shell, including keys that are not in the
            // settings, which are switched off.
            foreach (string key in HollyPanels.All)
                _shell.SetPanelShown(key, _settings.Panels.Contains(key));
            ArrangeLayout(false);
        }

        // ------------------------------------------------------------------ wiring

        void WireToday()
        {
            _today.SortChanged += delegate(TodayColumn col, bool desc)
            {
                _settings.TodaySort = col;
                _settings.TodaySortDescending = desc;
                Recompute();
                if (Edited != null) Edited();
            };
            _today.SignalSelected += delegate(string id)
            {
                _todayPnl.Highlight(id);
            };

            // Find may return null; Decide drops null entries, so an unknown id does nothing.
            _today.EodDecisionRequested += delegate(string id, EodDecision decision)
            {
                Decide(new TodaySignal[] { _todayBook.Find(id) }, decision);
            };
            // "All" means the open winners among the rows that are currently filtered and sorted
            // at the current Eastern time.
            _today.EodAllRequested += delegate(EodDecision decision)
            {
                Decide(TodayBook.OpenWinners(_todayBook.View(_filter, _settings.TodaySort, _settings.TodaySortDescending, _clock.NowEt)), decision);
            };

            _today.ViewChanged += delegate(HollyListView view)
            {
                _settings.TodayView = view;
                Recompute();
                if (!_applyingSettings && Edited != null) Edited();
            };
            // Activation looks up the panel's selected row, as the list-click handlers do.
            _today.SnapshotClicked += delegate(string id, bool doubleClick) { ActivateSymbol(true, doubleClick); };

            // The panel's size box and the shell's size box write the same setting and mirror it
            // into the today arm strip.
            _today.SizeEdited += delegate(HollySize size)
            {
                if (_applyingSettings) return;
                _settings.Size = size;
                MirrorSizeToTodayStrip();
                Recompute();
                if (Edited != null) Edited();
            };

            _shell.SizeEdited += delegate(HollySize size)
            {
                if (_applyingSettings) return;
                _settings.Size = size;
                MirrorSizeToTodayStrip();
                Recompute();
                if (Edited != null) Edited();
            };

            _today.ArmToggled += delegate(bool shown)
            {
                _settings.ArmToday.Visible = shown;
                _today.SetArmStrip(_armToday, shown);
                if (Edited != null) Edited();
            };

            // A click on a row activates its symbol; a click on a control in the row
            // (a button or an input) does not.
            _today.ListControl.MouseDoubleClick += delegate(object sender, MouseButtonEventArgs e)
            {
                if (IsInsideInput(e.OriginalSource as DependencyObject)) return;
                ActivateSymbol(true, true);
            };
            // The preview event tunnels, so it sees releases aimed at controls inside a row;
            // IsInsideInput keeps those from activating the symbol.
            _today.ListControl.PreviewMouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e)
            {
                if (IsInsideInput(e.OriginalSource as DependencyObject)) return;
                ActivateSymbol(true, false);
            };
        }

        void WireHistorical()
        {
            _hist.SortChanged += delegate(HistColumn col, bool desc)
            {
                _settings.HistSort = col;
                _settings.HistSortDescending = desc;
                Recompute();
                if (Edited != null) Edited();
            };
            _hist.SignalSelected += delegate(string id)
            {
                _histPnl.Highlight(id);
            };
            _hist.ModeChanged += delegate(HistMode mode)
            {
                _settings.HistMode = mode;
                Recompute();
                if (Edited != null) Edited();
            };
            // Searching from the historical panel also writes the text into the shell, so both
            // boxes show the same filter.
            _hist.SearchChanged += delegate(string text)
            {
                _filter.Text = text;
                _shell.SetSearch(text);
                Recompute();
            };
            _hist.GapActionRequested += OnGapAction;
            // A source change clears the history key so the rows rebuild. Switching to History
            // asks the archive without force, which reuses a fresh answer for the same range.
            _hist.SourceChanged += delegate(HistSource src)
            {
                _settings.HistSource = src;
                if (src == HistSource.History)
                {
                    // "Near" means nothing in the history.
                    if (_settings.HistMode == HistMode.Near)
                    {
                        _settings.HistMode = HistMode.All;
                        _hist.SetMode(HistMode.All);
                    }
                    RequestArchive(false);
                }
                _histShownKey = "";
                Recompute();
                if (!_applyingSettings && Edited != null) Edited();
            };
            // A new range is always requested again, even when the resolved key is unchanged.
            _hist.RangeChanged += delegate(HistoryRange r)
            {
                _settings.HistRange = r;
                RequestArchive(true);
                Recompute();
                if (!_applyingSettings && Edited != null) Edited();
            };
            _hist.ViewChanged += delegate(HollyListView view)
            {
                _settings.HistView = view;
                Recompute();
                if (!_applyingSettings && Edited != null) Edited();
            };
            // The result basis changes how rows are valued, so the key is cleared to force a
            // rebuild.
            _hist.ResultChanged += delegate(HistResultBasis basis)
            {
                _settings.HistResult = basis;
                _histShownKey = "";
                Recompute();
                if (!_applyingSettings && Edited != null) Edited();
            };
            _hist.SnapshotClicked += delegate(string id, bool doubleClick) { ActivateSymbol(false, doubleClick); };

            _hist.ArmToggled += delegate(bool shown)
            {
                _settings.ArmHistorical.Visible = shown;
                _hist.SetArmStrip(_armHist, shown);
                if (Edited != null) Edited();
            };

            _hist.ListControl.MouseDoubleClick += delegate(object sender, MouseButtonEventArgs e)
            {
                if (IsInsideInput(e.OriginalSource as DependencyObject)) return;
                ActivateSymbol(false, true);
            };
            _hist.ListControl.PreviewMouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e)
            {
                if (IsInsideInput(e.OriginalSource as DependencyObject)) return;
                ActivateSymbol(false, false);
            };
        }

        /// <summary>
        /// The row object passed to SymbolActivated is the signal itself. Historical lookups go
        /// through ActiveHistBook, so archive rows resolve as well.
        /// </summary>
        void ActivateSymbol(bool today, bool doubleClick)
        {
            if (today)
            {
                TodaySignal sig = _todayBook.Find(_today.SelectedId);
                if (sig != null && SymbolActivated != null)
                    SymbolActivated(sig.Symbol, sig, doubleClick);
            }
            else
            {
                HistoricalSignal sig = ActiveHistBook.Find(_hist.SelectedId);
                if (sig != null && SymbolActivated != null)
                    SymbolActivated(sig.Symbol, sig, doubleClick);
            }
        }

        // ------------------------------------------------------------------ layout

        void ArrangeForSize()
        {
            ArrangeLayout(false);
        }

        /// <summary>Decides the shape of the page and rebuilds it only when the shape changes.
        /// The first arrange always builds.</summary>
        void ArrangeLayout(bool force)
        {
            // The shape string records narrow or wide, the card place, whether today is shown, and
            // the panel set; for example "w:Right:t:" followed by the formatted panels.
            double w = ActualWidth;

            CardPlace place = HollyCardDocks.PlaceFor(_settings.CardDock, w, SingleColumnWidth);
            bool narrow = place == CardPlace.Page;
            bool hist = IsPanelShown("hist");
            // The result is remembered in _todayLive, so Recompute can tell when it changes and
            // call for a new layout.
            _todayLive = TodayIsLive() || NoSignalsToday();
            bool today = IsPanelShown("today") && ShowsToday(_todayLive, hist);
            UpdateTodayBanner();
            bool todayCard = today && IsPanelShown("todaypnl");
            bool histCard = hist && IsPanelShown("histpnl");

            string shape = (narrow ? "n:" : "w:") + place + ":" + (today ? "t:" : "-:") + HollyPanels.Format(_settings.Panels);
            // With an unchanged shape and no force, only the card widths and the today floor are
            // updated. Nothing is rebuilt.
            if (shape == _shape && !force)
            {
                if (!narrow) SetCardWidth(w, todayCard, histCard);
                FitTodayBand();
                return;
            }

            _shape = shape;
            _place = place;
            _narrow = narrow;

            // Card visibility is set before building. TodayCurve checks it and skips its work
            // while the today card is hidden.
            _todayCardHost.Visibility = todayCard ? Visibility.Visible : Visibility.Collapsed;
            _histCardHost.Visibility = histCard ? Visibility.Visible : Visibility.Collapsed;

            if (narrow) BuildNarrow(today, hist, todayCard, histCard);
            else BuildWide(w, today, hist, todayCard, histCard);
            FitLists();
            FitTodayBand();
        }

        /// <summary>Raises the Today band's minimum height to fit its banner, without pushing
        /// the handle and the historical list out of the window. Never below TodayMinHeight.</summary>
        void FitTodayBand()
        {
            // Applies only in the wide layout with both bands, that is, with three rows.
            if (_narrow || _mainColumn.RowDefinitions.Count != 3) return;
            double floor = TodayMinHeight;
            // Before the first layout pass the list has no width, so the window width less
            // CardMax, with a minimum of 300, is used to wrap the banner text.
            double wrapWidth = _today != null && _today.ActualWidth > 0
                ? _today.ActualWidth
                : Math.Max(300, ActualWidth - CardMax);
            double need = _today == null ? 0 : _today.BannerBandHeight(wrapWidth);
            if (need > 0)
            {
                // The cap leaves room for the historical minimum and the splitter. Example: 700 px
                // total, 160 minimum and a 5 px splitter give 535, so a 600 px banner gets 535 and
                // a 200 px banner gets the 280 floor.
                double cap = _mainColumn.ActualHeight - HistoricalMinHeight - _split.ActualHeight;
                floor = Math.Max(TodayMinHeight, cap > 0 ? Math.Min(need, cap) : need);
            }
            // The minimum height is assigned only when it differs, which avoids an extra layout
            // pass.
            if (_mainColumn.RowDefinitions[0].MinHeight != floor)
                _mainColumn.RowDefinitions[0].MinHeight = floor;
        }

        /// <summary>Whether no signal has arrived for today's date yet.</summary>
        bool NoSignalsToday()
        {
            // Without a clock, any signal counts. With a clock, only signals whose entry falls on
            // the current Eastern date count.
            if (_clock == null) return _todayBook.All.Count == 0;
            DateTime now = _clock.NowEt;
            return !_todayBook.All.Any(delegate(TodaySignal s) { return s.EntryTime.Date == now.Date; });
        }

        /// <summary>Whether the today list shows its "no signals" banner.</summary>
        bool BannerWanted()
        {
            // Any open signal entered today hides the banner. During the first-answer grace period
            // an empty list hides it as well. Otherwise the banner shows when the filtered view is
            // empty.
            if (_clock == null) return _todayBook.All.Count == 0;
            DateTime now = _clock.NowEt;
            if (_todayBook.All.Any(delegate(TodaySignal s) { return s.IsOn && s.EntryTime.Date == now.Date; }))
                return false;
            // The first answer has not come back yet: an empty list means nothing.
            if (_todayFeed != null && AwaitsFirstAnswer(_todayFeed.Status, DateTime.UtcNow - _openedUtc)) return false;
            return _todayBook.View(_filter, _settings.TodaySort, _settings.TodaySortDescending, now).Count == 0;
        }

        /// <summary>Whether the feed is still on its first load and the page was opened
        /// less than <see cref="FirstAnswerGrace"/> ago.</summary>
        public static bool AwaitsFirstAnswer(string feedStatus, TimeSpan open)
        {
            // Example: a feed on its first load with the page open for 5 s returns true; at 9 s it
            // returns false and the empty list counts.
            return HollyFeedStatus.IsFirstLoad(feedStatus) && open < FirstAnswerGrace;
        }

        void UpdateTodayBanner()
        {
            // The panel also learns whether the historical list is shown.
            _today.SetBanner(BannerWanted(), IsPanelShown("hist"));
        }

        /// <summary>Whether the today list has signals for today's date.</summary>
        bool TodayIsLive()
        {
            // Without a clock, today is always treated as live.
            if (_clock == null) return true;
            DateTime now = _clock.NowEt;
            return IsTodayLive(now, _clock.CloseEt,
                               _todayBook.All.Count(delegate(TodaySignal s) { return s.EntryTime.Date == now.Date; }));
        }

        public static bool IsTodayLive(DateTime nowEt, DateTime closeEt, int signalsToday)
        {
            // Live exactly when at least one signal entered today.
            return signalsToday > 0;
        }

        /// <summary>The today list is shown when it is live, or when the historical list is not shown.</summary>
        public static bool ShowsToday(bool todayLive, bool historicalShown)
        {
            // Example: not live with the historical list shown hides today. Not live with history
            // hidden still shows it, so the page is never left without a list.
            return todayLive || !historicalShown;
        }

        /// <summary>The card keeps its share of the page, bounded to the range that
        /// stays readable, and the lists take the rest.</summary>
        void SetCardWidth(double w, bool todayCard, bool histCard)
        {
            // A width of 0, as before the first layout, falls back to 760. The automatic width is
            // 28 percent clamped between 300 and 400: 1200 gives 336, 900 gives 300 and 2000 gives
            // 400.
            double window = w > 0 ? w : SingleColumnWidth;
            double widthNow = Math.Max(CardMin, Math.Min(CardMax, window * CardPercent));
            if (_settings.CardWidth > 0)
            {
                // The remembered width still gives the lists their 420.
                widthNow = Math.Max(220, Math.Min(_settings.CardWidth, Math.Max(220, window - 420 - 5)));
            }
            _cardWidthNow = widthNow;

            // In a stacked placement there are no card columns, so only the width is remembered.
            if (_place != CardPlace.Right && _place != CardPlace.Left) return;
            // The card column is 0 on the left and 2 on the right, and column 1 is the 5 px
            // handle. A hidden card collapses both to 0. Each width is assigned only when it
            // differs.
            int cardCol = _place == CardPlace.Left ? 0 : 2;
            GridLength c = todayCard ? new GridLength(widthNow) : new GridLength(0);
            GridLength h = histCard ? new GridLength(widthNow) : new GridLength(0);
            GridLength g = todayCard ? new GridLength(5) : new GridLength(0);
            GridLength j = histCard ? new GridLength(5) : new GridLength(0);
            if (_todayBand.ColumnDefinitions.Count > 2)
            {
                if (_todayBand.ColumnDefinitions[cardCol].Width != c) _todayBand.ColumnDefinitions[cardCol].Width = c;
                if (_todayBand.ColumnDefinitions[1].Width != g) _todayBand.ColumnDefinitions[1].Width = g;
            }
            if (_histBand.ColumnDefinitions.Count > 2)
            {
                if (_histBand.ColumnDefinitions[cardCol].Width != h) _histBand.ColumnDefinitions[cardCol].Width = h;
                if (_histBand.ColumnDefinitions[1].Width != j) _histBand.ColumnDefinitions[1].Width = j;
            }
        }

        /// <summary>A width set by dragging; 0 asks for the automatic width.</summary>
        void SetCardWidthByHand(double width)
        {
            // A width of 0 returns to the automatic width. The arrange that follows applies the
            // new width through SetCardWidth.
            _settings.CardWidth = HollyTradesSettings.ClampCardWidth(width);
            ArrangeLayout(false);
        }

        /// <summary>One band: the list and its card, side by side with a handle between
        /// them, or stacked.</summary>
        void Place(Grid band, UIElement list, UIElement card, HollyColumnSplitter bar)
        {
            // The band is emptied and rebuilt from scratch on every wide build, so columns and
            // rows left over from the other placement cannot remain.
            band.Children.Clear();
            band.ColumnDefinitions.Clear();
            band.RowDefinitions.Clear();

            if (_place == CardPlace.Left || _place == CardPlace.Right)
            {
                bool cardFirst = _place == CardPlace.Left;
                ColumnDefinition listCol = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 420 };
                ColumnDefinition barCol = new ColumnDefinition { Width = new GridLength(5) };
                ColumnDefinition cardCol = new ColumnDefinition { Width = new GridLength(300) };
                band.ColumnDefinitions.Add(cardFirst ? cardCol : listCol);
                band.ColumnDefinitions.Add(barCol);
                band.ColumnDefinitions.Add(cardFirst ? listCol : cardCol);
                Grid.SetRow(list, 0); Grid.SetRow(card, 0); Grid.SetRow(bar, 0);
                Grid.SetColumn(list, cardFirst ? 2 : 0);
                Grid.SetColumn(bar, 1);
                Grid.SetColumn(card, cardFirst ? 0 : 2);
                // Only the side-by-side placement holds the handle. In the stacked placement the
                // handle is left out and the card row sizes to its content, up to
                // CardStackMaxHeight.
                band.Children.Add(bar);
            }
            else
            {
                bool cardFirst = _place == CardPlace.Above;
                RowDefinition listRow = new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = CardStackListMinHeight };
                RowDefinition cardRow = new RowDefinition { Height = GridLength.Auto, MaxHeight = CardStackMaxHeight };
                band.RowDefinitions.Add(cardFirst ? cardRow : listRow);
                band.RowDefinitions.Add(cardFirst ? listRow : cardRow);
                Grid.SetColumn(list, 0); Grid.SetColumn(card, 0);
                Grid.SetRow(list, cardFirst == false ? 0 : 1);
                Grid.SetRow(card, cardFirst ? 0 : 1);
            }
            band.Children.Add(list);
            band.Children.Add(card);
        }

        void BuildWide(double w, bool today, bool hist, bool todayCard, bool histCard)
        {
            // A WPF element can have only one parent, so the narrow stack is emptied before the
            // lists and cards move into the bands.
            _narrowStack.Children.Clear();
            // The fixed height belongs to the single-column layout alone.
            _today.ClearValue(UserControl.HeightProperty);
            _hist.ClearValue(UserControl.HeightProperty);
            _today.Margin = new Thickness(0);
            _hist.Margin = new Thickness(0);

            _todayCardHost.Margin = new Thickness(8);
            _histCardHost.Margin = new Thickness(8);
            _todayCardHost.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _histCardHost.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

            Place(_todayBand, _today, _todayCardHost, _todayCardSplit);
            Place(_histBand, _hist, _histCardHost, _histCardSplit);

            _mainColumn.Children.Clear();
            _mainColumn.RowDefinitions.Clear();

            // With both bands there are three rows: star rows sized by the saved percentage, each
            // with its own minimum, and an auto-height row for the splitter. With one band it
            // fills a single star row; with none, the placeholder text is shown.
            if (today && hist)
            {
                _mainColumn.RowDefinitions.Add(new RowDefinition { Height = new GridLength(_settings.TodayPercent, GridUnitType.Star), MinHeight = TodayMinHeight });
                _mainColumn.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                _mainColumn.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100 - _settings.TodayPercent, GridUnitType.Star), MinHeight = HistoricalMinHeight });
                Grid.SetRow(_todayBand, 0);
                Grid.SetRow(_split, 1);
                Grid.SetRow(_histBand, 2);
                _mainColumn.Children.Add(_todayBand);
                _mainColumn.Children.Add(_split);
                _mainColumn.Children.Add(_histBand);
            }
            else if (today || hist)
            {
                UIElement only = today ? (UIElement)_todayBand : _histBand;
                _mainColumn.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                Grid.SetRow(only, 0);
                _mainColumn.Children.Add(only);
            }
            else
            {
                _mainColumn.Children.Add(_noPanels);
            }

            // Widths are applied after Place, because Place resets the card column to 300.
            SetCardWidth(w, todayCard, histCard);

            _shell.SetContent(_mainColumn);
        }

        void BuildNarrow(bool today, bool hist, bool todayCard, bool histCard)
        {
            // Both bands are emptied so their lists and cards can be reparented into the stack.
            _mainColumn.Children.Clear();
            _mainColumn.RowDefinitions.Clear();
            _todayBand.Children.Clear();
            _histBand.Children.Clear();
            _narrowStack.Children.Clear();

            // Inside a vertically scrolling ScrollViewer the stack offers unbounded height, so
            // each list gets a fixed height. The card hosts stop scrolling and grow inside the
            // page scroll. The historical list gets a top gap only when today sits above it.
            _today.Height = 430;
            _hist.Height = 430;
            _today.Margin = new Thickness(0);
            _hist.Margin = new Thickness(0, today ? 8 : 0, 0, 0);

            _todayCardHost.Margin = new Thickness(8);
            _histCardHost.Margin = new Thickness(8);
            _todayCardHost.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            _histCardHost.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;

            if (today)
            {
                _narrowStack.Children.Add(_today);
                if (todayCard) _narrowStack.Children.Add(_todayCardHost);
            }
            if (hist)
            {
                _narrowStack.Children.Add(_hist);
                if (histCard) _narrowStack.Children.Add(_histCardHost);
            }
            if (!today && !hist) _narrowStack.Children.Add(_noPanels);

            _shell.SetContent(_narrowScroll);
        }

        /// <summary>Fits the columns of both lists once the layout has settled.</summary>
        void FitLists()
        {
            // Queued at Loaded priority, so it runs after the pending layout pass has sized the
            // columns. Each call queues its own fit.
            Dispatcher.BeginInvoke((Action)delegate
            {
                _today.FitColumns();
                _hist.FitColumns();
            }, DispatcherPriority.Loaded);
        }

        // ------------------------------------------------------------------ settings

        public void ApplySettings(HollyTradesSettings settings)
        {
            // The flag is cleared in finally, so a failure part-way cannot leave edits suppressed.
            // A null argument brings in fresh defaults.
            _applyingSettings = true;
            try
            {
                _settings = settings ?? new HollyTradesSettings();
                // Panels come first because ApplyPanels relays out the page, which the later
                // setters depend on.
                ApplyPanels();
                SetTodayPercent(_settings.TodayPercent);

                _today.SetSize(_settings.Size);
                _filter.Side = _settings.Side;
                _shell.SetSide(_settings.Side);
                _today.SetSort(_settings.TodaySort, _settings.TodaySortDescending);
                _hist.SetSort(_settings.HistSort, _settings.HistSortDescending);
                _hist.SetMode(_settings.HistMode);
                _today.SetView(_settings.TodayView);
                _hist.SetView(_settings.HistView);
                _hist.SetRange(_settings.HistRange);
                _hist.SetResult(_settings.HistResult);
                _hist.SetSource(_settings.HistSource);
                _histShownKey = "";

                // The strips are rebuilt from the new settings' models, and both books are marked
                // dirty so saved decisions are applied again.
                BuildArmStrips();
                _todayDirty = _histDirty = true;
            }
            finally
            {
                _applyingSettings = false;
            }

            // The archive request and Refresh run after the flag is cleared. The archive is asked
            // without force, so a fresh answer for the same range is kept.
            if (_settings.HistSource == HistSource.History) RequestArchive(false);
            Refresh();
        }

        /// <summary>The probe if one is set, otherwise the standard check.</summary>
        bool IsUnseenNow()
        {
            // A probe, when set, fully replaces the standard hold check.
            if (UnseenProbe != null) return UnseenProbe();
            return CyleNia.TIProGUI.AlertV2.UnseenHold.IsUnseen(this);
        }

        /// <summary>Optional check of whether the page is out of sight.</summary>
        public Func<bool> UnseenProbe;

        /// <summary>Asks again for the logos of rows that have none yet.</summary>
        public void HealLogos()
        {
            // Asks only for rows that have a logo holder, no image yet, and a signal behind them.
            foreach (TodayRowVm r in _today.Rows)
                if (r.Logo != null && !r.Logo.HasImage && r.T != null) HollyLogos.Get(r.T.Symbol);
            foreach (HistRowVm r in _hist.Rows)
                if (r.Logo != null && !r.Logo.HasImage && r.T != null) HollyLogos.Get(r.T.Symbol);
        }

        DateTime _nextLogoHeal = DateTime.MinValue;

        void Tick()
        {
            if (_disposed) return;
            // A page nobody is watching does no work, but its trade events are still drained.
            if (IsUnseenNow())
            {
                DrainTradeEvents(false);
                return;
            }
            DateTime now = DateTime.UtcNow;
            // Logo healing runs at most once a minute.
            if (now >= _nextLogoHeal)
            {
                _nextLogoHeal = now.AddSeconds(60);
                HealLogos();
            }
            DateTime nowEt = _clock.NowEt;
            // A new second triggers a refresh, so the close clock and row times move even when no
            // data changes.
            bool secondMoved = nowEt.Second != _lastSecond;
            _lastSecond = nowEt.Second;

            // New prices are applied at most every two seconds.
            bool pricesMoved = false;
            // Example: prices arriving at t=0 are applied at once. A batch arriving at t=0.5 waits
            // until t=2, and all prices pending by then are applied together.
            if (_pricesPending && now >= _pricesNextApply)
            {
                _pricesPending = false;
                _pricesNextApply = now.AddSeconds(2);
                _pricesVersion++;
                pricesMoved = true;
            }
            // The curve flag is consumed here, so each batch of new curve bars causes one refresh.
            bool curveMoved = _curveDirty;
            _curveDirty = false;

            if ((_todayDirty || _histDirty) || secondMoved || pricesMoved || curveMoved) Refresh();
        }

        public void Refresh()
        {
            DateTime nowEt = _clock.NowEt;

            // Trade events are drained on every refresh, and their rows flash.
            DrainTradeEvents();

            if (_todayDirty && _todayFeed != null)
            {
                _todayDirty = false;
                // Feed signals are cloned, so decisions and prices laid onto the book never alter
                // the feed's own objects. Saved decisions and feed-price stamps are laid again on
                // each rebuild.
                _todayBook.Replace(_todayFeed.Signals.Select(Clone));
                _settings.Decisions.ApplyToday(_todayBook, nowEt);
                StampFeedPrices(_todayBook.All, _feedPrices, DateTime.UtcNow);
            }
            // Live prices are taken on every refresh, not only when the feed changed, so prices
            // that arrive between feed updates still show.
            PriceToday();

            if (_histDirty && _histFeed != null)
            {
                _histDirty = false;
                _histBook.Replace(_histFeed.Signals.Select(Clone));
                _settings.Decisions.ApplyHistorical(_histBook);
                // Gap numbers are asked right after the rebuild, so earlier answers land on the
                // fresh clones.
                AskForGapNumbers(nowEt);
            }

            Recompute();
        }

        /// <summary>Takes the trade events of today's feed, flashes their rows and
        /// passes on the announced ones.</summary>
        void DrainTradeEvents(bool lightRows = true)
        {
            // Only feeds that implement IHollyTradeEventSource produce events. When the page is
            // hidden, lightRows is false: the events are consumed and announced but no rows flash.
            IHollyTradeEventSource source = _todayFeed as IHollyTradeEventSource;
            if (source == null) return;
            List<HollyTradeEvent> all = source.TakeTradeEvents();
            if (all == null || all.Count == 0) return;
            if (lightRows)
            {
                // Only new, stopped and re-entered trades flash. Exits are still announced but do
                // not flash.
                List<string> opened = all
                    .Where(delegate(HollyTradeEvent e) { return e.Kind == AiTradeEvent.NewTrade; })
                    .Select(delegate(HollyTradeEvent e) { return e.Id; })
                    .ToList();
                List<string> stopped = all
                    .Where(delegate(HollyTradeEvent e) { return e.Kind == AiTradeEvent.Stopped; })
                    .Select(delegate(HollyTradeEvent e) { return e.Id; })
                    .ToList();
                List<string> reentered = all
                    .Where(delegate(HollyTradeEvent e) { return e.Kind == AiTradeEvent.ReEntered; })
                    .Select(delegate(HollyTradeEvent e) { return e.Id; })
                    .ToList();
                if (opened.Count > 0) _today.FlashRows(opened, HollyFlashKind.New);
                if (stopped.Count > 0) _today.FlashRows(stopped, HollyFlashKind.Stop);
                if (reentered.Count > 0) _today.FlashRows(reentered, HollyFlashKind.Reentry);
            }

            List<HollyTradeEvent> announced = all.Where(IsAnnounced).ToList();
            if (announced.Count > 0 && TradeEvents != null) TradeEvents(announced);
        }

        bool IsAnnounced(HollyTradeEvent e)
        {
            // The side filter applies to announcements as well. Kinds other than stopped,
            // re-entered and exited, new trades included, follow AnnounceNew.
            if (_settings.Side == SideFilter.Long && !e.IsLong) return false;
            if (_settings.Side == SideFilter.Short && e.IsLong) return false;
            switch (e.Kind)
            {
                case AiTradeEvent.Stopped: return _settings.AnnounceStop;
                case AiTradeEvent.ReEntered: return _settings.AnnounceReentry;
                case AiTradeEvent.Exited: return _settings.AnnounceExit;
                default: return _settings.AnnounceNew;
            }
        }

        /// <summary>
        /// A field-by-field copy that leaves LastAt unset; StampFeedPrices fills it right
        /// afterwards for signals with an id and a feed price.
        /// </summary>
        static TodaySignal Clone(TodaySignal s)
        {
            return new TodaySignal
            {
                Id = s.Id, Symbol = s.Symbol, Company = s.Company, StrategyName = s.StrategyName, SegmentName = s.SegmentName,
                IsLong = s.IsLong, EntryTime = s.EntryTime, Entry = s.Entry, Last = s.Last,
                EngineStop = s.EngineStop, ReentryPrice = s.ReentryPrice, ReentryStop = s.ReentryStop, ReentryTime = s.ReentryTime,
                ExitPrice = s.ExitPrice, ExitTime = s.ExitTime, ExitReason = s.ExitReason,
                Decision = s.Decision, DecisionPrice = s.DecisionPrice, DecisionTime = s.DecisionTime
            };
        }

        /// <summary>
        /// StopHistory is copied into a new list, so gap actions that add stops to the copy leave
        /// the feed's list unchanged.
        /// </summary>
        static HistoricalSignal Clone(HistoricalSignal s)
        {
            return new HistoricalSignal
            {
                Id = s.Id, Symbol = s.Symbol, Company = s.Company, StrategyName = s.StrategyName,
                IsLong = s.IsLong, SignalTime = s.SignalTime, EntryTime = s.EntryTime,
                Entry = s.Entry, Last = s.Last, CurrentLast = s.CurrentLast, PeakPrice = s.PeakPrice,
                Days = s.Days, Day1Close = s.Day1Close, NextOpen = s.NextOpen,
                Carried = s.Carried, Gap = s.Gap, GapDecisionAt = s.GapDecisionAt,
                StopOriginal = s.StopOriginal, StopNow = s.StopNow,
                StopHistory = new List<StopChange>(s.StopHistory)
            };
        }

        // ------------------------------------------------------------------ recompute

        public void Recompute()
        {
            // A disposed view does nothing, because archive and bar callbacks can still call in
            // here.
            if (_disposed) return;

            DateTime now = _clock.NowEt;
            DateTime close = _clock.CloseEt;
            _todayBook.Size = _settings.Size;
            _histBook.Size = _settings.Size;

            PulseState pulse = PulseState.From(0, 0);

            _shell.SetClock(EodClock.ClockText(now, close), EodClock.IsApproachingClose(now, close));
            // When today's liveness has changed since the last layout, the layout is redone before
            // the rows are filled.
            if ((TodayIsLive() || NoSignalsToday()) != _todayLive)
                ArrangeLayout(false);

            List<TodaySignal> todayView = _todayBook.View(_filter, _settings.TodaySort, _settings.TodaySortDescending, now);
            // Near the close, rows show the end-of-day fork and the advisory counts the open
            // winners; otherwise the advisory is cleared.
            bool fork = EodClock.IsApproachingClose(now, close);
            TodaySignal newest = TodayBook.NewestOpenLong(todayView);
            List<TodayRowText> todayRows = todayView
                .Select(delegate(TodaySignal s) { return TodayRowText.From(s, now, pulse, newest, fork, _settings.Size); })
                .ToList();
            _today.SetRows(todayRows);
            // Snapshots are built only in the charts view. Zip pairs each signal with its row text
            // by position, which holds because both lists come from the same todayView.
            if (_today.View == HollyListView.Charts)
                _today.SetSnapshots(todayView.Zip(todayRows, delegate(TodaySignal s, TodayRowText t) { return SnapshotRules.From(s, t, now); }).ToList());
            _today.SetSummary(_todayBook.Summarize(todayView));
            int winnersOpen = fork ? TodayBook.OpenWinners(todayView).Count : 0;
            _today.SetAdvisory(winnersOpen > 0 ? EodClock.BannerText(winnersOpen) : null,
                               null, pulse.Bias);
            _today.SetStatus(_todayFeed != null ? _todayFeed.Status : "");
            _today.SetSize(_settings.Size);
            _shell.SetSize(_settings.Size);
            // The empty-list text is chosen in order: a filter that hides every row, then the
            // feed's status, then the default.
            _today.SetEmptyText(_todayBook.All.Count > 0 && todayView.Count == 0
                ? "No signals match the filter."
                : (_todayFeed != null && !string.IsNullOrEmpty(_todayFeed.Status) ? _todayFeed.Status : "No signals yet today."));
            UpdateTodayBanner();
            FitTodayBand();

            PnlSummary today = HollyPnl.Today(todayView, _settings.Size);
            today.Curve = TodayCurve(todayView, now);
            _todayPnl.ShowToday(today);

            bool archiveMode = _settings.HistSource == HistSource.History;
            HistoricalBook histSource = ActiveHistBook;
            _archiveBook.Size = _settings.Size;
            // "Near" means nothing for archive rows, so it is read as All. "live" marks archive
            // rows valued at the last price.
            HistMode histMode = archiveMode && _settings.HistMode == HistMode.Near ? HistMode.All : _settings.HistMode;
            bool live = archiveMode && _settings.HistResult == HistResultBasis.AtLast;
            _archiveBook.Basis = _settings.HistResult;
            // The basis and the price version are part of the key, so new prices
            // rebuild and re-sort the history rows.
            string hkey = archiveMode
                ? _archiveKey + "|" + _archiveAtUtc.Ticks + "|" + histMode + "|" + _filter.Side + "|" + _filter.Text
                    + "|" + _settings.HistSort + _settings.HistSortDescending + "|" + _settings.Size.Mode + _settings.Size.Amount
                    + "|" + _hist.View + "|" + _settings.HistResult + (live ? "|" + _pricesVersion : "")
                : "";
            // Feed mode always rebuilds. Archive mode rebuilds only when the fingerprint changes,
            // because pricing and sorting a large archive is repeated work.
            if (!archiveMode || hkey != _histShownKey)
            {
                _histShownKey = hkey;
                // The prices are taken before the rows are picked, as the view filters on the result.
                if (live) PriceArchive();
                List<HistoricalSignal> histView = histSource.View(histMode, _filter, _settings.HistSort, _settings.HistSortDescending);
                // Prices are asked for the view's symbols and for every archive symbol, so the
                // rows a filter change reveals are priced too.
                if (live && _prices != null)
                {
                    _prices.Ask(histView.Select(delegate(HistoricalSignal s) { return s.Symbol; }).Concat(_archiveBook.Symbols()));
                }
                _histShownCount = histView.Count;
                List<HistRowText> histRows = histView
                    .Select(delegate(HistoricalSignal s) { return HistRowText.From(s, _settings.Size); })
                    .ToList();
                _hist.SetRows(histRows);
                if (_hist.View == HollyListView.Charts)
                    _hist.SetSnapshots(histView.Zip(histRows, delegate(HistoricalSignal s, HistRowText t) { return SnapshotRules.From(s, t, now); }).ToList());

                // Up to 30 visible symbols from each list are given priority for logos, and only
                // when that list changes.
                List<string> visible = todayView.Take(30).Select(delegate(TodaySignal s) { return s.Symbol; })
                    .Concat(histView.Take(30).Select(delegate(HistoricalSignal s) { return s.Symbol; }))
                    .ToList();
                string asked = string.Join(",", visible);
                if (asked != _logoKey) { _logoKey = asked; HollyLogos.PrioritizeFirst(visible, 60); }

                // The summary and the card cover every mode, not just the chosen one.
                List<HistoricalSignal> all = histSource.View(HistMode.All, _filter, _settings.HistSort, _settings.HistSortDescending);
                _hist.SetSummary(histSource.Summarize(all));
                _histPnl.ShowHistorical(HollyPnl.Historical(all, _settings.Size));
            }

            if (archiveMode)
            {
                string priceNote = "";
                // The price note appears only in at-last mode with a loaded, non-empty archive.
                // Example: with 120 symbols and 30 pending it reads "prices 90 of 120".
                if (live && _archiveOk && _archiveBook.All.Count > 0)
                {
                    if (_prices == null || !_prices.HasSource)
                        priceNote = " · no prices: the chart server is not available";
                    else if (_prices.Pending > 0)
                        priceNote = " · prices " + Math.Max(0, _archiveSymbols - _prices.Pending).ToString(CultureInfo.InvariantCulture)
                            + " of " + _archiveSymbols.ToString(CultureInfo.InvariantCulture);
                    else
                    {
                        int blank = _archiveBook.All.Count(delegate(HistoricalSignal s) { return !s.HasLast; });
                        if (blank > 0) priceNote = " · " + blank.ToString(CultureInfo.InvariantCulture) + " without a price";
                    }
                }
                _hist.SetStatus(_archiveLoading ? "Loading " + _archiveRange + "…"
                                : _archiveOk ? _archiveRange + priceNote : _archiveStatus);
                _hist.SetEmptyText(_archiveLoading ? "Loading the history of " + _archiveRange + "…"
                                   : !_archiveOk ? (string.IsNullOrEmpty(_archiveStatus) ? "No history yet." : _archiveStatus)
                                   : (_archiveBook.All.Count > 0 && _histShownCount == 0 ? "No signals match."
                                      : "No signals in " + _archiveRange + "."));
            }
            else
            {
                // In feed mode the status and empty text come from the history feed.
                _hist.SetStatus(_histFeed != null ? _histFeed.Status : "");
                _hist.SetEmptyText(_histBook.All.Count > 0 && _histBook.View(_settings.HistMode, _filter, _settings.HistSort, _settings.HistSortDescending).Count == 0
                    ? "No signals match."
                    : (_histFeed != null && !string.IsNullOrEmpty(_histFeed.Status) ? _histFeed.Status : "No signals from earlier days are in play."));
            }

            // The footers are refreshed after the counts change, and the columns are refitted once
            // layout settles.
            RefreshFooters();
            _shell.SetStatus("");
            FitLists();
        }

        /// <summary>The equity curve of today's summary card, built from five-minute bars.
        /// A path per signal is cached until the bars change.</summary>
        List<EquityPoint> TodayCurve(IReadOnlyList<TodaySignal> view, DateTime nowEt)
        {
            // Not asked for while the card is hidden.
            if (!IsPanelShown("today") || !IsPanelShown("todaypnl") || _todayCardHost.Visibility != Visibility.Visible)
                return new List<EquityPoint>();
            // Whether bars can be requested is decided once per build and reused for every
            // signal's path.
            bool ask = _curveBars != null && _curveBars.HasSource;
            if (_easternZone == null) _easternZone = EasternZone();
            Func<TodaySignal, IReadOnlyList<SnapshotBar>> path = delegate(TodaySignal s)
            {
                if (_curveBars == null || !_curveBars.HasSource) return null;
                // Asks for 84 five-minute bars of today, which is 420 minutes per symbol.
                SnapshotItem request = new SnapshotItem
                {
                    Symbol = s.Symbol, Minutes = 5, Rows = 84,
                    IsToday = true
                };
                // The request is repeated on each build; Get returns null until the bars arrive,
                // and such a signal then has no path yet.
                if (ask) _curveBars.Ask(request);
                IReadOnlyList<CyleNia.TIProGUI.ChartV2.ChartBar> bars = _curveBars.Get(request);
                if (bars == null) return null;

                KeyValuePair<int, IReadOnlyList<SnapshotBar>> held;
                // A cached path is reused only when its stamped version matches the current one;
                // otherwise it is built again and stored.
                if (_curvePaths.TryGetValue(s.Id, out held) && held.Key == _curveVersion) return held.Value;
                IReadOnlyList<SnapshotBar> built = SnapshotRules.Path(bars, s.EntryTime, nowEt,
                    5, _easternZone);
                _curvePaths[s.Id] = new KeyValuePair<int, IReadOnlyList<SnapshotBar>>(_curveVersion, built);
                return built;
            };
            // The build time is measured only for the log line.
            Stopwatch cost = Stopwatch.StartNew();
            List<EquityPoint> points = HollyEquityCurve.Build(view, path, 5,
                _settings.Size, nowEt);
            cost.Stop();
            DateTime now = DateTime.UtcNow;
            // Logged at most every five minutes, and only while there are signals.
            if (now >= _nextCurveLog && view.Count > 0 && LogLine != null)
            {
                _nextCurveLog = now.AddMinutes(5);
                // Any exception from the log sink is swallowed, so a failing logger cannot break
                // the curve.
                try { LogLine("[HollyV2 pnl line] signals=" + view.Count.ToString(CultureInfo.InvariantCulture)
                    + " points=" + points.Count.ToString(CultureInfo.InvariantCulture)
                    + " bars requests so far=" + (_curveBars == null ? 0 : _curveBars.Requests).ToString(CultureInfo.InvariantCulture)
                    + " build=" + cost.Elapsed.TotalMilliseconds.ToString("0.0", CultureInfo.InvariantCulture) + " ms"); }
                catch (Exception) { }
            }
            return points;
        }

        /// <summary>Stamps each feed price with the moment it was first seen; a price that
        /// comes back unchanged keeps its first moment.</summary>
        public static void StampFeedPrices(IEnumerable<TodaySignal> signals, Dictionary<string, FeedPrice> seen, DateTime now)
        {
            // Signals with no id or no feed price are skipped. Example: a price of 10.5 seen at
            // 9:40 keeps 9:40 when it is still 10.5 at 9:41, and becomes 9:42 when 10.6 arrives at
            // 9:42.
            foreach (TodaySignal s in signals)
            {
                if (string.IsNullOrEmpty(s.Id) || !s.Last.HasValue) continue;
                FeedPrice was;
                if (!seen.TryGetValue(s.Id, out was) || was.Price != s.Last.Value)
                    seen[s.Id] = was = new FeedPrice { Price = s.Last.Value, At = now };
                s.LastAt = was.At;
            }
        }

        /// <summary>A feed price and the moment it was first seen, keyed by signal id.</summary>
        public sealed class FeedPrice
        {
            /// <summary>
            /// Price is compared by exact equality against the feed's last.
            /// </summary>
            public double Price;
            public DateTime At;
        }

        /// <summary>Takes the worker's prices for open signals. A symbol with no worker answer keeps the feed's own last.</summary>
        public static int TakeLivePrices(IEnumerable<TodaySignal> signals, Func<string, double?> price, Func<string, DateTime?> pricedAt = null)
        {
            // Only open signals are considered, and a missing, zero or negative worker price is
            // ignored. Returns how many signals took a worker price.
            int taken = 0;
            foreach (TodaySignal s in signals)
            {
                if (!s.IsOn) continue;
                double? p = price(s.Symbol);
                if (!p.HasValue || p.Value <= 0) continue;
                DateTime? at = pricedAt == null ? (DateTime?)null : pricedAt(s.Symbol);
                // A stamped price is only replaced by a newer one.
                if (s.Last.HasValue && s.LastAt.HasValue && !(at.HasValue && at.Value > s.LastAt.Value)) continue;
                s.Last = p.Value;
                s.LastAt = at;
                taken++;
            }
            return taken;
        }

        void PriceToday()
        {
            if (_livePrices == null) return;
            // Symbols are asked once each, ignoring case, and each open signal then reads its own
            // symbol's price.
            List<TodaySignal> open = _todayBook.All.Where(delegate(TodaySignal s) { return s.IsOn; }).ToList();
            _livePrices.Ask(open.Select(delegate(TodaySignal s) { return s.Symbol; }).Distinct(StringComparer.OrdinalIgnoreCase));
            TakeLivePrices(open, _livePrices.Get, _livePrices.PricedAt);
        }

        /// <summary>The history's last prices, from the price worker.</summary>
        void PriceArchive()
        {
            // The symbol count is kept even without a worker, so the status can still show it.
            // Symbols with no price yet keep their current last.
            List<string> symbols = _archiveBook.Symbols();
            _archiveSymbols = symbols.Count;
            if (_prices == null) return;
            foreach (string s in symbols)
            {
                double? price = _prices.Get(s);
                if (price.HasValue) _archiveBook.SetCurrentLast(s, price.Value);
            }
        }

        void RefreshFooters()
        {
            // Does nothing until both strips exist.
            if (_armToday == null || _armHist == null) return;

            int todayCount = _todayBook.View(_filter, _settings.TodaySort, _settings.TodaySortDescending, _clock.NowEt).Count;
            bool archiveMode = _settings.HistSource == HistSource.History;
            // In archive mode the count is the number of rows last built, and the historical strip
            // is neither recounted nor refreshed.
            int histCount = archiveMode ? _histShownCount
                : _histBook.View(_settings.HistMode, _filter, _settings.HistSort, _settings.HistSortDescending).Count;
            _armToday.Model.Recount(todayCount);
            if (!archiveMode) _armHist.Model.Recount(histCount);
            _armToday.Refresh();
            if (!archiveMode) _armHist.Refresh();

            string todayRange = todayCount.ToString(CultureInfo.InvariantCulture) + (todayCount == 1 ? " signal" : " signals");
            _today.SetFoot(todayRange, _armToday.Model.FooterText(_armSink));
            if (archiveMode) _hist.SetFoot(_archiveOk
                ? _archiveRange + " · " + histCount.ToString(CultureInfo.InvariantCulture) + (histCount == 1 ? " signal" : " signals")
                    + (_archiveSent > histCount ? " of " + _archiveSent.ToString(CultureInfo.InvariantCulture) + " in the database" : "")
                    + (_settings.HistResult == HistResultBasis.AtLast ? " · RESULT at the last price, held at its stop (3% unless the engine gave another)" : "")
                : "", "");
            else _hist.SetFoot("RESULT is the move from the entry in the signal’s direction, held at its stop (3% unless the engine gave another)",
                _armHist.Model.FooterText(_armSink));
        }

        /// <summary>Records an end-of-day decision for the open signals given. The decision is local.</summary>
        void Decide(IEnumerable<TodaySignal> signals, EodDecision decision)
        {
            // Null and closed signals are dropped; if none are left, nothing happens and no toast
            // is shown.
            List<TodaySignal> opened = signals.Where(delegate(TodaySignal s) { return s != null && s.IsOn; }).ToList();
            if (opened.Count == 0) return;
            TodayBook.Decide(opened, decision, _clock.NowEt);
            Recompute();
            _shell.ShowToast((decision == EodDecision.StayIn
                ? "Marked to stay in overnight: " : "Marked to exit at the close: ")
                + opened.Count.ToString(CultureInfo.InvariantCulture) + (opened.Count == 1 ? " signal" : " signals")
                + ". Nothing is sent to a broker.");
            if (Edited != null) Edited();
        }

        /// <summary>A gap action on a carried signal: the automatic stop, an exit, or a stop typed by the operator.</summary>
        void OnGapAction(string id, string action, string text)
        {
            // Looks only in the feed book.
            HistoricalSignal sig = _histBook.Find(id);
            if (sig == null) return;
            DateTime now = _clock.NowEt;
            if (action == "auto")
            {
                GapFork.ApplyAuto(sig, now);
            }
            else if (action == "exit")
            {
                GapFork.ApplyExit(sig, now);
            }
            else if (action == "apply")
            {
                double stop;
                // Dollar signs and commas are stripped, so "$1,234.50" reads as 1234.5. Text that
                // does not parse becomes NaN, which the stop check then judges.
                if (!double.TryParse((text ?? "").Replace("$", "").Replace(",", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out stop))
                    stop = double.NaN;
                // The stop is judged against the last price, then the next open, then the entry,
                // whichever is present first.
                double reference = sig.Last ?? sig.NextOpen ?? sig.Entry;
                string problem;
                if (!GapFork.IsAcceptableStop(stop, reference, sig.IsLong, out problem))
                {
                    // A rejected stop shows its problem on the row and leaves the signal
                    // unchanged, without a recompute or Edited.
                    _hist.SetProblem(id, problem);
                    return;
                }
                GapFork.ApplyManual(sig, stop, now);
            }
            Recompute();
            if (Edited != null) Edited();
        }

        /// <summary>The book the historical list shows: the history archive or the feed's signals.</summary>
        HistoricalBook ActiveHistBook
        {
            // Every lookup and view of the historical list goes through this, so archive rows and
            // feed rows are handled alike.
            get { return _settings.HistSource == HistSource.History ? _archiveBook : _histBook; }
        }

        public HistoryQuery CurrentHistoryQuery()
        {
            DateTime from, to;
            // The range is resolved from the current Eastern time and the close, skipping the days
            // IsClosedDay reports as closed.
            HistoryRanges.Resolve(_settings.HistRange, _clock.NowEt, _clock.CloseEt, IsClosedDay, out from, out to);
            return new HistoryQuery { From = from, To = to };
        }

        /// <summary>Asks the archive for the chosen range. Unless forced, a range already loaded
        /// and still fresh, or being loaded, is not asked again.</summary>
        void RequestArchive(bool force)
        {
            if (_settings.HistSource != HistSource.History) return;
            HistoryQuery query = CurrentHistoryQuery();
            string key = query.Key;
            // Without an archive the state is cleared and a fixed message is shown, with the range
            // still described for the status.
            if (_archive == null)
            {
                _archiveKey = "";
                _archiveOk = false;
                _archiveLoading = false;
                _archiveRange = HistoryRanges.Describe(query.From, query.To);
                _archiveStatus = "History is not available in this window.";
                _archiveBook.Clear();
                return;
            }
            // Without force, the same key is skipped while it is loading or while a successful
            // answer is under five minutes old.
            if (!force && key == _archiveKey)
            {
                if (_archiveLoading || (_archiveOk && DateTime.UtcNow - _archiveAtUtc < ArchiveFresh)) return;
            }
            // The state is reset before the request, and the key is captured for the callback to
            // compare. Clearing the book and the fingerprint makes the list show the loading text.
            _archiveKey = key;
            _archiveRange = HistoryRanges.Describe(query.From, query.To);
            _archiveLoading = true;
            _archiveOk = false;
            _archiveStatus = "";
            _archiveSent = 0;
            _archiveBook.Clear();
            _histShownKey = "";
            _archive.Request(query, delegate(HistoryResult result)
            {
                // An answer to an older question is dropped.
                if (_disposed || key != _archiveKey) return;
                _archiveLoading = false;
                // A failure clears the key, so the next unforced request tries again instead of
                // being skipped.
                if (result.Failed)
                {
                    _archiveOk = false;
                    _archiveStatus = result.Message;
                    _archiveKey = "";
                    _archiveBook.Clear();
                }
                else
                {
                    _archiveOk = true;
                    // A success stamps its time for the freshness check. The book takes the
                    // current size before the signals arrive.
                    _archiveAtUtc = DateTime.UtcNow;
                    _archiveSent = result.RowsSent;
                    _archiveBook.Size = _settings.Size;
                    _archiveBook.Replace(result.Signals);
                }
                // Every answer, success or failure, forces the rows to rebuild and recompute.
                _histShownKey = "";
                Recompute();
            });
        }

        /// <summary>Asks the daily bars for the first day's close and the next open of carried
        /// signals that lack them, once per signal per day.</summary>
        void AskForGapNumbers(DateTime now)
        {
            // Needs the bars source. Looks only at carried signals of up to six days.
            if (_bars == null) return;
            TimeZoneInfo zone = EasternZone();
            foreach (HistoricalSignal s in _histBook.All)
            {
                if (!s.Carried || s.Days > 6) continue;
                // Numbers answered earlier are laid again onto the fresh copies of a rebuilt book.
                KeyValuePair<double?, double?> got;
                if (s.Id != null && _gapNumbers.TryGetValue(s.Id, out got))
                {
                    if (!s.Day1Close.HasValue) s.Day1Close = got.Key;
                    if (!s.NextOpen.HasValue) s.NextOpen = got.Value;
                }
                // A signal that already has both numbers is not asked for them again.
                if (s.Day1Close.HasValue && s.NextOpen.HasValue) continue;
                // HashSet.Add returns false when this signal was already asked today, so each
                // signal is asked once per Eastern date.
                if (!_gapAsked.Add(s.Id + "|" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture))) continue;
                string id = s.Id;
                DateTime entry = s.EntryTime;
                // The callback finds the signal by id in the current book, because the book may
                // have been rebuilt with fresh clones since the request. Answers are also kept in
                // _gapNumbers for later rebuilds.
                _bars.Request(s.Symbol, true, s.Days + 6, delegate(IReadOnlyList<CyleNia.TIProGUI.ChartV2.ChartBar> bars)
                {
                    if (_disposed) return;
                    double? dayOneClose, nextOpen;
                    FocusBarRules.DayOne(bars, entry, zone, out dayOneClose, out nextOpen);
                    HistoricalSignal found = _histBook.Find(id);
                    // An answer with neither number, or for a signal no longer in the book, is
                    // dropped.
                    if (found == null || (!dayOneClose.HasValue && !nextOpen.HasValue)) return;
                    if (dayOneClose.HasValue) found.Day1Close = dayOneClose;
                    if (nextOpen.HasValue) found.NextOpen = nextOpen;
                    _gapNumbers[id] = new KeyValuePair<double?, double?>(found.Day1Close, found.NextOpen);
                    Recompute();
                    if (Edited != null) Edited();
                });
            }
        }

        static TimeZoneInfo EasternZone()
        {
            // When the Windows zone id cannot be found, the machine's local zone is used.
            try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
            catch (Exception) { return TimeZoneInfo.Local; }
        }

        public void ShowStrategy(string name)
        {
            // A null name clears the filter. The text goes into both search boxes, so they agree
            // with the shared filter.
            _filter.Text = name ?? "";
            _shell.SetSearch(_filter.Text);
            _hist.SetSearchText(_filter.Text);
            Recompute();
        }

        public void Select(string id, bool today)
        {
            // Only the selection changes; no activation event is raised.
            if (today) _today.SelectedId = id; else _hist.SelectedId = id;
        }

        // ------------------------------------------------------------------ lock & toast

        public void SetAccess(bool allowed, string message, string linkText)
        {
            // A non-null message marks the page locked. Allowing access hides the lock and shows
            // the premium badge.
            _accessMessage = allowed ? null : message;
            if (allowed) { _shell.HideLocked(); _shell.SetPremiumBadge(true); }
            else { _shell.ShowLocked("Holly AI Signals", message, linkText); _shell.SetPremiumBadge(false); }
        }

        public bool IsLocked { get { return _accessMessage != null; } }

        /// <summary>True when a press was on a control in a row rather than on the row itself.</summary>
        internal static bool IsInsideInput(DependencyObject source)
        {
            // Walks up from the pressed element. A button or text box before any row means the
            // press belongs to a control; reaching the DataGridRow first means it belongs to the
            // row.
            while (source != null)
            {
                if (source is System.Windows.Controls.Primitives.ButtonBase || source is TextBox) return true;
                // Past the row the press has left the row's controls.
                if (source is DataGridRow) return false;
                // Content elements such as a Run in text are not Visuals, so the walk climbs
                // through the logical tree for those.
                source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
            }
            return false;
        }
    }
}
