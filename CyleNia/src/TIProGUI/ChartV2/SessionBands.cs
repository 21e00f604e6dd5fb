using System;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The extended-hours bands of a session calendar: Pre covers [SessionStartMinute, OpenMinute) and Post covers
    /// [CloseMinute, SessionEndMinute). Gives their icons, names, label layout and hover text.
    /// </summary>
    public static class SessionBands
    {
        // One 24x24 view box with a 1.8 stroke: sunrise for premarket, moon for after hours.
        public const string SunPath = "M3 16h18M5 20h14M7 13A5 5 0 0 1 17 13M12 3v2M5 6l1.5 1.5M19 6l-1.5 1.5M2 12h2M20 12h2";
        public const string MoonPath = "M20.7 15.2A9 9 0 0 1 8.8 3.3A9 9 0 1 0 20.7 15.2Z";
        public const double IconBox = 24, IconStroke = 1.8;

        private static Geometry _sun, _moon;
        /// <summary>
        /// The geometry is parsed once and frozen, so it can be shared across threads and drawings.
        /// </summary>
        public static Geometry Sun { get { return _sun ?? (_sun = Frozen(SunPath)); } }
        public static Geometry Moon { get { return _moon ?? (_moon = Frozen(MoonPath)); } }
        private static Geometry Frozen(string path) { var g = Geometry.Parse(path); g.Freeze(); return g; }

        /// <summary>Name of the part; "" for None.</summary>
        public static string Name(SessionPart part)
        {
            switch (part)
            {
                case SessionPart.Pre: return "Premarket";
                case SessionPart.Post: return "After hours";
                default: return "";
            }
        }

        /// <summary>The part a day slot falls in: Pre before the open, Post from the close on, None inside the regular day
        /// or outside the day.</summary>
        public static SessionPart PartAt(double slotInDay, double openOffset, double closeOffset, double perDay)
        {
            // A slot outside [0, perDay) is in no band.
            if (slotInDay < 0 || slotInDay >= perDay) return SessionPart.None;
            if (slotInDay < openOffset) return SessionPart.Pre;
            // The close slot itself already counts as Post, which matches the half-open
            // [CloseMinute, SessionEndMinute).
            if (slotInDay >= closeOffset) return SessionPart.Post;
            return SessionPart.None;
        }

        /// <summary>
        /// How much of a band's label fits in the visible width: icon and text, the icon alone, or nothing.
        /// </summary>
        public static SessionLabelLevel LabelLevel(double visibleWidth, double textWidth, double icon, double gap, double pad)
        {
            // Example: icon 16, gap 4, text 60 and pad 6 need a width of 92 for the full label,
            // and 28 for the icon alone.
            if (visibleWidth >= icon + gap + textWidth + 2 * pad) return SessionLabelLevel.Full;
            if (visibleWidth >= icon + 2 * pad) return SessionLabelLevel.Icon;
            return SessionLabelLevel.None;
        }

        /// <summary>
        /// Where the label starts: a pad right of the band's visible left edge, but no further right than leaves the label
        /// ending a pad inside the band.
        /// </summary>
        public static double LabelLeft(double bandLeft, double bandRight, double plotLeft, double itemWidth, double pad)
        {
            // The label follows the visible left edge when the band starts left of the plot.
            double want = Math.Max(bandLeft, plotLeft) + pad;
            double max = bandRight - itemWidth - pad;
            // When the band is narrower than the label, max falls below want and the label starts
            // left of the band's edge.
            return Math.Min(want, max);
        }

        /// <summary>The wall clock of a session-grid day at minute-of-day (minutes from midnight on the grid date), shifted
        /// from the calendar's zone into the display zone.</summary>
        public static DateTime ClockOf(SessionCalendar cal, int day, int minute, TimeZoneInfo display)
        {
            DateTime wall = (cal.DateOf(day).Date).AddMinutes(minute);
            // Unspecified kind lets ConvertTimeToUtc read the wall time as belonging to the source
            // zone.
            wall = DateTime.SpecifyKind(wall, DateTimeKind.Unspecified);
            // A calendar or display with no zone is treated as UTC.
            TimeZoneInfo source = cal.Zone ?? TimeZoneInfo.Utc;
            TimeZoneInfo to = display ?? TimeZoneInfo.Utc;
            try { return TimeZoneInfo.ConvertTimeFromUtc(TimeZoneInfo.ConvertTimeToUtc(wall, source), to); }
            catch (ArgumentException) { return wall; }
        }

        public static string Hhmm(DateTime time)
        {
            return time.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string BoundaryText(SessionCalendar cal, int day, bool open, TimeZoneInfo display)
        {
            int minute = open ? cal.OpenMinute : cal.CloseMinute;
            return (open ? "Open " : "Close ") + Hhmm(ClockOf(cal, day, minute, display));
        }

        /// <summary>
        /// The hover text of a band in display time, e.g. "Premarket, Mon Jul 6: 04:00 - 09:30", followed by the calendar's
        /// own times and zone in parentheses when they differ; null for None.
        /// </summary>
        public static string Tip(SessionCalendar cal, int day, SessionPart part, TimeZoneInfo display)
        {
            if (part == SessionPart.None || cal == null) return null;
            int fromMinute = part == SessionPart.Pre ? cal.SessionStartMinute : cal.CloseMinute;
            int toMinute = part == SessionPart.Pre ? cal.OpenMinute : cal.SessionEndMinute;
            string shown = Hhmm(ClockOf(cal, day, fromMinute, display)) + " - " + Hhmm(ClockOf(cal, day, toMinute, display));
            // The times in the calendar's own zone are compared with the shown ones; the note in
            // parentheses is added only when they differ.
            string native = Hhmm(cal.DateOf(day).Date.AddMinutes(fromMinute)) + " - " + Hhmm(cal.DateOf(day).Date.AddMinutes(toMinute));
            string text = Name(part) + ", " + cal.DateOf(day).ToString("ddd MMM d", System.Globalization.CultureInfo.InvariantCulture) + ": " + shown;
            if (native != shown) text += "  (" + native + " " + ZoneTag(cal.Zone) + ")";
            return text;
        }

        /// <summary>A calendar zone's display tag; the US Eastern zone reads as ET.</summary>
        private static string ZoneTag(TimeZoneInfo zone)
        {
            if (zone == null) return "";
            // Both Windows-style ids and IANA-style ids of the US Eastern zone read as ET.
            if (zone.Id.IndexOf("Eastern", StringComparison.OrdinalIgnoreCase) >= 0
                || zone.Id.IndexOf("New_York", StringComparison.OrdinalIgnoreCase) >= 0) return "ET";
            return zone.Id;
        }
    }
}
