/*
 * Handles the trading robot form's market data and broker plumbing. Yesterday-close prices are
 * fetched by batching queued symbols into one server request. The replies are applied to
 * instruments and open positions, and a "done" reply flushes the queue again. Incoming alerts are
 * matched to a strategy, broker, account and price, then checked and submitted under a trade lock.
 * Broker connect and disconnect events update the GUI and the per-broker state dictionaries. That
 * state is shared: _brokerConnected and the end-of-load flags gate the close requests through
 * BrokerInitializing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using CefSharp.WinForms;
using LumenWorks.Framework.IO.Csv;
using Newtonsoft.Json;
using CyleNia.Extensions;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using static CyleNia.ServerConnection.TalkWithServer;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI;
using CyleNia.XML;
using WeifenLuo.WinFormsUI.Docking;

namespace EvvoTia
{
	public partial class Robot : Form, ISaveLayout, IMainProgram, ICultureListener, IFont, ISnapToGrid, IAccountStatusChanged, TopListRequest.Listener, IAcceptSymbolLinking, IHaveGrids, ICanRefreshNow, ISymbolLinkingChannel, IHandlesStrategies, ILoadedGlobalSettingsReceiver
	{
		/// <summary>
		/// Projects from a copy of the positions list. Symbols held by several positions appear
		/// once per position.
		/// </summary>
		private List<string> GetSymbols()
		{
			return _positions.ToList().Select(x => x.Symbol).ToList();
		}

		/// <summary>
		/// Queues a symbol only if it is not already waiting, then tries to flush the queue. If the
		/// flush is blocked (not connected, a broker still loading, or a request in flight), the
		/// symbol stays queued for the next flush.
		/// </summary>
		private void RequestYesterdayCloseData(string symbol)
		{
			if (!_yesterdayCloseRequestQueue.Contains(symbol))
			{
				_yesterdayCloseRequestQueue.Enqueue(symbol);
				RequestYesterdayCloseData(false);
			}
		}

		/// <summary>
		/// Returns true while any connected broker still lacks its end-of-positions or
		/// end-of-executions marker. Brokers marked disconnected are skipped, so with none
		/// connected the result is false.
		/// </summary>
		public bool BrokerInitializing()
		{
			foreach (IBroker b in _brokerInterfaces.Values.ToList())
			{
				if (_brokerConnected[b])
				{
					if ((!_receivedPositionsEnd[b]) || (!_receivedExecutionsEnd[b]))
					{
						return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Has three outcomes under _requestLock. When idle with queued symbols, it drains the
		/// queue into one batch. When a request is in flight, it returns and leaves the queue
		/// alone. When idle with an empty queue, it submits profit backfills unless
		/// skipBackFillRequest is set. Example: queue A, B while idle gives one request for "A B";
		/// a call during that request does nothing.
		/// </summary>
		private void RequestYesterdayCloseData(bool skipBackFillRequest = false)
		{
			// Nothing is sent and the queue is kept intact until the connection is up and every
			// connected broker has finished its initial load.
			if (!Connected || BrokerInitializing())
			{
				return;
			}

			lock (_requestLock)
			{
				if ((!_yesterdayCloseRequestInProgress) && (_yesterdayCloseRequestQueue.Count > 0))
				{
					List<string> symbolsToCheck = new List<string>();
					while (_yesterdayCloseRequestQueue.Count > 0)
					{
						string symbolToCheck = _yesterdayCloseRequestQueue.Dequeue();
						// Null entries are dropped so they never reach the joined symbol string.
						if (symbolToCheck != null)
						{
							symbolsToCheck.Add(symbolToCheck);
						}
					}

					if (symbolsToCheck.Count > 0)
					{
						RequestYesterdayCloseData(symbolsToCheck);
					}
				}
				else if (_yesterdayCloseRequestInProgress)
				{
					return;
				}
				else if (!skipBackFillRequest)
				{
					SubmitProfitBackfillRequests();
				}
			}
		}

		/// <summary>
		/// Sends one make_and_show request for the whole batch. Any previous outstanding request is
		/// cancelled first, so only the newest token is live.
		/// </summary>
		private void RequestYesterdayCloseData(List<string> symbols)
		{
			if (_yesterdayCloseRequestCancelToken != null)
			{
				_sendManager.CancelMessage(_yesterdayCloseRequestCancelToken);
			}

			if (symbols.Count > 0)
			{
				foreach (string symbol in symbols)
				{
					// Records every symbol in the batch as requested, overwriting earlier entries.
					_requestedYesterdayClose.AddOrUpdate(symbol, true, (k, v) => true);
				}
				// The command name comes from the brokerage settings node, with "candles_command"
				// as the default.
				string dailyCommand = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.GlobalSettings, "BROKERAGE_PLUS_SETTINGS"), "MAKE_AND_SHOW_COMMAND", "candles_command");
				string dailyPrototype = "daily {{START {{current(\"start\")}}} {CLOSE {{}}} {adjCLOSE {{if_empty(ref(0, \"CLOSE\"), ref(1, \"adjCLOSE\"))}}}} {row_count 10 pack 1}";

				Dictionary<string, byte[]> msg = TalkWithServer.CreateMessage(new object[]
				{
					"command", dailyCommand,
					"subcommand", "make_and_show",
					"prototype", dailyPrototype,
					"symbols", string.Join(" ", symbols),
					"show_errors", null
				});

				// The in-progress flag is set before sending and is cleared only by the "done"
				// reply. Until then, RequestYesterdayCloseData(bool) leaves the queue untouched.
				_yesterdayCloseRequestCancelToken = new CancelToken();
				_yesterdayCloseRequestInProgress = true;
				// The request carries its symbol list so that a null reply can resend exactly the
				// same batch.
				TiqRequest obj = new TiqRequest("", msg);
				obj.Symbols = symbols;
				AddMessage($"{ServerFormats.Now.ToString("hh:mm:ss")} Requested yesterday close data for {symbols.Count} symbols.", "fileonly");
				// GetYesterdayCloseResponse receives every reply, with this request object as its
				// clientId.
				_sendManager.SendMessage(msg, GetYesterdayCloseResponse, true, obj, _yesterdayCloseRequestCancelToken);
			}
		}

		/// <summary>
		/// Each reply is one of three kinds. A null body resends the same symbols under a new
		/// token. A "result" for a symbol is parsed as CSV and applied on the UI thread. A "done"
		/// reply ends the batch and flushes the queue again.
		/// </summary>
		private void GetYesterdayCloseResponse(byte[] body, object clientId)
		{
			string symbol;
			try
			{
				if (body == null)
				{
					TiqRequest req = clientId as TiqRequest;
					if (req != null)
					{
						// The in-progress flag stays set here, because the resend is a
						// continuation of the same batch.
						RequestYesterdayCloseData(req.Symbols);
					}
				}
				else
				{
					XmlNode responseNode = XmlHelper.Node(XmlHelper.Get(body), 0);
					symbol = XmlHelper.Property(responseNode, "symbol", "");
					string type = XmlHelper.Property(responseNode, "type", "");
					if ((type == "result") && (symbol != ""))
					{
						//Found - update the new value.
						_skipBackFillRequest = false;
						// The node text is CSV with a header row, read by column name (START,
						// CLOSE).
						CsvReader readInStream = new CsvReader(new StringReader(XmlHelper.Text(responseNode, "")), true);
						// Each qualifying row overwrites lastClose, so the CLOSE of the last
						// qualifying row wins. Example: rows for two earlier days plus today keep
						// the second earlier day's close. If no row qualifies, lastClose stays 0
						// and nothing is applied below.
						decimal lastClose = 0;
						while (readInStream.ReadNextRecord())
						{
							string start = readInStream["START"];
							double t = 0;
							ServerFormats.TryParse(start, out t);
							// Rows whose START does not give a positive value are skipped.
							if (t > 0)
							{
								DateTime? validDate = ServerFormats.FromTimeT((int)t);
								if (validDate.HasValue)
								{
									//Don't set the value to the current day.
									if (DateTime.UtcNow.ToString("yyyy-MM-dd") != validDate.Value.ToString("yyyy-MM-dd"))
									{
										ServerFormats.TryParse(readInStream["CLOSE"], ref lastClose);
									}
								}
							}
						}

						// Instrument and position changes run on the UI thread. The parsed symbol
						// and lastClose are captured for that work.
						MiscHelper.InvokeIfRequired(this, delegate
						{

							// Only the stock instrument for the symbol is looked up, even if
							// positions trade it under another security type.
							Instrument i = GetInstrument(symbol, "STK");
							if ((i != null) && (lastClose > 0))
							{
								AddMessage(ServerFormats.Now.ToString("hh:mm:ss") + " Got yest close for " + symbol + " and set it to " + lastClose, "fileonly");
								i.YesterdayClose = lastClose;
								//If no quote yet - use the yesterday close until one shows up.
								if (i.Last == 0) i.Last = lastClose;
								UpdateInstrument(i);

								//Also find any open positions for that symbol and set the close price.
								List<Position> poss = _positions.ToList().Where(x => x.Instrument.Symbol == i.Symbol).ToList();
								// Sets the flag when no position holds this symbol and history is
								// complete for all brokers. Any later "result" reply clears it
								// again at the start of its handling.
								if ((poss.Count == 0) && HistoryCompletedForAll())
								{
									_skipBackFillRequest = true;
								}

								// Positions that have their own instrument get the close and last
								// copied in; positions without one are given this instrument. Each
								// position is then marked changed for "YesterdayClose".
								foreach (Position p in poss)
								{
									if (p != null)
									{
										if (p.Instrument != null)
										{
											p.Instrument.YesterdayClose = i.YesterdayClose;
											p.Instrument.Last = i.Last;
										}
										else
										{
											p.Instrument = i;
										}
										p.MarkChanged("YesterdayClose");
									}
								}
							}
						});
					}
					else if (type == "done")
					{
						// Cancels the finished request's token and clears the in-progress flag.
						// The queue is then flushed: symbols queued meanwhile are sent now, or
						// backfills are submitted if nothing is queued.
						_sendManager.CancelMessage(_yesterdayCloseRequestCancelToken);
						_yesterdayCloseRequestInProgress = false;
						//If no open positions were served up - make sure we don't request backfills or charts will show "loading" forever.
						RequestYesterdayCloseData(_skipBackFillRequest);
						_skipBackFillRequest = false;
						// Set after the flush, so it becomes true once the first batch completes.
						ReceivedHistoricalData = true;
					}
				}
			}
			catch (Exception e)
			{
				// Exceptions are logged with their stack trace and not rethrown.
				AddMessage("Exception in GetYesterdayCloseResponse: " + e.Message + ", st=" + e.StackTrace, "N/A");
			}
		}

		/// <summary>
		/// Pass-through to the profit continuum, which owns the filtering.
		/// </summary>
		public void ProfitContinuumApplyPositionsFilter(BindingList<Position> filteredPositions)
		{
			_profitContinuum.ApplyPositionsFilter(filteredPositions);
		}

		public void ProfitContinuumRemovePositionsFilter()
		{
			_profitContinuum.RemovePositionsFilter();
		}

		/// <summary>
		/// When no strategy is passed, it picks the last strategy whose Name equals the alert's
		/// StrategyName. Otherwise it takes the first with a matching Long direction, otherwise the
		/// first strategy. Example: name "", IsLong false, strategies [A long, B short] gives B.
		/// </summary>
		public void ProcessAlertReceived(RowData rowData, TradingStrategy strategy = null, decimal? price = null)
		{
			if (strategy == null)
			{
				string strategyName = "";
				bool isLong = true;
				if (rowData != null)
				{
					strategyName = rowData.GetAsString("StrategyName", "");
					isLong = (rowData.GetAsBool("IsLong")).Value;
				}

				//First try to find name for strategy.
				foreach (TradingStrategy s in _strategies.ToList())
				{
					// There is no break, so when names repeat the last matching strategy is
					// chosen.
					if (strategyName == s.Name)
					{
						strategy = s;
					}
				}

				//If no name found - try to get long strat if alert is long.
				if (strategy == null)
				{
					foreach (TradingStrategy s in _strategies.ToList())
					{
						if (isLong == s.Long)
						{
							strategy = s;
							break;
						}
					}
				}

				//Still not found - just use first created one.
				if ((strategy == null) && (_strategies.Count > 0))
				{
					strategy = _strategies[0];
				}
			}

			// With no strategies defined, the alert is dropped without a log entry.
			if (strategy == null)
			{
				return;
			}

			IBroker broker = null;

			//Grab broker through strat.
			if ((strategy != null) && (strategy.Broker != null))
			{
				broker = strategy.Broker;
			}

			//If strategy has account - see if has broker
			Account account = null;
			// An account's broker overrides the strategy's own broker.
			if (strategy.Account != null)
			{
				account = strategy.Account;
				if ((account != null) && (account.Broker != null))
				{
					broker = account.Broker;
				}
			}

			//If account exists - check account broker.
			if ((broker == null) && (account != null) && (account.Broker != null))
			{
				broker = account.Broker;
			}

			//If in account name - see if it contains broker.
			if ((broker == null) && (!string.IsNullOrEmpty(strategy.AccountName)))
			{
				// As a last resort, the broker is looked up from the strategy's account name.
				broker = GetBroker(strategy.AccountName);
			}

			//If account name not null, get account with it.
			if ((broker != null) && (!string.IsNullOrEmpty(strategy.AccountName)))
			{
				// Once a broker is known, a non-empty account name re-resolves the account through
				// that broker, replacing strategy.Account.
				account = GetAccount(broker, strategy.AccountName);
			}

			string symbol = CommonAlertFields.GetSymbol(rowData);
			string stratDescription = GetStrategyDescription(strategy);
			// For AI trades, the log shows "AI: " plus the strategy name instead of the full
			// description.
			if (rowData.GetAsString("IS_AI_TRADE", "") == "1")
			{
				stratDescription = "AI: " + strategy.Name;
			}
			AddMessage("Received alert for " + symbol + " from " + strategy.Name + ", rowdata=" + rowData + ", strategy=" + stratDescription, "Alert Received");

			//If broker connected, check filter. If no filter - get current one.
			string sType = "STK";

			// The instrument is a CFD only when both the strategy and the global setting allow it;
			// otherwise it is a stock.
			if (strategy.CfdEnabled && CfdsEnabled)
			{
				sType = "CFD";
			}

			Instrument instrument = new Instrument(symbol, sType);
			// The instrument is registered even if the alert is rejected later.
			AddInstrumentIfRequired(instrument);

			if ((broker != null) && broker.IsConnected())
			{
				//Get current price.
				if (CommonAlertFields.GetPrice(rowData) == 0)
				{
					TimeSpan ts = ServerFormats.Now - instrument.QuoteUpdated;
					if (price != null)
					{
						rowData.Data[CommonAlertFields.PRICE] = price.Value;
					}
					else if ((instrument.Last > 0) && (ts.TotalSeconds < 5))
					{
						rowData.Data[CommonAlertFields.PRICE] = instrument.Last;
					}
					else if (broker.IsConnected())
					{
						QueueTradeSignalForQuote(rowData, strategy, broker);
						return;
					}
				}

				// Missing filter values trigger a one-off, single-symbol, non-streaming top-list
				// request with extra columns. This form is the listener and the TradingSignal is
				// the tag. The alert stops here, so any further handling of it has to come from
				// that reply.
				if (!strategy.RequiredFiltersAvailable(rowData))
				{
					List<string> filtersNeeded = strategy.FilterValuesNeeded(rowData);
					TopListRequest req = new TopListRequest();
					req.SingleSymbol = symbol;
					req.Streaming = false;
					req.OutsideMarketHours = true;
					req.UseDatabase = true;
					foreach (string filter in filtersNeeded)
					{
						req.AddExtraColumn(filter);
					}
					TradingSignal signal = new TradingSignal(strategy, symbol, rowData);
					LogMessage(new RobotMessage("Queueing filter value request for symbol " + symbol + " for filters: " + string.Join(", ", filtersNeeded.ToArray())), true);
					req.Send(ConnectionMaster.SendManager, this, signal);
					return;
				}
			}
			else
			{
				AddMessage("Alert received for " + symbol + " from " + strategy.Name + " but broker not connected.", "Order Not Sent");
				return;
			}

			// A HISTORICAL value of 2 marks a historical alert. A positive MANUALLY_INITIATED
			// value marks a manual one.
			bool isHistorical = (rowData.GetAsInt(CommonAlertFields.HISTORICAL, 0) == 2);
			bool isManual = (rowData.GetAsDouble("MANUALLY_INITIATED", 0) > 0);

			// The lock makes one alert's decision and submission finish before another alert's
			// decision reads the position snapshot.
			lock (_tradeLock)
			{
				TradeDecision decision = BrokerManager.ShouldTakeTrade(rowData, strategy, _positions.ToList());
				// Historical alerts trade only when they were manually initiated.
				if (decision.TakeTrade && ((!isHistorical) || isManual))
				{
					// A positive CancelPrevious value cancels the instrument's open entry orders
					// before the new ones are submitted.
					if (rowData.GetAsDouble("CancelPrevious", 0) > 0)
					{
						CancelOpenEntryOrders(instrument);
					}
					AddMessage("Sending trade for " + symbol + " from " + strategy.Name + ", rowdata=" + rowData.ToString(), "Order Sent");
					broker.SubmitOrders(account, instrument, rowData, strategy);
				}
				else
				{
					// When a rejection has a defined reason, the instrument is dropped from
					// OrdersBeingSent.
					if ((decision.ReasonCode != TradeDecisionReason.Undefined) && (strategy.OrdersBeingSent.Contains(instrument)))
					{
						strategy.OrdersBeingSent.Remove(instrument);
					}

					if (isHistorical)
					{
						AddMessage("Alert received for " + symbol + " from " + strategy.Name + " but not sending since was historical alert.", "Order Not Sent");
					}
					else
					{
						AddMessage("Alert received for " + symbol + " from " + strategy.Name + " but not sending: " + decision.Reason, "Order Not Sent");
					}
				}
			}
		}

		/// <summary>
		/// Logs how long the broker was up and its disconnect count, marks it disconnected and
		/// resets the GUI. It then removes the broker's items and resets its end flags so the next
		/// connect reloads. Profit charts are cleared only if the broker held positions. Everything
		/// is wiped when Connected reads false.
		/// </summary>
		private void _broker_onDisconnected(IBroker broker)
		{
			try
			{
				string timeSinceConnect;
				DateTime connectedAt;
				// Example: connected 95.4 s ago gives "95s"; with no recorded connect time it
				// gives "unknown".
				timeSinceConnect = _brokerConnectTime.TryGetValue(broker, out connectedAt)
					? $"{(DateTime.Now - connectedAt).TotalSeconds:F0}s"
					: "unknown";

				// The counter starts at 0 and rises once per disconnect. _broker_onConnected
				// reports it as the reconnect number.
				if (!_brokerReconnectCount.ContainsKey(broker)) _brokerReconnectCount[broker] = 0;
				_brokerReconnectCount[broker]++;
				_brokerDisconnectTime[broker] = DateTime.Now;
				AddMessage(
					$"Broker disconnected: {broker.Name()}, was connected for {timeSinceConnect}, disconnect #{_brokerReconnectCount[broker]} this session",
					"N/A");
				RobotPerfLog.Log(this, $"Broker disconnected: {broker.Name()}, was connected for {timeSinceConnect}, disconnect #{_brokerReconnectCount[broker]} this session");

				_brokerConnected[broker] = false;
				// Captured before ResetBroker removes the broker's positions, so the check below
				// sees what the broker held.
				List<Position> positionsForBroker = _positions.ToList().Where(x => x.Broker == broker).ToList();
				MiscHelper.InvokeIfRequired(this, delegate
				{
					if (_connectButtons.ContainsKey(broker)) _connectButtons[broker].Enabled = true;
					if (_disconnectButtons.ContainsKey(broker)) _disconnectButtons[broker].Enabled = false;

					if (_brokerLabels.ContainsKey(broker)) _brokerLabels[broker].BackColor = Color.LightPink;
					UpdateConnectionTitle();
					UpdateWindowTitle();
					if (_brokerToolStripItems.ContainsKey(broker))
					{
						_brokerToolStripItems[broker].Text = broker.Name() + "";
						_brokerToolStripItems[broker].Checked = false;
						_brokerToolStripItems[broker].ForeColor = Color.Black;
						if (broker.ImageOff() != null)
						{
							_brokerToolStripItems[broker].DropDownItems[0].Image = broker.ImageOff();
							_brokerToolStripItems[broker].DropDownItems[0].Text = "Connect";
						}
					}
					UpdateConnectMenuText();
					UpdateConnectedStatus();
				});

				//Receiving the kPositionsEnd from disconnected broker cleans up the positions 
				//for all brokers - need to reset here for just broker.
				ResetBroker(broker);

				//Make sure end is only handled once per broker.
				if (_receivedPositionsEnd.ContainsKey(broker)) _receivedPositionsEnd[broker] = false;
				if (_receivedExecutionsEnd.ContainsKey(broker)) _receivedExecutionsEnd[broker] = false;

				if (positionsForBroker.Count > 0)
				{
					ClearProfitCharts();
					if (_historicalDataCompletedSymbols.ContainsKey(broker)) _historicalDataCompletedSymbols[broker].Clear();
					if (_historicalDataRequestedSymbols.ContainsKey(broker)) _historicalDataRequestedSymbols[broker].Clear();
					if (_startedMarketFeed.ContainsKey(broker)) _startedMarketFeed[broker].Clear();
					// Symbol linking stays paused until history has completed for every broker.
					_symbolLinkingPaused = !HistoryCompletedForAll();
				}

				//Clear data.
				if (!Connected)
				{
					// When Connected reads false, all shared collections, the profit continuum and
					// the requested-close record are cleared. Shared views are then refreshed.
					CallAllToolConnectionClosed();
					UpdateReceivedExecutionsEnd(false);
					_requestedYesterdayClose.Clear();
					_accounts.Clear();
					_positions.Clear();
					_positionsByInstrument.Clear();
					_orders.Clear();
					_executions.Clear();
					_profitContinuum.Reset();
					_sharesTraded.Clear();
					_symbolLinkingPaused = true;
					UpdateSharedOrders();
					UpdateSharedExecutions();
					UpdateSharedPositions();
					// Clear the trade data of every open chart so its trade markers
					// are redrawn as blank on disconnect.
					MiscHelper.InvokeIfRequired(this, delegate
					{
						foreach (Charts chart in Charts.GetAllOpenCharts())
						{
							try
							{
								chart.ClearBrowserTradeDataOnBrokerDisconnected();
							}
							catch (Exception)
							{
								// A chart that fails to clear is skipped.
							}
						}
					});
				}
			}
			catch (Exception e)
			{
				AddMessage("Exception in disconnection from broker " + broker.Name() + ", " + e.Message + ", st=" + e.StackTrace, "N/A");
			}
		}

		/// <summary>
		/// Removes the broker's accounts, positions, orders and executions on the UI thread. Each
		/// loop runs backwards, so removing by index never skips the next item.
		/// </summary>
		private void ResetBroker(IBroker broker)
		{
			MiscHelper.InvokeIfRequired(this, delegate
			{
				for (int i = _accounts.Count - 1; i >= 0; i--)
				{
					if (_accounts[i].Broker == broker)
					{
						_accounts.RemoveWithoutNotifying(_accounts[i]);
					}
				}

				for (int i = _positions.Count - 1; i >= 0; i--)
				{
					if (_positions[i].Broker == broker)
					{
						_positions.RemoveWithoutNotifying(_positions[i]);
					}
				}

				for (int i = _orders.Count - 1; i >= 0; i--)
				{
					if (_orders[i].Broker == broker)
					{
						_orders.RemoveWithoutNotifying(_orders[i]);
					}
				}

				for (int i = _executions.Count - 1; i >= 0; i--)
				{
					if (_executions[i].Broker == broker)
					{
						_executions.RemoveWithoutNotifying(_executions[i]);
					}
				}
			});
		}

		/// <summary>
		/// Marks the broker as no longer connecting, pauses symbol linking and switches the GUI to
		/// connected. It thaws metadata for the broker's accounts and then sets the connected
		/// flags. Finally it logs the session label and starts the daily reset timer.
		/// </summary>
		private void _broker_onConnected(IBroker broker)
		{
			try
			{
				// Makes sure the key exists before the indexer assignment.
				if (!_brokerConnecting.ContainsKey(broker))
				{
					_brokerConnecting.Add(broker, false);
				}
				_brokerConnecting[broker] = false;
				_symbolLinkingPaused = true;
				MiscHelper.InvokeIfRequired(this, delegate
				{
					if (_connectButtons.ContainsKey(broker)) _connectButtons[broker].Enabled = false;
					if (_disconnectButtons.ContainsKey(broker)) _disconnectButtons[broker].Enabled = true;

					if (_brokerLabels.ContainsKey(broker)) _brokerLabels[broker].BackColor = Color.LightGreen;
					UpdateConnectionTitle();
					UpdateWindowTitle();
					if (_brokerToolStripItems.ContainsKey(broker))
					{
						_brokerToolStripItems[broker].Text = broker.Name() + " (Connected)";
						_brokerToolStripItems[broker].Checked = true;
						_brokerToolStripItems[broker].ForeColor = Color.Green;
						if (broker.ImageOn() != null)
						{
							_brokerToolStripItems[broker].DropDownItems[0].Image = broker.ImageOn();
							_brokerToolStripItems[broker].DropDownItems[0].Text = "Disconnect";
						}
					}
					UpdateConnectMenuText();
					UpdateConnectedStatus();
					AttachItemsQueuedForGui(broker);
					UpdateReceivedExecutionsEnd(false);

					if (_profitContinuum != null)
					{
						_profitContinuum.Positions = _positions;
					}
				});

				//Unfreeze data - back to correct.
				foreach (Account a in _accounts.ToList().Where(x => x.Broker == broker))
				{
					ThawRobotMetadata(broker, a);
				}

				// _brokerConnected is set only after the GUI work and thaw, so BrokerInitializing
				// ignores this broker until here.
				_brokerConnected[broker] = true;
				_brokerConnectTime[broker] = DateTime.Now;
				Connected = true;
				// Example: two earlier disconnects, the last 30 s ago, gives " (reconnect #2,
				// gap=30s)"; with no disconnects it gives " (initial connect)".
				int reconnectCount = _brokerReconnectCount.ContainsKey(broker) ? _brokerReconnectCount[broker] : 0;
				string gapInfo = _brokerDisconnectTime.TryGetValue(broker, out DateTime disconnectedAt)
					? $", gap={(DateTime.Now - disconnectedAt).TotalSeconds:F0}s"
					: "";
				string sessionLabel = reconnectCount > 0
					? $" (reconnect #{reconnectCount}{gapInfo})"
					: " (initial connect)";
				AddMessage("Broker connected: " + broker.Name() + sessionLabel, "N/A");
				RobotPerfLog.Log(this, "Broker connected: " + broker.Name() + sessionLabel);
				StartDailyResetTimer();
				LogConnection(broker);
			}
			catch (System.Exception e)
			{
				AddMessage("Error on onConnected routine: " + e.Message + ", st=" + e.StackTrace, "N/A");
			}
		}

		/// <summary>
		/// Does nothing while the robot is closing. It covers docked tab pages and floating forms
		/// the same way. Positions grids redraw with a flag saying whether any positions remain.
		/// P&amp;L controls clear and reload only after their initial chart has been shown.
		/// </summary>
		private void ClearProfitCharts()
		{
			if (_robotClosing) return;
			IEnumerable<TITabPageWithSingleControl> c = GuiEnvironment.GetAll(this, typeof(TITabPageWithSingleControl)).OfType<TITabPageWithSingleControl>();
			bool anyOpenPositions = false;
			if (_positions.Count > 0) anyOpenPositions = true;
			foreach (TITabPageWithSingleControl p in c)
			{
				PositionsGrid pg = p.TheControl as PositionsGrid;
				if (pg != null)
				{
					//Clear data.
					pg.ProfitChartClearRedraw(anyOpenPositions);
				}
				else
				{
					ChromiumProfitLossControl pl = p.TheControl as ChromiumProfitLossControl;
					if (pl != null)
					{
						if (pl.ProfitLossTypeSetting == ChromiumProfitLossControl.ProfitLossType.SUMMARY)
						{
							if (pl.InitialProfitLossSummaryChartShown())
							{
								pl.ClearProfitLossSummaryDataPoints();
								pl.LoadChartURL();
							}
						}
						else if (pl.ProfitLossTypeSetting == ChromiumProfitLossControl.ProfitLossType.DETAIL)
						{
							if (pl.InitialProfitLossDetailChartShown())
							{
								pl.ClearProfitLossDetailDataPoints();
								pl.LoadChartURL();
							}
						}
					}
				}
			}

			// Disposed forms are filtered out, and the list is copied before iterating.
			foreach (FormWithSingleControl f in Application.OpenForms.OfType<FormWithSingleControl>().Where(x => !x.IsDisposed).ToList())
			{
				PositionsGrid pg = f.TheControl as PositionsGrid;
				if (pg != null)
				{
					//Clear data.
					pg.ProfitChartClearRedraw(anyOpenPositions);
				}
				else
				{
					ChromiumProfitLossControl pl = f.TheControl as ChromiumProfitLossControl;
					if (pl != null)
					{
						if (pl.ProfitLossTypeSetting == ChromiumProfitLossControl.ProfitLossType.SUMMARY)
						{
							if (pl.InitialProfitLossSummaryChartShown())
							{
								pl.ClearProfitLossSummaryDataPoints();
								pl.LoadChartURL();
							}
						}
						else if (pl.ProfitLossTypeSetting == ChromiumProfitLossControl.ProfitLossType.DETAIL)
						{
							if (pl.InitialProfitLossDetailChartShown())
							{
								pl.ClearProfitLossDetailDataPoints();
								pl.LoadChartURL();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Tells the server about the broker log-in, sending the program version and broker name.
		/// It is sent without a callback, and exceptions are ignored.
		/// </summary>
		private void LogConnection(IBroker broker)
		{
			try
			{
				_sendManager.SendMessage(TalkWithServer.CreateMessage(new object[]
				{
					"command", "execution_message",
					"action", "log_in",
					"vendor_id", GuiEnvironment.GetProgramVersionId(),
					"source", broker.Name()
				}));
			}
			catch
			{
			}
		}
	}
}
