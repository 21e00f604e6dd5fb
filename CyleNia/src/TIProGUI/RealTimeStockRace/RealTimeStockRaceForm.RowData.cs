/*
 * Turns incoming top-list rows into the state of a stock race on this form and keeps a replayable
 * history of that race. Server rows arrive through the Listener callback. When the user has extra
 * symbols and the race is live, the rows first wait for per-symbol lookups; they are then
 * re-sorted locally and copied into _rowDataList, which either builds the lanes or drives
 * UpdateRaceLanes. Each live update appends the race cars' current rows to _historicalDataList and
 * records that block as a HistoricalDataSet, so replay can later pick a block by race progress.
 * CalculateHighestBasedOnValue ranks the cars over either one block or the live list, and fills
 * the lead, second and third place fields that MoveRaceCars and the rest of the form read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Serialization;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using static CyleNia.ZenbeLio.TopListRequest;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public partial class RealTimeStockRaceForm :
        System.Windows.Forms.Form, Listener,
        ISymbolLinkingChannel,
        ISaveLayout,
        IContextMenuStrip,
        ISnapToGrid,
        IFont,
        IHandlesStrategies
    {
        /// <summary>
        /// Scores each race car by its based-on value and returns the best score, or null when no
        /// race car symbol matches any row. The best score is the largest value, or the smallest
        /// when chkBiggestLoserWins is checked. Three passes pick first, second and third place,
        /// and each pass skips the cars already placed. With useHistoricalData, rows come from the
        /// block of _historicalDataList for the 1-based historicalRowSet, falling back to
        /// _rowDataList for cars missing from it. Otherwise rows come from _rowDataList and, unless
        /// skipAddingHistoricalData is set, are appended as a new historical block.
        /// </summary>
        private double? CalculateHighestBasedOnValue(bool useHistoricalData, int historicalRowSet = 0, bool skipAddingHistoricalData = false)
        {
            // Null means no car has been scored yet; the ?? fallbacks below compare the first
            // scored value against Double.MaxValue or Double.MinValue instead.
            double? highestBasedOnValue = null;
            var secondHighestBasedOnValue = default(double?);
            var thirdHighestBasedOnValue = default(double?);
            // The history length before this call gives the new block's position. For example, 20
            // rows before and 5 appended give StartIndex 20 and Lanes 5.
            int previousHistoricalDataListCount = _historicalDataList.Count;
            // Collects the symbols appended in live mode, joined later into the new block's
            // Symbols string.
            var symbols = new List<string>();
            // The place symbols are cleared before ranking, so a place no car fills stays an empty
            // string, and the skip tests in the later passes compare against that.
            _leadCarSymbol = "";
            _secondPlaceCarSymbol = "";
            _thirdPlaceCarSymbol = "";
            //
            // check and replace if needed the current race car symbols
            //
            if ((useHistoricalData) && (chkReplaceCars.Checked))
            {
                // With replacement on, the race cars are swapped for the symbols read back for
                // this block; an empty result keeps the current cars.
                List<string> changedRaceCarSymbols = LoadRaceCarSymbolsFromHistoricalData(historicalRowSet);

                if (changedRaceCarSymbols.Count > 0)
                {
                    // A new list is built because the returned list is cleared just below, and
                    // sharing it would empty the race cars.
                    _raceCarSymbols = new List<string>(changedRaceCarSymbols);
                }

                changedRaceCarSymbols.Clear();
            }
            //
            // get race lane info depending on which data source we will use (history or server 15 minute data)
            //
            int historicalDataStartIndex = 0;
            // The default block size is the lane count. A stored block uses its own Lanes instead,
            // which can be smaller when some cars had no row at the time it was recorded.
            int divider = Convert.ToInt32(numRaceLanes.Value);

            // historicalRowSet is 1-based, so set 3 reads _historicalDataSetList[2]. A value of 0,
            // or one past the end, leaves the block at index 0 with numRaceLanes rows.
            if ((useHistoricalData) && (historicalRowSet > 0)
                && ((historicalRowSet - 1) < _historicalDataSetList.Count))
            {
                historicalDataStartIndex = _historicalDataSetList[historicalRowSet - 1].StartIndex;
                divider = _historicalDataSetList[historicalRowSet - 1].Lanes;
            }

            // Pass one finds the lead car.
            foreach (string raceCarSymbol in _raceCarSymbols)
            {
                bool symbolFound = false;

                if (useHistoricalData)
                {
                    //
                    // loop through only the rows for this historical data set
                    //
                    for (int historicalQueryIndex = historicalDataStartIndex;
                        historicalQueryIndex < (historicalDataStartIndex + divider);
                        historicalQueryIndex++)
                    {
                        // Stops scanning once the block runs outside _historicalDataList, so a
                        // short or shifted history never throws here.
                        if ((historicalQueryIndex < 0)
                            || (historicalQueryIndex >= _historicalDataList.Count))
                        {
                            break;
                        }

                        RowData rowData = _historicalDataList[historicalQueryIndex];
                        string symbol = GetSymbolValue(rowData);

                        if (raceCarSymbol == symbol)
                        {
                            symbolFound = true;

                            // In delta mode, each car's starting value for its lane is subtracted,
                            // so cars race on change since the start rather than on absolute
                            // level.
                            double basedOnValue = GetBasedOnValue(rowData);

                            if (radBasedOnDelta.Checked)
                            {
                                basedOnValue -= GetRaceLaneStartBasedOn(raceCarSymbol);
                            }
                            
                            if (chkBiggestLoserWins.Checked)
                            {
                                // Biggest-loser mode keeps the lowest value. The strict comparison
                                // means a tie keeps the car that comes earlier in _raceCarSymbols.
                                if ((basedOnValue < (highestBasedOnValue ?? Double.MaxValue)))
                                {
                                    highestBasedOnValue = basedOnValue;
                                    _leadCarSymbol = raceCarSymbol;
                                    _leadCarBasedOn = basedOnValue;
                                    // Only the lead car records its complement value and exact
                                    // based-on value; the second and third passes store just a
                                    // symbol and a color.
                                    _leadCarBasedOnCompliment = GetBasedOnComplimentValue(rowData);
                                    _leadCarSymbolColor = GetRaceCarSymbolColor(rowData);
                                }
                            }
                            else
                            {
                                // Normal mode keeps the highest value; ties again go to the
                                // earlier car.
                                if ((basedOnValue > (highestBasedOnValue ?? Double.MinValue)))
                                {
                                    highestBasedOnValue = basedOnValue;
                                    _leadCarSymbol = raceCarSymbol;
                                    _leadCarBasedOn = basedOnValue;
                                    _leadCarBasedOnCompliment = GetBasedOnComplimentValue(rowData);
                                    _leadCarSymbolColor = GetRaceCarSymbolColor(rowData);
                                }
                            }

                            // Only the first matching row in the block counts for a car; later
                            // duplicates are ignored.
                            break;
                        }
                    }
                }

                // symbol was not found in historical data because it has climbed up the rankings so get it from the 15-min list
                if ((!useHistoricalData) || ((useHistoricalData) && (!symbolFound)))
                {
                    // In live mode every car is read from _rowDataList. In historical mode only
                    // cars absent from the block are read from it.
                    foreach (RowData rowData in _rowDataList)
                    {
                        var symbol = GetSymbolValue(rowData);
                        if (raceCarSymbol == symbol)
                        {
                            // Only pass one appends to history, and only in live mode without
                            // skipAddingHistoricalData. Each matched car therefore adds exactly
                            // one row per call, in _raceCarSymbols order.
                            if ((!useHistoricalData) && (!skipAddingHistoricalData))
                            {
                                _historicalDataList.Add(rowData);
                                symbols.Add(raceCarSymbol);
                            }

                            // The live-list scoring below mirrors the historical scoring, so a car
                            // has the same score whichever source it was found in.
                            double basedOnValue = GetBasedOnValue(rowData);

                            if (radBasedOnDelta.Checked)
                            {
                                basedOnValue -= GetRaceLaneStartBasedOn(raceCarSymbol);
                            }

                            if (chkBiggestLoserWins.Checked)
                            {
                                if ((basedOnValue < (highestBasedOnValue ?? Double.MaxValue)))
                                {
                                    highestBasedOnValue = basedOnValue;
                                    _leadCarSymbol = raceCarSymbol;
                                    _leadCarBasedOn = basedOnValue;
                                    _leadCarBasedOnCompliment = GetBasedOnComplimentValue(rowData);
                                    _leadCarSymbolColor = GetRaceCarSymbolColor(rowData);
                                }
                            }
                            else
                            {
                                if ((basedOnValue > (highestBasedOnValue ?? Double.MinValue)))
                                {
                                    highestBasedOnValue = basedOnValue;
                                    _leadCarSymbol = raceCarSymbol;
                                    _leadCarBasedOn = basedOnValue;
                                    _leadCarBasedOnCompliment = GetBasedOnComplimentValue(rowData);
                                    _leadCarSymbolColor = GetRaceCarSymbolColor(rowData);
                                }
                            }

                            // Stops at the first live row for this car, matching the single-row
                            // rule used for the block.
                            break;
                        }
                    }
                }
            }

            // Pass two ranks the remaining cars for second place, with its own running best.
            foreach (string raceCarSymbol in _raceCarSymbols)
            {
                if (raceCarSymbol == _leadCarSymbol)
                {
                    continue;
                }

                bool symbolFound = false;

                // The historical block is scanned with the same bounds and break rules as in pass
                // one.
                if (useHistoricalData)
                {
                    //
                    // loop through only the rows for this historical data set
                    //
                    for (int historicalQueryIndex = historicalDataStartIndex;
                        historicalQueryIndex < (historicalDataStartIndex + divider);
                        historicalQueryIndex++)
                    {
                        if ((historicalQueryIndex < 0)
                            || (historicalQueryIndex >= _historicalDataList.Count))
                        {
                            break;
                        }

                        RowData rowData = _historicalDataList[historicalQueryIndex];
                        string symbol = GetSymbolValue(rowData);

                        if (raceCarSymbol == symbol)
                        {
                            symbolFound = true;

                            double basedOnValue = GetBasedOnValue(rowData);

                            if (radBasedOnDelta.Checked)
                            {
                                basedOnValue -= GetRaceLaneStartBasedOn(raceCarSymbol);
                            }

                            if (chkBiggestLoserWins.Checked)
                            {
                                // Second place starts from its own null best, so it is ranked
                                // among the non-lead cars only.
                                if ((basedOnValue < (secondHighestBasedOnValue ?? Double.MaxValue)))
                                {
                                    secondHighestBasedOnValue = basedOnValue;
                                    _secondPlaceCarSymbol = raceCarSymbol;
                                    _secondPlaceCarSymbolColor = GetRaceCarSymbolColor(rowData);
                                }
                            }
                            else
                            {
                                if ((basedOnValue > (secondHighestBasedOnValue ?? Double.MinValue)))
                                {
                                    secondHighestBasedOnValue = basedOnValue;
                                    _secondPlaceCarSymbol = raceCarSymbol;
                                    _secondPlaceCarSymbolColor = GetRaceCarSymbolColor(rowData);
                                }
                            }

                            break;
                        }
                    }
                }

                // symbol was not found in historical data because it has climbed up the rankings so get it from the 15-min list
                if ((!useHistoricalData) || ((useHistoricalData) && (!symbolFound)))
                {
                    // The live-list fallback matches pass one's but never appends history.
                    foreach (RowData rowData in _rowDataList)
                    {
                        var symbol = GetSymbolValue(rowData);
                        if (raceCarSymbol == symbol)
                        {
                            double basedOnValue = GetBasedOnValue(rowData);

                            if (radBasedOnDelta.Checked)
                            {
                                basedOnValue -= GetRaceLaneStartBasedOn(raceCarSymbol);
                            }

                            if (chkBiggestLoserWins.Checked)
                            {
                                if ((basedOnValue < (secondHighestBasedOnValue ?? Double.MaxValue)))
                                {
                                    secondHighestBasedOnValue = basedOnValue;
                                    _secondPlaceCarSymbol = raceCarSymbol;
                                    _secondPlaceCarSymbolColor = GetRaceCarSymbolColor(rowData);
                                }
                            }
                            else
                            {
                                if ((basedOnValue > (secondHighestBasedOnValue ?? Double.MinValue)))
                                {
                                    secondHighestBasedOnValue = basedOnValue;
                                    _secondPlaceCarSymbol = raceCarSymbol;
                                    _secondPlaceCarSymbolColor = GetRaceCarSymbolColor(rowData);
                                }
                            }

                            break;
                        }
                    }
                }
            }

            // Pass three skips both the lead and the second-place car to find third place. If
            // second place stayed empty, only the lead is skipped.
            foreach (string raceCarSymbol in _raceCarSymbols)
            {
                if ((raceCarSymbol == _leadCarSymbol)
                    || (raceCarSymbol == _secondPlaceCarSymbol))
                {
                    continue;
                }

                bool symbolFound = false;

                if (useHistoricalData)
                {
                    //
                    // loop through only the rows for this historical data set
                    //
                    for (int historicalQueryIndex = historicalDataStartIndex;
                        historicalQueryIndex < (historicalDataStartIndex + divider);
                        historicalQueryIndex++)
                    {
                        if ((historicalQueryIndex < 0)
                            || (historicalQueryIndex >= _historicalDataList.Count))
                        {
                            break;
                        }

                        RowData rowData = _historicalDataList[historicalQueryIndex];
                        string symbol = GetSymbolValue(rowData);

                        if (raceCarSymbol == symbol)
                        {
                            symbolFound = true;

                            double basedOnValue = GetBasedOnValue(rowData);

                            if (radBasedOnDelta.Checked)
                            {
                                basedOnValue -= GetRaceLaneStartBasedOn(raceCarSymbol);
                            }

                            if (chkBiggestLoserWins.Checked)
                            {
                                // Third place keeps its own running best, in the same direction as
                                // the other passes.
                                if ((basedOnValue < (thirdHighestBasedOnValue ?? Double.MaxValue)))
                                {
                                    thirdHighestBasedOnValue = basedOnValue;
                                    _thirdPlaceCarSymbol = raceCarSymbol;
                                    _thirdPlaceCarSymbolColor = GetRaceCarSymbolColor(rowData);
                                }
                            }
                            else
                            {
                                if ((basedOnValue > (thirdHighestBasedOnValue ?? Double.MinValue)))
                                {
                                    thirdHighestBasedOnValue = basedOnValue;
                                    _thirdPlaceCarSymbol = raceCarSymbol;
                                    _thirdPlaceCarSymbolColor = GetRaceCarSymbolColor(rowData);
                                }
                            }

                            break;
                        }
                    }
                }

                // symbol was not found in historical data because it has climbed up the rankings so get it from the 15-min list
                if ((!useHistoricalData) || ((useHistoricalData) && (!symbolFound)))
                {
                    // Again, this reads the live list for cars missing from the block, without
                    // touching history.
                    foreach (RowData rowData in _rowDataList)
                    {
                        var symbol = GetSymbolValue(rowData);
                        if (raceCarSymbol == symbol)
                        {
                            double basedOnValue = GetBasedOnValue(rowData);

                            if (radBasedOnDelta.Checked)
                            {
                                basedOnValue -= GetRaceLaneStartBasedOn(raceCarSymbol);
                            }

                            if (chkBiggestLoserWins.Checked)
                            {
                                if ((basedOnValue < (thirdHighestBasedOnValue ?? Double.MaxValue)))
                                {
                                    thirdHighestBasedOnValue = basedOnValue;
                                    _thirdPlaceCarSymbol = raceCarSymbol;
                                    _thirdPlaceCarSymbolColor = GetRaceCarSymbolColor(rowData);
                                }
                            }
                            else
                            {
                                if ((basedOnValue > (thirdHighestBasedOnValue ?? Double.MinValue)))
                                {
                                    thirdHighestBasedOnValue = basedOnValue;
                                    _thirdPlaceCarSymbol = raceCarSymbol;
                                    _thirdPlaceCarSymbolColor = GetRaceCarSymbolColor(rowData);
                                }
                            }

                            break;
                        }
                    }
                }
            }

            // insert a new historical data set
            if ((!useHistoricalData) && (!skipAddingHistoricalData))
            {
                // Records the block just appended. Lanes can be fewer than the number of race cars
                // when some cars had no live row.
                _historicalDataSetList.Add(new HistoricalDataSet()
                {
                    Lanes = _historicalDataList.Count - previousHistoricalDataListCount,
                    StartIndex = previousHistoricalDataListCount,
                    Symbols = String.Join(",", symbols),
                    // just as a reference to date and time of row data when this historical data set was created
                    Updated = _historicalReplayMode ? _lastHistoricalTime : _rowDataUpdated
                });

                // The symbols list is local to this call; clearing it only releases the strings
                // after they have been joined.
                symbols.Clear();
            }

            // Returns the lead car's score, which callers use to place the cars and measure
            // progress toward a value goal.
            return highestBasedOnValue;
        }

        /// <summary>
        /// Advances one race step: it computes progress from 0 to 100, picks the historical block
        /// that matches that progress when replaying, ranks the cars, moves them, and stops the
        /// race at 100.
        /// </summary>
        private void UpdateRaceLanes(bool useHistoricalData)
        {
            // In a live time-goal race, lane updates end once the progress bar reaches 98.
            if ((!_historicalReplayMode) && (!useHistoricalData) && (GoalIsTime()) && (trckRaceProgress.Value >= 98))
            {
                return;
            }

            // Live replacement swaps cars before ranking and resets the timer, so the historical
            // re-sort below waits a further five seconds.
            if ((!useHistoricalData) && (chkReplaceCars.Checked))
            {
                ReplaceRaceLanes(useHistoricalData);
                _lastResortTime = DateTime.Now;
            }

            // Elapsed race time drives time-based progress.
            _raceTimeSpan = DateTime.Now.Subtract(_raceStartTime);
            var raceProgress = 0;

            if (GoalIsTime() || _historicalReplayMode)
            {
                // Time goal: progress is floor of elapsed minutes divided by finish minutes, times
                // 100. For example, 7.5 of 30 minutes gives 25. Replay uses _finishMinutes instead
                // of numFinishValue.
                raceProgress = Convert.ToInt32(Math.Floor(_raceTimeSpan.TotalMinutes / Convert.ToDouble((_historicalReplayMode) ? _finishMinutes : numFinishValue.Value) * 100));
            }
            else if (GoalIsValue())
            {
                // Value goal: the live rows are ranked without adding history, because this is
                // only a measurement and the real ranking follows below.
                double? highestBasedOn = CalculateHighestBasedOnValue(false, 0, true);

                if (highestBasedOn != null)
                {
                    if (highestBasedOn < ((double)numFinishValue.Value))
                    {
                        // Progress is the share of the distance from _raceStartValue to the finish
                        // value that the lead has covered. For example, a start of 2, a finish of
                        // 10 and a lead of 6 give (6-2)/(10-2)*100 = 50.
                        var lp = ((highestBasedOn - _raceStartValue) / ((double)numFinishValue.Value - _raceStartValue)) * 100;
                        raceProgress = Convert.ToInt32(lp);
                    }
                    else
                    {
                        // A lead at or above the finish value completes the race. A null lead
                        // leaves progress at 0.
                        raceProgress = 100;
                    }
                }
            }

            // Progress is clamped to 0..100 before it is written to trckRaceProgress and tested
            // for the finish.
            if (raceProgress > 100)
            {
                raceProgress = 100;
            }
            else if (raceProgress < 0)
            {
                raceProgress = 0;
            }

            int historicalRowSet = 0;

            if (useHistoricalData)
            {
                // The block number is the count of snapshots the finish spans
                // (minutes*60/SECONDS_INTERVAL) times the progress fraction, floored, plus one to
                // make it 1-based. For example, if SECONDS_INTERVAL is 15, a finish of 30 and
                // progress of 25 give floor(120*0.25)+1 = 31.
                historicalRowSet = Convert.ToInt32(Math.Floor(Convert.ToDouble(numFinishValue.Value * new decimal(60) / new decimal(SECONDS_INTERVAL)) * (Convert.ToDouble(raceProgress) / 100)));
                historicalRowSet++;
                // Capped at the number of recorded blocks. With no blocks it becomes 0, which
                // CalculateHighestBasedOnValue treats as the default block.
                historicalRowSet = Math.Min(historicalRowSet, _historicalDataSetList.Count);

                //
                // now, as new top list data arrives we resort the next set...every five seconds
                //
                if (chkReplaceCars.Checked)
                {
                    // Re-sorts the current block and reloads the cars from it at most once every
                    // five seconds, then restarts the timer.
                    if ((DateTime.Now - _lastResortTime).TotalSeconds >= 5)
                    {
                        ReSortHistoricalRows(historicalRowSet);
                        ReplaceRaceLanes(useHistoricalData, historicalRowSet);
                        _lastResortTime = DateTime.Now;
                    }
                }
            }

            // Ranking runs after any replacement, so the lead reflects the current cars. In live
            // mode each call also appends a new history block.
            double? highestBasedOnValue = CalculateHighestBasedOnValue(useHistoricalData, historicalRowSet);

            trckRaceProgress.Value = raceProgress;

            if (highestBasedOnValue != null)
            {
                // Cars move only when some car scored; otherwise they stay where they are while
                // the progress bar still updates.
                MoveRaceCars(raceProgress, highestBasedOnValue.Value, useHistoricalData, historicalRowSet, useHistoricalData);
            }

            // if conditions met then stop race
            if (raceProgress >= 100)
            {
                StartStopRace(true);
            }
        }

        #region Listener Members
        /// <summary>
        /// Replies are routed through MiscHelper.BeginInvokeIfRequired onto the form. Rows carrying
        /// any token other than the current _requestToken are dropped, so data from a replaced
        /// request never reaches the race. The request's LastUpdate is stamped after the rows are
        /// handled.
        /// </summary>
        void Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end, Token requestToken)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                if (requestToken != _requestToken)
                    return;
                OnRowData(rows, start, end);
                requestToken.GetRequest().LastUpdate = DateTime.Now;
            });
        }

        /// <summary>
        /// With extra symbols during a live race, the rows wait for the per-symbol lookups and
        /// reach OnRowDataReady later through SymbolDataLookupFinished. In every other case they go
        /// straight there.
        /// </summary>
        private void OnRowData(List<RowData> rows, DateTime? start, DateTime? end)
        {
            if (_raceSymbolSetupControl.SymbolList.Count > 0)
            {
                if (!_historicalReplayMode)
                {
                    GetExtraSymbolsForRowDataList(rows, start, end);
                    return;
                }
                else
                {
                    OnRowDataReady(rows, start, end);
                }
            }
            else
            {
                OnRowDataReady(rows, start, end);
            }
        }

        private void OnRowDataReady(List<RowData> rows, DateTime? start, DateTime? end)
        {
            // Records the local time of this batch; it becomes the Updated stamp of the next live
            // history block.
            _rowDataUpdated = GuiEnvironment.GetNowInLocalTimeZone();

            // The unsorted server order is kept separately, so GetSortedRaceData can return it for
            // Server_Sort.
            _serverSortedList = new List<RowData>(rows);

            // Server_Sort keeps the server order. Delta_Value is sorted further down, after delta
            // values are added, which only happens while the race runs. Every other code sorts by
            // the matching column here.
            if ((GetSortOnCode() != "Server_Sort")
                && (GetSortOnCode() != "Delta_Value"))
            {
                // A missing _metaData or an unknown code passes a null column to SortRows.
                var column = _metaData?.Columns.FirstOrDefault(x => x.WireName == GetSortOnCode());
                rows = SortRows(rows, column, _localSortType);
                //
                // bring added symbols (from the setup popup) back up...esp. in client preview mode
                //
                if (!_historicalReplayMode)
                {
                    BringAddedSymbolsBackToTop(rows);
                }
            }

            // An empty batch leaves the previous _rowDataList in place instead of wiping the
            // board.
            if (rows.Count > 0)
            {
                _rowDataList.Clear();

                foreach (RowData rowData in rows)
                {
                    _rowDataList.Add(rowData);
                }
            }

            // When no race is running, the batch only refreshes the lists.
            if (!_raceRunning)
                return;

            // stop race because we have a data problem
            if ((_raceRunning) && (_rowDataList.Count == 0))
            {
                // A running race whose live list is empty, including after this batch, is stopped;
                // the remaining steps still run.
                StartStopRace(false, true, true);
            }

            // Only the first batch received while _firstDataList is empty is stored, so it keeps
            // the race's opening rows.
            if (_firstDataList.Count == 0)
            {
                _firstDataList = new List<RowData>(rows);
            }

            if (GetSortOnCode() == "Delta_Value")
            {
                // Delta values are computed before sorting by them, and the extra symbols are
                // lifted back into the lanes afterwards.
                AddDeltaValues(_rowDataList);
                _rowDataList = SortRowsByDeltaValue(_rowDataList);

                if (!_historicalReplayMode)
                {
                    BringAddedSymbolsBackToTop(_rowDataList);
                }
            }

            if (!_lanesAdded)
            {
                // The first running batch builds the lanes and records the lead's value as
                // _raceStartValue without adding history; value-goal progress is measured from it.
                // Later batches advance the race.
                AddRaceLanes();
                _raceStartValue = CalculateHighestBasedOnValue(false, 0, true);
            }
            else
            {
                UpdateRaceLanes(false);
            }
            //
            // update title with times
            //
            SetTitle(start, end);
        }

        /// <summary>
        /// Starts one RaceSymbolTopList per extra symbol, and all of them share the same rows list.
        /// _raceSymbolTopLists is rebuilt for each batch so the completion check below covers only
        /// this batch's lookups.
        /// </summary>
        private void GetExtraSymbolsForRowDataList(List<RowData> rows, DateTime? start, DateTime? end)
        {
            if (_raceSymbolSetupControl.SymbolList.Count > 0)
            {
                _raceSymbolTopLists = new List<RaceSymbolTopList>();

                foreach (string symbol in _raceSymbolSetupControl.SymbolList)
                {
                    var raceSymbolTopList = new RaceSymbolTopList();
                    _raceSymbolTopLists.Add(raceSymbolTopList);

                    raceSymbolTopList.SymbolDataLookupFinished += SymbolDataLookupFinished;
                    raceSymbolTopList.StartTopListDataFeed(symbol, ConvertCodeToField(GetBasedOnCode()), ConvertCodeToField(GetBasedOnComplimentCode()), rows, start, end);
                }
            }
        }

        /// <summary>
        /// Merges one finished lookup into the shared rows. The symbol's existing row is replaced
        /// by a clone of the lookup row, or the clone is inserted at the top. Once every lookup in
        /// _raceSymbolTopLists has finished, the merged rows are forwarded to OnRowDataReady.
        /// </summary>
        private void SymbolDataLookupFinished(RaceSymbolTopList raceSymbolTopList, List<RowData> rows, DateTime? start, DateTime? end)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                if (raceSymbolTopList.Finished)
                {
                    var symbolInRowData = false;
                    // symbolIndex counts the rows before the match. When the symbol is absent it
                    // ends at rows.Count, and the insert path is taken instead.
                    var symbolIndex = 0;
                    var lookupFinished = true;

                    //
                    // unsubscribe from the event
                    //
                    raceSymbolTopList.SymbolDataLookupFinished -= SymbolDataLookupFinished;

                    //
                    // replace the symbol's row if it exists, otherwise insert it at the top of the list
                    //
                    RowData rowData = raceSymbolTopList.RowData?.Clone();

                    // This scan finds where the symbol already sits in the batch, if anywhere.
                    foreach (RowData symbolRow in rows)
                    {
                        if (GetSymbolValue(symbolRow) == raceSymbolTopList.Symbol)
                        {
                            symbolInRowData = true;
                            break;
                        }

                        symbolIndex++;
                    }

                    // A lookup that produced no row changes nothing, but it still counts as
                    // finished for the completion check.
                    if ((rowData != null) && symbolInRowData)
                    {
                        rows[symbolIndex] = rowData;
                    }
                    else if (rowData != null)
                    {
                        rows.Insert(0, rowData);
                    }

                    // Rows are forwarded only once no lookup in this batch is still pending.
                    foreach (RaceSymbolTopList raceSymbolTopListInLoop in _raceSymbolTopLists)
                    {
                        if (!raceSymbolTopListInLoop.Finished)
                        {
                            lookupFinished = false;
                            break;
                        }
                    }

                    if (lookupFinished)
                    {
                        for (int i = 0; i < _raceSymbolTopLists.Count; i++)
                        {
                            _raceSymbolTopLists[i] = null;
                        }

                        // Emptying the list ends this batch's lookups; the next batch builds a
                        // fresh one.
                        _raceSymbolTopLists.Clear();

                        MiscHelper.InvokeIfRequired(this, delegate
                        {
                            OnRowDataReady(rows, start, end);
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Public entry point for adding one symbol during a live race. The looked-up row is not
        /// shown right away; it is queued in _addedSymbolsForHistoricalDataList and written into
        /// the history block at the next re-sort.
        /// </summary>
        public void GetExtraSymbolRowData(string symbol)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                if ((_raceRunning) && (!_historicalReplayMode))
                {
                    var raceSymbolTopList = new RaceSymbolTopList();

                    raceSymbolTopList.SingleSymbolDataLookupFinished += SingleSymbolDataLookupFinished;
                    raceSymbolTopList.StartTopListDataFeed(symbol, ConvertCodeToField(GetBasedOnCode()), ConvertCodeToField(GetBasedOnComplimentCode()), null, null, null);
                }
            });
        }

        /// <summary>
        /// Handles one single-symbol lookup. The handler unsubscribes first, so each lookup is
        /// handled only once.
        /// </summary>
        private void SingleSymbolDataLookupFinished(RaceSymbolTopList raceSymbolTopList, RowData rowData)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                raceSymbolTopList.SingleSymbolDataLookupFinished -= SingleSymbolDataLookupFinished;

                MiscHelper.InvokeIfRequired(this, delegate
                {
                    // In delta sort mode, the row gets its delta value first so it can be sorted
                    // alongside the others.
                    if (GetSortOnCode() == "Delta_Value")
                    {
                        AddDeltaValue(rowData);
                    }

                    _addedSymbolsForHistoricalDataList.Add(rowData);
                    raceSymbolTopList = null;
                });
            });
        }
        #endregion

        /// <summary>
        /// Moves setup symbols that sit below the first numRaceLanes rows up into the last lane
        /// slot, pushing ordinary rows down. Extra symbols already inside the lanes stay where they
        /// are.
        /// </summary>
        private void BringAddedSymbolsBackToTop(List<RowData> rows)
        {
            //
            // the custom symbols remain at the top of the race track
            //
            if ((_raceSymbolSetupControl.SymbolList.Count > 0)
                && (!_historicalReplayMode))
            {
                var extraSymbolRows = new List<RowData>();

                // The scan runs from the bottom up, so RemoveAt does not shift the indexes still
                // to be visited.
                for (int index = rows.Count - 1; index >= Convert.ToInt32(numRaceLanes.Value); index--) // position loop from bottom and don't do the first lane ones
                {
                    string symbol = GetSymbolValue(rows[index]);

                    if (_raceSymbolSetupControl.SymbolList.Contains(symbol))
                    {
                        RowData rowData = rows[index].Clone();
                        extraSymbolRows.Add(rowData);
                        rows.RemoveAt(index);
                    }
                }

                // we want to add them back to the top of the list in same order as setup list
                // so reverse it and insert back at top of row data
                // because we pull extras out last to first
                extraSymbolRows.Reverse();

                //
                // loop through extra symbols and add back in first NumericUp/Down value x1
                //
                foreach (RowData extraSymbolRow in extraSymbolRows)
                {
                    // Each extra is placed at the last lane's index, which is one less than the
                    // lane count.
                    int positionWhereExtraSymbolGoes = Convert.ToInt32(numRaceLanes.Value) - 1;

                    string symbol = GetSymbolValue(rows[positionWhereExtraSymbolGoes]);

                    // If that slot already holds an extra, the nearest ordinary row above it is
                    // pulled out and dropped below the slot. This keeps the extras grouped at the
                    // bottom of the lanes. For example, with 5 lanes, rows A B C D E F X G Y and
                    // extras X and Y end with A B C X Y in the lanes.
                    if (_raceSymbolSetupControl.SymbolList.Contains(symbol))
                    {
                        // grab a non-extra symbol row at row lane position
                        RowData rowNonExtraSymbol = null;

                        for (int index = positionWhereExtraSymbolGoes - 1; index >= 0; index--)
                        {
                            if (!_raceSymbolSetupControl.SymbolList.Contains(GetSymbolValue(rows[index])))
                            {
                                rowNonExtraSymbol = rows[index].Clone();
                                rows.RemoveAt(index);
                                break;
                            }
                        }

                        // place the non-extra symbol down by one spot after the extra symbol
                        if (rowNonExtraSymbol != null)
                        {
                            // Falls back to appending when the slot after the extra lies past the
                            // end of the list.
                            if((positionWhereExtraSymbolGoes + 1) <= rows.Count() - 1)
                            {
                                rows.Insert(positionWhereExtraSymbolGoes + 1, rowNonExtraSymbol);
                            }
                            else
                            {
                                rows.Add(rowNonExtraSymbol);
                            }
                        }
                    }

                    //
                    // now move the extra symbol up by lane position
                    //
                    if ((positionWhereExtraSymbolGoes) <= rows.Count() - 1)
                    {
                        rows.Insert(positionWhereExtraSymbolGoes, extraSymbolRow);
                    }
                    else
                    {
                        rows.Add(extraSymbolRow);
                    }
                }
            }
        }

        /// <summary>
        /// Re-sorts one history block in place so the board can follow the current sort even while
        /// replaying history. The block bounds follow the same 1-based rules as in
        /// CalculateHighestBasedOnValue. The block is copied with clones, in live mode overwritten
        /// by any queued added-symbol rows, sorted, and written back over the same indexes.
        /// </summary>
        public void ReSortHistoricalRows(int historicalRowSet)
        {
            //
            // manipulate the list to update the race board even though we are serving up history
            //
            int historicalDataStartIndex = 0;
            int divider = Convert.ToInt32(numRaceLanes.Value);

            if ((historicalRowSet > 0)
                && ((historicalRowSet - 1) < _historicalDataSetList.Count))
            {
                historicalDataStartIndex = _historicalDataSetList[historicalRowSet - 1].StartIndex;
                divider = _historicalDataSetList[historicalRowSet - 1].Lanes;
            }

            //
            // make list of data to sort & resort if need be based on historicalRowSet
            //
            var historicalDataList = new List<RowData>();

            // The copy uses the same bounds check as the write-back below, so both loops cover
            // exactly the same indexes.
            for (int index = historicalDataStartIndex; index < (historicalDataStartIndex + divider); index++)
            {
                if ((index >= 0) && (index < _historicalDataList.Count))
                {
                    historicalDataList.Add(_historicalDataList[index].Clone());
                }
            }

            //
            // now add the extra rows (from our set of symbols unknown to top lists)
            //
            if (!_historicalReplayMode)
            {
                // Queued rows from GetExtraSymbolRowData are written into this block only during a
                // live race.
                AddExtraRowsToHistoricalData(historicalDataList);
            }

            //
            // resort the current data and get the top rows
            //
            if (GetSortOnCode() == "Delta_Value")
            {
                // The sort choice mirrors OnRowDataReady, so a re-sorted block orders its rows the
                // same way the live board does.
                historicalDataList = SortRowsByDeltaValue(historicalDataList);
            }
            else if (GetSortOnCode() != "Server_Sort")
            {
                var column = _metaData?.Columns.FirstOrDefault(x => x.WireName == GetSortOnCode());
                historicalDataList = SortRows(historicalDataList, column, _localSortType);
            }

            // place resort back into historical data list
            int count = 0;

            for (int index = historicalDataStartIndex; index < (historicalDataStartIndex + divider); index++)
            {
                if ((index >= 0) && (index < _historicalDataList.Count))
                {
                    // count walks the sorted copy in step with the block. Both have the same
                    // length, so the block's StartIndex and Lanes stay valid.
                    _historicalDataList[index] = historicalDataList[count];
                    count++;
                }
            }
        }

        /// <summary>
        /// Stores inPosition as "True" or "False" under IN_MONEY_MACHINE_POSITION, adding the key
        /// if it is missing. A null row is ignored.
        /// </summary>
        private void SetSymbolInPosition(RowData rowData, bool inPosition)
        {
            if (rowData != null)
            {
                if (rowData.Data.ContainsKey("IN_MONEY_MACHINE_POSITION"))
                {
                    rowData.Data["IN_MONEY_MACHINE_POSITION"] = inPosition.ToString() ?? "";
                }
                else
                {
                    rowData.Data.Add("IN_MONEY_MACHINE_POSITION", inPosition.ToString() ?? "");
                }
            }
        }

        // Exposes the sorted race data to allow for more flexibility with extensions
        public List<RowData> GetSortedRaceData()
        {
            // Rows are built inside the delegate given to MiscHelper.InvokeIfRequired, in the same
            // order the board uses: delta order, a column sort, or the stored server order. A new
            // list is returned, so callers can change it without touching the form's lists.
            var rows = new List<RowData>();
            MiscHelper.InvokeIfRequired(this, delegate
            {
                if (GetSortOnCode() == "Delta_Value")
                {
                    rows = new List<RowData>(SortRowsByDeltaValue(_rowDataList));
                }
                else if (GetSortOnCode() != "Server_Sort")
                {
                    var column = _metaData?.Columns.FirstOrDefault(x => x.WireName == GetSortOnCode());
                    rows = new List<RowData>(SortRows(_rowDataList, column, _localSortType));
                }
                else
                {
                    rows = new List<RowData>(_serverSortedList);
                }
            });
            return rows;
        }

        /// <summary>
        /// Each queued added-symbol row overwrites the first row in the block whose symbol is not a
        /// setup symbol. The queue is then emptied, so each added row is applied in only one
        /// re-sort.
        /// </summary>
        private void AddExtraRowsToHistoricalData(List<RowData> historicalDataList)
        {
            foreach (var row in _addedSymbolsForHistoricalDataList)
            {
                for (var i = 0; i < historicalDataList.Count; i++)
                    if (!_raceSymbolSetupControl.SymbolList.Contains(GetSymbolValue(historicalDataList[i])))
                    {
                        historicalDataList[i] = row.Clone();
                        break;
                    }
            }

            _addedSymbolsForHistoricalDataList.Clear();
        }
    }
}
