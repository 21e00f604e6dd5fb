/*
 * Drives the grid side of an alert window: it colours rows by alert type, sends the hovered row's
 * symbol to symbol linking on click or double-click, sorts and groups rows when a column header is
 * double-clicked, builds the right-click menu, and paces queued streaming alerts onto the grid.
 * Rows live in _boundList, and the code indexes _boundList and dataGridView1.Rows with the same
 * row index. CellMouseEnter records the hovered row in _mostRecentRowData and _currentRowData, and
 * the click handlers and menu code read those fields rather than the event's row index, so a hover
 * must come before a click for it to act. Sorting flows from the header handler or the menu
 * through _selectedSortColumnInfo and _selectedSortType into DoSorting. DoSorting removes
 * same-symbol rows, re-adds the rest in sorted order, and then updates the pressed look of the
 * column headers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.OddsMaker;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public partial class AlertForm : Form, ISaveLayout, ICultureListener, IFont, IGrid, IRowSelect, IDemoMode,
        ICanConfigure, IChildable, IContextMenuStrip, ISnapToGrid, ISupportLimitedMode, IAccountStatusChanged,
        IClearData, OddsMaker.IHoldOddsMakerConfig, ICanRefreshNow, IHaveGrids, ISymbolLinkingChannel,
        IHandlesStrategies
    {
        /// <summary>
        /// Reads the alert type from the row's bound RowData and asks the general info for that
        /// type's colour category. It then gives the row one of three shared cell styles. Any
        /// category other than Bullish, Bearish or Neutral leaves the row's current style as it is.
        /// The row must be bound to a RowData, or the cast throws.
        /// </summary>
        private void StyleRow(DataGridViewRow row)
        {
            var type = CommonAlertFields.GetAlertType((RowData)row.DataBoundItem, "");
            var color = GuiEnvironment.GetGeneralInfo(_connectionMaster.SendManager).GetAlertColor(type);
            switch (color)
            {
                case AlertColorType.Bullish:
                    row.DefaultCellStyle = _bullishStyle;
                    break;
                case AlertColorType.Bearish:
                    row.DefaultCellStyle = _bearishStyle;
                    break;
                case AlertColorType.Neutral:
                    row.DefaultCellStyle = _neutralStyle;
                    break;
                default:
                    break;
            }
        }

        #region Color Code alerts

        /// <summary>
        /// Styles rows as they arrive. When sorting is on, it first restyles the rows that were
        /// present before this batch. For example, with 10 rows after adding 3, rowsNotSorted is 7,
        /// so rows 0 to 7 are styled. It then styles the 3 new rows from e.RowIndex to e.RowIndex +
        /// 2. When sorting is off, only the new rows are styled.
        /// </summary>
        void dataGridView1_RowsAdded(object sender, DataGridViewRowsAddedEventArgs e)
        {
            if (_sortingEnabled && dataGridView1.Rows.Count >= 0)
            {
                // Rows.Count already includes the e.RowCount rows just added, so the difference is
                // the count of rows that were there before.
                var rowsNotSorted = dataGridView1.Rows.Count - e.RowCount;
                for (int i = 0; i <= rowsNotSorted; i++)
                {
                    StyleRow(dataGridView1.Rows[i]);
                }
            }

            if (e.RowCount > 0)
            {
                for (int i = 0; i < e.RowCount; i++)
                {
                    var row = dataGridView1.Rows[e.RowIndex + i];
                    StyleRow(row);
                }

            }
        }
        #endregion Color Code alerts

        /// <summary>
        /// Single-click linking. It does nothing for a demo login that is viewing history, or for
        /// header clicks (row -1). It also does nothing unless single-click integration is on.
        /// Double-click handles the opposite setting, so one gesture sends, not both.
        /// </summary>
        void dataGridView1_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if(_connectionMaster.LoginManager.IsDemo && CurrentlyUsingHistory){
                return;
            }

            if (e.RowIndex != -1)
            {
                // The row sent is _mostRecentRowData, set by CellMouseEnter, and not the row at
                // e.RowIndex. The bound-list count check keeps a click from acting after the list
                // has been cleared.
                if (this._boundList.Count > e.RowIndex && GuiEnvironment.IntegrationSupportSingleClick)
                {
                    if (_useStandardSymbolLinking)
                    {
                        // With standard linking the row goes through the linking connector;
                        // otherwise it goes to any onRowdataClicked subscriber, and with neither
                        // nothing is sent.
                        SendToExternalLinking(_mostRecentRowData);
                    }
                    else if (onRowdataClicked != null)
                        onRowdataClicked(_mostRecentRowData, this);
                }
            }
        }

        private void RecordExternalLinkUseCase(RowData rowData)
        {
            GuiEnvironment.RecordExternalLinkingUseCase(rowData, "Alert", _sendManager);
        }

        /// <summary>
        /// A null row is ignored. Symbol, exchange and saved list name are read at once on the
        /// calling thread. The call to the external connector is posted with BeginInvoke, so it
        /// runs on the form's UI thread after the current event handler returns.
        /// </summary>
        public void SendToExternalLinking(RowData rowData, bool promptUserIfEmpty = false)
        {
            if (rowData == null) return;
            RecordExternalLinkUseCase(rowData);
            var symbol = CommonAlertFields.GetSymbol(rowData, "");
            var exchange = CommonAlertFields.GetExchange(rowData, "");
            var listName = _symbolLinking.SavedSymbolListName;
            this.BeginInvoke(new MethodInvoker(() =>
            {
                // Passes the form's link channel and its dock window ID along with the row so the
                // connector knows which channel this window belongs to.
                GuiEnvironment.sendSymbolToExternalConnector(symbol, exchange, listName, this, rowData, false, "",
                    promptUserIfEmpty, _linkChannel, GuiEnvironment.GetDockWindowID(this));
            }));
        }

        /// <summary>
        /// Double-click has two roles. On a data row it sends the hovered row to linking, but only
        /// when single-click integration is off. On a column header it sorts by that column.
        /// </summary>
        void dataGridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if(_connectionMaster.LoginManager.IsDemo && CurrentlyUsingHistory){
                return;
            }

            if (e.RowIndex != -1)
            {
                if (this._boundList.Count > e.RowIndex && !(GuiEnvironment.IntegrationSupportSingleClick))
                {
                    SendToExternalLinking(_mostRecentRowData);
                }
            }
            else
            {
                // The use case is recorded before the reentrancy check, so header double-clicks
                // that are then ignored are still counted.
                GuiEnvironment.RecordUseCase("Alert.ColumnHeader.Sort", _sendManager);
                // Every grid column is expected to be a Column; the cast gives access to its
                // ColumnInfo.
                Column column = (Column)dataGridView1.Columns[e.ColumnIndex];

                // ignoreCellDoubleClickSortRequest is a reentrancy guard. The waiting loop below
                // pumps messages with DoEvents, and PerformClick runs another handler, so a second
                // double-click could reach this method mid-sort; this return drops it.
                if (ignoreCellDoubleClickSortRequest) return;
                //sort when clicking on column the first time
                if (_sortingEnabled == false)
                {
                    // First header double-click while sorting is off. For streaming alerts, the
                    // clicked column is preselected and the Group/Sort menu item is clicked in
                    // code, so the same handler as the menu item does the work.
                    if (_streamingAlerts != null)
                    {
                        ignoreCellDoubleClickSortRequest = true;
                        _selectedSortColumnInfo = column.ColumnInfo;
                        groupSortByToolStripMenuItem.PerformClick();
                    }
                    else if (_history != null)
                    {
                        //historical column header double click sorting
                        if (_history.HistoryDisposition != HistoryDisposition.NotSent)
                        {
                            // Historical data is sorted only when some or all of it has arrived.
                            // NotSent and any other state are ignored.
                            if (_history.HistoryDisposition == HistoryDisposition.Done ||
                                _history.HistoryDisposition == HistoryDisposition.MoreAvailable)
                            {
                                // Same hand-off as for streaming, allowed only once history is
                                // Done or MoreAvailable.
                                ignoreCellDoubleClickSortRequest = true;
                                _selectedSortColumnInfo = column.ColumnInfo;
                                groupSortByToolStripMenuItem.PerformClick();
                            }
                        }
                    }
                }
                else
                {
                    //stop processing further double click sort requests
                    ignoreCellDoubleClickSortRequest = true;
                    // Sorting is already on, so this double-click changes the sort direction on
                    // the clicked column. For streaming, the current pacing is backed up and set
                    // to the same interval slowest() uses while the code waits.
                    if (_streamingAlerts != null)
                    {
                        bool bak_FakeStreaming = FakeStreaming;
                        int bak_StreamingAlertIntervalMS = StreamingAlertIntervalMS;
                        FakeStreaming = true;
                        StreamingAlertIntervalMS = 7368;
                        //wait for streaming alerts to finish
                        while (!_streamingAlertsComplete)
                        {
                            // Pumps window messages and sleeps 10 ms per pass. It returns only
                            // once _streamingAlertsComplete is true, and other UI events can run
                            // inside this loop.
                            Application.DoEvents();
                            System.Threading.Thread.Sleep(10);
                        }
                        _selectedSortColumnInfo = column.ColumnInfo;
                        // Direction cycles None to Ascending and Ascending to Descending.
                        // Descending has no branch, so it stays Descending on later double-clicks.
                        if (_selectedSortType == SortType.None)
                        {
                            _selectedSortType = SortType.Ascending;
                        }
                        else if (_selectedSortType == SortType.Ascending)
                        {
                            _selectedSortType = SortType.Descending;
                        }
                        // Copies the header choice into _groupSortBy so the saved group/sort
                        // settings match what the grid shows.
                        this._groupSortBy.SavedSortColumnInfo = this._selectedSortColumnInfo;
                        this._groupSortBy.SavedSortDirectionEnum = this._selectedSortType;
                        DoSorting();
                        // Puts back the pacing that was in effect before the wait.
                        FakeStreaming = bak_FakeStreaming;
                        StreamingAlertIntervalMS = bak_StreamingAlertIntervalMS;
                    }
                    else if (_history != null)
                    {
                        // History rows are re-sorted only when the history state is Done or
                        // MoreAvailable. NotSent and any other state leave the grid unsorted.
                        HistoryDisposition alertHistoryDisposition = _history.HistoryDisposition;
                        if (alertHistoryDisposition != HistoryDisposition.NotSent)
                        {
                            if (alertHistoryDisposition == HistoryDisposition.Done ||
                                alertHistoryDisposition == HistoryDisposition.MoreAvailable)
                            {

                                _selectedSortColumnInfo = column.ColumnInfo;
                                if (_selectedSortType == SortType.None)
                                {
                                    _selectedSortType = SortType.Ascending;
                                }
                                else if (_selectedSortType == SortType.Ascending)
                                {
                                    _selectedSortType = SortType.Descending;
                                }
                                this._groupSortBy.SavedSortColumnInfo = this._selectedSortColumnInfo;
                                this._groupSortBy.SavedSortDirectionEnum = this._selectedSortType;
                                DoSorting();
                            }
                        }
                    }
                }

                // Reached on every header path except the early return above, which leaves the
                // guard to the outer call that set it.
                ignoreCellDoubleClickSortRequest = false;
            }
        }

        void dataGridView1_CellContextMenuStripNeeded(object sender, DataGridViewCellContextMenuStripNeededEventArgs e)
        {
            // Kept so that contextMenuStrip1_Opening can update the graphics menu item for the
            // column under the mouse.
            _lastContextMenuNeededColumnIndex = e.ColumnIndex;
            Column.UpdateGraphicsMenuItem(graphicalIndicatorToolStripMenuItem, dataGridView1, e.ColumnIndex);
        }

        /// <summary>
        /// Saves the grid contents to a file. The first time, the suggested name is the localized
        /// contents prefix followed by the short window name. After that, the name the saver
        /// returned last time is offered again.
        /// </summary>
        void saveContentsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.SaveContents", _sendManager);

            GridContentSaver saver = new GridContentSaver();

            string _defaultFileContentsSaveName = "";

            if (_fileNameSavedContents == null)
            {
                _defaultFileContentsSaveName = XmlHelper.PropertyForCulture(XmlHelper.Node(this._phrases, "FILE_PREFIX_CONTENTS"), "TEXT", "***") + this._shortWindowName;
            }
            else
            {
                _defaultFileContentsSaveName = this._fileNameSavedContents;
            }

            _fileNameSavedContents = saver.saveGridContents(dataGridView1, _defaultFileContentsSaveName);
        }

        void saveAsDefaultToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.SaveDefault", _sendManager);

            // Writes this window's current layout to DEFAULT_ALERT.WTI in the layout manager's
            // directory.
            string configFile = this._layoutManager.Directory + "\\DEFAULT_ALERT.WTI";
            this._layoutManager.SaveOne(this, configFile);
        }

        void clearToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.Clear", _sendManager);

            // Empties the bound list. CellMouseEnter and the click handlers compare row indexes
            // against its count, so stale hovers stop acting on rows that are gone.
            _boundList.Clear();
        }

        /// <summary>
        /// Ignored while columns fill the grid width. For the sector column, a width of 5 px or
        /// less counts as collapsed: row auto-sizing is turned off and every row is set to
        /// DEFAULT_ROW_HEIGHT. A wider sector column switches rows to auto-size over all cells. Any
        /// other column only runs the sector-width check.
        /// </summary>
        void dataGridView1_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
        {
            if (dataGridView1.AutoSizeColumnsMode != DataGridViewAutoSizeColumnsMode.Fill)
            {
                Column column = (Column)(e.Column);
                // An empty string from getSectorColumn means there is no sector column, hence the
                // != "" tests.
                string sectorColumn = TopListForm.getSectorColumn(column);

                if (e.Column.Width <= 5 && column.ColumnInfo.InternalCode == sectorColumn && sectorColumn != "")
                {
                    dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
                    foreach (DataGridViewRow row in dataGridView1.Rows)
                    {
                        row.Height = DEFAULT_ROW_HEIGHT;
                    }
                }
                else if (column.ColumnInfo.InternalCode != sectorColumn)
                {
                    isVerboseColumnWidthMinimum();
                }
                else
                {
                    dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
                }
            }
        }

        /// <summary>
        /// True when any column is the sector column and is 5 px wide or less; false when none
        /// matches, including when there is no sector column.
        /// </summary>
        private bool isVerboseColumnWidthMinimum()
        {
            foreach (DataGridViewColumn dgvColumn in dataGridView1.Columns)
            {
                Column column = (Column)(dgvColumn);
                string sectorColumn = TopListForm.getSectorColumn(column);

                if (column.ColumnInfo.InternalCode == sectorColumn && sectorColumn != "" &&
                    dgvColumn.Width <= 5)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Releases queued streaming alerts so the queue is empty by QueueFinishTime. The time left
        /// is counted in QueuePeriod units, and one alert is held back for each unit. For example,
        /// with 20 queued, 1500 ms left and QueuePeriod 100, 15 are held and 5 are shown. Once the
        /// finish time has passed, all 20 are shown.
        /// </summary>
        void streamingAlertsTimer_Tick(object sender, EventArgs e)
        {
            if (QueuedStreamingAlerts.Count == 0)
            {
                return;
            }
            int howMuchTimeLeft = (int)((QueueFinishTime - System.DateTime.Now).TotalMilliseconds / QueuePeriod);
            // A finish time already in the past gives a negative value; clamping it to 0 releases
            // the whole queue.
            if (howMuchTimeLeft < 0)
                howMuchTimeLeft = 0;
            int count = QueuedStreamingAlerts.Count - howMuchTimeLeft;
            if (count <= 0)
            {
                return;
            }
            List<RowData> ListToShow = new List<RowData>(count);
            for (int i = 0; i < count; ++i)
            {
                ListToShow.Add(QueuedStreamingAlerts[i]);
            }
            // Shown alerts are taken from the front of the queue and removed, so alerts keep their
            // arrival order.
            QueuedStreamingAlerts.RemoveRange(0, count);

            ShowStreamingAlerts(ListToShow, false);
        }

        void normalToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.Speed.Normal", _sendManager);
            normal();
        }

        /// <summary>
        /// Normal is the only preset that sets FakeStreaming to false. It leaves
        /// StreamingAlertIntervalMS at whatever the last preset set.
        /// </summary>
        public void normal()
        {
            FakeStreaming = false;
            mutualExcludeSpeed(normalToolStripMenuItem);
        }

        void slowestToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.Speed.Slowest", _sendManager);
            slowest();
        }

        /// <summary>
        /// Each of the other presets turns FakeStreaming on, sets StreamingAlertIntervalMS to its
        /// own value and checks its own menu item.
        /// </summary>
        public void slowest()
        {
            FakeStreaming = true;
            StreamingAlertIntervalMS = 7368;
            mutualExcludeSpeed(slowestToolStripMenuItem);
        }

        void slowToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.Speed.Slow", _sendManager);
            slow();
        }

        public void slow()
        {
            FakeStreaming = true;
            StreamingAlertIntervalMS = 2714;
            mutualExcludeSpeed(slowToolStripMenuItem);
        }

        void fastToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.Speed.Fast", _sendManager);
            fast();
        }

        public void fast()
        {
            FakeStreaming = true;
            StreamingAlertIntervalMS = 368;
            mutualExcludeSpeed(fastToolStripMenuItem);
        }

        void fasterToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.Speed.Faster", _sendManager);
            faster();
        }

        public void faster()
        {
            FakeStreaming = true;
            StreamingAlertIntervalMS = 136;
            mutualExcludeSpeed(fasterToolStripMenuItem);
        }

        void fastestToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.Speed.Fastest", _sendManager);
            fastest();
        }

        public void fastest()
        {
            FakeStreaming = true;
            StreamingAlertIntervalMS = 50;
            mutualExcludeSpeed(fastestToolStripMenuItem);
        }

        /// <summary>
        /// Radio-style check over _speedItems. Items are matched by their Text, not by reference,
        /// so the item whose text equals the chosen one is checked and every other is unchecked.
        /// </summary>
        void mutualExcludeSpeed(ToolStripMenuItem item)
        {
            foreach (ToolStripMenuItem _item in _speedItems)
            {
                if (_item.Text == item.Text)
                {
                    _item.Checked = true;
                }
                else
                {
                    _item.Checked = false;
                }
            }
        }

        public void SetOddsMakerSettings(OddsMakerConfiguration.OddsMakerConfigMemento settings)
        {
            // Only stores the memento; it is read back unchanged by GetOddsMakerSettings.
            this._userOddsSettings = settings;
        }

        public OddsMakerConfiguration.OddsMakerConfigMemento GetOddsMakerSettings()
        {
            return this._userOddsSettings;
        }

        #region contextMenuStrip1 Methods and Functions

        /// <summary>
        /// Shows the row-specific menu entries only when the hovered row index is still inside the
        /// grid. With more than one selected row the symbol is blanked, so the menu text names no
        /// single symbol. All exceptions here are swallowed, which leaves the menu as it was.
        /// </summary>
        private void ShowRowSpecificMenuItems(RowData alert)
        {
            try
            {
                if (_mostRecentRowIndex != -1 && _mostRecentRowIndex < dataGridView1.Rows.Count)
                {
                    string symbol = CommonAlertFields.GetSymbol(alert, "");
                    if (_selectedRowsList.Count > 1)
                    {
                        symbol = "";
                    }

                    // While this flag is set, CellMouseEnter stops updating the hovered row, so
                    // moving the mouse over the open menu cannot change which alert the menu acts
                    // on. contextMenuStrip1_Closing clears it.
                    _symbolSpecificContextMenuOpen = true;

                    // The grid selection is narrowed to the hovered row. _selectedRowsList was
                    // already filled in contextMenuStrip1_Opening, so the multi-row choice is
                    // kept.
                    foreach (DataGridViewRow row in dataGridView1.SelectedRows)
                    {
                        row.Selected = false;
                    }

                    dataGridView1.Rows[_mostRecentRowIndex].Selected = true;

                    string symbolSpecificMenuItemText = XmlHelper.PropertyForCulture(
                        XmlHelper.Node(_phrases, "SEND_SYMBOL_TO"), "TEXT", "***");

                    // A localized text of "---" hides the send item; otherwise "{symbol}" in the
                    // text is replaced with the symbol, or with nothing when several rows are
                    // selected.
                    if (symbolSpecificMenuItemText == "---")
                    {
                        sendAlertToToolStripMenuItem.Visible = false;
                    }
                    else
                    {
                        sendAlertToToolStripMenuItem.Visible = true;
                    }

                    symbolSpecificMenuItemText = symbolSpecificMenuItemText.Replace("{symbol}", symbol);
                    this.sendAlertToToolStripMenuItem.Text = symbolSpecificMenuItemText;

                    graphicalIndicatorToolStripMenuItem.Visible = true;

                    ToggleSymbolSpecificMenuItems(true, symbol);
                }
            }
            catch
            {
            }
        }

        private void HideRowSpecificMenuItems()
        {
            this.sendAlertToToolStripMenuItem.Visible = false;
            this.graphicalIndicatorToolStripMenuItem.Visible = false;
            ToggleSymbolSpecificMenuItems(false, "");
        }

        /// <summary>
        /// In newest-first mode no header is shown pressed; otherwise only the header of
        /// _selectedSortColumnInfo is pressed.
        /// </summary>
        private void FixCellHeaders()
        {
            foreach (ColumnInfo columnInfo in Columns)
            {
                if (newestFirstToolStripMenuItem.Checked)
                {
                    UpdatePressState(columnInfo, false);
                }
                else
                {
                    if (_selectedSortColumnInfo == columnInfo)
                    {
                        UpdatePressState(columnInfo, true);
                    }
                    else
                    {
                        UpdatePressState(columnInfo, false);
                    }
                }

            }
        }

        private void UpdatePressState(ColumnInfo columnInfo, bool needsToBePressed)
        {
            // Finds the grid column for this ColumnInfo with ==. Single throws if there is no
            // match or more than one.
            var column = dataGridView1.Columns.Cast<Column>().Single(x => x.ColumnInfo == columnInfo);
            Depressible depressible = column.HeaderCell as Depressible;
            if (depressible != null)
            {
                // The header is changed and repainted only when its pressed state actually
                // differs, which avoids redrawing every header on each sort.
                if (depressible.Pressed != needsToBePressed)
                {
                    depressible.Pressed = needsToBePressed;
                    dataGridView1.InvalidateCell(column.HeaderCell);
                }
            }
        }

        /// <summary>
        /// Runs once after settings are imported, then clears _needToRestoreSortBy. Old plain names
        /// such as "Symbol" are mapped to their "D_" codes. A column whose code matches exactly
        /// becomes the sort column and is saved into _groupSortBy. Failing that, a column whose
        /// code equals the import with every "c_" removed is kept as a fallback. The fallback is
        /// used only when no sort column is set, and it is not written to _groupSortBy.
        /// </summary>
        private void RestoreSortByIfNecessary()
        {
            // restore sortBy column from INI file if needed
            if (_needToRestoreSortBy)
            {
                switch (_importSortBy)
                {
                    case "Symbol":
                        _importSortBy = "D_Symbol";
                        break;
                    case "Type":
                        _importSortBy = "D_Type";
                        break;
                    case "Time":
                        _importSortBy = "D_Time";
                        break;
                    case "Description":
                        _importSortBy = "D_Desc";
                        break;
                    case "Quality":
                        _importSortBy = "D_Quality";
                        break;
                }

                ColumnInfo backupColumnInfo = null;
                foreach (ColumnInfo columnInfo in _totalColumns)
                {
                    if (columnInfo.InternalCode == _importSortBy)
                    {
                        _selectedSortColumnInfo = columnInfo;
                        _groupSortBy.SavedSortColumnInfo = columnInfo;
                        break;
                    }
                    else if (columnInfo.InternalCode == _importSortBy.Replace("c_", ""))
                    {
                        backupColumnInfo = columnInfo;
                    }
                }

                _needToRestoreSortBy = false;
                if (_selectedSortColumnInfo == null)
                {
                    _selectedSortColumnInfo = backupColumnInfo;
                }
            }
        }

        /// <summary>
        /// Re-sorts the grid. It snapshots the bound rows, drops same-symbol rows according to the
        /// group type, clears the list and re-adds the rest in the chosen order. Layout is
        /// suspended while rows are re-added. Selection is cleared and header graphics are
        /// refreshed last. With no rows left the grid stays empty.
        /// </summary>
        private void DoSorting()
        {
            List<RowData> boundRows = _boundList.ToList();
            List<RowData> lists = RemoveDuplicateData(boundRows);
            dataGridView1.SuspendLayout();
            _boundList.Clear();
            if (lists.Count > 0)
            {
                foreach (RowData rowData in SortRows(lists, _selectedSortColumnInfo,
                _selectedSortType))
                {
                    _boundList.Add(rowData);
                }
            }

            // The symbolplus layout is applied again after rebinding when the symbol column uses
            // that format.
            if (GlobalDataSettings.GetDataGridColumnSetting(FORM_TYPE, "D_Symbol").Format == "symbolplus")
            {
                DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, _symbolPlusLayout);
            }
            dataGridView1.ClearSelection();

            dataGridView1.ResumeLayout();
            FixCellHeaders();
        }

        /// <summary>
        /// Inserting each row at index 0 reverses the list. With 0 or 1 rows that reversed list is
        /// returned as is. Otherwise the rows are put in SortRowsInitial order, same-symbol rows
        /// are found on that order and removed.
        /// </summary>
        private List<RowData> RemoveDuplicateData(List<RowData> data)
        {
            BindingList<RowData> keptRows = new BindingList<RowData>();
            foreach (RowData rowData in data)
            {
                keptRows.Insert(0, rowData);
            }

            List<RowData> reversedRows = keptRows.ToList();

            if (data.Count > 1)
            {
                keptRows.Clear();

                foreach (RowData rowData in SortRowsInitial(reversedRows))
                {
                    keptRows.Add(rowData);
                }

                List<RowData> sortedRows = keptRows.ToList();

                {
                    List<int> duplicateIndexes = DeletionList(sortedRows);
                    if (duplicateIndexes.Count > 0)
                    {
                        // Indexes are removed highest first so earlier indexes stay valid. For
                        // example, with [1, 4], index 4 goes before 1.
                        foreach (
                            int i in
                            duplicateIndexes.OrderByDescending(x => x))
                        {
                            keptRows.RemoveAt(i);
                        }
                    }
                }
            }
            return keptRows.ToList();
        }

        /// <summary>
        /// Compares each row only with the row right after it, so same-symbol rows are caught only
        /// when they are next to each other in the list passed in. KeepAll deletes nothing. For a
        /// matching pair, KeepNewest deletes the older one, and any other group type deletes the
        /// newer one.
        /// </summary>
        private List<int> DeletionList(List<RowData> rows)
        {
            List<int> deletionIndexList = new List<int>();
            if (_selectedGroupType == GroupType.KeepAll)
            {
                return deletionIndexList;
            }

            foreach (RowData rowData in rows)
            {
                // IndexOf finds the first equal entry, so positions are looked up rather than
                // counted by the loop.
                if (rows.IndexOf(rowData) < rows.Count - 1)
                {
                    var temp = rows[rows.IndexOf(rowData) + 1];
                    string symbolOne = CommonAlertFields.GetSymbol(rowData, "");
                    string symbolTwo = CommonAlertFields.GetSymbol(temp, "");
                    // if the symbols are the same, compare their timeFrame
                    if (symbolOne == symbolTwo)
                    {
                        long timeT = CommonAlertFields.GetTimeT(rowData);
                        long tempTimeT = CommonAlertFields.GetTimeT(temp);

                        // Worked case: symbol X at time 100 followed by X at time 90. KeepNewest
                        // deletes the second row, and another group type deletes the first. On
                        // equal times the else branch runs: KeepNewest deletes the first row and
                        // other types delete the second.
                        if (timeT > tempTimeT)
                        {
                            if (_selectedGroupType == GroupType.KeepNewest)
                            {
                                deletionIndexList.Add(rows.IndexOf(temp));
                            }
                            else
                            {
                                deletionIndexList.Add(rows.IndexOf(rowData));
                            }
                        }
                        else
                        {
                            if (_selectedGroupType == GroupType.KeepNewest)
                            {
                                deletionIndexList.Add(rows.IndexOf(rowData));
                            }
                            else
                            {
                                deletionIndexList.Add(rows.IndexOf(temp));
                            }
                        }
                    }
                }
            }
            // A row can be flagged both as the later member of one pair and the earlier member of
            // the next; Distinct leaves each index once.
            return deletionIndexList.Distinct().ToList();
        }

        /// <summary>
        /// Variant that checks each row in data against the rows already listed in rows, matched by
        /// symbol. KeepAll deletes nothing. Among listed rows with the same time as the new row,
        /// the first is kept and later ones are deleted. Older listed rows are deleted under
        /// KeepNewest; in no-repeat mode this also needs processNewlyArrivedData to accept the new
        /// row. Otherwise foundOlderAlert is set. Newer listed rows set foundOlderAlert under
        /// KeepNewest, with the same no-repeat condition, and are deleted under other group types.
        /// </summary>
        private List<int> DeletionList(List<RowData> rows, List<RowData> data)
        {
            List<int> deletionIndexList = new List<int>();
            if (_selectedGroupType == GroupType.KeepAll)
            {
                return deletionIndexList;
            }

            foreach (RowData rowData in data)
            {
                int latestRowDataIndex = 0;
                bool processedLatestRowData = false;
                bool foundOlderAlert = false;
                long rowDataTimeT = CommonAlertFields.GetTimeT(rowData);

                // In no-repeat mode the first time seen for each symbol is recorded in
                // _symbolDelayTable; later rows for that symbol do not overwrite it. GetTime must
                // return a value here, or .Value throws.
                if (_inNoRepeatMode)
                {
                    string delaySymbol = CommonAlertFields.GetSymbol(rowData, "");
                    DateTime delayTime = CommonAlertFields.GetTime(rowData).Value;
                    if (!_symbolDelayTable.ContainsKey(delaySymbol))
                    {
                        _symbolDelayTable.Add(delaySymbol, delayTime);
                    }
                }

                foreach (RowData row in rows)
                {
                    if (CommonAlertFields.GetSymbol(rowData, "") == CommonAlertFields.GetSymbol(row, ""))
                    {
                        long rowTimeT = CommonAlertFields.GetTimeT(row);

                        // found alert with latest timeframe
                        if (rowDataTimeT == rowTimeT)
                        {
                            //keep the first alert with latest timeframe by deleting the others
                            if (processedLatestRowData == false)
                            {
                                latestRowDataIndex = rows.IndexOf(row);
                                processedLatestRowData = true;
                            }
                            else
                            {
                                deletionIndexList.Add(rows.IndexOf(row));
                            }
                        } //row has older timeframe
                        else if (rowDataTimeT > rowTimeT)
                        {
                            // With KeepNewest, an older shown row is dropped. In no-repeat mode
                            // this happens only when processNewlyArrivedData accepts the new row.
                            // Otherwise the older row stays, and foundOlderAlert is set.
                            if (_selectedGroupType == GroupType.KeepNewest && _inNoRepeatMode == true
                                    && this.processNewlyArrivedData(rowData) == true)
                            {
                                deletionIndexList.Add(rows.IndexOf(row));
                            }
                            else if (_selectedGroupType == GroupType.KeepNewest && _inNoRepeatMode == false)
                            {
                                deletionIndexList.Add(rows.IndexOf(row));
                            }
                            else
                            {
                                foundOlderAlert = true;
                            }
                        }
                            // row has newer timeFrame
                        else
                        {
                            if (_selectedGroupType == GroupType.KeepNewest && _inNoRepeatMode == true
                                && this.processNewlyArrivedData(rowData) == true)
                            {
                                foundOlderAlert = true;
                            }
                            else if (_selectedGroupType == GroupType.KeepNewest && _inNoRepeatMode == false)
                            {
                                foundOlderAlert = true;
                            }
                            else
                            {
                                deletionIndexList.Add(rows.IndexOf(row));
                            }
                        }
                    }

                    // Checked after every listed row. Once an older alert has been found and the
                    // same-time row has been located, that same-time row's index is also queued
                    // for deletion. Repeats are removed by Distinct at the end.
                    if (foundOlderAlert & processedLatestRowData)
                    {
                        deletionIndexList.Add(latestRowDataIndex);
                    }
                }
            }
            return deletionIndexList.Distinct().ToList();
        }

        private void contextMenuStrip1_Opening(object sender, CancelEventArgs e)
        {
            // Rebuilt on every opening. It is filled only when more than one cell is selected,
            // with one entry per distinct owning row, taken from _boundList by the grid row's
            // index.
            _selectedRowsList = new List<RowData>();

            if (dataGridView1.SelectedCells.Count > 1)
            {
                foreach (var row in dataGridView1.SelectedCells.Cast<DataGridViewCell>().Select(cell => cell.OwningRow).Distinct().ToList())
                {
                    _selectedRowsList.Add(_boundList[row.Index]);
                }
            }

            // _currentRowData is null once the mouse has left a cell, so opening the menu over an
            // empty area hides the row-specific items.
            if (this._currentRowData != null)
                this.ShowRowSpecificMenuItems(this._currentRowData);
            else
                this.HideRowSpecificMenuItems();

            if (GuiEnvironment.RobotStrategyMenuCode != null)
            {
                string symbol = "";
                // The strategy hook gets a symbol only for a single hovered row, and an empty one
                // when several rows are selected.
                if (this._currentRowData != null && _selectedRowsList.Count < 2)
                {
                    symbol = CommonAlertFields.GetSymbol(this._currentRowData, "");
                }
                GuiEnvironment.RobotStrategyMenuCode(this.contextMenuStrip1, symbol, "ALERTS", this._currentRowData);
            }

            // Visibility rules are applied after the row items and strategy items are set, so
            // hidden items and limited mode win over them.
            GuiEnvironment.HideMenuItems(contextMenuStrip1.Items);
            this.UpdateTimeFrameMenuItems();
            GuiEnvironment.EnforceLimitedMode(this.contextMenuStrip1);

            Column.UpdateGraphicsMenuItem(graphicalIndicatorToolStripMenuItem, dataGridView1, _lastContextMenuNeededColumnIndex);

            // The link-channel submenu is cleared and rebuilt each time, so its check mark always
            // matches the current _linkChannel.
            symbolLinkingToolStripMenuItem.DropDown.Items.Clear();

            //Floating forms exclude the DockWindowChannel from the link channel list
            bool isFloatingForm = string.IsNullOrEmpty(GuiEnvironment.GetDockWindowID(this));

            // A floating form has no dock window ID, so the dock window channel is left out of its
            // list.
            foreach (var channel in SymbolLinkChannels.Channels)
            {
                if (channel.Key == SymbolLinkChannels.DockWindowChannel && isFloatingForm) continue;

                var channelItem = new ToolStripMenuItem(channel.Key, null, (a, b) =>
                {
                    // Each menu item's lambda captures its own foreach variable, so clicking an
                    // item sets that item's channel.
                    SetLinkChannel(channel.Key);
                });
                channelItem.BackColor = channel.Value;
                // The text colour comes from GradientInfo.AltColor of the channel colour, so the
                // label stands out on the coloured background.
                var txtCol = GradientInfo.AltColor(channel.Value);
                channelItem.ForeColor = txtCol;
                channelItem.Checked = _linkChannel == channel.Key;
                symbolLinkingToolStripMenuItem.DropDown.Items.Add(channelItem);
            }

        }

        private void dataGridView1_CellMouseEnter(object sender, DataGridViewCellEventArgs e)
        {
            int rowIndex = e.RowIndex;
            // Hover tracking is paused while the symbol-specific menu is open. _mostRecentRowData
            // stays set after the mouse leaves, while _currentRowData is cleared by
            // CellMouseLeave. Any exception here is swallowed.
            if (rowIndex != -1 && !_symbolSpecificContextMenuOpen)
            {
                try
                {
                    // Checks the bound list so a cleared grid does not crash.
                    if (this._boundList.Count > rowIndex)
                    {
                        this._currentRowData = this._boundList[rowIndex];
                        this._mostRecentRowData = _currentRowData;
                        this._mostRecentRowIndex = rowIndex;
                    }
                }
                catch
                {
                }
            }
        }

        private void dataGridView1_CellMouseLeave(object sender, DataGridViewCellEventArgs e)
        {
            this._currentRowData = null;
        }

        //create the menu to be displayed as a dropdown menu for the "send alert(s) to >" menu item...
        private void sendAlertToToolStripMenuItem_MouseEnter(object sender, EventArgs e)
        {
            // Exactly one item means only the placeholder sub-item is present. It is replaced by a
            // makeSendToContextMenu built for the hovered row, and switched to the selected rows
            // when more than one is selected. On later hovers the existing menu object is pointed
            // at the current row, or at the multi-row selection, instead of being built again.
            if (this.sendAlertToToolStripMenuItem.DropDownItems.Count == 1) //only add to it once...
            {
                this.sendAlertToToolStripMenuItem.DropDownItems.Clear(); //delete the "empty" sub menu...

                this._sendToContextMenu = new makeSendToContextMenu(this, this,
                    this.sendAlertToToolStripMenuItem,
                    this._mostRecentRowData,
                    this._sendManager, this._config, this._connectionMaster, false, null);

                //if more than one row is selected, alter the context menu so that the (all) options are sent
                if (_selectedRowsList.Count > 1)
                {
                    _sendToContextMenu.setRowDataList(_selectedRowsList);
                }
            }
            else
            {
                //adjust the _sendToContextMenu object when it is triggered by asking for a dropdown menu...
                //see which row is selected and adjust the entries in the menu accordingly...
                if (_mostRecentRowData != null)
                {
                    if (_selectedRowsList.Count > 1)
                    {
                        _sendToContextMenu.setRowDataList(_selectedRowsList);
                    }
                    else
                    {
                        string exchange = CommonAlertFields.GetExchange(_mostRecentRowData, "");
                        string symbol = CommonAlertFields.GetSymbol(_mostRecentRowData, "");

                        // For a single row the menu is given that row's own symbol and exchange.
                        _sendToContextMenu.setRowData(_mostRecentRowData, _config, symbol, exchange, _connectionMaster, null);
                    }
                }
            }
        }

        //if a cell is hovered over and a "get help for alert" item is selected, bring up the help page for that alert type...
        private void getHelpAlertMenuItem_Click(object sender, EventArgs e)
        {
            // Opens help only when a row has been hovered and its alert type is not empty.
            if (_mostRecentRowData != null)
            {
                string alertType = CommonAlertFields.GetAlertType(_mostRecentRowData, "");
                if (alertType != "")
                {
                    GuiEnvironment.gotoHelpForAlert(alertType);
                }
            }
        }

        private void contextMenuStrip1_Closing(object sender, ToolStripDropDownClosingEventArgs e)
        {
            //if the context menu has closed then the user is no longer specifically thinking about a particular alert
            _symbolSpecificContextMenuOpen = false;
        }

        /// <summary>
        /// Acts only when newest-first is not already on. It turns sorting off, unchecks Group/Sort
        /// and enables the actions and don't-repeat items. Streaming windows re-apply the current
        /// config with _initialSortDataAvailable reset. History windows clear the rows and request
        /// history again, using the stored timeframe config if there is one, or else the current
        /// config with no start or end. Headers are fixed in every case.
        /// </summary>
        private void newestFirstToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.ViewMode.NewestFirst", _sendManager);

            if (newestFirstToolStripMenuItem.Checked == false)
            {
                if (CurrentlyUsingHistory == false)
                {
                    // _wasSortingEnabled is cleared only when the window is not showing history.
                    _wasSortingEnabled = false;
                }
                //for streaming alerts.
                newestFirstToolStripMenuItem.Checked = true;
                actionsToolStripMenuItem.Enabled = true;
                _sortingEnabled = false;
                groupSortByToolStripMenuItem.Checked = false;

                dontRepeatForToolStripMenuItem.Enabled = true;
                if (_streamingAlerts != null)
                {
                    _initialSortDataAvailable = false;
                    this.SetConfiguration(_config);
                }
                else if (_history != null) //for historical alerts
                {
                    _boundList.Clear();
                    CurrentlyUsingHistory = true;
                    HistoryTimeFrame.ConfigHistory configHistory = _timeframe.HistorySetting;
                    if (configHistory.itemConfig != null)
                    {
                        SetConfigHistory(configHistory.itemConfig, configHistory.itemStart, configHistory.itemEnd);
                    }
                    else
                    {
                        SetConfigHistory(_config, null, null);
                    }
                }
            }
            FixCellHeaders();   // do this last so that it doesn't place graphics in initial column headers that are overwritten
        }

        /// <summary>
        /// Copies the saved sort direction, sort column and grouping from _groupSortBy into backup
        /// fields. restoreGroupSortByData writes them back.
        /// </summary>
        private void saveGroupSortByData()
        {
            _selectedSortTypeBak = this._groupSortBy.SavedSortDirectionEnum;
            _selectedSortColumnInfoBak = this._groupSortBy.SavedSortColumnInfo;
            _selectedGroupTypeBak = this._groupSortBy.SavedKeepingSymbolEnum;
        }

        private void restoreGroupSortByData()
        {
            // Writes back whatever saveGroupSortByData last captured. Without an earlier save, the
            // backup fields' current values are written.
            this._groupSortBy.SavedSortDirectionEnum = _selectedSortTypeBak;
            this._groupSortBy.SavedSortColumnInfo = _selectedSortColumnInfoBak;
            this._groupSortBy.SavedKeepingSymbolEnum = _selectedGroupTypeBak;
        }
        #endregion
    }
}
