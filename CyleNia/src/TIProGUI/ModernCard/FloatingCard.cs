using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ModernCard
{
    /// <summary>
    /// One card, rehoused in its own window.
    ///
    /// An element can have only one parent at a time, so the card is taken out of the panel it
    /// is in and put back when the window is closed, at the same position it was taken from.
    /// Every property that was changed to fill the window is put back to its earlier value.
    ///
    /// The window is given the resources and the name scope of the view the card came from, so
    /// the card's styles and names still resolve.
    /// </summary>
    public sealed class FloatingCard : ICardFloat
    {
        private readonly string _kind;
        private readonly FrameworkElement _view;   // the control that owns the card's styles
        private readonly FrameworkElement _card;
        private readonly Func<ModernPalette> _palette;

        private CardWindow _window;
        private Panel _parent;
        private int _index;
        private Action<CardCloseReason> _closed;
        private readonly List<Action> _undo = new List<Action>();

        public FloatingCard(string kind, FrameworkElement view, FrameworkElement card,
                            Func<ModernPalette> palette)
        {
            _kind = kind;
            // The card's styles and names are looked up from this view, so the window is given its
            // resources and name scope.
            _view = view;
            _card = card;
            _palette = palette;
        }

        public bool IsFloating { get { return _window != null; } }
        public CardWindow Window { get { return _window; } }

        // -- Open and close -------------------------------------------------------

        public bool TryOpen(string title, Size preferredUnits, Size minimumUnits,
                            Action<CardCloseReason> closed)
        {
            // A second open while a window is still up only brings that window forward, and counts
            // as opened.
            if (_window != null && !(_window.IsDisposed))
            {
                _window.BringForward();
                return true;
            }

            if (!(CardPlacements.ShouldFloat(_kind, _view, _card)))
            {
                return false;
            }

            CardOwner owner = CardOwner.Of(_view);
            if (owner == null)
            {
                return false;
            }

            // The logical parent is asked first, then the visual one; only a Panel can be taken
            // from and put back into by index.
            Panel parent = (LogicalTreeHelper.GetParent(_card) ?? VisualTreeHelper.GetParent(_card)) as Panel;
            if (parent == null)
            {
                return false;
            }
            _parent = parent;
            // Recorded before the card is removed, so Restore can put it back at the same position
            // among its siblings.
            _index = parent.Children.IndexOf(_card);
            _closed = closed;

            CardWindow window = null;
            try
            {
                // The card has to leave its panel before it can be given to the window, because an
                // element has only one parent.
                parent.Children.RemoveAt(_index);
                // Flattening comes after removal, so every value it changes is recorded and can be
                // undone if the window fails.
                Flatten();

                CardWindowOptions options = new CardWindowOptions();
                options.Kind = _kind;
                options.Title = title;
                options.Card = _card;
                options.Resources = _view.Resources;
                options.NameScope = NameScope.GetNameScope(_view);
                options.Owner = owner;
                options.PreferredUnits = preferredUnits;
                options.MinimumUnits = minimumUnits;
                options.Palette = _palette;

                window = new CardWindow(options);
                // Subscribed before Open, so a window that closes while opening still restores the
                // card.
                window.CardClosed += new Action<CardCloseReason>(OnClosed);
                _window = window;
                window.Open();
                return true;
            }
            catch (Exception exp)
            {
                Log("FloatingCard - " + _kind + " could not float, shown in the window: "
                    + exp.GetType().Name + ": " + exp.Message);
                // Cleared first, so IsFloating is false whatever happens during the cleanup below.
                _window = null;
                if (window != null)
                {
                    // Unsubscribed before disposing, so the dispose cannot run OnClosed and
                    // restore the card a second time.
                    window.CardClosed -= new Action<CardCloseReason>(OnClosed);
                    try
                    {
                        window.Dispose();
                    }
                    catch (Exception)
                    {
                        // Put it back in the window before anything else goes wrong.
                    }
                }
                // Undoes the flattening and puts the card back in its panel, so a failed float
                // leaves the card where it was.
                Restore();
                return false;
            }
        }

        public void Close()
        {
            CardWindow window = _window;
            if (window != null)
            {
                window.CloseCard();
            }
        }

        public void RefreshTheme()
        {
            CardWindow window = _window;
            if (window != null)
            {
                window.RefreshTheme();
            }
        }

        // -- The card -------------------------------------------------------------

        /// <summary>
        /// The card's size, margins and alignment are set to fill the window, and its border
        /// loses its rounded corners and thickness.
        ///
        /// Every value changed is recorded first, so that Restore can put back exactly what was
        /// there, clearing the ones that were not set locally.
        /// </summary>
        private void Flatten()
        {
            Set(_card, FrameworkElement.WidthProperty, Double.NaN);
            Set(_card, FrameworkElement.HeightProperty, Double.NaN);
            Set(_card, FrameworkElement.MaxWidthProperty, Double.PositiveInfinity);
            Set(_card, FrameworkElement.MaxHeightProperty, Double.PositiveInfinity);
            Set(_card, FrameworkElement.MarginProperty, new Thickness(0));
            Set(_card, FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            Set(_card, FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);

            // The border is either the card itself or the content of a wrapper around it.
            Border border = _card as Border;
            if (border == null)
            {
                ContentControl wrapper = _card as ContentControl;
                border = ((wrapper != null) ? (wrapper.Content as Border) : null);
            }
            if (border != null)
            {
                Set(border, Border.CornerRadiusProperty, new CornerRadius(0));
                Set(border, Border.BorderThicknessProperty, new Thickness(0));
            }
        }

        /// <summary>
        /// Reads the local value before setting the new one; UnsetValue means nothing was set
        /// locally, and undo then clears the property rather than pinning the old effective value.
        /// </summary>
        private void Set(DependencyObject target, DependencyProperty property, object value)
        {
            object before = target.ReadLocalValue(property);
            _undo.Add(() =>
            {
                if (before == DependencyProperty.UnsetValue)
                {
                    target.ClearValue(property);
                }
                else if (before is BindingExpressionBase)
                {
                    BindingOperations.SetBinding(target, property, ((BindingExpressionBase)before).ParentBindingBase);
                }
                else
                {
                    target.SetValue(property, before);
                }
            });
            target.SetValue(property, value);
        }

        /// <summary>
        /// Put the card back exactly as it was: the values it was given, and in the same place it
        /// was taken from.
        /// </summary>
        private void Restore()
        {
            // Undone newest first, so a property set twice ends at its first recorded value.
            for (int i = (_undo.Count - 1); i >= 0; i--)
            {
                try
                {
                    _undo[i]();
                }
                catch (Exception)
                {
                    // One value failing to be put back is not a reason not to put the rest
                    // back.
                }
            }
            // Cleared so that a later Restore, or the next float, does not replay these undos.
            _undo.Clear();

            // Reinserts only when the card has no parent of either kind, so a card already put
            // elsewhere is not taken from it.
            if ((_parent != null) && (_card.Parent == null) && (VisualTreeHelper.GetParent(_card) == null))
            {
                // Clamped to the current count, because the panel may have lost children while the
                // card was away; for example index 5 with 3 children inserts at the end.
                _parent.Children.Insert(Math.Min(_index, _parent.Children.Count), _card);
            }
        }

        // -- Closing --------------------------------------------------------------

        private void OnClosed(CardCloseReason reason)
        {
            // Cleared before Restore and the callback, so a handler that calls TryOpen again opens
            // a new window.
            _window = null;

            Restore();

            Action<CardCloseReason> closed = _closed;
            // Taken and cleared before the call, so the handler runs at most once for each open.
            _closed = null;
            try
            {
                if (closed != null)
                {
                    closed(reason);
                }
            }
            catch (Exception exp)
            {
                // The window is already taken apart. A handler that fails here must not keep the
                // caller from finding out the card is gone.
                Log("FloatingCard - " + _kind + " closed handler failed: " + exp.GetType().Name
                    + ": " + exp.Message);
            }
        }

        private static void Log(string line)
        {
            try
            {
                Action<string> log = LogLine;
                if (log != null)
                {
                    log(line);
                }
            }
            catch (Exception)
            {
                // The support log is not there to find out whether the support log is working.
            }
        }

        /// <summary>
        /// Where a line in the support upload log goes. By default this is SupportUploadLogger.Log;
        /// it can be replaced.
        /// </summary>
        public static Action<string> LogLine = new Action<string>(delegate(string line)
        {
            try
            {
                SupportUploadLogger.Log(line);
            }
            catch (Exception)
            {
                // The support log is not there to find out whether the support log is working.
            }
        });
    }
}
