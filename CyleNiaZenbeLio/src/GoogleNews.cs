using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Headlines from a news search's RSS feed, the fallback when the data server has none: the
    /// company name (and exchange) is searched, items from excluded sources are dropped, and the
    /// result is raised both as ItemNews (newsReceived) and as the news manager's answer
    /// (NewsReceivedEvent), on a background thread. A failed fetch raises an empty result.
    /// </summary>
    public class GoogleNews
    {
        public enum Exchange
        {
            NONE,
            All,
            NYSE,
            NASDAQ,
            OTC
        }

        /// <summary>One RSS item.</summary>
        public class ItemNews
        {
            public string item_id { get; set; }
            public string title { get; set; }
            public string link { get; set; }
            public string NewsSource { get; set; }
            public DateTime PubDate { get; set; }
            public string Date { get; set; }
            public string Symbol { get; set; }
        }

        public delegate void NewsReceived(ItemNews[] news);

        public event NewsReceived newsReceived;

        public event Action<NewsManager.NewsItemsResponseModel> NewsReceivedEvent;

        /// <summary>Sources whose items are left out (compared without case).</summary>
        public IEnumerable<string> ExcludedNewsSources { get; set; } = new string[0];

        /// <summary>The search feed; the query goes in its q parameter.</summary>
        public string SearchUrl { get; set; } = "https://news.search.example/rss/search";

        /// <summary>Searches for the company, narrowed to its exchange unless that is NONE or All.</summary>
        public void GetNewsAsync(string companyName, Exchange exchange, string symbol)
        {
            string query = "\"" + (companyName ?? "").Trim() + "\""
                + (exchange == Exchange.NONE || exchange == Exchange.All ? "" : " " + exchange);
            string url = SearchUrl + (SearchUrl.Contains("?") ? "&" : "?") + "q=" + Uri.EscapeDataString(query);
            Task.Run(() =>
            {
                string text = null;
                try { using (var web = new WebClient { Encoding = Encoding.UTF8 }) text = web.DownloadString(url); }
                catch (Exception) { text = null; }
                ItemNews[] items = Parse(text, symbol, ExcludedNewsSources);
                newsReceived?.Invoke(items);
                NewsReceivedEvent?.Invoke(new NewsManager.NewsItemsResponseModel
                {
                    Items = items.Select(i => new NewsManager.NewsItem
                    {
                        ItemId = i.item_id, Title = i.title, Link = i.link, NewsSource = i.NewsSource,
                        PubDate = i.PubDate, Date = i.Date, Symbol = i.Symbol,
                    }).ToList()
                });
            });
        }

        /// <summary>The feed's items (RSS 2.0: channel/item with title, link, guid, pubDate, source).</summary>
        public static ItemNews[] Parse(string rss, string symbol, IEnumerable<string> excludedSources)
        {
            if (string.IsNullOrWhiteSpace(rss)) return new ItemNews[0];
            var doc = new XmlDocument();
            try { doc.LoadXml(rss); }
            catch (XmlException) { return new ItemNews[0]; }
            var excluded = new HashSet<string>(excludedSources ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var items = new List<ItemNews>();
            foreach (XmlNode item in doc.SelectNodes("//channel/item"))
            {
                string source = Text(item, "source");
                if (excluded.Contains(source)) continue;
                string date = Text(item, "pubDate");
                DateTime pub;
                if (!DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out pub)) pub = DateTime.MinValue;
                items.Add(new ItemNews
                {
                    item_id = Text(item, "guid"),
                    title = Text(item, "title"),
                    link = Text(item, "link"),
                    NewsSource = source,
                    PubDate = pub == DateTime.MinValue ? pub : pub.ToLocalTime(),
                    Date = date,
                    Symbol = symbol,
                });
            }
            return items.ToArray();
        }

        private static string Text(XmlNode item, string name)
        {
            XmlNode node = item.SelectSingleNode(name);
            return node == null ? "" : node.InnerText.Trim();
        }
    }
}
