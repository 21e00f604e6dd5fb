/*
 * Shows a compact summary of an open position: share count with average cost in one label, and
 * total profit or loss in a second label placed directly to its right. Each call to SetDisplayText
 * rebuilds both texts and makes the control visible.
 */
namespace CyleNia.TIProGUI.Charting.Controls.CurrentPosition {
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    public partial class CurrentPositionDisplayControl :UserControl {
        public CurrentPositionDisplayControl() {
            InitializeComponent();

            this.Margin = new Padding(2, 4, 2, 2);
            this.BackColor = Color.FromArgb(0, 64, 128);

            // Overrides the designer's 8.25pt fonts and 1px top and bottom padding with 7pt text
            // and 3px bottom padding.
            this.SharesProfitOrLossLabel.Font = new Font("Microsoft Sans Serif", 7, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.SharesProfitOrLossLabel.Padding = new Padding(0, 0, 0, 3);

            this.SharesCountLabel.Font = new Font("Microsoft Sans Serif", 7, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.SharesCountLabel.Padding = new Padding(0, 0, 0, 3);

        }

        public void SetDisplayText(double shares, double averageCost, double totalProfit, bool isClosed = false) {


            Show();
            // Positive or zero counts get an explicit "+"; negative ones carry their own "-". For
            // example, 100 shares at 12.345 gives "+100 shrs @ 12.35".
            this.SharesCountLabel.Text = isClosed ? "Closed" : (shares >= 0 ? "+" : "") + shares + " shrs @ " + averageCost.ToString("N2");
            // Relies on the AutoSize count label having already resized to its new text.
            this.SharesProfitOrLossLabel.Left = this.SharesCountLabel.Width + 1;
            var profit = totalProfit >= 0;
            // A total profit of -5.5 becomes "-$5.50" in red, and zero counts as profit.
            this.SharesProfitOrLossLabel.Text = (profit ? "+" : "-") + "$" + Math.Abs(totalProfit).ToString("N2");
            this.SharesProfitOrLossLabel.ForeColor = profit ? Color.LimeGreen : Color.Red;

        }




    }
}
