/*
 * Places a count of cells in a column-major grid: Columns picks how many columns fit, Rows and
 * Cell place each index, and IndexAt maps a grid position back to its index.
 */
using System;
namespace CyleNia.TIProGUI.ChartV2
{
    public static class StockPanelLayout
    {
        /// <summary>
        /// Evens out the grid: with 5 cells and room for 4 columns, rows become 2 and columns 3,
        /// which fills 3+2 rather than 4+1.
        /// </summary>
        public static int Columns(double width, int count, double minColumn)
        {
            if (count <= 0) return 1;
            int fit = minColumn <= 0 ? count : (int)Math.Floor(Math.Max(0, width) / minColumn);
            fit = Math.Max(1, Math.Min(count, fit));
            int rows = (int)Math.Ceiling(count / (double)fit);
            return (int)Math.Ceiling(count / (double)rows);
        }

        public static int Rows(int count, int columns)
        {
            return count <= 0 ? 0 : (int)Math.Ceiling(count / (double)Math.Max(1, columns));
        }

        public static void Cell(int index, int rows, out int column, out int row)
        {
            rows = Math.Max(1, rows);
            column = index / rows;      // column-major
            row = index % rows;
        }

        public static int IndexAt(int column, int row, int rows, int count)
        {
            int index = column * Math.Max(1, rows) + row;
            // Returns -1 for a row outside the grid or for a slot past the last cell in a short
            // final column.
            return row < 0 || row >= rows || index < 0 || index >= count ? -1 : index;
        }
    }
}
