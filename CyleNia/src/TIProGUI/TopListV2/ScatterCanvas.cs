/*
 * Draws one window's scatter plot and turns pointer activity over it into hover and click events.
 * SetData or a size change drops the cached layout, and LayOut then asks ScatterLayout.Compute to
 * place dots and labels, measuring labels with the same text setup that drawing uses. The layout
 * is kept until width, height or pixels per dip change. OnRender draws in layers over that layout.
 * Label indexes from the result are shared by hit testing, hover state and drawing, and are mapped
 * back to points through each label's Index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>Draws the scatter plot: a dot and a label for each symbol, the median lines, and a key beneath.</summary>
    public sealed class ScatterCanvas : FrameworkElement
    {
        /// <summary>The height of the key strip under the plot, when there is room for it.</summary>
        public const double KeyHeight = 24.0;

        const double KeyGap = 18.0;                // Between the key's parts.
        const double BarWidth = 72.0;              // The whole color bar.
        const double BarHeight = 10.0;             // How tall it is.
        const double BarSteps = 12.0;              // How many squares the bar is cut into.

        /// <summary>
        /// Never null: SetData replaces a null argument with an empty ScatterData.
        /// </summary>
        ScatterData _data = new ScatterData();
        /// <summary>
        /// Null when there is nothing to lay out: no usable size, a Problem, or no points.
        /// </summary>
        ScatterResult _result;
        /// <summary>
        /// Index into _result.Labels of the label under the pointer, or -1 for none.
        /// </summary>
        int _hover = -1;
        /// <summary>
        /// Together with the three _laid values, this lets LayOut skip recomputing when width,
        /// height and dip match the last layout.
        /// </summary>
        bool _laidOut;
        double _laidWidth, _laidHeight, _laidDip;
        /// <summary>
        /// Pixels per dip used by Measure and by text drawing. It is refreshed before layout and
        /// rendering so measured label sizes match the drawn text.
        /// </summary>
        double _dip = 1.0;
        /// <summary>
        /// The counts last reported through Laid. They start at -1 so the first layout always
        /// raises the event.
        /// </summary>
        int _raisedShown = -1, _raisedNotShown = -1, _raisedNoPosition = -1;
        AlertRowV2 _surfed;

        /// <summary>The row being surfed, which gets a highlight frame.</summary>
        public AlertRowV2 Surfed
        {
            get { return _surfed; }
            set
            {
                // A reference check, so assigning the same row again skips the redraw.
                if (ReferenceEquals(_surfed, value))
                    return;
                _surfed = value;
                InvalidateVisual();
            }
        }

        /// <summary>Fires when the pointer passes over, or leaves, a label — with the point, or null for nothing.</summary>
        public event Action<ScatterPoint> HoverChanged;

        /// <summary>A click on a point, with whether it was a double-click.</summary>
        public event Action<ScatterPoint, bool> Activated;

        /// <summary>Fires once a layout has settled, with how many labels were shown, not shown, and had no position.</summary>
        public event Action<int, int, int> Laid;

        /// <summary>
        /// Subscribes to theme changes on Loaded and unsubscribes on Unloaded, so the handler stays
        /// attached only while the canvas is in the tree.
        /// </summary>
        public ScatterCanvas()
        {
            Focusable = false;
            ClipToBounds = true;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            Loaded += (s, e) => ModernThemeService.Changed += OnThemeChanged;
            Unloaded += (s, e) => ModernThemeService.Changed -= OnThemeChanged;
        }

        public ScatterData Data { get { return _data; } }
        public ScatterResult Result { get { return _result; } }

        /// <summary>
        /// Each count is 0 while there is no result.
        /// </summary>
        public int Shown { get { return _result?.Labels.Count ?? 0; } }
        public int NotShown { get { return _result?.NotShown ?? 0; } }
        public int NoPosition { get { return _result?.NoPosition ?? 0; } }

        /// <summary>
        /// Lays out at once, because labels may have moved, then rechecks what is under the
        /// pointer. Hover moves to the label now under the pointer. If there is none but a label
        /// was hovered before, the cursor resets and HoverChanged receives null.
        /// </summary>
        public void SetData(ScatterData data)
        {
            _data = data ?? new ScatterData();
            bool hadHover = _hover >= 0;
            // Cleared first, so SetHover below treats any label it finds as new and raises
            // HoverChanged.
            _hover = -1;
            _laidOut = false;
            LayOut();
            InvalidateVisual();
            int back = IsMouseOver ? LabelAt(Mouse.GetPosition(this)) : -1;
            if (back >= 0)
                SetHover(back);
            else if (hadHover)
            {
                Cursor = Cursors.Arrow;
                HoverChanged?.Invoke(null);
            }
        }
        /// <summary>
        /// Queues the redraw through the dispatcher rather than running it inline, so it runs on
        /// the canvas's own thread whichever thread raised the event.
        /// </summary>
        void OnThemeChanged(object sender, EventArgs e)
        {
            Dispatcher.BeginInvoke((Action)InvalidateVisual);
        }
        public void RefreshTheme()
        {
            InvalidateVisual();
        }
        /// <summary>
        /// The cached layout no longer matches the new size, so it is dropped and rebuilt.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            _laidOut = false;
            LayOut();
        }
        /// <summary>
        /// Falls back to 1.0 when the DPI can't be read.
        /// </summary>
        double Dip()
        {
            try
            {
                return VisualTreeHelper.GetDpi(this).PixelsPerDip;
            }
            catch (Exception)
            {
                return 1.0;
            }
        }

        /// <summary>
        /// LayOut, PlotHeight and OnRender all call this, so they agree on how tall the plot is.
        /// There is no key when there is a problem, when there are no points, or when the canvas is
        /// narrower than 240 or shorter than 160. For example, at 300 by 150 the key height is 0
        /// and the plot takes all 150.
        /// </summary>
        double KeyHeightFor(double width, double height)
        {
            if (_data.Problem != null || _data.Points.Count <= 0)
                return 0.0;
            if (width < 240.0 || height < 160.0)
                return 0.0;
            return KeyHeight;
        }
        /// <summary>How tall the plot is, with the key set beneath it.</summary>
        public double PlotHeight
        {
            get { return Math.Max(0.0, ActualHeight - KeyHeightFor(ActualWidth, ActualHeight)); }
        }
        /// <summary>
        /// Returns early when the cached layout was made for the same width, height and dip. A zero
        /// or negative size clears the result and leaves the layout marked stale, so the next call
        /// tries again. Label texts are the points' symbols, with null turned into an empty string,
        /// and the plot area excludes the key strip.
        /// </summary>
        void LayOut()
        {
            double width = ActualWidth, height = ActualHeight, dip = Dip();
            if (_laidOut && width == _laidWidth && height == _laidHeight && dip == _laidDip)
                return;
            if (width <= 0.0 || height <= 0.0)
            {
                _result = null;
                _laidOut = false;
                return;
            }
            _laidOut = true;
            _laidWidth = width;
            _laidHeight = height;
            _laidDip = dip;
            _dip = dip;
            if (_data.Problem != null || _data.Points.Count == 0)
                _result = null;
            else
            {
                List<string> texts = _data.Points.Select(p => p.Entry.Symbol ?? "").ToList();
                double plot = height - KeyHeightFor(width, height);
                _result = ScatterLayout.Compute(_data.Xs, _data.Ys, _data.Weights, texts, width, plot,
                    Measure, 9.0, 20.0);
                // A recompute can return fewer labels, and then the old hover index would point
                // past the end.
                if (_hover >= _result.Labels.Count)
                    _hover = -1;
            }
            int shown = Shown, notShown = NotShown, noPosition = NoPosition;
            // Laid fires only when a count changes. The counts are copied into locals so the
            // queued call reports this layout's values. The call is posted at background priority,
            // so listeners run after the current layout and render work rather than inside it.
            if (_raisedShown != shown || _raisedNotShown != notShown || _raisedNoPosition != noPosition)
            {
                _raisedShown = shown;
                _raisedNotShown = notShown;
                _raisedNoPosition = noPosition;
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background,
                    (Action)(() => Laid?.Invoke(shown, notShown, noPosition)));
            }
        }
        /// <summary>
        /// Measures a label in bold at the current dip. The text size is rounded up, then BarHeight
        /// (10) is added to the width as padding and 4 to the height. For example, text 23.2 wide
        /// and 14.6 tall measures 34 by 19.
        /// </summary>
        Size Measure(string text, double fontSize)
        {
            FormattedText formatted = Text(text, fontSize, FontWeights.Bold, Colors.Black, _dip);
            return new Size(Math.Ceiling(formatted.Width) + BarHeight, Math.Ceiling(formatted.Height) + 4);
        }

        /// <summary>
        /// Tests label boxes first, then dots within a 6-unit radius. Both passes run from the last
        /// label to the first, so the label drawn on top wins where boxes overlap. The right and
        /// bottom box edges are excluded. For example, a pointer 4 right and 4 below a dot is about
        /// 5.66 away, so it hits. Returns -1 when there is no result or no hit.
        /// </summary>
        int LabelAt(Point point)
        {
            if (_result == null)
                return -1;
            IReadOnlyList<ScatterLabel> labels = _result.Labels;
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                ScatterLabel label = labels[i];
                if (point.X >= label.X && point.X < label.Right && point.Y >= label.Y && point.Y < label.Bottom)
                    return i;
            }
            double reach = 6.0;
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                double dx = point.X - labels[i].DotX, dy = point.Y - labels[i].DotY;
                if (dx * dx + dy * dy <= reach * reach)
                    return i;
            }
            return -1;
        }
        /// <summary>
        /// Maps a label index to its point through the label's Index. Any index out of range on
        /// either list, including -1, gives null, so callers can pass LabelAt's result straight in.
        /// </summary>
        ScatterPoint PointOf(int label)
        {
            if (_result == null || label < 0 || label >= _result.Labels.Count)
                return null;
            int index = _result.Labels[label].Index;
            return index < 0 || index >= _data.Points.Count ? null : _data.Points[index];
        }
        public ScatterPoint PointAt(int label)
        {
            return PointOf(label);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            SetHover(LabelAt(e.GetPosition(this)));
        }
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            SetHover(-1);
        }
        /// <summary>
        /// Does nothing while the same label stays under the pointer, so moves within one label
        /// don't redraw or re-raise the event. Otherwise it switches the cursor, redraws for the
        /// hover frame and larger dot, and reports the point, or null for -1.
        /// </summary>
        void SetHover(int label)
        {
            if (label == _hover)
                return;
            _hover = label;
            Cursor = label >= 0 ? Cursors.Hand : Cursors.Arrow;
            InvalidateVisual();
            HoverChanged?.Invoke(PointOf(label));
        }
        /// <summary>
        /// A ClickCount of 2 or more is reported as a double-click. Clicks that miss every label do
        /// nothing.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            ScatterPoint point = PointOf(LabelAt(e.GetPosition(this)));
            if (point != null)
                Activated?.Invoke(point, e.ClickCount >= 2);
        }
        /// <summary>
        /// Uses the theme resource's color when it is a SolidColorBrush, and fallback otherwise.
        /// </summary>
        Color ColorOf(string key, Color fallback)
        {
            return TryFindResource(key) is SolidColorBrush brush ? brush.Color : fallback;
        }
        static SolidColorBrush Frozen(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
        /// <summary>
        /// Measure and OnRender both build text here with the canvas's font family, so label sizes
        /// and drawn text share the same metrics.
        /// </summary>
        FormattedText Text(string text, double size, FontWeight weight, Color color, double dip)
        {
            return new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, weight, FontStretches.Normal),
                TreemapPixels.FontSize(size, dip), Frozen(color), dip);
        }
        /// <summary>
        /// Snaps the baseline, not the top, to a device pixel, then returns the top position that
        /// puts the baseline there.
        /// </summary>
        Point TextAt(FormattedText text, double x, double top)
        {
            return new Point(TreemapPixels.Snap(x, _dip), TreemapPixels.Snap(top + text.Baseline, _dip) - text.Baseline);
        }
        /// <summary>
        /// A point's own Back color overrides the shared fill. Its Fore color is used for the text
        /// only when Back is also set, so a custom text color is never paired with the default
        /// fill.
        /// </summary>
        static void BoxColors(ScatterPoint point, TreemapCanvas.TilePaint paint, out Color fill, out Color words)
        {
            fill = point.Back ?? paint.Fill(point.Entry);
            words = point.Back != null && point.Fore != null ? point.Fore.Value : paint.Ink;
        }
        /// <summary>
        /// The surface is painted before the size check, and dip and layout are refreshed here
        /// because the DPI can change without a size change. A Problem message takes precedence
        /// over the no-symbols message. Layers are drawn as medians, leader lines, dots, label
        /// boxes and then the key, so labels sit above every dot and line.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth, height = ActualHeight;
            TreemapCanvas.TilePaint paint = TreemapCanvas.PaintFrom(ColorOf);
            dc.DrawRectangle(Frozen(paint.Surface), null, new Rect(0, 0, width, height));
            if (width <= 0.0 || height <= 0.0)
                return;
            double dip = Dip();
            _dip = dip;
            LayOut();
            if (_data.Problem != null)
            {
                DrawMessage(dc, _data.Problem, paint, width, height);
                return;
            }
            if (_result == null || _data.Points.Count == 0)
            {
                DrawMessage(dc, "No symbols to plot.", paint, width, height);
                return;
            }
            Color words = paint.Ink, faint = TreemapColors.Mix(paint.Surface, paint.Ink, 0.30);
            double keyHeight = KeyHeightFor(width, height);
            double plotHeight = height - keyHeight;
            DrawMedians(dc, faint, width, plotHeight, dip);
            IReadOnlyList<ScatterLabel> labels = _result.Labels;
            for (int i = 0; i < labels.Count; i++)
            {
                ScatterLabel label = labels[i];
                // Each leader runs from the dot to the nearest point on its label box, found by
                // clamping the dot's position to the box.
                if (!label.Leader)
                    continue;
                Point dot = new Point(label.DotX, label.DotY);
                Point near = new Point(Math.Max(label.X, Math.Min(label.Right, label.DotX)),
                    Math.Max(label.Y, Math.Min(label.Bottom, label.DotY)));
                dc.DrawLine(new Pen(Frozen(TreemapColors.Mix(paint.Surface, words, 0.55)), 1.0), dot, near);
            }
            for (int i = 0; i < labels.Count; i++)
            {
                ScatterPoint point = PointOf(i);
                if (point == null)
                    continue;
                BoxColors(point, paint, out Color fill, out Color _);
                // The hovered dot grows from radius 3 to 4.
                double radius = i == _hover ? 4.0 : 3.0;
                dc.DrawEllipse(Frozen(fill), new Pen(Frozen(words), 1.0), new Point(labels[i].DotX, labels[i].DotY), radius, radius);
            }
            for (int i = 0; i < labels.Count; i++)
            {
                ScatterLabel label = labels[i];
                ScatterPoint point = PointOf(i);
                if (point == null)
                    continue;
                BoxColors(point, paint, out Color fill, out Color ink);
                // The box is snapped to device pixels before the text is centered in it, so text
                // and box stay aligned.
                Rect snapped = TreemapPixels.Snap(new Rect(label.X, label.Y, label.Width, label.Height), dip);
                dc.DrawRectangle(Frozen(fill), null, snapped);
                FormattedText text = Text(point.Entry.Symbol ?? "", label.FontSize, FontWeights.Bold, ink, dip);
                dc.DrawText(text, TextAt(text, snapped.X + (snapped.Width - text.Width) / 2.0,
                    snapped.Y + (snapped.Height - text.Height) / 2.0));
                DrawPosition(dc, snapped, point.Entry);
                // The hover frame sits 1 unit inside the box, and its size is floored at 0 so a
                // tiny box can't give a negative size.
                if (i == _hover)
                    dc.DrawRectangle(null, new Pen(Frozen(words), 2.0), new Rect(snapped.X + 1, snapped.Y + 1,
                        Math.Max(0.0, snapped.Width - 2.0), Math.Max(0.0, snapped.Height - 2.0)));
                if (TreemapCanvas.WearsSurfMark(point.Entry, _surfed))
                    DrawSurfed(dc, snapped, dip, fill);
            }
            if (keyHeight > 0.0)
                DrawKey(dc, paint, width, plotHeight, keyHeight, dip);
        }
        /// <summary>The key under the plot: its text parts with the color reading's name and, once the color
        /// range is known, a stepped color bar between its two ends. Parts that won't all fit are left off the end.</summary>
        void DrawKey(DrawingContext dc, TreemapCanvas.TilePaint paint, double width, double top, double height, double dip)
        {
            Color ink = TreemapColors.Mix(paint.Surface, paint.Ink, 0.78);
            Pen rule = new Pen(Frozen(TreemapColors.Mix(paint.Surface, paint.Ink, 0.20)), 1.0);
            // Half a device pixel is added so the 1-wide rule falls on a single pixel row.
            double ruleY = TreemapPixels.Snap(top, dip) + 0.5 / dip;
            dc.DrawLine(rule, new Point(0, ruleY), new Point(width, ruleY));
            List<string> parts = ScatterSizing.KeyParts(_data, null);
            List<KeyItem> items = new List<KeyItem>();
            // The color item goes third, after the first two text parts, or last when there are
            // fewer parts.
            for (int i = 0; i < parts.Count && i < 2; i++)
                items.Add(WordsItem(parts[i], ink, dip));
            items.Add(ColorItem(ink, dip));
            for (int i = 2; i < parts.Count; i++)
                items.Add(WordsItem(parts[i], ink, dip));
            double left = BarHeight, right = width - BarHeight;
            foreach (KeyItem item in items)
            {
                // Drawing stops at the first item that doesn't fit, so every later item is dropped
                // even if it is shorter.
                if (left + item.Width > right)
                    return;
                double y = top + (height - item.Words.Height) / 2.0;
                dc.DrawText(item.Words, TextAt(item.Words, left, y));
                double x2 = left + item.Words.Width;
                if (item.Bar)
                {
                    x2 += 8;
                    dc.DrawText(item.Low, TextAt(item.Low, x2, top + (height - item.Low.Height) / 2.0));
                    x2 += item.Low.Width + 4;
                    double barTop = top + (height - BarHeight) / 2.0;
                    double range = _data.ColorMax - _data.ColorMin;
                    // With a range, the 72-wide bar is cut into 12 squares, each 6 wide and
                    // colored at its middle value. With no range, one 16-wide square shows the
                    // minimum. For example, a minimum of 0 and a maximum of 12 give the values
                    // 0.5, 1.5 and so on up to 11.5.
                    double step = (range > 0.0 ? BarWidth : 16.0) / (range > 0.0 ? BarSteps : 1.0);
                    int count = range > 0.0 ? (int)BarSteps : 1;
                    for (int i = 0; i < count; i++)
                    {
                        double value = range > 0.0 ? _data.ColorMin + range * (i + 0.5) / count : _data.ColorMin;
                        Color? step_color = _data.ColorAt?.Invoke(value);
                        dc.DrawRectangle(Frozen(step_color ?? paint.Surface), null,
                            new Rect(x2 + i * step, barTop, step + (i < count - 1 ? 0.5 : 0.0), BarHeight));
                    }
                    x2 += count * step + 4;
                    dc.DrawText(item.High, TextAt(item.High, x2, top + (height - item.High.Height) / 2.0));
                }
                left += item.Width + KeyGap;
            }
        }
        KeyItem WordsItem(string text, Color color, double dip)
        {
            FormattedText formatted = Text(text, 11.0, FontWeights.Normal, color, dip);
            return new KeyItem { Words = formatted, Width = formatted.Width };
        }
        /// <summary>
        /// Without a ColorAt function, or with a NaN minimum, only the words are shown. Otherwise
        /// the width adds the low label, the bar and the high label with the same 8 and 4 gaps that
        /// DrawKey uses, so its fit test matches what gets drawn.
        /// </summary>
        KeyItem ColorItem(Color color, double dip)
        {
            FormattedText words = Text(ScatterSizing.ColorKey(_data), 11.0, FontWeights.Normal, color, dip);
            KeyItem item = new KeyItem { Words = words, Width = words.Width };
            if (_data.ColorAt == null || double.IsNaN(_data.ColorMin))
                return item;
            item.Bar = true;
            item.Low = Text(ScatterSizing.Short(_data.ColorMin, null), 11.0, FontWeights.Normal, color, dip);
            item.High = Text(ScatterSizing.Short(_data.ColorMax, null), 11.0, FontWeights.Normal, color, dip);
            item.Width = words.Width + 8 + item.Low.Width + 4
                       + (_data.ColorMax > _data.ColorMin ? BarWidth : 16.0) + 4 + item.High.Width;
            return item;
        }

        /// <summary>
        /// Low and High are set only when Bar is true.
        /// </summary>
        sealed class KeyItem
        {
            public FormattedText Words, Low, High;
            public bool Bar;
            public double Width;
        }
        /// <summary>
        /// Treats the medians as fractions of the plot inside a 6-unit inset, with Y flipped so
        /// that 1 is at the top. A NaN median skips its line. For example, an XMedian of 0.5 on a
        /// plot 412 wide puts the line at 6 + 0.5 × 400 = 206 before snapping.
        /// </summary>
        void DrawMedians(DrawingContext dc, Color color, double width, double height, double dip)
        {
            Pen pen = new Pen(Frozen(color), 1.0) { DashStyle = DashStyles.Dash };
            pen.Freeze();
            const double inset = 6.0;
            if (!double.IsNaN(_data.XMedian))
            {
                double x = TreemapPixels.Snap(inset + _data.XMedian * Math.Max(0.0, width - 2 * inset), dip) + 0.5 / dip;
                dc.DrawLine(pen, new Point(x, 0), new Point(x, height));
            }
            if (!double.IsNaN(_data.YMedian))
            {
                double y = TreemapPixels.Snap(inset + (1.0 - _data.YMedian) * Math.Max(0.0, height - 2 * inset), dip) + 0.5 / dip;
                dc.DrawLine(pen, new Point(0, y), new Point(width, y));
            }
        }
        /// <summary>
        /// Held entries get an accent frame just inside the box, except when the box is under 6 on
        /// either side.
        /// </summary>
        void DrawPosition(DrawingContext dc, Rect box, TreemapEntry entry)
        {
            if (!entry.Held || box.Width < 6.0 || box.Height < 6.0)
                return;
            Color accent = ColorOf("AccentBrush", Color.FromRgb(45, 184, 168));
            dc.DrawRectangle(null, new Pen(Frozen(accent), 2.0),
                new Rect(box.X + 1.0, box.Y + 1.0, box.Width - 2.0, box.Height - 2.0));
        }
        /// <summary>
        /// The frame is 3 device pixels thick and inset by half its weight, so it stays inside the
        /// box. When SurfHalo gives a color, a frame 2 device pixels wider is drawn underneath
        /// first.
        /// </summary>
        void DrawSurfed(DrawingContext dc, Rect box, double dip, Color fill)
        {
            if (box.Width < 8.0 || box.Height < 8.0)
                return;
            double weight = 3.0 / dip;
            Color color = ColorOf("SurfGoldBrush", Color.FromRgb(242, 176, 30));
            Rect frame = new Rect(box.X + weight / 2.0, box.Y + weight / 2.0,
                box.Width - weight, box.Height - weight);
            Color? halo = TreemapCanvas.SurfHalo(color, fill);
            if (halo != null)
                dc.DrawRectangle(null, new Pen(Frozen(halo.Value), weight + 2.0 / dip), frame);
            dc.DrawRectangle(null, new Pen(Frozen(color), weight), frame);
        }
        /// <summary>
        /// The text wraps centered within 20-unit margins and is at least 40 wide. It is centered
        /// vertically but kept at least 8 from the top.
        /// </summary>
        void DrawMessage(DrawingContext dc, string message, TreemapCanvas.TilePaint paint, double width, double height)
        {
            FormattedText text = Text(message, 13.0, FontWeights.Normal,
                TreemapColors.Mix(paint.Surface, paint.Ink, 0.75), _dip);
            text.MaxTextWidth = Math.Max(40.0, width - 40.0);
            text.TextAlignment = TextAlignment.Center;
            dc.DrawText(text, new Point(TreemapPixels.Snap(20.0, _dip), TreemapPixels.Snap(Math.Max(8.0, (height - text.Height) / 2.0), _dip)));
        }
    }
}
