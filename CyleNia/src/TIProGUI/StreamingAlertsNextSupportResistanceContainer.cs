/*
 * Collects next support and next resistance price lines per symbol from two paths and raises
 * DataUpdated when they change. SubscribeAlerts builds symbol-specific alert queries and starts a
 * live stream plus a history request for each side; the first batch containing matching lines is
 * appended to that side's map and stops both of that side's sources. GetNextResistanceSupport
 * separately sends one server command whose reply replaces each returned symbol's list with a
 * single line. The two maps, the has-value flags and the pending cancel token are shared by all of
 * these calls.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;

namespace CyleNia.TIProGUI
{
    public class StreamingAlertsNextSupportResistanceContainer
    {

        #region --- setup and initialization ---
        public StreamingAlertsNextSupportResistanceContainer(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;
        }
        #endregion

        #region --- subscribe/unsubscribe ---

        /// <summary>
        /// Calling this again for the same symbol attaches another set of handlers to the newly
        /// created stream and history objects; earlier objects are not stopped here.
        /// </summary>
        public void SubscribeAlerts(string symbol)
        {

            // alert queries
            var nextResistanceConfig = ChartGlobalSettings.Charts.BrowserCharts.ALERTS_NEXT_RESISTANCE_CONFIG_STRING;
            var nextSupportConfig = ChartGlobalSettings.Charts.BrowserCharts.ALERTS_NEXT_SUPPORT_CONFIG_STRING;
            // dynamically add in the symbols to the query
            nextResistanceConfig = GetConfigString(nextResistanceConfig, symbol);
            // GetConfigString swaps any existing single-symbol filter for this symbol, so both
            // queries are narrowed to it.
            nextSupportConfig = GetConfigString(nextSupportConfig, symbol);
            // get the time
            DateTime now = GuiEnvironment.GetNowInMarketTimeZone();
            // The window is built from midnights in the market time zone: the start of yesterday
            // and the start of tomorrow.
            DateTime todayStart = now.Date.AddDays(-1);
            DateTime todayEnd = now.Date.AddDays(1);
            _nextResistance = _connectionMaster.StreamingAlertsManager.GetAlerts(nextResistanceConfig, false);
            _nextResistanceHistory = _connectionMaster.HistoryManager.GetHistory(new HistoryRequest { Config = nextResistanceConfig, StartTime = todayEnd, EndTime = todayStart });
            _nextSupport = _connectionMaster.StreamingAlertsManager.GetAlerts(nextSupportConfig, false);
            _nextSupportHistory = _connectionMaster.HistoryManager.GetHistory(new HistoryRequest { Config = nextSupportConfig, StartTime = todayEnd, EndTime = todayStart });

            // Handlers are attached before Start below, so a batch that arrives right after
            // starting still reaches them.
            _nextResistance.StreamingAlertsData += delegate (List<RowData> data, StreamingAlerts sender)
            {
                PopulateResistanceLine(symbol, data);
            };

            _nextResistanceHistory.HistoryData += delegate (List<RowData> data, CyleNia.ZenbeLio.History sender)
            {
                PopulateResistanceLine(symbol, data);
            };

            _nextSupport.StreamingAlertsData += delegate (List<RowData> data, CyleNia.ZenbeLio.StreamingAlerts sender)
            {
                PopulateSupportLine(symbol, data);
            };

            _nextSupportHistory.HistoryData += delegate (List<RowData> data, CyleNia.ZenbeLio.History sender)
            {
                PopulateSupportLine(symbol, data);
            };

            // The has-value flags are shared across symbols, so a symbol with no stored lines yet
            // clears them; otherwise the previous symbol's flag could stop its sources from
            // starting.
            if (!_nextResistanceLines.ContainsKey(symbol))
            {
                _nextResistanceHasValue = false;
            }

            if (!_nextSupportLines.ContainsKey(symbol))
            {
                _nextSupportHasValue = false;
            }

            // A side that already has lines for this symbol is not started again.
            if (!_nextResistanceHasValue)
            {
                _nextResistance.Start();
                _nextResistanceHistory.Start();
            }

            if (!_nextSupportHasValue) 
            {
                _nextSupport.Start();
                _nextSupportHistory.Start();
            }
        }
        #endregion

        /// <summary>
        /// The symbol and retry flag are stored so the response handler can resend the same request
        /// once.
        /// </summary>
        public void GetNextResistanceSupport(string symbol)
        {
            _nextResistanceSupportSymbol = symbol;
            _nextResistanceSupportRetried = false;
            GetNextResistanceSupportData();
        }

        private void GetNextResistanceSupportData()
        {
            // A request still waiting is cancelled first, so only one token is held at a time.
            if (_nextResistanceSupportRequestCancelToken != null)
            {
                _nextResistanceSupportRequestCancelToken.Cancel();
                _nextResistanceSupportRequestCancelToken = null;
            }

            var request = TalkWithServer.CreateMessage("command", "alerts_service_command", "subcommand", "get_next_resistance_support", "symbol", _nextResistanceSupportSymbol);

            _nextResistanceSupportRequestCancelToken = new TalkWithServer.CancelToken();
            _connectionMaster.SendManager.SendMessage(request, new TalkWithServer.Response(GetNextResistanceSupportResponse),
                false, null, _nextResistanceSupportRequestCancelToken);
        }

        /// <summary>
        /// The body is parsed as UTF-8 JSON; any parse or mapping exception is discarded without
        /// raising DataUpdated.
        /// </summary>
        private void GetNextResistanceSupportResponse(byte[] body, object clientId)
        {
            // A null body is retried once for the same symbol; a second null body is not retried.
            if (body == null)
            {
                if (!_nextResistanceSupportRetried)
                {
                    _nextResistanceSupportRetried = true;
                    TILogger.Warning($"[{_nextResistanceSupportSymbol}] GetNextResistanceSupportResponse got null body - retrying");
                    GetNextResistanceSupportData();
                }
                else
                {
                    TILogger.Warning($"[{_nextResistanceSupportSymbol}] GetNextResistanceSupportResponse got null body");
                }
                return;
            }

            try
            {
                var json = Encoding.UTF8.GetString(body);
                var model = JsonConvert.DeserializeObject<NextResistanceSupportResponseModel>(json);
                // An empty or missing Data list leaves the maps untouched and raises no event.
                if (model != null && model.Data != null && model.Data.Count > 0)
                {
                    foreach (var item in model.Data)
                    {
                        var lineModel = MapToSupportLineModel(item);
                        if (lineModel != null)
                        {
                            if (lineModel.IsSupport)
                            {
                                // Each item clears and replaces its symbol's list, so if the reply
                                // has two support items for "AAPL", only the second remains.
                                if (_nextSupportLines.ContainsKey(lineModel.Symbol))
                                {
                                    _nextSupportLines[lineModel.Symbol].Clear();
                                    _nextSupportLines[lineModel.Symbol].Add(lineModel);
                                }
                                else
                                {
                                    _nextSupportLines.Add(lineModel.Symbol, new List<SupportResistanceLineViewModel> { lineModel });
                                }
                            }
                            else
                            {
                                if (_nextResistanceLines.ContainsKey(lineModel.Symbol))
                                {
                                    _nextResistanceLines[lineModel.Symbol].Clear();
                                    _nextResistanceLines[lineModel.Symbol].Add(lineModel);
                                }
                                else
                                {
                                    _nextResistanceLines.Add(lineModel.Symbol, new List<SupportResistanceLineViewModel> { lineModel });
                                }
                            }
                        }                        
                    }
                    // Raised once after all items are applied, not once for each item.
                    DataUpdated?.Invoke();
                }
            } catch (Exception) 
            {
            }
        }

        private SupportResistanceLineViewModel MapToSupportLineModel(NextResistanceSupportModel model)
        {
            return new SupportResistanceLineViewModel
            {
                Symbol = model.Symbol,
                Price = model.Price,
                IsSupport = model.IsSupport,
                Code = model.AlertType,
                From = model.From,
                To = model.AlertTimestamp
            };
        }

        /// <summary>
        /// Only lines marked as support whose symbol matches, ignoring case, are kept; a batch with
        /// none changes nothing and leaves the sources running.
        /// </summary>
        private void PopulateSupportLine(string symbol, List<RowData> data)
        {
            var graphLines = Charts.GetSupportResistanceLines(data, true).Where(x => x.IsSupport && x.Symbol.EqualsIgnoreCase(symbol)).ToList();
            if (graphLines.Count > 0)
            {
                if (_nextSupportLines.ContainsKey(symbol))
                {
                    // New lines are appended to any lines already stored, including a line placed
                    // there by the server command.
                    _nextSupportLines[symbol] = _nextSupportLines[symbol].Concat(graphLines).ToList();
                }
                else
                {
                    _nextSupportLines.Add(symbol, graphLines);
                }

                _nextSupportHasValue = true;
                // Stops the sources of every side whose flag is set, which may include the other
                // side if it already received data.
                this.StopStreamingAlerts();
                DataUpdated?.Invoke();
            }
        }

        private void PopulateResistanceLine(string symbol, List<RowData> data)
        {
            // The mirror of the support filter: it keeps lines that are not support and match the
            // symbol, ignoring case.
            var graphLines = Charts.GetSupportResistanceLines(data, true).Where(x => !x.IsSupport && x.Symbol.EqualsIgnoreCase(symbol)).ToList();
            if (graphLines.Count > 0)
            {
                if (_nextResistanceLines.ContainsKey(symbol))
                {
                    _nextResistanceLines[symbol] = _nextResistanceLines[symbol].Concat(graphLines).ToList();
                }
                else
                {
                    _nextResistanceLines.Add(symbol, graphLines);
                }
                _nextResistanceHasValue = true;
                this.StopStreamingAlerts();
                DataUpdated?.Invoke();
            }
        }

        /// <summary>
        /// For config "A=1&amp;SingleSymbol=X&amp;B=2" and symbol "Y", the marker is found at 3 and
        /// the next '&amp;' at 18, so "&amp;SingleSymbol=X" is removed, and appending gives
        /// "A=1&amp;B=2&amp;SingleSymbol=Y".
        /// </summary>
        private string GetConfigString(string config, string symbol)
        {
            // remove the Single symbol and value if it exists
            var stringToLookFor = "&SingleSymbol=";
            var index = config.IndexOf(stringToLookFor);
            if (index != -1)
            {
                var remainingChars = config.Length;
                var indexOfNextSlash = config.IndexOf('&', index + stringToLookFor.Length);
                // With no later '&', everything from the marker to the end is removed.
                if (indexOfNextSlash != -1)
                {
                    remainingChars = indexOfNextSlash;
                }
                config = config.Remove(index, remainingChars - index);
            }

            // add the symbol
            config = config + stringToLookFor + symbol;
            return config;
        }

        /// <summary>
        /// A side's sources are stopped only after that side has received lines, so the other side
        /// keeps waiting for its data.
        /// </summary>
        private void StopStreamingAlerts()
        {
            if (_nextSupportHasValue)
            {
                _nextSupport?.Stop();
                _nextSupportHistory?.Stop();
            }

            if (_nextResistanceHasValue)
            {
                _nextResistance?.Stop();
                _nextResistanceHistory?.Stop();
            }
        }

        #region --- a way to access the data ---
        /// <summary>
        /// Returns the stored list itself, not a copy, or null for an unseen symbol; the key lookup
        /// is case-sensitive, unlike the filtering.
        /// </summary>
        public List<SupportResistanceLineViewModel> GetNextResistanceLines(string symbol)
        {
            if (_nextResistanceLines.TryGetValue(symbol, out var result))
            {
                return result;
            }

            return null;
        }

        public List<SupportResistanceLineViewModel> GetNextSupportLines(string symbol)
        {
            if (_nextSupportLines.TryGetValue(symbol, out var result))
            {
                return result;
            }

            return null;
        }
        #endregion

        #region --- clearing ---
        /// <summary>
        /// clear the current data
        /// </summary>
        public void UnsubscribedAll()
        {
            _nextResistanceLines.Clear();
            _nextSupportLines.Clear();

            _nextResistance?.Stop();
            _nextResistanceHistory?.Stop();

            _nextSupport?.Stop();
            _nextSupportHistory?.Stop();

            _nextResistanceSupportRequestCancelToken?.Cancel();
        }
        #endregion

        #region --- local properties ---

        private StreamingAlerts _nextResistance { get; set; }

        private History _nextResistanceHistory { get; set; }

        /// <summary>
        /// Set once this side has lines, and used both to skip restarting and to decide which
        /// sources to stop.
        /// </summary>
        private bool _nextResistanceHasValue = false;

        private StreamingAlerts _nextSupport { get; set; }

        private History _nextSupportHistory { get; set; }

        private bool _nextSupportHasValue = false;

        private IConnectionMaster _connectionMaster;

        private Dictionary<string, List<SupportResistanceLineViewModel>> _nextResistanceLines = new Dictionary<string, List<SupportResistanceLineViewModel>>();

        private Dictionary<string, List<SupportResistanceLineViewModel>> _nextSupportLines = new Dictionary<string, List<SupportResistanceLineViewModel>>();

        /// <summary>
        /// Holds the token of the most recent server command so it can be cancelled by a newer
        /// request or by UnsubscribedAll.
        /// </summary>
        private TalkWithServer.CancelToken _nextResistanceSupportRequestCancelToken;

        private string _nextResistanceSupportSymbol = "";

        /// <summary>
        /// Limits a null reply to a single resend per GetNextResistanceSupport call.
        /// </summary>
        private bool _nextResistanceSupportRetried = false;

        public event Action DataUpdated;

        #endregion
    }

}
