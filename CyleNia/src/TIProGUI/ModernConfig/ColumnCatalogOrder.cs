using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>The order the complete column directory shows its rows in.</summary>
    public static class ColumnCatalogOrder
    {
        /// <summary>
        /// Matches U0 to U99 only. "U100" and "u3" are not custom codes, and "U05" matches and
        /// reads as 5.
        /// </summary>
        private static readonly Regex CustomCode = new Regex(
            @"^U([1-9]?[0-9])$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>The U number a custom column files itself under, or
        /// null for one of the fixed columns.</summary>
        public static int? CustomNumber(string internalCode)
        {
            if (string.IsNullOrEmpty(internalCode)) return null;
            var m = CustomCode.Match(internalCode);
            return m.Success ? int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)
                             : (int?)null;
        }

        /// <summary>The words a row in the directory sorts, shows and
        /// searches by. A fixed column keeps its name ("Alert" for
        /// "D_Type"); a custom one gets its "[U3]" tag in front of its
        /// name unless the name already starts with it.</summary>
        public static string Title(string internalCode, string name)
        {
            var number = CustomNumber(internalCode);
            // "D_Type" is the one fixed column that is renamed. The names of all other fixed
            // columns pass through as given, null included.
            if (number == null) return internalCode == "D_Type" ? "Alert" : name;
            string tag = "[U" + number.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
            name = (name ?? "").Trim();
            // The check ignores case, so a name such as "[u3] Gap" is kept as it is and not tagged
            // twice.
            if (name.StartsWith(tag, StringComparison.OrdinalIgnoreCase)) return name;
            // A blank or null name leaves just the tag, for example "[U3]".
            return name.Length == 0 ? tag : tag + " " + name;
        }

        /// <summary>The fixed columns A-Z by title, then the custom
        /// columns behind them in U order.</summary>
        public static List<T> Arrange<T>(IEnumerable<T> columns,
            Func<T, string> code, Func<T, string> title)
        {
            var all = columns.ToList();
            // Ties on title fall back to an ordinal compare of the code, which keeps the order the
            // same from run to run.
            var fixedOnes = all.Where(c => CustomNumber(code(c)) == null)
                .OrderBy(c => title(c) ?? "", Names)
                .ThenBy(c => code(c) ?? "", StringComparer.Ordinal);
            var userOnes = all.Where(c => CustomNumber(code(c)) != null)
                .OrderBy(c => CustomNumber(code(c)).Value);
            return fixedOnes.Concat(userOnes).ToList();
        }

        /// <summary>Comparing two names with every run of digits taken as
        /// one number - "U10" after "U2" - and case-blind.</summary>
        private static readonly IComparer<string> Names =
            Comparer<string>.Create(CompareNames);

        /// <summary>
        /// Both names are cut into runs that are all digits or all non-digits, and the runs are
        /// compared in pairs. For example "U2" &lt; "U10" &lt; "u11".
        /// </summary>
        public static int CompareNames(string a, string b)
        {
            a = a ?? ""; b = b ?? "";
            int ia = 0, ib = 0;
            while (ia < a.Length && ib < b.Length)
            {
                bool da = IsDigit(a[ia]), db = IsDigit(b[ib]);
                if (da && db)
                {
                    int sa = ia, sb = ib;
                    while (ia < a.Length && IsDigit(a[ia])) ia++;
                    while (ib < b.Length && IsDigit(b[ib])) ib++;
                    int n = CompareNumbers(a, sa, ia - sa, b, sb, ib - sb);
                    if (n != 0) return n;
                }
                else if (da != db)
                {
                    // Numbers come before letters and after any other character.
                    return char.IsLetter(da ? b[ib] : a[ia]) == !da ? 1 : -1;
                }
                else
                {
                    int sa = ia, sb = ib;
                    while (ia < a.Length && !IsDigit(a[ia])) ia++;
                    while (ib < b.Length && !IsDigit(b[ib])) ib++;
                    // The length is the longer of the two runs, so a shorter run is compared
                    // against the start of the next digit run in the other name. string.Compare
                    // clamps it to each string's end.
                    int n = string.Compare(a, sa, b, sb,
                        Math.Max(ia - sa, ib - sb),
                        System.Globalization.CultureInfo.CurrentCulture,
                        System.Globalization.CompareOptions.IgnoreCase);
                    if (n != 0) return n;
                }
            }
            // When all compared runs are equal, the name with fewer characters left comes first.
            return (a.Length - ia).CompareTo(b.Length - ib);
        }

        /// <summary>
        /// Only ASCII 0-9 count as digits, so other Unicode digits sort as text.
        /// </summary>
        private static bool IsDigit(char c) { return c >= '0' && c <= '9'; }

        /// <summary>Two runs of digits by size alone, so an eighteen-digit
        /// number never has to fit a 64-bit integer.</summary>
        private static int CompareNumbers(string a, int startA, int lengthA,
                                          string b, int startB, int lengthB)
        {
            // Leading zeros are stripped but one digit is always kept, so "007" equals "7" and
            // "000" compares as "0".
            while (lengthA > 1 && a[startA] == '0') { startA++; lengthA--; }
            while (lengthB > 1 && b[startB] == '0') { startB++; lengthB--; }
            // Once the zeros are gone, the longer run is the bigger number, so the same-length
            // compare below can be ordinal.
            if (lengthA != lengthB) return lengthA < lengthB ? -1 : 1;
            int n = string.CompareOrdinal(a, startA, b, startB, lengthA);
            return n < 0 ? -1 : n > 0 ? 1 : 0;
        }
    }
}
