using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The alert type column of the classic alert grids: the alert's icon from the image cache,
    /// centered, with the type code as the tooltip. An icon still downloading is drawn when the
    /// grid next repaints.
    /// </summary>
    public class AlertTypeCell : DataGridViewTextBoxCell
    {
        protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle,
            TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
        {
            // The type code is the tooltip and accessible text; the icon is painted over it.
            RowData row = RowAt(DataGridView, rowIndex);
            return row == null ? "" : CommonAlertFields.GetAlertType(row, "");
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
            DataGridViewElementStates cellState, object value, object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // The background and borders as usual, without the text.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, "", errorText, cellStyle,
                advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);
            Column column = OwningColumn as Column;
            string code = formattedValue as string;
            if (column == null || column.ImageCacheManager == null || string.IsNullOrEmpty(code))
                return;
            Image icon = column.ImageCacheManager.GetAlert(code, false);
            if (icon == null)
                return;
            int size = System.Math.Min(icon.Height, System.Math.Max(1, cellBounds.Height - 2));
            int width = icon.Height == 0 ? size : icon.Width * size / icon.Height;
            graphics.DrawImage(icon, cellBounds.Left + (cellBounds.Width - width) / 2,
                cellBounds.Top + (cellBounds.Height - size) / 2, width, size);
        }

        internal static RowData RowAt(DataGridView grid, int rowIndex)
        {
            BindingList<RowData> rows = grid == null ? null : grid.DataSource as BindingList<RowData>;
            return rows == null || rowIndex < 0 || rowIndex >= rows.Count ? null : rows[rowIndex];
        }
    }

    /// <summary>
    /// The quality column of the classic alert grids: the alert's quality as the server words it.
    /// </summary>
    public class AlertQualityCell : DataCell
    {
        public AlertQualityCell() { }

        public AlertQualityCell(ColumnInfo columnInfo, IConnectionMaster connectionMaster)
            : base(columnInfo, GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager))
        {
        }

        protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle,
            TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
        {
            RowData row = AlertTypeCell.RowAt(DataGridView, rowIndex);
            string quality = row == null ? "" : CommonAlertFields.GetQualityString(row, "");
            return quality != "" ? quality
                : base.GetFormattedValue(value, rowIndex, ref cellStyle, valueTypeConverter, formattedValueTypeConverter, context);
        }
    }

    /// <summary>
    /// The description column of the classic alert grids: the alert's description written from
    /// its template (DescriptionFormatter), or the server's own text when there is none.
    /// </summary>
    public class DescriptionCell : DataCell
    {
        private DescriptionFormatter _formatter;

        public DescriptionCell() { }

        public DescriptionCell(ColumnInfo columnInfo, IConnectionMaster connectionMaster, DescriptionFormatter formatter)
            : base(columnInfo, GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager))
        {
            _formatter = formatter;
        }

        protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle,
            TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
        {
            RowData row = AlertTypeCell.RowAt(DataGridView, rowIndex);
            string text = row == null || _formatter == null ? "" : _formatter.FormatAltDescription(row);
            return !string.IsNullOrEmpty(text) ? text
                : base.GetFormattedValue(value, rowIndex, ref cellStyle, valueTypeConverter, formattedValueTypeConverter, context);
        }

        public override object Clone()
        {
            DescriptionCell copy = (DescriptionCell)base.Clone();
            copy._formatter = _formatter;
            return copy;
        }
    }
}
