using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Window placement and the main window's position, kept current by the main window
    /// (LayoutManager moves restored windows by the main window's offset).
    /// </summary>
    public static partial class GuiEnvironment
    {
        /// <summary>The main window. Set by the host when it creates it.</summary>
        public static Form MAIN_FORM_OBJECT;
        /// <summary>Set by the main window's New menu just before it opens a window, cleared by that window's restore rule.</summary>
        public static bool CLICKED_MAIN_FORM_MENU { get; set; }
        public static bool CLICKED_CHARTS { get; set; }

        /// <summary>Restored windows keep their place relative to the main window.</summary>
        public static bool openRelativeToMainWindow;
        /// <summary>Where the main window is now.</summary>
        public static int currentMainWindowLeft;
        public static int currentMainWindowTop;
        /// <summary>Where the main window was when the layout was saved.</summary>
        public static int newMainWindowLeft;
        public static int newMainWindowTop;

        /// <summary>Windows opened by a layout restore stay hidden (the start-up cover shows them later).</summary>
        public static bool KeepRestoredFormsHidden;
        /// <summary>Windows opened from the menus go into the focused dock.</summary>
        public static bool openInDockWindow;
        public static bool SnapToGrid;
        public static bool ConfigWindowRemembersLocation = true;
        public static bool SmallConfigWindow { get; set; }
        public static int _configWindowWidth { get; set; }
        public static int _configWindowHeight { get; set; }
        public static bool CurrentlyLookingUpSymbol { get; set; }

        /// <summary>Called by LayoutManager for every window it closes.</summary>
        public static Action<Form> FormLayoutClosedCode;
        /// <summary>Called by LayoutManager for every window it restores, with the restore's parent.</summary>
        public static Action<Form, object> FormLayoutRestoredCode;

        /// <summary>
        /// Windows 10 draws an invisible border around each window; layouts are stored without
        /// it. False elsewhere.
        /// </summary>
        public static readonly bool RunningWin10 = Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 10;
        public static readonly int WIDTH_INCREASE = RunningWin10 ? 14 : 0;
        public static readonly int HEIGHT_INCREASE = RunningWin10 ? 7 : 0;

        /// <summary>The program's icon, shown by every window.</summary>
        public static Icon Icon = SystemIcons.Application;
        public static Bitmap LOGO_BW = new Bitmap(1, 1);

        private const int NEW_WINDOW_OFFSET = 30;

        /// <summary>
        /// Places a window the user just opened: next to the window it came from, or else just
        /// below the main window, and always on a screen.
        /// </summary>
        public static void SetWindowOpeningPosition(Form form, Form parent = null)
        {
            if (null == form)
                return;
            form.StartPosition = FormStartPosition.Manual;
            Point location;
            if (null != parent && !parent.IsDisposed)
                location = new Point(parent.Left + NEW_WINDOW_OFFSET, parent.Top + NEW_WINDOW_OFFSET);
            else if (null != MAIN_FORM_OBJECT && !MAIN_FORM_OBJECT.IsDisposed)
                location = new Point(MAIN_FORM_OBJECT.Left, MAIN_FORM_OBJECT.Bottom);
            else
                location = Screen.PrimaryScreen.WorkingArea.Location;
            Rectangle area = Screen.FromPoint(location).WorkingArea;
            location.X = Math.Max(area.Left, Math.Min(location.X, area.Right - Math.Min(form.Width, area.Width)));
            location.Y = Math.Max(area.Top, Math.Min(location.Y, area.Bottom - Math.Min(form.Height, area.Height)));
            form.Location = location;
        }

        /// <summary>
        /// The name of the dock a window sits in; empty when it floats.
        /// </summary>
        public static string GetDockWindowID(Form form)
        {
            Form dock = DockOf(form);
            return null == dock ? "" : dock.Name;
        }

        /// <summary>
        /// The form that holds the dock panel a docked window's tab is in, or null.
        /// </summary>
        private static Form DockOf(Form form)
        {
            DockContent content = (form as DockContent) ?? (form?.ParentForm as DockContent) ?? (form?.Parent as DockContent);
            if (null == content || null == content.DockPanel)
                return null;
            return content.DockPanel.FindForm();
        }

        /// <summary>
        /// Every control of the given type inside the window, at any depth.
        /// </summary>
        public static IEnumerable<Control> GetAll(Control owner, Type type)
        {
            foreach (Control child in owner.Controls)
            {
                if (type.IsInstanceOfType(child))
                    yield return child;
                foreach (Control inner in GetAll(child, type))
                    yield return inner;
            }
        }

        /// <summary>
        /// The window name a strategy's config carries in its WN field ("...&WN=My+Alerts&..."),
        /// or "" when it has none.
        /// </summary>
        public static string GetWindowName(string config)
        {
            foreach (string pair in (config ?? "").Split('&'))
                if (pair.StartsWith("WN=", StringComparison.Ordinal))
                    return Uri.UnescapeDataString(pair.Substring(3).Replace('+', ' '));
            return "";
        }

        /// <summary>
        /// A label shows an ampersand only when it is doubled.
        /// </summary>
        public static string FixFormLabelText(string text)
        {
            return (text ?? "").Replace("&", "&&");
        }

        /// <summary>
        /// Runs on the main window's thread, later when called from another thread.
        /// </summary>
        public static void BeginInvokeIfRequired(Action action)
        {
            Form main = MAIN_FORM_OBJECT;
            if (null != main && main.IsHandleCreated && main.InvokeRequired)
                main.BeginInvoke(action);
            else
                action();
        }

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetForegroundWindowNative(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern int GetWindowThreadProcessId(IntPtr handle, out int processId);

        public static void SetForegroundWindow(IntPtr handle)
        {
            Control control = Control.FromHandle(handle);
            if (null != control)
            {
                Form form = control.FindForm();
                if (null != form)
                    form.Activate();
                control.Focus();
                return;
            }
            try { SetForegroundWindowNative(handle); }
            catch (Exception) { }
        }

        /// <summary>
        /// Whether one of this program's windows is the active window.
        /// </summary>
        public static bool ApplicationIsActivated()
        {
            return null != Form.ActiveForm;
        }
    }
}
