namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A grid's selection and scroll position, taken before its rows are replaced and put back
    /// after (TopListForm.SaveCellsSelection / RestoreCellsSelection). Indexes are -1 when there
    /// was none.
    /// </summary>
    public class SavedCellSelection
    {
        public SavedCellSelection(int horizontalOffset, int verticalOffset, int firstColumn, int firstRow,
            int[] selectedRows, int[] selectedCols, int currentRowCell, int currentColCell)
        {
            HorizontalOffset = horizontalOffset;
            VerticalOffset = verticalOffset;
            FirstColumn = firstColumn;
            FirstRow = firstRow;
            SelectedRows = selectedRows;
            SelectedCols = selectedCols;
            CurrentRowCell = currentRowCell;
            CurrentColCell = currentColCell;
        }

        public int HorizontalOffset { get; private set; }
        public int VerticalOffset { get; private set; }
        public int FirstColumn { get; private set; }
        public int FirstRow { get; private set; }

        /// <summary>The row of each selected cell; SelectedCols holds the column at the same index.</summary>
        public int[] SelectedRows { get; private set; }
        public int[] SelectedCols { get; private set; }

        public int CurrentRowCell { get; private set; }
        public int CurrentColCell { get; private set; }
    }
}
