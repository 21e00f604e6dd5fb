/*
 * Starts, stops and feeds a stock race window. SetConfiguration cancels any earlier top list
 * request and opens either a live streaming request or a historical replay request built from the
 * stored config. Incoming metadata fills the setup combo boxes and may start the auto-start
 * timers. StartStopRace toggles between running and finished states, and it resets the lane,
 * history and baseline lists before each run. Rows are ranked by a chosen column or by their
 * change since a symbol was first seen, with _firstDataList holding those first rows. Live trade
 * quotes overwrite values in the lanes of the newest historical data set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.Properties;
using CyleNia.ZenbeLio.Configuration;
using NAudio.Wave;
using System.Data;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public partial class RealTimeStockRaceForm : Form, TopListRequest.Listener, ISymbolLinkingChannel, ISaveLayout, IContextMenuStrip, ISnapToGrid, IFont, IHandlesStrategies
    {
        /// <summary>
        /// Returns the rows ordered for display. With server sort, or with no sort column, it
        /// returns _serverSortedList as it stands and ignores rows. Otherwise it returns a new list
        /// ordered by the column's WireName value. A column whose Format is empty is compared as
        /// text, and any other column is parsed as a number.
        /// </summary>
        private List<RowData> SortRows(List<RowData> rows, ColumnInfo sortColumnInfo, TopListSortType sortType)
        {
            if (sortType == TopListSortType.ServerSort ||
                sortColumnInfo == null)
            {
                //As of its implementation the required sorted list is going to be the server sorted list
                return _serverSortedList;
            }
            else
            {
                // In text order, a row without the column gets an empty string when descending and
                // LAST_STRING when ascending, so each direction uses its own placeholder.
                if (sortColumnInfo.Format == "")
                {
                    if (sortType == TopListSortType.Descending)
                    {
                        return rows.OrderByDescending(
                            x => x.Data.ContainsKey(sortColumnInfo.WireName) ?
                                x.GetAsString(sortColumnInfo.WireName)
                                : "").ToList();
                    }
                    else
                    {
                        return rows.OrderBy(
                            x => x.Data.ContainsKey(sortColumnInfo.WireName) ?
                                x.GetAsString(sortColumnInfo.WireName)
                                : LAST_STRING).ToList();
                    }
                }
                else
                {
                    // In numeric order, a row whose value is missing or won't parse gets the
                    // infinity that ranks last in that direction: negative infinity when
                    // descending and positive infinity when ascending.
                    if (sortType == TopListSortType.Descending)
                    {
                        return rows.OrderByDescending(
                            x => x.Data.ContainsKey(sortColumnInfo.WireName) ?
                                ParseRowElementValue(x.Data[sortColumnInfo.WireName].ToString(), double.NegativeInfinity)
                                : double.NegativeInfinity).ToList();
                    }
                    else
                    {
                        return rows.OrderBy(
                            x => x.Data.ContainsKey(sortColumnInfo.WireName) ?
                                ParseRowElementValue(x.Data[sortColumnInfo.WireName].ToString(), double.PositiveInfinity)
                                : double.PositiveInfinity).ToList();
                    }
                }
            }
        }

        /// <summary>
        /// Scans _firstDataList in order and returns the based-on value of the first row whose
        /// symbol matches. It returns null when the symbol has no baseline row yet, which
        /// AddDeltaValue treats as a first sighting.
        /// </summary>
        public double? GetStartBasedOnValue(string symbol)
        {
            double? startBasedOnValue = null;

            foreach (RowData rowData in _firstDataList)
            {
                if (GetSymbolValue(rowData) == symbol)
                {
                    startBasedOnValue = GetBasedOnValue(rowData);
                    break;
                }
            }

            return startBasedOnValue;
        }

        /// <summary>
        /// Works like GetStartBasedOnValue but reads the compliment value from the baseline row,
        /// and it also returns null for a symbol not yet seen.
        /// </summary>
        public double? GetStartBasedOnComplimentValue(string symbol)
        {
            double? startBasedOnComplimentValue = null;

            foreach (RowData rowData in _firstDataList)
            {
                if (GetSymbolValue(rowData) == symbol)
                {
                    startBasedOnComplimentValue = GetBasedOnComplimentValue(rowData);
                    break;
                }
            }

            return startBasedOnComplimentValue;
        }

        /// <summary>
        /// Adds a delta field to each row in list order, so a symbol's first row in the list
        /// becomes its baseline before any later rows of that symbol.
        /// </summary>
        private void AddDeltaValues(List<RowData> rows)
        {
            foreach (RowData rowData in rows)
            {
                AddDeltaValue(rowData);
            }
        }

        /// <summary>
        /// Records how far a row's based-on value has moved since its symbol was first seen. For
        /// example, with a baseline of 10.0 and a current value of 10.5, the row gets a delta of
        /// 0.5 under the based-on code plus "_DELTA".
        /// </summary>
        private void AddDeltaValue(RowData rowData)
        {
            string symbol = GetSymbolValue(rowData);
            double? startBasedOnValue = GetStartBasedOnValue(symbol);
            double currentBasedOnValue = GetBasedOnValue(rowData);

            // A row that already carries the delta key keeps its old value, so calling this twice
            // on one row doesn't change it.
            if (!rowData.Data.ContainsKey(GetBasedOnCode() + "_DELTA"))
            {
                rowData.Data.Add(GetBasedOnCode() + "_DELTA",
                    startBasedOnValue == null ? 0d : currentBasedOnValue - startBasedOnValue);
            }

            // The first row seen for a symbol gets a delta of 0 and is stored as that symbol's
            // baseline. Later lookups by GetStartBasedOnValue then find it.
            if (startBasedOnValue == null)
            {
                _firstDataList.Add(rowData);
            }
        }

        /// <summary>
        /// Orders rows by the delta field that AddDeltaValue writes, with the direction taken from
        /// the descending radio button. Rows without a delta, or with one that won't parse, go last
        /// in either direction.
        /// </summary>
        private List<RowData> SortRowsByDeltaValue(List<RowData> rows)
        {
            string sortOnWireName = GetBasedOnCode() + "_DELTA";

            if (radSortOnDescending.Checked)
            {
                return rows.OrderByDescending(
                    x => x.Data.ContainsKey(sortOnWireName) ?
                        ParseRowElementValue(x.Data[sortOnWireName].ToString(), double.NegativeInfinity)
                        : double.NegativeInfinity).ToList();
            }
            else
            {
                return rows.OrderBy(
                    x => x.Data.ContainsKey(sortOnWireName) ?
                        ParseRowElementValue(x.Data[sortOnWireName].ToString(), double.PositiveInfinity)
                        : double.PositiveInfinity).ToList();
            }
        }

        /// <summary>
        /// Parses the value with ServerFormats.TryParse and returns def when parsing fails, so
        /// callers choose where an unparseable value sorts.
        /// </summary>
        private double ParseRowElementValue(string source, double def)
        {
            if (ServerFormats.TryParse(source, out double result))
                return result;
            else
                return def;
        }

        /// <summary>
        /// Runs on the UI thread through BeginInvokeIfRequired. Only the current request token is
        /// acted on.
        /// </summary>
        void TopListRequest.Listener.OnMetaData(TopListRequest.Token requestToken)
        {
            this.BeginInvokeIfRequired(delegate
            {
                if (requestToken != _requestToken)
                {
                    return; // This is an old window being discarded.  Ignore this message.
                }
                OnMetaData(requestToken.GetMetaData());
                // Once metadata has arrived, the request's Collaborate value is set back to the
                // stored config.
                if (null != _config)
                {
                    requestToken.GetRequest().Collaborate = _config;
                }
            });
        }

        /// <summary>
        /// Applies new metadata on the UI thread. On the first call after the compliment columns
        /// are reset, it may restart the request instead of filling the controls.
        /// </summary>
        private void OnMetaData(TopListInfo metaData)
        {
            this.BeginInvokeIfRequired(delegate
            {
                _metaData = metaData;
                // The extra compliment columns are created once per reset of
                // _addedComplimentColumns. If any were needed, the request is sent again with
                // those columns through SetConfiguration and this pass stops. The next metadata
                // then arrives with the flag set and goes on to fill the combo boxes.
                if (!_addedComplimentColumns)
                {
                    CreateAdditionalComplimentColumns(metaData);
                    _addedComplimentColumns = true;
                    if (_additionalComplimentColumns.Count > 0)
                    {
                        SetConfiguration(_config);
                        return;
                    }
                }

                PopulateBasedOn(metaData);
                PopulateSortOn(metaData);

                // The three auto-start timers start only on the first metadata after the controls
                // are restored, because _restoredInitialComboboxes is set just below. The
                // load-time start is also skipped when the config window opens on load.
                if (chkAutoStartOnLoad.Checked && !_restoredInitialComboboxes && !_openConfigOnLoad)
                {
                    reRunTimer.Start();
                }

                if (chkAutoStartAtTime.Checked && !_restoredInitialComboboxes)
                {
                    raceAutoStartTimer.Start();
                }

                if (chkAutoStartReplay.Checked && !_restoredInitialComboboxes)
                {
                    replayAutoStartTimer.Start();
                }

                _restoredInitialComboboxes = true;

                SetTitle(null, null);
            });
        }

        /// <summary>
        /// When the current request disconnects, the same request is sent again and the new token
        /// replaces the old one. Tokens from requests already dropped are ignored.
        /// </summary>
        void TopListRequest.Listener.OnDisconnect(TopListRequest.Token requestToken)
        {
            this.BeginInvokeIfRequired(delegate
            {
                if (requestToken != _requestToken)
                {
                    return; // This is an old window being discarded.  Ignore this message.
                }
                _requestToken = requestToken.GetRequest().Send(_sendManager, this);
            });
        }


        /// <summary>
        /// This looks for several formats that control the initial history values.
        /// If any of the three parameters is null then it looks in the configuration and parses those instead.
        /// </summary>
        /// <param name="config">This is destructive!!</param>
        /// <returns>The updated version of config.</returns>
        private string InitializeTimeFrameSettings(string config, bool? initialOmh, String initialHistoryTime, String initialCount)
        {
            // These stay 0 unless the config supplies values. The fallback conversions further
            // down check for 0 to see whether the config gave nothing.
            long lastSeenExactTime = 0;
            int recordCount = 0;

            // The config string is parsed only when at least one of the three arguments is
            // missing. Arguments that were passed in are never replaced from the config.
            if (null == initialOmh || null == initialHistoryTime || null == initialCount)
            {
                var collection = System.Web.HttpUtility.ParseQueryString(config);
                if (null == initialOmh)
                {
                    // Outside-market-hours is read as true only when omh is exactly "1". Any other
                    // value, or no omh at all, gives false.
                    initialOmh = "1" == collection.Get("omh");
                }
                try
                {
                    if (null == initialCount)
                    {
                        initialCount = collection.Get("count");
                        // An empty count is treated like a missing one. A value that isn't a
                        // number throws and lands in the catch, which drops initialCount.
                        if (null != initialCount && "" != initialCount)
                        {
                            recordCount = Convert.ToInt32(initialCount);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ex.ToString(); // ignore 
                    initialCount = null;
                }
                try
                {
                    if (null == initialHistoryTime)
                    {
                        initialHistoryTime = collection.Get("exact_time");
                        if (null != initialHistoryTime && "" != initialHistoryTime)
                        {
                            lastSeenExactTime = Convert.ToInt64(initialHistoryTime);
                        }
                    }
                    // Without exact_time, the start time is built from h_d, h_h and h_m. For
                    // example, h_h=5 and h_m=30 give 18000 + 1800 = 19800. Subtracting 60*60*3 =
                    // 10800 leaves 9000, and that becomes initialHistoryTime.
                    if (null == initialHistoryTime)
                    {
                        String tmp = collection.Get("h_d");
                        if (null != tmp && "" != tmp)
                        {
                            lastSeenExactTime = Convert.ToInt64(tmp);
                        }
                        tmp = collection.Get("h_h");
                        if (null != tmp && "" != tmp)
                        {
                            lastSeenExactTime += 3600 * Convert.ToInt64(tmp);
                        }
                        tmp = collection.Get("h_m");
                        if (null != tmp && "" != tmp)
                        {
                            lastSeenExactTime += 60 * Convert.ToInt64(tmp);
                        }
                        // The 10800 subtraction is skipped when no part was given. A total of zero
                        // or less leaves initialHistoryTime null.
                        if (0 != lastSeenExactTime)
                        {
                            lastSeenExactTime -= 60 * 60 * 3;
                        }
                        initialHistoryTime = lastSeenExactTime.ToString();
                        if (lastSeenExactTime <= 0)
                        {
                            initialHistoryTime = null;
                        }
                    }
                    // The time-frame keys are taken out of the config and the config is rebuilt
                    // without them. A conversion error earlier in this try skips this step, so in
                    // that case the config comes back with those keys still in it.
                    collection.Remove("omh");
                    collection.Remove("hist");
                    collection.Remove("exact_time");
                    collection.Remove("h_d");
                    collection.Remove("h_h");
                    collection.Remove("h_m");
                    collection.Remove("count");
                    config = collection.ToString();
                }
                catch (Exception ex)
                {
                    ex.ToString(); // ignore 
                    initialHistoryTime = null;
                }
            }


            try
            {
                // Covers the case where initialHistoryTime was passed in by the caller.
                // Convert.ToInt64 returns 0 for a null string, and a string that isn't a number
                // throws and clears initialHistoryTime.
                if (0 == lastSeenExactTime)
                {
                    // config didn't include exact_time.
                    lastSeenExactTime = Convert.ToInt64(initialHistoryTime);
                }
            }
            catch (Exception ex2)
            {
                ex2.ToString(); // ignore 
                initialHistoryTime = null;
            }

            try
            {
                // Same fallback for the count: a null initialCount converts to 0 and an invalid
                // one clears initialCount.
                if (0 == recordCount)
                {
                    // config didn't include count.
                    recordCount = Convert.ToInt32(initialCount);
                }
            }
            catch (Exception ex2)
            {
                ex2.ToString(); // ignore 
                initialCount = null;
            }

            // With no usable history time, there is no replay start time, and outside-market-hours
            // defaults to true if it is still unset.
            if (null == initialHistoryTime)
            {
                _lastHistoricalTime = null;
                if (null == initialOmh)
                {
                    initialOmh = true;
                }
            }
            else
            {
                _lastHistoricalTime = ServerFormats.FromTimeT(lastSeenExactTime);
            }

            // _recordCount changes only when a count was supplied, so an earlier count is kept
            // otherwise.
            if (null != initialCount)
            {
                _recordCount = recordCount;
            }

            return config;
        }

        /// <summary>
        /// Inserts a show entry for each extra column in front of the last existing show entry, and
        /// renumbers that entry to follow them. For example, "&amp;show0=a&amp;show1=b" with two
        /// extra columns X and Y becomes "&amp;show0=a&amp;show1=X&amp;show2=Y&amp;show3=b". An
        /// empty list returns the config unchanged.
        /// </summary>
        private string AddAdditionalFieldsToConfig(string config, List<ColumnInfo> additionalColumns)
        {
            string configOut = config;
            if (additionalColumns.Count > 0)
            {
                int columnCount = 0;
                // The column count is the number between the last "&show" and the next "=". If
                // that text doesn't parse, the count is 0.
                int index = config.LastIndexOf("&show");
                if (index >= 0)
                {
                    int endIndex = config.IndexOf('=', index);
                    if (endIndex >= 0)
                    {
                        String countStr = config.Substring(index + 5, endIndex - (index + 5));
                        int tmp;
                        if (!int.TryParse(countStr, out tmp))
                            tmp = 0;
                        columnCount = tmp;
                    }
                }
                int newColumnCount = columnCount;

                string showString = "";
                for (int i = 0; i < additionalColumns.Count; i++)
                {
                    showString += string.Format("&show{0}={1}", newColumnCount, additionalColumns[i].InternalCode);
                    newColumnCount++;
                }

                // Every "&showN=" for the old count is renamed to the new count before the new
                // entries are inserted. Both edits happen at or after index, so the insert
                // position is still valid.
                configOut = configOut.Replace(string.Format("&show{0}=", columnCount), string.Format("&show{0}=", newColumnCount));
                configOut = configOut.Insert(index, showString);
            }

            return configOut;
        }

        /// <summary>
        /// Replaces the active data source with one built from config. Metadata is cleared, and any
        /// running live request or history request is cancelled or stopped and unsubscribed first.
        /// This prevents two sources from feeding the form at once. A null config only resets the
        /// title and the server sort.
        /// </summary>
        public void SetConfiguration(string config)
        {
            _metaData = null;
            if (_requestToken != null)
            {
                _requestToken.Cancel();
                _requestToken = null;
            }
            if (null != _historyRequest)
            {
                _historyRequest.Stop();
                _historyRequest.TopListData -= HistoryRequest_TopListData;
                _historyRequest.TopListStatus -= HistoryRequest_TopListStatus;
                _historyRequest = null;
            }
            // _config is stored before any request is made, so the metadata and disconnect
            // handlers resend or reuse this same config.
            _config = config;
            if (null == config)
            {
                Text = "Real-Time Stock Race";
            }
            else
            {
                // Replay mode asks the top list manager for history starting at
                // _lastHistoricalTime with _recordCount rows. StartStopRace sets
                // _lastHistoricalTime from the replay-from picker before calling here. If the
                // manager returns null, the method returns early, which leaves _serverSort as it
                // was.
                if (_historicalReplayMode)
                {
                    string historyConfig = AddAdditionalFieldsToConfig(config, _additionalComplimentColumns) + "&hist=1&exact_time=" + ServerFormats.ToTimeT(_lastHistoricalTime) + "&count=" + _recordCount;
                    _historyRequest = _connectionMaster.TopListManager.GetTopList(historyConfig);
                    if (null == _historyRequest)
                    {
                        return;
                    }
                    _historyRequest.TopListData += HistoryRequest_TopListData;
                    _historyRequest.TopListStatus += HistoryRequest_TopListStatus;
                    _historyRequest.Start();
                }
                else
                {
                    // Live mode sends a streaming request that asks for metadata and adds each
                    // compliment column as an extra column, so their values arrive with the rows.
                    var request = new TopListRequest();
                    request.Collaborate = config;
                    request.SaveToMru = true;
                    request.Streaming = true;
                    request.SkipMetaData = false;
                    request.AddStandardRowDataColumns();
                    foreach (ColumnInfo complimentColumn in _additionalComplimentColumns)
                    {
                        request.AddExtraColumn(complimentColumn.InternalCode);
                    }
                    request.OutsideMarketHours = _liveAlways;
                    request.ResultCount = _recordCount;
                    _requestToken = request.Send(_sendManager, this);
                }
            }

            if (null == config)
            {
                _serverSort = null;
                return;
            }
            // The server's own sort key is read from the config's sort parameter after the request
            // has been set up.
            var collection = System.Web.HttpUtility.ParseQueryString(config);
            _serverSort = collection.Get("sort");
        }

        /// <summary>
        /// Abandons any earlier manager before loading a new one. When loading finishes,
        /// OnConfigWindowManagerLoaded reapplies the current config.
        /// </summary>
        private void InitConfigWindowManager()
        {
            if (null != _configurationWindowManager)
            {
                _configurationWindowManager.Abandon();
            }

            _configurationWindowManager = new ConfigurationWindowManager();
            _configurationWindowManager.LoadFromServer(_connectionMaster, ConfigurationType.TopList, OnConfigWindowManagerLoaded);
        }

        private void OnConfigWindowManagerLoaded(CyleNia.ZenbeLio.Configuration.ConfigurationWindowManager configurationWindowManager)
        {
            SetConfiguration(_config);
        }

        /// <summary>
        /// Acts only while a race is marked running. Both auto-start timers are stopped and the
        /// restart menu item is shown again if either auto-start option is checked.
        /// </summary>
        private void StopAutoStartTimers()
        {
            if (_raceRunning)    //  _raceRunning usally means that the race is over, so we stop the auto start timers so race doesn't restart because time has been hit.
            {
                replayAutoStartTimer.Stop();
                raceAutoStartTimer.Stop();
                ShowHideRestartAutoRunMenuItem();
            }
        }

        private void ShowHideRestartAutoRunMenuItem()
        {
            if (chkAutoStartAtTime.Checked || chkAutoStartReplay.Checked)
            {        //  Only show if one of the auto start timers is selected in the window
                restartAutoRunReplayToolStripMenuItem.Visible = true;
            }
            else
            {
                restartAutoRunReplayToolStripMenuItem.Visible = false;
            }
        }

        /// <summary>
        /// Stopping a replay that is running takes an extra call first. After it, the live-mode
        /// flag is set and the second call toggles the live race, so a running replay ends and a
        /// live race starts. Both calls pass dontAutoReRun so the re-run timer isn't started.
        /// </summary>
        public void StartStopRaceClick()
        {
            StopAutoStartTimers();
            if (_raceRunning && _historicalReplayMode)
            {
                StartStopRace(false, true);
            }
            _historicalReplayMode = false;
            StartStopRace(false, true, false, true);
        }

        private void btnStartStop_Click(object sender, EventArgs e)
        {
            StartStopRaceClick();
        }

        /// <summary>
        /// Toggles the start countdown overlay. Showing it sets the countdown to 4 seconds and
        /// marks the countdown as running.
        /// </summary>
        private void StartStopRaceStartCountDown()
        {
            if (!_raceStartRunning)
            {
                realTimeStockRaceControl1.ShowRaceStart();
                _raceStartSeconds = 4;
                _raceStartRunning = true;
            }
            else
            {
                _raceStartRunning = false;
                realTimeStockRaceControl1.HideRaceStart();
            }
        }

        private void DisableSetupControls()
        {
            cboGoal.Enabled = false;
            numFinishValue.Enabled = false;
            numRaceLanes.Enabled = false;
            cboBasedOn.Enabled = false;
            chkReplaceCars.Enabled = false;
            chkAutoReRun.Enabled = false;
            cboSortOn.Enabled = false;
            radSortOnDescending.Enabled = false;
            radSortOnAscending.Enabled = false;
            radBasedOnDelta.Enabled = false;
            radBasedOnTotal.Enabled = false;
            chkBiggestLoserWins.Enabled = false;
            chkAutoStartOnLoad.Enabled = false;
            chkAutoStartAtTime.Enabled = false;
            timStartTime.Enabled = false;
            chkAutoStartReplay.Enabled = false;
            timReplayStartTime.Enabled = false;
            cboReplayMode.Enabled = false;
            datReplayFrom.Enabled = false;
            datReplayTo.Enabled = false;
        }

        /// <summary>
        /// Re-enables the setup controls. Some of them depend on other choices: the sort direction
        /// buttons stay off while the first sort option is selected, and the replay date pickers
        /// are on only for the "Custom" replay mode.
        /// </summary>
        private void EnableSetupControls()
        {
            cboGoal.Enabled = true;
            numFinishValue.Enabled = true;
            numRaceLanes.Enabled = true;
            SetMaxLanes();
            cboBasedOn.Enabled = true;
            chkReplaceCars.Enabled = true;
            chkAutoReRun.Enabled = true;
            cboSortOn.Enabled = true;
            if (cboSortOn.SelectedIndex == 0)
            {
                radSortOnDescending.Enabled = false;
                radSortOnAscending.Enabled = false;
            }
            else
            {
                radSortOnDescending.Enabled = true;
                radSortOnAscending.Enabled = true;
            }
            radBasedOnDelta.Enabled = true;
            radBasedOnTotal.Enabled = true;
            // The biggest-loser option is enabled only for time goals. This method never disables
            // it.
            if (GoalIsTime())
            {
                chkBiggestLoserWins.Enabled = true;
            }
            chkAutoStartOnLoad.Enabled = true;
            chkAutoStartAtTime.Enabled = true;
            timStartTime.Enabled = true;
            chkAutoStartReplay.Enabled = true;
            timReplayStartTime.Enabled = true;
            cboReplayMode.Enabled = true;
            if (cboReplayMode.SelectedItem.ToString() == "Custom")
            {
                datReplayFrom.Enabled = true;
                datReplayTo.Enabled = true;
            }
            else
            {
                datReplayFrom.Enabled = false;
                datReplayTo.Enabled = false;
            }
        }

        /// <summary>
        /// Toggles the race on _raceRunning. Starting clears the lanes, the history lists and the
        /// delta baselines, starts the clock and the countdown, and sends a new request. Stopping
        /// halts the clock, updates the labels and buttons, and optionally shows the finish flag
        /// and starts the re-run timer.
        /// </summary>
        private void StartStopRace(bool showFinishFlag, bool dontAutoReRun = false, bool showNoDataMessage = false, bool stopButtonClick = false)
        {
            if (!_raceRunning)
            {
                // Only live races listen to trade quotes and rebuild the compliment columns. A
                // replay keeps the columns it already has.
                if (!_historicalReplayMode)
                {
                    _addedComplimentColumns = false;
                    _additionalComplimentColumns.Clear();
                    DalneVia.Clients.MarketData.MarketDataClient.Instance.AddCallbacks(OnTradeQuote, OnConnectionFailed);
                }

                //  Init checks for validity
                if (cboBasedOn.SelectedItem == null || cboSortOn.SelectedItem == null)
                {
                    MessageBox.Show("Initial Top List meta data not received. Restarting Top List.");
                    SetConfiguration(_config);
                    return;
                }

                if (chkAutoReRun.Checked)
                {
                    reRunTimer.Stop();
                }

                _removedRaceLaneControls.Clear();
                realTimeStockRaceControl1.RemoveAllRaceCarLanes();
                if (_useBrowserInterface)
                {
                    _chromiumRaceControl.LoadRaceURL();
                }
                _lanesAdded = false;
                _historicalDataList.Clear();
                _historicalDataSetList.Clear();
                // Clearing _firstDataList makes each symbol's first row in the new race its delta
                // baseline.
                _firstDataList.Clear();

                // _resetTrackBar is true only while the track bar is set back to zero here.
                _resetTrackBar = true;
                trckRaceProgress.Value = 0;
                _resetTrackBar = false;
                if (GoalIsTime() || _historicalReplayMode)
                {
                    lblRaceMinutes.Visible = true;
                    // The label shows the replay length in minutes with one decimal in replay
                    // mode, and otherwise the whole number of minutes from the finish value.
                    lblRaceMinutes.Text = (_historicalReplayMode ? _finishMinutes.ToString("N1") : numFinishValue.Value.ToString("N0")) + " MIN RACE";
                }
                else
                {
                    lblRaceMinutes.Visible = false;
                    lblRaceMinutes.Text = "";
                }
                lblRaceClock.Text = FormatRaceTime(0.0);
                _raceStartTime = DateTime.Now;
                _lastResortTime = DateTime.Now;
                _raceRunning = true;
                raceTimer.Start();

                StartStopRaceStartCountDown();

                // The replay start time must be set before SetConfiguration, because the history
                // request takes its start time from _lastHistoricalTime.
                if (_historicalReplayMode)
                {
                    _lastHistoricalTime = datReplayFrom.Value;
                    _lastHistoricalUpdate = DateTime.Now;
                }
                SetConfiguration(_config);

                if (_historicalReplayMode)
                {
                    lblReplayMode.Visible = true;
                    btnReplay.BackgroundImage = Resources.stop_enabled;
                }
                else
                {
                    btnStartStop.BackgroundImage = Resources.stop_enabled;
                }
                lblRaceStatus.Text = "Running" + (_historicalReplayMode ? " (" + (_lastHistoricalTime.HasValue ? _lastHistoricalTime.Value.ToString(GuiEnvironment.DateTimePickerFormat) : "") + ")" : "");
                lblRaceStatus.ForeColor = Color.DarkGreen;
                lblRaceBasedOn.ForeColor = Color.DarkGreen;
                SetDarkModeColors();

                if (pnlRaceSetup.Visible)
                {
                    ShowHideRaceSetup();
                }

                DisableSetupControls();
                if (_historicalReplayMode)
                {
                    btnAddEditSymbols.Enabled = false;
                    HideSymbolSetupPopup();
                }

            }
            else
            {
                // Stopping the race begins by clearing the running flag and the clock. A countdown
                // still on screen is then hidden.
                _raceRunning = false;
                raceTimer.Stop();

                if (_raceStartRunning)
                {
                    StartStopRaceStartCountDown();
                }

                if (_historicalReplayMode)
                {
                    lblReplayMode.Visible = false;
                    btnReplay.BackgroundImage = Resources.replay_enabled;
                    btnAddEditSymbols.Enabled = true;
                }
                else
                {
                    btnStartStop.BackgroundImage = Resources.play_enabled;
                }

                if (!_historicalReplayMode)
                {
                    DalneVia.Clients.MarketData.MarketDataClient.Instance.RemoveCallbacks(OnTradeQuote, OnConnectionFailed);
                }

                // The browser's profit/loss elements are cleared with false on a stop-button
                // click. In other cases the argument is true only for a live race.
                if (_useBrowserInterface && _showAutoProfitLossControl)
                {
                    if (stopButtonClick)
                    {
                        _chromiumRaceControl.ClearProfitLossElements(false);
                    }
                    else
                    {
                        _chromiumRaceControl.ClearProfitLossElements(!_historicalReplayMode);
                    }
                }

                if (showNoDataMessage)
                {
                    lblRaceStatus.Text = "RACE STOPPED, No Data.";
                }
                else
                {
                    lblRaceStatus.Text = "Finished, Winner: " + _leadCarSymbol;
                }

                lblRaceStatus.ForeColor = Color.DarkRed;
                lblRaceBasedOn.ForeColor = Color.DarkRed;
                this.BackColor = Color.Red;
                // The setup controls come back unless an automatic re-run is about to start.
                // Passing dontAutoReRun always brings them back.
                if (!chkAutoReRun.Checked || dontAutoReRun)
                {
                    EnableSetupControls();
                }

                if (_enableFastUpdates && !_historicalReplayMode)
                {
                    StopAllRaceLaneTopListDataFeeds();
                }

                ClearAllRaceLaneControlBorderColors();

                // The winner is recorded only when the finish flag is shown.
                if (showFinishFlag)
                {
                    ShowFinishFlag();
                    AddRaceWinner();
                }

                if (chkAutoReRun.Checked && !dontAutoReRun)
                {
                    reRunTimer.Start();
                }
            }
        }

        /// <summary>
        /// Applies a live trade quote to the lanes of the newest historical data set. Nothing
        /// happens until such a set exists. For a based-on or compliment column, the value goes
        /// through that column's update method. Otherwise it is written straight into the row.
        /// </summary>
        private void OnTradeQuote(DalneVia.Clients.MarketData.TradeQuote tradeQuote)
        {
            int startIndex = 0;
            int lanes = Convert.ToInt32(numRaceLanes.Value);
            if (_historicalDataSetList.Count > 0)
            {
                startIndex = _historicalDataSetList[_historicalDataSetList.Count - 1].StartIndex;
                lanes = _historicalDataSetList[_historicalDataSetList.Count - 1].Lanes;
            }
            else
            {
                return;
            }

            // The work runs synchronously on the UI thread. Only rows within the lane range and
            // inside _historicalDataList are checked, and the loop stops at the first row whose
            // symbol matches.
            this.InvokeIfRequired(delegate
            {
                for (int i = startIndex; i < startIndex + lanes; i++)
                {
                    if (i < _historicalDataList.Count)
                    {
                        RowData rowData = _historicalDataList[i];
                        if (CommonAlertFields.GetSymbol(rowData) == tradeQuote.Symbol)
                        {
                            // Each of the three quote fields (trade price, dollar change and
                            // percent change) is handled the same way. It goes to the based-on
                            // update if it is the based-on column, otherwise to the compliment
                            // update, and otherwise it overwrites the row's own value.
                            if (GetBasedOnCode() == "c_Price")
                            {
                                UpdateHistoricalBasedOnValue(tradeQuote.Symbol, GetBasedOnCode(), (double)tradeQuote.TradePrice);
                            }
                            else if (GetBasedOnComplimentCode() == "c_Price")
                            {
                                UpdateHistoricalBasedOnComplimentValue(tradeQuote.Symbol, GetBasedOnComplimentCode(), (double)tradeQuote.TradePrice);
                            }
                            else
                            {
                                rowData.Data["c_Price"] = tradeQuote.TradePrice;
                            }

                            if (GetBasedOnCode() == "c_FCD")
                            {
                                UpdateHistoricalBasedOnValue(tradeQuote.Symbol, GetBasedOnCode(), (double)tradeQuote.DollarChange);
                            }
                            else if (GetBasedOnComplimentCode() == "c_FCD")
                            {
                                UpdateHistoricalBasedOnComplimentValue(tradeQuote.Symbol, GetBasedOnComplimentCode(), (double)tradeQuote.DollarChange);
                            }
                            else
                            {
                                rowData.Data["c_FCD"] = tradeQuote.DollarChange;
                            }

                            if (GetBasedOnCode() == "c_FCP")
                            {
                                UpdateHistoricalBasedOnValue(tradeQuote.Symbol, GetBasedOnCode(), (double)tradeQuote.PercentChange);
                            }
                            else if (GetBasedOnComplimentCode() == "c_FCP")
                            {
                                UpdateHistoricalBasedOnComplimentValue(tradeQuote.Symbol, GetBasedOnComplimentCode(), (double)tradeQuote.PercentChange);
                            }
                            else
                            {
                                rowData.Data["c_FCP"] = tradeQuote.PercentChange;
                            }

                            break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Added and removed with OnTradeQuote. It does nothing with the message.
        /// </summary>
        private void OnConnectionFailed(string connectionMessage)
        {
        }

        /// <summary>
        /// Makes the current leader the last winner and adds one to its win tally. A symbol winning
        /// for the first time gets 1, and its next win gives 2. The method returns the updated
        /// count.
        /// </summary>
        private int SetGetRaceWinnerCount()
        {
            _lastWinnerSymbol = _leadCarSymbol;
            if (_raceWinners.ContainsKey(_leadCarSymbol))
            {
                _raceWinners[_leadCarSymbol]++;
            }
            else
            {
                _raceWinners.Add(_leadCarSymbol, 1);
            }
            return _raceWinners[_leadCarSymbol];
        }


    }
}
