/*
 * Collects optional stop-loss and target-order settings and hands them to the HidePopupAction
 * delegate when Apply is clicked. The constructor builds the controls, colors the Apply button and
 * preselects the first entry of each order-type list. The three price boxes accept only digits,
 * control keys and a single period. btnApply_Click parses their text and passes the checkbox
 * states, selected type names and prices through HidePopup to the delegate.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.OrderEntry
{
    public partial class BracketOrderControl : UserControl
    {
        private Color _buttonBackColor;
        private Color _buttonForeColor;
        /// <summary>
        /// Receives, in order: add-stop-loss flag, stop-loss type text, stop price, limit price,
        /// add-target flag, target type text, target price.
        /// </summary>
        public Action<bool, string, decimal, decimal, bool, string, decimal> HidePopupAction;

        public BracketOrderControl(Color buttonBackColor, Color buttonForeColor)
        {
            // Must run first, because the button and combo boxes used below are created inside
            // InitializeComponent.
            this.InitializeComponent();
            this._buttonBackColor = buttonBackColor;
            this._buttonForeColor = buttonForeColor;
            btnApply.BackColor = this._buttonBackColor;
            btnApply.ForeColor = this._buttonForeColor;

            // Preselecting keeps SelectedItem non-null, which btnApply_Click calls ToString on.
            cboStopLossOrderType.SelectedIndex = 0;  // Default to "Stp Mkt"
            cboTargetOrderType.SelectedIndex = 0;  // Default to "Limit"
        }

        private void HidePopup(bool addStopLoss, string stopLossOrderType, decimal stopPrice, decimal limitPrice,
            bool addTargetOrder, string targetOrderType, decimal targetOrderPrice)
        {
            // With no delegate assigned, clicking Apply has no effect.
            if (HidePopupAction != null)
            {
                HidePopupAction(addStopLoss, stopLossOrderType, stopPrice, limitPrice, addTargetOrder, targetOrderType,
                    targetOrderPrice);
            }
        }

        private void btnApply_Click(object sender, EventArgs e)
        {
            decimal stopPrice, limitPrice, targetOrderPrice;
            // A failed parse leaves the value at 0, so an empty box sends 0, while "12.5" sends
            // 12.5. The invariant culture reads '.' as the decimal point, which matches the
            // keystroke filter.
            decimal.TryParse(txtStopPrice.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out stopPrice);
            decimal.TryParse(txtLimitPrice.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out limitPrice);
            decimal.TryParse(txtTargetOrderPrice.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out targetOrderPrice);

            HidePopup(chkAddStopLoss.Checked, cboStopLossOrderType.SelectedItem.ToString(), stopPrice, limitPrice,
                chkAddTargetOrder.Checked, cboTargetOrderType.SelectedItem.ToString(), targetOrderPrice);
        }

        private void txtStopPrice_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Discards any key other than a digit, a control key such as Backspace, or a period.
            if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar) && e.KeyChar != '.')
            {
                e.Handled = true;
            }

            // Blocks a second period: with "3.2" already in the box, a typed '.' is discarded.
            if (e.KeyChar == '.' && ((TextBox)sender).Text.Contains('.'))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same keystroke rule as txtStopPrice_KeyPress.
        /// </summary>
        private void txtLimitPrice_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar) && e.KeyChar != '.')
            {
                e.Handled = true;
            }

            if (e.KeyChar == '.' && ((TextBox)sender).Text.Contains('.'))
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same keystroke rule as txtStopPrice_KeyPress.
        /// </summary>
        private void txtTargetOrderPrice_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar) && e.KeyChar != '.')
            {
                e.Handled = true;
            }

            if (e.KeyChar == '.' && ((TextBox)sender).Text.Contains('.'))
            {
                e.Handled = true;
            }
        }
    }
}
