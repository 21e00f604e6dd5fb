/*
 * One row of the race symbol panel: a symbol lookup box beside a remove button, tied to the owning
 * RaceSymbolSetupControl. When a symbol is picked, or focus leaves the box holding a symbol not
 * yet in the owner's list, the row asks its symbolSelected subscriber whether to accept it. On
 * acceptance it records the symbol and writes an added/removed message on the owner; on rejection
 * it reports a duplicate and clears the box. The remove button hands the row back to the owner for
 * removal.
 */
using System;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public partial class RaceSymbolControl : System.Windows.Forms.UserControl
    {
        private RaceSymbolSetupControl _raceSymbolSetupControl;
        private string _symbol;
        
        /// <summary>
        /// The setter only records and displays the symbol; it does not go through the owner's
        /// duplicate check, so callers must already have added the symbol to the owner's list.
        /// </summary>
        public string Symbol { get => _symbol; set
            {
                _symbol = value;
                symbolLookupTextBox1.SetSymbol(_symbol, false, false);
            }
        }

        public RaceSymbolControl(RaceSymbolSetupControl raceSymbolSetupControl)
        {
            _raceSymbolSetupControl = raceSymbolSetupControl;
            InitializeComponent();
            symbolLookupTextBox1.symbolSelected += new SymbolLookupB.SymbolSelected(SymbolSelectedEventHandler);
        }

        public event SymbolSelected symbolSelected;

        /// <summary>
        /// Receives the new symbol and the row's previous one, and returns true when the new symbol
        /// is accepted.
        /// </summary>
        public delegate bool SymbolSelected(string symbol, string lastSymbolValue);

        private void SymbolSelectedEventHandler(string symbol)
        {
            if (symbolSelected != null)
            {
                // Nothing happens without a subscriber or when the symbol equals the current one.
                if(_symbol != symbol)                    
                {
                    // Example: current "A", "B" accepted gives "A Removed. B Added."; from an
                    // empty row it gives "B Added."; if rejected, the message reads "B is a
                    // Duplicate.", the box is cleared and _symbol keeps "A".
                    if (symbolSelected(symbol, _symbol))
                    {
                        if (!string.IsNullOrEmpty(_symbol))
                        {
                            _raceSymbolSetupControl.Message = _symbol + " Removed. ";
                        }
                        else
                        {
                            _raceSymbolSetupControl.Message = "";
                        }

                        _symbol = symbol;
                        _raceSymbolSetupControl.Message += symbol + " Added.";
                    }
                    else
                    {
                        _raceSymbolSetupControl.Message = symbol + " is a Duplicate.";
                        symbolLookupTextBox1.SetSymbol("", false, false);
                        return;
                    }
                }
            }
        }

        private void btnRemove_Click(object sender, EventArgs e)
        {
            _raceSymbolSetupControl.RemoveSymbolControl(this);
        }

        private void symbolLookupTextBox1_Leave(object sender, EventArgs e)
        {
            // Covers a symbol typed without a selection event; a symbol already in the owner's
            // list is skipped here.
            if (!_raceSymbolSetupControl.SymbolList.Contains(symbolLookupTextBox1.GetSymbol()))
            {
                SymbolSelectedEventHandler(symbolLookupTextBox1.GetSymbol());
            }
        }
    }
}
