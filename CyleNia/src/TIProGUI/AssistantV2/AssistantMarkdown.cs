/*
 * Node types for an assistant answer held as a tree. Blocks sit at the top. Paragraphs and
 * headings hold inline runs, while list items and quotes hold further blocks, so lists and quotes
 * can nest to any depth. Styled runs and links wrap child inlines, so reading text out of them
 * means recursing through Children.
 */
using System.Collections.Generic;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>One run inside a block of an answer — text, code, a break, a styled run or a link.</summary>
    public abstract class MdInline
    {
        protected MdInline() { }
    }

    public sealed class MdText : MdInline
    {
        public string Text;
        public MdText(string text) { Text = text; }
    }

    public sealed class MdCode : MdInline
    {
        public string Text;
        public MdCode(string text) { Text = text; }
    }

    public sealed class MdBreak : MdInline
    {
        public MdBreak() { }
    }

    public sealed class MdStyled : MdInline
    {
        public MdStyle Style;
        /// <summary>
        /// The constructor stores the given list itself rather than a copy, and the children may be
        /// further styled runs or links.
        /// </summary>
        public List<MdInline> Children;
        public MdStyled(MdStyle style, List<MdInline> children) { Style = style; Children = children; }
    }

    public sealed class MdLinkInline : MdInline
    {
        public string Url;
        public List<MdInline> Children;
        public MdLinkInline(string url, List<MdInline> children) { Url = url; Children = children; }
    }

    /// <summary>One block of an answer — a paragraph, a heading, a list, a code block.</summary>
    public abstract class MdBlock
    {
        protected MdBlock() { }
    }

    public sealed class MdHeading : MdBlock
    {
        public int Level;
        /// <summary>
        /// Unlike the list and quote collections, this starts null until a list is assigned.
        /// </summary>
        public List<MdInline> Inlines;
        public MdHeading() { }
    }

    public sealed class MdParagraph : MdBlock
    {
        public List<MdInline> Inlines;
        public MdParagraph() { }
    }

    public sealed class MdCodeBlock : MdBlock
    {
        /// <summary>
        /// Both strings start empty rather than null, so a block with no language or body still
        /// reads as "".
        /// </summary>
        public string Language = "";
        public string Text = "";
        public MdCodeBlock() { }
    }

    public sealed class MdListItem
    {
        /// <summary>
        /// An item holds whole blocks, so it can carry several paragraphs or a nested list.
        /// </summary>
        public List<MdBlock> Blocks = new List<MdBlock>();
        public MdListItem() { }
    }

    public sealed class MdList : MdBlock
    {
        public bool Ordered;
        /// <summary>
        /// Numbering begins at 1 unless it is set otherwise.
        /// </summary>
        public int Start = 1;
        public List<MdListItem> Items = new List<MdListItem>();
        public MdList() { }
    }

    public sealed class MdQuote : MdBlock
    {
        public List<MdBlock> Blocks = new List<MdBlock>();
        public MdQuote() { }
    }

    public sealed class MdRule : MdBlock
    {
        public MdRule() { }
    }
}
