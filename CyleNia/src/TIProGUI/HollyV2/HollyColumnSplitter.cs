/*
 * Draws a thin vertical bar and turns mouse drags, Left/Right keys, Home, Ctrl+0 and double clicks
 * on it into events, and leaves the resizing itself to the subscribers. A left press starts a drag
 * and captures the mouse. Each later move reports the horizontal change since the last reported
 * position, and the release ends the drag and raises DragCompleted. The _dragging flag is shared
 * by the mouse handlers and by OnRender, which highlights the bar while it is hovered, focused or
 * being dragged.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// The vertical divider between the tables and the chart.
    ///
    /// It reports the movement and nothing else.
    /// </summary>
    public sealed class HollyColumnSplitter : Control
    {
        /// <summary>
        /// The width of the bar itself, so the panels can leave it room.
        /// </summary>
        public const double BarWidth = 5;

        /// <summary>Positive is to the right.</summary>
        public event Action<double> Dragged;
        /// <summary>
        /// Stepped carries -1 for Left and +1 for Right; ResetRequested is raised by a double
        /// click, Home or Ctrl+0.
        /// </summary>
        public event Action<int> Stepped;
        public event Action ResetRequested;
        public event Action DragCompleted;

        private bool _dragging;
        private double _lastX;

        public HollyColumnSplitter()
        {
            Width = BarWidth;
            Cursor = Cursors.SizeWE;
            Focusable = true;
            // The default focus rectangle is removed, and OnRender shows focus instead by drawing
            // the wider accent line.
            FocusVisualStyle = null;
            SnapsToDevicePixels = true;
            VerticalAlignment = VerticalAlignment.Stretch;
            ToolTip = "Drag to resize the chart. Double click puts it back.";
            AutomationProperties.SetName(this, "Chart width splitter");
            AutomationProperties.SetHelpText(this, "Drag, or use the left and right arrow keys. Double click or Home puts it back.");
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            Focus();
            // A double click resets and returns before a drag starts, so it neither captures the
            // mouse nor sets _dragging.
            if (e.ClickCount == 2) { ResetRequested?.Invoke(); e.Handled = true; return; }
            _dragging = true;
            // Positions are taken relative to the root, not to this control, so the reference
            // stays fixed while the bar itself moves under the pointer.
            _lastX = e.GetPosition(null).X;
            // Capture keeps move and release events coming here when the pointer slides off the
            // 5-wide bar during a drag.
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragging == false) { return; }
            double x = e.GetPosition(null).X;
            double delta = x - _lastX;
            // Moves under half a unit are dropped without updating _lastX, so small moves add up:
            // moves of 0.3 and then 0.3 report nothing first and then 0.6.
            if (Math.Abs(delta) < 0.5) { return; }
            _lastX = x;
            Dragged?.Invoke(delta);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_dragging == false) { return; }
            _dragging = false;
            ReleaseMouseCapture();
            DragCompleted?.Invoke();
            InvalidateVisual();
            e.Handled = true;
        }

        // Arrow keys step it, so the chart can be sized without the mouse.
        // Home or Ctrl+0 puts it back.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Left)                  { Stepped?.Invoke(-1); e.Handled = true; }
            else if (e.Key == Key.Right)            { Stepped?.Invoke(1); e.Handled = true; }
            else if (e.Key == Key.Home ||
                     (e.Key == Key.D0 && (Keyboard.Modifiers & ModifierKeys.Control) != 0))
                                                    { ResetRequested?.Invoke(); e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth;
            double h = ActualHeight;
            // A bar shorter than 20 draws nothing, not even its background.
            if (h < 20) { return; }

            bool active = IsMouseOver || IsKeyboardFocused || _dragging;
            Brush line = TryFindResource("LineBrush") as Brush ?? Brushes.Gray;
            Brush accent = TryFindResource("AccentBrush") as Brush ?? Brushes.Gray;
            Brush dim = (TryFindResource(active ? "AccentBrush" : "TextDimBrush")) as Brush ?? Brushes.Gray;
            Brush bg = TryFindResource("BgBrush") as Brush ?? Brushes.Black;

            dc.DrawRectangle(bg, null, new Rect(0, 0, w, h));
            double lw = active ? 2 : 1;
            // Centers the line across the width: at width 5, a 1-wide line starts at Round(2) = 2,
            // and a 2-wide line starts at Round(1.5) = 2 because Math.Round rounds halves to even.
            dc.DrawRectangle(active ? accent : line, null,
                new Rect(Math.Round((w - lw) / 2), 0, lw, h));
            // The grip marks, a vertical row of three.
            double cx = Math.Round(w / 2), cy = Math.Round(h / 2);
            for (int i = -1; i <= 1; i++)
            {
                dc.DrawEllipse(dim, null, new Point(cx, cy + i * 6), 1.0, 1.0);
            }
        }

        /// <summary>
        /// Hover and focus feed the active flag in OnRender, so each change requests a redraw.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e) { base.OnMouseEnter(e); InvalidateVisual(); }
        protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); InvalidateVisual(); }
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) { base.OnGotKeyboardFocus(e); InvalidateVisual(); }
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) { base.OnLostKeyboardFocus(e); InvalidateVisual(); }
    }
}
