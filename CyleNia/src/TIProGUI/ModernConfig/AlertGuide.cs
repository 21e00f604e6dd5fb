/*
 * Gives plain-words help for alerts: it picks the trader's goal by key and turns an alert name
 * into a one-sentence description. Explain passes the name through AlertCatalog.ConceptOf and
 * tries the ordered Lines table against the result. The first regex that matches supplies the
 * sentence, built from its captured groups and often from Way, which reduces a direction word to
 * "up" or "down". Goals and Lines are static readonly arrays built once, in declaration order,
 * when the type initializes. Order matters in both: Goal and GoalOf take the first goal that fits,
 * and Explain takes the first line that matches.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// What each alert DOES, in plain words, and the goals a trader picks
    /// from the Guide tab. The descriptions are derived from the alert's
    /// concept by pattern rather than written one by one.
    /// </summary>
    public static class AlertGuide
    {
        /// <summary>The "most popular" goal's key.</summary>
        public const string PopularKey = "popular";

        /// <summary>The "show everything, grouped by kind" goal's key.</summary>
        public const string AllKey = "all";

        /// <summary>
        /// The goals, in the order the Guide tab lists them. Popular comes
        /// first because a trader with no idea where to point is the one the
        /// tab exists for.
        ///
        /// The last is the escape hatch: every alert, in plain-words groups,
        /// for someone who knows what they want and only needs to find it.
        /// </summary>
        public static readonly AlertGoal[] Goals =
        {
            new AlertGoal
            {
                // Popular, and All at the end of the array, set no Families, unlike every other
                // goal here, so what they show is left to AlertGoal and to code that checks
                // PopularKey and AllKey. The family strings in the other goals must match catalog
                // family names exactly. For example, "Candlesticks" is the same literal that
                // ChannelStarter.CandleAlerts filters on.
                Key = PopularKey, Title = "Popular", Icon = ChannelIcon.Crown,
                Blurb = "The alerts most traders start with."
            },
            new AlertGoal
            {
                Key = "breakouts", Title = "Breakouts", Icon = ChannelIcon.Target,
                Blurb = "A stock breaking out of a range, a channel or the opening range.",
                Families = new[] { "Breakouts & Consolidation", "Opening Range" }
            },
            new AlertGoal
            {
                Key = "highs", Title = "Highs & lows", Icon = ChannelIcon.TrendUp,
                Blurb = "New highs and lows: of the day, the last minutes, or the last year.",
                Families = new[] { "Highs & Lows" }
            },
            new AlertGoal
            {
                Key = "momentum", Title = "Momentum", Icon = ChannelIcon.Lightning,
                Blurb = "Stocks running, thrusting or trending right now.",
                Families = new[] { "Momentum" }
            },
            new AlertGoal
            {
                Key = "reversals", Title = "Pullbacks & reversals", Icon = ChannelIcon.Reversal,
                Blurb = "A move that pauses, gives back, or turns around, gaps included.",
                Families = new[] { "Pullbacks & Reversals", "Gaps" }
            },
            new AlertGoal
            {
                Key = "candles", Title = "Candles & patterns", Icon = ChannelIcon.Candle,
                Blurb = "Candlestick patterns on intraday bars, and chart patterns.",
                Families = new[] { "Candlesticks", "Chart Patterns" }
            },
            new AlertGoal
            {
                Key = "averages", Title = "Averages & VWAP", Icon = ChannelIcon.MovingAverage,
                Blurb = "Crosses of moving averages, VWAP, the open and the close, MACD and stochastics.",
                Families = new[] { "Moving Averages", "Indicators (MACD & Stochastic)", "VWAP", "Open & Close" }
            },
            new AlertGoal
            {
                Key = "volume", Title = "Volume & Level 2", Icon = ChannelIcon.Volume,
                Blurb = "Unusual volume, big prints and what the bid and the ask are doing.",
                Families = new[] { "Volume & Prints", "Level 2 & Market Makers" }
            },
            new AlertGoal
            {
                Key = "market", Title = "Sector, market & stops", Icon = ChannelIcon.Globe,
                Blurb = "A stock against its sector or the market, and trailing stops.",
                Families = new[] { "Sector & Market", "Trailing Stops" }
            },
            new AlertGoal
            {
                Key = "halts", Title = "Halts & news", Icon = ChannelIcon.News,
                Blurb = "Trading halts and resumes.",
                Families = new[] { "Halts & News" }
            },
            new AlertGoal
            {
                Key = AllKey, Title = "All alerts", Icon = ChannelIcon.More,
                Blurb = "Every alert, grouped by kind. Point at one to read what it does."
            }
        };

        /// <summary>The goal a key names, else the first one (Popular).</summary>
        public static AlertGoal Goal(string key)
        {
            // The key is compared with ordinary case-sensitive string equality, so "Breakouts", an
            // unknown key or a null key all fall back to Goals[0], Popular. This method therefore
            // never returns null, and a caller can pass a stale saved key safely. If two goals
            // shared a key, the earlier one would win; the keys listed here are all distinct.
            return Goals.FirstOrDefault(g => g.Key == key) ?? Goals[0];
        }

        /// <summary>The first goal showing the alert, for banner wording.</summary>
        public static AlertGoal GoalOf(AlertTags tags)
        {
            // Goals are scanned in listed order and the first whose Has accepts the tags is
            // returned. Because Popular comes first, any alert that Popular's Has accepts is
            // reported as Popular rather than under its own family's goal. If no goal accepts the
            // tags, FirstOrDefault yields null, so banner code must handle a missing goal.
            return Goals.FirstOrDefault(g => g.Has(tags));
        }

        /// <summary>
        /// One description pattern. Tried in order against the alert's
        /// concept; the first that matches wins.
        /// </summary>
        private sealed class Line
        {
            /// <summary>
            /// The pattern is tested against the alert's concept, not its display name. Patterns
            /// without ^ or $ match anywhere in the concept, which is why some lines have to come
            /// before others in the table.
            /// </summary>
            public Regex When;
            /// <summary>
            /// Receives the successful Match so the sentence can reuse captured words such as "up",
            /// "bid" or a number of days.
            /// </summary>
            public Func<Match, string> Say;
        }

        /// <summary>
        /// IgnoreCase lets the lowercase patterns match concepts written as "New high" or "Crossed
        /// above VWAP". CultureInvariant keeps that case folding the same whatever the user's
        /// current culture is.
        /// </summary>
        private const RegexOptions Opts =
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>
        /// Each Regex is constructed once here, while the static Lines array is initialized, and is
        /// then reused on every Explain call.
        /// </summary>
        private static Line L(string pattern, Func<Match, string> say)
            => new Line { When = new Regex(pattern, Opts), Say = say };

        /// <summary>
        /// Overload for lines whose sentence never varies: it wraps the fixed text in a function
        /// that ignores the match.
        /// </summary>
        private static Line L(string pattern, string say)
            => L(pattern, _ => say);

        /// <summary>
        /// "breakout" → up, "breakdown" → down — or whatever direction a
        /// phrase pushes a price ("Upward", "Positive", "Breaks above"). Both
        /// directions of an alert's concept set come out of this one line
        /// rather than two entries that differ by one word.
        /// </summary>
        private static string Way(string word)
            => Regex.IsMatch(word ?? "",
                "^(?:above|up|high|highs|breakout|buy|bullish|bottom|positive|upward|green)",
                Opts) ? "up" : "down";

        /// <summary>
        /// What an alert does, in one plain sentence, or null when no pattern
        /// covers it.
        /// </summary>
        public static string Explain(string name)
        {
            // A null name becomes "" before the lookup. All matching below runs on the concept
            // this returns, so two names sharing a concept get the same sentence.
            string concept = AlertCatalog.ConceptOf(name ?? "");
            // A linear scan over the whole table on each call, in declaration order. There is no
            // index, so a line placed earlier always shadows a later one that would also match.
            foreach (Line l in Lines)
            {
                // Match finds the first occurrence anywhere in the concept unless the pattern is
                // anchored. For example, "check mark" would also match "Inverted check mark",
                // which is why the inverted line sits above it.
                Match m = l.When.Match(concept);
                // Stops at the first success. For example, for "Crossed above 200 day moving
                // average", group 1 is "above" and group 2 is "200", giving "Price crosses above
                // its 200-day moving average."
                if (m.Success) return l.Say(m);
            }
            // Reached when no line matches. For example, an empty concept gives null because every
            // pattern needs literal text. Callers must treat null as "no description" rather than
            // show it.
            return null;
        }

        /// <summary>
        /// Ordered so that longer or more specific patterns come before the shorter ones that would
        /// also match them. Examples are "new high ask" before "new high", "running up now" before
        /// "running up", "inverted head and shoulders" before "head and shoulders", "market crossed
        /// up" before "market crossed", and the specialist form of "trading above" before the plain
        /// one. Way only tests how a word starts: "Upward", "bottom" and "green" give up, while
        /// "breakdown", "bearish", "red" and null give down. So "Standard deviation breakdown"
        /// reads "Moves down more standard deviations than usual…". For "Pre-market highs",
        /// TrimEnd('s') turns "highs" into "high", giving "A new high before the open."
        /// </summary>
        private static readonly Line[] Lines =
        {
            // --- Highs and lows ----------------------------------------
            L(@"^new (high|low) (ask|bid)",
                m => "A new " + m.Groups[1].Value.ToLowerInvariant() + " on the " +
                     m.Groups[2].Value.ToLowerInvariant() +
                     " side of the quote, with at least the threshold's shares."),
            L(@"^new (high|low)",
                m => "Trades at a new " + m.Groups[1].Value.ToLowerInvariant() +
                     ": of the day by default, or of the last N days with a " +
                     "threshold (365 is a 52-week " +
                     m.Groups[1].Value.ToLowerInvariant() + ")."),
            L(@"^(pre|post)-market (highs|lows)",
                m => "A new " + m.Groups[2].Value.ToLowerInvariant()
                                .TrimEnd('s') + " " +
                     (m.Groups[1].Value.ToLowerInvariant() == "pre"
                         ? "before the open" : "after the close") + "."),
            L(@"^intraday (high|low)",
                m => "A new " + m.Groups[1].Value.ToLowerInvariant() +
                     " of the last few minutes (its bar: 5, 10, 15, 30 or 60)."),
            L(@"crossed daily (highs|lows)",
                m => "Crosses the " +
                     (m.Groups[1].Value.ToLowerInvariant() == "highs"
                         ? "highest high" : "lowest low") +
                     " of the last N days, a level many traders watch."),

            // --- Momentum ----------------------------------------------
            // "Running up now" must come before "Running up": the shorter
            // pattern matches both.
            L(@"^running (up|down) now",
                m => "Moving " + m.Groups[1].Value.ToLowerInvariant() +
                     " fast right now, faster than its usual pace."),
            L(@"^running (up|down)",
                m => "A steady run " + m.Groups[1].Value.ToLowerInvariant() +
                     " over the last minutes; a threshold of 1 shows the " +
                     "most, 10 the fewest."),
            L(@"^% (up|down) for the day",
                m => "Is " + m.Groups[1].Value.ToLowerInvariant() +
                     " at least the threshold's percent from yesterday's close."),
            L(@"standard deviation (breakout|breakdown)",
                m => "Moves " + Way(m.Groups[1].Value) +
                     " more standard deviations than usual: an unusually big " +
                     "move for this stock."),
            L(@"(upward|downward) thrust",
                m => "A sudden burst " + Way(m.Groups[1].Value) +
                     " inside one bar."),
            L(@"linear regression (up|down) trend",
                m => "A clean trend " + m.Groups[1].Value.ToLowerInvariant() +
                     " on its bars, fitted by a straight line."),

            L(@"^channel (breakout|breakdown)",
                m => "Breaks " + (Way(m.Groups[1].Value) == "up" ? "above" : "below") +
                     " the channel it has been trading in."),
            L(@"^consolidation (breakout|breakdown)",
                m => "Breaks " + (Way(m.Groups[1].Value) == "up" ? "above" : "below") +
                     " a tight range of the last minutes."),
            L(@"^consolidation$",
                "Trading in an unusually tight range: a move may be coming."),
            L(@"^crossed (above|below) (resistance|support)",
                m => "Crosses " + m.Groups[1].Value.ToLowerInvariant() +
                     " a " + m.Groups[2].Value.ToLowerInvariant() +
                     " level drawn from the last hours of trading."),
            L(@"^opening range (breakout|breakdown)",
                m => "Breaks " + (Way(m.Groups[1].Value) == "up"
                        ? "above the high" : "below the low") +
                     " of the first minutes of the day (its bar: 1 to 60)."),
            L(@"^(bullish|bearish) opening power bar",
                m => "A strong " + Way(m.Groups[1].Value) + " bar right at the open."),

            // --- Averages ----------------------------------------------
            L(@"^crossed (above|below) (\d+) day moving average",
                m => "Price crosses " + m.Groups[1].Value.ToLowerInvariant() +
                     " its " + m.Groups[2].Value + "-day moving average."),
            L(@"^(\d+) period sma crossed (above|below) (\d+) period sma",
                m => "The " + m.Groups[1].Value + "-bar average crosses " +
                     m.Groups[2].Value.ToLowerInvariant() + " the " +
                     m.Groups[3].Value + "-bar average, on its bar."),
            L(@"macd crossed (above|below) signal",
                m => "MACD crosses " + m.Groups[1].Value.ToLowerInvariant() +
                     " its signal line."),
            L(@"macd crossed (above|below) zero",
                m => "MACD crosses " + m.Groups[1].Value.ToLowerInvariant() + " zero."),
            L(@"stochastic crossed (above|below)",
                m => "The stochastic crosses " + m.Groups[1].Value.ToLowerInvariant() +
                     " " + (m.Groups[1].Value.ToLowerInvariant() == "above"
                        ? "20, out of oversold" : "80, out of overbought") + "."),
            L(@"^crossed (above|below) vwap",
                m => "Price crosses " + m.Groups[1].Value.ToLowerInvariant() +
                     " VWAP, the day's volume-weighted average price."),
            L(@"^(positive|negative) vwap divergence",
                m => "Moving " + Way(m.Groups[1].Value) +
                     " away from VWAP by at least the threshold's percent."),
            L(@"^crossed (above|below) (open|close)",
                m => "Price crosses " + m.Groups[1].Value.ToLowerInvariant() + " " +
                     (m.Groups[2].Value.ToLowerInvariant() == "open"
                        ? "today's open" : "yesterday's close") + "."),

            // --- Pullbacks and reversals -------------------------------
            L(@"^gap (up|down) reversal",
                m => "Gapped " + m.Groups[1].Value.ToLowerInvariant() +
                     " at the open, then turns back through the open."),
            L(@"^false gap (up|down) retracement",
                m => "Gapped " + m.Groups[1].Value.ToLowerInvariant() +
                     ", then fills at least the threshold's percent of the gap."),
            L(@"(\d+)% pullback from (lows|highs)",
                m => "After a move off the day's " + m.Groups[2].Value.ToLowerInvariant() +
                     ", gives back " + m.Groups[1].Value + "% of it."),
            L(@"inverted check mark",
                "A dip and a weak bounce that rolls over: the inverted check mark."),
            L(@"check mark",
                "A dip, then a recovery past where it started: the check mark."),
            L(@"fibonacci (\d+)% (buy|sell)",
                m => "A " + (m.Groups[2].Value.ToLowerInvariant() == "buy"
                        ? "bounce" : "turn down") + " at the " + m.Groups[1].Value +
                     "% Fibonacci retracement."),
            L(@"(green|red) bar reversal",
                m => "A " + m.Groups[1].Value.ToLowerInvariant() +
                     " bar after a run of the other color: a turn " +
                     Way(m.Groups[1].Value) + "."),
            L(@"1-2-3 continuation (buy|sell) (signal|setup)",
                m => "The 1-2-3 pattern: a move, a pause, and " +
                     (m.Groups[2].Value.ToLowerInvariant() == "setup"
                        ? "the setup forming" : "the move resuming") + "."),

            // --- Candles and patterns ----------------------------------
            L(@"\bdoji\b",
                "A doji: it opened and closed at nearly the same price, indecision."),
            L(@"hanging man",
                "A hanging man: a long lower wick after a rise, a possible top."),
            L(@"\bhammer\b",
                "A hammer: a long lower wick after a fall, a possible bottom."),
            L(@"(bullish|bearish) engulfing",
                m => "A " + m.Groups[1].Value.ToLowerInvariant() +
                     " engulfing bar: its body swallows the bar before it."),
            L(@"piercing pattern",
                "A piercing pattern: after a down bar, an up bar that closes " +
                "above its middle."),
            L(@"dark cloud cover",
                "Dark cloud cover: after an up bar, a down bar that closes " +
                "below its middle."),
            L(@"(bottoming|topping) tail",
                m => "A long " + (m.Groups[1].Value.ToLowerInvariant() == "bottoming"
                        ? "lower" : "upper") + " wick: price was pushed back from the " +
                     (m.Groups[1].Value.ToLowerInvariant() == "bottoming"
                        ? "low" : "high") + "."),
            L(@"narrow range (buy|sell) bar",
                m => "A very narrow bar that closes near its " +
                     (m.Groups[1].Value.ToLowerInvariant() == "buy"
                        ? "high" : "low") + "."),
            L(@"\bnr7\b",
                "The narrowest bar of the last seven: a quiet spell before a move."),
            L(@"wide range bar",
                "An unusually wide bar: a big move inside one bar."),
            L(@"double (bottom|top)",
                m => "A double " + m.Groups[1].Value.ToLowerInvariant() +
                     ": two tests of the same level."),
            L(@"inverted head and shoulders",
                "An inverted head and shoulders: three dips, the middle one " +
                "deepest, a possible bottom."),
            L(@"head and shoulders",
                "A head and shoulders: three peaks, the middle one highest, " +
                "a possible top."),
            L(@"(triangle|rectangle|broadening) (bottom|top)",
                m => "A " + m.Groups[1].Value.ToLowerInvariant() +
                     " pattern breaking at its " +
                     m.Groups[2].Value.ToLowerInvariant() + "."),

            // --- Volume and prints -------------------------------------
            L(@"high relative volume",
                "Trading far more than usual for this time of day."),
            L(@"volume spike",
                "A burst of volume in one minute, many times the usual."),
            L(@"strong volume",
                "Volume strong for the time of day."),
            L(@"unusual number of prints",
                "Many more trades than usual in a short time."),
            L(@"block trade",
                "One very large trade: at least the threshold's shares."),
            L(@"large (bid|ask) size",
                m => "An unusually large size on the " +
                     m.Groups[1].Value.ToLowerInvariant() + "."),

            // --- Level 2 and market makers -----------------------------
            L(@"market crossed (up|down)",
                m => "The bid and the ask cross, with the quote moving " +
                     m.Groups[1].Value.ToLowerInvariant() + "."),
            L(@"market crossed",
                "The bid is above the ask: a crossed market."),
            L(@"market locked",
                "The bid equals the ask: a locked market."),
            L(@"large spread",
                "An unusually wide gap between the bid and the ask."),
            L(@"trading (above|below) specialist",
                m => "Trading " + m.Groups[1].Value.ToLowerInvariant() +
                     " the specialist's quote."),
            // "Trading Above" is the inside quote; the specialist forms say
            // specialist. Handled above: this one is entered only when the
            // name has none of that.
            L(@"trading (above|below)",
                m => "Trades print " + m.Groups[1].Value.ToLowerInvariant() +
                     " the inside quote."),
            L(@"offer stepping down",
                "The offer keeps moving down: sellers lowering their price."),
            L(@"nyse (buy|sell) imbalance",
                m => "The NYSE reports more " + m.Groups[1].Value.ToLowerInvariant() +
                     " orders than " + (m.Groups[1].Value.ToLowerInvariant() == "buy"
                        ? "sell" : "buy") + " orders for the open or the close."),

            // --- Sector and market -------------------------------------
            L(@"sector (breakout|breakdown)",
                m => "Moving " + Way(m.Groups[1].Value) +
                     " much more than its sector."),
            L(@"(positive|negative) market divergence",
                m => "Moving " + Way(m.Groups[1].Value) +
                     " while the market does not."),

            // --- Trailing stops ----------------------------------------
            L(@"trailing stop, % (up|down)",
                m => "Moves " + m.Groups[1].Value.ToLowerInvariant() +
                     " the threshold's percent off its extreme, as a trailing " +
                     "stop would."),
            L(@"trailing stop, volatility (up|down)",
                m => "A trailing stop set by the stock's volatility is hit " +
                     (m.Groups[1].Value.ToLowerInvariant() == "up"
                        ? "on the way up" : "on the way down") + "."),

            // --- Halts and news ----------------------------------------
            L(@"^halt$", "Trading in the stock is halted."),
            L(@"^resume$", "Trading resumes after a halt.")
        };

        /// <summary>
        /// The popular concepts: the ones a new trader should have met first.
        /// </summary>
        public static readonly string[] PopularConcepts = {
            "New high", "New low",
            "Running up now", "Running down now",
            "Opening range breakout", "Opening range breakdown",
            "Crossed above VWAP", "Crossed below VWAP",
            "High relative volume", "Volume spike",
            "Channel breakout", "Channel breakdown",
            "Gap down reversal", "Gap up reversal",
            "Crossed above 200 day moving average", "Crossed below 200 day moving average",
            "Halt"
        };
    }
}
