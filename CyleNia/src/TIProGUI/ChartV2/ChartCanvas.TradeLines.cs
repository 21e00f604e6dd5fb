/*
 * Draws an order's price levels on the plot and lets the user drag one of them to a new price.
 * DrawTradeLines draws a horizontal line for each visible level, a connecting rail and a chip
 * showing quantity, P&L and an optional cancel corner. It rebuilds _tradeChips on each pass for
 * hit testing. A drag goes PressTradeLine, then DragTradeLine, then ReleaseTradeLine or
 * CancelTradeLineMove, and keeps its state in _moveId and _movePrice; PriceOf reads that state so
 * the line, chip and rail follow the drag until TradeLineMoveRequested is raised. Separately,
 * DrawAiChip places two-part AI signal chips so they avoid chips already placed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2 {
    public sealed partial class ChartCanvas : FrameworkElement, Drawings.IChartContext {
        /// <summary>
        /// Measures an AI chip as the label text plus padX on each side, plus the value text padded
        /// the same way when a value is given. At scale 1, padX is 6, so a 40 px label and a 30 px
        /// value give 52 + 42 = 94.
        /// </summary>
        private double AiChipWidth(string label, string value, double scale) {
            double padX = Math.Round(6d * scale);
            double dpi = Dpi;
            double width = _theme.Format(label, Brushes.White, true, dpi, 0d).Width + 2d * padX;
            if (!string.IsNullOrEmpty(value)) {
                width += _theme.Format(value, Brushes.White, true, dpi, 0d).Width + 2d * padX;
            }
            return Math.Round(width);
        }

        /// <summary>
        /// Tries vertical offsets in the order 0, +step, -step, +2·step, -2·step and so on, so each
        /// shift tries below before above. The AI-only view allows attempts 0–4 (at most ±2 steps);
        /// otherwise 0–16 (at most ±8 steps). A candidate must stay 2 px inside the plot height and
        /// miss every rect in _aiPlaced.
        /// </summary>
        private Rect ClearOfOtherChips(Rect chip) {
            double step = chip.Height + 2d;
            double plotHeight = _view.PlotHeight;
            int attempt = 0;
            while (attempt <= (_aiOnlyView ? 4 : 16)) {
                double offset = (attempt % 2 == 1 ? 1 : -1) * ((attempt + 1) / 2) * step;
                Rect candidate = new Rect(chip.X, chip.Y + offset, chip.Width, chip.Height);
                if (!(candidate.Top < 2d) && !(candidate.Bottom > plotHeight - 2d)) {
                    bool free = true;
                    foreach (Rect placed in _aiPlaced) {
                        if (placed.IntersectsWith(candidate)) {
                            free = false;
                            break;
                        }
                    }
                    if (free) {
                        return candidate;
                    }
                }
                attempt++;
            }
            // When no slot is free, the AI-only view drops the chip by returning Rect.Empty, while
            // the normal view keeps the first position and accepts the overlap.
            if (!_aiOnlyView) {
                return chip;
            }
            return Rect.Empty;
        }

        /// <summary>
        /// Draws a chip with a filled label part on the left and a white value part on the right,
        /// and returns its rect, or Rect.Empty when nothing was drawn. With a placement planner and
        /// a known anchor, the planner chooses the spot; otherwise the chip is clamped into the
        /// plot and nudged off other chips. kept decides whether the chip occupies space for later
        /// chips and gets a tooltip.
        /// </summary>
        private Rect DrawAiChip(DrawingContext dc, Color color, string label, string value, Brush valueInk, double left, double top, string tip, bool kept = true, double anchorY = double.NaN, double anchorX = double.NaN, ChipRole role = ChipRole.Point, bool above = true, double lineEndX = double.NaN, double marginLeft = double.NaN, Rect? signalBox = null) {
            double scale = Math.Max(0.5, Scale);
            double dpi = Dpi;
            double height = Math.Round(18d * scale);
            double padX = Math.Round(6d * scale);
            string offScale = AiSignalMath.OffScaleMark(anchorY, _view.PlotHeight);
            // A nonempty off-scale mark is put in front of the label, and such chips skip the
            // planner below.
            if (offScale.Length > 0) {
                label = offScale + " " + label;
            }
            Brush fill = new SolidColorBrush(color);
            FormattedText labelText = _theme.Format(label, InkOn(fill), true, dpi, 0d);
            FormattedText valueText = string.IsNullOrEmpty(value) ? null : _theme.Format(value, valueInk ?? ChartTheme.Frozen(Color.FromRgb(11, 17, 22)), true, dpi, 0d);
            double labelWidth = Math.Round(labelText.Width + 2d * padX);
            double valueWidth = valueText == null ? 0d : Math.Round(valueText.Width + 2d * padX);
            // Keeps the whole chip 2 px inside the plot width; if the chip is wider than the plot,
            // the outer Max pins it to x = 2.
            double x = Math.Max(2d, Math.Min(_view.PlotWidth - labelWidth - valueWidth - 2d, Math.Round(left)));
            double y = Math.Max(2d, Math.Min(_view.PlotHeight - height - 2d, Math.Round(top)));
            Rect chip;
            ChipPlan plan = null;
            // The planner is used only when it exists, the anchor is on scale and both anchor
            // coordinates are given; otherwise the fallback path below is used.
            if (_chipPlacement != null && offScale.Length == 0 && !double.IsNaN(anchorX) && !double.IsNaN(anchorY)) {
                plan = _chipPlacement.Place(new Rect(x, y, labelWidth + valueWidth, height), new Point(anchorX, anchorY), role, Math.Round(6d * scale), Math.Round(90d * scale), BodyWidth / 2d, lineEndX, above, marginLeft, signalBox);
                chip = plan.Chip;
                // An empty chip from the planner means there is no room. A dot of radius 3.5·scale
                // is drawn at the anchor instead, and when kept it gets a 16×16 tooltip target
                // centered on the anchor.
                if (chip.IsEmpty) {
                    _chipDots++;
                    double radius = Math.Round(3.5 * scale);
                    Pen outline = new Pen(Brushes.White, 1d);
                    outline.Freeze();
                    dc.DrawEllipse(fill, outline, new Point(anchorX, anchorY), radius, radius);
                    if (kept) {
                        _flagHits.Add(new KeyValuePair<Rect, string>(new Rect(anchorX - 8d, anchorY - 8d, 16d, 16d), tip));
                    }
                    return Rect.Empty;
                }
            } else {
                chip = ClearOfOtherChips(OffLastCandle(new Rect(x, y, labelWidth + valueWidth, height), true));
            }
            // Both paths drop the chip when it is empty or overlaps a reserved area.
            if (chip.IsEmpty || AiSignalMath.HitsAny(chip, _aiReserved)) {
                return Rect.Empty;
            }
            if (kept) {
                _aiPlaced.Add(chip);
                if (_chipPlacement != null) {
                    _chipPlacement.Keep(chip);
                }
            }
            // The dashed leader uses the chip colour at alpha 160, and its endpoints are recorded
            // in _chipLeaders.
            if (plan != null && plan.NeedsLeader) {
                Pen leader = new Pen(new SolidColorBrush(Color.FromArgb(160, color.R, color.G, color.B)), 1d);
                leader.DashStyle = new DashStyle(new double[] { 3d, 3d }, 0d);
                leader.Freeze();
                dc.DrawLine(leader, plan.LeaderFrom, plan.LeaderTo);
                _chipLeaders.Add(new KeyValuePair<Point, Point>(plan.LeaderFrom, plan.LeaderTo));
            }
            // The white rounded body is drawn first. The clip then keeps the filled label
            // rectangle inside the rounded corners, and the clip is popped before the text is
            // drawn.
            dc.DrawRoundedRectangle(Brushes.White, new Pen(fill, 1d), chip, 3d, 3d);
            dc.PushClip(new RectangleGeometry(chip, 3d, 3d));
            dc.DrawRectangle(fill, null, new Rect(chip.Left, chip.Top, labelWidth, height));
            dc.Pop();
            dc.DrawText(labelText, new Point(chip.Left + padX, chip.Top + (height - labelText.Height) / 2d));
            if (valueText != null) {
                dc.DrawText(valueText, new Point(chip.Left + labelWidth + padX, chip.Top + (height - valueText.Height) / 2d));
            }
            if (kept) {
                _flagHits.Add(new KeyValuePair<Rect, string>(chip, tip));
            }
            return chip;
        }

        /// <summary>
        /// Builds the tooltip text line by line. Prices use invariant "0.00##", so 12.5 prints as
        /// 12.50 and 12.34567 as 12.3457. A stopped signal reports the fixed -3 stop, and also how
        /// far price went afterwards when ShowsSaved is set; otherwise it reports the current and
        /// maximum gain. Strategy is read through Length, so it must not be null.
        /// </summary>
        private static string SignalTip(AiTrade trade, AiSignalOutcome outcome, string hint = null) {
            string tip = (outcome.IsLong ? "AI Buy Signal" : "AI Sell Signal (Short Sell)") + " - " + trade.Symbol + "\n   Entry\t $" + outcome.Entry.ToString("0.00##", CultureInfo.InvariantCulture);
            if (outcome.Stopped) {
                tip = tip + "\n   Stopped at " + AiSignalMath.Signed(-3d) + " ($" + outcome.Stop.ToString("0.00##", CultureInfo.InvariantCulture) + ")";
                if (outcome.ShowsSaved) {
                    // TrimStart drops a leading plus so the saved amount reads as a plain
                    // magnitude.
                    tip = tip + "\n   It went on to " + AiSignalMath.Signed(AiSignalMath.Gain(outcome.IsLong, outcome.Entry, outcome.Worst)) + ": the stop saved " + AiSignalMath.Signed(outcome.SavedPercent).TrimStart('+');
                }
            } else {
                tip = tip + "\n   Now\t " + AiSignalMath.Signed(outcome.NowPercent) + "\n   Max gain\t " + AiSignalMath.Signed(outcome.MaxGainPercent);
            }
            if (trade.Strategy.Length > 0) {
                tip = tip + "\nStrategy: " + trade.Strategy;
            }
            if (!string.IsNullOrEmpty(hint)) {
                tip = tip + "\n" + hint;
            }
            return tip;
        }

        public event Action<TradeLine> TradeLineCancelRequested;
        public event Action<TradeLine> TradeLineFlattenRequested;
        public event Action<TradeLine> TradeAccountChosen;
        /// <summary>
        /// Carries the dragged line and its new snapped price; FinishTradeLineMove raises it only
        /// for a real change released inside the plot.
        /// </summary>
        public event Action<TradeLine, double> TradeLineMoveRequested;

        /// <summary>
        /// Returns the field's own list reference, so callers see whatever SetTradeLines last
        /// stored.
        /// </summary>
        public IList<TradeLine> TradeLines {
            get {
                return _tradeLines;
            }
        }

        /// <summary>
        /// Hit records from the most recent DrawTradeLines pass, one for each visible line.
        /// </summary>
        public IList<TradeChipHit> TradeChips {
            get {
                return _tradeChips;
            }
        }

        /// <summary>
        /// Replaces the lines, with null treated as empty. A full render runs only when the set of
        /// prices changed or the right chip margin moved by more than half a pixel; otherwise only
        /// the price axis and drawings are redrawn. A hover or drag on a line that no longer exists
        /// is cleared.
        /// </summary>
        public void SetTradeLines(IList<TradeLine> lines) {
            IList<TradeLine> next = lines ?? new TradeLine[0];
            // Compares sorted prices, so a reordering alone is not a change: [10, 12] against [12,
            // 10] is equal, while [10, 12] against [10, 12.5] is a change.
            bool pricesChanged = !_tradeLines.Select(l => l.Price).OrderBy(x => x).SequenceEqual(next.Select(l => l.Price).OrderBy(x => x));
            _tradeLines = next;
            if (_hoverTradeCancel != null && !_tradeLines.Any(l => l.Id == _hoverTradeCancel)) {
                _hoverTradeCancel = null;
            }
            if (_moveId != null && !_tradeLines.Any(l => l.Id == _moveId)) {
                GiveUpTradeLineMove();
            }
            if (pricesChanged || Math.Abs(TradeChipMarginPx - _chipMarginApplied) > 0.5) {
                RenderAll();
                return;
            }
            RenderPriceAxis();
            RenderDrawings();
        }

        /// <summary>
        /// Entry, and any kind not listed, uses EntryColor.
        /// </summary>
        public static Color ColorOf(TradeLineKind kind) {
            switch (kind) {
            case TradeLineKind.Target:
                return TargetColor;
            case TradeLineKind.Stop:
                return StopColor;
            case TradeLineKind.TrailingStop:
                return TrailColor;
            case TradeLineKind.PendingEntry:
                return PendingColor;
            default:
                return EntryColor;
            }
        }

        /// <summary>
        /// A TradeWave line always takes the trailing-stop colour, whatever its kind.
        /// </summary>
        public static Color ColorOf(TradeLine line) {
            if (!line.TradeWave) {
                return ColorOf(line.Kind);
            }
            return TrailColor;
        }

        /// <summary>
        /// Visible when the line's y, at the held price if it is being dragged, lies in [0,
        /// PlotHeight] inclusive.
        /// </summary>
        private bool TradeLineShown(TradeLine line) {
            double y = _view.PriceToY(PriceOf(line));
            return y >= 0d && y <= _view.PlotHeight;
        }

        /// <summary>
        /// The dragged line reports _movePrice, so its drawing, chip and P&amp;L follow the pointer
        /// before any event is raised.
        /// </summary>
        private double PriceOf(TradeLine line) {
            if (_moveId == null || !(line.Id == _moveId)) {
                return line.Price;
            }
            return _movePrice;
        }

        /// <summary>
        /// Width reserved on the right for trade chips; it is 0 when compact, when there are no
        /// lines or when there is no theme. The result is cached under a key built from scale, font
        /// scale, font family and each line's quantity, P&amp;L and corner flag, and is recomputed
        /// only when that key changes.
        /// </summary>
        public double TradeChipMarginPx {
            get {
                if (_compact || _tradeLines.Count == 0 || _theme == null) {
                    return 0d;
                }
                string key = Scale.ToString("R") + "|" + _theme.FontScale.ToString("R") + "|" + _theme.Face.FontFamily.Source + "|" + string.Join(";", _tradeLines.Select(l => l.Quantity + ":" + l.Pnl + ":" + (l.Cancelable || l.Flattenable).ToString()));
                if (key != _chipMarginKey) {
                    double dpi = Dpi;
                    double scale = Math.Max(0.5, Scale);
                    double chipHeight = Math.Round(20d * scale);
                    double padX = Math.Round(6d * scale);
                    // Every P&L section is at least as wide as "-$999.99", so a short value still
                    // reserves that room.
                    double pnlLeast = _theme.Format("-$999.99", Brushes.Black, true, dpi, 0d).Width + 2d * padX;
                    double widest = 0d;
                    foreach (TradeLine line in _tradeLines) {
                        double qtyWidth = _theme.Format(line.Quantity.Length > 0 ? line.Quantity : "–", Brushes.Black, true, dpi, 0d).Width + 2d * padX;
                        double pnlWidth = line.Pnl.Length > 0 ? Math.Max(pnlLeast, _theme.Format(line.Pnl, Brushes.Black, true, dpi, 0d).Width + 2d * padX) : 0d;
                        widest = Math.Max(widest, qtyWidth + pnlWidth + (line.Cancelable || line.Flattenable ? chipHeight : 0d));
                    }
                    // The widest chip plus the scaled time-axis height and bubble size, rounded
                    // up. At scale 1 with padX 6, a 20 px quantity (32), the P&L floor of say 50
                    // px (62) and a 20 px corner give 114 before the two additions.
                    _chipMarginPx = Math.Ceiling(widest + Math.Round(TimeAxisHeight * scale) + Math.Round(BubbleLeastSize * scale));
                    _chipMarginKey = key;
                }
                return _chipMarginPx;
            }
        }

        /// <summary>
        /// Returns a chip center y for each line, in the order of shown. The first pass walks top
        /// to bottom and pushes each chip down to at least chipHeight + 2 below the previous one.
        /// The second pass walks bottom up and caps the k-th chip from the bottom at PlotHeight −
        /// h/2 − 1 − k·step. With height 20 (step 22), ys 100, 105, 200 become 100, 122, 200; ys
        /// 280, 285 in a 300 px plot become 267, 289.
        /// </summary>
        private List<double> ChipYs(List<TradeLine> shown, double chipHeight) {
            List<double> ys = shown.Select(l => _view.PriceToY(PriceOf(l))).ToList();
            int[] order = Enumerable.Range(0, shown.Count).OrderBy(i => ys[i]).ToArray();
            double step = chipHeight + 2d;
            for (int n = 1; n < order.Length; n++) {
                if (ys[order[n]] - ys[order[n - 1]] < step) {
                    ys[order[n]] = ys[order[n - 1]] + step;
                }
            }
            for (int n = order.Length - 1; n >= 0; n--) {
                double lowest = _view.PlotHeight - chipHeight / 2d - 1d - (order.Length - 1 - n) * step;
                if (ys[order[n]] > lowest) {
                    ys[order[n]] = lowest;
                }
            }
            return ys;
        }

        /// <summary>
        /// Draws in layers: lines, then the rail, then the chips, then the drag ghosts and the drag
        /// note on top. _tradeChips is cleared first, so no stale hits survive, even when there are
        /// no lines.
        /// </summary>
        private void DrawTradeLines(DrawingContext dc) {
            _tradeChips.Clear();
            if (_tradeLines.Count == 0) {
                return;
            }
            double dpi = Dpi;
            double w = _view.PlotWidth;
            double scale = Math.Max(0.5, Scale);
            List<TradeLine> shown = _tradeLines.Where(TradeLineShown).ToList();
            double chipHeight = Math.Round(20d * scale);
            double padX = Math.Round(6d * scale);
            double chipRight = w - Math.Round(TimeAxisHeight * scale);
            List<double> chipYs = ChipYs(shown, chipHeight);
            foreach (TradeLine line in shown) {
                // Inactive lines get no horizontal line but still get a grey chip below.
                if (!line.Inactive) {
                    Color color = ColorOf(line);
                    bool held = _moveId != null && line.Id == _moveId;
                    // Alpha is 80 for taken, 200 for soft and 235 otherwise. Width is 2.4 for the
                    // held line, 1.5 for an entry and 1 for the rest. Soft lines dash 3-3, and
                    // pending lines dash 6-3.
                    Pen pen = new Pen(new SolidColorBrush(Color.FromArgb(line.Taken ? (byte)80 : line.Soft ? (byte)200 : (byte)235, color.R, color.G, color.B)), held ? 2.4 : line.Kind == TradeLineKind.Entry ? 1.5 : 1d);
                    if (line.Pending || line.Soft) {
                        pen.DashStyle = new DashStyle(new double[] { line.Soft ? 3 : 6, 3d }, 0d);
                    }
                    double y = Crisp(_view.PriceToY(PriceOf(line)));
                    dc.DrawLine(pen, new Point(0d, y), new Point(w, y));
                }
            }
            // The rail joins active, non-pending lines in screen order and needs at least two of
            // them. A segment takes the target colour when either end is a target. Otherwise it
            // takes the colour of the end that is not a stop, preferring the upper end, or the
            // upper end when both are stops; a stop above an entry is drawn in the entry colour.
            double railX = w - Math.Round(BubbleLeastSize * scale);
            List<TradeLine> rail = shown.Where(l => l.Kind != TradeLineKind.PendingEntry && !l.Inactive).OrderBy(l => _view.PriceToY(PriceOf(l))).ToList();
            if (rail.Count >= 2) {
                for (int n = 0; n + 1 < rail.Count; n++) {
                    TradeLine upper = rail[n];
                    TradeLine lower = rail[n + 1];
                    TradeLine lead = upper.Kind != TradeLineKind.Stop && upper.Kind != TradeLineKind.TrailingStop ? upper : lower;
                    if (lead.Kind == TradeLineKind.Stop || lead.Kind == TradeLineKind.TrailingStop) {
                        lead = upper.Kind == TradeLineKind.TrailingStop || upper.Kind == TradeLineKind.Stop ? upper : lower;
                    }
                    Color segment = upper.Kind == TradeLineKind.Target || lower.Kind == TradeLineKind.Target ? ColorOf(TradeLineKind.Target) : ColorOf(lead);
                    dc.DrawLine(new Pen(new SolidColorBrush(segment), 1.5), new Point(railX, _view.PriceToY(PriceOf(upper))), new Point(railX, _view.PriceToY(PriceOf(lower))));
                }
                foreach (TradeLine line in rail) {
                    dc.DrawEllipse(new SolidColorBrush(ColorOf(line)), null, new Point(railX, _view.PriceToY(PriceOf(line))), 3d, 3d);
                }
            }
            Brush chipBack = Brushes.White;
            Brush ink = ChartTheme.Frozen(Color.FromRgb(11, 17, 22));
            // Index n matches chipYs because ChipYs keeps the order of shown.
            for (int n = 0; n < shown.Count; n++) {
                TradeLine line = shown[n];
                Brush fill = new SolidColorBrush(line.Inactive ? Color.FromRgb(107, 114, 128) : ColorOf(line));
                FormattedText qtyText = _theme.Format(line.Quantity.Length > 0 ? line.Quantity : "–", InkOn(fill), true, dpi, 0d);
                string pnl = line.Pnl;
                int pnlSign = line.PnlSign;
                // While dragging, P&L is recomputed at the held price; an empty result keeps the
                // line's own text.
                if (_moveId != null && line.Id == _moveId) {
                    int heldSign;
                    string heldPnl = line.PnlAt(_movePrice, out heldSign);
                    if (heldPnl.Length > 0) {
                        pnl = heldPnl;
                        pnlSign = heldSign;
                    }
                }
                // Green for positive P&L, red for negative, plain ink for zero.
                Brush pnlInk = pnlSign > 0 ? ChartTheme.Frozen(Color.FromRgb(21, 128, 61)) : pnlSign < 0 ? ChartTheme.Frozen(Color.FromRgb(185, 28, 28)) : ink;
                FormattedText pnlText = pnl.Length > 0 ? _theme.Format(pnl, pnlInk, true, dpi, 0d) : null;
                double qtyWidth = qtyText.Width + 2d * padX;
                double pnlWidth = pnlText == null ? 0d : pnlText.Width + 2d * padX;
                double cornerWidth = line.Cancelable || line.Flattenable ? chipHeight : 0d;
                double chipWidth = qtyWidth + pnlWidth + cornerWidth;
                // Right-aligns the chip to the left of the time-axis width, never left of x = 2.
                double x = Math.Max(2d, chipRight - chipWidth);
                double y = Math.Round(chipYs[n] - chipHeight / 2d);
                // x is re-read after OffLastCandle so every inner part follows any shift it made.
                Rect chip = OffLastCandle(new Rect(x, y, chipWidth, chipHeight), true);
                x = chip.Left;
                RectangleGeometry clip = new RectangleGeometry(chip, 3d, 3d);
                // Opacity is 0.45 for taken and 0.7 for inactive, and the push must stay paired
                // with the Pop after the corner is drawn.
                double opacity = line.Taken ? 0.45 : line.Inactive ? 0.7 : 1d;
                if (opacity < 1d) {
                    dc.PushOpacity(opacity);
                }
                dc.DrawRoundedRectangle(chipBack, new Pen(fill, line.ActiveOfSeveral ? 2.4 : 1d), chip, 3d, 3d);
                dc.PushClip(clip);
                dc.DrawRectangle(fill, null, new Rect(x, y, qtyWidth, chipHeight));
                bool hasCorner = line.Cancelable || line.Flattenable;
                // The corner turns pink and the cross turns red when the pointer is on the corner.
                // The cross also shows, in ink, when the pointer is anywhere on the chip. The
                // corner rect is recorded for hits either way.
                bool cornerHover = hasCorner && line.Id == _hoverTradeCancel;
                bool showCross = hasCorner && (cornerHover || line.Id == _hoverTradeChip);
                if (cornerHover) {
                    dc.DrawRectangle(ChartTheme.Frozen(Color.FromRgb(254, 226, 226)), null, new Rect(x + qtyWidth + pnlWidth, y, cornerWidth, chipHeight));
                }
                dc.Pop();
                dc.DrawText(qtyText, new Point(x + padX, y + (chipHeight - qtyText.Height) / 2d));
                if (pnlText != null) {
                    dc.DrawText(pnlText, new Point(x + qtyWidth + padX, y + (chipHeight - pnlText.Height) / 2d));
                }
                Rect corner = Rect.Empty;
                if (hasCorner) {
                    corner = new Rect(x + qtyWidth + pnlWidth, y, cornerWidth, chipHeight);
                    double centerX = corner.X + corner.Width / 2d;
                    double centerY = corner.Y + corner.Height / 2d;
                    double arm = Math.Round(3.5 * scale);
                    Pen crossPen = new Pen(cornerHover ? ChartTheme.Frozen(Color.FromRgb(185, 28, 28)) : ink, 1.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                    if (showCross) {
                        dc.DrawLine(crossPen, new Point(centerX - arm, centerY - arm), new Point(centerX + arm, centerY + arm));
                        dc.DrawLine(crossPen, new Point(centerX - arm, centerY + arm), new Point(centerX + arm, centerY - arm));
                    }
                }
                if (opacity < 1d) {
                    dc.Pop();
                }
                // Cancel stays Rect.Empty for chips without a corner.
                _tradeChips.Add(new TradeChipHit { Line = line, Chip = chip, Cancel = corner });
            }
            DrawMoveGhosts(dc, dpi, w, scale, chipHeight, padX);
            DrawMoveNote(dc, dpi, w, scale, chipHeight, padX);
        }

        /// <summary>
        /// null when no line is being dragged.
        /// </summary>
        public string HeldTradeLineId {
            get {
                return _moveId;
            }
        }

        public double HeldTradeLinePrice {
            get {
                return _movePrice;
            }
        }

        /// <summary>
        /// Null becomes empty, and only the price axis and drawings are redrawn.
        /// </summary>
        public void SetMoveGhosts(IList<MoveGhost> ghosts) {
            _moveGhosts = ghosts ?? new MoveGhost[0];
            RenderPriceAxis();
            RenderDrawings();
        }

        public IList<MoveGhost> MoveGhosts {
            get {
                return _moveGhosts;
            }
        }

        /// <summary>
        /// Looks at chips first. A chip hit on a non-movable or inactive line, or in the corner of
        /// a cancelable line, returns null without falling back to the lines. Otherwise it picks
        /// the movable, active, visible line nearest in y within 6 px; the start value lets exactly
        /// 6 count, and on ties the later line wins.
        /// </summary>
        private TradeLine MovableLineAt(Point p) {
            TradeChipHit hit = TradeChipAt(p);
            if (hit != null) {
                if (!hit.Line.Movable || hit.Line.Inactive || hit.Line.Cancelable && hit.Cancel.Contains(p)) {
                    return null;
                }
                return hit.Line;
            }
            if (p.X < 0d || p.X > _view.PlotWidth) {
                return null;
            }
            TradeLine nearest = null;
            double best = 6.000000001;
            foreach (TradeLine line in _tradeLines) {
                if (line.Movable && !line.Inactive && TradeLineShown(line)) {
                    double distance = Math.Abs(_view.PriceToY(PriceOf(line)) - p.Y);
                    if (distance <= best) {
                        nearest = line;
                        best = distance;
                    }
                }
            }
            return nearest;
        }

        /// <summary>
        /// Starts only on a single click with no exit arm, no drag in progress and a grabbable
        /// spot. _moveGrab keeps the pointer-to-line offset so the line does not jump to the
        /// pointer.
        /// </summary>
        private bool BeginTradeLineMove(Point p, int clickCount) {
            if (clickCount != 1 || _exitArm != ExitArm.None || _moveId != null || !CanGrabMarkerAt(p)) {
                return false;
            }
            TradeLine line = MovableLineAt(p);
            if (line == null) {
                return false;
            }
            _moveId = line.Id;
            _movePrice = line.Price;
            _movePressY = p.Y;
            _moveGrab = p.Y - _view.PriceToY(line.Price);
            _moveStarted = false;
            _moveHeldAtBound = false;
            RenderPriceAxis();
            RenderDrawings();
            return true;
        }

        /// <summary>
        /// Does nothing until the pointer passes the slop distance. The line y is the pointer minus
        /// the grab offset, clamped to the plot (grab 3 and pointer 103 give y 100), and is then
        /// snapped. Non-positive prices are ignored.
        /// </summary>
        private void MoveTradeLineTo(Point p) {
            if (!_moveStarted) {
                if (!TradeLineMove.PastSlop(_movePressY, p.Y)) {
                    return;
                }
                _moveStarted = true;
            }
            double y = Math.Max(0d, Math.Min(_view.PlotHeight, p.Y - _moveGrab));
            double price = TradeLineMove.Snap(_view.YToPrice(y));
            if (price <= 0d) {
                return;
            }
            TradeLine line = _tradeLines.FirstOrDefault(l => l.Id == _moveId);
            if (line != null) {
                // A zero floor and a zero ceiling both mean there are no bounds. _moveHeldAtBound
                // is set when clamping moved the price by at least the minimum change, which
                // selects the note's limit text.
                if (line.MoveFloor > 0d || line.MoveCeiling > 0d) {
                    double clamped = TradeLineMove.ClampStop(price, line.MoveFloor, line.MoveCeiling);
                    _moveHeldAtBound = Math.Abs(clamped - price) >= TradeLineMove.MinChange(price);
                    price = clamped;
                }
            }
            _movePrice = price;
            RenderPriceAxis();
            RenderDrawings();
        }

        /// <summary>
        /// Abandons the drag without raising any event and returns the mode to idle if it was a
        /// trade-line drag.
        /// </summary>
        private void GiveUpTradeLineMove() {
            if (_moveId == null) {
                return;
            }
            _moveId = null;
            if (_mode == Mode.TradeLine) {
                _mode = Mode.None;
            }
            if (IsMouseCaptured) {
                ReleaseMouseCapture();
            }
            RenderPriceAxis();
            RenderDrawings();
        }

        /// <summary>
        /// Clears the drag and redraws before raising the event, so the handler sees no held line.
        /// The event fires only when the release is inside the plot, the line still exists and the
        /// price really changed.
        /// </summary>
        private void FinishTradeLineMove(Point p) {
            string id = _moveId;
            double price = _movePrice;
            bool inPlot = IsInPlot(p) && p.X >= 0d && p.Y >= 0d;
            _moveId = null;
            TradeLine line = id == null ? null : _tradeLines.FirstOrDefault(l => l.Id == id);
            RenderPriceAxis();
            RenderDrawings();
            if (!inPlot || line == null || !TradeLineMove.IsChange(line.Price, price)) {
                return;
            }
            Action<TradeLine, double> handler = TradeLineMoveRequested;
            if (handler != null) {
                handler(line, price);
            }
        }

        /// <summary>
        /// Sets Mode.TradeLine only when a drag actually began; false leaves the press for other
        /// handlers.
        /// </summary>
        public bool PressTradeLine(Point p, int clickCount) {
            if (!BeginTradeLineMove(p, clickCount)) {
                return false;
            }
            _mode = Mode.TradeLine;
            return true;
        }

        public void DragTradeLine(Point p) {
            if (_moveId != null) {
                MoveTradeLineTo(p);
            }
        }

        /// <summary>
        /// Ignored unless a trade-line drag is in progress.
        /// </summary>
        public void ReleaseTradeLine(Point p) {
            if (_mode != Mode.TradeLine) {
                return;
            }
            _mode = Mode.None;
            if (IsMouseCaptured) {
                ReleaseMouseCapture();
            }
            FinishTradeLineMove(p);
        }

        public void CancelTradeLineMove() {
            GiveUpTradeLineMove();
        }

        /// <summary>
        /// True only while idle with no exit arm and a movable line under p.
        /// </summary>
        private bool OverMovableLine(Point p) {
            return _mode == Mode.None && _exitArm == ExitArm.None && CanGrabMarkerAt(p) && MovableLineAt(p) != null;
        }

        /// <summary>
        /// For each ghost inside the plot, draws a dotted line at its target price and a "moving
        /// to" label just above that line. The label's right edge sits 150·scale px left of the
        /// chip column, and it is clamped into the plot.
        /// </summary>
        private void DrawMoveGhosts(DrawingContext dc, double dpi, double w, double scale, double h, double padX) {
            foreach (MoveGhost ghost in _moveGhosts) {
                double y = _view.PriceToY(ghost.To);
                if (!(y < 0d) && !(y > _view.PlotHeight)) {
                    Color color = ColorOf(ghost.Kind);
                    Pen pen = new Pen(new SolidColorBrush(Color.FromArgb(200, color.R, color.G, color.B)), 1.5);
                    pen.DashStyle = new DashStyle(new double[] { 2d, 3d }, 0d);
                    double lineY = Crisp(y);
                    dc.DrawLine(pen, new Point(0d, lineY), new Point(w, lineY));
                    Brush fill = new SolidColorBrush(Color.FromArgb(235, color.R, color.G, color.B));
                    FormattedText text = _theme.Format("moving to " + TradeLineMove.PriceText(ghost.To), InkOn(fill), true, dpi, 0d);
                    double right = w - Math.Round(TimeAxisHeight * scale) - Math.Round(150d * scale);
                    Rect box = OffLastCandle(new Rect(Math.Max(2d, right - text.Width - 2d * padX), Math.Max(2d, Math.Min(_view.PlotHeight - h - 2d, Math.Round(lineY - h - 2d))), text.Width + 2d * padX, h), true);
                    dc.DrawRoundedRectangle(fill, null, box, 3d, 3d);
                    dc.DrawText(text, new Point(box.Left + padX, box.Top + (h - text.Height) / 2d));
                }
            }
        }

        /// <summary>
        /// The note text is chosen in order: past the last price, then held at a bound, then
        /// changed, then the default prompt. A past-last note gets an amber fill.
        /// </summary>
        private void DrawMoveNote(DrawingContext dc, double dpi, double w, double scale, double h, double padX) {
            if (_moveId == null) {
                return;
            }
            TradeLine line = _tradeLines.FirstOrDefault(l => l.Id == _moveId);
            if (line == null) {
                return;
            }
            double y = _view.PriceToY(_movePrice);
            bool changed = TradeLineMove.IsChange(line.Price, _movePrice);
            bool isStop = line.Kind == TradeLineKind.Stop || line.Kind == TradeLineKind.TrailingStop;
            // Stops are tested with the opposite side (!Buy) through StopPastLast, and other kinds
            // with their own side through PastLast; neither is tested until the price has changed.
            bool pastLast = changed && (isStop ? TradeLineMove.StopPastLast(!line.Buy, _movePrice, LastClose) : TradeLineMove.PastLast(line.Buy, _movePrice, LastClose));
            string note = TradeLineMove.PriceText(_movePrice) + (pastLast ? isStop ? "   past the last price: it is hit at once   (Esc cancels)" : "   past the last price: it fills at once   (Esc cancels)" : _moveHeldAtBound ? "   the stop cannot go further than this   (Esc cancels)" : changed ? "   release to move   (Esc cancels)" : "   drag to change the price   (Esc cancels)");
            Brush fill = new SolidColorBrush(pastLast ? Color.FromRgb(217, 119, 6) : ColorOf(line));
            FormattedText text = _theme.Format(note, InkOn(fill), true, dpi, 0d);
            double right = w - Math.Round(TimeAxisHeight * scale) - Math.Round(150d * scale);
            Rect box = OffLastCandle(new Rect(Math.Max(2d, right - text.Width - 2d * padX), Math.Max(2d, Math.Min(_view.PlotHeight - h - 2d, Math.Round(Crisp(y) - h - 2d))), text.Width + 2d * padX, h), true);
            dc.DrawRoundedRectangle(fill, null, box, 3d, 3d);
            dc.DrawText(text, new Point(box.Left + padX, box.Top + (h - text.Height) / 2d));
        }
    }
}
