/*
 * Hooks the native window of a document pane's tab strip through comctl32 window subclassing and
 * repaints every tab whose content has a theme look or a surf mark, on top of what the docking
 * library drew. The constructor and the strip's HandleCreated and HandleDestroyed events keep the
 * subclass on the strip's current handle, and Detach removes both the events and the subclass.
 * Callback either lets the library paint and then overdraws on the window or on the DC of a
 * WM_PRINTCLIENT, or, when buffering is on, runs its own BeginPaint into an off-screen buffer
 * whose WM_PRINTCLIENT is overdrawn on its way through. The library's non-public tab members are
 * read by reflection, looked up once. Overdraw reports the themed tab colours to the pane, which
 * is asked to invalidate its band only when they change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI.DockV2
{
    /// <remarks>
    /// Subclasses the pane's tab strip window and paints themed tabs over what
    /// the docking library drew.
    /// </remarks>
    internal sealed class DockTabSkin
    {
        /// <summary>
        /// Installs a subclass procedure keyed by the procedure and the id; RemoveWindowSubclass
        /// must be passed the same delegate instance and id to find it again.
        /// </summary>
        [DllImport("comctl32.dll", EntryPoint = "SetWindowSubclass")]
        private static extern bool SetWindowSubclass(IntPtr hwnd,
            SubclassProc proc, UIntPtr id, UIntPtr data);

        [DllImport("comctl32.dll", EntryPoint = "RemoveWindowSubclass")]
        private static extern bool RemoveWindowSubclass(IntPtr hwnd,
            SubclassProc proc, UIntPtr id);

        /// <summary>
        /// Passes a message on to the next procedure in the subclass chain and finally to the
        /// window's own procedure, so the library still does its normal painting.
        /// </summary>
        [DllImport("comctl32.dll", EntryPoint = "DefSubclassProc")]
        private static extern IntPtr DefSubclassProc(IntPtr hwnd, uint message,
            IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Every BeginPaint that returns a DC must be paired with EndPaint, which PaintBuffered
        /// does in a finally block.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "BeginPaint")]
        private static extern IntPtr BeginPaint(IntPtr hwnd, out PaintStruct paint);

        [DllImport("user32.dll", EntryPoint = "EndPaint")]
        private static extern bool EndPaint(IntPtr hwnd, ref PaintStruct paint);

        /// <summary>
        /// Synchronous, so the WM_PRINTCLIENT it sends re-enters Callback and is fully handled
        /// before the call returns.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern IntPtr SendMessage(IntPtr hwnd, uint message,
            IntPtr wParam, IntPtr lParam);

        private const uint WmPaint = 0x000F;

        private const uint WmPrintClient = 0x0318;

        /// <summary>
        /// Asks the window to print only its client area.
        /// </summary>
        private const uint PrfClient = 4;

        [StructLayout(LayoutKind.Sequential)]
        private struct Rect
        {
            public int Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Mirrors the native PAINTSTRUCT layout; the 32 reserved bytes keep the managed size equal
        /// to the native one.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PaintStruct
        {
            public IntPtr Hdc;
            public int Erase;
            public Rect Paint;
            public int Restore;
            public int IncUpdate;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
            public byte[] Reserved;
        }

        /// <summary>
        /// Matches the native subclass procedure signature so Windows can call the delegate
        /// directly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate IntPtr SubclassProc(IntPtr hwnd, uint message,
            IntPtr wParam, IntPtr lParam, UIntPtr id, UIntPtr data);

        // Anything, just so our subclass and anyone else's stack cleanly.
        // Four bytes spelling TABS.
        private static readonly UIntPtr SubclassId = new UIntPtr(0x54414253u);

        /// <summary>
        /// Non-public list of tabs on the library's base strip class; if the lookup fails this is
        /// null and Reflect reports failure.
        /// </summary>
        private static readonly PropertyInfo TabsProperty =
            typeof(DockPaneStripBase).GetProperty("Tabs",
            BindingFlags.NonPublic | BindingFlags.Instance);

        private readonly ModernDockPane _pane;

        private readonly DockPaneStripBase _strip;

        // Held so the delegate cannot be collected while Windows still uses it.
        private readonly SubclassProc _proc;

        // Zero when not subclassed.
        private IntPtr _handle;

        // Null until the first reflection attempt, null also means it failed.
        private PropertyInfo _tabsRectangle;
        private PropertyInfo _tabContent;
        private PropertyInfo _tabRectangle;

        /// <summary>
        /// Set on the first Reflect call so lookups are not repeated, even when they failed.
        /// </summary>
        private bool _reflectionTried;

        // Set by Overdraw for PaintTab.
        private bool _closeButtonVisible;

        // Coloured tabs of the current content, paint-thread only.
        private List<KeyValuePair<Rectangle, Color>> _bands = new List<KeyValuePair<Rectangle, Color>>();

        // What the bands were read for.
        private IDockContent _bandContent;

        /// <summary>
        /// Subscribes before checking IsHandleCreated; a handle that already exists never raises
        /// HandleCreated again, so it is subclassed here at once.
        /// </summary>
        public DockTabSkin(ModernDockPane pane)
        {
            _pane = pane;
            _strip = pane.TabStripControl;
            // One delegate instance for the lifetime of the skin, so Take and Release pass the
            // same procedure to the native calls.
            _proc = Callback;
            _strip.HandleCreated += OnHandleCreated;
            _strip.HandleDestroyed += OnHandleDestroyed;
            if (_strip.IsHandleCreated)
            {
                Take();
            }
        }

        /// <summary>
        /// After Detach the skin no longer follows handle recreation and the current handle is
        /// unhooked.
        /// </summary>
        public void Detach()
        {
            _strip.HandleCreated -= OnHandleCreated;
            _strip.HandleDestroyed -= OnHandleDestroyed;
            Release();
        }

        private void OnHandleCreated(object sender, EventArgs e)
        {
            Take();
        }

        private void OnHandleDestroyed(object sender, EventArgs e)
        {
            Release();
        }

        /// <summary>
        /// Does nothing when this handle is already hooked; when the strip has a new handle the old
        /// subclass is removed first, so at most one handle is hooked at a time.
        /// </summary>
        private void Take()
        {
            if (_handle == _strip.Handle)
            {
                return;
            }
            Release();
            _handle = _strip.Handle;
            SetWindowSubclass(_handle, _proc, SubclassId, UIntPtr.Zero);
        }

        /// <summary>
        /// A no-op when nothing is hooked, so HandleDestroyed followed by Detach releases only
        /// once.
        /// </summary>
        private void Release()
        {
            if (_handle == IntPtr.Zero)
            {
                return;
            }
            RemoveWindowSubclass(_handle, _proc, SubclassId);
            _handle = IntPtr.Zero;
        }

        /// <summary>
        /// Horizontal offset of the active form from the strip, kept only when it is 1 to 4 pixels.
        /// Example: owner.Left 13, strip Left 10 gives 3; a delta of 0, negative or 5 gives 0.
        /// </summary>
        private int ContentLeft()
        {
            Form owner = _pane.ActiveContent as Form;
            if (owner == null || owner.IsDisposed)
            {
                return 0;
            }
            int delta = owner.Left - _strip.Left;
            if (delta <= 0 || delta > 4)
            {
                return 0;
            }
            return delta;
        }

        /// <summary>
        /// True only when theming is on, the pane is a live document pane in a panel, and at least
        /// one content has a look or a surf mark; otherwise Callback lets the library paint
        /// unbuffered.
        /// </summary>
        private bool HasSomethingToOverdraw()
        {
            if (!DockTabTheme.Enabled)
            {
                return false;
            }
            if (_pane.IsDisposed || _pane.DockPanel == null || _pane.DockState != DockState.Document)
            {
                return false;
            }
            foreach (IDockContent content in _pane.Contents)
            {
                if (DockTabTheme.LookOf(content) != null || DockTabSurfMark.IsSurfed(content))
                {
                    return true;
                }
            }
            return false;
        }

        /// <remarks>
        /// The strip prints itself into an off-screen buffer; the overdraw is
        /// applied when that WM_PRINTCLIENT passes through Callback.
        /// </remarks>
        private bool PaintBuffered(IntPtr hwnd)
        {
            // A zero DC returns false, and Callback then falls back to the library's own painting.
            PaintStruct paint;
            IntPtr hdc = BeginPaint(hwnd, out paint);
            if (hdc == IntPtr.Zero)
            {
                return false;
            }
            try
            {
                Rectangle bounds = _strip.ClientRectangle;
                // An empty client area still counts as handled; the finally block ends the paint
                // so the update region is validated.
                if (bounds.Width <= 0 || bounds.Height <= 0)
                {
                    return true;
                }
                using (BufferedGraphics buffer = BufferedGraphicsManager.Current.Allocate(hdc, bounds))
                {
                    // GetHdc locks the buffer's Graphics, so the DC must be released before
                    // Render, hence the finally ahead of it.
                    IntPtr memory = buffer.Graphics.GetHdc();
                    try
                    {
                        // The strip prints into the memory DC; Callback sees this WM_PRINTCLIENT
                        // with a non-zero wParam, lets the library draw, then runs Overdraw on the
                        // same DC, so the buffer holds both layers.
                        SendMessage(hwnd, WmPrintClient, memory, (IntPtr)PrfClient);
                    }
                    finally
                    {
                        buffer.Graphics.ReleaseHdc(memory);
                    }
                    // The combined image reaches the screen in a single copy.
                    buffer.Render(hdc);
                }
                return true;
            }
            finally
            {
                EndPaint(hwnd, ref paint);
            }
        }

        /// <remarks>
        /// DefSubclassProc runs before the overdraw, so our pixels land
        /// over the library's own painting.
        /// </remarks>
        private IntPtr Callback(IntPtr hwnd, uint message, IntPtr wParam,
            IntPtr lParam, UIntPtr id, UIntPtr data)
        {
            // The buffered path is taken only for a plain WM_PAINT with no DC in wParam; any
            // exception leaves handled false and the message goes the unbuffered way.
            if (message == WmPaint && wParam == IntPtr.Zero && DockTabTheme.BufferedStrip)
            {
                bool handled = false;
                try
                {
                    handled = HasSomethingToOverdraw() && PaintBuffered(hwnd);
                }
                catch (Exception)
                {
                }
                if (handled)
                {
                    // The library's drawing already ran through WM_PRINTCLIENT and BeginPaint
                    // validated the region, so the message is not passed on.
                    return IntPtr.Zero;
                }
            }
            IntPtr result = DefSubclassProc(hwnd, message, wParam, lParam);
            try
            {
                if (message == WmPaint)
                {
                    // Draws on the window's client area after the library has finished its own
                    // paint.
                    using (Graphics g = Graphics.FromHwnd(hwnd))
                    {
                        Overdraw(g);
                    }
                }
                else if (message == WmPrintClient && wParam != IntPtr.Zero)
                {
                    // wParam carries the target DC, which is the buffer's DC when the message came
                    // from PaintBuffered.
                    using (Graphics g = Graphics.FromHdc(wParam))
                    {
                        Overdraw(g);
                    }
                }
            }
            catch (Exception)
            {
                // Never let us take the strip down with us.
            }
            return result;
        }

        /// <summary>
        /// Returns the cached result after the first call; true only when all four members were
        /// found. TabsRectangle is looked up on the strip's runtime type, the Tab type on the base
        /// class.
        /// </summary>
        private bool Reflect()
        {
            if (_reflectionTried)
            {
                return _tabsRectangle != null && _tabContent != null && _tabRectangle != null && TabsProperty != null;
            }
            _reflectionTried = true;
            _tabsRectangle = _strip.GetType().GetProperty("TabsRectangle",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            Type tabType = typeof(DockPaneStripBase).GetNestedType("Tab",
                BindingFlags.NonPublic | BindingFlags.Public);
            if (tabType != null)
            {
                _tabContent = tabType.GetProperty("Content",
                    BindingFlags.Public | BindingFlags.Instance);
                _tabRectangle = tabType.GetProperty("Rectangle",
                    BindingFlags.Public | BindingFlags.Instance);
            }
            return _tabsRectangle != null && _tabContent != null && _tabRectangle != null && TabsProperty != null;
        }

        internal Rectangle? TabRectangleOf(IDockContent content)
        {
            try
            {
                if (!Reflect())
                {
                    return null;
                }
                // Enumerated untyped because the tab element type is not public.
                foreach (object item in (System.Collections.IEnumerable)TabsProperty.GetValue(_strip, null))
                {
                    // Reference comparison; the first matching tab's rectangle is returned, and
                    // null when none matches or reflection throws.
                    if (_tabContent.GetValue(item, null) == content)
                    {
                        return (Rectangle?)_tabRectangle.GetValue(item, null);
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <remarks>
        /// Invalidates the band only when something changed.
        /// </remarks>
        private void NoteBand(bool focused)
        {
            // With no active content the bands become an empty list.
            IDockContent content = _pane.ActiveContent;
            List<KeyValuePair<Rectangle, Color>> bands = content == null
                ? new List<KeyValuePair<Rectangle, Color>>() : ThemedTabColors();
            // Same content and identical bands mean nothing on screen changed, so a repaint that
            // yields the same bands does not invalidate the band again.
            if (content == _bandContent && SameBands(bands, _bands))
            {
                return;
            }
            _bandContent = content;
            _bands = bands;
            _pane.InvalidateBand();
        }

        /// <summary>
        /// Order-sensitive: the same entries in another order count as different.
        /// </summary>
        private static bool SameBands(List<KeyValuePair<Rectangle, Color>> a,
            List<KeyValuePair<Rectangle, Color>> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].Key != b[i].Key || a[i].Value != b[i].Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Selected tabs use the active or lost-focus colour by pane focus; other tabs use hover or
        /// inactive.
        /// </summary>
        private static Color TabBack(TabLook look, bool selected, bool focused, bool hover)
        {
            if (selected)
            {
                return focused ? look.ActiveBack : look.LostBack;
            }
            return hover ? look.HoverBack : look.InactiveBack;
        }

        /// <summary>
        /// Only tabs with a theme look are listed; tabs that are only surf-marked are left out. Any
        /// failure yields the bands gathered so far, possibly none.
        /// </summary>
        internal List<KeyValuePair<Rectangle, Color>> ThemedTabColors()
        {
            List<KeyValuePair<Rectangle, Color>> bands = new List<KeyValuePair<Rectangle, Color>>();
            try
            {
                if (!Reflect() || _pane.IsDisposed
                    || _pane.DockState != DockState.Document)
                {
                    return bands;
                }
                bool focused = _pane.IsActiveDocumentPane;
                foreach (object item in (System.Collections.IEnumerable)TabsProperty.GetValue(_strip, null))
                {
                    IDockContent content = (IDockContent)_tabContent.GetValue(item, null);
                    Rectangle? rect = (Rectangle?)_tabRectangle.GetValue(item, null);
                    if (!rect.HasValue)
                    {
                        continue;
                    }
                    TabLook look = DockTabTheme.LookOf(content);
                    if (look == null)
                    {
                        continue;
                    }
                    bool selected = content == _pane.ActiveContent;
                    bool hover = content == _pane.MouseOverTab;
                    bands.Add(new KeyValuePair<Rectangle, Color>(rect.Value,
                        TabBack(look, selected, focused, hover)));
                }
            }
            catch (Exception)
            {
            }
            return bands;
        }

        private void Overdraw(Graphics g)
        {
            if (!DockTabTheme.Enabled)
            {
                return;
            }
            if (_pane.IsDisposed || _pane.DockPanel == null || _pane.DockState != DockState.Document)
            {
                return;
            }
            if (!Reflect())
            {
                return;
            }
            // The area the library lays tabs in; an empty one leaves nothing to paint.
            Rectangle strip = (Rectangle)_tabsRectangle.GetValue(_strip, null);
            if (strip.IsEmpty)
            {
                return;
            }

            bool focused = _pane.IsActiveDocumentPane;
            // The strip skin's font, so overdrawn text matches the library's.
            Font font = _pane.DockPanel.Theme.Skin.DockPaneStripSkin.TextFont;

            // Read once from the active content and applied to every tab in this pass; no active
            // content counts as visible.
            _closeButtonVisible = _pane.ActiveContent == null
                || _pane.ActiveContent.DockHandler.CloseButtonVisible;

            int contentLeft = ContentLeft();
            List<KeyValuePair<Rectangle, Color>> bands = new List<KeyValuePair<Rectangle, Color>>();
            // Clipped to the tabs rectangle so the tabs cannot run past it.
            g.SetClip(strip);

            foreach (object item in (System.Collections.IEnumerable)TabsProperty.GetValue(_strip, null))
            {
                IDockContent content = (IDockContent)_tabContent.GetValue(item, null);
                Rectangle? rect = (Rectangle?)_tabRectangle.GetValue(item, null);
                if (rect == null)
                {
                    continue;
                }
                bool surfed = DockTabSurfMark.IsSurfed(content);
                TabLook look = DockTabTheme.LookOf(content);
                // Not themed but marked, so it takes the dock's look for the mark.
                bool themed = look != null;
                if (look == null && surfed)
                {
                    look = DockTabTheme.DockLookOf(content);
                }
                if (look == null)
                {
                    continue;
                }
                bool selected = content == _pane.ActiveContent;
                bool hover = content == _pane.MouseOverTab;
                Color back = PaintTab(g, rect.Value, content, look, selected, focused, hover, font, contentLeft,
                    surfed ? DockTabSurfMark.ColorsFor(look.Palette) : null);
                if (themed)
                {
                    bands.Add(new KeyValuePair<Rectangle, Color>(rect.Value, back));
                }
            }

            // Bands lie below the tabs rectangle, so the clip is dropped before filling them.
            g.ResetClip();
            // Below each themed tab, down to the bottom of the strip, in the tab's colour.
            int captionHeight = _strip.ClientRectangle.Height;
            foreach (KeyValuePair<Rectangle, Color> band in bands)
            {
                // Example: tab (10,2,100,20) has Bottom 22; with contentLeft 3 and a client height
                // of 26, start is 10 and the fill is (10,22,100,4) within the strip's columns. A
                // tab reaching the client bottom gives height 0 and is skipped.
                int start = Math.Max(band.Key.X, contentLeft);
                Rectangle fill = Rectangle.Intersect(
                    new Rectangle(start, band.Key.Bottom,
                        band.Key.Right - start, captionHeight - band.Key.Bottom),
                    new Rectangle(strip.X, 0, strip.Width, captionHeight));
                if (fill.Width > 0 && fill.Height > 0)
                {
                    using (SolidBrush brush = new SolidBrush(band.Value))
                    {
                        g.FillRectangle(brush, fill);
                    }
                }
            }
            // NoteBand recomputes the colours through ThemedTabColors rather than using this local
            // list.
            NoteBand(focused);
        }

        /// <summary>
        /// Paints in layers: background, the mask left of the content, surf wash, text, icon, close
        /// cross, then the surf line; returns the background colour for the band.
        /// </summary>
        private Color PaintTab(Graphics g, Rectangle rect, IDockContent content, TabLook look,
            bool selected, bool focused, bool hover, Font font, int contentLeft, DockTabSurfMark.MarkColors surf)
        {
            Color back = TabBack(look, selected, focused, hover);
            Color text;
            if (selected)
            {
                text = focused ? look.ActiveText : look.LostText;
            }
            else
            {
                text = hover ? look.HoverText : look.InactiveText;
            }

            using (SolidBrush brush = new SolidBrush(back))
            {
                g.FillRectangle(brush, rect);
            }
            // The part of the tab left of the content is painted in the window's background.
            if (rect.X < contentLeft)
            {
                // Example: tab X 0, contentLeft 3 paints columns 0 to 2 in the window background;
                // a tab ending before contentLeft is masked only up to its right edge.
                using (SolidBrush mask = new SolidBrush(_pane.DockPanel.Theme.ColorPalette.MainWindowActive.Background))
                {
                    g.FillRectangle(mask, rect.X, rect.Y, Math.Min(contentLeft, rect.Right) - rect.X, rect.Height);
                }
            }
            if (surf != null)
            {
                int washStart = Math.Max(rect.X, contentLeft);
                using (SolidBrush wash = new SolidBrush(surf.Wash))
                {
                    g.FillRectangle(wash, washStart, rect.Y, rect.Right - washStart, rect.Height);
                }
            }

            // Example: tab (100,0,120,24) gives the close box at (201,3,15,15), the icon at
            // (108,6,16,16) and text at (124,0,75,24).
            Rectangle docBounds = new Rectangle(rect.X + rect.Width - 15 - 3 - 1, rect.Y + 3, 15, 15);
            Rectangle iconBounds = new Rectangle(rect.X + 8, rect.Y + rect.Height - 2 - 16, 16, 16);
            Rectangle textBounds = new Rectangle(rect.X + 8 + 16, rect.Y,
                rect.Width - 16 - 8 - 6 - docBounds.Width, rect.Height);

            TextRenderer.DrawText(g, content.DockHandler.TabText, font, textBounds, text,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            // The icon is drawn only when it fits entirely inside the tab.
            if (_pane.DockPanel.ShowDocumentIcon && content.DockHandler.Icon != null
                && rect.Contains(iconBounds))
            {
                g.DrawIcon(content.DockHandler.Icon, iconBounds);
            }

            // The cross is drawn in the text colour on the selected or hovered tab; the smoothing
            // mode is restored so later drawing is unaffected.
            if (_closeButtonVisible && (selected || hover))
            {
                SmoothingMode saved = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                int cx = docBounds.X + docBounds.Width / 2;
                int cy = docBounds.Y + docBounds.Height / 2;
                const int r = 4;
                using (Pen pen = new Pen(text, 1.4f))
                {
                    g.DrawLine(pen, cx - r, cy - r, cx + r, cy + r);
                    g.DrawLine(pen, cx - r, cy + r, cx + r, cy - r);
                }
                g.SmoothingMode = saved;
            }
            // Drawn last so neither the text nor the icon can cover it.
            if (surf != null)
            {
                // Text is centred, so its left edge is textBounds.X plus half the spare width.
                // Example: textBounds X 124 width 75 and text 45 wide gives 124 + 15 = 139.
                Size textSize = TextRenderer.MeasureText(g, content.DockHandler.TabText, font,
                    new Size(int.MaxValue, rect.Height), TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                int textStart = textBounds.X + (textBounds.Width - Math.Min(textSize.Width, textBounds.Width)) / 2;
                // Without a shown icon the line starts from where the icon would begin.
                int iconEnd = _pane.DockPanel.ShowDocumentIcon && content.DockHandler.Icon != null
                    ? iconBounds.Right : rect.X + 8;
                DockTabSurfMark.PaintLineAndDot(g, rect, textStart, iconEnd, contentLeft, surf);
            }
            return back;
        }
    }
}
