/*
 * Merges batches of incoming alert rows into the grid's bound list and handles the window's
 * right-click menu commands. ShowStreamingAlerts takes one of three routes. With group sorting on,
 * the first batch is inserted and then fully re-sorted by DoSorting. After that, later batches go
 * into place one row at a time through SortIndex. With sorting off, rows are put at the top,
 * newest first, and no-repeat mode can filter them through the per-symbol time table. Each batch
 * collects symbols and spoken texts for the actions object, trims the list to MAX_ITEMS and
 * restores the scroll position. The menu handlers reset the shared state (_symbolDelayTable,
 * _inNoRepeatMode, _sortingEnabled, _initialSortDataAvailable and the history checkmarks) and then
 * call SetConfiguration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.XML;
using Facebook;
using System.Diagnostics;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.OddsMaker;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ServerConnection;
using System.Drawing;

namespace CyleNia.TIProGUI
{
    public partial class AlertForm : Form, ISaveLayout, ICultureListener, IFont, IGrid, IRowSelect, IDemoMode, ICanConfigure, IChildable,
        IContextMenuStrip, ISnapToGrid, ISupportLimitedMode, IAccountStatusChanged, IClearData, IHoldOddsMakerConfig, ICanRefreshNow,
        IHaveGrids, ISymbolLinkingChannel, IHandlesStrategies
    {

        #region Streaming Alert Logic

        //Returns rules needed to properly format tts message in global settings for alert.
        private Dictionary<string, string> GetSubstitutionRules(RowData data)
        {
            // Builds the placeholder values for one alert: its description, price, symbol and
            // window name. These fill the alert template when the spoken text is made.
            Dictionary<string, string> map = new Dictionary<string, string>();

            string description = data.GetAsString("c_D_Desc", "");
            double price = CommonAlertFields.GetPrice(data, 0);

            int tagIndex;
            // Keeps only the text before the first colon, or, failing that, before the first
            // period. For example, "New high: 12.50" becomes "New high" and "Gap up. Volume
            // rising" becomes "Gap up". A separator at index 0 does not count, so ":x.y" is cut at
            // the period and gives ":x".
            if ((tagIndex = description.IndexOf(":")) > 0)
            {
                description = description.Substring(0, tagIndex);
            }
            else if ((tagIndex = description.IndexOf(".")) > 0)
            {
                description = description.Substring(0, tagIndex);
            }

            map.Add("DESCRIPTION", description);
            // A missing price gives 0. ToString formats the price in the current culture.
            map.Add("PRICE", price.ToString());
            map.Add("SYMBOL", CommonAlertFields.GetSymbol(data, ""));
            map.Add("WINDOW_NAME", GetWindowName());

            return map;
        }

        private string GetAlertTemplate()
        {
            // An empty or null user template falls back to the built-in default, so there is
            // always a template to fill.
            if (string.IsNullOrEmpty(GuiEnvironment.AlertWindowAlertTemplate))
            {
                return GuiEnvironment.DefaultAlertTemplate;
            }
            else
            {
                return GuiEnvironment.AlertWindowAlertTemplate;
            }
        }

        private void ShowStreamingAlerts(List<RowData> data, bool ignoreActions = false)
        {
            // These four lists hold only the current batch. Clearing them first keeps symbols and
            // texts from earlier batches from being performed again.
            _notInRepeatList.Clear();
            _newlyProcessedList.Clear();
            _newlyProcessedListText.Clear();
            _notInRepeatListText.Clear();
            // Stays false while the grid is being changed. It is set back to true on both exit
            // paths, the early return and the normal end.
            _streamingAlertsComplete = false;
            this.SuspendLayout();
            bool scrolled = false;
            // The scroll position is saved before the bound list changes, because inserts and
            // removals shift the rows under the view.
            int firstDisplayedScrollingRowIndex = this.dataGridView1.FirstDisplayedScrollingRowIndex;
            int firstDisplayedScrollingColumnIndex = this.dataGridView1.FirstDisplayedScrollingColumnIndex;
            // With no displayed column there is no cell to scroll back to. The whole batch is left
            // out of the list, and no actions run for it.
            if (firstDisplayedScrollingColumnIndex == -1)
            {
                _streamingAlertsComplete = true;
                this.ResumeLayout();
                return;
            }
            // Becomes true only when trimming removes the row at the saved first-displayed index.
            // When that happens, the view is moved to the top afterwards.
            bool firstRowIsSelected = false;
            bool hasSelectedRow = this.dataGridView1.SelectedCells.Count > 0;
            // An empty batch with sorting on falls through to the else branch, where the loops do
            // nothing. Only the selection, trimming and scroll steps then run.
            if (_sortingEnabled && data.Count > 0)
            {
                // Becomes true only after a first sorted batch has left rows in the list. Until
                // then, batches take the full re-sort path below.
                if (_initialSortDataAvailable)
                {
                    var filteredData = RemoveDuplicateData(data);
                    int insertionIndex = 0;
                    foreach (var dataRow in filteredData) //Go through all newly received data
                    {
                        // The recent flag marks rows from this batch. It is used for deletion
                        // tracking and highlighting and is cleared again before the method ends.
                        dataRow.setRecent(true);
                        //Begin consolidating to be read by TTS.
                        _notInRepeatList.Add(CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(dataRow, ""));
                        _notInRepeatListText.Add(_actions.GetTextToSpeak(GetAlertTemplate(), GetSubstitutionRules(dataRow)));

                        // SortIndex scans the current _boundList, so each row is placed among the
                        // rows already there, including rows inserted earlier in this same batch.
                        insertionIndex = SortIndex(dataRow, _selectedSortColumnInfo, _selectedSortType);
                        if (insertionIndex >= _boundList.Count)
                        {
                            _boundList.Add(dataRow);
                        }
                        else
                        {
                            _boundList.Insert(insertionIndex, dataRow);
                        }
                    }

                    // A snapshot copy, so DeletionList works on a fixed list while _boundList
                    // itself is changed below.
                    var sortedListWithNewData = _boundList.ToList();

                    var deletionList = DeletionList(sortedListWithNewData, filteredData);

                    var deletedSymbols = new List<string>();

                    if (deletionList.Count > 0)
                    {
                        // Indices are removed from highest to lowest, so each removal leaves the
                        // remaining lower indices valid. Removing 2 first would shift a later
                        // index 5 down to 4.
                        foreach (int i in deletionList.OrderByDescending(x => x)) //Start from Last Index
                        {
                            // Only rows from this batch are recorded. The actions then skip
                            // symbols that were dropped right after arriving.
                            if (_boundList[i].isRecent())
                            {
                                deletedSymbols.Add(CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(_boundList[i], ""));
                            }
                            _boundList.RemoveAt(i);
                        }
                    }

                    if (ignoreActions == false)
                    {
                        List<string> actionSymbolsList = new List<string>();
                        List<string> notInListSymbols = new List<string>();

                        if (_notInRepeatList.Count > 0)
                        {
                            notInListSymbols = _notInRepeatList.ToList();
                        }

                        foreach (var it in notInListSymbols.ToList())
                        {
                            // The match is by symbol string. A symbol removed once is therefore
                            // left out of the actions for every entry it has in this batch.
                            if (!deletedSymbols.Contains(it))
                            {
                                actionSymbolsList.Add(it);
                            }
                        }

                        if (actionSymbolsList.Count > 0)
                        {
                            _actions.Perform(actionSymbolsList);
                        }
                    }

                    //Highlight rows after sort, remove recent flag.
                    foreach (DataGridViewRow dataGridViewRow in dataGridView1.Rows)
                    {
                        // Rows added in this batch get the highlight style and lose their recent
                        // flag. Every other row gets its normal style again, because sorted
                        // inserts move rows to new grid positions.
                        RowData row = (RowData)dataGridViewRow.DataBoundItem;
                        if (row.isRecent())
                        {
                            row.setRecent(false);
                            dataGridViewRow.DefaultCellStyle = _highlightStyle;
                        }
                        else
                            StyleRow(dataGridViewRow); // Mono's grid raises no RowsAdded to do this
                    }
                }
                else
                {

                    // This path treats the batch as a fresh start, so the no-repeat times from
                    // before are dropped.
                    _symbolDelayTable.Clear();

                    foreach (var rowData in data)
                    {
                        rowData.setRecent(true);

                        _boundList.Insert(0, rowData);

                        // Each prepended row pushes the visible rows down by one, so the saved
                        // index goes up with it. For example, index 3 with two new rows becomes 5.
                        // At index 0 the view stays at the top and shows the new rows.
                        if (firstDisplayedScrollingRowIndex > 0)
                        {
                            ++firstDisplayedScrollingRowIndex;
                        }

                    }
                    // re-sort our data once
                    _selectedGroupType = _groupSortBy.SavedKeepingSymbolEnum;
                    // The saved group-sort column and direction are restored before DoSorting, so
                    // the first full sort uses the user's saved order.
                    _selectedSortColumnInfo = _groupSortBy.SavedSortColumnInfo;
                    _selectedSortType = _groupSortBy.SavedSortDirectionEnum;

                    DoSorting();

                    // The flag is set only if rows exist. An empty first batch keeps the next
                    // batch on this full-sort path.
                    if (_boundList.Count > 0)
                    {
                        _initialSortDataAvailable = true;
                    }

                    foreach (DataGridViewRow dataGridViewRow in dataGridView1.Rows)
                    { //Highlight after sorted. Remove recently added flag.

                        RowData row = (RowData)dataGridViewRow.DataBoundItem;

                        // On the initial sort the whole list counts as new, so every row is
                        // highlighted and none keeps the recent flag.
                        row.setRecent(false);

                        dataGridViewRow.DefaultCellStyle = _highlightStyle;

                    }
                }
            }
            else
            {
                // Alert data is faster than xml config parsing, so waiting for our config to process before
                // appending our data should allow for proper sorting in most cases.

                foreach (RowData rowData in data)
                {
                    // Process symbol delay Before adding data
                    string symbol = CommonAlertFields.GetSymbol(rowData, "");
                    // The row check matters only in no-repeat mode. Outside it, rows without a
                    // symbol or time are still added.
                    DateTime? time = CommonAlertFields.GetTime(rowData);
                    bool rowDataIsGood = isRowDataGood(time, symbol);

                    //Logic Behind NoRepeat Mode
                    if (_inNoRepeatMode)
                    {
                        //Bad data or a repeated symbol in no repeat mode, skip
                        if (!rowDataIsGood || !processNewlyArrivedData(rowData))
                        {
                            // processNewlyArrivedData has already added accepted rows to the
                            // newly-processed lists. Rejected rows are neither displayed nor
                            // spoken.
                            continue;
                        }
                    }
                    //Add data
                    if (!_inNoRepeatMode)
                    {
                        // The not-in-repeat lists are filled only outside no-repeat mode. Inside
                        // it, the newly-processed lists play the same role.
                        _notInRepeatList.Add(CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(rowData, ""));
                        _notInRepeatListText.Add(_actions.GetTextToSpeak(GetAlertTemplate(), GetSubstitutionRules(rowData)));
                    }
                    // Index 0 keeps the list newest first. The oldest rows collect at the end,
                    // where trimming removes them.
                    _boundList.Insert(0, rowData);
                    if (firstDisplayedScrollingRowIndex > 0)
                    {
                        ++firstDisplayedScrollingRowIndex;
                    }
                }
                // Mono's grid raises no RowsAdded for rows the bound list adds, and its rows keep
                // their styles by place, so there every row is styled again by its own alert.
                if (Type.GetType("Mono.Runtime") != null)
                    StyleAllRows();

                // The symbolplus format sizes itself from its content, so its layout is
                // recalculated after new rows arrive.
                if (CyleNia.ZenbeLio.GlobalDataSettings.GetDataGridColumnSetting(FORM_TYPE, "D_Symbol").Format == "symbolplus")
                {
                    //Get AutoSize To RecalculateWidth
                    DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, this._symbolPlusLayout);
                }

                //Read
                if (ignoreActions == false)
                {
                    //Consolidate based on _inNoRepeatMode
                    if (_inNoRepeatMode)
                    {
                        // Performs the texts for the list that matches the current mode. An empty
                        // list performs nothing.
                        if (_newlyProcessedListText.Count > 0)
                            _actions.Perform(_newlyProcessedListText);
                    }
                    else
                    {
                        if (_notInRepeatListText.Count > 0)
                            _actions.Perform(_notInRepeatListText);
                    }

                }
            }

            if (!hasSelectedRow)
            {
                // Inserting rows can make the grid select a cell. If nothing was selected before
                // the batch, the selection is cleared again.
                this.dataGridView1.ClearSelection();
            }

            // Removes rows from the end, the oldest in newest-first mode, until at most MAX_ITEMS
            // remain.
            while (_boundList.Count > MAX_ITEMS)
            {
                scrolled = true;
                // If the saved first-displayed index is removed, it would point past the end. For
                // example, with a saved index of 7, removing index 7 sets the flag and the view
                // goes back to row 0.
                if (!firstRowIsSelected && _boundList.Count - 1 == firstDisplayedScrollingRowIndex)
                    firstRowIsSelected = true;
                _boundList.RemoveAt(_boundList.Count - 1);
            }
            if (scrolled == true && firstRowIsSelected == true)
            {
                dataGridView1.FirstDisplayedCell = dataGridView1.Rows[0].Cells[firstDisplayedScrollingColumnIndex];
            }
            else if (firstDisplayedScrollingRowIndex >= 0 && firstDisplayedScrollingRowIndex <= this.dataGridView1.Rows.Count - 1)
            {
                dataGridView1.FirstDisplayedCell =
                    dataGridView1.Rows[firstDisplayedScrollingRowIndex].Cells[firstDisplayedScrollingColumnIndex];
            }
            // Mono's grid does not scroll on FirstDisplayedCell, and follows the current row down
            // as rows go in above it. There the saved first cell is made current, which scrolls it
            // back into view from above. Not while a row's menu is open: the current row's RowEnter
            // would move that menu onto the new first row.
            if (Type.GetType("Mono.Runtime") != null && dataGridView1.FirstDisplayedCell != null && !_symbolSpecificContextMenuOpen)
            {
                // Outside a row's open menu, the saved first cell is made current, which scrolls
                // it back into view. Making a cell current can select it, so the selection is
                // cleared again if none existed before.
                dataGridView1.CurrentCell = dataGridView1.FirstDisplayedCell;
                if (!hasSelectedRow)
                    dataGridView1.ClearSelection();
            }

            this.ResumeLayout();
            _streamingAlertsComplete = true;
        }

        /// <summary>
        /// Needs both a non-empty symbol and a time. processNewlyArrivedData reads the time with
        /// .Value, so this check must come first.
        /// </summary>
        private bool isRowDataGood(DateTime? time, string symbol)
        {

            if (!string.IsNullOrEmpty(symbol))
            {
                if (time.HasValue)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether a symbol may be shown again in no-repeat mode, keyed by symbol in
        /// _symbolDelayTable. The first alert for a symbol is always accepted and its time
        /// recorded. Accepted rows also have their symbol and spoken text added to the
        /// newly-processed lists.
        /// </summary>
        private bool processNewlyArrivedData(RowData rowData)
        {

            //Get symbol.
            string symbol = CyleNia.ZenbeLio.CommonAlertFields.GetSymbol(rowData, "");
            DateTime time = CyleNia.ZenbeLio.CommonAlertFields.GetTime(rowData).Value;

            //Comparing time of alert with oldTime+rpeatInterval in table. 
            if (!_symbolDelayTable.ContainsKey(symbol)) //Symbol not in table, add it
            {
                _symbolDelayTable.Add(symbol, time);

            }
            else
            {
                //Don't repeat is off if repeat interval is 0
                if (_repeatInterval == 0)
                {
                    // With an interval of 0, any symbol already in the table is rejected. Only its
                    // first alert since the table was last cleared gets through.
                    return false;
                }

                DateTime oldDateTime = _symbolDelayTable[symbol]; //Symbol in table, get old time

                //Get difference in time

                if (Math.Abs((int)(time.Subtract(oldDateTime)).TotalMinutes) >= _repeatInterval)
                {
                    _symbolDelayTable.Remove(symbol);
                    _symbolDelayTable.Add(symbol, time);
                }
                else
                {
                    return false; //Don't Add the data. Symbol should not be read
                }
            }

            _newlyProcessedList.Add(symbol);
            _newlyProcessedListText.Add(_actions.GetTextToSpeak(GetAlertTemplate(), GetSubstitutionRules(rowData)));
            return true;
        }

        /// <summary>
        /// Finds where rowData belongs in the already sorted _boundList with a linear scan. index
        /// holds one past the last element that should stay ahead of the new row. The scan returns
        /// at the first element that should come after it. With no sort column, or when the row
        /// lacks the sort value, the result is the list count, which appends the row.
        /// </summary>
        private int SortIndex(RowData rowData, ColumnInfo sortColumnInfo, SortType sortType)
        {
            int index = 0;

            List<RowData> sortedList = _boundList.ToList();

            if (sortColumnInfo == null)
            {
                return sortedList.Count;
            }

            string value = "";
            try
            {
                value = rowData.Data[sortColumnInfo.WireName].ToString();
            }
            catch (KeyNotFoundException)
            {
                return sortedList.Count;
            }

            if (value == null)
            {
                return sortedList.Count;
            }

            if (sortedList.Count > 0)
            {
                foreach (RowData element in sortedList)
                {

                    // Do these columns need specialized sorting

                    if (!sortColumnInfo.IsNumeric() && sortColumnInfo.InternalCode != "D_Quality")
                    {
                        string elem1 = rowData.GetAsString(sortColumnInfo.WireName, "");
                        string elem2 = "";
                        try
                        {
                            elem2 = (string)element.Data[sortColumnInfo.WireName];
                        }
                        catch
                        {
                            // Elements without this key, or whose value is not a string, are
                            // skipped and do not move index.
                            continue;
                        }

                        int comparison;

                        comparison = String.Compare(elem1, elem2, true);

                        // Equal values place the new row after the existing ones in both
                        // directions. For example, with descending TSLA, MSFT, AAPL, the new row
                        // IBM passes TSLA and MSFT and stops at AAPL, giving 2.
                        if (sortType == SortType.Descending)
                        {
                            if (comparison <= 0)
                            {
                                // With Descending, the list runs from large to small. The new row
                                // goes after every element that is greater than or equal to it.
                                index = sortedList.IndexOf(element) + 1;
                            }
                            else
                            {
                                return index;
                            }
                        }
                        else
                        {
                            // Ascending with AAPL, MSFT, TSLA: IBM is at least AAPL, so index
                            // becomes 1. It is less than MSFT, so the method returns 1.
                            if (comparison >= 0)
                            {
                                index = sortedList.IndexOf(element) + 1;
                            }
                            else
                            {
                                return index;
                            }
                        }
                    }
                    else
                    {
                        // Numeric and quality columns are compared by their parsed values.

                        double rowValue = 0;
                        // If the new row has no value for the column, rowValue stays 0 and it is
                        // placed as 0.
                        if (rowData.Data.ContainsKey(sortColumnInfo.WireName))
                        {
                            ServerFormats.TryParse(rowData.GetAsString(sortColumnInfo.WireName, ""), out rowValue);
                        }

                        // Elements without the key are skipped and leave index unchanged.
                        if (element.Data.ContainsKey(sortColumnInfo.WireName))
                        {
                            double elementValue;
                            ServerFormats.TryParse(element.GetAsString(sortColumnInfo.WireName, ""), out elementValue);

                            if (sortType == SortType.Descending)
                            {
                                // For example, with descending 9, 5, 2 and a new value of 5: 5 ≤ 9
                                // gives 1, 5 ≤ 5 gives 2, and 5 > 2 returns 2, so the new row goes
                                // just after the existing 5.
                                if (rowValue <= elementValue)
                                {
                                    index = sortedList.IndexOf(element) + 1;
                                }
                                else
                                {
                                    return index;
                                }
                            }
                            else
                            {
                                if (rowValue >= elementValue)
                                {
                                    index = sortedList.IndexOf(element) + 1;
                                }
                                else
                                {
                                    return index;
                                }
                            }

                        }
                    }
                }
            }
            return index;
        }

        /// <summary>
        /// Sorts a whole list. Without a column it sorts by alert time. Plain and symbolplus
        /// columns are sorted as strings, except D_Quality. All other columns, D_Quality included,
        /// are sorted as doubles. The default for missing values changes with the direction so that
        /// missing values sort last in both directions.
        /// </summary>
        private List<RowData> SortRows(List<RowData> rows, ColumnInfo sortColumnInfo, SortType sortType)
        {
            if (sortColumnInfo == null)
            {

                if (sortType == SortType.Descending)
                {
                    // A missing time counts as MinValue when descending and MaxValue when
                    // ascending, so it comes last either way.
                    return rows.OrderByDescending(x => CommonAlertFields.GetTime(x, DateTime.MinValue)).ToList();
                }
                else
                {
                    return rows.OrderBy(x => CommonAlertFields.GetTime(x, DateTime.MaxValue)).ToList(); //Oldest First
                }
            }
            else if (sortColumnInfo.Format == "" || sortColumnInfo.Format == "symbolplus")
            {
                if (sortColumnInfo.InternalCode != "D_Quality")
                {
                    if (sortType == SortType.Descending)
                    {
                        // A missing string counts as "" when descending, the smallest value, so it
                        // ends up last. When ascending it counts as LAST_STRING.
                        return rows.OrderByDescending(x => x.GetAsString(sortColumnInfo.WireName, "")).ToList();
                    }
                    else
                    {
                        return rows.OrderBy(x => x.GetAsString(sortColumnInfo.WireName, LAST_STRING)).ToList();
                    }
                }
            }
            if (sortType == SortType.Descending)
            {
                // Missing numbers count as negative infinity when descending and positive infinity
                // when ascending, so they sort last.
                return rows.OrderByDescending(x => x.GetAsDouble(sortColumnInfo.WireName, Double.NegativeInfinity)).ToList();
            }
            else
            {
                return rows.OrderBy(x => x.GetAsDouble(sortColumnInfo.WireName, Double.PositiveInfinity)).ToList();
            }
        }

        /// <summary>
        /// Groups rows by symbol, then by time within each symbol. Rows without a time count as
        /// MaxValue and come last in their symbol group.
        /// </summary>
        private List<RowData> SortRowsInitial(List<RowData> rows)
        {
            //First sort Alphabetically/Numerically, then by time
            return rows.OrderBy(x => CommonAlertFields.GetSymbol(x, "")).ThenBy(x => CommonAlertFields.GetTime(x, DateTime.MaxValue)).ToList();
        }

        #endregion

        #region UI Interactions - Including Strategy Menu and Right Click Menu Stuff

        private void collaborateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            CollaborateForm win = new CollaborateForm();
            // The dialog shows the form-type config prefix followed by the current config.
            win.ConfigString = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "CONFIG_PREFIX"), "BASE", "***")
                + _config;
            win.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "COLLABORATE"), "TEXT", "***");
            win.ShowWarning = StrategyContainsPrivateList();
            win.ShowDialog(this);
            // The config is replaced and the data cleared only on OK with a non-empty string. The
            // use case is recorded on any OK.
            if (System.Windows.Forms.DialogResult.OK == win.DialogResult)
            {
                if ("" != win.ConfigString)
                {
                    _config = win.ConfigString;
                    _timeframe.Config = _config;
                    onClearData();
                }

                GuiEnvironment.RecordUseCase("Alert.RightClick.Collaborate", _sendManager);
            }
            win.Dispose();
        }

        private void configureToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.Configure", _sendManager);
            // Empty codes open the editor without a preset filter.
            showConfigWindow("", "", "");
        }

        public void ShowConfiguration()
        {
            //Is called by the LayoutManager. 
            showConfigWindow("", "", "");
        }

        /// <summary>
        /// Provides the strategy configurations held by this window.
        /// </summary>
        /// <returns></returns>
        public List<StrategyConfig> GetStrategyConfigs()
        {
            // Always returns one entry, holding this window's alert config. The local is assigned
            // field by field without new, so StrategyConfig is a value type.
            var output = new List<StrategyConfig>();

            StrategyConfig config;

            config.Config = this._config;
            config.ConfigurationType = ConfigurationType.Alert;

            output.Add(config);

            return output;
        }

        /// <summary>
        /// Opens the strategy editor on the current config, with the additional fields removed. The
        /// filter code and min/max values are passed on only when iD is "config"; for other iD
        /// values they are ignored. Cancelling changes nothing.
        /// </summary>
        public void showConfigWindow(string alertCode, string filterCode, string iD, double? minFilter = null, double? maxFilter = null)
        {
            ConfigWindowWrapper win = ConfigWindowWrapper.DefaultFactory(ConfigurationType.Alert, _connectionMaster);

            win.InitialConfig = RemoveAdditionalFieldsFromConfig(_config);
            if (iD == "config")
            {
                win.InitialFilter = filterCode;
                win.SetMinFilter = minFilter;
                win.SetMaxFilter = maxFilter;
            }

            win.ShowIt();

            if (!win.Canceled)
            {

                // Accepting a new config always leaves history mode and clears every history
                // checkmark.
                CurrentlyUsingHistory = false;
                todayToolStripMenuItem.Checked = false;
                yesterdayToolStripMenuItem.Checked = false;
                timeFrameToolStripMenuItem.Checked = false;
                allToolStripMenuItem.Checked = false;
                var newConfigString = win.Strategy.MakeConfigString();

                // Should clear symbol plus customization since config has been changed
                _addedSymbolPlusColumns = false;
                // Symbol-plus column customizations belong to the old config, so they are reset
                // before the new one is applied.
                _additionalSymbolPlusColumns.Clear();

                SetConfiguration(newConfigString);

                _timeframe.Config = newConfigString;

                AlertStrategy strategy = (AlertStrategy)win.Strategy;
                // The header keeps its current text when the strategy's name is "Current
                // Settings".
                if (strategy.Name != "Current Settings")
                {
                    comboMenu.setTheHeader(strategy.Name);
                }
                this._columnListState.isNewer = true;
                //Clear symbol delay table on user changing config
                _symbolDelayTable.Clear();

                //When time between alerts is off, and nonrepeating mode is off
                _inNoRepeatMode = _previousNoRepeatModeSetting;
                dontRepeatForToolStripMenuItem.Enabled = true;
                dontRepeatForToolStripMenuItem.Checked = _previousNoRepeatModeSetting;
            }
        }
        private void AlertForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Detaches the shared handlers and stops the timer, so they no longer call into this
            // closed form.
            FormIsShown = false;
            ClearOldData();
            graphicalIndicatorToolStripMenuItem.Click -= Column.GraphicsMenuItemCallback;
            this.contextMenuStrip1.Opening -= LayoutManager.Instance().contextMenuStrip_Opening;
            if (wpfTimer != null)
            {
                wpfTimer.Stop();
                wpfTimer.Tick -= RunEvent;
                wpfTimer.Dispose();
            }
            comboMenu.close();

            ///Resolves booleans on SavedColumnWidthMode being reset when switching from alert to non
            ///alert windows.
            ///
            this.dataGridView1.Columns.Clear();

            _boundList.Clear();

        }

        private void actionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.Actions", _sendManager);
            // HideShowAlert is set only when the window is docked in a WindowDocumentDock.
            if (ParentForm != null && ParentForm is WindowDocumentDock)
            {
                ((Actions)_actions).HideShowAlert = true;
            }
            _actions.ShowDialog();
            // The checkmark is set after the dialog closes, from whether any action is in use.
            if (_actions.InUse())
            {
                actionsToolStripMenuItem.Checked = true;
            }
            else
            {
                actionsToolStripMenuItem.Checked = false;
            }
        }

        private void duplicateToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.Duplicate", _sendManager);
            LayoutManager.Instance().Duplicate(this, false, "", "", "");
        }

        private void saveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.SaveAs", _sendManager);
            LayoutManager layout_manager = LayoutManager.Instance();
            SaveFileDialog win = new SaveFileDialog();
            if (null != layout_manager.Directory)
            {
                win.InitialDirectory = layout_manager.Directory;
            }
            win.Filter = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "WINDOW_FILTER"), "TEXT", "***");
            win.DefaultExt = "WTI";
            string file_name = "";
            // Until the window has been saved once, the file name is the localized prefix plus the
            // short window name. After that, the last saved file name is reused, without its
            // directory.
            if (null == _fileNameSaved)
            {
                file_name = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FILE_PREFIX"), "TEXT", "***")
                    + _shortWindowName;
            }
            else
            {
                file_name = _fileNameSaved;
            }
            win.FileName = FileNameMethod.QuoteFileName(file_name);

            if (DialogResult.OK == win.ShowDialog())
            {
                layout_manager.SaveOne(this, win.FileName);
                _fileNameSaved = System.IO.Path.GetFileName(win.FileName);
            }
            win.Dispose();
        }
        private void runOddsMakerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.RunOddsMaker", _sendManager);
            RunOddsMaker();
        }

        public void RunOddsMaker()
        {
            // Tries three places in turn. The first is the saved offset from the main window. Next
            // comes the offset taken as screen coordinates. Last is 50 pixels inside this window's
            // screen, each used only if the one before falls outside the working area.
            var oddsMaker = new OddsMakerConfigWindow(_config, _connectionMaster, _oddsMakerName, this, _userOddsSettings);

            if (GuiEnvironment.openRelativeToMainWindow)
            {
                var screen = Screen.FromControl(this);
                var currentScreenBounds = screen.WorkingArea;
                oddsMaker.Location = new Point(GuiEnvironment.currentMainWindowLeft + oddsLocation_X, GuiEnvironment.currentMainWindowTop + oddsLocation_Y);
                if (!currentScreenBounds.Contains(oddsMaker.DesktopBounds)) //Odds maker relative to the main window is off screen.
                    oddsMaker.Location = new Point(oddsLocation_X, oddsLocation_Y);
                if (!currentScreenBounds.Contains(oddsMaker.DesktopBounds)) //Still off screen - default back to center. (This is the last resort.)
                    oddsMaker.Location = new Point(screen.Bounds.X + 50, screen.Bounds.Y + 50);
            }
            else
            {
                oddsMaker.Location = new Point(oddsLocation_X, oddsLocation_Y);
                //Ignoring where the alert window is located..
            }
            oddsMaker.ShowDialog();
        }

        private void liveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.History.Live", _sendManager);

            // Does nothing except reset the menu tags when live is already checked.
            if (!liveToolStripMenuItem.Checked)
            {
                liveToolStripMenuItem.Checked = true;
                _historyErrorOnDemo = false;
                // Clearing this flag sends the next streaming batch through the full initial sort.
                _initialSortDataAvailable = false;
                CurrentlyUsingHistory = false;
                SetConfiguration(_config);
                this.todayToolStripMenuItem.Checked = false;
                this.yesterdayToolStripMenuItem.Checked = false;
                this.timeFrameToolStripMenuItem.Checked = false;
                this.allToolStripMenuItem.Checked = false;

                _symbolDelayTable.Clear();

                // If group sorting disabled the no-repeat item, the saved no-repeat choice is
                // restored, and the config is applied again when that choice is on.
                if (!dontRepeatForToolStripMenuItem.Enabled) //Applied when group sorting and time between alerts is on
                {
                    dontRepeatForToolStripMenuItem.Enabled = true;
                    _inNoRepeatMode = _previousNoRepeatModeSetting;
                    dontRepeatForToolStripMenuItem.Checked = _previousNoRepeatModeSetting;
                    if (_inNoRepeatMode) { SetConfiguration(_config); }
                }

                groupSortBySaved = false;

                // If sorting was on before history was entered, group sort is restored. No-repeat
                // is then forced off and its item disabled, because the two modes are not used
                // together.
                if (_wasSortingEnabled) //Command to restore sort data.
                {
                    _sortingEnabled = true;
                    groupSortByToolStripMenuItem.Checked = true;
                    newestFirstToolStripMenuItem.Checked = false;
                    restoreGroupSortByData();
                    _inNoRepeatMode = false;
                    dontRepeatForToolStripMenuItem.Enabled = false;
                    dontRepeatForToolStripMenuItem.Checked = false;
                }
                else
                {
                    _sortingEnabled = false;
                    newestFirstToolStripMenuItem.Checked = true;
                    groupSortByToolStripMenuItem.Checked = false;
                }

                if (_streamingAlerts != null)
                {
                    _initialSortDataAvailable = false;
                    this.SetConfiguration(this._config);
                }
            }

            ResetMenuItemTags();
        }

        /// <summary>
        /// Ensures that certain menu items are being Disabled/Enabled by Account policies.
        /// </summary>
        private void ResetMenuItemTags()
        {

            this.actionsToolStripMenuItem.Tag = (!CurrentlyUsingHistory).ToString().ToLower();

            this.sendAlertToToolStripMenuItem.Tag = _connectionMaster.LoginManager.IsDemo ? (!CurrentlyUsingHistory).ToString().ToLower() : null;
        }

        private void moreToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.History.More", _sendManager);
            // Clears the rows before the history request starts, so the returned history fills an
            // empty list.
            _boundList.Clear();
            _history.Start();
        }

        private void timeFrameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.History.TimeFrame", _sendManager);

            this._timeframe.Config = _config;
            this._timeframe.ShowDialog(this);


            // A demo login that confirms the dialog is set back to live, with the history error
            // flag set and the account status refreshed. The method then returns before the tags
            // are reset.
            if (this._connectionMaster.LoginManager.IsDemo && this._timeframe.ClickOK) //Disable click-ok on demo accounts
            {
                this._historyErrorOnDemo = true;
                this.todayToolStripMenuItem.Checked = false;
                this.yesterdayToolStripMenuItem.Checked = false;
                this.timeFrameToolStripMenuItem.Checked = false;
                this.liveToolStripMenuItem.Checked = true;
                this.allToolStripMenuItem.Checked = false;
                this.onAccountStatusChanged();
                return;
            }
            else if (this._connectionMaster.LoginManager.IsDemo)
            {
                //To prevent other checked values from being overwritten.
                return;
            }
            else if (CurrentlyUsingHistory == true && this._timeframe.ClickOK)
            {
                // The group-sort settings are saved only once per history session.
                // _wasSortingEnabled changes only when sorting is on; otherwise it keeps its
                // earlier value.
                if (!groupSortBySaved)
                {
                    if (_sortingEnabled)
                    {
                        _wasSortingEnabled = _sortingEnabled;
                    }
                    saveGroupSortByData();
                    groupSortBySaved = true;
                }

                this.todayToolStripMenuItem.Checked = false;
                this.yesterdayToolStripMenuItem.Checked = false;
                this.allToolStripMenuItem.Checked = false;
                this.timeFrameToolStripMenuItem.Checked = true;
                this.liveToolStripMenuItem.Checked = false;
            }

            ResetMenuItemTags();
        }

        private void selectColorsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            GuiEnvironment.RecordUseCase("Alert.RightClick.SelectColors", _sendManager);

            AlertColorPicker win = AlertColorPicker.Find();
            win.AlertColors = this.AlertColors;
            if (win.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The colors are applied and the grid repainted only on OK.
                this.AlertColors = win.AlertColors;
                UpdateCellStyles();
                this.dataGridView1.Invalidate();
            }
        }

        private void dontRepeatForToolStripMenuItem_Click(object sender, EventArgs e)
        {

            GuiEnvironment.RecordUseCase("Alert.RightClick.ViewMode.NoRepeat", _sendManager);
            using (var win = new NoRepeat(_inNoRepeatMode, _repeatInterval, 0))
            {
                if (win.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // Turning no-repeat on clears the symbol times, sets the new interval in
                    // minutes and turns sorting off before the config is applied again.
                    if (win.SymbolDelayOptionChecked)
                    {
                        dontRepeatForToolStripMenuItem.Checked = true;
                        _inNoRepeatMode = true;
                        _previousNoRepeatModeSetting = true;
                        _symbolDelayTable.Clear();
                        _repeatInterval = win.TimeDelay;

                        // Rule: There Should Be No Sorting in this mode.
                        _sortingEnabled = false;

                        SetConfiguration(_config);
                    }
                    else
                    {
                        dontRepeatForToolStripMenuItem.Checked = false;
                        _previousNoRepeatModeSetting = false;
                        _inNoRepeatMode = false;
                        _symbolDelayTable.Clear();
                        SetConfiguration(_config);

                        // When in history, the history request is made again, using the stored
                        // range if one exists and otherwise the config alone with no start or end.
                        if (CurrentlyUsingHistory)
                        {
                            var history = this._timeframe.HistorySetting;
                            if (history.itemConfig != null)
                            {
                                this.SetConfigHistory(history.itemConfig, history.itemStart, history.itemEnd);
                            }
                            else
                            {
                                this.SetConfigHistory(this._config, null, null);
                            }
                        }

                    }
                }
            }
        }
        private void StyleAllRows()
        {
            // Row auto-sizing is off while styles are set. It is turned back on to AllCells only
            // when the verbose-width minimum and the symbolplus layout are both off; otherwise it
            // stays at None.
            dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            // Set each row formatting using our getCellStyle
            // This way when our rows get reused, they still have the right formatting.
            foreach (var item in dataGridView1.Rows)
            {
                StyleRow((DataGridViewRow)item);
            }
            // Setting each row's heights the fastest way
            if (!isVerboseColumnWidthMinimum() && _symbolPlusLayout == DataCell.SymbolPlusLayoutType.Off)
                dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
        }
        #endregion
    }
}
