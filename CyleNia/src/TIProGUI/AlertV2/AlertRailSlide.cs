using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// How far the column rail rests from the edge it is docked to, measured
    /// from its own edge.
    /// </summary>
    public static class AlertRailSlide
    {
        /// <summary>
        /// How much of the rail stays in view when it is slid aside: a sliver
        /// that still tells the strip "pointer here → reveal".
        /// </summary>
        public const double Sliver = 4;

        /// <summary>
        /// How far the rail sits from its own edge once slid aside: all but a
        /// sliver of its thickness - the width for a column, the height for a
        /// row.
        /// </summary>
        public static Vector HiddenOffset(AlertRailEdge edge, double thickness)
        {
            // Clamped at zero so a rail thinner than the sliver is not pushed the wrong way; a
            // 40-wide column slides 36 and leaves 4 in view.
            var beyond = Math.Max(0, thickness - Sliver);

            // Each edge slides outward: Left and Top go negative, Bottom and Right positive; any
            // value not listed is treated as Right.
            switch (edge)
            {
                case AlertRailEdge.Left:   return new Vector(-beyond, 0);
                case AlertRailEdge.Top:    return new Vector(0, -beyond);
                case AlertRailEdge.Bottom: return new Vector(0, beyond);
                default:                    return new Vector(beyond, 0);
            }
        }

        /// <summary>
        /// Moves the rail to a resting place, easing the move by default.
        ///
        /// ONLY the slide moves it: every constraint it had before - its
        /// width, its maximum height - stays exactly as it was, so nothing
        /// that already worked is changed by this.
        /// </summary>
        public static void Apply(TranslateTransform slide, Vector target, bool animate)
        {
            if (slide == null) return;

            bool settled = slide.X == target.X && slide.Y == target.Y;

            // An animation still running would hold the property at its animated value, so both
            // are cleared before the plain set; a settled, unanimated slide is also set directly.
            if (!animate || (settled && !slide.HasAnimatedProperties))
            {
                slide.BeginAnimation(TranslateTransform.XProperty, null);
                slide.BeginAnimation(TranslateTransform.YProperty, null);
                slide.X = target.X;
                slide.Y = target.Y;
                return;
            }

            // Each new animation starts from the current animated value, so a reversal mid-slide
            // continues from where the rail is.
            var duration = TimeSpan.FromMilliseconds(140);
            var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };

            slide.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(target.X, duration) { EasingFunction = ease });
            slide.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(target.Y, duration) { EasingFunction = ease });
        }
    }
}
