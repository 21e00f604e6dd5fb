using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The alert catalogue's own knowledge: the families alerts fall into (the names AlertGuide's
    /// goals list), the words that name each family, and the tags read from an alert's code and
    /// description (family, concept, direction, bar size).
    /// </summary>
    public static class AlertCatalog
    {
        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>The families in the order the config window shows them; "Other" is last.</summary>
        public static readonly string[] Families =
        {
            "Highs & Lows", "Breakouts & Consolidation", "Opening Range", "Momentum", "Pullbacks & Reversals",
            "Gaps", "Candlesticks", "Chart Patterns", "Moving Averages", "Indicators (MACD & Stochastic)",
            "VWAP", "Open & Close", "Volume & Prints", "Level 2 & Market Makers", "Sector & Market",
            "Trailing Stops", "Halts & News", "Other"
        };

        /// <summary>
        /// The words that name each family, as read in an alert's description or in what the user
        /// types. Tried in this order, so narrower words (a candle's name) come before broad ones.
        /// </summary>
        public static readonly IList<KeyValuePair<Regex, string>> FamilyWords = new List<KeyValuePair<Regex, string>>
        {
            W(@"\b(?:halt(?:s|ed)?|resume[sd]?|news|filings?)\b", "Halts & News"),
            W(@"\btrailing stops?\b", "Trailing Stops"),
            W(@"\b(?:doji|hammers?|hanging man|engulfing|harami|dark cloud|piercing|shooting stars?|morning stars?|evening stars?|candle(?:stick)?s?|narrow range bars?|wide range bars?)\b", "Candlesticks"),
            W(@"\b(?:head and shoulders|double (?:top|bottom)s?|triangles?|broadening|rectangles?|flags?|pennants?|wedges?|check marks?|chart patterns?)\b", "Chart Patterns"),
            W(@"\bopening range\b|\borb\b", "Opening Range"),
            W(@"\bgap(?:s|ped|ping)?\b", "Gaps"),
            W(@"\bnew (?:highs?|lows?)\b|\b(?:highs|lows)\b|\bintraday (?:high|low)\b|\b52[- ]week (?:high|low)s?\b", "Highs & Lows"),
            W(@"\bvwap\b", "VWAP"),
            W(@"\b(?:macd|stochastics?|rsi|bollinger|bb)\b", "Indicators (MACD & Stochastic)"),
            W(@"\b(?:moving averages?|sma|ema|\d+\s*(?:period|day)\s*ma)\b", "Moving Averages"),
            W(@"\b(?:level (?:2|ii)|bid|ask|market makers?|spread|imbalance)\b", "Level 2 & Market Makers"),
            W(@"\b(?:volume|prints?|block trades?|shares)\b", "Volume & Prints"),
            W(@"\b(?:sectors?|(?<!-)market|spy|qqq|index)\b", "Sector & Market"),
            W(@"\b(?:crossed (?:above|below) (?:the )?(?:open|close)|(?:above|below) (?:the )?(?:open|close)|open|close)\b", "Open & Close"),
            W(@"\b(?:pull ?backs?|reversals?|retrace(?:ment)?s?|bounces?|fades?|turns? (?:up|down)|false (?:gap|break)s?)\b", "Pullbacks & Reversals"),
            W(@"\b(?:breakouts?|breakdowns?|consolidation|channel|range|resistance|support)\b", "Breakouts & Consolidation"),
            W(@"\b(?:running|momentum|thrust|trend(?:ing)?|fast|spikes?)\b", "Momentum"),
        };

        private static KeyValuePair<Regex, string> W(string pattern, string family)
        {
            return new KeyValuePair<Regex, string>(new Regex(pattern, Opts), family);
        }

        private static readonly Regex UpWords = new Regex(
            @"\b(?:up|above|high|highs|bullish|breakouts?|buy|positive|upward|green|rising|gap up|running up|bottom)\b", Opts);
        private static readonly Regex DownWords = new Regex(
            @"\b(?:down|below|low|lows|bearish|breakdowns?|sell|negative|downward|red|falling|gap down|running down|top)\b", Opts);
        private static readonly Regex BarSize = new Regex(
            @"\(?\b(\d+)[\s-]*(minute|min|hour|hr)s?\b\)?", Opts);

        /// <summary>
        /// The tags of one alert from its code and description: the first family whose words the
        /// description holds, its direction from its words, its bar size, and the concept shared by
        /// its time-frame siblings.
        /// </summary>
        public static AlertTags Tag(string code, string name)
        {
            string text = string.IsNullOrEmpty(name) ? code ?? "" : name;
            var tags = new AlertTags
            {
                Concept = ConceptOf(text),
                Family = FamilyOf(text),
                Hidden = string.IsNullOrWhiteSpace(text)
            };
            Match bar = BarSize.Match(text);
            if (bar.Success)
            {
                int n = int.Parse(bar.Groups[1].Value, CultureInfo.InvariantCulture);
                tags.Minutes = bar.Groups[2].Value.StartsWith("h", System.StringComparison.OrdinalIgnoreCase) ? n * 60 : n;
            }
            bool up = UpWords.IsMatch(text), down = DownWords.IsMatch(text);
            tags.Direction = up && !down ? AlertDirection.Bullish
                : down && !up ? AlertDirection.Bearish
                : AlertDirection.Neutral;
            return tags;
        }

        /// <summary>The family a description names, or "Other".</summary>
        private static string FamilyOf(string text)
        {
            foreach (var pair in FamilyWords)
                if (pair.Key.IsMatch(text)) return pair.Value;
            return "Other";
        }

        /// <summary>
        /// An alert's name without its bar size, so "5 minute new high" and "15 minute new high"
        /// share the concept "new high".
        /// </summary>
        public static string ConceptOf(string name)
        {
            string concept = BarSize.Replace(name ?? "", " ");
            return Regex.Replace(concept, @"\s+", " ").Trim();
        }

        /// <summary>The icon for an alert's tags.</summary>
        public static ChannelIcon IconFor(AlertTags tags)
        {
            return tags == null ? ChannelIcon.Lightning : IconFor(tags.Family, tags.Direction);
        }

        /// <summary>
        /// The icon for a family in a direction: families that are about a move up or down show
        /// the trend arrow, the others their own picture.
        /// </summary>
        public static ChannelIcon IconFor(string family, AlertDirection direction)
        {
            switch (family)
            {
                case "Candlesticks": return ChannelIcon.Candle;
                case "Chart Patterns": return ChannelIcon.Candle;
                case "Moving Averages":
                case "VWAP":
                case "Indicators (MACD & Stochastic)": return ChannelIcon.MovingAverage;
                case "Volume & Prints":
                case "Level 2 & Market Makers": return ChannelIcon.Volume;
                case "Sector & Market": return ChannelIcon.Globe;
                case "Halts & News": return ChannelIcon.News;
                case "Pullbacks & Reversals": return ChannelIcon.Reversal;
                case "Trailing Stops": return ChannelIcon.Target;
            }
            if (direction == AlertDirection.Bullish) return ChannelIcon.TrendUp;
            if (direction == AlertDirection.Bearish) return ChannelIcon.TrendDown;
            switch (family)
            {
                case "Breakouts & Consolidation":
                case "Opening Range": return ChannelIcon.Target;
                case "Highs & Lows": return ChannelIcon.Range;
                case "Gaps": return ChannelIcon.Both;
                default: return ChannelIcon.Lightning;
            }
        }
    }
}
