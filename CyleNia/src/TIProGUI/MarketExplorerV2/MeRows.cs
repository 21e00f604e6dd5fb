/*
 * Converts server batches of CSV into row dictionaries, folds each batch into the rows already
 * held, and formats held rows for the grid. Read turns bytes or text into RowData keyed by header.
 * Merge combines held and received lists using KeyOf, the same symbol-and-start-time key that
 * Build stamps on each grid row. SymbolCount and Build then work from the merged list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using LumenWorks.Framework.IO.Csv;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    // The rows as they come off the server, and the rows shown.
    public static class MeRows
    {
        public static List<RowData> Read(byte[] body, out string problem)
        {
            // A null body reads as empty text, giving no rows and no problem.
            return Read(body == null ? "" : Encoding.UTF8.GetString(body), out problem);
        }

        public static List<RowData> Read(string csv, out string problem)
        {
            problem = null;
            var rows = new List<RowData>();
            if (string.IsNullOrWhiteSpace(csv))
                return rows;
            try
            {
                using (TextReader reader = new StringReader(csv))
                using (var table = new CsvReader(reader, true) { MissingFieldAction = MissingFieldAction.ReplaceByEmpty })
                {
                    // The first record is taken as headers and each value is stored under its
                    // header name; short records get empty strings for missing fields.
                    string[] headers = table.GetFieldHeaders();
                    while (table.ReadNextRecord())
                    {
                        var row = new RowData();
                        foreach (string header in headers)
                            row.Data[header] = table[header];
                        rows.Add(row);
                    }
                }
            }
            catch (MalformedCsvException e)
            {
                // Rows read before the bad record are still returned alongside the message, so
                // callers must check problem to tell a full read from a partial one.
                problem = e.Message;
            }
            return rows;
        }

        // Symbol and signal time, so two rows for the same symbol stay apart.
        public static string KeyOf(RowData row)
        {
            return CommonAlertFields.GetSymbol(row, "") + "|" + row.GetAsString("start_time", "");
        }

        // A new batch overwrites the rows it resends, adds the rest and drops held
        // rows whose symbol it no longer names. With replaceAll it stands alone.
        public static List<RowData> Merge(IList<RowData> held, IList<RowData> received, bool replaceAll)
        {
            if (replaceAll || held == null || held.Count == 0)
                return received.ToList();
            // Example: held A@1, B@1 and received A@1 (new), C@2 gives symbols A and C, so B@1 is
            // dropped, A@1 is replaced in place and C@2 is appended, giving A@1 (new), C@2.
            var symbols = new HashSet<string>(received.Select(row => CommonAlertFields.GetSymbol(row, "") ?? ""), StringComparer.Ordinal);
            var merged = held.Where(row => symbols.Contains(CommonAlertFields.GetSymbol(row, "") ?? "")).ToList();
            var index = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < merged.Count; i++)
            {
                string key = KeyOf(merged[i]);
                // If held rows share a key, only the first is recorded and replaced; later ones
                // stay as they were.
                if (!index.ContainsKey(key))
                    index[key] = i;
            }
            foreach (RowData row in received)
            {
                if (index.TryGetValue(KeyOf(row), out int at))
                    merged[at] = row;
                else
                    merged.Add(row);
            }
            return merged;
        }

        // Counted per symbol, since the same symbol may come back in more than
        // one row.
        public static int SymbolCount(IEnumerable<RowData> rows)
        {
            // Case is ignored here, so aapl and AAPL count as one symbol.
            return rows.Select(row => CommonAlertFields.GetSymbol(row, "") ?? "")
                .Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }

        public static List<AlertRowV2> Build(IList<RowData> data, IList<ColumnInfo> columns, MeCellFormatter formatter)
        {
            var rows = new List<AlertRowV2>(data.Count);
            foreach (RowData row in data)
            {
                var cells = new string[columns.Count];
                for (int i = 0; i < cells.Length; i++)
                    cells[i] = formatter.Format(columns[i], row);
                // Key matches the one Merge uses, so a row keeps its identity across batches.
                rows.Add(new AlertRowV2
                {
                    Cells = cells,
                    Source = row,
                    Symbol = CommonAlertFields.GetSymbol(row, ""),
                    Exchange = CommonAlertFields.GetExchange(row, ""),
                    Direction = AlertColorType.NOT_SET,
                    Key = KeyOf(row),
                });
            }
            return rows;
        }
    }
}
