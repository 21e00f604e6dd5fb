/*
 * Draws the chart's indicator layer and trade markers and handles their hover tooltips, as part of
 * ChartCanvas. Indicator values come from _indicatorValues, keyed by column and slot, and are read
 * for the visible slots of _view, widened by one slot on the left. FitIndicatorScales sets each
 * sub-pane's HasData, Low and High, and DrawSubPane, DrawSubPaneAxes and SubPaneValueAt read those
 * values, so the fit has to run first in a frame. Colours go through the shared, contrast-adjusted
 * _brushes cache. During drawing, DrawTradeFlags fills _flagHits, and UpdateFlagTip later
 * hit-tests the mouse against those rectangles, so tooltips match the most recent render.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.ChartV2.Drawings;
using CyleNia.TIProGUI.ChartV2.Indicators;

namespace CyleNia.TIProGUI.ChartV2 {
    public sealed partial class ChartCanvas : FrameworkElement, IChartContext {
        /// <summary>
        /// Gives each sub-pane a vertical scale that covers every value of its series in the
        /// visible slots. The first slot is one before the first visible slot, so a line entering
        /// from off-screen also counts toward the range.
        /// </summary>
        private void FitIndicatorScales() {
            long slotFirst = (long)Math.Floor(_view.FirstVisibleSlot) - 1;
            long slotLast = (long)Math.Ceiling(_view.LastVisibleSlot);
            foreach (SubPane sp in _subPanes) {
                // The sentinels start inverted, so lo stays above hi unless at least one series
                // reports a range.
                double lo = double.MaxValue;
                double hi = double.MinValue;
                foreach (IndicatorSeries s in sp.Series) {
                    double a;
                    double b;
                    if (_indicatorValues.Range(s.Column, slotFirst, slotLast, out a, out b)) {
                        lo = Math.Min(lo, a);
                        hi = Math.Max(hi, b);
                    }
                }
                // When no series had values in view, the pane is marked empty and keeps its
                // previous Low and High, and the drawing and axis code skip it.
                sp.HasData = lo <= hi;
                if (!sp.HasData) {
                    continue;
                }
                // Bar series grow from a zero baseline, so zero is pulled into the range. For
                // example, bars spanning 2..8 are scaled as 0..8.
                if (sp.Series.Any(s => s.Kind == IndicatorKind.Bar)) {
                    lo = Math.Min(lo, 0);
                    hi = Math.Max(hi, 0);
                }
                PaneLayout.FitScale(lo, hi, out sp.Low, out sp.High);
            }
        }
        /// <summary>
        /// Gathers the price range of the visible overlay series and TiWave columns, so the caller
        /// can fold it into the main price scale. It returns false when nothing has values in view,
        /// and low and high then remain at their inverted sentinels.
        /// </summary>
        private bool OverlayRange(out double low, out double high) {
            low = double.MaxValue;
            high = double.MinValue;
            long slotFirst = (long)Math.Floor(_view.FirstVisibleSlot) - 1;
            long slotLast = (long)Math.Ceiling(_view.LastVisibleSlot);
            bool found = false;
            foreach (IndicatorSeries s in _overlaySeries) {
                // Status-only series are never drawn, so they must not stretch the price range.
                if (s.Kind == IndicatorKind.StatusOnly) {
                    continue;
                }
                double a;
                double b;
                if (_indicatorValues.Range(s.Column, slotFirst, slotLast, out a, out b)) {
                    low = Math.Min(low, a);
                    high = Math.Max(high, b);
                    found = true;
                }
            }
            if (_tiWave != null) {
                foreach (string column in _tiWave.Columns()) {
                    double a;
                    double b;
                    if (!_indicatorValues.Range(column, slotFirst, slotLast, out a, out b)) {
                        continue;
                    }
                    low = Math.Min(low, a);
                    high = Math.Max(high, b);
                    found = true;
                }
            }
            return found;
        }
        /// <summary>
        /// Returns a frozen brush for a colour string and caches it by that exact string. A colour
        /// whose luminance lies within 0.18 of the background is tinted lighter on a dark
        /// background (below 0.5) or shaded darker on a light one, so lines never vanish into the
        /// background.
        /// </summary>
        private SolidColorBrush BrushOf(string hex) {
            SolidColorBrush b;
            if (!_brushes.TryGetValue(hex, out b)) {
                Color c = ParseColor(hex);
                double lum = ChartTheme.Luminance(c);
                double bg = ChartTheme.Luminance(ChartTheme.ColorOf(_theme.Bg));
                if (Math.Abs(lum - bg) < 0.18) {
                    c = bg < 0.5 ? CandleStyle.Tint(c, 0.65) : CandleStyle.Shade(c, 0.45);
                }
                b = new SolidColorBrush(c);
                b.Freeze();
                _brushes[hex] = b;
            }
            return b;
        }
        /// <summary>
        /// Number of line runs stroked by the most recent DrawOverlaySeries, taken as the growth of
        /// _runsDrawn across that call.
        /// </summary>
        public int OverlayLineRuns { get; private set; }
        private void DrawOverlaySeries(DrawingContext dc) {
            // In the AI-only view the overlay indicators are hidden altogether.
            if (_aiOnlyView) {
                return;
            }
            int before = _runsDrawn;
            foreach (IndicatorSeries s in _overlaySeries) {
                if (s.Kind == IndicatorKind.StatusOnly) {
                    continue;
                }
                // Overlays share the main plot's price scale, using its full height from y = 0.
                DrawSeries(dc, s, 0, _view.PlotHeight, _view.PriceLow, _view.PriceHigh);
            }
            OverlayLineRuns = _runsDrawn - before;
        }
        /// <summary>
        /// Draws one sub-pane: its background shading, day separators, grid and series, clipped to
        /// the pane's rectangle. After that it draws the divider band below the pane.
        /// </summary>
        private void DrawSubPane(DrawingContext dc, int index) {
            SubPane sp = _subPanes[index];
            double top = _rects.SubTops[index];
            double height = _rects.SubHeights[index];
            double w = _view.PlotWidth;
            dc.PushClip(new RectangleGeometry(new Rect(0, top, w, height)));
            DrawSessionShading(dc, top, height);
            SubPaneDaySeparatorsDrawn += DrawDaySeparators(dc, top, height);
            if (sp.HasData) {
                // The step aims for at least 34 px between grid lines. The grid uses it unscaled,
                // while the axis labels use 34 * Scale.
                double step = AxisTicks.PriceStep(sp.Low, sp.High, height, 34);
                foreach (double v in AxisTicks.PriceTicks(sp.Low, sp.High, step)) {
                    if (!_showGrid) {
                        break;
                    }
                    // Maps a value linearly, so High lands at the pane top and Low at its bottom.
                    // With Low 0, High 100, top 200 and height 100, v = 25 gives y = 275.
                    double y = Crisp(top + height * (sp.High - v) / (sp.High - sp.Low));
                    dc.DrawLine(_theme.GridPen, new Point(0, y), new Point(w, y));
                }
                foreach (IndicatorSeries s in sp.Series) {
                    if (s.Kind == IndicatorKind.StatusOnly) {
                        continue;
                    }
                    DrawSeries(dc, s, top, height, sp.Low, sp.High);
                }
            }
            // The clip is popped before the divider, so the 5 px band at DividerTops can be drawn
            // outside the pane rectangle.
            dc.Pop();
            double divider = _rects.DividerTops[index];
            dc.DrawRectangle(_theme.LabelBg, null, new Rect(0, divider, w, 5));
            dc.DrawLine(_theme.LinePen, new Point(0, Crisp(divider)), new Point(w, Crisp(divider)));
        }
        /// <summary>
        /// Draws one series between top and top + height, scaled from low to high, as bars, as a
        /// filled area plus line, or as a line alone. Points are collected for every visible slot
        /// (from one slot before the first) that has a value. Nothing is drawn for an empty or
        /// inverted range, when there are no bars, or when no slot has a value.
        /// </summary>
        private void DrawSeries(DrawingContext dc, IndicatorSeries s, double top, double height, double low, double high) {
            double range = high - low;
            if (range <= 0 || _barSlots.Length == 0) {
                return;
            }
            long slotFirst = (long)Math.Floor(_view.FirstVisibleSlot) - 1;
            long slotLast = (long)Math.Ceiling(_view.LastVisibleSlot);
            List<KeyValuePair<long, double>> pts = new List<KeyValuePair<long, double>>();
            for (long slot = slotFirst; slot <= slotLast; slot++) {
                double v;
                if (_indicatorValues.TryGet(s.Column, slot, out v)) {
                    pts.Add(new KeyValuePair<long, double>(slot, v));
                }
            }
            if (pts.Count == 0) {
                return;
            }
            Func<double, double> yOf = v => top + height * (high - v) / range;
            Func<long, double> xOf = slot => _view.SlotToX(slot + 0.5);
            // A slot without a bar counts as up for up/down colouring.
            Func<long, bool> isUp = slot => {
                int k = Array.BinarySearch(_barSlots, slot);
                return k < 0 || _bars[k].IsUp;
            };
            IndicatorStyle style = s.Style;
            // Returns true when no bar exists strictly between the two slots, so empty slots such
            // as closed periods do not break the line. With points at slots 10 and 13 and no bars
            // at 11 or 12, the line stays joined. If a bar sits at 12 but has no value, the line
            // breaks.
            Func<long, long, bool> gap = (after, before) => {
                for (long dt = after + 1; dt < before; dt++) {
                    if (Array.BinarySearch(_barSlots, dt) >= 0) {
                        return false;
                    }
                }
                return true;
            };
            if (s.Kind == IndicatorKind.Bar) {
                // Bars start at zero when the range spans it. Otherwise they start at the edge
                // nearer zero: low when all values are positive, high when all are negative, so
                // with low −10 and high −2 the bars hang down from −2.
                double baseVal = low <= 0 && high >= 0 ? 0 : (low > 0 ? low : high);
                double baseY = yOf(baseVal);
                // Bar width is 70% of a slot, and at least 1 px.
                double bodyW = Math.Max(1, Math.Floor(_view.SlotWidth * 0.7));
                foreach (KeyValuePair<long, double> p in pts) {
                    double y = yOf(p.Value);
                    double t = Math.Min(y, baseY);
                    // Height is at least 1 px, so a value equal to the baseline still shows as a
                    // sliver.
                    double hh = Math.Max(1, Math.Abs(y - baseY));
                    dc.DrawRectangle(BrushOf(style.ColorFor(p.Value, isUp(p.Key))), null, new Rect(Math.Floor(xOf(p.Key) - bodyW / 2), t, bodyW, hh));
                }
                return;
            }
            // The base pen uses the style's single colour and is at least 1 px thick. Runs in
            // per-point colour mode get their own pens in flush.
            Pen basePen = new Pen(BrushOf(style.Color), Math.Max(1, style.Width));
            basePen.LineJoin = PenLineJoin.Round;
            basePen.Freeze();
            bool perPoint = style.Mode != IndicatorColorMode.SingleColor;
            // Any kind other than Line or Bar also gets a translucent fill between the values and
            // a baseline. The baseline is zero when the range spans it and low otherwise.
            if (s.Kind != IndicatorKind.Line) {
                double baseY = yOf(low <= 0 && high >= 0 ? 0 : low);
                StreamGeometry area = new StreamGeometry();
                using (StreamGeometryContext gc = area.Open()) {
                    bool open = false;
                    long prevSlot = long.MinValue;
                    double prevX = 0;
                    foreach (KeyValuePair<long, double> p in pts) {
                        // A real gap closes the current figure back down to the baseline, so the
                        // fill does not bridge across missing data.
                        if (open && p.Key != prevSlot + 1 && !gap(prevSlot, p.Key)) {
                            gc.LineTo(new Point(prevX, baseY), false, false);
                            open = false;
                        }
                        double x = xOf(p.Key);
                        if (!open) {
                            // Each figure starts on the baseline below its first point and is
                            // closed and filled, so the fill forms a polygon under the curve.
                            gc.BeginFigure(new Point(x, baseY), true, true);
                            open = true;
                        }
                        gc.LineTo(new Point(x, yOf(p.Value)), false, false);
                        prevSlot = p.Key;
                        prevX = x;
                    }
                    if (open) {
                        gc.LineTo(new Point(prevX, baseY), false, false);
                    }
                }
                area.Freeze();
                Color tint = ParseColor(style.Color);
                // The fill uses the style colour at alpha 56 of 255.
                dc.DrawGeometry(ChartTheme.Frozen(Color.FromArgb(56, tint.R, tint.G, tint.B)), null, area);
            }
            string runColor = null;
            List<Point> run = new List<Point>();
            long prev = long.MinValue;
            // Strokes the points collected so far as a single polyline, then starts a fresh list.
            // A run with fewer than two points draws nothing and is not counted in _runsDrawn.
            Action flush = () => {
                if (run.Count >= 2) {
                    StreamGeometry sg = new StreamGeometry();
                    using (StreamGeometryContext gc = sg.Open()) {
                        gc.BeginFigure(run[0], false, false);
                        for (int i = 1; i < run.Count; i++) {
                            gc.LineTo(run[i], true, true);
                        }
                    }
                    sg.Freeze();
                    Pen pen = basePen;
                    // In per-point mode each run has a single colour, held in runColor, and it
                    // gets a pen of that colour with the base pen's thickness.
                    if (perPoint && runColor != null) {
                        pen = new Pen(BrushOf(runColor), basePen.Thickness);
                        pen.LineJoin = PenLineJoin.Round;
                    }
                    dc.DrawGeometry(null, pen, sg);
                    _runsDrawn++;
                }
                run = new List<Point>();
            };
            foreach (KeyValuePair<long, double> p in pts) {
                Point cur = new Point(xOf(p.Key), yOf(p.Value));
                string pointColor = perPoint ? style.ColorFor(p.Value, isUp(p.Key)) : style.Color;
                // A missing slot breaks the line only when a bar lies inside the hole. Otherwise
                // the same gap rule as the area fill applies.
                bool disjoint = run.Count > 0 && p.Key != prev + 1 && !gap(prev, p.Key);
                if (disjoint) {
                    flush();
                } else if (run.Count > 0 && perPoint && pointColor != runColor) {
                    Point bridge = run[run.Count - 1];
                    flush();
                    run.Add(bridge);
                }
                run.Add(cur);
                runColor = pointColor;
                prev = p.Key;
            }
            // The final run has no later point to trigger its flush, so it is flushed here.
            flush();
        }
        /// <summary>
        /// Formats an axis number compactly. For example, 2,500,000 becomes "2.5M", 12,345 becomes
        /// "12.3K", and 1,234 with step 1 becomes "1234". Below 10,000 with a fractional step, the
        /// decimals come from AxisTicks.DecimalsFor(step).
        /// </summary>
        private static string ShortNumber(double v, double step) {
            double a = Math.Abs(v);
            if (a >= 1e9) {
                return (v / 1e9).ToString("0.##", CultureInfo.InvariantCulture) + "B";
            }
            if (a >= 1e6) {
                return (v / 1e6).ToString("0.##", CultureInfo.InvariantCulture) + "M";
            }
            if (a >= 10000) {
                return (v / 1000).ToString("0.#", CultureInfo.InvariantCulture) + "K";
            }
            return step >= 1 ? v.ToString("0", CultureInfo.InvariantCulture) : v.ToString("N" + AxisTicks.DecimalsFor(step), CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Writes tick labels for each sub-pane that has data in the price-axis gutter right of the
        /// plot. It also adds a tag showing the latest value of the pane's first drawable series.
        /// </summary>
        private void DrawSubPaneAxes(DrawingContext dc, double dpi) {
            for (int k = 0; k < _subPanes.Count; k++) {
                SubPane sp = _subPanes[k];
                if (!sp.HasData) {
                    continue;
                }
                double top = _rects.SubTops[k];
                double height = _rects.SubHeights[k];
                double step = AxisTicks.PriceStep(sp.Low, sp.High, height, 34 * Scale);
                double bottom = AxisY(top);
                double gutterLeft = AxisY(top + height);
                // Clipping to the gutter column between the pane's converted top and bottom keeps
                // labels from spilling into the neighbouring panes. The height is clamped at zero.
                dc.PushClip(new RectangleGeometry(new Rect(_view.PlotWidth, bottom, PriceAxisPx, Math.Max(0, gutterLeft - bottom))));
                foreach (double v in AxisTicks.PriceTicks(sp.Low, sp.High, step)) {
                    double y = AxisY(top + height * (sp.High - v) / (sp.High - sp.Low));
                    FormattedText ft = _theme.Format(ShortNumber(v, step), _theme.TextMuted, false, dpi, 0);
                    dc.DrawText(ft, new Point(_view.PlotWidth + 8, y - ft.Height / 2));
                }
                IndicatorSeries first = sp.Series.FirstOrDefault(s => s.Kind != IndicatorKind.StatusOnly);
                if (first != null && _barSlots.Length > 0) {
                    double latest = _indicatorValues.LatestAtOrBefore(first.Column, _barSlots[_barSlots.Length - 1], 3);
                    if (!double.IsNaN(latest)) {
                        // The tag centre is kept at least half a tag height inside the pane's
                        // edges, so it stays fully within the pane even when the value lies
                        // off-scale.
                        double center = Math.Max(top + TagHeight / 2, Math.Min(top + height - TagHeight / 2, top + height * (sp.High - latest) / (sp.High - sp.Low)));
                        DrawAxisTag(dc, AxisY(center), ValueText(latest), BrushOf(first.Style.ColorFor(latest, true)), dpi);
                    }
                }
                dc.Pop();
            }
        }
        /// <summary>
        /// Draws a legend row at (x, y): the title, then each series' value at or before the slot,
        /// coloured as the series colours that slot. It returns the x position after the last
        /// value. Series with no value there are left out.
        /// </summary>
        private double DrawLegendLine(DrawingContext dc, double x, double y, string title, IEnumerable<IndicatorSeries> series, long slot, double dpi) {
            FormattedText t = _theme.Format(title, _theme.TextMuted, true, dpi, 0);
            List<FormattedText> values = new List<FormattedText>();
            int bar = Array.BinarySearch(_barSlots, slot);
            foreach (IndicatorSeries s in series) {
                double v = _indicatorValues.LatestAtOrBefore(s.Column, slot, 3);
                if (!double.IsNaN(v)) {
                    values.Add(_theme.Format(ValueText(v), BrushOf(s.Style.ColorFor(v, bar < 0 || _bars[bar].IsUp)), false, dpi, 0));
                }
            }
            double gap = 8 * Scale;
            // The backing width counts one gap after the title and one after each value.
            double total = t.Width + values.Sum(v => v.Width + gap);
            SolidColorBrush bgBrush = _theme.Bg as SolidColorBrush;
            if (bgBrush != null) {
                // The semi-transparent backing (alpha 190) is drawn only when the background is a
                // solid colour, since its RGB is copied.
                SolidColorBrush pad = new SolidColorBrush(Color.FromArgb(190, bgBrush.Color.R, bgBrush.Color.G, bgBrush.Color.B));
                pad.Freeze();
                dc.DrawRoundedRectangle(pad, null, new Rect(x - 4, y - 1, total + 8, t.Height + 2), 3, 3);
            }
            dc.DrawText(t, new Point(x, y));
            // Also records the row as plain text in LegendTexts, which DrawIndicatorLegends clears
            // at the start of each pass.
            _legendTexts.Add(title + (values.Count > 0 ? " " + string.Join(" ", values.Select(v => v.Text)) : ""));
            x += t.Width + gap;
            foreach (FormattedText v in values) {
                dc.DrawText(v, new Point(x, y));
                x += v.Width + gap;
            }
            return x;
        }
        /// <summary>
        /// Values from 1,000 up to 10,000 show in full with thousands separators, so 1234.4 becomes
        /// "1,234". All other values use ShortNumber as if the step were 0.01.
        /// </summary>
        private static string ValueText(double v) {
            return Math.Abs(v) >= 1000 && Math.Abs(v) < 10000 ? v.ToString("N0", CultureInfo.InvariantCulture) : ShortNumber(v, 0.01);
        }
        public System.Collections.Generic.IList<string> LegendTexts { get { return _legendTexts; } }
        /// <summary>
        /// Draws every indicator legend for the hovered bar, or for the last bar when hoveredBar is
        /// negative. hoveredBar is an index into _barSlots, not a slot.
        /// </summary>
        private void DrawIndicatorLegends(DrawingContext dc, int hoveredBar, double dpi) {
            _legendTexts.Clear();
            if (_barSlots.Length == 0) {
                return;
            }
            long slot = hoveredBar >= 0 ? _barSlots[hoveredBar] : _barSlots[_barSlots.Length - 1];
            double y = Math.Round(8 + 20 * Scale);
            // When the bubble is shown with a second earnings row, the legend moves down one row
            // so it does not overlap.
            if (BubbleShown && _earningsSecondRow) {
                y += Math.Round(26 * Scale);
            }
            // One row per owning indicator, so several overlay series from the same owner share a
            // single line.
            foreach (var group in _overlaySeries.GroupBy(s => s.Owner)) {
                DrawLegendLine(dc, BubbleLeastSize, y, group.Key.Title, group, slot, dpi);
                y += Math.Round(17 * Scale);
            }
            y = DrawTiWaveLegend(dc, BubbleLeastSize, y, slot, dpi);
            for (int k = 0; k < _subPanes.Count; k++) {
                // Each sub-pane's legend sits 4 px below the pane top, converted through LeftY.
                DrawLegendLine(dc, BubbleLeastSize, LeftY(_rects.SubTops[k] + 4), _subPanes[k].Title, _subPanes[k].Series, slot, dpi);
            }
        }
        /// <summary>
        /// Reverses the sub-pane's value-to-y mapping to label a y position. With Low 0, High 100,
        /// top 200 and height 100, y = 250 reads as 50. It returns "" for a pane with no data.
        /// </summary>
        private string SubPaneValueAt(int pane, double y) {
            SubPane sp = _subPanes[pane];
            if (!sp.HasData) {
                return "";
            }
            double top = _rects.SubTops[pane];
            double height = _rects.SubHeights[pane];
            double v = sp.High - (sp.High - sp.Low) * (y - top) / height;
            return ShortNumber(v, AxisTicks.PriceStep(sp.Low, sp.High, height, 34 * Scale));
        }
        public IList<TradeFlag> TradeFlags { get { return _flags; } }
        public IList<TradeLink> TradeLinks { get { return _links; } }
        public IList<KeyValuePair<Rect, string>> FlagHits { get { return _flagHits; } }
        /// <summary>
        /// Null lists become empty arrays, so the drawing loops need no null checks. The chart
        /// redraws at once.
        /// </summary>
        public void SetTradeFlags(IList<TradeFlag> flags, IList<TradeLink> links) {
            _flags = flags ?? new TradeFlag[0];
            _links = links ?? new TradeLink[0];
            RenderAll();
        }
        /// <summary>
        /// Candle body width: 70% of a slot and at least 1 px. An even width above 2 is reduced by
        /// one, so a slot width of 12 gives 8 and then 7, leaving a middle pixel column on the slot
        /// centre.
        /// </summary>
        private double BodyWidth {
            get {
                double w = Math.Max(1, Math.Floor(_view.SlotWidth * 0.7));
                return w > 2 && (int)w % 2 == 0 ? w - 1 : w;
            }
        }
        /// <summary>
        /// Rebuilds the flag hit list for this frame. AI signals come first, then trade links (only
        /// when there are no AI signals), then flags, so flags sit on top.
        /// </summary>
        private void DrawTradeFlags(DrawingContext dc) {
            _flagHits.Clear();
            DrawAiSignals(dc);
            MarkChipsDrawn();
            if (_aiSignals.Count == 0) {
                foreach (TradeLink l in _links) {
                    DrawLink(dc, l);
                }
            }
            foreach (TradeFlag f in _flags) {
                DrawFlag(dc, f);
            }
        }
        /// <summary>
        /// Draws one trade flag: a lettered bubble with a pointer, placed just left of the candle
        /// body at the flag's price. It also records the flag's hit rectangle and tooltip. Flags
        /// more than 40 px (scaled) outside the plot horizontally, or 20 px vertically, are
        /// skipped.
        /// </summary>
        private void DrawFlag(DrawingContext dc, TradeFlag f) {
            double s = Scale;
            double x = _view.SlotToX(f.Slot + 0.5);
            double y = _view.PriceToY(f.Price);
            if (x < -40 * s || x > _view.PlotWidth + 40 * s || y < -20 * s || y > _view.PlotHeight + 20 * s) {
                return;
            }
            Brush color = f.IsAi ? AiBrush : f.Kind == FlagKind.Buy ? _theme.Up : _theme.Down;
            Brush ink = f.IsAi ? AiInk : InkOn(color);
            // AI exits draw hollow, with a background fill and an AI-coloured ring. All other
            // flags are filled with their colour.
            bool hollow = f.Kind == FlagKind.AiExit;
            Pen ring = hollow ? AiPen : null;
            Brush fill = hollow ? _theme.Bg : color;
            double r = Math.Round(BubbleLeastSize * s);
            double offset = Math.Round(8 * s);
            // When slots are narrower than 6 px there is no room for a bubble, so only a small dot
            // is drawn. Its hit rectangle is widened by 2 px on each side.
            if (_view.SlotWidth < 6) {
                double marker = Math.Max(3, Math.Round(3.5 * s));
                dc.DrawEllipse(fill, hollow ? AiPen : null, new Point(x, y), marker, marker);
                _flagHits.Add(new KeyValuePair<Rect, string>(new Rect(x - marker - 2, y - marker - 2, 2 * marker + 4, 2 * marker + 4), f.Tooltip));
                return;
            }
            double bodyW = BodyWidth;
            // endX is the pointer tip, 1 px left of the body edge. The circle's centre sits offset
            // + r − 1 further left.
            double endX = x - bodyW / 2 - 1;
            double cx = endX - offset - r + 1;
            if (f.IsLive) {
                dc.DrawEllipse(null, AiOuterRingPen, new Point(cx, y), r + 8, r + 8);
                dc.DrawEllipse(null, AiRingPen, new Point(cx, y), r + 4, r + 4);
                // The dashed price line and "live" label appear only when there are no AI signals.
                if (_aiSignals.Count == 0) {
                    dc.DrawLine(AiDashedPen, new Point(x + bodyW / 2 + 2, y), new Point(_view.PlotWidth, y));
                    FormattedText live = _theme.Format("live", AiBrush, false, Dpi, 11);
                    dc.DrawText(live, new Point(Math.Max(x, _view.PlotWidth - live.Width - 6), y - live.Height - 1));
                }
            }
            StreamGeometry tri = new StreamGeometry();
            using (StreamGeometryContext g = tri.Open()) {
                // The pointer triangle runs from the circle's right side to endX, and its
                // half-height is 0.75 of the offset.
                g.BeginFigure(new Point(cx + r - 1, y - offset * 0.75), true, true);
                g.LineTo(new Point(endX, y), true, false);
                g.LineTo(new Point(cx + r - 1, y + offset * 0.75), true, false);
            }
            tri.Freeze();
            if (!hollow) {
                // Filled flags get a 3 px background-coloured halo, so they stand apart from the
                // candles behind them.
                Pen halo = new Pen(_theme.Bg, 3);
                dc.DrawEllipse(null, halo, new Point(cx, y), r, r);
                dc.DrawGeometry(null, halo, tri);
            }
            dc.DrawEllipse(fill, ring, new Point(cx, y), r, r);
            dc.DrawGeometry(fill, ring, tri);
            FormattedText glyph = _theme.Format(f.IsAi ? "AI" : f.Kind == FlagKind.Buy ? "B" : "S", hollow ? AiBrush : ink, true, Dpi, 11);
            dc.DrawText(glyph, new Point(cx - glyph.Width / 2, y - glyph.Height / 2));
            if (f.Kind == FlagKind.AiEntry) {
                // sideSign is −1 for longs, so the tip sits above the circle and points up. Shorts
                // get a downward tip and an "SS" pill to the left of the circle.
                double sideSign = f.IsLong ? -1 : 1;
                double tipW = Math.Round(5 * s);
                double tipH = Math.Round(6 * s);
                double bx = y + sideSign * (r + 1);
                StreamGeometry tip = new StreamGeometry();
                using (StreamGeometryContext g = tip.Open()) {
                    g.BeginFigure(new Point(cx, bx + sideSign * tipH), true, true);
                    g.LineTo(new Point(cx + tipW, bx), true, false);
                    g.LineTo(new Point(cx - tipW, bx), true, false);
                }
                tip.Freeze();
                dc.DrawGeometry(AiBrush, null, tip);
                if (!f.IsLong) {
                    FormattedText ss = _theme.Format("SS", AiInk, true, Dpi, BubbleLeastSize);
                    double pillW = Math.Round(ss.Width + 8 * s);
                    double pillH = Math.Round(14 * s);
                    Rect pill = new Rect(cx - r - 2 - pillW, y - pillH / 2, pillW, pillH);
                    dc.DrawRoundedRectangle(AiBrush, new Pen(_theme.Bg, 1.5), pill, 3, 3);
                    dc.DrawText(ss, new Point(pill.Left + (pillW - ss.Width) / 2, pill.Top + (pillH - ss.Height) / 2));
                }
            }
            // A flag that stands for more than one trade shows its count in a small badge at the
            // circle's upper right. The badge position is scaled by LinkedSignalOpacity.
            if (f.Count > 1) {
                double badgeR = Math.Round(7 * s);
                Point badge = new Point(cx + r * LinkedSignalOpacity, y - r * LinkedSignalOpacity);
                dc.DrawEllipse(_theme.Bg, new Pen(color, 1), badge, badgeR, badgeR);
                FormattedText count = _theme.Format(f.Count.ToString(), color, true, Dpi, BubbleLeastSize);
                dc.DrawText(count, new Point(badge.X - count.Width / 2, badge.Y - count.Height / 2));
            }
            // The hit rectangle spans from the circle's left edge to the pointer tip.
            _flagHits.Add(new KeyValuePair<Rect, string>(new Rect(cx - r - 1, y - r - 1, endX - cx + r + 2, 2 * r + 2), f.Tooltip));
        }
        /// <summary>
        /// Draws a dashed line from entry to exit with a pill label. The link is skipped only when
        /// both ends lie off the same horizontal side.
        /// </summary>
        private void DrawLink(DrawingContext dc, TradeLink l) {
            double s = Scale;
            double w = _view.PlotWidth;
            double h = _view.PlotHeight;
            Point a = new Point(_view.SlotToX(l.EntrySlot + 0.5), _view.PriceToY(l.EntryPrice));
            Point b = new Point(_view.SlotToX(l.ExitSlot + 0.5), _view.PriceToY(l.ExitPrice));
            if (Math.Max(a.X, b.X) < 0 || Math.Min(a.X, b.X) > w) {
                return;
            }
            dc.DrawLine(AiDashedPen, a, b);
            FormattedText text = _theme.Format(l.Text, AiBrush, false, Dpi, 11);
            double pillW = Math.Round(text.Width + 14 * s);
            double pillH = Math.Round(16 * s);
            // The pill centres below the line's midpoint (half a pill plus 4 px scaled), is
            // clamped 2 px inside the plot, and is then moved by OffLastCandle.
            double cx = Math.Max(pillW / 2 + 2, Math.Min(w - pillW / 2 - 2, (a.X + b.X) / 2));
            double cy = Math.Max(pillH / 2 + 2, Math.Min(h - pillH / 2 - 2, (a.Y + b.Y) / 2 + pillH / 2 + 4 * s));
            Rect r = OffLastCandle(new Rect(cx - pillW / 2, cy - pillH / 2, pillW, pillH), true);
            dc.DrawRoundedRectangle(_theme.Bg, AiThinPen, r, pillH / 2, pillH / 2);
            dc.DrawText(text, new Point(r.Left + pillW / 2 - text.Width / 2, cy - text.Height / 2));
        }
        /// <summary>
        /// Chooses text ink for a fill: dark ink when the fill's luminance is above 0.62, white
        /// otherwise.
        /// </summary>
        private static Brush InkOn(Brush fill) {
            return ChartTheme.Luminance(ChartTheme.ColorOf(fill)) > 0.62 ? ChartTheme.Frozen(System.Windows.Media.Color.FromRgb(11, 17, 22)) : Brushes.White;
        }
        /// <summary>
        /// Picks the tooltip under the pointer, in priority order: flags, linked hits, earnings,
        /// then sessions. Flags are searched from the end, so the one drawn last, and therefore on
        /// top, wins. The tooltip is applied only when the text changes.
        /// </summary>
        private void UpdateFlagTip(Point p) {
            string tip = null;
            for (int i = _flagHits.Count - 1; i >= 0 && tip == null; i--) {
                if (_flagHits[i].Key.Contains(p)) {
                    tip = _flagHits[i].Value;
                }
            }
            if (tip == null) {
                tip = LinkedTipAt(_linkedHits, p);
            }
            if (tip == null) {
                tip = EarningsTipAt(p);
            }
            if (tip == null) {
                tip = SessionTipAt(p);
            }
            if (tip == _flagTip) {
                return;
            }
            _flagTip = tip;
            ApplyToolTip();
        }
        private void ApplyToolTip() {
            // A flag tip wins. Otherwise, if a trade tip exists, the control tooltip is cleared
            // and the trade tooltip is left to SyncTradeToolTip. Failing both, the hovered
            // marker's tooltip is used.
            ToolTip = _flagTip ?? (_tradeTip != null ? null : _hoverMarker != null ? _hoverMarker.Tooltip : null);
            SyncTradeToolTip();
        }
        private void TiWaveDataChanged() {
            if (_tiWave != null) {
                TiWaveChanged?.Invoke();
            }
        }
        /// <summary>
        /// Returns a copy, so callers cannot change the settings the chart draws from.
        /// </summary>
        public TiWaveSettings TiWave { get { return _tiWave == null ? null : _tiWave.Clone(); } }
        public event Action TiWaveChanged;
        public void SetTiWave(TiWaveSettings settings) {
            // The incoming settings are cloned, so later edits by the caller have no effect.
            // Clearing them also drops _tiWaveChosen.
            _tiWave = settings == null ? null : settings.Clone();
            if (_tiWave == null) {
                _tiWaveChosen = null;
            }
            // Bumping the version marks any TiWave data tied to older settings as out of date
            // before the redraw.
            _tiWaveVersion++;
            RenderAll();
            if (TiWaveChanged != null) {
                TiWaveChanged();
            }
        }
    }
}
