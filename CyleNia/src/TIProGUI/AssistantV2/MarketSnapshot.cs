using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// The market snapshot the assistant hands back with an answer: the market's score
    /// across the look-back windows plus the index bars the answer charts. Parsed defensively —
    /// every member may be absent.
    /// </summary>
    public sealed class MarketSnapshot
    {
        /// <summary>
        /// Where the score alone calls the market, as a percentage of the symbols that made a
        /// new high rather than a new low.
        /// </summary>
        public const double StronglyBullishAt = 70.0, BullishAt = 55.0, BearishAt = 45.0, StronglyBearishAt = 30.0;

        public MarketSnapshot() { }

        /// <summary>
        /// The named look-back windows, each with the percentage of the symbols that made a
        /// new high and the slope of the trend gap inside it.
        /// </summary>
        public IReadOnlyList<SnapshotPeriod> Periods = new SnapshotPeriod[0];

        /// <summary>The index bars the answer charts, in server order — only those with a symbol.</summary>
        public IReadOnlyList<SnapshotIndex> Indices = new SnapshotIndex[0];

        /// <summary>The whole session's score, used when the recent window is not compared with it.</summary>
        public double? SessionPercent;

        /// <summary>
        /// The recent window's score with the server's weighting. When absent the recent
        /// window's own percentage is used.
        /// </summary>
        public double? RecentPercentWeighted;

        public string SessionStateText, RecentStateText;

        /// <summary>Whether the recent move is strengthening or fading — absent on old snapshots.</summary>
        public string MomentumQualifier;

        /// <summary>When the snapshot was put together, UTC.</summary>
        public DateTime? SnapshotTimeUtc;

        /// <summary>
        /// Reads the snapshot out of the body's JSON. Returns null when it carries no usable
        /// periods — an empty snapshot contributes nothing.
        /// </summary>
        public static MarketSnapshot Parse(string json)
        {
            // A blank or whitespace-only body yields no snapshot rather than an empty one.
            if (string.IsNullOrWhiteSpace(json)) return null;

            JObject body;
            // Malformed JSON is treated the same as an absent snapshot instead of failing the
            // answer.
            try { body = JObject.Parse(json); }
            catch (JsonException) { return null; }

            var periods = Get(body, "periods") as JArray;
            // Without periods there is nothing to band, so the whole snapshot is dropped even if
            // indices are present.
            if (periods == null || periods.Count == 0) return null;

            // A period missing its percentage reads as 50, which StateOf places in Sideways, and a
            // missing slope reads as flat.
            var snapshot = new MarketSnapshot
            {
                Periods = periods.OfType<JObject>().Select(p => new SnapshotPeriod
                {
                    Name = Str(p, "name") ?? "",
                    NewHighsPercent = Num(p, "newHighsPercent") ?? 50.0,
                    GapSlopePerBar = Num(p, "gapSlopePerBar") ?? 0.0
                }).ToList()
            };

            var indices = Get(body, "indices") as JArray;
            // Bars without a symbol are dropped. The trend keeps only finite closes, so a bar with
            // no usable points charts an empty list.
            if (indices != null)
                snapshot.Indices = indices.OfType<JObject>()
                    .Where(i => !string.IsNullOrWhiteSpace(Str(i, "symbol")))
                    .Select(i => new SnapshotIndex
                    {
                        Symbol = Str(i, "symbol").Trim(),
                        Name = Str(i, "name"),
                        Last = Num(i, "last"),
                        Change = Num(i, "change"),
                        ChangePercent = Num(i, "changePercent"),
                        Trend = ((Get(i, "points") as JArray) ?? new JArray())
                            .OfType<JObject>()
                            .Select(p => Num(p, "close"))
                            .Where(c => c.HasValue && !double.IsNaN(c.Value) && !double.IsInfinity(c.Value))
                            .Select(c => c.Value)
                            .ToList()
                    })
                    .ToList();

            snapshot.SessionPercent = Num(body, "sessionPercent");
            snapshot.RecentPercentWeighted = Num(body, "recentPercentWeighted");
            snapshot.SessionStateText = Str(body, "sessionState");
            snapshot.RecentStateText = Str(body, "recentStateWeighted");
            snapshot.MomentumQualifier = Str(body, "momentumQualifier");

            string when = Str(body, "snapshotTimeUtc");
            // A stamp without a zone is taken as UTC. AdjustToUniversal converts one that carries
            // an offset to UTC, so the value is always UTC.
            if (when != null && DateTime.TryParse(when, CultureInfo.InvariantCulture,
                                                  DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t))
                snapshot.SnapshotTimeUtc = t;

            return snapshot;
        }

        /// <summary>The first of these windows present, or null.</summary>
        public SnapshotPeriod Find(params string[] names)
        {
            // Names are tried in the order given, not in server order. The first name found wins
            // even when a later name sits earlier in Periods.
            foreach (var n in names)
            {
                // Names are matched with case-sensitive equality, unlike the JSON member names,
                // which Get matches ignoring case.
                var hit = Periods.FirstOrDefault(x => x.Name == n);
                if (hit != null) return hit;
            }
            return null;
        }

        /// <summary>One read of a score: percentage of the session's symbols that made new highs, not new lows.</summary>
        public static MarketState StateOf(double score)
        {
            // The bullish checks come first and use >=, so exactly 70 is StronglyBullish and
            // exactly 55 is Bullish. Exactly 45 is Bearish, and anything strictly between 45 and
            // 55 is Sideways.
            if (score >= StronglyBullishAt) return MarketState.StronglyBullish;
            if (score >= BullishAt) return MarketState.Bullish;
            if (score <= StronglyBearishAt) return MarketState.StronglyBearish;
            if (score <= BearishAt) return MarketState.Bearish;
            return MarketState.Sideways;
        }

        /// <summary>The score's band, in words the trader reads.</summary>
        public static string Words(MarketState state)
        {
            switch (state)
            {
                case MarketState.StronglyBullish: return "Strongly Bullish";
                case MarketState.Bullish: return "Bullish";
                case MarketState.Bearish: return "Bearish";
                case MarketState.StronglyBearish: return "Strongly Bearish";
                default: return "Sideways";
            }
        }

        public static bool IsUp(MarketState s) =>
            s == MarketState.StronglyBullish || s == MarketState.Bullish;

        public static bool IsDown(MarketState s) =>
            s == MarketState.StronglyBearish || s == MarketState.Bearish;

        /// <summary>
        /// What a window is called. When the recent window is compared with the session,
        /// the session reads as the full regular session and the recent one as its final minutes.
        /// </summary>
        private static string LabelOf(string name, bool comparing)
        {
            // Only the two compared windows are relabelled. Every other name falls through to the
            // ordinary labels below.
            if (comparing) switch (name)
                {
                    case "SessionToDate": return "Full regular session";
                    case "Last15Minutes": return "Final 15 minutes";
                }
            switch (name)
            {
                case "PreMarket": return "Pre-market";
                case "OpeningRange": return "First 30 min";
                case "PostOpeningRangeToDate": return "Since the opening range";
                case "SessionToDate": return "Since the open";
                case "Last15Minutes": return "Last 15 minutes";
                case "Last5Minutes": return "Last 5 minutes";
                case "PostMarketToDate": return "Post-market";
                default: return name;
            }
        }

        /// <summary>
        /// The enum parse is case-sensitive, so a band name with different casing counts as absent
        /// and the band is reworked from the score.
        /// </summary>
        private static MarketState? ParseState(string state) =>
            !string.IsNullOrEmpty(state) && Enum.TryParse(state, false, out MarketState s) ? s : (MarketState?)null;

        /// <summary>
        /// The momentum read: the session's band alone when there is no separate recent window
        /// to compare, otherwise the recent window's band with whether it is strengthening or
        /// fading against the session.
        /// </summary>
        public SnapshotMomentum Momentum()
        {
            var recent = Find("Last15Minutes");
            var baseline = Find("SessionToDate", "PostOpeningRangeToDate", "PreMarket");
            // With no session-like window there is nothing to measure momentum against, so the
            // read is null even when Last15Minutes exists.
            if (baseline == null) return null;

            // If a window ever served as both recent and baseline, there would be no comparison,
            // and it reads as the session alone.
            bool comparing = recent != null && recent.Name != baseline.Name;
            // Any post-market window flags the read, whichever window it is compared against.
            bool fading = Periods.Any(p => p.Name == "PostMarketToDate");

            // The server sends the bands it worked out, over its own thresholds — read them
            // when they arrive, and rework them from the score only when they do not.
            var sessionState = ParseState(SessionStateText) ?? StateOf(baseline.NewHighsPercent);
            var read = new SnapshotMomentum
            {
                Baseline = baseline,
                BaselineLabel = LabelOf(baseline.Name, comparing),
                SessionState = sessionState,
                IncludesPostMarket = fading
            };

            if (!comparing)
            {
                read.RecentState = sessionState;
                read.Score = SessionPercent ?? baseline.NewHighsPercent;
                read.Headline = Words(sessionState);
                read.StatusLabel = "Holding steady";
                read.Summary = sessionState == MarketState.Sideways
                    ? "New highs and new lows are roughly balanced right now."
                    : "Still " + Words(sessionState).ToLowerInvariant() + " across the session.";
                return read;
            }

            read.Recent = recent;
            read.RecentLabel = LabelOf(recent.Name, true);

            var parsedRecent = ParseState(RecentStateText);
            var recentState = parsedRecent ?? StateOf(recent.NewHighsPercent);

            // The edge is rounded to a whole point before its sign is used. For example, 60.4
            // against 60.0 rounds to 0, which counts as Strengthening on the bullish side.
            double edge = Math.Round(recent.NewHighsPercent - baseline.NewHighsPercent);
            // Moving further out along the band's own side is strengthening, back toward the
            // middle is fading — on the bearish side as much as the bullish one.
            string qualifier = parsedRecent.HasValue && (MomentumQualifier == "Strengthening" || MomentumQualifier == "Fading")
                ? MomentumQualifier
                : !IsUp(recentState) && !IsDown(recentState) ? null
                : IsUp(recentState) ? edge >= 0 ? "Strengthening" : "Fading"
                : edge <= 0 ? "Strengthening" : "Fading";

            read.RecentState = recentState;
            read.Qualifier = qualifier;
            // The weighted score is shown when present. It may differ from the percentage that set
            // the band when the band was reworked locally.
            read.Score = RecentPercentWeighted ?? recent.NewHighsPercent;
            string words = Words(recentState);
            read.Headline = qualifier == null ? words : words + ", " + qualifier;
            read.StatusLabel =
                qualifier == "Fading" ? "Trend fading" :
                qualifier == "Strengthening" ? "Trend building" : "Holding steady";
            read.Summary = recentState == MarketState.Sideways
                ? "New highs and new lows are roughly balanced right now."
                : "Still " + words.ToLowerInvariant() + ", " + (qualifier == "Fading"
                    ? "but easing back from the session"
                    : "and building on the session") + ".";
            return read;
        }

        /// <summary>
        /// The bias this snapshot gives the market — bullish, bearish or sideways — read off
        /// the most recent window present.
        /// </summary>
        public MarketState? Bias()
        {
            // The recent window first, then the session, so the bias follows the same window
            // the momentum read leads with.
            var window = Find("Last15Minutes", "SessionToDate", "PostOpeningRangeToDate", "PreMarket");
            if (window == null) return null;
            // The bias uses only the outer thresholds: 55 and up is Bullish, 45 and below is
            // Bearish. It never returns the strong bands, and it ignores the server's band text.
            return window.NewHighsPercent >= BullishAt ? MarketState.Bullish
                 : window.NewHighsPercent <= BearishAt ? MarketState.Bearish
                 : MarketState.Sideways;
        }

        /// <summary>The question offered with the score card, agreeing with its band.</summary>
        public static string FollowUpQuestion(MarketState bias)
        {
            if (IsUp(bias)) return "We're seeing an uptrend. Want me to show you what's leading it?";
            if (IsDown(bias)) return "We're seeing a downturn. Want me to show you momentum bargains?";
            return "The market is going sideways. Want me to show you what's still moving?";
        }

        /// <summary>The scan buttons offered under a market answer.</summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> FollowUps = new[]
        {
            new KeyValuePair<string, string>("Momentum Stocks", "Show me momentum stocks right now."),
            new KeyValuePair<string, string>("Bargain Stocks", "Show me momentum bargain stocks right now."),
            new KeyValuePair<string, string>("Breakout Stocks", "Show me stocks breaking out right now."),
        };

        private static JToken Get(JObject o, string name) =>
            o.GetValue(name, StringComparison.OrdinalIgnoreCase);

        private static string Str(JObject o, string name)
        {
            var t = Get(o, name);
            // Non-string values such as numbers come back as their JSON text, so callers always
            // get a string.
            return t == null || t.Type == JTokenType.Null ? null : t.Type == JTokenType.String ? (string)t : t.ToString();
        }

        /// <summary>
        /// A number off the snapshot's payload, reading a numeric string or an actual number
        /// alike.
        /// </summary>
        private static double? Num(JObject o, string name)
        {
            var t = Get(o, name);
            if (t == null || t.Type == JTokenType.Null) return null;
            // Numbers sent as strings are parsed with the invariant culture, so "55.5" reads the
            // same under any locale. Text that does not parse reads as absent.
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return (double)t;
            return double.TryParse(t.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : (double?)null;
        }
    }
}
