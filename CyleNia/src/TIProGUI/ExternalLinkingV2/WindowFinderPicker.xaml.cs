using System;
using System.Drawing;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using Border = System.Windows.Controls.Border;
using Control = System.Windows.Controls.UserControl;

namespace CyleNia.TIProGUI.ExternalLinkingV2
{
    /// <summary>
    /// The small drag disk on the content page that marks the window a link points at.
    /// Pressing it captures the mouse and starts a pick; moving reports the window
    /// under the cursor, and the moment the button comes up the window under the
    /// cursor is the one that gets linked.
    /// </summary>
    public partial class WindowFinderPicker : Control, IDisposable
    {
        /// <summary>
        /// One tool per picker; Dispose passes straight through to it, so the tool is disposed with
        /// this control.
        /// </summary>
        private readonly WindowFinderTool _tool = new WindowFinderTool();

        public WindowFinderPicker()
        {
            InitializeComponent();
            AutomationProperties.SetName(this, "Window finder");
            AutomationProperties.SetHelpText(
                this, "Drag this onto the window you want to link");

            _tool.Picking += (window, at) => Picking?.Invoke(window, at);
            // The disk goes back to its resting look before listeners hear of the pick, so a
            // handler that reads the control sees it idle.
            _tool.Picked  += (window, at) => { ShowHeld(false); Picked?.Invoke(window, at); };
            _tool.Canceled += () => { ShowHeld(false); Canceled?.Invoke(); };
        }

        /// <summary>
        /// Raised while the button is held, with the window under the cursor.
        /// </summary>
        public event Action<IntPtr, Point> Picking;

        //  Raised when the button comes up, with the window that was picked.
        public event Action<IntPtr, Point> Picked;

        public event Action Canceled;

        public WindowFinderTool Tool => _tool;

        public bool IsPicking => _tool.IsPicking;

        public void CancelPick()
        {
            // Only an active pick is canceled; otherwise a stray call would release a capture this
            // control did not take for picking.
            if (!_tool.IsPicking) return;
            _tool.CancelPick();
            if (IsMouseCaptured) ReleaseMouseCapture();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // A second press while a pick runs is ignored, so BeginPick is never called twice for
            // one pick.
            if (_tool.IsPicking) return;

            // Capture comes first so that move and button-up events keep arriving here while the
            // cursor is over other windows.
            CaptureMouse();
            ShowHeld(true);
            _tool.BeginPick();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_tool.IsPicking) _tool.MovePick(ScreenPosition());
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (!_tool.IsPicking) return;

            // The pick ends before the capture is released, because releasing raises
            // OnLostMouseCapture, which would cancel a pick still marked active.
            _tool.EndPick(ScreenPosition());
            if (IsMouseCaptured) ReleaseMouseCapture();
            e.Handled = true;
        }

        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Losing capture any other way ends the pick as a cancel, so no window is linked
            // unless the button came up over this control's capture.
            if (_tool.IsPicking) _tool.CancelPick();
        }

        //  The mouse position in screen coordinates, as other windows see it.
        private static Point ScreenPosition()
        {
            // WPF positions are relative to this control, so the Windows Forms screen position is
            // read instead; it matches what other windows use.
            System.Drawing.Point p = System.Windows.Forms.Control.MousePosition;
            return new Point(p.X, p.Y);
        }

        private void ShowHeld(bool held)
        {
            glyph.Opacity = held ? 0.35 : 1.0;
            Cursor = held ? Cursors.Cross : Cursors.Hand;
            if (held)
                well.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            else
                well.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
        }

        public void Dispose() => _tool.Dispose();
    }
}
