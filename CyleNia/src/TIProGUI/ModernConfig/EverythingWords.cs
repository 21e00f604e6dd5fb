/*
 * Supplies the fixed wording, the colours and the search rule for a page that lists alerts or
 * filters by name. HueOf takes a family hue from the first name pattern that matches, or else
 * picks one from the sum of the name's characters, and Rgb turns a hue, saturation and lightness
 * into three bytes. Matches decides whether a name and its description answer a typed query, and
 * SurpriseIndex turns a spin count into a list position. Every member is static and keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>Pure text and picture decisions for the Everything It Can Find page.</summary>
    public static class EverythingWords
    {
        public const string Title = "Everything it can find";

        public static string SearchHint(bool alerts)
        {
            return alerts ? "Search all the alerts" : "Search all the filters";
        }

        public static string ShowAll(int count)
        {
            // N0 formats with the current culture's group separator and no decimals; under an
            // English culture, 1234 gives "Show all 1,234".
            return "Show all " + count.ToString("N0");
        }

        // ---- shown a piece at a time ----

        public const int Step = 12;
        public const int Found = 8;
        public static string AlertSay(bool? up)
        {
            // null stands for no direction either way.
            return up == true ? "Points up" : up == false ? "Points down" : "Either direction";
        }
        public const string AlertsStat = "alerts, firing the moment it happens";
        public const string FiltersStat = "filters, to keep only the stocks you want";

        // ---- surprise ----

        public const string Surprise = "✦ Surprise me";
        public const string SurpriseNote = "Here is one to try";

        // ---- the searched page ----

        public const string NoMatch = "Nothing by that name. Try another word.";
        public const string AllFamilies = "← All the families";
        public const string Back = "← Back to configuration";

        // ---- picture ----

        /// <summary>A colour per family of names, not per name. The first rule that
        /// matches gives the hue.</summary>
        private static readonly KeyValuePair<Regex, int>[] Hues = new[]
        {
            Hue("high.*low|low.*high", 42),
            Hue("bear|down|loser|\\blows?\\b|short|breakdown", 355),
            Hue("bull|gainer|\\bhighs?\\b|\\blong\\b|\\bup\\b|breakout", 145),
            Hue("gap", 32),
            Hue("volume|print|level 2", 210),
            Hue("pre.?market|post.?market|extended", 275),
            Hue("earning|news|halt", 48),
            Hue("moving|average|vwap", 190),
            Hue("candle|pattern|chart", 310),
            Hue("swing|pullback|reversal", 170),
            Hue("open|close", 22),
        };

        /// <summary>
        /// Each rule is compiled once, ignoring case and culture, so names need no lowering before
        /// matching.
        /// </summary>
        private static KeyValuePair<Regex, int> Hue(string pattern, int hue)
        {
            return new KeyValuePair<Regex, int>(new Regex(pattern,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant), hue);
        }

        /// <summary>Hue, saturation and lightness to red, green and blue bytes.</summary>
        public static byte[] Rgb(double hue, double saturation, double lightness)
        {
            // Wraps any hue, negative ones too, into 0 to 360, so -30 becomes 330.
            hue = ((hue % 360) + 360) % 360;
            // Saturation and lightness are fractions from 0 to 1. Example: hue 120, saturation 1
            // and lightness 0.5 give chroma 1, second 0 and floor 0; the 120 to 180 branch then
            // yields bytes 0, 255, 0.
            var chroma = (1 - Math.Abs(2 * lightness - 1)) * saturation;
            var second = chroma * (1 - Math.Abs((hue / 60) % 2 - 1));
            var floor = lightness - chroma / 2;
            double red, green, blue;
            if (hue < 60) { red = chroma; green = second; blue = 0; }
            else if (hue < 120) { red = second; green = chroma; blue = 0; }
            else if (hue < 180) { red = 0; green = chroma; blue = second; }
            else if (hue < 240) { red = 0; green = second; blue = chroma; }
            else if (hue < 300) { red = second; green = 0; blue = chroma; }
            else { red = chroma; green = 0; blue = second; }
            return new[]
            {
                (byte)Math.Round((red + floor) * 255),
                (byte)Math.Round((green + floor) * 255),
                (byte)Math.Round((blue + floor) * 255),
            };
        }

        private static readonly int[] OtherHues = { 205, 265, 325, 40, 175, 95 };

        // A name no rule matches still gets a steady colour: the sum of its characters
        // picks one of the other hues.
        public static int HueOf(string name)
        {
            name = name ?? "";
            // Rules are tried in array order, so the mixed high/low rule has to stay above the
            // bear and bull rules. "highs and lows" gets 42 there, where the \blows?\b rule alone
            // would give 355. In the same way "up or down" reaches the bear rule first and gets
            // 355.
            foreach (var rule in Hues) if (rule.Key.IsMatch(name)) return rule.Value;
            // Example: "ab" matches no rule, 97 + 98 = 195, and 195 % 6 = 3, which picks hue 40. A
            // null name sums to 0 and gets 205.
            var sum = 0;
            foreach (var c in name) sum += c;
            return OtherHues[sum % OtherHues.Length];
        }

        // ---------------- searching ----------------

        /// Every word typed has to occur, in any order.
        public static bool Matches(string name, string say, string typed)
        {
            var words = (typed ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // A blank or empty query matches nothing rather than everything.
            if (words.Length == 0) return false;
            // The joining space stops a word from matching across the end of the name and the
            // start of the description. The test is by substring, so "gap" finds "gappers".
            var haystack = (name + " " + say).ToLowerInvariant();
            return words.All(w => haystack.Contains(w.ToLowerInvariant()));
        }

        public static int SurpriseIndex(int spin, int count)
        {
            // The cast to long keeps spin * 97 from overflowing before the remainder is taken.
            // Example: spin 3 and count 10 give 291 % 10 = 1. An empty list gives -1.
            return count > 0 ? (int)((long)spin * 97 % count) : -1;
        }
    }
}
