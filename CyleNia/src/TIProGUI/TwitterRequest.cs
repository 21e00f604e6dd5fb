/*
 * Sends a status update to the Twitter API when constructed and records the outcome in Success,
 * Message and SuccessColor. Saved OAuth tokens come from SocialSettings, and when either is empty
 * an authorization dialog is shown first on the given control's thread. An optional image is
 * uploaded before the status, and the media id it returns is attached to the update. Failures,
 * whether thrown or reported through the client's LastException, go through ProcessError, which
 * maps them to phrases read from the XML configuration.
 */
using System.Drawing;
using System.Windows.Forms;
using CyleNia.XML;
using System;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI
{
    public class TwitterRequest
    {
        private bool _success;
        private string _message;

        private static string SuccessMessage
        {
            get
            {
                return
                    XmlHelper.PropertyForCulture(
                        XmlHelper.Node(
                            XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"),
                            "SUCCESSFUL_TWEET"), "TEXT", "***");
            }
        }

        /// <summary>
        /// Chooses a phrase by searching the exception's full text, stack trace included, for
        /// "401", "403" and "503" in that order. Text containing both 401 and 503 therefore maps to
        /// the 401 phrase, and anything else gets UNKNOWN_ERROR.
        /// </summary>
        public static string ProcessError(Exception ex, SocialSettings socialSettings)
        {
            var errorString = ex.ToString();

            if (errorString.Contains("401"))
            {
                // A 401 clears and saves the stored tokens, so the next TwitterRequest finds them
                // empty and shows the authorization dialog again.
                socialSettings.oAuthTokenTwitter = "";
                socialSettings.oAuthTokenSecretTwitter = "";
                socialSettings.Save();
                return
                    XmlHelper.PropertyForCulture(
                        XmlHelper.Node(
                            XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"),
                            "ERROR_401_TWEET"), "TEXT", "***");
            }

            if (errorString.Contains("403"))
                return
                    XmlHelper.PropertyForCulture(
                        XmlHelper.Node(
                            XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"),
                            "ERROR_403_TWEET"), "TEXT", "***");

            if (errorString.Contains("503"))
                return
                    XmlHelper.PropertyForCulture(
                        XmlHelper.Node(
                            XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"),
                            "ERROR_503_TWEET"), "TEXT", "***");

            return
                XmlHelper.PropertyForCulture(
                    XmlHelper.Node(
                        XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"),
                        "UNKNOWN_ERROR"), "TEXT", "***");
        }

        public bool Success
        {
            get { return _success; }
        }

        public Color SuccessColor
        {
            get
            {
                // Red whenever _success is false, which covers both errors and an empty response
                // with no recorded exception.
                if (!_success)
                    return Color.Red;
                else
                    return Color.Green;
            }
        }

        public string Message
        {
            get { return _message; }
        }

        public TwitterRequest(string toSend,Control controlForThreading, byte[] imageBytes=null)
        {
            var oAuth = new oAuthTwitter();
            var socialSettings = new SocialSettings();
            try
            {
                string twitterUrlWithImage = "https://api.x.com/1.1/statuses/update.json";

                var oAuthToken = socialSettings.oAuthTokenTwitter;
                var oAuthTokenSecret = socialSettings.oAuthTokenSecretTwitter;

                //if no saved tokens, request access to twitter on the user's behalf
                if (oAuthToken == "" || oAuthTokenSecret == "")
                {
                    // Shown modally on the thread of controlForThreading. It receives the same
                    // oAuth and socialSettings instances that the requests below use.
                    MiscHelper.InvokeIfRequired(controlForThreading, delegate
                    {
                        var twitterForm = new TwitterForm(oAuth, socialSettings);
                        twitterForm.ShowDialog();
                    }); //Modal form before threading
                }
                else
                {
                    //saved tokens exist, attempt to use existing tokens
                    oAuth.Token = oAuthToken;
                    oAuth.TokenSecret = oAuthTokenSecret;
                }

                //image OR no image
                string media_id_string = null;
                if (imageBytes != null && imageBytes.Length > 0)
                {
                    var uploadResponse = oAuth.PostMedia(
                        "https://upload.twitter.com/1.1/media/upload.json",
                        imageBytes);
                    var resp = uploadResponse ?? "";
                    // Pulls the digits of media_id_string out of the raw upload response, e.g.
                    // {"media_id_string":"123"} gives "123". A null or unmatched response leaves
                    // the id null, and the status is then posted without media.
                    var m = Regex.Match(resp, "\"media_id_string\"\\s*:\\s*\"(\\d+)\"");
                    if (m.Success) media_id_string = m.Groups[1].Value;
                }

                // The body is form-encoded: "status=" plus the encoded text, with "&media_ids="
                // appended only when an id was found.
                var statusUpdateResponse = "status=" + oAuth.UrlEncode(toSend);
                if (!string.IsNullOrEmpty(media_id_string)) statusUpdateResponse += "&media_ids=" + media_id_string;
                // A non-empty response counts as success. An empty one with no LastException
                // leaves _success false and _message null.
                if (!string.IsNullOrEmpty(oAuth.oAuthWebRequest(oAuthTwitter.Method.POST, twitterUrlWithImage, statusUpdateResponse)))
                {
                    _success = true;
                    _message = SuccessMessage;
                }
                else if (oAuth.LastException != null)
                {
                    _message = ProcessError(oAuth.LastException, socialSettings);
                }
            }
            catch (Exception ex)
            {
                _message = ProcessError(ex, socialSettings);
            }
        }
    }
}
