/*
 * Drives the columns, column-order and sort parts of the configuration window, for top-list, alert
 * and AI configurations. The columns tab fills an available list and a current list, and the Add
 * and Remove buttons copy the selection into the strategy's column list, or into
 * _visibleCustomColumns for AI configurations. The column-order tab deals the top-list columns
 * across several list boxes, lets single items move up, down, left or right, and writes the boxes
 * back into the strategy after each move. The sort panel selects a filter and a direction on the
 * top-list strategy. Filter visibility depends on snapshots of the alert and top-list filter sets
 * that LoadImageCache and getProperFilters build. Handlers that change settings set btnOK.Enabled,
 * and lazy flags such as _needToInitializeSortPanel defer rebuilding a panel until it is next
 * entered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using Keys = System.Windows.Forms.Keys;

namespace CyleNia.TIProGUI
{
    public partial class ConfigWindow : Form
    {
        /// <summary>
        /// Any edit switches the strategy to single-symbol mode, stores the raw text and enables OK
        /// even before the symbol has been validated.
        /// </summary>
        private void txtSingleSymbol_TextChanged(object sender, EventArgs e)
        {
            btnOK.Enabled = true;
            _strategy.SymbolListDisposition = SymbolListDisposition.SingleSymbol;
            _strategy.SingleSymbol = txtSingleSymbol.Text;
        }

        /// <summary>
        /// Has the same effect as the text-box handler, but takes the symbol from the caller
        /// instead of from txtSingleSymbol.
        /// </summary>
        private void SymbolUpdated(string symbol)
        {
            btnOK.Enabled = true;
            _strategy.SymbolListDisposition = SymbolListDisposition.SingleSymbol;
            _strategy.SingleSymbol = symbol;
        }

        /// <summary>
        /// The OK button follows the validation result here, so a false result disables OK even
        /// after the symbol handlers above enabled it.
        /// </summary>
        private void SymbolValidated(bool isValid)
        {
            btnOK.Enabled = isValid;
        }

        private void txtWindowName_TextChanged(object sender, EventArgs e)
        {
            // The strategy is only updated when one exists, but OK is enabled in either case.
            if (_strategy != null)
            {
                _strategy.WindowName = txtWindowName.Text;
            }

            btnOK.Enabled = true;
        }

        /// <summary>
        /// Does a linear scan of _recentChanges with Equals and stops at the first match. An empty
        /// list gives false.
        /// </summary>
        private bool isDuplicatePresent(string code)
        {
            bool result = false;
            foreach (var s in _recentChanges)
            {
                if (s.Equals(code))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Matches on the key alone, so any value stored under that code counts as a duplicate.
        /// </summary>
        private bool isFlipDuplicate(string code)
        {
            bool result = false;
            foreach (var pair in _alertsFilterInQuestion)
            {
                if (pair.Key == code)
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Counts a pair as a duplicate only when both the key and the value match.
        /// </summary>
        private bool isFlipDuplicate(string code, string value)
        {
            bool result = false;
            foreach (var pair in _alertsFilterInQuestion)
            {
                if (pair.Key == code && pair.Value == value)
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// A code already in _recentChanges is never added again. A new code whose text contains
        /// "Min" or "Max" (case-sensitive) goes to the tail, and any other new code goes to the
        /// head. For example, a new "PriceMax" is appended and a new "Volume" is prepended.
        /// </summary>
        private void populateRecentChangesFromFlip(string code)
        {
            if (!isDuplicatePresent(code))
            {
                if (code.Contains("Min") || code.Contains("Max"))
                {
                    _recentChanges.AddLast(code);
                }
                else
                {
                    if (!isDuplicatePresent(code))
                    {
                        _recentChanges.AddFirst(code);
                    }
                }
            }
            else
            {
                if (!isDuplicatePresent(code))
                {
                    _recentChanges.AddFirst(code);
                }
            }
        }

        private void searchColumns(object sender, EventArgs e)
        {
            loadAllColumnsList();
        }

        /// <summary>
        /// Builds the available list lazily, on the first entry only and not in column-chooser
        /// mode. The flag is cleared before loading, so later entries do not reload the list.
        /// </summary>
        private void allColumnsPanel_Enter(object sender, EventArgs e)
        {
            if (_needToInitializeColumnsList && !_columnChooserMode)
            {
                _needToInitializeColumnsList = false;
                loadAllColumnsList();
            }
        }

        /// <summary>
        /// AI configurations only refresh the current list. Every other type rebuilds the available
        /// list from display-only fields (skipped for single-stock windows), any extra columns, and
        /// the filters allowed for this configuration type, and then refreshes the current list.
        /// </summary>
        private void loadAllColumnsList()
        {
            if (_configurationType == ConfigurationType.AIConfig)
            {
                fillCurrentColumnsList();
                return;
            }

            if (_configurationType == ConfigurationType.TopList)
            {
                if (_firstLoadTopList)
                {
                    _firstLoadTopList = false;
                }
            }
            // Clearing the list drops its selection, so all four list buttons are disabled until
            // the user selects something again.
            btnAdd.Enabled = false;
            btnRemove.Enabled = false;
            btnUp.Enabled = false;
            btnDown.Enabled = false;
            lstAllColumns.Items.Clear();
            try
            {
                if (!_isSingleStock)
                {
                    foreach (DisplayOnlyField disOnlyField in _configurationWindowManager.DisplayOnlyFieldsInOrder)
                    {
                        lstAllColumns.Items.Add(disOnlyField);
                    }
                }

                if (_extraColumns != null)
                {
                    foreach (IDisplayColumn dof in _extraColumns)
                    {
                        lstAllColumns.Items.Add(dof);
                    }
                }

                // Only Filter entries from _visibleAlertsAndFilters are offered. Alerts and other
                // objects are skipped, and so are filters that isFilterValid reserves for the
                // other configuration type.
                foreach (object dcol in _visibleAlertsAndFilters)
                {
                    if (dcol as Filter != null)
                    {
                        if (isFilterValid(dcol))
                        {
                            Filter flt = (Filter)dcol;
                            lstAllColumns.Items.Add(flt);
                        }
                    }
                }
                // setHorizontalExtent calls Max on its measured widths, which throws on an empty
                // list, so it is only called when there are items.
                if (lstAllColumns.Items.Count > 0)
                {
                    setHorizontalExtent(lstAllColumns);
                }
            }
            catch (NullReferenceException)
            { }
            fillCurrentColumnsList();
        }

        /// <summary>
        /// Expects two sections separated by '|', each of the form "name=code&amp;code&amp;…", with
        /// visible codes first and hidden codes second. For example, "V=a&amp;c|H=b&amp;" yields
        /// [a, b, c] after sorting, and empty codes are dropped. A section without exactly one '='
        /// contributes nothing, and input with no '|' throws when splitted[1] is read.
        /// </summary>
        private List<string> getAllAIColumnsFromAIConfig(string aiConfig)
        {
            List<string> columnNames = new List<string>();
            string[] splitted = aiConfig.Split('|');
            string[] visibleSplitted = splitted[0].Split('=');
            string[] nonVisibleSplitted;
            if (visibleSplitted.Length == 2)
            {
                string[] visibleColumnCodes = visibleSplitted[1].Split('&');
                foreach (var val in visibleColumnCodes)
                {
                    if (val != "")
                    {
                        columnNames.Add(val);
                    }
                }
            }
            nonVisibleSplitted = splitted[1].Split('=');
            if (nonVisibleSplitted.Length == 2)
            {
                string[] nonVisibleColumnCodes = nonVisibleSplitted[1].Split('&');
                foreach (var val in nonVisibleColumnCodes)
                {
                    if (val != "")
                    {
                        columnNames.Add(val);
                    }
                }
            }
            columnNames.Sort();
            return columnNames;
        }

        /// <summary>
        /// Reads only the first section, so unlike the method above it works on input with no '|'.
        /// The codes keep their written order and are not sorted.
        /// </summary>
        private List<string> getVisibleColumnsFromAIConfig(string aiConfig)
        {
            List<string> columnNames = new List<string>();
            string[] splitted = aiConfig.Split('|');
            string[] visibleSplitted = splitted[0].Split('=');
            if (visibleSplitted.Length == 2)
            {
                string[] visibleColumnCodes = visibleSplitted[1].Split('&');
                foreach (var val in visibleColumnCodes)
                {
                    if (val != "")
                    {
                        columnNames.Add(val);
                    }
                }
            }
            return columnNames;
        }

        private void tabColumnOrder_Enter(object sender, EventArgs e)
        {
            // The column-order boxes are rebuilt from the strategy on every entry, so edits that
            // were not written back through updateColumnOrder are lost.
            loadColumnOrderTab();
        }

        private void btnMoveUpColumnOrder_Click(object sender, EventArgs e)
        {
            if (_columnOrderListBoxSelected == null)
            {
                return;
            }
            // Each move is written straight back to the strategy and marks the configuration as
            // changed.
            processUpMotion(_columnOrderListBoxSelected);
            updateColumnOrder();
            btnOK.Enabled = true;
        }

        /// <summary>
        /// Deals the columns round-robin across _listBoxes. With three boxes and columns c0 to c6,
        /// box 0 holds c0, c3 and c6, box 1 holds c1 and c4, and box 2 holds c2 and c5, so earlier
        /// boxes can be one item longer than later ones.
        /// </summary>
        private void loadColumnOrderTab()
        {
            if (_topListStrategy.Columns != null)
            {
                ClearListBoxes();
            }

            int boxIndex = 0;
            foreach (var column in _topListStrategy.Columns)
            {
                if (boxIndex >= _listBoxes.Count)
                {
                    boxIndex = 0;
                }
                _listBoxes[boxIndex].Items.Add(column);
                boxIndex++;
            }

            // Reset `Enabled` property
            foreach (var c in panelButtonContainer.Controls)
            {
                ((Button)c).Enabled = false;
            }
        }

        /// <summary>
        /// Swaps the selected item with the one above it by taking the upper item out and
        /// reinserting it at the selected index. For example, with [A, B, C] and C selected,
        /// removing B gives [A, C], and inserting B at 2 gives [A, C, B]. Nothing happens for the
        /// top row or a multi-item selection.
        /// </summary>
        private void processUpMotion(ListBox lv)
        {
            if (lv.SelectedItems.Count == 1 && lv.SelectedIndex != -1 && lv.SelectedIndex != 0)
            {
                int indexFirst = lv.SelectedIndex;
                int indexSecond = lv.SelectedIndex - 1;
                IDisplayColumn first = (IDisplayColumn)lv.Items[indexFirst];
                IDisplayColumn second = (IDisplayColumn)lv.Items[indexSecond];
                lv.Items.RemoveAt(indexSecond);
                lv.Items.Insert(indexFirst, second);
            }
        }

        private void btnMoveDownColumnOrder_Click(object sender, EventArgs e)
        {
            if (_columnOrderListBoxSelected == null)
            {
                return;
            }
            processDownMotion(_columnOrderListBoxSelected);
            updateColumnOrder();
            btnOK.Enabled = true;
        }

        private void btnGPTHelp_Click(object sender, EventArgs e)
        {
            // Every configuration type other than TopList, including AIConfig, opens the alert
            // help. The form is shown without blocking this window.
            GPTHelpType helpType = _configurationType == ConfigurationType.TopList ? GPTHelpType.TopList : GPTHelpType.Alert;

            // Show the new GPT help form
            new GPTHelpForm(helpType).Show();
        }

        /// <summary>
        /// Moves the selected item down by removing it and reinserting it one slot later, then
        /// reselects it. For example, with [A, B, C] and A selected, the result is [B, A, C] with
        /// index 1 selected. The last row returns early.
        /// </summary>
        private void processDownMotion(ListBox lv)
        {
            if (lv.SelectedItems.Count == 1 && lv.SelectedIndex != -1 && lv.SelectedIndex < lv.Items.Count)
            {
                int indexFirst = lv.SelectedIndex;
                int indexSecond = lv.SelectedIndex + 1;
                if (indexSecond >= lv.Items.Count)
                {
                    return;
                }
                IDisplayColumn first = (IDisplayColumn)lv.Items[indexFirst];
                IDisplayColumn second = (IDisplayColumn)lv.Items[indexSecond];
                lv.Items.RemoveAt(indexFirst);
                lv.Items.Insert(indexSecond, first);
                lv.SelectedIndex = indexSecond;
            }
        }

        private void btnMoveLeftColumnOrder_Click(object sender, EventArgs e)
        {
            // The first box has no box to its left, so the handler does nothing there.
            if (_columnOrderListBoxSelected == null || _listBoxes.IndexOf(_columnOrderListBoxSelected) == 0)
            {
                return;
            }
            processLeftMotion(_columnOrderListBoxSelected);
            updateColumnOrder();
            btnOK.Enabled = true;
        }

        /// <summary>
        /// Swaps the selected item with the item at the same row of the previous box. Because of
        /// the round-robin deal a neighbouring box can be shorter, and if the row does not exist
        /// there nothing moves. The moved item is selected in the neighbouring box and scrolled
        /// into view, so it stays highlighted.
        /// </summary>
        private void processLeftMotion(ListBox lb)
        {
            if (lb.SelectedItems.Count == 1 && lb.SelectedIndex != -1 && lb.SelectedIndex < lb.Items.Count)
            {
                int indexFirst = lb.SelectedIndex;
                ListBox box = _listBoxes[_listBoxes.IndexOf(lb) - 1];
                if (indexFirst >= box.Items.Count)
                {
                    return;
                }
                IDisplayColumn first = (IDisplayColumn)lb.Items[indexFirst];
                IDisplayColumn second = (IDisplayColumn)box.Items[indexFirst];
                lb.Items.RemoveAt(indexFirst);
                box.Items.RemoveAt(indexFirst);
                lb.Items.Insert(indexFirst, second);
                box.Items.Insert(indexFirst, first);

                box.SelectedIndex = indexFirst;

                listBoxPanel1.ScrollControlIntoView(box);
            }
        }

        private void btnMoveRightColumnOrder_Click(object sender, EventArgs e)
        {
            // The last box has no box to its right, so the handler does nothing there.
            if (_columnOrderListBoxSelected == null || _listBoxes.IndexOf(_columnOrderListBoxSelected) >= _listBoxes.Count - 1)
            {
                return;
            }
            processRightMotion(_columnOrderListBoxSelected);
            updateColumnOrder();
            btnOK.Enabled = true;
        }

        /// <summary>
        /// Mirrors processLeftMotion, swapping with the same row of the next box. The same
        /// short-box rule applies, so moving right from the last row of box 0 is ignored when box 1
        /// has fewer items.
        /// </summary>
        private void processRightMotion(ListBox lb)
        {
            if (lb.SelectedItems.Count == 1 && lb.SelectedIndex != -1 && lb.SelectedIndex < lb.Items.Count)
            {
                int indexFirst = lb.SelectedIndex;
                ListBox box = _listBoxes[_listBoxes.IndexOf(lb) + 1];
                if (indexFirst >= box.Items.Count)
                {
                    return;
                }
                IDisplayColumn first = (IDisplayColumn)lb.Items[indexFirst];
                IDisplayColumn second = (IDisplayColumn)box.Items[indexFirst];
                lb.Items.RemoveAt(indexFirst);
                box.Items.RemoveAt(indexFirst);
                lb.Items.Insert(indexFirst, second);
                box.Items.Insert(indexFirst, first);

                box.SelectedIndex = indexFirst;

                listBoxPanel1.ScrollControlIntoView(box);
            }
        }

        private void tabColumnOrder_Layout(object sender, LayoutEventArgs e)
        {
            TabColumnOrderLayoutUpdate();
        }

        /// <summary>
        /// Centres the button panel horizontally while keeping its vertical position, but only
        /// while the column-order tab is part of tabStrategies. For example, a tab 400 wide and a
        /// panel 120 wide give an x of 140.
        /// </summary>
        private void TabColumnOrderLayoutUpdate()
        {
            if (tabColumnOrder != null &&
                tabStrategies.TabPages.Contains(tabColumnOrder))
            {
                tabColumnOrder.SuspendLayout();
                panelButtonContainer.Location = new System.Drawing.Point((tabColumnOrder.Width - panelButtonContainer.Width) / 2, panelButtonContainer.Location.Y);
                tabColumnOrder.ResumeLayout();
            }
        }

        /// <summary>
        /// Collects each box's items as a list, passes the lists through TransposeOverhanging,
        /// flattens the result and assigns it to the strategy as a new column list.
        /// </summary>
        private void updateColumnOrder()
        {
            List<IDisplayColumn> accumulateList = _listBoxes
                .Select(lb => lb.Items.Cast<IDisplayColumn>().ToList()).TransposeOverhanging().SelectMany(IDisplayColumn => IDisplayColumn).ToList();

            _topListStrategy.Columns = accumulateList;
        }

        public int getListStart() => _displayBeginPopulate;

        public void setListStart(int value) => _displayBeginPopulate = value;

        /// <summary>
        /// The sender must be one of the column-order list boxes. Left and right are enabled from
        /// the box's position, and every other box with a different Tag loses its selection, so
        /// only one box holds the active item.
        /// </summary>
        private void lst_SelectedIndexChanged(object sender, EventArgs e)
        {
            var lb = (ListBox)sender;

            int lbIndex = _listBoxes.IndexOf(lb);
            if (lb.SelectedIndex >= 0)
            {
                btnMoveRightColumnOrder.Enabled = lbIndex < _listBoxes.Count - 1;
                btnMoveLeftColumnOrder.Enabled = lbIndex > 0;

                foreach (var l in _listBoxes.Where(listb => listb.Tag != lb.Tag))
                {
                    l.ClearSelected();
                }

                // This is assigned after the other boxes are cleared, so a change event raised by
                // the clearing cannot leave the field pointing at another box.
                _columnOrderListBoxSelected = lb;
            }
            else
            {
                _columnOrderListBoxSelected = null;
            }

            // These are set even when nothing is selected. An index of -1 leaves Up enabled, and
            // the click handlers then stop at their null check. For example, with 3 items and
            // index 2 selected, Up is on and Down is off.
            btnMoveUpColumnOrder.Enabled = lb.SelectedIndex != 0;
            btnMoveDownColumnOrder.Enabled = lb.SelectedIndex < lb.Items.Count - 1;
        }

        private void btnUp_Click(object sender, EventArgs e)
        {

        }

        private void btnDown_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Selecting an available column switches the buttons to add mode and clears the current
        /// list's selection, so the two lists are never both selected.
        /// </summary>
        private void lstAllColumns_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstAllColumns.SelectedIndex >= 0)
            {
                btnRemove.Enabled = false;
                btnAdd.Enabled = true;
                btnUp.Enabled = false;
                btnDown.Enabled = false;
                lstCurrentColumns.SelectedItems.Clear();
            }
        }

        /// <summary>
        /// Mirrors the handler above, switching the buttons to remove mode and clearing the
        /// available list's selection.
        /// </summary>
        private void lstCurrentColumns_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstCurrentColumns.SelectedIndex >= 0)
            {
                btnRemove.Enabled = true;
                btnAdd.Enabled = false;
                btnUp.Enabled = false;
                btnDown.Enabled = false;
                lstAllColumns.SelectedItems.Clear();
            }
        }

        /// <summary>
        /// Returns the first filter in manager order whose InternalCode matches, or null if none
        /// matches.
        /// </summary>
        private Filter getFilter(String internalCode)
        {
            Filter result = null;
            foreach (Filter filter in _configurationWindowManager.FiltersInOrder)
            {
                if (filter.InternalCode == internalCode)
                {
                    result = filter;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Compares by InternalCode rather than by reference, so a different object for the same
        /// column still counts as present. The current list is filled first if it is empty, so the
        /// check sees the strategy's columns.
        /// </summary>
        private bool isDuplicateForCurrentColumns(Object chosenDisplayColumn)
        {
            if (lstCurrentColumns.Items.Count == 0)
            {
                fillCurrentColumnsList();
            }
            foreach (Object o in lstCurrentColumns.Items)
            {
                if (((IDisplayColumn)o).InternalCode == ((IDisplayColumn)chosenDisplayColumn).InternalCode)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the check above, this compares ColumnInfo objects with == rather than by code.
        /// </summary>
        private bool isDuplicateForAIColumn(ColumnInfo columnInfo)
        {
            foreach (Object o in lstCurrentColumns.Items)
            {
                if (o as ColumnInfo == columnInfo)
                {
                    return true;
                }
            }
            return false;
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            // The use case is recorded before branching, so it is logged for every configuration
            // type.
            GuiEnvironment.RecordUseCase(_windowPrefix + ".ColumnsTab.Button.Add", _sendManager);
            if (_configurationType == ConfigurationType.AIConfig)
            {
                foreach (Object o in lstAllColumns.SelectedItems)
                {
                    ColumnInfo chosenColumn = o as ColumnInfo;
                    if (!isDuplicateForAIColumn(chosenColumn))
                    {
                        // The AI path changes _visibleCustomColumns and then resets both binding
                        // sources, so any controls bound to them show the change.
                        _visibleCustomColumns.Add(chosenColumn);
                    }
                }
                _visibleCustomColumnsBindingSource.ResetBindings(false);
                _allCustomColumnsBindingSource.ResetBindings(false);
                fillCurrentColumnsList();
            }
            else if (_configurationType == ConfigurationType.Alert)
            {
                foreach (Object o in lstAllColumns.SelectedItems)
                {
                    if (!isDuplicateForCurrentColumns(o))
                    {
                        _alertStrategy.Columns.Add((IDisplayColumn)o);
                    }
                }
                fillCurrentColumnsList();
            }
            else
            {
                foreach (Object o in lstAllColumns.SelectedItems)
                {
                    if (!isDuplicateForCurrentColumns(o))
                    {
                        _topListStrategy.Columns.Add((IDisplayColumn)o);
                    }
                }
                fillCurrentColumnsList();
            }
            // The column set has changed, so the sort list is rebuilt the next time the sort panel
            // is entered.
            _needToInitializeSortPanel = true;
            btnOK.Enabled = true;
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            // AI configurations remove from _visibleCustomColumns and, unlike Add, record no use
            // case.
            if (_configurationType == ConfigurationType.AIConfig)
            {
                foreach (Object o in lstCurrentColumns.SelectedItems)
                {
                    ColumnInfo chosenColumn = o as ColumnInfo;
                    _visibleCustomColumns.Remove(chosenColumn);
                }
                _visibleCustomColumnsBindingSource.ResetBindings(false);
                _allCustomColumnsBindingSource.ResetBindings(false);
            }
            else
            {
                GuiEnvironment.RecordUseCase(_windowPrefix + ".ColumnsTab.Button.Remove", _sendManager);
                foreach (IDisplayColumn o in lstCurrentColumns.SelectedItems)
                {
                    if (_configurationType == ConfigurationType.Alert)
                    {
                        _alertStrategy.Columns.Remove(o);
                    }
                    else
                    {
                        _topListStrategy.Columns.Remove(o);
                    }
                    // Removing a column whose internal code lacks "D_" enables the hide-unused
                    // buttons on the columns, sort and filter tabs.
                    if (!o.InternalCode.Contains("D_"))
                    {
                        btnColumnsHideUnused.Enabled = btnSortHideUnused.Enabled = btnFilterHideUnused.Enabled = true;
                    }
                }
                // Single-stock windows rebuild the column-order boxes straight away so they match
                // the reduced column list.
                if (_isSingleStock)
                {
                    loadColumnOrderTab();
                }
            }
            fillCurrentColumnsList();
            btnRemove.Enabled = false;
            _needToInitializeSortPanel = true;
            btnUp.Enabled = false;
            btnDown.Enabled = false;
            btnOK.Enabled = true;
        }

        /// <summary>
        /// Copies the strategy's columns into the current list. For AIConfig nothing is added here
        /// and only the horizontal extent is updated. If the strategy's Columns is null, the list
        /// is not cleared and keeps its previous items.
        /// </summary>
        private void fillCurrentColumnsList()
        {
            try
            {
                if (_configurationType != ConfigurationType.AIConfig)
                {
                    if (_configurationType == ConfigurationType.Alert)
                    {
                        if (_alertStrategy.Columns != null)
                        {
                            lstCurrentColumns.Items.Clear();
                            foreach (IDisplayColumn dcol in _alertStrategy.Columns)
                            {
                                lstCurrentColumns.Items.Add(dcol);
                            }
                        }
                    }
                    else
                    {
                        if (_topListStrategy.Columns != null)
                        {
                            List<IDisplayColumn> columnList = new List<IDisplayColumn>();
                            lstCurrentColumns.Items.Clear();
                            foreach (IDisplayColumn dcol in _topListStrategy.Columns)
                            {
                                // Single-stock windows drop DisplayOnlyField entries and write the
                                // filtered list back to the strategy, so those columns are removed
                                // from the strategy itself. For example, [a display-only field, a
                                // Volume filter] becomes just [the Volume filter].
                                if (!_isSingleStock)
                                {
                                    lstCurrentColumns.Items.Add(dcol);
                                    continue;
                                }

                                if (_isSingleStock && !(dcol is DisplayOnlyField))
                                {
                                    lstCurrentColumns.Items.Add(dcol);
                                    columnList.Add(dcol);
                                }
                            }

                            if (_isSingleStock)
                            {
                                _topListStrategy.Columns = columnList;
                            }
                        }
                    }
                }

                if (lstCurrentColumns.Items.Count > 0)
                {
                    setHorizontalExtent(lstCurrentColumns);
                }
            }
            catch (NullReferenceException)
            { }
        }

        /// <summary>
        /// The sort list is rebuilt only when flagged. _firstSortView is cleared afterwards, so the
        /// selection made during the first setup does not enable OK, but later user choices do.
        /// </summary>
        private void pnlSort_Enter(object sender, EventArgs e)
        {
            if (_needToInitializeSortPanel)
            {
                _needToInitializeSortPanel = false;
                lstSortSetUp();
            }
            _firstSortView = false;
        }

        /// <summary>
        /// Offers the same filter set as the available-columns list, and then selects the current
        /// sort in it.
        /// </summary>
        private void lstSortSetUp()
        {
            try
            {
                lstSort.Items.Clear();
                foreach (object af in _visibleAlertsAndFilters)
                {
                    if (af as Filter != null)
                    {
                        if (isFilterValid(af))
                        {
                            Filter flt = (Filter)af;
                            lstSort.Items.Add(flt);
                        }
                    }
                }
                setTheSortPanel();
            }
            catch (NullReferenceException)
            { }
        }



        /// <summary>
        /// Measures each item's text, either a plain string or the description plus a filter's
        /// units, padded with ten spaces and 44 extra pixels. The widest result becomes the scroll
        /// extent only when it exceeds the box width, and otherwise scrolling is turned off. For
        /// example, text measuring 150 gives 194, so a box 180 wide gets an extent of 194.
        /// </summary>
        private void setHorizontalExtent(ListBox lBox)
        {
            List<int> sizeList = new List<int>();

            foreach (var lBoxItem in lBox.Items)
            {
                StringBuilder holdString = new StringBuilder();

                if (lBoxItem is string)
                {
                    string strItem = (string)lBoxItem;
                    holdString.Append(strItem);
                }
                else
                {
                    IDisplayColumn oneDcol = (IDisplayColumn)lBoxItem;

                    holdString.Append(oneDcol.Description);
                    if (oneDcol is Filter)
                    {
                        holdString.Append(((Filter)oneDcol).Units);
                    }
                }

                holdString.Append(' ', 10);
                int checkBoxWidth = TextRenderer.MeasureText(holdString.ToString(), this.Font).Width + 44;
                sizeList.Add(checkBoxWidth);
            }

            if (sizeList.Max() > lBox.Width)
            {
                lBox.HorizontalExtent = sizeList.Max();
            }
            else
            {
                lBox.HorizontalExtent = 0;
            }
        }

        private void lstSort_SelectedIndexChanged(object sender, EventArgs e)
        {
            // OK is enabled only after the first view and only when the choice differs from the
            // stored sort. The stored sort is always overwritten, and becomes null when the
            // selection is cleared.
            if (!_firstSortView)
            {
                if ((Filter)lstSort.SelectedItem != _topListStrategy.SortBy)
                {
                    btnOK.Enabled = true;
                }
            }
            _topListStrategy.SortBy = (Filter)lstSort.SelectedItem;
        }

        /// <summary>
        /// Sets the sort filter and takes the direction from the Biggest radio, so the radios must
        /// already be in their intended state.
        /// </summary>
        private void sortByButtonSet(Filter f)
        {
            _topListStrategy.SortBy = f;
            lstSort.SelectedItem = f;
            if (rdoBiggest.Checked)
            {
                _topListStrategy.BiggestOnTop = true;
            }
            else
            {
                _topListStrategy.BiggestOnTop = false;
            }
        }

        /// <summary>
        /// Picks the filter with _outsideICode when the sort was supplied from outside, and
        /// otherwise the filter identical to the strategy's current SortBy. A filter missing from
        /// the list is loaded through loadAlertAndFilterList before it is selected. If no filter
        /// matches, the radio defaults to biggest.
        /// </summary>
        private void setTheSortPanel()
        {
            Filter filterHolder = null;
            foreach (Filter filter in _configurationWindowManager.FiltersInOrder)
            {
                if (_serverSortFromOutside)
                {
                    if (filter.InternalCode == _outsideICode)
                    {
                        filterHolder = filter;
                        break;
                    }
                }
                else
                {
                    if (filter == _topListStrategy.SortBy)
                    {
                        filterHolder = filter;
                        break;
                    }
                }
            }

            if (filterHolder != null)
            {
                object filterObject = filterHolder;
                if (lstSort.Items.Contains(filterObject))
                {
                    lstSort.SelectedItem = filterObject;
                }
                else
                {
                    loadAlertAndFilterList(filterObject);
                    lstSort.SelectedItem = filterObject;
                }
                if (_topListStrategy.BiggestOnTop)
                {
                    rdoBiggest.Checked = true;
                }
                else
                {
                    rdoSmallest.Checked = true;
                }
            }
            else
            {
                rdoBiggest.Checked = true;
            }
        }

        private void rdoBiggest_CheckedChanged(Object sender, EventArgs e)
        {
            // CheckedChanged also fires when this radio becomes unchecked. The strategy is only
            // written while it is checked, but the use case is recorded and OK enabled either way.
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Radio.BiggestOnTop", _sendManager);
            if (rdoBiggest.Checked)
            {
                _topListStrategy.BiggestOnTop = true;
            }
            btnOK.Enabled = true;
        }

        private void rdoSmallest_CheckedChanged(Object sender, EventArgs e)
        {
            // CheckedChanged also fires when this radio becomes unchecked. The strategy is only
            // written while it is checked, but the use case is recorded and OK enabled either way.
            GuiEnvironment.RecordUseCase(_windowPrefix + ".Radio.SmallestOnTop", _sendManager);
            if (rdoSmallest.Checked)
            {
                _topListStrategy.BiggestOnTop = false;
            }
            btnOK.Enabled = true;
        }

        /// <summary>
        /// Walks the control tree depth-first with an explicit stack and collects controls whose
        /// exact runtime type equals type. Subclasses do not match, and matched controls are not
        /// searched further. The removal happens after the walk so no Controls collection changes
        /// while it is being enumerated.
        /// </summary>
        private void RemoveControls(Control control, Type type)
        {
            List<Control> removableControls = new List<Control>();
            Stack<Control> stack = new Stack<Control>();

            stack.Push(control);

            while (stack.Count > 0)
            {
                foreach (Control c in stack.Pop().Controls)
                {
                    if (c.GetType() == type)
                        removableControls.Add(c);
                    else if (c.HasChildren)
                        stack.Push(c);
                }
            }

            foreach (Control removableControl in removableControls)
            {
                control.Controls.Remove(removableControl);
                removableControl.Dispose();
            }
        }

        /// <summary>
        /// Requests the alert image for every alert and both the max and min filter images for
        /// every filter, and records each one in the all-alert and all-filter lists. SimpleColumns
        /// is filled only while _firstInstance is set, which is cleared at the end.
        /// </summary>
        private void LoadImageCache()
        {
            foreach (Alert alrt in _configurationWindowManager.AlertsInOrder)
            {
                _imageCacheManager.GetAlert(alrt.InternalCode, true);
                _allAlertList.Add(alrt);
            }

            foreach (Filter flt in _configurationWindowManager.FiltersInOrder)
            {
                _allFilterList.Add(flt);
                _imageCacheManager.GetFilter(flt.MaxCode, true);
                _imageCacheManager.GetFilter(flt.MinCode, true);
                if (_firstInstance)
                {
                    SimpleColumns.Add(flt);
                }
            }

            getProperFilters();
            _firstInstance = false;
        }

        /// <summary>
        /// Snapshots all filters into the list for the current configuration type, but only while
        /// that list is empty, so the first snapshot is kept. It then rebuilds the filters unique
        /// to each side with Except. For example, alert {A, B, C} and top list {B, C, D} give
        /// unique-to-alerts {A} and unique-to-top-list {D}. A side whose list is empty keeps its
        /// previous unique set.
        /// </summary>
        private void getProperFilters()
        {
            //validate filters
            if (_configurationType == ConfigurationType.Alert && _tempFilter_AlertConfig.Count == 0)
            {
                foreach (Filter f in _allFilterList)
                {
                    _tempFilter_AlertConfig.Add(f);
                }
            }
            else if (_configurationType == ConfigurationType.TopList && _tempFilter_TopListConfig.Count == 0)
            {
                foreach (Filter f in _allFilterList)
                {
                    _tempFilter_TopListConfig.Add(f);
                }
            }

            if (_tempFilter_AlertConfig.Count > 0)
            {
                IEnumerable<object> list = _tempFilter_AlertConfig.Except(_tempFilter_TopListConfig);
                _uniqueToAlerts.Clear();
                foreach (var s in list)
                {
                    _uniqueToAlerts.Add(s);
                }
            }

            if (_tempFilter_TopListConfig.Count > 0)
            {
                IEnumerable<object> list2 = _tempFilter_TopListConfig.Except(_tempFilter_AlertConfig);
                _uniqueToTopList.Clear();
                foreach (var s in list2)
                {
                    _uniqueToTopList.Add(s);
                }
            }
        }

        /// <summary>
        /// An alert configuration hides filters found only in top lists, and a top-list
        /// configuration hides filters found only in alerts. Other configuration types accept every
        /// filter.
        /// </summary>
        private bool isFilterValid(object obj)
        {
            if (_configurationType == ConfigurationType.Alert && _uniqueToTopList.Contains(obj))
                return false;
            if (_configurationType == ConfigurationType.TopList && _uniqueToAlerts.Contains(obj))
                return false;
            return true;
        }

        /// <summary>
        /// Builds a top-list window and then an alert window and disposes each one straight away.
        /// The two cache-manager handlers are detached first, so the managers hold no handlers
        /// pointing at the disposed windows.
        /// </summary>
        public static void PreloadImages(IConnectionMaster connectionMaster)
        {
            //preloading topLists
            ConfigWindow configWindow = new ConfigWindow(ConfigurationType.TopList, connectionMaster, "");
            configWindow._symbolListsCacheManager.SymbolListsReadyUpdate -= configWindow._symbolListsCacheManager_ReadyUpdate;
            configWindow._imageCacheManager.CachedImageAvailable -= configWindow._imageCacheManager_CachedImageAvailable;
            configWindow.Dispose();
            //preloading alerts
            configWindow = new ConfigWindow(ConfigurationType.Alert, connectionMaster, "");
            configWindow._symbolListsCacheManager.SymbolListsReadyUpdate -= configWindow._symbolListsCacheManager_ReadyUpdate;
            configWindow._imageCacheManager.CachedImageAvailable -= configWindow._imageCacheManager_CachedImageAvailable;
            configWindow.Dispose();
        }

        private void tabColumns_Layout(object sender, LayoutEventArgs e)
        {
            TabColumnsLayoutUpdate();
        }
    }
}
