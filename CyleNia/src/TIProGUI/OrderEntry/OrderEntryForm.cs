using System.Windows.Forms;

namespace CyleNia.TIProGUI.OrderEntry
{
    /// <summary>
    /// Window that only hosts a single order entry panel; callers reach the panel through the
    /// OrderEntryControl property rather than through the form.
    /// </summary>
    public class OrderEntryForm : Form
    {
        // Private Member Variables

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        // Private Member Variables

        private OrderEntryControl orderEntryControl1;

        // Properties

        public OrderEntryControl OrderEntryControl
        {
            get
            {
                // Set once by InitializeComponent in the constructor, so it never changes for the
                // life of the form.
                return orderEntryControl1;
            }
        }

        // Constructor

        public OrderEntryForm()
        {
            InitializeComponent();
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

        // Private Methods

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.orderEntryControl1 = new CyleNia.TIProGUI.OrderEntry.OrderEntryControl();
            this.SuspendLayout();
            // 
            // orderEntryControl1
            // 
            this.orderEntryControl1.BackColor = System.Drawing.Color.Linen;
            this.orderEntryControl1.Location = new System.Drawing.Point(0, 1);
            this.orderEntryControl1.Name = "orderEntryControl1";
            this.orderEntryControl1.Size = new System.Drawing.Size(554, 66);
            this.orderEntryControl1.TabIndex = 0;
            // 
            // OrderEntryForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(556, 71);
            this.Controls.Add(this.orderEntryControl1);
            this.Name = "OrderEntryForm";
            this.Text = "Order Entry Form";
            this.ResumeLayout(false);

        }
    }
}
