using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// A symbol's headlines: asked of the data server ("get_news"), or of a web endpoint when the
    /// settings say so. Both answer with the same XML: NEWS (IS_ETP) holding ITEM nodes (ID, TITLE,
    /// LINK, SOURCE, SYMBOL, PUB_DATE as time_t, DATE as given). NewsReceived fires on a
    /// background thread with every answer, an empty one when the request failed.
    /// </summary>
    public class NewsManager : IDisposable
    {
        private readonly ISendManager _sendManager;
        private readonly bool _useWebEndpoint;
        private readonly string _webEndpointUrl;
        private bool _disposed;

        public NewsManager(ISendManager sendManager, bool useWebEndpoint, string webEndpointUrl)
        {
            _sendManager = sendManager;
            _useWebEndpoint = useWebEndpoint && !string.IsNullOrWhiteSpace(webEndpointUrl);
            _webEndpointUrl = webEndpointUrl;
        }

        public event Action<NewsItemsResponseModel> NewsReceived;

        /// <summary>Asks for the headlines of a symbol; searchCache lets the server answer from its cache.</summary>
        public void RequestNews(string symbol, string companyName, bool searchCache)
        {
            if (_disposed || string.IsNullOrWhiteSpace(symbol)) return;
            if (_useWebEndpoint)
            {
                string url = _webEndpointUrl + (_webEndpointUrl.Contains("?") ? "&" : "?")
                    + "symbol=" + Uri.EscapeDataString(symbol)
                    + "&company=" + Uri.EscapeDataString(companyName ?? "")
                    + "&cache=" + (searchCache ? "1" : "0");
                Task.Run(() =>
                {
                    string text = null;
                    try { using (var web = new WebClient { Encoding = Encoding.UTF8 }) text = web.DownloadString(url); }
                    catch (Exception) { text = null; }
                    Deliver(Parse(text, symbol));
                });
                return;
            }
            if (_sendManager == null) { Deliver(new NewsItemsResponseModel()); return; }
            _sendManager.SendMessage(TalkWithServer.CreateMessage(
                    "command", "get_news",
                    "symbol", symbol,
                    "company", companyName ?? "",
                    "search_cache", searchCache ? "1" : "0"),
                (body, clientId) => Deliver(Parse(body == null ? null : Encoding.UTF8.GetString(body), symbol)));
        }

        private void Deliver(NewsItemsResponseModel response)
        {
            if (_disposed) return;
            NewsReceived?.Invoke(response);
        }

        /// <summary>The answer's items; anything unreadable gives an empty answer.</summary>
        public static NewsItemsResponseModel Parse(string xml, string symbol)
        {
            var response = new NewsItemsResponseModel();
            if (string.IsNullOrWhiteSpace(xml)) return response;
            XmlDocument doc = new XmlDocument();
            try { doc.LoadXml(xml); }
            catch (XmlException) { return response; }
            XmlNode news = doc.SelectSingleNode("//NEWS");
            if (news == null) return response;
            response.IsETP = XmlHelper.Property(news, "IS_ETP", false);
            foreach (XmlNode item in news.SelectNodes("ITEM"))
            {
                long timeT = XmlHelper.Property(item, "PUB_DATE", 0L);
                response.Items.Add(new NewsItem
                {
                    ItemId = XmlHelper.Property(item, "ID", ""),
                    Title = XmlHelper.Property(item, "TITLE", ""),
                    Link = XmlHelper.Property(item, "LINK", ""),
                    NewsSource = XmlHelper.Property(item, "SOURCE", ""),
                    Symbol = XmlHelper.Property(item, "SYMBOL", symbol ?? ""),
                    PubDate = ServerFormats.FromTimeT(timeT) ?? DateTime.MinValue,
                    Date = XmlHelper.Property(item, "DATE", ""),
                });
            }
            return response;
        }

        public void Dispose()
        {
            _disposed = true;
        }

        /// <summary>One headline.</summary>
        public class NewsItem
        {
            public string ItemId { get; set; }
            public string Title { get; set; }
            public string Link { get; set; }
            public string NewsSource { get; set; }
            public string Symbol { get; set; }
            public DateTime PubDate { get; set; }

            /// <summary>The date as the source gave it.</summary>
            public string Date { get; set; }
        }

        /// <summary>An answer: the headlines, and whether the symbol is an exchange-traded product (which gets none).</summary>
        public class NewsItemsResponseModel
        {
            public List<NewsItem> Items { get; set; } = new List<NewsItem>();
            public bool IsETP { get; set; }
        }
    }
}
