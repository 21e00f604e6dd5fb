using System.Collections.Generic;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// One Money Machine trading rule as the price alert screens offer it: the name saved with an
    /// alert, the title shown for it, and whether the rule takes its entries from price alerts.
    /// </summary>
    public class MoneyMachineTradingRule
    {
        public string RuleName { get; set; }
        public string RuleTitle { get; set; }
        public bool UsePriceAlertsForEntry { get; set; }
    }

    /// <summary>
    /// The price alerts' piece of the global data settings: the Money Machine's trading rules,
    /// filled by whoever loads the rules. Empty until then, so an alert's strategy reads as its
    /// saved name with no title and the choices are only None, Only Long and Only Short.
    /// </summary>
    public static partial class GlobalDataSettings
    {
        public static List<MoneyMachineTradingRule> MoneyMachineTradingRules = new List<MoneyMachineTradingRule>();
    }
}
