// Stand-in for the data server (see Program.cs): the limit alerts service (limit_alert_command).
// A user's alerts are kept in the state folder; each market tick checks the working ones against
// the price and tells the user's listeners.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace DataServerStandIn
{
    /// <summary>
    /// Fields of one alert by their reply names: SYMBOL, ID, CLIENT_ID, PRICE, IS_LONG, LONG_AFTER,
    /// AFTER_HOURS, EXPIRES, INVALID_PRICE, NOTES, MONEY_MACHINE_STRATEGY, TRIGGERED, STATUS,
    /// CREATED, UPDATED. A long alert triggers when the price rises to its price, a short one when
    /// it falls to it (as the create form says); one past EXPIRES becomes EXPIRED, one whose price passes INVALID_PRICE
    /// (below it for a long, above for a short) becomes INVALID.
    /// </summary>
    public class LimitAlerts
    {
        private readonly string _folder;
        private readonly object _mutex = new object();
        private readonly Dictionary<string, List<Dictionary<string, string>>> _byUser = new Dictionary<string, List<Dictionary<string, string>>>();
        private long _lastId;

        public LimitAlerts(string folder)
        {
            _folder = folder;
        }

        private string File(string user)
        {
            return Path.Combine(_folder, "limit_alerts_" + new string((user ?? "").Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray()) + ".xml");
        }

        private List<Dictionary<string, string>> Alerts(string user)
        {
            List<Dictionary<string, string>> alerts;
            if (_byUser.TryGetValue(user ?? "", out alerts))
                return alerts;
            alerts = new List<Dictionary<string, string>>();
            if (System.IO.File.Exists(File(user)))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(File(user));
                foreach (XmlElement alert in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                    alerts.Add(alert.Attributes.Cast<XmlAttribute>().ToDictionary(a => a.Name, a => a.Value));
            }
            foreach (Dictionary<string, string> alert in alerts)
                _lastId = Math.Max(_lastId, long.Parse(alert["ID"], CultureInfo.InvariantCulture));
            _byUser[user ?? ""] = alerts;
            return alerts;
        }

        private void Save(string user)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("LIMIT_ALERTS"));
            foreach (Dictionary<string, string> alert in Alerts(user))
            {
                XmlElement element = Xml.Add(doc.DocumentElement, "A");
                foreach (KeyValuePair<string, string> field in alert)
                    element.SetAttribute(field.Key, field.Value);
            }
            doc.Save(File(user));
        }

        /// <summary>
        /// The option names of la_add_alert (the fields above, in lower case).
        /// </summary>
        private static readonly HashSet<string> OPTIONS = new HashSet<string>
        {
            "symbol", "id", "client_id", "price", "is_long", "long_after", "after_hours", "expires", "invalid_price",
            "notes", "money_machine_strategy", "triggered", "status", "created", "updated"
        };

        /// <summary>
        /// The options of la_add_alert: "key value" pairs, a value in braces being taken whole
        /// (with \{ and \} for braces inside). A name followed at once by another name has an
        /// empty value (the client writes "symbol  price 10" for an empty symbol).
        /// </summary>
        public static Dictionary<string, string> ParseOptions(string options)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            List<string> words = new List<string>();
            List<bool> braced = new List<bool>();
            int i = 0;
            while (i < options.Length)
            {
                if (char.IsWhiteSpace(options[i]))
                {
                    i++;
                    continue;
                }
                StringBuilder word = new StringBuilder();
                braced.Add(options[i] == '{');
                if (options[i] == '{')
                {
                    int depth = 1;
                    for (i++; i < options.Length; i++)
                    {
                        if (options[i] == '\\' && i + 1 < options.Length && (options[i + 1] == '{' || options[i + 1] == '}'))
                            word.Append(options[++i]);
                        else if (options[i] == '{' && ++depth > 0)
                            word.Append('{');
                        else if (options[i] == '}' && --depth == 0)
                        {
                            i++;
                            break;
                        }
                        else
                            word.Append(options[i]);
                    }
                }
                else
                {
                    while (i < options.Length && !char.IsWhiteSpace(options[i]))
                        word.Append(options[i++]);
                }
                words.Add(word.ToString());
            }
            for (int w = 0; w < words.Count; w += 2)
            {
                if (w + 1 < words.Count && !braced[w + 1] && OPTIONS.Contains(words[w]) && OPTIONS.Contains(words[w + 1]))
                {
                    result[words[w--]] = "";
                    continue;
                }
                if (w + 1 < words.Count)
                    result[words[w]] = words[w + 1];
            }
            return result;
        }

        /// <summary>
        /// la_add_alert: a new alert, or with an id of the user's an update of that one. Gives
        /// the alert and whether it is new.
        /// </summary>
        public Dictionary<string, string> Add(string user, string options, out bool created)
        {
            Dictionary<string, string> given = ParseOptions(options);
            lock (_mutex)
            {
                List<Dictionary<string, string>> alerts = Alerts(user);
                string id;
                Dictionary<string, string> alert = given.TryGetValue("id", out id) ? alerts.FirstOrDefault(a => a["ID"] == id) : null;
                created = null == alert;
                string now = Market.TimeT(DateTime.UtcNow).ToString(CultureInfo.InvariantCulture);
                if (created)
                {
                    alert = new Dictionary<string, string>
                    {
                        { "ID", (++_lastId).ToString(CultureInfo.InvariantCulture) },
                        { "CREATED", now },
                        { "STATUS", "WORKING" }
                    };
                    alerts.Add(alert);
                }
                foreach (KeyValuePair<string, string> field in given)
                {
                    if (field.Key == "id" || field.Key == "created" || field.Key == "updated")
                        continue;
                    alert[field.Key.ToUpperInvariant()] = field.Key == "symbol" ? field.Value.ToUpperInvariant() : field.Value;
                }
                alert["UPDATED"] = now;
                Save(user);
                return new Dictionary<string, string>(alert);
            }
        }

        public Dictionary<string, string> Remove(string user, string id)
        {
            lock (_mutex)
            {
                List<Dictionary<string, string>> alerts = Alerts(user);
                Dictionary<string, string> alert = alerts.FirstOrDefault(a => a["ID"] == id);
                if (null != alert)
                {
                    alerts.Remove(alert);
                    Save(user);
                }
                return alert;
            }
        }

        public List<Dictionary<string, string>> All(string user)
        {
            lock (_mutex)
                return Alerts(user).Select(a => new Dictionary<string, string>(a)).ToList();
        }

        /// <summary>
        /// Checks every loaded user's working alerts against the market; gives (user, alert,
        /// message type) for each change.
        /// </summary>
        public List<Tuple<string, Dictionary<string, string>, string>> Check(Market market, DateTime utcNow)
        {
            List<Tuple<string, Dictionary<string, string>, string>> changes = new List<Tuple<string, Dictionary<string, string>, string>>();
            long now = Market.TimeT(utcNow);
            lock (_mutex)
            {
                foreach (KeyValuePair<string, List<Dictionary<string, string>>> user in _byUser)
                {
                    bool changed = false;
                    foreach (Dictionary<string, string> alert in user.Value)
                    {
                        Stock stock;
                        if (Get(alert, "STATUS") != "WORKING" || !market.BySymbol.TryGetValue(Get(alert, "SYMBOL"), out stock))
                            continue;
                        bool isLong = Get(alert, "IS_LONG") != "0";
                        double price = Number(alert, "PRICE"), invalid = Number(alert, "INVALID_PRICE");
                        long expires;
                        string type = null;
                        if (long.TryParse(Get(alert, "EXPIRES"), out expires) && expires > 0 && now > expires)
                        {
                            alert["STATUS"] = "EXPIRED";
                            type = "update";
                        }
                        else if (!double.IsNaN(invalid) && (isLong ? stock.Price < invalid : stock.Price > invalid))
                        {
                            alert["STATUS"] = "INVALID";
                            type = "update";
                        }
                        else if (!double.IsNaN(price) && (isLong ? stock.Price >= price : stock.Price <= price))
                        {
                            alert["STATUS"] = "TRIGGERED";
                            alert["TRIGGERED"] = now.ToString(CultureInfo.InvariantCulture);
                            type = "alert";
                        }
                        if (null == type)
                            continue;
                        alert["UPDATED"] = now.ToString(CultureInfo.InvariantCulture);
                        changes.Add(Tuple.Create(user.Key, new Dictionary<string, string>(alert), type));
                        changed = true;
                    }
                    if (changed)
                        Save(user.Key);
                }
            }
            return changes;
        }

        private static string Get(Dictionary<string, string> alert, string key)
        {
            string value;
            return alert.TryGetValue(key, out value) ? value : "";
        }

        private static double Number(Dictionary<string, string> alert, string key)
        {
            double value;
            return double.TryParse(Get(alert, key), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.NaN;
        }

        /// <summary>
        /// A reply of one type carrying the alerts' fields: one alert as is, several numbered
        /// from 1 after COUNT (status).
        /// </summary>
        public static XmlDocument Message(string type, IList<Dictionary<string, string>> alerts, bool numbered)
        {
            XmlDocument doc;
            XmlElement root = Xml.Root(out doc);
            root.SetAttribute("type", type);
            if (numbered)
                root.SetAttribute("COUNT", alerts.Count.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < alerts.Count; i++)
                foreach (KeyValuePair<string, string> field in alerts[i])
                    root.SetAttribute(field.Key + (numbered ? (i + 1).ToString(CultureInfo.InvariantCulture) : ""), field.Value);
            return doc;
        }
    }
}
