using System;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// What the strategy bank does with a window that is too narrow for it.
    ///
    /// <para>Below <see cref="HidesBelow"/> the bank is hidden. It only comes
    /// back at <see cref="ReturnsAt"/> or wider, so a window being dragged does
    /// not keep opening and closing the panel.</para>
    /// </summary>
    public static class MsBankFit
    {
        public const int HidesBelow = 760;
        public const int ReturnsAt = 820;
        public const int LeastWidth = 120;

        /// <summary>Whether the bank should open when the window is restored
        /// from its configuration.</summary>
        public static bool OpensOnRestore(bool savedOpen, int strategies)
        {
            // Opens only when saved open and the window holds no strategies yet.
            return savedOpen && strategies == 0;
        }

        /// <summary>The widest the bank may take in a window this wide. Never
        /// below 120.</summary>
        public static double MaxWidthFor(int windowWidth)
        {
            // Four pixels are left for the splitter; e.g. a 300-wide window allows 296, and a
            // 50-wide one still allows 120.
            return Math.Max(LeastWidth, windowWidth - 4);   // The splitter's divider
        }

        /// <summary>
        /// What to do now for a window of <paramref name="width"/>.
        ///
        /// <paramref name="wanted"/> is whether the bank is wanted at all.
        /// <paramref name="autoHidden"/> marks a panel this method hid itself,
        /// which tells it apart from one the user asked to be hidden.
        /// </summary>
        public static void Next(bool wanted, bool autoHidden, bool visible, int width,
            out bool nowVisible, out bool nowAutoHidden)
        {
            nowVisible = visible;
            nowAutoHidden = autoHidden;
            // A zero or negative width, as while minimised, changes nothing, so minimising does
            // not auto-hide.
            if (!wanted || width <= 0) return;

            // A panel the user hid is never auto-shown, and only a visible panel is auto-hidden.
            if (!autoHidden && visible && width < HidesBelow)
            {
                nowVisible = false;
                nowAutoHidden = true;
            }
            else if (autoHidden && width >= ReturnsAt)
            {
                nowVisible = true;
                nowAutoHidden = false;
            }
        }
    }
}
