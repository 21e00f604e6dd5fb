using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The daily candlestick patterns the symbol lists are named after: which pattern a list
    /// name or a sentence names, which way the pattern points, and a small drawing of it on the
    /// 24-unit icon grid (hollow rising candles and wicks as the outline, falling bodies solid).
    /// </summary>
    public static class CandleIcons
    {
        /// <summary>The name for candles in general, found only when no single pattern is named.</summary>
        public const string Generic = "Candlesticks";

        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private sealed class Pattern
        {
            public string Name;
            public Regex Words;
            public int Direction;
            // Candles left to right: high, body top, body bottom, low, and whether it fell.
            public double[][] Candles;
        }

        private static Pattern P(string name, string words, int direction, params double[][] candles)
        {
            return new Pattern { Name = name, Words = new Regex(words, Opts), Direction = direction, Candles = candles };
        }

        private static double[] C(double high, double top, double bottom, double low, bool fell)
        {
            return new[] { high, top, bottom, low, fell ? 1d : 0d };
        }

        // Longer names first, so "inverted hammer" is not read as "hammer".
        private static readonly Pattern[] Patterns =
        {
            P("Three White Soldiers", @"\bthree white soldiers\b", 1, C(15, 16, 21, 22, false), C(9, 10, 16, 17, false), C(3, 4, 10, 11, false)),
            P("Three Black Crows", @"\bthree black crows\b", -1, C(2, 3, 9, 10, true), C(8, 9, 15, 16, true), C(14, 15, 20, 22, true)),
            P("Inverted Hammer", @"\binverted hammers?\b", 1, C(3, 14, 18, 19, false)),
            P("Bullish Engulfing", @"\bbullish engulfing\b", 1, C(6, 8, 14, 16, true), C(3, 5, 18, 20, false)),
            P("Bearish Engulfing", @"\bbearish engulfing\b", -1, C(6, 8, 14, 16, false), C(3, 5, 18, 20, true)),
            P("Bullish Harami", @"\bbullish harami\b", 1, C(3, 4, 19, 21, true), C(8, 9, 14, 15, false)),
            P("Bearish Harami", @"\bbearish harami\b", -1, C(3, 4, 19, 21, false), C(8, 9, 14, 15, true)),
            P("Morning Star", @"\bmorning stars?\b", 1, C(3, 4, 14, 15, true), C(15, 16, 17, 19, false), C(5, 6, 14, 15, false)),
            P("Evening Star", @"\bevening stars?\b", -1, C(9, 10, 20, 21, false), C(5, 7, 8, 9, false), C(9, 10, 19, 20, true)),
            P("Piercing Line", @"\bpiercing(?: lines?| patterns?)?\b", 1, C(3, 4, 15, 16, true), C(8, 9, 20, 21, false)),
            P("Dark Cloud Cover", @"\bdark cloud(?: covers?)?\b", -1, C(8, 9, 20, 21, false), C(3, 4, 15, 16, true)),
            P("Shooting Star", @"\bshooting stars?\b", -1, C(3, 14, 18, 19, true)),
            P("Hanging Man", @"\bhanging m[ae]n\b", -1, C(4, 5, 9, 21, true)),
            P("Hammer", @"\bhammers?\b", 1, C(4, 5, 9, 21, false)),
            P("Spinning Top", @"\bspinning tops?\b", 0, C(3, 10, 14, 21, false)),
            P("Doji", @"\bdojis?\b", 0, C(3, 12, 12, 21, false)),
            P(Generic, @"\bcandle(?:stick)?s?(?: patterns?)?\b", 0, C(4, 7, 15, 19, false), C(7, 10, 17, 20, true)),
        };

        private static Pattern Find(string pattern)
        {
            return Patterns.FirstOrDefault(p => p.Name == pattern);
        }

        /// <summary>The pattern a symbol list's name names, or null when it names none.</summary>
        public static string PatternOf(string listName)
        {
            if (string.IsNullOrWhiteSpace(listName)) return null;
            Pattern found = Patterns.FirstOrDefault(p => p.Words.IsMatch(listName));
            return found == null ? null : found.Name;
        }

        /// <summary>
        /// The first pattern named in a sentence, with where its words stand; a single pattern is
        /// preferred over the word "candles".
        /// </summary>
        public static bool TryFind(string text, out string pattern, out int index, out int length)
        {
            pattern = null;
            index = length = 0;
            if (string.IsNullOrEmpty(text)) return false;
            foreach (Pattern p in Patterns)
            {
                Match m = p.Words.Match(text);
                if (!m.Success) continue;
                pattern = p.Name;
                index = m.Index;
                length = m.Length;
                return true;
            }
            return false;
        }

        /// <summary>1 for a bullish pattern, -1 for a bearish one, 0 for indecision or an unknown pattern.</summary>
        public static int DirectionOf(string pattern)
        {
            Pattern p = Find(pattern);
            return p == null ? 0 : p.Direction;
        }

        /// <summary>
        /// The drawing of a pattern as path data: the wicks and rising bodies as an outline, the
        /// falling bodies solid. False, with blank data, for an unknown pattern.
        /// </summary>
        public static bool TryDraw(string pattern, out string outline, out string solid)
        {
            outline = solid = "";
            Pattern p = Find(pattern);
            if (p == null) return false;
            var line = new StringBuilder();
            var fill = new StringBuilder();
            int count = p.Candles.Length;
            double step = 24.0 / (count + 1);
            for (int i = 0; i < count; i++)
            {
                double[] c = p.Candles[i];
                double x = step * (i + 1);
                double half = Math.Min(2.5, step / 2 - 0.5);
                line.Append("M ").Append(N(x)).Append(' ').Append(N(c[0])).Append(" V ").Append(N(c[1])).Append(' ');
                line.Append("M ").Append(N(x)).Append(' ').Append(N(c[2])).Append(" V ").Append(N(c[3])).Append(' ');
                if (c[1] == c[2])
                {
                    // A doji's body is a single stroke.
                    line.Append("M ").Append(N(x - half - 0.5)).Append(' ').Append(N(c[1])).Append(" H ").Append(N(x + half + 0.5)).Append(' ');
                    continue;
                }
                StringBuilder body = c[4] > 0 ? fill : line;
                body.Append("M ").Append(N(x - half)).Append(' ').Append(N(c[1]))
                    .Append(" H ").Append(N(x + half)).Append(" V ").Append(N(c[2]))
                    .Append(" H ").Append(N(x - half)).Append(" Z ");
            }
            outline = line.ToString().Trim();
            solid = fill.ToString().Trim();
            return true;
        }

        private static string N(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
