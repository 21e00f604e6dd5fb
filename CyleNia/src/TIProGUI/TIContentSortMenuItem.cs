/*
 * A sort menu item that takes its code from the given ColumnInfo and, when clicked, raises a new
 * OnClick passing itself, the code, the ColumnInfo and the sort type. It calls the parameterless
 * base constructor, so the hidden base OnClick never fires.
 */
using System;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public class TIContentSortMenuItem : TIContentMenuItem
    {
        public new event TIContextSortMenuItemClicked OnClick;
        private TopListSortType _sortType = TopListSortType.ServerSort;

        public TIContentSortMenuItem(string text, ColumnInfo columnInfo, TopListSortType sortType)
            : base()
        {
            _internalCode = columnInfo.InternalCode;
            _columnInfo = columnInfo;
            _sortType = sortType;
            Text = text;
            Click += TIContentSortMenuItem_Click;
        }

        private void TIContentSortMenuItem_Click(Object sender, EventArgs e)
        {
            if (OnClick != null)
                OnClick(this, _internalCode, _columnInfo, _sortType);
        }
    }

}
