namespace CyleNia.TIProGUI.ToolbarV2 {
    /// <summary>
    /// Remembers the font before a sequence of font or size changes and before the
    /// latest of them, so that the changes can be taken back.
    /// </summary>
    public sealed class FontMemory {
        /// <summary>The one memory the toolbar shares.</summary>
        public static readonly FontMemory Shared = new FontMemory();

        /// <summary>The font at the start of the sequence of changes, kept so that the first of several can be undone in one go.</summary>
        public FontChoice Initial { get; private set; }

        /// <summary>The font before the most recent change was applied.</summary>
        public FontChoice Previous { get; private set; }

        /// <summary>Remembers that a change has been applied: the font before it, and before the first of a sequence also as the initial font.</summary>
        public void Record(FontChoice before, FontChoice after) {
            // A null on either side or an unchanged font records nothing, so a no-op change never
            // overwrites the remembered fonts.
            if (before == null || after == null || before.Equals(after))
                return;
            // Only the first recorded change of a sequence sets the initial font; later ones leave
            // it until Clear.
            if (Initial == null)
                Initial = before;
            Previous = before;
        }

        /// <summary>Forgets the sequence.</summary>
        public void Clear() {
            // After clearing, the next recorded change starts a new sequence and sets both fonts
            // again.
            Initial = null;
            Previous = null;
        }
    }
}
