using System;
using System.Net.Sockets;
using CyleNia.ServerConnection;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    public delegate void AccountStatusUpdate(LoginManager source, AccountStatusArgs args);
    /// <summary>
    /// Payload of AccountStatusUpdate; nextPayment is null when unknown.
    /// </summary>
    public struct AccountStatusArgs
    {
        public AccountStatus accountStatus;
        public DateTime? nextPayment;
        public int oddsmakerAvailable;
    }
}
