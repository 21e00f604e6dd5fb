/*
 * Draws the price pane's candles, OHLC bars, close line or area, volume, grid and day lines onto
 * the tilted board, and falls back to plain flat drawing whenever _plane.IsFlat. Shapes are laid
 * out in flat plot coordinates and only pass through _plane.Map at the moment they are drawn
 * (PlanePolygon, PlaneSegment, FadedLine), while LayoutOf and FlatOf run screen points back
 * through _plane.Unmap. DrawPrice3D picks the shape from the candle style's kind. Solid shapes are
 * prisms: a front face plus a side and a top shifted by an across/up depth, and the newest bar in
 * the series also gets a glow or apex dots.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2
{
    // Everything the tilted board draws, one per shape - candles, bars, line, area, volume and grid.
    public sealed partial class ChartCanvas
    {
        /// <summary>
        /// Turns a screen point into layout space. X is clamped to the plot width before unmapping,
        /// so a point over the axis unmaps as if it were on the plot's right edge. The screen X is
        /// kept and only the unmapped Y is used, capped at _totalHeight - 0.5 so it stays inside
        /// the laid-out height.
        /// </summary>
        System.Windows.Point LayoutOf(System.Windows.Point screen)
        {
            if (_plane.IsFlat)
                return screen;
            var flat = _plane.Unmap(Math.Min(screen.X, _view.PlotWidth), screen.Y);
            return new System.Windows.Point(screen.X, Math.Min(flat.Y, _totalHeight - 0.5));
        }

        /// <summary>
        /// A plain rectangle is enough when flat or when there are no sub-panes; otherwise the clip
        /// follows the tilted bottom edge of the price pane.
        /// </summary>
        Geometry PricePaneClip(double w, double h)
        {
            if (_plane.IsFlat || _subPanes.Count == 0) return new RectangleGeometry(new Rect(0, 0, w, h));
            return TopExtended(w, h);
        }

        /// <summary>
        /// The top edge stays at screen y 0 across the full width, and the bottom corners are the
        /// board's projection of the plot row h, so the figure is a trapezoid. Its edges are
        /// unstroked because it is only used as a fill or clip.
        /// </summary>
        StreamGeometry TopExtended(double w, double h)
        {
            var lowerLeft = _plane.Map(0, h);
            var lowerRight = _plane.Map(w, h);
            var result = new StreamGeometry();
            using (var sgc = result.Open())
            {
                sgc.BeginFigure(new Point(0, 0), isFilled: true, isClosed: true);
                sgc.LineTo(new Point(w, 0), false, false);
                sgc.LineTo(lowerRight, false, false);
                sgc.LineTo(lowerLeft, false, false);
            }
            result.Freeze();
            return result;
        }

        /// <summary>
        /// Screen Y of a plot row at x = 10 on the board, near its left edge.
        /// </summary>
        double LeftY(double plotY) =>
            _plane.IsFlat ? plotY : _plane.Map(10, plotY).Y;

        // The room a candle has to be worth drawing in, and keeping zoomed at least that wide.
        void ApplyRoom3D()
        {
            // 3D candles need 12 px slots to hold a prism, while flat drawing allows 0.4 px. The
            // current width is then raised to the new minimum.
            _view.MinSlotWidth = Wants3D ? 12 : 0.4;
            if (_view.SlotWidth < _view.MinSlotWidth) _view.SlotWidth = _view.MinSlotWidth;
        }

        /// <summary>
        /// A fresh view starts at 9 px slots, or at the minimum when that is larger (12 in 3D).
        /// </summary>
        double StartSlotWidth => Math.Max(9, _view.MinSlotWidth);

        /// <summary>
        /// Screen Y of a plot row at the plot's right edge, where the price axis meets the board.
        /// </summary>
        double AxisY(double plotY) => _plane.IsFlat ? plotY : _plane.Map(_view.PlotWidth, plotY).Y;

        /// <summary>
        /// Points at or right of the plot width (over the axis) are returned unchanged unless
        /// anywhere is set.
        /// </summary>
        System.Windows.Point FlatOf(System.Windows.Point screen, bool anywhere = false)
        {
            if (_plane.IsFlat) return screen;
            if (!anywhere && screen.X >= _view.PlotWidth) return screen;
            return _plane.Unmap(screen.X, screen.Y);
        }

        void OnBoard(DrawingContext dc, Action<DrawingContext> draw) =>
            PlaneDrawing.Draw(dc, _plane, draw);

        static Brush Solid(Color color) => ChartTheme.Frozen(color);

        /// <summary>
        /// Alpha runs 0..1 and is scaled, rounded and clamped to a byte; for example 0.75 gives 191
        /// and 0.04 gives 10.
        /// </summary>
        static Color WithAlpha(Color color, double alpha) =>
            Color.FromArgb((byte)Math.Max(0, Math.Min(255, Math.Round(255 * alpha))), color.R, color.G, color.B);

        /// <summary>
        /// Maps each flat-space corner onto the board and builds one closed, filled, unstroked
        /// figure. At least one point is required, because flat[0] is read.
        /// </summary>
        StreamGeometry PlanePolygon(params Point[] flat)
        {
            var result = new StreamGeometry();
            using (var sgc = result.Open())
            {
                sgc.BeginFigure(_plane.Map(flat[0].X, flat[0].Y), isFilled: true, isClosed: true);
                for (int k = 1; k < flat.Length; k++) sgc.LineTo(_plane.Map(flat[k].X, flat[k].Y), false, false);
            }
            result.Freeze();
            return result;
        }

        void FillPlanePolygon(DrawingContext dc, Brush fill, params Point[] flat) =>
            dc.DrawGeometry(fill, null, PlanePolygon(flat));

        // A segment of the board itself; its ends each answer where they stand on it.
        void PlaneSegment(DrawingContext dc, Pen pen, double x0, double y0, double x1, double y1) =>
            dc.DrawLine(pen, _plane.Map(x0, y0), _plane.Map(x1, y1));

        // A flat band runs the full width, but only the price pane is on the board - a sub-pane
        // band projected too would lift its lower edge off the plot floor.
        void FillBand(DrawingContext dc, Brush fill, Rect r, bool onPlane)
        {
            // Sub-pane bands, and every band when flat, stay plain screen rectangles.
            if (!onPlane || _plane.IsFlat) { dc.DrawRectangle(fill, null, r); return; }
            FillPlanePolygon(dc, fill,
                new Point(r.Left, r.Top), new Point(r.Right, r.Top),
                new Point(r.Right, r.Bottom), new Point(r.Left, r.Bottom));
        }

        const int FadeSteps = 6;

        /// <summary>
        /// Splits the segment into FadeSteps pieces and draws each at opacity 0.35 + 0.65 times
        /// _plane.Near at that piece's midpoint. A Near of 1 gives full opacity and 0 gives 0.35.
        /// Each PushOpacity is matched by a Pop.
        /// </summary>
        void FadedLine(DrawingContext dc, Pen pen, double x0, double y0, double x1, double y1)
        {
            for (int k = 0; k < FadeSteps; k++)
            {
                double t0 = k / (double)FadeSteps, t1 = (k + 1) / (double)FadeSteps, t = (t0 + t1) / 2;
                dc.PushOpacity(0.35 + 0.65 * _plane.Near(x0 + (x1 - x0) * t, y0 + (y1 - y0) * t));
                PlaneSegment(dc, pen, x0 + (x1 - x0) * t0, y0 + (y1 - y0) * t0,
                    x0 + (x1 - x0) * t1, y0 + (y1 - y0) * t1);
                dc.Pop();
            }
        }

        void GridLine(DrawingContext dc, double y)
        {
            if (_plane.IsFlat) dc.DrawLine(_theme.GridPen, new Point(0, y), new Point(_view.PlotWidth, y));
            else FadedLine(dc, _theme.GridPen, 0, y, _view.PlotWidth, y);
        }

        void DayLine(DrawingContext dc, double x, double top, double h)
        {
            // Only a day line that starts at the pane top (top == 0) is faded on the board;
            // sub-pane day lines (top != 0) are drawn straight and pixel-snapped.
            if (_plane.IsFlat || top != 0) dc.DrawLine(_theme.DayPen, new Point(Crisp(x), top), new Point(Crisp(x), top + h));
            else FadedLine(dc, _theme.DayPen, Crisp(x), 0, Crisp(x), h);
        }

        /// <summary>
        /// Adds the right side face, shaded to 0.45, and the top face, lightened to 1.45. The back
        /// edge is offset by across in X and by up toward smaller Y. The front face is left to the
        /// caller.
        /// </summary>
        void DrawSideAndTop(DrawingContext dc,
            double left, double top, double right, double bottom, Color color, double across, double up)
        {
            FillPlanePolygon(dc, Solid(Plane3D.Shade(color, 0.45)),
                new Point(right, top), new Point(right + across, top - up),
                new Point(right + across, bottom - up), new Point(right, bottom));
            FillPlanePolygon(dc, Solid(Plane3D.Shade(color, 1.45)),
                new Point(left, top), new Point(left + across, top - up),
                new Point(right + across, top - up), new Point(right, top));
        }

        void DrawBox3D(DrawingContext dc,
            double left, double top, double right, double bottom, Color color, double across, double up)
        {
            DrawSideAndTop(dc, left, top, right, bottom, color, across, up);
            // The front face goes last so it covers the inner edges of the side and top.
            FillPlanePolygon(dc, Solid(color), new Point(left, top), new Point(right, top),
                new Point(right, bottom), new Point(left, bottom));
        }

        /// <summary>
        /// Strokes the prism's silhouette three times: first with the widest, faintest pen (14 px,
        /// alpha 20) and last with the narrowest, strongest (4.9 px, alpha 64). Callers draw it
        /// before the prism, so the prism covers the inside of the glow.
        /// </summary>
        void DrawGlow(DrawingContext dc,
            double left, double top, double right, double bottom, Color color, double across, double up)
        {
            var outline = PlanePolygon(new Point(left, bottom), new Point(left, top),
                new Point(left + across, top - up), new Point(right + across, top - up),
                new Point(right + across, bottom - up), new Point(right, bottom));
            double[] reach = { 14, 9.1, 4.9 };
            byte[] laid = { 20, 38, 64 };
            for (int i = 0; i < reach.Length; i++)
            {
                var pen = new Pen(Solid(Color.FromArgb(laid[i], color.R, color.G, color.B)), reach[i])
                    { LineJoin = PenLineJoin.Round };
                pen.Freeze();
                dc.DrawGeometry(null, pen, outline);
            }
        }

        /// <summary>
        /// Skips bars whose slot starts left of x 0; for example, a 12 px slot centred at x 5
        /// starts at -1 and is skipped. The index stops at i1, so i1 is returned even when that bar
        /// is also partial.
        /// </summary>
        int FirstWholeBar(int i0, int i1)
        {
            int i = i0;
            while (i < i1 && _view.SlotToX(_barSlots[i] + 0.5) - _view.SlotWidth / 2 < 0) i++;
            return i;
        }

        /// <summary>
        /// Bars and candles start at the first whole bar, while the line and area take i0 as given.
        /// Any kind not listed is drawn as candles.
        /// </summary>
        void DrawPrice3D(DrawingContext dc, int i0, int i1)
        {
            switch (_candleStyle.Kind)
            {
                case ChartKind.Bars: DrawOhlcBars3D(dc, FirstWholeBar(i0, i1), i1); return;
                case ChartKind.Line: DrawCloseLine3D(dc, i0, i1, area: false); return;
                case ChartKind.Area: DrawCloseLine3D(dc, i0, i1, area: true); return;
            }
            DrawCandles3D(dc, FirstWholeBar(i0, i1), i1);
        }

        /// <summary>
        /// lastBar is inclusive.
        /// </summary>
        void DrawCandles3D(DrawingContext dc, int firstBar, int lastBar)
        {
            var style = _candleStyle;
            double slotWidth = _view.SlotWidth;
            // Under 3 px per slot, each bar is only a wick.
            bool outline = slotWidth >= 3;
            // The body is 58% of the slot, rounded, and at least 1 px wide; a 12 px slot gives
            // floor(6.96 + 0.5) = 7.
            double bodyWidth = Math.Max(1, Math.Floor(slotWidth * 0.58 + 0.5));
            var depth = Plane3D.DepthOf(slotWidth);
            double across = depth.Across, up = depth.Up;
            var upColor = ChartTheme.ColorOf(_paint.UpBody);
            var downColor = ChartTheme.ColorOf(_paint.DownBody);
            // A wide candle's wick is the candle's line, so it honours the line width setting.
            double wickWidth = Math.Min(style.PenWidth(1), Math.Max(1, bodyWidth - 1));
            var upWickPen = PenOf(_paint.UpBody, wickWidth);
            var downWickPen = PenOf(_paint.DownBody, wickWidth);

            for (int i = firstBar; i <= lastBar; i++)
            {
                var bar = _bars[i];
                bool isUp = bar.IsUp;
                var color = isUp ? upColor : downColor;
                var wickPen = isUp ? upWickPen : downWickPen;
                // The wick spans from the floored high to the ceiled low and is at least 1 px
                // long.
                double wickTop = Math.Floor(_view.PriceToY(bar.High));
                double wickBottom = Math.Ceiling(_view.PriceToY(bar.Low));
                if (wickBottom <= wickTop) wickBottom = wickTop + 1;
                double cx = _view.SlotToX(_barSlots[i] + 0.5);
                if (!outline)
                {
                    PlaneSegment(dc, wickPen, cx, wickTop, cx, wickBottom);
                    continue;
                }
                double openY = _view.PriceToY(bar.Open);
                double closeY = _view.PriceToY(bar.Close);
                // The body is rounded to whole pixels and kept at least 1 px tall.
                double topY = Math.Round(Math.Min(openY, closeY));
                double bottomY = Math.Round(Math.Max(openY, closeY));
                if (bottomY - topY < 1) bottomY = topY + 1;
                // Snaps the centre to a pixel, then steps back half the body. For example, cx
                // 100.3 with a 7 px body gives floor(100.8) = 100, then floor(100 + 0.5 - 3.5 +
                // 0.5) = 97, so right is 104.
                double left = Math.Floor(Math.Floor(cx + 0.5) + 0.5 - bodyWidth / 2 + 0.5);
                double right = left + bodyWidth;
                // A body must be at least 3 px wide and 2 px tall to be hollow or outlined.
                bool framed = right - left >= 3 && bottomY - topY >= 2;

                // The wick runs half the depth back, midway between the front and back faces.
                double bodyCenter = (left + right) / 2 + across / 2;
                // The lower wick goes down before the prism, so the prism covers its top.
                if (wickBottom > bottomY)
                    PlaneSegment(dc, wickPen, bodyCenter, bottomY, bodyCenter, wickBottom);
                // Only the last bar of the whole series glows, not the last visible one.
                if (i == _bars.Count - 1) DrawGlow(dc, left, topY, right, bottomY, color, across, up);
                DrawSideAndTop(dc, left, topY, right, bottomY, color, across, up);

                // A hollow up candle skips its face fill, so only the side, the top and the
                // outline show.
                bool hollow = isUp && style.HollowUp && framed;
                if (!hollow)
                {
                    // A vertical gradient (90 degrees) from lighter to darker across the front
                    // face.
                    var face = new LinearGradientBrush(Plane3D.Shade(color, 1.12), Plane3D.Shade(color, 0.82), 90);
                    face.Freeze();
                    FillPlanePolygon(dc, face,
                        new Point(left, topY), new Point(right, topY), new Point(right, bottomY), new Point(left, bottomY));
                }
                bool outlineBody = (style.BodyOutline || hollow) && framed;
                if (outlineBody)
                {
                    // With BodyOutline set, the edge uses the up or down line brush; when the body
                    // is only hollow, it uses UpBody.
                    Brush edge = style.BodyOutline
                        ? (isUp ? _paint.UpLine : _paint.DownLine) : _paint.UpBody;
                    // The outline pen is capped at half the inner body width, floored, and is at
                    // least 1 px.
                    dc.DrawGeometry(null, PenOf(edge, Math.Min(style.PenWidth(1),
                        Math.Max(1, Math.Floor((right - left - 1) / 2)))),
                        PlanePolygon(new Point(left, topY), new Point(right, topY),
                            new Point(right, bottomY), new Point(left, bottomY)));
                }
                // The upper wick ends half the top face's rise above the body and is drawn after
                // the prism, so it rises out of the top face. It is skipped when the body reaches
                // the wick top.
                if (topY - up / 2 > wickTop)
                    PlaneSegment(dc, wickPen, bodyCenter, wickTop, bodyCenter, topY - up / 2);
            }
        }

        /// <summary>
        /// Each bar is a vertical prism from high to low. When slots are at least 4 px wide, an
        /// open tick prism is added on the left and a close tick prism on the right.
        /// </summary>
        void DrawOhlcBars3D(DrawingContext dc, int firstBar, int lastBar)
        {
            double slotWidth = _view.SlotWidth;
            // The depth is capped at 4 px across, and the rise is 0.9 of that.
            double across = Math.Min(4, Plane3D.DepthOf(slotWidth).Across);
            double raggedX = across * 0.9;
            // Ticks are 38% of the slot, floored, and at least 2 px; a 12 px slot gives 4.
            double tickWidth = Math.Max(2, Math.Floor(slotWidth * 0.38));
            double lineWidth = Math.Max(2, _candleStyle.PenWidth(1));
            var upColor = ChartTheme.ColorOf(_paint.UpBody);
            var downColor = ChartTheme.ColorOf(_paint.DownBody);
            for (int i = firstBar; i <= lastBar; i++)
            {
                var bar = _bars[i];
                var color = bar.IsUp ? upColor : downColor;
                // The snapped centre minus half the line width; a 2 px line starts 1 px left of
                // centre.
                double left = Math.Floor(_view.SlotToX(_barSlots[i] + 0.5) + 0.5) - Math.Floor(lineWidth / 2);
                double right = left + lineWidth;
                double top = Math.Floor(_view.PriceToY(bar.High));
                double bottom = Math.Ceiling(_view.PriceToY(bar.Low));
                if (bottom <= top) bottom = top + 1;
                if (i == _bars.Count - 1) DrawGlow(dc, left, top, right, bottom, color, across, raggedX);
                DrawBox3D(dc, left, top, right, bottom, color, across, raggedX);
                if (slotWidth >= 4)
                {
                    double openY = Math.Floor(_view.PriceToY(bar.Open) + 0.5);
                    double closeY = Math.Floor(_view.PriceToY(bar.Close) + 0.5);
                    DrawBox3D(dc, left - tickWidth, openY, left, openY + lineWidth, color, across, raggedX);
                    DrawBox3D(dc, right, closeY, right + tickWidth, closeY + lineWidth, color, across, raggedX);
                }
            }
        }

        void DrawCloseLine3D(DrawingContext dc, int i0, int i1, bool area)
        {
            // Reaches one bar past each end so the line runs off the visible edges. Fewer than two
            // points means nothing is drawn.
            int firstBar = Math.Max(0, i0 - 1), lastBar = Math.Min(_bars.Count - 1, i1 + 1);
            if (lastBar <= firstBar) return;
            var color = ChartTheme.ColorOf(area ? (AreaIsUp ? _theme.Up : _theme.Down) : _theme.Accent);
            // The ribbon depth is fixed and does not follow the slot width.
            double across = 10, up = 5.5;
            double floorY = _view.PlotHeight;

            var flat = new Point[lastBar - firstBar + 1];
            for (int i = firstBar; i <= lastBar; i++)
                flat[i - firstBar] = new Point(_view.SlotToX(_barSlots[i] + 0.5), _view.PriceToY(_bars[i].Close));
            // Each segment gets a translucent ribbon toward the back. Segments whose Y does not
            // grow (price flat or rising) are lightened to 1.25, and falling ones are darkened to
            // 0.6.
            for (int k = 0; k + 1 < flat.Length; k++)
            {
                var p = flat[k]; var q = flat[k + 1];
                bool rising = q.Y <= p.Y;
                FillPlanePolygon(dc, Solid(WithAlpha(Plane3D.Shade(color, rising ? 1.25 : 0.6), 0.75)),
                    new Point(p.X, p.Y), new Point(p.X + across, p.Y - up), new Point(q.X + across, q.Y - up), new Point(q.X, q.Y));
            }

            var last = flat[flat.Length - 1];
            if (area)
            {
                // The wash gradient is in absolute screen coordinates. It runs from the highest
                // mapped line point down to the mapped floor under the last point, and is kept at
                // least 1 px long.
                double topY = double.MaxValue;
                foreach (var p in flat) topY = Math.Min(topY, _plane.Map(p.X, p.Y).Y);
                double curtainBottom = _plane.Map(last.X, floorY).Y;
                var wash = new LinearGradientBrush
                {
                    MappingMode = BrushMappingMode.Absolute,
                    StartPoint = new Point(0, topY),
                    EndPoint = new Point(0, Math.Max(topY + 1, curtainBottom))
                };
                wash.GradientStops.Add(new GradientStop(WithAlpha(color, 0.5), 0));
                wash.GradientStops.Add(new GradientStop(WithAlpha(color, 0.04), 1));
                wash.Freeze();
                // The wash polygon runs from the floor under the first point, along every line
                // point, to the floor under the last point.
                var washPoints = new Point[flat.Length + 2];
                washPoints[0] = new Point(flat[0].X, floorY);
                Array.Copy(flat, 0, washPoints, 1, flat.Length);
                washPoints[washPoints.Length - 1] = new Point(last.X, floorY);
                FillPlanePolygon(dc, wash, washPoints);

                // A darkened end wall drops from the last point to the floor, giving the area its
                // depth at the right end.
                FillPlanePolygon(dc, Solid(WithAlpha(Plane3D.Shade(color, 0.5), 0.45)),
                    new Point(last.X, last.Y), new Point(last.X + across, last.Y - up),
                    new Point(last.X + across, floorY), new Point(last.X, floorY));
            }

            // The line is stroked once as a single mapped polyline with round joins and caps.
            var geometry = new StreamGeometry();
            using (var sgc = geometry.Open())
            {
                sgc.BeginFigure(_plane.Map(flat[0].X, flat[0].Y), isFilled: false, isClosed: false);
                for (int k = 1; k < flat.Length; k++) sgc.LineTo(_plane.Map(flat[k].X, flat[k].Y), true, true);
            }
            geometry.Freeze();
            var pen = new Pen(Solid(color), _candleStyle.PenWidth(2))
                { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            pen.Freeze();
            dc.DrawGeometry(null, pen, geometry);

            // Three stacked dots of radius 10, 6.5 and 3.5 mark the newest close, but only when
            // the range reaches the last bar.
            if (lastBar == _bars.Count - 1)
            {
                var apexOn = _plane.Map(last.X, last.Y);
                dc.DrawEllipse(Solid(WithAlpha(color, 0.16)), null, apexOn, 10, 10);
                dc.DrawEllipse(Solid(WithAlpha(color, 0.3)), null, apexOn, 6.5, 6.5);
                dc.DrawEllipse(Solid(color), null, apexOn, 3.5, 3.5);
            }
        }

        /// <summary>
        /// Volume boxes stand on the plot floor, with the tallest 9.6% (0.16 × 0.6) of the plot
        /// height, scaled by volume over max and at least 1 px tall. The whole pass is drawn at
        /// 0.18 opacity, and the count of boxes drawn is returned.
        /// </summary>
        int DrawVolume3D(DrawingContext dc, int i0, int i1, double max)
        {
            double plotHeight = _view.PlotHeight;
            double maxHeight = plotHeight * 0.16 * 0.6;
            // The box is 70% of the slot, floored, and at least 1 px wide.
            double bodyWidth = Math.Max(1, Math.Floor(_view.SlotWidth * 0.7));
            var depth = Plane3D.DepthOf(_view.SlotWidth);
            Color upColor = ChartTheme.ColorOf(_paint.UpBody), downColor = ChartTheme.ColorOf(_paint.DownBody);
            int drawn = 0;
            dc.PushOpacity(0.18);
            for (int i = FirstWholeBar(i0, i1); i <= i1; i++)
            {
                double cx = _view.SlotToX(_barSlots[i] + 0.5);
                double h = Math.Max(1, maxHeight * _bars[i].Volume / max);
                double left = Math.Floor(cx - bodyWidth / 2 + 0.5);
                DrawBox3D(dc, left, plotHeight - h, left + bodyWidth, plotHeight,
                    _bars[i].IsUp ? upColor : downColor, depth.Across, depth.Up);
                drawn++;
            }
            dc.Pop();
            return drawn;
        }
    }
}
