/*
 * Requests the list of market explorer windows and subscribes to one window's rows over a send
 * manager, raising events for each outcome. Replies come back through OnWindows and OnDelivery;
 * the window list is resent after a delay when a null reply arrives, and a dropped subscription is
 * renewed through Resubscribe. The live subscription sits in _current under _lock, and every
 * delivery is checked against it by reference, so callbacks for a replaced subscription are
 * ignored. Events are raised on whichever thread runs the callback or delayed retry.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    // The server's answers, turned into events. Nothing here knows what a grid is.
    public sealed class ServerMarketExplorerFeed : IMarketExplorerFeed, IDisposable
    {
        private const string UserCommand = "market_explorer";

        public event Action<MeWindowCatalog> WindowsArrived;
        public event Action<List<RowData>> RowsArrived;
        public event Action<string> Subscribed;
        public event Action<string, string> Unauthorized;
        public event Action Disconnected;
        public event Action<string> Problem;

        /// <summary>
        /// With the counter reset to zero, a ninth null reply in a row raises Problem; the request
        /// goes out nine times in all.
        /// </summary>
        public const int MaxWindowAttempts = 8;

        private readonly ISendManager _send;
        private readonly TimeSpan _retryDelay;
        private readonly object _lock = new object();
        private Subscription _current;
        /// <summary>
        /// Reset by RequestWindows and raised by OnWindows on each null reply.
        /// </summary>
        private int _windowAttempts;
        /// <summary>
        /// Read by callbacks and delayed actions on other threads, so it is volatile.
        /// </summary>
        private volatile bool _disposed;

        public ServerMarketExplorerFeed(ISendManager send, TimeSpan? retryDelay = null)
        {
            _send = send ?? throw new ArgumentNullException(nameof(send));
            _retryDelay = retryDelay ?? TimeSpan.FromSeconds(3);
        }

        public void RequestWindows()
        {
            _windowAttempts = 0;
            SendWindowsRequest();
        }

        // Sent again after a delay while no answer comes, at most
        // MaxWindowAttempts more times.
        private void SendWindowsRequest()
        {
            if (_disposed)
                return;
            _send.SendMessage(
                TalkWithServer.CreateMessage("command", UserCommand, "subcommand", "me_get_windows"),
                OnWindows, false, null, null);
        }

        private void OnWindows(byte[] body, object clientId)
        {
            if (_disposed)
                return;
            if (body == null)
            {
                if (++_windowAttempts > MaxWindowAttempts)
                {
                    Problem?.Invoke("The list of windows could not be fetched. Check the connection, then choose Windows again.");
                    return;
                }
                Later(SendWindowsRequest);
                return;
            }
            WindowsArrived?.Invoke(MeWindowCatalog.Parse(body));
        }

        public void Subscribe(string windowId)
        {
            // Any earlier subscription is dropped first, so at most one is live; a blank id leaves
            // the feed with none.
            Unsubscribe();
            if (_disposed || string.IsNullOrWhiteSpace(windowId))
                return;
            var subscription = new Subscription(windowId);
            lock (_lock)
                _current = subscription;
            SendSubscribe(subscription);
        }

        private void SendSubscribe(Subscription subscription)
        {
            // The subscription travels as clientId so OnDelivery can match the reply to it, and
            // its token lets Unsubscribe and Resubscribe cancel the handler.
            _send.SendMessage(
                TalkWithServer.CreateMessage("command", UserCommand, "subcommand", "me_subscribe_window", "id", subscription.ServerId),
                OnDelivery, true, subscription, subscription.Token);
        }

        public void Unsubscribe()
        {
            Subscription subscription;
            // _current is cleared under the lock, but the messages go out after it is released.
            lock (_lock)
            {
                subscription = _current;
                _current = null;
            }
            if (subscription == null)
                return;

            // Tell the server and cancel this client's handler, or a closed
            // window is still being fed.
            _send.SendMessage(
                TalkWithServer.CreateMessage("command", UserCommand, "subcommand", "unsubscribe_window", "id", subscription.ServerId),
                null, false, null, null);
            _send.CancelMessage(subscription.Token);
        }

        private bool IsCurrent(Subscription subscription) { lock (_lock) return ReferenceEquals(subscription, _current); }

        // A body that opens with `<` is a control document from the server, not a
        // batch - CSV headers are column names, which do not start with a bracket.
        private void OnDelivery(byte[] body, object clientId)
        {
            // A delivery for a subscription that is no longer current, or arriving after Dispose,
            // is discarded.
            if (_disposed || !(clientId is Subscription subscription) || !IsCurrent(subscription))
                return;
            if (body == null)
            {
                // A null body means the link dropped; listeners hear of it now and the
                // subscription is renewed after the retry delay.
                Disconnected?.Invoke();
                Later(() => Resubscribe(subscription));
                return;
            }
            if (body.Length > 0 && body[0] == '<')
            {
                ControlMessage(subscription, body);
                return;
            }
            // An empty body reads as no rows, so listeners receive an empty list.
            List<RowData> rows = MeRows.Read(body, out string problem);
            if (problem != null)
            {
                Problem?.Invoke("The server sent rows that could not be read (" + problem + ").");
                // Rows read before the failure are not passed on; the whole batch is discarded.
                return;
            }
            RowsArrived?.Invoke(rows);
        }

        private void ControlMessage(Subscription subscription, byte[] body)
        {
            var document = XmlHelper.Get(body);
            XmlNode node = document?.Node(0);
            string type = node?.Property("type", "") ?? "";
            // Control documents of any other type are ignored.
            switch (type)
            {
                case "unauthorized":
                    // Cancelling the token stops further deliveries for this subscription, while
                    // _current still points at it.
                    _send.CancelMessage(subscription.Token);
                    Unauthorized?.Invoke(node.Property("error_msg", ""), node.Property("url", ""));
                    break;
                case "window_subscribed":
                    // Later sends use the id the server reported back.
                    string confirmed = node.Property("ID", "");
                    if (!string.IsNullOrEmpty(confirmed))
                        subscription.Confirmed = confirmed;
                    // Raised even when the reply carries no ID, in which case the original id
                    // stays in use.
                    Subscribed?.Invoke(confirmed);
                    break;
            }
        }

        // After the link drops, the subscription is asked for once more under a
        // fresh token, as long as it is still the current one.
        private void Resubscribe(Subscription dropped)
        {
            Subscription subscription;
            lock (_lock)
            {
                // The check and swap happen under the lock so a Subscribe or Unsubscribe cannot
                // slip in between.
                if (_disposed || !ReferenceEquals(dropped, _current))
                    return;
                _send.CancelMessage(dropped.Token);
                // The new subscription takes the confirmed id, if any, as its own id, and gets a
                // new token.
                subscription = _current = new Subscription(dropped.ServerId);
            }
            SendSubscribe(subscription);
        }

        private void Later(Action action)
        {
            // Default, not the captured context.
            Task.Delay(_retryDelay).ContinueWith(_ =>
            {
                if (!_disposed)
                    action();
            }, TaskScheduler.Default);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // Unsubscribe runs before the flag is set; it does not check _disposed, and afterwards
            // every callback and delayed action returns early.
            Unsubscribe();
            _disposed = true;
        }

        private sealed class Subscription
        {
            public Subscription(string id)
            {
                Id = id;
                Token = new TalkWithServer.CancelToken();
            }
            public string Id { get; }

            // What the server reported back. Empty until `window_subscribed` comes.
            public string Confirmed { get; set; }
            /// <summary>
            /// Falls back to the id asked for until the server confirms one.
            /// </summary>
            public string ServerId => string.IsNullOrEmpty(Confirmed) ? Id : Confirmed;
            public TalkWithServer.CancelToken Token { get; }
        }
    }
}
