using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The filter side of the config window's guide: the goals a user can browse filters by,
    /// a plain sentence for the filters it knows, and the everyday words that mean a filter.
    /// </summary>
    public static class FilterGuide
    {
        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private static Regex[] R(params string[] patterns)
        {
            return patterns.Select(p => new Regex(p, Opts)).ToArray();
        }

        /// <summary>
        /// The goals, in the order their buttons show. Popular stays first (Goal falls back on
        /// it) and All last; neither lists patterns, the view picks their filters itself.
        /// </summary>
        public static readonly FilterGoal[] Goals =
        {
            new FilterGoal { Key = "popular", Title = "Popular", Icon = ChannelIcon.Crown,
                Blurb = "The filters most traders start with." },
            new FilterGoal { Key = "price", Title = "Price & change", Icon = ChannelIcon.Dollar,
                Blurb = "The price, and how far it has moved today or over days.",
                Matches = R(@"\bprice\b", @"\bchange\b", @"\bgap\b", @"\bup\b", @"\bdown\b", @"\bfrom (?:the )?(?:open|close)\b") },
            new FilterGoal { Key = "volume", Title = "Volume & liquidity", Icon = ChannelIcon.Volume,
                Blurb = "How much trades: volume, relative volume, spread and float.",
                Matches = R(@"\bvolume\b", @"\bshares\b", @"\bspread\b", @"\bfloat\b", @"\bliquidity\b") },
            new FilterGoal { Key = "range", Title = "Range & volatility", Icon = ChannelIcon.Range,
                Blurb = "Where the price sits in its range, and how much it usually moves.",
                Matches = R(@"\brange\b", @"\bvolatility\b", @"\batr\b", @"\bposition in\b", @"\bhigh\b", @"\blow\b") },
            new FilterGoal { Key = "averages", Title = "Averages & indicators", Icon = ChannelIcon.MovingAverage,
                Blurb = "The price against its moving averages and VWAP, RSI and the like.",
                Matches = R(@"\b(?:sma|ema|moving average|vwap|rsi|macd|stochastic|bollinger)\b") },
            new FilterGoal { Key = "company", Title = "Company", Icon = ChannelIcon.Bank,
                Blurb = "Market cap, sector, earnings and other facts about the company.",
                Matches = R(@"\bmarket cap\b", @"\bsector\b", @"\bearnings\b", @"\bdividend\b", @"\bshort interest\b", @"\bp/?e\b", @"\bshares outstanding\b") },
            new FilterGoal { Key = "all", Title = "All filters", Icon = ChannelIcon.More,
                Blurb = "Every filter. Type to find one, or point at one to read what it does." },
        };

        /// <summary>The goal a key names, else the first one (Popular).</summary>
        public static FilterGoal Goal(string key)
        {
            return Goals.FirstOrDefault(g => g.Key == key) ?? Goals[0];
        }

        /// <summary>
        /// The name the guide reads a filter by: its description and its units, lower case, with
        /// single spaces, e.g. "change from the close (%)".
        /// </summary>
        public static string NameOf(string description, string units)
        {
            string name = (description ?? "").Trim();
            if (!string.IsNullOrWhiteSpace(units)) name += " (" + units.Trim() + ")";
            return Regex.Replace(name.ToLowerInvariant(), @"\s+", " ");
        }

        private sealed class Line
        {
            public Regex When;
            public string Say;
        }

        private static Line L(string pattern, string say)
        {
            return new Line { When = new Regex(pattern, Opts), Say = say };
        }

        // Tried in order; the first that matches wins, so narrower patterns come first.
        private static readonly Line[] Lines =
        {
            L(@"relative volume", "Today's volume compared with the usual volume at this time of day."),
            L(@"\bvolume\b.*\btoday\b|^volume\b", "How many shares have traded today."),
            L(@"average (?:daily )?volume", "How many shares trade on an average day."),
            L(@"\bfloat\b", "How many shares are available for trading."),
            L(@"\bspread\b", "The gap between the bid and the ask."),
            L(@"\bgap\b", "How far today's open is from yesterday's close."),
            L(@"change from (?:the )?close", "How far the price has moved since yesterday's close."),
            L(@"change from (?:the )?open", "How far the price has moved since today's open."),
            L(@"position in (?:the )?range|in range", "Where the price sits between the low and the high of the period: 0 at the low, 100 at the high."),
            L(@"\batr\b|average true range", "How much the stock usually moves in a day."),
            L(@"\bvwap\b", "The price against the volume weighted average price of the day."),
            L(@"\b(?:sma|ema|moving average)\b", "The price against one of its moving averages."),
            L(@"\brsi\b", "The relative strength index: high when the stock has mostly gone up lately, low when down."),
            L(@"market cap", "What the whole company is worth at today's price."),
            L(@"short interest", "How many shares are sold short, against the float."),
            L(@"\bearnings\b", "When the company reports its earnings."),
            L(@"^price\b|\bprice \(", "The last price."),
        };

        /// <summary>What a filter does, in one plain sentence, or null when no pattern covers it.</summary>
        public static string Explain(string description, string units)
        {
            string name = NameOf(description, units);
            foreach (Line l in Lines)
                if (l.When.IsMatch(name)) return l.Say;
            return null;
        }

        // Everyday words and the filter names they mean.
        private static readonly Tuple<Regex, Regex>[] Synonyms =
        {
            S(@"^(?:cheap|expensive|penny|dollars?)$", @"^price\b"),
            S(@"^(?:liquid|liquidity|active|busy|traded)$", @"\bvolume\b"),
            S(@"^(?:movers?|moving|gainers?|losers?|runners?)$", @"\bchange\b"),
            S(@"^(?:gappers?|gapping)$", @"\bgap\b"),
            S(@"^(?:volatile|volatility|jumpy)$", @"\batr\b|average true range|\brange\b"),
            S(@"^(?:big|large|small|tiny|size)$", @"market cap"),
            S(@"^(?:squeeze|shorted)$", @"short interest|\bfloat\b"),
        };

        private static Tuple<Regex, Regex> S(string word, string name)
        {
            return Tuple.Create(new Regex(word, Opts), new Regex(name, Opts));
        }

        /// <summary>True when a word of the search term is an everyday word for the filter.</summary>
        public static bool Means(string term, string description, string units)
        {
            if (string.IsNullOrWhiteSpace(term)) return false;
            string name = NameOf(description, units);
            foreach (string word in term.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                foreach (var synonym in Synonyms)
                    if (synonym.Item1.IsMatch(word) && synonym.Item2.IsMatch(name)) return true;
            return false;
        }
    }
}
