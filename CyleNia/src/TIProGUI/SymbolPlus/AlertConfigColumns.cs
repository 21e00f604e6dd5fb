using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.SymbolPlus
{
    /// <summary>
    /// The show columns an alert window asks the server for, including the Symbol+ cells
    /// (price, change, change %).
    /// </summary>
    public static class AlertConfigColumns
    {
        public static readonly string[] SymbolPlusCodes = new[] { "Price", "FCP", "FCD" };

        /// <summary>
        /// The lookbehind anchors each match at the start or after "&amp;", so a key such as
        /// "xshow1" is not taken as a show entry.
        /// </summary>
        static readonly Regex Show = new Regex(@"(?<=^|&)show(\d+)=([^&]*)", RegexOptions.Compiled);

        /// <summary>A window about to ask the server for rows: the configuration it has to
        /// ask with. A layout that shows the change in dollars but not in percent gets that
        /// column switched to percent, and the shown columns are then put in the factory
        /// order.
        /// </summary>
        public static string ForANewWindow(string config)
        {
            config = config ?? "";

            var shown = ShowCodes(config);
            // A layout that shows only FCD has that entry rewritten to FCP; a layout with both
            // keeps both.
            if (shown.Contains("FCD") && !shown.Contains("FCP"))
                config = Show.Replace(config, m =>
                    m.Groups[2].Value == "FCD" ? "show" + m.Groups[1].Value + "=FCP" : m.Value);

            // The reorder runs after the rewrite, so the FCP that replaced FCD is placed in FCP's
            // factory slot.
            return WithOrder(config, FactoryOrder);
        }

        /// <summary>The factory column order: the price, the change as a percent, then the
        /// same change in dollars.</summary>
        public static readonly string[] FactoryOrder = { "D_Time", "D_Type", "D_Symbol", "Price", "FCP", "FCD", "RV", "TV", "D_Desc" };

        /// <summary>The show list for a layout with no saved columns of its own: the
        /// factory order without FCD.</summary>
        public static string NotConfigured
        {
            get
            {
                // Seven codes remain, giving show0..show6 and then an empty show7.
                string[] sent = FactoryOrder.Where(c => c != "FCD").ToArray();
                return string.Join("&", sent.Select((c, i) => "show" + i + "=" + c))
                       + "&show" + sent.Length + "=";   // closed by an empty entry
            }
        }

        /// <summary>Show columns a config line asks for, in the order of their numbers;
        /// empty entries are skipped.</summary>
        public static IReadOnlyList<string> ShowCodes(string config)
        {
            // Ordered by number, not by position in the text, so "show2=A&show1=B" yields B, A.
            var codes = Show.Matches(config ?? "").Cast<Match>()
                            .OrderBy(m => int.Parse(m.Groups[1].Value))
                            .Select(m => m.Groups[2].Value)
                            .ToList();
            return codes.Where(c => c.Length > 0).ToList();
        }

        public static IReadOnlyList<string> MissingSymbolPlusCodes(string config)
        {
            var shown = new HashSet<string>(ShowCodes(config));
            return SymbolPlusCodes.Where(c => !shown.Contains(c)).ToList();
        }

        /// <summary>
        /// Adds the given columns to a stored layout, using the same numbered
        /// show0..showN form the server already understands. They take the place of
        /// the last empty show entry when there is one, and are appended otherwise.
        /// </summary>
        public static string AddShows(string config, IEnumerable<string> codes)
        {
            config = config ?? "";
            var missing = codes.Where(c => !string.IsNullOrEmpty(c)).ToList();
            if (missing.Count == 0) return config;

            var matches = Show.Matches(config).Cast<Match>()
                .OrderBy(m => int.Parse(m.Groups[1].Value)).ToList();
            // The last empty entry, by number, is the one taken over, so the list stays closed by
            // an empty entry.
            var blank = matches.LastOrDefault(m => m.Groups[2].Value.Length == 0);
            if (blank == null)
            {
                // With no empty entry, new numbers start one past the highest; with no entries at
                // all, at 0.
                int next = matches.Count == 0
                    ? 0 : int.Parse(matches.Last().Groups[1].Value) + 1;
                string suffix = string.Concat(
                    missing.Select((c, i) => "&show" + (next + i) + "=" + c))
                    + "&show" + (next + missing.Count) + "=";
                return config + suffix;
            }

            // Example: an empty show5 plus two codes gives show5=a&show6=b&show7=, so numbers
            // after 5 can collide with existing ones.
            int at = int.Parse(blank.Groups[1].Value);
            string inserted = string.Concat(
                missing.Select((c, i) => "show" + (at + i) + "=" + c + "&"))
                + "show" + (at + missing.Count) + "=";
            return config.Substring(0, blank.Index) + inserted
                + config.Substring(blank.Index + blank.Length);
        }

        /// <summary>Indices of <paramref name="codes"/> in the order <paramref name="wanted"/>
        /// lists them; codes it does not list stay together, in their old relative order,
        /// at the end.</summary>
        public static List<int> DisplayOrder(IList<string> codes, IEnumerable<string> wanted)
        {
            var rows = Enumerable.Range(0, codes.Count).ToList();
            var placed = new List<int>(codes.Count);
            foreach (string code in wanted ?? Enumerable.Empty<string>())
            {
                // FindIndex searches only rows not yet placed, so a code named twice in wanted is
                // placed once.
                int at = rows.FindIndex(i => codes[i] == code);
                if (at < 0) continue;       // not asked for, or named twice: leave it where it is
                placed.Add(rows[at]);
                rows.RemoveAt(at);
            }
            placed.AddRange(rows);          // the rest ride along, in their old relative order
            return placed;
        }

        /// <summary>The SAME items in the order the drawer lists their codes -
        /// exactly the order the columns have on screen.</summary>
        public static List<T> InOrder<T>(IList<T> items, Func<T, string> codeOf,
            IEnumerable<string> wanted)
        {
            return DisplayOrder(items.Select(codeOf).ToList(), wanted).Select(i => items[i]).ToList();
        }

        /// <summary>A copy of <paramref name="config"/> whose shown columns are rearranged
        /// into <paramref name="wanted"/> order, keeping each show number in place and
        /// moving the codes between them. Returned unchanged when fewer than two columns
        /// are shown or the order already matches.
        /// </summary>
        public static string WithOrder(string config, IEnumerable<string> wanted)
        {
            config = config ?? "";
            var matches = Show.Matches(config).Cast<Match>()
                .Where(m => m.Groups[2].Value.Length > 0)
                .OrderBy(m => int.Parse(m.Groups[1].Value))
                .ToList();
            if (matches.Count < 2) return config;

            var codes = matches.Select(m => m.Groups[2].Value).ToList();
            var placed = DisplayOrder(codes, wanted);
            // An unchanged order returns the same string, with no rewrite.
            if (placed.SequenceEqual(Enumerable.Range(0, codes.Count))) return config;

            // each show entry, by its position in the text, takes the code that now belongs there
            var codeAt = new Dictionary<int, string>();
            // Keyed by text position rather than show number, so Replace can match each entry
            // exactly.
            for (int i = 0; i < matches.Count; i++) codeAt[matches[i].Index] = codes[placed[i]];
            return Show.Replace(config, m => codeAt.TryGetValue(m.Index, out string code)
                ? "show" + m.Groups[1].Value + "=" + code : m.Value);
        }
    }
}
