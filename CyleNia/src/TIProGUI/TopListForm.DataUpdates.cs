using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using Token = CyleNia.ZenbeLio.TopListRequest.Token;
using CyleNia.TIProGUI.Surfer;
using CyleNia.XML;
using CyleNia.Logging;
using System.Media;
using System.Text.Json;
using System.Text.Json.Serialization;
using CyleNia.TIProSpeechManager;
using Newtonsoft.Json;
using System.Web;
using System.Xml;



namespace CyleNia.TIProGUI
{
    public partial class TopListForm : Form, ISaveLayout, ICultureListener, IFont, IGrid, IRowSelect, IDemoMode, ICanConfigure, IChildable,
        IContextMenuStrip, ISnapToGrid, ISupportLimitedMode, IAccountStatusChanged, TopListRequest.Listener, Surfable, ICanRefreshNow, IHaveGrids, ISymbolLinkingChannel, IHandlesStrategies, ITreemapSource
    {
        private void FixSortMenuItems()
        {
            if (_localSortType == TopListSortType.ServerSort)
            {
                foreach (string key in _filterMenuItems.Keys)
                {
                    Dictionary<TopListSortType, TIContentSortMenuItem> menuItemDict = _filterMenuItems[key];
                    TIContentSortMenuItem serverSort = null;

                    if (menuItemDict.ContainsKey(TopListSortType.ServerSort))
                    {
                        serverSort = menuItemDict[TopListSortType.ServerSort];
                    }

                    // Every entry is expected to have Descending and Ascending items. Only
                    // ServerSort is optional, so a missing direction item throws here.
                    TIContentSortMenuItem desc = menuItemDict[TopListSortType.Descending];
                    TIContentSortMenuItem asc = menuItemDict[TopListSortType.Ascending];

                    if (serverSort != null)
                    {
                        serverSort.Checked = true;
                    }

                    desc.Checked = false;
                    asc.Checked = false;

                    string tempKey = key;

                    // May need to strip out Derived column GUIDs
                    if (tempKey.StartsWith("D_Symbol|"))
                    {
                        tempKey = "D_Symbol";
                    }

                    // The column the server sorts on shows an ascending header marker. All other
                    // columns show the neutral server-sort state.
                    if (_serverSortField == tempKey)
                    {
                        FixCellHeader(tempKey, TopListSortType.Ascending);
                    }
                    else
                    {
                        FixCellHeader(tempKey, TopListSortType.ServerSort);
                    }
                }
            }
            else
            {
                foreach (string key in _filterMenuItems.Keys)
                {
                    Dictionary<TopListSortType, TIContentSortMenuItem> menuItemDict = _filterMenuItems[key];
                    TIContentSortMenuItem serverSort = null;

                    if (menuItemDict.ContainsKey(TopListSortType.ServerSort))
                    {
                        serverSort = menuItemDict[TopListSortType.ServerSort];
                    }

                    TIContentSortMenuItem desc = menuItemDict[TopListSortType.Descending];
                    TIContentSortMenuItem asc = menuItemDict[TopListSortType.Ascending];

                    if (serverSort != null)
                    {
                        serverSort.Checked = false;
                    }

                    string tempKey = key;

                    string originalKey = key;

                    bool isDerivedColumn = false;

                    // May need to strip out Derived column GUIDs
                    if (originalKey.StartsWith("D_Symbol|"))
                    {
                        originalKey = "D_Symbol";
                        tempKey = tempKey.Replace("D_Symbol|", "");
                        isDerivedColumn = true;
                    }

                    // Only the locally sorted column gets a direction marker and a checked item.
                    // The others are reset.
                    if (_selectedSortColumnInfo != null && tempKey == _selectedSortColumnInfo.InternalCode)
                    {
                        FixCellHeader(originalKey, _localSortType);
                        if (_localSortType == TopListSortType.Ascending)
                        {
                            desc.Checked = false;
                            asc.Checked = true;
                        }
                        else
                        {
                            desc.Checked = true;
                            asc.Checked = false;
                        }
                    }
                    else
                    {
                        // Derived columns keep their header unchanged here. Their headers are not
                        // reset.
                        if (!isDerivedColumn)
                        {
                            FixCellHeader(originalKey, TopListSortType.ServerSort);
                        }
                        desc.Checked = false;
                        asc.Checked = false;
                    }
                    
                }
            }
            return;
        }

        void helpLinkMenuItem_OnClick(string internalCode)
        {
            GuiEnvironment.RecordUseCase("TopList.ColumnHeader.RightClick.Help", _sendManager);
            GuiEnvironment.gotoHelpForFilter(internalCode);
        }

        void configurationMenuItem_OnClick(string internalCode)
        {
            GuiEnvironment.RecordUseCase("TopList.ColumnHeader.RightClick.Configure", _sendManager);
            showConfigWindow(true, internalCode);
        }

        void serverSortOnMenuItem_OnClick(string internalCode)
        {
            GuiEnvironment.RecordUseCase("TopList.ColumnHeader.RightClick.ServerSortOn", _sendManager);
            showConfigWindow(false, internalCode);
        }

        private void showConfigWindow(bool useOutsideConfig, String internalCode)
        {
            ConfigWindowWrapper config = ConfigWindowWrapper.DefaultFactory(ConfigurationType.TopListConfiguration, _connectionMaster);
            // Null is passed as an empty string so that the config window starts blank.
            config.InitialConfig = _config ?? "";
            if (useOutsideConfig)
            {
                config.InitialFilter = internalCode;
            }
            else
            {
                config.SortBy = internalCode;
            }
            config.ShowIt();

            if (!config.Canceled)
            {
                SetConfiguration(config.Strategy.MakeConfigString());
            }
            // The column list is marked newer even when the user cancelled.
            _columnListState.isNewer = true;
        }

        public void CultureChanged()
        {
            RedrawColumns();

            UpdateColors();
            PopulateStrings();
        }

        void PopulateStrings()
        {
            List<XmlNode> alertPhrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "PHRASES");
            List<XmlNode> topListPhrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "TOPLIST_WINDOW"), "PHRASES");

            configureToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(alertPhrases, "CONFIGURE"), "TEXT", "***");
            propertiesToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(alertPhrases, "PROPERTIES"), "TEXT", "***");
            collaborateToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(alertPhrases, "COLLABORATE"), "TEXT", "***");
            duplicateToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(alertPhrases, "DUPLICATE"), "TEXT", "***");
            saveAsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(alertPhrases, "SAVE_AS"), "TEXT", "***");
            saveAsDefaultToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(topListPhrases, "SAVE_AS_DEFAULT"), "TEXT", "***");
            historyToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(topListPhrases, "HISTORY"), "TEXT", "***");
            liveAlwaysToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(topListPhrases, "LIVE_ALWAYS"), "TEXT", "***");
            liveDuringMarketHoursToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(topListPhrases, "LIVE_MARKET_HOURS"), "TEXT", "***");
            useHistoricalDateToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(topListPhrases, "HISTORICAL_DATE"), "TEXT", "***");
            setRecordCountToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(topListPhrases, "SET_RECORD_COUNT"), "TEXT", "***");
            selectColorsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(topListPhrases, "COLORS"), "TEXT", "***");
            selectColorsToolStripMenuItem.Image = TopListColorChooser.WindowIconCache.MenuImage;
            graphicalIndicatorToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(topListPhrases, "GRAPHIAL_INDICATOR"), "TEXT", "***");
            saveContentsToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(alertPhrases, "SAVE_CONTENTS"), "TEXT", "***");
            showStrategiesStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(alertPhrases, "SHOW_STRATEGIES"), "TEXT", "***");
            pinnedToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(alertPhrases, "PINNED"), "TEXT", "***");
            // A phrase of "---" hides the menu item for this culture, so the option is switched
            // off rather than shown with a placeholder.
            if (XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_TO_CLOUD"), "TEXT", "***") == "---")
            {
                saveToCloudToolStripMenuItem.Visible = false;
            }
            else
            {
                saveToCloudToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SAVE_TO_CLOUD"), "TEXT", "***");
            }
            if (XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SMALL_BORDERS"), "TEXT", "***") == "---")
            {
                smallBordersToolStripMenuItem.Visible = false;
            }
            else
            {
                smallBordersToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SMALL_BORDERS"), "TEXT", "***");
            }
        }

        /// <summary>
        /// Set the window title (and some related variables) based on the most recent RowData from the server.
        /// (Or set the variables to a reasonable default if there is no row data.)
        /// </summary>
        /// <param name="start">
        /// The starting time of the data range displayed, or null if unknown.
        /// </param>
        /// <param name="end">
        /// The ending time of the data range displayed.  If this is different from start then the data is for an
        /// extended time period.  We want to show the data range in the window title bar.
        /// </param>
        private void setTitle(DateTime? start = null, DateTime? end = null)
        {
            StringBuilder newTitle = new StringBuilder();

            // The short window name is captured before the time range is appended, so it never
            // contains the time range.
            if (_metaData == null || _metaData.WindowName == "")
            {
                newTitle.Append("Top List");
            }
            else
            {
                newTitle.Append(_metaData.WindowName);
            }
            _shortWindowName = newTitle.ToString();

            // When both times are set, the title shows "start - end" followed by the date of the
            // end time. When only start is set, the date comes from start.
            if (start != null || end != null)
            {
                newTitle.Append(":  ");
                if (start != null)
                {
                    newTitle.Append(start.Value.ToString(GuiEnvironment.AlertTimeTopListFormat));
                }
                if (start != null && end != null)
                {
                    newTitle.Append(" - ");
                }
                if (end != null)
                {
                    newTitle.Append(end.Value.ToString(GuiEnvironment.AlertTimeTopListFormat));
                }
                newTitle.Append("   ");
                // A failure while formatting the date leaves the title without a date instead of
                // throwing.
                try
                {
                    string dateFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern;
                    if (dateFormat != null)
                    {
                        if (end != null)
                        {
                            newTitle.Append(end.Value.ToString(dateFormat));
                        }
                        else
                        {
                            newTitle.Append(start.Value.ToString(dateFormat));
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
            // The base title is kept separately, so a demo mode change can rebuild the title
            // without recomputing the time range.
            _baseWindowTitle = newTitle.ToString();
            UpdateWindowTitle();
        }

        /// <summary>
        /// Update the window title, based on the already calculated parameters.
        /// There are two to prevent this from writing the strings to the config
        /// files all the time.
        /// </summary>
        private void UpdateWindowTitle()
        {
            string newTitle = _baseWindowTitle;
            // Cloud saving is disabled while in demo mode.
            if (_connectionMaster.LoginManager.IsDemo)
            {
                newTitle += XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COMMON_PHRASES"), "DEMO_DISCLAIMER"), "TEXT", "***");
                saveToCloudToolStripMenuItem.Enabled = false;
            }
            else
            {
                saveToCloudToolStripMenuItem.Enabled = true;
            }
            Text = newTitle;
        }

        void IDemoMode.OnDemoModeChanged()
        {
            UpdateWindowTitle();
        }

        private void resizeColumns_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("TopList.RightClick.ResizeColumns", _sendManager);
            dataGridView1.AutoResizeColumns();
        }

        /// <summary>
        /// Pass this code to the Invoke call to handle TopListRequest.Listener events.
        /// </summary>
        private void OnRowData(List<RowData> rows, DateTime? start, DateTime? end)
        {
            // With no visible columns there is nothing to bind, so the update is dropped.
            // Mono's GetFirstColumn does not see the Visible state, so the columns are asked.
            if (!dataGridView1.Columns.Cast<DataGridViewColumn>().Any(column => column.Visible))
            {
                return;
            }

            dataGridView1.SuspendLayout();
            // Keep an unsorted copy in the server's order. SortRows returns it when the server
            // sort is chosen.
            _serverSortedList = new List<RowData>(rows);

            if(_localSortType != TopListSortType.ServerSort)
            {
                rows = SortRows(rows, _selectedSortColumnInfo, _localSortType);
            }

            this.UpdateBoundList(rows);

            // After records are properly updated
            setTitle(start, end);

            UpdateCylinderChart();

            NotifySurfers();

            dataGridView1.ResumeLayout();
        }

        // This can be fixed on every update because they will always be indexed the same.
        /// <summary>
        /// Restore the current cell selection after data is updated.  (That way when the user sorts by Price he
        /// doesn't see a random cell selected.)
        /// </summary>
        private void RestoreCellsSelection()
        {
            if (_savedCellSelection == null) return;

            for (int i = 0; i < _savedCellSelection.SelectedRows.Length; i++)
            {
                var savedRow = _savedCellSelection.SelectedRows[i];
                var savedCol = _savedCellSelection.SelectedCols[i];
                // Saved indexes can point past the new row or column count after an update, so
                // those cells are skipped.
                if (savedRow < dataGridView1.RowCount && savedCol <= dataGridView1.ColumnCount)
                {
                    // The current cell is restored only if it was among the selected cells and is
                    // visible. Setting CurrentCell to a hidden cell throws.
                    if (_savedCellSelection.CurrentRowCell == savedRow && _savedCellSelection.CurrentColCell == savedCol &&
                        dataGridView1.Rows[savedRow].Cells[savedCol].Visible)
                    {
                        dataGridView1.CurrentCell = dataGridView1.Rows[savedRow].Cells[savedCol];
                    }
                    dataGridView1.Rows[savedRow].Cells[savedCol].Selected = true;
                }
            }
            if ((dataGridView1 != null) && (dataGridView1.FirstDisplayedScrollingRowIndex != _savedCellSelection.FirstRow) 
              && _savedCellSelection.FirstRow >= 0 && _savedCellSelection.FirstRow <= dataGridView1.Rows.Count - 1) 
            {
                // It sometimes (rarely) returns an invalid index causing an exceptions.
                dataGridView1.FirstDisplayedScrollingRowIndex = _savedCellSelection.FirstRow;
            }

            // Clearing the saved selection allows the next UpdateBoundList to capture a fresh one.
            _savedCellSelection = null; // reset it to not save it
        }

        /// <summary>
        /// Save all DataGridView specific info.  This makes it possible to restore the cell selection after data
        /// is updated.
        /// </summary>
        private void SaveCellsSelection()
        {
            // A saved selection that has not yet been restored is kept, so the first snapshot
            // wins.
            if (_savedCellSelection != null) return;
            // Only save cell selection once.
            // This is needed for persisting syncing selection channel finished row index properly.

            DataGridViewSelectedCellCollection selectedCells = dataGridView1.SelectedCells;

            int[] selectedRows = new int[selectedCells.Count];
            int[] selectedCols = new int[selectedCells.Count];

            for (int i = 0; i < selectedCells.Count; i++)
            {
                selectedRows[i] = selectedCells[i].RowIndex;
                selectedCols[i] = selectedCells[i].ColumnIndex;
            }

            int horizontal = dataGridView1.HorizontalScrollingOffset;
            int vertical = dataGridView1.VerticalScrollingOffset;

            int firstColumn = dataGridView1.FirstDisplayedScrollingColumnIndex;
            int firstRow = dataGridView1.FirstDisplayedScrollingRowIndex;

            // A value of -1 means there was no current cell. RestoreCellsSelection then never
            // matches a saved cell to it.
            int currCellRow = dataGridView1.CurrentCell?.RowIndex ?? -1;
            int currCellCol = dataGridView1.CurrentCell?.ColumnIndex ?? -1;

            _savedCellSelection = new SavedCellSelection(horizontal, vertical, firstColumn, firstRow,
                        selectedRows, selectedCols, currCellRow, currCellCol);
        }

        /// <summary>
        /// UpdateBoundList is called from onTopListData().  The rows have already been
        /// sorted.  Now, we copy them into _boundList.  When we do that, we have to
        /// preserve order and try to reuse items that already exist in the list.
        /// </summary>
        private void UpdateBoundList(List<RowData> rows)
        {
            // The first call saves the selection, and later calls keep it until
            // RestoreCellsSelection clears it. A nested call, such as one made through
            // UpdateDataFromSingleSymbol, therefore cannot overwrite the original selection.
            SaveCellsSelection();
            dataGridView1.SuspendLayout();

            switch (useHistoricalDateToolStripMenuItem.Checked)
            {
                // In historical mode each response is a complete replacement. Live-data diffing
                // and per-symbol subscriptions are not used.
                case true:
                    // Here we get a new complete set for a historical query.
                    _boundList.Clear();
                    
                    foreach (var row in rows)
                    {
                        _boundList.Add(row);
                    }
                    break;
                case false:
                    //
                    // Update the _boundList
                    //
                    // First remove any that are not in the TopList
                    List<RowData> toRemove = _boundList.Where(row => !rows.Any(newRow => newRow.GetAsString(CommonAlertFields.FieldSymbol, "") == row.GetAsString(CommonAlertFields.FieldSymbol, ""))).ToList();
                    foreach (var row in toRemove)
                    {                        
                        _boundList.Remove(row);
                    }

                    var tokensToRemove = _tokenStoreList.Where(token => toRemove.Any(row => row.GetAsString(CommonAlertFields.FieldSymbol, "") == token.GetRequest().SingleSymbol)).ToList();

                    foreach (Token token in tokensToRemove)
                    {
                        // unsubscribe the server requests
                        token.Cancel();

                        _tokenStoreList.Remove(token);
                    }
                    // Second, data update
                    // Three different cases to handle when itterating through the new rows.
                    //   - Row is the same and in the correct position: Do nothing
                    //   - Row is the same but is not in the right position: move to correct position
                    //   - Key does not currently exist in the the rows: Insert a new row
                    int index = 0;
                    foreach (var row in rows)
                    {
                        // Look for matching key, and check indexes.
                        UpdateOrAddData(row, index);
                        index++;
                    }

                    UpdateSingleSymbolSubscriptions();
                    break;

            }

            if (GuiEnvironment.RowDataExtensions != null && GuiEnvironment.RowDataExtensions.Count > 0)
            {
                // Each extension gets the full incoming rows and not _boundList. An exception from
                // any extension stops the remaining extensions from running.
                try
                {
                    foreach (IRowDataExtension extension in GuiEnvironment.RowDataExtensions)
                    {
                        extension.HandleRowData(this, _metaData.WindowName, _metaData.Columns, rows);
                    }
                }
                catch
                {
                    // Handling errors in extensions cleanly is not really required
                }
            }

            // color the number columns red or blue as appropriate
            UpdateColors();
            // Clear the selection before restoring it. The grid may have moved the selection onto
            // other rows while _boundList was reordered, and restoring on top of that would leave
            // both sets selected.
            dataGridView1.ClearSelection();
            RestoreCellsSelection();
            dataGridView1.ResumeLayout();
            dataGridView1.Invalidate();
            if (_useBrowserInterface)
            {
                _chromiumTreemapControl.UpdateChart();
            }
        }

        /// <summary>
        /// RowData passed from a single subscription request.
        /// </summary>
        /// <param name="rowData"></param>
        private void UpdateDataFromSingleSymbol(List<RowData> rowData)
        {            
            if (rowData.Count == 1)
            {
                // Has a single RowData object so we can update the existing RowData reference for the given symbol
                var row = rowData[0];

                // List converted to not change _boundList when it's updated
                List<RowData> updatedBoundList = _boundList.ToList();
                var index = updatedBoundList.FindIndex(d => d.GetAsString(CommonAlertFields.FieldSymbol, "") == row.GetAsString(CommonAlertFields.FieldSymbol, ""));
                // key no longer found in TopList.  delete subscription

                if(index < 0)
                {
                    var tokensToRemove = _tokenStoreList.Where(token => token.GetRequest().SingleSymbol == row.GetAsString(CommonAlertFields.FieldSymbol, "")).ToList();

                    foreach (Token token in tokensToRemove)
                    {
                        // unsubscribe the server requests
                        token.Cancel();

                        _tokenStoreList.Remove(token);
                    }
                    return;
                }
    
                updatedBoundList[index] = row;
  
                // Re-sort only when the sort column value actually changed. Otherwise the row is
                // simply replaced where it already sits.
                if (IsSortedColumnUpdated(rowData, _localSortType))
                {
                    // isFastUpdate lets SortRows take the sort column from the config string when
                    // local sorting is off.
                    updatedBoundList = SortRows(updatedBoundList, _selectedSortColumnInfo, _localSortType, true);
                }
                
                UpdateBoundList(updatedBoundList);
            }
        }
        private bool IsSortedColumnUpdated(List<RowData> rows, TopListSortType sortType)
        {
            string sortedColumn; // c_Symbol

            if (_selectedSortColumnInfo != null)
            {
                sortedColumn = _selectedSortColumnInfo.WireName;
            }
            else
            {
                // Get wirename from sort parameter
                // sortColumnInfo always set to null in some cases if the config for column sorting
                // is missing or user doesn't touch it.
                sortedColumn = "c_" + HttpUtility.ParseQueryString(_config).Get("sort")?.Remove(0, 3);
            }
            
            // With server sort and no sort key in the config, the server's own sort field is
            // compared instead. With no field at all, a change cannot be detected, so the method
            // reports no change.
            if(sortedColumn.Equals("c_") && sortType == TopListSortType.ServerSort)
            {
                sortedColumn = "c_" + _serverSortField;
            }
            else if(sortedColumn.Equals("c_"))
            {
                return false;
            }
            // Might make more sense to iterate _boundList, check sorted column and verify it exists or not
            // Might be faster since _boundList is cached where rows (row data passed from server) are always new
            foreach (RowData row in rows)
            {
                // Assumption that symbol doesn't change.
                string symbol = CommonAlertFields.GetSymbol(row, "");
                string columnValue = row.GetAsString(sortedColumn, "");

                var boundRow = _boundList.FirstOrDefault(bRow => CommonAlertFields.GetSymbol(bRow, "") == symbol);
                // A symbol missing from _boundList counts as a change, which forces a re-sort.
                if (boundRow == null || boundRow.GetAsString(sortedColumn, "") != columnValue)
                {
                    return true;
                }
            }
            return false; // We didn't find any new sorted values
        }

        /// <summary>
        /// Called by the update function.  Update RowData (found via symbol), or create a new one and add it in the
        /// correct order.
        /// </summary>
        /// <param name="row"></param>
        /// <param name="index"></param>
        private void UpdateOrAddData(RowData row, int index)
        {
            // An index greater than Count would make Insert throw. Skipping that row keeps the
            // list consistent, and later rows fill in the gaps on the next update.
            if (index > _boundList.Count)
            {
                return;
            }
            string symbol = CommonAlertFields.GetSymbol(row, "");
            var existingRowData = _boundList.FirstOrDefault(bRow => CommonAlertFields.GetSymbol(bRow, "") == symbol);
            try
            {
                if (existingRowData == null)
                {
                    _boundList.Insert(index, row);
                }
                else if (!MatchingRowData(existingRowData, row))
                {
                    if (_boundList.IndexOf(existingRowData) != index)
                    {
                        // The old entry is removed before the insert, which shifts the target
                        // position. For example, moving a symbol from index 2 to index 5 in a list
                        // of 6 first leaves 5 items, so index 5 equals Count and the row is
                        // appended.
                        _boundList.Remove(existingRowData);
                        if (_boundList.Count == 0)
                        {
                            _boundList.Insert(0, row);
                        }
                        else if (index >= 0 && index <= _boundList.Count - 1)
                        {
                            _boundList.Insert(index, row);
                        }
                        else if (index >= 0 && index == _boundList.Count)
                        {
                            _boundList.Add(row);
                        }
                    }
                    else
                    {
                        _boundList[index] = row;
                    }
                }
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex);
            }
        }

        private void UpdateSingleSymbolSubscriptions()
        {
            // While the list is frozen, existing subscriptions are left unchanged and no new ones
            // are created.
            if (_isFrozen)
            {
                return;
            }

            // Declared outside if block because this is unfortunately being printed
            // out in debugger it's a float on occasion
            int indiceStart = dataGridView1.FirstDisplayedScrollingRowIndex;
            // Visible range example: if the first displayed row is 10 and 8 rows are shown,
            // including partial ones, then rows 10 through 18 are subscribed. The check is
            // inclusive, so one extra row past the visible area also gets a subscription.
            int indiceEnd = dataGridView1.DisplayedRowCount(includePartialRow: true) + indiceStart;
            for (int i = 0; i < _boundList.Count; i++)
            {
                string symbol = CommonAlertFields.GetSymbol(_boundList[i], "");
                // If row is visible (within index range)
                if (i <= indiceEnd && i >= indiceStart)
                {
                    // Only one streaming request is made per symbol. The Any check prevents
                    // duplicate subscriptions across repeated updates.
                    if (!_tokenStoreList.Any(token => token.GetRequest().SingleSymbol == symbol))
                    {
                        TopListRequest request = new TopListRequest
                        {
                            Collaborate = _config,
                            SaveToMru = false,
                            Streaming = true,
                            SkipMetaData = false,
                        };

                        request.AddStandardRowDataColumns();
                        foreach (ColumnInfo column in _additionalSymbolPlusColumns)
                        {
                            request.AddExtraColumn(column.InternalCode);
                        }
                        // The gradient column is requested too, so single-symbol updates can still
                        // color rows by that field.
                        if (!_gradientColorChooser.FieldInternalCode.Equals(""))
                        {
                            request.AddExtraColumn(_gradientColorChooser.FieldInternalCode);
                        }

                        request.OutsideMarketHours = liveAlwaysToolStripMenuItem.Checked;
                        request.SingleSymbol = symbol;

                        Token token = request.Send(_connectionMaster.SendManager, this, null);
                        _tokenStoreList.Add(token);
                    }    
                }
                else
                {
                    var token = _tokenStoreList.FirstOrDefault(cToken => cToken.GetRequest().SingleSymbol == symbol);
                    if (token != null)
                    {
                        token.Cancel();
                        _tokenStoreList.Remove(token);
                    }
                }
            }
        }

        /// <summary>
        /// Surfer: publish left
        /// </summary>
        private void NotifySurfers()
        {
            foreach (Action<Surfable> callback in _dataRefreshCallbacks)
            {
                callback(this);
            }
        }

        private bool MatchingRowData(RowData left, RowData right)
        {
            // Only keys in the left row are compared. A null left value is skipped. A key missing
            // from the right row is treated as equal because rightValue defaults to leftValue.
            foreach (KeyValuePair<object, object> leftPair in left.Data)
            {
                if (leftPair.Value == null)
                {
                    continue;
                }
                else
                {
                    Type type = leftPair.Value.GetType();
                    // The right value is converted to the left value's type so that Equals
                    // compares values and not boxed types. For example, the string "1.5" compared
                    // against the double 1.5 is equal after conversion.
                    object leftValue = Convert.ChangeType(leftPair.Value, type);
                    object rightValue = leftValue;
                    if (right.Data.ContainsKey(leftPair.Key))
                    {
                        rightValue = Convert.ChangeType(right.Data[leftPair.Key], type);
                    }

                    if (!leftValue.Equals(rightValue))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Note: In the past this method was a facade used to retrieve previously sorted
        /// result received from server. Current server version does not sort results
        /// based on any of the server sort opearators.
        /// </summary>
        /// <param name="rows">
        /// The results from the server.
        /// </param>
        /// <param name="sortType">
        /// None, Minimum, Maximum are valid values supplied by the form.
        /// </param>
        /// <returns>
        /// Returns a sorted list.  This should just return
        /// rows without modifying its contents.
        /// </returns>
        private List<RowData> SortRows(List<RowData> rows, ColumnInfo sortColumnInfo, TopListSortType sortType, bool isFastUpdate = false)
        {
            // This block is created for when sort options are blank in for config files for legacy support
            if(!_localSortEnabled & isFastUpdate)
            {
                // assumes certain layout of sort field in config string
                var sortSubString = HttpUtility.ParseQueryString(_config).Get("sort");
                if(sortSubString != null)
                {
                    // Only the first three characters of the sort string choose the direction.
                    // "MAX" sorts descending, and anything else sorts ascending.
                    sortType = (sortSubString.Substring(0, 3).ToUpperInvariant().Contains("MAX")) ? TopListSortType.Descending : TopListSortType.Ascending;
                    sortColumnInfo = new ColumnInfo
                    {
                        WireName = "c_" + sortSubString.Remove(0, 3),
                    };
                }
            }

            // Server sort, or having no column to sort by, returns the unsorted server copy saved
            // in OnRowData, except for a fast update, which keeps the rows argument as given.
            if (sortType == TopListSortType.ServerSort || sortColumnInfo == null)
            {
                return isFastUpdate ? rows : _serverSortedList;
            }

            if (sortColumnInfo.Format == "" || sortColumnInfo.Format == "symbolplus")
            {
                if(sortType == TopListSortType.Descending)
                {
                    // In descending string order, rows missing the column sort with an empty
                    // string, so they fall to the end. In ascending order, LAST_STRING is used for
                    // the same purpose.
                    return rows.OrderByDescending(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? x.GetAsString(sortColumnInfo.WireName, "") : "").ToList();
                }
                else
                {
                    return rows.OrderBy(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? x.GetAsString(sortColumnInfo.WireName, "") : LAST_STRING).ToList();
                }
                
            }
            else
            {
                if(sortType == TopListSortType.Descending)
                {
                    // The missing and unparsable default is negative infinity for descending and
                    // positive infinity for ascending. This way such rows always sort last.
                    return rows.OrderByDescending(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? ParseRowElementValue(x.Data[sortColumnInfo.WireName].ToString(), double.NegativeInfinity) : double.NegativeInfinity).ToList();
                }
                else
                {
                    return rows.OrderBy(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? ParseRowElementValue(x.Data[sortColumnInfo.WireName].ToString(), double.PositiveInfinity) : double.PositiveInfinity).ToList();
                }
                
            }
        }

        /// <summary>
        /// Parse out a row value. Returns default value if not parse-able.
        /// </summary>
        /// <param name="source">
        /// The value of the row element.
        /// </param>
        /// <param name="def">
        /// The default value to use if the row cannot be processed.
        /// </param>
        /// <returns>
        /// The value arbitNary sort position compared to all other rows.
        /// </returns>
        private double ParseRowElementValue(string source, double def)
        {
            if(ServerFormats.TryParse(source, out double value))
            {
                return value;
            }
            return def;
        }

        private void TopListForm_FormClosed(object sender, FormClosedEventArgs e)
        {            
            _dataRefreshCallbacks.Clear();

            SurfManager.Instance().Remove(this);

            // A null configuration releases the server requests this window holds.
            SetConfiguration(null); // release any connections this has

            if (timer != null)
            {
                timer.Stop(); // I don't know if it helps, but it can't hurt.
                timer.Tick -= new EventHandler(RunEvent); // This should help.
                timer.Dispose();
            }

            // Release memory to help with any memory leaks in this code.
            comboMenu.close();
            cbmColumns.close();
            dataGridView1.Columns.Clear();
            _boundList.Clear();
            // The single-symbol streaming tokens are cancelled so the server stops sending to this
            // closed form.
            ClearTokenList();
            _serverSortedList.Clear();
            _selectedRowsList.Clear();
            _filterMenuItems.Clear();
            _sendToContextMenu = null;
            _mostRecentRowData = null;
            _currentRowData = null;
            _contextMenuCylinder.MenuItems.Clear();

            // The layout manager's handler is detached so that it no longer references this form.
            contextMenuStrip1.Opening -= new System.ComponentModel.CancelEventHandler(LayoutManager.Instance().contextMenuStrip_Opening);

            _chromiumTreemapControl.Cleanup();
        }
    }
}
