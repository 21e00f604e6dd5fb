using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.SymbolListEditorV2
{
    /// <summary>One row of the symbol list book: a read-only library, or one of the user's own lists.</summary>
    public sealed class SymbolListRow
    {
        public SymbolListRow(int id, string name, int count)
        {
            Id = id;
            Name = name ?? "";
            Count = count;
        }

        public int Id { get; private set; }
        public string Name { get; private set; }
        public int Count { get; private set; }

        /// <summary>
        /// Negative ids are the read-only libraries.
        /// </summary>
        public bool ReadOnly { get { return Id < 0; } }

        public string CountText
        {
            get { return Count == 0 ? "empty" : Count.ToString("N0", CultureInfo.CurrentCulture); }
        }
    }

    /// <summary>
    /// The list of symbol lists, and the rules around editing it.
    /// </summary>
    public static class SymbolListBook
    {
        public const int MaxNameLength = 80;

        /// <summary>
        /// The rows filtered by the search text and put in the chosen order.
        /// </summary>
        /// <param name="rows">The whole list of lists, in its own order.</param>
        /// <param name="search">The filter text; empty or whitespace means all of them.</param>
        public static List<SymbolListRow> View(IEnumerable<SymbolListRow> rows, string search, ListSort sort)
        {
            string needle = (search ?? "").Trim();
            IEnumerable<SymbolListRow> shown = needle.Length == 0
                ? rows
                : rows.Where(r => ClassicSearch.MatchesOrContains(needle, r.Name));

            switch (sort)
            {
                case ListSort.Size:
                    // Read-only libraries first, then the largest lists, then by name.
                    return shown.OrderBy(r => !r.ReadOnly ? 1 : 0)
                                .ThenByDescending(r => r.Count)
                                .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                                .ToList();
                case ListSort.Created:
                    return shown.OrderBy(r => r.Id).ToList();
                default:
                    return shown.OrderBy(r => !r.ReadOnly ? 1 : 0)
                                .ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                                .ThenBy(r => r.Id)
                                .ToList();
            }
        }

        /// <summary>Why a name cannot be used, or null if it can.</summary>
        public static string NameProblem(string name, IEnumerable<SymbolListRow> rows, int? exceptId = null)
        {
            string trimmed = (name ?? "").Trim();
            if (trimmed.Length == 0)
                return "Give the list a name.";
            if (trimmed.Length > MaxNameLength)
                return "That name is too long (" + MaxNameLength + " characters at most).";
            foreach (SymbolListRow row in rows)
            {
                // The exception lets a list keep its own name when renamed; with no exceptId, null
                // matches no row.
                if (row.Id == exceptId)
                    continue;
                // Names compare trimmed and case-insensitively in the current culture, so "Tech"
                // and " tech " clash.
                if (string.Equals(row.Name.Trim(), trimmed, StringComparison.CurrentCultureIgnoreCase))
                    return "There is already a list called “" + trimmed + "”.";
            }
            return null;
        }

        /// <summary>
        /// "New list" → "New list (2)" — a name no other list has yet.
        /// </summary>
        public static string UniqueName(string wanted, IEnumerable<SymbolListRow> rows)
        {
            // 74 leaves room for a suffix like " (12)" within the 80-character limit.
            string name = Shorten((wanted ?? "").Trim(), 74);
            if (name.Length == 0)
                name = "New list";
            var taken = new HashSet<string>(rows.Select(r => r.Name.Trim()), StringComparer.CurrentCultureIgnoreCase);
            if (!taken.Contains(name))
                return name;
            // Counts up until free; "New list" taken with "(2)" taken gives "New list (3)".
            for (int n = 2; ; n++)
            {
                string candidate = name + " (" + n + ")";
                if (!taken.Contains(candidate))
                    return candidate;
            }
        }

        public static string Shorten(string text, int max)
        {
            if (text == null)
                return "";
            // The ellipsis replaces the last character; max 24 gives 23 characters plus "…".
            return text.Length <= max ? text : text.Substring(0, Math.Max(1, max - 1)).TrimEnd() + "…";
        }
    }

    /// <summary>
    /// Combining symbol lists: union, common symbols, and the first list only.
    /// </summary>
    public static class SymbolListSets
    {
        /// <summary>
        /// The combination, sorted for reading.
        /// </summary>
        public static List<string> Combine(
            IReadOnlyList<IReadOnlyCollection<string>> lists,
            SymbolSetOperation operation)
        {
            if (lists == null || lists.Count == 0)
                return new List<string>();
            // The first list is the base: every other operation is applied to it, which makes the
            // difference first-list-only.
            var result = new HashSet<string>(lists[0], StringComparer.Ordinal);
            for (int i = 1; i < lists.Count; i++)
            {
                switch (operation)
                {
                    case SymbolSetOperation.Union:
                        result.UnionWith(lists[i]);
                        break;
                    case SymbolSetOperation.Common:
                        result.IntersectWith(lists[i]);
                        break;
                    // Every operation other than Union and Common subtracts.
                    default:
                        result.ExceptWith(lists[i]);
                        break;
                }
            }
            var sorted = result.ToList();
            sorted.Sort(SymbolListText.Order);
            return sorted;
        }

        /// <summary>"S&P 500 + Nasdaq-100 + Dow Jones" — a name for the combined list.</summary>
        public static string SuggestName(SymbolSetOperation operation, IReadOnlyList<string> names, IEnumerable<SymbolListRow> existing)
        {
            var shortened = names.Take(3).Select(n => SymbolListBook.Shorten(n.Trim(), 24)).ToList();
            string more = names.Count > 3 ? " + " + (names.Count - 3) + " more" : "";
            string joined;
            switch (operation)
            {
                case SymbolSetOperation.Common:
                    joined = string.Join(" and ", shortened) + more + " (common)";
                    break;
                case SymbolSetOperation.FirstOnly:
                    // Only the first three names are shown; "A without B, C + 2 more".
                    joined = shortened.Count == 0 ? "" : shortened[0] + (shortened.Count > 1
                        ? " without " + string.Join(", ", shortened.Skip(1)) + more : "");
                    break;
                default:
                    joined = string.Join(" + ", shortened) + more;
                    break;
            }
            return SymbolListBook.UniqueName(joined, existing);
        }

        /// <summary>What each operation keeps, in words.</summary>
        public static string Describe(SymbolSetOperation operation)
        {
            switch (operation)
            {
                case SymbolSetOperation.Common:
                    return "Only the symbols that are in every one of the lists";
                case SymbolSetOperation.FirstOnly:
                    return "The first list’s symbols that none of the others has";
                default:
                    return "Every symbol that is in any of the lists";
            }
        }
    }
}
