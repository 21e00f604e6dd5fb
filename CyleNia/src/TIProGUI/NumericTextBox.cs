/*
 * Wraps one TextBox that fills the control and lets the user type only digits, raising
 * OnKeyUpEnter when Return is released. When a placeholder is set, the box shows it in gray while
 * it is empty and unfocused; Enter removes it and Leave restores it. Value reports the typed text
 * and hides a shown placeholder.
 */
namespace CyleNia.TIProGUI
{
    using System;
    using System.Windows.Forms;
    using CyleNia.ZenbeLio;

    public partial class NumericTextBox : UserControl
    {
        private string Placeholder { get; set; }

        public event EventHandler OnKeyUpEnter;

        public float FontSize
        {
            set
            {
                // Zero or negative sizes are ignored and the current font stays.
                if (value > 0)
                {
                    this.txtNumeric.Font = new System.Drawing.Font("Microsoft Sans Serif", value, System.Drawing.FontStyle.Regular);
                }
            }
        }


        public int MaxLength
        {
            set
            {
                // A limit of zero or less leaves the TextBox's current limit unchanged.
                if (value > 0)
                {
                    this.txtNumeric.MaxLength = value;
                }
            }
        }

        public string Value
        {
            // A placeholder counts as shown only if it is set, the text is gray and the text
            // matches it ignoring case, e.g. placeholder "Qty", gray text "qty" gives "", while
            // black text "qty" is returned as it is.
            get => !string.IsNullOrEmpty(this.Placeholder) && this.txtNumeric.ForeColor == System.Drawing.Color.Gray && this.Placeholder.EqualsIgnoreCase(this.txtNumeric.Text) ? string.Empty : this.txtNumeric.Text;
            set => this.txtNumeric.Text = value;
        }

        public HorizontalAlignment TextAlign
        {           
            get => this.txtNumeric.TextAlign;
            set => this.txtNumeric.TextAlign = value;
        }

        public NumericTextBox()
        {
            this.InitializeComponent();
            // Turning AutoSize off lets the docked TextBox take the control's height instead of
            // one set by its font.
            this.txtNumeric.AutoSize = false;
            this.txtNumeric.Enter += (sender, e) => this.RemovePlaceholder();
            this.txtNumeric.Leave += (sender, e) => this.AddPlaceholder();
        }
        
        public void SetTextBoxPlaceholder(string placeholder)
        {
            this.Placeholder = placeholder;
            // Shows the placeholder at once if the box is empty.
            this.AddPlaceholder();
        }

        private void txtNumberic_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Control characters such as Backspace pass, so editing works; '5' passes while '-' or
            // '.' are dropped, so typing yields only unsigned whole numbers.
            if (!(Char.IsControl(e.KeyChar) || Char.IsDigit(e.KeyChar)))
            {
                e.Handled = true;
            }
        }

        private void txtNumberic_KeyUp(object sender, KeyEventArgs e)
        {
            // The control itself, not the inner TextBox, is passed as sender.
            if (e.KeyCode == Keys.Return && this.OnKeyUpEnter != null)
            {
                this.OnKeyUpEnter(this, new EventArgs());
            }
        }
      
        private void AddPlaceholder()
        {
            // Existing text is never overwritten, so a typed or assigned value survives losing
            // focus.
            if (string.IsNullOrEmpty(this.Placeholder) || !string.IsNullOrEmpty(this.txtNumeric.Text))
            {
                return;
            }

            this.txtNumeric.Text = this.Placeholder;
            this.txtNumeric.ForeColor = System.Drawing.Color.Gray;
        }

        private void RemovePlaceholder()
        {
            if (string.IsNullOrEmpty(this.Placeholder))
            {
                return;
            }

            // Any text that matches the placeholder ignoring case is cleared on focus and set back
            // to black.
            if (this.Placeholder.EqualsIgnoreCase(this.txtNumeric.Text))
            {
                this.txtNumeric.Text = string.Empty;
                this.txtNumeric.ForeColor = System.Drawing.Color.Black;
            }         
        }
    }
}
