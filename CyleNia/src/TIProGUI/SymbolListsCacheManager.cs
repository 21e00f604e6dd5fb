using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The user's symbol lists and their symbols, kept in memory for the windows. It reads them
    /// through the connection's ListManager (get_list_of_lists, then update_list with
    /// request_list=1 for each list) and sends every change through it, so the cache answers at
    /// once while the server catches up. SymbolListsReadyUpdate is raised, on the connection's
    /// thread, when a refresh is complete and after each change.
    /// </summary>
    public class SymbolListsCacheManager
    {
        /// <summary>
        /// One list as the windows show it.
        /// </summary>
        public class SymbolListInfo
        {
            public int Id { get; internal set; }
            public string Name { get; internal set; }
            /// <summary>
            /// Null until the server sent the list.
            /// </summary>
            public HashSet<string> Symbols { get; internal set; }
        }

        private readonly ListManager _listManager;
        private readonly object _mutex = new object();
        private Dictionary<int, SymbolListInfo> _lists = new Dictionary<int, SymbolListInfo>();
        private int _waitingFor;

        public event SymbolListsReadyUpdate SymbolListsReadyUpdate;

        /// <summary>
        /// True once every list of the last refresh arrived.
        /// </summary>
        public bool Ready { get; private set; }

        public SymbolListsCacheManager(IConnectionMaster connectionMaster)
        {
            _listManager = connectionMaster.ListManager;
            RefreshFromServer();
        }

        /// <summary>
        /// Reads the lists again; Ready is false until they are all back.
        /// </summary>
        public void RefreshFromServer()
        {
            Ready = false;
            _listManager.GetListOfLists(OnListOfLists);
        }

        private void OnListOfLists(List<ListManager.List> lists)
        {
            Dictionary<int, SymbolListInfo> newLists = new Dictionary<int, SymbolListInfo>();
            foreach (ListManager.List list in lists)
                newLists[list.Id] = new SymbolListInfo { Id = list.Id, Name = list.Name };
            lock (_mutex)
            {
                _lists = newLists;
                _waitingFor = newLists.Count;
            }
            if (0 == newLists.Count)
                SetReady();
            foreach (ListManager.List list in lists)
                list.RequestFromServer(OnListReturned);
        }

        private void OnListReturned(ListManager.List list, HashSet<string> symbols)
        {
            bool done;
            lock (_mutex)
            {
                SymbolListInfo info;
                if (_lists.TryGetValue(list.Id, out info) && (null == info.Symbols))
                {
                    info.Symbols = new HashSet<string>(symbols ?? new HashSet<string>());
                    _waitingFor--;
                }
                done = (0 == _waitingFor) && !Ready;
            }
            if (done)
                SetReady();
        }

        private void SetReady()
        {
            Ready = true;
            Changed();
        }

        private void Changed()
        {
            SymbolListsReadyUpdate callback = SymbolListsReadyUpdate;
            if (null != callback)
                callback(this);
        }

        /// <summary>
        /// A copy, in no particular order.
        /// </summary>
        public List<SymbolListInfo> GetSymbolLists()
        {
            lock (_mutex)
                return _lists.Values.ToList();
        }

        /// <summary>
        /// A copy of the list's symbols; empty while the list has not arrived. An unknown id throws
        /// ArgumentNullException.
        /// </summary>
        public HashSet<string> GetSymbols(int id)
        {
            lock (_mutex)
            {
                SymbolListInfo info;
                if (!_lists.TryGetValue(id, out info))
                    throw new ArgumentNullException("id", "No symbol list " + id);
                return new HashSet<string>(info.Symbols ?? new HashSet<string>());
            }
        }

        public string GetListName(int id, string defaultValue)
        {
            lock (_mutex)
            {
                SymbolListInfo info;
                return _lists.TryGetValue(id, out info) ? info.Name : defaultValue;
            }
        }

        /// <summary>
        /// A new empty list with the next free id, which it returns.
        /// </summary>
        public int CreateList(string name)
        {
            int id;
            lock (_mutex)
            {
                id = (0 == _lists.Count) ? 1 : Math.Max(1, _lists.Keys.Max() + 1);
                _lists[id] = new SymbolListInfo { Id = id, Name = name, Symbols = new HashSet<string>() };
            }
            ListManager.List list = _listManager.Find(id);
            list.Name = name;
            list.SetAllSymbols(new HashSet<string>());
            Changed();
            return id;
        }

        public void RenameList(int id, string name)
        {
            lock (_mutex)
            {
                SymbolListInfo info;
                if (_lists.TryGetValue(id, out info))
                    info.Name = name;
            }
            ListManager.List list = _listManager.Find(id);
            list.Name = name;
            // Every update_list carries the name; asking for the list sends one without changing
            // its symbols.
            list.RequestFromServer(null);
            Changed();
        }

        public void DeleteList(int id)
        {
            lock (_mutex)
                _lists.Remove(id);
            _listManager.Find(id).DeleteList();
            Changed();
        }

        public void AddSymbol(int id, string symbol)
        {
            Edit(id, symbols => symbols.Add(symbol));
            _listManager.Find(id).AddSymbol(symbol);
            Changed();
        }

        public void DeleteSymbol(int id, string symbol)
        {
            Edit(id, symbols => symbols.Remove(symbol));
            _listManager.Find(id).DeleteSymbol(symbol);
            Changed();
        }

        public void SetAllSymbols(int id, HashSet<string> symbols)
        {
            Edit(id, current => { current.Clear(); current.UnionWith(symbols); });
            _listManager.Find(id).SetAllSymbols(new HashSet<string>(symbols));
            Changed();
        }

        private void Edit(int id, Action<HashSet<string>> change)
        {
            lock (_mutex)
            {
                SymbolListInfo info;
                if (!_lists.TryGetValue(id, out info))
                    return;
                if (null == info.Symbols)
                    info.Symbols = new HashSet<string>();
                change(info.Symbols);
            }
        }
    }
}
