using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CyleNia.TIProGUI.OptionsV2;

namespace CyleNia.TIProGUI
{
    /// <summary>Decides where the start-up splash paints, from the saved main window.</summary>
    public static class SplashPlacement
    {
        /// <summary>The window type the main form is saved under.</summary>
        public const string MainFormType = "MAIN_FORM";

        /// <summary>
        /// The display the splash paints on. Only the settings window sets it. A value the monitors
        /// no longer include does nothing, so a stale number can never move it.
        /// </summary>
        public static int? PinnedScreen { get; set; }

        /// <summary>
        /// The work area of the pinned display, or nothing when none is pinned. Numbered from 1 in
        /// the order the settings window lists them: the primary display first, then the others by
        /// their left edge and the top.
        /// </summary>
        public static Rectangle? PinnedWorkArea(int? number, IList<ScreenArea> screens)
        {
            if (number == null || number.Value < 1 || screens == null || screens.Count == 0)
                return null;
            // The display at the origin of the virtual desktop is taken as the primary; OrderBy is
            // stable, so ties keep the order the monitors were given in.
            var ordered = screens
                .OrderBy(s => s.Bounds.Location == Point.Empty ? 0 : 1)
                .ThenBy(s => s.Bounds.Left)
                .ThenBy(s => s.Bounds.Top)
                .ToList();
            // A number past the monitors now connected pins nothing, so a display that was
            // unplugged falls back to the saved window and the cursor.
            if (number.Value > ordered.Count)
                return null;
            return ordered[number.Value - 1].WorkingArea;
        }

        /// <summary>
        /// Decides the work area the splash paints in.
        /// </summary>
        /// <param name="saved">The saved main window's bounds, or nothing when it cannot be read.</param>
        /// <param name="screens">The monitors that are connected now.</param>
        /// <param name="cursor">Where the mouse is now.</param>
        public static Rectangle ChooseWorkArea(Rectangle? saved, IList<ScreenArea> screens, Point cursor)
        {
            if (screens == null || screens.Count == 0)
                return Rectangle.Empty;

            // A pinned display outranks the saved main window and the cursor alike.
            var pinned = PinnedWorkArea(PinnedScreen, screens);
            if (pinned != null)
                return pinned.Value;

            if (saved != null)
            {
                // Starting at zero means a saved window that touches no monitor picks nothing
                // here, and the cursor decides instead.
                long best = 0;
                ScreenArea? bestScreen = null;
                foreach (var screen in screens)
                {
                    var overlap = Rectangle.Intersect(screen.Bounds, saved.Value);
                    // The product is taken in long so two large widths cannot overflow an int; on
                    // a tie the first monitor listed wins, because only a strictly larger area
                    // replaces it.
                    var area = overlap.IsEmpty ? 0L : (long)overlap.Width * overlap.Height;
                    if (area > best)
                    {
                        best = area;
                        bestScreen = screen;
                    }
                }
                if (bestScreen != null)
                    return bestScreen.Value.WorkingArea;
            }

            // With no saved bounds or no overlap, the monitor under the mouse is used, and the
            // first monitor listed when the mouse is on none.
            foreach (var screen in screens)
            {
                if (screen.Bounds.Contains(cursor))
                    return screen.WorkingArea;
            }
            return screens[0].WorkingArea;
        }

        /// <summary>A monitor's pixel bounds and the part of it the taskbar leaves free.</summary>
        public struct ScreenArea
        {
            public Rectangle Bounds;
            public Rectangle WorkingArea;
            public ScreenArea(Rectangle bounds, Rectangle workingArea)
            {
                Bounds = bounds;
                WorkingArea = workingArea;
            }
        }

        /// <summary>The centre of a work area, for a window of the given size.</summary>
        public static Point CenterIn(Rectangle workArea, Size size)
        {
            // A window larger than the work area gets a negative offset and hangs over both edges
            // equally, e.g. width 800 in 600 at left 0 gives x = -100.
            return new Point(
                workArea.Left + (workArea.Width - size.Width) / 2,
                workArea.Top + (workArea.Height - size.Height) / 2);
        }

        /// <summary>
        /// The saved main window's bounds in pixels, or nothing when the file cannot be read or
        /// records none.
        /// </summary>
        public static Rectangle? ReadSavedMainForm(string layoutFile)
        {
            try
            {
                if (string.IsNullOrEmpty(layoutFile) || !System.IO.File.Exists(layoutFile))
                    return null;
                // DTDs are refused, so a layout file cannot pull in entities or external content
                // while it is read.
                var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, IgnoreComments = true };
                using (var reader = System.Xml.XmlReader.Create(layoutFile, settings))
                    return ReadSavedMainForm(reader);
            }
            catch
            {
                // Any failure to open or parse the layout means no saved bounds, never an
                // exception to the splash.
                return null;
            }
        }

        /// <summary>Finds the main window element in a layout file and reads its bounds.</summary>
        public static Rectangle? ReadSavedMainForm(System.Xml.XmlReader reader)
        {
            while (reader.Read())
            {
                // Only the first WINDOW element whose FORM_TYPE is the main form is used; any
                // later one is never reached.
                if (reader.NodeType != System.Xml.XmlNodeType.Element || reader.Name != "WINDOW")
                    continue;
                if (reader.GetAttribute("FORM_TYPE") != MainFormType)
                    continue;
                // A saved layout keeps the main window's bounds on its BASE child; the kept place
                // file keeps them on the WINDOW itself.
                if (reader.GetAttribute("Left") == null)
                    reader.ReadToDescendant("BASE");
                var left = ReadInt(reader, "Left");
                var top = ReadInt(reader, "Top");
                // Without a position there is nothing to place by; a missing size only shrinks the
                // window to 1 unit, which still has a position to overlap with.
                if (left == null || top == null)
                    return null;
                var width = ReadInt(reader, "Width");
                var height = ReadInt(reader, "Height");
                return new Rectangle(
                    WindowSizing.Pixels(left.Value),
                    WindowSizing.Pixels(top.Value),
                    WindowSizing.Pixels(Math.Max(1, width ?? 1)),
                    WindowSizing.Pixels(Math.Max(1, height ?? 1)));
            }
            return null;
        }

        static int? ReadInt(System.Xml.XmlReader reader, string name)
        {
            var text = reader.GetAttribute(name);
            // Invariant culture, so a layout written on one locale parses the same on another;
            // text that is not an integer counts as absent.
            return text != null && int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : (int?)null;
        }

        /// <summary>One call for the splash: read the saved bounds, ask the monitors, ask the cursor.</summary>
        public static Rectangle WorkAreaFor(string layoutFile)
        {
            try
            {
                var screens = System.Windows.Forms.Screen.AllScreens
                    .Select(s => new ScreenArea(s.Bounds, s.WorkingArea))
                    .ToList();
                var chosen = ChooseWorkArea(ReadSavedMainForm(layoutFile), screens,
                    System.Windows.Forms.Cursor.Position);
                // An empty result means no monitors were listed, so the single-screen lookup below
                // is tried instead.
                if (!chosen.IsEmpty)
                    return chosen;
            }
            catch
            {
            }
            try
            {
                return System.Windows.Forms.Screen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
            }
            catch
            {
                // An empty rectangle is the last answer when even the screen under the cursor
                // cannot be asked.
                return Rectangle.Empty;
            }
        }
    }
}
