/*
 * Implements OAuth 1.0a signing for Twitter's HTTP API. AuthorizationLinkGet and AccessTokenGet
 * form the sign-in, with the sign-in page between them, and each replaces Token and TokenSecret
 * from a form-encoded reply. Every later request is signed with that pair through
 * AuthorizationHeader. Token and TokenSecret are shared state that feed both the signing key and
 * the oauth_token field, so calls on one instance must not overlap. The request methods catch
 * every exception, store it in LastException and return an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// OAuth 1.0a client for Twitter: gets a user token through the sign-in page, then signs the
    /// status and media requests with it. Errors are kept in LastException and give an empty reply.
    /// </summary>
    public class oAuthTwitter
    {
        public enum Method { GET, POST };

        private const string REQUEST_TOKEN = "https://api.twitter.com/oauth/request_token";
        private const string AUTHORIZE = "https://api.twitter.com/oauth/authorize";
        private const string ACCESS_TOKEN = "https://api.twitter.com/oauth/access_token";
        /// <summary>
        /// These are the characters RFC 3986 leaves unencoded; every other UTF-8 byte becomes %XX.
        /// </summary>
        private const string UNRESERVED = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_.~";

        public string ConsumerKey = OAuthBrowserDialog.Key("TWITTER", "CLIENT_ID");
        public string ConsumerSecret = OAuthBrowserDialog.Key("TWITTER", "CLIENT_SECRET");
        public string CallbackUrl = OAuthBrowserDialog.Key("TWITTER", "REDIRECT");
        public string Token = "";
        public string TokenSecret = "";
        public Exception LastException;

        /// <summary>
        /// RFC 3986 percent encoding, as OAuth signatures require.
        /// </summary>
        public string UrlEncode(string value)
        {
            StringBuilder result = new StringBuilder();
            // Works on UTF-8 bytes, so "é" becomes "%C3%A9" and a space becomes "%20", never "+".
            foreach (byte b in Encoding.UTF8.GetBytes(value ?? ""))
                if (UNRESERVED.IndexOf((char)b) >= 0)
                    result.Append((char)b);
                else
                    result.Append('%').Append(b.ToString("X2"));
            return result.ToString();
        }

        /// <summary>
        /// Asks for a request token and returns the sign-in address for it.
        /// </summary>
        public string AuthorizationLinkGet()
        {
            // Clearing the pair first means the request-token call is signed with the consumer
            // secret alone and carries no oauth_token field.
            Token = "";
            TokenSecret = "";
            string reply = oAuthWebRequest(Method.POST, REQUEST_TOKEN, "",
                new Dictionary<string, string> { { "oauth_callback", CallbackUrl } });
            // The reply is form-encoded with no leading '?', so one is added before parsing; when
            // no token comes back, no sign-in address is returned.
            Token = OAuthBrowserDialog.Parameter("?" + reply, "oauth_token");
            TokenSecret = OAuthBrowserDialog.Parameter("?" + reply, "oauth_token_secret");
            return Token == "" ? "" : AUTHORIZE + "?oauth_token=" + Token;
        }

        /// <summary>
        /// Trades the verifier from the sign-in page for the user's token pair.
        /// </summary>
        public void AccessTokenGet(string authToken, string verifier)
        {
            // The request token from the sign-in page is signed as oauth_token, while TokenSecret
            // still holds the request-token secret from AuthorizationLinkGet, which keys this
            // signature.
            Token = authToken;
            string reply = oAuthWebRequest(Method.POST, ACCESS_TOKEN, "",
                new Dictionary<string, string> { { "oauth_verifier", verifier } });
            // Both fields are replaced by the user's access pair from the reply; TwitterForm
            // treats an empty TokenSecret as a failed sign-in.
            Token = OAuthBrowserDialog.Parameter("?" + reply, "oauth_token");
            TokenSecret = OAuthBrowserDialog.Parameter("?" + reply, "oauth_token_secret");
        }

        public string oAuthWebRequest(Method method, string url, string postData)
        {
            return oAuthWebRequest(method, url, postData, null);
        }

        private string oAuthWebRequest(Method method, string url, string postData, Dictionary<string, string> extra)
        {
            try
            {
                LastException = null;
                Dictionary<string, string> signed = new Dictionary<string, string>();
                // postData is a form string such as "status=Hi%20there". Its pairs are decoded so
                // the signature can re-encode them the RFC 3986 way. A pair with nothing before
                // '=' is skipped, and a repeated key keeps its last value.
                if (!string.IsNullOrEmpty(postData))
                    foreach (string pair in postData.Split('&'))
                    {
                        int equals = pair.IndexOf('=');
                        if (equals > 0)
                            signed[Uri.UnescapeDataString(pair.Substring(0, equals))] = Uri.UnescapeDataString(pair.Substring(equals + 1));
                    }
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method.ToString();
                request.Headers[HttpRequestHeader.Authorization] = AuthorizationHeader(method.ToString(), url, signed, extra);
                if (method == Method.POST)
                {
                    request.ContentType = "application/x-www-form-urlencoded";
                    // The body is sent exactly as given, so postData must already be
                    // percent-encoded.
                    byte[] body = Encoding.ASCII.GetBytes(postData ?? "");
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }
                return ReadReply(request);
            }
            catch (Exception ex)
            {
                LastException = ex;
                return "";
            }
        }

        /// <summary>
        /// Uploads an image as multipart form data; returns the service's JSON reply or "".
        /// </summary>
        public string PostMedia(string url, byte[] imageBytes)
        {
            try
            {
                LastException = null;
                string boundary = "----" + Guid.NewGuid().ToString("N");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "multipart/form-data; boundary=" + boundary;
                // Multipart bodies are not part of the signature.
                request.Headers[HttpRequestHeader.Authorization] = AuthorizationHeader("POST", url, new Dictionary<string, string>(), null);
                using (Stream stream = request.GetRequestStream())
                {
                    // The part is named media and labelled image.png with a generic binary type,
                    // whatever the bytes actually are.
                    byte[] head = Encoding.ASCII.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"media\"; filename=\"image.png\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                    byte[] tail = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(imageBytes, 0, imageBytes.Length);
                    stream.Write(tail, 0, tail.Length);
                }
                return ReadReply(request);
            }
            catch (Exception ex)
            {
                LastException = ex;
                return "";
            }
        }

        private static string ReadReply(HttpWebRequest request)
        {
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }

        private string AuthorizationHeader(string method, string url, Dictionary<string, string> signed, Dictionary<string, string> extra)
        {
            // Ordinal sorting keeps the header fields in a fixed order.
            SortedDictionary<string, string> oauth = new SortedDictionary<string, string>(StringComparer.Ordinal);
            oauth["oauth_consumer_key"] = ConsumerKey;
            oauth["oauth_nonce"] = Guid.NewGuid().ToString("N");
            oauth["oauth_signature_method"] = "HMAC-SHA1";
            // Whole seconds since the Unix epoch in UTC, truncated.
            oauth["oauth_timestamp"] = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
            oauth["oauth_version"] = "1.0";
            if (!string.IsNullOrEmpty(Token))
                oauth["oauth_token"] = Token;
            // Extra fields such as oauth_callback or oauth_verifier are signed and sent in the
            // header along with the standard fields.
            if (extra != null)
                foreach (KeyValuePair<string, string> pair in extra)
                    oauth[pair.Key] = pair.Value;

            Uri uri = new Uri(url);
            List<KeyValuePair<string, string>> all = oauth.Select(p => new KeyValuePair<string, string>(UrlEncode(p.Key), UrlEncode(p.Value))).ToList();
            all.AddRange(signed.Select(p => new KeyValuePair<string, string>(UrlEncode(p.Key), UrlEncode(p.Value))));
            // Query parameters are decoded and re-encoded into the signed set; a key with no '='
            // gets an empty value.
            foreach (string pair in uri.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                all.Add(new KeyValuePair<string, string>(UrlEncode(Uri.UnescapeDataString(parts[0])), UrlEncode(parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : "")));
            }
            // Pairs are sorted by encoded key and then by value, then joined as k=v&k=v; the base
            // string encodes that whole string a second time.
            string parameters = string.Join("&", all.OrderBy(p => p.Key, StringComparer.Ordinal).ThenBy(p => p.Value, StringComparer.Ordinal).Select(p => p.Key + "=" + p.Value));
            // The base URL drops the query, the fragment and any port.
            string baseUrl = uri.Scheme + "://" + uri.Host + uri.AbsolutePath;
            string signatureBase = method + "&" + UrlEncode(baseUrl) + "&" + UrlEncode(parameters);
            // The key is consumerSecret&tokenSecret; with no token yet, it ends in a bare '&'.
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(UrlEncode(ConsumerSecret) + "&" + UrlEncode(TokenSecret))))
                oauth["oauth_signature"] = Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));
            // The header lists the oauth fields, now including oauth_signature, as key="value"
            // pairs separated by commas.
            return "OAuth " + string.Join(", ", oauth.Select(p => UrlEncode(p.Key) + "=\"" + UrlEncode(p.Value) + "\""));
        }
    }
}
