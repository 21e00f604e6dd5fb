using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using CyleNia.TIProGUI.ModernTheme;
using WinForms = System.Windows.Forms;

namespace CyleNia.TIProGUI.ToolbarV2 {
	/// <summary>
	/// <para>
	/// Puts the WPF toolbar (<see cref="ToolbarV2View"/>) on top of the main form and switches back to the menu bar the
	/// form builds for itself. The menu bar is hidden rather than removed, so everything that looks for it keeps
	/// finding it; the toolbar drives the same real menu items.
	/// </para>
	/// <para>
	/// It can be turned off while the program is running and turned on again. To put it back to the classic menu bar:
	/// call <see cref="TurnOff"/>.
	/// </para>
	/// <para>
	/// When it starts is decided in this order: the <c>TIPRO_TOOLBAR_V2</c> environment variable (<c>1</c> turns it on,
	/// <c>0</c> keeps the classic menu bar), then the TOOLBAR_V2 key of the startup configuration (see <see cref="ToolbarStartup"/>),
	/// then the choice saved from the Tools menu, and finally the default. Every decision is written to the support log
	/// together with where it came from.
	/// </para>
	/// </summary>
	public sealed class ToolbarV2Host : IDisposable {
		/// <summary>
		/// The form, its own menu bar and the saved-choice store are fixed for the host's life;
		/// only the bar's pieces come and go.
		/// </summary>
		readonly WinForms.Form _form;
		readonly WinForms.MenuStrip _classic;
		readonly IToolbarChoice _choice;

		/// <summary>The item in the Tools menu that shows whether the new bar is on and turns it on or off.</summary>
		readonly WinForms.ToolStripMenuItem _switch;

		/// <summary>
		/// Set together in TurnOn and cleared together in Undo; _element being non-null is what
		/// IsOn means.
		/// </summary>
		ToolbarModel _model;
		ToolbarV2View _view;
		ElementHost _element;

		/// <summary>
		/// The status band that is hidden while the new bar is on, or <c>null</c> when there is no band to hide.
		/// </summary>
		WinForms.Control _band;
		/// <summary>
		/// Whether the status band stays under the bar, from the <c>STATUS_BAND</c> node of the configuration
		/// (see <see cref="ToolbarStartup"/>).
		/// </summary>
		bool _keepBand;
		/// <summary>
		/// Taken when the band is hidden and given back when it is shown again, so the window
		/// returns to the size it had.
		/// </summary>
		System.Drawing.Size _minimumBefore;
		System.Drawing.Size _maximumBefore;
		int _heightBefore;
		/// <summary>
		/// A failure while holding the window to the bar's height is logged once.
		/// </summary>
		bool _slimFailureLogged;

		/// <summary>
		/// The maximum width used while the window is held to the bar's height, when the form had no maximum width.
		/// </summary>
		const int NoWidthLimit = 32767;

		public const string EnvironmentVariable = "TIPRO_TOOLBAR_V2";
		public const string QuantTitle = "TIQ - The AI Trading Platform";

		/// <summary>
		/// Like _slimFailureLogged: a failing snapping component is logged once, not on every
		/// resize.
		/// </summary>
		bool _snapPublishFailureLogged;
		/// <summary>Remembered so the same height report is not logged twice in a row.</summary>
		string _lastHeightReport;
		/// <summary>
		/// The bar's height before it is aligned to whole screen pixels, kept for the log.
		/// </summary>
		int _wantedHeight;

		/// <summary>
		/// The mark the window carries as its small icon while the bar is on. Rendered here, not loaded, so it can follow
		/// the theme and a later theme change can put a new one in its place.
		/// </summary>
		IntPtr _markIcon = IntPtr.Zero;
		/// <summary>
		/// Whether the host has hooked HandleCreated and owns _markIcon; FollowMark and ReleaseMark
		/// check it so neither runs twice.
		/// </summary>
		bool _wearsMark;

		const int WM_SETICON = 0x0080;
		const int ICON_SMALL = 0;

		const uint MONITOR_DEFAULTTOPRIMARY = 1;
		const int MDT_EFFECTIVE_DPI = 0;
		const uint StandardDpi = 96;
		/// <summary>
		/// Win32 pseudo-handles for the per-monitor awareness contexts; V2 is tried first, and if
		/// the call returns zero the older context is tried.
		/// </summary>
		static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);
		static readonly IntPtr PerMonitorAware = new IntPtr(-3);

		[DllImport("user32.dll")]
		static extern IntPtr GetThreadDpiAwarenessContext();

		[DllImport("user32.dll")]
		static extern int GetAwarenessFromDpiAwarenessContext(IntPtr context);

		[DllImport("user32.dll")]
		static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

		[DllImport("user32.dll")]
		static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

		[DllImport("shcore.dll")]
		static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint dpiX, out uint dpiY);

		[DllImport("user32.dll")]
		static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

		double _monitorScale = 1;

		ToolbarV2Host(WinForms.Form form, WinForms.MenuStrip classic, IToolbarChoice choice, WinForms.ToolStripMenuItem switchItem) {
			_form = form;
			_classic = classic;
			_choice = choice;
			_switch = switchItem;
			Notify = DefaultNotify;
			// The static factory is read on every call rather than once here, so a factory set
			// after the host is made still applies.
			CreateView = model => DefaultViewFactory != null ? DefaultViewFactory(model) : new ToolbarV2View(model);
		}

		/// <summary>The view every new host creates, when set; otherwise <see cref="ToolbarV2View"/>.</summary>
		public static Func<ToolbarModel, ToolbarV2View> DefaultViewFactory { get; set; }

		/// <summary>The title the main window shows: its own name, or the product title while the bar is on.</summary>
		public static string TitleName(string name, bool barIsOn) {
			if (!barIsOn) return name;
			return QuantTitle;
		}

		public bool IsOn => _element != null;

		public ToolbarV2View View => _view;

		public ElementHost Element => _element;

		/// <summary>Who to tell about a problem: a function rather than <see cref="MessageBox"/>, so a test can answer
		/// the question instead of a window.</summary>
		public Action<string> Notify { get; set; }

		/// <summary>
		/// The part that turns the model into the view: <see cref="ToolbarV2View"/> by default, or a test's own view.
		/// </summary>
		public Func<ToolbarModel, ToolbarV2View> CreateView { get; set; }

		/// <summary>
		/// A null choice means nothing is read or saved. With onlyToolbar the switch is left out of
		/// the Tools menu and the bar is always wanted, because there is no classic bar to go back
		/// to.
		/// </summary>
		public static ToolbarV2Host Attach(WinForms.Form form, WinForms.MenuStrip classic, WinForms.ToolStripMenuItem toolsMenu, IToolbarChoice choice, ToolbarStartup startup = null, bool onlyToolbar = false) {
			if (form == null) throw new ArgumentNullException("form");
			if (classic == null) throw new ArgumentNullException("classic");
			startup = startup ?? ToolbarStartup.None;
			WinForms.ToolStripMenuItem switchItem = new WinForms.ToolStripMenuItem("Toolbar v2") { CheckOnClick = false };
			ToolbarV2Host host = new ToolbarV2Host(form, classic, choice, switchItem);
			switchItem.Click += (s, e) => host.Toggle();
			if (toolsMenu != null && !onlyToolbar)
				toolsMenu.DropDownItems.Add(switchItem);
			if (startup.ApplyColors())
				ToolbarLog.Info("startup: colors from the configuration - theme " + (startup.Theme ?? "unchanged") + ", accent " + (startup.Accent ?? "unchanged"));
			// A missing STATUS_BAND node counts as false, so the band is hidden with the bar.
			host._keepBand = startup.StatusBandShown.GetValueOrDefault();
			if (startup.StatusBandShown.HasValue)
				ToolbarLog.Info("startup: the status band " + (host._keepBand ? "stays under the bar" : "is hidden with the bar") + ", from the configuration");

			bool wanted = false;
			string source;
			string variable = Environment.GetEnvironmentVariable(EnvironmentVariable);
			if (onlyToolbar) {
				wanted = true;
				source = "it is the only toolbar";
				if (variable == "0")
					ToolbarLog.Info("startup: the TIPRO_TOOLBAR_V2 environment variable asks for the classic toolbar; there is none to go back to, so it is ignored");
				if (startup.On == false)
					ToolbarLog.Info("startup: the TOOLBAR_V2 node of the configuration asks for the classic toolbar; there is none to go back to, so it is ignored");
			} else if (variable == "1" || variable == "0") {
				wanted = variable == "1";
				source = "the TIPRO_TOOLBAR_V2 environment variable";
			} else if (startup.On.HasValue) {
				wanted = startup.On.Value;
				source = "the TOOLBAR_V2 node of the configuration (Custom4.xml, when the user has one)";
			} else if (choice != null) {
				source = "the choice saved from the Tools menu (the default is the WPF toolbar)";
				try {
					wanted = choice.Load();
				} catch (Exception ex) {
					ToolbarLog.Error("startup: the saved choice could not be read", ex);
					source = "default (the saved choice could not be read)";
				}
			} else {
				source = "default";
			}
			ToolbarLog.Info("startup: the WPF toolbar is " + (wanted ? "wanted" : "not wanted") + ", decided by " + source);
			// A failed start at launch leaves the saved choice alone, so one bad start does not
			// switch the user back for good.
			if (wanted && !host.TurnOn())
				ToolbarLog.Info("startup: the WPF toolbar could not be turned on, the classic toolbar is in use; the saved choice is left as it was");
			return host;
		}

		public void Toggle() {
			if (IsOn) {
				ToolbarLog.Info("Tools menu: turning the WPF toolbar off");
				TurnOff();
				// The choice is saved only after the switch is done, and a failed TurnOn saves
				// nothing.
				Remember(false);
				return;
			}
			ToolbarLog.Info("Tools menu: turning the WPF toolbar on");
			if (TurnOn()) {
				Remember(true);
				return;
			}
			SafeNotify("The new toolbar could not be started, so CyleNia Pro is staying with the classic one. The reason is in the support log.");
		}

		public bool TurnOn() {
			if (IsOn) return true;
			ToolbarModel model = null;
			ToolbarV2View view = null;
			ElementHost element = null;
			bool added = false;
			try {
				model = new ToolbarModel(_classic, _form);
				view = CreateView(model);
				// The back colour is the theme's chrome colour so the host shows no band of
				// another colour behind the WPF bar.
				element = new ElementHost { Dock = WinForms.DockStyle.Top, Child = view, BackColor = ChromeColor() };
				_model = model;
				_view = view;
				_element = element;
				model.FontChanged += OnFontChanged;
				_form.DpiChanged += OnDpiChanged;
				ModernThemeService.Changed += OnThemeChanged;
				view.HostScale = () => HostScaleOf(_form);
				// Captures this element, not _element, so the view still maps points while Undo is
				// clearing the fields.
				view.HostPointToScreen = p => element.PointToScreen(p);
				_form.Controls.Add(element);
				added = true;
				// The bar takes the classic bar's place in the z-order, so docking puts it where
				// the menu bar was.
				int index = _form.Controls.GetChildIndex(_classic, false);
				if (index >= 0)
					_form.Controls.SetChildIndex(element, index);
				// The view is scaled first, because FitHeight reads BarHeight.
				view.ApplyHostScale();
				FitHeight();
				_classic.Visible = false;
				// Clearing _band here means ShowBand has nothing to restore for a kept band.
				if (_keepBand)
					_band = null;
				else
					HideBand();
				_switch.Checked = true;
				ToolbarLog.Info("the WPF toolbar is on: " + model.Entries.Count.ToString() + " menus and buttons, " + element.Height.ToString()
					+ " px high (wanted " + _wantedHeight.ToString() + ", monitor scale " + _monitorScale.ToString() + "), theme " + ModernThemeService.Current.Name
					+ (_keepBand ? ", status band kept (STATUS_BAND in the configuration)" : _band == null ? ", no status band found" : ", status band hidden"));
				FollowTitleBar();
				return true;
			} catch (Exception ex) {
				ToolbarLog.Error("turning the WPF toolbar on failed; putting the form back as it was", ex);
				// Undo also handles a half-built state: any of model, view or element may be null,
				// and added says whether the element reached the form.
				Undo(model, view, element, added);
				return false;
			}
		}

		public void TurnOff() {
			if (!IsOn) return;
			// Asks the form rather than trusting a flag, because the element may have been taken
			// out of it elsewhere.
			Undo(_model, _view, _element, _form.Controls.Contains(_element));
			ToolbarLog.Info("the WPF toolbar is off; the classic toolbar is showing");
		}

		public void Dispose() {
			TurnOff();
		}

		void FollowTitleBar() {
			try {
				ModernTitleBar.Follow(_form);
			} catch (Exception ex) {
				ToolbarLog.Error("the main window's title bar could not be put in the theme's colors (the bar itself is on)", ex);
			}
			FollowMark();
		}

		void ReleaseTitleBar() {
			try {
				ModernTitleBar.Reset(_form);
			} catch (Exception ex) {
				ToolbarLog.Error("the main window's title bar could not be given back to the system's colors", ex);
			}
			ReleaseMark();
		}

		/// <summary>
		/// Every step is in one try so a failure cannot leave the host looking on; the finally
		/// always clears the fields and unchecks the switch.
		/// </summary>
		void Undo(ToolbarModel model, ToolbarV2View view, ElementHost element, bool added) {
			ReleaseTitleBar();
			try {
				ModernThemeService.Changed -= OnThemeChanged;
				_form.DpiChanged -= OnDpiChanged;
				if (model != null)
					model.FontChanged -= OnFontChanged;
				// The band and its size limits come back before the menu bar is shown and the
				// element is removed.
				ShowBand();
				_classic.Visible = true;
				if (added && element != null)
					_form.Controls.Remove(element);
				if (view != null)
					view.Detach();
				if (element != null) {
					// The view is taken off the host before the host is disposed, so disposing
					// does not dispose the view with it.
					element.Child = null;
					element.Dispose();
				}
				if (model != null)
					model.Dispose();
			} catch (Exception ex) {
				ToolbarLog.Error("putting the classic toolbar back also failed", ex);
			} finally {
				_element = null;
				_view = null;
				_model = null;
				_switch.Checked = false;
			}
		}

		/// <summary>
		/// The band is whichever direct child of the form holds the first TickPanel; null when
		/// there is none or it is not under this form.
		/// </summary>
		WinForms.Control FindBand() {
			TickPanel tickPanel = FindFirst<TickPanel>(_form);
			if (tickPanel == null) return null;
			WinForms.Control control = tickPanel;
			while (control.Parent != null && control.Parent != _form)
				control = control.Parent;
			if (control.Parent != _form) return null;
			return control;
		}

		/// <summary>
		/// Depth-first in Controls order, so the first match in that order wins.
		/// </summary>
		static T FindFirst<T>(WinForms.Control root) where T : WinForms.Control {
			foreach (WinForms.Control child in root.Controls) {
				T found = (child as T) ?? FindFirst<T>(child);
				if (found != null) return found;
			}
			return null;
		}

		void HideBand() {
			_band = FindBand();
			if (_band == null) return;
			// The size before and the limits before are saved only when a band exists, because
			// ShowBand restores them only then.
			_heightBefore = _form.Height;
			_minimumBefore = _form.MinimumSize;
			_maximumBefore = _form.MaximumSize;
			_band.Visible = false;
			// These fire again at handle creation and first show, when the window's border and
			// client sizes are known, so the height is fitted again.
			_form.HandleCreated += OnFormReady;
			_form.Shown += OnFormReady;
			ApplySlim();
		}

		void ApplySlim() {
			if (_band == null || _element == null) return;
			try {
				// A maximized or minimized window is left alone; its height is taken up again on
				// the next FitHeight.
				if (_form.WindowState != WinForms.FormWindowState.Normal) return;
				// Frame height plus the bar: e.g. 600 high with a 560 client area and a 40 px bar
				// gives 80, so the client area holds only the bar.
				int height = _form.Height - _form.ClientSize.Height + _element.Height;
				int heightBefore = _form.Height;
				// A maximum width of 0 means no limit in WinForms, but with a height set a width
				// is needed, so the widest value is used.
				_form.MaximumSize = new System.Drawing.Size(_maximumBefore.Width == 0 ? NoWidthLimit : _maximumBefore.Width, height);
				_form.MinimumSize = new System.Drawing.Size(_minimumBefore.Width, height);
				if (_form.Height != height)
					_form.Height = height;
				if (_form.Height != heightBefore)
					PublishSnapBounds();
			} catch (Exception ex) {
				// A failure is logged once per host, because this runs on every font, DPI and
				// form-ready event.
				if (_slimFailureLogged) return;
				_slimFailureLogged = true;
				ToolbarLog.Error("holding the window to the bar's height failed (the window keeps the height it has; not logged again)", ex);
			}
		}

		void OnFormReady(object sender, EventArgs e) {
			FitHeight();
		}

		void ShowBand() {
			if (_band == null) return;
			_form.HandleCreated -= OnFormReady;
			_form.Shown -= OnFormReady;
			_band.Visible = true;
			_form.MaximumSize = _maximumBefore;
			_form.MinimumSize = _minimumBefore;
			// The window only grows back; a window the user made taller meanwhile keeps its
			// height.
			if (_form.WindowState == WinForms.FormWindowState.Normal && _form.Height < _heightBefore)
				_form.Height = _heightBefore;
			_band = null;
			PublishSnapBounds();
		}

		/// <summary>
		/// Called after the status band's place in the window's bounds changes, so a component that follows the window
		/// (window snapping) can be told the window is a different height. Failure is logged once.
		/// </summary>
		public Action SnapBoundsPublisher { get; set; }

		void PublishSnapBounds() {
			try {
				SnapBoundsPublisher?.Invoke();
			} catch (Exception ex) {
				if (_snapPublishFailureLogged) return;
				_snapPublishFailureLogged = true;
				ToolbarLog.Error("telling the window-snapping component the main window's new size failed (windows may snap to its old edge; not logged again)", ex);
			}
		}

		void Remember(bool on) {
			if (_choice == null) return;
			try {
				_choice.Save(on);
			} catch (Exception ex) {
				ToolbarLog.Error("the choice of toolbar could not be saved (the bar still switched)", ex);
			}
		}

		void SafeNotify(string text) {
			try {
				Notify?.Invoke(text);
			} catch (Exception ex) {
				ToolbarLog.Error("telling the user failed", ex);
			}
		}

		void DefaultNotify(string text) {
			MessageBox.Show(_form, text, "CyleNia Pro", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
		}

		void FitHeight() {
			if (_element == null || _view == null) return;
			double scale = HostScaleOf(_form);
			// e.g. a 30 px bar at a scale of 1.25 wants ceil(37.5) = 38 px.
			_wantedHeight = (int)Math.Ceiling(_view.BarHeight * scale);
			_monitorScale = 1;
			try {
				if (DesktopScaleOf != null)
					_monitorScale = DesktopScaleOf(_form);
			} catch (Exception ex) {
				ToolbarLog.Error("reading the monitor's scale failed (the bar keeps its height)", ex);
			}
			_element.Height = AlignedHeight(_wantedHeight, _monitorScale);
			ApplySlim();
			ReportHeight();
		}

		void ReportHeight() {
			if (_form == null || !_form.IsHandleCreated) return;
			string report = HeightReport(_element.Height, _wantedHeight, _monitorScale, _form.ClientSize.Height);
			// The same report in a row is dropped, so repeated form events do not fill the log.
			if (report == _lastHeightReport) return;
			_lastHeightReport = report;
			ToolbarLog.Info(report);
		}

		public static string HeightReport(int bar, int wanted, double scale, int client) {
			double screenPixels = client * scale;
			// A scale up to 1.0001 counts as no stretch. Otherwise, e.g. a 401 px client area at
			// 1.5 is 601.5 screen pixels, not a whole number.
			bool whole = scale <= 1.0001 || Math.Abs(screenPixels - Math.Round(screenPixels)) < 1e-6;
			return "the bar is " + bar.ToString() + " px high (wanted " + wanted.ToString() + ", monitor scale " + scale.ToString()
				+ "); the window's client area is " + client.ToString() + " px high"
				+ (whole ? ", a whole number of screen pixels at that scale"
					: ", NOT a whole number of screen pixels: Windows stretches the bar by "
						+ (Math.Floor(screenPixels + 0.5) / client).ToString("0.0000", CultureInfo.InvariantCulture)
						+ " instead of " + scale.ToString(CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// The smallest height from <paramref name="height"/> up that is a whole number of screen pixels when stretched
		/// by <paramref name="stretch"/>; the height itself when there is none within 100 pixels.
		/// </summary>
		public static int AlignedHeight(int height, double stretch) {
			// No stretch, NaN or a non-positive height leaves the height as it is.
			if (height <= 0 || double.IsNaN(stretch) || stretch <= 1.0001) return height;
			// e.g. 38 at 1.25 is 47.5 and 39 is 48.75, so 40 (exactly 50) is returned.
			for (int candidate = height; candidate < height + 100; candidate++) {
				if (Math.Abs(candidate * stretch - Math.Round(candidate * stretch)) < 1e-6)
					return candidate;
			}
			return height;
		}

		/// <summary>
		/// The scale the bar is laid out at: the form's own DPI scale, or the monitor's when the process is DPI-aware and
		/// that is larger.
		/// </summary>
		public static double HostScaleOf(Form form) {
			double formScale = form == null ? 1 : form.DeviceDpi / 96.0;
			double sharpScale = 1;
			try {
				sharpScale = SharpScaleOf == null ? 1 : SharpScaleOf(form);
			} catch (Exception ex) {
				ToolbarLog.Error("reading the screen's scale for a DPI-aware process failed (the bar keeps the form's scale)", ex);
			}
			// Written so that a NaN sharp scale falls back to the form's scale.
			if (!(sharpScale > formScale)) return formScale;
			return sharpScale;
		}

		static double SharpScaleFromWindows(Form form) {
			try {
				// An awareness of 0 is unaware; such a process gets no sharp scale, and
				// StretchFromWindows covers that case instead.
				if (GetAwarenessFromDpiAwarenessContext(GetThreadDpiAwarenessContext()) == 0) return 1;
				IntPtr monitor = MonitorFromWindow(form != null && form.IsHandleCreated ? form.Handle : IntPtr.Zero, MONITOR_DEFAULTTOPRIMARY);
				uint dpiX, dpiY;
				// A DPI below 96, or a failing call, counts as no scaling.
				if (monitor == IntPtr.Zero || GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out dpiX, out dpiY) != 0 || dpiX < StandardDpi) return 1;
				return dpiX / (double)StandardDpi;
			} catch (Exception) {
				return 1;
			}
		}

		/// <summary>
		/// How far Windows stretches a process that is not DPI-aware: the monitor's DPI, asked in a per-monitor-aware
		/// context; 1 when the process is DPI-aware itself.
		/// </summary>
		static double StretchFromWindows(Form form) {
			try {
				// The thread's context is changed only for the monitor query and is always put
				// back in the finally, so the UI thread's awareness does not change.
				if (GetAwarenessFromDpiAwarenessContext(GetThreadDpiAwarenessContext()) != 0) return 1;
				IntPtr previous = SetThreadDpiAwarenessContext(PerMonitorAwareV2);
				if (previous == IntPtr.Zero)
					previous = SetThreadDpiAwarenessContext(PerMonitorAware);
				try {
					IntPtr monitor = MonitorFromWindow(form != null && form.IsHandleCreated ? form.Handle : IntPtr.Zero, MONITOR_DEFAULTTOPRIMARY);
					uint dpiX, dpiY;
					if (monitor == IntPtr.Zero || GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out dpiX, out dpiY) != 0 || dpiX < StandardDpi) return 1;
					return dpiX / (double)StandardDpi;
				} finally {
					if (previous != IntPtr.Zero)
						SetThreadDpiAwarenessContext(previous);
				}
			} catch (Exception) {
				return 1;
			}
		}

		void OnFontChanged(object sender, EventArgs e) {
			FitHeight();
		}

		void OnDpiChanged(object sender, DpiChangedEventArgs e) {
			if (_view != null)
				_view.ApplyHostScale();
			FitHeight();
		}

		void OnThemeChanged(object sender, EventArgs e) {
			if (_element != null)
				_element.BackColor = ChromeColor();
			WearMark();
		}

		public IntPtr MarkIcon => _markIcon;

		void FollowMark() {
			if (_wearsMark) return;
			_wearsMark = true;
			_form.HandleCreated += OnFormHandleCreated;
			if (_form.IsHandleCreated)
				OnFormHandleCreated(_form, EventArgs.Empty);
		}

		void OnFormHandleCreated(object sender, EventArgs e) {
			WearMark();
			try {
				// Set again once the message queue runs, because the form can set its own icon
				// after the handle is created and cover the mark.
				_form.BeginInvoke(new Action(WearMark));
			} catch (InvalidOperationException) {
			}
		}

		void WearMark() {
			if (!_wearsMark || _form.IsDisposed || !_form.IsHandleCreated) return;
			try {
				System.Windows.Media.Color color = (ModernThemeService.Current["TextBrush"] as System.Windows.Media.SolidColorBrush)?.Color ?? System.Windows.Media.Colors.White;
				// A new icon is sent before the old one is destroyed, so the window never holds a
				// destroyed handle.
				IntPtr icon = TiqMark.RenderIcon(color, SystemInformation.SmallIconSize.Width);
				SendMessage(_form.Handle, WM_SETICON, (IntPtr)ICON_SMALL, icon);
				if (_markIcon != IntPtr.Zero)
					TiqMark.DestroyIcon(_markIcon);
				_markIcon = icon;
			} catch (Exception ex) {
				ToolbarLog.Error("the main window's title bar could not show the CyleNia Quant mark (the bar itself is on)", ex);
			}
		}

		void ReleaseMark() {
			if (!_wearsMark) return;
			_wearsMark = false;
			_form.HandleCreated -= OnFormHandleCreated;
			try {
				Icon icon = _form.Icon;
				if (icon != null && _form.IsHandleCreated && !_form.IsDisposed) {
					// Setting the same Icon again does not resend it, so clearing it first makes
					// the form send its own icon back.
					_form.Icon = null;
					_form.Icon = icon;
				}
			} catch (Exception ex) {
				ToolbarLog.Error("the main window's own icon could not be given back", ex);
			} finally {
				if (_markIcon != IntPtr.Zero)
					TiqMark.DestroyIcon(_markIcon);
				_markIcon = IntPtr.Zero;
			}
		}

		static System.Drawing.Color ChromeColor() {
			System.Windows.Media.SolidColorBrush brush = ModernThemeService.Current["ChromeBrush"] as System.Windows.Media.SolidColorBrush;
			if (brush != null)
				return System.Drawing.Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
			// A theme with no solid ChromeBrush gives black.
			return System.Drawing.Color.Black;
		}

		/// <summary>
		/// The monitor's scale when the process is DPI-aware, otherwise 1. Swappable so a test can supply its own.
		/// </summary>
		public static Func<Form, double> SharpScaleOf = SharpScaleFromWindows;

		/// <summary>
		/// How far Windows stretches the window when the process is not DPI-aware, otherwise 1. Swappable so a test can
		/// supply its own.
		/// </summary>
		public static Func<Form, double> DesktopScaleOf = StretchFromWindows;
	}
}
