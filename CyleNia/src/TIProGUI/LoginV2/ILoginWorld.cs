using System.Drawing;

namespace CyleNia.TIProGUI.LoginV2
{
    /// <summary>
    /// What the login window stands on: the saved login, the words and links of the program's
    /// configuration, and the connection the login is handed to.
    /// </summary>
    public interface ILoginWorld
    {
        Image Logo();
        void Log(string message);
        /// <summary>The link with this name in the login phrases (HYPERLINK1 create an account, HYPERLINK3 forgot password), or null.</summary>
        LoginLink Link(string name);
        string Phrase(string name);
        bool OffersSavedLogin { get; }
        string SavedUserName { get; }
        string SavedPassword { get; }
        bool SavedPasswordIsKept { get; }
        /// <summary>Keeps the login just handed over, with its password only when asked to.</summary>
        void Remember(string password, bool keepPassword);
        void UseCredentials(string userName, string password);
        void OpenAddress(string address);
    }
}
