using System;
using System.Drawing;
using System.Windows;
using WinForms = System.Windows.Forms;

namespace CyleNia.TIProGUI.ModernCard;

/// <summary>
/// Who a card belongs to. The anchor and the owning window follow the window
/// a card was summoned from.
/// </summary>
public sealed class CardOwner
{
    /// <summary>
    /// The form that owns the card's window.
    /// </summary>
    public WinForms.Form Window { get; private set; }

    /// <summary>The form that window sits in.</summary>
    public WinForms.Form TopLevel { get; private set; }

    /// <summary>Where the window was when the card was opened.</summary>
    public Rectangle Bounds { get; private set; }

    /// <summary>
    /// The anchor for this card, in screen space, at this moment.
    /// The window may have moved since it opened, so the card reads this at
    /// the moment it opens instead of storing the one it was given.
    /// </summary>
    /// <remarks>
    /// Null when the window has been closed: there is then nothing to anchor
    /// to, and <see cref="Bounds"/> is last place it was, not a place to open.
    /// </remarks>
    public Rectangle? CurrentBounds()
    {
        // A control can be disposed between the check and the measuring, and that throws; it reads
        // as "no anchor" rather than failing the caller.
        try
        {
            WinForms.Control host = _host;
            // Without a handle the control has no screen position, so there is nothing to measure
            // against.
            if (host == null || host.IsDisposed || !host.IsHandleCreated) return null;
            return host.RectangleToScreen(host.ClientRectangle);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <param name="form">
    /// May be null, in which case there is no owner.
    /// </param>
    public static CardOwner OfForm(WinForms.Form form)
    {
        // A form with no handle yet has no screen position, so no owner is made from it rather
        // than one anchored at a meaningless spot.
        if (form == null || form.IsDisposed || !form.IsHandleCreated) return null;
        // A form set into another as a child is not top level itself; the window the card is shown
        // over is the outermost form, and a form that is its own top level stands for itself.
        WinForms.Form topLevel = form.TopLevelControl as WinForms.Form ?? form;
        if (topLevel.IsDisposed || !topLevel.IsHandleCreated) return null;
        return new CardOwner
        {
            Window = form,
            TopLevel = topLevel,
            Bounds = form.RectangleToScreen(form.ClientRectangle),
            _host = form,
        };
    }

    /// <summary>
    /// The card's window, found from the form the element is rendered into.
    /// </summary>
    public static CardOwner Of(FrameworkElement element)
    {
        if (element == null) return null;
        try
        {
            // Only an element rendered into a Win32 window has a handle to trace back to a form;
            // one not yet shown, or hosted some other way, gives no owner.
            if (PresentationSource.FromVisual(element) is not
                    System.Windows.Interop.HwndSource source
                || source.Handle == IntPtr.Zero)
            {
                return null;
            }
            // The handle belongs to the interop surface, which is a child control inside the form,
            // so the child lookup finds the hosting control and FindForm then walks up to its
            // form.
            WinForms.Control surface = WinForms.Control.FromChildHandle(source.Handle);
            if (surface == null || surface.IsDisposed) return null;
            WinForms.Form window = surface.FindForm();
            if (window == null || window.IsDisposed) return null;
            WinForms.Form topLevel = surface.TopLevelControl as WinForms.Form
                                     ?? window;
            if (topLevel.IsDisposed || !topLevel.IsHandleCreated) return null;
            // The anchor is the hosting control's area, not the whole form, so a card lines up
            // with the part of the window the element sits in.
            Rectangle bounds = surface.RectangleToScreen(surface.ClientRectangle);
            return new CardOwner
            {
                Window = window,
                TopLevel = topLevel,
                Bounds = bounds,
                _host = surface,
            };
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The control whose window <see cref="CurrentBounds"/> measures.
    /// </summary>
    private WinForms.Control _host;
}
