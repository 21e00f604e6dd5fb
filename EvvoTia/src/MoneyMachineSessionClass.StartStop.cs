/*
 * Runs and stops an automated trading session on one broker account. StartAutoTradingOnAccount
 * finds the account, subscribes to broker, chart-list and market-data events, then picks at most
 * one entry source, in this priority order: price alerts, streaming alerts, a race form, a
 * one-second timer that adopts existing positions, or a streaming top list. StopAutoTrading tests
 * the same settings flags in the same order to tear down that source, so the flags must not change
 * between start and stop. Top-list rows flow through OnRowData into auto-trade processing and
 * per-symbol data feeds, and trade quotes are routed to the feed for their symbol.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Timers;
using System.Windows.Forms;
using Newtonsoft.Json;
using DalneVia.Clients.MarketData;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.TradeWaveClient.Models;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.RealTimeStockRace;
using static CyleNia.ZenbeLio.TopListRequest;

namespace EvvoTia
{
    public partial class MoneyMachineSessionClass : TopListRequest.Listener
    {
        /// <summary>
        /// Returns "started" when an account matching both the settings' user account id and broker
        /// code is found and its broker is connected, and "accountnotfound" otherwise. The optional
        /// race form is used only by the race branch, and only when no race form is already
        /// attached.
        /// </summary>
        private string StartAutoTradingOnAccount(RealTimeStockRaceForm realTimeStockRaceForm = null)
        {
            string returnValue = "notstarted";
            // FirstOrDefault yields null when nothing matches, which, like a disconnected broker,
            // leads to "accountnotfound".
            _account = _positionsGrid.Accounts.FirstOrDefault(x => x.UserAccountId == _moneyMachineSettings.UserAccountId && x.Broker.InternalCode() == _moneyMachineSettings.BrokerInternalCode);
            if (_account != null && _account.Broker.IsConnected())
            {
                // StopAutoTrading removes this handler, so each start should be paired with a
                // stop.
                _account.Broker.Disconnected += Broker_onDisconnected;

                // The session starts with no tracked symbol positions. AddNonManagedPosition and
                // the race position check both read this list.
                _moneyMachineSymbolPositions.Clear();
                
                _robot.AddMoneyMachineMessage(_account, "Money Machine Auto Trading Started.");
                TILogger.Information("Money Machine Auto Trading Started.", "MoneyMachineSessionClass.StartAutoTrading", _account.Broker.Name(), _moneyMachineSettings);
                // This flag gates StopAutoTrading, ProcessNonManagedPositions,
                // AddNonManagedPosition and CheckForSymbolPositionsExitTime.
                _autoTradingRunning = true;
                _autoTradingStartTime = DateTime.Now;
                returnValue = "started";

                if (_showChart)
                {
                    // An existing, undisposed treemap control is reused and renamed for the
                    // account. Otherwise one is looked up by account name, and only if none exists
                    // is the widget started as a tab and looked up again.
                    if (_chromiumTreemapControl != null && !_chromiumTreemapControl.IsDisposed)
                    {
                        _chromiumTreemapControl.AccountName = _account.PrivacyName;
                    }
                    else
                    {
                        _chromiumTreemapControl = _robot.GetMoneyMachineTreemapControl(_account.PrivacyName);
                        if (_chromiumTreemapControl == null)
                        {
                            _robot.StartWidget(BrokerManagerWidget.MoneyMachineTreemapChart, BrokerManagerWidgetStartType.Tab, _account.PrivacyName);
                            _chromiumTreemapControl = _robot.GetMoneyMachineTreemapControl(_account.PrivacyName);
                        }
                    }
                    BringTreemapToFront();
                    // StopAutoTrading disables this timer under the same _showChart check.
                    _treemapTimer.Enabled = true;
                }

                BringPositionsGridToFront();
                _robot.OpenMoneyMachineMessagesTab();
                // The second call puts the positions grid back in front after the messages tab has
                // been opened.
                BringPositionsGridToFront();

                // StopAutoTrading removes these handlers with new delegate instances. That works
                // because delegate removal matches on target and method, not on instance.
                GuiEnvironment.MoneyMachineChartPositionDataList.ListChanged += new ListChangedEventHandler(MoneyMachineChartPositionData_ListChanged);
                GuiEnvironment.MoneyMachineChartPositionDataList.BeforeRemove += new EventHandler<ListChangedEventArgs>(MoneyMachineChartPositionData_BeforeRemove);

                CreateZeroSymbolPositionsList();

                // These callbacks are removed in StopAutoTrading. OnTradeQuote forwards each quote
                // to the feed for its symbol.
                MarketDataClient.Instance.AddCallbacks(OnTradeQuote, OnConnectionFailed);

                FixStartAndCutOffDate();

                // Only the first true flag in this chain is acted on. For example, when both price
                // alerts and streaming alerts are set, only price alerts are used, and
                // StopAutoTrading unwinds only that branch.
                if (_moneyMachineSettings.UsePriceAlertsForEntry)
                {
                    SetTradeDirection();
                    GuiEnvironment.LimitAlertsMessageManager.MessageProcessed += ProcessPriceAlerts;
                }
                else if (_moneyMachineSettings.UseAlertsForEntry)
                {
                    SetTradeDirection();
                    // The alerts object is kept in a field so that StopAutoTrading can stop it and
                    // unsubscribe.
                    _streamingAlerts = _connectionMaster.StreamingAlertsManager.GetAlerts(_moneyMachineSettings.Config, true);
                    _streamingAlerts.StreamingAlertsData += ProcessStreamingAlertsData;
                    _streamingAlerts.Start();
                }
                else if (_moneyMachineSettings.UseRaceForEntry)
                {
                    SetTradeDirection();
                    // Attachment is tried in this order: an already attached form, then the form
                    // passed in, then AttachToRaceForm(false). The last also starts the race if it
                    // is not running. Each success installs the position check and starts the
                    // one-second race data timer.
                    if (CheckForAttachedRaceForm())
                    {
                        AssignCheckRacePosition();
                        StartProcessRaceDataTimer();
                    }
                    else if (realTimeStockRaceForm != null)
                    {
                        _realTimeStockRaceForm = realTimeStockRaceForm;
                        AssignCheckRacePosition();
                        StartProcessRaceDataTimer();
                    }
                    else if (AttachToRaceForm(false))
                    {
                        if (!_realTimeStockRaceForm.RaceRunning)
                            _realTimeStockRaceForm.StartStopRaceClick();
                        AssignCheckRacePosition();
                        StartProcessRaceDataTimer();
                    }
                    else
                    {
                        _robot.AddMoneyMachineMessage(_account, "Unable to find a Race form to attach.");
                        if (OpenRaceCloudLink())
                        {
                            // When a race link was opened, this timer retries attaching every
                            // second. Its handler disables it during each try and re-enables it on
                            // failure, so it keeps polling until it attaches or StopAutoTrading
                            // disables it.
                            _attachToRaceTimer = new System.Timers.Timer(1000);
                            _attachToRaceTimer.Elapsed += _attachToRaceTimer_Elapsed;
                            _attachToRaceTimer.AutoReset = true;
                            _attachToRaceTimer.Enabled = true;
                        }
                    }
                }
                else if (string.IsNullOrEmpty(_moneyMachineSettings.Config) && _moneyMachineSettings.AutoAddManualPositions)
                {
                    CreateAdditionalColumns(null); // Creates optional columns so one them can be specified as a filter;
                    // CreateAdditionalColumns(null) always includes the filter code's column, so
                    // this Find succeeds. If the filter code is a fixed one such as "Price", the
                    // fixed column is found instead.
                    if (_sortColumnInfo == null)
                    {
                        _sortColumnInfo = _additionalColumns.Find(x => x.InternalCode == _moneyMachineSettings.FilterCode);
                    }
                    StartProcessManualPositionsTimer();
                }
                else if (!string.IsNullOrEmpty(_moneyMachineSettings.Config))
                {
                    StartTopList();
                }
            }
            else
            {
                returnValue = "accountnotfound";
            }
            return returnValue;
        }

        /// <summary>
        /// Each call creates a new one-second, repeating timer. StopProcessManualPositionsTimer
        /// disables it and unsubscribes its handler.
        /// </summary>
        private void StartProcessManualPositionsTimer()
        {
            _processManualPositionsTimer = new System.Timers.Timer(1000);
            _processManualPositionsTimer.Elapsed += _processManualPositionsTimer_Elapsed;
            _processManualPositionsTimer.AutoReset = true;
            _processManualPositionsTimer.Enabled = true;
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on thread-pool threads. Disabling the timer before
        /// the work and re-enabling it after keeps ticks from overlapping when processing takes
        /// longer than a second.
        /// </summary>
        private void _processManualPositionsTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _processManualPositionsTimer.Enabled = false;
            ProcessNonManagedPositions();
            _processManualPositionsTimer.Enabled = true;
        }

        /// <summary>
        /// The timer must already exist. StopAutoTrading calls this only in the same mode branch
        /// that created it.
        /// </summary>
        private void StopProcessManualPositionsTimer()
        {
            _processManualPositionsTimer.Enabled = false;
            _processManualPositionsTimer.Elapsed -= _processManualPositionsTimer_Elapsed;
        }

        /// <summary>
        /// Same pattern as the manual-positions timer: one-second ticks, and the handler pauses the
        /// timer while ProcessRaceData runs.
        /// </summary>
        private void StartProcessRaceDataTimer()
        {
            _processRaceDataTimer = new System.Timers.Timer(1000);
            _processRaceDataTimer.Elapsed += _processRaceDataTimer_Elapsed;
            _processRaceDataTimer.AutoReset = true;
            _processRaceDataTimer.Enabled = true;
        }

        private void _processRaceDataTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _processRaceDataTimer.Enabled = false;
            ProcessRaceData();
            _processRaceDataTimer.Enabled = true;
        }

        /// <summary>
        /// StopAutoTrading checks the timer for null before calling this, because the race branch
        /// may never have attached.
        /// </summary>
        private void StopProcessRaceDataTimer()
        {
            _processRaceDataTimer.Enabled = false;
            _processRaceDataTimer.Elapsed -= _processRaceDataTimer_Elapsed;
        }

        /// <summary>
        /// Builds the predicate handed to the race form. It returns true for a symbol only while
        /// race entry is on and a form is attached, the session tracks an open position for that
        /// symbol, and the account's actual position has nonzero shares. For example, a tracked
        /// open position showing 0 shares at the broker gives false.
        /// </summary>
        private void AssignCheckRacePosition()
        {
            Func<string, bool> checkRacePosition = symbol =>
            {
                bool existingPosition = false;
                if (_moneyMachineSettings.UseRaceForEntry && CheckForAttachedRaceForm())
                {
                    MoneyMachineSymbolPositionClass mms = _moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbol && x.Open);
                    if (mms != null)
                    {
                        Position position = GetPosition(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode);

                        existingPosition = position != null && position.Shares != 0;

                    }

                }
                return existingPosition;
            };

            // The predicate is installed only when a form is attached. StopAutoTrading sets it
            // back to null.
            if (_moneyMachineSettings.UseRaceForEntry && CheckForAttachedRaceForm())
            {
                _realTimeStockRaceForm.CheckRacePositionFunction = checkRacePosition;
            }
        }

        /// <summary>
        /// Attaches with AttachToRaceForm(true), unlike the first try at start. On success the
        /// timer stays disabled, and later ticks stop.
        /// </summary>
        private void _attachToRaceTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _attachToRaceTimer.Enabled = false;
            if (AttachToRaceForm(true))
            {
                AssignCheckRacePosition();
                StartProcessRaceDataTimer();
            }
            else
            {
                _attachToRaceTimer.Enabled = true;
            }
        }

        /// <summary>
        /// Does nothing unless trading is running. A forced stop skips ExitAllOpenPositions, so
        /// positions stay open. An exception is logged and swallowed, and the steps after it do not
        /// run, including clearing _autoTradingRunning.
        /// </summary>
        public void StopAutoTrading(bool forcedStop = false)
        {
            try
            {
                if (_autoTradingRunning)
                {
                    _robot.AddMoneyMachineMessage(_account, "Money Machine Auto Trading Stopped.");
                    TILogger.Information("Money Machine Auto Trading Stopped.", "MoneyMachineSessionClass.StopAutoTrading", _account.Broker.Name(), _moneyMachineSettings);

                    // This timer is not created in this part of the class, hence the null check.
                    if (_startAutoTradingTimer != null)
                    {
                        _startAutoTradingTimer.Enabled = false;
                        _startAutoTradingTimer.Elapsed -= _startAutoTradingTimer_Elapsed;
                    }

                    _account.Broker.Disconnected -= Broker_onDisconnected;

                    MarketDataClient.Instance.RemoveCallbacks(OnTradeQuote, OnConnectionFailed);

                    // Mirrors the start order, so only the source that was started is torn down.
                    if (_moneyMachineSettings.UsePriceAlertsForEntry)
                    {
                        GuiEnvironment.LimitAlertsMessageManager.MessageProcessed -= ProcessPriceAlerts;
                    }
                    else if (_moneyMachineSettings.UseAlertsForEntry)
                    {
                        // The stream is stopped before the handler is removed and the field is
                        // cleared. A later start creates a new one.
                        _streamingAlerts.Stop();
                        _streamingAlerts.StreamingAlertsData -= ProcessStreamingAlertsData;
                        _streamingAlerts = null;
                    }
                    else if (_moneyMachineSettings.UseRaceForEntry)
                    {
                        if (_attachToRaceTimer != null)
                        {
                            _attachToRaceTimer.Enabled = false;
                            _attachToRaceTimer.Elapsed -= _attachToRaceTimer_Elapsed;
                        }
                        if (_processRaceDataTimer != null)
                            StopProcessRaceDataTimer();
                        // Releases the race form: the position check is cleared, the attached flag
                        // is reset and its launch button is re-enabled.
                        if (CheckForAttachedRaceForm())
                        {
                            _realTimeStockRaceForm.CheckRacePositionFunction = null;
                            _realTimeStockRaceForm.AttachedToMoneyMachine = false;
                            _realTimeStockRaceForm.EnableDisableLaunchMoneyMachineButton(true);
                        }
                    }
                    else if (string.IsNullOrEmpty(_moneyMachineSettings.Config) && _moneyMachineSettings.AutoAddManualPositions)
                    {
                        StopProcessManualPositionsTimer();
                    }
                    else if (!string.IsNullOrEmpty(_moneyMachineSettings.Config))
                    {
                        StopTopList();
                    }

                    // Resetting _additionalColumnsAdded lets OnMetaData restart the top-list
                    // request once more with missing columns on the next start.
                    _sortColumnInfo = null;
                    _additionalColumns.Clear();
                    _additionalColumnsAdded = false;
                    // With stopAll true, every feed is stopped, whether or not its symbol still
                    // has an open position.
                    ResetSymbolTopListDataFeeds(true);

                    // Close open exit position forms.
                    _positionsGrid.CloseMoneyMachineExitPositionForms("");

                    if (!forcedStop)
                    {
                        ExitAllOpenPositions();
                    }

                    // The chart data and stop-loss prices are refreshed after any exits, before
                    // the chart is cleared.
                    UpdateChartPositionData();
                    UpdatePositionsGridStopLossPrices();

                    if (_showChart)
                    {
                        _treemapTimer.Enabled = false;
                        if (_chromiumTreemapControl != null)
                        {
                            _chromiumTreemapControl.ClearSymbolPositionList();
                            _chromiumTreemapControl.ClearChart();
                        }
                        _initChartCreated = false;
                    }

                    // The running flag is cleared before the working collections, so tick handlers
                    // that check it stop adding to them.
                    _autoTradingRunning = false;
                    _autoTradingStartTime = null;

                    _enteringSymbolPositions.Clear();
                    _enteringTradeWavePositions.Clear();
                    _haltedSymbols.Clear();
                    _exitingPositions.Clear();
                    _timeDecayExitingPositions.Clear();
                    _lastTimeDecayExitPromptShown = null;

                    if (_mainRows != null)
                    {
                        _mainRows.Clear();
                    }

                    _skippedPositions.Clear();

                    _creatingTradeWavePosition = false;
                    _skippedAddingTradeWavePositions.Clear();
                    _tryAddingTradeWavePositions.Clear();
                    _alertsUsedForMoneyMachinePositions.Clear();

                    GuiEnvironment.MoneyMachineChartPositionDataList.ListChanged -= new ListChangedEventHandler(MoneyMachineChartPositionData_ListChanged);
                    GuiEnvironment.MoneyMachineChartPositionDataList.BeforeRemove -= new EventHandler<ListChangedEventArgs>(MoneyMachineChartPositionData_BeforeRemove);
                }
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.StopAutoTrading", _account.Broker.Name(), _moneyMachineSettings);
                if (GuiEnvironment.DevelopmentMode)
                {
                    if (_robot != null)
                    {
                        _robot.AddMoneyMachineMessage(_account, ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Routes a quote to the first feed with the same symbol. Quotes for symbols without a feed
        /// are dropped.
        /// </summary>
        private void OnTradeQuote(TradeQuote tradeQuote)
        {
            SymbolTopListDataFeed symbolTopListDataFeed = _symbolTopListDataFeeds.Find(x => x != null && x.Symbol == tradeQuote.Symbol);
            if (symbolTopListDataFeed != null)
            {
                symbolTopListDataFeed.HandleOnTradeQuote(tradeQuote);
            }
        }
        private void OnConnectionFailed(string connectionMessage)
        {
            _robot.AddMoneyMachineMessage(_account, connectionMessage);
        }

        /// <summary>
        /// "Strategy" sets the direction from whether _config contains SHORT_CONFIG_STRING. Any
        /// other value leaves _createShortPositions unchanged.
        /// </summary>
        private void SetTradeDirection()
        {
            if (_moneyMachineSettings.TradeDirection == "Strategy")
            {
                _createShortPositions = _config.Contains(SHORT_CONFIG_STRING);
            }
            else if (_moneyMachineSettings.TradeDirection == "Long")
            {
                _createShortPositions = false;
            }
            else if (_moneyMachineSettings.TradeDirection == "Short")
            {
                _createShortPositions = true;
            }
        }

        private void StartTopList()
        {
            // Every literal "[FILTER_CODE]" token in the configured string is replaced with the
            // settings' filter code before sending.
            _config = _moneyMachineSettings.Config.Replace("[FILTER_CODE]", _moneyMachineSettings.FilterCode);
            SetTradeDirection();
            _metaData = null;
            // Any earlier request is cancelled first. The listener callbacks compare tokens, so
            // rows from a replaced request are ignored.
            if (_requestToken != null)
            {
                _requestToken.Cancel();
                _requestToken = null;
            }

            TopListRequest topListRequest = new TopListRequest();
            topListRequest.Collaborate = _config;
            topListRequest.SaveToMru = true;
            topListRequest.Streaming = true;
            topListRequest.SkipMetaData = false;
            topListRequest.AddStandardRowDataColumns();
            // After a stop has cleared the list, the first request carries no extra columns.
            // OnMetaData then adds the missing ones and resends.
            foreach (ColumnInfo column in _additionalColumns)
            {
                topListRequest.AddExtraColumn(column.InternalCode);
            }
            topListRequest.OutsideMarketHours = true;
            topListRequest.ResultCount = RECORD_COUNT;
            // The returned token identifies this request in OnRowData, OnMetaData and
            // OnDisconnect.
            _requestToken = topListRequest.Send(_sendManager, this);
        }

        private void StopTopList()
        {
            if (_requestToken != null)
            {
                _requestToken.Cancel();
                _requestToken = null;
            }
        }

        /// <summary>
        /// Rebuilds the extra-column list with whichever of symbol, price, FCP, FCD and the filter
        /// code's column the metadata lacks; with null metadata all are added. For example,
        /// metadata holding c_D_Symbol and c_Price gives FCP, FCD and the filter column. The filter
        /// check compares InternalCode, while the fixed checks compare WireName.
        /// </summary>
        public void CreateAdditionalColumns(TopListInfo metaData)
        {
            _additionalColumns.Clear();
            if (metaData == null || metaData.Columns.FirstOrDefault(x => x.WireName == "c_D_Symbol") == null)
            {
                _additionalColumns.Add(new ColumnInfo() { InternalCode = "D_Symbol", WireName = "c_D_Symbol", Description = "Symbol", Format = "" });
            }

            if (metaData == null || metaData.Columns.FirstOrDefault(x => x.WireName == "c_Price") == null)
            {
                _additionalColumns.Add(new ColumnInfo() { InternalCode = "Price", WireName = "c_Price", Description = "Price", Format = "N" });
            }

            if (metaData == null || metaData.Columns.FirstOrDefault(x => x.WireName == "c_FCP") == null)
            {
                _additionalColumns.Add(new ColumnInfo() { InternalCode = "FCP", WireName = "c_FCP", Description = "Change from the Close", Format = "N" });
            }

            if (metaData == null || metaData.Columns.FirstOrDefault(x => x.WireName == "c_FCD") == null)
            {
                _additionalColumns.Add(new ColumnInfo() { InternalCode = "FCD", WireName = "c_FCD", Description = "Change from the Close", Format = "N" });
            }

            if (metaData == null || metaData.Columns.FirstOrDefault(x => x.InternalCode == _moneyMachineSettings.FilterCode) == null)
            {
                // filter code isn't on the returned config so need to add it for auto processing.
                if (_additionalColumns.Find(x => x.InternalCode == _moneyMachineSettings.FilterCode) == null)
                {
                    // Prefixing "c_" follows the wire-name pattern of the fixed columns. The Find
                    // above keeps a filter code that matches a fixed column, such as "FCP", from
                    // being added twice.
                    _additionalColumns.Add(new ColumnInfo() { InternalCode = _moneyMachineSettings.FilterCode, WireName = "c_" + _moneyMachineSettings.FilterCode, Description = _moneyMachineSettings.FilterCode, Format = "N" });
                    if (GuiEnvironment.DevelopmentMode)
                    {
                        _robot.AddMoneyMachineMessage(_account, _moneyMachineSettings.FilterCode + " is not a column in the config, so it was added.");
                    }

                }
            }

        }

        /// <summary>
        /// Rows for a token other than the current one are ignored. LastUpdate is stamped only
        /// after the rows have been handled.
        /// </summary>
        void Listener.OnRowData(List<RowData> rows, DateTime? start, DateTime? end, Token requestToken)
        {
            if (requestToken == _requestToken)
            {
                OnRowData(rows, start, end);
                requestToken.GetRequest().LastUpdate = DateTime.Now;
            }
        }

        /// <summary>
        /// The order matters: rows are merged with the session's added positions, auto trades are
        /// processed, feeds for symbols without open positions are stopped, and feeds are created
        /// for new row symbols. Errors are logged so that the streaming callback keeps running.
        /// </summary>
        private void OnRowData(List<CyleNia.MiscSupport.RowData> rows, DateTime? start, DateTime? end)
        {
            try
            {
                _mainRows = MergeAddedSymbolPositionRows(rows);
                ProcessDataForAutoTrades();
                ResetSymbolTopListDataFeeds(false);
                CreateSymbolTopListDataFeeds();
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.OnRowData", _account.Broker.Name(), _moneyMachineSettings);
                if (GuiEnvironment.DevelopmentMode)
                {
                    if (_robot != null)
                    {
                        _robot.AddMoneyMachineMessage(_account, ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// After the metadata is handled, the request's Collaborate is set back to _config, when
        /// one exists.
        /// </summary>
        void Listener.OnMetaData(CyleNia.ZenbeLio.TopListRequest.Token requestToken)
        {
            if (requestToken == _requestToken)
            {
                OnMetaData(requestToken.GetMetaData());
                if (_config != null)
                {
                    requestToken.GetRequest().Collaborate = _config;
                }
            }
        }

        /// <summary>
        /// Null metadata returns early and leaves the sort column unchanged. The sort column is
        /// looked up in the metadata first and then in the previous extra-column list. For example,
        /// if the first metadata lacks c_FCP, the list is non-empty and the flag is false, so the
        /// request is restarted once with FCP. When the second metadata arrives the flag is true,
        /// so no further restart happens.
        /// </summary>
        private void OnMetaData(TopListInfo metaData)
        {
            try
            {
                _metaData = metaData;
                if (_metaData == null)
                {
                    return;
                }

                _sortColumnInfo = _metaData.Columns.FirstOrDefault(x => x.InternalCode == _moneyMachineSettings.FilterCode);
                if (_sortColumnInfo == null)
                {
                    _sortColumnInfo = _additionalColumns.Find(x => x.InternalCode == _moneyMachineSettings.FilterCode);
                }

                CreateAdditionalColumns(metaData);
                // The flag prevents an endless restart loop when a column stays missing from the
                // returned metadata.
                if (_additionalColumns.Count > 0 && !_additionalColumnsAdded)
                {
                    _additionalColumnsAdded = true;
                    StartTopList(); // This will add the filter columns and the LastPrice column if it wasn't already there.
                }
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.OnMetaData", _account.Broker.Name(), _moneyMachineSettings);
                if (GuiEnvironment.DevelopmentMode)
                {
                    if (_robot != null)
                    {
                        _robot.AddMoneyMachineMessage(_account, ex.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Only the current request is resent. Its new token replaces the old one, so callbacks
        /// from the dropped connection no longer match.
        /// </summary>
        void Listener.OnDisconnect(Token requestToken)
        {
            if (requestToken == _requestToken)
            {
                _requestToken = requestToken.GetRequest().Send(_sendManager, this);
            }
        }

        /// <summary>
        /// A feed is created for each row symbol that has no active feed, meaning one with a
        /// non-null request token. This avoids duplicate subscriptions on every row update.
        /// </summary>
        private void CreateSymbolTopListDataFeeds()
        {
            foreach (RowData row in _mainRows)
            {
                if (_symbolTopListDataFeeds.Find(x => x != null && x.Symbol == CommonAlertFields.GetSymbol(row) && x.SymbolRequestToken != null) == null)
                {
                    CreateSymbolTopListDataFeed(CommonAlertFields.GetSymbol(row), CommonAlertFields.GetPrice(row));
                }
            }
        }

        /// <summary>
        /// The feed is added to the list before it starts, so OnTradeQuote can find it as soon as
        /// quotes arrive.
        /// </summary>
        public void CreateSymbolTopListDataFeed(string symbol, double lastPrice)
        {
            SymbolTopListDataFeed symbolTopListDataFeed = new SymbolTopListDataFeed();
            _symbolTopListDataFeeds.Add(symbolTopListDataFeed);
            symbolTopListDataFeed.StartTopListDataFeed(symbol, lastPrice, this);
        }

        /// <summary>
        /// A feed is stopped when its symbol has no open tracked position, or when stopAll is set.
        /// Afterwards, every feed whose SymbolRequestToken is null is removed from the list.
        /// </summary>
        private void ResetSymbolTopListDataFeeds(bool stopAll)
        {
            foreach (SymbolTopListDataFeed symbolTopListDataFeed in _symbolTopListDataFeeds)
            {
                // The non-short-circuit | evaluates both operands, and the result is true if
                // either is true.
                if (_moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == symbolTopListDataFeed.Symbol && x.Open) == null | stopAll)
                {
                    symbolTopListDataFeed.StopTopListDataFeed();
                }
            }
            _symbolTopListDataFeeds.RemoveAll(x => x.SymbolRequestToken == null);
        }

        /// <summary>
        /// Starts the grid's countdown only while trading runs, the market is open, and
        /// MinutesPostMarket lies in [-6, 0). For example, -4 starts it, while -10 or 0 does not.
        /// </summary>
        private void CheckForSymbolPositionsExitTime()
        {
            if (_autoTradingRunning && GuiEnvironment.IsMarketOpenNow())
            {
                double minutesPostMarket = GuiEnvironment.MinutesPostMarket();
                if (minutesPostMarket < 0 && Math.Abs(minutesPostMarket) <= 6)
                {
                    _positionsGrid.StartMoneyMachineCountdownTimer();
                }
            }
        }

        /// <summary>
        /// Adopts nonzero positions in this account that the session does not yet track. Without
        /// trade-wave checks they are added at once. With them, each symbol gets an asynchronous
        /// lookup, and a position is added only if the lookup says it would not exit immediately.
        /// </summary>
        private void ProcessNonManagedPositions()
        {
            if (_autoTradingRunning && _moneyMachineSettings.AutoAddManualPositions)
            {
                // ToList takes a snapshot, so grid changes during the loop do not affect this
                // pass.
                List<Position> accountPositions = _positionsGrid.Positions.ToList().FindAll(x => x.Shares != 0 && x.Account.UserAccountId == _moneyMachineSettings.UserAccountId && x.Account.Broker.InternalCode() == _moneyMachineSettings.BrokerInternalCode);
                foreach (Position position in accountPositions)
                {
                    // Stops early if trading is stopped while the loop runs.
                    if (!_autoTradingRunning)
                    {
                        break;
                    }
                    if (_moneyMachineSymbolPositions.Find(x => x != null && x.Symbol == position.Symbol) == null)
                    {
                        if (_moneyMachineSettings.UseTradeWave)
                        {
                            // _tryAddingTradeWavePositions marks a lookup in flight, so repeated
                            // timer ticks do not start duplicate requests for the same symbol. It
                            // is cleared when the lookup finishes, so a faulted lookup is tried
                            // again on a later tick.
                            if (!_tryAddingTradeWavePositions.Contains(position.Symbol))
                            {
                                _tryAddingTradeWavePositions.Add(position.Symbol);
                                // The lookup direction follows the session's direction, not the
                                // sign of the position.
                                GetTradeWaveData(position.Symbol, _createShortPositions ? TradeWaveDirection.Short : TradeWaveDirection.Long).ContinueWith(task =>
                                {
                                    if (task.IsCompleted && !task.IsFaulted)
                                    {
                                        try
                                        {
                                            // A position that would exit at once is skipped, with
                                            // one message per symbol. Adding it later clears the
                                            // skip mark, so the message can appear again if it is
                                            // skipped afterwards.
                                            if (task.Result.CanExit)
                                            {
                                                if (!_skippedAddingTradeWavePositions.Contains(position.Symbol))
                                                {
                                                    _robot.AddMoneyMachineMessage(_account, "Skipping adding " + position.Symbol + " existing position to this session because it would exit immediately on " + GlobalDataSettings.TradeWaveLabel + " exit signal.");
                                                    _skippedAddingTradeWavePositions.Add(position.Symbol);
                                                }
                                            }
                                            else
                                            {
                                                AddNonManagedPosition(position);
                                                if (_skippedAddingTradeWavePositions.Contains(position.Symbol))
                                                {
                                                    _skippedAddingTradeWavePositions.Remove(position.Symbol);
                                                }
                                            }

                                            // Clearing the in-flight mark lets a later tick look
                                            // the symbol up again if it is still not tracked.
                                            if (_tryAddingTradeWavePositions.Contains(position.Symbol))
                                            {
                                                _tryAddingTradeWavePositions.Remove(position.Symbol);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            TILogger.Error(ex.Message, ex, "MoneyMachineSessionClass.ProcessNonManagedPositions", _account.Broker.Name(), _moneyMachineSettings);
                                            if (GuiEnvironment.DevelopmentMode)
                                            {
                                                if (_robot != null)
                                                {
                                                    _robot.AddMoneyMachineMessage(_account, ex.ToString());
                                                }
                                            }
                                        }
                                    }
                                    else if (task.IsFaulted)
                                    {
                                        // GetBaseException reports the innermost error instead of
                                        // the AggregateException wrapper.
                                        _robot.AddMoneyMachineMessage(_account, "Get" + GlobalDataSettings.TradeWaveLabel + ": Error: " + task.Exception?.GetBaseException().Message);
                                        _tryAddingTradeWavePositions.Remove(position.Symbol);
                                    }
                                });
                            }
                        }
                        else
                        {
                            AddNonManagedPosition(position);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Creates a tracked position from the broker position, passing the top-list row index plus
        /// one. Negative shares make it short; for example, -200 shares gives a short position. Any
        /// earlier entries for the symbol are removed first, so at most one remains, and a data
        /// feed is started for it.
        /// </summary>
        private void AddNonManagedPosition(Position position)
        {
            if (_autoTradingRunning)
            {
                int rowIndex = GetTopListRowDataSymbolIndex(position.Symbol);

                MoneyMachineSymbolPositionClass mmeNew = CreateMoneyMachineSymbolPosition(position.Symbol, rowIndex + 1, position.Shares, (double)position.Last, true, position.Shares < 0);
                _moneyMachineSymbolPositions.RemoveAll(x => x != null && x.Symbol == position.Symbol);
                _moneyMachineSymbolPositions.Add(mmeNew);
                CreateSymbolTopListDataFeed(mmeNew.Symbol, mmeNew.LastPrice);
                _robot.AddMoneyMachineMessage(_account, "Adding " + position.Symbol + " existing position to this session.");
            }
        }

        /// <summary>
        /// Returns true and increments the caller's counter when the account holds nonzero shares
        /// in the symbol. The message is shown once per symbol until the position returns to zero,
        /// which clears the mark. When no position is found, nothing is skipped and the mark is
        /// unchanged.
        /// </summary>
        private bool SkipThisExistingPosition(string symbol, ref int skippedExistingPositions)
        {
            bool skip = false;
            Position position = GetPosition(symbol, _moneyMachineSettings.UserAccountId, _moneyMachineSettings.BrokerInternalCode);
            if (position != null)
            {
                if (position.Shares != 0)
                {
                    skip = true;
                    skippedExistingPositions = skippedExistingPositions + 1;
                    if (!_skippedPositions.Contains(symbol))
                    {
                        _robot.AddMoneyMachineMessage(_account, "Skipping " + symbol + " entry because it's already in a position.");
                        _skippedPositions.Add(symbol);
                    }
                }
                else
                {
                    if (_skippedPositions.Contains(symbol))
                    {
                        _skippedPositions.Remove(symbol);
                    }
                }
            }

            return skip;
        }

    }
}
