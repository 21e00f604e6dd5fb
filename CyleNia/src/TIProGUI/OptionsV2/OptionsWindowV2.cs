using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.OptionsV2
{
    /// <summary>
    /// The options dialog. Changes are not final until Save is pressed, and leaving with
    /// Cancel, the title bar's close button or Escape takes them back.
    /// </summary>
    public sealed class OptionsWindowV2 : Form
    {
        private readonly OptionsV2View _view;
        private readonly OptionsModel _model;
        private readonly ElementHost _host;
        private readonly IOptionsWorld _world;

        private bool _finished;
        private bool _closing;
        private readonly Stopwatch _open = Stopwatch.StartNew();

        public OptionsWindowV2(IOptionsWorld world, string page = null, string sheet = null, ModernPalette palette = null, System.Windows.Media.Color? accent = null)
        {
            if (world == null) throw new ArgumentNullException("world");
            _world = world;
            _model = new OptionsModel(world);

            // An unknown page is not fatal, the dialog still opens, on the first page,
            // and the world is told so that there is a line showing why it did not land.
            if (!string.IsNullOrEmpty(page) && !_model.GoTo(page, sheet))
                world.Log("OptionsV2 - there is no page called [" + page + "]; opening on the first");

            Text = _model.WindowTitle;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = true;
            // The shared application icon rather than the default one.
            try { if (GuiEnvironment.Icon != null) Icon = GuiEnvironment.Icon; }
            catch (Exception) { }
            MinimizeBox = false;

            // The window is sized for the screen under the cursor, since it has no position yet.
            var room = Screen.FromPoint(Cursor.Position).WorkingArea;
            double scale = WindowSizing.ScreenScale();
            // 1000 by 700 at 96 DPI, scaled to this monitor and fitted to the room it has.
            ClientSize = WindowSizing.ClientSize(1000, 700, 560, 420, room, scale);
            // The minimum size is 840 by 520 at 96 DPI, also brought down to fit the room.
            MinimumSize = WindowSizing.MinimumSize(840, 520, room, scale);

            _view = new OptionsV2View();
            // A caller that carries its own palette or accent gets its own Resources.
            if (palette != null || accent != null) ModernThemeService.SetOwn(_view.Resources, palette, accent);
            BackColor = _view.BackgroundColor;
            _view.ColorsChanged += delegate { BackColor = _view.BackgroundColor; };
            // A finished model closes the form. _closing stops Close from being called again while
            // OnFormClosing is already discarding.
            _view.CloseRequested += delegate(bool saved)
            {
                _finished = true;
                // The dialog result is OK only when the options were saved.
                DialogResult = saved ? DialogResult.OK : DialogResult.Cancel;
                if (!_closing) Close();
            };
            _view.Attach(_model);

            _host = ModernFrameChrome.Attach(this, _view, ModernIcons.Get("Mc.Icon.Settings"));
            Controls.Add(_host);

            ModernTitleBar.Follow(this, delegate { return _view.ThemePalette; });
        }

        public OptionsModel Model
        {
            get { return _model; }
        }

        public OptionsV2View View
        {
            get { return _view; }
        }

        /// <summary>
        /// Shows the dialog modally and returns true when the options were saved or the
        /// settings were written while it was up.
        /// </summary>
        public static bool DoIt(IOptionsWorld world, IWin32Window owner = null, string page = null, string sheet = null)
        {
            var window = new OptionsWindowV2(world, page, sheet);
            // A cancelled dialog still counts as a change if the settings were written while it
            // was up.
            try { return window.ShowDialog(ModernConfigWindowWrapper.OwnerFor(owner)) == DialogResult.OK || window.Model.SettingsWereWritten; }
            finally { window.Dispose(); }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Escape, the title bar's close button and Alt+F4 all land here and all of
            // them mean leaving without saving.
            if (!_finished && e.CloseReason == CloseReason.UserClosing)
            {
                if (_model.NeedsConfirmationToLeave)
                {
                    // The close is called off and the prompt is shown instead. Choosing Discard
                    // finishes the model, which closes the form again with _finished set.
                    e.Cancel = true;
                    _view.RequestLeave();
                    return;
                }
                // Discard raises CloseRequested. _closing keeps that handler from calling Close
                // while this close is already under way.
                _closing = true;
                try { _model.Discard(); }
                finally { _closing = false; }
            }
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _model.Dispose();
                _view.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
            _host.Focus();

            // Centred on its parent, the window can still hang off the screen, so it is
            // pulled back onto it.
            if (StartPosition == FormStartPosition.CenterParent)
            {
                try { LayoutManager.MakeFullyVisible(this, null); }
                catch (Exception exception) { _world.Log("OptionsV2 - could not move the window onto the screen: " + exception.Message); }
            }

            _world.Log("OptionsV2 - shown over " + (Owner == null ? "nobody" : "[" + Owner.Text + "]") + ", on " + _model.TitleOf(_model.Page));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            _model.Dispose();
            _view.Dispose();
            _world.Log("OptionsV2 - closed (" + DialogResult + ") after " + ((int)_open.Elapsed.TotalSeconds) + " s");
        }
    }

    public static class WindowSizing
    {
        public static double? ScaleOverride { get; set; }

        public static double ScreenScale()
        {
            // A set override takes the place of the measured scale.
            if (ScaleOverride.HasValue) return ScaleOverride.Value;
            try
            {
                using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                    return graphics.DpiX > 0 ? graphics.DpiX / 96.0 : 1;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        public static Size Pixels(Size at96)
        {
            return Pixels(at96, ScreenScale());
        }

        public static Size Pixels(Size at96, double scale)
        {
            // A scale of about 1, or one that is not positive, returns the size unchanged.
            if (scale <= 0 || Math.Abs(scale - 1) < 0.0001) return at96;
            return new Size((int)Math.Round(at96.Width * scale), (int)Math.Round(at96.Height * scale));
        }

        public static int Pixels(int at96)
        {
            double scale = ScreenScale();
            return Math.Abs(scale - 1) < 0.0001 ? at96 : (int)Math.Round(at96 * scale);
        }

        public static int At96(int pixels)
        {
            double scale = ScreenScale();
            // This is the inverse of Pixels, bringing physical pixels back to 96 DPI.
            return Math.Abs(scale - 1) < 0.0001 || scale <= 0 ? pixels : (int)Math.Round(pixels / scale);
        }

        /// <summary>The client area in physical pixels, brought down to the room the screen has to spare.</summary>
        public static Size ClientSize(double width, double height, double floorWidth, double floorHeight, Rectangle room, double scale)
        {
            if (scale <= 0) scale = 1;
            int wanted = (int)Math.Round(width * scale);
            int wantedHeight = (int)Math.Round(height * scale);
            int floor = (int)Math.Round(floorWidth * scale);
            int floorBottom = (int)Math.Round(floorHeight * scale);
            // The margins of 60 and 110 keep the window inside the room, but never below the
            // floor. With a 1366 by 728 room at scale 1, 1000 by 700 becomes 1000 by 618.
            int maxWidth = Math.Max(floor, room.Width - (int)Math.Round(60 * scale));
            int maxHeight = Math.Max(floorBottom, room.Height - (int)Math.Round(110 * scale));
            return new Size(Math.Min(wanted, maxWidth), Math.Min(wantedHeight, maxHeight));
        }

        public static Size MinimumSize(double floorWidth, double floorHeight, Rectangle room, double scale)
        {
            // The floor for the minimum size is capped at 360 by 300, so small screens can still
            // fit it.
            return ClientSize(floorWidth, floorHeight, Math.Min(floorWidth, 360), Math.Min(floorHeight, 300), room, scale);
        }
    }
}
