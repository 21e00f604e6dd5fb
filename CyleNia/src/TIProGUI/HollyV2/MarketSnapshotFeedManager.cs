using System;
using System.Text;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// The server's stream of market snapshots (breadth of the session and of the last 15 and 5
    /// minutes). Subscribe asks for the stream; each reply raises SnapshotReceived on the
    /// connection's thread. Dispose ends the stream.
    /// </summary>
    public sealed class MarketSnapshotFeedManager : IDisposable
    {
        private readonly IConnectionMaster _connection;
        private TalkWithServer.CancelToken _token;

        public event Action<MarketSnapshotPayload> SnapshotReceived;

        public MarketSnapshotFeedManager(IConnectionMaster connection)
        {
            _connection = connection;
        }

        public void Subscribe()
        {
            if (_connection == null || _connection.SendManager == null || _token != null) return;
            _token = new TalkWithServer.CancelToken();
            _connection.SendManager.SendMessage(
                TalkWithServer.CreateMessage("command", "market_snapshot", "subcommand", "subscribe"),
                OnReply, true, null, _token);
        }

        private void OnReply(byte[] body, object clientId)
        {
            if (body == null) return;
            MarketSnapshotPayload payload = Parse(Encoding.UTF8.GetString(body));
            Action<MarketSnapshotPayload> received = SnapshotReceived;
            if (received != null) received(payload);
        }

        /// <summary>
        /// A reply's JSON: { "session": {...}, "last15m": {...}, "last5m": {...} } with each
        /// window's bullishPercent, bearishPercent, newHighs and newLows. Anything unreadable gives
        /// a payload without data.
        /// </summary>
        public static MarketSnapshotPayload Parse(string json)
        {
            var payload = new MarketSnapshotPayload();
            JObject body;
            try { body = JObject.Parse(json ?? ""); }
            catch (Exception) { return payload; }
            var data = new MarketSnapshotData
            {
                Session = Window(body["session"] as JObject),
                Last15m = Window(body["last15m"] as JObject),
                Last5m = Window(body["last5m"] as JObject),
            };
            if (data.Session != null || data.Last15m != null || data.Last5m != null) payload.Data = data;
            return payload;
        }

        private static MarketSnapshotWindow Window(JObject o)
        {
            if (o == null) return null;
            return new MarketSnapshotWindow
            {
                BullishPercent = (double?)o["bullishPercent"],
                BearishPercent = (double?)o["bearishPercent"],
                NewHighs = (int?)o["newHighs"],
                NewLows = (int?)o["newLows"],
            };
        }

        public void Dispose()
        {
            TalkWithServer.CancelToken token = _token;
            _token = null;
            if (token != null && _connection != null && _connection.SendManager != null)
                _connection.SendManager.CancelMessage(token);
        }
    }
}
