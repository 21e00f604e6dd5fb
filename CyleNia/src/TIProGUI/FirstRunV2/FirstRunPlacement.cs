using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using CyleNia.TIProGUI.FirstRunV2;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// Where the first run toolbar opens, and which monitor the tour goes on.
    ///
    /// Screen coordinates here are the desktop-scaled ones the caller works in: the same ones the
    /// toolbar's own SetDesktopLocation and WorkingArea use, and the same ones SplashPlacement uses.
    /// Only the card is laid out in WPF units.
    /// </summary>
    public static class FirstRunPlacement
    {
        /// the one development switch this needs: which monitor, counted from 1
        public const string ScreenSwitch = "FIRST_RUN_SCREEN";

        /// the monitor they were looking at when they asked
        ///
        /// Chosen from their saved toolbar, the screens and where the cursor is.
        public static Rectangle StartWorkArea(Rectangle? savedToolbar, IList<SplashPlacement.ScreenArea> screens, Point cursor)
        {
            return SplashPlacement.ChooseWorkArea(savedToolbar, screens, cursor);
        }


        /// <summary>
        /// Is this one of our development switches at all? Any casing, either prefix, value attached.
        /// </summary>
        public static bool IsScreenSwitch(string argument)
        {
            // The slash or dash prefix is stripped before matching, so "/first_run_screen=2" and
            // "--FIRST_RUN_SCREEN=2" both count, while a bare "FIRST_RUN_SCREEN" with no "=" does
            // not.
            return (argument ?? "").Trim().TrimStart('/', '-').StartsWith(ScreenSwitch + "=", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Which monitor, if one was asked for. Null means the one they were on when they first opened it.
        /// </summary>
        /// <param name="developmentMode">
        /// The caller says this, so ordinary typed arguments never reach the switch.
        /// </param>
        public static int? PinnedScreen(string[] commandLine, bool developmentMode)
        {
            if (!developmentMode || commandLine == null) return null;
            // Starts at 1 because element 0 of the command line is the program itself.
            for (int i = 1; i < commandLine.Length; i++)
            {
                string word = commandLine[i].Trim().TrimStart('/', '-');
                if (!IsScreenSwitch(word)) continue;
                // The value starts just past "FIRST_RUN_SCREEN=". Zero, negatives and non-numbers
                // are skipped and the search goes on to later arguments, so the first valid one
                // wins.
                if (int.TryParse(word.Substring(ScreenSwitch.Length + 1).Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out int screen) && screen >= 1) return screen;
            }
            return null;
        }

        /// where the toolbar goes for the start: theirs back if it still fits, the top left of the work area if not
        public static Point ToolbarIn(Rectangle workArea, Rectangle? saved)
        {
            // Only the saved top left corner has to lie inside the work area; the rest of the
            // toolbar may still hang off its right or bottom edge.
            if (!saved.HasValue || !workArea.Contains(saved.Value.Location)) return workArea.Location;
            return saved.Value.Location;
        }
        /// the top left of the work area
        public static Point ToolbarAt(Rectangle workArea)
        {
            return workArea.Location;
        }

        /// <summary>
        /// A window, kept on a monitor it is actually on. If less than half of it is visible on the
        /// work area, it is centred there, no bigger than the work area.
        /// </summary>
        public static Rectangle KeepOn(Rectangle window, Rectangle workArea)
        {
            // An empty work area or a degenerate window is passed back untouched rather than
            // centred onto nothing.
            if (workArea.IsEmpty || window.Width <= 0 || window.Height <= 0) return window;

            Rectangle overlap = Rectangle.Intersect(window, workArea);
            // The areas are multiplied as long so that two large int sides cannot overflow.
            long visible = overlap.IsEmpty ? 0L : (long)overlap.Width * overlap.Height;
            // Exactly half visible is not enough: the window stays only when strictly more than
            // half of it shows. A 100x100 window with 5,000 pixels showing gets moved.
            if (visible * 2 > (long)window.Width * window.Height) return window;

            // Clamped to the work area first, so the centring offsets below are never negative and
            // the window never starts above or left of it.
            int width = Math.Min(window.Width, workArea.Width);
            int height = Math.Min(window.Height, workArea.Height);
            return new Rectangle(
                workArea.Left + (workArea.Width - width) / 2,
                workArea.Top + (workArea.Height - height) / 2,
                width, height);
        }

        /// <summary>
        /// Where the first run welcome card goes: centred in the work area, never above its top.
        /// </summary>
        public static System.Windows.Point CenterCard(System.Windows.Rect workArea, System.Windows.Size card)
        {
            double left = workArea.Left + (workArea.Width - card.Width) / 2;
            // Only the top is floored: a card taller than the work area is pinned to its top,
            // while a card wider than it may still start left of its left edge.
            double top = workArea.Top + Math.Max(0, (workArea.Height - card.Height) / 2);
            // Rounded to whole units so the card lands on whole WPF units.
            return new System.Windows.Point(Math.Round(left), Math.Round(top));
        }

    }
}
