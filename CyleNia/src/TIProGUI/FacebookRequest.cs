/*
 * Handles the Facebook parts of the GUI through the Facebook SDK's FacebookClient. One constructor
 * shares a strategy message to the user's feed. The other logs the user in and reads their e-mail
 * and name. Each constructor does all its work inside a delegate passed to
 * MiscHelper.InvokeIfRequired with the given control, then leaves the outcome in private fields
 * read through the properties. User-facing text comes from the COLLABORATE_WINDOW and
 * SOCIAL_NETWORKING phrase sections of GuiEnvironment.XmlConfig. A failed share clears
 * GuiEnvironment.isFacebookInintialized so the next share shows the login dialog again.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using Facebook;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Posts shared strategies to Facebook and reads the login details of a Facebook user.
    /// </summary>
    public class FacebookRequest
    {
        /// <summary>
        /// Stays false unless the feed post completes; only the share path sets it.
        /// </summary>
        private bool _success;
        private string _message;
        private string _firstName;
        private string _lastName;
        private string _email;

        /// <summary>
        /// Looks up a phrase by key under COLLABORATE_WINDOW/PHRASES.
        /// </summary>
        private static string CollaboratePhrase(string key)
        {
            return XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES"), key), "TEXT", "***");
        }

        private static string SuccessMessage
        {
            get { return CollaboratePhrase("FB_AUTHORIZATION"); }
        }

        /// <summary>
        /// The checks search the whole exception text, stack trace included, for the codes 200, 506
        /// and 341 in that order, so the first one found decides the message.
        /// </summary>
        private static string ProcessError(Exception ex)
        {
            string errorText = ex.ToString();
            if (errorText.Contains("200"))
                return CollaboratePhrase("FB_ERROR_200");
            if (errorText.Contains("506"))
                return CollaboratePhrase("FB_ERROR_506");
            if (errorText.Contains("341"))
                return CollaboratePhrase("FB_ERROR_341");
            return CollaboratePhrase("UNKNOWN_ERROR");
        }

        public bool Success
        {
            get { return _success; }
        }

        /// <summary>
        /// Red until a share succeeds, so a new request or a failed one shows red.
        /// </summary>
        public Color SuccessColor
        {
            get
            {
                if (!_success)
                    return Color.Red;
                return Color.Green;
            }
        }

        public string Message
        {
            get { return _message; }
        }

        public string FacebookFirstName
        {
            get { return _firstName; }
        }

        public string FacebookLastName
        {
            get { return _lastName; }
        }

        public string FacebookEmail
        {
            get { return _email; }
        }

        /// <summary>
        /// Shares a message on the user's Facebook feed
        /// </summary>
        public FacebookRequest(string toSend, Control controlForThreading, string tinyURL)
        {
            // The e-mail permission is requested in both constructors.
            string[] extendedPermissions = new string[] { "email" };
            SocialSettings socialSettings = new SocialSettings();
            // The dialog and the post run inside this delegate, so any UI work stays with the
            // control's thread.
            MiscHelper.InvokeIfRequired(controlForThreading, new MethodInvoker(delegate
            {
                FacebookLoginDialog loginDialog = new FacebookLoginDialog("YOUR_FACEBOOK_SHARE_APP_ID", extendedPermissions, socialSettings);
                // The dialog is shown only when no earlier share has left the session marked as
                // set up.
                if (!GuiEnvironment.isFacebookInintialized)
                    loginDialog.ShowDialog();
                // With the dialog not shown, its result may be null. DisplayAppropriateMessage
                // then relies on the initialized flag.
                DisplayAppropriateMessage(loginDialog.FacebookOAuthResult, toSend, tinyURL, socialSettings);
            }));
        }

        /// <summary>
        /// Logs in through Facebook and reads the user's e-mail address and name
        /// </summary>
        public FacebookRequest(Control controlForThreading)
        {
            // Requests the e-mail permission for the login.
            string[] extendedPermissions = new string[] { "email" };
            LoginSettings loginSettings = new LoginSettings();
            MiscHelper.InvokeIfRequired(controlForThreading, new MethodInvoker(delegate
            {
                // The fourth argument differs from the later dialog (false here, true there); this
                // first dialog is not shown before its result is checked.
                FacebookLoginDialog loginDialog = new FacebookLoginDialog("YOUR_FACEBOOK_LOGIN_APP_ID", extendedPermissions, loginSettings, false);
                // An empty stored token means no earlier Facebook login, so the dialog path is
                // taken; otherwise the stored token is used at once.
                if (loginSettings.oAuthAccessTokenLoginThruFacebook == "")
                {
                    // When the unshown dialog has no successful result, the e-mail is cleared so
                    // the shown dialog below runs.
                    if (loginDialog.FacebookOAuthResult == null || !loginDialog.FacebookOAuthResult.IsSuccess)
                        _email = "";
                    else
                        getEmailAddress();

                    // An e-mail still missing means the user must log in through a dialog that is
                    // shown.
                    if (_email == "")
                    {
                        loginDialog = new FacebookLoginDialog("YOUR_FACEBOOK_LOGIN_APP_ID", extendedPermissions, loginSettings, true);
                        loginDialog.ShowDialog();
                    }
                    // getEmailAddress reads the token from a new LoginSettings object, not from
                    // the one in this constructor.
                    getEmailAddress();

                    // If the shown dialog also failed, the e-mail is cleared and the delegate
                    // ends.
                    if (loginDialog.FacebookOAuthResult == null || !loginDialog.FacebookOAuthResult.IsSuccess)
                    {
                        _email = "";
                        return;
                    }
                    // After a successful dialog the e-mail and names are read again.
                    getEmailAddress();
                }
                else
                    getEmailAddress();
            }));
        }

        /// <summary>
        /// Posts the message and sets _success and _message; each path ends with one of the
        /// configured phrases.
        /// </summary>
        private void DisplayAppropriateMessage(FacebookOAuthResult facebookOAuthResult, string outMessage, string littleURL, SocialSettings social)
        {
            // Stays empty unless the link marks an AI or EOC share.
            string symbol = "";
            // Only links containing "AI" or "EOC" carry a symbol; getSymbol takes the text after a
            // single underscore.
            if (littleURL != null && (littleURL.Contains("AI") || littleURL.Contains("EOC")))
                symbol = getSymbol(littleURL);

            // Phrase lists for the post text and the error messages.
            List<XmlNode> collaboratePhrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "COLLABORATE_WINDOW"), "PHRASES");
            // Phrase lists for the post's caption and name text.
            List<XmlNode> socialPhrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES");

            // The post is made when the session is already set up or the dialog succeeded.
            // Short-circuiting means IsSuccess is read only when the flag is false, and by then
            // the first clause has ruled out a null result.
            if ((GuiEnvironment.isFacebookInintialized || facebookOAuthResult != null) &&
                (GuiEnvironment.isFacebookInintialized || facebookOAuthResult.IsSuccess))
            {
                // Any failure while posting is caught below and turned into a phrase.
                try
                {
                    string symbolLink = "https://www.charts.example/ticky/ticky_gpro-b.html?symbol=";
                    string caption = XmlHelper.PropertyForCulture(XmlHelper.Node(socialPhrases, "FB_CAPTION"), "TEXT", "***");
                    // With no stored token the method returns at once, leaving _success false and
                    // _message unchanged.
                    if (social.oAuthAccessTokenFacebook == "")
                        return;

                    // The client is built from the stored access token.
                    FacebookClient client = new FacebookClient(social.oAuthAccessTokenFacebook);
                    // Reads the user's display name from "/me" for use in the post title.
                    string userName = (string)((IDictionary<string, object>)client.Get("/me"))["name"];

                    // Builds the feed post from the message, the configured caption texts and the
                    // link.
                    Dictionary<string, object> parameters = new Dictionary<string, object>();
                    parameters["message"] = outMessage;
                    parameters["caption"] = XmlHelper.PropertyForCulture(XmlHelper.Node(collaboratePhrases, "LINK"), "TEXT", "***");
                    parameters["description"] = caption;

                    // An AI link gives "AI phrase + name + symbol + !". For example, "AI_ABC"
                    // yields the symbol "$ABC".
                    if (littleURL != null && littleURL.Contains("AI"))
                        parameters["name"] = XmlHelper.PropertyForCulture(XmlHelper.Node(socialPhrases, "FB_GREAT_STRATEGY_AI"), "TEXT", "***") + userName + " " + symbol + "!";
                    else if (littleURL != null && littleURL.Contains("EOC"))
                        parameters["name"] = XmlHelper.PropertyForCulture(XmlHelper.Node(socialPhrases, "FB_GREAT_STRATEGY_EOC"), "TEXT", "***") + userName + " " + symbol + "!";
                    else
                        parameters["name"] = userName + XmlHelper.PropertyForCulture(XmlHelper.Node(socialPhrases, "FB_GREAT_STRATEGY"), "TEXT", "***");

                    // The picture shown with the post.
                    parameters["picture"] = "http://images.example/albums/logo_40x40.png";

                    // For AI or EOC shares, the link is the chart address plus the symbol
                    // (including its "$") and a slash. Otherwise it is the given short link with
                    // "/" appended.
                    if (littleURL != null && (littleURL.Contains("AI") || littleURL.Contains("EOC")))
                        parameters["link"] = symbolLink + symbol + "/";
                    else
                        parameters["link"] = littleURL + "/";

                    // _success and the success phrase are set only after the post returns without
                    // throwing.
                    client.Post("/me/feed", parameters);
                    _success = true;
                    _message = SuccessMessage;
                }
                catch (Exception ex)
                {
                    // The exception is mapped to one of the configured error phrases.
                    _message = ProcessError(ex);
                    // Clearing the flag makes the share constructor show the login dialog next
                    // time.
                    GuiEnvironment.isFacebookInintialized = false;
                }
            }
            else
                _message = CollaboratePhrase("FB_ERROR_0");
        }

        /// <summary>
        /// Example: "AI_ABC" gives "$ABC". Text with no underscore, or with more than one, gives
        /// just "$".
        /// </summary>
        private string getSymbol(string data)
        {
            string symbol = "";
            string[] parts = data.Split('_');
            // Only exactly two parts yield a symbol.
            if (parts.Length == 2)
                symbol = parts[1];
            return "$" + symbol;
        }

        /// <summary>
        /// Clears _email and _message first, so every path leaves them reflecting this call only.
        /// </summary>
        private void getEmailAddress()
        {
            _email = "";
            _message = "";
            // The token is read from freshly loaded settings rather than from a caller's object.
            LoginSettings loginSettings = new LoginSettings();
            try
            {
                FacebookClient client = new FacebookClient(loginSettings.oAuthAccessTokenLoginThruFacebook);
                // Three separate Graph requests fetch the e-mail, first name and last name.
                IDictionary<string, object> emailResult = (IDictionary<string, object>)client.Get("/me?fields=email");
                // The names are read only when the e-mail field is present.
                if (emailResult.ContainsKey("email"))
                {
                    _email = emailResult["email"].ToString();
                    IDictionary<string, object> firstNameResult = (IDictionary<string, object>)client.Get("/me?fields=first_name");
                    _firstName = firstNameResult["first_name"].ToString();
                    IDictionary<string, object> lastNameResult = (IDictionary<string, object>)client.Get("/me?fields=last_name");
                    _lastName = lastNameResult["last_name"].ToString();
                    // Marks the Facebook login as used and saves it.
                    loginSettings.LoginApp = "1";
                    loginSettings.Save();
                }
                else
                {
                    // Without an e-mail the stored token is cleared, so the next login constructor
                    // goes through the dialogs.
                    _email = "";
                    loginSettings.oAuthAccessTokenLoginThruFacebook = "";
                    loginSettings.Save();
                }
            }
            catch (Exception ex)
            {
                // Any failure clears and saves the token, and the full exception text becomes the
                // message.
                string errorText = ex.ToString();
                loginSettings.oAuthAccessTokenLoginThruFacebook = "";
                loginSettings.Save();
                _message = errorText;
                _email = "";
            }
        }

        /// <summary>
        /// Resets both the stored token and the login flag, then saves.
        /// </summary>
        private void debugClearLoginSettings(LoginSettings loginSettings)
        {
            loginSettings.oAuthAccessTokenLoginThruFacebook = "";
            loginSettings.LoginApp = "0";
            loginSettings.Save();
        }
    }
}
