using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A ListView whose sorted column shows an arrow in its header (up for ascending, down for
    /// descending). Only one column shows the arrow at a time.
    /// </summary>
    public class ListViewWithColumnArrow : ListView
    {
        private const string UP = " \u25B2";
        private const string DOWN = " \u25BC";
        private int _iconColumn = -1;

        /// <summary>
        /// Puts the arrow on one column of list (normally this list) and takes it off the others.
        /// SortOrder.None only takes the arrows off.
        /// </summary>
        public void ShowHeaderIcon(ListView list, int columnIndex, SortOrder order)
        {
            for (int i = 0; i < list.Columns.Count; i++)
            {
                ColumnHeader column = list.Columns[i];
                string text = column.Text;
                if (text.EndsWith(UP) || text.EndsWith(DOWN))
                    text = text.Substring(0, text.Length - UP.Length);
                if (i == columnIndex && order != SortOrder.None)
                    text += order == SortOrder.Ascending ? UP : DOWN;
                column.Text = text;
            }
            if (list == this)
                _iconColumn = order == SortOrder.None ? -1 : columnIndex;
        }

        /// <summary>
        /// The column that shows the arrow, or -1.
        /// </summary>
        public int getColumnIconIndex()
        {
            return _iconColumn;
        }
    }
}
