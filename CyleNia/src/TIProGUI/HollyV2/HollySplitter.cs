/*
 * Draws a thin full-width bar and turns vertical drags, Up/Down keys and reset gestures (double
 * click, Home, Ctrl+0) into events, and leaves any limit on the resulting height to the
 * subscriber. A left press starts a drag with mouse capture, and each move reports the vertical
 * change since the last reported position. The release clears _dragging, raises DragCompleted and
 * redraws. OnRender reads that same flag, together with hover and keyboard focus, to pick the
 * highlighted look.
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
    /// The divider between the Pulse strip and the tables.
    ///
    /// It reports the movement and nothing else -- how high the top half is
    /// allowed to be is for the panel.
    /// </summary>
    public sealed class HollySplitter : Control
    {
        /// <summary>The height of the bar itself, so the panels can leave it room.</summary>
        public const double BarHeight = 5;

        public event Action<double> Dragged;
        /// <summary>
        /// Stepped carries -1 for Up and +1 for Down, so positive means downward, as it does for
        /// Dragged, where a larger Y is lower on screen.
        /// </summary>
        public event Action<int> Stepped;
        public event Action ResetRequested;
        public event Action DragCompleted;

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(HollySplitter),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// What the divider separates, for the accessible name.
        /// </summary>
        public string Label { get { return (string)GetValue(LabelProperty); } set { SetValue(LabelProperty, value); AutomationProperties.SetName(this, value + " splitter"); } }

        private bool _dragging;
        private double _lastY;

        public HollySplitter()
        {
            Height = BarHeight;
            Cursor = Cursors.SizeNS;
            Focusable = true;
            // No dashed focus rectangle is drawn; OnRender draws the accent line while the
            // splitter has keyboard focus.
            FocusVisualStyle = null;
            SnapsToDevicePixels = true;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            ToolTip = "Drag to resize. Double click puts it back.";
            AutomationProperties.SetName(this, "Splitter");
            AutomationProperties.SetHelpText(this, "Drag, or use the up and down arrow keys. Double click or Home puts it back.");
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            Focus();
            // A double click resets and returns before a drag is set up, so no capture is taken
            // and _dragging stays false.
            if (e.ClickCount == 2) { ResetRequested?.Invoke(); e.Handled = true; return; }
            _dragging = true;
            // Root-relative coordinates keep the reference point still while the panel moves the
            // bar along with the pointer.
            _lastY = e.GetPosition(null).Y;
            // With capture, moves and the release still arrive when the pointer leaves the 5-high
            // bar mid-drag.
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (_dragging == false) { return; }
            double y = e.GetPosition(null).Y;
            double delta = y - _lastY;
            // Moves under half a unit are ignored and _lastY is left unchanged, so they
            // accumulate: moves of 0.2, 0.2 and 0.2 report only the last, as 0.6.
            if (Math.Abs(delta) < 0.5) { return; }
            _lastY = y;
            Dragged?.Invoke(delta);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (_dragging == false) { return; }
            _dragging = false;
            ReleaseMouseCapture();
            // DragCompleted fires once per drag, after every Dragged event of that drag, so a
            // subscriber can save the final size here.
            DragCompleted?.Invoke();
            InvalidateVisual();
            e.Handled = true;
        }

        // Arrow keys move it one step at a time, so the split can be set without
        // the mouse -- which is also all a screen reader or a switch control has.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Up)   { Stepped?.Invoke(-1); e.Handled = true; }
            else if (e.Key == Key.Down) { Stepped?.Invoke(1); e.Handled = true; }
            else if (e.Key == Key.Home ||
                     (e.Key == Key.D0 && (Keyboard.Modifiers & ModifierKeys.Control) != 0))
                { ResetRequested?.Invoke(); e.Handled = true; }
            base.OnKeyDown(e);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth;
            double h = ActualHeight;
            // A bar narrower than 20 draws nothing.
            if (w < 20) { return; }

            bool active = IsMouseOver || IsKeyboardFocused || _dragging;
            Brush line = TryFindResource("LineBrush") as Brush ?? Brushes.Gray;
            Brush accent = TryFindResource("AccentBrush") as Brush ?? Brushes.Gray;
            Brush dim = (TryFindResource(active ? "AccentBrush" : "TextDimBrush")) as Brush ?? Brushes.Gray;
            Brush bg = TryFindResource("BgBrush") as Brush ?? Brushes.Black;

            dc.DrawRectangle(bg, null, new Rect(0, 0, w, h));
            double lh = active ? 2 : 1;
            dc.DrawRectangle(active ? accent : line, null,
                new Rect(0, Math.Round((h - lh) / 2), w, lh));
            // The grip marks, a horizontal row of three.
            double cy = Math.Round(h / 2), cx = Math.Round(w / 2);
            for (int i = -1; i <= 1; i++)
            {
                // Three dots of radius 1 sit 6 apart, at cx - 6, cx and cx + 6.
                dc.DrawEllipse(dim, null, new Point(cx + i * 6, cy), 1.0, 1.0);
            }
        }

        /// <summary>
        /// These states feed the active flag in OnRender, so each change has to ask for a redraw.
        /// </summary>
        protected override void OnMouseEnter(MouseEventArgs e) { base.OnMouseEnter(e); InvalidateVisual(); }
        protected override void OnMouseLeave(MouseEventArgs e) { base.OnMouseLeave(e); InvalidateVisual(); }
        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) { base.OnGotKeyboardFocus(e); InvalidateVisual(); }
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e) { base.OnLostKeyboardFocus(e); InvalidateVisual(); }
    }
}
