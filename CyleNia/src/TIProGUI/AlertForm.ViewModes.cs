/*
 * Handles the alert window's view-mode and context-menu actions: the group-and-sort dialog, the
 * history timeframes (today, yesterday, all), showing or hiding the strategies strip, the demo
 * marketing panel, and keyboard moves in the grid that send rows to external linking. The
 * group/sort handler either rebuilds the data (SetConfiguration for streaming, SetConfigHistory
 * for history) or re-sorts the rows already loaded through DoSorting. The timeframe handlers share
 * one pattern: demo accounts are sent back to Live and shown the marketing panel, and other
 * accounts get a computed start and end, CurrentlyUsingHistory set and a call to SetConfigHistory.
 * Shared state such as _sortingEnabled, _selectedGroupType, _selectedSortColumnInfo,
 * _selectedSortType, _startTime, _endTime and _historyErrorOnDemo ties these handlers together.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Informacija;
using System.Windows.Input;
using System.Linq;
using System.Xml.Serialization;
using System.Windows;
using CyleNia.TIProSpeechManager;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using CyleNia.TIProGUI.OddsMaker;
using System.Windows.Controls;

namespace CyleNia.TIProGUI
{
    public partial class AlertForm : Form, ISaveLayout, ICultureListener, IFont, IGrid, IRowSelect, IDemoMode, ICanConfigure, IChildable, IContextMenuStrip, ISnapToGrid,
        ISupportLimitedMode, IAccountStatusChanged, IClearData, IHoldOddsMakerConfig, ICanRefreshNow, IHaveGrids, ISymbolLinkingChannel, IHandlesStrategies
    {
        private void groupSortByToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The use case is recorded before the dialog opens, so it is logged even when the user
            // cancels.
            GuiEnvironment.RecordUseCase("Alert.RightClick.ViewMode.GroupAndSortBy", _sendManager);
            // Decides between a full rebuild and an in-place re-sort. It is set only when the
            // dialog's grouping choice differs from the current one and sorting was already on
            // before the dialog opened.
            bool wasOnlyTheKeepingSymbolChanged = false;

            // Need to make a fresh list in order for the
            // cancel feature to keep working
            _groupSortBy.LoadColumnData(_totalColumns);

            // Push saved values into the collection
            _groupSortBy.SavedKeepingSymbolEnum = _selectedGroupType;
            // New Sort
            _groupSortBy.SavedSortColumnInfo = _selectedSortColumnInfo;
            // The dialog is seeded from the form's current choices. The form's fields are copied
            // back only on OK, so a cancel leaves them as they were.
            _groupSortBy.SavedSortDirectionEnum = _selectedSortType;

            // Everything below runs only for OK. Any other result leaves the form's state
            // unchanged.
            var result = _groupSortBy.ShowDialog();

            if (result == DialogResult.OK)
            {
                this._needToRestoreSortBy = false;

                // _sortingEnabled is read here, before it is forced true a few lines down, so it
                // reflects the state before the dialog. Switching from newest-first to group/sort
                // therefore re-sorts in place even when the grouping changed.
                if ((this._selectedGroupType != _groupSortBy.SavedKeepingSymbolEnum) && _sortingEnabled)
                {
                    wasOnlyTheKeepingSymbolChanged = true;
                }

                // Group/sort becomes the active view mode. The newest-first mark is cleared and
                // no-repeat mode is turned off. This happens for both streaming and history
                // windows, and also when neither is present.
                newestFirstToolStripMenuItem.Checked = false;
                groupSortByToolStripMenuItem.Checked = true;
                _sortingEnabled = true;
                _inNoRepeatMode = false;

                if (_streamingAlerts != null)
                {
                    // Stays null unless sorting is still on below. It ends up as the tag on
                    // actionsToolStripMenuItem.
                    string zeroForGroupSortByCode = null;

                    // A changed grouping needs the rows rebuilt. The new choices are stored,
                    // _initialSortDataAvailable is cleared and the whole configuration is applied
                    // again.
                    if (wasOnlyTheKeepingSymbolChanged)
                    {
                        this._selectedGroupType = _groupSortBy.SavedKeepingSymbolEnum;
                        // New Sort
                        _selectedSortColumnInfo = _groupSortBy.SavedSortColumnInfo;
                        _selectedSortType = _groupSortBy.SavedSortDirectionEnum;


                        _sortingEnabled = true;
                        _initialSortDataAvailable = false;
                        SetConfiguration(_config);
                    }
                    else
                    {
                        // Otherwise the rows already loaded are re-sorted. The current
                        // fake-streaming flag and interval are saved here so they can be put back
                        // after DoSorting.
                        bool wasInFakeStreaming = this.FakeStreaming;
                        int oldStreamingAlertIntervalMS = StreamingAlertIntervalMS;
                        this.FakeStreaming = true;
                        StreamingAlertIntervalMS = 7368; // When we hit the sort button the second time it will be while we are in fake streaming so we need to change the interval now to a value that will not print too quickly
                        // Application.DoEvents keeps processing window messages until
                        // _streamingAlertsComplete becomes true. The handler does not return
                        // before then, and other UI events, including further menu clicks, can run
                        // while it waits.
                        do
                        {
                            System.Windows.Forms.Application.DoEvents();
                        } while (!_streamingAlertsComplete);

                        // The new choices are copied only after streaming has finished, so
                        // DoSorting works on the complete list.
                        this._selectedGroupType = _groupSortBy.SavedKeepingSymbolEnum;
                        // New Sort
                        _selectedSortColumnInfo = _groupSortBy.SavedSortColumnInfo;
                        _selectedSortType = _groupSortBy.SavedSortDirectionEnum;

                        this.DoSorting();

                        // Restores the streaming mode and interval saved above, so the temporary
                        // 7368 ms interval does not outlive the re-sort.
                        this.FakeStreaming = wasInFakeStreaming;
                        StreamingAlertIntervalMS = oldStreamingAlertIntervalMS;
                    }

                    // When sorting is still on, the don't-repeat item is unchecked and disabled.
                    // Grouping/sorting and no-repeat mode are kept exclusive throughout this
                    // handler.
                    if (this._sortingEnabled)
                    {
                        _inNoRepeatMode = false;
                        zeroForGroupSortByCode = "false";
                        dontRepeatForToolStripMenuItem.Enabled = false;
                        dontRepeatForToolStripMenuItem.Checked = false;
                    }

                    // This tag will trigger a space check if true.
                    actionsToolStripMenuItem.Tag = zeroForGroupSortByCode;
                }
                else if (_history != null)
                {
                    // In history mode a changed grouping means the history is downloaded again
                    // from the start, not re-sorted.
                    if (wasOnlyTheKeepingSymbolChanged)
                    {
                        // Have to redownload from the beginning
                        this._selectedGroupType = _groupSortBy.SavedKeepingSymbolEnum;
                        // New Sort
                        _selectedSortColumnInfo = _groupSortBy.SavedSortColumnInfo;
                        _selectedSortType = _groupSortBy.SavedSortDirectionEnum;
                        _sortingEnabled = true;
                        _inNoRepeatMode = false;
                        CurrentlyUsingHistory = true;
                        // The bound rows are cleared before the new request, so rows in the old
                        // grouping do not mix with the new download.
                        _boundList.Clear();
                        // Reuses the range from the current timeframe. If an item config is
                        // stored, it is requested with its own start and end. Otherwise the form's
                        // whole config is requested with no range.
                        HistoryTimeFrame.ConfigHistory ch = _timeframe.HistorySetting;
                        if (ch.itemConfig != null)
                            SetConfigHistory(ch.itemConfig, ch.itemStart, ch.itemEnd); 
                        else
                            SetConfigHistory(_config);

                    }
                    else
                    {
                        // Working (the server is busy), and any disposition not listed, leaves the previous group
                        // and sort fields in place. The dialog's choice is then dropped for this
                        // history request.
                        switch (_history.HistoryDisposition)
                        {
                            case HistoryDisposition.Working:
                                // Ignore it. The server is busy right now.
                                break;
                            // MoreAvailable and Done both apply the dialog's choice and re-sort
                            // only the rows received so far, without a new download.
                            case HistoryDisposition.MoreAvailable:
                            case HistoryDisposition.Done:
                                // We can't do anything about it.  This is just an update.
                                this._selectedGroupType = _groupSortBy.SavedKeepingSymbolEnum;
                                // New Sort
                                _selectedSortColumnInfo = _groupSortBy.SavedSortColumnInfo;
                                _selectedSortType = _groupSortBy.SavedSortDirectionEnum;
                                _sortingEnabled = true;
                                _inNoRepeatMode = false;
                                DoSorting();
                                break;
                        }
                    }
                }

                wasOnlyTheKeepingSymbolChanged = false;
            }
        }

        /// <summary>
        /// Explicit interface implementation that hands ISaveLayout callers the form's own
        /// WindowIconCache.
        /// </summary>
        WindowIconCache ISaveLayout.WindowIconCache
        {
            get { return WindowIconCache; }
        }

        void IDemoMode.OnDemoModeChanged()
        {
            // A demo-mode change is reflected only in the window name.
            UpdateWindowName();

        }

        #region IContextMenuStrip

        private void saveToCloudStripMenuItem_Click(object sender, EventArgs e)
        {
            // Saving passes the form itself so its layout can be stored. Loading needs only the
            // send manager.
            SaveToCloud.DoIt(_sendManager, this);
        }

        private void loadFromCloudStripMenuItem_Click(object sender, EventArgs e)
        {
            LoadFromCloud.DoIt(_sendManager);
        }

        private void textHeadersToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // _textHeaders is set to the opposite of the item's current check mark. The mark is
            // then set from _textHeaders after the columns are rebuilt, so the flag and the mark
            // always agree.
            _textHeaders = !textHeadersToolStripMenuItem.Checked;
            RefreshColumns();
            UpdateTextHeadersMenuItem();
        }

        private void UpdateTextHeadersMenuItem()
        {
            textHeadersToolStripMenuItem.Checked = _textHeaders;
        }

        #endregion IContextMenuStrip

        #region ISnapToGrid

        public void SetSnapToGrid(bool enabled)
        {
            formSnapper1.Enabled = enabled;

            // The Win10 size adjustments are set only when snapping is enabled. Disabling it
            // leaves any earlier adjustment values in place. The non-short-circuit & on two bools
            // gives the same result as &&.
            if (GuiEnvironment.RunningWin10 & enabled)
            {
                formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }

        }

        #endregion ISnapToGrid

        #region Visibility

        private void picBoxHide_Click(object sender, EventArgs e)
        {
            hideTopPanel();            
        }

        private void hideTopPanel()
        {
            // Hiding changes only the strip, the flag and the menu mark. picBoxHide and pnlHider
            // keep whatever visibility showTheTopPanel gave them.
            tableLayoutPanelStrategies.Visible = false;
            _isTopPanelHidden = true;
            showStrategiesToolStripMenuItem.Checked = false;
        }

        private void showStrategiesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The toggle follows _isTopPanelHidden, not the menu mark. Both paths set the mark to
            // match the flag, and the font is reapplied after either one.
            if (_isTopPanelHidden)
            {
                showTheTopPanel();
            }
            else
            {
                hideTopPanel();
            }

            selectTheFont();
        }

        private void showTheTopPanel()
        {
            // The strip is shown only when strategy menus are allowed. Otherwise a show request
            // falls back to hiding, so the flag and the mark stay off.
            if (GuiEnvironment.AllowStrategyMenus == true)
            {
                // The strip's height is taken from the form's FontHeight, so it is sized to one
                // line of the current font.
                elementHost1.Height = FontHeight;
                tableLayoutPanelStrategies.Height = elementHost1.Height;
                picBoxHide.Visible = true;
                pnlHider.Visible = true;
                tableLayoutPanelStrategies.Visible = true;
                _isTopPanelHidden = false;
                showStrategiesToolStripMenuItem.Checked = true;
            }
            else
            {
                hideTopPanel();
            }

            // During a layout restore the font is applied once here and the restoring flag is
            // cleared, so later calls skip this step.
            if (_currentlyRestoring == true)
            {
                selectTheFont();
                _currentlyRestoring = false;
            }
        }

        #endregion Visibility

        #region Timeframe

        private void todayToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Clicking an already checked item requests nothing new; only ResetMenuItemTags runs.
            if (!todayToolStripMenuItem.Checked)
            {
                todayToolStripMenuItem.Checked = true;

                // Demo accounts cannot use history. The menu is put back on Live,
                // _historyErrorOnDemo is set so onAccountStatusChanged shows the marketing panel,
                // and the early return also skips ResetMenuItemTags.
                if (_connectionMaster.LoginManager.IsDemo == true)
                {
                    _historyErrorOnDemo = true;
                    todayToolStripMenuItem.Checked = false;
                    yesterdayToolStripMenuItem.Checked = false;
                    timeFrameToolStripMenuItem.Checked = false;
                    liveToolStripMenuItem.Checked = true;
                    allToolStripMenuItem.Checked = false;
                    onAccountStatusChanged();
                    return;
                }
                else
                {
                    // Example: on a Wednesday at 10:00 market time after premarket, end is
                    // Wednesday and start is Thursday. Before premarket the same day, end is
                    // Tuesday and start is Wednesday. Start is always one day after end.
                    DateTime nowInTz = GuiEnvironment.GetNowInMarketTimeZone();
                    DateTime endDate = nowInTz.Date;

                    // We'll show morning premarket data until the 'normal' trading day starts.
                    if (GuiEnvironment.IsPriorToPremarket(nowInTz))
                    {
                        // Show premarket data of future day
                        endDate = endDate.AddDays(-1);
                        nowInTz = nowInTz.AddDays(-1);
                    }

                    DateTime startDate = nowInTz.Date.AddDays(1);

                    // End and start step back together until end falls on an open market day.
                    // Example: Monday before premarket gives end Sunday; this becomes Friday, and
                    // start moves from Monday to Saturday.
                    while (GuiEnvironment.IsMarketClosed(endDate)) // weekends and BankHolidays and whatever else
                    {
                        endDate = endDate.AddDays(-1);
                        startDate = startDate.AddDays(-1);
                    }

                    _startTime = startDate;
                    _endTime = endDate;

                    todayToolStripMenuItem.Checked = true;
                    yesterdayToolStripMenuItem.Checked = false;
                    timeFrameToolStripMenuItem.Checked = false;
                    allToolStripMenuItem.Checked = false;

                    CurrentlyUsingHistory = true;

                    // The group/sort state is saved only before the first switch into history, and
                    // groupSortBySaved stops later timeframe clicks from saving it again.
                    // _wasSortingEnabled is only ever set to true here, so an earlier true is not
                    // lost.
                    if (groupSortBySaved == false)
                    {
                        if (_sortingEnabled)
                        {
                            _wasSortingEnabled = _sortingEnabled;
                        }
                        saveGroupSortByData();
                        groupSortBySaved = true;
                    }

                    SetConfigHistory(_config, _startTime, _endTime);
                }
            }
            // Runs for every click except the demo early return.
            ResetMenuItemTags();
        }

        private void yesterdayToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (!yesterdayToolStripMenuItem.Checked)
            {
                yesterdayToolStripMenuItem.Checked = true;

                if (_connectionMaster.LoginManager.IsDemo == true)
                {
                    _historyErrorOnDemo = true;
                    liveToolStripMenuItem.Checked = true;
                    todayToolStripMenuItem.Checked = false;
                    yesterdayToolStripMenuItem.Checked = false;
                    timeFrameToolStripMenuItem.Checked = false;
                    allToolStripMenuItem.Checked = false;
                    onAccountStatusChanged();
                    return;
                }
                else
                {

                    DateTime nowInTz = GuiEnvironment.GetNowInMarketTimeZone();
                    // Yesterday ends one day before today's market date and starts on today's
                    // date. Example: Wednesday 10:00 gives end Tuesday and start Wednesday. Before
                    // premarket on Wednesday it gives end Monday and start Tuesday.
                    DateTime endDate = nowInTz.Date.AddDays(-1);

                    // We'll show morning premarket data until the 'normal' trading day starts.
                    if (GuiEnvironment.IsPriorToPremarket(nowInTz))
                    {
                        // Show premarket data of future day
                        endDate = endDate.AddDays(-1);
                        nowInTz = nowInTz.AddDays(-1);
                    }

                    DateTime startDate = nowInTz.Date;

                    // Same weekend and holiday walk as for Today. Example: Monday after premarket
                    // gives end Sunday, which moves back to Friday, and start moves from Monday to
                    // Saturday.
                    while (GuiEnvironment.IsMarketClosed(endDate)) // weekends and BankHolidays and whatever else
                    {
                        endDate = endDate.AddDays(-1);
                        startDate = startDate.AddDays(-1);
                    }

                    _startTime = startDate;
                    _endTime = endDate;

                    todayToolStripMenuItem.Checked = false;
                    yesterdayToolStripMenuItem.Checked = true;
                    timeFrameToolStripMenuItem.Checked = false;
                    allToolStripMenuItem.Checked = false;

                    CurrentlyUsingHistory = true;

                    if (!groupSortBySaved)
                    {
                        if (_sortingEnabled)
                        {
                            _wasSortingEnabled = _sortingEnabled;
                        }
                        saveGroupSortByData();
                        groupSortBySaved = true;
                    }
                    SetConfigHistory(_config, _startTime, _endTime);
                }
            }
            ResetMenuItemTags();
        }

        public void onAccountStatusChanged()
        {
            // Does nothing until the account status is Available, so the panel is not toggled
            // while the login state is still changing.
            if (this._connectionMaster.LoginManager.AccountStatus != AccountStatus.Available)
            {
                return;
            }

            // A demo account sees the marketing panel when it has tried a history timeframe or
            // history is in use. Every other case hides the panel.
            if (this._connectionMaster.LoginManager.IsDemo && _historyErrorOnDemo == true)
            {
                showMarketingPanel();
            }
            else if (this._connectionMaster.LoginManager.IsDemo && CurrentlyUsingHistory == true)
            {
                showMarketingPanel();
            }
            else
            {
                hideMarketingPanel();
            }
        }

        private void showMarketingPanel()
        {
            // The panel is brought in front of the grid before it is made visible, so it covers
            // the window's content.
            pnlMarketing.BringToFront();
            pnlMarketing.Visible = true;
            linkLabel.Visible = true;
        }

        private void hideMarketingPanel()
        {
            pnlMarketing.Visible = false;
            // After hiding, the panel is also sent behind the other controls.
            pnlMarketing.SendToBack();
        }


        private void linkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Starts a process with the LinkData string attached to the clicked link.
            System.Diagnostics.Process.Start(e.Link.LinkData as string);
        }

        private void lblGoBack_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Goes back to live data by hiding the panel, checking Live and running the Live
            // handler directly with a null sender.
            hideMarketingPanel();
            liveToolStripMenuItem.Checked = true;
            liveToolStripMenuItem_Click(null, new EventArgs());

        }

        private void UpdateTimeFrameMenuItems()
        {
            // day1before keeps the current time of day, so the premarket check for the previous
            // day uses the same clock time.
            DateTime nowInTz = GuiEnvironment.GetNowInMarketTimeZone();
            DateTime day1before = nowInTz.AddDays(-1);

            // Example: on a Saturday the first item reads LAST_TRADING_DAY. On a Monday after
            // premarket it reads TODAY, while the previous day is a Sunday, so the second item
            // reads PREVIOUS_TRADING_DAY.
            if (GuiEnvironment.IsMarketClosed(nowInTz) || GuiEnvironment.IsPriorToPremarket(nowInTz)) // weekends and BankHolidays and whatever else
            {
                todayToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "LAST_TRADING_DAY"), "TEXT", "***");
            }
            else
            {
                todayToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "TODAY"), "TEXT", "***");
            }

            if (GuiEnvironment.IsMarketClosed(day1before) || GuiEnvironment.IsPriorToPremarket(day1before)) // weekends and BankHolidays and whatever else
            {
                yesterdayToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "PREVIOUS_TRADING_DAY"), "TEXT", "***");
            }
            else
            {
                yesterdayToolStripMenuItem.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "YESTERDAY"), "TEXT", "***");
            }

        }

        #endregion Timeframe

        #region Keydown events/keypress

        private void dataGridView1_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            var savedSymbolListName = this._symbolLinking.SavedSymbolListName;
            int originalFocusIndex = 0;

            // Handles two selection styles: exactly one fully selected row, or selected cells that
            // TopListForm.moreThanOneRowWithSelectedCells does not report as spanning rows. Enter
            // sends the selected row to linking, and Space moves down one row and sends that one.
            if (dataGridView1.SelectedRows.Count == 1)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    originalFocusIndex = dataGridView1.SelectedRows[0].Index;
                    RowData rd = _boundList[originalFocusIndex];
                    CommonAlertFields.GetSymbol(rd, "");
                    CommonAlertFields.GetExchange(rd, "");
                    dataGridView1.PerformLayout();

                    SendToExternalLinking(rd);
                }
                else if (e.KeyCode == Keys.Space)
                {
                    int originalRow = dataGridView1.SelectedRows[0].Index;
                    // Space targets the next row. On the last row the target equals
                    // _boundList.Count, so the check below skips it and nothing moves. Example:
                    // with 10 rows and row 9 selected, the target is 10 and fails the 10 <= 9
                    // test.
                    originalFocusIndex = originalRow + 1; // Not selecting anything to begin with defaults to 1

                    if (originalFocusIndex <= _boundList.Count - 1)
                    {
                        // Focus moves to the first visible column of the target row, and the row
                        // selection is moved by hand so only the new row stays selected.
                        SetCurrentCell(originalFocusIndex);
                        dataGridView1.Rows[originalRow].Selected = false;
                        dataGridView1.Rows[originalFocusIndex].Selected = true;

                        RowData rd = _boundList[originalFocusIndex];
                        CommonAlertFields.GetSymbol(rd, "");
                        CommonAlertFields.GetExchange(rd, "");

                        // If the target row is off screen, the grid scrolls two rows at a time
                        // until it shows. An exception while scrolling ends the attempt without
                        // reaching the caller.
                        if (!dataGridView1.Rows[originalFocusIndex].Displayed)
                        {
                            try
                            {
                                while (!dataGridView1.Rows[originalFocusIndex].Displayed)
                                {
                                    int currentIndex = dataGridView1.FirstDisplayedScrollingRowIndex;
                                    dataGridView1.FirstDisplayedScrollingRowIndex = currentIndex + 2;
                                }

                                dataGridView1.PerformLayout();
                            }
                            catch { }

                        }
                        // need to make sure if the row below doesn't exist the selected row is in the
                        // middle to leave some room at bottom
                        else if (originalFocusIndex + 1 < _boundList.Count &&
                            !dataGridView1.Rows[originalFocusIndex + 1].Displayed)
                        {
                            // If the target row is shown but the row under it is not, the grid
                            // scrolls one row so there is room below the selection.
                            try
                            {
                                int currentIndex = dataGridView1.FirstDisplayedScrollingRowIndex;
                                dataGridView1.FirstDisplayedScrollingRowIndex = currentIndex + 1;

                                dataGridView1.PerformLayout();
                            } catch { }
                        }
                        // The row is sent to linking after scrolling, whether or not scrolling
                        // succeeded.
                        SendToExternalLinking(rd);
                    }
                }
            }
            else if (dataGridView1.SelectedCells.Count > 0 && TopListForm.moreThanOneRowWithSelectedCells(dataGridView1) == false)
            {
                if (e.KeyCode == Keys.Enter)
                {
                    // In cell mode the row comes from the first selected cell's RowIndex.
                    originalFocusIndex = dataGridView1.SelectedCells[0].RowIndex;
                    RowData rd = _boundList[originalFocusIndex];
                    CommonAlertFields.GetSymbol(rd, "");
                    CommonAlertFields.GetExchange(rd, "");

                    SendToExternalLinking(rd);
                }
                else if (e.KeyCode == Keys.Space)
                {
                    // The column is kept, so Space moves the current cell straight down within the
                    // same column.
                    int originalRow = dataGridView1.SelectedCells[0].RowIndex;
                    int originalColumn = dataGridView1.SelectedCells[0].ColumnIndex;
                    originalFocusIndex = originalRow + 1; // Not selecting anything to begin with defaults to 1

                    if (originalFocusIndex <= _boundList.Count - 1)
                    {
                        // Only CurrentCell is set here. No row's Selected flag is changed in this
                        // branch, unlike the row-selection branch.
                        dataGridView1.CurrentCell = dataGridView1[originalColumn, originalFocusIndex];

                        RowData rd = _boundList[originalFocusIndex];
                        CommonAlertFields.GetSymbol(rd, "");
                        CommonAlertFields.GetExchange(rd, "");

                        if (!dataGridView1.Rows[originalFocusIndex].Displayed)
                        {
                            try
                            {
                                while (!dataGridView1.Rows[originalFocusIndex].Displayed)
                                {
                                    int currentIndex = dataGridView1.FirstDisplayedScrollingRowIndex;
                                    dataGridView1.FirstDisplayedScrollingRowIndex = currentIndex + 2;
                                }

                                dataGridView1.PerformLayout();
                            }
                            catch { }
                        }
                        // need to make sure if the row below doesn't exist the selected row is in the
                        // middle to leave some room at bottom
                        else if (originalFocusIndex + 1 < _boundList.Count &&
                            !dataGridView1.Rows[originalFocusIndex + 1].Displayed)
                        {
                            try
                            {
                                int currentIndex = dataGridView1.FirstDisplayedScrollingRowIndex;
                                dataGridView1.FirstDisplayedScrollingRowIndex = currentIndex + 1;

                                dataGridView1.PerformLayout();
                            }
                            catch { }
                        }

                        SendToExternalLinking(rd);
                    }
                }
            }
        }

        /// <summary>
        /// Makes the first visible column's cell in the given row current. The counter matches the
        /// column's position in Columns, and if no column is visible the current cell is left
        /// unchanged.
        /// </summary>
        private void SetCurrentCell(int currentRow)
        {
            int counter = 0;

            foreach (Column c in dataGridView1.Columns)
            {
                if (c.Visible == true)
                {
                    dataGridView1.CurrentCell = dataGridView1[counter, currentRow];
                    return;
                }

                counter++;
            }
        }

        #endregion Keydown events/keypress

        #region IHaveMarketingLimitedMode

        public bool LimitedMode
        {
            // Plain accessor over _limitedMode; nothing else happens on get or set.
            get { return _limitedMode; }
            set { this._limitedMode = value; }
        }
        #endregion IHaveMarketingLimitedMode

        #region Window opening location

        private void AlertForm_VisibleChanged(object sender, EventArgs e)
        {
            // The position is set once, after the window was opened from the main form menu. The
            // global flag is cleared first, so later visibility changes of this or other windows
            // do not move them.
            if (Visible && GuiEnvironment.CLICKED_MAIN_FORM_MENU == true)
            {
                GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                GuiEnvironment.SetWindowOpeningPosition(this);
            }
        }

        private void allToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // All history requests the config with no date range. Unlike Today and Yesterday, it
            // saves the group/sort data on every switch and copies _sortingEnabled into
            // _wasSortingEnabled even when it is false.
            if (!allToolStripMenuItem.Checked)
            {
                allToolStripMenuItem.Checked = true;

                if (_connectionMaster.LoginManager.IsDemo == true)
                {
                    _historyErrorOnDemo = true;
                    todayToolStripMenuItem.Checked = false;
                    yesterdayToolStripMenuItem.Checked = false;
                    timeFrameToolStripMenuItem.Checked = false;
                    liveToolStripMenuItem.Checked = true;
                    allToolStripMenuItem.Checked = false;
                    onAccountStatusChanged();
                    return;
                }
                else
                {
                    todayToolStripMenuItem.Checked = false;
                    yesterdayToolStripMenuItem.Checked = false;
                    timeFrameToolStripMenuItem.Checked = false;
                    CurrentlyUsingHistory = true;

                    _wasSortingEnabled = _sortingEnabled;
                    saveGroupSortByData();
                    groupSortBySaved = true;

                    SetConfigHistory(_config);
                }
            }
            ResetMenuItemTags();
        }

        #endregion Window opening location

        /**
         * @param sender Ignored.
         * @param e Ignored.
         */
        private void pinnedToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // _pinned mirrors the item's check mark as it stands when the click handler runs.
            _pinned = pinnedToolStripMenuItem.Checked;
        }

        private void AlertForm_TextChanged(object sender, EventArgs e)
        {
            // In dock-panel mode the hosting form, reached through Parent, takes this window's
            // title so the two stay in step.
            if (_dockPanelMode == true)
            {
                Form parent = (Form)this.Parent;
                if (parent != null)
                {
                    parent.Text = this.Text;
                }
            }
        }

        private void dataGridView1_RowEnter(object sender, DataGridViewCellEventArgs e)
        {
            int rowIndex = e.RowIndex;

            //Because there doesn't seem to be a dataGridView1.CurrentRowIndex property
            if (rowIndex != -1)
            {
                // Keeps the last entered row's index and data. Other code can use them because the
                // grid offers no current-row-index property.
                this._mostRecentRowIndex = rowIndex;
                this._mostRecentRowData = _boundList[rowIndex];

                // With up/down-key integration on and the grid focused, each row entered while an
                // arrow key is held is sent to linking, so moving with the keyboard updates linked
                // windows.
                if ((GuiEnvironment.IntegrationSupportUpDownKeys) && (dataGridView1.Focused))
                {
                    if (UpDownKeys.IsHeld())
                    {
                        SendToExternalLinking(_mostRecentRowData);
                    }
                }  
            }
        }

        private void missingSymbolChecktoolStripMenuItem1_Click(object sender, EventArgs e)
        {
            // The chooser picks a symbol and a set of alert windows. On OK one WhyNoMatch is
            // created for each checked window, and the start and end times are passed only when
            // RunHistory is set.
            MissingSymbolCheckFormChooser form = new MissingSymbolCheckFormChooser(this);
            if (form.ShowDialog() == DialogResult.OK)
            {
                if (form.RunHistory)
                {
                    foreach (AlertForm af in form.CheckedAlertForms)
                    {
                        new WhyNoMatch(af, form.Symbol, form.FilterToColumns, form.StartTime, form.EndTime);
                    }
                }
                else
                {
                    foreach (AlertForm af in form.CheckedAlertForms)
                    {
                        new WhyNoMatch(af, form.Symbol, form.FilterToColumns);
                    }
                }
            }
        }

        // Interface IClearData
        public void onClearData()
        {
            // PerformClick goes through the menu items' own handlers, so their usual side effects
            // apply instead of the data being cleared directly.
            if (this.liveToolStripMenuItem.Checked) // already live, so just clear
                clearToolStripMenuItem.PerformClick();
            else // History running but before start; make live and clear
                liveToolStripMenuItem.PerformClick();
        }

        public override string ToString()
        {
            // Shows the form as its short window name wherever it is turned into text.
            return _shortWindowName;
        }

        public bool StrategyContainsPrivateList()
        {
            // If no symbol-list cache manager is returned, the null-conditional call passes null
            // as the list to StrategyConfigContainsPrivateList.
            List<SymbolListsCacheManager.SymbolListInfo> allSymbolLists = GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster)?.GetSymbolLists();
            return HandlesStrategyUtils.StrategyConfigContainsPrivateList(_config, allSymbolLists);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer's component container only on an explicit dispose, then lets
            // the base Form release its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
