/*
 * Rebuilds the top-list grid's columns from the server metadata and drives a two-series "cylinder"
 * chart showing what share of rows lie above or below a threshold on one numeric column.
 * RedrawColumns passes the column list through each row-data extension, reads the column state
 * from the grid before clearing it, and rebuilds every column with its own header menu. It also
 * refills the cylinder menu, restores an imported sort column, saves the state back and sizes the
 * symbol-plus column. Picking a cylinder menu item sets the column and a threshold from the XML
 * color config, and UpdateCylinderChart then counts rows in _boundList. The send-to submenu is
 * built on the first hover and refreshed on later hovers.
 */
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Timers;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProSpeechManager;

namespace CyleNia.TIProGUI
{
    public partial class TopListForm : Form, ISaveLayout, ICultureListener, IFont, IGrid, IRowSelect, IDemoMode, ICanConfigure, IChildable, IContextMenuStrip, ISnapToGrid,
        ISupportLimitedMode, IAccountStatusChanged, TopListRequest.Listener, CyleNia.TIProGUI.Surfer.Surfable, ICanRefreshNow, IHaveGrids, ISymbolLinkingChannel, IHandlesStrategies, CyleNia.TIProGUI.ITreemapSource
    {
        private void RedrawColumns()
        {
            if (_metaData != null)
            {
                // Plain substring test on the config string, so any config containing "sort=Min"
                // turns on short positions in the treemap.
                _chromiumTreemapControl.CreateShortPositions = _metaData.Config.Contains("sort=Min");

                if (GuiEnvironment.RowDataExtensions != null && GuiEnvironment.RowDataExtensions.Count > 0)
                {
                    foreach (IRowDataExtension rowDataExtension in GuiEnvironment.RowDataExtensions)
                    {
                        // Each extension receives the list returned by the one before it, so the
                        // extensions' order decides the final column set.
                        _metaData.Columns = rowDataExtension.HandleColumnInfo(this, _metaData.Columns);
                    }
                }
                // Read before Columns.Clear below, so the widths and order the user set survive
                // the rebuild; SaveTo further down applies them again.
                _columnListState.LoadFrom(dataGridView1);

                dataGridView1.RowTemplate.DefaultCellStyle.Padding = new Padding(0);
                DataGridViewHelper.SetRowHeight(dataGridView1, _symbolPlusLayout);
                dataGridView1.EnableHeadersVisualStyles = false;

                dataGridView1.Columns.Clear();
                _filterMenuItems.Clear();

                // Cleared on every redraw so the cylinder menu matches the current numeric
                // columns; the custom threshold item is appended after the loop so it always comes
                // last.
                _contextMenuCylinder.MenuItems.Clear();
                foreach (ColumnInfo columnInfo in _metaData.Columns)
                {
                    // With the historical date option checked, any column whose WireName matches
                    // one of _additionalSymbolPlusColumns is skipped entirely: no grid column and
                    // no cylinder menu item.
                    if (!useHistoricalDateToolStripMenuItem.Checked || _additionalSymbolPlusColumns.Find(x => x.WireName == columnInfo.WireName) == null)
                    {
                        if (columnInfo.IsNumeric())
                        {
                            MenuItem MenuItemCylinder = new MenuItem();
                            MenuItemCylinder.Text = columnInfo.Description;
                            MenuItemCylinder.Tag = columnInfo;
                            MenuItemCylinder.Click += menuItemCylinder_Click;
                            _contextMenuCylinder.MenuItems.Add(MenuItemCylinder);
                        }
                        if (_textHeaders)
                        {
                            // Records the column's own header mode only the first time it is seen,
                            // so repeated redraws neither throw on a duplicate key nor overwrite
                            // it with the forced true value.
                            if (!_originallyIcon.ContainsKey(columnInfo))
                            {
                                _originallyIcon.Add(columnInfo, columnInfo.TextHeader);
                            }
                            columnInfo.TextHeader = true;
                        }
                        else
                        {
                            if (_originallyIcon.ContainsKey(columnInfo))
                            {
                                // Turning text headers off restores the mode saved earlier;
                                // columns never seen with text headers on keep whatever they have.
                                columnInfo.TextHeader = _originallyIcon[columnInfo];
                            }
                        }
                        columnInfo.UseEmptyColor = false;
                        var gridColumn = DataCell.GetColumn(columnInfo, _connectionMaster, this, null, _isFrozen, null, null, _symbolPlusLayout);
                        // Every column gets its own header menu, and the Opening handler applies
                        // limited mode each time one is shown.
                        gridColumn.HeaderCell.ContextMenuStrip = BuildColumnContextMenu(columnInfo);
                        gridColumn.HeaderCell.ContextMenuStrip.Opening += ContextMenuStrip_Opening;

                        if (_textHeaders)
                        {
                            gridColumn.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
                        }
                        if (_isFrozen)
                        {
                            gridColumn.HeaderCell.Style.ForeColor = _frozenHeaderTextColor;
                        }
                        dataGridView1.Columns.Add(gridColumn);

                        // The symbol column is frozen only when it sits at display index 0 and
                        // column locking is on; elsewhere it stays scrollable.
                        if (columnInfo.InternalCode == "D_Symbol"
                            && gridColumn.DisplayIndex == 0
                            && _columnLocked)
                        {
                            gridColumn.Frozen = true;
                        }
                        ApplyColumnColors();
                    }
                }
                MenuItem MenuItemCustomThreshold = new MenuItem();
                MenuItemCustomThreshold.Text = "Set Custom Threshold...";
                MenuItemCustomThreshold.Click += customThresholdMenuItem_Click;
                _contextMenuCylinder.MenuItems.Add(MenuItemCustomThreshold);
                // Restoring an imported sort: an exact InternalCode match wins and ends the
                // search, while a match on the filter wire name is kept only as a fallback, the
                // last such column seen. The legacy value "symbol" is first mapped to "D_Symbol".
                if (_needToRestoreSortBy)
                {
                    ColumnInfo serverSort = null;
                    if (_importSortBy == "symbol")
                    {
                        _importSortBy = "D_Symbol";
                    }
                    foreach (var column in _metaData.Columns)
                    {
                        if (column.InternalCode == _importSortBy)
                        {
                            _selectedSortColumnInfo = column;
                            _chromiumTreemapControl.SetUnits(_selectedSortColumnInfo.Units);
                            _chromiumTreemapControl.FilterCode = _selectedSortColumnInfo.WireName;
                            break;
                        }
                        else if (CommonAlertFields.GetFilterWireName(column.InternalCode) == _importSortBy)
                        {
                            serverSort = column;
                        }
                    }
                    // Cleared whether or not a column was found, so the restore is attempted once
                    // per import.
                    _needToRestoreSortBy = false;
                    if (_selectedSortColumnInfo == null)
                    {
                        _selectedSortColumnInfo = serverSort;
                    }
                    if (_selectedSortColumnInfo != null)
                    {
                        cbmColumns.UpdateSelectedOrderingColumn(_selectedSortColumnInfo, _localSortType, _serverSortField);
                    }
                    // When nothing matched, local sorting is turned off and the combo box and
                    // treemap follow the server sort field instead, if that column exists.
                    if (_selectedSortColumnInfo == null)
                    {
                        //no column found with the imported column "Internal Code".
                        //this should not happen, but if it does handle it like this
                        _localSortEnabled = false;
                        _localSortType = TopListSortType.ServerSort;
                        ColumnInfo columnInfo = _metaData.Columns.FirstOrDefault(column => column.InternalCode == _serverSortField);
                        if (columnInfo != null)
                        {
                            cbmColumns.UpdateSelectedOrderingColumn(columnInfo, _localSortType, _serverSortField);
                            _chromiumTreemapControl.SetUnits(columnInfo.Units);
                            _chromiumTreemapControl.FilterCode = columnInfo.WireName;
                        }
                    }
                }
                if (_lockColumnMenuItem != null)
                    _lockColumnMenuItem.Enabled = _lockMenuItemEnabled;


                // Writes the state read before the rebuild back onto the new grid columns, then
                // brings the sort menu items in line with it.
                _columnListState.SaveTo(dataGridView1, FORM_TYPE);
                FixSortMenuItems();
                // The typed range variable casts each grid column to Column; the first column
                // formatted "symbolplus", if any, is picked.
                var symbolPlusColumn = (from Column gridColumn in dataGridView1.Columns
                                        where gridColumn.ColumnInfo.Format == "symbolplus"
                                        select gridColumn).FirstOrDefault();

                if (symbolPlusColumn != null)
                {
                    // A throwaway column built for the current symbol-plus layout, unfrozen, whose
                    // only use is to supply the minimum width.
                    Column than = DataCell.GetColumn(symbolPlusColumn.ColumnInfo, _connectionMaster, this, null, false, null, null, _symbolPlusLayout);
                    dataGridView1.Columns[symbolPlusColumn.Index].MinimumWidth = than.MinimumWidth;
                    // Outside a layout restore the width is snapped to the minimum once, then
                    // _adjustSymbolPlus is cleared; during a restore the saved width is used
                    // instead, where -1 means none was saved.
                    if (!_restoringLayout && _adjustSymbolPlus)
                    {
                        dataGridView1.Columns[symbolPlusColumn.Index].Width = than.MinimumWidth;
                        _adjustSymbolPlus = false;
                        if (_metaData != null)
                        {
                            updateMetadata(symbolPlusColumn);
                        }
                    }
                    else if (_restoringLayout)
                    {
                        int columnStateWidth = _columnListState.GetColumnStateWidth(symbolPlusColumn.ColumnInfo.InternalCode);

                        if (columnStateWidth != -1)
                        {
                            dataGridView1.Columns[symbolPlusColumn.Index].Width = columnStateWidth;
                        }
                        _restoringLayout = false;
                        if (_metaData != null)
                        {
                            updateMetadata(symbolPlusColumn);
                        }
                    }
                }
            }
        }

        private void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            // Only ContextMenuStrip senders are handled; anything else is ignored.
            ContextMenuStrip cms = sender as ContextMenuStrip;
            if (null != cms)
            {
                GuiEnvironment.EnforceLimitedMode(cms);
            }
        }

        private void customThresholdMenuItem_Click(object sender, EventArgs e)
        {
            // On OK the new threshold replaces the current one and the chart is recounted; the
            // form is disposed either way.
            ScoreCylinderThresholdForm form = new ScoreCylinderThresholdForm();
            form.Threshold = _cylinderThreshold;
            if (form.ShowDialog() == DialogResult.OK)
            {
                _cylinderThreshold = form.Threshold;
                UpdateCylinderChart();
            }
            form.Dispose();
        }
        private void menuItemCylinder_Click(object sender, System.EventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            if (null != menuItem)
            {
                // The Tag holds the ColumnInfo set when RedrawColumns created the item; untagged
                // items such as the custom threshold item do nothing here.
                ColumnInfo columnInfo = menuItem.Tag as ColumnInfo;
                if (null != columnInfo)
                {
                    _cylinderColumnInfo = columnInfo;
                    _cylinderColumnCode = columnInfo.InternalCode;
                    // Picking a column always discards any custom threshold and reloads the
                    // default from the config.
                    _cylinderThreshold = GetScoreCylinderThreshold(columnInfo);
                    UpdateCylinderChart();
                }
            }
        }
        private double GetScoreCylinderThreshold(ColumnInfo columnInfo)
        {
            // Selects the COLORS nodes under FILTER_DEFAULT_COLORS whose COLUMN attribute equals
            // the column's InternalCode, then gathers each color's VALUE, 0.0 when absent.
            List<XmlNode> results = CyleNia.XML.XmlHelper.Node(CyleNia.XML.XmlHelper.Node(GuiEnvironment.XmlConfig, "FILTER_DEFAULT_COLORS"), "COLORS").Where(x => CyleNia.XML.XmlHelper.Property(x, @"COLUMN", "") == columnInfo.InternalCode).ToList();
            if (results.Count > 0 && CyleNia.XML.XmlHelper.Node(results, "COLORS").Count > 0)
            {
                List<XmlNode> xmlColorNode = CyleNia.XML.XmlHelper.Node(results, "COLORS");
                List<double> Ratios = new List<double>();
                foreach (XmlElement colorNode in CyleNia.XML.XmlHelper.Enum(xmlColorNode))
                {
                    double ratio = CyleNia.XML.XmlHelper.Property(colorNode, @"VALUE", 0.0);
                    Ratios.Add(ratio);
                }
                // Only a set of exactly five values is used, and the middle one is the threshold:
                // values 1, 2, 3, 4, 5 give 3. Any other count, or no matching node, yields 0.
                if (Ratios.Count == 5)
                {
                    return Ratios[2];
                }
            }
            return 0;
        }

        private void UpdateCylinderChart()
        {
            if (_metaData == null)
                return;
            // With no column chosen, the saved code is looked up; an empty code falls back to the
            // first numeric column. A saved code not present in the metadata leaves the chart
            // unchanged.
            if (null == _cylinderColumnInfo)
            {
                if (_metaData.Columns.Where(x => x.IsNumeric()).Count() > 0)
                {
                    if (_cylinderColumnCode == "")
                    {
                        _cylinderColumnInfo = _metaData.Columns.Where(x => x.IsNumeric()).First();
                    }
                    else
                    {
                        if (_metaData.Columns.Where(x => x.InternalCode == _cylinderColumnCode).Count() > 0)
                        {
                            _cylinderColumnInfo = _metaData.Columns.Where(x => x.InternalCode == _cylinderColumnCode).First();
                        }
                    }
                }
            }
            if (null != _cylinderColumnInfo)
            {
                double threshold = 0;
                // A null threshold counts as 0.
                if (_cylinderThreshold != null)
                {
                    threshold = (double)_cylinderThreshold;
                }
                // Rows equal to the threshold fall in neither count, so the total can be below the
                // row count. With three rows above and one below, the series get 75 and 25.
                int above = _boundList.Where(x => x.GetAsDouble(_cylinderColumnInfo.WireName, _cylinderColumnInfo.WireName + "CACHE") > threshold).Count();
                int below = _boundList.Where(x => x.GetAsDouble(_cylinderColumnInfo.WireName, _cylinderColumnInfo.WireName + "CACHE") < threshold).Count();
                int total = above + below;
                // With nothing to count the method returns before the menu check marks below are
                // updated.
                if (total == 0)
                {
                    return;
                }
                try
                {
                    // Any exception while writing the chart is caught and ignored, leaving the
                    // chart as it was.
                    double aboveTotal = ((double)above / (double)total) * 100.0;
                    chart1.Series[0].Points[0].YValues[0] = aboveTotal;
                    chart1.Series[1].Points[0].YValues[0] = 100.0 - aboveTotal;
                    chart1.Series[0].Label = "#VALY{0.##}%";
                    chart1.Series[1].Label = "#VALY{0.##}%";
                    string tt = _cylinderColumnInfo.Description + "\n" + "Above: " + above.ToString() + "\n" + "Below: " + below.ToString()
                        + "\n" + "Total: " + total + "\n" + "Current Threshold: " + threshold;
                    toolTipForChart.SetToolTip(chart1, tt);

                    chart1.Invalidate();
                }
                catch (Exception ex)
                {
                    string message = ex.Message;
                }
            }
            // Only the item tagged with the current column is checked; the untagged custom
            // threshold item is always unchecked.
            foreach (MenuItem m in _contextMenuCylinder.MenuItems)
            {
                ColumnInfo columnInfo = m.Tag as ColumnInfo;
                if (null != columnInfo && _cylinderColumnInfo == columnInfo)
                {
                    m.Checked = true;
                }
                else
                {
                    m.Checked = false;
                }
            }
        }

        private void sendSymbolToToolStripMenuItem_MouseEnter(object sender, EventArgs e)

        {

            // A single item means the placeholder is still there, so it is removed and the send-to
            // menu is built from the most recent row.
            if (sendSymbolToToolStripMenuItem.DropDownItems.Count == 1) //No context menu items have been made yet

            {
                sendSymbolToToolStripMenuItem.DropDownItems.Clear();
                _sendToContextMenu = new makeSendToContextMenu(this, this, sendSymbolToToolStripMenuItem, _mostRecentRowData, _sendManager, _config, _connectionMaster);

                // With several rows selected, the menu is given the whole selection rather than
                // one row.
                if (_selectedRowsList.Count > 1)
                    _sendToContextMenu.setRowDataList(_selectedRowsList);



            }

            else

            {

                // On later hovers the existing menu is refreshed: the full selection when more
                // than one row is selected, otherwise the most recent row with its symbol and
                // exchange.
                if (_selectedRowsList.Count > 1)
                    _sendToContextMenu.setRowDataList(_selectedRowsList);
                else

                {
                    String exchange = CommonAlertFields.GetExchange(_mostRecentRowData);
                    String symb = CommonAlertFields.GetSymbol(_mostRecentRowData);
                    _sendToContextMenu.setRowData(_mostRecentRowData, _config, symb, exchange, _connectionMaster);
                }

            }

        }
    }
}
