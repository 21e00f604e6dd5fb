namespace CyleNia.TIProGUI.ChartV2
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.Windows;
	using System.Windows.Media;

	// The alert this chart is linked to: a dashed vertical line at the alert's bar, a dot at its
	// price, and a chip saying how long ago it was.
	public sealed partial class ChartCanvas
	{
		// The alert the chart is linked to, or null.
		public ChartLinkedAlert LinkedAlert
		{
			get
			{
				return this._alertMark;
			}
		}

		// What a tile tooltip is pointing at here, or null.
		public string LinkedTipAtPoint(Point p)
		{
			return LinkedTipAt(_linkedHits, p);
		}

		public void SetLinkedAlert(ChartLinkedAlert alert)
		{
			this._alertMark = alert;
			this.ResetAlertMarks();
			this.RenderAll();
		}

		private void ResetAlertMarks()
		{
			this.LinkedAlertChip = Rect.Empty;
			this.LinkedAlertDot = Rect.Empty;
			this.LinkedAlertTimeTag = Rect.Empty;
			this.LinkedAlertX = null;
			this.LinkedAlertBeforeBars = false;
		}

		// The alert can be drawn here: it has a stamp, bars are loaded, it names this chart's
		// symbol, and it falls on a past bar rather than the current candle.
		private bool AlertDrawable
		{
			get
			{
				// _barSlots must cover every loaded bar, since the slot of the last bar is read
				// through _bars.Count.
				return this.LinkedAlert != null
					&& this.LinkedAlert.TimeT > 0
					&& _bars.Count > 0
					&& _barSlots.Length >= _bars.Count
					&& string.Equals(this.LinkedAlert.Symbol, _symbol, StringComparison.OrdinalIgnoreCase)
					&& !AlertOnCurrentCandle();
			}
		}

		private bool AlertOnCurrentCandle()
		{
			// An alert on the last loaded bar's slot, or later, counts as the current candle and
			// is not drawn.
			return Math.Floor(_axis.SlotOf(this.LinkedAlert.TimeT)) >= _barSlots[_bars.Count - 1];
		}

		// The slot whose candle marks the alert, clamped to the last loaded bar, or null when the
		// alert is before the first loaded bar.
		private double? AlertSlot()
		{
			// Floor maps a time partway through a bar onto that bar's slot.
			var slot = Math.Floor(_axis.SlotOf(this.LinkedAlert.TimeT));
			if (slot < _barSlots[0])
			{
				return null;
			}

			return Math.Min(slot, _barSlots[_bars.Count - 1]);
		}

		// Bearish red, bullish green, anything else amber.
		private static Color AlertLineColor(AlertDirection d)
		{
			switch (d)
			{
				case AlertDirection.Bearish: return Color.FromRgb(0xEF, 0x44, 0x44);
				case AlertDirection.Bullish: return Color.FromRgb(0x22, 0xC5, 0x5E);
				default: return Color.FromRgb(0xF5, 0xA5, 0x24);
			}
		}

		// Darker chip shades of the same, at the given alpha.
		private static Color AlertChipColor(AlertDirection d, byte alpha)
		{
			switch (d)
			{
				case AlertDirection.Bearish: return Color.FromArgb(alpha, 0xB9, 0x1C, 0x1C);
				case AlertDirection.Bullish: return Color.FromArgb(alpha, 0x15, 0x80, 0x3D);
				default: return Color.FromArgb(alpha, 0xB4, 0x53, 0x09);
			}
		}

		// ---------------------------------------------------------------------
		// The overlay layer - drawn over candles, lines, and bubbles alike.
		// ---------------------------------------------------------------------
		private void DrawLinkedAlertOver(DrawingContext dc, double dpi)
		{
			// Clears the hit rects and position from the last render before any early return, so
			// stale marks never answer hits.
			this.ResetAlertMarks();
			if (!this.AlertDrawable)
			{
				return;
			}

			var width = _view.PlotWidth;
			var height = _view.PlotHeight;
			// Sizes follow Scale but never go below half size: a 20 px chip is never smaller than
			// 10 px.
			var dev = Math.Max(0.5, this.Scale);
			var chipSize = Math.Round(20 * dev);
			var chipPad = Math.Round(6 * dev);
			var since = ChartLinkedAlertRules.SinceText(
				this.LinkedAlert, LastClose, ChartBar.ToTimeT(ChartLinkedAlertRules.Clock()));
			var tooltip = ChartLinkedAlertRules.Tooltip(this.LinkedAlert, since);
			var chipBrush = new SolidColorBrush(AlertChipColor(this.LinkedAlert.Direction, 175));

			// Before the first loaded bar there is no candle to mark: one chip at the left says so.
			var slot = this.AlertSlot();
			if (slot == null)
			{
				var text = _theme.Format(
						"< " + since + " (before the first bar loaded)",
						Brushes.White,
						true,
						dpi,
						0);
				var box = new Rect(
					2,
					Math.Round(34 * dev),
					text.Width + 2 * chipPad,
					chipSize);
				this.LinkedAlertChip = DrawLinkedChip(dc, text, chipBrush, box, chipSize, chipPad);
				this.LinkedAlertBeforeBars = true;
				AddChipHit(_linkedHits, this.LinkedAlertChip, tooltip);
				return;
			}

			// The line sits at the middle of the alert's bar.
			var x = Crisp(_view.SlotToX(slot.Value + 0.5));
			if (x < 0 || x > width)
			{
				return;
			}

			this.LinkedAlertX = x;
			var lineColor = AlertLineColor(this.LinkedAlert.Direction);

			// A dashed line at 1.5 px, strong enough to carry over candles of either colour.
			dc.DrawLine(
				new Pen(new SolidColorBrush(Color.FromArgb(210, lineColor.R, lineColor.G, lineColor.B)), 1.5)
				{
					DashStyle = new DashStyle(new double[] { 5, 4 }, 0)
				},
				new Point(x, 0),
				new Point(x, height));
			// Hit strip from 5 px left of the line, as wide as BubbleLeastSize, over the full
			// height.
			_linkedHits.Add(new KeyValuePair<Rect, string>(new Rect(x - 5, 0, BubbleLeastSize, height), tooltip));

			// The alert's price: a dotted line to the right edge and a dot at the alert's bar.
			if (this.LinkedAlert.Price > 0)
			{
				var y = Crisp(_view.PriceToY(this.LinkedAlert.Price));
				if (y >= 0 && y <= height)
				{
					dc.DrawLine(
						new Pen(new SolidColorBrush(Color.FromArgb(130, lineColor.R, lineColor.G, lineColor.B)), 1)
						{
							DashStyle = new DashStyle(new double[] { 1.5, 3.5 }, 0)
						},
						new Point(x, y),
						new Point(width, y));
					dc.DrawEllipse(
						new SolidColorBrush(lineColor),
						new Pen(Brushes.White, 1.5),
						new Point(x, y),
						5,
						5);
					Rect dot = new Rect(x - 5, y - 5, BubbleLeastSize, BubbleLeastSize);
					this.LinkedAlertDot = dot;

					// The price in words at the dot's left when there is room; otherwise the
					// tooltip alone says it.
					var tagText = _theme.Format("Alert " + this.LinkedAlert.Price.ToString("0.00####", CultureInfo.InvariantCulture),
						_theme.Text,
						true,
						dpi,
						0);
					var tagLeft = x - BubbleLeastSize - tagText.Width;
					// The price text is drawn only when it fits wholly inside the plot with 2 px
					// to spare; the hit area stays either way.
					if (tagLeft >= 2)
					{
						dc.DrawText(tagText, new Point(tagLeft, y - tagText.Height / 2));
					}

					AddChipHit(_linkedHits, new Rect(x - BubbleLeastSize, y - BubbleLeastSize, 20, 20), tooltip);
				}
			}

			// The chip saying how long ago, beside the line on whichever side it fits.
			var text1 = _theme.Format(since, Brushes.White, true, dpi, 0);
			var chipWidth = text1.Width + 2 * chipPad;
			// Passes the chip's right end when it fits right of the line with 4 px to spare;
			// otherwise the left end. This assumes LinkedChipBox treats chipX as the right end.
			var chipX = x + 8 + chipWidth <= width - 4 ? x + 8 + chipWidth : x - 8;
			var box1 = LinkedChipBox(text1, chipX, Math.Round(46 * dev), chipSize, chipPad);
			this.LinkedAlertChip = DrawLinkedChip(dc, text1, chipBrush, box1, chipSize, chipPad);
			AddChipHit(_linkedHits, this.LinkedAlertChip, tooltip);
		}

		// The alert's time, written on the time axis under its line.
		private void DrawLinkedAlertTag(DrawingContext dc, double dpi)
		{
			this.LinkedAlertTimeTag = Rect.Empty;
			if (!this.AlertDrawable || Is3D)
			{
				return;
			}

			var slot = this.AlertSlot();
			if (slot == null)
			{
				return;
			}

			var x = _view.SlotToX(slot.Value + 0.5);
			if (x < 0 || x > _view.PlotWidth)
			{
				return;
			}

			var text = _theme.Format(
				AxisTicks.CrosshairTime(_axis, _axis.SlotOf(this.LinkedAlert.TimeT)),
				Brushes.White,
				true,
				dpi,
				0);
			// Centred under the line with 6 px padding each side, clamped to stay inside the
			// plot's width.
			var left = Math.Max(0, Math.Min(_view.PlotWidth - text.Width - 12, x - text.Width / 2 - 6));
			var rect = new Rect(left, _totalHeight + 1, text.Width + 12, TimeAxisPx - 2);
			dc.DrawRectangle(new SolidColorBrush(AlertChipColor(this.LinkedAlert.Direction, 255)), null, rect);
			dc.DrawText(text, new Point(left + 6, _totalHeight + (TimeAxisPx - text.Height) / 2));
			this.LinkedAlertTimeTag = rect;
		}
	}
}
