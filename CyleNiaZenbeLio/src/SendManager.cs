using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Sends messages at once when the connection is up, otherwise queues them and flushes the
    /// queue on the connection timer.
    /// </summary>
    public class SendManager : ISendManager
    {
        /// <summary>
        /// This is used to keep track of requests that we wanted to send, but have to wait on the connection
        /// to come fully online first.
        /// Designed to be immutable.  That means _mutex is not required to read from this class.
        /// There is no locking required to create it.  Being immutable, you can freely pass it around without locking.
        /// </summary>
        private class Request
        {
            public readonly Dictionary<String, byte[]> Message;
            public readonly TalkWithServer.Response Response;
            public readonly bool Streaming;
            public readonly Object ClientId;
            public readonly TalkWithServer.CancelToken Token;

            public Request(Dictionary<String, byte[]> message, TalkWithServer.Response response, bool streaming, Object clientId, TalkWithServer.CancelToken token)
            {
                Message = message;
                Response = response;
                Streaming = streaming;
                ClientId = clientId;
                Token = token;
            }
        }

        /// <summary>
        /// Set on each new connection and cleared on each timer tick, so that SendMessage does not
        /// ask for yet another connection while a new one is still coming up.
        /// </summary>
        bool _recentlyCreated;
        private ConnectionLifeCycle _connectionLifeCycle;

        internal SendManager(ConnectionLifeCycle connectionLifeCycle)
        {
            _connectionLifeCycle = connectionLifeCycle;
            _connectionLifeCycle.OnConnection += new ConnectionLifeCycle.ConnectionCallback(_connectionLifeCycle_OnConnection);
            _connectionLifeCycle.OnTimer += new ConnectionLifeCycle.Callback(_connectionLifeCycle_OnTimer);
        }
        /// <summary>
        /// Call this every so often to see if we can clear out the pending tasks.
        /// </summary>
        void _connectionLifeCycle_OnTimer(ConnectionLifeCycle sender)
        {
            // Clearing this first lets the next SendMessage request a connection again if this
            // flush finds none usable.
            _recentlyCreated = false;
            Action<string> isTheGuiAliveAction = IsTheGuiAliveAction;
            if (null != isTheGuiAliveAction)
            {
                try
                {
                    isTheGuiAliveAction("SendManager");
                }
                catch
                {
                }
            }
            List<Request> pendingRequestsCopy = null;
            lock (_mutex)
            {
                if (_pendingRequests.Count > 0)
                {
                    // Swap in a new list under the lock and send outside it, so slow sends never
                    // hold _mutex and new requests queue into the fresh list.
                    pendingRequestsCopy = _pendingRequests;
                    _pendingRequests = new List<Request>();
                }
            }
            if (null != pendingRequestsCopy)
            {
                // Passing true lets the flush create a connection if none exists.
                TalkWithServer serverConnectionNow = _connectionLifeCycle.GetServerConnection(true);
                foreach (Request request in pendingRequestsCopy)
                {
                    serverConnectionNow.SendMessage(request.Message, request.Response, request.Streaming, request.ClientId, request.Token);
                }
            }
        }

        void _connectionLifeCycle_OnConnection(ConnectionLifeCycle sender, TalkWithServer serverConnection)
        {
            _recentlyCreated = true;
        }

        public void SendMessage(Dictionary<String, byte[]> message, TalkWithServer.Response response = null, bool streaming = false, Object clientId = null, TalkWithServer.CancelToken token = null)
        {
            lock (_mutex)
            {
                // Once anything is queued, every later message is queued behind it, so messages
                // reach the server in the order they were sent here.
                if (_pendingRequests.Count > 0)
                {
                    _pendingRequests.Add(new Request(message, response, streaming, clientId, token));
                    return;
                }
                bool okToCreate = !_recentlyCreated;
                TalkWithServer serverConnectionNow = _connectionLifeCycle.GetServerConnection(okToCreate);
                // NEITHER status is treated like no connection at all, and the message waits for
                // the next timer flush.
                if ((null == serverConnectionNow) || (serverConnectionNow.GetStatus() == TalkWithServer.Status.NEITHER))
                {
                    _pendingRequests.Add(new Request(message, response, streaming, clientId, token));
                    return;
                }
                // This send stays inside the lock so a concurrent flush cannot slip a later
                // message ahead of this one.
                serverConnectionNow.SendMessage(message, response, streaming, clientId, token);
            }
        }

        /// <summary>
        /// A request still queued here is dropped from the queue; one already sent is cancelled
        /// on its link. Either way its response is not called again.
        /// </summary>
        public void CancelMessage(TalkWithServer.CancelToken token)
        {
            if (null == token)
                return;
            lock (_mutex)
            {
                _pendingRequests.RemoveAll(request => request.Token == token);
            }
            TalkWithServer serverConnection = _connectionLifeCycle.GetServerConnection(false);
            if (null != serverConnection)
                serverConnection.CancelMessage(token);
        }

        /// <summary>
        /// Set by ConnectionMaster; isDemo asks it about the current user.
        /// </summary>
        internal LoginManager LoginManager;

        public bool isDemo()
        {
            LoginManager loginManager = LoginManager;
            return null != loginManager && loginManager.IsDemo;
        }

        public Action<string> IsTheGuiAliveAction { get; set; }

        private object _mutex = new object();
        /// <summary>
        /// These are requests that we wanted to
        /// send, but could not because the connection is not fully online.
        /// To make life simpler clients should NOT modify this list, or the objects in it.  client code can safely call
        /// SendManager.SendMessage() and ignore _pendingRequests, making full use of the immutable aspect of this.
        /// </summary>
        private List<Request> _pendingRequests = new List<Request>();
    }
}
