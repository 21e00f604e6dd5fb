using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.SymbolListEditorV2
{
    /// <summary>
    /// How a list is written: symbol by symbol when the change is small, otherwise whole.
    /// </summary>
    public static class SymbolListSaving
    {
        /// <summary>
        /// The most symbols changed at once that are still written one delete and one
        /// insert per symbol.
        /// </summary>
        public const int MaxDeltaSymbols = 25;

        public static bool UseDelta(int added, int removed, int originalCount)
        {
            int changed = added + removed;
            // Delta only when 1 to 25 symbols change and no more than half of the original count;
            // on an empty list this is never true, so it is saved whole.
            return changed > 0 && changed <= MaxDeltaSymbols && changed * 2 <= originalCount;
        }
    }

    /// <summary>
    /// The server's lists, through the symbol list cache manager.
    /// </summary>
    public sealed class CacheSymbolListServer : ISymbolListServer, IDisposable
    {
        private readonly SymbolListsCacheManager _manager;
        private bool _disposed;

        public CacheSymbolListServer(SymbolListsCacheManager manager)
        {
            if (manager == null)
                throw new ArgumentNullException("manager");
            _manager = manager;
            _manager.SymbolListsReadyUpdate += OnReadyUpdate;
        }

        public bool Ready { get { return _manager.Ready; } }

        public event Action Changed;

        public IReadOnlyList<SymbolListRow> Rows()
        {
            var rows = new List<SymbolListRow>();
            foreach (var info in _manager.GetSymbolLists())
                rows.Add(new SymbolListRow(info.Id, info.Name, info.Symbols == null ? 0 : info.Symbols.Count));
            return rows;
        }

        public HashSet<string> Symbols(int id)
        {
            if (!_manager.Ready)
                return new HashSet<string>(StringComparer.Ordinal);
            try
            {
                return _manager.GetSymbols(id);
            }
            catch (ArgumentNullException)
            {
                // A list the cache no longer has reads as empty.
                return new HashSet<string>(StringComparer.Ordinal);
            }
        }

        public void Refresh()
        {
            _manager.RefreshFromServer();
        }

        public int Create(string name)
        {
            return _manager.CreateList(name);
        }

        public void Rename(int id, string name)
        {
            _manager.RenameList(id, name);
        }

        public void Delete(int id)
        {
            _manager.DeleteList(id);
        }

        public void Save(int id, IReadOnlyCollection<string> symbols, IReadOnlyCollection<string> added, IReadOnlyCollection<string> removed)
        {
            // The count comes from the cache as it is now, which may differ from the list's loaded
            // copy.
            int originalCount = Symbols(id).Count;
            if (SymbolListSaving.UseDelta(added.Count, removed.Count, originalCount))
            {
                // The removals go out first, then the additions.
                foreach (string symbol in removed)
                    _manager.DeleteSymbol(id, symbol);
                foreach (string symbol in added)
                    _manager.AddSymbol(id, symbol);
            }
            else
            {
                // Whole list.
                _manager.SetAllSymbols(id, new HashSet<string>(symbols));
            }
        }

        /// <summary>
        /// Relayed from the cache manager as Changed, until this adapter is disposed.
        /// </summary>
        private void OnReadyUpdate(SymbolListsCacheManager sender)
        {
            // After Dispose a queued event still arriving is ignored.
            if (_disposed)
                return;
            Action changed = Changed;
            if (changed != null)
                changed();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _manager.SymbolListsReadyUpdate -= OnReadyUpdate;
        }
    }
}
