/*
 * Builds and rebuilds the lanes of a stock race display from top-list rows, and maps the "based
 * on" and "sort on" combo boxes to column wire names. The first lane build stacks one lane per
 * row, appends those rows to _historicalDataList and records a HistoricalDataSet snapshot; later
 * rebuilds keep lanes that are still present, moving them up or down, reuse parked lanes, create
 * new ones, and park lanes that dropped out in _removedRaceLaneControls. Each combo box has
 * parallel wire-name and description lists that must stay index-aligned, because the code lookups
 * index them by SelectedIndex. A "compliment" column pairs a % column with its $ counterpart, or a
 * volume column with c_TV. The historical update methods patch the stored rows covered by the most
 * recent snapshot.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public partial class RealTimeStockRaceForm : Form, TopListRequest.Listener, ISymbolLinkingChannel,
        ISaveLayout, IContextMenuStrip, ISnapToGrid, IFont, IHandlesStrategies
    {
        #region PropertiesandDelegates

        /// <summary>
        /// Measures each symbol's rendered width with the given font and returns the widest,
        /// rounded up, plus 4 pixels of padding. For example, a measured 37.2 gives 38 + 4 = 42.
        /// Historical mode measures every row in _historicalDataList. Live mode measures only the
        /// first numRaceLanes rows of _rowDataList. With no rows the result is 0.
        /// </summary>
        private int GetMaxSymbolWidth(bool useHistoricalData, Font font)
        {
            int maxSymbolWidth = 0;
            // The Graphics object is only needed for measuring, and the using block disposes it.
            using (Graphics g = CreateGraphics())
            {
                if (useHistoricalData)
                {
                    foreach (RowData historicalRowData in _historicalDataList)
                    {
                        string symbol = GetSymbolValue(historicalRowData);
                        var symbolStringSize = g.MeasureString(symbol, font);
                        int symbolStringWidth = (int)Math.Ceiling(symbolStringSize.Width) + 4;
                        maxSymbolWidth = Math.Max(maxSymbolWidth, symbolStringWidth);
                    }
                }
                else
                {
                    for (int i = 0; i < numRaceLanes.Value; i++)
                    {
                        // Fewer rows than lanes is normal, so any lane index past the end of the
                        // list is skipped.
                        if (i < _rowDataList.Count)
                        {
                            RowData rowData = _rowDataList[i];
                            string symbol = GetSymbolValue(rowData);
                            var symbolStringSize = g.MeasureString(symbol, font);
                            int symbolStringWidth = (int)Math.Ceiling(symbolStringSize.Width) + 4;
                            maxSymbolWidth = Math.Max(maxSymbolWidth, symbolStringWidth);
                        }
                    }
                }
            }
            return maxSymbolWidth;
        }

        /// <summary>
        /// First lane build: stacks one lane per available row from top 0 down, locking or starting
        /// data feeds per mode. It then stores the rows and a snapshot for historical replay and
        /// optionally pushes the rows to the browser view. _historicalDataList is appended to here,
        /// not cleared.
        /// </summary>
        void AddRaceLanes()
        {
            //Quittting early
            if (_rowDataList.Count == 0)
                return;
            //Default to almost nothing
            int startTop = 0;

            _raceCarSymbols.Clear();
            realTimeStockRaceControl1.ResetLaneNumber();
            // The width is computed once so every lane gets the same symbol column width.
            int maxSymbolWidth = GetMaxSymbolWidth(false, CalculateLaneFontSize(Font, _laneSize));
            for (int i = 0; i < numRaceLanes.Value; i++)
            {
                //Avoid throwing an null exception when looking for the index
                if (i < _rowDataList.Count)
                {
                    RowData rowData = _rowDataList[i];
                    // Rows kept here are what ReplaceRaceLanes and the UpdateHistorical methods
                    // later read back through snapshot start index and lane count.
                    _historicalDataList.Add(rowData);
                    string symbol = GetSymbolValue(rowData);
                    // The result depends only on the selected based-on column, not on the row, so
                    // every row yields the same value. The field keeps it for the browser update
                    // below.
                    _showComplimentUnits = GetShowBasedOnComplimentUnits(rowData);
                    RaceLaneControl raceLaneControl = realTimeStockRaceControl1.AddRaceLane(startTop, symbol,
                        _laneSize, GetBasedOnValue(rowData), ConvertCodeToField(GetBasedOnCode()),
                        GetBasedOnUnits(), _showComplimentUnits, GetRaceCarSymbolColor(rowData), maxSymbolWidth, _showCompanyLogos, GetBasedOnComplimentValue(rowData), ConvertCodeToField(GetBasedOnComplimentCode()), chkBiggestLoserWins.Checked, !_historicalReplayMode);


                    // Symbols chosen in the setup control get locked lanes, except during
                    // historical replay.
                    if (_raceSymbolSetupControl.SymbolList.Contains(symbol) && !_historicalReplayMode)
                    {
                        raceLaneControl.Locked = true;
                    }

                    if ((_enableFastUpdates && !_historicalReplayMode) && (!_replayRunning))
                    {
                        raceLaneControl.StartTopListDataFeed();
                    }

                    //Force updates to Symbol Info Window if in Historical Mode
                    if (_historicalReplayMode)
                    {
                        // In historical mode no feed runs, so price, day close and percent change
                        // come straight from the row. Missing fields default to 0, and the update
                        // is stamped with _lastHistoricalTime.
                        double price = CommonAlertFields.GetPrice(rowData, 0);
                        double dayClosePrice = rowData.GetAsDouble("c_FCD", 0);
                        double percentChange = rowData.GetAsDouble("c_FCP", 0);
                        raceLaneControl.UpdatePriceDayChange(price, dayClosePrice, percentChange, _lastHistoricalTime);
                    }

                    _raceCarSymbols.Add(symbol);

                    // Lanes are stacked by adding one lane row height per placed row, so the tops
                    // are 0, h, 2h and so on.
                    startTop = startTop + CalculateLaneRowSize(_laneSize);
                }
            }

            MoveAllRaceCars(0, maxSymbolWidth);
            // The snapshot's Lanes is the whole historical list count at this point, with
            // StartIndex 0 and the symbols joined by commas. LoadRaceCarSymbolsFromHistoricalData
            // later splits those symbols back. Its position in _historicalDataSetList plus one is
            // the historicalRowSet number other methods use.
            HistoricalDataSet historicalDataSet = new HistoricalDataSet
            {
                Lanes = _historicalDataList.Count,
                StartIndex = 0,
                Symbols = String.Join(",", _raceCarSymbols),
                Updated = _historicalReplayMode ? _lastHistoricalTime : _rowDataUpdated
            };
            _historicalDataSetList.Add(historicalDataSet);
            _lanesAdded = true;


            if (this._useBrowserInterface)
            {
                List<RowData> allSymbols = new List<RowData>();

                foreach (RowData historicalData in this._historicalDataList)
                {
                    // The race position is written onto the clone, not onto the row kept in
                    // _historicalDataList.
                    RowData addSymbol = historicalData.Clone();

                    // When no position function is set, rows are sent without a race position.
                    if (this.CheckRacePositionFunction != null)
                        SetSymbolInPosition(addSymbol, this.CheckRacePositionFunction(CommonAlertFields.GetSymbol(addSymbol, "")));

                    allSymbols.Add(addSymbol);
                }
                this._chromiumRaceControl.UpdateBrowserData(allSymbols, radBasedOnDelta.Checked, null, 0, this.GetBasedOnUnits(), this._showComplimentUnits, this.chkBiggestLoserWins.Checked);
            }

        }

        /// <summary>
        /// Rebuilds lanes for the rows in a window of the live list or the historical list. A lane
        /// that already exists moves to its new top: green border and brought to front when it
        /// moves up, red and sent back when it moves down, no border when unchanged. A missing lane
        /// is either taken back from the parked list or created, and gets a yellow border either
        /// way. Lanes whose symbols left the window are then detached and parked.
        /// </summary>
        void ReplaceRaceLanes(bool useHistoricalData, int historicalRowSet = 0)
        {
            //Quittting early
            if (useHistoricalData && (_historicalDataList.Count == 0))
                return;
            if (!useHistoricalData && (_rowDataList.Count == 0))
                return;
            //Current symbols
            List<string> currentSymbols = new List<string>();
            //Default to almost nothing
            int startTop = 0;
            int startIndex = 0;
            int laneCount = Convert.ToInt32(numRaceLanes.Value);
            //If sorted had a page up and down capability, need to support
            //the startIndex it was on.  However, only support page forward
            //for now
            if (useHistoricalData && (historicalRowSet > 0) && ((historicalRowSet - 1) < _historicalDataSetList.Count))
            {
                startIndex = _historicalDataSetList[historicalRowSet - 1].StartIndex;
                laneCount = _historicalDataSetList[historicalRowSet - 1].Lanes;
            }

            int maxSymbolWidth = GetMaxSymbolWidth(useHistoricalData, CalculateLaneFontSize(Font, _laneSize));
            // The threshold is evaluated once and passed to every SetTop call in the loop.
            var raceLaneThresholdExceeded = RaceLaneThresholdExceeded();
            for (int i = startIndex; i < (startIndex + laneCount); i++)
            {
                RowData rowData;
                if (!useHistoricalData)
                {
                    // The window can run past the available rows; the loop stops there, leaving
                    // fewer lanes.
                    if (i >= _rowDataList.Count)
                        break;
                    rowData = _rowDataList[i];
                }
                else
                {
                    if (i >= _historicalDataList.Count)
                        break;
                    rowData = _historicalDataList[i];
                }

                string symbol = GetSymbolValue(rowData);
                currentSymbols.Add(symbol);

                RaceLaneControl raceLaneControl = GetRaceLaneControl(symbol);
                if (raceLaneControl != null)
                {
                    if (raceLaneControl.Top != startTop)
                    {
                        // A smaller top means higher on the board. For example, a lane at top 60
                        // moving to 0 turns green.
                        if (startTop < raceLaneControl.Top)
                        {
                            raceLaneControl.SetBorderColor(Color.Green);
                            raceLaneControl.BringToFront();
                        }
                        else
                        {
                            raceLaneControl.SetBorderColor(Color.Red);
                            raceLaneControl.SendToBack();
                        }
                        raceLaneControl.SetTop(startTop, raceLaneThresholdExceeded);
                    }
                    else
                        raceLaneControl.SetBorderColor(null);
                }
                else
                {
                    // A parked lane keeps its earlier state. Its width is reset to the race
                    // control's width on re-adding because the control may have been resized while
                    // the lane was detached.
                    RaceLaneControl existingRaceLaneControl = GetRemovedRaceLaneControl(symbol);
                    if (existingRaceLaneControl != null)
                    {
                        realTimeStockRaceControl1.Controls.Add(existingRaceLaneControl);
                        existingRaceLaneControl.Top = startTop;
                        existingRaceLaneControl.Width = realTimeStockRaceControl1.Width;
                        existingRaceLaneControl.SetBorderColor(Color.Yellow);
                        if ((_enableFastUpdates && !_historicalReplayMode) && (!_replayRunning))
                        {
                            existingRaceLaneControl.StartTopListDataFeed();
                        }
                        // Taking it out of the parked list keeps the trimming loop below from
                        // disposing a lane that is back on display.
                        _removedRaceLaneControls.Remove(existingRaceLaneControl);
                    }
                    else
                    {
                        // A start value already known for the symbol takes priority, so delta
                        // comparisons keep their original baseline. The current row value is used
                        // only when none is recorded.
                        double? startBasedOnValue = GetStartBasedOnValue(symbol);
                        if (startBasedOnValue == null)
                            startBasedOnValue = GetBasedOnValue(rowData);
                        double? startBasedOnComplimentValue = GetStartBasedOnComplimentValue(symbol);
                        if (startBasedOnComplimentValue == null)
                            startBasedOnComplimentValue = GetBasedOnComplimentValue(rowData);
                        // The cast cannot meet null, because the fallback above always fills
                        // startBasedOnValue.
                        RaceLaneControl newRaceLaneControl = realTimeStockRaceControl1.AddRaceLane(startTop, symbol,
                            _laneSize, (double)startBasedOnValue, ConvertCodeToField(GetBasedOnCode()),
                            GetBasedOnUnits(), GetShowBasedOnComplimentUnits(rowData), GetRaceCarSymbolColor(rowData), maxSymbolWidth, _showCompanyLogos, startBasedOnComplimentValue,
                            ConvertCodeToField(GetBasedOnComplimentCode()), chkBiggestLoserWins.Checked, !_historicalReplayMode);

                        if (_raceSymbolSetupControl.SymbolList.Contains(symbol) && !_historicalReplayMode)
                        {
                            newRaceLaneControl.Locked = true;
                        }

                        if ((_enableFastUpdates && !_historicalReplayMode) && (!_replayRunning))
                        {
                            newRaceLaneControl.StartTopListDataFeed();
                        }

                        newRaceLaneControl.SetBorderColor(Color.Yellow);
                    }
                }
                startTop = startTop + CalculateLaneRowSize(_laneSize);
            }

            // _raceCarSymbols still holds the previous lane set here, so this finds the lanes that
            // dropped out of the window.
            foreach (string currentLane in _raceCarSymbols)
            {
                if (!currentSymbols.Contains(currentLane))
                {
                    RaceLaneControl raceLaneControl = GetRaceLaneControl(currentLane);
                    if (raceLaneControl != null)
                    {
                        realTimeStockRaceControl1.Controls.Remove(raceLaneControl);
                        // The oldest parked lanes, at index 0, are disposed until at most
                        // MAX_SAVED_RACE_LANES remain. The add that follows can then bring the
                        // list to MAX_SAVED_RACE_LANES + 1.
                        while (_removedRaceLaneControls.Count > MAX_SAVED_RACE_LANES)
                        {
                            RaceLaneControl removedRaceLaneControl = _removedRaceLaneControls[0];
                            _removedRaceLaneControls.Remove(removedRaceLaneControl);
                            removedRaceLaneControl.Dispose();
                        }
                        _removedRaceLaneControls.Add(raceLaneControl);
                        if (_enableFastUpdates && !_historicalReplayMode)
                        {
                            raceLaneControl.StopTopListDataFeed();
                        }
                    }
                }
            }

            // Only a live rebuild replaces _raceCarSymbols; a historical rebuild leaves the
            // recorded live set unchanged.
            if (!useHistoricalData)
            {
                _raceCarSymbols = new List<string>(currentSymbols);
                currentSymbols.Clear();
            }
        }

        /// <summary>
        /// Removes the green, red or yellow movement markers from every lane. Child controls that
        /// are not lanes are skipped.
        /// </summary>
        void ClearAllRaceLaneControlBorderColors()
        {
            foreach (Control raceLaneControl in realTimeStockRaceControl1.Controls)
            {
                {
                    RaceLaneControl raceLaneControlItem = raceLaneControl as RaceLaneControl;
                    if (raceLaneControlItem != null)
                    {
                        raceLaneControlItem.SetBorderColor(null);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same fast-update and non-replay-mode condition under which lane feeds are
        /// started.
        /// </summary>
        void StopAllRaceLaneTopListDataFeeds()
        {
            if (_enableFastUpdates && !_historicalReplayMode)
            {
                foreach (Control raceLaneControl in realTimeStockRaceControl1.Controls)
                {
                    {
                        RaceLaneControl raceLaneControlItem = raceLaneControl as RaceLaneControl;
                        if (raceLaneControlItem != null)
                        {
                            raceLaneControlItem.StopTopListDataFeed();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Collects compliment columns that the top-list metadata does not already carry, so they
        /// can be requested in addition. It also adds c_FCP and c_FCD when absent, since this file
        /// reads them for symbol color and historical price updates.
        /// </summary>
        void CreateAdditionalComplimentColumns(TopListInfo metaData)
        {
            _additionalComplimentColumns.Clear();
            foreach (ColumnInfo columnInfo in metaData.Columns)
            {
                string complimentCode = GetComplimentCode(columnInfo.WireName, columnInfo.Units, columnInfo.Description);
                if (!String.IsNullOrEmpty(complimentCode))
                {
                    // Matching is by WireName. New entries set only InternalCode.
                    if (metaData.Columns.FirstOrDefault(x => x.WireName == complimentCode) == null)
                        _additionalComplimentColumns.Add(new ColumnInfo { InternalCode = complimentCode });
                }
            }

            if (metaData.Columns.FirstOrDefault(x => x.WireName == "c_FCP") == null)
            {
                //Add extra c_FCP columns we can use for compliements
                if (_additionalComplimentColumns.FirstOrDefault(x => x.WireName == "c_FCP") == null)
                {
                    // ConvertCodeToField strips the prefix, so "c_FCP" is stored as "FCP".
                    _additionalComplimentColumns.Add(new ColumnInfo { InternalCode = ConvertCodeToField("c_FCP") });
                }
            }

            if (metaData.Columns.FirstOrDefault(x => x.WireName == "c_FCD") == null)
            {
                //Add extra c_FCD columns we can use for compliements
                if (_additionalComplimentColumns.FirstOrDefault(x => x.WireName == "c_FCD") == null)
                {
                    _additionalComplimentColumns.Add(new ColumnInfo { InternalCode = ConvertCodeToField("c_FCD") });
                }
            }
        }

        /// <summary>
        /// Refills the based-on combo and its parallel wire-name and description lists, leaving out
        /// the symbol column. Selection priority is: the previous index if still in range, then the
        /// initial wire name, then the restored item text, otherwise 0.
        /// </summary>
        void PopulateBasedOn(TopListInfo metaData)
        {
            if (metaData == null)
                return;

            int oldSelectedIndex = cboBasedOn.SelectedIndex;

            cboBasedOn.Items.Clear();
            _basedOnWireNameList.Clear();
            _basedOnDescriptionList.Clear();
            foreach (ColumnInfo columnInfo in metaData.Columns)
            {
                if (columnInfo.WireName != "c_D_Symbol")
                {
                    // The item text always has the form "Description (Units)". GetBasedOnUnits
                    // parses it back, so "Change (%)" yields "%", and empty units give "Price ()"
                    // and therefore "".
                    cboBasedOn.Items.Add(columnInfo.Description + " (" + columnInfo.Units + ")");
                    _basedOnWireNameList.Add(columnInfo.WireName);
                    _basedOnDescriptionList.Add(columnInfo.Description);
                }
            }

            if (cboBasedOn.Items.Count > 0)
            {
                if ((oldSelectedIndex < cboBasedOn.Items.Count) && (oldSelectedIndex >= 0))
                {
                    cboBasedOn.SelectedIndex = oldSelectedIndex;
                }
                else if (!_restoredInitialComboboxes && (_initBasedOnColumnWireName != null))
                {
                    // IndexOf returns -1 when the name is absent; the check below turns that into
                    // 0.
                    cboBasedOn.SelectedIndex = _basedOnWireNameList.IndexOf(_initBasedOnColumnWireName);
                }
                else if (!_restoredInitialComboboxes && !String.IsNullOrEmpty(_restoredBasedOnSelectedValue))
                {
                    cboBasedOn.SelectedIndex = cboBasedOn.Items.IndexOf(_restoredBasedOnSelectedValue);
                }
                else
                {
                    cboBasedOn.SelectedIndex = 0;
                }

                if (cboBasedOn.SelectedIndex < 0)
                    cboBasedOn.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Expects every row to carry c_D_Symbol. When the key is absent, symbol stays null and
        /// ToString throws a NullReferenceException.
        /// </summary>
        private string GetSymbolValue(RowData rowData)
        {
            object symbol;
            rowData.Data.TryGetValue("c_D_Symbol", out symbol);
            return symbol.ToString();
        }

        /// <summary>
        /// Strips a leading "c_": "c_FCP" becomes "FCP", and other strings come back unchanged. A
        /// null code throws.
        /// </summary>
        public static string ConvertCodeToField(string code)
        {
            string field = code;
            if (field.StartsWith("c_"))
            {
                field = field.Substring(2);
            }
            return field;
        }

        /// <summary>
        /// The inverse of ConvertCodeToField: "FCP" becomes "c_FCP", and an already prefixed code
        /// is left as is.
        /// </summary>
        public static string ConvertFieldToCode(string field)
        {
            string code = field;
            if (!code.StartsWith("c_"))
            {
                code = "c_" + code;
            }
            return code;
        }

        /// <summary>
        /// Relies on _basedOnWireNameList being index-aligned with cboBasedOn.Items, as
        /// PopulateBasedOn keeps them. With no selection it returns "".
        /// </summary>
        string GetBasedOnCode()
        {
            string basedOnCode = "";
            if (cboBasedOn.SelectedIndex >= 0)
                basedOnCode = _basedOnWireNameList[cboBasedOn.SelectedIndex];
            return basedOnCode;
        }

        public string GetBasedOnDescription()
        {
            string basedOnDescription = "";
            if (cboBasedOn.SelectedIndex >= 0)
                basedOnDescription = _basedOnDescriptionList[cboBasedOn.SelectedIndex];
            return basedOnDescription;
        }

        /// <summary>
        /// A compliment is looked up only for % or $ units, or for the c_RV column, and the result
        /// is normalized to the "c_" form. A c_PV column with other units therefore returns "",
        /// even though GetComplimentCode would map it to c_TV.
        /// </summary>
        string GetBasedOnComplimentCode()
        {
            string basedOnComplimentCode = "";
            string units = GetBasedOnUnits();
            string basedOnCode = GetBasedOnCode();
            string basedOnDescription = GetBasedOnDescription();
            if (cboBasedOn.SelectedIndex >= 0)
            {
                if ((units == "%") || (units == "$") || (basedOnCode == "c_RV"))
                {
                    basedOnComplimentCode = GetComplimentCode(basedOnCode, units, basedOnDescription);
                    if (!String.IsNullOrEmpty(basedOnComplimentCode))
                        basedOnComplimentCode = ConvertFieldToCode(basedOnComplimentCode);
                }
            }
            return basedOnComplimentCode;
        }

        /// <summary>
        /// For % or $ columns with a description, it searches the configuration filters by
        /// description. It takes the first filter with the identical description and the opposite
        /// unit, so a "%" column pairs with a "$" filter and vice versa, and returns that filter's
        /// InternalCode. If no pair is found, c_RV and c_PV fall back to c_TV; anything else
        /// returns "".
        /// </summary>
        string GetComplimentCode(string code, string units, string description)
        {
            string basedOnComplimentCode = "";
            if (!String.IsNullOrEmpty(description))
            {
                if ((units == "%") || (units == "$"))
                {
                    if (_configurationWindowManager != null)
                    {
                        foreach (var item in _configurationWindowManager.Search(description))
                        {
                            Filter searchFilter = item as Filter;
                            string oppositeUnit = (units == "%") ? "$" : "%";
                            if (searchFilter != null && ((searchFilter.Description == description) & (searchFilter.Units == oppositeUnit)))
                            {
                                basedOnComplimentCode = searchFilter.InternalCode;
                                break;
                            }
                        }
                    }
                }
            }
            if (String.IsNullOrEmpty(basedOnComplimentCode))
            {
                if ((code == "c_RV") || (code == "c_PV"))
                {
                    basedOnComplimentCode = "c_TV";
                }
            }
            return basedOnComplimentCode;
        }

        /// <summary>
        /// Returns the text between the first "(" and the next ")" of the selected item, so "Volume
        /// (Shares)" gives "Shares". With no closing parenthesis, everything after "(" is returned.
        /// With no "(" at all, the whole item text is returned.
        /// </summary>
        string GetBasedOnUnits()
        {
            string basedOnUnits = "";
            if (cboBasedOn.SelectedItem != null)
            {
                basedOnUnits = cboBasedOn.SelectedItem.ToString();
                int parenIndex = basedOnUnits.IndexOf("(");
                if (parenIndex >= 0)
                {
                    if (basedOnUnits.Length > parenIndex + 1)
                    {
                        basedOnUnits = basedOnUnits.Substring(parenIndex + 1);
                        int closingParenIndex = basedOnUnits.IndexOf(")");
                        if (closingParenIndex >= 0)
                        {
                            basedOnUnits = basedOnUnits.Substring(0, closingParenIndex);
                        }
                    }
                }
            }

            return basedOnUnits;
        }

        /// <summary>
        /// A row lacking the selected column, or with no selection, yields 0.
        /// </summary>
        public double GetBasedOnValue(RowData rowData)
        {
            return rowData.GetAsDouble(GetBasedOnCode(), 0);
        }

        double GetChangePercentValue(RowData rowData)
        {
            return rowData.GetAsDouble("c_FCP", 0);
        }

        /// <summary>
        /// Colors by the sign of c_FCP: negative is red, positive is lime green, and zero or
        /// missing is white.
        /// </summary>
        Color GetRaceCarSymbolColor(RowData rowData)
        {
            Color color = Color.White;
            double changePercent = GetChangePercentValue(rowData);
            if (changePercent < 0)
            {
                color = Color.Red;
            }
            else if (changePercent > 0)
            {
                color = Color.LimeGreen;
            }
            return color;
        }

        /// <summary>
        /// NaN is used as the default so a missing compliment column returns null rather than a
        /// real 0.
        /// </summary>
        public double? GetBasedOnComplimentValue(RowData rowData)
        {
            double? value = null;
            string complimentCode = GetBasedOnComplimentCode();
            if (!String.IsNullOrEmpty(complimentCode))
            {
                value = rowData.GetAsDouble(complimentCode, double.NaN);
                if (double.IsNaN(value.Value))
                    value = null;
            }
            return value;
        }

        /// <summary>
        /// Units are hidden only when the compliment is total volume (c_TV). The result depends on
        /// the selected column, not on rowData.
        /// </summary>
        bool GetShowBasedOnComplimentUnits(RowData rowData)
        {
            string complimentCode = GetBasedOnComplimentCode();
            if (!String.IsNullOrEmpty(complimentCode))
            {
                if (complimentCode == "c_TV")
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Refills the sort combo and its wire-name list. Two fixed entries come first: "Server
        /// Sort" always, then "Delta Value" only in delta mode. After them come all columns,
        /// including the symbol column. The selection priority follows PopulateBasedOn, with the
        /// initial sort type checked before the initial column.
        /// </summary>
        void PopulateSortOn(TopListInfo metaData, bool basedOnDeltaClicked = false)
        {
            if (metaData == null)
                return;

            int oldSelectedIndex = cboSortOn.SelectedIndex;

            cboSortOn.Items.Clear();
            _sortOnWireNameList.Clear();
            cboSortOn.Items.Add("Server Sort");
            _sortOnWireNameList.Add("Server_Sort");
            if (radBasedOnDelta.Checked)
            {
                cboSortOn.Items.Add("Delta Value");
                _sortOnWireNameList.Add("Delta_Value");
            }
            foreach (ColumnInfo columnInfo in metaData.Columns)
            {
                // Unlike the based-on combo, the units suffix is left off when units are empty.
                // Otherwise the text matches cboBasedOn items, which SetSortOn relies on.
                cboSortOn.Items.Add(columnInfo.Description + (!String.IsNullOrEmpty(columnInfo.Units) ? " (" + columnInfo.Units + ")" : ""));
                _sortOnWireNameList.Add(columnInfo.WireName);
            }

            if (cboSortOn.Items.Count > 0)
            {
                if ((oldSelectedIndex < cboSortOn.Items.Count) && (oldSelectedIndex >= 0))
                {
                    cboSortOn.SelectedIndex = oldSelectedIndex;
                }
                else if (!_restoredInitialComboboxes && _initSortType != null && _initSortType == TopListSortType.ServerSort)
                {
                    cboSortOn.SelectedIndex = cboSortOn.Items.IndexOf("Server Sort");
                }
                else if (!_restoredInitialComboboxes && _initSortType != null && _initSortType == TopListSortType.DeltaValue)
                {
                    cboSortOn.SelectedIndex = cboSortOn.Items.IndexOf("Delta Value");
                }
                else if (!_restoredInitialComboboxes && _initSortOnColumnWireName != null)
                {
                    cboSortOn.SelectedIndex = _sortOnWireNameList.IndexOf(_initSortOnColumnWireName);
                }
                else if (!_restoredInitialComboboxes && !String.IsNullOrEmpty(_restoredSortOnSelectedValue))
                {
                    cboSortOn.SelectedIndex = cboSortOn.Items.IndexOf(_restoredSortOnSelectedValue);
                }
                else
                {
                    cboSortOn.SelectedIndex = 0;
                }

                if (cboSortOn.SelectedIndex < 0)
                    cboSortOn.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Acts only after the initial combo restore. Delta mode picks "Delta Value" when listed.
        /// Otherwise it selects the sort item whose text equals the based-on item. If nothing
        /// matches, the selection is left alone, as happens for a based-on item with empty units
        /// ("X ()" against "X").
        /// </summary>
        private void SetSortOn(bool delta)
        {
            if ((cboSortOn.Items.Count > 0) && (cboBasedOn.Items.Count > 0) && _restoredInitialComboboxes)
            {
                if (delta && (cboSortOn.Items.IndexOf("Delta Value") >= 0))
                {
                    cboSortOn.SelectedIndex = cboSortOn.Items.IndexOf("Delta Value");
                }
                else if (cboSortOn.Items.IndexOf(cboBasedOn.SelectedItem.ToString()) >= 0)
                {
                    cboSortOn.SelectedIndex = cboSortOn.Items.IndexOf(cboBasedOn.SelectedItem.ToString());
                }
            }
        }

        /// <summary>
        /// Returns the pseudo names "Server_Sort" or "Delta_Value" for the fixed entries, otherwise
        /// a column wire name.
        /// </summary>
        string GetSortOnCode()
        {
            string sortOnCode = "";
            if (cboSortOn.SelectedIndex >= 0)
                sortOnCode = _sortOnWireNameList[cboSortOn.SelectedIndex];
            return sortOnCode;
        }

        /// <summary>
        /// historicalRowSet is 1-based. Out of range, it returns an empty list. Otherwise it splits
        /// the comma-joined symbols saved by AddRaceLanes.
        /// </summary>
        List<string> LoadRaceCarSymbolsFromHistoricalData(int historicalRowSet)
        {
            List<string> newRaceCarSymbols = new List<string>();
            if ((historicalRowSet > 0) && ((historicalRowSet - 1) < _historicalDataSetList.Count))
            {
                var symbols = _historicalDataSetList[historicalRowSet - 1].Symbols.Split(',').ToList();
                newRaceCarSymbols = new List<string>(symbols);
                symbols.Clear();
            }
            return newRaceCarSymbols;
        }

        /// <summary>
        /// Writes a live based-on value into the stored historical row for the symbol, searching
        /// only the window of the latest snapshot. Without a snapshot it does nothing, and only the
        /// first matching row is touched. The value is written only if the row already has that
        /// column.
        /// </summary>
        public void UpdateHistoricalBasedOnValue(string symbol, string basedOnCode, double basedOnValue)
        {
            int startIndex = 0;
            int laneCount = Convert.ToInt32(numRaceLanes.Value);
            if (_historicalDataSetList.Count > 0)
            {
                startIndex = _historicalDataSetList[_historicalDataSetList.Count - 1].StartIndex;
                laneCount = _historicalDataSetList[_historicalDataSetList.Count - 1].Lanes;
            }
            else
            {
                return;
            }
            for (int i = startIndex; i < (startIndex + laneCount); i++)
            {
                if (i < _historicalDataList.Count)
                {
                    RowData rowData = _historicalDataList[i];
                    Dictionary<object, object> data = rowData.Data;
                    if (GetSymbolValue(rowData) == symbol)
                    {
                        if (data.ContainsKey(basedOnCode))
                            data[basedOnCode] = basedOnValue;
                        // When sorting by delta and the row carries "<code>_DELTA", the delta is
                        // the current value minus the symbol's start value. For example, a start
                        // of 10.0 and a new value of 12.5 store 2.5. An unknown start stores 0.
                        if ((GetSortOnCode() == "Delta_Value") && (data.ContainsKey(basedOnCode + "_DELTA")))
                        {
                            double? startBasedOnValue = GetStartBasedOnValue(symbol);
                            data[basedOnCode + "_DELTA"] = (startBasedOnValue != null) ? (basedOnValue - startBasedOnValue) : 0.0;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The compliment counterpart of UpdateHistoricalBasedOnValue, with the same
        /// latest-snapshot window and first-match rule, and no delta column.
        /// </summary>
        public void UpdateHistoricalBasedOnComplimentValue(string symbol, string basedOnComplimentCode, double basedOnComplimentValue)
        {
            int startIndex = 0;
            int laneCount = Convert.ToInt32(numRaceLanes.Value);
            if (_historicalDataSetList.Count > 0)
            {
                startIndex = _historicalDataSetList[_historicalDataSetList.Count - 1].StartIndex;
                laneCount = _historicalDataSetList[_historicalDataSetList.Count - 1].Lanes;
            }
            else
            {
                return;
            }
            for (int i = startIndex; i < (startIndex + laneCount); i++)
            {
                if (i < _historicalDataList.Count)
                {
                    RowData rowData = _historicalDataList[i];
                    Dictionary<object, object> data = rowData.Data;
                    if (GetSymbolValue(rowData) == symbol)
                    {
                        if (data.ContainsKey(basedOnComplimentCode))
                            data[basedOnComplimentCode] = basedOnComplimentValue;
                        break;
                    }
                }
            }
        }
        #endregion
    }
}
