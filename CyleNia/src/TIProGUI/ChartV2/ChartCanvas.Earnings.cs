/*
 * Draws support and resistance levels (current ones and faded earlier copies) with price plates
 * that try not to overlap. It also draws the earnings marks: a translucent yellow band over the
 * reported release's bars, an E tag at its foot, and a pill-shaped bubble near the top of the
 * plot. DrawEarningsUnder stores the band's rectangle in _earningsBeam, and DrawEarningsOver
 * places the tag only when that rectangle is non-empty, so the under pass must run first in a
 * render. The bubble is planned first, which fills _bubblePlan and caches the measured text
 * pieces, and DrawEarningsBubble then paints that plan. Earnings appear only while their stored
 * symbol matches the chart's symbol, and tooltips hit-test the tag and bubble rectangles kept from
 * the last draw.
 */
namespace CyleNia.TIProGUI.ChartV2
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Media;
    using CyleNia.TIProGUI.ChartV2.Drawings;

	public sealed partial class ChartCanvas
	{
		// A faded copy of an earlier level, anchored where it began.
		private Rect DrawGhost(DrawingContext dc, double dpi, LevelGhost ghost, bool inner, int decimals, List<Rect> livePlates, List<Rect> ghostPlates)
		{
            // Returns the plate's rectangle, or Rect.Empty when the level is off the plot or its
            // plate would overlap another; in the overlap case the dashed line has already been
            // drawn.
            PriceLevel level = ghost.Level;
			var width = _view.PlotWidth;
			var height = _view.PlotHeight;
			// Rounding and then adding 0.5 puts the line on a pixel centre so it renders crisp; a
			// price above or below the plot draws nothing.
			var priceY = Math.Round(_view.PriceToY(level.Price)) + 0.5;
			if (priceY < 0 || priceY > height)
			{
				return Rect.Empty;
			}

			// The line starts at the x of the level's first bar, clamped to 0 once that bar has
			// scrolled off the left edge.
			double startX = Math.Max(0, _view.SlotToX(_barSlots[level.FirstIndex]));
			// Opacity fades with age: age 1 gives 0.55, age 2 gives 0.43, age 4 gives 0.19, and
			// from age 5 on the 0.15 floor holds.
			double opacity = Math.Max(0.15, 0.55 - 0.12 * (ghost.Age - 1));
			Color ink = _theme.IsLight ? Color.FromRgb(0x15, 0x6F, 0xD8) : Color.FromRgb(0x2F, 0x96, 0xF3);
			if (inner)
			{
				ink = _theme.IsLight ? Color.FromRgb(0x4A, 0x9B, 0xE8) : Color.FromRgb(0x7F, 0xC1, 0xFA);
            }

			var pen = new Pen(
                ChartTheme.Frozen(Color.FromArgb((byte)Math.Round(255 * opacity), ink.R, ink.G, ink.B)), 1.5);
			pen.DashStyle = new DashStyle(new double[] { OverlayReach, 3 }, 0);
			pen.StartLineCap = PenLineCap.Round;
			pen.EndLineCap = PenLineCap.Round;
			pen.DashCap = PenLineCap.Round;
			pen.Freeze();
			dc.DrawLine(pen, new Point(startX, priceY), new Point(width, priceY));

			var name = (ghost.IsResistance ? "Resistance" : "Support") + (inner ? " 2" : "");
			var inkText = inner && _theme.IsLight ? Color.FromRgb(0x0B, 0x2A, 0x4A) : Colors.White;
			// Text alpha is 204 scaled by opacity, e.g. 204 × 0.55 ≈ 112.
			var plateText = _theme.Format(
                name + "  " + AxisTicks.FormatPrice(level.Price, decimals),
                ChartTheme.Frozen(Color.FromArgb((byte)Math.Round(204 * opacity), inkText.R, inkText.G, inkText.B)),
                true,
                dpi,
                11);
			var plateWidth = plateText.Width + 12;
			var plateHeight = plateText.Height + 4;
			// The plate is centred on the line vertically and clamped so it stays inside the
			// plot's height.
			var plateY = Math.Max(0, Math.Min(height - plateHeight, Math.Round(priceY - plateHeight / 2)));
			var plateRect = new Rect(width - plateWidth - 12, plateY, plateWidth, plateHeight);
			// A ghost plate never moves; any overlap with a live plate or an earlier ghost plate
			// drops it, though its line stays.
			foreach (var taken in livePlates)
			{
				if (plateRect.IntersectsWith(taken))
				{
					return Rect.Empty;
				}
			}

			foreach (var taken in ghostPlates)
			{
				if (plateRect.IntersectsWith(taken))
				{
					return Rect.Empty;
				}
			}

			dc.DrawRoundedRectangle(
                ChartTheme.Frozen(Color.FromArgb((byte)Math.Round(55 * opacity), ink.R, ink.G, ink.B)),
                null,
				plateRect,
				3,
				3);
			dc.DrawText(plateText, new Point(plateRect.X + 6, plateRect.Y + 2));
			return plateRect;
		}

        /// <summary>
        /// Takes the first character plus everything after the first space, so a name without a
        /// space, such as "Resistance", becomes just "R".
        /// </summary>
        private static string ShortName(string name)
        {
            // "Support 3" becomes "S3".
            var space = name.IndexOf(' ');
            return name.Substring(0, 1) + (space < 0 ? "" : name.Substring(space + 1));
        }

        // ---------------------------------------------------------------------
        // Levels.
        // ---------------------------------------------------------------------
        // `suffix` follows the price on the plate.
        private Rect DrawLevel(DrawingContext dc, double dpi, PriceLevel level, string name, int decimals,
			List<Rect> plates, bool inner, string suffix = "")
        {
            var width = _view.PlotWidth;
            var height = _view.PlotHeight;
            var priceY = Math.Round(_view.PriceToY(level.Price)) + 0.5;
            // Cleared first so that a level off the plot leaves _plateText empty.
            _plateText = "";
            if (priceY < 0 || priceY > height)
            {
                return Rect.Empty;
            }

            double startX = Math.Max(0, _view.SlotToX(_barSlots[level.FirstIndex]));

            // A pair's inner level draws in a lighter ink, and only the outer level carries a price band.
            Color ink = _theme.IsLight ? Color.FromRgb(0x15, 0x6F, 0xD8) : Color.FromRgb(0x2F, 0x96, 0xF3);
			if (inner)
			{
				ink = _theme.IsLight ? Color.FromRgb(0x4A, 0x9B, 0xE8) : Color.FromRgb(0x7F, 0xC1, 0xFA);
			}

			if (_levelBands && !inner)
			{
				// A band thinner than 4 px is widened to 4 px around its centre so it stays
				// visible.
				var highY = _view.PriceToY(level.High);
				var lowY = _view.PriceToY(level.Low);
				if (lowY - highY < 4)
				{
					var center = (highY + lowY) / 2;
					highY = center - 2;
					lowY = center + 2;
				}

				dc.DrawRectangle(
					ChartTheme.Frozen(Color.FromArgb(_theme.IsLight ? (byte)34 : (byte)46, ink.R, ink.G, ink.B)),
					null,
					new Rect(startX, highY, Math.Max(1, width - startX), lowY - highY));
			}

			// Compact lines are half a pixel thinner; the inner level has longer dashes.
			var lineWidth = inner ? (_compact ? 1.0 : 1.5) : (_compact ? 1.5 : 2.0);
			var pen = new Pen(ChartTheme.Frozen(ink), lineWidth);
			pen.DashStyle = inner ? new DashStyle(new double[] { 6, 3 }, 0) : new DashStyle(new double[] { 3, 2 }, 0);
			pen.Freeze();
			dc.DrawLine(pen, new Point(startX, priceY), new Point(width, priceY));

			Brush inkText = inner && _theme.IsLight ? ChartTheme.Frozen(Color.FromRgb(0x0B, 0x2A, 0x4A)) : Brushes.White;
			// Compact mode gives e.g. "S3 12.50", full mode "Support 3  12.50"; the suffix goes
			// after the price in both.
			_plateText = (_compact ? ShortName(name) + " " : name + "  ") +
                AxisTicks.FormatPrice(level.Price, decimals) + suffix;
			var plateText = _theme.Format(_plateText, inkText, true, dpi, _compact ? 9.0 : 11.0);
			var plateWidth = plateText.Width + 2 * (_compact ? 4 : 6);
			var plateHeight = plateText.Height + 2 * (_compact ? 1 : 2);
			// Compact plates start at the left (x = 6); full plates sit 12 px in from the right
			// edge.
			double plateX = _compact ? 6 : width - plateWidth - 12;
			var plateY = Math.Max(0, Math.Min(height - plateHeight, Math.Round(priceY - plateHeight / 2)));
			var plateRect = new Rect(plateX, plateY, plateWidth, plateHeight);
			// Up to four passes: each finds the last plate in the list that collides, then moves
			// right of it (compact) or left of it (full) with a 6 px gap. After four passes a
			// remaining overlap is kept.
			for (int pass = 0; pass < 4; pass++)
			{
				var hit = Rect.Empty;
				foreach (var taken in plates)
				{
					if (plateRect.IntersectsWith(taken))
					{
						hit = taken;
					}
				}

				if (hit.IsEmpty)
				{
					break;
				}

				plateRect.X = _compact ? hit.Right + 6 : hit.Left - plateWidth - 6;
			}

			// Shifting right can push a compact plate past the edge, so it is pulled back flush to
			// the right; the next step clamps leftward shifts at 0.
			if (_compact && plateRect.Right > width)
			{
				plateRect.X = width - plateWidth;
			}

			if (plateRect.X < 0)
			{
				plateRect.X = 0;
			}

			// Adding to the shared list makes later levels in the same render steer around this
			// plate.
			plates.Add(plateRect);
			_levelTexts.Add(_plateText);

			dc.DrawRoundedRectangle(
				ChartTheme.Frozen(Color.FromArgb(inner ? (byte)215 : (byte)235, ink.R, ink.G, ink.B)),
				null,
				plateRect,
				3,
				3);
			dc.DrawText(plateText, new Point(plateRect.X + (_compact ? 4 : 6), plateRect.Y + (_compact ? 1 : 2)));
			return plateRect;
        }

        // ---------------------------------------------------------------------
        // Earnings: a yellow translucent band over the release's bars, an `E` tag at its foot,
        // and a bubble in the chart's top strip.
        // ---------------------------------------------------------------------
        public ChartEarnings Earnings
        {
            get
            {
                return this._earnings;
            }
        }

        /// <summary>
        /// These rectangles come from the latest draw and are Rect.Empty when that mark was not
        /// drawn; hit tests read them.
        /// </summary>
        public Rect EarningsBeamBox
        {
            get
            {
                return this._earningsBeam;
            }
        }

        public Rect EarningsTagBox
        {
            get
            {
                return this._earningsTag;
            }
        }

        public Rect EarningsBubbleBox
        {
            get
            {
                return this._earningsBubble;
            }
        }

        public void SetEarnings(string symbol, ChartEarnings earnings)
        {
            // A null symbol is kept as an empty string, which EarningsHere treats as no earnings.
            var s = symbol ?? "";
            // Skips the full re-render when the data and the symbol (ignoring case) are unchanged.
            if (ChartEarnings.Same(earnings, this.Earnings) && string.Equals(s, this._earningsSymbol, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            this._earnings = earnings;
            this._earningsSymbol = s;
            this.RenderAll();
        }
        private ChartEarnings EarningsHere
		{
			get
			{
				// Earnings are shown only for the chart's own symbol, compared ignoring case, so
				// data stored for another symbol stays hidden.
				if (this.Earnings == null || this._earningsSymbol.Length <= 0 || !string.Equals(this._earningsSymbol, this._symbol, StringComparison.OrdinalIgnoreCase))
				{
					return null;
				}

				return this.Earnings;
			}
		}
        private bool BubbleShown
		{
			get
			{
				var e = this.EarningsHere;
				// The bubble needs full (non-compact) mode and earnings flagged Soon.
				return !this._compact && e != null && e.Soon;
			}
		}

        private double EarningsBand
		{
			get
			{
				if (!BubbleShown)
				{
					return 0d;
				}

				// Reserves 52 px scaled when the bubble is shown, e.g. 78 at a Scale of 1.5,
				// otherwise 0.
				return Math.Round(52 * Scale);
			}
		}

        private void DrawEarningsUnder(DrawingContext dc, double w, double h)
        {
            // Reset before any early return so the over pass and hit tests see Rect.Empty when no
            // band is drawn this frame.
            this._earningsBeam = Rect.Empty;
            if (_aiOnlyView)
            {
                return;
            }

            var e = this.EarningsHere;
			if (e == null || !e.Reported)
			{
				return;
			}

            double first, count;
            if (!e.SlotsOn(_axis, out first, out count))
			{
				return;
			}

            double dx = this._view.SlotToX(first), ex = this._view.SlotToX(first + count);
            // A single bar's band is inset a little from its edges.
            if (count <= 1)
            {
                // A single bar is inset by 8% of its width on each side, floored, e.g. a 25 px bar
                // loses 2 px per side.
                var pad = Math.Floor((ex - dx) * 0.08);
                dx = dx + pad;
                ex = ex - pad;
            }
            if (ex - dx < 3) // from far out, a one-minute bar narrower than a pixel must still be seen
			{
				var mid = (dx + ex) / 2;
				dx = mid - 1.5;
				ex = mid + 1.5;
			}

            // The band is skipped when it lies entirely off the plot.
            if (ex < 0 || dx > w)
			{
				return;
			}

            dx = Math.Round(dx);
            // Rounding could collapse the band, so its right edge stays at least 1 px right of its
            // left.
            ex = Math.Max(dx + 1, Math.Round(ex));
            var one = count > 1; // an interval: a band and hairlines at its edges; one bar: the band alone
            // An interval gets a faint fill plus edge lines; a single bar gets a stronger fill
            // with no edges.
            var fill = _theme.IsLight ? Color.FromArgb(one ? (byte)24 : (byte)72, 0xFF, 0xFF, 0x00)
                                      : Color.FromArgb(one ? (byte)15 : (byte)44, 0xFF, 0xFF, 0x00);
            var rect = new Rect(dx, 0, ex - dx, h);
            dc.DrawRectangle(ChartTheme.Frozen(fill), null, rect);
            if (one)
            {
                var edge = new Pen(ChartTheme.Frozen(Color.FromArgb(
                    _theme.IsLight ? (byte)150 : (byte)96, 0xFF, 0xFF, 0x00)), 1);
				edge.Freeze();
				// Edge lines sit half a pixel inside each band edge; the right one is drawn only
				// when it lies strictly right of the left one.
				var left = Math.Floor(dx) + 0.5;
				var right = Math.Floor(ex) - 0.5;
				if (left >= 0 && left <= w)
				{
					dc.DrawLine(edge, new Point(left, 0), new Point(left, h));
				}

                if (right >= 0 && right <= w && right > left)
                {
                    dc.DrawLine(edge, new Point(right, 0), new Point(right, h));
                }
            }

            this._earningsBeam = rect;
        }

        private string EarningsTipAt(Point p)
        {
            var e = this.EarningsHere;
			if (e == null)
			{
				return null;
			}

			// The tag is checked before the bubble, with a 3 px margin on every side to make
			// hovering easier.
			if (!this.EarningsTagBox.IsEmpty)
			{
				var box = this.EarningsTagBox;
				box.Inflate(3, 3);
				if (box.Contains(p))
				{
					return e.Tooltip;
				}
			}

			if (this.EarningsBubbleBox.IsEmpty || !this.EarningsBubbleBox.Contains(p))
			{
				return null;
			}

            return e.Tooltip;
        }

        private void DrawEarningsOver(DrawingContext dc, double w, double h, double dpi)
        {
            this._earningsTag = Rect.Empty;
			// The tag needs a band drawn in this frame.
			if (this.EarningsBeamBox.IsEmpty || this.EarningsHere == null)
			{
				return;
			}

			var size = Math.Round((_compact ? 13 : 18) * Scale);
			var mid = this.EarningsBeamBox.Left + this.EarningsBeamBox.Width / 2d;
			// Centred under the band and kept 1 px inside the plot; it sits 4 px (scaled) above
			// the bottom.
			var left = Math.Max(1, Math.Min(w - size - 1, Math.Round(mid - size / 2d)));
			var tag = OffLastCandle(new Rect(left, Math.Max(0, h - size - Math.Round(4 * Scale)), size, size), true);
			dc.DrawRoundedRectangle(EarningsFill, EarningsEdge, tag, 3, 3);
			double fontSize = _compact ? 9 : 12;
			var text = _theme.Format("E", EarningsInk, true, dpi, fontSize);
			// The target baseline is the tag's vertical centre plus 0.35 of the font size;
			// subtracting the text's own baseline lands the glyph there.
			var baseline = tag.Top + tag.Height / 2d + 0.35 * fontSize * _theme.FontScale;
			dc.DrawText(text, new Point(tag.Left + (tag.Width - text.Width) / 2d, baseline - text.Baseline));
			this._earningsTag = tag;
		}

		// The wording a drawn bubble carries - empty when no bubble is drawn.
		public string EarningsBubbleWords
		{
			get
			{
				if (!this.BubbleShown || this._bubblePlan.IsEmpty)
				{
					return "";
				}

				return this._bubbleWords;
			}
		}

        private void PlanEarningsBubble(double dpi, int hoveredBar)
        {
			PlanEarningsBubbleCore(dpi, hoveredBar);
			// The row state is recorded after planning and compared with the last values reported.
			var second = this.BubbleShown && this._earningsSecondRow;
			var bottom = second ? this._bubblePlan.Bottom : 0d;
			if (second != this._earningsRowReported || bottom != this._earningsRowBottomReported)
			{
				this._earningsRowReported = second;
				this._earningsRowBottomReported = bottom;
				// The handler is raised only on a change, and later through the dispatcher, so
				// listeners run after this render pass instead of inside it.
				this.Dispatcher.BeginInvoke(new Action(() =>
				{
					var handler = this.EarningsRowChanged;
					if (handler != null)
					{
						handler();
					}
				}));
			}
		}

		public bool EarningsOnSecondRow
		{
			get
			{
				return this.BubbleShown && this._earningsSecondRow;
			}
		}

		public double EarningsRowBottom
		{
			get
			{
				if (!this.EarningsOnSecondRow || this._bubblePlan.IsEmpty)
				{
					return 0d;
				}

				return this._bubblePlan.Bottom;
			}
		}

		public event Action EarningsRowChanged;
		/// <summary>
		/// Returns the horizontal gaps between left and right not covered by the change-plan box or
		/// the last candle box, where a box counts only if it overlaps the row vertically (2 px
		/// slack) and is widened 8 px each side. E.g. left 100, right 500, box 200–260 gives spans
		/// 100–192 and 268–500.
		/// </summary>
		private List<KeyValuePair<double, double>> FreeSpans(double left, double right, double top, double height)
		{
			var spans = new List<KeyValuePair<double, double>>();
			var blocked = new List<KeyValuePair<double, double>>();
			foreach (var box in new[] { this._changePlanBox, this.LastCandleBox })
			{
				if (!box.IsEmpty && box.Top < top + height + 2 && box.Bottom > top - 2)
				{
					blocked.Add(new KeyValuePair<double, double>(box.Left - 8, box.Right + 8));
				}
			}

			blocked.Sort((a, b) => a.Key.CompareTo(b.Key));
			var free = left;
			foreach (var span in blocked)
			{
				if (span.Key > free)
				{
					spans.Add(new KeyValuePair<double, double>(free, Math.Min(span.Key, right)));
				}

				// Taking the max handles blocked spans that overlap or nest.
				free = Math.Max(free, span.Value);
				if (free >= right)
				{
					break;
				}
			}

			if (free < right)
			{
				spans.Add(new KeyValuePair<double, double>(free, right));
			}

			return spans;
		}

        private double BubbleWords(string wording, string strong, double size, double pad, double dpi,
                                   out FormattedText head, out FormattedText bold, out FormattedText tail)
        {
            // Splits the wording around the first occurrence of the strong part. Without one, all
            // text goes in the head and the bold and tail pieces are empty.
            var start = strong.Length > 0 ? wording.IndexOf(strong, StringComparison.Ordinal) : -1;
			var lead = start >= 0 ? wording.Substring(0, start) : wording;
			var after = start >= 0 ? wording.Substring(start + strong.Length) : "";
			var key = start >= 0 ? strong : "";
			head = _theme.Format(lead, EarningsInk, false, dpi, size);
			bold = _theme.Format(key, EarningsInk, true, dpi, size);
			tail = _theme.Format(after, EarningsInk, false, dpi, size);
			// Head and bold widths include trailing whitespace because text follows them; the
			// tail's does not. Padding is added on both sides.
			return head.WidthIncludingTrailingWhitespace + bold.WidthIncludingTrailingWhitespace + tail.Width
				+ 2 * pad;
		}

        private void PlanEarningsBubbleCore(double dpi, int hoveredBar)
        {
            // Reset first, so an early return or a failure to fit leaves no plan and no second
            // row.
            this._bubblePlan = Rect.Empty;
			this._earningsSecondRow = false;
			if (!this.BubbleShown)
			{
				return;
			}

            var e = this.EarningsHere;
			var pad = Math.Round(9 * Scale);
			// Height is 18 px scaled, capped at the time axis height.
			var height = Math.Min(Math.Round(18 * Scale), TimeAxisHeight);
			var unit = _theme.Format("X", EarningsInk, false, dpi, 0d).Height;
			var legend = LegendLayout(null, -1, dpi);
			var row1 = Math.Max(2, Math.Round(8 + (unit / 2) - (height / 2)));
			var row2 = Math.Round(28 * Scale);
			var tops = new[] { row1, row2 };
			// Row 1 starts 14 px (scaled) past the legend and ends 64 px (scaled) before the right
			// edge; row 2 spans from BubbleLeastSize to 4 px before the right edge.
			var starts = new[] { Math.Round(legend + Math.Round(14 * Scale)), BubbleLeastSize };
			var ends = new[] { this._view.PlotWidth - Math.Round(64 * Scale), this._view.PlotWidth - 4 };
			// Tries wordings from longest to the bare "E". For each one it tries row 1 then row 2,
			// each free span left to right, and font sizes from 12 down to BubbleLeastSize. The
			// first fit wins, so a longer wording on row 2 beats a shorter one on row 1.
			foreach (var wording in new[] { e.Notice, e.NoticeShort, e.NoticeBare, "E" })
			{
				if (wording.Length == 0)
				{
					continue;
				}

				var strong = e.NoticeStrong.Length > 0 && wording.IndexOf(e.NoticeStrong, StringComparison.Ordinal) >= 0 ? e.NoticeStrong : "";
				var padOf = wording == "E" ? Math.Round(5 * Scale) : pad;
				for (var row = 0; row < 2; row++)
				{
					foreach (var span in FreeSpans(starts[row], ends[row], tops[row], height))
					{
						for (var size = 12d; size >= BubbleLeastSize; size--)
						{
							FormattedText head, bold, tail;
							var width = BubbleWords(wording, strong, size, padOf, dpi, out head, out bold, out tail);
							if (width > span.Value - span.Key)
							{
								continue;
							}

							var left = Math.Round(span.Key);
							// On row 1, a hovered bar's legend may be wider, so the bubble moves
							// past it plus 8 px (scaled) if it still fits in the span.
							if (row == 0 && hoveredBar >= 0)
							{
								var clear = Math.Round(LegendLayout(null, hoveredBar, dpi) + 8 * Scale);
								if (clear > left && clear + width <= span.Value)
								{
									left = clear;
								}
							}

							// The measured pieces are cached so drawing does not format them
							// again.
							this._bubbleHead = head;
							this._bubbleStrong = bold;
							this._bubbleTail = tail;
							this._bubbleSize = size;
							this._bubblePad = padOf;
							this._bubbleWords = wording;
                            this._earningsSecondRow = row == 1;
							this._bubblePlan = new Rect(left, tops[row], width, height);
							return;
						}
					}
				}
			}
		}

        private void DrawEarningsBubble(DrawingContext dc, double dpi)
        {
            this._earningsBubble = Rect.Empty;
			if (!this.BubbleShown || this._bubblePlan.IsEmpty)
			{
				return;
			}

			var tag = this._bubblePlan;
            // A radius of half the height makes the ends fully round.
            var radius = tag.Height / 2d;
			dc.DrawRoundedRectangle(EarningsFill, null, tag, radius, radius);
			var baseline = tag.Top + radius + 0.35 * this._bubbleSize * _theme.FontScale;
			var x = tag.Left + this._bubblePad;
			dc.DrawText(this._bubbleHead, new Point(x, baseline - this._bubbleHead.Baseline));
			// Each piece advances by its width including trailing whitespace, so spaces between
			// head, bold and tail survive.
			x += this._bubbleHead.WidthIncludingTrailingWhitespace;
			dc.DrawText(this._bubbleStrong, new Point(x, baseline - this._bubbleStrong.Baseline));
			x += this._bubbleStrong.WidthIncludingTrailingWhitespace;
			dc.DrawText(this._bubbleTail, new Point(x, baseline - this._bubbleTail.Baseline));
			this._earningsBubble = tag;
		}
    }
}
