using System;
using System.Collections.Generic;
using System.Net.Sockets;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public delegate void AccountStatusUpdate(LoginManager source, AccountStatusArgs args);
    /// <summary>
    /// Payload of AccountStatusUpdate; nextPayment is null when unknown. authorizations holds the
    /// paid features the account may use, by name (ACCOUNT_STATUS/AUTHORIZATIONS); empty unless good.
    /// </summary>
    public struct AccountStatusArgs
    {
        public AccountStatus accountStatus;
        public DateTime? nextPayment;
        public int oddsmakerAvailable;
        public Dictionary<string, bool> authorizations;
    }
}
