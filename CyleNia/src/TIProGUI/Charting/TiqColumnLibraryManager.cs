using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.Charting
{
    /// <summary>
    /// The library of TIQ indicators the server offers for charts, fetched once per session and
    /// shared by every chart. ColumnLibraryReceived is raised (on the connection's thread) each
    /// time the library is ready, also at once when it already was. Whether the user may edit
    /// indicator definitions (IsIndicatorAdmin) comes from the server's reply only.
    /// </summary>
    public class TiqColumnLibraryManager
    {
        private static readonly object _instanceLock = new object();
        private static TiqColumnLibraryManager _instance;

        private readonly object _mutex = new object();
        private List<TiqColumn> _library;
        private bool _requestPending;
        private bool _isIndicatorAdmin;

        public event ColumnLibraryReceivedHandler ColumnLibraryReceived;

        public static TiqColumnLibraryManager Instance()
        {
            lock (_instanceLock)
            {
                if (_instance == null)
                    _instance = new TiqColumnLibraryManager();
                return _instance;
            }
        }

        /// <summary>
        /// Asks the server for the library unless it is already here or on its way. With the
        /// library here, ColumnLibraryReceived is raised straight away.
        /// </summary>
        public void LoadIndicatorLibrary()
        {
            lock (_mutex)
            {
                if (_library == null)
                {
                    if (_requestPending)
                        return;
                    IConnectionMaster connectionMaster = GuiEnvironment.FindConnectionMaster("");
                    if (connectionMaster == null)
                        return;
                    _requestPending = true;
                    var message = TalkWithServer.CreateMessage("command", "tiq_command", "subcommand", "column_library");
                    connectionMaster.SendManager.SendMessage(message, LibraryResponse);
                    return;
                }
            }
            ColumnLibraryReceived?.Invoke();
        }

        /// <summary>
        /// The reply holds the indicators as attributes with an index suffix (id0, name0, id1,
        /// …), possibly spread over several nodes, and indicator_admin on its top node.
        /// </summary>
        private void LibraryResponse(byte[] body, object clientId)
        {
            var library = new List<TiqColumn>();
            bool isAdmin = false;
            if (body != null)
            {
                XmlDocument document = XmlHelper.Get(body);
                XmlNode top = document == null ? null : XmlHelper.Node(document, 0);
                if (top != null)
                {
                    isAdmin = XmlHelper.Property(top, "indicator_admin", false);
                    library.AddRange(Read(top));
                    foreach (XmlNode child in top.ChildNodes)
                        library.AddRange(Read(child));
                }
            }
            lock (_mutex)
            {
                _requestPending = false;
                // A failed request leaves no library, so the next load asks again.
                if (body == null)
                    return;
                _library = library;
                _isIndicatorAdmin = isAdmin;
            }
            ColumnLibraryReceived?.Invoke();
        }

        private static IEnumerable<TiqColumn> Read(XmlNode node)
        {
            if (node.Attributes == null)
                yield break;
            for (int index = 0; node.Attributes["id" + index] != null; index++)
            {
                var column = new TiqColumn();
                column.RestoreFromServer(node, index);
                yield return column;
            }
        }

        /// <summary>
        /// The library's top-level indicators (children are reached through LinkChildIndicators);
        /// with filterHiddenIndicators only those that can be charted.
        /// </summary>
        public List<TiqColumn> GetIndicatorLibrary(bool filterHiddenIndicators = false)
        {
            lock (_mutex)
            {
                if (_library == null)
                    return new List<TiqColumn>();
                return _library.Where(x => x.ParentId == null && (!filterHiddenIndicators || x.Chartable)).ToList();
            }
        }

        public bool IsIndicatorAdmin()
        {
            lock (_mutex)
                return _isIndicatorAdmin;
        }

        /// <summary>
        /// Gives the indicator copies of its library children (ParentId equal to its Id), each with
        /// Parent set so the child resolves with the parent's parameters. Children it already has
        /// are kept.
        /// </summary>
        public void LinkChildIndicators(TiqColumn indicator)
        {
            if (indicator == null)
                return;
            List<TiqColumn> children;
            lock (_mutex)
            {
                if (_library == null)
                    return;
                children = _library.Where(x => x.ParentId.HasValue && x.ParentId.Value == indicator.Id).ToList();
            }
            foreach (var child in children)
            {
                if (indicator.ChildIndicators.Any(x => x.Id == child.Id))
                    continue;
                TiqColumn copy = child.DeepCopy();
                copy.Parent = indicator;
                indicator.ChildIndicators.Add(copy);
            }
        }

        /// <summary>
        /// The indicator's column in the chart data request, written like the fixed columns:
        /// " {NAME {{formula}}}", with the parameters filled in.
        /// </summary>
        public string GetIndicatorCode(TiqColumn indicator)
        {
            if (indicator == null || string.IsNullOrEmpty(indicator.Code))
                return "";
            return " {" + indicator.ResolvedReferenceName() + " {{" + indicator.ResolvedCode() + "}}}";
        }
    }
}
