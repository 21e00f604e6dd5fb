using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace BrokerInterfaceMibeVio.Api
{
    public enum MibeVioEnvironmet
    {
        PRODUCTION,
        SANDBOX
    }

    /// <summary>
    /// The OAuth 1.0a session with the broker (HMAC-SHA1 signatures). A saved access token is
    /// tried first through Renew; otherwise GetRequestToken gives the page where the user allows
    /// access and reads a verifier code, and Authorize trades that code for an access token.
    /// Every api request is then signed through SetAuthorizationHeaderContent.
    /// The host of each environment comes from the settings.
    /// </summary>
    public class MibeVioOAuthSession
    {
        private readonly string _consumerKey;
        private readonly string _consumerSecret;
        private readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private string _requestToken;
        private string _requestTokenSecret;

        public MibeVioOAuthSession(MibeVioEnvironmet environment, string consumerKey, string consumerSecret)
        {
            _consumerKey = consumerKey;
            _consumerSecret = consumerSecret;
            ApiHost = (environment == MibeVioEnvironmet.PRODUCTION
                ? Properties.Settings.Default.productionApiHost
                : Properties.Settings.Default.sandboxApiHost).TrimEnd('/');
        }

        public string ApiHost { get; }
        public string AccessToken { get; private set; }
        public string AccessTokenSecret { get; private set; }

        /// <summary>
        /// Reactivates a saved access token. False when none is saved or the broker refuses it.
        /// </summary>
        public bool Renew(string accessToken, string accessTokenSecret)
        {
            if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(accessTokenSecret))
            {
                return false;
            }
            var request = new HttpRequestMessage(HttpMethod.Get, ApiHost + "/oauth/renew_access_token");
            request.Headers.TryAddWithoutValidation("Authorization", authorizationHeader(request, accessToken, accessTokenSecret, null));
            var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }
            AccessToken = accessToken;
            AccessTokenSecret = accessTokenSecret;
            return true;
        }

        /// <summary>
        /// Gets a request token and returns the authorization page for it, which the caller opens
        /// in the browser.
        /// </summary>
        public string GetRequestToken()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, ApiHost + "/oauth/request_token");
            request.Headers.TryAddWithoutValidation("Authorization", authorizationHeader(request, null, null,
                new Dictionary<string, string> { { "oauth_callback", "oob" } }));
            var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
            var values = HttpUtility.ParseQueryString(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            if (!response.IsSuccessStatusCode || string.IsNullOrEmpty(values["oauth_token"]))
            {
                throw new Exception("Request token refused: " + (int)response.StatusCode);
            }
            _requestToken = values["oauth_token"];
            _requestTokenSecret = values["oauth_token_secret"];
            return string.Format("{0}/oauth/authorize?key={1}&token={2}", ApiHost, Uri.EscapeDataString(_consumerKey), Uri.EscapeDataString(_requestToken));
        }

        /// <summary>
        /// Trades the verifier code the user copied for an access token. False when the broker
        /// refuses the code.
        /// </summary>
        public bool Authorize(string verifierCode)
        {
            if (_requestToken == null)
            {
                return false;
            }
            var request = new HttpRequestMessage(HttpMethod.Get, ApiHost + "/oauth/access_token");
            request.Headers.TryAddWithoutValidation("Authorization", authorizationHeader(request, _requestToken, _requestTokenSecret,
                new Dictionary<string, string> { { "oauth_verifier", verifierCode } }));
            var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                return false;
            }
            var values = HttpUtility.ParseQueryString(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            if (string.IsNullOrEmpty(values["oauth_token"]))
            {
                return false;
            }
            AccessToken = values["oauth_token"];
            AccessTokenSecret = values["oauth_token_secret"];
            _requestToken = null;
            return true;
        }

        /// <summary>
        /// Signs an api request with the access token. Relative addresses are signed against
        /// ApiHost, the base address of the api's HttpClient.
        /// </summary>
        public void SetAuthorizationHeaderContent(HttpRequestMessage request)
        {
            request.Headers.Remove("Authorization");
            request.Headers.TryAddWithoutValidation("Authorization", authorizationHeader(request, AccessToken, AccessTokenSecret, null));
        }

        private string authorizationHeader(HttpRequestMessage request, string token, string tokenSecret, Dictionary<string, string> extra)
        {
            // Mono reads a relative address such as "/v1/accounts/list" as a file path, so any
            // address that is not http(s) is taken as relative to ApiHost.
            var uri = request.RequestUri.IsAbsoluteUri && !request.RequestUri.IsFile ? request.RequestUri : new Uri(ApiHost + request.RequestUri.OriginalString);
            var oauth = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                { "oauth_consumer_key", _consumerKey },
                { "oauth_nonce", Guid.NewGuid().ToString("N") },
                { "oauth_signature_method", "HMAC-SHA1" },
                { "oauth_timestamp", ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString() },
                { "oauth_version", "1.0" }
            };
            if (!string.IsNullOrEmpty(token))
            {
                oauth.Add("oauth_token", token);
            }
            foreach (var pair in extra ?? new Dictionary<string, string>())
            {
                oauth.Add(pair.Key, pair.Value);
            }
            oauth.Add("oauth_signature", Signature(request.Method.Method, uri, oauth, _consumerSecret, tokenSecret));
            return "OAuth " + string.Join(",", oauth.Select(p => string.Format("{0}=\"{1}\"", p.Key, Escape(p.Value))));
        }

        /// <summary>
        /// The OAuth 1.0a HMAC-SHA1 signature over method, address without query, and the sorted
        /// oauth and query parameters.
        /// </summary>
        public static string Signature(string method, Uri uri, IDictionary<string, string> oauthParameters, string consumerSecret, string tokenSecret)
        {
            var parameters = new List<KeyValuePair<string, string>>(oauthParameters.Where(p => p.Key != "oauth_signature"));
            var query = HttpUtility.ParseQueryString(uri.Query);
            foreach (string key in query.AllKeys.Where(k => k != null))
            {
                parameters.Add(new KeyValuePair<string, string>(key, query[key]));
            }
            var normalized = string.Join("&", parameters
                .Select(p => new KeyValuePair<string, string>(Escape(p.Key), Escape(p.Value)))
                .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            var baseUri = uri.GetLeftPart(UriPartial.Path);
            var baseString = method.ToUpperInvariant() + "&" + Escape(baseUri) + "&" + Escape(normalized);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Escape(consumerSecret ?? "") + "&" + Escape(tokenSecret ?? ""))))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }
        }

        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }
    }
}
