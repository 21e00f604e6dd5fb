/*
 * Wraps a PoppedContainer in a ToolStripDropDown that pops up below a control, with a drop shadow
 * and, when the system enables menu fade, a short fade-in. The content sits in one
 * ToolStripControlHost with all margins and padding zeroed. Disposing the popup disposes the
 * content, and disposing the content disposes the popup. Opening is cancelled once the content is
 * disposed. On opening, the content gets focus so its own key handling applies.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
    public class PopperContainer : ToolStripDropDown
    {
        PoppedContainer m_popedContainer;
        ToolStripControlHost m_host;

        const int frames = 5;
        const int totalduration = 100; // msec
        /// <summary>
        /// Five frames over 100 ms gives 20 ms per frame.
        /// </summary>
        const int frameduration = totalduration / frames;

        bool m_fade = true;

        #region InitializeComponent
        protected override void Dispose(bool disposing)
        {
            if (disposing) {
                if (components != null) {
                    components.Dispose();
                }
                // The field is cleared before the content is disposed because the content's
                // Disposed handler calls Dispose again; that re-entrant call then finds null and
                // skips the content.
                if (m_popedContainer != null) {
                    PoppedContainer pc = m_popedContainer;
                    m_popedContainer = null;
                    pc.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        IContainer components;
        private void InitializeComponent()
        {
            components = new Container();
        }
        #endregion

        public PopperContainer(PoppedContainer popedControl)
            : base()
        {
            InitializeComponent();
            DropShadowEnabled = true;
            if (popedControl == null) {
                throw new ArgumentNullException("content");
            }

            m_popedContainer = popedControl;

            m_fade = SystemInformation.IsMenuAnimationEnabled &&
                     SystemInformation.IsMenuFadeEnabled;

            m_host = new ToolStripControlHost(popedControl);
            m_host.AutoSize = false;
            Padding = Margin = m_host.Margin = m_host.Padding = Padding.Empty;
            popedControl.Location = Point.Empty;

            Items.Add(m_host);

            popedControl.Disposed += (sender, e) => {
                popedControl = null;
                Dispose(true);
            };
        }

        public void Show(Control control)
        {
            if (control == null) {
                throw new ArgumentNullException("control");
            }

            Show(control, control.ClientRectangle);
        }

        // Displays the Popup window at the given point of the form
        public void Show(Form f, Point p)
        {
            Show(f, new Rectangle(p, new Size(0, 0)));
        }

        private void Show(Control control, Rectangle area)
        {
            if (control == null) {
                throw new ArgumentNullException("control");
            }

            // If there's not enough room on the screen, move the pop-up
        	Point screenPoint = control.PointToScreen(new Point(area.Left, area.Top + area.Height));
        	// The popup's top-left starts at the area's bottom-left in screen coordinates. If the
        	// popup would pass the right edge of the working area, it is pulled left to end at
        	// that edge. If it would pass the bottom, it moves up by its own height plus the area
        	// height: a 100-pixel popup under an 18-pixel button rises 118 pixels and sits above
        	// the button.
        	Rectangle screenArea = Screen.FromControl(control).WorkingArea;
			if (screenPoint.X + Size.Width > screenArea.Left + screenArea.Width) {
				screenPoint.X = screenArea.Left + screenArea.Width - Size.Width;
			}
			if (screenPoint.Y + Size.Height > screenArea.Top + screenArea.Height) {
				screenPoint.Y = screenPoint.Y - (Size.Height + area.Height);
			}
			Point clientPoint = control.PointToClient(screenPoint);
            Show(control, clientPoint, ToolStripDropDownDirection.BelowRight);
        }

        protected override void SetVisibleCore(bool visible)
        {
            double opacity = Opacity;

            if (visible && m_fade) {
                Opacity = 0;
            }

            base.SetVisibleCore(visible);

            if (!visible || !m_fade) {
                return;
            }

            // Opacity steps from 1/5 up to 5/5 of its starting value, with 20 ms sleeps between
            // frames, so the calling thread is blocked for about 80 ms.
            for (var i = 1; i <= frames; i++) {
                if (i > 1) {
                    Thread.Sleep(frameduration);
                }
                Opacity = opacity * i / frames;
            }
            Opacity = opacity;
        }

        protected override void OnOpening(CancelEventArgs e)
        {
            if (m_popedContainer.IsDisposed || m_popedContainer.Disposing) {
                e.Cancel = true;
            } else {
                base.OnOpening(e);
            }
        }

        protected override void OnOpened(System.EventArgs e)
        {
            m_popedContainer.Focus();
            base.OnOpened(e);
        }
    }

}
