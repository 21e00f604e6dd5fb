/*
 * Connects an alerts manager to the End of Candle window. Start registers one callback for a
 * single category. OnResponse filters and parses what arrives, and SignalArrived hands each row
 * on. The stored category is the only state: it decides what Stop unsubscribes and which responses
 * are accepted.
 */
using System;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>Subscribes to one End of Candle category through the connection's alerts manager.  Each signal is parsed
    /// into a row and raised on the connection's own thread; stopping removes the subscription.</summary>
    public sealed class ConnectionEocFeed : IEocFeed
    {
        private readonly TraditionalAlertsManager _manager;
        private readonly TraditionalAlertsManager.OnResponse _callback;
        private string _category;

        public ConnectionEocFeed(IConnectionMaster connectionMaster) : this(connectionMaster.TraditionalAlertsManager)
        {
        }

        public ConnectionEocFeed(TraditionalAlertsManager manager)
        {
            _manager = manager ?? throw new ArgumentNullException(nameof(manager));
            // The delegate is created once so Unsubscribe receives the same instance that
            // Subscribe was given.
            _callback = OnResponse;
        }

        public event Action<RowData> SignalArrived;

        public void Start(string category)
        {
            // Stopping first means at most one subscription is held; a null or empty category
            // leaves the feed stopped.
            Stop();
            if (string.IsNullOrEmpty(category))
                return;
            _category = category;
            _manager.Subscribe(category, _callback);
        }

        public void Stop()
        {
            string category = _category;
            if (category == null)
                return;
            _category = null;
            _manager.Unsubscribe(category, _callback);
        }

        private void OnResponse(string category, string message)
        {
            // Responses for another category, or arriving after Stop cleared it, are dropped.
            if (category != _category)
                return;
            RowData row;
            try
            {
                // A message that fails to parse is dropped, not raised.
                row = TraditionalAlertsManager.ParseOneRow(message ?? "");
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                // Subscriber exceptions are swallowed so they never propagate out of the manager's
                // callback.
                SignalArrived?.Invoke(row);
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
