/*
 * Implements three ways an automated trading session closes a symbol's position. The first trails
 * a stop price from a fetched indicator response. The second walks the registered top lists for
 * the symbol and then closes the position if it is still open. The third works from time in the
 * position: it prompts the user, tightens a forced stop, or closes outright. Each reads the last
 * price through GetPosition and may check halt/resume status through MarketDataClient before
 * acting. On close each logs a message and calls PlaceOrder only while the market is open. It then
 * stamps exit price and time on the shared position object, adds the holding time to
 * _totalTradeDurationSeconds, and clears Open. Much of the work runs in continuations or
 * callbacks, so the position object and the session's symbol lists (_exitingPositions,
 * _timeDecayExitingPositions, _haltedSymbols) can change after the calling method has returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.TradeWaveClient.Models;
using CyleNia.TIProGUI;
using DalneVia.Clients.MarketData;

namespace EvvoTia
{
    public partial class MoneyMachineSessionClass : TopListRequest.Listener
    {
        /// <summary>
        /// Starts an indicator fetch for the symbol and decides in its continuation whether to
        /// exit. The caller returns as soon as the continuation is scheduled. The exit decision,
        /// stop update and any order all happen later, inside the continuation.
        /// </summary>
        internal void ProcessTradeWaveExit(string symbol, MoneyMachineSymbolPositionClass openSymbolPosition)
        {
            try
            {
                // The last price is captured now, before the fetch. The continuation uses this
                // value both for the stop-cross test and as the recorded exit price, even though
                // it runs later.
                Position position = GetPosition(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode);
                // With no matching position, lastPrice is null. C# lifted comparisons against null
                // are false, so the stop-cross trigger below cannot fire in that case.
                double? lastPrice = position != null ? (double?)position.Last : null;

                // The response supplies FastValue (used for shorts), SlowValue (used for longs),
                // CanExit and the symbol echoed back.
                Task<TradeWaveResponseModel> lastPriceTask = _helpers.GetLastPriceFromSymbol(symbol);
                lastPriceTask.ContinueWith(task =>
                {
                    if (task.IsCompleted)
                    {
                        try
                        {
                            // Re-checked inside the continuation because another exit path may
                            // have cleared Open while the fetch was pending.
                            if (openSymbolPosition.Open)
                            {
                                // Reading Result on a faulted task throws, and that exception is
                                // logged by the catch below.
                                TradeWaveResponseModel tradeWaveResponse = task.Result;
                                // Ratchets an existing stop only when one was already set and
                                // marked updated, and only when the value for the position's side
                                // is present.
                                if ((openSymbolPosition.TradeWaveStopPriceUpdated) && (openSymbolPosition.TradeWaveStopPrice != null) && (((openSymbolPosition.ShortPosition) && (tradeWaveResponse.FastValue != null)) || ((!openSymbolPosition.ShortPosition) && (tradeWaveResponse.SlowValue != null))))
                                {
                                    // Short stops can only move down and long stops only up.
                                    // Example long: stop 10.00 with SlowValue 10.20 becomes 10.20,
                                    // but SlowValue 9.90 leaves 10.00. Example short: stop 20.00
                                    // with FastValue 19.50 becomes 19.50.
                                    openSymbolPosition.TradeWaveStopPrice = (openSymbolPosition.ShortPosition ? Math.Min((double)tradeWaveResponse.FastValue, (double)openSymbolPosition.TradeWaveStopPrice) : Math.Max((double)tradeWaveResponse.SlowValue, (double)openSymbolPosition.TradeWaveStopPrice));
                                }
                                else
                                {
                                    // In every other case the stop is replaced outright by the
                                    // fresh side value, which may itself be null when the response
                                    // lacks it.
                                    openSymbolPosition.TradeWaveStopPrice = (openSymbolPosition.ShortPosition ? tradeWaveResponse.FastValue : tradeWaveResponse.SlowValue);
                                }
                                // Pushes the new stop, possibly null, to the positions grid chart
                                // so the displayed stop follows the ratchet.
                                _positionsGrid.UpdateChartPositionTradeWaveStopPrice(openSymbolPosition, openSymbolPosition.TradeWaveStopPrice, false);
                                // There are two triggers. Before the stop is marked updated, the
                                // response's CanExit decides. After that, the last price must
                                // cross the stop: at or above it for a short, at or below it for a
                                // long. Example long: stop 10.20 and last 10.15 exits. && binds
                                // tighter than ||, so each price test is paired with its side.
                                if (((!openSymbolPosition.TradeWaveStopPriceUpdated) && (tradeWaveResponse.CanExit)) || ((openSymbolPosition.TradeWaveStopPriceUpdated) && ((lastPrice >= openSymbolPosition.TradeWaveStopPrice) && openSymbolPosition.ShortPosition || (lastPrice <= openSymbolPosition.TradeWaveStopPrice) && !openSymbolPosition.ShortPosition)))
                                {
                                    _robot.AddMoneyMachineMessage(_account, "Exiting " + tradeWaveResponse.Symbol + " from " + GlobalDataSettings.TradeWaveLabel + " data.");
                                    // The close is attempted only when the entry fill is recorded,
                                    // no matching order is already open for the absolute share
                                    // count, and the symbol is not already known as halted. If
                                    // Shares is negative for shorts, Math.Abs turns -100 into 100.
                                    if (openSymbolPosition.EntryPriceUpdated && !HasOpenOrder(tradeWaveResponse.Symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares), TradeType.Market) && !_haltedSymbols.Contains(tradeWaveResponse.Symbol))
                                    {
                                        // The callback receives halt/resume entries for the
                                        // symbol, and only the first entry's Type is consulted.
                                        MarketDataClient.Instance.GetHaltsResumes(tradeWaveResponse.Symbol, true, halts =>
                                        {
                                            if (halts.Count() > 0)
                                            {
                                                try
                                                {
                                                    var haltResponse = halts.First().Type;

                                                    // A halted symbol is recorded and announced once.
                                                    // The position stays open, and later calls skip it
                                                    // through the _haltedSymbols check above.
                                                    if (haltResponse == "Halted")
                                                    {
                                                        if (!_haltedSymbols.Contains(tradeWaveResponse.Symbol))
                                                        {
                                                            _robot.AddMoneyMachineMessage(_account, halts.First().Symbol + " " + halts.First().Type);
                                                            _haltedSymbols.Add(tradeWaveResponse.Symbol);
                                                        }
                                                    }
                                                    else
                                                    {

                                                        // Any Type other than "Halted" is treated as
                                                        // tradable, and the close sequence runs.
                                                        _robot.AddMoneyMachineMessage(_account, string.Format("{0} {1} market positon exited with {2} share(s).", tradeWaveResponse.Symbol, (!openSymbolPosition.ShortPosition ? "Long" : "Short"), openSymbolPosition.Shares));
                                                        // Closes any exit prompt window still open for this
                                                        // symbol, so the user cannot act on a position that
                                                        // is being closed here.
                                                        _positionsGrid.CloseMoneyMachineExitPositionForms(symbol);
                                                        // Outside market hours no order is sent, but the
                                                        // position is still stamped and marked closed below.
                                                        if (GuiEnvironment.IsMarketOpenNow())
                                                        {
                                                            PlaceOrder(tradeWaveResponse.Symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));
                                                        }
                                                        // Drops any pending entry record for the symbol so
                                                        // entry tracking does not continue for a position
                                                        // being closed.
                                                        _enteringTradeWavePositions.RemoveAll(x => x != null && x.Symbol == tradeWaveResponse.Symbol);
                                                        // Uses the price captured before the fetch, not a
                                                        // fresh quote.
                                                        openSymbolPosition.ExitPrice = lastPrice;
                                                        openSymbolPosition.ExitTime = GuiEnvironment.GetNowInMarketTimeZone();
                                                        _tradeWaveExitsCount++;
                                                        // MinutesBetweenDates returns minutes, so
                                                        // multiplying by 60 turns them into seconds.
                                                        // Example: 2.5 minutes adds 150 seconds.
                                                        _totalTradeDurationSeconds += GuiEnvironment.MinutesBetweenDates(openSymbolPosition.EntryTime, openSymbolPosition.ExitTime) * 60;
                                                        // A trade counts as a success only by strict price
                                                        // comparison. A short wins when entry is above exit,
                                                        // and a long wins when entry is below exit. Equal
                                                        // prices, or a null exit price under lifted
                                                        // comparison, change neither counter.
                                                        if (openSymbolPosition.ShortPosition && openSymbolPosition.EntryPrice > openSymbolPosition.ExitPrice)
                                                        {
                                                            _shortTradesSuccessCount++;
                                                        }
                                                        else if ((!openSymbolPosition.ShortPosition && openSymbolPosition.EntryPrice < openSymbolPosition.ExitPrice))
                                                        {
                                                            _longTradesSuccessCount++;
                                                        }
                                                        // Clearing Open also stops any later continuation
                                                        // for this position at the Open check above.
                                                        openSymbolPosition.Open = false;
                                                    }
                                                    // Runs after both the halted and the closed
                                                    // outcomes, releasing the symbol so a later pass can
                                                    // try again.
                                                    _exitingPositions.RemoveAll(x => x != null && x.Symbol == symbol);
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Errors inside the halt callback are logged here
                                                    // because the outer catch has already returned by
                                                    // the time the callback runs.
                                                    TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessTradeWaveExit", this._account.Broker.Name(), this._moneyMachineSettings);
                                                    if ((GuiEnvironment.DevelopmentMode) && (this._robot != null))
                                                    {
                                                        this._robot.AddMoneyMachineMessage(this._account, ex.ToString());
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // With no halt data, nothing is closed and the
                                                // symbol is not removed from _exitingPositions in
                                                // this callback.
                                                _robot.AddMoneyMachineMessage(_account, "Get halts/resumes not found in data array");
                                            }
                                        });
                                    }
                                    else if ((!openSymbolPosition.EntryPriceUpdated) && (HasOpenOrder(tradeWaveResponse.Symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares), TradeType.Market)))
                                    {
                                        // No fill has been recorded yet but a matching order is
                                        // open, so that order is cancelled. The side passed is the
                                        // inverse of ShortPosition. The position is then marked
                                        // closed without touching the exit counters or duration.
                                        CancelOpenOrder(openSymbolPosition.Symbol, !openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));
                                        openSymbolPosition.Open = false;
                                        _exitingPositions.RemoveAll(x => x != null && x.Symbol == symbol);
                                    }
                                }
                                else
                                {
                                    // No trigger fired, so the symbol is released from
                                    // _exitingPositions and can be evaluated again on a later
                                    // call.
                                    _exitingPositions.RemoveAll(x => x != null && x.Symbol == symbol);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessTradeWaveExit", this._account.Broker.Name(), this._moneyMachineSettings);
                            if ((GuiEnvironment.DevelopmentMode) && (this._robot != null))
                            {
                                this._robot.AddMoneyMachineMessage(this._account, ex.ToString());
                            }
                        }
                    }
                    else if (task.IsFaulted)
                    {
                        this._robot.AddMoneyMachineMessage(this._account, "Get" + GlobalDataSettings.TradeWaveLabel + ": Error: " + task.Exception?.GetBaseException().Message);
                    }
                });
            }
            catch (Exception ex)
            {
                // This only covers failures before the continuation is scheduled, such as in
                // GetPosition or in starting the fetch.
                TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessTradeWaveExit", this._account.Broker.Name(), this._moneyMachineSettings);
                if ((GuiEnvironment.DevelopmentMode) && (this._robot != null))
                {
                    this._robot.AddMoneyMachineMessage(this._account, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Scans every registered top list for rows carrying this symbol and accumulates raceRank,
        /// volume bounds and rowCount. It then closes the position if it is still open, optionally
        /// after a halt check. Unlike the indicator exit, it updates only the duration total and
        /// not the success or exit counters.
        /// </summary>
        internal void ProcessRaceExit(string symbol, MoneyMachineSymbolPositionClass openSymbolPosition)
        {
            try
            {
                // Stays null until the position lookup after the loop. A null price is then
                // recorded as the exit price.
                double? lastPrice = null;
                // Count the number of rows where this symbol does not have a higher price spike rate than its siblings.
                int raceRank = 0;
                // Track the maximum Volume for the "low" symbols
                int worstVolumeRank = 0;
                // Track the minimum Volume for the "high" symbols
                int bestVolumeRank = int.MaxValue;
                // The number of non-repeated rows.
                int rowCount = 0;
                // Reassigned per list as a deferred LINQ query, so each Count or FirstOrDefault
                // call re-reads the list's rows.
                IEnumerable<CyleNia.MiscSupport.RowData> topListRows;

                // The loop stops early once _exitRequested is set. Values accumulated so far are
                // kept.
                foreach (TopListRequest data in _registeredTopLists)
                {
                    if (this._exitRequested)
                    {
                        break;
                    }

                    // Rows are matched by the symbol field. GetSymbol returns "" for rows without
                    // one, so those never match a real symbol.
                    topListRows = (from r in data.ReadOnlyRowList where CommonAlertFields.GetSymbol(r, "") == symbol select r);
                    if (topListRows.Count() > 0)
                    {
                        var qspTopList = CyleNia.ZenbeLio.Fixml.SIP.QuoteSIP.Instance.ALL_AMERICAN;
                        // Lists whose SIP ids include the ALL_AMERICAN quote feed are ordered by
                        // ascending price. All others are ordered by ascending rank. Missing
                        // values default to 0.0 or 0, so such rows sort first.
                        if ((CyleNia.ZenbeLio.Fixml.FixmlMap.SipIdsFor(data.ListName)).Contains(qspTopList.Id))
                        {
                            topListRows = from r in topListRows orderby CommonAlertFields.GetPrice(r, 0.0) select r;
                        }
                        else
                        {
                            topListRows = from r in topListRows orderby CommonAlertFields.GetRank(r, 0) select r;
                        }

                        // Only settings entries for this topic whose reaction is Exit are
                        // considered. Lists configured for other reactions get a null here and are
                        // skipped by both branches.
                        TopListInfo? currentTopListData = _moneyMachineSettings.TopLists.FirstOrDefault(x => x.Topic == data.TopicName && x.Reaction == (int)AutoTradeReactions.Exit);   // Only topics we use to exit.
                        // Lists whose configured name lacks "Volume" use a single first-row value.
                        // Lists with "Volume" in the name walk every matching row.
                        if (currentTopListData != null && !currentTopListData.Value.ListName.Contains("Volume"))
                        {
                            int tempVolume = 0;

                            if (topListRows.FirstOrDefault() != null)
                            {
                                // In mixed SIP mode, lists fed by the CTA feed are skipped
                                // entirely through continue, before any value is read.
                                if (_moneyMachineSettings.MixedSipMode && data.Deltas.FixmlSip.Id == CyleNia.ZenbeLio.Fixml.SIP.QuoteSIP.Instance.CTA.Id)
                                {
                                    continue;
                                }
                                else if (data.ListName.Contains(" P"))
                                {
                                    // List names containing " P" read the "Last" column.
                                    // int.TryParse leaves tempVolume at 0 when the text is not a
                                    // whole number, so "12.34" yields 0.
                                    int.TryParse(topListRows.FirstOrDefault()["Last"], out tempVolume);

                                    // bestVolumeRank starts at int.MaxValue, so a first value such
                                    // as 500 takes the else branch. There 500 is not below
                                    // worstVolumeRank's starting 0, so nothing changes.
                                    if (tempVolume >= bestVolumeRank)
                                    {
                                        raceRank++;
                                    }
                                    else
                                    {
                                        if (tempVolume < worstVolumeRank)
                                        {
                                            worstVolumeRank = tempVolume;
                                        }
                                    }
                                }
                                else
                                {
                                    // Other lists read the "Vol1d" column, with the same
                                    // whole-number parsing as above.
                                    int.TryParse(topListRows.FirstOrDefault()["Vol1d"], out tempVolume);

                                    // With bestVolumeRank still at int.MaxValue, a parsed 250000
                                    // satisfies this test and adds one to raceRank.
                                    if (tempVolume <= bestVolumeRank)
                                    {
                                        raceRank++;
                                    }
                                    else
                                    {
                                        // A value above the current best becomes the new best.
                                        bestVolumeRank = tempVolume;

                                        // Keeps worstVolumeRank from exceeding the new best by
                                        // resetting it to 0.
                                        if (worstVolumeRank > bestVolumeRank)
                                        {
                                            worstVolumeRank = 0;
                                        }
                                    }
                                }
                            }
                        }
                        else if (currentTopListData != null && currentTopListData.Value.ListName.Contains("Volume"))     // Volume Topic
                        {
                            // Each row's rank is read with a default of 0 when the field is
                            // absent.
                            int tempRating = 0;

                            foreach (CyleNia.MiscSupport.RowData row in topListRows)
                            {
                                tempRating = CommonAlertFields.GetRank(row, 0);

                                //Only count the symbol once through all topics.
                                if (tempRating == 0)
                                {
                                    // rowCount counts only rows whose rank read as 0.
                                    rowCount++;

                                    // Inside this block tempRating is 0, so only the second test
                                    // can hold. It sets raceRank to 1 when raceRank is still 0.
                                    if ((raceRank == 0) && ((tempRating > 0) && (tempRating - 1 == raceRank))
                                        || ((tempRating <= 0) && (raceRank == 0)))
                                    {
                                        //Volume favorite.
                                        raceRank = (tempRating > 0) ? tempRating : 1;
                                    }
                                    //As long as the Price spike asset is not greater than the Volume favorite.
                                    else if ((tempRating > 0) && (raceRank > 0) && (raceRank > tempRating - 1))
                                    {
                                        // Elect the Volume favorite over its sibling.
                                        raceRank = tempRating - 1;
                                    }
                                }
                            }
                        }
                    }
                }   // End of foreach

                // The last price is read after the scan, so it reflects the position at decision
                // time rather than at the start of the call.
                Position position = GetPosition(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode);
                lastPrice = position != null ? (double?)position.Last : null;

                // A position already closed by another path is left alone, and only its
                // _exitingPositions entry is cleared below.
                if (openSymbolPosition.Open)
                {
                    // With halt checking on, the close waits for the halt callback. Without it,
                    // the close happens immediately in this call.
                    if (this._moneyMachineSettings.UseMarketHalts)
                    {
                        MarketDataClient.Instance.GetHaltsResumes(symbol, true, halts =>
                        {
                            if (halts.Count() > 0)
                            {
                                try
                                {
                                    var haltResponse = halts.First().Type;

                                    // A halted symbol is recorded and announced once, and the
                                    // position stays open.
                                    if (haltResponse == "Halted")
                                    {
                                        if (!_haltedSymbols.Contains(symbol))
                                        {
                                            _robot.AddMoneyMachineMessage(_account, halts.First().Symbol + " " + halts.First().Type);
                                            _haltedSymbols.Add(symbol);
                                        }
                                    }
                                    else if (openSymbolPosition.Open)
                                    {
                                        _robot.AddMoneyMachineMessage(_account, string.Format("{0} {1} market position exited on Race Ranking with {2} share(s).", symbol, (!openSymbolPosition.ShortPosition ? "Long" : "Short"), openSymbolPosition.Shares));
                                        _positionsGrid.CloseMoneyMachineExitPositionForms(symbol);  // Close Exit Position form if present.

                                        // Outside market hours no order is sent, but the position
                                        // is still stamped closed.
                                        if (GuiEnvironment.IsMarketOpenNow())
                                        {
                                            PlaceOrder(symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));
                                        }

                                        // ExitPrice may be null when no position was found.
                                        openSymbolPosition.ExitPrice = lastPrice;
                                        openSymbolPosition.ExitTime = GuiEnvironment.GetNowInMarketTimeZone();
                                        _totalTradeDurationSeconds += GuiEnvironment.MinutesBetweenDates(openSymbolPosition.EntryTime, openSymbolPosition.ExitTime) * 60;

                                        openSymbolPosition.Open = false;
                                    }

                                    // Releases the symbol inside the callback after either
                                    // outcome.
                                    _exitingPositions.RemoveAll(x => x != null && x.Symbol == symbol);
                                }
                                catch (Exception ex)
                                {
                                    TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessRaceExit", this._account.Broker.Name(), this._moneyMachineSettings);
                                    if ((GuiEnvironment.DevelopmentMode) && (this._robot != null))
                                    {
                                        this._robot.AddMoneyMachineMessage(this._account, ex.ToString());
                                    }
                                }
                            }
                            else
                            {
                                // With no halt data the position stays open. The symbol is still
                                // released by the line after the if block below.
                                _robot.AddMoneyMachineMessage(_account, "Get halts/resumes not found in data array");
                            }
                        });
                    }
                    else 
                    {
                        // This is the same close sequence as the halt branch, run immediately with
                        // no halt lookup.
                        _robot.AddMoneyMachineMessage(_account, string.Format("{0} {1} market position exited on Race Ranking with {2} share(s).", symbol, (!openSymbolPosition.ShortPosition ? "Long" : "Short"), openSymbolPosition.Shares));
                        _positionsGrid.CloseMoneyMachineExitPositionForms(symbol);  // Close Exit Position form if present.

                        if (GuiEnvironment.IsMarketOpenNow())
                        {
                            PlaceOrder(symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));
                        }

                        openSymbolPosition.ExitPrice = lastPrice;
                        openSymbolPosition.ExitTime = GuiEnvironment.GetNowInMarketTimeZone();
                        _totalTradeDurationSeconds += GuiEnvironment.MinutesBetweenDates(openSymbolPosition.EntryTime, openSymbolPosition.ExitTime) * 60;

                        openSymbolPosition.Open = false;
                    }
                }

                // Runs synchronously whatever happened above, including while a halt callback is
                // still pending. The symbol therefore leaves _exitingPositions before that
                // callback has decided anything.
                _exitingPositions.RemoveAll(x => x != null && x.Symbol == symbol);
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessRaceExit", this._account.Broker.Name(), this._moneyMachineSettings);
                if ((GuiEnvironment.DevelopmentMode) && (this._robot != null))
                {
                    this._robot.AddMoneyMachineMessage(this._account, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Acts on a position held too long. Depending on settings it shows an exit prompt with
        /// stay, tighten and exit callbacks, tightens the forced stop at once, or closes at once.
        /// The prompt path dereferences openSymbolPosition and percentGainLoss.Value, so both must
        /// be non-null when exitPrompt is true and the prompt timeout is positive. Every action
        /// ends by removing the symbol from _timeDecayExitingPositions.
        /// </summary>
        internal void ProcessTimeDecayExit(string symbol, MoneyMachineSymbolPositionClass openSymbolPosition, bool exitPrompt, decimal? percentGainLoss)
        {
            try
            {
                Position position = GetPosition(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode);
                // Captured once here. This value becomes ExitPrice even when the user answers a
                // prompt much later.
                double? lastPrice = position != null ? (double?)position.Last : null;
                // A null position gives 0 minutes. Otherwise this is the time from entry to now in
                // the market time zone, later truncated to whole minutes for the prompt.
                double totalMinutesInPosition = openSymbolPosition != null ? GuiEnvironment.MinutesBetweenDates(openSymbolPosition.EntryTime, GuiEnvironment.GetNowInMarketTimeZone()) : 0;

                // With halt checking on, all the decisions below happen inside the halt callback
                // and only when the symbol is not halted.
                if (this._moneyMachineSettings.UseMarketHalts)
                {
                    MarketDataClient.Instance.GetHaltsResumes(symbol, true, halts =>
                    {
                        if (halts.Count() > 0)
                        {
                            try
                            {
                                var haltResponse = halts.First().Type;

                                // A halted symbol is recorded and announced once. No action runs,
                                // so the symbol stays in _timeDecayExitingPositions.
                                if (haltResponse == "Halted")
                                {
                                    if (!_haltedSymbols.Contains(symbol))
                                    {
                                        _robot.AddMoneyMachineMessage(_account, halts.First().Symbol + " " + halts.First().Type);
                                        _haltedSymbols.Add(symbol);
                                    }
                                }
                                else
                                {
                                    // Keeps the position but stamps when the user chose to stay,
                                    // then releases the symbol.
                                    Action stayInPositionAction = () =>
                                    {
                                        if ((openSymbolPosition != null) && (openSymbolPosition.Open))
                                        {
                                            openSymbolPosition.TimeDecayExitStayInPositionRespondedTime = GuiEnvironment.GetNowInMarketTimeZone();
                                        }

                                        _timeDecayExitingPositions.Remove(symbol);  
                                    };

                                    // Moves the forced stop halfway toward the current last price.
                                    // Example long: last 50 with stop 46 gives 50 - (50 - 46) / 2
                                    // = 48. Example short: last 50 with stop 54 gives 50 + (54 -
                                    // 50) / 2 = 52. The arithmetic is done in decimal and stored
                                    // back as double.
                                    Action tightenStopAction = () =>
                                    {
                                        _robot.AddMoneyMachineMessage(_account, symbol + " tightening Stop by 50% on Time Decay.");
                                        Position p = GetPosition(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode);

                                        // Without an open position, an existing forced stop and a
                                        // found position, only the message is logged, but the
                                        // symbol is still released below.
                                        if (openSymbolPosition != null && openSymbolPosition.Open)
                                        {
                                            if ((openSymbolPosition.ForcedStopPrice.HasValue) && (p != null))
                                            {
                                                if (openSymbolPosition.ShortPosition)
                                                {
                                                    openSymbolPosition.ForcedStopPrice = (double)(p.Last + (((decimal)openSymbolPosition.ForcedStopPrice.Value - p.Last) / 2));
                                                }
                                                else
                                                {
                                                    openSymbolPosition.ForcedStopPrice = (double)(p.Last - ((p.Last - (decimal)openSymbolPosition.ForcedStopPrice.Value) / 2));
                                                }

                                                // Marks the stop as tightened. This flag is also
                                                // passed to the prompt form on later calls.
                                                openSymbolPosition.ForcedStopPriceUpdated = true;
                                                openSymbolPosition.TimeDecayExitStayInPositionRespondedTime = GuiEnvironment.GetNowInMarketTimeZone();
                                            }
                                        }
                                 
                                        // Released in every case, so a later check can raise time
                                        // decay handling again.
                                        _timeDecayExitingPositions.Remove(symbol);  
                                    };

                                    // A positive prompt timeout means either a prompt or an
                                    // immediate tighten. Zero or a negative value closes the
                                    // position outright.
                                    if (_moneyMachineSettings.TimeDecayExitPromptTimeoutSeconds > 0)
                                    {
                                        // When halt checking is on and exitPrompt is false, the
                                        // stop is tightened instead, which also releases the
                                        // symbol from _timeDecayExitingPositions.
                                        if (exitPrompt) // Alert the user via window to exit their position (Non MI mode)
                                        {
                                            // Fresh lookup for the unrealized profit shown in the
                                            // prompt. A missing position or a missing profit value
                                            // shows 0.
                                            Position p = GetPosition(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode);

                                            // Passes the side (true for long), share count, whole
                                            // minutes held, percent gain/loss, unrealized profit,
                                            // timeout, then the exit, stay and tighten callbacks,
                                            // and whether the stop has already been tightened.
                                            _positionsGrid.ShowMoneyMachineExitPositionForm(symbol, !openSymbolPosition.ShortPosition, openSymbolPosition.Shares, (int)totalMinutesInPosition, percentGainLoss.Value, p != null ? p.UnrealizedProfit.GetValueOrDefault() : 0, _moneyMachineSettings.TimeDecayExitPromptTimeoutSeconds, 
                                                () =>
                                                {
                                                    // Exit position on "Time Decay" logic.
                                                    if ((openSymbolPosition != null) && (openSymbolPosition.Open))
                                                    {
                                                        // The exit callback re-checks Open because the
                                                        // prompt can be answered after another path has
                                                        // closed the position.
                                                        _robot.AddMoneyMachineMessage(_account, string.Format("{0} {1} market position exited on Time Decay with {2} share(s).", symbol, (!openSymbolPosition.ShortPosition ? "Long" : "Short"), openSymbolPosition.Shares));

                                                        if (GuiEnvironment.IsMarketOpenNow())
                                                        {
                                                            PlaceOrder(symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));
                                                        }

                                                        openSymbolPosition.ExitPrice = lastPrice;
                                                        openSymbolPosition.ExitTime = GuiEnvironment.GetNowInMarketTimeZone();
                                                        openSymbolPosition.Open = false;
                                                        // TimeDecayExit marks how the position was closed,
                                                        // and the stay response time is cleared because the
                                                        // position is no longer held.
                                                        openSymbolPosition.TimeDecayExit = true;
                                                        openSymbolPosition.TimeDecayExitStayInPositionRespondedTime = null;

                                                        _totalTradeDurationSeconds += GuiEnvironment.MinutesBetweenDates(openSymbolPosition.EntryTime, openSymbolPosition.ExitTime) * 60;
                                                    }

                                                    // Released whether or not a close happened, which
                                                    // ends this symbol's time decay handling for now.
                                                    _timeDecayExitingPositions.Remove(symbol);  
                                                },
                                                stayInPositionAction,
                                                tightenStopAction, openSymbolPosition.ForcedStopPriceUpdated);
                                        }
                                        else    // Won't exit position until Timeout logic is used afterwards.
                                        {
                                            // No prompt is shown, and the stop is tightened
                                            // straight away.
                                            tightenStopAction.Invoke();
                                        }
                                    }
                                    else
                                    {
                                        // Built and invoked at once, so with no prompt timeout the
                                        // position closes inside this callback without user input.
                                        Action p = () =>
                                        {
                                            // Exit position on "Time Decay" logic.
                                            if ((openSymbolPosition != null) && (openSymbolPosition.Open))
                                            {
                                                _robot.AddMoneyMachineMessage(_account, string.Format("{0} {1} market position exited on Time Decay with {2} share(s).", symbol, (!openSymbolPosition.ShortPosition ? "Long" : "Short"), openSymbolPosition.Shares));

                                                if (GuiEnvironment.IsMarketOpenNow())
                                                {
                                                    PlaceOrder(symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));
                                                }

                                                openSymbolPosition.ExitPrice = lastPrice;
                                                openSymbolPosition.ExitTime = GuiEnvironment.GetNowInMarketTimeZone();
                                                openSymbolPosition.Open = false;
                                                openSymbolPosition.TimeDecayExit = true;
                                                openSymbolPosition.TimeDecayExitStayInPositionRespondedTime = null;

                                                _totalTradeDurationSeconds += GuiEnvironment.MinutesBetweenDates(openSymbolPosition.EntryTime, openSymbolPosition.ExitTime) * 60;
                                            }

                                            _timeDecayExitingPositions.Remove(symbol);  
                                        };

                                        p();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Logs failures raised inside the halt callback. The outer catch
                                // cannot see these because it has already returned.
                                TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessTimeDecayExit", this._account.Broker.Name(), this._moneyMachineSettings);
                                if ((GuiEnvironment.DevelopmentMode) && (this._robot != null))
                                {
                                    this._robot.AddMoneyMachineMessage(this._account, ex.ToString());
                                }
                            }
                        }
                        else
                        {
                            // With no halt data nothing runs and the symbol stays in
                            // _timeDecayExitingPositions.
                            _robot.AddMoneyMachineMessage(_account, "Get halts/resumes not found in data array");
                        }
                    });
                }
                else
                {
                    // This branch mirrors the halt-checked one, but everything runs immediately
                    // within this call instead of in a callback.
                    Action stayInPositionAction = () =>
                    {
                        if ((openSymbolPosition != null) && (openSymbolPosition.Open))
                        {
                            openSymbolPosition.TimeDecayExitStayInPositionRespondedTime = GuiEnvironment.GetNowInMarketTimeZone();
                        }

                        _timeDecayExitingPositions.Remove(symbol);
                    };

                    // The same halving rule applies. Example long: last 20 with stop 18 becomes
                    // 19.
                    Action tightenStopAction = () =>
                    {
                        _robot.AddMoneyMachineMessage(_account, symbol + " tightening Stop by 50% on Time Decay.");
                        Position p = GetPosition(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode);

                        if (openSymbolPosition != null && openSymbolPosition.Open)
                        {
                            if ((openSymbolPosition.ForcedStopPrice.HasValue) && (p != null))
                            {
                                if (openSymbolPosition.ShortPosition)
                                {
                                    // Short: the stop sits above the last price and moves down by
                                    // half the gap.
                                    openSymbolPosition.ForcedStopPrice = (double)(p.Last + (((decimal)openSymbolPosition.ForcedStopPrice.Value - p.Last) / 2));
                                }
                                else
                                {
                                    // Long: the stop sits below the last price and moves up by
                                    // half the gap.
                                    openSymbolPosition.ForcedStopPrice = (double)(p.Last - ((p.Last - (decimal)openSymbolPosition.ForcedStopPrice.Value) / 2));
                                }

                                openSymbolPosition.ForcedStopPriceUpdated = true;
                                openSymbolPosition.TimeDecayExitStayInPositionRespondedTime = GuiEnvironment.GetNowInMarketTimeZone();
                            }
                        }

                        _timeDecayExitingPositions.Remove(symbol);
                    };

                    // A positive timeout leads to a prompt or an immediate tighten. Otherwise the
                    // position is closed below.
                    if (_moneyMachineSettings.TimeDecayExitPromptTimeoutSeconds > 0)
                    {
                        if (exitPrompt) // Alert the user via window to exit their position (Non MI mode)
                        {
                            Position p = GetPosition(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode);

                            // The arguments are the same as in the halt-checked prompt.
                            // percentGainLoss.Value throws if it is null, and the outer catch logs
                            // it.
                            _positionsGrid.ShowMoneyMachineExitPositionForm(symbol, !openSymbolPosition.ShortPosition, openSymbolPosition.Shares, (int)totalMinutesInPosition, percentGainLoss.Value, p != null ? p.UnrealizedProfit.GetValueOrDefault() : 0, _moneyMachineSettings.TimeDecayExitPromptTimeoutSeconds,
                                () =>
                                {
                                    // Exit position on "Time Decay" logic.
                                    if ((openSymbolPosition != null) && (openSymbolPosition.Open))
                                    {
                                        // The prompt's exit callback re-checks Open before
                                        // closing, because another path may have closed the
                                        // position first.
                                        _robot.AddMoneyMachineMessage(_account, string.Format("{0} {1} market position exited on Time Decay with {2} share(s).", symbol, (!openSymbolPosition.ShortPosition ? "Long" : "Short"), openSymbolPosition.Shares));

                                        if (GuiEnvironment.IsMarketOpenNow())
                                        {
                                            // No order is sent outside market hours, but the
                                            // fields below are still set.
                                            PlaceOrder(symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));
                                        }

                                        openSymbolPosition.ExitPrice = lastPrice;
                                        openSymbolPosition.ExitTime = GuiEnvironment.GetNowInMarketTimeZone();
                                        openSymbolPosition.Open = false;
                                        openSymbolPosition.TimeDecayExit = true;
                                        openSymbolPosition.TimeDecayExitStayInPositionRespondedTime = null;

                                        // Adds the holding time in seconds using the ExitTime just
                                        // stamped.
                                        _totalTradeDurationSeconds += GuiEnvironment.MinutesBetweenDates(openSymbolPosition.EntryTime, openSymbolPosition.ExitTime) * 60;
                                    }

                                    // Released even when the position was already closed.
                                    _timeDecayExitingPositions.Remove(symbol);  
                                },
                                stayInPositionAction,
                                tightenStopAction, openSymbolPosition.ForcedStopPriceUpdated);
                        }
                        else    // Won't exit position until Timeout logic is used afterwards.
                        {
                            // Tightens at once instead of prompting, and that action also releases
                            // the symbol.
                            tightenStopAction.Invoke();
                        }
                    }
                    else
                    {
                        // Closes with no prompt and no halt check, marking TimeDecayExit.
                        Action p = () =>
                        {
                            // Exit position on "Time Decay" logic.
                            if ((openSymbolPosition != null) && (openSymbolPosition.Open))
                            {
                                _robot.AddMoneyMachineMessage(_account, string.Format("{0} {1} market position exited on Time Decay with {2} share(s).", symbol, (!openSymbolPosition.ShortPosition ? "Long" : "Short"), openSymbolPosition.Shares));

                                if (GuiEnvironment.IsMarketOpenNow())
                                {
                                    PlaceOrder(symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));
                                }

                                openSymbolPosition.ExitPrice = lastPrice;
                                openSymbolPosition.ExitTime = GuiEnvironment.GetNowInMarketTimeZone();
                                openSymbolPosition.Open = false;
                                openSymbolPosition.TimeDecayExit = true;
                                openSymbolPosition.TimeDecayExitStayInPositionRespondedTime = null;

                                _totalTradeDurationSeconds += GuiEnvironment.MinutesBetweenDates(openSymbolPosition.EntryTime, openSymbolPosition.ExitTime) * 60;
                            }

                            // Released after the close so later checks start from a clean state.
                            _timeDecayExitingPositions.Remove(symbol);  
                        };

                        p();
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures anywhere in the synchronous path, including the prompt setup and
                // the immediate close.
                TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessTimeDecayExit", this._account.Broker.Name(), this._moneyMachineSettings);
                if ((GuiEnvironment.DevelopmentMode) && (this._robot != null))
                {
                    this._robot.AddMoneyMachineMessage(this._account, ex.ToString());
                }
            }
        }
    }
}
