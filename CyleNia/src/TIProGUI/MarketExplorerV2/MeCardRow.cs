/*
 * Flattens a window catalog's tree of groups into the rows of a browser list. Build either lists
 * search hits flat or walks the roots depth-first through Walk. Walk emits a row for each group
 * and descends into a group only when its pipe-joined key is in the open set. DefaultOpen supplies
 * that set when the caller passes none. DefaultOpen and Walk join names from the root down in the
 * same way, so a set gathered from GroupKey values can be passed back in to keep the tree's state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    // One line of the window browser.
    public sealed class MeCardRow
    {
        public int Level { get; set; }
        /// <summary>
        /// Eighteen units per nesting level, so a row at level 2 sits 36 in; search hits keep level
        /// 0 and are not indented.
        /// </summary>
        public double Indent => Level * 18.0;

        /// <summary>
        /// Window rows get an empty chevron; a group row shows one of two glyphs depending on
        /// Expanded.
        /// </summary>
        public string Chevron => IsGroup ? (Expanded ? "\uE70D" : "\uE76C") : "";
        public bool IsWindow => !IsGroup;
        public string Text { get; set; } = "";
        public string Detail { get; set; } = "";
        public bool IsGroup { get; set; }
        public bool Expanded { get; set; }
        /// <summary>
        /// The pipe-joined names from the root to this group, as built by Walk; empty on window
        /// rows.
        /// </summary>
        public string GroupKey { get; set; } = "";
        public MeWindowEntry Entry { get; set; }
        public bool IsCurrent { get; set; }
    }

    public static class MeWindowRows
    {
        public const int OpenAllUpTo = 12;

        // Groups open only along the path to the current window, or all of them
        // while there are no more than OpenAllUpTo windows.
        public static HashSet<string> DefaultOpen(MeWindowCatalog catalog, int currentId)
        {
            // Keys compare ignoring case here; a set the caller passes to Build brings its own
            // comparer.
            var open = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (catalog == null || catalog.IsEmpty)
                return open;
            MeWindowEntry here = catalog.Find(currentId);
            if (here != null)
            {
                // Paths are keyed by their text from the root down, so two groups
                // with the same name under different parents stay distinct.
                string path = "";
                // For a Path of Stocks then Gaps this adds Stocks and Stocks|Gaps, the same keys
                // Walk gives those groups when Path holds group names.
                foreach (string level in here.Path)
                {
                    path = path.Length == 0 ? level : path + "|" + level;
                    open.Add(path);
                }
                return open;
            }
            // Reached only when currentId matches no window; small catalogs then open fully,
            // larger ones start collapsed.
            if (catalog.All.Count <= OpenAllUpTo)
                foreach (MeWindowEntry entry in catalog.All)
                {
                    string path = "";
                    foreach (string level in entry.Path)
                    {
                        path = path.Length == 0 ? level : path + "|" + level;
                        open.Add(path);
                    }
                }
            return open;
        }

        public static List<MeCardRow> Build(
            MeWindowCatalog catalog, ISet<string> open, string query, int currentId)
        {
            var rows = new List<MeCardRow>();
            if (catalog == null || catalog.IsEmpty)
                return rows;
            if (!string.IsNullOrWhiteSpace(query))
            {
                // Filtering is flat - matches are listed without their groups.
                foreach (MeWindowEntry entry in catalog.Search(query))
                    rows.Add(new MeCardRow
                    {
                        Text = entry.Name,
                        Detail = entry.CategoryText,
                        Entry = entry,
                        IsCurrent = entry.Id == currentId,
                    });
                return rows;
            }

            // A null set means the caller keeps no state yet; an empty set is honoured and leaves
            // every group collapsed.
            ISet<string> expanded = open ?? DefaultOpen(catalog, currentId);
            foreach (MeWindowNode node in catalog.Roots)
                Walk(node, 0, "", expanded, currentId, rows);
            return rows;
        }

        private static void Walk(MeWindowNode node, int level, string parentKey,
            ISet<string> open, int currentId, List<MeCardRow> rows)
        {
            if (!node.IsGroup)
            {
                rows.Add(new MeCardRow { Level = level, Text = node.Name, Entry = node.Window, IsCurrent = node.Window.Id == currentId });
                return;
            }
            string key = parentKey.Length == 0 ? node.Name : parentKey + "|" + node.Name;
            bool expanded = open.Contains(key);
            // Detail reads "1 window" or "n windows", so a collapsed group still shows its size.
            int count = node.WindowCount;
            rows.Add(new MeCardRow
            {
                Level = level,
                Text = node.Name,
                Detail = count == 1 ? "1 window" : count + " windows",
                IsGroup = true,
                Expanded = expanded,
                GroupKey = key,
            });
            // Children of a closed group produce no rows at all, so the list length changes on
            // each toggle.
            if (!expanded)
                return;
            foreach (MeWindowNode child in node.Children)
                Walk(child, level + 1, key, open, currentId, rows);
        }
    }
}
