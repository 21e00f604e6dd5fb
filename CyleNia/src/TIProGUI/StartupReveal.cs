using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.OptionsV2;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
#region Reveal

    /// <summary>
    /// Holds the screen dark while the start-up layout is restored, and lifts the cover once the
    /// first window has been shown: during start-up the trader sees a blank screen already the
    /// colour of the windows, and every window appears in its finished place and in the order it
    /// was left.
    ///
    /// The cover spans only the windows the layout will show, so a window the layout does not
    /// restore or that would not open stays covered until the timeout and is then revealed where
    /// it was.
    /// </summary>
    public sealed class StartupReveal
    {
        /// <summary>
        /// The cover behind the start-up layout: one per screen the windows will be restored on,
        /// from the time the layout starts to be read until after the first window has been shown.
        /// The windows are restored before the main window is shown, so the cover has to be up
        /// before they are.
        /// </summary>
        static StartupReveal _current;

        /// <summary>The most the cover may stay up. A short read has revealed long before this.</summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

        /// <summary>How far the cover reaches past a window, so its edges never meet the cover's own.</summary>
        public const int Margin = 8;

        /// <summary>
        /// The popup style has no caption or border, so the cover is exactly its area.
        /// </summary>
        const int WS_POPUP = unchecked((int)0x80000000);
        const int WS_EX_TOPMOST = 0x00000008;
        /// <summary>
        /// A tool window is left out of the taskbar and the Alt+Tab list.
        /// </summary>
        const int WS_EX_TOOLWINDOW = 0x00000080;
        const int WS_EX_NOACTIVATE = 0x08000000;

        /// <summary>Displays the window in its current size and position, without activating it.</summary>
        const int SW_SHOWNOACTIVATE = 4;

        const int WM_ERASEBKGND = 0x0014;
        const int WM_MOUSEACTIVATE = 0x0021;
        const int MA_NOACTIVATE = 3;

        const uint SWP_NOSIZE = 0x0001;
        const uint SWP_NOMOVE = 0x0002;
        const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        [return:MarshalAs(UnmanagedType.Bool)]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        [return:MarshalAs(UnmanagedType.Bool)]
        static extern bool UpdateWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return:MarshalAs(UnmanagedType.Bool)]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
            int x, int y, int cx, int cy, uint flags);
        static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);

        /// <summary>Whether a cover is up.</summary>
        public static bool Pending { get { return _current != null; } }

        /// <summary>Why the cover was lifted the last time: the timeout, a dialog, or a window shown under it.</summary>
        public static string LastReason { get; private set; }

        readonly List<IDisposable> _covers = new List<IDisposable>();
        /// <summary>
        /// Started when the cover goes up, so the log shows how long it stayed.
        /// </summary>
        readonly Stopwatch _shown = Stopwatch.StartNew();
        readonly System.Windows.Forms.Timer _timer;
        readonly SynchronizationContext _context;

        /// <summary>
        /// Puts a cover up at once, over the bounds of the windows the layout will show. The layout
        /// is restored after the main window is shown, so the cover has to be up before that, or
        /// there is a blank window on screen while the first one is painted.
        /// </summary>
        public static void Begin(string layoutFile)
        {
            try
            {
                var document = new XmlDocument();
                document.Load(layoutFile);
                var screens = Screen.AllScreens.Select(s => s.Bounds).ToList();
                // Any failure reading the layout leaves the screen uncovered and is only logged;
                // start-up goes on.
                Begin(CoverAreas(document.DocumentElement, screens), DefaultTimeout);
            }
            catch (Exception e)
            {
                SupportUploadLogger.LogError("StartupReveal — the start-up layout is not covered", e);
            }
        }

        /// <summary>Puts a cover up over the given windows, one per screen they are on.</summary>
        public static void Begin(IList<Rectangle> areas, TimeSpan timeout)
        {
            // Only one cover is up at a time; a second call while one is pending does nothing.
            if (_current != null)
                return;
            // No windows to cover means no cover and no timer, so Pending stays false.
            if (areas == null || areas.Count == 0)
                return;
            _current = new StartupReveal(areas, timeout);
            // Opening a dialog lifts the cover, so the dialog is never hidden behind it.
            Application.EnterThreadModal += OnEnterThreadModal;
            SupportUploadLogger.Log("StartupReveal — " + areas.Count + " cover(s) up while the start-up layout is restored");
        }

        StartupReveal(IEnumerable<Rectangle> areas, TimeSpan timeout)
        {
            // Kept so the deferred builds are posted back to this UI thread after the reveal.
            _context = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            var color = BackgroundColor();
            foreach (var area in areas)
            {
                try
                {
                    // A cover that fails leaves its screen bare, but the others still go up.
                    _covers.Add(CoverFactory(area, color));
                }
                catch (Exception e)
                {
                    SupportUploadLogger.LogError("StartupReveal — a cover could not be made", e);
                }
            }
            // Runs after every cover is shown, since each new top-most cover went above the
            // splash.
            KeepTopMostFormsAbove();

            // The timer is at least 1 ms, since a zero interval is not allowed.
            _timer = new System.Windows.Forms.Timer { Interval = Math.Max(1, (int)timeout.TotalMilliseconds) };
            _timer.Tick += (s, e) => Reveal("timeout");
            _timer.Start();
        }

        /// <summary>Makes the cover window for one area. A seam for the tests.</summary>
        public static Func<Rectangle, Color, IDisposable> CoverFactory =
            (area, color) => new CoverWindow(area, color);

        /// <summary>
        /// Lifts the cover and leaves the cursor free. Called by the restore, once the first saved
        /// window has been shown or once no saved window can be restored; after that nothing is
        /// covered, so a window that is opened later is never hidden behind the cover.
        /// </summary>
        public static void Reveal(string reason)
        {
            var current = _current;
            if (current == null)
                return;
            // Cleared first, so a second reason arriving (timer and dialog together) returns at
            // once and the covers are disposed only once.
            _current = null;
            LastReason = reason;
            Application.EnterThreadModal -= OnEnterThreadModal;

            try
            {
                current._timer.Stop();
                current._timer.Dispose();
            }
            catch
            {
            }
            foreach (var cover in current._covers)
            {
                try
                {
                    cover.Dispose();
                }
                catch
                {
                }
            }
            // Deferred panels are posted only after the covers are gone, so they are built on a
            // visible screen.
            SupportUploadLogger.Log("StartupReveal — revealed after " + current._shown.ElapsedMilliseconds + " ms (" + reason + ")");

            // The panels held back during the restore are built now, each on its own turn.
            foreach (var deferred in _deferred.ToList())
                current._context.Post(_ => deferred.Run(), null);
        }

        /// <summary>Reveals the windows when a dialog is opened over them.</summary>
        static void OnEnterThreadModal(object sender, EventArgs e)
        {
            Reveal("a dialog opened");
        }

        sealed class Deferred
        {
            public XmlNode Description;
            public Action Build;
            public string FormType;

            public void Run()
            {
                var stopwatch = Stopwatch.StartNew();
                try
                {
                    Build();
                }
                catch (Exception error)
                {
                    SupportUploadLogger.LogError("StartupReveal — " + FormType + " could not be built after the reveal", error);
                }
                finally
                {
                    // Removed even when the build throws, so a failed panel is not written into
                    // the layout again; the save hook is dropped with the last one.
                    _deferred.Remove(this);
                    if (_deferred.Count == 0)
                        Unhook();
                }
                SupportUploadLogger.Log("StartupReveal — " + FormType + " built after the reveal in " + stopwatch.ElapsedMilliseconds + " ms");
            }
        }

        static readonly List<Deferred> _deferred = new List<Deferred>();
        static bool _hooked;

        /// <summary>How many panels are waiting to be built after the reveal.</summary>
        public static int DeferredCount { get { return _deferred.Count; } }

        /// <summary>
        /// Keeps a panel that will not be laid down during the start-up restore and writes its
        /// options back into the layout as it was when it was loaded, so the next run and window
        /// remain where the trader left it. Answers whether it was kept: outside a start-up the
        /// build goes ahead, and the layout is written as before.
        /// </summary>
        public static bool DeferUntilRevealed(XmlNode description, Action build)
        {
            // Outside a pending cover the caller builds at once.
            if (!Pending || description == null || build == null)
                return false;
            // XmlNode.Clone() loses the link to its own document, and saving needs one.
            var document = new XmlDocument();
            var node = document.ImportNode(description, true);
            document.AppendChild(node);
            _deferred.Add(new Deferred {
                Description = node,
                Build = build,
                FormType = XmlHelper.Property(description, "FORM_TYPE", "")
            });
            // The save hook is added once, however many panels are held back.
            if (!_hooked)
            {
                LayoutManager.Instance().SpecialSaveLayout += WriteDeferred;
                _hooked = true;
            }
            return true;
        }

        static void Unhook()
        {
            if (!_hooked)
                return;
            LayoutManager.Instance().SpecialSaveLayout -= WriteDeferred;
            _hooked = false;
        }

        static void WriteDeferred(XmlNode parent)
        {
            var document = parent == null ? null : parent.OwnerDocument;
            if (document == null)
                return;
            // The held-back panels are saved with their options as loaded, so a save before they
            // are built keeps them in the layout.
            foreach (var deferred in _deferred.ToList())
                parent.AppendChild(document.ImportNode(deferred.Description, true));
        }

        /// <summary>
        /// The part of each screen that the start-up layout will put windows on, grown a little.
        /// Answered from the layout and the screens, so it is testable.
        /// </summary>
        public static List<Rectangle> CoverAreas(XmlNode layout, IList<Rectangle> screens)
        {
            var windows = new List<Rectangle>();
            if (layout != null)
            {
                foreach (XmlNode node in layout.ChildNodes)
                {
                    var window = node as XmlElement;
                    if (window == null || window.Name != "WINDOW")
                        continue;
                    // The main window is covered wherever its bounds are, whatever its other saved
                    // flags.
                    var bounds = window.GetAttribute("FORM_TYPE") == SplashPlacement.MainFormType
                        // The main window is the trader's, and the restore puts it back where it was.
                        ? Bounds(window["BASE"] ?? window)
                        // A window that would not be shown is not restored either, so it is no
                        // reason to cover its screen for the whole of the start-up.
                        : ShownBounds(window, screens);
                    if (bounds != null)
                        windows.Add(bounds.Value);
                }
            }
            var areas = new List<Rectangle>();
            if (screens == null)
                return areas;
            foreach (var screen in screens)
            {
                Rectangle area = Rectangle.Empty;
                foreach (var window in windows)
                {
                    var overlap = Rectangle.Intersect(screen, window);
                    // Only windows really on this screen count; their overlaps are joined into one
                    // rectangle per screen.
                    if (overlap.Width > 0 && overlap.Height > 0)
                        area = area.IsEmpty ? overlap : Rectangle.Union(area, overlap);
                }
                if (area.IsEmpty)
                    continue;
                // Grown by the margin and cut back to the screen, so the cover never spills onto
                // its neighbour.
                area.Inflate(Margin, Margin);
                areas.Add(Rectangle.Intersect(screen, area));
            }
            return areas;
        }

        /// <summary>The bounds a window will be shown on, or nothing when it will not be shown at all.</summary>
        static Rectangle? ShownBounds(XmlElement window, IList<Rectangle> screens)
        {
            var wrapper = window["BASE"];
            if (wrapper == null)
                return null;
            // Docked or hidden windows open in no place of their own, so they add nothing to the
            // cover.
            if (IsTrue(wrapper.GetAttribute("Docked")) || "False".Equals(wrapper.GetAttribute("Visible"), StringComparison.OrdinalIgnoreCase))
                return null;
            var state = wrapper.GetAttribute("WindowState");
            if ("Minimized".Equals(state, StringComparison.OrdinalIgnoreCase))
                return null;
            var bounds = Bounds(wrapper);
            if (bounds != null && "Maximized".Equals(state, StringComparison.OrdinalIgnoreCase) && screens != null)
            {
                // A maximised window fills the screen it overlaps most, so that whole screen is covered.
                var home = Rectangle.Empty;
                long found = 0;
                foreach (var screen in screens)
                {
                    var overlap = Rectangle.Intersect(screen, bounds.Value);
                    var area = overlap.IsEmpty ? 0L : (long)overlap.Width * overlap.Height;
                    if (area > found)
                    {
                        found = area;
                        home = screen;
                    }
                }
                // A maximised window overlapping no screen falls back to its own saved bounds.
                if (found > 0)
                    return home;
            }
            return bounds;
        }

        static bool IsTrue(string text)
        {
            return "True".Equals(text, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A window's pixel bounds, or nothing when the layout records none.</summary>
        static Rectangle? Bounds(XmlElement element)
        {
            var left = ReadInt(element, "Left");
            var top = ReadInt(element, "Top");
            var width = ReadInt(element, "Width");
            var height = ReadInt(element, "Height");
            // A window without all four numbers, or with no width or height, adds nothing.
            if (left == null || top == null || width == null || height == null || width.Value <= 0 || height.Value <= 0)
                return null;
            return new Rectangle(
                WindowSizing.Pixels(left.Value),
                WindowSizing.Pixels(top.Value),
                WindowSizing.Pixels(width.Value),
                WindowSizing.Pixels(height.Value));
        }

        static int? ReadInt(XmlElement element, string name)
        {
            int value;
            return int.TryParse(element.GetAttribute(name), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out value) ? value : (int?)null;
        }

        static Color BackgroundColor()
        {
            try
            {
                if (ModernThemeService.Current["BgBrush"] is System.Windows.Media.SolidColorBrush brush)
                    return Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B);
            }
            catch
            {
            }
            // The fallback when the theme has no solid background brush or cannot be read.
            return Color.FromArgb(5, 8, 11);
        }

        static void KeepTopMostFormsAbove()
        {
            // The covers are top-most, so a top-most window shown already (the splash) is put
            // back above them.
            try
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                {
                    // Only top-most forms already on screen with a handle can be raised again.
                    if (form == null || form.IsDisposed || !form.TopMost || !form.Visible || !form.IsHandleCreated)
                        continue;
                    // Re-inserting at the top-most slot puts the form above the covers without
                    // moving, sizing or activating it.
                    SetWindowPos(form.Handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOSIZE | SWP_NOMOVE);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// One cover: a plain top-most popup of the window colour, which is never activated and is
        /// left out of the window lists. It paints its background and refuses activation by the mouse.
        /// </summary>
        sealed class CoverWindow : NativeWindow, IDisposable
        {
            readonly Color _color;

            public CoverWindow(Rectangle area, Color color)
            {
                _color = color;
                CreateHandle(new CreateParams {
                    Caption = "",
                    X = area.X,
                    Y = area.Y,
                    Width = area.Width,
                    Height = area.Height,
                    Style = WS_POPUP,
                    ExStyle = WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE
                });
                // Shown without activation, so focus stays with whatever had it.
                ShowWindow(Handle, SW_SHOWNOACTIVATE);
                // Painted at once, so the cover is dark before the restore starts its work.
                UpdateWindow(Handle);
            }

            protected override void WndProc(ref Message m)
            {
                switch (m.Msg)
                {
                    case WM_ERASEBKGND:
                        using (var graphics = Graphics.FromHdc(m.WParam))
                        using (var brush = new SolidBrush(_color))
                            graphics.FillRectangle(brush, graphics.VisibleClipBounds);
                        // Returning nonzero marks the background as erased, so nothing paints over
                        // the fill.
                        m.Result = new IntPtr(1);
                        break;
                    case WM_MOUSEACTIVATE:
                        // It is never activated, so nothing is given up to it.
                        m.Result = new IntPtr(MA_NOACTIVATE);
                        break;
                    default:
                        base.WndProc(ref m);
                        break;
                }
            }

            public void Dispose()
            {
                // Safe to call twice: a destroyed handle is zero and is skipped.
                if (Handle != IntPtr.Zero)
                    DestroyHandle();
            }
        }
    }
#endregion
}
