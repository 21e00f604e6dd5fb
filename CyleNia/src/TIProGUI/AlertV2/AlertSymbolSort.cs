using System.Collections.Generic;
using System.Linq;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>The symbol plus among the headers that arrange an alert screen: the choices it offers, the columns built for its figures, and the mark on its header.</summary>
    public static class AlertSymbolSort {
        /// <summary>The mark on its header.</summary>
        public const string Glyph = "▾";

        /// <summary>How far short of the mark a click still counts as on it.</summary>
        public const double MarkSlack = 4.0;

        /// <summary>The orders the symbol plus header offers, by code and heading.</summary>
        public static readonly IReadOnlyList<Choice> Choices = new List<Choice> {
            new Choice { Code = "D_Symbol", Title = "Symbol" },
            new Choice { Code = "Price", Title = "Price" },
            new Choice { Code = "FCD", Title = "Change from close ($)" },
            new Choice { Code = "FCP", Title = "Change from close (%)" },
        }.AsReadOnly();

        /// <summary>One order the header offers: the code it is keyed by, and the heading for it.</summary>
        public sealed class Choice {
            public string Code { get; set; }
            public string Title { get; set; }
        }

        /// <summary>The heading for a code, or null if no choice here has it.</summary>
        public static string TitleOf(string code) => Choices.FirstOrDefault(c => c.Code == code)?.Title;

        /// <summary>Whether a column code is one of the figures on the symbol plus.</summary>
        public static bool IsNumberCode(string code) => code == "Price" || code == "FCD" || code == "FCP";

        /// <summary>A column describing one of the symbol plus figures, built fresh each time; null for a code that is not one of them.</summary>
        public static ColumnInfo ColumnFor(string code) {
            // Only the three figure codes get a column; D_Symbol among the choices returns null
            // here.
            if (!IsNumberCode(code))
                return null;
            // A new instance on every call, so callers may not compare columns by reference.
            return new ColumnInfo {
                InternalCode = code,
                WireName = "c_" + code,
                Format = "2",
                Description = TitleOf(code),
            };
        }

        /// <summary>Whether a click at (<paramref name="x"/>, <paramref name="y"/>) in a heading <paramref name="headingHeight"/> high lands on its mark, which starts <paramref name="markStarts"/> from the heading's edge; <see cref="MarkSlack"/> is how far short of the mark a click still counts.</summary>
        public static bool IsOnMark(double x, double y, double headingHeight, double markStarts) => y >= 0 && y <= headingHeight && x >= markStarts - MarkSlack;

        /// <summary>A heading with its mark on it.</summary>
        public static string WithGlyph(string heading) => heading + " " + Glyph;
    }
}
