using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.OptionsV2;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;
using WinForms = System.Windows.Forms;

namespace CyleNia.TIProGUI.ModernCard;

public sealed class CardWindowOptions
{
    /// <summary>Names the card's remembered position and size, e.g. <c>gear</c>.</summary>
    public string Kind;
    public string Title;
    public FrameworkElement Card;
    public ResourceDictionary Resources;
    public INameScope NameScope;
    public CardOwner Owner;

    /// <summary>The size, in design units, when the user has never changed it.</summary>
    public System.Windows.Size PreferredUnits = new System.Windows.Size(560, 640);
    public System.Windows.Size MinimumUnits = new System.Windows.Size(380, 300);

    /// <summary>
    /// A card that is a menu, sized to its own content.
    /// </summary>
    public bool FitsContent;

    /// <summary>
    /// Placed beside the window that summoned this card, like a submenu,
    /// rather than over it.
    /// </summary>
    public bool BesideOwner;

    /// <summary>The card's own store, when it keeps one of its own. Null uses the shared one.</summary>
    public CardBoundsStore Store;

    /// <summary>The theme to draw with, or null to follow the app's.</summary>
    public System.Func<CyleNia.TIProGUI.ModernTheme.ModernPalette> Palette;
}

/// <summary>
/// A floating card, in a window of its own, above every application window.
/// </summary>
public sealed class CardWindow : WinForms.Form
{
    /// <summary>
    /// The screens this is allowed to use, in physical pixels, for placing the
    /// card.
    /// </summary>
    /// <remarks>
    /// Null uses the working areas of <see cref="WinForms.Screen" />.
    /// </remarks>
    public static System.Func<IReadOnlyList<Rectangle>> WorkAreaSource { get; set; }

    private readonly CardWindowOptions _options;
    private readonly CardBoundsStore _store;
    private readonly Border _root;
    private readonly ElementHost _host;
    private readonly Action _titleBar;
    private CardCloseReason? _reason;
    private bool _released;
    private double _scale = 1;

    public CardWindow(CardWindowOptions options)
    {
        // Every later step assumes a card and an owner, so a window without them is refused here
        // rather than failing halfway through.
        if (options == null) throw new ArgumentNullException(nameof(options));
        if (options.Card == null) throw new ArgumentException("A card window needs a card.", nameof(options));
        if (options.Owner == null) throw new ArgumentException("A card window needs an owner.", nameof(options));
        _options = options;
        _store = options.Store ?? CardBoundsStore.ForUser();
        Text = options.Title ?? "";

        // A menu is sized to its content, so a resizable frame would let the
        // user grow it past the content for no reason.
        FormBorderStyle = options.FitsContent ? WinForms.FormBorderStyle.FixedDialog : WinForms.FormBorderStyle.Sizable;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        StartPosition = WinForms.FormStartPosition.Manual;
        // The icon is cosmetic; failing to set it does not stop the card opening.
        try { GuiEnvironment.DefaultIcon.SetIcon(this, false); } catch (Exception) { }

        _root = new Border();
        if (options.Resources != null) _root.Resources.MergedDictionaries.Add(options.Resources);
        _root.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
        _root.SetResourceReference(TextElement.FontFamilyProperty, "AppFontFamily");
        _root.SetResourceReference(TextElement.FontSizeProperty, "AppFontSize");
        _root.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        // Display formatting together with layout rounding and pixel snapping keeps text crisp in
        // a Windows Forms window.
        TextOptions.SetTextFormattingMode(_root, TextFormattingMode.Display);
        _root.UseLayoutRounding = true;
        _root.SnapsToDevicePixels = true;
        if (options.NameScope != null) NameScope.SetNameScope(_root, options.NameScope);
        _root.Child = options.Card;

        // Escape is handled in WPF as well, because keys that reach the hosted content may never
        // come back through ProcessCmdKey.
        _root.KeyDown += (s, e) =>
        {
            if (e.Key != Key.Escape || e.Handled) return;
            e.Handled = true;
            Close();
        };

        _host = new ElementHost
        {
            Dock = WinForms.DockStyle.Fill,
            Child = _root,
        };
        Controls.Add(_host);

        BackColor = BackgroundNow();
        _titleBar = ModernTitleBar.Follow(this, PaletteNow);

        // Each handler subscribed here is removed in Release; the owner outlives the card, so a
        // handler left behind would keep the card alive.
        options.Owner.Window.FormClosed += OwnerClosed;
        options.Owner.Window.ParentChanged += OwnerMoved;
        options.Owner.Window.VisibleChanged += OwnerMoved;
        options.Owner.Window.HandleCreated += OwnerMoved;
        // Applied live, so an open card follows a change of theme.
        ModernThemeService.Changed += ThemeChanged;
    }

    private void ThemeChanged(object sender, EventArgs e) => RefreshTheme();

    /// <summary>
    /// Which card this is, for remembering its position between openings.
    /// </summary>
    public string Kind { get => _options.Kind; }

    /// <summary>
    /// The card's root element.
    /// </summary>
    public Border Root { get => _root; }

    /// <summary>Raised once, when the window closes, with why it did.</summary>
    public event Action<CardCloseReason> CardClosed;

    public double Scale { get => _scale; }

    private ModernPalette PaletteNow()
    {
        try { return _options.Palette?.Invoke() ?? ModernThemeService.Current; }
        catch (Exception) { return ModernThemeService.Current; }
    }

    private Color BackgroundNow()
    {
        // Only a solid brush gives a single colour; alpha is dropped because a form's back colour
        // cannot be transparent, and any other brush gets a fixed dark colour.
        return PaletteNow()["ChromeBrush"] is SolidColorBrush s
            ? Color.FromArgb(s.Color.R, s.Color.G, s.Color.B)
            : Color.FromArgb(5, 8, 11);
    }

    /// <summary>Re-reads the theme's colours, after <see cref="ModernThemeService" /> changes one.</summary>
    public void RefreshTheme()
    {
        if (IsDisposed) return;
        BackColor = BackgroundNow();
        _titleBar?.Invoke();
    }

    public void Open()
    {
        // The handle must exist before the decorations can be measured, since Width minus
        // ClientSize.Width is taken from the real frame.
        if (!IsHandleCreated) CreateHandle();

        // The units below are measured on a 100%-scaling screen, where one
        // unit is one pixel.
        _scale = WindowSizing.ScreenScale();
        // Unit sizes describe the client area, so the frame and title bar are added on top; e.g.
        // 380 units at scale 1.5 is 570 pixels, plus a 16-pixel frame is 586.
        Size decorations = new Size(
            Width - ClientSize.Width,
            Height - ClientSize.Height);
        Size minimum = CardBoundsRules.ToPixels(new Size((int)Math.Round(_options.MinimumUnits.Width), (int)Math.Round(_options.MinimumUnits.Height)), _scale);
        minimum = Add(minimum, decorations);
        MinimumSize = minimum;
        SavedCardBounds? saved = _store.Load(_options.Kind);
        Size preferred = Add(CardBoundsRules.ToPixels(saved.HasValue ? saved.Value.UnitSize : new Size((int)Math.Round(_options.PreferredUnits.Width), (int)Math.Round(_options.PreferredUnits.Height)), _scale), decorations);
        // A menu ignores the remembered size and fixes min, max and preferred to its measured
        // content, so it cannot be resized.
        if (_options.FitsContent)
        {
            preferred = Add(CardBoundsRules.ToPixels(ContentUnits(), _scale), decorations);
            minimum = preferred;
            MinimumSize = preferred;
            MaximumSize = preferred;
        }

        // WorkAreaSource replaces the real screens when it is set.
        IReadOnlyList<Rectangle> workAreas = WorkAreaSource == null
            ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(WinForms.Screen.AllScreens, s => s.WorkingArea))
            : WorkAreaSource();

        // Where the window is now, not where it was when the card was
        // summoned: the window may have moved since.
        Rectangle anchor = _options.Owner.CurrentBounds() ?? _options.Owner.Bounds;

        Rectangle intended;
        if (!_options.BesideOwner)
        {
            intended = CardBoundsRules.Place(saved?.Offset, preferred, minimum, anchor, workAreas);
        }
        else
        {
            // Beside an owner the size is its content's and the remembered
            // offset is not used.
            intended = CardBoundsRules.Beside(preferred, anchor, workAreas, 12);
        }

        // Moved away from other open cards of the same kind, so several of
        // them do not sit at exactly the same spot.
        List<System.Drawing.Point> taken = WinForms.Application.OpenForms.OfType<CardWindow>()
            .Where(c => c != this && !c.IsDisposed && c.Visible && c.Kind == Kind)
            .Select(c => c.Location)
            .ToList();
        // Cascading steps the card along by 32 pixels until it no longer sits on another card of
        // the same kind.
        Bounds = CardBoundsRules.Cascade(intended, taken, workAreas, 32);

        // Showing with the top-level form as owner keeps the card above that window and takes it
        // down when the window minimises.
        Show(_options.Owner.TopLevel);
        Activate();

        // Content bound from data may only reach its size once it is loaded,
        // so it is measured again then.
        if (_options.FitsContent)
            _root.Dispatcher.BeginInvoke(new Action(Refit), DispatcherPriority.Loaded);
    }

    private static Size Add(Size a, Size b)
        => new Size(a.Width + b.Width, a.Height + b.Height);

    /// <summary>
    /// The card's content at the width it wants, measured rather than guessed,
    /// so the window is tall enough for it.
    /// </summary>
    /// <remarks>
    /// A little slack is added to the height, because the rendered height can
    /// exceed the measured one once bounds are snapped to the pixel grid.
    /// </remarks>
    private Size ContentUnits()
    {
        // Width is fixed at the preferred width and height is unbounded, so DesiredSize gives the
        // height the content needs at that width.
        double w = _options.PreferredUnits.Width;
        _root.Measure(new System.Windows.Size(w, double.PositiveInfinity));
        return new Size((int)Math.Ceiling(w), (int)Math.Ceiling(_root.DesiredSize.Height) + 2);
    }

    /// <summary>
    /// Grows a card whose content is bound from live data to what that data
    /// arrived as, once it has arrived.
    /// </summary>
    private void Refit()
    {
        if (IsDisposed || !_options.FitsContent) return;
        Size wanted = CardBoundsRules.ToPixels(ContentUnits(), _scale);
        // Refit only grows the window; content that has shrunk leaves the window as it is.
        if (wanted.Height <= ClientSize.Height && wanted.Width <= ClientSize.Width) return;

        // Growing a window past its own maximum size is refused, which is what
        // the two assignments are for.
        MinimumSize = Size.Empty;
        MaximumSize = Size.Empty;
        // Each side takes whichever is larger, wanted or current, so neither shrinks.
        ClientSize = new Size(
            Math.Max(wanted.Width, ClientSize.Width),
            Math.Max(wanted.Height, ClientSize.Height));
        // Min and max are set back to the new size, so the menu stays fixed again.
        MinimumSize = Size;
        MaximumSize = Size;
    }

    /// <summary>
    /// Brings an already-open card to the front and gives it the keyboard.
    /// </summary>
    public void BringForward()
    {
        if (IsDisposed) return;
        // Activate alone does not restore a minimised window.
        if (WindowState == WinForms.FormWindowState.Minimized)
            WindowState = WinForms.FormWindowState.Normal;
        Activate();
        BringToFront();
    }

    public void CloseCard() => CloseFor(CardCloseReason.Program);

    private void CloseFor(CardCloseReason reason)
    {
        // The first reason given is kept, and later calls while closing do nothing, so CardClosed
        // reports why the close began.
        if (IsDisposed || _reason != null) return;
        _reason = reason;
        Close();
    }

    private void OwnerClosed(object sender, WinForms.FormClosedEventArgs e)
        => CloseFor(CardCloseReason.Owner);

    private void OwnerMoved(object sender, EventArgs e)
    {
        // A card that is already closing is not re-owned.
        if (IsDisposed || _reason != null) return;
        try
        {
            // An owner that has been moved into another form is tracked by its outermost form,
            // which is what the card should stay above.
            if (_options.Owner.Window.TopLevelControl is not WinForms.Form toplevel
                || toplevel.IsDisposed || !toplevel.IsHandleCreated)
            {
                // There is no top-level form to be owned by yet.
                return;
            }
            if (ReferenceEquals(Owner, toplevel)) return;
            WinForms.Form previous = Owner;
            try
            {
                // Clearing the owner before setting the new one releases the old relationship
                // first.
                Owner = null;
                Owner = toplevel;
            }
            catch (Exception)
            {
                // The new owner was refused, so the previous one is put back.
                try { Owner = previous; }
                catch (Exception) { }
            }
        }
        catch (Exception)
        {
        }
    }

    // ------------------------------------------------------------------
    // Remembering
    // ------------------------------------------------------------------

    protected override void OnResizeEnd(EventArgs e)
    {
        base.OnResizeEnd(e);
        Remember();
    }

    protected override void OnFormClosing(WinForms.FormClosingEventArgs e)
    {
        // A reason set by CloseFor is kept; otherwise a close caused by the owner closing counts
        // as Owner, and anything else as User.
        if (_reason == null)
            _reason = e.CloseReason == WinForms.CloseReason.FormOwnerClosing
                ? CardCloseReason.Owner
                : CardCloseReason.User;
        // The bounds are saved while the window still has its handle and real size.
        Remember();
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(WinForms.FormClosedEventArgs e)
    {
        base.OnFormClosed(e);
        Release();
        // The handler is taken and cleared first, so it runs at most once even if the form is
        // closed again.
        Action<CardCloseReason> closed = CardClosed;
        CardClosed = null;
        // A null reason here becomes the enum's default value.
        closed?.Invoke(_reason.GetValueOrDefault());
    }

    private void Release()
    {
        // Release runs from both OnFormClosed and Dispose; the flag makes it run once.
        if (_released) return;
        _released = true;
        ModernThemeService.Changed -= ThemeChanged;
        try
        {
            _options.Owner.Window.FormClosed -= OwnerClosed;
            _options.Owner.Window.ParentChanged -= OwnerMoved;
            _options.Owner.Window.VisibleChanged -= OwnerMoved;
            _options.Owner.Window.HandleCreated -= OwnerMoved;
        }
        catch (Exception) { }

        // Detaching the card and dropping the shared dictionaries and name scope lets the caller
        // reuse them, and keeps this window from holding them.
        _root.Child = null;
        _host.Child = null;
        _root.Resources.MergedDictionaries.Clear();
        if (_options.NameScope != null) NameScope.SetNameScope(_root, null);
    }

    private void Remember()
    {
        // A minimised or maximised window, or one never measured, has no bounds worth saving.
        if (WindowState != WinForms.FormWindowState.Normal || !IsHandleCreated || _scale <= 0) return;
        try
        {
            // The offset from the owner is kept from last time unless the
            // current position gives one worth keeping.
            SavedCardBounds? previous = _store.Load(_options.Kind);
            System.Drawing.Point? offset = previous.HasValue ? previous.Value.Offset : (System.Drawing.Point?)null;
            Rectangle? owner = _options.Owner.CurrentBounds();
            if (owner != null)
            {
                IReadOnlyList<Rectangle> workAreas = WorkAreaSource == null
                    ? System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(WinForms.Screen.AllScreens, s => s.WorkingArea))
                    : WorkAreaSource();
                // Only an offset judged worth keeping against the current owner and screens
                // replaces the stored one.
                System.Drawing.Point? kept = CardBoundsRules.OffsetToKeep(Bounds, owner.Value, workAreas);
                if (kept != null) offset = kept;
            }
            _store.Save(_options.Kind, new SavedCardBounds
            {
                Location = Location,
                UnitSize = CardBoundsRules.ToUnits(ClientSize, _scale),
                Offset = offset,
            });
        }
        catch (Exception) { }
    }

    // ------------------------------------------------------------------
    // Closing
    // ------------------------------------------------------------------

    protected override bool ProcessCmdKey(ref WinForms.Message msg, WinForms.Keys keyData)
    {
        if (keyData == WinForms.Keys.Escape)
        {
            // Escape inside the card's own content is left to that content.
            if (_host.Child != null
                && Keyboard.FocusedElement is DependencyObject focused
                && IsInside(focused))
            {
                return base.ProcessCmdKey(ref msg, keyData);
            }
            Close();
            return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    private bool IsInside(DependencyObject element)
    {
        for (DependencyObject p = element; p != null; p = ParentOf(p))
        {
            if (ReferenceEquals(p, _root)) return true;
        }
        return false;
    }

    private static DependencyObject ParentOf(DependencyObject d)
    {
        // Visual parents are followed for visuals and logical parents otherwise, since elements
        // such as text runs have no visual parent.
        if (d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D)
            return System.Windows.Media.VisualTreeHelper.GetParent(d);
        return System.Windows.LogicalTreeHelper.GetParent(d);
    }

    protected override void Dispose(bool disposing)
    {
        // Release is called only when disposing, since finalization must not touch other managed
        // objects.
        if (disposing) Release();
        base.Dispose(disposing);
    }
}
