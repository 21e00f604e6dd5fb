using System;
using System.Windows;

namespace CyleNia.TIProGUI.ModernCard
{
    /// <summary>
    /// Decides about what will not fit.
    ///
    /// The card is measured with unlimited height, the way it would lay itself out if nothing
    /// held it in, and that size is compared with the room the view has.
    /// </summary>
    public static class CardFit
    {
        /// <summary>
        /// A margin left around the card, so that it is not back against the edges of the client
        /// area.
        /// </summary>
        public const double Margin = 12.0;

        /// <summary>
        /// Measuring does not always give the exact size the control is drawn at, so a card that
        /// is not bigger by a pixel or so is still a card that fits.
        /// </summary>
        private const double Tolerance = 0.5;

        /// <summary>
        /// Whether the card, measured without a height, is bigger than the area with the margin
        /// around it. An area with no size is nothing to measure against.
        /// </summary>
        public static bool IsCutOff(Size wanted, Size area)
        {
            // An unmeasured view, zero in either direction, never reports the card as cut off.
            if ((area.Width <= 0.0) || (area.Height <= 0.0))
            {
                return false;
            }
            // Both margins come off each dimension; a 400 by 300 area leaves 376 by 276 for the
            // card.
            double height = area.Height - (Margin * 2.0);
            double width = area.Width - (Margin * 2.0);
            // With a 276 room, a wanted height of 276.4 still fits, and 276.6 is cut off.
            return (((wanted.Height > (height + Tolerance)) || (wanted.Width > (width + Tolerance))));
        }

        /// <summary>
        /// Whether the card, measured at the view's width with no limit on its height, is cut off
        /// by the view.
        /// </summary>
        public static bool IsCutOff(FrameworkElement view, FrameworkElement card)
        {
            if ((view == null) || (card == null))
            {
                return false;
            }
            Size area = new Size(view.ActualWidth, view.ActualHeight);
            if ((area.Width <= 0.0) || (area.Height <= 0.0))
            {
                return false;
            }
            try
            {
                // Measured at the view's width with no height limit, so the height is what the
                // card wants rather than what it was given.
                card.Measure(new Size(area.Width, Double.PositiveInfinity));
                Size wanted = card.DesiredSize;
                // The card's own top and bottom margins come off, because IsCutOff already takes
                // its own margin from the area.
                double needed = Math.Max(0.0, wanted.Height - card.Margin.Top - card.Margin.Bottom);
                // A card with no set width is compared on height alone, because it takes the width
                // it is given.
                return IsCutOff(new Size((Double.IsNaN(card.Width) ? 0.0 : card.Width), needed), area);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                // Measuring out of the layout pass leaves a stale desired size; invalidating lets
                // the next layout pass measure it properly.
                card.InvalidateMeasure();
            }
        }

        /// <summary>
        /// The size a floating window is asked for: the size the card would like rather than the
        /// size it has got, because the card fills what it is given.
        /// </summary>
        public static Size PreferredWindow(FrameworkElement view, FrameworkElement card, Size least)
        {
            double width = least.Width;
            double height = least.Height;
            try
            {
                // An unmeasured view is taken as 440 wide.
                double given = ((view != null) && (view.ActualWidth > 0.0)) ? view.ActualWidth : 440.0;
                card.Measure(new Size(
                    (Double.IsNaN(card.Width)) ? Math.Max(given, 420.0) : (card.Width + card.Margin.Left + card.Margin.Right),
                    Double.PositiveInfinity));
                // Rounded up, so the window is never a fraction smaller than the card wants, and
                // never below the least size.
                width = Math.Max(width, Math.Ceiling(card.DesiredSize.Width));
                height = Math.Max(height, Math.Ceiling(card.DesiredSize.Height));
            }
            catch (Exception)
            {
                // The least size will do.
            }
            finally
            {
                card.InvalidateMeasure();
            }
            return new Size(width, height);
        }
    }
}
