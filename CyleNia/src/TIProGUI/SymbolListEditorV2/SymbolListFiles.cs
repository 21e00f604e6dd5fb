using System;
using System.Collections.Generic;
using System.IO;

namespace CyleNia.TIProGUI.SymbolListEditorV2
{
    /// <summary>
    /// The files a symbol list is saved to and read from: a CSV or plain text.
    /// </summary>
    public static class SymbolListFiles
    {
        /// <summary>
        /// A symbol list out of a CSV or a text file, by the same rules a paste follows,
        /// with a header line dropped.
        /// </summary>
        public static SymbolParseResult Read(string path)
        {
            // Reads the whole file into memory; lets file and IO exceptions propagate to the
            // caller.
            return SymbolListText.Parse(File.ReadAllText(path), dropHeader: true);
        }

        /// <summary>The list as one symbol to a line.</summary>
        public static void Write(string path, IEnumerable<string> symbols)
        {
            // Ends with a newline so the last symbol line is terminated.
            File.WriteAllText(path, SymbolListText.ToLines(symbols) + Environment.NewLine);
        }

        /// <summary>
        /// What a saved list is called when its name has to become a file name.
        /// </summary>
        public static string FileNameFor(string listName)
        {
            string name = string.IsNullOrWhiteSpace(listName) ? "Symbol list" : listName.Trim();
            // Each character Windows refuses in a file name becomes a hyphen, so "A/B" gives
            // "A-B".
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '-');
            return name;
        }
    }
}
