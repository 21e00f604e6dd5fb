using System.Xml;
using System.Text;
using System.Collections.Generic;
using CyleNia.XML;
using CyleNia.ServerConnection;
using System.Collections;

namespace CyleNia.ZenbeLio {

    public class ListManager {

        /// <summary>
        /// This data has an ordered sequence of transitions with add/delete symbols working like normal, and add list/delete list resetting all state.
        /// That echos the normal request from the GUI to the server.
        /// If we had locked using only List objects we might loose some transitions.
        /// Keep is only a valid option for an older, unsent, disposition.
        /// </summary>
        private enum OldDisposition {
            /// <summary>
            /// Keep means no reset is pending: ToAdd and ToDelete apply on top of the server's
            /// current list. DeleteSymbols means the list is wiped and then ToAdd is applied.
            /// DeleteList means the list is removed.
            /// </summary>
            Keep, DeleteSymbols, DeleteList
        }

        /// <summary>
        /// Set of transitions that make up one ordered sequence.
        /// 
        /// One event might be made up of several smaller events.
        /// We join them together into a single (and smaller) message to the server.
        /// If more than one of the smaller events has the same result,
        /// then the more recent ones will overwrite the older ones,
        /// but hopefully not repeat as much of the messages as a series of individual 
        /// updates would.
        /// 
        /// Keep is only a valid option for an older, unsent, disposition.
        /// </summary>
        private class ListDelta {
            /// <summary>
            /// ToAdd and ToDelete will be ignored if this is set to DeleteList.  
            /// In that case they will always be 
            /// empty sets that we can ignore.
            /// </summary>
            private OldDisposition _oldDisposition;
            /// <summary>
            /// Set of symbols to add next update.
            /// </summary>
            private HashSet<string> _toAdd = new HashSet<string>();
            /// <summary>
            /// Set of symbols to delete next update.
            /// </summary>
            private HashSet<string> _toDelete = new HashSet<string>();
            /// <summary>
            /// Set if we need a list from the server, and have not received
            /// it yet.  After we have received it for the first time we no longer need it.
            /// </summary>
            private bool _listRequested;
            /// <summary>
            /// Add a symbol to the set of changes.
            /// </summary>
            /// <param name="symbol"></param>
            public void AddSymbol(string symbol) {
                _toAdd.Add(symbol);
                _toDelete.Remove(symbol);
                // After a DeleteList, adding a symbol means the list must exist holding only the
                // adds, which is a delete_all followed by add. For example, DeleteList then
                // AddSymbol("X") sends delete_all=1 and add=X.
                if (_oldDisposition == OldDisposition.DeleteList) {
                    _oldDisposition = OldDisposition.DeleteSymbols;
                }
            }
            /// <summary>
            /// Delete a symbol from the set of changes.
            /// </summary>
            /// <param name="symbol"></param>
            public void DeleteSymbol(string symbol) {
                _toAdd.Remove(symbol);
                // Once the disposition is DeleteSymbols or DeleteList, the server list is wiped
                // anyway, so removing the symbol from _toAdd is enough. Recording it in _toDelete
                // as well would only make the message bigger.
                if (_oldDisposition == OldDisposition.Keep) {
                    _toDelete.Add(symbol);
                } else {
                    _oldDisposition = OldDisposition.DeleteSymbols;
                }
            }
            public void SetAllSymbols(HashSet<string> symbols) {
                // Replacing the whole list is a wipe followed by adds, so earlier deletes are no
                // longer needed. The set is copied, so later changes the caller makes to its own
                // set do not reach the pending message.
                _oldDisposition = OldDisposition.DeleteSymbols;
                _toDelete.Clear();
                _toAdd = new HashSet<string>(symbols);
            }
            public void DeleteList() {
                _oldDisposition = OldDisposition.DeleteList;
                _toDelete.Clear();
                _toAdd.Clear();
            }
            public void RequestFromServer() {
                _listRequested = true;
            }
            public OldDisposition OldDisposition {
                get {
                    return _oldDisposition;
                }
            }
            public bool ListRequested {
                get {
                    return _listRequested;
                }
                set {
                    _listRequested = value;
                }
            }
            public HashSet<string> ToAdd {
                get {
                    return _toAdd;
                }
            }
            public HashSet<string> ToDelete {
                get {
                    return _toDelete;
                }
            }
            /// <summary>
            /// Put two ListDelta objects together INTO lessRecent.
            /// </summary>
            /// <param name="moreRecent"></param>
            /// <param name="lessRecent"></param>
            /// <returns></returns>
            static public ListDelta Join(ListDelta moreRecent, ListDelta lessRecent) {
                if (null == moreRecent) {
                    return lessRecent;
                }
                if (null == lessRecent) {
                    return moreRecent;
                }
                // A newer delta with DeleteSymbols or DeleteList resets the list, so the older
                // adds and deletes are dropped. Only the pending list request is carried forward,
                // so a waiting callback still gets its answer.
                if (OldDisposition.Keep != moreRecent._oldDisposition) {
                    if (lessRecent._listRequested) {
                        moreRecent._listRequested = true;
                    }
                    return moreRecent; // This one resets all state to the same value.
                }
                // Here the newer delta is Keep, so its changes are replayed onto the older one.
                // Adds are applied before deletes, which gives a symbol found in both sets the
                // delete; AddSymbol and DeleteSymbol keep the two sets disjoint, so that overlap
                // does not arise from them.
                if (moreRecent._listRequested) {
                    lessRecent._listRequested = true;
                }
                foreach (string symbol in moreRecent._toAdd) {
                    lessRecent.AddSymbol(symbol);
                }
                foreach (string symbol in moreRecent._toDelete) {
                    lessRecent.DeleteSymbol(symbol);
                }
                return lessRecent;
            }
        }

        /// <summary>
        /// This stores a single list ID and maintain its connection to the server.
        /// </summary>
        private class ListInternals : List {
            private readonly int _id;
            private readonly ListManager _listManager;
            private readonly object _mutex;
            /// <summary>
            /// A human readable name for the list.
            /// </summary>
            private string _name;
            /// <summary>
            /// The method to be called back when the server has responded to our request
            /// for a list.
            /// </summary>
            private OnListReturned _onOnListReturned;
            /// <summary>
            /// Complete record of all requests that we must make.
            /// I'll batch them up into a single message.
            /// I am modeling the header of the message:
            /// [Header]
            /// id=52321031
            /// name=Name of list
            /// add=symbol-1\nsymbol-2\n...
            /// delete=symbol-n\n...
            /// request_list=1
            /// delete_all=1
            /// [Body]
            /// Yes, we can request the list and delete symbols at once.  Exactly what
            /// that means is server specific.
            /// On the server, if we have a bunch of symbols then delete list
            /// we will only see a delete list message on the server.
            /// If we delete a bunch of symbols, then delete the list, 
            /// we have effectively saved 
            /// the symbols for that request.
            /// Add a bunch of symbols, then delete the list we should generate just one
            /// message.  Delete a bunch of names then remove the list and re-add them,
            /// we should only see a "delete all" message.  Delete a bunch of names,
            /// re-add them, and remove the list, we should only see a delete list message
            /// on the server.  Add a list, remove it, and re add it, we should only
            /// see an add message.
            /// </summary>
            private ListDelta _heldRequests = null;
            /// <summary>
            /// Set when we are waiting on a response from the server.
            /// _heldRequests will be null when _sentRequests is not.
            /// </summary>
            private ListDelta _sentRequests = null;
            public void SendRequestIfReady() {
                lock (_mutex) {
                    // Only one update per list is in flight at a time. While _sentRequests is set,
                    // new changes build up in _heldRequests, and Response calls this method again
                    // to send them.
                    if (null != _heldRequests && null == _sentRequests) {
                        _listManager.NeedsAttention(this);
                    }
                    // CheckForWork is called even when this list has nothing to send, so that work
                    // queued by another list or a pending delete_all_lists still goes out.
                    _listManager.CheckForWork();
                }
            }
            /// <summary>
            /// Only meant to be called by CheckForWork.
            /// </summary>
            public void SendRequestNow() {
                lock (_mutex) {
                    ArrayList header=new ArrayList();
                    ListDelta rest = null;
                    header.Add("id"); header.Add(_id);
                    header.Add("name"); header.Add(_name);
                    // A held DeleteList wins over everything else in the delta: only delete_list
                    // is sent, and any adds, deletes or list request are left out of this message.
                    if (OldDisposition.DeleteList == _heldRequests.OldDisposition) {
                        header.Add("delete_list"); header.Add("1");
                    } else {
                        if (OldDisposition.DeleteSymbols == _heldRequests.OldDisposition) {
                            header.Add("delete_all"); header.Add("1");
                        }
                        if (_heldRequests.ToAdd.Count > 0) {
                            header.Add("add");
                            string body = Join(_heldRequests.ToAdd);
                            // The add payload is cut at 20000 characters, after the last whole
                            // symbol. The symbols past the cut, and a list request, go into a fresh
                            // held delta, which is sent when this message is answered.
                            if (body.Length > 20000) {
                                int cut = body.LastIndexOf('\n', 20000 - 1) + 1;
                                rest = new ListDelta();
                                foreach (string symbol in body.Substring(cut).TrimEnd('\n').Split('\n')) {
                                    rest.AddSymbol(symbol);
                                }
                                if (_heldRequests.ListRequested) {
                                    rest.RequestFromServer();
                                    _heldRequests.ListRequested = false;
                                }
                                body = body.Substring(0, cut);
                            }
                            header.Add(body);
                        }
                        if (_heldRequests.ToDelete.Count > 0) {
                            header.Add("delete"); header.Add(Join(_heldRequests.ToDelete));
                        }
                        if (_heldRequests.ListRequested) {
                            header.Add("request_list"); header.Add("1");
                        }
                    }
                    header.Add("command"); header.Add("update_list");
                    // The held delta moves to the sent slot before sending. If the reply fails, it
                    // can then be merged back, and changes made meanwhile go into a fresh held
                    // delta (or into the symbols held back above).
                    _sentRequests = _heldRequests;
                    _heldRequests = rest;
                    TalkWithServer talkWithServer = _listManager._connectionLifeCycle.GetServerConnection(true);
                    talkWithServer.SendMessage(TalkWithServer.CreateMessageFromArray(header.ToArray()), Response, false, null);
                }
            }
            /// <summary>
            /// Convert a set of strings into a single string.
            /// </summary>
            /// <param name="items"></param>
            /// <returns></returns>
            static private string Join(HashSet<string> items) {
                StringBuilder sb = new StringBuilder();
                foreach (string item in items) {
                    sb.Append(item);
                    sb.Append('\n');
                }
                return sb.ToString();
            }
            /// <summary>
            /// Here we handle the server's response to our request.
            /// </summary>
            /// <param name="body"></param>
            /// <param name="unused"></param>
            private void Response(byte[] body, object unused) {
                OnListReturned callback = null;
                HashSet<string> symbols = null;
                lock (_mutex) {
                    XmlDocument doc = XmlHelper.Get(body);
                    if (null == doc) {
                        // A reply that does not parse pauses all sending until the next timer tick
                        // clears _recentError.
                        _listManager._recentError = true;
                        // We can't be sure which pieces of this message actually went through.
                        // Some may have.  Some may not have.
                        // Whatever got through originally will get through again now.
                        _heldRequests = ListDelta.Join(_heldRequests, _sentRequests);
                        _sentRequests = null;
                    } else {
                        // The list request is satisfied only by a successful reply to a message
                        // that asked for the list. On error, ListRequested is carried into the
                        // retry, and the callback stays registered; a request made while another
                        // update was on its way waits for the held message that carries it.
                        if (null!=_onOnListReturned && _sentRequests.ListRequested) {
                            callback = _onOnListReturned;
                            _onOnListReturned = null;
                            symbols = new HashSet<string>();
                            XmlNode node = XmlHelper.Node(XmlHelper.Node(doc, 0), "SYMBOLS");
                            if (null != node) {
                                node = node.FirstChild;
                                while (null != node) {
                                    // Symbols are trimmed and upper-cased. Empty names are
                                    // skipped, and repeats collapse in the set.
                                    string symbol = XmlHelper.Property(node, "NAME", "").Trim().ToUpper();
                                    if ("" != symbol) {
                                        symbols.Add(symbol);
                                    }
                                    node = node.NextSibling;
                                }
                            }
                        }
                        _sentRequests = null;
                    }
                }
                // This runs outside the lock, and the callback runs last, so that a callback which
                // edits this list queues its changes instead of mixing them into this reply's
                // handling.
                SendRequestIfReady();
                if(null!=callback) {
                    callback(this,symbols);
                }
            }
            public void DeleteAll() {
                lock (_mutex) {
                    // Lists with nothing pending or in flight are left alone, because the
                    // manager-level delete_all_lists command covers them.
                    if (null != _heldRequests || null != _sentRequests) {
                        // Either we haven't reported on this list or we are in the process of reporting on it
                        // and not sure if it is deleted.
                        // In either case we need to delete the current list, if any, and stop
                        // saving up whatever updates we were going to do.
                        if (null == _heldRequests) {
                            _heldRequests = new ListDelta();
                        }
                        _heldRequests.DeleteList();
                    }
                }
            }
            internal ListInternals(int id,ListManager listManager,object mutex) {
                _id=id;
                _listManager = listManager;
                _mutex = mutex;
            }
            public override string ToString() {
                return "List #" + Id + ":  '" + Name + "'";
            }
            public void AddSymbol(string symbol) {
                lock (_mutex) {
                    if (null == _heldRequests) {
                        _heldRequests = new ListDelta();
                    }
                    _heldRequests.AddSymbol(symbol);
                }
                SendRequestIfReady();
            }
            public void DeleteSymbol(string symbol) {
                lock (_mutex) {
                    if (null == _heldRequests) {
                        _heldRequests = new ListDelta();
                    }
                    _heldRequests.DeleteSymbol(symbol);
                }
                SendRequestIfReady();
            }
            public void SetAllSymbols(HashSet<string> symbols) {
                lock (_mutex) {
                    if (null == _heldRequests) {
                        _heldRequests = new ListDelta();
                    }
                    _heldRequests.SetAllSymbols(symbols);
                }
                SendRequestIfReady();
            }
            public void DeleteList() {
                lock (_mutex) {
                    if (null == _heldRequests) {
                        _heldRequests = new ListDelta();
                    }
                    _heldRequests.DeleteList();
                }
                SendRequestIfReady();
            }
            public void RequestFromServer(OnListReturned onOnListReturned) {
                lock (_mutex) {
                    // A request is already outstanding, so the new callback is added to the
                    // multicast delegate. It is called with the same reply and no extra request
                    // goes out.
                    if (null != _onOnListReturned) {
                        _onOnListReturned += onOnListReturned;
                    } else {
                        _onOnListReturned = onOnListReturned;
                        if (null == _heldRequests) {
                            _heldRequests = new ListDelta();
                        }
                        _heldRequests.RequestFromServer();
                    }
                }
                SendRequestIfReady();
            }
            public int Id {
                get {
                    return _id;
                }
            }
            public string Name {
                get {
                    return _name;
                }
                set {
                    _name = value;
                }
            }
        }
        /// <summary>
        /// This assures that there will only be one output from list manager per input.
        /// </summary>
        private class ListOfListsHelper {
            private readonly ListOfListsCallback _callback;
            private readonly ListManager _listManager;
            public ListOfListsHelper(ListOfListsCallback callback, ListManager listManager) {
                _callback = callback;
                _listManager = listManager;
                SendRequest();
            }
            private void Response(byte[] body, object unused) {
                bool success = false;
                try {
                    XmlDocument doc = XmlHelper.Get(body);
                    if (null != doc) {
                        List<List> lists = new List<List>();
                        XmlNode node = XmlHelper.Node(XmlHelper.Node(doc, 0), "LISTS");
                        foreach (XmlNode child in XmlHelper.Enum(node)) {
                            // Find creates an entry for any ID it has not seen, so every list the
                            // server returns becomes a known list. A missing ID attribute becomes
                            // -1.
                            List temp = _listManager.Find(XmlHelper.Property(child, "ID", -1));
                            temp.Name = XmlHelper.Property(child, "NAME", "");
                            lists.Add(temp);
                        }
                        success = true;
                        _callback(lists);
                    }
                } catch {
                }
                if (!success) {
                    // Retries happen straight away with no limit, and they are not held back by
                    // _recentError.
                    SendRequest();
                }
            }
            private static readonly Dictionary<string, byte[]> REQUEST = TalkWithServer.CreateMessage("command", "get_list_of_lists");
            private void SendRequest() {
                _listManager._sendManager.SendMessage(REQUEST, Response, false, null);
            }
        }
        /// <summary>
        /// Track one of the user's lists.
        /// </summary>
        public interface List {
            /// <summary>
            /// Add a symbol to this list.  If the symbol is already in the list this
            /// may make the list show up as updated on the server and cause the
            /// earnings to be checked.  This may or may not be optimized.
            /// </summary>
            /// <param name="symbol"></param>
            void AddSymbol(string symbol);
            /// <summary>
            /// Remove a symbol from a list.  This may or may not be optimized.
            /// </summary>
            /// <param name="symbol"></param>
            void DeleteSymbol(string symbol);
            /// <summary>
            /// Make the old list "just forget about all its junk" and 
            /// become this list.
            /// </summary>
            /// <param name="symbols"></param>
            void SetAllSymbols(HashSet<string> symbols);
            /// <summary>
            /// Remove this list from the server in a way that we don't see
            /// this list in the user's list.  It will completely vanish from 
            /// the list of lists.
            /// This doesn't really matter.  I.e., we won't do anything special on 
            /// the client if we do or don't see this list.
            /// </summary>
            void DeleteList();
            /// <summary>
            /// Retrieve an ID that the server uses to represent this list.
            /// In theory, this is the only important part.  The name means
            /// virtually nothing to the server.
            /// 
            /// As always ints have one special value which means "no list."
            /// Don't use that special value.
            /// </summary>
            int Id {
                get;
            }
            /// <summary>
            /// Get or set the human readable name for the list.
            /// This only means something on the client.
            /// </summary>
            string Name {
                get;
                set;
            }
            /// <summary>
            /// This requests that the manager ask the server for the symbol of a list then 
            /// call back when the response is received.
            /// </summary>
            /// <param name="onOnListReturned"></param>
            void RequestFromServer(OnListReturned onOnListReturned);
        }
        /// <summary>
        /// All lists we know about, by ID.
        /// </summary>
        private Dictionary<int, ListInternals> _lists = new Dictionary<int, ListInternals>();
        private object _mutex = new object();
        /// <summary>
        /// If we have a change to make to the server we add the list to _needsAttention.
        /// </summary>
        private HashSet<ListInternals> _needsAttention = new HashSet<ListInternals>();
        /// <summary>
        /// True if we need to send the "delete_all_lists" command.
        /// </summary>
        private bool _needToSendDeleteAll;
        /// <summary>
        /// Set when we are waiting for a response from the server for a delete_all_lists command.
        /// </summary>
        private bool _sentDeleteAll;
        /// <summary>
        /// We set this if we receive a server error.  Usually we insist that CheckForWork returns immediately.
        /// We lock at the highest level for everything in this class.  We don't want a bunch of triggers 
        /// from the timer to break down our queues.
        /// CheckForWork will clear this on every timer message.  Instead of just retrying as fast as possible,
        /// we retry every minute or so.  If the reason we are getting errors does not resolve itself, we could 
        /// end up "spamming" the server.  And that will likely make the problem even worse.  By checking it
        /// once a minute we are never more than two minutes away from our original frequency.  And that 
        /// way if the problem resolves itself, we will continue again relativly soon.  And if the problem does
        /// not resolve itself, we only know about 2 timer triggers a minute and we don't interact with the
        /// server at all.
        /// 
        /// Anyhow this is a hint to the system.  If this value is true, we probably shouldn't
        /// bother trying to send anything right now.  We will try again later.
        /// </summary>
        private bool _recentError;
        /// <summary>
        /// CheckForWork may take significant time to halt and we don't want multiple threads to run
        /// at once, so we use this to halt additional calls.  The additional thread will return immediately.
        /// It's the currently running thread's job to look for any work that the extra thread pushed through.
        /// 
        /// This is just to prevent scheduling problems from making this class less efficient.
        /// We'll still work correctly without this, but it will do extra work per user action if 
        /// we don't use it.
        /// </summary>
        private bool _checkForWorkInProgress=false;
        private ConnectionLifeCycle _connectionLifeCycle;
        private SendManager _sendManager;
        public List Find(int id) {
            lock (_mutex) {
                if (_lists.ContainsKey(id)) {
                    return _lists[id];
                } else {
                    // The list shares the manager's mutex, so one lock orders all list and manager
                    // state, and nested locking cannot deadlock across the two levels.
                    ListInternals listInternals = new ListInternals(id, this, _mutex);
                    _lists[id] = listInternals;
                    return listInternals;
                }
            }
        }
        /// <summary>
        /// Mark a list as having changes to send to the server.
        /// </summary>
        /// <param name="listInternals"></param>
        void NeedsAttention(ListInternals listInternals) {
            lock (_mutex) {
                _needsAttention.Add(listInternals);
            }
            CheckForWork();
        }
        /// <summary>
        /// Only meant to be called by CheckForWork.
        /// Expects to only be called when appropriate
        /// </summary>
        private void SendDeleteAllNow() {
            // _needToSendDeleteAll is cleared before sending, and DeleteAllResponse sets it again if
            // the reply fails. _sentDeleteAll holds list updates back until DeleteAllResponse clears
            // it.
            _needToSendDeleteAll = false;
            _sentDeleteAll = true;
            TalkWithServer talkWithServer = _connectionLifeCycle.GetServerConnection(true);
            talkWithServer.SendMessage(TalkWithServer.CreateMessage("command", "delete_all_lists"), DeleteAllResponse, false, null);
        }
        /// <summary>
        /// Delete all owned-lists.
        /// </summary>
        public void DeleteAll() {
            lock (_mutex) {
                foreach (KeyValuePair<int, ListInternals> pair in _lists) {
                    pair.Value.DeleteAll();
                }
                // Each list's pending changes are first turned into DeleteList, and then
                // delete_all_lists is queued. CheckForWorkImpl sends delete_all_lists before any
                // per-list updates.
                _needToSendDeleteAll = true;
            }
            CheckForWork();
        }
        /// <summary>
        /// Called when we receive a response to a delete all request.
        /// </summary>
        /// <param name="body"></param>
        /// <param name="unused"></param>
        private void DeleteAllResponse(byte[] body, object unused) {
            lock (_mutex) {
                // _sentDeleteAll is cleared on success and on failure alike. On failure,
                // _needToSendDeleteAll is set again, so the command is repeated after the next
                // timer tick.
                _sentDeleteAll = false;
                XmlDocument doc = XmlHelper.Get(body);
                if (null == doc) {
                    _recentError = true;
                    _needToSendDeleteAll = true;
                }
            }
            CheckForWork();
        }
        public delegate void ListOfListsCallback(List<List> lists);
        /// <summary>
        /// Due to the way timings work out two calls to GetListOfLists with have identical
        /// message content and identical streams.  While the instructions are clear about
        /// which response matches with which request nobody keeps track of that right now.
        /// 
        /// I assure that there will only be one output per input here.
        /// </summary>
        /// <param name="callback"></param>
        public void GetListOfLists(ListOfListsCallback callback) {
            new ListOfListsHelper(callback, this);
        }
        public delegate void OnListReturned(List list, HashSet<string> Symbols);
        /// <summary>
        /// Send out all necessary update_list requests.
        /// 
        /// More generally we want to scan over our entire list of actions and see
        /// which ones we can do right now.  Normally we will just see one action
        /// not in progress (sent to the server or a response pending) to do, but 
        /// it does not need to be this way.  The user may be really fast.
        /// 
        /// This per list queuing could significantly change the behavior of the 
        /// system.  
        /// </summary>
        private void CheckForWork() {
            lock (_mutex) {
                // A call made again on the same thread, through NeedsAttention or
                // SendRequestIfReady during sending, returns at once. The outer loop picks up the
                // queued work only if it has not yet taken the set; anything added later waits for
                // the next trigger.
                if (_checkForWorkInProgress) {
                    return;
                }
                _checkForWorkInProgress = true;
                CheckForWorkImpl();
                // This is not in a finally block, so an exception from sending leaves the flag
                // set.
                _checkForWorkInProgress = false;
            }
        }
        /// <summary>
        /// Always called with _mutex locked.
        /// </summary>
        private void CheckForWorkImpl() {
            if (_recentError) {
                return;
            }
            // While delete_all_lists is awaiting its reply, no list updates are sent, so none can
            // reach the server ahead of the wipe.
            if (_sentDeleteAll) {
                return;
            }
            if (_needToSendDeleteAll) {
                SendDeleteAllNow();
                return;
            }
            HashSet<ListInternals> needsAttention = null;
            lock (_mutex) {
                if (_needsAttention.Count > 0) {
                    // The set is swapped out before iterating, because SendRequestNow can lead
                    // back to NeedsAttention, which adds to _needsAttention while the loop is
                    // running.
                    needsAttention = _needsAttention;
                    _needsAttention = new HashSet<ListInternals>();
                }
            }
            if (null != needsAttention) {
                foreach (ListInternals listInternals in needsAttention) {
                    listInternals.SendRequestNow();
                }
            }
        }
        /// <summary>
        /// Make it possible to send more messages to the server after an error message.
        /// </summary>
        /// <param name="sender"></param>
        void OnTimer(ConnectionLifeCycle sender) {
            // This is the only place _recentError is cleared, so the timer period sets how often
            // sending is retried after an error.
            _recentError = false;
            CheckForWork();
        }
        internal ListManager(ConnectionLifeCycle connectionLifeCycle,SendManager sendManager) {
            _connectionLifeCycle = connectionLifeCycle;
            _sendManager = sendManager;
            _connectionLifeCycle.OnTimer += OnTimer;
        }
    }
}
