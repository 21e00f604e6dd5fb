using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>What one add did, so the panel can say what happened.</summary>
    public sealed class WatchlistAddResult
    {
        public readonly List<string> Added = new List<string>();   //in the order typed/pasted
        public int Already;                                        //already in the watchlist
        public int NoRoom;                                         //cut off by the symbol cap
    }

    /// <summary>
    /// The in-memory working set. An ordered, case-sensitive list of symbols with undo.
    ///
    /// Nothing below touches the app, the watchlist, or the server: these are pure data
    /// operations, so they are cheap to test. Callers ask the model what to add or remove;
    /// the model answers with whether anything changed.
    /// </summary>
    public sealed class WatchlistModel
    {
        public const int MaxSymbols = 1000;    //what the screener accepts
        public const int MaxUndo = 100;

        private readonly List<string>           _symbols = new List<string>();
        /// <summary>
        /// Kept beside _symbols so membership checks are constant time; every change to one must
        /// make the same change to the other, or Contains and Add disagree with what is shown.
        /// </summary>
        private readonly HashSet<string>        _set = new HashSet<string>(StringComparer.Ordinal);
        private readonly List<Step>             _undo = new List<Step>();

        private sealed class Step
        {
            public WatchlistChangeKind Kind;
            public List<string>        Symbols = new List<string>();
            /// <summary>
            /// Parallel to Symbols: At[i] is the index Symbols[i] had before the removal, in list
            /// order, so reinserting front to back lands each one where it was.
            /// </summary>
            public List<int>           At = new List<int>();   //removals: where each one was
            public int                 From, To;                //moves
            /// <summary>
            /// Only set for Order steps; Add, Remove and Move steps leave it null.
            /// </summary>
            public List<string>        Before;                  //order: the whole list
        }

        /// <summary>What is in the watchlist right now, in order.</summary>
        public IReadOnlyList<string> Symbols { get { return _symbols; } }
        public int  Count  { get { return _symbols.Count; } }
        public bool IsFull { get { return _symbols.Count >= MaxSymbols; } }

        public event Action Changed;

        /// <summary>Exact match only.</summary>
        public bool Contains(string symbol) { return symbol != null && _set.Contains(symbol); }
        /// <summary>
        /// The set check first spares a linear scan for symbols that are not there.
        /// </summary>
        public int  IndexOf(string symbol)  { return symbol != null && _set.Contains(symbol) ? _symbols.IndexOf(symbol) : -1; }

        /// <summary>
        /// Adds symbols, in order, skipping blanks and symbols already present.
        /// Returns what happened, so the editor can say "added, N duplicates skipped".
        /// </summary>
        public WatchlistAddResult Add(IEnumerable<string> symbols, int? at = null)
        {
            WatchlistAddResult result = new WatchlistAddResult();
            if (symbols == null) return result;
            // Clamped into 0..Count, so a stale or negative index still inserts; null means
            // append.
            int at2 = at.HasValue ? Math.Max(0, Math.Min(at.Value, _symbols.Count)) : _symbols.Count;
            foreach (string raw in symbols)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                // Ordinal compare: "abc" and "ABC" are different symbols here, and a repeat within
                // the same input counts as Already because the first copy is in the set by now.
                if (_set.Contains(raw)) { result.Already++; continue; }   //screener's, case-sensitive
                // Symbols past the cap are counted, not dropped silently, and the loop keeps going
                // so later duplicates are still counted as Already.
                if (_symbols.Count >= MaxSymbols) { result.NoRoom++; continue; }
                // The post-increment keeps a pasted batch in typed order: inserting A, B at 2
                // gives A at 2, B at 3.
                _symbols.Insert(at2++, raw);
                _set.Add(raw);
                result.Added.Add(raw);
            }
            // Nothing added means no undo step and no event, so a paste of duplicates leaves undo
            // untouched.
            if (result.Added.Count > 0)
            {
                Push(new Step { Kind = WatchlistChangeKind.Add, Symbols = new List<string>(result.Added) });
                Changed?.Invoke();
            }
            return result;
        }

        /// <summary>Removes a symbol. One single, and ok to a symbol that is not there.</summary>
        public bool Remove(string symbol) { return RemoveMany(new[] { symbol }) == 1; }

        /// <summary>
        /// The undoable route for many. Ends up with the same list as removing them one at a
        /// time, but it is one step to undo. Symbols that are not there are ok.
        /// </summary>
        public int RemoveMany(IEnumerable<string> symbols)
        {
            if (symbols == null) return 0;
            // Ordinal like _set; names not in the list are dropped here, so duplicates and
            // strangers in the input never reach the step.
            HashSet<string> gone = new HashSet<string>(symbols.Where(delegate(string s)
                { return s != null && _set.Contains(s); }), StringComparer.Ordinal);
            if (gone.Count == 0) return 0;

            Step step = new Step { Kind = WatchlistChangeKind.Remove };
            // Recorded before removal so the indices are the original positions, in ascending
            // order, which Undo relies on.
            for (int i = 0; i < _symbols.Count; i++)
                if (gone.Contains(_symbols[i])) { step.Symbols.Add(_symbols[i]); step.At.Add(i); }

            _symbols.RemoveAll(gone.Contains);
            foreach (string s in gone) _set.Remove(s);
            Push(step);
            Changed?.Invoke();
            return step.Symbols.Count;
        }

        /// <summary>
        /// A one-step relocation: send a symbol to an explicit index. Returns false if the
        /// symbol is not in the watchlist or the index is unchanged.
        /// </summary>
        public bool Move(string symbol, int toIndex)
        {
            int from = IndexOf(symbol);
            if (from < 0) return false;
            // Clamped to the last index: with 5 symbols, toIndex 99 becomes 4, and a negative one
            // becomes 0.
            int to = Math.Max(0, Math.Min(toIndex, _symbols.Count - 1));
            if (to == from) return false;
            // The target index is taken on the list after removal, so moving index 1 to 3 leaves
            // the symbol at 3.
            _symbols.RemoveAt(from);
            _symbols.Insert(to, symbol);
            Push(new Step { Kind = WatchlistChangeKind.Move, Symbols = new List<string> { symbol }, From = from, To = to });
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// The whole list, re-ordered to the given order. Names not in the current list are
        /// ignored, names left out go on the end, so nothing can be dropped by a stale panel.
        /// </summary>
        public bool SetOrder(IEnumerable<string> order)
        {
            List<string> before = new List<string>(_symbols);
            List<string> now = Ordered(_symbols, order);
            // A drag that ends in the same order records no undo step.
            if (now.SequenceEqual(before)) return false;
            _symbols.Clear();
            _symbols.AddRange(now);
            Push(new Step { Kind = WatchlistChangeKind.Order, Before = before });
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Whether there is anything to undo, and what it is called.
        /// </summary>
        public bool   CanUndo  { get { return _undo.Count > 0; } }
        public string UndoText { get { return _undo.Count == 0 ? null : "Undo: " + Describe(_undo[_undo.Count - 1]); } }

        /// <summary>
        /// Reverses the last change. The undone change comes back in the same
        /// place: removed symbols return at the index they left from, a moved one to where
        /// it was, a drag-made order to the order it had. Returns what was undone, or null,
        /// so the panel can say "undid: added 12".
        /// </summary>
        public string Undo()
        {
            if (_undo.Count == 0) return null;
            Step step = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            bool changed = false;
            switch (step.Kind)
            {
                case WatchlistChangeKind.Add:
                    foreach (string s in step.Symbols)
                        if (_set.Remove(s)) { _symbols.Remove(s); changed = true; }
                    break;
                case WatchlistChangeKind.Remove:
                    for (int i = 0; i < step.Symbols.Count; i++)
                    {
                        string s = step.Symbols[i];
                        // Skipped symbols are skipped quietly, so a partial undo still reports the
                        // full step.
                        if (_set.Contains(s)) continue;            //re-added since: keep the new one
                        if (_symbols.Count >= MaxSymbols) continue;
                        // Clamped because the list may have shrunk since the removal; ascending At
                        // order keeps later indices right.
                        _symbols.Insert(Math.Min(step.At[i], _symbols.Count), s);
                        _set.Add(s);
                        changed = true;
                    }
                    break;
                case WatchlistChangeKind.Move:
                    {
                        int at = IndexOf(step.Symbols[0]);
                        if (at >= 0)
                        {
                            // Goes back to its old index, clamped to the current length, wherever
                            // it has moved since.
                            int to = Math.Max(0, Math.Min(step.From, _symbols.Count - 1));
                            if (to != at) { _symbols.RemoveAt(at); _symbols.Insert(to, step.Symbols[0]); changed = true; }
                        }
                        break;
                    }
                case WatchlistChangeKind.Order:
                    {
                        // Reapplies the saved order through Ordered, so symbols added since stay
                        // (after it) and ones removed since are skipped.
                        List<string> back = Ordered(_symbols, step.Before);
                        if (!back.SequenceEqual(_symbols)) { _symbols.Clear(); _symbols.AddRange(back); changed = true; }
                        break;
                    }
            }
            if (changed) Changed?.Invoke();
            // The step is described even when nothing changed, since it is off the stack either
            // way.
            return Describe(step);
        }

        /// <summary>
        /// Forgets the undo stack. Switching to a different saved watchlist starts the
        /// editor over: offering to undo an edit to a list that is no longer loaded is at
        /// best confusing.
        /// </summary>
        public void ClearUndo() { _undo.Clear(); }

        /// <summary>
        /// Loads a different working set wholesale. Contents and order come separately: the
        /// order can name symbols that have since been removed, and contents can include ones
        /// that were never in the order. Neither breaks the list.
        /// Undo is cleared: its steps are about a list that is no longer the one here.
        /// </summary>
        public void Load(IEnumerable<string> contents, IEnumerable<string> savedOrder)
        {
            List<string> symbols = Arranged(contents, savedOrder);
            _undo.Clear();
            // Compared before the copy so a reload of the same list raises no Changed.
            bool changed = !symbols.SequenceEqual(_symbols);
            _symbols.Clear();
            _symbols.AddRange(symbols);
            _set.Clear();
            foreach (string s in symbols) _set.Add(s);
            if (changed) Changed?.Invoke();
        }

        /// <summary>
        /// Takes on the given contents without reshuffling: symbols already in the list that
        /// are also in the contents keep their place, new ones go on the end in name order,
        /// and anything past the cap is cut. Not undoable.
        /// </summary>
        public bool Merge(IEnumerable<string> contents)
        {
            // Blank and duplicate contents are dropped; symbols not in the contents leave the
            // list.
            HashSet<string> contents2 = new HashSet<string>(
                (contents ?? Enumerable.Empty<string>()).Where(delegate(string s) { return !string.IsNullOrWhiteSpace(s); }),
                StringComparer.Ordinal);
            List<string> map = _symbols.Where(contents2.Contains).ToList();
            List<string> newOnes = contents2.Where(delegate(string s) { return !_set.Contains(s); }).ToList();
            newOnes.Sort(StringComparer.Ordinal);
            // The cap cuts new names first, since kept ones come before them.
            List<string> symbols = map.Concat(newOnes).Take(MaxSymbols).ToList();
            if (symbols.SequenceEqual(_symbols)) return false;
            _symbols.Clear();
            _symbols.AddRange(symbols);
            _set.Clear();
            foreach (string s in symbols) _set.Add(s);
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// The arrangement a saved watchlist should have: the saved order first, for the
        /// names in the set (the order may name symbols that have since left the list),
        /// the rest after in name order. Capped at the server's 1000.
        /// Public and pure so it is testable.
        /// </summary>
        public static List<string> Arranged(IEnumerable<string> contents, IEnumerable<string> order)
        {
            // Duplicates and blanks in contents collapse here; entries in order not in contents
            // are ignored.
            HashSet<string> want = new HashSet<string>((contents ?? Enumerable.Empty<string>())
                                                                .Where(delegate(string s) { return !string.IsNullOrWhiteSpace(s); }),
                                                       StringComparer.Ordinal);
            List<string> ordered = new List<string>(want.Count);
            HashSet<string> placed = new HashSet<string>(StringComparer.Ordinal);
            foreach (string s in order ?? Enumerable.Empty<string>())
                if (s != null && want.Contains(s) && placed.Add(s)) ordered.Add(s);
            List<string> rest = want.Where(delegate(string s) { return !placed.Contains(s); }).ToList();
            rest.Sort(StringComparer.Ordinal);
            ordered.AddRange(rest);
            // Cap applies after arranging, so names sorted last are the ones lost: 1,200 contents
            // keep the ordered ones plus the first names in ordinal sort.
            return ordered.Take(MaxSymbols).ToList();
        }

        /// <summary>
        /// Puts the named symbols in the order named, symbols not named after them in their
        /// current order. Shared by SetOrder and by undo.
        /// </summary>
        private static List<string> Ordered(IList<string> current, IEnumerable<string> order)
        {
            HashSet<string> inList = new HashSet<string>(current, StringComparer.Ordinal);
            List<string> onto = new List<string>(current.Count);
            HashSet<string> placed = new HashSet<string>(StringComparer.Ordinal);
            foreach (string s in order ?? Enumerable.Empty<string>())
                if (s != null && inList.Contains(s) && placed.Add(s)) onto.Add(s);
            foreach (string s in current)
                if (placed.Add(s)) onto.Add(s);
            return onto;
        }

        private void Push(Step step)
        {
            _undo.Add(step);
            // Oldest step goes first once there are more than 100.
            if (_undo.Count > MaxUndo) _undo.RemoveAt(0);
        }

        private static string Describe(Step step)
        {
            switch (step.Kind)
            {
                case WatchlistChangeKind.Add:    return "added " + Names(step.Symbols);
                case WatchlistChangeKind.Remove: return "removed " + Names(step.Symbols);
                case WatchlistChangeKind.Move:   return "moved " + step.Symbols[0];
                default:                         return "changed the order";
            }
        }

        public static string Names(IList<string> symbols)
        {
            // An empty list reaches the last line and reads "0 symbols".
            if (symbols.Count == 1) return symbols[0];
            if (symbols.Count == 2) return symbols[0] + " and " + symbols[1];
            if (symbols.Count == 3) return symbols[0] + ", " + symbols[1] + " and " + symbols[2];
            // Current culture gives group separators, e.g. 1,234 symbols.
            return symbols.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " symbols";
        }
    }
}
