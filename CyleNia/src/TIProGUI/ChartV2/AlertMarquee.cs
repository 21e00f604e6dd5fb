/*
 * Scrolls a strip of alert chips leftward at a fixed speed, one chip per accepted alert. AddAlert
 * drops repeats seen within the last minute, builds a chip and places it at the right edge or just
 * after the last chip, then trims chips that have not yet scrolled into view when the waiting
 * backlog grows too long. While chips exist and the control is loaded and visible, a per-frame
 * Rendering handler calls Advance, which moves the strip's translate transform and removes chips
 * that have passed the left edge. _strip.Children and _alerts stay index-aligned, so every removal
 * touches both.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed class AlertMarquee : Border
    {
        /// <summary>
        /// At 47 pixels per second, a 25-second backlog is about 1175 pixels of chips still waiting
        /// beyond the right edge.
        /// </summary>
        public const double PixelsPerSecond = 47, MaxBacklogSeconds = 25, RepeatSeconds = 60, IconSize = 25;
        private const double ItemGap = 26;
        /// <summary>
        /// The constructor reads this clock to set _lastPrune, so a clock assigned after
        /// construction does not change that first prune time.
        /// </summary>
        public Func<DateTime> UtcNow = () => DateTime.UtcNow;

        public AlertMarquee()
        {
            AutomationProperties.SetAutomationId(this, "AlertTicker");
            SetResourceReference(BackgroundProperty, "ChromeBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness = new Thickness(0, 1, 0, 0);
            MinHeight = 32;
            ClipToBounds = true;
            Loaded += (s, e) => FontChanged();
            _lastPrune = UtcNow();
            // The text moves every frame, so it uses animated hinting and grayscale rendering.
            TextOptions.SetTextHintingMode(_strip, TextHintingMode.Animated);
            TextOptions.SetTextRenderingMode(_strip, TextRenderingMode.Grayscale);
            // _offset is mirrored into _shift.X; the strip itself stays at canvas left 0.
            _strip.RenderTransform = _shift;
            _empty.FontSize = 12;
            _empty.VerticalAlignment = VerticalAlignment.Center;
            _empty.Margin = new Thickness(12, 0, 12, 0);
            _empty.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextDimBrush");
            Grid stage = new Grid();
            stage.Children.Add(_canvas);
            stage.Children.Add(_empty);
            _canvas.Children.Add(_strip);
            Child = stage;
            ShowEmptyText();
            // OnRendering keeps updating _lastFrame while paused, so scrolling resumes without a
            // jump when the pointer leaves.
            MouseEnter += (s, e) => _paused = true;
            MouseLeave += (s, e) => _paused = false;
            MouseRightButtonUp += (s, e) =>
            {
                Action<Point> menu = MenuRequested;
                if (menu != null) { menu(e.GetPosition(this)); e.Handled = true; }
            };
            // Resizing re-centres the strip vertically and refreshes the cached width.
            SizeChanged += (s, e) => { PlaceStrip(); CountingWidth(); };
            Loaded += (s, e) => UpdateHook();
            Unloaded += (s, e) => Unhook();
            IsVisibleChanged += (s, e) => UpdateHook();
        }

        double Scale
        {
            // Only a double strictly between 0.4 and 6 is accepted; a missing value or any other
            // value gives 1.
            get { object v = TryFindResource("AppFontScale"); return v is double && (double)v > 0.4 && (double)v < 6 ? (double)v : 1; }
        }

        FontFamily Family { get { return TryFindResource("AppFontFamily") as FontFamily; } }
        /// <summary>
        /// Rounds to quarter pixels: 12 at scale 1.1 is 13.2, times 4 is 52.8, rounded to 53,
        /// divided by 4 gives 13.25.
        /// </summary>
        double Px(double usual) { return Math.Round(usual * Scale * 4) / 4; }
        public double IconPx { get { return Math.Round(IconSize * Scale); } }

        /// <summary>
        /// Rebuilds every chip with the current scale and font, index by index against _alerts.
        /// Each chip keeps its old margin, so padding that started a chip at the right edge is
        /// preserved.
        /// </summary>
        public void FontChanged()
        {
            MinHeight = Math.Round(32 * Scale);
            _empty.FontSize = Px(12);
            FontFamily family = Family;
            if (family != null) _empty.FontFamily = family;
            for (int i = 0; i < _strip.Children.Count; i++)
            {
                FrameworkElement old = (FrameworkElement)_strip.Children[i];
                FrameworkElement chip = BuildChip(_alerts[i]);
                chip.Margin = old.Margin;
                // Widths are read from DesiredSize by StripWidth, Advance and trimming before
                // layout runs, so each chip is measured immediately.
                chip.Measure(new Size(double.PositiveInfinity, Math.Max(ActualHeight, MinHeight)));
                _strip.Children.RemoveAt(i); _strip.Children.Insert(i, chip);
            }
            PlaceStrip();
        }

        public event Action<ChartAlert> AlertClicked;
        public event Action<Point> MenuRequested;
        public int ItemCount { get { return _strip.Children.Count; } }
        public ChartAlert AlertAt(int index) { return _alerts[index]; }
        public bool IsScrolling { get { return _strip.Children.Count > 0; } }
        public bool Paused { get { return _paused; } }
        public double Offset { get { return _offset; } }
        public double StripWidth
        {
            // DesiredSize includes margins, so the total also counts each chip's 26-pixel trailing
            // gap and any left padding.
            get { double w = 0; foreach (System.Windows.UIElement c in _strip.Children) w += c.DesiredSize.Width; return w; }
        }
        /// <summary>
        /// Pixels of strip lying beyond the right edge, divided by speed. For example, an offset of
        /// 200, a strip width of 1500 and a visible width of 800 give 900 px, about 19.1 s.
        /// </summary>
        public double BacklogSeconds { get { return Math.Max(0, _offset + StripWidth - CountingWidth()) / PixelsPerSecond; } }
        public string EmptyText { get { return Visibility.Visible == _empty.Visibility ? _empty.Text : ""; } }

        /// <summary>
        /// Matches the chip's content: ShortTime is preferred over TimeText, and the price appears
        /// only when it is positive.
        /// </summary>
        public static string TextOf(ChartAlert alert)
        {
            string time = string.IsNullOrEmpty(alert.ShortTime) ? alert.TimeText : alert.ShortTime;
            return (time + "  " + alert.Description + "  " + (alert.Price > 0 ? QuoteText.Price(alert.Price) : "")).Trim();
        }

        double VisibleWidth() { return _canvas.ActualWidth > 0 ? _canvas.ActualWidth : ActualWidth; }
        /// <summary>
        /// Keeps the last positive width, so a collapsed control (width 0) still uses its previous
        /// width; before any layout this returns 0.
        /// </summary>
        double CountingWidth() { double w = VisibleWidth(); if (w > 0) _lastWidth = w; return _lastWidth; }

        /// <summary>
        /// Also clears the repeat history, so an alert can reappear immediately after a reset. A
        /// null symbol becomes empty, which selects the generic placeholder.
        /// </summary>
        public void Reset(string symbol)
        {
            _symbol = symbol ?? "";
            _strip.Children.Clear(); _alerts.Clear(); _lastQueued.Clear();
            _offset = 0; _shift.X = 0;
            ShowEmptyText();
            UpdateHook();
        }

        public bool AddAlert(ChartAlert alert)
        {
            if (alert == null || IsRepeat(alert)) return false;
            FrameworkElement chip = BuildChip(alert);
            double visible = CountingWidth();
            // The first chip starts at the right edge and scrolls in from there.
            if (_strip.Children.Count == 0) _offset = visible;
            else
            {
                double frontier = _offset + StripWidth;
                // If the tail is already on screen, a left margin pushes the new chip out to the
                // edge. With a visible width of 800, an offset of 100 and a strip width of 500,
                // the frontier is 600, so the margin is 200.
                if (frontier < visible) chip.Margin = new Thickness(visible - frontier, 0, 0, 0);
            }
            chip.Measure(new Size(double.PositiveInfinity, Math.Max(ActualHeight, MinHeight)));
            _strip.Children.Add(chip);
            _alerts.Add(alert);
            _shift.X = _offset;
            PlaceStrip();
            // The new chip added to the backlog, so the cap is checked after adding it.
            TrimBacklog();
            _empty.Visibility = Visibility.Collapsed;
            UpdateHook();
            return true;
        }

        /// <summary>
        /// The key joins Code and Description with a control character. A repeat does not refresh
        /// the stored time, so the 60-second window runs from the alert that was accepted. Expired
        /// keys are pruned at most once per window.
        /// </summary>
        bool IsRepeat(ChartAlert alert)
        {
            DateTime now = UtcNow();
            string key = alert.Code + "\u0001" + alert.Description;
            if ((now - _lastPrune).TotalSeconds > RepeatSeconds)
            {
                foreach (string k in new List<string>(_lastQueued.Keys))
                    if ((now - _lastQueued[k]).TotalSeconds > RepeatSeconds) _lastQueued.Remove(k);
                _lastPrune = now;
            }
            DateTime seen;
            if (_lastQueued.TryGetValue(key, out seen) && (now - seen).TotalSeconds < RepeatSeconds) return true;
            _lastQueued[key] = now;
            return false;
        }

        /// <summary>
        /// Chips already on screen are never dropped, and at least one chip always remains.
        /// Removing a waiting chip shifts the later chips left, which shrinks the backlog.
        /// </summary>
        void TrimBacklog()
        {
            double visible = CountingWidth();
            while (_strip.Children.Count > 1 && BacklogSeconds > MaxBacklogSeconds)
            {
                int oldestOff = FirstOffscreenIndex(visible);
                if (oldestOff < 0) break;
                _strip.Children.RemoveAt(oldestOff); _alerts.RemoveAt(oldestOff);
            }
        }

        /// <summary>
        /// A chip's left edge is _offset plus the widths of the chips before it. Returns the first
        /// chip whose left edge is at or beyond the visible width, or -1 if every chip starts
        /// inside the view.
        /// </summary>
        int FirstOffscreenIndex(double visible)
        {
            double left = 0;
            for (int i = 0; i < _strip.Children.Count; i++)
            {
                if (_offset + left >= visible) return i;
                left += _strip.Children[i].DesiredSize.Width;
            }
            return -1;
        }

        void ShowEmptyText()
        {
            _empty.Text = string.IsNullOrEmpty(_symbol) ? "Alerts appear here as they happen." : "Watching " + _symbol + " for alerts.";
            _empty.Visibility = Visibility.Visible;
        }

        public void ClickItem(int index)
        {
            Action<ChartAlert> a = AlertClicked;
            // Out-of-range indexes are ignored.
            if (a != null && index >= 0 && index < _alerts.Count) a(_alerts[index]);
        }

        public void Advance(double seconds)
        {
            if (_strip.Children.Count == 0 || seconds <= 0) return;
            // One 16 ms frame moves the strip about 0.75 px.
            _offset -= PixelsPerSecond * seconds;
            while (_strip.Children.Count > 0)
            {
                double width = _strip.Children[0].DesiredSize.Width;
                if (_offset + width >= 0) break;
                // Once a chip's right edge passes 0, it is removed and its width is added back to
                // _offset, so the remaining chips keep their screen positions.
                _strip.Children.RemoveAt(0); _alerts.RemoveAt(0);
                _offset += width;
            }
            _shift.X = _offset;
            // When the last chip is gone, the strip is reset, the placeholder is shown and the
            // frame hook is released.
            if (_strip.Children.Count == 0) { _offset = 0; _shift.X = 0; ShowEmptyText(); UpdateHook(); }
        }

        void PlaceStrip()
        {
            double top = Math.Max(ActualHeight, MinHeight);
            double stripHeight = _strip.Children.Count > 0 ? _strip.Children[0].DesiredSize.Height : 0;
            // Centres the strip using the first chip's height; the 1 accounts for the 1-pixel top
            // border.
            Canvas.SetTop(_strip, Math.Max(0, (top - 1 - stripHeight) / 2));
            Canvas.SetLeft(_strip, 0);
        }

        /// <summary>
        /// The bar colour follows the alert's direction. The icon is bound only when Icon is an
        /// AlertIconSource. Brushes come from resource references, so theme changes reach existing
        /// chips. The click handler captures the alert itself, so it does not depend on the chip's
        /// index.
        /// </summary>
        FrameworkElement BuildChip(ChartAlert alert)
        {
            double fontPx = Px(12);
            FontFamily family = Family;
            Border bar = new Border
            {
                Width = 3, Height = Math.Round(16 * Scale), CornerRadius = new CornerRadius(1.5), Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            bar.SetResourceReference(Border.BackgroundProperty,
                alert.Direction == AlertDirection.Bullish ? "GainBrush" : alert.Direction == AlertDirection.Bearish ? "LossBrush" : "LineHoverBrush");
            Image icon = new Image { Width = IconPx, Height = IconPx, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            AlertIconSource iconSource = alert.Icon as AlertIconSource;
            if (iconSource != null) icon.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("Image") { Source = iconSource });
            TextBlock time = new TextBlock { Text = string.IsNullOrEmpty(alert.ShortTime) ? alert.TimeText : alert.ShortTime, FontSize = fontPx, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            time.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextMutedBrush");
            TextBlock message = new TextBlock { Text = alert.Description, FontSize = fontPx, VerticalAlignment = VerticalAlignment.Center };
            message.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextBrush");
            TextBlock price = new TextBlock { Text = alert.Price > 0 ? QuoteText.Price(alert.Price) : "", FontSize = fontPx, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            price.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextBrush");
            if (family != null)
                time.FontFamily = message.FontFamily = price.FontFamily = family;
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, ItemGap, 0) };
            row.Children.Add(bar); row.Children.Add(icon); row.Children.Add(time); row.Children.Add(message); row.Children.Add(price);
            // The transparent background makes the whole chip, including the gaps between texts,
            // respond to clicks.
            Border chip = new Border { Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Child = row };
            chip.ToolTip = (string.IsNullOrEmpty(alert.Name) ? "" : alert.Name + "\n") + alert.Description + "\nClick to show this moment on the chart";
            chip.MouseLeftButtonUp += (s, e) => { Action<ChartAlert> act = AlertClicked; if (act != null) act(alert); };
            return chip;
        }

        void UpdateHook()
        {
            // Scrolling is hooked only while there are chips and the control is loaded and
            // visible.
            bool want = _strip.Children.Count > 0 && IsLoaded && IsVisible;
            if (want && !_hooked)
            {
                // Resetting _lastFrame makes the first frame after hooking advance by zero.
                _hooked = true; _lastFrame = TimeSpan.Zero;
                CompositionTarget.Rendering += OnRendering;
            }
            else if (!want) Unhook();
        }

        void Unhook()
        {
            if (!_hooked) return;
            _hooked = false;
            CompositionTarget.Rendering -= OnRendering;
        }

        void OnRendering(object sender, EventArgs e)
        {
            RenderingEventArgs frame = e as RenderingEventArgs;
            // Skips repeated callbacks that carry the same RenderingTime.
            if (frame == null || frame.RenderingTime == _lastFrame) return;
            if (VisibleWidth() > 0 && UnseenHold.IsUnseen(this)) return;
            // Steps are capped at 0.1 s, so a stall or an unseen period moves the strip at most
            // 4.7 px.
            double seconds = _lastFrame == TimeSpan.Zero ? 0 : Math.Min((frame.RenderingTime - _lastFrame).TotalSeconds, 0.1);
            _lastFrame = frame.RenderingTime;
            if (_paused || seconds <= 0) return;
            Advance(seconds);
        }

        private readonly Canvas _canvas = new Canvas { ClipToBounds = true };
        private readonly StackPanel _strip = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly TranslateTransform _shift = new TranslateTransform();
        private readonly TextBlock _empty = new TextBlock();
        private readonly List<ChartAlert> _alerts = new List<ChartAlert>();
        private readonly Dictionary<string, DateTime> _lastQueued = new Dictionary<string, DateTime>();
        private DateTime _lastPrune;
        private string _symbol = "";
        /// <summary>
        /// X position of the strip's left edge within the canvas; it goes negative as the first
        /// chip scrolls out.
        /// </summary>
        private double _offset;
        private bool _paused;
        private bool _hooked;
        private TimeSpan _lastFrame = TimeSpan.Zero;
        private double _lastWidth;
    }
}
