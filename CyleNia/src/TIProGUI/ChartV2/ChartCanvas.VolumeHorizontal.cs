/*
 * Builds and draws the TI Wave clouds, legend and buy/sell flags, and the horizontal volume
 * profiles along with placing and dragging their ranges. Wave results are cached in _tiWaveData
 * against _tiWaveVersion, and every reader goes through TiWaveNow, so bands, flips and trades are
 * rebuilt only when that version moves on. A volume range is placed in two steps through _vhArm,
 * First then Second: either two clicks, or one press dragged more than 6 px and released. A placed
 * range's edge is moved through _vhDragRange, and each change that reaches _vh.Ranges raises
 * VolumeHorizontalChanged. Times become x positions through bar slots, so profile edges fall on
 * candle slot edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.TIProGUI.ChartV2.Drawings;
using CyleNia.TIProGUI.ChartV2.Indicators;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed partial class ChartCanvas : FrameworkElement, IChartContext
    {
        /// <summary>
        /// Null means "show the best side". Setting the same value does nothing; any other value
        /// redraws and then raises TiWaveChanged.
        /// </summary>
        public TiWaveSide? TiWaveChosenSide
        {
            get { return _tiWaveChosen; }
            set
            {
                if (_tiWaveChosen == value) return;
                _tiWaveChosen = value;
                RenderAll();
                if (TiWaveChanged != null) TiWaveChanged();
            }
        }

        public TiWaveSide TiWaveSideShown
        {
            get
            {
                TiWaveData data = TiWaveNow();
                // The shown side is the chosen side if there is one, else the computed best, else
                // Long when there is no wave data.
                return _tiWaveChosen ?? (data != null ? data.Best : TiWaveSide.Long);
            }
        }

        public TiWaveSide TiWaveBestSide
        {
            get
            {
                TiWaveData data = TiWaveNow();
                return data != null ? data.Best : TiWaveSide.Long;
            }
        }

        public IList<TiWaveTrade> TiWaveTradesOf(TiWaveSide side)
        {
            TiWaveData data = TiWaveNow();
            if (data == null)
                return new List<TiWaveTrade>();
            // The list is copied, so callers cannot change the cached trade lists.
            return new List<TiWaveTrade>(side == TiWaveSide.Long ? data.Longs : data.Shorts);
        }

        public IList<string> TiWaveColumns()
        {
            return _tiWave != null ? _tiWave.Columns() : new List<string>();
        }

        /// <summary>
        /// Returns null with no wave configuration or no bars. An inactive cloud leaves a null
        /// entry in Bands, which DrawTiWaveUnder skips. Flips come only from the cloud at
        /// FlagCloudIndex; if that cloud is inactive or the index matches none, Flips stays empty
        /// and so do both trade lists.
        /// </summary>
        private TiWaveData TiWaveNow()
        {
            if (_tiWave == null || _bars.Count == 0) return null;
            if (_tiWaveData != null && _tiWaveDataVersion == _tiWaveVersion) return _tiWaveData;

            int n = _bars.Count;
            var data = new TiWaveData();
            data.Bands = new List<TiWaveBand>[_tiWave.Clouds.Count];
            int flagsIndex = _tiWave.FlagCloudIndex;

            for (int c = 0; c < _tiWave.Clouds.Count; c++)
            {
                TiWaveCloud cloud = _tiWave.Clouds[c];
                if (!cloud.Active) continue;

                var fast = new double[n];
                var slow = new double[n];
                for (int i = 0; i < n; i++)
                {
                    double v;
                    // A bar with no value in the column gets NaN, so both arrays keep one entry
                    // per bar.
                    fast[i] = _indicatorValues.TryGet(cloud.FastColumn, _barSlots[i], out v) ? v : double.NaN;
                    slow[i] = _indicatorValues.TryGet(cloud.SlowColumn, _barSlots[i], out v) ? v : double.NaN;
                }

                data.Bands[c] = TiWaveMath.Bands(fast, slow);
                if (c == flagsIndex)
                    data.Flips = TiWaveMath.Flips(fast, slow);
            }

            data.Longs = TiWaveMath.Trades(data.Flips, _bars, TiWaveSide.Long, _tiWave.DisplayOnlyLastTwoTrades);
            data.Shorts = TiWaveMath.Trades(data.Flips, _bars, TiWaveSide.Short, _tiWave.DisplayOnlyLastTwoTrades);
            // A tie goes to Long, as the script's comparison is strict.
            data.Best = TiWaveMath.Total(data.Shorts) > TiWaveMath.Total(data.Longs) ? TiWaveSide.Short : TiWaveSide.Long;

            _tiWaveData = data;
            _tiWaveDataVersion = _tiWaveVersion;
            return data;
        }

        /// <summary>
        /// Cached by colour text and opacity. The opacity is held to 0–100 and scaled to alpha: 40
        /// gives round(102.0) = 102, and 150 counts as 100, giving 255.
        /// </summary>
        private Brush TiWaveBrush(string hex, int opacity)
        {
            string key = hex + "/" + opacity;
            Brush brush;
            if (!_tiWaveBrushes.TryGetValue(key, out brush))
            {
                Color c = ParseColor(hex);
                brush = ChartTheme.Frozen(Color.FromArgb((byte)Math.Round(255.0 * Math.Max(0, Math.Min(100, opacity)) / 100.0), c.R, c.G, c.B));
                _tiWaveBrushes[key] = brush;
            }
            return brush;
        }

        // The slot of a (possibly fractional) bar position, for the clouds. They share the
        // candles' x-axis, so a crossover lands between the two candles it does between them.
        // Past either end the position is held to the first or last bar's slot.
        private double TiWaveSlot(double position)
        {
            int n = _barSlots.Length;
            if (n == 0) return 0;
            int i = (int)Math.Floor(position);
            if (i < 0) return _barSlots[0];
            if (i >= n - 1) return _barSlots[n - 1];
            // For example, position 2.25 with slots[2] = 10 and slots[3] = 14 gives 10 + 0.25 × 4
            // = 11. A fraction under 1e-9 counts as exactly on the bar.
            double frac = position - i;
            return frac < 1e-9 ? _barSlots[i] : _barSlots[i] + frac * (_barSlots[i + 1] - _barSlots[i]);
        }

        // The clouds go under the candles, and only against the main chart.
        public int TiWaveBandsDrawn { get; private set; }

        /// <summary>
        /// Resets TiWaveBandsDrawn on every call, so it counts only this frame's strips. Nothing is
        /// drawn in the AI-only view.
        /// </summary>
        private void DrawTiWaveUnder(DrawingContext dc)
        {
            TiWaveBandsDrawn = 0;
            if (_aiOnlyView) return;

            TiWaveData data = TiWaveNow();
            if (data == null || _bars.Count == 0) return;

            int start, end;
            // VisibleRange gives the bar indices on screen; end below start means none are.
            VisibleRange(out start, out end);
            if (end < start) return;

            // Earlier clouds are drawn over later ones, so the first one on the list reads on top.
            for (int c = _tiWave.Clouds.Count - 1; c >= 0; c--)
            {
                TiWaveCloud cloud = _tiWave.Clouds[c];
                if (!cloud.Active || data.Bands[c] == null) continue;

                foreach (TiWaveBand band in data.Bands[c])
                {
                    // Clip to the plot by index: a cloud has a point per bar, so walk in to the
                    // first point on screen and out to the last, drawing just the strip between.
                    // A band wholly off screen is skipped.
                    int first = 0;
                    int last = band.Position.Count - 1;
                    // The one-bar margin on each side keeps the point just off screen, so the
                    // strip runs out past the plot edge instead of stopping at the first visible
                    // bar. For example, with start 50, walking in stops at the last point before
                    // 49.
                    if (band.Position[last] < start - 1 || band.Position[first] > end + 1) continue;
                    while (first < last && band.Position[first + 1] < start - 1) first++;
                    while (last > first && band.Position[last - 1] > end + 1) last--;
                    // A strip needs at least two points to enclose any area.
                    if (last <= first) continue;

                    StreamGeometry stream = new StreamGeometry();
                    using (StreamGeometryContext ctx = stream.Open())
                    {
                        // The polygon runs along the fast line left to right, then back along the
                        // slow line, and closes filled. The +0.5 puts each point at its bar's
                        // centre.
                        ctx.BeginFigure(new Point(_view.SlotToX(TiWaveSlot(band.Position[first]) + 0.5), _view.PriceToY(band.Fast[first])), true, true);
                        for (int i = first + 1; i <= last; i++)
                            ctx.LineTo(new Point(_view.SlotToX(TiWaveSlot(band.Position[i]) + 0.5), _view.PriceToY(band.Fast[i])), true, false);
                        for (int i = last; i >= first; i--)
                            ctx.LineTo(new Point(_view.SlotToX(TiWaveSlot(band.Position[i]) + 0.5), _view.PriceToY(band.Slow[i])), true, false);
                    }
                    stream.Freeze();
                    dc.DrawGeometry(TiWaveBrush(band.Blue ? cloud.UpColor : cloud.DownColor, cloud.Opacity), null, stream);
                    TiWaveBandsDrawn++;
                }
            }
        }

        // The legend row: each active cloud's pair of values at or before the slot, in the
        // colour of its trend there.
        private double DrawTiWaveLegend(DrawingContext dc, double x, double y, long slot, double dpi)
        {
            // Returns the y for the next legend row, unchanged when the wave is off. The header is
            // drawn even when every cloud lacks values at this slot.
            if (_tiWave == null || _aiOnlyView) return y;

            FormattedText header = _theme.Format("TI Wave", _theme.TextMuted, true, dpi, 0);
            var values = new List<FormattedText>();
            foreach (TiWaveCloud cloud in _tiWave.ActiveClouds)
            {
                double a = _indicatorValues.LatestAtOrBefore(cloud.FastColumn, slot, 3);
                double b = _indicatorValues.LatestAtOrBefore(cloud.SlowColumn, slot, 3);
                if (double.IsNaN(a) || double.IsNaN(b))
                    continue;
                // A cloud missing either value is left out. Where fast equals slow, the up colour
                // is used.
                values.Add(_theme.Format(cloud.Fast + "/" + cloud.Slow + " " + ValueText(a) + " " + ValueText(b), BrushOf(a >= b ? cloud.UpColor : cloud.DownColor), false, dpi, 0));
            }

            double gap = 8.0 * Scale;
            double width = header.Width + values.Sum((FormattedText t) => t.Width + gap);
            // The translucent backing (alpha 190) is drawn only when the theme background is a
            // solid colour.
            if (_theme.Bg is SolidColorBrush bgBrush)
            {
                var back = new SolidColorBrush(Color.FromArgb(190, bgBrush.Color.R, bgBrush.Color.G, bgBrush.Color.B));
                back.Freeze();
                dc.DrawRoundedRectangle(back, null, new Rect(x - 4, y - 1, width + 8, header.Height + 2), 3, 3);
            }

            dc.DrawText(header, new Point(x, y));
            // A plain-text copy of the row is kept in _legendTexts.
            _legendTexts.Add("TI Wave" + (values.Count > 0 ? " " + string.Join(" ", values.Select(t => t.Text)) : string.Empty));

            double cx = x + header.Width + gap;
            foreach (FormattedText text in values)
            {
                dc.DrawText(text, new Point(cx, y));
                cx += text.Width + gap;
            }
            // The next row starts 17 px lower at a scale of 1, rounded to whole pixels.
            return y + Math.Round(17.0 * Scale);
        }

        // The buy and sell flags over the chosen cloud's trends. They go over the candles and
        // the volume, so the wick behind a flag is not read as a price.
        public int TiWaveFlagsDrawn { get; private set; }

        /// <summary>
        /// Flags follow the chosen side, or the best side when none is chosen. They appear only
        /// when DisplayBuySellFlags is on and a flag cloud index is set.
        /// </summary>
        private void DrawTiWaveFlags(DrawingContext dc)
        {
            TiWaveFlagsDrawn = 0;
            if (_tiWave == null || !_tiWave.DisplayBuySellFlags || _aiOnlyView) return;

            TiWaveData data = TiWaveNow();
            int flagsIndex = _tiWave == null ? -1 : _tiWave.FlagCloudIndex;
            if (data == null || flagsIndex < 0) return;
            TiWaveCloud cloud = _tiWave.Clouds[flagsIndex];

            int start, end;
            VisibleRange(out start, out end);
            if (end < start) return;

            TiWaveSide side = _tiWaveChosen ?? data.Best;
            foreach (TiWaveFlag flag in TiWaveMath.Flags(side == TiWaveSide.Long ? data.Longs : data.Shorts))
            {
                // Flags outside the visible bars, or past the last bar, are skipped.
                if (flag.Index < start || flag.Index > end || flag.Index >= _bars.Count) continue;
                // A flag is only drawn where the bars behind it are. The flip pairs are unclipped,
                // so past the left edge they reach back into bars that are not drawn.
                DrawTiWaveFlag(dc, flag.Index, flag.Buy, flag.Buy ? cloud.UpColor : cloud.DownColor);
                TiWaveFlagsDrawn++;
            }
        }

        // A triangle under a buy and over a sell, with the letter centred in it. The fill is the
        // cloud's up or down colour; the stroke is a pale tint of it, as the script's.
        private void DrawTiWaveFlag(DrawingContext dc, int index, bool buy, string hex)
        {
            ChartBar bar = _bars[index];
            // Rounding then adding 0.5 puts the 1.5 px outline on a pixel centre.
            double x = Math.Round(_view.SlotToX(_barSlots[index] + 0.5)) + 0.5;
            double width = 22.0 * Scale;              // -/+ 11 pixels about the bar's slot
            double height = 18.0 * Scale;
            double gap = 8.0 * Scale;
            double offset = 5.0 * Scale;

            // Screen y grows downward. A buy therefore sits 5 px below the bar's low and points up
            // at it, while a sell sits above the high and points down.
            double baseY = buy ? _view.PriceToY(bar.Low) + offset : _view.PriceToY(bar.High) - offset;
            double sign = buy ? 1.0 : -1.0;

            Color color = ParseColor(hex);
            Brush fill = ChartTheme.Frozen(color);
            // Each channel moves 55% of the way to white. For example, 32 becomes 32 + 223 × 0.55
            // = 154.65, which the byte cast truncates to 154.
            var pen = new Pen(ChartTheme.Frozen(Color.FromRgb(
                (byte)(color.R + (255 - color.R) * 0.55),
                (byte)(color.G + (255 - color.G) * 0.55),
                (byte)(color.B + (255 - color.B) * 0.55))), 1.5) { LineJoin = PenLineJoin.Round };
            pen.Freeze();

            StreamGeometry stream = new StreamGeometry();
            using (StreamGeometryContext ctx = stream.Open())
            {
                // A pentagon: the tip at baseY, shoulders gap px further out, then a body height
                // px deep.
                ctx.BeginFigure(new Point(x, baseY), true, true);
                ctx.LineTo(new Point(x + width / 2, baseY + sign * gap), true, false);
                ctx.LineTo(new Point(x + width / 2, baseY + sign * (gap + height)), true, false);
                ctx.LineTo(new Point(x - width / 2, baseY + sign * (gap + height)), true, false);
                ctx.LineTo(new Point(x - width / 2, baseY + sign * gap), true, false);
            }
            stream.Freeze();
            dc.DrawGeometry(fill, pen, stream);

            // The letter's colour is the legibility chooser the themes already use, not a pick
            // of white or black for this fill: a dark theme has a pale grey up-colour.
            FormattedText letter = _theme.Format(buy ? "B" : "S", InkOn(fill), true, Dpi, 11);
            // The letter is centred in the body, below the shoulders.
            double textY = buy ? baseY + gap : baseY - gap - height;
            dc.DrawText(letter, new Point(x - letter.Width / 2, textY + (height - letter.Height) / 2));
        }

        public event Action VolumeHorizontalChanged;

        public int VolumeProfilesDrawn { get; private set; }

        public IList<KeyValuePair<string, Point>> VolumeTotalLabels
        {
            // A copy of the labels from the last profile draw.
            get { return _vhLabels.ToList(); }
        }

        public VolumeHorizontalSettings VolumeHorizontal
        {
            // A clone in both directions: callers cannot edit the live settings, and
            // SetVolumeHorizontal stores a clone of what it is given.
            get { return _vh != null ? _vh.Clone() : null; }
        }

        public bool VolumeRangeArmed
        {
            get { return _vhArm != VhArm.None; }
        }

        public void SetVolumeHorizontal(VolumeHorizontalSettings settings)
        {
            _vh = settings == null ? null : settings.Clone();
            // Turning the feature off also drops any placement or edge drag in progress.
            if (_vh == null) CancelVolumeRange();
            RenderAll();
        }

        /// <summary>
        /// Does nothing without settings or in the AI-only view. Taking focus lets Escape reach
        /// OnKeyDown and cancel.
        /// </summary>
        public void BeginVolumeRange()
        {
            if (_vh == null || _aiOnlyView) return;
            _vhArm = VhArm.First;
            _vhPlacingByDrag = false;
            Cursor = Cursors.Cross;
            Focus();
            RenderOverlay();
        }

        public void CancelVolumeRange()
        {
            // When nothing is armed or dragged, this returns without a redraw.
            if (_vhArm == VhArm.None && _vhDragRange < 0) return;
            _vhArm = VhArm.None;
            _vhPlacingByDrag = false;
            _vhDragRange = -1;
            RenderAll();
        }

        private void RaiseVolumeHorizontalChanged()
        {
            Action handler = VolumeHorizontalChanged;
            if (handler != null) handler();
        }

        // Brushes are frozen and reused; the settings tend to stay the same from frame to frame.
        private Brush VhBrush(string hex, int opacityPercent)
        {
            string key = hex + "/" + opacityPercent;
            Brush brush;
            if (!_vhBrushes.TryGetValue(key, out brush))
            {
                Color c = ParseColor(hex);
                brush = ChartTheme.Frozen(Color.FromArgb((byte)Math.Round(255.0 * Math.Max(0, Math.Min(100, opacityPercent)) / 100.0), c.R, c.G, c.B));
                _vhBrushes[key] = brush;
            }
            return brush;
        }

        // The bar whose slot is nearest this point: a bars chart has no time per pixel.
        private double VhTimeAt(double x)
        {
            if (_bars.Count == 0) return double.NaN;
            long slot = (long)Math.Floor(_view.XToSlot(x));
            int i = LowerBound(_barSlots, slot);
            if (i >= _bars.Count) i = _bars.Count - 1;
            if (i > 0 && Math.Abs(_barSlots[i - 1] - slot) < Math.Abs(_barSlots[i] - slot)) i--;
            return _bars[i].TimeT;
        }

        // A flat row drawn for the bar holding timeT fills that bar's slot, so its edges are
        // the slot's edges. This is where those edges land, exactly as the candle there:
        // SlotToX(floor(slot) + 0.5) is the bar's centre.
        private double VhLeftX(double timeT)
        {
            return _view.SlotToX(Math.Floor(_axis.SlotOf(timeT)));
        }
        private double VhRightX(double timeT)
        {
            return _view.SlotToX(Math.Floor(_axis.SlotOf(timeT)) + 1.0);
        }

        /// <summary>
        /// Range times are resolved against the bars and the axis calendar; with no axis the
        /// calendar passed is null.
        /// </summary>
        private VolumeRange VhResolved(VolumeRange range)
        {
            return VolumeHorizontalMath.Resolve(range, _bars, _axis == null ? null : _axis.Calendar);
        }

        /// <summary>
        /// True for a time at or after the last bar's time; this sets ToNow on ranges that end
        /// there.
        /// </summary>
        private bool VhIsNewest(double timeT)
        {
            return _bars.Count > 0 && timeT >= _bars[_bars.Count - 1].TimeT;
        }

        // The profiles go under the candles, like the wave's clouds: a wick must read as a
        // price and not as a volume. With no ranges, the visible window is profiled.
        private void DrawVolumeHorizontalUnder(DrawingContext dc)
        {
            // The count and labels are cleared first, so they describe only this frame.
            VolumeProfilesDrawn = 0;
            _vhLabels.Clear();
            if (_vh == null || _aiOnlyView || _bars.Count == 0) return;

            var ranges = new List<VolumeRange>(_vh.Ranges);
            // With no stored ranges, the visible bars form one range. Its edges are clamped to the
            // plot, and no dotted boundary lines are drawn.
            bool window = ranges.Count == 0;
            if (window)
            {
                int s, e;
                VisibleRange(out s, out e);
                if (e < s) return;
                ranges.Add(new VolumeRange(_bars[s].TimeT, _bars[e].TimeT));
            }

            for (int r = 0; r < ranges.Count; r++)
            {
                VolumeRange stored = VhResolved(ranges[r]);
                // The range being dragged swaps in the live drag time for the grabbed edge, so its
                // profile follows the pointer before release.
                VolumeRange range = _vhDragRange == r
                    ? (_vhDragStartEdge ? new VolumeRange(_vhDragTimeT, stored.EndTimeT) : new VolumeRange(stored.StartTimeT, _vhDragTimeT))
                    : stored;

                int start, end;
                if (!VolumeHorizontalMath.IndexRange(_bars, range, out start, out end)) continue;

                double xL = VhLeftX(_bars[start].TimeT);
                double xR = VhRightX(_bars[end].TimeT);
                if (window) { xL = Math.Max(0d, xL); xR = Math.Min(_view.PlotWidth, xR); }
                // A range entirely off screen, or under 4 px wide, is skipped before computing the
                // profile.
                if (xR < 0 || xL > _view.PlotWidth || xR - xL < 4.0d) continue;

                if (!window) DrawVolumeRangeEdges(dc, xL, xR);

                VolumeProfile profile = VolumeHorizontalMath.Compute(_bars, start, end, _vh.Rows, _vh.ValueAreaPercent);
                if (profile == null) continue;

                VolumeProfilesDrawn++;
                // For example, a 300 px range with WidthPercent 30 gives rows up to 90 px long;
                // the minimum is 2 px.
                double maxLen = Math.Max(2.0d, (xR - xL) * _vh.WidthPercent / 100.0d);
                foreach (VolumeRow level in profile.Rows)
                {
                    if (level.Total <= 0d) continue;
                    double y0 = _view.PriceToY(level.High);
                    double y1 = _view.PriceToY(level.Low);
                    if (y1 < 0 || y0 > _view.PlotHeight) continue;   // off the pane: skip it
                    // One pixel is taken off each row, leaving a gap between rows, but a row is
                    // never less than 1 px tall.
                    double height = Math.Max(1.0d, (y1 - y0) - 1.0d);

                    // Rows outside the value area go fainter, as in the second script.
                    int alpha = level.InValueArea ? _vh.Opacity : Math.Max(5, _vh.Opacity / 2);
                    // Each length is relative to the largest row, so the fullest row reaches
                    // exactly maxLen.
                    double len = maxLen * level.Total / profile.MaxTotal;

                    if (_vh.UpDown)
                    {
                        double upLen, downLen;
                        VolumeHorizontalMath.SplitLength(len, level.Up, level.Total, out upLen, out downLen);
                        // Placed left, the up part starts at the left edge and the down part
                        // follows it. Placed right, the up part ends at the right edge and the
                        // down part lies to its left.
                        if (_vh.PlaceLeft)
                        {
                            dc.DrawRectangle(VhBrush(_vh.UpColor, alpha), null, new Rect(xL, y0, upLen, height));
                            dc.DrawRectangle(VhBrush(_vh.DownColor, alpha), null, new Rect(xL + upLen, y0, downLen, height));
                        }
                        else
                        {
                            dc.DrawRectangle(VhBrush(_vh.UpColor, alpha), null, new Rect(xR - upLen, y0, upLen, height));
                            dc.DrawRectangle(VhBrush(_vh.DownColor, alpha), null, new Rect(xR - upLen - downLen, y0, downLen, height));
                        }
                    }
                    else
                    {
                        dc.DrawRectangle(VhBrush(_vh.TotalColor, alpha), null, new Rect(_vh.PlaceLeft ? xL : xR - len, y0, len, height));
                    }
                }

                if (_vh.ShowPoc)
                {
                    double y = Math.Round(_view.PriceToY(profile.Poc)) + 0.5;
                    var pen = new Pen(VhBrush(_vh.PocColor, 100), 1.5);
                    pen.Freeze();
                    dc.DrawLine(pen, new Point(xL, y), new Point(xR, y));
                    // Decimals follow the price axis tick step, with at least 2.
                    int decimals = Math.Max(2, AxisTicks.DecimalsFor(AxisTicks.PriceStep(_view.PriceLow, _view.PriceHigh, _view.PlotHeight, PriceTickPixels)));
                    FormattedText label = _theme.Format("POC " + AxisTicks.FormatPrice(profile.Poc, decimals), VhBrush(_vh.PocColor, 100), true, Dpi, 11);
                    dc.DrawText(label, new Point(_vh.PlaceLeft ? Math.Max(xL + 2, xR - label.Width - 4) : xL + 4, y - label.Height - 1));
                }

                if (_vh.ShowTotal)
                {
                    string volume = "Volume " + QuoteText.Volume(profile.TotalVolume);
                    FormattedText label = _theme.Format(volume, _theme.TextMuted, false, Dpi, 11);
                    // The total sits above the High of the last row in profile.Rows and at least 2
                    // px below the top. Its left edge is never placed closer than 2 px to xL.
                    Point at = new Point(_vh.PlaceLeft ? xL + 4 : Math.Max(xL + 2, xR - label.Width - 4), Math.Max(2, _view.PriceToY(profile.Rows[profile.Rows.Length - 1].High) - label.Height - 2));
                    dc.DrawText(label, at);
                    _vhLabels.Add(new KeyValuePair<string, Point>(volume, at));
                }

                if (_vh.ShowValueAreaLines)
                {
                    // Dashed value-area lines use the POC colour at 70 opacity.
                    var pen = new Pen(VhBrush(_vh.PocColor, 70), 1.0d) { DashStyle = DashStyles.Dash };
                    pen.Freeze();
                    double y0 = Math.Round(_view.PriceToY(profile.ValueHigh)) + 0.5;
                    double y1 = Math.Round(_view.PriceToY(profile.ValueLow)) + 0.5;
                    dc.DrawLine(pen, new Point(xL, y0), new Point(xR, y0));
                    dc.DrawLine(pen, new Point(xL, y1), new Point(xR, y1));
                }
            }
        }

        // The boundaries the range was drawn between, faintly, so the range is seen.
        private void DrawVolumeRangeEdges(DrawingContext dc, double x0, double x1)
        {
            // Dotted lines run the full plot height at both range edges, snapped to pixel centres.
            var pen = new Pen(VhBrush(_vh.TotalColor, 55), 1.0d) { DashStyle = DashStyles.Dot };
            pen.Freeze();
            double a = Math.Round(x0) + 0.5, b = Math.Round(x1) + 0.5;
            dc.DrawLine(pen, new Point(a, 0), new Point(a, _view.PlotHeight));
            dc.DrawLine(pen, new Point(b, 0), new Point(b, _view.PlotHeight));
        }

        /// <summary>
        /// Drawn only while a range is armed and the pointer is inside the plot. First shows just
        /// the start hint; Second shades from the start bar to the bar under the pointer.
        /// </summary>
        private void DrawVolumeRangePreview(DrawingContext dc, double dpi)
        {
            if (_vh == null || _vhArm == VhArm.None || _pointer == null) return;
            Point p = FlatOf(_pointer.Value, false);
            if (!IsInPlot(p)) return;

            if (_vhArm == VhArm.First)
            {
                string hint = "Volume (horizontal): click where the stretch starts";
                FormattedText label = _theme.Format(hint, _theme.Text, false, dpi, 11);
                // The hint sits 14 px right of and 16 px below the pointer. It is pushed back
                // inside the plot and kept at least 4 px from its left and top.
                double ax = Math.Min(Math.Max(4, p.X + 14), Math.Max(4, _view.PlotWidth - label.Width - 6));
                double ay = Math.Max(4, Math.Min(_view.PlotHeight - label.Height - 6, p.Y + 16));
                dc.DrawRoundedRectangle(_theme.LabelBg, null, new Rect(ax - 4, ay - 2, label.Width + 8, label.Height + 4), 3, 3);
                dc.DrawText(label, new Point(ax, ay));
                return;
            }

            // The pointer may be on either side of the start; ordering the two times keeps the
            // band's width positive.
            double t0 = Math.Min(_vhStartTimeT, VhTimeAt(p.X)), t1 = Math.Max(_vhStartTimeT, VhTimeAt(p.X));
            double x0 = VhLeftX(t0), x1 = VhRightX(t1);
            dc.DrawRectangle(VhBrush(_vh.TotalColor, 18), null, new Rect(x0, 0, Math.Max(1, x1 - x0), _view.PlotHeight));
            var pen = new Pen(VhBrush(_vh.TotalColor, 85), 1.0d) { DashStyle = DashStyles.Dash };
            pen.Freeze();
            dc.DrawLine(pen, new Point(Math.Round(x0) + 0.5, 0), new Point(Math.Round(x0) + 0.5, _view.PlotHeight));
            dc.DrawLine(pen, new Point(Math.Round(x1) + 0.5, 0), new Point(Math.Round(x1) + 0.5, _view.PlotHeight));

            string hint2 = "click where it ends (Esc cancels)";
            FormattedText label2 = _theme.Format(hint2, _theme.Text, false, dpi, 11);
            double ax2 = Math.Min(Math.Max(4, p.X + 14), Math.Max(4, _view.PlotWidth - label2.Width - 6));
            double ay2 = Math.Max(4, Math.Min(_view.PlotHeight - label2.Height - 6, p.Y + 16));
            dc.DrawRoundedRectangle(_theme.LabelBg, null, new Rect(ax2 - 4, ay2 - 2, label2.Width + 8, label2.Height + 4), 3, 3);
            dc.DrawText(label2, new Point(ax2, ay2));
        }

        /// <summary>
        /// Returns true when the press belongs to volume ranges. Presses past a double-click are
        /// ignored. When armed at First, the press records the start, arms Second and enters
        /// VolumeRange mode, so the matching mouse-up reaches VhRelease. When armed at Second, the
        /// press ends the range. Otherwise a press within 5 px of a placed edge starts a drag; the
        /// earliest range in the list wins.
        /// </summary>
        private bool VhPress(Point p, int clickCount)
        {
            if (_vh == null || _aiOnlyView || clickCount > 2) return false;

            if (_vhArm == VhArm.First)
            {
                double t = VhTimeAt(p.X);
                if (double.IsNaN(t)) return false;
                _vhStartTimeT = t;
                _vhArm = VhArm.Second;
                _vhPlacingByDrag = true;
                _vhDownAt = p;
                _mode = Mode.VolumeRange;
                RenderOverlay();
                return true;
            }

            if (_vhArm == VhArm.Second)
            {
                FinishVolumeRange(VhTimeAt(p.X));
                return true;
            }

            // A placed range's edge: grab it and drag.
            for (int r = 0; r < _vh.Ranges.Count; r++)
            {
                VolumeRange range = VhResolved(_vh.Ranges[r]);
                bool startEdge = Math.Abs(p.X - VhLeftX(range.StartTimeT)) <= 5;
                bool endEdge = Math.Abs(p.X - VhRightX(range.EndTimeT)) <= 5;
                if (!startEdge && !endEdge) continue;
                _vhDragRange = r;
                // When both edges are within 5 px (a narrow range), the nearer one is taken, and a
                // tie takes the start edge.
                _vhDragStartEdge = startEdge && (!endEdge || Math.Abs(p.X - VhLeftX(range.StartTimeT)) <= Math.Abs(p.X - VhRightX(range.EndTimeT)));
                _vhDragTimeT = _vhDragStartEdge ? range.StartTimeT : range.EndTimeT;
                _mode = Mode.VolumeRange;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Dragging an edge changes a profile, so the whole chart redraws. Placing a range only
        /// changes the preview, so only the overlay is redrawn.
        /// </summary>
        private void VhMove(Point p)
        {
            double t = VhTimeAt(p.X);
            if (double.IsNaN(t)) return;

            if (_vhDragRange >= 0)
            {
                _vhDragTimeT = t;
                RenderAll();
                return;
            }
            RenderOverlay();
        }

        private void VhRelease(Point p)
        {
            if (_vhDragRange >= 0)
            {
                int i = _vhDragRange;
                VolumeRange current = VhResolved(_vh.Ranges[i]);
                VolumeRange dragged = _vhDragStartEdge
                    ? new VolumeRange(_vhDragTimeT, current.EndTimeT)
                    : new VolumeRange(current.StartTimeT, _vhDragTimeT);
                // ToNow is recomputed for the new end, so an edge dragged onto or off the newest
                // bar changes it.
                dragged.ToNow = VhIsNewest(dragged.EndTimeT);
                _vhDragRange = -1;
                // A release that leaves both times unchanged writes nothing and raises no change.
                if (dragged.StartTimeT != current.StartTimeT || dragged.EndTimeT != current.EndTimeT)
                {
                    _vh.Ranges[i] = dragged;
                    RaiseVolumeHorizontalChanged();
                }
                RenderAll();
                return;
            }

            // Hold-and-drag really drew the range, so the release closes it.
            if (_vhArm == VhArm.Second && _vhPlacingByDrag && Math.Abs(p.X - _vhDownAt.X) > 6)
            {
                FinishVolumeRange(VhTimeAt(p.X));
                return;
            }
            _vhPlacingByDrag = false;
        }

        /// <summary>
        /// Disarms even when endTimeT is NaN (no bars), in which case no range is added. The start
        /// and end are stored in the order they were picked.
        /// </summary>
        private void FinishVolumeRange(double endTimeT)
        {
            _vhArm = VhArm.None;
            _vhPlacingByDrag = false;
            if (!double.IsNaN(endTimeT) && _vh != null)
            {
                var range = new VolumeRange(_vhStartTimeT, endTimeT);
                range.ToNow = VhIsNewest(range.EndTimeT);
                _vh.Ranges.Add(range);
                // At most 20 ranges are kept; the 21st drops the oldest.
                if (_vh.Ranges.Count > 20) _vh.Ranges.RemoveAt(0);
                RaiseVolumeHorizontalChanged();
            }
            RenderAll();
        }

        private bool VhKey(Key key)
        {
            // Escape is taken only while a range is armed; an edge drag is not cancelled here.
            if (_vhArm == VhArm.None || key != Key.Escape) return false;
            CancelVolumeRange();
            return true;
        }

        /// <summary>
        /// Test entry points that run the same press, move and release handling without mouse
        /// events. Release always returns the mode to None, as OnMouseUp does.
        /// </summary>
        public bool SimulateVolumePress(Point p) { _pointer = p; bool handled = VhPress(FlatOf(p, false), 1); RenderOverlay(); return handled; }
        public void SimulateVolumeMove(Point p) { _pointer = p; if (_mode == Mode.VolumeRange) VhMove(FlatOf(p, true)); RenderOverlay(); }
        public void SimulateVolumeRelease(Point p) { if (_mode == Mode.VolumeRange) VhRelease(FlatOf(p, true)); _mode = Mode.None; RenderOverlay(); }
        public bool SimulateVolumeKey(Key key) { return VhKey(key); }

        public double VolumeRangeLeftX(VolumeRange range) { return VhLeftX(VhResolved(range).StartTimeT); }
        public double VolumeRangeRightX(VolumeRange range) { return VhRightX(VhResolved(range).EndTimeT); }

        /// <summary>
        /// A new list of resolved ranges is built on each read.
        /// </summary>
        public IList<VolumeRange> VolumeRangesResolved
        {
            get
            {
                var list = new List<VolumeRange>();
                if (_vh != null) foreach (VolumeRange r in _vh.Ranges) list.Add(VhResolved(r));
                return list;
            }
        }

        // Whether a press here lands on a placed range's edge, which is ours to take.
        private bool VhOnEdge(Point p)
        {
            // The 5 px edge test matches VhPress. It reports false while a range is armed, so
            // UpdateCursor shows the cross rather than the resize cursor.
            if (_vh == null || _aiOnlyView || _vhArm != VhArm.None || !IsInPlot(p)) return false;
            foreach (VolumeRange r in _vh.Ranges)
            {
                VolumeRange rr = VhResolved(r);
                if (Math.Abs(p.X - VhLeftX(rr.StartTimeT)) <= 5 || Math.Abs(p.X - VhRightX(rr.EndTimeT)) <= 5) return true;
            }
            return false;
        }

        public IList<SessionLabelDrawn> SessionLabelsDrawn
        {
            // Returns the canvas's own list, not a copy.
            get { return _sessionLabels; }
        }

        public int SessionBoundaryMarksDrawn { get; private set; }

        public IList<Rect> SessionBoundaryWordBoxes { get { return _boundaryWordBoxes; } }

        public int SessionBoundaryWordsDrawn { get; private set; }

        // On the same terms that pick the session bands.
        private bool SessionBandsApply
        {
            // Bands apply only in a full-size, intraday, time-based chart whose calendar has
            // extended hours.
            get { return !_compact && !_axis.IsDaily && !_axis.IsSequence && _axis.Calendar != null && _axis.Calendar.HasExtendedHours; }
        }
    }
}
