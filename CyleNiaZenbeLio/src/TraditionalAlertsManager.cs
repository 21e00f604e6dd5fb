using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Web;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Streams of plain-text alert rows by category (for example the End of Candle signals).
    /// One streaming request per category (traditional_alerts_command / subscribe {category});
    /// each reply is one row as URL-encoded key=value pairs. The stream is asked for again when
    /// the link drops, while anyone still listens.
    /// </summary>
    public class TraditionalAlertsManager
    {
        public delegate void OnResponse(string category, string message);

        private class Subscription
        {
            public readonly List<OnResponse> Listeners = new List<OnResponse>();
            public TalkWithServer.CancelToken Token;
        }

        private readonly ISendManager _sendManager;
        private readonly object _mutex = new object();
        private readonly Dictionary<string, Subscription> _subscriptions = new Dictionary<string, Subscription>();

        internal TraditionalAlertsManager(ISendManager sendManager)
        {
            _sendManager = sendManager;
        }

        public void Subscribe(string category, OnResponse callback)
        {
            Subscription subscription;
            lock (_mutex)
            {
                if (_subscriptions.TryGetValue(category, out subscription))
                {
                    subscription.Listeners.Add(callback);
                    return;
                }
                subscription = new Subscription();
                subscription.Listeners.Add(callback);
                _subscriptions[category] = subscription;
            }
            Send(category, subscription);
        }

        /// <summary>
        /// The last listener of a category leaving ends its stream.
        /// </summary>
        public void Unsubscribe(string category, OnResponse callback)
        {
            TalkWithServer.CancelToken token = null;
            lock (_mutex)
            {
                Subscription subscription;
                if (!_subscriptions.TryGetValue(category, out subscription))
                    return;
                subscription.Listeners.Remove(callback);
                if (subscription.Listeners.Count > 0)
                    return;
                _subscriptions.Remove(category);
                token = subscription.Token;
            }
            _sendManager.CancelMessage(token);
        }

        /// <summary>
        /// One row from its URL-encoded key=value pairs; every value is kept as text.
        /// </summary>
        public static RowData ParseOneRow(string message)
        {
            RowData row = new RowData();
            NameValueCollection fields = HttpUtility.ParseQueryString(message ?? "");
            foreach (string key in fields.AllKeys)
            {
                if (null != key)
                    row.Data[key] = fields[key];
            }
            return row;
        }

        private void Send(string category, Subscription subscription)
        {
            TalkWithServer.CancelToken token = new TalkWithServer.CancelToken();
            lock (_mutex)
            {
                subscription.Token = token;
            }
            _sendManager.SendMessage(TalkWithServer.CreateMessage(
                "command", "traditional_alerts_command",
                "subcommand", "subscribe",
                "category", category), Response, true, category, token);
        }

        private void Response(byte[] body, object clientId)
        {
            string category = (string)clientId;
            Subscription subscription;
            OnResponse[] listeners;
            lock (_mutex)
            {
                if (!_subscriptions.TryGetValue(category, out subscription))
                    return;
                listeners = subscription.Listeners.ToArray();
            }
            if (null == body)
            {
                // The link dropped: the stream is asked for again and waits in the send queue.
                Send(category, subscription);
                return;
            }
            string message = Encoding.UTF8.GetString(body);
            foreach (OnResponse listener in listeners)
            {
                try
                {
                    listener(category, message);
                }
                catch
                {
                }
            }
        }
    }
}
