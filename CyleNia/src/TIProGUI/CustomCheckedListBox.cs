using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The checked list the filter drop-downs show (price alert states, insider transaction
    /// types); its callers set it up as an ordinary CheckedListBox.
    /// </summary>
    public class CustomCheckedListBox : CheckedListBox
    {
    }
}
