/*
 * Tells the user why chart trading on one side is unavailable. ShowCustomDialog first invokes the
 * strategy-tab callback if one is set, then returns OK at once when all long or short requirements
 * are met. Otherwise it shows this dialog. The constructor collects one message per unmet
 * requirement from GuiEnvironment.TradeRequirements, stacks the messages as labels, and places the
 * OK button and help link beneath them. The buy flag selects the long or short checks and is
 * appended to the title.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    public class CustomMessageBox : Form
    {
        /// <summary>
        /// Gap in pixels between the help link's bottom and the form's bottom edge.
        /// </summary>
        private const int itemPadding = 7;

        private bool _isBuy;

        private List<Label> labelMessages;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;
        private System.Windows.Forms.LinkLabel linkLabel1;

        public CustomMessageBox(bool isBuy)
        {
            _isBuy = isBuy;
            InitializeComponent();

            labelMessages = new List<Label>();

            Text += isBuy ? " (Buy)" : " (Sell)";

            // The button and link are moved below the last label, so the form height grows with
            // the number of messages.
            int bottomMostPosition = UpdateLabelContent();

            okButton.Location = new System.Drawing.Point(okButton.Location.X, bottomMostPosition);
            linkLabel1.Location = new System.Drawing.Point(linkLabel1.Location.X, bottomMostPosition + 3);
            this.Height = linkLabel1.Bottom + itemPadding;
        }

        private int UpdateLabelContent()
        {
            string bulletFormat = "\t•  ";

            StringBuilder sb = new StringBuilder(200);
            List<string> messages = new List<string>();

            if (!GuiEnvironment.TradeRequirements.IsBPWindowPresent)
            {
                messages.Add(bulletFormat + "There is no Brokerage+ window opened.");
            }

            if (!ConfiguredStrategy())
            {
                messages.Add(bulletFormat + "There is no default chart trading strategy enabled.");
            }
            
            // The account message appears only when a strategy is configured, so a missing
            // strategy is never also reported as a missing account.
            if (!ConfiguredAccount() && ConfiguredStrategy())
            {
                messages.Add(bulletFormat + "There is no account assigned to your default chart strategy.");
            }

            if (!GuiEnvironment.TradeRequirements.IsBrokerConnected)
            {
                messages.Add(bulletFormat + "There are no broker connections at this time.");
            }

            // With two or more messages, a header line is placed on top and the bullets are kept.
            // With a single message, its bullet prefix is removed so it reads as a plain sentence.
            if (messages.Any() && messages.Count > 1)
            {
                messages.Insert(0, "We found the following issues:");
            }
            else
            {
                messages[0] = messages[0].Replace(bulletFormat, "");
            }

            // Labels stack from y 10, each placed 6 pixels below the previous label's bottom. If
            // each label were 13 pixels high, the bottoms would be 23 and 42, and the method would
            // return 42 + 14 = 56.
            int position = 10;
            foreach (string m in messages)
            {
                Label label = GetNewLabel(position, m);
                this.Controls.Add(label);
                position = label.Bottom + 6;
                labelMessages.Add(label);
            }

            return labelMessages.Last().Bottom + 14;
        }

        /// <summary>
        /// Appending the position to the name keeps label names distinct, since each label sits at
        /// its own y.
        /// </summary>
        public Label GetNewLabel(int position, string text)
        {
            return new Label()
            {
                AutoSize = true,
                Location = new System.Drawing.Point(12, position),
                Name = "label1" + position,
                Size = new System.Drawing.Size(151, 13),
                Text = text,
                Padding = new Padding(0)
            };
        }

        internal static DialogResult ShowCustomDialog(bool isBuy)
        {
            if (GuiEnvironment.ChartOpenStrategyTab != null)
            {
                GuiEnvironment.ChartOpenStrategyTab();
            }

            // When the chosen side's requirements are all met, OK is returned without showing any
            // dialog.
            if (isBuy && GuiEnvironment.TradeRequirements.AllLongRequirements ||
                !isBuy && GuiEnvironment.TradeRequirements.AllShortRequirements)
                return DialogResult.OK;

            CustomMessageBox messageBox = new CustomMessageBox(isBuy);
            return messageBox.ShowDialog();
        }

        private bool ConfiguredAccount()
        {
            return _isBuy ? GuiEnvironment.TradeRequirements.IsAccountLongConfigured : GuiEnvironment.TradeRequirements.IsAccountShortConfigured;
        }

        private bool ConfiguredStrategy()
        {
            return _isBuy ? GuiEnvironment.TradeRequirements.ChartLongStrategyConfigured : GuiEnvironment.TradeRequirements.ChartShortStrategyConfigured;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            // Invokes the strategy-tab callback, when one is set, before closing with DialogResult
            // set to None.
            if (GuiEnvironment.ChartOpenStrategyTab != null)
            {
                GuiEnvironment.ChartOpenStrategyTab();
            }
            DialogResult = DialogResult.None;
            this.Close();
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Opens the help page for setting a default chart strategy through the shell's default
            // handler.
            System.Diagnostics.Process.Start("https://www.helpdesk.example/guide/chapter/21_4_7/21.4.7Set_as_Default_Chart_Long_Short_Strategy.html");

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.okButton = new System.Windows.Forms.Button();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.dataGridViewTextBoxColumn1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.dataGridViewTextBoxColumn3 = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.SuspendLayout();
            // 
            // okButton
            // 
            this.okButton.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.okButton.Location = new System.Drawing.Point(66, 120);
            this.okButton.Margin = new System.Windows.Forms.Padding(0);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 2;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.Text = "notifyIcon1";
            this.notifyIcon1.Visible = true;
            // 
            // linkLabel1
            // 
            this.linkLabel1.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point(161, 125);
            this.linkLabel1.Margin = new System.Windows.Forms.Padding(0);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Size = new System.Drawing.Size(61, 13);
            this.linkLabel1.TabIndex = 5;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "Learn More";
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
            // 
            // dataGridViewTextBoxColumn1
            // 
            this.dataGridViewTextBoxColumn1.HeaderText = "Name";
            this.dataGridViewTextBoxColumn1.Name = "dataGridViewTextBoxColumn1";
            // 
            // dataGridViewTextBoxColumn2
            // 
            this.dataGridViewTextBoxColumn2.HeaderText = "Status";
            this.dataGridViewTextBoxColumn2.Name = "dataGridViewTextBoxColumn2";
            // 
            // dataGridViewTextBoxColumn3
            // 
            this.dataGridViewTextBoxColumn3.HeaderText = "Actions";
            this.dataGridViewTextBoxColumn3.Name = "dataGridViewTextBoxColumn3";
            // 
            // CustomMessageBox
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.ClientSize = new System.Drawing.Size(281, 175);
            this.Controls.Add(this.linkLabel1);
            this.Controls.Add(this.okButton);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "CustomMessageBox";
            this.Opacity = 0.98D;
            this.Padding = new System.Windows.Forms.Padding(12, 0, 12, 10);
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Chart Trading Disabled";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
