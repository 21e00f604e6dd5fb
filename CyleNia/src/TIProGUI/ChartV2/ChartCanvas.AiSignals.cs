using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.ChartV2 {
    public sealed partial class ChartCanvas : FrameworkElement, Drawings.IChartContext {
        List<KeyValuePair<AiTrade, AiSignalOutcome>> _aiOutcomes;

        // The key the cached outcomes were built for.
        string _aiOutcomesKey;
        /// <summary>
        /// In the signal-only view a call stays collapsed to its line and entry chip until its chip
        /// is clicked open.
        /// </summary>
        bool _aiSignalOnly;
        // The placement walk — null when chips stay on their candles. Rebuilt at the top
        // of every AI-signals draw.
        ChipPlacement _chipPlacement;
        // Chips actually drawn in the band.
        int _chipDots;
        // Marks into the rebuilt surface: everything from a linked chip's single draw is above
        // _chipLeaderMark, and _chipDotMark is the count before it — the pair
        // ForgetLinkedChipMarks removes.
        int _chipLeaderMark;
        int _chipDotMark;
        bool _aiOnlyView;
        AiTrade _aiFocus;

        // More featured calls than this on screen in the AI-only view is a crowded day:
        // their entry chips are left out and only the lines are drawn.
        public const int CrowdedSignals = 4;

        string _hoverTradeCancel, _tradeTip, _hoverTradeChip;
        const double ChipNearPx = 12;
        double _chipMarginPx, _chipMarginApplied;
        string _moveId;
        double _movePrice;
        double _movePressY;
        double _moveGrab;
        bool _moveStarted;
        bool _moveHeldAtBound;
        ToolTip _tradeToolTip;
        DispatcherTimer _tradeTipTimer;
        string _tradeTipShown;
        string _tradeTipPending;
        public const double TradeTipDelayMs = 350;
        bool _showWatermark, _showPoc, _showVwap, _showTrend, _pocByTime, _pocSession;
        // Level rows drawn for the selected ticker.
        bool _showLevels, _levelBands;
        RsLineSet _levelLines;
        double? _relativeVolume;
        // Pad around each row's horizontal extent, measured in slots.
        double _levelPadSlots;
        // Theme and rows for the left-margin preview; retained so the selector can restore them.
        ChartTheme _marginTheme;
        RsLineSet _marginLines;
        bool _marginRelativeVolume;
        // Extra left gap in DIPs.
        double _marginPx;

        // Projected earnings for the selected ticker, for the pre-announcement tag.
        ChartEarnings _earnings;

        // The bubble's text, laid out once and reused: its head and tail text, the size that
        // fits the tag's height, the pad the layout uses, and whether it wears a second row.
        FormattedText _bubbleHead, _bubbleStrong, _bubbleTail;
        double _bubbleSize, _bubblePad;
        bool _earningsSecondRow;
        const double BubbleSize = 12;          // headline text size in DIPs
        const double BubbleLeastSize = 10;
        // What the tag arrangements report back: whether the row was drawn and where the
        // tag's own content ends.
        bool _earningsRowReported;
        double _earningsRowBottomReported;

        // The one alert a link has drawn for its ticker; null off an alert.
        ChartLinkedAlert _alertMark;
        public double? LinkedAlertX;
        public bool LinkedAlertBeforeBars;

        // The exit plan now in view, any arm in progress, and a hover preview of a level
        // being dragged.
        ChartExitPlan _exitPlan;
        ExitArm _exitArm;
        double? _exitPreview;
        TradeLine _exitHoverLine;

        // The entry linked in from another page: its zone, mark and chip.
        ChartLinkedTrade _linked;
        // The shared visual language for a traded entry — its zone shading, its mark and the
        // chip's opacity.
        public const byte LinkedZoneAlpha = 24;
        public const byte LinkedLineAlpha = 150;
        public const byte LinkedChipAlpha = 175;
        public const double LinkedLineWidth = 1.0;
        public const double LinkedSignalOpacity = 0.8;
        int _runsDrawn;
        string _flagTip;

        // The Time Ignition overlay's settings.
        TiWaveSettings _tiWave;

        // A pinned chip's side; null at rest.
        TiWaveSide? _tiWaveChosen;

        // The answer's version when the overlay data was last computed.
        int _tiWaveVersion;
        TiWaveData _tiWaveData;

        // The horizontal-volume overlay: its settings, arming state and start time.
        VolumeHorizontalSettings _vh;
        VhArm _vhArm;
        double _vhStartTimeT;

        // "Draw start here": the next click becomes the start time and marks it.
        bool _vhPlacingByDrag;
        bool _vhDragStartEdge;
        double _vhDragTimeT;
        Point _vhDownAt;

        const double Min3DPlotWidth = 200;
        const double Min3DPlotHeight = 120;
        public const double PriceAxisWidth = 68;
        public const double TimeAxisHeight = 24;
        const double DefaultSlotWidth = 9;
        const double RightPaddingSlots = 8;
        readonly Drawings.DrawingController _controller;
        SlotAxis _axis;
        Drawings.DrawingStore _store;
        ChartTheme _theme;
        PriceMarker _hoverMarker;
        PriceMarker _dragMarker;
        double _dragMarkerPrice;
        Mode _mode;
        Point _last;
        Point? _pointer;
        TickPacer _ticks;

        bool _compact;
        double _axisPx;

        // The tray's width as the surface drew it last, DIPs.
        double _lastRoom;
        const double LeastAxisWidth = 44;
        const double AxisLeftGap = 8;
        const double AxisRightGap = 7;

        // The compact surface's background, rebuilt only when the chosen color changes.
        Brush _compactBg;
        Color _compactBgOf;

        public const byte CompactBackgroundAlpha = 240;
        double? _fitFirstSlot;
        double? _autoScrolledRight;
        IList<double> _framePrices;
        // Price headroom, in measures of the spread.
        const double OverlayReach = 0.1;

        // The candles' paint, rebuilt only when the style changes.
        CandlePaint _paint;
        double _dragMarkerStart;

        /// <summary>
        /// Calls are matched by side, entry time and entry price through SameCall, not by
        /// reference, so an expanded call stays open when the signal list is replaced with new
        /// objects for the same calls.
        /// </summary>
        public bool AiCallExpanded(AiTrade t) {
            return t != null && _aiExpanded.Any(k =>
                AiSignalMath.SameCall(k.IsLong, k.Time, k.Price, t.IsLong, t.EntryTimeT, t.EntryPrice));
        }
        /// <summary>
        /// Outside the signal-only view every call is verbose; inside it only the expanded ones
        /// are.
        /// </summary>
        bool AiVerboseFor(AiTrade t) {
            return !_aiSignalOnly || AiCallExpanded(t);
        }
        public void ToggleAiCall(AiTrade t) {
            if (t == null) return;

            // A second toggle of the same call removes its key, so a call is never stored twice.
            int hit = _aiExpanded.FindIndex(k =>
                AiSignalMath.SameCall(k.IsLong, k.Time, k.Price, t.IsLong, t.EntryTimeT, t.EntryPrice));
            if (hit >= 0)
                _aiExpanded.RemoveAt(hit);
            else
                _aiExpanded.Add(new AiCallKey {
                    IsLong = t.IsLong, Time = t.EntryTimeT, Price = t.EntryPrice
                });
            RenderAll();
        }

        // In the signal-only view a press on a call's entry chip toggles its details.
        bool PressAiSignal(Point p, int clickCount) {
            if (!_aiSignalOnly) return false;

            foreach (AiSignalHit hit in _aiSignalHits)
                if (!hit.Entry.IsEmpty && hit.Entry.Contains(p)) {
                    // Only a single click toggles; a double click still counts as handled, so the
                    // press goes no further, but it does not flip the call twice.
                    if (clickCount == 1) ToggleAiCall(hit.Trade);
                    return true;
                }
            return false;
        }
        public bool ChipsOffCandles {
            get { return _chipsOffCandles; }
            set {
                if (_chipsOffCandles == value) return;
                _chipsOffCandles = value;
                RenderAll();
            }
        }

        // The leader rows the last draw wrote — each the chip's near edge and its dot.
        public IList<KeyValuePair<Point, Point>> ChipLeaders {
            get { return _chipLeaders; }
        }
        /// <summary>
        /// Taken just before a linked chip draws, so ForgetLinkedChipMarks can cut back exactly
        /// that draw's leaders and dots.
        /// </summary>
        void MarkChipsDrawn() {
            _chipLeaderMark = _chipLeaders.Count;
            _chipDotMark = _chipDots;
        }
        // Cuts the leaders and dot count back to the marks, dropping a linked chip's draw.
        void ForgetLinkedChipMarks() {
            // The range is cut only when leaders were added after the mark; a list already at or
            // under the mark is left as it is.
            if (_chipLeaders.Count > _chipLeaderMark)
                _chipLeaders.RemoveRange(_chipLeaderMark, _chipLeaders.Count - _chipLeaderMark);
            _chipDots = _chipDotMark;
        }
        public int ChipDots {
            get { return _chipDots; }
        }
        public double AiChipMarginPx {
            get {
                // No band is reserved unless chips are off the candles on the full-size surface,
                // with a theme, signals and bars.
                if (!_chipsOffCandles || _compact || _theme == null || _aiSignals.Count == 0
                    || _bars.Count == 0)
                    return 0;

                // Scale is floored at 0.5 here and throughout, so chip sizes never shrink below
                // half.
                double scale = Math.Max(0.5, Scale);
                double w = 0;

                var outcomes = AiOutcomes();
                if (_aiSignalOnly && outcomes.Count > 0)
                    w = AiChipWidth("AI Sell Signal 99", "$9999.99", scale);
                if (outcomes.Any(p => !p.Value.Stopped && AiVerboseFor(p.Key)))
                    w = Math.Max(w, AiChipWidth("Now", "+99.9%", scale));

                // Nothing earned a chip: no band to reserve.
                if (w <= 0) return 0;
                // For example, at scale 1 a 70 DIP chip gives 70 + 6 + 10 = 86 DIPs, rounded up.
                return Math.Ceiling(w
                    + Math.Round(6 * scale)                      // band clear
                    + Math.Round(BubbleLeastSize * scale));
            }
        }
        List<Rect> CandleBoxes() {
            List<Rect> boxes = new List<Rect>();
            double plotWidth = _view.PlotWidth;
            // Half the body plus 1.5 DIPs, so a chip must clear the candle body by a small margin
            // as well.
            double half = BodyWidth / 2 + 1.5;
            bool closes = ChartKinds.FollowsCloses(_candleStyle.Kind);
            for (int i = 0; i < _bars.Count && i < _barSlots.Length; i++) {
                double x = _view.SlotToX(_barSlots[i] + 0.5);
                // Candles wholly off the plot's width are skipped, so placement only weighs
                // visible bars.
                if (x + half < 0 || x - half > plotWidth) continue;
                ChartBar b = _bars[i];
                double top = _view.PriceToY(closes ? b.Close : b.High);
                double bottom = _view.PriceToY(closes ? b.Close : b.Low);
                // The boxes need top above bottom; PriceToY can return them either way round.
                if (bottom < top) { double swap = top; top = bottom; bottom = swap; }
                double pad = closes ? 3 : 1;             // close-following styles get more room vertically
                boxes.Add(new Rect(x - half, top - pad, 2 * half, bottom - top + 2 * pad));
            }
            return boxes;
        }

        // The boxes of the trade flags near the plot.
        List<Rect> FlagBoxes() {
            List<Rect> boxes = new List<Rect>();
            double physical = Scale;
            foreach (TradeFlag f in _flags) {
                double x = _view.SlotToX(f.Slot + 0.5);
                double y = _view.PriceToY(f.Price);
                // A flag counts up to 40 DIPs left or right of the plot and 20 above or below it,
                // each scaled, so chips near the edges still dodge a badge that is partly shown.
                if (x < -40 * physical || x > _view.PlotWidth + 40 * physical
                    || y < -20 * physical || y > _view.PlotHeight + 20 * physical) continue;
                boxes.Add(BadgeBox(x, y, f.IsLive, f.Kind == FlagKind.AiEntry && !f.IsLong));
            }
            return boxes;
        }

        // The box a flag badge covers left of its candle.
        Rect BadgeBox(double cx, double y, bool live, bool shortTag = false) {
            double scale = Math.Max(0.5, Scale);
            double least = Math.Round(BubbleLeastSize * scale);
            double x2 = Math.Round(8 * scale);
            // Narrow slots draw badges as dots on the bar, so the box is dot-sized.
            if (_view.SlotWidth < 6) {
                double rad = Math.Max(3, Math.Round(3.5 * scale)) + 2;
                return new Rect(cx - rad, y - rad, 2 * rad, 2 * rad);
            }

            double right = cx - BodyWidth / 2 - 1;
            double left = right - x2 - least + 1;
            double height = live ? least + 9 : least + 2;
            // This value is the box's left x, not a width: the badge extends one height further
            // left of its left edge.
            double width = left - height;
            if (shortTag) {
                double wide = Math.Round(_theme.Format("SS", AiInk, true, Dpi, BubbleLeastSize).Width + 8 * Scale);
                // A short-side AI badge is kept left of where an "SS" tag of the smallest bubble
                // size would sit.
                width = Math.Min(width, left - least - 2 - wide - 1);
            }
            // The box spans one height above and one below the flag's price.
            return new Rect(width, y - height, right - width + 1, 2 * height);
        }

        public IList<AiTrade> AiSignals {
            get { return _aiSignals; }
            set {
                // A null list is stored as an empty array, so later Count checks never meet null.
                _aiSignals = value ?? new AiTrade[0];
                // Clearing the cached outcomes forces the next AiOutcomes call to rebuild even
                // when the bars are unchanged; the bar key alone would not notice a new signal
                // list.
                _aiOutcomes = null;
            }
        }

        // A view switch full-renders.
        public bool AiSignalOnly {
            get { return _aiSignalOnly; }
            set {
                if (_aiSignalOnly == value) return;
                _aiSignalOnly = value;
                RenderAll();
            }
        }
        public bool AiOnlyView {
            get { return _aiOnlyView; }
            set {
                if (_aiOnlyView == value) return;
                _aiOnlyView = value;
                if (value) CancelVolumeRange();
                RenderAll();
            }
        }
        // The call a signal card picked; null where no call has been inspected.
        // Full-renders like the other view toggles.
        public AiTrade AiFocus {
            get { return _aiFocus; }
            set {
                if (ReferenceEquals(_aiFocus, value)) return;
                _aiFocus = value;
                RenderAll();
            }
        }

        // A rect the call chips must not paint over. Empty unsets it.
        public Rect OverlayReserve {
            get { return _overlayReserve; }
            set {
                if (_overlayReserve == value) return;
                _overlayReserve = value;
                // Only a chart with signals repaints, since without them nothing reads the
                // reserve.
                if (_aiSignals.Count > 0) RenderAll();
            }
        }
        // The top-left legend's footprint; empty without a symbol.
        public Rect LegendBox {
            get {
                // Without a symbol there is no legend to dodge.
                if (_symbol.Length == 0) return Rect.Empty;

                double scale = Math.Max(0.5, Scale);
                return new Rect(0, 0,
                    LegendLayout(null, -1, Dpi) + Math.Round(40 * scale),
                    Math.Round(8 + 20 * scale));
            }
        }
        public Size PlotSize { get { return new Size(_view.PlotWidth, _view.PlotHeight); } }
        public IList<AiSignalHit> AiSignalHits { get { return _aiSignalHits; } }
        List<KeyValuePair<AiTrade, AiSignalOutcome>> AiOutcomes() {
            int n = _bars.Count;
            // The key carries the bar count, the first and last times, and the last
            // candle's high, low and close.
            string key = n == 0 ? "" : String.Join("|",
                new object[] { n,
                    _bars[0].TimeT,
                    _bars[n - 1].TimeT,
                    _bars[n - 1].High.ToString("R", CultureInfo.InvariantCulture),
                    _bars[n - 1].Low.ToString("R", CultureInfo.InvariantCulture),
                    _bars[n - 1].Close.ToString("R", CultureInfo.InvariantCulture) });
            // The cache is reused only while the key matches, so a change inside any bar but the
            // last, or to the last bar's open, keeps the old outcomes until one of the keyed
            // fields moves.
            if (_aiOutcomes != null && key == _aiOutcomesKey) return _aiOutcomes;

            // The key is stored before the rebuild, and the list is replaced rather than cleared,
            // so a caller still holding the previous list keeps its old contents.
            _aiOutcomesKey = key;
            _aiOutcomes = new List<KeyValuePair<AiTrade, AiSignalOutcome>>();
            foreach (AiTrade t in _aiSignals) {
                // Calls with a zero or negative entry price or time, and null entries, never get
                // an outcome and so never draw, count toward crowding or take a number.
                if (t == null || t.EntryPrice <= 0 || t.EntryTimeT <= 0) continue;
                // Inside the axis hours — or, on a daily chart, on any bar.
                if (!_axis.IsDaily && !_axis.IsInsideHours(t.EntryTimeT)) continue;

                AiSignalOutcome o = AiSignalMath.Compute(t.IsLong, t.EntryTimeT, t.EntryPrice, _bars);
                if (o != null) _aiOutcomes.Add(new KeyValuePair<AiTrade, AiSignalOutcome>(t, o));
            }
            return _aiOutcomes;
        }
        void DrawAiSignals(DrawingContext dc) {
            _aiSignalHits.Clear();
            _aiPlaced.Clear();
            _chipLeaders.Clear();
            _chipDots = 0;

            // Every overlay already on the chart that the chips must stay clear of.
            _aiReserved.Clear();
            // Empty rects are left out because an empty Rect would make later overlap tests
            // meaningless.
            foreach (Rect r in new[] { LegendBox, _changePlanBox, EarningsTagBox,
                EarningsBubbleBox, LastCandleBox, OverlayReserve })
                if (!r.IsEmpty) _aiReserved.Add(r);
            // The reserved overlays seed the placed list, so the first chip already dodges them.
            _aiPlaced.AddRange(_aiReserved);         // chips dodge the overlays above them

            // No placement (off-candle off, no bars, no slots, or no signal and no link)
            // means the plain edge march.
            _chipPlacement =
                _chipsOffCandles && _bars.Count > 0 && _barSlots.Length >= _bars.Count
                && (_aiSignals.Count > 0 || _linked != null)
                    ? new ChipPlacement(new Size(_view.PlotWidth, _view.PlotHeight),
                        CandleBoxes(),
                        _aiReserved.Concat(FlagBoxes()))
                    : null;

            // Placement is set up before this return so a linked chip drawn later in the same pass
            // still finds it.
            if (_aiSignals.Count == 0 || _bars.Count == 0 || _barSlots.Length < _bars.Count)
                return;

            double scale = Math.Max(0.5, Scale);
            double plotWidth = _view.PlotWidth;
            double half = Math.Max(1, _view.SlotWidth / 2);
            double gap = Math.Round(6 * scale);
            double h = Math.Round(18 * scale);

            List<KeyValuePair<AiSignalHit, Point>> runs = new List<KeyValuePair<AiSignalHit, Point>>();

            List<KeyValuePair<AiTrade, AiSignalOutcome>> outcomes = AiOutcomes();
            var featured = outcomes.Select(p => p.Value).ToList();
            bool[] full = AiSignalMath.Featured(featured,
                outcomes.FindIndex(p => ReferenceEquals(p.Key, _aiFocus)));

            // Each call's number in entry-time order, the linked call included.
            int[] numbers = AiCallNumbers(outcomes, out int linkedNumber);

            // Crowded: in the AI-only view, more featured calls with their entry on screen
            // than CrowdedSignals.
            bool crowded = _aiOnlyView && outcomes.Where((p, i) => full[i])
                .Count(p => {
                    // Only featured calls whose entry bar is within the plot count toward
                    // crowding.
                    double ev = BarX(p.Value.EntryIndex);
                    return ev >= 0 && ev <= plotWidth;
                }) > CrowdedSignals;

            for (int q = 0; q < outcomes.Count; q++) {
                AiTrade trade = outcomes[q].Key;
                AiSignalOutcome o = outcomes[q].Value;
                var hit = new AiSignalHit { Trade = trade, Outcome = o };
                _aiSignalHits.Add(hit);

                Color signal = o.IsLong ? EntryColor : StopColor;
                double fromX = BarX(o.EntryIndex);
                double entryY = Crisp(_view.PriceToY(o.Entry));
                // A stopped call's line ends at the stop bar; an open one ends at the latest bar.
                int live = o.Stopped ? o.StopIndex : o.NowIndex;
                double toX = BarX(live) + half;
                // A call ending more than 200 DIPs left of the plot, or starting more than 40 DIPs
                // right of it, is skipped, though its hit is already recorded.
                if (Math.Max(fromX, toX) < -200 * scale || fromX > plotWidth + 40 * scale) continue;

                if (!full[q]) {
                    DrawFaintAiSignal(dc, o, fromX + half, entryY, Math.Max(fromX + half, toX), scale);
                    continue;
                }

                // The hint text only appears in the signal-only view, where a click toggles the
                // call.
                string tip = SignalTip(trade, o, !_aiSignalOnly ? null
                    : AiCallExpanded(trade)
                        // Already open: this click closes it, so the hint says what the press will do.
                        ? "Click the signal to show only the signal and its line"
                        : "Click the signal to show its stop, gain and savings on the chart");
                // A collapsed call draws only its line and entry chip.
                if (!AiVerboseFor(trade)) {
                    DrawAiSignalOnly(dc, hit, o, numbers[q], fromX, entryY, scale, half,
                                     gap, h, crowded, tip);
                    continue;
                }

                dc.DrawLine(AiDotted(signal, 1.5),
                    new Point(fromX + half, entryY), new Point(Math.Max(fromX + half, toX), entryY));
                if (!crowded) {
                    hit.Entry = DrawAiChip(dc, signal, AiSignalMath.Label(o.IsLong, numbers[q]),
                        AiOnlyView ? null : "$" + o.Entry.ToString("0.00##", CultureInfo.InvariantCulture),
                        null,
                        fromX + half + gap, o.IsLong ? entryY - h - 2 : entryY + 2, tip, true,
                        anchorY: entryY, anchorX: fromX,
                        role: ChipRole.EntryTag, above: o.IsLong,
                        lineEndX: Math.Max(fromX + half, toX),
                        marginLeft: double.NaN, signalBox: BadgeBox(fromX, entryY, trade.IsOpen, !o.IsLong));
                }

                if (o.Stopped) {
                    // The call hit its stop: the loss line and, when shown, what the best
                    // exit would have saved, drawn from the stop.
                    double stopY = Crisp(_view.PriceToY(o.Stop));
                    double toStop = BarX(o.StopIndex);
                    dc.DrawLine(AiDotted(StopColor, 1), new Point(fromX + half, stopY), new Point(toStop, stopY));
                    dc.DrawEllipse(new SolidColorBrush(StopColor), null, new Point(toStop, stopY), 3 * scale, 3 * scale);
                    if (o.ShowsSaved) {
                        double savedX = BarX(o.WorstIndex);
                        double savedY = _view.PriceToY(o.Worst);
                        dc.DrawLine(AiDotted(TargetColor, 1), new Point(toStop, stopY), new Point(savedX, savedY));
                        dc.DrawEllipse(new SolidColorBrush(TargetColor), null, new Point(savedX, savedY)
                            , 3 * scale, 3 * scale);
                        // The saved percent is shown without a leading plus sign, since it is an
                        // amount saved rather than a gain.
                        string saved = AiSignalMath.Signed(o.SavedPercent).TrimStart('+');
                        double chipW = AiChipWidth("Saved", saved, scale);
                        // The chip's own edge clears the dot.
                        hit.Saved = DrawAiChip(dc, TargetColor, "Saved", saved, AiGainInk,
                                               savedX - chipW / 2, o.IsLong ? savedY + gap : savedY - gap - h, tip,
                                               true, anchorY: savedY, anchorX: savedX, role: ChipRole.Point,
                                               above: !o.IsLong, lineEndX: double.NaN, marginLeft: double.NaN);
                    }

                    // In the AI-only view the stop chip is dropped when a saved chip is already
                    // drawn.
                    if (!AiOnlyView || !o.ShowsSaved)
                        hit.Stop = DrawAiChip(dc, StopColor, "Stop", AiSignalMath.Signed(-3), AiLossInk,
                            toStop + gap, o.IsLong ? stopY + 2 : stopY - h - 2, tip, true,
                            anchorY: stopY, anchorX: toStop, role: ChipRole.Point, above: !o.IsLong,
                            lineEndX: double.NaN, marginLeft: double.NaN);
                } else {
                    // The best price reached after the entry, marked at the bar it printed on.
                    if (o.PeakIndex >= 0 && o.MaxGainPercent >= 0.05) {
                        double peakX = BarX(o.PeakIndex);
                        double peakY = _view.PriceToY(o.Peak);
                        if (!AiOnlyView) dc.DrawLine(AiDotted(TargetColor, 1),
                                         new Point(peakX - 3 * gap, peakY), new Point(peakX + 3 * gap, peakY));
                        dc.DrawEllipse(new SolidColorBrush(TargetColor), null, new Point(peakX, peakY),
                            3 * scale, 3 * scale);
                        string gain = AiSignalMath.Signed(o.MaxGainPercent);
                        // The chip's own edge clears the dot.
                        hit.Max = DrawAiChip(dc, TargetColor, "Max", gain, AiGainInk,
                            peakX - AiChipWidth("Max", gain, scale) / 2, o.IsLong ? peakY - gap - h : peakY + gap, tip, true,
                            anchorY: peakY, anchorX: peakX, role: ChipRole.Point, above: o.IsLong,
                            lineEndX: double.NaN, marginLeft: double.NaN);
                    }

                    // Open calls are collected here so their "Now" chips can be laid out together
                    // after every other chip.
                    runs.Add(new KeyValuePair<AiSignalHit, Point>(hit, new Point(toX, _view.PriceToY(o.Now))));
                }
            }

            // The open runs' "Now" chips, laid top to bottom so each clears the one above.
            List<KeyValuePair<AiSignalHit, Point>> newestFirst = runs
                .OrderBy(c => c.Value.Y).ToList();

            double settlingMaxY = double.NegativeInfinity;
            foreach (KeyValuePair<AiSignalHit, Point> chip in newestFirst) {
                AiSignalOutcome o = chip.Key.Outcome;
                string pct = AiSignalMath.Signed(o.NowPercent);
                // Each chip starts at least 2 DIPs below the previous one's bottom, so their
                // stacked chips do not overlap.
                double ny = Math.Max(settlingMaxY + 2, chip.Value.Y - h / 2);
                Rect rect = DrawAiChip(dc, o.NowPercent > 0 ? TargetColor : StopColor,
                    "Now", pct, o.NowPercent > 0 ? AiGainInk : AiLossInk,
                    Math.Min(chip.Value.X + gap, plotWidth - AiChipWidth("Now", pct, scale) - 2), ny,
                    SignalTip(chip.Key.Trade, o, null), true,
                    anchorY: chip.Value.Y, anchorX: chip.Value.X,
                    role: ChipRole.Newest, above: true,
                    lineEndX: double.NaN, marginLeft: chip.Value.X + gap);
                chip.Key.Now = rect;
                // An empty rect means the chip was not drawn, and then it does not push the next
                // one down.
                if (!rect.IsEmpty) settlingMaxY = rect.Bottom;
            }
        }

        // A collapsed call: its entry line to the last bar and, unless crowded, its entry chip there.
        void DrawAiSignalOnly(DrawingContext dc, AiSignalHit hit, AiSignalOutcome o, int number,
                              double entryX, double entryY, double s, double half, double gap, double h,
                              bool crowded, string tip) {
            Color signal = o.IsLong ? EntryColor : StopColor;
            // A collapsed call's line runs to the last bar, not to its stop or outcome end.
            double toX = Math.Max(entryX + half, BarX(_bars.Count - 1) + half);
            dc.DrawLine(AiDotted(signal, 1.5), new Point(entryX + half, entryY), new Point(toX, entryY));
            if (crowded) return;            // the line alone marks the call

            hit.Entry = DrawAiChip(dc, signal, AiSignalMath.Label(o.IsLong, number),
                AiOnlyView ? null : "$" + o.Entry.ToString("0.00##", CultureInfo.InvariantCulture),
                null,
                toX + gap, entryY - h / 2, tip, true,
                anchorY: entryY, anchorX: toX,
                role: ChipRole.Newest, above: true,
                lineEndX: double.NaN, marginLeft: toX + gap);
        }
        // Call numbers in entry-time order — the linked call counts as one when it is not
        // already among the outcomes; its number comes back in linkedNumber, else -1.
        int[] AiCallNumbers(List<KeyValuePair<AiTrade, AiSignalOutcome>> outcomes, out int linkedNumber) {
            List<double> times = outcomes.Select(p => p.Key.EntryTimeT).ToList();
            // The linked call is counted only when it is drawable and no outcome is the same call,
            // so it never takes two numbers.
            bool linkedExtra = LinkedDrawable && !outcomes.Any(p =>
                AiSignalMath.SameCall(p.Key.IsLong, p.Key.EntryTimeT, p.Key.EntryPrice,
                    _linked.IsLong, _linked.EntryTimeT, _linked.EntryPrice));
            if (linkedExtra) times.Add(_linked.EntryTimeT);

            int[] numbers = AiSignalMath.Numbers(times);
            // When added, the linked time is last in the list, so its number is the last entry.
            linkedNumber = linkedExtra ? numbers[numbers.Length - 1] : -1;
            return numbers;
        }
        // The linked call's entry chip, drawn faded; empty when it has no number.
        Rect DrawLinkedSignalChip(DrawingContext dc, double x0, double entryY, string tip) {
            int linkedNumber;
            AiCallNumbers(AiOutcomes(), out linkedNumber);
            if (linkedNumber < 0) return Rect.Empty;

            double scale = Math.Max(0.5, Scale);
            double h = Math.Round(18 * scale);
            double gap = Math.Round(6 * scale);
            // Every PushOpacity is matched by a Pop before return, or later drawing would stay
            // faded.
            dc.PushOpacity(LinkedSignalOpacity);

            Rect rect = DrawAiChip(dc, _linked.IsLong ? EntryColor : StopColor,
                AiSignalMath.Label(_linked.IsLong, linkedNumber),
                "$" + _linked.EntryPrice.ToString("0.00##", CultureInfo.InvariantCulture), null,
                x0 + gap, _linked.IsLong ? entryY - h - 2 : entryY + 2, tip, false,
                anchorY: entryY, anchorX: x0,
                role: ChipRole.EntryTag, above: _linked.IsLong,
                lineEndX: double.NaN, marginLeft: double.NaN,
                signalBox: new Rect(x0 - 5.5, entryY - 5.5, 11, 11));               // the entry mark

            dc.Pop();
            return rect;
        }

        // A call that is not featured: a faint line and a small dot at its end, no chips.
        void DrawFaintAiSignal(DrawingContext dc, AiSignalOutcome o,
                               double fromX, double entryY, double toX, double scale) {
            dc.PushOpacity(0.35);
            dc.DrawLine(AiDotted(o.IsLong ? EntryColor : StopColor, 1), new Point(fromX, entryY), new Point(toX, entryY));

            Color faded = o.Stopped || o.NowPercent <= 0 ? StopColor : TargetColor;
            dc.DrawEllipse(new SolidColorBrush(faded), null, new Point(toX, o.Stopped ? _view.PriceToY(o.Stop) : _view.PriceToY(o.Now)), 2.5 * scale, 2.5 * scale);
            dc.Pop();
        }

        // The center of a bar's slot, the index clamped to the bars drawn.
        double BarX(int index) {
            // An index out of range, including -1, clamps to the first or last slot rather than
            // throwing.
            return _view.SlotToX(_barSlots[Math.Max(0, Math.Min(_barSlots.Length - 1, index))] + 0.5);
        }

        static Pen AiDotted(Color color, double width) {
            var pen = new Pen(new SolidColorBrush(color), width) {
                DashStyle = new DashStyle(new double[] { 1.5, 2.5 }, 0),
                DashCap = PenLineCap.Round
            };
            // The pen is frozen, so WPF need not watch it for changes.
            pen.Freeze();
            return pen;
        }
    }
}
