using System;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// One insider trade of the get_insiders reply, one child of INSIDERS: SYMBOL, DATE (time_t),
    /// FILER_NAME, RELATIONSHIP (for example Director or BeneficialOwner10Percent), OWNERSHIP,
    /// TRANSACTION (an InsiderTransactionType name), PRICE_FROM, PRICE_TO, SHARES and
    /// TOTAL_SHARES_OWNED. Missing numbers are null.
    /// </summary>
    public class InsiderTrade
    {
        /// <summary>
        /// The long names are what the server sends. The short names are the choices of the
        /// insider window's transaction filter and its saved layouts.
        /// </summary>
        public enum InsiderTransactionType
        {
            Unknown,
            Buy,
            Sell,
            AutomaticBuy,
            AutomaticSell,
            AcquisitionNonOpenMarket,
            DispositionNonOpenMarket,
            OptionExecute,
            HIGHLIGHT,
            BUY,
            SELL,
            A_BUY,
            A_SELL,
            ACQ,
            DIS,
            OpenMarketBuy
        }

        public string Symbol { get; private set; }
        public DateTime Date { get; private set; }
        public string FilerName { get; private set; }
        public string RelationshipType { get; private set; }
        public string OwnershipType { get; private set; }
        public InsiderTransactionType TransactionType { get; private set; }
        public double? PriceFrom { get; private set; }
        public double? PriceTo { get; private set; }
        public int? Shares { get; private set; }
        public int? TotalSharesOwned { get; private set; }

        public InsiderTrade(XmlNode node)
        {
            Symbol = node.Property("SYMBOL", "");
            Date = ServerFormats.FromTimeT(node.Property("DATE", 0L)) ?? DateTime.MinValue;
            FilerName = node.Property("FILER_NAME", "");
            RelationshipType = node.Property("RELATIONSHIP", "");
            OwnershipType = node.Property("OWNERSHIP", "");
            TransactionType = node.PropertyEnum("TRANSACTION", InsiderTransactionType.Unknown);
            PriceFrom = node.PropertyDouble("PRICE_FROM");
            PriceTo = node.PropertyDouble("PRICE_TO");
            Shares = node.PropertyInt32("SHARES");
            TotalSharesOwned = node.PropertyInt32("TOTAL_SHARES_OWNED");
        }
    }
}
