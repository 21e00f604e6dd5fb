using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The words of the config window's start screen, for a top-list window or an alert
    /// window, and the rule that picks which cards it offers.
    /// </summary>
    public static class StartScreenWords
    {
        /// <summary>The XML attribute that records the hero page as seen, kept apart per window kind.</summary>
        public static string HeroSeenAttribute(bool topList)
        {
            return topList ? "TOP_LIST_START_HERO_SEEN" : "ALERT_START_HERO_SEEN";
        }

        public static string Hero(bool topList)
        {
            return topList ? "Rank the whole market, your way" : "Hear about the market the moment it moves";
        }

        public static string Line(bool topList)
        {
            return topList
                ? "A top list sorts every stock by the number you pick and keeps the list live."
                : "An alert window shows each stock the moment it does what you asked for.";
        }

        public static string Or(bool cards)
        {
            return cards ? "or start from one of these:" : "or:";
        }

        public static string SelfLine(bool topList)
        {
            return topList ? "Pick the sort and the filters yourself." : "Pick the alerts and the filters yourself.";
        }

        public static string SeeAll(bool topList)
        {
            return topList ? "See all top list strategies" : "See all alert strategies";
        }

        /// <summary>
        /// Up to count cards: the featured ones first, then stock strategies, without two cards
        /// of the same title.
        /// </summary>
        public static List<StartCard> Choose(List<StartCard> featured, List<StartCard> stock, int count)
        {
            var chosen = new List<StartCard>();
            var titles = new HashSet<string>(System.StringComparer.CurrentCultureIgnoreCase);
            foreach (StartCard card in (featured ?? new List<StartCard>()).Concat(stock ?? new List<StartCard>()))
            {
                if (chosen.Count >= count) break;
                if (card == null || string.IsNullOrWhiteSpace(card.Title) || !titles.Add(card.Title)) continue;
                chosen.Add(card);
            }
            return chosen;
        }
    }
}
