using System;
using System.Collections.Generic;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Raised with the insider trades of the symbol last asked for.
    /// </summary>
    public delegate void InsidersReceived(List<InsiderTrade> trades);

    /// <summary>
    /// Asks the server for a symbol's insider trades (get_insiders {symbol}); the reply's
    /// INSIDERS element holds one child per trade.
    /// </summary>
    public class InsidersManager
    {
        private readonly ISendManager _sendManager;

        internal InsidersManager(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }

        public event InsidersReceived InsidersReceived;

        public void RequestNow(string symbol)
        {
            _sendManager.SendMessage(TalkWithServer.CreateMessage("command", "get_insiders", "symbol", symbol), Response, false, symbol);
        }

        /// <summary>
        /// A failed request raises nothing; a symbol with no trades raises an empty list.
        /// </summary>
        private void Response(byte[] body, object clientId)
        {
            XmlNode insiders = XmlHelper.Node(XmlHelper.Node(XmlHelper.Get(body), 0), "INSIDERS");
            if (null == insiders)
                return;
            List<InsiderTrade> trades = new List<InsiderTrade>();
            foreach (XmlNode trade in XmlHelper.Enum(insiders))
                trades.Add(new InsiderTrade(trade));
            InsidersReceived insidersReceived = InsidersReceived;
            if (null != insidersReceived)
            {
                try
                {
                    insidersReceived(trades);
                }
                catch
                {
                }
            }
        }
    }
}
