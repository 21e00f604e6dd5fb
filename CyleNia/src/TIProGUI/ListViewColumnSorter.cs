using System.Collections;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// IComparer for ListView.ListViewItemSorter. It compares the text of one subitem column
    /// case-insensitively, so numbers sort as text, e.g. "10" before "9".
    /// </summary>
    public class ListViewColumnSorter : IComparer
    {
        private int ColumnToSort;
        private SortOrder OrderOfSort;
        private CaseInsensitiveComparer ObjectCompare;

        public ListViewColumnSorter()
        {
            // Initialize the column to '0', which is the first column
            ColumnToSort = 0;

            // Initialize the sort order to 'none'
            OrderOfSort = SortOrder.None;

            // Initialize the CaseInsensitiveComparer object
            ObjectCompare = new CaseInsensitiveComparer();

        }

        /// <summary>
        /// The order None makes every pair equal, so no reordering is imposed. Both items need at
        /// least ColumnToSort+1 subitems, or the index throws.
        /// </summary>
        public int Compare(object x, object y)
        {
            int compareResult;
            ListViewItem listviewX, listviewY;

            // Cast the objects to be compared to ListViewItem objects
            listviewX = (ListViewItem)x;
            listviewY = (ListViewItem)y;

            // Compare the two items
            compareResult = ObjectCompare.Compare(listviewX.SubItems[ColumnToSort].Text, listviewY.SubItems[ColumnToSort].Text);

            // Calculate correct return value based on object comparison
            if (OrderOfSort == SortOrder.Ascending)
            {
                // Ascending sort is selected, return normal result of comparison
                return compareResult;
            }
            else if (OrderOfSort == SortOrder.Descending)
            {
                // Descending sort is selected, return negative result of compare
                return (-compareResult);
            }
            else
            {
                // Return '0' to indicate they are equal
                return 0;
            }
        }
        public int SortColumn
        {
            set
            {
                ColumnToSort = value;
            }
            get
            {
                return ColumnToSort;
            }
        }

        public SortOrder Order
        {
            set
            {
                OrderOfSort = value;
            }
            get
            {
                return OrderOfSort;
            }
        }
        /// <summary>
        /// Clicking the sorted column again flips its direction; a new column starts ascending. The
        /// list is sorted only if this sorter is its ListViewItemSorter.
        /// </summary>
        public void Sort(ListView sourceList, int columnNumber)
        {
            // Determine if clicked column is already the column that is being sorted.
            if (columnNumber == SortColumn)
            {
                // Reverse the current sort direction for this column.
                if (Order == SortOrder.Ascending)
                {
                    Order = SortOrder.Descending;
                }
                else
                {
                    Order = SortOrder.Ascending;
                }
            }
            else
            {
                // Set the column number that is to be sorted; default to ascending.
                SortColumn = columnNumber;
                Order = SortOrder.Ascending;
            }

            // Perform the sort with these new sort options.
            sourceList.Sort();
        }
    }
}
