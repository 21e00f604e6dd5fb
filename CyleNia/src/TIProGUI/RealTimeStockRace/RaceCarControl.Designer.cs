namespace CyleNia.TIProGUI.RealTimeStockRace
{
    partial class RaceCarControl
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.picRaceCar.LoadCompleted -= CompanyLogoManager.symbolPictureBox_LoadCompleted;
            }
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(RaceCarControl));
            this.lblSymbol = new System.Windows.Forms.Label();
            this.picRaceCar = new System.Windows.Forms.PictureBox();
            this.lblPrice = new System.Windows.Forms.Label();
            this.lblDayChange = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.picRaceCar)).BeginInit();
            this.SuspendLayout();
            // 
            // lblSymbol
            // 
            this.lblSymbol.BackColor = System.Drawing.Color.Black;
            this.lblSymbol.ForeColor = System.Drawing.Color.White;
            this.lblSymbol.Location = new System.Drawing.Point(0, 0);
            this.lblSymbol.Margin = new System.Windows.Forms.Padding(0);
            this.lblSymbol.Name = "lblSymbol";
            this.lblSymbol.Size = new System.Drawing.Size(44, 20);
            this.lblSymbol.TabIndex = 0;
            this.lblSymbol.Text = "WIFI";
            this.lblSymbol.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblSymbol.TextChanged += new System.EventHandler(this.lblSymbol_TextChanged);
            this.lblSymbol.Click += new System.EventHandler(this.lblSymbol_Click);
            // 
            // picRaceCar
            // 
            this.picRaceCar.BackColor = System.Drawing.Color.Transparent;
            this.picRaceCar.Image = ((System.Drawing.Image)(resources.GetObject("picRaceCar.Image")));
            this.picRaceCar.Location = new System.Drawing.Point(84, 0);
            this.picRaceCar.Name = "picRaceCar";
            this.picRaceCar.Size = new System.Drawing.Size(81, 37);
            this.picRaceCar.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.picRaceCar.TabIndex = 1;
            this.picRaceCar.TabStop = false;
            this.picRaceCar.Click += new System.EventHandler(this.picRaceCar_Click);
            // 
            // lblPrice
            // 
            this.lblPrice.BackColor = System.Drawing.Color.Black;
            this.lblPrice.ForeColor = System.Drawing.Color.White;
            this.lblPrice.Location = new System.Drawing.Point(44, 0);
            this.lblPrice.Margin = new System.Windows.Forms.Padding(0);
            this.lblPrice.Name = "lblPrice";
            this.lblPrice.Size = new System.Drawing.Size(40, 20);
            this.lblPrice.TabIndex = 2;
            this.lblPrice.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            this.lblPrice.Click += new System.EventHandler(this.lblPrice_Click);
            // 
            // lblDayChange
            // 
            this.lblDayChange.BackColor = System.Drawing.Color.Black;
            this.lblDayChange.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDayChange.ForeColor = System.Drawing.Color.White;
            this.lblDayChange.Location = new System.Drawing.Point(0, 20);
            this.lblDayChange.Margin = new System.Windows.Forms.Padding(0);
            this.lblDayChange.Name = "lblDayChange";
            this.lblDayChange.Size = new System.Drawing.Size(84, 17);
            this.lblDayChange.TabIndex = 3;
            this.lblDayChange.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.lblDayChange.Click += new System.EventHandler(this.lblDayChange_Click);
            // 
            // RaceCarControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.lblDayChange);
            this.Controls.Add(this.lblPrice);
            this.Controls.Add(this.picRaceCar);
            this.Controls.Add(this.lblSymbol);
            this.DoubleBuffered = true;
            this.Name = "RaceCarControl";
            this.Size = new System.Drawing.Size(165, 37);
            this.FontChanged += new System.EventHandler(this.RaceCarControl_FontChanged);
            ((System.ComponentModel.ISupportInitialize)(this.picRaceCar)).EndInit();
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.Label lblSymbol;
        private System.Windows.Forms.PictureBox picRaceCar;
        private System.Windows.Forms.Label lblPrice;
        private System.Windows.Forms.Label lblDayChange;
    }
}
