using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>
    /// RowData -> AlertRowV2, with the cells formatted per column and the
    /// side's colors applied.
    /// </summary>
    public static class EocRows
    {
        public static List<AlertRowV2> Build(
            IList<RowData> data,
            IList<ColumnInfo> columns,
            AlertCellFormatter formatter,
            EocKind kind)
        {
            // One AlertRowV2 per input row, in the same order; cells follow the columns list index
            // for index.
            var rows = new List<AlertRowV2>(data.Count);
            foreach (var row in data)
            {
                var cells = new string[columns.Count];
                for (var i = 0; i < cells.Length; i++)
                    cells[i] = formatter.Format(columns[i], row);

                var alertRow = new AlertRowV2
                {
                    Cells = cells,
                    Source = row,
                    Symbol = CommonAlertFields.GetSymbol(row, ""),
                    Exchange = CommonAlertFields.GetExchange(row, ""),
                    AlertName = kind.SideName,
                    // The stream sends no direction; the row's look is keyed
                    // on the side instead.
                    Direction = AlertColorType.Neutral,
                };
                // The colors go on after the row's fields are set, and every row in a batch gets
                // the same side colors.
                EocRowLook.Apply(alertRow, kind.Side);
                rows.Add(alertRow);
            }

            return rows;
        }
    }
}
