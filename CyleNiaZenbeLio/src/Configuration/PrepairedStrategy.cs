using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio.Configuration
{
    /// <summary>
    /// The settings of one window as the config string carries them, the string that
    /// StreamingAlertsManager, TopListManager, TopListRequest and the server read. It is a URL
    /// query: form=1, the alerts (Sh_&lt;code&gt;=on, Q&lt;code&gt;=quality), the filter limits
    /// (Min&lt;code&gt;, Max&lt;code&gt;), the exchanges (&lt;code&gt;=on), the symbol lists
    /// (SL_x_y=on; EntireUniverse=3 when they are excluded; SingleSymbol=X for one symbol), the
    /// window name WN, the columns show0, show1, ... ended by an empty show, col_ver=1, then the
    /// top-list settings (sort, count, omh, hist).
    /// A strategy sent by the server (a STRATEGY element of the configuration reply) carries NAME,
    /// DESCRIPTION, ICON and SETTINGS, its config string, which is read against the lists of the
    /// ConfigurationWindowManager; codes it does not know are dropped.
    /// </summary>
    public abstract class PrepairedStrategy
    {
        /// <summary>
        /// The name in the strategy tree.
        /// </summary>
        public string Name { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        /// <summary>
        /// The title of the window the strategy opens (WN).
        /// </summary>
        public string WindowName { get; set; }
        public Dictionary<Filter, string> MinFilters { get; set; }
        public Dictionary<Filter, string> MaxFilters { get; set; }
        public List<IDisplayColumn> Columns { get; set; }
        public HashSet<Exchange> Exchanges { get; set; }
        public HashSet<SymbolList> SymbolLists { get; set; }
        public SymbolListDisposition SymbolListDisposition { get; set; }
        /// <summary>
        /// The symbol when SymbolListDisposition is SingleSymbol.
        /// </summary>
        public string SingleSymbol { get; set; }

        protected PrepairedStrategy()
        {
            Name = "";
            Description = "";
            Icon = "";
            WindowName = "";
            SingleSymbol = "";
            MinFilters = new Dictionary<Filter, string>();
            MaxFilters = new Dictionary<Filter, string>();
            Columns = new List<IDisplayColumn>();
            Exchanges = new HashSet<Exchange>();
            SymbolLists = new HashSet<SymbolList>();
            SymbolListDisposition = SymbolListDisposition.All;
        }

        /// <summary>
        /// A copy whose lists can be changed without touching the original's.
        /// </summary>
        protected PrepairedStrategy(PrepairedStrategy original)
        {
            Name = original.Name;
            Description = original.Description;
            Icon = original.Icon;
            WindowName = original.WindowName;
            SingleSymbol = original.SingleSymbol;
            MinFilters = new Dictionary<Filter, string>(original.MinFilters);
            MaxFilters = new Dictionary<Filter, string>(original.MaxFilters);
            Columns = new List<IDisplayColumn>(original.Columns);
            Exchanges = new HashSet<Exchange>(original.Exchanges);
            SymbolLists = new HashSet<SymbolList>(original.SymbolLists);
            SymbolListDisposition = original.SymbolListDisposition;
        }

        /// <summary>
        /// Reads a STRATEGY element of the server's configuration reply.
        /// </summary>
        protected PrepairedStrategy(XmlNode node, ConfigurationWindowManager configurationWindowManager)
            : this()
        {
            Load(node.Property("SETTINGS", ""), configurationWindowManager);
            Name = node.PropertyForCulture("NAME", WindowName);
            Description = node.PropertyForCulture("DESCRIPTION", "");
            Icon = node.Property("ICON", "");
        }

        private void Load(string config, ConfigurationWindowManager manager)
        {
            SortedDictionary<int, IDisplayColumn> columns = new SortedDictionary<int, IDisplayColumn>();
            bool excludeLists = false;
            foreach (string pair in config.Split('&'))
            {
                int equals = pair.IndexOf('=');
                if (equals <= 0)
                    continue;
                string key = pair.Substring(0, equals);
                string value = WebUtility.UrlDecode(pair.Substring(equals + 1));
                Filter filter;
                bool max;
                int showIndex;
                if (key == "WN")
                    WindowName = value;
                else if (key == "SingleSymbol")
                    SingleSymbol = value;
                else if (key == "EntireUniverse")
                    excludeLists = value == "3";
                else if (key.StartsWith("show") && int.TryParse(key.Substring(4), NumberStyles.None, CultureInfo.InvariantCulture, out showIndex))
                {
                    IDisplayColumn column = manager.FindFilter(value);
                    if (null == column)
                        column = manager.FindDisplayOnlyField(value);
                    if (null != column)
                        columns[showIndex] = column;
                }
                else if (ReadSetting(key, value, manager))
                {
                }
                else if (null != manager.FindExchange(key))
                {
                    if (value == "on")
                        Exchanges.Add(manager.FindExchange(key));
                }
                else if (null != manager.FindSymbolList(key))
                {
                    if (value == "on")
                        SymbolLists.Add(manager.FindSymbolList(key));
                }
                else
                {
                    manager.FindFilter(key, out filter, out max);
                    if ((null != filter) && (value != ""))
                        (max ? MaxFilters : MinFilters)[filter] = value;
                }
            }
            Columns.AddRange(columns.Values);
            if (SingleSymbol != "")
                SymbolListDisposition = SymbolListDisposition.SingleSymbol;
            else if (excludeLists)
                SymbolListDisposition = SymbolListDisposition.ExcludeThese;
            else if (SymbolLists.Count > 0)
                SymbolListDisposition = SymbolListDisposition.OnlyThese;
        }

        /// <summary>
        /// Reads a key that only this kind of strategy has; false when the key is not one of
        /// them.
        /// </summary>
        protected abstract bool ReadSetting(string key, string value, ConfigurationWindowManager manager);

        /// <summary>
        /// Appends the settings that only this kind of strategy has.
        /// </summary>
        protected abstract void WriteAlerts(StringBuilder config);

        protected abstract void WriteTrailer(StringBuilder config);

        protected static void Append(StringBuilder config, string key, string value)
        {
            config.Append('&');
            config.Append(key);
            config.Append('=');
            config.Append(WebUtility.UrlEncode(value));
        }

        /// <summary>
        /// The config string (the "long form") of these settings.
        /// </summary>
        public string MakeConfigString()
        {
            StringBuilder config = new StringBuilder("form=1");
            WriteAlerts(config);
            foreach (KeyValuePair<Filter, string> limit in MinFilters)
                Append(config, limit.Key.MinCode, limit.Value);
            foreach (KeyValuePair<Filter, string> limit in MaxFilters)
                Append(config, limit.Key.MaxCode, limit.Value);
            foreach (Exchange exchange in Exchanges)
                Append(config, exchange.InternalCode, "on");
            switch (SymbolListDisposition)
            {
                case SymbolListDisposition.OnlyThese:
                    foreach (SymbolList list in SymbolLists)
                        Append(config, list.InternalCode, "on");
                    break;
                case SymbolListDisposition.ExcludeThese:
                    Append(config, "EntireUniverse", "3");
                    foreach (SymbolList list in SymbolLists)
                        Append(config, list.InternalCode, "on");
                    break;
                case SymbolListDisposition.SingleSymbol:
                    Append(config, "SingleSymbol", SingleSymbol);
                    break;
            }
            if (!string.IsNullOrEmpty(WindowName))
                Append(config, "WN", WindowName);
            for (int i = 0; i < Columns.Count; i++)
                Append(config, "show" + i.ToString(CultureInfo.InvariantCulture), Columns[i].InternalCode);
            Append(config, "show" + Columns.Count.ToString(CultureInfo.InvariantCulture), "");
            Append(config, "col_ver", "1");
            WriteTrailer(config);
            return config.ToString();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
