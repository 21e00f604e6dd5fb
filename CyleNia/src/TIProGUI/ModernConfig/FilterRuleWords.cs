using System.Globalization;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>What a filter's number is counted in, for the words around it.</summary>
    public enum RuleUnit
    {
        Plain,
        Percent,
        Dollars,
        Shares
    }

    /// <summary>Which part of the range a Min / Max pair keeps.</summary>
    public enum RuleShape
    {
        /// <summary>Both boxes empty: every stock.</summary>
        Everything,
        /// <summary>Only a Min: at least it.</summary>
        AtLeast,
        /// <summary>Only a Max: at most it.</summary>
        AtMost,
        /// <summary>Min below Max: between them.</summary>
        Between,
        /// <summary>Min above Max: the stocks outside the two.</summary>
        Outside
    }

    /// <summary>
    /// The words of a filter card: its unit, whether its numbers can go below zero, what its Min
    /// and Max keep, said as a sentence, and the warning and the swap offered when Min is above Max.
    /// </summary>
    public static class FilterRuleWords
    {
        private const RegexOptions Opts = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        public static RuleUnit UnitOf(string units)
        {
            string u = (units ?? "").Trim();
            if (u.Contains("%")) return RuleUnit.Percent;
            if (u.Contains("$")) return RuleUnit.Dollars;
            if (Regex.IsMatch(u, @"\bshares?\b", Opts)) return RuleUnit.Shares;
            return RuleUnit.Plain;
        }

        /// <summary>True for values that go below zero on a move down: changes, gaps, moves from a level.</summary>
        public static bool Signed(string description, string units)
        {
            return Regex.IsMatch(description ?? "", @"\b(?:change|gap|from|up|down|above|below|net|move)\b", Opts);
        }

        public static RuleShape Shape(string minText, string maxText)
        {
            double min, max;
            bool hasMin = NumberEntry.TryParse(minText ?? "", out min);
            bool hasMax = NumberEntry.TryParse(maxText ?? "", out max);
            if (hasMin && hasMax) return min > max ? RuleShape.Outside : RuleShape.Between;
            if (hasMin) return RuleShape.AtLeast;
            if (hasMax) return RuleShape.AtMost;
            return RuleShape.Everything;
        }

        /// <summary>Which of low, middle and high the shape keeps.</summary>
        public static bool[] Keeps(RuleShape shape)
        {
            switch (shape)
            {
                case RuleShape.AtLeast: return new[] { false, true, true };
                case RuleShape.AtMost: return new[] { true, true, false };
                case RuleShape.Between: return new[] { false, true, false };
                case RuleShape.Outside: return new[] { true, false, true };
                default: return new[] { true, true, true };
            }
        }

        /// <summary>The pair as a sentence, e.g. "Keeps stocks between $5 and $20."</summary>
        public static string Sentence(string minText, string maxText, RuleUnit unit, bool signed)
        {
            string min = Say(minText, unit, signed), max = Say(maxText, unit, signed);
            switch (Shape(minText, maxText))
            {
                case RuleShape.AtLeast: return "Keeps stocks at " + min + " or more.";
                case RuleShape.AtMost: return "Keeps stocks at " + max + " or less.";
                case RuleShape.Between: return "Keeps stocks between " + min + " and " + max + ".";
                case RuleShape.Outside: return "Keeps stocks below " + max + " or above " + min + ".";
                default: return "Keeps every stock until you type a limit.";
            }
        }

        /// <summary>A warning when Min is above Max, else null.</summary>
        public static string CrossedWarning(string minText, string maxText)
        {
            return Shape(minText, maxText) == RuleShape.Outside
                ? "Min is bigger than Max, so this keeps the stocks outside the two numbers, not between them."
                : null;
        }

        /// <summary>The label of the swap button when Min is above Max, else null (no swap offered).</summary>
        public static string SwapLabel(string minText, string maxText, RuleUnit unit, bool signed)
        {
            if (Shape(minText, maxText) != RuleShape.Outside) return null;
            return "Swap: keep between " + Say(maxText, unit, signed) + " and " + Say(minText, unit, signed);
        }

        private static string Say(string text, RuleUnit unit, bool signed)
        {
            double value;
            if (!NumberEntry.TryParse(text ?? "", out value)) return (text ?? "").Trim();
            string number = System.Math.Abs(value).ToString("#,0.##", CultureInfo.CurrentCulture);
            string sign = value < 0 ? "-" : signed && value > 0 ? "+" : "";
            switch (unit)
            {
                case RuleUnit.Percent: return sign + number + "%";
                case RuleUnit.Dollars: return sign + "$" + number;
                case RuleUnit.Shares: return sign + number + " shares";
                default: return sign + number;
            }
        }
    }
}
