/*
 * Manages the per-symbol positions kept in _moneyMachineSymbolPositions: opening or reopening
 * them, and deciding when one must be force-exited. CreateSymbolPosition acts only while
 * auto-trading is running. It either reuses a closed record for the symbol or builds a new one
 * through CreateMoneyMachineSymbolPosition, copies the current settings into the position, then
 * places an order. ProcessProtectiveStop works on one symbol per call: it reads the toplist rank
 * and last price, tracks the favourable price extreme and checks two price-drop stops, then either
 * exits after a halt check or cancels a pending order. GetTradeWaveData wraps the callback-based
 * TradeWaveClient in a Task.
 */
using CefSharp.WinForms.Internals;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using System.Windows.Forms;
using DalneVia;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.TradeWaveClient.Models;
using CyleNia.Extensions;
using CyleNia.TIProGUI;
using static System.Windows.Forms.AxHost;
using static EvvoTia.MoneyMachineExtensionClass;

namespace EvvoTia
{
	public partial class MoneyMachineSessionClass : TopListRequest.Listener
	{
		/// <summary>
		/// Builds a TradeWave signal request and returns a task that completes when
		/// TradeWaveClient.GetSignal invokes its callback with the response. The task has no
		/// timeout or cancellation of its own, so awaiting it waits for that callback.
		/// </summary>
		private Task<TradeWaveResponseModel> GetTradeWaveData(
			string symbol,
			TradeWaveDirection direction)
		{
			// The TaskCompletionSource bridges the callback to the Task: the callback's SetResult
			// is the only thing that completes the returned task.
			var tradeWaveTask = new TaskCompletionSource<TradeWaveResponseModel>();

			// Only an open position with UseTradeWave set supplies per-position parameters; if
			// there is none, every field below falls back to _moneyMachineSettings. A position
			// snapshots the settings when it is opened, so later settings edits do not change
			// requests for an already-open position.
			var openSymbolPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbol && x.Open && x.UseTradeWave);
			// Each property picks its value independently from the same source: the open position
			// if one was found, otherwise the session settings.
			var tradeWaveRequest = new TradeWaveRequestModel
			{
				Symbol = symbol,
				Timeframe = ChartTimeframeMapper.MapFromString(openSymbolPosition != null ? openSymbolPosition.TradeWaveTimeFrame : _moneyMachineSettings.TradeWaveTimeFrame),
				Direction = direction,
				CloudNumber = openSymbolPosition != null ? openSymbolPosition.TradeWaveCloudNumber : _moneyMachineSettings.TradeWaveCloudNumber,
				EntryCloseAboveBottom = openSymbolPosition != null ? openSymbolPosition.TradeWaveCloseAboveBottom : _moneyMachineSettings.TradeWaveCloseAboveBottom,
				EntryCloseAboveTop = openSymbolPosition != null ? openSymbolPosition.TradeWaveCloseAboveTop : _moneyMachineSettings.TradeWaveCloseAboveTop,
				ExitCloseBelowBottom = openSymbolPosition != null ? openSymbolPosition.TradeWaveCloseBelowBottom : _moneyMachineSettings.TradeWaveCloseBelowBottom,
				ExitCloseBelowTop = openSymbolPosition != null ? openSymbolPosition.TradeWaveCloseBelowTop : _moneyMachineSettings.TradeWaveCloseBelowTop,
				PreMarket = openSymbolPosition != null ? openSymbolPosition.TradeWavePreMarket : _moneyMachineSettings.TradeWavePreMarket,
				PostMarket = openSymbolPosition != null ? openSymbolPosition.TradeWavePostMarket : _moneyMachineSettings.TradeWavePostMarket
			};

			// The two exclusion distances use the same source as above, but a zero value means
			// "not set" and leaves the request property untouched rather than sending 0.
			if (openSymbolPosition != null)
			{
				// The percentage is cast to double? to fit the request property;
				// DifferenceBetweenBands is assigned without a cast.
				if (openSymbolPosition.TradeWaveExcludeDistanceAboveTopPercent != 0) tradeWaveRequest.DifferenceAboveTop = (double?)openSymbolPosition.TradeWaveExcludeDistanceAboveTopPercent;
				if (openSymbolPosition.TradeWaveExcludeDistanceBetweenBands != 0) tradeWaveRequest.DifferenceBetweenBands = openSymbolPosition.TradeWaveExcludeDistanceBetweenBands;
			}
			else
			{
				if (_moneyMachineSettings.TradeWaveExcludeDistanceAboveTopPercent != 0) tradeWaveRequest.DifferenceAboveTop = (double?)_moneyMachineSettings.TradeWaveExcludeDistanceAboveTopPercent;
				if (_moneyMachineSettings.TradeWaveExcludeDistanceBetweenBands != 0) tradeWaveRequest.DifferenceBetweenBands = _moneyMachineSettings.TradeWaveExcludeDistanceBetweenBands;
			}

			// A new client is created for every request, using the shared connection and the chart
			// pre/post-market minute settings.
			var tradeWaveClient = new TradeWaveClient(_connectionMaster,ChartGlobalSettings.Charts.PREMARKET_MINUTES, ChartGlobalSettings.Charts.POSTMARKET_MINUTES);
			// The callback result is passed straight to SetResult, so a null response completes
			// the task with null rather than faulting it.
			tradeWaveClient.GetSignal(tradeWaveRequest, (data) => tradeWaveTask.SetResult(data));

			return tradeWaveTask.Task;
		}

		/// <summary>
		/// Opens a market position for the symbol, but only while _autoTradingRunning; otherwise
		/// the call does nothing and places no order. Direction comes from the session-wide
		/// _createShortPositions flag, and the useTradeWave argument plays no part in the result.
		/// The shares argument is expected unsigned.
		/// </summary>
		private void CreateSymbolPosition(string symbol, int rank, decimal shares, double lastPrice, bool useTradeWave)
		{
			if (_autoTradingRunning)
			{
				// Reuses the first closed record for this symbol, if one exists, so a symbol keeps
				// a single record across re-entries. An open record for the symbol is not matched
				// here.
				var existingSymbolPosition = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbol && !x.Open);
				if (existingSymbolPosition != null)
				{
					// The reset below mirrors the field list in CreateMoneyMachineSymbolPosition;
					// a field added to one list must also be added to the other, or a reopened
					// position keeps stale state from its previous trade.
					existingSymbolPosition.Rank = rank;
					// Shares are stored signed: negative for shorts, positive for longs. For
					// example, 100 shares with _createShortPositions true gives -100.
					existingSymbolPosition.Shares = shares * (_createShortPositions == true ? -1 : 1);
					existingSymbolPosition.LastPrice = lastPrice;
					existingSymbolPosition.EntryPrice = lastPrice;
					existingSymbolPosition.ShortPosition = _createShortPositions;
					// A long tracks highs and a short tracks lows, seeded at the entry price.
					// ProcessProtectiveStop later widens the tracked side with Math.Max or
					// Math.Min, and the unused side stays null.
					if (_createShortPositions == false)
					{
						existingSymbolPosition.CurrentHigh = lastPrice;
						existingSymbolPosition.CurrentLow = null;
						existingSymbolPosition.PreviousHigh = lastPrice;
						existingSymbolPosition.PreviousLow = null;
					}
					else
					{
						existingSymbolPosition.CurrentHigh = null;
						existingSymbolPosition.CurrentLow = lastPrice;
						existingSymbolPosition.PreviousHigh = null;
						existingSymbolPosition.PreviousLow = lastPrice;
					}
					// Entry time is taken in the market time zone because ProcessProtectiveStop
					// measures holding time against GetNowInMarketTimeZone for rank adjustment.
					existingSymbolPosition.EntryTime = GuiEnvironment.GetNowInMarketTimeZone();
					existingSymbolPosition.EntryPriceUpdated = false;
					existingSymbolPosition.StopPrice = null;
					existingSymbolPosition.ForcedStopPrice = null;
					existingSymbolPosition.ForcedStopPriceUpdated = false;
					existingSymbolPosition.ForcedStopExit = false;
					existingSymbolPosition.ProtectiveStopExit = false;
					existingSymbolPosition.ProtectiveStopReversedCount = 0;
					existingSymbolPosition.ExitPrice = null;
					existingSymbolPosition.ExitTime = null;
					existingSymbolPosition.ExitPriceUpdated = false;
					existingSymbolPosition.TrailingStopActivationAmount = null;
					existingSymbolPosition.TrailingStopActivated = false;
					existingSymbolPosition.TrailingStopPercent = null;
					existingSymbolPosition.TrailingStopPercentRecalculated = false;
					existingSymbolPosition.TrailingStopAmount = null;
					existingSymbolPosition.TrailingStopAmountUpdated = false;
					existingSymbolPosition.TrailingStopExit = false;
					existingSymbolPosition.ReEntryBlocked = false;
					existingSymbolPosition.TrailingStopReversedCount = 0;
					existingSymbolPosition.ManualExit = false;
					// From here the current session settings are snapshotted into the position,
					// replacing whatever the previous trade used.
					existingSymbolPosition.ManualExitReentryTimeoutMinutes = _moneyMachineSettings.ManualExitReentryTimeoutMinutes;
					existingSymbolPosition.UseTradeWave = _moneyMachineSettings.UseTradeWave;
					existingSymbolPosition.TradeWaveTimeFrame = _moneyMachineSettings.TradeWaveTimeFrame;
					existingSymbolPosition.TradeWaveCloudNumber = _moneyMachineSettings.TradeWaveCloudNumber;
					existingSymbolPosition.TradeWaveCloseAboveTop = _moneyMachineSettings.TradeWaveCloseAboveTop;
					existingSymbolPosition.TradeWaveCloseAboveBottom = _moneyMachineSettings.TradeWaveCloseAboveBottom;
					existingSymbolPosition.TradeWaveExcludeDistanceAboveTopPercent = _moneyMachineSettings.TradeWaveExcludeDistanceAboveTopPercent;
					existingSymbolPosition.TradeWaveExcludeDistanceBetweenBands = _moneyMachineSettings.TradeWaveExcludeDistanceBetweenBands;
					existingSymbolPosition.TradeWaveCloseBelowTop = _moneyMachineSettings.TradeWaveCloseBelowTop;
					existingSymbolPosition.TradeWaveCloseBelowBottom = _moneyMachineSettings.TradeWaveCloseBelowBottom;
					existingSymbolPosition.TradeWaveReentryTimeoutMinutes = _moneyMachineSettings.TradeWaveReentryTimeoutMinutes;
					existingSymbolPosition.TradeWaveStopPrice = null;
					existingSymbolPosition.TradeWaveStopPriceUpdated = false;
					existingSymbolPosition.PriceDropBufferPercent = _moneyMachineSettings.PriceDropBufferPercent;
					existingSymbolPosition.PriceDropMinimumDollars = _moneyMachineSettings.PriceDropMinimumDollars;
					existingSymbolPosition.ForcedPriceDropBufferPercent = _moneyMachineSettings.ForcedPriceDropBufferPercent;
					existingSymbolPosition.ForcedPriceDropMinimumDollars = _moneyMachineSettings.ForcedPriceDropMinimumDollars;
					existingSymbolPosition.ForcedExitReentryTimeoutMinutes = _moneyMachineSettings.ForcedExitReentryTimeoutMinutes;
					existingSymbolPosition.RankAdjustmentMinutes = _moneyMachineSettings.RankAdjustmentMinutes;
					existingSymbolPosition.RankAdjustmentPositions = _moneyMachineSettings.RankAdjustmentPositions;
					existingSymbolPosition.ProtectiveStopReverse = _moneyMachineSettings.ProtectiveStopReverse;
					existingSymbolPosition.ProtectiveStopReverseTimes = _moneyMachineSettings.ProtectiveStopReverseTimes;
					existingSymbolPosition.TrailingStopPriceIncreaseActivationPercent = _moneyMachineSettings.TrailingStopPriceIncreaseActivationPercent;
					existingSymbolPosition.TrailingStopInitialPercent = _moneyMachineSettings.TrailingStopInitialPercent;
					existingSymbolPosition.TrailingStopPriceIncreaseAdjustPercent = _moneyMachineSettings.TrailingStopPriceIncreaseAdjustPercent;
					existingSymbolPosition.TrailingStopTightenPercent = _moneyMachineSettings.TrailingStopTightenPercent;
					existingSymbolPosition.TrailingStopMinimumPercent = _moneyMachineSettings.TrailingStopMinimumPercent;
					existingSymbolPosition.TrailingStopReverse = _moneyMachineSettings.TrailingStopReverse;
					existingSymbolPosition.TrailingStopReverseTimes = _moneyMachineSettings.TrailingStopReverseTimes;
					existingSymbolPosition.TrailingStopSymbolPositions = _moneyMachineSettings.TrailingStopSymbolPositions;
					existingSymbolPosition.TrailingStopPullbackPercent = _moneyMachineSettings.TrailingStopPullbackPercent;
					existingSymbolPosition.ReEntryAboveExitPricePercent = _moneyMachineSettings.ReEntryAboveExitPricePercent;
					existingSymbolPosition.ReEntryExceedsMaxPositions = _moneyMachineSettings.ReEntryExceedsMaxPositions;
					existingSymbolPosition.ExitPositionOnStop = _moneyMachineSettings.ExitPositionsOnStop;
					existingSymbolPosition.UsePriceAlertForEntry = _moneyMachineSettings.UsePriceAlertsForEntry;
					existingSymbolPosition.UseAlertForEntry = _moneyMachineSettings.UseAlertsForEntry;
					existingSymbolPosition.UseRaceForEntry = _moneyMachineSettings.UseRaceForEntry;
					existingSymbolPosition.UseRaceForExit = _moneyMachineSettings.UseRaceForExit;
					existingSymbolPosition.TimeDecayExitAfterMinutes = _moneyMachineSettings.TimeDecayExitAfterMinutes;
					existingSymbolPosition.TimeDecayExitRequiredGainPercent = _moneyMachineSettings.TimeDecayExitRequiredGainPercent;
					existingSymbolPosition.TimeDecayExitRequiredGainDollars = _moneyMachineSettings.TimeDecayExitRequiredGainDollars;
					existingSymbolPosition.TimeDecayExitReentryTimeoutMinutes = _moneyMachineSettings.TimeDecayExitReentryTimeoutMinutes;
					existingSymbolPosition.TimeDecayExit = false;
					existingSymbolPosition.TimeDecayExitStayInPositionRespondedTime = null;
					// Open is set last, after every field has been reset.
					existingSymbolPosition.Open = true;
				}
				else
				{
					// entryPriceUpdated is passed as false. ProcessProtectiveStop treats a false
					// value as a position whose order may still be pending, and cancels rather
					// than exits it.
					var symbolPosition = CreateMoneyMachineSymbolPosition(
						symbol,
						rank,
						shares,
						lastPrice,
						false,
						_createShortPositions);

					_moneyMachineSymbolPositions.Add(symbolPosition);
				}

				// Message and order use the unsigned shares argument; the signed value stays on
				// the position record.
				_robot.AddMoneyMachineMessage(_account, string.Format(
					"{0} {1} market position created with {2} share(s).",
					symbol,
					!_createShortPositions ? "Long" : "Short",
					shares));

				// Place order.
				PlaceOrder(
					symbol,
					!_createShortPositions,
					Math.Abs(shares));
			}
		}
		/// <summary>
		/// Builds a fresh, open position record for the symbol from the current session settings
		/// without adding it to the list or placing an order. The share sign and the high/low
		/// seeding follow the session's _createShortPositions, while ShortPosition takes the
		/// shortPosition argument; the caller in this file passes _createShortPositions for it.
		/// </summary>
		public MoneyMachineSymbolPositionClass CreateMoneyMachineSymbolPosition(string symbol, int rank, decimal shares, double lastPrice , bool entryPriceUpdated, bool shortPosition)
		{
			var symbolPosition = new MoneyMachineSymbolPositionClass();
			symbolPosition.Symbol = symbol;
			symbolPosition.Rank = rank;
			symbolPosition.Open = true;
			// Sign convention: negative shares for a short, so 50 shares with short positions
			// enabled become -50.
			symbolPosition.Shares = shares * (_createShortPositions == true ? -1 : 1);
			symbolPosition.LastPrice = lastPrice;
			symbolPosition.EntryPrice = lastPrice;
			// ProcessProtectiveStop uses ShortPosition, not the sign of Shares, to choose the stop
			// direction and the high/low tracking.
			symbolPosition.ShortPosition = shortPosition;
			// Seeds only the side that matters: a long at 12.40 starts with CurrentHigh and
			// PreviousHigh at 12.40 and null lows.
			if (_createShortPositions == false)
			{
				symbolPosition.CurrentHigh = lastPrice;
				symbolPosition.CurrentLow = null;
				symbolPosition.PreviousHigh = lastPrice;
				symbolPosition.PreviousLow = null;
			}
			else
			{
				symbolPosition.CurrentHigh = null;
				symbolPosition.CurrentLow = lastPrice;
				symbolPosition.PreviousHigh = null;
				symbolPosition.PreviousLow = lastPrice;
			}
			// Market-time entry timestamp, used for rank-adjustment holding time.
			symbolPosition.EntryTime = GuiEnvironment.GetNowInMarketTimeZone();
			// The one flag set from an argument rather than reset to a default; it gates whether a
			// triggered stop exits the position or cancels its order.
			symbolPosition.EntryPriceUpdated = entryPriceUpdated;
			symbolPosition.StopPrice = null;
			symbolPosition.ForcedStopPrice = null;
			symbolPosition.ForcedStopPriceUpdated = false;
			symbolPosition.ForcedStopExit = false;
			symbolPosition.ProtectiveStopExit = false;
			symbolPosition.ProtectiveStopReversedCount = 0;
			symbolPosition.ExitPrice = null;
			symbolPosition.ExitTime = null;
			symbolPosition.ExitPriceUpdated = false;
			symbolPosition.TrailingStopActivationAmount = null;
			symbolPosition.TrailingStopActivated = false;
			symbolPosition.TrailingStopPercent = null;
			symbolPosition.TrailingStopPercentRecalculated = false;
			symbolPosition.TrailingStopAmount = null;
			symbolPosition.TrailingStopAmountUpdated = false;
			symbolPosition.TrailingStopExit = false;
			symbolPosition.ReEntryBlocked = false;
			symbolPosition.TrailingStopReversedCount = 0;
			symbolPosition.ManualExit = false;
			symbolPosition.ManualExitReentryTimeoutMinutes = _moneyMachineSettings.ManualExitReentryTimeoutMinutes;
			symbolPosition.UseTradeWave = _moneyMachineSettings.UseTradeWave;
			symbolPosition.TradeWaveTimeFrame = _moneyMachineSettings.TradeWaveTimeFrame;
			symbolPosition.TradeWaveCloudNumber = _moneyMachineSettings.TradeWaveCloudNumber;
			symbolPosition.TradeWaveCloseAboveTop = _moneyMachineSettings.TradeWaveCloseAboveTop;
			symbolPosition.TradeWaveCloseAboveBottom = _moneyMachineSettings.TradeWaveCloseAboveBottom;
			symbolPosition.TradeWaveExcludeDistanceAboveTopPercent = _moneyMachineSettings.TradeWaveExcludeDistanceAboveTopPercent;
			symbolPosition.TradeWaveExcludeDistanceBetweenBands = _moneyMachineSettings.TradeWaveExcludeDistanceBetweenBands;
			symbolPosition.TradeWaveCloseBelowTop = _moneyMachineSettings.TradeWaveCloseBelowTop;
			symbolPosition.TradeWaveCloseBelowBottom = _moneyMachineSettings.TradeWaveCloseBelowBottom;
			symbolPosition.TradeWaveReentryTimeoutMinutes = _moneyMachineSettings.TradeWaveReentryTimeoutMinutes;
			symbolPosition.TradeWaveStopPrice = null;
			symbolPosition.TradeWaveStopPriceUpdated = false;
			symbolPosition.PriceDropBufferPercent = _moneyMachineSettings.PriceDropBufferPercent;
			symbolPosition.PriceDropMinimumDollars = _moneyMachineSettings.PriceDropMinimumDollars;
			symbolPosition.ForcedPriceDropBufferPercent = _moneyMachineSettings.ForcedPriceDropBufferPercent;
			symbolPosition.ForcedPriceDropMinimumDollars = _moneyMachineSettings.ForcedPriceDropMinimumDollars;
			symbolPosition.ForcedExitReentryTimeoutMinutes = _moneyMachineSettings.ForcedExitReentryTimeoutMinutes;
			symbolPosition.RankAdjustmentMinutes = _moneyMachineSettings.RankAdjustmentMinutes;
			symbolPosition.RankAdjustmentPositions = _moneyMachineSettings.RankAdjustmentPositions;
			symbolPosition.ProtectiveStopReverse = _moneyMachineSettings.ProtectiveStopReverse;
			symbolPosition.ProtectiveStopReverseTimes = _moneyMachineSettings.ProtectiveStopReverseTimes;
			symbolPosition.TrailingStopPriceIncreaseActivationPercent = _moneyMachineSettings.TrailingStopPriceIncreaseActivationPercent;
			symbolPosition.TrailingStopInitialPercent = _moneyMachineSettings.TrailingStopInitialPercent;
			symbolPosition.TrailingStopPriceIncreaseAdjustPercent = _moneyMachineSettings.TrailingStopPriceIncreaseAdjustPercent;
			symbolPosition.TrailingStopTightenPercent = _moneyMachineSettings.TrailingStopTightenPercent;
			symbolPosition.TrailingStopMinimumPercent = _moneyMachineSettings.TrailingStopMinimumPercent;
			symbolPosition.TrailingStopReverse = _moneyMachineSettings.TrailingStopReverse;
			symbolPosition.TrailingStopReverseTimes = _moneyMachineSettings.TrailingStopReverseTimes;
			symbolPosition.TrailingStopSymbolPositions = _moneyMachineSettings.TrailingStopSymbolPositions;
			symbolPosition.TrailingStopPullbackPercent = _moneyMachineSettings.TrailingStopPullbackPercent;
			symbolPosition.ReEntryAboveExitPricePercent = _moneyMachineSettings.ReEntryAboveExitPricePercent;
			symbolPosition.ReEntryExceedsMaxPositions = _moneyMachineSettings.ReEntryExceedsMaxPositions;
			symbolPosition.ExitPositionOnStop = _moneyMachineSettings.ExitPositionsOnStop;
			symbolPosition.UsePriceAlertForEntry = _moneyMachineSettings.UsePriceAlertsForEntry;
			symbolPosition.UseAlertForEntry = _moneyMachineSettings.UseAlertsForEntry;
			symbolPosition.UseRaceForEntry = _moneyMachineSettings.UseRaceForEntry;
			symbolPosition.UseRaceForExit = _moneyMachineSettings.UseRaceForExit;
			symbolPosition.TimeDecayExitAfterMinutes = _moneyMachineSettings.TimeDecayExitAfterMinutes;
			symbolPosition.TimeDecayExitRequiredGainPercent = _moneyMachineSettings.TimeDecayExitRequiredGainPercent;
			symbolPosition.TimeDecayExitRequiredGainDollars = _moneyMachineSettings.TimeDecayExitRequiredGainDollars;
			symbolPosition.TimeDecayExitReentryTimeoutMinutes = _moneyMachineSettings.TimeDecayExitReentryTimeoutMinutes;
			symbolPosition.TimeDecayExit = false;
			symbolPosition.TimeDecayExitStayInPositionRespondedTime = null;

			return symbolPosition;
		}

		/// <summary>
		/// Checks the open position for a symbol against two price-drop stops and acts if one is
		/// hit. If the stop hits after the entry price is updated, it requests a halt check and
		/// then a protective exit order. If the entry price is not yet updated and a matching
		/// market order is still open, it cancels that order and closes the record.
		/// </summary>
		private void ProcessProtectiveStop(string symbol)
		{
			// See if there is a open symbol position that has no exit price for this symbol.
			var openSymbolPosition = _moneyMachineSymbolPositions.Find(x =>
				x != null && x.Symbol == symbol && x.ExitPrice == null && x.Open);
			// Only one position is checked: the first open record for the symbol that has no exit
			// price. With none, the call has no effect.
			if (openSymbolPosition != null)
			{
				// Get symbol index in list, this is its rank.
				var symbolIndex = GetTopListRowDataSymbolIndex(symbol);
				// symbolIndex is the zero-based toplist position, and the checks below treat -1 as
				// "not on the list". The last price is read separately and may be null.
				var lastPrice = GetTopListServiceSymbolLastPrice(symbol);
				// A missing last price aborts before any state changes, so rank and highs/lows
				// keep their previous values for this call.
				if (lastPrice == null)
				{
					_robot.AddMoneyMachineMessage(_account, symbol + " Last Price is null in Toplist Data Feed.");
					return;
				}

				// First set the current and prvious low or high of the open symbol position.
				if (openSymbolPosition.ShortPosition == true)
				{
					// For a short the lowest price seen is kept. For example, CurrentLow 9.80 and
					// last price 9.65 give 9.65, and a null low is seeded with the last price.
					openSymbolPosition.CurrentLow = openSymbolPosition.CurrentLow != null
						? Math.Min((double)openSymbolPosition.CurrentLow, (double)lastPrice) : lastPrice;
					openSymbolPosition.PreviousLow = openSymbolPosition.PreviousLow != null
						? Math.Min((double)openSymbolPosition.PreviousLow, (double)lastPrice) : lastPrice;
				}
				else
				{
					// For a long the highest price seen is kept. For example, CurrentHigh 10.20
					// and last price 10.05 leave 10.20.
					openSymbolPosition.CurrentHigh = openSymbolPosition.CurrentHigh != null
						? Math.Max((double)openSymbolPosition.CurrentHigh, (double)lastPrice) : lastPrice;
					openSymbolPosition.PreviousHigh = openSymbolPosition.PreviousHigh != null
						? Math.Max((double)openSymbolPosition.PreviousHigh, (double)lastPrice) : lastPrice;
				}

				// Set Rank of open position.
				openSymbolPosition.Rank = symbolIndex + 1;

				// forceExit collects the result of both stop checks; the second check runs only if
				// the first did not set it.
				var forceExit = false;
				// First check if dropped price to calculate if force exit is needed.
				if (openSymbolPosition.PriceDropBufferPercent != 0 && openSymbolPosition.TrailingStopActivated == false)
				{
					// The ordinary price-drop stop applies only after trailing stop activation has
					// not happened, and only when the symbol has fallen out of the top
					// EntrySymbolPositions rows or left the list. For example, with
					// EntrySymbolPositions 5, index 5 or -1 qualifies and index 4 does not.
					if (symbolIndex >= _moneyMachineSettings.EntrySymbolPositions || symbolIndex == -1)
					{
						double? stopPrice;
						if (openSymbolPosition.ShortPosition == true)
						{
							// Short stop sits above entry. For example, entry 10.00 with buffer 2
							// gives 10.20, a 0.20 distance; with a 0.50 minimum the stop moves out
							// to 10.50.
							stopPrice = openSymbolPosition.EntryPrice * (double)((100 + openSymbolPosition.PriceDropBufferPercent) / 100);
							if (openSymbolPosition.PriceDropMinimumDollars != 0 &&
								((double)stopPrice - openSymbolPosition.EntryPrice) < (double)openSymbolPosition.PriceDropMinimumDollars)
							{
								stopPrice = openSymbolPosition.EntryPrice + (double)openSymbolPosition.PriceDropMinimumDollars;
							}
						}
						else
						{
							// Long stop sits below entry. For example, entry 10.00 with buffer 2
							// gives 9.80; with a 0.50 minimum the distance 0.20 is too small, so
							// the stop becomes 9.50.
							stopPrice = openSymbolPosition.EntryPrice * (double)((100 - openSymbolPosition.PriceDropBufferPercent) / 100);
							if (openSymbolPosition.PriceDropMinimumDollars != 0 &&
								(openSymbolPosition.EntryPrice - (double)stopPrice) < (double)openSymbolPosition.PriceDropMinimumDollars)
							{

								// Clamped at zero so a minimum-dollar distance larger than the
								// entry price cannot yield a negative stop. For example, entry
								// 0.30 with minimum 0.50 gives 0.
								stopPrice = Math.Max(openSymbolPosition.EntryPrice - (double)openSymbolPosition.PriceDropMinimumDollars, 0);
							}
						}
						// StopPrice is recomputed on every call that reaches here, so it follows
						// any change to EntryPrice.
						openSymbolPosition.StopPrice = stopPrice;

						// A long triggers at or below its stop and a short at or above it;
						// equality counts as a hit.
						if ((openSymbolPosition.ShortPosition == true && lastPrice >= stopPrice)
							|| (openSymbolPosition.ShortPosition == false && lastPrice <= stopPrice))
						{
							forceExit = true;

							// Set rank adjustment. After we found the stop has triggered, otherwise it would
							// have made a lot of calls if we trigger on every call because the stop is greage than 10.
							// So it will call rank adjustment numerous times potentially causing this symbol to not
							// become forced exit.
							if (forceExit == true && openSymbolPosition.RankAdjustmentMinutes != 0
								&& openSymbolPosition.RankAdjustmentPositions != 0
								&& GuiEnvironment.MinutesBetweenDates(openSymbolPosition.EntryTime, GuiEnvironment.GetNowInMarketTimeZone()) >= openSymbolPosition.RankAdjustmentMinutes
								&& symbolIndex >= 0 && symbolIndex < openSymbolPosition.RankAdjustmentPositions)
							{
								// Rank adjustment spares a symbol that is still near the top after
								// a minimum hold. For example, with EntrySymbolPositions 5,
								// RankAdjustmentPositions 10 and RankAdjustmentMinutes 15, index 7
								// held 20 minutes is not force-exited, but index 12 is. An
								// off-list index of -1 never qualifies.
								forceExit = false;
							}
						}
					}
				}

				// Second check forced price drop buffer,
				// if forced exit is not true otherwise close out existing position with forced exit.
				if (forceExit == false && openSymbolPosition.ForcedPriceDropBufferPercent != 0 && openSymbolPosition.TrailingStopActivated == false)
				{
					// The forced stop is computed only while ForcedStopPriceUpdated is false. This
					// method never sets that flag, so here it is recomputed on each call unless
					// something else sets it.
					if (openSymbolPosition.ForcedStopPriceUpdated == false)
					{
						double? forcedStopPrice;
						if (openSymbolPosition.ShortPosition == true)
						{
							// Same arithmetic as the ordinary stop but with the forced buffer and
							// minimum. For example, a short at entry 20.00 with a 5 percent buffer
							// gives 21.00.
							forcedStopPrice = openSymbolPosition.EntryPrice * (double)((100 + openSymbolPosition.ForcedPriceDropBufferPercent) / 100);
							if (openSymbolPosition.ForcedPriceDropMinimumDollars != 0 &&
								((double)forcedStopPrice - openSymbolPosition.EntryPrice) < (double)openSymbolPosition.ForcedPriceDropMinimumDollars)
							{
								forcedStopPrice = openSymbolPosition.EntryPrice + (double)openSymbolPosition.ForcedPriceDropMinimumDollars;
							}
						}
						else
						{
							// Long forced stop. For example, entry 20.00 with a 5 percent buffer
							// gives 19.00, lowered to 20.00 - minimum if that 1.00 distance is
							// below ForcedPriceDropMinimumDollars, and never below 0.
							forcedStopPrice = openSymbolPosition.EntryPrice * (double)((100 - openSymbolPosition.ForcedPriceDropBufferPercent) / 100);
							if (openSymbolPosition.ForcedPriceDropMinimumDollars != 0 &&
								(openSymbolPosition.EntryPrice - (double)forcedStopPrice) < (double)openSymbolPosition.ForcedPriceDropMinimumDollars)
							{
								forcedStopPrice = Math.Max(openSymbolPosition.EntryPrice - (double)openSymbolPosition.ForcedPriceDropMinimumDollars, 0);
							}
						}
						openSymbolPosition.ForcedStopPrice = forcedStopPrice;
					}

					// Unlike the first check, the forced stop ignores toplist rank and has no
					// rank-adjustment exemption.
					if ((openSymbolPosition.ShortPosition == true && lastPrice >= openSymbolPosition.ForcedStopPrice)
						|| (openSymbolPosition.ShortPosition == false && lastPrice <= openSymbolPosition.ForcedStopPrice))
					{
						// ForcedStopExit marks that the forced buffer, not the ordinary one,
						// caused the exit.
						forceExit = true;
						openSymbolPosition.ForcedStopExit = true;
					}
				}

				// The exit path requires a triggered stop on a position with an updated entry
				// price. It also requires that no matching market order is open for the absolute
				// share count, that no exit is already in progress for the symbol, and that the
				// symbol is not recorded as halted.
				if (forceExit == true && openSymbolPosition.EntryPriceUpdated == true 
					&& HasOpenOrder(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, openSymbolPosition.ShortPosition, 
					openSymbolPosition.Shares < 0 ? openSymbolPosition.Shares * -1 : openSymbolPosition.Shares, TradeType.Market) == false
					&& _exitingPositions.Find(x => x.Symbol == openSymbolPosition.Symbol) == null
					&& _haltedSymbols.Contains(symbol) == false)
				{
					// The symbol is added to _exitingPositions before the asynchronous halt query,
					// so calls made while the query is pending fail the check above and do not
					// start a second exit.
					ExitingSymbolPosition exitingSymbolPosition = new ExitingSymbolPosition() { Symbol = symbol, Time = DateTime.Now, TradeWave = false };
					_exitingPositions.Add(exitingSymbolPosition);
					// Asks for the symbol's halt/resume records before exiting. The decision is
					// made inside the callback, so the exit order is placed only after the query
					// returns.
					DalneVia.Clients.MarketData.MarketDataClient.Instance.GetHaltsResumes(symbol, true, (haltPayload) =>
					{
						// Any halt or resume record blocks the exit and marks the symbol halted,
						// which keeps later calls out of this path. Only an empty or null payload
						// leads to an order.
						if (haltPayload != null && haltPayload.Count() > 0)
						{
							_haltedSymbols.Add(symbol);
						}
						else
						{
							_robot.AddAutoTradeMessage(_account, string.Format("{0} Exiting position. " +
								"Stop of {1} reached at {2} at market time {3}.",
								symbol,
								openSymbolPosition.StopPrice,
								lastPrice,
								GuiEnvironment.GetNowInMarketTimeZone()));

							// The protective exit uses the last price seen when the stop
							// triggered, not a price fetched inside the callback.
							PlaceProtectiveExitOrder(
								openSymbolPosition.Symbol,
								openSymbolPosition,
								(double)lastPrice,
								DateTime.Now,
								false,
								false,
								false);
						}
					});
				}
				else if (forceExit == true && openSymbolPosition.EntryPriceUpdated == false
					&& HasOpenOrder(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode, openSymbolPosition.ShortPosition, 
					openSymbolPosition.Shares < 0 ? openSymbolPosition.Shares * -1 : openSymbolPosition.Shares, TradeType.Market) == true)
				{
					// A triggered stop with an updated entry price is handled above; here the
					// entry price is not yet updated and a matching market order is still open, so
					// that order is cancelled instead. The side passed is !ShortPosition, the same
					// side PlaceOrder used to open, with the absolute share count.
					CancelOpenOrder(
						openSymbolPosition.Symbol,
						!openSymbolPosition.ShortPosition,
						openSymbolPosition.Shares < 0 ? openSymbolPosition.Shares * -1 : openSymbolPosition.Shares);

					// The record is closed without setting an exit price or time, so
					// CreateSymbolPosition can later reuse it as a closed record for this symbol.
					openSymbolPosition.Open = false;
				}
			}
		}
	}
}
