using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.LoadFromCloudV2
{
    /// <summary>
    /// The cloud's contents: what came down, what the box narrows them to, in what order.
    /// No window, no server and no clipboard in here, so it runs under a unit test.
    /// </summary>
    public sealed class CloudBook
    {
        /// <summary>The kind chips, in the order they are listed.</summary>
        public static readonly string[] TypeOrder =
        {
            "Layout",
            "Alert Window",
            "Top List Window",
            "Multi Strategy Window",
            "Compare Count Window",
            "Single Stock Window",
            "Chart Window",
            "RBI/GBI Window",
            "Price Alerts Window",
            "Price Alerts",
            "Brokerage Plus Window",
            "Market Explorer Window",
            "Real-Time Stock Race Window"
        };

        private List<CloudItem> _all = new List<CloudItem>();
        private List<CloudItem> _shown = new List<CloudItem>();
        private string _type;
        private string _search = "";

        public CloudBook()
        {
            SortColumn = CloudColumn.Created;
            Descending = true; // Newest first.
        }

        /// <summary>Every item, in the order the list is showing it.</summary>
        public IReadOnlyList<CloudItem> All => _all;

        /// <summary>What the box and the kind chips let through, in the same order.</summary>
        public IReadOnlyList<CloudItem> Shown => _shown;

        public string Search => _search;
        public string Type => _type;
        public CloudColumn SortColumn { get; private set; }
        public bool Descending { get; private set; }

        /// <summary>
        /// Replace what came down. A fresh load starts on the sort it had.
        /// </summary>
        public void SetItems(IEnumerable<CloudItem> items)
        {
            // A null sequence counts as empty. The new items are sorted by the current column and
            // direction, not the default.
            _all = Sorted(items ?? Enumerable.Empty<CloudItem>(), SortColumn, Descending);
            Rebuild();
        }

        public void Remove(IEnumerable<CloudItem> items)
        {
            // Removal is by the set's equality test, so items to remove must be the same objects,
            // or equal ones, as those in the list.
            var gone = new HashSet<CloudItem>(items);
            _all = _all.Where(item => !gone.Contains(item)).ToList();
            Rebuild();
        }

        /// <summary>Narrow to what the box says; true means the list changed and wants a paint.</summary>
        public bool SetSearch(string text)
        {
            _search = (text ?? "").Trim();
            return Rebuild();
        }

        /// <summary>Narrow to one kind, or null for all of them. True means the list changed.</summary>
        public bool SetType(string typeName)
        {
            // An empty string is treated like null and clears the kind filter.
            _type = string.IsNullOrEmpty(typeName) ? null : typeName;
            return Rebuild();
        }

        /// <summary>Sort what came down. The sort is stable.</summary>
        public void SortBy(CloudColumn column, bool descending)
        {
            SortColumn = column;
            Descending = descending;
            _all = Sorted(_all, column, descending);
            Rebuild();
        }

        /// <summary>A click: the column you were on flips, another one starts its own way.</summary>
        public void ToggleSort(CloudColumn column)
        {
            // Clicking the current column only flips direction; a new column starts descending for
            // Created and Windows (newest and largest first) and ascending for Title and Type.
            if (column == SortColumn)
                SortBy(column, !Descending);
            else
                SortBy(column, column == CloudColumn.Created || column == CloudColumn.Windows);
        }

        /// <summary>
        /// The kind chips and their counts, in the order TypeOrder says, with any other kind
        /// added on the end. A kind with nothing in it gets no chip.
        /// </summary>
        public IList<CloudTypeCount> Types()
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (CloudItem item in _all)
            {
                // TryGetValue leaves n at 0 for a kind not yet seen, so the first item of a kind
                // counts as 1.
                counts.TryGetValue(item.TypeName, out int n);
                counts[item.TypeName] = n + 1;
            }
            List<CloudTypeCount> types = new List<CloudTypeCount>();
            foreach (string name in TypeOrder)
            {
                if (counts.TryGetValue(name, out int n))
                    types.Add(new CloudTypeCount(name, n));
            }
            // Kinds missing from TypeOrder follow it in name order, ignoring case, except that
            // "Other" always comes last among them.
            foreach (KeyValuePair<string, int> rest in counts
                .Where(c => !TypeOrder.Contains(c.Key))
                .OrderBy(c => c.Key == "Other" ? 1 : 0)
                .ThenBy(c => c.Key, StringComparer.CurrentCultureIgnoreCase))
            {
                types.Add(new CloudTypeCount(rest.Key, rest.Value));
            }
            return types;
        }

        /// <summary>
        /// The footer's count cell: "12 of 20 items" once the box or a chip has narrowed it,
        /// "20 items" when they haven't, "1 item" for a single item, "0 items" when there is
        /// none.
        /// </summary>
        public string CountText()
        {
            string total = _all.Count.ToString("N0");
            string noun = _all.Count == 1 ? "item" : "items";
            // The noun follows the total, not the shown count, so 1 of 2 items reads "1 of 2
            // items".
            return _shown.Count != _all.Count
                ? _shown.Count.ToString("N0") + " of " + total + " " + noun
                : total + " " + noun;
        }

        public static List<CloudItem> Sorted(
            IEnumerable<CloudItem> items, CloudColumn column, bool descending)
        {
            Comparison<CloudItem> compare = CompareFor(column);
            // Descending swaps the arguments rather than reversing the list afterwards, so ties
            // keep their order in both directions.
            Comparison<CloudItem> order = descending
                ? (a, b) => compare(b, a)
                : compare;
            // OrderBy is a stable sort, so items that compare equal keep their previous relative
            // order. Sorting by one column after another therefore leaves ties in the earlier
            // column's order.
            return items.OrderBy(item => item, Comparer<CloudItem>.Create(order)).ToList();
        }

        private static Comparison<CloudItem> CompareFor(CloudColumn column)
        {
            switch (column)
            {
                case CloudColumn.Created:
                    // An item with no Created date sorts as DateTime.MinValue, so undated items
                    // come last when descending and first when ascending.
                    return (a, b) => (a.Created ?? DateTime.MinValue)
                        .CompareTo(b.Created ?? DateTime.MinValue);
                case CloudColumn.Windows:
                    return (a, b) => a.WindowCount.CompareTo(b.WindowCount);
                case CloudColumn.Type:
                    return (a, b) => string.Compare(
                        a.TypeName, b.TypeName, StringComparison.CurrentCultureIgnoreCase);
                default:
                    return (a, b) => string.Compare(
                        a.Title, b.Title, StringComparison.CurrentCultureIgnoreCase);
            }
        }

        /// <summary>True when what the box and the chip let through is not what was shown before.</summary>
        private bool Rebuild()
        {
            IEnumerable<CloudItem> shown = _all;
            if (_type != null)
                shown = shown.Where(item => item.TypeName == _type);
            if (_search.Length > 0)
                shown = shown.Where(item => ClassicSearch.MatchesOrContains(_search, new[] { item.Title }));
            List<CloudItem> result = shown.ToList();
            // The shown list counts as changed only if the count differs or some position holds a
            // different instance. Reference equality is used, so a re-sort that reorders shown
            // items reports a change.
            bool changed = result.Count != _shown.Count
                || !result.Zip(_shown, object.ReferenceEquals).All(equal => equal);
            _shown = result;
            return changed;
        }
    }
}
