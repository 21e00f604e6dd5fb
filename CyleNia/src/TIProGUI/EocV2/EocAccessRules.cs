using System.Collections.Generic;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>Whether a customer may open End of Candle.  A connection that cannot prove the customer holds the
    /// entitlement is treated as not allowed.</summary>
    public static class EocAccessRules
    {
        /// <summary>The authorisation whose absence means the customer may not use this window (rbi_gbi).</summary>
        public const string Authorization = "rbi_gbi";
        /// <summary>The marketing-schedule product behind that authorisation (rbi).</summary>
        public const string MarketingProduct = "rbi";

        public static EocAccess Evaluate(bool accountGood, IDictionary<string, bool> authorizations)
        {
            // An account that is not good reports no connection before authorisations are looked
            // at.
            if (!accountGood)
                return EocAccess.NoConnection;
            // A missing, empty or false entry for the authorisation all mean no permission.
            if (authorizations != null && authorizations.Count > 0
                && authorizations.ContainsKey(Authorization) && authorizations[Authorization])
                return EocAccess.Allowed;
            return EocAccess.NoPermission;
        }

        /// <summary>The words to show the customer.</summary>
        public static string Message(EocAccess access, string marketingMessage)
        {
            switch (access)
            {
                case EocAccess.NoConnection:
                    return "No Connection";
                case EocAccess.NoPermission:
                    // The marketing text replaces the default refusal whenever there is any.
                    return string.IsNullOrEmpty(marketingMessage) ? "You do not have permission to use this window." : marketingMessage;
                default:
                    return "";
            }
        }

        /// <summary>The marketing link with the customer's marketing key and the product named, or null when there is
        /// nothing to show.</summary>
        public static string LinkFor(EocAccess access, string marketingLink, string userMarketingData)
        {
            if (access != EocAccess.NoPermission || string.IsNullOrEmpty(marketingLink))
                return null;
            // No separator is added, so marketingLink and userMarketingData must already end where
            // the next parameter starts.
            return marketingLink + userMarketingData + "product=" + MarketingProduct;
        }
    }
}
