using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.IdeaSurfV2;
using WeifenLuo.WinFormsUI.Docking;
using WeifenLuo.WinFormsUI.ThemeVS2013;
using WeifenLuo.WinFormsUI.ThemeVS2015;

namespace CyleNia.TIProGUI.DockV2;

/// <summary>
/// Creates the dock panes, the modern ones unless the plain stock panes are asked for.
/// </summary>
public sealed class ModernDockPaneFactory : DockPanelExtender.IDockPaneFactory
{
    /// <summary>
    /// When set, the stock VS2013 panes are created instead of the modern ones.
    /// </summary>
    internal static bool PlainPanes;

    /// <summary>
    /// PlainPanes is read at each creation, so changing it affects only panes made afterwards.
    /// </summary>
    public DockPane CreateDockPane(IDockContent content, DockState visibleState, bool show)
        => PlainPanes ? (DockPane)new VS2013DockPane(content, visibleState, show)
                      : new ModernDockPane(content, visibleState, show);

    public DockPane CreateDockPane(IDockContent content, FloatWindow floatWindow, bool show)
        => PlainPanes ? (DockPane)new VS2013DockPane(content, floatWindow, show)
                      : new ModernDockPane(content, floatWindow, show);

    public DockPane CreateDockPane(IDockContent content, DockPane previousPane, DockAlignment alignment,
        double proportion, bool show)
        => PlainPanes ? (DockPane)new VS2013DockPane(content, previousPane, alignment, proportion, show)
                      : new ModernDockPane(content, previousPane, alignment, proportion, show);

    public DockPane CreateDockPane(IDockContent content, Rectangle floatWindowBounds, bool show)
        => PlainPanes ? (DockPane)new VS2013DockPane(content, floatWindowBounds, show)
                      : new ModernDockPane(content, floatWindowBounds, show);
}

/// <summary>
/// A dock pane that repaints its tab strip when the theme changes and adds the two buttons
/// the stock strip never had, the add and More...
/// </summary>
public class ModernDockPane : VS2013DockPane
{
    public ModernDockPane(IDockContent content, DockState visibleState, bool show)
        : base(content, visibleState, show) { _buttons = Attach(); }

    public ModernDockPane(IDockContent content, FloatWindow floatWindow, bool show)
        : base(content, floatWindow, show) { _buttons = Attach(); }

    public ModernDockPane(IDockContent content, DockPane previousPane, DockAlignment alignment,
        double proportion, bool show)
        : base(content, previousPane, alignment, proportion, show) { _buttons = Attach(); }

    public ModernDockPane(IDockContent content, Rectangle floatWindowBounds, bool show)
        : base(content, floatWindowBounds, show) { _buttons = Attach(); }

    /// <summary>
    /// The narrowest the tabs may be left once the strip buttons take their width; below this
    /// the buttons are not shown.
    /// </summary>
    internal const int MinimumTabsWidth = 140;

    private readonly DockStripButtons _buttons;
    private DockTabSkin _skin;
    /// <summary>
    /// Set only while PlaceButtonsAfter runs, because the constructor's layout pass comes before
    /// _buttons is assigned.
    /// </summary>
    private DockStripButtons _placing;

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // The corner test needs both handles, so the layout is redone once this pane has one.
        PerformLayout();
    }

    /// <summary>
    /// Whether this pane sits in the top right corner of the dock area, the only place the
    /// More... button is shown.
    /// </summary>
    private bool InTopRightCorner()
    {
        DockPanel panel = DockPanel;
        if (panel == null || !IsHandleCreated || !panel.IsHandleCreated)
        {
            return false;
        }
        Rectangle inPanel = panel.RectangleToClient(RectangleToScreen(new Rectangle(0, 0, Width, Height)));
        Rectangle area = panel.DockArea;
        // Twelve pixels of slack on each side, so a pane set slightly in from the corner still
        // counts as being in it.
        return inPanel.Right >= area.Right - 12 && inPanel.Top <= area.Top + 12;
    }

    /// <summary>
    /// Adds the strip buttons as a child of the pane, hidden until laid out, and follows the
    /// theme and surfed-window changes so the tabs get repainted.
    /// </summary>
    private DockStripButtons Attach()
    {
        DockStripButtons buttons = new DockStripButtons(this) { Visible = false };
        Controls.Add(buttons);
        _skin = new DockTabSkin(this);
        // Static events keep hold of this pane until Dispose unsubscribes; every subscription here
        // needs a matching removal there.
        ModernThemeService.Changed += OnThemeMoved;
        ModernThemeService.OwnChanged += OnOwnThemeMoved;
        ModernThemeService.Registered += OnRegisteredMoved;
        SurfedWindows.Changed += OnSurfedMoved;
        // Runs inside the base constructor's chain before _buttons is set, so the buttons are
        // passed through _placing instead.
        PlaceButtonsAfter(buttons);
        return buttons;
    }

    private void PlaceButtonsAfter(DockStripButtons buttons)
    {
        _placing = buttons;
        try
        {
            PerformLayout();
        }
        finally
        {
            // Cleared even if layout throws, so later layouts go only through _buttons.
            _placing = null;
        }
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        // Base layout sets the tab strip's bounds first; the strip is then narrowed from those
        // bounds.
        base.OnLayout(e);
        PlaceButtons();
    }

    /// <summary>
    /// The strip buttons placed at the right of the tab strip, the tab strip given what the
    /// buttons do not take, or the buttons hidden for a pane that is not a shown document pane
    /// or has not room enough left over for readable tabs.
    /// </summary>
    private void PlaceButtons()
    {
        DockStripButtons buttons = _buttons ?? _placing;
        if (buttons == null || IsDisposed)
        {
            return;
        }
        Rectangle strip = TabStripControl.Bounds;
        bool more = !IsHidden && DockState == DockState.Document && InTopRightCorner();
        int width = DockStripButtons.WidthFor(more);
        // For example, a 170 pixel strip with More... gives up 68, leaving 102, under 140, so the
        // buttons stay hidden.
        if (IsHidden || DockState != DockState.Document || strip.IsEmpty || strip.Width - width < MinimumTabsWidth)
        {
            // Assigning only on change avoids a visibility change, and the layout it may cause, on
            // every pass.
            if (buttons.Visible)
            {
                buttons.Visible = false;
            }
            return;
        }
        buttons.HasMore = more;
        // Narrowing the strip keeps the tabs from being drawn under the buttons.
        TabStripControl.Bounds = new Rectangle(strip.X, strip.Y, strip.Width - width, strip.Height);
        buttons.Bounds = new Rectangle(strip.Right - width, strip.Y, width, strip.Height);
        if (!buttons.Visible)
        {
            buttons.Visible = true;
        }
        // The buttons are a sibling of the tab strip, so they are brought to the front in case the
        // two overlap.
        buttons.BringToFront();
    }

    protected override void OnIsActiveDocumentPaneChanged(EventArgs e)
    {
        base.OnIsActiveDocumentPaneChanged(e);
        _buttons?.Invalidate();
    }

    protected override void OnIsActivatedChanged(EventArgs e)
    {
        base.OnIsActivatedChanged(e);
        _buttons?.Invalidate();
    }

    private void OnThemeMoved(object sender, EventArgs e) => RepaintTabs();

    private void OnOwnThemeMoved(System.Windows.ResourceDictionary changed) => RepaintTabs();

    private void OnSurfedMoved(System.Windows.Forms.Form window) => RepaintTabs();

    /// <summary>
    /// An element registered by another library may have changed what the tabs are painted with.
    /// </summary>
    private void OnRegisteredMoved(System.Windows.ResourceDictionary registered) => RepaintTabs();

    /// <summary>
    /// The theme was restyled: the strip buttons get the new pictures and the tabs are repainted.
    /// </summary>
    internal void Restyled()
    {
        RefreshStripButtons();
        RepaintTabs();
    }

    /// <summary>
    /// The tab strip, the buttons and the active window's title band redrawn, on the UI thread.
    /// </summary>
    private void RepaintTabs()
    {
        if (IsDisposed || Disposing) return;
        if (InvokeRequired)
        {
            // Without a handle BeginInvoke would throw, so the repaint is dropped instead.
            if (IsHandleCreated) BeginInvoke((Action)RepaintTabs);
            return;
        }
        TabStripControl.Invalidate();
        _buttons?.Invalidate();
        InvalidateBand();
    }

    /// <summary>
    /// The tab strip's own list and overflow buttons given the pictures of the dock's current
    /// theme. The buttons are private to the dock, so the write is by reflection.
    /// </summary>
    private void RefreshStripButtons()
    {
        // The fields are reached by name, so any failure, including a missing or renamed field,
        // leaves the old pictures in place.
        try
        {
            WeifenLuo.WinFormsUI.Docking.IImageService images = DockPanel == null || DockPanel.Theme == null ? null : DockPanel.Theme.ImageService;
            Control strip = TabStripControl;
            if (images == null || strip == null)
            {
                return;
            }
            GiveButtonPictures(strip, "m_buttonWindowList", images.DockPaneHover_List, images.DockPane_List, images.DockPanePress_List);
            GiveButtonPictures(strip, "m_buttonOverflow", images.DockPaneHover_OptionOverflow, images.DockPane_OptionOverflow, images.DockPanePress_OptionOverflow);
        }
        catch (Exception)
        {
            return;
        }
    }

    /// <summary>
    /// GetField with DeclaredOnly does not look at base classes, so the walk goes up through each
    /// base type.
    /// </summary>
    private static System.Reflection.FieldInfo FieldOf(Type type, string name)
    {
        while (type != null)
        {
            System.Reflection.FieldInfo field = type.GetField(name,
                System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance
                | System.Reflection.BindingFlags.NonPublic);
            if (field != null)
            {
                return field;
            }
            type = type.BaseType;
        }
        return null;
    }

    private static void GiveButtonPictures(Control strip, string buttonField,
        Bitmap hovered, Bitmap normal, Bitmap pressed)
    {
        System.Reflection.FieldInfo buttonSlot = FieldOf(strip.GetType(), buttonField);
        Control button = buttonSlot == null ? null : buttonSlot.GetValue(strip) as Control;
        if (button == null)
        {
            return;
        }
        System.Reflection.FieldInfo hoveredSlot = FieldOf(button.GetType(), "_hovered");
        System.Reflection.FieldInfo normalSlot = FieldOf(button.GetType(), "_normal");
        System.Reflection.FieldInfo pressedSlot = FieldOf(button.GetType(), "_pressed");
        // All three fields or none are written, so a button never gets a mix of old and new
        // pictures.
        if (hoveredSlot == null || normalSlot == null || pressedSlot == null)
        {
            return;
        }
        hoveredSlot.SetValue(button, hovered);
        normalSlot.SetValue(button, normal);
        pressedSlot.SetValue(button, pressed);
        button.Invalidate();
    }

    /// <summary>
    /// The tab rectangles and colours this pane's tab strip showed last; empty when there
    /// is no skin.
    /// </summary>
    internal System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Rectangle, System.Drawing.Color>> ThemedTabColors()
        => _skin == null ? new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Rectangle, System.Drawing.Color>>() : _skin.ThemedTabColors();

    /// <summary>The screen rectangle of this pane's tab for this window, or null.</summary>
    internal Rectangle? TabRectangleOf(IDockContent content) => _skin?.TabRectangleOf(content);

    /// <summary>
    /// The active window's title band, the strip at the top of its client area above its
    /// padding, invalidated so it repaints.
    /// </summary>
    internal void InvalidateBand()
    {
        Form window = ActiveContent as Form;
        if (window == null || window.IsDisposed || !window.IsHandleCreated)
        {
            return;
        }
        // The band's height is the window's top padding; with zero padding the rectangle is empty.
        window.Invalidate(new System.Drawing.Rectangle(0, 0, window.ClientSize.Width, window.Padding.Top));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // These are the same four static events as in Attach.
            ModernThemeService.Changed -= OnThemeMoved;
            ModernThemeService.OwnChanged -= OnOwnThemeMoved;
            ModernThemeService.Registered -= OnRegisteredMoved;
            SurfedWindows.Changed -= OnSurfedMoved;
            if (_skin != null)
            {
                _skin.Detach();
                _skin = null;
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Whether the buttons are shown, and whether More... is shown with them.
    /// </summary>
    internal bool ButtonsShown => _buttons != null && _buttons.Visible;
    internal bool MoreShown => _buttons != null && _buttons.Visible && _buttons.HasMore;

    /// <summary>
    /// Where one of the pane's own buttons sits on the screen, or empty when the buttons have
    /// not been laid out.
    /// </summary>
    internal Rectangle ButtonBounds(int which)
        => _buttons != null && !_buttons.Bounds.IsEmpty ? _buttons.RectangleOf(which, true) : Rectangle.Empty;

    /// <summary>
    /// A strip button was clicked: the dock window this pane is in shows its menu for it,
    /// under the button's own position.
    /// </summary>
    internal void ButtonPressed(int which, Rectangle anchor)
    {
        DockWindowV2 dock = DockPanel == null ? null : DockPanel.FindForm() as DockWindowV2;
        if (dock != null)
        {
            dock.ShowPaneMenu(this, which, anchor);
        }
    }
}
