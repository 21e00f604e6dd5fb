/*
 * A ComboBox-based control for typing a symbol. It uppercases typed letters and restarts the
 * keystroke timer on each edit, so the inherited lookup searches the combo's current text. It
 * reports a symbol through CallSymbolSelectedEvent on Enter, on focus loss while no autocomplete
 * list is shown, and, if the option is on, on list selection. SelectionChangeCommitted sets
 * _dontUpdateLookup and _selectionChanged, so the next TextChanged skips the lookup and clears
 * both flags. _updatingSymbolComboBox mutes selection notices while SetControlSymbol writes text.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    public partial class SymbolLookupCombo : SymbolLookupB
    {
        /// <summary>
        /// When true, picking an item from the drop-down raises the symbol-selected event at once,
        /// without Enter; exposed through UpdateSymbolSelectedOnComboboxSelection.
        /// </summary>
        private bool _updateSymbolSelectedOnComboboxSelection;
        /// <summary>
        /// True only while SetControlSymbol writes text and items, so any SelectedIndexChanged
        /// those writes raise is ignored.
        /// </summary>
        private bool _updatingSymbolComboBox;

        public float FontSize
        {
            set
            {
                // Sizes of zero or below are ignored and the current font stays; there is no
                // getter, so read the font back through TextBoxFont.
                if (value > 0.0F)
                    cboSymbol.Font = new Font( "Microsoft San Serif", value, FontStyle.Regular );
            } // set
        } // FontSize

        public bool IsFlatStyle
        {
            set
            {
                // Only true has an effect; setting false later does not restore the earlier
                // FlatStyle.
                if (value == true)
                    cboSymbol.FlatStyle = FlatStyle.Flat;
            } // set
        } // IsFlatStyle

        public SymbolLookupCombo() : base()
        {
            InitializeComponent();

            cboSymbol.AutoSize = false;
            // An empty ContextMenu replaces the edit area's built-in one, so right-clicking shows
            // no menu items.
            cboSymbol.ContextMenu = new ContextMenu();

            // Focus handlers are attached here rather than in InitializeComponent and detached in
            // UnsubscribeEvents; keep both in step.
            cboSymbol.GotFocus += cboSymbol_GotFocus;
            cboSymbol.LostFocus += cboSymbol_LostFocus;
        } // SymbolLookupCombo

        public bool UpdateSymbolSelectedOnComboboxSelection { get { return _updateSymbolSelectedOnComboboxSelection; } set { _updateSymbolSelectedOnComboboxSelection = value; } }

        public override void UnsubscribeEvents()
        {
            cboSymbol.GotFocus -= cboSymbol_GotFocus;
            cboSymbol.LostFocus -= cboSymbol_LostFocus;

            base.UnsubscribeEvents();
        } // UnsubscribeEvents

        public Font TextBoxFont
        {
            get { return cboSymbol.Font; }
            set { cboSymbol.Font = value; }
        } // TextBoxFont

        public int TextBoxHeight { get { return cboSymbol.Height; } }

        public int TextBoxWidth { get { return cboSymbol.Width; } }

        public override void SetValidSymbol(bool valid)
        {
            // White marks a valid symbol and any other color the invalid state;
            // cboSymbol_TextChanged resets it to white on the next edit that reaches it.
            cboSymbol.BackColor = (valid == true ? Color.White : Color.FromArgb(249, 167, 175));
        } // SetValidSymbol

        public override void AutoSetHeight()
        {
            // Fits the control to the combo's preferred height for its current font, so call it
            // after changing FontSize or TextBoxFont.
            Height = cboSymbol.PreferredHeight;
        } // AutoSetHeight

        public override void SetTextBoxFocus()
        {
            cboSymbol.Focus();
        } // SetTextBoxFocus

        protected override void SetControlSymbol(string newSymbol) // called within base class
        {
            // The flag goes up before the writes so that SelectedIndexChanged raised by them does
            // not notify the client. The Text write still raises TextChanged, which restarts the
            // lookup timer unless _dontUpdateLookup is set.
            _updatingSymbolComboBox = true;
            cboSymbol.Text = newSymbol;
            // New symbols go to the top of the list, and null, empty or already listed ones are
            // not added. Setting "IBM" twice leaves one entry, but "ibm" and "IBM" compare unequal
            // and both stay.
            if (string.IsNullOrEmpty(newSymbol) == false && cboSymbol.Items.Contains(newSymbol) == false)
                cboSymbol.Items.Insert(0, newSymbol);
            _updatingSymbolComboBox = false;
        } // SetControlSymbol

        public override string GetSymbol()  // called within base class
        {
            return cboSymbol.Text;
        } // GetSymbol

        //---------------------------------------------------------------------------
        // Private & Protected  Methods / Events
        //---------------------------------------------------------------------------

        protected override void autoCompleteListBox_DrawItem(object sender, DrawItemEventArgs e, string searchText)
        {
            // The searchText argument is ignored, and the combo's current text is passed instead.
            base.autoCompleteListBox_DrawItem( sender, e, cboSymbol.Text );
        } // autoCompleteListBox_DrawItem

        private void cboSymbol_GotFocus(object sender, EventArgs e)
        {
            // When focus comes back while the autocomplete list is shown, any highlighted list
            // item is unselected.
            if (_autoCompleteShown == true)
                _lstSymbolLookup.ClearSelected();

        } // cboSymbol_GotFocus

        private void cboSymbol_LostFocus(object sender, EventArgs e)
        {
            // While the autocomplete list is shown, losing focus commits nothing and leaves the
            // lookup state untouched.
            if (_autoCompleteShown == true)
                return;

            _showLookup = false;
            timerKeystroke.Stop();
            // Cancels any pending lookup and raises the selected event with whatever text the
            // combo holds, even when it is empty.
            CallSymbolSelectedEvent( ((ComboBox)sender).Text );

            if (_autoCompleteShown == true)
                HideAutoComplete(false);

        } // cboSymbol_LostFocus

        protected override void timerKeystroke_Tick(object sender, EventArgs e, string searchText)
        {
            base.timerKeystroke_Tick( sender, e, cboSymbol.Text );

        } // timerKeystroke_Tick

        private void cboSymbol_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits: it cancels the pending lookup, raises the event, hides the list, then
            // selects all text so the next keystroke replaces the symbol.
            if (e.KeyCode == System.Windows.Forms.Keys.Return)
            {
                _showLookup = false;
                timerKeystroke.Stop();
                CallSymbolSelectedEvent(((ComboBox)sender).Text);

                if (_autoCompleteShown == true)
                    HideAutoComplete(false);

                cboSymbol.SelectionStart = 0;
                cboSymbol.SelectionLength = cboSymbol.Text.Length;
            } // if
        } // cboSymbol_KeyDown

        private void cboSymbol_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Symbols are CAPS
            if (e.KeyChar >= 97 && e.KeyChar <= 122)
            {
                // ASCII 97–122 are 'a'–'z', so subtracting 32 gives the capital: 'q' (113) becomes
                // 'Q' (81). It returns so the changed character is still inserted.
                e.KeyChar = (Char)(e.KeyChar - 32);
                return;
            } // if

            // KeyDown already committed on Enter, so the carriage return is marked handled and
            // goes no further.
            if ( e.KeyChar == '\r' )
                e.Handled = true;
        } // cboSymbol_KeyPress

        private void cboSymbol_TextChanged(object sender, EventArgs e)
        {
            if (_dontUpdateLookup == true)
            {
                // After a committed list pick, this one text change skips the lookup, and both
                // flags are cleared so the next edit searches again. If _dontUpdateLookup is set
                // without _selectionChanged, it stays set and edits keep skipping.
                if (_selectionChanged == true)
                    _dontUpdateLookup = _selectionChanged = false;

                return;
            } // if

            // Any edit that reaches here clears the invalid color set by SetValidSymbol.
            if (cboSymbol.BackColor != Color.White)
                cboSymbol.BackColor = Color.White;

            if (cboSymbol.Text.Length > 0)
            {
                // Stop then Start restarts the interval, so the tick fires only after typing
                // pauses. Three letters typed faster than the interval give one tick, searching
                // all three.
                timerKeystroke.Stop();
                _showLookup = true;
                timerKeystroke.Start();
            } // if
            else
            {
                // Empty text cancels any pending lookup in both branches; only when the list is
                // shown is it hidden as well.
                if (_autoCompleteShown == true)
                {
                    _showLookup = false;
                    timerKeystroke.Stop();

                    HideAutoComplete(true);
                } // if
                else
                {
                    _showLookup = false;
                    timerKeystroke.Stop();
                } // else
            } // else
        } // cboSymbol_TextChanged

        private void cboSymbol_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // Marks the pick as a user choice from the list, so cboSymbol_TextChanged does not
            // treat the text it brings as typing.
            _dontUpdateLookup = true;
            _selectionChanged = true;
        } // cboSymbol_SelectionChangeCommitted

        private void cboSymbol_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_updatingSymbolComboBox == true) // If the code sets the symbol, it already knows the symbol, so don't tell client.
                return;
            // Only with the option on and an item selected; choosing "MSFT" then raises the event
            // with "MSFT".
            if (_updateSymbolSelectedOnComboboxSelection && cboSymbol.SelectedItem != null)
                CallSymbolSelectedEvent(cboSymbol.SelectedItem.ToString());
        } // cboSymbol_SelectedIndexChanged

        protected override void ShowPopup()
        {
            // Places the popup at x 0 and y equal to the combo's height, relative to cboSymbol, so
            // its top edge meets the combo's bottom edge.
            _popup.Show( cboSymbol, 0, cboSymbol.Height );
        } // ShowPopup

        protected override void lstSymbolLookup_KeyPress( object sender, KeyPressEventArgs e ) // called from base class
        {
            // Keys typed while the list has focus are mirrored into the combo. Letters, digits and
            // space are appended uppercased, and Backspace drops the last character if there is
            // one. Each change raises TextChanged and restarts the lookup timer; the base then
            // handles the key.
            if (Char.IsLetterOrDigit(e.KeyChar) || e.KeyChar == ' ')
                cboSymbol.Text += Char.ToUpper(e.KeyChar).ToString();
            else if (e.KeyChar == (char)Keys.Back && cboSymbol.Text.Length > 0)
                cboSymbol.Text = cboSymbol.Text.Substring(0, cboSymbol.Text.Length - 1);

            base.lstSymbolLookup_KeyPress( sender, e );
        } // lstSymbolLookup_KeyPress
    } // class
} // CyleNia.TIProGUI
