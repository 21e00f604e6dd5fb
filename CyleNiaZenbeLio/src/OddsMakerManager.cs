/*
 * Manages OddsMaker requests over one shared server connection and routes the server's replies
 * back to each request. Each request is an OddsMakerImpl with its own window id; Start registers
 * it in the manager's table and sends it, and each new connection from ConnectionLifeCycle resends
 * every registered request. Messages for all requests arrive on one listen channel, opened at most
 * once per connection, and the manager passes each part to ProcessServerMessage on the request
 * whose id it names. The shared mutex guards the table, the channel flag, each request's state and
 * its collected CSV text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public class OddsMakerManager
    {
        /// <summary>
        /// When set, every request sent afterwards carries lots_of_results=1; requests already sent
        /// are not changed.
        /// </summary>
        public static volatile bool LotsOfResults;
        /// <summary>
        /// Guards _windows, _channelIsOpen, _serverConnection changes and each OddsMakerImpl's
        /// disposition and CSV buffer.
        /// </summary>
        private object _mutex = new object();
        /// <summary>
        /// Holds only requests that are Working, keyed by their "OM" id; Stop and a "finished"
        /// message remove them.
        /// </summary>
        private Dictionary<string, OddsMakerImpl> _windows = new Dictionary<string, OddsMakerImpl>();
        private CyleNia.ServerConnection.TalkWithServer _serverConnection;
        /// <summary>
        /// Reset on each new connection, because the listen channel belongs to the connection it
        /// was opened on.
        /// </summary>
        private bool _channelIsOpen;
        /// <summary>
        /// Counts server parts that named a window no longer in _windows; it is only written here.
        /// </summary>
        private int _deletedOddsMakerDataCount;

        internal OddsMakerManager(ConnectionLifeCycle connectionLifeCycle)
        {
            // The manager learns its first connection, and each later one, only through this
            // event.
            connectionLifeCycle.OnConnection += new ConnectionLifeCycle.ConnectionCallback(_connectionLifeCycle_OnConnection);
        }

        private void _connectionLifeCycle_OnConnection(ConnectionLifeCycle sender, CyleNia.ServerConnection.TalkWithServer serverConnection)
        {
            lock (_mutex)
            {
                // Clearing the flag first means the first resend below opens a new listen channel
                // on the new connection.
                _channelIsOpen = false;
                _serverConnection = serverConnection;
                // Resending under the lock means no request can be added or removed while the
                // table is walked.
                foreach (KeyValuePair<string, OddsMakerImpl> pair in _windows)
                    pair.Value.SendRequestNow();
            }
        }

        /// <summary>
        /// Call this when we have at least one request that need to send.
        /// Calling it more than once does nothing.
        /// </summary>
        private void OpenChannel()
        {
            // Callers already hold _mutex, so this check and set need no lock of their own.
            if (_channelIsOpen)
                return;
            _channelIsOpen = true;
            // The listen command is sent with true as its third argument, unlike the individual
            // requests, and all its replies go to Response below.
            _serverConnection.SendMessage(TalkWithServer.CreateMessage("command", "oddsmaker_listen"),
                new TalkWithServer.Response(Response), true);
        }

        /// <summary>
        /// Handle a message from the server about the requests from this client
        /// and pass each part on to the request it belongs to.
        /// </summary>
        private void Response(byte[] body, object unused)
        {
            XmlNode xml = XmlHelper.Get(body);
            // Replies that do not parse as XML are dropped without any notice.
            if (xml == null)
                return;
            //look for ODDSMAKER_DATA elements...
            foreach (XmlNode oddsMakerData in XmlHelper.Enum(XmlHelper.Node(xml, 0)))
            {
                OddsMakerImpl request = null;
                string id;
                lock (_mutex)
                {
                    // A part with no WINDOW property gets the empty id, which no request ever
                    // uses, so it is treated as a deleted request.
                    id = XmlHelper.Property(oddsMakerData, "WINDOW", "");
                    if (_windows.ContainsKey(id))
                        request = _windows[id];
                }
                if (null == request)
                {
                    // The connection is copied to a local so the null check and the send use the
                    // same object even if a reconnect replaces it.
                    _deletedOddsMakerDataCount++;
                    //Tell the server to not waste time on this request.
                    //It could have been deleted by this client and the message already be
                    //on the way, or it could have been deleted by the user without seeing
                    //the final answer.
                    TalkWithServer serverConnection = _serverConnection;
                    if (null != serverConnection)
                        serverConnection.SendMessage(TalkWithServer.CreateMessage(
                            "command", "oddsmaker_cancel_request",
                            "window_id", id),
                            (TalkWithServer.Response)null, false);
                }
                else
                {
                    // This call runs outside _mutex; ProcessServerMessage takes the lock itself
                    // where it needs to.
                    request.ProcessServerMessage(oddsMakerData);
                }
            }
        }

        public OddsMaker GetOddsMaker(OddsMakerRequest request)
        {
            // The new object is not registered or sent until the caller calls Start.
            return new OddsMakerImpl(request, this);
        }

        private class OddsMakerImpl : OddsMaker
        {
            private static long _lastId;
            private readonly string _id;
            private OddsMakerManager _manager;
            private OddsMakerRequest _request;
            /// <summary>
            /// If non-null, we need to collect the CSV data as we get it.
            /// </summary>
            private StringBuilder _csvData;
            /// <summary>
            /// If non-null, this is an unknown message from the server.  We need
            /// to debug the new message type.
            /// </summary>
            private XmlNode _unknownMessageTypeDebug;

            public OddsMakerImpl(OddsMakerRequest request, OddsMakerManager manager)
            {
                // The id counter is static and shared by every manager, so the lock is on the type
                // rather than on one manager's mutex.
                lock (typeof(OddsMakerImpl))
                {
                    _lastId++;
                    // The first request made in the process gets "OM1", the next "OM2", and so on.
                    _id = "OM" + _lastId;
                }
                _request = request;
                _manager = manager;
            }

            public void SendRequestNow()
            {
                // Entries alternate name then value, in the order CreateMessage takes its
                // arguments.
                List<object> messageData = new List<object>();
                messageData.Add("command");
                messageData.Add("oddsmaker_new_request");
                messageData.Add("entry_condition");
                messageData.Add(_request.EntryCondition);
                messageData.Add("success_direction");
                messageData.Add(_request.SuccessDirectionUp ? "+" : "-");
                messageData.Add("success_type");
                messageData.Add(_request.SuccessTypePercent ? "%" : "$");
                messageData.Add("success_min_move");
                messageData.Add(_request.SuccessMinMove);
                messageData.Add("at_open_days");
                messageData.Add(_request.AtOpenDays);
                messageData.Add("at_close_days");
                messageData.Add(_request.AtCloseDays);
                messageData.Add("timeout_type");
                // Any timeout type not listed here, including Close, is sent as "close".
                switch (_request.TimeoutType)
                {
                    case TimeoutType.FutureClose:
                        messageData.Add("future_close");
                        break;
                    case TimeoutType.MinutesAfterEntry:
                        messageData.Add("minutes");
                        break;
                    case TimeoutType.Open:
                        messageData.Add("open");
                        break;
                    case TimeoutType.Close:
                    default:
                        messageData.Add("close");
                        break;
                }
                messageData.Add("timeout_minutes");
                messageData.Add(_request.TimeoutMinutes);
                messageData.Add("before_close_minutes");
                messageData.Add(_request.BeforeCloseMinutes);
                // Profit target and stop loss are left out entirely when null, rather than sent
                // empty.
                if (_request.ProfitTarget != null)
                {
                    messageData.Add("profit_target");
                    messageData.Add(_request.ProfitTarget);
                }
                if (_request.StopLoss != null)
                {
                    messageData.Add("stop_loss");
                    messageData.Add(_request.StopLoss);
                }
                messageData.Add("stop_loss_wiggle");
                // An unset wiggle is sent as the empty string, not "0".
                messageData.Add(_request.StopLossWiggle ? "1" : "");
                messageData.Add("exit_condition_type");
                // Stays empty for ExitConditionType.None and for any type not listed.
                string exit_condition = "";
                switch (_request.ExitConditionType)
                {
                    case ExitConditionType.Alert:
                        messageData.Add("manual");
                        exit_condition = _request.ExitConditionAlert;
                        break;
                    case ExitConditionType.TrailingBars:
                    case ExitConditionType.TrailingPercent:
                        messageData.Add("auto");
                        // The code is built from parts: TrailingPercent with SuccessDirectionUp
                        // gives "TS" + "P" + "D" = "TSPD", and TrailingBars going down gives
                        // "TSVU".
                        exit_condition = "TS";
                        if (_request.ExitConditionType == ExitConditionType.TrailingPercent)
                        {
                            exit_condition += "P";
                        }
                        else
                        {
                            exit_condition += 'V';
                        }
                        if (_request.SuccessDirectionUp)
                        {
                            exit_condition += "D";
                        }
                        else
                        {
                            exit_condition += "U";
                        }
                        // With "TSPD" and a trailing stop of 1.5 this becomes
                        // "form=1&Sh_TSPD=on&QTSPD=1.5", with the value URL-encoded.
                        exit_condition = "form=1&Sh_" + exit_condition + "=on&Q" + exit_condition + "=" + System.Web.HttpUtility.UrlEncode(_request.ExitConditionTrailingStop.ToString());
                        break;
                    case ExitConditionType.None:
                        messageData.Add("none");
                        break;
                }
                messageData.Add("exit_condition");
                messageData.Add(exit_condition);
                messageData.Add("entry_time_start");
                messageData.Add(_request.EntryTimeStart);
                messageData.Add("entry_time_end");
                messageData.Add(_request.EntryTimeEnd);
                messageData.Add("days_of_test");
                messageData.Add(_request.DaysOfTest);
                messageData.Add("days_to_skip");
                messageData.Add(_request.SkipDays);
                messageData.Add("location");
                switch (_request.Location)
                {
                    case SelectedLocation.Canada:
                        messageData.Add("Canada");
                        break;
                    case SelectedLocation.US:
                    default:
                        messageData.Add("US");
                        break;
                }
                messageData.Add("xml_mode");
                messageData.Add(_request.XmlMode ? "1" : "0");
                messageData.Add("show_debug_info");
                messageData.Add(_request.ShowDebugInfo ? "1" : "0");
                messageData.Add("window_id");
                messageData.Add(_id);
                messageData.Add("return_csv_file");
                messageData.Add(_request.RequestCsvFile ? "streaming" : "0");
                // A fresh buffer on every send means a resend after a reconnect throws away rows
                // collected on the old connection.
                if (_request.RequestCsvFile)
                    _csvData = new StringBuilder();
                else
                    _csvData = null;
                if (OddsMakerManager.LotsOfResults)
                {
                    messageData.Add("lots_of_results");
                    messageData.Add("1");
                }
                // Callers hold _mutex and have checked _serverConnection, so the channel opens on
                // the same connection read just below.
                _manager.OpenChannel();
                var sm = _manager._serverConnection;
                // The connection is passed as the session object so Response can tell whether the
                // reply came on the connection now in use.
                sm.SendMessage(
                    TalkWithServer.CreateMessage(messageData.ToArray()),
                    new TalkWithServer.Response(Response), false, sm);
            }

            private void Response(byte[] body, object session)
            {
                lock (_manager._mutex)
                {
                    // A reply is ignored only when it came on an older connection and the request
                    // is no longer Working; otherwise it is parsed.
                    if (session != _manager._serverConnection && OddsMakerDisposition != OddsMakerDisposition.Working)
                        return;
                    XmlNode xml = XmlHelper.Get(body);
                    if (null == xml)
                        return;
                    // A parsed reply only raises OddsMakerStatus; the request's data arrives
                    // through the listen channel instead.
                    var statusCallback = OddsMakerStatus;
                    if (null != statusCallback)
                        try {
                            statusCallback(this);
                        } catch { }
                }
            }

            public bool CanStart()
            {
                // Only a request that was never started can start, and Stop and "finished" both
                // move it to Done, so a request runs at most once.
                return OddsMakerDisposition == OddsMakerDisposition.NotStarted;
            }

            public void Start()
            {
                lock (_manager._mutex)
                {
                    OddsMakerDisposition = OddsMakerDisposition.Working;
                    // Dictionary.Add throws if this id is already in the table.
                    _manager._windows.Add(_id, this);
                    // With no connection yet, the request waits in _windows and the next
                    // OnConnection sends it.
                    if (null != _manager._serverConnection)
                        SendRequestNow();
                }
                SendStateChanged();
            }

            public void Stop()
            {
                bool sendStateChanged;
                lock (_manager._mutex)
                {
                    // Only a Working request is removed and cancelled; stopping a NotStarted one
                    // marks it Done with no message and no event.
                    sendStateChanged = OddsMakerDisposition == OddsMakerDisposition.Working;
                    OddsMakerDisposition = OddsMakerDisposition.Done;
                    if (sendStateChanged)
                        _manager._windows.Remove(_id);
                }
                if (sendStateChanged)
                {
                    // The cancel is sent outside the lock on whatever connection is current at
                    // that moment.
                    TalkWithServer serverConnection = _manager._serverConnection;
                    if (null != serverConnection)
                    {
                        serverConnection.SendMessage(
                            TalkWithServer.CreateMessage("command", "oddsmaker_cancel_request", "window_id", _id),
                            (TalkWithServer.Response)null, false);
                    }
                    SendStateChanged();
                }
            }

            public event OddsMakerProgress OddsMakerProgress;
            public event OddsMakerProgressXml OddsMakerProgressXml;
            public event OddsMakerDebug OddsMakerDebug;
            public event OddsMakerCSV OddsMakerCSV;
            public event OddsMakerCSVRow OddsMakerCSVRow;
            public event OddsMakerCsvUrl OddsMakerCsvUrl;
            public event OddsMakerStatus OddsMakerStatus;

            private void SendStateChanged()
            {
                // Exceptions from subscribers are swallowed so a faulty handler cannot break the
                // caller's state change.
                if (null == OddsMakerStatus)
                    return;
                try {
                    OddsMakerStatus(this);
                } catch { }
            }

            public void ProcessServerMessage(XmlNode message)
            {
                // Each TYPE value goes to its own event; a missing TYPE falls to the default case.
                switch (XmlHelper.Property(message, "TYPE", ""))
                {
                    case "progress":
                        // In XML mode the subscriber gets the first child of MESSAGE, otherwise
                        // the raw inner XML as text.
                        if (_request.XmlMode)
                        {
                            var progressXmlCallback = OddsMakerProgressXml;
                            if (null != progressXmlCallback)
                                try {
                                    progressXmlCallback(XmlHelper.Node(XmlHelper.Node(message, "MESSAGE"), 0), this);
                                } catch { }
                        }
                        else
                        {
                            var progressCallback = OddsMakerProgress;
                            if (null != progressCallback)
                                try {
                                    string str = message.InnerXml;
                                    // The text is wrapped as RTF, so an inner "abc" becomes
                                    // "{\rtf\ansiabc}".
                                    str = "{\\rtf\\ansi" + str + "}";
                                    progressCallback(str, this);
                                } catch { }
                        }
                        break;
                    case "finished":
                        bool wasRunning;
                        lock (_manager._mutex)
                        {
                            // A request still NotStarted is marked Done without raising
                            // OddsMakerStatus.
                            wasRunning = OddsMakerDisposition != OddsMakerDisposition.NotStarted;
                            OddsMakerDisposition = OddsMakerDisposition.Done;
                            _manager._windows.Remove(_id);
                        }
                        if (wasRunning)
                            SendStateChanged();
                        break;
                    case "debug":
                        var debugCallback = OddsMakerDebug;
                        if (null != debugCallback)
                            try {
                                debugCallback(message.InnerXml, this);
                            } catch { }
                        break;
                    case "csv_list":
                        var csvListCallback = OddsMakerCSV;
                        if (null != csvListCallback)
                            try {
                                csvListCallback(message.InnerText.Replace("\n", "\r\n"), this);
                            } catch { }
                        break;
                    case "csv_row":
                        lock (_manager._mutex)
                        {
                            // Rows are kept only while a CSV file was requested and its header has
                            // not yet arrived.
                            if (null != _csvData)
                            {
                                string s = message.InnerText.Replace("\n", "\r\n");
                                _csvData.Append(s);
                                var csvRowCallback = OddsMakerCSVRow;
                                // This handler runs while _mutex is held, and unlike the other
                                // events it is not wrapped in a try.
                                if (null != csvRowCallback)
                                    csvRowCallback(s, this);
                            }
                        }
                        break;
                    case "csv_header":
                        StringBuilder collectedRows;
                        lock (_manager._mutex)
                        {
                            // Taking the buffer and clearing it under the lock makes sure the
                            // collected rows are delivered once and no row is added after the
                            // header.
                            collectedRows = _csvData;
                            _csvData = null;
                        }
                        if (null != collectedRows)
                        {
                            var csvCallback = OddsMakerCSV;
                            if (null != csvCallback)
                                try
                                {
                                    // The header is put ahead of the rows collected so far, so
                                    // subscribers get one whole CSV text with \r\n line ends.
                                    csvCallback(message.InnerText.Replace("\n", "\r\n") + collectedRows.ToString(), this);
                                }
                                catch (Exception) { }
                        }
                        break;
                    case "csv_location":
                        var csvUrlCallback = OddsMakerCsvUrl;
                        if (null != csvUrlCallback)
                            try {
                                csvUrlCallback(message.InnerText, this);
                            } catch { }
                        break;
                    default:
                        // Only the most recent unknown message is kept; each new one replaces the
                        // last.
                        _unknownMessageTypeDebug = message;
                        break;
                }
            }

            public OddsMakerDisposition OddsMakerDisposition { get; private set; }

            public string DebugData { get; private set; }

            public string ProgressData { get; private set; }
        }
    }
}
