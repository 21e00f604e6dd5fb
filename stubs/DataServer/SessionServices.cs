// Stand-in for the data server (see Program.cs): the services the GUI calls besides the data
// library's own commands: images, histogram counts, notifications, indices, chart likes, support
// and resistance, chart candles.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace DataServerStandIn
{
    /// <summary>
    /// The icons the server hands out (download {location, file}): it ships no image files, so
    /// /Alerts/&lt;type&gt;.gif is drawn as an arrow in the alert's direction and /Filters/&lt;code&gt;.gif
    /// as a square with the code's first letter; /Filters/Min&lt;code&gt;.gif and Max&lt;code&gt;.gif of a
    /// numeric code (the column header and config window icons) as a 40x20 button face with the
    /// code, a bar under it for Min and over it for Max. Anything else is an empty body.
    /// </summary>
    public static class Icons
    {
        public static byte[] Get(string location, string file)
        {
            string code = Path.GetFileNameWithoutExtension(file ?? "");
            if (location == "/Filters/" && code.Length > 3 && (code.StartsWith("Min") || code.StartsWith("Max")) && Market.NUMERIC.ContainsKey(code.Substring(3)))
                return Limit(code.Substring(3), code.StartsWith("Min"));
            string[] alert = Market.ALERT_TYPES.FirstOrDefault(type => type[0] == code);
            bool filter = Market.NUMERIC.ContainsKey(code) || Market.TEXT.ContainsKey(code);
            if ((location != "/Alerts/" || null == alert) && (location != "/Filters/" || !filter))
                return new byte[0];
            using (Bitmap bitmap = new Bitmap(16, 16))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.Transparent);
                    if (null != alert)
                    {
                        bool up = alert[1] == "+";
                        Point[] arrow = up
                            ? new[] { new Point(8, 1), new Point(15, 14), new Point(1, 14) }
                            : new[] { new Point(1, 2), new Point(15, 2), new Point(8, 15) };
                        graphics.FillPolygon(up ? Brushes.Green : Brushes.Red, arrow);
                    }
                    else
                    {
                        graphics.FillRectangle(Brushes.SteelBlue, 1, 1, 14, 14);
                        using (Font font = new Font(FontFamily.GenericSansSerif, 7))
                            graphics.DrawString(code.Substring(0, 1), font, Brushes.White, 3, 2);
                    }
                }
                return Gif(bitmap);
            }
        }

        private static byte[] Limit(string code, bool min)
        {
            using (Bitmap bitmap = new Bitmap(40, 20))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                using (Font font = new Font(FontFamily.GenericSansSerif, 7))
                {
                    graphics.Clear(Color.FromArgb(0, 192, 192));
                    graphics.DrawString(code, font, Brushes.Black, new RectangleF(1, 3, 38, 14),
                        new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                    graphics.FillRectangle(Brushes.Black, 8, min ? 16 : 2, 24, 2);
                }
                return Gif(bitmap);
            }
        }

        private static byte[] Gif(Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Gif);
                return stream.ToArray();
            }
        }
    }

    public partial class Session
    {
        private long _indicesId = -1;
        private long _oddsMakerStreamId = -1;
        private long _limitAlertsId = -1;
        private long _quadaRoStreamId = -1;

        /// <summary>
        /// quadaro_command: connect (a stream: authorized, then the account's order, position and
        /// account changes), get_portfolio, new_order, modify_order, cancel_order {order_id},
        /// reset and disconnect. Only a logged-in user has an account.
        /// </summary>
        private void QuadaRoCommand(Request request)
        {
            string answer;
            if (!LoggedIn)
                answer = QuadaRo.Message("server_disconnect", null);
            else
            {
                QuadaRo broker = _server.QuadaRo;
                switch (request.Get("subcommand"))
                {
                    case "connect":
                        _quadaRoStreamId = request.Id;
                        answer = QuadaRo.Message("authorized", null);
                        break;
                    case "get_portfolio":
                        answer = broker.Portfolio(UserName);
                        break;
                    case "new_order":
                        answer = broker.NewOrders(UserName, request.Get("data", "{}"));
                        break;
                    case "modify_order":
                        answer = broker.Modify(UserName, request.Get("data", "{}"));
                        break;
                    case "cancel_order":
                        answer = broker.Cancel(UserName, request.Get("order_id"));
                        break;
                    case "disconnect":
                        _quadaRoStreamId = -1;
                        answer = QuadaRo.Message("ping", null);
                        break;
                    default:
                        answer = QuadaRo.Message("ping", null);
                        break;
                }
            }
            Reply(request.Id, Encoding.UTF8.GetBytes(answer));
        }

        public void QuadaRoMessage(string message)
        {
            long id = _quadaRoStreamId;
            if (id >= 0)
                Reply(id, Encoding.UTF8.GetBytes(message));
        }

        /// <summary>
        /// la_add_listener (a stream: first a status with all the user's alerts, then alert,
        /// update and removed messages), la_remove_listener, la_add_alert {options},
        /// la_remove_alert {id}. True when nothing is to be replied now.
        /// </summary>
        private bool LimitAlertCommand(Request request, XmlElement root)
        {
            if (!LoggedIn)
            {
                root.SetAttribute("type", "error");
                return false;
            }
            switch (request.Get("subcommand"))
            {
                case "la_add_listener":
                    _limitAlertsId = request.Id;
                    Reply(request.Id, LimitAlerts.Message("status", _server.LimitAlerts.All(UserName), true));
                    return true;
                case "la_remove_listener":
                    _limitAlertsId = -1;
                    break;
                case "la_add_alert":
                    bool created;
                    Dictionary<string, string> alert = _server.LimitAlerts.Add(UserName, request.Get("options"), out created);
                    root.SetAttribute("type", "ok");
                    root.SetAttribute("ID", alert["ID"]);
                    _server.TellLimitAlertListeners(UserName, "update", alert);
                    break;
                case "la_remove_alert":
                    Dictionary<string, string> removed = _server.LimitAlerts.Remove(UserName, request.Get("id"));
                    if (null != removed)
                        _server.TellLimitAlertListeners(UserName, "removed", removed);
                    break;
            }
            return false;
        }

        public void LimitAlertMessage(XmlDocument message)
        {
            long id = _limitAlertsId;
            if (id >= 0)
                Reply(id, message);
        }

        /// <summary>
        /// OddsMaker is a paid feature that no account of the stand-in has (login says
        /// ODDSMAKER="0"): a request is answered, then its window gets one progress message
        /// saying so and is finished.
        /// </summary>
        private void OddsMakerRefused(Request request)
        {
            long listen = _oddsMakerStreamId;
            if (listen < 0)
                return;
            const string TEXT = "The OddsMaker is not part of this account.";
            XmlDocument doc;
            XmlElement root = Xml.Root(out doc);
            XmlElement progress = Xml.Add(root, "OM");
            progress.SetAttribute("WINDOW", request.Get("window_id"));
            progress.SetAttribute("TYPE", "progress");
            if (request.Get("xml_mode") == "1")
                Xml.Add(Xml.Add(progress, "MESSAGE"), "TEXT").InnerText = TEXT;
            else
                progress.InnerText = TEXT;
            XmlElement finished = Xml.Add(root, "OM");
            finished.SetAttribute("WINDOW", request.Get("window_id"));
            finished.SetAttribute("TYPE", "finished");
            Reply(listen, doc);
        }

        /// <summary>
        /// FILTERS with one element per numeric column: @CODE, @TOTAL (symbols passing the
        /// config without that column's limits) and one child per value seen, with @LESS (how
        /// many are below it) and @NOT_MORE (how many are at or below it).
        /// </summary>
        private void SymbolCount(Request request, XmlElement root)
        {
            WindowConfig config = Config(request.Get("long_form"));
            XmlElement filters = Xml.Add(root, "FILTERS");
            Market market = _server.Market;
            lock (market.Mutex)
            {
                foreach (string code in Market.NUMERIC.Keys)
                {
                    List<double> values = market.Stocks.Where(stock => config.Matches(stock, code))
                        .Select(stock => Market.Value(stock, code).Value).OrderBy(v => v).ToList();
                    XmlElement filter = Xml.Add(filters, "FILTER");
                    filter.SetAttribute("CODE", code);
                    filter.SetAttribute("TOTAL", values.Count.ToString(CultureInfo.InvariantCulture));
                    foreach (double value in values.Distinct())
                    {
                        XmlElement point = Xml.Add(filter, "POINT");
                        point.SetAttribute("VALUE", value.ToString("R", CultureInfo.InvariantCulture));
                        point.SetAttribute("LESS", values.Count(v => v < value).ToString(CultureInfo.InvariantCulture));
                        point.SetAttribute("NOT_MORE", values.Count(v => v <= value).ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
        }

        /// <summary>
        /// get_notifications lists the user's notifications on the root (COUNT, then ID1,
        /// CREATED1, SUBJECT1, MSG_TYPE1, STATUS1, MSG_TEXT1, URL1, REQUIRES_ACKNOWLEDGEMENT1,
        /// ACKNOWLEDGED_DATE1, ...); mark_notification_deleted|read|acknowledged {id} change one.
        /// </summary>
        private void Notifications(Request request, XmlElement root)
        {
            string subcommand = request.Get("subcommand");
            if (subcommand == "get_notifications")
            {
                List<Dictionary<string, string>> notifications = _server.Store.Notifications(UserName);
                root.SetAttribute("COUNT", notifications.Count.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < notifications.Count; i++)
                    foreach (KeyValuePair<string, string> field in notifications[i])
                        root.SetAttribute(field.Key + (i + 1), field.Value);
            }
            else if (subcommand.StartsWith("mark_notification_"))
                _server.Store.MarkNotification(UserName, request.Get("id"), subcommand.Substring("mark_notification_".Length));
        }

        /// <summary>
        /// The market's indices: one per exchange and one for all, each the average price of its
        /// stocks.
        /// </summary>
        private bool Indices(Request request)
        {
            switch (request.Get("subcommand"))
            {
                case "indices_add_listener":
                    _indicesId = request.Id;
                    SendIndices();
                    return true;
                case "indices_remove_listener":
                    _indicesId = -1;
                    return false;
            }
            return false;
        }

        private void SendIndices()
        {
            long id = _indicesId;
            if (id < 0)
                return;
            XmlDocument doc;
            XmlElement root = Xml.Root(out doc);
            Market market = _server.Market;
            lock (market.Mutex)
            {
                List<IGrouping<string, Stock>> groups = market.Stocks.GroupBy(stock => "ALL")
                    .Concat(market.Stocks.GroupBy(stock => stock.Exchange).OrderBy(group => group.Key)).ToList();
                root.SetAttribute("COUNT", groups.Count.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < groups.Count; i++)
                {
                    string n = (i + 1).ToString(CultureInfo.InvariantCulture);
                    double last = groups[i].Average(stock => stock.Price);
                    double close = groups[i].Average(stock => stock.PreviousClose);
                    double high = groups[i].Average(stock => stock.High);
                    root.SetAttribute("symbol" + n, "$" + groups[i].Key);
                    root.SetAttribute("name" + n, groups[i].Key == "ALL" ? "All stocks" : groups[i].Key + " stocks");
                    root.SetAttribute("last" + n, Market.Format(last));
                    root.SetAttribute("change" + n, Market.Format(last - close));
                    root.SetAttribute("percent_change" + n, Market.Format((last - close) / close * 100));
                    root.SetAttribute("max_change" + n, Market.Format(high - close));
                    root.SetAttribute("max_percent_change" + n, Market.Format((high - close) / close * 100));
                    root.SetAttribute("hidden" + n, "0");
                    root.SetAttribute("order" + n, n);
                }
            }
            Reply(id, doc);
        }

        /// <summary>
        /// heart_status {prototype "symbol X [like 1|0]"}: sets the user's like when asked, and
        /// answers TYPE=heart_status, SYMBOL, LIKED, LIKED_DATE.
        /// </summary>
        private void Heart(Request request, XmlElement root)
        {
            string[] words = request.Get("prototype").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string symbol = "";
            string like = null;
            for (int i = 0; i + 1 < words.Length; i += 2)
            {
                if (words[i] == "symbol")
                    symbol = words[i + 1].ToUpperInvariant();
                else if (words[i] == "like")
                    like = words[i + 1];
            }
            long likedDate = _server.Store.Like(UserName, symbol, like);
            root.SetAttribute("TYPE", "heart_status");
            root.SetAttribute("SYMBOL", symbol);
            root.SetAttribute("LIKED", likedDate > 0 ? "1" : "0");
            root.SetAttribute("LIKED_DATE", likedDate.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// get_next_resistance_support {symbol}, as JSON: the nearest daily high above the price
        /// (resistance) and the nearest daily low below it (support) in the stand-in's bars.
        /// </summary>
        private string SupportResistance(string symbol)
        {
            Market market = _server.Market;
            List<string> levels = new List<string>();
            lock (market.Mutex)
            {
                Stock stock;
                if (market.BySymbol.TryGetValue(symbol ?? "", out stock))
                {
                    Bar resistance = stock.Bars.Where(bar => bar.High > stock.Price).OrderBy(bar => bar.High).FirstOrDefault();
                    Bar support = stock.Bars.Where(bar => bar.Low < stock.Price).OrderByDescending(bar => bar.Low).FirstOrDefault();
                    if (null != resistance)
                        levels.Add(Level(stock, resistance, resistance.High, false));
                    if (null != support)
                        levels.Add(Level(stock, support, support.Low, true));
                }
            }
            return "{\"Data\":[" + string.Join(",", levels) + "],\"Message\":\"\"}";
        }

        private static string Level(Stock stock, Bar bar, double price, bool support)
        {
            string time = bar.Date.AddHours(16).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
            return "{\"Symbol\":\"" + stock.Symbol + "\",\"Description\":\"" + (support ? "Support " : "Resistance ") + Market.Format(price)
                + "\",\"AlertType\":\"" + (support ? "NLP" : "NHP") + "\",\"Price\":" + Market.Format(price)
                + ",\"IsSupport\":" + (support ? "true" : "false") + ",\"AlertTimestamp\":\"" + time + "\",\"From\":\"" + time + "\"}";
        }

        /// <summary>
        /// chart_data / make_and_show {prototype, symbols}: one reply per symbol, the root having
        /// @symbol and @type=result and the candles as CSV text. The prototype "daily {...}" or
        /// "intraday {...}" names the columns ({START ..} {OPEN ..} ...); its second group gives
        /// row_count and minutes_per_candle. Daily candles come from the bars of the data file
        /// plus today's; intraday ones from the live minutes since the server started. Columns
        /// the stand-in does not know stay empty.
        /// </summary>
        private void Candles(Request request)
        {
            List<string> groups = Groups(request.Get("prototype"));
            string kind = request.Get("prototype").Trim().Split(' ', '{')[0];
            List<string> columns = groups.Count > 0 ? Groups(groups[0]).Select(g => g.Trim().Split(' ', '{')[0]).ToList() : new List<string>();
            if (columns.Count == 0)
                columns = new List<string> { "START", "END", "OPEN", "HIGH", "LOW", "CLOSE", "VOLUME" };
            Dictionary<string, string> settings = new Dictionary<string, string>();
            if (groups.Count > 1)
            {
                string[] words = groups[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i + 1 < words.Length; i += 2)
                    settings[words[i]] = words[i + 1];
            }
            int rows, minutes;
            if (!settings.ContainsKey("row_count") || !int.TryParse(settings["row_count"], out rows))
                rows = int.TryParse(request.Get("row_count"), out rows) ? rows : 100;
            if (!settings.ContainsKey("minutes_per_candle") || !int.TryParse(settings["minutes_per_candle"], out minutes) || minutes < 1)
                minutes = 1;
            Market market = _server.Market;
            foreach (string symbol in request.Get("symbols").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                XmlDocument doc;
                XmlElement root = Xml.Root(out doc);
                root.SetAttribute("symbol", symbol);
                Stock stock;
                lock (market.Mutex)
                {
                    if (!market.BySymbol.TryGetValue(symbol, out stock))
                        root.SetAttribute("type", "error");
                    else
                    {
                        root.SetAttribute("type", "result");
                        List<Bar> bars = kind == "intraday" ? Pack(stock.Minutes, minutes) : Daily(stock);
                        root.InnerText = Csv(columns, bars.Skip(Math.Max(0, bars.Count - rows)).ToList(), kind == "intraday" ? TimeSpan.FromMinutes(minutes) : TimeSpan.FromHours(6.5));
                    }
                }
                Reply(request.Id, doc);
            }
        }

        private static List<Bar> Daily(Stock stock)
        {
            List<Bar> result = stock.Bars.Select(bar => new Bar { Date = DateTime.SpecifyKind(bar.Date.AddHours(14.5), DateTimeKind.Utc), Open = bar.Open, High = bar.High, Low = bar.Low, Close = bar.Close, Volume = bar.Volume }).ToList();
            DateTime today = DateTime.SpecifyKind(DateTime.UtcNow.Date.AddHours(14.5), DateTimeKind.Utc);
            result.Add(new Bar { Date = today, Open = stock.Open, High = stock.High, Low = stock.Low, Close = stock.Price, Volume = stock.Volume });
            return result;
        }

        private static List<Bar> Pack(List<Bar> minutes, int size)
        {
            List<Bar> result = new List<Bar>();
            foreach (Bar minute in minutes)
            {
                DateTime start = new DateTime(minute.Date.Ticks - minute.Date.Ticks % (TimeSpan.TicksPerMinute * size), DateTimeKind.Utc);
                Bar bar = result.Count == 0 ? null : result[result.Count - 1];
                if (null == bar || bar.Date != start)
                {
                    bar = new Bar { Date = start, Open = minute.Open, High = minute.High, Low = minute.Low };
                    result.Add(bar);
                }
                bar.High = Math.Max(bar.High, minute.High);
                bar.Low = Math.Min(bar.Low, minute.Low);
                bar.Close = minute.Close;
                bar.Volume += minute.Volume;
            }
            return result;
        }

        private static string Csv(List<string> columns, List<Bar> bars, TimeSpan length)
        {
            StringBuilder csv = new StringBuilder(string.Join(",", columns)).Append('\n');
            for (int i = 0; i < bars.Count; i++)
            {
                Bar bar = bars[i];
                List<Bar> before = bars.Skip(Math.Max(0, i - 20)).Take(Math.Min(i, 20)).ToList();
                csv.Append(string.Join(",", columns.Select(column =>
                {
                    switch (column)
                    {
                        case "START": return Market.TimeT(bar.Date).ToString(CultureInfo.InvariantCulture);
                        case "END": return Market.TimeT(bar.Date + length).ToString(CultureInfo.InvariantCulture);
                        case "OPEN": return Market.Format(bar.Open);
                        case "HIGH": return Market.Format(bar.High);
                        case "LOW": return Market.Format(bar.Low);
                        case "CLOSE": return Market.Format(bar.Close);
                        case "VOLUME": return bar.Volume.ToString(CultureInfo.InvariantCulture);
                        case "AVG_VOLUME": return before.Count == 0 ? "" : Math.Round(before.Average(b => (double)b.Volume)).ToString(CultureInfo.InvariantCulture);
                        default: return "";
                    }
                }))).Append('\n');
            }
            return csv.ToString();
        }

        /// <summary>
        /// The contents of each top-level {...} group of the text.
        /// </summary>
        private static List<string> Groups(string text)
        {
            List<string> result = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < (text ?? "").Length; i++)
            {
                if (text[i] == '{')
                {
                    if (depth == 0)
                        start = i + 1;
                    depth++;
                }
                else if (text[i] == '}' && depth > 0)
                {
                    depth--;
                    if (depth == 0)
                        result.Add(text.Substring(start, i - start));
                }
            }
            return result;
        }
    }
}
