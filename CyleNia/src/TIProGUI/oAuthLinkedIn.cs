/*
 * Runs LinkedIn's OAuth 2 code flow in two calls that must come in order. authorizeToken opens the
 * sign-in page and keeps the returned code in _code. getAccessToken then posts that code to the
 * token endpoint, keeps the access token in Token and saves it. APIWebRequest and getAccessToken
 * both go through Send, which returns the reply body and lets request failures propagate to the
 * caller.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// OAuth 2 client for LinkedIn. authorizeToken shows the sign-in page and keeps the code it
    /// returns; getAccessToken trades the code for Token and saves it in the social settings.
    /// </summary>
    public class oAuthLinkedIn
    {
        private const string AUTHORIZE = "https://www.linkedin.com/oauth/v2/authorization";
        private const string ACCESS_TOKEN = "https://www.linkedin.com/oauth/v2/accessToken";

        public string ClientId = OAuthBrowserDialog.Key("LINKEDIN", "CLIENT_ID");
        public string ClientSecret = OAuthBrowserDialog.Key("LINKEDIN", "CLIENT_SECRET");
        public string RedirectUrl = OAuthBrowserDialog.Key("LINKEDIN", "REDIRECT");
        public string Token = "";
        private string _code = "";

        public void authorizeToken()
        {
            // The state value is a fresh GUID of 32 hex digits on each sign-in.
            string address = AUTHORIZE + "?response_type=code&client_id=" + Uri.EscapeDataString(ClientId)
                + "&redirect_uri=" + Uri.EscapeDataString(RedirectUrl) + "&state=" + Guid.NewGuid().ToString("N");
            // The dialog is told to watch for "code=", and the code parameter of the address it
            // returns becomes _code.
            _code = OAuthBrowserDialog.Parameter(OAuthBrowserDialog.Run("LinkedIn", address, "code="), "code");
        }

        public void getAccessToken()
        {
            // Without a code from authorizeToken there is nothing to trade, so Token and the saved
            // settings stay unchanged.
            if (_code == "")
                return;
            string body = "grant_type=authorization_code&code=" + Uri.EscapeDataString(_code)
                + "&redirect_uri=" + Uri.EscapeDataString(RedirectUrl) + "&client_id=" + Uri.EscapeDataString(ClientId)
                + "&client_secret=" + Uri.EscapeDataString(ClientSecret);
            string reply = Send("POST", ACCESS_TOKEN, "application/x-www-form-urlencoded", body);
            // A reply without access_token leaves Token empty, and nothing is saved.
            Token = (string)Newtonsoft.Json.Linq.JObject.Parse(reply)["access_token"] ?? "";
            if (Token == "")
                return;
            SocialSettings socialSettings = new SocialSettings();
            socialSettings.oAuthTokenLinkedIn = Token;
            socialSettings.Save();
        }

        /// <summary>
        /// Sends content as JSON; a refused request throws its WebException.
        /// </summary>
        public string APIWebRequest(string method, string url, object content)
        {
            return Send(method, url, "application/json", content == null ? "" : JsonConvert.SerializeObject(content));
        }

        private static string Send(string method, string url, string contentType, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            // GET requests get no content type and no body; any other method always writes the
            // body, even when it is empty.
            if (method != "GET")
            {
                request.ContentType = contentType;
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                return reader.ReadToEnd();
        }
    }
}
