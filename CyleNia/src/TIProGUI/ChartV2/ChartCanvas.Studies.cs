using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.ChartV2.Drawings;

namespace CyleNia.TIProGUI.ChartV2 {
    public sealed partial class ChartCanvas : FrameworkElement, IChartContext {
        private void DrawTradeLineTags(DrawingContext dc, double dpi) {
        if (_tradeLines.Count == 0) return;
        double step = AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh, _view.PlotHeight, PriceTickPixels);
        // At least two decimals, and more when the axis step needs them, so the tags match the
        // axis labels.
        int decimals = Math.Max(2, AxisTicks.DecimalsFor(step));
        foreach (TradeLine ln in _tradeLines) {
            double price = PriceOf(ln);
            double y = _view.PriceToY(price);
            if (ln.Inactive || y < 0 || y > _view.PlotHeight) continue;
    	    // Inactive lines and prices outside the plot get no tag.
    	    DrawAxisTag(dc, y, AxisTicks.FormatPrice(price, decimals), new SolidColorBrush(ColorOf(ln)), dpi);

    	}
        foreach (MoveGhost gh in _moveGhosts) {
            double y = _view.PriceToY(gh.To);
            if (y < 0 || y > _view.PlotHeight) continue;
            DrawAxisTag(dc, y, AxisTicks.FormatPrice(gh.To, decimals), new SolidColorBrush(ColorOf(gh.Kind)), dpi);

        }
    }

    // The chip (or its closing X) under a screen point, chips tested last-drawn first so the one on top wins where they overlap.
    private TradeChipHit TradeChipAt(Point p) {
        for (int i = _tradeChips.Count - 1; i >= 0; i--)
            if (_tradeChips[i].Chip.Contains(p)) return _tradeChips[i];
        return null;
    }

    // A single click on a chip: the account choice on an inactive line, otherwise its closing X flattens or cancels the line.
    public bool PressTradeChip(Point p, int clickCount) {
        TradeChipHit h = TradeChipAt(p);
        if (h == null) return false;
        // A double click is still consumed here but fires nothing.
        if (clickCount == 1)
            if (h.Line.Inactive) TradeAccountChosen?.Invoke(h.Line);
            else if (h.Line.Flattenable && h.Cancel.Contains(p)) TradeLineFlattenRequested?.Invoke(h.Line);
            else if (h.Line.Cancelable && h.Cancel.Contains(p)) TradeLineCancelRequested?.Invoke(h.Line);
        return true;
    }

    // The tooltip to show at a point — over a chip, or near a shown trade line's price.
    public string TradeTipAt(Point p) => TradeTipAt(p, out _);

    // Also reports the id of the line whose closing X is under the point.
    private string TradeTipAt(Point p, out string cancel) {
        TradeChipHit h = TradeChipAt(p);
        cancel = h != null && (h.Line.Cancelable || h.Line.Flattenable) && h.Cancel.Contains(p) ? h.Line.Id : null;
        // Over the closing X of a line that can be flattened, the flatten hint replaces the
        // ordinary tooltip.
        if (h != null) return cancel != null && h.Line.Flattenable ? h.Line.FlattenTip : h.Line.Tooltip;
        TradeLine line = _tradeLines.Where(l => TradeLineShown(l) && !l.Inactive)
            .FirstOrDefault(l => Math.Abs(_view.PriceToY(PriceOf(l)) - p.Y) <= 3);
        return line != null ? line.Tooltip : null;
    }

    // The line whose chip is under or nearest a point, within a pick range of 12px times the chart's scale.
    public string ChipNearId(Point p) {
        TradeChipHit direct = TradeChipAt(p);
        if (direct != null) return direct.Line.Id;
        // The scale is floored at 0.5, so the reach never falls below 6px.
        double reach = 12 * Math.Max(0.5, Scale);
        double best = double.MaxValue;
        string id = null;
        foreach (TradeChipHit h in _tradeChips) {
            // The distance from the point to the chip's rectangle on each axis, zero when the
            // point lies inside that span.
            double dx = Math.Max(Math.Max(h.Chip.Left - p.X, p.X - h.Chip.Right), 0);
            double dy = Math.Max(Math.Max(h.Chip.Top - p.Y, p.Y - h.Chip.Bottom), 0);
            double d = Math.Sqrt(dx * dx + dy * dy);
            if (d <= reach && d < best) { best = d; id = h.Line.Id; }
        }
        return id;
    }

    // The pointer has left: drop the trade tooltip and the hover state.
    private void ClearTradeHover() {
        // The tooltip text is cleared before the hover check, so it closes even when no chip was
        // lit.
        if (_tradeTip != null) { _tradeTip = null; ApplyToolTip(); }
        if (_hoverTradeChip == null && _hoverTradeCancel == null) return;
        _hoverTradeChip = null;
        _hoverTradeCancel = null;
        // Redraws only when there was hover state to clear.
        RenderDrawings();                    // the X it had drawn would otherwise stay lit
    }

    // The text of the trade tooltip while it is open, else null.
    public string TradeToolTipOpen => _tradeToolTip != null && _tradeToolTip.IsOpen ? _tradeTipShown : null;
    public void HoverTradeAt(Point p) => UpdateTradeHover(p);

    // Shows the trade tooltip once the pointer has paused on the same text; the flag's own tip takes precedence.
    private void SyncTradeToolTip() {
        // Null while over the flag, so the trade tip closes there.
        string shown = _flagTip != null ? null : _tradeTip;     // the flag's own text wins; a control tip over it is noise
        if (shown == null) { CloseTradeToolTip(); return; }
        // If the same text is already showing, restarting the delay would make the tip flicker.
        if (shown == _tradeTipShown && _tradeToolTip != null && _tradeToolTip.IsOpen) return;   // already up — leave it be
        if (shown == _tradeTipPending) return;      // the pause timer is already running for this text
        CloseTradeToolTip();                        // something new: drop the old tip and start the delay
        _tradeTipPending = shown;
        if (_tradeTipTimer == null) {
            _tradeTipTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(TradeTipDelayMs) };
            _tradeTipTimer.Tick += (s, e) => { _tradeTipTimer.Stop(); OpenTradeToolTip(); };
        }
        // Stop then Start restarts the interval, so the delay counts from the latest change of
        // text.
        _tradeTipTimer.Stop(); _tradeTipTimer.Start();
    }
    private void OpenTradeToolTip() {
        // Read again after the delay, since the state may have changed.
        string shown = _flagTip != null ? null : _tradeTip;     // re-read: the pointer may have moved over the flag while we waited
        _tradeTipPending = null;
        // Nothing opens on a hidden chart.
        if (shown == null || !IsVisible) return;                // moved off meantime — nothing to show
        if (_tradeToolTip == null) {
            _tradeToolTip = new ToolTip { Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse, IsHitTestVisible = false };
            // The handler is attached only once, when the tooltip is first created.
            Unloaded += (s, e) => CloseTradeToolTip();      // close it when the chart unloads
        }
        // Double spaces in the tip become line breaks, and the text wraps at a fixed width.
        _tradeToolTip.PlacementTarget = this;
        // Two spaces become a newline; the text wraps at 340px.
        _tradeToolTip.Content = new TextBlock { Text = shown.Replace("  ", "\n"), TextWrapping = System.Windows.TextWrapping.Wrap, MaxWidth = 340 };
        _tradeToolTip.IsOpen = true;
        _tradeTipShown = shown;
    }
    private void CloseTradeToolTip() {
        if (_tradeTipTimer != null) _tradeTipTimer.Stop();
        _tradeTipPending = null;
        _tradeTipShown = null;
        if (_tradeToolTip == null || !_tradeToolTip.IsOpen) return;
        // Closing resets pending and shown text even when no tip was open.
        _tradeToolTip.IsOpen = false;
    }
    // Updates the hover state and the tooltip for a screen point.
    private void UpdateTradeHover(Point p) {
        UpdateExitHover(p);
        string cancel;
        string tip = TradeTipAt(p, out cancel);
        string ex = ExitButtonTip(p);
        if (ex != null) tip = ex;             // the exit ticket's own hint, over a chip or a trade line alike, decided in one place
        string chip = ChipNearId(p);
        // Worked out before the fields are overwritten, so a redraw happens only when the lit X or
        // the paired chip really changed.
        bool pulses = cancel != _hoverTradeCancel || chip != _hoverTradeChip;
        _hoverTradeCancel = cancel;
        _hoverTradeChip = chip;
        if (tip != _tradeTip) { _tradeTip = tip; ApplyToolTip(); }
        if (pulses) RenderDrawings();         // the X and the pairing pulse only show while the pointer is in the right place
    }
    // ---- Watermark ----
        public bool ShowWatermark {
        get => _showWatermark;
        set { if (_showWatermark == value) return; _showWatermark = value; RenderAll(); }
    }
        /// <summary>
        /// Empty without a symbol; the timeframe is appended only when one is set.
        /// </summary>
        public string WatermarkText => _symbol.Length > 0 ? _symbol + (_timeframeLabel.Length > 0 ? " , " + _timeframeLabel : "") : "";
    // The symbol-and-timeframe mark behind the bars when "Show watermark" is on — pale text in the theme's colour, a fraction of the plot height, centred.
    private void DrawWatermark(DrawingContext dc, double w, double h, double dpi) {
        FormattedText label = WatermarkLabel(w, h, dpi);
        // The label is kept below ChangeBand even on a short plot, so it never sits under the
        // change band at the top.
        if (label != null) dc.DrawText(label, new Point((w - label.Width) / 2, Math.Max(ChangeBand, (h - label.Height) / 2)));
    }
    public FormattedText WatermarkLabel(double w, double h, double dpi) {
        // Returns null when the mark is switched off, the chart is compact, there is no symbol, or
        // the plot is too small for it.
        if (!_showWatermark || _compact || _theme == null || _symbol.Length == 0 || w < Min3DPlotHeight || h < 80) return null;
        string text = WatermarkText;
        Color c = ChartTheme.ColorOf(_theme.Text);
        Brush brush = new SolidColorBrush(Color.FromArgb((byte)(_theme.IsLight ? 30 : 34), c.R, c.G, c.B));
        // The size is 34% of the plot height, clamped to 14..220, and divided by the theme's font
        // scale (at least 0.5) so that scaling does not enlarge it again.
        double size = Math.Max(14, Math.Min(h * 0.34, 220)); FormattedText ft = _theme.FormatAppBold(text, brush, dpi, size / Math.Max(.5, _theme.FontScale));
        // Too wide text is shrunk in proportion to fit 60% of the width; for example, 800px wide
        // text on a 1000px plot is scaled by 0.75.
        if (ft.Width > w * 0.6) { size *= (w * 0.6) / ft.Width; ft = _theme.FormatAppBold(text, brush, dpi, size / Math.Max(.5, _theme.FontScale)); }
        return ft;
    }
    public bool ShowPoc { get => _showPoc; set { if (_showPoc != value) { _showPoc = value; RenderAll(); } } }
        public bool ShowVwap { get => _showVwap; set { if (_showVwap != value) { _showVwap = value; RenderAll(); } } }
        public bool ShowTrend { get => _showTrend; set { if (_showTrend != value) { _showTrend = value; RenderAll(); } } }
        public bool PocByTime { get => _pocByTime; set { if (_pocByTime != value) { _pocByTime = value; RenderAll(); } } }
        public bool PocSession { get => _pocSession; set { if (_pocSession != value) { _pocSession = value; RenderAll(); } } }

    public ValueAreaResult? ValueAreaShown { get; private set; }
        public double? VwapShown { get; private set; }
        public TrendResult? TrendShown { get; private set; }

    /// <summary>
    /// Studies are skipped on compact or AI-only views, with no bars, or with all three off.
    /// </summary>
    private bool StudiesDrawable => !_compact && !_aiOnlyView && _bars.Count > 0 && (_showPoc || _showVwap || _showTrend);

    // The bars the value area covers: with PocSession on an intraday frame, the newest bar's day; otherwise the visible bars. Slots count wall-clock
    // time, so the day's first bar is found by its day ordinal rather than measured back from the last bar.
    private bool ValueAreaRange(int firstShown, int lastShown, out int first, out int last) {
        first = firstShown; last = lastShown;
        // Only when every bar has a slot; otherwise the visible range is kept, since the scan
        // below indexes _barSlots by bar index.
        if (_pocSession && !_axis.IsDaily && _barSlots.Length >= _bars.Count) {
            int n = _bars.Count, day = _axis.DayOrdinalOf(_barSlots[n - 1]), start = n - 1;
            while (start > 0 && _axis.DayOrdinalOf(_barSlots[start - 1]) == day) start--;
            first = start; last = n - 1;
        }
        // False when the range is empty.
        return last >= first;
    }

    // Everything behind the bars and lines: the value area's band of tint.
    private void DrawStudiesUnder(DrawingContext dc, double dpi) {
        // Cleared first, so DrawStudiesOver never draws a point of control left over from a
        // previous frame.
        ValueAreaShown = null;
        if (!StudiesDrawable || !_showPoc) return;
        VisibleRange(out int a, out int b);
        if (b < a || !ValueAreaRange(a, b, out int first, out int last)) return;
        ValueAreaResult? area = ChartStudies.ValueArea(_bars, first, last, _pocByTime);
        if (area == null) return;
        ValueAreaShown = area;
        double width = _view.PlotWidth, height = _view.PlotHeight;
        double yHigh = _view.PriceToY(area.Value.High), yLow = _view.PriceToY(area.Value.Low);
        // The band is skipped when it lies wholly above or below the plot; partial bands are
        // clipped to the plot edges.
        if (yLow < 0 || yHigh > height) return;
        Color ink = ChartTheme.ColorOf(_theme.Text);
        double top = Math.Max(0, yHigh), bottom = Math.Min(height, yLow);
        dc.DrawRectangle(ChartTheme.Frozen(Color.FromArgb(28, ink.R, ink.G, ink.B)), null, new Rect(0, top, width, Math.Max(1, bottom - top)));
        Pen pen = new Pen(ChartTheme.Frozen(Color.FromArgb(77, ink.R, ink.G, ink.B)), 1);
        pen.Freeze();
        // An edge line is drawn only where the area's own edge is inside the plot, not where it
        // was clipped; the half pixel keeps a 1px line crisp.
        if (yHigh >= 0) dc.DrawLine(pen, new Point(0, Math.Round(top) + .5), new Point(width, Math.Round(top) + .5));
        if (yLow <= height) dc.DrawLine(pen, new Point(0, Math.Round(bottom) + .5), new Point(width, Math.Round(bottom) + .5));
        FormattedText label = _theme.Format("VALUE AREA · " + (_pocSession && !_axis.IsDaily ? "SESSION · " : "") + (_pocByTime ? "TIME" : "VOLUME"), ChartTheme.Frozen(Color.FromArgb(120, ink.R, ink.G, ink.B)), false, dpi, 9);
        // The caption is drawn only when the band is tall enough to hold it.
        if (bottom - top > label.Height + 4) dc.DrawText(label, new Point(6, top + 2));
    }

    // Everything over them: the trend line, the anchored VWAP, and the point of control's line and its badge.
    private void DrawStudiesOver(DrawingContext dc, double dpi) {
        PocBadge = Rect.Empty;
        VwapShown = null;
        TrendShown = null;
        if (!StudiesDrawable) return;
        VisibleRange(out int first, out int last);
        if (last < first) return;
        double width = _view.PlotWidth, height = _view.PlotHeight;

        if (_showTrend) {
            TrendResult? trend = ChartStudies.Trend(_bars, _barSlots, first, last);
            if (trend != null) {
                TrendShown = trend;
                // Slots rather than indexes, so the line follows wall-clock spacing; the half slot
                // centres it on each bar.
                double xa = _barSlots[first], xb = _barSlots[last];
                Pen pen = new Pen(ChartTheme.Frozen(Color.FromArgb(_theme.IsLight ? (byte)204 : (byte)150, 0xDA, 0xA5, 0x20)), 1.5) { DashStyle = DashStyles.Dash };
                pen.Freeze();
                dc.DrawLine(pen, new Point(_view.SlotToX(xa + .5), _view.PriceToY(trend.Value.At(xa))), new Point(_view.SlotToX(xb + .5), _view.PriceToY(trend.Value.At(xb))));
            }
        }

        if (_showVwap) {
            double[] vwap = ChartStudies.AnchoredVwap(_bars, first);
            Pen pen = new Pen(ChartTheme.Frozen(Color.FromArgb(220, 0xE8, 0xA8, 0x38)), 1.5) { LineJoin = PenLineJoin.Round };
            pen.Freeze();
            StreamGeometry geometry = new StreamGeometry();
            bool any = false;
            using (StreamGeometryContext g = geometry.Open()) {
                bool drawing = false;
                for (int i = first; i <= last; i++) {
                    // A NaN breaks the line, so the next valid point starts a new figure rather
                    // than joining across the gap.
                    if (double.IsNaN(vwap[i])) { drawing = false; continue; }
                    Point pt = new Point(_view.SlotToX(_barSlots[i] + .5), _view.PriceToY(vwap[i]));
                    if (!drawing) { g.BeginFigure(pt, false, false); drawing = true; } else g.LineTo(pt, true, false);
                    any = true;
                    // Ends up holding the last drawn VWAP value in the visible range.
                    VwapShown = vwap[i];
                }
            }
            if (any) { geometry.Freeze(); dc.DrawGeometry(null, pen, geometry); }
        }

        // Relies on DrawStudiesUnder having set ValueAreaShown earlier in the same frame.
        if (!_showPoc || ValueAreaShown == null) return;
        double yPoc = Math.Round(_view.PriceToY(ValueAreaShown.Value.Poc)) + .5;
        if (yPoc < 0 || yPoc > height) return;
        Color inkColor = ChartTheme.ColorOf(_theme.Text);
        Pen pocPen = new Pen(ChartTheme.Frozen(Color.FromArgb(204, inkColor.R, inkColor.G, inkColor.B)), 1);
        pocPen.Freeze();
        dc.DrawLine(pocPen, new Point(0, yPoc), new Point(width, yPoc));
        double step = AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh, _view.PlotHeight, PriceTickPixels);
        FormattedText badge = _theme.Format("POC " + AxisTicks.FormatPrice(ValueAreaShown.Value.Poc, Math.Max(2, AxisTicks.DecimalsFor(step))), _theme.Text, true, dpi, BubbleLeastSize);
        // The badge is centred on the line but clamped so that it stays fully inside the plot.
        double x = Math.Round((width - badge.Width) / 2), y = Math.Max(1, Math.Min(height - badge.Height - 1, Math.Round(yPoc - badge.Height / 2)));
        Rect rect = new Rect(x - 5, y - 1, badge.Width + BubbleLeastSize, badge.Height + 2);
        dc.DrawRoundedRectangle(_theme.LabelBg, _theme.LinePen, rect, 3, 3);
        dc.DrawText(badge, new Point(x, y));
        PocBadge = rect;
    }


    // ---- Support / Resistance ----
        public bool ShowLevels {
        get => _showLevels;
        set { if (_showLevels != value) { _showLevels = value; RenderAll(); } }
    }
        public bool LevelBands {
        get => _levelBands;
        set { if (_levelBands != value) { _levelBands = value; RenderAll(); } }
    }
        public RsLineSet LevelLines {
        get => _levelLines;
        set { if (_levelLines != value) { _levelLines = value; RenderAll(); } }
    }
        public double? RelativeVolume {
        get => _relativeVolume;
        set {
            double? was = _relativeVolume; _relativeVolume = value;
            // Redraw only when the value appears or disappears, or when the inner share it maps to
            // moves by more than half a percent; the outer set never reads it, so it alone needs
            // no redraw.
            if (!was.HasValue != !value.HasValue || value.HasValue && Math.Abs(SupportResistance.InnerShareFor(was) - SupportResistance.InnerShareFor(value)) > .005)
                if (_showLevels && _levelLines != RsLineSet.Outer) RenderAll();
        }
    }

    // The pair last drawn (the inner pair if shown, else the outer one), and each set as last measured.
    public SupportResistanceResult? LevelsShown { get; private set; }
        public SupportResistanceResult? OuterLevelsShown { get; private set; }
        public SupportResistanceResult? InnerLevelsShown { get; private set; }

    // Raised on the dispatcher when the drawn levels change — a pan or zoom moved the scan window past a bar.
    public event System.Action<SupportResistanceResult?> LevelsChanged;
    private void ReportLevels(SupportResistanceResult? before) {
        SupportResistanceResult? now = LevelsShown;
        if (Same(before, now) || LevelsChanged == null) return;
        // Posted rather than raised inline so handlers never run in the middle of a render; the
        // handler is re-read at dispatch in case it was removed meanwhile.
        Dispatcher.BeginInvoke(new System.Action(() => { var h = LevelsChanged; if (h != null) h(now); }));
    }
    private static bool Same(SupportResistanceResult? a, SupportResistanceResult? b) =>
        a.HasValue && b.HasValue ? Same(a.Value.Resistance, b.Value.Resistance) && Same(a.Value.Support, b.Value.Support) : a.HasValue == b.HasValue;
    private static bool Same(PriceLevel a, PriceLevel b) => a.Price == b.Price && a.StartTimeT == b.StartTimeT && a.EndTimeT == b.EndTimeT;

    public IList<string> LevelPlateTexts => _levelTexts;

    // How far the resistance/support plates set the right edge back from the newest bar, so a long label keeps clear of it.
    public double LevelMarginPx {
        get {
            if (!_showLevels || _compact || _theme == null) return 0;
            bool rv = _relativeVolume.HasValue;
            // The plate widths depend only on the theme, the line set and whether a relative
            // volume is shown, so they are measured again only when one of those changes.
            if (!ReferenceEquals(_marginTheme, _theme) || _marginLines != _levelLines || _marginRelativeVolume != rv) {
                // Sample texts with the widest likely digits stand in for the real prices, so the
                // margin holds still while prices change.
                double outer = PlateWidthOf("Resistance  99,999.99"), inner = PlateWidthOf("Resistance 2  99,999.99" + (rv ? "  ·  RVol 99.9" : ""));
                double width = _levelLines == RsLineSet.Outer ? outer : (_levelLines == RsLineSet.Inner ? inner : outer + 6 + inner);
                // For example, with outer plates 150 wide the margin is 150 + 12 +
                // BubbleLeastSize, rounded up to a whole pixel.
                _marginPx = Math.Ceiling(width + 12 + BubbleLeastSize);
                _marginTheme = _theme; _marginLines = _levelLines; _marginRelativeVolume = rv;
            }
            return _marginPx;
        }
    }

    // The whole reservation at the axis — levels and chips all sit there, so it's the largest of them.
    public double RightMarginPx => Math.Max(Math.Max(LevelMarginPx, TradeChipMarginPx), AiChipMarginPx);
    private double PlateWidthOf(string text) => _theme.Format(text, System.Windows.Media.Brushes.White, true, Dpi, 11).Width + 12;

    // Turns the right-side margin into slots of padding, at most 45% of the plot width; while following the live bar, re-pins the view when the padding changed.
    private void UpdateRightPadding() {
        _chipMarginApplied = TradeChipMarginPx;
        double margin = RightMarginPx, was = RightPadding;
        // For example, a 100px margin at 8px a slot gives 12.5 slots of padding; on a 200px plot
        // the margin is first capped at 90px.
        _levelPadSlots = margin > 0 && _view.SlotWidth > 0 ? Math.Min(margin, .45 * _view.PlotWidth) / _view.SlotWidth : 0;
        // Re-pinning only on a real change keeps a view that follows the live bar from drifting on
        // each redraw.
        if (_followLive && _barSlots.Length != 0 && Math.Abs(RightPadding - was) > .005) _view.RightSlot = LiveRightSlot;
    }
    // Support / resistance lines for the visible bars with their plates at the right, then the planned ticks; reports when the levels moved.
    private void DrawLevels(DrawingContext dc, double dpi) {
        // Taken before redrawing, so ReportLevels can compare the old pair with the new one.
        SupportResistanceResult? now = LevelsShown;
        DrawLevelsNow(dc, dpi);
        ReportLevels(now);
        DrawPlannedTicks(dc, dpi);
    }

    // Replaces the planned ticks with a copy and redraws.
    public IList<PlannedTick> PlannedTicks { get => _plannedTicks; set { _plannedTicks = value != null ? new List<PlannedTick>(value) : new List<PlannedTick>(); RenderAll(); } }

    // Draws each planned tick as a short dotted line at its price along the plot's right edge, red for a stop and green otherwise, with its text above
    // the line on a full-size chart. A mini chart gets the line alone.
    private void DrawPlannedTicks(DrawingContext dc, double dpi) {
        if (_plannedTicks.Count == 0) return;
        double width = _view.PlotWidth, height = _view.PlotHeight;
        double labelSpace = _compact ? 60 : 110;     // shorter on a mini chart
        foreach (PlannedTick tick in _plannedTicks) {
            double y = Math.Round(_view.PriceToY(tick.Price)) + .5;
            if (y < 0 || y > height) continue;
            Color ink = tick.IsStop ? Color.FromArgb(200, (byte)0xE5, (byte)0x48, (byte)0x4D) : Color.FromArgb(200, (byte)0x22, (byte)0xA0, (byte)0x6B);
            Pen pen = new Pen(ChartTheme.Frozen(ink), 1.5) { DashStyle = new DashStyle(new double[] { 1, 2 }, 0) };
            pen.Freeze();
            // On a plot narrower than the label space, the tick starts at the left edge.
            double x0 = Math.Max(0, width - labelSpace);
            dc.DrawLine(pen, new Point(x0, y), new Point(width, y));
            if (!_compact && !string.IsNullOrEmpty(tick.Text)) {
                FormattedText ft = _theme.Format(tick.Text, ChartTheme.Frozen(ink), false, dpi, BubbleLeastSize);
                dc.DrawText(ft, new Point(x0, y - ft.Height - 1));
            }
        }
    }
    // The support/resistance pair for the visible bars in the set on show. Null with no bars in the window.
    public SupportResistanceResult? MeasureLevels() => MeasureLevels(_levelLines != RsLineSet.Outer);

    // The pair for the visible bars in a given set, whether or not that set is drawn.
    public SupportResistanceResult? MeasureLevels(bool inner) {
        if (!VisibleLevelRange(out int first, out int last)) return null;
        // Only the inner scan uses the relative volume.
        return inner ? SupportResistance.FindInner(_bars, first, last, _relativeVolume) : SupportResistance.Find(_bars, first, last);
    }

    // The bar range the scan covers: the visible bars, trimmed at each end to bars that lie inside the visible slots.
    private bool VisibleLevelRange(out int first, out int last) {
        first = last = 0;
        if (_bars.Count == 0 || _barSlots.Length < _bars.Count) return false;
        VisibleRange(out first, out last);
        while (first < last && (_barSlots[first] + 1) <= _view.FirstVisibleSlot) first++;
        while (last > first && _barSlots[last] > _view.LastVisibleSlot) last--;
        return true;
    }

    private void DrawLevelsNow(DrawingContext dc, double dpi) {
        ResistanceLabel = SupportLabel = Rect.Empty;
        ResistanceText = SupportText = "";
        LevelPlates = new List<Rect>();
        _levelTexts = new List<string>();
        LevelGhosts = new List<LevelGhost>();
        GhostPlates = new List<Rect>();
        OuterLevelsShown = InnerLevelsShown = LevelsShown = null;
        if (!_showLevels) return;
        // Each set is measured only when it is on show; the inner pair takes precedence as
        // LevelsShown.
        SupportResistanceResult? measured = _levelLines == RsLineSet.Inner ? (SupportResistanceResult?)null : MeasureLevels(false);
        SupportResistanceResult? measuredInner = _levelLines == RsLineSet.Outer ? (SupportResistanceResult?)null : MeasureLevels(true);
        OuterLevelsShown = measured; InnerLevelsShown = measuredInner; LevelsShown = measuredInner ?? measured;
        double step = AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh, _view.PlotHeight, PriceTickPixels);
        int decimals = Math.Max(2, AxisTicks.DecimalsFor(step));
        List<Rect> plates = new List<Rect>();
        LevelPlates = plates;
        if (measured != null) {
            ResistanceLabel = DrawLevel(dc, dpi, measured.Value.Resistance, "Resistance", decimals, plates, false, "");
            // DrawLevel leaves the text of its plate in _plateText, so it is read right after each
            // call.
            ResistanceText = _plateText;
            SupportLabel = DrawLevel(dc, dpi, measured.Value.Support, "Support", decimals, plates, false, "");
            SupportText = _plateText;
        }
        if (measuredInner != null) {
            // The inner plates carry the relative volume they were measured with.
            string ext = _compact || !_relativeVolume.HasValue ? "" : "  ·  RVol " + _relativeVolume.Value.ToString("0.0", CultureInfo.InvariantCulture);
            Rect inner = DrawLevel(dc, dpi, measuredInner.Value.Resistance, "Resistance 2", decimals, plates, true, ext);
            string innerLevelText = _plateText;
            Rect innerSupport = DrawLevel(dc, dpi, measuredInner.Value.Support, "Support 2", decimals, plates, true, ext);
            // With the outer set hidden, the inner plates fill the primary label fields.
            if (measured == null) { ResistanceLabel = inner; SupportLabel = innerSupport; ResistanceText = innerLevelText; SupportText = _plateText; }
        }
        DrawGhosts(dc, dpi, decimals, plates);
    }

    // Earlier levels of each set on show, up to three per set, drawn after the live pair. Each ghost is recorded in LevelGhosts and its plate in GhostPlates.
    private void DrawGhosts(DrawingContext dc, double dpi, int decimals, List<Rect> livePlates) {
        // Mini charts show no ghosts.
        if (_compact || !VisibleLevelRange(out int first, out int last)) return;
        List<LevelGhost> ghosts = new List<LevelGhost>();
        List<Rect> plates = new List<Rect>();
        foreach (bool inner in new[] { false, true }) {
            // Skips the set that is not on show: the outer set when only inner lines are shown,
            // and the other way round.
            if (inner ? _levelLines == RsLineSet.Outer : _levelLines == RsLineSet.Inner) continue;
            Func<int, int, SupportResistanceResult?> find = inner ? (Func<int, int, SupportResistanceResult?>)((f, l) => SupportResistance.FindInner(_bars, f, l, _relativeVolume)) : ((f, l) => SupportResistance.Find(_bars, f, l));
            foreach (LevelGhost gh in SupportResistance.Ghosts(_bars, first, last, 3, find)) {
                ghosts.Add(gh);
                // The live plates are passed along so a ghost's plate can avoid them.
                Rect plate = DrawGhost(dc, dpi, gh, inner, decimals, livePlates, plates);
                if (!plate.IsEmpty) plates.Add(plate);
            }
        }
        LevelGhosts = ghosts;
        GhostPlates = plates;
    }
    }

}
