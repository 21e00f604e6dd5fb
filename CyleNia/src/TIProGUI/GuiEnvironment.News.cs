using System.Collections.Generic;
using CyleNia.TIProGUI.EnhancedSingleStockWindow;

namespace CyleNia.TIProGUI
{
    public static partial class GuiEnvironment
    {
        private static readonly HashSet<string> _readNewsArticles = new HashSet<string>();

        /// <summary>
        /// The news sources the user does not want to see; the news tabs hand this list to GoogleNews.
        /// </summary>
        public static List<string> ExcludedNewsSources = new List<string>();

        /// <summary>
        /// True once the user opened the article during this session. Articles are told apart by
        /// their link.
        /// </summary>
        public static bool IsNewsArticleRead(NewsData newsData)
        {
            if (null == newsData || string.IsNullOrEmpty(newsData.Link))
                return false;
            lock (_readNewsArticles)
                return _readNewsArticles.Contains(newsData.Link);
        }

        public static void AddNewsArticleRead(NewsData newsData)
        {
            if (null == newsData || string.IsNullOrEmpty(newsData.Link))
                return;
            lock (_readNewsArticles)
                _readNewsArticles.Add(newsData.Link);
        }
    }
}
