namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// The login information held offline is either waiting to know whether it is good or not, or it is out of date because someone logged in so someone else had to be logged out, or the information is good.
    /// </summary>
    public enum AccountStatus
    {
        /// <summary>
        /// no one is logged in and we are waiting for something
        /// </summary>
        Waiting,
        /// <summary>
        /// the account information is good
        /// </summary>
        Good,
        /// <summary>
        /// the account information has expired because we logged into a different account so this program has to sit out for a while
        /// </summary>
        AnotherUser,
        /// <summary>
        /// this account information is not good because you supplied the wrong account name/email
        /// </summary>
        BadUserName,
        /// <summary>
        /// this account information is not good because you supplied the wrong password (this name exists)
        /// </summary>
        BadPassword,
        /// <summary>
        /// the client enters this state if the login request should have worked, but it was rejected because there was a requirement for another payment.
        /// </summary>
        RequirePayment,
        /// <summary>
        /// The server is being upgraded; the client should try again later.
        /// </summary>
        UpgradingServers,
        /// <summary>
        /// The account has no paid membership.
        /// </summary>
        Free,
        /// <summary>
        /// The membership does not cover this program.
        /// </summary>
        BadMembership,
        /// <summary>
        /// A Lightspeed account, which connects through the broker.
        /// </summary>
        Lightspeed,
        // Names the GUI reads for the states above.
        Valid = Good,
        OK = Good,
        Active = Good,
        ACTIVE = Good,
        Authenticated = Good,
        Available = Good,
        DoubleLogin = AnotherUser,
        ExpiredAccount = RequirePayment
    }
}
