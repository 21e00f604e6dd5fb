using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace CyleNia.TIProGUI.LoginV2
{
    /// <summary>
    /// The v2 sign-in card: a borderless window shown modally over its owner.
    /// It hands <c>DialogResult</c> back from the same Log In / cancel paths.
    /// </summary>
    public sealed class LoginWindowV2 : Window, IDisposable
    {
        /// <summary>The card's width, in 1/96-inch units.</summary>
        public const double Width96 = 420;

        /// <summary>
        /// Room kept clear above and below the card on the screen's working area.
        /// </summary>
        public const double ScreenMargin = 24;

        readonly LoginV2View _view;
        readonly LoginModel _model;
        readonly ILoginWorld _world;
        bool _closing;
        bool _closed;
        readonly Stopwatch _open = Stopwatch.StartNew();
        Forms.DialogResult _result = Forms.DialogResult.Cancel;
        string _ownerName = "nobody";

        public LoginWindowV2(ILoginWorld world, bool displayError = false,
            string errorMessage = "", ModernTheme.ModernPalette palette = null,
            Color? accent = null)
        {
            if (world == null) throw new ArgumentNullException("world");
            _world = world;
            _model = new LoginModel(world, displayError, errorMessage);

            Title = _model.Text.WindowTitle;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Width = Width96;
            UseLayoutRounding = true;

            ShowInTaskbar = true;
            // An icon that is absent or will not decode leaves the window with no
            // icon at all.
            try
            {
                if (GuiEnvironment.Icon != null) Icon = ImageOf(GuiEnvironment.Icon);
            }
            catch (Exception) { }

            _view = new LoginV2View();
            if (palette != null || accent.HasValue)
                ModernTheme.ModernThemeService.SetOwn(_view.Resources, palette, accent);
            _view.ShowAsCard();
            SetBinding(BackgroundProperty, new System.Windows.Data.Binding("Background") { Source = _view });
            // Closing is left to this handler rather than the view, so the result is set before
            // Close runs; the guard stops a second Close when the request comes from inside
            // OnClosing or after the window has closed.
            _view.CloseRequested += accepted =>
            {
                _result = accepted ? Forms.DialogResult.OK : Forms.DialogResult.Cancel;
                if (!_closing && !_closed) Close();
            };
            // The view is handed the logo inside the try, and the logo is disposed in the finally
            // whether or not SetLogo succeeded, so a failing logo is logged and the card shows
            // without it.
            System.Drawing.Image logo = null;
            try { logo = world.Logo(); _view.SetLogo(logo); }
            catch (Exception ex) { world.Log("LoginV2 - no logo: " + ex.Message); }
            finally { if (logo != null) logo.Dispose(); }
            _view.Attach(_model);
            Content = _view;

            MouseLeftButtonDown += (s, e) =>
            {
                if (e.ButtonState != MouseButtonState.Pressed) return;
                // DragMove throws InvalidOperationException when the button is no longer down by
                // the time it runs; the drag is then skipped.
                try { DragMove(); } catch (InvalidOperationException) { }
            };
            // What the screen will allow, measured now that the window has an
            // HWND.
            SourceInitialized += (s, e) => MaxHeight = RoomOnScreen();
            // SizeToContent is Height, so the window resizes whenever the card's
            // content measures a different height; keep it on the screen then.
            SizeChanged += (s, e) => { if (e.HeightChanged && IsVisible) KeepOnScreen(); };
            Loaded += (s, e) =>
            {
                KeepOnScreen();
                Activate();
                _world.Log("LoginV2 - shown over " + _ownerName + (_model.BadCredentials ? ", with a refusal" : ""));
            };
            ContentRendered += (s, e) => Opaque();
        }

        /// <summary>
        /// Shows the card modally over the given owner, or on its own when that
        /// owner is not showing, and returns how it was closed.
        /// </summary>
        public Forms.DialogResult ShowDialog(Forms.IWin32Window owner)
        {
            // Returns null for a hidden, minimized or disposed owner form, so the card then opens
            // without an owner.
            owner = ShowingOwner(owner);
            var form = owner as Forms.Form;
            _ownerName = owner == null ? "nobody" : "[" + (form != null ? form.Text : owner.GetType().Name) + "]";
            ModernTheme.ModernWindowHost.Prepare(this, owner);
            // Open rather than fading in.
            Opaque();
            ShowDialog();
            return _result;
        }

        /// <summary>
        /// Stops any opacity animation and makes the window fully opaque.
        /// </summary>
        void Opaque()
        {
            BeginAnimation(OpacityProperty, null);
            Opacity = 1;
        }

        /// <summary>
        /// The owner the sign-in should actually be shown over, or null to show
        /// it on its own.  A window that cannot be seen cannot usefully own
        /// anything.
        /// </summary>
        public static Forms.IWin32Window ShowingOwner(Forms.IWin32Window owner)
        {
            if (owner == null) return null;
            // A bare IWin32Window is resolved to its Forms control through its handle; when no
            // control is found, the owner is used as given, without checks.
            Forms.Control wrapper = owner as Forms.Control
                                    ?? Forms.Control.FromHandle(owner.Handle);
            if (wrapper == null) return owner;
            Forms.Form top = wrapper.TopLevelControl as Forms.Form ?? wrapper.FindForm();
            if (top == null || top.IsDisposed || !top.Visible
                || top.WindowState == Forms.FormWindowState.Minimized)
                return null;
            return owner;
        }

        /// <summary>Ok with valid credentials, Cancel with the Cancel button or an Alt+F4.</summary>
        public Forms.DialogResult Result { get { return _result; } }

        /// <summary>True when refused once already.</summary>
        public bool BadCredentials { get { return _model.BadCredentials; } }

        /// <summary>Why it was refused.</summary>
        public string ErrorMessage { get { return _model.ErrorMessage; } }

        public bool ClosedXButton { get { return _model.ClosedXButton; } set { _model.ClosedXButton = value; } }

        /// <summary>The model the view is bound to.</summary>
        public LoginModel Model { get { return _model; } }

        /// <summary>The view the card is built from.</summary>
        public LoginV2View View { get { return _view; } }

        /// <summary>
        /// An Alt+F4 or the close button reaches here without the model being finished, so it is
        /// recorded as giving up; a close already cancelled by an earlier handler is left alone.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Any close other than through Submit or Cancel stands for giving up
            // -- an Alt+F4 or the close button.
            if (!_model.IsFinished && !e.Cancel)
            {
                // Marks the close as under way so a CloseRequested raised by GiveUp does not call
                // Close again.
                _closing = true;
                try { _model.GiveUp(); }
                finally { _closing = false; }
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Set before the view is disposed, so Dispose and CloseRequested will not try to close
            // a window that has already closed.
            _closed = true;
            base.OnClosed(e);
            _view.Dispose();
            _world.Log("LoginV2 - closed (" + _result + ") after " + (int) _open.Elapsed.TotalSeconds + " s");
        }

        public void Dispose()
        {
            // Only a visible window that is neither closed nor closing is closed here; the view is
            // disposed either way, so the view may be disposed twice, once here and once in
            // OnClosed.
            if (IsVisible && !_closed && !_closing)
            {
                try { Close(); }
                catch (InvalidOperationException ex) { _world.Log("LoginV2 - could not close the window being disposed: " + ex.Message); }
            }
            _view.Dispose();
        }

        // -- keeping the card visible ---------------------------------------

        /// <summary>
        /// The tallest the card may be on the screen it is shown on.
        /// </summary>
        double RoomOnScreen()
        {
            return RoomFor(WorkingArea(), Scale());
        }

        /// <summary>
        /// How tall the card may be on a working area of the given scale: its
        /// height less <see cref="ScreenMargin"/> above and below, and never less
        /// than 240.
        /// </summary>
        public static double RoomFor(Rectangle room, double scale)
        {
            // A zero, negative or NaN scale is treated as 1, because NaN fails every comparison.
            if (!(scale > 0)) scale = 1;
            // The working area is in device pixels, so it is divided by the scale to get 1/96-inch
            // units. For example, a 1040-pixel area at scale 1.25 is 832 units, less 48 for the
            // margins, giving 784.
            return Math.Max(240, room.Height / scale - 2 * ScreenMargin);
        }

        /// <summary>
        /// Moves the card fully onto the working area, keeping
        /// <see cref="ScreenMargin"/> clear above and below it; the top wins
        /// when the card does not fit.
        /// </summary>
        void KeepOnScreen()
        {
            if (!IsLoaded) return;
            var at = Placed(new Rect(Left, Top, ActualWidth, ActualHeight), WorkingArea(), Scale());
            // Moves below half a unit are ignored, so rounding does not keep setting Left and Top
            // and set off a chain of resizes.
            if (Math.Abs(at.X - Left) > 0.5) Left = at.X;
            if (Math.Abs(at.Y - Top) > 0.5) Top = at.Y;
        }

        /// <summary>The pure half of <see cref="KeepOnScreen"/>, so it can be tested without a screen.</summary>
        public static Point Placed(Rect card, Rectangle room, double scale)
        {
            if (!(scale > 0)) scale = 1;
            double left = room.Left / scale;
            double right = room.Right / scale;
            double top = room.Top / scale + ScreenMargin;
            double bottom = room.Bottom / scale - ScreenMargin;
            double x = card.X, y = card.Y;
            // The right and bottom edges are applied first and the left and top edges second, so a
            // card too large for the area is pinned to the left and the top.
            if (x + card.Width > right) x = right - card.Width;
            if (x < left) x = left;
            if (y + card.Height > bottom) y = bottom - card.Height;
            if (y < top) y = top;
            return new Point(x, y);
        }

        Rectangle WorkingArea()
        {
            IntPtr handle = new WindowInteropHelper(this).Handle;
            // Before the window has an HWND, the screen under the mouse pointer is used instead.
            Forms.Screen screen = handle != IntPtr.Zero
                                  ? Forms.Screen.FromHandle(handle)
                                  : Forms.Screen.FromPoint(Forms.Cursor.Position);
            return screen.WorkingArea;
        }

        double Scale()
        {
            var source = PresentationSource.FromVisual(this);
            // The device transform is only available once the window is attached to a presentation
            // source; until then, the DPI reported for the visual is used.
            double dpi = source != null && source.CompositionTarget != null
                         ? source.CompositionTarget.TransformToDevice.M22
                         : VisualTreeHelper.GetDpi(this).DpiScaleY;
            return dpi > 0 ? dpi : 1;
        }

        static ImageSource ImageOf(Icon icon)
        {
            var bitmap = Imaging.CreateBitmapSourceFromHIcon(
                icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            // Freezing the bitmap lets it be shared and used as the window icon without copying it
            // for each use.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
