/*
 * Logs in with the session's credentials to get a bearer token, stores it with its expiry on the
 * user session, and builds the chat application's URL with that token and launch options in the
 * query string. EnsureToken reuses a still-valid session token and calls GetJwt only when the held
 * token is no longer valid. BrowserUrl does not log in itself; it reads whatever TokenNew holds.
 * ChatLaunch turns its settings into extra query parameters, which BuildUrl appends.
 */
using System;
using Newtonsoft.Json;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AIAssistant
{
    public static class AIAssistantAuth
    {
        public static string GetJwt()
        {
            try
            {
                string url = XmlHelper.Text(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "API"), "BASE_URL"),
                "https://api.cylenia.com") + XmlHelper.Text(XmlHelper.Node(XmlHelper.Node(
                GuiEnvironment.GlobalSettings, "API"), "AUTH"), "/data/v1/auth") + "/login";

                var requestBody = JsonConvert.SerializeObject(new LoginRequest() { Username = TIUserSession.UserName, Password = TIUserSession.Password });

                using (var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(20) })
                using (var content = new System.Net.Http.StringContent(requestBody, System.Text.Encoding.UTF8, "application/json"))
                {
                    // The async calls are waited on synchronously, so the calling thread blocks
                    // for up to the 20-second timeout.
                    var response = client.PostAsync(url, content).GetAwaiter().GetResult();
                    var responseBody = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    // The body is read first so the error message can include it; the throw lands
                    // in the catch below and becomes null.
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception($"Login failed. StatusCode: {(int)response.StatusCode} {response.ReasonPhrase}. " + $"Body: {responseBody}");
                    }

                    var tokenResponse = JsonConvert.DeserializeObject<LoginResponse>(responseBody);

                    // The stored expiry is 60 seconds earlier than the server's, so the token
                    // counts as expired a minute early; expires_in 3600 gives 3540 seconds, and
                    // anything up to 60 gives 0.
                    int effectiveSeconds = Math.Max(0, tokenResponse.ExpiresIn - 60);
                    TIUserSession.TokenNew = tokenResponse.AccessToken;
                    TIUserSession.TokenNewExpires = ServerFormats.Now.AddSeconds(effectiveSeconds);
                }

                return TIUserSession.TokenNew;
            }
            catch (Exception ex)
            {
                // Any failure, whether network, status or parsing, is logged and returned as null;
                // if it happens before the assignments above, the session keeps its earlier token.
                TILogger.Error(ex.Message, ex);
                return null;
            }
        }

        public static bool EnsureToken()
        {
            try
            {
                if (TIUserSession.TokenNewIsValid())
                {
                    return true;
                }

                // Reports success only when a fresh login returned a non-empty token.
                return !string.IsNullOrEmpty(GetJwt());
            }
            catch (Exception ex)
            {
                TILogger.Error(ex.Message, ex);
                return false;
            }
        }

        public static string BrowserUrl(ChatLaunch launch = null) => BuildUrl(XmlHelper.Text(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "AI_ASSISTANT"),
            "CHAT_APPLICATION"), "https://chat.cylenia.com"), TIUserSession.TokenNew, DateTime.UtcNow.Ticks, launch);

        public static string BuildUrl(string baseUrl, string accessToken, long cacheBuster, ChatLaunch launch = null)
        {
            var extra = new System.Collections.Generic.List<string>
            {
                "access_token=" + Uri.EscapeDataString(accessToken ?? ""),
                "v=" + cacheBuster.ToString(System.Globalization.CultureInfo.InvariantCulture),
            };
            if (launch != null)
                extra.AddRange(launch.Parameters());
            var extraQuery = string.Join("&", extra);

            try
            {
                var builder = new UriBuilder(baseUrl ?? "");
                var baseQuery = builder.Query.TrimStart('?');
                // An existing query on the base is kept, and the new parameters follow it.
                builder.Query = string.IsNullOrEmpty(baseQuery) ? extraQuery : baseQuery + "&" + extraQuery;
                return builder.Uri.AbsoluteUri;
            }
            catch (UriFormatException)
            {
                // If the base will not parse as a URI, the parameters are spliced in as text
                // before any fragment, so "chat#x" becomes "chat?access_token=...&v=...#x".
                var url = baseUrl ?? "";
                var fragmentIndex = url.IndexOf('#');
                var fragment = fragmentIndex < 0 ? "" : url.Substring(fragmentIndex);
                if (fragmentIndex >= 0)
                    url = url.Substring(0, fragmentIndex);
                return url + (url.Contains("?") ? "&" : "?") + extraQuery + fragment;
            }
        }

        /// <summary>
        /// Property names map to the snake_case JSON used by the login endpoint.
        /// </summary>
        private class LoginRequest
        {
            [JsonProperty("username")]
            public string Username { get; set; }

            [JsonProperty("password")]
            public string Password { get; set; }
        }

        private class LoginResponse
        {
            [JsonProperty("access_token")]
            public string AccessToken { get; set; }

            [JsonProperty("token_type")]
            public string TokenType { get; set; }

            [JsonProperty("expires_in")]
            public int ExpiresIn { get; set; }
        }
    }

    /// <summary>
    /// Full sends no extra parameters, while ForConfiguration sends all four.
    /// </summary>
    public sealed class ChatLaunch
    {
        public const int AlertsTopListAssistant = 1;

        /// <summary>`mode` value for alerts and top lists.</summary>
        public const string AlertsAndTopListsMode = "alertsAndTopLists";

        /// <summary>Sent as showSideBar=false when turned off.</summary>
        public bool ShowSideBar { get; set; } = true;

        /// <summary>Sent as marketSnapshot=false when turned off.</summary>
        public bool MarketSnapshot { get; set; } = true;

        public int? AiService { get;  set; }

        public string Mode { get; set; }

        public static ChatLaunch Full { get => new ChatLaunch(); }

        public static ChatLaunch ForConfiguration() =>
            new ChatLaunch
            {
                ShowSideBar = false,
                MarketSnapshot = false,
                AiService = AlertsTopListAssistant,
                Mode = AlertsAndTopListsMode,
            };

        /// <summary>
        /// A parameter is emitted only when its value differs from the default; an AiService of
        /// zero or less is omitted, and Mode is escaped.
        /// </summary>
        public System.Collections.Generic.IEnumerable<string> Parameters()
        {
            if (!ShowSideBar) yield return "showSideBar=false";
            if (!MarketSnapshot) yield return "marketSnapshot=false";
            if (AiService.HasValue && AiService.Value > 0)
                yield return "aiService=" + AiService.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(Mode))
                yield return "mode=" + Uri.EscapeDataString(Mode);
        }
    }
}
