namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// Where the window's name sits in its title bar, so a click on it can be
    /// told apart from a click elsewhere.
    /// </summary>
    public static class MsTitleBar
    {
        public const int NameStart = 31;
        public const int Before = 6;
        public const int After = 10;

        /// <summary>
        /// Where the visible left edge is, in the same coordinates the click
        /// is given in: one pixel less unless the window is maximised.
        /// </summary>
        public static int VisibleLeft(int boundsLeft, int frameBorderWidth, bool maximized)
        {
            // Not maximised: the frame's outer pixel is not counted, e.g. left 100, border 8 gives
            // 107; maximised gives 108.
            return boundsLeft + frameBorderWidth - (!maximized ? 1 : 0);
        }

        /// <summary>
        /// Whether a point, measured from the visible left edge, is on the name,
        /// allowing <see cref="Before"/> pixels before it and <see cref="After"/>
        /// after its end.
        /// </summary>
        public static bool IsOnName(int xFromVisibleLeft, int textWidth)
        {
            // With the name starting at 31, the area runs from 25 to 31 + textWidth + 10, both
            // ends included.
            return xFromVisibleLeft >= NameStart - Before
                && xFromVisibleLeft <= NameStart + textWidth + After;
        }
    }
}
