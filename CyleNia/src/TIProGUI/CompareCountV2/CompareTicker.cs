using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.CompareCountV2
{
    /// <summary>One symbol riding the strip.</summary>
    public sealed class CompareTickerItem
    {
        public CompareSide Side;
        public string Symbol = "";
        public string Exchange = "";
        public string Description = "";

        /// <summary>History that wasn't on today's scoreboard, so it draws dimmed.</summary>
        public bool Historical;

        /// <summary>Whatever the caller keyed the item on. The ticker never reads it.</summary>
        public object Tag;
    }

    /// <summary>
    /// The strip of symbols the count appended, running right to left. A new symbol rides in at the
    /// right edge and the rest slide left behind it.
    ///
    /// One UI thread owns the strip end to end: the clock, the pace, the room the strip has and the
    /// items it keeps are never touched from anywhere else, so there are no locks.
    /// </summary>
    public sealed class CompareTicker : Border
    {
        private const double ItemGap = 8;
        private double _offset;          // where the strip's left edge is, inside the canvas
        private bool _paused;            // the operator's mouse is on it
        private bool _hooked;            // the clock is running right now
        /// <summary>The clock the repeat rule reads.</summary>
        public Func<DateTime> UtcNow = () => DateTime.UtcNow;         // settable for a test
        private const string EmptyFull = "Symbols appear here as the alerts come in.";
        private const string EmptyShort = "Symbols appear here";
        private readonly Canvas _canvas = new Canvas { ClipToBounds = true };
        private readonly StackPanel _strip = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly TranslateTransform _shift = new TranslateTransform();
        private readonly TextBlock _empty = new TextBlock();
        private readonly List<CompareTickerItem> _items = new List<CompareTickerItem>();
        private readonly CompareTickerPace _pace = new CompareTickerPace();
        private readonly CompareTickerRepeats _repeats = new CompareTickerRepeats();
        private bool _atRest = true;
        private TimeSpan _lastFrame = TimeSpan.Zero;
        private double _fontScale = 1;

        public CompareTicker()
        {
            AutomationProperties.SetAutomationId(this, "CompareTicker");
            SetResourceReference(BackgroundProperty, "ChromeBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness = new Thickness(0, 1, 0, 0);
            MinHeight = 34;
            ClipToBounds = true;
            // The strip moves, so its text is hinted and rendered for animation.
            TextOptions.SetTextHintingMode(_strip, TextHintingMode.Animated);
            TextOptions.SetTextRenderingMode(_strip, TextRenderingMode.Grayscale);
            _strip.RenderTransform = _shift;
            _empty.FontSize = 12;
            _empty.VerticalAlignment = VerticalAlignment.Center;
            _empty.Margin = new Thickness(12, 0, 12, 0);
            // UpdateEmptyText swaps in the short line when the full one doesn't fit.
            _empty.Text = EmptyFull;
            _empty.TextTrimming = TextTrimming.CharacterEllipsis;
            _empty.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");

            var frame = new Grid();
            frame.Children.Add(_canvas);
            frame.Children.Add(_empty);
            _canvas.Children.Add(_strip);
            Child = frame;

            MouseEnter += (s, e) => _paused = true;
            MouseLeave += (s, e) => _paused = false;
            SizeChanged += (s, e) => { PlaceStrip(); OnResized(); UpdateEmptyText(); };
            Loaded += (s, e) => UpdateHook();
            Unloaded += (s, e) => Unhook();
            IsVisibleChanged += (s, e) => UpdateHook();
        }

        /// <summary>Picks the hint line that fits the strip's width.</summary>
        private void UpdateEmptyText()
        {
            if (ActualWidth <= 0) return;
            _empty.Text = EmptyFull;
            _empty.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));  // the real text, not the trimmed one
            if (_empty.DesiredSize.Width > ActualWidth) _empty.Text = EmptyShort;
        }

        /// <summary>
        /// Scales the chips and the band's height with the page's text size. Chips built after this
        /// use the new scale.
        /// </summary>
        public void SetFontScale(double scale)
        {
            _fontScale = scale > 0 ? scale : 1;
            MinHeight = 34 * _fontScale;
            PlaceStrip();       // centres the chips on the band, so a taller band needs a new centre
            UpdateEmptyText();
        }

        /// <summary>A symbol the operator picked off the strip; true for a double click.</summary>
        public event Action<CompareTickerItem, bool> ItemActivated;

        #region Introspection
        /// <summary>How many symbols are riding the strip right now.</summary>
        public int ItemCount { get { return _items.Count; } }

        /// <summary>The item at this position, oldest first.</summary>
        public CompareTickerItem ItemAt(int index) { return _items[index]; }

        /// <summary>Is the operator's mouse holding it still.</summary>
        public bool Paused { get { return _paused; } }

        /// <summary>
        /// Where the strip's left edge is, inside the canvas. Zero is flush with the left edge.
        /// </summary>
        public double Offset { get { return _offset; } }

        /// <summary>The empty hint, or "" once it's gone, so a test isn't reading a control's visibility directly.</summary>
        public string EmptyText { get { return _empty.Visibility == Visibility.Visible ? _empty.Text : ""; } }

        /// <summary>
        /// The width of the whole strip, the chips' margins included.
        /// </summary>
        public double StripWidth
        {
            get
            {
                double width = 0;
                foreach (FrameworkElement chip in _strip.Children)
                    width += chip.DesiredSize.Width;
                return width;
            }
        }

        private double VisibleWidth()
        {
            double visible = _canvas.ActualWidth > 0 ? _canvas.ActualWidth : ActualWidth;
            return visible > 0 ? visible : 600;       // a usable default for a test that never measured it
        }

        /// <summary>The chips' widths in order, so the rules that don't touch the clock need no strip.</summary>
        private List<double> ChipWidths()
        {
            var widths = new List<double>(_strip.Children.Count);
            foreach (FrameworkElement chip in _strip.Children)
                widths.Add(chip.DesiredSize.Width);
            return widths;
        }

        /// <summary>
        /// How many pixels the strip still has to come across before it's at rest.
        /// Zero means it's at rest. The timer keys off this, and only this.
        /// </summary>
        public double BehindPixels { get { return Math.Max(0, _offset + StripWidth - VisibleWidth()); } }

        /// <summary>
        /// At rest when there's nothing in it or the last chip sits within a hundredth of a pixel of
        /// the canvas edge.
        /// </summary>
        public bool IsResting { get { return _strip.Children.Count == 0 || BehindPixels < 0.01; } }

        /// <summary>Whether the clock is running. Only true while the strip is traveling, so a resting wall isn't spinning it.</summary>
        public bool ClockRunning { get { return _hooked; } }

        /// <summary>The speed right now, in pixels a second.</summary>
        public double Speed { get { return _pace.Speed; } }

        /// <summary>How many repeats were never put on the strip.</summary>
        public int RepeatsSkipped { get; private set; }

        /// <summary>How many backlog symbols were dropped unseen.</summary>
        public int DumpedUnseen { get; private set; }
        #endregion

        /// <summary>Empties the strip and starts over.</summary>
        public void Reset()
        {
            _strip.Children.Clear();
            _items.Clear();
            _repeats.Clear();
            _pace.Reset();
            RepeatsSkipped = 0;
            DumpedUnseen = 0;
            _offset = 0;
            _shift.X = 0;
            _atRest = true;
            _empty.Visibility = Visibility.Visible;
            UpdateHook();
        }

        /// <summary>
        /// Appends one symbol, unless the same side, symbol and description was added within the
        /// repeat window.
        /// </summary>
        /// <returns>False if there was no symbol or it was a repeat, and nothing was added.</returns>
        public bool Add(CompareTickerItem item)
        {
            if (item == null || string.IsNullOrEmpty(item.Symbol)) return false;
            // The key joins side, symbol and description with a control character, so "AB"+"C" and
            // "A"+"BC" can't make the same key. A repeat is counted and never reaches the strip.
            if (_repeats.IsRepeat((item.Side == CompareSide.Bullish ? "B" : "S") + "\x01" + item.Symbol + "\x01" + item.Description, UtcNow())) { RepeatsSkipped++; return false; }

            double visible = VisibleWidth();
            FrameworkElement chip = BuildChip(item);

            // The margin below only pads a strip that already has chips; the first chip gets its
            // distance from the offset instead.
            if (_strip.Children.Count == 0)
            {
                // An empty strip: the chip enters at the edge and travels in, rather than appearing
                // where the edge is already drawn.
                _offset = visible;
            }
            else
            {
                // A strip that ends short of the edge: the margin puts the new chip at the edge.
                double right = _offset + StripWidth;
                // The gap goes into the new chip's own margin, so StripWidth, which sums desired
                // widths, counts it and the rest and backlog sums stay right.
                if (visible - right > 0.01) chip.Margin = new Thickness(visible - right, 0, 0, 0);
            }

            // Measured now, so StripWidth counts it before the next layout pass.
            chip.Measure(new Size(double.PositiveInfinity, Math.Max(ActualHeight, MinHeight)));
            _strip.Children.Add(chip);
            _items.Add(item);
            _atRest = false;
            _shift.X = _offset;
            PlaceStrip();

            TrimBacklog();
            _empty.Visibility = Visibility.Collapsed;
            UpdateHook();
            return true;
        }

        /// <summary>
        /// Drops the oldest chips still waiting past the right edge while the strip is more than
        /// CompareTickerRules.MaxBehindPixels behind.
        /// </summary>
        private void TrimBacklog()
        {
            // Runs after every Add. With a 600px view and an offset of 600, chips of 100px each
            // put the strip 100px behind per chip, so the eighth chip makes it 800 behind and the
            // oldest unseen chips go until it's 700 or less.
            List<int> dropped = CompareTickerRules.Trim(ChipWidths(), _offset, VisibleWidth(), CompareTickerRules.MaxBehindPixels);
            foreach (int index in dropped)
            {
                // Trim returns each index as it stood after the earlier removals, so removing in
                // the order given keeps _strip.Children and _items in step.
                _strip.Children.RemoveAt(index);
                _items.RemoveAt(index);
            }
            DumpedUnseen += dropped.Count;
        }

        /// <summary>
        /// Moves the strip on by this many seconds. The clock calls it, and a test can too.
        /// </summary>
        public void Advance(double seconds)
        {
            if (_strip.Children.Count == 0 || seconds <= 0) return;

            double behind = BehindPixels;
            // Moving left shrinks BehindPixels; Step never returns more than what's behind, so one
            // tick can't carry the strip past rest.
            if (behind >= 0.01) _offset -= _pace.Step(behind, seconds);

            // Chips that slid fully off the left edge go.
            DropPastLeftEdge();

            if (_strip.Children.Count == 0)
            {
                // Everything slid off: back to an empty strip.
                _offset = 0; _shift.X = 0; _atRest = true;
                _empty.Visibility = Visibility.Visible;
                UpdateHook();
                return;
            }

            // At rest it snaps to the edge and the clock stops.
            if (IsResting)
            {
                Rest();
                return;
            }

            _shift.X = _offset;
        }

        /// <summary>
        /// Removes any chip the strip's left edge has travelled fully past.
        /// </summary>
        private void DropPastLeftEdge()
        {
            while (_strip.Children.Count > 0)
            {
                double width = _strip.Children[0].DesiredSize.Width;
                // Partly visible chips stay; a chip goes only once its right side is left of the
                // canvas edge.
                if (_offset + width >= 0) break;     // this one's still at least partly in view

                _strip.Children.RemoveAt(0);
                _items.RemoveAt(0);
                // Removing the first chip shifts every other chip left by its width in the
                // StackPanel, so the offset moves right by the same width to keep them where they
                // were drawn.
                _offset += width;                     // and everything behind it came over with it
            }
        }

        private void Rest()
        {
            _atRest = true;
            // Snaps the last chip flush with the canvas edge, which also soaks up the
            // under-a-hundredth-of-a-pixel remainder IsResting allows.
            _offset = VisibleWidth() - StripWidth;
            // After a resize the snap can push the oldest chips past the left edge, so they're
            // dropped here as well.
            DropPastLeftEdge();
            _shift.X = _offset;
            UpdateHook();
        }

        private void OnResized()
        {
            if (_strip.Children.Count == 0) return;
            // _atRest is checked as well as IsResting because a wider canvas makes BehindPixels
            // zero while the strip now stops short of the edge; Rest moves it out to the edge
            // again.
            if (_atRest || IsResting) Rest();         // a wider strip or window needs this to still fill to the edge
            else UpdateHook();
        }

        /// <summary>Centres the strip's own height in the band. A strip taller than the band hangs off the bottom, not off a negative top.</summary>
        private void PlaceStrip()
        {
            double band = Math.Max(ActualHeight, MinHeight);
            double height = _strip.Children.Count > 0 ? _strip.Children[0].DesiredSize.Height : 0;
            // With a 34px band and a 20px chip the top is (34 - 1 - 20) / 2 = 6.5.
            Canvas.SetTop(_strip, Math.Max(0, (band - 1 - height) / 2));  // less the 1px top border
            Canvas.SetLeft(_strip, 0);
        }

        /// <summary>Raises ItemActivated for the item at this position, if there is one.</summary>
        public void Activate(int index, bool doubleClick)
        {
            Action<CompareTickerItem, bool> picked = ItemActivated;
            if (picked != null && index >= 0 && index < _items.Count) picked(_items[index], doubleClick);
        }

        #region The chip
        private FrameworkElement BuildChip(CompareTickerItem item)
        {
            bool bull = item.Side == CompareSide.Bullish;
            string side = bull ? "GainBrush" : "LossBrush";

            var arrow = new TextBlock
            {
                Text = bull ? "▲" : "▼",
                FontSize = 8 * _fontScale,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            arrow.SetResourceReference(TextBlock.ForegroundProperty, side);

            var symbol = new TextBlock
            {
                Text = item.Symbol,
                FontSize = 12 * _fontScale,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            symbol.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(arrow);
            inner.Children.Add(symbol);

            var chip = new Border
            {
                CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 3, 9, 3),
                Margin = new Thickness(0, 0, ItemGap, 0),
                Cursor = Cursors.Hand,
                Child = inner
            };
            chip.Opacity = item.Historical ? 0.55 : 1;
            chip.SetResourceReference(Border.BackgroundProperty, bull ? "GainSoftBrush" : "LossSoftBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, side);
            chip.ToolTip = string.IsNullOrEmpty(item.Description) ? item.Symbol : item.Symbol + "\n" + item.Description;
            AutomationProperties.SetName(chip, item.Symbol + (bull ? " bullish" : " bearish"));

            // A single click on release, a double click on the second press.
            chip.MouseLeftButtonUp += (s, e) => { if (e.ClickCount <= 1) Raise(item, false); };
            chip.MouseLeftButtonDown += (s, e) => { if (e.ClickCount == 2) Raise(item, true); };

            return chip;
        }

        private void Raise(CompareTickerItem item, bool doubleClick)
        {
            Action<CompareTickerItem, bool> picked = ItemActivated;
            if (picked != null) picked(item, doubleClick);
        }
        #endregion

        #region The clock
        // CompositionTarget.Rendering paces the strip to the screen's frames. It's only hooked while
        // the strip has somewhere to go and is loaded and visible.
        private void UpdateHook()
        {
            // The clock runs only while there is distance left, so a resting strip costs no frame
            // work.
            bool want = !IsResting && IsLoaded && IsVisible;
            if (want && !_hooked)
            {
                _hooked = true;
                // Clearing the last frame makes the first tick after hooking move zero seconds, so
                // time spent unhooked is never caught up in one jump.
                _lastFrame = TimeSpan.Zero;       // a pause is a pause, not 30 seconds of strip
                CompositionTarget.Rendering += OnRendering;
            }
            else if (!want)
            {
                Unhook();
            }
        }

        private void Unhook()
        {
            if (!_hooked) return;
            _hooked = false;
            CompositionTarget.Rendering -= OnRendering;
        }

        private void OnRendering(object sender, EventArgs e)
        {
            // The event can fire more than once for the same frame, so a repeated time is skipped,
            // and a long gap counts as a tenth of a second at most.
            if (!(e is RenderingEventArgs frame) || frame.RenderingTime == _lastFrame) return;
            // At 0.1s at most, a 2s hitch moves the strip no further than BriskSpeed × 0.1 = 9px.
            double seconds = _lastFrame == TimeSpan.Zero
                ? 0
                : Math.Min((frame.RenderingTime - _lastFrame).TotalSeconds, 0.1);
            _lastFrame = frame.RenderingTime;
            // The frame time is still recorded while paused, so letting go moves the strip only by
            // the next frame's gap.
            if (_paused || seconds <= 0) return;
            Advance(seconds);
        }
        #endregion
    }

    #region The rules it applies, on their own
    /// <summary>
    /// The rules CompareTicker applies, with nothing in them that touches a control, so they can be
    /// tested on their own.
    /// </summary>
    public static class CompareTickerRules
    {
        /// <summary>The speed a new strip starts at.</summary>
        public const double StartSpeed = 25;       // pixels a second

        /// <summary>
        /// The target speed once the strip is less than NearlyThereBehind from rest.
        /// </summary>
        public const double SlowestSpeed = 18;

        /// <summary>The target speed between NearlyThereBehind and WellBehind.</summary>
        public const double CruiseSpeed = 75;      // pixels a second

        /// <summary>The target speed from WellBehind on.</summary>
        public const double BriskSpeed = 90;      // pixels a second

        /// <summary>Below this many pixels behind, the strip slows to SlowestSpeed.</summary>
        public const double NearlyThereBehind = 50;  // pixels

        /// <summary>From this many pixels behind, the strip speeds up to BriskSpeed.</summary>
        public const double WellBehind = 300;      // pixels

        /// <summary>
        /// The most the strip keeps waiting off-screen. Past this, the oldest waiting chips are
        /// dropped unseen.
        /// </summary>
        public const double MaxBehindPixels = 700;

        /// <summary>Closer than this to the edge counts as at rest.</summary>
        public const double RestWithin = 0.01;     // pixels

        /// <summary>
        /// A side/symbol/description seen again within this many seconds is a repeat, and another
        /// copy doesn't go on.
        /// </summary>
        public const double RepeatSeconds = 60;

        public static double BehindPixels(double offset, IReadOnlyList<double> widths, double visible)
        {
            double width = 0;
            for (int i = 0; i < widths.Count; i++) width += widths[i];
            return Math.Max(0, offset + width - visible);
        }

        /// <summary>
        /// Removes the first unseen chip from the list, one at a time, while the strip is more than
        /// maxBehindPixels behind, always keeping one. Returns the indexes in the order they were removed.
        /// </summary>
        public static List<int> Trim(List<double> widths, double offset, double visible, double maxBehindPixels)
        {
            var dropped = new List<int>();
            if (maxBehindPixels <= 0 || visible <= 0) return dropped;
            // Always keeps one chip, so one chip wider than the backlog limit still goes on.
            while (widths.Count > 1 && BehindPixels(offset, widths, visible) > maxBehindPixels)
            {
                int index = FirstUnseen(widths, offset, visible);
                // Every chip has begun to show, so dropping more would take chips already on
                // screen; the strip stays over the limit.
                if (index < 0) break;
                widths.RemoveAt(index);
                dropped.Add(index);
            }
            return dropped;
        }

        /// <summary>
        /// The first chip that starts at or past the visible edge, or -1 if every chip has begun to show.
        /// </summary>
        public static int FirstUnseen(IReadOnlyList<double> widths, double offset, double visible)
        {
            double left = 0;
            for (int i = 0; i < widths.Count; i++)
            {
                // The check runs before adding this chip's width, so a chip whose left side is
                // exactly at the visible edge counts as unseen.
                if (offset + left >= visible) return i;
                left += widths[i];
            }
            return -1;
        }
    }

    /// <summary>
    /// The speed rule. Eases toward a target rather than snapping.
    /// </summary>
    public sealed class CompareTickerPace
    {
        public CompareTickerPace(double startSpeed = 25) { Speed = startSpeed; }

        /// <summary>Pixels a second now.</summary>
        public double Speed { get; private set; }

        /// <summary>Back to a new strip's speed.</summary>
        public void Reset() { Speed = CompareTickerRules.StartSpeed; }

        /// <summary>What the speed is headed for, and how quickly it gets there in pixels a second per second, at this many pixels behind.</summary>
        public static void Target(double pixelsBehind, out double speed, out double rate)
        {
            // With the defaults: 300px or more behind heads for 90, under 50 for 18, and anything
            // in between for 75.
            if (pixelsBehind >= CompareTickerRules.WellBehind)
            {
                speed = CompareTickerRules.BriskSpeed;
                rate = 25;
            }
            else if (pixelsBehind < CompareTickerRules.NearlyThereBehind)
            {
                speed = CompareTickerRules.SlowestSpeed;
                // Slowing down near rest eases twice as fast, so the strip settles without running
                // long at cruise speed.
                rate = 50;
            }
            else
            {
                speed = CompareTickerRules.CruiseSpeed;
                rate = 25;
            }
        }

        /// <summary>
        /// How many pixels to move this tick. The speed eases toward the target first, and the step
        /// never goes past what's left to move.
        /// </summary>
        public double Step(double pixelsBehind, double seconds)
        {
            if (pixelsBehind <= 0 || seconds <= 0) return 0;

            double target, rate;
            Target(pixelsBehind, out target, out rate);

            // At 25 px/s² and a 16ms frame the speed moves 0.4 px/s; from 25 toward 90 that takes
            // about 2.6s.
            double easing = rate * seconds;
            // Clamped at the target from either side, so easing can't overshoot and swing back and
            // forth.
            Speed = Speed < target
                ? Math.Min(Speed + easing, target)
                : Math.Max(Speed - easing, target);

            // At 75 px/s over 0.1s that's 7.5px, cut to what's left if the strip is nearer rest.
            return Math.Min(Speed * seconds, pixelsBehind);
        }
    }

    /// <summary>
    /// The repeat rule. Remembers the last time each
    /// side+symbol+description was queued, and says whether a new one is the same alert as a recent one.
    /// </summary>
    public sealed class CompareTickerRepeats
    {
        private readonly Dictionary<string, DateTime> _lastQueued = new Dictionary<string, DateTime>();
        private DateTime _lastPrune;

        public CompareTickerRepeats(double windowSeconds = 60) { WindowSeconds = windowSeconds; }

        public double WindowSeconds { get; private set; }       // 0 disables it: IsRepeat is never true

        /// <summary>
        /// True if this exact key was queued less than WindowSeconds ago, so another copy isn't put on. A false return
        /// records a new sighting, which is what keeps a symbol that genuinely recurs all day showing
        /// up: only the gap between two sightings is ever measured, never the day.
        /// </summary>
        public bool IsRepeat(string key, DateTime now)
        {
            if (WindowSeconds <= 0) return false;

            // The first call starts the prune clock, so the first sweep comes a minute after the
            // first sighting and not on the first call.
            if (_lastPrune == default(DateTime)) _lastPrune = now;
            if ((now - _lastPrune).TotalSeconds > 60)        // stale keys go at most once a minute
            {
                // A copy of the keys, since removing from the dictionary while walking its key
                // collection throws.
                foreach (string stale in new List<string>(_lastQueued.Keys))
                    if ((now - _lastQueued[stale]).TotalSeconds > WindowSeconds) _lastQueued.Remove(stale);
                _lastPrune = now;
            }

            DateTime last;
            // Strictly less than the window: a sighting exactly WindowSeconds later is added and
            // starts a new window.
            if (_lastQueued.TryGetValue(key, out last) && (now - last).TotalSeconds < WindowSeconds)
                return true;

            // The time is only updated when not a repeat, so a symbol sent every 30s shows at most
            // once per window, not never.
            _lastQueued[key] = now;
            return false;
        }

        /// <summary>Forgets every sighting.</summary>
        public void Clear() { _lastQueued.Clear(); }
    }
    #endregion

    /// <summary>
    /// An alert the count saw, by symbol and time.
    /// </summary>
    public sealed class CompareAlert
    {
        public string Symbol = "";
        public string Exchange = "";
        public string Description = "";
        public DateTime? Time;
        public bool Historical;                  // the history card's one, not today's scoreboard's
        public object Tag;                       // the CompareRow it was built from, if any
    }
}
