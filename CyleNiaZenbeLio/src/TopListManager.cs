using System;
using System.Collections.Generic;
using CyleNia.ServerConnection;
using CyleNia.XML;
using ServerFormats=CyleNia.MiscSupport.ServerFormats;
using System.Xml;
using CyleNia.MiscSupport;
namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Build a TopList, which is basically a scan.
    /// 
    /// The server does the sorting.  Each request is sent again 
    /// whenever we get a new connection to the server.  
    /// </summary>
    public class TopListManager
    {
        /// <summary>
        /// This object synchronize all aspects of this object.
        /// </summary>
        private readonly Object _mutex = new Object();

        /// <summary>
        /// For talking to the server.  Not for use on the main thread.
        /// </summary>
        private TalkWithServer _serverConnection;

        /// <summary>
        /// The object that handles the registration of our 
        /// connection with the server.  We use this to 
        /// determine when we can set up our data.  
        /// </summary>
        private ConnectionLifeCycle _connectionLifeCycle;
        /// <summary>
        /// True after we sent top_list_listen.  Needed to 
        /// re-open the channel after a disconnect and reconnect.  
        /// </summary>
        private bool _channelIsOpen;

        /// <summary>
        /// Build a TopList manager.
        /// 
        /// Not reusable...  restart it each time!  
        /// </summary>
        /// <param name="connectionLifeCycle"></param>
        internal TopListManager(ConnectionLifeCycle connectionLifeCycle)
        {
            // Registering here means every later connection, including reconnects, replays all
            // started windows.
            _connectionLifeCycle = connectionLifeCycle;
            connectionLifeCycle.OnConnection += connectionLifeCycle_OnConnection;
        }

        /// <summary>
        /// We want to know when to connect and when to disconnect.  
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="serverConnection"></param>
        private void connectionLifeCycle_OnConnection(ConnectionLifeCycle sender, TalkWithServer serverConnection)
        {
            // The channel flag is cleared on every connection event, so the first request on a new
            // connection sends top_list_listen again.
            lock(_mutex) {
                _channelIsOpen = false;
                // Anything short of a full connection drops the connection, and Start then only
                // records the window; it is sent on the next full connection.
                if (ConnectionLifeCycle.ConnectionStatus.Full != _connectionLifeCycle.Status)
                {
                    _serverConnection = null;
                }
                else
                {
                    _serverConnection = serverConnection;

                    // Each window still registered is asked for again under its same id, so
                    // replies keep matching the same TopListImpl.
                    foreach (KeyValuePair<string,TopListImpl> windowPair in _windows)
                    {
                        windowPair.Value.SendRequestNow();
                    }
                }
            }
        }

        /// <summary>
        /// Start the channel for asking for data.  
        /// 
        /// Don't call this until the client has almost everything 
        /// set up correctly.  Once the channel is open we expect 
        /// TL commands at any time.  
        /// </summary>
        private void OpenChannel()
        {
            // Callers hold _mutex, so this check and the set below cannot race between windows.
            if (_channelIsOpen)
            {
                return;
            }
            _channelIsOpen = true;
            // The listen message is registered with Response as its callback, so every later TL
            // message for any window arrives there.
            _serverConnection.SendMessage(TalkWithServer.CreateMessage(
                        "command", "top_list_listen"),
                        Response, true, null);
        }

        private readonly Dictionary<string, TopListImpl> _windows = new Dictionary<string, TopListImpl>();

        /// <summary>
        /// The server has responded with a new top list scan.  
        /// Process the output.  
        /// </summary>
        /// <param name="body"></param>
        /// <param name="unused"></param>
        private void Response(Byte[] body, Object unused)
        {
            XmlNode msgs=XmlHelper.Get(body);
            if (null==msgs) {
                return;
            }
            // The lock covers only the lookup; ProcessServerMessage runs outside it, so callbacks
            // may call Start or Stop without holding the manager lock.
            foreach(XmlNode msg in XmlHelper.Enum(XmlHelper.Node(msgs,0))) {
                TopListImpl targetWindow=null;
                lock(_mutex) {
                    string windowId=XmlHelper.Property(msg,"WINDOW","");
                    
                    // A missing WINDOW attribute gives the empty id, which never matches a
                    // generated id, so that message is only counted.
                    if (_windows.ContainsKey(windowId)) {
                        targetWindow=_windows[windowId];
                    }
                }
                if (null==targetWindow) {
                    // Someone requested a top list, and then before the response 
                    // came back that request was removed.
                    _deletedWindowDataCount++;
                } else {
                    targetWindow.ProcessServerMessage(msg);
                }
                
            }
        }
        /// <summary>
        /// How many messages arrived after they were no longer wanted.  
        /// </summary>
        int _deletedWindowDataCount;

        /// <summary>
        /// The returned list is inert until Start is called; nothing is registered here.
        /// </summary>
        public TopList GetTopList(string request)
        {
            return new TopListImpl(request, this);
        }
        /// <summary>
        /// As GetTopList(request); a history list asks the server for a past moment, so "hist=1"
        /// is added when the request does not already carry it.
        /// </summary>
        public TopList GetTopList(string request, bool history)
        {
            if (history && !request.Contains("hist=1"))
                request += "&hist=1";
            return GetTopList(request);
        }
        /// <summary>
        /// One window on the server, addressed by a generated id of the form "TL1", "TL2", ...
        /// </summary>
        class TopListImpl : TopList
        {
            private static long _lastId;
            private readonly String _id;

            private TopListManager _manager;

            private String _request;
            private bool _started;

            public TopListInfo TopListInfo
            {
                get;
                private set;
            }

            public TopListImpl(String request, TopListManager manager)
            {
                // The counter is static, so it is locked on the type; ids stay unique across all
                // managers in the process.
                lock(typeof(TopListImpl)) {
                    _lastId++;
                    _id="TL"+_lastId;
                }
                _request = request;
                _manager = manager;
            }

            /// <summary>
            /// The caller must hold the manager's _mutex and must have a non-null connection; both
            /// Start and the connection handler meet this.
            /// </summary>
            public void SendRequestNow()
            {
                List<Object> message = new List<object>();
                message.Add("command"); message.Add("top_list_start");
                message.Add("window_id"); message.Add(_id);
                message.Add("long_form"); message.Add(_request);
                // The listen channel must be open before the first start request, so replies are
                // not missed.
                message.Add("non_filter_columns"); message.Add(1);

                _manager.OpenChannel();
                _manager._serverConnection.SendMessage(
                    TalkWithServer.CreateMessage(message.ToArray()),null);
            }

            /// <summary>
            /// Calling Start twice on the same list throws, because the id is already in the
            /// dictionary.
            /// </summary>
            public void Start()
            {
                lock (_manager._mutex)
                {
                    _started = true;
                    _manager._windows.Add(_id, this);
                    if (null != _manager._serverConnection)
                    {
                        SendRequestNow();
                    }
                }
            }

            /// <summary>
            /// Stopping a window that is not registered sends nothing, so a second Stop, or a Stop
            /// after a DONE reply, does no harm.
            /// </summary>
            public void Stop()
            {
                lock (_manager._mutex)
                {
                    _started = true;
                    if (_manager._windows.ContainsKey(_id))
                    {
                        _manager._windows.Remove(_id);
                        TalkWithServer serverConnection = _manager._serverConnection;
                        if (null != serverConnection)
                        {
                            serverConnection.SendMessage(
                                TalkWithServer.CreateMessage("command", "top_list_stop", "window_id", _id),
                                null);
                        }
                    }
                }
            }

            /// <summary>
            /// Unknown TYPE values are ignored, so new message kinds from the server do not break
            /// older clients.
            /// </summary>
            public void ProcessServerMessage(XmlNode message)
            {
                switch (XmlHelper.Property(message, "TYPE", ""))
                {
                    case "data":
                        ProcessData(message);
                        break;
                    case "info":
                        ProcessInfo(message);
                        break;
                    default:
                        break;
                }
            }

            private static RowData DecodeRow(XmlNode asXml)
            {
                RowData result = new RowData();
                // Every attribute becomes a string entry keyed by its local name; child nodes of a
                // row are not read.
                foreach (XmlAttribute attribute in asXml.Attributes)
                {
                    result.Data[attribute.LocalName] = attribute.Value;
                }
                return result;
            }
            
            private static List<RowData> DecodeRows(XmlNode asXml)
            {
                List<RowData> result = new List<RowData>();
                foreach (XmlNode node in XmlHelper.Enum(asXml))
                {
                    result.Add(DecodeRow(node));
                }
                return result;
            }

            private void ProcessData(XmlNode message)
            {
                // Data may arrive before any info message; an empty info is built first so
                // TopListInfo is never null when data handlers run.
                if (null == TopListInfo)
                {
                    ProcessInfo(null);
                }
                // DONE marks a one-shot list: it is removed so a reconnect does not request it
                // again, but this last batch is still delivered.
                if ("1" == XmlHelper.Property(message, "DONE", ""))
                {
                    lock (_manager._mutex)
                    {
                        _manager._windows.Remove(_id);
                    }
                }

                TopListData topListData = TopListData;
                if (null != topListData)
                {
                    // Exceptions from the time decoding or from the application's handler are
                    // swallowed so one bad handler cannot stop the response loop.
                    try
                    {
                        DateTime? startTime = ServerFormats.DecodeServerTime(XmlHelper.Property(message, "START_TIME", ""));
                        DateTime? endTime = ServerFormats.DecodeServerTime(XmlHelper.Property(message, "END_TIME", ""));
                        topListData(DecodeRows(message), startTime, endTime, this);
                    }
                    catch { }
                }
            }
            private void ProcessInfo(XmlNode message)
            {
                // With a null message every lookup falls back to its default, which is how
                // ProcessData builds an empty info.
                String cookie=XmlHelper.Property(XmlHelper.Node(message, "CLIENT_COOKIE"),"VALUE","");
                // The server's short form replaces the request text, so later resends after a
                // reconnect use the short form.
                _request=XmlHelper.Property(message, "SHORT_FORM", _request);
                TopListInfo topListInfo = new TopListInfo();
                topListInfo.Config=_request;
                topListInfo.WindowName=XmlHelper.Property(message, "WINDOW_NAME", "");
                if (null!=XmlHelper.Node(message, "SORT_BY")) {
                    topListInfo.ServerSort=XmlHelper.Property(XmlHelper.Node(message, "SORT_BY"),
                        "FIELD", "");
                }
                List<ColumnInfo> columns=new List<ColumnInfo>();
                foreach (XmlNode xmlNode in XmlHelper.Enum(XmlHelper.Node(message,"COLUMNS")))
                {
                    columns.Add(new ColumnInfo(xmlNode));
                }
                // Columns are exposed read-only; a new info always replaces the whole object
                // rather than editing it.
                topListInfo.Columns=columns.AsReadOnly();
                TopListInfo = topListInfo;
                
                TopListStatus topListStatus = TopListStatus;
                if (null != topListStatus)
                {
                    topListStatus(this);
                }
            }

            public event TopListData TopListData;
            public event TopListStatus TopListStatus;
        }
    }
}
