/*
 * Keeps each list's name and its ordinal symbol set in two dictionaries keyed by the same id.
 * Seed, ChangeElsewhere, DeleteElsewhere and SetReady alter that state without writing to Calls.
 * Refresh, Create, successful Rename, Delete and Save on an existing id each add one line to
 * Calls. Every method that changes state, and Refresh, ends by raising Changed, so a listener
 * rereads Rows and Symbols after each step.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.SymbolListEditorV2
{
    /// <summary>
    /// An in-memory stand-in for the scanner server. <see cref="Calls"/> records every write, so the
    /// conversation with the server can be checked as well as its result.
    /// </summary>
    public sealed class InMemorySymbolListServer : ISymbolListServer
    {
        private readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        private readonly Dictionary<int, HashSet<string>> _symbols = new Dictionary<int, HashSet<string>>();
        /// <summary>
        /// The id Create hands out next; Seed pushes it past any seeded id, so Seed(7, ...) leaves
        /// it at 8.
        /// </summary>
        private int _nextId = 1;
        private bool _ready = true;

        public readonly List<string> Calls = new List<string>();

        public bool Ready { get { return _ready; } }
        public event Action Changed;

        /// <summary>Seeds a list.</summary>
        public int Seed(string name, params string[] symbols)
        {
            return Seed(_nextId, name, symbols);
        }

        public int Seed(int id, string name, params string[] symbols)
        {
            _names[id] = name;
            _symbols[id] = new HashSet<string>(symbols, StringComparer.Ordinal);
            // Math.Max keeps a seed below the current counter from moving it back onto ids already
            // given out.
            _nextId = Math.Max(_nextId, id + 1);
            return id;
        }

        /// <summary>Stands for a list edited somewhere else, and announces the change.</summary>
        public void ChangeElsewhere(int id, IEnumerable<string> symbols)
        {
            _symbols[id] = new HashSet<string>(symbols, StringComparer.Ordinal);
            Raise();
        }

        public void DeleteElsewhere(int id)
        {
            _names.Remove(id);
            _symbols.Remove(id);
            Raise();
        }

        public void SetReady(bool ready)
        {
            _ready = ready;
            Raise();
        }

        public IReadOnlyList<SymbolListRow> Rows()
        {
            // Rows reads _symbols for every named id, so the two dictionaries must hold the same
            // keys.
            return _names.Keys.OrderBy(id => id)
                .Select(id => new SymbolListRow(id, _names[id], _symbols[id].Count))
                .ToList();
        }

        public HashSet<string> Symbols(int id)
        {
            HashSet<string> current;
            // A copy is returned so the caller's edits never reach the stored set; an unknown id
            // yields an empty set.
            return _symbols.TryGetValue(id, out current) ? new HashSet<string>(current, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }

        public void Refresh()
        {
            Calls.Add("Refresh");
            Raise();
        }

        public int Create(string name)
        {
            if (!_ready)
            {
                // Nothing is stored, logged or raised; callers treat a negative id as failure.
                return -1;
            }
            int id = _nextId++;
            // Skips ids that seeding already took.
            while (_names.ContainsKey(id))
            {
                id = _nextId++;
            }
            _names[id] = name;
            _symbols[id] = new HashSet<string>(StringComparer.Ordinal);
            Calls.Add("Create " + id + " " + name);
            Raise();
            return id;
        }

        public void Rename(int id, string name)
        {
            // An unknown id is ignored and not logged, unlike Delete, which logs even when nothing
            // was removed.
            if (!_names.ContainsKey(id))
            {
                return;
            }
            _names[id] = name;
            Calls.Add("Rename " + id + " " + name);
            Raise();
        }

        public void Delete(int id)
        {
            _names.Remove(id);
            _symbols.Remove(id);
            Calls.Add("Delete " + id);
            Raise();
        }

        public void Save(int id, IReadOnlyCollection<string> symbols, IReadOnlyCollection<string> added,
            IReadOnlyCollection<string> removed)
        {
            if (!_symbols.ContainsKey(id))
            {
                return;
            }
            // The delta path applies removals before additions to the stored set. The other path
            // replaces the whole set with symbols.
            if (SymbolListSaving.UseDelta(added.Count, removed.Count, _symbols[id].Count))
            {
                foreach (string symbol in removed)
                {
                    _symbols[id].Remove(symbol);
                }
                foreach (string symbol in added)
                {
                    _symbols[id].Add(symbol);
                }
                // Both sides are sorted ordinally so the line is stable, e.g. "SaveDelta 3 +A,B
                // -C".
                Calls.Add("SaveDelta " + id + " +" + string.Join(",", added.OrderBy(s => s, StringComparer.Ordinal))
                    + " -" + string.Join(",", removed.OrderBy(s => s, StringComparer.Ordinal)));
            }
            else
            {
                _symbols[id] = new HashSet<string>(symbols, StringComparer.Ordinal);
                Calls.Add("SaveAll " + id + " [" + symbols.Count + "]");
            }
            Raise();
        }

        private void Raise()
        {
            // The local copy keeps a handler that unsubscribes between the check and the call from
            // leaving a null.
            Action changed = Changed;
            if (changed != null)
            {
                changed();
            }
        }
    }
}
