using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using CyleNia.TIProGUI.ChartV2.Drawings;

namespace CyleNia.TIProGUI.ChartV2 {
	public sealed partial class ChartCanvas : FrameworkElement, IChartContext {
		void RenderChart() {
			ChartTheme t = _theme;
			double w = _view.PlotWidth;
			double h = _view.PlotHeight;
			double dpi = Dpi;

			// The paint is resolved here, once per render, and the hot passes below
			// read it.
			ResolvePaint();

			// The planned Change label's box, empty while the label is off or has
			// no plan.
			ChangeLabelPlan changePlan = ShowChangeLabel ? PlanChangeLabel(dpi) : null;
			// The box is kept even when empty, so later readers see the label's current state.
			_changePlanBox = changePlan == null ? Rect.Empty : changePlan.Box;

			using (DrawingContext dc = _chartLayer.RenderOpen()) {
				if (_compact) {
					dc.DrawRectangle(PlotBackground, null, new Rect(0, 0, w + 1, ActualHeight));
					// In compact mode the background fills the plot column and, right of it, only
					// the area below _totalHeight.
					dc.DrawRectangle(PlotBackground, null, new Rect(w + 1, _totalHeight, Math.Max(0, ActualWidth - w - 1), Math.Max(0, ActualHeight - _totalHeight)));
				} else
					dc.DrawRectangle(PlotBackground, null, new Rect(0, 0, ActualWidth, ActualHeight));

				// Everything up to the Pop is clipped to the price pane, so wide drawings cannot
				// spill into the sub-panes or the axes.
				dc.PushClip(PricePaneClip(w, h));

				DrawSessionShading(dc, 0d, h);
				// The sub-pane counter is reset here, before any sub-pane draws, so it counts only
				// this render.
				SubPaneDaySeparatorsDrawn = 0;
				DaySeparatorsDrawn = DrawDaySeparators(dc, 0d, h);
				DrawWatermark(dc, w, h, dpi);

				DrawGrid(dc);
				OnBoard(dc, r => DrawStudiesUnder(r, dpi));

				OnBoard(dc, r => DrawEarningsUnder(r, w, h));
				OnBoard(dc, r => DrawLinkedTradeUnder(r, w, h));

				OnBoard(dc, DrawTiWaveUnder);
				OnBoard(dc, DrawVolumeHorizontalUnder);

				DrawVolume(dc);

				OnBoard(dc, r => DrawSessionLabels(r, w, h, dpi));

				DrawCandles(dc);
				OnBoard(dc, DrawOverlaySeries);
				OnBoard(dc, r => DrawStudiesOver(r, dpi));
				OnBoard(dc, r => DrawLevels(r, dpi));
				OnBoard(dc, r => DrawEarningsOver(r, w, h, dpi));
				OnBoard(dc, DrawTiWaveFlags);
				OnBoard(dc, DrawTradeFlags);

				// The clip must be popped before the sub-panes, or they would be clipped away.
				dc.Pop();

				for (int pane = 0; pane < _subPanes.Count; pane++) {
					// A copy of the index per iteration, so each lambda captures its own pane
					// number rather than the loop variable.
					int p = pane;
					OnBoard(dc, r => DrawSubPane(r, p));
				}

				// Border lines sit above the candles and every sub-pane, crisp on
				// their pixel centers.
				double border = _totalHeight;
				dc.DrawLine(t.LinePen, new Point(Crisp(w), 0), new Point(Crisp(w), ActualHeight));
				dc.DrawLine(t.LinePen, new Point(0, Crisp(border)), new Point(ActualWidth, Crisp(border)));
				DrawTimeAxis(dc, dpi);
			}
		}

		// The right edge of the session shading drawn last; NegativeInfinity when
		// none was drawn.
		public double SessionShadingRight { get; private set; }

		void DrawSessionShading(DrawingContext dc, double top, double h) {
			SessionShadingRight = double.NegativeInfinity;
			if (_axis.IsDaily || _axis.IsSequence || !_axis.Calendar.HasExtendedHours)
				return;

			SessionCalendar cal = _axis.Calendar;
			int per = _axis.SlotsPerDay;
			// The extended windows in slot offsets within a day.
			double openS = (cal.OpenMinute - cal.SessionStartMinute) / _axis.SlotMinutes;
			double postS = (cal.CloseMinute - cal.SessionStartMinute) / _axis.SlotMinutes;

			int first = _axis.DayOrdinalOf(_view.FirstVisibleSlot);
			int last = _axis.DayOrdinalOf(_view.LastVisibleSlot);

			double newestDayEdge = NewestDayEdgeX();
			for (int d = first; d <= last; d++) {
				// day * per is the first slot of day d. The pre-market band runs from there to
				// openS, and the post-market band from postS to the next day.
				double day = d * per;
				// No band reaches past the newest day's edge.
				double preL = Math.Min(newestDayEdge, _view.SlotToX(day));
				double preR = Math.Min(newestDayEdge, _view.SlotToX(day + openS));
				double postL = Math.Min(newestDayEdge, _view.SlotToX(day + postS));
				double postR = Math.Min(newestDayEdge, _view.SlotToX(day + per));
				if (preR > preL) {
					FillBand(dc, _theme.PreMarket, new Rect(preL, top, preR - preL, h), top == 0);
					SessionShadingRight = Math.Max(SessionShadingRight, preR);
				}
				if (postR > postL) {
					FillBand(dc, _theme.PostMarket, new Rect(postL, top, postR - postL, h), top == 0);
					SessionShadingRight = Math.Max(SessionShadingRight, postR);
				}
			}
		}

		public int DaySeparatorsDrawn { get; private set; }
		public int SubPaneDaySeparatorsDrawn { get; private set; }

		// Day boundaries, only up to the day of the last bar, spanning the pane
		// they sit in.
		int DrawDaySeparators(DrawingContext dc, double top, double h) {
			if (_axis.IsDaily || _axis.IsSequence)
				return 0;

			int per = _axis.SlotsPerDay;
			int drawn = 0;
			// Stop at the last bar's slot.
			double lastSlot = _barSlots.Length == 0 ? _view.LastVisibleSlot : Math.Min(_view.LastVisibleSlot, _barSlots[_barSlots.Length - 1]);
			int lastDay = _axis.DayOrdinalOf(lastSlot);
			int firstDay = _axis.DayOrdinalOf(_view.FirstVisibleSlot);
			// The loop starts at firstDay + 1 because the first visible day's start lies at or
			// left of the plot edge.
			for (int day = firstDay + 1; day <= lastDay; day++) {
				double x = _view.SlotToX(day * per);
				DayLine(dc, x, top, h);
				drawn++;
			}
			return drawn;
		}

		void DrawGrid(DrawingContext dc) {
			if (!_showGrid)
				return;

			double step = AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh, _view.PlotHeight, PriceTickPixels);
			foreach (double value in AxisTicks.PriceTicks(_view.PriceLow, _view.PriceHigh, step)) {
				double y = Crisp(_view.PriceToY(value));
				GridLine(dc, y);
			}
		}

		// Setting the candle look rebuilds the theme and redraws everything.
		public CandleStyle CandleStyle {
			get { return _candleStyle; }
			set {
				// A null style falls back to a default CandleStyle.
				_candleStyle = value ?? new CandleStyle();
				ApplyRoom3D();
				if (_theme != null)
					BuildTheme();
				RenderAll();
			}
		}

		// Resolves the candle look against the theme colors into the table the
		// hot loops read.
		void ResolvePaint() {
			CandlePaint p = new CandlePaint();
			_candleStyle.Resolve(true, _theme.Up, _theme.IsLight, out p.UpBody, out p.UpLine);
			_candleStyle.Resolve(false, _theme.Down, _theme.IsLight, out p.DownBody, out p.DownLine);
			// The volume bars take the body hues at a fixed alpha.
			Color vu = ChartTheme.ColorOf(p.UpBody);
			Color vd = ChartTheme.ColorOf(p.DownBody);
			// Alpha 85 of 255 is about one third opacity, so the volume bars stay behind the
			// price.
			p.VolUp = ChartTheme.Frozen(Color.FromArgb(85, vu.R, vu.G, vu.B));
			p.VolDown = ChartTheme.Frozen(Color.FromArgb(85, vd.R, vd.G, vd.B));
			_paint = p;
		}

		static Pen PenOf(Brush brush) {
			return PenOf(brush, 1d);
		}

		static Pen PenOf(Brush brush, double width) {
			Pen pen = new Pen(brush, width);
			pen.Freeze();
			return pen;
		}

		// A center on a whole or a .5 pixel, whichever keeps a line of this width
		// crisp.
		static double CrispFor(double v, double width) {
			// An odd width centers on a half pixel and an even width on a whole one, so the stroke
			// covers whole pixels. For v = 10.3 a width of 1 gives 10.5, and a width of 2 gives
			// 10.0. The int cast truncates, so 1.5 is treated as 1.
			return ((int)width) % 2 == 1 ? Math.Floor(v) + 0.5 : Math.Floor(v + 0.5);
		}

		void DrawVolume(DrawingContext dc) {
			VolumeBarsDrawn = 0;
			if (_compact || _aiOnlyView || !_showVolume)
				return;
			int i0, i1;
			VisibleRange(out i0, out i1);
			if (i1 < i0)
				return;

			double max = 0;
			for (int i = i0; i <= i1; i++)
				max = Math.Max(max, _bars[i].Volume);
			// When all visible volume is zero there is nothing to scale against, and the division
			// below would divide by zero.
			if (max <= 0)
				return;
			// A leaned plane draws the bars in 3D.
			if (!_plane.IsFlat) {
				VolumeBarsDrawn = DrawVolume3D(dc, i0, i1, max);
				return;
			}

			double height = _view.PlotHeight;
			// The tallest volume bar takes 16% of the plot height. For example, with a height of
			// 400, max volume 1000 and a bar volume of 250, maxBar is 64 and barH is 16.
			double maxBar = height * 0.16;
			// The bar width is 70% of the slot, floored, and at least 1. A 10 px slot gives 7.
			double inset = Math.Max(1, Math.Floor(_view.SlotWidth * 0.7));

			for (int i = i0; i <= i1; i++) {
				double cx = _view.SlotToX(_barSlots[i] + 0.5);
				// Every nonzero or zero bar keeps at least one pixel so it stays visible.
				double barH = Math.Max(1, maxBar * _bars[i].Volume / max);
				dc.DrawRectangle(_bars[i].IsUp ? _paint.VolUp : _paint.VolDown, null,
					new Rect(Math.Floor(cx - inset / 2), height - barH, inset, barH));
				VolumeBarsDrawn++;
			}
		}

		void DrawCandles(DrawingContext dc) {
			int i0, i1;
			VisibleRange(out i0, out i1);
			if (i1 < i0)
				return;

			// A leaned plane draws the price in 3D.
			if (!_plane.IsFlat) {
				DrawPrice3D(dc, i0, i1);
				return;
			}

			switch (_candleStyle.Kind) {
			case ChartKind.Bars:
				DrawOhlcBars(dc, i0, i1);
				return;
			case ChartKind.Line:
				DrawCloseLine(dc, i0, i1, false);
				return;
			case ChartKind.Area:
				DrawCloseLine(dc, i0, i1, true);
				return;
			}

			CandleStyle style = _candleStyle;
			double slot = _view.SlotWidth;
			// Below 3 px per slot there is no room for a body, so only wicks are drawn.
			bool real = slot >= 3d;
			double bodyW = BodyWidth;
			// The cast truncates the style's pen width to whole pixels, which keeps CrispFor's
			// odd/even choice consistent.
			int wp = (int)style.PenWidth(1d);
			// The pen is kept narrower than the body. For example, bodyW 4 and wp 3 give min(3, 3)
			// = 3. Without real bodies the cap is the slot width instead.
			double penW = real ? Math.Min(wp, Math.Max(1d, bodyW - 1d)) : Math.Min(wp, Math.Max(1d, Math.Floor(slot)));
			// This is the wick and outline width. For example, bodyW 9 and wp 2 give min(2, max(1,
			// 4)) = 2. The half of it computed next insets the outline.
			double wickW = Math.Min(wp, Math.Max(1d, Math.Floor((bodyW - 1) / 2)));
			double half = wickW / 2d;

			// Groups the geometries by fill and stroke so the picture takes a handful
			// of calls regardless of the bar count.
			StreamGeometry wickUp = new StreamGeometry();
			StreamGeometry wickDown = new StreamGeometry();
			StreamGeometry bodyUpF = new StreamGeometry();
			StreamGeometry bodyDownF = new StreamGeometry();
			StreamGeometry bodyUpS = new StreamGeometry();
			StreamGeometry bodyDownS = new StreamGeometry();

			using (StreamGeometryContext wu = wickUp.Open())
			using (StreamGeometryContext wd = wickDown.Open())
			using (StreamGeometryContext buf = bodyUpF.Open())
			using (StreamGeometryContext bdf = bodyDownF.Open())
			using (StreamGeometryContext bus = bodyUpS.Open())
			using (StreamGeometryContext bds = bodyDownS.Open())
			for (int i = i0; i <= i1; i++) {
				ChartBar b = _bars[i];
				// cx sits in the middle of the bar's slot. The body's left edge is derived from it
				// below.
				double cx = Crisp(_view.SlotToX(_barSlots[i] + 0.5));
				double yHi = Math.Floor(_view.PriceToY(b.High));
				double yLo = Math.Ceiling(_view.PriceToY(b.Low));
				// High and low can round onto the same row. Forcing yLo one pixel below yHi keeps
				// every wick at least one pixel tall.
				if (yLo <= yHi) {
					yLo = yHi + 1;
				}

				bool up = b.IsUp;
				StreamGeometryContext wick = up ? wu : wd;
				double bodyTop = 0, bodyBottom = 0, left = 0, right = 0;
				bool drawBody = false;
				if (real) {
					double oy = _view.PriceToY(b.Open);
					double cy = _view.PriceToY(b.Close);
					bodyTop = Math.Round(Math.Min(oy, cy));
					bodyBottom = Math.Round(Math.Max(oy, cy));
					// A doji can have open equal to close. Its body is kept at least one pixel
					// tall so it still shows.
					if (bodyBottom - bodyTop < 1) {
						bodyBottom = bodyTop + 1;
					}

					// Body edges land on whole pixels.
					left = Math.Floor(cx - bodyW / 2 + 0.5);
					right = left + bodyW;
					// Only bodies at least 3 wide and 2 tall get an outline and can be hollow. An
					// inset stroke would cover anything smaller.
					drawBody = right - left >= 3 && bodyBottom - bodyTop >= 2;
				}

				// Hollow applies only to up bars whose body is drawn. A tiny up bar is filled
				// instead of vanishing.
				bool hollow = up && style.HollowUp && drawBody;

				// A hollow body interrupts the wick.
				double dp = CrispFor(_view.SlotToX(_barSlots[i] + 0.5), penW);
				if (hollow) {
					wick.BeginFigure(new Point(dp, yHi), false, false);
					// The upper wick stops at the body top, or at the low if that is higher. The
					// two pieces then leave the hollow interior clear.
					wick.LineTo(new Point(dp, Math.Min(bodyTop, yLo)), true, false);
					wick.BeginFigure(new Point(dp, Math.Max(bodyBottom, yHi)), false, false);
					wick.LineTo(new Point(dp, yLo), true, false);
				} else {
					wick.BeginFigure(new Point(dp, yHi), false, false);
					wick.LineTo(new Point(dp, yLo), true, false);
				}

				if (real) {
					if (!hollow) {
						StreamGeometryContext bfill = up ? buf : bdf;
						bfill.BeginFigure(new Point(left, bodyTop), true, true);
						bfill.LineTo(new Point(right, bodyTop), false, false);
						bfill.LineTo(new Point(right, bodyBottom), false, false);
						bfill.LineTo(new Point(left, bodyBottom), false, false);
					}

					if ((style.BodyOutline || hollow) && drawBody) {
						// Inset by half the stroke so the outline stays inside the body.
						StreamGeometryContext bstr = up ? bus : bds;
						double il = left + half, it = bodyTop + half, ir = right - half, ib = bodyBottom - half;
						bstr.BeginFigure(new Point(il, it), false, true);
						bstr.LineTo(new Point(ir, it), true, false);
						bstr.LineTo(new Point(ir, ib), true, false);
						bstr.LineTo(new Point(il, ib), true, false);
					}
				}
			}

			wickUp.Freeze();
			wickDown.Freeze();
			bodyUpF.Freeze();
			bodyDownF.Freeze();
			bodyUpS.Freeze();
			bodyDownS.Freeze();

			bool outline = style.BodyOutline;
			Brush upLine = outline || style.HollowUp ? _paint.UpLine : _paint.UpBody;
			Brush downLine = outline ? _paint.DownLine : _paint.DownBody;

			dc.DrawGeometry(null, PenOf(upLine, penW), wickUp);
			dc.DrawGeometry(null, PenOf(downLine, penW), wickDown);

			if (real) {
				dc.DrawGeometry(_paint.UpBody, null, bodyUpF);
				dc.DrawGeometry(_paint.DownBody, null, bodyDownF);
				dc.DrawGeometry(null, PenOf(outline ? _paint.UpLine : _paint.UpBody, wickW), bodyUpS);
				dc.DrawGeometry(null, PenOf(outline ? _paint.DownLine : _paint.DownBody, wickW), bodyDownS);
			}
		}

		void DrawOhlcBars(DrawingContext dc, int i0, int i1) {
			// Open and close ticks are real OHLC conventions — drawn only once a
			// slot is wide enough for them to read.
			double slot = _view.SlotWidth;
			int wp = (int)_candleStyle.PenWidth(1d);
			// Ticks need a slot of at least 4 px. Their length is 38% of the slot, and at least 2.
			// A 10 px slot gives 3.
			double tickW = slot >= 4d ? Math.Max(2, Math.Floor(slot * 0.38)) : 0;

			StreamGeometry up = new StreamGeometry();
			StreamGeometry down = new StreamGeometry();
			using (StreamGeometryContext gu = up.Open())
			using (StreamGeometryContext gd = down.Open())
			for (int i = i0; i <= i1; i++) {
				ChartBar b = _bars[i];
				double cx = Crisp(_view.SlotToX(_barSlots[i] + 0.5));
				double yHi = Math.Floor(_view.PriceToY(b.High));
				double yLo = Math.Ceiling(_view.PriceToY(b.Low));
				if (yLo <= yHi)
					yLo = yHi + 1;
				StreamGeometryContext g = b.IsUp ? gu : gd;
				double dp = CrispFor(_view.SlotToX(_barSlots[i] + 0.5), wp);
				g.BeginFigure(new Point(dp, yHi), false, false);
				g.LineTo(new Point(dp, yLo), true, false);
				if (tickW > 0) {
					double oy = CrispFor(_view.PriceToY(b.Open), wp);
					double cy = CrispFor(_view.PriceToY(b.Close), wp);
					g.BeginFigure(new Point(dp - tickW, oy), false, false);
					g.LineTo(new Point(dp, oy), true, false);
					g.BeginFigure(new Point(dp, cy), false, false);
					// The close tick is one pixel longer than the open tick.
					g.LineTo(new Point(dp + tickW + 1, cy), true, false);
				}
			}
			up.Freeze();
			down.Freeze();
			dc.DrawGeometry(null, PenOf(_paint.UpBody, wp), up);
			dc.DrawGeometry(null, PenOf(_paint.DownBody, wp), down);
		}

		public bool AreaIsUp {
			get {
				ChartChange c = ChartChangeCalculator.Compute(_bars, _barSlots,
					_view.FirstVisibleSlot, _view.LastVisibleSlot, _axis, !_compact);
				// Always drawn somewhere, so a degenerate range falls to the positive
				// color rather than nothing.
				return c == null || c.Positive;
			}
		}

		void DrawCloseLine(DrawingContext dc, int i0, int i1, bool area) {
			// One step either side, so the tint fills the full column width at the
			// edges and the line enters and leaves the plot cleanly.
			int a = Math.Max(0, i0 - 1);
			int b = Math.Min(_bars.Count - 1, i1 + 1);

			// An area takes the up or down color of the visible change, a line the
			// theme's accent.
			Color lineColor = ChartTheme.ColorOf(area ? (AreaIsUp ? _theme.Up : _theme.Down) : _theme.Accent);

			Point[] pts = new Point[b - a + 1];
			for (int i = a; i <= b; i++)
				pts[i - a] = new Point(_view.SlotToX(_barSlots[i] + 0.5), _view.PriceToY(_bars[i].Close));

			// A fill needs at least two points to enclose any area.
			if (area && pts.Length > 1) {
				StreamGeometry fill = new StreamGeometry();
				using (StreamGeometryContext f = fill.Open()) {
					// The area closes down to the plot bottom at the first and last X.
					f.BeginFigure(new Point(pts[0].X, _view.PlotHeight), true, true);
					foreach (Point p in pts)
						f.LineTo(p, false, false);
					f.LineTo(new Point(pts[pts.Length - 1].X, _view.PlotHeight), false, false);
				}
				fill.Freeze();
				LinearGradientBrush tint = new LinearGradientBrush(
					Color.FromArgb(0x70, lineColor.R, lineColor.G, lineColor.B),
					Color.FromArgb(0x08, lineColor.R, lineColor.G, lineColor.B), 90);
				tint.Freeze();
				dc.DrawGeometry(tint, null, fill);
			}

			// A single point draws no line segment, so it is drawn as a 2.5 px dot instead.
			if (pts.Length == 1) {
				dc.DrawEllipse(ChartTheme.Frozen(lineColor), null, pts[0], 2.5, 2.5);
				return;
			}

			StreamGeometry line = new StreamGeometry();
			using (StreamGeometryContext g = line.Open()) {
				g.BeginFigure(pts[0], false, false);
				for (int i = 1; i < pts.Length; i++)
					g.LineTo(pts[i], true, true);
			}
			line.Freeze();
			Pen pen = new Pen(ChartTheme.Frozen(lineColor), _candleStyle.PenWidth(_compact ? 1.5d : 2d))
				{ LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
			pen.Freeze();
			dc.DrawGeometry(null, pen, line);
		}

		void DrawPriceAxis(DrawingContext dc, double dpi) {
			double step = AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh, _view.PlotHeight, PriceTickPixels);
			int dec = AxisTicks.DecimalsFor(step);

			// Labels whose centers are too close would draw on top of each other.
			List<double> tags = AxisTagYs();
			double my, mtop, mbot;
			bool wordAbove;
			bool marker = LastMarkerBand(dpi, out my, out mtop, out mbot, out wordAbove);
			foreach (double value in AxisTicks.PriceTicks(_view.PriceLow, _view.PriceHigh, step)) {
				double y = AxisY(_view.PriceToY(value));
				// Skip grid labels that would clash with a tag.
				if (tags.Exists(t => Math.Abs(t - y) < TagHeight / 2 + 2))
					continue;
				FormattedText ft = _theme.Format(AxisTicks.FormatPrice(value, dec), _theme.TextMuted, false, dpi);
				// Nor where the last-price marker stands.
				if (marker && y + ft.Height / 2 + 2 > mtop && y - ft.Height / 2 - 2 < mbot)
					continue;
				dc.DrawText(ft, new Point(_view.PlotWidth + 8, y - ft.Height / 2));
			}
		}

		// The current price written onto the axis as the last-trade marker.
		void DrawLastPriceTag(DrawingContext dc, double dpi) {
			double my, mtop, mbot;
			bool wordAbove;
			if (!LastMarkerBand(dpi, out my, out mtop, out mbot, out wordAbove))
				return;

			ChartBar last = _bars[_bars.Count - 1];
			double step = AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh, _view.PlotHeight, PriceTickPixels);
			// Clears the axis behind the marker.
			dc.DrawRectangle(PlotBackground, null, new Rect(_view.PlotWidth + 1, mtop, Math.Max(0, PriceAxisPx - 1), mbot - mtop + 1d));
			ModernTheme.LastTradeMarker.Draw(dc, _view.PlotWidth, my, PriceAxisPx,
				AxisTicks.FormatLast(last.Close, AxisTicks.DecimalsFor(step)),
				_theme.LastPrice, _theme.Bg, _theme.BoldFace, LastMarkerFontSize, dpi, wordAbove);
		}

		// The expanded mark's word size, in device-independent pixels — one
		// source for the draw and for `LastMarkerBand` below.
		double LastMarkerFontSize { get { return _theme.FontSize * Scale; } }

		// The expanded mark's footprint and which way its word rides, from the
		// last bar's Y — one source for the draw and the grid's hide rule.
		bool LastMarkerBand(double dpi, out double y, out double top, out double bottom, out bool wordAbove) {
			y = top = bottom = 0;
			wordAbove = false;
			if (_bars.Count == 0)
				return false;
			ChartBar last = _bars[_bars.Count - 1];
			double fh = LastMarkerFontSize;
			double blockH = ModernTheme.LastTradeMarker.BlockHeight(fh);
			double wordH = ModernTheme.LastTradeMarker.WordHeight(_theme.BoldFace, fh, dpi);
			ModernTheme.LastTradeMarker.Place(AxisY(_view.PriceToY(last.Close)), _view.PlotHeight, blockH, wordH, out y, out wordAbove);
			// The word sits above or below the block, so the band extends by wordH on that side
			// only.
			top = (wordAbove ? y - blockH / 2 - wordH : y - blockH / 2);
			bottom = (wordAbove ? y + blockH / 2 : y + blockH / 2 + wordH);
			return true;
		}

		// The last-price marker's position for callers outside this class.
		public bool LastMarkerSpot(out double priceY, out double blockY, out bool wordAbove) {
			priceY = 0;
			double mtop, mbot;
			if (_theme == null || !LastMarkerBand(Dpi, out blockY, out mtop, out mbot, out wordAbove)) {
				blockY = 0;
				wordAbove = false;
				return false;
			}
			// A true return from LastMarkerBand means the bar list is not empty, so this index is
			// valid.
			ChartBar last = _bars[_bars.Count - 1];
			priceY = _view.PriceToY(last.Close);
			return true;
		}

		// Where the mark prints, top and bottom of its word and block together.
		public bool LastMarkerExtent(out double top, out double bottom, out bool wordAbove) {
			top = bottom = 0;
			wordAbove = false;
			double by;
			return _theme != null && LastMarkerBand(Dpi, out by, out top, out bottom, out wordAbove);
		}

		// Every tag's center on the axis right now, for the grid-label clash test.
		List<double> AxisTagYs() {
			List<double> ys = new List<double>();
			foreach (PriceMarker mk in _markers) {
				if (MarkerShown(mk))
					ys.Add(_view.PriceToY(MarkerPrice(mk)));
			}
			if (_store != null && _symbol.Length > 0) {
				foreach (ChartDrawing d in _store.For(_symbol)) {
					bool persistent = d.Kind == DrawingKind.HorizontalLine || d.Kind == DrawingKind.HorizontalRay
						|| (_controller.SelectedId.HasValue && _controller.SelectedId.Value == d.Id);
					// A vertical line contributes no price tag.
					if (!d.Visible || !persistent || d.Kind == DrawingKind.VerticalLine)
						continue;
					foreach (DrawingAnchor a in d.Anchors)
						ys.Add(_view.PriceToY(a.Price));
				}
			}
			return ys;
		}

		void DrawAxisTag(DrawingContext dc, double y, string text, Brush fill, double dpi) {
			y = AxisY(y);
			FormattedText ft = _theme.Format(text, InkOn(fill), true, dpi);
			dc.DrawRectangle(fill, null, new Rect(_view.PlotWidth + 1, y - TagHeight / 2, PriceAxisPx - 1, TagHeight));
			dc.DrawText(ft, new Point(_view.PlotWidth + 8, y - ft.Height / 2));
		}

		// First slot past the newest bar's day; on a daily or sequence axis, the
		// slot after the newest bar.
		long NewestDayEndSlot() {
			if (_barSlots.Length == 0)
				return long.MaxValue;
			long newest = _barSlots[_barSlots.Length - 1];
			if (_axis.IsDaily || _axis.IsSequence)
				return newest + 1;
			// This is the first slot of the following day. For example, day ordinal 3 with 78
			// slots per day gives 312.
			return (_axis.DayOrdinalOf(newest) + 1L) * _axis.SlotsPerDay;
		}

		// How far into the price plot the newest day's edge sits, going by
		// NewestDayEndSlot. PositiveInfinity when there are no bars.
		double NewestDayEdgeX() {
			if (_barSlots.Length == 0)
				return double.PositiveInfinity;
			return _view.SlotToX(NewestDayEndSlot());
		}

		// The slot of the last tick the time axis printed.
		public double LastTimeTickSlot { get; private set; }

		// Bottom axis: major ticks bold at full ink, normal ticks muted, each with
		// a short tick line.
		void DrawTimeAxis(DrawingContext dc, double dpi) {
			double bottom = _totalHeight; // top of the time axis
			long newestDayEnd = NewestDayEndSlot();
			LastTimeTickSlot = double.NegativeInfinity;
			foreach (TimeTick tk in AxisTicks.TimeTicks(_axis, _view.FirstVisibleSlot, _view.LastVisibleSlot,
				_view.SlotWidth, 62d * Scale)) {
				// No ticks past the newest day.
				if (tk.Slot >= newestDayEnd)
					continue;
				double x = _view.SlotToX(tk.Slot);
				// On a leaned plane, the tick follows the mapped X of the plot's top edge.
				if (!_plane.IsFlat)
					x = _plane.Map(x, 0d).X;
				// Labels too near either edge of the plot are skipped.
				if (x < 14d || x > _view.PlotWidth - 14d)
					continue;
				// Only ticks that were actually printed count toward the last tick slot.
				LastTimeTickSlot = Math.Max(LastTimeTickSlot, tk.Slot);
				FormattedText ft = _theme.Format(tk.Label,
					tk.IsMajor ? _theme.Text : _theme.TextMuted, tk.IsMajor, dpi);
				dc.DrawText(ft, new Point(x - ft.Width / 2, bottom + (TimeAxisPx - ft.Height) / 2));
				dc.DrawLine(_theme.LinePen, new Point(Crisp(x), bottom), new Point(Crisp(x), bottom + 4d));
			}
		}
	}
}
