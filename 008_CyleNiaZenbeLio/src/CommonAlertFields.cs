using System;
using CyleNia.MiscSupport;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Encapsulates some strings that the server is likey to send us.  Don't assume the 
    /// server will send us these things.  Rather think of this as a list of things the client 
    /// might want to ask for.  
    /// </summary>
    public static class CommonAlertFields
    {
        /// <summary>
        /// Typed as Object, unlike the others, so it fits RowData's Object keys directly.
        /// </summary>
        public static readonly Object 
            ALERT_TYPE = "TYPE";
        /// <summary>
        /// Text in English describing the alert.  
        /// </summary>
        public static readonly String 
            DESCRIPTION = "DESCRIPTION";
        /// <summary>
        /// The data in this alert came before the user logged in.  This happens if the 
        /// server keeps track of your data, and then sends any remaining alerts after 
        /// you reconnect.  
        /// </summary>
        public static readonly String 
            HISTORICAL = "HISTORICAL";
    }
}
