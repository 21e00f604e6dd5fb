/*
 * Decides, symbol by symbol, whether an open money-machine position should be exited. There are
 * four exit rules: a trailing stop, trade-wave membership, stock-race ranking and a time-decay
 * gain test. Each rule finds the position in _moneyMachineSymbolPositions, refreshes its Rank from
 * the sorted top-list rows (or the race form), reads the last price from the matching top-list
 * data feed, and sets executeExit. An exit proceeds only when EntryPriceUpdated is set, no
 * matching market order is open and the symbol is not halted; the order is then placed from the
 * callback of a halt/resume request. The trailing-stop, trade-wave and race rules record pending
 * exits in _exitingPositions, time decay uses _timeDecayExitingPositions, and
 * ClearStaleExitingPositions drops records after five seconds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using DalneVia.Clients.MarketData;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using static CyleNia.ZenbeLio.TopListRequest;
using CyleNia.ZenbeLio.TradeWaveClient.Models;
using CyleNia.TIProGUI;

namespace EvvoTia
{
	public partial class MoneyMachineSessionClass : Listener
	{
		/// <summary>
		/// Unlike the other exit rules, this one considers only positions with PositionOpen set.
		/// Each call tracks the running extreme, activates the stop once price passes the
		/// activation level, derives a stop percent, turns it into a stop price from the extreme,
		/// and then tests the price and pullback exits.
		/// </summary>
		private void ProcessTrailingStop(string symbol)
		{
			// Used only in the stop amount formula further down, where it turns a percent into a
			// price multiplier.
			const int percentBase = 100;

			MoneyMachineSymbolPositionClass openSymbolPosition = _moneyMachineSymbolPositions.Find(x => x.Symbol == symbol &&
			                                                                                           x.PositionOpen);

			if (openSymbolPosition != null)
			{
				double? lastPrice;

				// GetTopListRowDataSymbolIndex returns -1 when the symbol is absent, so Rank
				// becomes 0 in that case.
				int? symbolPositionIndex = GetTopListRowDataSymbolIndex(symbol);

				lastPrice = GetTopListServiceSymbolLastPrice(symbol);

				// With no price, none of the highs, lows, stop values or LastPrice change on this
				// tick.
				if (!lastPrice.HasValue)
				{
					_robot.AddMoneyMachineMessage(_account, symbol + " Last Price is null in Toplist Data Feed.");
					return;
				}

				//Update CurrentLow and PreviousLow data used for tracking low for short position or CurrentHigh and PreviousHigh data used for tracking high for long position.
				if (openSymbolPosition.ShortPosition)
				{
					// The first tick seeds the low with the last price, and later ticks keep the
					// minimum. Example: lows of 9.80 and then a price of 9.70 give 9.70.
					if (openSymbolPosition.CurrentLow != null)
						openSymbolPosition.CurrentLow = Math.Min(openSymbolPosition.CurrentLow.Value, lastPrice.Value);
					else
						openSymbolPosition.CurrentLow = lastPrice;

					if (openSymbolPosition.PreviousLow != null)
						openSymbolPosition.PreviousLow = Math.Min(openSymbolPosition.PreviousLow.Value, lastPrice.Value);
					else
						openSymbolPosition.PreviousLow = lastPrice;
				}
				else
				{
					// This mirrors the short branch for longs. Example: a high of 10.40 and then a
					// price of 10.55 give 10.55.
					if (openSymbolPosition.CurrentHigh != null)
						openSymbolPosition.CurrentHigh = Math.Max(openSymbolPosition.CurrentHigh.Value, lastPrice.Value);
					else
						openSymbolPosition.CurrentHigh = lastPrice;

					if (openSymbolPosition.PreviousHigh != null)
						openSymbolPosition.PreviousHigh = Math.Max(openSymbolPosition.PreviousHigh.Value, lastPrice.Value);
					else
						openSymbolPosition.PreviousHigh = lastPrice;
				}

				//Update Symbol Rank
				openSymbolPosition.Rank = symbolPositionIndex.Value + 1;

				// This is set only when the stop is active and one of the exit conditions below
				// holds.
				bool executeExit = false;

				//Determine if we have crossed the Trailing Stop Price Increase Activation Percent in the correct direction for a short or long position. If we have then calculate Trailing Stop Values.
				if (openSymbolPosition.TrailingStopPriceIncreaseActivationPercent != 0 && openSymbolPosition.TrailingStopInitialPercent != 0 &&
				    openSymbolPosition.TrailingStopPriceIncreaseAdjustPercent != 0 && openSymbolPosition.TrailingStopTightenPercent != 0)
				{
					// The activation price is computed once per position from EntryPrice. Example:
					// entry 10.00 with activation 5 gives 10.50 for a long and 9.50 for a short;
					// the percent arithmetic is done in decimal and then cast to double.
					if (openSymbolPosition.TrailingStopActivationAmount == null)
					{
						//If there is a position with no trailing stop activation amount, set the amount.
						if (openSymbolPosition.ShortPosition)
						{
							openSymbolPosition.TrailingStopActivationAmount = openSymbolPosition.EntryPrice * (double)((100 - openSymbolPosition.TrailingStopPriceIncreaseActivationPercent) / 100);
						}
						else
						{
							openSymbolPosition.TrailingStopActivationAmount = openSymbolPosition.EntryPrice * (double)((100 + openSymbolPosition.TrailingStopPriceIncreaseActivationPercent) / 100);
						}
					}

					// Activation needs the price to be at or past the activation level and to have
					// moved further in the position's favour since the stored LastPrice. LastPrice
					// is only updated when no exit request is started.
					if ((openSymbolPosition.ShortPosition && lastPrice < openSymbolPosition.LastPrice && lastPrice <= openSymbolPosition.TrailingStopActivationAmount) || 
					    (!openSymbolPosition.ShortPosition && lastPrice > openSymbolPosition.LastPrice && lastPrice >= openSymbolPosition.TrailingStopActivationAmount))
					{
						// Nothing in this file resets the flag, so once set the stop stays active
						// on later ticks.
						openSymbolPosition.TrailingStopActivated = true;

						// While TrailingStopAmountUpdated is false, the percent is rebuilt from
						// the initial percent on every activating tick rather than tightened
						// cumulatively.
						if (!openSymbolPosition.TrailingStopAmountUpdated)
						{
							//Calculate the new Trailing Stop Percent
							openSymbolPosition.TrailingStopPercent = openSymbolPosition.TrailingStopInitialPercent;

							// Holds the price distance beyond the activation price in dollars, not
							// a percent; it is converted to a percent of entry on the Math.Floor
							// line.
							double percentGainOrLoss;

							if (!openSymbolPosition.ShortPosition)
								percentGainOrLoss = lastPrice.Value - openSymbolPosition.TrailingStopActivationAmount.Value;
							else
								percentGainOrLoss = openSymbolPosition.TrailingStopActivationAmount.Value - lastPrice.Value;

							// Worked example for a long: entry 10, activation 10.50 and last 11.10
							// give 0.60, which is 6% of entry. An adjust percent of 2 gives
							// floor(3) = 3 steps, so an initial 8 with tighten 1 becomes 5.
							decimal trailingStopAdjustments = Math.Floor((decimal)(percentGainOrLoss / openSymbolPosition.EntryPrice * 100) / openSymbolPosition.TrailingStopPriceIncreaseAdjustPercent);

							if (trailingStopAdjustments > 0)
							{
								openSymbolPosition.TrailingStopPercent -= (trailingStopAdjustments * openSymbolPosition.TrailingStopTightenPercent);
							}

							// A minimum of zero means no floor. Example: a computed 5 with minimum
							// 6 becomes 6.
							if (openSymbolPosition.TrailingStopMinimumPercent != 0)
							{
								openSymbolPosition.TrailingStopPercent = Math.Max(openSymbolPosition.TrailingStopPercent.Value, openSymbolPosition.TrailingStopMinimumPercent);
							}
						}
					}
				}

				//After the Trailing Stop Amount has been activated and updated, calculate the Trailing Stop Percent again in case the user manually changed
				//the Trailing Stop Amount.
				if (openSymbolPosition.TrailingStopActivated && openSymbolPosition.TrailingStopAmountUpdated && !openSymbolPosition.TrailingStopPercentRecalculated)
				{
					// Derives the percent back from a stop amount that differs from the computed
					// one. Example: a long with CurrentHigh 20 and stop 19 gives 5. The flag set
					// below keeps this to once per position.
					if (openSymbolPosition.ShortPosition)
						openSymbolPosition.TrailingStopPercent = (decimal)(Math.Abs(openSymbolPosition.TrailingStopAmount.Value - openSymbolPosition.CurrentLow.Value) /
						                                         openSymbolPosition.CurrentLow * 100);
					else
						openSymbolPosition.TrailingStopPercent = (decimal)(Math.Abs(openSymbolPosition.CurrentHigh.Value - openSymbolPosition.TrailingStopAmount.Value) /
						                                         openSymbolPosition.CurrentHigh * 100);

					openSymbolPosition.TrailingStopPercentRecalculated = true;

					_robot.AddMoneyMachineMessage(_account, string.Format("{0} Trailing Stop Percent manually set to {1}", symbol, openSymbolPosition.TrailingStopPercent));
				}

				//Calculate the Trailing Stop Amount
				double? originalTrailingStopAmount = openSymbolPosition.TrailingStopAmount;
				// The stop amount is cleared every tick and rebuilt only when the stop is active
				// and has a percent, so an inactive position ends each call with a null stop.
				openSymbolPosition.TrailingStopAmount = null;

				if (openSymbolPosition.TrailingStopActivated && openSymbolPosition.TrailingStopPercent != null)
				{
					// Example: a long with CurrentHigh 12 and percent 5 gives 11.40; a short with
					// CurrentLow 8 and percent 5 gives 8.40.
					if (openSymbolPosition.ShortPosition)
						openSymbolPosition.TrailingStopAmount = openSymbolPosition.CurrentLow * (double)((percentBase + openSymbolPosition.TrailingStopPercent) / percentBase);
					else
						openSymbolPosition.TrailingStopAmount = openSymbolPosition.CurrentHigh * (double)((percentBase - openSymbolPosition.TrailingStopPercent) / percentBase);

					// The message fires whenever the value changes, including the first time it is
					// set from null.
					if (openSymbolPosition.TrailingStopAmount != originalTrailingStopAmount)
					{
						_robot.AddMoneyMachineMessage(_account, string.Format("{0} Trailing Stop set to {1}", symbol, openSymbolPosition.TrailingStopAmount));
					}

					//Determine if the possible exit conditions are met.
					if (openSymbolPosition.ShortPosition && lastPrice >= openSymbolPosition.TrailingStopAmount ||
					    !openSymbolPosition.ShortPosition && lastPrice <= openSymbolPosition.TrailingStopAmount)
					{
						//Last Price >= Trailing Stop Amount for short position or Last Price <= Trailing Stop Amount for long position.
						executeExit = true;
					}
					else if (symbolPositionIndex >= openSymbolPosition.TrailingStopSymbolPositions || symbolPositionIndex == -1)
					{
						// The pullback test applies only when the symbol has slipped to the
						// TrailingStopSymbolPositions index or beyond, or has left the list. It
						// compares against the stored LastPrice. Example: a long with LastPrice 10
						// and pullback 2 exits at 9.80 or below.
						if (openSymbolPosition.ShortPosition && lastPrice >= openSymbolPosition.LastPrice * (double)((100 + openSymbolPosition.TrailingStopPullbackPercent) / 100) ||
						    !openSymbolPosition.ShortPosition && lastPrice <= openSymbolPosition.LastPrice * (double)((100 - openSymbolPosition.TrailingStopPullbackPercent) / 100))
						{
							//Last Price >= Share Price increased by Trailing Stop Pullback for short positions or <= for long positions 
							//and Symbol Position >= Trailing Stop Symbol Positions or Symbol Position not found.
							executeExit = true;
						}
					}
				}
				
				// The record in _exitingPositions blocks repeat requests for this symbol while the
				// halt/resume check is in flight, until ClearStaleExitingPositions(false) removes
				// it after five seconds.
				if (executeExit && openSymbolPosition.EntryPriceUpdated && !HasOpenOrder(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares), TradeType.Market) && 
				    _exitingPositions.Find(x => x.Symbol == symbol) == null && !_haltedSymbols.Contains(symbol))
				{
					_exitingPositions.Add(new ExitingSymbolPosition { Symbol = symbol, Time = DateTime.Now, TradeWave = false });

					//Send Halt/Resume request.
					MarketDataClient.Instance.GetHaltsResumes(symbol, true, r =>
					{
						//Check Halt/Resume data.
						if (HaltResume.PositionExitNotValid(r, _moneyMachineSettings.MaximumHaltResumeMinutes, _account, symbol))
						{
							// When the halt/resume data rules the exit out, no order is placed,
							// and the exiting record stays until it goes stale.
							return;
						}
						else
						{
							// ShortPosition is passed as the buy flag: a short buys to cover and a
							// long sells, always for the absolute share count.
							PlaceOrder(symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));

							openSymbolPosition.ExitRuleTriggered = true;
						}
					});
				}
				else
				{
					// This stored price is the reference for the direction test and the pullback
					// test on the next tick.
					openSymbolPosition.LastPrice = (double)lastPrice;

					//Cancel Exit Order
					if (executeExit && !openSymbolPosition.EntryPriceUpdated && HasOpenOrder(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares), TradeType.Market))
					{
						// Reached only when an exit is due but the entry price is not yet
						// confirmed and a matching market order is already working; the position's
						// Open flag is then cleared.
						CancelOpenOrder(openSymbolPosition.Symbol, !openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));

						openSymbolPosition.Open = false;
					}
				}
			}
		}

		/// <summary>
		/// Removes records of one kind (trade-wave or not) that are at least five seconds old, and
		/// skips null entries. Example: a record made at 10:00:00 is removed by a call at 10:00:05.
		/// </summary>
		private void ClearStaleExitingPositions(bool tradeWave)
		{
			_exitingPositions.RemoveAll(x => x != null && x.TradeWave == tradeWave && DateTime.Now.Subtract(x.Time).TotalSeconds >= 5);
		}

		/// <summary>
		/// Finds the position whether or not PositionOpen is set. The exiting record is added
		/// before the price check, so even a tick with no price blocks repeats until the record
		/// goes stale. The decision runs later in a continuation that reuses the position and index
		/// captured here.
		/// </summary>
		private void ProcessTradeWaveExit(string symbol)
		{
			MoneyMachineSymbolPositionClass openSymbolPosition = _moneyMachineSymbolPositions.Find(x => x.Symbol == symbol);

			if (openSymbolPosition != null && _exitingPositions.Find(x => x.Symbol == symbol) == null)
			{
				// TradeWave = true means only ClearStaleExitingPositions(true) removes this
				// record.
				_exitingPositions.Add(new ExitingSymbolPosition { Symbol = symbol, Time = DateTime.Now, TradeWave = true });

				//Update Open Symbol Position data used for tracking positions multiple lists.
				int? symbolPositionIndex = GetTopListRowDataSymbolIndex(symbol);

				double? lastPrice;

				lastPrice = GetTopListServiceSymbolLastPrice(symbol);

				if (!lastPrice.HasValue)
				{
					_robot.AddMoneyMachineMessage(_account, symbol + " Last Price is null in Toplist Data Feed.");
					return;
				}

				if (openSymbolPosition.ShortPosition)
				{
					// Requires the lows, or the highs on the long side, to already hold values,
					// because .Value on a null Nullable throws InvalidOperationException.
					openSymbolPosition.CurrentLow = Math.Min((double)openSymbolPosition.CurrentLow.Value, lastPrice.Value);
					openSymbolPosition.PreviousLow = Math.Min((double)openSymbolPosition.PreviousLow.Value, lastPrice.Value);
				}
				else
				{
					openSymbolPosition.CurrentHigh = Math.Max((double)openSymbolPosition.CurrentHigh.Value, lastPrice.Value);
					openSymbolPosition.PreviousHigh = Math.Max((double)openSymbolPosition.PreviousHigh.Value, lastPrice.Value);
				}

				//Update Symbol Rank
				openSymbolPosition.Rank = symbolPositionIndex.Value + 1;

				//Determine shorting direction.
				TradeWaveDirection direction =
					openSymbolPosition.ShortPosition ? TradeWaveDirection.Short : TradeWaveDirection.Long;

				// The continuation runs once the trade-wave request's task completes, so t.Result
				// is already available when it is read.
				GetTradeWaveData(symbol, direction).ContinueWith(t =>
				{
					TradeWaveResponseModel data = t.Result;

					if (data != null)
					{
						// Membership in the returned wave symbols for the chosen direction drives
						// the exit.
						bool contains = data.results.Symbols.Contains(symbol);

						bool executeExit = false;

						// A short exits only when it has left the wave. A long also exits when it
						// is missing from the top list or its index reaches ExitSymbolPositions;
						// example: with 5, index 5 (rank 6) exits.
						if (openSymbolPosition.ShortPosition)
						{
							if (!contains)
								executeExit = true;
						}
						else
						{
							if (!contains || symbolPositionIndex == -1 || symbolPositionIndex >= _moneyMachineSettings.ExitSymbolPositions)
								executeExit = true;
						}

						// There is no _exitingPositions check here because the record was already
						// added before the request.
						if (executeExit && openSymbolPosition.EntryPriceUpdated && !HasOpenOrder(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares), TradeType.Market)
							&& !_haltedSymbols.Contains(symbol))
						{
							//Send Halt/Resume request.
							MarketDataClient.Instance.GetHaltsResumes(symbol, true, r =>
							{
								//Check Halt/Resume data.
								if (HaltResume.PositionExitNotValid(r, _moneyMachineSettings.MaximumHaltResumeMinutes, _account, symbol))
								{
									return;
								}
								else
								{
									PlaceOrder(symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));

									openSymbolPosition.ExitRuleTriggered = true;
								}
							});
						}
						else
						{
							//Cancel Exit Order
							if (executeExit && !openSymbolPosition.EntryPriceUpdated && HasOpenOrder(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares), TradeType.Market))
							{
								CancelOpenOrder(openSymbolPosition.Symbol, !openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));

								openSymbolPosition.Open = false;
							}
						}
					}
					else
					{
						// No exit or cancel happens on this path; the exiting record simply ages
						// out.
						_robot.AddMoneyMachineMessage(_account, "Trade Wave data not received.");
					}
				});
			}
		}

		/// <summary>
		/// Ranks the symbol by its place in the attached race form's sorted data rather than in the
		/// top list, and does nothing but log when no form is attached.
		/// </summary>
		private void ProcessRaceExit(string symbol)
		{
			MoneyMachineSymbolPositionClass openSymbolPosition = _moneyMachineSymbolPositions.Find(x => x.Symbol == symbol);

			if (openSymbolPosition != null)
			{
				if (CheckForAttachedRaceForm())
				{
					//Get sorted race data.
					List<RowData> sortedRaceData = _realTimeStockRaceForm.GetSortedRaceData();

					if (sortedRaceData.Count > 0)
					{
						int symbolPositionIndex;

						//Find position in race.
						symbolPositionIndex = sortedRaceData.FindIndex(x => CommonAlertFields.GetSymbol(x, "") == openSymbolPosition.Symbol);

						//Get the last price of the current symbol from the Top List service.
						double? lastPrice;
						lastPrice = GetTopListServiceSymbolLastPrice(symbol);

						//Update Symbol Rank
						openSymbolPosition.Rank = symbolPositionIndex + 1;

						// An exit is due when the race index reaches EntrySymbolPositions or the
						// symbol is missing. Example: with 3, index 3 (rank 4) exits.
						bool executeExit = false;

						//If symbol position index >= Entry Symbol Positions or index = -1  
						//Remove position and close/unsubscribe deactivated position.
						executeExit = symbolPositionIndex >= _moneyMachineSettings.EntrySymbolPositions || symbolPositionIndex == -1;

						// Note that the open-order check here passes the same side as the
						// cancel branch below.
						if (executeExit && openSymbolPosition.EntryPriceUpdated && !HasOpenOrder(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares), TradeType.Market) &&  
						    _exitingPositions.Find(x => x.Symbol == symbol) == null && !_haltedSymbols.Contains(symbol))
						{
							// This uses the same five-second non-trade-wave record as the
							// trailing-stop path, so the two rules block each other for that
							// window.
							_exitingPositions.Add(new ExitingSymbolPosition { Symbol = symbol, Time = DateTime.Now, TradeWave = false });

							//Send Halt/Resume request.
							MarketDataClient.Instance.GetHaltsResumes(symbol, true, r =>
							{
								//Check Halt/Resume data.
								if (HaltResume.PositionExitNotValid(r, _moneyMachineSettings.MaximumHaltResumeMinutes, _account, symbol))
								{
									return;
								}
								else
								{
									PlaceOrder(openSymbolPosition.Symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));

									openSymbolPosition.ExitRuleTriggered = true;
								}
							});

							return;
						}
						else
						{
							//Cancel Exit Order
							if (executeExit && !openSymbolPosition.EntryPriceUpdated && HasOpenOrder(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares), TradeType.Market))
							{
								CancelOpenOrder(openSymbolPosition.Symbol, !openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));

								openSymbolPosition.Open = false;

								return;
							}
						}
					}
				}
				else
				{
					_robot.AddMoneyMachineMessage(_account, "Race form no longer Attached.");
				}
			}
		}

		/// <summary>
		/// Returns the percent gain or loss only when an exit request is started, and null
		/// otherwise. Example: a long entered at 10 with last 9.80 returns -2; a short entered at
		/// 10 with last 9.80 returns 2.
		/// </summary>
		private decimal? ProcessTimeDecayExit(string symbol, bool exitPrompt)
		{
			decimal? percentGainLoss = null;

			MoneyMachineSymbolPositionClass openSymbolPosition = _moneyMachineSymbolPositions.Find(x => x.Symbol == symbol);

			if (openSymbolPosition != null)
			{
				bool executeExit = false;

				//Get the last price of the current symbol from the Top List service.
				double? lastPrice;

				//Update Symbol Rank
				int symbolPositionIndex = GetTopListRowDataSymbolIndex(symbol);

				lastPrice = GetTopListServiceSymbolLastPrice(symbol);

				if (!lastPrice.HasValue)
				{
					_robot.AddMoneyMachineMessage(_account, symbol + " Last Price is null in Toplist Data Feed.");
					return percentGainLoss;
				}

				openSymbolPosition.Rank = symbolPositionIndex + 1;

				double totalMinutesInPosition = 0;

				double exitPrice = 0;

				// Stays null unless the dollar test runs.
				double? exitValue = null;

				//Determine if the possible exit conditions are met.
				if (openSymbolPosition.TimeDecayExitAfterMinutes > 0)
				{
					// At least one required gain, percent or dollars, must be positive for the
					// rule to apply, and a position whose trailing stop is active is skipped.
					if (openSymbolPosition.TimeDecayExitRequiredGainPercent > 0 || openSymbolPosition.TimeDecayExitRequiredGainDollars > 0)
					{
						//Check if position has a trailing stop.
						if (!openSymbolPosition.TrailingStopActivated)
						{
							// The clock starts at the last stay-in-position response when there is
							// one, and otherwise at entry. Example: a response at 10:30 with 15
							// minutes set makes the rule eligible from 10:45.
							if (GuiEnvironment.MinutesBetweenDates(openSymbolPosition.TimeDecayExitStayInPositionRespondedTime ?? openSymbolPosition.EntryTime, GuiEnvironment.GetNowInMarketTimeZone()) >= (double)openSymbolPosition.TimeDecayExitAfterMinutes)
							{
								totalMinutesInPosition = GuiEnvironment.MinutesBetweenDates(openSymbolPosition.EntryTime, GuiEnvironment.GetNowInMarketTimeZone());

								// Example: a long entered at 10 needing 3% gives an exit price of
								// 10.30, so the position exits when the last price is still below
								// 10.30.
								if (openSymbolPosition.TimeDecayExitRequiredGainPercent > 0)
								{
									//Last Price >= Share Price increased by TimeDecayExitRequiredGainPercent for short positions or <= for long positions.
									if (openSymbolPosition.ShortPosition)
										exitPrice = openSymbolPosition.EntryPrice * (double)((100 - openSymbolPosition.TimeDecayExitRequiredGainPercent) / 100);
									else
										exitPrice = openSymbolPosition.EntryPrice * (double)((100 + openSymbolPosition.TimeDecayExitRequiredGainPercent) / 100);

									if (openSymbolPosition.ShortPosition && lastPrice > exitPrice ||
									    !openSymbolPosition.ShortPosition && lastPrice < exitPrice)
									{
										executeExit = true;
									}
								}

								// Either test alone can set executeExit. Example: a long entered
								// at 10 with last 10.20 and 100 shares gives 20, below a required
								// 50, so it exits.
								if (openSymbolPosition.TimeDecayExitRequiredGainDollars > 0)
								{
									if (openSymbolPosition.ShortPosition)
										exitValue = (openSymbolPosition.EntryPrice - lastPrice.Value) * (double)openSymbolPosition.Shares;
									else
										exitValue = (lastPrice.Value - openSymbolPosition.EntryPrice) * (double)openSymbolPosition.Shares;

									if (exitValue < (double)openSymbolPosition.TimeDecayExitRequiredGainDollars)
									{
										executeExit = true;
									}
								}
							}
						}
					}
				}

				// Guards with _timeDecayExitingPositions, which gets the symbol only when
				// exitPrompt is true, so without a prompt nothing here blocks repeat requests.
				if (executeExit && openSymbolPosition.EntryPriceUpdated && !HasOpenOrder(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares), TradeType.Market) &&
				    !_timeDecayExitingPositions.Contains(symbol) && !_haltedSymbols.Contains(symbol))
				{
					if (exitPrompt)
					{
						_timeDecayExitingPositions.Add(symbol);
					}

					if (openSymbolPosition.ShortPosition)
						percentGainLoss = (decimal)((openSymbolPosition.EntryPrice - lastPrice.Value) / openSymbolPosition.EntryPrice * 100);
					else
						percentGainLoss = (decimal)((lastPrice.Value - openSymbolPosition.EntryPrice) / openSymbolPosition.EntryPrice * 100);

					//Send Halt/Resume request.
					MarketDataClient.Instance.GetHaltsResumes(symbol, true, r =>
					{
						//Check Halt/Resume data.
						if (HaltResume.PositionExitNotValid(r, _moneyMachineSettings.MaximumHaltResumeMinutes, _account, symbol, openSymbolPosition))
						{
							return;
						}
						else
						{
							// With the prompt enabled, no order is placed here; only
							// ExitRuleTriggered is set. Without it, the response time is cleared
							// so the next position starts its clock from entry, and the exit order
							// is sent.
							if (openSymbolPosition.TimeDecayExitUserPromptEnabled)
							{
								//If we are here it has been determined that a position in the Open Symbol Positions will be exited.
								openSymbolPosition.ExitRuleTriggered = true;
							}
							else
							{
								openSymbolPosition.TimeDecayExitStayInPositionRespondedTime = null;

								PlaceOrder(symbol, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));

								openSymbolPosition.ExitRuleTriggered = true;
							}
						}
					});
				}
				else
				{
					//Cancel Exit Order
					if (executeExit && !openSymbolPosition.EntryPriceUpdated && HasOpenOrder(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares), TradeType.Market))
					{
						// Reached when an exit is due but the entry price is unconfirmed and a
						// matching market order is working; the position is then marked not open.
						CancelOpenOrder(openSymbolPosition.Symbol, !openSymbolPosition.ShortPosition, Math.Abs(openSymbolPosition.Shares));

						openSymbolPosition.Open = false;
					}
				}
			}

			return percentGainLoss;
		}

		/// <summary>
		/// Sorts the top-list rows in the configured column order, ascending unless the config
		/// contains SHORT_CONFIG_STRING or, with no config, unless short positions are being
		/// created. Returns -1 when there are no rows or the symbol is absent.
		/// </summary>
		private int GetTopListRowDataSymbolIndex(string symbol)
		{
			int index = -1;

			if (_mainRows != null)
			{
				bool ascend;
				if (_config != null)
				{
					ascend = !_config.Contains(SHORT_CONFIG_STRING);
				}
				else
				{
					ascend = !_createShortPositions;
				}

				index = SortRows(_mainRows, _sortColumnInfo, ascend).FindIndex(x => CommonAlertFields.GetSymbol(x, "") == symbol);
			}

			return index;
		}

		/// <summary>
		/// Returns null when no data feed exists for the symbol; null feeds in the list are
		/// skipped.
		/// </summary>
		private double? GetTopListServiceSymbolLastPrice(string symbol)
		{
			double? lastPrice = null;

			SymbolTopListDataFeed symbolTopListDataFeed = _symbolTopListDataFeeds.Find(x => x != null && x.Symbol == symbol);

			if (symbolTopListDataFeed != null)
			{
				lastPrice = symbolTopListDataFeed.LastPrice;
			}

			return lastPrice;
		}

		/// <summary>
		/// Does nothing when either the robot or the account is null, so callers get no sign that
		/// no order was sent.
		/// </summary>
		private void PlaceOrder(string symbol, bool buy, decimal shares)
		{
			if (_robot != null && _account != null)
			{
				_robot.MoneyMachine_TradeSubmitted(symbol, _account, TradeType.Market, buy, shares);
			}
		}

		/// <summary>
		/// The buy flag is passed straight through, so the caller decides which side's order is
		/// cancelled.
		/// </summary>
		private void CancelOpenOrder(string symbol, bool buy, decimal shares)
		{
			if (_robot != null && _account != null)
			{
				_robot.MoneyMachine_CancelOpenOrder(symbol, _account, TradeType.Market, buy, shares);
			}
		}

		/// <summary>
		/// Rebuilds the set from scratch with the symbols of zero-share positions for the
		/// configured account and broker; clearing it first stops symbols from earlier calls from
		/// lingering.
		/// </summary>
		private void CreateZeroSymbolPositionsList()
		{
			_zeroSymbolPositions.Clear();

			IEnumerable<Position> zeroSymbolPositions;

			zeroSymbolPositions = _positionsGrid.Positions.Where(x => x.Shares == 0 && x.Account.UserAccountId == _moneyMachineSettings.UserAccountId && 
			                                                          x.Account.Broker.InternalCode() == _moneyMachineSettings.BrokerInternalCode);

			foreach(Position p in zeroSymbolPositions)
			{
				_zeroSymbolPositions.Add(p.Symbol);
			}
		}

		/// <summary>
		/// Returns the first grid position that matches symbol, account id and broker code, or null
		/// when none matches.
		/// </summary>
		private Position GetPosition(string symbol, int userAccountId, string brokerInternalCode)
		{
			return _positionsGrid.Positions.FirstOrDefault(x => x.Symbol == symbol && x.Account.UserAccountId == userAccountId &&
			                                                              x.Account.Broker.InternalCode() == brokerInternalCode);
		}
	}
}
