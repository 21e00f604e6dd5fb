using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.TIProGUI.ToolbarV2;

namespace CyleNia.TIProGUI.FirstRunV2 {
    /// <summary>
    /// What a guide tick reads off the screen, kept behind an interface so the walk through the New
    /// menu can be driven by a fake one in a test.
    /// </summary>
    public interface IGuideScene {
        bool InView { get; }
        bool NewMenuIsOpen { get; }
        Rectangle Locate(GuideTarget target);
        Rectangle WorkArea { get; }
    }

    /// <summary>
    /// The toolbar guide's scene on the user's desktop.
    ///
    /// <para>
    /// While the menu is open this locates the Holly row, and otherwise the toolbar and its New
    /// button.
    /// </para>
    ///
    /// <para>
    /// A row that has no bounds yet is asked to be revealed until it has some.
    /// </para>
    /// </summary>
    public sealed class ToolbarGuideScene : IGuideScene {
        /// <summary>
        /// Read once per process, for comparing with the foreground window's owner.
        /// </summary>
        private static readonly uint OwnProcess = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;

        private readonly CyleNia.TIProGUI.ToolbarV2.ToolbarV2Host _bar;
        private readonly Form _form;
        private readonly string _menuName;
        private readonly ToolStripItem _row;

        /// <summary>
        /// Set the first time the Holly row has bounds while the menu is open; cleared when the menu shuts.
        /// </summary>
        private bool _revealed;

        /// <param name="bar">Owns the toolbar this guide points at.</param>
        /// <param name="form">The same window, for its position and for "in front".</param>
        /// <param name="menuName">The name of the menu the row is in.</param>
        /// <param name="row">The Holly item in that menu.</param>
        public ToolbarGuideScene(ToolbarV2Host bar, Form form, string menuName, ToolStripItem row) {
            _bar = bar;
            _form = form;
            _menuName = menuName;
            _row = row;
        }

        /// <summary>
        /// Null when there is no host, which every member below reads as nothing to point at.
        /// </summary>
        private ToolbarV2View View { get { return null == _bar ? null : _bar.View; } }

        public bool InView {
            get {
                try {
                    return null != View && null != _form && !_form.IsDisposed && _form.Visible &&
                        FormWindowState.Minimized != _form.WindowState && OwnProgramIsInFront();
                } catch (Exception ex) {
                    ex.ToString();
                    return false;
                }
            }
        }

        public bool NewMenuIsOpen {
            get {
                ToolbarV2View view = View;
                bool open = null != view && view.IsMenuOpen(_menuName);
                if (!open) {
                    // Reading this property clears the reveal, so the next opening of the menu
                    // asks for the row to be revealed again.
                    _revealed = false;
                }

                return open;
            }
        }

        public Rectangle Locate(GuideTarget target) {
            ToolbarV2View view = View;
            if (null == view) {
                return Rectangle.Empty;
            }

            switch (target) {
                case GuideTarget.Toolbar:
                    return view.BarBounds();
                case GuideTarget.NewButton:
                    return view.MenuBounds(_menuName);
                case GuideTarget.HollyItem: {
                        if (!view.IsMenuOpen(_menuName)) {
                            _revealed = false;
                            return Rectangle.Empty;
                        }

                        // Asks for a reveal only until the row first has bounds, so it is not
                        // scrolled on every tick.
                        Rectangle row = view.RowBounds(_menuName, _row, !_revealed);
                        if (!row.IsEmpty) {
                            _revealed = true;
                        }

                        return row;
                    }
                default:
                    return Rectangle.Empty;
            }
        }

        public Rectangle WorkArea {
            get {
                try {
                    // The screen the toolbar is on, or the form's screen while the toolbar has no bounds.
                    Rectangle bounds = View == null ? Rectangle.Empty : View.BarBounds();
                    // Screen.FromRectangle picks the screen holding most of the toolbar.
                    return !bounds.IsEmpty ? Screen.FromRectangle(bounds).WorkingArea : Screen.FromControl(_form).WorkingArea;
                } catch (Exception ex) {
                    ex.ToString();
                    // Falls back to the primary screen when neither screen can be found.
                    return Screen.PrimaryScreen.WorkingArea;
                }
            }
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint process);

        private static bool OwnProgramIsInFront() {
            // Zero while no window has focus, which counts as not in front.
            IntPtr foreground = GetForegroundWindow();
            if (IntPtr.Zero == foreground) {
                return false;
            }

            uint process;
            GetWindowThreadProcessId(foreground, out process);
            // Any window of this process counts, dialogs and other forms included, not only the
            // guided one.
            return process == OwnProcess;
        }
    }
}
