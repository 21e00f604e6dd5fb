/*
 * Turns one refresh's trade events into the text sets to be spoken, keeping the events' order and
 * building each one through AlertActionTexts.AiTradeRules.
 */
using System.Collections.Generic;
using CyleNia.TIProGUI.ModernActions;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>Events to spoken texts: per event, or, when GroupExitsFrom or more trades
    /// exit in one batch, those exits as a single count.</summary>
    public static class HollyAnnouncements
    {
        public const int GroupExitsFrom = 4;

        public static List<Dictionary<string, string>> Build(
            IReadOnlyList<HollyTradeEvent> events, string windowName)
        {
            var texts = new List<Dictionary<string, string>>();
            // With no events there is nothing to say, so the list comes back empty rather than
            // null.
            if (events == null) return texts;
            int exits = 0;
            foreach (var e in events)
                if (e.Kind == AiTradeEvent.Exited)
                    exits++;
            // For example, five exits and one new trade give the new trade's texts, then one exit
            // text whose symbol reads "5 trades". Three exits are each said on their own.
            bool group = exits >= GroupExitsFrom;
            foreach (var e in events)
            {
                if (group && e.Kind == AiTradeEvent.Exited)
                    continue;
                texts.Add(AlertActionTexts.AiTradeRules(e.Kind, e.IsLong, e.Symbol, e.Price, e.StrategyName, windowName));
            }
            // The count goes last and is passed as a long with price 0 and no strategy, since it
            // stands for several trades.
            if (group)
                texts.Add(AlertActionTexts.AiTradeRules(
                    AiTradeEvent.Exited, true, exits + " trades", 0, "", windowName));
            return texts;
        }
    }
}
