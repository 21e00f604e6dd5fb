using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms.Integration;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    /// <summary>
    /// The Idea Surfing window. Opened with Show(), never with ShowDialog(), so the windows underneath
    /// keep working while it is open.
    /// </summary>
    public sealed class IdeaSurfWindow : System.Windows.Forms.Form
    {
        // One window at a time. Opening it again brings the one already there forward rather than making
        // a second one.
        private static IdeaSurfWindow _open;

        // The smallest size, before scaling by OptionsV2.WindowSizing.ScreenScale().
        public static readonly System.Drawing.Size MinimumUnits = new System.Drawing.Size(340, 360);

        // The size the window opens at when no saved bounds can be used, before DPI scaling.
        public static readonly System.Drawing.Size FirstSize = new System.Drawing.Size(400, 700);

        /// <summary>
        /// Showing the window, as a replaceable step of its own.
        /// </summary>
        public static Action<IdeaSurfWindow, System.Windows.Forms.Form> ShowWindow = (window, owner) =>
        {
            // A disposed owner cannot own a window, so the window is shown without one rather than
            // letting Show throw.
            if (owner != null && !owner.IsDisposed)
                window.Show(owner);
            else
                window.Show();
        };

        // The panel itself lives in IdeaSurfView.

        private readonly IdeaSurfView _view;

        // Keeps the title bar the color of the theme.
        private readonly Action _titleBar;

        /// <summary>
        /// Opens the window, or brings the one that is already open forward. Returns it.
        /// </summary>
        public static IdeaSurfWindow Open(System.Windows.Forms.Form owner)
        {
            if (_open != null && !_open.IsDisposed)
            {
                // Activate alone does not restore a minimized window, so it is put back to normal
                // first.
                if (_open.WindowState == System.Windows.Forms.FormWindowState.Minimized)
                    _open.WindowState = System.Windows.Forms.FormWindowState.Normal;
                _open.Activate();
                _open.BringToFront();
                return _open;
            }

            // _open is set before Place and Show so the catch below can reach it; after a throw it
            // stays disposed, and Current and Open treat a disposed window as none.
            _open = new IdeaSurfWindow();
            try
            {
                _open.Place(owner);
                ShowWindow(_open, owner);
            }
            catch (Exception)
            {
                // The window is already a theme subscriber. If Place or Show throws, nothing else will
                // take it back down, so it is torn down here.
                ModernThemeService.Changed -= _open.ThemeChanged;
                _open._view.Dispose();
                _open.Dispose();
                throw;
            }

            // Show(owner) does not always take focus from the owner, so the new window is
            // activated on purpose.
            _open.Activate();
            return _open;
        }

        /// <summary>The window that is open at this moment, or null.</summary>
        public static IdeaSurfWindow Current => _open != null && !_open.IsDisposed ? _open : null;

        private IdeaSurfWindow()
        {
            Text = "Idea Surfing™";
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            // The minimum size scales with the screen setting, while the first size in Place
            // scales with DeviceDpi; the two can differ.
            var scale = OptionsV2.WindowSizing.ScreenScale();
            MinimumSize = new System.Drawing.Size(
                (int)Math.Round(MinimumUnits.Width * scale),
                (int)Math.Round(MinimumUnits.Height * scale));
            KeyPreview = false;

            // An icon that fails to load leaves the default icon rather than stopping the window
            // from opening.
            try { GuiEnvironment.DefaultIcon.SetIcon(this, false); } catch (Exception) { }

            _view = new IdeaSurfView();
            Controls.Add(new ElementHost { Dock = System.Windows.Forms.DockStyle.Fill, Child = _view });

            // Matches the form to the view so no differently colored edge shows around the hosted
            // WPF content while it draws.
            BackColor = _view.BackgroundColor;
            _titleBar = ModernTitleBar.Follow(this, () => ModernThemeService.Current);

            // Subscribed last, once _view and _titleBar exist, because ThemeChanged uses both.
            ModernThemeService.Changed += ThemeChanged;
        }

        // A static event held for the whole process, so the window takes itself off it when it closes.
        private void ThemeChanged(object sender, EventArgs e)
        {
            // The theme event can still arrive for a window that has already been torn down.
            if (IsDisposed) return;
            BackColor = _view.BackgroundColor;
            _titleBar?.Invoke();
        }

        // Where the window opens: the saved place if one still shows on a screen, otherwise down the right
        // side of the owner's work area.
        private void Place(System.Windows.Forms.Form owner)
        {
            // The place the user last left it, if that place is still there - a monitor may have been
            // taken away since it was saved.
            if (TryParseBounds(IdeaSurfer.Instance.Settings.Bounds, out Rectangle saved) &&
                System.Windows.Forms.Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(saved)))
            {
                // Saved bounds are used as they stand, with no clamp to the minimum size or the
                // work area; touching any work area is enough.
                Bounds = saved;
                return;
            }

            // At 144 DPI the scale is 1.5, so 400x700 becomes 600x1050 before being cut down to
            // the work area.
            var scale = DeviceDpi / 96f;
            var size = new System.Drawing.Size((int)(FirstSize.Width * scale), (int)(FirstSize.Height * scale));

            var area = owner != null && !owner.IsDisposed
                ? System.Windows.Forms.Screen.FromControl(owner).WorkingArea
                : System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;

            // On a 1366x728 work area at 1.5 scale the height 1050 is cut to 728, so the window
            // never runs past the screen.
            size = new System.Drawing.Size(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height));

            // Down the right edge, with a gap, and a little below the top of the work area.
            var location = new System.Drawing.Point(area.Right - size.Width - 24, area.Top + 80);

            Bounds = new System.Drawing.Rectangle(location, size);
        }

        // Four whole numbers, separated by commas, in the order a Rectangle gives them: left, top, width,
        // height. InvariantCulture either way, so the text reads back the same in any culture.
        public static bool TryParseBounds(string text, out System.Drawing.Rectangle bounds)
        {
            bounds = System.Drawing.Rectangle.Empty;
            // Null or empty text means nothing has been saved yet.
            if (string.IsNullOrEmpty(text)) return false;
            var parts = text.Split(',');
            if (parts.Length != 4) return false;

            var numbers = new int[4];
            for (int i = 0; i < 4; i++)
                if (!int.TryParse(parts[i], System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out numbers[i])) return false;

            // A zero or negative width or height is refused, but a negative left or top is
            // allowed, since a screen left of or above the primary one has negative coordinates.
            if (numbers[2] <= 0 || numbers[3] <= 0) return false;
            bounds = new System.Drawing.Rectangle(numbers[0], numbers[1], numbers[2], numbers[3]);
            return true;
        }

        /// <summary>
        /// Writes the same left,top,width,height order that TryParseBounds reads, e.g.
        /// "-1200,80,400,700".
        /// </summary>
        public static string FormatBounds(System.Drawing.Rectangle r) =>
            string.Join(",", new[] { r.X, r.Y, r.Width, r.Height }.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // Escape closes the window, and returning true keeps the key from reaching the hosted
            // view.
            if (keyData == System.Windows.Forms.Keys.Escape)
            {
                Close();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            // Remembers where it is only in the normal state: a minimized window's bounds (at
            // -32000,-32000) would be no place to open it again.
            if (WindowState == System.Windows.Forms.FormWindowState.Normal)
                IdeaSurfer.Instance.SetBounds(FormatBounds(Bounds));

            // Unsubscribes before disposing the view so a theme change cannot reach a view that is
            // gone.
            ModernThemeService.Changed -= ThemeChanged;
            _view.Dispose();
            // Clears _open only if it is still this window, so a newer window is never forgotten.
            if (ReferenceEquals(_open, this)) _open = null;
            base.OnFormClosed(e);
        }
    }
}
