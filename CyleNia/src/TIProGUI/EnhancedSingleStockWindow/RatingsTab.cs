/*
 * Declares a tab item that adds nothing to the base TabItem.
 */
using System.Windows.Controls;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{

    public class RatingsTab : TabItem
    {
        public RatingsTab() : base()
        {
            
        }
    }
}
