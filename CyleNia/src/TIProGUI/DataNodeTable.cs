/*
 * Shows a grid in which each row stands for one symbol string, stored in the row Tag dictionary,
 * and each DataNodeColumn cell fills itself from that dictionary. Rows come from the constructor
 * list, from SetRows, or from a symbol-list data node located through SymbolListFactory; the
 * node's callback replaces all rows whenever it fires. The RowsAdded and ColumnAdded handlers call
 * Initialize on each new cell, so cells are filled whether rows or columns arrive first. SetRows
 * wraps Clear and AddRange in DataNodeCell's deferred release, so lists from removed cells are
 * released only after the new rows have initialized.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI;

public class DataNodeTable : DataGridView
{
    private DataNode.Link _symbolListLink;

    private DataNode _symbolListDataNode;

    private DataNode.Factory _symbolListFactory;

    public DataNode.Factory SymbolListFactory
    {
        get
        {
            return _symbolListFactory;
        }
        set
        {
            // The incoming factory is wrapped through GuiDataNode.GetFactory, and the wrapped
            // value is compared, so assigning an equal factory returns early without a new lookup.
            DataNode.Factory factory = ((value == null) ? value : GuiDataNode.GetFactory(value));
            if (object.Equals(factory, _symbolListFactory))
            {
                return;
            }

            // The old link is held and released last, after the new link has been obtained.
            DataNode.Link symbolListLink = _symbolListLink;
            _symbolListFactory = factory;
            if (value == null)
            {
                _symbolListLink = null;
                _symbolListDataNode = null;
            }
            else
            {
                // Find sets the data node through the out parameter and registers
                // CheckSymbolListDataNode for later changes; the direct call covers a node that
                // already holds a value.
                _symbolListLink = _symbolListFactory.Find(out _symbolListDataNode, CheckSymbolListDataNode);
                CheckSymbolListDataNode();
            }

            if (symbolListLink != null)
            {
                symbolListLink.Release();
            }
        }
    }

    public static DataGridViewRow RowForSymbol(string symbol)
    {
        DataGridViewRow dataGridViewRow = new DataGridViewRow();
        Dictionary<string, object> dictionary = new Dictionary<string, object>();
        // The symbol under the placeholder key is the only entry; cells read it from this
        // dictionary.
        dictionary[DataNode.PlaceHolder.SYMBOL.Key] = symbol;
        dataGridViewRow.Tag = dictionary;
        return dataGridViewRow;
    }

    private void CheckSymbolListDataNode()
    {
        if (_symbolListDataNode != null)
        {
            // Value must enumerate strings, or the cast in SetRows throws.
            SetRows((IEnumerable)_symbolListDataNode.Value);
        }
    }

    public void SetRows(IEnumerable symbols)
    {
        DataNodeCell.DeferRelease();
        try
        {
            // Clearing detaches the old cells, whose lists are queued because release is deferred
            // here.
            base.Rows.Clear();
            List<DataGridViewRow> list = new List<DataGridViewRow>();
            foreach (object symbol in symbols)
            {
                list.Add(RowForSymbol((string)symbol));
            }

            base.Rows.AddRange(list.ToArray());
        }
        finally
        {
            // Runs even if a cast throws, which keeps the deferral counter balanced.
            DataNodeCell.ReleaseNow();
        }
    }

    public DataNodeTable(IList<string> symbols, IList<DataNodeColumn> columns)
        : this()
    {
        // Columns are added first, while there are no rows; each later Rows.Add raises RowsAdded,
        // which initializes the new cells.
        base.Columns.AddRange(columns.ToArray());
        foreach (string symbol in symbols)
        {
            base.Rows.Add(RowForSymbol(symbol));
        }
    }

    public DataNodeTable()
        : base()
    {
        base.AllowUserToAddRows = false;
        base.AllowUserToDeleteRows = false;
        base.ColumnHeadersVisible = true;
        base.RowHeadersVisible = false;
        base.RowsAdded += DataNodeTable_RowsAdded;
        base.ColumnAdded += DataNodeTable_ColumnAdded;
        // The symbol-list link is released when the table is disposed.
        Disposed += delegate
        {
            if (_symbolListLink != null)
            {
                _symbolListLink.Release();
            }
        };
    }

    private void DataNodeTable_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
    {
        // Walks RowCount rows from RowIndex; for example RowIndex 3 and RowCount 2 visits rows 3
        // and 4.
        int num = e.RowIndex;
        for (int num2 = e.RowCount; num2 > 0; num2--)
        {
            DataGridViewRow dataGridViewRow = base.Rows[num];
            _ = (Dictionary<string, object>)dataGridViewRow.Tag;
            // Every column's cell is cast to DataNodeCell, so a column of another cell type throws
            // here.
            foreach (DataGridViewColumn column in base.Columns)
            {
                ((DataNodeCell)dataGridViewRow.Cells[column.Index]).Initialize();
            }

            num++;
        }
    }

    private void DataNodeTable_ColumnAdded(object sender, DataGridViewColumnEventArgs e)
    {
        // Only DataNodeColumn cells are initialized when a column is added.
        if (e.Column is DataNodeColumn)
        {
            foreach (DataGridViewRow row in base.Rows)
            {
                ((DataNodeCell)row.Cells[e.Column.Index]).Initialize();
            }
        }
    }
}
