/*
 * Fetches the configuration catalog from the server for either an alert-conditions or a top-list
 * window, and parses the XML reply. From it, it builds ordered read-only lists and id lookups for
 * alerts, filters, display-only fields, exchanges and symbol lists, plus a keyword search index,
 * category lists and a tree of strategies. LoadFromServer must come first: it stores the
 * connection, type, settings and language, then sends the request, whose reply is handled by
 * Response. Response replaces the tables and calls the onLoaded callback unless Abandon was
 * called. Search relies on the token index that Response fills, and Flip relies on the FLIP
 * properties that Response fills.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.MiscSupport;
using CyleNia.XML;
using ServerFormats = CyleNia.MiscSupport.ServerFormats;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio.Configuration
{
    public class ConfigurationWindowManager
    {
        /// <summary>
        /// Chooses which command LoadFromServerImpl sends, and whether GetStrategyNode builds
        /// TopListStrategy or AlertStrategy objects.
        /// </summary>
        public ConfigurationType ConfigurationType { get; private set; }
        /// <summary>
        /// Called with this manager after a reply has been fully parsed and the manager has not
        /// been abandoned.
        /// </summary>
        public delegate void OnLoaded(ConfigurationWindowManager configurationWindowManager);
        /// <summary>
        /// Every argument is kept in a field, because a resend after an empty reply reuses them
        /// with no new call. A null language falls back to the current thread's UI culture as a
        /// two-letter name, for example "en".
        /// </summary>
        public void LoadFromServer(IConnectionMaster connectionMaster, 
            ConfigurationType configurationType,
            OnLoaded onLoaded = null, 
            string currentSettings = null,
            string language = null,
            bool skipStrategies = false)
        {
            // Marks that a load was asked for; the flag is set while holding a lock on this
            // instance.
            lock (this)
            {
                _loadRequested = true;
            }
            _connectionMaster = connectionMaster;
            ConfigurationType = configurationType;
            _onLoaded = onLoaded;
            CurrentSettingsString = currentSettings;
            if (language == null)
                Language = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
            else
                Language = language;
            _skipStrategies = skipStrategies;
            // Returns as soon as the request is handed to the send manager; Loaded stays false
            // until a reply parses.
            LoadFromServerImpl();
        }
        private IConnectionMaster _connectionMaster;
        private OnLoaded _onLoaded;
        public bool Loaded { get; private set; }
        private bool _loadRequested;
        private bool _skipStrategies;
        /// <summary>
        /// Volatile, so a call to Abandon from another thread is seen when Response checks the
        /// flag.
        /// </summary>
        private volatile bool _abandoned;
        /// <summary>
        /// Does not cancel the request. A later reply is still parsed and still replaces the
        /// tables, but Loaded is not set, no callback runs and no resend happens.
        /// </summary>
        public void Abandon()
        {
            _abandoned = true;
        }
        /// <summary>
        /// Builds a name/value message from the stored fields. AlertConditions sends
        /// edit_config_new with the current settings under "config" and skip_strategies as "1" or
        /// "0". Every other type sends edit_top_list_config with the settings under "settings".
        /// </summary>
        private void LoadFromServerImpl()
        {
            Dictionary<string, byte[]> message;
            if (ConfigurationType == Configuration.ConfigurationType.AlertConditions)
            {
                message = TalkWithServer.CreateMessage(
                    "command",
                    "edit_config_new",
                   "config", CurrentSettingsString,
                   "disabled_supported", "1",
                   "paired_filters", "1",
                   "symbol_list_folders", "1",
                   "language", Language,
                   "skip_strategies", _skipStrategies ? "1" : "0");
            }
            else
            {
                message = TalkWithServer.CreateMessage(
                    "command",
                    "edit_top_list_config",
                   "settings", CurrentSettingsString,
                   "symbol_list_folders", "1",
                   "language", Language);
            }
            // Response is the reply handler, so each reply, including one for a resend, goes
            // through the same parsing.
            _connectionMaster.SendManager.SendMessage(message,
                Response, false);
        }
        /// <summary>
        /// Any exception while parsing, or a reply that is not XML, leaves increment false. The
        /// same request is resent only when no reply body arrived; a reply that fails to parse
        /// is not requested again.
        /// </summary>
        private void Response(byte[] body, object unused)
        {
            XmlNode node;
            bool increment = false;
            try
            {
                // A body that is not XML yields null here, so nothing is replaced and increment
                // stays false.
                XmlDocument top = XmlHelper.Get(body);
                if (top != null)
                {
                    // Three category sets are kept: all items, alerts only and filters only.
                    // Display-only fields feed only the combined set.
                    HashSet<string> categories = new HashSet<string>();
                    HashSet<string> categoriesAlerts = new HashSet<string>();
                    HashSet<string> categoriesFilters = new HashSet<string>();
                    // A fresh index maps each alert or filter object to its search tokens.
                    // Display-only fields get no entry, so Search never returns them.
                    _searchTargets = new Dictionary<object, string[]>();
                    // The lookup tables are cleared for each reply, but Dictionary.Add throws on a
                    // duplicate InternalCode, which makes the whole reply fail.
                    _alertsById.Clear();
                    List<Alert> alertsInOrder = new List<Alert>();
                    // Each section is read from the CONFIG element under the document's first
                    // child.
                    node = top.Node(0).Node("CONFIG").Node("ALERT_TYPES");
                    foreach (XmlNode n in node.Enum())
                    {
                        Alert alert = new Alert(n);
                        alertsInOrder.Add(alert);
                        _alertsById.Add(alert.InternalCode, alert);
                        // FLIP holds the code of the partner item that Flip(AlertStrategy) swaps
                        // this alert for.
                        string flip = n.Property("FLIP");
                        if (flip != null)
                            _alertFlip.Add(alert, flip);
                        string keywords = n.Property("KEYWORDS");
                        // The alert's tokens come from its description, its filter description and
                        // its server keywords, merged and upper-cased.
                        string[] strings = BreakSearchStrings(
                            alert.Description,
                            alert.FilterDescription,
                            keywords);
                        // Tokens wrapped in « » are categories, and they count both overall and
                        // for alerts.
                        AddCategories(strings, categories);
                        AddCategories(strings, categoriesAlerts);
                        _searchTargets[alert] = strings;
                    }
                    // The list is wrapped read-only, so callers can't change the order that Flip
                    // and the UI read.
                    AlertsInOrder = alertsInOrder.AsReadOnly();
                    _filtersById.Clear();
                    {
                        List<Filter> filtersInOrder = new List<Filter>();
                        node = top.Node(0).Node("CONFIG").Node("WINDOW_SPECIFIC_FILTERS");
                        foreach (XmlNode n in node.Enum())
                        {
                            Filter filter = new Filter(n);
                            filtersInOrder.Add(filter);
                            _filtersById.Add(filter.InternalCode, filter);
                            // A filter's FLIP value is an operation character followed by a
                            // partner code, decoded by DecodeFlipFilter.
                            string flip = n.Property("FLIP");
                            if (flip != null)
                                _filterFlip.Add(filter, flip);
                            string keywords = n.Property("KEYWORDS");
                            // Filters use Units in place of the filter description as a token
                            // source.
                            string[] strings = BreakSearchStrings(
                                filter.Description,
                                filter.Units,
                                keywords);
                            AddCategories(strings, categories);
                            AddCategories(strings, categoriesFilters);
                            _searchTargets[filter] = strings;
                        }
                        // Cleared here, before the display-only loop below adds to it.
                        _displayOnlyFieldsById.Clear();
                        FiltersInOrder = filtersInOrder.AsReadOnly();
                    }
                    {
                        List<DisplayOnlyField> displayOnlyFieldsInOrder = new List<DisplayOnlyField>();
                        node = top.Node(0).Node("CONFIG").Node("DISPLAY_ONLY_FIELDS");
                        foreach (XmlNode n in node.Enum())
                        {
                            // Display-only fields add categories only; their tokens are not stored
                            // for Search.
                            DisplayOnlyField filter = new DisplayOnlyField(n);
                            displayOnlyFieldsInOrder.Add(filter);
                            _displayOnlyFieldsById.Add(filter.InternalCode, filter);
                            string keywords = n.Property("KEYWORDS");
                            string[] strings = BreakSearchStrings(
                                filter.Description,
                                keywords);
                            AddCategories(strings, categories);
                        }
                        DisplayOnlyFieldsInOrder = displayOnlyFieldsInOrder.AsReadOnly();
                    }
                    // The two fixed categories are removed before sorting so they can be put back
                    // at the front. Example: {«VOLUME», «ALERT», «PRICE»} sorts to [«PRICE»,
                    // «VOLUME»] and becomes [«ALERT», «FILTER», «PRICE», «VOLUME»]. «FILTER» is
                    // added even when no item carried it.
                    categories.Remove("«ALERT»");
                    categories.Remove("«FILTER»");
                    Categories = OldCodeHelper.ToArray(categories);
                    // The alert-only and filter-only lists drop both fixed categories and never
                    // get them back.
                    categoriesAlerts.Remove("«ALERT»");
                    categoriesAlerts.Remove("«FILTER»");
                    CategoriesAlerts = OldCodeHelper.ToArray(categoriesAlerts);
                    categoriesFilters.Remove("«ALERT»");
                    categoriesFilters.Remove("«FILTER»");
                    CategoriesFilters = OldCodeHelper.ToArray(categoriesFilters);
                    Array.Sort(Categories);
                    {
                        string[] newArray = new string[Categories.Length + 2];
                        newArray[0] = "«ALERT»";
                        newArray[1] = "«FILTER»";
                        Array.Copy(Categories, 0, newArray, 2, Categories.Length);
                        Categories = newArray;
                    }
                    Array.Sort(CategoriesAlerts);
                    Array.Sort(CategoriesFilters);
                    _exchangesById.Clear();
                    {
                        List<Exchange> exchangesInOrder = new List<Exchange>();
                        node = top.Node(0).Node("CONFIG").Node("EXCHANGES");
                        foreach (XmlNode n in node.Enum())
                        {
                            Exchange exchanges = new Exchange(n);
                            exchangesInOrder.Add(exchanges);
                            _exchangesById.Add(exchanges.InternalCode, exchanges);
                        }
                        ExchangesInOrder = exchangesInOrder.AsReadOnly();
                    }
                    _symbolListsById.Clear();
                    {
                        List<SymbolList> symbolListsInOrder = new List<SymbolList>();
                        node = top.Node(0).Node("CONFIG").Node("SYMBOL_LISTS");
                        foreach (XmlNode n in node.Enum())
                        {
                            SymbolList symbolList = new SymbolList(n);
                            symbolListsInOrder.Add(symbolList);
                            _symbolListsById.Add(symbolList.InternalCode, symbolList);
                        }
                        // Kept as a mutable List, unlike the other sections, so AddSymbolList can
                        // insert into it.
                        _symbolListsInOrder = symbolListsInOrder;
                    }
                    // Cleared before the tree is built; GetStrategyNode sets it again for each
                    // STRATEGY marked CURRENT, so the last such node wins.
                    CurrentSettings = null;
                    // GetStrategyNode returns null for a null node, so StrategyTree is null when
                    // no STRATEGIES node is found.
                    StrategyTree = GetStrategyNode(top.Node(0).Node("STRATEGIES"));
                    // Set only after every section has parsed; an exception in any section, such
                    // as a duplicate id in a Dictionary.Add, leaves earlier sections already
                    // replaced but Loaded unchanged.
                    increment = true;
                } // end if Xml conversion succeeded.
            }
            catch (Exception e)
            {
                // The exception is swallowed; the message is kept only in this local.
                String s = e.Message;
            }
            // Checked after parsing, so an abandoned manager still has its tables replaced by this
            // reply.
            if (_abandoned)
                return;
            if (increment)
            {
                Loaded = true;
                if (_onLoaded != null)
                    _onLoaded(this);
            }
            else if (body == null)
            {
                // No body at all resends the same request with the stored parameters, and this
                // repeats for every null body.
                LoadFromServerImpl();
            }
        }
        /// <summary>
        /// Wraps one strategy as a leaf of the strategy tree. Children is null, and the typed
        /// getters return null when the wrapped strategy is of the other kind.
        /// </summary>
        private class PrepairedStrategyNode : StrategyNode
        {
            public PrepairedStrategy _prepairedStrategy;
            public bool IsFolder()
            {
                return false;
            }

            public string Name
            {
                get
                {
                    return _prepairedStrategy.Name;
                }
            }

            public string Description
            {
                get
                {
                    return _prepairedStrategy.Description;
                }
            }

            public string Icon
            {
                get
                {
                    return _prepairedStrategy.Icon;
                }
            }

            public PrepairedStrategy PrepairedStrategy
            {
                get
                {
                    return _prepairedStrategy;
                }
            }

            public AlertStrategy AlertStrategy
            {
                get
                {
                    return _prepairedStrategy as AlertStrategy;
                }
            }

            public TopListStrategy TopListStrategy
            {
                get
                {
                    return _prepairedStrategy as TopListStrategy;
                }
            }

            public IEnumerable<StrategyNode> Children
            {
                get
                {
                    return null;
                }
            }

            public PrepairedStrategyNode(PrepairedStrategy prepairedStrategy)
            {
                _prepairedStrategy = prepairedStrategy;
            }

            /// <summary>
            /// Set by GetStrategyNode from USER_MUST_MODIFY equal to "1".
            /// </summary>
            public bool UserMustModify {get;set;}
        }

        /// <summary>
        /// Tree node for a FOLDER or the STRATEGIES root: it has no strategy, its icon is always
        /// "folder", and UserMustModify is always false.
        /// </summary>
        private class FolderNode : StrategyNode
        {
            public bool IsFolder()
            {
                return true;
            }

            public string Name { get; set; }

            public string Description { get; set; }

            public string Icon
            {
                get
                {
                    return "folder";
                }
            }

            public PrepairedStrategy PrepairedStrategy
            {
                get
                {
                    return null;
                }
            }

            public AlertStrategy AlertStrategy
            {
                get
                {
                    return null;
                }
            }

            public TopListStrategy TopListStrategy
            {
                get
                {
                    return null;
                }
            }

            public IEnumerable<StrategyNode> Children { get; set; }

            /// <summary>
            /// Missing NAME or DESCRIPTION becomes "". Each child XML node goes back through
            /// GetStrategyNode, so nesting recurses; nodes that are neither folders nor strategies
            /// come back null and are skipped.
            /// </summary>
            public FolderNode(XmlNode xml, ConfigurationWindowManager configurationWindowManager)
            {
                Name = xml.Property("NAME", "");
                Description = xml.Property("DESCRIPTION", "");
                List<StrategyNode> children = new List<StrategyNode>();
                foreach (XmlNode node in xml.ChildNodes)
                {
                    StrategyNode child = configurationWindowManager.GetStrategyNode(node);
                    if (null != child)
                        children.Add(child);
                }
                Children = children;
            }

            public bool UserMustModify
            {
                get
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// FOLDER and STRATEGIES become folder nodes and STRATEGY becomes a leaf; any other node,
        /// or null, gives null. A STRATEGY with CURRENT="1" also becomes CurrentSettings.
        /// </summary>
        private StrategyNode GetStrategyNode(XmlNode xml)
        {
            if (null == xml)
                return null;
            if (("FOLDER" == xml.LocalName) || ("STRATEGIES" == xml.LocalName))
            {
                return new FolderNode(xml, this);
            }
            if ("STRATEGY" == xml.LocalName)
            {
                StrategyNode ret;
                PrepairedStrategy prepairedStrategy;
                // Every type other than TopList, AlertConditions included, parses the node as an
                // AlertStrategy.
                if (ConfigurationType == Configuration.ConfigurationType.TopList)
                    prepairedStrategy = new TopListStrategy(xml, this);
                else
                    prepairedStrategy = new AlertStrategy(xml, this);
                PrepairedStrategyNode prepairedStrategyNode = new PrepairedStrategyNode(prepairedStrategy); 
                prepairedStrategyNode.UserMustModify = ("1" == xml.Property("USER_MUST_MODIFY", ""));
                ret = prepairedStrategyNode;
                if ("1" == xml.Property("CURRENT", ""))
                    CurrentSettings = prepairedStrategy;
                return ret;
            }
            return null;
        }

        public string CurrentSettingsString { get; private set; }

        public string Language { get; private set; }

        public StrategyNode StrategyTree { get; private set; }

        public IList<Alert> AlertsInOrder { get; private set; }
        private Dictionary<string, Alert> _alertsById = new Dictionary<string, Alert>();
        /// <summary>
        /// An unknown code returns null. A null code makes the dictionary throw
        /// ArgumentNullException, and the same holds for the other Find methods.
        /// </summary>
        public Alert FindAlert(string internalCode)
        {
            Alert alert;
            _alertsById.TryGetValue(internalCode, out alert);
            return alert;
        }

        public IList<Filter> FiltersInOrder { get; private set; }
        private Dictionary<string, Filter> _filtersById = new Dictionary<string, Filter>();
        public Filter FindFilter(string internalCode)
        {
            Filter filter;
            _filtersById.TryGetValue(internalCode, out filter);
            return filter;
        }

        /// <summary>
        /// The first three characters choose the bound and the rest is the filter code. "MaxPrice"
        /// gives max true and the filter "Price"; "MinPrice" gives max false and "Price"; any other
        /// prefix leaves filter null and max false.
        /// </summary>
        public void FindFilter(string longInternalCode, out Filter filter, out bool max)
        {
            filter = null;
            max = false;
            if (longInternalCode.StartsWith("Max"))
                max = true;
            else if (!longInternalCode.StartsWith("Min"))
                return;
            filter = FindFilter(longInternalCode.Substring(3));
        }

        public IList<DisplayOnlyField> DisplayOnlyFieldsInOrder { get; private set; }
        private Dictionary<string, DisplayOnlyField> _displayOnlyFieldsById = new Dictionary<string, DisplayOnlyField>();
        public DisplayOnlyField FindDisplayOnlyField(string internalCode)
        {
            DisplayOnlyField filter;
            _displayOnlyFieldsById.TryGetValue(internalCode, out filter);
            return filter;
        }

        public IList<Exchange> ExchangesInOrder { get; private set; }
        private Dictionary<string, Exchange> _exchangesById = new Dictionary<string, Exchange>();
        public Exchange FindExchange(string internalCode)
        {
            Exchange exchanges;
            _exchangesById.TryGetValue(internalCode, out exchanges);
            return exchanges;
        }

        /// <summary>
        /// Null until a reply has parsed, and SymbolListsInOrder then returns null too.
        /// </summary>
        private List<SymbolList> _symbolListsInOrder;
        public IList<SymbolList> SymbolListsInOrder
        {
            get
            {
                // A new read-only wrapper is made on each get, over the list that AddSymbolList
                // changes.
                return _symbolListsInOrder?.AsReadOnly();
            }
        }
        private Dictionary<string, SymbolList> _symbolListsById = new Dictionary<string, SymbolList>();
        public SymbolList FindSymbolList(string internalCode)
        {
            SymbolList symbolLists;
            _symbolListsById.TryGetValue(internalCode, out symbolLists);
            return symbolLists;
        }

        /// <summary>
        /// Counts the leading run of lists whose code starts with "SL_0_" and inserts the new list
        /// right after that run. Example: codes [SL_0_a, SL_0_b, X1] give a count of 2, so the list
        /// lands at index 2. It needs a completed load, and a code already in the lookup makes Add
        /// throw before anything is inserted.
        /// </summary>
        public void AddSymbolList(SymbolList list)
        {
            int numFolders = 0;
            foreach(SymbolList currentList in SymbolListsInOrder)
            {
                if(currentList.InternalCode.Substring(0,5) == "SL_0_") {
                    numFolders++;
                } else {
                    break;
                }
            }
            _symbolListsById.Add(list.InternalCode, list);
            _symbolListsInOrder.Insert(numFolders, list);
        }

        /// <summary>
        /// Set while the strategy tree is built, from the STRATEGY node marked CURRENT; null if
        /// none is marked.
        /// </summary>
        public PrepairedStrategy CurrentSettings { get; private set; }

        /// <summary>
        /// Copies the strategy, flips its name, limits and columns through the shared Flip, then
        /// rebuilds Alerts. Each alert is swapped for its FLIP partner when that code is loaded,
        /// and otherwise kept, and its quality moves to the replacement. Example: alert A with FLIP
        /// "B" and quality 5 becomes B with quality 5.
        /// </summary>
        public AlertStrategy Flip(AlertStrategy original)
        {
            AlertStrategy result = new AlertStrategy(original);
            Flip(original, result);
            result.Alerts.Clear();
            result.AlertQuality.Clear();
            foreach(var alert in original.Alerts)
            {
                Alert newAlert = alert;
                if (_alertFlip.ContainsKey(alert))
                {
                    string internalCode = _alertFlip[alert];
                    if (_alertsById.ContainsKey(internalCode))
                        newAlert = _alertsById[internalCode];
                }
                result.Alerts.Add(newAlert);
                if (original.AlertQuality.ContainsKey(alert))
                    result.AlertQuality[newAlert] = original.AlertQuality[alert];
            }
            return result;
        }

        /// <summary>
        /// Also moves the sort to the partner filter. Plus or None keeps BiggestOnTop; Minus,
        /// Percent, Decimal and Ratio invert it, since those transforms reverse the order. Example:
        /// sort by a filter whose FLIP is "-X", biggest on top, becomes sort by X with smallest on
        /// top.
        /// </summary>
        public TopListStrategy Flip(TopListStrategy original)
        {
            TopListStrategy result = new TopListStrategy(original);
            Flip(original, result);
            if (null != original.SortBy)
            {
                FlipType intermediate;
                DecodeFlipFilter(original.SortBy, out intermediate, out result.SortBy);
                if ((intermediate == FlipType.Plus) || (intermediate == FlipType.None))
                    result.BiggestOnTop = original.BiggestOnTop;
                else
                    result.BiggestOnTop = !original.BiggestOnTop;
            }
            return result;
        }

        private enum FlipType { Minus, Percent, Decimal, Ratio, Plus, None };

        /// <summary>
        /// The first character of the filter's FLIP value picks the type and the rest names the
        /// partner. Example: "%Y" gives Percent and filter Y. No FLIP, or an unknown character,
        /// gives None. The partner stays the filter itself when the code is not loaded.
        /// </summary>
        private void DecodeFlipFilter(Filter filter, out FlipType flipType, out Filter partner)
        {
            string rawFlipCode = "";
            if (_filterFlip.ContainsKey(filter))
                rawFlipCode = _filterFlip[filter];
            char commandChar = '\0';
            string internalCode = "";
            if (rawFlipCode.Length > 0)
            {
                commandChar = rawFlipCode[0];
                internalCode = rawFlipCode.Substring(1);
            }
            switch (commandChar)
            {
                case '-':
                    flipType = FlipType.Minus;
                    break;
                case '%':
                    flipType = FlipType.Percent;
                    break;
                case '.':
                    flipType = FlipType.Decimal;
                    break;
                case '/':
                    flipType = FlipType.Ratio;
                    break;
                case '+':
                    flipType = FlipType.Plus;
                    break;
                default:
                    flipType = FlipType.None;
                    break;
            }
            partner = filter;
            if (_filtersById.ContainsKey(internalCode))
                partner = _filtersById[internalCode];
        }

        /// <summary>
        /// Toggles the "Flipped: " prefix, so "Gappers" becomes "Flipped: Gappers" and back. For
        /// each loaded filter, it reads the partner's limits from the original and stores
        /// transformed values under this filter. The new min comes from the partner's max because
        /// each transform reverses order. Example for Minus: partner min 2 and max 5 give min -5
        /// and max -2. Filter columns are replaced by their partners and other columns are kept.
        /// </summary>
        private void Flip(PrepairedStrategy original, PrepairedStrategy result)
        {
            const string FLIPPED = "Flipped: ";
            if (original.WindowName.StartsWith(FLIPPED))
                result.WindowName = original.WindowName.Substring(FLIPPED.Length);
            else
                result.WindowName = FLIPPED + original.WindowName;
            result.MinFilters.Clear();
            result.MaxFilters.Clear();
            foreach (var filter in FiltersInOrder)
            {
                FlipType flipType;
                Filter partner;
                DecodeFlipFilter(filter, out flipType, out partner);
                // An unflippable filter copies its own limits rather than a partner's.
                if(FlipType.None==flipType)
                    partner = filter;
                string partnerMin="";
                if(original.MinFilters.ContainsKey(partner))
                    partnerMin=original.MinFilters[partner];
                string partnerMax = "";
                if (original.MaxFilters.ContainsKey(partner))
                    partnerMax = original.MaxFilters[partner];
                string newMin;
                string newMax;
                switch (flipType)
                {
                    case FlipType.Minus: // -x
                        newMin = ComputeMinusFlip(partnerMax);
                        newMax = ComputeMinusFlip(partnerMin);
                        break;
                    case FlipType.Percent: // 100%-x
                        newMin = ComputePercentFlip(partnerMax);
                        newMax = ComputePercentFlip(partnerMin);
                        break;
                    case FlipType.Decimal: // 1-x
                        newMin = ComputeDecimalFlip(partnerMax);
                        newMax = ComputeDecimalFlip(partnerMin);
                        break;
                    case FlipType.Ratio: // 1/x
                        newMin = ComputeReciprocalFlip(partnerMax);
                        newMax = ComputeReciprocalFlip(partnerMin);
                        break;
                    default:
                        newMin = partnerMin;
                        newMax = partnerMax;
                        break;
                }
                // An empty string means no limit, so a value that fails to parse or convert drops
                // that bound.
                if (newMin != "")
                    result.MinFilters[filter] = newMin;
                if (newMax != "")
                    result.MaxFilters[filter] = newMax;
            }
            result.Columns = new List<IDisplayColumn>();
            foreach (var column in original.Columns)
            {
                if (column is Filter)
                {
                    Filter filter = (Filter)column;
                    FlipType flipType;
                    Filter partner;
                    DecodeFlipFilter(filter, out flipType, out partner);
                    result.Columns.Add(partner);
                }
                else
                {
                    result.Columns.Add(column);
                }
            }
        }

        /// <summary>
        /// Integers are tried first so "3" becomes "-3" rather than a double form. Doubles come
        /// next, and anything that does not parse gives "".
        /// </summary>
        private static string ComputeMinusFlip(string partnerValue)
        {
            int asInt;
            if(ServerFormats.TryParse(partnerValue,out asInt))
            {
                int neg = -asInt;
                return ServerFormats.ToString(neg); //Using ServerFormats is crazy, but it's what the Java app did...FWIW.
            }
            double asDouble;
            if (ServerFormats.TryParse(partnerValue, out asDouble))
            {
                double neg = -asDouble;
                return ServerFormats.ToString(neg);
            }
            return "";
        }

        /// <summary>
        /// Returns 100 minus the value, for example 30 gives 70 and 12.5 gives 87.5; an unparseable
        /// value gives "".
        /// </summary>
        private static string ComputePercentFlip(string partnerValue)
        {
            int asInt;
            if (ServerFormats.TryParse(partnerValue, out asInt))
            {
                int neg = 100 - asInt;
                return ServerFormats.ToString(neg); 
            }
            double asDouble;
            if (ServerFormats.TryParse(partnerValue, out asDouble))
            {
                double neg = 100 - asDouble;
                return ServerFormats.ToString(neg);
            }
            return "";
        }

        /// <summary>
        /// Integer 0 gives "0" and any other integer gives "". A double 0 gives "0", one strictly
        /// between 0 and 1 gives 1 minus the value (0.25 gives 0.75), and anything else gives "".
        /// </summary>
        private static string ComputeDecimalFlip(string partnerValue)
        {
            int asInt;
            if (ServerFormats.TryParse(partnerValue, out asInt))
            {
                if(0==asInt)
                    return "0";
            }
            else
            {
                double asDouble;
                if (ServerFormats.TryParse(partnerValue, out asDouble))
                {
                    if (0.0 == asDouble)
                        return "0";
                    if ((0.0 < asDouble) && (asDouble < 1.0))
                    {
                        double neg = 1 - asDouble;
                        return ServerFormats.ToString(neg);
                    }
                }
            }
            return "";
        }

        /// <summary>
        /// Only values above 0.00001 are inverted, for example 4 gives 0.25; zero, negatives, tiny
        /// values and unparseable text give "".
        /// </summary>
        private static string ComputeReciprocalFlip(string partnerValue)
        {
            double asDouble;
            const double TOO_SMALL = 0.00001;
            if (ServerFormats.TryParse(partnerValue, out asDouble))
            {
                if (TOO_SMALL < asDouble)
                {
                    double flipped = 1 / asDouble;
                    return ServerFormats.ToString(flipped);
                }
            }
            return "";
        }

        /// <summary>
        /// Null until a reply has parsed; Search then hits the NullReferenceException it catches
        /// and returns an empty set.
        /// </summary>
        private Dictionary<object, string[]> _searchTargets;

        /// <summary>
        /// Every pattern must be a prefix of at least one token. Example: tokens {PRICE, CHANGE}
        /// match the query "pri ch", which gives patterns {PRI, CH}. An empty pattern list matches
        /// everything.
        /// </summary>
        private static bool Match(string[] possibleMatches, string[] patterns)
        {
            foreach (var pattern in patterns)
                if (!Match(possibleMatches, pattern))
                    return false;
            return true;
        }

        private static bool Match(string[] possibleMatches, string pattern)
        {
            foreach (var possibleMatch in possibleMatches)
                if (possibleMatch.StartsWith(pattern))
                    return true;
            return false;
        }

        private const char NO_BREAK_SPACE = '\u00A0';

        /// <summary>
        /// Upper-cases the token and adds it. A token of two or more characters that starts and
        /// ends with '.' is a category: ".short.term." becomes «SHORT TERM» with a no-break space
        /// inside. "3.5" stays as it is. The builder is emptied for the next token, and an empty
        /// builder adds nothing, so no token is ever empty.
        /// </summary>
        private static void AddInProgress(StringBuilder inProgress, HashSet<string> pieces)
        {
            if (0 == inProgress.Length)
                return;
            bool isCategory = (1 < inProgress.Length) && ('.' == inProgress[0]) && ('.' == inProgress[inProgress.Length - 1]);
            for (int pos = 0; pos < inProgress.Length; pos++)
            {
                if (isCategory && (inProgress[pos] == '.'))
                    inProgress[pos] = NO_BREAK_SPACE;
                else
                    inProgress[pos] = char.ToUpper(inProgress[pos]);
            }
            if (isCategory)
            {
                inProgress[0] = '«';
                inProgress[inProgress.Length - 1] = '»';
            }
            pieces.Add(inProgress.ToString());
            inProgress.Length = 0;
        }

        /// <summary>
        /// Letters, digits, dots, guillemets and no-break spaces build a token. '$', '%', '/' and
        /// '€' each become a one-character token and end the current one, and any other character
        /// only ends it. Example: "Price ($)" yields PRICE and $.
        /// </summary>
        private static void BreakSearchString(string allTogether, HashSet<string> pieces)
        {
            StringBuilder inProgress = new StringBuilder();
            foreach (char c in allTogether)
            {
                bool storeNow;
                if (Char.IsLetterOrDigit(c)
                    || ('.' == c)
                    || ('«' == c)
                    || ('»' == c)
                    || (NO_BREAK_SPACE == c))
                {
                    storeNow = false;
                    inProgress.Append(c);
                }
                else if (('$' == c)
                    || ('%' == c)
                    || ('/' == c)
                    || ('€' == c))
                {
                    storeNow = true;
                    pieces.Add(c.ToString());
                } 
                else
                {
                    storeNow = true;
                }
                if(storeNow)
                    AddInProgress(inProgress, pieces);
            }
            AddInProgress(inProgress, pieces);
        }

        /// <summary>
        /// Null inputs are skipped; the set merges duplicates, so the returned array has no
        /// duplicates and no defined order.
        /// </summary>
        private static string[] BreakSearchStrings(params string[] strings)
        {
            HashSet<string> pieces = new HashSet<string>();
            foreach (var x in strings)
                if(null!=x)
                    BreakSearchString(x, pieces);
            return OldCodeHelper.ToArray(pieces);
        }

        /// <summary>
        /// Safe to index x[0] here because tokens from AddInProgress are never empty.
        /// </summary>
        private static void AddCategories(string[] keywords, HashSet<string> categories)
        {
            foreach (var x in keywords)
            {
                if ((x[0] == '«') && (x[x.Length - 1] == '»'))
                    categories.Add(x);
            }
        }

        public string[] Categories { get; private set; }

        public string[] CategoriesAlerts { get; private set; }

        public string[] CategoriesFilters { get; private set; }

        /// <summary>
        /// The query goes through the same tokenizer as the index, so case folds and ".alert." or
        /// «ALERT» both match the category. Returns the alert and filter objects whose tokens match
        /// every query token.
        /// </summary>
        public System.Collections.Generic.HashSet<object> Search(params string[] searchFor)
        {
            string[] patterns = BreakSearchStrings(searchFor);
            System.Collections.Generic.HashSet<object> ret = new HashSet<object>();
            try
            {
                foreach (var pair in _searchTargets)
                {
                    if (Match(pair.Value, patterns))
                        ret.Add(pair.Key);
                }
            }
            catch (NullReferenceException)
            {
            }
            return ret;
        }

        /// <summary>
        /// Keyed by object and filled by Response; unlike the id tables, these are not cleared when
        /// a new reply is parsed.
        /// </summary>
        private Dictionary<Alert, string> _alertFlip = new Dictionary<Alert, string>();
        private Dictionary<Filter, string> _filterFlip = new Dictionary<Filter, string>();
    }
}
