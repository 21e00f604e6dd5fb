// Stand-in for the data server (see Program.cs): what the server keeps for its users, as files
// in its state folder: cloud layouts (cloud.xml), each user's symbol lists (lists_<user>.xml),
// notifications and chart likes, and the use-case log (use_cases.log); and, in memory, the paid
// features a test grants to a user (Grant).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace DataServerStandIn
{
    public class Store
    {
        private readonly string _folder;
        private readonly object _mutex = new object();

        public Store(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        private XmlDocument Load(string file, string rootName)
        {
            XmlDocument doc = new XmlDocument();
            string path = Path.Combine(_folder, file);
            if (File.Exists(path))
                doc.Load(path);
            else
                doc.AppendChild(doc.CreateElement(rootName));
            return doc;
        }

        private void Save(XmlDocument doc, string file)
        {
            doc.Save(Path.Combine(_folder, file));
        }

        private static string SafeUser(string user)
        {
            return new string((user ?? "").Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        }

        // ---- paid features: none unless a test's own call grants them; kept in memory only, never in a file

        private readonly Dictionary<string, KeyValuePair<int, string[]>> _grants = new Dictionary<string, KeyValuePair<int, string[]>>();

        /// <summary>
        /// For tests only: the user's login reply carries ODDSMAKER=oddsMaker and these
        /// authorizations until the server stops.
        /// </summary>
        public void Grant(string user, int oddsMaker, params string[] authorizations)
        {
            lock (_mutex)
                _grants[user] = new KeyValuePair<int, string[]>(oddsMaker, authorizations);
        }

        /// <summary>
        /// The user's account status: ODDSMAKER and an AUTHORIZATIONS child naming each feature
        /// granted ("1"); 0 and none when nothing was granted.
        /// </summary>
        public void AddGrants(string user, XmlElement status)
        {
            KeyValuePair<int, string[]> grant;
            lock (_mutex)
                _grants.TryGetValue(user, out grant);
            status.SetAttribute("ODDSMAKER", grant.Key.ToString());
            XmlElement authorizations = Xml.Add(status, "AUTHORIZATIONS");
            foreach (string feature in grant.Value ?? new string[0])
                authorizations.SetAttribute(feature, "1");
        }

        public void LogUseCase(string user, Dictionary<string, string> fields)
        {
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + user + "\t"
                + string.Join("\t", fields.Where(pair => pair.Key != "command").Select(pair => pair.Key + "=" + pair.Value.Replace('\t', ' ').Replace('\n', ' ')));
            lock (_mutex)
                File.AppendAllText(Path.Combine(_folder, "use_cases.log"), line + Environment.NewLine);
        }

        // ---- cloud layouts: CLOUD/ITEM{@ID @CODE @OWNER @SHORT_DESCRIPTION ... ; text = layout}

        /// <summary>
        /// Saves a layout for the user and gives back its share code.
        /// </summary>
        public string SaveLayout(string user, Request request)
        {
            lock (_mutex)
            {
                XmlDocument doc = Load("cloud.xml", "CLOUD");
                int id = doc.DocumentElement.ChildNodes.OfType<XmlElement>().Select(e => int.Parse(e.GetAttribute("ID"))).DefaultIfEmpty(0).Max() + 1;
                string code = "L" + id.ToString("0000") + Math.Abs((user + id).GetHashCode() % 10000).ToString("0000");
                XmlElement item = Xml.Add(doc.DocumentElement, "ITEM");
                item.SetAttribute("ID", id.ToString());
                item.SetAttribute("CODE", code);
                item.SetAttribute("OWNER", user);
                item.SetAttribute("SHORT_DESCRIPTION", request.Get("short_description"));
                item.SetAttribute("LONG_DESCRIPTION", request.Get("long_description"));
                item.SetAttribute("ICON", request.Get("icon"));
                item.SetAttribute("WINDOW_COUNT", request.Get("window_count"));
                item.SetAttribute("CLEAR_PREVIOUS_LAYOUT", request.Get("clear_previous_layout") == "1" ? "1" : "0");
                item.SetAttribute("FILL_SCREEN", request.Get("fill_screen") == "1" ? "1" : "0");
                item.SetAttribute("FILE_TYPE", request.Get("file_type", "Layout"));
                item.SetAttribute("CREATION", Market.TimeT(DateTime.UtcNow).ToString());
                item.InnerText = request.Get("layout");
                Save(doc, "cloud.xml");
                return code;
            }
        }

        /// <summary>
        /// ROWS with one ROW per layout the user saved (or imported).
        /// </summary>
        public void ListLayouts(string user, XmlElement root)
        {
            lock (_mutex)
            {
                XmlElement rows = Xml.Add(root, "ROWS");
                foreach (XmlElement item in Load("cloud.xml", "CLOUD").DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    if (item.GetAttribute("OWNER") != user)
                        continue;
                    XmlElement row = Xml.Add(rows, "ROW");
                    foreach (XmlAttribute attribute in item.Attributes)
                        if (attribute.Name != "OWNER")
                            row.SetAttribute(attribute.Name, attribute.Value);
                }
            }
        }

        /// <summary>
        /// LAYOUT @CLEAR_PREVIOUS @FILL_SCREEN with the layout as text: by id for its owner, or by
        /// share code for anyone. An unknown one gives an empty LAYOUT.
        /// </summary>
        public void LoadLayout(string user, string id, string code, XmlElement root)
        {
            XmlElement layout = Xml.Add(root, "LAYOUT");
            lock (_mutex)
            {
                XmlElement item = Find(Load("cloud.xml", "CLOUD"), user, id, code);
                if (null == item)
                    return;
                layout.SetAttribute("CLEAR_PREVIOUS", item.GetAttribute("CLEAR_PREVIOUS_LAYOUT"));
                layout.SetAttribute("FILL_SCREEN", item.GetAttribute("FILL_SCREEN"));
                layout.InnerText = item.InnerText;
            }
        }

        private static XmlElement Find(XmlDocument doc, string user, string id, string code)
        {
            foreach (XmlElement item in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                if (id != "" && item.GetAttribute("ID") == id && item.GetAttribute("OWNER") == user)
                    return item;
                if (code != "" && item.GetAttribute("CODE") == code)
                    return item;
            }
            return null;
        }

        /// <summary>
        /// cloud_delete removes the user's layout; cloud_revoke gives it a new share code so the
        /// old one stops working.
        /// </summary>
        public void DeleteOrRevoke(string user, string id, bool delete, XmlElement root)
        {
            lock (_mutex)
            {
                XmlDocument doc = Load("cloud.xml", "CLOUD");
                XmlElement item = Find(doc, user, id, "");
                if (null == item)
                    return;
                if (delete)
                    item.ParentNode.RemoveChild(item);
                else
                    item.SetAttribute("CODE", "R" + Guid.NewGuid().ToString("N").Substring(0, 10));
                Save(doc, "cloud.xml");
                LoadLayoutInto(item, root, delete);
            }
        }

        private static void LoadLayoutInto(XmlElement item, XmlElement root, bool deleted)
        {
            XmlElement layout = Xml.Add(root, "LAYOUT");
            layout.SetAttribute("ID", item.GetAttribute("ID"));
            if (!deleted)
                layout.SetAttribute("CODE", item.GetAttribute("CODE"));
        }

        // ---- symbol lists: LISTS/LIST{@ID @NAME}/SYMBOL{@NAME}

        public void ListOfLists(string user, XmlElement root)
        {
            lock (_mutex)
            {
                XmlElement lists = Xml.Add(root, "LISTS");
                foreach (XmlElement list in Load("lists_" + SafeUser(user) + ".xml", "LISTS").DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    XmlElement copy = Xml.Add(lists, "LIST");
                    copy.SetAttribute("ID", list.GetAttribute("ID"));
                    copy.SetAttribute("NAME", list.GetAttribute("NAME"));
                }
            }
        }

        /// <summary>
        /// update_list: delete_list=1 drops the list; otherwise delete_all=1 empties it, add and
        /// delete (newline-separated symbols) change it, and request_list=1 answers with SYMBOLS.
        /// </summary>
        public void UpdateList(string user, Request request, XmlElement root)
        {
            string file = "lists_" + SafeUser(user) + ".xml";
            lock (_mutex)
            {
                XmlDocument doc = Load(file, "LISTS");
                string id = request.Get("id");
                XmlElement list = doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("ID") == id);
                if (request.Get("delete_list") == "1")
                {
                    if (null != list)
                        doc.DocumentElement.RemoveChild(list);
                    Save(doc, file);
                    return;
                }
                if (null == list)
                {
                    list = Xml.Add(doc.DocumentElement, "LIST");
                    list.SetAttribute("ID", id);
                }
                list.SetAttribute("NAME", request.Get("name", list.GetAttribute("NAME")));
                List<string> symbols = list.ChildNodes.OfType<XmlElement>().Select(e => e.GetAttribute("NAME")).ToList();
                if (request.Get("delete_all") == "1")
                    symbols.Clear();
                foreach (string symbol in Symbols(request.Get("add")))
                    if (!symbols.Contains(symbol))
                        symbols.Add(symbol);
                foreach (string symbol in Symbols(request.Get("delete")))
                    symbols.Remove(symbol);
                list.RemoveAll();
                list.SetAttribute("ID", id);
                list.SetAttribute("NAME", request.Get("name"));
                foreach (string symbol in symbols)
                    Xml.Add(list, "SYMBOL").SetAttribute("NAME", symbol);
                Save(doc, file);
                if (request.Get("request_list") == "1")
                {
                    XmlElement answer = Xml.Add(root, "SYMBOLS");
                    foreach (string symbol in symbols)
                        Xml.Add(answer, "SYMBOL").SetAttribute("NAME", symbol);
                }
            }
        }

        private static IEnumerable<string> Symbols(string text)
        {
            return text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim().ToUpperInvariant()).Where(s => s != "");
        }

        public List<string> ListSymbols(string user, string id)
        {
            lock (_mutex)
            {
                XmlElement list = Load("lists_" + SafeUser(user) + ".xml", "LISTS").DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("ID") == id);
                return null == list ? new List<string>() : list.ChildNodes.OfType<XmlElement>().Select(e => e.GetAttribute("NAME")).ToList();
            }
        }

        // ---- notifications: NOTIFICATIONS/N{@ID @CREATED @SUBJECT @MSG_TYPE @STATUS ...}; a new user
        // starts with a welcome note.

        public List<Dictionary<string, string>> Notifications(string user)
        {
            lock (_mutex)
                return LoadNotifications(user).DocumentElement.ChildNodes.OfType<XmlElement>()
                    .Where(e => e.GetAttribute("STATUS") != "deleted")
                    .Select(e => e.Attributes.Cast<XmlAttribute>().ToDictionary(a => a.Name, a => a.Value)).ToList();
        }

        private XmlDocument LoadNotifications(string user)
        {
            string file = "notifications_" + SafeUser(user) + ".xml";
            bool fresh = !File.Exists(Path.Combine(_folder, file));
            XmlDocument doc = Load(file, "NOTIFICATIONS");
            if (fresh)
            {
                XmlElement welcome = Xml.Add(doc.DocumentElement, "N");
                welcome.SetAttribute("ID", "1");
                welcome.SetAttribute("CREATED", Market.TimeT(DateTime.UtcNow).ToString());
                welcome.SetAttribute("SUBJECT", "Welcome");
                welcome.SetAttribute("MSG_TYPE", "info");
                welcome.SetAttribute("STATUS", "unread");
                welcome.SetAttribute("MSG_TEXT", "You are connected to the data-server stand-in.");
                welcome.SetAttribute("URL", "");
                welcome.SetAttribute("REQUIRES_ACKNOWLEDGEMENT", "0");
                welcome.SetAttribute("ACKNOWLEDGED_DATE", "0");
                Save(doc, file);
            }
            return doc;
        }

        /// <summary>
        /// how is deleted, read or acknowledged.
        /// </summary>
        public void MarkNotification(string user, string id, string how)
        {
            lock (_mutex)
            {
                XmlDocument doc = LoadNotifications(user);
                XmlElement item = doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("ID") == id);
                if (null == item)
                    return;
                if (how == "acknowledged")
                    item.SetAttribute("ACKNOWLEDGED_DATE", Market.TimeT(DateTime.UtcNow).ToString());
                else
                    item.SetAttribute("STATUS", how);
                Save(doc, "notifications_" + SafeUser(user) + ".xml");
            }
        }

        // ---- chart likes: LIKES/LIKE{@SYMBOL @DATE}

        /// <summary>
        /// like "1" or "0" sets or clears the user's like of the symbol; null only asks. Gives the
        /// time_t it was liked, 0 when not liked.
        /// </summary>
        public long Like(string user, string symbol, string like)
        {
            string file = "likes_" + SafeUser(user) + ".xml";
            lock (_mutex)
            {
                XmlDocument doc = Load(file, "LIKES");
                XmlElement item = doc.DocumentElement.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("SYMBOL") == symbol);
                if (like == "1" && null == item)
                {
                    item = Xml.Add(doc.DocumentElement, "LIKE");
                    item.SetAttribute("SYMBOL", symbol);
                    item.SetAttribute("DATE", Market.TimeT(DateTime.UtcNow).ToString());
                    Save(doc, file);
                }
                else if (like == "0" && null != item)
                {
                    doc.DocumentElement.RemoveChild(item);
                    item = null;
                    Save(doc, file);
                }
                return null == item ? 0 : long.Parse(item.GetAttribute("DATE"));
            }
        }

        public void DeleteAllLists(string user)
        {
            lock (_mutex)
                Save(Load("nothing", "LISTS"), "lists_" + SafeUser(user) + ".xml");
        }
    }
}
