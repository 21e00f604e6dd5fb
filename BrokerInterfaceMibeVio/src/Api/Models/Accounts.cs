using System.Collections.Generic;

namespace BrokerInterfaceMibeVio.Api.Models
{
    /// <summary>
    /// Reply of GET /v1/accounts/list.
    /// </summary>
    public class AccountsResponseWrapper
    {
        public AccountListResponse AccountListResponse { get; set; }
    }

    public class AccountListResponse
    {
        public AccountList Accounts { get; set; }
    }

    public class AccountList
    {
        public List<eAccount> Account { get; set; } = new List<eAccount>();
    }

    /// <summary>
    /// One brokerage account as the broker lists it. accountIdKey is the key used in every
    /// account URL; accountId is the number the user sees.
    /// </summary>
    public class eAccount
    {
        public string accountId { get; set; }
        public string accountIdKey { get; set; }
        public string accountName { get; set; }
        public string accountDesc { get; set; }
        public string accountType { get; set; }
        public string institutionType { get; set; }
        public string accountStatus { get; set; }
    }

    /// <summary>
    /// Reply of GET /v1/accounts/{key}/balance.
    /// </summary>
    public class AccountBalanceResponseWrapper
    {
        public BalanceResponse BalanceResponse { get; set; }
    }

    public class BalanceResponse
    {
        public string accountId { get; set; }
        public string accountType { get; set; }
        public Computed Computed { get; set; }
    }

    public class Computed
    {
        public decimal cashAvailableForInvestment { get; set; }
        public decimal cashAvailableForWithdrawal { get; set; }
        public decimal cashBuyingPower { get; set; }
        public RealTimeValues RealTimeValues { get; set; }
    }

    public class RealTimeValues
    {
        public decimal totalAccountValue { get; set; }
        public decimal netMv { get; set; }
    }
}
