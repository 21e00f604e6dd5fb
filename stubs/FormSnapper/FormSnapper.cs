// Stand-in for Informacija.FormSnapper (an outside component, not served here): while enabled it
// snaps the edges of the form it sits on to the screen's working area and to the edges of other
// forms that carry a snapper of the same family.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Informacija
{
    public class FormSnapper : Component
    {
        private static readonly List<FormSnapper> Snappers = new List<FormSnapper>();

        private ContainerControl _containerControl;
        private Form _form;
        private bool _moving;

        public FormSnapper()
        {
            lock (Snappers) Snappers.Add(this);
        }

        public FormSnapper(IContainer container) : this()
        {
            if (container != null) container.Add(this);
        }

        /// <summary>Whether the form's edges are snapped as it moves.</summary>
        public bool Enabled { get; set; }

        /// <summary>Forms snap only to other forms whose snapper has the same family name.</summary>
        public string FamilyName { get; set; } = "";

        /// <summary>How close, in pixels, an edge must come before it snaps.</summary>
        public int SnapDistance { get; set; } = 20;

        /// <summary>
        /// The width and height of the invisible frame Windows 10 draws around a form; edges are
        /// matched on the visible frame, that much inside the form's bounds.
        /// </summary>
        public int Win10HeightAdjustment { get; set; }
        public int Win10WidthAdjustment { get; set; }

        /// <summary>The form whose edges are snapped.</summary>
        public ContainerControl ContainerControl
        {
            get { return _containerControl; }
            set
            {
                if (_form != null) _form.Move -= OnMove;
                _containerControl = value;
                _form = value as Form;
                if (_form != null) _form.Move += OnMove;
            }
        }

        private void OnMove(object sender, EventArgs e)
        {
            if (!Enabled || _moving || _form == null || _form.WindowState != FormWindowState.Normal) return;
            Rectangle visible = VisibleBounds(_form.Bounds);
            int dx = 0, dy = 0;
            int bestX = SnapDistance + 1, bestY = SnapDistance + 1;
            foreach (Rectangle target in Targets())
            {
                bool overlapsVertically = visible.Bottom >= target.Top && visible.Top <= target.Bottom;
                bool overlapsHorizontally = visible.Right >= target.Left && visible.Left <= target.Right;
                if (overlapsVertically)
                {
                    Closer(target.Left - visible.Left, ref dx, ref bestX);
                    Closer(target.Right - visible.Right, ref dx, ref bestX);
                    Closer(target.Left - visible.Right, ref dx, ref bestX);
                    Closer(target.Right - visible.Left, ref dx, ref bestX);
                }
                if (overlapsHorizontally)
                {
                    Closer(target.Top - visible.Top, ref dy, ref bestY);
                    Closer(target.Bottom - visible.Bottom, ref dy, ref bestY);
                    Closer(target.Top - visible.Bottom, ref dy, ref bestY);
                    Closer(target.Bottom - visible.Top, ref dy, ref bestY);
                }
            }
            if (dx == 0 && dy == 0) return;
            _moving = true;
            try
            {
                _form.Location = new Point(_form.Left + dx, _form.Top + dy);
            }
            finally
            {
                _moving = false;
            }
        }

        /// <summary>Keeps the shift with the smallest size within the snap distance.</summary>
        private void Closer(int shift, ref int chosen, ref int best)
        {
            int size = Math.Abs(shift);
            if (size <= SnapDistance && size < best)
            {
                best = size;
                chosen = shift;
            }
        }

        private Rectangle VisibleBounds(Rectangle bounds)
        {
            return new Rectangle(bounds.Left + Win10WidthAdjustment / 2, bounds.Top,
                Math.Max(0, bounds.Width - Win10WidthAdjustment), Math.Max(0, bounds.Height - Win10HeightAdjustment));
        }

        /// <summary>The screen working areas and the visible frames of the family's other forms.</summary>
        private IEnumerable<Rectangle> Targets()
        {
            foreach (Screen screen in Screen.AllScreens) yield return screen.WorkingArea;
            List<FormSnapper> others;
            lock (Snappers) others = new List<FormSnapper>(Snappers);
            foreach (FormSnapper other in others)
            {
                if (other == this || other._form == null || other._form.IsDisposed || !other._form.Visible) continue;
                if (other._form.WindowState != FormWindowState.Normal) continue;
                if (!string.Equals(other.FamilyName ?? "", FamilyName ?? "", StringComparison.Ordinal)) continue;
                yield return other.VisibleBounds(other._form.Bounds);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ContainerControl = null;
                lock (Snappers) Snappers.Remove(this);
            }
            base.Dispose(disposing);
        }
    }
}
