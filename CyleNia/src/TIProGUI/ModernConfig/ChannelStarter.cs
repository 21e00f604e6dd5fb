using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// What a new channel starts with: its filters, the candle alerts on
    /// the five- and fifteen-minute bars that a search's pattern names, and
    /// the momentum alerts for its lean.
    /// </summary>
    public static class ChannelStarter
    {
        /// <summary>
        /// Filters every new channel opens with. Priced at least $1, so
        /// penny stocks stay out.
        /// </summary>
        public const string StarterFilterWords =
            "volume at least 500K, relative volume at least 1.1, price at least 1";

        /// <summary>
        /// Same options as the guide's patterns: rules are written in lowercase and match any case.
        /// </summary>
        private const RegexOptions Opts =
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>The starter filters, resolved against the catalog.</summary>
        public static List<SearchBound> Filters(IEnumerable<CatalogField> catalog)
        {
            // The two nulls are passed unchanged to Read. Only the resolved Bounds are kept;
            // anything else the parse returns is dropped.
            return SearchToSettings.Read(StarterFilterWords, catalog, null, null).Bounds;
        }

        /// <summary>Candle alerts a channel starts watching, in this order.</summary>
        private static readonly int[] CandleBars = { 5, 15 };

        // ----- Candle alerts, with depth 1 ------------------------------

        /// <summary>
        /// The candle concepts a search's pattern words name. The first rule
        /// that matches wins.
        /// </summary>
        private static readonly KeyValuePair<Regex, string[]>[] CandleRules =
        {
            R(@"bullish\s+engulf",   "bullish engulfing"),
            R(@"bearish\s+engulf",   "bearish engulfing"),
            R(@"hanging\s+man",      "hanging man"),
            R(@"hammer",             "hammer", "bottoming tail"),
            R(@"shooting\s+star|gravestone", "topping tail"),
            R(@"dragonfly",          "bottoming tail", "doji"),
            R(@"doji|spinning\s+top", "doji"),
            R(@"piercing",           "piercing pattern"),
            R(@"dark\s+cloud",       "dark cloud cover")
        };

        /// <summary>Bullish patterns.</summary>
        private static readonly string[] BullishCandles =
        {
            "hammer", "bullish engulfing", "piercing pattern", "bottoming tail"
        };

        /// <summary>Bearish patterns.</summary>
        private static readonly string[] BearishCandles =
        {
            "hanging man", "bearish engulfing", "dark cloud cover", "topping tail"
        };

        /// <summary>
        /// Builds one rule. A rule may name several concepts; the hammer rule, for example, also
        /// brings in the bottoming tail.
        /// </summary>
        private static KeyValuePair<Regex, string[]> R(string pattern, params string[] alerts)
            => new KeyValuePair<Regex, string[]>(
                new Regex(pattern, Opts),
                alerts);

        /// <summary>
        /// The catalog codes of the candle alerts a channel watches: the
        /// concepts the pattern names, or, when it names none, every bullish
        /// (direction above zero) or bearish (below zero) candle, else doji.
        ///
        /// Each concept's alerts on the five- and fifteen-minute bars are
        /// taken; where it has neither, the one whose bar is closest to five
        /// minutes.
        /// </summary>
        public static List<string> CandleAlerts(string pattern, int direction,
                                                IEnumerable<CatalogAlert> catalog)
        {
            // A null catalog gives an empty list, not an exception. Hidden alerts and alerts
            // outside the Candlesticks family are never offered.
            List<CatalogAlert> candles = (catalog ?? Enumerable.Empty<CatalogAlert>())
                .Where(a => a != null && !a.Tags.Hidden &&
                            a.Tags.Family == "Candlesticks").ToList();

            // Only the first matching rule counts, even when the text names two patterns. So
            // "hanging man" must come before "hammer", and "dragonfly" before the plain doji rule,
            // or the wider rule would win. A null pattern matches no rule.
            string[] names = CandleRules
                .Where(r => r.Key.IsMatch(pattern ?? ""))
                .Select(r => r.Value).FirstOrDefault();
            if (names == null)
            {
                // Zero means no lean: doji, the indecision candle, rather than either side's set.
                names = direction > 0 ? BullishCandles
                      : direction < 0 ? BearishCandles
                      : new[] { "doji" };
            }

            var found = new List<string>();
            foreach (string n in names)
            {
                // Concept match ignores case. The rule names are lowercase, while catalog concepts
                // may not be.
                List<CatalogAlert> variants = candles
                    .Where(a => string.Equals(a.Tags.Concept, n, StringComparison.OrdinalIgnoreCase))
                    .ToList();
                // Normally both the 5- and the 15-minute variants, if the catalog has them.
                List<CatalogAlert> named = variants
                    .Where(a => a.Tags.Minutes.HasValue &&
                                CandleBars.Contains(a.Tags.Minutes.Value)).ToList();
                if (named.Count == 0)
                {
                    // Fallback: one variant only. An alert with no bar length counts as 5,
                    // distance 0, so it wins. Example: bars 1, 10 and 30 have distances 4, 5 and
                    // 25, so 1 is picked. On a tie, OrderBy is stable and keeps catalog order.
                    named = variants
                        .OrderBy(a => Math.Abs(a.Tags.Minutes.GetValueOrDefault(5) - 5))
                        .Take(1).ToList();
                }
                foreach (CatalogAlert a in named)
                {
                    // Two rule names can lead to the same code, as with hammer plus bottoming
                    // tail. This keeps the first occurrence and its order.
                    if (!found.Contains(a.Code)) found.Add(a.Code);
                }
            }
            return found;
        }

        /// <summary>
        /// The catalog codes of the two alerts a lean starts with: a run and
        /// a new extreme in its direction, or, with no lean, both runs.
        /// </summary>
        public static List<string> AlertsFor(AlertDirection lean,
                                             IEnumerable<CatalogAlert> catalog)
        {
            // Null catalog and null entries are treated as absent; hidden alerts are never picked.
            var all = (catalog ?? Enumerable.Empty<CatalogAlert>())
                .Where(a => a != null && !a.Tags.Hidden).ToList();
            // Any lean other than Bearish or Bullish counts as no lean and gets both runs.
            string[] names = lean == AlertDirection.Bearish
                ? new[] { "Running down now", "New low" }
                : lean == AlertDirection.Bullish
                    ? new[] { "Running up now", "New high" }
                    : new[] { "Running up now", "Running down now" };
            // Matched by display name, not concept, ignoring case. A name missing from the catalog
            // is dropped, so the list may hold fewer than two codes, or none.
            return names
                .Select(n => all.FirstOrDefault(a =>
                    string.Equals(a.Name, n, StringComparison.OrdinalIgnoreCase))?.Code)
                .Where(c => c != null)
                .ToList();
        }
    }
}
