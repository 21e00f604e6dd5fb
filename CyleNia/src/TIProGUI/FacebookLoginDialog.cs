using System;
using System.Windows.Forms;
using Facebook;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Facebook sign-in in a browser. When Facebook redirects with an access token the token is
    /// saved (into the social settings for posting, or the login settings for signing in) and
    /// FacebookOAuthResult is set; it stays null when the user closes the window first.
    /// </summary>
    public class FacebookLoginDialog : OAuthBrowserDialog
    {
        private const string DIALOG = "https://www.facebook.com/dialog/oauth";

        private readonly SocialSettings _socialSettings;
        private readonly LoginSettings _loginSettings;

        public FacebookOAuthResult FacebookOAuthResult { get; private set; }

        public FacebookLoginDialog(string appId, string[] extendedPermissions, SocialSettings socialSettings)
            : base("Facebook", Address(appId, extendedPermissions), "access_token=")
        {
            _socialSettings = socialSettings;
            FormClosed += FacebookLoginDialog_FormClosed;
        }

        /// <summary>
        /// For signing in. The window only asks when it is shown; showLoginPage asks Facebook to
        /// show its sign-in page even for a user who is already signed in there.
        /// </summary>
        public FacebookLoginDialog(string appId, string[] extendedPermissions, LoginSettings loginSettings, bool showLoginPage)
            : base("Facebook", Address(appId, extendedPermissions) + (showLoginPage ? "&auth_type=reauthenticate" : ""), "access_token=")
        {
            _loginSettings = loginSettings;
            FormClosed += FacebookLoginDialog_FormClosed;
        }

        private static string Address(string appId, string[] extendedPermissions)
        {
            return DIALOG + "?response_type=token&display=popup&client_id=" + Uri.EscapeDataString(appId ?? "")
                + "&redirect_uri=" + Uri.EscapeDataString(Key("FACEBOOK", "REDIRECT"))
                + "&scope=" + Uri.EscapeDataString(string.Join(",", extendedPermissions ?? new string[0]));
        }

        private void FacebookLoginDialog_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (null == ResultAddress)
                return;
            string token = Parameter(ResultAddress, "access_token");
            FacebookOAuthResult = new FacebookOAuthResult();
            if (token == "")
                return;
            if (null != _socialSettings)
            {
                _socialSettings.oAuthAccessTokenFacebook = token;
                _socialSettings.Save();
            }
            if (null != _loginSettings)
            {
                _loginSettings.oAuthAccessTokenLoginThruFacebook = token;
                _loginSettings.Save();
            }
        }
    }
}
