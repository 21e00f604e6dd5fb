using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    // THE SETUP AS A PICTURE.  One day, minute by minute, open to close, with the setup spread across it as draggable handles: the window inside which an entry is allowed, the moment it is given up, the loss line and the profit line.
    public sealed class OmSetupPicture : FrameworkElement
    {
        OmSetup _setup;
        Grip _grip;
        Grip _hover;
        double _grabX;
        double _grabStart;
        double _grabEnd;

        public OmSetup Setup { get { return _setup; } set { _setup = (value ?? new OmSetup()).Clone(); InvalidateVisual(); } }

        public int SessionMinutes { get; set; }
        public DateTime MarketOpen { get; set; }

        public event Action<OmSetup> Edited;

        public void RefreshTheme() { InvalidateVisual(); }

        double PlotWidth { get { return Math.Max(100, ActualWidth - Left - Right); } }
        double SessionWidth { get { return PlotWidth * 0.86; } }       // the close sits at 86 percent: the right 14 is "after close", and is wide enough to exit in
        double CloseX { get { return Left + SessionWidth; } }
        double AxisY { get { return Math.Max(Top + 120, ActualHeight - AxisFromBottom); } }
        double PriceY { get { return Top + (AxisY - Top) * 0.47; } }
        double PxPerPercent { get { return (AxisY - Top) * 0.42 / PriceRange; } }

        double X(double minute) { return Left + (minute / SessionMinutes) * SessionWidth; }
        double MinuteAt(double x) { return (x - Left) / SessionWidth * SessionMinutes; }

        int WindowStart { get { return _setup.EntryStartMinutes; } }
        int WindowEnd { get { return SessionMinutes - _setup.EntryEndMinutes; } }
        /// <summary>
        /// The entry dot sits 25 minutes into the window, or at its middle if the window is
        /// shorter. With the window 0–390 it is at minute 25; with 100–130 it is at 115.
        /// </summary>
        double EntryMinute { get { return Math.Min(WindowEnd, WindowStart + Math.Min(25, (WindowEnd - WindowStart) / 2.0)); } }

        double ExitX
        {
            get
            {
                switch (_setup.ExitKind)
                {
                    case OmExitKind.MinutesAfterEntry: return X(Math.Min(SessionMinutes, EntryMinute + _setup.MinutesAfterEntry));
                    case OmExitKind.TimeOfDay: return X(SessionMinutes - _setup.MinutesBeforeClose);
                    default: return CloseX + PlotWidth * AfterCloseShare * 0.5; // an exit on a later open or close sits in the middle of the after-close strip
                }
            }
        }

        // A filter level has no height of its own, so it is drawn at 2%; a level not in percent is drawn as its share of 20.
        double DrawnPercent(bool stop)
        {
            if ((stop ? _setup.StopMode : _setup.TargetMode) == OmLevelMode.Filter) return 2.0;
            double value = stop ? _setup.StopValue : _setup.TargetValue;
            // With percent off, a value of 1 is drawn as 5%.
            return _setup.Percent ? value : value / 20.0 * 100.0;
        }
        /// <summary>
        /// A stop lies below the price for a long and above it for a short, and a target the other
        /// way. The drawn height is capped at PriceRange (8%), so a wider level still stays inside
        /// the plot.
        /// </summary>
        double LevelY(bool stop, double percent) { bool below = stop == _setup.Long; return PriceY + (below ? 1 : -1) * Math.Min(PriceRange, percent) * PxPerPercent; }
        /// <summary>
        /// This is the inverse of LevelY without its cap, so a drag past 8% still reports the
        /// larger value. It is negative once the pointer crosses to the wrong side of the price.
        /// </summary>
        double PercentAtY(bool stop, double y) { bool below = stop == _setup.Long; return ((below ? y - PriceY : PriceY - y) / PxPerPercent); }

        Brush Find(string key, Brush fallback) { return TryFindResource(key) as Brush ?? fallback; }
        static Brush Alpha(Brush b, byte a) { var s = b as SolidColorBrush; if (s == null) return b; var c = new SolidColorBrush(Color.FromArgb(a, s.Color.R, s.Color.G, s.Color.B)); c.Freeze(); return c; }

        protected override void OnRender(DrawingContext dc)
        {
            if (ActualWidth < 50 || ActualHeight < 50) return;   // too small to draw the day in: draw nothing
            var ink = Find("TextBrush", Brushes.White);
            var muted = Find("TextMutedBrush", Brushes.Gray);
            var dim = Find("TextDimBrush", Brushes.DimGray);
            var line = Find("LineBrush", Brushes.DimGray);
            var blue = Find("AccentBrush", Brushes.DeepSkyBlue);
            var gold = Find("WorkingBrush", Brushes.Goldenrod);
            var red = Find("LossBrush", Brushes.IndianRed);
            var green = Find("GainBrush", Brushes.SeaGreen);

            double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var family = TryFindResource("AppFontFamily") as FontFamily ?? new FontFamily("Segoe UI");
            var face = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            Func<string, double, Brush, FormattedText> F = (s, size, b) => new FormattedText(s, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, face, size, b, dpi);

            // Filling the whole area makes empty space hit-testable, so mouse events arrive
            // everywhere, not only over drawn strokes.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));
            double axisY = AxisY, priceY = PriceY;
            var after = new Rect(CloseX, Top, PlotWidth * AfterCloseShare, axisY - Top);
            dc.DrawRectangle(Alpha(line, 40), null, after);

            // ENTRIES-OPEN: the window inside which this setup is allowed to open a position, written across it and draggable.
            double x1 = X(WindowStart), x2 = X(WindowEnd);
            dc.DrawRectangle(Alpha(blue, (_hover == Grip.Window || _grip == Grip.Window) ? (byte)52 : (byte)34), null, new Rect(x1, Top, Math.Max(1, x2 - x1), axisY - Top));
            var openAt = F("Entries open " + OmSetupEdits.Clock(MarketOpen, WindowStart) + "–" + OmSetupEdits.Clock(MarketOpen, WindowEnd), 13, blue);
            dc.DrawText(openAt, new Point(Math.Max(x1 + 4, (x1 + x2 - openAt.Width) / 2), Top + 8));
            // The axis, with a tick on every full hour of the clock.
            dc.DrawLine(new Pen(line, 1), new Point(Left, axisY), new Point(Left + PlotWidth, axisY));
            var open = MarketOpen;
            // The first tick lands on the first full hour after the open. An open at 9:30 puts it
            // 30 minutes in, and every later tick follows 60 minutes apart. An open exactly on the
            // hour waits a full 60.
            double firstHour = open.Minute == 0 && open.Second == 0 ? 60 : 60 - open.Minute - open.Second / 60.0;
            for (double m = 0; m <= SessionMinutes; m += m == 0 ? firstHour : 60)
            {
                double tx = X(m);
                dc.DrawLine(new Pen(line, 1), new Point(tx, axisY - 4), new Point(tx, axisY + 4));
                var lab = F(open.AddMinutes(m).ToString("h:mm", CultureInfo.CurrentCulture), 12, muted);
                dc.DrawText(lab, new Point(tx - lab.Width / 2, axisY + 12));
            }

            // The window's two grips are discs on the axis, joined by a bar.
            dc.DrawRoundedRectangle(Alpha(blue, 150), null, new Rect(x1, axisY - HandleRadius / 2, Math.Max(1, x2 - x1), HandleRadius), HandleRadius / 2, HandleRadius / 2);
            foreach (var g in new[] { Grip.Start, Grip.End })
            {
                double gx = g == Grip.Start ? x1 : x2;
                bool hot = _hover == g || _grip == g;
                dc.DrawEllipse(Find("SurfaceBrush", Brushes.Black), new Pen(blue, hot ? 3.5 : 2.5), new Point(gx, axisY), HandleRadius, HandleRadius);
            }

            double cx = X(EntryMinute);
            // PRICE: a dashed hairline.
            dc.DrawLine(new Pen(dim, 1) { DashStyle = DashStyles.Dash }, new Point(Left, priceY), new Point(CloseX, priceY));
            dc.DrawText(F("entry price", 12, muted), new Point(Left - 4, priceY - 20));

            // An example price path, flat until the entry and then moving with the trade.
            var path = new StreamGeometry();
            using (var c = path.Open())
            {
                bool first = false;
                for (double m = 0; m <= SessionMinutes; m += 5)
                {
                    double path0 = m <= EntryMinute ? 0 : -(m - EntryMinute) / SessionMinutes * 1.6;
                    double wiggle = Math.Sin(m / 17) * 0.18 + Math.Sin(m / 7) * 0.07;
                    double percent = (_setup.Long ? -path0 : path0) + wiggle;
                    var p = new Point(X(m), priceY - percent * PxPerPercent);
                    if (!first) { c.BeginFigure(p, false, false); first = true; } else c.LineTo(p, true, true);
                }
            }
            path.Freeze();
            dc.DrawGeometry(null, new Pen(dim, 1.6), path);
            dc.DrawEllipse(blue, null, new Point(cx, priceY), 6, 6);

            var buy = F(_setup.Long ? "buy" : "short", 13, ink);
            dc.DrawText(buy, new Point(cx - buy.Width / 2, priceY + 14));

            // The exit word's box is laid out first, so the level words and the hint can keep clear of it.
            double ex = ExitX;
            var exitWord = F(ExitLabel(), 14, gold);
            double ew = exitWord.Width + 22;
            double ewx = Math.Min(Left + PlotWidth - ew, Math.Max(Left, ex - ew / 2));
            var exitBox = new Rect(ewx, Top + 26, ew, 28);
            var taken = new List<Rect> { exitBox };

            // The stop is laid out before the target, so the target's words give way when the two
            // collide.
            DrawLevel(dc, F, true, red, dim, taken);
            DrawLevel(dc, F, false, green, dim, taken);

            // The after-close hint goes in the first free spot, after every level has settled; with none free it is left out.
            var hint = F("after close\ndrag → next close", 11, dim);
            hint.TextAlignment = TextAlignment.Right;
            double hx = after.Right - 6 - hint.Width;
            var spot = new[]
            {
                new Rect(hx, priceY + 8, hint.Width, hint.Height),
                new Rect(hx, priceY - 8 - hint.Height, hint.Width, hint.Height),
                new Rect(hx, exitBox.Bottom + 4, hint.Width, hint.Height),
            }.FirstOrDefault(r => !taken.Any(t => t.IntersectsWith(r)) && r.Bottom <= axisY - 6);
            if (!spot.IsEmpty)
            {
                dc.DrawText(hint, new Point(spot.Right, spot.Top));
                taken.Add(spot);
            }
            // This list holds every box placed this render: the exit box, the level words and
            // hints, and the after-close hint.
            Labels = taken;

            bool e = _hover == Grip.Exit || _grip == Grip.Exit;
            dc.DrawLine(new Pen(gold, e ? 2.5 : 1.8) { DashStyle = DashStyles.Dot }, new Point(ex, exitBox.Bottom), new Point(ex, axisY));
            dc.DrawEllipse(gold, null, new Point(ex, axisY), 7, 7);
            if (_setup.ExitKind == OmExitKind.MinutesAfterEntry)
                dc.DrawLine(new Pen(Alpha(gold, 170), 3), new Point(cx, axisY + 16), new Point(ex, axisY + 16));
            dc.DrawRoundedRectangle(Alpha(gold, 34), new Pen(gold, 1), exitBox, 6, 6);
            dc.DrawText(exitWord, new Point(ewx + 11, exitBox.Top + 5));
        }

        // Where the exit box and the words landed.
        public IReadOnlyList<Rect> Labels { get; private set; }

        string ExitLabel()
        {
            switch (_setup.ExitKind)
            {
                case OmExitKind.MinutesAfterEntry: return "exit " + _setup.MinutesAfterEntry + "m";
                case OmExitKind.TimeOfDay: return _setup.MinutesBeforeClose == 0 ? "exit at the close" : "exit " + OmSetupEdits.Clock(MarketOpen, SessionMinutes - _setup.MinutesBeforeClose);
                // DaysAhead counts extra days, so DaysAhead 1 reads "in 2 days".
                case OmExitKind.FutureOpen: return _setup.DaysAhead == 0 ? "exit next open" : "exit open in " + (_setup.DaysAhead + 1) + " days";
                default: return _setup.DaysAhead == 0 ? "exit next close" : "exit close in " + (_setup.DaysAhead + 1) + " days";
            }
        }

        // A level is a dashed rule with its words beside it; a level not in use shows a hint where it can be dragged in.
        void DrawLevel(DrawingContext dc, Func<string, double, Brush, FormattedText> T, bool stop, Brush color, Brush dim, List<Rect> taken)
        {
            bool on = stop ? _setup.UseStop : _setup.UseTarget;
            string name = stop ? "stop" : "target";
            if (!on)
            {
                var hint = T("+ drag here to add a " + name, 13, dim);
                double hy = LevelY(stop, 4.4);
                var box = new Rect(Left + PlotWidth - hint.Width - 6, hy - hint.Height / 2, hint.Width, hint.Height);
                // If the hint would cross a taken box, it tries the spot just under the lowest
                // such box. The whole hint is dropped if that spot crosses the price line,
                // overlaps another box or reaches the axis.
                var over = taken.Where(t => t.IntersectsWith(box)).OrderByDescending(t => t.Bottom).FirstOrDefault();
                if (taken.Any(t => t.IntersectsWith(box)))
                {
                    var below = new Rect(box.X, over.Bottom + 2, box.Width, box.Height);
                    if ((stop != _setup.Long ? below.Bottom > PriceY - 2 : below.Top < PriceY + 2) || taken.Any(t => t.IntersectsWith(below)) || below.Bottom > AxisY - 6)
                        return;                     // no room on its own side of the price: better to say nothing
                    box = below;
                }
                dc.DrawText(hint, box.TopLeft); taken.Add(box);
                return;
            }
            double y = LevelY(stop, DrawnPercent(stop));
            bool hot = _hover == (stop ? Grip.Stop : Grip.Target) || _grip == (stop ? Grip.Stop : Grip.Target);
            dc.DrawLine(new Pen(color, hot ? 2.5 : 1.6) { DashStyle = DashStyles.Dash }, new Point(Left, y), new Point(CloseX, y));
            var word = T((stop ? "Stop " : "Target ") + OmSetupEdits.LevelWords(_setup, stop), 12, color);
            bool up = stop != _setup.Long;
            double bx = CloseX - word.Width - 6;
            // EITHER SIDE OF THE RULE, WHICHEVER HAS ROOM, the side away from the price first.
            var spots = new[] { new Rect(bx, up ? y - word.Height - 2 : y + 2, word.Width, word.Height), new Rect(bx, up ? y + 2 : y - word.Height - 2, word.Width, word.Height) };
            // A Rect defaults to zero rather than Empty, so IsEmpty here is true only if some spot
            // yields an empty rect. This branch relies on that reading of FirstOrDefault.
            var box2 = spots.FirstOrDefault(r => !taken.Any(t => t.IntersectsWith(r)));
            if (box2.IsEmpty)
            {
                // NOWHERE FREE BESIDE IT: stack under the lowest box it would cross.
                var above = taken.Where(t => t.IntersectsWith(spots[0])).OrderByDescending(t => t.Bottom).First();
                box2 = new Rect(bx, above.Bottom + 2, word.Width, word.Height);
            }
            dc.DrawText(word, box2.TopLeft);
            taken.Add(box2);
        }

        // Which thing is under the pointer.
        Grip HitTest(Point p)
        {
            double axisY = AxisY;
            // Window ends are read BEFORE the exit line: their grips can overlap at the close
            if (Math.Abs(p.Y - axisY) <= HandleRadius * 1.4)
            {
                if (Math.Abs(p.X - X(WindowStart)) <= 13) return Grip.Start;
                if (Math.Abs(p.X - X(WindowEnd)) <= 13) return Grip.End;
            }
            if (Math.Abs(p.X - ExitX) <= 7 && p.Y > Top + 20 && p.Y <= axisY + HandleRadius) return Grip.Exit;
            foreach (var stop in new[] { true, false })
            {
                bool on = stop ? _setup.UseStop : _setup.UseTarget;
                if (on && p.X <= CloseX && Math.Abs(p.Y - LevelY(stop, DrawnPercent(stop))) <= 6) return stop ? Grip.Stop : Grip.Target;
                // A level not in use is picked up on its own side of the price in the after-close strip
                if (!on && p.X >= CloseX && PercentAtY(stop, p.Y) > 1.0) return stop ? Grip.Stop : Grip.Target;
            }
            // The band just above the axis is left out so the window body does not take presses
            // meant for the discs.
            if (p.X >= X(WindowStart) && p.X <= X(WindowEnd) && p.Y >= Top && p.Y < axisY - HandleRadius) return Grip.Window;
            return Grip.None;
        }

        // True while a handle is held.
        public bool Dragging => _grip != Grip.None;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var p = e.GetPosition(this);
            if (_grip == Grip.None)
            {
                var g = HitTest(p);
                if (g != _hover) { _hover = g; InvalidateVisual(); }
                Cursor = g == Grip.None ? Cursors.Arrow : (g == Grip.Stop || g == Grip.Target ? Cursors.SizeNS : (g == Grip.Window ? Cursors.SizeAll : Cursors.SizeWE));
            }
            else if (e.LeftButton == MouseButtonState.Pressed)
                Drag(p);
            else
                EndDrag();                             // a capture that somehow survived its own button is taken back, so no later press is mistaken for a continuation
        }

        // Losing the mouse lets go of the grip.
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Only the grip is cleared here. Capture is already gone, so releasing it again is
            // skipped.
            if (_grip != Grip.None) { _grip = Grip.None; InvalidateVisual(); }
        }

        // The one way a drag ends: the grip is let go and the mouse released.
        void EndDrag()
        {
            if (_grip == Grip.None) return;
            _grip = Grip.None;
            if (IsMouseCaptured) ReleaseMouseCapture();
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            var p = e.GetPosition(this);
            _grip = HitTest(p);
            if (_grip == Grip.None) return;
            // The window and the pointer are recorded at the press, so a window slide measures
            // from where it started rather than adding up step by step.
            _grabX = p.X; _grabStart = WindowStart; _grabEnd = WindowEnd;
            CaptureMouse();
            e.Handled = true;
            Drag(p);
        }
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            EndDrag();
        }
        // The pointer leaving ends any highlight that was drawn while it was here.
        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (_grip == Grip.None && _hover != Grip.None) { _hover = Grip.None; InvalidateVisual(); }
        }

        void Drag(Point p)
        {
            OmSetup next = null;
            double m = MinuteAt(p.X);
            switch (_grip)
            {
                case Grip.Start:
                    // The window is kept at least 5 minutes wide. Each end stops 5 minutes short
                    // of the other.
                    next = OmSetupEdits.WithWindow(_setup, Math.Min(m, WindowEnd - 5), WindowEnd, SessionMinutes); break;
                case Grip.End:
                    next = OmSetupEdits.WithWindow(_setup, WindowStart, Math.Max(m, WindowStart + 5), SessionMinutes); break;
                case Grip.Window:
                {
                    // The window keeps the span it had when grabbed and slides.
                    double hold = _grabEnd - _grabStart;
                    // The start is clamped to between 0 and SessionMinutes minus the span, so the
                    // slid window never runs past the open or the close.
                    double start = Math.Max(0, Math.Min(SessionMinutes - hold, _grabStart + (p.X - _grabX) / SessionWidth * SessionMinutes));
                    next = OmSetupEdits.WithWindow(_setup, start, start + hold, SessionMinutes);
                    break;
                }
                case Grip.Exit:
                    // The 4-pixel margin past the close keeps a drag that is just at the close
                    // from jumping to a multi-day exit.
                    if (p.X > CloseX + 4)
                    {
                        // After the close is "exit at the next close", unless the exit already lies days ahead.
                        next = _setup.Clone();
                        // An exit already set some days ahead keeps its kind and day count when it
                        // is dragged into the strip.
                        if (!OmSetupEdits.IsMultiDay(next)) { next.ExitKind = OmExitKind.FutureClose; next.DaysAhead = 0; }
                    }
                    else if (m >= SessionMinutes - 2)
                    {
                        // On the close itself is "exit at the close".
                        next = _setup.Clone(); next.ExitKind = OmExitKind.TimeOfDay; next.MinutesBeforeClose = 0;
                    }
                    else
                        next = OmSetupEdits.WithHoldMinutes(_setup, m - EntryMinute, SessionMinutes);
                    break;
                case Grip.Stop:
                case Grip.Target:
                {
                    bool stop = _grip == Grip.Stop;
                    double percent = PercentAtY(stop, p.Y);
                    // This turns the dragged percent back into the setup's own unit, the reverse
                    // of DrawnPercent. For example, 5% becomes 1.
                    next = OmSetupEdits.WithLevel(_setup, stop, _setup.Percent ? percent : percent / 100.0 * 20);
                    break;
                }
            }
            // Setups are compared by their key, so a drag that rounds to the same setup fires no
            // event and no redraw. The setup handed out is a copy, so a listener cannot change the
            // one drawn here.
            if (next == null || OmAutoWork.Key(next) == OmAutoWork.Key(_setup)) return;   // a press that moves nothing is not an edit
            _setup = next;
            InvalidateVisual();
            Edited?.Invoke(next.Clone());
        }

        enum Grip
        {
            None = 0,
            Start = 1,
            End = 2,
            Window = 3,
            Exit = 4,
            Stop = 5,
            Target = 6,
        }

        const double Left = 56, Right = 18, Top = 18, AxisFromBottom = 46, AfterCloseShare = 0.14, HandleRadius = 10;
        const double PriceRange = 8;
    }
}
