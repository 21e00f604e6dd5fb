using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    public static class DataGridViewHelper
    {
        /// <summary>
        /// Applies one layout to every DataCell in the grid; other cell types are skipped, and the
        /// grid is invalidated so it repaints with the new layout.
        /// </summary>
        public static void SetSymbolPlusLayout(this DataGridView dataGridView, DataCell.SymbolPlusLayoutType symbolPlusLayoutType)
        { 
            foreach (DataGridViewRow row in dataGridView.Rows)
            { 
                foreach (DataGridViewCell cell in row.Cells)
                {
                    DataCell gridCell = cell as DataCell;

                    if (gridCell != null)
                    {
                       gridCell.SymbolPlusLayout = symbolPlusLayoutType;
                    }
                }
            }

            dataGridView.Invalidate();
        }

        public static void ResetSymbolPlusCompanyLogo(DataGridViewRow dataGridViewRow)
        {

            foreach (DataGridViewCell cell in dataGridViewRow.Cells)
            {
                DataCell gridCell = cell as DataCell;

                // Only symbolplus cells that show a logo are reset; Off and NoLogo layouts have
                // no logo to clear.
                if (gridCell != null && gridCell.ColumnInfo.Format == "symbolplus" && gridCell.SymbolPlusLayout != DataCell.SymbolPlusLayoutType.Off && gridCell.SymbolPlusLayout != DataCell.SymbolPlusLayoutType.NoLogo)
                {
                    gridCell.ResetCompanyLogo();
                }
            }
        }

        public static void ResetAllSymbolPlusCompanyLogos(DataGridView dataGridView)
        {
            foreach (DataGridViewRow row in dataGridView.Rows)
            {
                ResetSymbolPlusCompanyLogo(row);
            }
        }

        public static void SetRowHeight(this DataGridView dataGridView, DataCell.SymbolPlusLayoutType symbolPlusLayout)
        {
            // Rows showing a symbol-plus layout get 2.5 text lines of fixed height; for example, a
            // 13 px "X" gives (13 + 3) * 2.5 = 40 px.
            if (symbolPlusLayout != DataCell.SymbolPlusLayoutType.Off)
            {
                dataGridView.RowTemplate.MinimumHeight = System.Convert.ToInt32(((double)System.Windows.Forms.TextRenderer.MeasureText("X", dataGridView.Font).Height + 3) * 2.5);
                dataGridView.RowTemplate.Height = dataGridView.RowTemplate.MinimumHeight;
                // Auto-sizing is turned off so it cannot shrink rows below the fixed logo height.
                dataGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            }
            else
            {
                // Without a layout, rows are one text line plus 3 px, for example 16 px for a 13
                // px font, and auto-size to their content. Mono's text cell draws its text 3 px
                // inside the border and drops a line that does not fit whole, so there it needs 4.
                int textMargin = System.Type.GetType("Mono.Runtime") != null ? 4 : 3;
                dataGridView.RowTemplate.MinimumHeight = System.Windows.Forms.TextRenderer.MeasureText("X", dataGridView.Font).Height + textMargin;
                dataGridView.RowTemplate.Height = System.Windows.Forms.TextRenderer.MeasureText("X", dataGridView.Font).Height + textMargin;
                dataGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            }

            // The template only affects new rows, so existing rows are resized here.
            foreach (DataGridViewRow row in dataGridView.Rows)
            {
                row.MinimumHeight = dataGridView.RowTemplate.MinimumHeight;
                row.Height = dataGridView.RowTemplate.Height;
            }
        }
    }
}
