/*
 * Runs one pass of the automated trading session: it first syncs tracked positions with broker
 * positions, then opens new entries, then runs exit checks on every open position. Entries come
 * from one of three sources, picked by settings: triggered price alerts, race data, or the ranked
 * rows of the main data grid. Before any symbol is entered, AllowPositionReEntry checks the exits
 * already recorded for that symbol and can block the entry. A symbol being entered is added to
 * _enteringSymbolPositions, and that set counts toward the open-position limit on later rows.
 * Exits use one of three sets of checks: TradeWave stops, race exits, or protective, trailing and
 * time decay stops.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.LimitAlerts;
using System.Linq;
using EvvoTia;
using CyleNia.Logging;
using DalneVia.Clients.MarketData;

namespace EvvoTia
{
    public partial class MoneyMachineSessionClass : CyleNia.ZenbeLio.TopListRequest.Listener
    {
        /// <summary>
        /// Decides whether a symbol may be entered again, based on closed positions for it that
        /// have an ExitPrice, one check per exit kind: trailing stop, forced stop, manual exit,
        /// TradeWave and time decay. Each check that finds such a position overwrites allowReEntry
        /// and sets that position's ReEntryBlocked flag. Because the checks run in this order, the
        /// last matching exit kind decides the result. A symbol with no such closed position is
        /// allowed.
        /// </summary>
        private bool AllowPositionReEntry(string symbol, double lastPrice, ref bool allowReEntryExceedingMax)
        {
            // Stays true when none of the five lookups finds a closed position for the symbol.
            bool allowReEntry = true;
           
            // Matches only closed positions whose exit was a trailing stop and that recorded an
            // exit price, so the ExitPrice multiplication below never sees null.
            MoneyMachineSymbolPositionClass trailingStopPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbol && x.Open == false && x.TrailingStopExit == true && x.ExitPrice != null);
            if (trailingStopPosition != null)
            {
                // Price must move past the old exit in the trade's direction. Short: below
                // PreviousLow, or at most ExitPrice reduced by the percent. With ExitPrice 50 and
                // 2 percent, that is 50 * 98 / 100 = 49. Long: above PreviousHigh, or at least 50
                // * 102 / 100 = 51.
                if ((this._createShortPositions == true && lastPrice < trailingStopPosition.PreviousLow) || (this._createShortPositions == true && lastPrice <= trailingStopPosition.ExitPrice * ((100d - this._moneyMachineSettings.ReEntryAboveExitPricePercent) / 100d)) ||
                    (this._createShortPositions == false && lastPrice > trailingStopPosition.PreviousHigh) || (this._createShortPositions == false && lastPrice >= trailingStopPosition.ExitPrice * ((100d + this._moneyMachineSettings.ReEntryAboveExitPricePercent) / 100d)))
                {
                    allowReEntry = true;
                    trailingStopPosition.ReEntryBlocked = false;
                    // Only the trailing stop check can set this out value. Callers use it to let
                    // this entry go past MaxSymbolPositions.
                    allowReEntryExceedingMax = this._moneyMachineSettings.ReEntryExceedsMaxPositions;
                }
                else
                {
                    allowReEntry = false;
                    trailingStopPosition.ReEntryBlocked = true;
                }
            }

            // Forced stop exits are timed, not price based. Entry stays blocked until the
            // configured minutes have passed since ExitTime.
            MoneyMachineSymbolPositionClass forcedStopPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbol && x.Open == false && x.ForcedStopExit == true && x.ExitPrice != null);
            if (forcedStopPosition != null)
            {
                // A timeout of zero or a missing ExitTime sends control to the else branch, so the
                // symbol stays blocked for as long as that closed position is in the list.
                // Example: with a 15 minute timeout and an exit at 10:00 market time, entry is
                // allowed again from 10:15.
                if (forcedStopPosition.ExitTime != null && this._moneyMachineSettings.ForcedExitReentryTimeoutMinutes != 0 && GuiEnvironment.MinutesBetweenDates(forcedStopPosition.ExitTime.Value, GuiEnvironment.GetNowInMarketTimeZone()) >= this._moneyMachineSettings.ForcedExitReentryTimeoutMinutes)
                {
                    allowReEntry = true;
                    forcedStopPosition.ReEntryBlocked = false;
                }
                else
                {
                    allowReEntry = false;
                    forcedStopPosition.ReEntryBlocked = true;
                }
            }

            // Same timed rule as forced stops, for positions that were found closed at the broker,
            // using ManualExitReentryTimeoutMinutes.
            MoneyMachineSymbolPositionClass manualExitPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbol && x.Open == false && x.ManualExit == true && x.ExitPrice != null);
            if (manualExitPosition != null)
            {
                if (manualExitPosition.ExitTime != null && this._moneyMachineSettings.ManualExitReentryTimeoutMinutes != 0 && GuiEnvironment.MinutesBetweenDates(manualExitPosition.ExitTime.Value, GuiEnvironment.GetNowInMarketTimeZone()) >= this._moneyMachineSettings.ManualExitReentryTimeoutMinutes)
                {
                    allowReEntry = true;
                    manualExitPosition.ReEntryBlocked = false;
                }
                else
                {
                    allowReEntry = false;
                    manualExitPosition.ReEntryBlocked = true;
                }
            }

            // Same timed rule for closed TradeWave positions. Any closed position with
            // UseTradeWave set matches, whatever exit flag it carries.
            MoneyMachineSymbolPositionClass tradeWavePosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbol && x.Open == false && x.UseTradeWave == true && x.ExitPrice != null);
            if (tradeWavePosition != null)
            {
                if (tradeWavePosition.ExitTime != null && this._moneyMachineSettings.TradeWaveReentryTimeoutMinutes != 0 && GuiEnvironment.MinutesBetweenDates(tradeWavePosition.ExitTime.Value, GuiEnvironment.GetNowInMarketTimeZone()) >= this._moneyMachineSettings.TradeWaveReentryTimeoutMinutes)
                {
                    allowReEntry = true;
                    tradeWavePosition.ReEntryBlocked = false;
                }
                else
                {
                    allowReEntry = false;
                    tradeWavePosition.ReEntryBlocked = true;
                }
            }

            // Same timed rule for time decay exits. Because this check runs last, it overrides the
            // result of every earlier check when it finds a position.
            MoneyMachineSymbolPositionClass timeDecayPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbol && x.Open == false && x.TimeDecayExit == true && x.ExitPrice != null);
            if (timeDecayPosition != null)
            {
                if (timeDecayPosition.ExitTime != null && this._moneyMachineSettings.TimeDecayExitReentryTimeoutMinutes != 0 && GuiEnvironment.MinutesBetweenDates(timeDecayPosition.ExitTime.Value, GuiEnvironment.GetNowInMarketTimeZone()) >= this._moneyMachineSettings.TimeDecayExitReentryTimeoutMinutes)
                {
                    allowReEntry = true;
                    timeDecayPosition.ReEntryBlocked = false;
                }
                else
                {
                    allowReEntry = false;
                    timeDecayPosition.ReEntryBlocked = true;
                }
            }

            // This is the verdict of the last check that found a position, or true if none did.
            return allowReEntry;
        }

        /// <summary>
        /// One scheduled pass of the session. CheckForSymbolPositionsExitTime runs on every call,
        /// even when auto trading is stopped. The rest of the pass runs only while trading is
        /// running, a sort column is set, and no other pass holds _processingData. Entries are
        /// skipped after EntryCutoffTime, but position syncing and exit processing still run.
        /// </summary>
        public void ProcessDataForAutoTrades()
        {
            try
            {
                // Process Symbol Positions Collection
                CheckForSymbolPositionsExitTime();
                
                // When auto trading is off, the pass does nothing beyond the exit time check
                // above.
                if (_autoTradingRunning == true)
                {
                    // Rows cannot be ranked without sort info. Returning here comes before
                    // _processingData is set, so the guard is left untouched.
                    if (this._sortColumnInfo == null)
                    {
                        return;
                    }

                    // Process data row changes 

                    if (_processingData == false)
                    {
                        // Re-entry guard. If an exception is thrown before the reset, the catch
                        // clears this flag, so later passes run this block again.
                        _processingData = true;

                        // The cutoff is compared with local time, while exit times elsewhere in
                        // this pass use market time. A null cutoff means entries are never cut
                        // off.
                        if (this._moneyMachineSettings.EntryCutoffTime == null || (this._moneyMachineSettings.EntryCutoffTime != null && GuiEnvironment.GetNowInLocalTimeZone() <= this._moneyMachineSettings.EntryCutoffTime))
                        {
                            ProcessNonManagedPositions();
                        }

                        // Update Positions
                        foreach (MoneyMachineSymbolPositionClass moneyMachineSymbolPosition in _moneyMachineSymbolPositions)
                        {
                            if (moneyMachineSymbolPosition != null)
                            {
                                // Uses the broker's view of the position for the session's account
                                // and broker.
                                Position position = GetPosition(moneyMachineSymbolPosition.Symbol, this._moneyMachineSettings.UserAccountId, this._moneyMachineSettings.BrokerInternalCode);
                                if (position != null)
                                {
                                    // A non-zero broker position takes the symbol out of
                                    // _zeroSymbolPositions, so its share count is synced again
                                    // from the next check on.
                                    if (position.Shares != 0 && _zeroSymbolPositions.Contains(moneyMachineSymbolPosition.Symbol) == true)
                                    {
                                        _zeroSymbolPositions.Remove(moneyMachineSymbolPosition.Symbol);
                                    }

                                    // While a symbol is in _zeroSymbolPositions, its broker shares
                                    // are not copied and the open/closed flags below are left as
                                    // they are.
                                    if (_zeroSymbolPositions.Contains(moneyMachineSymbolPosition.Symbol) == false)
                                    {
                                        moneyMachineSymbolPosition.Shares = position.Shares;

                                        // Open state is derived from broker shares only after the
                                        // entry price has been recorded, so a position is not
                                        // marked closed before its shares are reported.
                                        if (moneyMachineSymbolPosition.Open == true && moneyMachineSymbolPosition.EntryPriceUpdated == true)
                                        {
                                            moneyMachineSymbolPosition.ShortPosition = (moneyMachineSymbolPosition.Shares < 0);
                                            // Zero shares closes the position, and a closed
                                            // position is treated as a manual exit. Example:
                                            // broker shares go from -200 to 0, so Open becomes
                                            // false and ManualExit becomes true.
                                            moneyMachineSymbolPosition.Open = (moneyMachineSymbolPosition.Shares != 0);
                                            moneyMachineSymbolPosition.ManualExit = (moneyMachineSymbolPosition.Open == false);
                                            if (moneyMachineSymbolPosition.ManualExit == true)
                                            {
                                                this._positionsGrid.CloseMoneyMachineExitPositionForms(moneyMachineSymbolPosition.Symbol);
                                                this._robot.AddMoneyMachineMessage(this._account, moneyMachineSymbolPosition.Symbol + " manually exited.");
                                                if (moneyMachineSymbolPosition.UseTradeWave == true)
                                                {
                                                    this._enteringTradeWavePositions.RemoveAll(x => x != null && x.Symbol == moneyMachineSymbolPosition.Symbol);
                                                }
                                            }
                                            // Exit price and time are stamped only once, on the
                                            // first pass that sees the exit. Later passes keep the
                                            // original ExitTime, which the re-entry timeouts count
                                            // from.
                                            if (moneyMachineSymbolPosition.ManualExit == true && moneyMachineSymbolPosition.ExitTime == null)
                                            {
                                                moneyMachineSymbolPosition.ExitPrice = position.Last;
                                                moneyMachineSymbolPosition.ExitTime = GuiEnvironment.GetNowInMarketTimeZone();
                                            }
                                            // A position that is still open has any earlier exit
                                            // data cleared, so AllowPositionReEntry's lookups,
                                            // which require an ExitPrice, do not match it.
                                            if (moneyMachineSymbolPosition.ManualExit == false)
                                            {
                                                moneyMachineSymbolPosition.ExitPrice = null;
                                                moneyMachineSymbolPosition.ExitTime = null;
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // Create new positions
                        if (this._moneyMachineSettings.EntryCutoffTime == null || (this._moneyMachineSettings.EntryCutoffTime != null && GuiEnvironment.GetNowInLocalTimeZone() <= this._moneyMachineSettings.EntryCutoffTime))
                        {
                            // Exactly one entry source runs: price alerts, race data, or ranked
                            // grid rows. When UseAlertsForEntry is on, this pass creates no
                            // entries.
                            if (this._moneyMachineSettings.UsePriceAlertsForEntry == true)
                            {
                                ProcessPriceAlerts("", null);
                            }
                            else
                            {
                                // Entries from ranked grid rows or race data run only when alert
                                // entry is off.
                                if (this._moneyMachineSettings.UseAlertsForEntry == false)
                                {
                                    if (this._moneyMachineSettings.UseRaceForEntry == true)
                                    {
                                        ProcessRaceData();
                                    }
                                    else
                                    {
                                        // Without a config, the sort flag comes from
                                        // _createShortPositions. With a config, it is true unless
                                        // the config contains SHORT_CONFIG_STRING.
                                        List<RowData> tempRowDataList = SortRows(this._mainRows, this._sortColumnInfo, this._config != null ? !this._config.Contains(SHORT_CONFIG_STRING) : !this._createShortPositions);

                                        // symbolRank is the rank of the current row among rows not
                                        // skipped. It gates non-TradeWave entries and is stored,
                                        // plus one, as the TradeWave rank.
                                        int symbolRank = 0;
                                        int skippedPositionCount = 0;
                                        this._robot.AddMoneyMachineMessage(this._account, $"Started Processing {tempRowDataList.Count} rows for entries.");

                                        foreach (RowData rowData in tempRowDataList)
                                        {
                                            string symbol = rowData.GetSymbol();
                                            double lastPrice = rowData.GetPrice();
                                            // The skip count before this row is kept so the rank
                                            // adjustment at the end of the loop can tell whether
                                            // this row was skipped.
                                            int skippedBeforeRow = skippedPositionCount;

                                            // The TradeWave cap counts open TradeWave positions
                                            // only. Entering symbols are not counted here.
                                            int tradeWaveSymbolPositionCount = _moneyMachineSymbolPositions.Count(x => x != null && x.Open == true && x.UseTradeWave == true);
                                            MoneyMachineSymbolPositionClass symbolPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbol);
                                            // Without TradeWave, only the top EntrySymbolPositions
                                            // ranked rows are considered. With TradeWave, rows are
                                            // considered until open TradeWave positions reach
                                            // MaxSymbolPositions.
                                            if ((this._moneyMachineSettings.UseTradeWave == false && symbolRank < this._moneyMachineSettings.EntrySymbolPositions)
                                                || (this._moneyMachineSettings.UseTradeWave == true && tradeWaveSymbolPositionCount < this._moneyMachineSettings.MaxSymbolPositions))
                                            {
                                                if (symbolPosition == null)
                                                {
                                                    // SkipThisExistingPosition can raise
                                                    // skippedPositionCount through the ref. That
                                                    // increase is what keeps a skipped row from taking a
                                                    // rank.
                                                    if (SkipThisExistingPosition(symbol, ref skippedPositionCount) == false)
                                                    {
                                                        bool allowReEntryExceedingMax = false;
                                                        // Re-entry is evaluated even when it ends up
                                                        // allowed, because the call also updates
                                                        // ReEntryBlocked on matching closed positions.
                                                        bool allowReEntry = AllowPositionReEntry(symbol, lastPrice, ref allowReEntryExceedingMax);

                                                        // Counts are taken again here because earlier rows
                                                        // in this loop may have added entering symbols.
                                                        // Symbols being entered count toward the
                                                        // non-TradeWave limit.
                                                        int openSymbolPositionCount = _moneyMachineSymbolPositions.Count(x => x != null && x.Open == true) + _enteringSymbolPositions.Count();
                                                        tradeWaveSymbolPositionCount = _moneyMachineSymbolPositions.Count(x => x != null && x.Open == true && x.UseTradeWave == true);
                                                        // allowReEntryExceedingMax lets a qualifying
                                                        // trailing stop re-entry go past MaxSymbolPositions,
                                                        // but only outside TradeWave mode.
                                                        if ((this._moneyMachineSettings.UseTradeWave == false && (openSymbolPositionCount < this._moneyMachineSettings.MaxSymbolPositions || allowReEntryExceedingMax == true))
                                                            || (this._moneyMachineSettings.UseTradeWave == true && tradeWaveSymbolPositionCount < this._moneyMachineSettings.MaxSymbolPositions))
                                                        {
                                                            // RiskDollars mode divides PositionSize by price,
                                                            // floors it, and makes it at least one share. For
                                                            // example, 1000 at 30 gives 33, and 1000 at 2000
                                                            // gives 1. Shares mode truncates PositionSize, so
                                                            // 100.7 becomes 100. Any other mode gives 0. A last
                                                            // price of zero in RiskDollars mode makes the
                                                            // decimal division throw, and the catch below ends
                                                            // the pass.
                                                            decimal shares = Math.Truncate(this._moneyMachineSettings.PositionSizingMode == GuiEnvironment.MMPositionSizing.RiskDollars ? Math.Max(Math.Floor(this._moneyMachineSettings.PositionSize / (decimal)lastPrice), 1) : (this._moneyMachineSettings.PositionSizingMode == GuiEnvironment.MMPositionSizing.Shares ? this._moneyMachineSettings.PositionSize : 0));
                                                            // An entry also needs no open market order for this
                                                            // size, the symbol not already entering, and no
                                                            // known halt.
                                                            if (allowReEntry == true
                                                                && HasOpenOrder(symbol, this._moneyMachineSettings.UserAccountId, this._moneyMachineSettings.BrokerInternalCode, shares, TradeType.Market) == false
                                                                 && this._enteringSymbolPositions.Contains(symbol) == false
                                                            && this._haltedSymbols.Contains(symbol) == false)
                                                            {
                                                                // Added before the halt/resume request, so later
                                                                // rows and passes see the symbol through the
                                                                // Contains check and the open count above.
                                                                this._enteringSymbolPositions.Add(symbol);
                                                                if (this._moneyMachineSettings.UseTradeWave == true)
                                                                {
                                                                    // An existing TradeWave entry record for the symbol
                                                                    // gets a new rank instead of a duplicate record.
                                                                    TradeWaveSymbolPosition tradeWaveSymbolPosition = _enteringTradeWavePositions.Find((x) => x != null && x.Symbol == symbol);
                                                                    if (tradeWaveSymbolPosition != null)
                                                                    {
                                                                        tradeWaveSymbolPosition.Rank = symbolRank + 1;
                                                                    }
                                                                    else
                                                                    {
                                                                        _enteringTradeWavePositions.Add(new TradeWaveSymbolPosition() { Symbol = symbol, Rank = symbolRank + 1, Entered = false });
                                                                    }
                                                                }

                                                                MarketDataClient.Instance.GetHaltsResumes(symbol, true, hr =>
                                                                {
                                                                });


                                                            }
                                                            else if (this._haltedSymbols.Contains(symbol) == true)
                                                            {
                                                                // A halted symbol is taken out of the entering set
                                                                // so it does not hold a slot toward the
                                                                // open-position limit.
                                                                this._enteringSymbolPositions.RemoveAll(x => x == symbol);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // Every considered row adds one to the rank. Rows that
                                            // already have a position also take a rank.
                                            symbolRank++;
                                            // Subtracts any skips added during this row. For rows
                                            // A, B (skipped) and C, A has rank 0, B leaves the
                                            // rank at 1, and C gets rank 1.
                                            symbolRank -= skippedPositionCount - skippedBeforeRow;
                                        }
                                        this._robot.AddMoneyMachineMessage(this._account, $"Finished Processing {tempRowDataList.Count} rows for entries.");
                                    }
                                }
                            }
                        }
                        
                        // Exactly one exit set runs. TradeWave mode overrides race and the
                        // standard stops.
                        if (this._moneyMachineSettings.UseTradeWave == true)
                        {
                            // Clear Stale Exiting Positions
                            ClearStaleExitingPositions(true);

                            // Process open positions for TradeWave stops
                            List<MoneyMachineSymbolPositionClass> moneyMachineSymbolPositions = _moneyMachineSymbolPositions.FindAll(x => x != null && x.Open == true);
                            // FindAll returns a new list, so the exit handlers can change
                            // _moneyMachineSymbolPositions without breaking this loop.
                            this._robot.AddMoneyMachineMessage(this._account, $"Processing {moneyMachineSymbolPositions.Count} Open Positions for {GlobalDataSettings.TradeWaveLabel} stops.");
                            // Each open position's symbol is passed to the TradeWave exit check
                            // one at a time.
                            foreach (MoneyMachineSymbolPositionClass moneyMachinePosition in moneyMachineSymbolPositions)
                            {
                                ProcessTradeWaveExit(moneyMachinePosition.Symbol);
                            }
                        }
                        else if (this._moneyMachineSettings.UseRaceForEntry == true && this._moneyMachineSettings.UseRaceForExit == true && CheckForAttachedRaceForm() == true)
                        {
                            // Process open positions for Race exits
                            List<MoneyMachineSymbolPositionClass> moneyMachineSymbolPositions = _moneyMachineSymbolPositions.FindAll(x => x != null && x.Open == true);
                            // Race exits run only when race is used for both entry and exit and a
                            // race form is attached. Otherwise the standard stops below apply.
                            this._robot.AddMoneyMachineMessage(this._account, $"Processing {moneyMachineSymbolPositions.Count} Open Positions for Race Exits.");
                            foreach (MoneyMachineSymbolPositionClass moneyMachinePosition in moneyMachineSymbolPositions)
                            {
                                ProcessRaceExit(moneyMachinePosition.Symbol);
                            }
                        }
                        else
                        {
                            // Process open positions for protective stop
                            List<MoneyMachineSymbolPositionClass> moneyMachineSymbolPositions = _moneyMachineSymbolPositions.FindAll(x => x != null && x.Open == true);
                            // Protective stops run before trailing stops, each over its own
                            // snapshot of open positions.
                            this._robot.AddMoneyMachineMessage(this._account, $"Processing {moneyMachineSymbolPositions.Count} Open Positions for Protective stops.");
                            foreach (MoneyMachineSymbolPositionClass moneyMachinePosition in moneyMachineSymbolPositions)
                            {
                                ProcessProtectiveStop(moneyMachinePosition.Symbol);
                            }

                            // Process open positions for trailing stops
                            moneyMachineSymbolPositions = _moneyMachineSymbolPositions.FindAll(x => x != null && x.Open == true);
                            // The open list is taken again, so the count and loop reflect any Open
                            // change the protective stop stage made.
                            this._robot.AddMoneyMachineMessage(this._account, $"Processing {moneyMachineSymbolPositions.Count} Open Positions for Trailing stops.");
                            foreach (MoneyMachineSymbolPositionClass moneyMachinePosition in moneyMachineSymbolPositions)
                            {
                                ProcessTrailingStop(moneyMachinePosition.Symbol);
                            }

                            // Process open positions for time decay exits
                            if (this._moneyMachineSettings.TimeDecayExitAfterMinutes > 0 && (this._moneyMachineSettings.TimeDecayExitRequiredGainPercent > 0 || this._moneyMachineSettings.TimeDecayExitRequiredGainDollars > 0))
                            {
                                // Time decay runs only with a positive age limit and at least one
                                // positive gain requirement, in percent or dollars.
                                moneyMachineSymbolPositions = _moneyMachineSymbolPositions.FindAll(x => x != null && x.Open == true);
                                this._robot.AddMoneyMachineMessage(this._account, $"Processing {moneyMachineSymbolPositions.Count} Open Positions for Time Decay exits.");

                                // With a prompt timeout set, at most one time decay exit is acted
                                // on per prompt interval, and it is the worst performer.
                                if (this._moneyMachineSettings.TimeDecayExitPromptTimeoutSeconds > 0)
                                {
                                    // The throttle uses local DateTime.Now. The first prompt has
                                    // no timestamp, so it is never delayed.
                                    if (this._lastTimeDecayExitPromptShown == null || (this._lastTimeDecayExitPromptShown != null && (DateTime.Now - this._lastTimeDecayExitPromptShown.Value).TotalSeconds >= SLOW_TIME_DECAY_EXIT_PROMPT_DELAY_SECONDS))
                                    {
                                        List<SymbolPostionProfitLoss> profitLossList = new List<SymbolPostionProfitLoss>();
                                        foreach (MoneyMachineSymbolPositionClass moneyMachinePosition in moneyMachineSymbolPositions)
                                        {
                                            // Passing false returns the position's percent gain or
                                            // loss as a candidate without acting on it. Null means
                                            // the position is not a candidate.
                                            decimal? percentGainLoss = ProcessTimeDecayExit(moneyMachinePosition.Symbol, false);
                                            if (percentGainLoss != null)
                                            {
                                                profitLossList.Add(new SymbolPostionProfitLoss() { Symbol = moneyMachinePosition.Symbol, PercentGainLoss = percentGainLoss.Value });
                                            }
                                        }

                                        // The prompt timestamp is set only when a candidate
                                        // exists, so passes with no candidates do not restart the
                                        // delay.
                                        if (profitLossList.Count > 0)
                                        {
                                            this._lastTimeDecayExitPromptShown = DateTime.Now;
                                            // Sorted ascending, so the largest loss comes first.
                                            // With A at -3.2 and B at 1.5, A is processed.
                                            profitLossList = profitLossList.OrderBy(x => x.PercentGainLoss).ToList();
                                            string symbol = profitLossList[0].Symbol;
                                            ProcessTimeDecayExit(symbol, true);
                                        }
                                    }
                                }
                                else
                                {
                                    foreach (MoneyMachineSymbolPositionClass moneyMachinePosition in moneyMachineSymbolPositions)
                                    {
                                        // Without a prompt timeout, every open position gets the
                                        // time decay exit check with action enabled.
                                        ProcessTimeDecayExit(moneyMachinePosition.Symbol, true);
                                    }
                                }
                            }
                        }

                        // Update Chart Data
                        UpdateChartPositionData();

                        // Update Positions Grid Stop Loss Prices
                        UpdatePositionsGridStopLossPrices();
                    }

                    // Clears the guard at the end of the auto trading branch so the next pass can
                    // run the block.
                    _processingData = false;
                }
            }
            catch (Exception ex)
            {
                // The guard is cleared on failure too; without this, one exception would block
                // every later pass.
                _processingData = false;
                TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessDataForAutoTrades", this._account.Broker.Name(), this._moneyMachineSettings);
                if (GuiEnvironment.DevelopmentMode == true && this._robot != null)
                {
                    this._robot.AddMoneyMachineMessage(this._account, ex.ToString());
                }
            }
        }


        /// <summary>
        /// Opens entries from triggered limit alerts that match this session's direction or rule.
        /// It uses the same re-entry, open order, entering and halt checks as the row path. It
        /// catches its own exceptions, so when it is called from ProcessDataForAutoTrades, a
        /// failure here is logged and the outer pass still goes on to exit processing.
        /// </summary>
        private void ProcessPriceAlerts(string type, XmlNode message)
        {
            try
            {
                // Process Symbol Positions Collection
                CheckForSymbolPositionsExitTime();

                // Alerts are acted on only while auto trading runs and before EntryCutoffTime,
                // measured in local time.
                if (this._autoTradingRunning == true)
                {
                    // Process data row changes 
                    if (this._moneyMachineSettings.EntryCutoffTime == null || (this._moneyMachineSettings.EntryCutoffTime != null && GuiEnvironment.GetNowInLocalTimeZone() <= this._moneyMachineSettings.EntryCutoffTime))
                    {
                        // Runs non-managed position processing here as well, so direct calls to
                        // this method get it too.
                        ProcessNonManagedPositions();

                        int skippedPositionCount = 0;
                        // Works on a copy of the global alert list, so the list may change while
                        // this loop runs. Alerts are handled earliest trigger first, and null
                        // trigger times sort first.
                        foreach (LimitAlert limitAlert in GuiEnvironment.LimitAlerts.ToList().OrderBy(x => x.Triggered))
                        {
                            // Only alerts in the TRIGGERED status are considered.
                            if (limitAlert.Status == "TRIGGERED")
                            {
                                // An alert matches if it is ONLY_SHORT in a short session,
                                // ONLY_LONG in a long session, or names this session's rule. The
                                // && in the first clause binds before the ||.
                                if (limitAlert.MoneyMachineStrategy == "ONLY_SHORT" && this._createShortPositions == true ||
                                    (limitAlert.MoneyMachineStrategy == "ONLY_LONG" && this._createShortPositions == false) ||
                                    limitAlert.MoneyMachineStrategy == this._moneyMachineSettings.RuleName)                              
                                {
                                    // The alert needs a price and a trigger time at or after auto
                                    // trading started. It is skipped if any used alert has the
                                    // same TriggerTime.
                                    if (limitAlert.CurrentPrice != null && limitAlert.Triggered != null && this._autoTradingStartTime != null && limitAlert.Triggered >= this._autoTradingStartTime && _alertsUsedForMoneyMachinePositions.Find(x => x.TriggerTime == limitAlert.Triggered) == null)
                                    {
                                        int openPriceAlertSymbolPositionCount = _moneyMachineSymbolPositions.Count(x => x != null && x.Open == true && x.UsePriceAlertForEntry == true);
                                        MoneyMachineSymbolPositionClass symbolPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == limitAlert.Symbol);
                                        // The cap counts only open positions that were entered
                                        // from price alerts. Symbols that already have a tracked
                                        // position, open or closed, are never entered from an
                                        // alert.
                                        if ((this._moneyMachineSettings.UsePriceAlertsForEntry == true && openPriceAlertSymbolPositionCount < this._moneyMachineSettings.MaxSymbolPositions)
                                            && (symbolPosition == null))
                                        {
                                            if (SkipThisExistingPosition(limitAlert.Symbol, ref skippedPositionCount) == false)
                                            {
                                                bool allowReEntryExceedingMax = false;
                                                bool allowReEntry = AllowPositionReEntry(limitAlert.Symbol, (double)limitAlert.CurrentPrice.Value, ref allowReEntryExceedingMax);

                                                openPriceAlertSymbolPositionCount = _moneyMachineSymbolPositions.Count(x => x != null && x.Open == true && x.UsePriceAlertForEntry == true);
                                                // Checked again after the re-entry evaluation. Here
                                                // allowReEntryExceedingMax alone is enough to pass
                                                // the cap.
                                                if ((this._moneyMachineSettings.UsePriceAlertsForEntry == true && openPriceAlertSymbolPositionCount < this._moneyMachineSettings.MaxSymbolPositions) || allowReEntryExceedingMax == true)
                                                {
                                                    // Same sizing rule as the row path, based on the
                                                    // alert's current price. For example, 1000 risk
                                                    // dollars at 12.5 gives 80 shares.
                                                    decimal shares = Math.Truncate(this._moneyMachineSettings.PositionSizingMode == GuiEnvironment.MMPositionSizing.RiskDollars ? Math.Max(Math.Floor(this._moneyMachineSettings.PositionSize / (decimal)limitAlert.CurrentPrice.Value), 1) : (this._moneyMachineSettings.PositionSizingMode == GuiEnvironment.MMPositionSizing.Shares ? this._moneyMachineSettings.PositionSize : 0));
                                                    if (allowReEntry == true 
                                                        && HasOpenOrder(limitAlert.Symbol, this._moneyMachineSettings.UserAccountId, this._moneyMachineSettings.BrokerInternalCode, shares, TradeType.Market) == false
                                                        && this._enteringSymbolPositions.Contains(limitAlert.Symbol) == false
                                                        && this._haltedSymbols.Contains(limitAlert.Symbol) == false)
                                                    {
                                                        // Marks the symbol as entering, so later alerts for
                                                        // it in this loop fail the Contains check.
                                                        this._enteringSymbolPositions.Add(limitAlert.Symbol);
                                                        MarketDataClient.Instance.GetHaltsResumes(limitAlert.Symbol, true, hr =>
                                                        {
                                                        });
                                                    }
                                                    else if (this._haltedSymbols.Contains(limitAlert.Symbol) == true)
                                                    {
                                                        // A halted symbol is taken out of the entering set,
                                                        // so it no longer counts as entering.
                                                        this._enteringSymbolPositions.RemoveAll(x => x == limitAlert.Symbol);
                                                    }
                                                }
                                            }                                               
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs and returns without touching _processingData. The calling pass clears that
                // flag itself.
                TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessPriceAlerts", this._account.Broker.Name(), this._moneyMachineSettings);
                if (GuiEnvironment.DevelopmentMode == true && this._robot != null)
                {
                    this._robot.AddMoneyMachineMessage(this._account, ex.ToString());
                }
            }
        }

    }
}
