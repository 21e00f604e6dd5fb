using System.Collections.Generic;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// Access to the Holly strategy window: a good connection is needed first,
    /// then the "ai" authorization.
    /// </summary>
    public enum HollyAccess { Allowed, NoConnection, NoPermission }

    public static class HollyAccessRules
    {
        public const string AuthorizationKey = "ai";

        public static HollyAccess Evaluate(bool accountGood,
            IDictionary<string, bool> authorizations)
        {
            // A bad connection is reported before permission is checked, even when the user has
            // the authorization.
            if (!accountGood) return HollyAccess.NoConnection;
            // Permission needs the "ai" key to be present and set to true. A null dictionary, an
            // empty one, a missing key or a false value all count as no permission.
            bool allowed = authorizations != null && authorizations.Count > 0
                && authorizations.ContainsKey(AuthorizationKey) && authorizations[AuthorizationKey];
            if (!allowed) return HollyAccess.NoPermission;
            return HollyAccess.Allowed;
        }

        /// <summary>Text for the overlay: No Connection when not connected; a
        /// user without permission sees the marketing copy or a default
        /// message; otherwise nothing.</summary>
        public static string Message(HollyAccess access, string marketingMessage)
        {
            switch (access)
            {
                case HollyAccess.NoConnection: return "No Connection";
                case HollyAccess.NoPermission:
                    return string.IsNullOrEmpty(marketingMessage)
                        ? "You do not have permission to use this window."
                        : marketingMessage;
                default: return "";
            }
        }

        /// <summary>The marketing link + user marketing data + "product=ai",
        /// only for a user who lacks permission.</summary>
        public static string LinkFor(HollyAccess access, string marketingLink, string userMarketingData)
        {
            // A link is built only for a user without permission who has a marketing link. Every
            // other case returns null.
            if (access != HollyAccess.NoPermission) return null;
            if (string.IsNullOrEmpty(marketingLink)) return null;
            // The three parts are joined as they are, with no separator added between them.
            return marketingLink + userMarketingData + "product=ai";
        }
    }
}
