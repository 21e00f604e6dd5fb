using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// Rendering and reading of the screener's watchlist config. The one place
    /// that knows what "D_Symbol", "X_NYSE" or "SL_0_-1" mean.
    ///
    /// Built configs carry a fixed set of exchange flags, the shown columns, the list key
    /// and an optional custom name.
    /// </summary>
    public static class WatchlistConfig
    {
        /// <summary>Every watchlist has this column; the drawer's symbol work is impossible without it.</summary>
        public const string SymbolColumn = "D_Symbol";

        /// <summary>The columns a watchlist shows when the config names none.</summary>
        public static readonly IReadOnlyList<string> DefaultColumns =
            new[] { "D_Symbol", "Price", "FCD", "FCP", "TV", "RD" };

        private static readonly string[] ExchangeKeys =
            { "X_NYSE", "X_ARCA", "X_AMEX", "XN", "X_OTC", "X_PINK", "X_CAT", "X_CAV", "XX" };

        /// <summary>Renders a full config: shows are the given names (the symbol column first
        /// if missing), exchanges are the fixed set. A list id of 0 writes no list key; a blank
        /// <paramref name="name"/> writes no WN.</summary>
        public static string Build(int listId, string name, IEnumerable<string> columns)
        {
            // Trimmed before Distinct, so " Price" and "Price" count once; order of first sight is
            // kept.
            List<string> shows = (columns ?? Enumerable.Empty<string>())
                .Where(delegate(string c) { return !string.IsNullOrWhiteSpace(c); })
                .Select(delegate(string c) { return c.Trim(); })
                .Distinct(StringComparer.Ordinal)
                .ToList();
            if (shows.Count == 0) shows = new List<string>(DefaultColumns);
            // Ordinal Contains: a differently cased symbol column does not count, and "D_Symbol"
            // is added in front.
            if (!shows.Contains(SymbolColumn)) shows.Insert(0, SymbolColumn);

            StringBuilder config = new StringBuilder("form=1");
            for (int i = 0; i < shows.Count; i++)
                config.Append("&show").Append(i.ToString(System.Globalization.CultureInfo.InvariantCulture))
                      .Append('=').Append(shows[i]);
            //Blank terminator.
            config.Append("&show").Append(shows.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('=');

            config.Append("&col_ver=1&sort=MinFCP");
            foreach (string exchange in ExchangeKeys) config.Append('&').Append(exchange).Append("=on");
            // Always requests 1000 rows, the same as WatchlistModel.MaxSymbols.
            config.Append("&omh=1&count=").Append(1000);

            // 0 means no list and writes no key; negative ids are written as they are, e.g.
            // SL_0_-1=on.
            if (listId != 0)
                config.Append("&SL_0_").Append(listId.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("=on");
            if (!string.IsNullOrWhiteSpace(name))
                config.Append("&WN=").Append(WebUtility.UrlEncode(name.Trim()));
            return config.ToString();
        }

        /// <summary>
        /// Only the column set changes; the list key and custom name are read from the
        /// config that came in.
        /// </summary>
        public static string WithColumns(string config, IEnumerable<string> columns)
        {
            // Round-trips list key and name, but exchanges, sort and count are rebuilt to the
            // fixed set.
            return Build(ListIdOf(config), NameOf(config), columns);
        }

        /// <summary>
        /// Points the config at another list and name. The columns are read from the config
        /// that came in unless <paramref name="columns"/> is given.
        /// </summary>
        public static string WithList(string config, int listId, string name, IEnumerable<string> columns = null)
        {
            return Build(listId, name, columns ?? Columns(config));
        }

        public static IReadOnlyList<string> Columns(string config)
        {
            IReadOnlyList<string> shown = AlertConfigColumns.ShowCodes(config);
            // A config with no shows comes back as the defaults, so Build never sees an empty list
            // from here.
            return shown.Count == 0 ? DefaultColumns : shown;
        }

        /// <summary>
        /// The watchlist a config points at, or 0 for none: SL_0_&lt;id&gt;=on, where the id
        /// may be negative. The legacy SL=&lt;id&gt; form is still parsed.
        /// </summary>
        public static int ListIdOf(string config)
        {
            if (string.IsNullOrEmpty(config)) return 0;
            Match m = ListKey.Match(config);
            int id;
            if (m.Success && int.TryParse(m.Groups[1].Value, System.Globalization.NumberStyles.Integer,
                                          System.Globalization.CultureInfo.InvariantCulture, out id) && id != 0)
                return id;
            Match legacy = LegacyListKey.Match(config);
            int legacyId;
            return legacy.Success && int.TryParse(legacy.Groups[1].Value,
                                                  System.Globalization.NumberStyles.Integer,
                                                  System.Globalization.CultureInfo.InvariantCulture,
                                                  out legacyId) && legacyId > 0 ? legacyId : 0;
        }

        /// <summary>The (possibly empty) custom name, decoded as the server sends it.</summary>
        public static string NameOf(string config)
        {
            Match m = NameKey.Match(config ?? "");
            // Only the first WN key is read; a missing key and an empty one both give "".
            return m.Success ? (WebUtility.UrlDecode(m.Groups[1].Value) ?? "") : "";
        }

        private static readonly Regex ListKey = new Regex(
            "(?<=^|&)SL_0_(-?\\d+)=on(?=&|$)", RegexOptions.Compiled);
        private static readonly Regex LegacyListKey = new Regex(
            "(?<=^|&)SL=(\\d+)(?=&|$)", RegexOptions.Compiled);
        private static readonly Regex NameKey = new Regex(
            "(?<=^|&)WN=([^&]*)", RegexOptions.Compiled);
    }
}
