/*
 * A TextBox-based control for typing a symbol, with an optional gray placeholder. It uppercases
 * typed letters, restarts the keystroke timer on each edit so the inherited lookup searches the
 * current text, and commits through CallSymbolSelectedEvent on Enter or Tab. The placeholder lives
 * in the box itself: AddPlaceholder writes it into an empty box, RemovePlaceholder clears it on
 * focus, and GetSymbol and TextChanged treat matching text as no symbol. Escape and focus loss
 * raise OnLostFocusOrEsc, and every key release raises OnKeyup. Tab moves focus itself to the next
 * control.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public partial class SymbolLookupTextBox : SymbolLookupB
    {
        /// <summary>
        /// Besides letters, digits and space, these are the only characters
        /// lstSymbolLookup_KeyPress appends when typed while the list has focus.
        /// </summary>
        private char[] _allowedSpecialChars = { '.', '-' };

        public float FontSize
        {
            set
            {
                // Sizes of zero or below are ignored; there is no getter, so read the font through
                // TextBoxFont.
                if (value > 0.0F)
                    txtSymbol.Font = new Font("Microsoft Sans Serif", value, FontStyle.Regular);
            } // set
        } // FontSize

        public SymbolLookupTextBox() : base()
        {
            InitializeComponent();

            txtSymbol.AutoSize = false;
            // An empty ContextMenu replaces the box's built-in one, so right-clicking shows no
            // menu items.
            txtSymbol.ContextMenu = new ContextMenu();

            // Attached here and detached in UnsubscribeEvents; keep the two in step.
            txtSymbol.GotFocus += txtSymbol_GotFocus;
            txtSymbol.LostFocus += txtSymbol_LostFocus;
        } // SymbolLookupTextBox

        public override void UnsubscribeEvents()
        {
            txtSymbol.GotFocus -= txtSymbol_GotFocus;
            txtSymbol.LostFocus -= txtSymbol_LostFocus;

            base.UnsubscribeEvents();
        } // UnsubscribeEvents

        public Font TextBoxFont
        {
            get { return txtSymbol.Font; }
            set { txtSymbol.Font = value; }
        } // TextBoxFont

        public int TextBoxHeight { get { return txtSymbol.Height; } }

        public int TextBoxWidth { get { return txtSymbol.Width; } }

        public HorizontalAlignment TextAlign
        {
            get { return txtSymbol.TextAlign; }
            set { txtSymbol.TextAlign = value; }
        } // TextAlign

        /// <summary>
        /// Set only through SetTextBoxPlaceholder. Null or empty turns off the placeholder handling
        /// in AddPlaceholder, RemovePlaceholder, GetSymbol, SetSymbol and SetControlSymbol.
        /// </summary>
        private string Placeholder { get; set; }

        public override void SetValidSymbol(bool valid)
        {
            // White marks a valid symbol; txtSymbol_TextChanged resets it to white on the next
            // edit that gets past its early returns.
            txtSymbol.BackColor = (valid == true ? Color.White : Color.FromArgb(249, 167, 175));
        } // SetValidSymbol

        public override void AutoSetHeight()
        {
            // Fits the control to the box's preferred height for its current font.
            Height = txtSymbol.PreferredHeight;
        } // AutoSetHeight

        public override void SetTextBoxFocus()
        {
            // The caret goes to the end with nothing selected, so typing extends the current
            // symbol instead of replacing it.
            txtSymbol.Focus();
            txtSymbol.SelectionStart = txtSymbol.Text.Length;
            txtSymbol.SelectionLength = 0;
        } // SetTextBoxFocus

        public void SetTextBoxPlaceholder(string placeholder)
        {
            // The hint shows at once only if the box is empty. Otherwise it appears once the box
            // is empty and loses focus, or on SetSymbol with an empty symbol.
            this.Placeholder = placeholder;
            AddPlaceholder();
        } // SetTextBoxPlaceholder

        protected override void SetControlSymbol(string newSymbol) // called within base class
        {
            // Clearing the box first and restoring black text keeps a symbol written over the gray
            // hint from staying gray: over the hint, "AAPL" shows in black. Clearing a non-empty
            // box raises TextChanged with empty text, which reports validation false before the
            // new symbol is written.
            if (!string.IsNullOrEmpty(this.Placeholder))
            {
                txtSymbol.Text = string.Empty;
                txtSymbol.ForeColor = Color.Black;
            }

            txtSymbol.Text = newSymbol;

        } // SetControlSymbol


        public override string GetSymbol()  // called within base class
        {

            // Text matching the placeholder, compared through EqualsIgnoreCase, reads as no
            // symbol, so callers get an empty string instead of the hint.
            if (!string.IsNullOrEmpty(this.Placeholder) && Placeholder.EqualsIgnoreCase(txtSymbol.Text))
            {
                return string.Empty;
            }

            return txtSymbol.Text;

        } // GetSymbol

        public override void SetSymbol(string symbol, bool update = false, bool showLookup = false)
        {
            // With a placeholder set, a null or empty symbol skips the base entirely: the box is
            // emptied, the hint is shown, and the base's update and lookup work does not run.
            if (!string.IsNullOrEmpty(this.Placeholder) && string.IsNullOrEmpty(symbol))
            {
                txtSymbol.Text = symbol;
                AddPlaceholder();
                return;
            }

            base.SetSymbol(symbol, update, showLookup);
        }

        //---------------------------------------------------------------------------
        // Private & Protected Methods / Events
        //---------------------------------------------------------------------------

        private void txtSymbol_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // Tab is normally used by the form to move focus before KeyDown sees it. Marking it an
            // input key sends it to txtSymbol_KeyDown, which commits the symbol first.
            if (e.KeyData == Keys.Tab)
                e.IsInputKey = true;
        } // txtSymbol_PreviewKeyDown

        /// <summary>
        /// Uppercases ASCII 'a'–'z' by subtracting 32, so 'm' (109) becomes 'M' (77); every other
        /// character passes through unchanged.
        /// </summary>
        private void txtSymbol_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Symbols are CAPS
            if (e.KeyChar >= 97 && e.KeyChar <= 122)
                e.KeyChar = (Char)(e.KeyChar - 32);
        } // txtSymbol_KeyPress

        private void txtSymbol_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter and Tab both commit: they cancel the pending lookup, raise the event with the
            // current text, hide the list and select all text.
            if (e.KeyCode == System.Windows.Forms.Keys.Return || e.KeyCode == System.Windows.Forms.Keys.Tab)
            {
                _showLookup = false;
                timerKeystroke.Stop();
                CallSymbolSelectedEvent(((TextBox)sender).Text);

                if (_autoCompleteShown == true)
                    HideAutoComplete(false);

                txtSymbol.SelectionStart = 0;
                txtSymbol.SelectionLength = txtSymbol.Text.Length;

                // Tab then moves focus forward itself: tab stops only, into nested controls,
                // wrapping at the end. Without a Parent, Tab commits but focus stays.
                if ( e.KeyCode == Keys.Tab)
                {
                    if (this.Parent != null )
                    {
                        this.Parent.SelectNextControl((Control)sender, true, true, true, true);
                    }
                }
                
            } // if
            else if (e.KeyCode == System.Windows.Forms.Keys.Escape)
            {
                // Escape does nothing unless OnLostFocusOrEsc has a handler. If it does, Escape
                // cancels the lookup, hides the list and raises the event without committing the
                // symbol.
                if (OnLostFocusOrEsc != null)
                {
                    _showLookup = false;
                    timerKeystroke.Stop();

                    if (_autoCompleteShown == true)
                        HideAutoComplete(false);

                    OnLostFocusOrEsc.Invoke(sender, e);
                }
            } 
        } // txtSymbol_KeyDown

        private void txtSymbol_KeyUp(object sender, KeyEventArgs e)
        {
            // Raised on every key release, with this control as sender rather than the inner
            // TextBox.
            if (OnKeyup != null)
                OnKeyup.Invoke(this, new EventArgs());
        } // txtSymbol_KeyUp

        private void AddPlaceholder()
        {
            // Does nothing with no placeholder or when the box holds text, so real input is never
            // overwritten; gray marks the text as the hint.
            if (string.IsNullOrEmpty(this.Placeholder) || !string.IsNullOrEmpty(txtSymbol.Text))
            {
                return;
            }

            txtSymbol.Text = this.Placeholder;            
            txtSymbol.ForeColor = Color.Gray;
        }

        private void RemovePlaceholder()
        {
            if (string.IsNullOrEmpty(this.Placeholder))
            {
                return;
            }

            // Only text equal to the placeholder is removed, so a real symbol stays when focus
            // returns.
            if (Placeholder.EqualsIgnoreCase(txtSymbol.Text))
            {
                txtSymbol.Text = string.Empty;
                txtSymbol.ForeColor = Color.Black;
            }
        }

        protected override void ShowPopup()
        {
            // A disposed box shows no popup. Otherwise the popup opens 2 pixels left of the box
            // and 2 pixels above its bottom edge.
            if (!txtSymbol.IsDisposed)
                _popup.Show( txtSymbol, -2, txtSymbol.Height - 2 );
        } // ShowPopup

        private void txtSymbol_GotFocus(object sender, EventArgs e)
        {
            if (_autoCompleteShown == true)
                _lstSymbolLookup.ClearSelected();
            
            RemovePlaceholder();
        } // txtSymbol_GotFocus

        private void txtSymbol_TextChanged(object sender, EventArgs e)
        {
            // Text matching a set placeholder returns before validation and lookup, so showing the
            // hint neither starts a search nor reports the symbol invalid.
            if (this.Placeholder.HasValue() && Placeholder.EqualsIgnoreCase(txtSymbol.Text))
            {
                return;
            }

            if ( txtSymbol.Text.Length == 0 )
            {
                // Empty text reports validation false before the _dontUpdateLookup check, so this
                // happens even while lookups are suppressed.
                CallSymbolTextValidatedEvent(false);
            } // if


            // While _dontUpdateLookup is set, edits skip the lookup; this handler never clears the
            // flag.
            if (_dontUpdateLookup == true)
                return;

            if (txtSymbol.BackColor != Color.White)
                txtSymbol.BackColor = Color.White;

            // Stop then Start restarts the interval, so one search runs after typing pauses, using
            // the text at that moment.
            if (txtSymbol.Text.Length > 0)
            {
                timerKeystroke.Stop();
                _showLookup = true;
                timerKeystroke.Start();
            } // if
            else
            {
                // Empty text cancels any pending lookup in both branches; only a shown list is
                // hidden.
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
        } // txtSymbol_TextChanged

        protected override void autoCompleteListBox_DrawItem(object sender, DrawItemEventArgs e, string searchText)
        {
            // The searchText argument is ignored, and the box's current text is passed instead.
            base.autoCompleteListBox_DrawItem(sender, e, txtSymbol.Text);
        } // autoCompleteListBox_DrawItem

        private void txtSymbol_LostFocus(object sender, EventArgs e)
        {
            // The timer stops first so no search fires after focus leaves; then an empty box gets
            // its hint back.
            timerKeystroke.Stop();
            AddPlaceholder();

            // The handler is raised only when no autocomplete list is shown. Losing focus never
            // commits the symbol, unlike Enter and Tab.
            if (OnLostFocusOrEsc != null && _autoCompleteShown == false)
                OnLostFocusOrEsc.Invoke(sender, e);

            _showLookup = false;

        } // txtSymbol_LostFocus

        protected override void lstSymbolLookup_KeyPress(object sender, KeyPressEventArgs e) // called from base class
        {
            // Keys typed while the list has focus are mirrored into the box. Allowed characters
            // are appended uppercased, and Backspace drops the last one. Each change raises
            // TextChanged and restarts the lookup timer; the base then handles the key.
            if ( Char.IsLetterOrDigit(e.KeyChar) || // Digits & Letter
                 e.KeyChar == ' ' || // Space
                 _allowedSpecialChars.Contains( e.KeyChar ) ) // special Chars
                txtSymbol.Text += Char.ToUpper(e.KeyChar).ToString();
            else if (e.KeyChar == (char)Keys.Back && txtSymbol.Text.Length > 0) // if Back, del the last char if there is a char
                txtSymbol.Text = txtSymbol.Text.Substring(0, txtSymbol.Text.Length - 1);

            base.lstSymbolLookup_KeyPress( sender, e );

        } // lstSymbolLookup_KeyPress

        protected override void timerKeystroke_Tick(object sender, EventArgs e, string searchText)
        {
            base.timerKeystroke_Tick( sender, e, txtSymbol.Text );
        } // timerKeystroke_Tick

        public event EventHandler OnKeyup;
        public event EventHandler OnLostFocusOrEsc;
    } // class
} // CyleNia.TIProGUI
