using System;
using System.Collections.Generic;
using System.ComponentModel;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Live values of one symbol: each subscription is a streaming single-symbol top list whose
    /// extra columns are the formulas asked for, so every update of the symbol comes back as one
    /// row holding those values. One manager per connection.
    /// </summary>
    public class StockDataManager
    {
        private static readonly Dictionary<ISendManager, StockDataManager> _managers = new Dictionary<ISendManager, StockDataManager>();

        private readonly ISendManager _sendManager;

        private StockDataManager(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }

        /// <summary>The manager of a connection, made on first use.</summary>
        public static StockDataManager Find(ISendManager sendManager)
        {
            lock (_managers)
            {
                StockDataManager manager;
                if (!_managers.TryGetValue(sendManager, out manager))
                {
                    manager = new StockDataManager(sendManager);
                    _managers[sendManager] = manager;
                }
                return manager;
            }
        }

        /// <summary>One update: the subscription it answers and the symbol's row.</summary>
        public class Response
        {
            public Token Token { get; internal set; }
            public RowData RowData { get; internal set; }
        }

        /// <summary>One subscription. Nothing reaches its callback after Cancel.</summary>
        public class Token : TopListRequest.Listener
        {
            private readonly Action<Response> _callback;
            private readonly ISynchronizeInvoke _invokeOn;
            private TopListRequest.Token _request;
            private volatile bool _cancelled;

            internal Token(Action<Response> callback, ISynchronizeInvoke invokeOn, string symbol, string[] formulas)
            {
                _callback = callback;
                _invokeOn = invokeOn;
                Symbol = symbol;
                Formulas = formulas ?? new string[0];
            }

            public string Symbol { get; private set; }

            public string[] Formulas { get; private set; }

            internal void Start()
            {
                TopListRequest request = new TopListRequest
                {
                    SingleSymbol = Symbol,
                    Streaming = true,
                    OutsideMarketHours = true,
                    SaveToMru = false,
                    SkipMetaData = true,
                    ResultCount = 1,
                };
                request.AddStandardRowDataColumns();
                // Each formula comes back under its own wire name, the formula's index.
                for (int i = 0; i < Formulas.Length; i++)
                    request.AddExtraColumn("SDM" + i, Formulas[i]);
                _request = request.Send(SendManager, this);
            }

            public void Cancel()
            {
                _cancelled = true;
                if (null != _request)
                    _request.Cancel();
            }

            void TopListRequest.Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
            {
                if (_cancelled || null == rows || rows.Count == 0)
                    return;
                Response response = new Response { Token = this, RowData = rows[0] };
                if (null != _invokeOn && _invokeOn.InvokeRequired)
                    _invokeOn.BeginInvoke(_callback, new object[] { response });
                else
                    _callback(response);
            }

            void TopListRequest.Listener.OnMetaData(TopListRequest.Token token)
            {
            }

            void TopListRequest.Listener.OnDisconnect(TopListRequest.Token token)
            {
                // The link broke: ask again, unless the subscription was given up meanwhile.
                if (!_cancelled)
                    _request = token.GetRequest().Send(SendManager, this);
            }

            internal ISendManager SendManager { get; set; }
        }

        /// <summary>
        /// Starts receiving the symbol's formulas. invokeOn, when given, is the thread the
        /// callback runs on; otherwise it runs on the connection's thread.
        /// </summary>
        public Token Subscribe(Action<Response> callback, ISynchronizeInvoke invokeOn, string symbol, params string[] formulas)
        {
            Token token = new Token(callback, invokeOn, symbol, formulas) { SendManager = _sendManager };
            token.Start();
            return token;
        }
    }
}
