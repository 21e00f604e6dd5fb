/*
 * Handles per-symbol events for the trading session: three entry triggers (price alert, streaming
 * alert, race) and three exit or reversal triggers (protective stop, trailing stop, trade wave),
 * each working on the shared _moneyMachineSymbolPositions list. Every handler first asks
 * WebApiGetHaltResumeForSymbol for the symbol's halt status and reads only the first record; a
 * "Halted" record is reported once per symbol through _haltedSymbols. Entry handlers check an
 * open-position cap for their own entry kind, create the position and its top-list data feed, and
 * then drop the symbol from _enteringSymbolPositions. Exit handlers place orders only while the
 * market is open, book exit price, time, duration and profit into session counters, and then
 * either reverse or close the position and clear its _exitingPositions entry. Exceptions inside
 * each handler are logged through TILogger and, in development mode, also shown as a session
 * message.
 */
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using DalneVia.Clients;
using DalneVia.Clients.MarketData;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI;
using WeifenLuo.WinFormsUI.Docking;
using DoublePoint = System.Drawing.PointF;
using System.Net.WebSockets;
using System.Data.SqlClient;
using static EvvoTia.MoneyMachineForms.MoneyMachineExitPositionForm;

namespace EvvoTia
{
    public partial class MoneyMachineSessionClass :  TopListRequest.Listener
    {
        /// <summary>
        /// Opens a position when a price alert fires, unless the symbol is halted or the
        /// price-alert cap is reached. The halt lookup sits outside the try, so any exception it
        /// raises goes to the caller rather than to TILogger.
        /// </summary>
        private void ProcessPriceAlert(AlertMessage limitAlert)
        {
            int openPriceAlertSymbolPositionCount;
            bool allowReEntryExceedingMax = false;
            decimal shares = 0;
            var getHaltResumeForSymbolResult = _robot.WebApiGetHaltResumeForSymbol(_account, limitAlert.Symbol);
            // With an empty Data array nothing is entered, and the symbol stays in
            // _enteringSymbolPositions because every removal happens inside this branch.
            if (getHaltResumeForSymbolResult.Data.Count() > 0)
            {                
                try
                {
                    // Only the first halt/resume record decides the outcome; any later records are
                    // ignored.
                    if (getHaltResumeForSymbolResult.Data.First().Type == "Halted")
                    {
                        // _haltedSymbols makes the halt message appear once per symbol, while
                        // later alerts for that symbol still remove it from the entering list
                        // without a message.
                        if (!_haltedSymbols.Contains(limitAlert.Symbol))
                        {
                            _robot.AddMoneyMachineMessage(_account, getHaltResumeForSymbolResult.Data.First().Symbol + " " + getHaltResumeForSymbolResult.Data.First().Type);
                            _haltedSymbols.Add(limitAlert.Symbol);
                        }
                        // RemoveAll drops every copy of the symbol, so duplicates in the list do
                        // not survive.
                        _enteringSymbolPositions.RemoveAll(x => x == limitAlert.Symbol);
                    }
                    else
                    {
                        // Only open, non-null positions that entered through a price alert are
                        // counted, so positions opened by streaming alerts or the race do not use
                        // up this cap.
                        openPriceAlertSymbolPositionCount = _moneyMachineSymbolPositions.Count(x => x != null && x.Open && x.UsePriceAlertForEntry);
                        // Despite its name, this holds the symbol's index in
                        // _enteringSymbolPositions, or -1 when it is absent. The test below passes
                        // only at index 0. With the list [AAA, BBB], AAA can enter; BBB gets 1, is
                        // skipped, and is still removed further down.
                        int enteringSymbolPositionCount = _enteringSymbolPositions.FindIndex(x => x != null && x == limitAlert.Symbol);
                        // allowReEntryExceedingMax stays false as set above. Entry therefore needs
                        // fewer open price-alert positions than MaxSymbolPositions and the symbol
                        // at index 0. With a max of 3 and 3 such positions open, entry is refused.
                        if ((openPriceAlertSymbolPositionCount < _moneyMachineSettings.MaxSymbolPositions && enteringSymbolPositionCount == 0) || allowReEntryExceedingMax)
                        {
                            _robot.AddMoneyMachineMessage(_account, "Entering " + limitAlert.Symbol + " from Price Alert Trigger.");
                            // The alert's symbol and Triggered value are recorded before the
                            // position is created, so the record remains even if
                            // CreateSymbolPosition throws.
                            _alertsUsedForMoneyMachinePositions.Add(new AlertUsedForMoneyMachinePosition()
                            {
                                Symbol = limitAlert.Symbol,
                                Triggered = limitAlert.Triggered,
                            });
                            // The decimal CurrentPrice is cast to double for both calls. The
                            // position is created before its data feed, so a throw here skips the
                            // feed and leaves the symbol in the entering list.
                            CreateSymbolPosition(limitAlert.Symbol, 0, shares, (double)limitAlert.CurrentPrice, _moneyMachineSettings.UseTradeWave);
                            CreateSymbolTopListDataFeed(limitAlert.Symbol, (double)limitAlert.CurrentPrice);
                        }
                        // Runs whether or not an entry happened, so a symbol skipped by the cap or
                        // the index test also leaves the entering list.
                        _enteringSymbolPositions.RemoveAll(x => x == limitAlert.Symbol);
                    }
                }
                catch (Exception ex)
                {
                    // Logs the message, exception, method name, broker name and settings. Only in
                    // development mode is the full exception text also shown to the user.
                    TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessPriceAlert", _account.Broker.Name(), _moneyMachineSettings);
                    if (GuiEnvironment.DevelopmentMode && _robot != null)
                    {
                        _robot.AddMoneyMachineMessage(_account, ex.ToString());
                    }
                }
            }
            else
            {
                // Shown on every call that gets an empty halt array. No position is created or
                // removed.
                _robot.AddMoneyMachineMessage(_account, "Get halts/resumes not found in data array");
            }
        }

        /// <summary>
        /// Follows the same flow as ProcessPriceAlert, but the price comes in as a double and no
        /// alert record is kept.
        /// </summary>
        private void ProcessStreamingAlertsData(string alertSymbol, double alertPrice)
        {
            int openAlertSymbolPositionCount;
            bool allowReEntryExceedingMax = false;
            decimal shares = 0;
            // The halt lookup is outside the try here too, so its exceptions reach the caller.
            var getHaltResumeForSymbolResult = _robot.WebApiGetHaltResumeForSymbol(_account, alertSymbol);
            if (getHaltResumeForSymbolResult.Data.Count() > 0)
            {
                try
                {
                    if (getHaltResumeForSymbolResult.Data.First().Type == "Halted")
                    {
                        if (!_haltedSymbols.Contains(alertSymbol))
                        {
                            _robot.AddMoneyMachineMessage(_account, getHaltResumeForSymbolResult.Data.First().Symbol + " " + getHaltResumeForSymbolResult.Data.First().Type);
                            _haltedSymbols.Add(alertSymbol);
                        }
                        _enteringSymbolPositions.RemoveAll(x => x == alertSymbol);
                    }
                    else
                    {
                        // The cap counts only open positions flagged UseAlertForEntry, so it is
                        // separate from the price-alert and race caps.
                        openAlertSymbolPositionCount = _moneyMachineSymbolPositions.Count(x => x != null && x.Open && x.UseAlertForEntry);
                        // Holds an index, not a count: entry passes only when the symbol is first
                        // in _enteringSymbolPositions, and an absent symbol gets -1.
                        int enteringSymbolPositionCount = _enteringSymbolPositions.FindIndex(x => x != null && x == alertSymbol);
                        if ((openAlertSymbolPositionCount < _moneyMachineSettings.MaxSymbolPositions && enteringSymbolPositionCount == 0) || allowReEntryExceedingMax)
                        {
                            _robot.AddMoneyMachineMessage(_account, "Entering " + alertSymbol + " from Alert.");
                            // Unlike the price-alert path, no AlertUsedForMoneyMachinePosition is
                            // stored before the position is created.
                            CreateSymbolPosition(alertSymbol, 0, shares, alertPrice, _moneyMachineSettings.UseTradeWave);
                            CreateSymbolTopListDataFeed(alertSymbol, alertPrice);
                        }
                        // Also runs when the cap or the index test blocked the entry.
                        _enteringSymbolPositions.RemoveAll(x => x == alertSymbol);
                    }
                }
                catch (Exception ex)
                {
                    TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessStreamingAlertsData", _account.Broker.Name(), _moneyMachineSettings);
                    if (GuiEnvironment.DevelopmentMode && _robot != null)
                    {
                        _robot.AddMoneyMachineMessage(_account, ex.ToString());
                    }
                }
            }
            else
            {
                _robot.AddMoneyMachineMessage(_account, "Get halts/resumes not found in data array");
            }
        }

        /// <summary>
        /// Race entries are capped only by the number of open race positions; no
        /// _enteringSymbolPositions index check is made.
        /// </summary>
        private void ProcessRaceData(string symbol, double lastPrice, int idx)
        {
            int openRaceSymbolPositionCount;
            bool allowReEntryExceedingMax = false;
            decimal shares = 0;
            var getHaltResumeForSymbolResult = _robot.WebApiGetHaltResumeForSymbol(_account, symbol);
            if (getHaltResumeForSymbolResult.Data.Count() > 0)
            {
                try
                {
                    if (getHaltResumeForSymbolResult.Data.First().Type == "Halted")
                    {
                        if (!_haltedSymbols.Contains(symbol))
                        {
                            _robot.AddMoneyMachineMessage(_account, getHaltResumeForSymbolResult.Data.First().Symbol + " " + getHaltResumeForSymbolResult.Data.First().Type);
                            _haltedSymbols.Add(symbol);
                        }
                        _enteringSymbolPositions.RemoveAll(x => x == symbol);
                    }
                    else
                    {
                        // Only open positions flagged UseRaceForEntry count toward
                        // MaxSymbolPositions on this path.
                        openRaceSymbolPositionCount = _moneyMachineSymbolPositions.Count(x => x != null && x.Open && x.UseRaceForEntry);
                        // Without an index test, a symbol can enter here even when it is absent
                        // from _enteringSymbolPositions.
                        if (openRaceSymbolPositionCount < _moneyMachineSettings.MaxSymbolPositions || allowReEntryExceedingMax)
                        {
                            _robot.AddMoneyMachineMessage(_account, "Entering " + symbol + " from Race.");
                            // Adds one to idx, so idx 0 becomes 1; the other entry paths pass 0 in
                            // this argument.
                            int count = idx + 1;
                            CreateSymbolPosition(symbol, count, shares, lastPrice, _moneyMachineSettings.UseTradeWave);
                            CreateSymbolTopListDataFeed(symbol, lastPrice);
                        }
                        // The removal also covers a symbol refused by the race cap.
                        _enteringSymbolPositions.RemoveAll(x => x == symbol);
                    }
                }
                catch (Exception ex)
                {
                    TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessRaceData", _account.Broker.Name(), _moneyMachineSettings);
                    if (GuiEnvironment.DevelopmentMode && _robot != null)
                    {
                        _robot.AddMoneyMachineMessage(_account, ex.ToString());
                    }
                }
            }
            else
            {
                _robot.AddMoneyMachineMessage(_account, "Get halts/resumes not found in data array");
            }
        }

        /// <summary>
        /// Exits, or reverses, the open position for a symbol whose protective stop fired, and
        /// updates the protective-stop count, profit and duration totals.
        /// </summary>
        private void ProcessProtectiveStop(string symbol, double? lastPrice)
        {
            var getHaltResumeForSymbolResult = _robot.WebApiGetHaltResumeForSymbol(_account, symbol);
            if (getHaltResumeForSymbolResult.Data.Count() > 0)
            {
                try
                {
                    // For a halted symbol, or with no last price, no exit order is placed and the
                    // position stays open. Execution then falls through to clear _exitingPositions
                    // below.
                    if (getHaltResumeForSymbolResult.Data.First().Type == "Halted")
                    {
                        if (!_haltedSymbols.Contains(symbol))
                        {
                            _robot.AddMoneyMachineMessage(_account, getHaltResumeForSymbolResult.Data.First().Symbol + " " + getHaltResumeForSymbolResult.Data.First().Type);
                            _haltedSymbols.Add(symbol);
                        }
                    }
                    else if (lastPrice == null)
                    {
                        _robot.AddMoneyMachineMessage(_account, symbol + " Last Price is null.");
                    }
                    else
                    {
                        // FirstOrDefault returns null when no open position matches. The
                        // dereference on the next line then throws, the catch logs it, and the
                        // _exitingPositions entry stays because its removal comes later in the
                        // try.
                        MoneyMachineSymbolPositionClass openSymbolPosition = _moneyMachineSymbolPositions.FirstOrDefault(x => x != null && x.Symbol == symbol && x.Open);
                        _robot.AddMoneyMachineMessage(_account, $"{symbol}" + (openSymbolPosition.ShortPosition == false ? " Long" : " Short") + " market position exited on Protective Stop with " + openSymbolPosition.Shares + " share(s).");
                        // Exit-position forms for the symbol are closed before the exit is booked.
                        _positionsGrid.CloseMoneyMachineExitPositionForms(symbol);
                        // The order goes out only during market hours, but exit price, time,
                        // counters and profit are updated either way.
                        if (GuiEnvironment.IsMarketOpenNow())
                        {
                            PlaceOrder(symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));
                        }
                        openSymbolPosition.ExitPrice = lastPrice;
                        openSymbolPosition.ExitTime = GuiEnvironment.GetNowInMarketTimeZone();
                        _protectiveStopsCount++;
                        // Converts minutes to seconds: 3 minutes between entry and exit adds 180
                        // to the running total.
                        _totalTradeDurationSeconds += (GuiEnvironment.MinutesBetweenDates(openSymbolPosition.EntryTime, openSymbolPosition.ExitTime) * 60);
                        // Profit uses Shares as stored, not its absolute value as in the order.
                        // For a long position with entry 10.00, exit 9.50 and 100 shares, profit
                        // is -50; for a short position at the same prices it is +50.
                        if (openSymbolPosition.ShortPosition)
                        {
                            _protectiveStopsProfit += (openSymbolPosition.EntryPrice - (double)openSymbolPosition.ExitPrice) * (double)(openSymbolPosition.Shares);
                        }
                        else
                        {
                            _protectiveStopsProfit += ((double)openSymbolPosition.ExitPrice - openSymbolPosition.EntryPrice) * (double)(openSymbolPosition.Shares);
                        }
                        // With ProtectiveStopReverseTimes at 2, the first two stops reverse the
                        // position (count 0 to 1, then 1 to 2). The third stop closes it because 2
                        // < 2 fails. ForcedStopExit set to true always closes the position.
                        if (openSymbolPosition.ProtectiveStopReverse == true && openSymbolPosition.ProtectiveStopReversedCount < openSymbolPosition.ProtectiveStopReverseTimes && openSymbolPosition.ForcedStopExit == false)
                        {
                            openSymbolPosition.ProtectiveStopReversedCount += 1;
                            // The message is built before the flip, so it names the direction
                            // being left.
                            _robot.AddMoneyMachineMessage(_account, $"{symbol}" + (openSymbolPosition.ShortPosition == false ? " Long" : " Short") + " market position reversed on Protective Stop with " + openSymbolPosition.Shares + " share(s).");
                            openSymbolPosition.ShortPosition = !openSymbolPosition.ShortPosition;
                            // Clearing StopPrice and the trailing flag makes the reversed position
                            // start with no stop. EntryPriceUpdated is reset so the new entry
                            // price can be adjusted again.
                            openSymbolPosition.StopPrice = null;
                            openSymbolPosition.TrailingStopActivated = false;
                            // The stop's last price becomes the new entry price. ExitPrice and
                            // ExitTime set above stay on the position even though it remains open.
                            openSymbolPosition.EntryPrice = (double)lastPrice;
                            openSymbolPosition.EntryPriceUpdated = false;
                            if (GuiEnvironment.IsMarketOpenNow())
                            {
                                // After the flip, !ShortPosition equals the pre-flip value, so
                                // this second order carries the same flag and share count as the
                                // exit order above.
                                PlaceOrder(openSymbolPosition.Symbol, !openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));
                            }
                            // Counts by the new direction: a long position reversed to short
                            // increments _shortReversalsCount.
                            if (openSymbolPosition.ShortPosition)
                            {
                                _shortReversalsCount++;
                            }
                            else
                            {
                                _longReversalsCount++;
                            }
                        }
                        else
                        {
                            // Only a position that is not reversed is closed and marked as a
                            // protective-stop exit.
                            openSymbolPosition.Open = false;
                            openSymbolPosition.ProtectiveStopExit = true;
                        }
                    }
                    // Reached in the halted, null-price, reversed and closed cases; it is skipped
                    // only when an exception occurs earlier in the try.
                    _exitingPositions.RemoveAll(x => x != null && x.Symbol == symbol);
                }
                catch (Exception ex)
                {
                    TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessProtectiveStop", _account.Broker.Name(), _moneyMachineSettings);
                    if (GuiEnvironment.DevelopmentMode && _robot != null)
                    {
                        _robot.AddMoneyMachineMessage(_account, ex.ToString());
                    }
                }
            }
            else
            {
                _robot.AddMoneyMachineMessage(_account, "Get halts/resumes not found in data array");
            }
        }

        /// <summary>
        /// Works like ProcessProtectiveStop, but also counts winning trades and reversals. The
        /// reversal test ignores ForcedStopExit.
        /// </summary>
        private void ProcessTrailingStop(string symbol, double? lastPrice)
        {
            var getHaltResumeForSymbolResult = _robot.WebApiGetHaltResumeForSymbol(_account, symbol);
            if (getHaltResumeForSymbolResult.Data.Count() > 0)
            {
                try
                {

                    // As with protective stops, a halted symbol, or one with no last price, keeps
                    // its position open and only has its _exitingPositions entry removed.
                    if (getHaltResumeForSymbolResult.Data.First().Type == "Halted")
                    {
                        if (!_haltedSymbols.Contains(symbol))
                        {
                            _robot.AddMoneyMachineMessage(_account, getHaltResumeForSymbolResult.Data.First().Symbol + " " + getHaltResumeForSymbolResult.Data.First().Type);
                            _haltedSymbols.Add(symbol);
                        }
                    }
                    else if (lastPrice == null)
                    {
                        _robot.AddMoneyMachineMessage(_account, symbol + " Last Price is null.");
                    }
                    else
                    {
                        // A missing open position throws on the next line, which is logged by the
                        // catch and leaves the _exitingPositions entry in place.
                        MoneyMachineSymbolPositionClass openSymbolPosition = _moneyMachineSymbolPositions.FirstOrDefault(x => x != null && x.Symbol == symbol && x.Open);
                        _robot.AddMoneyMachineMessage(_account, $"{symbol}" + (openSymbolPosition.ShortPosition == false ? " Long" : " Short") + " market position exited on Trailing Stop with " + openSymbolPosition.Shares + " share(s).");
                        _positionsGrid.CloseMoneyMachineExitPositionForms(symbol);
                        if (GuiEnvironment.IsMarketOpenNow())
                        {
                            PlaceOrder(symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));
                        }
                        openSymbolPosition.ExitPrice = lastPrice;
                        openSymbolPosition.ExitTime = GuiEnvironment.GetNowInMarketTimeZone();
                        _trailingStopsCount++;
                        _totalTradeDurationSeconds += (GuiEnvironment.MinutesBetweenDates(openSymbolPosition.EntryTime, openSymbolPosition.ExitTime) * 60);
                        // A trade is a success only when the exit is beyond the entry in the
                        // position's favour; equal prices count as neither. This is judged before
                        // any flip below, using the direction that was held.
                        if (openSymbolPosition.ShortPosition && openSymbolPosition.EntryPrice > openSymbolPosition.ExitPrice)
                        {
                            // Success is credited to reversals only when TrailingStopReversedCount
                            // is above zero; earlier protective-stop reversals do not affect this
                            // choice.
                            if (openSymbolPosition.TrailingStopReversedCount > 0)
                            {
                                _shortReversalsSuccessCount++;
                            }
                            else
                            {
                                _shortTradesSuccessCount++;
                            }

                        }
                        else if (!openSymbolPosition.ShortPosition && openSymbolPosition.EntryPrice < openSymbolPosition.ExitPrice)
                        {
                            if (openSymbolPosition.TrailingStopReversedCount > 0)
                            {
                                _longReversalsSuccessCount++;
                            }
                            else
                            {
                                _longTradesSuccessCount++;
                            }
                        }
                        // Same signed formula as the protective stop: a short position with entry
                        // 20.00, exit 19.00 and 50 shares adds +50.
                        if (openSymbolPosition.ShortPosition)
                        {
                            _trailingStopsProfit += (openSymbolPosition.EntryPrice - (double)openSymbolPosition.ExitPrice) * (double)(openSymbolPosition.Shares);
                        }
                        else
                        {
                            _trailingStopsProfit += ((double)openSymbolPosition.ExitPrice - openSymbolPosition.EntryPrice) * (double)(openSymbolPosition.Shares);
                        }
                        // Uses the trailing-stop counters, which are separate from the
                        // protective-stop ones. For example, TrailingStopReverseTimes 1 allows
                        // exactly one reversal.
                        if (openSymbolPosition.TrailingStopReverse == true && openSymbolPosition.TrailingStopReversedCount < openSymbolPosition.TrailingStopReverseTimes)
                        {
                            openSymbolPosition.TrailingStopReversedCount += 1;
                            // Built before the flip, so the message names the old direction.
                            _robot.AddMoneyMachineMessage(_account, $"{symbol}" + (openSymbolPosition.ShortPosition == false ? " Long" : " Short") + " market position reversed on Trailing Stop with " + openSymbolPosition.Shares + " share(s).");
                            openSymbolPosition.ShortPosition = !openSymbolPosition.ShortPosition;
                            openSymbolPosition.StopPrice = null;
                            openSymbolPosition.TrailingStopActivated = false;
                            openSymbolPosition.EntryPrice = (double)lastPrice;
                            openSymbolPosition.EntryPriceUpdated = false;
                            if (GuiEnvironment.IsMarketOpenNow())
                            {
                                // After the flip, this passes the same flag value as the exit
                                // order above, with the same absolute share count.
                                PlaceOrder(openSymbolPosition.Symbol, !openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));
                            }
                            // The reversal counters are keyed to the new direction.
                            if (openSymbolPosition.ShortPosition)
                            {
                                _shortReversalsCount++;
                            }
                            else
                            {
                                _longReversalsCount++;
                            }
                        }
                        else
                        {
                            // The position is closed and marked as a trailing-stop exit only when
                            // no reversal is allowed.
                            openSymbolPosition.Open = false;
                            openSymbolPosition.TrailingStopExit = true;
                        }
                    }
                    // Not reached when an exception is thrown earlier in the try.
                    _exitingPositions.RemoveAll(x => x != null && x.Symbol == symbol);
                }
                catch (Exception ex)
                {
                    TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessTrailingStop", _account.Broker.Name(), _moneyMachineSettings);
                    if (GuiEnvironment.DevelopmentMode && _robot != null)
                    {
                        _robot.AddMoneyMachineMessage(_account, ex.ToString());
                    }
                }
            }
            else
            {
                _robot.AddMoneyMachineMessage(_account, "Get halts/resumes not found in data array");
            }
        }

        /// <summary>
        /// Reverses an open trade-wave position that has bar data. It first checks a percentage
        /// distance from the day's high or low and a limit on concurrent exiting positions.
        /// </summary>
        private void ProcessTradeWaveQuoteAndBarData(string symbol, double? lastPrice)
        {
            var getHaltResumeForSymbolResult = _robot.WebApiGetHaltResumeForSymbol(_account, symbol);
            if (getHaltResumeForSymbolResult.Data.Count() > 0)
            {
                try
                {
                    // Unlike the other handlers, a halt only produces the message; processing
                    // continues below.
                    if (getHaltResumeForSymbolResult.Data.First().Type == "Halted")
                    {
                        if (!_haltedSymbols.Contains(symbol))
                        {
                            _robot.AddMoneyMachineMessage(_account, getHaltResumeForSymbolResult.Data.First().Symbol + " " + getHaltResumeForSymbolResult.Data.First().Type);
                            _haltedSymbols.Add(symbol);
                        }
                    }
                    // The lookup uses the symbol as passed in. Only later comparisons, tick-size
                    // lookups and messages use the upper-cased form.
                    MoneyMachineSymbolPositionClass openSymbolPosition = _moneyMachineSymbolPositions.FirstOrDefault(x => x != null && x.Symbol == symbol && x.Open && x.UseTradeWave == true);
                    symbol = symbol != null ? symbol.ToUpper() : null;
                    // Nothing else happens unless a matching position exists, has received bar
                    // data, and has no _exitingPositions entry for the upper-cased symbol.
                    if (openSymbolPosition != null && openSymbolPosition.ReceivedBarData == true && _exitingPositions.FirstOrDefault(x => x != null && x.Symbol == symbol) == null)
                    {
                        _exitingPositions.RemoveAll(x => x != null && x.Symbol == symbol);
                        double exitPrice;
                        // Without a last price, the last loaded bar's MarkCompleted value is used
                        // as the exit price.
                        if (lastPrice != null)
                        {
                            exitPrice = (double)lastPrice;
                        }
                        else
                        {
                            exitPrice = openSymbolPosition.LoadedBars.LastOrDefault<Bar>().MarkCompleted;
                        }
                        // The tick size comes from the TickSizes table when the symbol is listed,
                        // or is otherwise derived from the loaded bars. tickSizeFound is reused
                        // later to decide whether the position's TickSize may be lowered.
                        bool tickSizeFound = TickSizes.TickSizeFound(symbol);
                        double tickSize; 
                        if (tickSizeFound)
                        {
                            tickSize = GetTickSize(symbol, exitPrice);
                        }
                        else
                        {
                            tickSize = GetTickSize(openSymbolPosition.LoadedBars, exitPrice);
                        }
                        // ReferenceHighLow true measures against the day's high, and false against
                        // the day's low.
                        double closePrice = _moneyMachineSettings.ReferenceHighLow == true ? openSymbolPosition.HighOfDay : openSymbolPosition.LowOfDay;
                        // Moves the end stop one tick against the position: down for long, up for
                        // short. If EndStop is null, the lifted addition yields null.
                        double? endStop = openSymbolPosition.EndStop + (openSymbolPosition.ShortPosition == false ? -tickSize : tickSize);
                        // The distance is a percentage of closePrice. A long position with EndStop
                        // 10.00, a 0.01 tick and a high of 9.00 gives (9.99 / 9.00 - 1) * 100 =
                        // 11.0. With closePrice 0, double division gives infinity rather than
                        // throwing.
                        double percentDifference = (((openSymbolPosition.EndStop == null) ? exitPrice : (double)endStop) / closePrice - 1) * 100;
                        // While PauseMoneyMachine is true, both percentage checks are skipped and
                        // only the reversal limit below applies.
                        if (_moneyMachineSettings.PauseMoneyMachine == false && openSymbolPosition.ShortPosition == false && percentDifference > _moneyMachineSettings.MaxTradeWavePercentage)
                        {
                            _robot.AddMoneyMachineMessage(_account, $"{symbol} percentage " + Math.Round(percentDifference, 2) + $" for Long Position exceeded max " + _moneyMachineSettings.MaxTradeWavePercentage + "%.");
                            _exitingPositions.RemoveAll(x => x != null && x.Symbol == symbol);
                        }
                        else if (_moneyMachineSettings.PauseMoneyMachine == false && openSymbolPosition.ShortPosition == true && percentDifference < -_moneyMachineSettings.MaxTradeWavePercentage)
                        {
                            _robot.AddMoneyMachineMessage(_account, $"{symbol} percentage " + Math.Round(percentDifference, 2) + $" for Short Position exceeded max " + _moneyMachineSettings.MaxTradeWavePercentage + "%.");
                            _exitingPositions.RemoveAll(x => x != null && x.Symbol == symbol);
                        }
                        else if (_exitingPositions.Count(x => x != null) <= _moneyMachineSettings.MaxMoneyMachineReversals)
                        {
                            _robot.AddMoneyMachineMessage(_account, $"{symbol}" + (openSymbolPosition.ShortPosition == false ? " Long" : " Short") + " market position reversed on Trade Wave with " + openSymbolPosition.Shares + " share(s).");
                            var getQuoteDelaysForSymbolResult = _robot.WebApiGetQuoteDelaysForSymbol(_account, symbol);
                            _robot.WebApiGetSnapshotUpdate(_account, symbol);
                            _positionsGrid.CloseMoneyMachineExitPositionForms(symbol);
                            // The direction is flipped and TargetPrice cleared before
                            // TradeWaveTradeActions runs, so that call sees the new side.
                            openSymbolPosition.ShortPosition = !openSymbolPosition.ShortPosition;
                            openSymbolPosition.UseTradeWave = true;
                            openSymbolPosition.TargetPrice = null;
                            // When LoadedBars is null, the position is still flipped but
                            // TradeWaveTradeActions is not called.
                            if (openSymbolPosition.LoadedBars != null)
                            {
                                // The position's TickSize is only lowered, and only when the new
                                // value was derived from bars rather than taken from the table.
                                if(tickSizeFound == false && tickSize < openSymbolPosition.TickSize)
                                {
                                    openSymbolPosition.TickSize = tickSize;
                                }
                                // Passes a new list built from LoadedBars, along with the
                                // position's stored share count.
                                TradeWaveTradeActions(null, symbol, openSymbolPosition, false, openSymbolPosition.Shares, openSymbolPosition.LoadedBars.ToList<Bar>(), true);
                            }
                        }
                        else
                        {
                            // Reached when the number of exiting entries exceeds
                            // MaxMoneyMachineReversals. The position is left unchanged.
                            _robot.AddMoneyMachineMessage(_account, $"{symbol} max Money Machine Reversals reached.");
                            _exitingPositions.RemoveAll(x => x != null && x.Symbol == symbol);
                        }
                    }
                }
                catch (Exception ex)
                {
                    TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessTradeWaveQuoteAndBarData", _account.Broker.Name(), _moneyMachineSettings);
                    if (GuiEnvironment.DevelopmentMode && _robot != null)
                    {
                        _robot.AddMoneyMachineMessage(_account, ex.ToString());
                    }
                }
            }
            else
            {
                _robot.AddMoneyMachineMessage(_account, "Get halts/resumes not found in data array");
            }
        }
    }
}
