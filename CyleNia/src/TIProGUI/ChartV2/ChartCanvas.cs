/*
 * Handles the chart's exit-plan controls, the pending exit plan, the linked-trade overlay and the
 * indicator pane setup. DrawExitButtons places the target and stop circles beside the hovered
 * trade chip on each paint, and PressExitControls and ExitButtonTip hit-test those stored rects.
 * While an exit kind is armed, PreviewExitAt and PressExitControls turn pointer y into a price
 * that DrawExitPlan and DrawExitPlanTags paint. For a linked trade, DrawLinkedTradeUnder paints
 * the loss and profit bands, and DrawLinkedTradeOver draws the rules, markers and chips and
 * rebuilds _linkedHits, which LinkedTipAt scans for tooltips. SetIndicators splits series into
 * price overlays and sub-panes, then ComputeLayout sizes the panes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.TIProGUI.ChartV2.Drawings;
using CyleNia.TIProGUI.ChartV2.Indicators;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    ///     The chart's plot surface: bars, trade overlays and indicator panes.
    /// </summary>
    public sealed partial class ChartCanvas : FrameworkElement, IChartContext
    {
        /// <summary>
        /// Button rects are Rect.Empty whenever the buttons were not drawn, and an empty rect
        /// contains no point, so stale buttons give no tip.
        /// </summary>
        private string ExitButtonTip(Point p)
        {
            // No tips while a level is being chosen or when no trade line is hovered.
            if (_exitArm != ExitArm.None || _exitHoverLine == null) return null;
            if (ExitTargetButton.Contains(p))
                return "Set a profit target for this position: then click the price on the chart";
            if (ExitStopButton.Contains(p))
                return "Set a stop for this position: then click the price on the chart";
            return null;
        }

        /// <summary>Capture phase: clicking a circle arms the upcoming line click.</summary>
        public bool PressExitControls(Point p, int clickCount)
        {
            // Double clicks return false here, so the caller gets to handle them.
            if (clickCount != 1) return false;
            // Once armed, the next single click inside the plot picks the level; clicks on the
            // axes return false and are not consumed.
            if (_exitArm != ExitArm.None)
            {
                // Choosing the level: this click ANYWHERE on the chart sets it.
                if (!IsInPlot(p)) return false;
                // The click counts as handled even when no handler is attached to ExitPriceChosen;
                // this method does not clear the armed state.
                ExitPriceChosen?.Invoke(_view.YToPrice(p.Y));
                return true;
            }
            if (_exitHoverLine == null) return false;
            // The IsEmpty checks match DrawExitButtons, which resets both rects to Empty whenever
            // the buttons are not shown.
            var target = !ExitTargetButton.IsEmpty && ExitTargetButton.Contains(p);
            var stop = !ExitStopButton.IsEmpty && ExitStopButton.Contains(p);
            if (!target && !stop) return false;
            // The second argument is true for the target button and false for the stop button.
            ExitButtonPressed?.Invoke(_exitHoverLine, target);
            return true;
        }

        /// <summary>Mouse-move while arming: preview the level under the pointer.</summary>
        public void PreviewExitAt(Point p)
        {
            // Outside the plot the preview keeps its last in-plot value.
            if (_exitArm == ExitArm.None || !IsInPlot(p)) return;
            _exitPreview = _view.YToPrice(p.Y);
            // Only the price axis and drawing layers are repainted on pointer moves, not the bars.
            RenderPriceAxis();
            RenderDrawings();
        }

        /// <summary>
        /// Pointer moves outside arming go through the same hover update that picks _exitHoverLine.
        /// </summary>
        public void HoverAtForExit(Point p) => UpdateExitHover(p);

        /// <summary>
        /// The stop circle sits one gap left of the hovered line's chip, the target circle one more
        /// gap and diameter further left, both centered on the chip vertically; e.g. chip left 300,
        /// diameter 20, Scale 1 (gap 6): stop spans 274 to 294, target 248 to 268.
        /// </summary>
        private void DrawExitButtons(DrawingContext dc)
        {
            // Both rects are cleared first, so a press after a paint without buttons hits nothing.
            ExitTargetButton = ExitStopButton = Rect.Empty;
            if (_exitHoverLine == null || _exitArm != ExitArm.None) return;
            var chip = _tradeChips.FirstOrDefault(c => c.Line == _exitHoverLine);
            if (chip == null) return;
            var d = ExitButtonSize;
            // Scale is floored at 0.5, so the gap never drops below 3 px.
            var gap = Math.Round(6 * Math.Max(0.5, Scale));
            var cy = chip.Chip.Top + (chip.Chip.Height - d) / 2;
            var stop = new Rect(chip.Chip.Left - gap - d, cy, d, d);
            var target = new Rect(stop.Left - gap - d, cy, d, d);
            // When the target circle would start left of x = 2, neither button is drawn and both
            // rects stay Empty.
            if (target.Left < 2) return;   // no room for the buttons
            ExitTargetButton = target;
            ExitStopButton = stop;
            DrawExitButton(dc, target, ColorOf(TradeLineKind.Target), false);
            DrawExitButton(dc, stop, ColorOf(TradeLineKind.Stop), true);
        }

        /// <summary>
        /// Draws a white disc with a ring in the line kind's color, then a filled square (stop) or
        /// a ring plus dot (target). The glyph half-size is the larger of 2.5 and 17% of the width;
        /// at width 20 the radius is 9 and the square is 6.8 px wide.
        /// </summary>
        private void DrawExitButton(DrawingContext dc, Rect r, Color color, bool square)
        {
            var c = new Point(r.X + r.Width / 2, r.Y + r.Height / 2);
            var rad = r.Width / 2 - 1;
            var glyph = Math.Max(2.5, r.Width * 0.17);
            // Hover is read from the last pointer position at paint time, so the thicker ring
            // shows only after a repaint.
            var hover = _pointer.HasValue && r.Contains(FlatOf(_pointer.Value));
            Brush white = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            Brush bearing = new SolidColorBrush(color);
            dc.DrawEllipse(white, new Pen(bearing, hover ? 2.4 : 1.8), c, rad, rad);
            if (square)
                dc.DrawRectangle(bearing, null, new Rect(c.X - glyph, c.Y - glyph, 2 * glyph, 2 * glyph));
            else
            {
                // Profit target: bullseye (ring plus a dot).
                dc.DrawEllipse(null, new Pen(bearing, 1.4), c, rad * 0.55, rad * 0.55);
                dc.DrawEllipse(bearing, null, c, glyph * 0.7, glyph * 0.7);
            }
        }

        /// <summary>The pending exit plan, drawn like a fresh line: current
        /// level by default, the picked level and its label while arming.</summary>
        private void DrawExitPlan(DrawingContext dc, double dpi)
        {
            // Nothing from the exit plan is drawn in the AI-only view.
            if (_aiOnlyView) return;
            if (_exitPlan == null) return;
            var w = _view.PlotWidth;
            var scale = Math.Max(0.5, Scale);
            var h = Math.Round(20 * scale);
            var pad = Math.Round(6 * scale);
            // Two passes, target first and then stop; each skips when it has no level or the level
            // is off the visible price range.
            foreach (var isTarget in new[] { true, false })
            {
                var arming = _exitArm == (isTarget ? ExitArm.Target : ExitArm.Stop);
                // The kind being armed shows the pointer preview in place of its stored level; the
                // other kind keeps its stored level.
                double? level = arming ? _exitPreview : (isTarget ? _exitPlan.Target : _exitPlan.Stop);
                if (level == null) continue;
                var y = _view.PriceToY(level.Value);
                if (y < 0 || y > _view.PlotHeight) continue;
                var color = ColorOf(isTarget ? TradeLineKind.Target : TradeLineKind.Stop);

                // Refused levels (wrong side) paint grey with the caveat.
                var flaw = arming ? ChartExitPlan.Refusal(
                    isTarget, _exitPlan.IsLong, level.Value, LastClose) : null;
                // Refusal is checked only while arming, against the newest close, so stored levels
                // are never greyed.
                var ink = flaw != null ? Color.FromRgb(156, 163, 175) : color;
                // Lines are a little more transparent while arming (alpha 200 versus 235) and
                // dashed 5 px on, 3 px off.
                Pen pen = new Pen(new SolidColorBrush(
                        Color.FromArgb(arming ? (byte)200 : (byte)235, ink.R, ink.G, ink.B)), 1.5)
                    { DashStyle = new DashStyle(new[] { 5.0, 3.0 }, 0) };
                var ey = Crisp(y);
                dc.DrawLine(pen, new Point(0, ey), new Point(w, ey));

                // The armed suffix tells the user how to confirm or cancel; a refused level shows
                // "not here" instead.
                var text = _exitPlan.LabelOf(isTarget, ChartExitPlan.RoundPrice(level.Value))
                    + (flaw != null ? "   not here" : arming ? "   click to set (Esc cancels)" : "");
                Brush fillBrush = new SolidColorBrush(ink);
                var ft = _theme.Format(text, InkOn(fillBrush), bold: true, dpi: dpi);
                // The label's right edge keeps clear of the right end of the plot by a scaled
                // margin, both parts growing with Scale.
                var right = w - Math.Round(TimeAxisHeight * scale) - Math.Round(150 * scale);
                // The label box sits just above the line (bottom 2 px over it), clamped to stay 2
                // px inside the plot, and OffLastCandle then moves it off the last candle.
                var box = OffLastCandle(new Rect(
                    Math.Max(2, right - ft.Width - 2 * pad),
                    Math.Max(2, Math.Min(_view.PlotHeight - h - 2, Math.Round(ey - h - 2))),
                    ft.Width + 2 * pad, h), true);
                dc.DrawRoundedRectangle(fillBrush, null, box, 3, 3);
                dc.DrawText(ft, new Point(box.Left + pad, box.Top + (h - ft.Height) / 2));
            }
        }

        /// <summary>The exit plan's price tags painted on the price axis.</summary>
        private void DrawExitPlanTags(DrawingContext dc, double dpi)
        {
            // Tags reuse the price axis step so their decimals match the axis labels, with at
            // least 2 decimals.
            if (_exitPlan == null) return;
            var step = AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh,
                _view.PlotHeight, PriceTickPixels);
            var decimals = Math.Max(2, AxisTicks.DecimalsFor(step));
            foreach (var isTarget in new[] { true, false })
            {
                var arming = _exitArm == (isTarget ? ExitArm.Target : ExitArm.Stop);
                // The level choice is the same as in DrawExitPlan: preview for the armed kind,
                // stored level otherwise.
                double? level = arming ? _exitPreview : (isTarget ? _exitPlan.Target : _exitPlan.Stop);
                if (level == null) continue;
                var y = _view.PriceToY(level.Value);
                if (y < 0 || y > _view.PlotHeight) continue;
                DrawAxisTag(dc, y, AxisTicks.FormatPrice(level.Value, decimals),
                    new SolidColorBrush(ColorOf(isTarget ? TradeLineKind.Target : TradeLineKind.Stop)), dpi);
            }
        }

        /// <summary>Fill color of the linked-trade chips (alpha 175).</summary>
        public static Color LinkedChipColor(byte r, byte g, byte b) => Color.FromArgb(LinkedChipAlpha, r, g, b);

        public ChartLinkedTrade LinkedTrade => _linked;

        /// <summary>The furthest favorable price reached over the trade's span,
        /// starting from its target; null when not drawn.</summary>
        public double? LinkedProfitEdge { get; private set; }

        /// <summary>Chips go first in the hit list, so a chip wins the hover
        /// over the band lines.</summary>
        public static void AddChipHit(List<KeyValuePair<Rect, string>> hits, Rect chip, string tip)
            => hits.Insert(0, new KeyValuePair<Rect, string>(chip, tip));

        /// <summary>The tooltip of the first hit area containing the point, or null.</summary>
        public static string LinkedTipAt(IList<KeyValuePair<Rect, string>> hits, Point p)
        {
            // A linear scan where the first match wins, so insertion order sets priority among
            // overlapping areas.
            for (int i = 0; i < hits.Count; i++)
                if (hits[i].Key.Contains(p)) return hits[i].Value;
            return null;
        }

        /// <summary>
        /// A null trade is accepted; LinkedDrawable then stays false and nothing is drawn.
        /// </summary>
        public void SetLinkedTrade(ChartLinkedTrade trade)
        {
            _linked = trade;
            // All chip rects, the profit edge and the hit list are cleared before the repaint, so
            // nothing from the previous trade can answer a hover.
            LinkedRiskChip = LinkedRewardChip = LinkedProfitChip = LinkedSignalChip = Rect.Empty;
            LinkedReentryDot = LinkedExitDot = Rect.Empty;
            LinkedProfitEdge = null;
            _linkedHits.Clear();
            RenderAll();
        }

        /// <summary>The furthest the bars went past the target in the trade's
        /// favor, from the entry slot to the exit slot (to the last bar while
        /// running).</summary>
        private double? ComputeProfitEdge()
        {
            // Direction comes from target versus entry. The scan starts at the target, so the
            // result is never short of it; e.g. long entry 100, target 110, bar highs 108, 112,
            // 111 in the span give 112, and with no bar past 110 it stays 110.
            if (!LinkedDrawable || !_linked.HasProfitZone) return null;
            var up = _linked.TargetPrice > _linked.EntryPrice;
            var best = _linked.TargetPrice;
            // Slots are floored so the bar holding the entry time is included; a running trade has
            // no upper slot bound.
            var from = Math.Floor(_axis.SlotOf(_linked.EntryTimeT));
            var to = _linked.IsRunning ? double.MaxValue
                : Math.Floor(_axis.SlotOf(_linked.ExitDrawTimeT.Value));
            // The loop is bounded by both the bar list and the slot array, and the break relies on
            // slots rising with the bar index.
            for (int i = 0; i < _bars.Count && i < _barSlots.Length; i++)
            {
                if (_barSlots[i] < from) continue;
                if (_barSlots[i] > to) break;
                best = up ? Math.Max(best, _bars[i].High) : Math.Min(best, _bars[i].Low);
            }
            return best;
        }

        /// <summary>First bar after the entry (and after the re-entry) that
        /// crossed the stop, in bar-start unix seconds; recomputed on each paint.</summary>
        private void UpdateStopTouches()
        {
            // Both touch times are cleared on every call, so they never outlive a trade change or
            // an undrawable state.
            if (_linked == null) return;
            _linked.StopTouchTimeT = null;
            _linked.ReentryStopTouchTimeT = null;
            // The length check guarantees FirstTouch can index _barSlots for every bar.
            if (!LinkedDrawable || _barSlots.Length < _bars.Count) return;
            // A stop touch is looked for only when the trade exited on its stop; a stop below the
            // entry means a long-style stop that is hit by lows.
            if (_linked.ExitWasStop)
                _linked.StopTouchTimeT = FirstTouch(_linked.EntryTimeT,
                    _linked.StopPrice, stopBelow: _linked.StopPrice < _linked.EntryPrice);
            // The re-entry touch needs the re-entry time, price and stop all set.
            if (_linked.ReenterTimeT.HasValue && _linked.ReenterPrice.HasValue
                && _linked.ReenterStopPrice.HasValue)
                _linked.ReentryStopTouchTimeT = FirstTouch(_linked.ReenterTimeT.Value,
                    _linked.ReenterStopPrice.Value,
                    stopBelow: _linked.ReenterStopPrice.Value < _linked.ReenterPrice.Value);
        }

        /// <summary>First bar whose extreme crossed <paramref name="price"/>
        /// after the slot of <paramref name="fromTimeT"/>.</summary>
        private double? FirstTouch(double fromTimeT, double price, bool stopBelow)
        {
            // Bars in the start slot itself are skipped (<=), so the entry bar never counts. E.g.
            // stop 95 below entry 100 and later lows 97, 94 return the second bar's start time; no
            // crossing gives null.
            var from = Math.Floor(_axis.SlotOf(fromTimeT));
            for (int i = 0; i < _bars.Count; i++)
            {
                if (_barSlots[i] <= from) continue;
                if (stopBelow ? _bars[i].Low <= price : _bars[i].High >= price)
                    return _bars[i].TimeT;
            }
            return null;
        }

        /// <summary>
        /// Drawing needs positive entry and stop prices, loaded bars and a symbol that matches the
        /// chart's, ignoring case.
        /// </summary>
        private bool LinkedDrawable => !_aiOnlyView
                                       && _linked != null && _linked.EntryPrice > 0 && _linked.StopPrice > 0
                                       && _bars.Count > 0
                                       && string.Equals(_linked.Symbol, _symbol, StringComparison.OrdinalIgnoreCase);

        /// <summary>Best favorable price since the risk clock started (the
        /// entry, or the re-entry after a stop-out); null when no bar in the
        /// loaded set has settled there yet.</summary>
        private double? ComputeBestPrice()
        {
            // ReenterTimeT is read directly whenever ReentryActive is true. Unlike FirstTouch, the
            // start slot is included here.
            var fromSlot = Math.Floor(_axis.SlotOf(
                _linked.ReentryActive ? _linked.ReenterTimeT.Value : _linked.EntryTimeT));
            double? best = null;
            for (var i = 0; i < _bars.Count && i < _barSlots.Length; i++)
            {
                // For a long with highs 101, 104, 103 after the start the result is 104; a short
                // takes the lowest low instead.
                if (_barSlots[i] < fromSlot) continue;
                // The trade's own side of the bar: a short's best is the low.
                best = best == null
                    ? (_linked.IsLong ? _bars[i].High : _bars[i].Low)
                    : (_linked.IsLong ? Math.Max(best.Value, _bars[i].High) : Math.Min(best.Value, _bars[i].Low));
            }
            return best;
        }

        /// <summary>The newest loaded close (the trade's open P/L anchor), or
        /// null with no bars.</summary>
        private double? LastClose => _bars.Count > 0 ? _bars[_bars.Count - 1].Close : (double?)null;

        /// <summary>Horizontal extent of the trade's band: entry to exit (or
        /// the right edge while running).</summary>
        private void LinkedSpan(out double x0, out double x1)
        {
            // The band starts at the center of the entry slot; a running trade reaches the plot's
            // right edge.
            x0 = _view.SlotToX(_axis.SlotOf(_linked.EntryTimeT) + 0.5);
            if (_linked.IsRunning) { x1 = _view.PlotWidth; return; }
            var es = _axis.SlotOf(_linked.ExitDrawTimeT.Value);
            var eday = _axis.DayOrdinalOf(es);
            // Daily and sequence axes end at the right edge of the exit candle; otherwise the band
            // runs to the start of the day after the exit's day, e.g. 78 slots per day and exit
            // day ordinal 3 end it at slot 312.
            x1 = _view.SlotToX(_axis.IsDaily || _axis.IsSequence
                // End the band at the exit candle boundary (inclusive).
                ? Math.Floor(es) + 1
                : (eday + 1) * _axis.SlotsPerDay);
        }

        private void DrawLinkedTradeUnder(DrawingContext dc, double w, double h)
        {
            // Touch times are refreshed before the drawable check, so they are cleared even when
            // nothing is drawn.
            UpdateStopTouches();
            if (!LinkedDrawable) return;
            LinkedSpan(out var x0, out var x1);
            x0 = Math.Max(0, x0);
            x1 = Math.Min(w, x1);
            // After clamping to the plot, a span that is fully off-screen or empty draws nothing.
            if (x1 <= x0) return;
            var entryY = _view.PriceToY(_linked.EntryPrice);
            var stopY = _view.PriceToY(_linked.StopPrice);
            Brush lossFill = ChartTheme.Frozen(Color.FromArgb(LinkedZoneAlpha, 239, 68, 68));    // red, ~9% over...
            Brush profitFill = ChartTheme.Frozen(Color.FromArgb(LinkedZoneAlpha, 34, 197, 94)); // ...light green
            // Loss band: entry to stop.
            dc.DrawRectangle(lossFill, null, new Rect(x0, Math.Min(entryY, stopY), x1 - x0, Math.Abs(stopY - entryY)));
            // Profit band: entry to the profit edge.
            double? profit = ComputeProfitEdge();
            if (profit.HasValue)
            {
                var profitY = _view.PriceToY(profit.Value);
                dc.DrawRectangle(profitFill, null,
                    new Rect(x0, Math.Min(entryY, profitY), x1 - x0, Math.Abs(profitY - entryY)));
            }

            // Open leg: from the reward basis to the reward price.
            var rewardTarget = ChartLinkedTradeRules.RewardPrice(_linked, LastClose);
            var rewardY = _view.PriceToY(rewardTarget);
            var rewardBasisY = _view.PriceToY(ChartLinkedTradeRules.RewardBasis(_linked));
            var openLegX = x0;
            // With a re-entry the open leg starts at the re-entry slot's center, clamped inside
            // the span.
            if (_linked.ReentryActive)   // the open leg starts at the re-entry
                openLegX = Math.Max(x0,
                    Math.Min(x1, _view.SlotToX(_axis.SlotOf(_linked.ReenterTimeT.Value) + 0.5)));
            if (ChartLinkedTradeRules.RewardPerShare(_linked, LastClose) > 0 && x1 > openLegX)
                dc.DrawRectangle(profitFill, null,
                    new Rect(openLegX, Math.Min(rewardBasisY, rewardY), x1 - openLegX,
                        Math.Abs(rewardY - rewardBasisY)));
        }

        private void DrawLinkedTradeOver(DrawingContext dc, double dpi)
        {
            // Chips and hit areas are rebuilt on each paint.
            LinkedRiskChip = LinkedRewardChip = LinkedProfitChip = LinkedSignalChip = Rect.Empty;
            LinkedReentryDot = LinkedExitDot = Rect.Empty;
            LinkedProfitEdge = null;
            _linkedHits.Clear();
            ForgetLinkedChipMarks();
            UpdateStopTouches();
            if (!LinkedDrawable) return;
            var profit = ComputeProfitEdge();
            LinkedProfitEdge = profit;
            var tip = ChartLinkedTradeRules.Tooltip(_linked, LastClose);
            var plotW = _view.PlotWidth;
            LinkedSpan(out var spanX0, out var spanX1);
            var x0 = Math.Max(0, spanX0);
            var x1 = Math.Min(plotW, spanX1);
            // Entry and stop y are snapped with Crisp before the rules and hit areas are laid out.
            var entryY = Crisp(_view.PriceToY(_linked.EntryPrice));
            // The entry hit area is a 20 px square on the entry point, kept while the entry is up
            // to 10 px off either plot edge, and it uses the entry-specific tooltip.
            var stopY = Crisp(_view.PriceToY(_linked.StopPrice));
            // Entry hit area; entry and stop rules across the span.
            if (spanX0 >= -10 && spanX0 <= plotW + 10)
                _linkedHits.Add(new KeyValuePair<Rect, string>(new Rect(spanX0 - 10, entryY - 10, 20, 20),
                    ChartLinkedTradeRules.EntryTooltip(_linked)));
            // Rules are drawn only over a non-empty visible span; each rule gets an 8 px tall
            // hover band centered on it.
            if (x1 > x0)
            {
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(LinkedLineAlpha, 37, 99, 235)), LinkedLineWidth),
                    new Point(x0, entryY), new Point(x1, entryY));
                dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(LinkedLineAlpha, 239, 68, 68)), LinkedLineWidth),
                    new Point(x0, stopY), new Point(x1, stopY));
                if (profit.HasValue)
                {
                    var profitLineY = Crisp(_view.PriceToY(profit.Value));
                    dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(LinkedLineAlpha, 34, 197, 94)), LinkedLineWidth),
                        new Point(x0, profitLineY), new Point(x1, profitLineY));
                    // The profit edge rule's hover band.
                    _linkedHits.Add(new KeyValuePair<Rect, string>(
                        new Rect(x0, profitLineY - 4, x1 - x0, 8), tip));
                }
                _linkedHits.Add(new KeyValuePair<Rect, string>(new Rect(x0, entryY - 4, x1 - x0, 8), tip));
                _linkedHits.Add(new KeyValuePair<Rect, string>(new Rect(x0, stopY - 4, x1 - x0, 8), tip));
            }
            // Entry marker: blue dot with the signal chip.
            if (spanX0 >= 0 && spanX0 <= plotW)
            {
                // The blue entry dot and signal chip are drawn only when the entry x lies inside
                // the plot; the chip goes to the front of the hit list.
                dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(37, 99, 235)),
                    new Pen(Brushes.White, 1), new Point(spanX0, entryY), 4.5, 4.5);
                var signalChip = DrawLinkedSignalChip(dc, spanX0, entryY, tip);
                LinkedSignalChip = signalChip;
                if (!signalChip.IsEmpty) AddChipHit(_linkedHits, signalChip, tip);
            }
            // Exit marker: win/loss dot at exit price, with a dashed vertical
            // to the entry rule.
            if (!_linked.IsOpen)
            {
                // Closed trades need both ExitDrawTimeT and ExitPrice. Zero P/L counts as a win
                // (green); e.g. a short entered at 50 and exited at 52 gives -2 and a red dot.
                var exitX = _view.SlotToX(_axis.SlotOf(_linked.ExitDrawTimeT.Value) + 0.5);
                var exitY = _view.PriceToY(_linked.ExitPrice.Value);
                var pl = _linked.IsLong
                    ? _linked.ExitPrice.Value - _linked.EntryPrice
                    : _linked.EntryPrice - _linked.ExitPrice.Value;
                Brush dot = new SolidColorBrush(pl >= 0
                    ? Color.FromRgb(34, 197, 94) : Color.FromRgb(239, 68, 68));
                if (exitX >= 0 && exitX <= plotW)
                {
                    dc.DrawEllipse(dot, new Pen(Brushes.White, 1.5), new Point(exitX, exitY), 5, 5);
                    // LinkedExitDot records the 10 px dot, while its hover area is a larger 16 px
                    // square.
                    LinkedExitDot = new Rect(exitX - 5, exitY - 5, 10, 10);
                    dc.DrawLine(new Pen(dot, 1) { DashStyle = new DashStyle(new[] { 3.0, 3.0 }, 0) },
                        new Point(exitX, entryY), new Point(exitX, exitY));
                    _linkedHits.Add(new KeyValuePair<Rect, string>(
                        new Rect(exitX - 8, exitY - 8, 16, 16), tip));
                }
            }
            // Re-entry marker (yellow) after a stop-out.
            if (_linked.ReentryActive)
            {
                var rx = _view.SlotToX(_axis.SlotOf(_linked.ReenterTimeT.Value) + 0.5);
                var ry = _view.PriceToY(_linked.ReenterPrice.Value);
                // The re-entry dot needs both coordinates in the plot; the exit dot checks only x.
                if (rx >= 0 && rx <= plotW && ry >= 0 && ry <= _view.PlotHeight)
                {
                    dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(250, 204, 21)),
                        new Pen(Brushes.White, 1.5), new Point(rx, ry), 5.5, 5.5);
                    LinkedReentryDot = new Rect(rx - 5.5, ry - 5.5, 11, 11);
                    _linkedHits.Add(new KeyValuePair<Rect, string>(
                        new Rect(rx - 8, ry - 8, 16, 16), tip));
                }
            }

            // Chips are 20 px tall with 6 px side padding at Scale 1, and Scale is floored at 0.5.
            var scale = Math.Max(0.5, Scale);
            var h = Math.Round(20 * scale);
            var pad = Math.Round(6 * scale);
            var riskText = _theme.Format(ChartLinkedTradeRules.RiskText(_linked), Brushes.White, bold: true, dpi: dpi);
            // While losing, the gain chip shows the best price since the risk
            // clock started; it is hidden when that gain is not positive.
            var losing = ChartLinkedTradeRules.IsLosing(_linked, LastClose);
            var best = losing ? ComputeBestPrice() : null;
            var placedFallback = !losing
                || (best.HasValue && ChartLinkedTradeRules.MaxGainPerShare(_linked, best.Value) > 0);
            // The reward chip is green while losing or when the reward at the newest close is zero
            // or more, red otherwise.
            Brush rewardFill = new SolidColorBrush(losing
                || ChartLinkedTradeRules.RewardPerShare(_linked, LastClose) >= 0
                ? LinkedChipColor(21, 128, 61) : LinkedChipColor(185, 28, 28));
            var rewardText = _theme.Format(
                losing && best.HasValue
                    ? ChartLinkedTradeRules.MaxGainText(_linked, best.Value)
                    : ChartLinkedTradeRules.RewardText(_linked, LastClose),
                Brushes.White, bold: true, dpi: dpi);
            // Chips are right-aligned near the band's end but kept 70 scaled px inside the plot;
            // e.g. plot width 900, Scale 1, band end 500 and chip width 120 give a right edge of
            // min(830, 490) = 490.
            var chipW = Math.Max(rewardText.Width, riskText.Width) + 2 * pad + 8;
            var right = Math.Min(plotW - Math.Round(70 * scale), Math.Max(chipW, (x1 - 10)));
            var rewardPrice = losing && best.HasValue
                ? best.Value : ChartLinkedTradeRules.RewardPrice(_linked, LastClose);
            var rewardChipY = _view.PriceToY(rewardPrice);
            var upTrade = _linked.TargetPrice > _linked.EntryPrice;
            // The risk chip sits just below the stop for a long and just above it for a short, its
            // edge 3 px from the rule.
            var riskBox = LinkedChipBox(riskText, right,
                stopY + (_linked.IsLong ? h / 2 + 3 : -h / 2 - 3), h, pad);
            var basisY = _view.PriceToY(ChartLinkedTradeRules.RewardBasis(_linked));
            // The reward chip goes on the far side of its price from the reward basis: above when
            // the reward price is higher on screen.
            var rewardBox = placedFallback
                ? LinkedChipBox(rewardText, right,
                    rewardChipY + (rewardChipY < basisY ? -h / 2 - 3 : h / 2 + 3), h, pad)
                : Rect.Empty;
            LinkedRiskChip = DrawLinkedChip(dc, riskText, new SolidColorBrush(LinkedChipColor(185, 28, 28)),
                riskBox, h, pad);
            // The profit-edge chip, moved off the reward chip when they overlap.
            if (profit.HasValue)
            {
                // The profit chip goes above its rule for an upward trade and below it otherwise.
                // On overlap it first moves past the reward chip on the same side; if clamping
                // still leaves an overlap, it moves to the other side. An empty reward box
                // intersects nothing, so no move happens.
                var profitTextV = _theme.Format(ChartLinkedTradeRules.ProfitText(_linked, profit.Value),
                    Brushes.White, bold: true, dpi: dpi);
                var profitChipY = _view.PriceToY(profit.Value);
                var side = upTrade ? -1 : 1;
                var profitBoxV = LinkedChipBox(profitTextV, right,
                    profitChipY + side * (h / 2 + 3), h, pad);
                if (profitBoxV.IntersectsWith(rewardBox))   // slide off the reward chip
                {
                    var clear = LinkedChipBox(profitTextV, right,
                        (side < 0 ? rewardBox.Top : rewardBox.Bottom) + side * (h / 2 + 3), h, pad);
                    profitBoxV = clear.IntersectsWith(rewardBox)
                        ? LinkedChipBox(profitTextV, right,
                            (side < 0 ? rewardBox.Bottom : rewardBox.Top) - side * (h / 2 + 3), h, pad)
                        : clear;
                }
                LinkedProfitChip = DrawLinkedChip(dc, profitTextV,
                    new SolidColorBrush(LinkedChipColor(21, 128, 61)), profitBoxV, h, pad);
            }
            // The reward chip is drawn after the profit chip, so it paints on top if they still
            // overlap.
            LinkedRewardChip = placedFallback
                ? DrawLinkedChip(dc, rewardText, rewardFill, rewardBox, h, pad)
                : Rect.Empty;
            // These chip areas are appended at the end, behind the signal chip inserted at the
            // front.
            foreach (var chip in new[] { LinkedRiskChip, LinkedProfitChip, LinkedRewardChip })
                if (!chip.IsEmpty) _linkedHits.Add(new KeyValuePair<Rect, string>(chip, tip));
        }

        /// <summary>Entry price tag on the price axis, in the entry color.</summary>
        private void DrawLinkedTradeTags(DrawingContext dc, double dpi)
        {
            // The entry tag is skipped when the entry price is off the visible range; decimals
            // follow the axis step with a minimum of 2.
            if (!LinkedDrawable) return;
            var y = _view.PriceToY(_linked.EntryPrice);
            if (y < 0 || y > _view.PlotHeight) return;
            var step = AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh, _view.PlotHeight, PriceTickPixels);
            DrawAxisTag(dc, y, AxisTicks.FormatPrice(_linked.EntryPrice,
                    Math.Max(2, AxisTicks.DecimalsFor(step))),
                new SolidColorBrush(EntryColor), dpi);
        }

        private Rect LinkedChipBox(FormattedText text, double right, double centerY, double h, double padX)
        {
            // The chip is centered on centerY but clamped 2 px inside the plot vertically,
            // right-aligned at right with its left edge at least 2, then moved off the last
            // candle.
            var top = Math.Max(2, Math.Min(_view.PlotHeight - h - 2, centerY - h / 2));
            // Chips are moved off the last candle.
            return OffLastCandle(
                new Rect(Math.Max(2, right - text.Width - 2 * padX), top, text.Width + 2 * padX, h), true);
        }

        private Rect DrawLinkedChip(DrawingContext dc, FormattedText text, Brush fill,
            Rect box, double h, double padX)
        {
            // The returned box is what callers store as the chip's hit rect.
            dc.DrawRoundedRectangle(fill, null, box, 3, 3);
            dc.DrawText(text, new Point(box.Left + padX, box.Top + (h - text.Height) / 2));
            return box;
        }

        public double TotalPlotHeight => _totalHeight;

        /// <summary>
        /// Axis sizes are subtracted from the element size, and each side is clamped at zero for
        /// small layouts.
        /// </summary>
        public Size PlotArea => new Size(
            Math.Max(0, ActualWidth - PriceAxisPx),
            Math.Max(0, ActualHeight - TimeAxisPx));

        public void SetIndicators(IList<IndicatorSeries> series, IndicatorValues values)
        {
            // A null values object is replaced with an empty one, and a null series list leaves no
            // overlays and no sub-panes.
            _indicatorValues = values ?? new IndicatorValues();
            _tiWaveVersion++;
            _overlaySeries = new List<IndicatorSeries>();
            _subPanes.Clear();
            var byPane = new Dictionary<string, SubPane>();
            if (series != null)
                foreach (var s in series)
                {
                    // Series whose owner has no pane of its own become price overlays; the others
                    // are grouped by owner InstanceId, so one owner's series share a pane and
                    // panes keep first-seen order.
                    if (!s.Owner.OwnPane) { _overlaySeries.Add(s); continue; }
                    if (!byPane.TryGetValue(s.Owner.InstanceId, out var pane))
                    {
                        pane = new SubPane { Key = s.Owner.InstanceId, Title = s.Owner.Title };
                        byPane[pane.Key] = pane;
                        _subPanes.Add(pane);
                    }
                    pane.Series.Add(s);
                }
            // Layout must be recomputed before the repaint, since the new sub-pane list changes
            // the main plot height.
            ComputeLayout();
            RenderAll();
        }

        /// <summary>Repaints after the indicator values changed in place.</summary>
        public void RefreshIndicators()
        {
            // The version bump comes before the repaint, then TiWaveDataChanged is called.
            _tiWaveVersion++;
            RenderAll();
            TiWaveDataChanged();
        }

        /// <summary>
        /// Panes without a stored fraction use PaneLayout's default sub-pane fraction.
        /// </summary>
        private double FractionOf(string key)
            => _paneFractions.TryGetValue(key, out var f) ? f : PaneLayout.DefaultSubFraction;

        private void ComputeLayout()
        {
            // The total height is at least 20 px and the main plot at least 10 px, even when the
            // element is tiny.
            _totalHeight = Math.Max(20, ActualHeight - TimeAxisPx);
            _rects = PaneLayout.Compute(_totalHeight,
                _subPanes.Select(p => FractionOf(p.Key)).ToList());
            _view.PlotHeight = Math.Max(10, _rects.MainHeight);
        }

        private int PaneAt(Point p)
        {
            // The point is first mapped with LayoutOf; the result is -2 outside any pane, -1 in
            // the main plot, or a sub-pane index from 0.
            p = LayoutOf(p);
            if (p.X < 0 || p.X >= _view.PlotWidth || p.Y < 0) return -2;
            if (p.Y < _rects.MainHeight) return -1;
            var i = PaneLayout.SubPaneAt(_rects, p.Y);
            return i >= 0 ? i : -2;
        }
    }
}
