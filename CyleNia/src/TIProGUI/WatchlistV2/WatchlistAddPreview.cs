using System.Collections.Generic;
using CyleNia.TIProGUI.SymbolListEditorV2;

namespace CyleNia.TIProGUI.WatchlistV2
{
    /// <summary>
    /// What would happen if the Add box's words were added: the parse, the symbols that are
    /// new, and the inputs of the bulk guard - the rejected tokens and whether the input
    /// looks like prose.
    /// </summary>
    public sealed class WatchlistAddPreview
    {
        /// <summary>
        /// Above this many new symbols the panel asks before adding.
        /// </summary>
        public const int ConfirmAbove = 15;

        /// <summary>
        /// Internal so only this assembly builds previews.
        /// </summary>
        internal WatchlistAddPreview(SymbolParseResult parsed, IReadOnlyList<string> fresh, bool looksLikeProse)
        {
            Parsed = parsed;
            New = fresh;
            LooksLikeProse = looksLikeProse;
        }

        /// <summary>The whole parse, for anything that wants the reasons per token.</summary>
        public SymbolParseResult Parsed { get; }
        /// <summary>The symbols that would actually be added.</summary>
        public IReadOnlyList<string> New { get; }
        /// <summary>Parsed symbols that are not new.</summary>
        public int Already { get { return Parsed.Symbols.Count - New.Count; } }
        /// <summary>Tokens the parse rejected.</summary>
        public int RejectedCount { get { return Parsed.RejectedCount; } }
        /// <summary>Whether the input looks like a pasted sentence.</summary>
        public bool LooksLikeProse { get; }
        /// <summary>The panel stops to confirm before adding more than <see cref="ConfirmAbove"/>.</summary>
        public bool NeedsConfirm { get { return New.Count > ConfirmAbove; } }
    }
}
