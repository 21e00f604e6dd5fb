/*
 * Creates History objects that fetch long alert histories from the server, each acting as a
 * server-side window named by its own id. GetHistory builds an unstarted window; Start registers
 * it in _windows and, if a connection exists, sends set_config_info for it. Sending first opens
 * one streaming history_listen channel per connection, and the manager's Response routes each
 * child message to the window whose id matches its WINDOW attribute. An "alerts" message passes
 * decoded rows to HistoryData listeners, and "finished" settles the disposition and unregisters
 * the window. Each new connection clears the channel flag and resends every registered window;
 * _mutex guards _windows, _serverConnection and the dispositions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.MiscSupport;

namespace CyleNia.ZenbeLio
{
    public class HistoryManager
    {
        /// <summary>
        /// This is our implementation of History.  We should not use these outside this class.
        /// </summary>
        private class HistoryImpl : History
        {
            private const int MAX_PER_REQUEST_COUNT = 1000;
            /// <summary>
            /// Shared by all instances and incremented under a lock on the type, so each window
            /// gets a distinct id such as "HA1", then "HA2".
            /// </summary>
            private static long _lastId;
            /// <summary>
            /// Sent to the server as window_id and used as the key in _windows, so incoming WINDOW
            /// attributes are matched against it.
            /// </summary>
            private readonly String _id;
            /// <summary>
            /// To allow us to continue on where we left off if we are interrupted.
            /// </summary>
            private String _startId = "";
            private HistoryManager _manager;
            /// <summary>
            /// Stays 0 until Start copies _perRequestCount into it.
            /// </summary>
            private int _maxCount;
            public String Config { get; private set; }
            public String WindowName { get; private set; }
            public IList<ColumnInfo> Columns { get; private set; }
            private DateTime? _startTime;
            private DateTime? _endTime;
            /// <summary>
            /// Why did we set a server-side limit?  Because we want to limit the amount of memory we allocate from the server.
            /// Why did we set a server-side limit for each request instead of for the entire history?  Because when you are first
            /// connecting we only want to send you the most recent data.  After we have sent enough for a basic display we can 
            /// keep going later if we want to.  If you never need this much data you won't pay for what you don't use.
            /// </summary>
            private readonly int _perRequestCount;
            private XmlNode _unknownMessageTypeDebug;
            public HistoryImpl(HistoryRequest request, HistoryManager manager)
            {
                lock (typeof(HistoryImpl)) // Using the type itself is generally frowned upon.  But that is just because it can be abused by external code.
                // Events would not help since the syncrhonoization is about the type, not the instance.  
                {
                    _lastId++;
                    _id = "HA" + _lastId;
                }
                Config = request.Config;
                _startTime = request.StartTime;
                _endTime = request.EndTime;
                _manager = manager;
                // Clamped to 1..1000: a null MaxCount gives 1000, 5000 gives 1000, and 0 or -3
                // gives 1.
                _perRequestCount = request.MaxCount ?? MAX_PER_REQUEST_COUNT;
                if (_perRequestCount > MAX_PER_REQUEST_COUNT)
                    _perRequestCount = MAX_PER_REQUEST_COUNT;
                else if (_perRequestCount < 1)
                    _perRequestCount = 1;
            }
            public void SendRequestNow()
            {
                List<Object> parameters = new List<Object>();
                parameters.Add("command");parameters.Add("set_config_info");
                parameters.Add("window_id"); parameters.Add(_id);
                parameters.Add("long_history"); parameters.Add("1");
                parameters.Add("long_form"); parameters.Add(Config);
                parameters.Add("custom_columns"); parameters.Add(1);
                parameters.Add("non_filter_columns"); parameters.Add(1);
                // A resume id wins over the start time, so a continued history picks up at RESTART
                // rather than at StartTime; the end time is sent either way.
                if ("" != _startId)
                {
                    parameters.Add("long_history_start_id");
                    parameters.Add(_startId);
                }
                else if (_startTime.HasValue)
                {
                    parameters.Add("long_history_start_time");
                    parameters.Add(_startTime);
                }
                if (_endTime.HasValue)
                {
                    parameters.Add("long_history_end_time");
                    parameters.Add(_endTime);
                }
                parameters.Add("long_history_max_count");
                parameters.Add(_maxCount);

                // The listen stream must exist to carry this window's alerts; OpenChannel only
                // sends once per connection.
                _manager.OpenChannel();
                // Passing the connection as the clientId lets Response tell a reply from an older
                // connection apart from one on the current connection.
                _manager._serverConnection.SendMessage(TalkWithServer.CreateMessage(parameters.ToArray()),
                    Response, false, _manager._serverConnection);
            }
            private void Response(byte[] body, Object session)
            {
                lock (_manager._mutex)
                {
                    // A reply is dropped only when it came from an older connection and this
                    // window is no longer Working.
                    if (session != _manager._serverConnection && HistoryDisposition != HistoryDisposition.Working)
                        return ; // The session was not cleanly ended by the server or user.  Just ignore this response.
                    // This reply only carries STATUS, which updates Config (when SHORT_FORM is
                    // present), the window name and the column list; alert rows arrive through the
                    // manager's listen channel.
                    XmlNode response = XmlHelper.Get(body);
                    if (null == response)
                        return;
                    XmlNode status = XmlHelper.Node(XmlHelper.Node(response, 0), "STATUS");
                    String config = XmlHelper.Property(status, "SHORT_FORM");
                    if (null != config)
                    {
                        Config = config;
                    }
                    WindowName = XmlHelper.Property(status,"WINDOW_NAME", "");
                    List<ColumnInfo> tmpColumns = new List<ColumnInfo>();
                    foreach (XmlNode asXml in XmlHelper.Enum(XmlHelper.Node(status, "COLUMNS")))
                    {
                        tmpColumns.Add(new ColumnInfo(asXml));
                    }
                    Columns = tmpColumns.AsReadOnly();
                }
            }
            /// <summary>
            /// Call this before you tell the server to start.  This will prepare the table to get the right data.
            /// </summary>
            public void Start()
            {
                lock (_manager._mutex)
                {
                    HistoryDisposition = HistoryDisposition.Working;
                    // Dictionary.Add throws if this id is already registered; a window leaves
                    // _windows on Stop or "finished", and CanStart reports when starting again is
                    // allowed.
                    _manager._windows.Add(_id, this);
                    _maxCount = _perRequestCount;
                    // With no connection yet the window just stays registered, and the next
                    // OnConnection sends the request for it.
                    if (null != _manager._serverConnection)
                        SendRequestNow();
                }
                // Raised after the lock is released, so status handlers run without holding
                // _mutex.
                SendStateChanged();
            }
            public void Stop()
            {
                bool madeStateChange;
                lock (_manager._mutex)
                {
                    // Only a Working window tells the server to remove it and notifies listeners;
                    // stopping a NotSent or already Done window just marks it Done.
                    madeStateChange = (HistoryDisposition == HistoryDisposition.Working);
                    HistoryDisposition = HistoryDisposition.Done;
                    if (madeStateChange)
                        _manager._windows.Remove(_id);
                }
                if (madeStateChange)
                {
                    TalkWithServer serverConnection = _manager._serverConnection;
                    if (null != serverConnection)
                    {
                        serverConnection.SendMessage(
                            TalkWithServer.CreateMessage(
                                "command", "remove_config_info",
                                "window_id", _id
                            )
                        );
                    }
                    SendStateChanged();
                }
            }
            void SendStateChanged()
            {
                // Exceptions from status handlers are swallowed so one failing listener cannot
                // break Start, Stop or message processing.
                if (null != _status)
                {
                    try
                    {
                        _status(this);
                    }
                    catch
                    {
                    }
                }
            }
            /// <summary>
            /// Copies the attributes of a single alert into a new row.
            /// </summary>
            /// <param name="asXml">A single alert from the server.</param>
            private static RowData DecodeAlert(XmlNode asXml)
            {
                RowData alert = new RowData();
                foreach (XmlAttribute attribute in asXml.Attributes)
                {
                    // Each attribute's local name becomes a key; an alert with SYMBOL="X"
                    // PRICE="1.5" yields Data["SYMBOL"]="X" and Data["PRICE"]="1.5".
                    alert.Data[attribute.LocalName] = attribute.Value;
                }
                return alert;
            }
            private static List<RowData> DecodeAlerts(XmlNode asXml)
            {
                List<RowData> newAlerts = new List<RowData>();
                foreach (XmlNode alert in XmlHelper.Enum(asXml))
                {
                    newAlerts.Add(DecodeAlert(alert));
                }
                return newAlerts;
            }
            public void ProcessServerMessage(XmlNode message)
            {
                switch (XmlHelper.Property(message, "TYPE", ""))
                {
                    case "alerts":
                        // Stored before the rows are delivered; an empty RESTART means the server
                        // has nothing more after this batch.
                        _startId = XmlHelper.Property(message, "RESTART", "");
                        HistoryData historyData = _data;
                        if (null != historyData)
                        {
                            try
                            {
                                historyData(DecodeAlerts(message), this);
                            }
                            catch
                            {
                            }
                        }
                        break;
                    case "finished":
                        bool reallyChanged;
                        lock (_manager._mutex)
                        {
                            // If the last alerts message had RESTART "123" the window becomes
                            // MoreAvailable and CanStart is true again; with no RESTART it becomes
                            // Done.
                            HistoryDisposition newDisposition = _startId != "" ? ZenbeLio.HistoryDisposition.MoreAvailable : ZenbeLio.HistoryDisposition.Done;
                            reallyChanged = HistoryDisposition != newDisposition;
                            HistoryDisposition = newDisposition;
                            // After this, later messages for this id are counted as deleted-window
                            // data by the manager's Response.
                            _manager._windows.Remove(_id);
                        }
                        if (reallyChanged)
                            SendStateChanged();
                        break;
                    default:
                        _unknownMessageTypeDebug = message;
                        break;
                    }
            }
            public HistoryDisposition HistoryDisposition { get; private set; }
            public bool CanStart()
            {
                return HistoryDisposition.NotSent == HistoryDisposition || HistoryDisposition.MoreAvailable == HistoryDisposition;
            }
            private HistoryData _data;
            public event HistoryData HistoryData
            {
                add
                {
                    HistoryData original;
                    HistoryData newValue;
                    do
                    {
                        // Lock-free update: the loop retries until CompareExchange installs the
                        // combined delegate without another thread having changed _data in
                        // between.
                        original = _data;
                        newValue = (HistoryData)Delegate.Combine(original, value);
                    } while (original != System.Threading.Interlocked.CompareExchange(ref _data, newValue, original));
                }
                remove
                {
                    HistoryData original;
                    HistoryData newValue;
                    do
                    {
                        original = _data;
                        newValue = (HistoryData)Delegate.Remove(original, value);
                    } while (original != System.Threading.Interlocked.CompareExchange(ref _data, newValue, original));
                }
            }
            private HistoryStatus _status;
            public event HistoryStatus HistoryStatus
            {
                add
                {
                    HistoryStatus original;
                    HistoryStatus newValue;
                    do
                    {
                        // Same compare-and-swap retry as HistoryData, applied to the status
                        // handlers.
                        original = _status;
                        newValue = (HistoryStatus)Delegate.Combine(original, value);
                    } while (original != System.Threading.Interlocked.CompareExchange(ref _status, newValue, original));
                }
                remove
                {
                    HistoryStatus original;
                    HistoryStatus newValue;
                    do
                    {
                        original = _status;
                        newValue = (HistoryStatus)Delegate.Remove(original, value);
                    } while (original != System.Threading.Interlocked.CompareExchange(ref _status, newValue, original));
                }
            }
        }
        readonly Object _mutex = new Object();
        /// <summary>
        /// Holds only windows that are Working; it is what OnConnection resends and what incoming
        /// messages are routed through.
        /// </summary>
        readonly Dictionary<String, HistoryImpl> _windows = new Dictionary<String, HistoryImpl>();
        private TalkWithServer _serverConnection;
        internal HistoryManager(ConnectionLifeCycle connectionLifeCycle)
        {
            // Until the first OnConnection, _serverConnection is null, and Start only registers
            // windows.
            connectionLifeCycle.OnConnection += _connectionLifeCycle_OnConnection;
        }
        void _connectionLifeCycle_OnConnection(ConnectionLifeCycle sender, TalkWithServer serverConnection)
        {
            lock (_mutex)
            {
                // A new connection has no listen stream yet, so clearing the flag makes the next
                // SendRequestNow reopen it.
                _channelIsOpen = false;
                _serverConnection = serverConnection;
                foreach (KeyValuePair<String, HistoryImpl> keyValuePair in _windows)
                {
                    keyValuePair.Value.SendRequestNow();
                }
            }
        }
        private bool _channelIsOpen;
        /// <summary>
        /// This is called multiple times.  It will execute the callback once.
        /// It is fine to call this multiple times.  It will be recovered gracefully to not hurt your code.
        /// </summary>
        private void OpenChannel()
        {
            // The flag is set before the send, so only the first call per connection sends
            // history_listen, even before any reply arrives.
            if (_channelIsOpen)// Well, it is or will be open.  There is no guarantee that the callback has been executed yet.
                return;
            _channelIsOpen = true;
            // Streaming is true, so this Response keeps receiving batches for all windows on this
            // connection.
            _serverConnection.SendMessage(TalkWithServer.CreateMessage(
                "command", "history_listen"
                ), Response, true);
        }
        private void Response(byte[] body, Object unused)
        {
            XmlNode response = XmlHelper.Get(body);
            if (null == response)
                return;
            // Each child of the root element is one message for one window, identified by its
            // WINDOW attribute.
            foreach (XmlNode asXml in XmlHelper.Enum(XmlHelper.Node(response, 0)))
            {
                HistoryImpl window = null;
                lock (_mutex)
                {
                    String id = XmlHelper.Property(asXml, "WINDOW", "");
                    if (_windows.ContainsKey(id))
                    {
                        window = _windows[id];
                    }
                }
                // The lookup is done under the lock, but ProcessServerMessage runs outside it and
                // takes _mutex itself for "finished".
                if (null == window)
                {
                    // Messages for stopped, finished or unknown windows are counted here and
                    // otherwise ignored.
                    _deletedWindowDataCount++;
                }
                else
                    window.ProcessServerMessage(asXml);
            }
        }
        private int _deletedWindowDataCount;
        public History GetHistory(HistoryRequest request)
        {
            // The window is not registered or sent yet; the caller subscribes to its events and
            // then calls Start.
            return new HistoryImpl(request, this);
        }
    }
}
