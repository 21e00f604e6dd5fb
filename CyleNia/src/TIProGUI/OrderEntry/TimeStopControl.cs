/*
 * Lets the user pick a date on the calendar and a time of day on the spinner, then reports them
 * through HidePopupAction as two separate nullable values. SetControlVisibility switches between
 * add mode, which shows only Add Time Stop, and edit mode, which shows Update and Remove in its
 * place. The constructor starts the control in add mode. Add and Update report the same pair,
 * while Remove reports two nulls. All three buttons take the constructor's colors.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.OrderEntry
{
    public class TimeStopControl : UserControl
    {
        // Private Member Variables
        private Color _buttonBackColor;
        private Color _buttonForeColor;
        private Boolean _timeStopAdded;

        /// <summary>
        /// Called with (date, time) by every button; (null, null) marks a removal, which Add and
        /// Update never send because both read non-null DateTime values.
        /// </summary>
        public Action<DateTime?, DateTime?> HidePopupAction;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.DateTimePicker timTimeStop;
        private System.Windows.Forms.MonthCalendar calTimeStop;
        private System.Windows.Forms.Button btnAddTimeStop;
        private System.Windows.Forms.Button btnUpdateTimeStop;
        private System.Windows.Forms.Button btnRemoveTimeStop;

        // Constructor
        public TimeStopControl(Color buttonBackColor, 
                                Color buttonForeColor)
        {
            InitializeComponent();

            _buttonBackColor = buttonBackColor;
            _buttonForeColor = buttonForeColor;

            // These colors replace the designer's SystemColors values, so this code has to come
            // after InitializeComponent.
            btnAddTimeStop.BackColor = _buttonBackColor;
            btnAddTimeStop.ForeColor = _buttonForeColor;

            btnUpdateTimeStop.BackColor = _buttonBackColor;
            btnUpdateTimeStop.ForeColor = _buttonForeColor;

            btnRemoveTimeStop.BackColor = _buttonBackColor;
            btnRemoveTimeStop.ForeColor = _buttonForeColor;

            // Starts in add mode; a later call with true switches to edit mode.
            SetControlVisibility(false);
        }

        // Public Methods

        public void SetControlVisibility(Boolean timeStopAdded)
        {
            // Records the mode passed in. Each call sets all six button flags, so calling again
            // with the same value gives the same result.
            _timeStopAdded = timeStopAdded;

            if (_timeStopAdded)
            {
                btnAddTimeStop.Enabled = false;
                btnAddTimeStop.Visible = false;

                btnUpdateTimeStop.Enabled = true;
                btnUpdateTimeStop.Visible = true;

                btnRemoveTimeStop.Enabled = true;
                btnRemoveTimeStop.Visible = true;
            }
            else
            {
                btnAddTimeStop.Enabled = true;
                btnAddTimeStop.Visible = true;

                btnUpdateTimeStop.Enabled = false;
                btnUpdateTimeStop.Visible = false;

                btnRemoveTimeStop.Enabled = false;
                btnRemoveTimeStop.Visible = false;
            }
        }

        // Private Methods

        private void HidePopup(DateTime? date, DateTime? time)
        {
            // With no subscriber, the click has no effect.
            if (HidePopupAction != null)
            {
                HidePopupAction(date, time);
            }
        }
        private void btnAddTimeStop_Click(object sender, EventArgs e)
        {
            // MaxSelectionCount is 1, so SelectionStart is the one chosen date. The spinner uses
            // Time format, so the user sets only its time of day, and its date part is passed on
            // as the picker holds it.
            HidePopup(calTimeStop.SelectionStart, timTimeStop.Value);
        }

        private void btnUpdateTimeStop_Click(object sender, EventArgs e)
        {
            // Sends the same values as Add; the two differ only in which mode shows the button.
            HidePopup(calTimeStop.SelectionStart, timTimeStop.Value);
        }

        private void btnRemoveTimeStop_Click(object sender, EventArgs e)
        {
            HidePopup(null, null);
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
            this.timTimeStop = new System.Windows.Forms.DateTimePicker();
            this.calTimeStop = new System.Windows.Forms.MonthCalendar();
            this.btnAddTimeStop = new System.Windows.Forms.Button();
            this.btnUpdateTimeStop = new System.Windows.Forms.Button();
            this.btnRemoveTimeStop = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // timTimeStop
            // 
            this.timTimeStop.Format = System.Windows.Forms.DateTimePickerFormat.Time;
            this.timTimeStop.Location = new System.Drawing.Point(9, 174);
            this.timTimeStop.Name = "timTimeStop";
            this.timTimeStop.ShowUpDown = true;
            this.timTimeStop.Size = new System.Drawing.Size(105, 20);
            this.timTimeStop.TabIndex = 2;
            // 
            // calTimeStop
            // 
            this.calTimeStop.Location = new System.Drawing.Point(9, 9);
            this.calTimeStop.MaxSelectionCount = 1;
            this.calTimeStop.Name = "calTimeStop";
            this.calTimeStop.TabIndex = 3;
            // 
            // btnAddTimeStop
            // 
            this.btnAddTimeStop.BackColor = System.Drawing.SystemColors.Control;
            this.btnAddTimeStop.FlatAppearance.BorderSize = 0;
            this.btnAddTimeStop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnAddTimeStop.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btnAddTimeStop.Location = new System.Drawing.Point(58, 200);
            this.btnAddTimeStop.Name = "btnAddTimeStop";
            this.btnAddTimeStop.Size = new System.Drawing.Size(119, 23);
            this.btnAddTimeStop.TabIndex = 6;
            this.btnAddTimeStop.Text = "Add Time Stop";
            this.btnAddTimeStop.UseVisualStyleBackColor = false;
            this.btnAddTimeStop.Click += new System.EventHandler(this.btnAddTimeStop_Click);
            // 
            // btnUpdateTimeStop
            // 
            this.btnUpdateTimeStop.BackColor = System.Drawing.SystemColors.Control;
            this.btnUpdateTimeStop.FlatAppearance.BorderSize = 0;
            this.btnUpdateTimeStop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnUpdateTimeStop.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btnUpdateTimeStop.Location = new System.Drawing.Point(9, 200);
            this.btnUpdateTimeStop.Name = "btnUpdateTimeStop";
            this.btnUpdateTimeStop.Size = new System.Drawing.Size(110, 23);
            this.btnUpdateTimeStop.TabIndex = 7;
            this.btnUpdateTimeStop.Text = "Update Time Stop";
            this.btnUpdateTimeStop.UseVisualStyleBackColor = false;
            this.btnUpdateTimeStop.Visible = false;
            this.btnUpdateTimeStop.Click += new System.EventHandler(this.btnUpdateTimeStop_Click);
            // 
            // btnRemoveTimeStop
            // 
            this.btnRemoveTimeStop.BackColor = System.Drawing.SystemColors.Control;
            this.btnRemoveTimeStop.FlatAppearance.BorderSize = 0;
            this.btnRemoveTimeStop.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnRemoveTimeStop.ForeColor = System.Drawing.SystemColors.ControlText;
            this.btnRemoveTimeStop.Location = new System.Drawing.Point(121, 200);
            this.btnRemoveTimeStop.Name = "btnRemoveTimeStop";
            this.btnRemoveTimeStop.Size = new System.Drawing.Size(115, 23);
            this.btnRemoveTimeStop.TabIndex = 8;
            this.btnRemoveTimeStop.Text = "Remove Time Stop";
            this.btnRemoveTimeStop.UseVisualStyleBackColor = false;
            this.btnRemoveTimeStop.Visible = false;
            this.btnRemoveTimeStop.Click += new System.EventHandler(this.btnRemoveTimeStop_Click);
            // 
            // TimeStopControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnRemoveTimeStop);
            this.Controls.Add(this.btnUpdateTimeStop);
            this.Controls.Add(this.btnAddTimeStop);
            this.Controls.Add(this.calTimeStop);
            this.Controls.Add(this.timTimeStop);
            this.Name = "TimeStopControl";
            this.Size = new System.Drawing.Size(246, 233);
            this.ResumeLayout(false);

        }
    }
}
