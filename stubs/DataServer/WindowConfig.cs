// Stand-in for the data server (see Program.cs): reads a window's config string (long_form) and
// applies it to the market: filters, exchanges, alert types, sort, count and shown columns.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace DataServerStandIn
{
    /// <summary>
    /// A config is a URL query string such as
    /// form=1&amp;sort=MaxFCP&amp;count=25&amp;MinPrice=1&amp;X_NYSE=on&amp;WN=Gainers&amp;show0=D_Symbol&amp;show1=Price.
    /// Min&lt;code&gt;/Max&lt;code&gt; bound a numeric column, X_&lt;exchange&gt;=on picks an exchange (none
    /// picked means all), SL_0_&lt;id&gt;=on picks one of the user's symbol lists (with EntireUniverse=3
    /// the lists are left out instead), SingleSymbol=&lt;symbol&gt; keeps one symbol,
    /// Sh_&lt;alert type&gt;=on picks alert types (none picked means all), sort=Max&lt;code&gt; puts the
    /// biggest first and sort=Min&lt;code&gt; the smallest, count caps the rows, showN names the
    /// columns, WN the window, hist=1 asks for one answer instead of a stream.
    /// </summary>
    public class WindowConfig
    {
        public readonly List<KeyValuePair<string, string>> Pairs = new List<KeyValuePair<string, string>>();
        public readonly Dictionary<string, double> Minimum = new Dictionary<string, double>();
        public readonly Dictionary<string, double> Maximum = new Dictionary<string, double>();
        public readonly HashSet<string> Exchanges = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> ListIds = new List<string>();
        public HashSet<string> ListSymbols;
        public bool ExcludeLists;
        public string SingleSymbol;
        /// <summary>
        /// Extra row fields: wire name to the code whose value it carries.
        /// </summary>
        public readonly Dictionary<string, string> ExtraColumns = new Dictionary<string, string>();
        public readonly HashSet<string> AlertTypes = new HashSet<string>();
        public readonly List<string> Shown = new List<string>();
        public string SortCode = "";
        public bool BiggestFirst = true;
        public int Count = 100;
        public string WindowName = "";
        public bool OneAnswer;
        public string ShortForm;

        /// <summary>
        /// listSymbols gives the symbols of one of the user's lists by id.
        /// </summary>
        public WindowConfig(string config, Func<string, IEnumerable<string>> listSymbols = null)
        {
            SortedDictionary<int, string> shows = new SortedDictionary<int, string>();
            foreach (string part in (config ?? "").Split('&'))
            {
                if (part == "")
                    continue;
                int equals = part.IndexOf('=');
                string key = Unescape(equals < 0 ? part : part.Substring(0, equals));
                string value = equals < 0 ? "" : Unescape(part.Substring(equals + 1));
                if (value == "")
                    continue;
                Pairs.Add(new KeyValuePair<string, string>(key, value));
                double number;
                int index;
                if (key == "sort")
                {
                    BiggestFirst = !value.StartsWith("Min");
                    SortCode = value.StartsWith("Min") || value.StartsWith("Max") ? value.Substring(3) : value;
                }
                else if (key == "count" && int.TryParse(value, out index))
                    Count = Math.Max(1, Math.Min(1000, index));
                else if (key == "WN")
                    WindowName = value;
                else if (key == "hist")
                    OneAnswer = value == "1";
                else if (key.StartsWith("show") && int.TryParse(key.Substring(4), out index))
                    shows[index] = value;
                else if (key.StartsWith("X_") && value == "on")
                    Exchanges.Add(key.Substring(2));
                else if (key.StartsWith("SL_0_") && value == "on")
                    ListIds.Add(key.Substring(5));
                else if (key == "EntireUniverse")
                    ExcludeLists = value == "3";
                else if (key == "SingleSymbol")
                    SingleSymbol = value;
                else if (key.StartsWith("Sh_") && value == "on")
                    AlertTypes.Add(key.Substring(3));
                else if ((key.StartsWith("Min") || key.StartsWith("Max")) && Market.NUMERIC.ContainsKey(key.Substring(3))
                    && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                    (key.StartsWith("Min") ? Minimum : Maximum)[key.Substring(3)] = number;
            }
            Shown.AddRange(shows.Values);
            if (ListIds.Count > 0 && null != listSymbols)
                ListSymbols = new HashSet<string>(ListIds.SelectMany(listSymbols), StringComparer.OrdinalIgnoreCase);
            if (Shown.Count == 0)
                Shown.AddRange(new[] { "D_Symbol", "Price", "FCP", "TV" });
            // The short form keeps only the settings that mean something, in the order given.
            ShortForm = string.Join("&", Pairs.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));
        }

        private static string Unescape(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }

        public bool Matches(Stock stock)
        {
            return Matches(stock, null);
        }

        /// <summary>
        /// Like Matches, leaving out the limits on one column (for symbol_count_request).
        /// </summary>
        public bool Matches(Stock stock, string ignoredCode)
        {
            if (Exchanges.Count > 0 && !Exchanges.Contains(stock.Exchange))
                return false;
            if (!string.IsNullOrEmpty(SingleSymbol))
            {
                if (!string.Equals(SingleSymbol, stock.Symbol, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            else if (null != ListSymbols && ListSymbols.Contains(stock.Symbol) == ExcludeLists)
                return false;
            foreach (KeyValuePair<string, double> bound in Minimum)
                if (bound.Key != ignoredCode && Market.Value(stock, bound.Key) < bound.Value)
                    return false;
            foreach (KeyValuePair<string, double> bound in Maximum)
                if (bound.Key != ignoredCode && Market.Value(stock, bound.Key) > bound.Value)
                    return false;
            return true;
        }

        /// <summary>
        /// extra_columns of a TopListRequest: a query string of wire name = formula, the formula
        /// [CODE] being the value of that column (other formulas give an empty value).
        /// </summary>
        public void AddExtraColumns(string query)
        {
            foreach (KeyValuePair<string, string> pair in new WindowConfig(query).Pairs)
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(pair.Key, "^[A-Za-z_][A-Za-z0-9_]*$"))
                    continue;
                string formula = pair.Value.Trim();
                ExtraColumns[pair.Key] = formula.StartsWith("[") && formula.EndsWith("]") ? formula.Substring(1, formula.Length - 2) : "";
            }
        }

        public bool Matches(Alert alert, Stock stock)
        {
            return (AlertTypes.Count == 0 || AlertTypes.Contains(alert.Type)) && Matches(stock);
        }

        /// <summary>
        /// The matching stocks, sorted and cut to Count.
        /// </summary>
        public List<Stock> TopList(IEnumerable<Stock> stocks)
        {
            List<Stock> result = stocks.Where(Matches).ToList();
            if (Market.NUMERIC.ContainsKey(SortCode))
            {
                result = (BiggestFirst
                    ? result.OrderByDescending(stock => Market.Value(stock, SortCode))
                    : result.OrderBy(stock => Market.Value(stock, SortCode))).ThenBy(stock => stock.Symbol).ToList();
            }
            return result.Take(Count).ToList();
        }

        /// <summary>
        /// The alert's own fields an alert window may show beside a stock's: the time, sent as
        /// c_D_Time in time_t like the row's TIME.
        /// </summary>
        public static readonly Dictionary<string, string> ALERT_TEXT = new Dictionary<string, string> { { "D_Time", "Time" } };

        /// <summary>
        /// Whether the server has the column: codes it does not know (the client's own columns, such
        /// as Multi-Strategy's StrategyName) are left out of COLUMNS and the rows.
        /// </summary>
        public static bool Known(string code, bool alerts)
        {
            return Market.NUMERIC.ContainsKey(code) || Market.TEXT.ContainsKey(code) || (alerts && ALERT_TEXT.ContainsKey(code));
        }

        /// <summary>
        /// COLUMNS with one element per shown code the server knows, named by its wire name
        /// c_&lt;code&gt;. TEXT_HEADER is a flag: text columns have no icon and show their
        /// description; numeric ones show the filter icon (download Min&lt;code&gt;.gif).
        /// </summary>
        public void AddColumns(XmlElement parent, bool alerts)
        {
            XmlElement columns = Xml.Add(parent, "COLUMNS");
            foreach (string code in Shown.Where(code => Known(code, alerts)).Distinct())
            {
                XmlElement column = Xml.Add(columns, "c_" + code);
                column.SetAttribute("CODE", code);
                string[] numeric;
                string text;
                if (Market.NUMERIC.TryGetValue(code, out numeric))
                {
                    column.SetAttribute("DESCRIPTION", numeric[0]);
                    column.SetAttribute("FORMAT", code == "Price" ? "p" : numeric[1]);
                    column.SetAttribute("UNITS", numeric[2]);
                }
                else
                {
                    column.SetAttribute("DESCRIPTION", Market.TEXT.TryGetValue(code, out text) ? text : ALERT_TEXT[code]);
                    column.SetAttribute("TEXT_HEADER", "1");
                }
            }
        }

        /// <summary>
        /// The fields every row carries, then c_&lt;code&gt; for each shown stock column.
        /// </summary>
        public void AddFields(XmlElement row, Stock stock)
        {
            row.SetAttribute("SYMBOL", stock.Symbol);
            row.SetAttribute("EXCHANGE", stock.Exchange);
            row.SetAttribute("c_D_Symbol", stock.Symbol);
            row.SetAttribute("c_D_Name", stock.Name);
            row.SetAttribute("c_Price", Market.Text(stock, "Price"));
            foreach (string code in Shown)
                if (Known(code, false))
                    row.SetAttribute("c_" + code, Market.Text(stock, code));
            foreach (KeyValuePair<string, string> extra in ExtraColumns)
                row.SetAttribute(extra.Key, Market.Text(stock, extra.Value));
        }
    }

    public static class Xml
    {
        public static XmlElement Root(out XmlDocument doc)
        {
            doc = new XmlDocument();
            XmlElement root = doc.CreateElement("API");
            doc.AppendChild(root);
            return root;
        }

        public static XmlElement Add(XmlNode parent, string name)
        {
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            XmlElement child = doc.CreateElement(name);
            parent.AppendChild(child);
            return child;
        }

        public static byte[] Bytes(XmlDocument doc)
        {
            return System.Text.Encoding.UTF8.GetBytes(doc.OuterXml);
        }
    }
}
