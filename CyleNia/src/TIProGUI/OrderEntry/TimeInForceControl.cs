/*
 * Lets the user pick a time-in-force of Day, GTC or a custom duration, and reports the choice
 * through HidePopupAction. Choosing Day or GTC reports at once with a zero value and an empty
 * increment. Choosing Custom only enables the value box, the unit list and the Set Custom button,
 * and nothing is reported until that button is clicked. Every report carries the current state of
 * the Fill Pre/Post check box. The constructor's four colors are switched onto the Set Custom
 * button as Custom is checked or unchecked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.OrderEntry
{
    public class TimeInForceControl : UserControl
    {
        // Private Member Variables

        private Color _enabledButtonBackColor;
        private Color _enabledButtonForeColor;

        /// <summary>
        /// The disabled pair is applied in the constructor and whenever Custom is unchecked; the
        /// enabled pair whenever Custom is checked.
        /// </summary>
        private Color _disabledButtonBackColor;
        private Color _disabledButtonForeColor;

        //Public Member Variables

        public Action<string, int, string, Boolean> HidePopupAction;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.RadioButton radDay;
        private System.Windows.Forms.RadioButton radGTC;
        private System.Windows.Forms.RadioButton radCustom;
        private System.Windows.Forms.TextBox txtCustomTimeValue;
        private System.Windows.Forms.ComboBox cboCustomTimeIncrement;
        private System.Windows.Forms.Button btnSetCustom;
        private System.Windows.Forms.CheckBox chkFillPrePostMarket;

        // Constructor

        public TimeInForceControl(Color enabledButtonBackColor,
                                   Color enabledButtonForeColor,
                                   Color disabledButtonBackColor,
                                   Color disabledButtonForeColor)
        {
            // Must run first, since it creates the child controls that the lines below read.
            InitializeComponent();

            _enabledButtonBackColor = enabledButtonBackColor;
            _enabledButtonForeColor = enabledButtonForeColor;
            _disabledButtonBackColor = disabledButtonBackColor;
            _disabledButtonForeColor = disabledButtonForeColor;

            // The designer leaves the button disabled but with SystemColors.Control, so its look
            // is matched to the disabled state here.
            btnSetCustom.BackColor = _disabledButtonBackColor;
            btnSetCustom.ForeColor = _disabledButtonForeColor;

            // Selects "Minutes", the first item, so SelectedItem holds a value when Set Custom is
            // clicked; the list is drop-down-only, so the user can change it but not clear it.
            cboCustomTimeIncrement.SelectedIndex = 0;
        }

        // Event Handlers

        private void radCustom_CheckedChanged(object sender, EventArgs e)
        {
            // CheckedChanged fires both when Custom becomes checked and when choosing another
            // radio button unchecks it, so this one handler turns the custom inputs on and off
            // together.
            if (radCustom.Checked)
            {
                txtCustomTimeValue.Enabled = true;
                cboCustomTimeIncrement.Enabled = true;
                btnSetCustom.Enabled = true;

                btnSetCustom.BackColor = _enabledButtonBackColor;
                btnSetCustom.ForeColor = _enabledButtonForeColor;
            }
            else
            {
                txtCustomTimeValue.Enabled = false;
                cboCustomTimeIncrement.Enabled = false;
                btnSetCustom.Enabled = false;

                btnSetCustom.BackColor = _disabledButtonBackColor;
                btnSetCustom.ForeColor = _disabledButtonForeColor;
            }
        }

        // Private Methods

        private void HidePopup(string type, int timeValue, string timeIncrement, Boolean fillPrePostMarket)
        {
            // With no subscriber, the choice is dropped.
            if (HidePopupAction != null)
            {
                HidePopupAction(type, timeValue, timeIncrement, fillPrePostMarket);
            }
        }

        private void radDay_CheckedChanged(object sender, EventArgs e)
        {
            // The event also fires when Day is unchecked, and this guard keeps that from sending a
            // second report.
            if (radDay.Checked)
            {
                HidePopup("Day", 0, "", chkFillPrePostMarket.Checked);
            }
        }

        private void radGTC_CheckedChanged(object sender, EventArgs e)
        {
            if (radGTC.Checked)
            {
                HidePopup("GTC", 0, "", chkFillPrePostMarket.Checked);
            }
        }

        /// <summary>
        /// Control keys such as Backspace still pass so the text stays editable; any other
        /// non-digit key is swallowed.
        /// </summary>
        private void txtCustomTimeValue_KeyPress(object sender, KeyPressEventArgs e)
        {
            //restrict input to a numeric
            if (!Char.IsDigit(e.KeyChar) && !Char.IsControl(e.KeyChar))
                e.Handled = true;
        }

        private void btnSetCustom_Click(object sender, EventArgs e)
        {
            int timeValue = 0;
            // If the text can't be read as an int, for example an empty box or 99999999999,
            // TryParse leaves 0 and 0 is reported.
            int.TryParse(txtCustomTimeValue.Text, out timeValue);

            HidePopup("Custom", timeValue, cboCustomTimeIncrement.SelectedItem.ToString(), chkFillPrePostMarket.Checked);
        }

        // Protected Methods

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.radDay = new System.Windows.Forms.RadioButton();
            this.radGTC = new System.Windows.Forms.RadioButton();
            this.radCustom = new System.Windows.Forms.RadioButton();
            this.txtCustomTimeValue = new System.Windows.Forms.TextBox();
            this.cboCustomTimeIncrement = new System.Windows.Forms.ComboBox();
            this.btnSetCustom = new System.Windows.Forms.Button();
            this.chkFillPrePostMarket = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // radDay
            // 
            this.radDay.AutoSize = true;
            this.radDay.Location = new System.Drawing.Point(6, 3);
            this.radDay.Name = "radDay";
            this.radDay.Size = new System.Drawing.Size(44, 17);
            this.radDay.TabIndex = 0;
            this.radDay.TabStop = true;
            this.radDay.Text = "Day";
            this.radDay.UseVisualStyleBackColor = true;
            this.radDay.CheckedChanged += new System.EventHandler(this.radDay_CheckedChanged);
            // 
            // radGTC
            // 
            this.radGTC.AutoSize = true;
            this.radGTC.Location = new System.Drawing.Point(6, 26);
            this.radGTC.Name = "radGTC";
            this.radGTC.Size = new System.Drawing.Size(47, 17);
            this.radGTC.TabIndex = 1;
            this.radGTC.TabStop = true;
            this.radGTC.Text = "GTC";
            this.radGTC.UseVisualStyleBackColor = true;
            this.radGTC.CheckedChanged += new System.EventHandler(this.radGTC_CheckedChanged);
            // 
            // radCustom
            // 
            this.radCustom.AutoSize = true;
            this.radCustom.Location = new System.Drawing.Point(6, 49);
            this.radCustom.Name = "radCustom";
            this.radCustom.Size = new System.Drawing.Size(60, 17);
            this.radCustom.TabIndex = 2;
            this.radCustom.TabStop = true;
            this.radCustom.Text = "Custom";
            this.radCustom.UseVisualStyleBackColor = true;
            this.radCustom.CheckedChanged += new System.EventHandler(this.radCustom_CheckedChanged);
            // 
            // txtCustomTimeValue
            // 
            this.txtCustomTimeValue.Enabled = false;
            this.txtCustomTimeValue.Location = new System.Drawing.Point(6, 72);
            this.txtCustomTimeValue.Name = "txtCustomTimeValue";
            this.txtCustomTimeValue.Size = new System.Drawing.Size(31, 20);
            this.txtCustomTimeValue.TabIndex = 3;
            this.txtCustomTimeValue.Text = "15";
            this.txtCustomTimeValue.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtCustomTimeValue_KeyPress);
            // 
            // cboCustomTimeIncrement
            // 
            this.cboCustomTimeIncrement.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cboCustomTimeIncrement.Enabled = false;
            this.cboCustomTimeIncrement.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.cboCustomTimeIncrement.FormattingEnabled = true;
            this.cboCustomTimeIncrement.Items.AddRange(new object[] {
            "Minutes",
            "Hours",
            "Days"});
            this.cboCustomTimeIncrement.Location = new System.Drawing.Point(43, 72);
            this.cboCustomTimeIncrement.Name = "cboCustomTimeIncrement";
            this.cboCustomTimeIncrement.Size = new System.Drawing.Size(82, 21);
            this.cboCustomTimeIncrement.TabIndex = 4;
            // 
            // btnSetCustom
            // 
            this.btnSetCustom.BackColor = System.Drawing.SystemColors.Control;
            this.btnSetCustom.Enabled = false;
            this.btnSetCustom.FlatAppearance.BorderSize = 0;
            this.btnSetCustom.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnSetCustom.Location = new System.Drawing.Point(6, 103);
            this.btnSetCustom.Name = "btnSetCustom";
            this.btnSetCustom.Size = new System.Drawing.Size(119, 23);
            this.btnSetCustom.TabIndex = 5;
            this.btnSetCustom.Text = "Set Custom";
            this.btnSetCustom.UseVisualStyleBackColor = false;
            this.btnSetCustom.Click += new System.EventHandler(this.btnSetCustom_Click);
            // 
            // chkFillPrePostMarket
            // 
            this.chkFillPrePostMarket.AutoSize = true;
            this.chkFillPrePostMarket.Location = new System.Drawing.Point(11, 136);
            this.chkFillPrePostMarket.Name = "chkFillPrePostMarket";
            this.chkFillPrePostMarket.Size = new System.Drawing.Size(83, 17);
            this.chkFillPrePostMarket.TabIndex = 6;
            this.chkFillPrePostMarket.Text = "Fill Pre/Post";
            this.chkFillPrePostMarket.UseVisualStyleBackColor = true;
            // 
            // TimeInForceControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.chkFillPrePostMarket);
            this.Controls.Add(this.btnSetCustom);
            this.Controls.Add(this.cboCustomTimeIncrement);
            this.Controls.Add(this.txtCustomTimeValue);
            this.Controls.Add(this.radCustom);
            this.Controls.Add(this.radGTC);
            this.Controls.Add(this.radDay);
            this.Name = "TimeInForceControl";
            this.Size = new System.Drawing.Size(133, 160);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
