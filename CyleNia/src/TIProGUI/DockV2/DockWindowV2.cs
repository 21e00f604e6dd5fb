/*
 * Implements a docking form in the modern theme. The constructor builds a top ToolStrip bar,
 * themes the dock panel and subscribes to ModernThemeService.Changed; Dispose removes that
 * subscription. Dock panel content events and bar resizes feed RefreshBar, which decides what the
 * bar shows, and also feed the link icon refresh. Both refreshes are merged into one posted call
 * per message-loop turn. A per-dock palette and accent, when set, override the app's colors
 * through EffectivePalette and EffectiveAccent, and ApplyTheme repaints everything from them. The
 * menus are rebuilt each time they open, and the dock's colors are saved to and restored from
 * layout XML as the LINK_COLOR, OWN_THEME and OWN_ACCENT properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Xml;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.XML;
using Color = System.Windows.Media.Color;

namespace CyleNia.TIProGUI.DockV2
{
	/// <summary>
	/// A dock window drawn in the modern theme, with a bar across the top to
	/// add windows, a channel bar and the dock's own commands, and with an
	/// optional theme, accent and symbol link color of its own.
	/// </summary>
	public class DockWindowV2 : MainDockForm, IWindowTheme
	{
		/// <summary>
		/// One theme object for the dock's lifetime; ApplyTheme restyles it in place instead of
		/// replacing it.
		/// </summary>
		readonly ModernDockTheme _theme;
		readonly ToolStrip _bar;
		readonly ToolStripDropDownButton _add;
		readonly ToolStripButton _channelBar;
		readonly ToolStripLabel _hint;
		readonly ToolStripDropDownButton _more;

		/// <summary>
		/// Null here, and no value in _ownAccent, means the dock follows the app's theme.
		/// </summary>
		ModernPalette _ownPalette;
		Color? _ownAccent;
		/// <summary>
		/// Backing delegate for IWindowTheme.ThemeChanged; only SetOwn raises it, and only after a
		/// real change on a live form.
		/// </summary>
		EventHandler _themeChanged;
		/// <summary>
		/// Null until a color is set or restored; LinkColorName reports PINK then, and
		/// SaveLinkColor writes nothing.
		/// </summary>
		string _linkColor;
		/// <summary>
		/// Set while a link icon refresh is posted, so several child forms added in one burst cause
		/// a single refresh.
		/// </summary>
		bool _linkRefreshQueued;

		// Below this width the empty hint would crowd the buttons.
		const int HintMinimumBarWidth = 520;
		/// <summary>
		/// Same role as _linkRefreshQueued, but for RefreshBar.
		/// </summary>
		bool _refreshQueued;
		ContextMenuStrip _paneMenu;

		public DockWindowV2() {
			_theme = new ModernDockTheme(ModernThemeService.Current, ModernThemeService.Accent);
			DockPanelControl.Theme = _theme;
			// Float windows created from now on come from this factory; ApplyTheme can then tell
			// them to restyle.
			_theme.Extender.FloatWindowFactory = new ModernFloatWindowFactory();

			_add = new ToolStripDropDownButton("+  Add window") {
				ToolTipText = "Put a new window in this dock, or bring in one that is floating",
				Name ="AddWindow"
			};
			// The menu is filled on each opening, so the channel bar state and the list of
			// floating windows are current.
			_add.DropDownOpening += (s, e) => FillAddMenu();

			_channelBar = new ToolStripButton("Channel Bar") {Name ="ChannelBar"};
			_channelBar.Click += (s, e) => AddChannelBar();

			_hint = new ToolStripLabel("Empty. Add a window to begin.") {
				Name ="EmptyHint",
				Alignment = ToolStripItemAlignment.Left,
				Visible = false,
				ToolTipText = "Add a window from the menu at the left, send one here from its Dock button, or drag a window's tab here"
			};

			_more = new ToolStripDropDownButton("More") {
				Alignment = ToolStripItemAlignment.Right,
				ToolTipText = "Rename, duplicate or pin this dock; symbol linking; save to the cloud",
				Name ="More"
			};
			_more.DropDownOpening += (s, e) => FillMoreMenu();

			// With overflow off, items never move into an overflow menu; RefreshBar hides the hint
			// on narrow bars instead.
			_bar = new ToolStrip {
				Name ="DockBar",
				Dock = DockStyle.Top,
				GripStyle = ToolStripGripStyle.Hidden,
				CanOverflow = false,
				Padding = new Padding(6, 3, 6, 3),
				ShowItemToolTips = true
			};
			_bar.Items.AddRange(new ToolStripItem[] {
				_add,
				_channelBar,
				new ToolStripSeparator(),
				_hint,
				_more
			});
			Controls.Add(_bar);

			// A new content gets its back color, may hide the bar, and queues a bar refresh and a
			// link icon refresh.
			DockPanelControl.ContentAdded += (s, e) => {
				ColorTab(e.Content);
				HideRowForContent();
				PaneButtonsChanged();
				QueueLinkIconRefresh();
			};
			DockPanelControl.ContentRemoved += (s, e) => PaneButtonsChanged();

			_bar.Resize += (s, e) => RefreshBar();

			// Theme is applied before the first RefreshBar, so the bar is sized and colored once
			// it is first shown.
			ApplyTheme();
			RefreshBar();
			ModernThemeService.Changed += OnThemeChanged;

			ModernTitleBar.Follow(this);
		}

		public override DockLook Look
		{
			get { return DockLook.Modern; }
		}

		public string PaletteName
		{
			get { return _theme.PaletteName; }
		}

		public string LinkColorName => _linkColor ?? "PINK";

		public override string DockLinkColorName
		{
			get { return LinkColorName; }
		}

		/// <summary>
		/// Normalizes the name and compares it ordinally, so setting the same color again draws
		/// nothing. On a disposing form the value is still stored, but no icons are redrawn.
		/// </summary>
		public void SetLinkColor(string name) {
			string value = DockLinkColors.Normalize(name);
			if (string.Equals(value, _linkColor, StringComparison.Ordinal)) {
				return;
			}
			_linkColor = value;
			if (IsDisposed || Disposing) {
				return;
			}
			RefreshLinkIcons();
		}

		/// <summary>
		/// Works on a copy of ChildForms, and each form has its own try block, so one failing
		/// window does not stop the rest. Modern windows redraw themselves. Other windows are
		/// touched only when they listen on the dock window channel.
		/// </summary>
		void RefreshLinkIcons() {
			if (IsDisposed || Disposing) {
				return;
			}
			foreach (Form form in ChildForms.ToList()) {
				try {
					if (form is DockableWindowV2 window) {
						window.RefreshLinkColor();
						continue;
					}
					if (form is ISymbolLinkingChannel channel && !form.IsDisposed
						&& channel.GetLinkChannel() == SymbolLinkChannels.DockWindowChannel) {
						// The window's chooser draws its icon once, when it is
						// set; asking for the same channel again redraws it.
						channel.SetLinkChannel(SymbolLinkChannels.DockWindowChannel);
					}
				} catch (Exception ex) {
					SupportUploadLogger.LogError("a window's link icon could not be drawn again", ex);
				}
			}
			try {
				SetLinkChannelIcon();
			} catch (Exception ex) {
				SupportUploadLogger.LogError("the dock's own link icon could not be drawn again", ex);
			}
		}

		/// <summary>
		/// BeginInvoke needs a window handle, so before the handle exists the refresh runs at once
		/// rather than being posted.
		/// </summary>
		void QueueLinkIconRefresh() {
			if (_linkRefreshQueued || IsDisposed || Disposing) {
				return;
			}
			if (!IsHandleCreated) {
				RefreshLinkIconsAfterWindowsCame();
				return;
			}
			_linkRefreshQueued = true;
			BeginInvoke(new Action(() => {
				_linkRefreshQueued = false;
				RefreshLinkIconsAfterWindowsCame();
			}));
		}

		/// <summary>
		/// With no color of this dock's own, child icons already use the default, so only the
		/// dock's own icon is redrawn.
		/// </summary>
		void RefreshLinkIconsAfterWindowsCame() {
			if (_linkColor != null) {
				RefreshLinkIcons();
				return;
			}
			if (IsDisposed || Disposing) {
				return;
			}
			try {
				SetLinkChannelIcon();
			} catch (Exception ex) {
				SupportUploadLogger.LogError("the dock's own link icon could not be drawn again", ex);
			}
		}

		public void RefreshLinkIconsAfterRestore() {
			RefreshLinkIconsAfterWindowsCame();
		}

		/// <summary>
		/// Each child form that arrives queues a refresh, so it picks up this dock's link color.
		/// </summary>
		protected override void OnChildFormAdded(System.Windows.Forms.Form childForm) {
			QueueLinkIconRefresh();
		}

		public void SaveLinkColor(XmlNode layout) {
			if (layout != null && _linkColor != null) {
				// Only an explicit color is written; a layout without LINK_COLOR restores to the
				// PINK fallback.
				XmlHelper.SetProperty(layout, "LINK_COLOR", _linkColor);
			}
		}

		public void RestoreLinkColor(XmlNode layout) {
			if (layout == null) {
				return;
			}
			// A missing property is read as null and passed on to SetLinkColor for normalizing.
			SetLinkColor(XmlHelper.Property(layout, "LINK_COLOR", (string)null));
		}

		internal ModernPalette EffectivePalette
		{
			get { return _ownPalette ?? ModernThemeService.Current; }
		}

		internal Color EffectiveAccent
		{
			get { return _ownAccent ?? ModernThemeService.Accent; }
		}

		public bool HasOwnTheme => _ownPalette != null || _ownAccent.HasValue;

		public string OwnThemeName => _ownPalette?.Name;

		/// <summary>
		/// Gives null when the accent matches no named ModernAccent, so SaveOwnTheme then writes no
		/// OWN_ACCENT.
		/// </summary>
		public string OwnAccentName
		{
			get {
				if (!_ownAccent.HasValue) {
					return null;
				}
				return ModernAccent.Of(_ownAccent.Value)?.Name;
			}
		}

		public System.Drawing.Color? OwnAccentColor
		{
			get {
				if (!_ownAccent.HasValue) {
					return null;
				}
				Color accent = _ownAccent.Value;
				// Converts the WPF color to a System.Drawing color, keeping alpha.
				return System.Drawing.Color.FromArgb(accent.A, accent.R, accent.G, accent.B);
			}
		}

		string IWindowTheme.ThemeName
		{
			get { return OwnThemeName; }
		}

		System.Drawing.Color? IWindowTheme.AccentColor
		{
			get { return OwnAccentColor; }
		}

		event EventHandler IWindowTheme.ThemeChanged
		{
			add { _themeChanged += value; }
			remove { _themeChanged -= value; }
		}

		/// <summary>
		/// Palettes are compared by reference. A changed pair is stored even while disposing, but
		/// it is then neither applied nor announced.
		/// </summary>
		public void SetOwn(ModernPalette palette, Color? accent)
		{
			if (ReferenceEquals(palette, _ownPalette) && accent == _ownAccent) {
				return;
			}
			_ownPalette = palette;
			_ownAccent = accent;
			if (IsDisposed || Disposing) {
				return;
			}
			ApplyTheme();
			_themeChanged?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Blank or whitespace names mean null, which is "follow the app" for that part; names are
		/// trimmed before lookup.
		/// </summary>
		public void SetOwnTheme(string paletteName, string accentName)
		{
			ModernPalette palette = string.IsNullOrWhiteSpace(paletteName)
				? null : AlertWindowV2View.FindPalette(paletteName.Trim());
			Color? accent = string.IsNullOrWhiteSpace(accentName)
				? (Color?)null : AlertWindowV2View.FindAccent(accentName.Trim());
			SetOwn(palette, accent);
		}

		public void SaveOwnTheme(XmlNode layout)
		{
			if (layout == null) {
				return;
			}
			if (OwnThemeName != null) {
				XmlHelper.SetProperty(layout, "OWN_THEME", OwnThemeName);
			}
			if (OwnAccentName != null) {
				XmlHelper.SetProperty(layout, "OWN_ACCENT", OwnAccentName);
			}
		}

		public void RestoreOwnTheme(XmlNode layout)
		{
			if (layout == null) {
				return;
			}
			SetOwnTheme(XmlHelper.Property(layout, "OWN_THEME", (string)null),
				XmlHelper.Property(layout, "OWN_ACCENT", (string)null));
		}

		internal ToolStrip Bar
		{
			get { return _bar; }
		}

		/// <summary>
		/// The theme service's event is reached through its type and keeps its subscribers, so a
		/// disposed dock must leave it. Otherwise it would stay referenced and still be called.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing) {
				ModernThemeService.Changed -= OnThemeChanged;
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// The event may come from another thread. ApplyTheme is then posted to the UI thread, or
		/// dropped if no handle exists yet.
		/// </summary>
		void OnThemeChanged(object sender, EventArgs e) {
			if (IsDisposed || Disposing) {
				return;
			}
			if (InvokeRequired) {
				if (IsHandleCreated) {
					BeginInvoke(new Action(ApplyTheme));
				}
				return;
			}
			ApplyTheme();
		}

		void ApplyTheme() {
			// Restyle must come first, because every color read below comes from
			// _theme.ColorPalette.
			_theme.Restyle(EffectivePalette, EffectiveAccent);

			System.Drawing.Color background = _theme.ColorPalette.MainWindowActive.Background;
			BackColor = background;
			DockPanelControl.DockBackColor = background;
			DockEdge.Repaint(DockPanelControl);

			foreach (IDockContent content in DockPanelControl.Contents.ToList()) {
				ColorTab(content);
			}

			_theme.ApplyTo(_bar);
			_hint.ForeColor = _theme.ColorPalette.CommandBarMenuPopupDisabled.Text;

			// Drop-downs do not take the bar's renderer, so each one is given it.
			foreach (ToolStripDropDownItem item in _bar.Items.OfType<ToolStripDropDownItem>()) {
				item.DropDown.Renderer = _bar.Renderer;
			}

			// Only ModernFloatWindow instances get the theme-changed notice; every float window is
			// invalidated with its children.
			foreach (FloatWindow floatWindow in DockPanelControl.FloatWindows.ToList()) {
				Control control = floatWindow;
				(control as ModernFloatWindow)?.RaiseThemeChanged();
				control.Invalidate(true);
			}
			foreach (ModernDockPane pane in DockPanelControl.Panes.OfType<ModernDockPane>().ToList()) {
				pane.Restyled();
			}

			Invalidate(true);
		}

		void ColorTab(IDockContent content) {
			if (content is Form form && !form.IsDisposed) {
				form.BackColor = _theme.ColorPalette.MainWindowActive.Background;
			}
		}

		/// <summary>
		/// Only ever hides the bar: once any content is a document or in an unknown state. The
		/// queued RefreshBar recomputes visibility from document state alone, so it may show the
		/// bar again.
		/// </summary>
		void HideRowForContent() {
			if (IsDisposed || Disposing || !_bar.Visible) {
				return;
			}
			if (DockPanelControl.Contents.Cast<IDockContent>().Any(
					c => c.DockHandler.DockState == DockState.Document
						|| c.DockHandler.DockState == DockState.Unknown)) {
				_bar.Visible = false;
			}
		}

		/// <summary>
		/// Also called from outside this class; the flag merges calls into one posted RefreshBar.
		/// </summary>
		internal void PaneButtonsChanged()
		{
			if (_refreshQueued || IsDisposed || Disposing) {
				return;
			}
			if (!IsHandleCreated) {
				RefreshBar();
				return;
			}
			_refreshQueued = true;
			BeginInvoke(new Action(() => {
				_refreshQueued = false;
				RefreshBar();
			}));
		}

		void RefreshBar()
		{
			if (IsDisposed || Disposing) {
				return;
			}
			_bar.Visible = !DockPanelControl.Contents.Cast<IDockContent>().Any(
				c => c.DockHandler.DockState == DockState.Document);
			// The hint shows only on an empty dock whose bar is at least 520 pixels wide; a
			// 500-pixel bar hides it.
			_hint.Visible = IsEmpty() && !(_bar.Width < HintMinimumBarWidth);
			bool hasChannelBar = ContainsChannelBarForm();
			// The button is enabled only when a channel bar maker is registered and this dock has
			// no channel bar yet.
			_channelBar.Enabled = DockAddMenu.AddChannelBar != null && !hasChannelBar;
			_channelBar.ToolTipText = hasChannelBar ? "This dock already has a channel bar" : "Dock a channel bar at the left edge of this dock";
		}

		/// <summary>
		/// Marks this dock as focused in LayoutManager before running make. A failure is logged and
		/// shown to the user. The bar is refreshed either way.
		/// </summary>
		void AddWindow(Action make) {
			LayoutManager.Instance().DockPanelFormFocused = this;
			try {
				make();
			} catch (Exception ex) {
				SupportUploadLogger.LogError("a window could not be added to the dock window '" + Text + "'", ex);
				MessageBox.Show(this, "That window could not be added to this dock.\r\n\r\n" + ex.Message,
					Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			RefreshBar();
		}

		void AddChannelBar() {
			Action<MainDockForm> make = DockAddMenu.AddChannelBar;
			// Checked again here, since the click may come from a menu built before the state
			// changed.
			if (make != null && !ContainsChannelBarForm()) {
				AddWindow(() => make(this));
			}
		}

		void FillAddMenu() {
			FillAddItems(_add.DropDownItems);
			UseBarRenderer(_add);
		}

		/// <summary>
		/// Shared by the bar's Add drop-down and the pane menu. Each loop copies its item into
		/// chosen so that every handler keeps its own item.
		/// </summary>
		void FillAddItems(ToolStripItemCollection items) {
			items.Clear();
			foreach (DockAddItem item in DockAddMenu.Items) {
				var chosen = item;
				items.Add(new ToolStripMenuItem(chosen.Text, null, (s, e) =>
					AddWindow(() => chosen.AddTo(this))));
			}
			// The separator is added only if registered items came before it.
			if (items.Count > 0) {
				items.Add(new ToolStripSeparator());
			}
			items.Add(new ToolStripMenuItem("Channel Bar", null, (s, e) => AddChannelBar()) {
				Enabled = DockAddMenu.AddChannelBar != null && !ContainsChannelBarForm()
			});

			var floaters = new ToolStripMenuItem("Dock a floating window");
			foreach (DockableWindowV2 window in FloatingWindows()) {
				var chosen = window;
				floaters.DropDownItems.Add(new ToolStripMenuItem(chosen.Text, null,
					(s, e) => AddWindow(() => chosen.MoveToDock(this))));
			}
			floaters.Enabled = floaters.DropDownItems.Count > 0;
			items.Add(floaters);
		}

		/// <summary>
		/// A list snapshot of visible, undocked, undisposed modern windows in the whole app.
		/// </summary>
		static IEnumerable<DockableWindowV2> FloatingWindows() {
			return Application.OpenForms.OfType<DockableWindowV2>()
				.Where(w => !w.IsDisposed && !w.IsDocked && w.Visible)
				.ToList();
		}

		#region The colors menu and the link color menu

		/// <summary>
		/// Swatches are cached per color text plus tick flag under a lock, and one cached bitmap is
		/// shared by every menu item that uses it. Alpha is dropped from the fill. The outline is
		/// 11 wide because DrawRectangle covers width plus one pixel.
		/// </summary>
		static Image SwatchOf(Color color, bool ticked) {
			string key = color.ToString() + (ticked ? "/ticked" : "");
			lock (Swatches) {
				if (Swatches.TryGetValue(key, out var cached)) {
					return cached;
				}
				Bitmap canvas = new Bitmap(14, 14);
				using (Graphics graphics = Graphics.FromImage(canvas))
				using (SolidBrush fill = new SolidBrush(System.Drawing.Color.FromArgb(color.R, color.G, color.B))) {
					graphics.Clear(System.Drawing.Color.Transparent);
					graphics.FillRectangle(fill, 1, 1, 12, 12);
					graphics.DrawRectangle(Pens.Gray, 1, 1, 11, 11);
					if (ticked) {
						graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
						using (Pen tick = new Pen(
							(color.R * 299 + color.G * 587 + color.B * 114) / 1000 > 140
								? System.Drawing.Color.Black : System.Drawing.Color.White, 2f)) {
							graphics.DrawLines(tick, new Point[] {
								new Point(4, 7),
								new Point(6, 10),
								new Point(10, 4)
							});
						}
					}
				}
				Swatches[key] = canvas;
				return canvas;
			}
		}

		ToolStripMenuItem BuildColorsMenu()
		{
			var menu = new ToolStripMenuItem("Colors for this dock")
			{
				ToolTipText = "Give this dock a theme and accent of its own. The windows in it keep their own colors."
			};
			menu.DropDownItems.Add(new ToolStripMenuItem("Follow the app's colors", null, (s, e) => SetOwn(null, null))
			{
				Checked = !HasOwnTheme
			});
			menu.DropDownItems.Add(new ToolStripSeparator());
			// Disabled items serve as section headers.
			menu.DropDownItems.Add(new ToolStripMenuItem("Theme")
			{
				Enabled = false
			});
			foreach (ModernPalette palette in ModernPalette.PickerOrder)
			{
				var chosen = palette;
				menu.DropDownItems.Add(new ToolStripMenuItem(chosen.Name, null, (s, e) => ChooseTheme(chosen))
				{
					Checked = ReferenceEquals(_ownPalette, chosen)
				});
			}
			menu.DropDownItems.Add(new ToolStripSeparator());
			menu.DropDownItems.Add(new ToolStripMenuItem("Accent")
			{
				Enabled = false
			});
			foreach (ModernAccent accent in ModernAccent.All)
			{
				var chosen = accent;
				menu.DropDownItems.Add(new ToolStripMenuItem(chosen.Name,
					SwatchOf(chosen.Color, _ownAccent.HasValue && _ownAccent.Value == chosen.Color),
					(s, e) => ChooseAccent(chosen.Color)));
			}
			return menu;
		}

		ToolStripMenuItem BuildLinkColorMenu()
		{
			var menu = new ToolStripMenuItem("Symbol link color for this dock")
			{
				ToolTipText = "The color of this dock's own symbol-link channel (Dock Window) in the dock's icon and in the icons of the windows on it, classic ones too."
			};
			foreach (DockLinkColor color in DockLinkColors.All)
			{
				var chosen = color;
				bool isChecked = string.Equals(chosen.Name, LinkColorName, StringComparison.Ordinal);
				// PINK is marked as the default because LinkColorName falls back to it.
				var display = chosen.Name == "PINK" ? chosen.Text + " (default)" : chosen.Text;
				menu.DropDownItems.Add(new ToolStripMenuItem(display,
					SwatchOf(Color.FromRgb(chosen.Color.R, chosen.Color.G, chosen.Color.B), isChecked),
					(s, e) => SetLinkColor(chosen.Name)));
			}
			return menu;
		}

		void ChooseTheme(ModernPalette palette) {
			// A dock that follows the app keeps the current effective accent as its own. For
			// example, app accent X and palette P chosen give own (P, X), and later app accent
			// changes no longer reach this dock.
			SetOwn(palette, HasOwnTheme ? _ownAccent : EffectiveAccent);
		}

		void ChooseAccent(Color accent) {
			// The mirror of ChooseTheme: the current effective palette is kept as the dock's own
			// palette.
			SetOwn(HasOwnTheme ? _ownPalette : EffectivePalette, accent);
		}
		#endregion

		void FillMoreMenu() {
			FillMoreItems(_more.DropDownItems);
			UseBarRenderer(_more);
		}

		void FillMoreItems(ToolStripItemCollection items) {
			items.Clear();
			items.Add(new ToolStripMenuItem("Rename this dock...", null, (s, e) => ChangeWindowTitle()));
			items.Add(new ToolStripMenuItem("Duplicate this dock", null, (s, e) => Duplicate()));
			// CheckOnClick is off; the handler flips Pinned, and the check mark is rebuilt from
			// Pinned on the next opening.
			items.Add(new ToolStripMenuItem("Pinned", null, (s, e) => Pinned = !Pinned) {
				Checked = Pinned,
				CheckOnClick = false
			});
			items.Add(BuildColorsMenu());
			items.Add(BuildLinkColorMenu());
			items.Add(new ToolStripSeparator());
			items.Add(new ToolStripMenuItem("Symbol Linking Groups...", null, (s, e) => SymbolLinkingChannels()));
			// Disabled when there is no ConnectionMaster.
			items.Add(new ToolStripMenuItem("Save or Share to Cloud...", null, (s, e) => this.SaveToCloud()) {
				Enabled = MainDockForm.ConnectionMaster != null
			});
			// Channel commands are listed only when this dock holds a channel bar.
			if (ContainsChannelBarForm()) {
				items.Add(new ToolStripSeparator());
				items.Add(new ToolStripMenuItem("Edit Custom Channels...", null, (s, e) => EditCustomChannels()));
				items.Add(new ToolStripMenuItem("Channel Descriptions", null, (s, e) => ShowChannelDescriptions()));
			}
		}

		#region customization
		/// <summary>
		/// A which of 0 shows the Add items, after activating the pane's active content; any other
		/// value shows the More items. The menu opens below and to the left of the button's
		/// bottom-right corner. Its disposal is posted after Closed, so it happens once the close
		/// handling is done.
		/// </summary>
		internal void ShowPaneMenu(DockPane pane, int which, Rectangle buttonOnScreen) {
			if (which == 0 && pane != null && pane.ActiveContent != null) {
				pane.ActiveContent.DockHandler.Activate();
			}
			var menu = new ContextMenuStrip {Renderer = _bar.Renderer};
			_paneMenu = menu;
			if (which == 0) {
				FillAddItems(menu.Items);
			} else {
				FillMoreItems(menu.Items);
			}
			UseRenderer(menu);
			menu.Closed += (s, e) => BeginInvoke(new Action(menu.Dispose));
			menu.Show(new Point(buttonOnScreen.Right, buttonOnScreen.Bottom), ToolStripDropDownDirection.BelowLeft);
		}

		/// <summary>
		/// Walks nested drop-downs recursively, since a submenu does not inherit its parent's
		/// renderer.
		/// </summary>
		void UseRenderer(ToolStripDropDown dropDown)
		{
			dropDown.Renderer = _bar.Renderer;
			foreach (ToolStripDropDownItem item in dropDown.Items.OfType<ToolStripDropDownItem>()) {
				UseRenderer(item.DropDown);
			}
		}

		/// <summary>
		/// Same walk as UseRenderer, but it starts from a bar item rather than a drop-down.
		/// </summary>
		void UseBarRenderer(ToolStripDropDownItem root) {
			root.DropDown.Renderer = _bar.Renderer;
			foreach (ToolStripDropDownItem item in root.DropDownItems.OfType<ToolStripDropDownItem>()) {
				UseBarRenderer(item);
			}
		}
		#endregion

		/// <summary>
		/// Static and shared by all docks; entries are never removed, so each color and tick pair
		/// is drawn once per process.
		/// </summary>
		static readonly Dictionary<string, Image> Swatches = new Dictionary<string, Image>();
	}
}
