/*
 * Lays out a bold symbol label, a hidden edit box and a price label in one non-wrapping flow row
 * and sizes the control to fit. For entries that are not the primary symbol, clicking the label
 * swaps it for the edit box, filled with the current text and selected. Escape or leaving the box
 * swaps back. Enter takes the trimmed, upper-cased text, shows the label again and raises
 * comparisonSymbolSelected if the text is not empty. The label keeps its old text until the caller
 * sets a new one with SetSymbol.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol
{
    /// <summary>
    /// The legend entry of one symbol in the chart's comparison strip: the symbol in its line
    /// colour and its last price or percentage. Id is the symbol's index in the chart's enabled
    /// comparison list (-1 for the primary symbol). Clicking a comparison symbol lets the user type
    /// another one; Enter raises comparisonSymbolSelected with it.
    /// </summary>
    public class ComparisonSymbolLegendControl : UserControl
    {
        private readonly Label _symbolLabel;
        private readonly Label _closePriceLabel;
        private readonly TextBox _editTextBox;

        /// <summary>
        /// The control itself is passed as sender, so a handler can tell from Id which comparison
        /// slot the new symbol is for.
        /// </summary>
        public event Action<ComparisonSymbolLegendControl, string> comparisonSymbolSelected;

        public int Id { get; private set; }
        public bool IsPrimarySymbol { get; private set; }

        public ComparisonSymbolLegendControl(int id, string symbol, Color color)
            : this(id, symbol, color, false)
        {
        }

        public ComparisonSymbolLegendControl(int id, string symbol, Color color, bool isPrimarySymbol)
        {
            Id = id;
            IsPrimarySymbol = isPrimarySymbol;
            var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty };
            _symbolLabel = new Label { AutoSize = true, Margin = new Padding(2, 2, 0, 2), Font = new Font(Font, FontStyle.Bold) };
            _closePriceLabel = new Label { AutoSize = true, Margin = new Padding(2, 2, 4, 2) };
            // Placed between the two labels, so that when it replaces the symbol label the price
            // stays to its right.
            _editTextBox = new TextBox { Width = 70, Visible = false, Margin = new Padding(2, 0, 0, 0) };
            panel.Controls.Add(_symbolLabel);
            panel.Controls.Add(_editTextBox);
            panel.Controls.Add(_closePriceLabel);
            Controls.Add(panel);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            SetSymbol(symbol);
            SetLabelColor(color);
            // The primary entry gets no click or key handlers, so its symbol cannot be edited
            // here.
            if (!isPrimarySymbol)
            {
                _symbolLabel.Cursor = Cursors.Hand;
                _symbolLabel.Click += (s, e) => StartEdit();
                _editTextBox.KeyDown += EditTextBox_KeyDown;
                _editTextBox.Leave += (s, e) => EndEdit();
            }
        }

        public void SetSymbol(string symbol)
        {
            _symbolLabel.Text = symbol ?? string.Empty;
        }

        public void SetClosePrice(string closePrice)
        {
            _closePriceLabel.Text = closePrice ?? string.Empty;
        }

        public void SetLabelColor(Color color)
        {
            _symbolLabel.ForeColor = color;
        }

        private void StartEdit()
        {
            _editTextBox.Text = _symbolLabel.Text;
            _symbolLabel.Visible = false;
            _editTextBox.Visible = true;
            _editTextBox.Focus();
            _editTextBox.SelectAll();
        }

        private void EndEdit()
        {
            // Only visibility changes, so a second call, for example from Leave after the focused
            // box is hidden, does no harm.
            _editTextBox.Visible = false;
            _symbolLabel.Visible = true;
        }

        private void EditTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                EndEdit();
            }
            else if (e.KeyCode == Keys.Enter)
            {
                // Keeps the Enter press from being passed on to the text box.
                e.SuppressKeyPress = true;
                // Example: " spy " becomes "SPY".
                string symbol = _editTextBox.Text.Trim().ToUpperInvariant();
                // The label shows its old text again before the event; a handler that accepts the
                // symbol updates it with SetSymbol.
                EndEdit();
                // Blank input just ends the edit, with no event.
                if (symbol.Length > 0)
                    comparisonSymbolSelected?.Invoke(this, symbol);
            }
        }
    }
}
