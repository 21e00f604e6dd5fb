/*
 * Login page user control that shows a LoginModel's texts and fields and keeps its inputs and the
 * model in step in both directions. Typed changes flow to the model through the control events.
 * Model changes come back through OnModelChanged. The shared _syncing flag stops each side from
 * echoing the other. The model's Finished is relayed as CloseRequested. Scroll overflow is
 * reported as RoomNeeded, and DesiredHeight lets the host size its window. Theme and font services
 * are registered on the page's Resources, and their changes are applied on the dispatcher until
 * Dispose.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using CyleNia.TIProGUI.ModernTheme;
namespace CyleNia.TIProGUI.LoginV2 {
	/// <summary>
	/// One login page in the V2 design.  The host sizes its window to fit it
	/// (see <see cref="DesiredHeight"/>).
	/// </summary>
	public partial class LoginV2View : UserControl, IDisposable {
		/// <summary>
		/// The attached model, null before Attach and after Detach or Dispose; every handler checks
		/// it before use.
		/// </summary>
		LoginModel _model;
		bool _disposed;
		/// <summary>
		/// True while the view itself writes into the input controls, so the change events those
		/// writes raise are not sent back to the model.
		/// </summary>
		bool _syncing;
		/// <summary>
		/// Set only by ShowAsCard. Loaded reads it to play the rise, and PaintClose reads it to
		/// pick the top margin.
		/// </summary>
		bool _card;

		/// <summary>
		/// Static and frozen so every instance can share them; PaintClose picks one by the banner
		/// colour's lightness.
		/// </summary>
		static readonly SolidColorBrush OnDarkBanner = Frozen( Color.FromArgb( 208, 255, 255, 255 ) );
		static readonly SolidColorBrush OnLightBanner = Frozen( Color.FromArgb( 192, 16, 20, 26 ) );

		public LoginV2View() {
			InitializeComponent();
			ModernThemeService.Register( Resources );
			ModernFontService.Register( Resources );
			// Registration is dropped and made again on each Loaded, pairing with the Unregister
			// in Unloaded, so a page that is unloaded and loaded again is registered once more
			// before colours, font and focus are refreshed.
			Loaded += ( s, e ) => {
				ModernThemeService.Unregister( Resources );
				ModernThemeService.Register( Resources );
				ModernFontService.Unregister( Resources );
				ModernFontService.Register( Resources );
				RefreshColors();
				ApplyFont();
				FocusFirst();
				if( _card )
					Rise();
			};
			Unloaded += ( s, e ) => {
				ModernThemeService.Unregister( Resources );
				ModernFontService.Unregister( Resources );
			};
			// These subscriptions are removed only in Dispose, not in Unloaded, so the handlers
			// keep running while the page is unloaded.
			ModernThemeService.Changed += OnThemeChanged;
			ModernFontService.Changed += OnFontChanged;
			PreviewKeyDown += OnPreviewKeyDown;
			Scroll.ScrollChanged += OnScrollChanged;
			UserBox.TextChanged += ( s, e ) => {
				if( !_syncing && _model != null )
					_model.UserName = UserBox.Text;
			};
			// Both password controls funnel into PasswordTyped, so whichever one is shown keeps
			// the other box and the model equal.
			PasswordBox.PasswordChanged += ( s, e ) => PasswordTyped( PasswordBox.Password );
			RevealBox.TextChanged += ( s, e ) => PasswordTyped( RevealBox.Text );
			SaveBox.Checked += ( s, e ) => {
				if( !_syncing && _model != null )
					_model.SavePassword = true;
			};
			SaveBox.Unchecked += ( s, e ) => {
				if( !_syncing && _model != null )
					_model.SavePassword = false;
			};
			EyeButton.Checked += ( s, e ) => ShowPassword( true );
			EyeButton.Unchecked += ( s, e ) => ShowPassword( false );
			OkButton.Click += ( s, e ) => Submit();
			CancelButton.Click += ( s, e ) => {
				if( _model != null )
					_model.GiveUp();
			};
			ForgotLink.Click += ( s, e ) => {
				if( _model != null )
					_model.OpenLink( _model.Forgot );
			};
			CreateLink.Click += ( s, e ) => {
				if( _model != null )
					_model.OpenLink( _model.Create );
			};
			CloseX.Click += ( s, e ) => {
				if( _model != null )
					_model.GiveUp();
			};
			// Runs here so the size resources exist before the first layout; Loaded runs it again
			// once the font service is registered.
			ApplyFont();
		}

		/// <summary>
		/// Accept or cancel - true is Ok.  The host closes the window.
		/// </summary>
		public event Action<bool> CloseRequested;

		public LoginModel Model { get { return _model; } }

		/// <summary>
		/// Attaching the same model again does nothing. Otherwise the earlier model is detached
		/// first, so only one model ever has this view's handlers.
		/// </summary>
		public void Attach( LoginModel model ) {
			if( model == null )
				throw new ArgumentNullException( "model" );
			if( model == _model )
				return;
			Detach();
			_model = model;
			DataContext = model;
			_model.PropertyChanged += OnModelChanged;
			_model.Finished += OnFinished;

			LoginText text = model.Text;
			Heading.Text = text.Heading;
			ModeText.Text = text.Mode;
			ModeTag.Visibility = string.IsNullOrWhiteSpace( text.Mode )
				? Visibility.Collapsed : Visibility.Visible;
			Message.Text = text.Message;
			UserLabel.Text = text.UserName;
			PasswordLabel.Text = text.Password;
			SaveBox.Content = text.Save;
			OkButton.Content = text.Ok;
			CancelButton.Content = text.Cancel;
			AutomationProperties.SetName( UserBox, text.UserName );
			AutomationProperties.SetName( PasswordBox, text.Password );
			AutomationProperties.SetName( RevealBox, text.Password );
			AutomationProperties.SetName( SaveBox, text.Save );
			AutomationProperties.SetName( EyeButton, text.ShowPassword );
			EyeButton.ToolTip = text.ShowPassword;

			// The links row and the footer show only when at least one link has text; the dot
			// between them shows only when both do.
			ShowLink( ForgotLink, model.Forgot );
			ShowLink( CreateLink, model.Create );
			bool hasForgot = ForgotLink.Visibility == Visibility.Visible;
			bool hasCreate = CreateLink.Visibility == Visibility.Visible;
			Links.Visibility = hasForgot || hasCreate ? Visibility.Visible : Visibility.Collapsed;
			Footer.Visibility = Links.Visibility;
			LinkDot.Visibility = hasForgot && hasCreate
				? Visibility.Visible : Visibility.Collapsed;

			AutomationProperties.SetName( CloseX, text.Cancel );
			CloseX.ToolTip = text.Cancel + " (Esc)";

			// The inputs are filled with _syncing set, so their change events don't write the same
			// values back into the model.
			_syncing = true;
			try {
				UserBox.Text = model.UserName;
				PasswordBox.Password = model.Password;
				RevealBox.Text = model.Password;
				SaveBox.IsChecked = model.SavePassword;
			} finally {
				_syncing = false;
			}
			ShowError();
		}

		/// <summary>
		/// A null link or one with blank text hides its button.
		/// </summary>
		static void ShowLink( Button button, LoginLink link ) {
			button.Content = link == null ? "" : link.Text;
			button.Visibility = link == null || string.IsNullOrWhiteSpace( link.Text )
				? Visibility.Collapsed : Visibility.Visible;
		}

		void Detach() {
			if( _model == null )
				return;
			_model.PropertyChanged -= OnModelChanged;
			_model.Finished -= OnFinished;
			_model = null;
		}

		/// <summary>
		/// Shows the given logo in the banner, tinted with the logo's corner colour.
		/// null or an unreadable image hides the banner.
		/// </summary>
		public void SetLogo( System.Drawing.Image image ) {
			// PaintClose still runs on this path, so the close button's colour and the sheet
			// margin follow the hidden banner.
			if( image == null ) {
				Band.Visibility = Visibility.Collapsed;
				PaintClose();
				return;
			}
			// The GDI image goes to WPF as an in-memory PNG. The OnLoad cache reads the whole
			// stream during EndInit, so disposing the stream afterwards is fine. At 96 DPI the
			// logo is shown at one unit per pixel.
			try {
				BitmapImage source = new BitmapImage();
				using( MemoryStream stream = new MemoryStream() ) {
					using( System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap( image ) ) {
						bitmap.SetResolution( 96f, 96f );
						bitmap.Save( stream, System.Drawing.Imaging.ImageFormat.Png );
						stream.Position = 0;
						source.BeginInit();
						source.CacheOption = BitmapCacheOption.OnLoad;
						source.StreamSource = stream;
						source.EndInit();
					}
				}
				source.Freeze();
				Logo.Source = source;

				// Tinting needs a Bitmap whose top-left pixel is fully opaque; otherwise Band
				// keeps the background it already had.
				System.Drawing.Bitmap sized = image as System.Drawing.Bitmap;
				if( sized != null && sized.Width > 0 && sized.Height > 0 ) {
					System.Drawing.Color corner = sized.GetPixel( 0, 0 );
					if( corner.A == 255 ) {
						SolidColorBrush band = new SolidColorBrush(
							Color.FromRgb( corner.R, corner.G, corner.B ) );
						band.Freeze();
						Band.Background = band;
					}
				}
				Band.Visibility = Visibility.Visible;
			} catch( Exception ) {
				Band.Visibility = Visibility.Collapsed;
			}
			PaintClose();
		}

		/// <summary>
		/// Framed, with its own close button, and rising in when loaded.
		/// </summary>
		public bool IsCard { get { return _card; } }
		/// <summary>
		/// Loaded checks _card, so the rise plays only if this is called before the page is loaded.
		/// </summary>
		public void ShowAsCard() {
			_card = true;
			Frame.BorderThickness = new Thickness( 1 );
			CloseX.Visibility = Visibility.Visible;
			PaintClose();
		}

		/// <summary>
		/// Example: a white banner counts as light, so the button gets OnLightBanner. With no
		/// banner, a resource reference keeps the button on the theme's TextDimBrush as the theme
		/// changes. A card without a banner gets a top margin of 48 instead of 26.
		/// </summary>
		void PaintClose() {
			bool banner = Band.Visibility == Visibility.Visible;
			if( banner ) {
				SolidColorBrush band = Band.Background as SolidColorBrush;
				CloseX.Foreground = band != null && IsLight( band.Color ) ? OnLightBanner : OnDarkBanner;
			} else {
				CloseX.SetResourceReference( Control.ForegroundProperty, "TextDimBrush" );
			}
			Sheet.Margin = new Thickness( 36, _card && !banner ? 48 : 26, 36, 0 );
		}

		/// <summary>
		/// Whether a background colour is light enough to want dark writing, by its
		/// relative luminance.
		/// </summary>
		public static bool IsLight( Color color ) {
			// This is the WCAG relative luminance formula. At 0.179 the contrast against black
			// equals that against white: (L+0.05)/0.05 = 1.05/(L+0.05) gives L ≈ 0.179. Example:
			// grey 128 gives s = 0.502, then linear ≈ 0.216 on every channel, so luminance 0.216 >
			// 0.179 and the colour counts as light.
			Func<byte, double> linear = c => {
				double s = c / 255.0;
				return s <= 0.03928 ? s / 12.92 : Math.Pow( ( s + 0.055 ) / 1.055, 2.4 );
			};
			double luminance = 0.2126 * linear( color.R ) + 0.7152 * linear( color.G ) + 0.0722 * linear( color.B );
			return luminance > 0.179;
		}

		static SolidColorBrush Frozen( Color color ) {
			SolidColorBrush brush = new SolidColorBrush( color );
			brush.Freeze();
			return brush;
		}

		/// <summary>
		/// The content comes up eight pixels, easing out.
		/// </summary>
		void Rise() {
			// Follows the system setting for client-area animations; with it off, the content
			// simply stays in place.
			if( !SystemParameters.ClientAreaAnimation )
				return;
			TranslateTransform slide = new TranslateTransform( 0, 8 );
			Body.RenderTransform = slide;
			slide.BeginAnimation( TranslateTransform.YProperty, new DoubleAnimation( 0, TimeSpan.FromMilliseconds( 180 ) ) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } } );
		}

		/// <summary>
		/// A second call does nothing. Detach runs before the password boxes are cleared, so their
		/// change events find _model null and leave the model's password untouched.
		/// </summary>
		public void Dispose() {
			if( _disposed )
				return;
			_disposed = true;
			Detach();
			PasswordBox.Clear();
			RevealBox.Clear();
			ModernThemeService.Changed -= OnThemeChanged;
			ModernThemeService.Unregister( Resources );
			ModernFontService.Changed -= OnFontChanged;
			ModernFontService.Unregister( Resources );
		}

		void OnFinished( bool accepted ) {
			// The handler is copied first so the null check and the call see the same delegate.
			Action<bool> requested = CloseRequested;
			if( requested != null )
				requested( accepted );
		}

		/// <summary>
		/// Each case writes a control only when it differs from the model, and under WithoutSync,
		/// so the control's change event doesn't write back into the model.
		/// </summary>
		void OnModelChanged( object sender, PropertyChangedEventArgs e ) {
			if( _disposed )
				return;
			switch( e.PropertyName ) {
				case "Error":
					ShowError();
					break;
				case "UserName":
					if( _model != null && UserBox.Text != _model.UserName )
						WithoutSync( delegate { UserBox.Text = _model.UserName; } );
					break;
				case "Password":
					if( _model != null )
						WithoutSync( delegate {
							if( PasswordBox.Password != _model.Password )
								PasswordBox.Password = _model.Password;
							if( RevealBox.Text != _model.Password )
								RevealBox.Text = _model.Password;
						} );
					break;
				case "SavePassword":
					if( _model != null && SaveBox.IsChecked != _model.SavePassword )
						WithoutSync( delegate { SaveBox.IsChecked = _model.SavePassword; } );
					break;
			}
		}

		/// <summary>
		/// Restores the earlier flag value instead of false, so it stays correct when nested inside
		/// another write done under _syncing.
		/// </summary>
		void WithoutSync( Action change ) {
			bool earlier = _syncing;
			_syncing = true;
			try {
				change();
			} finally {
				_syncing = earlier;
			}
		}

		/// <summary>
		/// The model is written first, then the other box is mirrored. The change events those
		/// writes raise return at once because _syncing is set.
		/// </summary>
		void PasswordTyped( string password ) {
			if( _syncing || _model == null )
				return;
			_syncing = true;
			try {
				_model.Password = password;
				if( PasswordBox.Password != password )
					PasswordBox.Password = password;
				if( RevealBox.Text != password )
					RevealBox.Text = password;
			} finally {
				_syncing = false;
			}
		}

		/// <summary>
		/// The error box and the plain message take turns: when the model has an error, the message
		/// is hidden.
		/// </summary>
		void ShowError() {
			if( _model == null )
				return;
			ErrorText.Text = _model.Error;
			ErrorBox.Visibility = _model.HasError ? Visibility.Visible : Visibility.Collapsed;
			Message.Visibility = _model.HasError ? Visibility.Collapsed : Visibility.Visible;
		}

		void Submit() {
			if( _model == null )
				return;
			if( !_model.Submit() )
				FocusProblem();
		}

		/// <summary>
		/// A rejected submit puts the cursor where the problem is - user name first,
		/// otherwise the password box.
		/// </summary>
		void FocusProblem() {
			// The user-name box takes the focus when its text is blank or exactly "DEMO";
			// otherwise the visible password field does.
			if( string.IsNullOrWhiteSpace( UserBox.Text ) || UserBox.Text == "DEMO" ) {
				UserBox.Focus();
				UserBox.SelectAll();
			} else
				FocusPassword();
		}

		Control PasswordField() {
			// The reveal box is the live field only while the eye toggle is checked.
			return EyeButton.IsChecked == true ? (Control)RevealBox : PasswordBox;
		}

		void FocusPassword() {
			Control field = PasswordField();
			field.Focus();
			PasswordBox hidden = field as PasswordBox;
			if( hidden != null )
				hidden.SelectAll();
			else
				( (TextBox)field ).SelectAll();
		}

		/// <summary>
		/// Moves the caret to the end of the password; PasswordBox has no public way
		/// to do so.
		/// </summary>
		static void CaretToEnd( PasswordBox box ) {
			try {
				// Looks up PasswordBox's non-public instance Select and calls it with (length, 0),
				// which leaves an empty selection after the last character. If the method is not
				// found, nothing happens.
				MethodInfo select = typeof( PasswordBox ).GetMethod( "Select",
					BindingFlags.NonPublic | BindingFlags.Instance );
				if( select != null )
					select.Invoke( box, new object[] { box.Password.Length, 0 } );
			} catch( Exception ) {
				// failing here only loses the caret position
			}
		}

		/// <summary>
		/// Swaps the hidden and the plain password box; keyboard focus follows to the
		/// one that is shown.
		/// </summary>
		void ShowPassword( bool show ) {
			if( _disposed )
				return;
			// Focus is read before the boxes swap visibility, because collapsing the focused box
			// takes its focus away.
			bool focussed = PasswordBox.IsKeyboardFocused || RevealBox.IsKeyboardFocused;
			// Showing copies the hidden password into the plain box; hiding copies it back only
			// when the two differ.
			WithoutSync( delegate {
				if( show )
					RevealBox.Text = PasswordBox.Password;
				else if( PasswordBox.Password != RevealBox.Text )
					PasswordBox.Password = RevealBox.Text;
			} );
			RevealBox.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
			PasswordBox.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
			string tip = _model == null ? "" : show ? _model.Text.HidePassword : _model.Text.ShowPassword;
			EyeButton.ToolTip = tip;
			AutomationProperties.SetName( EyeButton, tip );
			// The caret is set even when focus does not return, so the hidden box is ready when
			// the user comes back to it.
			if( !show )
				CaretToEnd( PasswordBox );
			if( focussed ) {
				Control field = PasswordField();
				field.Focus();
				TextBox text = field as TextBox;
				if( text != null ) text.CaretIndex = text.Text.Length;
			}
		}

		public void FocusFirst() {
			// Queued at Input priority so it runs after the pending load and layout work; a page
			// disposed in the meantime is skipped.
			Dispatcher.BeginInvoke( (Action) delegate {
				if( _disposed )
					return;
				if( string.IsNullOrEmpty( UserBox.Text ) ) {
					UserBox.Focus();
					UserBox.SelectAll();
				} else
					FocusPassword();
			}, System.Windows.Threading.DispatcherPriority.Input );
		}

		void OnPreviewKeyDown( object sender, KeyEventArgs e ) {
			if( _model == null )
				return;
			// Enter on a focused button clicks that button, so Enter on Cancel cancels; Enter
			// anywhere else submits. Escape always gives up.
			if( e.Key == Key.Escape ) {
				e.Handled = true;
				_model.GiveUp();
			} else if( e.Key == Key.Enter || e.Key == Key.Return ) {
				Button focused = Keyboard.FocusedElement as Button;
				e.Handled = true;
				if( focused != null )
					focused.RaiseEvent( new RoutedEventArgs( Button.ClickEvent ) );
				else
					Submit();
			}
		}

		/// <summary>
		/// What the content needs at <paramref name="width"/> - the host sizes its
		/// window to it.
		/// </summary>
		public double DesiredHeight( double width ) {
			// A fresh measure of the whole tree, with unlimited height, makes DesiredSize report
			// the full content height for this width.
			InvalidateMeasureDeep( this );
			Measure( new Size( width, double.PositiveInfinity ) );
			return DesiredSize.Height;
		}

		public event Action<double> RoomNeeded;

		/// <summary>
		/// Tells the host how much more height the content wants, once layout has
		/// settled, while there is at least half a pixel to scroll.
		/// </summary>
		void OnScrollChanged( object sender, ScrollChangedEventArgs e ) {
			// Only extent or viewport changes count. The report is deferred to Background
			// priority, so it runs after layout and is checked again then. Example: with 0.3 left
			// to scroll nothing is raised; with 40 left, RoomNeeded gets 40.
			if( _disposed || e.ExtentHeightChange == 0 && e.ViewportHeightChange == 0 )
				return;
			if( Scroll.ScrollableHeight < 0.5 )
				return;
			Dispatcher.BeginInvoke( (Action) delegate {
				if( _disposed || Scroll.ScrollableHeight < 0.5 )
					return;
				Action<double> needed = RoomNeeded;
				if( needed != null )
					needed( Scroll.ScrollableHeight );
			}, System.Windows.Threading.DispatcherPriority.Background );
		}

		/// <summary>
		/// Marks the whole visual tree for a new measure, so a new width is really
		/// measured again.
		/// </summary>
		static void InvalidateMeasureDeep( DependencyObject element ) {
			// Walks the visual tree depth-first, invalidating each UIElement it finds.
			UIElement ui = element as UIElement;
			if( ui != null )
				ui.InvalidateMeasure();
			int count = System.Windows.Media.VisualTreeHelper.GetChildrenCount( element );
			for( int i = 0; i < count; ++i )
				InvalidateMeasureDeep( System.Windows.Media.VisualTreeHelper.GetChild( element, i ) );
		}

		void OnThemeChanged( object sender, EventArgs e ) {
			// Theme changes are queued onto this page's dispatcher and skipped once the page is
			// disposed.
			Dispatcher.BeginInvoke( (Action) delegate {
				if( !_disposed )
					RefreshColors();
			} );
		}

		void RefreshColors() {
			// Repainting is left to the host: this only raises ColorsChanged.
			Action changed = ColorsChanged;
			if( changed != null )
				changed();
		}

		/// <summary>
		/// Raised when the theme's colours change, so the host can repaint what it owns.
		/// </summary>
		public event Action ColorsChanged;

		public ModernPalette ThemePalette { get { return ModernThemeService.PaletteFor( Resources ); } }

		public System.Drawing.Color BackgroundColor {
			get {
				// Alpha is dropped. When the palette has no SolidColorBrush under BgBrush, a fixed
				// colour is returned instead.
				SolidColorBrush background = ThemePalette[ "BgBrush" ] as SolidColorBrush;
				return background == null
					? System.Drawing.Color.FromArgb( 5, 8, 11 )
					: System.Drawing.Color.FromArgb(
						background.Color.R, background.Color.G, background.Color.B );
			}
		}

		void OnFontChanged( object sender, EventArgs e ) {
			Dispatcher.BeginInvoke( (Action) delegate {
				if( !_disposed )
					ApplyFont();
			} );
		}

		public double FontScale {
			get {
				object value = Resources[ "AppFontScale" ];
				// A missing, non-double or non-positive value counts as scale 1.
				return value is double && (double) value > 0 ? (double) value : 1;
			}
		}

		/// <summary>
		/// The page's type sizes, restated through the font scale.
		/// </summary>
		void ApplyFont() {
			// Example: scale 1.25 gives 11 → 13.8, 22 → 27.5, 38 → 48 and 42 → 52. Math.Round
			// sends midpoints to the even value, so 47.5 becomes 48 but 52.5 becomes 52.
			double scale = FontScale;
			Resources[ "Lg.SmallFont" ] = Math.Round( 11 * scale, 1 );
			Resources[ "Lg.TitleFont" ] = Math.Round( 22 * scale, 1 );
			Resources[ "Lg.FieldHeight" ] = Math.Round( 38 * scale );
			Resources[ "Lg.NoticeHeight" ] = Math.Round( 42 * scale );
		}
	}
}
