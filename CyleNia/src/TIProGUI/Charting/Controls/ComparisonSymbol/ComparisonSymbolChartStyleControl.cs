/*
 * Builds one comparison slot: a tick box, a symbol text box and a colour picker placed below a
 * 27-pixel header row. The picker's colour, expand and collapse events are raised again as this
 * control's own, with this control as the sender. While the text box is empty and unfocused it
 * shows a grey placeholder, and _showingPlaceholder marks that text as not a symbol, so Symbol and
 * the auto-tick logic skip it. Until the user changes the tick box, typing keeps it ticked exactly
 * when a trimmed symbol is present. _settingCheckbox separates these code-made changes from user
 * clicks.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.TIProGUI.Charting.Controls.ColorHexagonPicker;

namespace CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol
{
    /// <summary>
    /// One comparison symbol slot of the chart style dialog: a tick box that switches the symbol
    /// on, the symbol text and its colour picker. Typing a symbol ticks the box, unless the user
    /// has already ticked or unticked it.
    /// </summary>
    public class ComparisonSymbolChartStyleControl : UserControl
    {
        /// <summary>
        /// Top of the colour picker; ColorPickerMainPanelHeigth adds or subtracts it to turn picker
        /// heights into heights measured from this control's top.
        /// </summary>
        private const int HeaderHeight = 27;
        private readonly CheckBox _checkBox;
        private readonly TextBox _symbolTextBox;
        private readonly ColorPickerDropdownControl _colorPicker;
        private string _placeholder = string.Empty;
        private bool _showingPlaceholder;
        /// <summary>
        /// Set by any user change to the tick box, or restored through
        /// SetHasAlreadySelectedCheckbox; once true, SymbolTextBox_TextChanged no longer touches
        /// the tick.
        /// </summary>
        private bool _hasAlreadySelectedCheckbox;
        /// <summary>
        /// True only while this class sets Checked itself, so CheckBox_CheckedChanged does not
        /// treat the change as the user's choice.
        /// </summary>
        private bool _settingCheckbox;

        public event EventHandler ColorChanged;
        public event EventHandler OnExpand;
        public event EventHandler OnCollapse;
        public event EventHandler OnCheckboxChanged;

        public ComparisonSymbolChartStyleControl()
        {
            _checkBox = new CheckBox { Location = new Point(3, 5), Size = new Size(16, 16) };
            _symbolTextBox = new TextBox { Location = new Point(24, 2), Width = 120 };
            _colorPicker = new ColorPickerDropdownControl { Location = new Point(0, HeaderHeight) };
            _checkBox.CheckedChanged += CheckBox_CheckedChanged;
            _symbolTextBox.TextChanged += SymbolTextBox_TextChanged;
            _symbolTextBox.Enter += (s, e) => HidePlaceholder();
            _symbolTextBox.Leave += (s, e) => ShowPlaceholderIfEmpty();
            _colorPicker.ColorChanged += (s, e) => ColorChanged?.Invoke(this, e);
            _colorPicker.OnExpand += (s, e) => OnExpand?.Invoke(this, e);
            _colorPicker.OnCollapse += (s, e) => OnCollapse?.Invoke(this, e);
            Controls.Add(_checkBox);
            Controls.Add(_symbolTextBox);
            Controls.Add(_colorPicker);
        }

        public ColorPickerDropdownControl ColorPicker
        {
            get { return _colorPicker; }
        }

        /// <summary>The height of the colour picker's panel, counted from the top of this control.</summary>
        public int ColorPickerMainPanelHeigth
        {
            get { return _colorPicker.Top + _colorPicker.ColorPickerMainPanelHeigth; }
            // Example: with the picker at Top 27, a value of 200 gives the picker 173, and a value
            // of 10 is clamped to 0 rather than going negative.
            set { _colorPicker.ColorPickerMainPanelHeigth = Math.Max(0, value - _colorPicker.Top); }
        }

        /// <summary>The slot as the dialog saves it; the placeholder text is not a symbol.</summary>
        public ComparisonSymbolModel ComparisonSymbol
        {
            get
            {
                return new ComparisonSymbolModel
                {
                    Symbol = Symbol,
                    IsEnabled = _checkBox.Checked,
                    SelectedColor = _colorPicker.CurrentSelectedColor,
                    HasAlreadySelectedCheckbox = _hasAlreadySelectedCheckbox
                };
            }
        }

        private string Symbol
        {
            // Trimmed, so a text of only spaces counts as no symbol.
            get { return _showingPlaceholder ? string.Empty : _symbolTextBox.Text.Trim(); }
        }

        public void SetPlaceholder(string placeholder)
        {
            _placeholder = placeholder ?? string.Empty;
            if (_showingPlaceholder || _symbolTextBox.Text.Length == 0)
            {
                _showingPlaceholder = false;
                ShowPlaceholderIfEmpty();
            }
        }

        public void SetTheSymbol(string symbol)
        {
            // Clearing the placeholder first drops its flag, so the TextChanged raised by the new
            // text runs the auto-tick logic for the real symbol.
            HidePlaceholder();
            _symbolTextBox.Text = symbol ?? string.Empty;
            // While the box has focus the placeholder stays hidden; the Leave handler brings it
            // back if the box is still empty.
            if (!_symbolTextBox.Focused)
                ShowPlaceholderIfEmpty();
        }

        public void SetEnable(bool enabled)
        {
            // The guard makes a restored or programmatic tick leave _hasAlreadySelectedCheckbox
            // unchanged, although OnCheckboxChanged is still raised if Checked changes.
            _settingCheckbox = true;
            _checkBox.Checked = enabled;
            _settingCheckbox = false;
        }

        public void SetHasAlreadySelectedCheckbox(bool hasAlreadySelected)
        {
            _hasAlreadySelectedCheckbox = hasAlreadySelected;
        }

        private void CheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Only a user click reaches here with the guard off, and from then on typing stops
            // driving the tick box.
            if (!_settingCheckbox)
                _hasAlreadySelectedCheckbox = true;
            OnCheckboxChanged?.Invoke(this, e);
        }

        private void SymbolTextBox_TextChanged(object sender, EventArgs e)
        {
            // Skipped for placeholder text, and once the user has chosen the tick state
            // themselves.
            if (_showingPlaceholder || _hasAlreadySelectedCheckbox)
                return;
            // Until the user has used the tick box, it follows whether a symbol is typed.
            bool hasSymbol = Symbol.Length > 0;
            // Example: typing "A" into an empty, unticked slot ticks it, and deleting it again
            // unticks it; both changes are made under the guard, so they stay automatic.
            if (_checkBox.Checked != hasSymbol)
            {
                _settingCheckbox = true;
                _checkBox.Checked = hasSymbol;
                _settingCheckbox = false;
            }
        }

        private void HidePlaceholder()
        {
            if (!_showingPlaceholder)
                return;
            _showingPlaceholder = false;
            // The flag is cleared before the text, so the TextChanged from clearing runs with an
            // empty symbol and can untick an auto-ticked box.
            _symbolTextBox.Text = string.Empty;
            _symbolTextBox.ForeColor = SystemColors.WindowText;
        }

        private void ShowPlaceholderIfEmpty()
        {
            // Nothing to do if the placeholder is already shown, the user has text, or no
            // placeholder was set.
            if (_showingPlaceholder || _symbolTextBox.Text.Length > 0 || _placeholder.Length == 0)
                return;
            // The flag is set before the text, so the TextChanged raised by writing the
            // placeholder is ignored by SymbolTextBox_TextChanged.
            _showingPlaceholder = true;
            _symbolTextBox.ForeColor = SystemColors.GrayText;
            _symbolTextBox.Text = _placeholder;
        }
    }
}
