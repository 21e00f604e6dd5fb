using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.SymbolListEditorV2
{
    /// <summary>
    /// A list being edited, compared with what was loaded from the server, with undo and redo.
    /// </summary>
    public sealed class SymbolListDraft
    {
        private HashSet<string> _original;
        private HashSet<string> _current;
        /// <summary>
        /// Sorted view cache; Touched sets it to null whenever _current changes or is replaced.
        /// </summary>
        private List<string> _sorted;
        /// <summary>
        /// Snapshots are whole sets, newest last; Undo and Redo swap the live set with the top one.
        /// </summary>
        private readonly List<HashSet<string>> _undo = new List<HashSet<string>>();
        private readonly List<HashSet<string>> _redo = new List<HashSet<string>>();

        public SymbolListDraft(IEnumerable<string> symbols)
        {
            _original = Clean(symbols);
            // A separate copy, so edits to _current never change _original.
            _current = new HashSet<string>(_original, StringComparer.Ordinal);
        }

        /// <summary>Something changed.</summary>
        public event Action Changed;

        /// <summary>
        /// Nothing a user pastes or types is trusted to be in any particular case or without
        /// stray spaces; every comparison in this class assumes it has been through here.
        /// </summary>
        private static HashSet<string> Clean(IEnumerable<string> symbols)
        {
            var result = new HashSet<string>(StringComparer.Ordinal);
            if (symbols == null)
                return result;
            foreach (string raw in symbols)
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                // Trimmed and upper-cased, so " aapl" and "AAPL" are one symbol.
                result.Add(raw.Trim().ToUpperInvariant());
            }
            return result;
        }

        public IReadOnlyList<string> Symbols
        {
            get
            {
                if (_sorted == null)
                {
                    _sorted = new List<string>(_current);
                    _sorted.Sort(SymbolListText.Order);
                }
                return _sorted;
            }
        }

        public int Count { get { return _current.Count; } }
        public int OriginalCount { get { return _original.Count; } }

        /// <summary>Membership checks that need no sorted view.</summary>
        public bool Contains(string symbol) { return symbol != null && _current.Contains(symbol); }
        public bool IsOnServer(string symbol) { return symbol != null && _original.Contains(symbol); }

        /// <summary>
        /// Whether the list differs from what was loaded. A round trip — add a symbol,
        /// remove it again — comes out clean.
        /// </summary>
        public bool IsDirty { get { return !_current.SetEquals(_original); } }

        /// <summary>What will be written: in the list now, not on the server as loaded.</summary>
        public IReadOnlyList<string> Added
        {
            get { return Sorted(_current.Where(s => !_original.Contains(s))); }
        }

        /// <summary>What will be taken off the server.</summary>
        public IReadOnlyList<string> Removed
        {
            get { return Sorted(_original.Where(s => !_current.Contains(s))); }
        }

        public IReadOnlyList<string> Original { get { return Sorted(_original); } }

        private static List<string> Sorted(IEnumerable<string> symbols)
        {
            var sorted = new List<string>(symbols);
            sorted.Sort(SymbolListText.Order);
            return sorted;
        }

        // ---------------------------------------------------------------- Editing

        /// <summary>Adds what is not already here; returns how many were new.</summary>
        public int Add(IEnumerable<string> symbols, out int already)
        {
            var clean = Clean(symbols);
            // Counted before changing anything, so a no-op add leaves the history untouched.
            int added = clean.Count(s => !_current.Contains(s));
            already = clean.Count - added;
            if (added == 0)
                return 0;
            // The snapshot is taken before the change, so Undo brings back the state before it.
            Remember();
            _current.UnionWith(clean);
            Touched();
            return added;
        }

        /// <summary>Removes symbols, ignoring ones that are not here; returns how many were actually removed.</summary>
        public int Remove(IEnumerable<string> symbols)
        {
            var clean = Clean(symbols);
            int removed = clean.Count(s => _current.Contains(s));
            if (removed == 0)
                return 0;
            Remember();
            _current.ExceptWith(clean);
            Touched();
            return removed;
        }

        public void ReplaceAll(IEnumerable<string> symbols)
        {
            var clean = Clean(symbols);
            if (clean.SetEquals(_current))
                return;   // nothing changed, so there is nothing to take back
            Remember();
            // The cleaned set becomes the live set directly; no other reference to it is kept.
            _current = clean;
            Touched();
        }

        /// <summary>
        /// Empties the list; this can be undone.
        /// </summary>
        public void Clear()
        {
            if (_current.Count == 0)
                return;
            Remember();
            _current = new HashSet<string>(StringComparer.Ordinal);
            Touched();
        }

        /// <summary>Back to what the server held when this list was opened.</summary>
        public void Revert()
        {
            ReplaceAll(_original);
        }

        // ------------------------------------------------------------ Undo and redo

        public bool CanUndo { get { return _undo.Count > 0; } }
        public bool CanRedo { get { return _redo.Count > 0; } }

        public void Undo()
        {
            if (!CanUndo)
                return;
            // The live set is pushed without copying; the set taken from the stack replaces it, so
            // no set is shared between the live list and the stacks.
            _redo.Add(_current);
            _current = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            Touched();
        }

        public void Redo()
        {
            if (!CanRedo)
                return;
            _undo.Add(_current);
            _current = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            Touched();
        }

        public const int MaxHistory = 100;

        private void Remember()
        {
            _undo.Add(new HashSet<string>(_current, StringComparer.Ordinal));
            // The oldest step falls off past 100, so the 101st edit forgets the first.
            if (_undo.Count > MaxHistory)
                _undo.RemoveAt(0);
            // Any new edit ends the redo branch.
            _redo.Clear();
        }

        private void Touched()
        {
            _sorted = null;
            Action changed = Changed;
            if (changed != null)
                changed();
        }

        // ------------------------------------------------------------ Saving

        /// <summary>Saved: what's here is what the server has.</summary>
        public void MarkSaved()
        {
            // Copied so later edits don't move the baseline; the undo history is kept.
            _original = new HashSet<string>(_current, StringComparer.Ordinal);
            Touched();
        }

        /// <summary>A fresh read of the server, and a list with no history of its own.</summary>
        public void Reload(IEnumerable<string> serverSymbols)
        {
            _original = Clean(serverSymbols);
            _current = new HashSet<string>(_original, StringComparer.Ordinal);
            _undo.Clear();
            _redo.Clear();
            Touched();
        }

        /// <summary>
        /// Whether the server's copy differs from what this list was loaded from.
        /// </summary>
        public bool ServerChanged(IEnumerable<string> serverSymbols)
        {
            return !_original.SetEquals(Clean(serverSymbols));
        }

        /// <summary>
        /// Applies what changed on the server since the list was loaded — symbols added or
        /// removed there — while keeping the unsaved edits made here.
        /// </summary>
        public void MergeServer(IEnumerable<string> serverSymbols)
        {
            var server = Clean(serverSymbols);
            // Symbols the server gained since load are added; symbols it lost are removed, even if
            // re-added here locally.
            var arrivedElsewhere = new HashSet<string>(server.Where(s => !_original.Contains(s)), StringComparer.Ordinal);
            var goneElsewhere = new HashSet<string>(_original.Where(s => !server.Contains(s)), StringComparer.Ordinal);
            var merged = new HashSet<string>(_current, StringComparer.Ordinal);
            merged.UnionWith(arrivedElsewhere);
            merged.ExceptWith(goneElsewhere);
            // History grows only if the merge moved the list; _original is replaced either way.
            if (!merged.SetEquals(_current))
                Remember();
            _current = merged;
            _original = server;
            Touched();
        }

        /// <summary>
        /// Symbols for the list box — symbols that merely contain the search text sort
        /// after the ones that start with it, in their own order.
        /// </summary>
        public IReadOnlyList<string> Filter(string text)
        {
            return Filter(Symbols, text);
        }

        /// <summary>
        /// The same filter over anything the caller has already sorted.
        /// </summary>
        public static IReadOnlyList<string> Filter(IReadOnlyList<string> sorted, string text)
        {
            string needle = (text ?? "").Trim().ToUpperInvariant();
            if (needle.Length == 0)
                return sorted;
            var starts = new List<string>();
            var contains = new List<string>();
            foreach (string symbol in sorted)
            {
                // Needle is upper-cased to match cleaned symbols; order within each group follows
                // the input.
                if (symbol.StartsWith(needle, StringComparison.Ordinal))
                    starts.Add(symbol);
                else if (symbol.IndexOf(needle, StringComparison.Ordinal) >= 0)
                    contains.Add(symbol);
            }
            starts.AddRange(contains);
            return starts;
        }

        /// <summary>"+3 added · −1 removed" for the status line.</summary>
        public string ChangeSummary()
        {
            int added = _current.Count(s => !_original.Contains(s));
            int removed = _original.Count(s => !_current.Contains(s));
            var parts = new List<string>();
            if (added > 0) parts.Add("+" + added.ToString("N0", CultureInfo.CurrentCulture) + " added");
            if (removed > 0) parts.Add("−" + removed.ToString("N0", CultureInfo.CurrentCulture) + " removed");
            return string.Join(" · ", parts);
        }
    }
}
