using System;
using System.Collections.Generic;
using System.Net.Http;
using Newtonsoft.Json;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Google sign-in (OAuth 2 with an id token). GoogleLoginDialog shows GetAutenticationURI and
    /// hands the code to Exchange; refresh renews the id token from the saved refresh token.
    /// </summary>
    public class oAuthGoogle
    {
        private const string AUTHORIZE = "https://accounts.google.com/o/oauth2/v2/auth";
        private const string TOKEN = "https://oauth2.googleapis.com/token";

        public string access_token;
        public string refresh_token;
        public string id_token;
        public int expires_in;
        public string token_type;

        private static string ClientId { get { return OAuthBrowserDialog.Key("GOOGLE", "CLIENT_ID"); } }
        private static string ClientSecret { get { return OAuthBrowserDialog.Key("GOOGLE", "CLIENT_SECRET"); } }
        private static string RedirectUrl { get { return OAuthBrowserDialog.Key("GOOGLE", "REDIRECT"); } }

        public static Uri GetAutenticationURI()
        {
            return new Uri(AUTHORIZE + "?response_type=code&access_type=offline&prompt=consent&scope=openid%20email%20profile"
                + "&client_id=" + Uri.EscapeDataString(ClientId) + "&redirect_uri=" + Uri.EscapeDataString(RedirectUrl));
        }

        /// <summary>
        /// Trades the sign-in code for tokens; null when Google refuses.
        /// </summary>
        public static oAuthGoogle Exchange(string code)
        {
            string reply = Post(new Dictionary<string, string>
            {
                { "code", code }, { "client_id", ClientId }, { "client_secret", ClientSecret },
                { "redirect_uri", RedirectUrl }, { "grant_type", "authorization_code" }
            });
            return reply == "" ? null : JsonConvert.DeserializeObject<oAuthGoogle>(reply);
        }

        /// <summary>
        /// Gets a new id token for the refresh token and saves it in the login settings. Returns
        /// Google's reply, or "" when the refresh token is no longer good.
        /// </summary>
        public static string refresh(string refreshToken)
        {
            if (string.IsNullOrEmpty(refreshToken))
                return "";
            string reply = Post(new Dictionary<string, string>
            {
                { "refresh_token", refreshToken }, { "client_id", ClientId }, { "client_secret", ClientSecret },
                { "grant_type", "refresh_token" }
            });
            if (reply == "")
                return "";
            oAuthGoogle tokens = JsonConvert.DeserializeObject<oAuthGoogle>(reply);
            LoginSettings settings = new LoginSettings();
            settings.oAuthIdTokenThruGoogle = tokens.id_token ?? "";
            settings.Save();
            return reply;
        }

        private static string Post(Dictionary<string, string> fields)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    HttpResponseMessage response = client.PostAsync(TOKEN, new FormUrlEncodedContent(fields)).Result;
                    return response.IsSuccessStatusCode ? response.Content.ReadAsStringAsync().Result : "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
