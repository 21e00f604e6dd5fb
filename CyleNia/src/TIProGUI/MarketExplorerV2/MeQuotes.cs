using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    /// <summary>The header's quote feed, behind the interface the quotes class speaks.</summary>
    public sealed class QuoteFeedManagerSource : IMeQuoteSource
    {
        private readonly QuoteFeedManager _feed;

        public QuoteFeedManagerSource(QuoteFeedManager feed) { if (feed == null) throw new ArgumentNullException("feed"); _feed = feed; }

        public event QuoteFeedDataReceivedHandler QuoteFeedDataReceived
        {
            add { _feed.QuoteFeedDataReceived += new QuoteFeedManager.QuoteFeedDataReceivedHandler(value); }
            remove { _feed.QuoteFeedDataReceived -= new QuoteFeedManager.QuoteFeedDataReceivedHandler(value); }
        }

        public void AddQuoteFeed(string symbol) { _feed.AddQuoteFeed(symbol); }

        public RowData GetCurrentValues(string symbol) { return _feed.GetCurrentValues(symbol); }
    }

    /// <summary>
    /// Price and change for the rows that are on screen, taken from what the server is already sending.
    ///
    /// This holds the latest of them per symbol.  A quote that leaves a value out keeps the one known before.
    /// </summary>
    public sealed class MeQuoteBook
    {
        /// <summary>One page's worth.  The quote feed holds a subscription per symbol.</summary>
        public const int MaxSymbols = 25;

        private readonly Dictionary<string, KeyValuePair<double?, double?>> _quotes =
            new Dictionary<string, KeyValuePair<double?, double?>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null for either value keeps the previous one. The first quote for a symbol starts from
        /// null for both.
        /// </summary>
        public void Set(string symbol, double? changePercent, double? price)
        {
            if (string.IsNullOrEmpty(symbol)) return;
            KeyValuePair<double?, double?> was;
            _quotes.TryGetValue(symbol, out was);
            _quotes[symbol] = new KeyValuePair<double?, double?>(
                changePercent ?? was.Key,
                price ?? was.Value);
        }

        public bool Knows(string symbol) { return !string.IsNullOrEmpty(symbol) && _quotes.ContainsKey(symbol); }

        /// <summary>Fills price and change into a row.  Returns whether anything was written.</summary>
        public bool Apply(RowData row)
        {
            KeyValuePair<double?, double?> q;
            // A row with no symbol looks up "", which Set never stores, so the lookup fails.
            if (row == null || !_quotes.TryGetValue(CommonAlertFields.GetSymbol(row, "") ?? "", out q)) return false;
            bool changed = false;
            if (q.Key != null) changed |= Write(row, "c_FCP", q.Key.Value);
            if (q.Value != null) changed |= Write(row, "c_Price", q.Value.Value);
            return changed;
        }

        /// <summary>
        /// Counts the rows that actually changed, not the rows passed in.
        /// </summary>
        public int Apply(IEnumerable<RowData> rows) { return rows.Count(Apply); }

        private static bool Write(RowData row, string key, double value)
        {
            object before;
            // An equal double already stored is left alone, so Apply reports false and no redraw
            // is triggered.
            if (row.Data.TryGetValue(key, out before) && before is double && (double)before == value) return false;
            row.Data[key] = value;
            return true;
        }

        /// <summary>The symbols to ask for: the page's, in order, at most <see cref="MaxSymbols"/>.</summary>
        public static List<string> TreemapSymbols(IEnumerable<AlertRowV2> rows)
        {
            // The limit applies after removing blanks and case-insensitive duplicates, so up to 25
            // distinct symbols survive, in first-seen order.
            return rows.Select(r => r.Symbol).Where(s => !string.IsNullOrEmpty(s)).Distinct(StringComparer.OrdinalIgnoreCase).Take(MaxSymbols).ToList();
        }
    }

    /// <summary>
    /// Connects the quote book to the quote feed the header already runs.
    ///
    /// The handler fires for every quote the feed gets, so a window that wants nothing stays off it, and switching windows
    /// swaps the subscriptions over instead of adding them up.
    /// </summary>
    public sealed class AppMeQuotes : IMeQuotes, IDisposable
    {
        private readonly IMeQuoteSource _source;
        private readonly HashSet<string> _wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool _attached;
        private bool _disposed;

        public AppMeQuotes(QuoteFeedManager feed) : this(new QuoteFeedManagerSource(feed)) { }
        public AppMeQuotes(IMeQuoteSource source) { if (source == null) throw new ArgumentNullException("source"); _source = source; }

        public event Action<string, double?, double?> Quoted;

        public void Want(IEnumerable<string> symbols)
        {
            if (_disposed) return;
            // The previous set is copied before clearing so that only newly wanted symbols get an
            // immediate snapshot.
            var before = new HashSet<string>(_wanted, StringComparer.OrdinalIgnoreCase);
            _wanted.Clear();
            foreach (var s in symbols ?? new string[0]) if (!string.IsNullOrEmpty(s)) _wanted.Add(s);
            // An empty wish list unhooks from the feed, since the handler would otherwise run for
            // every quote.
            if (_wanted.Count == 0) { Detach(); return; }
            Attach();
            foreach (var symbol in _wanted.ToList())
            {
                // AddQuoteFeed is called for every wanted symbol each time, not only new ones.
                _source.AddQuoteFeed(symbol);
                if (before.Contains(symbol)) continue;       // already known
                var d = _source.GetCurrentValues(symbol);
                if (d != null) OnQuote(symbol, d);
            }
        }

        private void Attach()
        {
            // Guards against adding the handler twice, which would report each quote twice.
            if (_attached) return;
            _source.QuoteFeedDataReceived += OnQuote;
            _attached = true;
        }

        private void Detach()
        {
            if (!_attached) return;
            _source.QuoteFeedDataReceived -= OnQuote;
            _attached = false;
        }

        private void OnQuote(string symbol, RowData data)
        {
            // Quotes for symbols no longer wanted are dropped. The symbol check follows the set's
            // case-insensitive comparer.
            if (symbol == null || data == null || !_wanted.Contains(symbol)) return;
            // NaN marks a missing field and becomes null, so MeQuoteBook.Set keeps the earlier
            // value.
            double c = data.GetAsDouble("c_FCP", double.NaN);
            double p = data.GetAsDouble("c_Price", double.NaN);
            var handler = Quoted;
            if (handler != null) handler(symbol, double.IsNaN(c) ? (double?)null : c, double.IsNaN(p) ? (double?)null : p);
        }

        /// <summary>
        /// Sets the flag first so later Want calls do nothing and cannot reattach.
        /// </summary>
        public void Dispose() { _disposed = true; _wanted.Clear(); Detach(); }
    }

    /// <summary>Sorting the rows the body has.  Numbers order as numbers; an empty cell sits at the end either way.</summary>
    public static class MeServerSort
    {
        public static List<RowData> Order(IEnumerable<RowData> rows, CyleNia.ZenbeLio.ColumnInfo column, bool descending)
        {
            var list = rows.ToList();
            if (column == null || string.IsNullOrEmpty(column.WireName)) return list;
            if (IsNumber(column))
            {
                // Values the server format cannot parse count as empty and go to the end.
                Func<RowData, double?> value = r => CyleNia.MiscSupport.ServerFormats.TryParse(r.GetAsString(column.WireName, ""), out double d) ? (double?)d : null;
                var known = list.Where(r => value(r) != null);
                // Empty cells are appended after the ordered ones, so they stay last in both
                // directions.
                return (descending ? known.OrderByDescending(r => value(r).Value) : known.OrderBy(r => value(r).Value))
                    .Concat(list.Where(r => value(r) == null)).ToList();
            }
            Func<RowData, string> text = r => r.GetAsString(column.WireName, "");
            var withText = list.Where(r => text(r).Length > 0);
            return (descending ? withText.OrderByDescending(r => text(r), StringComparer.OrdinalIgnoreCase) : withText.OrderBy(r => text(r), StringComparer.OrdinalIgnoreCase))
                .Concat(list.Where(r => text(r).Length == 0)).ToList();
        }

        private static bool IsNumber(CyleNia.ZenbeLio.ColumnInfo column)
        {
            return column.IsNumeric() || column.Format == "percent" || column.Format == "dollars";
        }
    }
}
