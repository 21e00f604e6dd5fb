using System;
using System.Diagnostics;
using System.Drawing;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.LoginV2
{
    /// <summary>
    /// The login window's world: the saved login in the data folder, the LOGIN_WINDOW phrases
    /// of the configuration, and the connection's LoginManager.
    /// </summary>
    public class LoginWorld : ILoginWorld
    {
        private readonly IConnectionMaster _connection;
        private readonly string _dataDirectory;
        private readonly SavedLogin _saved;
        private string _userName;

        public LoginWorld(IConnectionMaster connection, string dataDirectory)
        {
            _connection = connection;
            _dataDirectory = dataDirectory;
            // The saved login is read once, here. Later calls to Remember write the file but don't
            // change the Saved* values.
            _saved = SavedLogin.Read(dataDirectory);
        }

        public Image Logo()
        {
            return GuiEnvironment.Icon.ToBitmap();
        }

        public void Log(string message)
        {
            GuiEnvironment.LogMessage(message);
        }

        private static System.Collections.Generic.List<System.Xml.XmlNode> Phrases
        {
            // Looked up again on every access, so the phrases always come from the current
            // configuration.
            get { return XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "LOGIN_WINDOW"), "PHRASES"); }
        }

        public LoginLink Link(string name)
        {
            var node = XmlHelper.Node(Phrases, name);
            string address = XmlHelper.Property(node, "URL", "");
            // A link with a missing or empty URL gives null, even when it has text. The text
            // itself may be empty.
            if (address == "")
                return null;
            return new LoginLink(XmlHelper.PropertyForCulture(node, "TEXT", ""), address);
        }

        public string Phrase(string name)
        {
            // A missing phrase gives null, not an empty string.
            return XmlHelper.PropertyForCulture(XmlHelper.Node(Phrases, name), "TEXT", null);
        }

        public bool OffersSavedLogin { get { return null != _saved; } }
        public string SavedUserName { get { return _saved?.UserName; } }
        public string SavedPassword { get { return _saved?.Password; } }
        public bool SavedPasswordIsKept { get { return null != _saved && _saved.PasswordIsKept; } }

        public void UseCredentials(string userName, string password)
        {
            // Kept for Remember, which saves this name. If Remember runs before any credentials
            // are used, the name written is null.
            _userName = userName;
            _connection.LoginManager.Username = userName;
            _connection.LoginManager.Password = password;
        }

        public void Remember(string password, bool keepPassword)
        {
            new SavedLogin { UserName = _userName, Password = password, PasswordIsKept = keepPassword }.Write(_dataDirectory);
        }

        public void OpenAddress(string address)
        {
            Process.Start(address);
        }
    }
}
