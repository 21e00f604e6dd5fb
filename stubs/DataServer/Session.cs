// Stand-in for the data server (see Program.cs): one client connection. Each request is answered
// from the request itself and the server's market and store; streams (login, history_listen,
// top_list_listen, traditional alerts) get more replies as the market moves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Xml;

namespace DataServerStandIn
{
    public partial class Session
    {
        private class AlertWindow
        {
            public WindowConfig Config;
            public long LastId;
            public List<Alert> Historical = new List<Alert>();
        }

        private class TopWindow
        {
            public WindowConfig Config;
            /// <summary>
            /// The request replies go to: the top_list_start itself (TopListRequest), or -1 for
            /// the top_list_listen channel (TopListManager's TL windows).
            /// </summary>
            public long ReplyId = -1;
            public bool Streaming = true;
            public bool SkipMetaData;
        }

        private class Subscription
        {
            public long Id;
            public string Category;
            public long LastId;
        }

        /// <summary>
        /// get_alerts is answered at once when alerts wait, otherwise within this many seconds
        /// (the client gives up after 12).
        /// </summary>
        private const int ALERT_POLL_SECONDS = 4;

        private readonly Server _server;
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly object _writeMutex = new object();
        private readonly object _mutex = new object();
        public string UserName { get; private set; }
        public bool LoggedIn { get; private set; }
        private long _loginStreamId = -1;
        private long _historyStreamId = -1;
        private long _topListStreamId = -1;
        private long _alertPollId = -1;
        private DateTime _alertPollSince;
        private readonly Dictionary<string, AlertWindow> _alertWindows = new Dictionary<string, AlertWindow>();
        private readonly Dictionary<string, TopWindow> _topWindows = new Dictionary<string, TopWindow>();
        private readonly List<Subscription> _subscriptions = new List<Subscription>();
        private int _ticks;

        public Session(Server server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                Request request;
                while (null != (request = Wire.Read(_stream)))
                {
                    if (request.Kind == Request.CANCEL)
                        Cancel(request.Id);
                    else
                        Handle(request);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                Close();
            }
        }

        public void Close()
        {
            _server.Remove(this);
            try
            {
                _client.Close();
            }
            catch
            {
            }
        }

        private WindowConfig Config(string config)
        {
            return new WindowConfig(config, id => _server.Store.ListSymbols(UserName, id));
        }

        private void Reply(long id, XmlDocument doc)
        {
            Reply(id, Xml.Bytes(doc));
        }

        private void Reply(long id, byte[] body)
        {
            try
            {
                lock (_writeMutex)
                    Wire.WriteReply(_stream, id, body);
            }
            catch (Exception)
            {
                Close();
            }
        }

        private void Handle(Request request)
        {
            XmlDocument doc;
            XmlElement root = Xml.Root(out doc);
            string command = request.Get("command");
            Market market = _server.Market;
            switch (command)
            {
                case "login":
                    Login(request, root);
                    break;
                case "confirm_login":
                case "ping":
                case "performance_monitor_message":
                case "execution_message":
                    break;
                case "get_alerts":
                    lock (_mutex)
                    {
                        _alertPollId = request.Id;
                        _alertPollSince = DateTime.UtcNow;
                    }
                    PollAlerts(false);
                    return;
                case "set_config_info":
                    if (request.Get("long_history") == "1")
                    {
                        // Replies itself: the STATUS first, then the alerts on history_listen.
                        History(request, doc, root);
                        return;
                    }
                    AddAlertWindow(request, root);
                    break;
                case "remove_config_info":
                    lock (_mutex)
                        _alertWindows.Remove(request.Get("window_id"));
                    break;
                case "history_listen":
                    _historyStreamId = request.Id;
                    return;
                case "top_list_listen":
                    _topListStreamId = request.Id;
                    return;
                case "top_list_start":
                    {
                        TopWindow window = new TopWindow { Config = Config(request.Get("long_form")) };
                        string id = request.Get("window_id");
                        window.Config.AddExtraColumns(request.Get("extra_columns"));
                        window.SkipMetaData = request.Get("skip_metadata") == "1";
                        // TopListManager's windows (TL<n>) answer on the listen channel and keep
                        // streaming; a TopListRequest is answered on its own id, once unless it
                        // was sent streaming.
                        if (request.Kind == Request.STREAMING || !id.StartsWith("TL"))
                        {
                            window.ReplyId = request.Id;
                            window.Streaming = request.Kind == Request.STREAMING && !window.Config.OneAnswer;
                        }
                        lock (_mutex)
                            _topWindows[id] = window;
                        SendTopList(id, window, !window.SkipMetaData);
                    }
                    return;
                case "top_list_stop":
                    lock (_mutex)
                        _topWindows.Remove(request.Get("window_id"));
                    break;
                case "general_info":
                    GeneralInfo(root);
                    break;
                case "edit_config_new":
                case "edit_top_list_config":
                    EditConfig(root, command == "edit_config_new" ? request.Get("config") : request.Get("settings"), command == "edit_top_list_config");
                    break;
                case "get_profile":
                    {
                        XmlElement profile = Xml.Add(root, "PROFILE");
                        profile.SetAttribute("SYMBOL", request.Get("symbol"));
                        Stock stock;
                        if (market.BySymbol.TryGetValue(request.Get("symbol"), out stock))
                        {
                            profile.SetAttribute("COUNTRY", stock.Country);
                            profile.SetAttribute("WEBSITE", stock.Website);
                            profile.InnerText = stock.Summary;
                        }
                    }
                    break;
                case "symbol_details":
                    {
                        XmlElement details = Xml.Add(root, "SYMBOL");
                        details.SetAttribute("SYMBOL", request.Get("symbol"));
                        Stock stock;
                        if (market.BySymbol.TryGetValue(request.Get("symbol"), out stock))
                        {
                            details.SetAttribute("EXCHANGE", stock.Exchange);
                            details.SetAttribute("COMPANY_NAME", stock.Name);
                        }
                    }
                    break;
                case "get_insiders":
                    {
                        XmlElement insiders = Xml.Add(root, "INSIDERS");
                        foreach (XmlElement trade in market.Insiders)
                            if (string.Equals(trade.GetAttribute("SYMBOL"), request.Get("symbol"), StringComparison.OrdinalIgnoreCase))
                                insiders.AppendChild(doc.ImportNode(trade, true));
                    }
                    break;
                case "get_list_of_lists":
                    _server.Store.ListOfLists(UserName, root);
                    break;
                case "update_list":
                    _server.Store.UpdateList(UserName, request, root);
                    break;
                case "delete_all_lists":
                    _server.Store.DeleteAllLists(UserName);
                    break;
                case "cloud_list":
                    _server.Store.ListLayouts(UserName, root);
                    break;
                case "cloud_load":
                    _server.Store.LoadLayout(UserName, request.Get("id"), "", root);
                    break;
                case "cloud_import":
                    _server.Store.LoadLayout(UserName, "", request.Get("code"), root);
                    break;
                case "cloud_delete":
                case "cloud_revoke":
                    _server.Store.DeleteOrRevoke(UserName, request.Get("id"), command == "cloud_delete", root);
                    break;
                case "save_to_cloud":
                    if (!LoggedIn || _server.IsDemo(UserName))
                        root.SetAttribute("ERROR", "Log in with your own account to save to the cloud.");
                    else
                        root.SetAttribute("CODE", _server.Store.SaveLayout(UserName, request));
                    break;
                case "record_use_case":
                    _server.Store.LogUseCase(UserName, request.Fields);
                    break;
                case "ai_feed_command":
                    // The AI service is a paid feature: the stand-in offers no segments, no
                    // strategies and no trade history, and its update stream stays silent.
                    switch (request.Get("subcommand"))
                    {
                        case "ai_segments":
                            Xml.Add(root, "SEGMENTS");
                            break;
                        case "ai_trade_history":
                            root.SetAttribute("type", "ai_history");
                            root.SetAttribute("count", "0");
                            break;
                        case "ai_subscribe":
                            return;
                    }
                    break;
                case "download":
                    Reply(request.Id, _server.Download(request.Get("location"), request.Get("file")));
                    return;
                case "symbol_count_request":
                    SymbolCount(request, root);
                    break;
                case "notification_command":
                    Notifications(request, root);
                    break;
                case "indices_command":
                    if (Indices(request))
                        return;
                    break;
                case "heart_command":
                    Heart(request, root);
                    break;
                case "alerts_service_command":
                    Reply(request.Id, Encoding.UTF8.GetBytes(SupportResistance(request.Get("symbol"))));
                    return;
                case "haltresume":
                case "haltresume_command":
                    // Trading halts: nothing halts in the stand-in's market, so the listener hears
                    // nothing until it is cancelled.
                    if (request.Get("subcommand") == "haltresume_add_listener")
                        return;
                    break;
                case "oddsmaker_listen":
                    _oddsMakerStreamId = request.Id;
                    return;
                case "oddsmaker_new_request":
                    OddsMakerRefused(request);
                    break;
                case "oddsmaker_cancel_request":
                    break;
                case "limit_alert_command":
                    if (LimitAlertCommand(request, root))
                        return;
                    break;
                case "market_explorer":
                    // Market Explorer is a subscription the stand-in's accounts do not have: no
                    // windows, and a subscription is told it is unauthorized.
                    if (request.Get("subcommand") == "me_get_windows")
                    {
                        root.SetAttribute("type", "windows");
                        root.SetAttribute("cnt", "0");
                    }
                    else if (request.Get("subcommand") == "me_subscribe_window")
                    {
                        root.SetAttribute("type", "unauthorized");
                        root.SetAttribute("error_msg", "Market Explorer is not included in this account.");
                        root.SetAttribute("url", "");
                    }
                    break;
                case "quadaro_command":
                    QuadaRoCommand(request);
                    return;
                case "candles_command":
                    Candles(request);
                    return;
                case "traditional_alerts_command":
                    if (request.Get("subcommand") == "subscribe")
                    {
                        lock (_mutex)
                        {
                            long last = market.Alerts.Count == 0 ? 0 : market.Alerts[market.Alerts.Count - 1].Id;
                            _subscriptions.Add(new Subscription { Id = request.Id, Category = request.Get("category"), LastId = last });
                        }
                        return;
                    }
                    goto default;
                default:
                    XmlElement error = Xml.Add(root, "ERROR");
                    error.SetAttribute("COMMAND", command);
                    error.InnerText = "Unknown command.";
                    break;
            }
            Reply(request.Id, doc);
        }

        private void Cancel(long id)
        {
            lock (_mutex)
            {
                _subscriptions.RemoveAll(subscription => subscription.Id == id);
                if (_historyStreamId == id)
                    _historyStreamId = -1;
                if (_topListStreamId == id)
                    _topListStreamId = -1;
                foreach (string window in _topWindows.Where(pair => pair.Value.ReplyId == id).Select(pair => pair.Key).ToList())
                    _topWindows.Remove(window);
                if (_indicesId == id)
                    _indicesId = -1;
                if (_limitAlertsId == id)
                    _limitAlertsId = -1;
                if (_oddsMakerStreamId == id)
                    _oddsMakerStreamId = -1;
                if (_quadaRoStreamId == id)
                    _quadaRoStreamId = -1;
            }
        }

        /// <summary>
        /// An account from the data file with its password is "good" (with no OddsMaker and no
        /// other paid feature unless a test granted them, Store.Grant); an unknown name is "bad
        /// username", a wrong password "bad password". A good login tells the user's older session
        /// "another user".
        /// </summary>
        private void Login(Request request, XmlElement root)
        {
            _loginStreamId = request.Id;
            string user = request.Get("username");
            Account account = _server.Market.Accounts.FirstOrDefault(a => a.UserName == user);
            XmlElement status = Xml.Add(root, "ACCOUNT_STATUS");
            if (null == account)
            {
                status.SetAttribute("STATE", "bad username");
                return;
            }
            if (!account.AnyPassword && account.Password != request.Get("password"))
            {
                status.SetAttribute("STATE", "bad password");
                return;
            }
            status.SetAttribute("STATE", "good");
            status.SetAttribute("NEXT_PAYMENT", account.NextPayment);
            _server.Store.AddGrants(user, status);
            UserName = user;
            LoggedIn = true;
            XmlElement restart = Xml.Add(root, "RESTART");
            restart.SetAttribute("LAST_ID", _server.LastAlertId().ToString(CultureInfo.InvariantCulture));
            restart.SetAttribute("KEY", Guid.NewGuid().ToString("N"));
            restart.SetAttribute("SEQUENCE", "1");
            if (!account.AnyPassword)
                _server.LoggedIn(this);
        }

        /// <summary>
        /// Another session logged in to this account: this one is told on its login stream.
        /// </summary>
        public void AnotherUser()
        {
            LoggedIn = false;
            if (_loginStreamId < 0)
                return;
            XmlDocument doc;
            XmlElement root = Xml.Root(out doc);
            Xml.Add(root, "ACCOUNT_STATUS").SetAttribute("STATE", "another user");
            Reply(_loginStreamId, doc);
        }

        private void GeneralInfo(XmlElement root)
        {
            XmlElement types = Xml.Add(root, "ALERT_TYPES");
            foreach (string[] type in Market.ALERT_TYPES)
            {
                XmlElement alert = Xml.Add(types, type[0]);
                alert.SetAttribute("DIRECTION", type[1]);
                alert.SetAttribute("DESCRIPTION", type[2]);
            }
            XmlElement exchanges = Xml.Add(root, "EXCHANGES");
            foreach (string exchange in _server.Market.Stocks.Select(s => s.Exchange).Distinct().OrderBy(e => e))
            {
                XmlElement element = Xml.Add(exchanges, "EXCHANGE");
                element.SetAttribute("CODE", exchange);
                element.SetAttribute("DESCRIPTION", exchange);
                element.SetAttribute("SHORT_NAME", exchange);
            }
            lock (_server.Market.Mutex)
            {
                if (_server.Market.Alerts.Count > 0)
                    Xml.Add(root, "OLDEST_ALERT").SetAttribute("TIME", _server.Market.Alerts[0].TimeT.ToString(CultureInfo.InvariantCulture));
            }
            Xml.Add(Xml.Add(root, "OM_DAY_COUNT"), "COUNT").SetAttribute("DAYS", _server.Market.Stocks[0].Bars.Count.ToString());
        }

        /// <summary>
        /// The choices of the configuration window: alert types, filters, display-only fields,
        /// exchanges and the user's symbol lists, and a few strategies, the settings sent coming
        /// back as the CURRENT one.
        /// </summary>
        private void EditConfig(XmlElement root, string current, bool topList)
        {
            XmlElement config = Xml.Add(root, "CONFIG");
            XmlElement types = Xml.Add(config, "ALERT_TYPES");
            foreach (string[] type in Market.ALERT_TYPES)
            {
                XmlElement alert = Xml.Add(types, type[0]);
                alert.SetAttribute("CODE", type[0]);
                alert.SetAttribute("DESCRIPTION", type[2]);
                alert.SetAttribute("DIRECTION", type[1]);
                alert.SetAttribute("FLIP", Flip(type[0]));
                alert.SetAttribute("KEYWORDS", ".alert.");
            }
            XmlElement filters = Xml.Add(config, "WINDOW_SPECIFIC_FILTERS");
            foreach (KeyValuePair<string, string[]> numeric in Market.NUMERIC)
            {
                XmlElement filter = Xml.Add(filters, "F");
                filter.SetAttribute("CODE", numeric.Key);
                filter.SetAttribute("DESCRIPTION", numeric.Value[0]);
                filter.SetAttribute("UNITS", numeric.Value[2]);
                filter.SetAttribute("KEYWORDS", ".filter.");
            }
            XmlElement fields = Xml.Add(config, "DISPLAY_ONLY_FIELDS");
            foreach (KeyValuePair<string, string> text in Market.TEXT)
            {
                XmlElement field = Xml.Add(fields, "F");
                field.SetAttribute("CODE", text.Key);
                field.SetAttribute("DESCRIPTION", text.Value);
            }
            XmlElement exchanges = Xml.Add(config, "EXCHANGES");
            foreach (string exchange in _server.Market.Stocks.Select(s => s.Exchange).Distinct().OrderBy(e => e))
            {
                XmlElement element = Xml.Add(exchanges, "E");
                element.SetAttribute("CODE", "X_" + exchange);
                element.SetAttribute("DESCRIPTION", exchange);
            }
            XmlDocument listsDoc;
            XmlElement listsRoot = Xml.Root(out listsDoc);
            _server.Store.ListOfLists(UserName, listsRoot);
            XmlElement symbolLists = Xml.Add(config, "SYMBOL_LISTS");
            foreach (XmlElement list in listsRoot.FirstChild.ChildNodes)
            {
                XmlElement element = Xml.Add(symbolLists, "L");
                element.SetAttribute("ID", list.GetAttribute("ID"));
                element.SetAttribute("OWNER", "0");
                element.SetAttribute("NAME", list.GetAttribute("NAME"));
            }
            XmlElement folder = Xml.Add(Xml.Add(root, "STRATEGIES"), "FOLDER");
            folder.SetAttribute("NAME", topList ? "Top lists" : "Alerts");
            folder.SetAttribute("DESCRIPTION", "Strategies of the stand-in server.");
            string[][] strategies = topList
                ? new[] { new[] { "Biggest gainers", "form=1&sort=MaxFCP&count=25&show0=D_Symbol&show1=Price&show2=FCP&show3=TV&show4=&col_ver=1&WN=Biggest+gainers" },
                          new[] { "Most active", "form=1&sort=MaxTV&count=25&show0=D_Symbol&show1=Price&show2=TV&show3=RV&show4=&col_ver=1&WN=Most+active" } }
                : new[] { new[] { "New highs and lows", "form=1&Sh_NHP=on&Sh_NLP=on&show0=D_Symbol&show1=Price&show2=FCP&show3=&col_ver=1&WN=Highs+and+lows" },
                          new[] { "Crossing the close", "form=1&Sh_CAC=on&Sh_CBC=on&show0=D_Symbol&show1=Price&show2=FCD&show3=&col_ver=1&WN=Crossing+the+close" } };
            foreach (string[] strategy in strategies)
            {
                XmlElement element = Xml.Add(folder, "STRATEGY");
                element.SetAttribute("NAME", strategy[0]);
                element.SetAttribute("DESCRIPTION", strategy[0]);
                element.SetAttribute("SETTINGS", strategy[1]);
            }
            if (!string.IsNullOrEmpty(current))
            {
                XmlElement element = Xml.Add(folder, "STRATEGY");
                element.SetAttribute("NAME", "Current settings");
                element.SetAttribute("SETTINGS", current);
                element.SetAttribute("CURRENT", "1");
            }
        }

        private static string Flip(string code)
        {
            switch (code)
            {
                case "NHP": return "NLP";
                case "NLP": return "NHP";
                case "CAC": return "CBC";
                default: return "CAC";
            }
        }

        private static void AddStatus(XmlElement root, WindowConfig config, string cookie)
        {
            XmlElement status = Xml.Add(root, "STATUS");
            status.SetAttribute("SHORT_FORM", config.ShortForm);
            status.SetAttribute("WINDOW_NAME", config.WindowName);
            Xml.Add(status, "CLIENT_COOKIE").SetAttribute("VALUE", cookie);
            config.AddColumns(status, true);
        }

        private void AddAlertWindow(Request request, XmlElement root)
        {
            AlertWindow window = new AlertWindow { Config = Config(request.Get("long_form")) };
            Market market = _server.Market;
            lock (market.Mutex)
            {
                window.LastId = market.Alerts.Count == 0 ? 0 : market.Alerts[market.Alerts.Count - 1].Id;
                if (request.Get("skip_history") != "1")
                {
                    window.Historical = market.Alerts.Where(alert => window.Config.Matches(alert, market.BySymbol[alert.Symbol]))
                        .Reverse().Take(20).ToList();
                }
            }
            lock (_mutex)
                _alertWindows[request.Get("window_id")] = window;
            AddStatus(root, window.Config, request.Get("window_id"));
        }

        private static void AddAlert(XmlElement parent, Alert alert, Stock stock, WindowConfig config, bool historical)
        {
            XmlElement row = Xml.Add(parent, "ALERT");
            row.SetAttribute("ID", alert.Id.ToString(CultureInfo.InvariantCulture));
            row.SetAttribute("TYPE", alert.Type);
            row.SetAttribute("DESCRIPTION", alert.Description);
            row.SetAttribute("ALT_DESCRIPTION", alert.AltDescription);
            row.SetAttribute("TIME", alert.TimeT.ToString(CultureInfo.InvariantCulture));
            config.AddFields(row, stock);
            row.SetAttribute("c_D_Time", row.GetAttribute("TIME"));
            row.SetAttribute("PRICE", Market.Format(alert.Price));
            if (historical)
                row.SetAttribute("HISTORICAL", "1");
        }

        /// <summary>
        /// Answers the waiting get_alerts when any window has alerts, or when force is set.
        /// </summary>
        private void PollAlerts(bool force)
        {
            XmlDocument doc;
            XmlElement root = Xml.Root(out doc);
            XmlElement data = Xml.Add(root, "DATA");
            long pollId;
            bool any = false;
            Market market = _server.Market;
            lock (market.Mutex)
            {
                lock (_mutex)
                {
                    pollId = _alertPollId;
                    if (pollId < 0)
                        return;
                    foreach (KeyValuePair<string, AlertWindow> pair in _alertWindows)
                    {
                        AlertWindow window = pair.Value;
                        List<Alert> fresh = market.Alerts.Where(alert => alert.Id > window.LastId && window.Config.Matches(alert, market.BySymbol[alert.Symbol])).ToList();
                        if (fresh.Count == 0 && window.Historical.Count == 0)
                            continue;
                        XmlElement element = Xml.Add(data, "WINDOW");
                        element.SetAttribute("ID", pair.Key);
                        // Newest first; the client turns each batch round.
                        foreach (Alert alert in Enumerable.Reverse(fresh))
                            AddAlert(element, alert, market.BySymbol[alert.Symbol], window.Config, false);
                        foreach (Alert alert in window.Historical)
                            AddAlert(element, alert, market.BySymbol[alert.Symbol], window.Config, true);
                        window.Historical.Clear();
                        if (market.Alerts.Count > 0)
                            window.LastId = market.Alerts[market.Alerts.Count - 1].Id;
                        any = true;
                    }
                    if (!any && !force && (DateTime.UtcNow - _alertPollSince).TotalSeconds < ALERT_POLL_SECONDS)
                        return;
                    _alertPollId = -1;
                }
                if (market.Alerts.Count > 0)
                    Xml.Add(root, "RESTART").SetAttribute("LAST_ID", market.Alerts[market.Alerts.Count - 1].Id.ToString(CultureInfo.InvariantCulture));
            }
            Reply(pollId, doc);
        }

        /// <summary>
        /// set_config_info with long_history=1: the STATUS reply, then on history_listen the
        /// matching alerts, newest first, from long_history_start_time (or before
        /// long_history_start_id) back to long_history_end_time, at most long_history_max_count;
        /// RESTART names where to go on when more are left.
        /// </summary>
        private void History(Request request, XmlDocument statusDoc, XmlElement root)
        {
            string windowId = request.Get("window_id");
            WindowConfig config = Config(request.Get("long_form"));
            AddStatus(root, config, windowId);
            long startTime, endTime, startId;
            int maxCount;
            bool hasStart = long.TryParse(request.Get("long_history_start_time"), out startTime);
            bool hasEnd = long.TryParse(request.Get("long_history_end_time"), out endTime);
            bool hasStartId = long.TryParse(request.Get("long_history_start_id"), out startId);
            if (!int.TryParse(request.Get("long_history_max_count"), out maxCount) || maxCount < 1)
                maxCount = 1000;
            XmlDocument doc;
            XmlElement listenRoot = Xml.Root(out doc);
            XmlElement alerts = Xml.Add(listenRoot, "HISTORY");
            alerts.SetAttribute("WINDOW", windowId);
            alerts.SetAttribute("TYPE", "alerts");
            Market market = _server.Market;
            lock (market.Mutex)
            {
                List<Alert> matching = market.Alerts.Where(alert =>
                        (!hasStartId || alert.Id < startId)
                        && (!hasStart || alert.TimeT <= startTime)
                        && (!hasEnd || alert.TimeT >= endTime)
                        && config.Matches(alert, market.BySymbol[alert.Symbol]))
                    .Reverse().ToList();
                List<Alert> page = matching.Take(maxCount).ToList();
                foreach (Alert alert in page)
                    AddAlert(alerts, alert, market.BySymbol[alert.Symbol], config, true);
                alerts.SetAttribute("RESTART", matching.Count > page.Count ? page[page.Count - 1].Id.ToString(CultureInfo.InvariantCulture) : "");
            }
            XmlElement finished = Xml.Add(listenRoot, "HISTORY");
            finished.SetAttribute("WINDOW", windowId);
            finished.SetAttribute("TYPE", "finished");
            long listen = _historyStreamId;
            Reply(request.Id, statusDoc);
            if (listen >= 0)
                Reply(listen, doc);
        }

        private void SendTopList(string windowId, TopWindow window, bool withInfo)
        {
            long listen = window.ReplyId >= 0 ? window.ReplyId : _topListStreamId;
            if (listen < 0)
                return;
            XmlDocument doc;
            XmlElement root = Xml.Root(out doc);
            WindowConfig config = window.Config;
            if (withInfo)
            {
                XmlElement info = Xml.Add(root, "TL");
                info.SetAttribute("WINDOW", windowId);
                info.SetAttribute("TYPE", "info");
                info.SetAttribute("SHORT_FORM", config.ShortForm);
                info.SetAttribute("WINDOW_NAME", config.WindowName);
                Xml.Add(info, "CLIENT_COOKIE").SetAttribute("VALUE", windowId);
                if (config.SortCode != "")
                    Xml.Add(info, "SORT_BY").SetAttribute("FIELD", "c_" + config.SortCode);
                config.AddColumns(info, false);
            }
            XmlElement data = Xml.Add(root, "TL");
            data.SetAttribute("WINDOW", windowId);
            data.SetAttribute("TYPE", "data");
            string now = Market.TimeT(DateTime.UtcNow).ToString(CultureInfo.InvariantCulture);
            data.SetAttribute("START_TIME", now);
            data.SetAttribute("END_TIME", now);
            Market market = _server.Market;
            lock (market.Mutex)
            {
                foreach (Stock stock in config.TopList(market.Stocks))
                    config.AddFields(Xml.Add(data, "ROW"), stock);
            }
            if (config.OneAnswer || !window.Streaming)
            {
                data.SetAttribute("DONE", "1");
                lock (_mutex)
                    _topWindows.Remove(windowId);
            }
            Reply(listen, doc);
        }

        /// <summary>
        /// Called once a second by the server after the market moved.
        /// </summary>
        public void OnTick()
        {
            _ticks++;
            PollAlerts(false);
            if (_ticks % 2 == 0)
            {
                SendIndices();
                List<KeyValuePair<string, TopWindow>> windows;
                lock (_mutex)
                    windows = _topWindows.ToList();
                foreach (KeyValuePair<string, TopWindow> pair in windows)
                    SendTopList(pair.Key, pair.Value, false);
            }
            SendTraditionalAlerts();
        }

        /// <summary>
        /// Each subscription gets the new alerts of its category (an alert type code, or "all")
        /// as URL-encoded rows.
        /// </summary>
        private void SendTraditionalAlerts()
        {
            List<KeyValuePair<long, string>> messages = new List<KeyValuePair<long, string>>();
            Market market = _server.Market;
            lock (market.Mutex)
            {
                lock (_mutex)
                {
                    foreach (Subscription subscription in _subscriptions)
                    {
                        foreach (Alert alert in market.Alerts.Where(a => a.Id > subscription.LastId))
                        {
                            if (subscription.Category != "all" && subscription.Category != alert.Type)
                                continue;
                            Stock stock = market.BySymbol[alert.Symbol];
                            messages.Add(new KeyValuePair<long, string>(subscription.Id, string.Join("&", new[]
                            {
                                "symbol=" + Uri.EscapeDataString(stock.Symbol),
                                "type=" + alert.Type,
                                "description=" + Uri.EscapeDataString(alert.Description),
                                "time=" + alert.TimeT,
                                "price=" + Market.Format(alert.Price),
                                "high=" + Market.Format(stock.High),
                                "low=" + Market.Format(stock.Low),
                                "prev_close=" + Market.Format(stock.PreviousClose),
                                "tvol=" + stock.Volume,
                                "advol=" + stock.AverageVolume
                            })));
                        }
                        if (market.Alerts.Count > 0)
                            subscription.LastId = market.Alerts[market.Alerts.Count - 1].Id;
                    }
                }
            }
            foreach (KeyValuePair<long, string> message in messages)
                Reply(message.Key, Encoding.UTF8.GetBytes(message.Value));
        }
    }
}
