/*
 * A one-row order ticket: the trader picks BUY or SELL, an order type, a quantity and a price,
 * then sets time-in-force, time stop and bracket details in three drop-down popups. Each popup
 * hosts a child control inside a ToolStripDropDown, and that child reports its choices back
 * through a HidePopupAction callback. The callback closes the popup, copies the values into
 * private fields and writes a tooltip summary. The order type combo decides which price boxes are
 * shown. The mode set by SetOrderMode decides the colours of the control and its three buttons.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CyleNia.XML;

namespace CyleNia.TIProGUI.OrderEntry
{
	public partial class OrderEntryControl : UserControl
    {
		#region Constructors

		/// <summary>
		/// Fills the designer-built layout, then adds the controls the designer does not create:
		/// the symbol lookup and the three popups. The order matters. InitializeComponent must run
		/// before any designer control is touched, and each child control must exist before its
		/// popup and host can be sized to it.
		/// </summary>
		public OrderEntryControl()
		{
			InitializeComponent();

            // Settings come from the SYMBOL_LOOKUP node of the app config; the last argument of
            // each call is the default handed to XmlHelper.Property.
            string apiUrl = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "API_URL", "");
            int symbolLimit = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "SYMBOL_LIMIT", -1);
            int keyStrokePause = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SYMBOL_LOOKUP"), "KEYSTROKE_PAUSE", -1);

            _symbolLookup = new SymbolLookupCombo()
            {
                ApiUrl = apiUrl,
                SymbolLimit = symbolLimit,
                KeyStrokePause = keyStrokePause,
                IsFlatStyle = true
            };

            // The lookup fills the top-left gap: from x 5 with width 80 it ends at 85, just before
            // txtQuantity at x 92.
            Controls.Add(_symbolLookup);
            _symbolLookup.Size = new Size(80, 24);
            _symbolLookup.Location = new Point(5, 5);
            _symbolLookup.Anchor = AnchorStyles.Top | AnchorStyles.Left;

            // These colour fields replace the system colours that InitializeComponent gave the
            // account box and price labels.
            txtAccount.BackColor = _accountBackColor;
            txtAccount.ForeColor = _accountForeColor;

            lblBidPrice.BackColor = _bidPriceBackColor;
            lblBidPrice.ForeColor = _bidPriceForeColor;
            lblLastPrice.BackColor = _lastPriceBackColor;
            lblLastPrice.ForeColor = _lastPriceForeColor;
            lblAskPrice.BackColor = _askPriceBackColor;
            lblAskPrice.ForeColor = _askPriceForeColor;

            // Starts in neutral mode, so BUY and SELL both show their own colours and SEND shows
            // the normal colour.
            SetOrderMode(OrderMode.None);

            // Setting index 0 fires cboOrderType_SelectedIndexChanged with "Market", so the
            // control opens with txtPrice disabled and showing "Market".
            cboOrderType.SelectedIndex = 0;
            cboQuantityType.SelectedIndex = 0;

            _timeInForceControl = new TimeInForceControl(_sendButtonBackColorSelected, _sendButtonForeColorSelected, _buttonBackColorNormal, _buttonForeColorNormal);

            // The child control calls this when the user confirms, which routes the chosen values
            // into HideTimeInForcePopup.
            _timeInForceControl.HidePopupAction =
                (type, timeValue, timeIncrement, fillPrePostMarket) =>
                {
                    HideTimeInForcePopup(type, timeValue, timeIncrement, fillPrePostMarket);
                };

            // AutoSize is off and padding is empty, so the popup and its host are exactly the size
            // of the hosted control with no border gap.
            _timeInForcePopup = new ToolStripDropDown
            {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Size = new Size(_timeInForceControl.Width, _timeInForceControl.Height)
            };

            _timeInForceHost = new ToolStripControlHost(_timeInForceControl)
            {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Size = new Size(_timeInForceControl.Width, _timeInForceControl.Height),
            };

            _timeInForcePopup.Items.Add(_timeInForceHost);

            // Unlike the time-in-force control, this one and the bracket control only receive the
            // selected send-button colours.
            _timeStopControl = new TimeStopControl(_sendButtonBackColorSelected, _sendButtonForeColorSelected);

            _timeStopControl.HidePopupAction =
                (date, time) =>
                {
                    HideTimeStopPopup(date, time);
                };

            _timeStopPopup = new ToolStripDropDown
            {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Size = new Size(_timeStopControl.Width, _timeStopControl.Height)
            };

            _timeStopHost = new ToolStripControlHost(_timeStopControl)
            {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Size = new Size(_timeStopControl.Width, _timeStopControl.Height),
            };

            _timeStopPopup.Items.Add(_timeStopHost);

            _bracketOrderControl = new BracketOrderControl(_sendButtonBackColorSelected, _sendButtonForeColorSelected);

            _bracketOrderControl.HidePopupAction =
                (addStopLoss, stopLossOrderType, stopPrice, limitPrice, addTargetOrder, targetOrderType, targetOrderPrice) =>
                {
                    HideBracketOrderPopup(addStopLoss, stopLossOrderType, stopPrice, limitPrice, addTargetOrder, targetOrderType, targetOrderPrice);
                };

            _bracketOrderPopup = new ToolStripDropDown
            {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Size = new Size(_bracketOrderControl.Width, _bracketOrderControl.Height)
            };

            _bracketOrderHost = new ToolStripControlHost(_bracketOrderControl)
            {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Size = new Size(_bracketOrderControl.Width, _bracketOrderControl.Height),
            };

            _bracketOrderPopup.Items.Add(_bracketOrderHost);
        }

		#endregion

		#region Properties

        /// <summary>
        /// Plain pass-through to _timeStop. Values chosen in the time stop popup are held in
        /// _timeStopDate and _timeStopTime instead.
        /// </summary>
        public DateTime? TimeStop
        {
            get
            {
                return _timeStop;
            }

            set
            {
                _timeStop = value;
            }
        }

		#endregion

        #region Private Methods

        /// <summary>
        /// The designer sets the combo's own list to one pixel high, so this popup appears in its
        /// place. The offset of the combo's height puts it just below the combo. Focus goes to the
        /// popup and then to the hosted control, so keystrokes reach the control.
        /// </summary>
        private void ShowTimeInForcePopup()
        {
            _timeInForcePopup.Show(cboTimeInForce, 0, cboTimeInForce.Height);
            _timeInForcePopup.Focus();
            _timeInForceControl.Focus();
        }

        /// <summary>
        /// Runs only through the HidePopupAction callback. If the popup closes some other way, the
        /// stored time-in-force values stay as they were.
        /// </summary>
        public void HideTimeInForcePopup(string type, int timeValue, string timeIncrement, bool fillPrePostMarket)
        {
            _timeInForcePopup.Hide();

            _timeInForceType = type;

            _timeInForceCustomTimeValue = timeValue;
            _timeInForceCustomTimeIncrement = timeIncrement;
            _timeInForceFillPrePostMarket = fillPrePostMarket;

            // cboTimeInForce is a DropDownList, so setting Text only takes effect when the text
            // matches an item; a new type is added first so the next line can select it.
            if (cboTimeInForce.Items.IndexOf(type) < 0)
            {
                cboTimeInForce.Items.Add(type);
            }
            
            cboTimeInForce.Text = type;

            // Example: type "Custom", value 30, increment "X", fill true gives "Time In Force
            // Type: Custom 30 X, Fill Pre/Post Market". For any other type the value and increment
            // are left out.
            _toolTip.SetToolTip(cboTimeInForce, "Time In Force Type: " + _timeInForceType + (_timeInForceType == "Custom" ? string.Format(" {0} {1}", _timeInForceCustomTimeValue, _timeInForceCustomTimeIncrement) : "") + (_timeInForceFillPrePostMarket ? ", Fill Pre/Post Market" : ""));
        }

        private void ShowTimeStopPopup()
        {
            _timeStopPopup.Show(picTimeStop, 0, picTimeStop.Height);
            _timeStopPopup.Focus();
            _timeStopControl.Focus();
        }

        /// <summary>
        /// Both date and time must be set before the tooltip shows them. If either is null, the
        /// tooltip is cleared and the control is told false.
        /// </summary>
        public void HideTimeStopPopup(DateTime? date, DateTime? time)
        {
            _timeStopPopup.Hide();

            _timeStopDate = date;
            _timeStopTime = time;

            if(_timeStopDate.HasValue && _timeStopTime.HasValue)
            {
                // "d" and "t" give the current culture's short date and short time.
                _toolTip.SetToolTip(picTimeStop, "Time Stop Date: " + _timeStopDate.Value.ToString("d") + ", Time: " + _timeStopTime.Value.ToString("t"));
                _timeStopControl.SetControlVisibility(true);
            }
            else
            {
                _toolTip.SetToolTip(picTimeStop, "");
                _timeStopControl.SetControlVisibility(false);
            }
        }

        private void ShowBrackOrderPopup()
        {
            _bracketOrderPopup.Show(picBracketOrder, 0, picBracketOrder.Height);
            _bracketOrderPopup.Focus();
            _bracketOrderControl.Focus();
        }

        /// <summary>
        /// Stores every value from the bracket popup, even when its add flag is false. Only the
        /// tooltip looks at the flags.
        /// </summary>
        public void HideBracketOrderPopup(bool addStopLoss, string stopLossOrderType, decimal stopPrice, decimal limitPrice, bool addTargetOrder, string targetOrderType, decimal targetOrderPrice)
        {
            _bracketOrderPopup.Hide();

            _addStopLoss = addStopLoss;
            _stopLossOrderType = stopLossOrderType;
            _stopPrice = stopPrice;
            _limitPrice = limitPrice;

            _addTargetOrder = addTargetOrder;
            _targetOrderType = targetOrderType;
            _targetOrderPrice = targetOrderPrice;

            // Example: stop loss on with "Stp", 10 and 9.5, target off gives "Bracket Order: Stop
            // Loss: Stp, Stop Price: 10, Limit Price: 9.5,". With both flags off it is just
            // "Bracket Order:".
            _toolTip.SetToolTip(picBracketOrder, "Bracket Order:" + (_addStopLoss ? string.Format(" Stop Loss: {0}, Stop Price: {1}, Limit Price: {2},", _stopLossOrderType, _stopPrice, _limitPrice) : "") + (_addTargetOrder ? string.Format(" Target Order: {0}, Price: {1}", _targetOrderType, _targetOrderPrice) : ""));
        }

        /// <summary>
        /// Colours the control and buttons for the mode. Buy and Sell show their own button as
        /// selected, grey out the other and highlight SEND. None shows both BUY and SELL in their
        /// selected colours and SEND in normal grey.
        /// </summary>
        private void SetOrderMode(OrderMode orderMode)
        {
            _orderMode = orderMode;
            if (_orderMode == OrderMode.None)
            {
                BackColor = _controlBackColorNormal;

                btnBuy.BackColor = _buyButtonBackColorSelected;
                btnBuy.ForeColor = _buyButtonForeColorSelected;

                btnSell.BackColor = _sellButtonBackColorSelected;
                btnSell.ForeColor = _sellButtonForeColorSelected;

                btnSend.BackColor = _buttonBackColorNormal;
                btnSend.ForeColor = _buttonForeColorNormal;
            }
            else if (_orderMode == OrderMode.Buy)
            {
                BackColor = _controlBackColorBuy;

                btnBuy.BackColor = _buyButtonBackColorSelected;
                btnBuy.ForeColor = _buyButtonForeColorSelected;

                btnSell.BackColor = _buttonBackColorNormal;
                btnSell.ForeColor = _buttonForeColorNormal;

                btnSend.BackColor = _sendButtonBackColorSelected;
                btnSend.ForeColor = _sendButtonForeColorSelected;
            }
            else if (_orderMode == OrderMode.Sell)
            {
                BackColor = _controlBackColorSell;

                btnSell.BackColor = _sellButtonBackColorSelected;
                btnSell.ForeColor = _sellButtonForeColorSelected;

                btnBuy.BackColor = _buttonBackColorNormal;
                btnBuy.ForeColor = _buttonForeColorNormal;

                btnSend.BackColor = _sendButtonBackColorSelected;
                btnSend.ForeColor = _sendButtonForeColorSelected;
            }
        }

        private void btnBuy_Click(object sender, EventArgs e)
        {
            SetOrderMode(OrderMode.Buy);
        }

        private void btnSell_Click(object sender, EventArgs e)
        {
            SetOrderMode(OrderMode.Sell);
        }

        /// <summary>
        /// Clicking SEND returns the ticket to neutral mode.
        /// </summary>
        private void btnSend_Click(object sender, EventArgs e)
        {
            SetOrderMode(OrderMode.None);
        }

        private void picTimeStop_Click(object sender, EventArgs e)
        {
            ShowTimeStopPopup();
        }

        private void picBracketOrder_Click(object sender, EventArgs e)
        {
            ShowBrackOrderPopup();
        }

        private void lblBidPrice_Click(object sender, EventArgs e)
        {
            SetPrice(lblBidPrice.Text);
        }

        /// <summary>
        /// Price labels hold a caption and a value on two lines, as in "Bid\r\n1.00". With "\r\n"
        /// as NewLine, IndexOf gives 3, plus 2 is 5, and Substring(5) is "1.00". A label with no
        /// line break leaves txtPrice unchanged.
        /// </summary>
        private void SetPrice(string labelText)
        {
            if (labelText.Contains(Environment.NewLine))
                txtPrice.Text = labelText.Substring(labelText.IndexOf(Environment.NewLine) + Environment.NewLine.Length);
        }

        private void lblLastPrice_Click(object sender, EventArgs e)
        {
            SetPrice(lblLastPrice.Text);
        }

        private void lblAskPrice_Click(object sender, EventArgs e)
        {
            SetPrice(lblAskPrice.Text);
        }

        private void cboTimeInForce_DropDown(object sender, EventArgs e)
        {
        }

        private void cboTimeInForce_Click(object sender, EventArgs e)
        {
            ShowTimeInForcePopup();
        }

        private void cboTimeInForce_Enter(object sender, EventArgs e)
        {
            ShowTimeInForcePopup();
        }

        /// <summary>
        /// Index -1, which means no selection, is ignored. Only "Stp Lmt" shows the separate stop
        /// and limit boxes. Every other type uses the single price box.
        /// </summary>
        private void cboOrderType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (cboOrderType.SelectedIndex >= 0)
            {
                if (Convert.ToString(cboOrderType.SelectedItem) == "Market")
                {
                    // SetStopLimitVisibility(false) clears txtPrice and enables it, so "Market"
                    // and the disabling must come after that call or they would be undone.
                    SetStopLimitVisibility(showLimit: false);
                    txtPrice.Text = "Market";
                    txtPrice.Enabled = false;
                }
                else if (Convert.ToString(cboOrderType.SelectedItem) == "Stp Lmt")
                {
                    SetStopLimitVisibility(showLimit: true);
                }
                else
                {
                    SetStopLimitVisibility(showLimit: false);
                }
            }
        }

        /// <summary>
        /// txtPrice and the stop/limit pair are never shown together. The hidden side is also
        /// disabled. Hiding the stop/limit pair clears txtPrice, so any price typed under another
        /// order type is lost. Text in txtStop and txtLimit is kept.
        /// </summary>
        private void SetStopLimitVisibility(bool showLimit)
        {
            if (showLimit == true)
            {
                txtPrice.Enabled = false;
                txtPrice.Visible = false;
                txtStop.Enabled = true;
                txtStop.Visible = true;
                txtLimit.Enabled = true;
                txtLimit.Visible = true;
            }
            else
            {
                txtPrice.Enabled = true;
                txtPrice.Visible = true;
                txtPrice.Text = "";
                txtStop.Enabled = false;
                txtStop.Visible = false;
                txtLimit.Enabled = false;
                txtLimit.Visible = false;
            }
        }
        /// <summary>
        /// Allows digits, control keys such as Backspace, and one decimal point. A typed '.' is
        /// rejected when the text already has one anywhere, even if that point is selected and
        /// about to be replaced. Only typed keys pass through here, so text set in code, such as
        /// "Market", is not filtered. The stop, limit and price handlers below follow the same rule
        /// for their own boxes.
        /// </summary>
        private void txtQuantity_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!(char.IsDigit(e.KeyChar) || (char.IsControl(e.KeyChar)) || (e.KeyChar == '.')))
            {
                e.Handled = true;
            }
            else if (e.KeyChar == '.')
            {
                if (txtQuantity.Text.Contains('.'))
                {
                    e.Handled = true;
                }
            }
        }

        private void txtStop_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!(char.IsDigit(e.KeyChar) || (char.IsControl(e.KeyChar)) || (e.KeyChar == '.')))
            {
                e.Handled = true;
            }
            else if (e.KeyChar == '.')
            {
                if (txtStop.Text.Contains('.'))
                {
                    e.Handled = true;
                }
            }
        }

        private void txtLimit_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!(char.IsDigit(e.KeyChar) || (char.IsControl(e.KeyChar)) || (e.KeyChar == '.')))
            {
                e.Handled = true;
            }
            else if (e.KeyChar == '.')
            {
                if (txtLimit.Text.Contains('.'))
                {
                    e.Handled = true;
                }
            }
        }

        private void txtPrice_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!(char.IsDigit(e.KeyChar) || (char.IsControl(e.KeyChar)) || (e.KeyChar == '.')))
            {
                e.Handled = true;
            }
            else if (e.KeyChar == '.')
            {
                if (txtPrice.Text.Contains('.'))
                {
                    e.Handled = true;
                }
            }
        }

        #endregion

        #region Public Methods

        public void UpdateLabelStatus()
        {
        }

        public void SetSizeMode(bool sharesMode)
        {
        }
        #endregion

        #region Private Fields

        private SymbolLookupB _symbolLookup;

        /// <summary>
        /// None is the default value, and the constructor also sets it explicitly.
        /// </summary>
        private enum OrderMode { None, Buy, Sell };
        private OrderMode _orderMode;

        /// <summary>
        /// Colours for the control background under each mode, followed by the button, account and
        /// price-label colours used by SetOrderMode and the constructor.
        /// </summary>
        private Color _controlBackColorNormal = Color.Linen;
        private Color _controlBackColorBuy = Color.FromArgb(152, 194, 152);
        private Color _controlBackColorSell = Color.FromArgb(222, 181, 181);

        private Color _buttonBackColorNormal = Color.FromArgb(148, 148, 148);
        private Color _buttonForeColorNormal = Color.FromArgb(33, 33, 33);

        private Color _buyButtonBackColorSelected = Color.FromArgb(65, 132, 65);
        private Color _buyButtonForeColorSelected = Color.FromArgb(230, 230, 230);

        private Color _sellButtonBackColorSelected = Color.FromArgb(164, 86, 86);
        private Color _sellButtonForeColorSelected = Color.FromArgb(230, 230, 230);

        private Color _sendButtonBackColorSelected = Color.FromArgb(44, 86, 104);
        private Color _sendButtonForeColorSelected = Color.FromArgb(230, 230, 230);
        
        private Color _accountBackColor = Color.FromArgb(254, 254, 254);
        private Color _accountForeColor = Color.FromArgb(252, 46, 52);

        private Color _bidPriceBackColor = Color.FromArgb(214, 112, 113);
        private Color _bidPriceForeColor = Color.FromArgb(33, 33, 33);

        private Color _lastPriceBackColor = Color.FromArgb(136, 139, 140);
        private Color _lastPriceForeColor = Color.FromArgb(33, 33, 33);

        private Color _askPriceBackColor = Color.FromArgb(90, 182, 91);
        private Color _askPriceForeColor = Color.FromArgb(33, 33, 33);

        /// <summary>
        /// One ToolTip serves all three popup targets; each SetToolTip call replaces the text for
        /// its own control only.
        /// </summary>
        private ToolTip _toolTip = new ToolTip();

        private TimeInForceControl _timeInForceControl;
        private ToolStripDropDown _timeInForcePopup;
        private ToolStripControlHost _timeInForceHost;

        /// <summary>
        /// Last values confirmed in the time-in-force popup; all stay at their defaults until the
        /// popup first reports back.
        /// </summary>
        private string _timeInForceType;
        private int _timeInForceCustomTimeValue;
        private string _timeInForceCustomTimeIncrement;
        private bool _timeInForceFillPrePostMarket;

        private TimeStopControl _timeStopControl;
        private ToolStripDropDown _timeStopPopup;
        private ToolStripControlHost _timeStopHost;

        /// <summary>
        /// Each may be null. The tooltip needs both to be set.
        /// </summary>
        private DateTime? _timeStopDate;
        private DateTime? _timeStopTime;

        /// <summary>
        /// Bracket Order Controls
        /// </summary>
        private BracketOrderControl _bracketOrderControl;
        private ToolStripDropDown _bracketOrderPopup;
        private ToolStripControlHost _bracketOrderHost;

        /// <summary>
        /// Written only by HideBracketOrderPopup. The prices hold whatever the popup sent, even
        /// when the matching add flag is false.
        /// </summary>
        private bool _addStopLoss;
        private string _stopLossOrderType;
        private decimal _stopPrice;
        private decimal _limitPrice;

        private bool _addTargetOrder;
        private string _targetOrderType;
        private decimal _targetOrderPrice;

        private DateTime? _timeStop;

        #endregion
    }
}
