using System;

namespace CyleNia.TIProGUI.HostLogging
{
    public enum HostLogTokenAction
    {
        /// <summary>No attempt this time; send nothing.</summary>
        None,

        /// <summary>Send the token already held.</summary>
        UseHeldToken,

        /// <summary>Take a fresh token from auth and send that.</summary>
        LogIn,
    }

    /// <summary>
    /// When a remote log entry may carry a token, and when auth is worth another login.
    /// Pure, so the rules can be tested without the GUI or the network.
    /// </summary>
    public sealed class HostLogTokenRules
    {
        /// <summary>How long login is held back once too many logins in a row have failed.</summary>
        public static readonly TimeSpan PauseLength = TimeSpan.FromMinutes(30);

        /// <summary>How many consecutive failed logins are allowed before the pause starts.</summary>
        public const int FailuresBeforePause = 3;

        /// <summary>
        /// A token from a login that has not been refused within this time counts as
        /// accepted, and the failure count starts over.
        /// </summary>
        public static readonly TimeSpan RejectedLoginWindow = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Consecutive failures: a login whose token is taken as accepted resets this to zero.
        /// </summary>
        int _failures;
        DateTime _lastFailureUtc = DateTime.MinValue;

        /// <summary>
        /// Compared with the held token to tell a newly written token from one that already went
        /// out.
        /// </summary>
        string _lastSentToken;
        string _lastLoginToken;
        DateTime _lastLoginUtc = DateTime.MinValue;
        /// <summary>
        /// True from a successful login until its token is either refused within the window or
        /// outlives it.
        /// </summary>
        bool _awaitingAcceptance;

        /// <summary>
        /// Signed in means the global settings have arrived and there are credentials
        /// to log in with.
        /// </summary>
        public static bool IsSignedIn(string userName, string password, bool receivedGlobalSettings)
        {
            // The password is only checked for empty, not whitespace, so a password of spaces
            // still counts.
            return receivedGlobalSettings
                && !string.IsNullOrWhiteSpace(userName)
                && !string.IsNullOrEmpty(password);
        }

        public int Failures => _failures;

        /// <summary>Whether log in is currently being held back because it has been failing.</summary>
        public bool IsPaused(DateTime nowUtc)
        {
            return !CanLogIn(nowUtc);
        }

        /// <summary>
        /// What to send with the next request, given the token held now and whether a
        /// fresh one has been asked for outright.
        /// </summary>
        /// <param name="signedIn">See <see cref="IsSignedIn"/>.</param>
        /// <param name="heldToken">The token the user holds now, or null.</param>
        /// <param name="forceRefresh">The last request was refused.</param>
        public HostLogTokenAction Decide(bool signedIn, string heldToken, bool forceRefresh, DateTime nowUtc)
        {
            if (!signedIn)
            {
                return HostLogTokenAction.None;
            }

            // An empty token is treated the same as none.
            string held = string.IsNullOrEmpty(heldToken) ? null : heldToken;

            // A login that has not been refused within the window counts as accepted.
            if (_awaitingAcceptance && nowUtc - _lastLoginUtc >= RejectedLoginWindow)
            {
                _awaitingAcceptance = false;
                _failures = 0;
            }

            if (forceRefresh)
            {
                // A token written since the last attempt has not been given a chance to
                // fail yet, and another login now would throw it away.
                if (held != null && !SameToken(held, _lastSentToken))
                {
                    return HostLogTokenAction.UseHeldToken;
                }

                // A refresh asked for soon after a login, with that login's token the
                // last one sent, means the login's token was refused.
                if (_awaitingAcceptance && SameToken(_lastSentToken, _lastLoginToken)
                    && nowUtc - _lastLoginUtc < RejectedLoginWindow)
                {
                    _awaitingAcceptance = false;
                    _failures++;
                    _lastFailureUtc = nowUtc;
                }

                // Only logs in while fewer than three failures stand or the 30-minute pause has
                // run out.
                return CanLogIn(nowUtc) ? HostLogTokenAction.LogIn : HostLogTokenAction.None;
            }

            if (held != null)
            {
                // A new token is always worth a try; one already sent is held back while
                // login is paused.
                if (!SameToken(held, _lastSentToken))
                {
                    return HostLogTokenAction.UseHeldToken;
                }
                // Resending the same token during a pause returns None, so a refused token is not
                // sent again and again.
                return IsPaused(nowUtc) ? HostLogTokenAction.None : HostLogTokenAction.UseHeldToken;
            }

            return CanLogIn(nowUtc) ? HostLogTokenAction.LogIn : HostLogTokenAction.None;
        }

        /// <summary>A login gave a token; it waits to be seen accepted or refused.</summary>
        public void LoginSucceeded(string token, DateTime nowUtc)
        {
            _lastLoginToken = token;
            _lastLoginUtc = nowUtc;
            _awaitingAcceptance = true;
        }

        /// <summary>A login was asked for and did not give a token.</summary>
        public void LoginFailed(DateTime nowUtc)
        {
            _failures++;
            _lastFailureUtc = nowUtc;
        }

        /// <summary>A request went out with the token <see cref="Decide"/> named.</summary>
        public void TokenSent(string token)
        {
            _lastSentToken = token;
        }

        bool CanLogIn(DateTime nowUtc)
        {
            // Example: three failures, the last at 10:00, allow the next login at 10:30.
            return _failures < FailuresBeforePause || nowUtc - _lastFailureUtc >= PauseLength;
        }

        static bool SameToken(string a, string b)
        {
            return string.Equals(a, b, StringComparison.Ordinal);
        }
    }
}
