/*
 * Routes pointer, wheel and keyboard input on the chart canvas and chooses the mouse cursor. The
 * current drag mode (_mode) decides what happens, and so do the armed states for volume ranges
 * (_vhArm) and exit placement (_exitArm); only after these does input fall through to the drawing
 * controller. A press sets a mode, and mouse-up finishes whatever that mode names, resets it to
 * None, releases capture and redraws the overlay. Wheel and key view edits clear the open-fit slot
 * (_fitFirstSlot) and work out again whether the view still follows the live bar. The brushes,
 * pens and colours shared by the canvas's drawing code are declared here, along with its small
 * record types and enums.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CyleNia.TIProGUI.ChartV2.Drawings;
using CyleNia.TIProGUI.ChartV2.Indicators;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed partial class ChartCanvas : FrameworkElement, IChartContext
    {
        static readonly Brush AiGainInk = ChartTheme.Frozen(
            Color.FromRgb(0x15, 0x80, 0x3D));
        static readonly Brush AiLossInk = ChartTheme.Frozen(
            Color.FromRgb(0xB9, 0x1C, 0x1C));

        static readonly Color EntryColor = Color.FromRgb(0x25, 0x63, 0xEB);
        static readonly Color TargetColor = Color.FromRgb(0x22, 0xC5, 0x5E);
        static readonly Color StopColor = Color.FromRgb(0xEF, 0x44, 0x44);
        static readonly Color TrailColor = Color.FromRgb(0xFF, 0xA5, 0x00);
        static readonly Color PendingColor = Color.FromRgb(0x60, 0xA5, 0xFA);

        static readonly Color EarningsYellow = Color.FromRgb(0xFF, 0xFF, 0x00);
        static readonly Brush EarningsFill = ChartTheme.Frozen(EarningsYellow);
        static readonly Brush EarningsInk = ChartTheme.Frozen(Color.FromRgb(0x11, 0x11, 0x11));
        static readonly Pen EarningsEdge = ChartTheme.MakePen(ChartTheme.Frozen(Color.FromArgb(0x70, 0, 0, 0)), 1);

        static readonly Brush AiBrush = ChartTheme.Frozen(Color.FromRgb(0x60, 0xA5, 0xFA));
        static readonly Brush AiInk = ChartTheme.Frozen(Color.FromRgb(0x0A, 0x1F, 0x44));
        static readonly Pen AiPen = ChartTheme.MakePen(AiBrush, 2);
        static readonly Pen AiThinPen = ChartTheme.MakePen(AiBrush, 1);
        /// <summary>
        /// WPF dash lengths are multiples of the pen thickness, so at width 1 this is 4 px on and 3
        /// px off.
        /// </summary>
        static readonly Pen AiDashedPen = ChartTheme.MakePen(AiBrush, 1,
            new DashStyle(new double[] { 4, 3 }, 0));
        /// <summary>
        /// Both rings use AiBrush's RGB with partial alpha; the outer ring (0x40) is fainter than
        /// the inner one (0x8C).
        /// </summary>
        static readonly Pen AiRingPen = ChartTheme.MakePen(
            ChartTheme.Frozen(Color.FromArgb(0x8C, 0x60, 0xA5, 0xFA)), 1);
        static readonly Pen AiOuterRingPen = ChartTheme.MakePen(
            ChartTheme.Frozen(Color.FromArgb(0x40, 0x60, 0xA5, 0xFA)), 1);

        /// <summary>
        /// A single static clock, started when the type loads, shared by every canvas instance.
        /// </summary>
        static readonly Stopwatch TickClock = Stopwatch.StartNew();
        static readonly Geometry BellIcon = MakeBell();

        /// <summary>
        /// Returns true when the right-click was consumed, either by cancelling something or by
        /// raising ContextMenuRequested, and false when no menu was raised. The checks run in a
        /// fixed order. An armed volume range is cancelled wherever the click lands. Off the plot,
        /// the axes may get a menu. On the plot, an armed exit is cancelled, then a busy controller
        /// is sent Escape, and only after that is the canvas menu raised.
        /// </summary>
        public bool RequestContextMenu(Point p)
        {
            if (_vhArm != VhArm.None)
            {
                CancelVolumeRange();
                return true;
            }
            Region region = RegionAt(p);
            if (region != Region.Plot)
            {
                // The event is copied to a local first, so the null check and the call see the
                // same handler.
                Action<ChartContextMenuArgs> onAxis = ContextMenuRequested;
                // The divider and the corner never open a menu. Only the price axis carries a
                // price, rounded to 2 decimals; the time axis gets NaN.
                if (onAxis == null || region == Region.Divider || region == Region.Corner)
                    return false;
                onAxis(new ChartContextMenuArgs
                {
                    Location = p,
                    OnPlot = false,
                    Price = region == Region.PriceAxis ? Math.Round(_view.YToPrice(p.Y), 2) : double.NaN
                });
                return true;
            }
            if (_exitArm != ExitArm.None)
            {
                CancelExitArm();
                return true;
            }
            if (_controller.IsBusy)
            {
                // Escape with no Ctrl or Shift: the same call OnKeyDown makes, so a right-click
                // aborts a half-made drawing.
                _controller.KeyDown(Key.Escape, false, false);
                return true;
            }
            Action<ChartContextMenuArgs> onCanvas = ContextMenuRequested;
            if (onCanvas == null)
                return false;
            Point flat = FlatOf(p, false);
            // Only the Cursor tool hit-tests, so with any other tool DrawingId stays null and
            // nothing is selected.
            ChartDrawing hit = _controller.Tool == DrawingTool.Cursor ? _controller.HitTest(flat) : null;
            if (hit != null)
                _controller.Select(hit.Id);
            // The slot is snapped to the middle of its bar. For example, XToSlot 12.7 becomes
            // 12.5, so TimeOf reads the bar's own time rather than a fraction toward the next bar.
            double slot = Math.Floor(_view.XToSlot(flat.X)) + 0.5;
            onCanvas(new ChartContextMenuArgs
            {
                Location = p,
                Price = Math.Round(_view.YToPrice(flat.Y), 2),
                TimeT = _axis.TimeOf(slot),
                Marker = FindMarker(flat.Y),
                DrawingId = hit == null ? (Guid?)null : hit.Id
            });
            return true;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.ChangedButton != MouseButton.Left)
                return;
            Point raw = e.GetPosition(this);
            Point flat = FlatOf(raw, true);
            if (_mode == Mode.Controller)
                _controller.PointerUp(State(flat));
            else if (_mode == Mode.Marker)
                FinishMarkerDrag();
            else if (_mode == Mode.VolumeRange)
                VhRelease(flat);
            else if (_mode == Mode.TradeLine)
                ReleaseTradeLine(flat);
            // The mode is cleared before capture is released. Releasing capture raises
            // OnLostMouseCapture, which then sees None and does not cancel a trade-line move that
            // has just been committed.
            _mode = Mode.None;
            if (IsMouseCaptured) ReleaseMouseCapture();
            UpdateCursor(raw);
            RenderOverlay();
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Capture lost while a trade line is still being dragged cancels the move instead of
            // finishing it.
            if (_mode == Mode.TradeLine)
                CancelTradeLineMove();
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            // During a drag, leaving the element keeps the pointer and hover state, so the drag
            // and its overlay carry on.
            if (_mode != Mode.None)
                return;
            _pointer = null;
            ClearTradeHover();
            RenderOverlay();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            Point p = e.GetPosition(this);
            // One wheel notch is 120 delta units, so steps counts notches and keeps its sign.
            // Three notches scale the price axis by 1.12^3 ≈ 1.40; negative steps give the
            // reciprocal.
            double steps = e.Delta / 120.0;
            if (RegionAt(p) == Region.PriceAxis)
                _view.ScalePriceAt(p.Y, Math.Pow(1.12, steps));
            else if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
            {
                _fitFirstSlot = null;
                // Shift+wheel pans 60 px per notch. Live following resumes only if the pan ends
                // within half a slot of LiveRightSlot.
                _view.PanPixels(steps * 60);
                _followLive = _view.RightSlot >= LiveRightSlot - 0.5;
            }
            else
                ZoomWithWheel(FlatOf(p, false).X, steps);
            e.Handled = true;
            RenderAll();
        }

        /// <summary>
        /// Zooms by 1.15 per notch. When the view is not following live, the anchor is the pointer,
        /// held to the plot width so a pointer right of the plot anchors at its right edge.
        /// </summary>
        void ZoomWithWheel(double pointerX, double steps)
        {
            _fitFirstSlot = null;
            // Live-following zoom anchors on the right edge
            _view.ZoomAt(_followLive ? _view.PlotWidth : Math.Min(pointerX, _view.PlotWidth), Math.Pow(1.15, steps));
            _followLive = _view.RightSlot >= LiveRightSlot - 0.5;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            ModifierKeys mods = Keyboard.Modifiers;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Precedence: Escape for an armed volume range, then for an armed exit, then for a
            // trade-line drag, then the controller's keys, and last the view keys below.
            if (VhKey(key))
            {
                e.Handled = true;
                return;
            }
            if (_exitArm != ExitArm.None && key == Key.Escape)
            {
                CancelExitArm();
                e.Handled = true;
                return;
            }
            if (_mode == Mode.TradeLine && key == Key.Escape)
            {
                CancelTradeLineMove();
                e.Handled = true;
                return;
            }
            if (_controller.KeyDown(key, (mods & ModifierKeys.Control) != 0, (mods & ModifierKeys.Shift) != 0))
            {
                e.Handled = true;
                return;
            }
            if (key == Key.Left || key == Key.Right || key == Key.Home || key == Key.OemPlus || key == Key.Add ||
                key == Key.OemMinus || key == Key.Subtract)
                _fitFirstSlot = null;       // a deliberate view edit ends the open-fit
            switch (key)
            {
                case Key.Left:
                    // Left and Home always stop live following. Right may resume it if the pan
                    // reaches within half a slot of LiveRightSlot.
                    _view.PanPixels(_view.SlotWidth * 5);
                    _followLive = false;
                    break;
                case Key.Right:
                    _view.PanPixels(-_view.SlotWidth * 5);
                    _followLive = _view.RightSlot >= LiveRightSlot - 0.5;
                    break;
                case Key.Home:
                    _view.PanPixels(_view.PlotWidth * 0.8);
                    _followLive = false;
                    break;
                case Key.End:
                    ScrollToLive();
                    e.Handled = true;
                    return;
                case Key.Add:
                case Key.OemPlus:
                    // Plus zooms by 1.25 and minus by 0.8, its reciprocal, both anchored on the
                    // plot's right edge, so one press of each restores the scale.
                    _view.ZoomAt(_view.PlotWidth, 1.25);
                    break;
                case Key.Subtract:
                case Key.OemMinus:
                    _view.ZoomAt(_view.PlotWidth, 0.8);
                    break;
                // Unlisted keys return without setting Handled, so they keep routing to other
                // handlers.
                default:
                    return;
            }
            e.Handled = true;
            RenderAll();
        }

        /// <summary>
        /// The first branch that matches wins, so the order sets the priority. A divider drag or
        /// hover beats everything else; an armed volume range shows a cross over the plot; volume
        /// edges, exit buttons, trade cancel, movable lines and markers follow; the axes come after
        /// those. Only when none apply does the controller's own cursor show.
        /// </summary>
        void UpdateCursor(Point p)
        {
            Region region = RegionAt(p);
            Point flat = FlatOf(p, false);
            if (_mode == Mode.Divider || region == Region.Divider)
                Cursor = Cursors.SizeNS;
            else if (_vhArm != VhArm.None && region == Region.Plot)
                Cursor = Cursors.Cross;
            else if (_mode == Mode.VolumeRange || (_mode == Mode.None && region == Region.Plot && VhOnEdge(flat)))
                Cursor = Cursors.SizeWE;
            else if (_mode == Mode.None && _exitArm != ExitArm.None && region == Region.Plot)
                Cursor = Cursors.Cross;
            else if (_mode == Mode.None && region == Region.Plot && (ExitTargetButton.Contains(flat) || ExitStopButton.Contains(flat)))
                Cursor = Cursors.Hand;
            else if (_mode == Mode.None && _hoverTradeCancel != null && region == Region.Plot)
                Cursor = Cursors.Hand;
            else if (_mode == Mode.TradeLine || (region == Region.Plot && OverMovableLine(flat)))
                Cursor = Cursors.SizeNS;
            else if (_mode == Mode.Marker || (_mode == Mode.None && _hoverMarker != null && region == Region.Plot))
                Cursor = Cursors.SizeNS;
            else if (_mode == Mode.Pan)
                Cursor = Cursors.SizeWE;
            else if (region == Region.PriceAxis || _mode == Mode.PriceScale)
                Cursor = Cursors.SizeNS;
            else if (region == Region.TimeAxis || _mode == Mode.TimeScale)
                Cursor = Cursors.SizeWE;
            else
                switch (_controller.Cursor)
                {
                    case ChartCursor.Hand:
                        Cursor = Cursors.Hand;
                        break;
                    case ChartCursor.Move:
                        Cursor = Cursors.SizeAll;
                        break;
                    default:
                        Cursor = Cursors.Cross;
                        break;
                }
        }

        /// <summary>
        /// The controller's changes redraw only the price axis, drawings and overlay, not the
        /// candles.
        /// </summary>
        void OnControllerInvalidated()
        {
            RenderPriceAxis();
            RenderDrawings();
            RenderOverlay();
        }

        void OnStoreChanged(string symbol)
        {
            // Store changes for other symbols are ignored; symbols are compared without regard to
            // case.
            if (!string.Equals(symbol, _symbol, StringComparison.OrdinalIgnoreCase))
                return;
            RenderPriceAxis();
            RenderDrawings();
        }

        sealed class AiCallKey
        {
            public bool IsLong;
            public double Time;
            public double Price;
        }

        sealed class SubPane
        {
            public string Key;
            public string Title;
            public readonly List<IndicatorSeries> Series = new List<IndicatorSeries>();
            public double Low, High;
            public bool HasData;
        }

        sealed class TiWaveData
        {
            public List<TiWaveBand>[] Bands;
            public TiWaveSide Best;
            public List<TiWaveFlip> Flips = new List<TiWaveFlip>();
            public List<TiWaveTrade> Longs = new List<TiWaveTrade>();
            public List<TiWaveTrade> Shorts = new List<TiWaveTrade>();
        }

        sealed class CandlePaint
        {
            public Brush UpBody;
            public Brush UpLine;
            public Brush DownBody;
            public Brush DownLine;
            public Brush VolUp;
            public Brush VolDown;
        }

        sealed class ChangeLabelPlan
        {
            public Brush Fill;
            public FormattedText Percent;
            public FormattedText Span;
            public bool WithSpan;
            public double Size;
            public double Pad;
            public double Width;
            public double Height;
            public Rect Box;
        }

        enum Region
        {
            Plot,
            SubPane,
            Divider,
            PriceAxis,
            SubAxis,
            TimeAxis,
            Corner
        }

        /// <summary>
        /// The drag in progress: set by a press, read by move and release, and put back to None by
        /// OnMouseUp.
        /// </summary>
        enum Mode
        {
            None,
            Controller,
            Pan,
            PriceScale,
            TimeScale,
            Marker,
            Divider,
            VolumeRange,
            TradeLine
        }

        /// <summary>
        /// First waits for the click that starts a volume range, Second for the click or release
        /// that ends it.
        /// </summary>
        enum VhArm
        {
            None,
            First,
            Second
        }
    }
}
