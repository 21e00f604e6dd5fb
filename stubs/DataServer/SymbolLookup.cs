// Stand-in for the symbol lookup web service that the client's symbol boxes ask (SymbolLookupB:
// GET API_URL?q=<partial>&format=json&limit=N, AppConfig's SYMBOL_LOOKUP API_URL): a small HTTP
// listener on 127.0.0.1 that answers from the stand-in's own market data file, as a JSON array of
// {symbol, company_name, exchange, exact_match, close_match}. Symbols that start with the query
// come first, then those whose company name holds it; at most `limit` of them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace DataServerStandIn
{
    public class SymbolLookup
    {
        private readonly Market _market;
        private readonly HttpListener _listener = new HttpListener();

        public SymbolLookup(Market market, int port)
        {
            _market = market;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Loop) { IsBackground = true, Name = "DataServer symbol lookup" }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                int limit;
                if (!int.TryParse(context.Request.QueryString["limit"], out limit) || limit <= 0)
                    limit = 10;
                byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Find(context.Request.QueryString["q"] ?? "", limit)));
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public List<Dictionary<string, string>> Find(string query, int limit)
        {
            query = query.Trim();
            List<Stock> stocks;
            lock (_market.Mutex)
                stocks = _market.Stocks.ToList();
            if (query.Length == 0)
                return new List<Dictionary<string, string>>();
            return stocks.Where(s => s.Symbol.StartsWith(query, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.Symbol.Length).ThenBy(s => s.Symbol)
                .Concat(stocks.Where(s => !s.Symbol.StartsWith(query, StringComparison.OrdinalIgnoreCase)
                    && (s.Name ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(s => s.Symbol))
                .Take(limit)
                .Select(s => new Dictionary<string, string>
                {
                    { "symbol", s.Symbol },
                    { "company_name", s.Name },
                    { "exchange", s.Exchange },
                    { "exact_match", string.Equals(s.Symbol, query, StringComparison.OrdinalIgnoreCase) ? "1" : "0" },
                    { "close_match", s.Symbol.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? "1" : "0" }
                }).ToList();
        }
    }
}
