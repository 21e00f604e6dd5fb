/*
 * Turns one layout conversion report into the sections and rows that the conversion card binds to.
 * CardSection takes a report, marks the origin of a failed conversion, and keeps only windows that
 * were converted from classic or stayed classic for one of three kept reasons, wrapping each one
 * in a CardRow. CardRow flattens a window outcome into a title, a chip and tidied note lists, and
 * its Has flags let the card hide empty parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace CyleNia.TIProGUI.LayoutConversion
{
    // One row of "Opened as v2 windows".
    public sealed class CardRow
    {
        public CardRow(WindowOutcome outcome)
        {
            IsConverted = outcome.IsConverted;
            // Name "Chart" with an empty label gives "Chart"; with label "AAPL" it gives "Chart -
            // AAPL".
            Title = String.IsNullOrEmpty(outcome.Label) ? outcome.Name : outcome.Name + " - " + outcome.Label;
            Chip = outcome.IsConverted ? "v2" : "Classic";
            // Kept non-null so HasSummary can read Length directly.
            Summary = outcome.IsConverted ? "" : (outcome.Reason ?? "");
            Carried = outcome.Carried.Select(Tidy).ToList();
            LeftBehind = outcome.LeftBehind.Select(Tidy).ToList();
            Other = outcome.Other.Select(Tidy).ToList();
        }

        // "carried: ticker (5 lines)" and "carried (cell: ticker): a detail
        // the form does not yet carry" as what a person would say. The log
        // keeps the raw text; the card says it better.
        static readonly Regex Prefix = new Regex(@"^\s*(?:not carried|NOT carried|carried)" +
            @"(?:\s*\(([^)]*)\))?\s*:\s*");
        /// <summary>
        /// "carried (cell: ticker): a detail" becomes "A detail (cell: ticker)"; "carried: ticker
        /// (5 lines)" has no parenthesis before the colon, so it becomes "Ticker (5 lines)". A null
        /// note gives "", and a note without the prefix is only capitalized.
        /// </summary>
        public static string Tidy(string note)
        {
            string s = note ?? "";
            Match m = Prefix.Match(s);
            if (!m.Success) return Capitalize(s);
            // The regex's leading \s* already drops leading spaces, so only the end needs
            // trimming.
            string rest = s.Substring(m.Length).TrimEnd();
            // An empty "()" after the prefix adds nothing to the text.
            if (m.Groups[1].Success && m.Groups[1].Length > 0) rest += " (" + m.Groups[1].Value + ")";
            return Capitalize(rest);
        }

        static string Capitalize(string s)
        {
            // An empty string is returned as it is; the invariant upper case keeps the result the
            // same under every culture.
            return s.Length > 0 ? Char.ToUpperInvariant(s[0]) + s.Substring(1) : s;
        }

        public bool IsConverted { get; private set; }
        public string Title { get; private set; }
        public string Chip { get; private set; }
        public string Summary { get; private set; }     // empty for a converted window
        public bool HasSummary { get { return Summary.Length > 0; } }
        public IList<string> Carried { get; private set; }
        public IList<string> LeftBehind { get; private set; }
        public IList<string> Other { get; private set; }
        public bool HasCarried { get { return Carried.Count > 0; } }
        public bool HasLeftBehind { get { return LeftBehind.Count > 0; } }
        public bool HasOther { get { return Other.Count > 0; } }
        public bool HasDetails { get { return HasCarried || HasLeftBehind || HasOther; } }
    }

    // What one load became, for the card: where the layout came from, its
    // headline, and the windows that earned a line.
    public sealed class CardSection
    {
        public CardSection(LayoutConversionReport report)
        {
            Origin = report.Failure != null ? report.Origin + " (could not be converted)" : report.Origin;
            Headline = report.CardHeadline;
            // Only converted windows and the three kept kinds get a row; windows of any other kind
            // are left off the card.
            Rows = report.Windows
                .Where(w => w.IsClassicConverted ||
                    w.Kind == WindowOutcomeKind.KeptNoCounterpart ||
                    w.Kind == WindowOutcomeKind.KeptOnPurpose ||
                    w.Kind == WindowOutcomeKind.KeptThisOne)
                .Select(w => new CardRow(w))
                .ToList();
            // Failure stays null when the report has none.
            if (report.Failure != null) Failure = report.Failure;
        }
        public string Origin { get; private set; }
        public string Headline { get; private set; }
        public string Failure { get; private set; }
        public IList<CardRow> Rows { get; private set; }
    }
}
