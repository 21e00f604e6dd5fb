/*
 * Drives a brokerage REST API over a signed session. Connect renews stored tokens or runs a
 * verifier-code sign-in, and GetUserPortfolio loads balances, positions and orders, reattaches
 * local orders saved in application settings, then queues two thread-pool loops. portfolioWorker
 * polls orders each second and turns status changes into callbacks, child activation, group
 * cancels and refreshes. executionWorker takes queued quotes and sends local time, price and
 * expiry triggers to the broker. Both loops hold _ordersLocker for a whole pass. Handlers other
 * than OnQuote are invoked without null checks, so they must be set before use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

using log4net;
using TimeZoneConverter;

using Newtonsoft.Json;

using BrokerInterfaceMibeVio.Api.Models;
using Model = BrokerInterfaceMibeVio.Api.Models;
using CyleNia.MiscSupport;
using System.Diagnostics;

namespace BrokerInterfaceMibeVio.Api
{
    /// <summary>
    /// Public methods run on caller threads or on Task.Run, while the two workers run on
    /// thread-pool threads; all of them share the account list, the symbol table and the persisted
    /// settings.
    /// </summary>
    public class MibeVioApi
    {
        /// <summary>
        /// Created in the constructor without a base address and replaced in Connect by one
        /// pointing at the session's API host. Every endpoint passed to SendRequest is a relative
        /// path, so requests only resolve after a successful Connect.
        /// </summary>
        private HttpClient _httpClient;
        private CultureInfo _cultureInfo;
        /// <summary>
        /// One static logger for the class; instance logging goes through logit so that the
        /// per-level quotas apply.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Set by Connect and passed to every SendRequest call; SendRequest signs each request
        /// under _sessionLocker because this one session is shared by all threads.
        /// </summary>
        private MibeVioOAuthSession _session;
        /// <summary>
        /// Receives quote updates; it is the only handler invoked with a null check.
        /// </summary>
        private Action<Quote> _onQuote;
        /// <summary>
        /// Receives a status string and the order it refers to: "NEW", "OPEN", "CANCELLED",
        /// "REJECTED", "ORDER_MODIFIED" or a status reported by the broker.
        /// </summary>
        private Action<string, OrderWrapper> _onOrderAction;
        /// <summary>
        /// Raised by portfolioWorker after a successful balance and portfolio refresh that follows
        /// an execution.
        /// </summary>
        private Action<MibeVioAccount> _onAccountUpdate;
        /// <summary>
        /// Raised by SendRequest when an error body mentions an expired or rejected token, right
        /// after the workers are told to stop.
        /// </summary>
        private Action<string> _onTokenExpired;
        /// <summary>
        /// Carries user-facing error text from order entry and cancel failures.
        /// </summary>
        private Action<string> _onMessage;
        private Action _onSettings;
        /// <summary>
        /// "sid" plus a counter persisted in settings, so every instance gets a new id; it is
        /// written into each log header to separate runs in one log.
        /// </summary>
        private string _sessionId;

        private const int max_symbols = 25;
        /// <summary>
        /// Loop condition for both workers. GetUserPortfolio sets it true just before queueing
        /// them; Disconnect and a token failure in SendRequest set it false, and each loop exits
        /// after its current pass.
        /// </summary>
        private bool _running;
        private int _errorCounter;
        private const int MAX_ERRORS_TO_LOG = 15;
        /// <summary>
        /// How long PlaceOrder and ModifyOrReplaceOrder wait on a symbol's event, 10000 ms = 10 s,
        /// before forcing it set and going ahead.
        /// </summary>
        private const int ORDER_PROCESSING_WAIT_MS = 10000;

        enum LogType
        {
            Debug,
            Info,
            Warn,
            Error
        }

        /// <summary>
        /// One quota of 50 writes per level, counted for the life of this instance.
        /// </summary>
        private Dictionary<LogType, LoggingQuota> _loggingQuotas = new Dictionary<LogType, LoggingQuota>() { { LogType.Debug, new LoggingQuota(50) }, { LogType.Info, new LoggingQuota(50) }, { LogType.Warn, new LoggingQuota(50) }, { LogType.Error, new LoggingQuota(50) } }; 
        /// <summary>
        /// Accounts built by GetUserPortfolio; cleared and refilled on each call and read by both
        /// workers and every order method through getAccount.
        /// </summary>
        private List<MibeVioAccount> _mibeVioAccounts = new List<MibeVioAccount>();
        /// <summary>
        /// Held by portfolioWorker and executionWorker for a whole pass, so polling results and
        /// local trigger checks never interleave on the same orders.
        /// </summary>
        private object _ordersLocker = new object();
        /// <summary>
        /// Serializes the increment, save and read of the persisted order counter so two threads
        /// cannot get the same id.
        /// </summary>
        private object _orderIdLocker = new object();
        /// <summary>
        /// Guards only the signing of request headers in SendRequest, not the HTTP call itself.
        /// </summary>
        private object _sessionLocker = new object();
        /// <summary>
        /// FIFO of quotes for symbols with an open FLAG order. Producers add without bound;
        /// executionWorker takes one per pass, waiting up to 2 s.
        /// </summary>
        private BlockingCollection<QuoteData> _bcqQuotes = new BlockingCollection<QuoteData>(new ConcurrentQueue<QuoteData>());

        /// <summary>
        /// Symbol entries keyed by ticker. Each entry is the lock object for orders on that symbol
        /// and owns the manualResetEvent that holds back the next order while one is in flight.
        /// </summary>
        private ConcurrentDictionary<string, Symbol> _activeSymbols = new ConcurrentDictionary<string, Symbol>();
        /// <summary>
        /// Ids that cancelOrder has already tried to cancel. Nothing in this class removes them, so
        /// CancelOrder and ExitPosition skip any id listed here, even if the earlier attempt
        /// failed.
        /// </summary>
        private List<string> _cancelOrderRequests = new List<string>(0);

        private string _userName = string.Empty;
        private string _version = string.Empty;

        /// <summary>
        /// US Eastern time, used to compute today's date the way the broker's order dates are
        /// compared in tossOrders and getOrders2.
        /// </summary>
        private TimeZoneInfo _timeZoneInfo;
        /// <summary>
        /// Order ids already reported as phantom, so each one is logged once.
        /// </summary>
        private List<string> _phantomOrders = new List<string>();

        public ManualResetEvent _manualResetEventSettings = new ManualResetEvent(true);

        /// <summary>
        /// Besides storing the log identity, the constructor bumps and saves the persisted session
        /// counter, sets TLS 1.2 for the process and resolves the Eastern time zone.
        /// </summary>
        public MibeVioApi(string userName, string version)
        {
            _version = version;
            _userName = userName;
            _sessionId = "sid" + NextSessionId();
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            _cultureInfo = new CultureInfo("en-US");
            // ServicePointManager is process-wide, so this setting applies to every HTTP
            // connection made in the process, not just this client's.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // TZConvert maps this Windows zone id on any platform, so the lookup does not depend
            // on the host's time zone database format.
            _timeZoneInfo = TZConvert.GetTimeZoneInfo("Eastern Standard Time");      
        }

        /// <summary>
        /// Returns true once a usable token pair exists and the HTTP client points at the API host.
        /// A rejected verifier, failed authorization or any exception returns false and leaves the
        /// old client in place.
        /// </summary>
        public bool Connect(bool isProduction, string apiKey, string apiSecret, bool isDumpLogging)
        {
            try
            {
                // The environment chooses which host and OAuth endpoints the session uses; the key
                // and secret must match that environment.
                _session = new MibeVioOAuthSession(isProduction ? MibeVioEnvironmet.PRODUCTION : MibeVioEnvironmet.SANDBOX, apiKey, apiSecret);

                logit(LogType.Info, getApiLogHeader("Renewing Token"));
                // First tries the token pair saved by an earlier run; only if renewal fails does
                // the user have to go through the browser and verifier code.
                if (!_session.Renew(Properties.Settings.Default.accessToken, Properties.Settings.Default.accessTokenSecret))
                {
                    // The request-token result is handed to CaptureVerifierCode, which opens it
                    // with Process.Start and blocks on a modal dialog until the user enters or
                    // cancels a code.
                    var verifierCode = CaptureVerifierCode(_session.GetRequestToken());
                    if (string.IsNullOrEmpty(verifierCode))
                    {
                        logit(LogType.Info, getApiLogHeader("Invalid Verifier Code"));
                        return false;
                    }

                    if (!_session.Authorize(verifierCode))
                    {
                        logit(LogType.Info, getApiLogHeader("Failed to Authorize"));
                        return false;
                    }

                    Properties.Settings.Default.accessToken = _session.AccessToken;
                    Properties.Settings.Default.accessTokenSecret = _session.AccessTokenSecret;
                    Properties.Settings.Default.Save();
                }
                logit(LogType.Info, getApiLogHeader("Token Renewed"));

                // Rebuilt after authorization so relative endpoints such as "/v1/accounts/list"
                // resolve against the environment's host.
                _httpClient = new HttpClient { BaseAddress = new Uri(_session.ApiHost), Timeout = TimeSpan.FromSeconds(30) };
                return true;
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
                return false;
            }
        }

        /// <summary>
        /// Only clears the flag; no request is cancelled. portfolioWorker stops after its 1 s sleep
        /// and executionWorker after its up-to-2 s wait for a quote.
        /// </summary>
        public void Disconnect()
        {
            _running = false;
        }

        public void SettingsClosed()
        {
            _manualResetEventSettings.Set();
        }

        #region Market Data

        /// <summary>
        /// Bridges an external trade feed into the local trigger path. A quote is queued only when
        /// some loaded account has an OPEN FLAG order on the symbol, so executionWorker is not
        /// flooded with prices nothing waits on.
        /// </summary>
        public void NewTradeQuote(DalneVia.Clients.MarketData.TradeQuote tradeQuote)
        {
            try
            {
                // anyWorkingOrders catches its own exceptions and answers false, so a failed check
                // simply drops this quote.
                if (anyWorkingOrders(tradeQuote.Symbol))
                {
                    // The double-to-decimal casts throw OverflowException for NaN or out-of-range
                    // values; the empty catch drops such a quote without logging.
                    _bcqQuotes.Add(new QuoteData
                    {
                        Product = new Model.Product { symbol = tradeQuote.Symbol },
                        Intraday = new Intraday
                        {
                            lastTrade = (decimal)tradeQuote.TradePrice,
                            bid = (decimal)tradeQuote.Bid,
                            ask = (decimal)tradeQuote.Ask
                        }
                    });
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        #region Accounts / Portfolios / Orders
        /// <summary>
        /// Rebuilds _mibeVioAccounts from scratch: accounts, linked filter, balances, positions
        /// with lots, recent and open orders, position entry times and persisted local orders. It
        /// then saves local orders and starts both workers. Each call queues another pair of
        /// workers. Any exception escaping the per-account handling is logged and rethrown as a
        /// generic message.
        /// </summary>
        public IReadOnlyCollection<MibeVioAccount> GetUserPortfolio()
        {
            try
            {
                var sw = new Stopwatch();
                sw.Start();

                // Clearing first means a second call does not duplicate accounts; accounts that
                // fail below simply disappear from the list.
                _mibeVioAccounts?.Clear();

                logit(LogType.Info, getApiLogHeader("Starting Portofolio Load..."));

                // If this request fails, aresp.Data is null and the loop below throws; the outer
                // catch turns that into "Error loading user portfolio".
                var aresp = SendRequest<AccountsResponseWrapper>(_session, HttpMethod.Get, "/v1/accounts/list", "application/json");

                // Only include subscribed to accounts
                List<string> linkedAccounts = GetLinkedAccountsSettings();
                // if none match, uncheck all
                var convertToMibevio = false;
                // Decides whether the saved linked list still fits the broker's accounts. Example:
                // saved "A,B" and the broker returns B and C: B matches, the list stays "A,B" and
                // only B loads. Saved "X" with B and C returned: nothing matches, the list is
                // cleared.
                foreach (eAccount account in aresp.Data.AccountListResponse.Accounts.Account)
                {
                    if (linkedAccounts.Contains(account.accountId))
                    {
                        convertToMibevio = true;
                        break;
                    }
                }

                if (!convertToMibevio)
                {
                    linkedAccounts.Clear();
                }
                // none linked, default to all
                if (linkedAccounts.Count == 0)
                {
                    // With no usable saved list, every broker account becomes linked and the list
                    // is saved, so the next load reuses it.
                    foreach (eAccount account in aresp.Data.AccountListResponse.Accounts.Account)
                    {
                        linkedAccounts.Add(account.accountId);
                    }
                    SaveLinkedAccountsSettings(linkedAccounts);
                }

                // Accounts not in the linked list are skipped entirely: no balance, orders or
                // local orders are loaded for them.
                foreach (eAccount eAccount in aresp.Data.AccountListResponse.Accounts.Account)
                {
                    if (!linkedAccounts.Contains(eAccount.accountId))
                        continue;

                    // Order window is from one day before now to now, in Eastern time, to match
                    // the broker's dates.
                    var ordersTimeFrameEnd = TimeZoneNow;
                    var ordersTimeFrameStart = ordersTimeFrameEnd.AddDays(-1);

                    // A failed balance request drops the account; nothing else is requested for
                    // it.
                    var balResp = SendRequest<AccountBalanceResponseWrapper>(_session, 
                        HttpMethod.Get, string.Format("/v1/accounts/{0}/balance?instType={1}&realTimeNAV=true", eAccount.accountIdKey, eAccount.institutionType), "application/json");

                    if (balResp.IsSuccess)
                    {
                        var account = new MibeVioAccount(eAccount);
                        // An exception while assigning the balance is treated as a non-trading
                        // account: two warnings are logged and the account is skipped.
                        try
                        {
                            account.BalanceDetail = balResp.Data.BalanceResponse;
                        }
                        catch (Exception)
                        {
                            logit(LogType.Warn, getApiLogHeader("Non-Trading Account Type", new LogData { content = eAccount.accountType }));
                            logit(LogType.Warn, getApiLogHeader("Non-Trading Account Type", balResp));
                            continue;
                        }

                        var resp = SendRequest<PortfolioResponseWrapper>(_session, HttpMethod.Get, string.Format("/v1/accounts/{0}/portfolio?view=QUICK&totalsRequired=true&lotsRequired=true", eAccount.accountIdKey), "application/json");
                        // Anything but a 500 lets orders load. For example, a 409 from SendRequest
                        // leaves the account without positions or P/L but still loads its orders.
                        if (resp.IsSuccess || resp.Status != HttpStatusCode.InternalServerError)
                        {
                            if (resp.IsSuccess)
                            {
                                try
                                {
                                    account.RealizedProfitLoss = resp.Data.PortfolioResponse.Totals.todaysGainLoss;
                                    account.UnRealizedProfitLoss = resp.Data.PortfolioResponse.Totals.totalGainLoss;
                                }
                                catch (Exception)
                                {
                                    logit(LogType.Warn, getApiLogHeader("Non-Trading Account Type", new LogData { content = eAccount.accountType }));
                                    logit(LogType.Warn, getApiLogHeader("Non-Trading Account Type", balResp));
                                }

                                // A missing AccountPortfolio list is read as empty, so an account
                                // without holdings still loads.
                                foreach (var ap in resp.Data.PortfolioResponse.AccountPortfolio ?? Enumerable.Empty<AccountPortfolio>())
                                {
                                    foreach (var p in ap.Position)
                                    {
                                        // A 10 ms pause between positions spaces out the
                                        // per-position lot requests.
                                        Thread.Sleep(10);
                                        if (p.Product.securityType == "EQ")
                                        {
                                            var pwr = SendRequest<PositionLotsResponseWrapper>(_session, HttpMethod.Get,
                                                string.Format("/v1/accounts/{0}/portfolio/{1}", eAccount.accountIdKey, p.positionId), "application/json");

                                            try
                                            {
                                                // A failed lot lookup leaves PositionLot as returned
                                                // by the portfolio call and logs a warning; the
                                                // position is still added.
                                                p.PositionLot = pwr.Data.PositionLotsResponse.PositionLot;
                                            }
                                            catch (Exception)
                                            {
                                                logit(LogType.Warn, getApiLogHeader("Account Type Record", new LogData { content = eAccount.accountType }));
                                            }
                                        }
                                    }

                                    account.AddPositions(ap.Position.Where(p =>p.Product != null && p.Product.securityType == "EQ").ToList());
                                }
                            }

                            // Up to 100 orders in the one-day window; the dates use the
                            // eight-digit month-day-year form that the format strings produce.
                            var orderResp = SendRequest<OrdersResponseWrapper>(_session, HttpMethod.Get,
                            string.Format("/v1/accounts/{0}/orders?count=100&fromDate={1:MMddyyyy}&toDate={2:MMddyyyy}",
                            eAccount.accountIdKey,
                            ordersTimeFrameStart,
                            ordersTimeFrameEnd), "application/json");

                            if (orderResp.Data != null)
                            {
                                // Removes orders from before today Eastern: executed ones by
                                // execution date, others by placed date. Logging is off here, so
                                // nothing is added to _phantomOrders.
                                tossOrders(orderResp.Data.OrdersResponse.Order, TimeZoneNow);

                                // capture order events
                                foreach (var o in orderResp.Data.OrdersResponse.Order)
                                {
                                    try
                                    {
                                        // Each order is fetched again by id to get its Events
                                        // list, which makeOrderWrapper uses to set UpdatedTime
                                        // from the last event; an order whose lookup fails is
                                        // logged and not added.
                                        var eOrderResp = SendRequest<OrdersResponseWrapper>(_session, HttpMethod.Get,
                                            "/v1/accounts/" + eAccount.accountIdKey + "/orders/" + o.orderId, "application/json");

                                        o.Events = eOrderResp.Data.OrdersResponse.Order[0].Events;
                                        account.AddOrder(makeOrderWrapper(account.Id, o));
                                    }
                                    catch (Exception e)
                                    {
                                        logit(LogType.Warn, getApiLogHeader(e.Message + " | accountIdKey: " + (eAccount?.accountIdKey ?? "NULL") + " | orderId: " + (o?.orderId ?? "NULL"), new LogData { content = "Order Lookup Error" }));
                                    }
                                }
                            }

                            // The OPEN query has no date range, so it also brings back older open
                            // orders, including ones tossOrders just removed; those are added here
                            // without the extra event lookup.
                            var ordersResp = SendRequest<OrdersResponseWrapper>(_session, HttpMethod.Get, "/v1/accounts/" + eAccount.accountIdKey + "/orders?status=OPEN", "application/json");

                            if (ordersResp.Data != null)
                            {
                                // add open orders not in the above orders
                                foreach (var order in ordersResp.Data.OrdersResponse.Order)
                                {
                                    try
                                    {
                                        // Skips orders already added from the dated list; when
                                        // that list failed, every open order is added.
                                        if (orderResp.Data == null || !orderResp.Data.OrdersResponse.Order.Any(o => o.orderId == order.orderId))
                                        {
                                            account.AddOrder(makeOrderWrapper(account.Id, order));
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        logit(LogType.Warn, getApiLogHeader(e.Message ?? "", new LogData { content = "Make Order Wrapper" }));
                                    }
                                }
                            }

                            // Gives each position an entry time. A loaded order matching the first
                            // lot's order number supplies its execution time; otherwise the order
                            // is requested from the broker, and the current local time is used if
                            // that fails.
                            foreach (var position in account.Positions ?? Enumerable.Empty<ePosition>())
                            {
                                try
                                {
                                    var order = account.getOrder(position.PositionLot[0].orderNo.ToString());
                                    if (order == null)
                                    {
                                        if (position.PositionLot[0].orderNo == 0)
                                        {
                                            position.PositionLot[0].orderNo = 1;
                                        }
                                        var orderResponse = SendRequest<OrdersResponseWrapper>(_session, HttpMethod.Get,
                                            string.Format("/v1/accounts/{0}/orders/{1}", eAccount.accountIdKey, position.PositionLot[0].orderNo),
                                            "application/json");
                                        if (orderResponse.Data == null)
                                        {
                                            position.entryTime = DateTime.Now;
                                        }
                                        else
                                        {
                                            var ot = orderResponse.Data.OrdersResponse.Order.First().OrderDetail.First().executedTime;
                                            // Broker times are milliseconds; dividing by 1000
                                            // gives seconds for FromTimeT. Example: 1700000000123
                                            // becomes 1700000000, so the milliseconds are dropped.
                                            position.entryTime = ServerFormats.FromTimeT(ot.GetValueOrDefault() / 1000).Value;
                                        }
                                    }
                                    else
                                    {
                                        // If the matched order has no execution time, .Value
                                        // throws and the catch below logs it, leaving entryTime
                                        // unset for that position.
                                        position.entryTime = order.ExecutedTime.Value;
                                    }
                                }
                                catch (Exception e)
                                {
                                    logit(LogType.Error, getApiLogHeader("Exception"), e);
                                }
                            }

                            // reload local orders
                            var localOrders = JsonConvert.DeserializeObject<List<OrderWrapper>>(Properties.Settings.Default.localOrders);
                            // Local orders are read from settings for each account; a null result,
                            // when nothing is stored, skips the whole local-order step.
                            if (localOrders != null && localOrders.Count > 0)
                            {
                                try
                                {
                                    // Keeps the first entry per OrderId so a duplicate saved
                                    // record cannot add the same order twice.
                                    localOrders = localOrders.GroupBy(x => x.OrderId).Select(g => g.First()).ToList();
                                }
                                catch (Exception)
                                {

                                }

                                // Drops records of other accounts, terminal statuses, MARKET
                                // orders whose GoodAtDateTime has passed, GTD orders past
                                // GoodUntilDateTime and non-local orders the broker already
                                // reported. Example: GoodAt 09:30 and now 09:31 gives -60000 ms,
                                // which is at most 0, so it is dropped.
                                localOrders?.RemoveAll(lo =>
                                    lo.AccountId != account.Id ||
                                    lo.Status == "CANCELLED" ||
                                    lo.Status == "EXPIRED" ||
                                    lo.Status == "REJECTED" ||
                                    (lo.LocalOrderTriggerType == LocalOrderType.MARKET && lo.GoodAtDateTime.HasValue && (lo.GoodAtDateTime.Value - DateTime.Now.ToLocalTime()).TotalMilliseconds <= 0) ||
                                    (lo.LocalOrderTriggerType == LocalOrderType.GTD && lo.GoodUntilDateTime.HasValue && (lo.GoodUntilDateTime.Value - DateTime.Now.ToLocalTime()).TotalMilliseconds <= 0) ||
                                    (!lo.IsLocalOrder() && account.Orders.Any(o => lo.OrderId == o.OrderId)));
                            }

                            if (localOrders != null && localOrders.Count > 0)
                            {
                                // get quotes for any stop orders
                                try
                                {
                                    // One quote request covers every distinct symbol among the
                                    // remaining local orders.
                                    var symbols = string.Join(",", localOrders.GroupBy(o => o.Symbol).Select(g => g.Key).ToList());
                                    var quoteResp = this.SendRequest<Model.QuoteResponseWrapper>(_session, HttpMethod.Get, "/v1/market/quote/" + symbols + "/?detailFlag=INTRADAY", "application/json");
                                    var quotes = quoteResp.Data.QuoteResponse.QuoteData.ToDictionary(q => q.Product.symbol, q => q);
                                    // A FLAG order whose price condition is already met by the
                                    // current quote is dropped rather than reloaded. A symbol
                                    // missing from the quotes makes the indexer throw, and the
                                    // catch below logs it.
                                    localOrders?.RemoveAll(lo => lo.LocalOrderTriggerType == LocalOrderType.FLAG && isOrderTriggered(lo, quotes[lo.Symbol]));
                                }
                                catch (Exception e)
                                {
                                    logit(LogType.Error, getApiLogHeader("Exception"), e);
                                }
                            }

                            // MARKET and FLAG records exist only locally, so they are added as
                            // orders. GTD and OCA records carry extra data for a broker order and
                            // are only copied onto an order already loaded with the same OrderId;
                            // without one they are ignored.
                            foreach (var localOrder in localOrders ?? Enumerable.Empty<OrderWrapper>())
                            {
                                logit(LogType.Info, getApiLogHeader("Load Portfolio Local Order", scrubObject(localOrder)));
                                switch (localOrder.LocalOrderTriggerType)
                                {
                                    case LocalOrderType.MARKET:
                                        account.AddOrder(localOrder);
                                        break;
                                    case LocalOrderType.GTD:
                                        var index = account.getOrderIndex(localOrder.OrderId);
                                        if (index < 0)
                                            break;
                                        account.Orders[index].LocalOrderTriggerType = localOrder.LocalOrderTriggerType;
                                        account.Orders[index].GoodUntilDateTime = localOrder.GoodUntilDateTime;
                                        account.Orders[index].OrderAction = localOrder.OrderAction;
                                        account.Orders[index].OrderReference = localOrder.OrderReference;
                                        break;
                                    case LocalOrderType.FLAG:
                                        account.AddOrder(localOrder);
                                        break;
                                    case LocalOrderType.OCA:
                                        index = account.getOrderIndex(localOrder.OrderId);
                                        if (index >= 0)
                                        {
                                            account.Orders[index].LocalOrderTriggerType = localOrder.LocalOrderTriggerType;
                                            account.Orders[index].OrderAction = localOrder.OrderAction;
                                            account.Orders[index].OrderReference = localOrder.OrderReference;
                                            account.Orders[index].OcaGroup = localOrder.OcaGroup;
                                            account.Orders[index].ParentOrderId = localOrder.ParentOrderId;
                                        }
                                        break;
                                }
                            }

                            logit(LogType.Info, getApiLogHeader("Completed Portofolio Load..."));
                            // The account joins _mibeVioAccounts only after all of the above, so
                            // workers started later see fully built accounts.
                            _mibeVioAccounts.Add(account);
                        }
                    }
                }

                // push local orders to the settings bag just in case
                saveLocalOrdersDetails();

                // _running is set before the workers start, so their loops see it.
                _running = true;

                // Each worker loops until _running is false; they share _ordersLocker, so their
                // passes alternate.
                ThreadPool.QueueUserWorkItem(portfolioWorker);
                ThreadPool.QueueUserWorkItem(executionWorker);

                sw.Stop();
                return _mibeVioAccounts.AsReadOnly();
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
                // The caller gets only this message; the original exception is in the log just
                // above.
                throw new Exception("Error loading user portfolio");
            }
        }

        /// <summary>
        /// Builds a separate read-only view of every account with a successful balance and marks
        /// linked ones. It does not touch _mibeVioAccounts, start workers or save settings, and it
        /// adds all positions, not just equities, plus only MARKET and FLAG local orders.
        /// </summary>
        public IReadOnlyCollection<MibeVioAccount> GetUserPortfolioSnapshot()
        {
            try
            {
                var linkedAccounts = GetLinkedAccountsSettings();
                var aresp = SendRequest<AccountsResponseWrapper>(_session, HttpMethod.Get, "/v1/accounts/list", "application/json");
                var ret = new List<MibeVioAccount>();

                foreach (eAccount account in aresp.Data.AccountListResponse.Accounts.Account)
                {
                    var balResp = SendRequest<AccountBalanceResponseWrapper>(_session,
                        HttpMethod.Get, string.Format("/v1/accounts/{0}/balance?instType={1}&realTimeNAV=true",
                        account.accountIdKey, account.institutionType), "application/json");
                    if (balResp.IsSuccess)
                    {
                        var acct = new MibeVioAccount(account);
                        try
                        {
                            // A failing balance assignment drops the account from the snapshot
                            // without logging.
                            acct.BalanceDetail = balResp.Data.BalanceResponse;
                        }
                        catch (Exception)
                        {
                            continue;
                        }

                        var resp = SendRequest<PortfolioResponseWrapper>(_session, HttpMethod.Get, string.Format("/v1/accounts/{0}/portfolio?view=QUICK&totalsRequired=true&lotsRequired=true", account.accountIdKey), "application/json");
                        // As in GetUserPortfolio, only a 500 from the portfolio request drops the
                        // account; other failures keep it with no positions.
                        if (resp.IsSuccess || resp.Status != HttpStatusCode.InternalServerError)
                        {
                            if (resp.IsSuccess)
                            {
                                try
                                {
                                    acct.RealizedProfitLoss = resp.Data.PortfolioResponse.Totals.todaysGainLoss;
                                    acct.UnRealizedProfitLoss = resp.Data.PortfolioResponse.Totals.totalGainLoss;
                                }
                                catch (Exception)
                                {

                                }

                                foreach (var ap in resp.Data.PortfolioResponse.AccountPortfolio ?? Enumerable.Empty<AccountPortfolio>())
                                {
                                    acct.AddPositions(ap.Position);
                                }
                            }

                            // An empty or null setting yields an empty list here, so the grouping
                            // and filter below always have a list to work on.
                            var localOrders = JsonConvert.DeserializeObject<List<OrderWrapper>>(Properties.Settings.Default.localOrders) ?? new List<OrderWrapper>();
                            localOrders = localOrders.GroupBy(x => x.OrderId).Select(g => g.First()).ToList();

                            localOrders?.RemoveAll(lo =>
                                lo.AccountId != acct.Id ||
                                lo.Status == "CANCELLED" ||
                                lo.Status == "EXPIRED" ||
                                lo.Status == "REJECTED" ||
                                (lo.LocalOrderTriggerType == LocalOrderType.MARKET && lo.GoodAtDateTime.HasValue && (lo.GoodAtDateTime.Value - DateTime.Now.ToLocalTime()).TotalMilliseconds <= 0) ||
                                (lo.LocalOrderTriggerType == LocalOrderType.GTD && lo.GoodUntilDateTime.HasValue && (lo.GoodUntilDateTime.Value - DateTime.Now.ToLocalTime()).TotalMilliseconds <= 0) ||
                                (!lo.IsLocalOrder() && acct.Orders.Any(o => lo.OrderId == o.OrderId)));

                            foreach (var localOrder in localOrders ?? Enumerable.Empty<OrderWrapper>())
                            {
                                switch (localOrder.LocalOrderTriggerType)
                                {
                                    case LocalOrderType.MARKET:
                                    case LocalOrderType.FLAG:
                                        acct.AddOrder(localOrder);
                                        break;
                                }
                            }

                            // Linked only marks the account; unlinked accounts are still returned.
                            if (linkedAccounts.Contains(acct.Id))
                            {
                                acct.Linked = true;
                            }

                            ret.Add(acct);
                        }
                    }
                }

                return ret.AsReadOnly();
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
                throw new Exception("Error loading user portfolio snapshot");
            }
        }

        /// <summary>
        /// Each On* method replaces any earlier handler and returns this, so calls can be chained
        /// when building the client.
        /// </summary>
        public MibeVioApi OnTokenExpired(Action<string> onTokenExpired)
        {
            _onTokenExpired = onTokenExpired;
            return this;
        }

        public MibeVioApi OnMessage(Action<string> onMessage)
        {
            _onMessage = onMessage;
            return this;
        }

        public MibeVioApi OnQuote(Action<Quote> onQuote)
        {
            _onQuote = onQuote;
            return this;
        }

        public MibeVioApi OnOrderAction(Action<string, OrderWrapper> onOrderAction)
        {
            _onOrderAction = onOrderAction;
            return this;
        }

        public MibeVioApi OnAccountUpdate(Action<MibeVioAccount> onAccountUpdate)
        {
            _onAccountUpdate = onAccountUpdate;
            return this;
        }

        /// <summary>
        /// Increments and saves the persisted counter on every call, so ids keep growing across
        /// restarts. Example: a stored counter of 41 becomes 42 and returns "L42". Preview requests
        /// also use it, so every preview consumes one id.
        /// </summary>
        public string NextOrderId()
        {
            lock (_orderIdLocker)
            {
                Properties.Settings.Default.orderId++;
                Properties.Settings.Default.Save();
                return string.Format("L{0}", Properties.Settings.Default.orderId);
            }
        }

        /// <summary>
        /// Diagnostic dump of raw broker responses for each loaded account at Warn level, which
        /// counts against the Warn quota of 50. Errors end the dump silently.
        /// </summary>
        private void dumpPortfolios()
        {
            try
            {
                var ordersTimeFrameEnd = TimeZoneNow;
                var ordersTimeFrameStart = ordersTimeFrameEnd.AddDays(-1);

                foreach (var account in _mibeVioAccounts)
                {
                    // dump open orders
                    var openOrders = account.getOrders(true, "OPEN", TimeZoneNow);
                    // The extra OPEN query runs only when the account has open orders as returned
                    // by account.getOrders.
                    if (openOrders != null && openOrders.Count > 0)
                    {
                        var newestPlacedTime = openOrders.Select(o => o.PlacedTime).Max();
                        var eOpenOrders = SendRequest<OrdersResponseWrapper>(_session, HttpMethod.Get,
                                string.Format("/v1/accounts/{0}/orders?status=OPEN&fromDate={1:MMddyyyy}&toDate={2:MMddyyyy}", account.IdKey,
                                newestPlacedTime, ordersTimeFrameEnd.AddDays(-1)), "application/json");

                        logit(LogType.Warn, getApiLogHeader("Portfolio Dump - Open Orders", scrubObject(eOpenOrders)));
                    }

                    var eOrders = SendRequest<OrdersResponseWrapper>(_session, HttpMethod.Get,
                            string.Format("/v1/accounts/{0}/orders?fromDate={1:MMddyyyy}&toDate={2:MMddyyyy}", account.IdKey,
                            ordersTimeFrameStart, ordersTimeFrameEnd), "application/json");

                    logit(LogType.Warn, getApiLogHeader("Portfolio Dump - Orders", scrubObject(eOrders)));

                    var balResponse = SendRequest<AccountBalanceResponseWrapper>(_session,
                        HttpMethod.Get, "/v1/accounts/" + account.IdKey + "/balance?instType=" + account.InstitutionType + "&realTimeNAV=true", "application/json");
                    logit(LogType.Warn, getApiLogHeader("Portfolio Dump - Balance", scrubObject(balResponse)));

                    var ePackages = SendRequest<PortfolioResponseWrapper>(_session, HttpMethod.Get, "/v1/accounts/" + account.IdKey + "/portfolio" +
                        "?totalsRequired=true&lotsRequired=true", "application/json");

                    logit(LogType.Warn, getApiLogHeader("Portfolio Dump - Positions", scrubObject(ePackages)));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Registers a symbol so order methods find its lock entry. Returns false for the dump
        /// command, a symbol already present or an exception; otherwise true, including for symbols
        /// with "/", which are not added.
        /// </summary>
        public bool SubscribeMarketData(string symbol)
        {
            try
            {
                // This reserved symbol only triggers dumpPortfolios and is never added to
                // _activeSymbols.
                if (symbol == "---DP")
                {
                    dumpPortfolios();
                    return false;
                }

                // Returning early keeps the existing Symbol entry, so its lock and event are not
                // replaced while an order may be waiting on them.
                if (_activeSymbols.Keys.Contains(symbol))
                {
                    return false;
                }

                if (!symbol.Contains("/"))
                {
                    _activeSymbols.TryAdd(symbol, new Symbol(symbol));
                }

                return true;
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
                return false;
            }
        }

        /// <summary>
        /// Returns true whether or not the symbol was present; TryRemove on a missing key is not an
        /// error.
        /// </summary>
        public bool UnSubscribeMarketData(string symbol)
        {
            try
            {
                _activeSymbols.TryRemove(symbol, out _);
                return true;
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
                return false;
            }
        }

        /// <summary>
        /// Runs the batch on a background task in list order and returns at once; results arrive
        /// only through _onOrderAction and _onMessage. Methods other than "New" and "Modify" are
        /// ignored.
        /// </summary>
        public void PlaceOrders(List<OrderWrapper> orders)
        {
            Task.Run(() =>
            {
                foreach (var o in orders)
                {
                    switch (o.Method)
                    {
                        case "New":
                            // processResponse false makes a locally kept order raise a "NEW"
                            // action from addLocalOrder.
                            var resp = PlaceOrder(o, false);
                            if (!resp.IsSuccess)
                            {
                                // Conflict is how SendRequest reports broker error bodies, and
                                // PlaceOrder then returns the order marked REJECTED in Data, which
                                // the handler receives.
                                if (resp.Status == HttpStatusCode.Conflict)
                                {
                                    _onOrderAction("REJECTED", resp.Data);
                                }
                                else
                                {
                                    _onMessage("Order entry exception: " + resp.ErrorMessage);
                                }
                            }
                            break;
                        case "Modify":
                            // A null Replacing value counts as false, so the order is changed in
                            // place rather than replaced by a new one.
                            var resp2 = ModifyOrReplaceOrder(o.ReplacingOrderId, o, o.Replacing.GetValueOrDefault());
                            if (!resp2.IsSuccess)
                            {
                                _onMessage("Order entry exception: " + resp2.ErrorMessage);
                            }
                            break;
                    }
                }
            });
        }

        /// <summary>
        /// Runs in the background: cancels every live order on the symbol with the same action as
        /// the exit order, then places the exit. Example: exiting with SELL when a SELL stop and a
        /// SELL limit are open cancels both first. Cancel failures are reported after placement.
        /// </summary>
        public void ExitPosition(OrderWrapper order)
        {
            Task.Run(() =>
            {
                var responses = new List<Response<string>>();

                try
                {
                    var account = getAccount(order.AccountId);

                    var exitOrders = getExitOrders(account, order.Symbol, order.OrderAction);
                    if (exitOrders != null && exitOrders.Count > 0)
                    {
                        foreach (var orderId in exitOrders)
                        {
                            // Ids whose cancel was already attempted are skipped, so repeated
                            // exits do not send duplicate cancels.
                            if (!_cancelOrderRequests.Contains(orderId))
                            {
                                responses.Add(cancelOrder(account, orderId, order.Symbol));
                            }
                        }
                    }

                    var resp1 = PlaceOrder(order, false);
                    if (!resp1.IsSuccess)
                    {
                        if (resp1.Status == HttpStatusCode.Conflict)
                        {
                            _onOrderAction("REJECTED", resp1.Data);
                        }
                        else
                        {
                            _onMessage("Order entry exception: " + resp1.ErrorMessage);
                        }
                    }
                }
                catch (Exception e)
                {
                    logit(LogType.Error, getApiLogHeader("Exception"), e);
                    responses.Add(new Response<string>(HttpStatusCode.InternalServerError, "Error exiting position, please review logs."));
                }

                foreach (var response in responses)
                {
                    if (!response.IsSuccess)
                    {
                        _onMessage("Cancel Order Exception: " + response.ErrorMessage);
                    }
                }
            });
        }

        /// <summary>
        /// Either keeps the order locally or previews and places it with the broker, all under the
        /// symbol's lock so orders on one symbol run one at a time. The order is kept locally when
        /// forceLocal is set, GoodAtDateTime is set or a matching broker stop or limit exists. On
        /// success it returns the updated wrapper.
        /// </summary>
        public Response<OrderWrapper> PlaceOrder(OrderWrapper orderWrapper, bool processResponse, bool forceLocal = false)
        {
            // Called first so the symbol has an entry; the indexer on the next line throws if it
            // does not.
            SubscribeMarketData(orderWrapper.Symbol);
            lock (_activeSymbols[orderWrapper.Symbol])
            {
                try
                {
                    var account = getAccount(orderWrapper.AccountId);
                    if (forceLocal || (orderWrapper.GoodAtDateTime.HasValue || stopOrLimitExists(account, orderWrapper)))
                    {
                        // raiseOrderAction is the inverse of processResponse, so callers passing
                        // false get a "NEW" action for the local order.
                        return addLocalOrder(orderWrapper, !processResponse);
                    }

                    // Waits for the previous market order or change on this symbol to reach a
                    // terminal status. After 10 s the event is forced set and the order goes ahead
                    // anyway, with a warning.
                    if (!_activeSymbols[orderWrapper.Symbol].manualResetEvent.WaitOne(ORDER_PROCESSING_WAIT_MS))
                    {
                        _activeSymbols[orderWrapper.Symbol].manualResetEvent.Set();
                        logit(LogType.Warn, getApiLogHeader($"Place Order Event Timeout for {orderWrapper.Symbol}"));
                    }

                    // Only market orders reset the event, so a following order on the symbol waits
                    // until portfolioWorker sees this one CANCELLED, REJECTED or EXECUTED, or
                    // until the timeout.
                    if (orderWrapper.PriceType == "MARKET")
                    {
                        _activeSymbols[orderWrapper.Symbol].manualResetEvent.Reset();
                    }

                    // Preview Order
                    var orderRequest = makePreviewOrderRequest(orderWrapper);
                    // Null fields are left out of the JSON, so a MARKET order sends no limitPrice
                    // or stopPrice keys.
                    var json = JsonConvert.SerializeObject(new PreviewOrderRequestWrapper(orderRequest), new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    logit(LogType.Info, getApiLogHeader("Sending Preview Order Request"));
                    var previewResp = SendRequest<PreviewOrderResponseWrapper>(_session, HttpMethod.Post,
                        string.Format("/v1/accounts/{0}/orders/preview", account.IdKey), "application/json", "application/json", json);

                    if (!previewResp.IsSuccess)
                    {
                        // The event is set again on a failed preview so the next order on the
                        // symbol does not wait the full timeout.
                        _activeSymbols[orderWrapper.Symbol].manualResetEvent.Set();
                        Response<OrderWrapper> resp = new Response<OrderWrapper>(previewResp.Status, previewResp.ErrorMessage);

                        // For a Conflict the order gets a fresh local id and REJECTED status, and
                        // is returned in Data so callers can show it. Other failures return no
                        // order.
                        if (previewResp.Status == HttpStatusCode.Conflict)
                        {
                            orderWrapper.LocalOrderId = NextOrderId();
                            orderWrapper.OrderId = orderWrapper.LocalOrderId;
                            orderWrapper.PlacedTime = DateTime.Now.ToLocalTime();
                            orderWrapper.UpdatedTime = DateTime.Now.ToLocalTime();
                            orderWrapper.Status = "REJECTED";
                            orderWrapper.ErrorReason = previewResp.ErrorMessage;
                            resp.Data = orderWrapper;
                        }

                        return resp;
                    }

                    // Place Order
                    var placeOrderRequest = new PlaceOrderRequestWrapper(new PlaceOrderRequest
                    {
                        clientOrderId = orderRequest.clientOrderId,
                        orderType = orderRequest.orderType,
                        Order = orderRequest.Order,
                        PreviewIds = previewResp.Data.PreviewOrderResponse.PreviewIds
                    });

                    // The place body reuses the preview's clientOrderId, order details and
                    // PreviewIds; the broker matches the placement to that preview.
                    json = JsonConvert.SerializeObject(placeOrderRequest, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    logit(LogType.Info, getApiLogHeader("Sending Order Request", scrubObject(orderWrapper)));
                    var placeResp = SendRequest<PlaceOrderResponseWrapper>(_session, HttpMethod.Post,
                        string.Format("/v1/accounts/{0}/orders/place", account.IdKey), "application/json", "application/json", json);

                    // The place call is repeated once after one second with the same preview ids
                    // and body. If both attempts fail, the second attempt's error is returned.
                    if (!placeResp.IsSuccess)
                    {
                        // retry once after a short pause
                        System.Threading.Thread.Sleep(1000);
                        placeResp = SendRequest<PlaceOrderResponseWrapper>(_session, HttpMethod.Post,
                            string.Format("/v1/accounts/{0}/orders/place", account.IdKey), "application/json", "application/json", json);

                        if (!placeResp.IsSuccess)
                        {
                            _activeSymbols[orderWrapper.Symbol].manualResetEvent.Set();
                            return new Response<OrderWrapper>(placeResp.Status, placeResp.ErrorMessage);
                        }
                    }

                    // A local order being sent has its local id swapped for the broker id via
                    // ConvertOrder; a new order just takes the broker id and is added to the
                    // account.
                    var order = placeResp.Data.PlaceOrderResponse.getOrder();
                    if (orderWrapper.IsLocalOrder())
                    {
                        logit(LogType.Info, getApiLogHeader("Converting Local Order", scrubObject(orderWrapper)));

                        account.ConvertOrder(orderWrapper, order.orderId);
                    }
                    else
                    {
                        orderWrapper.OrderId = order.orderId;
                        account.AddOrder(orderWrapper);
                    }

                    // These trigger types make saveLocalOrdersDetails persist the order, so
                    // GetUserPortfolio can copy the expiry or OCA group back onto the broker order
                    // after a restart.
                    if (orderWrapper.GoodUntilDateTime.HasValue)
                    {
                        orderWrapper.LocalOrderTriggerType = LocalOrderType.GTD;
                    }

                    if (!string.IsNullOrEmpty(orderWrapper.OcaGroup))
                    {
                        if (!orderWrapper.LocalOrderTriggerType.HasValue)
                        {
                            orderWrapper.LocalOrderTriggerType = LocalOrderType.OCA;
                        }
                    }

                    // Saves after the order is added and tagged, so the stored record has the
                    // broker id.
                    saveLocalOrdersDetails();

                    return new Response<OrderWrapper>(placeResp.Status, placeResp.ErrorMessage) { Data = orderWrapper };
                }

                catch (Exception e)
                {
                    logit(LogType.Error, getApiLogHeader("Exception"), e);
                    return new Response<OrderWrapper>(HttpStatusCode.InternalServerError, "Error placing order, please review logs.");
                }
            }
        }

        /// <summary>
        /// Changes an existing order, found by orderId in the new order's account. Local orders are
        /// edited in memory and saved. Broker orders go through a change preview and change place.
        /// With replacing true the result is added as a new order; otherwise group orders of the
        /// changed one are cancelled.
        /// </summary>
        public Response<string> ModifyOrReplaceOrder(string orderId, OrderWrapper newOrder, bool replacing)
        {
            SubscribeMarketData(newOrder.Symbol);
            lock (_activeSymbols[newOrder.Symbol])
            {
                try
                {
                    var account = getAccount(newOrder.AccountId);
                    var existingOrderIndex = account.getOrderIndex(orderId);
                    if (existingOrderIndex < 0)
                    {
                        throw new Exception("Order not found");
                    }

                    if (account.Orders[existingOrderIndex].IsLocalOrder())
                    {
                        logit(LogType.Info, getApiLogHeader("Modify Local Order " + orderId));
                        // For a local order the quantity always changes; the other fields depend
                        // on the trigger type. Other trigger types only get the quantity and a
                        // save, with no callback.
                        account.Orders[existingOrderIndex].OrderedQuantity = newOrder.OrderedQuantity;
                        if (account.Orders[existingOrderIndex].LocalOrderTriggerType == LocalOrderType.MARKET ||
                            account.Orders[existingOrderIndex].LocalOrderTriggerType == LocalOrderType.GTD)
                        {
                            // GoodAtDateTime is only overwritten when the new order has one, so a
                            // change without a time keeps the old trigger time.
                            if (newOrder.GoodAtDateTime.HasValue)
                            {
                                account.Orders[existingOrderIndex].GoodAtDateTime = newOrder.GoodAtDateTime.Value;
                            }
                            account.Orders[existingOrderIndex].UpdatedTime = DateTime.Now.ToLocalTime();
                            _onOrderAction("ORDER_MODIFIED", account.Orders[existingOrderIndex]);
                        }
                        else if (account.Orders[existingOrderIndex].LocalOrderTriggerType == LocalOrderType.FLAG)
                        {
                            account.Orders[existingOrderIndex].UpdatedTime = DateTime.Now.ToLocalTime();
                            // Stop and limit prices are updated only when supplied, so changing
                            // one price leaves the other as it was.
                            if (newOrder.StopPrice.HasValue)
                            {
                                account.Orders[existingOrderIndex].StopPrice = newOrder.StopPrice;
                            }
                            if (newOrder.LimitPrice.HasValue)
                            {
                                account.Orders[existingOrderIndex].LimitPrice = newOrder.LimitPrice;
                            }
                            _onOrderAction("ORDER_MODIFIED", account.Orders[existingOrderIndex]);
                        }
                        saveLocalOrdersDetails();
                        return new Response<string>(HttpStatusCode.OK, "");
                    }

                    if (!_activeSymbols[newOrder.Symbol].manualResetEvent.WaitOne(ORDER_PROCESSING_WAIT_MS))
                    {
                        _activeSymbols[newOrder.Symbol].manualResetEvent.Set();
                        logit(LogType.Warn, getApiLogHeader($"Place Order Event Timeout for {newOrder.Symbol}"));
                    }
                    // Unlike PlaceOrder, every broker change resets the event, whatever its price
                    // type.
                    _activeSymbols[newOrder.Symbol].manualResetEvent.Reset();
                    // portfolioWorker reads this flag when the broker reports the old order
                    // CANCELLED: with it true, the old order's group is not cancelled, so children
                    // and OCA siblings carry over to the replacement.
                    account.Orders[existingOrderIndex].Replacing = replacing;

                    // Preview Order
                    var orderRequest = makePreviewOrderRequest(newOrder);
                    var json = JsonConvert.SerializeObject(new PreviewOrderRequestWrapper(orderRequest), new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    logit(LogType.Info, getApiLogHeader("Sending Change Preview Request"));
                    // Change requests use PUT on the order's change path, with the same body shape
                    // as a new preview.
                    var previewResp = SendRequest<PreviewOrderResponseWrapper>(_session, HttpMethod.Put,
                        "/v1/accounts/" + account.IdKey + "/orders/" + orderId + "/change/preview", "application/json", "application/json", json);

                    if (!previewResp.IsSuccess)
                    {
                        return new Response<string>(previewResp.Status, previewResp.ErrorMessage);
                    }

                    // Place Order
                    var placeOrderRequest = new PlaceOrderRequestWrapper(new PlaceOrderRequest
                    {
                        clientOrderId = orderRequest.clientOrderId,
                        orderType = orderRequest.orderType,
                        Order = orderRequest.Order,
                        PreviewIds = previewResp.Data.PreviewOrderResponse.PreviewIds
                    });

                    json = JsonConvert.SerializeObject(placeOrderRequest, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });

                    logit(LogType.Info, getApiLogHeader("Sending Change Place Request"));
                    var placeResp = SendRequest<PlaceOrderResponseWrapper>(_session, HttpMethod.Put,
                            "/v1/accounts/" + account.IdKey + "/orders/" + orderId + "/change/place", "application/json", "application/json", json);

                    if (placeResp.IsSuccess)
                    {
                        var order = placeResp.Data.PlaceOrderResponse.getOrder();
                        if (replacing)
                        {
                            // The replacement gets the broker's new id and is added as a separate
                            // order; it is tagged OCA, like new orders, when it has a group and no
                            // trigger type.
                            newOrder.OrderId = order.orderId;
                            if (!string.IsNullOrEmpty(newOrder.OcaGroup))
                            {
                                if (!newOrder.LocalOrderTriggerType.HasValue)
                                {
                                    newOrder.LocalOrderTriggerType = LocalOrderType.OCA;
                                }
                            }
                            account.AddOrder(newOrder);
                        }
                        else
                        {
                            if (newOrder.IsLocalOrder())
                            {
                                logit(LogType.Info, getApiLogHeader("Converting Local Order", scrubObject(newOrder)));
                                account.ConvertOrder(newOrder, order.orderId);
                            }

                            // take care of related child/oca orders
                            var groupOrders = getGroupOrders(account, newOrder.OrderId);
                            // This runs when a triggered local order is sent as a change to a
                            // matching broker order: the rest of that order's children or OCA
                            // siblings are cancelled, leaving the old and new ids alone.
                            foreach (var id in groupOrders)
                            {
                                if (id != orderId && id != newOrder.OrderId)
                                {
                                    cancelOrder(account, id, newOrder.Symbol);
                                }
                            }
                        }
                        saveLocalOrdersDetails();
                    }
                    return new Response<string>(placeResp.Status, placeResp.ErrorMessage);
                }

                catch (Exception e)
                {
                    logit(LogType.Error, getApiLogHeader("Exception"), e);
                    return new Response<string>(HttpStatusCode.InternalServerError, "Error canceling order, please review logs.");
                }
            }
        }

        /// <summary>
        /// Returns at once. A background task cancels the order and its group under the symbol's
        /// lock, saves local orders and reports each failure through _onMessage. An id whose cancel
        /// was already attempted is ignored.
        /// </summary>
        public void CancelOrder(string accountId, string orderId, string symbol)
        {
            if (_cancelOrderRequests.Contains(orderId))
            {
                return;
            }
            // Creates the symbol entry if missing so the lock on the task does not hit a missing
            // key.
            SubscribeMarketData(symbol);
            Task.Run(() =>
            {
                var responses = new List<Response<string>>();

                try
                {
                    lock (_activeSymbols[symbol])
                    {
                        var account = getAccount(accountId);
                        // The group is the order itself plus its live children, or its live OCA
                        // siblings with the same action when it has an OCA group.
                        var groupOrders = getGroupOrders(account, orderId);
                        foreach (var id in groupOrders)
                        {

                            if (!_cancelOrderRequests.Contains(id))
                            {
                                responses.Add(cancelOrder(account, id, symbol));
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logit(LogType.Error, getApiLogHeader("Exception"), e);
                    responses.Add(new Response<string>(HttpStatusCode.InternalServerError, "Error placing order, please review logs."));
                }
                saveLocalOrdersDetails();

                foreach (var response in responses)
                {
                    if (!response.IsSuccess)
                    {
                        _onMessage("Cancel Order Exception: " + response.ErrorMessage);
                    }
                }
            });
        }

        /// <summary>
        /// Records the id before anything else, so even a not-found or failed cancel blocks later
        /// attempts for that id. Local orders are cancelled in memory with no request; broker
        /// orders get a cancel request and a reset of the symbol's event.
        /// </summary>
        private Response<string> cancelOrder(MibeVioAccount account, string orderId, string symbol)
        {
            var orderIndex = 0;
            var resp = new Response<string>();
            try
            {
                _cancelOrderRequests.Add(orderId);
                orderIndex = account.getOrderIndex(orderId);
                if (orderIndex < 0)
                {
                    throw new Exception("Order not found");
                }
                if (account.Orders[orderIndex].IsLocalOrder())
                {
                    cancelLocalOrder(account, orderIndex);
                    return new Response<string>(HttpStatusCode.OK, "");
                }
                // The broker wants a numeric id: "12345.2" is cut to "12345" by ParseOrderId and
                // converted to 12345. A non-numeric id throws and is caught below.
                var json = JsonConvert.SerializeObject(new CancelOrderRequestWrapper(new CancelOrderRequest(Convert.ToInt64(ParseOrderId(orderId)))));

                logit(LogType.Info, getApiLogHeader("Sending Cancel Order " + orderId + " Request"));
                // Resetting makes the next order on this symbol wait until portfolioWorker sees
                // the cancel or the 10 s timeout passes.
                _activeSymbols[symbol].manualResetEvent.Reset();
                var cancelResponse = SendRequest<CancelOrderResponseWrapper>(_session, HttpMethod.Put,
                    string.Format("/v1/accounts/{0}/orders/cancel", account.IdKey), "application/json", "application/json", json);
                resp = new Response<string>(cancelResponse.Status, cancelResponse.ErrorMessage);
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
                resp = new Response<string>(HttpStatusCode.InternalServerError, "Error placing order, please review logs.");
            }
            return resp;
        }

        /// <summary>
        /// Changes only the in-memory status and raises the action. The stored record drops out at
        /// the next saveLocalOrdersDetails, which skips CANCELLED orders.
        /// </summary>
        private void cancelLocalOrder(MibeVioAccount account, int orderIndex)
        {
            try
            {
                account.Orders[orderIndex].Status = "CANCELLED";
                _onOrderAction("CANCELLED", account.Orders[orderIndex]);
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
            }
        }

        /// <summary>
        /// Opens the given URL with Process.Start and shows a modal dialog for the verifier code.
        /// Returns the box text when the user confirms, or an empty string on Cancel or closing the
        /// window. Clipboard access needs an STA thread, so this must run on one.
        /// </summary>
        public static string CaptureVerifierCode(string url)
        {
            Process.Start(url);

            var prompt = new Form
            {
                Width = 300,
                Height = 125,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                Text = "Connect to E*TRADE",
                StartPosition = FormStartPosition.CenterScreen
            };

            var textBox = new TextBox() { Left = 25, Top = 25, Width = 225 };
            var textLabel = new Label() { Left = 23, Top = 7, Text = "Enter Verifier Code" };

            var confirmation = new Button() { Text = "Connect", Left = 95, Width = 75, Top = 50, DialogResult = DialogResult.OK };
            var cancellation = new Button() { Text = "Cancel", Left = 175, Width = 75, Top = 50, DialogResult = DialogResult.Cancel };

            // The button's DialogResult is OK, so ShowDialog returns OK after this Close; the
            // handler only makes sure the form closes.
            confirmation.Click += (sender, e) => { prompt.Close(); };

            prompt.Controls.Add(textBox);
            prompt.Controls.Add(textLabel);
            prompt.Controls.Add(confirmation);
            prompt.Controls.Add(cancellation);


            // Enter confirms the dialog, the same as clicking Connect.
            prompt.AcceptButton = confirmation;


            using (var notification = new ClipboardNotification())
            {
                // Any non-blank clipboard text of exactly five characters is copied into the box,
                // so a copied code fills itself in; other clipboard text is ignored.
                notification.ClipboardUpdate += (a, e) =>
                {
                    var txt = Clipboard.GetText(TextDataFormat.Text);
                    if (!String.IsNullOrWhiteSpace(txt) && txt.Length == 5)
                    {
                        textBox.Text = txt;
                    }
                };
                // The using block disposes the clipboard listener once the dialog closes, so no
                // later clipboard change reaches the closed form.
                return prompt.ShowDialog() == DialogResult.OK ? textBox.Text : "";
            }
        }

        #endregion

        private DateTime TimeZoneNow
        {
            // Eastern wall-clock time with daylight saving applied by TimeZoneInfo; its DateTime
            // Kind is Unspecified.
            get { return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, _timeZoneInfo); }
        }

        /// <summary>
        /// A broker time (milliseconds since 1970, UTC) in US Eastern time, to compare with
        /// TimeZoneNow. Example: 1700000000000 ms is 2023-11-14 17:13:20 Eastern.
        /// </summary>
        private DateTime easternTime(long? brokerMs)
        {
            // A null input becomes 0, which converts to the Unix epoch rather than throwing.
            return TimeZoneInfo.ConvertTimeFromUtc(DateTimeOffset.FromUnixTimeMilliseconds(brokerMs.GetValueOrDefault()).UtcDateTime, _timeZoneInfo);
        }

        /// <summary>
        /// Synchronous request helper that turns every outcome into a Response. A 200 with JSON
        /// gives OK and Data; a 200 with an &lt;Error&gt; body gives Conflict and the error
        /// message; a token failure gives the real status and stops the workers; other HTTP errors
        /// give Conflict; exceptions give 500.
        /// </summary>
        private Response<T> SendRequest<T>(MibeVioOAuthSession session, HttpMethod method, string endpoint, string acceptType = null, string contentType = null, string content = null)
        {
            var response = new Response<T>();
            string payload = string.Empty;
            try
            {
                var request = new HttpRequestMessage(method, endpoint);
                lock (_sessionLocker)
                {
                    session.SetAuthorizationHeaderContent(request);
                }
                if (!string.IsNullOrEmpty(acceptType))
                {
                    request.Headers.Add("Accept", acceptType);
                }

                if (contentType != null)
                {
                    // content must be non-null whenever contentType is given, because
                    // StringContent is built from it.
                    request.Content = new StringContent(content, Encoding.UTF8, contentType);
                }

                // Blocks the calling thread. The client's 30 s timeout surfaces as an exception,
                // which the catch below turns into status 500.
                var responseMessage = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                if (responseMessage.IsSuccessStatusCode)
                {
                    payload = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // For string results the raw body is returned unparsed, with Status left at
                    // the Response default.
                    if (typeof(T) == typeof(string))
                    {
                        response.Data = (T)(object)payload;
                    }
                    else
                    {
                        if (payload.Contains("<Error>"))
                        {
                            // special case, broker just returns a 200 response with an error, need to convert with the XML serializer
                            try {
                                var error = XmlDeserialize<Error>(payload);
                                response.ErrorMessage = error.message;
                            }
                            catch(Exception)
                            {
                                response.ErrorMessage = payload;
                            }
                            response.Status = HttpStatusCode.Conflict;
                        }
                        else
                        {
                            response.Data = JsonConvert.DeserializeObject<T>(payload);
                            response.Status = HttpStatusCode.OK;
                        }
                    }
                }
                else
                {
                    var errorResponse = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    // A token failure ends both worker loops and raises _onTokenExpired; the
                    // handler is called from whichever thread made the request.
                    if (errorResponse.Contains("token_expired") || errorResponse.Contains("token_rejected"))
                    {
                        response.Status = responseMessage.StatusCode;
                        _running = false;
                        _onTokenExpired("token_expired"); // GUI Logout Prompt
                    }
                    else
                    {
                        // Every other HTTP error becomes Conflict, so callers cannot tell the
                        // broker's 4xx and 5xx codes apart. The message is filled only for an XML
                        // <Error> body.
                        response.Status = HttpStatusCode.Conflict;
                        if (errorResponse.Contains("<Error>"))
                        {
                            try
                            {
                                var error = XmlDeserialize<Error>(errorResponse);
                                response.ErrorMessage = error.message;
                            }
                            catch (Exception)
                            {
                                response.ErrorMessage = errorResponse;
                            }
                        }
                    }

                    logit(LogType.Warn, getApiLogHeader("API Error Response:" + errorResponse, new LogData { endpoint = endpoint, content = content }));
                }
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("API Error Response:" + e.Message, new LogData { endpoint = endpoint, content = payload }));
                // Status 500 is what GetUserPortfolio and portfolioWorker test for to skip or
                // retry a portfolio step.
                response.ErrorMessage = e.Message;
                response.Status = HttpStatusCode.InternalServerError;
            }

            return response;
        }

        /// <summary>
        /// Returns the text before the first dot. Example: "98765.1" gives "98765"; a value with no
        /// dot comes back unchanged.
        /// </summary>
        private string ParseOrderId(string value)
        {
            var pos = value.IndexOf('.');
            if (pos <= -1)
            {
                return value;
            }
            return value.Substring(0, pos);
        }

        /// <summary>
        /// Builds a single-leg equity preview: quantity type QUANTITY, all-or-none off and the
        /// extended session when OutsideRth is set. Each call takes a new client order id from the
        /// persisted counter.
        /// </summary>
        private PreviewOrderRequest makePreviewOrderRequest(OrderWrapper orderWrapper)
        {
            return new PreviewOrderRequest
            {
                orderType = "EQ",
                clientOrderId = NextOrderId(),
                Order = new List<OrderDetail>
                {
                    new OrderDetail
                    {
                        allOrNone = false,
                        orderTerm = orderWrapper.OrderTerm,    // GOOD_FOR_DAY, "GOOD_UNTIL_CANCEL",
                        marketSession = orderWrapper.OutsideRth ? "EXTENDED" : "REGULAR", // REGULAR, EXTENDED
                        priceType = orderWrapper.PriceType,           // MARKET, "LIMIT",, "STOP, "STOP_LIMIT", "TRAILING_STOP_CNST
                        limitPrice = orderWrapper.LimitPrice,         // used for LIMIT and STOP_LIMIT
                        stopPrice = orderWrapper.StopPrice,           // used for STOP, STOP LIMIT and TRAILING
                        offsetType = orderWrapper.OffsetType,         // USED CURRENT, TRAILING
                        offsetValue = orderWrapper.OffsetValue,
                        Instrument = new List<eInstrument>
                        {
                            new eInstrument
                            {
                                // Convert.ToInt32 rounds a fractional quantity to the nearest
                                // integer, with halves going to the even value, so 10.5 becomes
                                // 10.
                                orderAction = orderWrapper.OrderAction, // BUY, BUY_OPEN, BUY_CLOSE, SELL, SELL_OPEN, SELL_CLOSE
                                quantityType = "QUANTITY",      // QUANTITY, "DOLLAR, ALL_I_OWN
                                quantity = Convert.ToInt32(orderWrapper.OrderedQuantity),
                                Product = new Model.Product
                                {
                                    symbol = orderWrapper.Symbol,
                                    securityType = "EQ"         // EQ, OPTN
                                }
                            }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Maps the first order detail and first instrument of a broker order into a wrapper; First
        /// throws on an empty list, which callers catch. Times are milliseconds divided by 1000.
        /// UpdatedTime is the last event's time, or the placed time without events.
        /// </summary>
        private OrderWrapper makeOrderWrapper(string accountId, eOrder order)
        {
            var od = order.OrderDetail.First();
            var instrument = od.Instrument.First();

            var orderWrapper = new OrderWrapper
            {
                AccountId = accountId,
                OrderId = order.orderId,
                OrderType = order.orderType,
                Symbol = instrument.Product.symbol,
                OrderAction = instrument.orderAction,
                OrderedQuantity = instrument.orderedQuantity,
                FilledQuantity = instrument.filledQuantity,
                AverageExecutionPrice = instrument.averageExecutionPrice,
                EstimatedCommission = instrument.estimatedCommission,
                Status = od.status,
                PriceType = od.priceType,
                StopPrice = od.stopPrice,
                LimitPrice = od.limitPrice,
                TrailPrice = od.trailPrice,
                OffsetType = od.offsetType,
                OffsetValue = od.offsetValue,
                OrderTerm = od.orderTerm,
                PlacedTime = ServerFormats.FromTimeT(od.placedTime.GetValueOrDefault() / 1000).Value,
                UpdatedTime = (order.Events != null) ? ServerFormats.FromTimeT(order.Events.Event.Last().dateTime.Value / 1000).Value : ServerFormats.FromTimeT(od.placedTime.GetValueOrDefault() / 1000).Value,
                ExecutedTime = od.executedTime.HasValue ? ServerFormats.FromTimeT(od.executedTime.Value / 1000).Value : (DateTime?) null,
            };

            // An empty price type is treated as MARKET, so later checks such as PlaceOrder's
            // market path and stopOrLimitExists see a definite value.
            if (string.IsNullOrEmpty(orderWrapper.PriceType))
            {
                orderWrapper.PriceType = "MARKET";
            }

            return orderWrapper;
        }

        /// <summary>
        /// Refreshes fill, price, status and time fields from a broker order. Id, symbol, action,
        /// quantity, price type and local fields such as trigger type, OCA group and parent stay as
        /// they were.
        /// </summary>
        private void updateOrderWrapper(OrderWrapper existingOrder, eOrder order)
        {
            var orderDetail = order.OrderDetail.First();
            var instrument = orderDetail.Instrument.First();

            existingOrder.FilledQuantity = instrument.filledQuantity;
            existingOrder.AverageExecutionPrice = instrument.averageExecutionPrice;
            existingOrder.EstimatedCommission = instrument.estimatedCommission;
            existingOrder.Status = orderDetail.status;
            existingOrder.StopPrice = orderDetail.stopPrice;
            existingOrder.LimitPrice = orderDetail.limitPrice;
            existingOrder.OffsetType = orderDetail.offsetType;
            existingOrder.OffsetValue = orderDetail.offsetValue;
            existingOrder.OrderTerm = orderDetail.orderTerm;
            existingOrder.PlacedTime = ServerFormats.FromTimeT(orderDetail.placedTime.GetValueOrDefault() / 1000).Value; ;
            existingOrder.UpdatedTime = (order.Events != null) ? ServerFormats.FromTimeT(order.Events.Event.Last().dateTime.Value / 1000).Value : ServerFormats.FromTimeT(orderDetail.placedTime.GetValueOrDefault() / 1000).Value;
            existingOrder.ExecutedTime = orderDetail.executedTime.HasValue ? ServerFormats.FromTimeT(orderDetail.executedTime.Value / 1000).Value : (DateTime?)null;
        }

        private MibeVioAccount getAccount(string accountId)
        {
            // Returns null for an unknown account; callers dereference the result inside try
            // blocks, so an unknown id ends up as a logged exception.
            return _mibeVioAccounts.FirstOrDefault(a => a.Id == accountId);
        }

        /// <summary>
        /// Keeps only orders from today in the filter's date. Executed orders go by execution date,
        /// others by placed date; executed orders with no execution time are kept. Example: filter
        /// today, an order executed yesterday is removed. With logem set, orders older than
        /// yesterday are also logged once as phantom.
        /// </summary>
        private void tossOrders(List<eOrder> orders, DateTime filter, bool logem = false)
        {
            try
            {
                var ordersToToss = new List<string>();
                foreach (var order in orders)
                {
                    // Broker times in Eastern time, as the filter.
                    var placedTime = easternTime(order.OrderDetail[0].placedTime);
                    // Only the first order detail is examined, for both times and status.
                    var executedTime = order.OrderDetail[0].executedTime.HasValue ? easternTime(order.OrderDetail[0].executedTime) : (DateTime?)null;

                    // Contains matches any status with "EXECUTED" in it, not just the exact value.
                    if (order.OrderDetail[0].status.Contains("EXECUTED"))
                    {
                        if (executedTime.HasValue)
                        {
                            if (executedTime.Value.Date < filter.Date)
                            {
                                ordersToToss.Add(order.orderId);
                                if (logem)
                                {
                                    if (executedTime.Value.Date < filter.Date.AddDays(-1))
                                    {
                                        if (!_phantomOrders.Contains(order.orderId))
                                        {
                                            _phantomOrders.Add(order.orderId);
                                            logit(LogType.Warn, getApiLogHeader("Phantom Order", scrubObject(order)));
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (placedTime.Date < filter.Date)
                    {
                        ordersToToss.Add(order.orderId);
                        if (logem)
                        {
                            if (placedTime.Date < filter.Date.AddDays(-1))
                            {
                                if (!_phantomOrders.Contains(order.orderId))
                                {
                                    _phantomOrders.Add(order.orderId);
                                    logit(LogType.Warn, getApiLogHeader("Phantom Order", scrubObject(order)));
                                }
                            }
                        }
                    }
                }

                // Removal happens after the loop because the list cannot change while it is being
                // enumerated.
                orders.RemoveAll(o => ordersToToss.Contains(o.orderId));
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
            }
        }

        /// <summary>
        /// Collects the orders portfolioWorker compares with the account. It runs an OPEN query
        /// when the account has open orders, plus a dated query of up to 100 recent orders, in
        /// parallel. It keeps today's new orders and refetches open orders that the OPEN query no
        /// longer lists, since their status has changed.
        /// </summary>
        private List<eOrder> getOrders2(MibeVioAccount account)
        {
            var ordersTimeFrameEnd = TimeZoneNow.Date;
            var ordersTimeFrameStart = ordersTimeFrameEnd.AddDays(-1);
            var oldest = DateTime.MinValue;

            var ret = new List<eOrder>();
            var orderTasks = new List<Task<Response<OrdersResponseWrapper>>>();
            try
            {
                var pastOpenOrders = account.getOrders(false, "OPEN", TimeZoneNow);
                if (pastOpenOrders != null && pastOpenOrders.Count > 0)
                {
                    oldest = pastOpenOrders.Select(o => o.PlacedTime).Max();
                    orderTasks.Add(Task<Response<OrdersResponseWrapper>>.Run(() =>
                    {
                        return this.SendRequest<OrdersResponseWrapper>(_session, HttpMethod.Get,
                            string.Format("/v1/accounts/{0}/orders?status=OPEN&fromDate={1:MMddyyyy}&toDate={2:MMddyyyy}", account.IdKey,
                            oldest, ordersTimeFrameEnd.AddDays(-1)), "application/json", null, null);
                    }));
                }

                orderTasks.Add(Task<Response<OrdersResponseWrapper>>.Run(() =>
                {
                    return this.SendRequest<OrdersResponseWrapper>(_session, HttpMethod.Get,
                            string.Format("/v1/accounts/{0}/orders?count=100&fromDate={1:MMddyyyy}&toDate={2:MMddyyyy}", account.IdKey,
                            ordersTimeFrameStart, ordersTimeFrameEnd), "application/json", null, null);
                }));

                var tasks = orderTasks.ToArray();
                // SendRequest catches its own exceptions, so each task finishes with a Response
                // and Result does not block afterwards.
                Task.WaitAll(tasks);

                for (var i = 0; i < orderTasks.Count; i++)
                {
                    if (orderTasks[i].Result.IsSuccess && orderTasks[i].Result.Data != null)
                    {
                        var taskOrders = orderTasks[i].Result.Data.OrdersResponse.Order;
                        // The dated query is always added last, so the last index identifies it
                        // whether or not the OPEN query ran.
                        if (i == orderTasks.Count - 1)
                        {
                            // only today's orders that are not already known as past open orders
                            taskOrders = taskOrders.Where(o => easternTime(o.OrderDetail[0].placedTime).Date == ordersTimeFrameEnd
                                && !pastOpenOrders.Any(po => po.OrderId == o.orderId)).ToList();

                            ret.AddRange(taskOrders);
                        }
                        else
                        {
                            // get details for past orders that may have updates
                            var orders = pastOpenOrders.Where(o => !taskOrders.Any(oc => oc.orderId == o.OrderId));
                            // These are known open orders missing from the broker's OPEN list, so
                            // they were filled, cancelled or changed; each is fetched by id to get
                            // its current status.
                            if (orders != null && orders.Count() > 0)
                            {
                                var orderTasks2 = new List<Task<Response<OrdersResponseWrapper>>>();
                                foreach (var order in orders)
                                {
                                    // The foreach variable is a fresh copy per iteration in C# 5
                                    // and later, so each task requests its own order id.
                                    orderTasks2.Add(Task<Response<OrdersResponseWrapper>>.Run(() =>
                                    {
                                        return this.SendRequest<OrdersResponseWrapper>(_session, HttpMethod.Get,
                                            "/v1/accounts/" + account.IdKey + "/orders/" + order.OrderId, "application/json");
                                    }));
                                }
                                tasks = orderTasks2.ToArray();
                                Task.WaitAll(tasks);

                                foreach (var orderTask in orderTasks2)
                                {
                                    if (orderTask.Result.IsSuccess && orderTask.Result.Data != null)
                                    {
                                        ret.AddRange(orderTask.Result.Data.OrdersResponse.Order);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
            }

            return ret;
        }

        /// <summary>
        /// Polls once per second while _running holds. For each account it diffs the broker's
        /// orders against the stored ones, raises _onOrderAction for changes and new orders, and
        /// reacts to executions. All of this is under _ordersLocker, and the sleep falls outside it
        /// so executionWorker gets a turn.
        /// </summary>
        private void portfolioWorker(object state)
        {
            // Declared outside the loops, so a refresh that fails stays pending and is tried again
            // on a later pass.
            var refresh = false;
            while (_running)
            {
                lock (_ordersLocker)
                {
                    try
                    {
                        foreach (var account in _mibeVioAccounts)
                        {
                            var sw = new Stopwatch();
                            sw.Start();
                            var orders = getOrders2(account);
                            sw.Stop();

                            if (orders != null && orders.Count >= 1)
                            {
                                foreach (var order in orders)
                                {
                                    var status = string.Empty;
                                    int index = -1;
                                    if (account.Orders != null)
                                    {
                                        index = account.getOrderIndex(order.orderId);
                                    }

                                    if (index > -1)
                                    {
                                        // Acts on the first order detail whose status differs from
                                        // the stored one and then breaks, so one status change is
                                        // handled per order per pass.
                                        foreach (var od in order.OrderDetail)
                                        {
                                            if (account.Orders[index].Status != od.status)
                                            {
                                                if (_activeSymbols.ContainsKey(account.Orders[index].Symbol))
                                                {
                                                    // These terminal statuses release the symbol's
                                                    // event, letting the next order on that symbol go
                                                    // ahead in PlaceOrder or ModifyOrReplaceOrder.
                                                    if (od.status == "CANCELLED" ||
                                                    	od.status == "REJECTED" ||
                                                        od.status == "EXECUTED")
                                                    {
                                                        _activeSymbols[account.Orders[index].Symbol].manualResetEvent.Set();
                                                    }
                                                }

                                                logit(LogType.Info, getApiLogHeader("Order " + order.orderId + " status from " + 
                                                    account.Orders[index].Status + " to " + od.status));

                                                status = od.status;
                                                if (status == "CANCELLED")
                                                {
                                                    // A cancel caused by a replace keeps the group
                                                    // alive. Otherwise the GTD tag is dropped, so
                                                    // saveLocalOrdersDetails stops persisting the order,
                                                    // and children or OCA siblings are cancelled.
                                                    if (!account.Orders[index].Replacing.GetValueOrDefault())
                                                    {
                                                        if (account.Orders[index].LocalOrderTriggerType == LocalOrderType.GTD)
                                                        {
                                                            account.Orders[index].LocalOrderTriggerType = null;
                                                        }
                                                        account.Orders[index].Status = status;
                                                        cancelGroupOrders(account, order.orderId);
                                                    }
                                                }
                                                updateOrderWrapper(account.Orders[index], order);
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        logit(LogType.Info, getApiLogHeader("New Order " + order.orderId + " Received"));
                                        var orderWrapper = makeOrderWrapper(account.Id, order);

                                        if (orderWrapper.ExecutedTime != null )
                                        {
                                            // A new order executed more than 60 minutes ago is
                                            // logged and skipped the first time it appears. On
                                            // later polls its id is already in _phantomOrders, so
                                            // it is added like any other order.
                                            if (orderWrapper.ExecutedTime < ServerFormats.Now.AddMinutes(-60) && !_phantomOrders.Contains(order.orderId))
                                            { 
                                                _phantomOrders.Add(order.orderId);
                                                logit(LogType.Warn, getApiLogHeader("Phantom Order " + order.orderId + " Received", scrubObject(order)));
                                                continue;
                                            }
                                        }

                                        index = account.AddOrder(orderWrapper);
                                        status = account.Orders[index].Status;
                                    }

                                    if (!string.IsNullOrEmpty(status))
                                    {
                                        if (index > -1)
                                        {
                                            _onOrderAction(status, account.Orders[index]);
                                        }
                                        else
                                        {
                                            _onOrderAction(status, makeOrderWrapper(account.Id, order));
                                        }                                       
                                       
                                        // An executed entry order starts its child exit orders.
                                        // Any other execution cancels the rest of its group and
                                        // updates the position's realized P/L.
                                        if (status == "EXECUTED")
                                        {
                                            if (account.Orders[index].IsEntryOrder())
                                            {
                                                logit(LogType.Warn, getApiLogHeader("Activating Child Orders for " + order.orderId));
                                                activateChildOrders(account, account.Orders[index]);
                                            }
                                            else
                                            {
                                                logit(LogType.Info, getApiLogHeader("Canceling Group Order for " + order.orderId));
                                                cancelGroupOrders(account, order.orderId);
                                                account.updatePositionRealizedProfitLoss(account.Orders[index]);
                                            }
                                            // One refresh per account pass, however many
                                            // executions arrived.
                                            refresh = true; //run only once if any order execution received, since we are refreshing the entire account
                                        }
                                    }
                                }

                                if (refresh)
                                {
                                    logit(LogType.Info, getApiLogHeader("Refreshing Accounts"));
                                    refresh = false;
                                    var accountBalanceResp = this.SendRequest<AccountBalanceResponseWrapper>(_session, HttpMethod.Get,
                                            "/v1/accounts/" + account.IdKey + "/balance?instType=" + account.InstitutionType + "&realTimeNAV=true", "application/json");

                                    if (accountBalanceResp.IsSuccess)
                                    {
                                        var accountPortfolioResp = this.SendRequest<PortfolioResponseWrapper>(_session, HttpMethod.Get,
                                                "/v1/accounts/" + account.IdKey + "/portfolio?totalsRequired=true&lotsRequired=true", "application/json");

                                        // A 500 from the portfolio request schedules a retry;
                                        // other failures go on with a null portfolio, since the ?.
                                        // chain passes null to UpdateAccount2.
                                        if (accountPortfolioResp.Status != HttpStatusCode.InternalServerError)
                                        {
                                            // A true result is treated as a refresh problem: the
                                            // response is dumped and the refresh retried until
                                            // PortfolioRefreshIssues reaches 5. Example: at 4 it
                                            // logs, becomes 5 and retries; the next true result
                                            // raises _onAccountUpdate instead.
                                            if (account.UpdateAccount2(accountBalanceResp.Data.BalanceResponse, accountPortfolioResp?.Data?.PortfolioResponse) && account.PortfolioRefreshIssues < 5)
                                            {
                                                logit(LogType.Warn, getApiLogHeader("Portfolio Dump - Positions", scrubObject(accountPortfolioResp)));
                                                account.PortfolioRefreshIssues++;
                                                refresh = true;
                                            } else {
                                                _onAccountUpdate(account);
                                            }
                                            
                                        }
                                        else
                                        {
                                            logit(LogType.Info, getApiLogHeader("Rescheduling Refresh-Portfolio"));
                                            refresh = true;
                                        }
                                    }
                                    else
                                    {
                                        logit(LogType.Info, getApiLogHeader("Rescheduling Refresh-Balance"));
                                        refresh = true;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        logit(LogType.Error, getApiLogHeader("Exception"), e);
                    }
                }

                // Sleeping outside the lock leaves a window in which executionWorker can take
                // _ordersLocker.
                Thread.Sleep(1000);
            }
        }

        private void quoteWorker(object state)
        {
            while (_running)
            {
                try
                {
                    Thread.Sleep(1500);

                    if (_activeSymbols.Count() == 0)
                    {
                        continue;
                    }

                    for (var i = 0; i < _activeSymbols.Count(); i += max_symbols)
                    {
                        var symbols = string.Join(",", _activeSymbols.Keys.Skip(i).Take(max_symbols));
                        var quoteResp = this.SendRequest<Model.QuoteResponseWrapper>(_session, HttpMethod.Get, "/v1/market/quote/" + symbols + "/?detailFlag=INTRADAY", "application/json");

                        foreach (var data in quoteResp.Data.QuoteResponse.QuoteData)
                        {
                            var quote = new Quote(data.Product.symbol, data.Intraday.lastTrade, data.Intraday.bid, data.Intraday.ask);
                            _onQuote?.Invoke(quote);
                            if (anyWorkingOrders(data.Product.symbol))
                            {
                                _bcqQuotes.Add(data);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    _errorCounter++;
                    if (_errorCounter < MAX_ERRORS_TO_LOG)
                    {
                        log.Error(getApiLogHeader("Exception"), e);
                        try
                        {
                            log.Info(getApiLogHeader("Exception", new LogData { content = string.Join(",", _activeSymbols.Keys) }));
                        }
                        catch (Exception)
                        {
                            // ignore
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when any loaded account has an OPEN FLAG order on the symbol. Exceptions are logged
        /// and give false.
        /// </summary>
        private bool anyWorkingOrders(string symbol)
        {
            try
            {
                foreach (var account in _mibeVioAccounts)
                {
                    if (account.Orders.Any(o => o.LocalOrderTriggerType == LocalOrderType.FLAG && o.Status == "OPEN" && o.Symbol == symbol))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
            }

            return false;
        }

        /// <summary>
        /// Keeps an order locally. It always gets a fresh local id, overwriting any OrderId it had,
        /// plus its account key, current times and OPEN status when none is set. It is added to the
        /// account and saved. The trigger type follows the price type, and other price types keep
        /// whatever trigger type they had.
        /// </summary>
        private Response<OrderWrapper> addLocalOrder(OrderWrapper orderWrapper, bool raiseOrderAction)
        {
            try
            {
                orderWrapper.OrderId = NextOrderId();
                var account = getAccount(orderWrapper.AccountId);
                orderWrapper.AccountKey = account.IdKey;
                orderWrapper.PlacedTime = DateTime.Now.ToLocalTime();
                orderWrapper.UpdatedTime = DateTime.Now.ToLocalTime();
                if (string.IsNullOrEmpty(orderWrapper.Status))
                {
                    orderWrapper.Status = "OPEN";
                }
                switch (orderWrapper.PriceType)
                {
                    case "MARKET":
                        // MARKET local orders fire on time: executionWorker sends them once
                        // GoodAtDateTime has passed.
                        orderWrapper.LocalOrderTriggerType = LocalOrderType.MARKET;
                        break;
                    case "STOP":
                    case "LIMIT":
                    case "TRAILING_STOP_CNST":
                        // These price types fire on price: executionWorker tests them against
                        // queued quotes through isOrderTriggered.
                        orderWrapper.LocalOrderTriggerType = LocalOrderType.FLAG;
                        break;
                }
                account.AddOrder(orderWrapper);

                saveLocalOrdersDetails();
                if (raiseOrderAction) {
                    _onOrderAction("NEW", orderWrapper);
                }
                logit(LogType.Info, getApiLogHeader("Added Local Order", scrubObject(orderWrapper)));

                logit(LogType.Info, getApiLogHeader("Local Order Has Subscription for: " + orderWrapper.Symbol));
                return new Response<OrderWrapper>(HttpStatusCode.OK, string.Empty) { Data = orderWrapper };
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
                return new Response<OrderWrapper>(HttpStatusCode.InternalServerError, "Error placing order, please review logs.");
            }
        }

        /// <summary>
        /// Detects a second exit for a position that already has a broker stop or limit. Example:
        /// with a broker SELL STOP for 100 XYZ open, a new SELL LIMIT for 100 XYZ returns true, so
        /// PlaceOrder keeps it locally as FLAG. When it fires, executionWorker changes the broker
        /// order instead of placing another.
        /// </summary>
        private bool stopOrLimitExists(MibeVioAccount account, OrderWrapper orderWrapper)
        {
            return account.Orders.Any(o => orderWrapper.PriceType != "MARKET" && !orderWrapper.IsEntryOrder() && !o.IsLocalOrder()
                && o.Status != "CANCELLED" && o.Status != "EXECUTED" && o.Status != "EXPIRED"
                && o.OrderId != orderWrapper.OrderId && o.Symbol == orderWrapper.Symbol && o.OrderAction == orderWrapper.OrderAction
                && o.OrderedQuantity == orderWrapper.OrderedQuantity && (o.PriceType == "LIMIT" || o.PriceType == "STOP" || o.PriceType == "TRAILING_STOP_CNST")
                );
        }

        /// <summary>
        /// Marks every other live member of the order's group CANCELLED through cancelLocalOrder
        /// and raises the action for each. No cancel request is sent, even for broker orders.
        /// Settings are saved afterwards even when an exception occurred.
        /// </summary>
        private void cancelGroupOrders(MibeVioAccount account, string orderId)
        {
            try
            {
                var groupOrders = getGroupOrders(account, orderId);
                groupOrders.Remove(orderId);
                foreach (var id in groupOrders)
                {
                    var orderIndex = account.getOrderIndex(id);
                    if (orderIndex >= 0)
                    {
                        if (account.Orders[orderIndex].Status != "CANCELLED")
						{
							cancelLocalOrder(account, orderIndex);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
            }
            saveLocalOrdersDetails();
        }

        /// <summary>
        /// Releases the exit orders of an executed entry. The trailing stop child is placed first.
        /// If no placement has succeeded yet, the stop child is placed; otherwise it is only marked
        /// OPEN, and the limit child follows the same rule. Example: a trailing stop placed
        /// successfully leaves the limit child marked OPEN, not placed.
        /// </summary>
        private void activateChildOrders(MibeVioAccount account, OrderWrapper orderWrapper)
        {
            try
            {
                var childOrders = account.Orders.Where(o => o.ParentOrderId == orderWrapper.OrderId).ToList();
                if (childOrders.Count == 0)
                {
                    return;
                }

                var success = false;
                var tsOrder = childOrders.FirstOrDefault(o => o.PriceType == "TRAILING_STOP_CNST");
                if (tsOrder != null)
                {
                    // Status is set to "NEW" before placing; addLocalOrder keeps a non-empty
                    // status, so a child routed locally stays "NEW".
                    tsOrder.Status = "NEW";
                    if (PlaceOrder(tsOrder, false).IsSuccess)
                    {
                        success = true;
                    }
                }

                var stopOrder = childOrders.FirstOrDefault(o => o.PriceType == "STOP");
                if (stopOrder != null)
                {
                    var index = account.getOrderIndex(stopOrder.OrderId);
                    if (success)
                    {
                        account.Orders[index].Status = "OPEN";
                        _onOrderAction("OPEN", account.Orders[index]);
                    }
                    else
                    {
                        stopOrder.Status = "NEW";
                        if (PlaceOrder(stopOrder, false).IsSuccess)
                        {
                            success = true;
                        }
                    }
                }

                var limitOrder = childOrders.FirstOrDefault(o => o.PriceType == "LIMIT");
                if (limitOrder != null)
                {
                    var index = account.getOrderIndex(limitOrder.OrderId);
                    if (success)
                    {
                        account.Orders[index].Status = "OPEN";
                        _onOrderAction("OPEN", account.Orders[index]);
                    }
                    else
                    {
                        limitOrder.Status = "NEW";
                        if (PlaceOrder(limitOrder, false).IsSuccess)
                        {
                            success = true;
                        }
                    }
                }

                // A market child marked as a time stop is never placed here, only marked OPEN and
                // announced.
                var timeStopOrder = childOrders.FirstOrDefault(o => o.PriceType == "MARKET" && o.IsTimeStop());
                if (timeStopOrder != null)
                {
                    var index = account.getOrderIndex(timeStopOrder.OrderId);
                    account.Orders[index].Status = "OPEN";
                    _onOrderAction("OPEN", account.Orders[index]);
                }
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
            }
            saveLocalOrdersDetails();
        }

        /// <summary>
        /// Returns the order's id first, then either its live children when it has no OCA group, or
        /// its live OCA siblings with the same group and action. An unknown id returns just itself.
        /// Example: entry E with live children S and L gives E, S, L.
        /// </summary>
        private List<string> getGroupOrders(MibeVioAccount account, string orderId)
        {
            var ret = new List<string>();

            ret.Add(orderId);
            var order = account.getOrder(orderId);
            if (order != null)
            {
                // The OCA branch excludes the order itself, so its id appears only once in the
                // result.
                if (string.IsNullOrEmpty(order.OcaGroup))
                {
                    // child orders
                    ret.AddRange(account.Orders.Where(o => o.Status != "CANCELLED" && o.Status != "EXECUTED" && o.ParentOrderId == orderId).Select(o => o.OrderId).ToList());
                }
                else
                {
                    // oca orders
                    ret.AddRange(account.Orders.Where(o => o.OrderId != orderId && o.Status != "CANCELLED" && o.Status != "EXECUTED" && o.OcaGroup == order.OcaGroup && o.OrderAction == order.OrderAction).Select(o => o.OrderId).ToList());
                }
            }
            return ret;
        }

        private List<string> getExitOrders(MibeVioAccount account, string symbol, string action)
        {
            var ret = new List<string>();

            // Includes local and broker orders alike, and any live order with a matching symbol
            // and action, whatever its price type.
            ret.AddRange(account.Orders.Where(o => o.Status != "CANCELLED" && o.Status != "EXECUTED"  && o.Symbol == symbol && o.OrderAction == action).Select(o => o.OrderId).ToList());
            return ret;
        }

        /// <summary>
        /// Finds an OPEN broker STOP, LIMIT or STOP_LIMIT order with the same symbol, action and
        /// quantity as the given order. The given id must be in the account, because the lookup
        /// reads its fields.
        /// </summary>
        private OrderWrapper getMibeVioGroupOrder(MibeVioAccount account, string orderId)
        {
            var order = account.getOrder(orderId);
            return account.Orders.FirstOrDefault(o => o.Status == "OPEN" && !o.IsLocalOrder() && (o.PriceType == "STOP" || o.PriceType == "LIMIT" || o.PriceType == "STOP_LIMIT")
                && o.Symbol == order.Symbol && o.OrderAction == order.OrderAction && o.OrderedQuantity == order.OrderedQuantity);
        }

        /// <summary>
        /// Each pass waits up to 2 s for a quote, then under _ordersLocker walks a copy of each
        /// account's orders. GTD orders past GoodUntilDateTime are cancelled, MARKET orders past
        /// GoodAtDateTime fire, and FLAG orders fire when the quote meets their price. Without a
        /// quote the time checks still run every 2 s.
        /// </summary>
        private void executionWorker(object state)
        {
            while (_running)
            {
                try
                {
                    _bcqQuotes.TryTake(out var quote, 2000);
                    lock (_ordersLocker)
                    {
                        foreach (var account in _mibeVioAccounts)
                        {
                            // ToList makes a copy, so orders added or converted by PlaceOrder
                            // during the pass do not break the enumeration.
                            foreach (var order in account.Orders.ToList())
                            {
                                var trigger = false;
                                if (order.Status == "OPEN")
                                {
                                    // If GoodUntilDateTime is null the lifted comparison is false,
                                    // so a GTD order without an end time is never expired here.
                                    if (order.LocalOrderTriggerType == LocalOrderType.GTD && (DateTime.Now.ToLocalTime() > order.GoodUntilDateTime))
                                    {
                                        logit(LogType.Info, getApiLogHeader("Execution Worker: Cancel Expired Order " + order.OrderId));
                                        cancelOrder(account, order.OrderId, order.Symbol);
                                        continue;
                                    }
                                }

                                if (order.Status == "OPEN")
                                {
                                    if (order.LocalOrderTriggerType == LocalOrderType.MARKET)
                                    {
                                        var diff = DateTime.Now.ToLocalTime();
                                        // A null GoodAtDateTime makes this comparison false, so
                                        // such a MARKET order never fires.
                                        if (diff > order.GoodAtDateTime)
                                        {
                                            trigger = true;
                                            // Clearing the time, the trigger type and OPEN status
                                            // before sending keeps the next pass from firing it
                                            // again. It also makes PlaceOrder send it to the
                                            // broker instead of keeping it local, and stops
                                            // saveLocalOrdersDetails from persisting it.
                                            order.GoodAtDateTime = null;
                                            order.Status = "WORKING";
                                            order.LocalOrderTriggerType = null;
                                        }
                                    }
                                }

                                if (quote != null)
                                {
                                    if (order.Status == "OPEN")
                                    {
                                        // Only FLAG orders on the quote's symbol are tested, and
                                        // only against this one quote.
                                        if (order.LocalOrderTriggerType == LocalOrderType.FLAG && order.Symbol == quote.Product.symbol)
                                        {
                                            trigger = isOrderTriggered(order, quote);
                                        }
                                    }
                                }

                                if (trigger)
                                {
                                    logit(LogType.Info, getApiLogHeader($"Execution Worker: Trigger Order {order.OrderId} @ {quote?.Intraday.lastTrade}", scrubObject(order)));
                                    var groupOrder = getMibeVioGroupOrder(account, order.OrderId);
                                    // Turning the order into a market order with no prices makes
                                    // stopOrLimitExists false, so PlaceOrder sends it to the
                                    // broker. When a matching broker order exists, that order is
                                    // changed to market instead.
                                    order.PriceType = "MARKET";
                                    order.StopPrice = null;
                                    order.LimitPrice = null;
                                    if (groupOrder != null)
                                    {
                                        ModifyOrReplaceOrder(groupOrder.OrderId, order, false);
                                    }
                                    else
                                    {
                                        PlaceOrder(order, false);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logit(LogType.Error, getApiLogHeader("Exception"), e);
                }
            }
        }

        /// <summary>
        /// BUY and BUY_TO_COVER fire a LIMIT when the last trade is at or below the limit and a
        /// STOP at or above the stop; SELL and SELL_SHORT are the reverse. Example: SELL STOP at
        /// 50.00 with a last trade of 49.95 fires. A null price makes the comparison false.
        /// </summary>
        private bool isOrderTriggered(OrderWrapper order, QuoteData quote)
        {
            var triggered = false;

            switch (order.OrderAction)
            {
                case "BUY":
                case "BUY_TO_COVER":
                    switch (order.PriceType)
                    {
                        case "LIMIT":
                            if (quote.Intraday.lastTrade <= order.LimitPrice)
                            {
                                triggered = true;
                            }
                            break;
                        case "STOP":
                            if (quote.Intraday.lastTrade >= order.StopPrice)
                            {
                                triggered = true;
                            }
                            break;
                    }
                    break;
                case "SELL":
                case "SELL_SHORT":
                    switch (order.PriceType)
                    {
                        case "LIMIT":
                            if (quote.Intraday.lastTrade >= order.LimitPrice)
                            {
                                triggered = true;
                            }
                            break;
                        case "STOP":
                            if (quote.Intraday.lastTrade <= order.StopPrice)
                            {
                                triggered = true;
                            }
                            break;
                    }
                    break;
            }

            return triggered;
        }

        /// <summary>
        /// Writes every order with a trigger type that is not CANCELLED or EXECUTED, across loaded
        /// accounts, to settings as JSON without nulls. The whole stored value is replaced, so
        /// records of accounts not loaded are lost. REJECTED and EXPIRED records are kept here and
        /// filtered out on reload.
        /// </summary>
        private void saveLocalOrdersDetails()
        {
            try
            {
                var localOrders = new List<OrderWrapper>();
                foreach (var account in _mibeVioAccounts)
                {
                    foreach (var order in account.Orders)
                    {
                        if (order.LocalOrderTriggerType != null && order.Status != "CANCELLED" && order.Status != "EXECUTED")
                        {
                            localOrders.Add(order);
                        }
                    }
                }

                Properties.Settings.Default.localOrders = JsonConvert.SerializeObject(localOrders, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                Properties.Settings.Default.Save();
            }
            catch (Exception e)
            {
                logit(LogType.Error, getApiLogHeader("Exception"), e);
            }
        }

        #region settings
        public void SaveLinkedAccountsSettings(List<string> linkedAccounts)
        {
            // Stored as one comma-joined string; GetLinkedAccountsSettings splits it back.
            Properties.Settings.Default.linkedAccounts = string.Join(",", linkedAccounts);
            Properties.Settings.Default.Save();
        }

        public List<string> GetLinkedAccountsSettings()
        {
            // Empty entries are removed, so an empty setting gives an empty list and
            // GetUserPortfolio falls back to linking every account.
            return Properties.Settings.Default.linkedAccounts.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public MibeVioApi OnSettings(Action onSettings)
        {
            _onSettings = onSettings;
            return this;
        }
        #endregion

        /// <summary>
        /// DTDs are prohibited and no resolver is set, so a body with a DOCTYPE throws; the callers
        /// in SendRequest catch that and fall back to the raw text.
        /// </summary>
        private static T XmlDeserialize<T>(string xml)
        {
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(T));
            using (var sr = new StringReader(xml))
            using (var reader = XmlReader.Create(sr, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                return (T)serializer.Deserialize(reader);
            }
        }

        private object scrubObject(dynamic o)
        {
            // Serializing and reparsing turns the object into a detached JSON tree without null
            // fields, so the logged data does not change if the order is modified later.
            return JsonConvert.DeserializeObject<object>(JsonConvert.SerializeObject(o, Newtonsoft.Json.Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        private LogHeader getApiLogHeader(string message, dynamic data = null)
        {
            // Marks entries written by this class with the location "Api"; getInterfaceLogHeader
            // uses "Interface" for callers.
            return getLogHeader(message, data, "Api");
        }

        private LogHeader getLogHeader(string message, dynamic data, string location)
        {
            // Every header carries the user name, version and per-instance session id, so entries
            // from different runs can be told apart.
            return new LogHeader
            {
                userName = _userName,
                version = _version,
                broker = "MibeVio",
                sessionId = _sessionId,
                location = location,
                message = message,
                data = data
            };
        }

        public LogHeader getInterfaceLogHeader(string message, dynamic data = null)
        {
            return getLogHeader(message, data, "Interface");
        }

        public string NextSessionId()
        {
            // Persisted and saved on every call, so ids keep increasing across restarts.
            Properties.Settings.Default.sessionId++;
            Properties.Settings.Default.Save();
            return Properties.Settings.Default.sessionId.ToString();
        }

        /// <summary>
        /// Each level writes at most 50 messages per MibeVioApi instance, after which that level
        /// goes quiet. The count keeps growing past the limit. Debug is counted but never written.
        /// </summary>
        private void logit(LogType logType, object message, Exception exception = null)
        {
            try
            {
                // The count goes up before the check, so the 50th message at a level is written
                // and the 51st is the first dropped.
                _loggingQuotas[logType].Count++;
                if (_loggingQuotas[logType].Count > _loggingQuotas[logType].Max)
                {
                    return;
                }

                switch (logType)
                {
                    case LogType.Info: log.Info(message); break;
                    case LogType.Warn: log.Warn(message); break;
                    case LogType.Error: log.Error(message, exception); break;
                }
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// Per-level counter for logit; Max is fixed by the constructor, and Count only grows.
        /// </summary>
        private class LoggingQuota
        {
            public LoggingQuota(int max)
            {
                Max = max;
            }

            public int Max { get; }
            public int Count { get; set; }
        }
    }

}
