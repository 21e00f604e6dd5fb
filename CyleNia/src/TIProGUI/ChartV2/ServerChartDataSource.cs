/*
 * Serves a chart from the server connection: one-shot bar and indicator tables, live trades and
 * quotes, top-list streams for header stats and chosen metrics, alerts, symbol details and the
 * like/heart status. History requests go through Ask, which sends a grid request, hands back the
 * CSV once, or hands back null after a give-up timer. All live trade and quote listeners of this
 * instance share one market-data subscription per symbol, tagged with this instance's source id.
 * Every result reaches its caller through the owner control's BeginInvoke. Dispose sets the flag
 * that every entry point and every marshalled callback checks first. It then aborts pending grid
 * requests, drops the market-data feed and detaches pending profile handlers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.ChartV2.Indicators;
using CyleNia.TIProGUI.AlertV2;
using DalneVia.Clients.MarketData;
using DalneVia.Models;
using CyleNia.XML;

namespace CyleNia.TIProGUI.ChartV2 {
    public sealed class ServerChartDataSource : IChartDataSource, IDisposable, IChartLikeSource {
        private readonly IConnectionMaster _connection;
        /// <summary>
        /// Control whose BeginInvoke moves every callback onto its UI thread; once its handle is
        /// gone BeginInvoke throws InvalidOperationException, which each caller catches and
        /// ignores.
        /// </summary>
        private readonly Control _owner;
        /// <summary>
        /// _hooked keeps the market-data callbacks from being added more than once per instance;
        /// _disposed is read by every public method and again inside each queued UI delegate.
        /// </summary>
        private bool _hooked, _disposed;
        /// <summary>
        /// Give-up delay for a grid request that has not produced a valid answer: 10 seconds, so
        /// the timer interval is 10 * 1000 = 10000 ms.
        /// </summary>
        private const int GiveUpSeconds = 10;
        private static readonly object CatalogGate = new object();
        /// <summary>
        /// Column/filter catalog shared by all instances and guarded by CatalogGate; null means no
        /// load has finished yet.
        /// </summary>
        private static IList<StockMetricInfo> _catalog;
        /// <summary>
        /// Both are created on the first SubscribeAlerts call and used by ToAlert, which only runs
        /// for rows from those subscriptions.
        /// </summary>
        private AlertIconProvider _icons;
        private GeneralInfo _generalInfo;
        /// <summary>
        /// Grid requests that are still waiting for an answer, kept so Dispose can abort them;
        /// locked because answer callbacks remove entries while Dispose iterates.
        /// </summary>
        private readonly List<SingleGridRequest> _requests = new List<SingleGridRequest>();
        /// <summary>
        /// Per-instance tag of "chart-v2-" plus 32 hex digits; market-data subscriptions carry it,
        /// so UnsubscribeSource in Dispose drops only this instance's symbols.
        /// </summary>
        private readonly string _source = "chart-v2-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Trade and quote callbacks per symbol, compared case-insensitively so "spy" and "SPY"
        /// share one list and one feed; both dictionaries are guarded by locking _listeners.
        /// </summary>
        private readonly Dictionary<string, List<Action<ChartTrade>>> _listeners = new Dictionary<string, List<Action<ChartTrade>>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<Action<ChartQuote>>> _quoteListeners = new Dictionary<string, List<Action<ChartQuote>>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Profile handlers still attached to ProfileReceived, so Dispose can detach any whose
        /// answer never came.
        /// </summary>
        private readonly List<CompanyProfileReceived> _profileWaits = new List<CompanyProfileReceived>();
        private readonly DescriptionFormatter _descriptions = new DescriptionFormatter();
        /// <summary>
        /// The most recent like request, and whether it was a change (true) or a plain status query
        /// (false); a later request cancels it only when it was a query.
        /// </summary>
        private TalkWithServer.CancelToken _likeToken;
        private bool _likeTokenChanges;

        public ServerChartDataSource(IConnectionMaster connection, Control owner) {
            _connection = connection;
            _owner = owner;
        }

        /// <summary>
        /// Turns the optional BeforeTimeT into a DateTime for the grid request and asks with no
        /// extra rows. A null CSV, which Ask produces after giving up, becomes Failed. Otherwise
        /// the parsed bars are normalized to the requested period in the Eastern zone.
        /// </summary>
        public void RequestBars(BarsRequest request, Action<BarsResult> done) {
            if (_disposed) return;
            DateTime? before = request.BeforeTimeT.HasValue ? (DateTime?)ServerFormats.FromTimeT(request.BeforeTimeT.Value) : null;
            Ask(request.Symbol, Prototype(request), request.RowCount, 0, before, delegate(string csv) {
                BarsResult result = new BarsResult { Request = request };
                if (csv == null) {
                    result.Failed = true;
                } else {
                    result.Bars = BarPeriods.Normalize(ChartCsv.ParseBars(csv), request.Minutes, EasternZone());
                }
                done(result);
            });
        }

        public void RequestIndicators(IndicatorRequest request, Action<IndicatorResult> done) {
            if (_disposed) return;
            // Each column's prototype fragment is appended in order; Prototype places the whole
            // string inside the same column group as the bar columns.
            string extra = "";
            foreach (IndicatorColumn column in request.Columns) extra += column.Prototype();
            // A bars request built from the indicator request, so the indicator columns are
            // fetched with the same bar prototype RequestBars would send for these settings.
            BarsRequest template = new BarsRequest {
                Symbol = request.Symbol,
                Minutes = request.Minutes,
                Extended = request.Extended,
                PreMinutes = request.PreMinutes,
                PostMinutes = request.PostMinutes,
                RowCount = request.RowCount,
                BeforeTimeT = request.BeforeTimeT
            };
            DateTime? before = request.BeforeTimeT.HasValue ? (DateTime?)ServerFormats.FromTimeT(request.BeforeTimeT.Value) : null;
            Ask(request.Symbol, Prototype(template, extra), request.RowCount, request.ExtraRows, before,
                delegate(string csv) {
                    IndicatorResult result = new IndicatorResult { Request = request };
                    if (csv == null) {
                        result.Failed = true;
                    } else {
                        // Column names in request order, which ParseTable uses to label the extra
                        // CSV columns.
                        List<string> names = new List<string>();
                        foreach (IndicatorColumn column in request.Columns) names.Add(column.Name);
                        result.Table = ChartCsv.ParseTable(csv, names);
                        // Row times pass through the same BarPeriods rules, minutes and zone that
                        // RequestBars uses, so indicator rows carry bar times of the same form.
                        for (int i = 0; i < result.Table.Times.Length; i++) {
                            result.Table.Times[i] = BarPeriods.Canonical(result.Table.Times[i], request.Minutes, EasternZone());
                        }
                    }
                    done(result);
                });
        }

        /// <summary>
        /// Sends one grid request and calls answered once: with the CSV of the first valid
        /// primary-symbol response, or with null if the give-up timer wins. The timer does not
        /// start at send time. It starts at the first response that is null, invalid or for another
        /// symbol. finish stops the timer and removes the grid from _requests before answered runs.
        /// </summary>
        private void Ask(string symbol, string prototype, int rowCount, int extraRows,
            DateTime? startBefore, Action<string> answered) {
            FirstAnswerGate gate = new FirstAnswerGate();
            // Declared before the delegates so finish and the response callback can capture them;
            // grid is assigned just below and giveUp when a timer starts.
            SingleGridRequest grid = null;
            Timer giveUp = null;
            Action finish = delegate {
                if (giveUp != null) { giveUp.Stop(); giveUp.Dispose(); giveUp = null; }
                // Under the lock because Dispose walks the same list.
                lock (_requests) _requests.Remove(grid);
            };
            grid = new SingleGridRequest(symbol, prototype, rowCount, extraRows, startBefore, null, null,
                _connection.SendManager, _owner,
                delegate(SingleGridRequest.Response response) {
                    // After Dispose no response is passed on, so answered never runs.
                    if (_disposed) return;
                    if (response != null && response.IsPrimarySymbol && response.IsValid) {
                        // Accept returning false means the answer path is closed already, so a
                        // late valid response is dropped.
                        if (!gate.Accept(true)) return;
                        finish();
                        answered(response.CsvData);
                    } else if (giveUp == null && !gate.Delivered) {
                        Timer timer = new Timer { Interval = GiveUpSeconds * 1000 };
                        giveUp = timer;
                        timer.Tick += delegate {
                            // Stopped first so this tick runs only once.
                            timer.Stop();
                            // GiveUp returning false means a valid answer got through first, so
                            // null is not sent as well.
                            if (_disposed || !gate.GiveUp()) return;
                            finish();
                            answered(null);
                        };
                        timer.Start();
                    }
                }, null);
            // Registered so Dispose can cancel it while it is outstanding.
            lock (_requests) _requests.Add(grid);
        }

        /// <summary>builds the server prototype for bars plus any extra columns.</summary>
        public static string Prototype(BarsRequest r, string extraColumns = "") {
            // BeforeTimeT is written in invariant culture, e.g. 1700000000 becomes " at_time
            // 1700000000", placed right after the row count.
            string at = r.BeforeTimeT.HasValue ? " at_time " + r.BeforeTimeT.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
            // A plain string, not a format string, so the doubled braces go to the server as they
            // are; extraColumns goes in before the final closing brace and joins the same column
            // group.
            string columns = "{{START {{current(\"start\")}}} {END {{current(\"end\")}}} {OPEN {{}}} {HIGH {{}}} {LOW {{}}} {CLOSE {{}}} {VOLUME {{}}}" + extraColumns + "}";
            // Minutes 0 and every value BarPeriods.IsPeriod accepts go to the daily form. 43200
            // minutes (30 × 1440) maps to "month" and 10080 (7 × 1440) to "week"; any other period
            // maps to "day".
            if (r.Minutes == 0 || BarPeriods.IsPeriod(r.Minutes))
                return "daily " + columns + " {row_count " + r.RowCount + at + " pack 1 candle_size " +
                    (r.Minutes == 43200 ? "month" : r.Minutes == 10080 ? "week" : "day") + "}";
            // Pre- and post-market offsets are sent only for extended requests; otherwise both are
            // 0.
            int start = r.Extended ? r.PreMinutes : 0, end = r.Extended ? r.PostMinutes : 0;
            return "intraday " + columns + " {row_count " + r.RowCount + at + " pack 1 minutes_per_candle " + r.Minutes +
                " start_offset " + start + " end_offset " + end + "}";
        }

        /// <summary>
        /// Returns a do-nothing Subscription when disposed, when the symbol is empty or when no
        /// market-data client exists. anyoneListening is read before the add and across both
        /// dictionaries, so the symbol is subscribed only for its first trade or quote listener.
        /// Adding the same callback twice gives two entries, and each returned handle removes one.
        /// </summary>
        public IDisposable SubscribeTrades(string symbol, Action<ChartTrade> onTrade) {
            if (_disposed || string.IsNullOrEmpty(symbol) || !MarketDataClient.Created) return new Subscription(null);
            lock (_listeners) {
                bool anyoneListening = _listeners.ContainsKey(symbol) || _quoteListeners.ContainsKey(symbol);
                List<Action<ChartTrade>> list;
                if (!_listeners.TryGetValue(symbol, out list)) { list = new List<Action<ChartTrade>>(); _listeners[symbol] = list; }
                list.Add(onTrade);
                OpenFeed(symbol, anyoneListening);
            }
            // Disposing the handle runs Unsubscribe at most once, because Subscription clears its
            // action.
            return new Subscription(delegate { Unsubscribe(symbol, onTrade); });
        }

        /// <summary>
        /// Same flow as SubscribeTrades for quotes; it takes the same _listeners lock, so both
        /// dictionaries change together and OpenFeed sees a consistent view.
        /// </summary>
        public IDisposable SubscribeQuotes(string symbol, Action<ChartQuote> onQuote) {
            if (_disposed || string.IsNullOrEmpty(symbol) || !MarketDataClient.Created) return new Subscription(null);
            lock (_listeners) {
                bool anyoneListening = _listeners.ContainsKey(symbol) || _quoteListeners.ContainsKey(symbol);
                List<Action<ChartQuote>> list;
                if (!_quoteListeners.TryGetValue(symbol, out list)) { list = new List<Action<ChartQuote>>(); _quoteListeners[symbol] = list; }
                list.Add(onQuote);
                OpenFeed(symbol, anyoneListening);
            }
            return new Subscription(delegate { UnsubscribeQuotes(symbol, onQuote); });
        }

        /// <summary>live fills for the symbol's order and position lines.</summary>
        public IDisposable SubscribeFills(string symbol, Action<IList<ChartFill>> onFills) {
            if (_disposed || string.IsNullOrEmpty(symbol)) return new Subscription(null);
            return ServerTradeFeeds.WatchFills(symbol, onFills);
        }

        public IDisposable SubscribeTrading(string symbol, Action<ChartTradingState> onState) {
            if (_disposed || string.IsNullOrEmpty(symbol)) return new Subscription(null);
            return ServerTradeFeeds.WatchTrading(symbol, onState);
        }

        /// <summary>
        /// Each of these returns false without contacting ServerTradeFeeds once the source is
        /// disposed.
        /// </summary>
        public bool CancelTradeOrder(string orderId) { return !_disposed && ServerTradeFeeds.CancelOrder(orderId); }
        public bool MoveTradeOrder(string orderId, double price, double last) { return !_disposed && ServerTradeFeeds.MoveOrder(orderId, price, last); }
        public bool MoveSoftStop(string symbol, string account, string stopType, double price) {
            return !_disposed && ServerTradeFeeds.MoveSoftStop(symbol, account, stopType, price);
        }
        public bool PlaceExitOrders(ChartExitOrders orders) { return !_disposed && ServerTradeFeeds.PlaceExitOrders(orders); }

        public IDisposable SubscribeAiTrades(string symbol, Action<IList<AiTrade>> onTrades) {
            if (_disposed || string.IsNullOrEmpty(symbol)) return new Subscription(null);
            return ServerTradeFeeds.WatchAiTrades(_connection, _owner, symbol, onTrades);
        }

        /// <summary>
        /// True only for a demo login; false when there is no LoginManager.
        /// </summary>
        public bool IsDelayed {
            get { return _connection.LoginManager != null && _connection.LoginManager.IsDemo; }
        }

        /// <summary>
        /// The listener's Token is set from Send and later compared in OnDisconnect, so only the
        /// current request is resent. The release sets Closed before cancelling, so rows already in
        /// flight or queued to the UI are dropped.
        /// </summary>
        public IDisposable SubscribeStats(string symbol, Action<ChartStats> onStats) {
            if (_disposed || string.IsNullOrEmpty(symbol)) return new Subscription(null);
            StatsListener listener = new StatsListener(this, onStats);
            /* The header's relative and total volume live on a top list subscription, streaming
             * while the chart is open, cancelled when it closes. OutsideMarketHours
             * keeps the columns populated after the close and before the open. */
            TopListRequest request = new TopListRequest();
            request.SingleSymbol = symbol;
            request.Streaming = true;
            request.OutsideMarketHours = true;
            request.AddExtraColumn("RV", "[RV]");
            request.AddExtraColumn("TV", "[TV]");
            // RV and TV come back as extra columns named exactly as StatsListener reads them.
            listener.Token = request.Send(_connection.SendManager, listener, symbol);
            return new Subscription(delegate {
                listener.Closed = true;
                TopListRequest.Token token = listener.Token;
                if (token != null) token.Cancel();
            });
        }

        /// <summary>
        /// A cached catalog is handed back right away on the calling thread. Otherwise the Columns
        /// configuration is loaded, and the list is built from display-only fields first, then
        /// filters. Entries are de-duplicated by internal code, ignoring case, and the first one
        /// wins. A missing description falls back to the code. If the load call itself throws, done
        /// gets null at once.
        /// </summary>
        public void RequestMetricCatalog(Action<IList<StockMetricInfo>> done) {
            if (_disposed || done == null) return;
            IList<StockMetricInfo> cached;
            lock (CatalogGate) cached = _catalog;
            if (cached != null) { done(cached); return; }
            try {
                ConfigurationWindowManager manager = new ConfigurationWindowManager();
                manager.LoadFromServer(_connection, ConfigurationType.Columns,
                    delegate(ConfigurationWindowManager loaded) {
                        List<StockMetricInfo> list = new List<StockMetricInfo>();
                        // Example: a field "X" and a filter "x" yield one entry, the field's, with
                        // no Units.
                        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        try {
                            if (loaded.DisplayOnlyFieldsInOrder != null)
                                foreach (DisplayOnlyField field in loaded.DisplayOnlyFieldsInOrder)
                                    if (!string.IsNullOrEmpty(field.InternalCode) && seen.Add(field.InternalCode))
                                        list.Add(new StockMetricInfo { Code = field.InternalCode, Description = field.Description ?? field.InternalCode });
                            if (loaded.FiltersInOrder != null)
                                foreach (Filter f in loaded.FiltersInOrder)
                                    if (!string.IsNullOrEmpty(f.InternalCode) && seen.Add(f.InternalCode))
                                        list.Add(new StockMetricInfo { Code = f.InternalCode, Description = f.Description ?? f.InternalCode, Units = f.Units ?? "" });
                        } catch (Exception) { }
                        // Stored for every instance even when empty, so later calls use it and
                        // never reload; two calls that both miss the cache each load, and the last
                        // to finish is kept.
                        lock (CatalogGate) _catalog = list;
                        // Only the callback is queued to the UI thread; the cache is set on
                        // whichever thread the load answered on.
                        try { _owner.BeginInvoke((MethodInvoker)delegate { if (!_disposed) done(list); }); }
                        catch (InvalidOperationException) { }
                    }, "", null, false);
            } catch (Exception) { done(null); }
        }

        /// <summary>
        /// Returns a do-nothing Subscription for an empty symbol, null or empty codes, or no
        /// callback. The codes are copied, so later changes to the caller's list don't change what
        /// the listener reports. Sort and where formulas of "1" plus SingleSymbol narrow the stream
        /// to the one symbol. SkipMetaData false is needed because MetricsListener ignores rows
        /// until the token has column metadata.
        /// </summary>
        public IDisposable SubscribeMetrics(string symbol, IList<string> codes, Action<StockMetricsUpdate> onMetrics) {
            if (_disposed || string.IsNullOrEmpty(symbol) || codes == null || codes.Count == 0 || onMetrics == null)
                return new Subscription(null);
            MetricsListener listener = new MetricsListener(this, new List<string>(codes), onMetrics);
            TopListRequest request = new TopListRequest();
            request.Collaborate = ConfigWithColumns(codes);
            request.OutsideMarketHours = true;
            request.SaveToMru = false;
            request.SkipMetaData = false;
            request.SortFormula = request.WhereFormula = "1";
            request.Streaming = true;
            request.SingleSymbol = symbol;
            // The listener reads the price from this extra column, as c_Price, and leaves it out
            // of the metric list.
            request.AddExtraColumn("Price");
            listener.Token = request.Send(_connection.SendManager, listener, symbol);
            // Same release order as SubscribeStats: mark Closed, then cancel the current token.
            return new Subscription(delegate {
                listener.Closed = true;
                TopListRequest.Token token = listener.Token;
                if (token != null) token.Cancel();
            });
        }

        /// <summary>A top list config taken from the single stock window's default, its columns replaced by the
        /// chosen metrics.</summary>
        public static string ConfigWithColumns(IList<string> codes) {
            string config = "";
            // Any failure while reading the GUI config leaves config empty, which picks the
            // built-in default below.
            try { config = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SINGLE_SYMBOL_WINDOW"), "PHRASES"), "NEW_SINGLE_STOCK_WINDOW_DEFAULT"), "TEXT", ""); }
            catch (Exception) { }
            if (string.IsNullOrWhiteSpace(config))
                config = "form=1&sort=MaxFCP&count=100&show0=D_Symbol&col_ver=1&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&X_OTC=on&X_PINK=on&X_CAT=on&X_CAV=on&XX=on&EntireUniverse=3&SingleSymbol=SPY&WN=SPY";
            /* Keep everything but the old columns; the symbol column leads. */
            List<string> parts = new List<string>(config.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries));
            // Matches only entries that start with "show", digits and "="; every other key/value
            // pair keeps its position.
            parts = parts.FindAll(p => !System.Text.RegularExpressions.Regex.IsMatch(p, @"^show\d+="));
            parts.Add("show0=D_Symbol");
            for (int i = 0; i < codes.Count; i++) parts.Add("show" + (i + 1) + "=" + codes[i]);
            parts.Add("show" + (codes.Count + 1) + "=");
            return string.Join("&", parts.ToArray());
        }

        /// <summary>
        /// Called with the _listeners lock held. The symbol is subscribed only when no listener of
        /// either kind had it. The two callbacks are added once per instance, at its first feed,
        /// and removed in Dispose.
        /// </summary>
        private void OpenFeed(string symbol, bool alreadyOpen) {
            if (!alreadyOpen) MarketDataClient.Instance.SubscribeTradeQuote(_source, symbol, MarketDataType.blend);
            if (!_hooked) { _hooked = true; MarketDataClient.Instance.AddCallbacks(OnTradeQuote, OnConnection); }
        }

        /// <summary>
        /// Removes one matching callback; an emptied list drops its key, and CloseFeedIfUnused
        /// checks both dictionaries, so a symbol that still has quote listeners keeps its feed.
        /// </summary>
        private void Unsubscribe(string symbol, Action<ChartTrade> onTrade) {
            lock (_listeners) {
                List<Action<ChartTrade>> list;
                if (!_listeners.TryGetValue(symbol, out list)) return;
                list.Remove(onTrade);
                if (list.Count == 0) _listeners.Remove(symbol);
                CloseFeedIfUnused(symbol);
            }
        }

        /// <summary>
        /// Mirror of Unsubscribe for quote callbacks, under the same lock.
        /// </summary>
        private void UnsubscribeQuotes(string symbol, Action<ChartQuote> onQuote) {
            lock (_listeners) {
                List<Action<ChartQuote>> list;
                if (!_quoteListeners.TryGetValue(symbol, out list)) return;
                list.Remove(onQuote);
                if (list.Count == 0) _quoteListeners.Remove(symbol);
                CloseFeedIfUnused(symbol);
            }
        }

        /// <summary>
        /// Runs under the _listeners lock; unsubscribes only when neither dictionary holds the
        /// symbol and the client still exists.
        /// </summary>
        private void CloseFeedIfUnused(string symbol) {
            if (!_listeners.ContainsKey(symbol) && !_quoteListeners.ContainsKey(symbol) && MarketDataClient.Created)
                MarketDataClient.Instance.UnSubscribeTradeQuote(_source, new List<string> { symbol });
        }

        /// <summary>
        /// Gives a do-nothing Subscription when there is no alert config for the symbol or either
        /// alert manager is missing. History covers today's range, at most 60 rows, and is not
        /// started for demo logins, while live alerts still are. The open flag is set false first
        /// on release, so rows already queued to the UI are dropped.
        /// </summary>
        public IDisposable SubscribeAlerts(string symbol, Action<IList<ChartAlert>> onHistory, Action<IList<ChartAlert>> onLive) {
            if (_disposed || string.IsNullOrEmpty(symbol)) return new Subscription(null);
            string config = AlertConfigs.ForSymbol(ChartGlobalSettings.Charts.BrowserCharts.ALERTS_CONFIG_STRING, symbol);
            if (config == null || _connection.StreamingAlertsManager == null || _connection.HistoryManager == null)
                return new Subscription(null);
            if (_icons == null) {
                // CurrentDispatcher is that of the thread making the first SubscribeAlerts call;
                // the provider and general info are then reused by every later subscription of
                // this instance.
                _icons = new AlertIconProvider(_connection.ImageCacheManager, System.Windows.Threading.Dispatcher.CurrentDispatcher);
                _generalInfo = GuiEnvironment.GetGeneralInfo(_connection.SendManager);
            }
            AlertHistoryRange today = AlertHistoryRange.ForToday();
            StreamingAlerts streaming = _connection.StreamingAlertsManager.GetAlerts(config, false);
            History history = _connection.HistoryManager.GetHistory(new HistoryRequest {
                Config = config, StartTime = today.Start, EndTime = today.End, MaxCount = 60
            });
            bool open = true;
            StreamingAlertsData liveHandler = delegate(List<RowData> rows, StreamingAlerts source) {
                // open goes in as a function so DeliverAlerts reads it when the UI delegate runs,
                // not when the rows arrive.
                DeliverAlerts(rows, onLive, delegate { return open; });
            };
            HistoryData historyHandler = delegate(List<RowData> rows, History source) {
                DeliverAlerts(rows, onHistory, delegate { return open; });
            };
            streaming.StreamingAlertsData += liveHandler;
            history.HistoryData += historyHandler;
            streaming.Start();
            if (!_connection.LoginManager.IsDemo) history.Start(); // demo users have no history
            return new Subscription(delegate {
                open = false;
                streaming.StreamingAlertsData -= liveHandler;
                history.HistoryData -= historyHandler;
                streaming.Stop();
                history.Stop();
            });
        }

        /// <summary>
        /// The rows are copied before queueing, so the UI delegate works on a list the producer no
        /// longer holds. Conversion happens on the UI thread, rows that fail are skipped, and the
        /// callback runs only when at least one alert remains.
        /// </summary>
        private void DeliverAlerts(List<RowData> rows, Action<IList<ChartAlert>> callback, Func<bool> open) {
            if (_disposed || rows == null || rows.Count == 0 || callback == null) return;
            List<RowData> copy = new List<RowData>(rows);
            try {
                _owner.BeginInvoke((MethodInvoker)delegate {
                    if (_disposed || !open()) return;
                    List<ChartAlert> alerts = new List<ChartAlert>(copy.Count);
                    foreach (RowData row in copy) {
                        ChartAlert alert = ToAlert(row);
                        if (alert != null) alerts.Add(alert);
                    }
                    if (alerts.Count > 0) callback(alerts);
                });
            } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Any exception returns null, which DeliverAlerts skips. Color maps to direction: green to
        /// Bullish, red to Bearish, amber to Reversed, anything else to Neutral. An empty type uses
        /// black, so it becomes Neutral with an empty name. With no time, TimeText and ShortTime
        /// are empty and TimeT is 0. ShortTime uses the current culture's long time pattern.
        /// </summary>
        private ChartAlert ToAlert(RowData row) {
            try {
                string type = CommonAlertFields.GetAlertType(row, "");
                DateTime? time = CommonAlertFields.GetTime(row);
                string description = _descriptions.FormatAltDescription(row);
                AlertColorType direction = string.IsNullOrEmpty(type) ? AlertColorType.black : _generalInfo.GetAlertColor(type);
                return new ChartAlert {
                    Symbol = CommonAlertFields.GetSymbol(row, ""),
                    Code = type,
                    Name = string.IsNullOrEmpty(type) ? "" : _generalInfo.GetAlertName(type),
                    Description = description ?? "",
                    TimeText = time.HasValue ? time.Value.ToString(GuiEnvironment.AlertDateTimeFormat) : "",
                    ShortTime = time.HasValue ? time.Value.ToString("T") : "",
                    TimeT = time.HasValue ? CommonAlertFields.GetTimeT(row) : 0,
                    Price = CommonAlertFields.GetPrice(row, 0),
                    Direction = direction == AlertColorType.green ? AlertDirection.Bullish :
                        direction == AlertColorType.red ? AlertDirection.Bearish :
                        direction == AlertColorType.amber ? AlertDirection.Reversed : AlertDirection.Neutral,
                    Icon = _icons.Get(type)
                };
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// Runs two independent lookups: symbol details fill company and exchange, and the company
        /// profile fills country. Each calls deliver when it answers, so done can run twice, in
        /// either order. Each call gets the fields known at that moment. If neither manager exists,
        /// or details come back null and there is no profile manager, done is never called.
        /// </summary>
        public void RequestSymbolInfo(string symbol, Action<ChartSymbolInfo> done) {
            if (_disposed || string.IsNullOrEmpty(symbol)) return;
            ChartSymbolInfo info = new ChartSymbolInfo { Symbol = symbol };
            Action deliver = delegate {
                ChartSymbolInfo copy;
                // Copied under the lock because both lookups may write info from other threads;
                // the copy passed to the UI is never written again.
                lock (info) copy = new ChartSymbolInfo {
                    Symbol = info.Symbol, CompanyName = info.CompanyName, Exchange = info.Exchange, Country = info.Country
                };
                try { _owner.BeginInvoke((MethodInvoker)delegate { if (!_disposed) done(copy); }); }
                catch (InvalidOperationException) { }
            };
            ISymbolDetailsCacheManager symbols = _connection.SymbolDetailsCacheManager;
            if (symbols != null) symbols.Request(symbol, delegate(SymbolDetailsCacheManager.Info details) {
                if (details == null) return;
                lock (info) { info.CompanyName = details.CompanyName ?? ""; info.Exchange = details.Exchange ?? ""; }
                deliver();
            });
            CompanyProfileManager profiles = _connection.CompanyProfileManager;
            if (profiles != null) {
                CompanyProfileReceived handler = null;
                // ProfileReceived fires for any symbol, so the handler ignores other symbols,
                // case-insensitively, and detaches itself at the first match; it is set to null
                // first so the delegate can refer to itself.
                handler = delegate(CompanyProfileInfo profile) {
                    if (profile == null || !string.Equals(profile.Symbol, symbol, StringComparison.OrdinalIgnoreCase)) return;
                    profiles.ProfileReceived -= handler;
                    lock (_profileWaits) _profileWaits.Remove(handler);
                    lock (info) info.Country = profile.Country ?? "";
                    deliver();
                };
                // Recorded before subscribing and requesting, so Dispose can detach it even if no
                // answer ever arrives.
                lock (_profileWaits) _profileWaits.Add(handler);
                profiles.ProfileReceived += handler;
                profiles.RequestNow(symbol);
            }
        }

        /// <summary>
        /// Connection messages are not used; AddCallbacks and RemoveCallbacks take this handler
        /// together with OnTradeQuote.
        /// </summary>
        private void OnConnection(string message) { }

        /// <summary>
        /// The symbol's callbacks are copied to arrays under the lock and then called without it,
        /// so subscribing or unsubscribing during delivery affects only later quotes. One trade and
        /// one quote object are built once and sent to every listener on the UI thread, trades
        /// first.
        /// </summary>
        private void OnTradeQuote(TradeQuote quote) {
            if (_disposed || quote == null || string.IsNullOrEmpty(quote.Symbol)) return;
            Action<ChartTrade>[] targets; Action<ChartQuote>[] quoteTargets;
            lock (_listeners) {
                List<Action<ChartTrade>> tradeList; List<Action<ChartQuote>> quoteList;
                targets = _listeners.TryGetValue(quote.Symbol, out tradeList) ? tradeList.ToArray() : new Action<ChartTrade>[0];
                quoteTargets = _quoteListeners.TryGetValue(quote.Symbol, out quoteList) ? quoteList.ToArray() : new Action<ChartQuote>[0];
            }
            if (targets.Length == 0 && quoteTargets.Length == 0) return;
            /* normalized here, once, before it fans out to bars, ticks, and quote */
            var utc = quote.TradeTimeUTC > DateTime.MinValue.AddDays(2) ? quote.TradeTimeUTC :
                TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(quote.TradeTime, DateTimeKind.Unspecified), EasternZone());
            ChartTrade trade = new ChartTrade {
                TimeT = ChartBar.ToTimeT(utc),
                Price = quote.TradePrice, Size = quote.TradeSize
            };
            ChartQuote chartQuote = new ChartQuote {
                Last = quote.TradePrice, PreviousClose = (double)quote.PreviousClosePrice,
                Change = quote.DollarChange, PercentChange = quote.PercentChange, TimeT = trade.TimeT
            };
            try {
                _owner.BeginInvoke((MethodInvoker)delegate {
                    if (_disposed) return;
                    foreach (Action<ChartTrade> callback in targets) callback(trade);
                    foreach (Action<ChartQuote> callback in quoteTargets) callback(chartQuote);
                });
            } catch (InvalidOperationException) { /* form closed */ }
        }

        /// <summary>the timezone every server timestamp is in.</summary>
        private static TimeZoneInfo EasternZone() {
            try { return TimeZoneInfo.FindSystemTimeZoneById("Eastern Standard Time"); }
            catch (TimeZoneNotFoundException) { return TimeZoneInfo.FindSystemTimeZoneById("America/New_York"); }
        }

        /// <summary>
        /// Runs once. The flag is set first, so callbacks arriving during cleanup return early.
        /// Pending grid requests have their listener callback cancelled and are aborted. One
        /// UnsubscribeSource call drops every symbol tagged with _source. Top-list and alert
        /// subscriptions stay until their own handles are disposed, but their callbacks check this
        /// flag.
        /// </summary>
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            lock (_requests) { foreach (SingleGridRequest request in _requests) { request.CancelListenerCallback(); request.Abort(); } _requests.Clear(); }
            if (MarketDataClient.Created) {
                if (_hooked) MarketDataClient.Instance.RemoveCallbacks(OnTradeQuote, OnConnection);
                MarketDataClient.Instance.UnsubscribeSource(_source);
            }
            lock (_listeners) { _listeners.Clear(); _quoteListeners.Clear(); }
            CompanyProfileManager profiles = _connection.CompanyProfileManager;
            CompanyProfileReceived[] waits;
            // The handlers are taken out under the lock and detached outside it.
            lock (_profileWaits) { waits = _profileWaits.ToArray(); _profileWaits.Clear(); }
            if (profiles != null)
                foreach (CompanyProfileReceived waiter in waits) profiles.ProfileReceived -= waiter;
            if (_icons != null) _icons.Dispose();
        }

        /// <summary>One live metrics subscription: config columns, one symbol, latest row wins, keyed
        /// by the same internal codes the configuration carries.</summary>
        private sealed class MetricsListener : TopListRequest.Listener {
            private readonly ServerChartDataSource _owner;
            private readonly List<string> _codes;
            private readonly Action<StockMetricsUpdate> _onMetrics;
            public TopListRequest.Token Token;
            public volatile bool Closed;

            public MetricsListener(ServerChartDataSource owner, List<string> codes, Action<StockMetricsUpdate> onMetrics) {
                _owner = owner; _codes = codes; _onMetrics = onMetrics;
            }

            public void OnDisconnect(TopListRequest.Token token) {
                if (Closed || _owner._disposed || token != Token) return;
                try { Token = Token.GetRequest().Send(_owner._connection.SendManager, this, null); }
                catch (Exception) { }
            }

            public void OnMetaData(TopListRequest.Token token) { }

            public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token) {
                // Exactly one row is expected; any other count is ignored.
                if (Closed || _owner._disposed || rows == null || rows.Count != 1) return;
                TopListInfo meta = token == null ? null : token.GetMetaData();
                if (meta == null) return; // without the columns list the row cannot be read
                RowData row = rows[0];
                // DataDate is the end time when given, else the start time.
                StockMetricsUpdate update = new StockMetricsUpdate { DataDate = end ?? start };
                // A missing or unreadable price leaves Price at its default.
                try { update.Price = row.GetAsDouble("c_Price"); } catch (Exception) { }
                /* the row's own columns, by their live value strings */
                Dictionary<string, StockMetricValue> byCode = new Dictionary<string, StockMetricValue>(StringComparer.OrdinalIgnoreCase);
                foreach (ColumnInfo column in meta.Columns) {
                    // Skips columns with no code, plus the symbol and price columns that every
                    // request carries besides the chosen metrics.
                    if (string.IsNullOrEmpty(column.InternalCode) || column.InternalCode == "D_Symbol" || column.InternalCode == "Price") continue;
                    byCode[column.InternalCode] = new StockMetricValue {
                        Code = column.InternalCode, Description = column.Description ?? column.InternalCode,
                        Units = column.Units ?? "", Format = column.Format ?? "",
                        Raw = row.GetAsString(column.WireName, "***")
                    };
                }
                // The output follows the order of the requested codes, not the metadata order;
                // codes with no column are left out, and a duplicated code adds the same value
                // twice.
                foreach (string code in _codes) {
                    StockMetricValue found;
                    if (byCode.TryGetValue(code, out found)) update.Metrics.Add(found);
                }
                try {
                    _owner._owner.BeginInvoke((MethodInvoker)delegate {
                        if (!Closed && !_owner._disposed) _onMetrics(update);
                    });
                } catch (InvalidOperationException) { }
            }
        }

        /// <summary>One live subscription for the header's relative and total volume.</summary>
        private sealed class StatsListener : TopListRequest.Listener {
            private readonly ServerChartDataSource _owner;
            private readonly Action<ChartStats> _onStats;
            public TopListRequest.Token Token;
            public volatile bool Closed;

            public StatsListener(ServerChartDataSource owner, Action<ChartStats> onStats) {
                _owner = owner; _onStats = onStats;
            }

            public void OnDisconnect(TopListRequest.Token token) {
                if (Closed || _owner._disposed || token != Token) return;
                try { Token = Token.GetRequest().Send(_owner._connection.SendManager, this, null); }
                catch (Exception) { }
            }

            public void OnMetaData(TopListRequest.Token token) { }

            public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token) {
                // Any non-empty batch is accepted, and only its first row is used.
                if (Closed || _owner._disposed || rows == null || rows.Count == 0) return;
                RowData row = rows[0];
                ChartStats stats = new ChartStats {
                    RelativeVolume = row.GetAsDouble("RV"),
                    TotalVolume = row.GetAsDouble("TV")
                };
                try {
                    _owner._owner.BeginInvoke((MethodInvoker)delegate {
                        if (!Closed && !_owner._disposed) _onStats(stats);
                    });
                } catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Disposable handle that runs its release action at most once; a null action makes Dispose
        /// do nothing, which is how the early returns give an inert handle.
        /// </summary>
        private sealed class Subscription : IDisposable {
            private Action _release;
            public Subscription(Action release) { _release = release; }
            public void Dispose() { Action a = _release; _release = null; if (a != null) a(); }
        }

        /// <summary>
        /// A null like asks for the current status; true or false sets it. A pending plain query is
        /// cancelled when a new request goes out, while a pending change is left to reach the
        /// server. The answer is parsed in OnLikeAnswer.
        /// </summary>
        public void RequestLike(string symbol, bool? like, Action<ChartLikeStatus> done) {
            if (_disposed || string.IsNullOrWhiteSpace(symbol) || _connection == null || _connection.SendManager == null) return;
            if (_likeToken != null && !_likeTokenChanges) _connection.SendManager.CancelMessage(_likeToken);
            TalkWithServer.CancelToken token = new TalkWithServer.CancelToken();
            _likeToken = token;
            _likeTokenChanges = like.HasValue;
            _connection.SendManager.SendMessage(TalkWithServer.CreateMessage(
                "command", "heart_command", "subcommand", "heart_status",
                "prototype", ChartLikeRules.Prototype(symbol, like)),
                delegate(byte[] body, object clientId) { OnLikeAnswer(body, symbol, like.HasValue, done); },
                false, null, token);
        }

        /// <summary>every chart on screen that shows this symbol updates, and so does the My Liked
        /// list the heart toggle reads.</summary>
        private void OnLikeAnswer(byte[] body, string symbol, bool changing, Action<ChartLikeStatus> done) {
            // Parsing runs on the answering thread. A status for another symbol, or any parse
            // failure, becomes null. On a change, the liked list is updated before the UI step.
            ChartLikeStatus status = null;
            try {
                status = ChartLikeRules.Parse(body);
                if (!ChartLikeRules.IsFor(status, symbol)) status = null;
                if (status != null && changing) FollowInList(status);
            } catch (Exception) { status = null; }
            // Once disposed, done is not called at all, not even with null.
            if (_disposed) return;
            try {
                _owner.BeginInvoke((MethodInvoker)delegate {
                    if (_disposed) return;
                    // done also receives null on failure; the hub and classic charts are told only
                    // when there is a status.
                    done(status);
                    if (status != null) { ChartLikeHub.Announce(status); TellClassicCharts(status); }
                });
            } catch (InvalidOperationException) { }
        }

        /// <summary>the classic My Liked list follows what the server reports.</summary>
        private void FollowInList(ChartLikeStatus status) {
            // Any failure is ignored; the list is renamed on each change before the symbol is
            // added or removed.
            try {
                ListManager.List list = _connection.ListManager.Find(userDefinedList.Liked);
                list.Name = "My Liked";
                if (status.Liked) list.AddSymbol(status.Symbol); else list.DeleteSymbol(status.Symbol);
            } catch (Exception) { }
        }

        /// <summary>straight to every open classic chart of this symbol.</summary>
        private static void TellClassicCharts(ChartLikeStatus status) {
            try {
                // A like time is passed only for a liked symbol with a positive time; otherwise
                // null. Open forms are copied with ToList before the loop, and symbols are
                // compared ignoring case.
                DateTime? likedAt = status.Liked && status.LikedTimeT > 0 ? (DateTime?)ServerFormats.FromTimeT(status.LikedTimeT) : null;
                foreach (Charts chart in System.Windows.Forms.Application.OpenForms.OfType<Charts>().Where(c => !c.IsDisposed).ToList()) {
                    if (string.Equals(chart.Symbol, status.Symbol, StringComparison.OrdinalIgnoreCase))
                        chart.SetHeartStatus(status.Liked, likedAt);
                }
            } catch (Exception) { }
        }
    }
}
