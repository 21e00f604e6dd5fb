using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The pictures the config window's tiles, discs and chips wear, and the Welcome screen's
    /// tiles by name (WelcomeIcons parses these names ignoring case).
    /// </summary>
    public enum ChannelIcon
    {
        Lightning, Crown, Pie, Range, Globe, Eye, Candle, Heart, Dollar, Briefcase, Flask, Chip,
        Sparkle, TrendUp, TrendDown, Up, Down, Both, More, Target, Reversal, News, Video, Book,
        Square, MovingAverage, Volume, LastSettings, Group, Ban, Bank
    }

    /// <summary>
    /// The drawing of each ChannelIcon (path data on a 24-unit grid) and the rules that pick an
    /// icon for a row from its words.
    /// </summary>
    public static class ChannelIcons
    {
        private static readonly Dictionary<ChannelIcon, string> Paths = new Dictionary<ChannelIcon, string>
        {
            { ChannelIcon.Lightning, "M 13 2 L 3 14 H 12 L 11 22 L 21 10 H 12 Z" },
            { ChannelIcon.Crown, "M 2 7 L 7 12 L 12 4 L 17 12 L 22 7 L 20 19 H 4 Z" },
            { ChannelIcon.Pie, "M 21.2 15.9 A 10 10 0 1 1 8 2.8 M 22 12 A 10 10 0 0 0 12 2 V 12 Z" },
            { ChannelIcon.Range, "M 3 12 H 21 M 6 7 V 17 M 18 7 V 17" },
            { ChannelIcon.Globe, "M 12 2 A 10 10 0 1 0 12 22 A 10 10 0 1 0 12 2 Z M 2 12 H 22 M 12 2 A 15 15 0 0 1 12 22 A 15 15 0 0 1 12 2 Z" },
            { ChannelIcon.Eye, "M 2 12 C 5 5 19 5 22 12 C 19 19 5 19 2 12 Z M 12 9 A 3 3 0 1 0 12 15 A 3 3 0 1 0 12 9 Z" },
            { ChannelIcon.Candle, "M 9 4 V 7 M 9 17 V 20 M 6 7 H 12 V 17 H 6 Z M 17 2 V 5 M 17 15 V 22 M 14 5 H 20 V 15 H 14 Z" },
            { ChannelIcon.Heart, "M 12 21 L 3.5 12.5 A 5 5 0 0 1 12 5.5 A 5 5 0 0 1 20.5 12.5 Z" },
            { ChannelIcon.Dollar, "M 12 2 V 22 M 17 5 H 9.5 A 3.5 3.5 0 0 0 9.5 12 H 14.5 A 3.5 3.5 0 0 1 14.5 19 H 6" },
            { ChannelIcon.Briefcase, "M 4 7 H 20 V 20 H 4 Z M 16 7 V 5 A 2 2 0 0 0 14 3 H 10 A 2 2 0 0 0 8 5 V 7" },
            { ChannelIcon.Flask, "M 9 2 H 15 M 10 2 V 9 L 4 20 H 20 L 14 9 V 2" },
            { ChannelIcon.Chip, "M 6 6 H 18 V 18 H 6 Z M 9 2 V 6 M 15 2 V 6 M 9 18 V 22 M 15 18 V 22 M 2 9 H 6 M 2 15 H 6 M 18 9 H 22 M 18 15 H 22" },
            { ChannelIcon.Sparkle, "M 12 2 L 14 10 L 22 12 L 14 14 L 12 22 L 10 14 L 2 12 L 10 10 Z" },
            { ChannelIcon.TrendUp, "M 22 7 L 13.5 15.5 L 8.5 10.5 L 2 17 M 16 7 H 22 V 13" },
            { ChannelIcon.TrendDown, "M 22 17 L 13.5 8.5 L 8.5 13.5 L 2 7 M 16 17 H 22 V 11" },
            { ChannelIcon.Up, "M 12 4 L 20 18 H 4 Z" },
            { ChannelIcon.Down, "M 12 20 L 4 6 H 20 Z" },
            { ChannelIcon.Both, "M 12 2 L 18 10 H 6 Z M 12 22 L 6 14 H 18 Z" },
            { ChannelIcon.More, "M 4 11 H 6 V 13 H 4 Z M 11 11 H 13 V 13 H 11 Z M 18 11 H 20 V 13 H 18 Z" },
            { ChannelIcon.Target, "M 12 2 A 10 10 0 1 0 12 22 A 10 10 0 1 0 12 2 Z M 12 6 A 6 6 0 1 0 12 18 A 6 6 0 1 0 12 6 Z M 12 10 A 2 2 0 1 0 12 14 A 2 2 0 1 0 12 10 Z" },
            { ChannelIcon.Reversal, "M 3 5 L 9 17 L 15 9 L 21 19 M 16 19 H 21 V 14" },
            { ChannelIcon.News, "M 4 4 H 18 V 20 H 6 A 2 2 0 0 1 4 18 Z M 18 8 H 20 V 18 A 2 2 0 0 1 18 20 M 8 8 H 14 M 8 12 H 14 M 8 16 H 12" },
            { ChannelIcon.Video, "M 2 6 H 16 V 18 H 2 Z M 16 10 L 22 6 V 18 L 16 14" },
            { ChannelIcon.Book, "M 4 19.5 A 2.5 2.5 0 0 1 6.5 17 H 20 V 2 H 6.5 A 2.5 2.5 0 0 0 4 4.5 Z M 4 19.5 A 2.5 2.5 0 0 0 6.5 22 H 20 V 17" },
            { ChannelIcon.Square, "M 5 5 H 19 V 19 H 5 Z" },
            { ChannelIcon.MovingAverage, "M 3 3 V 21 H 21 M 7 15 C 10 9 13 15 19 8" },
            { ChannelIcon.Volume, "M 6 20 V 14 M 10 20 V 8 M 14 20 V 11 M 18 20 V 4" },
            { ChannelIcon.LastSettings, "M 3 12 A 9 9 0 1 0 6 5.3 M 3 3 V 8 H 8 M 12 7 V 12 L 15 14" },
            { ChannelIcon.Group, "M 3 3 H 10 V 10 H 3 Z M 14 3 H 21 V 10 H 14 Z M 3 14 H 10 V 21 H 3 Z M 14 14 H 21 V 21 H 14 Z" },
            { ChannelIcon.Ban, "M 12 2 A 10 10 0 1 0 12 22 A 10 10 0 1 0 12 2 Z M 4.9 4.9 L 19.1 19.1" },
            { ChannelIcon.Bank, "M 3 22 H 21 M 6 18 V 11 M 10 18 V 11 M 14 18 V 11 M 18 18 V 11 M 12 2 L 20 7 H 4 Z" },
        };

        // Solid shapes; every other icon is a line drawing.
        private static readonly HashSet<ChannelIcon> Filled = new HashSet<ChannelIcon>
        {
            ChannelIcon.Lightning, ChannelIcon.Crown, ChannelIcon.Heart, ChannelIcon.Sparkle,
            ChannelIcon.Up, ChannelIcon.Down, ChannelIcon.Both, ChannelIcon.Square
        };

        /// <summary>The icon's path data on a 24-unit grid, as Geometry.Parse reads it.</summary>
        public static string PathData(ChannelIcon icon)
        {
            string data;
            return Paths.TryGetValue(icon, out data) ? data : Paths[ChannelIcon.Lightning];
        }

        /// <summary>True when the icon is drawn as a solid shape (Fill) rather than a line (Stroke).</summary>
        public static bool IsFilled(ChannelIcon icon)
        {
            return Filled.Contains(icon);
        }

        // Words that point one way; checked on whole words so "low" does not match "follow".
        private static readonly string[] UpWords = { "up", "high", "highs", "bull", "bullish", "above", "rise", "rising", "gain", "gainers", "long", "breakout", "buy", "new high", "crossed above", "running up" };
        private static readonly string[] DownWords = { "down", "low", "lows", "bear", "bearish", "below", "fall", "falling", "loss", "losers", "short", "breakdown", "sell", "new low", "crossed below", "running down" };

        // Keyword rules for everything that is not a direction, tried in order.
        private static readonly KeyValuePair<string[], ChannelIcon>[] Rules =
        {
            Rule(ChannelIcon.Candle, "candle", "doji", "hammer", "engulfing", "chart"),
            Rule(ChannelIcon.MovingAverage, "average", "sma", "ema", "vwap", "ma"),
            Rule(ChannelIcon.Volume, "volume", "shares", "level 2", "bid", "ask", "spread"),
            Rule(ChannelIcon.News, "news", "halt", "halted", "filing", "earnings"),
            Rule(ChannelIcon.Reversal, "reversal", "pullback", "retrace", "bounce", "fade"),
            Rule(ChannelIcon.Target, "target", "breakout", "channel", "resistance", "support"),
            Rule(ChannelIcon.Range, "range", "consolidation", "inside", "bars"),
            Rule(ChannelIcon.Dollar, "price", "dollar", "$", "cash", "cap"),
            Rule(ChannelIcon.Globe, "sector", "market", "sp500", "index", "country", "exchange"),
            Rule(ChannelIcon.Crown, "top", "leaders", "popular", "best", "rank"),
            Rule(ChannelIcon.Pie, "multi", "strategies", "float"),
            Rule(ChannelIcon.Eye, "single stock", "watch", "details"),
            Rule(ChannelIcon.Heart, "favorite", "favourite", "watchlist"),
            Rule(ChannelIcon.Flask, "backtest", "odds", "test", "history"),
            Rule(ChannelIcon.Chip, "formula", "custom", "filter"),
            Rule(ChannelIcon.Sparkle, "ai", "assistant", "holly", "smart"),
            Rule(ChannelIcon.Lightning, "alert", "alerts", "momentum", "fast", "spike"),
            Rule(ChannelIcon.Briefcase, "list", "lists", "portfolio", "positions"),
            Rule(ChannelIcon.Book, "help", "guide", "manual"),
            Rule(ChannelIcon.Video, "video", "webinar"),
        };

        private static KeyValuePair<string[], ChannelIcon> Rule(ChannelIcon icon, params string[] words)
        {
            return new KeyValuePair<string[], ChannelIcon>(words, icon);
        }

        /// <summary>
        /// The icon for a row from its title, detail and shelf: a direction when the words lean one
        /// way (TrendUp / TrendDown, which callers read as bullish / bearish), else the first
        /// keyword rule that matches, else the lightning.
        /// </summary>
        public static ChannelIcon For(string title, string detail, string shelf = null)
        {
            string text = Words(title) + " " + Words(detail);
            bool up = HasAny(text, UpWords);
            bool down = HasAny(text, DownWords);
            if (up != down) return up ? ChannelIcon.TrendUp : ChannelIcon.TrendDown;
            ChannelIcon icon;
            if (Match(text, out icon)) return icon;
            if (Match(Words(shelf), out icon)) return icon;
            return ChannelIcon.Lightning;
        }

        /// <summary>
        /// The icon for a sort or filter value: volume, price and the like by their words;
        /// anything else by the direction of the sort (biggest on top is up).
        /// </summary>
        public static ChannelIcon ForRank(string description, bool biggestOnTop)
        {
            ChannelIcon icon;
            string text = Words(description);
            if (HasAny(text, new[] { "volume", "shares" })) return ChannelIcon.Volume;
            if (HasAny(text, new[] { "price", "dollar", "$" })) return ChannelIcon.Dollar;
            if (HasAny(text, new[] { "average", "sma", "ema", "vwap" })) return ChannelIcon.MovingAverage;
            if (HasAny(text, new[] { "range", "bars", "consolidation" })) return ChannelIcon.Range;
            if (HasAny(text, new[] { "time", "minutes", "days" })) return ChannelIcon.LastSettings;
            if (Match(text, out icon) && icon != ChannelIcon.Lightning && icon != ChannelIcon.Crown) return icon;
            return biggestOnTop ? ChannelIcon.TrendUp : ChannelIcon.TrendDown;
        }

        /// <summary>The icon for a symbol list, by its name and then its folder.</summary>
        public static ChannelIcon ForList(string listName, string folder = null)
        {
            string text = Words(listName) + " " + Words(folder);
            if (HasAny(text, new[] { "favorite", "favourite", "favorites", "watch", "watchlist" })) return ChannelIcon.Heart;
            if (HasAny(text, new[] { "exclude", "excluded", "block", "ban", "avoid" })) return ChannelIcon.Ban;
            if (HasAny(text, new[] { "sector", "index", "etf", "market" })) return ChannelIcon.Globe;
            return ChannelIcon.Briefcase;
        }

        private static bool Match(string text, out ChannelIcon icon)
        {
            foreach (var rule in Rules)
                if (HasAny(text, rule.Key))
                {
                    icon = rule.Value;
                    return true;
                }
            icon = ChannelIcon.Lightning;
            return false;
        }

        // Lower case, punctuation turned to spaces and padded, so words match whole.
        private static string Words(string text)
        {
            if (string.IsNullOrEmpty(text)) return " ";
            var chars = text.ToLowerInvariant().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '$') chars[i] = ' ';
            return " " + new string(chars) + " ";
        }

        private static bool HasAny(string words, string[] keys)
        {
            foreach (string key in keys)
                if (words.IndexOf(" " + key + " ", StringComparison.Ordinal) >= 0) return true;
            return false;
        }
    }
}
