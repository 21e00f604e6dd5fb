using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace CyleNia.TIProGUI.CBT
{
	partial class PositionInIntradayRange
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			ChartArea chartArea1 = new ChartArea();
			Series barsSeries = new Series();
			Series triangleTopSeries = new Series();
			Series triangleBottomSeries = new Series();
			Series flatTopSeries = new Series();
			Series flatBottomSeries = new Series();
			this.maxRadioButton = new RadioButton();
			this.minRadioButton = new RadioButton();
			this.trackBar1 = new TrackBar();
			this.chart1 = new Chart();
			this.maxPictureBox = new PictureBox();
			this.minPictureBox = new PictureBox();
			this.warningLabel = new Label();
			((System.ComponentModel.ISupportInitialize)(this.trackBar1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.chart1)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.maxPictureBox)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.minPictureBox)).BeginInit();
			this.SuspendLayout();
			// 
			// maxRadioButton
			// 
			this.maxRadioButton.AutoSize = true;
			this.maxRadioButton.Location = new Point(611, 37);
			this.maxRadioButton.Name = "maxRadioButton";
			this.maxRadioButton.Size = new Size(45, 17);
			this.maxRadioButton.TabIndex = 11;
			this.maxRadioButton.Text = "Max";
			this.maxRadioButton.UseVisualStyleBackColor = true;
			this.maxRadioButton.CheckedChanged += new System.EventHandler(this.maxRadioButton_CheckedChanged);
			// 
			// minRadioButton
			// 
			this.minRadioButton.AutoSize = true;
			this.minRadioButton.Checked = true;
			this.minRadioButton.Location = new Point(611, 11);
			this.minRadioButton.Name = "minRadioButton";
			this.minRadioButton.Size = new Size(42, 17);
			this.minRadioButton.TabIndex = 10;
			this.minRadioButton.TabStop = true;
			this.minRadioButton.Text = "Min";
			this.minRadioButton.UseVisualStyleBackColor = true;
			this.minRadioButton.CheckedChanged += new System.EventHandler(this.minRadioButton_CheckedChanged);
			// 
			// trackBar1
			// 
			this.trackBar1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left)));
			this.trackBar1.Location = new Point(505, 0);
			this.trackBar1.Maximum = 125;
			this.trackBar1.Minimum = -25;
			this.trackBar1.Name = "trackBar1";
			this.trackBar1.Orientation = Orientation.Vertical;
			this.trackBar1.Size = new Size(45, 341);
			this.trackBar1.TabIndex = 7;
			this.trackBar1.TickStyle = TickStyle.None;
			this.trackBar1.Value = 50;
			this.trackBar1.Scroll += new System.EventHandler(this.trackBar1_Scroll);
			this.trackBar1.ValueChanged += new System.EventHandler(this.trackBar1_ValueChanged);
			// 
			// chart1
			// 
			this.chart1.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left)));
			chartArea1.AxisX.LabelAutoFitStyle = ((LabelAutoFitStyles)((((LabelAutoFitStyles.IncreaseFont | LabelAutoFitStyles.DecreaseFont) | LabelAutoFitStyles.LabelsAngleStep30) | LabelAutoFitStyles.WordWrap)));
			chartArea1.AxisX.LabelStyle.Enabled = false;
			chartArea1.AxisX.MajorGrid.Enabled = false;
			chartArea1.AxisY.LabelStyle.Format = "0.00";
			chartArea1.Name = "ChartArea1";
			this.chart1.ChartAreas.Add(chartArea1);
			this.chart1.Location = new Point(0, 0);
			this.chart1.Name = "chart1";
			barsSeries.BorderWidth = 5;
			barsSeries.ChartArea = "ChartArea1";
			barsSeries.ChartType = SeriesChartType.Stock;
			barsSeries.Name = "BarsSeries";
			barsSeries.Points.Add(new DataPoint(0D, "25,20,24,22") { BorderWidth = 5 });
			barsSeries.Points.Add(new DataPoint(0D, "24,19,23,21"));
			barsSeries.Points.Add(new DataPoint(0D, "23,18,22,20"));
			barsSeries.Points.Add(new DataPoint(0D, "22,17,21,19"));
			barsSeries.Points.Add(new DataPoint(0D, "21,16,20,17"));
			barsSeries.Points.Add(new DataPoint(0D, "20,18,19,19"));
			barsSeries.Points.Add(new DataPoint(0D, "20,18,19,19"));
			barsSeries.Points.Add(new DataPoint(0D, "21,18,19,20"));
			barsSeries.Points.Add(new DataPoint(0D, "17,14,17,17"));
			barsSeries.Points.Add(new DataPoint(0D, "21,18,19,20"));
			barsSeries.Points.Add(new DataPoint(0D, "21,17,20,19"));
			barsSeries.Points.Add(new DataPoint(0D, "18,14,17,15"));
			barsSeries.Points.Add(new DataPoint(0D, "15,11,14,12"));
			barsSeries.Points.Add(new DataPoint(0D, "14,10,13,11"));
			barsSeries.Points.Add(new DataPoint(0D, "12,8,11,9"));
			barsSeries.Points.Add(new DataPoint(0D, "7,5,7,7"));
			barsSeries.Points.Add(new DataPoint(0D, "6,8,6,6"));
			barsSeries.Points.Add(new DataPoint(0D, "12,8,11,9"));
			barsSeries.Points.Add(new DataPoint(0D, "9,9,9,9"));
			barsSeries.Points.Add(new DataPoint(0D, "10,13,10,12"));
			barsSeries.Points.Add(new DataPoint(0D, "10,13,11,12"));
			barsSeries.Points.Add(new DataPoint(0D, "12,10,11,11"));
			barsSeries.Points.Add(new DataPoint(0D, "12,8,11,9"));
			barsSeries.Points.Add(new DataPoint(0D, "10,8,9,9"));
			barsSeries.Points.Add(new DataPoint(0D, "10,8,9,9"));
			barsSeries.Points.Add(new DataPoint(0D, "12,8,9,11"));
			barsSeries.Points.Add(new DataPoint(0D, "15,10,11,13"));
			barsSeries.Points.Add(new DataPoint(0D, "13,10,12,11"));
			barsSeries.Points.Add(new DataPoint(0D, "14,11,13,12"));
			barsSeries.Points.Add(new DataPoint(0D, "15,15,15,15"));
			barsSeries.YValuesPerPoint = 4;
			triangleTopSeries.BorderWidth = 2;
			triangleTopSeries.ChartArea = "ChartArea1";
			triangleTopSeries.ChartType = SeriesChartType.Line;
			triangleTopSeries.Color = Color.Lime;
			triangleTopSeries.Name = "TriangleTopSeries";
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleTopSeries.Points.Add(new DataPoint(0D, 25D));
			triangleTopSeries.Points.Add(new DataPoint(0D, 15D));
			triangleBottomSeries.BorderWidth = 2;
			triangleBottomSeries.ChartArea = "ChartArea1";
			triangleBottomSeries.ChartType = SeriesChartType.Line;
			triangleBottomSeries.Color = Color.Red;
			triangleBottomSeries.Name = "TriangleBottomSeries";
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			triangleBottomSeries.Points.Add(new DataPoint(0D, 5D));
			triangleBottomSeries.Points.Add(new DataPoint(0D, 15D));
			flatTopSeries.BorderWidth = 2;
			flatTopSeries.ChartArea = "ChartArea1";
			flatTopSeries.ChartType = SeriesChartType.Line;
			flatTopSeries.Color = Color.Lime;
			flatTopSeries.Name = "FlatTopSeries";
			flatTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			flatTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			flatTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			flatTopSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatTopSeries.Points.Add(new DataPoint(0D, 25D));
			flatBottomSeries.BorderWidth = 2;
			flatBottomSeries.ChartArea = "ChartArea1";
			flatBottomSeries.ChartType = SeriesChartType.Line;
			flatBottomSeries.Color = Color.Red;
			flatBottomSeries.Name = "FlatBottomSeries";
			flatBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			flatBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			flatBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			flatBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			flatBottomSeries.Points.Add(new DataPoint(0D, 0D) { IsEmpty = true });
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			flatBottomSeries.Points.Add(new DataPoint(0D, 5D));
			this.chart1.Series.Add(barsSeries);
			this.chart1.Series.Add(triangleTopSeries);
			this.chart1.Series.Add(triangleBottomSeries);
			this.chart1.Series.Add(flatTopSeries);
			this.chart1.Series.Add(flatBottomSeries);
			this.chart1.Size = new Size(499, 344);
			this.chart1.TabIndex = 6;
			this.chart1.Text = "chart1";
			// 
			// maxPictureBox
			// 
			this.maxPictureBox.Location = new Point(565, 34);
			this.maxPictureBox.Name = "maxPictureBox";
			this.maxPictureBox.Size = new Size(40, 20);
			this.maxPictureBox.TabIndex = 9;
			this.maxPictureBox.TabStop = false;
			// 
			// minPictureBox
			// 
			this.minPictureBox.Location = new Point(565, 8);
			this.minPictureBox.Name = "minPictureBox";
			this.minPictureBox.Size = new Size(40, 20);
			this.minPictureBox.TabIndex = 8;
			this.minPictureBox.TabStop = false;
			// 
			// warningLabel
			// 
			this.warningLabel.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
			this.warningLabel.ForeColor = Color.Red;
			this.warningLabel.Location = new Point(556, 82);
			this.warningLabel.Name = "warningLabel";
			this.warningLabel.Size = new Size(100, 244);
			this.warningLabel.TabIndex = 12;
			this.warningLabel.Text = "Invalid value!  Must be between 0 and 100%.";
			this.warningLabel.Visible = false;
			// 
			// PositionInIntradayRange
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.Controls.Add(this.warningLabel);
			this.Controls.Add(this.maxRadioButton);
			this.Controls.Add(this.minRadioButton);
			this.Controls.Add(this.maxPictureBox);
			this.Controls.Add(this.minPictureBox);
			this.Controls.Add(this.trackBar1);
			this.Controls.Add(this.chart1);
			this.Name = "PositionInIntradayRange";
			this.Size = new Size(670, 341);
			((System.ComponentModel.ISupportInitialize)(this.trackBar1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.chart1)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.maxPictureBox)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.minPictureBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private RadioButton maxRadioButton;
		private RadioButton minRadioButton;
		private PictureBox maxPictureBox;
		private PictureBox minPictureBox;
		private TrackBar trackBar1;
		private Chart chart1;
		private Label warningLabel;
	}
}
