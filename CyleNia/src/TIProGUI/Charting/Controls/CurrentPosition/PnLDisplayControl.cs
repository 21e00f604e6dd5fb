/*
 * Shows the change from the previous close as a dollar amount followed by a percentage in
 * parentheses, colored green or red. The control starts hidden and stays hidden whenever either
 * value is missing.
 */
namespace CyleNia.TIProGUI.Charting.Controls.CurrentPosition {
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    public partial class PnLDisplayControl: UserControl {
        public PnLDisplayControl() {
            InitializeComponent();
            Visible = false;
            this.Margin = new Padding(2, 4, 2, 2);
            this.PnlLabel.Font = new Font("Microsoft Sans Serif", 7, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.PnlLabel.Padding = new Padding(0, 0, 0, 3);
        }

        public void SetDisplayText(double? changeFromCloseDollars, double? changeFromClosePercentage) {
            // A missing value in either argument hides the whole control, not just part of the
            // text.
            if(!changeFromCloseDollars.HasValue || !changeFromClosePercentage.HasValue) {
                Visible = false;
                return;
            }

            var profit = changeFromCloseDollars.Value >= 0;

            // The dollar part keeps its own minus sign, while the percentage is shown unsigned.
            // For example, -1.5 and -0.8 give "-1.50 (0.80%)" in red, and zero gives "+0.00
            // (0.00%)" in green.
            PnlLabel.Text = (profit ? "+" : "") + $"{changeFromCloseDollars.Value.ToString("N2")} ({Math.Abs(changeFromClosePercentage.Value).ToString("F")}%)";
            PnlLabel.ForeColor = profit ? Color.LimeGreen : Color.Red;

            Visible = true;
        }




    }
}
