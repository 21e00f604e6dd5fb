using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CyleNia.RemoteLogging
{
    /// <summary>
    /// Holds entries in a bounded queue and posts them in batches, as a JSON array, to
    /// ApiBaseUrl/logs with the token source's bearer token. A background thread does the
    /// sending, so Enqueue never waits for the network.
    ///
    /// A request the service refuses with 401 is tried once more with a fresh token. Entries
    /// the service rejects otherwise (another 4xx) are counted and dropped; entries of a request
    /// that failed (no answer, 5xx, a token refused twice) go back to the queue for the next
    /// round.
    /// </summary>
    public sealed class LoggingClient
    {
        private const string LogsPath = "logs";
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

        private readonly LoggingClientOptions _options;
        private readonly Uri _endpoint;
        private readonly HttpClient _http;
        private readonly object _mutex = new object();
        private readonly LinkedList<Dictionary<string, object>> _queue = new LinkedList<Dictionary<string, object>>();
        private readonly Thread _thread;
        private readonly ManualResetEvent _wake = new ManualResetEvent(false);
        private readonly LoggingClientStats _stats = new LoggingClientStats();
        private int _inFlight;
        private volatile bool _stopping;

        public LoggingClient(LoggingClientOptions options)
        {
            if (null == options)
                throw new ArgumentNullException("options");
            if (string.IsNullOrWhiteSpace(options.ApiBaseUrl))
                throw new ArgumentException("ApiBaseUrl is required.", "options");
            _options = options;
            _endpoint = new Uri(new Uri(options.ApiBaseUrl.Trim().TrimEnd('/') + "/"), LogsPath);
            _http = new HttpClient { Timeout = RequestTimeout };
            _thread = new Thread(SendLoop) { IsBackground = true, Name = "Remote logging" };
            _thread.Start();
        }

        public bool IsEnabled(RemoteLogLevel level)
        {
            try
            {
                if (null != _options.EnabledProvider && !_options.EnabledProvider())
                    return false;
                RemoteLogLevel minimum = null == _options.MinimumLevelProvider
                    ? RemoteLogLevel.Information : _options.MinimumLevelProvider();
                return level >= minimum;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public LoggingClientStats GetStats()
        {
            lock (_mutex)
            {
                return new LoggingClientStats
                {
                    Enqueued = _stats.Enqueued,
                    Pending = _queue.Count + _inFlight,
                    Sent = _stats.Sent,
                    DroppedInvalid = _stats.DroppedInvalid,
                    DroppedOverflow = _stats.DroppedOverflow,
                    FailedRequests = _stats.FailedRequests,
                    RejectedByServer = _stats.RejectedByServer,
                    LastError = _stats.LastError,
                };
            }
        }

        /// <summary>
        /// Adds an entry. An entry without a message is counted as invalid and dropped.
        /// </summary>
        public void Enqueue(string source, RemoteLogLevel level, string message, Exception exception,
            object properties, string location, string correlationId)
        {
            if (_stopping)
                return;
            if (string.IsNullOrWhiteSpace(message))
            {
                lock (_mutex)
                    _stats.DroppedInvalid++;
                return;
            }
            Dictionary<string, object> entry = new Dictionary<string, object>
            {
                { "timestamp", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) },
                { "level", level.ToString() },
                { "source", string.IsNullOrEmpty(source) ? _options.DefaultSource : source },
                { "message", message },
                { "application", _options.ApplicationName },
                { "applicationVersion", _options.ApplicationVersion },
            };
            AddIfSet(entry, "exception", null == exception ? null : exception.ToString());
            AddIfSet(entry, "location", location);
            AddIfSet(entry, "correlationId", correlationId);
            try
            {
                if (null != _options.ConnectionTypeProvider)
                    AddIfSet(entry, "connectionType", _options.ConnectionTypeProvider());
            }
            catch (Exception)
            {
                // The entry goes without it.
            }
            Dictionary<string, object> scope = LogScope.Current();
            if (scope.Count > 0)
                entry["scope"] = scope;
            if (null != properties)
                entry["properties"] = properties;

            lock (_mutex)
            {
                if (_queue.Count + _inFlight >= _options.MaxPending)
                {
                    _stats.DroppedOverflow++;
                    return;
                }
                _queue.AddLast(entry);
                _stats.Enqueued++;
                if (_queue.Count >= _options.BatchSize)
                    _wake.Set();
            }
        }

        /// <summary>
        /// Waits until nothing is pending, at most timeout. True when everything was sent.
        /// </summary>
        public bool Flush(TimeSpan timeout)
        {
            DateTime giveUp = DateTime.UtcNow + timeout;
            while (true)
            {
                lock (_mutex)
                {
                    if (_queue.Count == 0 && _inFlight == 0)
                        return true;
                }
                if (DateTime.UtcNow >= giveUp)
                    return false;
                _wake.Set();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Flushes, then stops the sending thread. What is still pending afterwards is dropped.
        /// </summary>
        public bool Stop(TimeSpan timeout)
        {
            bool flushed = Flush(timeout);
            _stopping = true;
            _wake.Set();
            return flushed;
        }

        private static void AddIfSet(Dictionary<string, object> entry, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
                entry[name] = value;
        }

        private void SendLoop()
        {
            while (!_stopping)
            {
                _wake.WaitOne(_options.SendInterval);
                _wake.Reset();
                if (_stopping)
                    break;
                try
                {
                    while (!_stopping && SendOneBatch())
                    {
                    }
                }
                catch (Exception ex)
                {
                    Problem("Remote logging: sending failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends one batch. True when it went, so the next can follow at once.
        /// </summary>
        private bool SendOneBatch()
        {
            List<Dictionary<string, object>> batch = new List<Dictionary<string, object>>();
            lock (_mutex)
            {
                while (batch.Count < _options.BatchSize && _queue.Count > 0)
                {
                    batch.Add(_queue.First.Value);
                    _queue.RemoveFirst();
                }
                _inFlight = batch.Count;
            }
            if (batch.Count == 0)
                return false;

            bool sent = false;
            try
            {
                string body = new JavaScriptSerializer().Serialize(batch);
                HttpStatusCode? status = Post(body, false);
                if (status == HttpStatusCode.Unauthorized)
                    status = Post(body, true);

                lock (_mutex)
                {
                    if (null == status)
                    {
                        // No token or no answer: the entries wait for the next round.
                        Requeue(batch);
                    }
                    else if ((int)status.Value >= 200 && (int)status.Value < 300)
                    {
                        _stats.Sent += batch.Count;
                        sent = true;
                    }
                    else if (status == HttpStatusCode.Unauthorized)
                    {
                        // Even a fresh token was refused: the entries wait until a token is taken.
                        _stats.FailedRequests++;
                        _stats.LastError = "The service refused the token.";
                        Requeue(batch);
                    }
                    else if ((int)status.Value >= 400 && (int)status.Value < 500)
                    {
                        _stats.RejectedByServer += batch.Count;
                        _stats.LastError = "The service refused " + batch.Count + " entries: " + (int)status.Value + " " + status.Value;
                    }
                    else
                    {
                        _stats.FailedRequests++;
                        _stats.LastError = "The service answered " + (int)status.Value + " " + status.Value;
                        Requeue(batch);
                    }
                }
            }
            catch (Exception ex)
            {
                lock (_mutex)
                {
                    _stats.FailedRequests++;
                    _stats.LastError = ex.GetBaseException().Message;
                    Requeue(batch);
                }
                Problem("Remote logging: a request failed: " + ex.GetBaseException().Message);
            }
            finally
            {
                lock (_mutex)
                    _inFlight = 0;
            }
            return sent;
        }

        /// <summary>
        /// Puts a batch back at the front of the queue, in order. Called under _mutex.
        /// </summary>
        private void Requeue(List<Dictionary<string, object>> batch)
        {
            for (int i = batch.Count - 1; i >= 0; i--)
                _queue.AddFirst(batch[i]);
        }

        /// <summary>
        /// The status the service answered, or null when there is no token to send with.
        /// Throws when there is no answer.
        /// </summary>
        private HttpStatusCode? Post(string body, bool forceRefresh)
        {
            string token = null;
            if (null != _options.TokenSource)
            {
                token = _options.TokenSource.GetToken(forceRefresh);
                if (string.IsNullOrEmpty(token))
                    return null;
            }
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, _endpoint))
            {
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                if (null != token)
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using (HttpResponseMessage response = _http.SendAsync(request).GetAwaiter().GetResult())
                    return response.StatusCode;
            }
        }

        private void Problem(string text)
        {
            try
            {
                if (null != _options.Diagnostics)
                    _options.Diagnostics(text);
            }
            catch (Exception)
            {
                // Nowhere else to say it.
            }
        }
    }
}
