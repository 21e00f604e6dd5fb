// Stand-in for the Facebook C# SDK's FacebookClient and FacebookOAuthResult (not served here). It
// reaches no Facebook server and signs nobody in: every Graph call fails with an OAuth error.
using System;

namespace Facebook
{
    /// <summary>The failure a Graph call reports.</summary>
    public class FacebookOAuthException : Exception
    {
        public FacebookOAuthException(string message) : base(message) { }
    }

    /// <summary>The outcome of a Facebook sign-in; this stand-in never makes a successful one.</summary>
    public class FacebookOAuthResult
    {
        public bool IsSuccess
        {
            get { return false; }
        }
    }

    /// <summary>A Graph API client for an access token.</summary>
    public class FacebookClient
    {
        public FacebookClient(string accessToken)
        {
        }

        /// <summary>A Graph read; fails, as nobody is signed in.</summary>
        public object Get(string path)
        {
            throw new FacebookOAuthException("(OAuthException) Facebook is not available: " + path);
        }

        /// <summary>A Graph post; fails, as nobody is signed in.</summary>
        public object Post(string path, object parameters)
        {
            throw new FacebookOAuthException("(OAuthException) Facebook is not available: " + path);
        }
    }
}
