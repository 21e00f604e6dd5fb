using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.AssistantV2
{
    // A self-contained Markdown subset aimed at assistant text. The assistant's
    // replies are mostly plain prose with the occasional bullet list, code span,
    // table, or link, so this covers that subset rather than full CommonMark.

    /// <summary>
    /// A pipe table.
    ///
    /// Header and each row are parallel: row[c] is the cell for Header[c]. Cells
    /// are stored already parsed into inline runs.
    /// </summary>
    public sealed class MdTable : MdBlock
    {
        /// <summary>
        /// Header, Alignments and each row all have one entry per column.
        /// </summary>
        public List<List<MdInline>> Header = new List<List<MdInline>>();
        public List<MdAlign> Alignments = new List<MdAlign>();
        public List<List<List<MdInline>>> Rows = new List<List<List<MdInline>>>();
    }

    /// <summary>
    /// Reads the supported subset of Markdown into an <see cref="MdBlock"/> list.
    ///
    /// Malformed or half-typed text degrades to plain paragraphs, because this
    /// runs over streamed assistant output.
    /// </summary>
    public static class AssistantMarkdown
    {
        /// <summary>
        /// Closing '#' characters and the spaces around them are dropped from the heading text. Up
        /// to three leading spaces are allowed, and one to six '#' set Level.
        /// </summary>
        static readonly Regex Heading = new Regex(
            @"^ {0,3}(#{1,6})[ \t]+(.*?)[ \t]*(?:(?<=[ \t])#+)?[ \t]*$", RegexOptions.Compiled);
        /// <summary>
        /// A rule is three or more of one character, '-', '*' or '_', optionally spaced, with
        /// nothing else on the line.
        /// </summary>
        static readonly Regex Rule = new Regex(
            @"^ {0,3}([-*_])([ \t]*\1){2,}[ \t]*$", RegexOptions.Compiled);
        static readonly Regex Quote = new Regex(
            @"^ {0,3}>[ ]?(.*)$", RegexOptions.Compiled);
        /// <summary>
        /// Group 3 is the gap after the marker, which feeds the marker width used to strip
        /// continuation indent.
        /// </summary>
        static readonly Regex ListMarker = new Regex(
            @"^([ ]*)([-*+]|\d{1,9}[.)])([ ]+)(.*)$", RegexOptions.Compiled);
        // CommonMark also lets a bullet or ordered marker stand alone on its own
        // line, with the item's text on the lines that follow.
        static readonly Regex EmptyMarker = new Regex(
            @"^([ ]*)([-*+]|\d{1,9}[.)])[ ]*$", RegexOptions.Compiled);
        /// <summary>
        /// The info string is the first word after the fence. A line with a backtick after the
        /// fence is not a fence.
        /// </summary>
        static readonly Regex Fence = new Regex(
            @"^ {0,3}(`{3,}|~{3,})[ \t]*([^`\s]*)[^`]*$", RegexOptions.Compiled);
        /// <summary>
        /// Every cell needs at least one '-', with an optional ':' at either end.
        /// </summary>
        static readonly Regex TableSeparator = new Regex(
            @"^[ \t]*\|?[ \t]*:?-+:?[ \t]*(\|[ \t]*:?-+:?[ \t]*)*\|?[ \t]*$", RegexOptions.Compiled);

        #region Blocks

        /// <summary>
        /// Parses a whole message. Never returns null.
        /// </summary>
        public static List<MdBlock> Parse(string text)
        {
            if (string.IsNullOrEmpty(text)) return new List<MdBlock>();
            // "\r\n" and lone '\r' become '\n' first, so every line test sees the same line
            // ending.
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            return ParseBlocks(new List<string>(lines));
        }

        /// <summary>
        /// Parses a run of lines as blocks.
        ///
        /// Both the document body and the content of a list item go through here, which is
        /// what lets a nested list reuse the same reading as a top-level one.
        /// </summary>
        static List<MdBlock> ParseBlocks(List<string> lines)
        {
            List<MdBlock> blocks = new List<MdBlock>();
            int i = 0;

            while (i < lines.Count)
            {
                string line = lines[i];

                if (IsBlank(line)) { i++; continue; }

                // Fences are tested first so nothing inside a code block is read as a heading,
                // list or table.
                Match fenceMatch = Fence.Match(line);
                if (fenceMatch.Success)
                {
                    blocks.Add(ReadFence(lines, ref i, fenceMatch));
                    continue;
                }

                Match heading = Heading.Match(line);
                if (heading.Success)
                {
                    blocks.Add(new MdHeading
                    {
                        Level = heading.Groups[1].Length,
                        Inlines = ParseInlines(heading.Groups[2].Value)
                    });
                    i++;
                    continue;
                }

                // The rule test follows headings. A "---" under text is a rule here, never a
                // setext heading.
                if (Rule.IsMatch(line))
                {
                    blocks.Add(new MdRule());
                    i++;
                    continue;
                }

                if (Quote.IsMatch(line))
                {
                    List<string> inner = new List<string>();
                    while (i < lines.Count && Quote.IsMatch(lines[i]))
                    {
                        inner.Add(Quote.Match(lines[i]).Groups[1].Value);
                        i++;
                    }
                    MdQuote quote = new MdQuote();
                    // Quote content is parsed again as blocks, so "> > x" gives a nested quote and
                    // "> - x" a list inside the quote.
                    quote.Blocks.AddRange(ParseBlocks(inner));
                    blocks.Add(quote);
                    continue;
                }

                // Tables are tested before lists, so a header line that starts with a marker still
                // opens a table when its separator follows.
                if (StartsTable(lines, i))
                {
                    blocks.Add(ReadTable(lines, ref i));
                    continue;
                }

                if (IsListLine(line))
                {
                    blocks.Add(ReadList(lines, ref i));
                    continue;
                }

                blocks.Add(ReadParagraph(lines, ref i));
            }

            return blocks;
        }

        static bool IsBlank(string line)
        {
            return line.Trim().Length == 0;
        }

        static bool IsListLine(string line)
        {
            return ListMarker.IsMatch(line) || EmptyMarker.IsMatch(line);
        }

        /// <summary>
        /// How far a line is indented, counting in characters rather than columns, which is all the two-character indents used here need.
        /// </summary>
        static int IndentOf(string line)
        {
            int n = 0;
            while (n < line.Length && line[n] == ' ') n++;
            return n;
        }

        /// <summary>
        /// This is the header of a block-level pipe table: a pipe line followed by its separator.
        ///
        /// A separator alone is not enough; the header line must hold a pipe.
        /// </summary>
        static bool StartsTable(List<string> lines, int i)
        {
            if (i + 1 >= lines.Count) return false;
            string header = lines[i];
            string separator = lines[i + 1];

            if (header.IndexOf('|') < 0) return false;
            if (separator.IndexOf('-') < 0) return false;
            if (!TableSeparator.IsMatch(separator)) return false;

            // The separator must have as many cells as the header.
            return SplitCells(separator).Count == SplitCells(header).Count;
        }

        /// <summary>
        /// Reads a pipe table: the header, the separator that sets each column's
        /// alignment, then every following non-blank line that holds a pipe. Rows
        /// are padded or cut to the header's width.
        /// </summary>
        static MdBlock ReadTable(List<string> lines, ref int i)
        {
            MdTable table = new MdTable();

            foreach (string cell in SplitCells(lines[i]))
                table.Header.Add(ParseInlines(cell));

            foreach (string cell in SplitCells(lines[i + 1]))
            {
                bool left = cell.StartsWith(":", StringComparison.Ordinal);
                bool right = cell.EndsWith(":", StringComparison.Ordinal);
                // ":--:" is Center, "--:" is Right, and both ":--" and "--" are Left.
                table.Alignments.Add(left && right ? MdAlign.Center : right ? MdAlign.Right : MdAlign.Left);
            }

            i += 2;	// step past the header and the separator

            // Rows end at a blank line or at the first line without a pipe.
            while (i < lines.Count && !IsBlank(lines[i]) && lines[i].IndexOf('|') >= 0)
            {
                List<string> cells = SplitCells(lines[i]);
                List<List<MdInline>> row = new List<List<MdInline>>();
                // Short rows get empty cells and extra cells are dropped, so every row has
                // Header.Count cells.
                for (int c = 0; c < table.Header.Count; c++)
                    row.Add(ParseInlines(c < cells.Count ? cells[c] : ""));
                table.Rows.Add(row);
                i++;
            }
            return table;
        }

        /// <summary>
        /// Splits a table row into trimmed cell texts. An escaped pipe is literal,
        /// a pipe inside a code span does not split, and the optional leading and
        /// trailing pipes do not add empty cells.
        /// </summary>
        public static List<string> SplitCells(string row)
        {
            string trimmed = row.Trim();
            List<string> cells = new List<string>();
            StringBuilder cell = new StringBuilder();
            bool inCode = false;

            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                // An escaped pipe becomes a literal pipe and never toggles code state or splits
                // the cell.
                if (c == '\\' && i + 1 < trimmed.Length && trimmed[i + 1] == '|')
                {
                    cell.Append('|');
                    i++;
                    continue;
                }
                // Pipes between backticks stay in the cell. An unpaired backtick leaves every
                // later pipe on the line unsplit.
                if (c == '`') inCode = !inCode;
                if (c == '|' && !inCode)
                {
                    cells.Add(cell.ToString().Trim());
                    cell.Clear();
                }
                else
                {
                    cell.Append(c);
                }
            }
            cells.Add(cell.ToString().Trim());

            // For example, "| a | b |" first splits to "", "a", "b", "" and ends as "a", "b".
            if (trimmed.StartsWith("|", StringComparison.Ordinal) && cells.Count > 0)
                cells.RemoveAt(0);
            // A trailing escaped pipe is cell text, so no cell is dropped for it.
            if (trimmed.EndsWith("|", StringComparison.Ordinal) && !trimmed.EndsWith("\\|", StringComparison.Ordinal) && cells.Count > 0)
                cells.RemoveAt(cells.Count - 1);
            return cells;
        }

        /// <summary>
        /// Reads a fenced code block. The opening fence may carry a language tag; a closing fence of at least the same length with nothing else on the line ends it.
        /// Running off the end of the input without one is not an error, it just means the rest is code, which is what a half-streamed reply looks like.
        /// </summary>
        static MdBlock ReadFence(List<string> lines, ref int i, Match opening)
        {
            string run = opening.Groups[1].Value;
            char fenceChar = run[0];
            int fenceLen = run.Length;
            string language = opening.Groups[2].Value;

            MdCodeBlock block = new MdCodeBlock { Language = language };
            i++;	// step past the opening fence

            StringBuilder body = new StringBuilder();
            bool first = true;

            while (i < lines.Count)
            {
                string line = lines[i];
                string trimmed = line.Trim();

                // The closing line must be made only of the opening fence's character, and be at
                // least as long. A "~~~" line therefore leaves a backtick fence open, and "````"
                // closes "```".
                if (trimmed.Length >= fenceLen && trimmed.TrimEnd(fenceChar).Length == 0)
                {
                    i++;	// consume the closing fence
                    break;
                }

                // Lines are joined with '\n' and no trailing newline, so an empty fence gives an
                // empty Text.
                if (!first) body.Append('\n');
                body.Append(line);
                first = false;
                i++;
            }

            block.Text = body.ToString();
            return block;
        }

        /// <summary>
        /// Collects lines until a blank line or the start of some other block.
        /// Consecutive paragraph lines are one paragraph (soft-wrapped prose), and a
        /// new line in the input is a <see cref="MdBreak"/>.
        /// </summary>
        static MdBlock ReadParagraph(List<string> lines, ref int i)
        {
            List<MdInline> inlines = new List<MdInline>();
            bool first = true;

            while (i < lines.Count)
            {
                string line = lines[i];
                if (IsBlank(line)) break;
                // The first line is always taken. This guarantees the caller's loop advances even
                // on a line that some block test matched without consuming.
                if (!first && StartsAnotherBlock(lines, i)) break;

                if (!first) inlines.Add(new MdBreak());
                // Each line is trimmed, so leading indent in prose is dropped.
                inlines.AddRange(ParseInlines(line.Trim()));
                first = false;
                i++;
            }

            return new MdParagraph { Inlines = inlines };
        }

        static bool StartsAnotherBlock(List<string> lines, int i)
        {
            string line = lines[i];
            return Fence.IsMatch(line) || Heading.IsMatch(line) || Rule.IsMatch(line)
                || Quote.IsMatch(line) || IsListLine(line) || StartsTable(lines, i);
        }

        /// <summary>
        /// Reads a bullet or ordered list, taking every item at exactly this indent until something else begins.
        /// </summary>
        /// <remarks>
        /// Nested and lazy lines belong to the item they extend and are handled inside the loop;
        /// they never reach here as a line of their own.
        /// </remarks>
        static MdBlock ReadList(List<string> lines, ref int i)
        {
            Match m = ListMarker.Match(lines[i]);
            int indent = m.Success ? m.Groups[1].Length : EmptyMarker.Match(lines[i]).Groups[1].Length;
            string firstMarker = m.Success ? m.Groups[2].Value : EmptyMarker.Match(lines[i]).Groups[2].Value;

            MdList list = new MdList { Ordered = char.IsDigit(firstMarker[0]) };
            if (list.Ordered)
            {
                int start;
                // At most nine digits come through, so the number fits an int. Start is left unset
                // only if parsing fails.
                if (int.TryParse(firstMarker.TrimEnd('.', ')'), out start)) list.Start = start;
            }

            while (i < lines.Count)
            {
                string line = lines[i];
                Match item = ListMarker.Match(line);
                string marker, rest;
                int markerWidth;
                if (item.Success)
                {
                    marker = item.Groups[2].Value;
                    rest = item.Groups[4].Value;
                    markerWidth = item.Groups[2].Length + item.Groups[3].Length;
                }
                else
                {
                    Match empty = EmptyMarker.Match(line);
                    if (!empty.Success) break;
                    marker = empty.Groups[2].Value;
                    rest = "";
                    // A bare marker counts one space after it, so its text on the next line is
                    // indented one past the marker.
                    markerWidth = empty.Groups[2].Length + 1;
                }

                int lineIndent = IndentOf(line);
                // A change of indent ends this list. So does switching between bullets and
                // numbers; changing the bullet character does not.
                if (lineIndent != indent || char.IsDigit(marker[0]) != list.Ordered) break;

                // Continuation lines drop up to the marker's width of indent, capped at five characters.
                int keep = indent + Math.Min(markerWidth, 5);
                List<string> itemLines = new List<string> { rest };
                i++;

                while (i < lines.Count)
                {
                    string cont = lines[i];

                    if (IsBlank(cont))
                    {
                        // A blank line ends the item on its own, but only stays inside it if the first non-blank line afterwards is indented under it.
                        int j = i;
                        while (j < lines.Count && IsBlank(lines[j])) j++;
                        // The blank run stays in the item only if the next line is indented at
                        // least two past the marker's indent. A list marker at or left of this
                        // indent starts a sibling or ends the list instead.
                        if (j >= lines.Count || IndentOf(lines[j]) < indent + 2 ||
                            (IsListLine(lines[j]) && IndentOf(lines[j]) <= indent)) break;
                        for (int b = i; b < j; b++) itemLines.Add("");
                        i = j;
                        continue;
                    }

                    int contIndent = IndentOf(cont);
                    if (contIndent > indent)
                    {
                        // Min keeps a line indented less than keep from losing any of its own
                        // text.
                        itemLines.Add(cont.Substring(Math.Min(contIndent, keep)));
                        i++;
                        continue;
                    }

                    if (IsListLine(cont) || StartsAnotherBlock(lines, i)) break;

                    // A lazy continuation: text back at the margin that still belongs to the item.
                    itemLines.Add(cont.TrimStart());
                    i++;
                }

                MdListItem itemBlock = new MdListItem();
                // The item's lines go through ParseBlocks again, which is how a deeper-indented
                // marker becomes a nested list.
                itemBlock.Blocks.AddRange(ParseBlocks(itemLines));
                list.Items.Add(itemBlock);

                // Blank lines between items of one list keep it one list.
                int k = i;
                while (k < lines.Count && IsBlank(lines[k])) k++;
                // This rejoins only across skipped blank lines (k > i), and only for a marker at
                // exactly this indent. Otherwise the loop ends at the blank and the list closes
                // there.
                if (k < lines.Count && k > i && IsListLine(lines[k]) && IndentOf(lines[k]) == indent) i = k;
            }
            return list;
        }
        #endregion

        #region Inlines

        /// <summary>
        /// Parses inline markup into a flat run list.
        ///
        /// Markers match in pairs of the same run length; an unmatched marker is left
        /// as literal text rather than swallowing the rest of the message. A code span
        /// blocks emphasis parsing inside it, so _a_b_c_ in a filename stays literal.
        /// </summary>
        public static List<MdInline> ParseInlines(string text)
        {
            List<MdInline> result = new List<MdInline>();
            if (string.IsNullOrEmpty(text)) return result;

            StringBuilder plain = new StringBuilder();
            int i = 0;

            while (i < text.Length)
            {
                char c = text[i];

                // Only punctuation in this set is escapable. A backslash before anything else
                // stays literal.
                if (c == '\\' && i + 1 < text.Length && "\\`*_{}[]()#+-.!|~<>"
                    .IndexOf(text[i + 1]) >= 0)
                {
                    plain.Append(text[i + 1]);
                    i += 2;
                    continue;
                }

                if (c == '`')
                {
                    int run = RunLength(text, i, '`');
                    int end = FindBackticks(text, i + run, run);
                    if (end >= 0)
                    {
                        Flush(plain, result);
                        string raw = text.Substring(i + run, end - (i + run));
                        // Strip one space from each end, but only when the span is not all spaces.
                        if (raw.Length > 1 && raw[0] == ' ' && raw[raw.Length - 1] == ' ' &&
                            raw.Trim().Length > 0)
                            raw = raw.Substring(1, raw.Length - 2);
                        result.Add(new MdCode(raw));
                        i = end + run;
                        continue;
                    }

                    // No closing run: the backticks are literal.
                    plain.Append('`', run);
                    i += run;
                    continue;
                }

                string url;
                int labelEnd, urlEnd;
                if (c == '[' && TryLink(text, i, out labelEnd, out url, out urlEnd))
                {
                    Flush(plain, result);
                    // The label is parsed again as inlines, so emphasis and code work inside link
                    // text. Parsing resumes after the ')'.
                    result.Add(new MdLinkInline(url, ParseInlines(text.Substring(i + 1, labelEnd - i - 1))));
                    i = urlEnd + 1;
                    continue;
                }

                // <br> and its self-closing and XHTML spellings are forced breaks, used inside table cells and lists.
                if (c == '<')
                {
                    // A "<" that is not one of these tags stays literal text.
                    int end = BreakTagEnd(text, i);
                    if (end > 0)
                    {
                        Flush(plain, result);
                        result.Add(new MdBreak());
                        i = end;
                        continue;
                    }
                }

                if (c == '*' || c == '_' || c == '~')
                {
                    int run = RunLength(text, i, c);
                    int used;
                    MdStyle style;
                    List<MdInline> children;
                    if (TryEmphasis(text, i, c, run, out used, out style, out children))
                    {
                        Flush(plain, result);
                        result.Add(new MdStyled(style, children));
                        i += used;
                        continue;
                    }

                    plain.Append(c, run);
                    i += run;
                    continue;
                }

                if ((c == 'h' || c == 'H') && IsBareAddressStart(text, i))
                {
                    int end = AddressEnd(text, i);
                    if (end > i)
                    {
                        Flush(plain, result);
                        string raw = text.Substring(i, end - i);
                        result.Add(new MdLinkInline(raw, new List<MdInline> { new MdText(raw) }));
                        i = end;
                        continue;
                    }
                }

                plain.Append(c);
                i++;
            }

            Flush(plain, result);
            return result;
        }

        static void Flush(StringBuilder plain, List<MdInline> into)
        {
            if (plain.Length == 0) return;
            into.Add(new MdText(plain.ToString()));
            plain.Clear();
        }

        static int RunLength(string text, int start, char c)
        {
            int n = 0;
            while (start + n < text.Length && text[start + n] == c) n++;
            return n;
        }

        /// <summary>
        /// Finds a closing backtick run of exactly <paramref name="run"/> length.
        /// CommonMark counts the run rather than the first backtick, so a lone backtick can sit inside a double-backtick span.
        /// </summary>
        static int FindBackticks(string text, int from, int run)
        {
            int i = from;
            while (i < text.Length)
            {
                if (text[i] != '`') { i++; continue; }
                int n = RunLength(text, i, '`');
                if (n == run) return i;
                i += n;
            }
            return -1;
        }

        /// <summary>
        /// Tries to read an emphasis span opened by <paramref name="run"/> markers at
        /// <paramref name="start"/>.
        ///
        /// CommonMark's delimiter rules, simplified: the opener must not be followed by
        /// whitespace, the closer must not be preceded by it, and underscores inside a
        /// word are literal. Runs of more than three are clamped, so a run of three opens
        /// ***both at once***, and the surplus becomes plain leading text.
        /// </summary>
        static bool TryEmphasis(string text, int start, char c, int run,
            out int used, out MdStyle style, out List<MdInline> children)
        {
            used = 0;
            style = MdStyle.Italic;
            children = null;

            int n = start + run;
            // An opener followed by whitespace or the end of the text is literal. This keeps "2 *
            // 3" and list-like stars out of emphasis.
            if (n >= text.Length || char.IsWhiteSpace(text[n])) return false;
            // An underscore right after a letter or digit is literal, so snake_case names stay as
            // written.
            if (c == '_' && start > 0 && char.IsLetterOrDigit(text[start - 1])) return false;

            // Strikethrough takes exactly two tildes.
            if (c == '~' && run != 2) return false;
            // For example, a run of 5 asterisks is clamped to size 3, and the two surplus
            // asterisks lead the content as text.
            int size = c == '~' ? 2 : Math.Min(run, 3);
            // Scanning for the closer starts past any surplus markers as well as the opener. For
            // example, a run of 4 asterisks at position 0 with size 3 starts scanning at 5.
            int close = FindClosing(text, n + (run - size), c, size);

            // A longer opener may close with a shorter run.
            if (close < 0 && size == 3) { size = 2; close = FindClosing(text, n + (run - size), c, size); }
            // Tildes never fall back to one, since a single tilde is not strikethrough.
            if (close < 0 && size == 2 && c != '~') { size = 1; close = FindClosing(text, n + (run - size), c, size); }
            if (close < 0) return false;

            int innerStart = start + run;
            string inner = text.Substring(innerStart, close - innerStart);

            // The surplus leads the content as plain text.
            if (run > size) inner = new string(c, run - size) + inner;

            children = ParseInlines(inner);
            style = c == '~' ? MdStyle.Strike : size == 3 ? MdStyle.BoldItalic : size == 2 ? MdStyle.Bold : MdStyle.Italic;
            // This covers the opener, the content and the closer. For example, "**a**" has start
            // 0, close 3 and size 2, so used is 5.
            used = close + size - start;
            return true;
        }

        /// <summary>
        /// Finds a closer for <paramref name="c"/> runs of length <paramref name="n"/>, scanning past code spans and escapes.
        /// </summary>
        static int FindClosing(string text, int from, char c, int n)
        {
            int i = from;
            while (i < text.Length)
            {
                char ch = text[i];

                // An escape skips the backslash and the character after it, so an escaped marker
                // never closes.
                if (ch == '\\') { i += 2; continue; }

                if (ch == '`')
                {
                    int run = RunLength(text, i, '`');
                    int end = FindBackticks(text, i + run, run);
                    // Backticks with no closing run are literal and are stepped over as one run. A
                    // code span is jumped over whole, so markers inside it never close.
                    i = end < 0 ? i + run : end + run;
                    continue;
                }

                if (ch != c) { i++; continue; }

                int clen = RunLength(text, i, c);
                // A closer has to sit past the scan start and after non-whitespace. So "****"
                // never styles itself: the second pair sits at the first position and cannot
                // close.
                bool canClose = i > from && !char.IsWhiteSpace(text[i - 1]);
                bool canOpen = i + clen < text.Length && !char.IsWhiteSpace(text[i + clen]);
                bool insideWord = c == '_' && i + clen < text.Length &&
                    char.IsLetterOrDigit(text[i + clen]);

                if (canClose && clen >= n && !insideWord) return i;

                // A longer run that cannot close here may contain a shorter closer.
                if (!canClose && canOpen && clen != n)
                {
                    int inner = FindClosing(text, i + clen, c, clen);
                    if (inner >= 0) { i = inner + clen; continue; }
                }

                i += clen;
            }
            return -1;
        }

        /// <summary>
        /// Reads an inline link, <c>[label](url "title")</c>.
        /// </summary>
        /// <remarks>
        /// A parenthesis is allowed inside the url when it balances, which is what
        /// URLs that carry one (Wikipedia, some search links) need. An unbalanced
        /// one ends the url rather than swallowing the rest of the message.
        /// </remarks>
        static bool TryLink(string text, int start, out int labelEnd, out string url, out int urlEnd)
        {
            labelEnd = urlEnd = -1;
            url = null;

            int depth = 0, i = start;
            for (; i < text.Length; i++)
            {
                // An escaped bracket does not change the depth, so "\]" can sit inside a label.
                if (text[i] == '\\') { i++; continue; }
                if (text[i] == '[') depth++;
                else if (text[i] == ']') { depth--; if (depth == 0) break; }
            }
            // The '(' must follow the closing ']' directly. "[a] (b)" is not a link, and the '['
            // is then literal.
            if (i >= text.Length || i + 1 >= text.Length || text[i + 1] != '(') return false;
            labelEnd = i;

            int optionalStart = i + 1, pathDepth = 0, j = optionalStart + 1;
            for (; j < text.Length; j++)
            {
                // Only unbalanced ')' ends the url. For example, "(a_(b))" keeps "a_(b)" as the
                // target.
                if (text[j] == '(') pathDepth++;
                else if (text[j] == ')') { if (pathDepth == 0) break; pathDepth--; }
            }
            if (j >= text.Length) return false;

            string target = text.Substring(optionalStart + 1, j - optionalStart - 1).Trim();

            // Drop an optional title after the url.
            int space = target.IndexOf(' ');
            // Everything after the first space is dropped, so a title never reaches url. A url
            // with a space in it keeps only its first part.
            if (space > 0) target = target.Substring(0, space);

            // Angle brackets are removed only when they wrap something. "<>" stays as it is and
            // still counts as a non-empty target.
            if (target.StartsWith("<", StringComparison.Ordinal) && target.EndsWith(">", StringComparison.Ordinal) && target.Length > 2)
                target = target.Substring(1, target.Length - 2);

            if (target.Length == 0) return false;

            url = target;
            urlEnd = j;
            return true;
        }

        static int BreakTagEnd(string text, int i)
        {
            foreach (string token in new[] { "<br>", "<br/>", "<br />" })
                if (string.Compare(text, i, token, 0, token.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    return i + token.Length;
            return -1;
        }

        static bool IsBareAddressStart(string text, int i)
        {
            // An "http" straight after a letter or digit is part of a word, not the start of a
            // link.
            if (i > 0 && char.IsLetterOrDigit(text[i - 1])) return false;
            return string.Compare(text, i, "http://", 0, 7, StringComparison.OrdinalIgnoreCase) == 0 ||
                string.Compare(text, i, "https://", 0, 8, StringComparison.OrdinalIgnoreCase) == 0;
        }

        static int AddressEnd(string text, int start)
        {
            int i = start;
            while (i < text.Length && !char.IsWhiteSpace(text[i]) && "<>\"'".IndexOf(text[i]) < 0) i++;
            while (i > start)
            {
                char c = text[i - 1];
                if (".,;:!?".IndexOf(c) >= 0) { i--; continue; }
                // A trailing ')' with no matching '(' in the address is taken to close surrounding
                // prose and is left outside the link.
                if (c == ')' && Count(text, start, i, '(') < Count(text, start, i, ')')) { i--; continue; }
                break;
            }
            return i;
        }

        static int Count(string text, int start, int end, char c)
        {
            int n = 0;
            for (int i = start; i < end; i++) if (text[i] == c) n++;
            return n;
        }

        /// <summary>Convenience for callers that want the bare text, for example to decide whether a block is worth rendering.</summary>
        public static string PlainText(IEnumerable<MdInline> inlines)
        {
            StringBuilder sb = new StringBuilder();
            foreach (MdInline inline in inlines)
            {
                // Links and styled runs contribute only their visible text. A link's url is never
                // included.
                if (inline is MdText t) sb.Append(t.Text);
                else if (inline is MdCode c) sb.Append(c.Text);
                else if (inline is MdBreak) sb.Append('\n');
                else if (inline is MdStyled s) sb.Append(PlainText(s.Children));
                else if (inline is MdLinkInline link) sb.Append(PlainText(link.Children));
            }
            return sb.ToString();
        }
        #endregion
    }
}
