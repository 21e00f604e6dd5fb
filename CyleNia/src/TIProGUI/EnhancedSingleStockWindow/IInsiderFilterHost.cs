using System.Collections.Generic;
using InsiderTransactionType = CyleNia.ZenbeLio.InsiderTrade.InsiderTransactionType;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    /// <summary>
    /// A single-stock window whose insider list the transactions filter dialog edits: the dock
    /// window and the older tabbed window both open TransactionsWindow on themselves.
    /// </summary>
    public interface IInsiderFilterHost
    {
        /// <summary>The transaction types now shown.</summary>
        List<InsiderTransactionType> getSelectedFIlterList();

        /// <summary>The types the user checked; the host filters its insider list by them.</summary>
        void receiveCheckedFilters(List<InsiderTransactionType> chosenFilters);

        /// <summary>Cleared when the dialog closes, so the menu may open it again.</summary>
        void setFilterPopupInUse(bool value);
    }
}
