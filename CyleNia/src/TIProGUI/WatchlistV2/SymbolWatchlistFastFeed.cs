using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// One streaming request per symbol, each carrying every column this list asks for, for at most
    /// <see cref="Cap"/> symbols.
    /// </summary>
    public sealed class SymbolWatchlistFastFeed : IWatchlistFastFeed,
        TopListRequest.Listener
    {
        private readonly Action<string> _log;
        private readonly IConnectionMaster _connection;
        public const int Cap = 25;
        /// <summary>
        /// How long to wait before asking again for a symbol whose requests were lost this many times
        /// running. The first loss is retried at once.
        /// </summary>
        public static TimeSpan WaitAfterLosses(int misses)
        {
            if (misses < 2) return TimeSpan.Zero;
            // misses 2 gives 2 s, 3 gives 4 s, 4 gives 8 s and 5 gives 16 s. 6 would give 32 s,
            // and it and anything above are held at 30 s.
            return TimeSpan.FromSeconds(Math.Min(30, 2 << (Math.Min(misses, 6) - 2)));     // 2, 4, 8, 16, 30
        }
        /// <summary>
        /// Keyed without regard to case, so "aapl" and "AAPL" share one request and one loss
        /// history.
        /// </summary>
        private readonly Dictionary<string, Sub> _subs = new Dictionary<string, Sub>(StringComparer.OrdinalIgnoreCase);
        private readonly object _lock = new object();
        private volatile bool _disposed;
        private string[] _codes = new string[0];
        private List<string> _wanted = new List<string>();
        private readonly Dictionary<string, Loss> _losses = new Dictionary<string, Loss>(StringComparer.OrdinalIgnoreCase);
        private readonly Func<DateTime> _now;

        /// <summary>
        /// One request and what became of it. Sent as the request's client info, so an answer finds
        /// the request it belongs to.
        /// </summary>
        private sealed class Sub
        {
            public readonly string Symbol;
            public TopListRequest.Token Token;
            public bool Answered;
            /// <summary>
            /// Set when the Sub is created, just before the send, so logged times include the send
            /// itself.
            /// </summary>
            public readonly DateTime AskedAt = DateTime.UtcNow;     // for the log
            public readonly HashSet<string> Asked = new HashSet<string>(StringComparer.Ordinal);
            public Sub(string symbol) { Symbol = symbol; }
        }

        /// <summary>How many losses in a row for a symbol, and when the last one was.</summary>
        private sealed class Loss
        {
            public int Misses;
            public DateTime At;
        }

        public SymbolWatchlistFastFeed(IConnectionMaster connection, Action<string> log = null, Func<DateTime> now = null)
        {
            _connection = connection ?? throw new ArgumentNullException("connection");
            _log = log;
            _now = now ?? (() => DateTime.UtcNow);
        }

        /// <summary>A row for a symbol, with the column codes its request asked for.</summary>
        public event Action<string, RowData, IReadOnlyCollection<string>> SymbolArrived;

        // ---- what to ask for ---------------------------------------------------------------
        /// <summary>
        /// The column codes to ask for with each symbol. A different set reopens every request, since
        /// a request's columns are fixed when it is sent.
        /// </summary>
        public void SetColumns(IEnumerable<string> internalCodes)
        {
            var next = (internalCodes ?? Enumerable.Empty<string>())
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            // An identical set, in the same order, keeps every open request as it is.
            if (_codes.Length == next.Length && _codes.SequenceEqual(next, StringComparer.Ordinal))
                return;

            _codes = next;
            // The symbols are the same, so they are wanted again at once rather than waited for.
            var restore = _wanted;
            // Every request is cancelled so Sync can reopen them with the new columns. Symbols
            // that are cooling down stay closed until a later Sync.
            StopAll();
            _wanted = restore;
            Sync();
        }

        /// <summary>
        /// Reconcile the requests to exactly these symbols, the first <see cref="Cap"/> of them.
        /// Safe to call again at any time.
        /// </summary>
        public void Want(IReadOnlyList<string> symbols)
        {
            // Duplicates are removed without regard to case before the Cap, so 25 distinct symbols
            // are kept.
            _wanted = (symbols ?? new string[0])
                .Where(symbol => !string.IsNullOrWhiteSpace(symbol))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(Cap)
                .ToList();
            Sync();
        }

        /// <summary>
        /// Cancel what is no longer wanted and ask for what is new, unless its requests are cooling down.
        /// </summary>
        private void Sync()
        {
            // One copy of both inputs, since either field can be replaced while this runs.
            var codes = _codes;
            var wanted = _wanted;
            // Without columns nothing is sent. The wanted list is kept, so a later SetColumns
            // starts them.
            if (_disposed || codes.Length == 0 || _connection.SendManager == null)
                return;     // nothing to ask for yet, or nowhere to send it

            var cancel = new List<Sub>();
            List<string> start;
            lock (_lock)
            {
                var keep = new HashSet<string>(wanted, StringComparer.OrdinalIgnoreCase);
                // Copied with ToList, since keys are removed from _subs inside the loop.
                foreach (string symbol in _subs.Keys.Where(symbol => !keep.Contains(symbol)).ToList())
                {
                    cancel.Add(_subs[symbol]);
                    _subs.Remove(symbol);
                }
                // A cooling symbol is skipped, not scheduled. Only a later Want or SetColumns call
                // asks for it again.
                start = wanted.Where(symbol => !_subs.ContainsKey(symbol) && !Cooling(symbol)).ToList();
            }
            // Cancelling and logging happen outside the lock.
            foreach (var sub in cancel) Done(sub, "dropped");
            foreach (string symbol in start) Start(symbol, codes);
        }

        private void Start(string symbol, string[] codes)
        {
            var sub = new Sub(symbol);
            lock (_lock)
            {
                if (_disposed || _subs.ContainsKey(symbol))
                    return;
                // The slot is claimed before sending, so a concurrent Sync cannot start a second
                // request for the same symbol.
                _subs[symbol] = sub;
            }

            TopListRequest.Token token = null;
            string failure = null;
            try
            {
                var request = new TopListRequest { SingleSymbol = symbol, Streaming = true, OutsideMarketHours = true };
                request.AddStandardRowDataColumns();
                foreach (string code in codes)
                {
                    request.AddExtraColumn(code);
                    sub.Asked.Add(code);
                }
                // sub is the client info, so a reply can be matched to this exact Sub.
                token = request.Send(_connection.SendManager, this, sub);
            }
            catch (Exception ex)
            {
                failure = ex.Message;
            }

            bool current;
            lock (_lock)
            {
                // While the request was sent without the lock, the symbol may have been dropped or
                // given a newer Sub.
                current = Current(sub);
                if (current)
                {
                    // A failed send frees the slot without recording a loss, so the next Sync asks
                    // again straight away.
                    if (token == null)
                        _subs.Remove(symbol);
                    else
                        sub.Token = token;
                }
            }
            if (failure != null)
                Log("could not ask for " + symbol + " - " + failure);
            else if (current)
                Log("asked for " + symbol + " (" + sub.Asked.Count + " columns)");

            // A request that is no longer wanted is cancelled at once.
            if (!current && token != null)
                Cancel(token);
        }

        public void Stop()
        {
            _wanted = new List<string>();
            StopAll();
        }

        private void StopAll()
        {
            List<Sub> subs;
            lock (_lock)
            {
                subs = _subs.Values.ToList();
                _subs.Clear();
            }
            foreach (var sub in subs)
                Done(sub, "dropped");
        }

        public void Dispose()
        {
            // Set before Stop, so a Start running on another thread refuses to claim a new slot.
            _disposed = true;
            Stop();
        }

        // ---- seeing what actually happened ---------------------------------------------------
        /// <summary>
        /// Cancel a request this list no longer wants, and say so if it never answered.
        /// </summary>
        private void Done(Sub sub, string why)
        {
            Cancel(sub.Token);
            if (!sub.Answered)
                Log(why + " " + sub.Symbol + " after " + Seconds(sub) + " s, nothing had answered yet");
        }

        private static void Cancel(TopListRequest.Token token)
        {
            if (token == null)
                return;
            try { token.Cancel(); }
            catch (Exception ex) { ex.ToString(); }   // can no longer say
        }

        private static string Seconds(Sub sub)
        {
            return (DateTime.UtcNow - sub.AskedAt).TotalSeconds.ToString("N1");
        }

        private void Log(string message)
        {
            if (_log == null)
                return;
            try { _log("Watchlist fast feed: " + message); }
            catch (Exception ex) { ex.ToString(); }   // the log may be gone
        }

        /// <summary>
        /// Whether a symbol's recent losses say it waits before being asked for again.
        /// </summary>
        private bool Cooling(string symbol)
        {
            if (!_losses.TryGetValue(symbol, out Loss history))
                return false;
            // For example, 3 misses with the last at 10:00:00 cools until 10:00:04. One miss never
            // cools.
            return _now() < history.At + WaitAfterLosses(history.Misses);
        }

        private bool Current(Sub sub)
        {
            // Reference equality, so an old Sub for a symbol that has since been asked for again
            // is stale.
            return _subs.TryGetValue(sub.Symbol, out Sub current) && ReferenceEquals(current, sub);
        }


        // ---- the listener ---------------------------------------------------------

        void TopListRequest.Listener.OnMetaData(TopListRequest.Token token)
        {
        }

        void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end,
            TopListRequest.Token token)
        {
            // Empty replies neither mark the request answered nor clear its losses.
            if (!(token?.GetClientInfo() is Sub sub) || rows == null || rows.Count == 0)
                return;
            // The request is checked against the map rather than the token - there is no token until
            // the request is sent.
            bool stale;
            bool first = false;
            int failures = 0;
            lock (_lock)
            {
                stale = !Current(sub);
                if (!stale)
                {
                    first = !sub.Answered;
                    sub.Answered = true;
                    // Any answer wipes the loss history, so the next loss counts from 1.
                    if (_losses.TryGetValue(sub.Symbol, out Loss missed))
                    {
                        failures = missed.Misses;
                        _losses.Remove(sub.Symbol);
                    }
                }
            }
            if (stale)
                return;   // a reply from a request already cancelled
            if (first)
                Log(sub.Symbol + " answered in " + Seconds(sub) + " s" + (failures >= 2 ? " after " + failures + " lost requests" : ""));
            // One symbol per request, so the first row is the answer.
            SymbolArrived?.Invoke(sub.Symbol, rows[0], sub.Asked);
        }

        void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
        {
            if (!(token?.GetClientInfo() is Sub sub))
                return;
            int failures;
            bool stale;
            lock (_lock)
            {
                stale = !Current(sub);
                if (!stale)
                {
                    _subs.Remove(sub.Symbol);
                    if (!_losses.TryGetValue(sub.Symbol, out Loss history))
                        _losses[sub.Symbol] = history = new Loss();
                    // An answered request starts the count over.
                    history.Misses = sub.Answered ? 1 : history.Misses + 1;
                    history.At = _now();
                    failures = history.Misses;
                }
                else
                {
                    failures = 0;
                }
            }
            if (stale)
                return;
            // The first loss is reported in full; after that only the 2nd, 4th, 8th... in a row.
            if (failures == 1)
            {
                Log("lost the request for " + sub.Symbol + " after " + Seconds(sub) + " s (answered: " + (sub.Answered ? "yes" : "no") + ")");
                return;
            }
            // True for powers of two, so the 2nd, 4th, 8th and 16th loss in a row are logged.
            if ((failures & (failures - 1)) == 0)
                Log("lost the request for " + sub.Symbol + " " + failures + " times in a row; asking again is delayed");
        }
    }
}
