using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System;
using Informacija;
using CyleNia.TIProGUI.ChannelBarV2;
using CyleNia.TIProGUI.DockV2;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.OptionsV2;
using CyleNia.TIProGUI.SymbolLinkingV2;
using CyleNia.XML;
using CyleNia.TIProGUI.FirstRunV2;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// DockableWindowV2 can be in its own window or docked in a tab in DockPanelForm.
    /// </summary>
    public abstract class DockableWindowV2 : Form, ISaveLayout, ISnapToGrid, ISymbolLinkingChannel
    {
        private const string NewDockName = "MainDockForm";
        private const string NewDockTitle = "CyleNia Pro Dock - NEW";

        public abstract void SaveLayout(XmlNode parent);

        public abstract WindowIconCache WindowIconCache { get; }

        /// <summary>
        /// The client size the window wants at normal display scale.
        /// </summary>
        protected abstract Size DefaultClientSize { get; }

        /// <summary>
        /// The window's symbol-linking channel.
        /// </summary>
        protected abstract string LinkChannel { get; set; }

        /// <summary>
        /// A floating window's lowest size.
        /// </summary>
        protected static readonly Size FloatingMinimumSize = new Size(480, 240);

        /// <summary>
        /// A floating window's lowest resize.
        /// </summary>
        protected virtual Size FloatingMinimum
        {
            get { return FloatingMinimumSize; }
        }

        /// <summary>
        /// FloatingMinimum for one width the view is to show: the window's
        /// real frame (its border and caption) plus the view's width scaled
        /// to the display.
        /// </summary>
        protected Size FloatingMinimumFor(int viewWidth)
        {
            // Width minus ClientSize.Width is the real border and caption width on this display,
            // so the minimum fits whatever frame the window has now. The height stays the fixed
            // floating minimum.
            return new Size(FloatingMinimumWidth(Width - ClientSize.Width, viewWidth, DeviceDpi),
                FloatingMinimumSize.Height);
        }

        public static int FloatingMinimumWidth(int frameWidth, int viewWidth, int dpi)
        {
            // Example: a 16-pixel frame, a 400-unit view and 144 dpi give 16 + ceil(400 × 144 /
            // 96) = 16 + 600 = 616. A dpi below 96 counts as 96, so the view never shrinks below
            // its own width, and a negative frame width counts as zero.
            return Math.Max(0, frameWidth) +
                (int)Math.Ceiling(viewWidth * Math.Max(96, dpi) / 96.0);
        }

        private readonly System.ComponentModel.Container _components
            = new System.ComponentModel.Container();
        private readonly FormSnapper _formSnapper;

        /// <summary>
        /// The floating absolute position, kept while the window is docked so
        /// that undocking returns it where it was last seen floating.
        /// </summary>
        private Rectangle? _floatingBounds;

        /// <summary>
        /// The floating maximized state, kept the same way as the bounds.
        /// </summary>
        private bool _floatedMaximized;

        protected DockableWindowV2()
        {
            _formSnapper = new FormSnapper(_components)
            {
                ContainerControl = this,
                Enabled = false,
                FamilyName = "",
                SnapDistance = 20,
            };
            Load += (s, e) => ModernTitleBar.Follow(this);
            Load += (s, e) => ShowIconInFrame();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _components.Dispose();
            }

            base.Dispose(disposing);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            CoachQuietOpen.Hold(this);
        }

        // ── Modern presentation ──────────────────────────────────────────

        private ModernFrameChrome _frameChrome;

        /// <summary>
        /// Wrap a WPF view in the window's frame and return the host that
        /// carries it. The caller adds the returned host wherever the frame's
        /// content is wanted.
        /// </summary>
        protected ModernFrameHost HostInFrame(System.Windows.FrameworkElement view)
        {
            if (_frameChrome != null)
            {
                // Only one frame per window: the chrome handles the window's messages and one
                // would hide the other.
                throw new InvalidOperationException("the window already has a frame");
            }

            ModernFrame frame = new ModernFrame { View = view };
            // The frame starts with the current dock state; later changes reach it through
            // OnDockStateChanged.
            _frameChrome = new ModernFrameChrome(this, frame) { Docked = IsDocked };
            _frameChrome.Refresh();
            return new ModernFrameHost(_frameChrome);
        }

        public ModernFrame Frame
        {
            get { return _frameChrome?.Frame; }
        }

        /// <summary>
        /// An ElementHost a subclass adds itself is wrapped in the frame when
        /// the window has a frame glyph and no frame yet.
        /// </summary>
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            // Each control added may bring an ElementHost at any depth, so the whole tree is
            // walked again each time rather than only the new control.
            NoBackgroundCopy(this);

            if (_frameChrome != null)
            {
                return;
            }

            // A host that is already a frame host, or already holds a frame, is not wrapped again,
            // and a second frame is never made while one exists.
            if (!(e.Control is System.Windows.Forms.Integration.ElementHost host)
                || host is ModernFrameHost
                || host.Child is ModernFrame)
            {
                return;
            }

            var glyph = FrameGlyph;
            if (glyph == null)
            {
                return;
            }

            _frameChrome = ModernFrameChrome.Wrap(this, host, glyph, false);
            _frameChrome.Docked = IsDocked;
            _frameChrome.Refresh();

            ShowIconInFrame();
        }

        /// <summary>
        /// Every inner ElementHost, at any depth, stops copying the form's
        /// background.
        /// </summary>
        private static void NoBackgroundCopy(Control control)
        {
            foreach (Control child in control.Controls)
            {
                if (child is System.Windows.Forms.Integration.ElementHost host)
                {
                    // Removing these mappings stops the host from copying the form's BackColor and
                    // background image into its WPF content.
                    host.PropertyMap.Remove(nameof(BackColor));
                    host.PropertyMap.Remove(nameof(BackgroundImage));
                    host.PropertyMap.Remove(nameof(BackgroundImageLayout));
                }

                NoBackgroundCopy(child);
            }
        }

        /// <summary>
        /// The frame sees each message first; what it does not handle goes on
        /// to the base.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            // When the frame handles a message it is passed base.WndProc so that it can still run
            // the default handling itself; a true result means the message is finished and must
            // not reach the base a second time.
            if (_frameChrome != null
                && _frameChrome.WndProc(ref m, base.WndProc))
            {
                return;
            }

            base.WndProc(ref m);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The frame's view is detached on close so it does not outlive the form.
            _frameChrome?.Frame.Detach();
            base.OnFormClosed(e);
        }

        /// <summary>
        /// The glyph drawn in the frame beside the title. Null for a window
        /// without one, in which case the frame shows the window's icon.
        /// </summary>
        protected virtual System.Windows.Media.Geometry FrameGlyph { get { return null; } }

        /// <summary>
        /// Repaint the frame's logo from the window's current icon.
        /// </summary>
        protected void RefreshFrameIcon()
        {
            ShowIconInFrame();
        }

        public virtual void RefreshLinkColor()
        {
            ShowLinkChannelIcon();
            ShowIconInFrame();
        }

        /// <summary>
        /// The frame dot's colour for a link channel.
        /// </summary>
        public static System.Windows.Media.Color FrameDotColor(string channel)
        {
            return FrameDotColor(channel, null);
        }

        public static System.Windows.Media.Color FrameDotColor(string channel, string dockColor)
        {
            var band = LinkGlyphIcon.GlyphColor(LinkGlyphIcon.ChannelColor(channel, DockLinkColors.ColorFor(dockColor)));
            return System.Windows.Media.Color.FromRgb(band.R, band.G, band.B);
        }

        /// <summary>
        /// Whether the window shows the link-channel dot. A window that
        /// accepts symbol linking shows it while its links are on; every
        /// other window shows it. Windows whose links can be turned off
        /// override it.
        /// </summary>
        protected virtual bool ShowsLinkDot
        {
            get { return !(this is IAcceptSymbolLinking link) || link.LinkEnabled; }
        }

        /// <summary>
        /// Hand the frame the window's current glyph and link-channel dot, or
        /// its icon. Without a frame this does nothing.
        /// </summary>
        private void ShowIconInFrame()
        {
            ModernFrame frame = Frame;
            // The icon can be asked for after the window is disposed, through a link or a Load
            // event; it is then ignored.
            if (frame == null || IsDisposed)
            {
                return;
            }

            System.Windows.Media.Geometry glyph = FrameGlyph;
            frame.Glyph = glyph;
            if (glyph != null)
            {
                frame.GlyphDot = ShowsLinkDot
                    ? FrameDotColor(LinkChannel, CurrentDock?.DockLinkColorName)
                    : (System.Windows.Media.Color?)null;
                return;
            }

            if (Icon == null)
            {
                return;
            }

            // The icon is scaled to the system small-icon size, and the copy is disposed once WPF
            // has made its bitmap from its handle.
            using (Icon small = new Icon(Icon, SystemInformation.SmallIconSize))
            {
                frame.Icon = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(
                    small.Handle,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
        }

        // ── Name and caption ─────────────────────────────────────────────

        public bool Pinned { get; set; }

        public Rectangle? ActualSize { get; set; }

        /// <summary>
        /// The window's own name, without the note.
        /// </summary>
        protected string OwnName => _ownName;

        /// <summary>
        /// Set the name and show the caption again.
        /// </summary>
        protected void SetOwnName(string name)
        {
            // Null becomes an empty string so that CaptionFor and the caption comparison never see
            // null.
            _ownName = name ?? "";
            ApplyCaption();
        }

        /// <summary>
        /// Set the note shown after the name and show the caption again.
        /// </summary>
        protected void SetCaptionNote(string note)
        {
            _captionNote = note ?? "";
            ApplyCaption();
        }

        /// <summary>
        /// A window's caption: its name, then its em-dash note when it has
        /// one; the bare name (never a trailing dash) otherwise.
        /// </summary>
        public static string CaptionFor(string name, string note)
        {
            if (!string.IsNullOrEmpty(note))
            {
                // Example: name "Alerts" and note "AAPL" give "Alerts — AAPL"; an empty name gives
                // "AAPL"; an empty note gives "Alerts".
                return string.IsNullOrEmpty(name) ? note : name + " — " + note;
            }
            return name ?? "";
        }

        private void ApplyCaption()
        {
            string caption = CaptionFor(_ownName, _captionNote);
            // The caption is set only when it has changed, since each change raises TextChanged
            // and renames the tab.
            if (Text != caption)
            {
                Text = caption;
            }
        }

        private string _ownName = "";
        private string _captionNote = "";

        /// <summary>
        /// The opening client size in pixels of the current display scale.
        /// </summary>
        protected virtual Size ScaledDefaultClientSize
        {
            get { return WindowSizing.Pixels(DefaultClientSize); }
        }

        // ── One dock or none ──────────────────────────────────────────────
        //
        // A docked window's parent form is its WindowDocumentDock, and its
        // dock is the form holding that tab's dock panel.

        private WindowDocumentDock Tab => ParentForm as WindowDocumentDock;

        public bool IsDocked => Tab != null;

        public MainDockForm CurrentDock => Tab?.DockHandler.DockPanel?.FindForm() as MainDockForm;

        public static System.Collections.Generic.List<MainDockForm> OpenDocks()
        {
            return LayoutManager.Instance().MainDockFormList.Where(d => d != null && !d.IsDisposed).ToList();
        }

        protected override void OnParentChanged(EventArgs e)
        {
            NoBackgroundCopy(this);
            base.OnParentChanged(e);
            OnDockStateChanged();
            SizeToTabWhileHidden();
        }

        /// <summary>
        /// A hidden docked window is sized to its tab's display area, so that
        /// it is laid out before it is first shown.
        /// </summary>
        private void SizeToTabWhileHidden()
        {
            if (Visible || IsDisposed || Disposing)
            {
                return;
            }
            WindowDocumentDock tab = Tab;
            // Only a window whose direct parent is its tab is sized; while it is being moved its
            // parent form and parent control may differ for a moment.
            if (tab == null || tab.IsDisposed || !ReferenceEquals(Parent, tab))
            {
                return;
            }

            Rectangle area = tab.DisplayRectangle;
            // An empty display area means the tab is not laid out yet, and equal bounds need no
            // new layout.
            if (area.Width <= 0 || area.Height <= 0 || Bounds == area)
            {
                return;
            }

            Bounds = area;
            PerformLayout();
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            ShowTitleOnTab();
        }

        private void ShowTitleOnTab()
        {
            WindowDocumentDock tab = Tab;
            if (tab != null && !tab.IsDisposed && tab.Text != Text)
            {
                tab.Text = Text;
            }
        }

        /// <summary>
        /// The one place that a window's dock state becomes visible: its
        /// minimum size, whether it fills, and whether it snaps to the grid.
        /// Called whenever the parent changes.
        /// </summary>
        private void OnDockStateChanged()
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            bool docked = IsDocked;
            // A docked window fills its tab, so it drops the floating minimum; otherwise the tab
            // could not be made smaller than the floating size.
            MinimumSize = docked ? Size.Empty : FloatingMinimum;
            Dock = docked ? DockStyle.Fill : DockStyle.None;
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            ShowTitleOnTab();
            KeepLinkChannelToDockState();
            if (_frameChrome != null)
            {
                _frameChrome.Docked = docked;
                _frameChrome.Refresh();
            }
        }

        /// <summary>
        /// Fit the link channel to whether the window is docked.
        /// </summary>
        protected void KeepLinkChannelToDockState()
        {
            // Called after every parent change, since a channel that is only allowed while docked
            // must be changed once the window floats.
            var fitted = DockRules.LinkChannelFor(LinkChannel, IsDocked);
            if (fitted != LinkChannel)
            {
                ApplyLinkChannel(fitted);
            }
        }

        // ── Link-channel menu ────────────────────────────────────────────

        /// <summary>
        /// The prefix of the window's link-channel icons, or null for a
        /// window that does not show them.
        /// </summary>
        protected virtual string LinkIconPrefix => null;

        void ISymbolLinkingChannel.SetLinkChannel(string linkChannel) => ApplyLinkChannel(linkChannel);
        string ISymbolLinkingChannel.GetLinkChannel() => LinkChannel;

        /// <summary>
        /// Set the channel, and let the window's icon and frame dot follow it.
        /// </summary>
        protected void ApplyLinkChannel(string channel)
        {
            channel = LinkChannelMenu.Settle(channel);
            // A window that is not tabbed in a dock has no dock window to
            // send symbols to.
            if (channel == SymbolLinkChannels.DockWindowChannel && !IsDocked)
            {
                channel = SymbolLinkChannels.DefaultLinkChannel;
            }

            // LinkChannel is set before the icon and dot are redrawn, because both read it.
            LinkChannel = channel;
            ShowLinkChannelIcon();
            ShowIconInFrame();
        }

        /// <summary>
        /// Restore the LINK_CHANNEL attribute when the BASE settings hold no
        /// LinkChannel, then fit the channel to where the window came back.
        /// </summary>
        protected void RestoreLinkChannel(XmlNode description)
        {
            XmlNode localSettings = XmlHelper.Node(description, "BASE");
            // A LinkChannel held in the BASE settings wins; the older LINK_CHANNEL attribute is
            // read only when it is empty.
            if (string.IsNullOrEmpty(XmlHelper.Property(localSettings, "LinkChannel", null)))
            {
                string channelName = XmlHelper.Property(description, "LINK_CHANNEL", null);
                if (!string.IsNullOrEmpty(channelName))
                {
                    ApplyLinkChannel(channelName);
                }
            }
            // Runs even when nothing was restored, so a channel read from the settings is still
            // fitted to where the window came back.
            KeepLinkChannelToDockState();
        }

        // What the header shows for the channel it was last drawn for, the dock
        // window it was drawn on, and its colour: the three things the icon
        // depends on.
        private string _linkIconShown;
        private string _linkIconColor;
        private WindowDocumentDock _linkIconTab;

        private void ShowLinkChannelIcon()
        {
            var prefix = LinkIconPrefix;
            if (prefix == null || IsDisposed || Disposing)
            {
                return;
            }

            WindowDocumentDock tab = Tab;
            var dockColor = CurrentDock?.DockLinkColorName;
            // The icon is redrawn only when the channel, the dock's colour, the tab or the tab's
            // icon has changed; otherwise each parent or text change would rebuild it and refresh
            // the pane.
            if (_linkIconShown == LinkChannel
                && _linkIconColor == dockColor
                && ReferenceEquals(_linkIconTab, tab)
                && (tab == null || tab.Icon == Icon))
            {
                return;
            }

            _linkIconShown = LinkChannel;
            _linkIconColor = dockColor;
            _linkIconTab = tab;
            // The default link channel shows the window's own icon.
            if (LinkChannel == SymbolLinkChannels.DefaultLinkChannel)
            {
                // The default channel shows the plain window icon; the tab copies it, and its pane
                // and the dock's channel icon are refreshed so they show it too.
                WindowIconCache.SetIcon(this, false);
                if (tab != null)
                {
                    tab.Icon = Icon;
                    tab.DockHandler.Pane?.Refresh();
                    CurrentDock?.SetLinkChannelIcon();
                }

                return;
            }

            SymbolLinkingChannelsHelper.SetFormIcon(this, prefix, LinkChannel, dockColor);
        }

        // Which dock each listed item was read against.
        private System.Collections.Generic.IReadOnlyList<MainDockForm> _pickerDocks
            = new System.Collections.Generic.List<MainDockForm>();

        /// <summary>
        /// What the Link Channels menu shows: a status line and one entry per
        /// channel the catalogue offers.
        /// </summary>
        public void BuildLinkChoices(
            out string status,
            out System.Collections.Generic.IReadOnlyList<LinkChannelChoice> items)
        {
            status = LinkChannelMenu.Describe(LinkChannel, IsDocked, CurrentDock?.Text);
            items = LinkChannelMenu.Build(LinkChannel, IsDocked, SymbolLinkChannels.Channels);
        }

        /// <summary>
        /// Apply the menu's chosen channel.
        /// </summary>
        public void ApplyLinkChoice(LinkChannelChoice choice)
        {
            ApplyLinkChannel(choice.Channel);
        }

        /// <summary>
        /// Open the link channel groups window over the current dock, or over
        /// this window when it is not docked.
        /// </summary>
        public void ManageLinkChannels()
        {
            Form host = CurrentDock ?? (Form)this;
            SymbolLinkingGroupsWindow.ShowOrClassic(host, this);
        }

        /// <summary>
        /// Turn snapping to other windows on or off, as the dock rules allow.
        /// </summary>
        public void SetSnapToGrid(bool enabled)
        {
            if (IsDisposed || Disposing)
            {
                return;
            }

            // DockRules decides from the docked and top-level state whether the requested setting
            // may take effect.
            enabled = DockRules.ShouldSnap(enabled, IsDocked, TopLevel);
            if (_formSnapper.Enabled == enabled)
            {
                return;
            }

            _formSnapper.Enabled = enabled;
            // The Windows 10 adjustments are set each time snapping turns on.
            if (GuiEnvironment.RunningWin10 && enabled)
            {
                _formSnapper.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                _formSnapper.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }

        /// <summary>
        /// The dock menu: a status line and the items built from the open
        /// docks, which are remembered for ApplyDockChoice.
        /// </summary>
        public void BuildDockChoices(out string status, out System.Collections.Generic.IReadOnlyList<DockMenuItem> items)
        {
            var docks = OpenDocks();
            MainDockForm current = CurrentDock;
            // The dock list is saved so that ApplyDockChoice reads DockIndex against the same list
            // the menu was built from.
            _pickerDocks = docks;

            status = DockMenu.Describe(IsDocked, current?.Text);
            // IndexOf gives -1 when the window is not docked or its dock is not in the list.
            items = DockMenu.Build(IsDocked, docks.IndexOf(current), docks.Select(d => d.Text).ToList());
        }

        /// <summary>
        /// Carry out the chosen dock menu item.
        /// </summary>
        public void ApplyDockChoice(DockMenuItem item)
        {
            MainDockForm target = null;
            // A negative DockIndex means the item names no dock; only then is target left null.
            if (item.DockIndex >= 0)
            {
                // The dock list read when the menu was laid out can be stale:
                // a dock may have closed while the menu was on screen.
                target = item.DockIndex < _pickerDocks.Count ? _pickerDocks[item.DockIndex] : null;
                // A dock closed while the menu was open throws here, before any window has moved.
                if (target == null || target.IsDisposed)
                {
                    throw new InvalidOperationException("that dock window has closed");
                }
            }

            switch (item.Action)
            {
                case DockAction.Undock:
                    Undock();
                    break;
                case DockAction.SendToDock:
                    MoveToDock(target);
                    break;
                case DockAction.SendToNewDock:
                    MoveToDock(null);
                    break;
                case DockAction.DuplicateHere:
                {
                    // Duplicating here uses the current dock, not the menu's index, so it fails
                    // when the window is no longer docked.
                    target = CurrentDock;
                    if (target == null)
                    {
                        throw new InvalidOperationException("this window is not in a dock window");
                    }

                    DuplicateInto(target);
                    break;
                }
                case DockAction.DuplicateFloating:
                    LayoutManager.Instance().Duplicate(this, false, "", "", "");
                    break;
                case DockAction.DuplicateIntoDock:
                    DuplicateInto(target);
                    break;
                case DockAction.DuplicateIntoNewDock:
                    DuplicateInto(null);
                    break;
            }
        }

        /// <summary>
        /// Move this window into a dock window; a new dock is made when the
        /// target is null.
        /// </summary>
        public void MoveToDock(MainDockForm target)
        {
            LayoutManager layout = LayoutManager.Instance();
            if (target == null)
            {
                target = layout.CreateDockPanelForm(
                    "MainDockForm", "CyleNia Pro Dock - NEW", DockLook.Modern,
                    this is IChannelBarWindow ? NewDockKind.ChannelBar : NewDockKind.Plain);
            }

            // Moving into the dock it is already in does nothing. A new dock is never the current
            // one, so the window always moves into it.
            if (ReferenceEquals(target, CurrentDock))
            {
                return;
            }

            // A docked window leaves its tab first; a floating one has its floating place
            // remembered before it is hidden, since RememberFloatingBounds skips hidden or docked
            // windows.
            if (IsDocked)
            {
                LeaveDockTab();
            }
            else
            {
                RememberFloatingBounds();
                Hide();
            }

            // A minimized dock is restored so the window added to it can be seen.
            if (target.WindowState == FormWindowState.Minimized)
            {
                target.WindowState = FormWindowState.Normal;
            }

            target.BringToFront();
            // The dock is focused before the form is added, so the add lands in the target dock.
            layout.DockPanelFormFocused = target;

            LayoutManager.AddFormToDockPanelForm(this, Text, target.Name, target.Text, "");
            // The parent change already calls this; it is called again so the state matches after
            // the add as a whole.
            OnDockStateChanged();
        }

        /// <summary>
        /// Add the form to the named dock as it opens, then let the title,
        /// snap state and minimum size follow the dock state.
        /// </summary>
        public void DockOnOpening(string dockName, string dockTitle)
        {
            LayoutManager.AddFormToDockPanelForm(this, Text, dockName, dockTitle, "");
            OnDockStateChanged();
        }

        /// <summary>
        /// Focus the given dock and add the form to it as it opens.
        /// </summary>
        public void DockOnOpening(MainDockForm dock)
        {
            LayoutManager.Instance().DockPanelFormFocused = dock;
            DockOnOpening(dock.Name, dock.Text);
        }

        /// <summary>
        /// Separate the window from its dock window into a window of its own.
        /// </summary>
        public void Undock()
        {
            if (!IsDocked)
            {
                return;
            }

            // The tab is left before TopLevel is set, because a form cannot be made top-level
            // while it still sits inside a parent control.
            LeaveDockTab();

            TopLevel = true;
            FormBorderStyle = FormBorderStyle.Sizable;
            Dock = DockStyle.None;
            // The floating minimum is set before the bounds so that remembered bounds below it are
            // enlarged.
            MinimumSize = FloatingMinimum;

            if (_floatingBounds.HasValue)
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = _floatingBounds.Value;
            }
            else
            {
                // A window that has never floated opens at its default size, scaled to the
                // display, in the middle of the screen.
                ClientSize = ScaledDefaultClientSize;
                CenterToScreen();
            }

            // The remembered place may be off-screen now, so the window is
            // brought fully onto the desktop.
            if (!GuiEnvironment.KeepRestoredFormsHidden)
            {
                LayoutManager.MakeFullyVisible(this);
            }

            Show();

            // Maximizing comes after Show, because the window's normal bounds must first be the
            // remembered ones for it to restore to them.
            if (_floatedMaximized)
            {
                WindowState = FormWindowState.Maximized;
            }

            Activate();
            OnDockStateChanged();
            // Called again after Show, since the snap rules depend on TopLevel, which has just
            // changed.
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
        }

        /// <summary>
        /// Remember where to put the window back when it floats again: its
        /// normal floating bounds, and whether it is maximized. Called before
        /// the window is hidden for moving into a dock.
        /// </summary>
        private void RememberFloatingBounds()
        {
            // A minimized window's bounds are not where it was seen floating, and a docked or
            // non-top-level window has no floating bounds, so any earlier remembered place is kept
            // as it was.
            if (!TopLevel || IsDocked || WindowState == FormWindowState.Minimized)
            {
                return;
            }

            _floatedMaximized = WindowState == FormWindowState.Maximized;
            // A maximized form's Bounds cover the whole screen, so its RestoreBounds are kept
            // instead; undocking then sets those bounds and maximizes again, so restoring from
            // maximized returns to the normal size.
            _floatingBounds = _floatedMaximized ? RestoreBounds : Bounds;
        }

        /// <summary>
        /// Take the window out of its current dock window's tab and close that
        /// tab.
        /// </summary>
        private void LeaveDockTab()
        {
            var tab = Tab;
            if (tab == null)
            {
                return;
            }

            var oldDock = CurrentDock;

            // The window is hidden before it is removed so it does not flash as a top-level or
            // unparented form.
            Hide();
            tab.Controls.Remove(this);
            // The tab's link to the form is cleared before Close, so closing the tab does not
            // reach this window.
            tab.ChildForm = null;
            // The old dock is read before the removal, since CurrentDock is found through the tab
            // and is null afterwards.
            oldDock?.ChildForms.Remove(this);
            tab.Close();
        }

        /// <summary>
        /// Add a duplicate of this window to the chosen dock window; null
        /// makes a new dock, like MoveToDock.
        /// </summary>
        private void DuplicateInto(MainDockForm target)
        {
            LayoutManager layout = LayoutManager.Instance();
            if (target == null)
            {
                target = layout.CreateDockPanelForm(NewDockName, NewDockTitle, DockLook.Modern,
                    this is IChannelBarWindow ? NewDockKind.ChannelBar : NewDockKind.Plain);
            }

            if (target.WindowState == FormWindowState.Minimized)
            {
                target.WindowState = FormWindowState.Normal;
            }

            target.BringToFront();
            layout.DockPanelFormFocused = target;
            layout.Duplicate(this, true, target.Name, target.Text, "");
        }
    }
}
