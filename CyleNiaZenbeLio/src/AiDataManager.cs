/*
 * Serves the server's AI feed through one shared manager that hands out one AiData object per
 * window id. Each AiData builds a flex-command message ("command", "ai_feed_command", then the
 * subcommand fields) and sends it over the send manager of the first ConnectionMaster. When there
 * is no connection, the request is dropped without a reply. Replies come back as callbacks that
 * parse the body and raise the matching event: the segment list, the raw strategies XML, CSV
 * updates or a refresh. A streaming subscription is tied to a CancelToken held in _updates, and
 * only the stream whose token is still current resubscribes after a dropped link.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// One group of AI strategies the server offers.
    /// </summary>
    public class AiSegment
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public delegate void AiSegmentsReceived(List<AiSegment> segments);
    public delegate void AiStrategiesReceived(IAiData sender, string xml, string segment, string windowId);
    public delegate void AiUpdateReceived(IAiData sender, string csv, int epoch, string segment, string windowId);
    public delegate void AiRefreshReceived();

    /// <summary>
    /// The AI data of one window (or one segment): its segment list, strategies and stream of
    /// trade updates. Got from AiDataManager.GetAiData.
    /// </summary>
    public interface IAiData
    {
        event AiSegmentsReceived AiSegmentsReceived;
        event AiStrategiesReceived AiStrategiesReceived;
        event AiUpdateReceived AiUpdateReceived;
        event AiRefreshReceived AiRefreshReceived;
        void RequestSegments();
        void RequestStrategies(string segment);
        void SubscribeToUpdates(string segment);
        void UnsubscribeToUpdates();
    }

    /// <summary>
    /// Talks to the server's AI service (flex command ai_feed_command) over the first connection:
    /// ai_segments gives SEGMENTS/SEGMENT @CODE @NAME, ai_strategies {segment} gives the
    /// strategies XML, and ai_subscribe {segment} streams replies whose root has @type (update or
    /// refresh) and @epoch, with the CSV of changed trades as text.
    /// </summary>
    public class AiDataManager
    {
        /// <summary>
        /// Static, so it guards both the creation of the shared instance and the per-window
        /// dictionary in GetAiData.
        /// </summary>
        private static readonly object _mutex = new object();
        private static AiDataManager _instance;
        private readonly Dictionary<string, AiData> _data = new Dictionary<string, AiData>();

        public static AiDataManager Instance()
        {
            lock (_mutex)
            {
                if (null == _instance)
                    _instance = new AiDataManager();
                return _instance;
            }
        }

        public static string GetFlexCommand()
        {
            return "ai_feed_command";
        }

        /// <summary>
        /// The same object for the same window id.
        /// </summary>
        public IAiData GetAiData(string windowId)
        {
            lock (_mutex)
            {
                AiData result;
                // A null window id is stored under "", so GetAiData(null) and GetAiData("") return
                // the same object; nothing in this class removes entries.
                if (!_data.TryGetValue(windowId ?? "", out result))
                {
                    result = new AiData(windowId ?? "");
                    _data[windowId ?? ""] = result;
                }
                return result;
            }
        }

        /// <summary>
        /// Read on every send, so messages go to whichever connection is first at that moment.
        /// </summary>
        private static ISendManager SendManager
        {
            get
            {
                ConnectionMaster first = ConnectionMaster.First;
                return null == first ? null : first.SendManager;
            }
        }

        private class AiData : IAiData
        {
            private readonly string _windowId;
            private TalkWithServer.CancelToken _updates;

            public AiData(string windowId)
            {
                _windowId = windowId;
            }

            public event AiSegmentsReceived AiSegmentsReceived;
            public event AiStrategiesReceived AiStrategiesReceived;
            public event AiUpdateReceived AiUpdateReceived;
            public event AiRefreshReceived AiRefreshReceived;

            /// <summary>
            /// The fields are name/value pairs appended after the command pair. For example,
            /// "subcommand", "ai_strategies", "segment", "X" gives command, ai_feed_command,
            /// subcommand, ai_strategies, segment, X.
            /// </summary>
            private static void Send(TalkWithServer.Response response, bool streaming, TalkWithServer.CancelToken token, params object[] fields)
            {
                ISendManager sendManager = SendManager;
                if (null == sendManager)
                    return;
                List<object> message = new List<object> { "command", GetFlexCommand() };
                message.AddRange(fields);
                sendManager.SendMessage(TalkWithServer.CreateMessageFromArray(message.ToArray()), response, streaming, null, token);
            }

            public void RequestSegments()
            {
                Send(SegmentsResponse, false, null, "subcommand", "ai_segments");
            }

            private void SegmentsResponse(byte[] body, object unused)
            {
                XmlDocument doc = XmlHelper.Get(body);
                if (null == doc)
                    return;
                List<AiSegment> segments = new List<AiSegment>();
                // Any root name is accepted. If a level is missing, the list comes out empty
                // rather than throwing, because the XmlHelper getters accept null; a missing CODE
                // or NAME becomes "".
                foreach (XmlNode segment in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(doc, 0), "SEGMENTS")))
                    segments.Add(new AiSegment { Code = XmlHelper.Property(segment, "CODE", ""), Name = XmlHelper.Property(segment, "NAME", "") });
                // The handler is copied to a local so a listener removed on another thread between
                // the check and the call cannot leave a null to invoke.
                AiSegmentsReceived received = AiSegmentsReceived;
                if (null != received)
                    received(segments);
            }

            public void RequestStrategies(string segment)
            {
                Send((body, unused) =>
                {
                    AiStrategiesReceived received = AiStrategiesReceived;
                    // A null body raises nothing. The body is passed on unparsed as UTF-8 text,
                    // together with the requested segment and this window's id.
                    if (null != body && null != received)
                        received(this, Encoding.UTF8.GetString(body), segment, _windowId);
                }, false, null, "subcommand", "ai_strategies", "segment", segment);
            }

            public void SubscribeToUpdates(string segment)
            {
                // Any earlier stream is cancelled first, and the new token is stored before
                // sending, so replies can be matched against it.
                UnsubscribeToUpdates();
                TalkWithServer.CancelToken token = new TalkWithServer.CancelToken();
                lock (this)
                {
                    _updates = token;
                }
                // The lambda captures this token, which lets UpdateResponse tell an old stream's
                // replies from the current one's.
                Send((body, unused) => UpdateResponse(body, segment, token), true, token, "subcommand", "ai_subscribe", "segment", segment);
            }

            private void UpdateResponse(byte[] body, string segment, TalkWithServer.CancelToken token)
            {
                if (null == body)
                {
                    // The link dropped: subscribe again on the next one, and let the listener
                    // start over from a full refresh.
                    bool current;
                    // A stream that was cancelled or replaced no longer owns _updates, so it stops
                    // here instead of opening a second subscription.
                    lock (this)
                        current = _updates == token;
                    if (!current)
                        return;
                    // Resubscribing stores a fresh token, so any later null body for this old
                    // token is ignored.
                    SubscribeToUpdates(segment);
                    AiRefreshReceived refresh = AiRefreshReceived;
                    if (null != refresh)
                        refresh();
                    return;
                }
                // A body that is not XML gives a null root and is dropped.
                XmlNode root = XmlHelper.Node(XmlHelper.Get(body), 0);
                if (null == root)
                    return;
                // Any other type, including a missing one, counts as an update.
                if (XmlHelper.Property(root, "type", "") == "refresh")
                {
                    AiRefreshReceived refresh = AiRefreshReceived;
                    if (null != refresh)
                        refresh();
                    return;
                }
                AiUpdateReceived update = AiUpdateReceived;
                if (null != update)
                    update(this, XmlHelper.Text(root, ""), XmlHelper.Property(root, "epoch", 0), segment, _windowId);
            }

            public void UnsubscribeToUpdates()
            {
                TalkWithServer.CancelToken token;
                // The token is taken and cleared under the lock, so only one caller cancels it. It
                // is cleared even without a connection, so a later null reply for it will not
                // resubscribe.
                lock (this)
                {
                    token = _updates;
                    _updates = null;
                }
                ISendManager sendManager = SendManager;
                if (null != token && null != sendManager)
                    sendManager.CancelMessage(token);
            }
        }
    }
}
