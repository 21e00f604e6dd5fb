// Stand-in for the MibeVio OAuth 1.0a provider (part of stubs/BrokerServer): it issues request
// tokens, shows the "allow access" page with a 5-character verifier code, trades a correct code
// for an access token, renews access tokens and checks the HMAC-SHA1 signature of every call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace BrokerServer
{
    public class OAuthProvider
    {
        private class Token
        {
            public string Secret;
            public string Verifier;
            public bool Access;
        }

        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _consumers = new Dictionary<string, string>();
        private readonly Dictionary<string, Token> _tokens = new Dictionary<string, Token>();
        private readonly Random _random = new Random();

        public void AddConsumer(string key, string secret)
        {
            lock (_lock) _consumers[key] = secret;
        }

        /// <summary>
        /// Reads the Authorization header and checks consumer, token (of the wanted kind) and
        /// signature. Gives the oauth parameters, or null with the problem named.
        /// </summary>
        public Dictionary<string, string> Check(Request request, bool? accessToken, out string problem)
        {
            problem = null;
            var oauth = parseHeader(request.Authorization);
            if (oauth == null || !oauth.ContainsKey("oauth_consumer_key") || !oauth.ContainsKey("oauth_signature"))
            {
                problem = "parameter_absent";
                return null;
            }
            lock (_lock)
            {
                string consumerSecret;
                if (!_consumers.TryGetValue(oauth["oauth_consumer_key"], out consumerSecret))
                {
                    problem = "consumer_key_rejected";
                    return null;
                }
                string tokenSecret = "";
                if (accessToken != null)
                {
                    Token token;
                    if (!oauth.ContainsKey("oauth_token") || !_tokens.TryGetValue(oauth["oauth_token"], out token) || token.Access != accessToken.Value)
                    {
                        problem = "token_rejected";
                        return null;
                    }
                    tokenSecret = token.Secret;
                }
                if (Signature(request.Method, request.Url, oauth, consumerSecret, tokenSecret) != oauth["oauth_signature"])
                {
                    problem = "signature_invalid";
                    return null;
                }
            }
            return oauth;
        }

        public string IssueRequestToken(out string secret)
        {
            lock (_lock)
            {
                var key = newId(24);
                secret = newId(24);
                _tokens[key] = new Token { Secret = secret };
                return key;
            }
        }

        /// <summary>
        /// The user allows access: the request token gets its verifier code.
        /// </summary>
        public string Allow(string requestToken)
        {
            lock (_lock)
            {
                Token token;
                if (requestToken == null || !_tokens.TryGetValue(requestToken, out token) || token.Access)
                {
                    return null;
                }
                token.Verifier = newId(5).ToUpperInvariant();
                return token.Verifier;
            }
        }

        /// <summary>
        /// Trades a request token with the right verifier for an access token, which uses the
        /// request token up. A wrong code is refused and the user may try again.
        /// </summary>
        public string IssueAccessToken(string requestToken, string verifier, out string secret)
        {
            secret = null;
            lock (_lock)
            {
                Token token;
                if (!_tokens.TryGetValue(requestToken, out token) || token.Access)
                {
                    return null;
                }
                if (token.Verifier == null || !string.Equals(token.Verifier, verifier, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                _tokens.Remove(requestToken);
                var key = newId(24);
                secret = newId(24);
                _tokens[key] = new Token { Secret = secret, Access = true };
                return key;
            }
        }

        private string newId(int length)
        {
            const string chars = "abcdefghijkmnpqrstuvwxyz23456789";
            lock (_random)
            {
                return new string(Enumerable.Range(0, length).Select(i => chars[_random.Next(chars.Length)]).ToArray());
            }
        }

        private static Dictionary<string, string> parseHeader(string header)
        {
            if (header == null || !header.StartsWith("OAuth "))
            {
                return null;
            }
            var result = new Dictionary<string, string>();
            foreach (var part in header.Substring(6).Split(','))
            {
                var eq = part.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                var key = part.Substring(0, eq).Trim();
                var value = part.Substring(eq + 1).Trim().Trim('"');
                result[Uri.UnescapeDataString(key)] = Uri.UnescapeDataString(value);
            }
            return result;
        }

        private static string Signature(string method, Uri uri, Dictionary<string, string> oauth, string consumerSecret, string tokenSecret)
        {
            var parameters = oauth.Where(p => p.Key != "oauth_signature" && p.Key != "realm").ToList();
            // Only query-string parameters join the header's oauth parameters here; OAuth 1.0a
            // also signs form-encoded request body parameters, and this method is given no body.
            var query = HttpUtility.ParseQueryString(uri.Query);
            foreach (string key in query.AllKeys.Where(k => k != null))
            {
                parameters.Add(new KeyValuePair<string, string>(key, query[key]));
            }
            var normalized = string.Join("&", parameters
                .Select(p => new KeyValuePair<string, string>(Uri.EscapeDataString(p.Key), Uri.EscapeDataString(p.Value ?? "")))
                .OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal)
                .Select(p => p.Key + "=" + p.Value));
            var baseString = method.ToUpperInvariant() + "&" + Uri.EscapeDataString(uri.GetLeftPart(UriPartial.Path)) + "&" + Uri.EscapeDataString(normalized);
            using (var hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Uri.EscapeDataString(consumerSecret) + "&" + Uri.EscapeDataString(tokenSecret ?? ""))))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(baseString)));
            }
        }
    }
}
