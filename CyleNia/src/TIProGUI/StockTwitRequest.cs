using System.Drawing;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Class to manage sending a message to Stocktwits
    /// </summary>
    public class StockTwitRequest
    {
        /// <summary>
        /// Looked up on every read so it follows the current culture.
        /// </summary>
        private static string SuccessMessage
        {
            get { return XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"), "STOCKTWIT_AUTHORIZATION"), "TEXT", "***"); }
        }

        private bool _success;
        private string _message;

        /// <summary>
        /// Grab the message from the local XML file to display
        /// </summary>
        /// <param name="error">The error message</param>
        private static string ProcessError(string error)
        {
            // The reply is matched by substring in this order: 401, 422, then "errors"; any other
            // text, including an empty reply, maps to the token-not-set phrase.
            if (error.Contains("401"))
            {
                return XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"), "STOCKTWIT_ERROR_401"), "TEXT", "***");
            }

            if (error.Contains("422"))
            {
                return XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"), "STOCKTWIT_ERROR_422"), "TEXT", "***");
            }

            if (error.Contains("errors"))
            {
                return XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"), "STOCKTWIT_OTHER_ERROR"), "TEXT", "***");
            }

            return XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"), "TOKEN_NOT_SET"), "TEXT", "***");
        }

        /// <summary>
        /// Check if Stocktwits is authorized and message is posted successfully
        /// </summary>
        public bool Success
        {
            get { return _success; }
        }

        /// <summary>
        /// Get the color code to be displayed
        /// </summary>
        public Color SuccessColor
        {
            // Red for any failure, including when no post was attempted because no token was set.
            get
            { if (!_success)
                return Color.Red;

              return Color.Green;
            }
        }

        /// <summary>
        /// Get the message to be displayed
        /// </summary>
        public string Message
        {
            get { return _message; }
        }

        /// <summary>
        /// Authorize Stocktwits to read / write user's posts
        /// </summary>
        /// <param name="controlForThreading">The WinForm on which to display a StocktwitsForm</param>
        /// <param name="oAuth">Object that manages Stocktwits communications</param>
         public static bool GetStockTwitsToken(Control controlForThreading, oAuthStockTwits oAuth)
        {
            // An empty saved token means Stocktwits has not been authorized yet.
            var socialSettings = new SocialSettings();
            if (socialSettings.oAuthTokenStockTwits == "")
            {
                // The dialog runs on the control's thread and only if no dialog has completed
                // authorization this session.
                MiscHelper.InvokeIfRequired(controlForThreading, () =>
                {
                    if (!GuiEnvironment.isStocktwitsInitialized)
                    {
                        var sTwits = new StockTwitsForm(oAuth, socialSettings);
                        sTwits.ShowDialog();    
                    }
                });
            }

            // Checks the same settings instance the dialog saved into, so a token obtained just
            // now counts.
            return socialSettings.oAuthTokenStockTwits != "";
        }

        /// <summary>
        /// Constructor of the Stocktwits Request
        /// </summary>
        /// <param name="toSend">The message to send to Stocktwits</param>
        /// <param name="controlForThreading">The form on which it will display Stocktwits Authorization form (if required)</param>
        public StockTwitRequest(string toSend, Control controlForThreading)
        {
            var oAuth = new oAuthStockTwits();

            var url = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "URLS"), "STOCKTWIT_MESSAGE"), "TEXT", "***");

           // The result is ignored; settings are read again below to pick up any token the dialog
           // saved.
           GetStockTwitsToken( controlForThreading, oAuth);

            // validate it was not cancelled
            var socialSettings = new SocialSettings();
            // If authorization was cancelled, Success stays false and Message stays null.
            if (socialSettings.oAuthTokenStockTwits != "")
            {
                //Message to be sent in POST body
                var poststring = oAuth.oAuthWebRequest(oAuthStockTwits.Method.POST, url +socialSettings.oAuthTokenStockTwits, toSend );

                //This means the message was successfully posted
                if ( poststring.Contains( "200" ))
                {
                    _success = true;
                    _message = SuccessMessage;
                }
                else
                {
                    _message = ProcessError(poststring);
                }
            }
        }
    }
}
