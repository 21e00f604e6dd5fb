/*
 * Stands in for the server in the data model tests. Each request is recorded and answered
 * synchronously with whatever the test's function returns. It serves both as the send manager and
 * as a connection master whose only non-null manager is itself.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.Tests.DataModel
{
    /// <summary>
    /// A send manager that answers each request at once with the reply the test gives, and a
    /// connection master that holds only it.
    /// </summary>
    internal class FakeServer : ISendManager, IConnectionMaster
    {
        /// <summary>
        /// Every message passed to SendMessage lands here in order, answered or not. Tests read its
        /// fields back through Field.
        /// </summary>
        public readonly List<Dictionary<string, byte[]>> Sent = new List<Dictionary<string, byte[]>>();
        public readonly List<TalkWithServer.CancelToken> Cancelled = new List<TalkWithServer.CancelToken>();
        private readonly Func<Dictionary<string, byte[]>, string> _reply;

        public FakeServer(Func<Dictionary<string, byte[]>, string> reply)
        {
            _reply = reply;
        }

        /// <summary>
        /// Decodes a field as UTF-8 and gives null when the key is absent.
        /// </summary>
        public static string Field(Dictionary<string, byte[]> message, string key)
        {
            byte[] value;
            return message.TryGetValue(key, out value) ? Encoding.UTF8.GetString(value) : null;
        }

        /// <summary>
        /// The message is recorded before the reply function runs, so the function can count calls.
        /// The callback fires only when both a response and a reply exist. The streaming flag and
        /// the token are not used.
        /// </summary>
        public void SendMessage(Dictionary<string, byte[]> message, TalkWithServer.Response response = null, bool streaming = false, object clientId = null, TalkWithServer.CancelToken token = null)
        {
            Sent.Add(message);
            string reply = _reply(message);
            if ((null != response) && (null != reply))
                response(Encoding.UTF8.GetBytes(reply), clientId);
        }

        /// <summary>
        /// Cancelling only records the token. Replies are never delayed, so there is nothing left
        /// to stop.
        /// </summary>
        public void CancelMessage(TalkWithServer.CancelToken token) { Cancelled.Add(token); }
        public bool isDemo() { return false; }
        public Action<string> IsTheGuiAliveAction { get; set; }

        /// <summary>
        /// Code that asks for any other manager gets null.
        /// </summary>
        public ISendManager SendManager { get { return this; } }
        public ILoginManager LoginManager { get { return null; } }
        public PingManager PingManager { get { return null; } }
        public ListManager ListManager { get { return null; } }
        public StreamingAlertsManager StreamingAlertsManager { get { return null; } }
        public HistoryManager HistoryManager { get { return null; } }
        public TopListManager TopListManager { get { return null; } }
        public OddsMakerManager OddsMakerManager { get { return null; } }
        public ImageCacheManager ImageCacheManager { get { return null; } }
        public CompanyProfileManager CompanyProfileManager { get { return null; } }
        public SymbolDetailsCacheManager SymbolDetailsCacheManager { get { return null; } }
        public InsidersManager InsidersManager { get { return null; } }
        public TraditionalAlertsManager TraditionalAlertsManager { get { return null; } }
        public ConnectionBase ConnectionBase { get { return null; } }
    }
}
