using System.Collections.Generic;
using System.ComponentModel;

namespace CyleNia.TIProGUI.SymbolListEditorV2
{
    /// <summary>
    /// One symbol while a list is open: the symbol, how wide its chip is, what to say when the mouse
    /// rests on it, whether it is one that was added but not yet saved (to be marked), whether it can
    /// be removed (the fixed lists' cannot), and whether it is selected, with change notification so
    /// the chips redraw when the selection is moved from outside.
    /// </summary>
    public sealed class SymbolChip : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Symbol { get; set; }
        public double Width { get; set; }
        public string Tip { get; set; }
        public bool IsNew { get; set; }
        public bool CanRemove { get; set; }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // An unchanged value raises nothing, so redraws follow real changes only.
                if (_isSelected == value)
                {
                    return;
                }
                _isSelected = value;
                // Copied to a local so a handler removed mid-call cannot null the field after the
                // check.
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs("IsSelected"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>One row of chips in the symbols list.</summary>
    public sealed class SymbolChipRow
    {
        /// <summary>
        /// Filled by whoever lays out the chips; the row itself sets no limit on how many it holds.
        /// </summary>
        public List<SymbolChip> Cells { get; } = new List<SymbolChip>();
    }
}
