/*
 * Builds the column list an End of Candle form requests: a fixed base set, plus position-in-range
 * and relative-volume columns when the form's kind allows them. Each column is then overlaid with
 * any server grid setting for the END_OF_CANDLE form type. CodesOf reduces such a list to its
 * internal codes, keeping their order.
 */
using System.Collections.Generic;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>The columns each End of Candle subscriber is given.  The relative range columns are withheld from the
    /// form that cannot use them.</summary>
    public static class EocColumns
    {
        public const string TimeCode = "D_Time";
        public const string SymbolCode = "D_Symbol";
        public const string RangeCode = "RD";
        public const string FormType = "END_OF_CANDLE";

        /// <summary>The columns one form asks the server for, in the order the server owes them back.</summary>
        public static IList<ColumnInfo> For(EocKind kind)
        {
            var columns = new List<ColumnInfo>
            {
                Column("TIME", TimeCode, "Time", "", "YYYY-MM-DD HH:MM:SS TT"),
                Column("symbol", SymbolCode, "Symbol", "", "SymbolXX"),
                Column("entry", "Entry", "Entry", "p", "$1,234.56"),
                Column("stop", "Stop", "Stop", "p", "$1,234.56"),
                Column("prev_close", "prev_close", "Previous Close", "p", "$1,234.56"),
                Column("tvol", "tvol", "Today's Volume", "0", "1,234,567,890"),
                Column("advol", "advol", "Average Daily Volume", "0", "1,234,567,890"),
                Column("volPercent", "volPercent", "Volume Percent", "2", "1,234.56"),
            };
            // A null kind is treated like one with range columns, so both extra columns are added.
            if (kind == null || kind.HasRangeColumns)
            {
                columns.Add(Column(RangeCode, RangeCode, "Position in Range", "1", "100.0", "%R"));
                columns.Add(Column("rel_vol", "rel_vol", "Relative Volume", "2", "123.45"));
            }
            // Settings are applied after every column exists, so the range columns get the same
            // overrides as the base ones.
            columns.ForEach(ApplyServerSetting);
            return columns;
        }

        /// <summary>Lets the server's End of Candle settings draw a column on this form too: its width, its display name
        /// and its format.</summary>
        private static void ApplyServerSetting(ColumnInfo column)
        {
            // Looked up by form type and internal code; with no setting, the column keeps the
            // values Column gave it.
            DataGridColumnSetting setting = GlobalDataSettings.GetDataGridColumnSetting(FormType, column.InternalCode);
            if (setting == null)
                return;
            // Widths and text replace the defaults only when set (positive or non-null), but fill
            // mode and maximum width are always copied from the setting.
            if (setting.PreferredWidth > 0)
                column.PreferredWidth = setting.PreferredWidth;
            if (setting.MinimumWidth > 0)
                column.MinimumWidth = setting.MinimumWidth;
            if (setting.Format != null)
                column.Format = setting.Format;
            if (setting.DisplayName != null)
                column.Description = setting.DisplayName;
            column.FillMode = setting.FillMode;
            column.MaximumWidth = setting.MaximumWidth;
        }

        /// <summary>
        /// The result follows the input order, so codes line up with the columns For returned.
        /// </summary>
        public static List<string> CodesOf(IEnumerable<ColumnInfo> columns)
        {
            var codes = new List<string>();
            foreach (var column in columns)
                codes.Add(column.InternalCode);
            return codes;
        }

        /// <summary>
        /// Every column gets a text header; graphics defaults to empty, and only the range column
        /// passes one.
        /// </summary>
        private static ColumnInfo Column(string wire, string code, string description, string format, string sizeHint, string graphics = "")
        {
            return new ColumnInfo
            {
                TextHeader = true,
                WireName = wire,
                InternalCode = code,
                Description = description,
                SizeHint = sizeHint,
                Format = format,
                Graphics = graphics,
            };
        }
    }
}
