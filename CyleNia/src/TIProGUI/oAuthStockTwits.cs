using System;
using System.IO;
using System.Net;
using System.Text;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// OAuth 2 client for StockTwits. The user's token comes back in the address of the sign-in
    /// page's redirect (StockTwitsForm reads it); requests carry it in their address.
    /// </summary>
    public class oAuthStockTwits
    {
        public enum Method { GET, POST };

        private const string AUTHORIZE = "https://api.stocktwits.com/api/2/oauth/authorize";

        public string ClientId = OAuthBrowserDialog.Key("STOCKTWITS", "CLIENT_ID");
        public string RedirectUrl = OAuthBrowserDialog.Key("STOCKTWITS", "REDIRECT");

        /// <summary>
        /// The sign-in address; the token comes back as access_token in the redirect.
        /// </summary>
        public string AuthorizationLinkGet()
        {
            return AUTHORIZE + "?client_id=" + Uri.EscapeDataString(ClientId) + "&response_type=token&redirect_uri="
                + Uri.EscapeDataString(RedirectUrl) + "&scope=read,publish_messages";
        }

        /// <summary>
        /// Sends postData as the body field "body". Returns the status code and the reply text, so a
        /// caller can look for "200"; a failed request gives its status code or the error text.
        /// </summary>
        public string oAuthWebRequest(Method method, string url, string postData)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method.ToString();
                if (method == Method.POST)
                {
                    request.ContentType = "application/x-www-form-urlencoded";
                    byte[] body = Encoding.UTF8.GetBytes("body=" + Uri.EscapeDataString(postData ?? ""));
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(body, 0, body.Length);
                }
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    return (int)response.StatusCode + " " + reader.ReadToEnd();
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                return response == null ? ex.Message : ((int)response.StatusCode).ToString();
            }
        }
    }
}
