using System;

namespace CyleNia.TIProGUI.FormulaEditorV2
{
    /// <summary>Where, in the editor's own text, the error the check reported lies.</summary>
    public struct ErrorSpan
    {
        public int Start;
        public int Length;

        public ErrorSpan(int start, int length)
        {
            Start = start;
            Length = length;
        }
    }

    /// <summary>
    /// The rules a formula's text follows.
    /// </summary>
    public static class FormulaTextRules
    {
        /// <summary>
        /// <c>null</c> when the location says nothing; otherwise the token to mark — a bracketed
        /// name to the brackets, an identifier to its last character, a lone symbol alone.
        /// </summary>
        public static ErrorSpan? SpanFor(string source, int location)
        {
            if (location < 0 || source == null) return null;
            int start = Math.Min(location, source.Length);
            // A location at or past the end gives an empty span at the end.
            if (start >= source.Length) return new ErrorSpan(source.Length, 0);

            char c = source[start];
            int end = start;
            if (c == '[')
            {
                end = start + 1;
                while (end < source.Length && source[end] != ']' && !IsLineBreak(source[end])) end++;
                // A closing bracket is included, so "[Bid] + 1" at 0 gives start 0, length 5.
                if (end < source.Length && source[end] == ']') end++;
            }
            else if (char.IsLetterOrDigit(c) || c == '_')
            {
                // Dots count after the first character, so "a.b" is marked whole.
                while (end < source.Length && (char.IsLetterOrDigit(source[end]) || source[end] == '_' || source[end] == '.'))
                {
                    end++;
                }
            }
            else if (IsLineBreak(c) || char.IsWhiteSpace(c))
            {
                end = start;   // the location names no character
            }
            else
            {
                end = start + 1;
            }
            return new ErrorSpan(start, end - start);
        }

        static bool IsLineBreak(char c)
        { return c == '\r' || c == '\n'; }

        public static string NormalizeBreaks(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            if (text.IndexOf('\r') < 0 && text.IndexOf('\n') < 0) return text;   // the common case
            // "\r\n" must become "\n" first, or it would turn into two breaks; "a\rb\nc\r\n" gives
            // "a\r\nb\r\nc\r\n".
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n");
        }

        /// <summary>
        /// Splits the text into what comes before, inside and after the selection.
        /// </summary>
        public static void SplitAtSelection(string text, int selectionStart, int selectionLength,
            out string before, out string selection, out string after)
        {
            text = text ?? "";
            // Clamping keeps Substring in range: "abc" with start 2 and length 5 gives "ab", "c"
            // and "".
            int vStart = Math.Max(0, Math.Min(selectionStart, text.Length));
            int vEnd = Math.Max(0, Math.Min(selectionLength, text.Length - vStart));
            before = text.Substring(0, vStart);
            selection = text.Substring(vStart, vEnd);
            after = text.Substring(vStart + vEnd);
        }
    }
}
