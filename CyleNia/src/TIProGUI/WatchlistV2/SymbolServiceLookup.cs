using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// The symbol lookup against the autocomplete service.
    ///
    /// The question goes out over HTTP on a worker thread, and the answer is
    /// handed back on the thread that built the lookup.
    /// </summary>
    public sealed class SymbolServiceLookup : IWatchlistSymbolLookup
    {
        const string Address = "https://www.symbols.example/ajax/symbol.php";
        const int Limit = 8;

        /// <summary>
        /// One client shared by every lookup, so repeated searches reuse connections; a request
        /// that runs past eight seconds fails and is treated like any other failure.
        /// </summary>
        static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        readonly System.Threading.SynchronizationContext _ui;

        public SymbolServiceLookup()
        {
            // Captured on the thread that builds the lookup, so answers come back there.
            _ui = System.Threading.SynchronizationContext.Current;
        }

        public void Search(string text, Action<string, IReadOnlyList<SymbolSuggestion>> done)
        {
            // Blank text or no callback asks nothing, and the callback is then never called.
            if (string.IsNullOrWhiteSpace(text) || done == null) return;
            // The trimmed text is what gets sent and what is handed back with the answer, so the
            // caller can tell which question an answer belongs to.
            string asked = text.Trim();

            Task.Run(async () =>
            {
                IReadOnlyList<SymbolSuggestion> found;
                try
                {
                    string url = Address + "?q=" + WebUtility.UrlEncode(asked)
                               + "&format=json&limit=" + Limit;
                    string json = await Client.GetStringAsync(url).ConfigureAwait(false);
                    found = Parse(json);
                }
                catch (Exception)
                {
                    // No network, or the service refused. Nothing to show - and
                    // the caller keeps whatever it had.
                    return;
                }

                // Without a captured context the callback runs on the worker thread, so a caller
                // built off the UI thread must marshal for itself.
                if (_ui != null) _ui.Post(_ => done(asked, found), null);
                else done(asked, found);
            });
        }

        /// <summary>
        /// Read the service's list out of the shape it answers with.
        /// </summary>
        public static IReadOnlyList<SymbolSuggestion> Parse(string json)
        {
            // Empty or malformed input gives an empty list, never null and never an exception.
            if (string.IsNullOrWhiteSpace(json)) return new List<SymbolSuggestion>();
            try
            {
                var rows = System.Text.Json.JsonSerializer.Deserialize<List<Item>>(json)
                           ?? new List<Item>();
                // Rows without a symbol are dropped; symbols come out trimmed and upper-case, so
                // "aapl " and "AAPL" match.
                return rows.Where(i => !string.IsNullOrWhiteSpace(i.Symbol))
                           .Select(i => new SymbolSuggestion
                           {
                               Symbol = i.Symbol.Trim().ToUpperInvariant(),
                               Company = i.CompanyName,
                               Exchange = i.Exchange,
                               Exact = i.ExactMatch == "1",
                           })
                           .ToList();
            }
            catch (System.Text.Json.JsonException)
            {
                return new List<SymbolSuggestion>();
            }
        }

        /// <summary>One row of the service's list, with no claim on the rest of it.</summary>
        private sealed class Item
        {
            [JsonPropertyName("company_name")] public string CompanyName { get; set; }
            [JsonPropertyName("symbol")] public string Symbol { get; set; }
            [JsonPropertyName("exchange")] public string Exchange { get; set; }

            // The server sends this flag as text, so it is read as text.
            [JsonPropertyName("exact_match")] public string ExactMatch { get; set; }
        }
    }
}
