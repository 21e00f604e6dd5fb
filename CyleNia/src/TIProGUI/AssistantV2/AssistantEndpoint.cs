using System;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// Where the assistant is served from, the paths it answers on, and what the login
    /// token says about the trader.
    /// </summary>
    public static class AssistantEndpoint
    {
        public const string DefaultHost = "https://api.markets-assistant.example";
        public const string StreamPath = "/data/v1/chat/ask/stream";
        public const string FeedbackPath = "/data/v1/chat/feedback";
        public const string LoginPath = "/data/v1/auth/login";

        /// <summary>
        /// A host without surrounding blanks or trailing slashes, assuming https when no
        /// scheme is given. Null when nothing is left.
        /// </summary>
        public static string NormalizeHost(string host)
        {
            // Only trailing slashes are removed. A path after the host is kept, and the API paths
            // are appended after it.
            var trimmed = (host ?? "").Trim().TrimEnd('/');
            if (trimmed.Length == 0) return null;
            bool hasScheme = trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                          || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
            return hasScheme ? trimmed : "https://" + trimmed;
        }

        /// <summary>The configured data host, else the API's base address, else the default.</summary>
        public static string ChooseHost(string configuredDataHost, string apiBaseUrl) =>
            NormalizeHost(configuredDataHost) ?? NormalizeHost(apiBaseUrl) ?? DefaultHost;

        public static bool SameHost(string a, string b)
        {
            var left = NormalizeHost(a);
            var right = NormalizeHost(b);
            return left != null && right != null && string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A password goes only over https, or to this machine itself.</summary>
        public static bool IsSafeForPassword(string host)
        {
            var normalized = NormalizeHost(host);
            if (normalized == null || !Uri.TryCreate(normalized, UriKind.Absolute, out var uri)) return false;
            if (uri.Scheme == Uri.UriSchemeHttps) return true;
            // Plain http is allowed only for a loopback address or the name localhost.
            return uri.IsLoopback || string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank host gives a bare path, because a null host concatenates as empty.
        /// </summary>
        public static string StreamUrl(string host) => NormalizeHost(host) + StreamPath;

        public static string FeedbackUrl(string host) => NormalizeHost(host) + FeedbackPath;

        public static string LoginUrl(string host) => NormalizeHost(host) + LoginPath;

        /// <summary>The first word of the real name the token carries, or null.</summary>
        public static string FirstNameFromToken(string jwt)
        {
            var realName = ClaimFromToken(jwt, "real_name") ?? ClaimFromToken(jwt, "RealName");
            if (string.IsNullOrWhiteSpace(realName)) return null;
            var words = realName.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            return words.Length > 0 ? words[0] : null;
        }

        /// <summary>When the token expires, UTC, or null when it does not say.</summary>
        public static DateTime? ExpiryFromToken(string jwt)
        {
            var exp = ClaimFromToken(jwt, "exp");
            if (exp == null || !long.TryParse(exp, NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)) return null;
            // exp is Unix seconds. For example, 86400 is 1970-01-02 00:00 UTC. Fractional or
            // non-integer values read as no expiry.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }

        /// <summary>One claim out of the token's payload, read without checking the signature.</summary>
        private static string ClaimFromToken(string jwt, string claim)
        {
            if (string.IsNullOrEmpty(jwt)) return null;
            var parts = jwt.Split('.');
            if (parts.Length < 2 || parts[1].Length == 0) return null;
            try
            {
                var payload = parts[1].Replace('-', '+').Replace('_', '/');
                // The base64url padding is restored to a multiple of four. For example, a
                // 10-character payload gets 2 '='.
                payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
                var value = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)))[claim];
                if (value == null || value.Type == JTokenType.Null) return null;
                return value.Type == JTokenType.String ? (string)value : value.ToString();
            }
            catch (Exception e) when (e is FormatException || e is JsonException)
            {
                return null;
            }
        }

        /// <summary>The opening line: the trader's name, the day, then the welcome.</summary>
        public static string Greeting(string firstName, DateTime today, string welcome)
        {
            var name = string.IsNullOrWhiteSpace(firstName) ? "Trader" : firstName.Trim();
            // The invariant culture keeps the day and month names in English, such as "Monday
            // March 4", regardless of the machine's locale.
            return "Hello " + name + ", it's " + today.ToString("dddd MMMM d", CultureInfo.InvariantCulture) + " - " + welcome;
        }
    }
}
