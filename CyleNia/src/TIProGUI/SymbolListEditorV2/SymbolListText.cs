using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CyleNia.TIProGUI.SymbolListEditorV2
{
    public sealed class SymbolParseResult
    {
        public readonly List<string> Symbols = new List<string>();
        public readonly List<string> Rejected = new List<string>();
        public int RejectedCount;
        public int Repeats;
    }

    /// <summary>
    /// Turning pasted text into symbols (and back again).
    ///
    /// Spaces, commas, semicolons and bars all separate symbols, so a paste with two
    /// symbols on a line comes back as two. The rules here are deliberately a little
    /// more generous than a strict ticker so that lists of indexes and other odd
    /// symbols still paste.
    /// </summary>
    public static class SymbolListText
    {
        private static readonly char[] Edge = { '"', '\'', '(', ')', '[', ']', '{', '}', '<', '>', '*', '`' };

        private static readonly string[] HeaderWords =
        {
            "symbol", "symbols", "ticker", "tickers", "ticker symbol", "stock", "stocks"
        };

        /// <summary>
        /// How symbols are sorted for reading. Ordinal, so "A-B" comes before "AA".
        /// </summary>
        public static readonly IComparer<string> Order = StringComparer.Ordinal;

        public const int MaxSymbolLength = 20;

        /// <summary>Only a sample of the rejected pieces is kept; all of them are counted.</summary>
        public const int MaxRejectedKept = 50;

        /// <summary>
        /// What one saved list is allowed to weigh: symbols joined with a comma.
        /// </summary>
        public const int ServerPayloadLimit = 200000;

        /// <summary>
        /// One piece of pasted text → a symbol, or null if it cannot be one.
        /// </summary>
        public static string Normalize(string piece)
        {
            if (piece == null)
                return null;

            // Quotes, brackets and stray marks around a piece are stripped before anything else,
            // and a trailing full stop or colon is dropped, so "(AAPL)." and "AAPL:" both come out
            // as AAPL.
            string text = piece.Trim().Trim(Edge).Trim().TrimEnd('.', ':');
            int listing = text.LastIndexOf(':');
            // SNAPSHOT:AAPL → AAPL, but Class:0-10% and unprotected:F147 are not a market.
            if (listing > 0 && listing < text.Length - 1 && text.Take(listing).All(char.IsLetter))
                text = text.Substring(listing + 1);
            // Upper case comes after the prefix is cut, so "nasdaq:msft" becomes MSFT and IsSymbol
            // only ever sees upper-case letters.
            text = text.ToUpperInvariant();

            return IsSymbol(text) ? text : null;
        }

        /// <summary>Letters first, then whatever else a ticker ever carries.</summary>
        public static bool IsSymbol(string text)
        {
            // Null, empty and anything over 20 characters are never symbols.
            if (string.IsNullOrEmpty(text) || text.Length > MaxSymbolLength)
                return false;
            bool hasLetter = false;
            foreach (char c in text)
            {
                if (c >= 'A' && c <= 'Z') { hasLetter = true; continue; }
                if (c >= '0' && c <= '9') continue;
                // Only these seven marks may appear beside A-Z and 0-9; a lower-case letter or a
                // space fails here.
                if (c != '.' && c != '-' && c != '$' && c != '^' && c != '/' && c != '=' && c != '_')
                    return false;
            }
            // A ticker has letters, except the odd index, which is all digits behind a $ or ^.
            return hasLetter || text[0] == '$' || text[0] == '^';
        }

        private static bool IsSeparator(char c)
        {
            // Zero-width space, byte-order mark and non-breaking space count as separators as
            // well, so text copied from web pages and files with a BOM still splits cleanly.
            return char.IsWhiteSpace(c) || c == ',' || c == ';' || c == '|'
                || c == '\u200B' || c == '\uFEFF' || c == '\u00A0';
        }

        // ---------------------------------------------------------------- Parsing

        /// <summary>
        /// Text from a spreadsheet is not a list in the way a person wrote one: one column
        /// is the symbol, the rest is other data. So once there is a delimiter and a
        /// "Symbol" title, that title's column is taken and nothing else.
        /// </summary>
        public static SymbolParseResult Parse(string text, bool dropHeader = false)
        {
            var result = new SymbolParseResult();
            if (string.IsNullOrEmpty(text))
                return result;

            // Repeats are counted against symbols already taken in this one parse only, not
            // against any list.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // Keeps the rejected sample free of duplicates; the count still includes every
            // rejection.
            var seenRejected = new HashSet<string>(StringComparer.Ordinal);
            // Windows, Unix and old Mac line endings all become one break, so a "\r\n" never
            // leaves an empty line or a stray "\r" behind.
            string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');

            char delimiter = ',';
            int symbolColumn = -1;
            // Column mode is tried only when a header may be dropped; a plain paste is always read
            // as loose text.
            int titleLine = dropHeader ? FindTable(lines, out delimiter, out symbolColumn) : -1;

            if (titleLine >= 0)
            {
                for (int i = titleLine + 1; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i]))
                        continue;
                    var fields = SplitFields(lines[i], delimiter);
                    // Short rows that have no symbol column, and blank cells, are skipped without
                    // being counted as rejected.
                    if (symbolColumn < fields.Count && !string.IsNullOrWhiteSpace(fields[symbolColumn]))
                        Take(fields[symbolColumn], result, seen, seenRejected);
                }
                return result;
            }

            // Loose text: whatever the person pasted across spaces, commas and lines.
            bool isFirst = true;
            // Only the first line with any text can be a header.
            foreach (string line in lines)
            {
                var pieces = Pieces(line);
                if (pieces.Count == 0)
                    continue;
                // The header check applies only to the first line with pieces; a "Symbol" further
                // down is read as a piece like any other.
                if (isFirst)
                {
                    isFirst = false;
                    // A single header word in front of a single column.
                    if (dropHeader && HeaderWords.Contains(pieces[0].ToLowerInvariant()))
                        continue;
                    // A two-word header such as "Ticker Symbol".
                    if (dropHeader && pieces.Count >= 2 && HeaderWords.Contains((pieces[0] + " " + pieces[1]).ToLowerInvariant()))
                        continue;
                }
                foreach (string piece in pieces)
                    Take(piece, result, seen, seenRejected);
            }
            return result;
        }

        private static void Take(string piece, SymbolParseResult result, HashSet<string> seen, HashSet<string> seenRejected)
        {
            string symbol = Normalize(piece);
            if (symbol == null)
            {
                result.RejectedCount++;
                // The raw piece is kept, not its normalized form, so the report shows what the
                // person actually pasted.
                if (result.Rejected.Count < MaxRejectedKept && seenRejected.Add(piece))
                    result.Rejected.Add(piece);
                return;
            }
            if (seen.Add(symbol))
                result.Symbols.Add(symbol);
            else
                result.Repeats++;
        }

        /// <summary>
        /// The line that names the columns, and which column the symbols are in. Only the
        /// first non-empty line is considered, and it must contain the delimiter.
        /// </summary>
        private static int FindTable(string[] lines, out char delimiter, out int column)
        {
            delimiter = ',';
            column = -1;
            for (int i = 0; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]))
                    continue;
                // A tab anywhere in the first line makes it tab-separated; otherwise comma is
                // assumed.
                delimiter = lines[i].Contains('\t') ? '\t' : ',';
                // A first line without the delimiter means the text is not a table at all.
                if (!lines[i].Contains(delimiter))
                    return -1;
                var fields = SplitFields(lines[i], delimiter);
                for (int c = 0; c < fields.Count; c++)
                {
                    if (HeaderWords.Contains(fields[c].Trim().ToLowerInvariant()))
                    {
                        column = c;
                        return i;
                    }
                }
                // Only the first non-empty line is looked at; if it has no header word, the text
                // is read as loose text.
                return -1;
            }
            return -1;
        }

        /// <summary>One line cut on its delimiter, with quoted pieces kept whole.</summary>
        private static List<string> SplitFields(string line, char delimiter)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            foreach (char c in line)
            {
                // Quote marks toggle quoting and are dropped; a doubled quote inside a field is
                // not kept as a literal quote.
                if (c == '"') { quoted = !quoted; continue; }
                if (c == delimiter && !quoted) { fields.Add(current.ToString()); current.Clear(); continue; }
                current.Append(c);
            }
            // The last field is always added, so "A,B," gives three fields, the last empty.
            fields.Add(current.ToString());
            return fields;
        }

        private static List<string> Pieces(string line)
        {
            var pieces = new List<string>();
            var current = new StringBuilder();
            foreach (char c in line)
            {
                if (IsSeparator(c))
                {
                    if (current.Length > 0) { pieces.Add(current.ToString()); current.Clear(); }
                    continue;
                }
                current.Append(c);
            }
            if (current.Length > 0)
                pieces.Add(current.ToString());
            return pieces;
        }

        // ---------------------------------------------------------------- Writing

        /// <summary>The list as one symbol to a line, sorted.</summary>
        public static string ToLines(IEnumerable<string> symbols)
        {
            // Blanks are dropped and the rest trimmed, but nothing is deduplicated here.
            var sorted = new List<string>(symbols.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim()));
            sorted.Sort(Order);
            return string.Join(Environment.NewLine, sorted);
        }

        /// <summary>
        /// What the list will weigh when the symbols are joined with commas.
        /// </summary>
        public static int PayloadLength(IEnumerable<string> symbols)
        {
            long length = 0;
            foreach (string symbol in symbols)
                length += (symbol == null ? 0 : symbol.Length) + 1;
            // The count is kept in a long and capped, so a huge list compares over the limit
            // instead of wrapping negative.
            return length > int.MaxValue ? int.MaxValue : (int)length;
        }

        public static bool FitsOnServer(IEnumerable<string> symbols)
        {
            return PayloadLength(symbols) <= ServerPayloadLimit;
        }

        /// <summary>
        /// Roughly how many symbols of this length fit in one list — an estimate, never a
        /// hard rule, because it depends on how long the symbols are. Two characters is
        /// the smallest a symbol plus its comma can be.
        /// </summary>
        public static int RoughCapacity(IReadOnlyCollection<string> symbols)
        {
            if (symbols == null || symbols.Count == 0)
                return ServerPayloadLimit / 6;
            double average = (double)PayloadLength(symbols) / symbols.Count;
            // Floor of 2 keeps the divisor from dropping under one character plus comma; an
            // average of 5 gives 40000.
            return (int)(ServerPayloadLimit / Math.Max(2.0, average));
        }

        /// <summary>"Added 3 symbols · 2 were already in the list · 1 piece is not a symbol (12345)"</summary>
        public static string AddedSummary(int added, int already, SymbolParseResult parsed)
        {
            var parts = new List<string>();
            parts.Add(added == 0 ? "Nothing new to add" : "Added " + Count(added, "symbol"));
            if (already > 0)
                parts.Add(already == 1 ? "1 was already in the list" : already.ToString("N0", CultureInfo.CurrentCulture) + " were already in the list");
            if (parsed != null && parsed.RejectedCount > 0)
            {
                // Only three rejected pieces are quoted; the ellipsis appears when more were kept.
                string shown = string.Join(", ", parsed.Rejected.Take(3));
                parts.Add(parsed.RejectedCount == 1
                    ? "1 piece is not a symbol (" + shown + ")"
                    : parsed.RejectedCount.ToString("N0", CultureInfo.CurrentCulture) + " pieces are not symbols (" + shown + (parsed.Rejected.Count > 3 ? ", …" : "") + ")");
            }
            return string.Join(" · ", parts);
        }

        public static string Count(int n, string noun)
        {
            return n.ToString("N0", CultureInfo.CurrentCulture) + " " + noun + (n == 1 ? "" : "s");
        }
    }
}
