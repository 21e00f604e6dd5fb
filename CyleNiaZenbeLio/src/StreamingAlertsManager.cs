/*
 * Feeds every started alert window from one long-poll loop on the server connection. Started
 * windows are kept in a shared dictionary keyed by a generated id. On each full connection the
 * manager resends every window's config and sends get_alerts. Each reply is split by window id,
 * each block goes to its window, and the next get_alerts is sent. A watchdog on the connection
 * timer calls SoftReset when 12 seconds pass with no connect and no parsed reply. The mutex guards
 * the dictionary and the current connection, which both connection callbacks and Start/Stop
 * callers touch.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.MiscSupport;

namespace CyleNia.ZenbeLio
{
    public class StreamingAlertsManager
    {
        private readonly ConnectionLifeCycle _connectionLifeCycle;
        private readonly LoginManager _loginManager;

        /// <summary>
        /// The cut-off is set before subscribing so the first tick never compares against
        /// DateTime.MinValue, which would trigger a reset at once.
        /// </summary>
        internal StreamingAlertsManager(ConnectionLifeCycle connectionLifeCycle, LoginManager loginManager)
        {
            ResetCutOffTime();
            _loginManager = loginManager;
            _connectionLifeCycle = connectionLifeCycle;
            _connectionLifeCycle.OnConnection += OnConnect;
            _connectionLifeCycle.OnTimer += OnTimer;
        }

        private readonly object _mutex = new object();
        /// <summary>
        /// Null while there is no full connection; Start uses it to decide whether to send its
        /// config now or leave it to OnConnect.
        /// </summary>
        private TalkWithServer _serverConnection;
        /// <summary>
        /// Started windows keyed by their generated id, such as "SA3". The server tags each block
        /// of alerts with that same ID.
        /// </summary>
        private readonly Dictionary<string, StreamingAlertsImpl> _windows = new Dictionary<string, StreamingAlertsImpl>();
        /// <summary>
        /// Counts alert blocks whose ID matched no started window, such as data still in flight
        /// after Stop.
        /// </summary>
        private int _deletedWindowDataCount;
        /// <summary>
        /// Deadline after which OnTimer treats the get_alerts loop as stalled. Each full connect
        /// and each parsed reply moves it 12 seconds ahead.
        /// </summary>
        private DateTime _cutOffTime;

        /// <summary>
        /// Called on each connection timer tick; a reset is only triggered while the status is Full.
        /// </summary>
        private void OnTimer(ConnectionLifeCycle sender)
        {
            // Only a full connection runs the poll loop, so only a full connection is watched.
            if (sender.Status != ConnectionLifeCycle.ConnectionStatus.Full) return;
            var now = DateTime.Now;
            // Example: a reply at 10:00:00 sets the cut-off to 10:00:12. A tick at 10:00:11
            // returns here, and a tick at 10:00:13 resets.
            if (now < _cutOffTime) return;
            _connectionLifeCycle.SoftReset();
            // Restarting the deadline keeps the following ticks from resetting again before 12
            // more seconds pass.
            ResetCutOffTime();
        }

        private void OnConnect(ConnectionLifeCycle sender, TalkWithServer serverConnection)
        {
            // Any status short of full drops the stored connection so nothing more is sent on it.
            // Windows stay registered and are resent on the next full connect.
            if (sender.Status != ConnectionLifeCycle.ConnectionStatus.Full)
            {
                lock (_mutex)
                {
                    _serverConnection = null;
                }
                return;
            }
            ResetCutOffTime();
            lock (_mutex)
            {
                _serverConnection = serverConnection;
                // Resending under the lock means a window started at the same moment is either in
                // this loop or finds the new connection in Start.
                foreach (var window in _windows)
                {
                    window.Value.SendConfig(serverConnection);
                }
            }
            // Starts this connection's poll loop outside the lock; each reply sends the next
            // request.
            SendGetA(serverConnection);
        }

        private void SendGetA(TalkWithServer serverConnection)
        {
            // The connection is passed as the callback state, so GetAResponse keeps polling the
            // connection that answered, even after _serverConnection changes.
            serverConnection.SendMessage(TalkWithServer.CreateMessage("command", "get_alerts"), GetAResponse, false, serverConnection);
        }

        private void GetAResponse(byte[] body, object serverConnection)
        {
            var response = XmlHelper.Get(body);
            // An unparsable body ends this loop without moving the cut-off, so OnTimer resets once
            // 12 seconds pass.
            if (response == null) return;
            ResetCutOffTime();
            // The first child of the reply holds DATA. Each child of DATA carries one window's
            // alerts, tagged with that window's ID.
            foreach (var alerts in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(response, 0), "DATA")))
            {
                StreamingAlertsImpl config = null;
                lock (_mutex)
                {
                    // A missing ID reads as an empty string, which matches no generated id.
                    var id = XmlHelper.Property(alerts, "ID", "");
                    if (_windows.ContainsKey(id))
                    {
                        config = _windows[id];
                    }
                }
                // The window is found under the lock but fed outside it, so its handlers run
                // without holding the mutex.
                if (config == null)
                {
                    _deletedWindowDataCount++;
                }
                else
                {
                    config.SendAlerts(alerts);
                }
            }
        
            // When RESTART/LAST_ID is present, it is handed to the login manager as the last alert
            // id.
            var mostRecentDecrement = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(response, 0), "RESTART"), "LAST_ID", null);
            if (mostRecentDecrement != null)
            {
                _loginManager.SetLastAlertId(mostRecentDecrement);
            }
            // Re-arms the long poll. Without this, no further alerts arrive on this connection.
            SendGetA((TalkWithServer)serverConnection);
        }

        /// <summary>
        /// Removing the id first sends any reply already in flight for it to the deleted count.
        /// remove_config_info goes out only while connected; otherwise the window is just not
        /// resent on the next connect.
        /// </summary>
        private void CancelById(string id)
        {
            lock (_mutex)
            {
                _windows.Remove(id);
                if (_serverConnection != null)
                { // Try to tell the server not to send the inactive data.
                    _serverConnection.SendMessage(TalkWithServer.CreateMessage(
                        "command", "remove_config_info",
                        "window_id", id
                        ), null, false, null);
                }
            }
        }

        /// <summary>
        /// The returned window receives nothing until Start is called. saveToMru asks the server
        /// to keep the config in the user's recently used list (the user's own alert windows do).
        /// </summary>
        public StreamingAlerts GetAlerts(string config, bool saveToMru = false)
        {
            // Each call makes a new window with its own id, even for an identical config string.
            return new StreamingAlertsImpl(config, this, saveToMru);
        }

        private void ResetCutOffTime()
        {
            // Called at construction, on each full connect, after each parsed get_alerts reply and
            // after each reset.
            _cutOffTime = DateTime.Now.AddSeconds(12);
        }

        /// <summary>
        /// One alert window. It registers on Start, sends its config on each full connection,
        /// adopts the name, form and columns the server reports, and turns its alert blocks into
        /// rows.
        /// </summary>
        private class StreamingAlertsImpl : StreamingAlerts
        {
            /// <summary>
            /// Shared by all instances and incremented under a type lock, so two windows created at
            /// once never get the same id.
            /// </summary>
            private static long _lastId;
            public string Config { get; private set; }
            public string WindowName { get; private set; }
            public IList<ColumnInfo> Columns { get; private set; }

            private readonly string _id;
            private readonly StreamingAlertsManager _manager;
            private bool _dataPresent;

            private readonly bool _saveToMru;

            public StreamingAlertsImpl(string config, StreamingAlertsManager manager, bool saveToMru)
            {
                _saveToMru = saveToMru;
                lock (typeof(StreamingAlerts))
                {
                    // Example: the third window created in the process gets the id SA3.
                    _lastId++;
                    _id = "SA" + _lastId;
                }
                Config = config;
                _manager = manager;
            }

            public void SendConfig(TalkWithServer serverConnection)
            {
                // skip_history is 1 once any rows have been delivered, so a reconnect does not ask
                // for history again. The reply goes to Response.
                serverConnection.SendMessage(TalkWithServer.CreateMessage(
                    "command", "set_config_info",
                    "window_id", _id,
                    "long_form", Config,
                    "custom_columns", 1,
                    "non_filter_columns", 1,
                    "skip_history", _dataPresent?"1":"0",
                    "save_to_mru", _saveToMru?"1":null
                    ), Response, false, null);
            }

            /// <summary>
            /// Config starts as the string given to GetAlerts. After a reply it holds the server's
            /// SHORT_FORM.
            /// </summary>
            private void Response(byte[] body, object unused)
            {
                var response = XmlHelper.Get(body);
                if (response == null) return;
                var status = XmlHelper.Node(XmlHelper.Node(response, 0), "STATUS");
                var clientCookie = XmlHelper.Property(XmlHelper.Node(status, "CLIENT_COOKIE"), "VALUE", "");
                var config = XmlHelper.Property(status, "SHORT_FORM", "");
                var name = XmlHelper.Property(status, "WINDOW_NAME", "");
                var columns = new List<ColumnInfo>();
                foreach (var column in XmlHelper.Enum(XmlHelper.Node(status, "COLUMNS")))
                {
                    columns.Add(new ColumnInfo(column));
                }
                // Listeners are notified only when the form, name or column list changed, so a
                // reconnect that resends the same config stays silent.
                if (config != Config || name != WindowName || !ColumnInfo.Equal(columns, Columns))
                {
                    Config = config;
                    WindowName = name;
                    Columns = columns.AsReadOnly();
                    // The event is copied to a local before the null check, and any exception from
                    // the handler is discarded.
                    var updated = StreamingAlertsConfig;
                    if (updated != null)
                    {
                        try
                        {
                            updated(this);
                        }
                        catch
                        {

                        }
                    }
                }
            }

            public event StreamingAlertsData StreamingAlertsData;

            private static RowData DecodeAlert(XmlNode asXml)
            {
                var row = new RowData();
                foreach (XmlAttribute attribute in asXml.Attributes)
                {
                    // Each attribute of an alert element becomes one row entry, keyed by its local
                    // name.
                    row.Data[attribute.LocalName] = attribute.Value;
                }
                return row;
            }

            private static List<RowData> DecodeAlerts(XmlNode asXml)
            {
                var rows = new List<RowData>();
                foreach (var node in XmlHelper.Enum(asXml))
                {
                    rows.Add(DecodeAlert(node));
                }
                // Rows are delivered in the reverse of the order the reply lists them.
                rows.Reverse();
                return rows;
            }

            public event StreamingAlertsConfig StreamingAlertsConfig;

            public void SendAlerts(XmlNode asXml)
            {
                var del = StreamingAlertsData;
                // With no subscriber the block is dropped undecoded and _dataPresent stays false,
                // so the next config still asks for history.
                if (del == null) return;
                try
                {
                    var rows = DecodeAlerts(asXml);
                    // This is set before the handler runs, so even if the handler throws, later
                    // configs skip history. An empty block leaves it unchanged.
                    _dataPresent |= rows.Count > 0;
                    del(rows, this);
                }
                catch
                {

                }
            }

            private bool _started;

            public void Start()
            {
                TalkWithServer talkWithServer = null;
                lock (_manager._mutex)
                {
                    _started = true;
                    // Start must not run twice without Stop in between, because Dictionary.Add
                    // throws on a duplicate id.
                    _manager._windows.Add(_id, this);
                    talkWithServer = _manager._serverConnection;
                }
                // When not connected, OnConnect sends the config later.
                if (talkWithServer != null)
                    SendConfig(talkWithServer);
            }


            public void Stop()
            {
                // A later Start re-registers the same id, and its config then skips history if
                // rows were already delivered.
                _manager.CancelById(_id);
                _started = false;
            }
        }
    }
}
