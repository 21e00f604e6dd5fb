/*
 * Tracks the session's Money Machine symbol positions against orders, grid rows and fill prices.
 * Incoming rows are merged with rows still needed for extra or open symbols, then sorted by the
 * chosen column. Fill notifications first record an entry price on an open position and later an
 * exit price on a closed one, which feeds the profit totals. SetAllOpenPositionsToExit sets the
 * flag that ExitAllOpenPositions later reads, and UpdateTreeMap pushes position state into the
 * treemap once its chart exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI;
using CyleNia.Logging;
using CyleNia.MiscSupport;

namespace EvvoTia
{
    public partial class MoneyMachineSessionClass : TopListRequest.Listener
    {
        private bool HasOpenOrder(string symbol, int userAccountId, string brokerInternalCode, decimal shares, TradeType tradeType)
        {
            // True when a grid order matches symbol, account, broker code, share count and trade
            // type, is still Submitted, and was entered by "Money Machine"; FirstOrDefault != null
            // acts as an existence test.
            return _positionsGrid.Orders.FirstOrDefault(x => (x.Symbol == symbol) && (x.Account.UserAccountId == userAccountId) 
                && (x.Account.Broker.InternalCode()) == brokerInternalCode && x.Shares == shares && x.TradeType == tradeType && x.Status == TradeOrderStatus.Submitted
                && x.EntryMethod == "Money Machine") != null;
        }

        /// <summary>
        /// Same test as the overload above, but it also requires the order side to match the buy
        /// argument.
        /// </summary>
        private bool HasOpenOrder(string symbol, int userAccountId, string brokerInternalCode, bool buy, decimal shares, TradeType tradeType)
        {
            return _positionsGrid.Orders.FirstOrDefault(x => (x.Symbol == symbol) && (x.Account.UserAccountId == userAccountId) && (x.Account.Broker.InternalCode()) == brokerInternalCode && 
                x.Buy == buy && x.Shares == shares && x.TradeType == tradeType && x.Status == TradeOrderStatus.Submitted 
                && x.EntryMethod == "Money Machine") != null;
        }

        private List<RowData> MergeAddedSymbolPositionRows(List<RowData> rows)
        {
            // This is the same list object as rows, so rows appended below also appear in the
            // caller's list.
            List<RowData> results = rows;

            // With no previous rows there is nothing to carry over, and the input comes back
            // unchanged.
            if (_mainRows != null)
            {
                RowData mainRow;

                // Add any existing added extra rows
                foreach (var origRowData in _mainRows)
                {
                    if (origRowData.Data.ContainsKey("added_extra") && origRowData.Data["added_extra"].ToString() == "true")
                    {
                        // A flagged row is carried over only when the new rows lack its symbol,
                        // which prevents duplicates.
                        mainRow = results.Find(x => CommonAlertFields.GetSymbol(x) == CommonAlertFields.GetSymbol(origRowData));
                        if (mainRow == null)
                        {
                            results.Add(origRowData.Clone());
                        }
                    }
                }

                // Add any open symbol position rows that are not present
                foreach (var openSymbolPosition in _moneyMachineSymbolPositions.FindAll(x => x != null && x.Open))
                {
                    mainRow = results.Find(x => CommonAlertFields.GetSymbol(x) == openSymbolPosition.Symbol);
                    if (mainRow == null)
                    {
                        // An open position whose symbol dropped out of the new rows keeps its last
                        // known row, so it stays visible; if no previous row exists, nothing is
                        // added.
                        mainRow = _mainRows.Find(x => CommonAlertFields.GetSymbol(x) == openSymbolPosition.Symbol);
                        if (mainRow != null)
                        {
                            results.Add(mainRow.Clone());
                        }
                    }
                }
            }

            return results;
        }

        private List<RowData> SortRows(List<RowData> rows, ColumnInfo sortColumnInfo, bool descending)
        {                       
            // Symbol is only string with no format to it. Symbolplus is only one string with a new format, sorting it the same as regular symbol column
            if (sortColumnInfo.Format == "" || sortColumnInfo.Format == "symbolplus")
            {
                if (descending)
                {
                    return rows.OrderByDescending(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? x.GetAsString(sortColumnInfo.WireName) : "").ToList();
                }
                else
                {
                    // Rows missing the column get LAST_STRING when sorting ascending, and the
                    // descending branch uses a different fallback.
                    return rows.OrderBy(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? x.GetAsString(sortColumnInfo.WireName) : LAST_STRING).ToList();
                }
            }
            else
            {
                if (descending)
                {
                    // Missing or unparseable values become negative infinity, so they sort last
                    // when descending; the ascending branch uses positive infinity to put them
                    // last as well.
                    return rows.OrderByDescending(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? ParseRowElementValue(x.Data[sortColumnInfo.WireName].ToString(), double.NegativeInfinity) : double.NegativeInfinity).ToList();
                }
                else
                {
                    return rows.OrderBy(x => x.Data.ContainsKey(sortColumnInfo.WireName) ? ParseRowElementValue(x.Data[sortColumnInfo.WireName].ToString(), double.PositiveInfinity) : double.PositiveInfinity).ToList();
                }
            }
        }

        private double ParseRowElementValue(string source, double def)
        {
            // Values that ServerFormats cannot parse fall back to def, so the caller chooses where
            // bad values sort.
            if (ServerFormats.TryParse(source, out double val))
            {
                return val;
            }

            return def;
        }

        private void ExitAllOpenPositions()
        {
            // Nothing happens unless auto trading is running and the market is open, so positions
            // stay open outside those times.
            if (!_autoTradingRunning || !GuiEnvironment.IsMarketOpenNow())
            {
                return;
            }

            foreach (var symbolPosition in _moneyMachineSymbolPositions.FindAll(x => x != null && x.Open))
            {
                if (symbolPosition.ExitPositionOnStop)
                {
                    // EntryPriceUpdated is set only by UpdateOpenPositionEntryPrice, so a market
                    // exit order is placed only once a fill price has been recorded.
                    if (symbolPosition.EntryPriceUpdated)
                    {
                        _robot.AddMoneyMachineMessage(_account, $"{symbolPosition.Symbol} {(symbolPosition.ShortPosition ? "Short" : "Long")} market position exited with {symbolPosition.Shares} share(s).");
                        PlaceOrder(symbolPosition.Symbol, symbolPosition.ShortPosition, Math.Abs(symbolPosition.Shares));
                    }
                    else
                    {
                        // When no entry price has been recorded, the pending order for the
                        // position is cancelled instead of placing an exit order.
                        CancelOpenOrder(symbolPosition.Symbol, !symbolPosition.ShortPosition, Math.Abs(symbolPosition.Shares));
                        if (symbolPosition.ProtectiveStopReversedCount > 0 || symbolPosition.TrailingStopReversedCount > 0)
                        {
                            CancelOpenOrder(symbolPosition.Symbol, !symbolPosition.ShortPosition, Math.Abs(symbolPosition.Shares));
                        }
                    }
                }

                // Every open position is marked closed here, even those whose ExitPositionOnStop
                // is false, and no order is sent for those.
                symbolPosition.Open = false;
            }
        }

        private void OnHaltResume(DalneVia.Clients.MarketData.HaltStatusUpdate haltStatusUpdate)
        {
            // Only a "Resume" status frees the symbol; all other halt statuses leave
            // _haltedSymbols unchanged.
            if(haltStatusUpdate.HaltStatus == "Resume")
            {
                _haltedSymbols.Remove(haltStatusUpdate.Symbol);
            }
        }

        public void UpdateOpenPositionEntryPrice(string symbol, int userAccountId, string brokerInternalCode, decimal lastPrice)
        {
            // Fills for other accounts or brokers are ignored.
            if (userAccountId == _moneyMachineSettings.UserAccountId && brokerInternalCode == _moneyMachineSettings.BrokerInternalCode)
            {
                // Only the first open position for the symbol that still lacks an entry price is
                // updated, so a later fill for the same symbol changes nothing.
                var symbolPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbol && x.Open && !x.EntryPriceUpdated);
                if (symbolPosition != null)
                {
                    symbolPosition.EntryPrice = (double)lastPrice;
                    symbolPosition.EntryPriceUpdated = true;
                    _robot.AddMoneyMachineMessage(_account, $"{symbol} entry price updated to {lastPrice}");
                }
            }
        }

        public void UpdateClosedPositionExitPrice(string symbol, int userAccountId, string brokerInternalCode, decimal lastPrice)
        {
            if (userAccountId == _moneyMachineSettings.UserAccountId && brokerInternalCode == _moneyMachineSettings.BrokerInternalCode)
            {
                // Grab closed symbol position with no exit price
                var symbolPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbol && !x.Open && (!x.ExitPriceUpdated));
                if (symbolPosition != null)
                {
                    // Subtraction binds tighter than ??, so this is lastPrice minus the previous
                    // exit price, or lastPrice alone when ExitPrice was null. Example: previous
                    // exit 20.00 and fill 20.10 give 0.10.
                    double priceDifference = (double)lastPrice - symbolPosition.ExitPrice ?? (double)lastPrice;
                    symbolPosition.ExitPrice = (double)lastPrice;
                    symbolPosition.ExitPriceUpdated = true;
                    _robot.AddMoneyMachineMessage(_account, $"{symbol} exit price updated to {lastPrice}");

                    if (symbolPosition.ShortPosition)
                    {
                        if (symbolPosition.UseTradeWave)
                        {
                            // ExitPrice was set just above, so .Value cannot fail here. For a
                            // short, profit is (entry - exit) × shares, e.g. (10 - 9) × 100 = 100.
                            _tradeWaveExitsProfit += (symbolPosition.EntryPrice - (double)symbolPosition.ExitPrice.Value) * (double)symbolPosition.Shares;
                        }
                        else if(symbolPosition.ProtectiveStopExit)
                        {
                            // A short loses when the fill is above the stop price, so the
                            // difference is subtracted: 0.10 × 100 shares takes 10 off.
                            _protectiveStopsProfit -= priceDifference * (double)symbolPosition.Shares;
                        }
                        else if (symbolPosition.TrailingStopExit)
                        {
                            _trailingStopsProfit -= priceDifference * (double)symbolPosition.Shares;
                        }
                    }
                    else
                    {
                        if (symbolPosition.UseTradeWave)
                        {
                            // For a long, profit is (exit - entry) × shares, e.g. (11 - 10) × 100
                            // = 100.
                            _tradeWaveExitsProfit += ((double)symbolPosition.ExitPrice.Value - symbolPosition.EntryPrice) * (double)symbolPosition.Shares;
                        }
                        else if (symbolPosition.ProtectiveStopExit)
                        {
                            // A long gains when the fill is above the stop price, so the
                            // difference is added.
                            _protectiveStopsProfit += priceDifference * (double)symbolPosition.Shares;
                        }
                        else if (symbolPosition.TrailingStopExit)
                        {
                            _trailingStopsProfit += priceDifference * (double)symbolPosition.Shares;
                        }
                    }
                }
            }
        }

        public void SetAllOpenPositionsToExit(bool exit)
        {
            // Uses the same running and market-open guard as ExitAllOpenPositions, so the flag
            // only changes while exits can actually run.
            if (!_autoTradingRunning || !GuiEnvironment.IsMarketOpenNow())
            {
                return;
            }

            foreach (var symbolPosition in _moneyMachineSymbolPositions.FindAll(x => x != null && x.Open))
            {
                // ExitAllOpenPositions reads this flag to decide whether to send an exit or cancel
                // order for each position.
                symbolPosition.ExitPositionOnStop = exit;
            }                       
        }

        private void UpdateTreeMap()
        {
            try
            {
                // Updates are skipped while the control is hidden or disposed, or before any rows
                // have arrived.
                if (_chromiumTreemapControl != null && _chromiumTreemapControl.Visible && !_chromiumTreemapControl.IsDisposed && _mainRows != null)
                {
                    if (_initChartCreated)
                    {
                        foreach (var symbolPosition in _moneyMachineSymbolPositions)
                        {
                            if (symbolPosition != null)
                            {
                                // Closed positions are passed too, with their Open flag, so the
                                // chart can show their state.
                                _chromiumTreemapControl.AddEditSymbolPosition(symbolPosition.Symbol, (double)symbolPosition.Shares, symbolPosition.Open);
                            }
                        }
                        _chromiumTreemapControl.UpdateChart(_mainRows);
                    }
                    else
                    {
                        // The filter code gets a "c_" prefix unless it already has one: "abc"
                        // becomes "c_abc" and "c_abc" stays as it is.
                        _chromiumTreemapControl.FilterCode = _moneyMachineSettings.FilterCode.StartsWith("c_") ? _moneyMachineSettings.FilterCode : "c_" + _moneyMachineSettings.FilterCode;
                        // If NewChart returns false, the flag stays false and the next call tries
                        // to create the chart again.
                        _initChartCreated = _chromiumTreemapControl.NewChart(_mainRows);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, so a treemap failure does not stop the
                // session.
                TILogger.Error(ex.Message, ex, $"{nameof(MoneyMachineSessionClass)}.{nameof(UpdateTreeMap)}", _account.Broker.Name(), _moneyMachineSettings);

                if (GuiEnvironment.DevelopmentMode && _robot != null)
                {
                    // The full exception text reaches the message list only in development mode.
                    _robot.AddMoneyMachineMessage(_account, ex.ToString());
                }
            }
        }
    }
}
