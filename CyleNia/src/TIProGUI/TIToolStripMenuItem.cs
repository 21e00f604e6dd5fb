using System.Windows.Forms;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Runs when an extra menu item is clicked; form is the window whose context menu held it.
    /// </summary>
    public delegate void TIToolStripMenuItemClickedCode(TIToolStripMenuItem menuItem, Form form);

    /// <summary>
    /// A context-menu item that an extension adds to the alert, top list, multi-strategy and
    /// compare count windows (GuiEnvironment.GetExtraMenuItems). The registered item is a template:
    /// each window adds a Clone, fills in the Symbol and RowData of the row the user is on, and
    /// calls ClickedCode when it is clicked.
    /// </summary>
    public class TIToolStripMenuItem : ToolStripMenuItem
    {
        /// <summary>Which windows show the item; All means every one of them.</summary>
        public TIFormType TIFormType { get; set; }

        /// <summary>Shown only while the menu was opened over a symbol.</summary>
        public bool IsSymbolSpecific { get; set; }

        public string Symbol { get; set; }

        public RowData RowData { get; set; }

        public TIToolStripMenuItemClickedCode ClickedCode { get; set; }

        public TIToolStripMenuItem()
        {
            TIFormType = TIFormType.All;
            Symbol = "";
            // Clicking an item with no code does nothing.
            ClickedCode = delegate { };
        }

        public TIToolStripMenuItem(string text, TIFormType formType, bool isSymbolSpecific, TIToolStripMenuItemClickedCode clickedCode)
            : this()
        {
            Text = text;
            TIFormType = formType;
            IsSymbolSpecific = isSymbolSpecific;
            if (null != clickedCode)
                ClickedCode = clickedCode;
        }

        /// <summary>
        /// A copy without the sub items: a ToolStripItem can be in only one collection, so the
        /// windows copy the sub items themselves, one level at a time.
        /// </summary>
        public TIToolStripMenuItem Clone()
        {
            TIToolStripMenuItem result = new TIToolStripMenuItem(Text, TIFormType, IsSymbolSpecific, ClickedCode);
            result.Name = Name;
            result.Image = Image;
            result.ToolTipText = ToolTipText;
            result.Enabled = Enabled;
            result.Symbol = Symbol;
            result.RowData = RowData;
            result.Tag = Tag;
            return result;
        }
    }
}
