using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ModernCard
{
    /// <summary>
    /// A card that is shown by its overlay's visibility, and that can be floated.
    ///
    /// When the overlay becomes visible the card is floated into its own window, and when the
    /// overlay is hidden the floating window is closed. Floating hides the overlay without
    /// changing its visibility.
    /// </summary>
    public sealed class OverlayCard
    {
        public static Func<string, FrameworkElement, FrameworkElement, Func<ModernPalette>, ICardFloat> FloatFactory;

        private readonly string _kind;
        private readonly FrameworkElement _overlay;
        private readonly FrameworkElement _card;
        private readonly Func<string> _title;
        private readonly Action _cancel;
        private readonly bool _modal;
        private readonly Action<KeyEventArgs> _keys;

        private FrameworkElement _view;
        private ICardFloat _float;
        private bool _floating;
        private bool _scheduled;
        private bool _overlayHidden;
        private KeyEventHandler _keyHook;
        private FrameworkElement _keyRoot;
        private object _opacityBefore = DependencyProperty.UnsetValue;
        private object _hitBefore = DependencyProperty.UnsetValue;

        private OverlayCard(string kind, FrameworkElement overlay, FrameworkElement card,
                            Func<string> title, Action cancel, bool modal, Action<KeyEventArgs> keys)
        {
            _kind = kind;
            _overlay = overlay;
            _card = card;
            _title = title;
            _cancel = cancel;
            _modal = modal;
            _keys = keys;

            // Deferred instead of handled at once, so a burst of visibility changes is dealt with
            // once, after they have settled.
            overlay.IsVisibleChanged += delegate(object s, DependencyPropertyChangedEventArgs e)
            {
                Schedule();
            };
        }

        public static OverlayCard Attach(string kind, FrameworkElement overlay, FrameworkElement card,
                                         Func<string> title, Action cancel, bool modal = false,
                                         Action<KeyEventArgs> keys = null)
        {
            if (overlay == null)
            {
                throw new ArgumentNullException("overlay");
            }
            if (card == null)
            {
                throw new ArgumentNullException("card");
            }
            OverlayCard host = new OverlayCard(kind, overlay, card, title, cancel, modal, keys);

            // A card can already be up when the host is attached, and the visibility event is not
            // raised for a value the property already has.
            if ((overlay.Visibility == Visibility.Visible) && overlay.IsVisible)
            {
                host.Schedule();
            }
            return host;
        }

        /// <summary>
        /// Attach to an overlay that is a scrim with one card in it: the first child is the scrim
        /// and the last child that is not a popup is the card. The title is
        /// <paramref name="what"/> followed by the window's title when there is one.
        /// </summary>
        public static OverlayCard AttachScrimmed(string kind, Panel overlay, string what,
                                                 Action cancel = null, bool modal = false,
                                                 Action<KeyEventArgs> keys = null,
                                                 Func<string> windowTitle = null)
        {
            if (overlay == null)
            {
                throw new ArgumentNullException("overlay");
            }
            if (overlay.Children.Count < 2)
            {
                throw new ArgumentException("an overlay with a scrim and a card has two children at least", "overlay");
            }
            FrameworkElement scrim = overlay.Children[0] as FrameworkElement;
            FrameworkElement card = null;
            // Searched from the last child down, stopping above index 0, which is the scrim; a
            // trailing popup is skipped.
            for (int i = (overlay.Children.Count - 1); (i >= 1) && (card == null); i--)
            {
                FrameworkElement child = overlay.Children[i] as FrameworkElement;
                if ((child != null) && !(child is System.Windows.Controls.Primitives.Popup))
                {
                    card = child;
                }
            }
            if ((scrim == null) || (card == null))
            {
                throw new ArgumentException("the scrim and the card are elements", "overlay");
            }

            return Attach(kind, overlay, card, delegate()
            {
                return Words(what, windowTitle, overlay);
            }, cancel ?? new Action(delegate()
            {
                // A click on the scrim is what cancels, if the caller did not say otherwise, but
                // it is raised rather than called so that whatever it is wired to happens once.
                RaiseClick(scrim);
            }), modal, keys);
        }

        /// <summary>
        /// Attach to a layer that is drawn over the window, floating <paramref name="host"/>
        /// as the card.
        /// </summary>
        public static OverlayCard AttachLayer(string kind, Panel layer, FrameworkElement host, string what,
                                              Action cancel, bool modal = false,
                                              Action<KeyEventArgs> keys = null,
                                              Func<string> windowTitle = null)
        {
            if (layer == null)
            {
                throw new ArgumentNullException("layer");
            }
            if (host == null)
            {
                throw new ArgumentNullException("host");
            }
            return Attach(kind, layer, host, delegate()
            {
                return Words(what, windowTitle, layer);
            }, cancel, modal, keys);
        }

        private static string Words(string what, Func<string> windowTitle, FrameworkElement inside)
        {
            string window = null;
            try
            {
                window = (windowTitle != null) ? windowTitle() : null;
            }
            catch (Exception)
            {
                // A title that cannot be had is the same as one that is not there.
            }
            if (String.IsNullOrWhiteSpace(window))
            {
                try
                {
                    CardOwner owner = CardOwner.Of(inside);
                    // When no title is given, the owning window's text is used.
                    window = ((owner != null) && (owner.Window != null)) ? owner.Window.Text : null;
                }
                catch (Exception)
                {
                    // No window to name.
                }
            }
            if (!(String.IsNullOrWhiteSpace(window)))
            {
                // For example "Alerts" in a window titled "Main" gives "Alerts - Main".
                return what + " - " + window;
            }
            return what;
        }

        private static void RaiseClick(FrameworkElement scrim)
        {
            MouseButtonEventArgs args = new MouseButtonEventArgs(
                Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left);
            args.RoutedEvent = System.Windows.UIElement.MouseLeftButtonDownEvent;
            args.Source = scrim;
            scrim.RaiseEvent(args);
        }

        public bool IsFloating { get { return _floating; } }
        public CardWindow Window { get { return (_float as FloatingCard) == null ? null : ((FloatingCard)_float).Window; } }

        // -- Showing and hiding ---------------------------------------------------

        public void Sync()
        {
            // Cleared first, so a change arriving during this pass schedules another one.
            _scheduled = false;
            if (_overlay.Visibility == Visibility.Visible)
            {
                // Already floating, or visible only by its own property, means there is nothing to
                // do yet.
                if (_floating || !(_overlay.IsVisible))
                {
                    return;
                }
                TryFloat();
            }
            else
            {
                if (_floating)
                {
                    Unfloat();
                }
                else
                {
                    // The overlay may still be transparent from an earlier float even though
                    // nothing is floating now.
                    RestoreOverlay();
                }
            }
        }

        private void Schedule()
        {
            // Only one Sync is queued at a time, however many changes arrive.
            if (_scheduled)
            {
                return;
            }
            _scheduled = true;
            try
            {
                _overlay.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(Sync));
            }
            catch (Exception)
            {
                // When the queueing itself fails, the flag is cleared, or no later change could
                // schedule again.
                _scheduled = false;
            }
        }

        // -- The window -----------------------------------------------------------

        private void TryFloat()
        {
            // The style owner is looked up once and kept for later floats.
            FrameworkElement view = _view ?? (_view = TokenOwner());
            if (view == null)
            {
                return;
            }
            ICardFloat floating = _float ?? (_float = MakeFloat(view));
            if (!(CardPlacements.ShouldFloat(_kind, view, _card)))
            {
                return;
            }

            Size wanted = CardFit.PreferredWindow(view, _card, new Size(360, 200));
            // The minimum is 320 by 200, but never more than the preferred size itself.
            Size least = new Size(Math.Min(wanted.Width, 320.0), Math.Min(wanted.Height, 200.0));
            if (floating.TryOpen(TitleNow(), wanted, least, OnClosed))
            {
                _floating = true;
                // A modal card leaves the overlay showing, with its scrim over the window.
                if (!(_modal))
                {
                    HideOverlay();
                }
                HookKeys();
            }
        }

        private void HookKeys()
        {
            if (_keys == null)
            {
                return;
            }
            // Keys are hooked only on the built-in FloatingCard, since only it exposes the
            // window's root.
            FloatingCard floatingCard = _float as FloatingCard;
            CardWindow window = (floatingCard == null) ? null : floatingCard.Window;
            _keyRoot = (window == null) ? null : window.Root;
            if (_keyRoot == null)
            {
                return;
            }
            _keyHook = new KeyEventHandler(delegate(object s, KeyEventArgs e)
            {
                // Keys already handled in the window are not passed on.
                if (e.Handled)
                {
                    return;
                }
                try
                {
                    _keys(e);
                }
                catch (Exception)
                {
                    // A key handler throwing is not what closes the card.
                }
            });
            // PreviewKeyDown is tunnelling, so the root sees the key before the focused control
            // does.
            _keyRoot.PreviewKeyDown += _keyHook;
        }

        private void UnhookKeys()
        {
            if ((_keyRoot != null) && (_keyHook != null))
            {
                _keyRoot.PreviewKeyDown -= _keyHook;
            }
            _keyRoot = null;
            _keyHook = null;
        }

        private ICardFloat MakeFloat(FrameworkElement view)
        {
            Func<ModernPalette> palette = delegate()
            {
                return ModernThemeService.PaletteFor(view.Resources);
            };
            ICardFloat made = (FloatFactory == null) ? null : FloatFactory(_kind, view, _card, palette);
            // A factory returning null falls back to FloatingCard.
            return (made != null) ? made : new FloatingCard(_kind, view, _card, palette);
        }

        private void Unfloat()
        {
            ICardFloat floating = _float;
            try
            {
                if (floating != null)
                {
                    // Close leads to OnClosed, which already restores; the check below covers a
                    // Close that did not call back.
                    floating.Close();
                }
            }
            catch (Exception)
            {
                // The card is put back in the window below whatever this does.
            }
            if (_floating)
            {
                _floating = false;
                UnhookKeys();
                RestoreOverlay();
            }
        }

        private void OnClosed(CardCloseReason reason)
        {
            // Taken before clearing, so a close that comes after Unfloat has already run does not
            // cancel again.
            bool was = _floating;
            _floating = false;
            UnhookKeys();
            RestoreOverlay();
            // A close made by the program, such as hiding the overlay, does not cancel; only a
            // user close of a floating card does.
            if (!(was) || (reason == CardCloseReason.Program))
            {
                return;
            }
            try
            {
                if (_cancel != null)
                {
                    _cancel();
                }
            }
            catch (Exception)
            {
                // Closing the overlay again is not worth propagating out of OnClosed.
            }
        }

        private string TitleNow()
        {
            try
            {
                string title = (_title == null) ? null : _title();
                return String.IsNullOrWhiteSpace(title) ? _kind : title;
            }
            catch (Exception)
            {
                return _kind;
            }
        }

        // -- Hiding it without hiding it ------------------------------------------

        /// <summary>
        /// The overlay is hidden by going transparent, and being unable to be clicked, rather
        /// than by its visibility.
        ///
        /// The visibility has to stay what it is: hiding the overlay is what closes the floating
        /// card, so this leaves anything asking whether the overlay is shown unaffected.
        /// </summary>
        private void HideOverlay()
        {
            if (_overlayHidden)
            {
                return;
            }
            // The local values are kept so RestoreOverlay can clear or put back exactly what was
            // set before.
            _opacityBefore = _overlay.ReadLocalValue(System.Windows.UIElement.OpacityProperty);
            _hitBefore = _overlay.ReadLocalValue(System.Windows.UIElement.IsHitTestVisibleProperty);
            _overlay.Opacity = 0;
            _overlay.IsHitTestVisible = false;
            _overlayHidden = true;
        }

        private void RestoreOverlay()
        {
            if (!(_overlayHidden))
            {
                return;
            }
            _overlayHidden = false;

            Put(System.Windows.UIElement.OpacityProperty, _opacityBefore);
            Put(System.Windows.UIElement.IsHitTestVisibleProperty, _hitBefore);
        }

        private void Put(DependencyProperty property, object before)
        {
            if (before == DependencyProperty.UnsetValue)
            {
                _overlay.ClearValue(property);
            }
            else
            {
                _overlay.SetValue(property, before);
            }
        }

        // -- Where the styles are -------------------------------------------------

        /// <summary>
        /// The nearest window or view with the card's styles, which is also whose colours the
        /// card takes.
        /// </summary>
        private FrameworkElement TokenOwner()
        {
            DependencyObject at = _overlay;
            while (at != null)
            {
                FrameworkElement found = at as FrameworkElement;
                // The first element up the tree whose resources hold "ChromeBrush" is the one the
                // card takes its styles from.
                if ((found != null) && found.Resources.Contains("ChromeBrush"))
                {
                    return found;
                }
                at = ParentOf(at);
            }
            return null;
        }

        private static DependencyObject ParentOf(DependencyObject at)
        {
            DependencyObject parent = LogicalTreeHelper.GetParent(at);
            if (parent != null)
            {
                return parent;
            }
            // Only Visual and Visual3D have a visual parent; asking it of anything else throws.
            if (!(at is Visual) && !(at is System.Windows.Media.Media3D.Visual3D))
            {
                return null;
            }
            return VisualTreeHelper.GetParent(at);
        }
    }
}
