using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.LayoutConversion
{
    /// <summary>What became of one window of the layout.</summary>
    public sealed class WindowOutcome
    {
        public WindowOutcome(int number, string classicType)
        {
            Number = number;
            ClassicType = classicType ?? "";
            Notes = new List<string>();
        }

        /// <summary>The window's place in the saved layout.</summary>
        public int Number { get; private set; }
        /// <summary>What the layout said it was.</summary>
        public string ClassicType { get; private set; }
        /// <summary>What it is now.</summary>
        public string CurrentType { get; set; }
        /// <summary>The window's name after the load.</summary>
        public string Name { get; set; }
        /// <summary>The window's title.</summary>
        public string Label { get; set; }

        public WindowOutcomeKind Kind { get; set; }
        /// <summary>Why it was kept, in a few words.</summary>
        public string Reason { get; set; }
        /// <summary>
        /// What changed and what did not, one per line.
        /// </summary>
        public List<string> Notes { get; private set; }

        public bool IsConverted { get { return Kind == WindowOutcomeKind.Converted; } }

        /// <summary>
        /// Whether <see cref="IsConverted"/> means a classic window was converted,
        /// as opposed to a window that a v2 window saved.
        /// </summary>
        public bool IsClassicConverted { get { return IsConverted && !SavedByV2Window; } }

        /// <summary>What the notes say went with the window that did not.</summary>
        public IEnumerable<string> LeftBehind
        {
            get
            {
                // Matches notes that start with "not carried" in any letter case. The second test
                // is already covered by the first, so it adds no matches.
                return Notes.Where(n => n.TrimStart().StartsWith("not carried", StringComparison.OrdinalIgnoreCase)
                                     || n.TrimStart().StartsWith("NOT carried", StringComparison.Ordinal));
            }
        }

        /// <summary>What the notes say did go over in full.</summary>
        public IEnumerable<string> Carried
        {
            // A note starting "not carried" never starts with "carried", so LeftBehind and Carried
            // never share a note.
            get { return Notes.Where(n => n.TrimStart().StartsWith("carried", StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>Everything that is neither of the above.</summary>
        public IEnumerable<string> Other
        {
            // Except also removes duplicate notes, so a note repeated word for word appears only
            // once here.
            get { return Notes.Except(LeftBehind).Except(Carried); }
        }

        /// <summary>
        /// True when a v2 window saved this window, so it was not a classic window.
        /// </summary>
        public bool SavedByV2Window { get; set; }
    }

    /// <summary>
    /// What became of each window when a layout was opened as v2 windows.
    /// </summary>
    public sealed class LayoutConversionReport
    {
        readonly List<WindowOutcome> _windows = new List<WindowOutcome>();

        public LayoutConversionReport(string origin) { Origin = origin ?? ""; }

        public string Origin { get; private set; }
        public IReadOnlyList<WindowOutcome> Windows { get { return _windows; } }
        public string Failure { get; set; }
        public bool ChosenForThisLoad { get; set; }

        /// <summary>
        /// Windows opened as v2 windows.
        /// </summary>
        public int Converted { get { return _windows.Count(w => w.IsConverted); } }
        /// <summary>
        /// The converted classic windows, as distinct from v2 windows a layout was
        /// saved by.
        /// </summary>
        public int ClassicConverted { get { return _windows.Count(w => w.IsClassicConverted); } }
        /// <summary>
        /// Every window that is not Converted counts as kept, including those of kind None,
        /// KeptAlreadyV2 and KeptNothingToConvert.
        /// </summary>
        public int Kept { get { return _windows.Count - Converted; } }
        public int KeptThatCouldHaveChanged
        {
            get
            {
                // Only these three kinds are counted; windows already in v2 form or with nothing
                // to convert are left out of the card's count.
                return _windows.Count(w => w.Kind == WindowOutcomeKind.KeptNoCounterpart
                                        || w.Kind == WindowOutcomeKind.KeptOnPurpose
                                        || w.Kind == WindowOutcomeKind.KeptThisOne);
            }
        }

        /// <summary>True when at least one window was actually opened in a new form.</summary>
        public bool ChangedAnything { get { return Converted > 0; } }

        /// <summary>
        /// Whether the card should appear after the load: only when there is a
        /// classic window to account for, or a failure.
        /// </summary>
        public bool NeedsCard                       { get { return ClassicConverted > 0 || Failure != null; } }

        public void Add(WindowOutcome outcome) { _windows.Add(outcome); }

        /// <summary>The one-line summary.</summary>
        public string Headline
        {
            get
            {
                if (Failure != null)
                    return "The layout could not be opened as v2 windows, so it was opened as it is.";
                int n = Converted;
                // Left out of the count are windows that have no kind, were already v2 windows, or
                // had nothing to convert. For example, with 3 converted and 2 KeptOnPurpose, the
                // headline reads "3 windows opened as v2 windows; 2 stayed as they were."
                int left = _windows.Count(w => w.Kind != WindowOutcomeKind.None
                                               && w.Kind != WindowOutcomeKind.Converted
                                               && w.Kind != WindowOutcomeKind.KeptAlreadyV2
                                               && w.Kind != WindowOutcomeKind.KeptNothingToConvert);
                string opened = n == 1 ? "1 window opened as a v2 window"
                              : n == 0 ? "No window needed to change"
                              : n + " windows opened as v2 windows";
                return left == 0
                        ? opened + "."
                        : opened + "; " + left + (left == 1 ? " stayed as it was." : " stayed as they were.");
            }
        }

        /// <summary>
        /// The card's version of the headline, counting only the converted classic
        /// windows and the kept windows that could have changed.
        /// </summary>
        public string CardHeadline
        {
            get
            {
                // When there is a failure, the card shows the same text as the full headline, so
                // both report the failure the same way.
                if (Failure != null) return Headline;
                // Windows that a v2 window had saved are not counted here, so a layout of only
                // such windows reads "No window needed to change".
                int n = ClassicConverted;
                int left = KeptThatCouldHaveChanged;
                string opened = n == 1 ? "1 window opened as a v2 window"
                              : n == 0 ? "No window needed to change"
                              : n + " windows opened as v2 windows";
                return left == 0
                        ? opened + "."
                        : opened + "; " + left + (left == 1 ? " stayed as it was." : " stayed as they were.");
            }
        }

        /// <summary>The same content, line for line, for a console.</summary>
        public IEnumerable<string> ToLines()
        {
            yield return "Layout opened as v2 windows: " + Origin + (ChosenForThisLoad ? " (chosen for this load)" : "");
            yield return Headline;
            if (Failure != null) yield return "  failure: " + Failure;
            foreach (var w in _windows)
            {
                // Each window line shows its number, the type the layout gave it, and then either
                // its new type or "(kept)"; the label and reason are added only when they are
                // present.
                yield return "  #" + w.Number + " " + w.ClassicType +
                             (w.IsConverted ? " -> " + w.CurrentType : " (kept)") +
                             (string.IsNullOrEmpty(w.Label) ? "" : " [" + w.Label + "]") +
                             (w.IsConverted && w.SavedByV2Window ? " (a v2 window saved it: not a classic window)" : "")
                             + (string.IsNullOrEmpty(w.Reason) ? "" : ": " + w.Reason);
                foreach (var note in w.Notes) yield return "      " + note;
            }
        }
    }
}
