/*
 * A base for read-only grids, each bound to one list. A derived grid adds its columns through
 * AddColumn, binds its list through Bind, and adds menu items through GridContextMenu. The Pinned
 * check box and the Pinned menu item both feed SetPinned, which keeps the Pinned value and sets
 * TopMost on the host window. Save writes each column's name, width, display index and visibility,
 * plus the Pinned value. Restore finds the columns by name again and applies the saved values.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.TIProGUI;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace EvvoTia
{
    /// <summary>
    /// What the Robot's grids share: a read-only grid bound to one of the Robot's lists, with
    /// the columns the grid defines, a "Pinned" option when the grid has a window of its own,
    /// the link channel, and the column widths and order saved with the layout.
    /// </summary>
    public class RobotGrid : UserControl, IRobotSaveable, IHaveGrids, ICanRefreshNow, ISymbolLinkingChannel
    {
        protected readonly IConnectionMaster _connectionMaster;
        protected readonly DataGridView _grid;
        private readonly CheckBox _pinnedCheckBox;
        private readonly ContextMenuStrip _contextMenu;
        private readonly ToolStripMenuItem _pinnedMenuItem;
        /// <summary>
        /// Starts on the default channel. SetLinkChannel and GetLinkChannel only store and return
        /// this value.
        /// </summary>
        private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        private Form _parentForm;

        public RobotGrid(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;
            // AutoGenerateColumns is off, so the grid shows only columns added through AddColumn.
            // AllowUserToOrderColumns lets the user drag columns, which changes the DisplayIndex
            // that Save writes.
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = true,
                AutoGenerateColumns = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = System.Drawing.Color.White
            };
            _pinnedCheckBox = new CheckBox { Text = "Pinned", Dock = DockStyle.Top, Visible = false };
            // Both Pinned controls call SetPinned when their checked state changes. This also
            // happens when Restore sets Checked, so a restored layout pins the window.
            _pinnedCheckBox.CheckedChanged += delegate { SetPinned(_pinnedCheckBox.Checked); };
            _contextMenu = new ContextMenuStrip();
            _pinnedMenuItem = new ToolStripMenuItem("Pinned") { CheckOnClick = true, Visible = false };
            _pinnedMenuItem.CheckedChanged += delegate { SetPinned(_pinnedMenuItem.Checked); };
            _contextMenu.Items.Add(_pinnedMenuItem);
            // Derived grids reach this menu through GridContextMenu. OrdersGrid inserts its Cancel
            // Order item at index 0, above Pinned.
            _grid.ContextMenuStrip = _contextMenu;
            Controls.Add(_grid);
            Controls.Add(_pinnedCheckBox);
        }

        protected ContextMenuStrip GridContextMenu
        {
            get { return _contextMenu; }
        }

        /// <summary>
        /// The column Name is the property name, and Save and Restore match columns by that Name. A
        /// format such as "N2" shows 1234.5 as 1,234.50 in an English culture. The column is
        /// returned so callers can set AutoSizeMode or DisplayIndex on it.
        /// </summary>
        protected DataGridViewTextBoxColumn AddColumn(string property, string header, int width = 80, string format = null)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn
            {
                DataPropertyName = property,
                Name = property,
                HeaderText = header,
                Width = width
            };
            if (format != null)
                column.DefaultCellStyle.Format = format;
            _grid.Columns.Add(column);
            return column;
        }

        protected void Bind(IBindingList list)
        {
            _grid.DataSource = list;
        }

        /// <summary>
        /// The row the user selected, or null.
        /// </summary>
        protected T SelectedItem<T>() where T : class
        {
            // CurrentRow is null when the grid has no rows. The as cast also returns null when the
            // bound item is not a T.
            if (_grid.CurrentRow == null)
                return null;
            return _grid.CurrentRow.DataBoundItem as T;
        }

        /// <summary>
        /// A grid in a window of its own offers a Pinned check box, which keeps the window on top.
        /// </summary>
        public bool UsingPinnedCheckBox
        {
            get { return _pinnedCheckBox.Visible; }
            set { _pinnedCheckBox.Visible = value; }
        }

        /// <summary>
        /// The same as UsingPinnedCheckBox, as a context menu item.
        /// </summary>
        public bool UsingPinnedMenuItem
        {
            get { return _pinnedMenuItem.Visible; }
            set { _pinnedMenuItem.Visible = value; }
        }

        public bool Pinned { get; private set; }

        /// <summary>
        /// Pinned is recorded even when no window is found. FindForm is the fallback when
        /// SetParentForm was never called. A Robot window is never made TopMost.
        /// </summary>
        private void SetPinned(bool pinned)
        {
            Pinned = pinned;
            Form form = _parentForm ?? FindForm();
            if (form != null && !(form is Robot))
                form.TopMost = pinned;
        }

        public void SetParentForm(Form parentForm)
        {
            _parentForm = parentForm;
        }

        public void SetLinkChannel(string linkChannel)
        {
            _linkChannel = linkChannel;
        }

        public string GetLinkChannel()
        {
            return _linkChannel;
        }

        public List<DataGridView> DataGrids
        {
            // A new list is built on each call, holding this grid's single DataGridView.
            get { return new List<DataGridView> { _grid }; }
        }

        public void RefreshNow()
        {
            // Only repaints the grid; the binding and data are not touched.
            _grid.Invalidate();
        }

        /// <summary>
        /// Saves each column's place, width and visibility, and the Pinned setting.
        /// </summary>
        public virtual void Save(XmlNode destination)
        {
            // Writes one COLUMN node per column, in the order of the Columns collection. The
            // on-screen position goes in INDEX, taken from DisplayIndex.
            destination.SetProperty("PINNED", Pinned);
            XmlNode columnsNode = destination.NewNode("COLUMNS");
            foreach (DataGridViewColumn column in _grid.Columns)
            {
                XmlNode columnNode = columnsNode.NewNode("COLUMN");
                columnNode.SetProperty("NAME", column.Name);
                columnNode.SetProperty("WIDTH", column.Width);
                columnNode.SetProperty("INDEX", column.DisplayIndex);
                columnNode.SetProperty("VISIBLE", column.Visible);
            }
        }

        public virtual void Restore(XmlNode source)
        {
            if (source == null)
                return;
            // A missing PINNED reads as false. The value goes to the check box if it is visible,
            // otherwise to the menu item. If neither is visible, Pinned keeps its current value.
            bool pinned = source.Property("PINNED", false);
            if (UsingPinnedCheckBox)
                _pinnedCheckBox.Checked = pinned;
            else if (UsingPinnedMenuItem)
                _pinnedMenuItem.Checked = pinned;
            XmlNode columnsNode = source.Node("COLUMNS");
            if (columnsNode == null)
                return;
            foreach (XmlNode columnNode in columnsNode.ChildNodes)
            {
                // A saved name with no matching column is skipped, including a missing NAME, which
                // reads as an empty string. Layouts saved from a grid with other columns therefore
                // change only the columns both grids share.
                DataGridViewColumn column = _grid.Columns[columnNode.Property("NAME", "")];
                if (column == null)
                    continue;
                column.Width = columnNode.Property("WIDTH", column.Width);
                // A missing VISIBLE shows the column.
                column.Visible = columnNode.Property("VISIBLE", true);
                int index = columnNode.Property("INDEX", column.DisplayIndex);
                // An out-of-range index is ignored. For example, a saved INDEX of 12 on a
                // 10-column grid leaves that column where it is instead of throwing.
                if (index >= 0 && index < _grid.Columns.Count)
                    column.DisplayIndex = index;
            }
        }
    }
}
