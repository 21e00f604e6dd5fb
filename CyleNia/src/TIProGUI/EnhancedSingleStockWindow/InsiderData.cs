using System;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    /// <summary>
    /// One row of the insiders grid: an insider trade with its relationship and transaction type
    /// already shortened for the grid, and sells shown as negative share counts.
    /// </summary>
    public class InsiderData
    {
        public DateTime Date { get; set; }
        public string Symbol { get; set; }
        public string FilerName { get; set; }
        public string RelationshipType { get; set; }
        public string TransactionType { get; set; }
        public string OwnershipType { get; set; }
        public double? PriceFrom { get; set; }
        public double? PriceTo { get; set; }
        public int? Shares { get; set; }
        public int? TotalSharesOwned { get; set; }
    }
}
