using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// Gives a form the carbon bar of a <see cref="ModernFrame"/> - title, help, minimize,
    /// maximize and close - and answers the form's non-client messages so the bar moves and
    /// resizes the form like a real caption.
    ///
    /// The bar is shown only while the form is a top-level window with a border and is not
    /// docked. <c>Attach</c> subclasses the form and returns a host that fills it;
    /// <c>WearOnHost</c> wraps the form's existing ElementHost instead.
    /// </summary>
    public sealed class ModernFrameChrome
    {
        // Non-client messages of a window's frame.
        internal const int WM_NCCALCSIZE = 0x83;
        /// <summary>
        /// Only the hit-test codes the frame maps to or compares against are declared; any other
        /// default result is passed through untouched.
        /// </summary>
        internal const int WM_NCHITTEST = 0x84;
        internal const int WM_NCMOUSEMOVE = 0xA0;
        internal const int WM_NCLBUTTONDOWN = 0xA1;
        internal const int WM_NCLBUTTONUP = 0xA2;
        internal const int WM_NCLBUTTONDBLCLK = 0xA3;
        internal const int WM_NCMOUSELEAVE = 0x2A2;
        internal const int WM_STYLECHANGED = 0x7D;

        // -1 makes a point fall through to whatever window is beneath it.
        internal const int HTTRANSPARENT = -1;
        internal const int HTCLIENT = 1;
        internal const int HTCAPTION = 2;
        internal const int HTSYSMENU = 3;
        internal const int HTMAXBUTTON = 9;
        internal const int HTTOP = 12;
        internal const int HTTOPLEFT = 13;
        internal const int HTTOPRIGHT = 14;

        /// <summary>
        /// The chrome never owns the form or the frame; the form's events keep this object alive as
        /// long as the form lives.
        /// </summary>
        private readonly Form _form;
        private readonly ModernFrame _frame;
        private bool _docked;
        private Subclass _subclass;
        private HostHitThrough _hostHook;

        private const int WM_SYSCOMMAND = 0x112;
        private const int ScMinimize = 0xF020;
        private const int ScClose = 0xF060;

        private const uint SwpNoSize = 0x0001;
        private const uint SwpNoMove = 0x0002;
        private const uint SwpNoZOrder = 0x0004;
        private const uint SwpNoActivate = 0x0010;
        private const uint SwpFrameChanged = 0x0020;

        private const uint TmeLeave = 0x02;
        private const uint TmeNonClient = 0x10;

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool TrackMouseEvent(ref TrackMouseEventInfo info);

        [DllImport("user32.dll")]
        private static extern bool IsZoomed(IntPtr hwnd);

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width,
            int height, uint flags);

        public ModernFrameChrome(Form form, ModernFrame frame)
        {
            _form = form ?? throw new ArgumentNullException(nameof(form));
            _frame = frame ?? throw new ArgumentNullException(nameof(frame));

            // Active, maximized and title state are pushed into the frame as they change, so the
            // frame never reads the form itself.
            _form.Activated += (s, e) => _frame.IsActive = true;
            _form.Deactivate += (s, e) => _frame.IsActive = false;
            _form.Resize += (s, e) => _frame.IsMaximized = _form.WindowState == FormWindowState.Maximized;
            _form.TextChanged += (s, e) => _frame.Title = _form.Text;

            // A new handle or a new parent can change whether the form is top-level, so the bar is
            // re-decided on both.
            _form.HandleCreated += (s, e) => Sync();
            _form.ParentChanged += (s, e) => Sync();

            _frame.Title = _form.Text;
            _frame.Help = WindowHelp.For(_form.GetType());
            // The help card is anchored to the bar, so any move of the form closes it rather than
            // leaving it behind.
            _form.LocationChanged += (s, e) => _frame.CloseHelp();
            // Minimize and close go through WM_SYSCOMMAND so the form sees the same command a real
            // caption button sends.
            _frame.MinimizeRequested += () => SystemCommand(ScMinimize);
            _frame.CloseRequested += () => SystemCommand(ScClose);
            // Sync runs once here because the form may already have a handle, and HandleCreated
            // would then never fire.
            Sync();
        }

        public ModernFrame Frame => _frame;

        /// <summary>
        /// True while the frame owns the chrome: the form is top-level, not disposed, and the
        /// frame shows its bar.
        /// </summary>
        public bool On => _form.TopLevel && _frame.ShowsBar && !_form.IsDisposed;

        /// <summary>True while the form is docked; the bar is hidden then. Setting this
        /// re-reads the form at once.</summary>
        public bool Docked
        {
            get => _docked;
            set
            {
                _docked = value;
                Sync();
            }
        }

        /// <summary>
        /// Re-read what the frame draws from the form.
        /// </summary>
        public void Sync()
        {
            // A disposed form can no longer be read, so the frame keeps its last state.
            if (_form.IsDisposed) return;
            var style = _form.FormBorderStyle;
            // The bar only for an undocked top-level form that has a border.
            _frame.ShowsBar = !_docked && _form.TopLevel && style != FormBorderStyle.None;
            // Without a control box Windows shows no caption buttons, so the frame hides both as
            // well.
            _frame.CanMinimize = _form.MinimizeBox && _form.ControlBox;
            _frame.CanMaximize = _form.MaximizeBox && _form.ControlBox;
            // Only the two sizable styles may be resized from the bar's top edges.
            _frame.CanResize = style == FormBorderStyle.Sizable || style == FormBorderStyle.SizableToolWindow;
        }

        /// <summary>
        /// Subclasses the form so its non-client messages are answered by the frame, and returns
        /// a host holding the frame that fills the form. Without a glyph, the frame shows the
        /// form's icon once the form loads.
        /// </summary>
        public static ModernFrameHost Attach(Form form, FrameworkElement view, Geometry glyph = null)
        {
            var frame = new ModernFrame {View = view, Glyph = glyph};
            var chrome = new ModernFrameChrome(form, frame);

            // The subclass is stored so it stays reachable for as long as the chrome does.
            chrome._subclass = new Subclass(chrome, form);

            form.FormClosed += (s, e) => frame.Detach();

            // Form.Icon is read at Load, after the designer has set it, not while Attach runs.
            if (glyph == null) form.Load += (s, e) => frame.Icon = IconSource(form.Icon);

            return new ModernFrameHost(chrome);
        }

        /// <summary>
        /// Wraps the form's own ElementHost in the frame - now if the host is already there,
        /// otherwise as soon as it is added to the form.
        /// </summary>
        public static void WearOnHost(Form form, Geometry glyph)
        {
            if (form == null) throw new ArgumentNullException(nameof(form));
            // A host that already holds a frame is skipped, so calling this twice never wraps a
            // frame in a second frame.
            var plain = PlainHost(form);
            if (plain != null)
            {
                Wrap(form, plain, glyph, subclassForm: true);
                return;
            }
            // The host may be created after the form; watch the form for it.
            ControlEventHandler added = null;
            // The handler removes itself on the first plain host it sees, so only one host is ever
            // wrapped.
            added = (s, e) =>
            {
                if (!(e.Control is ElementHost host) ||
                    host is ModernFrameHost || host.Child is ModernFrame) return;
                // The handler is removed before Wrap, because Wrap changes the host's child and
                // must not run again.
                form.ControlAdded -= added;
                Wrap(form, host, glyph, subclassForm: true);
            };
            form.ControlAdded += added;
        }

        /// <summary>The first ElementHost on the form that does not already hold a frame - or
        /// <c>null</c> where there is none.</summary>
        internal static ElementHost PlainHost(Control form)
        {
            foreach (Control child in form.Controls)
            {
                if (child is ElementHost host && !(host is ModernFrameHost) &&
                    !(host.Child is ModernFrame)) return host;
            }
            return null;
        }

        internal static ModernFrameChrome Wrap(Form form, ElementHost host, Geometry glyph, bool subclassForm)
        {
            var view = host.Child as FrameworkElement;
            // The view is detached first, since a WPF element cannot have two logical parents at
            // once.
            host.Child = null;

            var frame = new ModernFrame {View = view, Glyph = glyph};
            host.Child = frame;

            var chrome = new ModernFrameChrome(form, frame);

            if (subclassForm) chrome._subclass = new Subclass(chrome, form);

            // A host over the bar takes the mouse before the form's non-client area sees it.
            chrome._hostHook = new HostHitThrough(chrome, host);

            form.FormClosed += (s, e) => frame.Detach();
            return chrome;
        }

        /// <summary>
        /// True where a screen point falls on a part of the bar, so the host lets it through
        /// to the form.
        /// </summary>
        internal bool FallsThrough(IntPtr point) =>
            On && _frame.PartAtScreen(LowWord(point), HighWord(point)) != FramePart.Client;

        /// <summary>
        /// The form's icon at the small icon size as an image source for the frame, or
        /// <c>null</c> without an icon.
        /// </summary>
        public static ImageSource IconSource(Drawing.Icon icon)
        {
            if (icon == null) return null;

            using (var small = new Drawing.Icon(icon, SystemInformation.SmallIconSize))
                return Imaging.CreateBitmapSourceFromHIcon(
                    small.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }

        /// <summary>
        /// Makes Windows recalculate the form's frame.
        /// </summary>
        public void Refresh()
        {
            if (!_form.IsHandleCreated || !_form.TopLevel) return;
            SetWindowPos(_form.Handle, IntPtr.Zero, 0, 0, 0, 0,
                SwpNoMove | SwpNoSize | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
        }

        public delegate void WndProcCall(ref Message m);

        /// <summary>
        /// Answers the messages that describe the form's frame. Returns true when the message
        /// was handled here.
        /// </summary>
        public bool WndProc(ref Message m, WndProcCall callBase)
        {
            if (m.Msg == WM_STYLECHANGED)
            {
                Sync();
                return false;
            }
            if (!On) return false;

            switch (m.Msg)
            {
                // Let the default frame be calculated, then move the client area's top back
                // to where the window's top was, so no caption is left. Maximized, the top is
                // pushed down by the border that hangs off the screen.
                case WM_NCCALCSIZE:
                    if (m.WParam == IntPtr.Zero) return false;

                    // Under NCCALCSIZE_PARAMS the first RECT is the proposed window rectangle:
                    // offset 0 is its left, offset 4 its top.
                    var window = Marshal.ReadInt32(m.LParam, 0);
                    var requested = Marshal.ReadInt32(m.LParam, 4);
                    // The default handler replaces rectangle 0 with the client rectangle, so the
                    // window's edges must be read before this call.
                    callBase(ref m);
                    var client = Marshal.ReadInt32(m.LParam, 0);
                    // Only the top is rewritten; the left, right and bottom keep the default
                    // borders so resizing on those edges still works.
                    Marshal.WriteInt32(m.LParam, 4, TopOfClient(IsZoomed(m.HWnd), requested, window, client));
                    return true;

                // Only a point the default test calls client area is tested against the bar.
                case WM_NCHITTEST:
                    callBase(ref m);
                    // A result other than client means the default test found a border or a
                    // button, and that result is kept.
                    if ((int)m.Result != HTCLIENT) return true;
                    var part = _frame.PartAtScreen(LowWord(m.LParam), HighWord(m.LParam));
                    if (part != FramePart.Client) m.Result = (IntPtr)HitCode(part);
                    return true;

                // The maximize button's hover state follows the non-client mouse moves.
                case WM_NCMOUSEMOVE:
                    var over = (int)m.WParam == HTMAXBUTTON;
                    // The leave message is asked for only on entry to the button, and
                    // TrackMouseEvent is one-shot, so it is asked again on each fresh entry.
                    if (over && !_frame.MaxHot) TrackNonClientLeave(m.HWnd);
                    _frame.MaxHot = over;
                    // Returning false lets the default frame see the move too.
                    return false;

                case WM_NCMOUSELEAVE:
                    _frame.MaxHot = false;
                    return false;

                // The maximize button is the frame's to answer: a press on it is remembered,
                // and only a release after such a press toggles the window state.
                case WM_NCLBUTTONDOWN:
                // A double click is treated as one more press, so a quick double click toggles the
                // state only once for each release.
                case WM_NCLBUTTONDBLCLK:
                    if ((int)m.WParam != HTMAXBUTTON) return false;
                    _frame.MaxPressed = true;
                    m.Result = IntPtr.Zero;
                    return true;

                case WM_NCLBUTTONUP:
                    if ((int)m.WParam != HTMAXBUTTON)
                    {
                        // A release off the button cancels a press made on it, as a real button
                        // does.
                        _frame.MaxPressed = false;
                        return false;
                    }
                    if (_frame.MaxPressed)
                    {
                        _form.WindowState =
                            _form.WindowState == FormWindowState.Maximized
                                ? FormWindowState.Normal
                                : FormWindowState.Maximized;
                    }
                    _frame.MaxPressed = false;
                    m.Result = IntPtr.Zero;
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The top edge of the client area: the window's own top, or, maximized, that top
        /// moved down by as much as the default frame inset the left edge.
        /// </summary>
        public static int TopOfClient(bool maximized, int windowTop, int windowLeft, int clientLeft) =>
            maximized ? windowTop + Math.Max(0, clientLeft - windowLeft) : windowTop;

        public static int HitCode(FramePart part)
        {
            switch (part)
            {
                case FramePart.Caption: return HTCAPTION;
                case FramePart.SysMenu: return HTSYSMENU;
                case FramePart.MaxButton: return HTMAXBUTTON;
                case FramePart.Top: return HTTOP;
                case FramePart.TopLeft: return HTTOPLEFT;
                case FramePart.TopRight: return HTTOPRIGHT;
                // Any part the form cannot act on counts as client, so the frame's own controls
                // keep the mouse.
                default: return HTCLIENT;
            }
        }

        /// <summary>
        /// The point arrives as two signed 16-bit screen coordinates. They are cast through short
        /// so that points left of or above the primary monitor stay negative; for example, 0xFFF6
        /// gives -10.
        /// </summary>
        internal static int LowWord(IntPtr value) => unchecked((short)(long)value);

        internal static int HighWord(IntPtr value) => unchecked((short)((long)value >> 16));

        private static void TrackNonClientLeave(IntPtr hwnd)
        {
            var track = new TrackMouseEventInfo
            {
                Size = Marshal.SizeOf(typeof(TrackMouseEventInfo)),
                Flags = TmeLeave | TmeNonClient,
                Window = hwnd,
            };
            // TmeNonClient makes the leave arrive as WM_NCMOUSELEAVE, which is the message the
            // chrome clears the hover on.
            TrackMouseEvent(ref track);
        }

        private void SystemCommand(int command)
        {
            // Once the form is disposed its handle can no longer take a command.
            if (_form.IsDisposed) return;

            if (_form.IsHandleCreated)
                SendMessage(_form.Handle, WM_SYSCOMMAND, (IntPtr)command, IntPtr.Zero);
            else if (command == ScClose)
                _form.Close();
        }

        /// <summary>
        /// Makes the host's window, and the source of the frame inside it, answer points on
        /// the bar as transparent so they reach the form.
        /// </summary>
        private sealed class HostHitThrough : NativeWindow
        {
            private readonly ModernFrameChrome _chrome;

            // The source the frame is presented in, once it has loaded.
            private HwndSource _source;

            public HostHitThrough(ModernFrameChrome chrome, ElementHost host)
            {
                _chrome = chrome;
                // The host's handle can be recreated, so the hook follows each new handle and lets
                // go of the old one.
                host.HandleCreated += (s, e) => AssignHandle(host.Handle);
                host.HandleDestroyed += (s, e) => ReleaseHandle();
                if (host.IsHandleCreated) AssignHandle(host.Handle);
                // The frame's HwndSource exists only once it is loaded, and it can change when the
                // frame is reparented.
                chrome.Frame.Loaded += (s, e) => HookSource();
            }

            private void HookSource()
            {
                var source = PresentationSource.FromVisual(_chrome.Frame) as HwndSource;
                if (source == _source) return;

                _source?.RemoveHook(SourceHook);
                _source = source;
                _source?.AddHook(SourceHook);
            }

            private IntPtr SourceHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam,
                ref bool handled)
            {
                // Both the host window and the WPF source must answer transparent; if either one
                // claims the point, the form's own non-client test never sees it.
                if (msg == WM_NCHITTEST && _chrome.FallsThrough(lParam))
                {
                    handled = true;
                    return (IntPtr)HTTRANSPARENT;
                }
                return IntPtr.Zero;
            }

            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_NCHITTEST && _chrome.FallsThrough(m.LParam))
                {
                    m.Result = (IntPtr)HTTRANSPARENT;
                    return;
                }
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Subclasses the form's handle so its messages go through <see cref="WndProc"/> first.
        /// </summary>
        private sealed class Subclass : NativeWindow
        {
            private readonly ModernFrameChrome _chrome;

            public Subclass(ModernFrameChrome chrome, Form form)
            {
                _chrome = chrome;
                form.HandleCreated += (s, e) => Take(form);
                // The handle is let go of when destroyed; a recreated handle is taken again by
                // HandleCreated.
                form.HandleDestroyed += (s, e) => ReleaseHandle();
                if (form.IsHandleCreated) Take(form);
            }

            private void Take(Form form)
            {
                AssignHandle(form.Handle);
                // After a new handle the frame is re-read, and Refresh forces a WM_NCCALCSIZE, so
                // the new window at once loses its caption.
                _chrome.Sync();
                _chrome.Refresh();
            }

            protected override void WndProc(ref Message m)
            {
                // The chrome gets base.WndProc so it can run the default handler in the middle of
                // its own handling; when it returns true, the default must not run a second time.
                if (!_chrome.WndProc(ref m, base.WndProc)) base.WndProc(ref m);
            }
        }

        /// <summary>
        /// This layout matches TRACKMOUSEEVENT: the size, the flags, the window, then the hover
        /// time.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TrackMouseEventInfo
        {
            public int Size;
            public uint Flags;
            public IntPtr Window;
            public uint HoverTime;
        }
    }
}
