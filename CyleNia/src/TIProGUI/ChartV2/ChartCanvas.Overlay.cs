/*
 * Renders the canvas's drawing and overlay layers and turns mouse input into chart actions.
 * RenderDrawings fills the drawing layer with markers, trade and exit visuals, linked items and
 * user drawings clipped to the plot, then adds their axis tags outside the clip. RenderOverlay
 * fills the overlay layer with the crosshair, legends, change label and earnings bubble, and
 * OnMouseMove calls it after every move. OnMouseDown sorts the press by RegionAt and sets _mode,
 * and later moves dispatch on that shared _mode. Each render call reopens its layer with
 * RenderOpen, so it replaces everything the layer showed before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.TIProGUI.ChartV2.Drawings;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed partial class ChartCanvas : FrameworkElement, IChartContext
    {
        /// <summary>
        /// Rebuilds the whole drawing layer. Plot content goes in first and axis tags last, so the
        /// tags are painted over anything that reaches the axes.
        /// </summary>
        private void RenderDrawings()
        {
            using DrawingContext dc = _drawingLayer.RenderOpen();
            // The return comes after RenderOpen, so with no store or no symbol the layer is closed
            // empty and earlier drawings are cleared.
            if (_store == null || _symbol.Length == 0) return;
            double dpi = this.Dpi;
            ChartDrawing? preview = _controller.Preview;
            // Filled inside the plot callback so the axis-tag pass below can reuse each drawing's
            // built shape instead of rebuilding it.
            var shapes = new List<KeyValuePair<ChartDrawing, DrawingShape>>();
            Guid? selected = _controller.SelectedId;
            OnBoard(dc, plot =>
            {
                // The clip keeps markers, trade lines and drawings inside PlotRect. The Pop at the
                // end of the callback removes it.
                plot.PushClip(new RectangleGeometry(PlotRect));
                DrawMarkers(plot);
                DrawTradeLines(plot);
                DrawExitPlan(plot, dpi);
                DrawExitButtons(plot);
                DrawLinkedTradeOver(plot, dpi);
                DrawLinkedAlertOver(plot, dpi);
                var list = new List<ChartDrawing>();
                foreach (ChartDrawing d in _store.For(_symbol))
                {
                    if (!d.Visible) continue;
                    // A stored drawing whose Id matches the preview is skipped, so only the
                    // in-progress version is drawn.
                    if (preview != null && preview.Id == d.Id) continue;
                    list.Add(d);
                }
                // The preview is added after the store's drawings regardless of its Visible flag,
                // so it is painted on top.
                if (preview != null) list.Add(preview);
                foreach (ChartDrawing d in list)
                {
                    DrawingShape shape = DrawingGeometry.Build(d, _view, _axis);
                    shapes.Add(new KeyValuePair<ChartDrawing, DrawingShape>(d, shape));
                    DrawShape(plot, d, shape);
                }
                foreach (KeyValuePair<ChartDrawing, DrawingShape> kv in shapes)
                {
                    // The preview always shows handles. A selected drawing shows them only when it
                    // is not locked.
                    if ((preview != null && kv.Key.Id == preview.Id) ||
                        (selected.HasValue && kv.Key.Id == selected.Value && !kv.Key.Locked))
                        DrawHandles(plot, kv.Key, kv.Value);
                }
                // The snap ring has radius 6 and no fill, so the content under it stays visible.
                if (_controller.SnapIndicator != null)
                    plot.DrawEllipse(null, new Pen(_theme.Text, 1.5), _controller.SnapIndicator.Value, 6, 6);
                plot.Pop();
            });
            // Drawn on the unclipped context so tags can sit in the price and time axis areas.
            foreach (KeyValuePair<ChartDrawing, DrawingShape> kv in shapes)
                DrawAxisTags(dc, kv.Key, selected, dpi);
            DrawMarkerTags(dc, dpi);
            DrawTradeLineTags(dc, dpi);
            DrawExitPlanTags(dc, dpi);
            DrawLinkedTradeTags(dc, dpi);
            DrawLinkedAlertTag(dc, dpi);

        }
        /// <summary>
        /// Builds the bell icon from path data. Freezing makes the geometry immutable, so one
        /// instance can be shared by every marker draw.
        /// </summary>
        private static Geometry MakeBell()
        {
            Geometry bell = Geometry.Parse(
                "M6,0.8 C3.6,0.8 2.2,2.6 2.2,5 L2.2,8.2 L0.8,10.2 L11.2,10.2 L9.8,8.2 L9.8,5 C9.8,2.6 8.4,0.8 6,0.8 Z M4.4,11 A1.7,1.7 0 0 0 7.6,11 Z");
            bell.Freeze();
            return bell;
        }
        /// <summary>
        /// Each shown marker gets a dashed 6-on/3-off line across the plot width and a bell icon.
        /// The line is 2 px instead of 1 while the marker is hovered or being dragged.
        /// </summary>
        private void DrawMarkers(DrawingContext dc)
        {
            double w = _view.PlotWidth;
            foreach (PriceMarker m in _markers)
            {
                double y = _view.PriceToY(MarkerPrice(m));
                if (!MarkerShown(m)) continue;
                var color = ParseColor(m.Color);
                bool hot = m == _hoverMarker || m == _dragMarker;
                var pen = new Pen(new SolidColorBrush(color), hot ? 2 : 1)
                {
                    DashStyle = new DashStyle(new double[] { 6, 3 }, 0)
                };
                double yy = Crisp(y);
                dc.DrawLine(pen, new Point(0, yy), new Point(w, yy));
                // Places the icon's origin 26 px left of the plot's right edge. The -6.5 roughly
                // centres the bell, whose path spans about 13 units vertically, on the line.
                var t = new TranslateTransform(w - 26, yy - 6.5);
                dc.PushTransform(t);
                dc.DrawGeometry(new SolidColorBrush(color), null, BellIcon);
                dc.Pop();
            }
        }
        /// <summary>
        /// Puts a price tag on the axis for each shown marker, coloured like the marker. Markers
        /// whose y lies below the plot's bottom get no tag.
        /// </summary>
        private void DrawMarkerTags(DrawingContext dc, double dpi)
        {
            if (_markers.Count == 0) return;
            double step = AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh, _view.PlotHeight, PriceTickPixels);
            // At least two decimals are shown. A coarse step for which DecimalsFor gives 0 still
            // yields tags like 101.25.
            int decimals = Math.Max(2, AxisTicks.DecimalsFor(step));
            foreach (PriceMarker m in _markers)
            {
                double p = MarkerPrice(m);
                double y = _view.PriceToY(p);
                if (!MarkerShown(m) || y > _view.PlotHeight) continue;
                DrawAxisTag(dc, y, AxisTicks.FormatPrice(p, decimals), new SolidColorBrush(ParseColor(m.Color)), dpi);
            }
        }
        /// <summary>
        /// Draws one user drawing from its built shape. Hovering adds 1 px to the style width, and
        /// the round caps turn the 1-on/3-off dotted pattern into dots.
        /// </summary>
        private void DrawShape(DrawingContext dc, ChartDrawing d, DrawingShape shape)
        {
            System.Windows.Media.Color color = ParseColor(d.Style.Color);
            bool hover = _controller.HoverId != null && _controller.HoverId.Value == d.Id;
            System.Windows.Media.Pen pen = new System.Windows.Media.Pen(new SolidColorBrush(color), d.Style.Width + (hover ? 1 : 0));
            pen.StartLineCap = System.Windows.Media.PenLineCap.Round;
            pen.EndLineCap = System.Windows.Media.PenLineCap.Round;
            if (d.Style.Dash == DashStyleKind.Dashed)
                pen.DashStyle = new System.Windows.Media.DashStyle(new double[] { 5, 4 }, 0);
            else if (d.Style.Dash == DashStyleKind.Dotted)
                pen.DashStyle = new System.Windows.Media.DashStyle(new double[] { 1, 3 }, 0);
            if (shape.Fill != null && d.Style.FillOpacity > 0)
            {
                // Fill alpha comes from FillOpacity. For example, 0.2 gives round(51.0) = 51 over
                // the line colour's RGB. The fill is drawn before the lines so the outline stays
                // on top.
                System.Windows.Media.Color fill = System.Windows.Media.Color.FromArgb((byte)Math.Round(255 * d.Style.FillOpacity), color.R, color.G, color.B);
                dc.DrawRectangle(new SolidColorBrush(fill), null, shape.Fill.Value);
            }
            foreach (Point[] seg in shape.Lines) dc.DrawLine(pen, seg[0], seg[1]);
        }
        /// <summary>
        /// Handles are filled circles ringed in the drawing's colour. Edge handles have radius 4
        /// and others 5, plus 1.5 when that handle is hovered on the selected drawing.
        /// </summary>
        private void DrawHandles(DrawingContext dc, ChartDrawing d, DrawingShape shape)
        {
            var line = new Pen(new SolidColorBrush(ParseColor(d.Style.Color)), 2);
            Brush fill = _theme.IsLight ? Brushes.White : _theme.Bg;
            for (int i = 0; i < shape.Handles.Count; i++)
            {
                DrawingHandle h = shape.Handles[i];
                // Requires the selected Id, so a preview that is not also selected never shows an
                // enlarged handle.
                bool hot = _controller.HoverHandle == i && _controller.SelectedId.HasValue && _controller.SelectedId.Value == d.Id;
                double r = (h.IsEdge ? 4 : 5) + (hot ? 1.5 : 0);
                dc.DrawEllipse(fill, line, h.P, r, r);
            }
        }
        /// <summary>
        /// Horizontal lines and rays always get price tags, and any other kind gets them only while
        /// selected. Time tags appear only for the selected drawing. Vertical lines get no price
        /// tag, and horizontal lines get no time tag.
        /// </summary>
        private void DrawAxisTags(DrawingContext dc, ChartDrawing d, Guid? selected, double dpi)
        {
            bool active = selected.HasValue && selected.Value == d.Id;
            bool lineTool = d.Kind == DrawingKind.HorizontalLine || d.Kind == DrawingKind.HorizontalRay;
            if (!active && !lineTool) return;
            var fill = new SolidColorBrush(ParseColor(d.Style.Color));
            double step = AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh, _view.PlotHeight, PriceTickPixels);
            int decimals = AxisTicks.DecimalsFor(step);
            foreach (DrawingAnchor a in d.Anchors)
            {
                if (d.Kind == DrawingKind.VerticalLine) continue;
                double y = _view.PriceToY(a.Price);
                // Anchors scrolled above or below the plot get no tag rather than a tag stuck
                // outside the axis.
                if (y < 0 || y > _view.PlotHeight) continue;
                DrawAxisTag(dc, y, AxisTicks.FormatPrice(a.Price, decimals), fill, dpi);
            }
            if (!active) return;
            foreach (DrawingAnchor a in d.Anchors)
            {
                if (d.Kind == DrawingKind.HorizontalLine) continue;
                double slot = _axis.SlotOf(a.TimeT);
                double x = _view.SlotToX(slot);
                if (x < 0 || x > _view.PlotWidth) continue;
                // Without a flat plane, the flat x is mapped through the plane so the tag lines up
                // with what is drawn.
                if (!_plane.IsFlat) x = _plane.Map(x, 0).X;
                string text = AxisTicks.CrosshairTime(_axis, slot);
                FormattedText ft = _theme.Format(text, Brushes.White, true, dpi);
                // Centres the tag on x, clamped to the plot. With PlotWidth 800, a 60 px text and
                // x 790, this gives min(728, 754) = 728.
                double left = Math.Max(0, Math.Min(_view.PlotWidth - ft.Width - 12, x - ft.Width / 2 - 6));
                dc.DrawRectangle(fill, null, new Rect(left, _totalHeight + 1, ft.Width + 12, TimeAxisPx - 2));
                dc.DrawText(ft, new Point(left + 6, _totalHeight + (TimeAxisPx - ft.Height) / 2));
            }
        }
        /// <summary>
        /// Any string ColorConverter rejects with FormatException falls back to RoyalBlue, so a bad
        /// stored colour still draws.
        /// </summary>
        private static System.Windows.Media.Color ParseColor(string hex)
        {
            try { return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex); }
            catch (FormatException) { return Colors.RoyalBlue; }
        }

        /// <summary>
        /// Redraws the pointer-dependent layer: last price tag, volume-range preview, crosshair,
        /// legends, change label and earnings bubble.
        /// </summary>
        private void RenderOverlay()
        {
            ChartTheme th = _theme;
            double dpi = this.Dpi;
            using DrawingContext dc = _overlayLayer.RenderOpen();
            DrawLastPriceTag(dc, dpi);
            OnBoard(dc, r => DrawVolumeRangePreview(r, dpi));

            int hoveredBar = -1;
            // -2 means no pointer, or a pan or divider drag in progress, and hides the crosshair.
            // -1 is the main pane, and any other value is a sub-pane that SubPaneValueAt reads.
            int pane = _pointer.HasValue && _mode != Mode.Pan && _mode != Mode.Divider ? PaneAt(_pointer.Value) : -2;
            if (pane > -2)
            {
                Point p = _pointer!.Value;
                bool hasLayout = !_plane.IsFlat;
                Point layout = hasLayout ? _plane.Unmap(p.X, p.Y) : p;
                // Snaps to the bar under the pointer and centres on it. XToSlot 41.7 floors to
                // slot 41, and the line is drawn at the x of 41.5.
                double slot = Math.Floor(_view.XToSlot(layout.X));
                double x = Crisp(_view.SlotToX(slot + 0.5));
                // With a non-flat plane, x is recomputed from the slot centre mapped through the
                // plane, replacing the flat value.
                if (hasLayout) x = Crisp(_plane.Map(_view.SlotToX(slot + 0.5), 0).X);
                if (_showCrosshair)
                {
                    dc.DrawLine(th.CrosshairPen, new Point(x, 0), new Point(x, _totalHeight));
                    if (hasLayout)
                        dc.DrawLine(th.CrosshairPen, _plane.Map(0, Crisp(layout.Y)), _plane.Map(_view.PlotWidth, Crisp(layout.Y)));
                    else
                        dc.DrawLine(th.CrosshairPen, new Point(0, Crisp(p.Y)), new Point(_view.PlotWidth, Crisp(p.Y)));
                }
                string priceText;
                if (pane == -1)
                {
                    double step = AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh, _view.PlotHeight, PriceTickPixels);
                    priceText = AxisTicks.FormatPrice(_view.YToPrice(layout.Y), AxisTicks.DecimalsFor(step));
                }
                else
                {
                    priceText = SubPaneValueAt(pane, layout.Y);
                }
                if (_showCrosshair)
                    DrawCrosshairLabels(dc, hasLayout ? new Point(p.X, AxisY(layout.Y)) : p, x, slot, priceText, dpi);
                // Needs _barSlots sorted ascending. A slot with no bar gives a negative result and
                // leaves hoveredBar at -1, so the legends show the latest bar.
                int bi = Array.BinarySearch(_barSlots, (long)slot);
                if (bi >= 0) hoveredBar = bi;
            }
            PlanEarningsBubble(dpi, hoveredBar);
            if (!_compact) DrawLegend(dc, hoveredBar, dpi);
            DrawIndicatorLegends(dc, hoveredBar, dpi);
            // Clearing _changeBox when the label is hidden keeps it from holding the last drawn
            // rectangle.
            if (ShowChangeLabel) DrawChangeLabel(dc, dpi);
            else _changeBox = Rect.Empty;
            DrawEarningsBubble(dc, dpi);
        }

        /// <summary>
        /// Draws the planned change label and records its box in _changeBox, or leaves the box
        /// empty when there is nothing to show.
        /// </summary>
        private void DrawChangeLabel(DrawingContext dc, double dpi)
        {
            _changeBox = Rect.Empty;
            ChangeLabelPlan? plan = PlanChangeLabel(dpi);
            if (plan == null) return;
            ChartTheme th = _theme;
            Rect box = plan.Box;
            _changeBox = box;
            dc.DrawRoundedRectangle(plan.Fill, null, box, 4, 4);
            // Puts both texts on a shared baseline slightly below the box's vertical centre,
            // scaled by font size and theme scale, so texts of different sizes line up.
            double baseline = box.Top + plan.Height / 2d + 0.35 * plan.Size * th.FontScale;
            dc.DrawText(plan.Percent, new Point(box.Left + plan.Pad, baseline - plan.Percent.Baseline));
            if (plan.WithSpan)
                dc.DrawText(plan.Span, new Point(box.Left + plan.Pad + plan.Percent.Width + 6, baseline - plan.Span.Baseline));
        }

        /// <summary>
        /// Sizes the price-change label for the visible range. The budget is the plot width minus 8
        /// px. The span text is dropped when it does not fit, and the percent is shrunk only if it
        /// alone overflows.
        /// </summary>
        private ChangeLabelPlan? PlanChangeLabel(double dpi)
        {
            ChartChange? change = ChartChangeCalculator.Compute(_bars, _barSlots, _view.FirstVisibleSlot, _view.LastVisibleSlot, _axis, !_compact);
            if (change == null) return null;
            ChartTheme th = _theme;
            Brush fill = change.Positive ? th.Up : th.Down;
            Brush ink = ChartTheme.InkOn(fill);
            double size = _compact ? 12 : 13;
            double gap = _compact ? 9 : 10;
            double pad = _compact ? 8 : 10;
            double budget = _view.PlotWidth - 8;
            FormattedText percent = th.Format(change.PercentText, ink, true, dpi, size);
            FormattedText span = th.Format(change.SpanText, ink, false, dpi, gap);
            // For example, with a 192 px budget, a 60 px percent, a 140 px span and pad 10:
            // 60+6+140+20 = 226 > 192, so the span is dropped, while 80 fits at full size.
            bool withSpan = percent.Width + 6 + span.Width + 2 * pad <= budget;
            if (!withSpan && percent.Width + 2 * pad > budget)
            {
                // Scales the font by budget over needed width, with a floor of 9, and halves the
                // pad with a floor of 4. With budget 72, percent 70 and pad 10, the size becomes
                // floor(13*72/90) = 10 and pad becomes 5.
                size = Math.Max(9, Math.Floor(size * budget / (percent.Width + 2 * pad)));
                percent = th.Format(change.PercentText, ink, true, dpi, size);
                pad = Math.Max(4, Math.Floor(pad / 2));
            }
            // Uses the re-measured percent width and the reduced pad, so the box matches the text
            // actually drawn.
            double labelWidth = percent.Width + (withSpan ? 6 + span.Width : 0) + 2 * pad;
            double labelHeight = Math.Round((_compact ? 18 : 22) * Scale);
            double centerX = _view.PlotWidth / 2;
            Rect box = OffLastCandle(new Rect(Math.Round(centerX - labelWidth / 2), _compact ? 6 : 32, labelWidth, labelHeight), false);
            return new ChangeLabelPlan { Fill = fill, Percent = percent, Span = span, WithSpan = withSpan, Size = size, Pad = pad, Width = labelWidth, Height = labelHeight, Box = box };
        }

        /// <summary>
        /// Draws the crosshair's price tag on the price axis and its time tag on the time axis,
        /// with a fill that depends on the theme.
        /// </summary>
        private void DrawCrosshairLabels(DrawingContext dc, Point p, double x, double slot, string priceText, double dpi)
        {
            ChartTheme th = _theme;
            Brush tagFill = th.IsLight ? ChartTheme.Frozen(System.Windows.Media.Color.FromRgb(0x47, 0x55, 0x69)) : ChartTheme.Frozen(System.Windows.Media.Color.FromRgb(0x33, 0x44, 0x5A));
            // An empty price text skips the price tag, while the time tag is still drawn.
            if (priceText.Length > 0)
            {
                FormattedText ft = th.Format(priceText, Brushes.White, true, dpi);
                dc.DrawRectangle(tagFill, null, new Rect(_view.PlotWidth + 1, p.Y - TagHeight / 2, PriceAxisPx - 1, TagHeight));
                dc.DrawText(ft, new Point(_view.PlotWidth + 8, p.Y - ft.Height / 2));
            }
            FormattedText timeText = th.Format(AxisTicks.CrosshairTime(_axis, slot), Brushes.White, true, dpi);
            double left = Math.Max(0, Math.Min(_view.PlotWidth - timeText.Width - 12, x - timeText.Width / 2 - 6));
            dc.DrawRectangle(tagFill, null, new Rect(left, _totalHeight + 1, timeText.Width + 12, TimeAxisPx - 2));
            dc.DrawText(timeText, new Point(left + 6, _totalHeight + (TimeAxisPx - timeText.Height) / 2));
        }


        private void DrawLegend(DrawingContext dc, int hoveredBar, double dpi) => LegendLayout(dc, hoveredBar, dpi);

        /// <summary>
        /// Lays out the top-left legend. When dc is null it only measures and returns the right
        /// edge x, so callers can size against the legend without drawing it.
        /// </summary>
        private double LegendLayout(DrawingContext? dc, int hoveredBar, double dpi)
        {
            if (_symbol.Length == 0) return BubbleLeastSize;
            ChartTheme th = _theme;
            double x = BubbleLeastSize;
            double y = 8;
            if (_timeframeLabel.Length > 0)
            {
                FormattedText tf = th.Format(_timeframeLabel, th.Text, true, dpi);
                dc?.DrawText(tf, new Point(x, y));
                x += tf.Width + 14 * Scale;
            }
            if (_bars.Count == 0) return x;
            // With no hovered bar, the legend shows the latest bar.
            int i = hoveredBar >= 0 ? hoveredBar : _bars.Count - 1;
            ChartBar b = _bars[i];
            int decimals = AxisTicks.DecimalsFor(AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh, _view.PlotHeight, PriceTickPixels));
            Brush tone = b.IsUp ? th.Up : th.Down;
            string[] labels = { "O", "H", "L", "C" };
            double[] values = { b.Open, b.High, b.Low, b.Close };
            for (int k = 0; k < 4; k++)
            {
                FormattedText lab = th.Format(labels[k], th.TextMuted, false, dpi);
                dc?.DrawText(lab, new Point(x, y));
                x += lab.Width + 3 * Scale;
                FormattedText val = th.Format(AxisTicks.FormatPrice(values[k], decimals), tone, false, dpi);
                dc?.DrawText(val, new Point(x, y));
                x += val.Width + 10 * Scale;
            }
            // The change is measured from the previous bar's close, or from the first bar's own
            // open. With prev 100 and close 102.5, it reads +2.50 (+2.50%) at two decimals. A zero
            // prev gives 0%.
            double prev = i > 0 ? _bars[i - 1].Close : b.Open;
            double delta = b.Close - prev;
            double pct = prev == 0 ? 0 : delta / prev * 100;
            string sign = delta >= 0 ? "+" : "";
            FormattedText ch = th.Format(sign + AxisTicks.FormatPrice(delta, decimals) + " (" + sign + pct.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "%)", tone, false, dpi);
            dc?.DrawText(ch, new Point(x, y));
            return x + ch.Width;
        }
        /// <summary>
        /// Sorts a point into a hit region. The time-axis row is checked first, then the main pane,
        /// then dividers. In the sub-pane area, a point that hits neither a divider nor a pane
        /// counts as a divider.
        /// </summary>
        private Region RegionAt(Point p)
        {
            bool axis = p.X >= _view.PlotWidth;
            if (p.Y >= _totalHeight) return axis ? Region.Corner : Region.TimeAxis;
            double layoutY = LayoutOf(p).Y;
            if (layoutY < _rects.MainHeight) return axis ? Region.PriceAxis : Region.Plot;
            if (!axis && Indicators.PaneLayout.DividerAt(_rects, layoutY) >= 0) return Region.Divider;
            if (axis) return Region.SubAxis;
            return Indicators.PaneLayout.SubPaneAt(_rects, layoutY) < 0 ? Region.Divider : Region.SubPane;
        }
        /// <summary>
        /// Copies the current pane fractions in sub-pane order, lets PaneLayout adjust them for the
        /// drag, writes them back by key, then recomputes layout and redraws everything.
        /// </summary>
        private void DragDivider(double dy)
        {
            var fractions = _subPanes.Select(s => FractionOf(s.Key)).ToList();
            Indicators.PaneLayout.DragDivider(fractions, _totalHeight, _dividerIndex, dy);
            for (int i = 0; i < _subPanes.Count; i++) _paneFractions[_subPanes[i].Key] = fractions[i];
            ComputeLayout();
            RenderAll();
        }
        private bool IsInPlot(Point p) => RegionAt(p) == Region.Plot;
        /// <summary>
        /// Captures Shift and Control at this moment along with the point for the drawing
        /// controller.
        /// </summary>
        private PointerState State(Point p)
        {
            ModifierKeys mod = Keyboard.Modifiers;
            return new PointerState(p, (mod & ModifierKeys.Shift) != 0, (mod & ModifierKeys.Control) != 0);
        }
        /// <summary>
        /// Only the left button starts an interaction. The branches that set a mode and break
        /// capture the mouse at the end so moves keep arriving outside the control.
        /// </summary>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            CloseTradeToolTip();
            if (e.ChangedButton != MouseButton.Left) return;
            Point p = e.GetPosition(this);
            _last = p;
            switch (RegionAt(p))
            {
                case Region.Plot:
                    p = FlatOf(p);
                    _last = p;
                    // Plot hit priority is: volume range, exit controls, trade line, trade chip,
                    // AI signal, marker, drawing controller, then pan as the fallback.
                    if (VhPress(p, e.ClickCount))
                    {
                        if (_mode == Mode.VolumeRange) CaptureMouse();
                        e.Handled = true;
                        return;
                    }
                    if (PressExitControls(p, e.ClickCount)) { e.Handled = true; return; }
                    if (PressTradeLine(p, e.ClickCount))
                    {
                        // A trade-line move cannot work without capture, so it is cancelled if
                        // capture fails.
                        if (!CaptureMouse()) CancelTradeLineMove();
                        e.Handled = true;
                        return;
                    }
                    if (PressTradeChip(p, e.ClickCount)) { e.Handled = true; return; }
                    if (PressAiSignal(p, e.ClickCount)) { e.Handled = true; return; }
                    PriceMarker? hit = CanGrabMarkerAt(p) ? FindMarker(p.Y) : null;
                    // A double click on a marker fires MarkerActivated only when someone handles
                    // it, and does not capture the mouse.
                    if (hit != null && e.ClickCount == 2 && MarkerActivated != null)
                    {
                        MarkerActivated(hit);
                        return;
                    }
                    if (hit != null && hit.Draggable && e.ClickCount < 2)
                    {
                        _dragMarker = hit;
                        _dragMarkerStart = _dragMarkerPrice = MarkerPrice(hit);
                        _mode = Mode.Marker;
                    }
                    else if (_controller.PointerDown(State(p), e.ClickCount))
                        _mode = Mode.Controller;
                    else
                    {
                        _mode = Mode.Pan;
                        _panMain = true;
                    }

                    break;
                case Region.SubPane:
                    _mode = Mode.Pan;
                    _panMain = false;
                    _last = FlatOf(p, true);
                    break;
                case Region.Divider:
                    _dividerIndex = Indicators.PaneLayout.DividerAt(_rects, LayoutOf(p).Y);
                    // A press that finds no divider at this height does nothing.
                    if (_dividerIndex < 0) return;
                    _mode = Mode.Divider;
                    _last = FlatOf(p, true);
                    break;
                case Region.SubAxis:
                    return;
                case Region.PriceAxis:
                    // Double-clicking the price axis restores auto price scaling, and
                    // double-clicking the time axis resets the view.
                    if (e.ClickCount >= 2) { _view.AutoPrice = true; RenderAll(); return; }
                    _mode = Mode.PriceScale;
                    break;
                case Region.TimeAxis:
                    if (e.ClickCount >= 2) { ResetView(); return; }
                    _mode = Mode.TimeScale;
                    break;
                // The corner region, below the price axis, resets the view on any left click.
                default:
                    ResetView();
                    return;
            }
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point p = e.GetPosition(this);
            _pointer = p;
            bool left = e.LeftButton == MouseButtonState.Pressed;
            // Once a mode is active, the second argument is true, matching how _last was taken on
            // press for sub-pane and divider drags.
            Point flat = FlatOf(p, _mode != Mode.None);
            switch (_mode)
            {
                case Mode.Controller:
                    _controller.PointerMove(State(flat), left);
                    break;
                case Mode.VolumeRange:
                    VhMove(flat);
                    break;
                case Mode.TradeLine:
                    DragTradeLine(flat);
                    break;
                case Mode.Marker:
                    // Dragged marker prices are clamped between ChangeBand and the plot height and
                    // rounded to cents. Only the axis and drawings are redrawn, not the whole
                    // chart.
                    _dragMarkerPrice = Math.Round(_view.YToPrice(Math.Max(ChangeBand, Math.Min(_view.PlotHeight, flat.Y))), 2);
                    RenderPriceAxis();
                    RenderDrawings();
                    break;
                case Mode.Divider:
                    DragDivider(flat.Y - _last.Y);
                    _last = flat;
                    break;
                case Mode.Pan:
                {
                    _fitFirstSlot = null;
                    _view.PanPixels(flat.X - _last.X);
                    if (!_view.AutoPrice && _panMain) _view.PanPriceByPixels(flat.Y - _last.Y);
                    // Live following stays on while the right edge is within half a slot of the
                    // live right slot.
                    _followLive = _view.RightSlot >= LiveRightSlot - 0.5;
                    _last = flat;
                    RenderAll();
                    break;
                }
                case Mode.PriceScale:
                {
                    // Each pixel of vertical drag scales by 1.008 around the plot's middle. 100 px
                    // gives about 2.22.
                    double factor = Math.Pow(1.008, p.Y - _last.Y);
                    _view.ScalePriceAt(_view.PlotHeight / 2, factor);
                    _last = p;
                    RenderAll();
                    break;
                }
                case Mode.TimeScale:
                {
                    double factor = Math.Pow(1.008, p.X - _last.X);
                    _fitFirstSlot = null;
                    // Zooms anchored at the plot's right edge, so the newest bars stay in place
                    // while the range changes.
                    _view.ZoomAt(_view.PlotWidth, factor);
                    _followLive = _view.RightSlot >= LiveRightSlot - 0.5;
                    _last = p;
                    RenderAll();
                    break;
                }
                default:
                    if (IsInPlot(p))
                    {
                        _controller.PointerMove(State(flat), left);
                        UpdateHoverMarker(flat);
                    }
                    // Points outside the plot pass (-1000, -1000), which lies far off the plot, to
                    // clear the flag tip and trade hover.
                    UpdateFlagTip(IsInPlot(p) ? flat : new Point(-1000, -1000));
                    UpdateTradeHover(IsInPlot(p) ? flat : new Point(-1000, -1000));
                    PreviewExitAt(flat);
                    break;
            }
            // Runs for every mode, so the cursor and crosshair follow the pointer during drags as
            // well.
            UpdateCursor(p);
            RenderOverlay();
        }
        /// <summary>
        /// A marker can be grabbed only with the cursor tool, with the controller idle, and with no
        /// drawing or selected handle under the point, so drawings win over markers.
        /// </summary>
        private bool CanGrabMarkerAt(Point p) => Controller.Tool == DrawingTool.Cursor && !Controller.IsBusy && !Controller.HitsSelectedHandle(p) && Controller.HitTest(p) == null;
        /// <summary>
        /// Redraws only when the hovered marker actually changes, which keeps plain mouse moves
        /// cheap.
        /// </summary>
        private void UpdateHoverMarker(Point p)
        {
            PriceMarker? hit = CanGrabMarkerAt(p) ? FindMarker(p.Y) : null;
            if (hit == _hoverMarker) return;
            _hoverMarker = hit;
            ApplyToolTip();
            RenderDrawings();
        }
        /// <summary>
        /// Ends a marker drag. A move is kept only if it is at least 0.005 and the new price is
        /// positive. It is then recorded in _movedMarkers by Id, when there is one, and reported
        /// through MarkerMoved. Both layers are always redrawn to drop the drag styling.
        /// </summary>
        private void FinishMarkerDrag()
        {
            PriceMarker m = _dragMarker!;
            double p = _dragMarkerPrice;
            _dragMarker = null;
            if (m != null && Math.Abs(p - _dragMarkerStart) >= 0.005 && p > 0)
            {
                if (m.Id != null) _movedMarkers[m.Id] = p;
                MarkerMoved?.Invoke(m, p);
            }
            RenderPriceAxis();
            RenderDrawings();
        }
        /// <summary>
        /// Marks the event handled only when RequestContextMenu reports that it acted on the point.
        /// </summary>
        protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            if (RequestContextMenu(e.GetPosition(this))) e.Handled = true;
        }
    }
}
