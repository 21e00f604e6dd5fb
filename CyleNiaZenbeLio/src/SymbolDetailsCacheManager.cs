using System;
using System.Collections.Generic;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Company name and exchange of each symbol, asked of the server once (symbol_details) and
    /// kept for the life of the connection master. Reply: SYMBOL @SYMBOL @EXCHANGE @COMPANY_NAME.
    /// </summary>
    public class SymbolDetailsCacheManager : ISymbolDetailsCacheManager
    {
        public class Info
        {
            public string Symbol { get; set; }
            public string Exchange { get; set; }
            public string CompanyName { get; set; }
        }

        private readonly ISendManager _sendManager;
        private readonly object _mutex = new object();
        private readonly Dictionary<string, Info> _cache = new Dictionary<string, Info>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Symbols asked for and not yet answered, with the callbacks waiting on them.
        /// </summary>
        private readonly Dictionary<string, List<Action<Info>>> _waiting = new Dictionary<string, List<Action<Info>>>(StringComparer.OrdinalIgnoreCase);

        internal SymbolDetailsCacheManager(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }

        /// <summary>
        /// The details if known, otherwise null; the first call for a symbol asks the server, so
        /// a later call has them.
        /// </summary>
        public Info Request(string symbol)
        {
            Info result = null;
            Request(symbol, info => result = info, false);
            return result;
        }

        /// <summary>
        /// callback gets the details at once when known, otherwise when the server answers
        /// (null when it does not know the symbol or the request failed), on the connection's
        /// thread.
        /// </summary>
        public void Request(string symbol, Action<Info> callback)
        {
            Request(symbol, callback, true);
        }

        private void Request(string symbol, Action<Info> callback, bool wait)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                callback(null);
                return;
            }
            Info known;
            bool send = false;
            lock (_mutex)
            {
                if (!_cache.TryGetValue(symbol, out known))
                {
                    List<Action<Info>> waiting;
                    if (!_waiting.TryGetValue(symbol, out waiting))
                    {
                        waiting = new List<Action<Info>>();
                        _waiting[symbol] = waiting;
                        send = true;
                    }
                    if (wait)
                        waiting.Add(callback);
                }
            }
            if (null != known || !wait)
                callback(known);
            if (send)
                _sendManager.SendMessage(TalkWithServer.CreateMessage("command", "symbol_details", "symbol", symbol), Response, false, symbol);
        }

        private void Response(byte[] body, object clientId)
        {
            string symbol = (string)clientId;
            Info info = null;
            XmlNode details = XmlHelper.Node(XmlHelper.Node(XmlHelper.Get(body), 0), "SYMBOL");
            if (null != details && "" != XmlHelper.Property(details, "EXCHANGE", ""))
            {
                info = new Info
                {
                    Symbol = XmlHelper.Property(details, "SYMBOL", symbol),
                    Exchange = XmlHelper.Property(details, "EXCHANGE", ""),
                    CompanyName = XmlHelper.Property(details, "COMPANY_NAME", "")
                };
            }
            List<Action<Info>> waiting;
            lock (_mutex)
            {
                // An unknown symbol or a failed request is not kept, so a later request asks again.
                if (null != info)
                    _cache[symbol] = info;
                _waiting.TryGetValue(symbol, out waiting);
                _waiting.Remove(symbol);
            }
            if (null == waiting)
                return;
            foreach (Action<Info> callback in waiting)
            {
                try
                {
                    callback(info);
                }
                catch
                {
                }
            }
        }
    }
}
