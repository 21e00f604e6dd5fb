using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// Places columns under the groups the config window lists them in: every category the
    /// server gives a column (so one column can stand in several groups), "Display only" for
    /// fields that cannot be filtered, "Other" for a column with no category.
    /// </summary>
    public static class ColumnGroups
    {
        public const string DisplayOnlyGroup = "Display only";
        public const string OtherGroup = "Other";

        /// <summary>One placement of a column: the group it shows under, and whether it is the column's first.</summary>
        public sealed class Placed<T>
        {
            public T Column { get; set; }
            public string Group { get; set; }
            public bool First { get; set; }
        }

        /// <summary>
        /// The placements, group by group with groups in the order they were first met and
        /// "Display only" and "Other" last; inside a group, columns by title. A column code met
        /// twice is placed once.
        /// </summary>
        public static List<Placed<T>> Arrange<T>(IEnumerable<T> columns, Func<T, string> codeOf,
            Func<T, string> titleOf, Func<T, bool> isDisplayOnly, Func<T, IEnumerable<string>> categoriesFor)
        {
            var groups = new List<string>();
            var members = new Dictionary<string, List<T>>(StringComparer.CurrentCultureIgnoreCase);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (T column in columns ?? Enumerable.Empty<T>())
            {
                if (column == null || !seen.Add(codeOf(column) ?? "")) continue;
                IEnumerable<string> categories = isDisplayOnly(column)
                    ? new[] { DisplayOnlyGroup }
                    : (categoriesFor(column) ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
                if (!categories.Any()) categories = new[] { OtherGroup };
                foreach (string category in categories)
                {
                    List<T> list;
                    if (!members.TryGetValue(category, out list))
                    {
                        members[category] = list = new List<T>();
                        groups.Add(category);
                    }
                    list.Add(column);
                }
            }
            var ordered = groups.Where(g => g != DisplayOnlyGroup && g != OtherGroup)
                .Concat(groups.Where(g => g == DisplayOnlyGroup))
                .Concat(groups.Where(g => g == OtherGroup));
            var placed = new List<Placed<T>>();
            var first = new HashSet<string>(StringComparer.Ordinal);
            foreach (string group in ordered)
                foreach (T column in members[group].OrderBy(c => titleOf(c) ?? "", StringComparer.CurrentCultureIgnoreCase))
                    placed.Add(new Placed<T> { Column = column, Group = group, First = first.Add(codeOf(column) ?? "") });
            return placed;
        }
    }
}
