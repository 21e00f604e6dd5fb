using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Live values of one symbol: each subscription is a streaming single-symbol top list on the
    /// server whose extra columns are the asked formulas, and every row it sends goes to the
    /// subscriber. One manager per connection.
    /// </summary>
    public class StockDataManager
    {
        private static readonly Dictionary<ISendManager, StockDataManager> All = new Dictionary<ISendManager, StockDataManager>();

        private readonly ISendManager _sendManager;

        private StockDataManager(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }

        /// <summary>The manager of a connection, made on first use.</summary>
        public static StockDataManager Find(ISendManager sendManager)
        {
            lock (All)
            {
                StockDataManager manager;
                if (!All.TryGetValue(sendManager, out manager))
                    All[sendManager] = manager = new StockDataManager(sendManager);
                return manager;
            }
        }

        /// <summary>One reply: the subscription it belongs to and the symbol's row.</summary>
        public class Response
        {
            public Token Token { get; internal set; }
            public RowData RowData { get; internal set; }
        }

        /// <summary>A subscription; cancel it to stop the values.</summary>
        public class Token : TopListRequest.Listener
        {
            private readonly Action<Response> _callback;
            private readonly ISendManager _sendManager;
            private TopListRequest.Token _request;
            private volatile bool _cancelled;

            internal Token(ISendManager sendManager, Action<Response> callback, object clientInfo, string symbol, string[] formulas)
            {
                _sendManager = sendManager;
                _callback = callback;
                ClientInfo = clientInfo;
                Symbol = symbol;
                Formulas = formulas ?? new string[0];
            }

            public string Symbol { get; private set; }
            public string[] Formulas { get; private set; }
            public object ClientInfo { get; private set; }

            internal void Start()
            {
                TopListRequest request = new TopListRequest
                {
                    SingleSymbol = Symbol,
                    Streaming = true,
                    OutsideMarketHours = true,
                    SaveToMru = false,
                    SkipMetaData = true,
                    ResultCount = 1
                };
                request.AddStandardRowDataColumns();
                // Each formula comes back under a wire name of its own: f0, f1, ...
                for (int i = 0; i < Formulas.Length; i++)
                    request.AddExtraColumn("f" + i, Formulas[i]);
                _request = request.Send(_sendManager, this);
            }

            public void Cancel()
            {
                _cancelled = true;
                if (_request != null)
                    _request.Cancel();
            }

            void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
            {
                if (_cancelled || rows == null)
                    return;
                RowData row = rows.FirstOrDefault();
                if (row != null)
                    _callback(new Response { Token = this, RowData = row });
            }

            void TopListRequest.Listener.OnMetaData(TopListRequest.Token token)
            {
            }

            void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
            {
                // The link broke: ask again, unless the subscriber has gone.
                if (!_cancelled && token != null)
                    _request = token.GetRequest().Send(_sendManager, this);
            }
        }

        /// <summary>Starts the live values of a symbol's formulas; replies come on the connection's thread.</summary>
        public Token Subscribe(Action<Response> callback, object clientInfo, string symbol, params string[] formulas)
        {
            Token token = new Token(_sendManager, callback, clientInfo, symbol, formulas);
            token.Start();
            return token;
        }
    }
}
