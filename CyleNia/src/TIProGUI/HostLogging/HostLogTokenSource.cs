using System;
using CyleNia.MiscSupport;
using CyleNia.RemoteLogging;
using CyleNia.TIProGUI.AIAssistant;

namespace CyleNia.TIProGUI.HostLogging
{
    /// <summary>
    /// Supplies the token for remote logging requests: the session token while it is
    /// valid, or a fresh login when a request was refused. One instance is shared by
    /// every request, so each decision is made under a lock.
    /// </summary>
    public sealed class HostLogTokenSource : ILogTokenSource
    {
        /// <summary>
        /// Each delegate is read anew on every call, so the rules see the session as it is now.
        /// </summary>
        readonly Func<bool> _isSignedIn;
        readonly Func<string> _heldToken;
        readonly Func<string> _logIn;
        readonly Func<DateTime> _utcNow;
        readonly object _gate = new object();
        readonly HostLogTokenRules _rules = new HostLogTokenRules();

        public HostLogTokenSource(Func<bool> isSignedIn, Func<string> heldToken, Func<string> logIn, Func<DateTime> utcNow)
        {
            _isSignedIn = isSignedIn ?? throw new ArgumentNullException(nameof(isSignedIn));
            _heldToken = heldToken ?? throw new ArgumentNullException(nameof(heldToken));
            _logIn = logIn ?? throw new ArgumentNullException(nameof(logIn));
            _utcNow = utcNow ?? throw new ArgumentNullException(nameof(utcNow));
        }

        /// <summary>
        /// The real thing, wired to the way the rest of the GUI gets and remembers a
        /// token.
        /// </summary>
        public static HostLogTokenSource ForHost()
        {
            return new HostLogTokenSource(
                () => HostLogTokenRules.IsSignedIn(TIUserSession.UserName, TIUserSession.Password, GuiEnvironment.ReceivedGlobalSettings),
                () => TIUserSession.TokenNewIsValid() ? TIUserSession.TokenNew : null,
                AIAssistantAuth.GetJwt,
                () => DateTime.UtcNow);
        }

        public string GetToken(bool forceRefresh)
        {
            lock (_gate)
            {
                bool signedIn = _isSignedIn();
                // When signed out the held token is not read, since Decide ignores it anyway.
                string held = signedIn ? _heldToken() : null;

                switch (_rules.Decide(signedIn, held, forceRefresh, _utcNow()))
                {
                    case HostLogTokenAction.UseHeldToken:
                        _rules.TokenSent(held);
                        return held;

                    case HostLogTokenAction.LogIn:
                        string token;
                        // A throwing login is counted the same as one returning no token, so it
                        // feeds the pause.
                        try
                        {
                            token = _logIn();
                        }
                        catch (Exception)
                        {
                            token = null;
                        }
                        if (string.IsNullOrEmpty(token))
                        {
                            _rules.LoginFailed(_utcNow());
                            return null;
                        }
                        // Order matters: LoginSucceeded then TokenSent, so the next refusal finds
                        // the sent token equal to the login token.
                        _rules.LoginSucceeded(token, _utcNow());
                        _rules.TokenSent(token);
                        return token;

                    // None: nothing is sent, and no state changes.
                    default:
                        return null;
                }
            }
        }
    }
}
