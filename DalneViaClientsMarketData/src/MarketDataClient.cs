/*
 * Keeps one process-wide client for a market data service. It logs on over HTTPS for a bearer
 * token, opens a websocket and passes trade and quote messages to registered callbacks, throttling
 * each symbol separately. Subscription changes made through the SubscriptionManager are turned
 * into JSON and put on a blocking queue, which SubscriptionWorker drains onto the current socket.
 * ConnectionManagerWorker checks the socket every five seconds. When the socket is missing or
 * down, it logs on again if the token is missing or over an hour old, reconnects and starts a new
 * subscription worker; after a disconnect it also queues one replay of every effective
 * subscription. Create must run once before Instance is read. Snapshot and halt queries run on
 * background tasks and report through callbacks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalneVia.Clients.MarketData;
using DalneVia.Models;

using CyleNia.MiscSupport;
using static CyleNia.MiscSupport.TIUserSession;

namespace DalneVia.Clients.MarketData
{
    /// <summary>
    /// Only Create reaches the private constructor, and Instance throws until it has run, so the
    /// process has at most one client.
    /// </summary>
    public sealed class MarketDataClient
    {
        /// <summary>
        /// Sent both in the logon body and in the websocket query string.
        /// </summary>
        const int APPLICATION_ID = 1;

        /// <summary>
        /// Replaced by a new wrapper on each reconnect; SubscriptionWorker keeps its own reference
        /// for its loop test but sends through this field.
        /// </summary>
        ClientWebSocketWrapper _ws;

        /// <summary>
        /// Receives the throttled stream: at most one emit per symbol per _throttleMS window, plus
        /// one trailing flush of the latest held tick.
        /// </summary>
        Action<TradeQuote> _onTradeQuote;
        /// <summary>
        /// Receives every message, unthrottled, for symbols whose highest requested type in the
        /// SubscriptionManager is TradeQuotesPlus.
        /// </summary>
        Action<TradeQuote> _onTradeQuotePlus;
        Action<HaltStatusUpdate> _onHaltResume;
        Action<string> _onConnection;
        Action _onSubscriptionsChanged;

        SubscriptionManager _subscriptionManager;

        /// <summary>
        /// Producers are the three Send methods and the reconnect replay; the only consumer is
        /// SubscriptionWorker. Items added while no socket is up wait here until a worker starts.
        /// </summary>
        BlockingCollection<string> _bcqSubscriptionRequests;

        HttpClient _httpClient;

        /// <summary>
        /// Set by Logon and read by every HTTP request's Authorization header and by the websocket
        /// URL.
        /// </summary>
        string _accessToken;

        readonly string _apiServer;
        readonly string _authorizationServiceUri;
        readonly string _marketDataSnapshotUri;
        readonly string _marketDataHaltsUri;

        readonly string _apiKey;
        readonly string _targetGroup;
        readonly string _version;

        /// <summary>
        /// Symbols that GetHaltsResumes subscribed under the source "HaltResumeManager"; an entry
        /// is removed when a Resume status arrives for that symbol.
        /// </summary>
        readonly List<string> _haltResumeSubscribedSymbols;

        /// <summary>
        /// Client-side gate used in OnWebsocketMessage, unlike _throttlePlusMS, which is only sent
        /// to the server as the throttleMS query parameter.
        /// </summary>
        readonly int _throttleMS;
        readonly int _throttlePlusMS;

        /// <summary>
        /// Indicates whether the client is running in development mode.
        /// </summary>
        readonly bool _developmentMode;

        /// <summary>
        /// Subscriptions under this source are exclusive: subscribing one symbol under it
        /// unsubscribes every other symbol held by the same source.
        /// </summary>
        readonly string _autoUnsubscribeSource; 

        /// <summary>
        /// Set true when ConnectionManagerWorker starts and cleared by Disconnect; the loop tests
        /// it once per pass, so it stops within one five-second wait.
        /// </summary>
        bool _keepRunning;

        Task _taskConnectionManagerWorker;
        Task _taskSubscriptionWorker;

        /// <summary>
        /// Counts logs from all three LogUser methods together; once it reaches
        /// MAX_USER_EXCEPTIONS, further calls to them write nothing.
        /// </summary>
        int _userExceptions;
        int _messageCount;

        bool _enableUI;
        int _successfulReconnects;

        DateTime _connectionMade;
        DateTime _reconnectionMade;
        DateTime _lastMessageReceived;

        /// <summary>
        /// Set by OnWebsocketDisconnect and not reset in this class, so every connection made after
        /// the first disconnect queues a subscription replay.
        /// </summary>
        bool _disconnected;

        const int MAX_USER_EXCEPTIONS = 20;

        frmGUI _frmGUI;

        /// <summary>
        /// Set only when logon is refused with Forbidden; Status shows it only while the socket is
        /// not connected.
        /// </summary>
        bool _unauthorized;

        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string AccessToken { get { return _accessToken; } }

        public string Status
        {
            get
            {
                // Connected is checked first, so a live socket reads "Connected" even if
                // _unauthorized was set earlier.
                return this.Connected ? "Connected" : _unauthorized ? "Not Authorized" : "Disconnected";
            }
        }

        private MarketDataClient(string server, string targetGroup, string apiKey, int throttleMS, int throttlePlusMS, bool enableUI, bool developmentMode)
        {
            server = server.Replace("wss://", "");
            server = server.Replace("https://", "");
            server = server.Replace("/MarketData", "");
            server = server.Replace("/marketdata", "");

            _developmentMode = developmentMode;

            _apiServer = server;

            _apiKey = apiKey;

            _throttleMS = throttleMS;

            _throttlePlusMS = throttlePlusMS;

            _targetGroup = targetGroup;

            _authorizationServiceUri = "https://" + _apiServer + "/Administration/logon";

            _marketDataSnapshotUri = "https://" + _apiServer + "/MarketData/snapshot?";

            _marketDataHaltsUri = "https://" + _apiServer + "/MarketData/halts?";

            // Reads the file version of the executing assembly; it is sent on logon and written
            // into every log header.
            _version = Version();

            _apiKey = apiKey;

            _accessToken = "";

            _autoUnsubscribeSource = "order-entry";

            // The manager calls back into these three methods, which only serialize and queue;
            // none of them touches the socket directly.
            _subscriptionManager = new SubscriptionManager(
                (symbols, type) => SendSubscribe(symbols, type),
                symbols => SendUnsubscribe(symbols),
                (symbols, type) => SendMarketDataTypeChange(symbols, type)
            );


            _httpClient = new HttpClient()
            {
                Timeout = TimeSpan.FromSeconds(30),
            };

            // Enable TLS 1.2 for the entire .NET Framework.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            _enableUI = enableUI;

            // The ConcurrentQueue backing keeps requests in FIFO order, so subscribes,
            // unsubscribes and type changes reach the server in the order they were made.
            _bcqSubscriptionRequests = new BlockingCollection<string>(new ConcurrentQueue<string>());

            _haltResumeSubscribedSymbols = new List<string>();

            // The connection loop starts here, before any caller can add callbacks, so connection
            // events raised before registration reach no handler.
            _taskConnectionManagerWorker = Task.Run(ConnectionManagerWorker);

        }

        static MarketDataClient _instance;

        /// <summary>
        /// Throws until Create has run; use Created to test first.
        /// </summary>
        public static MarketDataClient Instance
        {
            get
            {
                if (_instance == null)
                {
                    throw new Exception("Object not created.");
                }

                return _instance;
            }
        }

        /// <summary>
        /// Delegates are combined with +=, so adding the same handler twice makes it run twice, and
        /// each RemoveCallbacks call removes one copy.
        /// </summary>
        public void AddCallbacks(Action<TradeQuote> onTradeQuote, Action<string> onConnection)
        {
            _onTradeQuote += onTradeQuote;

            _onConnection += onConnection;
        }

        public void RemoveCallbacks(Action<TradeQuote> onTradeQuote, Action<string> onConnection)
        {
            _onTradeQuote -= onTradeQuote;

            _onConnection -= onConnection;
        }

        /// <summary>
        /// Throws if an instance already exists; the constructor starts connecting right away.
        /// </summary>
        public static void Create(string server, string targetGroup, string apiKey,
            int throttle, int throttlePlus, bool enableUI, bool developmentMode)
        {
            if (_instance != null)
            {
                throw new Exception("Object already created.");
            }
            _instance = new MarketDataClient(server, targetGroup, apiKey, throttle, throttlePlus, enableUI, developmentMode);
        }

        public static bool Created { get { return _instance != null; } }

        public bool Connected { get { return _ws != null && _ws.Connected; } }

        public int MessageCount { get { return _messageCount; } }

        public int SubscriptionCount { get { return _subscriptionManager.Count; } }

        /// <summary>
        /// Before the first message, _lastMessageReceived is DateTime.MinValue, so this returns a
        /// very large span.
        /// </summary>
        public TimeSpan SinceLastMessage { get { return DateTime.Now.Subtract(_lastMessageReceived); } }

        public DateTime ConnectionMadeWhen { get { return _connectionMade; } }

        public DateTime LastReconnectionMadeWhen { get { return _reconnectionMade; } }

        public bool EnableUI { get { return _enableUI; } }

        public int Reconnects { get { return _successfulReconnects; } }

        public void Show()
        {
            try
            {
                if (_enableUI == false) return;

                // A hidden or closed form is not visible, so a new form replaces it; only a
                // visible one is reused.
                if (_frmGUI != null && _frmGUI.Visible) return;

                _frmGUI = new frmGUI(_developmentMode);

                _frmGUI.Show();
            }
            catch (Exception)
            {
                // Windows Forms must be run in a single threaded apartment. A background task may not do that.
                // If we need this to work, then you can always create a private message pump.

                // This failure doesn't have any affect on the users application and should be ignored.
            }
        }

        public void OnSubscriptionsChangedAdd(Action onSubscriptionsChanged)
        {
            _onSubscriptionsChanged += onSubscriptionsChanged;
        }

        public void OnSubscriptionsChangedRemove(Action onSubscriptionsChanged)
        {
            _onSubscriptionsChanged -= onSubscriptionsChanged;
        }


        /// <summary>
        /// Wraps the single type in a list because the subscription message carries a list of types
        /// alongside the symbols.
        /// </summary>
        void SendSubscribe(IReadOnlyList<string> symbols, MarketDataType type)
        {
            MarketDataSubscription subscription = new MarketDataSubscription(new List<MarketDataType>() { type }, symbols);

            string message = JsonConvert.SerializeObject(subscription);

            _bcqSubscriptionRequests.Add(message);
        }

        /// <summary>
        /// Builds the unsubscription with MarketDataType.TradeQuotes and queues it behind any
        /// earlier requests.
        /// </summary>
        void SendUnsubscribe(IReadOnlyList<string> symbols)
        {
            MarketDataUnSubscription unsubscribe = new MarketDataUnSubscription(MarketDataType.TradeQuotes, symbols);

            string message = JsonConvert.SerializeObject(unsubscribe);

            _bcqSubscriptionRequests.Add(message);
        }

        /// <summary>
        /// Goes through the same FIFO queue as subscribes, so a type change for a symbol is sent
        /// after that symbol's subscription.
        /// </summary>
        void SendMarketDataTypeChange(IReadOnlyList<string> symbols, MarketDataType type)
        {
            MarketDataTypeChange subscription = new MarketDataTypeChange(new List<MarketDataType>() { type }, symbols);

            string message = JsonConvert.SerializeObject(subscription);

            _bcqSubscriptionRequests.Add(message);
        }

        public void OnHaltResumeAdd(Action<HaltStatusUpdate> onHaltResume)
        {
            _onHaltResume += onHaltResume;
        }

        public void OnHaltResumeRemove(Action<HaltStatusUpdate> onHaltResume)
        {
            _onHaltResume -= onHaltResume;
        }


        public void OnTradeQuoteAdd(Action<TradeQuote> onTradeQuote)
        {
            _onTradeQuote += onTradeQuote;
        }

        public void OnTradeQuoteRemove(Action<TradeQuote> onTradeQuote)
        {
            _onTradeQuote -= onTradeQuote;
        }


        public void OnTradeQuotePlusAdd(Action<TradeQuote> onTradeQuotePlus)
        {
            _onTradeQuotePlus += onTradeQuotePlus;
        }

        public void OnTradePlusQuoteRemove(Action<TradeQuote> onTradeQuotePlus)
        {
            _onTradeQuotePlus -= onTradeQuotePlus;
        }


        /// <summary>
        /// Posts the application id, version, api key and the session's UserName and Password. On
        /// success it stores the token here and in the shared session. On failure it throws:
        /// Forbidden ends the connection loop, Unauthorized is retried by it, and every other
        /// status is retried too.
        /// </summary>
        async Task<WebResult<TokenResponse>> Logon()
        {
            LogonRequest logon = new LogonRequest()
            {
                applicationId = APPLICATION_ID,

                applicationVersion = _version,

                apiKey = _apiKey,

                userName = UserName,

                password = Password
            };

            // addAuthHeaders is true even here, so the logon carries a Bearer header holding
            // whatever token is currently stored.
            WebResult<TokenResponse> result = await SendRequest<TokenResponse>(_authorizationServiceUri, HttpMethod.Post,
                 contentType: "application/json", JsonConvert.SerializeObject(logon), addAuthHeaders: true);

            if (result.IsSuccess)
            {
                _accessToken = result.Data.Token;

                Token = _accessToken;

                // ConnectionManagerWorker compares this time against a one-hour limit to decide
                // when to log on again.
                TokenDateTime = ServerFormats.Now;

                Id = result.Data.SessionId;
            }
            else
            {
                // SendRequest reports a thrown exception, including the 30-second HttpClient
                // timeout, as InternalServerError, which lands in the last branch here.
                if (result.StatusCode == System.Net.HttpStatusCode.Forbidden)
                {
                    throw new UnauthorizedAccessException("Not Authorized for Market Data");
                }
                else if (result.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new InvalidCredentialsException("Invalid Credentials");
                }
                else
                {
                    throw new Exception("Connection Timeout");
                }
            }

            return result;
        }


        /// <summary>
        /// Returns at once; the fetch runs in the background. The first non-OK reply triggers Logon
        /// and one retry, and a second non-OK reply ends the loop without calling onSnapshot. If
        /// Logon throws, the exception is logged and onSnapshot is not called.
        /// </summary>
        public void GetSnapshot(string symbol, Action<TradeQuoteSnapshot> onSnapshot)
        {
            int retryCount = 0;

            Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        WebResult<IEnumerable<TradeQuoteSnapshot>> result = await SendRequest<IEnumerable<TradeQuoteSnapshot>>(_marketDataSnapshotUri + "symbols=" + symbol,
                            HttpMethod.Get, contentType: "application/json", null, addAuthHeaders: true);

                        // FirstOrDefault hands onSnapshot null when the reply holds no snapshots.
                        if (result.StatusCode == System.Net.HttpStatusCode.OK)
                        {
                            onSnapshot(result.Data.FirstOrDefault());
                            break;
                        }
                        else
                        {
                            // Trace: first failure has retryCount 0, so it logs on and the count
                            // becomes 1; a second failure sees 1 and breaks.
                            if (retryCount > 0)
                            {
                                break;
                            }

                            else await Logon();
                        }
                        retryCount++;
                    }
                }
                catch (Exception exc)
                {
                    log.Error(GetLogHeader("Exception", symbol), exc);
                }
            });
        }


        /// <summary>
        /// Returns false for a null or empty symbol or when an exception is logged; otherwise it
        /// registers the source's interest and returns true.
        /// </summary>
        public bool SubscribeTradeQuote(string source, string symbol, MarketDataType marketDataType = MarketDataType.TradeQuotes)
        {
            try
            {
                if (string.IsNullOrEmpty(symbol)) return false;

                // A cached last quote is passed to every _onTradeQuote handler, not only the
                // caller's, before the subscription is registered.
                TradeQuote lastTradeQuote = _subscriptionManager.GetLastTradeQuote(symbol);

                if (lastTradeQuote != null)
                {
                    _onTradeQuote?.Invoke(lastTradeQuote);
                }

                _subscriptionManager.Subscribe(source, symbol, marketDataType);

                // Example: if "order-entry" holds AAPL and then subscribes MSFT, the loop
                // unsubscribes "order-entry" from AAPL; other sources' registrations are not
                // touched here.
                if (source == _autoUnsubscribeSource)
                {
                    // MAKE SURE ALL OTHERS ARE UNSUB'D
                    foreach (string requiredSymbol in _subscriptionManager.GetSymbolsForSource(source))
                    {
                        if (requiredSymbol != symbol)
                        {
                            _subscriptionManager.Unsubscribe(source, requiredSymbol);
                        }
                    }
                }

                _onSubscriptionsChanged?.Invoke();

                return true;

            }
            catch (Exception exc)
            {
                log.Error(GetLogHeader("Exception", symbol), exc);

                return false;
            }
        }


        /// <summary>
        /// Returns at once; the query runs in the background. A non-OK reply calls neither onHalts
        /// nor the log, and exceptions are only logged.
        /// </summary>
        public void GetHaltsResumes(string symbol, bool notifyOnResume, Action<IEnumerable<HaltResume>> onHalts)
        {
            Task.Run(async () =>
            {
                string url = _marketDataHaltsUri + "symbols=" + symbol + "&types=0,2";
                try
                {
                    WebResultObj<IEnumerable<HaltResume>> result = await SendRequestObj<IEnumerable<HaltResume>>(url, HttpMethod.Get,
                        contentType: "application/json", null, addAuthHeaders: true);

                    if (result.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        foreach (HaltResume halt in result.Obj)
                        {
                            // Converts each time in place from UTC with ServerFormats before
                            // onHalts sees it.
                            halt.Time = ServerFormats.FromUtc(halt.Time);

                            // With notifyOnResume, each halted symbol not yet tracked is
                            // subscribed under "HaltResumeManager", so a later Resume in the
                            // stream can end the tracking and raise _onHaltResume.
                            if (notifyOnResume && halt.Type == "Halted" && !_haltResumeSubscribedSymbols.Contains(halt.Symbol))
                            {
                                _haltResumeSubscribedSymbols.Add(halt.Symbol);

                                SubscribeTradeQuote("HaltResumeManager", halt.Symbol);
                            }
                        }

                        onHalts(result.Obj);
                    }


                }
                catch (Exception exc)
                {
                    log.Error(GetLogHeader("Exception", symbol), exc);
                }
            });
        }


        /// <summary>
        /// The change callback fires whatever the manager returns, even when the source held
        /// nothing.
        /// </summary>
        public bool UnsubscribeSource(string source)
        {
            try
            {
                bool result = _subscriptionManager.UnsubscribeSource(source);

                _onSubscriptionsChanged?.Invoke();

                return result;
            }
            catch (Exception exc)
            {
                log.Error(GetLogHeader("Exception", source), exc);

                return false;
            }
        }

        /// <summary>
        /// Empty entries are skipped; a null list throws and the method returns false after logging
        /// it.
        /// </summary>
        public bool UnSubscribeTradeQuote(string source, List<string> symbols)
        {
            try
            {
                foreach (string symbol in symbols)
                {
                    if (string.IsNullOrEmpty(symbol))
                    {
                        continue;
                    }

                    _subscriptionManager.Unsubscribe(source, symbol);
                }

                _onSubscriptionsChanged?.Invoke();

                return true;
            }
            catch (Exception exc)
            {
                log.Error(GetLogHeader("Exception"), exc);

                return false;
            }
        }


        /// <summary>
        /// Runs for each socket message. Connection messages and quotes for symbols with no
        /// subscription return early and are not counted. Heartbeats, unknown types and handled
        /// quotes update the count and the last-message time. A parse or handler failure is logged
        /// under the shared cap.
        /// </summary>
        void OnWebsocketMessage(string message, ClientWebSocketWrapper cwsw)
        {
            try
            {
                WebSocketMessageBase wsmb = TryDeserializeMessage(message);

                // TryDeserializeMessage returns null for unrecognized messages, and a null matches
                // neither type test.
                if (wsmb is ConnectionMsg)
                {
                    return;
                }
                else if (wsmb is TradeQuoteMessage tqm)
                {
                    TradeQuote tq = new TradeQuote(tqm.Data);

                    // Ticks for symbols with no live subscription are dropped before throttling,
                    // so they reach no callback.
                    Subscription sub = _subscriptionManager.GetSubscription(tq.Symbol);
                    
                    if (sub == null)
                    {
                        return;
                    }

                    {
                        DateTime now = DateTime.UtcNow;
                        // A tick counts as new only if its sequence is above the last emitted one,
                        // with 0 when nothing has been emitted yet. Example: last 100 and incoming
                        // 100 is not monotonic.
                        bool monotonic = tq.TradeSequenceIdentifier > (sub.LastTradeQuote?.TradeSequenceIdentifier ?? 0);
                        // The first emit is always allowed. Example: with _throttleMS 500 and the
                        // last emit at 10:00:00.200, emits are allowed again from 10:00:00.700.
                        bool nextAllowed = sub.LastTradeEmitTimeUtc == DateTime.MinValue ||
                                           now >= sub.LastTradeEmitTimeUtc.AddMilliseconds(_throttleMS);

                        // TradeQuotesPlus delivery happens before the throttle decision and
                        // outside the lock, so it never waits on a held flush.
                        if (_subscriptionManager.GetMaxMarketDataType(tq.Symbol) == MarketDataType.TradeQuotesPlus)
                        {
                            _onTradeQuotePlus?.Invoke(tq); // Deliver every TradeQuote+ message
                        }


                        // Centralized per-subscription state transition.
                        // Goal: (1) exactly one trailing emit per suppression window per symbol,
                        //       (2) latest-wins coalescing while held — so no messages are "queued" in the pipeline.
                        lock (sub.LockObj)
                        {
                            // Always refresh the pending candidate so the latest tick is what would flush.
                            sub.PendingFlushQuote = tq;

                            // Trace with _throttleMS 500: emit at t=0; a tick at t=100 is held and
                            // schedules a 400 ms flush; a tick at t=300 only replaces the pending
                            // quote; at t=500 the timer emits the t=300 tick.
                            if (monotonic && nextAllowed)
                            {       
                                // Emit now and clear any pending
                                // (clearing ensures the timer will no-op if it fires later).
                                sub.PendingFlushQuote  = null;

                                sub.LastTradeEmitTimeUtc = now;
                                sub.LastTradeQuote = tq;

                                _onTradeQuote?.Invoke(tq);
                            }
                            else if (!sub.FlushScheduled)
                            {
                                // Set under the lock before the timer is created, so a burst of
                                // held ticks schedules only one flush.
                                sub.FlushScheduled = true;

                                DateTime earliestEmit = sub.LastTradeEmitTimeUtc.AddMilliseconds(_throttleMS);
                                
                                // When the gate failed only because the sequence was not newer,
                                // earliestEmit is already past, the negative delay is clamped to
                                // zero and the timer runs at once; its sequence check then drops
                                // the stale tick.
                                TimeSpan delay = earliestEmit - now;

                                // Clamp negative delays to zero.
                                if (delay < TimeSpan.Zero)
                                {
                                    delay = TimeSpan.Zero;
                                }

                                Console.WriteLine($"now={now:HH:mm:ss.fff}, lastEmit={sub.LastTradeEmitTimeUtc:HH:mm:ss.fff}, nextAllowed={earliestEmit:HH:mm:ss.fff}, delayMs={delay.TotalMilliseconds}");

                                // Schedule one pending task.
                                Task.Delay(delay).ContinueWith(_ => {
                          
                                   // The timer takes the same lock as the emit path, so a flush
                                   // cannot interleave with a live emit of the same symbol.
                                   lock (sub.LockObj)
                                        {
                                            if (sub.PendingFlushQuote != null &&
                                                sub.PendingFlushQuote.TradeSequenceIdentifier > (sub.LastTradeQuote?.TradeSequenceIdentifier ?? 0))
                                            {
                                                TradeQuote toFlush = sub.PendingFlushQuote;
                                                sub.PendingFlushQuote = null;

                                                // Ensure monotonic gating state is set before emitting the queued/coalesced message
                                                // so we don't emit the same message twice.
                                                sub.LastTradeEmitTimeUtc = DateTime.UtcNow;
                                                sub.LastTradeQuote = toFlush;

                                                _onTradeQuote?.Invoke(toFlush);
                                            }

                                            // Cleared even when nothing was flushed, so the next
                                            // held tick can schedule a fresh timer.
                                            sub.FlushScheduled = false;
                                        }
                                });
                        }
                        }
                    }


                    // Every tick for a subscribed symbol reaches the manager, whether it was
                    // emitted, held or dropped by the throttle.
                    _subscriptionManager.Pump(tq);

                    // Only symbols that GetHaltsResumes put in the tracked list trigger this; the
                    // symbol is untracked, its "HaltResumeManager" subscription is removed and
                    // handlers get the resume time.
                    if (tq.HaltResumeStatus == "Resume")
                    {
                        if (_haltResumeSubscribedSymbols.Contains(tq.Symbol))
                        {
                            _haltResumeSubscribedSymbols.Remove(tq.Symbol);

                            UnSubscribeTradeQuote("HaltResumeManager", new List<string>() { tq.Symbol });

                            _onHaltResume?.Invoke(new HaltStatusUpdate() { Symbol = tq.Symbol, HaltStatus = tq.HaltResumeStatus, HaltStatusTime = tq.HaltResumeTime.Value });
                        }
                    }
                }

                // Reached for heartbeats, unknown messages and handled quotes, so the count and
                // timestamp reflect socket liveness.
                _messageCount++;

                _lastMessageReceived = DateTime.Now;
            }
            catch (Exception exc)
            {
                LogUserException(exc);
            }
        }

        /// <summary>
        /// Returns null when MessageType is missing, not an integer, not a defined enum value, or
        /// defined but not one of the three handled cases. Invalid JSON makes JObject.Parse throw,
        /// which the caller logs.
        /// </summary>
        WebSocketMessageBase TryDeserializeMessage(string message)
        {
            JObject jo = JObject.Parse(message);

            // The JToken type check rejects a MessageType sent as a string, even one holding
            // digits.
            if (jo.TryGetValue("MessageType", out JToken jtMessageType) && jtMessageType.Type == JTokenType.Integer)
            {
                if (Enum.IsDefined(typeof(WebSocketMessageType), jtMessageType.Value<int>()))
                {
                    switch ((WebSocketMessageType)jtMessageType.Value<int>())
                    {
                        case WebSocketMessageType.Heartbeat:

                            return jo.ToObject<HeartbeatMessage>();

                        case WebSocketMessageType.TradeQuoteMessage:

                            return jo.ToObject<TradeQuoteMessage>();

                        case WebSocketMessageType.Connected:

                            return jo.ToObject<ConnectionMsg>();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Logging failures are swallowed so that a broken logger never breaks the message or
        /// connection paths that call this.
        /// </summary>
        public void LogUserException(Exception ex)
        {
            try
            {
                // Once 20 entries have been written through any of the three LogUser methods,
                // further calls return without logging.
                if (_userExceptions >= MAX_USER_EXCEPTIONS)
                {
                    return;
                }

                log.Error(GetLogHeader(ex.Message), ex);

                _userExceptions++;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Shares the _userExceptions counter with LogUserException, so informational lines use up
        /// the same cap.
        /// </summary>
        public void LogUserInfo(string message)
        {
            try
            {
                if (_userExceptions >= MAX_USER_EXCEPTIONS)
                {
                    return;
                }

                log.Info(GetLogHeader(message));

                _userExceptions++;
            }
            catch (Exception)
            {
            }
        }

        public void LogUserWarning(string message)
        {
            try
            {
                if (_userExceptions >= MAX_USER_EXCEPTIONS)
                {
                    return;
                }

                log.Info(GetLogHeader(message));

                _userExceptions++;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns at once. The background task clears _keepRunning and waits for the connection
        /// loop to end its pass, which can take up to its five-second delay. It then closes the
        /// socket and waits for SubscriptionWorker, which exits within its five-second take timeout
        /// once the socket reports disconnected.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                LogUserWarning("Market Data Service Disconnected By Caller...");

                Task.Run(async () =>
                {
                    _keepRunning = false;

                    await _taskConnectionManagerWorker;

                    // Closing the socket is what ends SubscriptionWorker, since its loop runs only
                    // while its socket is connected.
                    if (_ws.Connected)
                    {
                        _ws.Disconnect();
                    }
                    
                    await _taskSubscriptionWorker;
                });
            }
            catch (Exception exc)
            {
                LogUserException(exc);
            }
        }

        /// <summary>
        /// Starts a new connection loop, which sets _keepRunning back to true; the subscriptions
        /// kept in the manager are replayed on connect because _disconnected stays set after a
        /// disconnect.
        /// </summary>
        public void Restart()
        {
            try
            {
                LogUserWarning("Market Data Service Restarted By Caller...");

                _taskConnectionManagerWorker = Task.Run(ConnectionManagerWorker);
            }
            catch (Exception exc)
            {
                LogUserException(exc);
            }
        }

        internal IReadOnlyList<SymbolSourceSnapshot> GetSymbolSourceSnapshot()
        {
            return _subscriptionManager.GetSymbolSourceSnapshot();
        }

        /// <summary>
        /// On success the body is read as a WebResult envelope and StatusCode is forced to OK. On
        /// failure StatusCode is the reply's and Message holds the raw body. Any exception is
        /// logged and reported as InternalServerError, so callers never see a throw from here.
        /// </summary>
        async Task<WebResult<T>> SendRequest<T>(string url, HttpMethod method, string contentType = null, string data = null, bool addAuthHeaders = true)
        {
            WebResult<T> result = new WebResult<T>();

            try
            {
                var request = new HttpRequestMessage(method, url);

                if (addAuthHeaders)
                {
                    request.Headers.Add("Accept", "application/json");
                    request.Headers.Add("Authorization", "Bearer " + _accessToken);
                }

                if (!string.IsNullOrEmpty(_targetGroup))
                {
                    request.Headers.Add("TI-Target-Group", _targetGroup);
                }

                if (data != null)
                {   
                    request.Content = new StringContent(data, System.Text.Encoding.UTF8, contentType);
                    // Clearing CharSet sends the Content-Type without a charset parameter, while
                    // the body is still encoded as UTF-8.
                    request.Content.Headers.ContentType.CharSet = null;
                }
    
                HttpResponseMessage response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    // The envelope is replaced by the deserialized one, so Message and Data come
                    // from the server's JSON.
                    result = JsonConvert.DeserializeObject<WebResult<T>>(await response.Content.ReadAsStringAsync());
                    result.StatusCode = System.Net.HttpStatusCode.OK;
                }
                else
                {
                    // The earlier empty envelope is kept, so Data stays at its default on failure.
                    result.StatusCode = response.StatusCode;
                    result.Message = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception exc)
            {
                LogUserException(exc);
                // Callers treat this status as a failure, so GetSnapshot retries once and Logon
                // throws its generic exception.
                result.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            }

            return result;
        }


        /// <summary>
        /// Works the same way as SendRequest but reads the WebResultObj envelope, whose payload is
        /// exposed as Obj.
        /// </summary>
        async Task<WebResultObj<T>> SendRequestObj<T>(string url, HttpMethod method, string contentType = null, string data = null, bool addAuthHeaders = true)
        {
            WebResultObj<T> result = new WebResultObj<T>();

            try
            {
                var request = new HttpRequestMessage(method, url);

                if (addAuthHeaders)
                {
                    request.Headers.Add("Accept", "application/json");
                    request.Headers.Add("Authorization", "Bearer " + _accessToken);
                }

                if (!string.IsNullOrEmpty(_targetGroup))
                {
                    request.Headers.Add("TI-Target-Group", _targetGroup);
                }

                if (data != null)
                {
                    request.Content = new StringContent(data, System.Text.Encoding.UTF8, contentType);
                    request.Content.Headers.ContentType.CharSet = null;
                }

                HttpResponseMessage response = await _httpClient.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    result = JsonConvert.DeserializeObject<WebResultObj<T>>(await response.Content.ReadAsStringAsync());
                    result.StatusCode = System.Net.HttpStatusCode.OK;
                }
                else
                {
                    result.StatusCode = response.StatusCode;
                    result.Message = await response.Content.ReadAsStringAsync();
                }
            }
            catch (Exception exc)
            {
                LogUserException(exc);
                result.StatusCode = System.Net.HttpStatusCode.InternalServerError;
            }

            return result;
        }



        void Log(string action, string source, List<string> symbols)
        {
            string joined = String.Join(",", symbols); 
        }

        /// <summary>
        /// Serves one socket only: it stops when that socket disconnects, and
        /// ConnectionManagerWorker starts a new worker for each new socket.
        /// </summary>
        async Task SubscriptionWorker()
        {
            ClientWebSocketWrapper ws = _ws;

            // Tests the captured socket, not _ws, so an old worker ends when its own socket drops
            // even if a new one is already up.
            while (ws.Connected)
            {
                try
                {
                    // A request taken here is not put back if sending fails. The exception is only
                    // logged. It goes out on the current socket, so the replay a reconnect queues
                    // while this worker still waits on its dropped socket is not lost.
                    if (_bcqSubscriptionRequests.TryTake(out string request, 5000))
                    {
                        await _ws.SendMessageAsync(request);
                    }
                }
                catch (Exception exc)
                {
                    LogUserException(exc);
                }
            }

            log.Warn(GetLogHeader("Exiting Subscription Worker On Web Socket Disconnect"));
        }

        /// <summary>
        /// Each pass acts only when there is no socket or it has dropped, then waits five seconds.
        /// Forbidden logon ends the loop until Restart; invalid credentials and other failures are
        /// logged and retried on the next pass.
        /// </summary>
        async Task ConnectionManagerWorker()
        {
            _keepRunning = true;

            while (_keepRunning)
            {
                try
                {
                    if (_ws == null || !_ws.Connected)
                    {
                        // OnWebsocketDisconnect clears TokenDateTime, so every reconnect logs on
                        // again; otherwise the token is reused for one hour.
                        if (TokenDateTime == null || ServerFormats.Now > TokenDateTime.Value.AddHours(1))
                        {
                            LogUserInfo("Logging On to Broker Web Services...");

                            await Logon();

                            LogUserInfo("Connecting to Market Data Service...");
                        }

                        // Routing is based on the access_token sent with the request.
                        string url = $"wss://{_apiServer}/MarketData/throttled-marketdata" +
                            $"?applicationId={APPLICATION_ID}&apiKey={_apiKey}&userName={UserName}&throttleMS={_throttlePlusMS}" +
                        
                            "&access_token=" + _accessToken;

                        if (!string.IsNullOrEmpty(_targetGroup))
                        {
                            url += "&TI-Target-Group=" + _targetGroup;
                        }

                        // Handlers are attached before Connect so that the first messages after
                        // the handshake are not missed.
                        _ws = ClientWebSocketWrapper.Create(url);

                        _ws.OnMessage(OnWebsocketMessage);

                        _ws.OnDisconnect(OnWebsocketDisconnect);

                        await _ws.Connect();

                        _connectionMade = DateTime.Now;

                        LogUserInfo("Connected to Market Data Service");

                        // Started only after Connect succeeds, so queued requests wait instead of
                        // being sent on a socket that is not yet open.
                        _taskSubscriptionWorker = Task.Run(SubscriptionWorker);

                        // One message replays every effective subscription with parallel lists.
                        // Example: AAPL on TradeQuotes and MSFT on TradeQuotesPlus give symbols
                        // [AAPL, MSFT] and types [TradeQuotes, TradeQuotesPlus].
                        if (_disconnected)
                        {
                            IReadOnlyList<(string Symbol, MarketDataType MarketDataType)> reSubs = _subscriptionManager.GetEffectiveSubscriptionsSnapshot();

                            List<string> symbols = reSubs.Select(x => x.Symbol).ToList();

                            List<MarketDataType> types = reSubs.Select(x => x.MarketDataType).ToList();

                            // The replay is queued behind requests already waiting, so changes
                            // made while disconnected go out before it.
                            MarketDataSubscription subscription = new MarketDataSubscription(types, symbols);

                            string message = JsonConvert.SerializeObject(subscription);

                            _bcqSubscriptionRequests.Add(message);

                            _reconnectionMade = DateTime.Now;
                        }
                    }
                }
                catch (UnauthorizedAccessException exc)
                {
                    _unauthorized = true;

                    _onConnection?.Invoke("Unauthorized for Market Data");

                    LogUserException(exc);

                    // Leaving the loop ends the worker task, so Disconnect's await finishes and
                    // only Restart reconnects.
                    break;
                }
                catch (InvalidCredentialsException exc)
                {
                    // Bad credentials are retried every pass, which is five seconds apart.
                    LogUserException(exc);
                }
                catch (Exception exc)
                {
                    LogUserException(exc);
                }

                // Runs after every pass, connected or not, which sets both the reconnect interval
                // and how long Disconnect may wait.
                await Task.Delay(5000);
            }
        }

        /// <summary>
        /// Only marks state; reconnecting is left to ConnectionManagerWorker's next pass.
        /// </summary>
        void OnWebsocketDisconnect(ClientWebSocketWrapper cwsw)
        {
            _disconnected = true;

            // Invalidate Token
            TokenDateTime = null;

            LogUserWarning("Market Data Service Disconnected, Attempting Reconnect...");
        }


        /// <summary>
        /// Serializes a JSON header with the session user name and version; broker, sessionId and
        /// location are fixed values.
        /// </summary>
        string GetLogHeader(string message, object data = null)
        {
            LogHeader header = new LogHeader()
            {
                userName = UserName,

                version = _version,

                broker = "",

                sessionId = "1",

                location = "MDS",

                message = message,

                data = data
            };

            return JsonConvert.SerializeObject(header);
        }

        string Version()
        {
            return FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
        }
    }


    /// <summary>
    /// Element type of the snapshot endpoint's reply, passed to the GetSnapshot callback.
    /// </summary>
    public class TradeQuoteSnapshot
    {
        public DateTime Time { get; set; }

        /// <summary>
        /// Trade or Quote
        /// </summary>
        public string Type { get; set; }

        public string Symbol { get; set; }

        public string ReportingExchange { get; set; }

        public decimal Last { get; set; }

        /// <summary>
        /// Last Size
        /// </summary>
        public int Size { get; set; }

        public int TickVolume { get; set; }

        public Int64 TotalVolume { get; set; }

        public decimal Open { get; set; }

        public decimal High { get; set; }

        public decimal Low { get; set; }

        public int BidSize { get; set; }

        public decimal Bid { get; set; }

        public int AskSize { get; set; }

        public decimal Ask { get; set; }
    }
}
