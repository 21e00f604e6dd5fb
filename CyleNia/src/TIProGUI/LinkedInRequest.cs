/*
 * Posts one share to the network's REST API and records the outcome. All the work happens in the
 * constructor, and callers then read Success, Message and SuccessColor. The OAuth token saved in
 * SocialSettings is used when present; otherwise authorization runs on the given control's thread.
 * The post carries a localized lead-in plus the caller's text, a title, a link and an image, and
 * is visible to connections only. Any failure leaves Success false and sets Message through
 * ProcessError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Web;
using static CyleNia.TIProGUI.GuiEnvironment;


using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public class LinkedInRequest
    {
        private bool _success;
        private string _message;

        private static string SuccessMessage
        {
            get
            {
                return XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig,"COLLABORATE_WINDOW"),"PHRASES"),"LINKEDIN_AUTHORIZATION"),"TEXT","***");
            }
        }

        /// <summary>
        /// Classifies the error by searching the exception's full text, stack trace included, for
        /// '401'. On a match the saved token is cleared and saved, so the next request goes through
        /// authorization again. Every other failure maps to a generic localized message.
        /// </summary>
        private static string ProcessError(Exception ex, SocialSettings socialSettings)
        {
            if (ex.ToString().Contains("401"))
            {
                // reset user access
                socialSettings.oAuthTokenLinkedIn = "";
                socialSettings.Save();
                return XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"), "ERROR_401_LI"), "TEXT", "***");
            }
            else
            {
                return XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"), "UNKNOWN_ERROR"), "TEXT", "***");
            }

        }

        public bool Success
        {
            get
            {
                return _success;
            }
        }

        /// <summary>
        /// Red unless the constructor reached the end of a successful post, in which case it is
        /// green.
        /// </summary>
        public System.Drawing.Color SuccessColor
        {
            get
            {
                if (!_success)
                {
                    return System.Drawing.Color.Red;
                }
                else
                {

                    return System.Drawing.Color.Green;
                }
            }
        }
        public string Message
        {
            get
            {
                return _message;
            }
        }
        /// <summary>
        /// controlForThreading is used only to run the interactive token steps on the thread that
        /// owns it.
        /// </summary>
        public LinkedInRequest(string toSend, Control controlForThreading)
        {

            oAuthLinkedIn oauth = new oAuthLinkedIn();
            SocialSettings socialSettings = new SocialSettings();
            try
            {

                // rest request
                var url = "https://api.linkedin.com/v1/people/~/shares?oauth2_access_token={0}";
                var token = socialSettings.oAuthTokenLinkedIn;
                // An empty saved token triggers authorizeToken and then getAccessToken, in that
                // order, through MiscHelper.InvokeIfRequired on the control.
                if (token == "")
                {
                    MiscHelper.InvokeIfRequired(controlForThreading, delegate
                    {
                        oauth.authorizeToken();
                        oauth.getAccessToken();
                    });
                }
                else
                {
                    // use the saved access token
                    oauth.Token = token;
                }




                // The access token is placed into the endpoint's query string through the {0}
                // placeholder.
                var linkToSend = String.Format(url, oauth.Token);

                var sendForm = new
                {
                    comment = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"), "FB_GREAT_STRATEGY"), "TEXT", "***") + " " + toSend,
                    content = new Dictionary<string, string>{
                    {"title",XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"),"LI_CAPTION"),"TEXT","***")},
                    {"submitted-url",XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"),"LINK"),"TEXT","***")},
                    {"submitted-image-url","http://static.example/images/logo_40x40.png"}
                    },
                    visibility = new { code = "connections-only" }
                };

                // _success and the success message are set only after the POST call returns. An
                // exception from it, or from any step above, skips both and leaves _success false.
                oauth.APIWebRequest("POST", linkToSend, sendForm);
                _success = true;
                _message = SuccessMessage;
            }
            catch (Exception e)
            {
                _message = ProcessError(e, socialSettings);
            }
        }
    }
}
