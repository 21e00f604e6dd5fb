/*
 * Decides, for each alert batch or race refresh, whether to start entering new symbol positions,
 * and keeps the stop prices shown on charts and in the positions grid in step with the session's
 * open positions. Both entry paths run the exit-time check, require auto trading to be running and
 * the entry cutoff not to have passed, then reserve a symbol in _enteringSymbolPositions and ask
 * MarketDataClient for its halts, whose callback sets StockHalted. The stop-sync methods read each
 * open position's stops through GetStopPrice and write to the shared
 * GuiEnvironment.MoneyMachineChartPositionDataList, touching only entries whose AccountName is
 * this account's. Two handlers carry chart-side edits back into the positions: one changes stop
 * fields, the other clears Open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ZenbeLio;
using DalneVia.Clients;
using DalneVia.Clients.MarketData;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using Time_Conversion;



namespace EvvoTia
{
    #region class MoneyMachineSessionClass
    public partial class MoneyMachineSessionClass : TopListRequest.Listener
    {
        #region Methods
        #region Methods - private
        #region Methods - private - Quote
        /// <summary>
        /// Handles one batch of alert rows. Rows from any StreamingAlerts other than
        /// _streamingAlerts are ignored entirely, and then even the exit-time check is skipped. A
        /// row that passes every gate only reserves its symbol and starts a halts lookup; no order
        /// is sent from this method.
        /// </summary>
        private void ProcessStreamingAlertsData(List<RowData> rows, StreamingAlerts source)
        {
            try
            {
                if (source == _streamingAlerts)
                {

                    // Runs before the auto-trading and cutoff gates, so exits are still checked
                    // after the cutoff or while auto trading is stopped.
                    CheckForSymbolPositionsExitTime();

                    if (_autoTradingRunning)
                    {
                        // Entries are allowed when no cutoff is set, or while local now is at or
                        // before the cutoff; at exactly the cutoff time rows are still processed.
                        if (!_moneyMachineSettings.EntryCutoffTime.HasValue || ((_moneyMachineSettings.EntryCutoffTime.HasValue) && (GuiEnvironment.GetNowInLocalTimeZone() <= _moneyMachineSettings.EntryCutoffTime)))
                        {

                            ProcessNonManagedPositions();

                            // Passed by ref to SkipThisExistingPosition for every candidate row,
                            // so its value carries across the whole batch.
                            int skippedPositions = 0;

                            foreach (RowData row in rows)
                            {
                                String alertSymbol = CommonAlertFields.GetSymbol(row);
                                Double alertPrice = CommonAlertFields.GetPrice(row, 0);

                                // Logged for every row, including rows that later fail a gate and
                                // lead to no entry.
                                _robot.AddMoneyMachineMessage(_account, $"Alert {CommonAlertFields.GetAlertType(row)} received for {alertSymbol} at {alertPrice}");


                                // The first count holds only open alert-driven positions and gates
                                // the row before re-entry is checked; symbols still being entered
                                // are added only in the recount further down.
                                var openAlertSymbolPositionCount = _moneyMachineSymbolPositions.Count(x => x != null && x.Open && x.UseAlertForEntry);
                                // Not filtered by Open, so any tracked position for the symbol,
                                // open or closed, blocks a new entry from this row.
                                MoneyMachineSymbolPositionClass checkMoneyMachineSymbolPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == alertSymbol);

                                if (this._moneyMachineSettings.UseAlertsForEntry && openAlertSymbolPositionCount < this._moneyMachineSettings.MaxSymbolPositions && checkMoneyMachineSymbolPosition == null && !this.SkipThisExistingPosition(alertSymbol, ref skippedPositions))
                                {

                                    var allowReEntryExceedingMax = false;

                                    // AllowPositionReEntry decides whether to open and may set
                                    // allowReEntryExceedingMax, which lets the next check pass
                                    // even when the position limit is already reached.
                                    var openPosition = AllowPositionReEntry(alertSymbol, alertPrice, ref allowReEntryExceedingMax);

                                    // Reserved symbols count against the limit. Example:
                                    // MaxSymbolPositions 3, two open alert positions and one
                                    // symbol entering gives 3, which is not below 3, so no entry
                                    // unless the re-entry override is set.
                                    openAlertSymbolPositionCount = _moneyMachineSymbolPositions.Count(x => x != null && x.Open && x.UseAlertForEntry) + _enteringSymbolPositions.Count();

                                    if (this._moneyMachineSettings.UseAlertsForEntry && (openAlertSymbolPositionCount < this._moneyMachineSettings.MaxSymbolPositions || allowReEntryExceedingMax))
                                    {

                                        // Share count used for the open-order check. DollarAmount:
                                        // 1000 / 37.5 = 26.67, floored to 26; a price of 2000
                                        // gives 0.5, floored to 0, then raised to the minimum of
                                        // 1. Share mode truncates PositionSize, so 100.7 becomes
                                        // 100. Any other mode gives 0.
                                        var shares = Math.Truncate(_moneyMachineSettings.PositionSizingMode == GuiEnvironment.MMPositionSizing.DollarAmount ? Math.Max(Math.Floor(_moneyMachineSettings.PositionSize / (Decimal) alertPrice), decimal.One) : _moneyMachineSettings.PositionSizingMode == GuiEnvironment.MMPositionSizing.Share ? _moneyMachineSettings.PositionSize : 0);

                                        // All four must hold: re-entry allowed, no matching market
                                        // order already open for this account and broker, symbol
                                        // not already being entered and not known to be halted.
                                        if ((openPosition) && (!HasOpenOrder(alertSymbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, shares, TradeType.Market)) && (!_enteringSymbolPositions.Contains(alertSymbol)) && (!_haltedSymbols.Contains(alertSymbol)))
                                        {
                                            // Reserved before the halts request returns, so later
                                            // rows or batches fail the Contains check and the
                                            // recount above includes this symbol.
                                            _enteringSymbolPositions.Add(alertSymbol);

                                            MarketDataClient.Instance.GetHaltsResumes(alertSymbol, true,
                                            (haltsResumes) =>
                                            {
                                                // Reset for each response, so the flag reflects only
                                                // the most recent lookup to finish, whichever symbol
                                                // it was for.
                                                StockHalted = false;

                                                foreach (var halt in haltsResumes)
                                                {
                                                    // A halt whose ResumeDate equals epoch second zero
                                                    // in the New York zone sets StockHalted; the first
                                                    // such halt ends the scan.
                                                    if (halt.ResumeDate == Time_Formatting.ConvertSecondsFromEpochTimeToDateTime(0, "America/New_York"))
                                                    {
                                                        StockHalted = true;
                                                        break;
                                                    }
                                                }

                                            });

                                        }
                                        else
                                        {
                                            // Only a halted symbol drops its reservation here; a
                                            // row that fails for another reason leaves any
                                            // existing reservation in place.
                                            if (_haltedSymbols.Contains(alertSymbol))
                                            {
                                                _enteringSymbolPositions.RemoveAll(x => x == alertSymbol);
                                            }
                                        }
                                    }
                                }

                            }


                        }
                    }
                }



            }
            catch (Exception exception)
            {
                // Errors are logged and swallowed, so one bad row ends processing of the remaining
                // rows in this batch; in development mode the full exception text also goes to the
                // robot's message list.
                TILogger.Error(exception.Message, exception, "MoneyMachineSessionClass.ProcessStreamingAlertsData", _account.Broker.Name(), _moneyMachineSettings);
                if (GuiEnvironment.DevelopmentMode && _robot != null)
                {
                    _robot.AddMoneyMachineMessage(_account, exception.ToString());
                }
            }
        }

        /// <summary>
        /// Race-driven counterpart of the alert path, with no stream-source check, so the exit-time
        /// check runs on every call. Candidates come from the attached race form in sorted order,
        /// and only the first EntrySymbolPositions rows that are not skipped can start an entry.
        /// </summary>
        private void ProcessRaceData()
        {
            try
            {
                CheckForSymbolPositionsExitTime();

                if (_autoTradingRunning)
                {
                    if (!_moneyMachineSettings.EntryCutoffTime.HasValue || ((_moneyMachineSettings.EntryCutoffTime.HasValue) && (GuiEnvironment.GetNowInLocalTimeZone() <= _moneyMachineSettings.EntryCutoffTime)))
                    {
                            // When the form is not attached, no entries are made and only a
                            // message is added; the exit-time check above has already run.
                            if (CheckForAttachedRaceForm())
                        {

                            ProcessNonManagedPositions();



                            // The sorted order matters because idx below treats a row's position
                            // in this list as its rank.
                            List<RowData> tmpRaceData = _realTimeStockRaceForm.GetSortedRaceData();

                            int skippedPositions = 0;
                            int idx = 0;
                            int rowCount = 0;

                            foreach (RowData row in tmpRaceData)
                            {
                                String symbol = CommonAlertFields.GetSymbol(row);
                                Double lastPrice = CommonAlertFields.GetPrice(row, 0);

                                MoneyMachineSymbolPositionClass checkMoneyMachineSymbolPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbol);


                                // Example with EntrySymbolPositions 2 and rows A, B, C, D, where
                                // B's skip adds one to skippedPositions: A is a candidate at idx
                                // 0, B at idx 1 is skipped, C is a candidate at idx 1, D at idx 2
                                // is rejected. A row whose symbol is already tracked never reaches
                                // SkipThisExistingPosition, so it still uses a slot.
                                if (this._moneyMachineSettings.UseRaceForEntry && idx < this._moneyMachineSettings.EntrySymbolPositions && checkMoneyMachineSymbolPosition == null && !this.SkipThisExistingPosition(symbol, ref skippedPositions))
                                {

                                    var allowReEntryExceedingMax = false;

                                    var openPosition = AllowPositionReEntry(symbol, lastPrice, ref allowReEntryExceedingMax);

                                    // Counts open race-driven positions only; alert-driven
                                    // positions are not included here, though both paths add the
                                    // same shared entering count.
                                    var openRaceSymbolPositionCount = _moneyMachineSymbolPositions.Count(x => x != null && x.Open && x.UseRaceForEntry);



                                    openRaceSymbolPositionCount = openRaceSymbolPositionCount + _enteringSymbolPositions.Count();

                                    // Unlike the alert path, there is no position count check
                                    // before AllowPositionReEntry; the idx rank is the only gate
                                    // ahead of it.
                                    if (this._moneyMachineSettings.UseRaceForEntry && (openRaceSymbolPositionCount < this._moneyMachineSettings.MaxSymbolPositions || allowReEntryExceedingMax))
                                    {

                                        // Same sizing rule as the alert path, using the row's
                                        // price column 0 as the price.
                                        var shares = Math.Truncate(_moneyMachineSettings.PositionSizingMode == GuiEnvironment.MMPositionSizing.DollarAmount ? Math.Max(Math.Floor(_moneyMachineSettings.PositionSize / (Decimal)lastPrice), decimal.One) : _moneyMachineSettings.PositionSizingMode == GuiEnvironment.MMPositionSizing.Share ? _moneyMachineSettings.PositionSize : 0);

                                        if ((openPosition) && (!HasOpenOrder(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, shares, TradeType.Market)) && (!_enteringSymbolPositions.Contains(symbol)) && (!_haltedSymbols.Contains(symbol)))
                                        {
                                            // Reservation made before the asynchronous halts
                                            // request, as in the alert path.
                                            _enteringSymbolPositions.Add(symbol);

                                            MarketDataClient.Instance.GetHaltsResumes(symbol, true,
                                            (haltsResumes) =>
                                            {
                                                StockHalted = false;

                                                foreach (var halt in haltsResumes)
                                                {
                                                    // Same halt test as the alert path: a ResumeDate
                                                    // equal to epoch second zero in the New York zone
                                                    // marks the stock halted.
                                                    if (halt.ResumeDate == Time_Formatting.ConvertSecondsFromEpochTimeToDateTime(0, "America/New_York"))
                                                    {
                                                        StockHalted = true;
                                                        break;
                                                    }
                                                }
                                            });

                                        }
                                        else
                                        {
                                            if (_haltedSymbols.Contains(symbol))
                                            {
                                                // As in the alert path, only a halted symbol
                                                // releases its reservation.
                                                _enteringSymbolPositions.RemoveAll(x => x == symbol);
                                            }
                                        }


                                    }

                                }

                                // idx counts rows that were not skipped, so an existing position
                                // that is skipped does not use up one of the EntrySymbolPositions
                                // slots. skippedPositions adds up over the whole loop, so idx is
                                // the rows seen so far less the running total of skips.
                                rowCount++;
                                idx = rowCount - skippedPositions;
                            }


                        }
                        else
                        {
                            // Shown on every race refresh for as long as the form stays detached.
                            _robot.AddMoneyMachineMessage(_account, "Race form no longer Attached.");
                        }

                    }

                }


            }
            catch (Exception exception)
            {
                // Exceptions end the current pass over the race rows; later rows wait until the
                // next call.
                TILogger.Error(exception.Message, exception, "MoneyMachineSessionClass.ProcessRaceData", _account.Broker.Name(), _moneyMachineSettings);
                if (GuiEnvironment.DevelopmentMode && _robot != null)
                {
                    _robot.AddMoneyMachineMessage(_account, exception.ToString());
                }
            }
        }


        /// <summary>
        /// Returns the stop price for one stop type, or null when that type does not apply. A
        /// TradeWave stop needs UseTradeWave, and a Trailing stop needs an activated trailing
        /// stop.
        /// </summary>
        private Double? GetStopPrice(MoneyMachineSymbolPositionClass moneyMachineSymbolPosition, MoneyMachineChartPositionStopType moneyMachineChartPositionStopType)
        {
            // Any stop type other than TradeWave, Trailing or Forced falls through every branch
            // and returns null.
            Double? resultStopPrice = null;

            if ((moneyMachineChartPositionStopType == MoneyMachineChartPositionStopType.TradeWave) && ((moneyMachineSymbolPosition.UseTradeWave)))
            {
                resultStopPrice = moneyMachineSymbolPosition.TradeWaveStopPrice;
            }
            else if (moneyMachineChartPositionStopType == MoneyMachineChartPositionStopType.Trailing)
            {
                if (moneyMachineSymbolPosition.TrailingStopActivated)
                {
                    // The trailing stop amount is returned and used by callers as a price.
                    resultStopPrice = moneyMachineSymbolPosition.TrailingStopAmount;
                }
            }
            else if (moneyMachineChartPositionStopType == MoneyMachineChartPositionStopType.Forced)
            {
                // No flag gates the forced stop, so its value, null or not, is returned as it
                // stands.
                resultStopPrice = moneyMachineSymbolPosition.ForcedStopPrice;
            }

            return resultStopPrice;
        }


        /// <summary>
        /// Keeps the TradeWave chart entry for this symbol and account in step with the trade-wave
        /// stop, and adds an entry if there is none. When entry is true, only entries with source
        /// MoneyMachine are changed, so a stop the user moved on the chart is not overwritten.
        /// </summary>
        private void UpdateChartPositionTradeWaveStopPrice(MoneyMachineSymbolPositionClass openSymbolPosition, Double? tradeWaveStopPrice, Boolean entry)
        {

            // FindIndex runs on a ToList copy, and the index is then used on the shared list
            // itself, so the two line up only while nothing changes the list between the search
            // and the write.
            var moneyMachineChartPositionDataIndex = GuiEnvironment.MoneyMachineChartPositionDataList.ToList().FindIndex(x => x != null && x.Symbol == openSymbolPosition.Symbol && x.AccountName == _account.Name && x.StopType == MoneyMachineChartPositionStopType.TradeWave);

            if (moneyMachineChartPositionDataIndex >= 0)
            {
                var moneyMachineChartPositionData = GuiEnvironment.MoneyMachineChartPositionDataList[moneyMachineChartPositionDataIndex];

                // With entry false, a Chart-sourced entry is overwritten too; with entry true, a
                // Chart-sourced entry is left alone and keeps the user's price.
                if ((!entry) || (moneyMachineChartPositionData.Source == MoneyMachineChartPositionSource.MoneyMachine))
                {

                    var changedOccurred = false;

                    if (moneyMachineChartPositionData.StopPrice != tradeWaveStopPrice)
                    {
                        moneyMachineChartPositionData.StopPrice = tradeWaveStopPrice;
                        changedOccurred = true;
                    }

                    // MinMaxStopPrice follows the stop only on MoneyMachine-sourced entries; a
                    // Chart-sourced entry updated with entry false keeps its old MinMaxStopPrice.
                    if ((moneyMachineChartPositionData.Source == MoneyMachineChartPositionSource.MoneyMachine) && (moneyMachineChartPositionData.MinMaxStopPrice != tradeWaveStopPrice))
                    {
                        moneyMachineChartPositionData.MinMaxStopPrice = tradeWaveStopPrice;
                        changedOccurred = true;
                    }

                    if (changedOccurred)
                    {
                        // Written back through the indexer only when a field changed, so an
                        // unchanged stop causes no list write.
                        GuiEnvironment.MoneyMachineChartPositionDataList[moneyMachineChartPositionDataIndex] = moneyMachineChartPositionData;
                    }

                }
            }
            else
            {
                // A new entry always starts as MoneyMachine-sourced, with both prices equal to the
                // trade-wave stop.
                GuiEnvironment.MoneyMachineChartPositionDataList.Add(new MoneyMachineChartPositionData
                {
                    EntryTime = openSymbolPosition.EntryTime,
                    Symbol = openSymbolPosition.Symbol,
                    AccountName = _account.Name,
                    StopPrice = tradeWaveStopPrice,
                    MinMaxStopPrice = tradeWaveStopPrice,
                    StopType = MoneyMachineChartPositionStopType.TradeWave,
                    Source = MoneyMachineChartPositionSource.MoneyMachine
                });
            }

        }

        /// <summary>
        /// Syncs this account's chart stop entries with its open positions. The stop priority is
        /// TradeWave, then Trailing, then Forced. Entries for symbols with no open position are
        /// removed. If the session has no positions at all, nothing is removed.
        /// </summary>
        private void UpdateChartPositionData()
        {

            // Guard on the whole session list: with positions tracked but none open, the sweep
            // below still removes every entry for this account.
            if (_moneyMachineSymbolPositions.Count > 0)
            {

                var removeMoneyMachineChartPositionDataList = new List<MoneyMachineChartPositionData>();

                // Positions are matched to chart entries by symbol, so each open position drives
                // at most one active stop type per pass.
                var openSymbolPositionList = _moneyMachineSymbolPositions.FindAll(x => x != null && x.Open);

                foreach (var openSymbolPosition in openSymbolPositionList)
                {

                    // All three are read each pass; the first non-null in the order TradeWave,
                    // Trailing, Forced decides which chart entry is kept current.
                    var momentumTradeWaveStopPrice = GetStopPrice(openSymbolPosition, MoneyMachineChartPositionStopType.TradeWave);

                    var fiftyMinMaxTrailingStopPrice = GetStopPrice(openSymbolPosition, MoneyMachineChartPositionStopType.Trailing);
                    var forcedStopPrice = GetStopPrice(openSymbolPosition, MoneyMachineChartPositionStopType.Forced);


                    if (momentumTradeWaveStopPrice != null)
                    {
                        // This branch leaves any Trailing or Forced entries for the symbol in
                        // place, only updating the TradeWave entry.
                        UpdateChartPositionTradeWaveStopPrice(openSymbolPosition, momentumTradeWaveStopPrice, true);
                    }
                    else if (fiftyMinMaxTrailingStopPrice != null)
                    {

                        // Looks only for a Trailing entry; a Forced or TradeWave entry for the
                        // same symbol does not match here.
                        var moneyMachineChartPositionDataIndex = GuiEnvironment.MoneyMachineChartPositionDataList.ToList().FindIndex(x => x != null && x.Symbol == openSymbolPosition.Symbol && x.AccountName == _account.Name && x.StopType == MoneyMachineChartPositionStopType.Trailing);


                        if (moneyMachineChartPositionDataIndex >= 0)
                        {
                            var moneyMachineChartPositionData = GuiEnvironment.MoneyMachineChartPositionDataList[moneyMachineChartPositionDataIndex];

                            // MoneyMachine-sourced: StopPrice, MinMaxStopPrice and StopType are
                            // all forced to the trailing value when any of them differ.
                            if (moneyMachineChartPositionData.Source == MoneyMachineChartPositionSource.MoneyMachine)
                            {
                                var changedOccurred = false;

                                if (moneyMachineChartPositionData.StopPrice != fiftyMinMaxTrailingStopPrice || moneyMachineChartPositionData.MinMaxStopPrice != fiftyMinMaxTrailingStopPrice || moneyMachineChartPositionData.StopType != MoneyMachineChartPositionStopType.Trailing)
                                {
                                    moneyMachineChartPositionData.StopPrice = fiftyMinMaxTrailingStopPrice;
                                    moneyMachineChartPositionData.MinMaxStopPrice = fiftyMinMaxTrailingStopPrice;
                                    moneyMachineChartPositionData.StopType = MoneyMachineChartPositionStopType.Trailing;

                                    changedOccurred = true;

                                }

                                if (changedOccurred)
                                {
                                    GuiEnvironment.MoneyMachineChartPositionDataList[moneyMachineChartPositionDataIndex] = moneyMachineChartPositionData;
                                }

                            }
                            else if (moneyMachineChartPositionData.Source == MoneyMachineChartPositionSource.Chart)
                            {
                                var changedOccurred = false;

                                // Chart-sourced: only StopPrice is copied and the source flips to
                                // MoneyMachine, so on the next pass the MoneyMachine branch also
                                // brings MinMaxStopPrice in line.
                                if (moneyMachineChartPositionData.StopPrice != fiftyMinMaxTrailingStopPrice)
                                {
                                    moneyMachineChartPositionData.StopPrice = fiftyMinMaxTrailingStopPrice;
                                    moneyMachineChartPositionData.Source = MoneyMachineChartPositionSource.MoneyMachine;

                                    changedOccurred = true;
                                }

                                if (changedOccurred)
                                {
                                    GuiEnvironment.MoneyMachineChartPositionDataList[moneyMachineChartPositionDataIndex] = moneyMachineChartPositionData;
                                }

                            }


                        }
                        else
                        {
                            GuiEnvironment.MoneyMachineChartPositionDataList.Add(new MoneyMachineChartPositionData
                            {
                                EntryTime = openSymbolPosition.EntryTime,
                                Symbol = openSymbolPosition.Symbol,
                                AccountName = _account.Name,
                                StopPrice = fiftyMinMaxTrailingStopPrice,
                                MinMaxStopPrice = fiftyMinMaxTrailingStopPrice,
                                StopType = MoneyMachineChartPositionStopType.Trailing,
                                Source = MoneyMachineChartPositionSource.MoneyMachine
                            });
                        }

                        // While the trailing stop is active, any Forced entry for the symbol is
                        // queued for removal, so the chart shows the trailing line rather than the
                        // forced one.
                        var removeMoneyMachineChartPositionData = GuiEnvironment.MoneyMachineChartPositionDataList.FirstOrDefault(x => x != null && x.Symbol == openSymbolPosition.Symbol && x.AccountName == _account.Name && x.StopType == MoneyMachineChartPositionStopType.Forced);

                        if (removeMoneyMachineChartPositionData != null)
                        {
                            removeMoneyMachineChartPositionDataList.Add(removeMoneyMachineChartPositionData);
                        }

                    }
                    else if (forcedStopPrice != null)
                    {


                        var moneyMachineChartPositionDataIndex = GuiEnvironment.MoneyMachineChartPositionDataList.ToList().FindIndex(x => x != null && x.Symbol == openSymbolPosition.Symbol && x.AccountName == _account.Name && x.StopType == MoneyMachineChartPositionStopType.Forced);


                        // An existing Chart-sourced Forced entry has no branch here, so a user's
                        // forced stop on the chart is left unchanged.
                        if (moneyMachineChartPositionDataIndex >= 0)
                        {
                            var moneyMachineChartPositionData = GuiEnvironment.MoneyMachineChartPositionDataList[moneyMachineChartPositionDataIndex];

                            if (moneyMachineChartPositionData.Source == MoneyMachineChartPositionSource.MoneyMachine)
                            {
                                var changedOccurred = false;

                                if (moneyMachineChartPositionData.StopPrice != forcedStopPrice || moneyMachineChartPositionData.MinMaxStopPrice != forcedStopPrice || moneyMachineChartPositionData.StopType != MoneyMachineChartPositionStopType.Forced)
                                {
                                    moneyMachineChartPositionData.StopPrice = forcedStopPrice;
                                    moneyMachineChartPositionData.MinMaxStopPrice = forcedStopPrice;
                                    moneyMachineChartPositionData.StopType = MoneyMachineChartPositionStopType.Forced;

                                    changedOccurred = true;

                                }

                                if (changedOccurred)
                                {
                                    GuiEnvironment.MoneyMachineChartPositionDataList[moneyMachineChartPositionDataIndex] = moneyMachineChartPositionData;
                                }

                            }



                        }
                        else
                        {
                            // A new Forced entry starts as MoneyMachine-sourced with both prices
                            // set to the forced stop.
                            GuiEnvironment.MoneyMachineChartPositionDataList.Add(new MoneyMachineChartPositionData
                            {
                                EntryTime = openSymbolPosition.EntryTime,
                                Symbol = openSymbolPosition.Symbol,
                                AccountName = _account.Name,
                                StopPrice = forcedStopPrice,
                                MinMaxStopPrice = forcedStopPrice,
                                StopType = MoneyMachineChartPositionStopType.Forced,
                                Source = MoneyMachineChartPositionSource.MoneyMachine
                            });
                        }
                    }

                }

                // Entries of this account whose symbol has no open position are queued, whatever
                // their stop type; other accounts' entries are never touched.
                foreach (var checkMoneyMachineChartPositionData in GuiEnvironment.MoneyMachineChartPositionDataList)
                {
                    if ((checkMoneyMachineChartPositionData != null) && (checkMoneyMachineChartPositionData.AccountName == _account.Name) && ((openSymbolPositionList.Find(x => x.Symbol == checkMoneyMachineChartPositionData.Symbol) == null)))
                    {
                        removeMoneyMachineChartPositionDataList.Add(checkMoneyMachineChartPositionData);
                    }
                }

                // Removal happens after both passes so the list is not changed while it is being
                // enumerated.
                foreach (var removeMoneyMachineChartPositionData in removeMoneyMachineChartPositionDataList)
                {
                    GuiEnvironment.MoneyMachineChartPositionDataList.Remove(removeMoneyMachineChartPositionData);
                }
            }
        }

        /// <summary>
        /// Fills StopLossPrice and StopLossDistance for this account's grid rows from the matching
        /// open position. TradeWave wins outright; otherwise the tighter of the trailing and forced
        /// stops is shown; with no stop, or no open position, both fields are cleared. Rows of
        /// other accounts are left as they are.
        /// </summary>
        private void UpdatePositionsGridStopLossPrices()
        {
            foreach (var position in _positionsGrid.Positions)
            {
                if (position.Account == _account)
                {
                    // The first open position with the row's symbol is used; closed positions do
                    // not count.
                    var openSymbolPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == position.Symbol && x.Open);

                    if (openSymbolPosition != null)
                    {
                        var momentumTradeWaveStopPrice = GetStopPrice(openSymbolPosition, MoneyMachineChartPositionStopType.TradeWave);
                        var minMaxTrailingStopPrice = GetStopPrice(openSymbolPosition, MoneyMachineChartPositionStopType.Trailing);
                        var forcedStopPrice = GetStopPrice(openSymbolPosition, MoneyMachineChartPositionStopType.Forced);

                        if (momentumTradeWaveStopPrice != null)
                        {
                            position.StopLossPrice = (Decimal) momentumTradeWaveStopPrice;
                            // Distance is last price minus stop, rounded to 2 places: last 10.00,
                            // stop 9.80 gives 0.20; for a short stop above price, 10.00 and 10.50
                            // give -0.50.
                            position.StopLossDistance = Math.Round((Decimal)openSymbolPosition.LastPrice - (Decimal)momentumTradeWaveStopPrice, 2);
                        }
                        else if (minMaxTrailingStopPrice != null)
                        {
                            // Forced replaces trailing only when it is tighter. Long example:
                            // trailing 9.50 and forced 9.80 shows 9.80. Short example: trailing
                            // 10.50 and forced 10.30 shows 10.30.
                            if (forcedStopPrice != null && ((openSymbolPosition.ShortPosition && forcedStopPrice < minMaxTrailingStopPrice) || (!openSymbolPosition.ShortPosition && forcedStopPrice > minMaxTrailingStopPrice)))
                            {
                                position.StopLossPrice = (Decimal) forcedStopPrice;
                                position.StopLossDistance = Math.Round((Decimal)openSymbolPosition.LastPrice - (Decimal)forcedStopPrice, 2);
                            }
                            else
                            {
                                position.StopLossPrice = (Decimal) minMaxTrailingStopPrice;
                                position.StopLossDistance = Math.Round((Decimal)openSymbolPosition.LastPrice - (Decimal)minMaxTrailingStopPrice, 2);
                            }
                        }
                        else if (forcedStopPrice != null)
                        {
                            position.StopLossPrice = (Decimal) forcedStopPrice;
                            position.StopLossDistance = Math.Round((Decimal)openSymbolPosition.LastPrice - (Decimal)forcedStopPrice, 2);
                        }
                        else
                        {
                            // Open position with no applicable stop: both grid fields are cleared
                            // rather than keeping stale values.
                            position.StopLossPrice = null;
                            position.StopLossDistance = null;
                        }
                    }
                    else
                    {
                        position.StopLossPrice = null;
                        position.StopLossDistance = null;
                    }

                }
            }
        }
        #endregion

        #region Methods - private - Misc


        /// <summary>
        /// Applies a stop the user moved on the chart back to this account's open position. Entries
        /// that are MoneyMachine-sourced or belong to other accounts are ignored, so the session's
        /// own chart updates are not fed back.
        /// </summary>
        private void UpdateMoneyMachineOpenSymbolPositionStopPrice(MoneyMachineChartPositionData moneyMachineChartPositionData)
        {
            if ((moneyMachineChartPositionData.Source == MoneyMachineChartPositionSource.Chart) && (moneyMachineChartPositionData.AccountName == _account.Name))
            {
                MoneyMachineSymbolPositionClass openSymbolPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == moneyMachineChartPositionData.Symbol && x.Open == true);

                if (openSymbolPosition != null)
                {
                    // Each branch sets the matching Updated flag alongside the new price, so other
                    // code can tell the value came from the chart.
                    if(moneyMachineChartPositionData.StopType == MoneyMachineChartPositionStopType.TradeWave)
                    { 
                        openSymbolPosition.TradeWaveStopPrice = moneyMachineChartPositionData.StopPrice;
                        openSymbolPosition.TradeWaveStopPriceUpdated = true;
                    }
                    else if (moneyMachineChartPositionData.StopType == MoneyMachineChartPositionStopType.Trailing)
                    {
                        openSymbolPosition.TrailingStopAmount = moneyMachineChartPositionData.StopPrice;
                        openSymbolPosition.TrailingStopAmountUpdated = true;
                        // Clearing this flag marks the trailing percent as not yet recalculated
                        // for the new amount.
                        openSymbolPosition.TrailingStopPercentRecalculated = false;
                    }
                    else if (moneyMachineChartPositionData.StopType == MoneyMachineChartPositionStopType.Forced)
                    {
                        openSymbolPosition.ForcedStopPrice = moneyMachineChartPositionData.StopPrice;
                        openSymbolPosition.ForcedStopPriceUpdated = true;
                    }

                }
            }
        }


        /// <summary>
        /// Handles a chart request to close a position: only a Chart-sourced entry for this account
        /// has any effect.
        /// </summary>
        private void CloseMoneyMachineSymbolPosition(MoneyMachineChartPositionData moneyMachineChartPositionData)
        {
            if ((moneyMachineChartPositionData.Source == MoneyMachineChartPositionSource.Chart) && (moneyMachineChartPositionData.AccountName == _account.Name))
            {
                MoneyMachineSymbolPositionClass openSymbolPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == moneyMachineChartPositionData.Symbol && x.Open == true);

                if (openSymbolPosition != null)
                {
                    // Only the Open flag is cleared; no order is sent here. On the next
                    // UpdateChartPositionData pass, this account's chart entries for the symbol
                    // are dropped unless another open position has the same symbol.
                    openSymbolPosition.Open = false;
                }

            }
        }
        #endregion
        #endregion



        #endregion
    }
    #endregion
}
