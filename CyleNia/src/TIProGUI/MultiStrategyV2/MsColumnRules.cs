using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// The "Strategy Name" column in a window's own grid.
    ///
    /// It is carried with the other column codes, but it is never sent to the
    /// server: <see cref="ForServer"/> leaves it out. The window fills it in
    /// itself after matching a row to a strategy.
    /// </summary>
    public static class MsColumnRules
    {
        public const string StrategyCode = "StrategyName";

        /// <summary>
        /// Where the Strategy Name column is put when it is added.
        /// </summary>
        public const int StrategyColumnPlace = 3;

        /// <summary>
        /// <paramref name="shown"/> is the checkbox the user has just turned.
        /// </summary>
        public static List<string> WithStrategyColumn(IEnumerable<string> codes, bool shown)
        {
            List<string> result = codes.ToList();
            bool was = result.Contains(StrategyCode);
            // Clamped so a grid with fewer than three columns gets it at the end: with 2 codes it
            // goes to index 2.
            if (shown && !was) result.Insert(Math.Min(result.Count, StrategyColumnPlace), StrategyCode);
            else if (!shown && was) result.RemoveAll(c => c == StrategyCode);
            return result;
        }

        /// <summary>
        /// The window's columns after the Select Columns dialog closes, with
        /// Strategy Name given back where it was.
        ///
        /// Null when the window must keep what it has: the dialog returned no
        /// columns.
        /// </summary>
        public static List<string> AfterDialog(IList<string> before, IEnumerable<string> chosen)
        {
            // The dialog does not offer Strategy Name, so whatever it hands
            // back is missing it. Put it back at the position it sat at.
            List<string> result = chosen.Where(c => c != StrategyCode).ToList();
            // An empty choice means the window keeps its columns, so the caller must treat null as
            // "no change", not as "no columns".
            if (result.Count == 0) return null;   // the dialog could not be opened
            int at = before.IndexOf(StrategyCode);
            // Clamped because the dialog may hand back fewer columns than before: it was at 5, 3
            // now chosen, so it goes in at 3.
            if (at >= 0) result.Insert(Math.Min(at, result.Count), StrategyCode);
            return result;
        }

        /// <summary>
        /// The columns a window takes from an adopted configuration, with
        /// Strategy Name at its usual place - or empty when there are none, so
        /// the window keeps its default columns rather than being left nothing
        /// but Strategy Name.
        /// </summary>
        public static List<string> Adopted(string columnsString)
        {
            // Any Strategy Name in the saved string is dropped first, so it appears exactly once
            // after the insert.
            List<string> codes = AlertConfigColumns.ShowCodes(columnsString).Where(c => c != StrategyCode).ToList();
            if (codes.Count == 0) return codes;
            codes.Insert(Math.Min(StrategyColumnPlace, codes.Count), StrategyCode);
            return codes;
        }

        /// <summary>The columns to send to the server, without Strategy Name.</summary>
        public static string ForServer(IEnumerable<string> codes)
        {
            return MsStrategyConfig.ColumnsFromCodes(codes.Where(c => c != StrategyCode));
        }

        /// <summary>
        /// The columns a grid is actually built with.
        ///
        /// A column added only for Symbol Plus (<paramref name="addedForSymbolPlus"/>)
        /// is never given. A display-only <c>D_</c> column is given only when
        /// the user chose it (<paramref name="chosen"/>); every other column is
        /// given.
        /// </summary>
        public static List<ColumnInfo> Shown(
            IEnumerable<ColumnInfo> described,
            IEnumerable<string> chosen,
            IEnumerable<string> addedForSymbolPlus)
        {
            // Case is ignored in both sets, so "d_x" and "D_X" count as the same code.
            HashSet<string> wanted = new HashSet<string>(chosen, StringComparer.OrdinalIgnoreCase);
            HashSet<string> extras = new HashSet<string>(addedForSymbolPlus, StringComparer.OrdinalIgnoreCase);
            // Exclusion for Symbol Plus wins even over a column the user chose.
            return described.Where(c =>
                !extras.Contains(c.InternalCode)
                && (wanted.Contains(c.InternalCode) || !IsDisplayOnly(c.InternalCode))).ToList();
        }

        public static bool IsDisplayOnly(string code)
        {
            return code != null && code.StartsWith("D_", StringComparison.OrdinalIgnoreCase);
        }
    }
}
