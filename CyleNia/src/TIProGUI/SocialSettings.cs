using System;
using System.IO;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Tokens and choices that are kept between runs in a small XML file in the data directory.
    /// Each instance reads the file when it is made; Save() writes every value back.
    /// </summary>
    public abstract class SavedTokenSettings
    {
        private readonly string _fileName;
        private readonly XmlDocument _document = new XmlDocument();

        protected SavedTokenSettings(string fileName)
        {
            _fileName = fileName;
            try
            {
                string path = FullPath;
                if (path != null && File.Exists(path))
                    _document.Load(path);
            }
            catch
            {   // A damaged file counts as no saved values.
                _document.RemoveAll();
            }
            if (_document.DocumentElement == null)
                _document.AppendChild(_document.CreateElement("SETTINGS"));
        }

        private string FullPath
        {
            get
            {
                string directory = GuiEnvironment.DataDirectory;
                return string.IsNullOrEmpty(directory) ? null : Path.Combine(directory, _fileName);
            }
        }

        protected string Get(string name)
        {
            return _document.DocumentElement.Property(name, "");
        }

        protected void Set(string name, string value)
        {
            _document.DocumentElement.SetProperty(name, value ?? "");
        }

        protected bool GetBool(string name, bool defaultValue)
        {
            return _document.DocumentElement.Property(name, defaultValue);
        }

        protected void SetBool(string name, bool value)
        {
            _document.DocumentElement.SetProperty(name, value);
        }

        public void Save()
        {
            string path = FullPath;
            if (path == null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            _document.Save(path);
        }
    }

    /// <summary>
    /// What the user allowed us to post to: the tokens of each social network, and which networks a
    /// StockTwits post is passed on to.
    /// </summary>
    public class SocialSettings : SavedTokenSettings
    {
        public SocialSettings() : base("SOCIAL_SETTINGS.XML") { }

        public string oAuthTokenTwitter { get { return Get("TWITTER_TOKEN"); } set { Set("TWITTER_TOKEN", value); } }
        public string oAuthTokenSecretTwitter { get { return Get("TWITTER_TOKEN_SECRET"); } set { Set("TWITTER_TOKEN_SECRET", value); } }
        public string oAuthTokenLinkedIn { get { return Get("LINKEDIN_TOKEN"); } set { Set("LINKEDIN_TOKEN", value); } }
        public string oAuthTokenStockTwits { get { return Get("STOCKTWITS_TOKEN"); } set { Set("STOCKTWITS_TOKEN", value); } }
        public string oAuthAccessTokenFacebook { get { return Get("FACEBOOK_TOKEN"); } set { Set("FACEBOOK_TOKEN", value); } }

        public bool StockTwitConnectTwitter { get { return GetBool("STOCKTWITS_TWITTER", false); } set { SetBool("STOCKTWITS_TWITTER", value); } }
        public bool StockTwitConnectFaceBook { get { return GetBool("STOCKTWITS_FACEBOOK", false); } set { SetBool("STOCKTWITS_FACEBOOK", value); } }
        public bool StockTwitConnectLinkedIn { get { return GetBool("STOCKTWITS_LINKEDIN", false); } set { SetBool("STOCKTWITS_LINKEDIN", value); } }
    }

    /// <summary>
    /// Tokens of the "sign in with Google / Facebook" logins.
    /// </summary>
    public class LoginSettings : SavedTokenSettings
    {
        public LoginSettings() : base("LOGIN_SETTINGS.XML") { }

        public string oAuthRefreshTokenLoginThruGoogle { get { return Get("GOOGLE_REFRESH_TOKEN"); } set { Set("GOOGLE_REFRESH_TOKEN", value); } }
        public string oAuthIdTokenThruGoogle { get { return Get("GOOGLE_ID_TOKEN"); } set { Set("GOOGLE_ID_TOKEN", value); } }
        public string oAuthAccessTokenLoginThruFacebook { get { return Get("FACEBOOK_LOGIN_TOKEN"); } set { Set("FACEBOOK_LOGIN_TOKEN", value); } }

        /// <summary>
        /// Which sign-in was used last: "0" none, "1" Facebook, "2" Google.
        /// </summary>
        public string LoginApp { get { return Get("LOGIN_APP"); } set { Set("LOGIN_APP", value); } }
    }
}
