using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    /// <summary>
    /// Looks up one symbol the user added to the race: a single-symbol top list request for the
    /// race's columns. When its reply arrives the lookup is Finished, holds the row (none when the
    /// server had no row for the symbol), stops its request and raises its event:
    /// SymbolDataLookupFinished with the batch of rows it was started for (to merge into), or
    /// SingleSymbolDataLookupFinished, with a row only, when it was started without one.
    /// </summary>
    public sealed class RaceSymbolTopList : TopListRequest.Listener
    {
        private TopListRequest.Token _token;
        private List<RowData> _rows;
        private DateTime? _start, _end;

        public delegate void SymbolDataLookupFinishedHandler(RaceSymbolTopList sender, List<RowData> rows, DateTime? start, DateTime? end);
        public delegate void SingleSymbolDataLookupFinishedHandler(RaceSymbolTopList sender, RowData rowData);

        public event SymbolDataLookupFinishedHandler SymbolDataLookupFinished;
        public event SingleSymbolDataLookupFinishedHandler SingleSymbolDataLookupFinished;

        public string Symbol { get; private set; }

        /// <summary>The symbol's row, once it has arrived; null when the reply had none.</summary>
        public RowData RowData { get; private set; }

        public bool Finished { get; private set; }

        /// <summary>
        /// Asks for the symbol's row with the race's measure columns (basedOn and its complement,
        /// either may be empty). rows, start and end are the batch the row is for; null rows make
        /// this a single-symbol lookup.
        /// </summary>
        public void StartTopListDataFeed(string symbol, string basedOn, string basedOnCompliment, List<RowData> rows, DateTime? start, DateTime? end)
        {
            Symbol = symbol;
            _rows = rows;
            _start = start;
            _end = end;
            var request = new TopListRequest
            {
                SingleSymbol = symbol,
                Streaming = false,
                OutsideMarketHours = true,
            };
            request.AddStandardRowDataColumns();
            if (!string.IsNullOrEmpty(basedOn)) request.AddExtraColumn(basedOn);
            if (!string.IsNullOrEmpty(basedOnCompliment) && basedOnCompliment != basedOn) request.AddExtraColumn(basedOnCompliment);
            _token = request.Send(ConnectionMaster.First.SendManager, this, symbol);
        }

        void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
        {
            // A one-shot request gets one reply; the request is stopped once it is in, with or
            // without a row.
            if (Finished || rows == null) return;
            RowData = rows.Count > 0 ? rows[0] : null;
            Finished = true;
            Stop();
            if (_rows != null)
                SymbolDataLookupFinished?.Invoke(this, _rows, _start, _end);
            else if (RowData != null)
                SingleSymbolDataLookupFinished?.Invoke(this, RowData);
        }

        void TopListRequest.Listener.OnMetaData(TopListRequest.Token token)
        {
        }

        void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
        {
        }

        private void Stop()
        {
            TopListRequest.Token token = _token;
            _token = null;
            if (token != null) token.Cancel();
        }
    }
}
