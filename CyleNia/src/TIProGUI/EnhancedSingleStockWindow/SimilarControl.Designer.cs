namespace CyleNia.TIProGUI.EnhancedSingleStockWindow
{
    partial class SimilarControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle10 = new System.Windows.Forms.DataGridViewCellStyle();
            dgvSimilar = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(dgvSimilar)).BeginInit();
            SuspendLayout();
            //
            // dgvSimilar
            //
            dataGridViewCellStyle10.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle10.BackColor = System.Drawing.SystemColors.Control;
            dataGridViewCellStyle10.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            dataGridViewCellStyle10.ForeColor = System.Drawing.Color.White;
            dataGridViewCellStyle10.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            dataGridViewCellStyle10.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            dataGridViewCellStyle10.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
            dgvSimilar.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle10;
            dgvSimilar.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgvSimilar.Dock = System.Windows.Forms.DockStyle.Fill;
            dgvSimilar.Location = new System.Drawing.Point(0, 0);
            dgvSimilar.Name = "dgvSimilar";
            dgvSimilar.Size = new System.Drawing.Size(712, 464);
            dgvSimilar.TabIndex = 0;
            //
            // SimilarControl
            //
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            Controls.Add(dgvSimilar);
            Name = "SimilarControl";
            Size = new System.Drawing.Size(712, 464);
            Enter += SimilarControl_Enter;
            ((System.ComponentModel.ISupportInitialize)(dgvSimilar)).EndInit();
            ResumeLayout(false);
        }

        #endregion
        private System.Windows.Forms.DataGridView dgvSimilar;
    }
}
