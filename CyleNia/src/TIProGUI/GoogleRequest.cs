using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using System.Windows.Forms;
using System.IdentityModel.Tokens.Jwt;
using System.Web.Script.Serialization;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Signs in through Google only when no refresh token is saved, then takes the user's names and
    /// e-mail from the ID token's claims. After construction an empty GoogleEmail means no usable
    /// sign-in.
    /// </summary>
    public class GoogleRequest
    {

        private string _firstName = "";
        private string _lastName = "";
        private string _email = "";
        public string GoogleFirstName
        {
            get {
                return _firstName; 
            }
        }
        public string GoogleLastName
        {
            get { 
                return _lastName; 
            }
        }
        public string GoogleEmail
        {
            get { 
                return _email; 
            }
        }

        public GoogleRequest(Control controlForThreading)
        {
            //Passing in head form so that the MiscHelper.InvokeIfRequired can run the thread on.
            LoginSettings settings = new LoginSettings();
            //This function is if the user doesn't have a saved refresh token.
            GoogleLoginDialog gLoginDialog = new GoogleLoginDialog(settings);
            // The sign-in dialog and the token reads run on the thread that owns
            // controlForThreading.
            MiscHelper.InvokeIfRequired(controlForThreading, delegate
            {
                // A stored token counts as missing when it is either null or empty.
                if ((settings.oAuthRefreshTokenLoginThruGoogle == "") || (settings.oAuthRefreshTokenLoginThruGoogle == null))
                {
                    gLoginDialog.ShowDialog();

                    // A cancelled or failed sign-in leaves access null or without a refresh token,
                    // and the e-mail stays empty.
                    if ((gLoginDialog.access != null) && (gLoginDialog.access.refresh_token != ""))
                    {
                        settings.oAuthRefreshTokenLoginThruGoogle = gLoginDialog.access.refresh_token;
                        //Get the email from Id Token
                        getEmailAddress();
                    }
                    else
                    {
                        _email = "";
                    }
                }
                else
                {
                    //If there is an existing refresh token we can get the email without user needing to sign in.
                    getEmailAddress();
                }
                gLoginDialog.Dispose();
            });

        }

        private void getEmailAddress()
        {
            LoginSettings settings = new LoginSettings();
            //Get the current Id Token from the refresh token
            String response = oAuthGoogle.refresh(settings.oAuthRefreshTokenLoginThruGoogle);
            String idToken = settings.oAuthIdTokenThruGoogle;
            // There is no return here. Reading an empty token below throws, and the catch leaves
            // the e-mail empty.
            if (idToken == "")
            {
                _email = "";
            }

            if (response == "")
            {//Refresh token wasn't valid (account disconnected etc...)
                _email = "";
                return;
            }

            try
            {
                //Read the result from the Id Token to get the user's Email.
                JwtSecurityTokenHandler myHandler = new JwtSecurityTokenHandler();
                JwtSecurityToken mytoken = (JwtSecurityToken)myHandler.ReadToken(idToken);
                Dictionary<string, object> result = mytoken.Payload;

                var serializer = new JavaScriptSerializer();

                // TryGetValue sets these to null when a claim is absent, replacing the ""
                // defaults. Any exception from ToString below ends in the catch.
                object firstName = "";
                object lastName = "";
                object email = "";
                result.TryGetValue("given_name", out firstName);
                result.TryGetValue("family_name", out lastName);
                result.TryGetValue("email", out email);

                if (email.ToString() != "")
                {
                    _email = email.ToString();
                    _firstName = Convert.ToString(firstName);
                    _lastName = Convert.ToString(lastName);
                    // Settings are saved only when the token carried an e-mail claim.
                    settings.LoginApp = "2";
                    settings.Save();
                }
                else
                {//Id Token was invalid
                    _email = "";
                }
            }
            catch
            {
                // Any decoding failure clears only the e-mail. The names keep whatever they held
                // before.
                _email = "";
            }
        }



    }
}
