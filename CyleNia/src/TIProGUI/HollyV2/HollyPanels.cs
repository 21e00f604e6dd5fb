using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The panels a window carries, by the keys its settings store, and the
    /// word each is called by.
    /// The order is the menu's: the real-time signals ("today"), the historical ones
    /// ("hist"), and their two P&amp;L panels (todaypnl, histpnl).</summary>
public static class HollyPanels
    {
        /// <summary>The keys a window offers, in menu order.</summary>
        public static readonly IReadOnlyList<string> All = new[] { Realtime, Historical, TodayPnl, HistoricalPnl };

        /// <summary>
        /// These keys are stored in settings; renaming one makes saved Panel values drop it.
        /// </summary>
        public const string Realtime = "today";
        public const string Historical = "hist";
        public const string TodayPnl = "todaypnl";
        public const string HistoricalPnl = "histpnl";

        /// <summary>The word a key is called by. A key no panel has comes back as itself.</summary>
        public static string Label(string key)
        {
            switch (key)
            {
                case Realtime: return "Real-time";
                case Historical: return "Historical";
                case TodayPnl: return "Today P&L";
                case HistoricalPnl: return "Hist. P&L";
                // Null comes back as an empty string, so a caller always has text to show.
                default: return key ?? "";
            }
        }

        /// <summary>A tooltip for a panel by key, one line. Empty for a key that is no
        /// panel.</summary>
        public static string Tip(string key)
        {
            switch (key)
            {
                case Realtime: return "Today’s signals as Holly sends them";
                case Historical: return "The signals of earlier days that are still in play";
                case TodayPnl: return "Profit and loss of today’s signals, beside the real-time list";
                case HistoricalPnl: return "Profit and loss of the signals of earlier days, beside the historical list";
                default: return "";
            }
        }

        public static bool IsPanel(string key) => All.Contains(key);

        public static HashSet<string> Everything() => new HashSet<string>(All, StringComparer.Ordinal);

        /// <summary>What a window stores for its Panel setting: the shown panels, in menu
        /// order; "none" for nothing. Always a value Parse reads back.</summary>
        public static string Format(IEnumerable<string> shown)
        {
            var set = new HashSet<string>(shown ?? Enumerable.Empty<string>(), StringComparer.Ordinal);
            // The output follows All's order, not the caller's, so the same set always gives the
            // same text.
            string text = string.Join(",", All.Where(set.Contains));
            // "none" is needed because an empty string would read back as "all".
            return text.Length == 0 ? "none" : text;
        }

        /// <summary>What a setting's text is worth: "all", "none" or a list of panel keys,
        /// case and spacing free. Empty text is "all", and so is a list with no known key.</summary>
        public static HashSet<string> Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || string.Equals(text.Trim(), "all", StringComparison.OrdinalIgnoreCase))
                return Everything();
            if (string.Equals(text.Trim(), "none", StringComparison.OrdinalIgnoreCase))
                return new HashSet<string>(StringComparer.Ordinal);
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var part in text.Split(','))
            {
                // Keys are lowered before the check, so "Hist" and " HIST " both count.
                var key = part.Trim().ToLowerInvariant();
                if (IsPanel(key))
                    set.Add(key);
            }
            // A list with no known key is "all", so a setting that is all typos still shows every
            // panel, never none.
            return set.Count == 0 ? Everything() : set;
        }
    }
}
