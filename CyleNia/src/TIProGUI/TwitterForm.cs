using System;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Lets the user allow us to post to Twitter: shows the sign-in page and, when Twitter sends the
    /// verifier back, stores the user's token pair in the social settings and in the client.
    /// </summary>
    public class TwitterForm : OAuthBrowserDialog
    {
        private readonly oAuthTwitter _oAuth;
        private readonly SocialSettings _socialSettings;

        public TwitterForm(oAuthTwitter oAuth, SocialSettings socialSettings)
            : base("Twitter", oAuth.AuthorizationLinkGet(), "oauth_verifier=")
        {
            _oAuth = oAuth;
            _socialSettings = socialSettings;
            FormClosed += TwitterForm_FormClosed;
        }

        private void TwitterForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (ResultAddress == null)
                return;
            _oAuth.AccessTokenGet(OAuthBrowserDialog.Parameter(ResultAddress, "oauth_token"), OAuthBrowserDialog.Parameter(ResultAddress, "oauth_verifier"));
            if (_oAuth.TokenSecret == "")
                return;
            _socialSettings.oAuthTokenTwitter = _oAuth.Token;
            _socialSettings.oAuthTokenSecretTwitter = _oAuth.TokenSecret;
            _socialSettings.Save();
        }
    }
}
