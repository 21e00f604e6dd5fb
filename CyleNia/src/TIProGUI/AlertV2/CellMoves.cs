using System;
using System.Globalization;

namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>Which way each figure of an alert moved between two sets of cell texts, for highlighting a change.</summary>
    public static class CellMoves {
        public const sbyte Up = 1;
        public const sbyte Down = -1;
        public const sbyte Same = 0;

        /// <summary>Which way each cell moved if both sets have the same length, null otherwise; also null when no cell moved. A cell counts only when both texts read as different numbers in the given culture.</summary>
        public static sbyte[] Compare(string[] before, string[] after) => Compare(before, after, CultureInfo.CurrentCulture);

        public static sbyte[] Compare(string[] before, string[] after, CultureInfo culture) {
            // Arrays of different lengths cannot be matched cell by cell, so nothing is marked.
            if (before == null || after == null || before.Length != after.Length)
                return null;
            // Allocated only on the first real move, so a row with no moves yields null and not an
            // all-zero array.
            sbyte[] marks = null;
            for (int at = 0; at < after.Length; at++)
                if (before[at] != after[at] && TryNumber(before[at], culture, out double old) && TryNumber(after[at], culture, out double value) && old != value) {
                    if (marks == null)
                        marks = new sbyte[after.Length];
                    marks[at] = value > old ? Up : Down;
                }
            return marks;
        }

        /// <summary>Reads a figure as a number, ignoring surrounding spaces, dollar signs and percent signs.</summary>
        public static bool TryNumber(string text, CultureInfo culture, out double value) {
            value = 0;
            return !string.IsNullOrWhiteSpace(text)
                && double.TryParse(text.Trim().Replace("$", string.Empty).Replace("%", string.Empty), NumberStyles.Number, culture, out value);
        }
    }
}
