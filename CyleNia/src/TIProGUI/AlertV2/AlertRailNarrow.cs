namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Tucking the rail away when its window is too narrow for it.
    ///
    /// The rail steps aside below one width and comes back only at a larger
    /// one, so a window resized around the limit does not make it flicker.
    ///
    /// This is a rule: there is no view and no control here. It returns, so it
    /// can be tested.
    /// </summary>
    public static class AlertRailNarrow
    {
        /// <summary>
        /// Below this width the rail steps aside.
        /// </summary>
        public const double HidesBelow = 400;

        /// <summary>
        /// At or above this width a rail that stepped aside takes its place
        /// again.
        /// </summary>
        public const double ReturnsAt = 440;

        /// <summary>
        /// The rail's new choice, given where it is now and the width.
        /// </summary>
        public static bool Next(bool applies, bool steppedAside, double width)
        {
            // When the rule does not apply the answer is always "not stepped aside", whatever the
            // width.
            if (!applies) return false;

            // Nothing has been measured yet, so there is no asking to
            // answer: put nothing away on a measurement that does not exist.
            if (width <= 0) return steppedAside;

            // Between 400 and 440 the current choice stands, so a rail hidden at 399 stays hidden
            // at 420 and returns only at 440.
            if (!steppedAside && width < HidesBelow) return true;
            if (steppedAside && width >= ReturnsAt) return false;
            return steppedAside;
        }

        /// <summary>
        /// Whether the rail is chosen to be shown in a window that has been
        /// measured and is narrower than the width it returns at.
        /// </summary>
        public static bool IsAskingInANarrowWindow(AlertRailDisplay chosen, double width)
            => chosen == AlertRailDisplay.Shown && width > 0 && width < ReturnsAt;
    }
}
