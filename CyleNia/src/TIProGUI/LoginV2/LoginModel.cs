using System;
using System.ComponentModel;

namespace CyleNia.TIProGUI.LoginV2
{
    /// <summary>
    /// What the Login window shows and asks for.  It reads the saved login from an ILoginWorld,
    /// hands the entered login to that same world, and says it is finished with Finished.
    /// </summary>
    public sealed class LoginModel : INotifyPropertyChanged
    {
        private readonly ILoginWorld _world;
        private bool _savePassword;
        private bool _badCredentials;
        private bool _closedXButton;
        private bool _finished;
        private string _userName = "";
        private string _password = "";
        private string _errorMessage = "";

        /// <summary>
        /// Takes the world the window stands on and fills the form with whatever it already knows.
        /// </summary>
        public LoginModel(ILoginWorld world, bool badCredentials = false, string errorMessage = "")
        {
            if (world == null) throw new ArgumentNullException("world");
            _world = world;
            Text = LoginText.From(world);
            // The saved name, password and keep choice are read only when the world offers a saved
            // login; otherwise the form starts empty and unticked.
            if (world.OffersSavedLogin)
            {
                _userName = world.SavedUserName ?? "";
                _password = world.SavedPassword ?? "";
                _savePassword = world.SavedPasswordIsKept;
            }
            Forgot = Plainly(world.Link("HYPERLINK3"));
            Create = Plainly(world.Link("HYPERLINK1"));
            _badCredentials = badCredentials;
            // A null message is held as empty, so Error falls back to its standard words when
            // badCredentials is true.
            _errorMessage = errorMessage ?? "";
        }

        // Keeps the address of the link and makes its words plain.
        private static LoginLink Plainly(LoginLink link)
        {
            // A missing link stays null rather than becoming an empty one, so the window can hide
            // it.
            return link == null ? null : new LoginLink(LoginText.Plain(link.Text), link.Address);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Says the model is finished with the person.  True from Submit, after the login has been
        /// handed to the world; false when the window is given up.
        /// </summary>
        public event Action<bool> Finished;

        /// <summary>
        /// Every word on the window, built once when the model is made.
        /// </summary>
        public LoginText Text { get; private set; }

        /// <summary>
        /// The link for a forgotten password, its words made plain.  Null when the world has none.
        /// </summary>
        public LoginLink Forgot { get; private set; }

        /// <summary>
        /// The link for making a new login, its words made plain.  Null when the world has none.
        /// </summary>
        public LoginLink Create { get; private set; }

        public string UserName
        {
            get { return _userName; }
            set
            {
                var value2 = value ?? "";
                // Null becomes an empty string, and the event is raised only on a real change,
                // which keeps a two-way binding from looping.
                if (_userName != value2) { _userName = value2; Raise("UserName"); }
            }
        }

        public string Password
        {
            get { return _password; }
            set
            {
                var value2 = value ?? "";
                if (_password != value2) { _password = value2; Raise("Password"); }
            }
        }

        public bool SavePassword
        {
            get { return _savePassword; }
            set { if (_savePassword != value) { _savePassword = value; Raise("SavePassword"); } }
        }

        public bool BadCredentials { get { return _badCredentials; } }

        /// <summary>
        /// The reason for the refusal, when one is known; otherwise Error says "Bad Username or
        /// Password".
        /// </summary>
        public string ErrorMessage { get { return _errorMessage; } }

        /// <summary>
        /// True once the window was given up, so the reason for it can be reported after the
        /// window has gone.
        /// </summary>
        public bool ClosedXButton { get { return _closedXButton; } set { _closedXButton = value; } }

        /// <summary>
        /// The words the refusal part shows.
        /// </summary>
        public string Error
        {
            get
            {
                if (!_badCredentials) return "";
                // A message of only spaces counts as unknown and gets the standard words.
                return string.IsNullOrWhiteSpace(_errorMessage) ? "Bad Username or Password" : _errorMessage;
            }
        }

        public bool HasError { get { return Error.Length > 0; } }

        /// <summary>
        /// True once the person is through the window for good.
        /// </summary>
        public bool IsFinished { get { return _finished; } }

        /// <summary>
        /// Hands the login to the world, keeps it as asked, and finishes the window.  Returns true
        /// when it happened; false when the window had already finished, the form was refused, or
        /// the login could not be handed over.
        /// </summary>
        public bool Submit()
        {
            if (_finished) return false;
            var name = _userName ?? "";
            var secret = _password ?? "";
            // An empty form or the user name DEMO gets the same refusal a wrong password gets.
            if (name == "DEMO" || name.Trim() == "" || secret == "")
            {
                // The refusal is raised here rather than thrown, so the window stays open and
                // shows the words from Error; the entered name and password are left as typed.
                _badCredentials = true;
                // The checks run in this order, so an empty name wins over an empty password, and
                // DEMO with a password falls through to the general refusal words.
                if (name.Trim() == "") _errorMessage = "Empty user name, re-enter user name.";
                else if (secret.Trim() == "") _errorMessage = "Empty password, re-enter password.";
                else _errorMessage = "Bad Username or Password";
                RaiseError();
                return false;
            }
            // If handing over the login throws, nothing is remembered and the window is not
            // finished, so the person can submit again.
            try { _world.UseCredentials(name, secret); }
            catch (Exception e)
            {
                _world.Log("LoginV2 - could not hand the login to the connection: " + e.Message);
                _badCredentials = true;
                _errorMessage = "The login could not be started. Please try again.";
                RaiseError();
                return false;
            }
            // A failed save does not stop the login from being used.
            try { _world.Remember(secret, _savePassword); }
            catch (Exception e) { _world.Log("LoginV2 - could not keep the login: " + e.Message); }
            // The refusal from an earlier try is cleared only after the login was handed over, so
            // a failed hand-over keeps its own message.
            _badCredentials = false;
            _errorMessage = "";
            RaiseError();
            // Finished is set before the event is raised, so a handler that calls Submit or GiveUp
            // again gets false or does nothing.
            _finished = true;
            _world.Log("LoginV2 - logging in" + (_savePassword ? ", password kept" : ", password not kept"));
            // The handler is copied first so one removed on another thread between the null check
            // and the call is not invoked as null.
            var finished = Finished;
            if (finished != null) finished(true);
            return true;
        }

        /// <summary>
        /// The window is closed without submitting; nothing is kept.
        /// </summary>
        public void GiveUp()
        {
            // Once Submit has succeeded, closing the window must not raise Finished a second time
            // with false.
            if (_finished) return;
            // Set before Finished is raised so a handler can already read why the window went
            // away.
            _closedXButton = true;
            _finished = true;
            var finished = Finished;
            if (finished != null) finished(false);
        }

        /// <summary>
        /// Opens a link only when it is an http or https address.  Returns false when nothing was
        /// opened.
        /// </summary>
        public bool OpenLink(LoginLink link)
        {
            if (link == null || string.IsNullOrWhiteSpace(link.Address)) return false;
            Uri open;
            // Only absolute http or https addresses pass, so a file path, a relative address or
            // another scheme is logged and never opened.
            if (!Uri.TryCreate(link.Address.Trim(), UriKind.Absolute, out open)
                || (open.Scheme != Uri.UriSchemeHttp && open.Scheme != Uri.UriSchemeHttps))
            {
                _world.Log("LoginV2 - a link that is not a web address was not opened: [" + link.Address + "]");
                return false;
            }
            // The normalised AbsoluteUri is opened, not the raw text; surrounding spaces were
            // trimmed for parsing.
            try { _world.OpenAddress(open.AbsoluteUri); return true; }
            catch (Exception e)
            {
                _world.Log("LoginV2 - could not open [" + open.AbsoluteUri + "]: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// All four are raised together because Error and HasError are derived from BadCredentials
        /// and ErrorMessage and have no setters of their own.
        /// </summary>
        private void RaiseError()
        {
            Raise("BadCredentials");
            Raise("ErrorMessage");
            Raise("Error");
            Raise("HasError");
        }

        private void Raise(string property)
        {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(property));
        }
    }

    /// <summary>
    /// What is decided once the login window is taken off the screen: whether the program quits,
    /// and whether a refusal still has to be remembered for the next login.
    /// </summary>
    public sealed class LoginAftermath
    {
        /// <summary>
        /// True when the window was shown at launch and there is no login to try.
        /// </summary>
        public static bool QuitsTheProgram(bool atLaunch, bool loginToTry)
        {
            // For example, shown at launch with nothing to try gives true; opened later gives
            // false whatever else holds.
            return atLaunch && !loginToTry;
        }

        /// <summary>
        /// What the window's refusal leaves behind.  A refusal is kept only when the window was
        /// opened for one; then the login is forgotten and asking stops.
        /// </summary>
        public static LoginAftermath Of(bool openedForRefusal, bool windowBadCredentials, string windowErrorMessage)
        {
            // With no refusal in the window, nothing is forgotten and asking goes on.
            if (!windowBadCredentials)
                return new LoginAftermath { BadCredentials = false, ErrorMessage = "" };
            if (openedForRefusal)
                return new LoginAftermath
                {
                    BadCredentials = true,
                    ErrorMessage = windowErrorMessage ?? "",
                    ForgetLogin = true,
                    StopAsking = true,
                };
            // A refusal made in a window not opened for one is dropped, leaving the next login
            // unaffected.
            return new LoginAftermath { BadCredentials = false, ErrorMessage = "" };
        }

        public bool BadCredentials { get; private set; }
        public string ErrorMessage { get; private set; }
        public bool ForgetLogin { get; private set; }
        public bool StopAsking { get; private set; }
    }
}
