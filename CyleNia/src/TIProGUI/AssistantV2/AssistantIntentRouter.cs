using System;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// Decides whether a question asks for a window to be built (a top list or an alert
    /// window), asks to change the window just built, or stays an ordinary question.
    ///
    /// A question that opens like a request for an explanation ("how do", "what is a",
    /// "why") stays a question, unless it asks how to find names that are moving. A
    /// question that names part of the platform stays one too, unless it also asks for
    /// something to be built.
    ///
    /// Everything about wording is in one place. When we decide a phrase should mean
    /// something, or that another one was too loose, it should be one edit and one test.
    /// </summary>
    public static class AssistantIntentRouter
    {
        public const string AlertsService = "ai-alerts-assistant";

        /// <summary>
        /// Compiled because every question runs through a dozen of these patterns. CultureInvariant
        /// keeps IgnoreCase from folding letters by the machine's culture.
        /// </summary>
        const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant;

        /// <summary>
        /// Appended to every build request, so Holly builds the window in one pass instead
        /// of asking a question first.
        /// </summary>
        public const string BuildNow =
            "\n\nBuild it now. If anything is ambiguous (a time frame, a session, the " +
            "market being closed), use the reading most traders mean, say that assumption " +
            "in one short line, and do not ask a question first. Make it a live window: do not set a " +
            "historical time (hist / exact_time) unless a specific past moment was asked for; a " +
            "live window already shows the last close while the market is shut.";

        /// <summary>
        /// Order matters: setup questions, greetings and help cues are ruled out before the refine
        /// check, and the refine check runs before any new build. A null or blank question routes
        /// to None with an empty message.
        /// </summary>
        public static AssistantRoute Route(string question, string lastService = null, AssistantSetup lastSetup = null)
        {
            var text = (question ?? "").Trim();
            var none = new AssistantRoute { Intent = AssistantIntent.None, Message = text };
            if (text.Length == 0) return none;

            // A question about a setup already in front of them is not a request for a
            // new window.
            if (AssistantSetupFinder.QuestionHoldsASetup(text)) return none;

            // A greeting holds the same words as an ask ("hot" is in "what's up"), and it
            // is the first thing people say when they open this.
            var normalized = Normalize(text);
            if (Greeting.IsMatch(normalized)) return none;

            // A question that opens like a request for an explanation stays a question,
            // unless it asks how to find names that are moving ("how do I find gappers").
            var helpCue = HelpCue.IsMatch(normalized);
            if (helpCue && (!HowToFind.IsMatch(normalized) || !(RankNoun.IsMatch(normalized) || Subject.IsMatch(normalized) || Hot.IsMatch(normalized)))) return none;

            // A change asked of the alerts window just built goes to that window, with its
            // configuration, instead of building a second one.
            if (lastSetup != null && !string.IsNullOrWhiteSpace(lastSetup.Config) && lastService == AlertsService
                && RefineCue.IsMatch(normalized) && !LooksLikeNewRequest(normalized))
            {
                return new AssistantRoute
                {
                    // A window that is already built needs its words to land on it, not to
                    // ask from scratch.
                    Intent = AssistantIntent.Refine, AIService = 1,
                    Message = WithSetup(text, lastSetup),
                };
            }

            var build = BuildVerb.IsMatch(normalized);
            // A platform word alone ("where is the filter menu") is a support question. Adding a
            // build verb ("show me a filter for gappers") lets it through.
            if (PlatformNoun.IsMatch(normalized) && !build) return none;

            var intent = Classify(normalized, build);
            if (intent == AssistantIntent.None) return none;

            return Build(text, intent);
        }

        /// <summary>
        /// Any intent other than Alert or TopList, None included, is reclassified with a build verb
        /// assumed, and defaults to TopList. So this always builds something.
        /// </summary>
        public static AssistantRoute Build(string question, AssistantIntent intent = AssistantIntent.TopList)
        {
            var text = (question ?? "").Trim();
            if (intent != AssistantIntent.Alert && intent != AssistantIntent.TopList)
                intent = Classify(Normalize(text), buildVerb: true) == AssistantIntent.Alert ? AssistantIntent.Alert : AssistantIntent.TopList;

            var noun = intent == AssistantIntent.Alert ? "Create an alert window" : "Create a top list window";
            return new AssistantRoute
            {
                Intent = intent,
                AIService = 1,
                Message = noun + " for this request: " + text + BuildNow,
            };
        }

        /// <summary>
        /// Expects text already passed through Normalize, because the patterns are lower-case and
        /// space-collapsed and WhatAsk anchors at the start.
        /// </summary>
        public static AssistantIntent Classify(string text, bool buildVerb)
        {
            var rank = RankNoun.IsMatch(text);
            var movement = Move.IsMatch(text);
            var hasSuperlative = Superlative.IsMatch(text);
            var hasSubject = Subject.IsMatch(text);
            var whoWhich = WhoWhich.IsMatch(text);
            var whatAsk = WhatAsk.IsMatch(text);
            var alert = AlertCue.IsMatch(text);
            var eventVerb = EventVerb.IsMatch(text);
            // Counts words only by single spaces, which Normalize guarantees. "volume leaders
            // right now" is 4, under the limit of 6.
            var words = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length;

            // Each line below is a proven ask:
            //   "volume leaders right now"                       a rank noun, in a short ask.
            //   "what's the most active of the day"              a rank noun, asked as a question.
            //   "which stock has the largest percent gain"       who/which and a movement word.
            //   "alert me as names cross $5"                     an alert cue with a subject.
            var build = rank && (buildVerb || whoWhich || whatAsk || hasSuperlative || hasSubject || words <= 6)
                || hasSuperlative && movement && (hasSubject || whoWhich || whatAsk || buildVerb)
                || whoWhich && movement
                || whatAsk && movement && (hasSubject || hasSuperlative)
                || buildVerb && hasSubject && (movement || EventVerb.IsMatch(text) || PriceOrVolume(text))
                || alert && (hasSubject || movement || EventVerb.IsMatch(text))
                || (buildVerb || whatAsk || HowToFind.IsMatch(text)) && Hot.IsMatch(text);

            if (!build) return AssistantIntent.None;

            // && binds tighter than ||, so an alert cue alone makes an Alert, while an event verb
            // does so only without a superlative or rank noun. "top names crossing $5" stays a
            // TopList.
            if (alert || EventVerb.IsMatch(text) && !hasSuperlative && !rank) return AssistantIntent.Alert;
            return AssistantIntent.TopList;
        }

        /// <summary>
        /// Does a follow-up ask for a new window, or for a change to the one that exists?
        /// It is new when it would build a window on its own, names a subject or a list,
        /// and does not point back with "it", "them", "this", "that" or "instead".
        /// </summary>
        static bool LooksLikeNewRequest(string text)
        {
            // All three must hold. A pointing-back word such as "that" keeps a follow-up a refine
            // even when it would build on its own.
            return Classify(text, BuildVerb.IsMatch(text)) != AssistantIntent.None
                && (Subject.IsMatch(text) || RankNoun.IsMatch(text))
                && !Regex.IsMatch(text, @"\b(?:it|them|this|that|instead)\b", Options);
        }

        // Float, market cap, a price or a share count names a filter.
        static bool PriceOrVolume(string text)
        {
            return Money.IsMatch(text);
        }

        /// <summary>
        /// Attaches the window to a refine - a copy, not a reference, and only when it is
        /// small enough that the request still fits.
        /// </summary>
        static string WithSetup(string question, AssistantSetup setup)
        {
            // Kind is optional, and without it the suffix just says "window".
            var name = setup.Kind.HasValue ? ModernConfig.AssistantLink.Describe(setup.Kind.Value) : "window";
            var suffix = "\n\nChange the " + name + " setup you just made, now (no question first). Its configuration string:\n" + setup.Config.Trim();
            // The cap is 10,000 characters. Past it the question is sent without the configuration
            // rather than cut short.
            return question.Length + suffix.Length <= 10_000 ? question + suffix : question;
        }

        /// <summary>
        /// Wording only becomes a comparable thing after this: fancy quotes, case, and the
        /// run of spaces a voice recognizer produces. Public so setup recognition reads
        /// exactly as these rules do, without keeping a second copy to agree with.
        /// </summary>
        public static string Normalize(string question)
        {
            // Only the two curly single quotes are mapped, so "what’s" matches the same patterns
            // as "what's". Trailing ?, ! and . are trimmed, which keeps Greeting's $ anchor and
            // the word counts unaffected by punctuation.
            return Regex.Replace((question ?? "").Replace('\u2019', '\'').Replace('\u2018', '\'').ToLowerInvariant(), @"\s+", " ").Trim().TrimEnd('?', '!', '.', ' ');
        }

        // OPENS with one of the words that mean "explain something" — "how do", "what is a",
        // "what does", "what is the difference", "why", "where", "explain". Anything else is Holly's.
        static readonly Regex HelpCue = new Regex(
            @"^(?:how\s+(?:do|does|did|can|could|should|would|to|is|are|come)\b|" +
            @"what\s+(?:is|are)\s+(?:a|an)\b|what'?s\s+(?:a|an)\b|whats\s+(?:a|an)\b|what\s+does\b|what\s+do\s+(?:you|they|i)\b|" +
            @"(?:what'?s|whats|what\s+is)\s+the\s+difference\b|" +
            @"why\b|where\b|when\s+(?:does|do|is|are)\b|" +
            @"explain\b|(?:can|could)\s+you\s+explain\b|" +
            @"teach\s+me\b|help\s+me\s+understand\b|" +
            @"tell\s+me\s+about\b|define\b|" +
            @"is\s+there\s+a\s+way\b|is\s+it\s+possible\b)",
            Options);

        // A word that only exists inside CyleNia.
        static readonly Regex PlatformNoun = new Regex(
            @"\b(?:window|windows|channel|channels|layout|layouts|menu|button|feature|features|setting|settings|" +
            @"indicator|indicators|filter|filters|column|columns|toolbar|tab|tabs|cloud|odds\s*maker|brokerage|" +
            @"subscription|password|install|license|login)\b",
            Options);

        // Words that ask for something to be done, rather than explained.
        static readonly Regex BuildVerb = new Regex(
            @"\b(?:show|give\s+me|list|find|get\s+me|pull\s+up|bring\s+up|open|display|scan|screen|search\s+for|" +
            @"look\s+for|looking\s+for|build|create|make|set\s+up|setup|generate|track|monitor|load|" +
            @"i\s+want\s+to\s+see|let\s+me\s+see|i\s+need)\b",
            Options);

        static readonly Regex WhoWhich = new Regex(@"\b(?:who|who'?s|whos|which)\b", Options);

        /// <summary>
        /// Anchored at the start, with an optional filler word such as "so" or "and" in front.
        /// </summary>
        static readonly Regex WhatAsk = new Regex(
            @"^(?:so\s+|ok\s+|okay\s+|and\s+)?(?:what|what'?s|whats|any|anything|are\s+there|is\s+there\s+anything)\b",
            Options);

        /// <summary>
        /// The words a list is named after. Each of these means a list of names on its own.
        /// </summary>
        static readonly Regex RankNoun = new Regex(
            @"\b(?:gainers?|losers?|decliners?|advancers?|gappers?|gap[- ]?(?:ups?|downs?|ers)|gaps|" +
            @"movers?|runners?|leaders?|laggards?|most\s+active|actives|" +
            @"momentum\s+(?:stocks|names|plays)|breakouts?|breakdowns?|new\s+(?:highs?|lows?)|" +
            @"52[- ]?week\s+(?:highs?|lows?)|all[- ]?time\s+highs?|highs?\s+of\s+the\s+day|lows?\s+of\s+the\s+day|" +
            @"unusual\s+volume|volume\s+(?:leaders|spikes?|surges?)|high\s+relative\s+volume|" +
            @"top\s+(?:stocks|names|tickers|percent|%)|(?:best|worst|top)\s+(?:performing\s+)?(?:stocks|names|tickers|etfs|performers)|" +
            @"biggest\s+(?:moves|movers)|short\s+squeezes?|squeeze\s+(?:plays|candidates))\b",
            Options);

        // The words of price movement, and the "%" sign.
        static readonly Regex Move = new Regex(
            @"(?:\b(?:up|down|higher|lower|green|red|gaining|gained|losing|lost|gapp?(?:ing|ed)|gap|moving|moved|moves?|" +
            @"running|ran|ripping|rallying|rallied|surging|surged|soaring|spiking|spiked|jumping|jumped|" +
            @"climbing|rising|popping|popped|squeezing|falling|fell|dropping|dropped|tanking|tanked|crashing|crashed|" +
            @"sinking|plunging|plunged|sliding|slid|selling\s+off|sold\s+off|breaking\s+(?:out|down|above|below)|" +
            @"trading\s+(?:above|below)|volume|active|traded|change|changed|percent|gain|gains|loss|losses|" +
            @"range|volatile|volatility|hot|strong|weak|outperforming|underperforming)\b|%)",
            Options);

        // Words that say a stock is moving right now, or is "hot".
        static readonly Regex Hot = new Regex(
            @"\b(?:gapp?(?:ing|ed)|gap\s+(?:up|down)|moving|running|ripping|popping|squeezing|surging|spiking|" +
            @"tanking|crashing|soaring|rallying|breaking\s+out|breaking\s+down|on\s+the\s+move|working|hot)\b",
            Options);

        static readonly Regex HowToFind = new Regex(
            @"^how\s+(?:do|can|could|would|should)\s+(?:i|we|you)\s+" +
            @"(?:find|see|get|spot|scan\s+for|look\s+for|search\s+for|track|watch)\b",
            Options);

        /// <summary>
        /// "most" already covers "the most". The separate "the most" entry adds no new match.
        /// </summary>
        static readonly Regex Superlative = new Regex(
            @"\b(?:the\s+most|most|biggest|largest|greatest|highest|lowest|top|best|worst|hardest|" +
            @"fastest|strongest|weakest|hottest|heaviest|leading)\b",
            Options);

        static readonly Regex Subject = new Regex(
            @"\b(?:stocks?|names?|tickers?|symbols?|companies|company|shares|equities|small[- ]?caps?|large[- ]?caps?|" +
            @"mid[- ]?caps?|micro[- ]?caps?|penny\s+stocks?|etfs?|plays)\b",
            Options);

        static readonly Regex AlertCue = new Regex(
            @"\b(?:alert\s+me|alerts?\s+(?:for|on|when)|notify\s+me|tell\s+me\s+when|let\s+me\s+know\s+when|ping\s+me|warn\s+me|" +
            @"as\s+(?:it|they)\s+happens?|in\s+real[- ]?time|whenever|every\s+time)\b",
            Options);

        static readonly Regex EventVerb = new Regex(
            @"\b(?:cross(?:es|ing|ed)?|breaks?\s+(?:above|below|out|through)|breaking\s+(?:above|below|through)|" +
            @"hits?|hitting|touch(?:es|ing)?)\b",
            Options);

        /// <summary>
        /// Words that ask an EXISTING window to change rather than asking for a new one: "now
        /// make that just the good gappers", "only NASDAQ". They only mean anything when there
        /// is a window in front of the trader.
        /// </summary>
        static readonly Regex RefineCue = new Regex(
            @"^(?:(?:now|ok|okay|and|also|but|then|great|nice|cool|perfect|thanks|thank\s+you)[,!.]?\s+)*" +
            @"(?:make\s+(?:it|them|that|this|the)|add|remove|drop|exclude|include|only|just|change|switch|set|use|" +
            @"instead|limit|restrict|filter|sort|without|with|tighten|tighter|loosen|looser|lower|raise|increase|" +
            @"decrease|reduce|more|fewer|less|over|under|above|below|between|flip|reverse|same|" +
            @"what\s+about|how\s+about|no\s|not\s|" +
            @"rename|call\s+it|name\s+it|show\s+only|keep|can\s+you\s+(?:make|add|remove|change|sort|limit|exclude|include)|" +
            @"could\s+you\s+(?:make|add|remove|change|sort|limit|exclude|include))\b",
            Options);

        /// <summary>
        /// "What's up," with nothing after it, is a greeting. Alone, in any reasonable wording.
        /// ("What's up with Apple" is not one - nothing may follow.)
        /// </summary>
        static readonly Regex Greeting = new Regex(
            @"^(?:hey|hi|hello|yo)?\s*(?:what'?s|whats|sup)\s+up\s*(?:holly)?$",
            Options);

        // A dollar figure, a count with k / m / mm / b after it, or a word like price, float or
        // market cap: "$5.50", "5 mm", "1M".
        static readonly Regex Money = new Regex(@"\$\s*\d|\b\d+(?:\.\d+)?\s*(?:k|m|mm|million|thousand|billion|b)\b|\b(?:price|priced|float|market\s+cap|shares)\b", Options);
    }
}
