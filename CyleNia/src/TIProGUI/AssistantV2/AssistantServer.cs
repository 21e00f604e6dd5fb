using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.AIAssistant;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// A failure that still carries what the server actually said, so the overlay can explain it
    /// instead of printing a generic "try again".
    /// </summary>
    public sealed class AssistantServerException : Exception
    {
        public int StatusCode { get; }
        public string Body { get; }

        public AssistantServerException(int statusCode, string body, string message = null)
            : base(message ?? "The assistant service answered HTTP " + statusCode)
        {
            StatusCode = statusCode;
            // Body is never null, so callers can test its length without checking.
            Body = body ?? "";
        }
    }

    /// <summary>
    /// What the overlay is allowed to say about a failure. A timeout has nothing to do with an
    /// unreachable service, and a rejected sign-in should not look like either.
    /// </summary>
    public static class AssistantErrors
    {
        public const string CutOff = "The answer was cut off before it was finished. Try asking again.";

        /// <summary>
        /// Status 0 marks a failure raised locally, whose own message is already written for the
        /// user and is shown as is.
        /// </summary>
        public static string Explain(Exception error)
        {
            if (error is AssistantServerException server)
            {
                switch (server.StatusCode)
                {
                    case 401:
                    case 403:
                        return "The assistant would not accept your sign-in (HTTP " + server.StatusCode
                               + "). Close and reopen TI Pro's login, then ask again.";
                    case 404:
                        return "The assistant service was not found at this address (HTTP 404).";
                    case 408:
                    case 504:
                        return "The assistant took too long to answer (HTTP " + server.StatusCode + "). Try again.";
                    case 429:
                        return "Too many questions at once (HTTP 429). Wait a moment, then ask again.";
                    case 0:
                        return server.Message;
                    default:
                        // Server-side errors never show the body; only other 4xx statuses do,
                        // through Detail.
                        if (server.StatusCode >= 500)
                            return "The assistant service had a problem (HTTP " + server.StatusCode + "). Try again in a moment.";
                        {
                            string detail = Detail(server.Body);
                            return "The assistant could not answer (HTTP " + server.StatusCode + ")" + (detail.Length > 0 ? ": " + detail : ".");
                        }
                }
            }
            // Transport failures are checked only after server answers, since those carry a status
            // worth naming.
            if (error is HttpRequestException || error is WebException || error is IOException)
                return "The assistant could not be reached. Check your connection, then ask again.";
            return "The assistant could not answer: " + error.Message;
        }

        /// <summary>
        /// The part of a server error body worth showing.
        /// </summary>
        public static string Detail(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return "";
            string text = body.Trim();
            try
            {
                Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.Parse(text);
                // The first known key that is present wins, even if it is not a string; then the
                // raw text is kept.
                Newtonsoft.Json.Linq.JToken message = json["error"] ?? json["Error"] ?? json["message"] ?? json["Message"] ?? json["title"];
                if (message != null && message.Type == Newtonsoft.Json.Linq.JTokenType.String) text = (string)message;
            }
            catch (Newtonsoft.Json.JsonException) { }
            int newline = text.IndexOfAny(new[] { '\r', '\n' });
            if (newline >= 0) text = text.Substring(0, newline);
            // Keeps the first line only, capped at 160 characters: 157 plus "...".
            return text.Length > 160 ? text.Substring(0, 157) + "..." : text;
        }
    }

    /// <summary>
    /// One bearer token per service. The assistant normally lives on the same host as the rest of
    /// TI Pro and reuses that login; a separate host gets a login of its own.
    /// </summary>
    public sealed class AssistantTokens : IAssistantTokens
    {
        private readonly Func<string> _apiBase;
        private readonly object _lock = new object();
        private readonly System.Collections.Generic.Dictionary<string, Held> _hosts =
            new System.Collections.Generic.Dictionary<string, Held>(StringComparer.OrdinalIgnoreCase);

        public AssistantTokens(Func<string> apiBase = null)
        {
            _apiBase = apiBase ?? SettingsApiBase;
        }

        /// <summary>
        /// The API host from settings.xml, without leaning on the caller's working directory.
        /// </summary>
        public static string SettingsApiBase()
        {
            return CyleNia.XML.XmlHelper.Text(
                CyleNia.XML.XmlHelper.Node(CyleNia.XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "API"), "BASE_URL"),
                "https://api.vendor.example");
        }

        public string Get(string host, bool renew)
        {
            // On the shared host the token comes from the TI Pro session, not from the cache
            // below, so both always use the same login.
            if (AssistantEndpoint.SameHost(host, _apiBase()))
            {
                // Shared login. Let TI Pro refresh when recently used, and never let the assistant reuse
                // a stale token after TI Pro has already signed in again underneath it.
                if (renew) return AIAssistantAuth.GetJwt();
                return AIAssistantAuth.EnsureToken() ? TIUserSession.TokenNew : null;
            }

            // Hosts are cached case-insensitively after normalizing; a host that cannot be
            // normalized shares the empty key.
            string key = AssistantEndpoint.NormalizeHost(host) ?? "";
            // The lock covers the login call, so two questions to a new host result in one sign-in
            // rather than two racing ones.
            lock (_lock)
            {
                // When renewing, the cached entry is skipped even if it has not expired, because
                // the server has just rejected it.
                if (!renew && _hosts.TryGetValue(key, out Held held) && DateTime.UtcNow < held.ExpiresUtc)
                    return held.Token;

                held = Login(key);
                _hosts[key] = held;
                return held.Token;
            }
        }

        private static Held Login(string host)
        {
            if (string.IsNullOrEmpty(TIUserSession.UserName) || string.IsNullOrEmpty(TIUserSession.Password))
                throw new AssistantServerException(0, "", "There is no TI Pro login to ask the assistant with. Sign in to TI Pro, then try again.");
            // Refuses to send the password to a host that IsSafeForPassword does not accept,
            // before anything goes on the wire.
            if (!AssistantEndpoint.IsSafeForPassword(host))
                throw new AssistantServerException(0, "", "The assistant's host (AI_ASSISTANT / DATA_HOST) is not an https address, so TI Pro will not send your password to it. Use an https address.");

            var body = new Newtonsoft.Json.Linq.JObject
            {
                ["username"] = TIUserSession.UserName,
                ["password"] = TIUserSession.Password,
                ["platformId"] = 1,
            };
            using (StringContent content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body, Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = LoginClient.PostAsync(AssistantEndpoint.LoginUrl(host), content).GetAwaiter().GetResult())
            {
                string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                    throw new AssistantServerException((int)response.StatusCode, text);

                var json = Newtonsoft.Json.Linq.JObject.Parse(text);
                string token = (string)json["access_token"];
                if (string.IsNullOrEmpty(token))
                    throw new AssistantServerException(0, text, "The assistant's login gave no token.");

                int seconds = json["expires_in"] != null && json["expires_in"].Type == Newtonsoft.Json.Linq.JTokenType.Integer ? (int)json["expires_in"] : 3600;
                // Expires 60 seconds early so a token is not sent right as it lapses; expires_in
                // of 3600 gives 3540 seconds, and anything of 60 or less means it is renewed on
                // the next call.
                return new Held { Token = token, ExpiresUtc = DateTime.UtcNow.AddSeconds(Math.Max(0, seconds - 60)) };
            }
        }

        /// <summary>
        /// Separate from the streaming client so a login has its own 30-second limit; the streaming
        /// client has none.
        /// </summary>
        private static readonly HttpClient LoginClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        private sealed class Held
        {
            public string Token;
            public DateTime ExpiresUtc;
        }
    }

    /// <summary>
    /// Talks to the assistant's streaming HTTP endpoint.
    /// </summary>
    public sealed class HttpAssistantServer : IAssistantServer
    {
        // Dedicated client: several questions may be asked while another answer is still
        // streaming, so the process-wide HttpClient's connection cap would throttle the overlay.
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>How long a connection may go without producing a byte of body.</summary>
        public static TimeSpan IdleTimeout = TimeSpan.FromSeconds(90);
        public static TimeSpan HeaderTimeout = TimeSpan.FromSeconds(30);
        public static TimeSpan TokenTimeout = TimeSpan.FromSeconds(25);

        public const int ConnectionLimit = 8;

        private readonly Func<string> _host;
        private readonly Func<string, bool, string> _token;

        public HttpAssistantServer(Func<string> host = null, Func<string, bool, string> token = null)
        {
            _host = host ?? SettingsHost;
            _token = token ?? new AssistantTokens().Get;
        }

        /// <summary>The host the assistant lives on, from settings.xml.</summary>
        public static string SettingsHost()
        {
            return AssistantEndpoint.ChooseHost(
                CyleNia.XML.XmlHelper.Text(
                    CyleNia.XML.XmlHelper.Node(CyleNia.XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "AI_ASSISTANT"), "DATA_HOST"), ""),
                AssistantTokens.SettingsApiBase());
        }

        /// <summary>
        /// Only the first 401 leads to a fresh token and a second try; a 401 on the retry falls
        /// through and is raised as an error.
        /// </summary>
        public async Task StreamAsync(AssistantRequest request, Action<AssistantEvent> onEvent, CancellationToken cancel)
        {
            string host = _host();
            string url = AssistantEndpoint.StreamUrl(host);
            string json = request.ToJson();
            AllowConnections(url);

            string token = await TokenAsync(host, false, cancel).ConfigureAwait(false);
            for (int attempt = 0; ; attempt++)
            {
                // A new message is built for each attempt because an HttpRequestMessage cannot be
                // sent twice.
                using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    message.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    message.Headers.Accept.ParseAdd("text/event-stream");
                    if (!string.IsNullOrEmpty(token)) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    using (HttpResponseMessage response = await SendWithinAsync(message, cancel).ConfigureAwait(false))
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                        {
                            token = await TokenAsync(host, true, cancel).ConfigureAwait(false);
                            continue;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            string body = await ErrorBodyAsync(response).ConfigureAwait(false);
                            throw new AssistantServerException((int)response.StatusCode, body);
                        }

                        using (Stream stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        {
                            await ReadEvents(stream, onEvent, cancel).ConfigureAwait(false);
                            // Returns only after the body has been read to its end or to a Done or
                            // Error event.
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// SendAsync only returns once the response HEADERS arrive, so a server that never writes a
        /// status line would ignore the caller's timeout entirely. The stall watchdog could not help
        /// either: it is armed after this returns.
        /// </summary>
        private static async Task<HttpResponseMessage> SendWithinAsync(HttpRequestMessage message, CancellationToken cancel)
        {
            using (CancellationTokenSource limit = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                limit.CancelAfter(HeaderTimeout);
                try
                {
                    return await Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, limit.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancel.IsCancellationRequested)
                {
                    throw new AssistantServerException(0, "", TookTooLong);
                }
            }
        }

        private async Task<string> TokenAsync(string host, bool renew, CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            // Run on the thread pool because the token source blocks on network sign-in, and a
            // blocked call could not honour cancellation or the timeout.
            Task<string> fetch = Task.Run(() => _token(host, renew));
            using (CancellationTokenSource stopWaiting = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                Task done = await Task.WhenAny(fetch, Task.Delay(TokenTimeout, stopWaiting.Token)).ConfigureAwait(false);
                // Stops the pending delay so it does not outlive the wait.
                stopWaiting.Cancel();
                if (done == fetch) return await fetch.ConfigureAwait(false);
            }
            // The sign-in may still answer later; its result and any error go nowhere.
            Forget(fetch);
            // The caller's cancel takes priority over the sign-in timeout message.
            cancel.ThrowIfCancellationRequested();
            throw new AssistantServerException(0, "", SignInTookTooLong);
        }

        /// <summary>
        /// Lets a task that cannot be stopped finish and be awaited by nobody, so a late failure
        /// is not reported as one nobody observed.
        /// </summary>
        private static void Forget(Task task)
        {
            // Reading Exception marks the fault as observed so it is not reported as unobserved.
            task.ContinueWith(t => { _ = t.Exception; }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
        }

        private static async Task<string> ErrorBodyAsync(HttpResponseMessage response)
        {
            Task<string> reading = response.Content.ReadAsStringAsync();
            if (await Task.WhenAny(reading, Task.Delay(ErrorBodyTimeout)).ConfigureAwait(false) == reading)
                return await reading.ConfigureAwait(false);
            // A server that sends the status line and then stalls must not strand the overlay on an
            // answer that will never finish. Disposing the response tears the connection down.
            Forget(reading);
            return "";
        }

        public static TimeSpan ErrorBodyTimeout = TimeSpan.FromSeconds(5);

        /// <summary>Shown when the server starts no response: usually a gateway that is
        /// holding the request, and where a retry goes to the same place.</summary>
        public const string TookTooLong = "The assistant did not start answering in time. Try again.";

        /// <summary>Shown when signing in to the assistant never answers. This is separate from the
        /// server having been asked, so it should not read as one.</summary>
        public const string SignInTookTooLong = "Signing in to the assistant took too long. Try again.";

        /// <summary>
        /// Lets several answers stream at once. The runtime defaults a host to two connections,
        /// which would leave a third question stuck behind the first two.
        /// </summary>
        private static void AllowConnections(string url)
        {
            try
            {
                ServicePoint point = ServicePointManager.FindServicePoint(new Uri(url));
                // Only raises the limit; a higher limit set elsewhere is left alone. Failing to
                // find the service point is ignored, because it only affects concurrency.
                if (point.ConnectionLimit < ConnectionLimit) point.ConnectionLimit = ConnectionLimit;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Feeds a response body to the SSE parser until the server says it is done. An idle
        /// watchdog turns a stalled connection into an error instead of leaving the stream open
        /// forever.
        /// </summary>
        public static async Task ReadEvents(Stream stream, Action<AssistantEvent> onEvent, CancellationToken cancel)
        {
            bool finished = false;
            SseParser parser = new SseParser(message =>
            {
                // Once Done or Error has arrived, any later messages in the same buffer are
                // dropped.
                if (finished) return;
                AssistantEvent assistantEvent = AssistantEventReader.Read(message);
                if (assistantEvent is null) return;
                onEvent(assistantEvent);
                if (assistantEvent.Kind == AssistantEventKind.Done || assistantEvent.Kind == AssistantEventKind.Error)
                    finished = true;
            });

            // Decode as I go. Converting each read to a string would split a multi-byte character
            // that happens to land on a buffer boundary and corrupt it.
            Decoder decoder = Encoding.UTF8.GetDecoder();
            byte[] bytes = new byte[4096];
            // Sized for the worst case, so one read of 4096 bytes always fits in the char buffer.
            char[] chars = new char[Encoding.UTF8.GetMaxCharCount(bytes.Length)];
            while (!finished)
            {
                int read;
                using (CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                using (CancellationTokenRegistration watchdog = idle.Token.Register(() =>
                {
                    // The stream does not observe the token while it is blocked, so disposing the
                    // response is what actually tears the connection down.
                    try { stream.Dispose(); } catch (Exception) { }
                }))
                {
                    // The watchdog is re-armed for each read, so the 90 seconds limits silence
                    // between chunks, not the length of the whole answer.
                    idle.CancelAfter(IdleTimeout);
                    try
                    {
                        read = await stream.ReadAsync(bytes, 0, bytes.Length, idle.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is OperationCanceledException || ex is ObjectDisposedException || ex is IOException || ex is WebException)
                    {
                        // The caller's cancel is checked first, so a user's stop never reads as a
                        // stall.
                        if (cancel.IsCancellationRequested) throw new OperationCanceledException(cancel);
                        if (idle.IsCancellationRequested)
                            throw new AssistantServerException(0, "", "The assistant stopped responding. Try again.");
                        throw;
                    }
                }

                // End of stream; leftover partial characters in the decoder are dropped.
                if (read == 0) break;
                int count = decoder.GetChars(bytes, 0, read, chars, 0);
                parser.Feed(new string(chars, 0, count));
            }

            if (!finished)
            {
                // Flushes an event that the server did not end with a blank line, which may still
                // be the Done.
                parser.Finish();
                // A stream that ends without a Done or Error was cut off. Say so, rather than
                // leaving a half-finished answer looking complete.
                if (!finished) throw new AssistantServerException(0, "", AssistantErrors.CutOff);
            }
        }

        /// <summary>
        /// Sends a vote on a message. No answer means the server has no feedback endpoint.
        /// </summary>
        public async Task SendFeedbackAsync(string requestId, string vote, string comment, CancellationToken cancel)
        {
            // A missing comment is sent as JSON null, and a blank one is treated as missing.
            string host = _host();
            string url = AssistantEndpoint.FeedbackUrl(host);

            var body = new Newtonsoft.Json.Linq.JObject
            {
                ["requestId"] = requestId,
                ["vote"] = vote,
                ["comment"] = string.IsNullOrWhiteSpace(comment) ? null : comment.Trim(),
            };

            AllowConnections(url);
            string token = await TokenAsync(host, false, cancel).ConfigureAwait(false);
            // Same single retry after a 401 as in StreamAsync.
            for (int attempt = 0; ; attempt++)
            {
                using (HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    message.Content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body, Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                    message.Headers.Accept.ParseAdd("application/json");
                    if (!string.IsNullOrEmpty(token)) message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                    using (HttpResponseMessage response = await SendWithinAsync(message, cancel).ConfigureAwait(false))
                    {
                        if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                        {
                            token = await TokenAsync(host, true, cancel).ConfigureAwait(false);
                            continue;
                        }
                        if (!response.IsSuccessStatusCode)
                        {
                            string failure = await ErrorBodyAsync(response).ConfigureAwait(false);
                            throw new AssistantServerException((int)response.StatusCode, failure);
                        }
                        return;
                    }
                }
            }
        }
    }
}
