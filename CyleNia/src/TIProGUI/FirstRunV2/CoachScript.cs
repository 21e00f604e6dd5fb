/*
 * Holds the tour's fixed wording and timing numbers, the lists of steps built from them, and small
 * helpers for the typing animation and for redraw checks. CoachWords supplies every string.
 * CoachScript puts these strings into CoachStop lists, and its flags decide which stops appear,
 * what they point at and what the last button says. Shields, ClicksAsNext and InConfigure sort a
 * stop by its gate and its target. CoachTyping turns elapsed time into a count of letters and a
 * press moment, and CoachFrame's Key lets a caller tell when anything shown has changed.
 */
using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.FirstRunV2
{
    public static class CoachWords
    {
        /// <summary>
        /// At 43 characters, this sentence takes 2365 ms to type at LetterMilliseconds, since
        /// TypedAt multiplies the length by the rate.
        /// </summary>
        public const string AskSentence = "Stocks up the most over the last 60 minutes";
        public const string HollySentence = "Show me the biggest gainers and a chart";
        public const string ButtonTitle = "Meet Holly, your AI Assistant";
        public const string ButtonWords = "She is always one click away on the toolbar. Click AI Assistant, or press Next, to open her.";
        public const string ButtonBusyLabel = "Opening her...";
        public const string AskTitle = "Just tell Holly";
        public const string AskWords = "Type what you want in your own words, and Holly builds the window. Watch, I'm asking her now.";
        public const string AskHollyWords = "Tell Holly what you want in your own words, and she builds the window. Press Next and I'll type it for you.";
        public const string AskBusyLabel = "Asking her...";
        public const string ColumnsTitle = "Here is what you asked for";
        public const string ColumnsWords = "The biggest gainers, live. Each column is something CyleNia measures on every stock, all day long.";
        public const string SortedTitle = "Sorted by the biggest gain";
        public const string SortedWords = "The biggest gain is on top. Click any column title to sort by it instead: once for biggest first, again for smallest, once more to go back.";
        public const string HelpTitle = "Every window has a ?";
        public const string HelpWords = "Not sure what a window does? Click its ? to see what it is, the point of it, and what you do there. Every window in CyleNia has one.";
        public const string ClickTitle = "Your turn: click a stock";
        public const string ClickWords = "The list reorders itself as prices move. Click any stock to see its chart.";
        public const string ClickGateLabel = "Click a stock";
        public const string WonTitle = "There it is!";
        public const string WonWords = "That's its chart. One click on any stock, and you see the move.";
        public const string BadgeFirstPick = "First Pick";
        public const string AlertsStartTitle = "Real-time alerts";
        public const string AlertsStartWords = "Our alert engine powers our world-renowned real-time market scanner. Start with alerts that are ready to go, or build your own once you're comfortable.";
        public const string PickCardName = "Breaking highs";
        public const string PickTitle = "Start with one that is ready";
        public const string PickBusyLabel = "Setting it up...";
        public const string ApplyTitle = "Your setup is ready";
        public const string ApplyWords = "This is what your alerts will watch for. Click Apply changes, or press Next, to start them.";
        public const string ApplyBusyLabel = "Starting them...";
        public const string FeedTitle = "Your turn: click one";
        public const string FeedWords = "Any time any stock does something interesting, it shows up here: the time, the stock and what it did, newest on top. Click any alert to see its chart.";
        public const string FeedGateLabel = "Click an alert";
        public const string FeedWonTitle = "You did it!";
        public const string FeedWonWords = "That's its chart. One click, and you're looking at the move.";
        public const string BadgeFirstLook = "First Look";
        public const string MomentTitle = "The moment it happens";
        public const string MomentWords = "Your Top List ranks what is moving. Your alerts tell you the second it moves.";
        public const string EasyTitle = "CyleNia is Easy to Use!";
        public const string EasyWords = "Our AI Assistant Holly can create any window for you, and answer any question.";
        public const string ShowMe = "Show me";
        public const string NotNow = "Not now";

        public const string ChannelMenuTitle = "Meet your Channel Bar";
        public const string ChannelMenuWords = "It is always one click away in the New menu. Click Docked Channel Bar, or press Next, to open it.";
        public const string ChannelMenuBusyLabel = "Opening it...";
        public const string AlertMenuTitle = "Meet your Alert Window";
        public const string AlertMenuWords = "It is always one click away in the New menu. Click Alert Window, or press Next, to open it.";
        public const string AlertMenuBusyLabel = "Opening it...";
        public const string ChannelsBarTitle = "Your Channel Bar";
        public const string ChannelsBarWords = "Like Netflix or Roku, but for the stock market. Every channel is a theme, ready to watch. Nothing to set up.";
        public const string SwitchTitle = "Your turn: switch channels";
        public const string SwitchWords = "Pick any channel that sounds good. The whole screen changes to that theme.";
        public const string SwitchGateLabel = "Pick a channel";
        public const string SwitchWonTitle = "You switched channels!";
        public const string SwitchWonWords = "One click, and the whole screen is a new theme. Flip through as many as you like.";
        public const string BadgeChannelSurfer = "Channel Surfer";
        public const string StartExploring = "Start exploring";
        public const string Next = "Next";
        public const string Back = "Back";
        public const string Skip = "Skip tour";
        public const string Replay = "Replay tour";
        public const string Done = "Done";
        public const string ShowMeTheAlerts = "Show me the alerts";

        /// <summary>
        /// Passed as the gate time of the click step in TopListWalk, AlertsWalk and ChannelsWalk.
        /// CoachStop clamps a negative value to zero.
        /// </summary>
        public const int GateSeconds = 20;
        /// <summary>
        /// In milliseconds per character, for CoachTyping. For example, a 20-letter text takes 20 ×
        /// 55 = 1100 ms to type.
        /// </summary>
        public const int LetterMilliseconds = 55;
        /// <summary>
        /// CoachTyping.PressAt adds this pause after the typing time. A negative value would count
        /// as zero there.
        /// </summary>
        public const int BeatMilliseconds = 900;

        /// <summary>
        /// An empty title, or one equal to PickCardName in any letter case, gives the built-in
        /// sentence about breaking highs.
        /// </summary>
        public static string PickWords(string cardTitle)
        {
            // Trimming comes first, so " breaking HIGHS " matches PickCardName, and a title of
            // only spaces counts as empty. Any other title goes into the sentence trimmed: "Gap
            // ups" gives "Let's start with Gap ups.".
            string title = (cardTitle ?? "").Trim();
            return title.Length == 0 || string.Equals(title, PickCardName, StringComparison.OrdinalIgnoreCase)
                ? "Let's start with stocks breaking highs."
                : "Let's start with " + title + ".";
        }

        public static string BadgeLine(string badge)
        {
            // There is no null check. String concatenation treats null as empty, so a null badge
            // gives "Badge earned: " with nothing after it.
            return "Badge earned: " + badge;
        }
    }

    /// <summary>
    /// Card methods return a list with one stop, and walk methods return several stops in the order
    /// they are added. The three helpers at the end decide how a stop is treated from its Gate and
    /// Target alone.
    /// </summary>
    public static class CoachScript
    {
        /// <summary>
        /// Each script method builds a new list on every call, so callers may change what they get
        /// back.
        /// </summary>
        public static IList<CoachStop> EasyCard()
        {
            // Targets nothing and has no gate. The null gate label, zero seconds and null reward
            // fill the slots so that "Show me" and "Not now" land in the Next and Skip label
            // positions.
            return new List<CoachStop>
            {
                new CoachStop("easy", CoachWords.EasyTitle, CoachWords.EasyWords, CoachTarget.None, GuideSide.Below,
                    CoachGate.None, null, 0, null, CoachWords.ShowMe, CoachWords.NotNow)
            };
        }

        public static IList<CoachStop> AssistantButtonCard()
        {
            // Shields returns true for this stop, as for any press step not on a menu item or the
            // apply button, and ClicksAsNext also returns true for it.
            return new List<CoachStop>
            {
                new CoachStop("button", CoachWords.ButtonTitle, CoachWords.ButtonWords, CoachTarget.AssistantButton,
                    GuideSide.Below, CoachGate.Press, CoachWords.ButtonBusyLabel)
            };
        }

        /// <summary>
        /// With viaAssistant, the first step sits on the assistant's input box and waits for a
        /// press. Without it, the first step sits on the ask box and moves on by itself. The last
        /// button reads "Show me the alerts" only when alertsFollow is true.
        /// </summary>
        public static IList<CoachStop> TopListWalk(bool alertsFollow, bool withHelp = true, bool viaAssistant = false)
        {
            // With withHelp the walk has five stops: ask, columns, sorted, help, click. Without
            // it, it has four.
            List<CoachStop> stops = new List<CoachStop>();
            // The assistant version is a press gate and waits. The other one is Automatic, which
            // Shields always shields, and its target AskBox also counts as InConfigure.
            stops.Add(viaAssistant
                ? new CoachStop("ask", CoachWords.AskTitle, CoachWords.AskHollyWords, CoachTarget.AssistantInput,
                    GuideSide.Left, CoachGate.Press, CoachWords.AskBusyLabel)
                : new CoachStop("ask", CoachWords.AskTitle, CoachWords.AskWords, CoachTarget.AskBox, GuideSide.Below,
                    CoachGate.Automatic));
            // Columns and sorted use the default None gate and a null Next label, so only the
            // final click stop in this walk carries a label.
            stops.Add(new CoachStop("columns", CoachWords.ColumnsTitle, CoachWords.ColumnsWords,
                CoachTarget.TopListList, GuideSide.Right));
            stops.Add(new CoachStop("sorted", CoachWords.SortedTitle, CoachWords.SortedWords,
                CoachTarget.SortedColumnTitle, GuideSide.Below));
            // Leaving this stop out moves the click step from fifth place to fourth, so callers
            // that rely on positions must allow for it.
            if (withHelp)
            {
                stops.Add(new CoachStop("help", CoachWords.HelpTitle, CoachWords.HelpWords,
                    CoachTarget.TopListHelpButton, GuideSide.Below));
            }
            // This is the walk's only gated stop with a timer and a reward. Its Next label is the
            // only place alertsFollow is read.
            stops.Add(new CoachStop("click", CoachWords.ClickTitle, CoachWords.ClickWords, CoachTarget.TopListRows,
                GuideSide.Right, CoachGate.Click, CoachWords.ClickGateLabel, CoachWords.GateSeconds,
                new CoachWon(CoachWords.WonTitle, CoachWords.WonWords, CoachWords.BadgeFirstPick),
                alertsFollow ? CoachWords.ShowMeTheAlerts : CoachWords.Done));
            return stops;
        }

        /// <summary>
        /// Shields returns false here because AlertMenuItem is excluded from the press rule and is
        /// not an InConfigure target.
        /// </summary>
        public static IList<CoachStop> AlertMenuCard()
        {
            return new List<CoachStop>
            {
                new CoachStop("alertmenu", CoachWords.AlertMenuTitle, CoachWords.AlertMenuWords, CoachTarget.AlertMenuItem,
                    GuideSide.Right, CoachGate.Press, CoachWords.AlertMenuBusyLabel)
            };
        }

        /// <summary>
        /// Always returns five stops. pickedTitle changes only the pick stop's words, through
        /// PickWords, and channelsFollow changes only the last label.
        /// </summary>
        public static IList<CoachStop> AlertsWalk(string pickedTitle, bool channelsFollow = false)
        {
            List<CoachStop> stops = new List<CoachStop>();
            // This stop has no gate, yet Shields returns true, because StartCards counts as an
            // InConfigure target.
            stops.Add(new CoachStop("start", CoachWords.AlertsStartTitle, CoachWords.AlertsStartWords,
                CoachTarget.StartCards, GuideSide.Below));
            // A press gate on PickedCard. It is shielded for two reasons: it is a press step
            // outside the exclusions, and its target is InConfigure.
            stops.Add(new CoachStop("pick", CoachWords.PickTitle, CoachWords.PickWords(pickedTitle),
                CoachTarget.PickedCard, GuideSide.Below, CoachGate.Press, CoachWords.PickBusyLabel));
            // A press step that Shields leaves unshielded, because ApplyButton is excluded and is
            // not an InConfigure target.
            stops.Add(new CoachStop("apply", CoachWords.ApplyTitle, CoachWords.ApplyWords, CoachTarget.ApplyButton,
                GuideSide.Above, CoachGate.Press, CoachWords.ApplyBusyLabel));
            // The second click gate. It uses the same GateSeconds as the top list's click step but
            // a different reward and badge.
            stops.Add(new CoachStop("feed", CoachWords.FeedTitle, CoachWords.FeedWords, CoachTarget.AlertRows,
                GuideSide.Right, CoachGate.Click, CoachWords.FeedGateLabel, CoachWords.GateSeconds,
                new CoachWon(CoachWords.FeedWonTitle, CoachWords.FeedWonWords, CoachWords.BadgeFirstLook)));
            // The closing button says Next only when a channels walk follows.
            stops.Add(new CoachStop("moment", CoachWords.MomentTitle, CoachWords.MomentWords, CoachTarget.None,
                GuideSide.Below, CoachGate.None, null, 0, null, channelsFollow ? CoachWords.Next : CoachWords.Done));
            return stops;
        }

        /// <summary>
        /// Like AlertMenuCard, this press step on a menu item is left unshielded.
        /// </summary>
        public static IList<CoachStop> ChannelMenuCard()
        {
            return new List<CoachStop>
            {
                new CoachStop("menu", CoachWords.ChannelMenuTitle, CoachWords.ChannelMenuWords,
                    CoachTarget.ChannelMenuItem, GuideSide.Right, CoachGate.Press, CoachWords.ChannelMenuBusyLabel)
            };
        }

        public static IList<CoachStop> ChannelsWalk()
        {
            // Both stops point at ChannelBar. Shields returns true for "bar", which has no gate,
            // and false for "switch", whose Click gate lets the user reach the bar.
            return new List<CoachStop>
            {
                new CoachStop("bar", CoachWords.ChannelsBarTitle, CoachWords.ChannelsBarWords, CoachTarget.ChannelBar,
                    GuideSide.Right),
                new CoachStop("switch", CoachWords.SwitchTitle, CoachWords.SwitchWords, CoachTarget.ChannelBar,
                    GuideSide.Right, CoachGate.Click, CoachWords.SwitchGateLabel, CoachWords.GateSeconds,
                    new CoachWon(CoachWords.SwitchWonTitle, CoachWords.SwitchWonWords, CoachWords.BadgeChannelSurfer),
                    CoachWords.StartExploring)
            };
        }

        /// <summary>
        /// Returns true when the stop's target should be shielded: automatic steps, press steps
        /// other than the menu items and the apply button, any configure target, and the channel
        /// bar on any step that is not a click gate.
        /// </summary>
        public static bool Shields(CoachStop stop)
        {
            // A null stop is never shielded and does not throw.
            if (stop == null)
            {
                return false;
            }
            // Checked first, so an automatic step is shielded whatever its target.
            if (stop.Gate == CoachGate.Automatic)
            {
                return true;
            }
            // Either branch is enough. For example, StartCards with no gate is shielded through
            // InConfigure, and AssistantButton with a press gate is shielded through the first
            // branch.
            if ((stop.Gate == CoachGate.Press && stop.Target != CoachTarget.ChannelMenuItem &&
                stop.Target != CoachTarget.AlertMenuItem && stop.Target != CoachTarget.ApplyButton) ||
                InConfigure(stop.Target))
            {
                return true;
            }
            // Reached only for unshielded targets and gates. Here a ChannelBar stop is shielded
            // unless it is a click gate, and every other case returns false.
            return stop.Target == CoachTarget.ChannelBar && stop.Gate != CoachGate.Click;
        }

        /// <summary>
        /// True only for the press step on the assistant button, where clicking the real button
        /// counts as pressing Next.
        /// </summary>
        public static bool ClicksAsNext(CoachStop stop)
        {
            // Of the stops built above, only the one from AssistantButtonCard matches.
            return stop != null && stop.Target == CoachTarget.AssistantButton && stop.Gate == CoachGate.Press;
        }

        public static bool InConfigure(CoachTarget target)
        {
            // ConfigDialog counts here although no stop built in this class uses it.
            return target == CoachTarget.AskBox || target == CoachTarget.ConfigDialog ||
                target == CoachTarget.StartCards || target == CoachTarget.PickedCard;
        }
    }

    /// <summary>
    /// Pure arithmetic with no state, so callers can call these methods on every frame with the
    /// same arguments and get the same result.
    /// </summary>
    public static class CoachTyping
    {
        /// <summary>
        /// Gives the number of characters shown after the elapsed time, between 0 and the text
        /// length. For example, 10 letters at 55 ms each with 200 ms elapsed gives 3. A zero or
        /// negative rate shows the whole text at once.
        /// </summary>
        public static int LettersAfter(string text, int letterMilliseconds, double elapsedMilliseconds)
        {
            // A null text counts as empty, so it shows no letters.
            int length = text == null ? 0 : text.Length;
            // Checked before the rate, so a zero rate with zero elapsed time still gives 0 and not
            // the whole text.
            if (length == 0 || elapsedMilliseconds <= 0)
            {
                return 0;
            }
            if (letterMilliseconds <= 0)
            {
                return length;
            }
            // The floor means a letter appears only after its full interval: 54.9 ms at 55 ms
            // gives 0. The cap stops overrun: 10 letters after 1000 ms gives min(10, 18) = 10.
            return (int)Math.Min(length, Math.Floor(elapsedMilliseconds / letterMilliseconds));
        }

        public static double TypedAt(string text, int letterMilliseconds)
        {
            // A negative rate is clamped to zero, so the typing time is 0 and matches
            // LettersAfter, which then shows everything at once.
            return (text == null ? 0 : text.Length) * (double)Math.Max(0, letterMilliseconds);
        }

        /// <summary>
        /// The moment the automatic press happens: the full typing time plus one beat. For example,
        /// 43 letters at 55 ms plus a 900 ms beat gives 3265 ms.
        /// </summary>
        public static double PressAt(string text, int letterMilliseconds, int beatMilliseconds)
        {
            // The beat is clamped the same way, so a negative beat adds nothing and does not bring
            // the press forward.
            return TypedAt(text, letterMilliseconds) + Math.Max(0, beatMilliseconds);
        }
    }

    /// <summary>
    /// A mutable set of values for one drawn card. Nothing here checks it, and Key reads the
    /// current values each time it is called.
    /// </summary>
    public sealed class CoachFrame
    {
        public string Step { get; set; }
        public string Title { get; set; }
        public string Words { get; set; }
        public string Badge { get; set; }
        public string NextLabel { get; set; }
        public bool NextEnabled { get; set; }
        public bool ShowsNext { get; set; }
        public bool BackEnabled { get; set; }
        public bool ShowsSkip { get; set; }
        public string SkipLabel { get; set; }
        public bool ShowsReplay { get; set; }

        /// <summary>
        /// Changes whenever any shown field changes, so callers can compare keys to skip redraws.
        /// Fields are joined with the unit-separator character, so separate fields cannot run
        /// together into the same key.
        /// </summary>
        public string Key
        {
            get
            {
                // The order of parts is fixed, with SkipLabel last. String.Join treats null items
                // as empty, so a null field and an empty one give the same key.
                return string.Join("\u001F", new string[]
                {
                    Step, Title, Words, Badge, NextLabel,
                    NextEnabled ? "1" : "0", ShowsNext ? "1" : "0", BackEnabled ? "1" : "0",
                    ShowsSkip ? "1" : "0", ShowsReplay ? "1" : "0", SkipLabel
                });
            }
        }
    }
}
