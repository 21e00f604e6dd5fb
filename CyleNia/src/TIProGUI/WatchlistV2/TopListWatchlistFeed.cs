using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// The grid's rows: one streaming top list request, with the symbol-plus columns added.
    /// </summary>
    public sealed class TopListWatchlistFeed : IWatchlistFeed, IDisposable,
        TopListRequest.Listener
    {
        private readonly IConnectionMaster _connection;
        private TopListRequest _request;
        private TopListRequest.Token _token;
        private IList<ColumnInfo> _columns;
        private string _strategy;

        public TopListWatchlistFeed(IConnectionMaster connection)
        {
            _connection = connection ?? throw new ArgumentNullException("connection");
        }

        public event Action<IList<ColumnInfo>> ColumnsKnown;
        public event Action<List<RowData>> RowsArrived;
        public event Action Disconnected;

        // ---- start ---------------------------------------------------------

        /// <summary>
        /// Open a streaming request for the top list and have its rows arrive through <see cref="RowsArrived"/>.
        /// Stops whatever was running first.
        /// </summary>
        public void Start(string config, int count)
        {
            // Stop clears _token first, so callbacks from the previous request fail the token
            // check below.
            Stop();
            // Cleared so the first metadata of the new request always raises ColumnsKnown.
            _columns = null;
            _strategy = TopListTimeFrame.Strip(config);

            _request = new TopListRequest
            {
                Collaborate = _strategy,
                SaveToMru = false,
                Streaming = true,
                SkipMetaData = false,
                ResultCount = count,
                OutsideMarketHours = true,   // results outside market hours too
            };
            _request.AddStandardRowDataColumns();

            // The symbol-plus columns, asked for with the rows rather than in a request of their own.
            foreach (string code in AlertConfigColumns.SymbolPlusCodes)
                _request.AddExtraColumn(code);

            // Listener callbacks are accepted only for the token stored here.
            _token = _request.Send(_connection.SendManager, this, null);
            // OnMetaData / OnRowData / OnDisconnect arrive after `send` and are relayed from there.
        }

        /// <summary>
        /// Send the same request again, cancelling the one before. Does nothing before Start.
        /// </summary>
        public void Reconnect()
        {
            if (_request == null)
                return;
            _token?.Cancel();
            // Cleared so the reconnected request's metadata is reported again even if its columns
            // are unchanged.
            _columns = null;
            _token = _request.Send(_connection.SendManager, this, null);
        }

        // ---- stop ----------------------------------------------------------

        /// <summary>
        /// Stop. Safe to call when nothing is running.
        /// </summary>
        public void Stop()
        {
            TopListRequest.Token token = _token;
            // Cleared before Cancel, so any callback raised during the cancel is ignored by the
            // token check.
            _token = null;
            // Forgotten too, so Reconnect does nothing until the next Start.
            _request = null;
            if (token == null)
                return;
            token.Cancel();
        }

        public void WhenServerHasList(int listId, Action done)
        {
            if (done == null)
                return;
            // The list and symbols passed back are ignored; done only says the server has
            // answered.
            _connection.ListManager.Find(listId).RequestFromServer((list, symbols) => { done(); });
        }

        public void Dispose()
        {
            Stop();
        }

        // ---- the listener ---------------------------------------------------------

        void TopListRequest.Listener.OnMetaData(TopListRequest.Token token)
        {
            if (token != _token)
                return;
            var info = token.GetMetaData();
            // Collaborate is set back to the stripped strategy on every metadata reply, before the
            // null check.
            token.GetRequest().Collaborate = _strategy;
            if (info == null)
                return;

            // The server may send more than once; only a different set of columns is news.
            if (_columns != null && info.SameColumns(_columns))
                return;
            _columns = info.Columns;
            ColumnsKnown?.Invoke(info.Columns);
        }

        void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end,
            TopListRequest.Token token)
        {
            if (token != _token)
                return;
            RowsArrived?.Invoke(rows);
            // LastUpdate is stamped after the rows have been relayed.
            token.GetRequest().LastUpdate = DateTime.Now;
        }

        void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
        {
            if (token != _token)
                return;
            Disconnected?.Invoke();
        }
    }
}
