/*
 * Shows a small modal dialog for choosing a new symbol: the designer text box is hidden and
 * disabled, and a SymbolLookupTextBox set up from the SYMBOL_LOOKUP settings takes its place. The
 * dialog closes with DialogResult.OK in two cases: the user picks a symbol in the lookup, or
 * presses Change while the lookup holds a non-empty value. The caller then reads Symbol. Cancel
 * closes the dialog with DialogResult.Cancel. On close, the selection handler and the lookup's own
 * events are detached before disposal.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    public class ChangeSymbol : System.Windows.Forms.Form
    {
        /// <summary>
        /// Symbol reads from this control rather than from textBoxSymbol, and every route to OK
        /// depends on its state.
        /// </summary>
        private SymbolLookupB _symbolLookup;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox textBoxSymbol;
        private System.Windows.Forms.Button buttonChange;
        private System.Windows.Forms.Button buttonCancel;

        public string Symbol
        {
            get { return _symbolLookup.GetSymbol(); }
        }

        public ChangeSymbol(string symbol, bool symbolLinking)
        {
            InitializeComponent();
            // Each setting falls back to a default when missing: an empty API URL, and -1 for both
            // the symbol limit and the keystroke pause.
            string apiURL = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "API_URL", "");
            int symbolLimit = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "SYMBOL_LIMIT", -1);
            int keystrokePause = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "KEYSTROKE_PAUSE", -1);
            // The designer text box is kept but hidden and disabled. The lookup control is placed
            // at nearly the same spot (y 10 instead of 12, height 23 instead of 20) so it replaces
            // it visually.
            textBoxSymbol.Enabled = false;
            textBoxSymbol.Visible = false;
            _symbolLookup = new SymbolLookupTextBox();
            _symbolLookup.ApiUrl = apiURL;
            _symbolLookup.SymbolLimit = symbolLimit;
            _symbolLookup.KeyStrokePause = keystrokePause;
            
            Controls.Add(_symbolLookup);
            _symbolLookup.Size = new Size(125, 23);
            _symbolLookup.Location = new Point(12, 10);
            _symbolLookup.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Picking a symbol in the lookup closes the dialog at once through SymbolComplete,
            // without pressing Change.
            _symbolLookup.symbolSelected += SymbolComplete;
            _symbolLookup.SetSymbol(symbol.Trim(), false, true);
            _symbolLookup.SymbolLinking = symbolLinking;

            Icon = GuiEnvironment.Icon;
        }

        private void buttonChange_Click(object sender, EventArgs e)
        {
            // An empty lookup value leaves the dialog open, so this button only returns OK once
            // some symbol is entered.
            if (_symbolLookup.GetSymbol() != "")
            {
                Complete();
            }
        }

        private static String CleanInput(string strIn)
        {
            return Regex.Replace(strIn, @"[\s\']", "");
        }

        private void Complete()
        {
            // DialogResult is set before Close so that ShowDialog returns OK to the caller, which
            // then reads Symbol.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void textBoxSymbol_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                Complete();
            }

        }

        private void textBoxSymbol_KeyPress(object sender, KeyPressEventArgs e)
        {
            e.KeyChar = Char.ToUpper(e.KeyChar);
        }

        private void ChangeSymbol_Shown(object sender, EventArgs e)
        {
            // Focus goes first to the lookup control and then into its inner text box, so typing
            // starts right away when the dialog appears.
            _symbolLookup.Focus();
            _symbolLookup.SetTextBoxFocus();
        }

        private void SymbolComplete(string symbol)
        {
            Complete();
        }

        private void ChangeSymbol_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Detaches this form's handler and the lookup's own subscriptions, so no selection
            // event reaches this form after it has closed.
            _symbolLookup.symbolSelected -= SymbolComplete;
            _symbolLookup.UnsubscribeEvents();
        }

        protected override void Dispose(bool disposing)
        {
            try
            {
                // The lookup control was added to Controls at run time rather than through
                // components, and it is disposed first here.
                _symbolLookup.Dispose();
                if (disposing && (components != null))
                {
                    components.Dispose();
                }
                base.Dispose(disposing);
            }
            catch (Exception Ex)
            {
                Ex.ToString();
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.textBoxSymbol = new System.Windows.Forms.TextBox();
            this.buttonChange = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textBoxSymbol
            // 
            this.textBoxSymbol.Location = new System.Drawing.Point(12, 12);
            this.textBoxSymbol.Name = "textBoxSymbol";
            this.textBoxSymbol.Size = new System.Drawing.Size(125, 20);
            this.textBoxSymbol.TabIndex = 0;
            this.textBoxSymbol.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBoxSymbol_KeyDown);
            this.textBoxSymbol.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.textBoxSymbol_KeyPress);
            // 
            // buttonChange
            // 
            this.buttonChange.Location = new System.Drawing.Point(143, 10);
            this.buttonChange.Name = "buttonChange";
            this.buttonChange.Size = new System.Drawing.Size(64, 23);
            this.buttonChange.TabIndex = 1;
            this.buttonChange.Text = "Change";
            this.buttonChange.UseVisualStyleBackColor = true;
            this.buttonChange.Click += new System.EventHandler(this.buttonChange_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(213, 10);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(64, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // ChangeSymbol
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(287, 43);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonChange);
            this.Controls.Add(this.textBoxSymbol);
            this.Name = "ChangeSymbol";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Change Symbol";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.ChangeSymbol_FormClosed);
            this.Shown += new System.EventHandler(this.ChangeSymbol_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
