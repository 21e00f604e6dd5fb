using System;
using System.IO;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The login kept in the data folder (LOGIN.XML) so the program can log in at launch
    /// without asking. The password is kept only when the user ticked "Save User Name and
    /// Password".
    /// </summary>
    public class SavedLogin
    {
        public const string FILE_NAME = "LOGIN.XML";

        public string UserName { get; set; }
        public string Password { get; set; }
        public bool PasswordIsKept { get; set; }

        /// <summary>Whether the login can be tried without asking.</summary>
        public bool CanLogIn { get { return !string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password); } }

        public static string FileIn(string dataDirectory)
        {
            return Path.Combine(dataDirectory, FILE_NAME);
        }

        /// <summary>
        /// The saved login, or null when there is none or the file does not read.
        /// </summary>
        public static SavedLogin Read(string dataDirectory)
        {
            string fileName = FileIn(dataDirectory);
            if (!File.Exists(fileName))
                return null;
            try
            {
                XmlDocument document = new XmlDocument();
                document.Load(fileName);
                XmlNode login = document.DocumentElement;
                return new SavedLogin
                {
                    UserName = XmlHelper.Property(login, "USER_NAME", ""),
                    Password = XmlHelper.Property(login, "PASSWORD", ""),
                    PasswordIsKept = XmlHelper.Property(login, "PASSWORD_KEPT", false),
                };
            }
            catch (Exception e)
            {
                GuiEnvironment.LogMessage("The saved login could not be read: " + e.Message);
                return null;
            }
        }

        public void Write(string dataDirectory)
        {
            XmlDocument document = new XmlDocument();
            XmlElement login = document.CreateElement("LOGIN");
            document.AppendChild(login);
            XmlHelper.SetProperty(login, "USER_NAME", UserName ?? "");
            if (PasswordIsKept)
                XmlHelper.SetProperty(login, "PASSWORD", Password ?? "");
            XmlHelper.SetProperty(login, "PASSWORD_KEPT", PasswordIsKept);
            document.Save(FileIn(dataDirectory));
        }

        /// <summary>
        /// After a refusal the password is forgotten, so the next launch asks again.
        /// </summary>
        public static void Forget(string dataDirectory)
        {
            SavedLogin saved = Read(dataDirectory);
            if (null == saved)
                return;
            saved.Password = "";
            saved.PasswordIsKept = false;
            saved.Write(dataDirectory);
        }
    }
}
