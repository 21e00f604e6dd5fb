using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;

using CyleNia.MiscSupport;
using DalneVia.Clients.MarketData;
using DalneVia.Models;

namespace DalneVia.Clients.Brokerage
{
    /// <summary>
    /// The program's client of the broker-services endpoint, which trades a broker account (here
    /// Alpaca) for the user. Every call is an HTTP request to
    /// {endpoint}/brokerage/{broker}/{environment}/..., signed with the market-data access token
    /// and, when set, the TI-Target-Group header. Connect checks that the user has allowed the
    /// service to trade the account (and opens the page to allow it when not). Order and account
    /// events then come from a long-polled event stream and are handed to the two callbacks.
    /// </summary>
    public class BrokerClient
    {
        private const int EVENT_WAIT_SECONDS = 20;

        private readonly string _broker;
        private readonly string _serviceUri;
        private readonly string _targetGroup;
        private readonly string _userName;
        private readonly string _version;
        private readonly Action<AccountMessage> _onAccountMessage;
        private readonly Action<OrderMessage> _onOrderMessage;
        private readonly Action _onSettings;
        private readonly string _accessToken;
        private readonly HttpClient _httpClient;
        private readonly string _sessionId = Guid.NewGuid().ToString("N").Substring(0, 8);
        private string _environment;
        private CancellationTokenSource _streaming;
        private long _lastSequence;

        public BrokerClient(string broker, string serviceEndpoint, string targetGroup, string userName, string version,
            Action<AccountMessage> onAccountMessage, Action<OrderMessage> onOrderMessage, Action onSettings, string accessToken)
        {
            _broker = broker;
            // A bare host name means the public HTTPS service; a full address (as for a local
            // service) is used as it is.
            _serviceUri = (serviceEndpoint.Contains("://") ? serviceEndpoint : "https://" + serviceEndpoint).TrimEnd('/');
            _targetGroup = targetGroup;
            _userName = userName;
            _version = version;
            _onAccountMessage = onAccountMessage;
            _onOrderMessage = onOrderMessage;
            _onSettings = onSettings;
            _accessToken = accessToken;
            _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(EVENT_WAIT_SECONDS + 30) };
        }

        /// <summary>
        /// Set by the manager while a connect is in progress.
        /// </summary>
        public bool Connecting { get; set; }

        /// <summary>
        /// The broker's page for opening an account, as the service gave it at Connect.
        /// </summary>
        public string AccountSignupUrl { get; private set; }

        public bool IsStreaming
        {
            get { return _streaming != null && !_streaming.IsCancellationRequested; }
        }

        /// <summary>
        /// Checks, synchronously, that the user has allowed the service to trade the paper or
        /// live account. When not, the broker's authorization page (http or https only) is opened
        /// in the browser and false is returned; the user connects again once done.
        /// </summary>
        public bool Connect(bool paperTrading)
        {
            _environment = paperTrading ? "paper" : "live";
            var result = SendRequest<BrokerAuthorization>(HttpMethod.Get, "authorization").GetAwaiter().GetResult();
            if (result.Data == null)
            {
                return false;
            }

            AccountSignupUrl = result.Data.accountSignupUrl;
            if (result.Data.authorized)
            {
                return true;
            }

            Uri authorizationUri;
            if (Uri.TryCreate(result.Data.authorizationUrl, UriKind.Absolute, out authorizationUri) &&
                (authorizationUri.Scheme == Uri.UriSchemeHttps || authorizationUri.Scheme == Uri.UriSchemeHttp))
            {
                try
                {
                    Process.Start(authorizationUri.AbsoluteUri);
                }
                catch (Exception)
                {
                    // No browser to open it: the connect fails as while access is not yet allowed.
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the event stream: true once the service answers the first poll, after which the
        /// events are read in the background until Disconnect.
        /// </summary>
        public async Task<bool> ConnectStreaming()
        {
            var first = await SendRequest<List<BrokerStreamEvent>>(HttpMethod.Get, "events?after=0&wait=0");
            if (!first.IsSuccess)
            {
                return false;
            }
            // Events from before this session are not replayed; the portfolio load gives the state.
            _lastSequence = (first.Data ?? new List<BrokerStreamEvent>()).Select(e => e.sequence).DefaultIfEmpty(0).Max();
            _streaming = new CancellationTokenSource();
            var token = _streaming.Token;
            var _ = Task.Run(() => streamWorker(token));
            return true;
        }

        public void Disconnect()
        {
            _streaming?.Cancel();
        }

        public void SettingsClosed()
        {
        }

        /// <summary>
        /// The linked accounts with their orders and positions. NotFound means the user has no
        /// account of this kind at the broker.
        /// </summary>
        public Task<WebResult<IEnumerable<BrokerAccount>>> GetPortfolioLinkedAccounts()
        {
            return SendRequest<IEnumerable<BrokerAccount>>(HttpMethod.Get, "accounts");
        }

        public Task<WebResult<IEnumerable<BrokerOrder>>> PlaceOrders(BrokerOrderRequest brokerOrderRequest)
        {
            return SendRequest<IEnumerable<BrokerOrder>>(HttpMethod.Post, "orders", brokerOrderRequest);
        }

        public Task<WebResult<IEnumerable<BrokerOrder>>> ModifyOrders(BrokerOrderRequest brokerOrderRequest)
        {
            return SendRequest<IEnumerable<BrokerOrder>>(HttpMethod.Put, "orders", brokerOrderRequest);
        }

        public Task<WebResult<IEnumerable<BrokerOrder>>> CancelOrders(BrokerOrderRequest brokerOrderRequest)
        {
            return SendRequest<IEnumerable<BrokerOrder>>(HttpMethod.Post, "orders/cancel", brokerOrderRequest);
        }

        /// <summary>
        /// Withdraws the service's authorization to trade the account.
        /// </summary>
        public async Task RemoveToken()
        {
            await SendRequest<BrokerAuthorization>(HttpMethod.Delete, "authorization");
        }

        public LogHeader GetInterfaceLogHeader(string message, object data = null)
        {
            return new LogHeader
            {
                userName = _userName,
                version = _version,
                broker = _broker,
                sessionId = _sessionId,
                location = "Interface",
                message = message,
                data = data
            };
        }

        private async Task streamWorker(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                var result = await SendRequest<List<BrokerStreamEvent>>(HttpMethod.Get, "events?after=" + _lastSequence + "&wait=" + EVENT_WAIT_SECONDS);
                if (token.IsCancellationRequested)
                {
                    break;
                }
                if (!result.IsSuccess)
                {
                    // The service is away: wait a little and poll again from the same place.
                    try
                    {
                        await Task.Delay(2000, token);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                    continue;
                }

                foreach (var streamEvent in (result.Data ?? new List<BrokerStreamEvent>()).OrderBy(e => e.sequence))
                {
                    _lastSequence = Math.Max(_lastSequence, streamEvent.sequence);
                    try
                    {
                        if (streamEvent.type == "account" && streamEvent.accountMessage != null)
                        {
                            _onAccountMessage?.Invoke(streamEvent.accountMessage);
                        }
                        else if (streamEvent.type == "order" && streamEvent.orderMessage != null)
                        {
                            _onOrderMessage?.Invoke(streamEvent.orderMessage);
                        }
                    }
                    catch (Exception)
                    {
                        // A failing handler must not end the stream.
                    }
                }
            }
        }

        private async Task<WebResult<T>> SendRequest<T>(HttpMethod method, string path, object body = null)
        {
            var result = new WebResult<T>();
            try
            {
                var request = new HttpRequestMessage(method, string.Format("{0}/brokerage/{1}/{2}/{3}",
                    _serviceUri, Uri.EscapeDataString(_broker.ToLowerInvariant()), _environment, path));
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken ?? "");
                if (!string.IsNullOrEmpty(_targetGroup))
                {
                    request.Headers.Add("TI-Target-Group", _targetGroup);
                }
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");
                }

                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);
                var content = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                result.StatusCode = response.StatusCode;
                if (response.IsSuccessStatusCode)
                {
                    result.Data = JsonConvert.DeserializeObject<T>(content);
                }
                else
                {
                    result.Message = content;
                }
            }
            catch (Exception e)
            {
                result.StatusCode = HttpStatusCode.InternalServerError;
                result.Message = e.Message;
            }
            return result;
        }
    }
}
