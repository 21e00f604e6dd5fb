/*
 * Keeps one streaming single-symbol top-list subscription per symbol, caches the newest row
 * received for each symbol, and raises QuoteFeedDataReceived on the GUI thread. The static
 * constructor resolves the shared send manager and the column formula map once, and AddQuoteFeed
 * uses both to send a request and record the token it returns. Incoming rows and disconnects are
 * checked against that token, so only the current subscription can update the cache or trigger a
 * resubscription.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using static CyleNia.ZenbeLio.TopListRequest;
using Timer = System.Windows.Forms.Timer;

namespace CyleNia.TIProGUI
{
    public class QuoteFeedManager : CyleNia.ZenbeLio.TopListRequest.Listener
    {
        public delegate void QuoteFeedDataReceivedHandler(string symbol, RowData rowData);
        public event QuoteFeedDataReceivedHandler? QuoteFeedDataReceived;

        /// <summary>
        /// Internal column codes requested with every feed; the static constructor turns them into
        /// the formula map that each request reuses.
        /// </summary>
        private static readonly List<string> ColumnInternalCodes = new List<string>{ "D_Name", "D_Exch", "D_Symbol", "UpJan1P", "R60M", "U20DP", "RD", "MCap", "R5D", "ShortG", "RY", "SFloat", "Cash", "EPS", "Debt", "EarningD", "Revenue", "STH", "QRevG", "STP", "Price", "TV", "FCD", "FCP", "RV", "VWV" };
        /// <summary>
        /// Maps each symbol to the token of its live request; a symbol present here counts as
        /// already subscribed.
        /// </summary>
        private ConcurrentDictionary<string, Token> _listeners = new ConcurrentDictionary<string, Token>();
        /// <summary>
        /// Latest row per symbol, written only from the GUI-thread callback in OnRowData.
        /// </summary>
        private ConcurrentDictionary<string, RowData> _currentValueStore = new ConcurrentDictionary<string, RowData>();
        private static readonly Dictionary<string, string> Columns;
        private static readonly ISendManager _sendManager;

        public QuoteFeedManager ()
        {
        }

        static QuoteFeedManager ()
        {
            _sendManager = GuiEnvironment.FindConnectionMaster("").SendManager;
            var tlr = new TopListRequest();
            foreach (var columnInternalCode in ColumnInternalCodes)
            {
                tlr.AddExtraColumn(columnInternalCode);
            }
            Columns = tlr.ExtraColumnFormulas;
        }

        public void AddQuoteFeed(string symbol)
        {
            if (_listeners.ContainsKey(symbol))
            {
                return;
            }

            var tlr = new TopListRequest();
            tlr.ExtraColumnFormulas = Columns;
            tlr.OutsideMarketHours = true;
            tlr.SingleSymbol = symbol;
            tlr.Streaming = true;
            tlr.UseDatabase = false;
            _listeners.TryAdd(symbol, tlr.Send(_sendManager, this));
        }

        /// <summary>
        /// Returns null until the first row for the symbol has arrived, which includes symbols that
        /// were never added.
        /// </summary>
        public RowData? GetCurrentValues(string symbol)
        {
            if (_currentValueStore.ContainsKey(symbol))
            {
                return _currentValueStore[symbol];
            }
            return null;
        }

        void Listener.OnRowData (List<RowData> rows, DateTime? start, DateTime? end, Token token)
        {
            // Only a batch of exactly one row is used; empty or multi-row batches are dropped.
            if (rows.Count != 1)
            {
                return;
            }

            var row = rows[0];

            var request = token.GetRequest();
            request.LastUpdate = DateTime.Now;

            var symbol = request.SingleSymbol;
            // Drops rows from a token that is no longer the registered one for the symbol, such as
            // a request replaced after a disconnect.
            if (!_listeners.ContainsKey(symbol) || token != _listeners[symbol])
            {
                return;
            }

            // The cache update and the event are marshalled together, so handlers find the row
            // they receive already stored.
            GuiEnvironment.BeginInvokeIfRequired(() =>
            {
                _currentValueStore[symbol] = row;
                QuoteFeedDataReceived?.Invoke(symbol, row);
            });
        }

        void Listener.OnMetaData (Token token)
        {
            
        }

        void Listener.OnDisconnect (Token token)
        {
            GuiEnvironment.BeginInvokeIfRequired(() =>
            {
                var symbol = token.GetRequest().SingleSymbol;
                if (!_listeners.ContainsKey(symbol) || token != _listeners[symbol])
                {
                    return;
                }

                // The entry is removed first because AddQuoteFeed returns early for any symbol
                // still present in _listeners.
                _listeners.TryRemove(symbol, out token);
                AddQuoteFeed(symbol);
            });
        }

    }
}
