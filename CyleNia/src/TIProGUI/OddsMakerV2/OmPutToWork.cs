using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>What is needed to act on a winning strategy: a name for its windows, an alert
    /// config with that name, and a top list config that keeps the strategy's filters.  Pure: no
    /// screen, no traffic.</summary>
    public static class OmPutToWork
    {
        /// <summary>The strategy's name, its direction and, when given, its hold.</summary>
        public static string WindowName(string strategy, bool isLong, string hold)
        {
            // A blank strategy falls back to a fixed name so the window never starts with " - ".
            string s = string.IsNullOrWhiteSpace(strategy) ? "OddsMaker strategy" : strategy.Trim();
            string dir = isLong ? "long" : "short";
            string name = s + " - " + dir;
            return string.IsNullOrWhiteSpace(hold) ? name : name + " - " + hold.Trim();
        }

        /// <summary>The strategy's filters as an Alert model, plus the name.</summary>
        public static string AlertConfig(string tested, string name)
        {
            return WithName(tested ?? "", name);
        }

        /// <summary>The strategy's filters as a top list config, plus the name.  Alert types
        /// (<c>Sh_</c>) and their own settings are dropped, and so are alert-only columns.</summary>
        public static OmTopListBuild TopList(string tested, string name)
        {
            List<KeyValuePair<string, string>> parts = Split(tested ?? "");
            // Each Sh_ key marks an alert type; its suffix names the Q-prefixed settings that
            // belong to it and must go too.
            HashSet<string> only = new HashSet<string>(
                parts.Where(p => p.Key.StartsWith("Sh_", StringComparison.Ordinal)).Select(p => p.Key.Substring(3)), StringComparer.Ordinal);
            // Ranking is kept only when a non-empty sort key was in the tested config.
            bool ranked = parts.Any(p => p.Key == "sort" && p.Value.Length > 0);

            List<KeyValuePair<string, string>> outParts = new List<KeyValuePair<string, string>>();
            List<string> shows = new List<string>();
            foreach (KeyValuePair<string, string> p in parts)
            {
                if (p.Key.StartsWith("Sh_", StringComparison.Ordinal)) continue;
                // A lone "Q" is kept: the suffix check needs at least one character after it.
                if (p.Key.Length > 1 && p.Key[0] == 'Q' && only.Contains(p.Key.Substring(1))) continue;
                if (IsShow(p.Key))
                {
                    // Columns are compared decoded, but written back still encoded, as they came.
                    string column = Uri.UnescapeDataString(p.Value);
                    // Alert-only columns hold the type, the text and the time of an alert, which a
                    // top list does not have.
                    if (column.Length > 0 && !AlertOnlyColumns.Contains(column)) shows.Add(p.Value);
                }
                else outParts.Add(p);
            }
            // Kept columns are renumbered from show0 with no gaps, since dropped alert columns
            // would leave holes. They are appended after the other parts.
            for (int i = 0; i < shows.Count; i++)
                outParts.Add(new KeyValuePair<string, string>("show" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), shows[i]));
            string config = WithName(Join(outParts), name);

            string note = "It keeps all the filters.";
            if (only.Count == 1) note += " The alert type is not part of a top list.";
            else if (only.Count > 1) note += " The " + only.Count + " alert types are not part of a top list.";
            note += ranked ? " It is ranked the way the strategy was." : " It is ranked by the list's default.";
            return new OmTopListBuild { Config = config, AlertTypesDropped = only.Count, Note = note };
        }

        /// <summary>Adds or replaces the name on a config.  <c>WN</c> is the window caption;
        /// empty names change nothing.</summary>
        public static string WithName(string config, string name)
        {
            // A blank name keeps any WN the config already had.
            if (string.IsNullOrWhiteSpace(name)) return config ?? "";
            // Every existing WN is removed first so the result has exactly one, at the end.
            List<KeyValuePair<string, string>> parts = Split(config ?? "").Where(p => p.Key != "WN").ToList();
            // Encoded with spaces as '+'.
            parts.Add(new KeyValuePair<string, string>("WN", Uri.EscapeDataString(name.Trim()).Replace("%20", "+")));
            return Join(parts);
        }

        static bool IsShow(string key)
        {
            // Bare "show" and keys like "showX" are not columns and pass through as ordinary
            // settings.
            if (!key.StartsWith("show", StringComparison.Ordinal) || key.Length == 4) return false;
            for (int i = 4; i < key.Length; i++) if (!char.IsDigit(key[i])) return false;
            return true;
        }

        static List<KeyValuePair<string, string>> Split(string config)
        {
            List<KeyValuePair<string, string>> outParts = new List<KeyValuePair<string, string>>();
            // Empty pieces from "&&" or a trailing '&' are skipped. Values are left encoded and
            // split only at the first '='.
            foreach (string part in config.Split('&'))
            {
                if (part.Length == 0) continue;
                int eq = part.IndexOf('=');
                // A part with no '=' comes back with an empty value, so Join writes it as "key=".
                outParts.Add(eq < 0 ? new KeyValuePair<string, string>(part, "")
                                    : new KeyValuePair<string, string>(part.Substring(0, eq), part.Substring(eq + 1)));
            }
            return outParts;
        }

        /// <summary>Columns only an alert list has.</summary>
        public static readonly string[] AlertOnlyColumns = new[] { "D_Type", "D_Time", "D_Desc" };

        static string Join(IEnumerable<KeyValuePair<string, string>> parts)
        {
            return string.Join("&", parts.Select(p => p.Key + "=" + p.Value));
        }
    }

    public sealed class OmTopListBuild
    {
        public string Config = "";
        public int AlertTypesDropped;
        public string Note = "";
    }
}
