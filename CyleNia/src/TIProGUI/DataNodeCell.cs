/*
 * Draws a DataNodeList in a grid cell through a DataNodeViewer instead of the default text, and
 * repaints the cell when the list reports a change. The list comes from the owning row's Tag
 * dictionary in Initialize and is released once the cell leaves its grid. A static counter lets
 * callers batch those releases: while DeferRelease has been called more often than ReleaseNow,
 * released lists are queued and then freed together when the counter returns to zero.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI;

public class DataNodeCell : DataGridViewCell
{
    private DataNodeList _dataNodeList;

    private DataNodeViewer _dataNodeViewer;

    /// <summary>
    /// Queue shared by every cell, holding lists released while the deferral counter is above zero.
    /// </summary>
    private static readonly List<DataNodeList> _deferredRelease = new List<DataNodeList>();

    /// <summary>
    /// Nesting depth of DeferRelease calls not yet matched by ReleaseNow.
    /// </summary>
    private static int _deferredReleaseCount;

    /// <summary>
    /// Counts change notifications that arrive while the cell has no grid; it is only counted.
    /// </summary>
    private static int _debugCountNoGrid;

    public override Type FormattedValueType
    {
        get
        {
            return typeof(string);
        }
    }

    public static void DeferRelease()
    {
        _deferredReleaseCount++;
    }

    public static void ReleaseNow()
    {
        // A ReleaseNow with no matching DeferRelease throws.
        if (_deferredReleaseCount == 0)
        {
            throw new Exception();
        }

        _deferredReleaseCount--;
        // Only the outermost ReleaseNow flushes: after two DeferRelease calls, the first
        // ReleaseNow takes the count from 2 to 1 and releases nothing, and the second takes it to
        // 0 and releases every queued list.
        if (_deferredReleaseCount == 0)
        {
            foreach (DataNodeList item in _deferredRelease)
            {
                item.Release();
            }

            _deferredRelease.Clear();
        }
    }

    private void CleanUp()
    {
        if (_dataNodeList != null)
        {
            if (_deferredReleaseCount > 0)
            {
                _deferredRelease.Add(_dataNodeList);
            }
            else
            {
                _dataNodeList.Release();
            }
        }

        _dataNodeList = null;
    }

    protected override void OnDataGridViewChanged()
    {
        // Cleanup runs only when the cell is detached, that is when its grid becomes null.
        if (base.DataGridView == null)
        {
            CleanUp();
        }

        base.OnDataGridViewChanged();
    }

    protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
    {
        // Falls back to default painting until Initialize has produced a list and a viewer was
        // supplied; the parameterless constructor leaves the viewer null.
        if (_dataNodeList == null || _dataNodeViewer == null)
        {
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
        }
        else if ((cellState & DataGridViewElementStates.Selected) == DataGridViewElementStates.Selected)
        {
            _dataNodeViewer.Paint(_dataNodeList, graphics, cellBounds, SystemColors.HighlightText, SystemColors.Highlight, selected: true, cellStyle.Font);
        }
        else
        {
            _dataNodeViewer.Paint(_dataNodeList, graphics, cellBounds, cellStyle.ForeColor, cellStyle.BackColor, selected: false, cellStyle.Font);
        }
    }

    public override object Clone()
    {
        DataNodeCell dataNodeCell = (DataNodeCell)base.Clone();
        // The viewer is shared by reference with the clone; the list is not copied, so each clone
        // gets its own through Initialize.
        dataNodeCell._dataNodeViewer = _dataNodeViewer;
        return dataNodeCell;
    }

    public void Initialize()
    {
        // The row Tag must be null or a Dictionary<string, object>, or the cast throws; with a
        // null Tag the cell stays unpopulated. A viewer must already be set.
        Dictionary<string, object> dictionary = (Dictionary<string, object>)base.OwningRow.Tag;
        if (dictionary != null)
        {
            _dataNodeList = _dataNodeViewer.GetData(dictionary);
            _dataNodeList.OnChange += delegate
            {
                Invalidate();
            };
        }
    }

    private void Invalidate()
    {
        // With no grid there is nothing to invalidate.
        if (base.DataGridView == null)
        {
            _debugCountNoGrid++;
        }
        else
        {
            base.DataGridView.InvalidateCell(this);
        }
    }

    public DataNodeCell(DataNodeViewer dataNodeViewer)
        : this()
    {
        _dataNodeViewer = dataNodeViewer;
    }

    public DataNodeCell()
        : base()
    {
    }
}
