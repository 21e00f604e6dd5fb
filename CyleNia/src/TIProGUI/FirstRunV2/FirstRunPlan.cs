using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// Which plan this trader is on, which decides what the first run shows them.
    ///
    /// Anyone subscribed to OddsMaker is Premium; anyone who is not enters as Standard, with no Holly.
    ///
    /// A development switch can force the plan.
    /// </summary>
    public static class FirstRunPlan
    {
        /// The one development switch this needs. Same convention as FirstRunSandbox.
        public const string Switch = "FIRST_RUN_PLAN";

        /// "Premium users get" is already the word the product uses next to a locked button, so the card tags one page with it rather than invent a second word for the same state.
        public const string PremiumLabel = "Premium users get";
        public const string EliteCompany = "Elite Company";
        public const string EliteCompanyLine = "You are in Elite Company.";
        public const string FreeLine = "You are logged in.";
        public const string EliteCompanyEarned = "Journey.Badge.EliteCompany.Earned";

        public static bool IsSwitch(string argument)
        {
            return Word(argument).StartsWith(Switch + "=", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// What this trader's plan is, from what the product already knows about them.
        /// </summary>
        /// <remarks>
        /// Anything that goes wrong gives the standard plan.
        /// </remarks>
        public static FirstRunPlanKind Detect()
        {
            try
            {
                // A forced plan from the development switch overrides everything the account says.
                FirstRunPlanKind? forced = Forced(Environment.GetCommandLineArgs(), GuiEnvironment.DevelopmentMode);
                if (forced != null) return forced.Value;

                int trials = LayoutManager.OddsMakerTrials;
                return IsPremium(LayoutManager.OddsMakerAvailable, trials)
                    ? FirstRunPlanKind.Premium
                    : FirstRunPlanKind.Standard;
            }
            catch (Exception error) { error.ToString(); return FirstRunPlanKind.Standard; }
        }

        /// <summary>
        /// What the switch asked for, if it asked for one we know.
        ///
        /// Only the development gate turns it on. Every value it takes is a name this class
        /// understands, so an unknown one falls through to their own plan rather than guessing.
        /// </summary>
        public static FirstRunPlanKind? Forced(string[] commandLine, bool developmentMode)
        {
            if (!developmentMode || commandLine == null) return null;
            foreach (string argument in commandLine.Skip(1))
            {
                if (!IsSwitch(argument)) continue;
                string value = Word(argument).Substring(Switch.Length + 1).Trim();
                // Enum.TryParse also accepts numeric strings, so a digit that matches a member's
                // value selects that plan.
                if (Enum.TryParse(value, ignoreCase: true, out FirstRunPlanKind plan)) return plan;
            }
            return null;
        }

        /// Premium: OddsMaker is available and subscribed, not on trials.
        public static bool IsPremium(bool oddsMakerAvailable, int oddsMakerTrials)
        {
            // Premium needs both: OddsMaker available, and the trials count equal to the value
            // that marks a subscription rather than a trial.
            return oddsMakerAvailable && oddsMakerTrials == GuiEnvironment.SUBSCRIBED_ODDSMAKER_TRIALS;
        }

        /// Premium is the one where Holly is on the card.
        public static bool ShowsHolly(FirstRunPlanKind plan) => plan == FirstRunPlanKind.Premium;

        /// Every plan but Free reaches an assistant. Premium is Holly; standard reaches the general one.
        public static bool HasAssistant(FirstRunPlanKind plan) => plan != FirstRunPlanKind.Free;

        public static FirstRunPlanKind Current { get; set; } = FirstRunPlanKind.Premium;

        /// <summary>
        /// The thanks for this plan, after their first name when there is one.
        /// </summary>
        public static string Thanks(string firstName, FirstRunPlanKind plan)
        {
            // The Standard wording has no full stop, unlike the other two.
            string which = plan == FirstRunPlanKind.Premium
                ? "thank you for subscribing to CyleNia Premium."
                : plan == FirstRunPlanKind.Free
                    ? "thank you for signing up with your free account."
                    : "thank you for subscribing to CyleNia";

            string name = FirstRunWelcomeWindow.CleanFirstName(firstName);
            // With no usable first name, the sentence starts at "thank you" with its first letter
            // made capital.
            return name == null
                ? char.ToUpperInvariant(which[0]) + which.Substring(1)
                : name + ", " + which;
        }

        /// <summary>"You are in Elite Company." is for Premium only; saying it to a standard trader would say something that is not true.
        ///
        /// Standard traders get the gratitude line instead.
        /// </summary>
        public static string ThanksLine(FirstRunPlanKind plan)
        {
            switch (plan)
            {
                case FirstRunPlanKind.Premium: return EliteCompanyLine;
                case FirstRunPlanKind.Free: return FreeLine;
                default: return "We're grateful for your business, and excited to help you do better in the stock market.";
            }
        }

        /// The journey record's key for the thanks card having been shown, one per plan.
        public static string ThanksShown(FirstRunPlanKind plan)
        {
            // The plan's enum name is spliced in, so Premium gives
            // "Journey.Card.ThankYouPremium.Shown". Renaming an enum member changes the key and
            // forgets earlier records.
            return "Journey.Card.ThankYou" + plan + ".Shown";
        }

        /// relabels one page's tag for the plan, and says nothing about any other page
        public static TourPage Page(TourPage page, FirstRunPlanKind plan)
        {
            // Premium pages and a null page come back as they are; only Holly and OddsMaker pages
            // are rebuilt for the other plans.
            if (ShowsHolly(plan) || page == null) return page;

            if (TourVisual.Holly == page.Visual)
                return new TourPage(page.Glyph, "How your AI picks its strategies for each session",
                    "Every night, your AI tests its strategies again on real market data. Only the ones that make the cut can send signals the next day.",
                    page.Visual, PremiumLabel);

            // the OddsMaker page keeps its words and is tagged as a Premium feature
            if (TourVisual.Odds == page.Visual)
                return new TourPage(page.Glyph, page.Title, page.Text, page.Visual, PremiumLabel);

            return page;
        }

        /// the steps this plan's card shows, in order; the trading step only when trading is available
        public static IReadOnlyList<KeyValuePair<GetStartedStep, string>> Steps(FirstRunPlanKind plan)
        {
            return Steps(plan, GuiEnvironment.ShowBrokeragePlusV2 != null);
        }


        public static IReadOnlyList<KeyValuePair<GetStartedStep, string>> Steps(FirstRunPlanKind plan, bool canTrade)
        {
            // The order comes from GetStartedCard.Steps; these filters only drop or reword steps,
            // never reorder them.
            return GetStartedCard.Steps
                .Where(s => canTrade || GetStartedStep.FirstSimTrade != s.Key)
                .Where(s => ShowsHolly(plan) || (GetStartedStep.WatchHolly != s.Key
                    && (HasAssistant(plan) || GetStartedStep.AskAssistant != s.Key)))
                // without Holly, the assistant step names the general assistant
                .Select(s => ShowsHolly(plan) || GetStartedStep.AskAssistant != s.Key
                    ? s
                    : new KeyValuePair<GetStartedStep, string>(s.Key,
                        "Ask the AI Assistant to find stocks for you, in your own words"))
                .ToList();
        }

        private static string Word(string argument)
        {
            return (argument ?? "").Trim().TrimStart('/', '-');
        }
    }
}
