/*
 * A menu item that carries a column's internal code and ColumnInfo, and when clicked raises its
 * own OnClick event with that code. The parameterless constructor attaches no click handler, so
 * only items built with the three-argument constructor raise OnClick.
 */
using System;
using System.Windows.Forms;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public class TIContentMenuItem : ToolStripMenuItem
    {
        public ColumnInfo _columnInfo;
        public string _internalCode;
        public event TIContextMenuItemClicked OnClick;

        public TIContentMenuItem()
            : base()
        { }

        public TIContentMenuItem(string internalCode, string text, ColumnInfo columnInfo)
            : base()
        {
            _internalCode = internalCode;
            _columnInfo = columnInfo;
            Text = text;
            Click += TIContentMenuItem_Click;
        }

        public ColumnInfo ColumnInfo
        {
            get
            {
                return _columnInfo;
            }
            set
            {
                _columnInfo = value;
            }
        }

        private void TIContentMenuItem_Click(Object sender, EventArgs e)
        {
            if (OnClick != null)
                OnClick(_internalCode);
        }
    }

}
