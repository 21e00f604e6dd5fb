/*
 * Builds the Actions card's four switchable announcements from the saved Holly settings and writes
 * the user's choices back. Events copies each Announce flag into a card row tagged with a key, and
 * Apply matches each returned row by that key to the same flag, so the four keys are what ties the
 * two directions together.
 */
using System.Collections.Generic;
using CyleNia.TIProGUI.ModernActions;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The Actions tab card of the Holly trades window: four announcements.</summary>
    public static class HollyActionsCard
    {
        public const string Intro = "What this window does when Holly opens a trade, is stopped out of one, gets back into one, or ends one. Trades that were already there when the window opened make no sound.";

        /// <summary>
        /// These keys are the only link between a card row and its setting: Events and Apply both
        /// use them, and Apply skips a row carrying any other key.
        /// </summary>
        public const string NewKey = "new";
        public const string StopKey = "stop";
        public const string ReentryKey = "reentry";
        public const string ExitKey = "exit";

        public static ActionsCardEvent[] Events(HollyTradesSettings choices) => new[]
        {
            new ActionsCardEvent { Key = NewKey, Label = "New trades",
                Note = "A signal Holly has just opened, long or short.", On = choices.AnnounceNew },
            new ActionsCardEvent { Key = StopKey, Label = "Stops",
                Note = "Holly was stopped out: the trade is over unless Holly re-enters.", On = choices.AnnounceStop },
            new ActionsCardEvent { Key = ReentryKey, Label = "Re-entries",
                Note = "Holly got back into a trade after its stop.", On = choices.AnnounceReentry },
            new ActionsCardEvent { Key = ExitKey, Label = "Exits",
                Note = "A trade Holly ended another way: a target, a time stop, a profit save, the end of the day. Several at once (five minutes before the close) are said as a count.", On = choices.AnnounceExit },
        };

        /// <summary>
        /// Only rows with a known key change a setting, and a setting with no row in chosen keeps
        /// its value. If a key comes twice, the later row wins.
        /// </summary>
        public static void Apply(IEnumerable<ActionsCardEvent> chosen, HollyTradesSettings choices)
        {
            foreach (var e in chosen)
            {
                if (e.Key == NewKey) choices.AnnounceNew = e.On;
                else if (e.Key == StopKey) choices.AnnounceStop = e.On;
                else if (e.Key == ReentryKey) choices.AnnounceReentry = e.On;
                else if (e.Key == ExitKey) choices.AnnounceExit = e.On;
            }
        }
    }
}
