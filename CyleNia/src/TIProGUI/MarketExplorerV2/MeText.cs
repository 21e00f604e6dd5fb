/*
 * Builds the short texts the Market Explorer window shows and turns an evidence link into an http
 * or https address, opening it through a replaceable opener. MeExport writes the cells on screen
 * as delimited text: the columns are put in display order, a header line of their shown names
 * comes first, and a cell is quoted only when it holds the separator, a double quote or a line
 * break.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using CyleNia.TIProGUI.SymbolPlus;
using AlertRowV2 = CyleNia.TIProGUI.AlertV2.AlertRowV2;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    /// <summary>The words the window uses; here so they can be tested.</summary>
    public static class MeText
    {
        public const string Unbound = "Market Explorer";
        public const string ChooseHint = "Choose a Market Explorer window";

        /// <summary>
        /// The counts and the time are added only when rows is known. For example, ("Gappers", 3,
        /// 3, "9:31") gives "Gappers · 3 rows · 9:31", since a symbol count equal to the row count
        /// is dropped, while 2 symbols gives "Gappers · 3 rows · 2 symbols · 9:31".
        /// </summary>
        public static string Summary(string name, int? rows, int symbols, string time)
        {
            var parts = new List<string> { string.IsNullOrWhiteSpace(name) ? Unbound : name };
            if (rows != null)
            {
                parts.Add(rows.Value + (rows.Value == 1 ? " row" : " rows"));
                if (symbols > 0 && symbols != rows.Value) parts.Add(symbols + (symbols == 1 ? " symbol" : " symbols"));
                if (!string.IsNullOrEmpty(time)) parts.Add(time);
            }
            return string.Join(" · ", parts);
        }

        /// <summary>What the empty area says.  It should never be blank.</summary>
        public static string EmptyText(bool windowChosen, bool received)
        {
            if (!windowChosen) return "Choose a window with Windows in the panel";
            if (!received) return "Waiting for the first rows…";
            return "Nothing matches this window right now";
        }

        public static string FileNameFor(string name, string prefix = "")
        {
            var raw = string.IsNullOrWhiteSpace(name) ? Unbound : name;
            // Each character the file system forbids becomes '-', so "A/B" becomes "A-B". The
            // prefix is added unchanged and is not checked.
            var safe = new string(raw.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray()).Trim();
            return prefix + safe;
        }

        /// <summary>The window's evidence link, or null when there isn't a usable web address.</summary>
        public static string WebAddress(string link)
        {
            if (string.IsNullOrWhiteSpace(link)) return null;
            Uri u;
            // Relative or unparsable text fails here. AbsoluteUri returns the parsed, normalised
            // form rather than the text as typed.
            if (!Uri.TryCreate(link.Trim(), UriKind.Absolute, out u)) return null;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
            return u.AbsoluteUri;
        }

        // The system browser.
        private static void OpenInBrowser(string address)
        {
            Process.Start(new ProcessStartInfo(address) { UseShellExecute = true });
        }

        /// <summary>Opens an http/https address.  Does nothing — and says nothing — for anything else.</summary>
        public static bool TryOpen(string link, Action<string> open = null)
        {
            var address = WebAddress(link);
            if (address == null) return false;
            // Passing open lets tests stand in for the browser. Any exception from the opener
            // turns into false instead of reaching the caller.
            try { (open ?? OpenInBrowser)(address); return true; }
            catch (Exception) { return false; }   // no browser, or one cannot be asked
        }
    }

    /// <summary>The plain values on screen, as they would be typed.</summary>
    public static class MeExport
    {
        public static string Delimited(IList<CyleNia.ZenbeLio.ColumnInfo> columns, IList<string> order, IEnumerable<AlertRowV2> rows,
                                       string separator = ",", string newline = "\r\n")
        {
            // shown holds indexes into columns, in display order; both the header and each row are
            // read through them.
            var shown = AlertConfigColumns.DisplayOrder(columns.Select(c => c.InternalCode).ToList(), order ?? new List<string>());
            var sb = new System.Text.StringBuilder();
            sb.Append(string.Join(separator, shown.Select(i => Quote(ColumnNames.Shown(columns[i], columns), separator)))).Append(newline);
            // A row whose Cells array is null or too short gets empty cells, so every line has as
            // many fields as the header.
            foreach (var row in rows)
                sb.Append(string.Join(separator, shown.Select(i => Quote(row.Cells != null && i < row.Cells.Length ? row.Cells[i] : "", separator)))).Append(newline);
            return sb.ToString();
        }

        public static string Quote(string cell, string separator)
        {
            cell = cell ?? "";
            // A null cell is written as empty. For example, say "hi" becomes "say ""hi""" in
            // quotes. The separator test is ordinal, so a separator of several characters also
            // works.
            if (cell.IndexOf(separator, StringComparison.Ordinal) < 0 && cell.IndexOfAny(new[] { '"', '\r', '\n' }) < 0) return cell;
            return "\"" + cell.Replace("\"", "\"\"") + "\"";
        }
    }
}
