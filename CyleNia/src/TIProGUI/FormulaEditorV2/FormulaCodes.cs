using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>One internal code, <c>U0</c> to <c>U99</c>.</summary>
    public static class FormulaCodes
    {
        /// <summary>The formulas the catalog allows.</summary>
        public const int Count = 100;

        /// <summary>
        /// \z rather than $ rejects a trailing newline, and the optional first digit of 1 to 9
        /// rejects leading zeros, so "U05", "U100" and "U5\n" all fail.
        /// </summary>
        private static readonly Regex Pattern =
            new Regex("^U[1-9]?[0-9]\\z", RegexOptions.Compiled);

        public static bool IsValid(string code)
        { return code != null && Pattern.IsMatch(code); }

        /// <summary>
        /// The number after the <c>U</c>, or <c>-1</c>.
        /// </summary>
        public static int NumberOf(string code)
        {
            if (!IsValid(code)) return -1;
            // The pattern leaves one or two ASCII digits here, so the parse cannot fail.
            return int.Parse(code.Substring(1), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only 0 to 99 give a valid code; 100 gives "U100", which IsValid rejects.
        /// </summary>
        public static string ForNumber(int number)
        { return "U" + number.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Valid codes by number, before any other string; other strings ordinally.
        /// </summary>
        public static int Compare(string a, string b)
        {
            int x = NumberOf(a);
            int y = NumberOf(b);
            // Numbers sort before text, so U2 comes before U10, where a plain ordinal compare
            // would put U10 first.
            if (x < 0 && y < 0) return string.CompareOrdinal(a, b);
            // An invalid code, null included, sorts after every valid one.
            if (x < 0) return 1;
            if (y < 0) return -1;
            return x.CompareTo(y);
        }

        /// <summary>
        /// <c>U0</c> to <c>U99</c>, in order.
        /// </summary>
        public static IEnumerable<string> All()
        {
            for (int n = 0; n < Count; n++)
            {
                yield return ForNumber(n);
            }
        }
    }

    /// <summary>One entry of a format or graphics popup.</summary>
    public sealed class FormulaChoice
    {
        public FormulaChoice(string user, string internalValue)
        {
            // Nulls become empty, so Equals and GetHashCode never see null.
            User = user ?? "";
            Internal = internalValue ?? "";
        }

        /// <summary>What the popup shows.</summary>
        public string User { get; private set; }

        /// <summary>What is sent — <see cref="FormulaRecord.Format" /> or <see cref="FormulaRecord.Graphics" />.</summary>
        public string Internal { get; private set; }

        public override string ToString()
        { return User; }

        public override bool Equals(object obj)
        {
            FormulaChoice other = obj as FormulaChoice;
            return other != null && other.Internal == Internal && other.User == User;
        }

        public override int GetHashCode()
        { return Internal.GetHashCode() * 31 + User.GetHashCode(); }
    }

    /// <summary>The two fixed vocabularies, and the rule that lets one of them grow.</summary>
    public static class FormulaChoices
    {
        /// <summary>What a blank <see cref="FormulaRecord.Format" /> means.</summary>
        public const string DefaultFormat = "p";

        /// <summary>What a blank <see cref="FormulaRecord.Graphics" /> means.</summary>
        public const string NoGraphics = "";

        /// <summary>
        /// Null and "" both become "p".
        /// </summary>
        public static string NormalizeFormat(string format)
        { return string.IsNullOrEmpty(format) ? DefaultFormat : format; }

        /// <summary>
        /// Only null changes; "" already means no graphics.
        /// </summary>
        public static string NormalizeGraphics(string graphics)
        { return graphics ?? NoGraphics; }

        /// <param name="standard">The list for a format or a graphics style.</param>
        /// <param name="current">
        /// The value shown; added to a copy of the list when the list lacks it.
        /// </param>
        public static IReadOnlyList<FormulaChoice> With(IReadOnlyList<FormulaChoice> standard,
            string current)
        {
            // Only Internal is matched. The standard list comes back as the same instance when
            // nothing is added, and a null current adds nothing.
            if (current == null
                || System.Linq.Enumerable.Any(standard, delegate(FormulaChoice c)
                   { return c.Internal == current; }))
            {
                return standard;   // nothing to add
            }

            // A copy keeps the shared Formats and GraphicsStyles lists unchanged.
            System.Collections.Generic.List<FormulaChoice> grown =
                new System.Collections.Generic.List<FormulaChoice>(standard);
            // An unknown value shows as itself; a format of "7" gives eight entries, the last
            // shown as "7".
            grown.Add(new FormulaChoice(current, current));
            return grown.AsReadOnly();
        }

        public static FormulaChoice Find(IReadOnlyList<FormulaChoice> choices,
            string internalValue)
        {
            // Returns null when nothing matches, and the first entry when several do.
            return System.Linq.Enumerable.FirstOrDefault(choices, delegate(FormulaChoice c)
                { return c.Internal == internalValue; });
        }

        /// <summary>
        /// <see cref="DefaultFormat" /> is the first of them.
        /// </summary>
        public static readonly IReadOnlyList<FormulaChoice> Formats =
            new System.Collections.Generic.List<FormulaChoice>(new FormulaChoice[]
            {
                new FormulaChoice("Price"    , "p"),
                new FormulaChoice("1"        , "0"),
                new FormulaChoice("1.0"      , "1"),
                new FormulaChoice("1.00"     , "2"),
                new FormulaChoice("1.000"    , "3"),
                new FormulaChoice("1.0000"   , "4"),
                new FormulaChoice("1.00000"  , "5"),
            }).AsReadOnly();

        /// <summary>
        /// "None" carries NoGraphics, so a normalized blank graphics value finds it.
        /// </summary>
        public static readonly IReadOnlyList<FormulaChoice> GraphicsStyles =
            new System.Collections.Generic.List<FormulaChoice>(new FormulaChoice[]
            {
                new FormulaChoice("None"       , NoGraphics),
                new FormulaChoice("Position in Range", "%R"),
                new FormulaChoice("Triangles"  , "RBCone"),
            }).AsReadOnly();
    }
}
