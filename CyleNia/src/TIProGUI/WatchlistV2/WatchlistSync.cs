using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.SymbolListEditorV2;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// Keeps a <see cref="WatchlistModel"/> and one server list agreeing with each other.
    /// </summary>
    public sealed class WatchlistSync : IDisposable
    {
        private readonly ISymbolListServer _server;
        private readonly WatchlistModel _model;
        /// <summary>
        /// 0 means no list is bound, MyLikedId (-1) is the client's own list, and any positive
        /// value is a server list. Bind folds every other negative value to 0.
        /// </summary>
        private int _listId;          // 0 none, -1 my liked
        private bool _loaded;
        private bool _tooLong;
        private bool _disposed;

        /// <summary>The list the client's favourites live on. Fixed id, not a listId sent to the server.</summary>
        public const int MyLikedId = -1;

        // The contents of the list the server holds right now. What Follow compares the server to.
        private HashSet<string> _known = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Handed to the model only by TryLoad, so the caller's cached order shapes the first load
        /// and nothing after it.
        /// </summary>
        private IList<string> _savedOrder = new List<string>();   // the caller's cache, used on the first load

        // ---- events -------------------------------------------------------------
        /// <summary>The list is readable for the first time.</summary>
        public event Action Loaded;

        /// <summary>The list was saved on the server.</summary>
        public event Action Saved;

        /// <summary>The bound list has a new name.</summary>
        public event Action NameChanged;

        /// <summary>The list was changed elsewhere and the model took it.</summary>
        public event Action ChangedElsewhere;

        /// <summary>The server became readable or stopped being, or the list became too long or short enough.</summary>
        public event Action StateChanged;

        /// <summary>The bound list is no longer on the server.</summary>
        public event Action ListGone;

        private string _listName = "";
        /// <summary>
        /// Starts true, so a server that is not ready at the first Changed raises StateChanged.
        /// </summary>
        private bool _wasReady = true;

        // ---- construction ---------------------------------------------------------
        public WatchlistSync(ISymbolListServer server, WatchlistModel model)
        {
            _server = server ?? throw new ArgumentNullException("server");
            _model = model ?? throw new ArgumentNullException("model");
            _server.Changed += OnServerChanged;
        }

        public WatchlistModel Model { get { return _model; } }
        public int ListId { get { return _listId; } }
        public string ListName { get { return _listName; } }
        public bool IsLoaded { get { return _loaded; } }
        /// <summary>
        /// Needs a positive id, so the client's own list can be watched but never edited; Flush has
        /// nowhere to send its edits.
        /// </summary>
        public bool CanEdit { get { return _loaded && _listId > 0 && !_tooLong && _server.Ready; } }
        /// <summary>
        /// Unlike CanEdit, this accepts MyLikedId. A list over 1000 symbols can be neither watched
        /// nor edited.
        /// </summary>
        public bool CanWatch { get { return _loaded && _listId != 0 && !_tooLong && _server.Ready; } }
        public bool TooLong { get { return _tooLong; } }
        public int ServerCount { get { return _known.Count; } }

        /// <summary>The user's lists, for the chooser. Sorted here whatever order the server keeps.</summary>
        public IReadOnlyList<SymbolListRow> Lists()
        {
            // Keeps the positive ids and MyLikedId and drops every other id. Sorting by Id after
            // Name keeps lists with the same name in a fixed order.
            return _server.Rows()
                .Where(r => r.Id > 0 || r.Id == MyLikedId)
                .OrderBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(r => r.Id)
                .ToList();
        }

        // ---- state ----------------------------------------------------------------
        /// <summary>False while the symbol-list service cannot be read at all, as against the list just
        /// being empty.</summary>
        public bool ServerReady { get { return _server.Ready; } }

        // ---- commands ---------------------------------------------------------------
        /// <summary>Bind to a list, or to none. Called at startup and whenever the chosen list changes.</summary>
        public void Bind(int listId, IEnumerable<string> savedOrder)
        {
            // Anything below zero other than the client's own is no list.
            _listId = listId == MyLikedId ? MyLikedId : Math.Max(0, listId);
            // Copied, so later changes to the caller's sequence do not reach the first load.
            _savedOrder = (savedOrder ?? Enumerable.Empty<string>()).ToList();
            _loaded = false;
            _tooLong = false;
            _known = new HashSet<string>(StringComparer.Ordinal);
            _listName = "";
            // The model is emptied before loading, so a load that cannot happen yet leaves an
            // empty list rather than the previously bound one.
            _model.Load(Enumerable.Empty<string>(), null);      // nothing until a list is bound
            if (_listId == 0)
                return;
            // This may find no row yet, and _loaded then stays false. Follow retries on each
            // server Changed while the server is ready.
            TryLoad();
        }

        /// <summary>Create a list under a name no other list has. Returns -1 while the server cannot be read.</summary>
        public int CreateList(string wanted)
        {
            // -1 also never collides with a real id, since ids from the server are positive.
            if (!_server.Ready)
                return -1;
            string name = SymbolListBook.UniqueName(wanted, _server.Rows());
            return _server.Create(name);
        }

        public void Refresh() { _server.Refresh(); }

        // ---- edits, from the buffer or from the grid ---------------------------------
        /// <summary>
        /// Whether the pasted text reads like a sentence rather than a list of symbols: six words or more,
        /// at least two of them common English words.
        /// </summary>
        private static bool LooksLikeProse(string text)
        {
            var words = (text ?? "")
                .Split(new[] { ' ', '\t', '\r', '\n', ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            // For example, "buy the dip and hold it now" has seven words, three of them common, so
            // it counts as prose. The match is ordinal, so "The" does not count.
            return words.Length >= 6 && words.Count(w => CommonWords.Contains(w)) >= 2;
        }

        /// <summary>
        /// What pasting this text would do, without doing it or asking anything.
        /// </summary>
        public WatchlistAddPreview Preview(string text)
        {
            if (!CanEdit)
                return null;
            var parsed = SymbolListText.Parse(text);
            // Only symbols the model does not already hold count as fresh, so pasting the same
            // text twice previews nothing new the second time.
            var fresh = parsed.Symbols.Where(s => !_model.Contains(s)).ToList();
            return new WatchlistAddPreview(parsed, fresh, LooksLikeProse(text));
        }

        /// <summary>
        /// Add what the user pasted, and say what it said and did.
        /// </summary>
        public string AddText(string text, int? at = null)
        {
            if (!CanEdit)
                return null;
            var parsed = SymbolListText.Parse(text);
            // Rejected input gets its first three rejected items in the message; anything else
            // gets "Nothing to add".
            if (parsed.Symbols.Count == 0)
                return parsed.RejectedCount <= 0 ? "Nothing to add"
                    : "That is not a symbol: " + string.Join(", ", parsed.Rejected.Take(3));
            return AddSymbols(parsed.Symbols, parsed, at);
        }

        /// <summary>
        /// Add symbols to the list. Returns null when this list cannot change.
        /// An explicit <paramref name="at"/> is the grid dropping at a row.
        /// </summary>
        public string AddSymbols(IEnumerable<string> symbols, SymbolParseResult parsed = null, int? at = null)
        {
            if (!CanEdit)
                return null;
            var result = _model.Add(symbols, at);
            // Flush runs after the model has changed, since it diffs the model's symbols against
            // _known.
            Flush();
            string message = SymbolListText.AddedSummary(result.Added.Count, result.Already, parsed);
            // The figure in this message is fixed at 1000 and is not read from the model.
            if (result.NoRoom > 0)
                message += " · the list holds " + 1000.ToString("N0")
                    + " symbols at most, " + SymbolListText.Count(result.NoRoom, "symbol") + " left out";
            // A single clean add gets the short message. Any already-present, left-out or rejected
            // item gets the full summary.
            if (result.Added.Count == 1 && result.Already == 0 && result.NoRoom == 0
                && (parsed == null || parsed.RejectedCount == 0))
                return "Added " + result.Added[0];
            return message;
        }

        /// <summary>Remove one symbol. Returns whether anything left, and nothing is sent when nothing did.</summary>
        public bool Remove(string symbol)
        {
            // Short-circuits, so the model is never touched when the list cannot be edited.
            if (!CanEdit || !_model.Remove(symbol))
                return false;
            Flush();
            return true;
        }

        public int RemoveMany(IEnumerable<string> symbols)
        {
            if (!CanEdit)
                return 0;
            int removed = _model.RemoveMany(symbols);
            if (removed > 0)
                Flush();
            return removed;
        }

        /// <summary>The grid move. Only the order changes, so nothing is sent.</summary>
        public bool Move(string symbol, int toIndex)
        {
            if (!CanEdit)
                return false;
            // The server keeps a set of symbols, not an order, so a move has nothing to send.
            return _model.Move(symbol, toIndex);
        }

        /// <summary>Put the list in the caller's order. Nothing is sent.</summary>
        public bool SetOrder(IEnumerable<string> order)
        {
            if (!CanEdit)
                return false;
            return _model.SetOrder(order);
        }

        /// <summary>Undo the last edit. Returns what was undone, or null.</summary>
        public string Undo()
        {
            if (!CanEdit)
                return null;
            string undone = _model.Undo();
            if (undone != null)
                Flush();
            return undone;
        }

        // ---- the two one-way directions -----------------------------------------------------

        /// <summary>
        /// Send to the server whatever the model says and the server does not. The diff is against
        /// <see cref="_known"/>.
        /// </summary>
        private void Flush()
        {
            if (_listId <= 0)     // not bound, or the client's own list, which the server cannot be sent
                return;
            // The server side is a set, so only membership is diffed; order and duplicates in the
            // model do not matter.
            var wanted = new HashSet<string>(_model.Symbols, StringComparer.Ordinal);
            var add = wanted.Where(s => !_known.Contains(s)).OrderBy(s => s, StringComparer.Ordinal).ToList();
            var delete = _known.Where(s => !wanted.Contains(s)).OrderBy(s => s, StringComparer.Ordinal).ToList();
            if (add.Count == 0 && delete.Count == 0)
                return;
            // _known is replaced before Save, so the server's echo of this save compares equal in
            // Follow and is not merged back into the model.
            _known = wanted;
            // The full list and both deltas are sent in ordinal order.
            _server.Save(_listId, wanted.OrderBy(s => s, StringComparer.Ordinal).ToList(), add, delete);
            Saved?.Invoke();
        }

        /// <summary>The server's lists or its state changed.</summary>
        private void OnServerChanged()
        {
            // Unsubscribed for good, so this only catches a call already on its way.
            if (_disposed)
                return;
            bool ready = _server.Ready;
            // Compared with the last call, so StateChanged fires once per change of readiness and
            // not once per Changed.
            bool stateChanged = ready != _wasReady;
            _wasReady = ready;

            // While the server is not ready, the loaded contents are kept as they are rather than
            // treated as emptied.
            if (_listId != 0 && ready)
                Follow();
            if (stateChanged)
                StateChanged?.Invoke();
        }

        /// <summary>
        /// Take what the server now has for the bound list, unless it is only what was already known.
        /// </summary>
        private void Follow()
        {
            if (!_loaded)
            {
                TryLoad();
                return;
            }
            var row = _server.Rows().FirstOrDefault(r => r.Id == _listId);
            if (row == null)
            {
                // Only reported. The binding and the model stay as they were, and the caller
                // decides what to do.
                ListGone?.Invoke();
                return;
            }
            if (!string.Equals(row.Name, _listName, StringComparison.Ordinal))
            {
                _listName = row.Name;
                NameChanged?.Invoke();
            }
            var latest = _server.Symbols(_listId);
            // SetEquals ignores order, so a server that only reorders the same symbols changes
            // nothing here.
            if (latest.SetEquals(_known))
                return;
            _known = latest;
            bool wasTooLong = _tooLong;
            // Over 1000 turns CanEdit and CanWatch off until a later update brings the list back
            // within the limit.
            _tooLong = latest.Count > 1000;
            // Merge is run even while the list is too long, so the model still follows the server.
            bool changed = _model.Merge(latest);
            if (wasTooLong != _tooLong)
                StateChanged?.Invoke();
            if (changed)
                ChangedElsewhere?.Invoke();
        }

        private void TryLoad()
        {
            // Not readable is a state rather than an empty list.
            if (!_server.Ready)
                return;
            var row = _server.Rows().FirstOrDefault(r => r.Id == _listId);
            if (row == null)
                return;      // not there yet; the next Changed tries again
            _listName = row.Name;
            _known = _server.Symbols(_listId);
            _tooLong = _known.Count > 1000;
            // Loaded fires after _loaded is set, so handlers already see IsLoaded and CanEdit
            // true.
            _model.Load(_known, _savedOrder);
            _loaded = true;
            NameChanged?.Invoke();
            Loaded?.Invoke();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // Changed is removed here for good; OnServerChanged still checks _disposed for a call
            // that was already on its way.
            _server.Changed -= OnServerChanged;
        }

        /// <summary>
        /// Lower case only, matched ordinally, so a capitalised word does not count toward prose.
        /// </summary>
        private static readonly HashSet<string> CommonWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "the", "and", "of", "to", "in", "is", "for", "on", "with", "as", "by", "at", "from", "that",
            "this", "it", "are", "was", "be", "or", "an", "not", "but", "have", "has", "will", "can", "you",
            "your", "we", "our", "they", "their", "he", "she", "his", "her", "after", "before", "over",
            "about", "than", "then", "when", "which", "who", "what", "how"
        };
    }
}
