/*
 * Turns free text typed as a search into a SearchSetup: bounds on catalog fields, a sort column
 * and its order, stock lists to include or leave out, exchange choices, a row count, an
 * extended-hours flag, and the lists of missing and unknown words. Read first drops unusable
 * catalog entries, then normalizes the text and hands it to a Reader, whose steps run in a fixed
 * order. Each step matches its phrases with regular expressions and overwrites whatever it takes
 * with the same number of spaces, so later steps cannot read those words again and positions in
 * the text stay valid. Idea descriptions resolve filter words to catalog fields, sector and list
 * words resolve to catalog lists, and exchange words resolve to exchange codes; anything the
 * server lacks is reported under Missing, and words no step takes end up as unknown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.ModernConfig
{
    // Reads what somebody typed right into the list's name box as a description of a search and
    // turns it into settings: filter bounds, the sort column and its order, stock lists, exchanges,
    // the result count and extended hours. A word the reader does not know is collected as
    // unknown, never guessed into a filter.
    public static class SearchToSettings
    {
        /// <summary>
        /// Shared options for every pattern run through Each and for the unit-splitting step in
        /// Normalize: case is ignored, and matching does not depend on the current culture.
        /// </summary>
        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        /// <summary>
        /// A number with an optional dollar sign and scale word, captured as two groups: the
        /// digits, then the suffix. Patterns that embed it read both through Number as group g and
        /// g+1, so "$1.5 m" gives "1.5" and "m", which TryNumber turns into 1500000. Commas may
        /// appear inside the digits, and a bare ".5" is accepted.
        /// </summary>
        private const string Num = @"\$?\s?(\d[\d,]*(?:\.\d+)?|\.\d+)\s?(k|m|mm|b|bn|thousand|million|mil|billion)?\b";
        /// <summary>
        /// Words for a lower bound. Its groups are non-capturing, so a pattern can wrap it in one
        /// capturing group and the group numbers after it stay fixed.
        /// </summary>
        private const string AtLeast = @"(?:at\s+least|over|above|more\s+than|greater\s+than|minimum(?:\s+of)?|min|>=?|no\s+less\s+than)";
        private const string AtMost = @"(?:at\s+most|under|below|less\s+than|fewer\s+than|lower\s+than|cheaper\s+than|maximum(?:\s+of)?|max|<=?|no\s+more\s+than|up\s+to)";
        // Common words that are never reported as unknown.
        private static readonly HashSet<string> Filler = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "a", "an", "the", "and", "or", "of", "on", "in", "for", "with", "that", "which",
            "who", "have", "has", "had", "are", "is", "were", "was", "be", "been", "being",
            "stock", "stocks", "symbol", "symbols", "ticker", "tickers", "name", "names",
            "company", "companies", "equities", "shares", "share", "show", "me", "find", "give",
            "list", "get", "watch", "see", "want", "looking", "look", "i", "all", "any", "some",
            "only", "just", "also", "plus", "to", "at", "trading", "traded", "trade", "today",
            "now", "currently", "right", "priced", "price", "volume", "by", "from", "between",
            "than", "more", "less",
        };

        static SearchToSettings()
        {
            // Most patterns here are built as strings and passed to the static Regex methods,
            // which keep parsed patterns in a shared cache. A cache of 1024 entries lets the many
            // sector, country, exchange and list patterns stay parsed between calls. A size
            // already above 1024 is kept.
            if (Regex.CacheSize < 1024) Regex.CacheSize = 1024;
        }

        // A filter the text can name. Exact is a description matched as a whole; otherwise each
        // set of Spellings is tried in turn against the words of every description, leaving out
        // those that hold an Avoid word, preferring fields with the given units and then the
        // shortest description.
        private sealed class Idea
        {
            /// <summary>
            /// Label is what goes into Missing when no field fits. It also names the span in the
            /// change-over-minutes and range ideas.
            /// </summary>
            public string Label;
            /// <summary>
            /// Short heads the summary that ShortFor builds, as in "Float under 20M". When it is
            /// empty, only the number, or "Under" and the number, is shown.
            /// </summary>
            public string Short = "";
            public string Before = "";   // "$10" ...
            public string After = "";    // "5%"
            public string RangeName;     // "yesterday's" in "Above yesterday's high"
            public string[][] Spellings; // word sets, tried in order
            /// <summary>
            /// Units is text searched for inside a field's Units, ignoring case. Null turns the
            /// unit preference off.
            /// </summary>
            public string Units;
            public string Exact;
            /// <summary>
            /// A field is ruled out when any of these words is among the words of its description.
            /// </summary>
            public string[] Avoid = new string[0];
            public CatalogField Find(IReadOnlyList<CatalogField> fields)
            {
                // An exact description wins first. It is trimmed and compared ignoring case, and
                // when Units is set the field's units must match too. For PriceIdea this picks a
                // field described as "Price" whose units hold "$".
                if (Exact != null)
                {
                    CatalogField found = fields.FirstOrDefault(f =>
                        string.Equals(f.Description.Trim(), Exact, StringComparison.OrdinalIgnoreCase)
                        && (Units == null || UnitsMatch(f)));
                    if (found != null) return found;
                }
                foreach (string[] words in Spellings)
                {
                    List<CatalogField> named = fields.Where(f =>
                    {
                        // The description's words come from ClassicSearch.Words. Each spelling is
                        // upper-cased before the lookup, so it is compared in that form.
                        HashSet<string> name = ClassicSearch.Words(new[] { f.Description });
                        return words.All(w => name.Contains(w.ToUpperInvariant()))
                            && !Avoid.Any(a => name.Contains(a.ToUpperInvariant()));
                    }).ToList();
                    // A word set that names no field passes to the next, less specific one. For
                    // VolumeIdea, "volume today" is tried before plain "volume".
                    if (named.Count == 0) continue;
                    // Fields with the wanted units are preferred. When none has them, the fields
                    // named by the words are still used rather than giving up.
                    List<CatalogField> sure = Units == null ? named : named.Where(UnitsMatch).ToList();
                    // Among the remaining fields the shortest description wins, so "Price" beats a
                    // longer description that also holds PRICE but no Avoid word.
                    return (sure.Count > 0 ? sure : named).OrderBy(f => f.Description.Length).First();
                }
                // No word set named a field. Bound and Sort then record the idea's Label as
                // missing.
                return null;
            }
            private bool UnitsMatch(CatalogField f)
            {
                // This is a substring test, so Units "share" also matches a field whose units read
                // "shares".
                return f.Units.IndexOf(Units, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
        /// <summary>
        /// The Avoid words keep descriptions that also mention a change, a range, an average or a
        /// target from being taken for the price itself.
        /// </summary>
        private static readonly Idea PriceIdea = new Idea
        {
            Label = "price", Before = "$", Exact = "Price", Units = "$",
            Spellings = new[] { new[] { "price" } },
            Avoid = new[] { "change", "range", "average", "target" },
        };
        /// <summary>
        /// Today's volume rules out the many volume variants (relative, average, per-minute,
        /// dollar, turnover, yesterday's, pre- and post-market, up and down) so that the plain
        /// share count is found.
        /// </summary>
        private static readonly Idea VolumeIdea = new Idea
        {
            Label = "volume today", Short = "Vol", Units = "share",
            Spellings = new[] { new[] { "volume", "today" }, new[] { "volume" } },
            Avoid = new[] { "relative", "average", "minute", "minutes", "min", "dollar", "turnover", "ratio", "yesterday", "pre", "post", "up", "down" },
        };
        /// <summary>
        /// The spelling with "daily" is tried first, and the fallback drops it. Share units are
        /// preferred.
        /// </summary>
        private static readonly Idea AverageVolumeIdea = new Idea
        {
            Label = "average volume", Short = "Avg vol", Units = "share",
            Spellings = new[] { new[] { "average", "daily", "volume" }, new[] { "average", "volume" } },
            Avoid = new[] { "relative", "minute", "minutes", "min", "dollar", "pre", "post" },
        };
        /// <summary>
        /// With no Units, any field that names relative volume is accepted. Minute-based variants
        /// are left out.
        /// </summary>
        private static readonly Idea RelativeVolumeIdea = new Idea
        {
            Label = "relative volume", Short = "RVol",
            Spellings = new[] { new[] { "relative", "volume" } },
            Avoid = new[] { "minute", "minutes", "min" },
        };
        /// <summary>
        /// Short-float, float-turnover and rotation descriptions are ruled out, as is any
        /// description whose words include "%".
        /// </summary>
        private static readonly Idea FloatIdea = new Idea
        {
            Label = "float", Short = "Float", Units = "share",
            Spellings = new[] { new[] { "float" } },
            Avoid = new[] { "short", "turnover", "rotation", "%" },
        };
        /// <summary>
        /// Market cap takes the shortest description with both "market" and "cap", preferring
        /// dollar units.
        /// </summary>
        private static readonly Idea MarketCapIdea = new Idea
        {
            Label = "market cap", Short = "Cap", Before = "$", Units = "$",
            Spellings = new[] { new[] { "market", "cap" } },
        };
        /// <summary>
        /// Percent units are preferred, and a description whose words include "$" is ruled out.
        /// </summary>
        private static readonly Idea GapIdea = new Idea
        {
            Label = "gap", Short = "Gap", After = "%", Units = "%",
            Spellings = new[] { new[] { "gap" } },
            Avoid = new[] { "$" },
        };
        /// <summary>
        /// Used for "gainers today": a change from the close, or a change today. Changes measured
        /// over minutes, from the open, or in pre- and post-market trading are ruled out.
        /// </summary>
        private static readonly Idea ChangeFromCloseIdea = new Idea
        {
            Label = "change today", Units = "%",
            Spellings = new[] { new[] { "change", "close" }, new[] { "change", "today" } },
            Avoid = new[] { "minute", "minutes", "open", "post", "pre" },
        };
        /// <summary>
        /// Used for "since the open". Minute-based changes from the open are ruled out.
        /// </summary>
        private static readonly Idea ChangeFromOpenIdea = new Idea
        {
            Label = "change from the open", Units = "%",
            Spellings = new[] { new[] { "change", "open" } },
            Avoid = new[] { "minute", "minutes" },
        };
        /// <summary>
        /// Builds an idea for a change over a span, spelled in minutes and, when the span is whole
        /// hours, in hours too. For 120 the word sets are "change 120 minute", "change 120
        /// minutes", "change 120 min", then "change 2 hour" and "change 2 hours".
        /// </summary>
        private static Idea ChangeOverMinutes(int minutes)
        {
            var spellings = new List<string[]>
            {
                new[] { "change", minutes.ToString(CultureInfo.InvariantCulture), "minute" },
                new[] { "change", minutes.ToString(CultureInfo.InvariantCulture), "minutes" },
                new[] { "change", minutes.ToString(CultureInfo.InvariantCulture), "min" },
            };
            // A span such as 45 minutes is not whole hours, so only the three minute spellings are
            // tried.
            if (minutes % 60 == 0)
            {
                string hours = (minutes / 60).ToString(CultureInfo.InvariantCulture);
                spellings.Add(new[] { "change", hours, "hour" });
                spellings.Add(new[] { "change", hours, "hours" });
            }
            // There are no Avoid words and no exact description. The minute or hour count in each
            // word set is what tells the change fields apart.
            return new Idea { Label = "change over " + minutes + " minutes", Units = "%", Spellings = spellings.ToArray() };
        }
        /// <summary>
        /// Turns a typed range name into a position-in-range idea, along with the wording used in
        /// phrases. For a name it does not know it returns null with spoken set to null, and
        /// RangePosition then leaves the words in the text.
        /// </summary>
        private static Idea RangeIdea(string span, out string spoken)
        {
            // Lower-cases the name and removes possessives and apostrophes: "Yesterday's" becomes
            // "yesterday", and "the prior day's" becomes "the prior day".
            string key = Regex.Replace(span.ToLowerInvariant(), @"['’]s\b|['’]", "").Trim();
            // Hyphens and runs of whitespace become single spaces, and a leading "the " is
            // dropped. So "the 52-week" becomes "52 week", and "the 10-day" becomes "10 day".
            key = Regex.Replace(Regex.Replace(key, @"\s+|-", " "), "^the\\s+", "");
            switch (key)
            {
                case "yesterday":
                case "prior day":
                case "yesterdays":
                case "prior days":
                case "previous day":
                case "previous days":
                case "last day":
                    spoken = "yesterday's";
                    // Three word sets cover descriptions that say previous day, yesterday or prior
                    // day.
                    return new Idea
                    {
                        Label = "position in yesterday's range",
                        Spellings = new[] { new[] { "position", "previous", "day", "range" }, new[] { "position", "yesterday", "range" }, new[] { "position", "prior", "day", "range" } },
                    };
                case "today":
                case "todays":
                case "day":
                case "days":
                    spoken = "today's";
                    // The Avoid words keep yesterday's range and the 5-, 10- and 20-day ranges
                    // out. Their descriptions also hold "position", "day" and "range", so they
                    // would otherwise fit the second word set.
                    return new Idea
                    {
                        Label = "position in today's range",
                        Spellings = new[] { new[] { "position", "range", "today" }, new[] { "position", "day", "range" } },
                        Avoid = new[] { "previous", "yesterday", "prior", "5", "10", "20" },
                    };
                case "the years":
                case "one year":
                case "the year":
                case "years":
                case "yearly":
                case "annual":
                case "1 year":
                case "year":
                case "52 week":
                    // RangePosition drops "the " from this wording for the short text, giving
                    // "Above 52-week high".
                    spoken = "the 52-week";
                    return new Idea
                    {
                        Label = "position in the 52-week range",
                        Spellings = new[] { new[] { "position", "year", "range" }, new[] { "position", "52", "week" } },
                    };
                default:
                    // Any other count of days: digits, or the words five, ten or twenty, followed
                    // by "day".
                    Match days = Regex.Match(key, @"^(\d+|five|ten|twenty) day$");
                    if (days.Success)
                    {
                        // Count words become digits so the word set matches descriptions written
                        // with numbers. "ten day" gives "10", spoken as "the 10-day".
                        string n = days.Groups[1].Value.Replace("five", "5").Replace("ten", "10").Replace("twenty", "20");
                        spoken = "the " + n + "-day";
                        return new Idea { Label = "position in the " + n + "-day range", Spellings = new[] { new[] { "position", n, "day", "range" } } };
                    }
                    spoken = null;
                    return null;
            }
        }

        // Words that name a sort. A list name of two or more words, none of them these, is
        // matched on its own; any other name needs "my", "the" or "list" with it.
        private static readonly HashSet<string> SearchWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "GAINERS", "GAINER", "LOSERS", "LOSER", "MOVERS", "RUNNERS", "UP", "DOWN", "VOLUME",
            "VOL", "PRICE", "HIGH", "HIGHS", "LOW", "LOWS", "GAP", "GAPPERS", "FLOAT", "TOP",
            "BIGGEST", "RANGE", "CAP", "CAPS", "PREMARKET", "MARKET",
        };
        // Exchange words, the more specific spellings first; Is tells which of the server's
        // exchanges a word stands for.
        private sealed class ExchangeWord { public string Key, Name, Typed; public Func<HashSet<string>, bool> Is; }
        /// <summary>
        /// Order matters here in two places. The alternation built in Exchanges tries these
        /// patterns in this order. Then the first entry whose pattern fits a matched name is the
        /// one used. So "nyse arca" is read as NYSE Arca before plain NYSE can take "nyse".
        /// </summary>
        private static readonly ExchangeWord[] ExchangeWords =
        {
            new ExchangeWord { Key = "arca", Name = "NYSE Arca", Typed = @"nyse\s*arca|arca", Is = w => w.Contains("ARCA") },
            new ExchangeWord { Key = "amex", Name = "AMEX", Typed = @"nyse\s+american|amex|american\s+stock\s+exchange",
                Is = w => w.Contains("AMEX") || (w.Contains("AMERICAN") && !w.Contains("ARCA")) },
            new ExchangeWord { Key = "venture", Name = "TSX Venture", Typed = @"tsx\s*-?\s*v(?:enture)?|tsxv",
                Is = w => (w.Contains("VENTURE") && w.Contains("TSX")) || w.Contains("TSXV") },
            new ExchangeWord { Key = "otcqb", Name = "OTCQB", Typed = @"otcqb", Is = w => w.Contains("OTCQB") },
            new ExchangeWord { Key = "otcqx", Name = "OTCQX", Typed = @"otcqx", Is = w => w.Contains("OTCQX") },
            new ExchangeWord { Key = "pink", Name = "Pink Sheets", Typed = @"pink\s*sheets?|pinks", Is = w => w.Contains("PINK") },
            new ExchangeWord { Key = "otc", Name = "OTC", Typed = @"otc(?:\s+markets?)?|over\s*-?\s*the\s*-?\s*counter", Is = IsOtc },
            new ExchangeWord { Key = "nyse", Name = "NYSE", Typed = @"nyse|new\s+york\s+stock\s+exchange",
                Is = w => (w.Contains("NYSE") || (w.Contains("NEW") && w.Contains("YORK"))) && !w.Contains("ARCA") && !w.Contains("AMERICAN") },
            new ExchangeWord { Key = "nasdaq", Name = "Nasdaq", Typed = @"nasdaq", Is = w => w.Contains("NASDAQ") },
            new ExchangeWord { Key = "bats", Name = "BATS", Typed = @"bats|cboe", Is = w => w.Contains("BATS") || w.Contains("CBOE") },
            new ExchangeWord { Key = "tsx", Name = "TSX", Typed = @"tsx|toronto(?:\s+stock\s+exchange)?", Is = w => (w.Contains("TSX") || w.Contains("TORONTO")) && !w.Contains("VENTURE") },
            new ExchangeWord { Key = "canada", Name = "Canada", Typed = @"canad(?:a|ian)", Is = IsCanada },
            new ExchangeWord { Key = "us", Name = "US listed", Typed = @"u\.\s?s\.?|us(?=\s+(?:listed|stocks|exchanges|only|markets?|equities))|american(?=\s+(?:stocks|exchanges|equities))", Is = IsUsListed },
            new ExchangeWord { Key = "small", Name = "The Small Exchange", Typed = @"(?:the\s+)?small\s+exchange", Is = w => w.Contains("SMALL") && w.Contains("EXCHANGE") },
            new ExchangeWord { Key = "indices", Name = "Indices", Typed = @"indices|indexes", Is = w => Has(w, "INDICES", "INDEXES", "INDEX") },
        };
        /// <summary>
        /// True when any of the given words is in the set.
        /// </summary>
        private static bool Has(HashSet<string> w, params string[] any) { return any.Any(w.Contains); }
        /// <summary>
        /// Pink, OTC-tier and grey-market words mark an exchange as over-the-counter.
        /// </summary>
        private static bool IsOtc(HashSet<string> w) { return Has(w, "PINK", "OTC", "OTCQB", "OTCQX", "OTCBB", "GREY"); }
        /// <summary>
        /// Canadian words count only for an exchange that is not over-the-counter.
        /// </summary>
        private static bool IsCanada(HashSet<string> w) { return !IsOtc(w) && Has(w, "TSX", "TORONTO", "TSXV", "CANADIAN", "CSE", "CANADA"); }
        /// <summary>
        /// A US listing is an exchange with a major US exchange word, or with both "NEW" and
        /// "YORK", that is neither over-the-counter nor Canadian.
        /// </summary>
        private static bool IsUsListed(HashSet<string> w) { return !IsOtc(w) && !IsCanada(w) && (Has(w, "NYSE", "ARCA", "AMEX", "NASDAQ") || (w.Contains("NEW") && w.Contains("YORK"))); }
        /// <summary>
        /// Returns the codes of the given exchanges that the word with this key stands for, judged
        /// from the words of each exchange's description and code. An unknown key gives an empty
        /// list, and a null sequence is read as empty. For key "nyse", an exchange whose words
        /// include ARCA is not returned.
        /// </summary>
        public static List<string> ExchangesFor(string key, IEnumerable<CatalogExchange> exchanges)
        {
            ExchangeWord word = ExchangeWords.FirstOrDefault(x => x.Key == key);
            if (word == null) return new List<string>();
            return (exchanges ?? Enumerable.Empty<CatalogExchange>())
                .Where(x => word.Is(ClassicSearch.Words(new[] { x.Description, x.Code })))
                .Select(x => x.Code).ToList();
        }

        // A sector is a word for one of the server's stock lists: a list with a word that starts
        // with one of the sector's list words. Earlier list words win, then shorter list names.
        private sealed class Sector { public string Name, Typed; public string[] ListWords; }
        /// <summary>
        /// Sectors are tried in this order, and each one blanks what it matches. So "clean energy"
        /// is taken by the clean energy sector before the energy sector can read "energy" on its
        /// own.
        /// </summary>
        private static readonly Sector[] Sectors =
        {
            new Sector { Name = "biotech", Typed = @"bio\s?-?\s?tech(?:s|nology)?|biotechs", ListWords = new[] { "biotech", "biotechnology", "bio" } },
            new Sector { Name = "pharma", Typed = @"pharma(?:s|ceuticals?)?|drug\s?(?:stocks|makers|companies)", ListWords = new[] { "pharma", "pharmaceutical", "drug" } },
            new Sector { Name = "healthcare", Typed = @"health\s?care|medical(?:\s+devices?)?", ListWords = new[] { "healthcare", "health", "medical" } },
            new Sector { Name = "semiconductors", Typed = @"semis|semiconductors?|chip\s?(?:stocks|makers|companies)|chipmakers", ListWords = new[] { "semiconductor", "semi", "chip" } },
            new Sector { Name = "software", Typed = @"software|saas|cloud\s+(?:stocks|software)", ListWords = new[] { "software", "cloud" } },
            new Sector { Name = "AI", Typed = @"ai|a\.i\.|artificial\s+intelligence", ListWords = new[] { "artificial intelligence", "ai" } },
            new Sector { Name = "tech", Typed = @"(?:big\s+)?tech|technology", ListWords = new[] { "technology", "tech" } },
            new Sector { Name = "clean energy", Typed = @"clean\s+energy|renewables?|green\s+energy|solar", ListWords = new[] { "solar", "renewable", "clean energy", "green" } },
            new Sector { Name = "energy", Typed = @"energy|oil(?:\s+(?:and|&)\s+gas)?|drillers|natural\s+gas", ListWords = new[] { "energy", "oil", "gas" } },
            new Sector { Name = "gold and metals", Typed = @"gold(?:\s+miners)?|silver|precious\s+metals|metals|miners|mining", ListWords = new[] { "gold", "metal", "mining", "silver" } },
            new Sector { Name = "banks", Typed = @"banks?|banking|financials?", ListWords = new[] { "bank", "financial", "finance" } },
            new Sector { Name = "insurance", Typed = @"insurers?|insurance", ListWords = new[] { "insurance" } },
            new Sector { Name = "REITs", Typed = @"reits?|real\s+estate", ListWords = new[] { "reit", "real estate" } },
            new Sector { Name = "cannabis", Typed = @"cannabis|marijuana|weed|pot\s+stocks|420", ListWords = new[] { "cannabis", "marijuana", "420" } },
            new Sector { Name = "electric vehicles", Typed = @"evs?|electric\s+vehicles?|electric\s+cars?", ListWords = new[] { "electric vehicle", "ev" } },
            new Sector { Name = "airlines", Typed = @"airlines?|air\s+travel", ListWords = new[] { "airline", "air" } },
            new Sector { Name = "travel", Typed = @"travel|cruise\s+lines?|hotels?", ListWords = new[] { "travel", "cruise", "hotel" } },
            new Sector { Name = "retail", Typed = @"retail(?:ers)?", ListWords = new[] { "retail" } },
            new Sector { Name = "defense", Typed = @"defen[cs]e|aerospace", ListWords = new[] { "defense", "aerospace" } },
            new Sector { Name = "utilities", Typed = @"utilities", ListWords = new[] { "utilit" } },
            new Sector { Name = "crypto", Typed = @"crypto(?:currency|currencies)?|bitcoin|blockchain", ListWords = new[] { "crypto", "bitcoin", "blockchain" } },
            new Sector { Name = "China", Typed = @"china|chinese", ListWords = new[] { "china", "chinese" } },
            new Sector { Name = "SPACs", Typed = @"spacs?", ListWords = new[] { "spac" } },
            new Sector { Name = "ETFs", Typed = @"etfs?", ListWords = new[] { "etf" } },
            new Sector { Name = "the S&P 500", Typed = @"s\s?&\s?p(?:\s?500)?|sp\s?500|spx", ListWords = new[] { "s&p 500", "sp 500", "s&p" } },
            new Sector { Name = "the Nasdaq 100", Typed = @"nasdaq\s?100|qqq", ListWords = new[] { "nasdaq 100", "nasdaq" } },
            new Sector { Name = "the Dow 30", Typed = @"dow(?:\s?30|\s+jones)?", ListWords = new[] { "dow" } },
            new Sector { Name = "the Russell 2000", Typed = @"russell(?:\s?2000)?|small\s?-?\s?cap\s+index", ListWords = new[] { "russell" } },
            new Sector { Name = "your watchlist", Typed = @"(?:my\s+)?watch\s?-?\s?list", ListWords = new[] { "watchlist", "watch" } },
            new Sector { Name = "earnings", Typed = @"(?:reporting\s+)?earnings(?:\s+(?:this\s+week|today|tonight|tomorrow))?", ListWords = new[] { "earnings" } },
        };
        private static List<CatalogList> SectorLists(Sector sector, IEnumerable<CatalogList> lists)
        {
            // Each hit keeps the index of the list word that fitted. That index ranks the hit
            // ahead of list name length.
            var hits = new List<KeyValuePair<int, CatalogList>>();
            foreach (CatalogList l in lists)
            {
                var name = ClassicSearch.Words(new[] { l.Name });
                // List words are tried in order, and only the first that fits counts for this
                // list.
                for (int i = 0; i < sector.ListWords.Length; i++)
                {
                    // A list word made of several words, such as "clean energy", needs every one
                    // of them in the list's name.
                    var wanted = ClassicSearch.Words(new[] { sector.ListWords[i] });
                    // a short word has to be the list's whole WORD - "ev" must not be "revenue"
                    if (wanted.Count > 0 && wanted.All(w =>
                        name.Any(n => w.Length <= 3 ? n == w : n.StartsWith(w, StringComparison.Ordinal))))
                    { hits.Add(new KeyValuePair<int, CatalogList>(i, l)); break; }
                }
            }
            // For the tech sector, a list "Technology Leaders" fits "technology" at index 0. It
            // ranks ahead of a list "Tech", which fits only "tech" at index 1, even though its
            // name is longer.
            return hits.OrderBy(h => h.Key).ThenBy(h => h.Value.Name.Length).Select(h => h.Value).ToList();
        }

        public static SearchSetup Read(string text, IEnumerable<CatalogField> catalog,
            IEnumerable<CatalogList> lists = null, IEnumerable<CatalogExchange> exchanges = null)
        {
            var set = new SearchSetup();
            // Null entries are dropped, along with fields and exchanges with an empty code and
            // lists with an empty code or a blank name.
            var fields = (catalog ?? Enumerable.Empty<CatalogField>()).Where(f => f != null && f.Code.Length > 0).ToList();
            var book = (lists ?? Enumerable.Empty<CatalogList>()).Where(l => l != null && l.Code.Length > 0 && l.Name.Trim().Length > 0).ToList();
            var known = (exchanges ?? Enumerable.Empty<CatalogExchange>()).Where(x => x != null && x.Code.Length > 0).ToList();
            // Blank or null text returns the empty setup.
            if (string.IsNullOrWhiteSpace(text)) return set;

            var r = new Reader(Normalize(text), fields, set);
            // Lists come first, so words inside a list or sector name, such as "Top Gainers" or
            // "gold miners", are blanked before the filter steps could read them.
            r.Lists(book);
            r.Exchanges(known);
            // The row count is read before the number steps, so "top 20" is not taken as a price
            // or a volume.
            r.TopCount();
            r.Hours();
            r.RangePosition();
            r.Gainers();
            // Relative volume runs before Volume, so "relative volume" or "3x average volume" is
            // not read as today's volume or average volume.
            r.RelativeVolume();
            r.Float();
            r.MarketCap();
            r.Gap();
            r.Volume();
            // Price runs last because its patterns need no price word. "under 20" alone is read as
            // a price, so the volume, float, cap and gap steps must take their numbers first.
            r.Price();
            // Whatever is still in the text after every step is gathered as unknown.
            r.CollectUnknown();
            return set;
        }
        // The typed text as a list name: spaces collapsed, cut at a word past 60 characters,
        // first letter made capital.
        public static string NameFor(string text)
        {
            // Null is treated as empty. The text is trimmed and each run of whitespace becomes one
            // space.
            string s = Regex.Replace((text ?? "").Trim(), @"\s+", " ");
            if (s.Length > 60)
            {
                // Searches back from index 59 for a space, so the cut falls between words.
                int cut = s.LastIndexOf(' ', 59);
                // A space past the 20th character is used; otherwise the text is cut hard at 60.
                // If the last such space is at 55, the first 55 characters are kept, trailing
                // commas and spaces are dropped, and "…" is added.
                s = (cut > 20 ? s.Substring(0, cut) : s.Substring(0, 60)).TrimEnd(',', ' ') + "…";
            }
            return s.Length == 0 ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        private static string Normalize(string text)
        {
            // Curly quotes and en and em dashes become plain ones, so the patterns only need to
            // match "'" and "-". A space is added at each end.
            string s = " " + text.Replace('’', '\'').Replace('‘', '\'').Replace('–', '-').Replace('—', '-') + " ";
            // A dash between numbers becomes "to", so "5-10" reads as "5 to 10" and "$5-$10" as
            // "$5 to 10". Then a number glued to a time unit is split, so "15min" becomes "15 min"
            // and "2hrs" becomes "2 hrs".
            return Regex.Replace(Regex.Replace(s, @"(\d)\s*-\s*\$?(\d)", "$1 to $2"),
                @"(\d)(min|mins|minute|minutes|hr|hrs|hour|hours|day|days|week|weeks)\b", "$1 $2", Opts);
        }
        internal static bool TryNumber(string digits, string suffix, out double value)
        {
            value = 0;
            double n;
            // Commas are removed and the rest is parsed in the invariant culture. Text that does
            // not parse returns false with a value of 0.
            if (!double.TryParse((digits ?? "").Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out n)) return false;
            // The suffix scales the number: "1,500" with "k" gives 1500000, and "2" with "bn"
            // gives 2000000000. An empty or unlisted suffix leaves the number as it is.
            switch ((suffix ?? "").ToLowerInvariant())
            {
                case "k": case "thousand": n *= 1000; break;
                case "m": case "mm": case "million": case "mil": n *= 1000000; break;
                case "b": case "bn": case "billion": n *= 1000000000; break;
            }
            value = n;
            return true;
        }
        // the server writes a number the simple way, never "1E+09"
        internal static string ServerText(double value)
        {
            // Writes up to ten decimals with no exponent and no grouping: 1e9 gives "1000000000",
            // and 0.5 gives "0.5".
            return value.ToString("0.##########", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A short number for summaries: 2500000000 gives "2.5B", 20000000 gives "20M" and 25000
        /// gives "25K". Below 10000 it shows up to two decimals, so 5000 stays "5000".
        /// </summary>
        private static string Compact(double value)
        {
            double a = Math.Abs(value);
            if (a >= 1e9) return (value / 1e9).ToString("0.#", CultureInfo.InvariantCulture) + "B";
            if (a >= 1e6) return (value / 1e6).ToString("0.#", CultureInfo.InvariantCulture) + "M";
            if (a >= 10000) return (value / 1e3).ToString("0.#", CultureInfo.InvariantCulture) + "K";
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// A number for phrases. Billions and millions are shortened only when exact to one
        /// decimal, so 1500000 gives "1.5M" but 1234567 gives "1,234,567". Whole numbers get
        /// thousands separators, and fractions get up to two decimals.
        /// </summary>
        private static string Shown(double value)
        {
            if (Math.Abs(value) >= 1e9 && value % 1e8 == 0) return (value / 1e9).ToString("0.#", CultureInfo.InvariantCulture) + "B";
            if (Math.Abs(value) >= 1e6 && value % 1e5 == 0) return (value / 1e6).ToString("0.#", CultureInfo.InvariantCulture) + "M";
            return value.ToString(value == Math.Floor(value) ? "N0" : "0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Holds the text being read and the setup being filled. Each public step matches its
        /// phrases in the text and blanks what it takes.
        /// </summary>
        private sealed class Reader
        {
            /// <summary>
            /// The working text keeps the length that Normalize gave it. Every step that takes
            /// words overwrites them with the same number of spaces, so an index taken before a
            /// step still points at the same place after it.
            /// </summary>
            private string _s;
            private readonly List<CatalogField> _fields;
            private readonly SearchSetup _setup;
            /// <summary>
            /// Finds a leave-out word at the very end of the text between two lists, together with
            /// any "stocks", "any", "from", "the" and similar words after it. An example is "leave
            /// out any stocks from" just before a list name.
            /// </summary>
            private static readonly Regex LeaveWordAtEnd = new Regex(
                @"\b(?:exclude|excluding|except|without|no|not|ex|skip|minus|leave\s+out|leaving\s+out|but\s+not|other\s+than|non)\b(?:\s*-|\s+(?:stocks?|companies|names|shares|anything|any|all|the|from|in|on|of|listed))*\s*[,:]?\s*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            /// <summary>
            /// True when the text between two lists holds only separators and joining words. This
            /// is what lets "no biotech or pharma" carry the leave-out over to pharma.
            /// </summary>
            private static readonly Regex OnlyJoining = new Regex(
                @"^(?:\s|,|/|&|;|\band\b|\bor\b|\bnor\b|\bplus\b|\balso\b|\bthe\b|\bany\b)*$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // An optional leave-out word in front of a list, captured as group 1.
            private const string LeaveOut = @"(?:(exclude|excluding|except|without|no|not|ex|skip|minus|leave\s+out|leaving\s+out|but\s+not|other\s+than|non)\s*-?\s*(?:(?:in|from|on)\s+)?(?:the\s+|any\s+)?)?";
            /// <summary>
            /// The range names that RangePosition reads as group 1 and hands to RangeIdea.
            /// </summary>
            private const string Span = @"(yesterday'?s?|(?:the\s+)?(?:previous|prior|last)\s+day'?s?|today'?s?|the\s+day'?s?|(?:the\s+)?(?:52\s?-?\s?week|1\s?-?\s?year|one\s?-?\s?year|year'?s?|yearly|annual)|(?:the\s+)?(?:\d+|five|ten|twenty)\s?-?\s?day)";
            private const string When = @"(?:\s*,?\s*(?:over|in|during|for|within)?\s*(?:the\s+)?(?:last|past|previous)?\s*(?:(\d+)\s*|(an?|one)\s+)?(minutes?|mins?|hours?|hrs?)\b|\s*,?\s*(?:(?:from|since)\s+(?:the\s+)?(open|opening\s+bell|opening))|\s*,?\s*(?:(today|on\s+the\s+day|(?:from|since)\s+(?:the\s+|yesterday'?s\s+)?close)))?";
            /// <summary>
            /// Spellings of relative volume, such as "rel vol", "rel. volume", "rvol" and "relative
            /// volume".
            /// </summary>
            private const string RelVol = @"(?:rel(?:ative)?\.?\s*vol(?:ume)?|rvol|rel\s?vol)";
            private const string Shares = @"(?:shares|shrs|shs)";
            private const string Vol = @"(?:volume|vol)";
            /// <summary>
            /// What may stand between a volume word and its number: "of", "is", "at", ":" or "=",
            /// or just whitespace.
            /// </summary>
            private const string Linking = @"(?:\s*(?:of|is|at|:|=)\s*|\s+)";
            /// <summary>
            /// Words allowed after a volume figure, which are blanked along with it, such as
            /// "traded today" or "so far".
            /// </summary>
            private const string Trailing = @"(?:\s+(?:traded|today|so\s+far|in\s+volume|of\s+volume|volume|vol))*";
            // List matches are held until every list has been read, so the leave-out words
            // between them can be settled together.
            private readonly List<HeldList> _held = new List<HeldList>();
            private sealed class HeldList
            {
                /// <summary>
                /// Index and Length place the match in the text. List is null for a sector with no
                /// list; such a match is held only so that its leave-out word still carries over to
                /// the lists after it.
                /// </summary>
                public int Index, Length;
                public CatalogList List;
                public string Phrase;
                /// <summary>
                /// True when the match itself began with a leave-out word, which is group 1 of the
                /// LeaveOut part.
                /// </summary>
                public bool SaidLeaveOut;
            }

            public Reader(string s, List<CatalogField> fields, SearchSetup setup) { _s = s; _fields = fields; _setup = setup; }

            private void Each(string pattern, Func<Match, bool> take)
            {
                // The evaluator sees each match from left to right. When take returns true, the
                // match is replaced by spaces of the same length. Otherwise it is kept as it was,
                // and later steps can still read it.
                _s = Regex.Replace(_s, pattern, m => take(m) ? new string(' ', m.Length) : m.Value, Opts);
            }
            private static bool Number(Match m, int digitsGroup, out double value)
            {
                // Reads the digits group and the suffix group right after it, the pair that Num
                // produces.
                return TryNumber(m.Groups[digitsGroup].Value, m.Groups[digitsGroup + 1].Value, out value);
            }
            // Writes a bound on the idea's field and describes it; a field the server does not
            // have is reported as missing.
            private bool Bound(Idea idea, double? min, double? max, string phrase)
            {
                CatalogField field = idea.Find(_fields);
                // A field the server lacks is recorded once under Missing. True is still returned,
                // so the words are blanked and not reported again as unknown.
                if (field == null) { if (!_setup.Missing.Contains(idea.Label)) _setup.Missing.Add(idea.Label); return true; }
                // Bounds are merged by field code. "price over 5" followed by "under 20" gives one
                // bound with Min 5 and Max 20, shown as "$5–$20".
                SearchBound bound = _setup.Bounds.FirstOrDefault(b => b.Code == field.Code);
                if (bound == null) _setup.Bounds.Add(bound = new SearchBound { Code = field.Code });
                // Only the sides given here are written; the other side keeps whatever an earlier
                // phrase set.
                if (min != null) bound.Min = ServerText(min.Value);
                if (max != null) bound.Max = ServerText(max.Value);
                // The phrase is replaced by the latest one, with the field's title in front.
                bound.Phrase = field.Title + " " + phrase;
                bound.Short = ShortFor(idea, bound);
                return true;
            }
            private static string ShortFor(Idea idea, SearchBound bound)
            {
                double lo = 0, hi = 0;
                // The summary is built from the bound's stored Min and Max, read back as numbers.
                // That way a merged bound shows both of its sides.
                bool hasMin = bound.Min != null && double.TryParse(bound.Min, NumberStyles.Float, CultureInfo.InvariantCulture, out lo);
                bool hasMax = bound.Max != null && double.TryParse(bound.Max, NumberStyles.Float, CultureInfo.InvariantCulture, out hi);
                // Range positions use the 101 and 0 markers. Min 101 with Max 0 is outside the
                // range, a Min of 100 or more alone is above the high, and a Max of 0 or less
                // alone is below the low.
                if (idea.RangeName != null)
                {
                    if (hasMin && hasMax && lo > hi) return "Outside " + idea.RangeName + " range";
                    if (hasMin && lo >= 100) return "Above " + idea.RangeName + " high";
                    if (hasMax && hi <= 0) return "Below " + idea.RangeName + " low";
                }
                string head = idea.Short.Length == 0 ? "" : idea.Short + " ";
                Func<double, string> num = v => idea.Before + Compact(v) + idea.After;
                // The smaller side comes first, so a bound stored as 20 and 5 still reads
                // "$5–$20".
                if (hasMin && hasMax) return head + num(Math.Min(lo, hi)) + "–" + num(Math.Max(lo, hi));
                if (hasMin) return head + num(lo) + "+";
                // With only a maximum, the summary starts with "Under" when there is no Short, as
                // in "Under $10"; otherwise it reads like "Float under 20M".
                if (hasMax) return (head.Length == 0 ? "Under " : head + "under ") + num(hi);
                // Null when neither side is stored as a number.
                return null;
            }
            // Sets the sort column and its order.
            private bool Sort(Idea idea, bool biggest, string why)
            {
                CatalogField field = idea.Find(_fields);
                // A missing sort field is recorded once and its words are still blanked. Any sort
                // set earlier stays.
                if (field == null) { if (!_setup.Missing.Contains(idea.Label)) _setup.Missing.Add(idea.Label); return true; }
                // A later sort phrase replaces an earlier one.
                _setup.SortCode = field.Code;
                _setup.BiggestOnTop = biggest;
                _setup.SortPhrase = "Rank by " + field.Title + ", " + (biggest ? "biggest first" : "smallest first") + " (" + why + ")";
                // The reason is shortened for the summary: "gainers over the last 15 minutes"
                // becomes "Gainers 15 min", and "losers over the last hour" becomes "Losers last
                // hour".
                string why1 = why.Replace("over the last hour", "last hour").Replace("over the last ", "").Replace(" minutes", " min");
                // Gainers, the only caller here, always passes a reason that begins with "gainers"
                // or "losers", so its first character exists.
                _setup.SortShort = char.ToUpperInvariant(why1[0]) + why1.Substring(1);
                return true;
            }
            private static string Between(double lo, double hi, string unitBefore = "", string unitAfter = "")
            {
                // Gives, for example, "from $5 to $20", with each number written by Shown.
                return "from " + unitBefore + Shown(lo) + unitAfter + " to " + unitBefore + Shown(hi) + unitAfter;
            }
            /// <summary>
            /// Gives, for example, "at least 2.5×" or "at least $1B".
            /// </summary>
            private static string AtLeastText(double v, string unitBefore = "", string unitAfter = "") { return "at least " + unitBefore + Shown(v) + unitAfter; }
            private static string AtMostText(double v, string unitBefore = "", string unitAfter = "") { return "at most " + unitBefore + Shown(v) + unitAfter; }

            // Reads named lists, sectors, countries and candlestick patterns, then settles which
            // of them leave stocks out.
            public void Lists(List<CatalogList> lists)
            {
                // The text is saved before any list match is blanked. SettleLists reads the words
                // between lists from this saved copy.
                string before = _s;
                // Held matches from an earlier call are dropped.
                _held.Clear();
                ReadLists(lists);
                CandlePatterns(lists);
                SettleLists(before);
            }

            private bool Hold(Match m, CatalogList list, string phrase)
            {
                // SaidLeaveOut comes from group 1, the optional leave-out word at the front of the
                // list pattern.
                _held.Add(new HeldList { Index = m.Index, Length = m.Length, List = list, Phrase = phrase, SaidLeaveOut = m.Groups[1].Success });
                return true;
            }
            // A candlestick pattern's words stand for the list of that pattern, up to eight of them.
            private void CandlePatterns(List<CatalogList> lists)
            {
                // At most eight patterns are read, and the loop ends early once none is found.
                for (int i = 0; i < 8; i++)
                {
                    string pattern;
                    int index, length;
                    // CandleIcons.TryFind gives the pattern name and the place of its words in the
                    // working text.
                    if (!CandleIcons.TryFind(_s, out pattern, out index, out length)) break;
                    // The words are blanked by hand, keeping the length the same, because this
                    // search is not a pattern that Each could run.
                    _s = _s.Substring(0, index) + new string(' ', length) + _s.Substring(index + length);
                    // The shortest list whose name CandleIcons reads as the same pattern stands
                    // for it.
                    CatalogList list = lists.Where(l => CandleIcons.PatternOf(l.Name) == pattern).OrderBy(l => l.Name.Length).FirstOrDefault();
                    if (list == null)
                    {
                        // "Candlesticks" with no list is passed over quietly, while any other
                        // pattern with no list is reported once. The words are blanked either way.
                        if (pattern != "Candlesticks")
                        {
                            string missing = "a list of " + pattern + " stocks";
                            if (!_setup.Missing.Contains(missing)) _setup.Missing.Add(missing);
                        }
                        continue;
                    }
                    // The match is held with no leave-out flag of its own, but a leave-out word
                    // before it can still mark it in SettleLists.
                    _held.Add(new HeldList { Index = index, Length = length, List = list,
                        Phrase = "the " + pattern + " pattern (list \"" + list.Name.Trim() + "\")" });
                }
            }
            private void SettleLists(string text)
            {
                HeldList previous = null;
                bool joiningWords = false;
                // Goes through the held matches from left to right and decides, for each one,
                // whether its list is included or left out.
                foreach (HeldList held in _held.OrderBy(h => h.Index))
                {
                    // The gap starts after the previous match, or at the start of the text for the
                    // first one. Math.Min keeps it from starting past this match, so its length is
                    // never negative.
                    int start = previous == null ? 0 : Math.Min(previous.Index + previous.Length, held.Index);
                    string between = text.Substring(start, held.Index - start);
                    // A list leaves stocks out when its own match said so, when a leave-out word
                    // ends the text before it, or when only joining words separate it from a list
                    // that left stocks out.
                    Match leaveWord = LeaveWordAtEnd.Match(between);
                    // A leave-out word found in the gap is blanked at the same place in the
                    // working text. This works because the saved text and the working text have
                    // the same length.
                    if (leaveWord.Success)
                        _s = _s.Substring(0, start + leaveWord.Index) + new string(' ', leaveWord.Length)
                           + _s.Substring(start + leaveWord.Index + leaveWord.Length);
                    // In "no biotech or pharma", biotech's match starts with "no", so it is left
                    // out. Only " or " lies between it and pharma, so pharma is left out too. In
                    // "no biotech, just pharma", the word "just" breaks the chain and pharma is
                    // included.
                    bool removing = held.SaidLeaveOut || leaveWord.Success || (joiningWords && OnlyJoining.IsMatch(between));
                    // A held match without a list still passes its leave-out state on to the next
                    // match.
                    if (held.List != null) UseList(held.List, held.Phrase, removing);
                    previous = held;
                    // The next list inherits a leave-out only from this one, which may itself have
                    // inherited it.
                    joiningWords = removing;
                }
            }
            private void ReadLists(List<CatalogList> lists)
            {
                // Names shorter than four characters are skipped. Longer names go first, so a long
                // name is blanked before a shorter name inside it can match part of it.
                foreach (CatalogList list in lists.Where(l => l.Name.Trim().Length >= 4).OrderByDescending(l => l.Name.Trim().Length))
                {
                    string name = list.Name.Trim();
                    // Regex.Escape writes each space as "\ ", which is turned into \s+ so any run
                    // of whitespace between the name's words still matches.
                    string words = Regex.Escape(name).Replace(@"\ ", @"\s+");
                    HashSet<string> nameWords = ClassicSearch.Words(new[] { list.Name });
                    // A name of two or more words, none of them a sort word, matches on its own.
                    // "Dividend Leaders" matches bare, but "Top Gainers" needs "my", "the" or
                    // "list" with it.
                    bool nameIsTheSortsWords = nameWords.Count >= 2 && !nameWords.Any(w => SearchWords.Contains(w));
                    // Letter-and-digit lookarounds stand in for \b, so names that begin or end
                    // with punctuation still match at their edges.
                    string pattern = nameIsTheSortsWords
                        ? @"(?<![A-Za-z0-9])" + LeaveOut + @"(?:my\s+|the\s+)?" + words + @"(?:\s+list)?(?![A-Za-z0-9])"
                        : @"(?<![A-Za-z0-9])" + LeaveOut + @"(?:(?:my|the)\s+" + words + @"(?:\s+list)?|" + words + @"\s+list)(?![A-Za-z0-9])";
                    Each(pattern, m => Hold(m, list, "in the list \"" + name + "\""));
                }
                // A sector stands for the best matching stock list; a sector the server has no
                // list for is reported as missing.
                foreach (Sector sector in Sectors)
                    Each(@"\b(?:(exclude|excluding|except|without|no|not|ex|skip|minus|leave\s+out|leaving\s+out|but\s+not|other\s+than|non)\s*-?\s*(?:(?:in|from|on)\s+)?(?:the\s+|any\s+)?)?(?:" + sector.Typed + @")(?:\s+(?:stocks?|names|companies|sector|industry|space|plays?|list|adrs?))?\b", m =>
                    {
                        // The list search runs again for each match, over every list passed in.
                        var picked = SectorLists(sector, lists);
                        // With no list, the sector is reported once and held without a list, so
                        // its leave-out word still carries over to the lists that follow.
                        if (picked.Count == 0)
                        {
                            string missing = "a list of " + sector.Name + " stocks";
                            if (!_setup.Missing.Contains(missing)) _setup.Missing.Add(missing);
                            _held.Add(new HeldList { Index = m.Index, Length = m.Length, SaidLeaveOut = m.Groups[1].Success });
                            return true;
                        }
                        // The phrase counts the other lists that fit. With three fits it reads
                        // like biotech (list "Biotech", 2 other lists match).
                        return Hold(m, picked[0], sector.Name + " (list \"" + picked[0].Name.Trim() + "\"" +
                            (picked.Count > 1 ? ", " + (picked.Count - 1) + " other " +
                            (picked.Count == 2 ? "list matches" : "lists match") : "") + ")");
                    });
                // A country word stands for the shortest list named for that country. One with no
                // list is reported as missing, except Canada and the United States, whose words
                // are left for the exchanges.
                foreach (var country in CountryFlags.Patterns)
                    Each(@"\b(?:(exclude|excluding|except|without|no|not|ex|skip|minus|leave\s+out|leaving\s+out|but\s+not|other\s+than|non)\s*-?\s*(?:(?:in|from|on)\s+)?(?:the\s+|any\s+)?)?(?:" + country.Value + @")(?:\s+(?:stocks?|names|companies|equities|adrs?|list|listings|listed))?\b", m =>
                    {
                        // Lists whose names CountryFlags reads as this country, shortest name
                        // first.
                        var picked = lists.Where(l => CountryFlags.CountryOf(l.Name) == country.Key).OrderBy(l => l.Name.Length).ToList();
                        if (picked.Count == 0)
                        {
                            // Returning false leaves Canada and United States words in the text
                            // for the exchange step, which reads them as Canadian or US-listed
                            // exchanges.
                            if (country.Key == "Canada" || country.Key == "United States") return false;
                            string missing = "a list of " + country.Key + " stocks";
                            if (!_setup.Missing.Contains(missing)) _setup.Missing.Add(missing);
                            // Other countries with no list are reported once and their words
                            // blanked. Nothing is held for them, so they take no part in a chain
                            // of left-out lists.
                            return true;
                        }
                        return Hold(m, picked[0], country.Key + " (list \"" + picked[0].Name.Trim() + "\")");
                    });
            }
            public void Exchanges(List<CatalogExchange> exchanges)
            {
                // a run of names joined by "," "/" "&" "and" "or" "plus" reads as one list
                string one = string.Join("|", ExchangeWords.Select(x => @"(?:" + x.Typed + ")"));
                string run = @"(?:" + one + @")(?:\s*(?:,|/|&|\band\b|\bor\b|\bplus\b)\s*(?:the\s+)?(?:" + one + @"))*";
                var onlyNames = new List<string>();
                var addNames = new List<string>();
                var removeNames = new List<string>();
                // Group 1 is "only" or "just", group 2 an adding word, group 3 a leave-out word
                // and group 4 the run of exchange names. A leading "on", "listed on" or "the", and
                // trailing words such as "stocks" or "only", are blanked with the match.
                Each(@"\b(?:(only|just)\s+)?(?:(include|including|plus|also|add|adding|with)\s+|(no|not|exclude|excluding|without|except|skip|ex)\s+)?(?:(?:on|listed\s+on|traded\s+on|trading\s+on|from|in)\s+)?(?:the\s+)?(" + run + @")(?:\s+(?:only|stocks?|listed|exchanges?|names|shares|equities|markets?))*\b", m =>
                {
                    // With no adding or leave-out word the change is Only, so "only nasdaq" and a
                    // bare "nasdaq" both restrict the search to Nasdaq.
                    ExchangeChange change = m.Groups[2].Success ? ExchangeChange.Add
                        : m.Groups[3].Success ? ExchangeChange.Remove : ExchangeChange.Only;
                    // The tail begins at the run of names and runs to the end of the match.
                    string tail = m.Value.Substring(m.Groups[4].Index - m.Index);
                    foreach (Match named in Regex.Matches(tail, one, Opts))
                    {
                        // Names found past the run itself, among the trailing words, are not read.
                        if (named.Index >= m.Groups[4].Length) break;
                        string rest = tail.Substring(named.Index + named.Length);
                        // Finds which entry produced this name: the first whose pattern matches at
                        // this spot and ends exactly where the rest of the tail begins. For "nyse
                        // arca" that is NYSE Arca, because plain "nyse" would leave " arca" in
                        // front of the rest.
                        ExchangeWord word = ExchangeWords.First(x => Regex.IsMatch(tail.Substring(named.Index), "^(?:" + x.Typed + ")(?=" + Regex.Escape(rest) + "$)", Opts));
                        List<string> codes = exchanges
                            .Where(x => word.Is(ClassicSearch.Words(new[] { x.Description, x.Code })))
                            .Select(x => x.Code).ToList();
                        // An exchange word the server has no exchange for is reported once and
                        // skipped.
                        if (codes.Count == 0)
                        {
                            string missing = word.Name + " (no such exchange on this server)";
                            if (!_setup.Missing.Contains(missing)) _setup.Missing.Add(missing);
                            continue;
                        }
                        List<string> into;
                        if (!_setup.Exchanges.TryGetValue(change, out into)) _setup.Exchanges[change] = into = new List<string>();
                        // Each code is added once per kind of change, though the same code can
                        // still appear under two kinds.
                        foreach (string code in codes) if (!into.Contains(code)) into.Add(code);
                        (change == ExchangeChange.Only ? onlyNames : change == ExchangeChange.Add ? addNames : removeNames).Add(word.Name);
                    }
                    return true;
                });
                var phrases = new List<string>();
                var titles = new List<string>();
                // "only nyse or nasdaq, no otc" gives "Exchanges: only NYSE, Nasdaq; leaving out
                // OTC" and the short text "NYSE/Nasdaq No OTC".
                if (onlyNames.Count > 0) { phrases.Add("only " + string.Join(", ", onlyNames.Distinct())); titles.Add(string.Join("/", onlyNames.Distinct())); }
                if (addNames.Count > 0) { phrases.Add("adding " + string.Join(", ", addNames.Distinct())); titles.Add("+" + string.Join("/", addNames.Distinct())); }
                if (removeNames.Count > 0) { phrases.Add("leaving out " + string.Join(", ", removeNames.Distinct())); titles.Add("No " + string.Join("/", removeNames.Distinct())); }
                // If no exchange was taken, the exchange phrase and short text are left as they
                // were.
                if (phrases.Count == 0) return;
                _setup.ExchangePhrase = "Exchanges: " + string.Join("; ", phrases);
                _setup.ExchangeShort = string.Join(" ", titles);
            }
            private bool UseList(CatalogList list, string phrase, bool leaveOut)
            {
                // The first mention of a list decides whether it is included or left out; later
                // mentions of the same code change nothing.
                if (_setup.Lists.Any(l => l.Code == list.Code)) return true;
                // Sector, country and pattern phrases get "in " added in front, while list phrases
                // already start with it.
                string those = phrase.StartsWith("in ", StringComparison.Ordinal) ? phrase : "in " + phrase;
                _setup.Lists.Add(new SearchList { Code = list.Code, Name = list.Name.Trim(), Exclude = leaveOut,
                    Phrase = (leaveOut ? "Leave out the stocks " : "Only stocks ") + those });
                return true;
            }
            // "top 20", "first 50", "show me 10": the number of rows to show.
            public void TopCount()
            {
                // A count followed by a unit, a percent or a scale word is left for other steps,
                // so "top 5%" and "first 10 minutes" are not read as counts.
                Each(@"\b(?:top|first|show(?:\s+me)?(?:\s+the)?)\s+(\d{1,4})\b(?!\s*(?:%|percent|k\b|m\b|b\b|thousand|million|billion|shares|dollars|bucks|x\b|minutes?|mins?|hours?|days?))", m =>
                {
                    int count;
                    // A count of zero fails, and its words stay in the text. A later count phrase
                    // overwrites an earlier one.
                    if (!int.TryParse(m.Groups[1].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) || count < 1) return false;
                    _setup.Count = count;
                    return true;
                });
            }
            public void Hours()
            {
                // Pre-market, after-hours, post-market and extended-hours words turn on extended
                // hours and are blanked. So "premarket gainers" leaves "gainers" for the sort
                // step.
                Each(@"\b(?:pre\s?-?\s?market|after\s?-?\s?hours|post\s?-?\s?market|extended\s+hours|outside\s+(?:of\s+)?(?:regular\s+|market\s+)?hours)\b", m =>
                {
                    _setup.OutsideMarketHours = true;
                    return true;
                });
            }
            // Position in a range: a minimum of 101 is above the high, a maximum of 0 below the
            // low, and both together are outside the range.
            public void RangePosition()
            {
                // "not within the 52-week range" sets Min 101 and Max 0 on the 52-week position
                // field and shows "Outside 52-week range". An unknown span makes RangeIdea return
                // null, and the words stay in the text.
                Each(@"\b(?:outside|out\s+of|not\s+(?:in|within|inside))\s+(?:of\s+)?(?:the\s+)?" + Span + @"\s+(?:trading\s+)?range\b", m =>
                { string word; Idea idea = RangeIdea(m.Groups[1].Value, out word); if (idea != null) idea.RangeName = word.Replace("the ", ""); return idea != null && Bound(idea, 101, 0, "outside " + word + " range (Min 101, Max 0)"); });
                // "breaking out above yesterday's high" sets Min 101 and shows "Above yesterday's
                // high".
                Each(@"\b(?:above|over|breaking(?:\s+out)?(?:\s+(?:above|over|through))?|broke(?:\s+(?:above|through))?|through|past|new|at\s+(?:a\s+)?new)\s+(?:the\s+)?" + Span + @"\s+highs?\b", m =>
                { string word; Idea idea = RangeIdea(m.Groups[1].Value, out word); if (idea != null) idea.RangeName = word.Replace("the ", ""); return idea != null && Bound(idea, 101, null, "above " + word + " high (Min 101)"); });
                // "new 10-day lows" sets Max 0 and shows "Below 10-day low".
                Each(@"\b(?:below|under|breaking(?:\s+down)?(?:\s+(?:below|under|through))?|broke(?:\s+(?:below|through))?|through|new|at\s+(?:a\s+)?new)\s+(?:the\s+)?" + Span + @"\s+lows?\b", m =>
                { string word; Idea idea = RangeIdea(m.Groups[1].Value, out word); if (idea != null) idea.RangeName = word.Replace("the ", ""); return idea != null && Bound(idea, null, 0, "below " + word + " low (Max 0)"); });
            }
            // "gainers" and "losers" sort by a change: over some minutes or hours, since the
            // open, or otherwise since the close.
            public void Gainers()
            {
                // Group 1 is a gaining word and group 2 a losing word. Group 3 holds digits, group
                // 4 "a" or "one", group 5 a minute or hour unit, group 6 an opening word and group
                // 7 "today" or a close. A leading "biggest", "top" or similar word is blanked with
                // the match.
                Each(@"\b(?:(?:the\s+)?(?:biggest|top|largest|best|strongest|leading|greatest|most)\s+)?(?:((?:stocks\s+)?(?:up|rising|gaining)\s+the\s+most|gainers?|winners?|risers?|advancers?|runners?|movers\s+up|up\s+movers|stocks\s+up|gaining|rising|running\s+up)|((?:stocks\s+)?(?:down|falling|dropping)\s+the\s+most|losers?|decliners?|droppers?|fallers?|movers\s+down|down\s+movers|stocks\s+down|falling|dropping|losing))(?:\s*,?\s*(?:over|in|during|for|within)?\s*(?:the\s+)?(?:last|past|previous)?\s*(?:(\d+)\s*|(an?|one)\s+)?(minutes?|mins?|hours?|hrs?)\b|\s*,?\s*(?:(?:from|since)\s+(?:the\s+)?(open|opening\s+bell|opening))|\s*,?\s*(?:(today|on\s+the\s+day|(?:from|since)\s+(?:the\s+|yesterday'?s\s+)?close)))?", m =>
                {
                    // Gainers sort biggest first, and losers sort smallest first.
                    bool gainers = m.Groups[1].Success;
                    Idea idea;
                    string why;
                    if (m.Groups[5].Success)
                    {
                        // With no digits, as in "in the last hour" or "over an hour", the count is
                        // 1.
                        int n = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 1;
                        // Hours become minutes. "gainers over the last 2 hours" asks for a change
                        // over 120 minutes, which matches descriptions spelled "120 minutes" or "2
                        // hours".
                        int minutes = m.Groups[5].Value.StartsWith("h", StringComparison.OrdinalIgnoreCase) ? n * 60 : n;
                        idea = ChangeOverMinutes(minutes);
                        // Whole hours are named as hours in the reason: 60 gives "hour", 120 gives
                        // "2 hours", and 90 gives "90 minutes".
                        why = (gainers ? "gainers" : "losers") + " over the last " +
                            (minutes % 60 == 0 && minutes >= 60 ? (minutes / 60 == 1 ? "hour" : (minutes / 60) + " hours") : minutes + " minutes");
                    }
                    else if (m.Groups[6].Success) { idea = ChangeFromOpenIdea; why = (gainers ? "gainers" : "losers") + " since the open"; }
                    else { idea = ChangeFromCloseIdea; why = (gainers ? "gainers" : "losers") + " today"; }
                    return Sort(idea, gainers, why);
                });
            }
            public void RelativeVolume()
            {
                // "rvol of at least 3" or "rel vol 2.5x" sets a minimum, shown as "at least 2.5×".
                Each(@"\b" + RelVol + @"\s*(?:of\s+|is\s+|=\s*)?(?:" + AtLeast + @"\s*)?(\d+(?:\.\d+)?)\s*x?\b", m =>
                { double v; return TryNumber(m.Groups[1].Value, "", out v) && Bound(RelativeVolumeIdea, v, null, AtLeastText(v, "", "×")); });
                // "3x average volume" or "2x rvol" puts the multiple first.
                Each(@"\b(\d+(?:\.\d+)?)\s*x\s+(?:the\s+)?(?:" + RelVol + @"|(?:normal|average|usual)\s+volume)\b", m =>
                { double v; return TryNumber(m.Groups[1].Value, "", out v) && Bound(RelativeVolumeIdea, v, null, AtLeastText(v, "", "×")); });
                // An adjective alone sets a minimum of 2. With "very", "unusually", "extremely" or
                // "super" in front, the minimum is 3.
                Each(@"\b(very\s+|unusually\s+|extremely\s+|super\s+)?(high|higher|strong|heavy|big|large|unusual|elevated)\s+" + RelVol + @"\b", m =>
                { double v = m.Groups[1].Success ? 3 : 2; return Bound(RelativeVolumeIdea, v, null, AtLeastText(v, "", "×") + " (\"" + m.Value.Trim() + "\")"); });
                // "unusual volume" and "heavy volume" are read as a relative volume of at least 2,
                // not as today's volume.
                Each(@"\b(?:unusual|heavy)\s+volume\b", m => Bound(RelativeVolumeIdea, 2, null, AtLeastText(2, "", "×") + " (\"" + m.Value.Trim() + "\")"));
                // Low, light, weak or quiet relative volume sets a maximum of 0.5.
                Each(@"\b(low|light|weak|quiet)\s+" + RelVol + @"\b", m => Bound(RelativeVolumeIdea, null, 0.5, AtMostText(0.5, "", "×") + " (\"" + m.Value.Trim() + "\")"));
            }
            public void Float()
            {
                // Group 1 is an upper-bound word and group 2 a lower-bound word, with the number
                // in groups 3 and 4. "float under 20m" sets a maximum of 20000000, shown as "Float
                // under 20M".
                Each(@"\bfloat\s+(?:of\s+)?(?:((?:at\s+most|under|below|less\s+than|fewer\s+than|lower\s+than|cheaper\s+than|maximum(?:\s+of)?|max|<=?|no\s+more\s+than|up\s+to))|(" + AtLeast + @"))\s*" + Num + @"(?:\s*shares)?", m =>
                { double v; if (!Number(m, 3, out v)) return false; return !m.Groups[1].Success ? Bound(FloatIdea, v, null, AtLeastText(v)) : Bound(FloatIdea, null, v, AtMostText(v)); });
                // "low float" (group 1) sets a maximum of 20 million, and "high float" sets a
                // minimum of 100 million.
                Each(@"\b(?:(low|small|tiny|micro)|(high|large|big))\s*-?\s*float\b", m =>
                { return !m.Groups[1].Success ? Bound(FloatIdea, 100000000, null, AtLeastText(100000000) + " (\"" + m.Value.Trim() + "\")") : Bound(FloatIdea, null, 20000000, AtMostText(20000000) + " (\"" + m.Value.Trim() + "\")"); });
            }
            public void MarketCap()
            {
                // Same group layout as the float pattern: "market cap over 1b" sets a minimum of
                // 1000000000, shown as "Cap $1B+".
                Each(@"\b(?:market\s+cap(?:italization)?|mkt\s+cap|cap)\s+(?:of\s+)?(?:((?:at\s+most|under|below|less\s+than|fewer\s+than|lower\s+than|cheaper\s+than|maximum(?:\s+of)?|max|<=?|no\s+more\s+than|up\s+to))|(" + AtLeast + @"))\s*" + Num, m =>
                { double v; if (!Number(m, 3, out v)) return false; return !m.Groups[1].Success ? Bound(MarketCapIdea, v, null, AtLeastText(v, "$")) : Bound(MarketCapIdea, null, v, AtMostText(v, "$")); });
                // Cap size words map to fixed bounds: micro is up to $300M, small up to $2B, mid
                // $2B to $10B, large $10B or more, and mega $200B or more.
                Each(@"\b(micro|small|mid|large|mega)\s*-?\s*caps?\b", m =>
                {
                    switch (m.Groups[1].Value.ToLowerInvariant())
                    {
                        case "micro": return Bound(MarketCapIdea, null, 300000000, AtMostText(300000000, "$") + " (micro caps)");
                        case "small": return Bound(MarketCapIdea, null, 2000000000, AtMostText(2000000000, "$") + " (small caps)");
                        case "mid": return Bound(MarketCapIdea, 2000000000, 10000000000, Between(2000000000, 10000000000, "$") + " (mid caps)");
                        case "large": return Bound(MarketCapIdea, 10000000000, null, AtLeastText(10000000000, "$") + " (large caps)");
                        default: return Bound(MarketCapIdea, 200000000000, null, AtLeastText(200000000000, "$") + " (mega caps)");
                    }
                });
            }
            // "gap up"/"gap down", by 2% unless a percentage is given.
            public void Gap()
            {
                // Group 1 is the direction, and group 2 is an optional percentage.
                Each(@"\bgap(?:s|ped|ping)?\s+(up|down)(?:\s+(?:by\s+)?(?:" + AtLeast + @"\s*)?(\d+(?:\.\d+)?)\s*(?:%|percent))?", m =>
                {
                    bool up = m.Groups[1].Value.Equals("up", StringComparison.OrdinalIgnoreCase);
                    // With no percentage, or one that does not parse, the gap is 2.
                    double v = m.Groups[2].Success && TryNumber(m.Groups[2].Value, "", out v) ? v : 2;
                    // A gap down is a negative bound: "gap down 3%" sets a maximum of -3, shown as
                    // "Gap under -3%".
                    return up ? Bound(GapIdea, v, null, AtLeastText(v, "", "%")) : Bound(GapIdea, null, -v, AtMostText(-v, "", "%"));
                });
                // "gappers" means a gap of at least 2%.
                Each(@"\b(gappers?|gapping)\b", m => Bound(GapIdea, 2, null, AtLeastText(2, "", "%") + " (\"" + m.Value.Trim() + "\")"));
            }
            // Average volume is read first, so its words are not taken for today's volume.
            public void Volume()
            {
                // Average volume with the number after it. Group 1 is a lower-bound word, group 2
                // an upper-bound word, and the number is in groups 3 and 4. With no comparison
                // word the number is a minimum, so "avg volume 500k" sets at least 500000.
                Each(@"\b(?:avg|average)\.?\s+(?:daily\s+)?" + Vol + @"(?:\s*(?:of|is|at|:|=)\s*|\s+)?(?:(" + AtLeast + @")|((?:at\s+most|under|below|less\s+than|fewer\s+than|lower\s+than|cheaper\s+than|maximum(?:\s+of)?|max|<=?|no\s+more\s+than|up\s+to)))?\s*" + Num + @"\s*\+?(?:\s*" + Shares + @")?", m =>
                { double v; if (!Number(m, 3, out v)) return false; return !m.Groups[2].Success ? Bound(AverageVolumeIdea, v, null, AtLeastText(v, "", " shares")) : Bound(AverageVolumeIdea, null, v, AtMostText(v, "", " shares")); });
                // The same reading with the number first, as in "over 1m average volume".
                Each(@"\b(?:(" + AtLeast + @")|((?:at\s+most|under|below|less\s+than|fewer\s+than|lower\s+than|cheaper\s+than|maximum(?:\s+of)?|max|<=?|no\s+more\s+than|up\s+to)))?\s*" + Num + @"\s*\+?\s*(?:" + Shares + @"\s+)?(?:avg|average)\.?\s+(?:daily\s+)?" + Vol + @"\b", m =>
                { double v; if (!Number(m, 3, out v)) return false; return !m.Groups[2].Success ? Bound(AverageVolumeIdea, v, null, AtLeastText(v, "", " shares")) : Bound(AverageVolumeIdea, null, v, AtMostText(v, "", " shares")); });
                // Today's volume, or a "traded"/"trading" phrase, with the number after it; group
                // 5 is a share word. With no volume word, share word or scale, a number under 1000
                // is refused and stays in the text. So "trading under 50" is left for Price, while
                // "traded 500k" is taken.
                Each(@"\b(?:(?:today'?s\s+|daily\s+|minimum\s+|min\s+|total\s+|with\s+(?:a\s+)?)?" + Vol + @"(?:\s+today)?|(?:have\s+|has\s+)?(?:traded|trading))" + Linking + @"?(?:(" + AtLeast + @")|((?:at\s+most|under|below|less\s+than|fewer\s+than|lower\s+than|cheaper\s+than|maximum(?:\s+of)?|max|<=?|no\s+more\s+than|up\s+to)))?\s*" + Num + @"\s*\+?(?:\s*((?:" + Shares + @")))?" + Trailing, m =>
                { double v; if (!Number(m, 3, out v)) return false; if (!Regex.IsMatch(m.Value, @"\b(?:volume|vol)\b", Opts) && !m.Groups[5].Success && m.Groups[4].Value.Length == 0 && v < 1000) return false; return !m.Groups[2].Success ? Bound(VolumeIdea, v, null, AtLeastText(v, "", " shares")) : Bound(VolumeIdea, null, v, AtMostText(v, "", " shares")); });
                // A number followed by a share or volume word, as in "2m shares" or "500k in
                // volume". Here too, a number with no comparison word is a minimum.
                Each(@"\b(?:(" + AtLeast + @")|((?:at\s+most|under|below|less\s+than|fewer\s+than|lower\s+than|cheaper\s+than|maximum(?:\s+of)?|max|<=?|no\s+more\s+than|up\s+to)))?\s*" + Num + @"\s*\+?\s*(?:(?:" + Shares + @")|(?:in\s+|of\s+)?" + Vol + @")\b" + Trailing, m =>
                { double v; if (!Number(m, 3, out v)) return false; return !m.Groups[2].Success ? Bound(VolumeIdea, v, null, AtLeastText(v, "", " shares")) : Bound(VolumeIdea, null, v, AtMostText(v, "", " shares")); });
            }
            public void Price()
            {
                // A range of two numbers joined by "and" or "to", in either order: "between 20 and
                // 5" sets Min 5 and Max 20. A range followed by a percent, share, "x" or volume
                // word is not read as a price.
                Each(@"\b(?:(?:priced|price|trading|stocks?)\s+)?(?:between|from)?\s*" + Num + @"\s*(?:dollars?|bucks)?\s+(?:and|to)\s+" + Num + @"\s*(?:dollars?|bucks)?(?!\s*(?:%|percent|shares|x\b|vol))", m =>
                { double a, b; if (!Number(m, 1, out a) || !Number(m, 3, out b)) return false; if (a > b) { double t = a; a = b; b = t; } return Bound(PriceIdea, a, b, Between(a, b, "$")); });
                // A single bound. Group 1 is an upper-bound word and group 2 a lower-bound word,
                // with the number in groups 3 and 4. "under $10" sets Max 10, and "over 5 dollars"
                // sets Min 5.
                Each(@"\b(?:(?:priced|price|trading|stocks?)\s+)?(?:((?:at\s+most|under|below|less\s+than|fewer\s+than|lower\s+than|cheaper\s+than|maximum(?:\s+of)?|max|<=?|no\s+more\s+than|up\s+to))|(" + AtLeast + @"))\s*" + Num + @"\s*(?:dollars?|bucks|a\s+share|per\s+share)?(?!\s*(?:%|percent|shares|x\b|vol))", m =>
                { double v; if (!Number(m, 3, out v)) return false; return !m.Groups[1].Success ? Bound(PriceIdea, v, null, AtLeastText(v, "$")) : Bound(PriceIdea, null, v, AtMostText(v, "$")); });
                // "penny stocks" means a maximum of $5, while "sub-$3" uses the number given.
                Each(@"\b(?:penny\s+stocks?|pennies|sub\s?-?\s?\$?(\d+(?:\.\d+)?)(?:\s+stocks?)?)\b", m =>
                { double v; v = m.Groups[1].Success && TryNumber(m.Groups[1].Value, "", out v) ? v : 5; return Bound(PriceIdea, null, v, AtMostText(v, "$") + (m.Groups[1].Success ? "" : " (penny stocks)")); });
            }
            // Whatever words and numbers are left over are reported as unknown, once each.
            public void CollectUnknown()
            {
                // A word is a letter followed by letters, apostrophes and hyphens. A number may
                // carry a "$" and a k, m or b suffix.
                foreach (Match m in Regex.Matches(_s, @"[A-Za-z][A-Za-z'\-]*|\$?\d[\d,.]*\s?[kmb]?\b", Opts))
                {
                    // Quotes and hyphens at either end are trimmed.
                    string w = m.Value.Trim().Trim('\'', '-');
                    if (w.Length == 0 || Filler.Contains(w)) continue;
                    // Each unknown word is reported once, ignoring case, and the first spelling
                    // seen is kept.
                    if (_setup.Unknown.Contains(w, StringComparer.OrdinalIgnoreCase)) continue;
                    _setup.Unknown.Add(w);
                }
            }
        }
    }
}
