/*
 * Declares a plain tab item with no behavior beyond TabItem.
 */
using System.Windows.Controls;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    public class SocialTab : TabItem
    {
        public SocialTab() : base()
        {
        }
    }
}
