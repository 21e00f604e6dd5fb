using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// One top list asked of the server through an ISendManager: the GUI's way to get a scan or
    /// the quote of a single symbol. Send carries the same top_list_start command as
    /// TopListManager (window_id, long_form, non_filter_columns), plus the request's own fields,
    /// and the replies are the same messages: one element per message under the root, WINDOW =
    /// the id, TYPE = info (the window's columns) or data (the rows). A one-shot request gets one
    /// reply; a streaming one gets a reply for each new scan until the token is cancelled, which
    /// also sends top_list_stop.
    /// Each extra column comes back in the rows under its wire name.
    /// </summary>
    public class TopListRequest
    {
        /// <summary>
        /// Gets the replies of one Send. The calls come on the connection's thread.
        /// </summary>
        public interface Listener
        {
            void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, Token token);
            void OnMetaData(Token token);
            /// <summary>
            /// The link broke or the request failed; nothing more comes for this token. Send the
            /// request again (token.GetRequest().Send) to go on.
            /// </summary>
            void OnDisconnect(Token token);
        }

        /// <summary>
        /// One sent request.
        /// </summary>
        public class Token
        {
            private readonly TopListRequest _request;
            private readonly object _clientInfo;
            private readonly ISendManager _sendManager;
            private readonly Listener _listener;
            private readonly string _windowId;
            private readonly TalkWithServer.CancelToken _cancelToken = new TalkWithServer.CancelToken();
            private volatile TopListInfo _metaData;
            private volatile bool _cancelled;

            internal Token(TopListRequest request, ISendManager sendManager, Listener listener, object clientInfo, string windowId)
            {
                _request = request;
                _sendManager = sendManager;
                _listener = listener;
                _clientInfo = clientInfo;
                _windowId = windowId;
            }

            internal TalkWithServer.CancelToken CancelToken
            {
                get { return _cancelToken; }
            }

            /// <summary>
            /// No more calls reach the listener after this returns (apart from one already under
            /// way). A second call does nothing.
            /// </summary>
            public void Cancel()
            {
                if (_cancelled)
                    return;
                _cancelled = true;
                _sendManager.CancelMessage(_cancelToken);
                if (_request.Streaming)
                    _sendManager.SendMessage(TalkWithServer.CreateMessage("command", "top_list_stop", "window_id", _windowId));
            }

            /// <summary>
            /// The columns and name the server gave, or null before the first info.
            /// </summary>
            public TopListInfo GetMetaData()
            {
                return _metaData;
            }

            public TopListRequest GetRequest()
            {
                return _request;
            }

            public object GetClientInfo()
            {
                return _clientInfo;
            }

            internal void Response(byte[] body, object unused)
            {
                if (_cancelled)
                    return;
                if (null == body)
                {
                    _cancelled = true;
                    _listener.OnDisconnect(this);
                    return;
                }
                foreach (XmlNode message in XmlHelper.Node(XmlHelper.Get(body), 0).Enum())
                {
                    if (_cancelled)
                        return;
                    if (message.Property("WINDOW", "") != _windowId)
                        continue;
                    switch (message.Property("TYPE", ""))
                    {
                        case "info":
                            _metaData = ReadInfo(message);
                            _listener.OnMetaData(this);
                            break;
                        case "data":
                            _listener.OnRowData(ReadRows(message),
                                ServerFormats.DecodeServerTime(message.Property("START_TIME", "")),
                                ServerFormats.DecodeServerTime(message.Property("END_TIME", "")),
                                this);
                            break;
                    }
                }
            }

            private TopListInfo ReadInfo(XmlNode message)
            {
                TopListInfo info = new TopListInfo();
                info.Config = message.Property("SHORT_FORM", _request.MakeConfigString());
                info.WindowName = message.Property("WINDOW_NAME", "");
                info.ServerSort = message.Node("SORT_BY").Property("FIELD", (string)null);
                List<ColumnInfo> columns = new List<ColumnInfo>();
                foreach (XmlNode column in message.Node("COLUMNS").Enum())
                    columns.Add(new ColumnInfo(column));
                info.Columns = columns.AsReadOnly();
                return info;
            }

            /// <summary>
            /// Every attribute of a row becomes a string entry keyed by its name.
            /// </summary>
            private static List<RowData> ReadRows(XmlNode message)
            {
                List<RowData> rows = new List<RowData>();
                foreach (XmlNode row in message.Enum())
                {
                    RowData rowData = new RowData();
                    foreach (XmlAttribute attribute in row.Attributes)
                        rowData.Data[attribute.LocalName] = attribute.Value;
                    rows.Add(rowData);
                }
                return rows;
            }
        }

        /// <summary>
        /// The config string of the scan; null or empty asks for every symbol with no filter.
        /// </summary>
        public string Collaborate { get; set; }
        /// <summary>
        /// Keep sending new scans until cancelled; otherwise one reply.
        /// </summary>
        public bool Streaming { get; set; }
        public bool OutsideMarketHours { get; set; }
        /// <summary>
        /// The server records the config among the user's recent ones.
        /// </summary>
        public bool SaveToMru { get; set; }
        /// <summary>
        /// The server sends no info (columns); the rows carry the extra columns only.
        /// </summary>
        public bool SkipMetaData { get; set; }
        /// <summary>
        /// Only this symbol; null or empty for the whole scan.
        /// </summary>
        public string SingleSymbol { get; set; }
        /// <summary>
        /// At most this many rows; 0 leaves the count of the config.
        /// </summary>
        public int ResultCount { get; set; }
        /// <summary>
        /// Not sent: the GUI stamps it when a reply arrives.
        /// </summary>
        public DateTime LastUpdate { get; set; }
        /// <summary>
        /// A formula that replaces the config's sort; null keeps it.
        /// </summary>
        public string SortFormula { get; set; }
        /// <summary>
        /// A formula every row must pass; null for none.
        /// </summary>
        public string WhereFormula { get; set; }
        /// <summary>
        /// False asks for live values only, without the server's stored data.
        /// </summary>
        public bool UseDatabase { get; set; }
        /// <summary>
        /// The extra columns: wire name to formula. The setter shares the given map.
        /// </summary>
        public Dictionary<string, string> ExtraColumnFormulas { get; set; }

        public TopListRequest()
        {
            UseDatabase = true;
            SaveToMru = true;
            ExtraColumnFormulas = new Dictionary<string, string>();
        }

        /// <summary>
        /// A filter or display field by its code, for example "Price", sent back as c_Price.
        /// </summary>
        public void AddExtraColumn(string internalCode)
        {
            AddExtraColumn(CommonAlertFields.GetFilterWireName(internalCode), "[" + internalCode + "]");
        }

        /// <summary>
        /// A column computed by formula, sent back under wireName. A wire name already added is
        /// replaced.
        /// </summary>
        public void AddExtraColumn(string wireName, string formula)
        {
            ExtraColumnFormulas[wireName] = formula;
        }

        /// <summary>
        /// The fields CommonAlertFields reads from a row: symbol, exchange, company name, price.
        /// </summary>
        public void AddStandardRowDataColumns()
        {
            AddExtraColumn("D_Symbol");
            AddExtraColumn("D_Exch");
            AddExtraColumn("D_Name");
            AddExtraColumn("Price");
        }

        /// <summary>
        /// The long_form: Collaborate with the request's own settings after it, so they win.
        /// </summary>
        private string MakeConfigString()
        {
            StringBuilder config = new StringBuilder(string.IsNullOrEmpty(Collaborate) ? "form=1" : Collaborate);
            if (!string.IsNullOrEmpty(SingleSymbol))
                config.Append("&SingleSymbol=").Append(WebUtility.UrlEncode(SingleSymbol));
            if (ResultCount > 0)
                config.Append("&count=").Append(ResultCount.ToString(CultureInfo.InvariantCulture));
            config.Append("&omh=").Append(OutsideMarketHours ? "1" : "0");
            return config.ToString();
        }

        /// <summary>
        /// The extra columns as a query string: wire name=formula pairs.
        /// </summary>
        private string MakeExtraColumnsString()
        {
            StringBuilder columns = new StringBuilder();
            foreach (KeyValuePair<string, string> column in ExtraColumnFormulas)
            {
                if (columns.Length > 0)
                    columns.Append('&');
                columns.Append(WebUtility.UrlEncode(column.Key)).Append('=').Append(WebUtility.UrlEncode(column.Value));
            }
            return columns.ToString();
        }

        private static long _lastId;

        /// <summary>
        /// Sends the request; each call is a new window on the server with its own token.
        /// </summary>
        public Token Send(ISendManager sendManager, Listener listener, object clientInfo = null)
        {
            string windowId = "TR" + System.Threading.Interlocked.Increment(ref _lastId);
            Token token = new Token(this, sendManager, listener, clientInfo, windowId);
            List<object> message = new List<object>();
            message.Add("command"); message.Add("top_list_start");
            message.Add("window_id"); message.Add(windowId);
            message.Add("long_form"); message.Add(MakeConfigString());
            message.Add("non_filter_columns"); message.Add(1);
            message.Add("extra_columns"); message.Add(MakeExtraColumnsString());
            message.Add("skip_metadata"); message.Add(SkipMetaData);
            message.Add("save_to_mru"); message.Add(SaveToMru);
            message.Add("use_database"); message.Add(UseDatabase);
            if (null != SortFormula)
            {
                message.Add("sort_formula"); message.Add(SortFormula);
            }
            if (null != WhereFormula)
            {
                message.Add("where_formula"); message.Add(WhereFormula);
            }
            sendManager.SendMessage(TalkWithServer.CreateMessage(message.ToArray()),
                token.Response, Streaming, clientInfo, token.CancelToken);
            return token;
        }
    }
}
