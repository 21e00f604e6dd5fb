/*
 * Three font size choices: small, normal and large.
 */
using System.Windows.Forms;

namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    public enum FontSize
    {
        SMALL,
        NORMAL,
        LARGE
    }
}
