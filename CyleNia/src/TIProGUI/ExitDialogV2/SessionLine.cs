/*
 * Formats an elapsed time as a duration followed by a praise word. It returns null under one
 * minute so callers can drop the line entirely.
 */
using System;

namespace CyleNia.TIProGUI.ExitDialogV2
{
    /// <summary>The praise line ("3h 42m today · great work").</summary>
    public static class SessionLine
    {
        public static readonly TimeSpan Shortest = TimeSpan.FromMinutes(1);

        public static string For(TimeSpan onFor)
        {
            if (onFor < Shortest) return null;
            return Duration(onFor) + " today · " + Praise(onFor);
        }

        public static string Duration(TimeSpan onFor)
        {
            // Rounds down, so 59.9 minutes reads 59m. For example, 222 minutes becomes 3h 42m,
            // with minutes padded to two digits.
            int minutes = (int)Math.Floor(onFor.TotalMinutes);
            if (minutes < 60) return minutes + "m";
            return (minutes / 60) + "h " + (minutes % 60).ToString("00") + "m";
        }

        public static string Praise(TimeSpan onFor)
        {
            // Checked from the longest threshold down, so exactly one hour already counts as great
            // work.
            if (onFor >= TimeSpan.FromHours(6)) return "what a session";
            if (onFor >= TimeSpan.FromHours(1)) return "great work";
            return "nice work";
        }
    }
}
