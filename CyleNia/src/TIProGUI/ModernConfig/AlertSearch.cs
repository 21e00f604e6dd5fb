using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.ModernConfig {
    /// <summary>
    /// Finds catalog alerts named anywhere in a plain-English sentence —
    /// "when a stock touches BB upper band or crosses above EMA 21" yields
    /// several picks.
    /// 
    /// Every candidate must earn its place: a literal mention of the alert's name
    /// or of its family word, or agreement on everything the sentence said — one
    /// direction, one time frame.
    /// 
    /// Pure and deterministic: the same sentence and catalog give the same picks.
    /// </summary>
    public static class AlertSearch {
        /// <summary>
        /// Case-insensitive and culture-invariant, so word matching does not shift with the
        /// machine's locale.
        /// </summary>
        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>
        /// Words too common to tie a sentence to one alert; they are skipped when whole alert names
        /// are read, so "high" alone never narrows to New high.
        /// </summary>
        private static readonly HashSet<string> Generic = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) {
            "a", "an", "the", "and", "or", "of", "on", "in", "for", "with", "that", "which",
            "are", "is", "be", "to", "at", "by", "from", "when", "it", "they", "them", "my", "i",
            "me", "alert", "alerts", "stock", "stocks", "show", "all", "any", "every", "want", "see",
            "give", "find", "watch", "tell", "let", "know", "about", "signal", "signals", "setup", "setups",
            "high", "low", "highs", "lows", "new", "volume", "price", "over", "under", "above", "below",
            "up", "down", "minute", "minutes", "min", "mins", "day", "days", "crossed", "cross", "crosses",
            "crossing", "today", "now", "bar", "bars", "relative", "strong", "large", "size", "than",
            "more", "less", "least", "most", "only", "just", "some", "between", "trading", "traded",
            "shares", "period",
        };

        /// <summary>Read <paramref name="text"/> against <paramref name="catalog"/>, in order of mention.</summary>
        public static AlertSearchResult Read(string text, IEnumerable<CatalogAlert> catalog) {
            var result = new AlertSearchResult { Leftover = text ?? "" };
            // Null entries, alerts with an empty Code and hidden alerts never become picks; an
            // alert with a null Code would throw here.
            var alerts = (catalog ?? Enumerable.Empty<CatalogAlert>())
                .Where(a => a != null && a.Code.Length > 0 && !a.Tags.Hidden).ToList();
            // On empty text or an empty catalog the whole text comes back as leftover, with no
            // picks.
            if (string.IsNullOrWhiteSpace(text) || alerts.Count == 0) return result;

            // One space of padding either side, so \b holds at the ends.
            string s = " " + text.Replace('’', '\'').Replace('–', '-').Replace('—', '-') + " ";
            var explained = new List<Match>();   // what became a pick — held out of leftover

            // New 52 day high / 4 week low — a number and a unit before the quality word.
            foreach (Match m in HighLowDays.Matches(s)) {
                int days = int.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                string unit = m.Groups[2].Value.ToLowerInvariant();
                // A week is 7 days, but 52 weeks is taken as 365 rather than 364; "3 month" gives
                // 90 and "2 year" gives 730.
                int lb = unit.StartsWith("week") ? days == 52 ? 365 : days * 7
                       : unit.StartsWith("month") ? days * 30
                       : unit.StartsWith("y") ? days * 365 : days;
                bool high = m.Groups[3].Value.StartsWith("h", System.StringComparison.OrdinalIgnoreCase);
                var alert = alerts.FirstOrDefault(a => string.Equals(a.Name, high ? "New high" : "New low", System.StringComparison.OrdinalIgnoreCase));
                if (alert == null) continue;
                // The label keeps the unit the user wrote: "4 weeks" becomes "4-week", "yr"
                // becomes "year".
                string period = days + "-" + (unit.StartsWith("y") ? "year" : unit.TrimEnd('s'));
                Add(result, alert, lb.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    " days, " + period, period + " " + (high ? "highs" : "lows"));
                explained.Add(m);
            }

            // Volume spike — "2× volume" names the Volume Spike alert, and the
            // multiple rides in the quality slot.
            foreach (Match m in VolumeSpike.Matches(s)) {
                var alert = alerts.FirstOrDefault(a => Regex.IsMatch(a.Name, @"\bvolume\s+spike\b", Opts));
                if (alert == null) continue;
                Add(result, alert, m.Groups[1].Value, "× volume", m.Groups[1].Value + "× volume spikes");
                explained.Add(m);
            }

            // Picks made before this point came from counted phrases; only picks added after it
            // show that the loose filters below found anything.
            int namedBefore = result.Picks.Count;   // the bars above are their own evidence

            var directionHits = new List<Match>();
            foreach (Match m in DirectionWords.Matches(s)) {
                // When several direction words appear, the last one wins.
                result.Direction = m.Groups[1].Success ? AlertDirection.Bullish : AlertDirection.Bearish;
                directionHits.Add(m);
            }
            // Only the first minutes phrase is read.
            var minutesHit = MinutesWords.Match(s);
            if (minutesHit.Success) {
                result.Minutes = int.Parse(minutesHit.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                directionHits.Add(minutesHit);
            }

            // Family words, in the order they appear — "BB upper band, then ema
            // 21" lists Bollinger before EMA no matter what the catalog says.
            string work = Blank(s, explained);
            // Family positions for sorting are read from this copy, since work loses each family's
            // words as it goes and FirstAt would find nothing in it.
            string blanked = work;          // the text the words are read from, before Blank(work, …) lightens it
            foreach (var fam in AlertCatalog.FamilyWords) {
                var hits = fam.Key.Matches(work).Cast<Match>().ToList();
                // Words taken by one family are blanked so a later family cannot claim the same
                // span.
                work = Blank(work, hits);
                foreach (Match m in hits) {
                    if (!result.Families.Contains(fam.Value)) result.Families.Add(fam.Value);
                    directionHits.Add(m);
                    // "Breakout" or "breakdown" sets a direction only when no direction word
                    // already did.
                    if (Regex.IsMatch(m.Value, @"breakouts?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                        && result.Direction == null)
                        result.Direction = AlertDirection.Bullish;
                    if (Regex.IsMatch(m.Value, @"breakdowns?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
                        && result.Direction == null)
                        result.Direction = AlertDirection.Bearish;
                }
            }
            // A family found nowhere in the text sorts last, at int.MaxValue.
            result.Families.Sort((a, b) => FirstAt(blanked, a).CompareTo(FirstAt(blanked, b)));

            // Whole alert names written out, too — "Heikin Ashi" belongs on the
            // alert it names, not on Bar Color because of the shared word "bar".
            string named = Blank(blanked, directionHits);
            var nameHits = new List<Match>();
            foreach (Match m in Regex.Matches(named, @"[A-Za-z][A-Za-z0-9\-]{2,}", Opts)) {
                string w = m.Value.ToLowerInvariant();
                if (Generic.Contains(w)) continue;
                bool inName = alerts.Any(a => NameHas(a.Name, w));
                if (inName) { result.NameWords.Add(w); nameHits.Add(m); }
            }

            // With no family and no name word, a bare direction counts only when the sentence also
            // says "alert" or "signal"; otherwise every alert of that direction would match.
            bool constrained = result.Families.Count > 0 || result.NameWords.Count > 0;
            bool reports = !constrained && result.Direction != null
                && Regex.IsMatch(s, @"\balerts?\b|\bsignals?\b", Opts);
            if (constrained || reports) {
                foreach (var alert in alerts) {
                    AlertTags t = alert.Tags;
                    if (result.Families.Count > 0 && !result.Families.Contains(t.Family)) continue;
                    // Every stated filter must agree: family, direction, time frame, and all name
                    // words together.
                    if (result.Direction != null && t.Direction != result.Direction) continue;
                    if (result.Minutes != null && t.Minutes != result.Minutes) continue;
                    if (result.NameWords.Count > 0
                        && !result.NameWords.All(w => NameHas(alert.Name, w))) continue;
                    Add(result, alert, null, "", null);
                }
                // When the filters add nothing new, the family, name, direction and minutes
                // readings are all dropped, so they leave no trace on the result and stay in
                // leftover.
                if (result.Picks.Count > namedBefore) {
                    explained.AddRange(directionHits);
                    explained.AddRange(nameHits);
                }
                else { result.Families.Clear(); result.NameWords.Clear(); result.Direction = null; result.Minutes = null; }
            }
            else if (explained.Count == 0) {
                result.Direction = null;
                result.Minutes = null;
            }
            // Picks that came only from counted phrases carry no direction or time frame of their
            // own.
            if (result.Picks.Count > 0 && result.Families.Count == 0
                && result.NameWords.Count == 0 && !reports) {
                result.Direction = null;
                result.Minutes = null;
            }

            // With no picks the original text returns unchanged; otherwise the explained spans are
            // blanked from the normalized copy, so interior spacing can widen.
            result.Leftover = result.Picks.Count == 0 ? text : Blank(s, explained).Trim();
            return result;
        }

        // Repeat pick rules: a second match for one alert adds a note onto the
        // first rather than a duplicate pick — "BB upper band" and "BB lower
        // band" both name the Bollinger alert, and neither should be refused.
        private static void Add(AlertSearchResult result, CatalogAlert alert, string quality, string note, string shortName) {
            // Picks are keyed on Code; an alert picked twice stays one pick.
            var have = result.Picks.FirstOrDefault(p => p.Code == alert.Code);
            if (have != null) {
                // A later counted match overwrites the quality of an earlier one; a filter match
                // with null quality leaves it as is.
                if (quality != null) { have.Quality = quality; have.QualityNote = note; have.ShortName = shortName; }
                return;
            }
            result.Picks.Add(new AlertPick {
                Code = alert.Code, Name = alert.Name, Family = alert.Tags.Family,
                Direction = alert.Tags.Direction, Quality = quality,
                QualityNote = note, ShortName = shortName,
            });
        }

        /// <summary>True when an alert's name carries <paramref name="word"/> as one of its words.</summary>
        private static bool NameHas(string name, string word) =>
            Regex.IsMatch(name ?? "", @"\b" + Regex.Escape(word.TrimEnd('s')), Opts);

        private static int FirstAt(string text, string family) {
            int best = int.MaxValue;
            foreach (var w in AlertCatalog.FamilyWords.Where(w => w.Value == family)) {
                var hit = w.Key.Match(text);
                if (hit.Success && hit.Index < best) best = hit.Index;
            }
            return best;
        }

        /// <summary>Spaces over matched spans, so later words keep their positions.</summary>
        private static string Blank(string text, IEnumerable<Match> matches) {
            var chars = text.ToCharArray();
            foreach (Match m in matches)
                for (int i = m.Index; i < m.Index + m.Length && i < chars.Length; i++) chars[i] = ' ';
            return new string(chars);
        }

        private static readonly Regex DirectionWords = new Regex(
            @"\b(?:(bullish|bull|bulls|buys?|buying|upside|upward|breaking\s+out|going\s+up)" +
            @"|(bearish|bear|bears|sells?|selling|downside|downward|breaking\s+down|going\s+down))\b", Opts);

        private static readonly Regex MinutesWords = new Regex(
            @"\b(\d{1,3})\s*-?\s*(?:min|mins|minute|minutes)\b", Opts);

        // "52 day high", "4-week low", "12 month high" — an extreme over the
        // window they name.
        private static readonly Regex HighLowDays = new Regex(
            @"\b(?:new\s+)?(\d{1,3})\s*-?\s*(day|days|week|weeks|month|months|year|years|yr)" +
            @"\s+(highs?|lows?)\b", Opts);

        // "2× volume spike", "2x the volume spike", "2 times volume spikes" —
        // the counted Volume Spike alert; the multiple doubles as its quality.
        private static readonly Regex VolumeSpike = new Regex(
            @"\b(\d+(?:\.\d+)?)\s*(?:x|times)\s+(?:the\s+)?volume\s+spikes?\b", Opts);
    }
}
