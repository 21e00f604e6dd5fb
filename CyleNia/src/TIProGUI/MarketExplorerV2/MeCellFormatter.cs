using System;
using System.Globalization;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    // Turns column content into text, leaving all but the date columns to the
    // alert formatter.
    public sealed class MeCellFormatter
    {
        private readonly AlertCellFormatter _inner;

        public MeCellFormatter(GeneralInfo info)
        {
            _inner = new AlertCellFormatter(info);
        }

        public string Format(ColumnInfo column, RowData row)
        {
            // Date columns come in the server's own time format and are decoded
            // here; text that can't be decoded is shown as it came.
            if (column.Format == "shortdate" || column.Format == "OptimizedDate")
            {
                string text = row.GetAsString(column.WireName, "") ?? "";
                DateTime? when = ServerFormats.DecodeServerTime(text);
                // The date is shown in the user's culture, in short date form.
                return when.HasValue ? when.Value.ToString("d", CultureInfo.CurrentCulture) : text;
            }
            return _inner.Format(column, row);
        }
    }
}
