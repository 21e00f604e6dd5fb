using System.Collections.Generic;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>One account, as a post-trade scan's "Send to" control shows it.</summary>
    public sealed class OmMmAccount
    {
        public string Name = "";

        /// <summary>How the account is shown, when it differs from its name.</summary>
        public string Display;
        public bool IsSim;
        public bool Running;
        public bool IsDefault;

        public string Shown
        {
            get { return string.IsNullOrEmpty(Display) ? Name : Display; }
        }
    }

    /// <summary>Which accounts a scan can send to, and which of them is the default.</summary>
    public sealed class OmMmAccounts
    {
        public List<OmMmAccount> Accounts = new List<OmMmAccount>();
        public string Error;

        public bool NoDefaults;
        public OmMmDefaults Current;

        /// <summary>The account marked as the default, if any.</summary>
        public OmMmAccount Default
        {
            get
            {
                foreach (var a in Accounts)
                    if (a.IsDefault)
                        return a;
                // Unlike the simulator accounts' Default, there is no fall back to the first
                // account.
                return null;
            }
        }

        public OmMmAccount Find(string name)
        {
            foreach (var a in Accounts)
                if (a.Name == name)
                    return a;
            return null;
        }

        /// <summary>
        /// Marks one account as the default: a running simulator first, then the simulator with the
        /// paper trading name, then any simulator.
        /// </summary>
        public static void PickDefault(List<OmMmAccount> accounts, string paperTradingName)
        {
            if (accounts == null || accounts.Count == 0)
                return;
            // Every mark is cleared first, so at most one account is left marked afterwards.
            foreach (var a in accounts)
                a.IsDefault = false;
            // Only simulators can be picked; a list without one is left with no default at all.
            var pick = accounts.Find(a => a.IsSim && a.Running)
                ?? accounts.Find(a => a.IsSim && string.Equals(a.Name, paperTradingName, System.StringComparison.OrdinalIgnoreCase))
                ?? accounts.Find(a => a.IsSim);
            if (pick != null)
                pick.IsDefault = true;
        }

        /// <summary>The position size and the exit, in words.</summary>
        public string SizeWords = "";
        public string ExitWords = "";
    }
}
